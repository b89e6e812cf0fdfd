using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
    internal class MRAIDTpatCommand : MRAIDCommand
    {
        public MRAIDTpatCommand( Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler ) : base( cmdParams, cmdHandler )
        {
        }

        protected async override Task execute()
        {
            if ( m_commandHandler != null )
            {
                // Exactly one parameter is accepted, so extra keys are rejected even when event is
                // present.
                if( m_commandParams.Count != 1 )
                {
                    throw new ArgumentException( "can only take one param for this API" );
                }
                if ( !m_commandParams.ContainsKey( "event" ) )
                {
                    throw new ArgumentException( "event param does not exist", "TPAT" );
                }
                // Nothing runs and nothing is thrown when there is no command handler.
                await m_commandHandler.tpatAsync( m_commandParams["event"] );
            }
        }
    }
}
