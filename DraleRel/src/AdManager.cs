/*
 * Keeps a local cache of ad bundles for one placement. It requests ads over the network, downloads
 * each bundle's parts as files, records bundle state in a database table, and tells subscribers
 * how many bundles are ready to play. Startup runs in the background and completes m_ready, which
 * the public query and notify methods await before using m_db or m_bundlesTable. The
 * fire-and-forget ping methods schedule requests, downloads, cleanup and expiry checks, and
 * NetManager_RequestComplete routes each finished request back by its group string to move bundles
 * between states. contributedBundles and bundlesInDelete are shared sets, each guarded by its own
 * lock, that keep bundles handed to a player or already being deleted from being deleted again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;
using DraleRel.utils;
using Windows.Foundation;
using Windows.Data.Json;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.IO;

using DraleRel.shared.Controllers;

namespace DraleRel
{
	class AdManager
	{
		/// <summary>
		/// Event payload carrying the READY count computed in FireAdAvailabilityChanges and the
		/// placement it belongs to.
		/// </summary>
		public class AdAvailaibilityEvent : EventArgs
		{
			public int Count { get; set; }
			public string Placement { get; set; }

		}
		
		/// <summary>
		/// Gates pingBundle. None blocks new ad requests. OneShot is switched to None by
		/// FireAdAvailabilityChanges once at least one bundle is READY. Infinite keeps requesting
		/// while the bundle limits allow.
		/// </summary>
		public enum AdFetchMode {
			None,
			OneShot,
			Infinite
		}
		AdFetchMode adFetch;
		IDiagnosticLog Log;
		/// <summary>
		/// Stays null until the first handler is added or removed through the event accessors,
		/// which is why FireAdAvailabilityChanges uses null-conditional access on it.
		/// </summary>
		private EventRegistrationTokenTable<EventHandler<AdAvailaibilityEvent>> adAvailabilityHandlers = null;	// used to signal if there are some ads ready to play
		NetworkManager netManager;

		private DbInstance m_db;
		private DbTable<AdBundle> m_bundlesTable;
		/// <summary>
		/// Setting any mode other than None starts a background fetch attempt at once. Setting None
		/// only makes later pingBundle runs skip the request; it does not cancel queued requests,
		/// which ShutdownAndCleanup does separately.
		/// </summary>
		public AdFetchMode AdFetch {
			get { return adFetch; }
			set {
				adFetch = value;
				if (adFetch != AdFetchMode.None) {
					TryToFetchAd();
				}
			}
		}
		/// <summary>
		/// Runs the three pings on a thread-pool task after startup completes. If startup failed
		/// (m_ready is false), nothing is scheduled. The pings start their own tasks, so this catch
		/// only sees exceptions thrown while starting them.
		/// </summary>
		internal void TryToFetchAd() {
			Task.Run(async () => {	
				await m_ready.Task;
				if (await m_ready.Task) {
					try
					{
						pingBundle ();
						pingBundleParts ();
						pingStaleBundles ();
					}
					catch (Exception e) {
						Log.Error (e.ToString ());
					}
				}
			});
		}

		/// <summary>
		/// The accessors use EventRegistrationTokenTable, the Windows Runtime event pattern. The
		/// table is created lazily on the first add or remove.
		/// </summary>
		public event EventHandler<AdAvailaibilityEvent> AdAvailability
		{
		        add
		        {
		                EventRegistrationTokenTable<EventHandler<AdAvailaibilityEvent>>
		                .GetOrCreateEventRegistrationTokenTable(ref this.adAvailabilityHandlers).AddEventHandler(value);
		        }
		        remove
		        {
		             	EventRegistrationTokenTable<EventHandler<AdAvailaibilityEvent>>
		                    .GetOrCreateEventRegistrationTokenTable(ref this.adAvailabilityHandlers).RemoveEventHandler(value);
		        }
		}
			
		public string EndPoint { get; set; }
		/// <summary>
		/// Upper bound on stored bundles of any state for this placement. pingBundle requests only
		/// below it, and PingStaleBundlesAsync trims down to one below it.
		/// DoWeHaveEnoughSpaceToLoadAd lowers it to 1 when storage is low.
		/// </summary>
		public int MaxBundlesPerPlacement { get; set; } = 5;
		/// <summary>
		/// pingBundle requests more only while fewer than this many bundles are READY; with the
		/// default of 1, a single ready bundle stops further requests.
		/// </summary>
		public int MaxReadyBundles { get; set; } = 1;

		/// <summary> Bundles in the process of deleting </summary>
        private HashSet<string> bundlesInDelete = new HashSet<string>();

        /// <summary> This is list still downloaded but already delivered to 
        /// controller to show </summary>
		private HashSet<string> contributedBundles = new HashSet<string> ();

		/// <summary>
		/// Completed once by the constructor's background task: true when the table was obtained,
		/// false when that step threw. A true result is the precondition for using m_db and
		/// m_bundlesTable.
		/// </summary>
		private TaskCompletionSource<bool> m_ready = new TaskCompletionSource<bool> ();
		/// <summary> Artificially delay some requests in some circumstances </summary>
		private DateTime m_sleepUntil = DateTime.MinValue;

		/// <summary> Lock infrastructure to secure actual Sleep timepoint 
		/// CONTROLLERS MUST NOT READ IT AFTER PARSING. REALTIME SLEEP NEEDED IN LOGIC
		/// USE IsSleep() TO FIND OUT IF NETWORK REQUESTS IS EXECUTED OR IGNORED
		/// </summary>
		private static Object s_syncObject = new Object();

		/// <summary> This method isn't thread safe and must be called with 
		/// placement-based queue. The tests will covered the thread safety </summary>
		internal void ResetSleep()
		{
			// A time one minute in the past makes IsSleeping return false immediately. This
			// assignment writes the field directly rather than through the locked SleepUntil
			// property. Setting AdFetch to None means pingBundle will not request again until a
			// mode is set.
			m_sleepUntil = DateTime.Now.AddMinutes(-1);
			AdFetch = AdFetchMode.None;
		}
		/// <summary> Actual time point the end of sleep. The sleep is when no 
		/// requests to network is executed because of error or empty responses. If 
		/// the time has passed the IsSleeping() return FALSE. This is process 
		/// internal call. Controllers MUST NEVER READ IT. The method is thread safe. 
		/// </summary>
		private DateTime SleepUntil
		{
			get {
				// s_syncObject is static, so this lock is shared by every AdManager instance, not
				// just this placement.
				lock (s_syncObject) {
					return m_sleepUntil;
				}
			}
			set {
				lock (s_syncObject) {
					m_sleepUntil = value;
				}
			}
		}
		/// <summary> This flag is used to disable ad request when no ad is avalable </summary>
		public bool IsSleeping()
		{
			lock (s_syncObject) {
				// The comparison is inclusive, so sleep lasts through the stored instant. For
				// example, a request postponed by 30 seconds keeps IsSleeping true until 30
				// seconds after SleepUntil was assigned.
				return m_sleepUntil >= DateTime.Now;
			}
		}

		/// <summary>
		/// Connects to the environment named by ns, builds three request group names from ns and
		/// placement, and starts the asynchronous initialization that the rest of the class waits
		/// on through m_ready.
		/// </summary>
		public AdManager(string ns, string placement, string endPoint = "https://ads.api.zenteza.com", AdFetchMode mode = AdFetchMode.Infinite)
		{
			Log = InstanceManager.Environment [ns].GetLogger<AdManager> ();

			netManager = InstanceManager.Environment[ns].NetworkManager;
            // ShutdownAndCleanup removes this subscription as its first step.
            netManager.RequestComplete += NetManager_RequestComplete;
            this.EndPoint = endPoint;
			this.ns = ns;
			// For example, ns "app" and placement "main" give "app_main_ad_part". Including the
			// placement keeps each AdManager's request groups apart, and completions are routed by
			// comparing NetworkResult.Group with these strings.
			nsAdPart = ns + "_" + placement + "_ad_part";
			nsRequestAd = ns + "_" + placement + "_ad_request";
			nsBundleExpire = ns + "_" + placement + "_ad_expire";
			this.placement = placement;
			this.adFetch = mode;
			// An initial count of 1 means only one holder of pingBundleMutex at a time, and
			// pingBundle passes it to ExclusiveTaskExecutionGuard.
			this.pingBundleMutex = new SemaphoreSlim(1);

            Task.Run(async () =>
            {
                m_db = await InstanceManager.Environment[ns].GetDbSafeAsync();
                try
                {
                    // m_ready becomes true only after the table is obtained, so awaiting callers
                    // never see a null table. The pings that follow then act on bundles already
                    // stored in the table: requests, part downloads, stale cleanup and the expiry
                    // check.
                    m_bundlesTable = InstanceManager.Environment[ns].GetTableSafe<AdBundle>(placement, true);
                    m_ready.SetResult(true);
                    pingBundle();
                    pingBundleParts();
                    pingStaleBundles();

                    PingBundleExpiration();
                }
                catch (Exception ee)
                {
                    // A false result makes isAdAvailableAsync, GetBundleToPlayAsync and both
                    // Notify methods throw InvalidOperationException, and makes TryToFetchAd and
                    // PingBundleExpiration do nothing.
                    m_ready.SetResult(false);
                    Log.Fatal(string.Format("{0} startup", this.placement), ee);
                }
            });
		}

        /// <summary>
        /// Stops new fetching, cancels queued requests in all three groups, deletes stored bundles
        /// oldest first, and finally fires an availability event so subscribers see the reduced
        /// count.
        /// </summary>
        public async Task ShutdownAndCleanup()
        {
            // Unsubscribing first keeps completions that arrive during cleanup from starting new
            // requests or downloads.
            netManager.RequestComplete -= NetManager_RequestComplete;

            AdFetch = AdFetchMode.None;
            await netManager.CancelNewRequestByGroup(nsAdPart, DateTime.Now);
			await netManager.CancelNewRequestByGroup (nsRequestAd, DateTime.Now);
			await netManager.CancelNewRequestByGroup(nsBundleExpire, DateTime.Now);

			List<AdBundle> dust = null;
			await m_db.BulkReadAsync(() => {
				try
				{
					var count = m_bundlesTable.Count();
					Log.Trace(string.Format("{0} deleting all bundles", this.placement));
					if ( count > 0 ) {
						// Bundles are sorted by ReceivedAt, oldest first. The count is clamped to
						// the list length so GetRange cannot run past the end when the index
						// returns fewer rows than Count().
						var all = m_bundlesTable.IndexQuery<AdBundleState>("State").ToList();
						all.Sort(compareByReceiveTime);
						if ( count > all.Count ) count = all.Count;
						dust = all.GetRange(0, count);
					}
				}
				catch (Exception ex)
				{
					Log.Error("Shutdown and cleanup", ex);
				}
			});
			if (dust != null && dust.Count > 0)
			{
				// CleanBundles skips ids in contributedBundles, so a bundle currently handed to a
				// player survives this cleanup.
				await CleanBundles(dust);
			}
			FireAdAvailabilityChanges ();
		}
						
		/// <summary>
		/// Counts READY entries in the State index. If startup failed, it throws rather than
		/// returning false.
		/// </summary>
		public async Task<bool> isAdAvailableAsync()
        {
			await m_ready.Task;
			if (!await m_ready.Task) {
				throw new InvalidOperationException ("Ad Manager startup error");
			}
            var count = await m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).CountAsync();
			return  count > 0;
		}
								
		// request first READY bundle for playback
        public async Task<AdBundle> GetBundleToPlayAsync()
        {
			// Loops until it finds a good bundle. Each pass takes the first READY bundle, marks it
			// contributed so cleanup and expiry scheduling leave it alone, and then verifies its
			// files. The method returns null once no READY bundle remains or an error occurs.
			await m_ready.Task;
			if ( ! await m_ready.Task ) {
				throw new InvalidOperationException ("Ad Manager startup error");
			}
			try {
				bool keepTrying = true;
				AdBundle bundle = null;
				do
				{
					await m_db.BulkReadAsync(() =>
					{
						try
						{
							var bundles = m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).Take(1).ToList();
							if (bundles.Count == 0)
							{
								// This throw is the loop's exit signal: the catch below logs it
								// and clears keepTrying, so the caller gets null.
								throw new InvalidOperationException("Bundle requested when no one is ready to play");
							}
							bundle = bundles[0];

							lock (contributedBundles)
							{
								contributedBundles.Add(bundle.Id);
							}
						}
						catch (Exception ee)
						{
							Log?.Error(ee.ToString());
							keepTrying = false;
						}
					});
					if (!keepTrying)
					{
						break;
					}
					// Verification does file I/O, so it runs outside the db read. On failure,
					// IsBundlePartsGood has already rewritten the bundle to LOAD, so the next pass
					// cannot pick the same bundle again.
					if (await IsBundlePartsGood(bundle))
					{
						// got first good bundle
						return bundle;
					}
					else
					{
						Log.Warn(string.Format("{0} got corrupted ad bundle, will try another", placement));
						lock (contributedBundles)
						{
							// Releasing the id lets stale cleanup delete this bundle later, if its
							// state makes it eligible.
							contributedBundles.Remove(bundle.Id);
						}
					}
					// The method is always called when bundles data is actual
					// so we retry
				} while(keepTrying);
			}
			catch (Exception ee)
			{
				Log?.Error(ee.ToString());
			}
			// we got exception while receiving the bundle;
			return null;
		}

		/// <summary>
		/// Dumps the content Startup diagnostics
		/// </summary>
		/// <returns>The content.</returns>
		public Windows.Data.Json.JsonObject DumpContent()
		{
			// A synchronous diagnostic snapshot of the bundles matched by GreaterThan(NEW, true)
			// on the State index, each serialized with ToJsonObject under the key "adBundles". It
			// does not await m_ready, so it assumes startup has already succeeded.
			var res = new JsonObject ();

			List<AdBundle> allBundles = null;
			m_db.BulkRead (() => {
				allBundles = m_bundlesTable.IndexQuery<AdBundleState> ("State").GreaterThan (AdBundleState.NEW, true).ToList ();
			});

			var content = new JsonArray ();
			foreach ( var adBundle in allBundles )
			{
				content.Add(adBundle.ToJsonObject());
			}

			res.Add("adBundles", content);

			return res;
		}

		/// <summary>
		/// Marks the bundle BAD and releases it from contributedBundles. It then reschedules the
		/// expiry check, stale cleanup and a new ad request. A write failure, including an id that
		/// is not in the table, is logged as Fatal rather than thrown, and the pings run either
		/// way.
		/// </summary>
		public async Task NotifyAdIsBad(string bundleId) {
			await m_ready.Task;
			if ( ! await m_ready.Task ) {
				throw new InvalidOperationException ("Ad Manager startup error");
			}
			try {
				await m_db.BulkWriteAsync (() => {
					var ad = m_bundlesTable.LoadByKey<string> (bundleId);
					ad.Status = AdBundleState.BAD;
					m_bundlesTable.Save (ad);
				});
				lock (contributedBundles)
				{
					contributedBundles.Remove(bundleId);
				}
			}
			catch ( Exception ee ) {
				Log.Fatal (string.Format ("{0} can't mark bundle bad", this.placement), ee); 
			}
			PingBundleExpiration();
			pingStaleBundles();
			pingBundle();
		}

        /// <summary>
        /// Same flow as NotifyAdIsBad, but it sets SEEN. The row stays in the table and counts
        /// against MaxBundlesPerPlacement until cleanup or expiry removes it.
        /// </summary>
        public async Task NotifyAdIsSeen(string bundleId)
        {
			await m_ready.Task;
			if ( ! await m_ready.Task ) {
				throw new InvalidOperationException ("Ad Manager startup error");
			}
			try {
				await m_db.BulkWriteAsync (() => {
					var ad = m_bundlesTable.LoadByKey<string>(bundleId);
					ad.Status = AdBundleState.SEEN;
					m_bundlesTable.Save (ad);
				});
				lock (contributedBundles)
				{
					if (contributedBundles.Contains(bundleId))
					{
						contributedBundles.Remove(bundleId);
					}
				}
			}
			catch (Exception ee) {
				Log.Fatal (string.Format ("{0} can't mark bundle seen", this.placement), ee); 
			}
			PingBundleExpiration();
			pingStaleBundles();
			pingBundle();
		}

		#region internals
		/// <summary>
		/// Orders by ReceivedAt ascending, so sorted lists start with the oldest bundle. For
		/// example, if lhs arrived 5 seconds after rhs, ts is 5 and the result is 1. A null on
		/// either side compares as equal.
		/// </summary>
		private static int compareByReceiveTime( AdBundle lhs, AdBundle rhs ) {
			try
			{
				if (lhs == null  || rhs == null)
				{
					return 0;
				}
				var ts = (lhs.ReceivedAt - rhs.ReceivedAt).TotalSeconds;
                if (ts == 0)
                {
                    return 0;
                }
                return (ts < 0) ? -1 : 1;
            }
            catch (Exception)
			{
				return 0;		// should not happens
			}
		}
        /// <summary>
        /// Fire-and-forget wrapper; PingStaleBundlesAsync handles its own exceptions.
        /// </summary>
        private void pingStaleBundles()
        {
            Task.Run(async () =>
            {
                await PingStaleBundlesAsync();
            });
        }

        /// <summary>
        /// Worked example: with MaxBundlesPerPlacement 5 and 6 stored bundles, remainingNumber is 6
        /// - 5 + 1 = 2, so up to the two oldest eligible bundles are deleted, leaving room for one
        /// new request. With 3 stored bundles, it is -1 and nothing is read.
        /// </summary>
        public async Task PingStaleBundlesAsync()
        {
            List<AdBundle> dust = null;
            await m_db.BulkReadAsync(() =>
            {
                try
                {
					// The total max number of bundles to have are N(max). Considering 
					// we sent new request, we expects the bundles count of Total - 
					// Remaining(which is N(max) - 1 ) is the number of stale bundles. 
					// We delete it all oldest over that number
					var remainingNumber = m_bundlesTable.Count() - MaxBundlesPerPlacement +1;
					Log.Trace(string.Format("{0} has stale bundles? Answer = {1}", this.placement, remainingNumber > 0));
					if (remainingNumber > 0)
                    {
                        // Eligibility comes from GreaterThan(READY, false) on the State index. The
                        // list is sorted oldest first so that GetRange takes the oldest ones.
                        var all = m_bundlesTable.IndexQuery<AdBundleState>("State").GreaterThan(AdBundleState.READY, false).ToList();
                        all.Sort(compareByReceiveTime);
						// No more than the eligible bundles are removed. With 3 rows to remove and
						// only 2 eligible, those 2 are removed, and with none eligible the range is
						// empty.
						if ( remainingNumber > all.Count ) remainingNumber = all.Count;
						if ( remainingNumber >= 0 ) {
							dust = all.GetRange (0, remainingNumber);
						}
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("PingStaleBundles Async", ex);
                }
            });
			if ( dust != null && dust.Count > 0 ) {
				try
				{
					await CleanBundles(dust);
					// Deleting bundles may have dropped the total below the limit, so pingBundle
					// gets a chance to request a replacement.
					pingBundle();
				}
				catch ( Exception ex ) {
					Log.Error ("pingstalebundles", ex);
				}
			}
        }

		/// <summary>
		/// Checks only parts already in PartsReady, so parts not yet downloaded never count as
		/// failures. If any part fails, GotCorruptedBundle removes those parts and returns the
		/// bundle to LOAD before this method reports false.
		/// </summary>
		async private Task<bool> IsBundlePartsGood(AdBundle ad)
		{
			var failures = new List<String>();
			foreach (var partid in ad.PartsReady.Keys)
			{
				if (!(await isPartGoodById(ad, partid)))
				{
					failures.Add(partid);
				}
			}
			if (failures.Count > 0)
			{
				GotCorruptedBundle(ad.Id, failures);
				return false;
			}
			return true;
		}

		/// <summary>
		/// A part is good when its file opens and either its modified time still equals the time
		/// recorded at download, or the time differs but its MD5 matches the recorded hash. Any
		/// exception, such as a missing file or a missing dictionary key, makes it bad.
		/// </summary>
		async private Task<bool> isPartGoodById(AdBundle ad, String partid)
		{
			try {
				Windows.Storage.StorageFile file = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(new Uri(ad.PartsReady[partid]));

				BasicProperties basicProperties = await file.GetBasicPropertiesAsync();
				var timestamp = basicProperties.DateModified;
				if ( timestamp != ad.PartsDate[partid] ) {
					// file changed since download
					// check md5 now
					var md5 = await DraleRel.utils.MiscUtils.GetFileMD5Async(file);
					if (ad.PartsMD5[partid] != md5) {
						throw new InvalidDataException ("Corrupted file");
					}
				}
				file = null;
			}
			catch ( Exception ee ) {
				Log.Warn(string.Format("{0} corrupted bundle detected {1}", this.placement, ad.Id), ee);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Cleans the bundles.
		/// </summary>
		private async Task CleanBundles( List<AdBundle> dust ) {
            // Each bundle is skipped if a player holds it (contributedBundles) or another cleanup
            // is already deleting it (bundlesInDelete). Otherwise it is claimed in
            // bundlesInDelete, its files are removed, its row is deleted, and the claim is
            // released.
            foreach (AdBundle ad in dust)
            {
                lock (contributedBundles)
                {
                    // this bundle was contributed by network manager
                    if (contributedBundles.Contains(ad.Id))
                    {
                        continue;
                    }
                }
                lock (bundlesInDelete)
                {
                    // this bundles in the process of deleting
                    if (bundlesInDelete.Contains(ad.Id))
                    {
                        continue;
                    }
                    bundlesInDelete.Add(ad.Id);
                }
                try
                {
                    // delete all files
                    var localstorage = Windows.Storage.ApplicationData.Current.LocalFolder;
                    try
                    {
                        // First tries to delete the bundle's whole cache folder under
                        // LocalFolder/ns. If either folder is missing, it falls back to deleting
                        // each recorded part file by its application URI, logging each failure and
                        // continuing.
                        var folder = await localstorage.GetFolderAsync(this.ns);
						var subfolder = await folder.GetFolderAsync(ad.LocalCacheFolderName);
						await subfolder.DeleteAsync ();
						folder = null;
                    }
                    catch (FileNotFoundException)
                    {
                        foreach (var partUrl in ad.PartsReady.Values)
                        {
                            Log.Trace(string.Format("{0} going to delete part {1}", this.placement, partUrl));
                            try
                            {
                                var file = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(new Uri(partUrl));
                                await file.DeleteAsync();
								file = null;
                            }
                            catch (FileNotFoundException)
                            {
                                Log.Error(string.Format("{0} missing file to delete {1}", this.placement, partUrl));
                            }
                            catch (Exception ee)
                            {
                                Log.Error(string.Format("{0} error deleting file", this.placement), ee);
                            }
                        }
                    }
                    // The row is deleted after the files. An exception other than
                    // FileNotFoundException from the folder step goes to the outer catch and skips
                    // this line, so the row remains.
                    await m_bundlesTable.DeleteByKeyAsync(ad.Id);
                }
                catch (Exception ee)
                {
                    Log.Error(string.Format("{0} error deleting bundle", this.placement), ee);
                }
                // Released outside the try, so a failed delete does not leave the id claimed and
                // blocked from later cleanup.
                lock (bundlesInDelete) {
                    bundlesInDelete.Remove(ad.Id);
                }
            }
		}

		/// <summary>
		/// Counts READY bundles in a synchronous read and raises AdAvailability with that count,
		/// including zero. In OneShot mode a count above zero switches AdFetch to None, which does
		/// not start a fetch. Exceptions thrown by handlers are caught and logged as warnings.
		/// </summary>
		public void FireAdAvailabilityChanges() {
			try
			{
				var count = 0;
				m_db.BulkRead(() =>
				{
					count = m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).Count();
					// if ad is  one shot - setout state after 
					if ( count > 0 && AdFetch == AdFetchMode.OneShot ) {
						AdFetch = AdFetchMode.None;
					}
					Log.Trace( string.Format("{0} firing {1} ads available", placement, count));
				});

				this.adAvailabilityHandlers?.InvocationList?.Invoke(this, new AdAvailaibilityEvent()
				{
					Count = count,
					Placement = this.placement
				});
			}
			catch (Exception e)
			{
				Log.Warn(string.Format("{0} error in AdAvailability handler", this.placement), e);
			}
		}

		/// <summary>
		/// Requests a new ad if storage and limits allow, running the body under pingBundleMutex
		/// through ExclusiveTaskExecutionGuard. When a sleep is given, the new request is postponed
		/// by that span.
		/// </summary>
		private void pingBundle(TimeSpan? sleep = null)
        {
			Task.Run(() =>
				utils.MiscUtils.ExclusiveTaskExecutionGuard<bool>(pingBundleMutex, async () =>
			    {
				    // This storage check runs on every ping, before the limits check. Low space
				    // pauses the whole network manager and reports availability; enough space
				    // resumes it.
				    if (!(await DoWeHaveEnoughSpaceToLoadAd()))
				    {
					    Log.Fatal(string.Format("There is not enough file system space on this device to request an ad for Placement {0}.", this.placement));

					    netManager.Pause();
					    FireAdAvailabilityChanges();
					    return true;
				    }
				    else
				    {
					    netManager.Resume();
				    }

				    try
				    {
					    bool needToSendMore = false;
					    await m_db.BulkReadAsync(() => {
						    var all_bundles_count = m_bundlesTable.Count();
						    var ready_bundles_count = m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).Count();
						    var loading_bundles_count = m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.LOAD).Count();
						    // A request is needed only when all four conditions hold. Example with
						    // limits 5 and 1: four stored bundles, none LOAD and none READY gives
						    // true; one LOAD bundle or one READY bundle gives false.
						    needToSendMore = (all_bundles_count < MaxBundlesPerPlacement) && (loading_bundles_count == 0) && (ready_bundles_count < MaxReadyBundles) && (AdFetch != AdFetchMode.None);
						    Log.Trace( string.Format("pingBundle() for Placement {0} have {1} total bundles, {2} ready bundles, {3} loading bundles. Get more ads? Answer = {4}", this.placement, all_bundles_count, ready_bundles_count, loading_bundles_count, needToSendMore));
					    });

					    if (needToSendMore)
					    {
						    // Only one ad request per placement is allowed at a time. When one is
						    // still active, SleepUntil takes that request's first scheduled time,
						    // so IsSleeping reflects the pending wait.
						    var noActiveRequest = (await netManager.FindActiveRequestsByCidsAsync(nsRequestAd)).Count == 0;
						    if (noActiveRequest)
						    {
							    var req = InstanceManager.Environment[ns].NetworkRequest;
							    req.Data.Merge(InstanceManager.Environment[ns].DeviceInfo.AsUrlPost());
							    req.Data.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());
							    req.Data.Merge(InstanceManager.Environment[ns].GDPRManager.AsUrlPost());
							    req.Data.Merge(MiscUtils.AddRequestPlacement(this.placement));
								req.Url = InstanceManager.Environment[ns].Config.EndpointAds;
							    req.Method = NetworkRequestMethod.POSTJSON;
							    req.RetryCount = InstanceManager.Environment[ns].RetryAttemptsImportant;
							    req.RetryPeriod = InstanceManager.Environment[ns].DelayForBackoff;
							    req.MaxBackoffPeriod = InstanceManager.Environment[ns].DelayForHardError;
							    req.ProgressiveBackoffEnabled = true;
							    req.Group = nsRequestAd;
							    req.ExpectedContentType = NetworkResultContentType.JSON;
							    // The postponed time goes into req.When and SleepUntil together,
							    // and subscribers are notified before the wait starts, so
							    // IsSleeping is true throughout the delay.
							    if (sleep != null)
							    {
								    SleepUntil = req.When = DateTime.Now + sleep.Value;
								    Log.Trace(string.Format("{0} postponing request ad to {1} seconds", this.placement, sleep.Value.TotalSeconds));
								    FireAdAvailabilityChanges();
								    await Task.Delay(sleep.Value);
							    }
							    // non-empty "Cid" property means " Schedule immediately "
							    req.Cid = "1";
							    await netManager.AddRequestAsync(req);
						    }
						    else
						    {
							    Log.Trace(string.Format("{0} there are active ad requests, waiting for completion", this.placement));
							    var schedule = await netManager.FindActiveRequestScheduleByGroup(nsRequestAd);
							    if (schedule.Count > 0)
							    {
								    SleepUntil = schedule[0];
							    }
						    }
					    }
				    }
				    catch (Exception ee)
				    {
					    Log.Error(string.Format("{0} pingBundle", this.placement), ee);
				    }

				    return true;
			    }));
		}

		/// <summary>
		/// Do we have space on disk to request an additional ad.  If we don't
		/// and the max # of bundles per placement is > 1 then we have a chance to
		/// delete some stale bundles to free some space
		/// </summary>
		/// <returns>True if we have storage space to request an ad</returns>
		async private Task<bool> DoWeHaveEnoughSpaceToLoadAd()
        {
			// Check if we even have enough space to request an additional ad
			bool haveEnoughStorageSpaceToRequestAd = await LowDiskSpaceController.HaveEnoughSpaceToRequestAd();
            // With the limit at 1, PingStaleBundlesAsync computes Count() - 1 + 1 = Count() rows
            // to remove, so every eligible bundle becomes a deletion candidate before space is
            // checked again.
            if (false == haveEnoughStorageSpaceToRequestAd)
            {
				// Change the # of bundle per placement to one so we don't hang on to bundles
				// unnecessarily when there is a low storage space situation.
                this.MaxBundlesPerPlacement = 1;

				// Try to delete stale bundles
                await PingStaleBundlesAsync();

				// See if we have enough storage space now
				haveEnoughStorageSpaceToRequestAd = await LowDiskSpaceController.HaveEnoughSpaceToRequestAd();
            }
            return haveEnoughStorageSpaceToRequestAd;
        }

		/// <summary>
		/// Schedules a file download for each part of each LOAD bundle that is not yet in
		/// PartsReady and has no active request for the same bundle id and part id. Cid carries the
		/// bundle id and Cid2 the part id, which NetManager_RequestComplete uses to find the bundle
		/// row and the slot to fill. With low storage it instead pauses networking, marks READY
		/// bundles BAD and reports availability.
		/// </summary>
		private void pingBundleParts() {
			Task.Run (async () => {
				try
				{
					// find bundle which has parts in LOAD state which do not have accompanied requests
					AdBundle ad = null;
					var loads = new List<AdBundle>();

					// Check if we have storage space available to request any bundle parts
					var haveEnoughStorageSpaceToRequestAdAssets = await LowDiskSpaceController.HaveEnoughSpaceToRequestAdAsset();
					if ( !haveEnoughStorageSpaceToRequestAdAssets )
					{
						Log.Fatal(string.Format("There is not enough file system space on this device to download assets for an ad for Placement {0}.", this.placement));

						netManager.Pause();

						await MarkBundlesAsBad();

						FireAdAvailabilityChanges();
					} else {
						
						netManager.Resume();
					
						await m_db.BulkReadAsync (() => {
							loads = m_bundlesTable.IndexQueryByKey<AdBundleState> ("State", AdBundleState.LOAD).ToList ();
						});

						Log.Trace (string.Format ("{0} how many ads need parts? Answer = {1}", this.placement, loads.Count));

						foreach (var bb in loads) {
							ad = bb;
							foreach (var partid in ad.PartsUrls.Keys) {
								if (ad.PartsReady.ContainsKey (partid)) {
									continue;
								}
								var ongoingRequests = await netManager.FindActiveRequestsByCidsAsync (nsAdPart, ad.Id, partid);
								if (ongoingRequests.Count == 0) {
									Log.Trace (string.Format ("{0} scheduling download of {1} ({2}) for AdBundle {3}", this.placement, partid, ad.PartsUrls [partid], ad.Id));
									var req = InstanceManager.Environment [ns].NetworkRequest;
									req.Url = ad.PartsUrls [partid];
									req.AsFile = true;
									req.Group = nsAdPart;
									req.Cid = ad.Id;
									req.Cid2 = partid;
									req.LocalCacheFileFolderName = ad.LocalCacheFolderName;
									req.RetryCount = InstanceManager.Environment [ns].RetryAttemptsNormal;
									req.RetryPeriod = InstanceManager.Environment [ns].DelayForSoftError;
									await netManager.AddRequestAsync (req);
								}
							}
						}
					}
				}
				catch (Exception ee)
				{
					Log.Error(string.Format("{0} pingBundleParts", this.placement), ee);
				}
			});
		}

        /// <summary>
        /// Mark all ready bundles as bad because we don't have enough memory
        /// to store ad bundles
        /// </summary>
        /// <returns>An async task</returns>
        async Task MarkBundlesAsBad()
        {
			// Collects the READY bundles and passes each one to NotifyAdIsBad. That method writes
			// BAD, releases the bundle from contributedBundles and retriggers the expiry, cleanup
			// and request pings.
			await m_db.BulkReadAsync(async () =>
			{
				try
				{
					var bundles = m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).ToList();
					if (bundles != null)
					{
						foreach (var bundle in bundles)
						{
							await NotifyAdIsBad(bundle.Id);
						}
					}
				}
				catch (Exception ee)
				{
					Log.Error(ee.ToString());
				}
			});
		}


        /// <summary>
        /// Keeps one loopback request in the nsBundleExpire group as the next expiry check; its
        /// completion in NetManager_RequestComplete deletes expired bundles. If no check is
        /// pending, one is scheduled at newExpire, or, when none is given, at the BestBefore of the
        /// first indexed bundle not held by a player, or at DateTime.MaxValue when there is none.
        /// </summary>
        private void PingBundleExpiration(DateTime? newExpire = null) {
			Task.Run (async () => {
				await m_ready.Task;
				if ( ! await m_ready.Task ) {
					return;
				}
				try {
					var scheduledChecks = await netManager.FindActiveRequestsByCidsAsync(nsBundleExpire);
					if ( scheduledChecks.Count == 0 ) {
						// if there are no scheduled events - find next and schedule it
						if ( newExpire == null) {
							List<String> variants = null;
							await m_db.BulkReadAsync(() => {
								// Ids come back in the BestBefore index's order, and the loop
								// below takes the first one not held by a player as the next
								// expiry.
								variants = m_bundlesTable.IndexQuery<DateTime>("BestBefore").LessThan(DateTime.MaxValue,false).ToIdList<string>(); 
							});

							// find closest one if it is not in delete list
							lock ( contributedBundles ) {
								foreach (var variant in variants) {
									if ( !contributedBundles.Contains(variant)) {
										var ad = m_bundlesTable.LoadByKey<string> (variant);
										if (ad != null) {
											newExpire = ad.BestBefore;
											break;
										}
									}
								}
							}
							
							if ( newExpire == null ) {
								// we didn't find
								newExpire = DateTime.MaxValue;
							}
							Log.Trace(string.Format("{0} schedule expiration check at {1}", this.placement, newExpire));
						}
						// and schedule the request
						await netManager.AddRequestAsync(new NetworkRequest{
							Url= "loopback",
							Group = nsBundleExpire,
							When = newExpire.Value
						}) ;
					}
					else if ( newExpire != null) {
						// there is one request scheduled
						// check if new event falls before scheduled one
						var req = await netManager.GetRequestAsync(scheduledChecks[0]);
						// A pending check can only move earlier. For example, with a check due in
						// 60 minutes, a newExpire 30 minutes away reschedules it, while one 90
						// minutes away leaves it unchanged.
						if ( req.When > newExpire) {
							Log.Trace(string.Format("{0} re-schedule expiration check at {1}", this.placement, newExpire));
							// reschedule it
							await netManager.RescheduleRequestAsync(scheduledChecks[0], newExpire.Value);
						}
					}
				}
				catch ( Exception ee ) {
					Log.Error (string.Format ("{0} PingBundleExpiration", this.placement), ee);
				}
			});
		}

		/// <summary>
		/// Marks the bundle BAD after a part download fails. Only the first change to BAD triggers
		/// cleanup and a new request, so several failed parts of one bundle lead to a single
		/// follow-up. An id with no row is ignored.
		/// </summary>
		void GotBadAdPart(string bundleId) {
			Task.Run (async () => {
				bool isFirstTimeMarkBundleBad = false;
                try {
					await m_db.BulkWriteAsync(() => {
						var bundle = m_bundlesTable.LoadByKey<string>(bundleId);
						if ( bundle != null && bundle.Status != AdBundleState.BAD ) {
							bundle.Status = AdBundleState.BAD;
							m_bundlesTable.Save(bundle);
							isFirstTimeMarkBundleBad = true;
						}
					});
				} catch( Exception ee ) {
					Log.Fatal(string.Format("{0} can't mark bundle bad", this.placement), ee);
				}
				if ( isFirstTimeMarkBundleBad ) {
					pingStaleBundles();
					pingBundle();
				}
			});
        }

        /// <summary>
        /// Removes the bad parts from the ready, date and MD5 maps and puts the bundle back to
        /// LOAD, so pingBundleParts sees those parts as missing and downloads them again. It writes
        /// synchronously so the row is already LOAD when GetBundleToPlayAsync queries for its next
        /// READY bundle.
        /// </summary>
        private void GotCorruptedBundle(String bundleId, List<String> badParts)
        {
            try
            {
				m_db.BulkWrite(() => {
					var bundle = m_bundlesTable.LoadByKey<string>(bundleId);
					bundle.Status = AdBundleState.LOAD;
					foreach (String partid in badParts)
					{
						bundle.PartsReady.Remove(partid);
						bundle.PartsDate.Remove(partid);
						bundle.PartsMD5.Remove(partid);
					}
					m_bundlesTable.Save(bundle);
				});
            }
            catch (Exception ee)
            {
                Log.Fatal(string.Format("{0} can't mark corrupted bundle", this.placement), ee);
            }

			// The bundle has left READY, so subscribers are told the lower count.
			FireAdAvailabilityChanges ();
            // try to  redownload parts 
            pingBundleParts();
        }


        /// <summary>
        /// Routes each completed request by group. Expiry-check completions delete expired bundles,
        /// ad-request completions turn the server reply into a stored bundle, and part downloads
        /// record the file and may promote the bundle to READY. The work runs on a thread-pool
        /// task, so the event raiser is not held.
        /// </summary>
        private void NetManager_RequestComplete(object sender, NetworkResult e)
        {
            Task.Run(async () =>
            {
                if (e.Group == nsBundleExpire)
                {
                    // we need to delete all bundles that is passed expiration
                    try
                    {
                        List<AdBundle> dust = null;
                        await m_db.BulkReadAsync(() => {
                            // Deletes every bundle whose BestBefore is before now, except those
                            // held by a player, which CleanBundles skips. Only when something was
                            // found is the next check scheduled and a new request considered.
                            dust = m_bundlesTable.IndexQuery<DateTime>("BestBefore").LessThan(DateTime.Now, false).ToList();
                        });
                        if (dust.Count > 0)
                        {
                            await CleanBundles(dust);
                            FireAdAvailabilityChanges();
							// if user was in the middle of load - it can expire - we 
							// need to recalculate expiration
							PingBundleExpiration();
							pingBundle();
                        }
                    }
                    catch (Exception ee)
                    {
                        Log.Error(string.Format("{0} RequestComplete {1}", this.placement, e.Group), ee);
                    }
                }
                if (e.Group == nsRequestAd)
                {
                    try
                    {
                        // A failed request waits DelayForHardError before the next attempt. A
                        // positive sleep error parsed from a successful reply delays the next
                        // request by that many seconds instead.
                        if (e.Result != NetworkResultStatus.DONE)
                        {
                            Log.Warn(string.Format("{0} got error for requestAd - {1}", this.placement, e.Data));
                            // retry later
                            pingBundle(InstanceManager.Environment[ns].DelayForHardError);
                        }
                        else
                        {
                            Log.Trace(string.Format("{0} got requestAd reply", this.placement));

							var sleepError = MiscUtils.GetSleepError (e.Data);
                            if ( sleepError > 0 ) {
								pingBundle(TimeSpan.FromSeconds( sleepError)	); 
                            }
                            else
                            {
                                // parse ad reply
                                var requestlist = MiscUtils.GetAds(e.Data);
                                JsonObject request = null;

                                if (requestlist != null)
                                {
                                    // Only the first entry of the parsed ads list is used.
                                    request = requestlist.First().Value;

                                    String sleepCode;
                                    if (MiscUtils.TryGetNamedValue<String>(request, "sleepCode", out sleepCode) && sleepCode.Equals("pubNotFound"))
									{
										Log.Error(string.Format("{0} received 'publisher app id not found' error from server, please fix and try again", placement));
									}
                                    
                                    IJsonValue sleepValue;
                                    if (request.TryGetValue("sleep", out sleepValue))
                                    {
                                        // this is not error - but server instructed to take a rest
                                        Log.Trace(string.Format("{0} no ads from server, sleeping", placement));
                                        var sleepSeconds = TimeSpan.FromSeconds(sleepValue.GetNumber());
                                        // The server's sleep is clamped to the range 0 to 24
                                        // hours; for example, 90000 seconds (25 hours) becomes
                                        // 86400 seconds.
                                        if ( sleepSeconds.TotalSeconds < 0)
                                        {
                                            Log.Warn(string.Format("{0} sleep is lower than 0. Replaced to 0s", placement));
                                            sleepSeconds = TimeSpan.FromSeconds(0);
                                        }
                                        else if (sleepSeconds.TotalHours > 24)
                                        {
                                            Log.Warn(string.Format("{0} sleep is greater than 24h. Replaced to 24h", placement));
                                            sleepSeconds = TimeSpan.FromHours(24);
                                        }
                                        pingBundle(sleepSeconds);
                                    }
                                    else
                                    {
                                        // A bundle already past BestBefore on arrival is dropped,
                                        // and a new request is scheduled after DelayForSoftError.
                                        var ad = AdBundleLoader.CreateAdBundle(request, "zenteza_local");
                                        if ( ad.BestBefore <= DateTime.Now) {
                                            Log.Warn(string.Format("{0} received expired ad. Ignore it", placement));
                                            // server time diverted from client time
                                            ad = null;
											pingBundle(InstanceManager.Environment [ns].DelayForSoftError);
											return;
										}

										ad.RequestAd = request.Stringify();

										AdBundle cachedBundle = null;
										// Looks for a stored bundle with the same Campaign. One at
										// READY or below throws InvalidOperationException, which
										// the catch below turns into a plain pingBundle. A BAD one
										// is deleted so the new bundle downloads fresh. Any other
										// state is reused: it takes the new template settings and
										// request text and becomes READY without downloading parts
										// again.
										foreach (var bundle in m_bundlesTable.IndexQuery<AdBundleState>("State").GreaterThan(AdBundleState.NEW, true).ToList())
										{
											if (bundle.Campaign == ad.Campaign)
											{
												Log.Warn(string.Format("{0} there is cached bundle with same Campaign", this.placement));
												cachedBundle = bundle;
												break;
											}
										}

										if (cachedBundle != null)
										{
											if (cachedBundle.Status <= AdBundleState.READY)
											{
												throw new InvalidOperationException("Same Campaign shouldn't be downloaded twice");
											}
											if (cachedBundle.Status == AdBundleState.BAD)
											{
												Log.Warn(string.Format("{0} the cached same campaign bundle is Bad, we need clean its data", this.placement));
												await CleanBundles(new List<AdBundle> { cachedBundle });
											}
											else
											{
												foreach (var setting in ad.TemplateSettingMap)
												{
													cachedBundle.TemplateSettingMap[setting.Key] = setting.Value;
												}
												cachedBundle.RequestAd = ad.RequestAd;
												ad = cachedBundle;
												ad.ReceivedAt = DateTime.Now;
												ad.Status = AdBundleState.READY;
											}
										}
										else
										{
											// A new bundle whose id is already stored gets a fresh
											// GUID, so Save does not overwrite the existing row.
											await m_db.BulkReadAsync(() =>
											{
												if (m_bundlesTable.LoadByKey<string>(ad.Id) != null)
												{
													ad.Id = Guid.NewGuid().ToString();
													Log.Warn(string.Format("{0} receved already cached bundle. Id will be replaced to {1}", this.placement, ad.Id));
												}
											});
										}

										// got ad
										// prepare state to save it
										await m_db.BulkWriteAsync(() =>
										{
											Log.Warn(string.Format("{0} persist new Bundle with Bundle ID = {1}", this.placement, ad.Id));
											m_bundlesTable.Save(ad);
										});

										// A bundle in LOAD starts part downloads. Any other
										// status, such as a reused bundle set to READY, goes
										// straight to another request check.
										if (ad.Status == AdBundleState.LOAD)
										{
											pingBundleParts();
										}
										else
										{
											pingBundle();
										}

                                        // Passing BestBefore lets an earlier expiry pull the
                                        // pending expiry check forward.
                                        PingBundleExpiration(ad.BestBefore);
                                        FireAdAvailabilityChanges();
                                    }
                                }
                            }
                        }
                    }
                    catch (InvalidOperationException ie)
                    {
                        Log.Warn(string.Format("{0} requested Ad have already in the process of downloading or waiting for view {1}", this.placement, e.Group), ie);
                        pingBundle();
                    }
                    catch (Exception ee)
                    {
						// Server sent us something we didn't expect
                        Log.Error(string.Format("{0} RequestComplete {1}", this.placement, e.Group), ee);
                        pingBundle(InstanceManager.Environment[ns].DelayForHardError);
                    }
                }
                if (e.Group == nsAdPart)
                {
                    try
                    {
                        // A failed part download marks the whole bundle BAD, found by the bundle
                        // id carried in Cid.
                        if (e.Result != NetworkResultStatus.DONE)
                        {
                            Log.Trace(string.Format("{0} got bad ad part {1}", this.placement, e.Cid2));
                            GotBadAdPart(e.Cid);
                        }
                        else
                        {
							// The file's modified time and MD5 are stored so IsBundlePartsGood can
							// later tell whether the file has changed since download.
							var adpart = e;
							Log.Trace(string.Format("{0} got ad part {1}", this.placement, adpart.Cid2));
							// file name uri
							var file = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(new Uri( adpart.Data )) ;
							// file properties
							var props = await file.GetBasicPropertiesAsync();

							// actual md5
							var md5 = await DraleRel.utils.MiscUtils.GetFileMD5Async(file);

							// save to table 
							AdBundle ad = null;
							await m_db.BulkWriteAsync(() => {
								ad = m_bundlesTable.LoadByKey<string>(adpart.Cid);
								if (ad != null)
								{
									ad.PartsDate[adpart.Cid2] = props.DateModified;
									ad.PartsMD5[adpart.Cid2] = md5;
									ad.PartsReady[adpart.Cid2] = adpart.Data;
									// Template settings map the part id to a relative path built
									// from ns, the bundle's cache folder and the downloaded file
									// name.
									ad.TemplateSettingMap [adpart.Cid2] = "/relativePath/" + this.ns + "/" + ad.LocalCacheFolderName + "/" + file.Name; 
									// The bundle becomes READY once every URL has a ready part.
									// For example, with 3 PartsUrls, the third stored part makes
									// both counts 3. ReadyIn records the time elapsed since
									// ReceivedAt.
									if (ad.PartsUrls.Count == ad.PartsReady.Count)
									{
										ad.ReadyIn = DateTime.Now - ad.ReceivedAt;
										ad.Status = AdBundleState.READY;
									}
									m_bundlesTable.Save(ad);
								}
							});

							// fire notifications
							if ( ad != null ) {
								// RetainFileAsync is called only when the bundle row exists.
								// Availability fires only when the last part completes the bundle,
								// and stale cleanup then runs against the new total.
								await ((NetworkManager)sender).RetainFileAsync(adpart.Id);
								if ( ad.PartsReady.Count == ad.PartsUrls.Count ) {
									FireAdAvailabilityChanges ();
								}
								pingStaleBundles();
							}
                        }
                    }
                    catch (Exception ee)
                    {
                        Log.Error(string.Format("{0} RequestComplete {1}", this.placement, e.Group), ee);
                    }
                }
            });
        }

		#endregion
        #region Internal private members
        private string ns;
		/// <summary>
		/// Request group names built in the constructor; request completions are routed by
		/// comparing against them, and pending requests are looked up and cancelled by them.
		/// </summary>
		private string nsAdPart;
		private string nsRequestAd;
		private string nsBundleExpire;
		/// <summary>
		/// Serializes pingBundle bodies so the count checks and the request they lead to are not
		/// interleaved between concurrent pings.
		/// </summary>
		private SemaphoreSlim pingBundleMutex;
		private string placement;
		#endregion
    }
}
