/*
 * Holds the view-model tree and remembers one selected node in _selected. When a field is
 * selected, it tells the edit panel through EventAggregator messages and tells the workbook side
 * through TreePanelModel. TreePanelModel may be null, and these paths then only update the tree
 * itself. Removing nodes and clearing the selection keep _selected, the IsSelected flags and both
 * trees consistent. Dispose drops the model and the tree.
 */
using System;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Model;

namespace ElbeZo_Office_Plugin_Library.UI.ViewModel
{
    /// <summary>The tree of a job's fields. Selecting a field sends it to the edit panel through the messages.</summary>
    public class TreePanelViewModel : ViewModelBase, IDisposable
    {
        private TreeNodeViewModel _rootNode;
        private TreeNodeViewModel _selected;

        public TreePanelViewModel(TreeNode<VPObject> root)
        {
            _rootNode = new TreeNodeViewModel(root, null, this);
        }

        public TreePanelModel TreePanelModel { get; set; }

        public TreeNodeViewModel RootNode
        {
            get { return _rootNode; }
            private set { Set(ref _rootNode, value); }
        }

        /// <summary>"UP" or "DOWN" while the selection moves by those keys, else null.</summary>
        public string LastKey { get; set; }

        public void SelectionChanged(TreeNodeViewModel node)
        {
            // Ignoring the node that is already selected means the SelectedItemChanged raised
            // again by the IsSelected binding publishes nothing a second time.
            if (node == null || node == _selected)
            {
                return;
            }
            if (_selected != null)
            {
                _selected.IsSelected = false;
            }
            _selected = node;
            node.IsSelected = true;
            var field = node.Node.Value as FieldBase;
            // A tab becomes selected but publishes no message and does not update any field value.
            if (field == null)
            {
                return;
            }
            var model = TreePanelModel;
            // For a used field, its first control in sorted order is selected in the workbook, and
            // nothing is selected when the field has no controls. For an unused field, the model
            // is told before the EmptyFieldSelected message goes out.
            if (node.NodeUsed)
            {
                EventAggregator.ev.GetEvent<NonEmptyFieldSelectedMessage>().Publish(field);
                var first = model?.GetSortedControls(field).FirstOrDefault();
                if (first != null)
                {
                    model.SelectControl(first);
                }
            }
            else
            {
                model?.SelectedEmptyNode(node);
                EventAggregator.ev.GetEvent<EmptyFieldSelectedMessage>().Publish(field);
            }
            // This runs in both branches, but only for field nodes.
            model?.UpdateFieldValue(model.JobId);
        }

        /// <summary>A field node was dragged onto the sheet.</summary>
        public void PlaceDragged(TreeNodeViewModel node)
        {
            if (TreePanelModel != null && node.Node.Value is FieldBase field)
            {
                TreePanelModel.PlaceDragged(field);
                // The flag is set from the field's current control count, and its setter raises a
                // change so that the bold trigger updates.
                node.NodeUsed = field.Controls.Count > 0;
            }
        }

        /// <summary>With byKey the node of the sub-object record with that key, else the node with that id.</summary>
        public TreeNodeViewModel FindNodeByNameID(TreeNodeViewModel start, string id, bool byKey)
        {
            if (start == null)
            {
                return null;
            }
            var value = start.Node.Value;
            // With byKey, only Tab nodes match, on KeyID (TreeBuilder sets KeyID on record tabs).
            // Without byKey, any node matches on ID. The search is depth first and the first match
            // wins.
            if (value != null && (byKey ? value is Tab && value.KeyID == id : value.ID == id))
            {
                return start;
            }
            return start.Children.Select(c => FindNodeByNameID(c, id, byKey)).FirstOrDefault(n => n != null);
        }

        public void RemoveNode(string id, bool byKey)
        {
            var node = FindNodeByNameID(RootNode, id, byKey);
            // If nothing matches, or the match is the root, nothing is removed.
            if (node?.Parent == null)
            {
                return;
            }
            // If the removed subtree holds the selection, _selected is forgotten so that a later
            // selection is not compared with a node that is gone.
            if (node.FindSelected() != null)
            {
                _selected = null;
            }
            node.Parent.Node.Children.Remove(node.Node);
            // Children is given a new list rather than changed in place, because only the setter
            // raises the change that makes the view refresh.
            node.Parent.Children = node.Parent.Children.Where(c => c != node).ToList();
        }

        /// <summary>Asks the document to clear the selection (it calls SetClearTreeSelection and flushes the field).</summary>
        public void ClearSelection()
        {
            if (TreePanelModel != null)
            {
                TreePanelModel.ClearTreeSelection(TreePanelModel.JobId);
            }
            else
            {
                SetClearTreeSelection();
            }
        }

        public void SetClearTreeSelection()
        {
            // After each node is cleared, the search starts again from the root, so every node
            // flagged as selected gets cleared.
            for (var node = RootNode?.FindSelected(); node != null; node = RootNode.FindSelected())
            {
                node.IsSelected = false;
            }
            _selected = null;
            LastKey = null;
            TreePanelModel?.ClearEditPanel();
        }

        public void Dispose()
        {
            TreePanelModel = null;
            _selected = null;
            // Setting RootNode to null raises a change, so a bound tree shows nothing afterwards.
            RootNode = null;
        }
    }
}
