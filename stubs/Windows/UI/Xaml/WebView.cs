// Stand-in for the Windows.UI.Xaml WebView: it reads the document and raises the navigation events on the UI thread; no script engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml.Navigation;
using Windows.Web;

namespace Windows.UI.Xaml.Navigation
{
    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);

    public sealed class NavigationEventArgs
    {
        internal NavigationEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public delegate void NotifyEventHandler(object sender, NotifyEventArgs e);

    public sealed class NotifyEventArgs
    {
        internal NotifyEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public sealed class WebViewNavigationStartingEventArgs
    {
        internal WebViewNavigationStartingEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public sealed class WebViewContentLoadingEventArgs
    {
        internal WebViewContentLoadingEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public sealed class WebViewDOMContentLoadedEventArgs
    {
        internal WebViewDOMContentLoadedEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public sealed class WebViewNavigationCompletedEventArgs
    {
        internal WebViewNavigationCompletedEventArgs(Uri uri, bool isSuccess)
        {
            Uri = uri;
            IsSuccess = isSuccess;
        }

        public Uri Uri { get; }
        public bool IsSuccess { get; }
    }

    public sealed class WebView : FrameworkElement
    {
        private readonly List<string> invokedScripts = new List<string>();

        /// <summary>
        /// This value is only stored and nothing is drawn, unlike the real WebView, which paints
        /// this colour behind the page.
        /// </summary>
        public Color DefaultBackgroundColor { get; set; }

        /// <summary>
        /// The last document navigated to: its URI (null for NavigateToString).
        /// </summary>
        public Uri Source { get; private set; }

        /// <summary>
        /// Stand-in: the text of the last document navigated to.
        /// </summary>
        public string DocumentText { get; private set; }

        /// <summary>
        /// Stand-in: every InvokeScriptAsync call as "name(arg1, arg2)", oldest first.
        /// </summary>
        public IReadOnlyList<string> InvokedScripts
        {
            get
            {
                lock (invokedScripts)
                {
                    return invokedScripts.ToArray();
                }
            }
        }

        /// <summary>
        /// The arguments here carry only the Uri and have no Cancel property, so a handler cannot
        /// stop the navigation as it can in the real WebView.
        /// </summary>
        public event TypedEventHandler<WebView, WebViewNavigationStartingEventArgs> NavigationStarting;
        public event TypedEventHandler<WebView, WebViewContentLoadingEventArgs> ContentLoading;
        public event TypedEventHandler<WebView, WebViewDOMContentLoadedEventArgs> DOMContentLoaded;
        public event TypedEventHandler<WebView, WebViewNavigationCompletedEventArgs> NavigationCompleted;
        public event LoadCompletedEventHandler LoadCompleted;
        public event NotifyEventHandler ScriptNotify;

        public void NavigateToString(string text)
        {
            Navigate(null, () => Task.FromResult(text));
        }

        public void NavigateToLocalStreamUri(Uri source, IUriToStreamResolver streamResolver)
        {
            Navigate(source, async () =>
            {
                using (var reader = new StreamReader((await streamResolver.UriToStreamAsync(source)).AsStreamForRead()))
                {
                    return reader.ReadToEnd();
                }
            });
        }

        /// <summary>
        /// "ms-local-stream://{contentIdentifier}/{relativePath}".
        /// </summary>
        public Uri BuildLocalStreamUri(string contentIdentifier, string relativePath)
        {
            return new Uri("ms-local-stream://" + contentIdentifier + "/" + relativePath.TrimStart('/'));
        }

        /// <summary>
        /// Records the call and returns "" (there is no script engine).
        /// </summary>
        public IAsyncOperation<string> InvokeScriptAsync(string scriptName, IEnumerable<string> arguments)
        {
            lock (invokedScripts)
            {
                invokedScripts.Add(scriptName + "(" + string.Join(", ", arguments) + ")");
            }
            return Task.FromResult("").AsAsyncOperation();
        }

        /// <summary>
        /// Stand-in hook: the page calls window.external.notify(value). ScriptNotify is raised on
        /// the UI thread; the task ends when the handlers ran.
        /// </summary>
        public Task RaiseScriptNotify(string value)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            CoreDispatcher.PostToUI(() =>
            {
                try
                {
                    // This is raised for any value, whatever page is loaded, whereas the real
                    // WebView raises ScriptNotify only for pages the app's content URI rules
                    // allow.
                    ScriptNotify?.Invoke(this, new NotifyEventArgs(value));
                    done.SetResult();
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }

        /// <summary>
        /// On the UI thread: NavigationStarting, reading the document, then ContentLoading,
        /// DOMContentLoaded, NavigationCompleted and LoadCompleted (NavigationCompleted with
        /// IsSuccess false alone when the document cannot be read).
        /// </summary>
        private void Navigate(Uri uri, Func<Task<string>> read)
        {
            CoreDispatcher.PostToUI(async () =>
            {
                NavigationStarting?.Invoke(this, new WebViewNavigationStartingEventArgs(uri));
                string text;
                try
                {
                    text = await read();
                }
                catch (Exception)
                {
                    NavigationCompleted?.Invoke(this, new WebViewNavigationCompletedEventArgs(uri, false));
                    return;
                }
                Source = uri;
                DocumentText = text;
                ContentLoading?.Invoke(this, new WebViewContentLoadingEventArgs(uri));
                DOMContentLoaded?.Invoke(this, new WebViewDOMContentLoadedEventArgs(uri));
                NavigationCompleted?.Invoke(this, new WebViewNavigationCompletedEventArgs(uri, true));
                LoadCompleted?.Invoke(this, new NavigationEventArgs(uri));
            });
        }
    }
}
