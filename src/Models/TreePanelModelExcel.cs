/*
 * Excel implementation of the tree panel model, turning each tree panel request into a call on
 * Globals.ThisAddIn, which maps fields to worksheet cells. PlaceDragged and SelectControl keep the
 * inherited CurControlId in step with the cell being worked on. GetSortedControls and
 * GetControlsDisplayData apply the same tag filter and the same sheet, row, column order, so the
 * index in a display entry matches the position of the id in the sorted list. The QA and edit
 * panel members forward to the add-in or the ribbon.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.Model;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.Model;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;
using ElbeZo_Office_Plugin_Library.Model;

namespace TalvaVex.Models
{
    public class TreePanelModelExcel : ElbeZo_Office_Plugin_Library.Model.TreePanelModel
    {
        public TreePanelModelExcel(string jobId) : base(jobId)
        {
        }

        /// <summary>
        /// Only FieldBase objects are placed, and anything else is ignored; the id returned by
        /// AddField becomes the current control.
        /// </summary>
        public override void PlaceDragged(VPObject obj)
        {
            FieldBase field = obj as FieldBase;
            if (field != null)
            {
                CurControlId = Globals.ThisAddIn.AddField(field);
            }
        }

        public override void SelectControl(string id)
        {
            Globals.ThisAddIn.SelectCellWithNameId(id);
            CurControlId = id;
        }

        public override List<string> GetSortedControls(FieldBase field)
        {
            var controlIds = new List<string>();
            if (field != null)
            {
                // Cells are sorted by sheet index, then row, then column; for example Sheet1!B2,
                // Sheet1!A3 and Sheet2!A1 come out in that order, because row takes precedence
                // over column.
                var cells = from x in Globals.ThisAddIn.GetCellsByField(field)
                            orderby x.Worksheet.Index, x.Row, x.Column
                            select x;

                foreach (var range in cells)
                {
                    // Cells with no tag are skipped, so they get no id.
                    string af = Globals.ThisAddIn.GetAFTagFromRange(range, null);
                    if (!string.IsNullOrEmpty(af))
                    {
                        // The control id is the segment after the first dot of the tag; for
                        // example "a.b" gives "b".
                        string controlId = af.Split('.')[1];
                        controlIds.Add(controlId);
                    }
                }
            }
            return controlIds;
        }

        public override List<ControlDisplayData> GetControlsDisplayData(TreeNode<VPObject> treeNode)
        {
            List<ControlDisplayData> controlsDisplay = new List<ControlDisplayData>();
            string fieldId = treeNode.Value.ID;
            // The field is looked up by the tree node's ID within this model's JobId, and an
            // unknown field yields an empty list.
            var objField = FieldFactory.GetField(fieldId, base.JobId);
            if (objField != null)
            {
                var cells = new List<Range>();
                if (objField != null)
                {
                    foreach (var range in Globals.ThisAddIn.GetCellsByField(objField).OrderBy(x => x.Worksheet.Index).ThenBy(x => x.Row).ThenBy(x => x.Column))
                    {
                        if (!string.IsNullOrEmpty(Globals.ThisAddIn.GetAFTagFromRange(range, null)))
                            cells.Add(range);
                    }
                }
                for (int i = 0; i < cells.Count; i++)
                {
                    Range cell = cells[i];
                    // i is the zero-based position among the tagged cells, and it is paired with
                    // the cell's worksheet index.
                    var displayData = new ControlDisplayData(objField.DisplayName, i, cell.Worksheet.Index);
                    controlsDisplay.Add(displayData);
                }
            }
            return controlsDisplay;
        }

        public override int GetTotalControls(FieldBase field)
        {
            int result = 0;
            if (field != null)
            {
                // This counts every cell the add-in returns for the field and does not apply the
                // tag filter used by the two methods above.
                result = Globals.ThisAddIn.GetCellsByField(field).Count;
            }
            return result;
        }

        public override void SelectedEmptyNode(TreeNodeViewModel node)
        {
            // Clearing the id leaves no control current before the add-in is asked for the
            // workbook edit panel.
            CurControlId = "";
            Globals.ThisAddIn.GetWorkbookEditPanelVM();
        }

        public override void ClearTreeSelection(string jobId)
        {
            Globals.ThisAddIn.ClearTreeSelection(JobId);
        }

        public override void ClearEditPanel()
        {
            Globals.ThisAddIn.ClearEditPanel();
        }

        public override EditPanelVM GetEditPanelVM()
        {
            return Globals.ThisAddIn.GetActualDocumentDataEditPanelVM();
        }

        public override TreePanelViewModel GetTreePanelVM()
        {
            return Globals.ThisAddIn.GetActualDocumentDataTreePanelViewModel();
        }

        public override void UpdateFieldValue(string jobId)
        {
            // A null or empty job id skips the update entirely.
            if (!string.IsNullOrEmpty(jobId))
            {
                Globals.ThisAddIn.UpdateFieldValue(false, jobId);
            }
        }

        public override void UpdateFieldInstantly(FieldBase currField)
        {
            Globals.ThisAddIn.DoUpdateField(currField);
        }

        public override void ReloadQA()
        {
            Globals.ThisAddIn.CheckQA(true);
        }

        public override void PerformQAOnline()
        {
            Globals.ThisAddIn.SwitchToLegacyQA();
        }

        public override void EnableQAMode(bool enable)
        {
            // QA mode is represented only by the checked state of the ribbon's QA button.
            Globals.Ribbons.MainRibbon.btnQA.Checked = enable;
        }
    }
}
