/*
 * Builds, reuses and removes the Excel custom task panes for each working area, and exposes
 * lookups and workbook helpers through the plugin interface. Each working area is stored in
 * _workbookData under the key "jobId-reportTemplateId", and that same key is written into each
 * pane's Tag. SetupPanelsOld creates or rebinds a tree pane and an edit pane for that key.
 * ClearOrphanedPanes later drops every pane whose job no longer matches an open workbook, along
 * with its data. The accessors rebuild the key from the active workbook's JobID and
 * ReportTemplateID document properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using TalvaVex.Common;
using TalvaVex.Models;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Ribbon;
using ElbeZo_Office_Plugin_Library.UI.View;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.View;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.Properties;
using Window = Microsoft.Office.Interop.Excel.Window;
using System.Windows.Threading;

namespace TalvaVex
{
    public sealed partial class ThisAddIn : IOfficePlugin
    {
        /// <summary>
        /// Expects _workbookData to already hold the key for jobId and reportTemplateID; a missing
        /// key throws inside the try and is published.
        /// </summary>
        public void SetupPanelsOld(int jobId, int scenarioId, int reportTemplateID, Window wn)
        {
            // When the workbook is flagged to skip events, nothing is built and the status bar is
            // only cleared.
            if (DocumentHelper.GetSkipAllElbeZoEvents(this.Application.ActiveWorkbook))
            {
                this.Application.StatusBar = "";
                return;
            }
            try
            {
                // For example, jobId 12 with template 3 gives "12-3"; ClearOrphanedPanes splits
                // this on '-' to recover the job id.
                var workingAreaKey = $"{jobId}-{reportTemplateID}";
                var wad = _workbookData[workingAreaKey];
                // Pane widths below are 320 times this factor, so a factor of 1.5 gives 480.
                var scale = WindowsUtilityFunctions.GetDisplayScaleFactor((IntPtr)this.Application.ActiveWindow.Hwnd);
                CustomTaskPane leftTaskPane = null;
                CustomTaskPane rightTaskPane = null;

                // Both host controls are built on every call, but they are only placed into a pane
                // when that pane does not exist yet.
                var treeWrapperHostControl = new TreePanelWpfHostControl();
                var treePanel = new TreePanel();
                treeWrapperHostControl.WpfElementHost.HostContainer.DataContext = wad.TreePanelViewModel;
                treeWrapperHostControl.WpfElementHost.HostContainer.Children.Add(treePanel);
                // The Tag ties the pane back to its working area for ClearOrphanedPanes.
                treeWrapperHostControl.Tag = workingAreaKey;

                var editWrapperHostControl = new TreePanelWpfHostControl();
                // A fresh EditorModel replaces any earlier one and is shared by the editor, photos
                // and documents view models set up below.
                wad.EditorModel = new EditorModel();
                var editPanelVm = new EditPanelVMExcel(jobId.ToString()) {EditorVM = {EditorModel = wad.EditorModel}};
                if (editPanelVm.EditorVM != null)
                {
                    editPanelVm.EditorVM.ShowConvertToText = false;
                }
                editPanelVm.EditorVM.EditorModel = wad.EditorModel;
                wad.EditPanelVM = editPanelVm;
                
                // The editor gets the tree model only when both the tree view model and its model
                // exist.
                if (wad.TreePanelViewModel != null && wad.TreePanelViewModel.TreePanelModel != null)
                {
                    wad.EditPanelVM.EditorVM.TreePanelModel = wad.TreePanelViewModel.TreePanelModel;
                }
                
                // Photos and documents both use PhotosVM, each fed a list taken from FieldFactory
                // for this job.
                editPanelVm.PhotosVM = new PhotosVM(jobId.ToString(),
                    FieldFactory.GetPhotos(jobId.ToString()).Cast<VPObject>().ToList(), editPanelVm) { EditorModel = wad.EditorModel };
                editPanelVm.DocumentsVM = new PhotosVM(jobId.ToString(),
                    FieldFactory.GetDocuments(jobId.ToString()).Cast<VPObject>().ToList(), editPanelVm) { EditorModel = wad.EditorModel };
                
                var editPanel = new EditPanel();
                wad.EditPanelVM = editPanelVm;
                wad.EditorModel.Dispatcher = this.Dispatcher;

                // An existing pane is kept and rebound only when its host already has a
                // DataContext; otherwise a new pane is added to the window.
                if (wad.LeftTaskPane != null)
                {
                    if (wad.LeftTaskPane.Control is TreePanelWpfHostControl wrapper)
                        if (wrapper.WpfElementHost?.HostContainer?.DataContext != null)
                        {
                            wrapper.WpfElementHost.HostContainer.DataContext = wad.TreePanelViewModel;
                        }
                }
                else
                {
                    leftTaskPane =
                        this.CustomTaskPanes.Add(treeWrapperHostControl, "ElbeZo", wn);
                    leftTaskPane.Width = Convert.ToInt32(320 * scale);
                    // The tree pane docks left, or right for a right-to-left UI culture; the edit
                    // pane below takes the opposite side.
                    leftTaskPane.DockPosition =
                        CultureInfo.DefaultThreadCurrentUICulture.TextInfo.IsRightToLeft
                            ? MsoCTPDockPosition.msoCTPDockPositionRight
                            : MsoCTPDockPosition.msoCTPDockPositionLeft;
                    wad.LeftTaskPane = leftTaskPane;
                }

                if (wad.RightTaskPane != null)
                {
                    if (wad.RightTaskPane.Control is TreePanelWpfHostControl wrapper)
                        if (wrapper.WpfElementHost?.HostContainer?.DataContext != null)
                        {
                            wrapper.WpfElementHost.HostContainer.DataContext = editPanelVm;
                        }
                }
                else
                {
                    editWrapperHostControl.WpfElementHost.HostContainer.DataContext = editPanelVm;
                    editWrapperHostControl.WpfElementHost.HostContainer.Children.Add(editPanel);
                    editWrapperHostControl.Tag = workingAreaKey;
                    rightTaskPane =
                        this.CustomTaskPanes.Add(editWrapperHostControl, "ElbeZo", wn);
                    rightTaskPane.Width = Convert.ToInt32(320 * scale);
                    rightTaskPane.DockPosition =
                        !CultureInfo.DefaultThreadCurrentUICulture.TextInfo.IsRightToLeft
                            ? MsoCTPDockPosition.msoCTPDockPositionRight
                            : MsoCTPDockPosition.msoCTPDockPositionLeft;
                    wad.RightTaskPane = rightTaskPane;
                }

                // Both panes are made visible together once both are recorded on the working area.
                if (wad.LeftTaskPane != null && wad.RightTaskPane != null)
                {
                    wad.LeftTaskPane.Visible = true;
                    wad.RightTaskPane.Visible = true;
                }
                Globals.Ribbons.MainRibbon.shared.InitialJobId = jobId;
                this.Application.StatusBar = "";
            }
            catch (Exception e)
            {
                // Any failure is published, and the status bar is cleared on both paths.
                ExceptionPublisher.PublishEx(e, true);
                this.Application.StatusBar = "";
            }
        }

        public void ClearOrphanedPanes()
        {
            // Every pane starts as a candidate for closing; iterating the collection while
            // removing from this separate list avoids modifying the sequence being enumerated.
            var tasksToClose = this.CustomTaskPanes.ToList();
            foreach (var ctp in this.CustomTaskPanes)
            {
                foreach (Workbook obj in Application.Workbooks)
                {
                    try
                    {
                        var jid = DocumentHelper.ReadDocumentProperty(obj, "JobID");

                        // A pane tagged "12-3" is kept when any open workbook has JobID "12"; a
                        // workbook whose property cannot be read is skipped.
                        if (ctp.Control.Tag.ToString().Split('-')[0] == jid)
                        {
                            tasksToClose.Remove(ctp);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            foreach (var task in tasksToClose)
            {
                // Unlike the loop above, this Tag access sits outside a try, so each remaining
                // pane needs a Tag here.
                var keyToClose = task.Control.Tag.ToString();
                this.CustomTaskPanes.Remove(task);
                // The job's cached fields are cleared even when no working-area entry exists for
                // the key.
                FieldFactory.ClearJob(keyToClose.Split('-')[0]);
                if (_workbookData.ContainsKey(keyToClose))
                {
                    var wadValue = _workbookData[keyToClose];
                    if (wadValue != null)
                    {
                        // The current control id is reset before the tree view model is disposed,
                        // and only then is the model dropped and the entry removed.
                        wadValue.TreePanelModel.CurControlId = "";
                        wadValue.TreePanelViewModel.Dispose();
                        wadValue.TreePanelModel = null;
                        _workbookData.Remove(keyToClose);
                    }
                }
                task.Dispose();
            }
        }

        public void ClearTreeSelection(string jobId)
        {
            // Uses the first working area with this job id; First throws when there is none.
            _workbookData.Values.First(a => a.JobId == jobId).TreePanelViewModel.SetClearTreeSelection();
            UpdateFieldValue(true, jobId);
        }


        public EditPanelVM GetWorkbookEditPanelVM()
        {
            var reportTemplateIdStr =
                DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID");
            // Both properties are parsed as integers, so a missing or non-numeric value throws;
            // "012" becomes 12, giving the key "12-3".
            var reportTemplateId = int.Parse(reportTemplateIdStr);

            var jobIdStr = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID");
            var jobId = int.Parse(jobIdStr);


            return _workbookData[$"{jobId}-{reportTemplateId}"].EditPanelVM;
        }

        /// <summary>
        /// Builds a new edit panel view model on the given editor model without storing it in any
        /// working area.
        /// </summary>
        public object GetExtendedEditPanelVM(string jobId, EditorModel editorModel)
        {
            var epvmObj = new EditPanelVMExcel(jobId)
            {
                EditorVM = {EditorModel = editorModel}
            };
            return epvmObj;
        }

        public float GetDisplayScaleFactor(dynamic window)
        {
            return WindowsUtilityFunctions.GetDisplayScaleFactor((IntPtr)window.Hwnd);
        }

        public CustomTaskPaneCollection GetCustomTaskPanes()
        {
            return this.CustomTaskPanes;
        }

        /// <summary>
        /// Unlike GetWorkbookEditPanelVM, the raw property strings are joined without parsing, so
        /// the key must match their text exactly.
        /// </summary>
        public object GetCurrentWorkingArea()
        {
            var jid = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "JobID");
            var tid = DocumentHelper.ReadDocumentProperty(Application.ActiveWorkbook, "ReportTemplateID");
            return _workbookData[jid + "-" + tid];
        }

        public MainRibbonShared GetMainRibbonShared()
        {
            return Globals.Ribbons.MainRibbon.shared;
        }

        public void SetStatusBar(string status)
        {
            Application.StatusBar = status;
        }

        /// <summary>
        /// Activates the first open workbook whose JobID converts to currentJob and has at least
        /// one defined name; a workbook that throws while being checked is skipped.
        /// </summary>
        public bool ActiveOpenedDocument(int currentJob)
        {
            var foundOpenedJob = false;
            foreach (Workbook workbook in Globals.ThisAddIn.Application.Workbooks)
            {
                try
                {
                    if (workbook.CustomDocumentProperties != null &&
                        workbook.CustomDocumentProperties.Parent.Names.Count > 0 &&
                        (int)Utils.ConvertToInt(workbook.CustomDocumentProperties["JobID"].Value) == currentJob)
                    {
                        workbook.Activate();
                        foundOpenedJob = true;
                        break;
                    }
                }
                catch
                {
                }
            }
            return foundOpenedJob;
        }
        
        /// <summary>
        /// Closes the active workbook, the same as CloseActiveWorkbook.
        /// </summary>
        public void ActiveWorkbook()
        {
            ((dynamic)Globals.ThisAddIn.Application.ActiveWorkbook).Close();
        }
        
        /// <summary>
        /// After loading, the window-activation handler is replayed for the current workbook and
        /// window so the panes follow the loaded file.
        /// </summary>
        public void LoadAndRenderFile(string filename)
        {
            try
            {
                RenderDataSetLoaderMin.LoadRenderFile(filename);
                Application_WindowActivate((dynamic)Application.ActiveWorkbook, (dynamic)Application.ActiveWindow);
            }
            catch (Exception ex)
            {
                ex.PublishEx(true);
            }

            // The ribbon tab is activated even when loading failed.
            Globals.Ribbons.MainRibbon.RibbonUI.ActivateTab("VPRibbon");
        }

        public void CloseActiveWorkbook()
        {
            ((dynamic)this.Application.ActiveWorkbook).Close();
        }

        #region IOfficePlugin members
        public bool SilentSave { get; set; }
        public bool SkipControlEvents { get; set; }
        public Dispatcher Dispatcher { get; set; }
        #endregion
        

        /// <summary>
        /// Publishes the unhandled exception with a false flag, then logs that Excel terminated.
        /// </summary>
        private static void CrashHandler(object sender, UnhandledExceptionEventArgs args)
        {
            ExceptionPublisher.PublishEx((Exception)args.ExceptionObject, false);
            ExceptionPublisher.PublishMessage("Excel terminated");
        }
    }
}
