using System;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.View;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;
using EditPanelView = ElbeZo_Office_Plugin_Library.UI.EditPanel.View.EditPanel;
using TreePanelView = ElbeZo_Office_Plugin_Library.UI.View.TreePanel;
using Window = Microsoft.Office.Interop.Excel.Window;

namespace ElbeZo_Office_Plugin_Library.UI.Panels
{
    /// <summary>The task panes of a workbook: the field tree on the left, the edit panel on the right (swapped for
    /// right-to-left cultures). wbData is the add-in's WorkbookData.</summary>
    public class PanelsShared
    {
        private readonly int _jobId;
        private readonly int _reportTemplateId;
        private readonly dynamic _wbData;
        private readonly IOfficePlugin _plugin;
        private readonly Window _window;

        public PanelsShared(int jobId, int reportTemplateId, dynamic wbData, IOfficePlugin plugin, Window wn)
        {
            _jobId = jobId;
            _reportTemplateId = reportTemplateId;
            _wbData = wbData;
            _plugin = plugin;
            _window = wn;
        }

        public void SetupPanels()
        {
            try
            {
                var jobId = _jobId.ToString(CultureInfo.InvariantCulture);
                var editorModel = new EditorModel { Dispatcher = _plugin.Dispatcher };
                _wbData.EditorModel = editorModel;
                var editPanelVm = (EditPanelVM)_plugin.GetExtendedEditPanelVM(jobId, editorModel);
                editPanelVm.EditorVM.EditorModel = editorModel;
                // 320 pixels at 100 % scaling, e.g. 480 at a scale factor of 1.5.
                editPanelVm.PanelWidth = Convert.ToInt32(320 * _plugin.GetDisplayScaleFactor(_window));
                TreePanelViewModel treePanelViewModel = _wbData.TreePanelViewModel;
                // The edit panel shares the tree's model only when the workbook already has a tree
                // view model.
                if (treePanelViewModel?.TreePanelModel != null)
                {
                    editPanelVm.EditorVM.TreePanelModel = treePanelViewModel.TreePanelModel;
                }
                editPanelVm.PhotosVM = new PhotosVM(jobId, FieldFactory.GetPhotos(jobId).Cast<VPObject>().ToList(), editPanelVm) { EditorModel = editorModel };
                // Documents reuse PhotosVM with the job's documents as items.
                editPanelVm.DocumentsVM = new PhotosVM(jobId, FieldFactory.GetDocuments(jobId).Cast<VPObject>().ToList(), editPanelVm) { EditorModel = editorModel };
                _wbData.EditPanelVM = editPanelVm;

                ShowPanes(treePanelViewModel, editPanelVm);
                _plugin.GetMainRibbonShared().InitialJobId = _jobId;
            }
            catch (Exception e)
            {
                ExceptionPublisher.PublishEx(e, true);
            }
            // The status bar is cleared even when setting up failed.
            _plugin.SetStatusBar("");
        }

        private void ShowPanes(TreePanelViewModel treePanelViewModel, EditPanelVM editPanelVm)
        {
            // The process-wide default UI culture wins over the thread's own culture when it is
            // set.
            var rightToLeft = (CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture).TextInfo.IsRightToLeft;
            CustomTaskPane leftTaskPane = _wbData.LeftTaskPane;
            // The tree docks left, or right for right-to-left cultures. The edit panel always
            // takes the other side.
            _wbData.LeftTaskPane = leftTaskPane = Pane(leftTaskPane, () => new TreePanelView(), treePanelViewModel, editPanelVm.PanelWidth, rightToLeft, _window);
            CustomTaskPane rightTaskPane = _wbData.RightTaskPane;
            _wbData.RightTaskPane = rightTaskPane = Pane(rightTaskPane, () => new EditPanelView(), editPanelVm, editPanelVm.PanelWidth, !rightToLeft, _window);
            leftTaskPane.Visible = true;
            rightTaskPane.Visible = true;
        }

        // an existing pane gets the view model, else a new pane shows a new view of it
        private CustomTaskPane Pane(CustomTaskPane pane, Func<System.Windows.UIElement> view, object viewModel, int width, bool right, Window window)
        {
            if (pane != null)
            {
                // A reused pane only gets the new view model; its width and dock position stay as
                // they are, and a control of another type keeps its old data context.
                if (pane.Control is TreePanelWpfHostControl existing)
                {
                    existing.WpfElementHost.HostContainer.DataContext = viewModel;
                }
                return pane;
            }
            // Tagged "jobId-reportTemplateId", the same form as the batch keys in
            // BackgroundUpdate.
            var host = new TreePanelWpfHostControl { Tag = _jobId + "-" + _reportTemplateId };
            host.WpfElementHost.HostContainer.DataContext = viewModel;
            host.WpfElementHost.HostContainer.Children.Add(view());
            // With a window the pane belongs to that window; without one it is added without a
            // window.
            pane = window == null ? _plugin.GetCustomTaskPanes().Add(host, "ElbeZo") : _plugin.GetCustomTaskPanes().Add(host, "ElbeZo", window);
            pane.Width = width;
            pane.DockPosition = right ? MsoCTPDockPosition.msoCTPDockPositionRight : MsoCTPDockPosition.msoCTPDockPositionLeft;
            return pane;
        }
    }
}
