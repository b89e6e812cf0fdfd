/*
 * Shows an ad in a WebView and connects the page's actions to the SDK. If the ad's ready parts
 * include a "postBundle" archive, the archive is loaded into memory and its index.html is served
 * through a local stream resolver before the base loader runs. When navigation completes, sound is
 * muted and an init function is called if the page defines one. A window.actionClicked hook is
 * also installed, so page actions come back as strings that WebView_ScriptNotify maps to SDK
 * calls. TurnSoundsOn can later restore the volume from the ad config, and Dispose releases the
 * archive helper.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.Web;
using DraleRel.adplay;
using DraleRel.utils;

namespace DraleRel.bridge
{
    internal class LegacyWebViewBridge : WebViewBridge
    {
        public LegacyWebViewBridge(AdContext adContext, AdBundle theAd)
            : base(adContext, theAd)
        {
        }

        /// <summary>
        /// Holds the archive that the resolver reads from while the page is shown; it is set only
        /// in LoadWebView when a postBundle part exists, otherwise it stays null.
        /// </summary>
        private InMemoryZipHelper postBundle;

        public override void Dispose()
        {
            if (postBundle != null)
            {
                postBundle.Dispose();
            }
            // Cleared after disposal so a second Dispose call does not dispose the helper again.
            postBundle = null;

            base.Dispose();
        }

        public override async Task<bool> LoadWebView()
        {
            // Without a postBundle part nothing is navigated here, and loading is left entirely to
            // the base class.
            if (ad.PartsReady.ContainsKey("postBundle"))
            { //Simple Archive!
                var file = await StorageFile.GetFileFromApplicationUriAsync(new Uri(ad.PartsReady["postBundle"]));
                postBundle = new InMemoryZipHelper(file);

                // The archive must be fully loaded before navigating, because the resolver serves
                // index.html and its resources out of it.
                await postBundle.Load();

                var zipResolver = new LocalStreamUriResolver(postBundle, string.Empty, string.Empty, null);
                webView.NavigateToLocalStreamUri(webView.BuildLocalStreamUri("tag", "index.html"), zipResolver);
            }

            // The base loader runs in both cases, after any local navigation has already been
            // started.
            return await base.LoadWebView();
        }

        protected override void WebView_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        protected override void WebView_ContentLoading(object sender, WebViewContentLoadingEventArgs e)
        {


        }

        protected override void WebView_NavigationStarting(object sender, WebViewNavigationStartingEventArgs e)
        {

        }

        protected override void WebView_DOMContentLoaded(object sender, WebViewDOMContentLoadedEventArgs e)
        {

        }

        /// <summary>
        /// Being async void, this handler cannot pass exceptions to its caller, so the catch logs
        /// them. Sound is muted first, then the init call runs; its typeof guard keeps pages
        /// without that function from throwing. Next the actionClicked hook is installed, and the
        /// base handler runs last.
        /// </summary>
        protected override async void WebView_NavigationCompleted(object sender, WebViewNavigationCompletedEventArgs e)
        {
            try
            {
                await TurnSoundsOff();

                await MiscUtils.InvokeScriptAsync(Log, webView, "if(typeof zentezaInit == 'function'){zentezaInit({\"privacyPolicyEnabled\":true})}");

                // Page click handlers call window.actionClicked with an action string, which
                // window.external.notify delivers to WebView_ScriptNotify.
                await MiscUtils.InvokeScriptAsync(Log, webView, "(function(){window.actionClicked = function(e){window.external.notify(e)}})()");

                if (WebViewBridge.s_injectAutomationIdsIntoHtml)
                {
                    InjectAutomationIds();
                }

                base.WebView_NavigationCompleted(sender, e);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }



        private async Task TurnSoundsOff()
        {
            // Muting sets the HTML5 media volume to 0 and mutes Howler; no Howler volume script is
            // sent because muted is true.
            FixHtml5AdVolume(0, false);
            await TryToFixMuteAndVolumeOnEndCardsThatUseHowlerJavaScript(true);
        }

        public async Task TurnSoundsOn()
        {
            // The configured volume is clamped before use. Howler is muted if sound is disabled in
            // the config; otherwise the volume script is always sent, because overRide is true.
            double vol = MiscUtils.MakeSureVolumeInRange(this.adContext.AdConfig.Volume, Log);
            FixHtml5AdVolume(vol, true);
            await TryToFixMuteAndVolumeOnEndCardsThatUseHowlerJavaScript(!this.adContext.AdConfig.SoundEnabled, vol, true);
        }

        private async Task TryToFixMuteAndVolumeOnEndCardsThatUseHowlerJavaScript(bool muted, double volume = 1.0, bool overRide = false)
        {
            try
            {
                // Howler.mute receives 1 or 0, and the window.Howler check keeps pages without
                // Howler from throwing.
                await MiscUtils.InvokeScriptAsync(Log, webView, string.Format("window.Howler && window.Howler.mute({0});", muted ? "1" : "0"));

                //if we're turning the sound off, we'll ALSO attempt to mute it.
                //however, if we're not turning the sound off, we'll only turn the volume down if we're overriding something.
                //this is to support the 'advertisers must not test the volume for standalone apps and instead select the value regardless of SDK settings'
                if (false == muted && (volume != 1.0 || overRide))
                {
                    // Example: with muted false, volume 1.0 and overRide false, only mute(0) is
                    // sent. With volume 0.5 this volume script is sent as well.
                    await MiscUtils.InvokeScriptAsync(Log, webView, MiscUtils.GetHowlerVolumeJavaScript(volume, Log));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        protected override void WebView_ScriptNotify(object sender, NotifyEventArgs e)
        {
            try
            {
                // e.Value is the string from actionClicked, and any value not listed here goes to
                // CheckForDebugMessage.
                switch (e.Value)
                {
                    case "download":
                        // A download both triggers the download action and tracks a
                        // "postroll_click" event.
                        getSdkInterface().actionAsync(ClickEvent.Action.Download);
                        getSdkInterface().tpatAsync("postroll_click");
                        break;
                    case "close":
                        if (null != getSdkInterface())
                        {
                            getSdkInterface().closeAsync(false);
                        }
                        break;
                    case "replay":
                        getSdkInterface().actionAsync(ClickEvent.Action.Replay);
                        break;
                    case "privacy":
                        getSdkInterface().openPrivacyAsync("https://privacy.example/");
                        break;
                    default:
                        CheckForDebugMessage(e.Value);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Back is always reported as handled; the ad is asked to close only when an SDK interface
        /// exists.
        /// </summary>
        public override async Task<bool> BackButtonPressed()
        {
            if (null != getSdkInterface())
            {
                getSdkInterface().closeAsync(false);
            }

            return true;
        }

        public override void HandleKeyEvent(int key)
        {
            if (key == KeyInputEvent.VK_A) //enter
            {
                try
                {

                    // The pointer position and the WebView's top-left corner are compared in
                    // window coordinates. When both pointer coordinates are 0 or less, the bounds
                    // check is skipped and Enter always triggers the download. Example: a pointer
                    // at (50,50) with the WebView at (100,100) sized 300x200 is outside, so the
                    // key is ignored.
                    Point currentPos = Window.Current.CoreWindow.PointerPosition;
                    Point pos = webView.TransformToVisual(Window.Current.Content).TransformPoint(new Point(0, 0));

                    bool inBounds = currentPos.X >= pos.X && currentPos.X <= pos.X + webView.ActualWidth &&
                                    currentPos.Y >= pos.Y && currentPos.Y <= pos.Y + webView.ActualHeight;

                    if (currentPos.X > 0 || currentPos.Y > 0)
                    {
                        if (inBounds == false)
                        {
                            return;
                        }
                    }

                    Log.Debug("Process Enter button, go to download");
                    // The call is not awaited, so the key handler returns without waiting for the
                    // script.
                    MiscUtils.InvokeScriptAsync(Log, webView, "doSomething('download')");
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                }
            }

        }

        /// <summary>
        /// Add some JS to the webview so that we can define some automation IDs.
        /// </summary>
        protected async void InjectAutomationIds()
        {
            // The script defines fixID from GetInjectAutomationIdMethod, then gives anchors and
            // divs whose onclick mentions close, privacy or download the matching fixed IDs.
            // Injection is handed to TryAgainNTimes with a count of 5.
            var javaScript = $@"(function() {{
                    {GetInjectAutomationIdMethod()}

                    fixID(""a[onclick *= 'close'"", ""close_auto_id"");
                    fixID(""div[onclick *= 'close'"", ""close_auto_id"");

                    fixID(""a[onclick*='privacy'"", ""privacy_auto_id"");
                    fixID(""div[onclick*='privacy'"", ""privacy_auto_id"");

                    fixID(""a[onclick*='download'"", ""download_auto_id"");
                    fixID(""div[onclick*='download'"", ""download_auto_id"");
                }})();";
            TryAgainNTimes(() =>
            {
                InjectJavaScript(javaScript);
            }, 5);
        }
    }
}
