/*
 * Prepares an Excel workbook that was opened for a job. It reads the job, report template and
 * scenario ids from the workbook's custom document properties, and goes on only when the job and
 * template ids are nonzero and the credentials pass. It then joins the job's client group and
 * selects the matching valuer and job in the main ribbon. If IsValidValuerNJob accepts, it builds
 * the field tree, stores a WorkbookData in _workbookData and loads the render variables. Next it
 * scans the workbook's names, registers seven-part AF names as field ranges and checks their cell
 * text for conflicts. Photos and documents load on a background task that is awaited at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Common;
using System.Globalization;
using System.Data;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using ElbeZo_Office_Plugin_Library.Synchronization;
using ElbeZo_Office_Plugin_Library.UI;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;
using TalvaVex.Common;
using System.Windows.Forms;
using Prism.Events;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.CredentialWindow;
using TalvaVex.Models;

namespace TalvaVex
{
    public sealed partial class ThisAddIn
    {

        /// <summary>
        /// getJobs is only passed on to IsValidValuerNJob and LoadRenderFileVariables. The early
        /// returns inside the try skip the final block entirely, so workbook.Saved is left
        /// untouched on those paths.
        /// </summary>
        private async System.Threading.Tasks.Task InitAddInAsync(Workbook workbook, bool getJobs = false)
        {

            // Runs before any check, so capture fields are cleared even for workbooks that are
            // ignored afterwards.
            BackgroundUpdate.ClearCaptureFields();
            // Setting the status bar can throw, for example in protected view. The failure is
            // swallowed so that opening continues.
            try
            {
                this.Application.StatusBar = ""; 
            }
            catch 
            { }

            // Only the exact string "true" stops initialisation. Any other value, or no property
            // at all, continues.
            if (DocumentHelper.ReadDocumentProperty(workbook, "IgnoreVPToolbar") == "true")
                return;

            // Stays null unless the valid-job branch starts the loader, in which case the final
            // await is skipped.
            System.Threading.Tasks.Task t = null;
            // hasFieldTableLabels is nullable, and GetValueOrDefault treats null as false.
            // Language infos are loaded only when the local fieldlabels table exists.
            ThisAddIn.hasFieldTableLabels = SqlCeHelper.HasTable("fieldlabels");
            if (ThisAddIn.hasFieldTableLabels.GetValueOrDefault())
            {
                this.langInfos = Essential.GetLanguageInfos(CultureInfo.DefaultThreadCurrentUICulture);
            }
            bool isOpenFromFile = false;
            try
            {
                int reportTemplateID = 0;
                int jobID = 0;
                int scenarioId = 0;
                bool isToolBarRender = false;
                // Both ReportTemplateID and TemplateID feed reportTemplateID, so whichever comes
                // later in the collection wins. A non-numeric value makes int.Parse or bool.Parse
                // throw, which lands in the outer catch.
                foreach (dynamic customDocProperty in workbook.CustomDocumentProperties)
                {
                    if (customDocProperty.Name == "ReportTemplateID" || customDocProperty.Name == "TemplateID")
                        reportTemplateID = int.Parse(customDocProperty.Value);
                    else if (customDocProperty.Name == "JobID")
                        jobID = int.Parse(customDocProperty.Value);
                    else if (customDocProperty.Name == "ScenarioID")
                        scenarioId = int.Parse(customDocProperty.Value);
                    else if (customDocProperty.Name == "IsToolBarRender")
                        isToolBarRender = bool.Parse(customDocProperty.Value);
                }
                // ValidCredentials(true) is evaluated only when both ids are nonzero. If either id
                // is zero the else branch returns at once.
                if (jobID != 0 && reportTemplateID != 0 && CredentialModel.ValidCredentials(true))
                {
                    // These flags are reset before the protected-view check, so they are already
                    // "false" even if the method returns there. RunOpenDocument becomes "true"
                    // again just before the validity check.
                    DocumentHelper.SetProperties(workbook, "RunOpenDocument", "false");
                    DocumentHelper.SetProperties(workbook, "IsReOpenDoc", "false");
                    DocumentHelper.SetProperties(workbook, "IsDocSavedToUploadDocuments", "false");
                    if (this.Application.ActiveProtectedViewWindow != null)
                    {
                        System.Windows.Forms.MessageBox.Show("ElbeZo Office " + ElbeZo_Office_Plugin_Library.Properties.Resources.TextCannotBeUsedFromProtectedModeDownload);
                        return;
                    }
                    try
                    {
                        this.Application.StatusBar = ElbeZo_Office_Plugin_Library.Properties.Resources.TextReadingDocumentProperties;
                    }
                    catch
                    {
                        // Unlike the protected-view window check above, this path only shows the
                        // message and keeps going.
                        System.Windows.Forms.MessageBox.Show("ElbeZo Office " + ElbeZo_Office_Plugin_Library.Properties.Resources.TextCannotBeUsedFromProtectedModeOpened);
                    }

                    foreach (Worksheet sheet in workbook.Worksheets)
                    {
                        // Sheets without a code name get a "wID" custom property holding the sheet
                        // name. Any failure to add it is ignored.
                        if (sheet.CodeName.Length == 0)
                        {
                            try
                            {
                                sheet.CustomProperties.Add("wID", sheet.Name);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // The group name is the job id as a decimal string, e.g. "42".
                    this._client.JoinGroup(jobID.ToString());

                    // Shared ribbon data is loaded in full only when the active window caption
                    // contains that page name, and this happens before the valuer and job lookups.
                    if (workbook.Application.ActiveWindow.Caption.Contains("getSecureFile.asp"))
                        Globals.Ribbons.MainRibbon.shared.LoadAll();

                    Globals.Ribbons.MainRibbon.shared.InitialJobId = jobID;

                    Application.StatusBar = ElbeZo_Office_Plugin_Library.Properties.Resources.TextGettingValuerIDForJob;
                    string valuerID = DataSetHelper.GetValuerID(jobID);
                    Application.StatusBar = ElbeZo_Office_Plugin_Library.Properties.Resources.TextSettingMainRibbonControls;

                    // Linear search of the valuer combo by Tag. For example, a Tag of "17" on the
                    // third item selects index 2, and LoadJobs then runs before the job combo is
                    // searched below.
                    if (!string.IsNullOrEmpty(valuerID))
                    {
                        int index = 0;
                        foreach (RibbonDropDownItem rddiValuer in Globals.Ribbons.MainRibbon.cboValuers.Items)
                        {
                            if (rddiValuer.Tag.ToString() == valuerID)
                            {
                                Globals.Ribbons.MainRibbon.cboValuers.SelectedItemIndex = index;
                                Globals.Ribbons.MainRibbon.shared.LoadJobs(valuerID, 0);
                                break;
                            }
                            index++;
                        }
                    }

                    // If no job item's Tag matches, the job selection is left as it was.
                    int i = 0;
                    foreach (RibbonDropDownItem rddiJob in Globals.Ribbons.MainRibbon.cboJobs.Items)
                    {
                        if (rddiJob.Tag.ToString() == jobID.ToString())
                        {
                            Globals.Ribbons.MainRibbon.cboJobs.SelectedItemIndex = i;
                            break;
                        }
                        i++;
                    }
                    // Both remain null when IsValidValuerNJob rejects the job, and that skips the
                    // whole name scan further down.
                    TreeBuilder treeBuilder = null;
                    WorkbookData wbData = null;

                    DocumentHelper.SetProperties(workbook, "RunOpenDocument", "true");
                    if (IsValidValuerNJob(jobID, reportTemplateID, scenarioId, valuerID, isToolBarRender, getJobs))
                    {
                        // Rows are added to this table only on the offline path. It is always
                        // passed to LoadRenderFileVariables, even when empty.
                        System.Data.DataTable dtMergeField = new System.Data.DataTable("DocMergeFieldsDataTable");
                        dtMergeField.Columns.Add("Id", typeof(int));
                        dtMergeField.Columns.Add("FieldID", typeof(int));
                        dtMergeField.Columns.Add("RangeName", typeof(string));
                        dtMergeField.Columns.Add("RangeValue", typeof(string));
                        dtMergeField.Columns.Add("SheetName", typeof(string));
                        dtMergeField.Columns.Add("CellLocation", typeof(string));
                        dtMergeField.Columns.Add("ExactCell", typeof(string));

                        // ClearJob runs before the TreeBuilder and the GetField lookups below,
                        // which use the same job id string.
                        FieldFactory.ClearJob(jobID.ToString());
                        // Photos load and then documents load, in order, on a thread-pool task.
                        // The task is not awaited until the end, so the tree build and the name
                        // scan run alongside it.
                        t = System.Threading.Tasks.Task.Run(() =>
                         {
                             PhotoAndDocumentLoader.LoadPhotos(jobID.ToString());
                             PhotoAndDocumentLoader.LoadDocuments(jobID.ToString());
                         });
                        treeBuilder = new TreeBuilder(jobID.ToString());

                        int dataEntryTemplateID = LookupHelper.GetDataEntryTemplateID(jobID.ToString());
                        TreePanelViewModel treePanelViewModel = treeBuilder.BuildTree(dataEntryTemplateID);

                        // Looks for existing WorkbookData with the same job and template id
                        // strings. For job 42 and template 7, this is the entry stored under the
                        // key "42-7".
                        var matchingData = _workbookData.Values.Where(a => a.JobId == jobID.ToString() && a.TemplateId == reportTemplateID.ToString());

                        if (matchingData != null && matchingData.Count() > 0)
                            wbData = matchingData.First();
                        if (wbData == null)
                        {
                            // CollectChuncksNCharts runs only for newly created data, and only
                            // when alpha features are enabled.
                            wbData = new WorkbookData(workbook, jobID.ToString(), reportTemplateID.ToString());
                            if (ElbeZo_Office_Plugin_Library.Common.Settings.IsEnableAlphaFeatures)
                                wbData.CollectChuncksNCharts();
                        }
                        // The view model and tree model are replaced even on reused data. The
                        // model is linked to the view model only when BuildTree returned a
                        // non-null one.
                        wbData.TreePanelViewModel = treePanelViewModel;
                        wbData.TreePanelModel = new TreePanelModelExcel(jobID.ToString());
                        if (wbData.TreePanelViewModel != null)
                            wbData.TreePanelViewModel.TreePanelModel = wbData.TreePanelModel;
                        _workbookData[jobID + "-" + reportTemplateID] = wbData;
                        // Offline, the job's tables come from the local database, and named ranges
                        // are matched into dtMergeField through the ref argument.
                        if (!Globals.Ribbons.MainRibbon.shared.Online)
                        {
                            Application.StatusBar = ElbeZo_Office_Plugin_Library.Properties.Resources.TextProcessingNamedRangesWorkbook;
                            DataSet tablesDataSet = GetValuationsTablesFromLocalDb(jobID);
                            RenderDataSetLoaderMin.PopulateTableWithNamedRanges(workbook, tablesDataSet, ref dtMergeField);
                        }

                        isOpenFromFile = false;
                        DocumentHelper.SetProperties(workbook, "SkipAllElbeZoEvents", "false");
                        DocumentHelper.SetProperties(workbook, "SkipAllElbeZoEvents", isOpenFromFile.ToString());
                        // Receives the merge-field table whether it was filled or not, along with
                        // getJobs.
                        RenderDataSetLoaderMin.LoadRenderFileVariables(workbook, jobID, scenarioId, reportTemplateID, dtMergeField, getJobs);

                    }

                    // The conflict finder and card format mode are created for every
                    // valid-credential job, but they are used only inside the branch below.
                    ElbeZo_Office_Plugin_Library.Common.ConflictFinder conflictFinder = new ElbeZo_Office_Plugin_Library.Common.ConflictFinder();
                    var cardModeText = Essential.GetCardNumberFormatMode(jobID.ToString());
                    if (wbData != null && treeBuilder != null)
                    {
                        // Workbook.Names is a 1-based COM collection, hence the loop from 1 to
                        // Count inclusive.
                        int nameCount = workbook.Names.Count;
                        Dictionary<string, List<string>> namesByAddress = new Dictionary<string, List<string>>();
                        for (int index = 1; index <= nameCount; ++index)
                        {
                            Microsoft.Office.Interop.Excel.Name named = workbook.Names.Item(index, Type.Missing, Type.Missing);
                            Microsoft.Office.Interop.Excel.Range rng = null;
                            // RefersToRange throws for names that do not refer to a cell range,
                            // such as constants. Those names are skipped entirely.
                            try
                            {
                                rng = named.RefersToRange;
                            }
                            catch
                            {
                                continue;
                            }
                            string name = named.Name;
                            // The key combines the sheet code name with the absolute A1 address,
                            // e.g. "Sheet1!$B$4". Names sharing a cell therefore share a key.
                            string address = rng.Worksheet.CodeName + "!" + rng.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);

                            List<string> namesAtAddress;
                            if (!namesByAddress.TryGetValue(address, out namesAtAddress))
                            {
                                namesAtAddress = new List<string>();
                                namesByAddress.Add(address, namesAtAddress);
                            }
                            namesAtAddress.Add(name);

                            // Only names with exactly seven dot-separated parts, the first being
                            // "AF", that are not already in NamedRangeValues are registered. Parts
                            // 2 and 4 form the field key, parts 3, 4 and 5 feed LoadSpecialField,
                            // and part 1 goes to AddControl.
                            string[] nameArray = name.Split('.');
                            if (nameArray.Length == 7 && nameArray[0] == "AF" && !wbData.NamedRangeValues.ContainsKey(name))
                            {



                                try
                                {
                                    FieldBase f = FieldFactory.GetField(nameArray[2] + nameArray[4], jobID.ToString()) ?? treeBuilder?.LoadSpecialField(nameArray[5], nameArray[4], nameArray[4], nameArray[3]);
                                    // An unresolved field is reported and the name is skipped. Its
                                    // address entry in namesByAddress stays, however.
                                    if (f == null)
                                    {
                                        ElbeZo_Office_Plugin_Library.Common.ExceptionPublisher.PublishMessage($"{name} can not be used to find field in pre conflictFinder loop");
                                        continue;
                                    }
                                    string cellText = PrepareDocTextForConflictCheck(rng, f);
                                    // A cell counts as a right-back cell when it has a formula or
                                    // its comment starts with "VPRightBack.". Such cells are
                                    // recorded per sheet code name and their field is made
                                    // non-updatable.
                                    if (rng.HasFormula || (rng.Comment != null && rng.Comment.Text(Type.Missing, Type.Missing, Type.Missing).StartsWith("VPRightBack.")))
                                    {
                                        string sheetCodeName = GetSheetCodeName(rng.Worksheet);
                                        if (!wbData.vpRightBacks.ContainsKey(sheetCodeName))
                                            wbData.vpRightBacks[sheetCodeName] = new Dictionary<string, VPCell>();

                                        var vpCell = new VPCell
                                        {
                                            CellRef = rng,
                                            Value = cellText,
                                            Name = name
                            };

                                        // Dictionary.Add throws if the same name is already
                                        // recorded for this sheet. The catch then skips the rest
                                        // of this name's registration.
                                        wbData.vpRightBacks[sheetCodeName].Add(name, vpCell);
                                        // The marker comment is removed after the cell is
                                        // recorded. Formula cells without that comment keep their
                                        // comments.
                                        if (rng.Comment != null ? rng.Comment.Text(Type.Missing, Type.Missing, Type.Missing).StartsWith("VPRightBack.") : false)
                                            rng.ClearComments();

                                        f.hasFormula = true;
                                        f.IsUpdatable = false;
                                    }
                                    // Fields that exclude conflicts, and cells holding an Excel
                                    // error value, are not checked.
                                    if (!f.IsExcludeConflict && !this.Application.WorksheetFunction.IsError(rng))
                                        conflictFinder.FindConflict(cellText, f, cardModeText);

                                    wbData.NamedRangeValues.Add(name, cellText);
              
                                    wbData.VPRanges.Add(rng);
                                    // Right and Bottom are one past the last column and row. For
                                    // B2:C4, Left is 2, Right 4, Top 2 and Bottom 5.
                                    wbData.VPRangeData.Add(new RangeData()
                                    {
                                        Left = rng.Column,
                                        Right = rng.Columns.Count + rng.Column,
                                        Top = rng.Row,
                                        Bottom = rng.Rows.Count + rng.Row,
                                        Name = name,
                                        WorksheetIndex = rng.Worksheet.Index,
                                        Range = rng
                                    });
                                    f.AddControl(nameArray[1]);
                                }
                                catch (Exception ex)
                                {
                                    // Failures are reported per name, and the loop moves on to the
                                    // next name.
                                    ElbeZo_Office_Plugin_Library.Common.ExceptionPublisher.PublishEx(ex);
                                }
                            }
                        }

                        // For each cell with several names, every non-AF name is mapped to the
                        // first AF name in name-index order. For example, "Total" on the same cell
                        // as an AF name gets names2Tags["Total"] set to that AF name.
                        foreach (var items in namesByAddress.Values)
                        {
                            if (items.Count > 1)
                            {
                                var first = items.Find((x) => { return x.StartsWith("AF");});
                                if (first != null)
                                {
                                    foreach (string name in items)
                                    {
                                        if (!name.StartsWith("AF"))
                                        {
                                            wbData.names2Tags[name] = first;
                                        }
                                    }
                                }
                            }
                        }

                        // Shows the conflict window over Excel's main window handle. Each
                        // out-of-sync field it returns is written back through SetCellValue with
                        // the final flag set.
                        var outOfSyncFields =
                            conflictFinder.TriggerWindow(jobID.ToString(), this.Application.Hwnd);
                        foreach (var item in outOfSyncFields)
                        {
                            this.SetCellValue(item.JobID, item.Table, item.KeyId, item.FieldName, item.Value, true);
                        }

                        // Calls the window-activate handler directly, so that activation logic
                        // runs for this workbook now that its data is registered.
                        this.Application_WindowActivate(workbook, this.Application.ActiveWindow);
                    }

                }
                else
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // The exception is published with the second argument true, and execution falls
                // through to the final steps.
                ElbeZo_Office_Plugin_Library.Common.ExceptionPublisher.PublishEx(ex, true);
            }
            // Marks the workbook as unchanged, so the properties, comments and cell values written
            // above do not count as unsaved edits.
            workbook.Saved = true;
            if (isOpenFromFile)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(workbook);
            }
            // The background photo and document load must finish before the returned task
            // completes. Any exception it throws reaches the caller here, outside the catch.
            if (t != null)
            {
                await t;
            }
        }
    }
}
