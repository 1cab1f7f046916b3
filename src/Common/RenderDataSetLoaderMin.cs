/*
 * Creates a render workbook from a template file, prepares its sheets, ribbon and panels, collects
 * its named-range merge fields into a table, and saves it to an upload folder before queuing it
 * for upload. LoadRenderFile creates the workbook and LoadRenderFileVariables readies it and the
 * add-in UI for a job, scenario and template. PopulateTableWithNamedRanges reads dot-separated
 * names starting with "AF" into docMergeFieldsDataTable. ExtractBookmarks takes the job
 * identifiers from custom document properties and hands the workbook to AutoSave. Shared add-in
 * state passes through Globals.ThisAddIn flags such as SkipControlEvents and SilentSave, and a
 * small static scheduler keeps a list of workbooks queued for formula calculation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using TalvaVex.Forms;
using System.Windows.Forms;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Properties;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;
using System.Reflection;
using System.Data.SqlServerCe;
using System.Globalization;

namespace TalvaVex.Common
{
    public class RenderDataSetLoaderMin
    {
        /// <summary>
        /// Activates the workbook, unhides every sheet and moves blank sheets to the end, selects
        /// the first sheet unless getJobs is true, then formats the job menu and ribbon and builds
        /// the panels for the given job, scenario and template.
        /// </summary>
        public static void LoadRenderFileVariables(Excel.Workbook currentExcelDoc,
            int JobId, int ScenarioId, int ReportTemplateID, DataTable DocMergeFieldsDataTable, bool getJobs)
        {
            #region Load Hidden Sheet
           

            try
            {
                // A failed activation is published but not rethrown, so sheet preparation still
                // runs.
                currentExcelDoc.Activate();
            }
            catch (Exception ex)
            {
                ExceptionPublisher.PublishEx(ex, false);
            }
            foreach (Excel.Worksheet xlSheet in currentExcelDoc.Sheets)
            {
                // Names are upper-cased before comparing, so "Blank Sheet" and "BLANK SHEET" both
                // match; a matched sheet is moved after the sheet that is last in the collection.
                if (xlSheet.Name.ToUpper() == "MAIN BLANK SHEET" || xlSheet.Name.ToUpper() == "BLANK SHEET" )
                {
                    xlSheet.Move(Type.Missing, currentExcelDoc.Sheets[currentExcelDoc.Sheets.Count]);

                }
                // Every sheet ends visible, whether or not it was moved.
                xlSheet.Visible = Excel.XlSheetVisibility.xlSheetVisible;
            }
            try
            {
                // A failure while selecting the first sheet is logged and ignored.
                if (getJobs == false)
                {
                    
                    dynamic ws = currentExcelDoc.Sheets[1];
                    ws.select();
                }
            }
            catch (Exception ex)
            {

                ExceptionPublisher.PublishEx(ex, false);
            }
            #endregion


                JobMenuRibbon.FormatJobMenu(true);

            try {
                // Errors from activating the tab are swallowed, so a missing tab does not stop
                // panel setup.
                Globals.Ribbons.MainRibbon.Tabs[0].RibbonUI.ActivateTab("VPRibbon"); 
            } catch { }
            
            Globals.Ribbons.MainRibbon.btnShowHide.Visible = true;
            Globals.Ribbons.MainRibbon.btnShowHide.Image = Resources.Show;



            // SkipControlEvents is true only while SetupPanels runs and is set back to false right
            // after it.
            Globals.ThisAddIn.SkipControlEvents = true;
            Globals.ThisAddIn.Application.StatusBar = Resources.TextConstructingLeftRightPanels;
            Globals.ThisAddIn.SetupPanels(JobId, ScenarioId, ReportTemplateID, Globals.ThisAddIn.Application.ActiveWindow);
            Globals.ThisAddIn.SkipControlEvents = false;
            Globals.ThisAddIn.SilentSave = false;

        }

        public static Excel.Workbook LoadRenderFile(string RenderFilePath)
        {
            // Workbooks.Add with a path creates a new workbook based on that file as a template,
            // rather than opening the file itself for editing.
            return Globals.ThisAddIn.Application.Workbooks.Add(RenderFilePath);
        }

      
        /// <summary>
        /// A name needs at least seven dot-separated parts and "AF" as the first part. The parts
        /// are read as: 1 control id, 2 field id, 3 table, 4 subreport, 5 field, 6 template column.
        /// For example, "AF.12.34.Valuations.5.Price.7" gives control id 12, field id 34, table
        /// Valuations and field Price.
        /// </summary>
        public static void PopulateTableWithNamedRanges(Excel.Workbook currentExcelDoc, DataSet dsMerge, ref DataTable docMergeFieldsDataTable)
        {
            foreach (Excel.Name namedRange in currentExcelDoc.Names)
            {
               string[] NamedRangeNameComponents = namedRange.Name.Split('.');

                if (NamedRangeNameComponents.Length < 7)
                    continue;

                if (NamedRangeNameComponents[0] != "AF")
                    continue;

                string TableName = NamedRangeNameComponents[3];
                string FieldName = NamedRangeNameComponents[5];
                string FieldValue = string.Empty;

                string dsTableName = string.Empty;

                // "valuations" is matched case-insensitively and resolved by searching dsMerge for
                // a table that holds the field; any other table name is mapped through
                // DataSetHelper.
                if (TableName.ToLower() == "valuations")
                {
                    dsTableName = GetValuationTableName(FieldName, dsMerge);
                }
                else
                    dsTableName = DataSetHelper.GetRealTableName(TableName);

                if (dsTableName != null) {
                    string KeyFieldName = DataSetHelper.GetKeyFieldName(dsTableName);
                }
                string SubreportID = NamedRangeNameComponents[4];
                string ReportTemplateColumnID = NamedRangeNameComponents[6];
                try {
                    // Names whose range no longer resolves are skipped. An exception while reading
                    // a name is logged with that name, and the loop goes on to the next name.
                    if (namedRange.RefersToRange != null)          //Fix for named ranges removed from sheet
                    {
                        FieldValue = Utils.ConvertToString(namedRange.RefersToRange.Value);

                        int controlId = Utils.ConvertToInt(NamedRangeNameComponents[1]);
                        int fieldId = Utils.ConvertToInt(NamedRangeNameComponents[2]);

                        // Only names whose control and field ids both convert to positive numbers
                        // add a row.
                        if (controlId > 0 && fieldId > 0) {
                            // Example: a Value of "=Sheet1!$B$4" becomes addr = ["Sheet1", "B4"].
                            string[] addr = namedRange.Value.Replace("=", "")
                                       .Replace("$", "")
                                       .Split('!');

                            // Values are added by position, so the table's columns must be in this
                            // order: control id, field id, full name, cell value as text, sheet
                            // name, address without $, and the raw address after "!" (for example
                            // "$B$4").
                            docMergeFieldsDataTable.Rows.Add(controlId,
                                                             fieldId,
                                                             namedRange.Name.ToString(),
                                                             FieldValue,
                                                             addr[0],
                                                             addr[1],
                                                             namedRange.Value.Split('!')[1]
                                                             );
                        }
                    }
                } catch(Exception ex) {
                    VPLogger.Debug("Unable to process named range: " + namedRange.Name);
                    ExceptionPublisher.PublishEx(ex);
                }
                
            }
        }
        /// Reads ReportTemplateID, JobId and ScenarioId from the document properties,
        /// saves the workbook in the UploadDocuments folder and queues it for upload.
        public static bool ExtractBookmarks(Excel.Workbook currentExcelDoc,bool DocClose)
        {
            bool subReportGenerated = false;
            try
            {
                int JobId = 0;
                int ScenarioId = 0;
                int ReportTemplateID = 0;

                // Properties are matched by exact name, so "JobID" must have that casing; any
                // property that is absent leaves its id at 0.
                foreach (Office.DocumentProperty docProp in currentExcelDoc.CustomDocumentProperties)
                {
                    switch (docProp.Name)
                    {
                        case "ReportTemplateID":
                            ReportTemplateID = Utils.ConvertToInt(docProp.Value);
                            break;
                        case "JobID":
                            JobId = Utils.ConvertToInt(docProp.Value);
                            break;
                        case "ScenarioID":
                            ScenarioId = Utils.ConvertToInt(docProp.Value);
                            break;
                    }
                }

                // Without a JobID the workbook is neither saved nor queued.
                if (JobId == 0)
                    return false;

                Globals.ThisAddIn.SilentSave = true;
                // SilentSave is true only while AutoSave runs. AutoSave returns an empty path on
                // failure, so the upload is queued only after a successful save.
                string filePath = AutoSave(currentExcelDoc, ReportTemplateID.ToString(),
                                           Settings.RootDirectory + "UploadDocuments");
                Globals.ThisAddIn.SilentSave = false;

                //queue for upload 
                if (filePath.Length > 0)
                    ElbeZo_Office_Plugin_Library.Synchronization.SyncStarter.UploadSubreport(JobId, ReportTemplateID, ScenarioId, filePath);
            }
            catch (Exception ex)
            {
                ExceptionPublisher.PublishEx(ex,true);
            }
            return subReportGenerated;
        }

        /// <summary>
        /// Saves the workbook under FullPath as fileName, or as a new GUID when fileName is null,
        /// and returns the full saved path. For example, with a null fileName and a non-macro
        /// template the result is FullPath\&lt;guid&gt;.XLSX. Any exception is published and an
        /// empty string is returned.
        /// </summary>
        public static string AutoSave(Excel.Workbook currentExcel, string ReportTemplateID, string FullPath, string fileName = null)
        {
            //Check if directory exists if not create it
            if (!Directory.Exists(FullPath))
                Directory.CreateDirectory(FullPath);

            string filePath = "";
            try
            {
                if (!Directory.Exists(FullPath))
                    Directory.CreateDirectory(FullPath);
                if (fileName != null)
                    FullPath = Path.Combine(FullPath, fileName);
                else
                    FullPath = Path.Combine(FullPath, Guid.NewGuid().ToString());

                // An empty template id skips the macro check and always yields .XLSX.
                if (!string.IsNullOrEmpty(ReportTemplateID) && Essential.IsMacroExcel(ReportTemplateID))
                    {
                        filePath = FullPath + ".XLSM";
                        currentExcel.SaveAs(filePath,
                                            Excel.XlFileFormat.xlOpenXMLWorkbookMacroEnabled,
                                            Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                            Excel.XlSaveAsAccessMode.xlNoChange, Missing.Value, Missing.Value,
                                            Missing.Value, Missing.Value, Missing.Value);
                    }
                    else
                    {
                        filePath = FullPath + ".XLSX";
                        // FileFormat is passed as Missing.Value, so Excel chooses the format
                        // instead of this code.
                        currentExcel.SaveAs(filePath,
                                            Missing.Value,
                                            Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                            Excel.XlSaveAsAccessMode.xlNoChange, Missing.Value, Missing.Value,
                                            Missing.Value, Missing.Value, Missing.Value);
                    }
            }
            catch (Exception ex)
            {
                ExceptionPublisher.PublishEx(ex, true);
                filePath = "";
            }
            return filePath;
        }

        #region Helper Methods
        /// <summary>
        /// Returns the first table whose name contains "Valuations" (case-sensitive) and that has a
        /// column named ColumnName; if none matches, it falls back to "Valuations". For example,
        /// with tables Valuations1 and Valuations2 where only the second has the column, the result
        /// is "Valuations2".
        /// </summary>
        private static string GetValuationTableName(string ColumnName, DataSet Tables)
        {
                string tableName = "Valuations";

                foreach (DataTable dt in Tables.Tables)
                {
                    if (dt.TableName.Contains("Valuations") && dt.Columns.Count > 0)
                        if (dt.Columns[ColumnName] != null)
                        {
                            tableName = dt.TableName;
                            break;
                        }
                }
                return tableName;

        }
        #endregion
    }
    

    #region Essential public classes
    
    /// <summary>
    /// Keeps static, process-wide state: the time of the last logged activity and the workbooks
    /// queued for formula calculation.
    /// </summary>
    internal static class VPTaskSheduler
    {
        private static DateTime time = DateTime.Now;
        private static List<Microsoft.Office.Interop.Excel.Workbook> calcTasks = new List<Microsoft.Office.Interop.Excel.Workbook>();

        public enum TaskType
        {
            CalcFormulas
        }

        public static void LogActivity(string message, Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            // Only the timestamp is updated; the message, workbook and sheet are not stored.
            time = DateTime.Now;

        }

        public static void AddTask(TaskType type, Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet sheet = null)
        {
            switch (type)
            {
                case TaskType.CalcFormulas:
                    // A workbook that is already queued is not added twice.
                    if(!calcTasks.Contains(wb))
                        calcTasks.Add(wb);
                    break;
            }

        }

        /// <summary>
        /// Works on an array copy because removing items from calcTasks while enumerating it
        /// directly would throw InvalidOperationException. Each task present when the copy was made
        /// is removed from the queue.
        /// </summary>
        public async static void RunTasks()
        {
            if (calcTasks.Count > 0)
            {
                //make copy
                var tasks = calcTasks.ToArray();
                
                foreach (var task in tasks)
                {
                    calcTasks.Remove(task);

                }
            }
           
        }
    }

    #endregion
}
