using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DraleRel.Tests
{
    /// <summary>
    /// An MRAID creative plays in the WebView and its commands reach the library.
    /// </summary>
    public class MraidTests
    {
        /// <summary>
        /// The web view gets this script each time the library finishes a command. Counting its
        /// calls tells a test that a command has been answered.
        /// </summary>
        const string CommandComplete = "mraidBridge.notifyCommandComplete()";

        /// <summary>
        /// Plays the placement's ad through the control until its creative has had the ready event.
        /// </summary>
        static async Task<TaskCompletionSource<AdEndEventArgs>> PlayCreative(AppHost host, DraleRel.UI.ZentezaAdControl control)
        {
            // host.Play hands back the end's completion source before the creative is ready.
            // Callers can then send commands and await the end after they send close.
            var end = await host.Play(control);
            await host.CreativeReady();
            return end;
        }

        [Fact]
        public async Task CreativePlaysToItsClose()
        {
            using (var host = AppHost.Start())
            {
                var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_MRAID", callLoadAd: true);
                var end = await PlayCreative(host, control);

                var webView = await host.WebView();
                Assert.Contains("Test creative", webView.DocumentText);
                var scripts = webView.InvokedScripts.ToList();
                // The creative must get its properties before its ready event. The assertion
                // compares the first position of each script in the order they were invoked.
                Assert.True(scripts.FindIndex(s => s.Contains("notifyPropertiesChange")) < scripts.FindIndex(s => s.Contains("notifyReadyEvent")));

                await host.Notify("mraid://close");
                Assert.Equal("PLC_MRAID", (await end.Task.WaitAsync(AppHost.Timeout)).Placement);
                await host.Server.WaitForRequestAsync(r => r.Path == "/report_ad", AppHost.Timeout);
                // A close is answered by ending the ad, not by a command-complete call, so none
                // appears.
                Assert.DoesNotContain(webView.InvokedScripts, s => s.Contains(CommandComplete));
            }
        }

        /// <summary>
        /// Finds the element by automation id under the window's content on the UI thread and reads
        /// its Opacity. The close and privacy commands hide a button with 0 and show it with 1.
        /// </summary>
        static Task<double> Opacity(AppHost host, string automationId)
        {
            return host.OnUI(() => AppHost.Find(Window.Current.Content, automationId).Opacity);
        }

        [Fact]
        public async Task CommandRules()
        {
            using (var host = AppHost.Start())
            {
                var diagnostics = new System.Collections.Concurrent.ConcurrentQueue<string>();
                var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_MRAID", callLoadAd: true);
                await host.OnUI(() => control.Diagnostic += (s, e) => diagnostics.Enqueue(e.Message));
                var end = await PlayCreative(host, control);
                var webView = await host.WebView();
                Func<int> completions = () => webView.InvokedScripts.Count(s => s.Contains(CommandComplete));
                // Takes the completion count before notifying, then waits until it has grown. The
                // assertion after each call therefore sees that command's effect, not an earlier
                // one.
                Func<string, Task> command = async url =>
                {
                    int before = completions();
                    await host.Notify(url);
                    await AppHost.Eventually(async () => completions() > before);
                };

                // open goes through the launcher; a store page link opens the store's product page.
                await command("mraid://open?url=" + Uri.EscapeDataString("https://www.microsoft.com/store/apps/9wzdncrfhvjl"));
                // The store link is not launched as given: it becomes the store's product-page
                // URI, carrying the id from the link's path.
                await AppHost.Eventually(async () => Windows.System.Launcher.LaunchedUris.Any(u => u.OriginalString == "ms-windows-store://pdp/?ProductId=9wzdncrfhvjl"));
                // Any other link opens as it is, its case kept.
                await command("mraid://open?url=" + Uri.EscapeDataString("https://store.example/App?Ref=AbC"));
                await AppHost.Eventually(async () => Windows.System.Launcher.LaunchedUris.Any(u => u.OriginalString == "https://store.example/App?Ref=AbC"));

                // A tracking event's URLs are sent once.
                await command("mraid://tpat?event=postroll_view");
                await command("mraid://tpat?event=postroll_view");
                await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=postroll_view"), AppHost.Timeout);

                // The creative hides and shows the widget's buttons.
                await command("mraid://usecustomclose?sdkclosebutton=gone");
                // sdkclosebutton=gone hides the close button (0), and visible shows it again (1).
                Assert.Equal(0, await Opacity(host, "vg_close_Zenteza"));
                await command("mraid://usecustomclose?sdkclosebutton=visible");
                Assert.Equal(1, await Opacity(host, "vg_close_Zenteza"));
                await command("mraid://usecustomprivacy?usecustomprivacy=true");
                Assert.Equal(0, await Opacity(host, "vg_privacy_Zenteza"));

                await command("mraid://setorientationproperties?alloworientationchange=false&forceorientation=portrait");
                // forceorientation=portrait becomes the display's auto-rotation preference.
                Assert.Equal(Windows.Graphics.Display.DisplayOrientations.Portrait, Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences);

                // Consent given in the creative is stored.
                await command("mraid://consentaction?event=opted_out");
                // The opted_out action is read back as denied consent through the instance for the
                // same app id.
                Assert.Equal(ConsentStatus.ZentezaConsentDenied, AdFactory.GetInstance("app_test", new DraleRelConfig { ApiEndpoint = new Uri(host.Server.BaseUrl) }).GetCurrentConsentStatus());

                // Other commands are answered too; an unknown one is only logged, and a command
                // without its parameter does nothing.
                await command("mraid://actionwithvalue?event=videolength&value=10");
                await command("mraid://bogus");
                // The unknown command reaches the control's Diagnostic event with its name in the
                // message.
                Assert.Contains(diagnostics, m => m.Contains("bogus"));
                var launched = Windows.System.Launcher.LaunchedUris.Count;
                await command("mraid://open");
                // open without a url still gets its completion. The short delay gives any late
                // launch time to show up before the count is compared.
                await Task.Delay(300);
                Assert.Equal(launched, Windows.System.Launcher.LaunchedUris.Count);

                // The view counts as completed once the creative says so.
                await command("mraid://successfulview");
                await host.Notify("mraid://close");
                // The view counts as completed because successfulview came before close.
                Assert.True((await end.Task.WaitAsync(AppHost.Timeout)).IsCompletedView);
                // Checked only after the whole play, so a late duplicate tracking request would
                // already have arrived.
                Assert.Single(host.Server.Requests, r => r.Query.Contains("event=postroll_view"));

                // An error is reported and ends the ad.
                await LoadTests.ShowControlUntilPlayable(host, "PLC_MRAID", callLoadAd: true);
                // ShowControlUntilPlayable put a new page and control in the window; the test
                // takes that control from the page.
                control = (DraleRel.UI.ZentezaAdControl)await host.OnUI(() => ((Page)Window.Current.Content).Content);
                end = await PlayCreative(host, control);
                await host.Notify("mraid://error?code=creative_failed");
                await end.Task.WaitAsync(AppHost.Timeout);
                var report = await host.Server.WaitForRequestAsync(r => r.Path == "/report_ad" && r.Body.Contains("creative_failed"), AppHost.Timeout);
                // The error command's code becomes the first entry of the report's errors.
                Assert.Equal("creative_failed", (string)report.Json["request"]["errors"][0]);
            }
        }
    }
}
