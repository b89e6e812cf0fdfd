/*
 * Minimal immutable event payload holding only the ad Id and its placement, both fixed by the
 * constructor.
 */
using System.Runtime.InteropServices;

namespace DraleRel
{
    public sealed partial class AdEventArgs : IAdEventArgsClass
    {
        public string Id { get; private set; }
        public string Placement { get; private set; }

        public AdEventArgs([In] string id, [In] string placement)
        {
            this.Id = id;
            this.Placement = placement;
        }
    }
}
