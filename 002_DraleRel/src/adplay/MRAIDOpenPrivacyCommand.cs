using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal class MRAIDOpenPrivacyCommand : MRAIDCommand
    {
        public MRAIDOpenPrivacyCommand( Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler ) : base( cmdParams, cmdHandler )
        {
        }

        protected override async Task execute()
        {
            if ( m_commandHandler != null )
            {
                string imageUrl = null;

                if ( m_commandParams.ContainsKey( "url" ) )
                {
                    // The url parameter arrives percent-encoded, so it is unescaped before use;
                    // without the parameter the handler receives null.
                    imageUrl = Uri.UnescapeDataString( m_commandParams[ "url" ] );
                }
                await m_commandHandler.openPrivacyAsync( imageUrl );
            }
        }
    }
}
