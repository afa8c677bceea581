/*
 * A region node whose children are keyed by string, with RegionIDmeta holding metadata per region
 * id whose type and parent entries must be present; AddToResults uses that metadata to record a
 * path and fill empty state and city ids.
 */
using System;
using System.Collections.Generic;
using MySql;

namespace NCIndex
{
    public class RegionIndex : Dictionary<String, RegionIndex>
    {

        public Dictionary<String, Dictionary<string, string>> RegionIDmeta = new Dictionary<string, Dictionary<string, string>>();
        

        /// <summary>
        /// Gives up once dic has over 1000 entries. For a new path, the first type-3 id in
        /// enumeration order fills an empty pstateid and the first other type-4 id an empty
        /// pcityid; the path maps to the first entry's type, and true means a ref was filled.
        /// </summary>
        public bool AddToResults(String pathstring, ref Dictionary<String, int> dic, ref String pstateid, ref String pcityid)
        {	
            if (dic.Count > 1000)
                return false;

            bool bAdded = false;

            if (!dic.ContainsKey(pathstring))
            {
               
                foreach (var idmeta in RegionIDmeta)
                {
                    var curid = idmeta.Key;
                    var curtype = idmeta.Value["type"];
                    var curparentid = idmeta.Value["parent"];

                    if (pstateid == "" && curtype == "3")
                    {
                        bAdded = true;
                        pstateid = curid;
                    }
                    else if(pcityid == "" && curid != pstateid && curtype == "4") 
                    {
                        bAdded = true;
                        pcityid = curid;
                        

                    }

                    if (!dic.ContainsKey(pathstring)) dic.Add(pathstring, int.Parse(curtype));
                }
            }

            return bAdded;

        }
    }
}
