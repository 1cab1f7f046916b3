/*
 * Builds the navigation tree of one job from its data-entry template in the local database.
 * BuildTree first reads the user type so that FieldQuery can hide restricted fields. It then makes
 * a Tab for each template tab, links the tabs to their parents, and fills each tab. A tab with a
 * sub-object gets one child tab per record of the sub-object's table for this job, each holding
 * that record's fields. Any other tab gets the fields keyed by the job id. ConvertToTreeNodes then
 * wraps the finished tab tree for the view model.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI.Model;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.UI.TreePanel
{
    /// <summary>The tree of a job's data-entry template: tabs in order, each with its sub-tabs then its fields; a
    /// sub-object's tab holds a tab per record of the job (titled by the title field) with that record's fields.</summary>
    public class TreeBuilder
    {
        private readonly string _jobId;

        public TreeBuilder(string jobId)
        {
            _jobId = jobId;
        }

        /// <summary>The signed-in user's type (IsMasterUser, IsAdmin, IsValuer), "" when unknown.</summary>
        public string GetUserType()
        {
            // When the Users table has no row for the name in the UserName setting, the result is
            // "", and BuildTree then applies both field filters.
            var row = SqlCeHelper._ReadOne("SELECT TOP 1 UserType FROM Users WHERE UserName = " + TypeConversion.SqlConvertString(Settings.GetSettingItem("UserName")));
            return row == null ? "" : Utils.ConvertToString(row[0]);
        }

        /// <summary>The Fields rows (with TabID and DisplayPosition) of a sub-object's tab that the user may see.</summary>
        public string CreateFieldQuery(string subObjectId, int dataEntryTemplateId, bool isMasterUser, bool isAdmin)
        {
            return FieldQuery(dataEntryTemplateId, isMasterUser, isAdmin) + " AND t.SubObjectID = " + FieldFactory.Literal(subObjectId)
                + " ORDER BY d.DisplayPosition";
        }

        public TreePanelViewModel BuildTree(int dataEntryTemplateId)
        {
            var userType = GetUserType();
            var fieldRows = Rows(FieldQuery(dataEntryTemplateId, userType == "IsMasterUser", userType == "IsAdmin") + " ORDER BY d.DisplayPosition");
            // This is a synthetic root that holds the top-level tabs. The view binds
            // RootNode.Children, so the root itself is never shown.
            var root = FieldFactory.CreateTab(new TabOptions { ID = "0", DisplayName = "" }, _jobId);
            var tabs = new Dictionary<string, Tab>();
            var tabRows = Rows("SELECT * FROM DataEntryTemplateTabs WHERE DataEntryTemplateID = " + dataEntryTemplateId + " ORDER BY DisplayPosition");
            foreach (var row in tabRows)
            {
                var tab = FieldFactory.CreateTab(new TabOptions
                {
                    ID = Utils.ConvertToString(row["TabID"]),
                    DisplayName = Utils.ConvertToString(row["DisplayName"]),
                    DisplayPosition = Utils.ConvertToInt(row["DisplayPosition"]),
                    ParentTabID = Utils.ConvertToString(row["ParentTabID"])
                }, _jobId);
                // Every tab is created before any linking happens, so a child tab whose
                // DisplayPosition comes before its parent's can still find that parent.
                tabs[tab.ID] = tab;
            }
            foreach (var row in tabRows)
            {
                var tab = tabs[Utils.ConvertToString(row["TabID"])];
                (tabs.TryGetValue(tab.ParentTabID, out var parent) && parent != tab ? parent : root).Children.Add(tab);
            }
            // The fields are added only after all tabs are linked, so each tab's Children list
            // holds its sub-tabs first and then its fields or record tabs.
            foreach (var row in tabRows)
            {
                var tab = tabs[Utils.ConvertToString(row["TabID"])];
                var tabFields = fieldRows.Where(f => Utils.ConvertToString(f["TabID"]) == tab.ID).ToList();
                var subObjectId = Utils.ConvertToInt(row["SubObjectID"]);
                if (subObjectId != 0)
                {
                    AddRecords(tab, subObjectId, tabFields);
                }
                else
                {
                    // For an ordinary tab the field key is FieldID followed by the job id.
                    AddFields(tab, tabFields, _jobId);
                }
            }
            return new TreePanelViewModel(ConvertToTreeNodes(root));
        }

        /// <summary>A field of an AF name that the template does not hold.</summary>
        public FieldBase LoadSpecialField(string fieldName, string keyId, string subKeyId, string table)
        {
            // When LoadField gives null, the field stays null and SubKeyID is not set.
            var field = FieldFactory.LoadField(fieldName, table, keyId, _jobId);
            if (field != null)
            {
                field.SubKeyID = subKeyId;
            }
            return field;
        }

        /// <summary>
        /// Recurses only into Tab children; every other child becomes a leaf node with the same
        /// value.
        /// </summary>
        public static TreeNode<VPObject> ConvertToTreeNodes(Tab tab)
        {
            var node = new TreeNode<VPObject>(tab);
            foreach (var child in tab.Children)
            {
                var childTab = child as Tab;
                node.Children.Add(childTab != null ? ConvertToTreeNodes(childTab) : new TreeNode<VPObject>(child));
            }
            return node;
        }

        private void AddRecords(Tab tab, int subObjectId, List<DataRow> tabFields)
        {
            // Column 0 is the child table, column 1 is the title column and column 2 is the
            // sub-object name. If the row is missing or the table does not exist, the tab keeps
            // only its sub-tabs.
            var subObject = SqlCeHelper._ReadOne("SELECT TOP 1 ChildTableName, TitleField, SubObjectName FROM SubObjects WHERE SubObjectID = " + subObjectId);
            var table = subObject == null ? "" : Utils.ConvertToString(subObject[0]);
            if (table.Length == 0 || !SqlCeHelper.HasTable(table))
            {
                return;
            }
            var keyField = DataSetHelper.GetKeyFieldName(table);
            // Only this job's records are read, in key order, and each record becomes one tab.
            foreach (var record in Rows("SELECT * FROM [" + table + "] WHERE JobID = " + FieldFactory.Literal(_jobId) + " ORDER BY [" + keyField + "]"))
            {
                var key = Utils.ConvertToString(record[keyField]);
                // If the title column is missing or empty, the name and key are used instead:
                // SubObjectName "Room" and key "7" give "Room 7".
                var title = record.Table.Columns.Contains(Utils.ConvertToString(subObject[1])) ? Utils.ConvertToString(record[Utils.ConvertToString(subObject[1])]) : "";
                var recordTab = FieldFactory.CreateTab(new TabOptions
                {
                    ID = key,
                    DisplayName = title.Length > 0 ? title : subObject[2] + " " + key,
                    DisplayPosition = tab.Children.Count,
                    ParentTabID = tab.ID
                }, _jobId);
                // KeyID is what FindNodeByNameID matches when it is called with byKey, for example
                // so that RemoveNode can remove a record's tab.
                recordTab.KeyID = key;
                recordTab.SubKeyID = key;
                // The fields of a record are keyed by the record key in place of the job id:
                // FieldID "12" with key "7" asks GetField for "127".
                AddFields(recordTab, tabFields, key);
                tab.Children.Add(recordTab);
            }
        }

        private void AddFields(Tab tab, List<DataRow> fieldRows, string keyId)
        {
            foreach (var row in fieldRows)
            {
                // A field that GetField cannot produce is left out of the tab without any error.
                var field = FieldFactory.GetField(Utils.ConvertToString(row["FieldID"]) + keyId, _jobId);
                if (field != null)
                {
                    tab.Children.Add(field);
                }
            }
        }

        private static List<DataRow> Rows(string sql)
        {
            // The rows are copied into a list because BuildTree walks tabRows three times and
            // filters fieldRows once per tab.
            return LookupHelper.GetTableFromQuery(sql, "Rows").Rows.Cast<DataRow>().ToList();
        }

        private static string FieldQuery(int dataEntryTemplateId, bool isMasterUser, bool isAdmin)
        {
            var sql = "SELECT f.*, d.TabID AS TabID, d.DisplayPosition AS DisplayPosition FROM DataEntryTemplateFields d "
                + "INNER JOIN DataEntryTemplateTabs t ON t.TabID = d.TabID AND t.DataEntryTemplateID = d.DataEntryTemplateID "
                + "INNER JOIN Fields f ON f.FieldID = d.FieldID WHERE d.DataEntryTemplateID = " + dataEntryTemplateId;
            // A master user sees every field. An admin also sees the NoAdminView fields but not
            // the MasterUserOnly ones.
            if (!isMasterUser)
            {
                sql += " AND " + NotSet("f.MasterUserOnly");
                if (!isAdmin)
                {
                    sql += " AND " + NotSet("f.NoAdminView");
                }
            }
            return sql;
        }

        private static string NotSet(string column)
        {
            // A flag counts as not set when it is NULL, 0, '0', '', 'False' or 'false'. Any other
            // value, such as 1 or 'True', hides the field.
            return "(" + column + " IS NULL OR " + column + " IN (0, '0', '', 'False', 'false'))";
        }
    }
}
