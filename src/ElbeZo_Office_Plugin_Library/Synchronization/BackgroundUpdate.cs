using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.RemoteSync;

namespace ElbeZo_Office_Plugin_Library.Synchronization
{
    /// <summary>
    /// Writes edited field values to the local database and on to the server: at once when online and instant,
    /// collected per job and report template when not instant (sent by SendBatch), and through the local queue
    /// table CaptureFields for values that could not reach the server (sent by SyncFields).
    /// </summary>
    public static class BackgroundUpdate
    {
        /// <summary>
        /// CaptureID is the primary key and sets the order in which SyncFields sends.
        /// </summary>
        private const string QueueTable = "CaptureFields(CaptureID INTEGER PRIMARY KEY, TableName TEXT, KeyField TEXT, KeyValue TEXT, " +
                                          "FieldName TEXT, Value TEXT, JobID TEXT, ReportTemplateID TEXT, CaptureDate TEXT)";
        /// <summary>
        /// Keyed "jobId-reportTemplateId", e.g. "12-7". Guarded by locking the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, List<FieldUpdate>> _batches = new Dictionary<string, List<FieldUpdate>>();
        /// <summary>
        /// One SyncFields run at a time, so two runs never read and send the same queued rows.
        /// </summary>
        private static readonly SemaphoreSlim _syncing = new SemaphoreSlim(1, 1);

        private class FieldUpdate
        {
            public long CaptureId;
            public string Table, KeyField, KeyValue, FieldName, Value, JobId, ReportTemplateId;
        }

        public static Task ValidateNUpdate(string table, string keyField, string keyValue, string fieldName, string baseDataType, string dataType,
            bool allowUpdate, string value, string jobId, string reportTemplateId, bool online, bool instant)
        {
            return Task.Run(() =>
            {
                // No write and no message at all when updating is not allowed.
                if (!allowUpdate)
                    return;
                // An invalid value is reported and neither written locally nor sent.
                if (!TryNormalize(value, baseDataType, dataType, out var stored))
                {
                    ExceptionPublisher.PublishMessage("'" + value + "' is not a valid " + dataType + " value for " + fieldName + "; not saved.");
                    return;
                }
                try
                {
                    // A missing local record is reported, but the value is still sent or queued.
                    if (WriteLocal(table, keyField, keyValue, fieldName, stored) == 0)
                        ExceptionPublisher.PublishMessage("No local record " + table + "." + keyField + " = " + keyValue + " for " + fieldName);
                    var update = new FieldUpdate
                    {
                        Table = table, KeyField = keyField, KeyValue = keyValue, FieldName = fieldName, Value = stored, JobId = jobId,
                        ReportTemplateId = reportTemplateId
                    };
                    // Not instant: the value is held only in memory until SendBatch for the same
                    // job and report template.
                    if (instant)
                        Send(new List<FieldUpdate> { update }, online);
                    else
                        lock (_batches)
                        {
                            var key = jobId + "-" + reportTemplateId;
                            if (!_batches.ContainsKey(key))
                                _batches[key] = new List<FieldUpdate>();
                            _batches[key].Add(update);
                        }
                }
                catch (Exception ex)
                {
                    ex.PublishEx();
                }
            });
        }

        /// <summary>Sends the values collected by ValidateNUpdate(instant: false) for the job and report template.</summary>
        public static Task SendBatch(string jobId, string reportTemplateId, bool online)
        {
            List<FieldUpdate> batch;
            lock (_batches)
            {
                var key = jobId + "-" + reportTemplateId;
                if (!_batches.TryGetValue(key, out batch))
                    return Task.CompletedTask;
                // Removed under the lock, so values added afterwards start a new batch and a
                // second SendBatch does not send these again.
                _batches.Remove(key);
            }
            return Task.Run(() => Send(batch, online));
        }

        /// <summary>Sends the queued values (CaptureFields) to the server; what fails stays queued.</summary>
        public static Task SyncFields()
        {
            return Task.Run(async () =>
            {
                // Waits for a running sync rather than skipping.
                await _syncing.WaitAsync();
                try
                {
                    EnsureQueue();
                    var queued = SqlCeHelper._ExecDataSet("SELECT * FROM CaptureFields ORDER BY CaptureID").Tables[0].Rows.Cast<DataRow>()
                        .Select(r => new FieldUpdate
                        {
                            CaptureId = Convert.ToInt64(r["CaptureID"]), Table = (string)r["TableName"], KeyField = (string)r["KeyField"],
                            KeyValue = (string)r["KeyValue"], FieldName = (string)r["FieldName"], Value = r["Value"] as string,
                            JobId = r["JobID"] as string, ReportTemplateId = r["ReportTemplateID"] as string
                        }).ToList();
                    var failed = TrySend(queued);
                    // Values the server refused with a SOAP fault are not in failed, so they are
                    // deleted from the queue as well.
                    var sent = queued.Except(failed).Select(u => u.CaptureId.ToString()).ToList();
                    if (sent.Count > 0)
                        SqlCeHelper._ExecNonQuery("DELETE FROM CaptureFields WHERE CaptureID IN (" + string.Join(",", sent) + ")");
                }
                catch (Exception ex)
                {
                    ex.PublishEx();
                }
                finally
                {
                    _syncing.Release();
                }
            });
        }

