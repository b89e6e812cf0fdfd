using System;
using DraleRel.utils;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DraleRel.adplay {

    internal sealed partial class AdViewContainer : ISDKCommandInterface, IAdViewPlay, IDisposable {

        /// <summary>
        /// Unhooks everything the constructor hooked, stops the key inputs, the statistics and the
        /// early reward manager, disposes the view controllers and takes the page out of the control
        /// that still hosts it. The view work runs on the UI thread, at once when called there.
        /// </summary>
        public void Dispose() {
            Log.Trace("Disposing ad view container");
            netManager.RequestComplete -= NetManager_RequestComplete;
            InstanceManager.Environment[ns].Resuming -= AdViewContainer_Resuming;
            InstanceManager.Environment[ns].Suspending -= AdViewContainer_Suspending;

            adStatistics?.Dispose();
            m_earlyRewardManager?.Dispose();

            MiscUtils.ExecuteActionInUIThreadAsync(() => {
                checkAdViewPositionTimer.Stop();
                checkAdViewPositionTimer.Tick -= CheckAdViewPositionTimer_Tick;
                Window.Current.CoreWindow.Activated -= CoreWindow_Activated;

                foreach (var input in keyInputs) {
                    input.onKeyEvent -= Handle_KeyInput;
                    input.Dispose();
                }
                keyInputs.Clear();

                removeAllViewControllers();
                adContext?.APIMediator.Dispose();

                // Unhooked first: leaving the tree must not end the ad a second time.
                Page.Unloaded -= MainView_Unloaded;
                m_rootGrid.Tapped -= RootGrid_Tapped;
                if (Page.Parent is UserControl) {
                    (Page.Parent as UserControl).Content = null;
                } else if (Page.Parent is ContentControl) {
                    (Page.Parent as ContentControl).Content = null;
                }
            }, Log);
        }
    }
}
