/*
 * Supports the add-in's Excel side: it turns cell values into text that can be compared with field
 * values, collects chart data, syncs the main ribbon with the active workbook, and inserts dropped
 * images. Cell text for date fields is rebuilt from the cell's OLE Automation serial number.
 * Boolean fields are normalised, and empty boolean cells are filled in. SetupMainRibbon reads the
 * workbook's ReportTemplateID, JobID and ScenarioID properties and uses them to set the ribbon's
 * dropdown selections and to enable, disable, show or hide its buttons and groups. It also uses
 * the shared _workbookData map to see whether the task panes are showing.
 */
using System;
using System.Collections.Generic;
using Aspose.Cells;
using Microsoft.Office.Tools.Excel;
using System.Windows.Forms;
using System.IO;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Data.SqlServerCe;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Web.Services;
using System.Windows;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Office.Interop.Excel;
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Properties;
using Application = Microsoft.Office.Interop.Excel.Application;
using Button = System.Windows.Controls.Button;
using Excel = Microsoft.Office.Interop.Excel;
using Image = System.Drawing.Image;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Office.Tools.Ribbon;
using Clipboard = System.Windows.Clipboard;
using TextBox = System.Windows.Controls.TextBox;
using Utils = ElbeZo_Office_Plugin_Library.Common.Utils;

namespace TalvaVex
{
    public sealed partial class ThisAddIn : IOfficePlugin
    {
        /// <summary>
        /// Returns the text to compare against the field. It has side effects: it can overwrite
        /// field.Value, and it can write into the cell itself.
        /// </summary>
        private string PrepareDocTextForConflictCheck(Excel.Range docRange, FieldBase field)
        {
            string text = docRange.Value2 == null ? "" : docRange.Value2.ToString();
            if (field.DataType == "Date" || field.DataType == "DateTime" || field.DataType == "ExactDateTime")
            {
                // A raw "1" is bumped to "2" before parsing, so it formats as serial 2, which is
                // "01 Jan 1900".
                text = text == "1" ? "2" : text;

                double number;
                if (double.TryParse(text, out number))
                {
                    // When the cell displays nothing, the result is "" even if Value2 parses.
                    // Otherwise the serial is formatted, for example 45292.5 as "01 Jan 2024 12:00
                    // PM" for DateTime or ExactDateTime, or "01 Jan 2024" for Date. Values that do
                    // not parse as a double keep their raw Value2 text.
                    text = docRange.Text == "" ? "" :
                        field.DataType == "DateTime" || field.DataType == "ExactDateTime"
                                ? DateTime.FromOADate(number).ToString("dd MMM yyy hh:mm tt")
                                : DateTime.FromOADate(number).ToString("dd MMM yyyy");
                }
            }

            if (field.BaseDataType == "Boolean")
            {
                // Matching ignores case. Null, "", "null" and "false" all become "False", "true"
                // becomes "True", and any other value is left as it is.
                if (field.Value == null || field.Value.ToLower() == "false" || field.Value == "" || field.Value.ToLower() == "null")
                {
                    field.Value = "False";
                }
                else if (field.Value.ToLower() == "true")
                {
                    field.Value = "True";
                }
            }

            if (field.BaseDataType == "Boolean")
            {
                // An empty boolean cell is filled with the normalised field value. That value is
                // then used as the text, so the comparison sees a match.
                if (text == "")
                {
                    docRange.Value2 = field.Value;
                    text = field.Value;
                }
            }

            return text;
        }

        /// <summary>
        /// Uses the same date formatting as PrepareDocTextForConflictCheck, but only for Date and
        /// DateTime. It does not map "1", does not touch booleans, and does not change the cell or
        /// the field.
        /// </summary>
        private string ChangeDateFormat(Excel.Range docRange, FieldBase field)
        {
            string text = docRange.Value2 == null ? "" : docRange.Value2.ToString();
            if (field.DataType == "Date" || field.DataType == "DateTime")
            {
                double number;
                if (double.TryParse(text, out number))
                {
                    text = docRange.Text == "" ? "" : field.DataType == "DateTime" ? DateTime.FromOADate(number).ToString("dd MMM yyy hh:mm tt") : DateTime.FromOADate(number).ToString("dd MMM yyyy");
                }
            }
            return text;
        }

