/*
 * Immutable payload that reports how an ad ended. It carries the ad and placement ids, whether the
 * call to action was clicked, whether the view counted as complete, how long was watched, and an
 * MSFTNotify flag.
 */
using System;
using System.Runtime.InteropServices;

namespace DraleRel
{
    public sealed partial class AdEndEventArgs : IAdEndEventArgsClass
    {
        public string Id { get; private set; }
        public string Placement { get; private set; }
        public bool CallToActionClicked { get; private set; }
        public bool IsCompletedView { get; private set; }
        public TimeSpan WatchedDuration { get; private set; }
        public bool MSFTNotify { get; private set; }

        /// <summary>
        /// The argument order differs from the property order: placement comes third, after
        /// callToActionClicked, so positional callers must follow this signature.
        /// </summary>
        public AdEndEventArgs([In] string id, [In] bool callToActionClicked, [In] string placement, [In] bool isCompletedView, [In] TimeSpan watchedDuration, [In] bool msftNotify)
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
