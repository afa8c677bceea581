/*
 * Builds the one-row "status" DataSets used as replies and writes exception details to the Windows
 * event log. OKDataset and ErrorDataset both go through StatusDataset and differ only in the
 * status word and message.
 */
using System;
using System.Data;

namespace NCKO
{
    public static class StatUtil
    {
        public static DataSet OKDataset()
        {
            return StatusDataset("OK", "");
        }

        public static DataSet ErrorDataset(Exception e)
        {
            // Only the exception's message goes into the reply, not its stack trace.
            return StatusDataset("ERROR", e.Message);
        }

        public static void HandleException(Exception ex)
        {
            // The first argument is the event source name.
            System.Diagnostics.EventLog.WriteEntry("Application Error", ex.Message + "\r\n" + ex.StackTrace, System.Diagnostics.EventLogEntryType.Error);
        }

        static DataSet StatusDataset(string status, string message)
        {
            DataSet ds = new DataSet();
            DataTable dt = ds.Tables.Add("status");
            dt.Columns.Add("status");
            dt.Columns.Add("message");
            dt.Rows.Add(status, message);
            return ds;
        }
    }
}