        /// <summary>
        /// Returns every series value of each chart, keyed by a name with the sheet prefix removed.
        /// As a side effect, it appends each chart not already present to the caller's charts list.
        /// </summary>
        public Dictionary<String, List<Object>> GetChartValues(Excel.Workbook workbook, List<Excel.Chart> charts)
        {
            var chartValues = new Dictionary<string, List<Object>>();
            foreach (Excel.Worksheet sheet in workbook.Worksheets)
            {
                foreach (var shape in sheet.ChartObjects())
                {
                    var cht = shape.Chart as Excel.Chart;
                    if (cht != null)
                    {
                        // The caller's list gathers charts across calls, so one already seen is
                        // not added again.
                        if (!charts.Contains(cht))
                            charts.Add(cht);
                        var values = new List<Object>();
                        Excel.SeriesCollection series = (Excel.SeriesCollection)cht.SeriesCollection();
                        // SeriesCollection is 1-based. The values of every series are appended in
                        // series order into one flat list, so the series boundaries are lost.
                        for (int i = 1; i <= series.Count; i++)
                        {
                            foreach (Object valuesValue in (Array)series.Item(i).Values)
                            {
                                values.Add(valuesValue);
                            }
                        }
                        // Only the first occurrence of the sheet name is removed, together with
                        // the one character that follows it. For example, "Sheet1 Chart 1" on
                        // sheet "Sheet1" becomes "Chart 1". A name without the sheet name is used
                        // unchanged.
                        var location = cht.Name.IndexOf(sheet.Name, StringComparison.Ordinal);
                        string key = location < 0 ? cht.Name : cht.Name.Remove(location, sheet.Name.Length + 1);
                        // If two charts reduce to the same key, the first one's values are kept
                        // and the later ones are dropped.
                        if (!chartValues.ContainsKey(key))
                            chartValues.Add(key, values);
                    }
                }
            }
            return chartValues;
        }

