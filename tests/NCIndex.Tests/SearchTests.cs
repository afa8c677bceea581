/*
 * Runs the GetServiceData endpoint in-process against a small indexed data set. It checks which
 * listing ids match a text query or filters, how numeric sort and paging cut the hits, that an
 * agent search reads its own folder, and that a bad request comes back as a status table with a
 * reason. Ids reads the id out of each row's JSON fields.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Xunit;

namespace NCIndex.Tests
{
    public class SearchTests
    {
        // Active listings in CA (1: Los Angeles/Hollywood, 2: San Francisco, 5: land) and NY (3), one inactive in CA (4).
        static void IndexListings()
        {
            Service.Reset();
            Service.Init();
            // Ids come from Reset: state 1 is CA and 2 is NY, cities are 10, 11 and 20,
            // neighborhood 100, zip id 1000, and listing type 1 is Single Family, 2 Land, 3 Condo.
            Service.Listing(1, 1, "2026-01-01 10:00:00", 1, 250000, "pool and garden", city: 10, neighborhood: 100, zip: 1000);
            Service.Listing(2, 1, "2026-01-01 10:00:00", 1, 900000, "garage", city: 11, type: 3);
            Service.Listing(3, 1, "2026-01-01 10:00:00", 2, 500000, "pool", city: 20);
            Service.Listing(4, 0, "2026-01-01 10:00:00", 1, 300000, "pool");
            Service.Listing(5, 1, "2026-01-01 10:00:00", 1, 50000, "lot", type: 2);
            Service.Pass();
        }

        // GetServiceData as the endpoint calls it: table search, then filters (name=value), then page, page size, sort, order.
        static DataSet Search(string type, string query, string[] filters, params string[] paging)
        {
            var request = new DataSet();
            request.Tables.Add("search").Columns.Add("searchtype");
            request.Tables[0].Columns.Add("query");
            request.Tables[0].Rows.Add(type, query);
            var f = request.Tables.Add("filters");
            f.Columns.Add("name");
            f.Columns.Add("value");
            foreach (var nv in filters)
                f.Rows.Add(nv.Split('=')[0], nv.Split('=')[1]);
            if (paging.Length > 0)
            {
                var p = request.Tables.Add("paging");
                foreach (var c in new[] { "page", "pagesize", "sort", "order" })
                    p.Columns.Add(c);
                p.Rows.Add(paging);
            }
            return new NCIndex().GetServiceData(request);
        }

        static string[] Ids(DataSet answer)
        {
            Assert.Equal("results", answer.Tables[0].TableName);
            // The pattern needs a quote right before id, so "mls_id" is never matched; a row with
            // no id field yields an empty string.
            return answer.Tables["results"].Rows.Cast<DataRow>()
                .Select(r => System.Text.RegularExpressions.Regex.Match(r["fields"].ToString(), "\"id\":\"([^\"]*)\"").Groups[1].Value)
                .ToArray();
        }

        [Fact]
        public void PlainTextSearchFindsActiveListings()
        {
            IndexListings();

            var answer = Search("property", "pool", new string[0]);

            // Listing 4 also mentions pool but is inactive, so only 1 and 3 match, and totalHits
            // comes back as text.
            Assert.Equal(new[] { "1", "3" }, Ids(answer).OrderBy(id => id));
            Assert.Equal("2", answer.Tables["meta"].Rows[0]["totalHits"]);
            // On Linux, /proc/self/maps lists the files mapped into this process's memory, so an
            // index file still mapped would show its path; the read throws where that file does
            // not exist.
            Assert.DoesNotContain(IndexManager.INDEX_DIRlistings, File.ReadAllText("/proc/self/maps"));   // the search's reader is closed
        }

        [Fact]
        public void FiltersNarrowTheResults()
        {
            IndexListings();

            Assert.Equal(new[] { "1" }, Ids(Search("property", "", new[] { "regionid=10" })));
            Assert.Equal(new[] { "1" }, Ids(Search("property", "", new[] { "region_zip_id=1000" })));
            Assert.Equal(new[] { "3" }, Ids(Search("property", "", new[] { "region_city_id=20" })));
            Assert.Equal(new[] { "2" }, Ids(Search("property", "", new[] { "regiontext=San Francisco" })));
            // State 1 with Residential keeps 1 (Single Family) and 2 (Condo) but not 5 (Land); 4
            // is inactive.
            Assert.Equal(new[] { "1", "2" }, Ids(Search("property", "", new[] { "regionid=1", "listing_type=Residential" })).OrderBy(id => id));
            Assert.Equal(new[] { "5" }, Ids(Search("property", "", new[] { "listing_type=Land" })));
            Assert.Equal(new[] { "2" }, Ids(Search("property", "", new[] { "id=2" })));
            Assert.Equal(new[] { "3" }, Ids(Search("property", "", new[] { "mls_id=MLS3", "listing_type=any" })));
            // Of prices 250000, 900000, 500000, 300000 and 50000, the range keeps 250000 (1) and
            // 500000 (3); 300000 (4) is inactive.
            Assert.Equal(new[] { "1", "3" }, Ids(Search("property", "", new[] { "from_price=200000", "to_price=600000" })).OrderBy(id => id));
        }

        [Fact]
        public void SortsByNumericFieldAndPages()
        {
            IndexListings();

            // Active listings from 100000 up are 1 (250000), 2 (900000) and 3 (500000); descending
            // by price gives 2, 3, 1, and page 2 of size 1 holds only 3.
            var answer = Search("property", "", new[] { "from_price=100000" }, "2", "1", "price", "desc");

            Assert.Equal(new[] { "3" }, Ids(answer));
            Assert.Contains("\"price\":\"500000\"", answer.Tables["results"].Rows[0]["fields"].ToString());
            var meta = answer.Tables["meta"].Rows[0];
            Assert.Equal(new object[] { "3", "1", "2" }, new[] { meta["totalHits"], meta["fromhits"], meta["tohits"] });
            Assert.Equal(new[] { "1", "3", "2" }, Ids(Search("property", "", new[] { "from_price=100000" }, "1", "25", "price", "asc")));
        }

        [Fact]
        public void AgentSearchReadsTheAgentsFolder()
        {
            var folder = Properties.Settings.Default.INDEX_DIRagents;
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            var config = new IndexWriterConfig(Lucene.Net.Util.LuceneVersion.LUCENE_48, new Lucene.Net.Analysis.Standard.StandardAnalyzer(Lucene.Net.Util.LuceneVersion.LUCENE_48));
            // Disposing the writer at the end of the using block commits both documents before the
            // search opens the folder.
            using (var writer = new IndexWriter(Lucene.Net.Store.FSDirectory.Open(folder), config))
            {
                foreach (var name in new[] { "Jane Smith", "John Doe" })
                {
                    var doc = new Document();
                    // id is stored unanalyzed, so Ids reads "Jane" back as written; content is
                    // analyzed, lower-cased, but not stored.
                    doc.Add(new StringField("id", name.Split(' ')[0], Field.Store.YES));
                    doc.Add(new TextField("content", name, Field.Store.NO));
                    writer.AddDocument(doc);
                }
            }

            Assert.Equal(new[] { "Jane" }, Ids(Search("agent", "jane", new string[0])));
        }

        [Fact]
        public void FailedRequestsAnswerWithTheReason()
        {
            IndexListings();

            var unknownRegion = Search("property", "", new[] { "regionid=999" });
            Assert.Equal("ERROR", unknownRegion.Tables["status"].Rows[0]["status"]);
            Assert.Contains("region id 999", unknownRegion.Tables["status"].Rows[0]["message"].ToString());

            // The offices folder is not created by this test, so the message names its path.
            var noFolder = Search("office", "", new[] { "id=1" });
            Assert.Equal("ERROR", noFolder.Tables["status"].Rows[0]["status"]);
            Assert.Contains(Properties.Settings.Default.INDEX_DIRoffices, noFolder.Tables["status"].Rows[0]["message"].ToString());

            // A request with no tables gets null rather than a status table.
            Assert.Null(new NCIndex().GetServiceData(new DataSet()));
            Assert.Equal(new[] { "1", "3" }, Ids(Search("property", "pool", new string[0])).OrderBy(id => id));
        }
    }
}
