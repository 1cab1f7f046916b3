/*
 * Builds the edit panel in code and binds it to an EditPanelVM and its EditorVM: labels for the
 * field, a value box, two check boxes, a message line, and two list boxes for photos and
 * documents. Each keystroke in the value box goes into EditorVM.Value, and Enter or focus loss
 * then calls EditorVM.Commit, so an edit is published once the user finishes it. Both lists use
 * one drag handler: after a drop that was accepted, it passes the selected items to the Insert
 * method of that list's view model.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.EditPanel.View
{
    /// <summary>The editor of the selected field, and the job's photos and documents (DataContext: EditPanelVM).</summary>
    public class EditPanel : UserControl
    {
        public EditPanel()
        {
            // BooleanToVisibilityConverter maps ShowPhotos true to Visible and false to Collapsed,
            // so hidden lists take no space.
            var visible = new BooleanToVisibilityConverter();
            var panel = new StackPanel { Margin = new Thickness(6) };
            panel.Children.Add(Bound(new TextBlock { FontWeight = FontWeights.Bold }, TextBlock.TextProperty, "EditorVM.SelectedFieldName"));
            panel.Children.Add(Bound(new TextBlock { Foreground = Brushes.Gray }, TextBlock.TextProperty, "EditorVM.EditorType"));

            var value = new TextBox { Margin = new Thickness(0, 4, 0, 4) };
            // The PropertyChanged trigger pushes every keystroke into EditorVM.Value, which edits
            // the current field at once. The field therefore already holds the typed text when
            // Enter commits, even though no focus change has happened.
            value.SetBinding(TextBox.TextProperty, new Binding("EditorVM.Value") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // OneWay, because EditorVM.IsReadOnly has only a getter.
            value.SetBinding(TextBoxBase.IsReadOnlyProperty, new Binding("EditorVM.IsReadOnly") { Mode = BindingMode.OneWay });
            // Enter and focus loss both commit. Commit returns at once when there is no current
            // field or its value is unchanged.
            value.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // While the DataContext is not an EditPanelVM, Model is null and nothing is
                    // committed.
                    Model?.EditorVM.Commit();
                }
            };
            value.LostFocus += (s, e) => Model?.EditorVM.Commit();
            panel.Children.Add(value);

            panel.Children.Add(Bound(new CheckBox { Content = "Use formula" }, ToggleButton.IsCheckedProperty, "EditorVM.UseFormula"));
            // The TwoWay binding from Bound never writes back from a TextBlock. The red text shows
            // EditPanelVM.Message, for example the upload error.
            panel.Children.Add(Bound(new TextBlock { Foreground = Brushes.Red, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "Message"));

            // Checking this box sets EditPanelVM.ShowPhotos, which publishes the new panel width;
            // the lists below collapse or appear with it.
            panel.Children.Add(Bound(new CheckBox { Content = "Photos and documents", Margin = new Thickness(0, 8, 0, 4) }, ToggleButton.IsCheckedProperty, "ShowPhotos"));
            var lists = new StackPanel();
            lists.SetBinding(VisibilityProperty, new Binding("ShowPhotos") { Converter = visible });
            // Each list gets a function instead of the view model, because the DataContext can be
            // set or replaced after construction; the function reads the current one at drag time.
            lists.Children.Add(ItemList("PhotosVM", () => Model?.PhotosVM));
            lists.Children.Add(ItemList("DocumentsVM", () => Model?.DocumentsVM));
            panel.Children.Add(lists);
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Null whenever the DataContext is missing or of another type, which every caller
        /// tolerates with ?.
        /// </summary>
        private EditPanelVM Model => DataContext as EditPanelVM;

        /// <summary>
        /// Every binding made here is TwoWay, including those on text blocks that can never change
        /// their value.
        /// </summary>
        private static T Bound<T>(T element, DependencyProperty property, string path) where T : FrameworkElement
        {
            element.SetBinding(property, new Binding(path) { Mode = BindingMode.TwoWay });
            return element;
        }

        // dragging the selected items out of the list inserts them at the selected cell
        private static ListBox ItemList(string path, System.Func<PhotosVM> photos)
        {
            // Extended selection lets Shift and Ctrl pick several items, which Insert then
            // publishes as one multiple-item message.
            var list = new ListBox { SelectionMode = SelectionMode.Extended, MaxHeight = 240 };
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(path + ".Items"));
            // A drag starts on any mouse move while the left button is down and something is
            // selected. DoDragDrop blocks until the drag ends, and only a drop that returns an
            // effect other than None inserts anything.
            list.MouseMove += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed && list.SelectedItems.Count > 0
                    && DragDrop.DoDragDrop(list, "ElbeZo", DragDropEffects.Copy) != DragDropEffects.None)
                {
                    // The drag data is only a fixed string; the selected items reach the sheet
                    // through Insert, which is called after the drop. A copy of the selection is
                    // passed.
                    photos()?.Insert(list.SelectedItems.Cast<VPObject>().ToList());
                }
            };
            return list;
        }
    }
}
