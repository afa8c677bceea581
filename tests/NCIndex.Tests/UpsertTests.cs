/*
 * Sends upsertlisting requests, each a row of JSON in a fields column, straight to GetServiceData.
 * It checks that the next Updater pass indexes the upserted listing, and that a later upsert with
 * the same id replaces or moves it.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace NCIndex.Tests
{
    public class UpsertTests
    {
        static DataSet Upsert(string json)
        {
            var request = new DataSet();
            request.Tables.Add("upsertlisting").Columns.Add("fields");
            request.Tables[0].Rows.Add(json);
            return new NCIndex().GetServiceData(request);
        }

        [Fact]
        public void UpsertedListingIsIndexedByTheNextPass()
        {
            Service.Reset();

            Assert.Equal("OK", Upsert("{\"id\":\"7\",\"abbreviated\":\"CA\",\"active\":\"1\",\"price\":\"300000\",\"description\":\"pool\"}").Tables["status"].Rows[0]["status"]);
            // Listing 8 has no active value; it is answered OK but appears in neither active
            // folder.
            Assert.Equal("OK", Upsert("{\"id\":\"8\",\"abbreviated\":\"CA\",\"description\":\"pool\"}").Tables["status"].Rows[0]["status"]);
            Service.Pass();

            Assert.Equal(new[] { "7" }, Service.Docs("CA_active").Select(d => d["id"]));
            Assert.Equal(new[] { "7" }, Service.Docs("all_active").Select(d => d["id"]));
            // The hash is the MD5 of id, state abbreviation, active, price and description run
            // together, with z appended.
            var hash = Updater.CalculateMD5Hash("7CA1300000pool") + "z";
            Assert.Equal(hash, Service.Docs("all_active")[0]["hash"]);
        }

        [Fact]
        public void UpsertReplacesTheListingWithTheSameId()
        {
            Service.Reset();
            Upsert("{\"id\":\"1\",\"abbreviated\":\"CA\",\"active\":\"1\",\"price\":\"250000\"}");
            Service.Pass();

            Upsert("{\"id\":\"1\",\"abbreviated\":\"CA\",\"active\":\"1\",\"price\":\"260000\"}");
            Service.Pass();
            Assert.Equal("260000.0", Service.Docs("CA_active").Single(d => d["id"] == "1")["price"]);
            Assert.Single(Service.Docs("all_active"));

            // Setting active to 0 moves the listing out of both active folders into CA_inactive
            // and all_inactive.
            Upsert("{\"id\":\"1\",\"abbreviated\":\"CA\",\"active\":\"0\",\"price\":\"270000\"}");
            Service.Pass();
            Assert.Empty(Service.Docs("CA_active"));
            Assert.Empty(Service.Docs("all_active"));
            Assert.Equal("270000.0", Service.Docs("CA_inactive").Single(d => d["id"] == "1")["price"]);
            Assert.Single(Service.Docs("all_inactive"));
        }
    }
}
