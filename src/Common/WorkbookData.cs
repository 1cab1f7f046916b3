/*
 * Holds the add-in's state for one open workbook: the workbook itself, a hidden read-only copy of
 * its report template, the task panes and view models, and caches built from the workbook's
 * defined names. The constructor finds the template file in the ReportTemplates table and opens it
 * hidden. It also snapshots each sheet's size by code name and scans "AF" names for the highest
 * control number. CollectChuncksNCharts then fills ExcelCharts and ExcelChunkAndChartValues, and
 * GetExcelChunks sorts names into data-field chunks, vpTable sub-objects per sheet and "so_"
 * repeat blocks. VPWorksheetTracker compares a sheet's used rows and columns with its last
 * snapshot to report additions or deletions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TalvaVex.Models;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace TalvaVex.Common
{
    public class WorkbookData
    {
        /// <summary>
        /// Largest number found in the second dot-separated part of the names starting with "AF";
        /// it starts at 0 and only the constructor sets it.
        /// </summary>
        public int highestCellID;
        public Excel.Workbook Workbook { get; set; }
        public Excel.Workbook Template { get; set; }
        public string JobId { get; set; }
        public string TemplateId { get; set; }
        public TreePanelModelExcel TreePanelModel { get; set; }
        public TreePanelViewModel TreePanelViewModel { get; set; }
        public EditorModel EditorModel { get; set; }

        public EditPanelVM EditPanelVM { get; set; }
        public Microsoft.Office.Tools.CustomTaskPane LeftTaskPane { get; set; }
        public Microsoft.Office.Tools.CustomTaskPane RightTaskPane { get; set; }
        public Microsoft.Office.Core.CommandBar cb;
        public Dictionary<string, string> NamedRangeValues { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, RangeData> SelectedRanges { get; set; } = new Dictionary<string, RangeData>(); // This dictionary is to store selected ranges against their query ids. It is important as the same range can be the result of more than one query. For example, the Date field shown at the top of every value reports appears for a customer and for each item in the report. Therefore, the Date field range is result of Customer query as well as each of all items queries.
        /// <summary>
        /// GetExcelChunks fills this with Add, so a name that is already present makes Add throw
        /// for that name; the exception is caught in the loop and passed to PublishEx.
        /// </summary>
        public Dictionary<string, Excel.Range> ExcelChunks { get; set; } = new Dictionary<string, Excel.Range>();
        public List<Excel.Range> VPRanges = new List<Excel.Range>();
        public List<RangeData> VPRangeData = new List<RangeData>();

        public List<Excel.Chart> ExcelCharts { get; set; } = new List<Excel.Chart>();
        /// <summary>
        /// Holds each chunk's Value2 list, in the order the Cells collection enumerates them,
        /// together with the entries returned by GetChartValues. GetExcelCharts replaces the whole
        /// dictionary with a merged copy.
        /// </summary>
        public Dictionary<string, List<Object>> ExcelChunkAndChartValues { get; set; } = new  Dictionary<string, List<Object>>();

        public Dictionary<string, string> names2Tags = new Dictionary<string, string>();
        public Dictionary<string, int> WorksheetRows = new Dictionary<string, int>();
        public Dictionary<string, int> WorksheetColumns = new Dictionary<string, int>();
        public Dictionary<string, Dictionary<string, VPCell>> vpRightBacks = new Dictionary<string, Dictionary<string, VPCell>>();
        /// <summary>
        /// Keyed by the full "so_" name. Only the first call that succeeds for a name stores an
        /// entry; later calls keep it.
        /// </summary>
        public Dictionary<string, WorkbookData.RepeatBlockNames> vpRanges = new Dictionary<string, WorkbookData.RepeatBlockNames>();
        public VPWorksheetTracker WorksheetTracker = new VPWorksheetTracker();
        /// <summary>
        /// Maps each sheet code name to its vpTable ranges, with each range pointing at the
        /// SubObject that groups it; filled at the end of GetExcelChunks.
        /// </summary>
        public Dictionary<string, Dictionary<Excel.Range, SubObject>> VPSoRanges = new Dictionary<string, Dictionary<Excel.Range, SubObject>>();

        public WorkbookData(Excel.Workbook workbook, string jobId, string templateid)
        {
            Workbook = workbook;
            JobId = jobId;
            TemplateId = templateid;

            #region Open current template in Excel Addin application
            // Quotes in the template id are doubled before it goes into the SQL literal, and null
            // becomes an empty string; the reader is closed on the throw path as well as after the
            // file name is read.
            var read = SqlCeHelper._ExecuteTableReader("SELECT * FROM ReportTemplates WITH (NOLOCK) WHERE ReportTemplateID = '" + (templateid ?? "").Replace("'", "''") + "'");
            if (!read.Read())
            {
                read.Close();
                throw new InvalidOperationException("No report template " + templateid);
            }

            // Plain string concatenation, so RootDirectory must already end with a path separator
            // for the folder name to join correctly.
            var templatePath = Settings.RootDirectory + @"ExcelTemplates\" + read["ExcelTemplateFile"];
            read.Close();
            // Opens the template with UpdateLinks 0 and ReadOnly true, then hides its first window
            // so it does not appear to the user.
            Template = Globals.ThisAddIn.Application.Workbooks.Open(templatePath, 0, true);
            Template.Windows[1].Visible = false;
            #endregion

            foreach (Excel.Worksheet sheet in workbook.Worksheets)
            {
                var name = ThisAddIn.GetSheetCodeName(sheet);
                WorksheetTracker.Update(sheet);
                // Rows.Count and Columns.Count give the full grid size, not the used area; a later
                // sheet with the same code name overwrites the entry.
                WorksheetRows[name] = sheet.Rows.Count;
                WorksheetColumns[name] = sheet.Columns.Count;
            }

            foreach (Excel.Name name in Workbook.Names)
            {
                try
                {
                    string key = name.Name;
                    // For example "AF.42.x" splits to "42", which gives 42. A name with no dot
                    // throws on index 1, and the empty catch swallows that.
                    if (key.StartsWith("AF"))
                    {
                        int controlId = key.Split('.')[1].ToInt();
                        if (controlId > highestCellID)
                            highestCellID = controlId;
                    }
                }
                catch
                {
                }

            }
        }

        /// <summary>
        /// Charts come first: GetExcelCharts rebuilds ExcelChunkAndChartValues from its current
        /// entries plus the chart values, and GetExcelChunks then adds named-range values starting
        /// at name index 1.
        /// </summary>
        public void CollectChuncksNCharts() 
        {
            ExcelCharts = GetExcelCharts();
            GetExcelChunks(1);
        }

        /// <summary>
        /// Groups the vpTable ranges that share one vpTableID; TblName is taken from the first name
        /// seen with that id.
        /// </summary>
        public class SubObject
        {
            public List<Excel.Range> ranges = new List<Excel.Range>();
            public string TblName;
            public string id;
        }

        public class RepeatBlockNames {
            public string name; // name of repeating nameRange block
            public List<string> rangeNames = new List<string>(); // the name of objects in block
        }

        // collects vpTables, dataFieldRanges, and vpRepeatBlocks from excel names
        public void GetExcelChunks(int i = 1)
        {
            // i is a 1-based index into Workbook.Names. After a retry, the recursive call resumes
            // at the name that failed instead of starting again from 1.
            var subobjects = new List<SubObject>();
            var subObjectRanges = new Dictionary<Excel.Range, SubObject>();
            try
            {
                // named.Count is read again on every pass of the loop.
                for (Excel.Names named = Workbook.Names;
                    i <= named.Count; i++)
                {
                    Excel.Name name = named.Item(i);
                    try
                    {
                        var key = name.Name;

                        string orig = key;
                        // Names with neither prefix become data-field chunks, "vpTable" names
                        // build sub-objects, and "so_" names become repeat blocks; "AF." names
                        // match no branch and are skipped.
                        if (!key.StartsWith("AF.") && !key.StartsWith("vpTable") && !key.StartsWith("so_")) // data field, 1st level collect
                        {
                            Excel.Range range = name.RefersToRange;
                            int rows_count = range.Rows.Count;
                            int cols_count = range.Columns.Count;
                            // A range wider than 63 columns or taller than 500 rows, e.g. 1x64, is
                            // skipped, so it appears neither in ExcelChunks nor in the values.
                            if (rows_count > 500 || cols_count>63) continue;                            
                            ExcelChunks.Add(key, range);
                            ExcelChunkAndChartValues.Add(key, range.Cells.Cast<Excel.Range>().Select(x => x.Value2).ToList());
                        }
                        else if (key.StartsWith("vpTable"))
                        {
                            Excel.Range range = name.RefersToRange;
                            // For example "vpTable.x.OrdersX1.12.0.0.4.1" becomes
                            // "OrdersX1.12.0.0.4.1", which gives id "12" and TblName "Orders",
                            // because the name is cut at the first 'X'.
                            key = string.Join(".", key.Split('.').Skip(2));
                            var sheetCode = ThisAddIn.GetSheetCodeName(range.Worksheet);
                            // A sheet entry is created only for a non-empty code name; the final
                            // loop depends on it existing.
                            if (sheetCode.Length > 0 && !VPSoRanges.ContainsKey(sheetCode)) VPSoRanges.Add(sheetCode, new Dictionary<Excel.Range, SubObject>());

                            bool found = false;
                            // tableName.vpTableID.posX.posY.width.height
                            for (int k = 0; k < subobjects.Count; k++)
                            {
                                // Linear search by id; a range whose id has not been seen yet
                                // creates a new SubObject below.
                                if (subobjects[k].id == key.Split('.')[1])
                                {
                                    subobjects[k].ranges.Add(range);
                                    found = true;
                                    subObjectRanges.Add(range, subobjects[k]);
                                    break;
                                }
                            }
                            if (!found)
                            {
                                var subobject = new SubObject() { id = key.Split('.')[1], TblName = key.Split('.')[0].Split('X')[0] };
                                subobject.ranges.Add(range);
                                subobjects.Add(subobject);
                                subObjectRanges.Add(range, subobject);
                            }
                        } else if (orig.StartsWith("so_")) // repeat block case
                        {
                            // Placeholder names are skipped entirely.
                            if (orig.Contains("_placeholder")) continue;

                            if (!vpRanges.ContainsKey(orig))
                            {
                                // Only the block's first row is read, and a row of more than 500
                                // cells skips the block.
                                Excel.Range firstRow = name.RefersToRange.Rows[1];
                                if (firstRow.Cells.Count > 500) continue;

                                var block = new WorkbookData.RepeatBlockNames() { name = orig };
                                try
                                {
                                    foreach (Excel.Range c in firstRow.Cells)
                                    {
                                        try
                                        {
                                            // Each cell in the row gets one entry, so rangeNames
                                            // lines up with the columns. For example, a 3-cell row
                                            // where only the middle cell is named "X" gives "",
                                            // "X", "".
                                            string cellName = c.Name.Name;
                                            if (cellName == null) cellName = "";
                                            
                                                block.rangeNames.Add(cellName);
                                        }
                                        catch
                                        {
                                            block.rangeNames.Add("");
                                        }
                                    }
                                    // If the loop throws outside the inner catch, the block is not
                                    // stored, so a later call can try it again.
                                    vpRanges.Add(orig, block);
                                }
                                catch { }
                            }
                        }
                    }
                    catch (Exception ex) when (ex.HResult != -2147417846)
                    {
                        // Errors are published per name so one bad name does not stop the loop.
                        // Exceptions with that HResult are excluded here and reach the outer
                        // handler.
                        ex.PublishEx();
                    }
                }

            }
            catch (Exception ex)
            {
                if (ex.HResult==-2147417846) {//during copy and paste operation
                    // Waits one second and calls itself from the same index. The recursive call
                    // keeps its own subobjects and subObjectRanges and adds them to VPSoRanges
                    // itself. This call then adds the ranges it read before the failure.
                    System.Threading.Thread.Sleep(1000);
                    GetExcelChunks(i);
                }
                else {
                    throw;
                }
            }
            foreach (var item in subObjectRanges)
            {
                var sheetCode = ThisAddIn.GetSheetCodeName(item.Key.Worksheet);
                // The sheet key exists because it was created when the range was read. Adding the
                // same Range key again throws.
                if (sheetCode.Length > 0) VPSoRanges[sheetCode].Add(item.Key, item.Value);
            }
        }

        /// <summary>
        /// The returned list holds only what GetChartValues adds to excel_charts. Concat followed
        /// by ToDictionary throws if a chart key is already in the dictionary.
        /// </summary>
        public List<Excel.Chart> GetExcelCharts(){
            var excel_charts = new List<Excel.Chart> ();
            ExcelChunkAndChartValues = ExcelChunkAndChartValues.Concat(
                Globals.ThisAddIn.GetChartValues(Workbook, excel_charts))
                .ToDictionary(x => x.Key, x => x.Value);
            
            return excel_charts;
        }

        public int NumberOfAFFields
        {
            get
            {
                // If the stored count is 0, the getter scans every name with more than two dot
                // parts, whatever its prefix, for the largest second part, and stores the result.
                // For example "AF.17.Total" gives 17. If the result is still 0, "0" is stored and
                // the scan runs again on the next read.
                var number = Convert.ToInt32(DocumentHelper.ReadDocumentProperty(Workbook, "AFFieldCount"));
                if (number == 0)
                {
                    foreach (Excel.Name name in Workbook.Names)
                    {
                        var parts = name.Name.Split('.');
                        if (parts.Length > 2)
                            if (parts[1].ToInt() > number)
                            {
                                number = parts[1].ToInt();
                            }
                    }
                    DocumentHelper.SetProperties(Workbook, "AFFieldCount", number.ToString());
                }
                return number;
            }
            set
            {
                // Writes the property only; the names are not checked.
                DocumentHelper.SetProperties(Workbook, "AFFieldCount", value.ToString());
            }
        }
        public bool SkipEvents { get; set; }
    }   // class WorkbookData

    public class VPWorksheetTracker
    {        
        private readonly WorksheetDimensionCollection _worksheetDimensions = new WorksheetDimensionCollection();
        /// <summary>
        /// The first call for a sheet stores a snapshot and returns None. Later calls compare used
        /// columns and rows with the stored snapshot and replace it. For example, going from 5 rows
        /// and 3 columns to 6 rows and 2 columns returns RowAdded and ColumnDeleted together.
        /// </summary>
        public WorksheetDimensionChange Update(Excel.Worksheet worksheet)
        {
            var sheetCode = ThisAddIn.GetSheetCodeName(worksheet);
            var newWorksheetDimension = new WorksheetDimension(worksheet, sheetCode);
            if (_worksheetDimensions.Contains(sheetCode))
            {
                var change = WorksheetDimensionChange.None;
                var currentWorksheetDimension = _worksheetDimensions[sheetCode];
                if (newWorksheetDimension.ColumnsUsed > currentWorksheetDimension.ColumnsUsed)
                    change |= WorksheetDimensionChange.ColumnAdded;
                else if (newWorksheetDimension.ColumnsUsed < currentWorksheetDimension.ColumnsUsed)
                    change |= WorksheetDimensionChange.ColumnDeleted;

                if (newWorksheetDimension.RowsUsed > currentWorksheetDimension.RowsUsed)
                    change |= WorksheetDimensionChange.RowAdded;
                else if (newWorksheetDimension.RowsUsed < currentWorksheetDimension.RowsUsed)
                    change |= WorksheetDimensionChange.RowDeleted;

                // Remove before Add keeps one entry per code name; Add with an existing key would
                // throw.
                _worksheetDimensions.Remove(sheetCode);
                _worksheetDimensions.Add(newWorksheetDimension);
                return change;
            }

            _worksheetDimensions.Add(newWorksheetDimension);
            return WorksheetDimensionChange.None;
        }

        public void Remove(Excel.Worksheet worksheet)
        {
            // KeyedCollection.Remove returns false for an unknown code name instead of throwing.
            _worksheetDimensions.Remove(worksheet.CodeName);
        }

        /// <summary>
        /// Snapshot of a sheet: the full grid size plus the row and column counts of UsedRange.
        /// </summary>
        private struct WorksheetDimension
        {
            public WorksheetDimension(Excel.Worksheet worksheet, string codeName)
                : this(codeName, worksheet.Columns.Count, worksheet.UsedRange.Columns.Count, worksheet.Rows.Count, worksheet.UsedRange.Rows.Count) { }

            public WorksheetDimension(string codeName, int columnCount, int columnsUsed, int rowCount, int rowsUsed)
            {
                CodeName = codeName;
                ColumnCount = columnCount;
                ColumnsUsed = columnsUsed;
                RowCount = rowCount;
                RowsUsed = rowsUsed;
            }

            public string CodeName;
            public int ColumnCount;
            public int ColumnsUsed;
            public int RowCount;
            public int RowsUsed;

            /// <summary>
            /// Adds each field separately; both operands must have the same CodeName.
            /// </summary>
            public static WorksheetDimension operator +(WorksheetDimension wd1, WorksheetDimension wd2)
            {
                if (wd1.CodeName != wd2.CodeName)
                    throw new InvalidOperationException("Cannot operate on distinct worksheets");

                return new WorksheetDimension(wd1.CodeName, wd1.ColumnCount + wd2.ColumnCount, wd1.ColumnsUsed + wd2.ColumnsUsed, wd1.RowCount + wd2.RowCount, wd1.RowsUsed + wd2.RowsUsed);
            }

            /// <summary>
            /// Subtracts each field separately under the same CodeName rule, so used counts can
            /// come out negative.
            /// </summary>
            public static WorksheetDimension operator -(WorksheetDimension wd1, WorksheetDimension wd2)
            {
                if (wd1.CodeName != wd2.CodeName)
                    throw new InvalidOperationException("Cannot operate on distinct worksheets");

                return new WorksheetDimension(wd1.CodeName, wd1.ColumnCount - wd2.ColumnCount, wd1.ColumnsUsed - wd2.ColumnsUsed, wd1.RowCount - wd2.RowCount, wd1.RowsUsed - wd2.RowsUsed);
            }
        }

        private class WorksheetDimensionCollection : System.Collections.ObjectModel.KeyedCollection<string, WorksheetDimension>
        {
            /// <summary>
            /// Entries are keyed by CodeName, so each code name appears once.
            /// </summary>
            protected override string GetKeyForItem(WorksheetDimension item) { return item.CodeName; }
        }
    }
}
