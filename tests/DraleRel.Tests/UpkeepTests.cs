/*
 * Exercises restart and upkeep of the ad library end to end against the test server in AppHost.
 * Each test starts a host and drives the library through AdFactory or a ZentezaAdControl, then
 * checks the server's requests, the database tables and the bundle folders on disk. Dump, Ids and
 * BundleFolder read the library's own state: the JSON from DumpContent and the bundle rows. Server
 * replies are changed mid-test by editing host.Server.Data under its lock. Request counts are
 * taken before host.Restart so that Skip(before) checks only what the new run sent.
 */
using System;
using System.Collections.Concurrent;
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
    /// Restart and upkeep, grouped by part: unsent reports and the queued /config, clean
    /// start, expiry and cleanup of bundles, DumpContent, Diagnostic, suspend and resume, low disk.
    /// </summary>
    public class UpkeepTests
    {
        /// <summary>
        /// Key of the library's environment in InstanceManager.Environment and the subfolder of
        /// LocalFolder that holds bundle files; it also starts the config request group name.
        /// </summary>
        const string Ns = "DraleRel";

        static JsonNode Dump(AppHost host)
        {
            // Asks AdFactory for the app_test instance at the host's server and parses its
            // DumpContent text, so tests can read the request queue and each placement's bundles
            // as JSON nodes.
            return JsonNode.Parse(AdFactory.GetInstance("app_test", new DraleRelConfig { ApiEndpoint = new Uri(host.Server.BaseUrl) }).DumpContent());
        }

        static string[] Ids(JsonNode list)
        {
            // Takes each element's Id in array order; AsArray throws if the node is not an array.
            return list.AsArray().Select(n => (string)n["Id"]).ToArray();
        }

        /// <summary>
        /// The folder of a placement's bundle, from its row; null once the row is gone.
        /// </summary>
        static string BundleFolder(AppHost host, string placement, string id)
        {
            // The bundle row is loaded by key from the placement's own table; a null result is
            // read as the row having been removed.
            var bundle = InstanceManager.Environment[Ns].DbInstance.Table<AdBundle>(placement).LoadByKey(id);
            // Builds LocalFolder/DraleRel/<LocalCacheFolderName>; tests check this row and
            // Directory.Exists separately, because cleanup must remove both the row and the files.
            return bundle == null ? null : Path.Combine(host.LocalFolder, Ns, bundle.LocalCacheFolderName);
        }

        // Unsent reports and the queued /config at restart.

        [Fact]
        public async Task RestartReportsTheUnsentPlayWithTheQueuedConfig()
        {
            using (var host = AppHost.Start())
            {
                // A media duration of 4 seconds keeps the play short: the 25% event comes at about
                // one second and the end at four.
                Environment.SetEnvironmentVariable("DRALEREL_MEDIA_DURATION", "4");
                var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_AUTO");
                // PlayAdAsync is called through host.OnUI, and the operation it returns is awaited
                // with AppHost.Timeout so a stuck play fails the test instead of hanging it.
                await (await host.OnUI(() => control.PlayAdAsync())).AsTask().WaitAsync(AppHost.Timeout);
                await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=play_percentage_25"), AppHost.Timeout);
                // The play's end time is saved every half second while it plays.
                await Task.Delay(600);

                // The app stops during the video; at its next start the server refuses /config.
                lock (host.Server.Data)
                {
                    // With no apps in the server data, the /config of the next run gets a 400, as
                    // the assertion below checks.
                    host.Server.Data["apps"] = new JsonArray();
                }
                // Requests sent so far are counted, so Skip(before) sees only the requests of the
                // restarted run.
                var before = host.Server.Requests.Count;
                host.Restart();

                // The /config queued by the last run carries its reply, which starts the library.
                await LoadTests.StartAd(host);
                // The new run's first /config must fail with 400, yet StartAd has already
                // succeeded, so the start came from the reply stored in the queue.
                Assert.Equal(400, host.Server.Requests.Skip(before).First(r => r.Path == "/config").Status);

                // The play is reported, its duration taken up to its last saved end time.
                var report = await host.Server.WaitForRequestAsync(r => r.Path == "/report_ad", AppHost.Timeout);
                Assert.Equal("PLC_AUTO", (string)report.Json["request"]["placement_reference_id"]);
                // The range is wide because the last saved end time falls after the 25% point plus
                // the 600 ms wait, and before the four second end: 800 to 3500 ms.
                Assert.InRange((double)report.Json["request"]["plays"][0]["videoViewed"], 800, 3500);
            }
        }

        // CleanStart: the control property, DraleRelConfig.CleanStart, a fatal error of the last run.

        [Fact]
        public async Task CleanStartWipesBundlesRequestsAndSessions()
        {
            using (var host = AppHost.Start())
            {
                var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_AUTO");
                await (await host.OnUI(() => control.PlayAdAsync())).AsTask().WaitAsync(AppHost.Timeout);
                // The app stops at the end card: the play is not reported.
                await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=postroll_view"), AppHost.Timeout);
                // The dump is taken while the unreported play's request and bundle still exist.
                var dump = Dump(host);
                // Ids of queued requests and of PLC_AUTO's bundles from this run; the clean start
                // must leave none of them.
                var oldIds = Ids(dump["networkManager"]["Requests"]).Concat(Ids(dump["adManager_PLC_AUTO"]["adBundles"])).ToArray();
                var before = host.Server.Requests.Count;
                host.Restart();

                var playable = new TaskCompletionSource<bool>();
                await host.OnUI(() =>
                {
                    // The control gets the same endpoint, app and placement as before, plus
                    // CleanStart, so it can become playable only by downloading again.
                    var c = new ZentezaAdControl { CleanStart = true, ApiEndpoint = host.Server.BaseUrl, AppID = "app_test", Placements = "PLC_AUTO", Placement = "PLC_AUTO" };
                    // Only a true AdPlayable completes the source; TrySetResult ignores any later
                    // events.
                    c.OnAdPlayableChanged += (s, e) => { if (e.AdPlayable) playable.TrySetResult(true); };
                    Window.Current.Content = new Page { Content = c };
                });
                await playable.Task.WaitAsync(AppHost.Timeout);
                var after = host.Server.Requests.Skip(before).ToList();
                // A new video download shows the cached bundle was dropped.
                Assert.Contains(after, r => r.Path == "/parts/c_auto/video.mp4");
                // No /report_ad shows the unreported play was discarded, not sent.
                Assert.DoesNotContain(after, r => r.Path == "/report_ad");
                // An empty AdSession table shows that sessions were wiped too.
                Assert.Equal(0, InstanceManager.Environment[Ns].DbInstance.Table<AdSession>("").Count());
                dump = Dump(host);
                // The intersection is empty only if every old Id is gone from both the request
                // queue and the bundle list.
                Assert.Empty(oldIds.Intersect(Ids(dump["networkManager"]["Requests"]).Concat(Ids(dump["adManager_PLC_AUTO"]["adBundles"]))));

                // Through AdFactory, DraleRelConfig.CleanStart does the same.
                before = host.Server.Requests.Count;
                host.Restart();
                // CleanStart given through DraleRelConfig should give the same result as the
                // control property.
                var ad = AdFactory.GetInstance("app_test", new DraleRelConfig { ApiEndpoint = new Uri(host.Server.BaseUrl), CleanStart = true });
                await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_AUTO"));
                Assert.Contains(host.Server.Requests.Skip(before), r => r.Path == "/parts/c_auto/video.mp4");
            }
        }

        [Fact]
        public async Task LowSpaceAtInitFailsAndItsFatalErrorCleansUpAtTheNextStart()
        {
            using (var host = AppHost.Start())
            {
                await LoadTests.ShowControlUntilPlayable(host, "PLC_AUTO");
                var before = host.Server.Requests.Count;
                host.Restart();

                // A minimum of ulong.MaxValue bytes can never be free, so init fails before any
                // /config is sent.
                var ad = AdFactory.GetInstance("app_test", new DraleRelConfig { ApiEndpoint = new Uri(host.Server.BaseUrl), MinimumDiskSpaceForInit = ulong.MaxValue });
                var init = new TaskCompletionSource<ConfigEventArgs>();
                ad.OnInitCompleted += (s, e) => init.TrySetResult(e);
                var result = await init.Task.WaitAsync(AppHost.Timeout);
                // Both the flag and the exact message are compared as one tuple.
                Assert.Equal((false, "There is not enough file system space on this device to initialize DraleRel."), (result.Initialized, result.Error));
                Assert.DoesNotContain(host.Server.Requests.Skip(before), r => r.Path == "/config");
                // (The host's restart closes the database, so it waits until the run has opened it.)
                await AppHost.Eventually(async () => InstanceManager.Environment[Ns].DbInstance != null);

                // That run logged a fatal error, so the next start begins clean: the cached ad is
                // downloaded again.
                host.Restart();
                await LoadTests.ShowControlUntilPlayable(host, "PLC_AUTO");
                // before still counts from the first restart, so this looks at the requests of
                // both later runs.
                Assert.Contains(host.Server.Requests.Skip(before), r => r.Path == "/parts/c_auto/video.mp4");
            }
        }

        // Expiry, stale and bad bundles.

        [Fact]
        public async Task ExpiredBundleIsRemovedWithItsFilesAndAskedForAgain()
        {
            // A 3 second expiry makes the first bundle expire soon after it is downloaded.
            using (var host = AppHost.Start(data => data["ads"]["PLC_AUTO"]["expiry_seconds"] = 3))
            {
                var changes = new ConcurrentQueue<AdPlayableEventArgs>();
                var ad = await LoadTests.StartAd(host, a => a.OnAdPlayableChanged += (s, e) => changes.Enqueue(e));
                await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_AUTO"));
                // Drops the playable events of the first load, so only changes caused by the
                // expiry are seen.
                changes.Clear();
                var id = Ids(Dump(host)["adManager_PLC_AUTO"]["adBundles"]).Single();
                var folder = BundleFolder(host, "PLC_AUTO", id);
                Assert.True(Directory.Exists(folder));
                lock (host.Server.Data)
                {
                    // The next bundle lasts an hour, so after the refetch the placement stays
                    // playable for the rest of the test.
                    host.Server.Data["ads"]["PLC_AUTO"]["expiry_seconds"] = 3600;
                }
                // /ads requests naming PLC_AUTO so far; a larger count later shows the expired
                // bundle was asked for again.
                var asked = host.Server.Requests.Count(r => r.Path == "/ads" && r.Body.Contains("PLC_AUTO"));

                // A not-playable change for PLC_AUTO marks that the expiry has been handled.
                await AppHost.Eventually(async () => changes.Any(e => e.Placement == "PLC_AUTO" && !e.AdPlayable));
                Assert.Null(BundleFolder(host, "PLC_AUTO", id));
                Assert.False(Directory.Exists(folder));
                await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_AUTO"));
                Assert.True(host.Server.Requests.Count(r => r.Path == "/ads" && r.Body.Contains("PLC_AUTO")) > asked);
            }
        }

        [Fact]
        public async Task BadAndStaleBundlesAreCleanedWithTheirFiles()
        {
            // PLC_REWARD's video is missing, so each of its bundles turns bad and another is asked for.
            using (var host = AppHost.Start(data =>
            {
                // Turns off auto caching for the first placement in the server data.
                data["placements"][0]["is_auto_cached"] = false;
                data["ads"]["PLC_REWARD"]["campaign"] = "c_bad0";
                // Marking the video as the bad part makes each c_bad0 bundle fail to download.
                data["ads"]["PLC_REWARD"]["bad_part"] = "video";
            }))
            {
                await LoadTests.StartAd(host);
                await host.Server.WaitForRequestAsync(r => r.Path == "/parts/c_bad0/video.mp4", AppHost.Timeout);
                // Reads a fresh dump on each call and returns PLC_REWARD's bundles of one campaign
                // whose Status is BAD.
                Func<string, JsonNode[]> bad = campaign => Dump(host)["adManager_PLC_REWARD"]["adBundles"].AsArray()
                    .Where(b => (string)b["Status"] == "BAD" && (string)b["Campaign"] == campaign).ToArray();

                // A bad bundle is cleaned with its files when its campaign comes again.
                string id = null, folder = null;
                // Waits until a bad c_bad0 bundle exists with its folder on disk, keeping its id
                // and folder for the next wait.
                await AppHost.Eventually(async () =>
                {
                    id = bad("c_bad0").Select(b => (string)b["Id"]).FirstOrDefault();
                    folder = id == null ? null : BundleFolder(host, "PLC_REWARD", id);
                    return folder != null && Directory.Exists(folder);
                });
                // Once c_bad0 comes again, the earlier bad bundle's row and folder must both
                // disappear.
                await AppHost.Eventually(async () => BundleFolder(host, "PLC_REWARD", id) == null && !Directory.Exists(folder));
                // At most one bundle is left: the newer c_bad0 attempt, or none.
                Assert.True(Dump(host)["adManager_PLC_REWARD"]["adBundles"].AsArray().Count <= 1);

                // Bad bundles of other campaigns stay until the placement holds five; then the
                // oldest is cleaned with its files to make room.
                string oldest = null;
                // Moves the campaign through c_bad1 to c_bad4; once c_bad4 is bad, the placement
                // has held five bad bundles, c_bad0 to c_bad4.
                for (int n = 1; n < 5; n++)
                {
                    lock (host.Server.Data)
                    {
                        host.Server.Data["ads"]["PLC_REWARD"]["campaign"] = "c_bad" + n;
                    }
                    await AppHost.Eventually(async () => bad("c_bad" + n).Length > 0);
                    // The oldest c_bad0 bundle is recorded in the first round (n = 1), while its
                    // folder is still present.
                    if (oldest == null)
                    {
                        oldest = (string)bad("c_bad0").Single()["Id"];
                        folder = BundleFolder(host, "PLC_REWARD", oldest);
                        Assert.True(Directory.Exists(folder));
                    }
                }
                await AppHost.Eventually(async () => BundleFolder(host, "PLC_REWARD", oldest) == null && !Directory.Exists(folder));
                // Only the oldest: those that came after it stay.
                var campaigns = Dump(host)["adManager_PLC_REWARD"]["adBundles"].AsArray().Select(b => (string)b["Campaign"]).ToHashSet();
                // Assert.Superset checks that the remaining campaigns include c_bad1, c_bad2 and
                // c_bad3; c_bad4 may be there as well.
                Assert.Superset(new[] { "c_bad1", "c_bad2", "c_bad3" }.ToHashSet(), campaigns);
                Assert.DoesNotContain("c_bad0", campaigns);
            }
        }

        // DumpContent.

        [Fact]
        public async Task DumpContentHoldsTheQueueAndEachPlacementsBundles()
        {
            // With the third placement not auto-cached, only PLC_AUTO is expected to hold a
            // bundle.
            using (var host = AppHost.Start(data => data["placements"][2]["is_auto_cached"] = false))
            {
                var ad = await LoadTests.StartAd(host);
                await AppHost.Eventually(async () => ad.IsAdPlayable("PLC_AUTO"));
                var dump = JsonNode.Parse(ad.DumpContent());

                // The queued /config is found by its group, Ns plus the config postfix, and its
                // state NEW shows it is still waiting in the queue.
                Assert.Contains(dump["networkManager"]["Requests"].AsArray(), r => (string)r["Group"] == Ns + ZentezaAd.k_configNamespacePostFix && (string)r["State"] == "NEW");
                var bundle = Assert.Single(dump["adManager_PLC_AUTO"]["adBundles"].AsArray());
                Assert.Equal(("READY", "c_auto"), ((string)bundle["Status"], (string)bundle["Campaign"]));
                // The part names are sorted so the order does not matter: exactly postBundle and
                // video.
                Assert.Equal(new[] { "postBundle", "video" }, bundle["PartsReady"].AsObject().Select(p => p.Key).OrderBy(k => k));
                Assert.Empty(dump["adManager_PLC_LOAD"]["adBundles"].AsArray());
                Assert.Empty(dump["adManager_PLC_REWARD"]["adBundles"].AsArray());
            }
        }

        // Diagnostic.

        [Fact]
        public async Task DiagnosticCarriesTheLogEntriesToTheAdAndTheControl()
        {
            using (var host = AppHost.Start())
            {
                var ad = await LoadTests.StartAd(host);
                var fromAd = new ConcurrentQueue<DiagnosticLogEvent>();
                var fromControl = new ConcurrentQueue<DiagnosticLogEvent>();
                ad.Diagnostic += (s, e) => fromAd.Enqueue(e);
                // The server is gone when the control asks for an ad.
                host.Server.Stop();
                await host.OnUI(() =>
                {
                    var c = new ZentezaAdControl();
                    c.Diagnostic += (s, e) => fromControl.Enqueue(e);
                    c.ApiEndpoint = host.Server.BaseUrl;
                    c.AppID = "app_test";
                    // One chained assignment gives both Placements and Placement the value
                    // PLC_LOAD.
                    c.Placements = c.Placement = "PLC_LOAD";
                    c.LoadAd();
                });

                // Picks the first Error entry that carries an exception and whose message names
                // the /ads URL of the stopped server.
                Func<ConcurrentQueue<DiagnosticLogEvent>, DiagnosticLogEvent> failed = q => q.FirstOrDefault(e => e.Level == LogLevel.Error && e.Exception != null && e.Message.Contains(host.Server.BaseUrl + "ads"));
                await AppHost.Eventually(async () => failed(fromAd) != null && failed(fromControl) != null);
                var entry = failed(fromControl);
                // The entry seen by the control must equal one the ad received, so a single log
                // event reaches both subscribers.
                Assert.Contains(entry, fromAd);
                Assert.Equal(typeof(NetworkManager), entry.Type);
                Assert.IsType<System.Net.Http.HttpRequestException>(entry.Exception);

                ad.LoadAd("PLC_NOPE");
                // The check runs right after LoadAd returns, so the warning is expected during the
                // call.
                Assert.Contains(fromAd, e => e.Level == LogLevel.Warn && e.Type == typeof(ZentezaAd) && e.Message == "LoadAd: There is no AdManager with placement PLC_NOPE");
            }
        }

        // Suspending and Resuming.

        [Fact]
        public async Task SuspendPausesTheNetworkAndResumeReloadsThePlayingVideo()
        {
            using (var host = AppHost.Start(data => data["placements"][2]["is_auto_cached"] = false))
            {
                Environment.SetEnvironmentVariable("DRALEREL_MEDIA_DURATION", "4");
                var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_AUTO");
                await (await host.OnUI(() => control.PlayAdAsync())).AsTask().WaitAsync(AppHost.Timeout);
                await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=play_percentage_25"), AppHost.Timeout);
                // The MediaElement is found by name in the visual tree, on the UI thread.
                var media = await host.OnUI(() => (MediaElement)AppHost.Find(Window.Current.Content, "mediaElement_Zenteza"));

                // The deferral is completed once the library has paused the network.
                await Application.Current.RaiseSuspending().WaitAsync(AppHost.Timeout);
                // The stand-in video plays on; its half-way event waits in the paused queue.
                await AppHost.Eventually(async () => await host.OnUI(() => media.Position) > TimeSpan.FromSeconds(2.6));
                // Half of four seconds is two, and the position passed 2.6 s, yet the 50% event
                // never reached the server while suspended.
                Assert.DoesNotContain(host.Server.Requests, r => r.Query.Contains("event=play_percentage_50"));

                // Resuming lets the paused queue send the held 50% event.
                await Application.Current.RaiseResuming();
                await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=play_percentage_50"), AppHost.Timeout);
                // The video is opened again at the position saved when suspending (past a quarter).
                // (While it reopens, its position reads zero.)
                var position = TimeSpan.Zero;
                // Each read is kept in position; the wait ends on a nonzero value below 2 s, which
                // is the reopened video before it reaches half way again.
                await AppHost.Eventually(async () => (position = await host.OnUI(() => media.Position)) > TimeSpan.Zero && position < TimeSpan.FromSeconds(2));
                // At least 1 s, because the saved position was past the 25% mark of the four
                // second video.
                Assert.True(position >= TimeSpan.FromSeconds(1), position.ToString());
                await host.Server.WaitForRequestAsync(r => r.Query.Contains("event=postroll_view"), AppHost.Timeout);
            }
        }

        // Minimum disk space (for init: see LowSpaceAtInitFailsAndItsFatalErrorCleansUpAtTheNextStart).

        [Fact]
        public async Task LowSpaceForAdsFetchesNoAd()
        {
            using (var host = AppHost.Start())
            {
                // A minimum of ulong.MaxValue for ads blocks every ad request, while init still
                // succeeds.
                var ad = AdFactory.GetInstance("app_test", new DraleRelConfig { ApiEndpoint = new Uri(host.Server.BaseUrl), MinimumDiskSpaceForAd = ulong.MaxValue });
                var log = new ConcurrentQueue<DiagnosticLogEvent>();
                ad.Diagnostic += (s, e) => log.Enqueue(e);

                // A Fatal entry naming PLC_AUTO shows that its automatic request was refused for
                // lack of space.
                await AppHost.Eventually(async () => log.Any(e => e.Level == LogLevel.Fatal && e.Message.Contains("to request an ad for Placement PLC_AUTO")));
                Assert.True(ad.IsInitialized());
                Assert.DoesNotContain(host.Server.Requests, r => r.Path == "/ads");
                Assert.False(ad.IsAdPlayable("PLC_AUTO"));
            }
        }

        [Fact]
        public async Task LowSpaceAtAPlayCleansItsSeenBundle()
        {
            using (var host = AppHost.Start())
            {
                var control = await LoadTests.ShowControlUntilPlayable(host, "PLC_AUTO");
                // The single cached bundle and its folder are noted before the play.
                var id = Ids(Dump(host)["adManager_PLC_AUTO"]["adBundles"]).Single();
                var folder = BundleFolder(host, "PLC_AUTO", id);
                // Space runs low as the ad plays: the placement keeps one bundle at most, and the
                // seen one goes.
                DraleRel.shared.Controllers.LowDiskSpaceController.MinimumDiskSpaceForAd = double.MaxValue;
                await host.Play(control);
                // The seen bundle's row and its folder must both be gone.
                await AppHost.Eventually(async () => BundleFolder(host, "PLC_AUTO", id) == null && !Directory.Exists(folder));
            }
        }
    }
}
