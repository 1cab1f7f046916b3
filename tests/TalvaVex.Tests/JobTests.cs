using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.RemoteSync;
using ElbeZo_Office_Plugin_Library.Synchronization;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Newtonsoft.Json.Linq;
using TalvaVex.Common;
using TalvaVex.Models;
using Xunit;
using static ElbeZo_Office_Plugin_Library.Common.TagReplacer;
using Form = System.Windows.Forms.Form;

namespace TalvaVex.Tests
{
    /// <summary>The jobs of the add-in (J1-J23), each started as Excel or the ribbon starts it, with the add-in loaded
    /// into the stand-in Excel as the Excel program (stubs/Excel) loads it and the server replacement behind it.</summary>
    [Collection("Server")]
    public class JobTests
    {
        private readonly ServerFixture _server;

        /// <summary>
        /// xUnit runs this before every test, so the OfflineMode that J22 turns on and the alpha
        /// features that J10 turns on, which those tests leave set, are off again for the next
        /// test.
        /// </summary>
        public JobTests(ServerFixture server)
        {
            _server = server;
            Settings.SetSettingItem("OfflineMode", "false");
            Settings.SetSettingItem("EnableAlphaFeatures", "false");
        }

        /// <summary>
        /// Owns one Excel Application with the add-in loaded into it; Book is set only by Open, so
        /// the cell indexer needs Open first.
        /// </summary>
        private sealed class Host : IDisposable
        {
            public readonly Application Excel = new Application();
            public readonly ThisAddIn AddIn = new ThisAddIn();
            public Workbook Book;

            /// <summary>
            /// When refresh is true the Get Jobs click must return true or construction fails; J01,
            /// J13, J17, J21 and J22 pass false to leave the click out.
            /// </summary>
            public Host(bool refresh = true)
            {
                AddInLoader.Load(AddIn, Excel);
                Assert.True(!refresh || Ribbon.btnGetJobs.PerformClick());
            }

            public MainRibbon Ribbon => Globals.Ribbons.MainRibbon;

            /// <summary>
            /// Addresses are on the first worksheet of Book, e.g. this["B7"] is the cell named for
            /// LandArea in job 7's report.
            /// </summary>
            public Range this[string address] => Book.Worksheets[1].Cells.get_Range(address);

            /// <summary>Opens job 7's rendered Valuation report. InitAddInAsync stops at IsValidValuerNJob here (it names
            /// WPF); what it does after that is done here with the add-in's own classes, in its order.</summary>
            public WorkbookData Open(ServerFixture server)
            {
                var path = Path.Combine(TestEnvironment.Root, "Valuation_7.xlsx");
                File.WriteAllText(path, server.Get("report?jobId=7&scenarioId=1&reportTemplateId=1"));
                Book = Excel.Workbooks.Open(path);
                // Clears what FieldFactory holds for job 7 before this open adds controls to its
                // fields through GetField and AddControl.
                FieldFactory.ClearJob("7");
                var data = new WorkbookData(Book, "7", "1");
                // The tree follows job 7's data entry template, and the view model is given the
                // same TreePanelModel that WorkbookData holds, so both refer to one model.
                data.TreePanelViewModel = new TreeBuilder("7").BuildTree(LookupHelper.GetDataEntryTemplateID("7"));
                data.TreePanelModel = new TreePanelModelExcel("7");
                data.TreePanelViewModel.TreePanelModel = data.TreePanelModel;
                // Chunks and charts are gathered only with alpha features on, which J10 turns on.
                if (Settings.IsEnableAlphaFeatures)
                {
                    data.CollectChuncksNCharts();
                }
                // Registered under job and scenario, 7-1, where the add-in's handlers look it up;
                // J20 checks it is removed when the book closes.
                AddIn._workbookData["7-1"] = data;
                DocumentHelper.SetProperties(Book, "SkipAllElbeZoEvents", "False");
                RenderDataSetLoaderMin.LoadRenderFileVariables(Book, 7, 1, 1, null, false);
                var conflicts = new ConflictFinder();
                // Every name passing AFTag.Test is compared in en-AU with its stored field,
                // recorded with the cell's text in NamedRangeValues, and its second part, the
                // control id such as 6 in AF.6.105..., is added to the field's controls.
                foreach (var name in Book.Names.Cast<Name>().Where(n => AFTag.Test(n.Name)))
                {
                    var parts = name.Name.Split('.');
                    var field = FieldFactory.GetField(parts[2] + parts[4], "7");
                    var text = Convert.ToString(name.RefersToRange.Value2);
                    conflicts.FindConflict(text, field, "en-AU");
                    data.NamedRangeValues.Add(name.Name, text);
                    field.AddControl(parts[1]);
                }
                // TriggerWindow shows the conflict window only when something was found and
                // returns the fields whose stored value was kept; each is written back into its
                // cell, which J05 shows also updates NamedRangeValues.
                foreach (var field in conflicts.TriggerWindow("7", Excel.Hwnd))
                {
                    AddIn.SetCellValue(field.JobID, field.Table, field.KeyId, field.FieldName, field.Value, true);
                }
                return data;
            }

