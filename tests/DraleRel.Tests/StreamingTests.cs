/*
 * Covers ads streamed at play time and the early reward. StartStreaming turns on will_play_ad in
 * the server's data and gives PLC_AUTO a streamed campaign, with an optional change applied last.
 * PlayableAd waits until the cached PLC_AUTO bundle is ready and records its id. Playing should
 * then ask /will_play_ad, play the streamed ad and leave the cached bundle untouched. Each failure
 * case must instead return the cached id. The early-reward tests check that /ri is sent exactly
 * once per play, both for a video and for a creative driven by MRAID commands.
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
    /// A streamed ad asked for at play (will_play_ad), and the early reward (ri).
    /// </summary>
    public class StreamingTests
    {
        /// <summary>
        /// Streaming is on; the server has a streamed ad for PLC_AUTO.
        /// </summary>
        static AppHost StartStreaming(Action<JsonObject> data = null)
        {
            return AppHost.Start(d =>
            {
                // Enables the ask at play with a 2000 request timeout. The failure case that
                // delays the reply by 3000 ms goes beyond it.
                d["will_play_ad"] = new JsonObject { ["enabled"] = true, ["request_timeout"] = 2000 };
                d["playback"] = new JsonObject { ["buffer_timeout"] = 2000 };
                d["stream"] = new JsonObject { ["PLC_AUTO"] = new JsonObject { ["campaign"] = "c_stream" } };
                // The caller's change runs after the defaults, so it can replace or remove any of
                // them.
                data?.Invoke(d);
            });
        }

        static string CachedId(ZentezaAd ad)
        {
            // Id of the first bundle in the PLC_AUTO manager's dumped state, the cached ad.
            return (string)JsonNode.Parse(ad.DumpContent())["adManager_PLC_AUTO"]["adBundles"][0]["Id"];
        }

        static async Task<(ZentezaAd, string)> PlayableAd(AppHost host)
        {
            var ad = await LoadTests.StartAd(host);
            await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_AUTO"));
            // An empty page, so a play with no container takes over the window.
            await host.OnUI(() => Window.Current.Content = new Page());
            return (ad, CachedId(ad));
        }

        [Fact]
        public async Task StreamedAdPlaysInsteadOfTheCachedOne()
        {
            using (var host = StartStreaming())
            {
                var (ad, cached) = await PlayableAd(host);
                var id = await ad.PlayAdAsync(null, "PLC_AUTO");

                // Exactly one ask at play, naming the placement.
                var ask = host.Server.Requests.Single(r => r.Path == "/will_play_ad");
                Assert.Equal("PLC_AUTO", (string)ask.Json["request"]["placement"]["reference_id"]);
                // A streamed play returns an id other than the cached bundle's.
                Assert.NotEqual(cached, id);
                // The cached bundle was not used: it is still there, ready.
                var bundle = JsonNode.Parse(ad.DumpContent())["adManager_PLC_AUTO"]["adBundles"][0];
                Assert.Equal((cached, "READY"), ((string)bundle["Id"], (string)bundle["Status"]));
                var report = await host.Server.WaitForRequestAsync(r => r.Path == "/report_ad", AppHost.Timeout);
                // The report marks the play as streaming and names the streamed campaign.
                Assert.Equal(("zenteza_streaming", "c_stream"), ((string)report.Json["request"]["adType"], (string)report.Json["request"]["campaign"]));
            }
        }

        [Fact]
        public async Task CachedAdPlaysWhenTheStreamedOneFails()
        {
            // Each failure gets a fresh host, so no state carries over between cases.
            foreach (var failure in new Action<JsonObject>[]
            {
                d => d["stream"] = new JsonObject(),                                   // shouldStream false
                d => d["will_play_ad_delay_ms"] = 3000,                               // the reply is late
                d => d["stream"]["PLC_AUTO"]["expiry_seconds"] = -60,                 // the streamed ad expired
                d => d["will_play_ad_status"] = 500,                                  // an error
            })
            {
                using (var host = StartStreaming(failure))
                {
                    var (ad, cached) = await PlayableAd(host);
                    // In every failure case the cached bundle plays and its id is returned.
                    Assert.Equal(cached, await ad.PlayAdAsync(null, "PLC_AUTO"));
                    // The server logs a request once it has answered.
                    await host.Server.WaitForRequestAsync(r => r.Path == "/will_play_ad", AppHost.Timeout);
                }
            }
        }

        [Fact]
        public async Task EarlyRewardIsSentOnceAtThreeQuartersOfTheVideo()
        {
            using (var host = AppHost.Start(d => d["ri"] = new JsonObject { ["enabled"] = true }))
            {
                var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_REWARD");
                // A user id with a space and brackets must reach /ri unchanged.
                await host.OnUI(() => control.UserId = "Player [1]");
                var end = await host.Play(control);
                // The early reward arrives during the video, before the end card's postroll_view.
                var ri = await host.Server.WaitForRequestAsync(r => r.Path == "/ri", AppHost.Timeout);
                Assert.Equal(("PLC_REWARD", "Player [1]"), ((string)ri.Json["request"]["placement_reference_id"], (string)ri.Json["request"]["user"]));
                await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=postroll_view"), AppHost.Timeout);
                await host.Notify("close");
                await end.Task.WaitAsync(AppHost.Timeout);
                // Checked after the end, so a second /ri sent later in the play would be counted.
                Assert.Single(host.Server.Requests, r => r.Path == "/ri");
            }
        }

        [Fact]
        public async Task EarlyRewardOfACreative()
        {
            using (var host = AppHost.Start(d =>
            {
                d["ri"] = new JsonObject { ["enabled"] = true };
                // Marks the fourth placement in the server's config as incentivized.
                d["placements"][3]["is_incentivized"] = true;
            }))
            {
                var ad = await LoadTests.StartAd(host);
                await host.OnUI(() => Window.Current.Content = new Page());
                // Each sequence must yield exactly one /ri: an 80 percent view followed by a
                // completed view, or two completed views.
                foreach (var commands in new[]
                {
                    // 80 percent of the creative's video viewed, then the view completed.
                    new[] { "mraid://actionwithvalue?event=videolength&value=10", "mraid://actionwithvalue?event=videoviewed&value=8", "mraid://successfulview" },
                    new[] { "mraid://successfulview", "mraid://successfulview" },
                })
                {
                    // Baseline, since /ri requests from the earlier iteration stay in the server's
                    // list.
                    int sent = host.Server.Requests.Count(r => r.Path == "/ri");
                    ad.LoadAd("PLC_MRAID");
                    await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_MRAID"));
                    Assert.NotNull(await ad.PlayAdAsync(null, "PLC_MRAID"));
                    await host.CreativeReady();
                    await host.Notify(commands[0]);
                    // Checked right after the first command, before the rest are sent.
                    Assert.Equal(sent, host.Server.Requests.Count(r => r.Path == "/ri"));
                    foreach (var command in commands.Skip(1))
                    {
                        await host.Notify(command);
                    }
                    await host.Server.WaitForRequestAsync(r => r.Path == "/ri" && host.Server.Requests.Count(q => q.Path == "/ri") == sent + 1, AppHost.Timeout);
                    // Waits until exactly one more /ri has arrived, then pauses and counts again,
                    // so a duplicate would be caught.
                    await Task.Delay(300);
                    Assert.Equal(sent + 1, host.Server.Requests.Count(r => r.Path == "/ri"));
                    // Ends this play so the next iteration can load and play the placement again.
                    await host.Notify("mraid://close");
                }
            }
        }
    }
}
