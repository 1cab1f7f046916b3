/*
 * Links fields pushed by a server to named Excel ranges, and keeps the edit and tree panels in
 * step with them. Bound cells carry names of the form "AF.<control
 * id>.<FieldId>.<Table>.<KeyId>.<FieldName>.<type>". AddField creates these names on the
 * selection, GetCellsByField turns them back into cells, and ValueChanged writes incoming values
 * into those cells or hands them to UpdateField when none resolve. Per-workbook state sits in
 * _workbookData under the key "JobID-ReportTemplateID", read from the active workbook's document
 * properties, so most methods need those properties and a matching entry. SkipControlEvents is
 * raised around programmatic cell writes.
 */
#pragma warning disable 1591

namespace TalvaVex
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Data.SqlServerCe;
    using System.Globalization;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Policy;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using Common;
    using Microsoft.AspNet.SignalR.Client;
    using Microsoft.Office.Interop.Excel;
    using Microsoft.Office.Tools.Ribbon;
    using ElbeZo_Office_Plugin_Library.Common;
    using ElbeZo_Office_Plugin_Library.Model;
    using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
    using ElbeZo_Office_Plugin_Library.UI.Panels;
    using ElbeZo_Office_Plugin_Library.UI.ViewModel;

    public partial class ThisAddIn : IOfficePlugin
    {
        /// <summary>
        /// ValueChanged event fires when VP server sends data that set. The event handler is always fired in
        /// main UI thread
        /// </summary>
        private void ValueChanged(VPObject obj)
        {
            // The cast throws InvalidCastException unless the pushed object is a FieldBase.
            FieldBase field = (FieldBase)obj;

            string jobId = field.JobID;

            List<Range> cells = GetCellsByField(field);

            //This may take some time, so disable events from control
            if(field.DataType == "Percentage")
            {
                // The converted value is stored back on the field before val is read, so the cells
                // and the in-words calculation below both see the stored percentage form.
                field.Value = field.Value.ToStoredPercentage();
            }

            string val = field.Value;

            if (cells.Count > 0)
            {
                // The counter is raised by the number of cells to be written. In the multi-cell
                // branch it is lowered once per cell as each one is handled.
                ControlsUpdatingCount += cells.Count;

                if (cells.Count > 1)
                {
                    this.SkipControlEvents = true;
                    foreach (Range cell in cells)
                    {
                        // Cells holding a formula are skipped so a pushed value never replaces the
                        // formula.
                        if (!cell.HasFormula)
                        {
                            cell.Value2 = val;
                        }

                        ControlsUpdatingCount--;
                    }

                    this.SkipControlEvents = false;
                }

                // The first cell is written again here with control events active. With three
                // bound cells, all three are written while events are skipped, and then cells[0]
                // is written once more so its events fire.
                if (!cells[0].HasFormula)
                {
                    cells[0].Value2 = val;
                }
            }
            else
            {
                // No bound cell was found, so the name is rebuilt with field.ID in the control-id
                // slot and DataType as the suffix. The fifth argument to UpdateField is false for
                // Date, DateTime and ExactDateTime and true for every other type.
                string rangeName = "AF." + field.ID + "." + field.FieldId + "." + field.Table + "." + field.KeyId + "." + field.FieldName + "." + field.DataType;
                UpdateField(jobId, rangeName, rangeName.Split('.'), val, (field.DataType == "Date" || field.DataType == "DateTime" || field.DataType == "ExactDateTime" ? false : true), true, true);
            }

            // IF VALUE CHANGED calculate InWords
            FieldBase inWordsField = field.AssociatedInWordsField;
            if (inWordsField != null)
            {
                // The in-words text is built from the new value with the job id parsed as an
                // integer, so a non-numeric JobID throws here. The result is then written to the
                // in-words field's own cell.
                inWordsField.Value = ElbeZo_Office_Plugin_Library.Common.Extensions.ToWords(field.Value, Convert.ToInt32(jobId));
                SetCellValue(inWordsField.JobID, inWordsField.Table, inWordsField.KeyId, inWordsField.FieldName, inWordsField.Value);
            }
        }

        // We need to find all active worksheets. If the job is in Cash or Acc worksheet it would not
        // be necessary to change the data in Fin because the user will not switch. However, it is
        // necessary to update the data in the Acc sheet because next time the user switches the data
        // will be outdated
        public List<Range> GetCellsByField(FieldBase field)
        {
            // A null field gives an empty list rather than an exception.
            List<Range> cells = new List<Range>();
            if(field == null)
            {
                return cells;
            }

            // ToList takes a snapshot, so the loop is unaffected if Controls changes while Excel
            // is being queried.
            foreach (string controlId in field.Controls.ToList())
            {                
                // The first lookup uses BaseDataType as the suffix. When Excel has no such name,
                // Names.Item throws COMException and the lookup is retried with DataType. For
                // example, a field with BaseDataType "Number" and DataType "Currency" tries
                // "...Number" first and then "...Currency". Any other failure drops that control
                // silently.
                string rangeName = "AF." + controlId + "." + field.FieldId + "." + field.Table + "." + field.KeyId + "." + field.FieldName + "." + field.BaseDataType;
                try 
                { 
                    Name name = Globals.ThisAddIn.Application.Names.Item(rangeName, Type.Missing, Type.Missing);
                    Range cell = name.RefersToRange;
                    if(cell != null)
                    {                        
                        cells.Add(cell);
                    }
                }
                catch(COMException)
                {
                    rangeName = "AF." + controlId + "." + field.FieldId + "." + field.Table + "." + field.KeyId + "." + field.FieldName + "." + field.DataType;
                    try
                    {
                        Name name = Globals.ThisAddIn.Application.Names.Item(rangeName, Type.Missing, Type.Missing);
                        Range cell = name.RefersToRange;
                        if(cell != null)
                        {
                            cells.Add(cell);
                        }
                    }
                    catch
                    {

                    }
                }
                catch(Exception)
                {
                }                
            }

            return cells;
        }

        public void SelectCellWithNameId(string id)
        {
            // Only "AF." names are checked, and the second dot-separated segment, the control id,
            // is compared with id. The first match wins.
            foreach(Name name in this.Application.ActiveWorkbook.Names)
            {
                if(name.Name.StartsWith("AF.") && name.Name.Split('.')[1] == id)
                {
                    // The owning worksheet is activated first, because Excel can only select a
                    // range on the active sheet.
                    name.RefersToRange.Worksheet.Select(Type.Missing); 
                    name.RefersToRange.Select();
                    break;
                }
            }
        }

        public string AddField(FieldBase field)
        {
            // Both properties go through int.Parse, so a missing or non-numeric value throws
            // before any cell is touched.
            int reportTemplateID = int.Parse(DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID"));
            int jobId = int.Parse(DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID"));
            string cardFormat = ElbeZo_Office_Plugin_Library.Common.Essential.GetCardNumberFormatMode(jobId.ToString());
            // Events stay suppressed while the selection is named and formatted. The finally block
            // resets the flag on every path.
            SkipControlEvents = true;

            string idStr = "";
            try
            {
                // Anything other than a cell range, such as a shape, is rejected by undoing the
                // last action.
                if (this.Application.Selection is Range)
                {
                    Range sel = ((Range)this.Application.Selection);
                    WorkbookData wbData = _workbookData[jobId + "-" + reportTemplateID];             
                    List<Range> boundRanges = null;                    

                    // The counter is incremented before the duplicate check, so it advances even
                    // when the selection turns out to be bound already.
                    int nextID = ++wbData.NumberOfAFFields;
                    boundRanges = new List<Range>();

                    if (wbData.VPRanges.Count > 0)
                    {
                        // A snapshot of the bound ranges is compared by worksheet name and A1
                        // address. Ranges whose properties throw are skipped.
                        foreach (Range range in wbData.VPRanges.ToArray())
                        {
                            try
                            {
                                if (range.Worksheet.Name == sel.Worksheet.Name && range.get_Address(Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing) == sel.get_Address(Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing))
                                {
                                    boundRanges.Add(range);
                                }
                            }
                            catch
                            {
                                continue;
                            }
                        }
                    }                   
                    // boundRanges is never null at this point, so only the count decides the
                    // outcome. A new binding is made only when no existing range has the same
                    // sheet and address.
                    if (boundRanges != null && boundRanges.Count() == 0)
                    {
                        sel.Value2 = field.Value;
                        // The incremented counter becomes the control id, and DataType becomes the
                        // suffix.
                        string name = "AF." + wbData.NumberOfAFFields + "." + field.FieldId + "." + field.Table + "." + field.KeyId + "." + field.FieldName + "." + field.DataType;
                        sel.Name = name;
                        wbData.VPRanges.Add(sel);
                        if (field.BaseDataType == "Number")
                        {
                            string numberFormatter = "#,##0";
                            // DecimalPlaces 2 gives ".".PadRight(3, '0') = ".00", so the format is
                            // "#,##0.00". With 0 decimal places the format is "#,##0".
                            sel.NumberFormat = (field.DecimalPlaces > 0 ? numberFormatter + ".".PadRight(field.DecimalPlaces + 1, '0') : numberFormatter);
                        }

                        // This switch runs after the number format is set, so for Percentage and
                        // Currency it replaces whatever was set above.
                        switch (field.DataType)
                        {
                            case "Percentage":
                                sel.NumberFormat = "###,##.##%";
                                break;
                            case "Currency":
                                string currencyFormatterBase = "\"" + Essential.GetCurrencySymbol(cardFormat) + "\"#,##0";
                                // The currency symbol depends on the job's card number format mode
                                // and is quoted as a literal prefix. Two decimals give
                                // "\"<symbol>\"#,##0.00".
                                sel.NumberFormat = (field.DecimalPlaces > 0 ? (currencyFormatterBase + ".".PadRight(field.DecimalPlaces + 1, '0')) : currencyFormatterBase);
                                break;
                            case "Date":
                                sel.NumberFormat = "dd-MMM-yy";
                                break;
                            case "DateTime":
                                sel.NumberFormat = "dd-MMM-yy HH:mm";
                                break;
                        }

                        idStr = nextID.ToString();
                        if (sel.Value2 != null)
                        {                            
                            // The cell's current value is stored as a string under the new name,
                            // or as null if the cell is empty.
                            _workbookData[jobId + "-" + reportTemplateID].NamedRangeValues[name] = sel.Value2.ToString();
                        }
                        else
                        {
                            _workbookData[jobId + "-" + reportTemplateID].NamedRangeValues[name] = null;
                        }
                        
                        // Adding the id to the field's controls lets GetCellsByField rebuild this
                        // name later. Because the name ends in DataType, that lookup succeeds on
                        // its DataType retry whenever BaseDataType differs.
                        field.Controls.Add(idStr);

                        // Right and Bottom are one past the last column and row. B2:C3 gives Left
                        // 2, Right 4, Top 2 and Bottom 4.
                        wbData.VPRangeData.Add(new RangeData() { Left = sel.Column, Right = sel.Column + sel.Columns.Count, Top = sel.Row, Bottom = sel.Row + sel.Rows.Count, Name = name, WorksheetIndex = sel.Worksheet.Index, Range = sel });
                        // Events are re-enabled before the selection-change handler runs, so the
                        // panels react to the new binding as if the user had selected the cell.
                        SkipControlEvents = false;
                        CurrentExcelDoc_SheetSelectionChange(sel.Worksheet, sel);
                    }
                    else
                    {
                        // The selection is already bound, so the last action is undone and any
                        // failure of the undo is ignored.
                        try
                        {
                            this.Application.Undo();
                        }
                        catch { }
                    }
                }
                else
                {
                    try
                    {
                        this.Application.Undo();
                    }
                    catch { }
                }
            }
            finally
            {
                SkipControlEvents = false;
            }

            // Gives the new control id, or an empty string when nothing was bound.
            return idStr;
        }

        public EditorVM GetWorkbookEditorVM()
        {
            int jobId = int.Parse(DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID"));
            int reportTemplateID = int.Parse(DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID"));
            return _workbookData[jobId + "-" + reportTemplateID].EditPanelVM.EditorVM;
        }

        public string GetAFTagFromRange(Range range, WorkbookData wbData = null)
        {
            string tag = "";

            Workbook awb = this.Application.ActiveWorkbook;            
            string rangeName;

            // Any failure while reading the range's name gives an empty tag.
            try
            {
                rangeName = range.Name.Name;
            }
            catch
            {
                return "";
            }

            // An "AF." name is already the tag. Any other name is translated through the
            // workbook's names2Tags map.
            if (rangeName.StartsWith("AF."))
            {
                tag = range.Name.Name;
            }
            else
            {
                // When wbData is not passed in, it is looked up from the active workbook's JobID
                // and ReportTemplateID.
                if (wbData == null)
                {
                    string jobId = DocumentHelper.ReadDocumentProperty(awb, "JobID");
                    string reportTemplateID = DocumentHelper.ReadDocumentProperty(awb, "ReportTemplateID");
                    wbData = _workbookData[jobId + "-" + reportTemplateID];
                }
                 
                wbData.names2Tags.TryGetValue(rangeName, out tag);
            }

            return tag;
        }

        #region Helpers

        /// <summary>
        /// Uses reflection on internal WPF members to remove every tablet device from WPF's stylus
        /// handling. This runs only when tablet devices exist and the internal StylusLogic property
        /// is set.
        /// </summary>
        internal static void DisableWPFTabletSupport()
        {
            var tabletHardwareDevices = System.Windows.Input.Tablet.TabletDevices;

            if (tabletHardwareDevices.Count > 0 && InputManager.Current.GetType().InvokeMember("StylusLogic",
                    BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.NonPublic, null, InputManager.Current, null) != null)
            {
                var stylusLogic = tabletHardwareDevices.GetType();
                // After each HandleTabletRemoved call on index 0, the collection count is checked
                // against a running counter. A mismatch throws Win32Exception instead of looping
                // again.
                int currentTabletHardwareDevice = tabletHardwareDevices.Count + 1;
                while (tabletHardwareDevices.Count > 0)
                {
                    stylusLogic.InvokeMember("HandleTabletRemoved",
                        BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.NonPublic, null,
                        tabletHardwareDevices, new object[] { (uint)0 });
                    currentTabletHardwareDevice--;
                    if (tabletHardwareDevices.Count != currentTabletHardwareDevice)
                        throw new Win32Exception("Unable to remove real-time stylus support.");
                }
            }
        }

        public EditPanelVM GetActualDocumentDataEditPanelVM()
        {
            EditPanelVM editPanel = null;

            // Dispatcher.Invoke blocks until the delegate has run, so editPanel is assigned before
            // it is returned.
            Dispatcher.Invoke(new Action(() =>
                {
                    string jobId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID");
                    string reportTemplateID = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID");
                    WorkbookData wbData = _workbookData[jobId + "-" + reportTemplateID];
                    editPanel = wbData.EditPanelVM;
                }));
            return editPanel;
        }

        public TreePanelViewModel GetActualDocumentDataTreePanelViewModel()
        {
            string jobId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID");
            string reportTemplateID = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID");

            // Unlike the other lookups in this file, this one returns null when either document
            // property is missing instead of building a key from it.
            if(jobId == null || reportTemplateID == null)
            {
                return null;
            }

            return _workbookData[jobId + "-" + reportTemplateID].TreePanelViewModel;
        }

        public void ClearEditPanel()
        {
            string jobId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID");
            string reportTemplateID = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID");

            WorkbookData wbData = _workbookData[jobId + "-" + reportTemplateID];
            // Blanking the editor type and the selected field name leaves the edit panel with no
            // editor shown.
            wbData.EditPanelVM.EditorVM.EditorType = "";
            wbData.EditPanelVM.EditorVM.SelectedFieldName = "";
        }

        private void EmptyNodeSelected(FieldBase field)
        {
            string jobId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID");
            string reportTemplateID = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID");
            // The current field is recorded first. Keyboard navigation among siblings only happens
            // when LastKey holds "UP" or "DOWN".
            _workbookData[jobId + "-" + reportTemplateID].EditorModel.CurField = field;
            
            //Selecting something here instead of the range selects strange things later!
            string lastKey = _workbookData[jobId + "-" + reportTemplateID].TreePanelViewModel.LastKey;            
            TreeNodeViewModel selectedNode = _workbookData[jobId + "-" + reportTemplateID].TreePanelViewModel.RootNode.FindSelected();
            TreePanelViewModel treePanelViewModel = _workbookData[jobId + "-" + reportTemplateID].TreePanelViewModel;
            TreeNodeViewModel nextSel = null;
            if (lastKey != null)
            {
                // This needs a selected node that has a parent, since its position among its
                // siblings is where the search starts.
                int index = selectedNode.Parent.Children.ToList().IndexOf(selectedNode);

                if (lastKey == "DOWN")
                {
                    // The search moves forward from the current node, deselecting each sibling,
                    // and stops at the first used leaf or at the last sibling. With siblings [A
                    // selected but not a used leaf, B with children, C used leaf], A and B are
                    // deselected and C is selected.
                    for (int i = index; i < selectedNode.Parent.Children.Count; i++)
                    {
                        TreeNodeViewModel n = selectedNode.Parent.Children.ElementAt(i);
                        n.IsSelected = false;
                        if ((n.Children.Count == 0 && n.NodeUsed) || i == selectedNode.Parent.Children.Count - 1)
                        {
                            if (index >= selectedNode.Parent.Children.Count - 1)
                            {
                                _workbookData[jobId + "-" + reportTemplateID].TreePanelViewModel.LastKey = null;
                            }
                            n.IsSelected = true;
                            nextSel = n;
                            break;
                        }
                    }

                    // After a DOWN move, LastKey is always cleared.
                    _workbookData[jobId + "-" + reportTemplateID].TreePanelViewModel.LastKey = null;
                }
                else if (lastKey == "UP")
                {
                    // The search moves backward in the same way and stops at a used leaf or at the
                    // first sibling. LastKey is cleared when the search starts at index 0.
                    for (int i = index; i >= 0; i--)
                    {
                        TreeNodeViewModel n = selectedNode.Parent.Children.ElementAt(i);
                        n.IsSelected = false;
                        if (index == 0)
                        {
                            _workbookData[jobId + "-" + reportTemplateID].TreePanelViewModel.LastKey = null;
                        }
                        if ((n.Children.Count == 0 && n.NodeUsed) || i == 0)
                        {
                            if (!n.IsSelected)
                            {
                                n.IsSelected = true;
                                nextSel = n;
                                break;
                            }
                        }
                    }

                    // LastKey is also cleared once the tree reports the newly chosen node as
                    // selected.
                    if (treePanelViewModel.RootNode.FindSelected() == nextSel)
                    {
                        _workbookData[jobId + "-" + reportTemplateID].TreePanelViewModel.LastKey = null;
                    }
                }

                if (nextSel != null)
                {
                    // The tree panel is told about the new node so its selection handling runs for
                    // it.
                    _workbookData[jobId + "-" + reportTemplateID].TreePanelViewModel.SelectionChanged(nextSel);
                }
            }    
        }

        private void NonEmptyNodeSelected(FieldBase field)
        {
            string jobId = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "JobID");
            string reportTemplateID = DocumentHelper.ReadDocumentProperty(this.Application.ActiveWorkbook, "ReportTemplateID");

            // A node with content needs no navigation, so only the current field is recorded.
            _workbookData[jobId + "-" + reportTemplateID].EditorModel.CurField = field;
        }

        public CultureInfo GetCurrentCulture()
        {
            // Culture follows Office's user-interface language ID, not the Windows culture.
            return new CultureInfo(Application.LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI));
        }

        public void SetDataActivityToOffline(bool connected, bool signalR)
        {
            // When real-time sync is disabled, the data-activity group is hidden and nothing else
            // changes.
            if (!ElbeZo_Office_Plugin_Library.Common.Settings.IsRTSyncEnabled)
            {
                Globals.Ribbons.MainRibbon.grpDataActivity.Visible = false;
                return;
            }

            if (signalR)
            {
                // The group is shown only for a connected SignalR report. A disconnect does not
                // hide it.
                if(connected
                && !Globals.Ribbons.MainRibbon.grpDataActivity.Visible
                && ElbeZo_Office_Plugin_Library.Common.Settings.IsRTSyncEnabled)
                {
                    Globals.Ribbons.MainRibbon.grpDataActivity.Visible = true;
                }
            }

            try
            {
                System.Drawing.Image previous_image = Globals.Ribbons.MainRibbon.btnQASent.Image;
                // The image is loaded from the add-in's base directory: Loading_0 when connected,
                // Loading_offline otherwise. Both buttons share the same image.
                System.Drawing.Image loading_image = System.Drawing.Image.FromFile(AppDomain.CurrentDomain.BaseDirectory + ((connected) ? "\\Images\\Loading_0.png" : "\\Images\\Loading_offline.png"));
                Globals.Ribbons.MainRibbon.btnQASent.Image = loading_image;
                Globals.Ribbons.MainRibbon.btnQAReceive.Image = loading_image;
                (Globals.Ribbons.MainRibbon.btnQASent as Microsoft.Office.Tools.Ribbon.RibbonComponent).RibbonUI.Invalidate();
                previous_image?.Dispose();
            }
            catch (Exception objException)
            {
                // Failures, such as a missing image file, are published without a message to the
                // user.
                ElbeZo_Office_Plugin_Library.Common.ExceptionPublisher.PublishEx(objException, _displayMessage: false);
            }
        }

        public void UpdateTabs(FieldBase field, WorkbookData wbData)
        {
            // Only sub-object tables, whose names start with "so_", rename a tab, and only when
            // the field is that table's title field. The tab is found by the field's KeyId.
            if(field.Table.StartsWith("so_") && field.FieldName == DataSetHelper.GetSubObjectTitleField(field.Table))
            {
                TabRename(wbData, field.KeyId, field.Value);
            }
        }

        public void TabRename(WorkbookData wbData, string tabId, string title)
        {
            TreePanelViewModel tree = wbData.TreePanelViewModel;

            // A node that cannot be found makes the rename a no-op. The label is assigned only
            // when it differs from the title.
            TreeNodeViewModel node = tree.FindNodeByNameID(tree.RootNode, tabId, true);

            if (node == null)
            {
                return;
            }

            if (node.Label != title)
            {
                node.Label = title;
            }
        }

        public void SetupPanels(int jobId, int scenarioId, int reportTemplateID, Microsoft.Office.Interop.Excel.Window wn)
        {
            // Workbooks flagged to skip all events get a cleared status bar and no panels.
            if (DocumentHelper.GetSkipAllElbeZoEvents(this.Application.ActiveWorkbook))
            {
                this.Application.StatusBar = "";
                return;
            }

            string key = jobId + "-" + reportTemplateID;
            WorkbookData wbData = _workbookData[key];

            // Panel setup is handed to PanelsShared with the workbook's stored data and the window
            // it belongs to.
            PanelsShared panelShared = new PanelsShared(jobId, reportTemplateID, wbData, this, wn);
            panelShared.SetupPanels();
        }

        #endregion
    }
}
