using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DraleRel.Tests
{
    /// <summary>
    /// Job 3: a cached ad plays (video, end card), the user closes it and the play is reported.
    /// </summary>
    public class PlayTests
    {
        const string Ns = "DraleRel";

        [Fact]
        public async Task PlaysCachedAdThroughTheControlAndReportsIt()
        {
            using (var host = AppHost.Start())
            {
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

                var id = await (await host.OnUI(() => control.PlayAdAsync())).AsTask().WaitAsync(AppHost.Timeout);
                Assert.NotNull(id);
                Assert.Equal(new[] { (id, "PLC_AUTO") }, starts.Select(e => (e.Id, e.Placement)));
                Assert.False(await host.OnUI(() => control.IsAdPlayable()));

                // After the video the end card is shown; the user closes it there.
                await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=postroll_view"), AppHost.Timeout);
                await host.Notify("close");
                var result = await end.Task.WaitAsync(AppHost.Timeout);

                Assert.Equal((id, "PLC_AUTO", false, true), (result.Id, result.Placement, result.CallToActionClicked, result.IsCompletedView));
                Assert.InRange(result.WatchedDuration, TimeSpan.FromSeconds(0.9), TimeSpan.FromSeconds(2));
                Assert.Same(appContent, await host.OnUI(() => control.Content));
                Assert.False(await host.OnUI(() => control.IsAdPlayable()));
                System.IO.File.WriteAllLines("/tmp/tpat.txt", host.Server.Requests.Select(r => r.Path + r.Query));
                foreach (var percent in new[] { 25, 50, 75, 100 })
                {
                    Assert.Contains(host.Server.Requests, r => r.Query.Contains("event=play_percentage_" + percent));
                }

                var report = await host.Server.WaitForRequestAsync(r => r.Path == "/report_ad", AppHost.Timeout);
                Assert.Equal("PLC_AUTO", (string)report.Json["request"]["placement_reference_id"]);
                Assert.NotNull(report.Json["request"]["plays"]);
                await AppHost.Eventually(async () => InstanceManager.Environemnt[Ns].DbInstance.Table<AdSession>("").Count() == 0);
                // The next ad is fetched.
                await AppHost.Eventually(async () => host.Server.Requests.Count(r => r.Path == "/ads") > adsBefore);
            }
        }
    }
}
