using System;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using DraleRel.adplay;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Controllers.Mraid
{
    internal class MraidExpandResizeController : LoggableBase<MraidExpandResizeController>, IMraidExpandResizeController
    {
        private DateTime m_expandTime = DateTime.MinValue;

        public MraidExpandResizeController(string nameSpace) : base(nameSpace) { }

        public IAdViewPlay CurrentPlayer { get; set; }
        /// <summary>
        /// IsExpanding stays true for one second after a successful Expand; m_expandTime starts at
        /// DateTime.MinValue, so it is false until the first expand.
        /// </summary>
        public bool IsExpanding => DateTime.UtcNow <= m_expandTime;

        public bool Expand(int? width, int? height)
        {
            var adViewPlay = CurrentPlayer;

            // A null CurrentPlayer skips both checks and Expand returns false; only the
            // "zenteza_mraid" ad type may be expanded.
            if (adViewPlay != null && adViewPlay.Ad.AdType != "zenteza_mraid")
            {
                m_log.Error("You can't expand a non-mraid Ad!");
                return false;
            }

            if (adViewPlay != null)
            {
                var myPanelCast = adViewPlay.Page.Parent as UserControl;

                // A null AdContainer means the ad already runs full screen, and Expand sets it to
                // null itself below, so a second Expand on the same ad is refused here.
                if (adViewPlay.AdContext.AdConfig.AdContainer == null)
                {
                    m_log.Warn("Can't expand if we're already running full screen.");
                    return false;
                }


                // The page must be detached from its current parent before the full-screen view
                // can host it; an element can have only one parent.
                myPanelCast.Content = null; //remove it from its parent.

                //so if this time is in the future, we're currently expanding.

                m_expandTime = DateTime.UtcNow.AddMilliseconds(1000);


                if (width.HasValue && height.HasValue)
                {
                    // Dimensions are applied only when both width and height are given; one value
                    // alone is ignored.
                    adViewPlay.SetAdDimensions(width.Value, height.Value);
                }

                //take adViewPlay.Page for later/showing
                utils.MiscUtils.CurrentContent = adViewPlay.Page;
                InstanceManager.Environment[m_nameSpace].PreviousUIController.SwitchToFullScreen(adViewPlay.Placement);

                // Clearing the container marks the ad as full screen, which is what the check
                // above relies on.
                adViewPlay.AdContext.AdConfig.AdContainer = null; //so we don't close it...

                return true;
            }
            return false;
        }

        public bool Resize()
        {
            var adViewPlay = CurrentPlayer;

            if (adViewPlay != null && adViewPlay.Ad.AdType != "zenteza_mraid")
            {
                m_log.Error("You can't resize a non-mraid Ad!");
                return false;
            }

            if (adViewPlay != null)
            {
                var p = adViewPlay.Page.Parent;

                // Resize only succeeds when the page sits directly in an ZentezaAdControl; returns
                // true even when that control has no Panel parent and no size is set.
                if (p is UI.ZentezaAdControl)
                {
                    var adControl = p as UI.ZentezaAdControl;

                    var parent = adControl.Parent as Panel;
                    if (parent != null)
                    {
                        adControl.Width = 400.0;
                        adControl.Height = 400.0;
                    }

                    return true;
                }
            }

            return false;
        }
    }
}
