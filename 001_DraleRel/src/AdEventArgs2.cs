using System.Runtime.InteropServices;

namespace DraleRel
{
    internal sealed partial class AdEventArgs2 : IAdEventArgsClass
    {
        /// <summary>
        /// Both values are stored unchecked, so Id and Placement may be null.
        /// </summary>
        public AdEventArgs2([In] string id, [In] string placement)
        {
            this.Id = id;
            this.Placement = placement;
        }
    }
}
