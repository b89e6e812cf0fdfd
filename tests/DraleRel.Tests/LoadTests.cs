using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DraleRel.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DraleRel.Tests
{
    /// <summary>
    /// An ad is requested, its parts downloaded, and the placement becomes playable.
    /// </summary>
    public class LoadTests
    {
        const string Ns = "DraleRel";

        /// <summary>
        /// Puts a control for the placement on the page and waits until the ad is playable: by the
        /// control's event, or by asking the control.
        /// </summary>
        internal static async Task<ZentezaAdControl> ShowControlUntilPlayable(AppHost host, string placement, bool callLoadAd = false, bool byEvent = false)
        {
            var playable = new TaskCompletionSource<AdPlayableEventArgs>();
            var control = await host.OnUI(() =>
            {
                var c = new ZentezaAdControl { ApiEndpoint = host.Server.BaseUrl, AppID = "app_test", Placements = placement, Placement = placement };
                c.OnAdPlayableChanged += (s, e) => { if (e.AdPlayable) playable.TrySetResult(e); };
                Window.Current.Content = new Page { Content = c };
                if (callLoadAd)
                {
                    c.LoadAd();
                }
                return c;
            });
            if (byEvent)
            {
                Assert.Equal(placement, (await playable.Task.WaitAsync(AppHost.Timeout)).Placement);
            }
            else
            {
                await AppHost.Eventually(() => host.OnUI(() => control.IsAdPlayable()));
            }
            return control;
        }

        /// <summary>
        /// Starts the library through AdFactory and waits for its first /config.
        /// </summary>
        internal static async Task<ZentezaAd> StartAd(AppHost host, Action<ZentezaAd> subscribe = null)
        {
            var ad = AdFactory.GetInstance("app_test", new DraleRelConfig { ApiEndpoint = new Uri(host.Server.BaseUrl) });
            var init = new TaskCompletionSource<ConfigEventArgs>();
            ad.OnInitCompleted += (s, e) => init.TrySetResult(e);
            subscribe?.Invoke(ad);
            Assert.True((await init.Task.WaitAsync(AppHost.Timeout)).Initialized);
            return ad;
        }

        static async Task Eventually(Func<bool> condition)
        {
            for (var until = DateTime.Now + AppHost.Timeout; !condition(); await Task.Delay(100))
            {
                Assert.True(DateTime.Now < until, "condition not met in time");
            }
        }

        static JsonArray Bundles(ZentezaAd ad, string placement)
        {
            return (JsonArray)JsonNode.Parse(ad.DumpContent())["adManager_" + placement]["adBundles"];
        }

        [Fact]
        public async Task AutoCachedPlacementBecomesPlayable()
        {
            using (var host = AppHost.Start())
            {
                var control = await ShowControlUntilPlayable(host, "PLC_AUTO", byEvent: true);
                Assert.True(await host.OnUI(() => control.IsAdPlayable()));

                var request = host.Server.Requests.First(r => r.Path == "/ads" && r.Json["request"]["placements"].ToJsonString().Contains("PLC_AUTO"));
                Assert.Equal("app_test", (string)request.Json["app"]["id"]);
                Assert.NotNull(request.Json["device"]["ua"]);
                Assert.NotNull(request.Json["user"]["gdpr"]);
                // Both parts are files in the bundle's folder under the local folder.
                var files = Directory.GetFiles(Path.Combine(host.LocalFolder, Ns), "*", SearchOption.AllDirectories).Select(Path.GetExtension);
                Assert.Contains(".mp4", files);
                Assert.Contains(".zip", files);
            }
        }

        [Fact]
        public async Task LoadRules()
        {
            using (var host = AppHost.Start(data => data["ads"]["PLC_REWARD"]["bad_part"] = "video"))
            {
                var changes = new System.Collections.Concurrent.ConcurrentQueue<AdPlayableEventArgs>();
                var ad = await StartAd(host, a => a.OnAdPlayableChanged += (s, e) => changes.Enqueue(e));

                // A placement that /config did not list is not playable.
                ad.LoadAd("PLC_NOPE");
                await Eventually(() => changes.Any(e => e.Placement == "PLC_NOPE" && !e.AdPlayable));

                // A placement that is not auto-cached is fetched once LoadAd asks for it.
                Assert.DoesNotContain(host.Server.Requests, r => r.Path == "/ads" && r.Body.Contains("PLC_LOAD"));
                ad.LoadAd("PLC_LOAD");
                await Eventually(() => ad.IsAdPlayable("PLC_LOAD"));

                // A part that fails to download makes the bundle bad; it is never playable.
                await Eventually(() => Bundles(ad, "PLC_REWARD").Any(b => (string)b["Status"] == "BAD"));
                Assert.False(ad.IsAdPlayable("PLC_REWARD"));
            }
        }

        [Fact]
        public async Task ServerSleepAndExpiredAds()
        {
            using (var host = AppHost.Start(data =>
            {
                data["ads"]["PLC_AUTO"] = new JsonObject { ["sleep"] = 3600 };
                data["ads"]["PLC_REWARD"]["expiry_seconds"] = -60;
            }))
            {
                var ad = AdFactory.GetInstance("app_test", new DraleRelConfig { ApiEndpoint = new Uri(host.Server.BaseUrl) });
                InstanceManager.Environment[Ns].DelayForSoftError = TimeSpan.FromMilliseconds(500);

                // "sleep" puts the placement to sleep.
                await Eventually(() => host.Server.Requests.Any(r => r.Path == "/ads" && r.Body.Contains("PLC_AUTO")));
                await Eventually(() => InstanceManager.Environment[Ns].AdManagers["PLC_AUTO"].IsSleeping());
                Assert.False(ad.IsAdPlayable("PLC_AUTO"));

                // An expired ad is dropped and asked for again; none of its parts is fetched.
                await Eventually(() => host.Server.Requests.Count(r => r.Path == "/ads" && r.Body.Contains("PLC_REWARD")) >= 2);
                Assert.DoesNotContain(host.Server.Requests, r => r.Path.Contains("c_reward"));
                Assert.False(ad.IsAdPlayable("PLC_REWARD"));
            }
        }

        [Fact]
        public async Task CachedAdIsPlayableAfterRestartWithoutDownload()
        {
            // Only PLC_AUTO is fetched, so its two parts are all the downloads.
            using (var host = AppHost.Start(data => data["placements"][2]["is_auto_cached"] = false))
            {
                await ShowControlUntilPlayable(host, "PLC_AUTO");
                var downloads = host.Server.Requests.Count(r => r.Path.StartsWith("/parts/"));

                host.Restart();
                // The app asks the control: with the config kept from the last run, the ad may be
                // playable before the control has subscribed to its events.
                var control = await host.OnUI(() =>
                {
                    var c = new ZentezaAdControl { ApiEndpoint = host.Server.BaseUrl, AppID = "app_test", Placements = "PLC_AUTO", Placement = "PLC_AUTO" };
                    Window.Current.Content = new Page { Content = c };
                    return c;
                });
                await AppHost.Eventually(() => host.OnUI(() => control.IsAdPlayable()));
                Assert.Equal(downloads, host.Server.Requests.Count(r => r.Path.StartsWith("/parts/")));
            }
        }
    }
}
