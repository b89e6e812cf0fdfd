/*
 * Connects a WebView that hosts an MRAID creative to the host ad player. It pushes viewability,
 * size, device and consent properties into the page's MRAID script as JSON, and forwards close,
 * command-complete and video-complete notifications. In the other direction, it turns the page's
 * script notifications with the mraid scheme into commands for the API mediator. The constructor
 * registers the instance as the mediator's JS interface and subscribes to the environment's resume
 * and suspend events, which Dispose removes again. After navigation completes, it routes the
 * page's container messages to window.external.notify, sends the initial properties and then the
 * subclass's ready event. Key input moves focus among page elements with tabIndex 1 to 3 and
 * clicks the focused one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.Storage;
using DraleRel.utils;
using DraleRel.adplay;
using Windows.Foundation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using Windows.Storage.FileProperties;
using Windows.System.Display;
using Windows.Graphics.Display;
using Windows.Foundation.Collections;
using DraleRel.shared.Models.Compliance;
using DraleRel.shared.Views.Compliance;
using Windows.Devices.Enumeration;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Media.Playback;
using System.Net.Http;
using Windows.Networking.BackgroundTransfer;
using Windows.Media.Audio;
using Windows.Data.Json;
using Windows.ApplicationModel;

namespace DraleRel.bridge
{
    /**
     * WebView specific to MRAID creative.
     * See http://www.iab.net/media/file/IAB_MRAID_v2_FINAL.pdf for details
     */
    internal abstract class MraidWebViewBridge : WebViewBridge, IJSCommandInterface
    {
        /// <summary>
        /// Focus position for key navigation. It starts at 0 and is kept within 1..3 by newIndex
        /// after the first move.
        /// </summary>
        private int currentIndex;
        /// <summary>
        /// Supplied by subclasses and awaited in WebView_NavigationCompleted only after the initial
        /// properties have been sent to the page.
        /// </summary>
        protected abstract Task<String> sendNotifyReadyEvent();
        private Dictionary<String, String> staticPropertiesDic = new Dictionary<String, String>();
        /// <summary>
        /// Decoded MRAID script text. It stays empty until loadJSIntoString runs, and LoadJS
        /// injects whatever it holds, so loadJSIntoString must be called first.
        /// </summary>
        protected String mraidJSString = string.Empty;

        public MraidWebViewBridge(AdContext adContext, AdBundle theAd) : base(adContext, theAd)
        {
            // From here on, every call made through adContext.APIMediator.JSInterface, including
            // those in this class, reaches this instance and its webView.
            adContext.APIMediator.JSInterface = this;
            // Both subscriptions are removed in Dispose; without that the environment would keep
            // calling into a disposed bridge.
            InstanceManager.Environment[adContext.Namespace].Resuming += AdPlayer_Resuming;
            InstanceManager.Environment[adContext.Namespace].Suspending += AdPlayer_Suspending;
        }

        /// <summary>
        /// Tells the page it is viewable again after the app resumes; the JSON carries isViewable
        /// as the string produced by true.ToString(), which is "True".
        /// </summary>
        private void AdPlayer_Resuming(Object sender, EventArgs e)
        {
            try {
                var propertiesObject = MiscUtils.DictionaryToJson(new Dictionary<String, String> {
              {"isViewable", true.ToString() },
          }, false);

            // The task is not awaited, so the catch below only covers building the JSON and
            // starting the task; failures inside the UI-thread work go to the Log passed to
            // ExecuteTaskInUIThreadAsync.
            Task.Run(async () =>
            {
              await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
              {
                  await  adContext.APIMediator.JSInterface.notifyPropertiesChange(propertiesObject);
              }, Log);
          });
            }catch (Exception err) {
                Log.Error("AdPlayer Resuming", err);
            }
        }

        /// <summary>
        /// Reports the ad as not viewable by calling the JS interface directly on the caller's
        /// thread, without the UI-thread dispatch that the suspend handler uses, and returns true
        /// as soon as the call is started.
        /// </summary>
        public override bool Pause()
        {
            var propertiesDic = new Dictionary< String, string>
            { 
                {"isViewable", false.ToString()},
            };

                var propertiesObject = MiscUtils.DictionaryToJson(propertiesDic, false);
                adContext.APIMediator.JSInterface.notifyPropertiesChange(propertiesObject);

            return true;
        }

        /// <summary>
        /// Gives focus back to the WebView first, then reports the ad as viewable to the page;
        /// always returns true.
        /// </summary>
        public override bool ContinuePlay()
        {
            var propertiesDic = new Dictionary<String, string>
            {
                {"isViewable", true.ToString()}
            };

            var propertiesObject = MiscUtils.DictionaryToJson(propertiesDic, false);

            RefocusWebview();

            adContext.APIMediator.JSInterface.notifyPropertiesChange(propertiesObject);
            return true;
        }

        /// <summary>
        /// Mirror of AdPlayer_Resuming: sends isViewable "False" from a queued task on the UI
        /// thread, and the catch covers only the synchronous part.
        /// </summary>
        private void AdPlayer_Suspending(Object sender, SuspendingEventArgs e)
        {
            try {
            var propertiesObject = MiscUtils.DictionaryToJson(new Dictionary<String, String> {
              {"isViewable", false.ToString() },
          }, false);
            Task.Run(async () =>
            {
              await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
              {
                  await adContext.APIMediator.JSInterface.notifyPropertiesChange(propertiesObject);
              }, Log);
          });
      }
        catch (Exception err) {
        Log.Error("AdPlayer Suspending", err);
}
        }

    /// <summary>
    /// Returns the DESIGN_FRAMEWORK_INDEX template setting, or an empty string when the key is
    /// absent, so callers cannot tell a missing setting from an empty one.
    /// </summary>
    protected String GetCacheableReplacementForIndexFile()
    {
        String index = String.Empty;
        if (ad.TemplateSettingMap.ContainsKey("DESIGN_FRAMEWORK_INDEX"))
        {
            index = ad.TemplateSettingMap["DESIGN_FRAMEWORK_INDEX"];
        }
        return index;
    }

    public override void Dispose()
    {
        InstanceManager.Environment[adContext.Namespace].Resuming -= AdPlayer_Resuming;
        InstanceManager.Environment[adContext.Namespace].Suspending -= AdPlayer_Suspending;
        base.Dispose();
    }

    /// <summary>
    /// Builds the full initial MRAID property set sent after navigation. Example: a 1920x1080
    /// screen gives maxSize and screenSize {height:"1080", width:"1920"}, and defaultPosition and
    /// currentPosition the same plus x:"0", y:"0". All values are passed as strings.
    /// </summary>
    private JsonObject getInitialPropertiesDic()
    {
        var deviceInfo = InstanceManager.Environment[adContext.Namespace].DeviceInfo;
        var staticPropertiesDic = new Dictionary<String, String>
        {
         {"os", "windows"},
         {"osVersion", "Win81"},
         {"version", "1.0"},
         {"isViewable", true.ToString()},
         {"placementType", "interstitial"},
         {"incentivized", adContext.AdConfig.Incentivized.ToString()}
        };

        // Consent fields are added before serialization; if the GDPR setup throws, they are simply
        // absent and the error is logged.
        this.SetupGDPRProperties(staticPropertiesDic);

        var maxSizeDic = new Dictionary<String, String>
        {
            {"height", deviceInfo.ScreenHeight.ToString()},
            {"width", deviceInfo.ScreenWidth.ToString()},
        };

        // Serialized before x and y are added, so the size objects carry only height and width,
        // while the position object reuses the same dictionary with the coordinates added. Each
        // object is added under two keys.
        var maxSizeObject = MiscUtils.DictionaryToJson(maxSizeDic, false);
        maxSizeDic["x"] = "0";
        maxSizeDic["y"] = "0";

        var defaultPositionObject = MiscUtils.DictionaryToJson(maxSizeDic, false);

        var supportsDict = new Dictionary< String, String >
        {
                {"inlineVideo", "false"},
                {"sms", "false"},
                {"storePicture", "false"},
                {"calendar", "false"},
                {"tel", "false"},
        };

        var supportsObject = MiscUtils.DictionaryToJson(supportsDict, false);
        var rtn = MiscUtils.DictionaryToJson(staticPropertiesDic, false);
        rtn.Add("maxSize", maxSizeObject);
        rtn.Add("screenSize", maxSizeObject);
        rtn.Add("defaultPosition", defaultPositionObject);
        rtn.Add("currentPosition", defaultPositionObject);
        rtn.Add("supports", supportsObject);
        return rtn;
    }

        private void SetupGDPRProperties(Dictionary< String, String> staticPropertiesDic)
        {
            try
            {
                // The dialog view is created only so the GDPR manager can fill in its texts, which
                // are then copied into the properties.
                GdprView dialogView = new GdprView(this.adContext.Namespace, null);
                IGDPRManager gdprManager = InstanceManager.Environment[adContext.Namespace].GDPRManager;
                gdprManager.SetupDialogText(dialogView);
                gdprManager.WatchForTimeout();
                staticPropertiesDic["consentRequired"] = gdprManager.ConsentRequired.ToString();
                staticPropertiesDic["consentTitleText"] = dialogView.Title;
                staticPropertiesDic["consentBodyText"] = dialogView.DescriptiveText;
                staticPropertiesDic["consentAcceptButtonText"] = dialogView.PrimaryButtonText;
                staticPropertiesDic["consentDenyButtonText"] = dialogView.SecondaryButtonText;
            }
            catch (Exception err)
            {
                Log.Error("SetupGDPRProperties", err);
            }
        }

        override protected void WebView_NavigationStarting(object sender, WebViewNavigationStartingEventArgs e)
        {
        }

        override protected void WebView_DOMContentLoaded(object sender, WebViewDOMContentLoadedEventArgs e)
        {

        }

        protected void loadJSIntoString()
        {
            // The resource holds the script as base64 text; it is decoded and read as UTF-8.
            byte[] mraidFileBytes = Convert.FromBase64String(Resources.vg_mraid_min_js);
            mraidJSString = Encoding.UTF8.GetString(mraidFileBytes, 0, mraidFileBytes.Length);
        }

        /// <summary>
        /// Injects mraidJSString on the UI thread, so it must follow loadJSIntoString.
        /// </summary>
        protected async Task LoadJS()
        {
            await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                // Inject vg_mraid_min.js
                await MiscUtils.InvokeScriptAsync(Log, webView, mraidJSString);
            }, Log);
        }

        /// <summary>
        /// Reports a resize as the new max and screen size, with both positions at 0,0. Example: a
        /// resize to 800x600 sends height "600" and width "800", formatted by double.ToString.
        /// Exceptions are caught here because async void handlers cannot pass them to a caller.
        /// </summary>
        override protected async void WebView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                var propertiesDic = new Dictionary<String, string>();

                var sizeDic = new Dictionary<String, string>
                { 
                    {"height", e.NewSize.Height.ToString()},
                    {"width", e.NewSize.Width.ToString()},
                };

                var maxSizeObject = MiscUtils.DictionaryToJson(sizeDic, false);

                sizeDic["x"] = "0";
                sizeDic["y"] = "0";

                var positionObject = MiscUtils.DictionaryToJson(sizeDic, false);

                // The empty dictionary yields a bare JSON object that only holds the four nested
                // objects added below.
                var propertiesObject = MiscUtils.DictionaryToJson(propertiesDic, false);
                propertiesObject.Add("maxSize", maxSizeObject);
                propertiesObject.Add("screenSize", maxSizeObject);
                propertiesObject.Add("defaultPosition", positionObject);
                propertiesObject.Add("currentPosition", positionObject);

                await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                {
                    Log.Info("Send Notify notifyPropertiesChange Event");
                    await adContext.APIMediator.JSInterface.notifyPropertiesChange(propertiesObject);
                }, Log);
            }
            catch (Exception err)
            {
                Log?.Error(err?.ToString());
            }
        }

        override protected async void WebView_ScriptNotify(object sender, NotifyEventArgs e)
        {
            try
            {
                Log.Info(string.Format("Receive script notify： {0}", e.Value.ToLower()));

                // Uri gives the command host in lower case, and the query keys are lower-cased when
                // split; the values (links among them) keep their case. Anything that does not
                // parse as a URI is treated as a possible debug message, not a command.
                if (Uri.IsWellFormedUriString(e.Value, UriKind.RelativeOrAbsolute))
                {
                    Uri uri = new Uri(e.Value);
                    if (uri.Scheme == "mraid")
                    {
                        Dictionary<string, string> jsCommandDic = MiscUtils.SplitJSCommandToDictionary(uri.Query);
                        await adContext.APIMediator.processMRAIDCommand(uri.Host, jsCommandDic);
                    }
                }
                else
                {
                    CheckForDebugMessage(e.Value);
                }
            }
            catch (Exception err)
            {
                Log.Error("WebView.bridge." + nameof(MraidWebViewBridge), err);
            }
        }

        /// <summary>
        /// Wraps the fixID helper and its calls in an immediately invoked function that assigns
        /// fixed ids to close, privacy, download, mute, consent and reward controls by CSS
        /// selector. class*= is a substring match, so 'consent-button' also matches
        /// 'no-consent-button' elements and 'mute-video' also matches 'unmute-video'.
        /// </summary>
        private void InjectAutomationIds()
        {
            string injectScript = $@"
                    (function() {{
                        {GetInjectAutomationIdMethod()}

                        fixID(""div[class='close'"", ""close_auto_id_mraid"");
                        fixID(""svg[class*='close-btn'"", ""close_btn_id_mraid"");

                        fixID(""div[class*='privacy-button'"", ""privacy_btn_id_mraid"");
                        fixID(""svg[class*='lock-icon'"", ""privacy_icon_id_mraid"");

                        fixID(""svg[class*='download-icon'"", ""download_icon_id_mraid"");

                        /* Mute-UnMute Controls */
                        fixID(""div[class*='mute-icon-container'"", ""mute_icon_container_id_mraid"");
                        fixID(""div[class*='unmute-video-wrap'"", ""unmute_video_wrap_id_mraid"");
                        fixID(""svg[class*='unmute-video'"", ""unmute_video_id_mraid"");

                        fixID(""div[class*='mute-video-wrap'"", ""mute_video_wrap_id_mraid"");
                        fixID(""svg[class*='mute-video'"", ""mute_video_id_mraid"");

                        fixID(""div[class*='no-consent-button'"", ""gdpr_no_consent_button"");
                        fixID(""div[class*='consent-button'"", ""gdpr_consent_button"");

                        fixID(""div[class*='primary-button'"", ""rewarded_primary_button"");
                        fixID(""div[class*='secondary-button'"", ""rewarded_secondary_button"");
                    }})();
                ";

            // Passes 5 as the retry count to TryAgainNTimes for the injection.
            TryAgainNTimes(() => { InjectJavaScript(injectScript, null); }, 5);
        }

        /// <summary>
        /// Runs, in order: volume setup, routing container messages, initial properties, the ready
        /// event and optional automation ids. The base handler runs only after the UI-thread work
        /// has finished.
        /// </summary>
        override protected async void WebView_NavigationCompleted(object sender, WebViewNavigationCompletedEventArgs e)
        {
            try
            {
                // The configured volume goes through MakeSureVolumeInRange before it reaches the
                // HTML5 media fix.
                double v = MiscUtils.MakeSureVolumeInRange(adContext.AdConfig.Volume, Log);
                FixHtml5AdVolume(v, false);
                await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                {
                    try
                    {
                        /////Send Notify notifyPropertiesChange Event
                        Log.Info("Send Notify notifyPropertiesChange Event");
                        // Points the page's notifyContainer at window.external.notify so that
                        // MRAID commands from the page come back through WebView_ScriptNotify.
                        await MiscUtils.InvokeScriptAsync(Log, webView, "if (window.zenteza){window.zenteza.mraidBridge.notifyContainer = function(message){window.external.notify(message);};}");
                        await adContext.APIMediator.JSInterface.notifyPropertiesChange(getInitialPropertiesDic());
                        /////Send Notify Ready Event
                        Log.Info("Send Notify Ready Event");
                        await sendNotifyReadyEvent();
                        // Automation ids are injected only when s_injectAutomationIdsIntoHtml is
                        // set, and only after the ready event.
                        if (s_injectAutomationIdsIntoHtml)
                        {
                            InjectAutomationIds();
                        }
                    }
                    catch (Exception err)
                    {
                        Log.Error(err.ToString());
                    }
                }, Log);
                base.WebView_NavigationCompleted(sender, e);
            }
            catch (Exception err)
            {
                Log.Error("WebView_NavigationCompleted", err);
            }
        }

        /// <summary>
        /// Tells the page that the last command has finished. The UI-thread work is skipped when
        /// webView is null, and true is returned in every case.
        /// </summary>
        async public Task<Boolean> notifyCommandComplete(String command)
        {
            await Task.Run(async () =>
            {
                await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                       {
                           if (webView != null)
                               await MiscUtils.InvokeScriptAsync(Log, webView, "if(window.zenteza){window.zenteza.mraidBridge.notifyCommandComplete();}");
                       }, Log);
            });

            return true;
        }

        async public Task<Boolean> fireVideoCompleteEvent()
        {
            // The video-complete event is forwarded only for the zenteza_mraid ad type. Other types
            // return true without notifying the page.
            if (ad.AdType == "zenteza_mraid")
            {
                await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                {
                    await MiscUtils.InvokeScriptAsync(Log, webView, "if(window.zenteza){window.zenteza.mraidBridgeExt.fireVideoCompleteEvent();}");
                }, Log);
            }

            return true;
        }

        /**
        * Send notifyPropertiesChange event to webview's JS
        */
        async public Task<Boolean> notifyPropertiesChange(JsonObject changedProperties)
        {
            // Stringify produces a JSON literal, which is spliced into the script as the object
            // argument.
            String changedPropertiesStr = changedProperties.Stringify();

            // The window.zenteza guard makes this a no-op while the MRAID script is not loaded yet.
            String notifyJsScript = string.Format("if(window.zenteza)window.zenteza.mraidBridge.notifyPropertiesChange({0});", changedPropertiesStr);
            await MiscUtils.InvokeScriptAsync(Log, webView, notifyJsScript);

            return true;
        }

        /**
        * Request close the ad player. 
        */
        virtual public async Task<Boolean> requestMRAIDClose()
        {
            // Guarded the same way as the other calls, so the script does nothing until
            // window.zenteza exists.
            string notifyJSScript = @"if(window.zenteza){window.zenteza.mraidBridgeExt.requestMRAIDClose();}";
            await MiscUtils.InvokeScriptAsync(Log, webView, notifyJSScript);

            return true;
        }

        /// <summary>
        /// Routes the back button through the mediator's JS interface, which the constructor set to
        /// this instance, so a subclass override of requestMRAIDClose applies. The call is started
        /// and true is returned at once.
        /// </summary>
        async public override Task<Boolean> BackButtonPressed()
        {
            adContext.APIMediator.JSInterface.requestMRAIDClose();
            return true;
        }

        /// <summary>
        /// VK_A clicks the focused element, 3 moves focus forward and 4 moves it back; any other
        /// key is ignored.
        /// </summary>
        public override void HandleKeyEvent(int key)
        {
            switch (key)
            {
                case KeyInputEvent.VK_A:
                    clickFocusedElement();
                    break;
                case 3:
                    focusNextElement();
                    break;
                case 4:
                    focusPreviousElement();
                    break;
            }
        }

        private void focusPreviousElement()
        {
            // Like the other focus helpers, this starts the script without awaiting it.
            MiscUtils.InvokeScriptAsync(Log, webView, jsFocusByIndex(prevIndex()));
        }

        private void focusNextElement()
        {
            MiscUtils.InvokeScriptAsync(Log, webView, jsFocusByIndex(nextIndex()));
        }

        private void focusCurrentElement()
        {
            MiscUtils.InvokeScriptAsync(Log, webView, jsFocusByIndex(currentIndex));
        }

        private int prevIndex()
        {
            return newIndex(currentIndex - 1);
        }

        private int nextIndex()
        {
            return newIndex(currentIndex + 1);
        }

        /// <summary>
        /// Stores and returns the wrapped index. Values above 3 become 1 and values below 1 become
        /// 3. Example: at 3, nextIndex gives 4, which wraps to 1; at 0, prevIndex gives -1, which
        /// wraps to 3.
        /// </summary>
        private int newIndex(int v)
        {
            int maxIndex = 3;
            int minIndex = 1;
            currentIndex = v;
            if (currentIndex > maxIndex)
            {
                currentIndex = minIndex;
            }
            if (currentIndex < minIndex)
            {
                currentIndex = maxIndex;
            }
            return currentIndex;
        }

        /// <summary>
        /// Builds a script that focuses and scrolls to the first element whose tabIndex equals
        /// index, and does nothing if there is none. The doubled braces are literal braces for
        /// string.Format.
        /// </summary>
        private static string jsFocusByIndex(int index)
        {
            return string.Format(
                "(function() {{" +
                    "console.log('change focus to index:' + {0});" +
                    " var elements = document.getElementsByTagName(\"*\");" +
                    "for (var i = 0; i < elements.length; i++)" +
                    "{{" +
                    "    if (elements[i].tabIndex == {0})" +
                    "    {{" +
                    "        elements[i].focus();" +
                    "        elements[i].scrollIntoView();" +
                    "        break;" +
                    "    }}" +
                    "}}" +
                "}})()", index);
        }

        /// <summary>
        /// Clicks whatever element the page currently reports as document.activeElement, which is
        /// set by the focus scripts above.
        /// </summary>
        private void clickFocusedElement()
        {
            String js = "document.activeElement.click()";
            MiscUtils.InvokeScriptAsync(Log, webView, js);
        }
    }
}
