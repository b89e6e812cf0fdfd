using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml.Controls;
using DraleRel.adplay;
using DraleRel.utils;

namespace DraleRel.bridge
{
    /// <summary>
    /// Plays a zenteza_mraid creative: the template archive ("templateURL") is served through the
    /// local stream resolver, index.html from the cached DESIGN_FRAMEWORK_INDEX file when the
    /// template settings name one.
    /// </summary>
    internal class ZentezaMraidWebViewBridge : MraidWebViewBridge
    {
        private InMemoryZipHelper template;

        public ZentezaMraidWebViewBridge(AdContext adContext, AdBundle theAd)
            : base(adContext, theAd)
        {
        }

        public override void Dispose()
        {
            if (template != null)
            {
                template.Dispose();
            }
            template = null;

            base.Dispose();
        }

        public override async Task<bool> LoadWebView()
        {
            if (ad.PartsReady.ContainsKey(Constants.ADPART_TEMPLATEURL))
            {
                var file = await StorageFile.GetFileFromApplicationUriAsync(new Uri(ad.PartsReady[Constants.ADPART_TEMPLATEURL]));
                template = new InMemoryZipHelper(file);

                await template.Load();
                loadJSIntoString();

                var zipResolver = new LocalStreamUriResolver(template, string.Empty, mraidJSString, GetCacheableReplacementForIndexFile());
                webView.NavigateToLocalStreamUri(webView.BuildLocalStreamUri("tag", "index.html"), zipResolver);
            }

            return await base.LoadWebView();
        }

        /// <summary>
        /// The template's mraid.js is only a placeholder, so the bridge script goes in as the
        /// content starts loading.
        /// </summary>
        protected override async void WebView_ContentLoading(object sender, WebViewContentLoadingEventArgs e)
        {
            try
            {
                await LoadJS();
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// The template gets its settings (START_MUTED, the cached parts' paths) with the ready
        /// event.
        /// </summary>
        protected override async Task<string> sendNotifyReadyEvent()
        {
            string settings = MiscUtils.DictionaryToJson(ad.TemplateSettingMap, true).Stringify();
            return await MiscUtils.InvokeScriptAsync(Log, webView, "if(window.zenteza){window.zenteza.mraidBridge.notifyReadyEvent(" + settings + ");}");
        }
    }
}
