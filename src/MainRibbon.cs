/*
 * Builds a ribbon tab for Excel workbooks and forwards most control events to a MainRibbonShared
 * instance, which the Load handler creates. Load waits on the shared connection handle, checks
 * connectivity, and hands over the designer-created controls through FillControls. It then sets
 * the UI culture, renames labels and picks the Online state. UpdateLoadingStatus drives a timed
 * countdown on the sent or received indicator, with one guard field per direction so that only one
 * countdown runs in each direction at a time.
 */
using System;
using System.Globalization;
using Microsoft.Office.Tools.Ribbon;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.UI.Ribbon;
using TalvaVex.Properties;
using System.Timers;

namespace TalvaVex
{
    public partial class MainRibbon : RibbonBase
    {
        private void MainRibbon_Load(object sender, RibbonUIEventArgs e)
        {
            shared = new MainRibbonShared(Globals.ThisAddIn);
            // Blocks the ribbon load until conCheck is signalled, so the connection check below
            // runs only after that.
            shared.conCheck.WaitOne();
            shared.CheckInternetConnection();
            // Gives shared its control references before RenameLabels runs below.
            FillControls();

            try
            {
                // Sets the UI culture that threads without their own culture start with, including
                // timer callbacks.
                CultureInfo.DefaultThreadCurrentUICulture = Globals.ThisAddIn.GetCurrentCulture();
                shared.RenameLabels();
                // When the OfflineMode setting is true, the ribbon is offline whatever the network
                // state; otherwise Online follows the current network check.
                if (Convert.ToBoolean(Settings.GetSettingItem("OfflineMode")))
                    shared.Online = false;
                else
                    shared.Online = Essential.IsNetworkConnected();
            }
            catch (Exception ex)
            {
                // A failure here is published rather than rethrown, so Online keeps whatever value
                // it had before.
                ExceptionPublisher.PublishEx(ex, false);
            }
        }

        private void BtnGenerateReport_Click(object sender, RibbonControlEventArgs e)
        {
            shared.BtnGenerateReport_Click();
        }

        private void CboTemplate_SelectionChanged(object sender, RibbonControlEventArgs e)
        {
            shared.CboTemplate_SelectionChanged();
        }

        private void CboScenarios_SelectionChanged(object sender, RibbonControlEventArgs e)
        {
            shared.CboScenarios_SelectionChanged();
        }

        private void BtnQA_Click(object sender, RibbonControlEventArgs e)
        {
            shared.BtnQA_Click();
        }

        private void BtnShowHide_Click(object sender, RibbonControlEventArgs e)
        {
            shared.BtnShowHide_Click();
        }
        
        private void BtnOnline_Click(object sender, RibbonControlEventArgs e)
        {
            shared.BtnOnline_Click();
        }

        private void BtnCredentials_Click(object sender, RibbonControlEventArgs e)
        {
            shared.BtnCredentials_Click();
        }

        private void CboJobs_SelectionChanged(object sender, RibbonControlEventArgs e)
        {
            shared.CboJobs_SelectionChanged();
        }

        private void BtnGetJobs_Click(object sender, RibbonControlEventArgs e)
        {
            shared.BtnGetJobs_Click();
        }

        private void CboOffice_SelectionChanged(object sender, RibbonControlEventArgs e)
        {
            shared.CboOffice_SelectionChanged();
        }

        private void CboValuers_SelectionChanged(object sender, RibbonControlEventArgs e)
        {
            shared.CboValuers_SelectionChanged();
        }

        private void BtnAbout_Click(object sender, RibbonControlEventArgs e)
        {
            shared.BtnAbout_Click();
        }
        
        /// <summary>
        /// Does nothing while offline. The duration is turned into milliseconds, and any
        /// non-positive value falls back to 1500 ms; the timer ticks eight times. For example, the
        /// default 1.5 becomes 1500 ms, so ticks come every 187.5 ms and the count runs 7, 6, … 0.
        /// </summary>
        public void UpdateLoadingStatus(bool update, double secs = 1.5)
        {
            if (!shared.Online)
                return;

            secs *= 1000;
            secs = secs > 0 ? secs : 1500;

            var interval = secs / 8;
            var timer = new System.Timers.Timer(interval);

            var actualStatus = 8;

            // A call for a direction whose countdown is already running returns here, so repeated
            // calls don't stack timers.
            if (update)
            {
                if (sentStatusLock > 0)
                    return;

                sentStatusLock = 1;
            }
            else
            {
                if (receivedStatusLock > 0)
                    return;

                receivedStatusLock = 1;
            }

            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread.
            timer.Elapsed += (source, e) =>
            {
                actualStatus--;

                // Reports a step only when the indicator's Description differs from the current
                // count, which skips redundant updates.
                if ((update ? Globals.Ribbons.MainRibbon.btnQASent.Description : Globals.Ribbons.MainRibbon.btnQAReceive.Description) != actualStatus.ToString())
                    shared.GetCurrentLoadingStatus(actualStatus, 8, update);

                // At zero the timer stops, the final state is reported, and the direction's guard
                // is cleared so the next call can start a new countdown.
                if (actualStatus <= 0)
                {
                    timer.Stop();
                    shared.GetCurrentLoadingStatus(actualStatus, 8, update);

                    if (update)
                        sentStatusLock = 0;
                    else
                        receivedStatusLock = 0;
                }
            };

            timer.Start();
        }

