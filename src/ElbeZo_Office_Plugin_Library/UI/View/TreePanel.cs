/*
 * Shows the job's tree in WPF, with its template and style built in code, and passes user actions
 * to the TreePanelViewModel found in DataContext. Each item is a TextBlock bound to Label and
 * ToolTip, its children come from Children, and a trigger on NodeUsed makes the text bold.
 * IsSelected is bound both ways, so selection set in the view model and selection made by the user
 * stay in step. Key presses, clicks and drags of a field node are sent to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.View
{
    /// <summary>The tree of the job's fields (DataContext: TreePanelViewModel); fields shown in the workbook are bold.</summary>
    public class TreePanel : UserControl
    {
        private Point _dragStart;

        public TreePanel()
        {
            var label = new FrameworkElementFactory(typeof(TextBlock)) { Name = "label" };
            label.SetBinding(TextBlock.TextProperty, new Binding("Label"));
            label.SetBinding(ToolTipProperty, new Binding("ToolTip"));
            var template = new HierarchicalDataTemplate(typeof(TreeNodeViewModel)) { ItemsSource = new Binding("Children"), VisualTree = label };
            var used = new DataTrigger { Binding = new Binding("NodeUsed"), Value = true };
            used.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold, "label"));
            template.Triggers.Add(used);

            var itemStyle = new Style(typeof(TreeViewItem));
            // The binding is two-way so that SelectionChanged and SetClearTreeSelection, which set
            // IsSelected, also move the visible selection.
            itemStyle.Setters.Add(new Setter(TreeViewItem.IsSelectedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay }));

            var tree = new TreeView { ItemTemplate = template, ItemContainerStyle = itemStyle };
            tree.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("RootNode.Children"));
            // A null NewValue, as when the selection is cleared, is not forwarded to the view
            // model.
            tree.SelectedItemChanged += (s, e) =>
            {
                if (e.NewValue is TreeNodeViewModel node)
                {
                    Model?.SelectionChanged(node);
                }
            };
            tree.PreviewKeyDown += (s, e) =>
            {
                if (Model == null)
                {
                    return;
                }
                // Any key other than Up or Down resets LastKey to null, so LastKey only describes
                // the key that moved the latest selection.
                Model.LastKey = e.Key == Key.Up ? "UP" : e.Key == Key.Down ? "DOWN" : null;
                if (e.Key == Key.Escape)
                {
                    Model.ClearSelection();
                }
            };
            tree.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // Pressing the mouse records the drag start and resets LastKey, so a selection
                // made by mouse is not mistaken for one made by key.
                _dragStart = e.GetPosition(tree);
                if (Model != null)
                {
                    Model.LastKey = null;
                }
            };
            tree.MouseMove += (s, e) =>
            {
                var moved = e.GetPosition(tree) - _dragStart;
                // A drag starts only while the left button is held, the pointer has moved farther
                // than the system drag distance, and the selected item is a field. The dragged
                // data is the field's value, or "" when that value is null. DoDragDrop waits for
                // the drop, and the field is placed only if the target accepted the copy.
                if (e.LeftButton == MouseButtonState.Pressed && moved.Length > SystemParameters.MinimumHorizontalDragDistance
                    && tree.SelectedItem is TreeNodeViewModel node && node.Node.Value is FieldBase field
                    && DragDrop.DoDragDrop(tree, field.Value ?? "", DragDropEffects.Copy) != DragDropEffects.None)
                {
                    Model?.PlaceDragged(node);
                }
            };
            Content = tree;
        }

        private TreePanelViewModel Model => DataContext as TreePanelViewModel;
    }
}
