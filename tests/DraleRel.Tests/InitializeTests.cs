using System;
using System.Linq;
using System.Threading.Tasks;
using DraleRel.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DraleRel.Tests
{
    /// <summary>
    /// The app starts the library, which posts /config and reports OnInitCompleted.
    /// </summary>
    public class InitializeTests
    {
        const string Ns = "DraleRel";

        [Fact]
        public async Task ControlPostsConfigAndReportsTheServersPlacements()
        {
            using (var host = AppHost.Start())
            {
                var init = new TaskCompletionSource<ConfigEventArgs>();
                await host.OnUI(() =>
                {
                    var control = new ZentezaAdControl { ApiEndpoint = host.Server.BaseUrl, AppID = "app_test", Placements = "PLC_AUTO", Placement = "PLC_AUTO" };
                    control.OnInitCompleted += (s, e) => init.TrySetResult(e);
                    Window.Current.Content = new Page { Content = control };
                });

                var result = await init.Task.WaitAsync(AppHost.Timeout);
                Assert.True(result.Initialized);
                Assert.Equal(new[] { "PLC_AUTO", "PLC_LOAD", "PLC_REWARD", "PLC_MRAID" }, result.Placements.Select(p => p.ReferenceId));
                Assert.Equal(new[] { true, false, true, false }, result.Placements.Select(p => p.IsAutoCached));
                Assert.Equal(new[] { false, false, true, false }, result.Placements.Select(p => p.IsIncentivized));

                var config = host.Server.Requests.First(r => r.Path == "/config");
                Assert.Equal("app_test", (string)config.Json["app"]["id"]);
                Assert.Equal("windows", (string)config.Json["device"]["os"]);

                // The config's endpoints and refresh time are applied, and the next /config waits
                // in the queue for that time.
                var env = InstanceManager.Environment[Ns];
                Assert.Equal(host.Server.BaseUrl + "ads", env.Config.EndpointAds);
                Assert.Equal(host.Server.BaseUrl + "report_ad", env.Config.EndpointReportAd);
                Assert.Equal(TimeSpan.FromMinutes(1), env.Config.ConfigUpdateDelay);
                NetworkRequest next = null;
                for (var until = DateTime.Now + AppHost.Timeout; next == null && DateTime.Now < until; await Task.Delay(100))
                {
                    var queued = await env.NetworkManager.FindActiveRequestsByCidsAsync(Ns + ZentezaAd.k_configNamespacePostFix);
                    next = queued.Count == 1 ? await env.NetworkManager.GetRequestAsync(queued[0]) : null;
                }
                Assert.NotNull(next);
                Assert.InRange(next.When, DateTime.Now + TimeSpan.FromSeconds(50), DateTime.Now + TimeSpan.FromMinutes(1));
            }
        }

        [Fact]
        public async Task StartErrors()
        {
            var config = new DraleRelConfig();
            // Outside a XAML app there is no Application.
            Assert.Throws<NotSupportedException>(() => AdFactory.GetInstance("app_test", config));

            using (var host = AppHost.Start())
            {
                config.ApiEndpoint = new Uri(host.Server.BaseUrl);

                // An empty AppID is sent as the test app; the server does not know it and answers
                // 400, so the library stays uninitialized.
                var ad = AdFactory.GetInstance("", config);
                var init = new TaskCompletionSource<ConfigEventArgs>();
                ad.OnInitCompleted += (s, e) => init.TrySetResult(e);
                var result = await init.Task.WaitAsync(AppHost.Timeout);
                Assert.False(result.Initialized);
                Assert.StartsWith("400", result.Error);
                Assert.Equal("zentezaTest", (string)host.Server.Requests.Single(r => r.Path == "/config").Json["app"]["id"]);
                Assert.False(ad.IsInitialized());
                Assert.False(ad.IsAdPlayable("PLC_AUTO"));
                Assert.Null(await ad.PlayAdAsync(null, "PLC_AUTO"));

                // The instance belongs to its app id.
                Assert.Same(ad, AdFactory.GetInstance("", config));
                Assert.Throws<InvalidOperationException>(() => AdFactory.GetInstance("another_app", config));

                // A control without AppID and Placements has no ad to play.
                Assert.False(await host.OnUI(() => new ZentezaAdControl { Placement = "PLC_AUTO" }.IsAdPlayable()));

                // The server cannot be reached at the first start: after the /config retries the
                // library stays uninitialized and a play returns.
                host.Server.Stop();
                host.Restart();
                ad = AdFactory.GetInstance("app_test", config);
                InstanceManager.Environment[Ns].DelayForSoftError = TimeSpan.FromMilliseconds(100);
                init = new TaskCompletionSource<ConfigEventArgs>();
                ad.OnInitCompleted += (s, e) => init.TrySetResult(e);
                result = await init.Task.WaitAsync(AppHost.Timeout);
                Assert.False(result.Initialized);
                Assert.StartsWith("Can't fetch config", result.Error);
                Assert.Null(await ad.PlayAdAsync(null, "PLC_AUTO").AsTask().WaitAsync(AppHost.Timeout));
            }
        }
    }
}
