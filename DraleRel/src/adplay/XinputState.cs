/*
 * Pairs a PacketNumber with a gamepad reading; as a struct it is copied on assignment, nested
 * Gamepad included.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.adplay
{
    internal struct XinputState
    {
        public uint PacketNumber;
        public global::DraleRel.adplay.XinputGamepad Gamepad;
    }
}
#pragma warning restore 108
#pragma warning restore 114
