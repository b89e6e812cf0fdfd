using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace DraleRel
{
    internal sealed partial class PlacementConfig : IAdPlacementConfigClass
    {
        /// <summary>
        /// Immutable-by-construction placement settings; values are stored as given, with no check
        /// on a null reference ID.
        /// </summary>
        public PlacementConfig([In] string referenceId, [In]bool isAutoCached, [In]bool isIncentivized)
        {
            this.ReferenceId = referenceId;
            this.IsAutoCached = isAutoCached;
            this.IsIncentivized = isIncentivized;
        }
    }
}
