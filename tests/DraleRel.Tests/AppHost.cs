using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DraleRel.shared.Controllers;
using DraleRel.shared.CrossCuttingConcerns;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraleRel.Tests
{
    /// <summary>
    /// An app as the host runs it: its own UI thread, a fresh local folder and the ad server
    /// stand-in on a free loopback port. The library's process-wide instance is dropped before and
    /// after, so each test starts it anew.
    /// </summary>
    sealed class AppHost : IDisposable
    {
        sealed class HostApp : Application
        {
            internal readonly TaskCompletionSource<bool> Launched = new TaskCompletionSource<bool>();

            protected override void OnLaunched(Windows.ApplicationModel.Activation.LaunchActivatedEventArgs args)
            {
                Launched.SetResult(true);
            }
        }

        sealed class RunningAppLog : ILogConsumer
        {
            public void Log(Type t, LogLevel level, params object[] values)
            {
                ((ILogConsumer)InstanceManager.Environment[InstanceManager.GetDefaultNameSpace()]).Log(t, level, values);
            }
        }

        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        static readonly (double ForInit, double ForAd) s_minimumDiskSpace = (LowDiskSpaceController.MinimumDiskSpaceForInit, LowDiskSpaceController.MinimumDiskSpaceForAd);

        public AdServer.AdServer Server { get; private set; }
        public string LocalFolder { get; private set; }
        HostApp app;
        Thread uiThread;

        /// <summary>
        /// Starts the server and the app; a test may change the server's data first.
        /// </summary>
        public static AppHost Start(Action<System.Text.Json.Nodes.JsonObject> data = null, string localFolder = null)
        {
            var host = new AppHost();
            host.UseLocalFolder(localFolder ?? Directory.CreateTempSubdirectory("DraleRel.Tests").FullName);
            host.Server = new AdServer.AdServer(Path.Combine(AppContext.BaseDirectory, "data.json"));
            data?.Invoke(host.Server.Data);
            host.Server.Start(string.Format("http://127.0.0.1:{0}/", AdServer.AdServer.FreePort()));
            host.StartApp();
            return host;
        }

        void UseLocalFolder(string folder)
        {
            AdFactory.DisposeInstance();
            LocalFolder = folder;
            Environment.SetEnvironmentVariable("DRALEREL_LOCAL_FOLDER", folder);
            // Videos of the stand-in player last a second.
            Environment.SetEnvironmentVariable("DRALEREL_MEDIA_DURATION", "1");
            // What a new process would start without: the settings container of the first folder
            // that PersistentSettings saw, the playable states already reported and the free space
            // limits that a DraleRelConfig set.
            LowDiskSpaceController.MinimumDiskSpaceForInit = s_minimumDiskSpace.ForInit;
            LowDiskSpaceController.MinimumDiskSpaceForAd = s_minimumDiskSpace.ForAd;
            typeof(PersistentSettings).GetField("s_localSettings", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, ApplicationData.Current.LocalSettings);
            ((System.Collections.IDictionary)typeof(OnAdPlayableChangedController).GetField("s_previousNotifications", BindingFlags.NonPublic | BindingFlags.Static)
                .GetValue(null)).Clear();
        }

        static bool s_loggersRedirected;

        /// <summary>
        /// The library keeps two loggers in statics, made for the environment that first needed
        /// them; in one process of several apps they log to the app that is running instead. Done
        /// while an environment exists, as the static logger's initializer needs one.
        /// </summary>
        static void RedirectStaticLoggers()
        {
            if (s_loggersRedirected || InstanceManager.GetDefaultNameSpace() == null || !InstanceManager.Environment.ContainsKey(InstanceManager.GetDefaultNameSpace()))
            {
                return;
            }
            foreach (var type in new[] { typeof(DraleRel.adplay.MRAIDCommandFactory), typeof(DraleRel.shared.Models.PrivacyIds) })
            {
                type.GetField("s_log", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Logger<AppHost>(new RunningAppLog()));
            }
            s_loggersRedirected = true;
        }

        void StartApp()
        {
            var created = new TaskCompletionSource<HostApp>();
            uiThread = new Thread(() => Application.Start(p => created.SetResult(new HostApp()))) { IsBackground = true };
            uiThread.Start();
            app = created.Task.Result;
            Assert.True(app.Launched.Task.Wait(Timeout));
        }

        /// <summary>
        /// Runs the work on the UI thread, as the app's own code runs.
        /// </summary>
        public async Task<T> OnUI<T>(Func<T> work)
        {
            T result = default(T);
            await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => result = work());
            return result;
        }

        public Task OnUI(Action work)
        {
            return OnUI(() => { work(); return true; });
        }

        /// <summary>
        /// The element of the window's tree with this automation id, or null.
        /// </summary>
        public static FrameworkElement Find(DependencyObject root, string automationId)
        {
            return Descendants(root).OfType<FrameworkElement>().FirstOrDefault(e => Windows.UI.Xaml.Automation.AutomationProperties.GetAutomationId(e) == automationId);
        }

        /// <summary>
        /// The element and all below it in the tree.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            yield return root;
            for (int i = 0; i < Windows.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            {
                foreach (var below in Descendants(Windows.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i)))
                {
                    yield return below;
                }
            }
        }

        /// <summary>
        /// Clicks the window's button with this automation id as a user would, through the
        /// automation API; false when there is no such button or it does not show as enabled
        /// (a disabled widget button is half transparent).
        /// </summary>
        public Task<bool> Click(string automationId)
        {
            return OnUI(() =>
            {
                var button = Find(Window.Current.Content, automationId) as Windows.UI.Xaml.Controls.Button;
                if (button == null || !button.IsEnabled || button.Opacity < 1)
                {
                    return false;
                }
                for (UIElement shown = button; shown != null; shown = Windows.UI.Xaml.Media.VisualTreeHelper.GetParent(shown) as UIElement)
                {
                    if (shown.Visibility != Visibility.Visible)
                    {
                        return false;
                    }
                }
                ((Windows.UI.Xaml.Automation.Provider.IInvokeProvider)new Windows.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button)
                    .GetPattern(Windows.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();
                return true;
            });
        }

        /// <summary>
        /// Plays the control's ad from the UI thread, as the app does; the source completes with
        /// the ad's end.
        /// </summary>
        public async Task<TaskCompletionSource<AdEndEventArgs>> Play(DraleRel.UI.ZentezaAdControl control)
        {
            var end = new TaskCompletionSource<AdEndEventArgs>();
            await OnUI(() => control.OnAdEnd += (s, e) => end.TrySetResult(e));
            Assert.NotNull(await (await OnUI(() => control.PlayAdAsync())).AsTask().WaitAsync(Timeout));
            return end;
        }

        /// <summary>
        /// The page in the window's WebView calls window.external.notify(value), as the end card
        /// or creative does when the user clicks in it.
        /// </summary>
        public async Task Notify(string value)
        {
            await (await WebView()).RaiseScriptNotify(value);
        }

        /// <summary>
        /// The ad's WebView in the window, or null.
        /// </summary>
        public Task<Windows.UI.Xaml.Controls.WebView> WebView()
        {
            return OnUI(() => (Windows.UI.Xaml.Controls.WebView)Find(Window.Current.Content, "webView_Zenteza"));
        }

        /// <summary>
        /// Waits until the creative in the WebView has had its ready event.
        /// </summary>
        public async Task<Windows.UI.Xaml.Controls.WebView> CreativeReady()
        {
            await Eventually(async () => (await WebView())?.InvokedScripts.Any(s => s.Contains("notifyReadyEvent")) == true);
            return await WebView();
        }

        public static async Task Eventually(Func<Task<bool>> condition)
        {
            for (var until = DateTime.Now + Timeout; !await condition(); await Task.Delay(100))
            {
                Assert.True(DateTime.Now < until, "condition not met in time");
            }
        }

        /// <summary>
        /// Stops the app and starts it again on the same local folder, as after a restart.
        /// </summary>
        public void Restart()
        {
            app.Exit();
            uiThread.Join();
            UseLocalFolder(LocalFolder);
            StartApp();
        }

        public void Dispose()
        {
            RedirectStaticLoggers();
            app.Exit();
            uiThread.Join();
            AdFactory.DisposeInstance();
            Server.Dispose();
            // Work that this app's library queued last runs out before the next app starts.
            Thread.Sleep(500);
        }
    }
}
