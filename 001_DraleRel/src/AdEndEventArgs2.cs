using System;
using System.Runtime.InteropServices;

namespace DraleRel
{
    internal sealed partial class AdEndEventArgs2 : IAdEndEventArgsClass
    {
        /// <summary>
        /// The order of arguments differs from the order of assignment; callers must pass clicked
        /// before placement.
        /// </summary>
        public AdEndEventArgs2([In] string id, [In] bool callToActionClicked, [In] string placement, [In] bool isCompletedView, [In] TimeSpan watchedDuration, [In] bool msftNotify)
        {
            this.Id = id;
            this.Placement = placement;
            this.CallToActionClicked = callToActionClicked;
            this.IsCompletedView = isCompletedView;
            this.WatchedDuration = watchedDuration;
            this.MSFTNotify = msftNotify;
        }
    }
}
