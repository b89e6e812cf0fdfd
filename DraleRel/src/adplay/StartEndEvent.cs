using System;

namespace DraleRel.adplay
{
    /// <summary>
    /// Raised by the player when the ad starts (IsEnd false) and when it ends (IsEnd true).
    /// </summary>
    internal class StartEndEvent : EventArgs
    {
        public StartEndEvent(bool isEnd)
        {
            IsEnd = isEnd;
        }

        public bool IsEnd { get; }
    }
}
