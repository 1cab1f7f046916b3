/*
 * Handles Excel application events for workbooks tracked in _workbookData, each keyed by its
 * "JobID" and "ReportTemplateID" document properties joined with a hyphen. A sheet change first
 * passes through filters for a null range, the offline state and the skip flags. It then compares
 * each changed cell whose name starts with "AF." against its cached value in NamedRangeValues,
 * sends changes through CheckCellNUpdate, and records formula cells in vpRightBacks. After that,
 * ProcessNamedRanges reconciles every cached named range with the sheet and drops names that no
 * longer resolve. Right-click builds a context menu for cells inside VPSoRanges, selection changes
 * are debounced before SelectFieldForRange runs, and shutdown releases the ribbon mutex,
 * unsubscribes handlers and closes the SignalR connection.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Office.Interop.Excel;
using stdole;
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.Model;
using Application = Microsoft.Office.Interop.Excel.Application;
using Extensions = ElbeZo_Office_Plugin_Library.Common.Extensions;

#endregion

namespace TalvaVex
{
    public sealed partial class ThisAddIn : IOfficePlugin
    {
        /// <summary>
        /// Rebuilds the cell context menu on every right click. ResetCellMenu runs first, so a menu
        /// set up by an earlier click never carries over, even when the method returns early
        /// because the workbook is untracked or the sheet's code name has no VPSoRanges entry.
        /// </summary>
        private void Application_SheetBeforeRightClick(object Sh, Range Target, ref bool Cancel)
        {
            ResetCellMenu();
            var oSheet = (Worksheet)Sh;
            var oBook = Application.ActiveWorkbook;
            var jobID = oBook.ReadDocumentProperty("JobID");
            var reportTemplateID = oBook.ReadDocumentProperty("ReportTemplateID");
            // All per-workbook data uses the key JobID + "-" + ReportTemplateID; for example,
            // JobID "12" and template "7" give "12-7". The other handlers build the same key.
            if (!_workbookData.ContainsKey(jobID + "-" + reportTemplateID))
            {
                return;
            }
            var data = _workbookData[jobID + "-" + reportTemplateID];

            var sheetName = GetSheetCodeName(oSheet);
            if (!data.VPSoRanges.ContainsKey(sheetName))
            {
                return;
            }

            // Runs only once the sheet is known to have VPSoRanges, so other sheets keep the menu
            // exactly as ResetCellMenu left it.
            RemoveInsertDelete();

            // Only single-row selections are tested, and only their top-left cell is matched
            // against each range.
            if (Target.Rows.Count == 1)
            {
                Range firstCell = Target.Cells[1, 1];
                foreach (var k in data.VPSoRanges[sheetName])
                {
                    // An exception from one range is swallowed and the loop moves on to the next
                    // range. The first range that intersects sets up the menu and ends the loop.
                    try
                    {
                        // Application.Intersect returns null when the ranges do not overlap, so a
                        // non-null result means the clicked cell lies inside k.Key.
                        if (Application.Intersect(k.Key, firstCell) == null)
                        {
                            continue;
                        }

                        SetUpVPOCtxMenu(k.Value.TblName, k.Value, data);
                        break;

                    }
                    catch
                    {
                    }
                }
            }
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            // The mutex release sits outside the try, so the catch below covers only the steps
            // after it.
            GetMainRibbonShared().conCheck.ReleaseMutex();

            try
            {
                // InvokeShutdown stops the dispatcher that belongs to the calling thread.
                Dispatcher.CurrentDispatcher.InvokeShutdown();
                EventAggregator.ev.GetEvent<ValueChangedMessage>().Unsubscribe(ValueChanged);
                EventAggregator.ev.GetEvent<ImageDraggedMessage>().Unsubscribe(ImageDragged);
                EventAggregator.ev.GetEvent<EmptyFieldSelectedMessage>().Unsubscribe(EmptyNodeSelected);
                EventAggregator.ev.GetEvent<NonEmptyFieldSelectedMessage>().Unsubscribe(NonEmptyNodeSelected);
                EventAggregator.ev.GetEvent<JobMessage<int>>().Unsubscribe(ResizeRightPanel);
                EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Unsubscribe(SignalRClientReconnect);
                EventAggregator.ev.GetEvent<RibbonShowHideMessage>().Unsubscribe(SetShowOrHide);
                // ImageDragged handles both the single-image and the multiple-image message types,
                // so it is unsubscribed from each.
                EventAggregator.ev.GetEvent<MultipleImageDraggedMessage>().Unsubscribe(ImageDragged);
                EventAggregator.ev.GetEvent<FileUploadErrorMessage>().Unsubscribe(FileUploadError);
                if (_client != null)
                {
                    _client.ForceCloseConnection();
                }
                // Two collect-and-finalize passes are run because objects released by finalizers
                // in the first pass can only be reclaimed in the second.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                ex.PublishEx(true);
            }
        }

        private void Application_WorkbookOpen(Workbook workbook)
        {
            DocumentOpen(workbook, false);
        }

        /// <summary>
        /// Marks the template as Saved before Close so that Excel does not prompt to save it. The
        /// finally block disposes the tree panel view model and removes the entry even if Close
        /// throws. A null dictionary or an unknown key does nothing.
        /// </summary>
        public void RemoveObject(string key)
        {
            if (_workbookData != null && _workbookData.ContainsKey(key))
            {
                try
                {
                    _workbookData[key].Template.Saved = true;
                    _workbookData[key].Template.Close();
                }
                finally
                {
                    _workbookData[key].TreePanelViewModel?.Dispose();
                    _workbookData.Remove(key);
                }
            }
        }

        /// <summary>
        /// true reconnects the SignalR client; false stops it through BusStop.
        /// </summary>
        private void SignalRClientReconnect(bool reconnect)
        {
            if (reconnect)
            {
                ClientReconnect();
            }

            else
            {
                BusStop();
            }
        }

        private void ResizeRightPanel(int width)
        {
            string jobID = Application.ActiveWorkbook.ReadDocumentProperty("JobID");
            string reportTemplateID = Application.ActiveWorkbook.ReadDocumentProperty("ReportTemplateID");
            // Indexes _workbookData directly, so the active workbook must have a tracked entry
            // under its key.
            _workbookData[jobID + "-" + reportTemplateID].RightTaskPane.Width = width;
        }

        private void FileUploadError(bool obj)
        {
            var editPanelVM = GetActualDocumentDataEditPanelVM();
            editPanelVM?.ShowMessageUploadServerError();
        }

        /// <summary>
        /// Entry point for Excel's change event. It reads the key properties, then returns for a
        /// null range, when the ribbon's shared state is not Online, or when SkipControlEvents is
        /// set. Otherwise it hands the keys to the overload below.
        /// </summary>
        public void CurrentExcelDoc_SheetChange(object Sh, Range TargetRange)
        {
            var oBook = Application.ActiveWorkbook;
            var jobID = oBook.ReadDocumentProperty("JobID");
            var reportTemplateID = oBook.ReadDocumentProperty("ReportTemplateID");

            if (TargetRange == null)
            {
                return;
            }
            if (!Globals.Ribbons.MainRibbon.shared.Online)
            {
                return;
            }

            if (SkipControlEvents)
            {
                return;
            }

            CurrentExcelDoc_SheetChange(Sh, TargetRange, jobID, reportTemplateID);
        }

        /// <summary>
        /// The overload can also be called with explicit keys. It returns for an untracked key or
        /// when wbData.SkipEvents is set. The cell-by-cell pass is conditional, while the
        /// named-range reconciliation and AddRightbackToFormulaCell run on every call that reaches
        /// the end.
        /// </summary>
        public void CurrentExcelDoc_SheetChange(object Sh, Range TargetRange, string jobID, string reportTemplateID)
        {
            // The alpha-features setting gates HandleChangedChunksAndCharts. It is read once, so
            // every check during this change sees the same value.
            var configParamChunksUpdate = Settings.IsEnableAlphaFeatures;
            if (!_workbookData.ContainsKey(jobID + "-" + reportTemplateID))
            {
                return;
            }
            var wbData = _workbookData[jobID + "-" + reportTemplateID];
            if (wbData.SkipEvents)
            {
                return;
            }
            var aSheet = (Worksheet)Sh;
            var workbook = Application.ActiveWorkbook;

            // The local function captures TargetRange, wbData, jobID and workbook. Any exception
            // inside it ends the pass silently.
            void ProcessChangedCells()
            {
                try
                {
                    if (TargetRange.Cells.Count == 1)
                    {
                        VPLogger.Debug("Single cell value's changed");
                        dynamic cellRange = TargetRange;
                        // Reading Name.Name through dynamic throws when the cell has no defined
                        // name. On this single-cell path that exception reaches the outer catch
                        // and ends the pass, whereas the multi-cell path below catches it per cell
                        // and continues.
                        string cellName = Convert.ToString(cellRange.Name.Name);

                        // names2Tags maps an Excel name to its tag. Names with no mapping are used
                        // unchanged.
                        if (wbData.names2Tags.TryGetValue(cellName, out var value))
                        {
                            cellName = value;
                        }
                        // Only names that start with "AF." and already have a cached value are
                        // handled. The cached value is passed to CheckCellNUpdate as the previous
                        // value.
                        if (cellName.StartsWith("AF.") && wbData.NamedRangeValues.ContainsKey(cellName))
                        {
                            // Cells whose note text begins with "VPRightBack." are left untouched
                            // by this pass.
                            if (TargetRange.Comment != null && TargetRange.Comment.Text().StartsWith("VPRightBack."))
                            {
                                return;
                            }
                            var changedValue = wbData.NamedRangeValues[cellName];
                            var firstCell = TargetRange.Cells.Cells;
                            // A formula cell is sent only when its result is not an Excel error.
                            // It is then recorded in vpRightBacks under its sheet's code name,
                            // with "" as its value when nothing was sent or CheckCellNUpdate
                            // returned null. An existing entry for the same name is kept, not
                            // replaced.
                            if (firstCell.HasFormula)
                            {
                                string updatedValue = null;
                                if (!Application.WorksheetFunction.IsError(firstCell))
                                {
                                    updatedValue = CheckCellNUpdate(wbData, TargetRange, changedValue, jobID, workbook, false, cellName, true, true);
                                    // A null result leaves the cached value unchanged.
                                    if (updatedValue != null)
                                    {
                                        wbData.NamedRangeValues[cellName] = updatedValue;
                                    }
                                }

                                var sheetName = GetSheetCodeName(firstCell.Worksheet);

                                if (!wbData.vpRightBacks.ContainsKey(sheetName))
                                {
                                    wbData.vpRightBacks[sheetName] = new Dictionary<string, VPCell>();
                                }

                                var vpc = new VPCell { CellRef = firstCell, Value = updatedValue ?? "", Name = cellName };

                                if (!wbData.vpRightBacks[sheetName].Keys.Contains(cellName))
                                {
                                    wbData.vpRightBacks[sheetName].Add(cellName, vpc);
                                }
                            }
                            else
                            {
                                var updatedValue = CheckCellNUpdate(wbData, TargetRange, changedValue, jobID, workbook, false, cellName, true, true);
                                if (updatedValue != null)
                                {
                                    wbData.NamedRangeValues[cellName] = updatedValue;
                                }
                            }

                            // The non-short-circuit & evaluates both operands, but both must still
                            // be true.
                            if (_client.IsConnected & configParamChunksUpdate)
                            {
                                HandleChangedChunksAndCharts(wbData);
                            }

                            // Leaves only the local function. The caller still runs
                            // ProcessNamedRanges, which calls BulkUpdate, and may call
                            // HandleChangedChunksAndCharts a second time.
                            return;
                        }
                    }
                    else
                    {
                        VPLogger.Debug($"{TargetRange.Cells.Count} cell values changed");
                        // Walks the range row by row and then cell by cell. Cells whose name
                        // cannot be read or mapped are skipped.
                        foreach (Range row in TargetRange.Rows)
                        {
                            foreach (Range cell in row.Cells)
                            {
                                string cellName;
                                try
                                {
                                    dynamic cellRange = cell;
                                    cellName = Convert.ToString(cellRange.Name.Name);

                                    if (wbData.names2Tags.TryGetValue(cellName, out var value))
                                    {
                                        cellName = value;
                                    }
                                }
                                catch
                                {
                                    continue;
                                }

                                if (cellName.StartsWith("AF.") && wbData.NamedRangeValues.ContainsKey(cellName))
                                {
                                    if (cell.Comment != null && cell.Comment.Text().StartsWith("VPRightBack."))
                                    {
                                        continue;
                                    }

                                    var changedValue = wbData.NamedRangeValues[cellName];

                                    // The name must have at least five dot-separated parts, or the
                                    // indexing throws and the outer catch ends the pass. For
                                    // example, "AF.a.b.c.d" looks up the field "bd".
                                    var parts = cellName.Split('.');
                                    var field = FieldFactory.GetField(parts[2] + parts[4], jobID);

                                    if (cell.HasFormula)
                                    {
                                        string updatedValue = null;

                                        if (!Application.WorksheetFunction.IsError(cell))
                                        {
                                            // Unlike the single-cell path, this call passes false
                                            // as CheckCellNUpdate's eighth argument.
                                            updatedValue = CheckCellNUpdate(wbData, cell, changedValue, jobID, workbook, false, cellName, false, true);
                                            if (updatedValue != null)
                                            {
                                                wbData.NamedRangeValues[cellName] = updatedValue;
                                            }
                                        }

                                        var sheetName = GetSheetCodeName(cell.Worksheet);

                                        if (!wbData.vpRightBacks.ContainsKey(sheetName))
                                        {
                                            wbData.vpRightBacks[sheetName] = new Dictionary<string, VPCell>();
                                        }

                                        var vpc = new VPCell { CellRef = cell, Value = updatedValue ?? "", Name = cellName };
                                        if (!wbData.vpRightBacks[sheetName].Keys.Contains(cellName))
                                        {
                                            wbData.vpRightBacks[sheetName].Add(cellName, vpc);
                                        }
                                    }
                                    else
                                    {
                                        var updatedValue = CheckCellNUpdate(wbData, cell, changedValue, jobID, workbook, false, cellName, false, true);
                                        if (updatedValue != null)
                                        {
                                            wbData.NamedRangeValues[cellName] = updatedValue;
                                        }
                                    }
                                }
                            }
                        }

                        // BulkUpdate is called once after the whole loop rather than once per
                        // cell.
                        BulkUpdate(jobID, reportTemplateID);

                        if (_client.IsConnected & configParamChunksUpdate)
                        {
                            HandleChangedChunksAndCharts(wbData);
                        }
                    }
                }
                catch
                {
                }
            }

            // The cell pass runs only when WorksheetTracker reports no dimension change and the
            // target is neither whole rows nor whole columns. For example, selecting an entire
            // column makes Rows.Count equal the sheet's row count, so that change is skipped here.
            if (wbData.WorksheetTracker.Update(aSheet) == WorksheetDimensionChange.None)
            {
                if (TargetRange.Rows.Count != aSheet.Rows.Count && TargetRange.Columns.Count != aSheet.Columns.Count)
                {
                    var timer = new DebugTimer("Processing cell changes");
                    ProcessChangedCells();
                    timer.Stop();
                }
            }

            // Runs even when the cell pass was skipped, so edits to the sheet's structure are
            // still reconciled through the named ranges.
            ProcessNamedRanges(jobID, reportTemplateID, workbook, wbData);
            AddRightbackToFormulaCell(TargetRange);
            if (_client.IsConnected & configParamChunksUpdate)
            {
                HandleChangedChunksAndCharts(wbData);
            }
        }

        /// <summary>
        /// Reconciles every cached named range whose field resolves. The Name object comes from the
        /// per-workbook cache _namedRanges, which is filled from workbook.Names on first use; a
        /// COMException there means the name does not exist. Keys are copied with ToArray because
        /// NamedRangeValues is written inside the loop.
        /// </summary>
        private void ProcessNamedRanges(string jobID, string reportTemplateID, Workbook workbook, WorkbookData wbData)
        {
            var removedNames = new List<string>();
            var namedRangeNames = wbData.NamedRangeValues.Keys.ToArray();
            try
            {
                var cardMode = Essential.GetCardNumberFormatMode(jobID);

                Dictionary<string, Name> nameRanges = null;
                if (_namedRanges.ContainsKey(workbook))
                {
                    nameRanges = _namedRanges[workbook];
                }
                else
                {
                    nameRanges = new Dictionary<string, Name>();
                    _namedRanges.Add(workbook, nameRanges);
                }
                var workbookNames = workbook.Names;
                foreach (var key in namedRangeNames)
                {
                    var parts = key.Split('.');
                    var field = FieldFactory.GetField(parts[2] + parts[4], jobID);
                    // A key whose field does not resolve is skipped entirely and is never treated
                    // as removed.
                    if (field == null)
                    {
                        continue;
                    }

                    var nameRemoved = true;
                    Name name = null;
                    if (nameRanges.ContainsKey(key))
                    {
                        name = nameRanges[key];
                    }
                    else
                    {
                        try
                        {
                            name = workbookNames.Item(key);
                            nameRanges.Add(key, name);
                        }
                        catch (COMException)
                        {
                        }
                    }

                    if (name != null)
                    {
                        try
                        {
                            // If RefersToRange throws, nameRemoved stays true and the key is
                            // handled as removed after the catch publishes the error. An exception
                            // after this line leaves the key in place.
                            var range = name.RefersToRange;
                            nameRemoved = false;
                            var changedValue = wbData.NamedRangeValues[key];
                            var docText = PrepareDocTextForConflictCheck(range, field);
                            // A conflict is acted on only for keys listed in SelectedRanges. The
                            // document text is compared with the cached value using the job's card
                            // number format mode.
                            if (wbData.SelectedRanges.Keys.Contains(key) && ConflictFinder.IsConflict(docText, changedValue, field, cardMode))
                            {
                                // Formula fields are not written back through SetCellValue, but
                                // their cache and field value are still updated.
                                if (!field.hasFormula)
                                {
                                    SetCellValue(jobID, field.Table, field.KeyId, field.FieldName, docText, false);
                                }

                                wbData.NamedRangeValues[key] = docText;
                                field.Value = docText;
                                // For date types, UpdateField receives the raw Value2 (Excel's
                                // serial number), while the cache and field.Value keep the
                                // displayed text.
                                if (field.DataType == "Date" || field.DataType == "DateTime" || field.DataType == "ExactDateTime")
                                {
                                    docText = Convert.ToString(range.Value2 ?? "");
                                }

                                // Both tasks are waited on synchronously. UpdateField therefore
                                // finishes before UpdateInWordsField starts, and both finish
                                // before the next key is processed.
                                UpdateField(jobID, key, parts, docText, true, false, true).Wait();
                                
                                UpdateInWordsField(parts[5], workbook, docText, false, true).Wait();
                                var inWordsField = field.AssociatedInWordsField;
                                if (inWordsField != null)
                                {
                                    // The words are built from field.Value, the display text, with
                                    // jobID parsed as an int. A non-numeric jobID throws a
                                    // FormatException, which is then published.
                                    inWordsField.Value = field.Value.ToWords(Convert.ToInt32(jobID));
                                    SetCellValue(inWordsField.JobID, inWordsField.Table, inWordsField.KeyId, inWordsField.FieldName, inWordsField.Value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.PublishEx();
                        }
                    }

                    // A removed name has its control (parts[1]) taken off the field, and the tree
                    // and editor selections are cleared.
                    if (nameRemoved)
                    {
                        field.RemoveControl(parts[1]);
                        wbData.TreePanelModel.CurControlId = "-1";
                        wbData.EditorModel.CurField = null;
                        removedNames.Add(key);
                    }
                }
                // BulkUpdate runs before the removed names are dropped from the cache.
                BulkUpdate(jobID, reportTemplateID);

                foreach (var removedName in removedNames)
                {
                    wbData.NamedRangeValues.Remove(removedName);
                }
            }
            catch (Exception ex)
            {
                ex.PublishEx(true);
            }
        }

        /// <summary>
        /// Debounces selection changes. Each call increments selectionChange, waits 200 ms, and
        /// continues only if no later call has incremented the counter in the meantime. For
        /// example, three selections within 200 ms set the counter to 1, 2 and 3, and only the call
        /// holding 3 proceeds.
        /// </summary>
        private async void CurrentExcelDoc_SheetSelectionChange(object sh, Range targetRange)
        {
            if (TalvaVex.Common.DocumentHelper.GetSkipAllElbeZoEvents(Application.ActiveWorkbook))
            {
                return;
            }
            var oSheet = (Worksheet)sh;
            var oBook = Application.ActiveWorkbook;
            var jobID = oBook.ReadDocumentProperty("JobID");
            var reportTemplateID = oBook.ReadDocumentProperty("ReportTemplateID");

            // A workbook missing either property returns before the counter is incremented, so
            // selecting in it does not cancel a pending selection from a tracked workbook.
            if (jobID == null || reportTemplateID == null)
            {
                return;
            }

            selectionChange++;
            var selectionStatus = selectionChange;

            await Task.Delay(200);

            if (selectionStatus != selectionChange)
            {
                return;
            }
            var timer = new DebugTimer("Cell selection chage");
            
            var context = new SelectionChangeContext(this, targetRange) { jobID = jobID, reportTemplateID = reportTemplateID };
            // The context is passed by ref, so SelectFieldForRange can replace or modify it.
            SelectFieldForRange(ref context);
            timer.Stop();
        }
    }
}