        /// <summary>Drops queued values whose record is no longer in the local database (removed records, jobs no longer downloaded).</summary>
        public static void ClearCaptureFields()
        {
            try
            {
                EnsureQueue();
                foreach (DataRow row in SqlCeHelper._ExecDataSet("SELECT DISTINCT TableName, KeyField FROM CaptureFields").Tables[0].Rows)
                {
                    var table = TypeConversion.SqlConvertString((string)row[0]);
                    var keyField = TypeConversion.SqlConvertString((string)row[1]);
                    var key = Name((string)row[1]);
                    // When the table is gone locally, every queued value for it and the key field
                    // is dropped. Otherwise only values whose KeyValue matches no record are
                    // dropped. The key is cast to TEXT because KeyValue is queued as text.
                    var gone = !SqlCeHelper.HasTable((string)row[0]) ? "" :
                        " AND KeyValue NOT IN (SELECT CAST(" + key + " AS TEXT) FROM " + Name((string)row[0]) + " WHERE " + key + " IS NOT NULL)";
                    SqlCeHelper._ExecNonQuery("DELETE FROM CaptureFields WHERE TableName = " + table + " AND KeyField = " + keyField + gone);
                }
            }
            catch (Exception ex)
            {
                ex.PublishEx();
            }
        }

        /// <summary>Stores a value another client sent (through the hub) in the local database.</summary>
        internal static void StoreReceived(UpdateValueData data)
        {
            var table = DataSetHelper.GetRealTableName(data.TableName);
            var keyField = DataSetHelper.GetKeyFieldName(table);
            // A field kept in an extended table is written there instead of the base table.
            var extended = SqlCeHelper._ReadOne("SELECT TOP 1 ExtendedTableName FROM Fields WHERE [Table] = " + TypeConversion.SqlConvertString(table) +
                                                " AND FieldName = " + TypeConversion.SqlConvertString(data.FieldName));
            if (extended != null && Utils.ConvertToString(extended[0]).Length > 0)
                table = Utils.ConvertToString(extended[0]);
            // With an empty base type only DataType decides the form. An invalid value or a
            // missing table writes nothing, silently.
            if (TryNormalize(data.Value, "", data.DataType, out var stored) && SqlCeHelper.HasTable(table))
                WriteLocal(table, keyField, data.KeyValue, data.FieldName, stored);
        }

        // The value in the form the databases keep: dates yyyy-MM-dd, numbers invariant, check boxes True/False; null for empty.
        private static bool TryNormalize(string value, string baseDataType, string dataType, out string stored)
        {
            stored = null;
            // Empty or white space is valid and stored as null, which clears the column.
            if (string.IsNullOrWhiteSpace(value))
                return true;
            value = value.Trim();
            if (dataType == "Text" || dataType == "InWords")
                stored = value;
            else if (dataType == "Date" || dataType == "DateTime" || dataType == "ExactDateTime" || baseDataType == "Date")
            {
                // The current culture is tried first, so an ambiguous day-month order follows the
                // user's settings.
                if (!DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date) &&
                    !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    return false;
                // DateTime values at midnight keep only the date: "yyyy-MM-dd". Date always drops
                // the time.
                stored = date.ToString(dataType == "Date" || date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else if (dataType == "CheckBox" || baseDataType == "Boolean")
            {
                // Only these spellings pass, "-1" among them; anything else is rejected rather
                // than read as false.
                if (!new[] { "true", "false", "yes", "no", "y", "n", "1", "0", "-1" }.Contains(value.ToLowerInvariant()))
                    return false;
                stored = Utils.ConvertToYesNoBoolean(value);
            }
            else if (dataType == "Number" || dataType == "Currency" || dataType == "Percentage" || baseDataType == "Number")
            {
                // In en-US "$1,234.50" becomes "1,234.50", and the current-culture parse reads it
                // as 1234.50.
                var text = new[] { CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol, "$", "€", "£" }.Aggregate(value, (t, s) => t.Replace(s, "")).Trim();
                var percent = text.EndsWith("%");
                text = text.TrimEnd('%').Trim();
                // The current culture is tried first, so "1,5" is 1.5 where the comma is the
                // decimal separator.
                if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var number) &&
                    !decimal.TryParse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out number))
                    return false;
                // A trailing percent sign divides: "12.5%" is stored as 0.125.
                stored = (percent ? number / 100 : number).ToString(CultureInfo.InvariantCulture);
            }
            else
                stored = value;
            return true;
        }

