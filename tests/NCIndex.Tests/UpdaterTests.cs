/*
 * Drives the Updater against the test database and checks the folders it writes: one per state and
 * status, such as CA_active or NY_inactive, plus all_active and all_inactive. Each test resets the
 * data, runs passes and reads documents back. A pass reads only rows after the point saved in
 * syncstate.txt, so tests move updated forward or delete that file to have a row read again.
 */
using System;
using System.IO;
using System.Linq;
using Lucene.Net.Index;
using Xunit;

namespace NCIndex.Tests
{
    public class UpdaterTests
    {
        static string[] Ids(string folder)
        {
            return Service.Docs(folder).Select(d => d["id"]).OrderBy(id => id).ToArray();
        }

        static float Price(string folder, string id)
        {
            // Stored prices are text such as 250000.0 and are parsed with the invariant culture.
            return float.Parse(Service.Docs(folder).Single(d => d["id"] == id)["price"], System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void PassIndexesListingsIntoTheirStateAndAllFolders()
        {
            Service.Reset();
            Service.Listing(1, 1, "2026-01-01 10:00:00", 1, 250000);
            Service.Listing(2, 0, "2026-01-01 11:00:00", 2, 400000);
            Service.Listing(3, 1, "2026-01-01 12:00:00", 2, 500000);

            Service.Pass();

            // Listing 2 is inactive in state 2, so it lands only in NY_inactive and all_inactive.
            Assert.Equal(new[] { "1" }, Ids("CA_active"));
            Assert.Equal(new[] { "3" }, Ids("NY_active"));
            Assert.Equal(new[] { "2" }, Ids("NY_inactive"));
            Assert.Equal(new[] { "1", "3" }, Ids("all_active"));
            Assert.Equal(new[] { "2" }, Ids("all_inactive"));
            Assert.Equal(250000f, Price("CA_active", "1"));
        }

        [Fact]
        public void UnchangedListingIsSkippedAndChangedOneReplaced()
        {
            Service.Reset();
            Service.Listing(1, 1, "2026-01-01 10:00:00", 1, 250000);
            Service.Listing(2, 1, "2026-01-01 10:00:00", 1, 300000);
            Service.Pass();
            var updatedBefore = Service.Docs("CA_active").Single(d => d["id"] == "2")["updated"];

            // 1: new values; 2: only a later `updated`, which the hash leaves out.
            Service.Sql("UPDATE listing SET price = 260000, updated = '2026-01-02 10:00:00' WHERE id = 1");
            Service.Sql("UPDATE listing SET updated = '2026-01-02 10:00:00' WHERE id = 2");
            Service.Pass();

            foreach (var folder in new[] { "CA_active", "all_active" })
            {
                // Listing 1 is replaced, not added again, so each folder still holds one document
                // per id.
                Assert.Equal(new[] { "1", "2" }, Ids(folder));
                Assert.Equal(260000f, Price(folder, "1"));
                Assert.Equal(updatedBefore, Service.Docs(folder).Single(d => d["id"] == "2")["updated"]);
            }
        }

        [Fact]
        public void StatusChangeMovesListingOutOfTheFoldersOfItsOldStatus()
        {
            Service.Reset();
            Service.Listing(1, 1, "2026-01-01 10:00:00", 1, 250000);
            Service.Pass();

            // updated moves forward too, so the next pass reads the row again.
            Service.Sql("UPDATE listing SET active = 0, updated = '2026-01-02 10:00:00' WHERE id = 1");
            Service.Pass();

            Assert.Empty(Ids("CA_active"));
            Assert.Empty(Ids("all_active"));
            Assert.Equal(new[] { "1" }, Ids("CA_inactive"));
            Assert.Equal(new[] { "1" }, Ids("all_inactive"));
        }

        [Fact]
        public void ListingMissingFromTheAllFolderIsAddedThere()
        {
            Service.Reset();
            Service.Listing(1, 1, "2026-01-01 10:00:00", 1, 250000);
            Service.Pass();

            // Deleting syncstate.txt makes the pass read the unchanged listing again; CA_active
            // still has it, while the deleted all_active folder gets it back.
            Directory.Delete(Path.Combine(IndexManager.INDEX_DIRlistings, "all_active"), true);
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syncstate.txt"));
            Service.Pass();

            Assert.Equal(new[] { "1" }, Ids("CA_active"));
            Assert.Equal(new[] { "1" }, Ids("all_active"));
        }

        [Fact]
        public void FailedPassReleasesWhatItOpenedAndIsRetriedLater()
        {
            Service.Reset();
            Service.Listing(1, 1, "2026-01-01 10:00:00", 1, 250000);
            Service.Pass();
            Service.Sql("UPDATE listing SET price = 260000, updated = '2026-01-02 10:00:00' WHERE id = 1");
            var syncstate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syncstate.txt");
            // With syncstate.txt gone, its reappearance below marks the first pass that ran to the
            // end.
            File.Delete(syncstate);

            // all_active is locked: the pass updates CA_active, then fails on all_active
            var config = new IndexWriterConfig(Lucene.Net.Util.LuceneVersion.LUCENE_48, new Lucene.Net.Analysis.Standard.StandardAnalyzer(Lucene.Net.Util.LuceneVersion.LUCENE_48));
            // This writer holds the folder's write lock, so the Updater cannot open a writer on
            // all_active until the lock is released.
            var locker = new IndexWriter(Lucene.Net.Store.FSDirectory.Open(Path.Combine(IndexManager.INDEX_DIRlistings, "all_active")), config);
            // stop is false so Update keeps looping after the failed pass and tries again.
            Updater.stop = false;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var updater = new System.Threading.Thread(Updater.Update);
            updater.Start();
            // The lock is released after 2 s; the loop then waits up to 30 s from the start for a
            // completed pass.
            System.Threading.Thread.Sleep(2000);
            locker.Dispose();
            while (!File.Exists(syncstate) && clock.Elapsed.TotalSeconds < 30)
                System.Threading.Thread.Sleep(100);
            var waited = clock.Elapsed.TotalSeconds;
            Updater.stop = true;
            updater.Join();

            // More than 5 s means the successful pass came at least 3 s after the lock was freed,
            // not at once.
            Assert.True(waited > 5, "retried after " + waited + " s");
            Assert.Equal(260000f, Price("CA_active", "1"));
            Assert.Equal(260000f, Price("all_active", "1"));
            // Idle pooled connections of this process are closed first, so PROCESSLIST shows only
            // connections still held open.
            MySql.Data.MySqlClient.MySqlConnection.ClearAllPools();
            Assert.Equal("1", Service.Scalar("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE USER = 'ncindex'"));
        }

        [Fact]
        public void NextPassResumesFromSyncState()
        {
            Service.Reset();
            Service.Listing(1, 1, "2026-01-01 10:00:00", 1, 250000);
            Service.Listing(2, 1, "2026-01-02 10:00:00", 1, 300000);
            Service.Pass();
            var syncstate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syncstate.txt");
            // The first pass reads both rows; the second, with nothing changed, reads none.
            Assert.EndsWith("Rowcount:2", File.ReadAllText(syncstate));

            Service.Pass();
            Assert.EndsWith("Rowcount:0", File.ReadAllText(syncstate));
        }
    }
}
