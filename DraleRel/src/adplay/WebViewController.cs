/*
 * Shows an ad inside a WebView on a page the class builds itself. Playback, key and close requests
 * go to a bridge object tied to the loaded ad. The constructor builds the page and collapses it.
 * Load replaces any earlier bridge with a new one bound to the same WebView and waits for it to
 * load, while show makes the page visible. activateView and deactivateView move the publisher's
 * view into and out of the grid that sits behind the WebView.
 */
using System;
using System.Threading.Tasks;

using Windows.UI.Xaml.Controls;

using DraleRel.bridge;
using DraleRel.utils;
using Windows.UI;

namespace DraleRel.adplay
{

    class WebViewController : AdViewController
    {
        protected Page page = null;
        internal WebView webView = null;
        protected WebViewBridge webViewBridge = null;

        private Grid webViewRootGrid = null;
        private Grid childNoFocusGrid = null; //Grid to resolve focus issue on webView.
        public static string WebViewControllerTag = "WebViewController";

        bool isLoaded = false;
        IDiagnosticLog Log;

        public WebViewController(AdContext adContext) : base(adContext)
        {
            Log = InstanceManager.Environment[adContext.Namespace].GetLogger<WebViewController>();
            this.createWebView();
        }

        private void constructPage()
        {
            webViewRootGrid = new Grid() { Name = "webViewRootGrid" };
            childNoFocusGrid = new Grid() { Name = "childNoFocusGrid" };

            MiscUtils.SetZentezaAutomationID(webViewRootGrid);
            MiscUtils.SetZentezaAutomationID(childNoFocusGrid);

            webView = new WebView() { Name="webView", Visibility = Windows.UI.Xaml.Visibility.Visible };
            webView.DefaultBackgroundColor = Colors.Transparent;

            // When the backing grid gets focus, it hands focus to the WebView; any exception is
            // logged so it does not escape the event handler.
            childNoFocusGrid.GotFocus += (s, e) =>
            {
                try
                {
                    webView.Focus(Windows.UI.Xaml.FocusState.Programmatic);
                }
                catch (Exception ex)
                {
                    Log?.Error(ex.ToString());
                }
            };

            MiscUtils.SetZentezaAutomationID(webView);
            webViewRootGrid.Children.Add(webView);
            // Inserting at index 0 puts the focus grid first among the children, so it is drawn
            // beneath the WebView, which now sits at index 1.
            webViewRootGrid.Children.Insert(0, childNoFocusGrid);
        }

        private void createWebView()
        {
            this.page = new Page() { Name = "WebViewControllerPage" };
            MiscUtils.SetZentezaAutomationID(this.page);

            constructPage();
            this.page.Content = webViewRootGrid;

            // The page starts collapsed, and only show makes it visible.
            this.hide();
        }

        public override void Dispose()
        {
            if (this.webViewBridge != null)
            {
                this.webViewBridge.Dispose();
                this.webViewBridge = null;
            }
            // Loading an empty document replaces the ad content still shown in the control before
            // the reference is dropped.
            this.webView.NavigateToString("<html></html>");
            this.webView = null;

            base.Dispose();
        }

        protected async override void show()
        {
            try
            {
                if (this.page != null)
                {
                    this.page.Visibility = Windows.UI.Xaml.Visibility.Visible;

                    // Only a LegacyWebViewBridge gets its sounds turned on; for any other bridge
                    // the cast yields null and this step is skipped.
                    LegacyWebViewBridge legacyWebViewBridge = this.webViewBridge as LegacyWebViewBridge;
                    if (legacyWebViewBridge != null)
                    {
                        await legacyWebViewBridge.TurnSoundsOn();
                    }
                }
            }
            catch(Exception e)
            {
                // Because the method is async void, the caller cannot observe its exceptions, so
                // they are caught and logged here.
                this.Log.Error(string.Format("WebViewController show() {0}", e.ToString()));
            }
        }

        protected override bool deactivateView()
        {
            Windows.UI.Xaml.UIElement childGrid = this.getAdContext().PublisherView;
            if (childGrid != null)
            {
                // Undoes activateView by taking the publisher view back out of the focus grid; it
                // reports success either way.
                childNoFocusGrid.Children.Remove(childGrid);
            }
            return true;
        }

        protected override bool activateView()
        {
            Windows.UI.Xaml.UIElement childGrid = this.getAdContext().PublisherView;
            if (childGrid != null)
            {
                // Index 0 places the publisher view behind anything else in the focus grid.
                childNoFocusGrid.Children.Insert(0, childGrid);
            }
            return true;
        }

        protected override void hide()
        {
            if (this.page != null)
            {
                this.page.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            }
        }

        public override Task<bool> GetCompletionTask()
        {
            // Load must have created a bridge first; the returned task completes when that bridge
            // signals it is ready.
            return this.webViewBridge.Ready.Task;
        }

        public override string Tag()
        {
            return WebViewControllerTag;
        }

        public override Windows.UI.Xaml.UIElement GetView()
        {
            return this.page;
        }

        public override bool IsNeedReload()
        {
            return this.isLoaded;
        }

        public override bool Pause()
        {
            if (this.webViewBridge != null)
            {
                this.webViewBridge.Pause();
            }
            return true;
        }

        public override bool ContinuePlay()
        {
            if (this.webViewBridge != null)
            {
                this.webViewBridge.ContinuePlay();
            }
            return true;
        }

        public override async Task<bool> Load(AdBundle ad, TimeSpan timeout)
        {
            try
            {
                // The previous bridge is disposed before a new one is created, so only one bridge
                // is attached to the WebView at a time.
                if (this.webViewBridge != null) this.webViewBridge.Dispose();
                this.webViewBridge = WebViewBridge.create(this.getAdContext(), ad);
                this.webViewBridge.setWebView(this.webView);
                
                return await this.webViewBridge.LoadWebView();
            }
            catch (Exception e)
            {
                Log?.Error(e.ToString());
                // Failures while creating the bridge or loading the WebView are reported as false
                // rather than thrown.
                return false;
            }
        }

        #region api
        public override async Task<bool> RequestClose()
        {
            if (this.webViewBridge != null)
            {
                // With a bridge present, the bridge's back-button handling decides the result;
                // with no ad loaded, closing is allowed.
                return await this.webViewBridge.BackButtonPressed();
            }
            return true;
        }

        #endregion

        internal void HandleKeyEvent(int key)
        {
            if (this.webViewBridge != null)
            {
                // The key code is passed on unchanged, and it is ignored until Load has created a
                // bridge.
                this.webViewBridge.HandleKeyEvent(key);
            }
        }
    }
}
