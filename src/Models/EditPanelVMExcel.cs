using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;

namespace TalvaVex.Models
{
    /// <summary>
    /// Excel edit panel view model; all behavior comes from EditPanelVM, keyed by job id.
    /// </summary>
    public class EditPanelVMExcel : EditPanelVM
    {
        public EditPanelVMExcel(string jobId) : base(jobId)
        {
        }
    }
}
