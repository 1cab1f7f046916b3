/*
 * Runs small lookups against the local database through SqlCeHelper. Single values come from one
 * row via _ReadOne, and whole result sets come back as a named DataTable.
 */
using System.Data;

namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class LookupHelper
    {
        /// <summary>The display name of a sub-object table (its name without so_ when SubObjects has no row).</summary>
        public static string GetSubObjectName(string jobId, string tblName)
        {
            var row = SqlCeHelper._ReadOne("SELECT TOP 1 SubObjectName FROM SubObjects WHERE ChildTableName = " + TypeConversion.SqlConvertString(tblName));
            var name = row == null ? "" : Utils.ConvertToString(row[0]);
            if (name.Length > 0)
            {
                return name;
            }
            // Example: so_Rooms with no SubObjects row or an empty name gives Rooms; a name
            // without the prefix comes back unchanged.
            return tblName.StartsWith("so_") ? tblName.Substring(3) : tblName;
        }

        public static DataTable GetTableFromQuery(string sql, string tableName)
        {
            var dataSet = SqlCeHelper._ExecDataSet(sql);
            // An empty result set yields an empty table, so callers can read Rows without a null
            // check; the table is renamed either way.
            var table = dataSet.Tables.Count > 0 ? dataSet.Tables[0] : new DataTable();
            table.TableName = tableName;
            return table;
        }

        public static int GetDataEntryTemplateID(string jobId)
        {
            var row = SqlCeHelper._ReadOne("SELECT TOP 1 DataEntryTemplateID FROM Jobs WHERE JobID = " + Utils.ConvertToInt(jobId));
            // Gives 0 when the job has no row or its template id is empty.
            return row == null ? 0 : Utils.ConvertToInt(row[0]);
        }

        /// <summary>"Name^Id" of the report template, "" when it is unknown.</summary>
        public static string GetReportTemplateName(string reportTemplateId)
        {
            var row = SqlCeHelper._ReadOne("SELECT TOP 1 ReportTemplateName, ReportTemplateID FROM ReportTemplates WHERE ReportTemplateID = " + Utils.ConvertToInt(reportTemplateId));
            // Example: template "Valuation" with id 7 gives "Valuation^7".
            return row == null ? "" : Utils.ConvertToString(row[0]) + "^" + Utils.ConvertToString(row[1]);
        }
    }
}
