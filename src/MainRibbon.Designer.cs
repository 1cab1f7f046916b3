using ElbeZo_Office_Plugin_Library.UI.Ribbon;
using Microsoft.Office.Tools.Ribbon;

namespace TalvaVex
{
    public partial class MainRibbon
    {
        private System.ComponentModel.IContainer components = null;
        private System.Timers.Timer lockCounter = new System.Timers.Timer();
        private int sentStatusLock;
        private int receivedStatusLock;
        internal MainRibbonShared shared;

        public MainRibbon()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
        }

        internal RibbonTab VPRibbon;
        internal RibbonGroup grpMain;
        internal RibbonBox box4;
        internal RibbonGroup grpJobs;
        internal RibbonBox jobsBox1;
        internal RibbonDropDown cboOffice;
        internal RibbonDropDown cboValuers;
        internal RibbonSeparator separator4;
        internal RibbonBox box2;
        internal RibbonDropDown cboJobs;
        internal RibbonDropDown cboScenarios;
        internal RibbonDropDown cboTemplate;
        internal RibbonSeparator separator1;
        internal RibbonGroup View;
        internal RibbonGroup group1;
        internal RibbonGroup grpTools;
        internal RibbonGroup grpDataActivity;
        internal RibbonButton btnGetJobs;
        internal RibbonButton btnGenerateReport;
        internal RibbonToggleButton btnQA;
        internal RibbonButton btnShowHide;
        internal RibbonButton btnOnline;
        internal RibbonButton btnCredentials;
        internal RibbonButton btnAbout;
        internal RibbonButton btnExport;
        internal RibbonButton btnQASent;
        internal RibbonButton btnQAReceive;
    }
}
