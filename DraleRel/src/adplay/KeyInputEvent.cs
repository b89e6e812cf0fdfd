using System;

namespace DraleRel
{
    /// <summary>
    /// One key press from a key input; Key holds a DraleRel.adplay.KeyValue.
    /// </summary>
    internal class KeyInputEvent : EventArgs
    {
        /// <summary>
        /// The gamepad's A (KeyValue.BUTE) and B (KeyValue.ZU) buttons.
        /// </summary>
        public const int VK_A = 1;
        public const int VK_B = 2;

        public KeyInputEvent(int key)
        {
            Key = key;
        }

        public int Key { get; }
    }
}
