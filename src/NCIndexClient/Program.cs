/*
 * Builds a request DataSet from the command-line arguments and sends it over an unsecured net.tcp
 * channel to GetServiceData. It then prints each row of each returned table as "column: value"
 * lines. An upsertlisting request carries one table whose only row holds the raw JSON. Any other
 * second argument is treated as a search: a one-row search table, a filters table of name=value
 * pairs and, only when a paging option appears, a one-row paging table.
 */
using System;
using System.Data;
using System.ServiceModel;
using System.Xml;

namespace NCIndexClient
{
    // The README's example: sends one request to NCIndex's endpoint and prints the tables that come back.
    //   NCIndexClient <address> search <searchtype> <plain query> [name=value ...] [--page=N --pagesize=N --sort=field --order=asc|desc]
    //   NCIndexClient <address> upsertlisting <listing's JSON>
    static class Program
    {
        static int Main(string[] args)
        {
            // With fewer than three arguments the program exits with code 2 before anything is
            // sent.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: NCIndexClient <address> search <searchtype> <plain query> [name=value ...] [--page=N --pagesize=N --sort=field --order=desc]");
                Console.Error.WriteLine("       NCIndexClient <address> upsertlisting <listing's JSON>");
                return 2;
            }

            var request = new DataSet();
            // Only the exact word "upsertlisting" selects this path; any other verb falls through
            // to a search.
            if (args[1] == "upsertlisting")
            {
                request.Tables.Add("upsertlisting").Columns.Add("fields");
                request.Tables[0].Rows.Add(args[2]);
            }
            else
            {
                var search = request.Tables.Add("search");
                search.Columns.Add("searchtype");
                search.Columns.Add("query");
                // The query is optional: "addr search listings" gives the row ("listings", "").
                search.Rows.Add(args[2], args.Length > 3 ? args[3] : "");

                var filters = request.Tables.Add("filters");
                filters.Columns.Add("name");
                filters.Columns.Add("value");
                // These defaults fill any paging field that is not given, once at least one option
                // turns paging on.
                string page = "1", pagesize = "25", sort = "", order = "";
                bool paging = false;
                // Extra arguments start at index 4, after address, verb, search type and query.
                for (int i = 4; i < args.Length; i++)
                {
                    // The limit of 2 keeps later '=' signs in the value, so "q=a=b" gives name "q"
                    // and value "a=b"; an argument without '=' gets an empty value.
                    var nv = args[i].Split(new[] { '=' }, 2);
                    var value = nv.Length > 1 ? nv[1] : "";
                    switch (nv[0])
                    {
                        case "--page": page = value; paging = true; break;
                        case "--pagesize": pagesize = value; paging = true; break;
                        case "--sort": sort = value; paging = true; break;
                        case "--order": order = value; paging = true; break;
                        // Anything that is not a paging option, including an unknown "--x",
                        // becomes a filter row, and a repeated name adds another row.
                        default: filters.Rows.Add(nv[0], value); break;
                    }
                }
                // Without any paging option, no paging table is sent.
                if (paging)
                {
                    var paged = request.Tables.Add("paging");
                    paged.Columns.Add("page");
                    paged.Columns.Add("pagesize");
                    paged.Columns.Add("sort");
                    paged.Columns.Add("order");
                    paged.Rows.Add(page, pagesize, sort, order);
                }
            }

            // The binding that IndexManager.OnStart builds.
            var b = new NetTcpBinding();
            b.Security.Mode = SecurityMode.None;
            // Day-long timeouts and maximal reader quotas let very large DataSets pass in either
            // direction.
            b.ReceiveTimeout = new TimeSpan(1, 0, 0, 0);
            b.SendTimeout = new TimeSpan(1, 0, 0, 0);
            b.MaxReceivedMessageSize = int.MaxValue;
            b.ReaderQuotas = new XmlDictionaryReaderQuotas
            {
                MaxStringContentLength = int.MaxValue,
                MaxDepth = int.MaxValue,
                MaxBytesPerRead = int.MaxValue,
                MaxNameTableCharCount = int.MaxValue,
                MaxArrayLength = int.MaxValue
            };

            var factory = new ChannelFactory<NCKO.INCIndex>(b, new EndpointAddress(args[0]));
            var answer = factory.CreateChannel().GetServiceData(request);
            factory.Close();

            // A null reply still exits with code 0.
            if (answer == null)
            {
                Console.WriteLine("(no DataSet)");
                return 0;
            }
            foreach (DataTable table in answer.Tables)
            {
                Console.WriteLine("table " + table.TableName);
                foreach (DataRow row in table.Rows)
                {
                    foreach (DataColumn column in table.Columns)
                        Console.WriteLine("  " + column.ColumnName + ": " + row[column]);
                    // A blank line separates rows.
                    Console.WriteLine();
                }
            }
            return 0;
        }
    }
}
