/*
 * Keeps an in-memory store for each job: its field objects, built from the job's data-entry
 * template and data tables, plus its tabs, photos and document lists, all guarded by one lock. A
 * job's fields load on first access. Template definitions are joined to Fields, each definition's
 * physical table is read once, and one field is built per record, with ID set to FieldID plus the
 * record key. Lookups that miss the template fall back to LoadField, which reads one definition
 * and one record and adds the result to the same store. ClearJob drops every cache for a job, so
 * the next access reloads it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Model;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>The fields of a job (its template's fields, one a record: ID = FieldID + key), read on first use and
    /// kept until ClearJob, with the job's tabs, photos and documents.</summary>
    public static class FieldFactory
    {
        /// <summary>
        /// Guards all four dictionaries. JobFields takes no lock itself, so every caller holds this
        /// one. Monitor locks are re-entrant, which lets GetField call LoadField and then Add while
        /// still holding it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Maps a job id to its fields by field ID. A job present here counts as loaded even when
        /// its dictionary is empty.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, FieldBase>> _fields = new Dictionary<string, Dictionary<string, FieldBase>>();
        private static readonly Dictionary<string, List<Tab>> _tabs = new Dictionary<string, List<Tab>>();
        private static readonly Dictionary<string, List<Photo>> _photos = new Dictionary<string, List<Photo>>();
        private static readonly Dictionary<string, List<VPDocument>> _documents = new Dictionary<string, List<VPDocument>>();

        public static FieldBase GetField(string id, string jobId)
        {
            // Null ids return null before any Dictionary lookup, which would throw on a null key.
            if (id == null || jobId == null)
            {
                return null;
            }
            lock (_lock)
            {
                // The first call for a job loads its whole template here, under the lock, so
                // concurrent callers wait instead of loading twice.
                return JobFields(jobId).TryGetValue(id, out var field) ? field : null;
            }
        }

        /// <summary>The field of that name for the record key; loaded from Fields when the template lacks it.</summary>
        public static FieldBase GetField(string fieldName, string keyId, string jobId)
        {
            if (fieldName == null || jobId == null)
            {
                return null;
            }
            lock (_lock)
            {
                // A stored field matches only when both name and key match. Otherwise LoadField
                // reads the definition from the database, and null comes back when Fields has no
                // row of that name.
                return JobFields(jobId).Values.FirstOrDefault(f => f.FieldName == fieldName && f.KeyId == keyId)
                    ?? LoadField(fieldName, null, keyId, jobId);
            }
        }

        public static void ClearJob(string jobId)
        {
            lock (_lock)
            {
                // Removing a job that a cache lacks does nothing, and the next GetField for the
                // job runs LoadJob again.
                _fields.Remove(jobId);
                _tabs.Remove(jobId);
                _photos.Remove(jobId);
                _documents.Remove(jobId);
            }
        }

        public static Tab CreateTab(TabOptions options, string jobId)
        {
            var tab = new Tab { ID = options.ID, DisplayName = options.DisplayName, DisplayPosition = options.DisplayPosition, ParentTabID = options.ParentTabID, JobID = jobId };
            lock (_lock)
            {
                // The list is created together with the job's first tab, so a listed job always
                // has at least one tab, which GetFreeID's Max relies on.
                if (!_tabs.TryGetValue(jobId, out var tabs))
                {
                    _tabs[jobId] = tabs = new List<Tab>();
                }
                // Tabs are appended without checking for an existing ID.
                tabs.Add(tab);
            }
            return tab;
        }

        /// <summary>A tab id that no tab of the job has.</summary>
        public static string GetFreeID(string jobId)
        {
            lock (_lock)
            {
                // Non-numeric tab ids count as 0. With tabs "2" and "7" the result is "8", and a
                // job without tabs gets "1".
                var highest = _tabs.TryGetValue(jobId, out var tabs) ? tabs.Max(t => Utils.ConvertToInt(t.ID)) : 0;
                return (highest + 1).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>A field from column values (Fields columns, ID, KeyID, SubKeyID, Value, JobID...); it joins the job.</summary>
        public static VPObject GetVPObject(Dictionary<string, string> props, string jobId)
        {
            // Add replaces any stored field with the same ID. JobID comes from props when it is
            // set there, else from jobId.
            return Add(NewField(props, jobId));
        }

        public static IEnumerable<Photo> GetPhotos(string jobId)
        {
            // Items hands back a copy, so callers may enumerate it while other threads set new
            // lists.
            return Items(_photos, jobId);
        }

        public static IEnumerable<VPDocument> GetDocuments(string jobId)
        {
            return Items(_documents, jobId);
        }

        internal static void SetPhotos(string jobId, List<Photo> photos)
        {
            lock (_lock)
            {
                // Replaces the job's whole list. The list object is stored as given, so later
                // changes to it through the caller's reference show in the cache.
                _photos[jobId] = photos;
            }
        }

        internal static void SetDocuments(string jobId, List<VPDocument> documents)
        {
            lock (_lock)
            {
                _documents[jobId] = documents;
            }
        }

        internal static List<FieldBase> GetFields(string jobId)
        {
            lock (_lock)
            {
                // Returns a snapshot list; fields added later do not appear in it.
                return JobFields(jobId).Values.ToList();
            }
        }

        /// <summary>Reads a field that is not in the template (by name, and table when given) and adds it to the job.</summary>
        internal static FieldBase LoadField(string fieldName, string table, string keyId, string jobId)
        {
            var sql = "SELECT TOP 1 * FROM Fields WHERE FieldName = " + TypeConversion.SqlConvertString(fieldName);
            if (table != null)
            {
                // Matches the Table column against both the alias and its physical name, so
                // "SalesEvidence" also finds rows whose Table is TblSalesCapture.
                sql += " AND ([Table] = " + TypeConversion.SqlConvertString(table) + " OR [Table] = "
                    + TypeConversion.SqlConvertString(DataSetHelper.GetRealTableName(table)) + ")";
            }
            var rows = LookupHelper.GetTableFromQuery(sql, "Fields");
            if (rows.Rows.Count == 0)
            {
                return null;
            }
            var definition = rows.Rows[0];
            var physical = PhysicalTable(definition);
            // Example: physical table so_Rooms with keyId "5" reads rows with the job's JobID and
            // RoomsID = 5; a key that is not a number is quoted.
            var records = ReadRecords(physical, jobId, DataSetHelper.GetKeyFieldName(physical) + " = " + Literal(keyId));
            var record = records == null ? null : records.Rows.Cast<DataRow>().FirstOrDefault();
            // With no record (missing table or row) the field is still built, with an empty Value.
            return Add(NewField(definition, keyId, record, jobId));
        }

        /// <summary>An SQL literal for an id: the number itself when it is one, else a quoted string.</summary>
        internal static string Literal(string id)
        {
            // Example: "42" becomes 42, "A'1" becomes 'A''1', and null becomes ''.
            return long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                ? number.ToString(CultureInfo.InvariantCulture)
                : TypeConversion.SqlConvertString(id ?? "");
        }

        private static FieldBase Add(FieldBase field)
        {
            lock (_lock)
            {
                // Looking up field.JobID loads that job first if it is not cached yet, so the
                // added field joins a loaded store.
                JobFields(field.JobID)[field.ID] = field;
            }
            return field;
        }

        private static List<T> Items<T>(Dictionary<string, List<T>> cache, string jobId)
        {
            lock (_lock)
            {
                return cache.TryGetValue(jobId, out var items) ? items.ToList() : new List<T>();
            }
        }

        private static Dictionary<string, FieldBase> JobFields(string jobId)
        {
            // Callers already hold _lock.
            if (!_fields.TryGetValue(jobId, out var fields))
            {
                _fields[jobId] = fields = LoadJob(jobId);
            }
            return fields;
        }

        private static Dictionary<string, FieldBase> LoadJob(string jobId)
        {
            var fields = new Dictionary<string, FieldBase>();
            // A job without a Jobs row gives template id 0.
            var templateId = LookupHelper.GetDataEntryTemplateID(jobId);
            var definitions = LookupHelper.GetTableFromQuery("SELECT f.*, d.TabID AS TabID FROM DataEntryTemplateFields d "
                + "INNER JOIN Fields f ON f.FieldID = d.FieldID WHERE d.DataEntryTemplateID = " + templateId, "Fields");
            var records = new Dictionary<string, DataTable>();
            foreach (DataRow definition in definitions.Rows)
            {
                var physical = PhysicalTable(definition);
                // Records are cached per physical table, so definitions sharing a table cost a
                // single query.
                if (!records.TryGetValue(physical, out var data))
                {
                    records[physical] = data = ReadRecords(physical, jobId, null);
                }
                var keyField = DataSetHelper.GetKeyFieldName(physical);
                // A job-keyed table with no row for the job still yields one field keyed by the
                // job id, so such template fields exist before any data does.
                if (keyField == "JobID" && (data == null || data.Rows.Count == 0))
                {
                    var field = NewField(definition, jobId, null, jobId);
                    fields[field.ID] = field;
                }
                // Builds one field per record. A missing table, or one without its key column,
                // yields no field for this definition.
                foreach (DataRow record in data == null || !data.Columns.Contains(keyField) ? new DataRow[0] : data.Rows.Cast<DataRow>().ToArray())
                {
                    // Example: FieldID "12" and record key "34" give field ID "1234".
                    var field = NewField(definition, Utils.ConvertToString(record[keyField]), record, jobId);
                    fields[field.ID] = field;
                }
            }
            return fields;
        }

        private static string PhysicalTable(DataRow definition)
        {
            // ExtendedTableName, when filled, takes the place of the Table column; otherwise Table
            // is mapped through GetRealTableName.
            var extended = Utils.ConvertToString(definition["ExtendedTableName"]);
            return extended.Length > 0 ? extended : DataSetHelper.GetRealTableName(Utils.ConvertToString(definition["Table"]));
        }

        /// <summary>The job's records of a data table (null when the table does not exist).</summary>
        private static DataTable ReadRecords(string table, string jobId, string condition)
        {
            if (!SqlCeHelper.HasTable(table))
            {
                return null;
            }
            // Closing brackets are doubled so the name stays one bracketed identifier; the
            // condition is appended as given.
            return LookupHelper.GetTableFromQuery("SELECT * FROM [" + table.Replace("]", "]]") + "] WHERE JobID = " + Literal(jobId)
                + (condition == null ? "" : " AND " + condition), table);
        }

        private static FieldBase NewField(DataRow definition, string keyId, DataRow record, string jobId)
        {
            // Every definition column becomes a string property, so the props-based NewField reads
            // the same names as for GetVPObject.
            var props = definition.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => Utils.ConvertToString(definition[c]));
            var fieldName = Get(props, "FieldName");
            props["ID"] = props["FieldID"] + keyId;
            props["KeyID"] = keyId;
            // Value comes from the record column named like the field; no record, or no such
            // column, gives "".
            props["Value"] = record != null && record.Table.Columns.Contains(fieldName) ? Utils.ConvertToString(record[fieldName]) : "";
            return NewField(props, jobId);
        }

        private static FieldBase NewField(Dictionary<string, string> props, string jobId)
        {
            return new FieldBase
            {
                ID = Get(props, "ID"),
                KeyID = Get(props, "KeyID"),
                SubKeyID = Get(props, "SubKeyID"),
                JobID = Get(props, "JobID", jobId),
                FieldId = Get(props, "FieldID"),
                Table = Get(props, "Table", Get(props, "TableName")),
                FieldName = Get(props, "FieldName"),
                DisplayName = Get(props, "FriendlyFieldName", Get(props, "FieldName")),
                DataType = Get(props, "DataType"),
                BaseDataType = Get(props, "BaseDataType"),
                DecimalPlaces = Utils.ConvertToInt(Get(props, "DecimalPlaces")),
                TabID = Get(props, "TabID"),
                InWordsFieldName = Get(props, "InWordsFieldName"),
                ReadOnly = Utils.ConvertToBoolean(Get(props, "ReadOnly")),
                IsExcludeConflict = Utils.ConvertToBoolean(Get(props, "ExcludeConflict")),
                Value = Get(props, "Value")
            };
        }

        private static string Get(Dictionary<string, string> props, string key, string otherwise = null)
        {
            // Missing and empty values both fall back, so an empty FriendlyFieldName shows the
            // FieldName instead.
            return props.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : otherwise;
        }
    }
}
