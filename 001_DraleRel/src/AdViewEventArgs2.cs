using System;
using System.Runtime.InteropServices;

namespace DraleRel
{
    internal sealed partial class AdViewEventArgs2 : IAdViewEventArgsClass
    {
        /// <summary>
        /// Despite the parameter names, both durations are TimeSpan values, not raw millisecond
        /// counts.
        /// </summary>
        public AdViewEventArgs2([In] bool isCompletedView, [In] TimeSpan watchedMillis, [In] TimeSpan videoDurationMillis,
                                    [In] string id, [In] string placement)
        {
            this.IsCompletedView = isCompletedView;
            this.WatchedDuration = watchedMillis;
            this.VideoDuration = videoDurationMillis;
            this.Id = id;
            this.Placement = placement;
        }
    }
}
