/*
 * Builds the add-in's command-bar buttons for adding and deleting sub-object records in a
 * workbook, and runs a field sync when a workbook is activated while online. Clicking Add stores a
 * blank record to get a new key and builds its field list. It then copies each matching named
 * block in the sheet below itself, gives the copied cells new names and registers them in the
 * WorkbookData state, and grows the table's named range. Clicking Delete asks for confirmation,
 * then removes the sheet rows and the record. Both handlers set wbData.SkipEvents while editing
 * and clear it before calling HandleChangedChunksAndCharts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Microsoft.Office.Tools.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using System.Windows.Forms;
using System.Security.Cryptography;
using ElbeZo_Office_Plugin_Library.Common;
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;
using System.Reflection;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using ElbeZo_Office_Plugin_Library.Synchronization;

namespace TalvaVex
{
    /// <summary>
    /// The Excel Add-In
    /// </summary>
    public sealed partial class ThisAddIn : IOfficePlugin
    {
        async void Application_ActivateEvent_Main(string jobId, string reportTemplateId)
        {
            // Does nothing offline. Online, SentValueChange runs only after SyncFields has
            // finished, because the sync is awaited first.
            if (Globals.Ribbons.MainRibbon.shared.Online)
            {
                await BackgroundUpdate.SyncFields();
                SentValueChange(jobId, reportTemplateId);
            }
        }



        #region Add/Delete SubObject Functions +++++++++++++++++++++++

        /// <summary>
        /// Creates the Add subobject control on the command bar
        /// </summary>
        /// <param name="so"></param>
        /// <param name="wbData"></param>
        void CreateAddSubMenu(WorkbookData.SubObject so, WorkbookData wbData)
        {
            Office.CommandBarButton cbAdd;
            // The final true is the Temporary argument of CommandBarControls.Add, so the button is
            // not saved with the command bar.
            cbAdd = (Office.CommandBarButton)wbData.cb.Controls.Add(Office.MsoControlType.msoControlButton, missing, missing, missing, true);

            string realName = ElbeZo_Office_Plugin_Library.Common.LookupHelper.GetSubObjectName(wbData.JobId, so.TblName);
            string tblName = so.TblName;

            cbAdd.Caption = Properties.Resources.TextAdd + " " + realName;
            cbAdd.Style = Office.MsoButtonStyle.msoButtonIconAndCaption;
            cbAdd.BeginGroup = true;
            // The handler captures so and wbData, so each button always acts on the sub-object and
            // workbook it was created for.
            cbAdd.Click += delegate(Office.CommandBarButton Ctrl, ref bool CancelDefault)
            {
                Dictionary<string, Excel.Range> tableRanges = new Dictionary<string, Excel.Range>();
                wbData.SkipEvents = true;
                // The query only supplies the table's schema. Its rows are cleared next and one
                // empty row is added, so an empty table still works.
                DataSet ds = SqlCeHelper._ExecDataSet("Select top 1 * from " + so.TblName);

                ds.Tables[0].TableName = so.TblName;
                ds.Tables[0].Rows.Clear();
                DataRow dr = ds.Tables[0].NewRow();
                ds.Tables[0].Rows.Add(dr);
                ds.Tables[0].Rows[0]["JobID"] = wbData.JobId;
                // The same GUID is written again into the local so_ row below, which links the two
                // inserts.
                ds.Tables[0].Rows[0]["_Record_Action"] = "A";
                string subObjectGuid = Guid.NewGuid().ToString();
                ds.Tables[0].Rows[0]["SubObjectGUID"] = subObjectGuid;

                var logTable = DataSetHelper.GetUserLogDataSet().Tables[0].Copy();
				ds.Tables.Add(logTable);
				// The log table is sent as a second table with the record. The new key comes from
				// the NewKey column of the first result row.
				int key = AddRecord(ds).Tables[0].Rows[0]["NewKey"].ToString().ToInt();

                Dictionary<Excel.Range, WorkbookData.SubObject> newSoRanges = new Dictionary<Excel.Range, WorkbookData.SubObject>();

                WorkbookData.SubObject soLocal = new WorkbookData.SubObject();
                soLocal.id = key.ToString();
                soLocal.TblName = so.TblName;

                if (so.TblName.StartsWith("so_"))
                {
                    // The ID column is the table name without its "so_" prefix plus "ID", e.g.
                    // "so_Pump" gives "PumpID". A null JobId is stored as an empty string.
                    string idColumnName = so.TblName.Substring(3) + "ID";
                    SqlCeHelper._ExecNonQuery("insert into " + so.TblName + " (" + idColumnName + ", JobID, SubObjectGUID) values('" + key + "', '" + (wbData.JobId ?? "").Replace("'", "''") + "','" + subObjectGuid + "')");
                }
                // Adding to table
                System.Data.DataTable subObjectTable = LookupHelper.GetTableFromQuery(string.Format("select top 1 * from subobjects where childTableName='{0}'", so.TblName.Replace("'", "''")), so.TblName);

                TreeBuilder treeBuilder = new TreeBuilder(wbData.JobId);
                string subObjectId = "";
                // subObjectId stays empty when no subobjects row has this childTableName.
                if (subObjectTable != null && subObjectTable.Rows.Count > 0)
                {
                    subObjectId = subObjectTable.Rows[0]["SubObjectID"].ToString();
                }
                string userType = treeBuilder.GetUserType();
                // The user type is matched exactly against these two strings; any other value
                // leaves both flags false.
                bool isMasterUser = userType == "IsMasterUser";
                bool isAdmin = userType == "IsAdmin";
                int dataEntTemplateId = LookupHelper.GetDataEntryTemplateID(wbData.JobId);

				string query = treeBuilder.CreateFieldQuery(subObjectId, dataEntTemplateId, isMasterUser, isAdmin);

                System.Data.DataTable fieldTable = LookupHelper.GetTableFromQuery(query, tblName);

                List<FieldBase> fields = new List<FieldBase>();
                List<string> mappingFields = new List<string>();
                foreach (DataRow fieldRow in fieldTable.Rows)
                {
                    // The new key is passed for all three ID arguments, so every field is bound to
                    // the new record.
                    FieldBase field = AddField(wbData.JobId, fieldRow, key.ToString(), "", key.ToString(), key.ToString(), "");
                    fields.Add(field);

                }

                // Duplicate ranges
                foreach (Excel.Name nm in Application.ActiveWorkbook.Names)
                {
                    // The outer catch silently skips any name that fails, including a duplicate
                    // key in tableRanges or a name with no RefersToRange. Errors inside the copy
                    // are shown by the inner catch.
                    try
                    {
                        string rangeName = nm.Name;
                        if (rangeName.StartsWith(so.TblName))
                        {
                            Excel.Range current = nm.RefersToRange;
                            tableRanges.Add(rangeName,current);
                            try
                            {
                                Excel.Range templateRange = wbData.Template.Names.Item(rangeName, Type.Missing, Type.Missing).RefersToRange;
                                int templateRowCount = templateRange.Rows.Count;
                                // Rows are inserted directly below the current block. Example: a
                                // block at row 10 with 3 rows and a 3-row template inserts three
                                // rows starting at row 13.
                                int insertRow = current.Row + current.Rows.Count;

                                for (int i = 0; i < templateRowCount; i++)
                                {
                                    current.Worksheet.Rows[insertRow].Insert(Excel.XlInsertShiftDirection.xlShiftDown);
                                }
                                wbData.WorksheetTracker.Update(current.Worksheet);
                                Excel.Range firstPasteCell = current.Worksheet.Cells[insertRow, templateRange.Column];

                                Excel.Range lastPasteCell = current.Worksheet.Cells[insertRow + templateRange.Rows.Count - 1, templateRange.Column + templateRange.Columns.Count - 1];

                                Excel.Range pasteRange = current.Worksheet.Cells.get_Range(firstPasteCell, lastPasteCell);

                                // The source is the template-sized area at the top-left of the
                                // current block, so only its first instance is copied. The paste
                                // area has the template's size and column.
                                Excel.Range copyStart = current.Worksheet.Cells[current.Row, current.Column];

                                Excel.Range copyEnd = current.Worksheet.Cells[current.Row + templateRange.Rows.Count - 1, current.Column + templateRange.Columns.Count - 1];
                                current.Worksheet.Cells.get_Range(copyStart, copyEnd).Copy(pasteRange);
                                soLocal.ranges.Add(pasteRange);
                                newSoRanges.Add(pasteRange, soLocal);
                                // highestCellID goes up once per copied block and once more per
                                // renamed cell, so every new name gets a unique ID.
                                wbData.highestCellID += 1;
                                int ix = 0;
                                foreach (Excel.Range cell in pasteRange)
                                {
                                    // ix walks the cells in range enumeration order. The
                                    // rangeNames list must follow the same order and hold at least
                                    // one entry per cell.
                                    string rngname = wbData.vpRanges[so.TblName].rangeNames[ix];

                                    // Only named cells without a formula are blanked, so formulas
                                    // carry over into the copy.
                                    if (!cell.HasFormula)
                                    {
                                        if (rngname.Length > 0)
                                        {
                                            cell.Value = "";
                                        }
                                    }
                                    if (rngname.Length > 0)
                                    {
                                        // Part 1 gets the new cell ID and part 4 the new key.
                                        // Example: with highestCellID at 40, "AF.7.a.b.12.c"
                                        // becomes "AF.41.a.b.<key>.c".
                                        string[] nameParts = rngname.Split('.');
                                        wbData.highestCellID += 1;
                                        nameParts[1] = wbData.highestCellID.ToString();
                                        nameParts[4] = key.ToString();
                                        rngname = string.Join(".", nameParts);
                                        cell.Name = rngname;

                                        if (rngname.StartsWith("AF."))
                                        {
                                            object val = cell.Value2;

                                            if (val == null)
                                            {
                                                val = "";
                                            }
                                            // Adding a name that is already present throws, and
                                            // the inner catch shows that error as a message.
                                            wbData.NamedRangeValues.Add(rngname, val.ToString());
                                            foreach (var f in fields)
                                            {
                                                // The cell's new ID is attached to the field whose
                                                // FieldId matches part 2 of the name.
                                                if (f.FieldId == nameParts[2])
                                                {
                                                    f.Controls.Add(rngname.Split('.')[1]);
                                                }
                                            }
                                            wbData.VPRanges.Add(cell);
                                            // "AF." names must have at least six parts, because
                                            // part 5 is read here.
                                            mappingFields.Add(nameParts[5]);
                                        }
                                    }
                                    ix++;
                                }
                                if (fields.Count > 0)
                                {
                                    // This runs inside the name loop, so each copied block creates
                                    // a node using the mappingFields gathered so far.
                                    CreateNewNode(so.id, fields, wbData, mappingFields);
                                }
                                Excel.Range tableRange = wbData.Workbook.Names.Item(so.TblName, Type.Missing, Type.Missing).RefersToRange;
                                // The table's named range grows by one row (e.g. 5 to 6), and the
                                // name is assigned again so it covers the new size.
                                tableRange = tableRange.Resize[tableRange.Rows.Count + 1];

                                tableRange.Name = so.TblName;

                                // The block's name holds the new row count, the table name and the
                                // key, e.g. "vpTable.6.so_Pump.42".
                                pasteRange.Name = "vpTable." + tableRange.Rows.Count + "." + so.TblName + "." + key;

                            }
                            catch (Exception exc)
                            {
                                System.Windows.MessageBox.Show(exc.Message);
                            }
                        }
                    }
                    catch (Exception)
                    { }

                }

                foreach (KeyValuePair<Excel.Range, WorkbookData.SubObject> kvp in newSoRanges)
                {
                    string sheetCodeName = GetSheetCodeName(kvp.Key.Worksheet);
                    // New ranges on a sheet without a code name are not recorded in VPSoRanges.
                    if (sheetCodeName.Length > 0)
                        wbData.VPSoRanges[sheetCodeName].Add(kvp.Key, kvp.Value);
                }

                // The flag is cleared before HandleChangedChunksAndCharts so that it runs on the
                // finished sheet.
                wbData.SkipEvents = false;
                HandleChangedChunksAndCharts(wbData);

            };
        }

        /// <summary>
        /// Creates the Delete subobject control on the command bar
        /// </summary>
        /// <param name="so"></param>
        /// <param name="wbData"></param>
        void CreateDeleteSubMenu(WorkbookData.SubObject so, WorkbookData wbData)
        {
            Office.CommandBarButton cbDel;
            cbDel = (Office.CommandBarButton)wbData.cb.Controls.Add(Office.MsoControlType.msoControlButton, missing, missing, missing, true);
            string realName = ElbeZo_Office_Plugin_Library.Common.LookupHelper.GetSubObjectName(wbData.JobId, so.TblName);
            cbDel.Caption = Properties.Resources.TextDelete + " " + realName;
            cbDel.Style = Office.MsoButtonStyle.msoButtonIconAndCaption;
            cbDel.Click += delegate(Office.CommandBarButton Ctrl, ref bool CancelDefault)
            {
                // Only OK goes on. Cancel leaves the sheet and the record unchanged.
                if(MessageBox.Show(ElbeZo_Office_Plugin_Library.Properties.Resources.TextDeleting+" "+realName, ElbeZo_Office_Plugin_Library.Properties.Resources.TextDeleteRecord, MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    wbData.SkipEvents = true;
                    // The rows are removed from the sheet before the record is deleted, and both
                    // happen while SkipEvents is set.
                    RemoveSORows(so, wbData);
                    DeleteSubObject(so);

                    wbData.SkipEvents = false;
                    HandleChangedChunksAndCharts(wbData);
                }
            };
        }

        #endregion ------------------------
    }
}
