/*
 * Writes values edited in Excel back to the field store and reacts to cell selection. UpdateField
 * takes a named range's tag parts, reads the field's metadata row, decides whether the current
 * user may write it, turns OLE Automation date numbers into date text, optionally pushes the value
 * to the real-time sync client and hands everything to BackgroundUpdate.ValidateNUpdate.
 * UpdateInWordsField does the same for a companion field that holds a number spelt out in words,
 * then writes those words into the workbook. Both share processedFieldUpdates under
 * updateFieldLock to show a count of updates in flight on the status bar, and the selection
 * handler acts only on the latest of several quick selections.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlServerCe;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using Microsoft.AspNet.SignalR.Client;
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Synchronization;
using Settings = ElbeZo_Office_Plugin_Library.Common.Settings;
using Task = System.Threading.Tasks.Task;

namespace TalvaVex
{
    public sealed partial class ThisAddIn : AddInBase, IOfficePlugin
    {
        /// <summary>
        /// Sends one edited cell value to the store. The permission result is passed on to
        /// ValidateNUpdate rather than used to skip the call, so a denied field still goes through
        /// that method with allowUpdate set to false.
        /// </summary>
        private async Task UpdateField(string jobId, string rangeName, string[] tagArray, string cellValue, bool isOADate,
            bool instant, bool updateStatus)
        {
            // Only range names containing "AF." are handled. Any other name returns at once and
            // leaves the counter and status bar alone.
            if (rangeName.Contains("AF."))
            {
                // The counter goes up here and down after the update. With two updates in flight
                // the bar reads "Processing 2 Field updates", then 1, then "Ready". A failure to
                // set the status bar is swallowed so it cannot stop the update.
                if (updateStatus)
                    lock (updateFieldLock)
                    {
                        processedFieldUpdates++;
                        try
                        {
                            Application.StatusBar = "Processing " + processedFieldUpdates + " Field updates";
                        }
                        catch
                        {
                        }
                    }

                string reportTemplateId = Application.ActiveWorkbook.CustomDocumentProperties["ReportTemplateID"].Value;

                var value = cellValue;
                // The tag parts are read by position: index 3 is the table as named in the range,
                // 4 is the row's key value and 5 is the field name.
                var tableName = tagArray[3];
                var originalTableName = tableName;
                var keyValue = tagArray[4];
                var fieldName = tagArray[5];
                // The resolved name is used for the metadata lookup and key field, while
                // originalTableName is kept for the real-time sync message.
                tableName = DataSetHelper.GetRealTableName(originalTableName);
                var keyFieldName = DataSetHelper.GetKeyFieldName(tableName);
                // Both names go through TypeConversion.SqlConvertString before being joined into
                // the query text. The column order here fixes the type[0] to type[9] indexes read
                // below.
                var type = SqlCeHelper._ReadOne("Select TOP 1 BaseDataType,DataType,ExtendedTableName,FriendlyFieldName,AllowWriteBackFromOfficeToolBar,ReadOnly,MasterUserOnly,MasterUserOnlyUpdate,NoAdminView,NoAdminUpdate From Fields WITH (NOLOCK) " +
                                                " Where [Table] = " + TypeConversion.SqlConvertString(tableName) +
                                                " AND FieldName = " + TypeConversion.SqlConvertString(fieldName));
                // A field with no metadata row is not sent anywhere, but the counter is still
                // decremented below so the status count stays balanced.
                if (type != null)
                {
                    var baseDataType = Utils.ConvertToString(type[0]);
                    var dataType = Utils.ConvertToString(type[1]);
                    var exTableName = Utils.ConvertToString(type[2]);
                    if (exTableName.Length == 0)
                        exTableName = tableName;
                    var fieldFriendlyName = Utils.ConvertToString(type[3]);
                    var bAllowWriteBackFromOfficeToolBar = Utils.ConvertToBoolean(type[4]);
                    var bReadOnly = Utils.ConvertToBoolean(type[5]);
                    var bMasterUserOnly = Utils.ConvertToBoolean(type[6]);
                    var bMasterUserOnlyUpdate = Utils.ConvertToBoolean(type[7]);
                    var bNoAdminView = Utils.ConvertToBoolean(type[8]);
                    var bNoAdminUpdate = Utils.ConvertToBoolean(type[9]);

                    // Write-back must be enabled for the field before any other flag matters. If
                    // it is, read-only, master-user-only and no-admin flags can each still deny
                    // the update.
                    var allowUpdate = true;
                    if (bAllowWriteBackFromOfficeToolBar == false)
                        allowUpdate = false;
                    else
                    {
                        allowUpdate = true;
                        if (bReadOnly)
                            allowUpdate = false;

                        // Example: with MasterUserOnlyUpdate set and a login type of "IsValuer",
                        // this test denies the update. The no-admin test below would deny it again
                        // for that user.
                        if ((bMasterUserOnly || bMasterUserOnlyUpdate) &&
                            Globals.Ribbons.MainRibbon.shared.LoginUserType != "IsMasterUser")
                            allowUpdate = false;
                        if ((bNoAdminView || bNoAdminUpdate) &&
                            Globals.Ribbons.MainRibbon.shared.LoginUserType == "IsValuer")
                            allowUpdate = false;
                    }

                    if (!string.IsNullOrEmpty(value))
                    {
                        if (dataType == "Date" || dataType == "DateTime" || dataType == "ExactDateTime")
                            try
                            {
                                // A date cell can arrive as its serial number. DateTime.TryParse
                                // leaves tmpDate at its default, whose Ticks is 0, when the text
                                // is not a readable date. In that case the text is read as a
                                // double and converted with FromOADate. Text that parses as a date
                                // is kept unchanged.
                                if (isOADate)
                                {
                                    DateTime tmpDate = new DateTime();
                                    DateTime.TryParse(value, out tmpDate);
                                    if (tmpDate.Ticks <= 0)
                                    {
                                        var date = DateTime.FromOADate(Convert.ToDouble(value));
                                        value = date.ToString();
                                    }
                                }
                            }
                            catch
                            {
                                // left as typed: ValidateNUpdate refuses it with a message
                            }
                    }

                    // The sync message is sent before the store update is awaited, and it is sent
                    // whatever allowUpdate is.
                    if (Settings.IsRTSyncEnabled)
                    {
                        _client.SendValues(jobId, originalTableName, keyValue, fieldName, fieldFriendlyName, dataType, value,
                            "Excel");
                    }

                    await BackgroundUpdate.ValidateNUpdate(exTableName, keyFieldName, keyValue, fieldName, baseDataType,
                        dataType, allowUpdate, value, jobId, reportTemplateId, Globals.Ribbons.MainRibbon.shared.Online, instant);
                }

                // Only updates that counted themselves in at the start take themselves out here,
                // which keeps the count in step when updateStatus is false.
                lock (updateFieldLock)
                {
                    if (updateStatus)
                        processedFieldUpdates--;
                }

                if (updateStatus)
                {
                    if (processedFieldUpdates == 0)
                        try
                        {
                            Application.StatusBar = "Ready";
                        }
                        catch
                        {
                        }
                    else
                        try
                        {
                            Application.StatusBar = "Processing " + processedFieldUpdates + " Field updates";
                        }
                        catch
                        {
                        }
                }
            }
        }

        /// <summary>
        /// Updates the words form of a numeric field. inWordsFields maps a numeric field name to
        /// the name of its words field, and that metadata row is the one read.
        /// </summary>
        private async Task UpdateInWordsField(string fieldName, Workbook workbook, string value, bool instant, bool updateStatus)
        {
            // Fields without a words companion are ignored.
            if (inWordsFields.ContainsKey(fieldName))
            {
                var sql =
                    $"select top (1) * from Fields where FieldName={TypeConversion.SqlConvertString(inWordsFields[fieldName])}";

                // The query asks for top (1), so the loop body runs at most once. If no row
                // matches, nothing is updated and the counter is untouched.
                using (var rowResult = SqlCeHelper.ExecuteReader(Settings.ConnectionString, CommandType.Text, sql))
                    while (rowResult.Read())
                    {
                        if (updateStatus)
                            lock (updateFieldLock)
                            {
                                processedFieldUpdates++;

                                try
                                {
                                    Application.StatusBar = "Processing " + processedFieldUpdates + " Field updates";
                                }
                                catch
                                {
                                }
                            }

                        var baseDataType = Utils.ConvertToString(rowResult["BaseDataType"]);
                        var dataType = Utils.ConvertToString(rowResult["DataType"]);
                        var exTableName = Utils.ConvertToString(rowResult["ExtendedTableName"]);
                        // When ExtendedTableName is empty, the TableName column is used, unlike
                        // UpdateField, which falls back to its resolved table name.
                        if (exTableName.Length == 0)
                            exTableName = Utils.ConvertToString(rowResult["TableName"]);
                        // Rows here are keyed by JobID from the workbook's properties. The same
                        // JobID value is also passed as the job id argument of ValidateNUpdate.
                        var tableKey = "JobID";
                        string tableKeyValue = workbook.CustomDocumentProperties["JobID"].Value;
                        string reportTemplateId = workbook.CustomDocumentProperties["ReportTemplateID"].Value;
                        string scenarioId = workbook.CustomDocumentProperties["ScenarioID"].Value;
                        var bAllowWriteBackFromOfficeToolBar =
                            Utils.ConvertToBoolean(rowResult["AllowWriteBackFromOfficeToolBar"]);

                        var bReadOnly = Utils.ConvertToBoolean(rowResult["ReadOnly"]);
                        var bMasterUserOnly = Utils.ConvertToBoolean(rowResult["MasterUserOnly"]);
                        var bMasterUserOnlyUpdate = Utils.ConvertToBoolean(rowResult["MasterUserOnlyUpdate"]);

                        var bNoAdminView = Utils.ConvertToBoolean(rowResult["NoAdminView"]);
                        var bNoAdminUpdate = Utils.ConvertToBoolean(rowResult["NoAdminUpdate"]);

                        var allowUpdate = true;

                        if (bAllowWriteBackFromOfficeToolBar == false)
                            allowUpdate = false;
                        else
                        {
                            allowUpdate = true;
                            //Work out if the field is Read Only.
                            if (bReadOnly)
                                allowUpdate = false;

                            if ((bMasterUserOnly || bMasterUserOnlyUpdate) &&
                                Globals.Ribbons.MainRibbon.shared.LoginUserType != "IsMasterUser")
                                allowUpdate = false;

                            if ((bNoAdminView || bNoAdminUpdate) &&
                                Globals.Ribbons.MainRibbon.shared.LoginUserType == "IsValuer")
                                allowUpdate = false;
                        }

                        // The spoken-number text, not the raw value, is what gets validated,
                        // stored and written to the cell.
                        var inWordsValue = Utils.ConvertNumberToWords(value);

                        await BackgroundUpdate.ValidateNUpdate(exTableName, tableKey, tableKeyValue,
                            inWordsFields[fieldName], baseDataType, dataType, allowUpdate, inWordsValue, tableKeyValue, reportTemplateId,
                            Globals.Ribbons.MainRibbon.shared.Online, instant);

                        lock (updateFieldLock)
                        {
                            if (updateStatus)
                                processedFieldUpdates--;
                        }

                        if (updateStatus)
                        {
                            if (processedFieldUpdates == 0)
                                try
                                {
                                    Application.StatusBar = "Ready";
                                }
                                catch
                                {
                                }
                            else
                                try
                                {
                                    Application.StatusBar = "Processing " + processedFieldUpdates + " Field updates";
                                }
                                catch
                                {
                                }
                        }

                        // The words are written into the workbook only after the store update has
                        // been awaited. A failure to find or set the cell is ignored.
                        try
                        {
                            string wordsField = inWordsFields[fieldName];
                            SetCellValue(tableKeyValue, exTableName, tableKeyValue, wordsField, inWordsValue, true);
                        }
                        catch
                        {
                        }
                    }
            }
        }

        /// <summary>
        /// Runs on every selection change and passes the selected range to SelectFieldForRange.
        /// Workbooks lacking a JobID or ReportTemplateID property are ignored.
        /// </summary>
        private async void Application_SheetSelectionChange(object sh, Range targetRange)
        {
            var context = new SelectionChangeContext(this, targetRange);
            // A workbook flagged to skip all ElbeZo events is left alone before any property is
            // read.
            if (Common.DocumentHelper.GetSkipAllElbeZoEvents(Application.ActiveWorkbook))
                return;
            Worksheet worksheet = (Worksheet) sh;
            Workbook activeWorkbook = Application.ActiveWorkbook;
            context.jobID = Common.DocumentHelper.ReadDocumentProperty(activeWorkbook, "JobID");
            context.reportTemplateID = Common.DocumentHelper.ReadDocumentProperty(activeWorkbook, "ReportTemplateID");
            if (context.jobID == null)
                return;
            if (context.reportTemplateID == null)
                return;

            // Each selection takes a new number and then waits 200 ms. If another selection has
            // incremented selectionChange meanwhile, this one returns, so a burst of quick
            // selections triggers only the last.
            var selectionNumber = Interlocked.Increment(ref selectionChange);

            await Task.Delay(200);
            if (selectionNumber != selectionChange)
                return;

            var timer = new DebugTimer("Cell selection chage");
            SelectFieldForRange(ref context);
            timer.Stop();
        }
    }
}
