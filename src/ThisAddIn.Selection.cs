/*
 * Sets the add-in's current control and field from the Excel selection. Workbook state is looked
 * up per job and template. The defined name of a single cell, or of a merged area's first cell, is
 * remapped through names2Tags, split on dots, and used to pick the control id and field before the
 * field value is refreshed. Other selections or any failure reset the control id to "-1" and clear
 * the field.
 */
using System.Windows.Forms;
using TalvaVex.Common;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;

namespace TalvaVex
{
    using System;

    public partial class ThisAddIn : IOfficePlugin
    {
        /// <summary>
        /// Subclassing AxHost exposes its protected static picture conversions, and the private
        /// constructor blocks instances.
        /// </summary>
        internal class AxHostConverter : AxHost
        {
            private AxHostConverter()
                : base("")
            {
            }

            public static stdole.IPictureDisp ImageToPictureDisp(System.Drawing.Image image)
            {
                return (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
            }

            public static System.Drawing.Image PictureDispToImage(stdole.IPictureDisp pictureDisp)
            {
                return GetPictureFromIPicture(pictureDisp);
            }
        }

        private void SelectFieldForRange(ref SelectionChangeContext context)
        {
            WorkbookData wbData;

            try
            {
	            // The key joins jobID and reportTemplateID with a hyphen, for example "12-7". A
	            // missing key throws, and the method returns without touching any model.
	            wbData = this._workbookData[context.jobID+"-"+context.reportTemplateID];
            }
            catch
            {
	            return;
            }

	        if (context.targetRange.Cells.Count == 1)
	        {
		        try
		        {
			        // Resetting first means a failure partway through leaves no stale control id.
			        wbData.TreePanelModel.CurControlId = "-1";

			        string name = context.targetRange.Name.NameLocal;
			        string newName;
			        if (wbData.names2Tags.TryGetValue(name, out newName))
			        {
				        name = newName;
			        }

			        // The name needs at least five dot-separated parts. Part 1 is the control id,
			        // and parts 2 and 4 joined form the field key; fewer parts throw into the
			        // catch.
			        string[] components = name.Split('.');

			        wbData.TreePanelModel.CurControlId = components[1];
			        wbData.EditorModel.CurField = FieldFactory.GetField((components[2] + components[4]), wbData.JobId);
			        this.UpdateFieldValue(false, context.jobID);
		        }
		        catch
		        {
			        wbData.TreePanelModel.CurControlId = "-1";
			        wbData.EditorModel.CurField = null;
		        }

		        return;
	        }

	        // MergeCells is DBNull for a mix of merged and unmerged cells, so it is checked before
	        // being read as a bool.
	        if (context.targetRange.Cells.MergeCells.GetType().Name != "DBNull" && context.targetRange.Cells.MergeCells)
	        {
		        wbData.TreePanelModel.CurControlId = "-1";
		        try
		        {
			        string name = context.targetRange.Cells[1].Name.NameLocal;
			        string newName;
			        if (wbData.names2Tags.TryGetValue(name, out newName))
			        {
				        name = newName;
			        }

			        string[] components = name.Split('.');

			        wbData.TreePanelModel.CurControlId = components[1];
			        wbData.EditorModel.CurField = FieldFactory.GetField((components[2] + components[4]), wbData.JobId);
			        this.UpdateFieldValue(false, context.jobID);
		        }
		        catch
		        {
			        wbData.TreePanelModel.CurControlId = "-1";
			        wbData.EditorModel.CurField = null;
		        }
	        }
	        else
	        {
		        wbData.TreePanelModel.CurControlId = "-1";
		        wbData.EditorModel.CurField = null;
	        }
        }
    }
}
