/*
 * Sets up the add-in and holds per-workbook state. Startup captures the UI dispatcher, hooks
 * Excel's workbook and sheet events and the aggregator messages, and connects the client unless
 * offline mode is set. Reports live in _workbookData under JobID-ReportTemplateID; closing one
 * drops its panes and caches and clears the job's fields once no report of it remains.
 * SetCellValue writes field values into matching named cells, while the chunk and chart helpers
 * compare values with a stored baseline and send the changed ones as JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using DorveRo.Models;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Synchronization;
using ElbeZo_Office_Plugin_Library.UI.QAWindow.View;

namespace TalvaVex
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// Several reports of one job each get their own entry here, so lookups by job id scan the
        /// values.
        /// </summary>
        internal readonly Dictionary<string, WorkbookData> _workbookData = new Dictionary<string, WorkbookData>();
        /// <summary>
        /// Both caches are keyed by the Workbook object and are dropped in
        /// Application_WorkbookBeforeClose.
        /// </summary>
        private readonly Dictionary<Workbook, Dictionary<string, Name>> _namedRanges = new Dictionary<Workbook, Dictionary<string, Name>>();
        private readonly Dictionary<Workbook, List<Worksheet>> WorksheetsToProcess = new Dictionary<Workbook, List<Worksheet>>();
        private readonly object updateFieldLock = new object();
        internal ComplianceCheckVMExcel _qa;

        /// <summary>Source field name to the name of its in-words field (Fields.InWordsFieldName).</summary>
        private Dictionary<string, string> inWordsFields
        {
            get
            {
                // Each read runs the query again and builds a new map; a field name appearing
                // twice keeps its last row's value.
                var map = new Dictionary<string, string>();
                foreach (DataRow row in LookupHelper.GetTableFromQuery("SELECT FieldName, InWordsFieldName FROM Fields WHERE InWordsFieldName <> ''", "Fields").Rows)
                {
                    map[Utils.ConvertToString(row[0])] = Utils.ConvertToString(row[1]);
                }
                return map;
            }
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += CrashHandler;
            // The thread running Startup becomes the dispatcher that DoUpdateField publishes on.
            Dispatcher = Dispatcher.CurrentDispatcher;
            Application.WorkbookOpen += Application_WorkbookOpen;
            Application.WorkbookActivate += Application_WorkbookActivate;
            Application.WindowActivate += Application_WindowActivate;
            Application.SheetChange += CurrentExcelDoc_SheetChange;
            Application.SheetSelectionChange += CurrentExcelDoc_SheetSelectionChange;
            Application.SheetCalculate += CurrentExcelDoc_SheetCalculate;
            Application.SheetBeforeRightClick += Application_SheetBeforeRightClick;
            Application.WorkbookBeforeSave += Application_WorkbookBeforeSave;
            Application.WorkbookBeforeClose += Application_WorkbookBeforeClose;
            EventAggregator.ev.GetEvent<ValueChangedMessage>().Subscribe(ValueChanged);
            EventAggregator.ev.GetEvent<ImageDraggedMessage>().Subscribe(ImageDragged);
            EventAggregator.ev.GetEvent<EmptyFieldSelectedMessage>().Subscribe(EmptyNodeSelected);
            EventAggregator.ev.GetEvent<NonEmptyFieldSelectedMessage>().Subscribe(NonEmptyNodeSelected);
            EventAggregator.ev.GetEvent<JobMessage<int>>().Subscribe(ResizeRightPanel);
            EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Subscribe(SignalRClientReconnect);
            EventAggregator.ev.GetEvent<RibbonShowHideMessage>().Subscribe(SetShowOrHide);
            EventAggregator.ev.GetEvent<MultipleImageDraggedMessage>().Subscribe(ImageDragged);
            EventAggregator.ev.GetEvent<FileUploadErrorMessage>().Subscribe(FileUploadError);
            // The client is always created but is only connected when the OfflineMode setting is
            // not true.
            _client = new ExcelClient();
            if (!Utils.ConvertToBoolean(Settings.GetSettingItem("OfflineMode")))
            {
                _client.Connect();
            }
        }

        private void Application_WorkbookActivate(Workbook workbook)
        {
            var jobId = workbook.ReadDocumentProperty("JobID");
            // Workbooks whose JobID property reads as null are ignored.
            if (jobId != null)
            {
                Application_ActivateEvent_Main(jobId, workbook.ReadDocumentProperty("ReportTemplateID"));
            }
        }

        private void Application_WorkbookBeforeSave(Workbook workbook, bool saveAsUI, ref bool cancel)
        {
            // Export sets SilentSave around its own save, so that save skips bookmark extraction.
            if (!SilentSave)
            {
                RenderDataSetLoaderMin.ExtractBookmarks(workbook, false);
            }
        }

        private void Application_WorkbookBeforeClose(Workbook workbook, ref bool cancel)
        {
            var jobId = workbook.ReadDocumentProperty("JobID");
            var key = jobId + "-" + workbook.ReadDocumentProperty("ReportTemplateID");
            // Panes match when their control's Tag, as text, equals the workbook's key; ToList
            // takes a snapshot first because the collection changes inside the loop.
            foreach (var pane in CustomTaskPanes.Where(p => Convert.ToString(p.Control.Tag) == key).ToList())
            {
                CustomTaskPanes.Remove(pane);
            }
            RemoveObject(key);
            _namedRanges.Remove(workbook);
            WorksheetsToProcess.Remove(workbook);
            // Field data is cleared only when no remaining entry carries the job id, so other open
            // reports of the same job keep their fields.
            if (jobId != null && _workbookData.Values.All(d => d.JobId != jobId))
            {
                FieldFactory.ClearJob(jobId);
            }
        }

        /// <summary>Writes the value into every cell of the job's workbooks named AF.*.*.table.keyId.fieldName.*; external
        /// values (server, conflict window, in words) change the cells without the sheet-change processing.</summary>
        public void SetCellValue(string jobId, string table, string keyId, string fieldName, string value, bool external = false)
        {
            foreach (var wbData in _workbookData.Values.Where(d => d.JobId == jobId).ToList())
            {
                // The previous SkipEvents is restored in finally; external can only add
                // suppression, never lift an existing one.
                var skipEvents = wbData.SkipEvents;
                wbData.SkipEvents = skipEvents || external;
                try
                {
                    foreach (Name name in wbData.Workbook.Names)
                    {
                        var parts = name.Name.Split('.');
                        // Only names with exactly seven dot parts match: AF.a.b.Orders.12.Total.c
                        // matches table Orders, keyId 12 and fieldName Total.
                        if (parts.Length != 7 || parts[0] != "AF" || parts[3] != table || parts[4] != keyId || parts[5] != fieldName)
                        {
                            continue;
                        }
                        wbData.NamedRangeValues[name.Name] = value;
                        try
                        {
                            var cell = name.RefersToRange;
                            // The cached value above is updated even when the cell is not written.
                            // Formula cells are left alone, and equal text is not rewritten. A
                            // name not resolving to a range throws COMException and is skipped.
                            if (!cell.HasFormula && Convert.ToString(cell.Value2) != value)
                            {
                                cell.Value2 = value;
                            }
                        }
                        catch (COMException)
                        {
                        }
                    }
                }
                finally
                {
                    wbData.SkipEvents = skipEvents;
                }
            }
        }

        /// <summary>Sends the job's values that were collected for a bulk update.</summary>
        private void BulkUpdate(string jobId, string reportTemplateId)
        {
            BackgroundUpdate.SendBatch(jobId, reportTemplateId, Globals.Ribbons.MainRibbon.shared.Online);
        }

        private void SentValueChange(string jobId, string reportTemplateId)
        {
            BulkUpdate(jobId, reportTemplateId);
        }

        private void SetUpVPOCtxMenu(string tblName, WorkbookData.SubObject so, WorkbookData wbData)
        {
            wbData.cb = GetCellContextMenu();
            CreateAddSubMenu(so, wbData);
            CreateDeleteSubMenu(so, wbData);
        }

        private void ClientReconnect()
        {
            _client.ForceCloseConnection();
            _client.Connect();
        }

        private List<string> CheckExcelChartChanges(Workbook workbook, List<Chart> charts, Dictionary<string, List<object>> lastValues)
        {
            return ChangedValues(GetChartValues(workbook, charts), lastValues);
        }

        private List<string> CheckExcelChunkChanges(WorkbookData wbData)
        {
            // Each chunk's values are its cells' Value2 in range order; a chunk and a chart with
            // the same name would share one baseline entry.
            return ChangedValues(wbData.ExcelChunks.ToDictionary(c => c.Key, c => c.Value.Cells.Cast<Range>().Select(x => x.Value2).ToList()),
                wbData.ExcelChunkAndChartValues);
        }

        // the names whose values differ from the last ones kept, which they then replace
        private static List<string> ChangedValues(Dictionary<string, List<object>> current, Dictionary<string, List<object>> last)
        {
            // A name counts as changed when it is missing from the baseline or its list differs
            // element by element. With last {A:[1,2]} and current {A:[1,3], B:[5]}, both A and B
            // are returned and last becomes {A:[1,3], B:[5]}; names only in last stay.
            var changed = current.Where(c => !last.TryGetValue(c.Key, out var old) || !old.SequenceEqual(c.Value)).Select(c => c.Key).ToList();
            changed.ForEach(name => last[name] = current[name]);
            return changed;
        }

        /// <summary>Sends the values of the named chunks and charts to the job's group.</summary>
        private void SendExcelChunkorCharts(List<string> names, Workbook wb, string jobId)
        {
            // Values come from the baseline ChangedValues just updated; First throws for an
            // unregistered workbook, and the indexer throws for a missing name.
            var values = _workbookData.Values.First(d => d.Workbook == wb).ExcelChunkAndChartValues;
            _client.SendRanges(jobId, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(names.ToDictionary(n => n, n => values[n]))));
        }

        /// <summary>Saves a copy of the active report in RootDirectory\Exports under its name and the time.</summary>
        public void Export()
        {
            var workbook = Application.ActiveWorkbook;
            var fileName = Path.GetFileNameWithoutExtension(workbook.Name) + DateTime.Now.ToString("_yyyyMMdd_HHmmss");
            // SilentSave makes Application_WorkbookBeforeSave skip bookmark extraction; the status
            // bar then shows AutoSave's returned text.
            SilentSave = true;
            Application.StatusBar = RenderDataSetLoaderMin.AutoSave(workbook, workbook.ReadDocumentProperty("ReportTemplateID"), Settings.RootDirectory + "Exports", fileName);
            SilentSave = false;
        }

        /// <summary>Opens the QA of the active report, or runs the open one again.</summary>
        public void CheckQA(bool reload)
        {
            // Reload reruns the existing QA view model; without one, a new one is built and shown.
            if (reload && _qa != null)
            {
                _qa.Check();
                return;
            }
            var wbData = (WorkbookData)GetCurrentWorkingArea();
            // A non-numeric job id makes Convert.ToInt32 throw here.
            _qa = new ComplianceCheckVMExcel(Convert.ToInt32(wbData.JobId), true, wbData.TreePanelViewModel);
            ShowQA(_qa);
        }

        // names WPF types, so it stays apart
        private static void ShowQA(ComplianceCheckVM qa)
        {
            new ComplianceCheckWindow(qa).Show();
        }

        /// <summary>Online QA: the report's values go to the server first, then the checks run again.</summary>
        public void SwitchToLegacyQA()
        {
            var wbData = (WorkbookData)GetCurrentWorkingArea();
            // Both tasks are waited on in order, so values reach the server and fields are synced
            // before the checks run; CheckQA(true) opens a new QA when none exists.
            BackgroundUpdate.SendBatch(wbData.JobId, wbData.TemplateId, Globals.Ribbons.MainRibbon.shared.Online).Wait();
            BackgroundUpdate.SyncFields().Wait();
            CheckQA(true);
        }
    }
}
