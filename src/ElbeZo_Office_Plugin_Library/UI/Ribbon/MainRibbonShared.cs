/*
 * Drives the add-in's ribbon: captions in the current culture, the drop-downs and the button
 * handlers. Fill rebuilds a drop-down from a local query and restores a selection by tag, and
 * FillLists applies it to every list while keeping the current choices. LoadAll copies the user's
 * data from the server into local tables through StoreTable, downloads the report templates and
 * refills the lists. Generating a report downloads a rendered file and hands it to the plugin.
 * Progress and errors are shown in the plugin's status bar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.Properties;
using ElbeZo_Office_Plugin_Library.RemoteSync;
using ElbeZo_Office_Plugin_Library.Synchronization;
using ElbeZo_Office_Plugin_Library.UI.CredentialWindow;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;

namespace ElbeZo_Office_Plugin_Library.UI.Ribbon
{
    /// <summary>
    /// The logic of the ElbeZo ribbon, working through the controls the host's ribbon hands over. Item 0 of every
    /// drop-down is a placeholder (Tag "0"); the other items are rows of the local database, Tag = the row's id.
    /// The drop-downs cascade office, valuer, job, then scenario and template; Generate Report and QA are enabled
    /// once a job and a template are chosen.
    /// </summary>
    public class MainRibbonShared
    {
        /// <summary>
        /// An extra column added to every downloaded table that the Fields table names.
        /// </summary>
        private const string RecordAction = "_Record_Action";
        private readonly IOfficePlugin _plugin;
        /// <summary>
        /// Kept apart from the setter so RenameLabels can assign it again and refresh the button
        /// caption.
        /// </summary>
        private bool _online;
        private int _initialJobId;

        /// <summary>Held by the add-in's UI thread from start-up to shutdown.</summary>
        public readonly Mutex conCheck = new Mutex();

        public MainRibbonShared(IOfficePlugin plugin)
        {
            _plugin = plugin;
        }

        /// <summary>
        /// The host assigns these controls before RenameLabels or any handler runs. Most methods
        /// use them without null checks; only Online checks BtnOnline and InitialJobId checks
        /// CboOffice.
        /// </summary>
        public RibbonGroup GrpMain { get; set; }
        public RibbonGroup GrpJobs { get; set; }
        public RibbonGroup Group1 { get; set; }
        public RibbonGroup View { get; set; }
        public RibbonGroup GrpTools { get; set; }
        public RibbonGroup GrpDataActivity { get; set; }
        public RibbonDropDown CboJobs { get; set; }
        public RibbonDropDown CboScenarios { get; set; }
        public RibbonDropDown CboOffice { get; set; }
        public RibbonDropDown CboValuers { get; set; }
        public RibbonDropDown CboTemplate { get; set; }
        public RibbonBox JobsBox1 { get; set; }
        public RibbonButton BtnGetJobs { get; set; }
        public RibbonButton BtnCredentials { get; set; }
        public RibbonButton BtnAbout { get; set; }
        public RibbonButton BtnGenerateReport { get; set; }
        public RibbonButton BtnShowHide { get; set; }
        public RibbonButton BtnOnline { get; set; }
        public RibbonButton BtnQASent { get; set; }
        public RibbonButton BtnQAReceive { get; set; }
        public RibbonButton BtnExport { get; set; }
        public RibbonToggleButton BtnQA { get; set; }
        public RibbonFactory Factory { get; set; }

        /// <summary>The job of the workbook being opened: when an office filter hides its valuer, all valuers are listed
        /// again (the add-in then selects the valuer and job); Refresh selects it again when no job is chosen.</summary>
        public int InitialJobId
        {
            get { return _initialJobId; }
            set
            {
                _initialJobId = value;
                // The valuer list is reset only when an office filter is active and it hides the
                // job's valuer. Example: with an office chosen and the job's valuer "7" missing
                // from the list, the office returns to its placeholder and all valuers are listed,
                // with the placeholder selected because "0" is passed.
                var valuer = DataSetHelper.GetValuerID(value);
                if (CboOffice != null && CboOffice.SelectedItemIndex > 0 && valuer.Length > 0 && IndexOf(CboValuers, valuer) < 0)
                {
                    CboOffice.SelectedItemIndex = 0;
                    LoadValuers("0");
                }
            }
        }

        /// <summary>True while the panels of the active workbook are hidden.</summary>
        public bool HidePanels { get; set; }

        public bool Online
        {
            get { return _online; }
            set
            {
                _online = value;
                if (BtnOnline != null)
                {
                    BtnOnline.Label = Text(value ? "RibbonOnline" : "RibbonOffline");
                }
            }
        }

        /// <summary>The signed-in user's type (IsMasterUser, IsAdmin, IsValuer), "" before the first Refresh.</summary>
        public string LoginUserType => new TreeBuilder(null).GetUserType();

        /// <summary>
        /// Uses DefaultThreadCurrentUICulture when one is set, and otherwise the thread's current
        /// UI culture.
        /// </summary>
        private static CultureInfo Culture => CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture;

        public void CheckInternetConnection()
        {
            // Online only when the OfflineMode setting is not true and a network connection is
            // reported.
            Online = !Utils.ConvertToBoolean(Settings.GetSettingItem("OfflineMode")) && Essential.IsNetworkConnected();
        }

        /// <summary>Captions in the current UI culture; the first call also fills the drop-downs from the local database.</summary>
        public void RenameLabels()
        {
            GrpMain.Label = Text("RibbonGrpMain");
            GrpJobs.Label = Text("RibbonGrpJobs");
            View.Label = Text("RibbonView");
            Group1.Label = Text("RibbonGroup1");
            GrpTools.Label = Text("RibbonGrpTools");
            GrpDataActivity.Label = Text("RibbonGrpDataActivity");
            BtnGetJobs.Label = Text("RibbonBtnGetJobs");
            BtnGenerateReport.Label = Text("TextGenerateReport");
            BtnQA.Label = Text("RibbonBtnQA");
            BtnShowHide.Label = Text("RibbonBtnShowHide");
            BtnCredentials.Label = Text("RibbonBtnCredentials");
            BtnAbout.Label = Text("RibbonBtnAbout");
            BtnExport.Label = Text("RibbonBtnExport");
            CboOffice.Label = Text("RibbonCboOffice");
            CboValuers.Label = Text("RibbonCboValuers");
            CboJobs.Label = Text("RibbonCboJobs");
            CboScenarios.Label = Text("RibbonCboScenarios");
            CboTemplate.Label = Text("RibbonCboTemplate");
            // Assigning the same value again reruns the setter, so the online button's caption
            // also follows the new culture.
            Online = _online;
            // An empty office list means the drop-downs were never filled. Otherwise only the
            // placeholder items are translated, because the other items keep their labels from the
            // database.
            if (CboOffice.Items.Count == 0)
            {
                FillLists();
                return;
            }
            foreach (var box in new[] { CboOffice, CboValuers, CboJobs, CboScenarios, CboTemplate })
            {
                if (box.Items.Count > 0)
                {
                    box.Items[0].Label = Placeholder(box);
                }
            }
        }

        public void BtnGetJobs_Click()
        {
            LoadAll();
        }

        /// <summary>Refresh: the user's data from the server into the local database, the report templates into
        /// RootDirectory\ExcelTemplates, then the drop-downs filled again.</summary>
        public void LoadAll()
        {
            // Nothing is downloaded while offline or when the credentials do not validate.
            if (!Online)
            {
                _plugin.SetStatusBar(Text("RibbonTextOffline"));
                return;
            }
            if (!CredentialModel.ValidCredentials(true))
            {
                return;
            }
            try
            {
                // SyncFields is awaited on this thread, so it finishes before the download starts.
                BackgroundUpdate.SyncFields().Wait();
                _plugin.SetStatusBar(Text("RibbonTextDownloadingData"));
                DataSet data;
                using (var service = MobileWebServiceFactory.NewService())
                {
                    data = service.DownloadMobileData(Settings.GetSettingItem("UserName"), Settings.GetSettingItem("Password"));
                }
                var fields = data.Tables["Fields"];
                // Collects the table names listed in the Fields table's TableName column; only
                // those tables get the _Record_Action column. With no Fields table, the set is
                // empty.
                var dataTables = new HashSet<string>(fields == null ? new string[0] : fields.Rows.Cast<DataRow>().Select(r => Utils.ConvertToString(r["TableName"])));
                foreach (DataTable table in data.Tables)
                {
                    StoreTable(table, dataTables.Contains(table.TableName));
                }
                _plugin.SetStatusBar(Text("RibbonTextDownloadingTemplates"));
                var folder = Settings.RootDirectory + @"ExcelTemplates\";
                Directory.CreateDirectory(folder);
                using (var client = new WebClient())
                {
                    // With no ReportTemplates table the loop runs over nothing, and a row with an
                    // empty file name is skipped. Only the last segment of the name is used, for
                    // both the URL and the local file.
                    foreach (DataRow row in data.Tables["ReportTemplates"]?.Rows.Cast<DataRow>() ?? new DataRow[0])
                    {
                        var file = Path.GetFileName(Utils.ConvertToString(row["ExcelTemplateFile"]));
                        if (file.Length > 0)
                        {
                            client.DownloadFile(Settings.ServerUrl + "files/" + Uri.EscapeDataString(file), folder + file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure stops the remaining downloads, but the lists are still refilled from
                // whatever the local database now holds.
                ex.PublishEx(true);
            }
            FillLists();
            _plugin.SetStatusBar("");
        }

        public void CboOffice_SelectionChanged()
        {
            // The valuer list is refilled for the new office with its placeholder selected, so the
            // jobs that follow are filtered by office alone.
            LoadValuers("0");
            LoadJobs(SelectedTag(CboValuers), 0);
        }

        public void CboValuers_SelectionChanged()
        {
            LoadJobs(SelectedTag(CboValuers), 0);
        }

        /// <summary>Fills the jobs of the valuer (of the chosen office, or all, when no valuer is given) and selects item index.</summary>
        public void LoadJobs(string valuerId, int index)
        {
            FillJobs(valuerId);
            // The index is clamped to the list. Example: index 5 with three items (the placeholder
            // and two jobs) selects index 2, and a negative index selects the placeholder.
            CboJobs.SelectedItemIndex = Math.Max(0, Math.Min(index, CboJobs.Items.Count - 1));
            JobChanged();
        }

        public void CboJobs_SelectionChanged()
        {
            JobChanged();
        }

        public void LoadScenarios(int jobId)
        {
            // The selection always returns to the scenario placeholder.
            Fill(CboScenarios, "SELECT ScenarioID, ScenarioName FROM Scenarios WHERE JobID = " + jobId + " ORDER BY ScenarioID", "0");
        }

        public void CboScenarios_SelectionChanged()
        {
            UpdateReportButtons();
        }

        public void CboTemplate_SelectionChanged()
        {
            UpdateReportButtons();
        }

        /// <summary>Activates the chosen job's open report, or has the server render the chosen template for the job
        /// and scenario and opens it from RootDirectory\Reports.</summary>
        public void BtnGenerateReport_Click()
        {
            var jobId = SelectedId(CboJobs);
            var templateId = SelectedId(CboTemplate);
            var scenarioId = SelectedId(CboScenarios);
            // Stops when no job is chosen, or when ActiveOpenedDocument returns true for the job.
            if (jobId <= 0 || _plugin.ActiveOpenedDocument(jobId))
            {
                return;
            }
            // When no row matches the template id, template stays empty and the status bar asks
            // the user to choose one.
            var row = SqlCeHelper._ReadOne("SELECT TOP 1 ExcelTemplateFile FROM ReportTemplates WHERE ReportTemplateID = " + templateId);
            var template = row == null ? "" : Path.GetFileName(Utils.ConvertToString(row[0]));
            if (template.Length == 0)
            {
                _plugin.SetStatusBar(Resources.TextNoTemplateWasSelectedPleaseSelectOneFromList);
                return;
            }
            if (!Online)
            {
                _plugin.SetStatusBar(Text("RibbonTextOffline"));
                return;
            }
            try
            {
                _plugin.SetStatusBar(Text("RibbonTextGeneratingReport"));
                var folder = Settings.RootDirectory + @"Reports\";
                Directory.CreateDirectory(folder);
                // Example: template Valuation.xlsx, job 12 and scenario 0 give
                // Reports\Valuation_12_0.xlsx. Generating again for the same three ids writes to
                // that same path.
                var path = folder + Path.GetFileNameWithoutExtension(template) + "_" + jobId + "_" + scenarioId + Path.GetExtension(template);
                using (var client = new WebClient())
                {
                    client.DownloadFile(Settings.ServerUrl + "report?jobId=" + jobId + "&scenarioId=" + scenarioId + "&reportTemplateId=" + templateId, path);
                }
                _plugin.SetStatusBar("");
                // The status bar is cleared before the plugin opens the file.
                _plugin.LoadAndRenderFile(path);
            }
            catch (Exception ex)
            {
                _plugin.SetStatusBar("");
                ex.PublishEx(true);
            }
        }

        /// <summary>QA on runs the QA of the document; QA off runs it again with QA mode left.</summary>
        public void BtnQA_Click()
        {
            _plugin.CheckQA(!BtnQA.Checked);
        }

        public void BtnShowHide_Click()
        {
            // When no ElbeZo document is open, the click is ignored and HidePanels keeps its
            // value.
            if (!_plugin.AnyVpDocumentsOpened())
            {
                return;
            }
            HidePanels = !HidePanels;
            // The message carries whether the panels are shown, which is the inverse of
            // HidePanels.
            EventAggregator.ev.GetEvent<RibbonShowHideMessage>().Publish(!HidePanels);
        }

        /// <summary>Switches between online and offline (kept as OfflineMode); the real-time connection follows.</summary>
        public void BtnOnline_Click()
        {
            var goOnline = !Online;
            // The setting is stored first, and CheckInternetConnection then reads it back. A
            // switch to online therefore still ends offline when no network is found, and the
            // status bar says so.
            Settings.SetSettingItem("OfflineMode", goOnline ? "false" : "true");
            CheckInternetConnection();
            if (goOnline && !Online)
            {
                _plugin.SetStatusBar(Text("RibbonTextServerNotReachable"));
            }
            // The reconnect message and the data-activity indicator both get the resulting state,
            // not the requested one.
            EventAggregator.ev.GetEvent<SignalRReconnectMessage>().Publish(Online);
            _plugin.SetDataActivityToOffline(Online, false);
        }

        /// <summary>The credentials window; new credentials bring the new user's data.</summary>
        public void BtnCredentials_Click()
        {
            if (CredentialForm.Prompt() && Online)
            {
                LoadAll();
            }
        }

        public void BtnAbout_Click()
        {
            var assembly = typeof(MainRibbonShared).Assembly;
            // Falls back to the assembly name when there is no product attribute.
            var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name;
            MessageBox.Show(product + Environment.NewLine + Text("RibbonTextVersion") + " " + assembly.GetName().Version, Text("RibbonBtnAbout") + " " + product);
        }

        /// <summary>One step of the sent (or received) indicator: Description holds the step, the label shows the progress.</summary>
        public void GetCurrentLoadingStatus(int current, int total, bool sent)
        {
            var button = sent ? BtnQASent : BtnQAReceive;
            button.Description = current.ToString(CultureInfo.InvariantCulture);
            // The percentage uses integer division. Example: current 3 and total 8 give 300 / 8 =
            // 37, so the label shows the direction symbol and " 37%". When current or total is 0,
            // only the symbol is shown.
            button.Label = (sent ? "\u2B06" : "\u2B07") + (current > 0 && total > 0 ? " " + current * 100 / total + "%" : "");
        }

        private void FillLists()
        {
            // The current valuer and job are read before any Fill, because refilling clears their
            // selections. With no job chosen, InitialJobId is used, so a refresh selects the
            // opened workbook's job.
            var valuer = SelectedTag(CboValuers);
            var job = SelectedId(CboJobs) > 0 ? SelectedTag(CboJobs) : InitialJobId.ToString(CultureInfo.InvariantCulture);
            // Office and template keep their selection by passing their current tags.
            Fill(CboOffice, "SELECT OfficeID, OfficeName FROM Offices ORDER BY OfficeName", SelectedTag(CboOffice));
            Fill(CboTemplate, "SELECT ReportTemplateID, ReportTemplateName FROM ReportTemplates ORDER BY ReportTemplateName", SelectedTag(CboTemplate));
            LoadValuers(valuer);
            // Jobs follow the valuer now selected, which is the placeholder if the earlier valuer
            // is gone.
            FillJobs(SelectedTag(CboValuers));
            // A job that is not in the refilled list gives -1 from IndexOf, which selects the
            // placeholder.
            CboJobs.SelectedItemIndex = Math.Max(0, IndexOf(CboJobs, job));
            JobChanged();
        }

        private void LoadValuers(string selectTag)
        {
            var office = SelectedId(CboOffice);
            // Lists the valuers of the chosen office, or all valuers while the office placeholder
            // (id 0) is selected.
            Fill(CboValuers, "SELECT ValuerID, ValuerName FROM Valuers" + (office > 0 ? " WHERE OfficeID = " + office : "") + " ORDER BY ValuerName", selectTag);
        }

        private void FillJobs(string valuerId)
        {
            var valuer = Utils.ConvertToInt(valuerId);
            var office = SelectedId(CboOffice);
            // The valuer filter wins over the office filter. Example: valuer 7 filters by ValuerID
            // = 7 whatever the office; valuer 0 with office 3 filters by OfficeID = 3; with both
            // at 0, all jobs are listed.
            var filter = valuer > 0 ? " WHERE ValuerID = " + valuer : office > 0 ? " WHERE OfficeID = " + office : "";
            Fill(CboJobs, "SELECT JobID, JobName FROM Jobs" + filter + " ORDER BY JobID", "0");
        }

        private void JobChanged()
        {
            var jobId = SelectedId(CboJobs);
            LoadScenarios(jobId);
            // The scenario and template lists stay disabled until a job is chosen.
            CboScenarios.Enabled = jobId > 0;
            CboTemplate.Enabled = jobId > 0;
            UpdateReportButtons();
        }

        private void UpdateReportButtons()
        {
            // No scenario is required: the scenario placeholder goes into the report request as id
            // 0.
            var ready = SelectedId(CboJobs) > 0 && CboTemplate.SelectedItemIndex > 0;
            BtnGenerateReport.Enabled = ready;
            BtnQA.Enabled = ready;
        }

        /// <summary>The placeholder, then one item per row (column 0 the id, column 1 the label); selects the item tagged selectTag, else the placeholder.</summary>
        private void Fill(RibbonDropDown box, string sql, string selectTag)
        {
            box.Items.Clear();
            // The placeholder is always first, with tag "0", so index 0 and id 0 both mean that
            // nothing is chosen throughout this class.
            box.Items.Add(Item(Placeholder(box), "0"));
            var dataSet = SqlCeHelper._ExecDataSet(sql);
            // Only the first table of the result is read, and an empty result leaves just the
            // placeholder.
            foreach (DataRow row in dataSet.Tables.Count > 0 ? dataSet.Tables[0].Rows.Cast<DataRow>() : new DataRow[0])
            {
                box.Items.Add(Item(Utils.ConvertToString(row[1]), Utils.ConvertToString(row[0])));
            }
            // An unknown tag gives -1, which Math.Max turns into the placeholder.
            box.SelectedItemIndex = Math.Max(0, IndexOf(box, selectTag));
        }

        private RibbonDropDownItem Item(string label, string tag)
        {
            var item = Factory.CreateRibbonDropDownItem();
            item.Label = label;
            item.Tag = tag;
            return item;
        }

        private string Placeholder(RibbonDropDown box)
        {
            // On the office and valuer lists the placeholder means no filter, while on the others
            // it means no choice yet, so each kind gets its own caption.
            return Text(box == CboOffice || box == CboValuers ? "RibbonTextAll" : "RibbonTextSelect");
        }

        private static int IndexOf(RibbonDropDown box, string tag)
        {
            // Tags are compared as exact strings, so "07" does not match "7". With no match the
            // result is -1.
            return box.Items.ToList().FindIndex(i => Convert.ToString(i.Tag) == tag);
        }

        private static string SelectedTag(RibbonDropDown box)
        {
            // The placeholder, no selection, or an index outside the item list all read as "0".
            return box.SelectedItemIndex > 0 && box.SelectedItemIndex < box.Items.Count ? Convert.ToString(box.Items[box.SelectedItemIndex].Tag) : "0";
        }

        private static int SelectedId(RibbonDropDown box)
        {
            return Utils.ConvertToInt(SelectedTag(box));
        }

        private static string Text(string key)
        {
            return Resources.ResourceManager.GetString(key, Culture);
        }

        /// <summary>Writes one downloaded table into the local database: the table created or given the missing columns
        /// (data tables also _Record_Action), then its rows replaced.</summary>
        private static void StoreTable(DataTable table, bool dataTable)
        {
            // Brackets quote the table name, and any ] inside it is doubled.
            var name = "[" + table.TableName.Replace("]", "]]") + "]";
            // Column names are matched without regard to case. Two downloaded columns whose names
            // differ only by case make ToDictionary throw.
            var columns = table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, SqlType, StringComparer.OrdinalIgnoreCase);
            // The INSERT below lists only the downloaded columns, so this extra column keeps its
            // default in the rows written.
            if (dataTable && !columns.ContainsKey(RecordAction))
            {
                columns.Add(RecordAction, "TEXT");
            }
            if (!SqlCeHelper.HasTable(table.TableName))
            {
                SqlCeHelper._ExecNonQuery("CREATE TABLE " + name + " (" + string.Join(", ", columns.Select(c => "[" + c.Key + "] " + c.Value)) + ")");
            }
            else
            {
                // A query that matches no rows still returns the column schema, which shows which
                // downloaded columns the local table lacks. Columns are only ever added here,
                // never dropped or retyped.
                var existing = SqlCeHelper._ExecDataSet("SELECT * FROM " + name + " WHERE 1 = 0").Tables[0].Columns;
                foreach (var column in columns.Where(c => !existing.Contains(c.Key)))
                {
                    SqlCeHelper._ExecNonQuery("ALTER TABLE " + name + " ADD [" + column.Key + "] " + column.Value);
                }
            }
            // All local rows are deleted and every downloaded row is inserted with its own
            // statement, so the table ends up holding exactly the downloaded rows.
            SqlCeHelper._ExecNonQuery("DELETE FROM " + name);
            var insert = "INSERT INTO " + name + " (" + string.Join(", ", table.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "]")) + ") VALUES (";
            foreach (DataRow row in table.Rows)
            {
                SqlCeHelper._ExecNonQuery(insert + string.Join(", ", row.ItemArray.Select(SqlValue)) + ")");
            }
        }

        private static string SqlType(DataColumn column)
        {
            var code = Type.GetTypeCode(column.DataType);
            // Relies on the order of TypeCode: SByte through UInt64 are the integer codes, and
            // Single, Double and Decimal the fractional ones. Boolean, Char, DateTime, String and
            // the rest become TEXT. Example: Int32 gives INTEGER, Decimal gives REAL, DateTime
            // gives TEXT.
            return code >= TypeCode.SByte && code <= TypeCode.UInt64 ? "INTEGER" : code >= TypeCode.Single && code <= TypeCode.Decimal ? "REAL" : "TEXT";
        }

        private static string SqlValue(object value)
        {
            // Convert.GetTypeCode returns Empty for null and DBNull for DBNull.Value, and both are
            // written as NULL.
            var code = Convert.GetTypeCode(value);
            if (code == TypeCode.DBNull || code == TypeCode.Empty)
            {
                return "NULL";
            }
            // Numbers are written bare in the invariant culture, so 1.5 stays "1.5" whatever the
            // machine's decimal separator.
            if (code >= TypeCode.SByte && code <= TypeCode.Decimal)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            // Dates become text in the fixed yyyy-MM-dd HH:mm:ss form. These and every other
            // remaining value, such as strings and Booleans, go through SqlConvertString.
            return TypeConversion.SqlConvertString(code == TypeCode.DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
