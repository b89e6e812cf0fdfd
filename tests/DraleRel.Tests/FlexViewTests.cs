/*
 * Plays a flexview ad inside a ZentezaAdControl and checks the calls an app uses to close it.
 * StartWithFlexViewAd changes the server's data so PLC_AUTO serves a flexview video, and it sets a
 * 20-second media duration. PlayInControl starts a play and asserts that the ad page took the
 * control's Content while the window kept its Page. One test closes the ad at once and then by
 * timer, and checks after each that the app's content comes back. The other checks the refusals
 * that show up through Diagnostic messages or a null play result.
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
    /// An ad plays inside the control, and the app may close a flexview ad.
    /// </summary>
    public class FlexViewTests
    {
        /// <summary>
        /// PLC_AUTO's ad is a flexview video (no end card) longer than the tests wait.
        /// </summary>
        static AppHost StartWithFlexViewAd()
        {
            // The callback edits the JSON the server answers with, replacing PLC_AUTO's ad entry
            // with the c_flex campaign of type flexview.
            var host = AppHost.Start(data => data["ads"]["PLC_AUTO"] = new JsonObject { ["campaign"] = "c_flex", ["template_type"] = "flexview" });
            // A 20-second video outlasts the waits below, so each ad ends only because the app
            // closed it.
            Environment.SetEnvironmentVariable("DRALEREL_MEDIA_DURATION", "20");
            return host;
        }

        static async Task<TaskCompletionSource<AdEndEventArgs>> PlayInControl(AppHost host, DraleRel.UI.ZentezaAdControl control)
        {
            var end = await host.Play(control);
            // The ad plays inside the control, not over the window.
            Assert.Equal("AdViewContainerPage", await host.OnUI(() => ((FrameworkElement)control.Content).Name));
            Assert.IsType<Page>(await host.OnUI(() => Window.Current.Content));
            return end;
        }

        [Fact]
        public async Task AppClosesTheFlexViewAdNowOrAfterSeconds()
        {
            using (var host = StartWithFlexViewAd())
            {
                var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_AUTO");
                // A known TextBlock goes into the control before each play, so Assert.Same can
                // prove the control got that same content back after the ad.
                var content = await host.OnUI(() => control.Content = new TextBlock { Text = "app" });
                var ad = AdFactory.GetInstance("app_test", new DraleRelConfig { ApiEndpoint = new Uri(host.Server.BaseUrl) });

                var end = await PlayInControl(host, control);
                ad.CloseFlexViewAd("PLC_AUTO");
                // Closing right after the play starts gives a watched duration between 0 and 5 s,
                // well below the 20-second video.
                Assert.InRange((await end.Task.WaitAsync(AppHost.Timeout)).WatchedDuration, TimeSpan.Zero, TimeSpan.FromSeconds(5));
                await host.Server.WaitForRequestAsync(r => r.Path == "/report_ad", AppHost.Timeout);
                Assert.Same(content, await host.OnUI(() => control.Content));

                // The second play waits until the control has a playable ad again.
                await AppHost.Eventually(() => host.OnUI(() => control.IsAdPlayable()));
                end = await PlayInControl(host, control);
                var started = DateTime.Now;
                // A 2-second close timer must end the ad after at least 1.5 s. The 10-second upper
                // bound leaves room for scheduling.
                ad.SetFlexViewCloseTimeInSec("PLC_AUTO", 2);
                await end.Task.WaitAsync(AppHost.Timeout);
                Assert.InRange(DateTime.Now - started, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(10));
                // The second close brings the /report_ad count to two.
                await AppHost.Eventually(async () => host.Server.Requests.Count(r => r.Path == "/report_ad") == 2);
                Assert.Same(content, await host.OnUI(() => control.Content));
            }
        }

        [Fact]
        public async Task CloseAndPlayRefusals()
        {
            using (var host = StartWithFlexViewAd())
            {
                var diagnostics = new System.Collections.Concurrent.ConcurrentQueue<string>();
                var ends = new System.Collections.Concurrent.ConcurrentQueue<AdEndEventArgs>();
                var ad = await LoadTests.StartAd(host, a =>
                {
                    a.Diagnostic += (s, e) => diagnostics.Enqueue(e.Message);
                    a.OnAdEnd += (s, e) => ends.Enqueue(e);
                });
                await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_AUTO") && ad.IsAdPlayable("PLC_REWARD"));
                // A fresh Page is the window content that a full-screen play replaces.
                await host.OnUI(() => Window.Current.Content = new Page());

                // No player for the placement.
                ad.CloseFlexViewAd("PLC_AUTO");
                // With nothing playing for PLC_AUTO, the close only produces a Diagnostic message.
                await AppHost.Eventually(async () => diagnostics.Any(m => m.Contains("don't have a player for PLC_AUTO")));

                // While an ad plays full screen, no other full-screen play starts.
                Assert.NotNull(await ad.PlayAdAsync(null, "PLC_REWARD"));
                // A second full-screen play returns null while PLC_REWARD is on screen.
                Assert.Null(await ad.PlayAdAsync(null, "PLC_AUTO"));

                // An ad that is not flexview is not closed by the app; it plays on.
                ad.CloseFlexViewAd("PLC_REWARD");
                await AppHost.Eventually(async () => diagnostics.Any(m => m.Contains("PLC_REWARD is not a FlexView Ad")));
                // The half-second wait gives a wrongly accepted close time to take effect before
                // the checks that no ad ended and the ad page still fills the window.
                await Task.Delay(500);
                Assert.Empty(ends);
                Assert.Equal("AdViewContainerPage", await host.OnUI(() => ((FrameworkElement)Window.Current.Content).Name));
            }
        }
    }
}