        /// <summary>
        /// shared keeps these references and works on the ribbon controls through them.
        /// </summary>
        public void FillControls()
        {
            shared.GrpMain = grpMain;
            shared.CboJobs = cboJobs;
            shared.CboScenarios = cboScenarios;
            shared.BtnGetJobs = btnGetJobs;
            shared.GrpJobs = grpJobs;
            shared.CboOffice = cboOffice;
            shared.CboValuers = cboValuers;
            shared.JobsBox1 = jobsBox1;
            shared.Group1 = group1;
            shared.BtnCredentials = btnCredentials;
            shared.BtnAbout = btnAbout;
            shared.BtnGenerateReport = btnGenerateReport;
            shared.CboTemplate = cboTemplate;
            shared.BtnShowHide = btnShowHide;
            shared.View = View;
            shared.BtnOnline = btnOnline;
            shared.BtnQA = btnQA;
            shared.GrpDataActivity = grpDataActivity;
            shared.BtnQASent = btnQASent;
            shared.BtnQAReceive = btnQAReceive;
            shared.Factory = Factory;
            shared.GrpTools = grpTools;
            shared.BtnExport = btnExport;
        }

        /// <summary>
        /// Export goes straight to the add-in instead of through shared.
        /// </summary>
        private void Export_Click(object sender, RibbonControlEventArgs e)
        {
            Globals.ThisAddIn.Export();
        }

