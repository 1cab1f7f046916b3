using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.Ribbon;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TalvaVex.Tests
{
    [Collection("Server")]
    public class RibbonTests
    {
        private readonly TestPlugin _plugin = new TestPlugin();

        public RibbonTests(ServerFixture server)
        {
            TestEnvironment.Init();
            Settings.SetSettingItem("OfflineMode", "false");
        }

        /// <summary>A ribbon wired as the add-in's MainRibbon wires it, online and refreshed from the server.</summary>
        private MainRibbonShared Ribbon()
        {
            var f = new RibbonFactory();
            var s = new MainRibbonShared(_plugin) { Factory = f };
            foreach (var control in typeof(MainRibbonShared).GetProperties().Where(p => typeof(RibbonControl).IsAssignableFrom(p.PropertyType)))
            {
                control.SetValue(s, typeof(RibbonFactory).GetMethod("Create" + control.PropertyType.Name).Invoke(f, null));
            }
            s.CboOffice.SelectionChanged += (o, e) => s.CboOffice_SelectionChanged();
            s.CboValuers.SelectionChanged += (o, e) => s.CboValuers_SelectionChanged();
            s.CboJobs.SelectionChanged += (o, e) => s.CboJobs_SelectionChanged();
            s.CboTemplate.SelectionChanged += (o, e) => s.CboTemplate_SelectionChanged();
            s.BtnGetJobs.Click += (o, e) => s.BtnGetJobs_Click();
            s.BtnGenerateReport.Click += (o, e) => s.BtnGenerateReport_Click();
            s.BtnOnline.Click += (o, e) => s.BtnOnline_Click();
            s.BtnShowHide.Click += (o, e) => s.BtnShowHide_Click();
            s.CheckInternetConnection();
            s.RenameLabels();
            Assert.True(s.BtnGetJobs.PerformClick());
            return s;
        }

        private static string[] Tags(RibbonDropDown box) => box.Items.Select(i => (string)i.Tag).ToArray();

        private static int Count(string sql) => Convert.ToInt32(SqlCeHelper._ReadOne(sql)[0]);

        [Fact]
        public void Refresh_StoresServerDataTemplatesAndFillsLists()
        {
            SqlCeHelper._ExecNonQuery("DROP TABLE IF EXISTS Valuations");
            SqlCeHelper._ExecNonQuery("DROP TABLE IF EXISTS so_Tenancy");
            SqlCeHelper._ExecNonQuery("CREATE TABLE so_Tenancy (TenancyID INTEGER, JobID INTEGER)");
            SqlCeHelper._ExecNonQuery("INSERT INTO so_Tenancy (TenancyID, JobID) VALUES (99, 7)");
            SqlCeHelper._ExecNonQuery("DELETE FROM Jobs");

            var ribbon = Ribbon();

            Assert.Equal(3, Count("SELECT COUNT(*) FROM Jobs"));
            Assert.Equal("12 High St, Parramatta NSW 2150", SqlCeHelper._ReadOne("SELECT PropertyAddress FROM Valuations WHERE JobID = 7")[0]);
            Assert.True(SqlCeHelper._ExecDataSet("SELECT * FROM Valuations WHERE 1 = 0").Tables[0].Columns.Contains("_Record_Action"));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM so_Tenancy WHERE TenancyID = 99"));
            Assert.Equal("Corner Cafe Pty Ltd", SqlCeHelper._ReadOne("SELECT TenantName FROM so_Tenancy WHERE TenancyID = 1")[0]);
            Assert.Equal("IsMasterUser", ribbon.LoginUserType);
            Assert.True(File.Exists(Path.Combine(TestEnvironment.Root, "ExcelTemplates", "Valuation.xlsx")));
            Assert.Equal(new[] { "0", "2", "1" }, Tags(ribbon.CboOffice));
            Assert.Equal(new[] { "0", "7", "8", "9" }, Tags(ribbon.CboJobs));
            Assert.Equal("Synchronisation", ribbon.GrpMain.Label);
            Assert.Equal("", _plugin.Status.Last());
        }

        [Fact]
        public void Cascade_FiltersListsAndEnablesReportButtons()
        {
            var ribbon = Ribbon();
            Assert.False(ribbon.CboScenarios.Enabled || ribbon.CboTemplate.Enabled || ribbon.BtnGenerateReport.Enabled || ribbon.BtnQA.Enabled);

            Assert.True(ribbon.CboOffice.PerformSelect(1));
            Assert.Equal(new[] { "0", "3" }, Tags(ribbon.CboValuers));
            Assert.Equal(new[] { "0", "9" }, Tags(ribbon.CboJobs));
            Assert.True(ribbon.CboOffice.PerformSelect(2));
            Assert.True(ribbon.CboValuers.PerformSelect(2));
            Assert.Equal(new[] { "0", "8" }, Tags(ribbon.CboJobs));

            ribbon.LoadJobs("1", 1);
            Assert.Equal(new[] { "0", "1", "2" }, Tags(ribbon.CboScenarios));
            Assert.True(ribbon.CboScenarios.Enabled && ribbon.CboTemplate.Enabled);
            Assert.False(ribbon.BtnGenerateReport.Enabled);

            var template = LookupHelper.GetReportTemplateName("1").Split('^')[1];
            Assert.True(ribbon.CboTemplate.PerformSelect(Tags(ribbon.CboTemplate).ToList().IndexOf(template)));
            Assert.True(ribbon.BtnGenerateReport.Enabled && ribbon.BtnQA.Enabled);

            Assert.True(ribbon.CboJobs.PerformSelect(0));
            Assert.False(ribbon.CboScenarios.Enabled || ribbon.CboTemplate.Enabled || ribbon.BtnGenerateReport.Enabled || ribbon.BtnQA.Enabled);
            Assert.Equal(new[] { "0" }, Tags(ribbon.CboScenarios));

            Assert.True(ribbon.CboOffice.PerformSelect(1));
            ribbon.InitialJobId = 7;
            Assert.Equal(new[] { "0", "1", "2", "3" }, Tags(ribbon.CboValuers));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GenerateReport_RendersChosenJobUnlessItsReportIsOpen(bool alreadyOpen)
        {
            var ribbon = Ribbon();
            var report = Path.Combine(TestEnvironment.Root, "Reports", "Summary_8_3.xlsx");
            if (File.Exists(report))
            {
                File.Delete(report);
            }
            _plugin.OpenJob = alreadyOpen ? 8 : 0;
            ribbon.LoadJobs("0", Tags(ribbon.CboJobs).ToList().IndexOf("8"));
            ribbon.CboScenarios.PerformSelect(1);
            ribbon.CboTemplate.PerformSelect(Tags(ribbon.CboTemplate).ToList().IndexOf("2"));

            Assert.True(ribbon.BtnGenerateReport.PerformClick());

            Assert.Equal(!alreadyOpen, File.Exists(report));
            Assert.Equal(alreadyOpen ? 0 : 1, _plugin.Loaded.Count);
            if (!alreadyOpen)
            {
                var properties = JObject.Parse(File.ReadAllText(_plugin.Loaded[0]))["Properties"];
                Assert.Equal(new[] { "8", "2", "3" }, new[] { "JobID", "ReportTemplateID", "ScenarioID" }.Select(p => (string)properties[p]));
            }
        }

        private static List<bool> Published<TMessage>(Action action) where TMessage : Prism.Events.PubSubEvent<bool>, new()
        {
            var seen = new List<bool>();
            Action<bool> record = seen.Add;
            EventAggregator.ev.GetEvent<TMessage>().Subscribe(record);
            try
            {
                action();
            }
            finally
            {
                EventAggregator.ev.GetEvent<TMessage>().Unsubscribe(record);
            }
            return seen;
        }

        [Fact]
        public void OnlineButton_SwitchesModeAndRealTimeConnection()
        {
            var ribbon = Ribbon();
            var reconnects = Published<SignalRReconnectMessage>(() =>
            {
                ribbon.BtnOnline.PerformClick();
                Assert.Equal("true", Settings.GetSettingItem("OfflineMode"));
                Assert.Equal("Offline", ribbon.BtnOnline.Label);
                SqlCeHelper._ExecNonQuery("DELETE FROM Jobs");
                ribbon.BtnGetJobs.PerformClick();
                Assert.Equal(0, Count("SELECT COUNT(*) FROM Jobs"));
                Assert.Contains("offline", _plugin.Status.Last());
                ribbon.BtnOnline.PerformClick();
            });
            Assert.Equal("Online", ribbon.BtnOnline.Label);
            Assert.Equal(new[] { false, true }, reconnects);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ShowHide_TogglesPanelsOnlyWithAnOpenReport(bool reportOpen)
        {
            var ribbon = Ribbon();
            _plugin.AnyOpen = reportOpen;
            var shown = Published<RibbonShowHideMessage>(() =>
            {
                ribbon.BtnShowHide.PerformClick();
                ribbon.BtnShowHide.PerformClick();
            });
            Assert.Equal(reportOpen ? new[] { false, true } : new bool[0], shown);
        }

        private class TestPlugin : IOfficePlugin
        {
            public readonly List<string> Status = new List<string>();
            public readonly List<string> Loaded = new List<string>();
            public int OpenJob;
            public bool AnyOpen;

            public bool SilentSave { get; set; }
            public bool SkipControlEvents { get; set; }
            public Dispatcher Dispatcher { get; set; }
            public void SetStatusBar(string status) => Status.Add(status);
            public bool ActiveOpenedDocument(int currentJob) => currentJob == OpenJob;
            public void LoadAndRenderFile(string filename) => Loaded.Add(filename);
            public bool AnyVpDocumentsOpened() => AnyOpen;
            public CultureInfo GetCurrentCulture() => CultureInfo.CurrentUICulture;
            public EditPanelVM GetWorkbookEditPanelVM() => null;
            public object GetExtendedEditPanelVM(string jobId, EditorModel editorModel) => null;
            public float GetDisplayScaleFactor(dynamic window) => 1;
            public CustomTaskPaneCollection GetCustomTaskPanes() => null;
            public object GetCurrentWorkingArea() => null;
            public MainRibbonShared GetMainRibbonShared() => null;
            public void ActiveWorkbook() { }
            public void CloseActiveWorkbook() { }
            public void ClearOrphanedPanes() { }
            public void ClearTreeSelection(string jobId) { }
            public void RemoveObject(string key) { }
            public void SetShowOrHide(bool showPanels) { }
            public void UpdateFieldValue(bool updateCurrentFieldValue, string jobId) { }
            public void DoUpdateField(FieldBase field) { }
            public void BusStop() { }
            public EditPanelVM GetActualDocumentDataEditPanelVM() => null;
            public TreePanelViewModel GetActualDocumentDataTreePanelViewModel() => null;
            public void ClearEditPanel() { }
            public void SetDataActivityToOffline(bool connected, bool signalR) { }
            public void CheckQA(bool reload) { }
            public void SwitchToLegacyQA() { }
        }
    }
}
