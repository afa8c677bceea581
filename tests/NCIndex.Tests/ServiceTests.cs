/*
 * Starts the service as the host would and calls it over net.tcp at the NCTCPLogicURIBase address,
 * checking a text search answer. It stops the service in finally, so the Updater thread and host
 * end even when an assertion fails.
 */
using System;
using System.Configuration;
using System.Data;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace NCIndex.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void OnStartServesTheContractAndOnStopEndsTheUpdater()
        {
            Service.Reset();
            Service.Listing(1, 1, "2026-01-01 10:00:00", 1, 250000, "pool");
            Service.Init();
            var service = new Service();
            service.Start();
            try
            {
                var b = new NetTcpBinding();
                b.Security.Mode = SecurityMode.None;
                var factory = new ChannelFactory<NCKO.INCIndex>(b, new EndpointAddress(ConfigurationManager.AppSettings["NCTCPLogicURIBase"]));
                var client = factory.CreateChannel();
                var request = new DataSet();
                request.Tables.Add("search").Columns.Add("searchtype");
                request.Tables[0].Columns.Add("query");
                request.Tables[0].Rows.Add("property", "pool");

                DataSet answer = null;
                // Up to 60 calls, 500 ms apart after the first, give the Updater about 30 s; if
                // none returns results, the assertion below fails on the last answer.
                for (int i = 0; i < 60 && (answer == null || answer.Tables[0].TableName != "results"); i++)
                {
                    if (i > 0) Thread.Sleep(500);
                    answer = client.GetServiceData(request);   // an error DataSet until the Updater's first pass has made all_active
                }
                factory.Close();

                Assert.Equal("results", answer.Tables[0].TableName);
                Assert.Single(answer.Tables["results"].Rows);
                Assert.Contains("\"mls_id\":\"MLS1\"", answer.Tables["results"].Rows[0]["fields"].ToString());
            }
            finally
            {
                service.Stop();
            }
        }
    }
}
