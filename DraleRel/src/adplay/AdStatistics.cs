/*
 * Records one ad's playback statistics and fires its third-party tracking (TPAT) urls within one
 * namespace. The constructor parses the ad's request JSON into a map from tracking key to url
 * list, plus a dedup map that marks each key unfired; ReportTPAT then queues a key's urls through
 * the namespace's network manager at most once per instance. The session methods need SetSession
 * to have been called first. They change the shared AdSession under a single static lock inside a
 * database bulk write, then save it through a session table that is loaded lazily on first use.
 * Dispose sets a flag that the entry points check and log, and it also unsubscribes from
 * request-completion events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Data.Json;
using DraleRel.utils;

namespace DraleRel.adplay
{
    /// <summary>
    /// s_lock is static, so every instance, whatever its namespace, serializes its session and TPAT
    /// updates on the same lock.
    /// </summary>
    internal class AdStatistics : IDisposable
    {
        /// <summary>
        /// Back has no entry here, so a Back action is recorded as a user action but never as a
        /// click.
        /// </summary>
        private static readonly Dictionary<ClickEvent.Action, string> clickMap = new System.Collections.Generic.Dictionary<ClickEvent.Action, string>
        {
            { ClickEvent.Action.Close, "close" },
            { ClickEvent.Action.Download, "download" },
            { ClickEvent.Action.Replay, "replay" },
            { ClickEvent.Action.CTA, "cta" },
            { ClickEvent.Action.Mute, "muted" },
            { ClickEvent.Action.UnMute, "unmuted" }
        };
        /// <summary>
        /// Each action that doReportAction records as a user action; the label is stored with an
        /// empty value.
        /// </summary>
        private static readonly Dictionary<ClickEvent.Action, string> userActionMap = new System.Collections.Generic.Dictionary<ClickEvent.Action, string>
        {
            { ClickEvent.Action.Close, "close" },
            { ClickEvent.Action.Download, "download" },
            { ClickEvent.Action.Replay, "replay" },
            { ClickEvent.Action.CTA, "cta" },
            { ClickEvent.Action.Back, "back" },
            { ClickEvent.Action.Mute, "muted" },
            { ClickEvent.Action.UnMute, "unmuted" }
        };

        /// <summary>
        /// Keys come from the tpat JSON as given, from the fixed legacy names, or take the form
        /// play_percentage_N.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> tpatUrls;
        /// <summary>
        /// Holds one flag per key of tpatUrls, false until that key is fired; ReportTPAT refuses
        /// any key missing here.
        /// </summary>
        private ConcurrentDictionary<string, bool> tpatDedupMap;
        private string id;
        /// <summary>
        /// nsTPAT is the request group put on every TPAT request, so completion events from this
        /// namespace's tracking can be recognised.
        /// </summary>
        private string nameSpace, nsTPAT;

        /// <summary>
        /// Assigned only by SetSession; every session method dereferences it.
        /// </summary>
        private AdSession adSession;
        private NetworkManager netManager;
        private IDiagnosticLog Log = null;
        /// <summary>
        /// Both are loaded by getDbInstance on first use; doReportError can load sessions on its
        /// own, without db.
        /// </summary>
        private DbInstance db = null;
        private DbTable<AdSession> sessions = null;

        private static Object s_lock = new object();

        /// <summary>
        /// Subscribes to the namespace's shared network manager, so Dispose is needed to detach
        /// this instance. ad.RequestAd must parse as a JSON object, or the parse throws out of the
        /// constructor.
        /// </summary>
        public AdStatistics(AdBundle ad, string ns)
        {
            tpatUrls = new ConcurrentDictionary<string, List<string>>();

            id = ad.Id;
            nameSpace = ns;
            nsTPAT = ns + "_sdk_tpat";
            netManager = InstanceManager.Environment[ns].NetworkManager;
            netManager.RequestComplete += NetManager_RequestComplete;
            Log = InstanceManager.Environment[nameSpace].GetLogger<AdStatistics>();
            
            // The dedup map is built from the keys of tpatUrls, so the url map has to be filled
            // first.
            this.makeTpatUrlsMap(ad);
            this.makeTpatDedupMap();
        }

        /// <summary>
        /// When the request has no "tpat" object the map stays empty, and every later ReportTPAT
        /// call is refused.
        /// </summary>
        private void makeTpatUrlsMap(AdBundle ad)
        {
            tpatUrls = new ConcurrentDictionary<string, List<string>>();

            JsonObject adObject = JsonValue.Parse(ad.RequestAd).GetObject();
            JsonObject tpat = adObject.GetNamedObject("tpat", null);
            if (tpat != null )
            {

                // A null ad type and the two zenteza types use the legacy layout with fixed keys
                // and play_percentage checkpoints; every other type takes each array-valued key as
                // is.
                if (ad.AdType == null || ad.AdType == "zenteza_local" ||
                    ad.AdType == "zenteza_streaming") 
                {
                    this.makeLegacyTpatUrlsMap(tpat);
                } 
                else 
                {
                    this.makeFlatTpatUrlsMap(tpat);
                }
            }
        }

        /// <summary>
        /// The key set is fixed from here on; later url reports can only flip these flags.
        /// </summary>
        private void makeTpatDedupMap()
        {
            tpatDedupMap = new ConcurrentDictionary<string, bool>();
            foreach (string tpatKey in tpatUrls.Keys) {
                tpatDedupMap[tpatKey] = false;
            }
        }

        /// <summary>
        /// Values that are not arrays are skipped, e.g. {"clickUrl":["a"],"note":"b"} registers
        /// only clickUrl.
        /// </summary>
        private void makeFlatTpatUrlsMap(JsonObject tpat)
        {
            foreach (string tpatKey in tpat.Keys)
            {
                if (tpat[tpatKey].ValueType == JsonValueType.Array)
                {
                    tpatUrls[tpatKey] = this.extractUrlsInJson(tpat[tpatKey]);
                }
            }
        }

        /// <summary>
        /// Any other keys in the legacy layout are ignored.
        /// </summary>
        private void makeLegacyTpatUrlsMap(JsonObject tpat)
        {
            if (tpat.ContainsKey("play_percentage"))
            {
                this.extractPlayPercentage(tpat["play_percentage"].GetArray());
            }
            this.extractUrlsByKey(tpat, "mute");
            this.extractUrlsByKey(tpat, "unmute");
            this.extractUrlsByKey(tpat, "postroll_click");
            this.extractUrlsByKey(tpat, "postroll_view");
            this.extractUrlsByKey(tpat, "video_close");
        }

        /// <summary>
        /// A present key whose value is not an array still gets registered, with an empty list, so
        /// firing it marks it as used and queues nothing.
        /// </summary>
        private void extractUrlsByKey(JsonObject tpat, string key)
        {
            if (tpat.ContainsKey(key))
            {
                tpatUrls[key] = this.extractUrlsInJson(tpat[key]);
            }
        }

        /// <summary>
        /// Elements that are not strings are dropped, e.g. ["a",1,"b"] gives ["a","b"]; a value
        /// that is not an array gives an empty list.
        /// </summary>
        private List<string> extractUrlsInJson(IJsonValue jsonValue)
        {
            var list = new List<string>();
            if (jsonValue.ValueType == JsonValueType.Array)
            {
                var jsonArray = jsonValue.GetArray();
                if (jsonArray != null)
                {
                    foreach (IJsonValue jsonArrayElement in jsonArray)
                    {
                        if (jsonArrayElement.ValueType == JsonValueType.String)
                        {
                            list.Add(jsonArrayElement.GetString());
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Each element must be an object that has an "urls" array, otherwise GetObject or
        /// GetNamedArray throws out of the constructor.
        /// </summary>
        private void extractPlayPercentage(JsonArray jsonValue)
        {
            if (jsonValue != null)
            {
                foreach (var jv in jsonValue)
                {
                    var jo = jv.GetObject();
                    // The checkpoint is read as a string holding a fraction (with a decimal point,
                    // whatever the device culture) and rounded to a whole percent, e.g. "0.25"
                    // becomes play_percentage_25 and "0.333" becomes play_percentage_33. Two
                    // checkpoints that round to the same percent share a key, and the later one's
                    // urls replace the earlier.
                    int percentage = (int)Math.Round(Convert.ToDouble(MiscUtils.GetNamedValue<string>(jo, "checkpoint"), System.Globalization.CultureInfo.InvariantCulture) * 100);
                    string key = string.Format("play_percentage_{0}", percentage);
                    tpatUrls[key] = this.extractUrlsInJson(jo.GetNamedArray("urls"));
                }
            }
        }

        /// <summary>
        /// Not locked; when the instance is already disposed the check only logs, and the session
        /// is still assigned.
        /// </summary>
        public void SetSession(AdSession session)
        {
            adSession = session;

            CheckDisposed();
        }

        /// <summary>
        /// The type stored here decides whether EndPlay(DateTime) records anything.
        /// </summary>
        public void SetAdType(string adType)
        {
            lock (s_lock)
            {
                doSetAdType(adType);
                CheckDisposed();
            }
        }

        private void doSetAdType(string adType)
        {
            adSession.AdType = adType;
        }

        public void SetAdDuration(TimeSpan duration)
        {
            lock (s_lock)
            {
                doSetAdDuration(duration);
                CheckDisposed();
            }
        }
        /// <summary>
        /// Negative durations are logged and clamped to zero, e.g. minus five seconds is stored as
        /// 0.
        /// </summary>
        private void doSetAdDuration(TimeSpan duration)
        {
            if ( duration.TotalMilliseconds < 0 )
            {
                Log.Warn(string.Format("Bad Set Ad Duration {0}", duration));
                duration = TimeSpan.FromMilliseconds(0);
            }
            adSession.AdDuration = duration;
        }

        public void MarkAdViewCompleted()
        {
            lock (s_lock)
            {
                doMarkAdViewCompleted();
                CheckDisposed();
            }
        }

        private void doMarkAdViewCompleted()
        {
            adSession.IsCompletedView = true;
        }

        /// <summary>
        /// The disposed check is repeated inside doReportError because that method is public and
        /// can be called directly, without this lock.
        /// </summary>
        public void ReportError(string error)
        {
            lock (s_lock)
            {
                if (CheckDisposed())
                {
                    return;
                }

                doReportError(error);
            }
        }

        public void doReportError(string error)
        {
            if (CheckDisposed())
            {
                return;
            }

            // The error is appended in memory first and then persisted, together with the rest of
            // the session.
            adSession.ErrorList.Add(error);
            // Saves through the session table, which is loaded here when no other report has
            // loaded it yet.
            if (sessions == null)
            {
                sessions = InstanceManager.Environment[nameSpace].GetTableSafe<AdSession>("", false);
            }
            sessions.Save(adSession);
        }

        /// <summary>
        /// Returns false when disposed, when the key has no urls, or when it has already fired.
        /// Otherwise it returns true, even if queueing threw.
        /// </summary>
        public async Task<bool> ReportTPAT(string tpatKey)
        {
            CheckDisposed();

            return await doReportTPAT(tpatKey);
        }

        private async Task<bool> doReportTPAT(string tpatKey)
        {
            if (CheckDisposed())
            {
                return false;
            }

            // Requests are built under the lock and queued after it is released, because C# does
            // not allow await inside a lock.
            List<NetworkRequest> reqs = new List<NetworkRequest>();
            try
            {
                lock (s_lock)
                {
                    // A lower-case "clickurl" is redirected to "clickUrl" when that key exists;
                    // otherwise it is looked up unchanged.
                    string newKey = "clickUrl";
                    if ("clickurl".Equals(tpatKey) && tpatDedupMap.ContainsKey(newKey))
                    {
                        tpatKey = newKey;
                    }

                    if (!tpatDedupMap.ContainsKey(tpatKey))
                    {
                        Log?.Error(string.Format("Can't fire TPAT {0} because we didn't get a url for it.", tpatKey));
                        return false;
                    }

                    // If it is repeated
                    if (tpatDedupMap[tpatKey])
                    {
                        Log?.Error(string.Format("Not firing TPAT {0} because we already fired it.", tpatKey));
                        return false;
                    }
                    // The flag is set before any request is queued, so a key whose queueing fails
                    // still counts as fired and cannot be retried here.
                    tpatDedupMap[tpatKey] = true;
                        
                    // build netRequests
                    foreach (string url in tpatUrls[tpatKey])
                    {
                        NetworkRequest request = InstanceManager.Environment[nameSpace].SetDefaultUserAgent(InstanceManager.Environment[nameSpace].NetworkRequest);
                        // %timestamp% becomes a 17-digit local time, from the four-digit year down
                        // to milliseconds.
                        request.Url = url.Replace("%timestamp%", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                        // The group is what NetManager_RequestComplete matches against to pick out
                        // tracking failures.
                        request.Group = nsTPAT;
                        // Retry count and delay come from the namespace's critical-retry and
                        // soft-error settings.
                        request.RetryCount = InstanceManager.Environment[nameSpace].RetryAttemptCritical;
                        request.RetryPeriod = InstanceManager.Environment[nameSpace].DelayForSoftError;
                        reqs.Add(request);
                    }
                }

                if (reqs.Count > 0)
                {
                    foreach (NetworkRequest req in reqs)
                    {
                        // Requests are handed over one at a time, each awaited in turn, in the
                        // order of the url list.
                        await netManager.AddRequestAsync(req);
                    }
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }

            // Exceptions are only logged, so callers see true whether or not every request was
            // queued.
            return true;
        }

        /// <summary>
        /// When registerToClicks is set, the raw event name is also appended to the session's click
        /// list.
        /// </summary>
        public async Task<bool> ReportUserInteraction(string actionEvent, string actionValue, bool registerToClicks)
        {
            CheckDisposed();

            return await doReportUserInteraction(actionEvent, actionValue, registerToClicks);
        }

        private async Task<bool> doReportUserInteraction(string actionEvent, string actionValue, bool registerToClicks)
        {
            try
            {
                // This also loads the session table that the Save inside the lambda relies on.
                await getDbInstance();
                await db.BulkWriteAsync(() =>
                {
                    lock (s_lock)
                    {
                        if (registerToClicks)
                        {
                            adSession.Clicks.Add(actionEvent);
                        }

                        // Actions are grouped by the index of the latest play start; before any
                        // StartPlay the index is -1.
                        int pos = adSession.PlaysStart.Count - 1;
                        if (!adSession.UserActions.ContainsKey(pos))
                        {
                            adSession.UserActions.TryAdd(pos, new System.Collections.Concurrent.ConcurrentDictionary<System.DateTime, System.Collections.Generic.KeyValuePair<string, string>>());
                        }

                        // Entries are keyed by DateTime.Now; a second action on the same clock tick
                        // takes the next free tick.
                        DateTime at = DateTime.Now;
                        while (!adSession.UserActions[pos].TryAdd(at, new KeyValuePair<string, string>(actionEvent, actionValue)))
                        {
                            at = at.AddTicks(1);
                        }
                        sessions.Save(adSession);
                    }
                });
            }
            catch (Exception e)
            {
                Log?.Error(e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Translates the action through the two maps, so actions that are in neither map still
        /// save the session but add nothing to it.
        /// </summary>
        public async Task<bool> ReportAction(ClickEvent.Action action)
        {
            CheckDisposed();
            return await doReportAction(action);
        }

        private async Task<bool> doReportAction(ClickEvent.Action action)
        {
            try
            {
                await getDbInstance();
                await db.BulkWriteAsync(() =>
                {
                    lock (s_lock)
                    {
                        if (clickMap.ContainsKey(action))
                        {
                            adSession.Clicks.Add(clickMap[action]);
                        }

                        if (userActionMap.ContainsKey(action))
                        {
                            int pos = adSession.PlaysStart.Count - 1;
                            if (!adSession.UserActions.ContainsKey(pos))
                            {
                                adSession.UserActions.TryAdd(pos, new ConcurrentDictionary<DateTime, KeyValuePair<string, string>>());
                            }

                            DateTime at = DateTime.Now;
                            while (!adSession.UserActions[pos].TryAdd(at, new KeyValuePair<string, string>(userActionMap[action], string.Empty)))
                            {
                                at = at.AddTicks(1);
                            }
                        }

                        // Every Download or CTA overwrites DownloadClicked, so only the latest
                        // such click time is kept.
                        if (action == ClickEvent.Action.Download || action == ClickEvent.Action.CTA)
                        {
                            adSession.DownloadClicked = DateTime.Now;
                        }

                        sessions.Save(adSession);
                    }
                });
            }
            catch (Exception e)
            {
                Log?.Error(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the database and the session table together, the first time only; later calls
        /// reuse both.
        /// </summary>
        private async Task getDbInstance()
        {
            if (db == null)
            {
                db = await InstanceManager.Environment[nameSpace].GetDbSafeAsync();
                sessions = InstanceManager.Environment[nameSpace].GetTableSafe<AdSession>("", false);
            }
        }

        /// <summary>
        /// Appends a start time. That sets the bucket for later user actions and the base that
        /// EndPlay(DateTime) measures from.
        /// </summary>
        public async Task<bool> StartPlay()
        {
            CheckDisposed();

            return await doStartPlay();
        }

        private async Task<bool> doStartPlay()
        {
            try
            {
                CheckDisposed();
                await getDbInstance();
                await db.BulkWriteAsync(() =>
                {
                    lock (s_lock)
                    {
                        adSession.PlaysStart.Add(DateTime.Now);
                        sessions.Save(adSession);
                    }    
                });
            }
            catch (Exception e)
            {
                Log?.Error(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stamps the current time as the session's EndTime, replacing any value stored earlier.
        /// </summary>
        public async Task<bool> ContinuePlay()
        {
            CheckDisposed();

            return await doContinuePlay();
        }

        private async Task<bool> doContinuePlay()
        {
            try
            {
                await getDbInstance();
                await db.BulkWriteAsync(() =>
                {
                    lock (s_lock)
                    {
                        adSession.EndTime = DateTime.Now;
                        sessions.Save(adSession);
                    }
                });
            }
            catch (Exception e)
            {
                Log?.Error(e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Records a duration measured from the last play start up to endTime.
        /// </summary>
        public async Task<bool> EndPlay(DateTime endTime)
        {
            CheckDisposed();

            return await doEndPlay(endTime);
        }

        /// <summary>
        /// Records the given duration directly.
        /// </summary>
        public async Task<bool> EndPlay(TimeSpan videoDuration)
        {
            CheckDisposed();

            return await doEndPlay(videoDuration);
        }

        private async Task<bool> doEndPlay(DateTime timeEnd)
        {
            try
            {
                // Only the two mraid ad types are recorded; every other type, including a null
                // one, returns false with nothing saved.
                if( adSession.AdType != "zenteza_mraid" && 
                    adSession.AdType != "third_party_mraid")
                {
                    return false;
                }

                await getDbInstance();
                await db.BulkWriteAsync(() =>
                {
                    lock (s_lock)
                    {
                        // A mismatch between ends and starts is only logged; the duration is still
                        // appended.
                        if (adSession.PlaysDuration.Count >= adSession.PlaysStart.Count)
                        {
                            Log.Error("Call to EndPlay Count {0} > StartPlay {1}", adSession.PlaysDuration.Count, adSession.PlaysStart.Count);
                        }

                        // Measured from the most recent play start; Last() throws if no play was
                        // started, and the exception is caught, logged and returns false below.
                        var duration = TimeSpan.FromMilliseconds((timeEnd - adSession.PlaysStart.Last()).TotalMilliseconds);
                        // E.g. a play started at 10:00:00 and ended at 10:00:30 appends 30
                        // seconds.
                        adSession.PlaysDuration.Add(duration);
                        sessions.Save(adSession);
                    }
                });
            }
            catch (Exception e)
            {
                Log?.Error(e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike the DateTime overload, this one records the duration for any ad type.
        /// </summary>
        private async Task<bool> doEndPlay(TimeSpan videoDuration)
        {
            try
            {
                await getDbInstance();
                await db.BulkWriteAsync(() =>
                {
                    lock (s_lock)
                    {
                        if (adSession.PlaysDuration.Count >= adSession.PlaysStart.Count)
                        {
                            Log.Error("Call to EndPlay Count {0} > StartPlay {1}", adSession.PlaysDuration.Count, adSession.PlaysStart.Count);
                        }

                        // Negative durations are logged and stored as zero, the same rule
                        // doSetAdDuration applies.
                        if (videoDuration.TotalMilliseconds < 0)
                        {
                            Log.Warn(string.Format("doEndPlay Bad videoDuration {0}", videoDuration));
                            videoDuration = TimeSpan.FromMilliseconds(0);
                        }
                        adSession.PlaysDuration.Add(videoDuration);
                        sessions.Save(adSession);
                    }
                });
            }
            catch (Exception e)
            {
                Log?.Error(e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every instance in a namespace shares one group name, so each subscribed instance logs
        /// each failed tracking request; any other result or group is ignored.
        /// </summary>
        void NetManager_RequestComplete(object sender, DraleRel.NetworkResult e)
        {
            try
            {
                if (e.Group == nsTPAT && e.Result == DraleRel.NetworkResultStatus.ERROR)
                {
                    Log.Warn("Request fails: " + e.Group + " - " + e.Data);
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Logs the calling member's name when disposed and returns the flag. Only the TPAT and
        /// error paths return early on it; the other entry points carry on.
        /// </summary>
        private bool CheckDisposed([CallerMemberName] string callerName = null)
        {
            if (m_disposed)
            {
                Log?.Error(string.Format("Calling AdStatistics from {0} when already disposed.", callerName));
            }

            return m_disposed;
        }

        /// <summary>
        /// Sets the flag and leaves the shared network manager's RequestComplete; the session stays
        /// in place.
        /// </summary>
        public void Dispose()
        {
            m_disposed = true;
            netManager.RequestComplete -= NetManager_RequestComplete;
        }

        /// <summary>
        /// Set by Dispose and never cleared.
        /// </summary>
        private bool m_disposed;
    }
}
