using System;
using System.Linq;
using Microsoft.Office.Tools;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI;

namespace TalvaVex
{
    /// <summary>
    /// The main add in class
    /// </summary>
    public sealed partial class ThisAddIn : AddInBase, IOfficePlugin
    {
        #region Events

        /// <summary>
        /// Processes the right backs of the recalculated worksheets in each workbook
        /// </summary>
        /// <param name="worksheet"></param>
        public async void CurrentExcelDoc_SheetCalculate(object worksheet)
        {
            // Worksheet.Parent is the owning workbook. Sheets are queued per workbook so sheets
            // from several open workbooks are handled in one pass.
            var sheet = (Microsoft.Office.Interop.Excel.Worksheet) worksheet;
            var workbook = (Microsoft.Office.Interop.Excel.Workbook) sheet.Parent;

            // manage list of worksheets that were fired with the in the ms calc event
            if (!WorksheetsToProcess.ContainsKey(workbook))
                WorksheetsToProcess.Add(workbook, new System.Collections.Generic.List<Microsoft.Office.Interop.Excel.Worksheet>());
            // Excel raises this once per recalculated sheet, and a sheet already waiting is not
            // queued twice.
            if (!WorksheetsToProcess[workbook].Contains(sheet))
                WorksheetsToProcess[workbook].Add(sheet);

            #region wait to process after sheet calcs complete

            sheetFired++;
            // Debounce: each event bumps the counter and keeps its own copy. After the 200 ms
            // wait, only the call whose copy still matches proceeds. For three events in quick
            // succession (1, 2, 3), only the third does the work, covering every queued sheet.
            var calculationNumber = sheetFired;
            // wait 200ms
            await System.Threading.Tasks.Task.Delay(200);
            // if calculation events still firing, just exit
            if (calculationNumber != sheetFired)
                return;

            #endregion

            // avoid repeat occurance before worksheets processed
            if (ControlsUpdatingCount > 1)
                return;

            var sw = new ElbeZo_Office_Plugin_Library.Common.DebugTimer("CurrentExcelDoc_SheetCalculate()");
            // Process the right backs on each worksheet in the current workbook
            var cellsToUpdate = 0;
            sw.Report($"Processing workbooks: {WorksheetsToProcess.Keys.Count}");
            foreach (var workbookToProcess in WorksheetsToProcess.Keys)
            {
                // Reset per workbook so BulkUpdate runs only for a workbook that actually had
                // changed cells.
                cellsToUpdate = 0;
                string jobId = TalvaVex.Common.DocumentHelper.ReadDocumentProperty(workbookToProcess, "JobID");
                // get the workbookData for the process data
                TalvaVex.Common.WorkbookData workbookData;
                string templateId;
                try
                {
                    // templateId
                    // reportTemplate element -> workbookData
                    templateId = TalvaVex.Common.DocumentHelper.ReadDocumentProperty(workbookToProcess, "ReportTemplateID");
                    // Both document properties must be present. The indexer below throws for an
                    // unknown pair, and the catch then skips that workbook.
                    if (templateId == null || jobId == null) // not a workbook with Cell Trace elements
                        continue;
                    workbookData = _workbookData[jobId + "-" + templateId];
                    if (workbookData.SkipEvents) // WorkbookData to process has been added to the queue
                        continue;
                }
                catch
                { continue; }

                sw.Report($"With worksheets to process: {WorksheetsToProcess[workbookToProcess].Count}");
                for (var i = 0; i < WorksheetsToProcess[workbookToProcess].Count; i++)
                {
                    var worksheetToProcess = WorksheetsToProcess[workbookToProcess][i];
                    sw.Report("Processing worksheet: " + worksheetToProcess.Name);
                    try
                    {
                        // Looking the sheet up by name throws if it was deleted after being
                        // queued. Such a sheet is skipped and stays in the queue.
                        _ = workbookToProcess.Worksheets[worksheetToProcess.Name]; // this seems to throw an exception if the worksheet is removed
                    }
                    catch { continue; }
                    var codeName = GetSheetCodeName(worksheetToProcess);
                    // Right backs are keyed by sheet code name, which survives a tab rename.
                    if (workbookData.vpRightBacks.ContainsKey(codeName))
                    {
                        // Keys are copied because the loop stores entries back into this
                        // dictionary, and changing it while enumerating its keys would throw.
                        var cells = workbookData.vpRightBacks[codeName].Keys.ToArray(); // set of right backs for this worksheet
                        sw.Report($"Worksheet formulas: {cells.Length}");
                        for (var j = 0; j < cells.Length; j++)
                        {
                            var cell = workbookData.vpRightBacks[codeName][cells[j]]; // get the cell containing the right back
                            try
                            {
                                // right back has a new value
                                if (cell.CellRef.HasFormula && Application.WorksheetFunction.IsError(cell.CellRef)) continue;
                                // Formula cells showing an error value are skipped above. A null
                                // result leaves the stored value and the change count untouched.
                                var newVal = CheckCellNUpdate(workbookData, cell.CellRef, cell.Value, jobId, workbookToProcess, true, cell.Name);
                                if (newVal != null)
                                {
                                    cell.Value = newVal; // copy from new WorkbookData aquired from the DB to the current WorkbookData
                                    workbookData.vpRightBacks[codeName][cells[j]] = cell;
                                    cellsToUpdate++;
                                }
                            }
                            catch { }
                        }
                        // remove processed Worksheet
                        WorksheetsToProcess[workbookToProcess].Remove(worksheetToProcess);
                        // Removing shifted the next sheet into index i, and stepping back keeps it
                        // from being skipped. Sheets without right backs are not removed.
                        i--;
                        sw.Report($"{cellsToUpdate} changes");
                    }
                }
                if (cellsToUpdate > 0)
                    BulkUpdate(jobId, templateId);
            }
            // Reset after the full pass so the guard above no longer blocks the next calculation.
            ControlsUpdatingCount = 0;
            sw.Stop();
        }

        #endregion
    }
}
