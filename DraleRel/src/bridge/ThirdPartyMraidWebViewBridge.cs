/*
 * Reads the ad's mraidContent markup from its request JSON and, when it is there, points the web
 * view at the resolver's third-party page carrying that markup and the bridge script, then awaits
 * the base load either way; nothing is injected at content start, and the ready event carries no
 * settings.
 */
using System;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.UI.Xaml.Controls;
using DraleRel.adplay;
using DraleRel.utils;

namespace DraleRel.bridge
{
    /// <summary>
    /// Plays a third_party_mraid creative: its markup (the ad's "mraidContent") goes into the
    /// resolver's /zentezaThirdPartyMraid.html template, which loads the bridge script itself.
    /// </summary>
    internal class ThirdPartyMraidWebViewBridge : MraidWebViewBridge
    {
        public ThirdPartyMraidWebViewBridge(AdContext adContext, AdBundle theAd)
            : base(adContext, theAd)
        {
        }

        public override async Task<bool> LoadWebView()
        {
            string markup;
            if (MiscUtils.TryGetNamedValue(JsonValue.Parse(ad.RequestAd).GetObject(), Constants.RESPONSE_MRAIDCONTENT, out markup))
            {
                loadJSIntoString();

                // No zip archive is passed here, only the markup and the script string built just
                // above.
                var resolver = new LocalStreamUriResolver(null, markup, mraidJSString);
                webView.NavigateToLocalStreamUri(webView.BuildLocalStreamUri("tag", "zentezaThirdPartyMraid.html"), resolver);
            }

            return await base.LoadWebView();
        }

        protected override void WebView_ContentLoading(object sender, WebViewContentLoadingEventArgs e)
        {

        }

        protected override async Task<string> sendNotifyReadyEvent()
        {
            // The guard turns the call into a no-op on a page that has no window.zenteza.
            return await MiscUtils.InvokeScriptAsync(Log, webView, "if(window.zenteza){window.zenteza.mraidBridge.notifyReadyEvent();}");
        }
    }
}
