using System;

namespace DraleRel.bridge
{
    internal abstract partial class WebViewBridge : IDisposable
    {
        /// <summary>
        /// Removes the handlers setWebView added and drops the view, so later script calls do
        /// nothing. A load still waiting for its first navigation gets false.
        /// </summary>
        public virtual void Dispose()
        {
            if (webView != null)
            {
                webView.ScriptNotify -= WebView_ScriptNotify;
                webView.SizeChanged -= WebView_SizeChanged;
                webView.ContentLoading -= WebView_ContentLoading;
                webView.DOMContentLoaded -= WebView_DOMContentLoaded;
                webView.NavigationCompleted -= WebView_NavigationCompleted;
                webView.NavigationStarting -= WebView_NavigationStarting;
                webView = null;
            }
            Ready.TrySetResult(false);
        }
    }
}
