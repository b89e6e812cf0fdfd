using System.Collections.Generic;

namespace DraleRel.adplay
{
    static class MRAIDCommandFactory
    {
        /// <summary>
        /// Maps a lowercase command name from the ad to its command object. Names match exactly, so
        /// a name in any other case falls to the default.
        /// </summary>
        public static MRAIDCommand createMRAIDCommand( string commandName, Dictionary<string, string> commandParams, ISDKCommandInterface cmdHandler )
        {
            MRAIDCommand retval = null;

            switch ( commandName )
            {
                case "consentaction":
                    retval = new MRAIDGdprConsentAction( commandParams, cmdHandler ); break;
                case "setorientationproperties":
                    retval = new MRAIDSetOrientationCommand( commandParams, cmdHandler ); break;
                case "open":
                    retval = new MRAIDOpenCommand( commandParams, cmdHandler ); break;
                case "usecustomclose":
                    retval = new MRAIDUseCustomCloseCommand( commandParams, cmdHandler ); break;
                case "usecustomprivacy":
                    retval = new MRAIDUseCustomPrivacyCommand( commandParams, cmdHandler ); break;
                case "tpat":
                    retval = new MRAIDTpatCommand( commandParams, cmdHandler ); break;
                case "openprivacy":
                    retval = new MRAIDOpenPrivacyCommand( commandParams, cmdHandler ); break;
                case "close":
                    retval = new MRAIDCloseCommand( commandParams, cmdHandler ); break;
                case "action":
                    retval = new MRAIDUserInteractionCommand( commandParams, cmdHandler ); break;
                case "actionwithvalue":
                    retval = new MRAIDActionWithValueCommand( commandParams, cmdHandler ); break;
                case "error":
                    retval = new MRAIDErrorCommand( commandParams, cmdHandler ); break;
                case "successfulview":
                    retval = new MRAIDSuccessfulViewCommand( commandParams, cmdHandler ); break;
                // Unknown names are logged and null is returned, so callers must check the result
                // before running it.
                default:
                    s_log.Error( string.Format( "Don't know how to handle MRAID {0} command.", commandName ) ); break;
            }

            return retval;
        }

        /// <summary>
        /// The logger is bound to the default namespace and typed by AdViewContainer, not by this
        /// factory.
        /// </summary>
        private static IDiagnosticLog s_log = InstanceManager.Environemnt[InstanceManager.GetDefaultNameSpace()].GetLogger<AdViewContainer>();
    }
}
