/*
 * Keeps a persisted queue of HTTP requests, sends them in the background and reports each final
 * outcome through RequestComplete. The constructor finishes setup on a worker task and then
 * completes the ready task; every public async method awaits it and throws
 * InvalidOperationException when setup failed. Scheduling runs through ping: it first deletes DONE
 * records whose keep time has passed and fails requests past BestBefore, then sends due NEW
 * requests up to Concurrency, or else arms a timer for the next due one. Each finished request is
 * rescheduled for retry or marked DONE, and ping runs again to fill the freed slot. The nextClean
 * and nextExpire fields, shared by these paths, hold the next times ping must clean or expire.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.Data.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DraleRel.utils;
using System.Net;
using System.IO;
using System.IO.Compression;
using Windows.Storage.FileProperties;
using System.Text;

namespace DraleRel {
    /// <summary>
    /// Owns the request table for one environment namespace and is the only place that moves
    /// records between NEW, SENT and DONE in the code shown here.
    /// </summary>
    internal class NetworkManager {
        private IDiagnosticLog Log;

        /// <summary>
        /// Number of requests handed to ExecuteRequest whose completion has not yet been written
        /// back. It rises when a request is sent in ping and falls inside the completion's write
        /// block, so Concurrency - reqRunning is the number of free slots.
        /// </summary>
        private int reqRunning = 0;
        /// <summary>
        /// Completed once by the constructor's worker task: true after startup succeeds, false if
        /// it throws. Public methods await it, so calls made before setup ends wait instead of
        /// touching a null db or table.
        /// </summary>
        private TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();

        /// <summary>
        /// Maximum number of requests in flight at once. If it is lowered below reqRunning, Take
        /// gets a negative count and sends nothing until enough requests finish.
        /// </summary>
        public int Concurrency { get; set; } = 1;

        /// <summary>
        /// How long a DONE record, and any file it owns, is kept after completion or expiry before
        /// clean deletes it; a completion at 12:00 with the default is deleted at the first clean
        /// run at or after 12:05.
        /// </summary>
        public TimeSpan Expiration { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// While set, ping returns at once, so no cleaning, expiring or sending happens; Resume
        /// clears it and runs one catch-up ping.
        /// </summary>
        private bool paused;

        private DbInstance db;
        private DbTable<NetworkRequest> table;

        /// <summary>
        /// Earliest When among DONE records, i.e. the next time clean has work; DateTime.MaxValue
        /// means nothing is waiting to be deleted.
        /// </summary>
        private DateTime nextClean = DateTime.MaxValue;
        /// <summary>
        /// Earliest BestBefore still tracked for expiry; DateTime.MaxValue means none.
        /// AdjustNextEpire both moves it and arms the timer that wakes ping at that moment.
        /// </summary>
        private DateTime nextExpire = DateTime.MaxValue;

        /// <summary>
        /// Namespace key used both to look up this manager's environment (logger, database, table)
        /// and as the name of the local-storage folder that holds downloaded files.
        /// </summary>
        private string ns;

        /// <summary>
        /// Name of the table index queried by group in the find and cancel methods.
        /// </summary>
        private const string k_cid1 = "cid1";

        /// <summary>
        /// Cap on the exponent of the progressive backoff, so the retry delay grows to at most 2^5
        /// = 32 times RetryPeriod before the MaxBackoffPeriod limit is applied.
        /// </summary>
        private readonly int MAX_DELAY_EXP = 5;

        public event EventHandler<NetworkResult> RequestComplete;

        /// <summary>
        /// When set, ping does nothing, so requests can be added and inspected without any sending
        /// or timers firing.
        /// </summary>
        internal static bool s_dontPingDuringUnitTests;

        /// <summary>
        /// Optional listener that receives a text dump of each successful HTTP exchange, first the
        /// request (isRequest true) and then the response (isRequest false).
        /// </summary>
        internal static event DebugJsonDelegate s_sendJsonDebugInfo;
        internal delegate void DebugJsonDelegate(string message, bool isRequest);

        /// <summary>
        /// Returns before the database is open; the rest of setup runs on a worker task and signals
        /// completion through ready. With isPaused true, the first ping after setup does nothing
        /// until Resume is called.
        /// </summary>
        public NetworkManager(string ns, bool isPaused = false) {
            paused = isPaused;
            Log = InstanceManager.Environment[ns]
                .GetLogger<NetworkManager>();
            this.ns = ns;

            // Setup order matters: orphaned SENT requests are reset, both wake-up times are
            // computed, ready is completed, and only then does ping run, because ping itself
            // awaits ready.
            Task.Run(async () => {
                // Lazy init
                db = await InstanceManager.Environment[ns].GetDbSafeAsync();
                // These two assignments are made before ready completes, so any code that awaits
                // ready sees them set.
                table = InstanceManager.Environment[ns]
                    .GetTableSafe<NetworkRequest>();

                try {

                    // Handle requests that left in SENT state
                    // They should be treated as requests to retry
                    db.BulkWrite(() => {
                        // Selects SENT records with When from DateTime.MinValue to now through the
                        // StateWhen index. These were in flight when the app last stopped and have
                        // no pending completion, so they are put back to NEW to be sent again.
                        foreach (NetworkRequest request in table
                            .IndexQuery<NetworkRequestState, DateTime>(
                                "StateWhen")
                            .LessThan(NetworkRequestState.SENT, DateTime.Now, true)
                            .GreaterThan(NetworkRequestState.SENT,
                                DateTime.MinValue, true)
                            .ToList()) {
                            request.State = NetworkRequestState.NEW;
                            table.Save(request);
                        }
                    });

                    // Adjust nextClean/nextExpire
                    AdjustNextClean();
                    // Passing null makes AdjustNextEpire look up the earliest future BestBefore
                    // itself and arm a timer for it.
                    AdjustNextEpire(null, DateTime.Now);

                    ready.SetResult(true);

                    // Force a ping to get things thing woking after
                    // initialization
                    ping();

                    // Network state change handling
                    NetworkInformation.NetworkStatusChanged +=
                        NetworkInformation_NetworkStatusChanged;
                } catch (Exception e) {
                    // A false result makes every later public async call throw
                    // InvalidOperationException; the manager does not retry setup.
                    ready.SetResult(false);
                    Log.Fatal("NetworkManager startup", e);
                }
            });
        }

        /// <summary>
        /// Persists the request, lets its BestBefore pull the expiry wake-up earlier, then pings so
        /// it can be sent at once if it is already due. Throws InvalidOperationException if setup
        /// failed.
        /// </summary>
        public async Task AddRequestAsync(NetworkRequest request) {
            if (! await ready.Task) {
                throw new InvalidOperationException(
                    "Network Manager startup error");
            }

            // The record must be stored before ping runs, because ping finds work only through the
            // table's StateWhen index.
            await table.SaveAsync(request);

            // New request sheduled, adjust next ready request
            AdjustNextEpire(request.BestBefore, DateTime.Now);

            ping();
        }

        /// <summary>
        /// PauseManager ticks on the network manager. (Useful for stopping
        /// all polling during init)
        /// </summary>
        public void Pause() {
            // Only blocks new ping runs; requests already sent keep running and their completions
            // are still written back.
            paused = true;
        }

        /// <summary>
        /// PauseManager ticks on the network manager. (Useful for stopping
        /// all polling during init)
        /// </summary>
        public void Resume() {
            // Ping only runs if setup has already succeeded; otherwise ping runs at the end of
            // setup anyway.
            if (paused) {
                paused = false;

                // Ticks were paused, trigger catch up on pending ticks
                if (ready.Task.IsCompleted && ready.Task.Result) {
                    ping();
                }
            }
        }

        /// <summary>
        /// Retails downloaded file, so it won't be cleaned on CleanAll() call
        /// or after expiration time as requests outside of “current set” of
        /// ads do
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="requestId">Request identifier.</param>
        public async Task RetainFileAsync(string requestId) {
            // Marks a finished file download as kept, so clean deletes its record but leaves the
            // file on disk.
            if (!await ready.Task) {
                throw new InvalidOperationException(
                    "Network Manager startup error");
            }

            // Update request entity, so requeted as kept
            await db.BulkWriteAsync(() => {
                // All checks run inside the write block so the state read and the save act on the
                // same record; any thrown ArgumentException or InvalidOperationException
                // propagates out of the awaited BulkWriteAsync.
                NetworkRequest request = table.LoadByKey<string>(requestId);
                if (request == null) {
                    throw new ArgumentException("Invalid request id provided",
                        "requestId");
                }
                if (!request.AsFile) {
                    throw
                        new ArgumentException(
                            "Cannot retain non file based request");
                }
                if (request.State != NetworkRequestState.DONE) {
                    throw new InvalidOperationException(
                        "Cannot be applied for not completed request");
                }
                request.KeepFile = true;
                table.Save(request);
            });
        }

        /// <summary>
        /// Returns ids of requests in the group that are not DONE. A null cid matches any Cid and a
        /// null or whitespace cid2 matches any Cid2, so FindActiveRequestsByCidsAsync(g) lists
        /// every unfinished request in group g.
        /// </summary>
        public async Task<List<string>> FindActiveRequestsByCidsAsync(string group,
                string cid = null, string cid2 = null) {
            if (!await ready.Task) {
                throw new InvalidOperationException(
                    "Network Manager startup error");
            }

            // Query errors are logged and whatever ids were collected so far are returned, so
            // callers get a possibly empty list instead of an exception.
            List<string> ids = new List<string>();
            try {
                foreach (NetworkRequest req in
                    await table.IndexQueryByKey(k_cid1, group).ToListAsync()) {
                    if (req.State != NetworkRequestState.DONE) {
                        if (cid == null || req.Cid == cid) {
                            if (string.IsNullOrWhiteSpace(cid2) ||
                                req.Cid2 == cid2) {
                                ids.Add(req.Id);
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                Log.Error(
                    $"FindActiveRequestsByCidsAsync {e.ToString()}");
            }

            return ids;
        }

        /// <summary>
        /// Returns the When of every unfinished request in the group, in index order. Unlike the id
        /// lookup above, query errors here propagate to the caller.
        /// </summary>
        public async Task<List<DateTime>> FindActiveRequestScheduleByGroup(
            string group) {
            if (!await ready.Task) {
                throw new InvalidOperationException(
                    "Network Manager startup error in FindActiveRequestScheduleByGroup");
            }

            List<DateTime> times = new List<DateTime>();

            foreach (NetworkRequest req in
                await table.IndexQueryByKey(k_cid1, group).ToListAsync()) {
                // Both NEW and SENT records count as unfinished, so a request being sent right now
                // still appears with its scheduled time.
                if (req.State != NetworkRequestState.DONE) {
                    times.Add(req.When);
                }
            }

            return times;
        }

        /// <summary>
        /// Removes all requests that pending exection
        /// Why not use async indexes instead? Well, to avoid redundant lookups
        /// </summary>
        /// <returns>Number of canceled requests</returns>
        public async Task<int> CancelAllRequests() {
            // Deletes every record the StateWhen index yields from the lowest state and
            // DateTime.MinValue upward, whatever its state, then compacts the table, and returns
            // how many were deleted.
            if (!await ready.Task) {
                throw new InvalidOperationException(
                    "Network Manager startup error");
            }

            int res = 0;
            await db.BulkWriteAsync(() => {
                foreach (NetworkRequest request in table
                    .IndexQuery<NetworkRequestState, DateTime>("StateWhen")
                    .GreaterThan(default(NetworkRequestState), DateTime.MinValue,
                        true)
                    .ToList()) {
                    // A request already in flight loses its record here; its completion later
                    // finds no record, sends no notification, and only frees its concurrency slot.
                    res+= 1;
                    table.DeleteByKey<string>(request.Id);
                }
                table.Compact();
            });

            return res;
        }

        /// <summary>
        /// Deletes only NEW requests in the group scheduled strictly after now, leaving due,
        /// in-flight and finished ones; returns how many were deleted. A request with When equal to
        /// now is kept.
        /// </summary>
        public async Task<int> CancelNewRequestByGroup(string group,
                                                       DateTime now) {
            if (!await ready.Task) {
                throw new InvalidOperationException(
                    "Network Manager startup error");
            }

            int res = 0;
            await db.BulkWriteAsync(() => {
                foreach (NetworkRequest request in table
                    .IndexQueryByKey<string>(k_cid1, group)
                    .ToList()) {
                    if (request.State == NetworkRequestState.NEW
                        && request.When > now) {
                        res += 1;
                        table.DeleteByKey<string>(request.Id);
                    }
                }
            });

            return res;
        }

        /// <summary>
        /// Dumps requests content to json
        /// </summary>
        /// <returns>Content dump to send to server</returns>
        public JsonObject DumpContent() {
            // Builds a diagnostic snapshot of the queue plus the current settings and wake-up
            // times. Unlike the async methods it does not wait for ready, so it reads db and table
            // directly.
            var o = new JsonObject();

            List<NetworkRequest> reqs = null;
            // This will queue access to db
            // and will not perform simultanious writes in parallel
            db.BulkRead(() => {
                // Reads every record the StateWhen index yields from (NEW, DateTime.MinValue)
                // onward inside a read block, and builds the JSON after the block so the database
                // is held only for the query.
                reqs = table
                    .IndexQuery<NetworkRequestState, DateTime>(
                        "StateWhen").GreaterThan(
                        NetworkRequestState.NEW,
                        DateTime.MinValue, true)
                    .ToList();
            });

            JsonArray requests = new JsonArray();
            foreach (NetworkRequest r in reqs) {
                requests.Add(r.ToJsonObject());
            }
            o.Add("Requests", requests);
            o.Add("ExpirationSpan",
                JsonValue.CreateStringValue(Expiration.ToString()));
            o.Add("Concurrency",
                JsonValue.CreateNumberValue(Concurrency));
            o.Add("nextClean",
                JsonValue.CreateStringValue(nextClean.ToString()));
            o.Add("nextExpire",
                JsonValue.CreateStringValue(nextExpire.ToString()));

            return o;
        }

        /// <summary>
        /// Loads one request by id; an unknown id throws ArgumentException rather than returning
        /// null.
        /// </summary>
        public async Task<NetworkRequest> GetRequestAsync(string requestId) {
            if (!await ready.Task) {
                throw new InvalidOperationException(
                    "Network Manager startup error");
            }

            NetworkRequest r =
                await table.LoadByKeyAsync(requestId);
            if (r == null) {
                throw new ArgumentException("Invalid request id provided",
                    "requestId");
            }

            return r;
        }

        /// <summary>
        /// Changes only When, so the state is kept: a NEW request simply moves in the schedule. An
        /// unknown id is ignored silently. The ping afterwards lets an earlier time take effect at
        /// once.
        /// </summary>
        public async Task RescheduleRequestAsync(string requestId,
                                                 DateTime newWhen) {
            if (!await ready.Task) {
                throw new InvalidOperationException(
                    "Network Manager startup error");
            }

            await db.BulkWriteAsync(() => {
                NetworkRequest r = table.LoadByKey<string>(requestId);
                if (r != null) {
                    r.When = newWhen;
                    // The save is waited on synchronously because the write block takes a
                    // synchronous action.
                    table.SaveAsync(r).GetAwaiter().GetResult();
                }
            });

            // Force a ping 
            ping();
        }

        /// <summary>
        /// Network status change signal
        /// </summary>
        /// <param name="sender">Sender</param>
        private void NetworkInformation_NetworkStatusChanged(object sender) {
            try {
                Log.Info("Network Status Changed");
                ping(); // Giv'em a ring
            }
            catch (Exception e) {
                // Uses ?. so a failure cannot throw again from logging.
                Log?.Error(e.ToString());
            }
        }

        /// <summary>
        /// The scheduler. Each run handles due cleaning and expiry, then either sends due requests
        /// into free slots or arms a timer for the next future request. Callers do not await it;
        /// failures are logged and the next ping starts fresh.
        /// </summary>
        private async Task ping() {
            // Awaiting ready lets a ping fired before setup ends wait instead of using a null
            // table.
            if (paused || !await ready.Task) return;

            if (s_dontPingDuringUnitTests) return;

            try {

                // One timestamp is used for the whole pass, so the clean, expire and send checks
                // agree on what is due.
                DateTime now = DateTime.Now;

                // First process expire times
                if (nextClean <= now) { await clean(); }

                // Expiry runs before sending, so a request past its BestBefore is reported as an
                // error instead of being sent late.
                if (nextExpire <= now) { await expire(now); }

                // Selection, the move to SENT and the slot count all happen in one write block, so
                // two pings running close together cannot both pick the same NEW record.
                await db.BulkWriteAsync(() => {
                    // Due requests are the records the StateWhen index yields up to (NEW, now),
                    // inclusive of requests whose When equals now.
                    IEnumerable<NetworkRequest> reqs = table
                        .IndexQuery<NetworkRequestState, DateTime>("StateWhen")
                        .LessThan(
                            NetworkRequestState.NEW, now, true)
                        .ToList();

                    int len = reqs.Count();

                    if (len == 0) {
                        // Nothing to do now, wake up when the next request is due
                        try {
                            // Looks for the first NEW request scheduled within the next year;
                            // requests further out get no timer here and are picked up by a later
                            // ping.
                            IEnumerable<NetworkRequest> nextReqs = table
                                            .IndexQuery<NetworkRequestState, DateTime>(
                                                "StateWhen")
                                            .GreaterThan(
                                                NetworkRequestState.NEW, now, true)
                                            .LessThan(NetworkRequestState.NEW,
                                                now + TimeSpan.FromDays(365), true)
                                            .ToList();
                            if (nextReqs.Count() > 0) {
                                // Takes the first record in index order, which is the one due
                                // soonest. Task.Delay rejects delays over int.MaxValue
                                // milliseconds (about 24.8 days), so longer waits become a 24 hour
                                // wake-up that simply checks again.
                                TimeSpan next = nextReqs.ElementAt(0).When - now;
                                if (next.TotalMilliseconds < 0 ||
                                    next.TotalMilliseconds > int.MaxValue) {
                                    next = TimeSpan.FromHours(24);
                                }
                                // The timer is not cancelled when other pings run first, so extra
                                // wake-ups can occur; a ping with nothing due just arms another
                                // timer.
                                Task.Delay(next)
                                    .ContinueWith(task => ping());
                            }
                        }
                        catch (Exception e) {
                            Log.Error("Network Manager Ping Futures", e);
                        }
                    }
                    else {
                        // Have something to do ...do it
                        #region Check Network Connection
                        try {
                            // A null profile means there is no internet connection profile at all,
                            // and is treated the same as connectivity level None.
                            ConnectionProfile internetConnectionProfile =
                                                NetworkInformation.GetInternetConnectionProfile();
                            var conn = NetworkConnectivityLevel.None;


                            if (internetConnectionProfile != null) {
                                conn = internetConnectionProfile.GetNetworkConnectivityLevel();
                            }

                            // - If no internet access is available there is no need to carry on.
                            if (conn == NetworkConnectivityLevel.None) {
                                Log.Trace($"No connection, skipping network tick");
                                // Exits only the write block: due requests stay NEW and are sent
                                // by the ping that follows a network status change or another
                                // wake-up.
                                return;
                            }
                        }
                        catch (Exception e) {
                            // If the status cannot be read, sending goes ahead anyway rather than
                            // stalling the queue.
                            Log.Error("Can't get network status", e);
                        }
                        #endregion
                        // Packing as many request as allowed
                        foreach (NetworkRequest req in reqs
                            .Take(Math.Min(len, Concurrency - reqRunning))
                            .ToList()) {

                            // Example: Concurrency 3, reqRunning 1 and 5 due requests give
                            // Take(Math.Min(5, 2)), so two are sent and the other three wait for a
                            // completion ping.
                            Log.Trace($"=> {req.Url}");
                            // Updating request as being sent       
                            req.State = NetworkRequestState.SENT;
                            // Saved as SENT before sending, so later pings skip it and a restart
                            // turns it back to NEW in the constructor.
                            table.Save(req);

                            // The continuation writes the outcome back in a new write block, then
                            // fires notifications and pings again to use the freed slot.
                            ExecuteRequest(req).ContinueWith(async t => {
                                Log.Trace($"<= {req.Url}");
                                List<NetworkResult> completed =
                                    new List<NetworkResult>();

                                await db.BulkWriteAsync(() => {
                                    // The record is reloaded because it may have been deleted or
                                    // changed while the request was running.
                                    NetworkRequest r = table.LoadByKey(req.Id);
                                    // Check to see if we're is being
                                    // re-scheduled (i.e. cancelled)
                                    if (r != null &&
                                        r.State != NetworkRequestState.DONE) {
                                        // A server-supplied Retry-After does not use up a retry
                                        // pass; only retries without one move RetryPass forward.
                                        if (t.Result.RetryAfter == 0) {
                                            r.RetryPass++;
                                        }

                                        // An ERROR is retried while RetryPass is below
                                        // RetryCount, so a RetryCount of zero is never retried.
                                        // FAILED results skip this branch, so they are never
                                        // retried.
                                        if (
                                            t.Result.Result ==
                                            NetworkResultStatus.ERROR &&
                                            r.RetryPass < r.RetryCount) {
                                            // Retry request
                                            r.State = NetworkRequestState.NEW;
                                            // A Retry-After delay from the server takes precedence
                                            // over both backoff modes.
                                            if (t.Result.RetryAfter > 0) {
                                                r.When = DateTime.Now +
                                                    TimeSpan.FromSeconds(
                                                        t.Result.RetryAfter);
                                            }
                                            else if (r.ProgressiveBackoffEnabled) {
                                                // Example: RetryPeriod 10 s gives 10 s after pass 1,
                                                // 20 s after pass 2 and 40 s after pass 3; from pass
                                                // 6 on the exponent stays at 5, so the delay is 320
                                                // s, then cut to MaxBackoffPeriod if that is
                                                // shorter.
                                                TimeSpan backoff = TimeSpan.FromSeconds(r.RetryPeriod.TotalSeconds * System.Math.Pow(2, Math.Min(r.RetryPass - 1, MAX_DELAY_EXP)));
                                                if (backoff > r.MaxBackoffPeriod) {
                                                    backoff = r.MaxBackoffPeriod;
                                                }
                                                r.When = DateTime.Now + backoff;
                                            }
                                            else {
                                                r.When =
                                                    DateTime.Now + r.RetryPeriod;
                                            }
                                        }
                                        else {
                                            // Done
                                            r.State = NetworkRequestState.DONE;
                                            // A DONE record is kept for Expiration so callers can
                                            // still read it, and is then deleted by clean.
                                            r.When = DateTime.Now + Expiration;

                                            // Bring the next clean forward if needed
                                            if (nextClean > r.When) {
                                                nextClean = r.When;
                                            }
                                        }

                                        // Saved before the notifications fire, so a handler that
                                        // looks up the request sees its final state.
                                        table.Save(r);

                                        // Listeners hear about every final result: success, a
                                        // FAILED that is not retried, or the last retry.
                                        // Intermediate ERROR results that are rescheduled are not
                                        // reported.
                                        if (t.Result.Result !=
                                            NetworkResultStatus.ERROR
                                            || r.RetryPass >= r.RetryCount) {
                                            completed.Add(t.Result);
                                        }
                                    }

                                    // The slot is freed even when the record was deleted or
                                    // already DONE, so the count matches the requests actually
                                    // running.
                                    reqRunning -= 1;
                                });
                                // All lock are removed ...time to send notifications

                                foreach (NetworkResult netResult in
                                    completed) {
                                    // Handlers are called after the write block has ended, so a
                                    // handler that calls back into this manager does not wait on
                                    // the database.
                                    FireNetworkResult(netResult);
                                }

                                // Requests are processed reining slots for other
                                // requests to be sent out
                                ping();
                            }
                            );
                            // Counted as soon as the continuation is attached, within the same
                            // write block, so later pings see the slot as used.
                            ++reqRunning;
                        }
                    }
                });
            }
            catch (Exception e) {
                // Any failure in the pass is only logged; the queue resumes at the next ping.
                Log.Error("Network Manager Ping", e);
            }
        }

        /// <summary>
        /// Expires request which have reach expiration date (BestBefore
        /// reached). This requests are emitted as unsuccessful
        /// </summary>
        /// <param name="now">Current time</param>
        private async Task expire(DateTime now) {
            // Fails unfinished requests whose BestBefore is at or before now: they are marked DONE
            // and reported as ERROR, then the next expiry time is looked up.
            IEnumerable<NetworkRequest> expiredReqs = null;

            await db.BulkWriteAsync(() => {
                var q = table
                    .IndexQuery<DateTime>("BestBefore")
                    .LessThan(now, true);

                // The state filter is applied after the index query, because the BestBefore index
                // alone does not tell DONE records apart.
                expiredReqs = q.ToList().Where(
                    request => request.State != NetworkRequestState.DONE)
                    .ToList();

                foreach (NetworkRequest request in expiredReqs) {
                    if (request.State != NetworkRequestState.DONE) {
                        // Fake completion, so request auto-cleaning is triggered
                        request.State = NetworkRequestState.DONE;
                        // Marking them DONE with a keep time puts them on the same cleanup path as
                        // completed requests and pulls nextClean earlier if needed.
                        request.When = DateTime.Now + Expiration;
                        if (nextClean > request.When) {
                            nextClean = request.When;
                        }
                        table.Save(request);
                    }
                }
            });

            foreach (NetworkRequest request in expiredReqs) {
                NetworkResult netResult = new NetworkResult() {
                    Id = request.Id,
                    Cid = request.Cid,
                    Cid2 = request.Cid2,
                    Group = request.Group,
                    Result = NetworkResultStatus.ERROR
                };

                // Notifications fire after the write block has ended, each carrying only the
                // request ids and an ERROR status with no data.
                FireNetworkResult(netResult);
            }

            // Passing null makes AdjustNextEpire reset nextExpire and arm the timer for the next
            // future BestBefore.
            AdjustNextEpire(null, now);
        }

        /// <summary>
        /// Removes requests which have reach expiration time.This only applies
        /// to *DONE requests (once request complete of failed it has resides
        /// for undefined about of time.This is design so client can check
        /// response at any time and cannot be forced to do so)
        /// Also removes file leftovers
        /// </summary>
        private async Task clean() {
            // Stage 1: Remove expired requests
            List<NetworkRequest> reqs = null;

            // Stage 1 runs inside the write block; stage 2 works on the list of deleted records
            // after the block has ended.
            await db.BulkWriteAsync(() => {
                // Get all OLD requests
                reqs = table
                    .IndexQuery<NetworkRequestState, DateTime>("StateWhen")
                    .GreaterThan(NetworkRequestState.DONE, DateTime.MinValue,
                        true)
                    .LessThan(NetworkRequestState.DONE, DateTime.Now, true)
                    .ToList();

                // Selects DONE records with When from DateTime.MinValue to now, i.e. those whose
                // Expiration keep time has run out.
                foreach (NetworkRequest request in reqs.ToList()) {
                    // In tandem with old records remove files associated
                    table.DeleteByKey(request.Id);
                }
            });

            // Stage 2: Remove files used by old requests
            if (reqs.Count > 0) {
                // File deletion is not awaited, so clean returns once the records are gone and the
                // file I/O runs on a worker task.
                Task.Run(async () => {
                    foreach (NetworkRequest req in reqs.ToList()) {
                        // Skip requests, we has been notified to keep file longer that non standard time
                        if (!req.AsFile || req.KeepFile) {
                            continue;
                        }

                        StorageFolder localFolder =
                            ApplicationData.Current.LocalFolder;
                        try {
                            StorageFolder nsFolder =
                                await localFolder.CreateFolderAsync(this.ns,
                                    CreationCollisionOption.OpenIfExists);

                            // The file name is built the same way as in ExecuteRequest, so the
                            // record's Id and URL extension find the file that was written there.
                            String fileFolderName = "";
                            if (req.LocalCacheFileFolderName != String.Empty) {
                                // Use default subfolder path, where downloaded files are stored
                                StorageFolder subFolder =
                                    await nsFolder.CreateFolderAsync(
                                        req.LocalCacheFileFolderName,
                                        CreationCollisionOption.OpenIfExists);

                                fileFolderName =
                                    req.LocalCacheFileFolderName +
                                    System.IO.Path.DirectorySeparatorChar;

                                nsFolder = subFolder;
                            }
                            string fileName =
                                fileFolderName + req.Id +
                                Path.GetExtension(req.Url);

                            // Filename can contain bad characters when using absolute
                            // file url, so we need to remove those
                            fileName = MiscUtils.FixBadFilenameChars(fileName);

                            StorageFile file =
                                await nsFolder.GetFileAsync(fileName);
                            await file.DeleteAsync();
                        }
                        catch (FileNotFoundException e) {
                            // A missing file is expected, for example when the download failed
                            // before anything was written, so it is only a warning.
                            Log.Warn("Missing file to delete", e);
                        }
                        catch (Exception e) {
                            Log.Error("Error deleting file", e);
                        }
                    }
                });
            }

        }

        /// <summary>
        /// Recalculates time for next clean
        /// </summary>
        private void AdjustNextClean() {
            // Sets nextClean to the When of the first entry the StateWhen index yields at or after
            // (DONE, now), or DateTime.MaxValue when there is none.
            db.BulkRead(() => {
                IndexQuery<NetworkRequest, NetworkRequestState, DateTime> q =
                    table
                        .IndexQuery<NetworkRequestState, DateTime>("StateWhen")
                        .GreaterThan(
                            NetworkRequestState.DONE, DateTime.Now,
                            true);

                // Nothing do till the end of time
                if (q.Count() == 0) {
                    nextClean = DateTime.MaxValue;
                    return;
                }

                nextClean = q.Take(1).ToList()[0].When;
            });
        }

        /// <summary>
        /// Recalculate time for next expire
        /// </summary>
        /// <param name="newExpire">time when expire should be recalculated</param>
        /// <param name="now">Current time</param>
        private void AdjustNextEpire(DateTime? newExpire, DateTime now) {

            // With no value given, the wake-up is worked out again from scratch, so the reset to
            // DateTime.MaxValue happens before the lookup.
            if (newExpire == null) {
                // The tracked time is looked up anew, so the earliest BestBefore left is
                // scheduled even when it is later than the one just handled.
                nextExpire = DateTime.MaxValue;
                db.BulkRead(() => {
                    IndexQuery<NetworkRequest, DateTime> q =
                        table
                            .IndexQuery<DateTime>("BestBefore")
                            .GreaterThan(now, true);

                    if (q.Count() > 0) {
                        // The query runs strictly after now, because requests at or before now are
                        // handled by expire itself.
                        newExpire = q.Take(1).ToList()[0].BestBefore;
                    }
                });
            }

            // The wake-up is only scheduled when the deadline moves earlier. A later newExpire
            // keeps the earlier one tracked; expire looks up the next one when it runs.
            if (newExpire != null && newExpire < nextExpire) {
                nextExpire = (DateTime)newExpire;
                // Example: nextExpire 30 s away gives a 30.05 s delay; a time already past gives a
                // negative span that is clamped to zero so Task.Delay fires at once.
                TimeSpan wake = nextExpire - now +
                    TimeSpan.FromMilliseconds(
                        50); // Small delay to offset MS level errors
                if (wake.TotalMilliseconds < 0) {
                    wake = TimeSpan.FromMilliseconds(0);
                }
                Task.Delay(wake).ContinueWith(task => ping());
            }
        }

        /// <summary>
        /// Executes network request
        /// </summary>
        /// <returns>Network response</returns>
        /// <param name="request">Network request to send.</param>
        private async Task<NetworkResult> ExecuteRequest(NetworkRequest request) {
            // Turns the stored request into an HTTP call and never throws: every failure is caught
            // and returned as an ERROR or FAILED result carrying the message and any status code.
            string url = request.Url;
            NetworkResult netResult = new NetworkResult {
                Id = request.Id,
                Cid = request.Cid,
                Cid2 = request.Cid2,
                Group = request.Group
            };

            // Stays 0 when no response arrives, so a connection failure or timeout cannot count as
            // a 4xx FAILED result.
            int statusCode = 0;
            // The literal URL "loopback" finishes at once as DONE with no network traffic and no
            // data.
            if (url == "loopback") {
                netResult.Result = NetworkResultStatus.DONE;
                return netResult;
            }

            try {
                // Add query parameters
                foreach (string k in request.Query.Keys) {
                    url += (url.IndexOf("?") != -1 ? "&" : "?") +
                            $"{Uri.EscapeDataString(k)}=" +
                    $"{Uri.EscapeDataString(request.Query[k])}";
                }

                using (var httpClient = new HttpClient())
                using (var httpRequest = new HttpRequestMessage()) {
                    httpRequest.RequestUri = new Uri(url);
                    httpRequest.Method = HttpMethod.Get;

                    // Setup headers
                    foreach (string key in request.Headers.Keys) {
                        // Added without validation, so header names and values are passed as
                        // stored, without the usual header checks.
                        httpRequest.Headers.TryAddWithoutValidation(key,
                            request.Headers[key]);
                    }

                    // by default we assume network request and not a file request
                    StorageFolder nsFolder = null;

                    StorageFolder parentStorageFolder = null;
                    StorageFile cacheFile = null;

                    // File requests stream the body to
                    // LocalFolder/ns[/LocalCacheFileFolderName]/Id+extension instead of keeping it
                    // in memory.
                    if (request.AsFile) {
                        // Request as file
                        // Get standard folder for all requests
                        StorageFolder localFolder =
                            ApplicationData.Current.LocalFolder;
                        nsFolder =
                            await localFolder.CreateFolderAsync(this.ns,
                                CreationCollisionOption.OpenIfExists);
                        parentStorageFolder = nsFolder;

                        string fileFolderName = string.Empty;
                        if (request.LocalCacheFileFolderName != string.Empty) {
                            // Use default subfolder path, where downloaded files are stored
                            StorageFolder subFolder =
                                await nsFolder.CreateFolderAsync(
                                    request.LocalCacheFileFolderName,
                                    CreationCollisionOption.OpenIfExists);

                            fileFolderName =
                                request.LocalCacheFileFolderName +
                                System.IO.Path.DirectorySeparatorChar;
                            parentStorageFolder = subFolder;
                        }

                        // If download of the file was interrupted, there should be something.
                        string filePath = fileFolderName + request.Id +
                            Path.GetExtension(request.Url);

                        // Filename can contain bad characters when using absolute
                        // file url, so we need to remove those
                        filePath = MiscUtils.FixBadFilenameChars(filePath);

                        // OpenIfExists keeps what an earlier broken download left behind, so the
                        // transfer can resume from its size.
                        cacheFile =
                            await parentStorageFolder.CreateFileAsync(
                                filePath,
                                CreationCollisionOption.OpenIfExists);

                        // If previous download crashed, we won't have the full file on disk (thus removing bytes count)
                        BasicProperties basicProperties =
                            await cacheFile.GetBasicPropertiesAsync();
                        if (basicProperties.Size > 0) {
                            // Example: 1000 bytes already on disk sends Range bytes=1000-, asking
                            // only for the rest of the file.
                            httpRequest.Headers.Range =
                                new System.Net.Http.Headers.RangeHeaderValue(
                                    Convert.ToInt64(basicProperties.Size),
                                    null);
                        }
                    }

                    // Find out if any request data has been set
                    string requestBody = "";

                    // Setup request method
                    if (request.Method ==
                        NetworkRequestMethod.POST) {
                        foreach (string key in request.Data.Keys) {
                            // Form body: Data {a: "1", b: "2"} becomes "a=1&b=2", each key and
                            // value escaped with Uri.EscapeDataString.
                            requestBody =
                                requestBody + (requestBody.Length > 0 ? "&" : "")
                                + Uri.EscapeDataString(key) + "=" +
                                Uri.EscapeDataString(request.Data[key]);
                        }
                    }
                    else
                    if (request.Method ==
                            NetworkRequestMethod.POSTJSON
                            && request.Data.Count > 0) {
                        // A POSTJSON with empty Data gets no body here, but still gets empty
                        // content and a JSON content type below.
                        requestBody =
                            MiscUtils.DictionaryToJson(request.Data).Stringify();
                    }

                    if (request.UseGzip) {
                        // The header is added whenever UseGzip is set, even if the request ends up
                        // with no body.
                        httpRequest.Headers.TryAddWithoutValidation(
                            "Content-Encoding", "gzip");
                    }

                    if (requestBody.Length > 0) {
                        var bodyAsBytes = Encoding.UTF8.GetBytes(requestBody);
                        if (request.UseGzip) {
                            // The gzip stream is disposed before ToArray, because disposing is
                            // what writes the final compressed block into outStream.
                            using (var outStream = new MemoryStream()) {
                                using (
                                    GZipStream gzipStream =
                                        new GZipStream(
                                            outStream,
                                            CompressionMode.Compress)) {
                                    gzipStream.Write(bodyAsBytes, 0,
                                        bodyAsBytes.Length);
                                }

                                httpRequest.Content =
                                    new ByteArrayContent(outStream.ToArray());
                            }
                        }
                        else {
                            httpRequest.Content =
                                new ByteArrayContent(bodyAsBytes);
                        }
                    }

                    // Any POST gets content, empty if there was no body, so the Content-Type
                    // header has something to attach to.
                    if (request.Method == NetworkRequestMethod.POST) {
                        httpRequest.Content =
                            httpRequest.Content == null ?
                                new ByteArrayContent(new byte[] { }) :
                                httpRequest.Content;
                        httpRequest.Content.Headers.ContentType =
                            new System.Net.Http.Headers
                                .MediaTypeWithQualityHeaderValue(
                                    "application/x-www-form-urlencoded");
                        httpRequest.Method = HttpMethod.Post;
                    }
                    else if (request.Method ==
                                 NetworkRequestMethod.POSTJSON) {
                        httpRequest.Content =
                            httpRequest.Content == null ?
                            new ByteArrayContent(new byte[] { }) :
                            httpRequest.Content;
                        httpRequest.Content.Headers.ContentType =
                            new System.Net.Http.Headers
                                    .MediaTypeWithQualityHeaderValue(
                                        "application/json");
                        httpRequest.Method = HttpMethod.Post;
                    }

                    // Example: BestBefore 10 minutes away gives a 1 minute timeout; BestBefore
                    // already past gives the 1 second floor. The timeout covers sending and the
                    // response headers, since SendAsync reads headers only.
                    TimeSpan timeout = request.BestBefore - DateTime.Now;
                    if (timeout.TotalSeconds < 1) {
                        timeout = TimeSpan.FromSeconds(1);
                    }

                    // Cap this at 1 minute
                    if (timeout.TotalMinutes > 1) {
                        timeout = TimeSpan.FromMinutes(1);
                    }

                    httpClient.Timeout = timeout;

                    using (var httpResponse =
                        await httpClient.SendAsync(httpRequest,
                            HttpCompletionOption.ResponseHeadersRead)) {
                        // Kept outside the using block so the catch blocks can report the status
                        // and pick FAILED or ERROR from it.
                        statusCode = (int)httpResponse.StatusCode;
                        if (httpResponse.Headers.TryGetValues("Retry-After",
                            out IEnumerable<string> values)) {
                            string raValue = values.First();
                            int retryAfter = 0;
                            // attempt to parse either a number of seconds, or an http-date
                            DateTime retryDate;
                            // Retry-After is read first as an HTTP date, giving the seconds left
                            // until it, and otherwise as a plain number of seconds.
                            if (DateTime.TryParse(raValue, System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out retryDate)) {
                                TimeSpan delta = (retryDate) - DateTime.UtcNow;
                                retryAfter = (int)delta.TotalSeconds;
                            }
                            else {
                                int.TryParse(raValue, out retryAfter);
                            }

                            // clamp it so 0 <= retryAfter <= 3600
                            netResult.RetryAfter =
                                (UInt64)Math.Min(3600,
                                    Math.Max(0, retryAfter));
                        }

                        // Thrown after RetryAfter is set, so the catch below can see that the
                        // server asked for a retry.
                        if (!httpResponse.IsSuccessStatusCode) {
                            throw
                                new
                                    WebException($"Server returned wrong status code: {httpResponse.StatusCode}");
                        }

                        // Can't be sure how long the responses are
                        byte[] data = new byte[4096];
                        int bytesLastRead = 0;
                        int totalBytesWritten = 0;

                        // No matter how we handle the downloading (either inline, or to a file we'll need to get the stream.)
                        using (
                            Stream inStream =
                                await httpResponse.Content
                                    .ReadAsStreamAsync()) {
                            if (request.AsFile) {
                                using (
                                    Stream outStream =
                                        await cacheFile.OpenStreamForWriteAsync
                                            ()
                                ) {
                                    // Some servers respond with a range header indicating how much of the file needs to be served.
                                    if (httpResponse.StatusCode == HttpStatusCode.PartialContent) {
                                        // We need to seek "back" in the stream back to the end of the file as this now starts at 0
                                        outStream.Seek(0, SeekOrigin.End);
                                    }

                                    while ((bytesLastRead =
                                                await
                                                    inStream
                                                        .ReadAsync(data, 0,
                                                            4096))
                                                != 0) {
                                        // Writing the request to disk
                                        outStream.Write(data, 0,
                                            bytesLastRead);

                                        totalBytesWritten +=
                                            bytesLastRead;
                                    }
                                }

                                // Nil out the data so we don't keep it in memory anymore since we read it off.
                                data = null;

                                // The returned Data is an ms-appdata URI to the cached file, not
                                // the body itself.
                                netResult.Data =
                                    "ms-appdata:///local/" +
                                    nsFolder.Name +
                                    (parentStorageFolder == nsFolder ? "" : "\\" + parentStorageFolder.Name) + "\\" +
                                    cacheFile
                                        .Name; // To download file and return a file URI
                                netResult.IsFile = true;
                            }
                            else {
                                // The decoder keeps the bytes of a multi-byte UTF-8 character
                                // split across two chunks until the rest arrives.
                                Decoder utf8 = Encoding.UTF8.GetDecoder();
                                // Sized for the most characters 4096 bytes can decode to, so
                                // GetChars never runs out of room.
                                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(4096)];
                                // Read in into netResult.Data
                                while ((bytesLastRead =
                                    await
                                        inStream.ReadAsync(data, 0,
                                            4096)) !=
                                    0) {
                                    // Data starts null; string concatenation treats null as empty,
                                    // so the first chunk starts the text.
                                    netResult.Data += new string(chars, 0,
                                        utf8.GetChars(data, 0, bytesLastRead, chars, 0));
                                    totalBytesWritten +=
                                        bytesLastRead;
                                }
                            }
                        }
                        DebugOutputRequestAndResponse(request, httpRequest, httpResponse, requestBody, netResult.Data);

                        // With no Content-Length header the comparison is false and the check is
                        // skipped; for a 206 reply ContentLength is the partial length, which is
                        // what this call counted.
                        if (httpResponse.Content.Headers.ContentLength > 0 && totalBytesWritten != httpResponse.Content.Headers.ContentLength) {
                            throw new Exception("Incomplete request received");
                        }

                        if (request.ExpectedContentType == NetworkResultContentType.JSON) {
                            // JSON responses must parse as a JSON object, or the result becomes
                            // ERROR and is retried like any other error.
                            if (!Windows.Data.Json.JsonObject.TryParse(netResult.Data, out _)) {
                                throw new Exception("Request contains invalid JSON");
                            }
                        }

                        netResult.Status = (int)httpResponse.StatusCode;
                        netResult.Result = NetworkResultStatus.DONE;
                    }
                }
            }
            catch (WebException e) {
                // Example: 404 gives FAILED (never retried), while 429, 500 and 503, or any 4xx
                // sent with a Retry-After, give ERROR and are retried within RetryCount.
                netResult.Result = (statusCode != 429 && statusCode >= 400 &&
                                    statusCode < 500 &&
                                    netResult.RetryAfter == 0)
                    ? NetworkResultStatus.FAILED
                    : NetworkResultStatus.ERROR;
                netResult.Data = e.Message;
                netResult.Status = statusCode;
                Log.Error(
                    $"Url: {request.Url}. Error: {e.Message} {e.Status}");
            }
            catch (Exception e) {
                // Timeouts, I/O and parsing failures land here and are always treated as retryable
                // ERROR.
                netResult.Result = NetworkResultStatus.ERROR;
                netResult.Data = e.Message;
                netResult.Status = statusCode;
                Log.Error($"Url: {request.Url}. ExecuteRequest Exception", e);
            }

            return netResult;
        }

        private void DebugOutputRequestAndResponse(NetworkRequest request, HttpRequestMessage httpRequest, HttpResponseMessage httpResponse, string requestData, string responseData) {
            try {
                // Only builds the text when a listener is attached, so there is no cost otherwise.
                if (NetworkManager.s_sendJsonDebugInfo != null) {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("****Begin Request****");
                    sb.AppendLine(httpRequest.ToString());
                    if (!string.IsNullOrWhiteSpace(requestData)) {
                        sb.AppendLine("***Begin Body***");
                        sb.AppendLine(requestData);
                        sb.AppendLine("***End Body***");
                    }
                    sb.AppendLine("****End Request****");
                    NetworkManager.s_sendJsonDebugInfo(sb.ToString(), true);

                    sb = new StringBuilder();
                    sb.AppendLine("****Begin Response****");
                    sb.AppendLine(httpResponse.ToString());
                    if (!string.IsNullOrWhiteSpace(responseData)) {
                        sb.AppendLine("***Begin Body***");
                        sb.AppendLine(responseData);
                        sb.AppendLine("***End Body***");
                    }
                    sb.AppendLine("****End Response****");
                    NetworkManager.s_sendJsonDebugInfo(sb.ToString(), false);

                }
            }
            catch (Exception e) {
                // A failing debug listener is logged, so it cannot turn a successful request into
                // an error.
                Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Calls RequestComplete with one result. Invoking a multicast delegate stops at the first
        /// handler that throws, so later handlers miss that result; the exception is logged and
        /// does not reach the scheduler.
        /// </summary>
        private void FireNetworkResult(NetworkResult netResult) {
            // The local copy keeps the null check and the call working against the same handler
            // list, even if handlers are removed in between.
            var handler = RequestComplete;
            if (handler != null) {
                try {
                    handler(this, netResult);
                }
                catch (Exception e) {
                    Log.Error("RequestComplete Exception", e);
                }
            }
        }
    }
}
