/*
 * Excel compliance-check view model that forwards job ID and load flag to the base, stores the
 * supplied tree panel, and delegates legacy-QA switching to the add-in.
 */
using ElbeZo_Office_Plugin_Library.UI.QAWindow.View;

namespace DorveRo.Models {
    public class ComplianceCheckVMExcel : ComplianceCheckVM {
        public ComplianceCheckVMExcel(int jobID, bool load, ElbeZo_Office_Plugin_Library.UI.ViewModel.TreePanelViewModel treepanel) : base(jobID, load) {
            this.TreePanel = treepanel;
        }
        public override void SwitchToLegacyQA() {
            TalvaVex.Globals.ThisAddIn.SwitchToLegacyQA();
        }
    }
}
