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
            var sheet = (Microsoft.Office.Interop.Excel.Worksheet) worksheet;
            var workbook = (Microsoft.Office.Interop.Excel.Workbook) sheet.Parent;

            // manage list of worksheets that were fired with the in the ms calc event
            if (!WorksheetsToProcess.ContainsKey(workbook))
                WorksheetsToProcess.Add(workbook, new System.Collections.Generic.List<Microsoft.Office.Interop.Excel.Worksheet>());
            if (!WorksheetsToProcess[workbook].Contains(sheet))
                WorksheetsToProcess[workbook].Add(sheet);

            #region wait to process after sheet calcs complete

            sheetFired++;
            var _sheetFired = sheetFired;
            // wait 200ms
            await System.Threading.Tasks.Task.Delay(200);
            // if calculation events still firing, just exit
            if (_sheetFired != sheetFired)
                return;

            #endregion

            // avoid repeat occurance before worksheets processed
            if (ControlsUpdatingCount > 1)
                return;

            var sw = new ElbeZo_Office_Plugin_Library.Common.DebugTimer("CurrentExcelDoc_SheetCalculate()");
            // Process the right backs on each worksheet in the current workbook
            var cellsToUpdate = 0;
            sw.Report($"Processing workbooks: {WorksheetsToProcess.Keys.Count}");
            foreach (var workbook1 in WorksheetsToProcess.Keys)
            {
                string jobId = TalvaVex.Common.DocumentHelper.ReadDocumentProperty(workbook1, "JobID");
                // get the workbookData for the process data
                TalvaVex.Common.WorkbookData workbookData;
                string templateId;
                try
                {
                    // templateId
                    // reportTemplate element -> workbookData
                    templateId = TalvaVex.Common.DocumentHelper.ReadDocumentProperty(workbook1, "ReportTemplateID");
                    if (templateId == null || jobId == null) // not a workbook with Cell Trace elements
                        continue;
                    workbookData = _workbookData[jobId + "-" + templateId];
                    if (workbookData.SkipEvents) // WorkbookData to process has been added to the queue
                        continue;
                }
                catch
                { continue; }

                sw.Report($"With worksheets to process: {WorksheetsToProcess[workbook1].Count}");
                for (var i = 0; i < WorksheetsToProcess[workbook1].Count; i++)
                {
                    var worksheet1 = WorksheetsToProcess[workbook1][i];
                    sw.Report("Processing worksheet: " + worksheet1.Name);
                    try
                    {
                        var xxx = workbook1.Worksheets[worksheet1.Name]; // this seems to throw an exception if the worksheet is removed
                    }
                    catch { continue; }
                    var codeName = GetSheetCodeName(worksheet1);
                    if (workbookData.vpRightBacks.ContainsKey(codeName))
                    {
                        var cells = workbookData.vpRightBacks[codeName].Keys.ToArray(); // set of right backs for this worksheet
                        sw.Report($"Worksheet formulas: {cells.Length}");
                        for (var j = 0; j < cells.Length; j++)
                        {
                            var cell = workbookData.vpRightBacks[codeName][cells[j]]; // get the cell containing the right back
                            try
                            {
                                // right back has a new value
                                if (cell.CellRef.HasFormula && Application.WorksheetFunction.IsError(cell.CellRef)) continue;
                                var newVal = CheckCellNUpdate(workbookData, cell.CellRef, cell.Value, jobId, workbook1, true, cell.Name);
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
                        WorksheetsToProcess[workbook1].Remove(worksheet1);
                        i--;
                        sw.Report($"{cellsToUpdate} changes");
                    }
                }
                if (cellsToUpdate > 0)
                    BulkUpdate(jobId, templateId);
            }
            ControlsUpdatingCount = 0;
            sw.Stop();
        }

        #endregion
        #region Methods

        /// <summary>
        /// loads the current workbooks data
        /// </summary>
        /// <param name="workbook"></param>
        /// <param name="getJobs"></param>
        public async void LoadCurrentWorkBookData(Microsoft.Office.Interop.Excel.Workbook workbook, bool getJobs = false)
        {
            int jobID = Convert.ToInt32(TalvaVex.Common.DocumentHelper.ReadDocumentProperty(workbook, "JobID"));
            int reportTemplateID = Convert.ToInt32(TalvaVex.Common.DocumentHelper.ReadDocumentProperty(workbook, "ReportTemplateID"));

            try
            {
                LoadExcelForm();
                new ElbeZo_Office_Plugin_Library.UI.VPProgressBarModel(10,"Loading Workbook: ", $@"ElbeZo Publish - {DateTime.Now.Date:dd/MM/yy}");

                if (string.IsNullOrEmpty(jobID.ToString()) || string.IsNullOrEmpty(reportTemplateID.ToString()))
                {
                    // workbook Id can be wrong and cause error- to resolve this lets check just to see if a photo is displayed and then remove it
                    await System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        ElbeZo_Office_Plugin_Library.UI.PhotoAndDocumentLoader.LoadPhotos(jobID.ToString());
                        ElbeZo_Office_Plugin_Library.UI.PhotoAndDocumentLoader.LoadDocuments(jobID.ToString());
                    });
                    ElbeZo_Office_Plugin_Library.Common.VpProgressBar.CloseProgressBar();
                    return;
                }

                try
                {
                    TalvaVex.Common.WorkbookData workbookData;
                    if (_workbookData.Values.Any(a => a.JobId == jobID.ToString() && a.TemplateId == reportTemplateID.ToString()))
                    {
                        // update the active workbook
                        workbookData = _workbookData.First(a => (a.Value.JobId == jobID.ToString() && a.Value.TemplateId == reportTemplateID.ToString())).Value;
                        workbookData.Document = workbook;
                    }
                    else
                        workbookData = new TalvaVex.Common.WorkbookData(workbook, jobID.ToString(), reportTemplateID.ToString());
                    await workbookData.AttachToWorkbookHub();
                    workbookData.SyncUnitDataFromServer();
                    workbookData.SyncCellDataFromServer();
                    workbookData.SyncMetaData();
                    workbookData.UpdateNumberOfControls();
                    workbookData.processWorkbookProperties();
                    if (!_workbookData.ContainsKey(jobID + "-" + reportTemplateID))
                        _workbookData.Add(jobID + @"-" + reportTemplateID, workbookData);
                    ribbonControl.CostingToggle.Checked = workbookData.CostingModeMainConsultant;
                    ribbonControl.MainConsultantToggle.Checked = workbookData.CostingModeMainConsultant;
                }
                catch (Exception ex)
                {
                    if (jobID.ToString() != "" && reportTemplateID.ToString() != "")
                    {
                        new ElbeZo_Office_Plugin_Library.Common.Errors.ErrorModel(ex, "Trying to open at LoadCurrentWorkbook in ThisAddIn.cs\nJobID: " + jobID + " templateID: " + reportTemplateID);
                    }
                }
                ribbonControl.RefreshData.Enabled = true;

                if (getJobs)
                {
                    try
                    {
                        ribbonControl.Jobs.Enabled = true;
                        var jobIds = _workbookData.Values.Where(workbookData => !string.IsNullOrWhiteSpace(workbookData.JobId)).Select(workbookData => workbookData.JobId);
                        ribbonControl.Jobs.SetItems(GetJobs(jobIds));
                        var jobId = _workbookData.Values.FirstOrDefault(data => data.JobId == CurrentWorkbookData.JobId)?.JobId ?? jobIds.FirstOrDefault();
                        if (jobId != null)
                            ribbonControl.Jobs.SetJob(jobId);
                    }
                    catch { }
                }

                new System.Threading.Tasks.Task(() => ReportTemplates.GetReportTemplates(CurrentWorkbookData.JobId)).Start();

            }
            finally
            {
                ElbeZo_Office_Plugin_Library.Common.VpProgressBar.CloseProgressBar();
            }
        }

        /// <summary>
        /// Adds the vehicle info, photo, attachment and validation panels to the feature panel
        /// </summary>
        private static void WireUpFeaturePanel()
        {
            #region'Vehicle Info'  => photos

            // wire up element host at the bottom of Excel
            var vehicleInfo = new ElbeZo_Office_Plugin_Library.UI.VehicleInfoModel();
            var vehicleElementHost = new System.Windows.Forms.Integration.ElementHost
            {
                Margin = new System.Windows.Forms.Padding(0, 0, 0, 0),
                Child = vehicleInfo
            };
            if (AlreadyWiredUp)
            {
                FeaturePanel.Controls.Clear();
            }
            FeaturePanel.Controls.Add(vehicleElementHost);
            #endregion
          
            #region'Vehicle Info' => Photos
            var photoList = new ElbeZo_Office_Plugin_Library.UI.PhotoListModel();
            var photoListElementHost = new System.Windows.Forms.Integration.ElementHost
            {
                Margin = new System.Windows.Forms.Padding(0, 0, 0, 0),
                Child = photoList
            };

            FeaturePanel.Controls.Add(photoListElementHost);

            var attatchmentsList = new AttatchmentsListModel();
            var attatchmentsListElementHost = new System.Windows.Forms.Integration.ElementHost()
            {
                Margin = new System.Windows.Forms.Padding(0, 0, 0, 0),
                Child = attatchmentsList
            };

            FeaturePanel.Controls.Add(attatchmentsListElementHost);

            #endregion
            #region'Vehicle-Info' => Validation
            // wire up taskpanel
            var validationDrawer = new ElbeZo_Office_Plugin_Library.UI.ValidationDrawer();
            var validationDrawerElementHost = new System.Windows.Forms.Integration.ElementHost
            {
                Margin = new System.Windows.Forms.Padding(0, 0, 0, 0),
                Child = validationDrawer
            };

            FeaturePanel.Controls.Add(validationDrawerElementHost);
            #endregion

            AlreadyWiredUp = true;
        }
        #endregion
    }
}
