/*
 * Checks that the DbInstance storage keeps NetworkRequest and AdSession rows. Each test gets its
 * own folder from NewHomeAsync and opens it through Open, which maps both types and declares the
 * indexes before Initialize. Most tests write through one instance, dispose it, then open a second
 * instance on the same folder, so what they read back must come from storage and not from memory.
 * The index test reads the composite "StateWhen" index by key, by one bound and by two bounds, and
 * counts and limits rows in the "cid1" index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Xunit;

namespace DraleRel.Tests
{
    /// <summary>
    /// The database rules the library's jobs rest on: rows outlive the DbInstance, index queries
    /// come back in index order, deletes stick, and sessions round-trip.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// The first call in the process points DRALEREL_LOCAL_FOLDER at a new temp directory, and
        /// later calls leave it as it is, because it is only set when empty. Each call then creates
        /// a subfolder named by a fresh GUID, so no two tests share rows.
        /// </summary>
        private static async Task<StorageFolder> NewHomeAsync()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DRALEREL_LOCAL_FOLDER")))
            {
                Environment.SetEnvironmentVariable("DRALEREL_LOCAL_FOLDER", Directory.CreateTempSubdirectory("DraleRel.Tests").FullName);
            }
            // The "N" format gives 32 hex digits without dashes, which keeps the folder name
            // plain.
            return await ApplicationData.Current.LocalFolder.CreateFolderAsync("db-" + Guid.NewGuid().ToString("N"), CreationCollisionOption.OpenIfExists);
        }

        private static DbInstance Open(StorageFolder home)
        {
            var db = new DbInstance("test", home);
            db.Map<AdSession>().Automap(i => i.Id);
            // StateWhen is keyed on State first and When second, so its rows sort by state and
            // then by time; cid1 indexes Group and is the index the count checks use.
            db.Map<NetworkRequest>().Automap(i => i.Id).WithIndex("StateWhen", i => i.State, i => i.When).WithIndex("BestBefore", i => i.BestBefore).WithIndex("cid1", i => i.Group);
            db.Initialize();
            return db;
        }

        [Fact]
        public async Task SavedRequestLoadsAfterReopen()
        {
            var home = await NewHomeAsync();
            // Every field the test reads back is set here except State, When and BestBefore, whose
            // asserted values (NEW, the constructed When, DateTime.MaxValue) come from the object
            // as built.
            var request = new NetworkRequest { Url = "http://127.0.0.1/config", Method = NetworkRequestMethod.POSTJSON, Group = "g", Cid = "c", RetryCount = 3, RetryPeriod = TimeSpan.FromSeconds(30), AsFile = true };
            request.Data.Add("k", "v");
            request.Headers.Add("User-Agent", "test");
            using (var db = Open(home))
            {
                var table = db.Table<NetworkRequest>("");
                // The instance is disposed at the end of this block, so the second Open below has
                // to find the row on disk.
                db.BulkWrite(() => table.Save(request));
            }

            using (var db = Open(home))
            {
                var loaded = db.Table<NetworkRequest>("").LoadByKey(request.Id);
                Assert.NotNull(loaded);
                Assert.Equal(request.Url, loaded.Url);
                Assert.Equal(NetworkRequestMethod.POSTJSON, loaded.Method);
                Assert.Equal(NetworkRequestState.NEW, loaded.State);
                Assert.Equal(request.When, loaded.When);
                Assert.Equal(DateTime.MaxValue, loaded.BestBefore);
                Assert.Equal(("g", "c", 3, true), (loaded.Group, loaded.Cid, loaded.RetryCount, loaded.AsFile));
                Assert.Equal(TimeSpan.FromSeconds(30), loaded.RetryPeriod);
                Assert.Equal("v", loaded.Data["k"]);
                Assert.Equal("test", loaded.Headers["User-Agent"]);
                Assert.Empty(loaded.Query);
                // An unknown key yields null; it does not throw.
                Assert.Null(db.Table<NetworkRequest>("").LoadByKey("missing"));
            }
        }

        [Fact]
        public async Task IndexQueriesComeInIndexOrder()
        {
            using (var db = Open(await NewHomeAsync()))
            {
                var table = db.Table<NetworkRequest>("");
                var now = DateTime.Now;
                // In StateWhen order the NEW rows come first as rows[3] (-3 min), rows[2] (now)
                // and rows[0] (+2 min), then rows[4] (SENT), then rows[1] (DONE). The expected
                // lists below follow from this order.
                var rows = new[]
                {
                    new NetworkRequest { Group = "a", When = now.AddMinutes(2) },
                    new NetworkRequest { Group = "b", When = now.AddMinutes(-1), State = NetworkRequestState.DONE },
                    new NetworkRequest { Group = "a", When = now },
                    new NetworkRequest { Group = "a", When = now.AddMinutes(-3) },
                    new NetworkRequest { Group = "a", When = now.AddMinutes(1), State = NetworkRequestState.SENT },
                };
                db.BulkWrite(() => { foreach (var row in rows) table.Save(row); });

                // By key: the NEW rows, by When.
                var byKey = table.IndexQueryByKey("StateWhen", NetworkRequestState.NEW).ToList();
                Assert.Equal(new[] { rows[3].Id, rows[2].Id, rows[0].Id }, byKey.Select(r => r.Id));

                // By range, as NetworkManager.ping asks: NEW and due (When <= now), bound included.
                var due = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").LessThan(NetworkRequestState.NEW, now, true).ToList();
                Assert.Equal(new[] { rows[3].Id, rows[2].Id }, due.Select(r => r.Id));
                // With an exclusive bound rows[2] drops out, because its When equals now exactly.
                var dueBefore = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").LessThan(NetworkRequestState.NEW, now, false).ToList();
                Assert.Equal(new[] { rows[3].Id }, dueBefore.Select(r => r.Id));

                // Both bounds, across states: ordered by State, then When.
                var all = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen")
                    .GreaterThan(NetworkRequestState.NEW, now, true)
                    .LessThan(NetworkRequestState.DONE, DateTime.MaxValue, true).ToList();
                // The inclusive lower bound (NEW, now) leaves out rows[3]. The upper bound (DONE,
                // MaxValue) lets rows[1] in, so four rows come back in key order.
                Assert.Equal(new[] { rows[2].Id, rows[0].Id, rows[4].Id, rows[1].Id }, all.Select(r => r.Id));
                // An exclusive (NEW, now) lower bound leaves rows[0], rows[4] and rows[1]. The
                // query is enumerated twice below, once to count and once to take its first row.
                var after = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.NEW, now, false);
                Assert.Equal(3, after.Count());
                Assert.Equal(rows[0].Id, after.Take(1).ToList().Single().Id);

                // Four of the five rows have Group "a".
                Assert.Equal(4, await table.IndexQueryByKey("cid1", "a").CountAsync());
                // Take(2) caps the id list at two of the four matches.
                Assert.Equal(2, table.IndexQueryByKey("cid1", "a").Take(2).ToIdList<string>().Count);
            }
        }

        [Fact]
        public async Task DeletedRowStaysDeleted()
        {
            var home = await NewHomeAsync();
            var kept = new NetworkRequest { Group = "g" };
            var deleted = new NetworkRequest { Group = "g" };
            using (var db = Open(home))
            {
                var table = db.Table<NetworkRequest>("");
                db.BulkWrite(() => { table.Save(kept); table.Save(deleted); });
                // The delete runs outside BulkWrite and is checked at once, then checked again
                // after the reopen.
                table.DeleteByKey(deleted.Id);
                Assert.Null(table.LoadByKey(deleted.Id));
                Assert.Equal(1, table.Count());
            }

            using (var db = Open(home))
            {
                var table = db.Table<NetworkRequest>("");
                Assert.Null(table.LoadByKey(deleted.Id));
                Assert.Equal(new[] { kept.Id }, table.LoadAll().Select(r => r.Id));
                // The deleted row's cid1 entry is also gone after the reopen, so the count for "g"
                // is one.
                Assert.Equal(1, table.IndexQueryByKey("cid1", "g").Count());
            }
        }

        [Fact]
        public async Task SessionRoundTrips()
        {
            var home = await NewHomeAsync();
            var start = DateTime.Now;
            // The constructor argument is read back as Placement. The lists and the nested
            // UserActions map (int to DateTime to pair) check that collections keep their contents
            // through storage.
            var session = new AdSession("placement") { AdDuration = TimeSpan.FromSeconds(30), IsCompletedView = true };
            session.PlaysStart.Add(start);
            session.PlaysDuration.Add(TimeSpan.FromSeconds(5));
            session.Clicks.Add("cta");
            session.ErrorList.Add("error");
            session.UserActions[1] = new ConcurrentDictionary<DateTime, KeyValuePair<string, string>>();
            session.UserActions[1][start] = new KeyValuePair<string, string>("mute", "on");
            using (var db = Open(home))
            {
                var table = db.Table<AdSession>("");
                // This is the async form of the bulk write used in the other tests.
                await db.BulkWriteAsync(() => table.Save(session));
            }

            using (var db = Open(home))
            {
                // Single also asserts that the fresh folder holds exactly this one session.
                var loaded = (await db.Table<AdSession>("").LoadAllAsync()).Single();
                Assert.Equal(session.Id, loaded.Id);
                Assert.Equal("placement", loaded.Placement);
                Assert.True(loaded.IsCompletedView);
                // DateTime equality compares ticks, so start must come back with full precision.
                Assert.Equal(new[] { start }, loaded.PlaysStart);
                Assert.Equal(new[] { TimeSpan.FromSeconds(5) }, loaded.PlaysDuration);
                Assert.Equal(new[] { "cta" }, loaded.Clicks);
                Assert.Equal(new[] { "error" }, loaded.ErrorList);
                Assert.Equal(new KeyValuePair<string, string>("mute", "on"), loaded.UserActions[1][start]);
            }
        }
    }
}
