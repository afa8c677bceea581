/*
 * Incrementally copies listing rows from a MySQL database into Lucene indexes on disk, one per
 * state and activity status plus an all-states index per status. Update loops until stop is set:
 * each pass reads up to 1000 rows changed since a saved timestamp, hashes each row to tell new,
 * changed and unchanged listings apart, and removes listings whose active flag flipped from the
 * opposite-status index. New listings are written in one batch per index directory, then queued
 * updates and deletes run through SimpleLucene's shared queue. The timestamp and the ids read in
 * the last pass persist in syncstate.txt so a restart resumes there, and IndexDefinition gives
 * every written document the same shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using MySql.Data;

using System.Data.SqlClient;
using System.Data;
using System.Net.Mail;
using System.ServiceModel;
using System.Security.Cryptography;
using SimpleLucene;

namespace NCIndex
{
    class Updater
    {
        /// <summary>
        /// Maps an index subdirectory name (a state abbreviation or all, then _active or _inactive)
        /// to its opened Lucene directory. It is filled from the existing subfolders when Update
        /// starts and extended when a pass meets a new key; the row loop only uses it to test
        /// whether an index for a key exists.
        /// </summary>
        static Dictionary<String,Lucene.Net.Store.Directory> fdirectorys = new Dictionary<string,Lucene.Net.Store.Directory>();

        /// <summary>
        /// The Update loop and its idle wait check this flag; once it is true the current pass
        /// finishes, any wait ends early and Update returns.
        /// </summary>
        public static bool stop = false;
        /// <summary>
        /// Tells SimpleLucene how to turn a listing row, given as column name to text value, into a
        /// document and how to find that document again by its id.
        /// </summary>
        public class IndexDefinition : SimpleLucene.IIndexDefinition<Dictionary<string, string>>
        {
            /// <summary>
            /// Each column becomes a stored field, indexed or not depending on its name, while
            /// three unstored search fields are built alongside: content for free text, regionids
            /// for region ids and regiontext for place names.
            /// </summary>
            public Lucene.Net.Documents.Document Convert(Dictionary<string,string> entity)
            {
                var document = new Lucene.Net.Documents.Document();
                var sm = "";
                var sregions = "";
                var srtext = "";

                foreach (var kvp in entity)
                {
                    var fieldvalue = kvp.Value;
                    var fieldname = kvp.Key.ToLower();

                    // Free text takes every non-URL value whose column does not end in _id, plus
                    // mls_id, each followed by " . "; a row with city Oak and beds 3 adds "Oak . "
                    // and "3 . " to content.
                    if (fieldvalue != null && (fieldname == "mls_id" || (!fieldvalue.StartsWith("http") && !fieldname.EndsWith("_id"))))
                    {
                        sm = sm + fieldvalue + " . ";
                    }

                    if(fieldname.ToLower().StartsWith("region_")) {

                        // Empty or zero region ids are left out, so region_state_id 7 with
                        // region_city_id 0 gives regionids "7 ".
                        if (fieldvalue != null && fieldvalue != "" && fieldvalue != "0")
                        {
                            sregions = sregions + fieldvalue + " ";

                        }
                    }


                    // Columns naming a place, plus the MLS number, are copied into regiontext
                    // separated by spaces.
                    if (fieldname == "address" || fieldname == "address_normalized" || fieldname == "state" || fieldname == "abbreviated" || fieldname == "city" || fieldname == "neighborhood" || fieldname == "zip" || fieldname == "mls_id" || fieldname == "county" || fieldname == "subdivision" || fieldname == "neighborhood" || fieldname == "school_district" || fieldname == "area")
                    {
                        srtext = srtext + fieldvalue + " ";
                    }

                    // Id columns other than mls_id and the numeric listing attributes are stored
                    // as single-precision numeric fields rather than text; a value that does not
                    // parse, such as the empty string from a NULL column, is stored as 0.
                    if (fieldname != "mls_id" && (fieldname.EndsWith("_id") || fieldname == "beds" || fieldname == "baths" || fieldname == "price" || fieldname == "square_feet" || fieldname == "year_built"))
                    {
                        float fval = 0;
                        if (!float.TryParse(fieldvalue, out fval))
                        {
                            fval = 0;
                            
                        }
                        var f = new SingleField(fieldname, fval, Field.Store.YES);
                        document.Add(f);

                    }
                    else if (fieldname == "updated")
                    {
                        DateTime updv;
                        if (!DateTime.TryParse(fieldvalue, out updv))
                        {
                            updv = new DateTime(0);
                        }
                        // Stored as a sortable string at hour resolution, so minutes and seconds
                        // are dropped; an unparseable value becomes the zero DateTime.
                        fieldvalue = DateTools.DateToString(updv, DateResolution.HOUR);
                        document.Add(new Field(fieldname, fieldvalue, Field.Store.YES, Field.Index.ANALYZED_NO_NORMS));
                       
                        
                    }
                    else if(fieldname=="active" || fieldname=="listing_type" || fieldname=="mls_id" || fieldname=="id")
                    {
                        document.Add(new Field(fieldname, fieldvalue, Field.Store.YES, Field.Index.ANALYZED_NO_NORMS));
                    }
                    else
                    {
                        // Everything else, including the hash column added by Update, is stored
                        // only: it can be read back from a hit, as Update does with hash, but not
                        // searched.
                        document.Add(new Field(fieldname, fieldvalue, Field.Store.YES, Field.Index.NO));
                    }
                                        
                    

                    
                }

                // A listing with no region ids gets the token 0, so it can still be matched by
                // region id.
                if (sregions == "")
                    sregions = "0";

                // The three combined fields are indexed but not stored; they exist only to be
                // searched.
                document.Add(new Field("content", sm, Field.Store.NO, Field.Index.ANALYZED_NO_NORMS));
                document.Add(new Field("regionids", sregions, Field.Store.NO, Field.Index.ANALYZED_NO_NORMS));
                document.Add(new Field("regiontext", srtext, Field.Store.NO, Field.Index.ANALYZED_NO_NORMS));

                return document;
            }

            /// <summary>
            /// Identifies the document for updates and deletes by its id term; the entity must have
            /// an id key or the lookup throws.
            /// </summary>
            public Lucene.Net.Index.Term GetIndex(Dictionary<string,string> entity)
            {
                return new Lucene.Net.Index.Term("id", entity["id"]);
            }
        }

        /// <summary>
        /// Runs the sync loop on the calling thread and returns only when stop is set or an error
        /// occurs outside a pass, such as failing to create or open the index folder.
        /// </summary>
        public static void Update()
        {
            fdirectorys.Clear();
            List<Lucene.Net.Index.IndexWriter> writers = new List<IndexWriter>();

            // The zero DateTime as starting point means that without saved state the first query
            // takes rows from the earliest updated value onward.
            DateTime since = new DateTime(0);

            string active_listings = "";

            StringBuilder syncset = new StringBuilder();

            if (System.IO.File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syncstate.txt")))
            {
                
                var state = System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syncstate.txt"));
                // The saved file holds the timestamp on its first line and the comma-separated ids
                // of the last pass on its second; the timing lines after them are not read.
                var states = state.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                since = DateTime.Parse(states[0]);
                active_listings = states[1];
                syncset.Append(states[1]);
            }

                try
                {
                    string idir = IndexManager.INDEX_DIRlistings;
                    // fdirectorys was just cleared, so this always scans: every existing subfolder
                    // becomes a known index named after the folder.
                    if (fdirectorys.Count == 0)
                    {
                        if (!System.IO.Directory.Exists(idir))
                            System.IO.Directory.CreateDirectory(idir);

                        var directofdirects = System.IO.Directory.GetDirectories(idir);
                        foreach (var somedir in directofdirects)
                        {
                            var si = new System.IO.DirectoryInfo(somedir);
                            var d = Lucene.Net.Store.FSDirectory.Open(si);
                            var name = System.IO.Path.GetFileName(somedir);

                            fdirectorys.Add(name, d);

                        }

                    }
                    var i = 0;

                    // One iteration is one pass of at most 1000 rows; its starting since and id
                    // list are kept so a failed pass can be rolled back.
                    do
                    {
                        MySql.Data.MySqlClient.MySqlConnection conn = null;
                        var addedIndexServices = new HashSet<SimpleLucene.IIndexService>();
                        DateTime passsince = since;
                        string passsyncset = syncset.ToString();
                        try
                        {
                            DateTime start = DateTime.Now;

                            string connStr = System.Configuration.ConfigurationManager.AppSettings["NCMySqlConnection"];

                            conn = new MySql.Data.MySqlClient.MySqlConnection(connStr);
                            conn.Open();
                            // The ids read in the previous pass, e.g. ", 5, 9" gives ["5", "9"],
                            // which become parameters @id0 and @id1 below.
                            var notinids = syncset.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => id.Trim()).Where(id => id != "").ToList();
                            // Joined lookup columns come before l.*, so when the row loop keeps
                            // only the first column of a name, these aliases win over a listing
                            // column of the same name. The NOT clause skips rows at exactly @since
                            // whose ids were already read: with since T and ids 5 and 9 it adds
                            // "and not (updated=T and l.id in (@id0,@id1))", so reading resumes at
                            // T without repeating them. Rows come in updated order, at most 1000
                            // per pass.
                            string query = @"
SET SESSION TRANSACTION ISOLATION LEVEL READ UNCOMMITTED ;
select 
rs.name state
,rs.abbreviated
,rz.zip zip 
,rc.name city 
,rn.name neighborhood
,r.name region

,lt.name listing_type
,ltp.name listing_parent_type 

,ag.original_name agent_name
,ag.address 		agent_address
,ag.phone 			agent_phone
,ag.phone_office 	agent_phone_office
,ag.phone_fax 		agent_phone_fax
,ag.email 			agent_email
,ag.summary			agent_summary
,ag.url				agent_url
,ag.donotdisplay	agent_dontdisplay
,ag.comments		agent_comments
,ag.image			agent_image
,ag.points			agent_points

,ag1.original_name agent1_name
,ag1.address 		agent1_address
,ag1.phone 			agent1_phone
,ag1.phone_office agent1_phone_office
,ag1.phone_fax 	agent1_phone_fax
,ag1.email 			agent1_email
,ag1.summary		agent1_summary
,ag1.url				agent1_url
,ag1.donotdisplay	agent1_dontdisplay
,ag1.comments		agent1_comments
,ag1.image			agent1_image
,ag1.points			agent1_points

,of.original_name	office_name
,of.phone			office_phone
,of.phone_fax		office_phone_fax
,of.url				office_url
,of.slogan			office_slogen
,of.address_normalized office_address

,of1.original_name	office1_name
,of1.phone			office1_phone
,of1.phone_fax		office1_phone_fax
,of1.url				office1_url
,of1.slogan			office1_slogen
,of1.address_normalized office1_address

,l.* 
from listing l
inner join region rs on rs.id=l.region_state_id
left outer join region_zip rz on rz.id=l.region_zip_id
left outer join region rc on rc.id=l.region_city_id
left outer join region rn on rn.id=l.region_neighborhood_id
left outer join region r on r.id=l.region_id
left outer join listing_type lt on lt.id=l.listing_type_id
left outer join listing_type ltp on ltp.id=l.listing_type_parent_id
left outer join agent ag on ag.id=l.listing_agent_primary_id
left outer join agent ag1 on ag1.id=l.listing_agent_1_id
left outer join office of on of.id=l.listing_office_primary_id
left outer join office of1 on of1.id=l.listing_office_1_id

where updated>=@since 
" + (notinids.Count > 0 ? @" and not (updated=@since and l.id in (" + string.Join(",", notinids.Select((id, idx) => "@id" + idx)) + "))" : "") + @"
order by updated limit 1000;
COMMIT ;";

                            // From here syncset collects the ids of this pass, the exclusion list
                            // for the next one.
                            syncset.Clear();


                        Log(query);
                        MySql.Data.MySqlClient.MySqlCommand myc = conn.CreateCommand();
                        myc.CommandText = query;
                        // The timestamp is sent as text in yyyy-MM-dd HH:mm:ss form, so fractions
                        // of a second are dropped.
                        myc.Parameters.AddWithValue("@since", since.ToString("yyyy-MM-dd HH:mm:ss"));
                        for (int pi = 0; pi < notinids.Count; pi++)
                            myc.Parameters.AddWithValue("@id" + pi, notinids[pi]);

                        var r = myc.ExecuteReader();
                        string ssmd = "sql ms:" + DateTime.Now.Subtract(start).TotalMilliseconds + "\r\n";

                        start = DateTime.Now;

                        // Tasks go to SimpleLucene's shared IndexQueue singleton; they run only
                        // after the read loop and the batch insert, when the queue is drained
                        // below.
                        Action<SimpleLucene.IndexManagement.IIndexTask> ProcessEntity_Queue_Add = t =>
                        {
                            SimpleLucene.IndexManagement.IndexQueue.Instance.Queue(t);
                        };

                        // New listings grouped by full index directory path, to be written with
                        // one IndexEntities call per directory.
                        var lnew = new Dictionary<string, List<Dictionary<string, string>>>();
                        

                        // cnt counts every row read, including rows skipped for a missing id,
                        // state or active column; it decides the idle wait below.
                        int cnt = 0;
                        while (r.Read())
                        {
                            cnt++;
                            var listing = new Dictionary<string, string>();
                            var sm = new StringBuilder();
                            var updated = "";
                            string listingid = "";
                            string state = "";
                            string active = "";

                            for (int y = 0; y < r.FieldCount; y++)
                            {


                                var k = r.GetName(y).ToLower();
                                // Column names are lower-cased and the first of any duplicates
                                // kept; a NULL value becomes an empty string through DBNull's
                                // ToString.
                                if (!listing.ContainsKey(k))
                                {
                                    listing.Add(k, r.GetValue(y).ToString());
                                    if (k == "id")
                                        listingid = r.GetValue(y).ToString();
                                    if (k == "updated")
                                    {
                                        // since moves to each row's updated value; with rows
                                        // ordered by updated it ends at the last and largest one,
                                        // where the next pass starts.
                                        since = DateTime.Parse(r.GetValue(y).ToString());
                                    }
                                    if (k == "abbreviated")
                                    { state = r.GetValue(y).ToString(); }

                                    // Only the exact text 1 counts as active; any other value,
                                    // NULL included, maps to inactive, so active stays empty only
                                    // when the column is absent.
                                    if (k == "active")
                                    { active = r.GetValue(y).ToString() == "1" ? "active" : "inactive"; }
                                    // Timestamp-like columns are left out of the hash input, so a
                                    // row whose only change is a date or updated value hashes the
                                    // same and is treated as unchanged.
                                    if (!k.Contains("_date") && !k.Contains("updated") && !k.Contains("created") && !k.Contains("crawled"))
                                    {
                                        sm.Append(r.GetValue(y));
                                    }

                                }


                            }


                            Log("parsed listing id:" + listingid + ", updated: " + since + "<br/>");

                            // Rows without an id or a state abbreviation are skipped entirely:
                            // neither indexed nor added to syncset.
                            if (listingid != "" && state != "" && active != "")
                            {



                                syncset.Append(", " + listingid);


                                

                                Log("got state:" + state + "<br/>");

                                // md5k is 32 uppercase hex digits plus a trailing z; it is stored
                                // in the document's hash field and compared with the stored value
                                // on later passes.
                                var md5k = CalculateMD5Hash(sm.ToString()) + "z";
                                listing.Add("hash", md5k);

                                // Index name for this listing, e.g. abbreviation TX with active 1
                                // gives TX_active.
                                var key = state + "_" + active;

                                Log("key:" + key + "<br/>");

                                // Two rounds: the first handles the per-state index, the second,
                                // after key is switched at the bottom, the all-states index of the
                                // same status with the same logic.
                                for (var iis = 0; iis < 2; iis++)
                                {
                                    var found = false;
                                    var unchanged = false;
                                    var changed = false;
                                    // The index for the other status: TX_active pairs with
                                    // TX_inactive and the reverse; inactive is tested first
                                    // because active is a substring of it.
                                    var oppositekey = key.Contains("inactive") ? key.Replace("inactive", "active") : key.Replace("active", "inactive");
                                    // A key with no index yet gets an empty one created on disk
                                    // and committed, so the searches below can open it.
                                    if (!fdirectorys.ContainsKey(key))
                                    {
                                        Log("index does not exist:" + key + "<br/>");
                                        var spath = System.IO.Path.Combine(idir, key);
                                        System.IO.Directory.CreateDirectory(spath);
                                        var si = new System.IO.DirectoryInfo(spath);
                                        var nd = Lucene.Net.Store.FSDirectory.Open(si);

                                        var writer = new Lucene.Net.Index.IndexWriter(Lucene.Net.Store.FSDirectory.Open(si),
                                        new IndexWriterConfig(Lucene.Net.Util.LuceneVersion.LUCENE_48, new Lucene.Net.Analysis.Standard.StandardAnalyzer(Lucene.Net.Util.LuceneVersion.LUCENE_48)) { OpenMode = OpenMode.CREATE });
                                        var reade = DirectoryReader.Open(writer, true);




                                        writer.Commit();
                                        writer.ForceMerge(1);
                                        writer.Dispose();
                                        fdirectorys.Add(key, nd);
                                        Log("created index:" + key + "<br/>");

                                    }
                                    // Looks the listing up by id in its current index to choose
                                    // between skipping, updating and inserting.
                                    if (fdirectorys.ContainsKey(key))
                                    {
                                        Log("index exists:" + key + "<br/>");
                                        string oldhash = "";

                                        var search_dir = new SimpleLucene.Impl.DirectoryIndexSearcher(new System.IO.DirectoryInfo(System.IO.Path.Combine(idir, key)), true);

                                        using (var test_searcher = new SimpleLucene.Impl.SearchService(search_dir))
                                        {

                                            var search_query = new Lucene.Net.Search.TermQuery(new Lucene.Net.Index.Term("id", listingid));

                                            var sres = test_searcher.SearchIndex(search_query);
                                            var PreviousResults = sres.Results;
                                            found = PreviousResults.Count() > 0;

                                            if (found)
                                            {
                                                // Takes the stored hash of the first hit; this
                                                // relies on every indexed document carrying a hash
                                                // field, which Update adds before any document is
                                                // written.
                                                oldhash = PreviousResults.First().GetValues("hash").First();
                                            }

                                        }



                                        Log("Found:" + found + " <br/>");
                                        if (found)
                                        {
                                            if (oldhash == md5k)
                                            {
                                                unchanged = true;
                                                Log("listing unchanged:" + listingid + "<br/>");

                                            }
                                            else
                                            {
                                                changed = true;
                                                Log("listing changed:" + listingid + "<br/>");


                                                // A changed listing is not rewritten now but queued
                                                // as an update task against this index directory.
                                                var item = new SimpleLucene.IndexManagement.EntityUpdateTask<Dictionary<string, string>>(
                                                    listing, new IndexDefinition(),
                                                    new SimpleLucene.Impl.FileSystemIndexLocation(new System.IO.DirectoryInfo(System.IO.Path.Combine(idir, key))));


                                                ProcessEntity_Queue_Add(item);


                                                Log("listing updated:" + listingid + "<br/>");

                                            }

                                        }

                                    }
                                    // Whatever happened above, a copy of the listing in the
                                    // opposite-status index is queued for deletion, so a listing
                                    // whose active flag flipped ends up under one status only.
                                    if (fdirectorys.ContainsKey(oppositekey))
                                    {
                                        Log("oposit index exists:" + key + "<br/>");

                                        var search_dir = new SimpleLucene.Impl.DirectoryIndexSearcher(new System.IO.DirectoryInfo(System.IO.Path.Combine(idir, oppositekey)), true);

                                        using (var test_searcher = new SimpleLucene.Impl.SearchService(search_dir))
                                        {

                                            var search_query = new Lucene.Net.Search.TermQuery(new Lucene.Net.Index.Term("id", listingid));
                                            var sres = test_searcher.SearchIndex(search_query);

                                            var PreviousResults = sres.Results;
                                            found = PreviousResults.Count() > 0;
                                        }


                                        Log("Found:" + found + " <br/>");
                                        if (found)
                                        {
                                            Log("listing exists in the oposit status:" + listingid + "<br/>");
                                            var item = new SimpleLucene.IndexManagement.EntityDeleteTask<Dictionary<string, string>>(
                                                   new SimpleLucene.Impl.FileSystemIndexLocation(new System.IO.DirectoryInfo(System.IO.Path.Combine(idir, oppositekey)))
                                                   ,"id", listingid);

                                            ProcessEntity_Queue_Add(item);

                                            Log("listing deleted from oposit status:" + listingid + "<br/>");

                                        }

                                    }
                                    // Listings not found in the current index, so neither
                                    // unchanged nor changed, join the new-listings batch; the same
                                    // dictionary is batched for both the state and the all-states
                                    // index.
                                    if (!unchanged && !changed)
                                    {
                                        if (!lnew.ContainsKey(System.IO.Path.Combine(idir, key)))
                                        {
                                            lnew.Add(System.IO.Path.Combine(idir, key), new List<Dictionary<string, string>>());

                                        }
                                        lnew[System.IO.Path.Combine(idir, key)].Add(listing);
                                        Log("listing inserted:" + listingid + "<br/>");
                                    }
                                    // Switches the second round to the all-states index for the
                                    // same status.
                                    key = "all_" + active;
                                }
                                i++;
                            }
                        }

                        ssmd += "proc loop ms:" + DateTime.Now.Subtract(start).TotalMilliseconds + "\r\n";
                        start = DateTime.Now;


                        // Each directory's batch is retried every 5 seconds until IndexEntities
                        // completes; the loop flag is set only on success, so a lasting failure
                        // keeps the pass here.
                        foreach (var ldir in lnew)
                        {
                            var ldirlistings = new SimpleLucene.Impl.DirectoryIndexWriter(new System.IO.DirectoryInfo(ldir.Key), false);
                            bool retry = false;
                            while (!retry)
                            {
                                try
                                {
                                    using (var service = new SimpleLucene.Impl.IndexService(ldirlistings))
                                    {
                                        service.IndexEntities(ldir.Value, new IndexDefinition());
                                    }
                                    retry = true;
                                }
                                catch (Exception e)
                                {
                                    NCKO.StatUtil.HandleException(e);
                                    System.Threading.Thread.Sleep(5000);
                                }
                            }
                        }
                        ssmd += "added listings ms:" + DateTime.Now.Subtract(start).TotalMilliseconds + "\r\n";
                        start = DateTime.Now;

                        SimpleLucene.IndexManagement.IIndexTask itask;

                        // Queued updates and deletes run after the inserts; an index service is
                        // made once per task options and reused for later tasks, kept in
                        // addedIndexServices.
                        while (SimpleLucene.IndexManagement.IndexQueue.Instance.TryDequeue(out itask))
                        {
                            

                            var indexService = addedIndexServices.WithOptions(itask.IndexOptions);

                            if (indexService == null)
                            {
                                indexService = new SimpleLucene.Impl.IndexService(new SimpleLucene.Impl.DirectoryIndexWriter(
                                    itask.IndexOptions.IndexLocation.GetDirectory(),
                                    itask.IndexOptions.RecreateIndex));

                                addedIndexServices.Add(indexService);
                            }

                            itask.Execute(indexService);

                            Log("executed:" + itask + " on " + indexService + "<br/>");

                        }

                        ssmd += "updated listings ms:" + DateTime.Now.Subtract(start).TotalMilliseconds + "\r\n";
                        start = DateTime.Now;

                        // Services are disposed only after all tasks ran; on failure the catch
                        // below disposes them too.
                        foreach (var srv in addedIndexServices)
                        {
                            srv.Dispose();
                        }

                        ssmd += "disposed ms:" + DateTime.Now.Subtract(start).TotalMilliseconds + "\r\n";

                        conn.Close();

                        var sfilename = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syncstate.txt");

                        // Saves the resume point: since, the ids of this pass, then timing lines
                        // and the row count. The first two lines must stay in this order, as the
                        // start of Update reads them by position.
                        System.IO.File.WriteAllText(sfilename, since + "\r\n" + syncset.ToString() + "\r\n\r\n" + ssmd + "\r\n\r\nRowcount:" + cnt);

                        // A short pass means the source has caught up, so it waits up to 60
                        // seconds, checking stop each second; a pass of 500 or more rows starts
                        // the next one at once.
                        if (cnt < 500)
                        {
                            var loop = 0;
                            while (loop < 60 && !stop)
                            {
                                System.Threading.Thread.Sleep(1000);
                                loop++;
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        NCKO.StatUtil.HandleException(e);
                        // The connection and any services made in this pass are released before
                        // the rollback, since the next pass opens its own.
                        if (conn != null)
                            conn.Close();
                        foreach (var srv in addedIndexServices)
                        {
                            srv.Dispose();
                        }
                        // the rows of the failed pass are read again
                        since = passsince;
                        syncset.Clear().Append(passsyncset);
                        System.Threading.Thread.Sleep(5000);
                    }


                } while (!stop);
                }
                catch (Exception e)
                {

                    // Errors outside a pass, such as when opening the index folders, are reported
                    // and end Update.
                    NCKO.StatUtil.HandleException(e);

                }
        }
        static void Log(string msg)
        {
        }

        /// <summary>
        /// Returns the MD5 of the text's ASCII bytes as 32 uppercase hex digits; characters outside
        /// ASCII become '?' before hashing.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // X2 gives two uppercase digits per byte, e.g. byte 10 becomes 0A.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
