/*
 * Immutable payload reporting a finished view: whether it counted as complete, how long was
 * watched compared with the video length, and which ad and placement it was.
 */
using System;
using System.Runtime.InteropServices;

namespace DraleRel
{
    public sealed partial class AdViewEventArgs : IAdViewEventArgsClass
    {
        public bool IsCompletedView { get; private set; }
        public TimeSpan WatchedDuration { get; private set; }
        public TimeSpan VideoDuration { get; private set; }
        public string Id { get; private set; }
        public string Placement { get; private set; }

        /// <summary>
        /// The parameter names say millis, but the values are TimeSpans stored as they are, with no
        /// unit conversion.
        /// </summary>
        public AdViewEventArgs([In] bool isCompletedView, [In] TimeSpan watchedMillis, [In] TimeSpan videoDurationMillis,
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