        #region " Component Designer generated code "

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // lockCounter is closed only on the disposing path, and only when components is
            // non-null.
            if (disposing && (components != null))
            {
                components.Dispose();
                lockCounter.Close();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Scenario, template and report controls start disabled; the Tools and Data Activity
        /// groups and the Panels button start hidden. The sent and receive buttons have no Click
        /// handler.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainRibbon));
            this.VPRibbon = this.Factory.CreateRibbonTab();
            this.grpMain = this.Factory.CreateRibbonGroup();
            this.box4 = this.Factory.CreateRibbonBox();
            this.grpJobs = this.Factory.CreateRibbonGroup();
            this.jobsBox1 = this.Factory.CreateRibbonBox();
            this.cboOffice = this.Factory.CreateRibbonDropDown();
            this.cboValuers = this.Factory.CreateRibbonDropDown();
            this.separator4 = this.Factory.CreateRibbonSeparator();
            this.box2 = this.Factory.CreateRibbonBox();
            this.cboJobs = this.Factory.CreateRibbonDropDown();
            this.cboScenarios = this.Factory.CreateRibbonDropDown();
            this.cboTemplate = this.Factory.CreateRibbonDropDown();
            this.separator1 = this.Factory.CreateRibbonSeparator();
            this.View = this.Factory.CreateRibbonGroup();
            this.group1 = this.Factory.CreateRibbonGroup();
            this.grpTools = this.Factory.CreateRibbonGroup();
            this.grpDataActivity = this.Factory.CreateRibbonGroup();
            this.btnGetJobs = this.Factory.CreateRibbonButton();
            this.btnGenerateReport = this.Factory.CreateRibbonButton();
            this.btnQA = this.Factory.CreateRibbonToggleButton();
            this.btnShowHide = this.Factory.CreateRibbonButton();
            this.btnOnline = this.Factory.CreateRibbonButton();
            this.btnCredentials = this.Factory.CreateRibbonButton();
            this.btnAbout = this.Factory.CreateRibbonButton();
            this.btnExport = this.Factory.CreateRibbonButton();
            this.btnQASent = this.Factory.CreateRibbonButton();
            this.btnQAReceive = this.Factory.CreateRibbonButton();
            this.VPRibbon.SuspendLayout();
            this.grpMain.SuspendLayout();
            this.box4.SuspendLayout();
            this.grpJobs.SuspendLayout();
            this.jobsBox1.SuspendLayout();
            this.box2.SuspendLayout();
            this.View.SuspendLayout();
            this.group1.SuspendLayout();
            this.grpTools.SuspendLayout();
            this.grpDataActivity.SuspendLayout();
            this.SuspendLayout();
            // 
            // VPRibbon
            // 
            this.VPRibbon.Groups.Add(this.grpMain);
            this.VPRibbon.Groups.Add(this.grpJobs);
            this.VPRibbon.Groups.Add(this.View);
            this.VPRibbon.Groups.Add(this.group1);
            this.VPRibbon.Groups.Add(this.grpTools);
            this.VPRibbon.Groups.Add(this.grpDataActivity);
            this.VPRibbon.Label = "ValuePRO";
            this.VPRibbon.Name = "VPRibbon";
            // 
            // grpMain
            // 
            this.grpMain.Items.Add(this.box4);
            this.grpMain.Label = "Synchronisation";
            this.grpMain.Name = "grpMain";
            // 
            // box4
            // 
            this.box4.Items.Add(this.btnGetJobs);
            this.box4.Name = "box4";
            // 
            // grpJobs
            // 
            this.grpJobs.Items.Add(this.jobsBox1);
            this.grpJobs.Items.Add(this.separator4);
            this.grpJobs.Items.Add(this.box2);
            this.grpJobs.Items.Add(this.separator1);
            this.grpJobs.Items.Add(this.btnGenerateReport);
            this.grpJobs.Items.Add(this.btnQA);
            this.grpJobs.Label = "Jobs";
            this.grpJobs.Name = "grpJobs";
            // 
            // jobsBox1
            // 
            this.jobsBox1.BoxStyle = Microsoft.Office.Tools.Ribbon.RibbonBoxStyle.Vertical;
            this.jobsBox1.Items.Add(this.cboOffice);
            this.jobsBox1.Items.Add(this.cboValuers);
            this.jobsBox1.Name = "jobsBox1";
            // 
            // cboOffice
            // 
            this.cboOffice.Label = "Offices";
            this.cboOffice.Name = "cboOffice";
            this.cboOffice.SizeString = "wwwwwwwwwwww";
            this.cboOffice.SelectionChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.CboOffice_SelectionChanged);
            // 
            // cboValuers
            // 
            this.cboValuers.Label = "Valuers";
            this.cboValuers.Name = "cboValuers";
            this.cboValuers.SizeString = "wwwwwwwwwwww";
            this.cboValuers.SelectionChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.CboValuers_SelectionChanged);
            // 
            // separator4
            // 
            this.separator4.Name = "separator4";
            // 
            // box2
            // 
            this.box2.BoxStyle = Microsoft.Office.Tools.Ribbon.RibbonBoxStyle.Vertical;
            this.box2.Items.Add(this.cboJobs);
            this.box2.Items.Add(this.cboScenarios);
            this.box2.Items.Add(this.cboTemplate);
            this.box2.Name = "box2";
            // 
            // cboJobs
            // 
            this.cboJobs.Label = "         Job";
            this.cboJobs.Name = "cboJobs";
            this.cboJobs.SizeString = "wwwwwwwwwwwwwwwwwww";
            this.cboJobs.SelectionChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.CboJobs_SelectionChanged);
            // 
            // cboScenarios
            // 
            this.cboScenarios.Enabled = false;
            this.cboScenarios.Label = "Scenario";
            this.cboScenarios.Name = "cboScenarios";
            this.cboScenarios.SizeString = "wwwwwwwwwwwwwwwwwww";
            this.cboScenarios.SelectionChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.CboScenarios_SelectionChanged);
            // 
            // cboTemplate
            // 
            this.cboTemplate.Enabled = false;
            this.cboTemplate.Label = "Template";
            this.cboTemplate.Name = "cboTemplate";
            this.cboTemplate.SizeString = "wwwwwwwwwwwwwwwwwww";
            this.cboTemplate.SelectionChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.CboTemplate_SelectionChanged);
            // 
            // separator1
            // 
            this.separator1.Name = "separator1";
            // 
            // View
            // 
            this.View.Items.Add(this.btnShowHide);
            this.View.Label = "View";
            this.View.Name = "View";
            // 
            // group1
            // 
            this.group1.Items.Add(this.btnOnline);
            this.group1.Items.Add(this.btnCredentials);
            this.group1.Items.Add(this.btnAbout);
            this.group1.Label = "Settings";
            this.group1.Name = "group1";
            // 
            // grpTools
            // 
            this.grpTools.Items.Add(this.btnExport);
            this.grpTools.Label = "Tools";
            this.grpTools.Name = "grpTools";
            this.grpTools.Visible = false;
            // 
            // grpDataActivity
            // 
            this.grpDataActivity.Items.Add(this.btnQASent);
            this.grpDataActivity.Items.Add(this.btnQAReceive);
            this.grpDataActivity.Label = "Data Activity";
            this.grpDataActivity.Name = "grpDataActivity";
            this.grpDataActivity.Visible = false;
            // 
            // btnGetJobs
            // 
            this.btnGetJobs.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnGetJobs.Image = ((System.Drawing.Image)(resources.GetObject("btnGetJobs.Image")));
            this.btnGetJobs.Label = "Refresh";
            this.btnGetJobs.Name = "btnGetJobs";
            this.btnGetJobs.ShowImage = true;
            this.btnGetJobs.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.BtnGetJobs_Click);
            // 
            // btnGenerateReport
            // 
            this.btnGenerateReport.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnGenerateReport.Enabled = false;
            this.btnGenerateReport.Image = ((System.Drawing.Image)(resources.GetObject("btnGenerateReport.Image")));
            this.btnGenerateReport.Label = "Generate Report";
            this.btnGenerateReport.Name = "btnGenerateReport";
            this.btnGenerateReport.ShowImage = true;
            this.btnGenerateReport.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.BtnGenerateReport_Click);
            // 
            // btnQA
            // 
            this.btnQA.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnQA.Image = global::TalvaVex.Properties.Resources.QA;
            this.btnQA.Label = "QA";
            this.btnQA.Name = "btnQA";
            this.btnQA.ShowImage = true;
            this.btnQA.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.BtnQA_Click);
            // 
            // btnShowHide
            // 
            this.btnShowHide.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnShowHide.Image = ((System.Drawing.Image)(resources.GetObject("btnShowHide.Image")));
            this.btnShowHide.Label = "Panels";
            this.btnShowHide.Name = "btnShowHide";
            this.btnShowHide.ShowImage = true;
            this.btnShowHide.Visible = false;
            this.btnShowHide.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.BtnShowHide_Click);
            // 
            // btnOnline
            // 
            this.btnOnline.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnOnline.Image = ((System.Drawing.Image)(resources.GetObject("btnOnline.Image")));
            this.btnOnline.Label = "Online";
            this.btnOnline.Name = "btnOnline";
            this.btnOnline.ShowImage = true;
            this.btnOnline.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.BtnOnline_Click);
            // 
            // btnCredentials
            // 
            this.btnCredentials.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnCredentials.Image = ((System.Drawing.Image)(resources.GetObject("btnCredentials.Image")));
            this.btnCredentials.Label = "Credentials";
            this.btnCredentials.Name = "btnCredentials";
            this.btnCredentials.ShowImage = true;
            this.btnCredentials.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.BtnCredentials_Click);
            // 
            // btnAbout
            // 
            this.btnAbout.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnAbout.Image = ((System.Drawing.Image)(resources.GetObject("btnAbout.Image")));
            this.btnAbout.Label = "About";
            this.btnAbout.Name = "btnAbout";
            this.btnAbout.ShowImage = true;
            this.btnAbout.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.BtnAbout_Click);
            // 
            // btnExport
            // 
            this.btnExport.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnExport.Image = global::TalvaVex.Properties.Resources.export;
            this.btnExport.Label = "Export";
            this.btnExport.Name = "btnExport";
            this.btnExport.ShowImage = true;
            this.btnExport.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.Export_Click);
            // 
            // btnQASent
            // 
            this.btnQASent.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnQASent.Image = global::TalvaVex.Properties.Resources.Loading_0;
            this.btnQASent.Label = "⬆";
            this.btnQASent.Name = "btnQASent";
            this.btnQASent.ShowImage = true;
            // 
            // btnQAReceive
            // 
            this.btnQAReceive.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.btnQAReceive.Image = global::TalvaVex.Properties.Resources.Loading_0;
            this.btnQAReceive.Label = "⬇";
            this.btnQAReceive.Name = "btnQAReceive";
            this.btnQAReceive.ShowImage = true;
            // 
            // MainRibbon
            // 
            this.Name = "MainRibbon";
            this.RibbonType = "Microsoft.Excel.Workbook";
            this.Tabs.Add(this.VPRibbon);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.MainRibbon_Load);
            this.VPRibbon.ResumeLayout(false);
            this.VPRibbon.PerformLayout();
            this.grpMain.ResumeLayout(false);
            this.grpMain.PerformLayout();
            this.box4.ResumeLayout(false);
            this.box4.PerformLayout();
            this.grpJobs.ResumeLayout(false);
            this.grpJobs.PerformLayout();
            this.jobsBox1.ResumeLayout(false);
            this.jobsBox1.PerformLayout();
            this.box2.ResumeLayout(false);
            this.box2.PerformLayout();
            this.View.ResumeLayout(false);
            this.View.PerformLayout();
            this.group1.ResumeLayout(false);
            this.group1.PerformLayout();
            this.grpTools.ResumeLayout(false);
            this.grpTools.PerformLayout();
            this.grpDataActivity.ResumeLayout(false);
            this.grpDataActivity.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
