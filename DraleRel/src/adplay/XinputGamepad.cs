/*
 * Holds one gamepad reading: a 16-bit Buttons value, two triggers from 0 to 255 and four stick
 * axes from -32768 to 32767, in declared order.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.adplay
{
    internal struct XinputGamepad
    {
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }
}
#pragma warning restore 108
#pragma warning restore 114
