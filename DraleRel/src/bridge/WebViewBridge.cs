/*
 * Wraps a XAML WebView that plays the HTML part of an ad, and picks a concrete bridge subclass
 * from the ad's type string. The caller creates a bridge with create, attaches the view with
 * setWebView, then awaits LoadWebView. That call returns false at once when the ad has no web
 * part; otherwise it waits for the Ready task, which the first completed navigation sets to true.
 * After each navigation the bridge injects script that routes page messages to
 * window.external.notify, where the subclasses' ScriptNotify handler receives them. Static members
 * keep the most recently built context, so the debugging helpers can reach the current view
 * without an instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using DraleRel.adplay;
using DraleRel.utils;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DraleRel.bridge
{
    internal abstract partial class WebViewBridge : IDisposable
    {
        protected IDiagnosticLog Log;
        protected AdBundle ad;
        

        protected WebView webView;
        protected AdContext adContext;
        /// <summary>
        /// Each constructor overwrites this, so InjectJavaScript and GetHtml always act on the view
        /// of whichever bridge was built last.
        /// </summary>
        internal static AdContext s_lastAdContext;
        public static bool s_injectAutomationIdsIntoHtml = false;
        /// <summary>
        /// Completed once only: with false by LoadWebView when there is no web part, or with true
        /// by the first NavigationCompleted; the IsCompleted check there keeps later navigations
        /// from calling SetResult a second time.
        /// </summary>
        public TaskCompletionSource<bool> Ready { get; } = new TaskCompletionSource<bool>();
        public WebViewBridge(AdContext adContext, AdBundle theAd)
        {
            this.adContext = adContext;
            s_lastAdContext = adContext;
            // The logger is looked up per context namespace here, so Log is set before any WebView
            // handler can run.
            Log = InstanceManager.Environment[adContext.Namespace].GetLogger<WebViewBridge>();
            ad = theAd;

        }

        public static event EventHandler<DebuggerEventArgs> DebugMessageEventHandler;

        abstract protected void WebView_NavigationStarting(object sender, WebViewNavigationStartingEventArgs e);
        abstract protected void WebView_ContentLoading(object sender, WebViewContentLoadingEventArgs e);
        abstract protected void WebView_DOMContentLoaded(object sender, WebViewDOMContentLoadedEventArgs e);
        abstract protected void WebView_ScriptNotify(object sender, NotifyEventArgs e);
        abstract protected void WebView_SizeChanged(object sender, SizeChangedEventArgs e);
        abstract public Task<bool> BackButtonPressed();
        abstract public void HandleKeyEvent(int key);

        
        internal class DebuggerEventArgs : EventArgs
        {
            public string message;
        }

        /// <summary>
        /// Types "zenteza_local" and "zenteza_streaming", and any unrecognised or null AdType, all
        /// fall through to LegacyWebViewBridge.
        /// </summary>
        static public WebViewBridge create(AdContext adContext, AdBundle theAd)
        {
            WebViewBridge ret;
            switch (theAd.AdType)
            {
                case "zenteza_mraid":
                    ret = new ZentezaMraidWebViewBridge(adContext, theAd);
                    break;

                case "third_party_mraid":
                    ret = new ThirdPartyMraidWebViewBridge(adContext, theAd);
                    break;

                case "zenteza_local":
                case "zenteza_streaming":
                default:
                    ret = new LegacyWebViewBridge(adContext, theAd);
                    break;
            }

            return ret;
        }
        public virtual bool Pause()
        {
            return true;
        }
        public virtual bool ContinuePlay()
        {
            // Puts keyboard focus back on the view on resume; this base version always reports
            // success.
            RefocusWebview();
            return true;
        }
        public virtual async Task<bool> LoadWebView()
        {
            if(!ad.IsWebPartExist())
            {
                Ready.SetResult(false);
                return false;
            }
            // Returns only after WebView_NavigationCompleted sets Ready, so it waits indefinitely
            // if the view is never attached or never finishes navigating.
            return await Ready.Task;
        }

        protected void RefocusWebview()
        {
            try
            {
                // The view is null until setWebView runs, and a failing Focus call is logged
                // instead of thrown.
                if(webView != null)
                    webView.Focus(FocusState.Programmatic);
            }
            catch(Exception e)
            {
                Log.Error(e.ToString());
            }
        }
        /// <summary>
        /// Handlers are attached at call time, so the view must be set before its first navigation
        /// finishes, or Ready is never completed by it.
        /// </summary>
        public void setWebView(WebView theView)
        {
            webView = theView;
            webView.ScriptNotify += WebView_ScriptNotify;
            webView.SizeChanged += WebView_SizeChanged;
            webView.ContentLoading += WebView_ContentLoading;
            webView.DOMContentLoaded += WebView_DOMContentLoaded;
            webView.NavigationCompleted += WebView_NavigationCompleted;
            webView.NavigationStarting += WebView_NavigationStarting;

        }
        protected ISDKCommandInterface getSdkInterface()
        {
            return adContext.APIMediator.SDKInterface;
        }

        /// <summary>
        /// As an async void handler nothing can propagate to the caller, so every failure is caught
        /// and logged here.
        /// </summary>
        protected virtual async void WebView_NavigationCompleted(object sender, WebViewNavigationCompletedEventArgs e)
        {
            try
            {
                if (!Ready.Task.IsCompleted)
                {
                    Ready.SetResult(true);
                }
                // Only when the page defines window.zenteza, its notifyContainer is replaced so
                // the ad's messages arrive through window.external.notify in WebView_ScriptNotify.
                await MiscUtils.InvokeScriptAsync(Log, webView, "if (window.zenteza){window.zenteza.mraidBridge.notifyContainer = function(message){window.external.notify(message);};}");

                if (s_debuggingOn)
                {
                    // Reports page script errors as notify strings starting with 'ERR:', followed
                    // by the url and the line.
                    string command = "window.onerror = function(error, url, line) {window.external.notify( 'ERR:'+error+' url'+url+' Line: '+line);};";
                    await MiscUtils.InvokeScriptAsync(Log, webView, command);
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the thread pool without waiting. With the default count of 5, action runs at
        /// roughly 0, 300, 600, 900 and 1200 ms, and the first exception ends the remaining
        /// attempts.
        /// </summary>
        protected void TryAgainNTimes(Action action, int count = 5)
        {
            Task.Run(async () =>
            {
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        action();
                        await Task.Delay(300);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                }
            });
        }

        protected void CheckForDebugMessage(string value)
        {
            Log.Info($"Got Debug Message {value}");
            // The event is static, so one subscriber receives debug messages from every bridge
            // instance.
            DebugMessageEventHandler?.Invoke(this, new DebuggerEventArgs { message = value });
        }

        /// <summary>
        /// Evaluates the page's outerHTML on the last context's view and hands the string to
        /// callback; callback is not called when no view is found.
        /// </summary>
        internal static void GetHtml(Func<string, Task> callback)
        {
            WebViewBridge.InjectJavaScript("document.documentElement.outerHTML;", callback);
        }
        protected static void InjectJavaScript(string javaScript, Func<string, Task> callback = null)
        {
            IDiagnosticLog log = null;
            Task.Run(async () =>
            {
                try
                {
                    // With no bridge built yet, nothing runs and callback is never invoked.
                    if (s_lastAdContext != null)
                    {
                        log = InstanceManager.Environment[s_lastAdContext.Namespace].GetLogger<WebViewBridge>();

                        string html = null;
                        // WebView members must be used on the UI thread, so the work is sent to
                        // the main view's dispatcher. The async lambda runs as async void, so its
                        // errors are caught inside it.
                        await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                        {
                            try
                            {
                                var webView = MiscUtils.FindWebView(s_lastAdContext) as WebView;
                                if (webView == null)
                                {
                                    log.Error("Couldn't get WebView to inject JavaScript!");
                                    html = "Couldn't find WebView.  Are you playing the html portion of an Ad?";
                                }
                                else
                                {
                                    // InvokeScriptAsync with "eval" returns the script's result as
                                    // a string, which is then passed to callback.
                                    html = await webView.InvokeScriptAsync("eval", new List<string> { javaScript });

                                    if (callback != null)
                                    {
                                        await callback(html);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error(ex.ToString());
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.Error(ex.ToString());
                    }
                }
            });
        }
        public void FixHtml5AdVolume(double volume,bool overRide=false)
        {
            try
            {
                
                // A volume of exactly 1 counts as nothing to change unless overRide is set. For
                // example, 0.5 runs the volume script five times, 300 ms apart, on a pool thread.
                if(volume ==1d && !overRide)
                {
                    return;
                }
                Task.Run(async () =>
                {
                    for (int i = 0; i < 5; i++)
                    {
                        await TryToFixHtml5Volume(volume);
                        await Task.Delay(300);
                    }                    
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
            
        }
        async private Task TryToFixHtml5Volume(double volume)
        {
            try
            {
                // The script is built from the volume the caller asked for.
                string javascript = MiscUtils.GetHtml5VolumeControlJavascript(volume, Log);
                // Each failed attempt is logged here, so one failure does not stop the retry loop
                // in FixHtml5AdVolume.
                await MiscUtils.InvokeScriptAsync(Log, webView, javascript);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Returns only a function definition, so callers must append their own fixID calls.
        /// fixID(expr, name) gives every element matching the CSS selector expr that id and name,
        /// but only where its id or name is empty or missing.
        /// </summary>
        protected string GetInjectAutomationIdMethod()
        {
            return @"
                function fixID(expr, name)
                {
                    var dcloseLinks = document.querySelectorAll(expr);
                    if (dcloseLinks == null)
                    {
                        return;
                    }
                    for (var i = 0; i < dcloseLinks.length; i++)
                    {
                        var dcloseLink = dcloseLinks[i];
                        if (dcloseLink != null && (dcloseLink.id == """" || dcloseLink.id == null)) 
                        { 
                            dcloseLink.id = name;
                        };
                        if (dcloseLink != null && (dcloseLink.name == """" || dcloseLink.name == null)) 
                        { 
                            dcloseLink.name = name;
                        };
                    }
                }
            ";
        }

        /// <summary>
        /// When true, every completed navigation also installs the window.onerror reporter.
        /// </summary>
        public static bool s_debuggingOn = false;
    };
}
