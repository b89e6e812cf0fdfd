using System;

namespace DraleRel.adplay{
    partial class XboxInput81: IKeyInput, IDisposable{
        /// <summary>
        /// Stops polling; handlers stay registered, so the owner removes its own.
        /// </summary>
        public void Dispose(){
            if (xboxInputCheckTimer != null){
                xboxInputCheckTimer.Stop();
                xboxInputCheckTimer.Tick -= processXboxInput;
                xboxInputCheckTimer = null;
            }
            started = false;
        }
    }
}
