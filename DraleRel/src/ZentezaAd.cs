/*
 * Runs one ad-library instance for a namespace: it fetches and applies the remote /config, keeps a
 * playable flag per placement, plays ads full screen or inside a publisher container, and reports
 * each finished play. The constructor starts initialization on the thread pool. That path checks
 * disk space, requests or reuses a config, waits for ApplyConfig, sends reports left from earlier
 * runs and then completes m_ready, which plays, availability updates and suspend all wait on.
 * Network results come back through NetManager_RequestComplete, which applies each config,
 * schedules the next one and carries the last applied response on the queued request. A play
 * builds an AdSession and links it to the ad id in SessionToAd; OnStateChanged closes that
 * session, sets the next play time and queues its report when the ad ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.Email.DataProvider;
using Windows.ApplicationModel.Resources.Core;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Foundation.Diagnostics;
using Windows.Foundation.Metadata;
using Windows.Graphics.Display;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Certificates;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation.Provider;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;
using DraleRel.shared;
using DraleRel.shared.Controllers;
using DraleRel.shared.Models;
using DraleRel.shared.Models.Compliance;
using DraleRel.shared.server;
using DraleRel.utils;
using DraleRel.shared.Views;
using DraleRel.adplay;

namespace DraleRel
{
	public sealed partial class ZentezaAd : IZentezaAdClass
	{
		/// <summary>
		/// Network queue taken from this instance's environment at construction; requests are added
		/// to it, and its RequestComplete event drives config handling.
		/// </summary>
		NetworkManager netManager;

		/// <summary>
		/// Key of this instance in InstanceManager.Environment and the prefix of every request
		/// group name below.
		/// </summary>
		string m_ns;
		/// <summary>
		/// When true, CloseFlexViewAd also closes ads whose template is not FlexView.
		/// </summary>
		internal static bool s_allowCloseOfAllAdTypes = false;

		// Diagnostics
		//
		IDiagnosticLog Log;

		// Namespaces for db session
		//
		string nsNewRequest;
		string nsConfig;
		string nsTPAT;
		string nsRequestStreamingAd;
		string nsReportAd;
		string nsSessionStart;
		string nsSessionEnd;

		// Internal class for managing plays for sending reports
		//
		class adSessionInfo
		{
			/// <summary>
			/// Id of the stored AdSession row that this played ad writes to.
			/// </summary>
			public string Id { get; set; }
			/// <summary>
			/// Completed by showAd once the session row has been saved, so OnStateChanged does not
			/// load the row before it exists.
			/// </summary>
			public TaskCompletionSource<bool> ready { get; set; }
		}

        // Map of the current Session Id
        //
        ConcurrentDictionary<string, adSessionInfo> SessionToAd;

		// Db Sessions
		//
		DbInstance db;
		/// <summary>
		/// Table of AdSession rows: a row is saved when an ad starts, updated when it ends, and
		/// deleted once its report has been queued.
		/// </summary>
		DbTable<AdSession> sessions;

		/// <summary>
		/// Set on suspend and cleared on resume; a suspend task that finds it cleared skips pausing
		/// the network.
		/// </summary>
		bool Suspending = false;

		/// <summary>
		/// Guards adding and removing Diagnostic handlers.
		/// </summary>
		object objectLock = new object();

		/// <summary>
		/// Suffixes that GetCustomNameSpaceForDb appends to m_ns to form the request group names,
		/// which let NetManager_RequestComplete tell results apart.
		/// </summary>
		internal const string k_newNamespacePostFix = "_sdk_new";
		internal const string k_configNamespacePostFix = "_sdk_config";
		internal const string k_tpatNamespacePostFix = "_sdk_tpat";
		internal const string k_requestStreamingNamespacePostFix = "_sdk_request_streaming_ad";
		internal const string k_reportAdNamespacePostFix = "_sdk_report_ad";
		internal const string k_sessionStartPostFix = "_sdk_session_start";
		internal const string k_sessionEndPostFix = "_sdk_session_end";

		/// <summary>
		/// Completed once with the outcome of startup: true after the config is applied and pending
		/// reports are sent, false on low disk space or a failed config. Plays, availability
		/// updates and suspend all await it.
		/// </summary>
		TaskCompletionSource<bool> m_ready = null;
		/// <summary>
		/// Created by startup before the first config request, then completed and cleared in
		/// ApplyConfig's finally block, so startup resumes even when applying fails.
		/// </summary>
		TaskCompletionSource<bool> m_configReady = null;

		/// <summary>
		/// Earliest time a new ad may be reported as playable; set from the ad's delay value when
		/// an ad ends.
		/// </summary>
		DateTime nextPlayTime = DateTime.MinValue;

		EventRegistrationTokenTable<EventHandler<object>> _changed;

		/// <summary>
		/// Set by the first ApplyConfig not run with noInit, and reset to false on a 400 config
		/// reply when there is no cached response; ApplyConfig and IsInitialized use it under
		/// initializedLock.
		/// </summary>
		internal bool isInitialized = false;

		object playLock = new object();
		object initializedLock = new object();
		/// <summary>
		/// Lets only one ScheduleConfigUpdateAsync at a time cancel and re-queue the config
		/// request.
		/// </summary>
		SemaphoreSlim configScheduleLock = new SemaphoreSlim(1);

		// Class to notify
		//
		ConcurrentDictionary<string, AdDisplayMode> m_isPlaying;

		// Class for playing
		//
		ConcurrentDictionary<string, DraleRel.adplay.AdViewContainer> m_adPlayers;

		/// <summary>
		/// Per-placement playable flags; a null entry means no answer yet and reads as false. Each
		/// write raises OnAdPlayableChanged through OnAdPlayableChangedController on the thread
		/// pool.
		/// </summary>
		internal class PlayableAd
		{
			ConcurrentDictionary<string, bool?> m_adPlayable;
			ZentezaAd parent;
			object objectLock = new object();

			/// <summary>
			/// Seeds every placement with null, so nothing reads as playable until an availability
			/// answer arrives.
			/// </summary>
			public PlayableAd(ZentezaAd parent, string[] placements)
			{
				this.parent = parent;
				m_adPlayable = new ConcurrentDictionary<string, bool?>();
				foreach(var p in placements)
				{
					m_adPlayable.TryAdd(p, null);
				}
			}

			public int Count { get { lock(objectLock) { return m_adPlayable.Count; } } }

			public bool this[string placement]
			{
				get
				{
					bool result = false;

					if(placement != null)
					{
						lock(objectLock)
						{
							// A placement missing from the map reads as false, and so does a null
							// entry through GetValueOrDefault.
							if(m_adPlayable.ContainsKey(placement) && Count > 0)
							{
                                result = m_adPlayable[placement].GetValueOrDefault();
							}
						}
					}

					return result;
				}
				set
				{
					try
					{
						// With no placements in the map, writes are dropped and no event is
						// raised; otherwise the indexer also adds a placement that was not there
						// yet.
						if(Count > 0)
						{
							lock(objectLock)
							{
								m_adPlayable[placement] = value;
							}

							// The event is raised off the caller's thread so a slow handler cannot
							// hold up the availability or play path. It reads the stored value
							// again, so a later write may be what gets reported.
							Task.Run(() =>
							{
								try
								{
									parent.Log.Info(string.Format("Raising event OnAdPlayableChanged (adPlayable: {0}, placement: {1})", m_adPlayable[placement], placement));
                                    OnAdPlayableChangedController.NotifyAdLoadStateChanged(parent, parent.OnAdPlayableChanged, placement, m_adPlayable[placement].GetValueOrDefault());
								}
								catch(Exception ex)
								{
									parent.Log.Error("OnAdPlayableChanged", ex);
								}
							});
						}
					}
					catch(Exception ex)
					{
						parent.Log.Error("OnPlayableChange Set", ex);
					}
				}
			}
		}

		/// <summary>
		/// Replaced by a new PlayableAd on every applied config; null until the first one.
		/// </summary>
		PlayableAd m_adPlayable = null;
		/// <summary>
		/// Response carried on the config request queued from the last run;
		/// NetManager_RequestComplete applies it once if the fresh request fails, then clears it.
		/// </summary>
		private string m_lastConfigResponse = null;

		/// <summary>
		/// Group names are built before the RequestComplete subscription because its handler
		/// compares results against them. m_ready exists before initialization starts on the thread
		/// pool, because initialization completes it.
		/// </summary>
		internal ZentezaAd(string ns)
		{
			m_ns = ns;
			Log = InstanceManager.Environment[m_ns].GetLogger<ZentezaAd>();
			netManager = InstanceManager.Environment[m_ns].NetworkManager;

			nsNewRequest = GetCustomNameSpaceForDb(m_ns, k_newNamespacePostFix);
			nsConfig = GetCustomNameSpaceForDb(m_ns, k_configNamespacePostFix);
			nsTPAT = GetCustomNameSpaceForDb(m_ns, k_tpatNamespacePostFix);
			nsRequestStreamingAd = GetCustomNameSpaceForDb(m_ns, k_requestStreamingNamespacePostFix);
			nsReportAd = GetCustomNameSpaceForDb(m_ns, k_reportAdNamespacePostFix);
			nsSessionStart = GetCustomNameSpaceForDb(m_ns, k_sessionStartPostFix);
			nsSessionEnd = GetCustomNameSpaceForDb(m_ns, k_sessionEndPostFix);

			SessionToAd = new ConcurrentDictionary<string, adSessionInfo>();
			m_isPlaying = new ConcurrentDictionary<string, AdDisplayMode>();
			m_adPlayers = new ConcurrentDictionary<string, DraleRel.adplay.AdViewContainer>();
			m_ready = new TaskCompletionSource<bool>();

			netManager.RequestComplete += NetManager_RequestComplete;
			InstanceManager.Environment[m_ns].Suspending += DraleRel_Suspending;
			InstanceManager.Environment[m_ns].Resuming += DraleRel_Resuming;
			Application.Current.UnhandledException += Global_UnhandledException;
			TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

			Task.Run(() => StartInitializationAsync());
		}

		/// <summary>
		/// A placement counts as playing while its display mode is anything but None; a placement
		/// never played has no entry and is not playing.
		/// </summary>
		internal bool IsPlaying(string placement)
		{
			return placement != null &&
				   m_isPlaying.ContainsKey(placement) &&
				   !(m_isPlaying[placement] == AdDisplayMode.None);
		}

		/// <summary>
		/// Reads under initializedLock, the lock ApplyConfig holds when it sets isInitialized.
		/// m_ready.Task.Result is only read after IsCompleted is true, so it does not block.
		/// </summary>
		internal bool IsInitialized()
		{
			lock(initializedLock)
			{
				return (isInitialized &&
						m_ready.Task.IsCompleted &&
						m_ready.Task.Result);
			}
		}

		/// <summary>
		/// Handlers are kept on the environment's Diagnostic source, not on this object.
		/// </summary>
		public event EventHandler<DiagnosticLogEvent> Diagnostic
		{
			add
			{
				lock(objectLock)
				{
					InstanceManager.Environment[m_ns].Diagnostic.AddEventHandler(value);
				}
			}
			remove
			{
				lock(objectLock)
				{
					InstanceManager.Environment[m_ns].Diagnostic.RemoveEventHandler(value);
				}
			}
		}

		#region Event Handlers

		public event EventHandler<AdPlayableEventArgs> OnAdPlayableChanged;

		public event EventHandler<AdEventArgs> OnAdStart;

		public event EventHandler<AdEndEventArgs> OnAdEnd;

		public event EventHandler<ConfigEventArgs> OnInitCompleted;

		#endregion // Event Handlers

		/// <summary>
		/// Checks run in order: init flag set, placement known to the config, placement not
		/// sleeping, flags present. Only after all four does the stored flag decide.
		/// </summary>
		public bool IsAdPlayable(string placement)
		{
			if(!isInitialized)
			{
				return false;
			}

            var adManager = InstanceManager.Environment[m_ns].AdManagers;

			if(!adManager.ContainsKey(placement))
			{
				Log.Warn(string.Format("IsAdPlayable is false for {0} because it is isn't a valid placment", placement));
				return false;
			}

			if(adManager[placement].IsSleeping())
			{
				Log.Warn(string.Format("IsAdPlayable is false for {0} because it is sleeping", placement));
				return false;
			}

			if(m_adPlayable == null)
			{
				Log.Warn(string.Format("m_adPlayable is null because we haven't got /config yet; can't tell if Ad {0} is playable.", placement));
				return false;
			}

			return m_adPlayable[placement];
		}

		/// <summary>
		/// Clears the sleep state of one placement's manager; an unknown placement is only logged.
		/// </summary>
		internal void ResetAdSleep(string placement)
		{
			var adManager = InstanceManager.Environment[m_ns].AdManagers;

			if(!adManager.ContainsKey(placement))
			{
				Log.Warn(string.Format("There is no AdManager with placement {0}", placement));
				return;
			}

			adManager[placement].ResetSleep();
		}

		public void LoadAd(string placement)
		{
			if(!IsInitialized())
			{
				Log.Warn("LoadAd: Either Initialization has not completed or Initialized has failed.");
				return;
			}

            var adManager = InstanceManager.Environment[m_ns].AdManagers;

			if(adManager == null)
			{
				Log.Warn("LoadAd: There is no AdManager.  Initialization probably failed.");
				return;
			}

            // The controller's remembered status for the placement is cleared before any of the
            // notifications below. Unknown or sleeping placements then report false, and an
            // already cached ad reports true.
            OnAdPlayableChangedController.ForgetLastStatus(placement);

            if(!adManager.ContainsKey(placement))
            {
 		        try
                {
                    OnAdPlayableChangedController.NotifyAdLoadStateChanged(this, OnAdPlayableChanged, placement, false);
                }
                catch(Exception ex)
                {
                    Log.Error(ex.ToString());
                }
                Log.Warn(string.Format("LoadAd: There is no AdManager with placement {0}", placement));
				return;
			}

			if(adManager[placement].IsSleeping())
			{
				Log.Warn(string.Format("LoadAd: Can't load placement {0} because it is sleeping", placement));

				try
				{
					OnAdPlayableChangedController.NotifyAdLoadStateChanged(this, OnAdPlayableChanged, placement, false);
				}
				catch(Exception ex)
				{
					Log.Error(ex.ToString());
				}

				return;
			}

			if(IsAdPlayable(placement))
			{
				try
				{
					OnAdPlayableChangedController.NotifyAdLoadStateChanged(this, OnAdPlayableChanged, placement, true);
				}
				catch(Exception ex)
				{
					Log.Error(ex.ToString());
				}

				Log.Info(string.Format("LoadAd: Placement {0} is already cached", placement));
				return;
			}

			// Example: a placement whose AdFetch is None or OneShot is set to OneShot and the
			// method returns. Only an Infinite (auto-cached) placement gets an immediate
			// TryToFetchAd call.
			if(adManager[placement].AdFetch != AdManager.AdFetchMode.Infinite)
			{
				adManager[placement].AdFetch = AdManager.AdFetchMode.OneShot;
				return;
			}

			adManager[placement].TryToFetchAd();
		}

		/// <summary>
		/// Returns a copy, so callers cannot change the environment's array; any error yields an
		/// empty list.
		/// </summary>
		public IEnumerable<string> GetPlacements()
		{
			try
			{
				return new List<string>(InstanceManager.Environment[m_ns].Placements);
			}
			catch(Exception ex)
			{
				Log.Error(string.Format("Couldn't GetPlacements() {0}", ex.ToString()));
				return new List<string>();
			}
		}

		/// <summary>
		/// The output is one JSON object with the key networkManager plus one
		/// adManager_&lt;placement&gt; key per configured placement, for example adManager_P1 for
		/// placement P1.
		/// </summary>
		public string DumpContent()
		{
			JsonObject jo = new JsonObject();
			JsonObject networkManager = netManager.DumpContent();

			JsonObject adManagers = null;

			jo.Add("networkManager", networkManager);

            string[] placements = InstanceManager.Environment[m_ns].Placements;

            var adManager = InstanceManager.Environment[m_ns].AdManagers;

            if(placements != null)
            {
                foreach(string placementId in placements)
                {
                    adManagers = adManager[placementId].DumpContent();
                    jo.Add("adManager_" + placementId, adManagers);
                }
            }

            return jo.Stringify();
        }

		/// <summary>
		/// Example: ns app1 with suffix _sdk_config gives app1_sdk_config.
		/// </summary>
		internal static string GetCustomNameSpaceForDb(string ns, string namespacePostFix)
		{
            return string.Format("{0}{1}", ns, namespacePostFix);
		}

		async Task FinishSDKInitializingOnNewThread()
		{
			Log.Info(string.Format("Library: {0}", (this.GetType()).GetTypeInfo().Assembly.FullName));
			Log.Info(InstanceManager.Environment[m_ns].DeviceId.AsString());

			// On low disk space the network queue is paused, startup is marked failed and
			// OnInitCompleted gets the reason; no config is requested.
			bool haveEnoughSpaceToInitialize = await LowDiskSpaceController.HaveEnoughSpaceToInitialize();

			if(!haveEnoughSpaceToInitialize)
			{
				Log.Fatal(String.Format("There is not enough file system space on this device to initialize DraleRel."));

				netManager.Pause();

				m_ready.TrySetResult(false);

                OnInitCompleted?.Invoke(this, new ConfigEventArgs("There is not enough file system space on this device to initialize DraleRel."));
				return;
			}

			db = await InstanceManager.Environment[m_ns].GetDbSafeAsync();

			try
			{
				sessions = InstanceManager.Environment[m_ns].GetTableSafe<AdSession>(string.Empty);

				// Must exist before the config request is made, because ApplyConfig completes it
				// when the response is applied.
				m_configReady = new TaskCompletionSource<bool>();

				await GetNewConfigOrApplyOldConfig();

				// Waits for ApplyConfig to finish, whether the config came from the network or
				// from the cached response.
				await m_configReady.Task;

				// Rows still stored here were never reported, for example a session whose ad never
				// reported its end. Each is reported now, and SendAdReport deletes its row.
				List<AdSession> report_sessions = await sessions.LoadAllAsync();

				foreach(var s in report_sessions)
				{
					await SendAdReport(s);
				}

                InstanceManager.Environment[m_ns].GDPRManager.CheckWatchForTimeout();

				// TrySetResult keeps whatever result ApplyConfig or a failure handler already set.
				m_ready.TrySetResult(true);
			}
			catch(Exception ex)
			{
				m_ready.TrySetResult(false);

				Log.Fatal("AdManager startup", ex);
			}

			return;
		}

		/// <summary>
		/// The config request still queued from the last run carries the last applied response in
		/// Cid2. That text is stored as m_lastConfigResponse and the request is re-queued to run
		/// now; the stored text is applied only if the fresh request fails.
		/// </summary>
		async Task GetNewConfigOrApplyOldConfig()
		{
			try
			{
				var prevs = await netManager.FindActiveRequestsByCidsAsync(nsConfig);

                // Clearing the list makes unit-test runs always request a new config.
                if(NetworkManager.s_dontPingDuringUnitTests)
                {
                    prevs.Clear();
                }

				if(prevs.Count == 0)
				{
					// No old config, apply new
					//
					Log.Trace("Have no previous config, requesting new");

					InstanceManager.Environment[m_ns].NetworkManager.Resume();

					// Queues a /config request with no delay and no previous response attached.
					RequestConfig(TimeSpan.FromSeconds(0));
				}
				else
				{
					var request = await netManager.GetRequestAsync(prevs[0]);
					try
					{
						// Apply already received config
						//
						Log.Trace("Using previous config, next update is on {0}", request.When);

						// A blank Cid2 is treated as no cached response.
						if(String.IsNullOrWhiteSpace(request.Cid2)) request.Cid2 = null;

						m_lastConfigResponse = request.Cid2;

						InstanceManager.Environment[m_ns].NetworkManager.Resume();

						// Shedule update
						//
						await ScheduleConfigUpdateAsync(request.Cid2, true);
					}
					catch(Exception ex)
					{
						Log.Trace(string.Format("Error applying previous config, reschedulling config to now. {0}", ex.ToString()));
						try
						{
							// Error processing previous config, reschedule config update
							//

							InstanceManager.Environment[m_ns].NetworkManager.Resume();

							// Fallback when handling the old request throws: the same queued
							// request is moved to run now.
							await netManager.RescheduleRequestAsync(prevs[0], DateTime.Now);
						}
						catch(Exception ex2)
						{
							Log.Error(string.Format("Tried twice to read/get new /config, and failed. {0}", ex2.ToString()));
						}
					}
				}
			}
			catch(Exception ex)
			{
				Log.Error(ex.ToString());
			}
		}

		/// <summary>
		/// Forwards XAML unhandled exceptions to MiscUtils together with this instance's log.
		/// </summary>
		void Global_UnhandledException( object sender, Windows.UI.Xaml.UnhandledExceptionEventArgs e )
		{
			MiscUtils.Global_UnhandledException(Log, sender, e);
		}

		/// <summary>
		/// Any error thrown while handling the exception is logged and not rethrown.
		/// </summary>
		void TaskScheduler_UnobservedTaskException( object sender, UnobservedTaskExceptionEventArgs e )
		{
			try
			{
				MiscUtils.TaskScheduler_UnobservedTaskException(Log, sender, e);
			}
			catch(Exception ex)
			{
                Log?.Error(ex.ToString());
			}
		}

		/// <summary>
		/// Queues the /new request only on the app's first start and only if one is not already
		/// queued, so it is not queued twice; NetManager_RequestComplete clears IsFirstStart once a
		/// /new result is DONE.
		/// </summary>
		async Task SendNewRequest()
		{
			var changes = await netManager.FindActiveRequestsByCidsAsync(nsNewRequest);

			bool not_submitted = changes.Count == 0;

			if(InstanceManager.Environment[m_ns].IsFirstStart && not_submitted)
			{
				var request = InstanceManager.Environment[m_ns].NetworkRequest;

				MiscUtils.Merge(request.Query, InstanceManager.Environment[m_ns].DeviceId.AsQuery());

                request.Method = NetworkRequestMethod.POSTJSON;
				request.Url = InstanceManager.Environment[m_ns].Config.EndpointNew;
				request.RetryCount = 5;
				request.Group = nsNewRequest;
				request.ExpectedContentType = NetworkResultContentType.JSON;
				await netManager.AddRequestAsync(request);
			}

			return;
		}

		/// <summary>
		/// Runs on the thread pool so the manager raising the event is not held up. Nothing changes
		/// until startup has succeeded and a config has been applied.
		/// </summary>
		void AdManager_AdAvailability(object sender, AdManager.AdAvailaibilityEvent e)
		{
            Task.Run( async () => 
            {
				try
				{
                    await m_ready.Task;

                    if(!m_ready.Task.Result)
                    {
                        return;
                    }

                    if(!isInitialized)
                    {
                        return;
                    }

                    // With ads on hand the flag is set from the manager's own check, but only once
                    // nextPlayTime has passed. Example: if an ad ended 10 s ago with a delay of
                    // 30, the update waits about 20 s, so the placement turns playable only when
                    // the delay is over.
                    if(e.Count > 0)
                    {
                        var now = DateTime.Now;

                        if(now < nextPlayTime)
                        {
                            var delay = nextPlayTime - now; 

                            await Task.Delay(delay);
                        }

                        var managers = InstanceManager.Environment[m_ns].AdManagers;

                        m_adPlayable[e.Placement] = await managers[e.Placement].isAdAvailableAsync();
                    }
                    else
                    {
                        // No ads: the flag goes false, which raises the event. When disk space is
                        // short, a false status is also sent directly through the controller.
                        m_adPlayable[e.Placement] = false;

                        if(!await LowDiskSpaceController.GenerallyHaveEnoughDiskSpace())
                        {
                            OnAdPlayableChangedController.NotifyAdLoadStateChanged(this, OnAdPlayableChanged, e.Placement, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                }
            });
		}

		/// <summary>
		/// Any synchronous error gives a null operation rather than a faulted one, so callers must
		/// check for null.
		/// </summary>
		public IAsyncOperation<string> PlayAdAsync(AdConfig config, string placement)
		{
			try
			{
				return playAdAsync(config, placement).AsAsyncOperation();
			}
			catch(Exception ex)
			{
				Log.Error(ex.ToString());
				return null;
			}
		}

		/// <summary>
		/// Plays the first configured placement; with none configured it returns null.
		/// </summary>
		public IAsyncOperation<string> PlayAdAsync(AdConfig config)
		{
			try
			{
				var placements = InstanceManager.Environment[m_ns].Placements;

				if(placements == null || placements.Length == 0)
				{
					Log.Error("PlayAdAsSync: No Ads to Play Now");
					return null;
				}
				else
				{
					return playAdAsync(config, placements[0]).AsAsyncOperation();
				}
			}
			catch(Exception e)
			{
				Log.Error(string.Format("PlayAdAsync2: Couldn't play Ad {0}", e.ToString()));
				return null;
			}
		}

		/// <summary>
		/// Returns the played ad's id, or null when the ad did not start. The display mode claimed
		/// below is set back to None on each failure path, or the placement would stay blocked.
		/// </summary>
		async Task<string> playAdAsync(AdConfig config, string placement)
		{
			await m_ready.Task;

			if(!m_ready.Task.Result)
			{
				return null;
			}

			lock(initializedLock)
			{
				if(!isInitialized)
				{
					return null;
				}
			}

            if(!InstanceManager.Environment[m_ns].AdManagers.ContainsKey(placement))
            {
                Log.Warn("Can't play Ad {0} because it was not listed in /config response.", placement);
                return null;
            }

            if(InstanceManager.Environment[m_ns].AdManagers[placement].IsSleeping())
            {
                Log.Warn("Can't play Ad {0} because it is sleeping", placement);
                return null;
            }

			// The mode checks and the claim happen under one lock, so two plays cannot both pass.
			// Example: with P1 playing FlexView, P2 may start in either mode; with P1 playing
			// FullScreen, nothing else may start; P1 itself cannot start twice.
			lock(m_isPlaying)
			{
				if(!m_isPlaying.ContainsKey(placement))
				{
					m_isPlaying[placement] = AdDisplayMode.None;
				}

				if(m_isPlaying[placement] != AdDisplayMode.None)
				{
					Log.Warn("Ad for this placement already playing");
					return null;
				}

				if(m_isPlaying.Values.Contains(AdDisplayMode.FullScreen))
				{
					Log.Warn("Some ad already playing in FullScreen mode");
					return null;
				}

                // An ad with a publisher container plays as FlexView; without one it takes over
                // the app's content as FullScreen.
                m_isPlaying[placement] = (config != null && config.AdContainer != null)
                    ? AdDisplayMode.FlexView
                    : AdDisplayMode.FullScreen;
			}

            try
            {
                if(config == null)
                {
                    config = new AdConfig();
                }

                // The incentivized flag comes from the config entry whose referenceId matches,
                // overriding whatever the caller set.
                if(InstanceManager.Environment[m_ns].Config.Placements != null)
                {
                    foreach(Placement p in InstanceManager.Environment[m_ns].Config.Placements)
                    {
                        if(p.referenceId.Equals(placement))
                        {
                            config.Incentivized = p.isIncentivized;
                            break;
                        }
                    }
                }

                InstanceManager.Environment[m_ns].GDPRManager.CheckWatchForTimeout();

                // Shared by the closures below: prepareWindow records the screen state and
                // disposePlayer puts it back.
                Windows.Graphics.Display.DisplayOrientations currentOrientation = Windows.Graphics.Display.DisplayOrientations.None, originalOrientation = Windows.Graphics.Display.DisplayOrientations.None;

                DraleRel.adplay.IAdViewPlay player = null;

                // Initializes the environment's player with a clone of the config, inside the
                // container's content or the app's current content, and records it in m_adPlayers
                // for CloseFlexViewAd.
                Func<DraleRel.adplay.IAdViewPlay> getPlayer = () =>
                {
                    DraleRel.adplay.IAdViewPlay newPlayer = InstanceManager.Environment[m_ns].AdPlayer;

                    var container = config.AdContainer == null ? MiscUtils.CurrentContent : config.AdContainer.Content;

                    newPlayer.Initialize(config.Clone(), container, placement);

                    m_adPlayers[placement] = newPlayer as DraleRel.adplay.AdViewContainer;

                    return newPlayer;
                };

                // Ending and failing plays go through here: it disposes the player once, clears
                // its m_adPlayers slot, restores rotation preferences and frees the placement by
                // setting its mode back to None.
                Func<Task> disposePlayer = async() =>
                {
                    try
                    {
                        if(player != null)
                        {
                            player.Dispose();
                            player = null;

                            m_adPlayers[placement] = null;
                        }

                        DisplayInformation.AutoRotationPreferences = currentOrientation;
                        DisplayInformation.AutoRotationPreferences = originalOrientation;

                        GC.Collect();

                        m_isPlaying[placement] = AdDisplayMode.None;
                    }
                    catch(Exception ex)
                    {
                        Log?.Error(ex.ToString());
                    }
                };

                // Runs on the UI thread because it reads the current view's display information
                // and creates the player.
                Action prepareWindow = () =>
                {
                    currentOrientation = DisplayInformation.GetForCurrentView().CurrentOrientation;
                    originalOrientation = DisplayInformation.AutoRotationPreferences;

                    player = getPlayer();
                };

                // After a normal end the previous UI is restored; if the window content was
                // changed elsewhere it is left as it is. The player is disposed either way.
                Action onLeavingPlayer = async () =>
                {
                    if(!player.EndUnexpectedly)
                    {
                        InstanceManager.Environment[m_ns].PreviousUIController.RestoreContent(player.AdContext.AdConfig.AdContainer, placement);
                    }
                    else
                    {
                        Log.Warn("Window content changed unexpectedly");
                    }

                    await disposePlayer();
                };

                var am = InstanceManager.Environment[m_ns].AdManagers[placement];

                Func<Task<AdBundle>> showAd = async () =>
                {
                    // New session for this play; its row is written only after the ad has actually
                    // started.
                    var session = new AdSession(placement);

                    AdBundle ad = null;

                    // Crappy workaround
                    //
                    TaskCompletionSource<AdBundle> beginShowAd = new TaskCompletionSource<AdBundle>();

                    // Filled in just before the streaming attempt; notifyNoValidAd reads it
                    // through the closure.
                    ConcurrentDictionary<string, AdManager> adManager = null;

                    // Registers the ad id with the session before PlayAd, so OnStateChanged can
                    // find the session when the start and end events arrive.
                    Func<Task> todo = () =>
                    {
                        SessionToAd[player.Ad.Id] = new adSessionInfo { Id = session.Id, ready = new TaskCompletionSource<bool>() };

                        return MiscUtils.ExecuteActionInUIThreadAsync(() =>
                        {
                            player.PlayAd();
                        }, Log);
                    };

                    // Set once the ad page has loaded, so a cached-ad fallback after a streaming
                    // attempt does not swap the content a second time.
                    bool isAdViewLoaded = false;

                    // The Loaded handler is attached before the page is placed, so the event
                    // cannot be missed, and it is removed once it has fired.
                    Func<Task> markAdViewLoaded = async () =>
                    {
                        TaskCompletionSource<bool> loadedSignal = new TaskCompletionSource<bool>();

                        RoutedEventHandler loadedHandler = (s, arg) =>
                        {
                            loadedSignal.SetResult(true);
                        };

                        player.Page.Loaded += loadedHandler;

                        // The ad's page takes the place of the container's content, or of the
                        // app's content when the ad plays full screen; RestoreContent puts it back.
                        InstanceManager.Environment[m_ns].PreviousUIController.RememberOldUI(placement, config);
                        if(config.AdContainer != null)
                        {
                            config.AdContainer.Content = player.Page;
                        }
                        else
                        {
                            MiscUtils.CurrentContent = player.Page;
                        }

                        isAdViewLoaded = await loadedSignal.Task;

                        player.Page.Loaded -= loadedHandler;
                    };

                    // Loads the ad page on the UI thread at most once per play.
                    Func<Task> loaded = async () =>
                    {
                        if(!isAdViewLoaded)
                        {
                            await MiscUtils.ExecuteTaskInUIThreadAsync(markAdViewLoaded, Log);
                        }
                    };

                    // The cached ad failed to load: restore the old UI, drop the player, mark the
                    // bundle bad if there was one, and recompute the placement's flag.
                    Func<Task> notifyNoValidAd = async () =>
                    {
                        InstanceManager.Environment[m_ns].PreviousUIController.RestoreContent(player.AdContext.AdConfig.AdContainer, placement);

                        await disposePlayer();

                        if(ad != null)
                        {
                            await adManager[placement].NotifyAdIsBad(ad.Id);
                        }

                        m_adPlayable[placement] = await adManager[placement].isAdAvailableAsync();
                    };

                    // The player exists only after this returns, so the OnStartEnd subscription
                    // has to follow it.
                    await MiscUtils.ExecuteActionInUIThreadAsync(prepareWindow, Log);

                    // Start event: beginShowAd gets the ad. End event: the player is cleaned up
                    // and, if the ad never started, beginShowAd gets null so showAd stops waiting.
                    // The action from OnStateChanged, which raises OnAdStart or OnAdEnd, runs
                    // last, after that cleanup.
                    player.OnStartEnd += async ( sender, arg ) =>
                    {
                        try
                        {
                            var handler = await OnStateChanged(sender, arg, placement);

                            if(arg.IsEnd)
                            {
                                await MiscUtils.ExecuteActionInUIThreadAsync(onLeavingPlayer, Log);

                                if(!beginShowAd.Task.IsCompleted)
                                {
                                    beginShowAd.SetResult(null);
                                }
                            }
                            else
                            {
                                beginShowAd.SetResult(player.Ad);
                            }

                            if(handler != null)
                            {
                                handler.Invoke();
                            }
                        }
                        catch(Exception ex)
                        {
                            Log?.Error(ex.ToString());
                        }
                    };

                    // A cached bundle is needed even if a streamed ad ends up playing; without one
                    // the play stops here.
                    try
                    {
                        if(await am.isAdAvailableAsync())
                        {
                            ad = await am.GetBundleToPlayAsync();
                        }
                    }
                    catch(Exception ex)
                    {
                        Log?.Error(ex.ToString());
                        return null;
                    }

                    if(ad == null)
                    {
                        Log?.Error("Bundle was bad -- can't play");
                        return null;
                    }

                    SetupSoundBasedOnPublisherRequest(config, ad);

                    InstanceManager.Environment[m_ns].MraidExpandResizeController.CurrentPlayer = player;

                    // Consent handling for this player and bundle completes before any ad content
                    // is loaded.
                    await InstanceManager.Environment[m_ns].GDPRManager.CheckForConsent(player, ad, Log);

                    ISharedConfig sharedConfig = InstanceManager.Environment[m_ns].Config;

                    bool streamed = false;

                    adManager = InstanceManager.Environment[m_ns].AdManagers;

                    // Streaming is tried only if it is enabled, both waits are positive and the
                    // connection fits: on WIFI always, otherwise only when StreamingConnection is
                    // not WIFI. Example: StreamingConnection WIFI on a cellular device goes
                    // straight to the cached ad.
                    if(sharedConfig.EnableStreaming && 
                       sharedConfig.StreamingBufferWait.TotalMilliseconds > 0 &&
                       sharedConfig.StreamingReplyWait.TotalMilliseconds > 0 &&
                       (InstanceManager.Environment[m_ns].DeviceInfo.ConnectionType == ConfigConnectionType.WIFI ||
                        sharedConfig.StreamingConnection != ConfigConnectionType.WIFI))
                    {
                        var req = InstanceManager.Environment[m_ns].NetworkRequest;

                        MiscUtils.Merge(req.Data, InstanceManager.Environment[m_ns].DeviceId.AsUrlPost());
                        MiscUtils.Merge(req.Data, InstanceManager.Environment[m_ns].DeviceInfo.AsUrlPost());
                        MiscUtils.Merge(req.Data, InstanceManager.Environment[m_ns].GDPRManager.AsUrlPost());

                        req.Data.Add("request[placement][reference_id]", placement);
                        // is_auto_cached is false only for a known placement whose manager does
                        // not fetch continuously (Infinite); otherwise it is true.
                        bool cachedHeader = true;
                        if (adManager.ContainsKey(placement) &&
                            adManager[placement].AdFetch != AdManager.AdFetchMode.Infinite)
                        {
                            cachedHeader = false;
                        }
                        req.Data.Add("request[placement][is_auto_cached]", cachedHeader.ToString());
                        req.Data.Add("request[placement][is_incentivized]", config.Incentivized.ToString());
                        req.Url = InstanceManager.Environment[m_ns].Config.EndpointWillPlayAd;
                        req.Method = NetworkRequestMethod.POSTJSON;
                        req.RetryCount = 1;
                        req.BestBefore = DateTime.Now + InstanceManager.Environment[m_ns].Config.StreamingReplyWait;
                        req.Group = nsRequestStreamingAd;
                        // A fresh Cid lets the handler below pick out this one reply among other
                        // streaming results.
                        req.Cid = Guid.NewGuid().ToString();
                        req.ExpectedContentType = NetworkResultContentType.JSON;

                        var streamingRequest = new TaskCompletionSource<NetworkResult>();

                        EventHandler<NetworkResult> r = (source, e) =>
                        {
                            if(e.Group == nsRequestStreamingAd && e.Cid == req.Cid)
                            {
                                streamingRequest.SetResult(e);
                            }
                        };

                        try
                        {
                            try
                            {
                                // The handler is attached before the request is queued, so a quick
                                // reply is not missed, and the finally block removes it.
                                netManager.RequestComplete += r;

                                var startConnectionInitTime = DateTime.Now;

                                await netManager.AddRequestAsync(req);

                                await streamingRequest.Task;

                                NetworkResult streamingResult = streamingRequest.Task.Result;

                                if(streamingResult.Result == NetworkResultStatus.DONE)
                                {
                                    // Only the first ad in the reply is looked at.
                                    JsonObject streamingJson = MiscUtils.GetAds(streamingResult.Data).First().Value;

                                    if(streamingJson == null)
                                    {
                                        Log.Trace("shouldStream is not present, null or false, continue cached");
                                    }
                                    else
                                    {
                                        bool shouldStream = false;

                                        // shouldStream must be present and true; a missing or
                                        // false value plays the cached ad.
                                        if(MiscUtils.TryGetNamedValue<bool>(streamingJson, "shouldStream", out shouldStream, false) & shouldStream)
                                        {
                                            AdBundle streamingAd = AdBundleLoader.CreateAdBundle(streamingJson, "zenteza_streaming");
                                            streamingAd.RequestAd = streamingJson.ToString();

                                            // An already expired streamed ad throws; the error is
                                            // logged below and the cached ad plays instead.
                                            if(streamingAd.BestBefore <= DateTime.Now)
                                            {
                                                throw new Exception("Received expired streaming ad. Ignore it");
                                            }

                                            await loaded();

                                            // Time already spent waiting for the reply is taken
                                            // off the buffer wait. Example: a 3000 ms buffer wait
                                            // with 1200 ms spent since the request started leaves
                                            // 1800 ms for loading.
                                            TimeSpan bufferWait = InstanceManager.Environment[m_ns].Config.StreamingBufferWait - (DateTime.Now - startConnectionInitTime);

                                            streamed = await player.LoadAdAsync(streamingAd, session, bufferWait);
                                        }
                                        else
                                        {
                                            Log.Trace("shouldStream is not present, null or false, continue cached");
                                        }
                                    }
                                }
                                else
                                {
                                    Log.Trace("requestStreamingAd timeout or error, continue cached");
                                }
                            }
                            catch(Exception ex)
                            {
                                Log.Error("Request streaming ad", ex);
                            }
                        }
                        finally
                        {
                            netManager.RequestComplete -= r;
                        }
                    }

                    // Streaming was not tried, was declined or failed, so the cached bundle is
                    // used.
                    if(!streamed)
                    {
                        bool showHasSucceeded = false;

                        if(ad != null)
                        {
                            Log.Trace("Playing cached ad");
                            await loaded();
                            try
                            {
                                showHasSucceeded = await player.LoadAdAsync(ad, session);
                            }
                            catch(Exception ex)
                            {
                                Log?.Error(ex.ToString());
                                showHasSucceeded = false;
                            }
                        }

                        if(!showHasSucceeded)
                        {
                            Log.Trace("No valid ads are available, can't play");

                            await MiscUtils.ExecuteTaskInUIThreadAsync(notifyNoValidAd, Log);

                            return null;
                        }
                    }
                    else
                    {
                        Log.Trace("Playing streaming ad");
                    }

                    // PlayAd runs on the UI thread; the start or end event then resolves
                    // beginShowAd.
                    await todo();

                    AdBundle adBundle = await beginShowAd.Task;

                    // Null means the ad ended before it started.
                    if(adBundle == null)
                    {
                        return null;
                    }

                    // Session details are filled in only after the start event. The row is then
                    // saved, and the ready signal lets OnStateChanged handle the end.
                    session.AdData = adBundle.RequestAd;
                    session.ReadyIn = adBundle.ReadyIn;
                    session.User = config.UserId;
                    session.Incentivized = config.Incentivized;

                    await db.BulkWriteAsync(() => sessions.Save(session));

                    SessionToAd[adBundle.Id].ready.SetResult(true);

                    return adBundle;
                };

                AdBundle shownAd = await showAd();

                // A started ad clears the placement's playable flag; its mode stays set until
                // disposePlayer runs at the ad's end.
                if(shownAd != null)
                {
                    m_adPlayable[placement] = false;

                    return shownAd.Id;
                }

                // The ad did not start, so the placement is freed and can be played again.
                m_isPlaying[placement] = AdDisplayMode.None;

                return null;
			}

			catch(Exception ex)
			{
				Log.Error("PlayAd", ex);
				m_isPlaying[placement] = AdDisplayMode.None;
				return null;
			}
		}

		/// <summary>
		/// Only a creative that already carries a START_MUTED setting is changed, and only when the
		/// caller turned sound off.
		/// </summary>
		void SetupSoundBasedOnPublisherRequest(AdConfig config, AdBundle ad)
		{
			try
			{
				if(!config.SoundEnabled && ad.TemplateSettingMap.ContainsKey("START_MUTED"))
				{
					// Publisher doesn't want sound - and this creative support sound, disable by default
					//
					ad.TemplateSettingMap["START_MUTED"] = "true";
				}
			}
			catch(Exception ex)
			{
				Log.Error(ex.ToString());
			}
		}

        /// <summary>
        /// Maps the internal status to the public one: accepted stays accepted, denied and
        /// VungledDeniedByTimeout both read as denied, and unknown or unexpected values give null.
        /// </summary>
        public ConsentStatus? GetCurrentConsentStatus()
        {
            try
            {
                var status = InstanceManager.Environment[m_ns].GDPRManager.GetInternalConsentStatus();

                switch(status)
                {
                case ZentezaConsentStatusInternal.ZentezaConsentAccepted:
                    return ConsentStatus.ZentezaConsentAccepted;

                case ZentezaConsentStatusInternal.ZentezaConsentDenied:
                case ZentezaConsentStatusInternal.VungledDeniedByTimeout:
                    return ConsentStatus.ZentezaConsentDenied;

                case ZentezaConsentStatusInternal.ZentezaConsentUnknown:
                    return null;

                default:
                    Log.Error(String.Format("Bad Consent Value! {0}", status));
                    return null;
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Any status outside the three listed is passed on as unknown.
        /// </summary>
        public void UpdateConsentStatus(ConsentStatus status, string version)
        {
            try
            {
				ZentezaConsentStatusInternal internalStatus;

                switch(status)
                {
                case ConsentStatus.ZentezaConsentAccepted:
                    internalStatus = ZentezaConsentStatusInternal.ZentezaConsentAccepted;
                    break;

                case ConsentStatus.ZentezaConsentDenied:
                    internalStatus = ZentezaConsentStatusInternal.ZentezaConsentDenied;
                    break;

                case ConsentStatus.ZentezaDeniedByTimeout:
                    internalStatus = ZentezaConsentStatusInternal.VungledDeniedByTimeout;
                    break;

                default:
                    internalStatus = ZentezaConsentStatusInternal.ZentezaConsentUnknown;
                    break;
                }

                InstanceManager.Environment[m_ns].GDPRManager.UpdateConsentStatusByPublisher(internalStatus, version);
            }
            catch(Exception ex)
            {
                Log.Error(String.Format("UpdateConsentStatus() {0}", ex.ToString()));
              }
        }

        public string GetConsentMessageVersion()
        {
            try
            {
                return InstanceManager.Environment[m_ns].GDPRManager.GetConsentMessageVersion();
            }
            catch(Exception ex)
            {
                Log.Error(String.Format("GetConsentMessageVersion() {0}", ex.ToString()));
                return null;
            }
        }

        internal void ResetConsentStatusToUnknown()
        {
            try
            {
                InstanceManager.Environment[m_ns].GDPRManager.ResetConsentStatusToUnknown();
            }
            catch(Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Handles both events of a play; the action it returns raises the public event, and the
        /// caller runs it after its own cleanup.
        /// </summary>
        async Task<Action> OnStateChanged(object sender, StartEndEvent e, string placement)
		{
			var player = (IAdViewPlay) sender;

			var adid = player.Ad.Id;

			Action returnAction = null;

			if(!e.IsEnd)
			{
				returnAction = () =>
				{
					var onAdStart = OnAdStart;

					if(onAdStart != null)
					{
						Log.Info(string.Format("Raising event OnAdStart(Id: {0}, placement: {1})", adid, placement));

						Task.Run(() =>
						{
							try
							{
								onAdStart(this, new AdEventArgs(adid, placement));
							}
							catch(Exception ex)
							{
								Log.Error(ex.ToString());
							}
						});
					}
				};

				// The ad is no longer playable once it has started. A cached ad is also reported
				// as seen to its manager; a streamed one is not.
				m_adPlayable[placement] = false;

				if(!player.IsStreaming)
				{
					await InstanceManager.Environment[m_ns].AdManagers[placement].NotifyAdIsSeen(adid);
				}

				return returnAction;
			}

			adSessionInfo session_info = null;
			string adseen = null;

            if(SessionToAd.ContainsKey(adid))
            {
                 session_info = SessionToAd[adid];
            }

            if(session_info != null) 
            {
				try
				{
					// Wait until the ad bundle is saved
					//
					await session_info.ready.Task;

					AdSession session = null;

					Action raiseAdEnd = () =>
					{
						var onAdEnd = OnAdEnd;

						if(onAdEnd != null)
						{
							// watched is the longest recorded play, or TimeSpan.MinValue when none
							// was recorded; a click counts if the session holds download or cta.
							TimeSpan watched = session.PlaysDuration.Count > 0 ? session.PlaysDuration.Max() : TimeSpan.MinValue;
							bool ctaClicked = session.Clicks.Contains("download") || session.Clicks.Contains("cta");

							Log.Info(string.Format("Raising event OnAdEnd(CallToActionClicked: {0}, Id: {1}, placement: {2}, isCompletedView: {3}, watched: {4})", ctaClicked, adid, placement, session.IsCompletedView, watched));

							Task.Run(() =>
							{
								try
								{
									onAdEnd(this, new AdEndEventArgs(adid, ctaClicked, placement, session.IsCompletedView, watched, CalculateMSFTNotify(session)));
								}
								catch(Exception ex)
								{
									Log.Error(ex.ToString());
								}
							});
						}
					};

					// Loading, updating and saving the row happen in one bulk write, together with
					// the next play time and the SessionToAd removal.
					await db.BulkWriteAsync(() =>
					              {
						              session = sessions.LoadByKey<string>(session_info.Id);
						              adseen = player.Ad.Id;
						              session.EndTime = DateTime.Now;

						              sessions.Save(session);

						              try
						              {
							              double delaySeconds;

							              // The delay comes from the ad's own request JSON, in
							              // seconds, clamped to the range 0 to 24 h. Example:
							              // delay 30 sets nextPlayTime 30 s from now, and 100000
							              // (about 27.8 h) is cut to 24 h.
							              if(MiscUtils.TryGetNamedValue<double>(JsonValue.Parse(player.Ad.RequestAd).GetObject(), "delay", out delaySeconds, 0))
							              {
								              TimeSpan sleep = TimeSpan.FromSeconds(delaySeconds);

								              if(sleep.TotalMilliseconds < 0)
								              {
									              Log.Warn("Sleep before next play is lower than 0. Replaced to 0s");
									              sleep = TimeSpan.FromSeconds(0);
								              }
								              else if(sleep.TotalHours > 24)
								              {
									              Log.Warn("Sleep before next play is greater than 24h. Replaced to 24h");
									              sleep = TimeSpan.FromHours(24);
								              }

								              nextPlayTime = DateTime.Now + sleep;
							              }
						              }
						              catch(Exception ex)
						              {
							              Log.Error("Error fetching play delay", ex);
						              }

						              // Once the end has been handled the entry is gone, so a
						              // repeated end event for this id finds no session and only
						              // logs a warning.
						              lock(SessionToAd)
						              {
							              adSessionInfo removed;
							              SessionToAd.TryRemove(player.Ad.Id, out removed);
						              }

						              returnAction = raiseAdEnd;
					              });

					// adseen is set only when the bulk write ran, so a report is sent only for a
					// session that was updated; the manager then fires its availability changes.
					if(adseen != null)
					{
						await SendAdReport(session);

						InstanceManager.Environment[m_ns].AdManagers[placement].FireAdAvailabilityChanges();
					}
				}
				catch(Exception ex)
				{
					Log.Error("OnStateChanged", ex);
				}
			}
            else
            {
                Log.Warn("Got state check for unknown session");
            }

            return returnAction;
		}

		/// <summary>
		/// Incentivized sessions notify only after a completed view; other sessions always notify.
		/// Example: an incentivized ad closed halfway gives false, and a non-incentivized one gives
		/// true.
		/// </summary>
		bool CalculateMSFTNotify(AdSession session)
		{
			bool shouldNotify = false;

			try
			{
				if(session.Incentivized)
				{
					shouldNotify = session.IsCompletedView;
				}
				else
				{
					shouldNotify = true;
				}
			}
			catch(Exception ex)
			{
				Log.Error(ex.ToString());
				return shouldNotify;
			}

			return shouldNotify;
		}

		/// <summary>
		/// A blank report URL is only logged; the request is still queued and the row still
		/// deleted.
		/// </summary>
		async Task SendAdReport(AdSession session)
		{
			try
			{
				NetworkRequest r = InstanceManager.Environment[m_ns].NetworkRequest;

				r.Url = InstanceManager.Environment[m_ns].Config.EndpointReportAd;

				if(String.IsNullOrWhiteSpace(r.Url))
				{
					Log.Warn("Trying to send a report without a Report Url;  something went wrong with /config");
				}

				r.Method = NetworkRequestMethod.POSTJSON;

				r.RetryCount = InstanceManager.Environment[m_ns].RetryAttemptCritical;
				r.RetryPeriod = InstanceManager.Environment[m_ns].DelayForSoftError;

				r.Group = nsReportAd;

				// Maybe we killed
				// 
				if(session.PlaysStart.Count > session.PlaysDuration.Count)
				{
					// The last start has no duration yet, so one is taken from the session's end
					// time. Example: a start at 10:00:00 with EndTime 10:00:25 adds 25 s, and a
					// negative gap adds 0.
					TimeSpan last_play_duration = session.EndTime - session.PlaysStart.Last();

					// Check if this is appear from device time shift
					//
					if(last_play_duration.TotalMilliseconds < 0)
					{
						Log.Warn(String.Format("App was killed, and Duration was bad! {0}", last_play_duration));

						last_play_duration = TimeSpan.FromMilliseconds(0);
					}

					session.PlaysDuration.Add(last_play_duration);
				}

				r.Data = MiscUtils.CreateAdReportData(session, m_ns);

				await netManager.AddRequestAsync(r);

				// The row is deleted only after the request is queued; if queuing throws, the row
				// stays and the next startup reports it again.
				sessions.DeleteByKey<string>(session.Id);
			}
			catch(Exception ex)
			{
                Log.Error("ReportAd fails", ex);
            }
        }

		/// <summary>
		/// Handles every network result: report-type groups only log errors, a DONE /new result
		/// clears the first-start flag, and config results are applied and rescheduled.
		/// </summary>
		void NetManager_RequestComplete(object sender, NetworkResult e)
		{
			try
			{
				// The event is read once, so all raises below use the same handler list.
				var todel = OnInitCompleted;

				if(e.Group == nsReportAd || e.Group == nsTPAT || e.Group == nsSessionEnd || e.Group == nsSessionStart)
				{
					// Just reflect this need failed ZentezaReport
					//
					if(e.Result == NetworkResultStatus.ERROR)
					{
						Log.Warn("Request fails: " + e.Group + " - " + e.Data);
					}
				}

				if(e.Group == nsNewRequest && e.Result == NetworkResultStatus.DONE)
				{
					InstanceManager.Environment[m_ns].IsFirstStart = false;
				}

				if(e.Group == nsConfig)
				{
					string prevConfig = null;

					// The response is applied synchronously; when that works it becomes
					// prevConfig, which the next scheduled request carries.
					if(e.Result == NetworkResultStatus.DONE)
					{
						try
						{
							// Apply config
							//
							// This blocks the network callback until the config has been applied,
							// so a later config result cannot run while this one is still being
							// applied.
							ApplyConfig(e.Data).GetAwaiter().GetResult();

							prevConfig = e.Data;
						}
						catch(Exception ex)
						{
							Log.Error("Failed apply remote config", ex);

							try
							{
								m_ready.TrySetResult(false);

								if(todel != null)
								{
									todel(this, new ConfigEventArgs("Failed apply remote config"));
								}
							}
							catch(Exception ex3)
							{
								Log.Error(ex3.ToString());
							}
						}
					}
					else
					{
						Log.Warn("Can't fetch config after all attempts");

						Log.Warn("Trying to use old /config response");

						if(!string.IsNullOrWhiteSpace(m_lastConfigResponse))
						{
							try
							{
								try
								{
									// Apply already received config
									//
									// This blocks the same way as the fresh-config path. The
									// cached response is cleared in the finally block whether it
									// applied or not, so it is only ever retried once.
									ApplyConfig(m_lastConfigResponse).GetAwaiter().GetResult();

									prevConfig = m_lastConfigResponse;

									Log.Warn("Successfully used old /config response");
								}
								catch(Exception ex)
								{
									Log.Error("Failed apply remote config using old data", ex);

									try
									{
										m_ready.TrySetResult(false);

										if(todel != null)
										{
											todel(this, new ConfigEventArgs("Failed applying cached remote config"));
										}
									}
									catch(Exception ex3)
									{
										Log.Error(ex3.ToString());
									}
								}
							}
							finally
							{
								m_lastConfigResponse = null;
							}
						}
						else if(e.Status == 400)
						{
							// A 400 reply with no cached response ends startup uninitialized, and
							// no further config is scheduled.
							isInitialized = false;

							if(todel != null)
							{
								Log.Info("Raising event OnInitCompleted(ApplyConfig: failure): " + e.Data);

								try
								{
									m_ready.TrySetResult(false);

									todel(this, new ConfigEventArgs("400 - bad request - " + e.Data));
								}
								catch(Exception ex)
								{
									Log.Error(ex.ToString());
								}
							}
						}
						else if(!isInitialized)
						{
							// Neither a fresh nor an old /config response on the first start:
							// startup ends uninitialised, as after a 400, so plays and suspend stop
							// waiting.
							Log.Info("Raising event OnInitCompleted(ApplyConfig: failure): " + e.Data);

							try
							{
								m_ready.TrySetResult(false);

								todel?.Invoke(this, new ConfigEventArgs("Can't fetch config - " + e.Data));
							}
							catch(Exception ex)
							{
								Log.Error(ex.ToString());
							}
						}
					}

					// Once initialized, any outcome other than a 400 queues the next config after
					// ConfigUpdateDelay, carrying the applied response, or null if none was
					// applied. Example: a DONE result with text R queues a request whose Cid2 is
					// R.
					if(isInitialized && e.Status != 400)
					{
						ScheduleConfigUpdate(prevConfig);
					}
				}
			}
			catch(Exception ex)
			{
                Log?.Error(ex.ToString());
			}
		}

		/// <summary>
		/// Cancels any queued config request before queuing the next one, so the new one replaces
		/// it; rightNow uses no delay.
		/// </summary>
		async Task ScheduleConfigUpdateAsync(string prevConfig, bool rightNow=false)
		{
			// Decrease panic per call
			//
			await configScheduleLock.WaitAsync();

			try
			{
				var changes = await netManager.FindActiveRequestsByCidsAsync(nsConfig);

				if(changes.Count > 0)
				{
					await netManager.CancelNewRequestByGroup(nsConfig, DateTime.Now);
				}

				TimeSpan delay;

				if(rightNow)
				{
					delay = TimeSpan.FromSeconds(0);
				}
				else
				{
					delay = InstanceManager.Environment[m_ns].Config.ConfigUpdateDelay;
				}

				RequestConfig(delay, prevConfig);
			}
			finally
			{
				configScheduleLock.Release();
			}
		}

		/// <summary>
		/// Fire-and-forget wrapper used from the network callback; errors are logged.
		/// </summary>
		void ScheduleConfigUpdate(string prevConfig, bool rightNow=false)
		{
			Task.Run(async() =>
			{
				try
				{
					await ScheduleConfigUpdateAsync(prevConfig, rightNow);
				}
				catch(Exception ex)
				{
					Log.Error(ex.ToString());
				}
			});
		}

		/// <summary>
		/// Removes the managers of placements that have dropped out of the config. Example: old A,
		/// B and new B, C shuts down and removes A. If either list is null or empty, nothing is
		/// removed.
		/// </summary>
		async Task CleanupObsoletedAdManagers(Placement[] placements, string[] oldPlacements)
		{
			var adManagers = InstanceManager.Environment[m_ns].AdManagers;

			if(placements != null && placements.Length > 0 && oldPlacements != null && oldPlacements.Length > 0)
			{
				foreach(var op in oldPlacements)
				{
					if(placements.Where(p => p.referenceId.Equals(op)).Count() == 0 && adManagers.ContainsKey(op))
					{
						// We should remove adManager
						//
						await adManagers[op].ShutdownAndCleanup();

						// Unsubscribed before removal so a shut-down manager no longer changes the
						// playable flags.
						adManagers[op].AdAvailability -= AdManager_AdAvailability;
						AdManager am;
						adManagers.TryRemove(op, out am);
					}
				}
			}
		}

		/// <summary>
		/// Parses a /config reply into a new SharedConfig and publishes it. noInit skips the /new
		/// request, the init flag and event, and the playable refresh. The finally block always
		/// completes m_configReady.
		/// </summary>
		internal async Task ApplyConfig(string config, bool noInit = false)
		{
			try
			{
				JsonValue jsonValue = null;

				// Unparseable text throws, which NetManager_RequestComplete reports as a failed
				// config.
				if(!JsonValue.TryParse(config, out jsonValue))
				{
					Log.Warn("ApplyConfig got bad response");

					throw new InvalidOperationException("ApplyConfig got bad response");
				}

				JsonObject _jo_config = jsonValue.GetObject();

				JsonObject o = null;

				SharedConfig sharedConfig = new SharedConfig();

				sharedConfig.StreamingConnection = ConfigConnectionType.OTHER;

				// Each section is optional; a missing section leaves the SharedConfig defaults for
				// its values.
				o = _jo_config.GetNamedObject("config", null);

				if(o != null)
				{
					sharedConfig.ConfigUpdateDelay = TimeSpan.FromMilliseconds(o.GetNamedValue<double>("refresh_time"));
				}

				o = _jo_config.GetNamedObject("will_play_ad", null);

				if(o != null)
				{
					sharedConfig.StreamingReplyWait = TimeSpan.FromMilliseconds(o.GetNamedValue<double>("request_timeout"));
					sharedConfig.EnableStreaming = o.GetNamedValue<bool>("enabled");
				}

				o = _jo_config.GetNamedObject("ri", null);

				if(o != null)
				{
					sharedConfig.EnableEarlyReward = o.GetNamedValue<bool>("enabled");
				}

				o = _jo_config.GetNamedObject("playback", null);

				if(o != null)
				{
					sharedConfig.StreamingBufferWait = TimeSpan.FromMilliseconds(o.GetNamedValue<double>("buffer_timeout"));
				}

				o = _jo_config.GetNamedObject("endpoints", null);

				if(o != null)
				{
					sharedConfig.EndpointWillPlayAd = o.GetNamedValue<string>("will_play_ad");
					sharedConfig.EndpointNew = o.GetNamedValue<string>("new");
					sharedConfig.EndpointAds = o.GetNamedValue<string>("ads");
					sharedConfig.EndpointReportAd = o.GetNamedValue<string>("report_ad");
					try
					{
						// The ri endpoint is optional; its absence is only logged.
						sharedConfig.EndpointEarlyReward = o.GetNamedValue<string>("ri");
					}
					catch(Exception exc)
					{
						Log.Warn(String.Format("Couldn't find ri endpoint {0}", exc.ToString()));
					}
				}

				List<string> newNames = new List<string>();

				JsonArray _ja_plc = _jo_config.GetNamedArray("placements", null);

				PlacementConfig[] placementListConfig = null;

				ConcurrentDictionary<string, AdManager> adManagers = null;

				if(_ja_plc != null)
				{
					RemoveDuplicatePlacements(_ja_plc);

					int plc_len = _ja_plc.Count;

					sharedConfig.Placements = new Placement[plc_len];

					placementListConfig = new PlacementConfig[plc_len];

					for(uint i = 0; i < plc_len; i++)
					{
						o = _ja_plc.GetObjectAt(i);

						sharedConfig.Placements[i] = new Placement();
						sharedConfig.Placements[i].id = o.GetNamedValue<string>("id");
						sharedConfig.Placements[i].referenceId = o.GetNamedValue<string>("reference_id");
						newNames.Add(sharedConfig.Placements[i].referenceId);

						// CreateAdManager reports whether a new manager was made, and only new
						// ones are subscribed, so a placement kept across configs is not
						// subscribed twice. New managers start with fetching off.
						bool created = InstanceManager.Environment[m_ns].CreateAdManager(m_ns,
														   InstanceManager.Environment[m_ns].EndPoint,
														   AdManager.AdFetchMode.None,
														   sharedConfig.Placements[i].referenceId);

						adManagers = InstanceManager.Environment[m_ns].AdManagers;

						if(created)
						{
							var adManager = adManagers[sharedConfig.Placements[i].referenceId];
							adManager.AdAvailability += AdManager_AdAvailability;
						}

						bool isAutoCached = o.GetNamedValue<bool>("is_auto_cached");

						sharedConfig.Placements[i].isAutoCached = isAutoCached;
						sharedConfig.Placements[i].isIncentivized = o.GetNamedValue<bool>("is_incentivized");

						placementListConfig[i] = new PlacementConfig(sharedConfig.Placements[i].referenceId, isAutoCached, sharedConfig.Placements[i].isIncentivized);
					}
				}

				// The placement names are replaced and every flag is reset to unknown, so nothing
				// is playable until availability is checked again.
				var prev_placements = InstanceManager.Environment[m_ns].Placements;
				InstanceManager.Environment[m_ns].Placements = newNames.ToArray();
				m_adPlayable = new PlayableAd(this, InstanceManager.Environment[m_ns].Placements);

                GetGDPRSettings(_jo_config);

                // The old placement list must be captured before it is overwritten,
                // because the cleanup compares the new list against the old one.
                await CleanupObsoletedAdManagers(sharedConfig.Placements, prev_placements);

				sharedConfig.ExceptionReporting = _jo_config.GetNamedValue<bool>("exception_reporting");

                // Limits: negative waits become 1 ms, and the update delay is kept between 2 s and
                // 24 h. Example: refresh_time 500 becomes 2 s, and 90000000 ms (25 h) becomes 24
                // h.
                if(sharedConfig.StreamingReplyWait.TotalMilliseconds < 0)
                {
                    Log.Warn("Config StreamingReplyWait value is lower than 0. Replaced to 1ms");
                    sharedConfig.StreamingReplyWait = TimeSpan.FromMilliseconds(1);
                }

                if(sharedConfig.StreamingBufferWait.TotalMilliseconds < 0)
                {
                    Log.Warn("Config StreamingBufferWait value is lower than 0. Replaced to 1ms");
                    sharedConfig.StreamingBufferWait = TimeSpan.FromMilliseconds(1);
                }

                if(sharedConfig.ConfigUpdateDelay.TotalSeconds < 2)
                {
                    Log.Warn("Config UpdateDelay value is lower than 2s. Replaced to 2s");
                    sharedConfig.ConfigUpdateDelay = TimeSpan.FromSeconds(2);
                }
                else if(sharedConfig.ConfigUpdateDelay.TotalHours > 24)
                {
                    Log.Warn("Config UpdateDelay value is greater than 24h. Replaced to 24h");
                    sharedConfig.ConfigUpdateDelay = TimeSpan.FromHours(24);
                }
                    
				InstanceManager.Environment[m_ns].Config = sharedConfig;

				// An auto-cached placement fetches continuously (Infinite). Any other placement
				// fetches nothing until LoadAd sets OneShot. Fetching starts once the config is
				// published, so the ad requests go to its endpoints.
				if(sharedConfig.Placements != null)
				{
					foreach(var p in sharedConfig.Placements)
					{
						adManagers[p.referenceId].AdFetch = p.isAutoCached ? AdManager.AdFetchMode.Infinite : AdManager.AdFetchMode.None;
					}
				}

				if(!noInit)
				{
					await SendNewRequest();

					bool appliedPreviousConfigs = false;

					// Swapping the flag under the lock means only the first successful apply
					// raises OnInitCompleted; later configs apply silently.
					lock(initializedLock)
					{
						appliedPreviousConfigs = isInitialized;
						isInitialized = true;
					}

					if(!appliedPreviousConfigs)
					{
						EventHandler<ConfigEventArgs> todel2 = OnInitCompleted;

						if(todel2 != null)
						{
							Log.Info("Raising event OnInitCompleted(ApplyConfig: success)");

							try
							{
								// m_ready is set here only when a handler is subscribed; otherwise
								// startup sets it after its reports are sent.
								m_ready.TrySetResult(true);

								todel2(this, new ConfigEventArgs(true, placementListConfig));
							}
							catch(Exception ex)
							{
								Log.Error(ex.ToString());
							}
						}
					}

					// Each placement's flag is refreshed from its manager, which raises
					// OnAdPlayableChanged for each one.
					foreach(var item in placementListConfig ?? new PlacementConfig[0])
					{
						m_adPlayable[item.ReferenceId] = await adManagers[item.ReferenceId].isAdAvailableAsync();
					}

					InstanceManager.Environment[m_ns].NetworkManager.Resume();
				}
			}

			finally
			{
				// Cleared after completion, so only the config applied during startup releases it.
				if(m_configReady != null)
				{
					m_configReady.TrySetResult(true);

					m_configReady = null;
				}
			}
		}

		/// <summary>
		/// With a gdpr section, the manager gets its flag and texts and the message version is
		/// saved; without one, GDPR is off and all texts are empty.
		/// </summary>
		void GetGDPRSettings(JsonObject reply)
		{
            try
            {
                var gdprSettings = reply.GetNamedObject("gdpr", null);

                if(gdprSettings != null)
                {
                    InstanceManager.Environment[m_ns].GDPRManager.GDPREnabled = gdprSettings.GetNamedValue<bool>("is_country_data_protected");
                    InstanceManager.Environment[m_ns].GDPRManager.ConsentTitle = gdprSettings.GetStringValue("consent_title", Log);
                    InstanceManager.Environment[m_ns].GDPRManager.ConsentMessage = gdprSettings.GetStringValue("consent_message", Log);
                    InstanceManager.Environment[m_ns].GDPRManager.ConsentAcceptButtonText = gdprSettings.GetStringValue("button_accept", Log);
                    InstanceManager.Environment[m_ns].GDPRManager.ConsentDenyButtonText = gdprSettings.GetStringValue("button_deny", Log);
                    try
                    {
                        // A missing version is stored as null.
                        var version = gdprSettings.GetStringValue("consent_message_version", Log);
                        InstanceManager.Environment[m_ns].PersistentSettings.GdprLastConsentMessageVersionFromServer = version;
                        Log.Trace(string.Format("Setting to Consent Message Version to {0}", version));
                    }
                    catch(Exception ex)
                    {
                        Log.Error(string.Format("Expect this to fail until 2018-05-25 {0}", ex.ToString()));
                        InstanceManager.Environment[m_ns].PersistentSettings.GdprLastConsentMessageVersionFromServer = null;
                        Log.Trace("Didn't get GDPR Consent Message Version from server!");
                    }
                }
                else
                {
                    InstanceManager.Environment[m_ns].GDPRManager.GDPREnabled = false;
                    InstanceManager.Environment[m_ns].GDPRManager.ConsentMessage = InstanceManager.Environment[m_ns].GDPRManager.ConsentTitle = InstanceManager.Environment[m_ns].GDPRManager.ConsentAcceptButtonText = InstanceManager.Environment[m_ns].GDPRManager.ConsentDenyButtonText = String.Empty;
                    Log.Trace("Don't have any GDPR Settings from server!");
                }
            }
            catch(Exception ex)
            {
                Log.Error("GetGdprSettings", ex);
            }
        }

		/// <summary>
		/// Keeps the first entry per reference_id. Example: A, B, A, C becomes A, B, C. After a
		/// removal i is stepped back so the entry that moved into slot i is checked; index 0 is
		/// never a duplicate, so the unsigned index cannot wrap.
		/// </summary>
		void RemoveDuplicatePlacements(JsonArray arr)
		{
			List<string> plcs = new List<string>();

			for(uint i = 0; i < arr.Count; i++)
			{
				string plc = arr.GetObjectAt(i).GetNamedValue<string>("reference_id");

				if(plcs.Contains(plc))
				{
					arr.RemoveAt((int) i);
					i--;
				}
				else
				{
					plcs.Add(plc);
				}
			}
		}

		/// <summary>
		/// Builds the request on the thread pool. It goes to EndPoint/config with device,
		/// device-info and GDPR data, runs at now plus delay, and carries previous in Cid2 when
		/// that is not blank.
		/// </summary>
		void RequestConfig(TimeSpan delay, string previous=null)
		{
			Task.Run(async () =>
			                   {
                                   var request = InstanceManager.Environment[m_ns].NetworkRequest;

					               MiscUtils.Merge(request.Data, InstanceManager.Environment[m_ns].DeviceId.AsUrlPost()); 
					               MiscUtils.Merge(request.Data, InstanceManager.Environment[m_ns].DeviceInfo.AsUrlPost());
					               MiscUtils.Merge(request.Data, InstanceManager.Environment[m_ns].GDPRManager.AsUrlPost());
                                   
					               request.Url = MiscUtils.UriCombine(InstanceManager.Environment[m_ns].EndPoint, "/config", Log);
					               request.Method = NetworkRequestMethod.POSTJSON;
					               request.RetryCount = InstanceManager.Environment[m_ns].RetryAttemptsNormal;
					               request.RetryPeriod = InstanceManager.Environment[m_ns].DelayForSoftError;
					               request.Group = nsConfig;
					               request.ExpectedContentType = NetworkResultContentType.JSON;

					               if(!string.IsNullOrWhiteSpace(previous))
                                   {
                                       request.Cid2 = previous;
                                   }

					               request.When = DateTime.Now + delay;
					               await netManager.AddRequestAsync(request);
                               });
		}

		/// <summary>
		/// A deferral is taken only when the platform passed event args, and the work waits for
		/// startup first. If the app resumes during that wait, the network is not paused.
		/// </summary>
		void DraleRel_Suspending( object sender, Windows.ApplicationModel.SuspendingEventArgs e )
		{
			try
			{
				Suspending = true;

				Windows.ApplicationModel.SuspendingDeferral deferral = null;

				if(e != null)
				{
					Log.Info("Suspending sdk");
					deferral = e.SuspendingOperation.GetDeferral();
				}

				Task.Run( async () =>
				           {
					           try
					           {
						           // After a failed startup the deferral is completed without
						           // pausing or flushing.
						           await m_ready.Task;

						           if(!m_ready.Task.Result)
						           {
							           deferral?.Complete();
							           return;
						           }

						           if(Suspending)
						           {
							           InstanceManager.Environment[m_ns].NetworkManager.Pause();

							           // A short pause after stopping the queue, before the
							           // database is flushed.
							           await Task.Delay(TimeSpan.FromMilliseconds(300));

							           db.Flush();
						           }

						           Log.Trace("Suspending complete");
                                   
						           db.Flush();

						           if(deferral != null)
						           {
							           deferral.Complete();
						           }
					           }
					           catch(Exception ex)
					           {
						           Log.Error("SDK Task", ex);
					           }
				           });
			}
			catch(Exception ex)
			{
				Log.Error("SDK Suspending", ex);
			}
		}

		/// <summary>
		/// Clearing the flag stops a suspend task that is still waiting from pausing the network.
		/// </summary>
		void DraleRel_Resuming( object sender, EventArgs e )
		{
			try
			{
				Suspending = false;

				InstanceManager.Environment[m_ns].NetworkManager.Resume();

                Log.Info("Resuming sdk ...");
            }
			catch(Exception ex)
			{
				Log.Error("DraleRel_Resuming", ex);
			}
		}

        /// <summary>
        /// Only a placement with a live player can be closed, and only a FlexView template unless
        /// s_allowCloseOfAllAdTypes is set; the close runs on the thread pool.
        /// </summary>
        public void CloseFlexViewAd(string placementId)
        {
            try
            {
                if(!m_adPlayers.ContainsKey(placementId) || m_adPlayers[placementId] == null)
                {
					Log.Error(string.Format("Can't stop Ad because we don't have a player for {0}.", placementId));
					return;
                }

                var request = new RequestAdResponse(m_adPlayers[placementId].Ad.RequestAd, Log);

                if(!request.IsFlexViewTemplate() && !s_allowCloseOfAllAdTypes)
                {
                    Log.Error(string.Format("You can only stop FlexView Ads. {0} is not a FlexView Ad.", placementId));
                    return;
                }

				Task.Run(()=>
				{
					m_adPlayers[placementId].ForceClose();
				});
            }
            catch(Exception ex)
            {
                Log.Error(string.Format("CloseFlexViewAd {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// The timer is created on the UI thread and stops itself on its first tick, so it closes
        /// the ad once. Example: seconds 5 closes the placement's ad about 5 s later.
        /// </summary>
        public void SetFlexViewCloseTimeInSec(string placementId, int seconds)
        {
			try
            {
                Task.Run(async () =>
				                      {
											  await MiscUtils.ExecuteActionInUIThreadAsync(() =>
											  {
												  DispatcherTimer timer = new DispatcherTimer();
												  timer.Interval = TimeSpan.FromSeconds(seconds);
												  timer.Tick += (sender, args) =>
												                          {
																		  try
																		  {
																			  timer.Stop();
																			  CloseFlexViewAd(placementId);
																		  }
																		  catch(Exception ex)
																		  {
																			  Log.Error(ex.ToString());
																		  }
												                          };
												  timer.Start();
											  }, Log);
				                      });
			}
            catch(Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

		/// <summary>
		/// Wraps startup so any exception is logged instead of being lost on the thread pool.
		/// </summary>
		async Task StartInitializationAsync()
		{
			try
			{
				await FinishSDKInitializingOnNewThread();
			}
			catch(Exception ex)
			{
				Log.Error(ex.ToString());
			}
		}
    }
}
