/*
 * Every public method opens its connection through Open, which prepares each connection string
 * once per process before any query runs. _prepared records the prepared strings, and a lock
 * around the check and create lets concurrent first uses share one preparation. _ExecNonQuery and
 * the readers let errors from Open or the query reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>
    /// The local database (Settings.ConnectionString). The first use of a database file in a process creates the
    /// metadata tables it lacks. _ExecDataSet and _ReadOne log a failed query and return no rows; the others throw.
    /// </summary>
    public static class SqlCeHelper
    {
        /// <summary>
        /// Connection strings already prepared, compared case-insensitively, so strings differing
        /// only in letter case share one preparation.
        /// </summary>
        private static readonly HashSet<string> _prepared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Open takes each entry's text before the first '(' as the table name and appends the
        /// whole entry to CREATE TABLE.
        /// </summary>
        private static readonly string[] _metadataTables =
        {
            "Offices(OfficeID INTEGER, OfficeName TEXT)",
            "Valuers(ValuerID INTEGER, ValuerName TEXT, OfficeID INTEGER)",
            "Users(UserName TEXT, UserType TEXT, ValuerID INTEGER)",
            "Jobs(JobID INTEGER, JobName TEXT, ValuerID INTEGER, OfficeID INTEGER, DataEntryTemplateID INTEGER, CardNumberFormatMode TEXT)",
            "Scenarios(ScenarioID INTEGER, JobID INTEGER, ScenarioName TEXT)",
            "ReportTemplates(ReportTemplateID INTEGER, ReportTemplateName TEXT, ExcelTemplateFile TEXT, IsMacro INTEGER)",
            "Fields(FieldID INTEGER, [Table] TEXT, TableName TEXT, FieldName TEXT, FriendlyFieldName TEXT, BaseDataType TEXT, "
                + "DataType TEXT, DecimalPlaces INTEGER, ExtendedTableName TEXT, AllowWriteBackFromOfficeToolBar INTEGER, "
                + "ReadOnly INTEGER, MasterUserOnly INTEGER, MasterUserOnlyUpdate INTEGER, NoAdminView INTEGER, "
                + "NoAdminUpdate INTEGER, ExcludeConflict INTEGER, InWordsFieldName TEXT)",
            "SubObjects(SubObjectID INTEGER, ChildTableName TEXT, SubObjectName TEXT, TitleField TEXT)",
            "DataEntryTemplateTabs(TabID INTEGER, DataEntryTemplateID INTEGER, ParentTabID INTEGER, DisplayName TEXT, "
                + "DisplayPosition INTEGER, SubObjectID INTEGER)",
            "DataEntryTemplateFields(DataEntryTemplateID INTEGER, TabID INTEGER, FieldID INTEGER, DisplayPosition INTEGER)",
            "fieldlabels(FieldName TEXT, Culture TEXT, Label TEXT)",
            "Photos(PhotoID INTEGER, JobID INTEGER, FileName TEXT, Caption TEXT)",
            "Documents(DocumentID INTEGER, JobID INTEGER, PageNumber INTEGER, FileName TEXT, Caption TEXT)"
        };

        public static DataSet _ExecDataSet(string sql)
        {
            var dataSet = new DataSet();
            try
            {
                using (var connection = Open(Settings.ConnectionString))
                {
                    // A failed query leaves the DataSet without tables, which _ReadOne reads as no
                    // row.
                    new SqlCeDataAdapter(new SqlCeCommand(sql, connection)).Fill(dataSet);
                }
            }
            catch (Exception ex)
            {
                // Logged with the SQL text and not shown to the user, because PublishEx is called
                // without its display flag.
                new Exception("Query failed: " + sql, ex).PublishEx();
            }
            return dataSet;
        }

        public static int _ExecNonQuery(string sql)
        {
            using (var connection = Open(Settings.ConnectionString))
            {
                // The count of affected rows; failures are not caught here.
                return new SqlCeCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>The first row's values, null when there is no row.</summary>
        public static object[] _ReadOne(string sql)
        {
            var dataSet = _ExecDataSet(sql);
            // Null both when the query failed (no table) and when it matched no row.
            return dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0 ? dataSet.Tables[0].Rows[0].ItemArray : null;
        }

        /// <summary>The connection closes with the reader.</summary>
        public static SqlCeDataReader ExecuteReader(string connectionString, CommandType commandType, string sql)
        {
            var connection = Open(connectionString);
            try
            {
                // With CloseConnection, disposing the reader closes the connection, so the caller
                // owns both through the reader.
                return new SqlCeCommand(sql, connection) { CommandType = commandType }.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                // No reader took the connection, so it is disposed here before the error goes on.
                connection.Dispose();
                throw;
            }
        }

        public static SqlCeDataReader _ExecuteTableReader(string sql)
        {
            return ExecuteReader(Settings.ConnectionString, CommandType.Text, sql);
        }

        public static bool HasTable(string table)
        {
            try
            {
                using (var connection = Open(Settings.ConnectionString))
                {
                    return HasTable(connection, table);
                }
            }
            catch (Exception)
            {
                // A connection that cannot open or prepare also gives false.
                return false;
            }
        }

        private static bool HasTable(SqlCeConnection connection, string table)
        {
            try
            {
                // "WHERE 1 = 0" reads no rows, so only whether the table can be queried is tested;
                // doubling ']' keeps the name inside the brackets ("a]b" becomes "[a]]b]").
                new SqlCeCommand("SELECT * FROM [" + table.Replace("]", "]]") + "] WHERE 1 = 0", connection).ExecuteReader().Dispose();
                return true;
            }
            catch (Exception)
            {
                // Any error counts as a missing table, so in Open an unreadable existing table
                // leads to a CREATE TABLE that throws.
                return false;
            }
        }

        private static SqlCeConnection Open(string connectionString)
        {
            var connection = new SqlCeConnection(connectionString);
            try
            {
                connection.Open();
                lock (_prepared)
                {
                    if (!_prepared.Contains(connectionString))
                    {
                        foreach (var table in _metadataTables)
                        {
                            // "Jobs(JobID INTEGER, ...)" gives "Jobs".
                            if (!HasTable(connection, table.Substring(0, table.IndexOf('('))))
                            {
                                new SqlCeCommand("CREATE TABLE " + table, connection).ExecuteNonQuery();
                            }
                        }
                        // Recorded only after every table exists; a failed CREATE skips this line,
                        // so the next Open tries again.
                        _prepared.Add(connectionString);
                    }
                }
                return connection;
            }
            catch
            {
                // On any failure while opening or preparing, the connection is disposed and the
                // caller gets only the exception.
                connection.Dispose();
                throw;
            }
        }
    }
}
