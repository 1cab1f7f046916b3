using System;
using System.Data;

namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class DataSetHelper
    {
        /// <summary>The user-log table that goes with every DataSet sent to the server.</summary>
        public static DataSet GetUserLogDataSet()
        {
            var table = new DataTable("UserLog");
            table.Columns.Add("UserName", typeof(string));
            table.Columns.Add("MachineName", typeof(string));
            table.Columns.Add("LogDate", typeof(DateTime));
            table.Columns.Add("Application", typeof(string));
            table.Rows.Add(Settings.GetSettingItem("UserName"), Environment.MachineName, DateTime.Now, "Excel");
            var dataSet = new DataSet();
            dataSet.Tables.Add(table);
            return dataSet;
        }

        /// <summary>The physical table behind the table part of an AF tag.</summary>
        public static string GetRealTableName(string alias)
        {
            switch (alias)
            {
                case "SubjectLeases":
                case "LeasesEvidence":
                    return "LeaseCapture";
                case "SalesEvidence":
                    return "TblSalesCapture";
                default:
                    return alias;
            }
        }

        /// <summary>JobID for the Valuations tables, &lt;Name&gt;ID for so_&lt;Name&gt;, else the table's name (less Tbl) + ID.</summary>
        public static string GetKeyFieldName(string table)
        {
            if (table.StartsWith("Valuations", StringComparison.OrdinalIgnoreCase))
            {
                return "JobID";
            }
            if (table.StartsWith("so_", StringComparison.OrdinalIgnoreCase) || table.StartsWith("Tbl", StringComparison.Ordinal))
            {
                return table.Substring(3) + "ID";
            }
            return table + "ID";
        }

        /// <summary>The valuer of the job, "" when the job is unknown.</summary>
        public static string GetValuerID(int jobId)
        {
            var row = SqlCeHelper._ReadOne("SELECT TOP 1 ValuerID FROM Jobs WHERE JobID = " + jobId);
            return row == null ? "" : Utils.ConvertToString(row[0]);
        }

        /// <summary>The field whose value titles the records of a sub-object table.</summary>
        public static string GetSubObjectTitleField(string soTable)
        {
            var row = SqlCeHelper._ReadOne("SELECT TOP 1 TitleField FROM SubObjects WHERE ChildTableName = " + TypeConversion.SqlConvertString(soTable));
            return row == null ? "" : Utils.ConvertToString(row[0]);
        }
    }
}
