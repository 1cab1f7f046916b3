/*
 * Keeps tagged report cells, edit-panel fields and the server in step. CheckCellNUpdate compares a
 * named cell's text with its old value. On a change it stores the text in the field, refreshes
 * tabs, optionally writes it to the job's other cells, and starts the field and in-words updates,
 * waiting on them unless instant is set. HandleChangedChunksAndCharts sends changed chunk and
 * chart values, giving up when a newer call has bumped the shared counter. UpdateFieldValue
 * republishes the previous field's changed value through the event aggregator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Data.SqlServerCe;
using System.Web.Services;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Aspose.Cells.Properties;
using Microsoft.Office.Tools;
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI;
using static ElbeZo_Office_Plugin_Library.Common.TagReplacer;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using MSClipboard = System.Windows.Forms.Clipboard;
using System.Windows.Forms;
using ElbeZo_Office_Plugin_Library.UI.Dialogs.ShowError.View;


namespace TalvaVex {
    public sealed partial class ThisAddIn {
        private string CheckCellNUpdate(WorkbookData wbData, Excel.Range cell, string oldval, string jobID, Excel.Workbook workbook, bool readOnly = true, string cellName = null, bool instant = true, bool updateStatus = true)
        {
            // A cell without a defined name throws on cell.Name; that is caught and treated as an
            // untagged cell, so null is returned.
            if (cellName == null)
            {
                try { cellName = cell.Name.Name; } catch { return null; }
            }
            if (cellName == null || !AFTag.Test(cellName))
                return null;

            string[] tagParts = cellName.Split('.'); //{ AF1.1.Description.3.0.1.exec}
            // The field key joins the third and fifth dot parts, so the name needs at least five
            // parts; an unknown field throws rather than being skipped.
            var field = FieldFactory.GetField(tagParts[2] + tagParts[4], jobID);
            if (field == null)
                throw new Exception("No field");

            string cur_val = PrepareDocTextForConflictCheck(cell, field);

            EditorVM editorVM = wbData.EditPanelVM.EditorVM;
            // Because && binds tighter than ||, the block runs when the text changed. It also runs
            // when formula use is on, this cell is the active cell and the editor's current field
            // already holds the same text.
            if (oldval != cur_val || editorVM.UseFormula &&
                // the change caused by focusing a field on clicking its cell is applied to the field value too
                Application?.ActiveCell.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing) == cell.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing)
                && editorVM.EditorModel.CurField.Value == cur_val)
            {
                field.Value = cur_val; //not to trigger update during set

                UpdateTabs(field, wbData);

                // Only editable calls write back to the job's other cells; external is false, so
                // their sheet-change handling stays on.
                if (!readOnly)
                    SetCellValue(jobID, field.Table, field.KeyId, field.FieldName, cur_val, false);

                // For the three date types the cell's raw Value2, as a string, is sent instead of
                // the prepared text.
                if (field.DataType == "Date" || field.DataType == "DateTime" || field.DataType == "ExactDateTime")
                {
                    Task t = UpdateField(jobID, cellName, tagParts, Convert.ToString(cell.Value2), true, instant, updateStatus);
                    if (!instant) // always wait for non background task
                        t.Wait();
                }
                else
                {
                    Task t = UpdateField(jobID, cellName, tagParts, cur_val, true, instant, updateStatus);
                    if (!instant) // always wait for non background task
                        t.Wait();
                }

                // The sixth tag part selects the in-words update, which waits under the same
                // instant rule.
                Task t1 = UpdateInWordsField(tagParts[5], workbook, cur_val, instant, updateStatus);
                if (!instant) // always wait for non background task
                    t1.Wait();
                return cur_val;
            }
            return null;
        }

        private void RemoveCustomProperties(Aspose.Cells.Workbook currentWorkbook)
        {
            try // custom properties will not allow all customs to be deleted, special from Aspose.Cells
            {
                currentWorkbook.CustomDocumentProperties.Clear();
            }
            catch {}
        }

        public void DocumentOpen(Excel.Workbook workbook, bool getJobs = false)
        {
            InitAddInAsync(workbook, getJobs);
        }

        public void UpdateStatusBar(string status) => Application.StatusBar = status;

        /// <summary>add a right back comment to the formula cells of a changed range</summary> 
        /// <param name="TargetRange">the changed range</param>
        private static void AddRightbackToFormulaCell(Excel.Range TargetRange)
        {
            foreach (Excel.Range cell in TargetRange.Cells)
            {
                Excel.Comment comment = cell.Comment;
                // Cells already carrying a VPRightBack comment are skipped, so repeated runs add
                // nothing twice.
                if (comment == null || !comment.Text(Type.Missing, Type.Missing, Type.Missing).StartsWith("VPRightBack"))
                    try
                    {
                        // Only cells with an AF. name and a formula qualify; an unnamed cell
                        // throws on cell.Name, and the catch moves on to the next cell.
                        if ((cell.Name.Name as string).StartsWith("AF.") && (cell.Formula as string).StartsWith("="))
                        {
                            // The fourth and sixth name parts are used: a cell named
                            // AF.a.b.Orders.7.Total.c gets VPRightBack.Orders.Total.
                            var parts = (cell.Name.Name as string).Split('.');
                            var table = parts[3];
                            var fieldName = parts[5];
                            cell.AddComment("VPRightBack." + table + "." + fieldName);
                        }
                    }
                    catch {
                        continue;
                    }
            }
        }

        private void HandleChangedChunksAndCharts(WorkbookData wbData)
        {
            // The counter is bumped before the sync setting is checked, so even an early-returning
            // call makes older runs still in progress stop at their next check.
            chunksAndChartsUpdateSequence++;
            int sequence = chunksAndChartsUpdateSequence;
            if (!Settings.IsRTSyncEnabled)
                return;

            DebugTimer timer = new DebugTimer(sequence.ToString() + " Checking chunks' changes");
            List<string> chartsToUpdate;
            try
            {
                chartsToUpdate = CheckExcelChartChanges(wbData.Workbook, wbData.ExcelCharts, wbData.ExcelChunkAndChartValues);
            }
            catch
            {
                VPLogger.Debug(sequence.ToString() + " Checking chunks' changes -- exited on exception (1)");
                timer.Stop();
                return;
            }
            // A higher counter means a newer call started meanwhile; this run stops and leaves
            // sending to it, and the same check follows each later stage.
            if (sequence < chunksAndChartsUpdateSequence)
            {
                VPLogger.Debug(sequence.ToString() + " Checking chunks' changes -- exited, knoked out by next call (2)");
                timer.Stop();
                return;
            }

            List<string> chunksToUpdate;
            try
            {
                // Chart and chunk comparisons share wbData.ExcelChunkAndChartValues, each
                // recording what it found as the new baseline.
                chunksToUpdate = CheckExcelChunkChanges(wbData);
            }
            catch
            {
                VPLogger.Debug(sequence.ToString() + " Checking chunks' changes -- exited on exception (3)");
                timer.Stop();
                return;
            }
            if (sequence < chunksAndChartsUpdateSequence)
            {
                VPLogger.Debug(sequence.ToString() + " Checking chunks' changes -- exited, knoked out by next call (4)");
                timer.Stop();
                return;
            }

            List<string> allToUpdate = chunksToUpdate.Concat(chartsToUpdate).ToList();
            if (allToUpdate.Count < 1)
            {
                VPLogger.Debug(sequence.ToString() + " Checking chunks' changes -- exited, nothing to update (5)");
                timer.Stop();
                return;
            }
            if (sequence < chunksAndChartsUpdateSequence)
            {
                VPLogger.Debug(sequence.ToString() + " Checking chunks' changes -- exited, knoked out by next call (6)");
                timer.Stop();
                return;
            }

            VPLogger.Debug(sequence.ToString() + " Checking chunks' changes -- sending " + allToUpdate.Count.ToString() + " chunks");
            SendExcelChunkorCharts(allToUpdate, wbData.Workbook, wbData.JobId);
            VPLogger.Debug(sequence.ToString() + " Checking chunks' changes -- finished updating nicely");
            timer.Stop();
        }

        private void Application_WindowActivate(Excel.Workbook workbook, Excel.Window Wn)
        {
            // Both the current thread and threads created later get the Office UI language as
            // culture, each with a Gregorian calendar, so date formatting ignores the system
            // calendar.
            int languageId = Application.LanguageSettings.get_LanguageID(Office.MsoAppLanguageID.msoLanguageIDUI);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(languageId);
            Thread.CurrentThread.CurrentUICulture.DateTimeFormat.Calendar = new GregorianCalendar();
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(languageId);
            CultureInfo.DefaultThreadCurrentUICulture.DateTimeFormat.Calendar = new GregorianCalendar();

            SetupMainRibbon(Application.ActiveWindow, Application.ActiveWorkbook);
     
        }

        public void UpdateFieldValue(bool updateCurrentFieldValue, string jobId)
        {
            // First throws if no open report has this job id; with several reports of one job the
            // first entry is used.
            var wbData = _workbookData.Values.First(a => a.JobId == jobId);
            if (updateCurrentFieldValue && wbData.EditorModel.PreviousField != null && wbData.EditorModel.PreviousField.IsValueChanged)
            {
                UpdateTabs(wbData.EditorModel.PreviousField, wbData);
                DoUpdateField(wbData.EditorModel.PreviousField);
            }
            else
            {
                // The first call only remembers the current field. Later calls with a different
                // current field push the previous one if it changed, then let the current field
                // replace it; an unchanged selection does nothing.
                if (wbData.EditorModel.PreviousField == null)
                {
                    wbData.EditorModel.PreviousField = wbData.EditorModel.CurField;
                }
                else if (wbData.EditorModel.PreviousField != null && wbData.EditorModel.PreviousField != wbData.EditorModel.CurField)
                {
                    //update previous field first and then change previous field to the current field
                    if (wbData.EditorModel.PreviousField.IsValueChanged)
                    {
                        UpdateTabs(wbData.EditorModel.PreviousField, wbData);
                        DoUpdateField(wbData.EditorModel.PreviousField);                        
                    }
                    wbData.EditorModel.PreviousField = wbData.EditorModel.CurField;
                }
            }
        }

        public void DoUpdateField(FieldBase field)
        {
            // Invoke runs synchronously on the dispatcher captured in ThisAddIn_Startup, where
            // ValueChanged is subscribed to this message.
            Dispatcher.Invoke(new Action(() => EventAggregator.ev.GetEvent<ValueChangedMessage>().Publish(field)));
        }

        public bool AnyVpDocumentsOpened()
        {
            if (_workbookData != null && _workbookData.Count > 0)
                return true;
            return false;
        }

        public void SetShowOrHide(bool showPanels)
        {
            // The panes are found under JobID-ReportTemplateID of the active workbook; an
            // unregistered workbook makes the indexer throw.
            var jobID = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "JobID");
            var reportTemplateID = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "ReportTemplateID");
            var leftpane = _workbookData[jobID + "-" + reportTemplateID].LeftTaskPane;
            var rightpane = _workbookData[jobID + "-" + reportTemplateID].RightTaskPane;
            
            
            leftpane.Visible = showPanels;
            rightpane.Visible = showPanels;

            if (showPanels)
                Globals.Ribbons.MainRibbon.btnShowHide.Image = ElbeZo_Office_Plugin_Library.Properties.Resources.Show;
            else
                Globals.Ribbons.MainRibbon.btnShowHide.Image = ElbeZo_Office_Plugin_Library.Properties.Resources.Hide;
        }
    }
}
