/*
 * Forwards a single "event" parameter to the handler's tpatAsync and passes its value unchanged,
 * with no decoding. With no handler it does nothing; otherwise any parameter set other than
 * exactly one key named "event" raises ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    class MRAIDTpatCommand : MRAIDCommand
    {
        public MRAIDTpatCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
            : base(cmdParams, cmdHandler)
        {
        }

        protected async override Task execute()
        {
            if (null != m_commandHandler)
            {
                // The count is checked before the key lookup, so a dictionary holding "event" plus
                // any extra key fails here.
                if (m_commandParams.Count != 1)
                {
                    throw new ArgumentException("can only take one param for this API");
                }

                if (!m_commandParams.ContainsKey("event"))
                {
                    throw new ArgumentException("event param does not exist", "TPAT");
                }

                await m_commandHandler.tpatAsync(m_commandParams["event"]);
            }
        }
    }
}