        /// <summary>
        /// Brings the ribbon in line with the given workbook. The IDs come from document
        /// properties, and a missing or unconvertible property is turned to an int by
        /// Utils.ConvertToInt. Dropdown items are matched by comparing their Tag strings with these
        /// IDs.
        /// </summary>
        public void SetupMainRibbon(Excel.Window Wn, Excel.Workbook workbook)
        {
            try
            {
                // If this call throws, the fallback renames labels through the first registered
                // ribbon. It does so only when that ribbon's type full name is exactly
                // "DorveRo.MainRibbon".
                Globals.Ribbons.MainRibbon.shared.RenameLabels();
            }
            catch
            {
                if (Globals.Ribbons.Base.Count > 0 && Globals.Ribbons.Base[0].GetType().FullName == "DorveRo.MainRibbon")
                {
                    ((MainRibbon)Globals.Ribbons.Base[0]).shared.RenameLabels();
                }
            }
            int reportTemplateID = Utils.ConvertToInt(DocumentHelper.ReadDocumentProperty(workbook, "ReportTemplateID"));
            int jobID = Utils.ConvertToInt(DocumentHelper.ReadDocumentProperty(workbook, "JobID"));
            int scenarioID = Utils.ConvertToInt(DocumentHelper.ReadDocumentProperty(workbook, "ScenarioID"));
            string valuerID = DataSetHelper.GetValuerID(jobID);
            WorkbookData workbookData = null;
            // Per-workbook data is keyed as "job-template", so job 42 with template 7 looks up
            // "42-7". If there is no entry, workbookData stays null.
            if (_workbookData.ContainsKey(jobID + "-" + reportTemplateID))
            {
                workbookData = _workbookData[jobID + "-" + reportTemplateID];
            }
            if (reportTemplateID > 0)
            {
                if (jobID > 0)
                {
                    if (Globals.Ribbons.MainRibbon.cboValuers.Items.Count > 0)
                    {
                        // An empty valuer ID selects the first valuer and loads jobs with the
                        // empty ID. Otherwise the matching valuer is selected and its jobs are
                        // loaded before the job list is searched below.
                        if (valuerID.Length > 0)
                        {
                            var indexValuer = 0;
                            foreach (RibbonDropDownItem item in Globals.Ribbons.MainRibbon.cboValuers.Items)
                            {
                                if (item.Tag.ToString() == valuerID)
                                {
                                    Globals.Ribbons.MainRibbon.cboValuers.SelectedItemIndex = indexValuer;
                                    Globals.Ribbons.MainRibbon.shared.LoadJobs(valuerID, 0);
                                    break;
                                }
                                indexValuer++;
                            }
                        }
                        else
                        {
                            Globals.Ribbons.MainRibbon.cboValuers.SelectedItemIndex = 0;
                            Globals.Ribbons.MainRibbon.shared.LoadJobs(valuerID, 0);
                        }
                    }

                    // This loop has no break, so if several job items share the tag, the last one
                    // stays selected. The template dropdown is enabled only when some item
                    // matches.
                    var indexJob = 0;
                    foreach (RibbonDropDownItem item in Globals.Ribbons.MainRibbon.cboJobs.Items)
                    {
                        if (item.Tag.ToString() == jobID.ToString())
                        {
                            Globals.Ribbons.MainRibbon.cboJobs.SelectedItemIndex = indexJob;
                            Globals.Ribbons.MainRibbon.cboTemplate.Enabled = true;
                        }
                        indexJob++;
                    }
                    var rTemplate = LookupHelper.GetReportTemplateName(reportTemplateID.ToString());
                    if (rTemplate.Length > 0 && Globals.Ribbons.MainRibbon.cboTemplate.Items.Count > 0)
                    {
                        var index = 0;
                        foreach (RibbonDropDownItem item in Globals.Ribbons.MainRibbon.cboTemplate.Items)
                        {
                            // The template lookup result is split on '^', and its second part is
                            // the value compared with item tags. A result that is not empty must
                            // therefore contain '^'.
                            if (item.Tag.ToString() == rTemplate.Split('^')[1])
                            {
                                Globals.Ribbons.MainRibbon.cboTemplate.SelectedItemIndex = index;
                            }
                            index++;
                        }
                    }
                    Globals.Ribbons.MainRibbon.btnGenerateReport.Enabled = true;
                    Globals.Ribbons.MainRibbon.btnQA.Enabled = true;
                    Globals.Ribbons.MainRibbon.cboScenarios.Enabled = true;
                    // Scenarios are loaded for the job before the loop below searches them. A
                    // scenario ID of 0 or less leaves whatever selection LoadScenarios produced.
                    Globals.Ribbons.MainRibbon.shared.LoadScenarios(jobID);
                    if (scenarioID > 0 && Globals.Ribbons.MainRibbon.cboScenarios.Items.Count > 0)
                    {
                        var indexScenario = 0;
                        foreach (RibbonDropDownItem item in Globals.Ribbons.MainRibbon.cboScenarios.Items)
                        {
                            if (item.Tag.ToString() == scenarioID.ToString())
                            {
                                Globals.Ribbons.MainRibbon.cboScenarios.SelectedItemIndex = indexScenario;
                                break;
                            }
                            indexScenario++;
                        }
                    }
                    Globals.Ribbons.MainRibbon.grpJobs.Visible = true;
                    Globals.Ribbons.MainRibbon.btnShowHide.Visible = true;
                    // The "Show" image and HidePanels = false are set only when both task panes
                    // exist and are visible. A missing entry, a missing pane or a hidden pane
                    // falls to the else branch.
                    if (workbookData?.LeftTaskPane != null && workbookData.LeftTaskPane.Visible && workbookData.RightTaskPane != null && workbookData.RightTaskPane.Visible)
                    {
                        Globals.Ribbons.MainRibbon.btnShowHide.Image = Resources.Show;
                        Globals.Ribbons.MainRibbon.shared.HidePanels = false;
                    }
                    else
                    {
                        Globals.Ribbons.MainRibbon.btnShowHide.Image = Resources.Hide;
                        Globals.Ribbons.MainRibbon.shared.HidePanels = true;
                    }
                }
                else
                {
                    // A template with no job resets every list to its first item and disables the
                    // report, template, scenario and QA controls.
                    Globals.Ribbons.MainRibbon.btnShowHide.Visible = true;
                    Globals.Ribbons.MainRibbon.cboJobs.SelectedItemIndex = 0;
                    if (Globals.Ribbons.MainRibbon.cboTemplate.Items.Count > 0)
                    {
                        Globals.Ribbons.MainRibbon.cboTemplate.SelectedItemIndex = 0;
                    }
                    if (Globals.Ribbons.MainRibbon.cboScenarios.Items.Count > 0)
                    {
                        Globals.Ribbons.MainRibbon.cboScenarios.SelectedItemIndex = 0;
                    }

                    Globals.Ribbons.MainRibbon.btnGenerateReport.Enabled = false;
                    Globals.Ribbons.MainRibbon.cboTemplate.Enabled = false;
                    Globals.Ribbons.MainRibbon.cboScenarios.Enabled = false;
                    Globals.Ribbons.MainRibbon.btnQA.Enabled = false;
                }
            }
            else
            {
                // Without a template, report generation, QA and scenarios are disabled and QA is
                // unchecked, whatever the job is.
                Globals.Ribbons.MainRibbon.grpJobs.Visible = true;
                Globals.Ribbons.MainRibbon.btnGenerateReport.Enabled = false;
                Globals.Ribbons.MainRibbon.btnQA.Enabled = false;
                Globals.Ribbons.MainRibbon.btnQA.Checked = false;
                Globals.Ribbons.MainRibbon.cboScenarios.Enabled = false;
                Globals.Ribbons.MainRibbon.btnShowHide.Visible = false;
                if (jobID == 0)
                {
                    if (Globals.Ribbons.MainRibbon.cboValuers.Items.Count > 0)
                    {
                        // With no job in the workbook, the jobs list is rebuilt from whichever
                        // valuer is currently selected on the ribbon.
                        valuerID = Globals.Ribbons.MainRibbon.cboValuers.SelectedItem.Tag.ToString();
                        Globals.Ribbons.MainRibbon.shared.LoadJobs(valuerID, 0);
                    }
                    if (Globals.Ribbons.MainRibbon.cboJobs.Items.Count > 0)
                    {
                        Globals.Ribbons.MainRibbon.cboJobs.SelectedItemIndex = 0;
                    }
                    if (Globals.Ribbons.MainRibbon.cboTemplate.Items.Count > 0)
                    {
                        Globals.Ribbons.MainRibbon.cboTemplate.SelectedItemIndex = 0;
                    }
                    if (Globals.Ribbons.MainRibbon.cboScenarios.Items.Count > 0)
                    {
                        Globals.Ribbons.MainRibbon.cboScenarios.SelectedItemIndex = 0;
                    }
                    Globals.Ribbons.MainRibbon.btnGenerateReport.Enabled = false;
                    Globals.Ribbons.MainRibbon.cboTemplate.Enabled = false;
                    Globals.Ribbons.MainRibbon.cboScenarios.Enabled = false;
                    Globals.Ribbons.MainRibbon.btnQA.Enabled = false;
                }
                else
                {
                    // When there is a job but no template, a selection is reset only when its
                    // index is 0 or below. Any choice the user has already made further down a
                    // list is kept.
                    if (Globals.Ribbons.MainRibbon.cboJobs.Items.Count > 0 && Globals.Ribbons.MainRibbon.cboJobs.SelectedItemIndex <= 0)
                    {
                        Globals.Ribbons.MainRibbon.cboJobs.SelectedItemIndex = 0;
                    }
                    if (Globals.Ribbons.MainRibbon.cboTemplate.Items.Count > 0 && Globals.Ribbons.MainRibbon.cboTemplate.SelectedItemIndex <= 0)
                    {

                        Globals.Ribbons.MainRibbon.cboTemplate.SelectedItemIndex = 0;
                    }
                    if (Globals.Ribbons.MainRibbon.cboScenarios.Items.Count > 0 && Globals.Ribbons.MainRibbon.cboScenarios.SelectedItemIndex <= 0)
                    {
                        Globals.Ribbons.MainRibbon.cboScenarios.SelectedItemIndex = 0;
                    }
                }
            }
            // The tools group is shown only when both the template ID and the job ID are positive.
            if (reportTemplateID > 0 && jobID > 0)
            {
                Globals.Ribbons.MainRibbon.grpTools.Visible = true;
            }
            else
            {
                Globals.Ribbons.MainRibbon.grpTools.Visible = false;
            }
        }

