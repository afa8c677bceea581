/*
 * A Windows service that answers Lucene searches over listing, agent and office indexes through a
 * net.tcp WCF endpoint, queues listing updates, and extracts short descriptive phrases from free
 * text. OnStart starts the Updater thread, opens the ServiceHost, and then runs InitServer on
 * another thread. InitServer fills the static region tables and phrase lists once, from files in
 * the application base directory. Search reads the region tables to pick an index folder, and
 * GetEnts reads the phrase lists. The host is open before InitServer runs, so calls arriving
 * during loading find these tables partly filled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.ServiceModel;
using System.Configuration;
using System.Data;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using System.Collections;
using Lucene.Net.Documents;
using Lucene.Net.Util;
using System.Threading;
using System.Linq;
using System.Text;

using System.Xml;
using System.Text.RegularExpressions;

namespace NCIndex {

    /// <summary>
    /// Service class whose static members hold the lookup data and the search and phrase-extraction
    /// logic shared by every call the WCF host dispatches.
    /// </summary>
    public class IndexManager : System.ServiceProcess.ServiceBase {



        #region statics, etc.
        /// <summary>
        /// Lock object for the one-time load in InitServer; together with binit it keeps the static
        /// tables from being filled twice when InitServer runs on more than one thread.
        /// </summary>
        static object syncRoot = new Object();

        /// <summary>
        /// Root folder of the listing indexes; each subfolder is named "&lt;prefix&gt;_active" or
        /// "&lt;prefix&gt;_inactive", where the prefix is a state abbreviation or "all", as built
        /// in AddOrUpdateItem and Search.
        /// </summary>
        public static string INDEX_DIRlistings = Properties.Settings.Default.INDEX_DIR;
        /// <summary>
        /// Index folders for agent and office searches; Search opens them directly, whatever the
        /// region filter.
        /// </summary>
        static DirectoryInfo INDEX_DIRagents = new DirectoryInfo(Properties.Settings.Default.INDEX_DIRagents);
        static DirectoryInfo INDEX_DIRoffices = new DirectoryInfo(Properties.Settings.Default.INDEX_DIRoffices);

        /// <summary>
        /// Maps a listing_type filter value to Lucene query text made of quoted alternatives joined
        /// by OR; filled in InitServer and read by Search.
        /// </summary>
        static Dictionary<string, string> PropertyTypes = new Dictionary<string, string>();


        /// <summary>
        /// Terms and phrases GetEnts treats as meaningful, each mapped to an optional description.
        /// InitServer inserts them longest key first, and GetEnts walks the keys to glue multiword
        /// phrases into single tokens.
        /// </summary>
        static Dictionary<string, string> forcedincludes = new Dictionary<string, string>();
        static List<string> forcedincludesNoDesc = new List<string>();
        /// <summary>
        /// Staging dictionary used only during InitServer: it gathers terms from the built-in array
        /// and both text files, then its entries are copied into forcedincludes by length and it is
        /// emptied.
        /// </summary>
        static Dictionary<string, string> lforcedincludes = new Dictionary<string, string>();
        /// <summary>
        /// Linking words: in GetEnts they let a running phrase continue, and they are stripped from
        /// the start and end of finished phrases.
        /// </summary>
        static List<string> wordlinks = new List<string>();
        /// <summary>
        /// Tokens that end the current phrase in GetEnts; the token itself is not kept.
        /// </summary>
        static List<string> lineenders = new List<string>();
        /// <summary>
        /// Day, month and number words that GetEnts treats like tokens containing digits.
        /// </summary>
        static List<string> stringnums = new List<string>();
        /// <summary>
        /// Negation words: one directly before the start of a phrase is prepended to it, and any
        /// phrase containing one gets a " (Negative)" suffix.
        /// </summary>
        static List<string> negatives = new List<string>();
        /// <summary>
        /// Words allowed to stand alone as a GetEnts result, in singular and plural form;
        /// single-word phrases not listed here are dropped.
        /// </summary>
        static List<string> allowdsingle = new List<string>();
        /// <summary>
        /// A GetEnts result whose first word is in this list is discarded.
        /// </summary>
        static List<string> removeiffirst = new List<string>();



        /// <summary>
        /// Built-in phrase list; InitServer adds each entry and its form with "s" appended through
        /// Dictionary.Add. Entries must therefore be distinct, and no entry may equal another plus
        /// "s", or InitServer throws.
        /// </summary>
        static string[] forcedincludeterms = new string[] { 
            "model available",
            "golf course",
            "models open",
            "close to",
            "swim & tennis",
            "swim and tennis",
            "tennis and swim",
            "tennis & swim",
            "tennis",
            "patio",
            "garden",
            "elevator",
            "sauna",
            "music",
            "north",
            "south",
            "east",
            "west",
            "water",
            "exercise",
            "media",
            "library",
            "club",
            "villa",
            "custom",
            "car",
            "top",
            "central",
            "work",
            "year",
            "need",
            "room",
            "home",
            "kitchen",
            "master",
            "bedroom",
            "garage",
            "floor",
            "fireplace",
            "family",
            "granite",
            "dining",
            "pool",
            "yard",
            "house",
            "hardwood",
            "level",
            "window",
            "plan",
            "storage",
            "backyard",
            "parking",
            "laundry",
            "park",
            "basement",
            "office",
            "quite",
            "porch",
            "spa",
            "beach",
            "stone",
            "bright",
            "country",
            "balcony",
            "landscaping",
            "landscape",
            "school",
            "ocean",
            ",marble",
            "stove",
            "renovated",
            "deck"
            
        };

        /// <summary>
        /// Single words allowed as standalone results; InitServer copies them into allowdsingle
        /// along with the same words plus "s".
        /// </summary>
        static string[] allowedsingleterms = new string[] { 
            "cul-de-sac",
            "exercise",
            "media",
            "model available",
            "golf course",
            "tennis",
            "patio",
            "garden",
            "elevator",
            "sauna",
            "library",
            "central",
            "kitchen",
            "garage",
            "fireplace",
            "granite",
            "pool",
            "yard",
            "hardwood",
            "storage",
            "backyard",
            "parking",
            "laundry",
            "park",
            "basement",
            "office",
            "quite",
            "porch",
            "spa",
            "beach",
            "stone",
            "bright",
            "country",
            "balcony",
            "landscaping",
            "landscape",
            "school",
            "ocean",
            ",marble",
            "stove",
            "renovated",
            "deck"
        };

        static bool inited = false;
        /// <summary>
        /// Set once InitServer has begun loading; it is checked before and after taking syncRoot so
        /// that only the first caller loads.
        /// </summary>
        static bool binit = false;


        /// <summary>
        /// Word trie of region names. Each lowercase word of a name leads one level deeper, and the
        /// node for the last word holds RegionIDmeta entries keyed by region id.
        /// </summary>
        public static RegionIndex FirstRegionWords = new RegionIndex();
        public static Dictionary<String, List<String>> FirstRegionChars = new Dictionary<String, List<String>>();
        /// <summary>
        /// Region id to region name, for every row of region.xml.
        /// </summary>
        public static Dictionary<String, String> RegionsById = new Dictionary<String, String>();
        /// <summary>
        /// Two-letter state abbreviation to the state's region id; only state rows (type "3") with
        /// a two-character abbreviation are entered here.
        /// </summary>
        public static Dictionary<String, String> RegionAbb = new Dictionary<String, String>();
        /// <summary>
        /// Reverse of RegionAbb: state region id to abbreviation. City rows and Search use it to
        /// turn a state id into the prefix of a listing index folder.
        /// </summary>
        public static Dictionary<String, String> StateID_Abbs = new Dictionary<String, String>();
        /// <summary>
        /// Every region id mapped to the state_id column of its row; Search uses it to check a
        /// region filter and to find the state.
        /// </summary>
        public static Dictionary<String, String> RegionID_StateID = new Dictionary<String, String>();
        /// <summary>
        /// Zip code to region id, read from region_zip.xml.
        /// </summary>
        public static Dictionary<String, String> RegionZips = new Dictionary<String, String>();
        public static Dictionary<String, String> CityStateZips = new Dictionary<String, String>();

        /// <summary>
        /// Distinct "City-Name_AB" keys for city rows, built from the trimmed name with spaces
        /// turned into hyphens and the state abbreviation; e.g. "San Jose" in a state abbreviated
        /// "CA" gives "San-Jose_CA".
        /// </summary>
        public static List<String> CityState = new List<String>();
        #endregion

        public static ServiceHost serviceHost;
        Thread tUpdate = null;
        bool stopped = false;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent only sets ServiceName; all lookup data is loaded later by
        /// InitServer.
        /// </summary>
        public IndexManager() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Startup order: the Updater thread starts first, the WCF host opens next, and InitServer
        /// runs last on its own thread, so OnStart returns without waiting for the files to load.
        /// </summary>
        protected override void OnStart(string[] args) {
            System.Diagnostics.EventLog.WriteEntry(
                "Application Error",
                "Info: NCIndex stating",
                System.Diagnostics.EventLogEntryType.Information);
            try {

                // Updater.Update runs until OnStop sets Updater.stop.
                tUpdate = new System.Threading.Thread(new System.Threading.ThreadStart(Updater.Update));
                tUpdate.Start();
                System.ServiceModel.NetTcpBinding b = new System.ServiceModel.NetTcpBinding();
                b.Security.Mode = System.ServiceModel.SecurityMode.None;
                // TimeSpan(1, 0, 0, 0) is one day, so idle or slow connections are kept for up to
                // a day.
                b.ReceiveTimeout = new TimeSpan(1, 0, 0, 0);
                b.SendTimeout = new TimeSpan(1, 0, 0, 0);
                if (b.ReliableSession != null) b.ReliableSession.InactivityTimeout = new TimeSpan(1, 0, 0, 0);
                // The message size limit and every reader quota are set to int.MaxValue, so large
                // requests and replies, such as big result DataSets, are not rejected for size.
                b.MaxReceivedMessageSize = int.MaxValue;
                b.ReaderQuotas = new XmlDictionaryReaderQuotas {
                    MaxStringContentLength = int.MaxValue,
                    MaxDepth = int.MaxValue,
                    MaxBytesPerRead = int.MaxValue,
                    MaxNameTableCharCount = int.MaxValue,
                    MaxArrayLength = int.MaxValue
                };
                b.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;

                // Hosts the NCIndex type on the NCKO.INCIndex contract, at the address stored
                // under the NCTCPLogicURIBase appSettings key.
                serviceHost = new ServiceHost(typeof(NCIndex));
                serviceHost.AddServiceEndpoint(
                    typeof(NCKO.INCIndex),
                    b,
                    System.Configuration.ConfigurationManager.AppSettings["NCTCPLogicURIBase"]);
                serviceHost.Open();

                (new System.Threading.Thread(new System.Threading.ThreadStart(this.InitServer))).Start();
            } catch (CommunicationException ex) {

                // Only a CommunicationException from the host setup reaches this handler; other
                // exceptions leave OnStart. By this point the Updater thread is already running.
                System.Diagnostics.EventLog.WriteEntry(
                    "Application Error",
                    "ObdeRen abort. error: " + ex.Message + "\r\n" + ex.StackTrace,
                    System.Diagnostics.EventLogEntryType.Error);
                // Abort tears the host down at once, without a graceful close.
                serviceHost.Abort();
            }
        }

        /// <summary>
        /// Loads the region tables from region.xml and region_zip.xml and the phrase lists from
        /// reterms.txt and retermsdescs.txt. It uses a double-checked lock, so later calls skip the
        /// load.
        /// </summary>
        private void InitServer() {
            if (!binit) {
                lock (syncRoot) {
                    if (!binit) {
                        binit = true;
                        // region.xml is read as a flat node stream. After a "row" start tag, the
                        // inner loop reads child elements until the next node named "row", which
                        // is the row's end tag. For each known child it steps to its text node and
                        // keeps the first value it sees.
                        XmlReader textReader1 = XmlReader.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "region.xml"));
                        textReader1.MoveToContent();
                        while (textReader1.Read())
                        {
                            if (textReader1.Name == "row") {
                                string name = "";
                                string id = "";
                                string state_id = "";
                                string city_id = "";
                                string abb = "";
                                string listing_count = "";
                                string region_type = "";
                                string parent_region = "";

                                while (textReader1.Read()) {
                                    if (textReader1.Name == "row") {
                                        break;
                                    }
                                    switch (textReader1.Name) {
                                        case "id":
                                            textReader1.Read();
                                            if (id == "") {
                                                id = textReader1.Value;
                                            }
                                            break;
                                        case "name":
                                            textReader1.Read();
                                            if (name == "") {
                                                name = textReader1.Value;
                                            }

                                            break;
                                        case "state_id":
                                            textReader1.Read();
                                            if (state_id == "") {
                                                state_id = textReader1.Value;
                                            }

                                            break;
                                        case "city_id":
                                            textReader1.Read();
                                            if (city_id == "") {
                                                city_id = textReader1.Value;
                                            }

                                            break;
                                        case "abbreviated":
                                            textReader1.Read();
                                            if (abb == "") {
                                                abb = textReader1.Value;
                                            }

                                            break;
                                        case "listing_count":
                                            textReader1.Read();
                                            if (listing_count == "") {
                                                listing_count = textReader1.Value;
                                            }

                                            break;
                                        case "region_type_id":
                                            textReader1.Read();
                                            if (region_type == "") {
                                                region_type = textReader1.Value;
                                            }

                                            break;
                                    }
                                }
                                // Region types: "3" is a state with no parent, "4" a city whose
                                // parent is its state, and "5" a region whose parent is its city;
                                // other types get an empty parent.
                                switch (region_type) {
                                    case "3":   //state
                                        break;
                                    case "4":   //city
                                        parent_region = state_id;
                                        // StateID_Abbs must already hold the city's state, or the
                                        // lookup throws; region.xml must therefore list a state
                                        // row before any of its city rows.
                                        string city_state = name.Trim().Replace(" ", "-") + "_" + StateID_Abbs[state_id];
                                        if (!CityState.Contains(city_state)) {
                                            CityState.Add(city_state);
                                        }
                                        break;
                                    case "5":
                                        parent_region = city_id;
                                        break;
                                }



                                // Only two-character abbreviations are kept; any other value is
                                // treated as no abbreviation.
                                if (abb.Length != 2) {
                                    abb = "";
                                }

                                // Dictionary.Add throws on a repeated id, so every id in
                                // region.xml must be unique.
                                RegionsById.Add(id, name);
                                RegionID_StateID.Add(id, state_id);

                                // The name is split on spaces and walked down the trie, creating
                                // nodes as needed. For example, "New York" goes through "new" and
                                // then "york", and the metadata is stored on the "york" node.
                                // Regions sharing a name share that node, with one RegionIDmeta
                                // entry per id.
                                String[] names = name.Split(new char[] { ' ' });
                                RegionIndex reg_map_at_word = FirstRegionWords;


                                for (int i = 0; i < names.Length; i++) {
                                    String name_part = names[i].ToLower();
                                    if (!reg_map_at_word.ContainsKey(name_part)) {
                                        reg_map_at_word.Add(name_part, new RegionIndex());
                                    }
                                    reg_map_at_word = reg_map_at_word[name_part];

                                    if (i == names.Length - 1) {
                                        if (!reg_map_at_word.RegionIDmeta.ContainsKey(id)) {
                                            reg_map_at_word.RegionIDmeta.Add(id, new Dictionary<string, string>());
                                            reg_map_at_word.RegionIDmeta[id].Add("type", region_type);
                                            reg_map_at_word.RegionIDmeta[id].Add("parent", parent_region);
                                            reg_map_at_word.RegionIDmeta[id].Add("parentStateID", state_id);
                                            reg_map_at_word.RegionIDmeta[id].Add("size", listing_count);

                                            // Only a state row with a valid abbreviation is
                                            // registered, and only the first time its id is seen
                                            // at this node; a repeated abbreviation makes
                                            // RegionAbb.Add throw.
                                            if (!string.IsNullOrEmpty(abb) && region_type == "3") {
                                                RegionAbb.Add(abb, id);
                                                StateID_Abbs.Add(id, abb);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // region_zip.xml uses the same row layout with id and zip children; a
                        // repeated zip makes RegionZips.Add throw.
                        XmlReader zipReader = XmlReader.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "region_zip.xml"));
                        while (zipReader.Read())
                        {
                            if (zipReader.Name == "row") {
                                string z = "";
                                string id = "";

                                while (zipReader.Read()) {
                                    if (zipReader.Name == "row") {
                                        break;
                                    }
                                    switch (zipReader.Name) {
                                        case "id":
                                            zipReader.Read();
                                            if (id == "") {
                                                id = zipReader.Value;
                                            }
                                            break;
                                        case "zip":
                                            zipReader.Read();
                                            if (z == "") {
                                                z = zipReader.Value;
                                            }
                                            break;
                                    }
                                }
                                RegionZips.Add(z, id);
                            }
                        }

                        // The value for each key is passed to Search's listing_type query parser;
                        // for example, "Land" becomes "Land" OR "Farm" as two quoted phrases.
                        PropertyTypes.Add("Single-Family", "\"Single Family\"");
                        PropertyTypes.Add("Residential", "\"Single Family\" OR \"Condo\" OR \"Town Houses\" OR \"Mobile Homes\"");
                        PropertyTypes.Add("Investment", "\"Multi-Unit\" OR \"Apartment\"");
                        PropertyTypes.Add("Land", "\"Land\" OR \"Farm\"");
                        PropertyTypes.Add("Recreational", "\"Recreational\" OR \"Fractional Interest\"");
                        PropertyTypes.Add("\"Fractional-Interest\"", "\"Fractional Interest\"");
                        removeiffirst.AddRange(new string[] { "so", "call", "without" });
                        negatives.AddRange(new string[] { "no", "not", "without" });
                        wordlinks.AddRange(new string[] { "to", "for", "per", "from", "by", "de", "almost", "leads", "or", "as", "on" });
                        lineenders.AddRange(new string[] { "an", "a", ".", "with", "across", "and", "&", "luxury", "will" });
                        string[] l = new string[] { "house", "lock", "split", "roof", "ceilings", "maker", "de", "price", "area", "court", "location", "amp", "home", "yard", "family", "value", "paint", "level", "double", "access", "ceiling", "starter", "time", "co", "range", "estate", "square", "usage", "lights", "options", "security", "condition", "flat", "use", "it", "story", "offer", "level" };
                        forcedincludesNoDesc.AddRange(l);
                        // Built-in terms are added with Add, so a duplicate throws; file terms
                        // below use ContainsKey and keep the first value.
                        foreach (string t in forcedincludeterms) {
                            lforcedincludes.Add(t, "");
                            lforcedincludes.Add(t + "s", "");
                        }
                        // reterms.txt holds one term per line. Each non-empty line is lowercased
                        // and added in singular and "s" form with an empty description.
                        string[] lflines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reterms.txt"));
                        foreach (string t in lflines) {
                            if (!String.IsNullOrEmpty(t)) {
                                if (!lforcedincludes.ContainsKey(t.ToLower())) {
                                    lforcedincludes.Add(t.ToLower(), "");
                                }
                                if (!lforcedincludes.ContainsKey(t.ToLower() + "s")) {
                                    lforcedincludes.Add(t.ToLower() + "s", "");
                                }
                            }
                        }
                        // retermsdescs.txt holds "term:<tab>description" entries, and lines
                        // without that separator are appended directly to the current entry. When
                        // a new separator line arrives while the buffer already holds one, the
                        // buffered entry is stored and the new line starts the buffer. For
                        // example, "deck:<tab>Raised platform" followed by "patio:<tab>Paved area"
                        // stores "deck" and "decks" with "Raised platform".
                        lflines = System.IO.File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "retermsdescs.txt"));
                        string all = "";
                        foreach (string s in lflines) {
                            if (!all.Contains(":\t") || !s.Contains(":\t")) {
                                all += s;
                            } else {
                                string[] lft = all.Split(new string[] { ":\t" }, System.StringSplitOptions.None);

                                all = s;
                                string t = lft[0];
                                if (lft.Length > 1)
                                {
                                    // Keys are lowercased with hyphens turned into spaces, and a
                                    // description here overwrites any empty value added earlier
                                    // for the same term.
                                    if (!lforcedincludes.ContainsKey(t.ToLower().Replace("-", " ")))
                                    {
                                        lforcedincludes.Add(t.ToLower().Replace("-", " "), lft[1]);
                                    }
                                    else {
                                        lforcedincludes[t.ToLower().Replace("-", " ")] = lft[1];
                                    }
                                    if (!lforcedincludes.ContainsKey(t.ToLower().Replace("-", " ") + "s"))
                                    {
                                        lforcedincludes.Add(t.ToLower().Replace("-", " ") + "s", lft[1]);
                                    }
                                    else
                                    {
                                        lforcedincludes[t.ToLower().Replace("-", " ") + "s"] = lft[1];
                                    }
                                }

                            }
                        }

                        // Copies the staged terms into forcedincludes in descending key length, so
                        // "swim and tennis" is inserted before "tennis".
                        var items = from pair in lforcedincludes orderby pair.Key.Length descending select pair;
                        foreach (KeyValuePair<string, string> pair in items) {
                            forcedincludes.Add(pair.Key, pair.Value);
                        }
                        lforcedincludes.Clear();

                        // allowdsingle gets each allowed word and the same word with "s" appended,
                        // so "garage" and "garages" both pass GetEnts' single-word check.
                        allowdsingle.AddRange(allowedsingleterms);
                        stringnums.AddRange(new string[] { "sun", "mon", "thu", "thr", "wen", "fri", "sat", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec", "january", "february", "march", "april", "june", "july", "august", "september", "october", "november", "december" });
                        foreach (string s in allowedsingleterms) {
                            allowdsingle.Add(s + "s");
                        }
                    }
                }
            }

            // The completion message goes through the error-log helper with an exception that is
            // never thrown, so its stack trace is empty.
            LogToEventLog(new Exception("done init II"), System.Diagnostics.EventLogEntryType.Error);
        }


        /// <summary>
        /// Only flags are set here; the Updater thread ends when it next checks Updater.stop.
        /// </summary>
        protected override void OnStop() {
            // log status
            LogToEventLog(new Exception("stopping"), System.Diagnostics.EventLogEntryType.Error);
            stopped = true;
            Updater.stop = true;
        }






        private static void AddRegionIDs(Dictionary<String, String> Listing) {

        }

        /// <summary>
        /// Writes the message and stack trace under the "Application Error" event source, with the
        /// given entry type.
        /// </summary>
        private static void LogToEventLog(Exception ex, System.Diagnostics.EventLogEntryType et) {
            System.Diagnostics.EventLog.WriteEntry("Application Error", ex.Message + "\r\n" + ex.StackTrace, et);
        }

        /// <summary>
        /// Takes the listing as a JSON object of string pairs. It acts only when id, abbreviated
        /// and active are all present and non-empty, and otherwise still returns the OK DataSet.
        /// The listing is queued for both its state prefix and "all". For example, active "1" with
        /// abbreviated "TX" updates TX_active and all_active, and deletes the id from TX_inactive
        /// and all_inactive if those folders exist.
        /// </summary>
        public static System.Data.DataSet AddOrUpdateItem(string itemtype, string itemfields) {
            // the listing's columns, as the Updater's query names them; indexed by the Updater's next pass, which drains the queue
            var listing = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, string>>(itemfields);
            if (new[] { "id", "abbreviated", "active" }.All(k => listing.ContainsKey(k) && !string.IsNullOrEmpty(listing[k]))) {
                StringBuilder sm = new StringBuilder();
                foreach (var kvp in listing) {
                    // The hash covers every value except those whose key contains "_date",
                    // "updated", "created" or "crawled", as substrings; "last_updated_by" is
                    // excluded too. A change that touches only timestamps therefore leaves the
                    // hash unchanged.
                    if (!kvp.Key.Contains("_date") && !kvp.Key.Contains("updated") && !kvp.Key.Contains("created") && !kvp.Key.Contains("crawled")) {
                        sm.Append(kvp.Value);
                    }
                }
                listing["hash"] = Updater.CalculateMD5Hash(sm.ToString()) + "z";
                // Any value other than "1", including "true", counts as inactive.
                string active = listing["active"] == "1" ? "active" : "inactive";
                string other = active == "active" ? "inactive" : "active";
                foreach (string prefix in new[] { listing["abbreviated"], "all" }) {
                    var location = new SimpleLucene.Impl.FileSystemIndexLocation(new DirectoryInfo(Path.Combine(INDEX_DIRlistings, prefix + "_" + active)));
                    SimpleLucene.IndexManagement.IndexQueue.Instance.Queue(new SimpleLucene.IndexManagement.EntityUpdateTask<Dictionary<string, string>>(listing, new Updater.IndexDefinition(), location));
                    // The listing moves between the active and inactive folders by being written
                    // to one and deleted by its "id" term from the other, if that folder exists.
                    var otherdir = new DirectoryInfo(Path.Combine(INDEX_DIRlistings, prefix + "_" + other));
                    if (otherdir.Exists) {
                        SimpleLucene.IndexManagement.IndexQueue.Instance.Queue(new SimpleLucene.IndexManagement.EntityDeleteTask<Dictionary<string, string>>(new SimpleLucene.Impl.FileSystemIndexLocation(otherdir), "id", listing["id"]));
                    }
                }
            }
            // The same StatUtil.OKDataset result comes back whether or not anything was queued.
            return NCKO.StatUtil.OKDataset();
        }
        /// <summary>
        /// Builds one BooleanQuery from the filters and the free-text query, runs it against one
        /// index folder, and returns a "results" table with one page of hits plus a one-row "meta"
        /// table. Each hit's stored fields are flattened into a quoted name:value string. The
        /// caller's Filters dictionary is modified, since a regionid entry may be added or
        /// overwritten.
        /// </summary>
        internal static DataSet Search(string searchtype, string plainquery, Dictionary<string, string> Filters, string sortby, string sortorder, int page, int perpage) {
            string debug = "";
            // Any region key is folded into "regionid". Later checks overwrite earlier ones, so
            // precedence runs region_id, regionid, region_city_id, region_neighborhood_id, then
            // region_zip_id. For example, region_zip_id=10 and region_city_id=20 give regionid 20.
            // An id unknown to RegionID_StateID throws.
            if (Filters.ContainsKey("region_zip_id") || Filters.ContainsKey("regionid") || Filters.ContainsKey("region_id") || Filters.ContainsKey("region_neighborhood_id") || Filters.ContainsKey("region_city_id")) {
                string thisregionid = "";
                if (Filters.ContainsKey("region_zip_id")) {
                    thisregionid = Filters["region_zip_id"];
                }
                if (Filters.ContainsKey("region_neighborhood_id")) {
                    thisregionid = Filters["region_neighborhood_id"];
                }
                if (Filters.ContainsKey("region_city_id")) {
                    thisregionid = Filters["region_city_id"];
                }
                if (Filters.ContainsKey("regionid")) {
                    thisregionid = Filters["regionid"];
                }
                if (Filters.ContainsKey("region_id")) {
                    thisregionid = Filters["region_id"];
                }
                if (!Filters.ContainsKey("regionid")) {
                    Filters.Add("regionid", thisregionid);
                } else {
                    Filters["regionid"] = thisregionid;
                }
                if (!RegionID_StateID.ContainsKey(thisregionid)) {
                    throw new Exception("region id " + Filters["regionid"] + " missing from RegionID_StateID");
                }
            }
            // With no region filter, listing searches use the "all_active" folder.
            string state_id = "0";
            string state_abb = "all";

            if (Filters.ContainsKey("regionid")) {
                // StateID_Abbs has an entry only for states with a two-letter abbreviation; any
                // other state id makes this lookup throw.
                state_id = RegionID_StateID[Filters["regionid"]];
                state_abb = StateID_Abbs[state_id];
            }
            debug += "state abb resolved to: " + state_abb + "(stateid:" + state_id + ")<br/>";

            // l stays "1" here, so listing searches open the "<abbreviation>_active" folder.
            string l = "1";

            IndexReader reader = null;
            switch (searchtype) {
                case "office":
                    reader = DirectoryReader.Open(FSDirectory.Open(INDEX_DIRoffices));
                    break;
                case "agent":
                    reader = DirectoryReader.Open(FSDirectory.Open(INDEX_DIRagents));
                    break;
                default:
                    if (state_id != "0") {

                        if (l != "1") {
                            reader = DirectoryReader.Open(FSDirectory.Open(new DirectoryInfo(Path.Combine(INDEX_DIRlistings, state_abb + "_inactive"))));
                        } else {
                            reader = DirectoryReader.Open(FSDirectory.Open(new DirectoryInfo(Path.Combine(INDEX_DIRlistings, state_abb + "_active"))));
                        }

                    } else {
                        reader = DirectoryReader.Open(FSDirectory.Open(new DirectoryInfo(Path.Combine(INDEX_DIRlistings, "all_active"))));
                    }
                    break;
            }
            // A reader is opened for each call, and the using block disposes it once the DataSet
            // is built.
            if (reader == null) {
                return null;
            } else using (reader) {
                IndexSearcher searcher = new IndexSearcher(reader);
                searcher.Similarity = new Similarity();

                Analyzer analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);
                // The free-text query is parsed with classic Lucene syntax against the "content"
                // field, using StandardAnalyzer.
                QueryParser queryParser = new QueryParser(LuceneVersion.LUCENE_48, "content", analyzer);

                BooleanQuery finalQuery = new BooleanQuery();
                List<string> done = new List<string>();
                foreach (string key in Filters.Keys) {
                    string thiskey = key.ToLower();
                    string thisval = Filters[key].Trim();
                    // Empty and "any" values mean no constraint; paging and control keys, and the
                    // raw region keys already folded into regionid, add no clause.
                    if (string.IsNullOrEmpty(thisval) || thisval.ToLower() == "any") {
                        continue;
                    }
                    if (thiskey == "page" || thiskey == "mapstate" || thiskey == "perpage" || thiskey == "searchtype" || thiskey == "q" || thiskey == "ts" || thisval == "" || thisval.ToLower() == "any") {
                        continue;
                    }
                    if (thiskey == "cb" || thiskey == "sort" || thiskey == "q" || thiskey == "ts" || thisval == "" || thisval.ToLower() == "any" || thiskey == "region_zip_id" || thiskey == "region_id" || thiskey == "region_neighborhood_id" || thiskey == "region_city_id") {
                        continue;
                    }
                    if (thiskey == "regionid") {
                        // For a value with an underscore, the text between the first and second
                        // underscore is used; for example, "city_4567" becomes "4567". It is then
                        // required on the "regionids" field.
                        if (thisval.Contains("_")) {
                            thisval = thisval.Split(new char[] { '_' })[1];
                        }
                        debug += "<br/>regionid:" + thisval + " (must)";
                        QueryParser parser = new QueryParser(LuceneVersion.LUCENE_48, "regionids", analyzer);
                        var q = parser.Parse(thisval);

                        finalQuery.Add(q, Occur.MUST);
                        continue;
                    }
                    // Adds two clauses. A required query on the words with commas turned into
                    // spaces is parsed with the parser's default OR, so at least one word must
                    // match. An optional phrase with slop 999 ranks higher the listings containing
                    // all the words. For example, "Austin, TX" requires austin or tx and boosts
                    // "Austin TX"~999.
                    if (thiskey == "regiontext") {
                        String textfixformulti = thisval.Replace(",", " ");
                        thisval = "\"" + thisval.Replace(",", "") + "\"~999";
                        debug += "<br/>regiontext:" + thisval + " (must)";
                        QueryParser parser = new QueryParser(LuceneVersion.LUCENE_48, "regiontext", analyzer);
                        var ptq = parser.Parse(thisval);
                        finalQuery.Add(ptq, Occur.SHOULD);
                        debug += "<br/>regiontext:" + thisval + " (must)";
                        var mptq = parser.Parse(textfixformulti);
                        finalQuery.Add(mptq, Occur.MUST);
                        continue;
                    }
                    // Applied only to property searches. Known values are expanded through
                    // PropertyTypes, while other values are parsed as typed.
                    if (thiskey == "listing_type") {
                        if (searchtype == "property") {

                            if (PropertyTypes.ContainsKey(thisval)) {
                                thisval = PropertyTypes[thisval];
                            }
                            debug += "<br/>listing_type:" + thisval + " (must)";
                            QueryParser parser = new QueryParser(LuceneVersion.LUCENE_48, "listing_type", analyzer);
                            var q = parser.Parse(thisval);
                            finalQuery.Add(q, Occur.MUST);
                        }
                        continue;
                    }
                    // The id is quoted, so the analyzed id must match as a phrase.
                    if (thiskey == "id") {
                        debug += "<br/>id:" + thisval + " (must dedicated)";
                        QueryParser parser = new QueryParser(LuceneVersion.LUCENE_48, "id", analyzer);
                        var q = parser.Parse("\"" + thisval + "\"");
                        finalQuery.Add(q, Occur.MUST);

                        continue;
                    }
                    // Each from_/to_ pair is handled once, using done. The field name is
                    // everything after the first underscore, so "from_sq_ft" targets "sq_ft". A
                    // missing, "any" or unparsable bound becomes 0 or 1E13. For example,
                    // from_price=100000 alone gives price in [100000, 1E13], both ends inclusive,
                    // as single-precision floats.
                    if (thiskey.StartsWith("from_") || thiskey.StartsWith("to_")) {
                        string rangekey = thiskey.Substring(thiskey.IndexOf('_') + 1);
                        if (!done.Contains(rangekey)) {
                            done.Add(rangekey);
                            string from = (Filters.ContainsKey("from_" + rangekey) ? Filters["from_" + rangekey] : "0");
                            string to = (Filters.ContainsKey("to_" + rangekey) ? Filters["to_" + rangekey] : "9999999999999");
                            if ((!string.IsNullOrEmpty(from) && from.ToLower() != "any") || (!string.IsNullOrEmpty(to) && to.ToLower() != "any")) {
                                if (string.IsNullOrEmpty(from) || from.ToLower() == "any") {
                                    from = "0";
                                }
                                if (string.IsNullOrEmpty(to) || to.ToLower() == "any") {
                                    to = "9999999999999";
                                }
                                float f = 0, t = 0;
                                if (!float.TryParse(from, out f)) {
                                    f = 0;
                                }
                                if (!float.TryParse(to, out t)) {
                                    t = (float)1E+13;
                                }
                                debug += "<br/>" + rangekey + ":{" + from + " TO " + to + "} (must range)";
                                // A single-precision numeric range matches only fields indexed as
                                // Lucene single (float) numeric fields.
                                var q = Lucene.Net.Search.NumericRangeQuery.NewSingleRange(rangekey, f, t, true, true);
                                finalQuery.Add(q, Occur.MUST);
                            }
                        }
                        continue;
                    }
                    // Every other key becomes a required quoted phrase on the field of the same
                    // name, with its case kept; the "active" key never adds a clause, whatever the
                    // search type.
                    if (searchtype == "property" || key != "active") {
                        if (key != "active") {
                            QueryParser parser = new QueryParser(LuceneVersion.LUCENE_48, key, analyzer);
                            var q = parser.Parse("\"" + thisval + "\"");
                            finalQuery.Add(q, Occur.MUST);
                            debug += "<br/>" + key + ":\"" + thisval + "\" (must)";
                        }
                    }
                }
                // MinimumNumberShouldMatch applies to every SHOULD clause, including the
                // regiontext phrase, so a hit must match either the free text or that phrase. With
                // no clauses at all, the BooleanQuery matches nothing.
                if (plainquery.Trim() != "") {
                    var pq = queryParser.Parse(plainquery);
                    finalQuery.Add(pq, Occur.SHOULD);
                    finalQuery.MinimumNumberShouldMatch = 1;
                    debug += "<br/>text search:\"" + plainquery + "\" (shoud 1)";
                }
                DataSet datset = new DataSet();
                DateTime timer = DateTime.Now;


                // The number of hits collected is ten pages' worth of the requested position,
                // capped at 10000; for example, page 3 with perpage 20 gives 600. A negative
                // product, from overflow, also becomes 10000.
                int np = page * perpage * 10;
                if (np > 10000 || np < 0) {
                    np = 10000;
                }
                Lucene.Net.Search.ITopDocsCollector topscorecol;
                // Relevancy sorting uses the score collector. Any other sortby replaces it with a
                // field sort on the lowercased name, read as a float, descending when sortorder
                // ends in "desc", and limited to 1000 hits. With scores not tracked, the relevancy
                // column holds NaN for sorted searches.
                if (string.IsNullOrEmpty(sortby) || sortby == "relevancy") {
                    topscorecol = TopScoreDocCollector.Create(np, true);
                } else {
                    topscorecol = TopScoreDocCollector.Create(np, false);
                    Lucene.Net.Search.Sort lucenesort = new Sort(new Lucene.Net.Search.SortField(sortby.ToLower(), Lucene.Net.Search.SortFieldType.SINGLE, sortorder.ToLower().Trim().EndsWith("desc")));
                    topscorecol = TopFieldCollector.Create(lucenesort, 1000, false, false, false, false);
                }
                searcher.Search(finalQuery, topscorecol);

                // TotalHits counts every match, while docs holds only the collected top hits.
                ScoreDoc[] docs = topscorecol.GetTopDocs().ScoreDocs;
                var cntr = topscorecol.TotalHits;
                // Pages start at 1. A page past the collected hits falls back to the last perpage
                // of them; for example, with 35 docs and perpage 10, page 5 gives fromhits 25 and
                // rows 25 to 34. tohits is reported as fromhits plus perpage, even when fewer rows
                // exist.
                int fromhits = (page - 1) * perpage;
                if (!(fromhits < docs.Length)) {
                    fromhits = Math.Max(docs.Length - perpage, 0);
                }
                var tohits = fromhits + perpage;
                DataTable dtres = new DataTable();
                dtres.TableName = "results";
                datset.Tables.Add(dtres);
                dtres.Columns.Add("index");
                dtres.Columns.Add("relevancy");
                dtres.Columns.Add("fields");

                DataTable dtmeta = new DataTable();
                dtmeta.TableName = "meta";
                datset.Tables.Add(dtmeta);
                dtmeta.Columns.Add("totalHits");
                dtmeta.Columns.Add("dbg");
                dtmeta.Columns.Add("fromhits");
                dtmeta.Columns.Add("tohits");

                int i;
                for (i = fromhits; i < docs.Length && i < fromhits + perpage; i++) {
                    DataRow row = dtres.NewRow();

                    dtres.Rows.Add(row);
                    int docId = docs[i].Doc;

                    Document doc = searcher.Doc(docId);
                    IList<IIndexableField> lstFields = doc.Fields;
                    row["index"] = i;
                    row["relevancy"] = docs[i].Score;
                    StringBuilder sbfields = new StringBuilder();
                    // Fields are written as "name":"value" pairs joined by commas, with no
                    // enclosing braces. price is parsed to a double, with 0 if parsing fails, and
                    // appended using the process culture's number format. Other values have
                    // backslashes doubled before quotes are escaped, so the escapes added for
                    // quotes are not doubled again; apostrophes become &lsquo; and line breaks
                    // become <br/>.
                    for (int j = 0; j < doc.Fields.Count; j++) {
                        IIndexableField f = lstFields[j];

                        if (i < tohits) {
                            sbfields.Append("\"");
                            sbfields.Append(f.Name);
                            sbfields.Append("\":\"");
                            if (f.Name == "price") {
                                double pt;
                                pt = 0;
                                double.TryParse(f.GetStringValue(), out pt);
                                sbfields.Append(pt);
                            }
                            else {
                                sbfields.Append(f.GetStringValue().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "&lsquo;").Replace("\r\n", "<br/>").Replace("\\r\\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>"));
                            }
                            sbfields.Append("\"");
                            if (j != lstFields.Count - 1) {
                                sbfields.Append(",");
                            }
                        }
                    }
                    row["fields"] = sbfields.ToString();
                }

                // The meta row carries the total hit count, the HTML debug trace of the clauses
                // built, and the page bounds.
                dtmeta.Rows.Add(cntr.ToString(), debug, fromhits.ToString(), tohits.ToString());
                return datset;
            }

        }

        #region GetEnts

        /// <summary>
        /// Returns a few words of full starting at the first case-insensitive match of squery,
        /// which is used as a regex pattern. Texts that are short, end fewer than 10 characters
        /// after the query length, or have fewer than three words are returned whole. For example,
        /// squery "kitchen" in "spacious kitchen with granite counters and island" gives "kitchen
        /// with granite".
        /// </summary>
        private static string GetAutoSuggestBitFromLongerText(string squery, string shortened, string full) {
            full = full.Trim();
            if (full.Length - squery.Length < 10 || full.Length < 15 || full.IndexOf(' ') <= 0 || full.IndexOf(' ', full.IndexOf(' ') + 1) <= 0) {
                //short full or short rest (after squery) or not multiword               
                return full;
            } else {

                MatchCollection matches = Regex.Matches(full, squery, RegexOptions.IgnoreCase);
                // Commas and periods become spaces one for one, so the match index found above
                // still points at the same place.
                full = full.Replace(",", " ").Replace(".", " ");

                int launchPosition = 0;
                if (matches.Count == 0) {
                    // With no match in full but one in shortened, launchPosition stays 0 and the
                    // snippet starts at the beginning of full; with no match in either, the result
                    // is empty.
                    matches = Regex.Matches(shortened, squery, RegexOptions.IgnoreCase);
                    if (matches.Count == 0) {
                        return "";
                    }

                } else {
                    launchPosition = matches[0].Index;
                }
                // Finds the third space after the match start; if the text runs out first,
                // everything from the match onward is returned.
                int slp = full.IndexOf(' ', launchPosition + 1);
                if (slp <= 0) {
                    return full.Substring(launchPosition);
                }

                slp = full.IndexOf(' ', slp + 1);
                if (slp <= 0) {
                    return full.Substring(launchPosition);
                }
                slp = full.IndexOf(' ', slp + 1);
                if (slp <= 0) {
                    return full.Substring(launchPosition);
                }

                string res = full.Substring(launchPosition, slp - launchPosition);
                return res;
            }
        }


        /// <summary>
        /// Splits free text into short phrases and counts how often each appears. The text is
        /// normalized into comma-separated tokens with placeholders such as [dot], [min], [space]
        /// and [comma], and a token-by-token pass groups them into phrases. Each finished phrase is
        /// then cleaned, filtered and capitalized. len limits the phrase length: a token is added
        /// only while the phrase holds at most len tokens.
        /// </summary>
        public static Dictionary<String, int> GetEnts(string text, int len) {
            string debug = "";

            Dictionary<String, int> listAll = new Dictionary<String, int>();
            try {

                double aDouble = 0.0;    //for testing TryParse
                // The appended period makes the last sentence end like the others; runs of periods
                // are then collapsed to one.
                string s1 = text.ToLower() + ".";
                while (s1.Contains("..")) {
                    s1 = s1.Replace("..", ".");
                }

                s1 = s1.Replace("+/-", "");
                s1 = s1.Replace("+-", "");

                //hyphons, dots, and slashes
                for (int i = 1; i < s1.Length - 1; i++) {
                    // Protects characters that later steps treat as breaks: a period between
                    // digits, and a slash or hyphen with no space on either side. For example,
                    // "2.5" becomes "2[dot]5", "h/w" becomes "h[sls]w", and "built-in" becomes
                    // "built[min]in". The loop bound re-reads the length as placeholders grow the
                    // string.
                    if (s1[i] == '.') {
                        if (double.TryParse(s1[i - 1].ToString(), out aDouble) && double.TryParse(s1[i + 1].ToString(), out aDouble)) {
                            s1 = s1.Substring(0, i) + "[dot]" + s1.Substring((i + 1));
                            i += "[dot]".Length;
                        }
                    }
                    if (s1[i] == '/') {
                        if (s1[i - 1] != ' ' && s1[i + 1] != ' ') {
                            s1 = s1.Substring(0, i) + "[sls]" + s1.Substring((i + 1));
                            i += "[sls]".Length;
                        }
                    }

                    if (s1[i] == '-') {
                        if (s1[i - 1] != ' ' && s1[i + 1] != ' ') {
                            s1 = s1.Substring(0, i) + "[min]" + s1.Substring((i + 1));
                            i += "[min]".Length;
                        }
                    }

                }


                //sure include
                foreach (string k in forcedincludes.Keys) {
                    // A forced phrase with a space and no parenthesis, found between non-word
                    // characters, has its spaces replaced so it stays one token; for example,
                    // "golf course" becomes "golf[space]course". The phrase is used as a regex
                    // pattern as it stands.
                    if ((k).IndexOf(' ') > 0 && k.IndexOf('(') == -1 && Regex.IsMatch(s1, @"\W" + k + @"\W")) {
                        s1 = Regex.Replace(s1, @"(\W)" + (k) + @"(\W)", "$1" + (k).Replace(" ", "[space]") + "$2");
                    }
                }

                // "bed & bath" becomes "bed[and]bath"; a missing space after a comma is added, as
                // in "pool,spa" to "pool, spa"; and "a.b" between letters becomes "a. b".
                s1 = Regex.Replace(s1, @"([a-z])\s\&\s([a-z0-9])", "$1[and]$2", RegexOptions.IgnoreCase);
                s1 = Regex.Replace(s1, @"([a-z]),([a-z0-9])|([a-z0-9]),([a-z])", "$1$3, $2$4", RegexOptions.IgnoreCase);

                s1 = Regex.Replace(s1, @"([a-z])\.([a-z])", "$1. $2", RegexOptions.IgnoreCase);
                debug += "text:" + s1 + "\r\n";

                // Expands shorthand into placeholders and turns other punctuation into sentence
                // breaks. Commas become [comma], each period becomes ",.," so it stands as its own
                // token, and spaces become commas before double commas are collapsed. For example,
                // "big pool. new roof." becomes "big,pool,.,new,roof,.,".
                s1 = s1.ToLower().Replace(@"w/o", "[without]").Replace(@"a/c", "[aircond]").Replace(@"w/ own", "[withown]").Replace(" ft.", " ft[dot]").Replace("s.f.", "f[dot]t[dot]").Replace("s. f.", "s[dot]f[dot]").Replace("sq.", "sq[dot]").Replace("w/", "[with]").Replace("with out", "[without]").Replace("walk in closet", "[walk[space]in[space]closet]").Replace("hot tub", "hot[space]tub").Replace("/", ".").Replace(";", ".").Replace("!", ".").Replace(" - ", ".").Replace(",", "[comma]").Replace("?", ".").Replace(".", ",.,").Replace("make an offer", "make[an]offer").Replace(" ", ",").Replace(",,", ",").Replace(",,", ",").Replace(",,", ",");
                debug += "text:" + s1 + "\r\n";



                string s = "";
                int addedcount = 0;
                int commacount = 0;

                Dictionary<String, long> words = new Dictionary<String, long>();
                // Splitting on commas yields one token per word, with "." tokens marking sentence
                // ends.
                string[] iter = System.Text.RegularExpressions.Regex.Split(s1.Trim().Trim('.').Trim(',').Trim(), ",");

                string truebefore = "";

                string before = "";
                foreach (string s2 in iter) {
                    // before holds the closing character awaited after an opening bracket. While
                    // it is set, tokens join the phrase whatever their other tests, and it clears
                    // once a token contains ")" or "}".
                    if (before == "[\"]") { before = "\""; }
                    if (s2.Contains("(")) { before = ")"; }
                    if (s2.Contains("{")) { before = "}"; }
                    if (s2.Contains("\"")) { before = "[\"]"; }

                    // Token classes: a line ender closes the phrase; a numeric token has a digit
                    // or is a day, month or number word; a link token ends in "ing" or is a link
                    // word; an include token's text before any listed punctuation or digit is a
                    // forced term, as "garage" is.
                    bool isMustInclude = lineenders.Contains(s2);
                    bool isNum = stringnums.Contains(s2.ToLower().Replace("$", "").Replace(",", "").Replace(".", "").Replace(" ", "")) || Regex.IsMatch(s2, "\\d");

                    bool isWordLink = s2.ToLower().EndsWith("ing") || wordlinks.Contains(s2.ToLower());
                    bool isInclude = System.Linq.Enumerable.Contains(forcedincludes.Keys, s2.ToLower().Split(@"/\+-.1234567890,.?><=_!@#$%^&*()`~".ToCharArray())[0]);
                    string showstring = s2;

                    // A token carrying [comma] closes the phrase together with itself, unless it
                    // is numeric; a comma after a word therefore ends a phrase there.
                    if (s2.Contains("[comma]") && !isNum && commacount <= len) {
                        s += " " + s2;
                        debug += s + "\r\n";
                        s = s.Trim();
                        if (s.Length > 1) {
                            if (listAll.ContainsKey(s)) {
                                listAll[s]++;
                            } else {
                                listAll.Add(s, 1);
                            }
                        }
                        s = "";
                        commacount = 0;
                        addedcount = 0;
                    } else {

                        // Bracketed, numeric and include tokens can extend the phrase. vbefore
                        // stays 0 here, so the test below reduces to the length check, and the
                        // later branch is reached only when the phrase is already full.
                        if ((before != "" || isNum || isInclude) && !isMustInclude) {
                            long vbefore = 0;
                            if (!words.ContainsKey(s2)) {
                                words.Add(s2, vbefore);
                            }
                            if ((before != "" || (isWordLink && commacount > 0 || (isInclude || isNum || vbefore < 20000L))) && !isMustInclude && commacount <= len) {
                                // A negation word directly before the phrase's first token is put
                                // in front of it; for example, "no pool" stays "no pool" because
                                // "pool" is a forced term.
                                if (s == "" && negatives.Contains(truebefore)) {
                                    s = truebefore;
                                }
                                if (before != "" && s2.Contains(before)) {
                                    before = "";
                                }
                                s += " " + (showstring);
                                s = s.Trim();
                                commacount++;
                                addedcount++;
                                debug += "\tso far { " + s + "]}\r\n";
                            } else {

                                if ((isWordLink || (showstring.Trim() == ".") || (vbefore > 250000 - addedcount * 30000 && s.Trim() != "")) && commacount <= len) {

                                    if (vbefore < 20000) {
                                        s += " " + (showstring);

                                        s = s.Trim();
                                        commacount++;
                                        addedcount++;
                                    }

                                    debug += s + "\r\n";
                                    if (s.Length > 1) {
                                        if (listAll.ContainsKey(s)) {
                                            listAll[s]++;
                                        } else {
                                            listAll.Add(s, 1);
                                        }
                                    }


                                    s = "";
                                    commacount = 0;
                                    addedcount = 0;
                                } else {
                                    // When the phrase is full, "close" and "each" are still
                                    // appended, and any other token flushes the phrase without
                                    // being kept.
                                    if (commacount > 0) {
                                        if (s2 == "close" || s2 == "each") {
                                            s += " " + (showstring);
                                            s = s.Trim();
                                            commacount++;
                                            addedcount++;
                                            debug += "\t{" + s + "\t[" + s2 + " " + words[s2] + "]}\r\n";
                                        } else {
                                            debug += s + "\r\n";
                                            if (s.Length > 1) {
                                                if (listAll.ContainsKey(s)) {
                                                    listAll[s]++;
                                                } else {
                                                    listAll.Add(s, 1);
                                                }
                                            }


                                            s = "";
                                            commacount = 0;
                                            addedcount = 0;
                                        }
                                    }
                                }

                            }
                        } else {
                            // A line ender stores any phrase in progress and starts a new one.
                            if (isMustInclude) {
                                if (s.Trim() != "") {
                                    debug += s + "\r\n";


                                    if (s.Length > 1) {
                                        if (listAll.ContainsKey(s)) {
                                            listAll[s]++;
                                        } else {
                                            listAll.Add(s, 1);
                                        }
                                    }

                                    s = "";
                                    commacount = 0;
                                    addedcount = 0;
                                }
                            } else {
                                // An ordinary word joins a phrase already started, or starts one
                                // when it holds a glued phrase or hyphenated word; on its own it
                                // is skipped.
                                if ((commacount > 0 || s2.Contains("[space]") || s2.Contains("[min]")) && commacount <= len) {
                                    s += " " + s2;
                                    commacount++;
                                    addedcount++;

                                }

                            }
                        }
                    }
                    truebefore = s2;
                }
                // A phrase left over at the end of the text is kept only if it has at least two
                // tokens.
                if (s != "" && commacount > 1) {
                    if (s.Length > 1) {
                        debug += s + "\r\n";

                        if (listAll.ContainsKey(s)) {
                            listAll[s]++;
                        } else {
                            listAll.Add(s, 1);
                        }
                    }
                }

            }
            catch (Exception ex) {
                // After an exception is logged, the phrases collected so far are still cleaned and
                // returned.
                LogToEventLog(ex, System.Diagnostics.EventLogEntryType.Error);
            }
            Dictionary<String, int> tempresults = new Dictionary<string, int>();
            foreach (KeyValuePair<String, int> pair in listAll) {
                String foka = pair.Key;
                bool negative = false;

                //remove ", and"s and ". "s from end
                string[] ws = foka.Split(' ');
                bool cont = true;
                for (int q = ws.Length - 1; q >= 0; q--) {


                    string w = ws[q];


                    if (negatives.Contains(w.ToLower())) {
                        negative = true;
                    }
                    if (cont && (w == "[dot]" || w == "[and]" || w == "[comma]" || w == "&" || wordlinks.Contains(w.ToLower()))) {
                        foka = foka.Substring(0, foka.Length - w.Length).Trim();
                    } else {
                        cont = false;
                    }
                }
                string[] ws2 = foka.Split(' ');

                cont = true;
                // Strips the same kind of words from the front, as in "to beach" becoming "beach".
                for (int q = 0; q < ws2.Length; q++) {
                    string w = ws2[q];

                    if (cont && (w == "[dot]" || w == "[and]" || w == "[comma]" || w == "&" || wordlinks.Contains(w.ToLower()))) {
                        foka = foka.Substring(w.Length).Trim();

                    } else {
                        cont = false;
                    }
                }
                // Turns the placeholders back into text.
                foka = foka.Replace("[comma]", ",");
                foka = foka.Replace("[space]", " ");
                foka = foka.Replace("[dot]", ".");
                foka = foka.Replace("[without]", "with out");
                foka = foka.Replace("[withown]", "with own");
                foka = foka.Replace("[with]", "with ").Replace("  ", " ");
                foka = foka.Replace("[aircond]", "air condition");
                foka = foka.Replace("[min]", "-");
                foka = foka.Replace("[sls]", "/");
                foka = foka.Replace("[an]", " an ").Replace("  ", " ");
                foka = foka.Replace("[and]", " & ").Trim().Trim('&');
                foka = foka.Trim().Trim(',');

                // Removes a pair of braces, parentheses or quotes that wraps the whole phrase.
                if (foka.StartsWith("{") && foka.EndsWith("}")) {
                    foka = foka.TrimStart('{').TrimEnd('}');
                }
                if (foka.StartsWith("(") && foka.EndsWith(")")) {
                    foka = foka.TrimStart('(').TrimEnd(')');
                }
                if (foka.StartsWith("\"") && foka.EndsWith("\"")) {
                    foka = foka.TrimStart('\"').TrimEnd('\"');
                }
                // Strips filler words from the ends, in this order; for example, "also with pool"
                // becomes "pool".
                if (foka.StartsWith("also ")) {
                    foka = foka.Substring("also ".Length);
                }
                if (foka.StartsWith("has ")) {
                    foka = foka.Substring("has ".Length);
                }
                if (foka.StartsWith("w/")) {
                    foka = foka.Substring("w/".Length);
                }
                if (foka.StartsWith("with ")) {
                    foka = foka.Substring("with ".Length);
                }

                if (foka.EndsWith("w/")) {
                    foka = foka.Substring(0, foka.Length - "/w".Length);
                }
                if (foka.EndsWith(" and")) {
                    foka = foka.Substring(0, foka.Length - " and".Length);
                }
                if (foka.EndsWith(" with")) {
                    foka = foka.Substring(0, foka.Length - " with".Length);
                }
                if (foka.EndsWith(" located")) {
                    foka = foka.Substring(0, foka.Length - " located".Length);
                }
                if (foka.StartsWith("includes ")) {
                    foka = foka.Substring("includes ".Length);
                }
                if (foka.StartsWith("include ")) {
                    foka = foka.Substring("include ".Length);
                }
                // A single word survives only if its text before any punctuation or digit is
                // allowed alone: "garage" stays, "nice" is dropped, and "2-car" is dropped because
                // its leading part is empty.
                if (foka.Replace(" ", "").Length == foka.Length) {
                    if (!allowdsingle.Contains(foka.ToLower().Split(@"/\+-.1234567890,.?><=_!@#$%^&*()`~".ToCharArray())[0])) {
                        foka = "";
                    }
                } else {
                    // When the second-to-last word ends in a comma and the last word isn't allowed
                    // alone, the last word is cut; for example, "garage, nice" ends up as
                    // "garage".
                    string[] fspl = foka.Split(' ');
                    string final = fspl[fspl.Length - 1];
                    string secondtolast = fspl[fspl.Length - 2];
                    if (secondtolast.Contains(",")) {
                        if (!allowdsingle.Contains(final)) {
                            foka = foka.Substring(0, foka.Length - final.Length).Trim(',');
                            if (foka.Replace(" ", "").Length == foka.Length && !allowdsingle.Contains(foka)) {
                                foka = "";
                            }
                        }
                    }
                    // When the first word is set off by a comma and isn't allowed alone, it is
                    // cut, and a single disallowed word left over empties the phrase; for example,
                    // "nice, pool area" becomes "pool area", and "nice, view" becomes empty.
                    if (foka.Replace(" ", "").Length < foka.Length) {
                        string[] bre = foka.Split(' ');
                        string before = bre[0];
                        string abefore = bre[1];
                        if (abefore.Trim().StartsWith(",") || before.Trim().EndsWith(",")) {
                            if (!allowdsingle.Contains(before.Trim(','))) {
                                foka = foka.Substring(before.Length + 1).Trim(',').Trim();
                                if (foka.Replace(" ", "").Length == foka.Length && !allowdsingle.Contains(foka)) {
                                    foka = "";
                                }
                            }
                        }
                    }
                }

                foka = foka.Trim().Trim(',');
                foka += (negative ? " (Negative)" : "");
                // A digit, any one character, a space and a digit are rejoined with a period
                // between the digits, so "2. 5" becomes "2.5".
                foka = Regex.Replace(foka, "([0-9]). ([0-9])", "$1.$2");

                if (foka != "") {

                    // Capitalizes the first letter. When two phrases normalize to the same text,
                    // the first one's count is kept and the later one is dropped rather than added
                    // to it.
                    foka = (foka[0].ToString().ToUpper()) + foka.Substring(1);
                    if (!tempresults.ContainsKey(foka) && !removeiffirst.Contains(foka.Split(' ')[0].ToLower())) {
                        tempresults.Add(foka, pair.Value);
                    }


                }

            }
            Dictionary<String, int> results = new Dictionary<string, int>();
            foreach (KeyValuePair<String, int> pair in tempresults) {
                // A result needs more than two characters once spaces, brackets and periods are
                // removed.
                if (pair.Key.Replace(" ", "").Replace("[", "").Replace("]", "").Replace(".", "").Trim().Length > 2 && !results.ContainsKey(pair.Key)) {
                    results.Add(pair.Key, pair.Value);
                }
            }

            return results;
        }

        #endregion

        #region Component Designer generated code
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// ServiceName must match the name the service is installed under.
        /// </summary>
        private void InitializeComponent() {
            this.ServiceName = "NCIndex";

        }
        #endregion
    }
}
