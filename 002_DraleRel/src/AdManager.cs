using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.System;
using DraleRel.shared.Controllers;
using DraleRel.utils;
using System.Runtime.CompilerServices;

namespace DraleRel
{
    class AdManager
    {
        private AdFetchMode adFetch = AdFetchMode.Infinite;

        private IDiagnosticLog Log;

        private HashSet<String> bundlesInDelete = new HashSet<String>();

        private HashSet<String> contributedBundles = new HashSet<String>();

        // Private to reset from external calls
        private TaskCompletionSource<bool> m_ready = new TaskCompletionSource<bool>();
        
        private DateTime m_sleepUntil = DateTime.MinValue;

        // Allow changes to this property to fetch ads
        public AdFetchMode AdFetch
        {
            get { return adFetch; }
            set
            {
                adFetch = value;
                // Any mode other than None starts a fetch pass at once. Setting the same mode
                // again starts another pass.
                if (adFetch != AdFetchMode.None)
                {
                    TryToFetchAd();
                }
            }
        }

        internal void TryToFetchAd()
        {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            Task.Run(async () =>
            {
                // This waits for the database setup in the constructor. If startup failed, nothing
                // is fetched.
                if (await m_ready.Task)
                {
                    try
                    {
                        pingBundle();
                        pingBundleParts();
                        pingStaleBundles();
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.ToString());
                    }
                }
            });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
        }

        public class AdAvailaibilityEvent : EventArgs
        {
            public int Count { get; set; }
            public string Placement { get; set; }
        }

        public event EventHandler<AdAvailaibilityEvent> AdAvailability;

        // setters
        public string EndPoint { get; set; }

        public int MaxBundlesPerPlacement { get; set; } = 5;
        public int MaxReadyBundles { get; set; } = 1;

        NetworkManager netManager;
        DbInstance m_db;
        DbTable<AdBundle> m_bundlesTable;

        string ns;
        string nsAdPart;
        string nsRequestAd;
        string nsBundleExpire;
        SemaphoreSlim pingBundleMutex;

        string placement;

        private static object s_syncObject = new object();
        private DateTime SleepUntil
        {
            get
            {
                lock (s_syncObject)
                {
                    return m_sleepUntil;
                }
            }
            set
            {
                lock(s_syncObject)
                {
                    m_sleepUntil = value;
                }
            }
        }

        public bool IsSleeping()
        {
            lock (s_syncObject)
            {
                // The check includes the end time itself, so at the exact SleepUntil the manager
                // still reports that it is sleeping.
                return m_sleepUntil >= DateTime.Now;
            }
        }

