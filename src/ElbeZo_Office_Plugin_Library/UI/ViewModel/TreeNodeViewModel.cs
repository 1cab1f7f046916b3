/*
 * Wraps a TreeNode and all its descendants as bindable view models for the tree, building every
 * child at once in the constructor. Each node keeps its parent and the owning TreePanelViewModel,
 * which RemoveNode and ToolTip rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Model;

namespace ElbeZo_Office_Plugin_Library.UI.ViewModel
{
    public class TreeNodeViewModel : ViewModelBase
    {
        private List<TreeNodeViewModel> _children;
        private bool _nodeUsed;
        private bool _isSelected;

        /// <summary>Wraps the node and its children; the new node is not added to the parent's children.</summary>
        public TreeNodeViewModel(TreeNode<VPObject> node, TreeNodeViewModel parent, TreePanelViewModel owner)
        {
            Node = node;
            Parent = parent;
            ContainingTreePanelVM = owner;
            // Later changes to node.Children do not show up here unless Children is replaced, as
            // RemoveNode does.
            _children = node.Children.Select(c => new TreeNodeViewModel(c, this, owner)).ToList();
        }

        public TreeNode<VPObject> Node { get; }
        public TreeNodeViewModel Parent { get; }
        public TreePanelViewModel ContainingTreePanelVM { get; }

        public List<TreeNodeViewModel> Children
        {
            get { return _children; }
            set { Set(ref _children, value); }
        }

        /// <summary>The node's field is shown in the workbook.</summary>
        public bool NodeUsed
        {
            // A field with at least one control counts as used even when the flag is false, so
            // setting NodeUsed to false does not un-bold such a field.
            get { return _nodeUsed || Node.Value is FieldBase shown && shown.Controls.Count > 0; }
            set
            {
                _nodeUsed = value;
                OnPropertyChanged();
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { Set(ref _isSelected, value); }
        }

        public string Label
        {
            get { return Node.Value?.DisplayName; }
            set
            {
                // Renaming changes the DisplayName of the model object itself, not a copy held by
                // the view model.
                Node.Value.DisplayName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Where the field is shown, in sheet order (for the node's tool tip).</summary>
        public string ToolTip
        {
            get
            {
                var model = ContainingTreePanelVM?.TreePanelModel;
                // The tool tip is null for unused nodes or when no model is set. It is computed on
                // each read, and no change notification is raised for it.
                return model == null || !NodeUsed ? null : string.Join(Environment.NewLine, model.GetControlsDisplayData(Node));
            }
        }

        public TreeNodeViewModel FindSelected()
        {
            // Searches depth first and checks this node before its children, returning the first
            // selected node it finds.
            return IsSelected ? this : Children.Select(c => c.FindSelected()).FirstOrDefault(s => s != null);
        }
    }
}