        private static string Name(string identifier)
        {
            return "[" + identifier.Replace("]", "]]") + "]";
        }

        private static int WriteLocal(string table, string keyField, string keyValue, string fieldName, string stored)
        {
            return SqlCeHelper._ExecNonQuery("UPDATE " + Name(table) + " SET " + Name(fieldName) + " = " + TypeConversion.SqlConvertString(stored) +
                                             " WHERE " + Name(keyField) + " = " + FieldFactory.Literal(keyValue));
        }

        private static void EnsureQueue()
        {
            if (!SqlCeHelper.HasTable("CaptureFields"))
                SqlCeHelper._ExecNonQuery("CREATE TABLE " + QueueTable);
        }

        private static void Send(List<FieldUpdate> updates, bool online)
        {
            // Offline, every update is queued without trying the server.
            var failed = online ? TrySend(updates) : updates;
            if (failed.Count == 0)
                return;
            EnsureQueue();
            foreach (var u in failed)
            {
                var same = " WHERE TableName = " + TypeConversion.SqlConvertString(u.Table) + " AND KeyValue = " + TypeConversion.SqlConvertString(u.KeyValue) +
                           " AND FieldName = " + TypeConversion.SqlConvertString(u.FieldName);
                // Delete then insert keeps only the latest value per table, key value and field.
                // The new CaptureID moves it to the end of the queue.
                SqlCeHelper._ExecNonQuery("DELETE FROM CaptureFields" + same);
                SqlCeHelper._ExecNonQuery("INSERT INTO CaptureFields (TableName, KeyField, KeyValue, FieldName, Value, JobID, ReportTemplateID, CaptureDate) VALUES (" +
                                          string.Join(", ", new[] { u.Table, u.KeyField, u.KeyValue, u.FieldName, u.Value, u.JobId, u.ReportTemplateId }
                                              .Select(TypeConversion.SqlConvertString)) + ", " +
                                          TypeConversion.SqlConvertString(DateTime.Now.ToString("s")) + ")");
            }
        }

        // One DataSet per table and field (the key column, the field, _Record_Action U, and the user log), as the server takes them.
        // Returns the updates that did not reach the server; the ones it refused (SOAP fault) are reported and dropped.
        private static List<FieldUpdate> TrySend(List<FieldUpdate> updates)
        {
            var failed = new List<FieldUpdate>();
            using (var ws = MobileWebServiceFactory.NewService())
            {
                // Ten seconds per call, so an unreachable server fails quickly and the values are
                // queued.
                ws.Timeout = 10000;
                // The "\n" separator keeps names from running together: "AB" + "C" and "A" + "BC"
                // stay separate groups.
                foreach (var group in updates.GroupBy(u => u.Table + "\n" + u.KeyField + "\n" + u.FieldName))
                {
                    var first = group.First();
                    var ds = new DataSet();
                    var table = ds.Tables.Add(first.Table);
                    table.Columns.Add(first.KeyField);
                    table.Columns.Add(first.FieldName);
                    table.Columns.Add("_Record_Action");
                    foreach (var u in group)
                        table.Rows.Add(u.KeyValue, (object)u.Value ?? DBNull.Value, "U");
                    // Copied because a DataTable can belong to only one DataSet.
                    ds.Tables.Add(DataSetHelper.GetUserLogDataSet().Tables[0].Copy());
                    try
                    {
                        ws.SendMobileData(ds);
                    }
                    catch (System.Web.Services.Protocols.SoapException ex)
                    {
                        // A refused group is not returned as failed, so it is not queued again.
                        ExceptionPublisher.PublishMessage("The server refused " + first.Table + "." + first.FieldName + ": " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        VPLogger.Debug("Not sent, kept for later: " + first.Table + "." + first.FieldName + " (" + ex.Message + ")");
                        // The whole group is kept, since it went out as one call.
                        failed.AddRange(group);
                    }
                }
            }
            return failed;
        }
    }
}