        /// <summary>
        /// Takes the client offline only when a client exists and is connected; otherwise the call
        /// does nothing.
        /// </summary>
        public void BusStop()
        {
            if (_client != null && _client.IsConnected)
                _client.GoOffline();
        }

        /// <summary>
        /// This is true when the first and last ordinal matches start at different places, meaning
        /// there are at least two occurrences. For example, "abcab" with "ab" finds 0 and 3, which
        /// gives true. Overlapping matches count, so "aaa" with "aa" finds 0 and 1, which also
        /// gives true.
        /// </summary>
        private bool MoreThanOnce(string full, string part)
        {
            var first = full.IndexOf(part, StringComparison.Ordinal);
            return first != -1 && first != full.LastIndexOf(part, StringComparison.Ordinal);
        }

        /// <summary>
        /// The image is decoded only to read the pixel size of its first frame. The picture is
        /// embedded rather than linked, and placed with its top-left corner at the range's
        /// top-left.
        /// </summary>
        public void InsertImage(string path, Excel.Range range)
        {
            System.Windows.Media.Imaging.BitmapDecoder bitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder.Create(new Uri(path),
              System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
              System.Windows.Media.Imaging.BitmapCacheOption.Default);
            // AddPicture takes its sizes in points, but pixel counts are passed in directly. An
            // 800×600-pixel image is therefore placed 800 by 600 points.
            range.Worksheet.Shapes.AddPicture(path,
              Microsoft.Office.Core.MsoTriState.msoFalse,
              Microsoft.Office.Core.MsoTriState.msoCTrue,
              range.Left, //x-position
              range.Top, //y-position
              bitmapDecoder.Frames[0].PixelWidth, //width
              bitmapDecoder.Frames[0].PixelHeight);//height
        }

        /// <summary>
        /// Every picture goes at the top-left of the window's current selection, not where the drop
        /// happened.
        /// </summary>
        private void ImageDragged(VPObject obj)
        {
            Excel.Range range = Application.ActiveWindow.RangeSelection;

            if (obj is Photo photo)
            {
                // A photo whose file no longer exists is skipped and nothing is inserted for it.
                if (System.IO.File.Exists(photo.ImagePath))
                {
                    InsertImage(photo.ImagePath, range);
                }
            }

            if (obj is VPDocument doc)
            {
                // Each page image of a document is inserted at the same position, so later pages
                // are stacked on top of earlier ones.
                foreach (var path in doc.AllPagesPaths)
                {
                    InsertImage(path, range);
                }
            }

        }

        /// <summary>
        /// Handles a multi-item drop by inserting each object in list order, all at the same
        /// selection.
        /// </summary>
        private void ImageDragged(List<VPObject> obj)
        {
            foreach (var o in obj)
            {
                ImageDragged(o);
            }
        }
    }
}
