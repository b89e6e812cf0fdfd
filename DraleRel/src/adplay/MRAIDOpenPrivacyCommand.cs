/*
 * Opens the privacy page through the command handler, percent-decoding an optional "url" parameter
 * first (for example "%3A" becomes ":"). Without a handler nothing happens, and without a "url"
 * key the handler receives null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    class MRAIDOpenPrivacyCommand : MRAIDCommand
    {
        public MRAIDOpenPrivacyCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
           : base(cmdParams, cmdHandler)
        {
        }

        protected async override Task execute()
        {
            if (null != m_commandHandler)
            {
                string url = null;

                if (m_commandParams.ContainsKey("url"))
                {
                    url = Uri.UnescapeDataString(m_commandParams["url"]);
                }

                await m_commandHandler.openPrivacyAsync(url);
            }
        }
    }
}
