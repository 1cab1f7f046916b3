/*
 * Checks the add-in library's shared helpers: text and number conversions, tag parsing, conflict
 * detection and its window, the local SQL helper, lookups, settings, logging and the server ping.
 * xUnit builds a new instance for every test, so TestEnvironment.Init runs before each one. Tests
 * that insert rows, change settings or point the root elsewhere put things back in finally blocks,
 * so the seeded data and the settings file reach the next test as they were.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Dialogs.Conflicts;
using Xunit;
using static ElbeZo_Office_Plugin_Library.Common.TagReplacer;

namespace TalvaVex.Tests
{
    public class CommonTests
    {
        public CommonTests()
        {
            TestEnvironment.Init();
        }

        /// <summary>
        /// Value is set to the stored value, so the conflict tests pass the same text twice, as the
        /// stored argument and inside the field; FieldName and DisplayName share the name, Rent
        /// unless another is given.
        /// </summary>
        private static FieldBase Field(string dataType, string baseDataType, string value, string name = "Rent")
        {
            return new FieldBase { DataType = dataType, BaseDataType = baseDataType, Value = value, FieldName = name, DisplayName = name };
        }

        /// <summary>
        /// Whole numbers are spelt in groups with no "and" (100010 gives One Hundred Thousand Ten),
        /// a leading minus is read as Minus and decimal digits one by one (-15.05 gives Minus
        /// Fifteen Point Zero Five); text that is not a number gives an empty string, not an
        /// exception.
        /// </summary>
        [Theory]
        [InlineData("1250000", "One Million Two Hundred Fifty Thousand")]
        [InlineData("100010", "One Hundred Thousand Ten")]
        [InlineData("-15.05", "Minus Fifteen Point Zero Five")]
        [InlineData("0", "Zero")]
        [InlineData("n/a", "")]
        public void ConvertNumberToWords_SpellsTheNumber(string value, string expected)
        {
            Assert.Equal(expected, Utils.ConvertNumberToWords(value));
        }

        /// <summary>
        /// ToInt trims and drops the fraction rather than rounding (" 7.9 " gives 7), and gives 0
        /// for words and for null; ConvertToYesNoBoolean reads Yes as True and no or null as False.
        /// </summary>
        [Theory]
        [InlineData("12", 12, "True")]
        [InlineData(" 7.9 ", 7, "True")]
        [InlineData("Yes", 0, "True")]
        [InlineData("no", 0, "False")]
        [InlineData(null, 0, "False")]
        public void Conversions_AreTolerant(string value, int asInt, string asYesNo)
        {
            Assert.Equal(asInt, value.ToInt());
            Assert.Equal(asYesNo, Utils.ConvertToYesNoBoolean(value));
        }

        /// <summary>
        /// The number before % is divided by 100 and printed without trailing zeros: 12.5% gives
        /// 0.125 and "50.00 %" gives 0.5, a space before the sign allowed. Text with no % stays as
        /// it is, and so does text whose number part does not parse (abc%).
        /// </summary>
        [Theory]
        [InlineData("12.5%", "0.125")]
        [InlineData("50.00 %", "0.5")]
        [InlineData("0.3", "0.3")]
        [InlineData("abc%", "abc%")]
        public void ToStoredPercentage_TurnsDisplayedPercentIntoFraction(string value, string expected)
        {
            Assert.Equal(expected, value.ToStoredPercentage());
        }

        /// <summary>
        /// The tag's table name is first mapped to the physical table (LeasesEvidence to
        /// LeaseCapture), and the key is then looked up from that physical name, so LeaseCapture
        /// gives LeaseCaptureID; names that are already physical, such as Valuations2, map to
        /// themselves.
        /// </summary>
        [Theory]
        [InlineData("Valuations2", "Valuations2", "JobID")]
        [InlineData("so_Tenancy", "so_Tenancy", "TenancyID")]
        [InlineData("LeasesEvidence", "LeaseCapture", "LeaseCaptureID")]
        [InlineData("SalesEvidence", "TblSalesCapture", "SalesCaptureID")]
        public void TagTables_MapToPhysicalTablesAndKeys(string tagTable, string table, string key)
        {
            Assert.Equal(table, DataSetHelper.GetRealTableName(tagTable));
            Assert.Equal(key, DataSetHelper.GetKeyFieldName(table));
        }

        /// <summary>
        /// A complete tag has seven dot-separated parts, AF, two numbers, table, key, field and
        /// data type, as in the first row. Six parts, eight parts (a dot inside the field name), a
        /// non-number in the second part, an empty table part, a bare table name and null are all
        /// refused.
        /// </summary>
        [Theory]
        [InlineData("AF.1.101.Valuations.7.PropertyAddress.Text", true)]
        [InlineData("AF.12.5.so_Tenancy.3.Rent.Currency", true)]
        [InlineData("AF.1.101.Valuations.7.PropertyAddress", false)]
        [InlineData("AF.1.101.Valuations.7.Property.Address.Text", false)]
        [InlineData("AF.x.101.Valuations.7.PropertyAddress.Text", false)]
        [InlineData("AF.1.101..7.PropertyAddress.Text", false)]
        [InlineData("so_Tenancy", false)]
        [InlineData(null, false)]
        public void AFTag_AcceptsOnlyCompleteTags(string name, bool valid)
        {
            Assert.Equal(valid, AFTag.Test(name));
        }

        /// <summary>
        /// Each row is document text against a stored value under one data type and card culture.
        /// Numbers compare by value once the culture's separators and symbols are read: de-DE's
        /// "1.250.000,50 €" equals 1250000.5, and 1,250,001 differs from 1250000. A percentage
        /// compares as its fraction, a date as the day whether stored as text or as 45363, a
        /// date-time down to the time, so an hour apart conflicts. A checkbox's True equals 1 and
        /// False equals empty; text is trimmed but case counts; empty against empty is no conflict,
        /// empty against 5 is one.
        /// </summary>
        [Theory]
        [InlineData("1,250,000", "1250000", "Number", "Number", "en-AU", false)]
        [InlineData("$1,250,000.00", "1250000", "Currency", "Number", "en-AU", false)]
        [InlineData("1.250.000,50 €", "1250000.5", "Currency", "Number", "de-DE", false)]
        [InlineData("1,250,001", "1250000", "Number", "Number", "en-AU", true)]
        [InlineData("12.5%", "0.125", "Percentage", "Number", "en-AU", false)]
        [InlineData("12 Mar 2024", "2024-03-12", "Date", "Date", "en-AU", false)]
        [InlineData("12 Mar 2024", "45363", "Date", "Date", "en-AU", false)]
        [InlineData("13 Mar 2024", "2024-03-12", "Date", "Date", "en-AU", true)]
        [InlineData("12 Mar 2024 03:15 PM", "2024-03-12 15:15:00", "DateTime", "Date", "en-AU", false)]
        [InlineData("12 Mar 2024 03:15 PM", "2024-03-12 16:15:00", "DateTime", "Date", "en-AU", true)]
        [InlineData("True", "1", "CheckBox", "Boolean", "en-AU", false)]
        [InlineData("False", "", "CheckBox", "Boolean", "en-AU", false)]
        [InlineData("True", "False", "CheckBox", "Boolean", "en-AU", true)]
        [InlineData(" 12 High St ", "12 High St", "Text", "Text", "en-AU", false)]
        [InlineData("12 High St", "12 high st", "Text", "Text", "en-AU", true)]
        [InlineData("", "", "Number", "Number", "en-AU", false)]
        [InlineData("", "5", "Number", "Number", "en-AU", true)]
        public void IsConflict_ComparesByDataType(string docText, string stored, string dataType, string baseDataType, string cardMode, bool conflict)
        {
            Assert.Equal(conflict, ConflictFinder.IsConflict(docText, stored, Field(dataType, baseDataType, stored), cardMode));
        }

        /// <summary>
        /// 1,000 against 1000 is no conflict, so nothing is offered; a shown window holds
        /// TriggerWindow until it is closed, as the next test shows, so a window here would stall
        /// the test with nobody to close it.
        /// </summary>
        [Fact]
        public void TriggerWindow_WithoutConflicts_ReturnsNothingAndShowsNoWindow()
        {
            var finder = new ConflictFinder();
            finder.FindConflict("1,000", Field("Number", "Number", "1000"), "en-AU");
            Assert.Empty(finder.TriggerWindow("7", 0));
        }

        /// <summary>
        /// Rent is found twice and the address once, yet the grid has two rows, so a second finding
        /// for the same field adds no row; the last call shows the findings are not offered again
        /// once the window has closed.
        /// </summary>
        [Fact]
        public void TriggerWindow_ReturnsTheFieldsWhoseStoredValueIsKept()
        {
            var rent = Field("Currency", "Number", "1000");
            var address = Field("Text", "Text", "1 High St", "Address");
            var finder = new ConflictFinder();
            finder.FindConflict("1,200", rent, "en-AU");
            finder.FindConflict("1,300", rent, "en-AU");
            finder.FindConflict("2 High St", address, "en-AU");
            var rows = 0;
            // Plays the user on a worker thread because TriggerWindow blocks the test thread while
            // its window is open: it polls Application.OpenForms every 50 ms, up to 200 times,
            // then acts through the window's Invoke, since its controls belong to the thread that
            // shows it. If no window appears, nothing is clicked and rows stays 0, which fails the
            // count check.
            var user = Task.Run(() =>
            {
                ConflictWindow window = null;
                for (var i = 0; i < 200 && window == null; i++, Thread.Sleep(50))
                {
                    window = Application.OpenForms.OfType<ConflictWindow>().FirstOrDefault();
                }
                window?.Invoke(new Action(() =>
                {
                    var grid = window.Controls.OfType<DataGridView>().Single();
                    rows = grid.Rows.Count;
                    // Row 1 has to be the address, since only rent is expected back: unticking
                    // KeepStored there drops it from the returned list.
                    grid.Rows[1].Cells["KeepStored"].Value = false;
                    window.DialogResult = DialogResult.OK;
                }));
            });

            var kept = finder.TriggerWindow("7", 0).ToList();
            // Waited on after TriggerWindow returns, so the task's write to rows is complete
            // before it is checked.
            user.Wait();

            Assert.Equal(2, rows);
            Assert.Equal(new[] { rent }, kept);
            Assert.Empty(finder.TriggerWindow("7", 0));
        }

        /// <summary>
        /// Rows 9001 to 9003 are added so that the WHERE clauses reach only them. The queries use
        /// T-SQL forms, TOP 1, TOP(2) and TOP (2), WITH (NOLOCK) with or without a space, bracketed
        /// names, lowercase keywords and a trailing semicolon, and each must still give the right
        /// names in the right order, e.g. TOP (2) with DESC gives C,B.
        /// </summary>
        [Theory]
        [InlineData("SELECT TOP 1 OfficeName FROM Offices WITH (NOLOCK) WHERE OfficeID > 9000 ORDER BY OfficeID DESC", "C")]
        [InlineData("select top(2) OfficeName from [Offices] with (nolock) where OfficeID > 9000 order by OfficeID", "A,B")]
        [InlineData("SELECT TOP (2) OfficeName FROM Offices WITH(NOLOCK) WHERE OfficeID > 9000 ORDER BY OfficeID DESC;", "C,B")]
        [InlineData("SELECT OfficeName FROM Offices WHERE OfficeID > 9000 AND OfficeName = 'B'", "B")]
        public void SqlCeHelper_RewritesTSqlToReachTheRightRows(string sql, string expected)
        {
            SqlCeHelper._ExecNonQuery("INSERT INTO Offices (OfficeID, OfficeName) VALUES (9001, 'A'), (9002, 'B'), (9003, 'C')");
            try
            {
                var names = SqlCeHelper._ExecDataSet(sql).Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0]);
                Assert.Equal(expected, string.Join(",", names));
                // The reader path gets the same query and must give the first expected name first;
                // the using block closes it before the finally block deletes the rows.
                using (var reader = SqlCeHelper.ExecuteReader(Settings.ConnectionString, System.Data.CommandType.Text, sql))
                {
                    Assert.True(reader.Read());
                    Assert.Equal(expected.Split(',')[0], reader["OfficeName"]);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the rows added above do not outlive this
                // test.
                SqlCeHelper._ExecNonQuery("DELETE FROM Offices WHERE OfficeID > 9000");
            }
        }

        /// <summary>
        /// Pointing RootDirectory at a folder that did not exist gives the helper a new database;
        /// the N format writes the GUID as 32 hex digits with no hyphens, so no earlier run's
        /// folder is reused. Such a database must have Fields and fieldlabels but no Valuations,
        /// _ReadOne gives null for Jobs, and a query on Valuations2 gives a DataSet with no tables
        /// instead of an exception.
        /// </summary>
        [Fact]
        public void SqlCeHelper_NewDatabaseGetsTheMetadataTables()
        {
            Settings.SetSettingItem("RootDirectory", Path.Combine(TestEnvironment.Root, "fresh-" + Guid.NewGuid().ToString("N")));
            try
            {
                Assert.True(SqlCeHelper.HasTable("Fields"));
                Assert.True(SqlCeHelper.HasTable("fieldlabels"));
                Assert.False(SqlCeHelper.HasTable("Valuations"));
                Assert.Null(SqlCeHelper._ReadOne("SELECT TOP 1 * FROM Jobs"));
                Assert.Empty(SqlCeHelper._ExecDataSet("SELECT * FROM Valuations2").Tables);
            }
            finally
            {
                // Puts the root back so later tests use the seeded database again.
                Settings.SetSettingItem("RootDirectory", TestEnvironment.Root);
            }
        }

        /// <summary>
        /// Adds job 9101 with de-DE number format and valuer 31, report template 9102 marked as
        /// macro, and labels for Rent in de and de-AT and for Area in de only.
        /// </summary>
        [Fact]
        public void Lookups_ReadTheJobAndItsTemplates()
        {
            SqlCeHelper._ExecNonQuery("INSERT INTO Jobs (JobID, JobName, ValuerID, DataEntryTemplateID, CardNumberFormatMode) VALUES (9101, 'J', 31, 4, 'de-DE')");
            SqlCeHelper._ExecNonQuery("INSERT INTO ReportTemplates (ReportTemplateID, ReportTemplateName, IsMacro) VALUES (9102, 'Valuation', 1)");
            SqlCeHelper._ExecNonQuery("INSERT INTO fieldlabels (FieldName, Culture, Label) VALUES ('Rent', 'de', 'Miete'), ('Rent', 'de-AT', 'Zins'), ('Area', 'de', 'Fläche')");
            try
            {
                // A job's CardNumberFormatMode comes from its row; job 9199 has no row, so the
                // current culture's name is used instead.
                Assert.Equal("de-DE", Essential.GetCardNumberFormatMode("9101"));
                Assert.Equal(System.Globalization.CultureInfo.CurrentCulture.Name, Essential.GetCardNumberFormatMode("9199"));
                Assert.Equal("€", Essential.GetCurrencySymbol("de-DE"));
                // ToWords reads the text with job 9101's de-DE format, so "1.250.000,50 €" is
                // 1250000.5 and the fraction is spoken as Point Five.
                Assert.Equal("One Million Two Hundred Fifty Thousand Point Five", "1.250.000,50 €".ToWords(9101));
                Assert.Equal("31", DataSetHelper.GetValuerID(9101));
                // Missing jobs and templates give empty strings rather than null; a template name
                // comes back joined to its ID with ^.
                Assert.Equal("", DataSetHelper.GetValuerID(9199));
                Assert.Equal(4, LookupHelper.GetDataEntryTemplateID("9101"));
                Assert.Equal("Valuation^9102", LookupHelper.GetReportTemplateName("9102"));
                Assert.Equal("", LookupHelper.GetReportTemplateName("9199"));
                Assert.True(Essential.IsMacroExcel("9102"));
                // For Rent the de-AT label wins over the de one, while Area, which has only a de
                // label, falls back to it.
                var labels = Essential.GetLanguageInfos(new System.Globalization.CultureInfo("de-AT"));
                Assert.Equal("Zins", labels["Rent"]);
                Assert.Equal("Fläche", labels["Area"]);
            }
            finally
            {
                SqlCeHelper._ExecNonQuery("DELETE FROM Jobs WHERE JobID = 9101");
                SqlCeHelper._ExecNonQuery("DELETE FROM ReportTemplates WHERE ReportTemplateID = 9102");
                SqlCeHelper._ExecNonQuery("DELETE FROM fieldlabels WHERE FieldName IN ('Rent', 'Area')");
            }
        }

        /// <summary>
        /// ELBEZO_SETTINGS names the settings file; its text is kept and written back in finally,
        /// because SetSettingItem below changes the file itself.
        /// </summary>
        [Fact]
        public void Settings_FileValuesOverrideDefaultsAndAreWrittenBack()
        {
            var file = Environment.GetEnvironmentVariable("ELBEZO_SETTINGS");
            var before = File.ReadAllText(file);
            try
            {
                // The file sets only RootDirectory and ServerUrl, the latter without a trailing
                // slash; OfflineMode appears only on a line starting with #, which must be read as
                // a comment, so OfflineMode keeps its default false, and rtsyncenabled, absent
                // from the file, reads true.
                File.WriteAllText(file, "RootDirectory=" + TestEnvironment.Root + Environment.NewLine + "# OfflineMode=true" + Environment.NewLine + "ServerUrl=http://127.0.0.1:6001" + Environment.NewLine);
                Assert.Equal("false", Settings.GetSettingItem("OfflineMode"));
                Assert.True(bool.Parse(Settings.GetConfigValue("rtsyncenabled")));
                // ServerUrl gains a trailing slash when read.
                Assert.Equal("http://127.0.0.1:6001/", Settings.ServerUrl);

                // Keys match without regard to case: offlinemode written in lowercase is read back
                // as OfflineMode. Writing keeps the file's other lines, the commented one
                // included, and RootDirectory unchanged.
                Settings.SetSettingItem("offlinemode", "true");
                Settings.SetSettingItem("ServerUrl", "http://127.0.0.1:6002/");

                Assert.True(Convert.ToBoolean(Settings.GetSettingItem("OfflineMode")));
                Assert.Equal("http://127.0.0.1:6002/", Settings.ServerUrl);
                Assert.Equal(TestEnvironment.Root, Settings.RootDirectory);
                Assert.Contains("# OfflineMode=true", File.ReadAllText(file));
            }
            finally
            {
                File.WriteAllText(file, before);
            }
        }

        [Fact]
        public void PublishEx_WithDisplay_NeverThrowsAndLogsTheError()
        {
            // A GUID in the message makes sure a line left in the log by an earlier run cannot
            // satisfy the assertion; PublishEx(true) asks for the error to be displayed, and the
            // test fails if that throws.
            var message = "Failure " + Guid.NewGuid();
            new InvalidOperationException(message).PublishEx(true);
            ExceptionPublisher.PublishMessage("Excel terminated");

            // The root is joined straight to ElbeZo.log, and both the exception and the plain
            // message must already be in the file when the calls return.
            var log = File.ReadAllText(TestEnvironment.Root + "ElbeZo.log");
            Assert.Contains(message, log);
            Assert.Contains("Excel terminated", log);
        }

        [Fact]
        public void IsNetworkConnected_AsksTheServerForPing()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once,
            // so the port is known and has nothing listening on it for the first check.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var file = Environment.GetEnvironmentVariable("ELBEZO_SETTINGS");
            var before = File.ReadAllText(file);
            // Set before the try, but the finally block restores the whole settings file, this
            // value included.
            Settings.SetSettingItem("ServerUrl", "http://127.0.0.1:" + port + "/");
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try
            {
                // With no listener on the port, the check must report false.
                Assert.False(Essential.IsNetworkConnected());
                server.Start();
                // One asynchronous accept answers a single request, 200 only for the path /ping
                // and 404 for anything else, so true below means the check's first request was for
                // /ping.
                server.BeginGetContext(result =>
                {
                    var context = server.EndGetContext(result);
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/ping" ? 200 : 404;
                    context.Response.Close();
                }, null);
                Assert.True(Essential.IsNetworkConnected());
            }
            finally
            {
                server.Close();
                File.WriteAllText(file, before);
            }
        }
    }
}
