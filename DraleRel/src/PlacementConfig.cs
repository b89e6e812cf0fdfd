/*
 * Immutable description of one placement: its reference id, whether its ads are cached
 * automatically, and whether it is incentivized. All three values are fixed by the constructor,
 * since the setters are private.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace DraleRel
{
    public sealed partial class PlacementConfig : IAdPlacementConfigClass
    {
        public string ReferenceId { get; private set; }
        public bool IsAutoCached { get; private set; }
        public bool IsIncentivized { get; private set; }

        public PlacementConfig([In] string referenceId, [In]bool isAutoCached, [In]bool isIncentivized)
        {
            this.ReferenceId = referenceId;
            this.IsAutoCached = isAutoCached;
            this.IsIncentivized = isIncentivized;
        }
    }
}
