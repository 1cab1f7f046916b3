/*
 * Checks, against a seeded local database, how the add-in library turns a job's data-entry
 * template into cached fields, a tab/record tree, selection messages, edits, QA results and
 * photos. The constructor rewrites the rows for job 9301 and template 9351 and clears the field
 * cache, so each test starts from the same data. It also subscribes list collectors to the shared
 * event aggregator, and Dispose removes them again. TestModel stands in for the workbook side: it
 * records the calls that the tree and editor make, and any call a test does not expect throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.Model;
using ElbeZo_Office_Plugin_Library.UI;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.Model;
using ElbeZo_Office_Plugin_Library.UI.QAWindow.View;
using ElbeZo_Office_Plugin_Library.UI.TreePanel;
using ElbeZo_Office_Plugin_Library.UI.TreePanel.Model;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;
using Xunit;

namespace TalvaVex.Tests
{
    /// <summary>Fields, tree, selection, editing and QA of job 9301 (template 9351) in the local database.</summary>
    public class ModelTests : IDisposable
    {
        /// <summary>
        /// Key of the Valuations4 row; field IDs are the FieldID followed by this key, so field
        /// 9001 of the job is "90019301".
        /// </summary>
        private const string Job = "9301";
        /// <summary>
        /// Fields published through EmptyFieldSelectedMessage, which is sent when a selected field
        /// has no placed control.
        /// </summary>
        private readonly List<FieldBase> _emptySelected = new List<FieldBase>();
        private readonly List<FieldBase> _usedSelected = new List<FieldBase>();
        /// <summary>
        /// Collects both ValueChangedMessage and ImageDraggedMessage, so the edit and photo tests
        /// can check exactly what was sent.
        /// </summary>
        private readonly List<VPObject> _published = new List<VPObject>();
        /// <summary>
        /// Set only by the arrow-key theory, so that WalkLikeTheAddIn can reach the tree it must
        /// move the selection in.
        /// </summary>
        private TreePanelViewModel _tree;

        public ModelTests()
        {
            TestEnvironment.Init();
            // Field 9008 (Extra) is left out of DataEntryTemplateFields, and field 9004 is
            // MasterUserOnly. Tab Cover has DisplayPosition 0, so it sorts before General. Unit 42
            // has an empty Rent, and Inspected holds text that is not a date.
            Sql("DELETE FROM Jobs WHERE JobID = 9301",
                "INSERT INTO Jobs (JobID, DataEntryTemplateID, CardNumberFormatMode) VALUES (9301, 9351, 'en-AU')",
                "DELETE FROM Fields WHERE FieldID BETWEEN 9001 AND 9099",
                "INSERT INTO Fields (FieldID, [Table], FieldName, FriendlyFieldName, DataType, MasterUserOnly, InWordsFieldName) VALUES "
                + "(9001, 'Valuations4', 'Address', '', 'Text', 0, NULL), (9002, 'Valuations4', 'MarketValue', 'Market value', 'Currency', 0, 'MarketValueWords'), "
                + "(9003, 'Valuations4', 'MarketValueWords', 'In words', 'InWords', 0, NULL), (9004, 'Valuations4', 'Secret', '', 'Text', 1, NULL), "
                + "(9005, 'so_MtUnit', 'UnitName', '', 'Text', 0, NULL), (9006, 'so_MtUnit', 'Rent', '', 'Currency', 0, NULL), "
                + "(9007, 'Valuations4', 'Inspected', '', 'Date', 0, NULL), (9008, 'Valuations4', 'Extra', '', 'Text', 0, NULL)",
                "DELETE FROM DataEntryTemplateTabs WHERE DataEntryTemplateID = 9351",
                "INSERT INTO DataEntryTemplateTabs (TabID, DataEntryTemplateID, ParentTabID, DisplayName, DisplayPosition, SubObjectID) VALUES "
                + "(9361, 9351, 0, 'General', 1, NULL), (9362, 9351, 9361, 'Values', 1, NULL), (9363, 9351, 0, 'Units', 2, 9371), (9360, 9351, 0, 'Cover', 0, NULL)",
                "DELETE FROM DataEntryTemplateFields WHERE DataEntryTemplateID = 9351",
                "INSERT INTO DataEntryTemplateFields (DataEntryTemplateID, TabID, FieldID, DisplayPosition) VALUES "
                + "(9351, 9361, 9001, 1), (9351, 9362, 9002, 1), (9351, 9362, 9003, 2), (9351, 9361, 9004, 2), (9351, 9363, 9005, 1), (9351, 9363, 9006, 2), (9351, 9361, 9007, 3)",
                "DELETE FROM SubObjects WHERE SubObjectID = 9371",
                "INSERT INTO SubObjects (SubObjectID, ChildTableName, SubObjectName, TitleField) VALUES (9371, 'so_MtUnit', 'Unit', 'UnitName')",
                "CREATE TABLE IF NOT EXISTS Valuations4 (JobID INTEGER, Address TEXT, MarketValue TEXT, Inspected TEXT, Extra TEXT)",
                "DELETE FROM Valuations4 WHERE JobID = 9301",
                "INSERT INTO Valuations4 (JobID, Address, MarketValue, Inspected, Extra) VALUES (9301, '12 High St', '1250000', 'not a date', 'special')",
                "CREATE TABLE IF NOT EXISTS so_MtUnit (MtUnitID INTEGER, JobID INTEGER, UnitName TEXT, Rent TEXT)",
                "DELETE FROM so_MtUnit WHERE JobID = 9301",
                "INSERT INTO so_MtUnit (MtUnitID, JobID, UnitName, Rent) VALUES (41, 9301, 'Shop 1', '500'), (42, 9301, 'Shop 2', '')");
            // Drops fields cached by earlier tests, so GetField reads the rows inserted above
            // rather than stale values.
            FieldFactory.ClearJob(Job);
            // Subscribing the List.Add method groups means each test sees only the messages raised
            // while it runs, because Dispose unsubscribes the same delegates.
            EventAggregator.ev.GetEvent<EmptyFieldSelectedMessage>().Subscribe(_emptySelected.Add);
            EventAggregator.ev.GetEvent<NonEmptyFieldSelectedMessage>().Subscribe(_usedSelected.Add);
            EventAggregator.ev.GetEvent<ValueChangedMessage>().Subscribe(_published.Add);
            EventAggregator.ev.GetEvent<ImageDraggedMessage>().Subscribe(_published.Add);
        }

        public void Dispose()
        {
            EventAggregator.ev.GetEvent<EmptyFieldSelectedMessage>().Unsubscribe(_emptySelected.Add);
            EventAggregator.ev.GetEvent<NonEmptyFieldSelectedMessage>().Unsubscribe(_usedSelected.Add);
            EventAggregator.ev.GetEvent<ValueChangedMessage>().Unsubscribe(_published.Add);
            EventAggregator.ev.GetEvent<ImageDraggedMessage>().Unsubscribe(_published.Add);
            // Covers the handler that the arrow-key theory subscribes itself, so it cannot leak
            // into tests that run later.
            EventAggregator.ev.GetEvent<EmptyFieldSelectedMessage>().Unsubscribe(WalkLikeTheAddIn);
        }

        [Fact]
        public void FieldsOfAJobAreItsTemplateFieldsForEachRecord()
        {
            // Looked up by the combined id "9001"+"9301"; the template field yields the
            // Valuations4 column value for the job row.
            var address = FieldFactory.GetField("9001" + Job, Job);
            Assert.Equal(new[] { "12 High St", "Valuations4", Job, "Address" }, new[] { address.Value, address.Table, address.KeyId, address.FieldName });
            Assert.Equal("Shop 1", FieldFactory.GetField("900541", Job).Value);
            // Sub-object fields are keyed by their own record id ("9005"+"42"), and the lookup by
            // name and key returns the same cached instance.
            Assert.Same(FieldFactory.GetField("900542", Job), FieldFactory.GetField("UnitName", "42", Job));
            // The InWordsFieldName of MarketValue links it to the MarketValueWords field object.
            Assert.Same(FieldFactory.GetField("9003" + Job, Job), FieldFactory.GetField("9002" + Job, Job).AssociatedInWordsField);

            // a field outside the template is read from Fields when asked by name, then found by id too
            Assert.Null(FieldFactory.GetField("9008" + Job, Job));
            // A lookup by name with an explicit key reaches Fields directly, and this also
            // registers the field under its combined id.
            var extra = FieldFactory.GetField("Extra", Job, Job);
            Assert.Equal("special", extra.Value);
            Assert.Same(extra, FieldFactory.GetField("9008" + Job, Job));

            // kept until the job is cleared
            Sql("UPDATE Valuations4 SET Address = '1 Low Rd' WHERE JobID = 9301");
            // Changing the database does not alter a cached field; only ClearJob forces the next
            // GetField to read the new value.
            Assert.Same(address, FieldFactory.GetField("9001" + Job, Job));
            FieldFactory.ClearJob(Job);
            Assert.Equal("1 Low Rd", FieldFactory.GetField("9001" + Job, Job).Value);
        }

        [Theory]
        [InlineData("IsValuer", "Values|Address|Inspected")]
        [InlineData("IsMasterUser", "Values|Address|Secret|Inspected")]
        public void TreeHoldsTabsRecordsAndTheFieldsTheUserMaySee(string userType, string general)
        {
            // Only the row whose UserName matches the current setting decides the user type; the
            // 'other' master user must not widen what a valuer sees.
            Sql("DELETE FROM Users", "INSERT INTO Users (UserName, UserType, ValuerID) VALUES ('other', 'IsMasterUser', 0), ("
                + TypeConversion.SqlConvertString(Settings.GetSettingItem("UserName")) + ", '" + userType + "', 1)");
            var tree = new TreeBuilder(Job).BuildTree(9351);

            // Root tabs are ordered by DisplayPosition, so Cover (0) comes before General (1) and
            // Units (2).
            Assert.Equal("Cover|General|Units", Labels(tree.RootNode));
            // The child tab Values comes first, then the fields by DisplayPosition; Secret appears
            // only for a master user.
            Assert.Equal(general, Labels(tree.RootNode.Children[1]));
            Assert.Equal("Market value|In words", Labels(tree.RootNode.Children[1].Children[0]));
            var units = tree.RootNode.Children[2];
            // The Units tab has SubObjectID 9371, so its children are so_MtUnit records labelled
            // by their TitleField, UnitName.
            Assert.Equal("Shop 1|Shop 2", Labels(units));
            // Each record node holds that record's template fields, with ids of FieldID followed
            // by MtUnitID.
            Assert.Equal(new[] { "900542", "900642" }, units.Children[1].Children.Select(c => c.Node.Value.ID));
            // With true, the search matches record key ids, so "42" finds the Shop 2 node. The job
            // key itself is not a record node, so the search returns null.
            Assert.Same(units.Children[1], tree.FindNodeByNameID(tree.RootNode, "42", true));
            Assert.Null(tree.FindNodeByNameID(tree.RootNode, Job, true));
            // With false the search matches node ids, so "9362" finds the Values tab.
            Assert.Same(tree.RootNode.Children[1].Children[0], tree.FindNodeByNameID(tree.RootNode, "9362", false));
        }

        [Fact]
        public void SubObjectRecordsCanBeAddedAndRemoved()
        {
            var builder = new TreeBuilder(Job);
            var tree = builder.BuildTree(9351);
            // The field query for sub-object 9371 returns one row per template field of so_MtUnit,
            // in DisplayPosition order.
            var rows = LookupHelper.GetTableFromQuery(builder.CreateFieldQuery("9371", 9351, false, false), "so_MtUnit").Rows.Cast<System.Data.DataRow>().ToList();
            Assert.Equal(new[] { "9005", "9006" }, rows.Select(r => Utils.ConvertToString(r["FieldID"])));

            // as ThisAddIn.AddField makes the fields of a new record
            var props = rows[0].Table.Columns.Cast<System.Data.DataColumn>().ToDictionary(c => c.ColumnName, c => Utils.ConvertToString(rows[0][c]));
            // Copies every column of the query row and overrides ID and KeyID, so GetVPObject
            // builds the UnitName field of a new record 43.
            props["ID"] = "900543";
            props["KeyID"] = "43";
            var added = FieldFactory.GetVPObject(props, Job);
            Assert.Same(added, FieldFactory.GetField("UnitName", "43", Job));

            // Removing by record key 41 leaves only Shop 2 under Units.
            tree.RemoveNode("41", true);
            Assert.Equal("Shop 2", Labels(tree.RootNode.Children[2]));
        }

        [Fact]
        public void SelectingAFieldSendsItToTheEditPanelAndItsFirstCell()
        {
            var model = new TestModel();
            var tree = new TreeBuilder(Job).BuildTree(9351);
            tree.TreePanelModel = model;
            var general = tree.RootNode.Children[1];
            var address = general.Children.Single(c => c.Label == "Address");
            ((FieldBase)address.Node.Value).AddControl("7");
            ((FieldBase)address.Node.Value).AddControl("3");

            // Address has controls "7" and "3"; GetSortedControls sorts them ordinally, so "3" is
            // the first cell and gets selected.
            tree.SelectionChanged(address);
            tree.SelectionChanged(general.Children.Single(c => c.Label == "Inspected"));

            Assert.Equal(new[] { "Address" }, _usedSelected.Select(f => f.FieldName));
            Assert.Equal(new[] { "Inspected" }, _emptySelected.Select(f => f.FieldName));
            // Each selection ends with a flush of the job's values. The placed field selects its
            // first control, and the unplaced one goes to SelectedEmptyNode.
            Assert.Equal(new[] { "select 3", "flush " + Job, "empty Inspected", "flush " + Job }, model.Calls);
            Assert.Equal("Inspected", tree.RootNode.FindSelected().Label);
            // Clearing must leave no node with IsSelected set anywhere in the tree.
            tree.SetClearTreeSelection();
            Assert.Null(tree.RootNode.FindSelected());
        }

        [Theory]
        [InlineData("DOWN", "B", "C")]
        [InlineData("UP", "D", "C")]
        [InlineData("DOWN", "D", "E")]
        public void ArrowKeysSkipFieldsThatAreNotInTheWorkbook(string key, string arrivedAt, string expected)
        {
            var tab = new Tab { ID = "1" };
            foreach (var name in new[] { "A", "B", "C", "D", "E" })
            {
                var field = new FieldBase { ID = name, FieldName = name, DisplayName = name };
                // Only A and C get a control, so B, D and E count as not being in the workbook.
                if (name == "A" || name == "C")
                {
                    field.AddControl(name);
                }
                tab.Children.Add(field);
            }
            // The tree is built without the database: one root tab holding a tab of five fields.
            var tree = _tree = new TreePanelViewModel(TreeBuilder.ConvertToTreeNodes(new Tab { ID = "0", Children = { tab } })) { TreePanelModel = new TestModel() };
            // Stands in for the add-in's reaction to an empty selection, which moves on from the
            // field that was reached.
            EventAggregator.ev.GetEvent<EmptyFieldSelectedMessage>().Subscribe(WalkLikeTheAddIn);

            // LastKey tells the handler which way the arrow went. Example: DOWN onto B steps to C,
            // UP onto D steps back to C, and DOWN onto D stops at E, the last sibling.
            tree.LastKey = key;
            tree.SelectionChanged(tree.RootNode.Children[0].Children.Single(n => n.Label == arrivedAt));

            Assert.Equal(expected, tree.RootNode.FindSelected().Label);
            Assert.Null(tree.LastKey);
        }

        [Fact]
        public void AnEditedValueIsPublishedOnceAndValuesSetByCodeAreNot()
        {
            var field = FieldFactory.GetField("9001" + Job, Job);
            var editorModel = new EditorModel();
            var editor = new EditorVM { EditorModel = editorModel, TreePanelModel = new TestModel() };
            editorModel.CurField = field;
            Assert.Equal(new[] { "Address", "Text", "12 High St" }, new[] { editor.SelectedFieldName, editor.EditorType, editor.Value });

            // A value set directly on the field, as when it is read from the sheet, must not
            // publish anything.
            field.Value = "from the sheet";
            // Setting the value through the editor only marks the field as changed; nothing is
            // published until Commit.
            editor.Value = "13 High St";
            Assert.True(field.IsValueChanged);
            Assert.Empty(_published);

            editor.Commit();
            // The first Commit publishes the field and resets IsValueChanged, so the second Commit
            // has nothing to send.
            editor.Commit();
            Assert.Equal(new VPObject[] { field }, _published);
            Assert.False(field.IsValueChanged);
        }

        [Theory]
        [InlineData("Currency", "1,250,000", false, null)]
        [InlineData("Currency", "abc", false, "Not a valid Currency")]
        [InlineData("Date", "2024-12-31", false, null)]
        [InlineData("Date", "tomorrow", true, "Not a valid Date")]
        [InlineData("CheckBox", "maybe", false, "Not a valid CheckBox")]
        [InlineData("Text", "", true, "No value")]
        [InlineData("Text", "", false, null)]
        public void QAFindsPlacedFieldsWithoutValueAndValuesOfTheWrongType(string dataType, string value, bool placed, string expected)
        {
            // Uses a separate job key 9302 so that the QA field is the only field cached for that
            // job.
            FieldFactory.ClearJob("9302");
            var field = (FieldBase)FieldFactory.GetVPObject(new Dictionary<string, string>
            {
                ["ID"] = "90099302", ["FieldID"] = "9009", ["KeyID"] = "9302", ["FieldName"] = "Checked", ["DataType"] = dataType, ["Value"] = value
            }, "9302");
            // Only a placed field is checked for a missing value; an empty unplaced Text field
            // yields no result.
            if (placed)
            {
                field.AddControl("4");
            }
            // Constructing the QA view model runs the check over the job's fields, with an empty
            // tree as its panel.
            var qa = new ComplianceCheckVM(9302, true) { TreePanel = new TreePanelViewModel(new TreeNode<VPObject>(new Tab())) };
            qa.TreePanel.TreePanelModel = new TestModel();

            Assert.Equal(expected, qa.Results.SingleOrDefault()?.Message);
            // When there is no result, FirstOrDefault gives null, and CurControlId must stay null.
            qa.SelectResult(qa.Results.FirstOrDefault());
            // Selecting a result of a placed field moves to that field's control "4" through
            // TestModel.SelectControl.
            Assert.Equal(placed && expected != null ? "4" : null, qa.TreePanel.TreePanelModel.CurControlId);
        }

        [Fact]
        public void PhotosComeFromTheJobFolderAndUnobtainableOnesAreLeftOut()
        {
            var folder = Path.Combine(TestEnvironment.Root, "Photos", Job);
            // front.png is created in the job's photo folder, while the second Photos row names a
            // file that is never written.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "front.png"), "png");
            Sql("DELETE FROM Photos WHERE JobID = 9301",
                "INSERT INTO Photos (PhotoID, JobID, FileName, Caption) VALUES (1, 9301, 'front.png', 'Front'), (2, 9301, 'missing-9301.png', 'Back')");

            PhotoAndDocumentLoader.LoadPhotos(Job);

            // The photo whose file cannot be found is dropped, leaving only the captioned Front
            // photo.
            var photo = FieldFactory.GetPhotos(Job).Single();
            Assert.Equal("Front", photo.DisplayName);
            Assert.True(File.Exists(photo.ImagePath));
            // Inserting the photo publishes it once, and it arrives in _published.
            new PhotosVM(Job, new List<VPObject> { photo }, null).Insert(new List<VPObject> { photo });
            Assert.Equal(new VPObject[] { photo }, _published);
        }

        // ThisAddIn.EmptyNodeSelected: after UP/DOWN onto a field not in the workbook, move on to the next one that is
        private void WalkLikeTheAddIn(FieldBase field)
        {
            // Null means the selection was not made by an arrow key, or the walk has already moved
            // the selection.
            if (_tree.LastKey == null)
            {
                return;
            }
            var selected = _tree.RootNode.FindSelected();
            var siblings = selected.Parent.Children;
            var index = siblings.IndexOf(selected);
            // DOWN walks forward through the siblings; any other key walks backward.
            var step = _tree.LastKey == "DOWN" ? 1 : -1;
            // Cleared before SelectionChanged below, because selecting another empty node raises
            // this handler again, and it must then return at once.
            _tree.LastKey = null;
            // The walk starts at the node that was reached and stays within its siblings.
            for (var i = index; i >= 0 && i < siblings.Count; i += step)
            {
                var node = siblings[i];
                // Stops at the first leaf that has a control, or at either end of the list even if
                // that node is unused, so the walk always lands somewhere.
                if ((node.Children.Count == 0 && node.NodeUsed) || i == 0 || i == siblings.Count - 1)
                {
                    // The old node is deselected before the new one is marked, so FindSelected
                    // returns only the new node.
                    selected.IsSelected = false;
                    node.IsSelected = true;
                    _tree.SelectionChanged(node);
                    return;
                }
            }
        }

        private static string Labels(TreeNodeViewModel node)
        {
            // Joins the labels of the direct children in order, for example "Cover|General|Units"
            // for the root.
            return string.Join("|", node.Children.Select(c => c.Label));
        }

        private static void Sql(params string[] statements)
        {
            foreach (var statement in statements)
            {
                // Each statement runs on its own, in the given order, so a DELETE runs before the
                // INSERT that refills its rows.
                SqlCeHelper._ExecNonQuery(statement);
            }
        }

        /// <summary>
        /// Records the calls that the tree and editor make, in order. Every override that a test
        /// does not expect throws InvalidOperationException, so a stray call fails the test.
        /// </summary>
        private class TestModel : TreePanelModel
        {
            /// <summary>
            /// Entries look like "select 3", "flush 9301" or "empty Inspected", matching the
            /// strings asserted in the selection test.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            public TestModel() : base(Job)
            {
            }

            public override void SelectControl(string id)
            {
                CurControlId = id;
                Calls.Add("select " + id);
            }
            /// <summary>
            /// An ordinal sort of the control ids decides which control counts as a field's first
            /// cell.
            /// </summary>
            public override List<string> GetSortedControls(FieldBase field) => field.Controls.OrderBy(c => c, StringComparer.Ordinal).ToList();
            public override void SelectedEmptyNode(TreeNodeViewModel node) => Calls.Add("empty " + node.Label);
            public override void UpdateFieldValue(string jobId) => Calls.Add("flush " + jobId);
            public override void PlaceDragged(VPObject obj) => throw new InvalidOperationException();
            public override List<ControlDisplayData> GetControlsDisplayData(TreeNode<VPObject> treeNode) => throw new InvalidOperationException();
            public override int GetTotalControls(FieldBase field) => throw new InvalidOperationException();
            public override void ClearTreeSelection(string jobId) => throw new InvalidOperationException();
            public override void ClearEditPanel() => Calls.Add("clear panel");
            public override EditPanelVM GetEditPanelVM() => throw new InvalidOperationException();
            public override TreePanelViewModel GetTreePanelVM() => throw new InvalidOperationException();
            public override void ReloadQA() => throw new InvalidOperationException();
            public override void PerformQAOnline() => throw new InvalidOperationException();
            public override void EnableQAMode(bool enable) => throw new InvalidOperationException();
        }
    }
}
