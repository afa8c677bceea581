/*
 * Gives the tests control over the service class and its database. A subclass of IndexManager
 * opens its protected start and stop and reaches private members by reflection. Static helpers
 * reset the MySQL schema and rows, insert listings, run one Updater pass and read back stored
 * fields, with database work and the pass on a fresh thread that is joined. All tests share these
 * tables, folders and the static Updater.stop, and the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Lucene.Net.Index;
using MySql.Data.MySqlClient;
using NCIndex;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NCIndex.Tests
{
    // The service as mono-service runs it, and the test database (App.config: newhubs_test) that its Updater reads.
    class Service : IndexManager
    {
        public void Start() { OnStart(new string[0]); }

        public void Stop()
        {
            // OnStop comes first; Stop then waits for the private tUpdate thread to end before
            // closing the host, so the Updater is done when Stop returns.
            OnStop();
            ((System.Threading.Thread)typeof(IndexManager).GetField("tUpdate", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this)).Join();
            serviceHost.Close();
        }

        // InitServer, as OnStart runs it, but waited for.
        public static void Init()
        {
            // Reflection reaches the private method; it runs on a separate IndexManager, not on a
            // Service.
            typeof(IndexManager).GetMethod("InitServer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new IndexManager(), null);
        }

        // Empty tables with the schema, the regions of region.xml, no index folders and no syncstate.txt.
        public static void Reset()
        {
            Sql("DROP TABLE IF EXISTS listing, region, region_zip, listing_type, agent, office");
            Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "newhubs.sql")));
            Sql("INSERT INTO region VALUES (1,'California','CA'),(2,'New York','NY'),(10,'Los Angeles',NULL),(11,'San Francisco',NULL),(20,'New York',NULL),(100,'Hollywood',NULL)");
            Sql("INSERT INTO region_zip VALUES (1000,'90028')");
            Sql("INSERT INTO listing_type VALUES (1,'Single Family'),(2,'Land'),(3,'Condo')");
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syncstate.txt"));
            if (Directory.Exists(IndexManager.INDEX_DIRlistings))
                Directory.Delete(IndexManager.INDEX_DIRlistings, true);
        }

        public static void Sql(string sql)
        {
            Scalar(sql);
        }

        public static string Scalar(string sql)
        {
            object value = null;
            OnOwnThread(() =>
            {
                using (var conn = new MySqlConnection(ConfigurationManager.AppSettings["NCMySqlConnection"]))
                {
                    conn.Open();
                    // ExecuteScalar gives the first column of the first row, or null when there is
                    // none; Convert.ToString turns null and DBNull into an empty string.
                    value = new MySqlCommand(sql, conn).ExecuteScalar();
                }
            });
            return Convert.ToString(value);
        }

        // Mono's WCF can leave a completed TransactionScope on a pool thread, where MySqlConnection.Open then
        // throws; the service's Updater has a thread of its own, and so does the tests' database work.
        static void OnOwnThread(Action action)
        {
            Exception error = null;
            // An exception is caught on the worker and thrown again on the caller after Join, so
            // the test sees it instead of an unhandled thread exception.
            var thread = new System.Threading.Thread(() => { try { action(); } catch (Exception e) { error = e; } });
            thread.Start();
            thread.Join();
            if (error != null)
                throw error;
        }

        public static void Listing(int id, int active, string updated, int state, decimal price, string description = "", int city = 0, int neighborhood = 0, int zip = 0, int type = 1, int beds = 3)
        {
            // Invariant culture keeps the decimal price with a dot; mls_id becomes MLS plus the
            // id, and address the id plus Main Street.
            Sql(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "INSERT INTO listing (id, active, updated, region_state_id, region_city_id, region_neighborhood_id, region_zip_id, listing_type_id, mls_id, address, price, beds, description) " +
                "VALUES ({0}, {1}, '{2}', {3}, {4}, {5}, {6}, {7}, 'MLS{0}', '{0} Main Street', {8}, {9}, '{10}')",
                id, active, updated, state, city, neighborhood, zip, type, price, beds, description));
        }

        // One pass of the Updater.
        public static void Pass()
        {
            // stop is set before Update starts so that it ends after this one pass; UpdaterTests
            // clears it to keep the loop running.
            Updater.stop = true;
            OnOwnThread(Updater.Update);
        }

        // The stored fields of every document in a listing folder.
        public static List<Dictionary<string, string>> Docs(string folder)
        {
            var path = Path.Combine(IndexManager.INDEX_DIRlistings, folder);
            if (!Directory.Exists(path))
                return new List<Dictionary<string, string>>();
            using (var reader = DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(path)))
            {
                var docs = new List<Dictionary<string, string>>();
                // Live docs are null when the index has no deletions; otherwise deleted documents
                // are skipped. Only stored fields come back, as strings, a price for instance as
                // 260000.0.
                var live = MultiFields.GetLiveDocs(reader);
                for (int i = 0; i < reader.MaxDoc; i++)
                    if (live == null || live.Get(i))
                        docs.Add(reader.Document(i).Fields.ToDictionary(f => f.Name, f => f.GetStringValue()));
                return docs;
            }
        }
    }
}