            public void Dispose() => AddInLoader.Unload(AddIn);
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart, about ten seconds in all, then checks once more so
        /// a failure is reported by Assert.True here.
        /// </summary>
        private static void Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        // answers the next dialog of this thread as its user would: fill, then click the button; returns its caption
        private static List<string> Answer(string button, Action<Form> fill = null)
        {
            // The list comes back empty and is filled later, when the timer finds a form, so
            // callers read it only after the dialog has been answered.
            var captions = new List<string>();
            // A Windows Forms timer ticks through the message loop of the thread that started it,
            // so it runs while a modal dialog on the test thread is pumping messages, which is how
            // it can click while the test is blocked in that dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The last open form is taken as the newest; the timer stops at once, so one
                // Answer call handles one dialog.
                var form = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault();
                if (form != null)
                {
                    timer.Stop();
                    captions.Add(form.Text);
                    fill?.Invoke(form);
                    // Searches the form's top-level controls and their direct children only; First
                    // throws if no button there has exactly that text.
                    form.Controls.Cast<System.Windows.Forms.Control>().SelectMany(c => c.Controls.Cast<System.Windows.Forms.Control>().Concat(new[] { c }))
                        .OfType<System.Windows.Forms.Button>().First(b => b.Text == button).PerformClick();
                }
            };
            timer.Start();
            return captions;
        }

        /// <summary>
        /// A thread that owns a mutex can take it again, so the test must try from another thread:
        /// WaitOne(0) there succeeds only if nobody else holds it, and the mutex is released
        /// straight away so the check leaves it as it found it; Join makes sure free is set before
        /// it is read.
        /// </summary>
        private static bool FreeElsewhere(Mutex mutex)
        {
            var free = false;
            var thread = new Thread(() =>
            {
                free = mutex.WaitOne(0);
                if (free)
                {
                    mutex.ReleaseMutex();
                }
            });
            thread.Start();
            thread.Join();
            return free;
        }

        /// <summary>
        /// The Tag strings of the drop-down's items in list order, e.g. 0, 7, 8, 9 for the jobs
        /// after a refresh.
        /// </summary>
        private static string[] Tags(RibbonDropDown box) => box.Items.Select(i => (string)i.Tag).ToArray();

        /// <summary>
        /// First column of the first row _ReadOne returns, as a string; when there is no row, null
        /// is passed to ConvertToString.
        /// </summary>
        private static string Local(string sql) => Utils.ConvertToString(SqlCeHelper._ReadOne(sql)?[0]);

        /// <summary>
        /// Downloads the whole mobile data set as the fixture's user on every call, which
        /// Eventually repeats, and picks the row whose key column, read as an int, equals keyValue;
        /// null means the server has no such row, as J10 checks after a delete.
        /// </summary>
        private static string ServerValue(string field, string table = "Valuations", string key = "JobID", int keyValue = 7)
        {
            using (var ws = MobileWebServiceFactory.NewService())
            {
                var row = ws.DownloadMobileData(ServerFixture.UserName, ServerFixture.Password).Tables[table].Rows.Cast<DataRow>()
                    .FirstOrDefault(r => Convert.ToInt32(r[key]) == keyValue);
                return row == null ? null : Utils.ConvertToString(row[field]);
            }
        }

        [Fact]
        public void J01_StartLoadsTheRibbonOnlineAndHoldsTheMutex()
        {
            // No Get Jobs click, so everything checked comes from loading alone; the ribbon's
            // mutex must be held, so another thread cannot take it.
            using (var host = new Host(false))
            {
                Assert.True(host.Ribbon.shared.Online);
                Assert.Equal("Online", host.Ribbon.btnOnline.Label);
                Assert.Equal("Synchronisation", host.Ribbon.grpMain.Label);
                Assert.False(FreeElsewhere(host.Ribbon.shared.conCheck));
            }
        }

