/*
 * Turns an MRAID command name into the matching command object, handing the same parameter
 * dictionary and handler to each constructor. Name matching is exact and case-sensitive, so only
 * the lowercase spellings listed here are recognized. An unrecognized name is logged and produces
 * null, which callers must check for before executing anything.
 */
using System.Collections.Generic;

namespace DraleRel.adplay
{
    static class MRAIDCommandFactory
    {
        public static MRAIDCommand createMRAIDCommand(string commandName,
                                                      Dictionary<string, string> commandParams,
                                                      ISDKCommandInterface cmdHandler)
        {
            // The command stays null unless a case below replaces it, so the default path returns
            // null.
            MRAIDCommand mraidCommand = null;
            switch (commandName)
            {
                case "setorientationproperties":
                    mraidCommand = new MRAIDSetOrientationCommand(commandParams, cmdHandler);
                    break;

                case "open":
                    mraidCommand = new MRAIDOpenCommand(commandParams, cmdHandler);
                    break;

                case "usecustomclose":
                    mraidCommand = new MRAIDUseCustomCloseCommand(commandParams, cmdHandler);
                    break;

                case "usecustomprivacy":
                    mraidCommand = new MRAIDUseCustomPrivacyCommand(commandParams, cmdHandler);
                    break;

                case "tpat":
                    {
                        mraidCommand = new MRAIDTpatCommand(commandParams, cmdHandler);

                        break;
                    }

                case "openprivacy":
                    mraidCommand = new MRAIDOpenPrivacyCommand(commandParams, cmdHandler);
                    break;

                case "close":
                    mraidCommand = new MRAIDCloseCommand(commandParams, cmdHandler);
                    break;

                case "action":
                    mraidCommand = new MRAIDUserInteractionCommand(commandParams, cmdHandler);
                    break;

                case "actionwithvalue":
                    mraidCommand = new MRAIDActionWithValueCommand(commandParams, cmdHandler);
                    break;

                case "error":
                    mraidCommand = new MRAIDErrorCommand(commandParams, cmdHandler);
                    break;

                case "successfulview":
                    mraidCommand = new MRAIDSuccessfulViewCommand(commandParams, cmdHandler);
                    break;
                             
                case "consentaction":
                    mraidCommand = new MRAIDGdprConsentAction(commandParams, cmdHandler);
                    break;

                default:
                    {
                        // Unknown names are only logged, not thrown, which leaves the caller to
                        // decide what a null command means.
                        s_log.Error("Don't know how to handle MRAID " + commandName + " command.");
                        break;
                    }
            }
            return mraidCommand;
        }

        /// <summary>
        /// This static logger comes from the default namespace rather than a per-ad one, so every
        /// factory error goes to that namespace's log whichever ad sent the command. It is typed
        /// with AdViewContainer, not with this class.
        /// </summary>
        static IDiagnosticLog s_log = InstanceManager.Environment[InstanceManager.GetDefaultNameSpace()].GetLogger<AdViewContainer>();
    }
}
