/*
 * Plays cached ads through ZentezaAdControl or through ZentezaAd.PlayAdAsync and checks what the
 * app sees and what the server receives. A /ads request carrying event=postroll_view is taken as
 * the sign that the end card is showing. At that point host.Notify("close") stands in for the user
 * closing it, and the tests await the OnAdEnd arguments. Several tests set the server's data or
 * the process environment first: the ad's next answer, the culture, or the media duration.
 * Afterwards the tests check the quartile tracking events, /report_ad, the stored sessions and the
 * window content. The rules tests cover unknown placements, overlapping plays, a changed file on
 * disk and early closes.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DraleRel.Tests
{
    /// <summary>
    /// A cached ad plays (video, end card), the user closes it and the play is reported.
    /// </summary>
    public class PlayTests
    {
        /// <summary>
        /// Key of the library's environment in InstanceManager, used here to read its stored
        /// sessions.
        /// </summary>
        const string Ns = "DraleRel";

        [Fact]
        public async Task PlaysCachedAdThroughTheControlAndReportsIt()
        {
            using (var host = AppHost.Start())
            {
                // Waits by asking the control, not by the event, before subscribing to start and
                // end below.
                var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_AUTO");
                var starts = new System.Collections.Concurrent.ConcurrentQueue<AdEventArgs>();
                var end = new TaskCompletionSource<AdEndEventArgs>();
                var appContent = await host.OnUI(() =>
                {
                    control.OnAdStart += (s, e) => starts.Enqueue(e);
                    control.OnAdEnd += (s, e) => end.TrySetResult(e);
                    return control.Content = new TextBlock { Text = "app" };
                });
                // The server has no further ad for the placement.
                lock (host.Server.Data)
                {
                    host.Server.Data["ads"]["PLC_AUTO"] = new System.Text.Json.Nodes.JsonObject { ["sleep"] = 3600 };
                }
                var adsBefore = host.Server.Requests.Count(r => r.Path == "/ads");

                // PlayAdAsync is started on the UI thread and returns an async operation. It is
                // awaited off the UI thread as a task with the host's timeout.
                var id = await (await host.OnUI(() => control.PlayAdAsync())).AsTask().WaitAsync(AppHost.Timeout);
                Assert.NotNull(id);
                // Exactly one start event, carrying the same id the play returned.
                Assert.Equal(new[] { (id, "PLC_AUTO") }, starts.Select(e => (e.Id, e.Placement)));
                Assert.False(await host.OnUI(() => control.IsAdPlayable()));

                // After the video the end card is shown; the user closes it there.
                await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=postroll_view"), AppHost.Timeout);
                // The end card is showing once postroll_view has been requested, so close is sent
                // there.
                await host.Notify("close");
                var result = await end.Task.WaitAsync(AppHost.Timeout);

                // Compared as one tuple: same id and placement, no call-to-action click, a
                // completed view.
                Assert.Equal((id, "PLC_AUTO", false, true), (result.Id, result.Placement, result.CallToActionClicked, result.IsCompletedView));
                // Bounds the measured watch time to between 0.9 and 2 seconds.
                Assert.InRange(result.WatchedDuration, TimeSpan.FromSeconds(0.9), TimeSpan.FromSeconds(2));
                Assert.Same(appContent, await host.OnUI(() => control.Content));
                Assert.False(await host.OnUI(() => control.IsAdPlayable()));
                System.IO.File.WriteAllLines("/tmp/tpat.txt", host.Server.Requests.Select(r => r.Path + r.Query));
                // Each quartile of the video must have produced its own play_percentage tracking
                // request.
                foreach (var percent in new[] { 25, 50, 75, 100 })
                {
                    Assert.Contains(host.Server.Requests, r => r.Query.Contains("event=play_percentage_" + percent));
                }

                var report = await host.Server.WaitForRequestAsync(r => r.Path == "/report_ad", AppHost.Timeout);
                Assert.Equal("PLC_AUTO", (string)report.Json["request"]["placement_reference_id"]);
                Assert.NotNull(report.Json["request"]["plays"]);
                // The stored session is removed after the play is reported, so the table ends
                // empty.
                await AppHost.Eventually(async () => InstanceManager.Environment[Ns].DbInstance.Table<AdSession>("").Count() == 0);
                // The next ad is fetched.
                await AppHost.Eventually(async () => host.Server.Requests.Count(r => r.Path == "/ads") > adsBefore);
            }
        }

        [Fact]
        public async Task ACommaDecimalCultureKeepsTheQuarterEventsAndTheVolume()
        {
            var culture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
            // de-DE writes decimals with a comma, so 0.5 would format as 0,5 unless formatting
            // ignores the culture. The default is restored in finally so later tests do not
            // inherit it.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                using (var host = AppHost.Start())
                {
                    var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_AUTO");
                    // With this volume, the scripts below must contain 0.5 with a point, whatever
                    // the culture.
                    await host.OnUI(() => control.AdConfig.Volume = 0.5);
                    await host.Play(control);
                    await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=postroll_view"), AppHost.Timeout);
                    foreach (var percent in new[] { 25, 50, 75, 100 })
                    {
                        Assert.Contains(host.Server.Requests, r => r.Query.Contains("event=play_percentage_" + percent));
                    }

                    // The end card's media is silent while it loads, then at the ad's volume.
                    var webView = await host.WebView();
                    // Both media APIs in the end card must get the ad's volume, and an earlier
                    // script must have set the video to 0.
                    await AppHost.Eventually(async () => webView.InvokedScripts.Any(s => s.Contains("video.volume = 0.5;")) && webView.InvokedScripts.Any(s => s.Contains("Howler.volume(0.5)")));
                    Assert.Contains(webView.InvokedScripts, s => s.Contains("video.volume = 0;"));
                }
            }
            finally
            {
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }

        [Fact]
        public async Task PlayRules()
        {
            using (var host = AppHost.Start())
            {
                var ad = await LoadTests.StartAd(host);
                var ends = new System.Collections.Concurrent.ConcurrentQueue<AdEndEventArgs>();
                ad.OnAdEnd += (s, e) => ends.Enqueue(e);
                await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_AUTO") && ad.IsAdPlayable("PLC_REWARD"));
                var page = await host.OnUI(() => Window.Current.Content = new Page());

                // A placement that /config did not list returns null instead of an id.
                Assert.Null(await ad.PlayAdAsync(null, "PLC_NOPE"));

                // Without a container the ad takes the window; a placement plays once at a time.
                Assert.NotNull(await ad.PlayAdAsync(null, "PLC_AUTO"));
                // With a null container, the window's content is replaced by the page named
                // AdViewContainerPage.
                Assert.Equal("AdViewContainerPage", await host.OnUI(() => ((FrameworkElement)Window.Current.Content).Name));
                // A second play of the running placement returns null.
                Assert.Null(await ad.PlayAdAsync(null, "PLC_AUTO"));
                await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=postroll_view"), AppHost.Timeout);
                await host.Notify("close");
                await AppHost.Eventually(async () => ends.Count == 1);
                // After the end, the window shows the app's page again.
                Assert.Same(page, await host.OnUI(() => Window.Current.Content));

                // A bundle whose file changed on disk is bad and does not play.
                var video = (string)JsonNode.Parse(ad.DumpContent())["adManager_PLC_REWARD"]["adBundles"][0]["PartsReady"]["video"];
                // The bundle's video is stored as an application URI and resolved here to its
                // file.
                var file = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(new Uri(video));
                System.IO.File.WriteAllText(file.Path, "changed");
                // Both the content and the timestamp change; the timestamp is set a minute ahead.
                System.IO.File.SetLastWriteTime(file.Path, DateTime.Now.AddMinutes(1));
                // The play is refused and the window keeps the app's page.
                Assert.Null(await ad.PlayAdAsync(null, "PLC_REWARD"));
                Assert.Same(page, await host.OnUI(() => Window.Current.Content));
                // The changed part is downloaded again.
                await host.Server.WaitForRequestAsync(r => r.Path == "/parts/c_reward/video.mp4" && r.At > System.IO.File.GetCreationTime(file.Path).AddSeconds(-1) && host.Server.Requests.Count(q => q.Path == r.Path) == 2, AppHost.Timeout);
                // Once the second download of that part has arrived, the placement becomes
                // playable again.
                await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_REWARD"));
            }
        }

        [Fact]
        public async Task IncentivizedCloseAsksBeforeTheVideoEnds()
        {
            using (var host = AppHost.Start())
            {
                // A video long enough to close it before its end.
                Environment.SetEnvironmentVariable("DRALEREL_MEDIA_DURATION", "4");
                var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_REWARD");
                var end = new TaskCompletionSource<AdEndEventArgs>();
                await host.OnUI(() =>
                {
                    control.IncentivizedDialogTitle = "Close?";
                    control.IncentivizedDialogBody = "No reward";
                    control.IncentivizedDialogCloseButton = "Close";
                    control.IncentivizedDialogContinueButton = "Keep watching";
                    control.OnAdEnd += (s, e) => end.TrySetResult(e);
                });
                // Empties the dialogs recorded earlier, so the count below refers to this play
                // only.
                while (Windows.UI.Popups.MessageDialog.Shown.TryDequeue(out _)) { }

                await (await host.OnUI(() => control.PlayAdAsync())).AsTask().WaitAsync(AppHost.Timeout);
                // The close button shows after showCloseIncentivized (1 s); the user presses it.
                await AppHost.Eventually(() => host.Click("vg_close_Zenteza"));
                await AppHost.Eventually(async () => Windows.UI.Popups.MessageDialog.Shown.Count == 1);
                Windows.UI.Popups.MessageDialog.Shown.TryPeek(out var dialog);
                Assert.Equal(("Close?", "No reward"), (dialog.Title, dialog.Content));
                // Sorting by label length puts "Close" (5 characters) before "Keep watching" (13),
                // whatever order the dialog keeps them in.
                Assert.Equal(new[] { "Close", "Keep watching" }, dialog.Commands.Select(c => ((Windows.UI.Popups.UICommand)c).Label).OrderBy(l => l.Length));

                // The user keeps watching (the dialog's default): the video plays to its end.
                await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=postroll_view"), AppHost.Timeout);
                // Continue was taken, so the ad has not ended even though the end card is showing.
                Assert.False(end.Task.IsCompleted);
                await host.Notify("close");
                Assert.True((await end.Task.WaitAsync(AppHost.Timeout)).IsCompletedView);
            }
        }

        [Fact]
        public async Task WidgetCloseEndsAVideoWithoutEndCard()
        {
            using (var host = AppHost.Start())
            {
                // A 10-second video is closed through the widget well before its end, with no end
                // card in between.
                Environment.SetEnvironmentVariable("DRALEREL_MEDIA_DURATION", "10");
                var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_LOAD", callLoadAd: true);
                var end = await host.Play(control);

                await AppHost.Eventually(() => host.Click("vg_close_Zenteza"));
                var result = await end.Task.WaitAsync(AppHost.Timeout);
                Assert.False(result.IsCompletedView);
                // An early close gives an incomplete view with under 5 seconds watched, and the
                // play is still reported.
                Assert.InRange(result.WatchedDuration, TimeSpan.Zero, TimeSpan.FromSeconds(5));
                await host.Server.WaitForRequestAsync(r => r.Path == "/report_ad", AppHost.Timeout);
            }
        }
    }
}