        public AdManager(string ns, string placement, string endPoint = "https://ads.api.example", AdFetchMode mode = AdFetchMode.Infinite)
        {
            Log = InstanceManager.Environemnt[ns].GetLogger<AdManager>();

            netManager = InstanceManager.Environemnt[ns].NetworkManager;
            netManager.RequestComplete += NetManager_RequestComplete;

            EndPoint = endPoint;
            this.ns = ns;
            this.nsAdPart = ns + "_" + placement + "_ad_part";
            this.nsRequestAd = ns + "_" + placement + "_ad_request";
            this.nsBundleExpire = ns + "_" + placement + "_ad_expire";
            this.placement = placement;

            adFetch = mode;
            pingBundleMutex = new SemaphoreSlim(1);

#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            Task.Run(async () =>
            {
                m_db = await InstanceManager.Environemnt[ns].GetDbSafeAsync();

                try
                {
                    m_bundlesTable = InstanceManager.Environemnt[ns].GetTableSafe<AdBundle>(placement, createIfMissing: true);
                    // m_ready is set before the pings start, and those pings wait on m_ready too,
                    // so they cannot run before the table exists.
                    m_ready.SetResult(true);

                    pingBundle();
                    pingBundleParts();
                    pingStaleBundles();
                    PingBundleExpiration();
                }
                catch (Exception e)
                {
                    // Failure is reported through m_ready so that the public methods throw
                    // InvalidOperationException instead of waiting forever.
                    m_ready.SetResult(false);
                    Log.Fatal($"{placement} startup", e);
                    return;
                }
            });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
        }

        public async Task ShutdownAndCleanup()
        {
            // Remove Event Handlers
            netManager.RequestComplete -= NetManager_RequestComplete;

            // Never launch any tasks
            this.AdFetch = AdFetchMode.None;

            await this.netManager.CancelNewRequestByGroup(this.nsAdPart, DateTime.Now);
            await this.netManager.CancelNewRequestByGroup(this.nsRequestAd, DateTime.Now);
            await this.netManager.CancelNewRequestByGroup(this.nsBundleExpire, DateTime.Now);

            // take care about local storage files
            List<AdBundle> dust = null;
            await m_db.BulkReadAsync(() =>
            {
                try
                {
                    var count = m_bundlesTable.Count();
                    Log.Trace($"{placement} deleting all bundles");

                    if (count > 0)
                    {
                        var bundles = m_bundlesTable.IndexQuery<AdBundleState>("State").ToList();
                        bundles.Sort(AdManager.compareByReceiveTime);

                        // The index query can return fewer rows than Count(), so the range is
                        // limited to the number of rows actually loaded.
                        if (count > bundles.Count)
                            count = bundles.Count;

                        dust = bundles.GetRange(0, count);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Shutdown and cleanup", e);
                }
            });

            if (dust != null && dust.Count > 0)
            {
                // This blocks on the cleanup inside an async method. Bundles still marked as in
                // use are skipped by CleanBundles.
                CleanBundles(dust).GetAwaiter().GetResult();
            }

            FireAddAvailabilityChanges();
        }

        public async Task<bool> isAdAvailableAsync()
        {
            if (!await m_ready.Task)
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }
            return await m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).CountAsync() > 0;
        }

        // Pick the most appropriate bundle to play with in the app
        public async Task<AdBundle> GetBundleToPlayAsync()
        {
            if (!await m_ready.Task)
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }

            try
            {
                AdBundle bundle = null;
                var keepTrying = true;
                while (keepTrying)
                {
                    await m_db.BulkReadAsync(() =>
                    {
                        try
                        {
                            // Take(1) returns one READY bundle. A corrupt one is moved back to
                            // LOAD in IsBundlePartsGood, so the next loop pass picks a different
                            // bundle.
                            var list = m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).Take(1).ToList();

                            if (list.Count == 0)
                            {
                                throw new InvalidOperationException("Bundle requested when no one is ready to play");
                            }

                            bundle = list[0];
                            // The bundle is marked as in use before its files are checked, so
                            // cleanup cannot remove it in the meantime.
                            lock (contributedBundles) contributedBundles.Add(bundle.Id);
                        }
                        catch (Exception e)
                        {
                            Log?.Error($"{e}");
                            // When no bundle is ready, keepTrying stops the loop, but the code
                            // below still runs once with the last bundle value, which may be null.
                            // The outer catch then leads to a null return.
                            keepTrying = false;
                        }
                    });

                    var totallyGoodBundle = await IsBundlePartsGood(bundle);
                    if (totallyGoodBundle)
                    {
                        return bundle;
                    }

                    Log.Warn($"{placement} got corrupted ad bundle, will try another");
                    lock (contributedBundles) contributedBundles.Remove(bundle.Id);
                }
            }
            catch(Exception e)
            {
                Log?.Error($"{e}");
            }

            // no bundle to serve
            return null;
        }

        public JsonObject DumpContent()
        {
            var content = new JsonObject();
            List<AdBundle> allBundles = null;
            m_db.BulkRead(() =>
            {
                allBundles = m_bundlesTable.IndexQuery<AdBundleState>("State").GreaterThan(AdBundleState.NEW, true).ToList();
            });

            var bundles = new JsonArray();
            foreach (var bundle in allBundles)
            {
                bundles.Add(bundle.ToJsonObject());
            }

            content.Add("adBundles", bundles);
            return content;
        }

        public async Task NotifyAdIsBad(string bundleId)
        {
            if (!await m_ready.Task)
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }

            try
            {
                await m_db.BulkWriteAsync(() =>
                {
                    var ad = m_bundlesTable.LoadByKey<string>(bundleId);
                    ad.Status = AdBundleState.BAD;
                    m_bundlesTable.Save(ad);
                });
                lock(contributedBundles)
                {
                    if(contributedBundles.Contains(bundleId))
                    {
                        contributedBundles.Remove(bundleId);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Fatal($"{placement} can't mark bundle seen", e);
            }

            PingBundleExpiration();
            pingStaleBundles();
            pingBundle();
        }

        public async Task NotifyAdIsSeen(string bundleId)
        {
            if (!await m_ready.Task)
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }

            try
            {
                await m_db.BulkWriteAsync(() =>
                {
                    var ad = m_bundlesTable.LoadByKey<string>(bundleId);
                    ad.Status = AdBundleState.SEEN;
                    m_bundlesTable.Save(ad);
                });

                lock(contributedBundles)
                {
                    if (contributedBundles.Contains(bundleId))
                    {
                        contributedBundles.Remove(bundleId);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Fatal($"{placement} can't mark bundle seen", e);
            }

            PingBundleExpiration();
            pingStaleBundles();
            pingBundle();
        }

        /// <summary>
        /// Orders bundles by ReceivedAt, oldest first. Null entries and any errors count as equal.
        /// </summary>
        private static int compareByReceiveTime(AdBundle lhs, AdBundle rhs)
        {
            try
            {
                if (lhs == null || rhs == null)
                {
                    return 0;
                }

                double xDiff = (lhs.ReceivedAt - rhs.ReceivedAt).TotalSeconds;
                if (xDiff == 0)
                {
                    return 0;
                }
                return (xDiff < 0) ? -1 : 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private void pingStaleBundles()
        {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            Task.Run(async () => await PingStaleBundlesAsync());
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
        }

        public async Task PingStaleBundlesAsync()
        {
            List<AdBundle> dust = null;
            await m_db.BulkReadAsync(() =>
            {
                try
                {
                    // The +1 leaves room for one more bundle. For example, with 5 rows and
                    // MaxBundlesPerPlacement 5, one bundle is stale, so a new request can fit
                    // under the cap checked in pingBundle.
                    int staleBundleCount = (m_bundlesTable.Count() - MaxBundlesPerPlacement) + 1;
                    Log.Trace($"{placement} has stale bundles? Answer = {staleBundleCount > 0}");

                    if (staleBundleCount > 0)
                    {
                        // GreaterThan(READY) skips NEW, LOAD and READY bundles, so only SEEN, BAD
                        // and later states can be removed here.
                        var bundles = m_bundlesTable.IndexQuery<AdBundleState>("State")
                            .GreaterThan(AdBundleState.READY, true)
                            .ToList();

                        // The oldest ReceivedAt comes first, so GetRange removes the oldest
                        // bundles.
                        bundles.Sort(AdManager.compareByReceiveTime);

                        // At least one old bundle is always kept. For example, with 3 candidates
                        // and 5 stale, the count becomes 2. With no candidates it becomes -1, and
                        // the next check skips the range.
                        if (staleBundleCount >= bundles.Count)
                            staleBundleCount = bundles.Count - 1;

                        if (staleBundleCount >= 0)
                            dust = bundles.GetRange(0, staleBundleCount);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("PingStaleBundles Async", e);
                }
            });

            if (dust != null && dust.Count > 0)
            {
                try
                {
                    await this.CleanBundles(dust);
                    pingBundle();
                }
                catch(Exception e)
                {
                    Log.Error("pingstalebundles", e);
                }
            }
        }

        private async Task<bool> IsBundlePartsGood(AdBundle ad)
        {
            try
            {
                var corruptedParts = new List<string>();
                foreach (var partid in ad.PartsReady.Keys)
                {
                    if (!await isPartGoodById(ad, partid))
                    {
                        corruptedParts.Add(partid);
                    }
                }

                if (corruptedParts.Count > 0)
                {
                    GotCorruptedBundle(ad.Id, corruptedParts);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Error($"{placement} corrupted bundle detected {ad.Id}", e);
            }

            return false;
        }

        private async Task<bool> isPartGoodById(AdBundle ad, string partid)
        {
            try
            {
                // bundle part
                var file = await StorageFile.GetFileFromApplicationUriAsync(new Uri(ad.PartsReady[partid]));
                var props = await file.GetBasicPropertiesAsync();
                // If the modified time still matches the one stored at download, the MD5 check is
                // skipped. Only a changed timestamp costs a full hash.
                if (props.DateModified == ad.PartsDate[partid])
                {
                    // shortcut for the good part
                    return true;
                }

                var md5 = await DraleRel.utils.MiscUtils.GetFileMD5Async(file);
                // A hash mismatch is thrown here and turned into false by the catch, the same way
                // a missing file or a missing dictionary key is handled.
                if (ad.PartsMD5[partid] != md5)
                {
                    throw new InvalidDataException("Corrupted file");
                }
            }
            catch (Exception e)
            {
                Log.Warn($"{placement} corrupted bundle detected {ad.Id}", e);
                return false;
            }

            return true;
        }

        private async Task CleanBundles(List<AdBundle> dust)
        {
            foreach (var bundle in dust)
            {
                // Bundles handed out by GetBundleToPlayAsync and not yet reported seen or bad are
                // skipped, so files being played are never deleted.
                lock (contributedBundles)
                {
                    if (contributedBundles.Contains(bundle.Id))
                    {
                        continue;
                    }
                }

                // This set stops two cleanups running at the same time from deleting the same
                // bundle. The Id is always removed again after the attempt, even when it fails.
                lock (bundlesInDelete)
                {
                    if (bundlesInDelete.Contains(bundle.Id))
                    {
                        continue;
                    }

                    bundlesInDelete.Add(bundle.Id);
                }

                try
                {
                    // delete local files
                    try
                    {
                        var storageFolder = await ApplicationData.Current.LocalFolder.GetFolderAsync(this.ns);
                        var bundleFolder = await storageFolder.GetFolderAsync(bundle.LocalCacheFolderName);
                        await bundleFolder.DeleteAsync();
                    }
                    catch (FileNotFoundException)
                    {
                        foreach (var partUrl in bundle.PartsReady.Values)
                        {
                            string tempFile = "";
                            try
                            {
                                tempFile = partUrl;
                                Log.Trace($"{placement} going to delete part {tempFile}");

                                var file = await StorageFile.GetFileFromApplicationUriAsync(new Uri(tempFile));
                                await file.DeleteAsync();
                            }
                            catch (FileNotFoundException e)
                            {
                                Log.Error($"{placement} missing file to delete {tempFile}");
                            }
                            catch (Exception e)
                            {
                                Log.Error($"{placement} error deleting file", e);
                            }
                        }
                    }

                    // delete database entry
                    await m_bundlesTable.DeleteByKeyAsync<String>(bundle.Id);

                }
                catch (Exception e)
                {
                    Log.Error($"{placement} error deleting bundle", e);
                }

                lock (bundlesInDelete)
                {
                    bundlesInDelete.Remove(bundle.Id);
                }
            }
        }

        public void FireAddAvailabilityChanges()
        {
            try
            {
                int count = 0;
                m_db.BulkRead(() =>
                {
                    count = m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).Count();

                    // Called from inside the database read, this setter turns a OneShot fetch off
                    // once an ad is ready. Setting it to None does not start a fetch.
                    if (count > 0 && AdFetch == AdFetchMode.OneShot)
                    {
                        AdFetch = AdFetchMode.None;
                    }
                                        
                    Log.Trace($"{placement} firing {count} ads available");
                });

                var aargs = new AdAvailaibilityEvent { Count = count, Placement = placement };
                AdAvailability?.Invoke(this, aargs);
            }
            catch (Exception e)
            {
                Log.Warn($"{placement} error in AdAvailability handler", e);
            }

            return;
        }

        private void pingBundle(TimeSpan? sleep = null)
        {
            async Task<bool> realJob()
            {
                bool needToSendMore = false;
                await m_db.BulkReadAsync(() =>
                {
                    var count = m_bundlesTable.Count();
                    var readyBundles = m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).Count();
                    var loadBundles = m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.LOAD).Count();

                    // Count() is called again here rather than reusing count. A new request is
                    // sent only while nothing is loading, ready bundles are below the limit, and
                    // fetching is not switched off.
                    needToSendMore = (m_bundlesTable.Count() < MaxBundlesPerPlacement) && (loadBundles == 0) && (readyBundles < MaxReadyBundles) && (AdFetch != AdFetchMode.None);
                    Log.Trace($"pingBundle() for Placement {placement} have {count} total bundles, {readyBundles} ready bundles, {loadBundles} loading bundles. Get more ads? Answer = {needToSendMore}");
                });

                if (needToSendMore)
                {
                    var bundletReq = InstanceManager.Environemnt[ns].NetworkRequest;

                    var doWeHaveEnoughSpaceToLoadAd = await DoWeHaveEnoughSpaceToLoadAd();
                    if (!doWeHaveEnoughSpaceToLoadAd)
                    {
                        Log.Fatal($"There is not enough file system space on this device to request an ad for Placement {placement}.");
                        netManager.Pause();
                        FireAddAvailabilityChanges();
                        return true;
                    }
                    netManager.Resume();

                    try
                    {
                        // Only one ad request per placement group may be in flight. The else
                        // branch takes the first scheduled time of the pending request as the
                        // sleep time.
                        var types = await netManager.FindActiveRequestsByCidsAsync(nsRequestAd);
                        if (types.Count == 0)
                        {
                            DraleRel.utils.MiscUtils.Merge(bundletReq.Data, InstanceManager.Environemnt[ns].DeviceInfo.AsUrlPost());
							DraleRel.utils.MiscUtils.Merge(bundletReq.Data, InstanceManager.Environemnt[ns].DeviceId.AsUrlPost());
                            DraleRel.utils.MiscUtils.Merge(bundletReq.Data, InstanceManager.Environemnt[ns].GDPRManager.AsUrlPost());
                            DraleRel.utils.MiscUtils.Merge(bundletReq.Data, DraleRel.utils.MiscUtils.AddRequestPlacement(placement));

                            bundletReq.Url = InstanceManager.Environemnt[ns].Config.EndpointAds;

                            bundletReq.Method = NetworkRequestMethod.POSTJSON;
                            bundletReq.RetryCount = InstanceManager.Environemnt[ns].RetryAttemptsImportant;
                            bundletReq.RetryPeriod = InstanceManager.Environemnt[ns].DelayForBackoff;
                            bundletReq.MaxBackoffPeriod = InstanceManager.Environemnt[ns].DelayForHardError;
                            bundletReq.ProgressiveBackoffEnabled = true;

                            bundletReq.Group = nsRequestAd;
                            bundletReq.ExpectedContentType = NetworkResultContentType.JSON;
                            if (sleep.HasValue)
                            {
                                // SleepUntil is set before the delay so IsSleeping and listeners
                                // see the postponed time. The request's When is set to the same
                                // moment, and this method then waits the full sleep itself.
                                this.SleepUntil = bundletReq.When = DateTime.Now + sleep.Value;
                                Log.Trace($"{placement} postponing request ad to {sleep.Value.TotalSeconds} seconds");
                                FireAddAvailabilityChanges();

                                // pingBundleMutex is held through this delay, so any other
                                // pingBundle calls during the sleep are handled by
                                // ExclusiveTaskExecutionGuard and do not send a second request.
                                await Task.Delay(sleep.Value);
                            }

                            bundletReq.Cid = "1";
                            await netManager.AddRequestAsync(bundletReq);
                        }
                        else
                        {
                            Log.Trace($"{placement} there are active ad requests, waiting for completion");

                            var times = await netManager.FindActiveRequestScheduleByGroup(nsRequestAd);
                            if (times.Count > 0)
                            {
                                SleepUntil = times[0];
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error($"{placement} pingBundle", e);
                    }
                }

                return true;
            }

            Task.Run(async () =>
            {
                await DraleRel.utils.MiscUtils.ExclusiveTaskExecutionGuard(pingBundleMutex, realJob);
            });
        }

        private async Task<bool> DoWeHaveEnoughSpaceToLoadAd()
        {
            var enoughSpace = await LowDiskSpaceController.HaveEnoughSpaceToRequestAd();
            if (enoughSpace == true)
            {
                return true;
            }
            // On low disk this cap is lowered to 1 for the rest of this instance's life. This
            // makes the stale cleanup below free everything except one bundle, after which the
            // space is checked again.
            MaxBundlesPerPlacement = 1;  // Only allow one bundle to attempt to be downloaded.
            await PingStaleBundlesAsync();  // Find the first bundle to download.
            
            // Return bool indicating whether there is space to download this bundle.
            enoughSpace = await LowDiskSpaceController.HaveEnoughSpaceToRequestAd();
            return enoughSpace;
        }

        private void pingBundleParts()
        {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            Task.Run(async () =>
            {
                await PingBundlePartsAsync();
            });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
        }

        private async Task PingBundlePartsAsync()
        {
            try
            {
                List<AdBundle> loads = null;

                var enoughSpace = await LowDiskSpaceController.HaveEnoughSpaceToRequestAdAsset();
                // When disk space is low, downloads are paused and ready bundles are marked bad.
                // NotifyAdIsBad then runs cleanup and asks for new ads.
                if (!enoughSpace)
                {
                    Log.Fatal($"There is not enough file system space on this device to download assets for an ad for Placement {placement}.");
                    netManager.Pause();
                    await MarkBundlesAsBad();
                    FireAddAvailabilityChanges();
                    return;
                }
                netManager.Resume();

                // query for bundles that still need parts
                await m_db.BulkReadAsync(() =>
                {
                    loads = m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.LOAD).ToList();
                });

                Log.Trace($"{placement} how many ads need parts? Answer = {loads.Count}");

                foreach (var l in loads)
                {
                    foreach (var key in l.PartsUrls.Keys)
                    {
                        if (l.PartsReady.ContainsKey(key))
                        {
                            continue;
                        }

                        // A part that already has a download queued under the same group, bundle
                        // and part key is not queued again.
                        var active = await netManager.FindActiveRequestsByCidsAsync(nsAdPart, l.Id, key);
                        if (active.Count > 0)
                        {
                            continue;
                        }

                        Log.Trace($"{placement} scheduling download of {key} ({l.PartsUrls[key]}) for AdBundle {l.Id}");

                        NetworkRequest bRq = InstanceManager.Environemnt[ns].NetworkRequest;
                        bRq.Url = l.PartsUrls[key];
                        bRq.AsFile = true;
                        bRq.Group = nsAdPart;
                        bRq.Cid = l.Id;
                        bRq.Cid2 = key;
                        bRq.LocalCacheFileFolderName = l.LocalCacheFolderName;
                        bRq.RetryCount = InstanceManager.Environemnt[ns].RetryAttemptsNormal;
                        bRq.RetryPeriod = InstanceManager.Environemnt[ns].DelayForSoftError;

                        await netManager.AddRequestAsync(bRq);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"{placement} pingBundleParts", e);
            }
        }

        private async void MarkReadyBundlesAsBad()
        {
            try
            {
                var badBundles = m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).ToList();

                foreach (var bundle in badBundles)
                {
                    await NotifyAdIsBad(bundle.Id);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
        }

        private async Task MarkBundlesAsBad()
        {
            await m_db.BulkReadAsync(MarkReadyBundlesAsBad);
        }

        private void PingBundleExpiration(DateTime? newExpire = null)
        {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            Task.Run(async () =>
            {
                // A startup failure sets m_ready to false, and in that case no expiry timer is
                // ever scheduled.
                if (!await m_ready.Task)
                {
                    return;
                }

                try
                {
                    var scheduledExpires = await netManager.FindActiveRequestsByCidsAsync(nsBundleExpire);

                    if (scheduledExpires.Count == 0)
                    {
                        if (newExpire == null)
                        {
                            // query for the bundle with the closest expire date
                            List<string> variants = null;
                            await m_db.BulkReadAsync(() =>
                            {
                                // Ids come back in BestBefore order. The first one that is not
                                // currently in use gives the nearest expiry. If there is none, the
                                // check is set to DateTime.MaxValue.
                                variants = m_bundlesTable.IndexQuery<DateTime>(nameof(AdBundle.BestBefore))
                                    .LessThan(DateTime.MaxValue, false).ToIdList<string>();
                            });


                            lock (contributedBundles)
                            {
                                foreach (var id in variants)
                                {
                                    if (!contributedBundles.Contains(id))
                                    {
                                        var bundle = m_bundlesTable.LoadByKey<string>(id);
                                        if (bundle != null)
                                        {
                                            newExpire = bundle.BestBefore;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (newExpire == null) newExpire = DateTime.MaxValue;

                            Log.Trace($"{placement} schedule expiration check at {newExpire}");
                        }

                        // schedule next request to ping it
                        await netManager.AddRequestAsync(new NetworkRequest() { Url = "loopback", Group = nsBundleExpire, When = (DateTime)newExpire });
                    }
                    else
                    {
                        if (newExpire != null)
                        {
                            var rq = await netManager.GetRequestAsync(scheduledExpires[0]);
                            // Only one expiry request exists per placement. A new bundle can only
                            // move that check earlier, never later.
                            if (rq.When > newExpire)
                            {
                                // schedule next request to ping it
                                Log.Trace($"{placement} re-schedule expiration check at {newExpire}");
                                await netManager.RescheduleRequestAsync(scheduledExpires[0], (DateTime)newExpire);
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    Log.Error($"{placement} PingBundleExpiration", e);
                }
            });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
        }

        private void GotBadAdPart(string bundleId)
        {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            Task.Run(async () =>
            {
                var isFirstTimeMarkBundleBad = false;
                try
                {
                    await m_db.BulkWriteAsync(() =>
                    {
                        var ad = m_bundlesTable.LoadByKey<string>(bundleId);

                        // Only the first move to BAD triggers cleanup and a new request, so
                        // repeated part failures for the same bundle don't start a flood of pings.
                        if (ad != null && ad.Status != AdBundleState.BAD)
                        {
                            ad.Status = AdBundleState.BAD;
                            m_bundlesTable.Save(ad);

                            // once we me a bad bundle, ping to download something good
                            isFirstTimeMarkBundleBad = true;
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.Fatal($"{placement} can't mark bundle bad", e);
                }

                // cached bundle is not marked bad last time
                if (isFirstTimeMarkBundleBad)
                {
                    pingStaleBundles();
                    pingBundle();
                }
            });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
        }

        private void GotCorruptedBundle(string bundleId, List<string> badParts)
        {
            try
            {
                m_db.BulkWrite(() =>
                {
                    var ad = m_bundlesTable.LoadByKey<string>(bundleId);

                    // The bundle goes back to LOAD and loses the bad part entries, so
                    // PingBundlePartsAsync downloads only those parts again.
                    ad.Status = AdBundleState.LOAD;
                    foreach (var bad in badParts)
                    {
                        ad.PartsReady.Remove(bad);
                        ad.PartsDate.Remove(bad);
                        ad.PartsMD5.Remove(bad);
                    }

                    m_bundlesTable.Save(ad);
                });
            }
            catch (Exception e)
            {
                Log.Fatal($"{placement} can't mark corrupted bundle", e);
            }

            FireAddAvailabilityChanges();
            pingBundleParts();
        }

        private void NetManager_RequestComplete(object sender, NetworkResult e)
        {
            // this should be invoked immediately. don't wait for threads
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            Task.Run(async () =>
            {
                // now proccess results of all other requests:
                if (e.Group == this.nsBundleExpire)
                {
                    try
                    {
                        // The loopback request in the expiry group acts as a timer. When it
                        // completes, every bundle past BestBefore is removed and the next check is
                        // scheduled.
                        var outliveBundles = new List<AdBundle>();

                        await m_db.BulkReadAsync(() =>
                        {
                            outliveBundles = m_bundlesTable.IndexQuery<DateTime>(
                                nameof(AdBundle.BestBefore)).LessThan(DateTime.Now, false).ToList();
                        });

                        if (outliveBundles.Count > 0)
                        {
                            await CleanBundles(outliveBundles);

                            FireAddAvailabilityChanges();
                            PingBundleExpiration();
                            pingBundle();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"{placement} RequestComplete {e.Group}", ex);
                    }
                }

                if (e.Group == this.nsRequestAd)
                {
                    try
                    {
                        if (e.Result == NetworkResultStatus.ERROR)
                        {
                            Log.Warn($"{placement} got error for requestAd - {e.Data}");

                            pingBundle(InstanceManager.Environemnt[ns].DelayForHardError);
                        }
                        else
                        {
                            Log.Trace($"{placement} got requestAd reply");

                            var sleepError = MiscUtils.GetSleepError(e.Data);
                            if (sleepError > 0)
                            {
                                pingBundle(TimeSpan.FromSeconds(sleepError));
                            }
                            else
                            {
                                var ads = MiscUtils.GetAds(e.Data);
                                JsonObject jsonAd = null;
                                if (ads != null)
                                {
                                    jsonAd = ads.First().Value;

                                    string sleepCode;
                                    if (MiscUtils.TryGetNamedValue(jsonAd, "sleepCode", out sleepCode) && sleepCode.Equals("pubNotFound"))
                                    {
                                        Log.Error($"{placement} received 'publisher app id not found' error from server, please fix and try again");
                                    }

                                    IJsonValue sleep;

                                    if (jsonAd.TryGetValue("sleep", out sleep))
                                    {
                                        Log.Trace($"{placement} no ads from server, sleeping");

                                        // send again after inetrval here
                                        TimeSpan sleepSeconds = TimeSpan.FromSeconds(sleep.GetNumber());

                                        // The server's sleep value is clamped to between 0 seconds
                                        // and 24 hours before it is used as a delay.
                                        if (sleepSeconds.TotalSeconds < 0)
                                        {
                                            Log.Warn($"{placement} sleep is lower than 0. Replaced to 0s");
                                            sleepSeconds = TimeSpan.FromSeconds(0);
                                        }
                                        else if (sleepSeconds.TotalHours > 24)
                                        {
                                            Log.Warn($"{placement} sleep is greater than 24h. Replaced to 24h");
                                            sleepSeconds = TimeSpan.FromHours(24);
                                        }

                                        pingBundle(sleepSeconds);
                                    }
                                    else
                                    {
                                        // The bundle is built with a fixed local cache name; an
                                        // existing Id in the table is replaced below with a new
                                        // Guid, so two replies with the same Id are stored as
                                        // separate rows.
                                        var ad = AdBundleLoader.CreateAdBundle(jsonAd, "zenteza_local");

                                        // An ad that is already expired is dropped and asked for
                                        // again after the soft-error delay.
                                        if (ad.BestBefore <= DateTime.Now)
                                        {
                                            Log.Warn($"{placement} received expired ad. Ignore it");
                                            ad = null;

                                            pingBundle(InstanceManager.Environemnt[ns].DelayForSoftError);
                                        }
                                        else
                                        {
                                            ad.RequestAd = jsonAd.Stringify();

                                            // Bundle has been parsed and prepared
                                            // check current count of the ready bundles for this particular place ment:

                                            var cachedBundles = m_bundlesTable.IndexQuery<AdBundleState>("State")
                                                .GreaterThan(AdBundleState.NEW, true).ToList();

                                            AdBundle sameCampaignBundle = null;
                                            foreach (var cb in cachedBundles)
                                            {
                                                if (cb.Campaign == ad.Campaign)
                                                {
                                                    Log.Warn($"{placement} there is cached bundle with same Campaign");
                                                    sameCampaignBundle = cb;
                                                    break;
                                                }
                                            }

                                            if (sameCampaignBundle != null)
                                            {
                                                // Enum order matters here: any state at or below
                                                // READY (NEW, LOAD, READY) counts as still in use,
                                                // and the throw is caught below as
                                                // InvalidOperationException, which logs a warning
                                                // and pings again with no delay.
                                                if (sameCampaignBundle.Status <= AdBundleState.READY)
                                                {
                                                    throw new InvalidOperationException($"Same Campaign shouldn't be downloaded twice");
                                                }

                                                if (sameCampaignBundle.Status == AdBundleState.BAD)
                                                {
                                                    Log.Warn($"{placement} the cached same campaign bundle is Bad, we need clean its data");

                                                    List<AdBundle> dust = new List<AdBundle>();
                                                    dust.Add(sameCampaignBundle);

                                                    await CleanBundles(dust);
                                                }
                                                else
                                                {
                                                    // extend the cached one
                                                    foreach (var key in ad.TemplateSettingMap.Keys)
                                                    {
                                                        sameCampaignBundle.TemplateSettingMap[key] = ad.TemplateSettingMap[key];
                                                    }

                                                    sameCampaignBundle.RequestAd = ad.RequestAd;
                                                    // The cached bundle replaces the new one and is
                                                    // saved as READY again, with its ReceivedAt reset.
                                                    // Because ad.Status is then not LOAD, no part
                                                    // downloads start and the code goes straight to
                                                    // pingBundle.
                                                    ad = sameCampaignBundle;
                                                    ad.ReceivedAt = System.DateTime.Now;
                                                    ad.Status = AdBundleState.READY;
                                                }
                                            }
                                            else
                                            {
                                                await m_db.BulkReadAsync(() =>
                                                {
                                                    if (m_bundlesTable.LoadByKey<string>(ad.Id) != null)
                                                    {
                                                        // The row with the clashing Id is kept. The new
                                                        // bundle gets a fresh Guid, so its parts download
                                                        // into their own rows and neither overwrites the
                                                        // other.
                                                        ad.Id = Guid.NewGuid().ToString();
                                                        Log.Warn($"{placement} receved already cached bundle. Id will be replaced to {ad.Id}");
                                                    }
                                                });
                                            }

                                            await m_db.BulkWriteAsync(() =>
                                            {
                                                Log.Warn($"{placement} persist new Bundle with Bundle ID = {ad.Id}");
                                                m_bundlesTable.Save(ad);
                                            });

                                            // schedule downloading of all parts
                                            if (ad.Status == AdBundleState.LOAD)
                                            {
                                                pingBundleParts();
                                            }
                                            else
                                            {
                                                pingBundle();
                                            }

                                            PingBundleExpiration(ad.BestBefore);

                                            FireAddAvailabilityChanges();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (InvalidOperationException iox)
                    {
                        Log.Warn($"{placement} requested Ad have already in the process of downloading or waiting for view {e.Group}", iox);
                        pingBundle();
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"{placement} RequestComplete {e.Group}", ex);
                        pingBundle(InstanceManager.Environemnt[ns].DelayForHardError);
                    }
                }

                if (e.Group == this.nsAdPart)
                {
                    try
                    {
                        if (e.Result == NetworkResultStatus.ERROR)
                        {
                            Log.Trace($"{placement} got bad ad part {e.Cid2}");
                            // Cid holds the bundle Id and Cid2 holds the part key, as set when the
                            // part request was built.
                            GotBadAdPart(e.Cid);
                        }
                        else
                        {
                            Log.Trace($"{placement} got ad part {e.Cid2}");

                            StorageFile file = null;
                            file = await StorageFile.GetFileFromApplicationUriAsync(new Uri(e.Data));
                            
                            var props = await file.GetBasicPropertiesAsync();

                            var md5 = await DraleRel.utils.MiscUtils.GetFileMD5Async(file);

                            AdBundle ad = null;
                            await m_db.BulkWriteAsync(() =>
                            {
                                ad = m_bundlesTable.LoadByKey<string>(e.Cid);

                                if (ad != null)
                                {
                                    ad.PartsDate[e.Cid2] = props.DateModified;
                                    ad.PartsMD5[e.Cid2] = md5;
                                    ad.PartsReady[e.Cid2] = e.Data;
                                    ad.TemplateSettingMap[e.Cid2] = "/relativePath/" + ns + "/" + ad.LocalCacheFolderName + "/" + file.Name;

                                    // The bundle becomes READY only when every URL has a stored
                                    // part. ReadyIn records how long that took since it was
                                    // received.
                                    if (ad.PartsUrls.Count == ad.PartsReady.Count)
                                    {
                                        ad.ReadyIn = System.DateTime.Now - ad.ReceivedAt;
                                        ad.Status = AdBundleState.READY;
                                    }

                                    m_bundlesTable.Save(ad);
                                }
                            });

                            if (ad != null)
                            {
                                // The downloaded file is retained by the network manager only
                                // after the database row exists. Parts for deleted bundles are not
                                // retained.
                                await ((NetworkManager)sender).RetainFileAsync(e.Id);
                                if (ad.PartsReady.Count == ad.PartsUrls.Count)
                                {
                                    FireAddAvailabilityChanges();   // fire only if bundle becomes good
                                }

                                pingStaleBundles();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"{placement} RequestComplete {e.Group}", ex);
                    }
                }
            });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
        }

        internal void ResetSleep()
        {
            // This writes the field without s_syncObject, setting it one minute in the past so
            // that IsSleeping returns false.
            m_sleepUntil = DateTime.Now.AddMinutes(-1);
            AdFetch = AdManager.AdFetchMode.None;
        }

        public enum AdFetchMode
        {
            None = 0, // do not req ads
            OneShot = 1, // send a single request
            Infinite = 2, // this is default behavior = keep require ads util there is no more lines
        }
    }
}
