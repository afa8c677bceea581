/*
 * Service entry point that dispatches a request DataSet by the name of its first table, compared
 * case-insensitively, to indexing or searching in IndexManager. Any exception is reported through
 * StatUtil and answered with its error DataSet instead of being thrown, so callers get a DataSet
 * back even when a cell fails to parse.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ServiceModel;
using NCKO;

namespace NCIndex
{
    public class NCIndex : NCKO.INCIndex
    {

        #region INCIndex Members

        public DataSet GetServiceData(DataSet param)
        {
            try
            {
                if (param.Tables.Count == 0)
                {

                    return null;
                }

                switch (param.Tables[0].TableName.ToLower())
                {
                    case "upsertlisting":
                        {
                            // The first cell of the first row is the item handed on to the listing
                            // index.
                            IndexManager.AddOrUpdateItem("listing", param.Tables[0].Rows[0][0].ToString());
                            return StatUtil.OKDataset();
                        }
                        
                    case "search":
                        {
                            var filters = new Dictionary<string, string>();
                            var page = 1;
                            var pagesize = 25;
                            string sortby = "";
                            string sortorder = "";

                            if (param.Tables.Count > 1)
                            {

                                // The second table holds filter name/value pairs in its first two
                                // columns; when a name repeats, the first value is kept.
                                foreach (DataRow dr in param.Tables[1].Rows)
                                {
                                    if (!filters.ContainsKey(dr[0].ToString()))
                                        filters.Add(dr[0].ToString(), dr[1].ToString());
                                }

                                if (param.Tables.Count > 2)
                                {
                                    // The third table's first row gives page, page size, sort
                                    // field and sort order; it is read only when a filter table
                                    // precedes it, otherwise page 1 of 25 with no sort is used.
                                    page = int.Parse(param.Tables[2].Rows[0][0].ToString());
                                    pagesize = int.Parse(param.Tables[2].Rows[0][1].ToString());

                                    sortby = param.Tables[2].Rows[0][2].ToString();
                                    sortorder = param.Tables[2].Rows[0][3].ToString();
                                }
                            }

                            return IndexManager.Search(param.Tables[0].Rows[0][0].ToString(), param.Tables[0].Rows[0][1].ToString(), filters, sortby, sortorder, page, pagesize);

                        }

                }
            }
            catch (Exception e)
            {
                NCKO.StatUtil.HandleException(e);
                return NCKO.StatUtil.ErrorDataset(e);
            }
            // A request with no tables or an unrecognized table name yields null rather than an
            // error DataSet.
            return null;
        }

        #endregion

        public void DoNothing()
        {

        }
    }
}
