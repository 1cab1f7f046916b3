/*
 * Base class that binds one job's document to the tree and edit panels. It holds the job id and
 * the selected control id. Each host's subclass supplies document access, selection, QA and the
 * view models. Only publishing a changed field is done here, through the shared event aggregator.
 */
using System.Collections.Generic;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.Model;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.Model;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.Model
{
    /// <summary>What the panels need from the document of one job; each host application implements it.</summary>
    public abstract class TreePanelModel
    {
        protected TreePanelModel(string jobId)
        {
            JobId = jobId;
        }

        /// <summary>
        /// Set only in the constructor and read-only afterwards, so a model instance stays tied to
        /// the one job it was created for.
        /// </summary>
        public string JobId { get; }

        /// <summary>Control id of the selected cell; "" or "-1" when none.</summary>
        public string CurControlId { get; set; }

        public abstract void PlaceDragged(VPObject obj);
        public abstract void SelectControl(string id);
        public abstract List<string> GetSortedControls(FieldBase field);
        public abstract List<ControlDisplayData> GetControlsDisplayData(TreeNode<VPObject> treeNode);
        public abstract int GetTotalControls(FieldBase field);
        public abstract void SelectedEmptyNode(TreeNodeViewModel node);
        public abstract void ClearTreeSelection(string jobId);
        public abstract void ClearEditPanel();
        public abstract EditPanelVM GetEditPanelVM();
        public abstract TreePanelViewModel GetTreePanelVM();
        public abstract void UpdateFieldValue(string jobId);
        public abstract void ReloadQA();
        public abstract void PerformQAOnline();
        public abstract void EnableQAMode(bool enable);

        /// <summary>
        /// Virtual so a host can replace it; by default it publishes the given field as a
        /// ValueChangedMessage on the shared aggregator, and every subscriber to that message
        /// receives it.
        /// </summary>
        public virtual void UpdateFieldInstantly(FieldBase currField)
        {
            EventAggregator.ev.GetEvent<ValueChangedMessage>().Publish(currField);
        }
    }
}