        [Fact]
        public void J02_RefreshStoresServerDataTemplatesAndFillsLists()
        {
            // Local tables are dropped or given a stray tenancy 99 for job 7 and Jobs is emptied,
            // so every value checked after the refresh has to come from the server, and the
            // vanished row 99 shows so_Tenancy is replaced rather than merged.
            SqlCeHelper._ExecNonQuery("DROP TABLE IF EXISTS Valuations");
            SqlCeHelper._ExecNonQuery("DROP TABLE IF EXISTS so_Tenancy");
            SqlCeHelper._ExecNonQuery("CREATE TABLE so_Tenancy (TenancyID INTEGER, JobID INTEGER)");
            SqlCeHelper._ExecNonQuery("INSERT INTO so_Tenancy (TenancyID, JobID) VALUES (99, 7)");
            SqlCeHelper._ExecNonQuery("DELETE FROM Jobs");

            using (var host = new Host())
            {
                Assert.Equal("3", Local("SELECT COUNT(*) FROM Jobs"));
                Assert.Equal("12 High St, Parramatta NSW 2150", Local("SELECT PropertyAddress FROM Valuations WHERE JobID = 7"));
                // WHERE 1 = 0 returns no rows but still gives the columns, which must include
                // _Record_Action.
                Assert.True(SqlCeHelper._ExecDataSet("SELECT * FROM Valuations WHERE 1 = 0").Tables[0].Columns.Contains("_Record_Action"));
                Assert.Equal("0", Local("SELECT COUNT(*) FROM so_Tenancy WHERE TenancyID = 99"));
                Assert.Equal("Harbour Dental", Local("SELECT TenantName FROM so_Tenancy WHERE TenancyID = 2"));
                Assert.Equal("IsMasterUser", host.Ribbon.shared.LoginUserType);
                Assert.True(File.Exists(Path.Combine(TestEnvironment.Root, "ExcelTemplates", "Valuation.xlsx")));
                // Lists start with a 0 item and keep the order shown, office 2 before office 1.
                Assert.Equal(new[] { "0", "2", "1" }, Tags(host.Ribbon.cboOffice));
                Assert.Equal(new[] { "0", "7", "8", "9" }, Tags(host.Ribbon.cboJobs));
                // The status bar is empty once the refresh is done.
                Assert.Equal("", host.Excel.StatusBar);
            }
        }

        [Fact]
        public void J03_CascadeFiltersListsAndEnablesReportButtons()
        {
            using (var host = new Host())
            {
                var ribbon = host.Ribbon;
                // With nothing chosen, the scenario and template lists, Generate Report and QA are
                // all off.
                Assert.False(ribbon.cboScenarios.Enabled || ribbon.cboTemplate.Enabled || ribbon.btnGenerateReport.Enabled || ribbon.btnQA.Enabled);

                // Office index 1 narrows the valuers to 3 and the jobs to 9; office index 2 with
                // valuer index 2 leaves job 8.
                Assert.True(ribbon.cboOffice.PerformSelect(1));
                Assert.Equal(new[] { "0", "3" }, Tags(ribbon.cboValuers));
                Assert.Equal(new[] { "0", "9" }, Tags(ribbon.cboJobs));
                Assert.True(ribbon.cboOffice.PerformSelect(2));
                Assert.True(ribbon.cboValuers.PerformSelect(2));
                Assert.Equal(new[] { "0", "8" }, Tags(ribbon.cboJobs));

                // Loading the jobs fills scenarios 1 and 2 and turns on the scenario and template
                // lists, but Generate Report stays off until a template is chosen; choosing the
                // template tagged 1 turns it and QA on.
                ribbon.shared.LoadJobs("1", 1);
                Assert.Equal(new[] { "0", "1", "2" }, Tags(ribbon.cboScenarios));
                Assert.True(ribbon.cboScenarios.Enabled && ribbon.cboTemplate.Enabled);
                Assert.False(ribbon.btnGenerateReport.Enabled);
                Assert.True(ribbon.cboTemplate.PerformSelect(Tags(ribbon.cboTemplate).ToList().IndexOf("1")));
                Assert.True(ribbon.btnGenerateReport.Enabled && ribbon.btnQA.Enabled);

                // Choosing the jobs' leading 0 item turns all four off again.
                Assert.True(ribbon.cboJobs.PerformSelect(0));
                Assert.False(ribbon.cboScenarios.Enabled || ribbon.cboTemplate.Enabled || ribbon.btnGenerateReport.Enabled || ribbon.btnQA.Enabled);

                Assert.True(ribbon.cboOffice.PerformSelect(1));
                // After office index 1 is chosen and InitialJobId set to 7, every valuer is
                // listed, not only valuer 3.
                ribbon.shared.InitialJobId = 7;
                Assert.Equal(new[] { "0", "1", "2", "3" }, Tags(ribbon.cboValuers));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void J04_GenerateReportRendersTheChosenJobUnlessItsReportIsOpen(bool alreadyOpen)
        {
            // The file is deleted first, so its presence afterwards shows this click wrote it.
            var report = Path.Combine(TestEnvironment.Root, "Reports", "Summary_7_2.xlsx");
            File.Delete(report);
            using (var host = new Host())
            {
                // With job 7's report open and another workbook active, the click must bring that
                // report forward instead of rendering a new file.
                if (alreadyOpen)
                {
                    host.Open(_server);
                    host.Excel.Workbooks.Add();
                }
                // Scenario index 2 is the one tagged 2 (tags 0, 1, 2), and the template tagged 2
                // is found by its tag, which gives the report file Summary_7_2.
                host.Ribbon.shared.LoadJobs("0", 1);
                host.Ribbon.cboScenarios.PerformSelect(2);
                host.Ribbon.cboTemplate.PerformSelect(Tags(host.Ribbon.cboTemplate).ToList().IndexOf("2"));

                // the rendered report is saved, then LoadAndRenderFile (it names WPF) stops here
                Assert.True(host.Ribbon.btnGenerateReport.PerformClick());

                Assert.Equal(!alreadyOpen, File.Exists(report));
                Assert.Equal(alreadyOpen, host.Excel.ActiveWorkbook?.Name == "Valuation_7.xlsx");
                if (!alreadyOpen)
                {
                    // The saved report is JSON whose Properties hold the job, template and
                    // scenario the render was asked for.
                    var properties = JObject.Parse(File.ReadAllText(report))["Properties"];
                    Assert.Equal(new[] { "7", "2", "2" }, new[] { "JobID", "ReportTemplateID", "ScenarioID" }.Select(p => (string)properties[p]));
                }
            }
        }

        [Fact]
        public void J05_OpeningAJobReportSetsTheRibbonBuildsItsFieldsAndOffersConflicts()
        {
            using (var host = new Host())
            {
                // LandArea is changed locally to 640 so the stored value differs from the report's
                // cell and the conflict window appears; Answer is set up first because Open blocks
                // in TriggerWindow until that window closes.
                SqlCeHelper._ExecNonQuery("UPDATE Valuations SET LandArea = 640 WHERE JobID = 7");
                var captions = Answer("OK");

                var data = host.Open(_server);

                // The open marks the workbook with RunOpenDocument and sets the ribbon to valuer 1
                // and job 7.
                Assert.Equal("true", host.Book.ReadDocumentProperty("RunOpenDocument"));
                Assert.Equal("1", host.Ribbon.cboValuers.SelectedItem.Tag);
                Assert.Equal("7", host.Ribbon.cboJobs.SelectedItem.Tag);
                Assert.Equal(new[] { "Property", "Valuation", "Tenancies" }, data.TreePanelViewModel.RootNode.Children.Select(n => n.Label));
                Assert.IsType<EditPanelVMExcel>(data.EditPanelVM);
                // the stored 640 differed from the document's value and was kept
                Assert.Single(captions);
                // NamedRangeValues held the report's text after Open's loop, so 640 there means
                // the write-back updated it too.
                Assert.Equal("640", Convert.ToString(host["B7"].Value2));
                Assert.Equal("640", data.NamedRangeValues["AF.6.105.Valuations.7.LandArea.Number"]);
            }
        }

        [Fact]
        public void J06_WindowActivateSetsTheRibbonForTheActiveWorkbook()
        {
            using (var host = new Host())
            {
                host.Open(_server);
                // The added workbook becomes active, which hides the tools group and Show/Hide and
                // turns Generate Report off; activating the report brings them back and reselects
                // job 7.
                host.Excel.Workbooks.Add();
                Assert.False(host.Ribbon.grpTools.Visible || host.Ribbon.btnGenerateReport.Enabled || host.Ribbon.btnShowHide.Visible);

                host.Book.Activate();
                Assert.True(host.Ribbon.grpTools.Visible && host.Ribbon.btnGenerateReport.Enabled && host.Ribbon.btnShowHide.Visible);
                Assert.Equal("7", host.Ribbon.cboJobs.SelectedItem.Tag);
            }
        }

        [Fact]
        public void J07_EditedFieldCellsReachTheDatabasesAndTheirInWordsField()
        {
            using (var host = new Host())
            {
                var data = host.Open(_server);
                // PropertyAddress is made read-only, the Comments name removed and a name for an
                // unknown field recorded, so the edits below also meet a refused write, a vanished
                // name and a name with no field.
                SqlCeHelper._ExecNonQuery("UPDATE Fields SET ReadOnly = 1 WHERE FieldName = 'PropertyAddress'");
                host.Book.Names.Item("AF.10.109.Valuations.7.Comments.Text").Delete();
                data.NamedRangeValues["AF.99.999.Valuations.7.Unknown.Text"] = "";

                // B3 is PropertyAddress, read-only so its text is not stored; B4's emptied value
                // clears ValuationDate; B7 is LandArea; B9's value is spelt into
                // DCValueAdoptedPSMInWords and C9.
                host["B3"].Enter("Read only");
                host["B4"].Enter("");
                host["B7"].Enter("700");
                host["B9"].Enter("2500");

                // LandArea is waited for on the server, and the local copy is checked at once, so
                // it must be written by then.
                Eventually(() => ServerValue("LandArea") == "700");
                Assert.Equal("700", Local("SELECT LandArea FROM Valuations WHERE JobID = 7"));
                Assert.Equal("12 High St, Parramatta NSW 2150", Local("SELECT PropertyAddress FROM Valuations WHERE JobID = 7"));
                Eventually(() => Local("SELECT ValuationDate FROM Valuations WHERE JobID = 7") == "");
                // the removed name is dropped, past the name of no known field
                Assert.DoesNotContain("AF.10.109.Valuations.7.Comments.Text", data.NamedRangeValues.Keys);
                // 2500 reaches the in-words field as Two Thousand Five Hundred, both in the local
                // row and in cell C9.
                Eventually(() => Local("SELECT DCValueAdoptedPSMInWords FROM Valuations WHERE JobID = 7") == "Two Thousand Five Hundred");
                Eventually(() => "Two Thousand Five Hundred".Equals(host["C9"].Value2));
            }
        }

        [Fact]
        public void J08_SelectingAFieldCellMakesItTheCurrentField()
        {
            using (var host = new Host())
            {
                var data = host.Open(_server);

                // B3 carries control 2, PropertyAddress's AF.2 name; selection is handled in the
                // background, hence Eventually, and E3, with no field name, clears the current
                // field.
                host["B3"].Select();

                Eventually(() => data.EditorModel.CurField?.FieldName == "PropertyAddress");
                Assert.Equal("2", data.TreePanelModel.CurControlId);
                host["E3"].Select();
                Eventually(() => data.EditorModel.CurField == null);
            }
        }

        [Fact]
        public void J09_AfterRecalculationRightBackFormulaCellsUpdateTheirFields()
        {
            using (var host = new Host())
            {
                var data = host.Open(_server);
                // the change's first cell has no name
                host["A7:B7"].Enter("=B9/2");
                // The formula marks B7 as right-back: a cell comment naming table and field, and
                // an entry under the sheet's name keyed by the cell's AF name.
                Assert.Equal("VPRightBack.Valuations.LandArea", host["B7"].Comment.Text());
                Assert.True(data.vpRightBacks["Sheet1"].ContainsKey("AF.6.105.Valuations.7.LandArea.Number"));
                // The stored LandArea is set to 1, so the final equality has to be reached through
                // the recalculation rather than by what was stored.
                SqlCeHelper._ExecNonQuery("UPDATE Valuations SET LandArea = 1 WHERE JobID = 7");

                host.Excel.Calculate();

                Eventually(() => Local("SELECT LandArea FROM Valuations WHERE JobID = 7") == Convert.ToString(host["B7"].Value2));
            }
        }

        [Fact]
        public void J10_DeletingASubObjectRowRenamesTheRowsBelowAndDeletesTheRecord()
        {
            // Alpha features give the Cell menu its tenancy entries; the constructor turns them
            // off again for the next test.
            Settings.SetSettingItem("EnableAlphaFeatures", "true");
            // first a delete that does not reach the server, then one that does
            foreach (var serverDown in new[] { true, false })
            {
                // The down pass runs first because it leaves tenancy 1 on the server, and the next
                // Host's refresh brings it back locally for the up pass to delete.
                using (var host = new Host())
                {
                    var data = host.Open(_server);

                    // A right click on A14, tenancy 1's row, builds the Cell menu with Add Tenancy
                    // and without &Insert....
                    host.Excel.RightClick(host["A14"]);
                    var menu = host.Excel.CommandBars["Cell"].Controls.Select(c => c.Caption).ToList();
                    Assert.Contains("Add Tenancy", menu);
                    Assert.DoesNotContain("&Insert...", menu);
                    // Answers with OK the dialog the delete shows.
                    Answer("OK");
                    // Port 1 on loopback gives a server that cannot be reached; Record.Exception
                    // keeps any exception from the delete from ending the test, and ServerUrl is
                    // reset straight after.
                    Settings.SetSettingItem("ServerUrl", serverDown ? "http://127.0.0.1:1/" : _server.Url);
                    Record.Exception(() => host.Excel.CommandBars["Cell"].Controls.First(c => c.Caption == "Delete Tenancy").Execute());
                    Settings.SetSettingItem("ServerUrl", _server.Url);

                    // In both passes tenancy 2, Harbour Dental, moves up into row 14 under the
                    // name vpTable.1.so_Tenancy.2, and tenancy 1's tree node is gone.
                    Assert.Equal("Harbour Dental", host["A14"].Value2);
                    Assert.Contains("vpTable.1.so_Tenancy.2", host.Book.Names.Cast<Name>().Select(n => n.Name));
                    Assert.Null(data.TreePanelViewModel.FindNodeByNameID(data.TreePanelViewModel.RootNode, "1", true));
                    // a delete that did not reach the server keeps the local record
                    Assert.Equal(serverDown ? "1" : "0", Local("SELECT COUNT(*) FROM so_Tenancy WHERE TenancyID = 1"));
                    Assert.Equal(serverDown, ServerValue("TenantName", "so_Tenancy", "TenancyID", 1) != null);
                }
            }
        }

        [Fact]
        public void J11_ValuesSentToTheJobGroupReachTheCellsAndTheIndicator()
        {
            using (var host = new Host())
            {
                host.Open(_server);
                // A second BusClient joins job 7's group and sends LandArea 777 as another user
                // would.
                var other = new BusClient();
                other.Connect();
                Eventually(() => other.IsConnected);
                other.JoinGroup("7");

                // Sent every 200 ms, up to 50 times, until B7 shows 777, so one send arriving
                // before the host receives is not the only try.
                for (var i = 0; i < 50 && Convert.ToString(host["B7"].Value2) != "777"; i++, Thread.Sleep(200))
                {
                    other.SendValues("7", "Valuations", "7", "LandArea", "Land area", "Number", "777");
                }

                other.ForceCloseConnection();
                Assert.Equal("777", host["B7"].Value2);
                // Receiving also gives btnQAReceive a description.
                Eventually(() => host.Ribbon.btnQAReceive.Description != null);

                // a pushed value leaves a formula cell as it is
                host["B7"].Enter("=B9/2");
                var field = FieldFactory.GetField("LandArea", "7", "7");
                field.Value = "1";
                EventAggregator.ev.GetEvent<ValueChangedMessage>().Publish(field);
                Assert.True(host["B7"].HasFormula);
            }
        }

        [Fact]
        public void J12_ADraggedFieldIsPlacedSelectedAndTakesEditedValues()
        {
            using (var host = new Host())
            {
                var data = host.Open(_server);
                var field = FieldFactory.GetField("LandArea", "7", "7");
                // E3 is selected first because PlaceDragged puts the field at the active cell.
                host["E3"].Select();

                data.TreePanelModel.PlaceDragged(field);
                // the same cell again is refused
                data.TreePanelModel.PlaceDragged(field);

                // Two controls: LandArea's own 6 in B7 and 20, the one placed in E3; selecting
                // control 6 moves the active cell to row 7.
                Assert.Equal(2, data.TreePanelModel.GetTotalControls(field));
                var controls = data.TreePanelModel.GetSortedControls(field);
                Assert.Equal(new[] { "20", "6" }, controls);
                data.TreePanelModel.SelectControl("6");
                Assert.Equal(7, host.Excel.ActiveCell.Row);

                // the edit panel's value, as DoUpdateField publishes it (its Dispatcher.Invoke is not in Mono)
                field.Value = "800";
                EventAggregator.ev.GetEvent<ValueChangedMessage>().Publish(field);
                // One published value reaches both of the field's cells.
                Assert.Equal(new object[] { "800", "800" }, new[] { host["B7"].Value2, host["E3"].Value2 });
            }
        }

        [Fact]
        public void J13_DroppedImagesGoToInsertImageAndMissingFilesAreSkipped()
        {
            // No refresh is needed, only an open workbook; publishing the Photo, whose file does
            // not exist, must return without an exception.
            using (var host = new Host(false))
            {
                host.Excel.Workbooks.Add();
                var photo = new Photo { ImagePath = Path.Combine(TestEnvironment.Root, "missing.png") };
                EventAggregator.ev.GetEvent<MultipleImageDraggedMessage>().Publish(new List<VPObject> { photo });

                // InsertImage names WPF: a page that exists ends there
                var page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "Loading_0.png");
                // Loading_0.png is looked up beside the test assembly, so the file exists and the
                // drop goes on into InsertImage.
                var ex = Assert.ThrowsAny<Exception>(() => EventAggregator.ev.GetEvent<ImageDraggedMessage>().Publish(new VPDocument(new[] { page })));
                Assert.Contains("Presentation", ex.Message);
            }
        }

        [Fact]
        public void J14_QAFindsFieldsWithoutValueAndRunsAgain()
        {
            using (var host = new Host())
            {
                var data = host.Open(_server);

                // QA on: the checks run, then the QA window (WPF) stops here
                Assert.ThrowsAny<Exception>(() => host.Ribbon.btnQA.PerformClick());
                // Comments had a value, so the checks did not list it.
                Assert.DoesNotContain(host.AddIn._qa.Results, r => r.Field.FieldName == "Comments");
                // B10 is the Comments cell; once emptied, the next QA click returns true and
                // reports Comments with No value.
                host["B10"].Enter("");
                Assert.True(host.Ribbon.btnQA.PerformClick());
                Assert.Contains(host.AddIn._qa.Results, r => r.Field.FieldName == "Comments" && r.Message == "No value");

                // Turning QA mode on through the tree model checks the ribbon's QA button, and
                // PerformQAOnline then sends the empty Comments to the server.
                data.TreePanelModel.EnableQAMode(true);
                Assert.True(host.Ribbon.btnQA.Checked);
                data.TreePanelModel.PerformQAOnline();
                Eventually(() => ServerValue("Comments") == "");
            }
        }

        [Fact]
        public void J15_ShowHideTogglesTheReportsPanes()
        {
            using (var host = new Host())
            {
                var data = host.Open(_server);
                // the panes PanelsShared would have made (its views are WPF)
                data.LeftTaskPane = host.AddIn.CustomTaskPanes.Add(new System.Windows.Forms.UserControl(), "ElbeZo");
                data.RightTaskPane = host.AddIn.CustomTaskPanes.Add(new System.Windows.Forms.UserControl(), "ElbeZo");
                data.LeftTaskPane.Visible = data.RightTaskPane.Visible = true;
                // HidePanels false means the panes count as shown, so the first click hides both
                // and the second shows them again.
                host.Ribbon.shared.HidePanels = false;

                host.Ribbon.btnShowHide.PerformClick();
                Assert.False(data.LeftTaskPane.Visible || data.RightTaskPane.Visible);
                host.Ribbon.btnShowHide.PerformClick();
                Assert.True(data.LeftTaskPane.Visible && data.RightTaskPane.Visible);
            }
        }

        [Fact]
        public void J16_TheCredentialsWindowSignsInAnotherUserAndRefreshes()
        {
            using (var host = new Host())
            {
                try
                {
                    // The dialog's first two text boxes take user name and password; OK signs in
                    // as anna.
                    Answer("OK", form =>
                    {
                        var boxes = form.Controls.OfType<System.Windows.Forms.TextBox>().ToList();
                        boxes[0].Text = "anna";
                        boxes[1].Text = "anna123";
                    });

                    Assert.True(host.Ribbon.btnCredentials.PerformClick());

                    // The new name is saved to settings and anna signs in as a valuer, not a
                    // master user; the finally block puts the fixture's account back for later
                    // tests.
                    Assert.Equal("anna", Settings.GetSettingItem("UserName"));
                    Assert.Equal("IsValuer", host.Ribbon.shared.LoginUserType);
                }
                finally
                {
                    Settings.SetSettingItem("UserName", ServerFixture.UserName);
                    Settings.SetSettingItem("Password", ServerFixture.Password);
                }
            }
        }

        [Fact]
        public void J17_AboutShowsTheProduct()
        {
            using (var host = new Host(false))
            {
                // Assert.Single shows exactly one dialog was answered, and its caption must start
                // with About ElbeZo.
                var captions = Answer("OK");
                Assert.True(host.Ribbon.btnAbout.PerformClick());
                Assert.StartsWith("About ElbeZo", Assert.Single(captions));
            }
        }

        [Fact]
        public void J18_ExportSavesTheReportUnderItsNameAndTheTime()
        {
            using (var host = new Host())
            {
                host.Open(_server);

                Assert.True(host.Ribbon.btnExport.PerformClick());

                // The export reports its file's path in the status bar; backslashes are turned
                // into / before comparing it with Path.Combine's path, and the name must start
                // with the report's name and job.
                var path = (string)host.Excel.StatusBar;
                Assert.StartsWith(Path.Combine(TestEnvironment.Root, "Exports", "Valuation_7_"), path.Replace('\\', '/'));
                Assert.True(File.Exists(path.Replace('\\', '/')));
            }
        }

        [Fact]
        public void J19_SavingAReportUploadsIt()
        {
            using (var host = new Host())
            {
                host.Open(_server);
                var uploads = Path.Combine(_server.DataFolder, "uploads", "7");
                // Files already in job 7's uploads folder are counted first, so exactly one new
                // file must appear; the upload runs in the background, hence Eventually.
                var before = Directory.Exists(uploads) ? Directory.GetFiles(uploads).Length : 0;

                host.Book.SaveAs(Path.Combine(TestEnvironment.Root, "Saved.xlsx"), Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                Eventually(() => Directory.Exists(uploads) && Directory.GetFiles(uploads).Length == before + 1);
                // SaveAs also renames the open book.
                Assert.Equal("Saved.xlsx", host.Book.Name);
            }
        }

        [Fact]
        public void J20_ClosingAReportDropsItsDataAndTemplate()
        {
            using (var host = new Host())
            {
                host.Open(_server);

                // Closing the report removes its WorkbookData and leaves Excel with no workbook
                // open.
                host.Book.Close();

                Assert.Empty(host.AddIn._workbookData);
                Assert.Empty(host.Excel.Workbooks);
            }
        }

        [Fact]
        public void J21_ShutdownReleasesTheMutexAndLeavesTheMessages()
        {
            // No using here: Dispose is called by hand so the ribbon, read beforehand, can be
            // checked after the unload.
            var host = new Host(false);
            var ribbon = host.Ribbon;

            host.Dispose();

            // Once the add-in is unloaded, another thread can take the mutex.
            Assert.True(FreeElsewhere(ribbon.shared.conCheck));
            // SetShowOrHide would throw without an active workbook
            EventAggregator.ev.GetEvent<RibbonShowHideMessage>().Publish(true);
        }

        [Fact]
        public void J22_OfflineTheRibbonWorksWithoutServerAndTheOnlineButtonReconnects()
        {
            // OfflineMode is on before the host loads, so the ribbon starts offline; the
            // constructor sets it back to false for later tests.
            Settings.SetSettingItem("OfflineMode", "true");
            using (var host = new Host(false))
            {
                Assert.Equal("Offline", host.Ribbon.btnOnline.Label);
                // Get Jobs offline does not reach the server and says so in the status bar.
                host.Ribbon.btnGetJobs.PerformClick();
                Assert.Contains("offline", (string)host.Excel.StatusBar);

                // an offline open reads the named ranges into the merge table (ModelTests' Valuations4 has other column types)
                SqlCeHelper._ExecNonQuery("DROP TABLE IF EXISTS Valuations4");
                // The server's report is opened from a file, and its named ranges are read with
                // the local Valuations tables into a merge table with these columns; the
                // PropertyAddress name must give a row with B3 and $B$3.
                var path = Path.Combine(TestEnvironment.Root, "Valuation_7.xlsx");
                File.WriteAllText(path, _server.Get("report?jobId=7&scenarioId=1&reportTemplateId=1"));
                var merge = new DataTable();
                foreach (var column in new[] { "Id", "FieldID", "RangeName", "RangeValue", "SheetName", "CellLocation", "ExactCell" })
                {
                    merge.Columns.Add(column);
                }
                RenderDataSetLoaderMin.PopulateTableWithNamedRanges(host.Excel.Workbooks.Add(path), host.AddIn.GetValuationsTablesFromLocalDb(7), ref merge);
                Assert.Contains(merge.Rows.Cast<DataRow>(), r => (string)r["RangeName"] == "AF.2.101.Valuations.7.PropertyAddress.Text" && (string)r["CellLocation"] == "B3" && (string)r["ExactCell"] == "$B$3");

                // Reconnect requests are collected only while the Online click runs: exactly one
                // true must be published, and the label turns to Online.
                var reconnects = new List<bool>();
                EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Subscribe(reconnects.Add);
                host.Ribbon.btnOnline.PerformClick();
                EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Unsubscribe(reconnects.Add);
                Assert.Equal("Online", host.Ribbon.btnOnline.Label);
                Assert.Equal(new[] { true }, reconnects);
            }
        }

        [Fact]
        public void J23_ActivatingAReportSendsTheValuesQueuedOffline()
        {
            using (var host = new Host())
            {
                // Ticks make the value new on every run, so a value left on the server by an
                // earlier run cannot match.
                var value = "Queued " + DateTime.Now.Ticks;
                // The update is awaited, yet the next assertion shows it has not reached the
                // server.
                BackgroundUpdate.ValidateNUpdate("Valuations", "JobID", "7", "Comments", "Text", "Text", true, value, "7", "1", false, true).Wait();
                Assert.NotEqual(value, ServerValue("Comments"));
                // the stored value differs from the report's until it reaches the server: the conflict window keeps it
                Answer("OK");

                host.Open(_server);

                // Opening the report activates it, and the queued value then reaches the server.
                Eventually(() => ServerValue("Comments") == value);
            }
        }
    }
}
