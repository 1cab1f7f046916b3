// Stands in for the Excel interop Workbook, Sheets, Names/Name and Window; a workbook file is its JSON form (WorkbookForm).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Newtonsoft.Json;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbook
    {
        private static readonly JsonSerializerSettings JsonSettings =
            new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateParseHandling = DateParseHandling.None };
        internal readonly List<Worksheet> SheetList = new List<Worksheet>();
        private readonly DocumentProperties _properties;
        private Worksheet _activeSheet;

        internal Workbook(Application application, string name, string fullName)
        {
            (Application, Name, FullName) = (application, name, fullName);
            Names = new Names(this);
            Worksheets = new Sheets(this);
            Window = new Window(this);
            _properties = new DocumentProperties(this);
        }

        internal Window Window { get; }
        internal Worksheet ActiveWorksheet { get => _activeSheet ?? SheetList[0]; set => _activeSheet = value; }
        public Application Application { get; }
        public string Name { get; private set; }
        public string FullName { get; private set; }
        public Names Names { get; }
        public Sheets Worksheets { get; }
        public Sheets Sheets => Worksheets;
        public dynamic ActiveSheet => ActiveWorksheet;
        public dynamic CustomDocumentProperties => _properties;
        public bool Saved { get; set; } = true;
        public Windows Windows => new Windows(Window);

        public void Activate() => Application.Activate(this);

        /// <summary>
        /// Closes without asking about unsaved changes and drops them, while Excel's Close prompts
        /// to save a changed workbook.
        /// </summary>
        public void Close()
        {
            bool cancel = false;
            Application.OnWorkbookBeforeClose(this, ref cancel);
            if (!cancel)
            {
                Application.Remove(this);
            }
        }

        /// <summary>
        /// Every argument but Filename is ignored, and the file is always the JSON form below,
        /// whatever FileFormat asks for.
        /// </summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended, object CreateBackup,
            XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            bool cancel = false;
            Application.OnWorkbookBeforeSave(this, false, ref cancel);
            if (cancel)
            {
                return;
            }
            var form = new WorkbookForm
            {
                Sheets = SheetList.Select(s => new SheetForm
                {
                    Name = s.Name,
                    CodeName = s.CodeName,
                    Cells = s.CellsIn(s.Cells).OrderBy(p => p.Key).ToDictionary(p => Range.ColumnName(p.Key.Item2) + p.Key.Item1, p => p.Value),
                    CustomProperties = s.CustomProperties.GroupBy(p => p.Name).ToDictionary(g => g.Key, g => (string)Convert.ToString(g.Last().Value))
                }).ToList(),
                Names = Names.ToDictionary(n => n.Name, n => n.Value),
                Properties = _properties.ToDictionary(p => p.Name, p => Convert.ToString(p.Value))
            };
            FullName = Workbooks.LocalPath(Filename);
            File.WriteAllText(FullName, JsonConvert.SerializeObject(form, Formatting.Indented, JsonSettings));
            Name = System.IO.Path.GetFileName(FullName);
            Saved = true;
        }

        internal void Load(string path)
        {
            var form = JsonConvert.DeserializeObject<WorkbookForm>(File.ReadAllText(path), JsonSettings);
            foreach (var s in form.Sheets)
            {
                var sheet = new Worksheet(this, s.Name, s.CodeName);
                SheetList.Add(sheet);
                foreach (var cell in s.Cells.Where(c => c.Value != null))
                {
                    var a = Range.Parse(cell.Key) ?? throw new FormatException("Not a cell address in " + path + ": " + cell.Key);
                    cell.Value.Value = Cell.Normalize(cell.Value.Value);
                    sheet.Data[(a[0], a[1])] = cell.Value;
                }
                foreach (var p in s.CustomProperties)
                {
                    sheet.CustomProperties.Add(p.Key, p.Value);
                }
            }
            if (SheetList.Count == 0)
            {
                SheetList.Add(new Worksheet(this, "Sheet1", "Sheet1"));
            }
            foreach (var n in form.Names)
            {
                var text = n.Value.TrimStart('=');
                int bang = text.LastIndexOf('!');
                var sheet = bang < 0 ? null : SheetList.FirstOrDefault(s => s.Name.Equals(text.Substring(0, bang).Trim('\'').Replace("''", "'"), StringComparison.OrdinalIgnoreCase));
                var a = sheet == null ? null : Range.Parse(text.Substring(bang + 1));
                Names.Define(n.Key, a == null ? null : new Range(sheet, a[0], a[1], a[2], a[3]), n.Value);
            }
            foreach (var p in form.Properties)
            {
                // Every document property comes back as a string, since SaveAs writes each value
                // through Convert.ToString; Excel keeps a property's number, date or yes/no type.
                _properties.Add(p.Key, false, MsoDocProperties.msoPropertyTypeString, p.Value);
            }
            Saved = true;
        }

        private sealed class WorkbookForm
        {
            public List<SheetForm> Sheets = new List<SheetForm>();
            public Dictionary<string, string> Names = new Dictionary<string, string>(), Properties = new Dictionary<string, string>();
        }

        private sealed class SheetForm
        {
            public string Name, CodeName;
            public Dictionary<string, Cell> Cells = new Dictionary<string, Cell>();
            public Dictionary<string, string> CustomProperties = new Dictionary<string, string>();
        }
    }

    public sealed class Sheets : IEnumerable<Worksheet>
    {
        private readonly Workbook _book;

        internal Sheets(Workbook book) => _book = book;

        public int Count => _book.SheetList.Count;
        public Worksheet this[object Index] => Lookup.Pick(_book.SheetList, Index, s => s.Name) ?? throw new COMException("No sheet " + Index + " in " + _book.Name + ".");
        public IEnumerator<Worksheet> GetEnumerator() => _book.SheetList.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface Name
    {
        string Name { get; set; }
        string NameLocal { get; }
        Range RefersToRange { get; }
        string Value { get; }
        void Delete();
    }

    public sealed class NameClass : Name
    {
        private readonly Names _owner;
        private string _refersTo;

        internal NameClass(Names owner, string name) => (_owner, NameLocal) = (owner, name);

        internal Range Target { get; private set; }
        public string NameLocal { get; internal set; }
        public string Name { get => NameLocal; set => _owner.Rename(this, value); }
        public Range RefersToRange => Target != null && !Target.Dead ? Target : throw new COMException("The name " + NameLocal + " does not refer to a range.");
        public string Value => Target == null ? _refersTo : Target.Dead ? "=#REF!" : "=" + Target.Worksheet.Quoted + "!" + Range.Address(Target);
        public void Delete() => _owner.Remove(this);
        internal void Refer(Range target, string refersTo) => (Target, _refersTo) = (target, refersTo);
    }

    public sealed class Names : IEnumerable<Name>
    {
        private readonly List<NameClass> _items = new List<NameClass>();
        private readonly Workbook _book;

        internal Names(Workbook book) => _book = book;

        public int Count => _items.Count;

        /// <summary>
        /// IndexLocal and RefersTo are ignored; only Index is used for the lookup.
        /// </summary>
        public Name Item(object Index, object IndexLocal = null, object RefersTo = null) =>
            Lookup.Pick(_items, Index, n => n.NameLocal) ?? throw new COMException("No name " + Index + " in " + _book.Name + ".", unchecked((int)0x800A03EC));

        public IEnumerator<Name> GetEnumerator() => _items.Cast<Name>().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal Name For(Range range) => _items.FirstOrDefault(n => n.Target != null && n.Target.SameArea(range));

        internal void Define(string name, Range range, string refersTo = null)
        {
            var item = Lookup.Pick(_items, name, n => n.NameLocal);
            if (item == null)
            {
                _items.Add(item = new NameClass(this, name));
                Sort();
            }
            item.Refer(range == null ? null : new Range(range.Worksheet, range.R1, range.C1, range.R2, range.C2), refersTo);
            _book.Saved = false;
        }

        internal void Rename(NameClass item, string name)
        {
            if (Lookup.Pick(_items, name, n => n.NameLocal) is NameClass other && other != item)
            {
                throw new COMException("The name " + name + " already exists.");
            }
            item.NameLocal = name;
            Sort();
        }

        internal void Remove(NameClass item) => _items.Remove(item);
        private void Sort() => _items.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.NameLocal, b.NameLocal));
    }

    public sealed class Window
    {
        private readonly Workbook _book;

        internal Window(Workbook book) => (_book, Hwnd) = (book, Application.NewHandle());

        public int Hwnd { get; }
        public string Caption => _book.Name;
        public bool Visible { get; set; } = true;
        public Range RangeSelection => _book.ActiveWorksheet.Selection;
    }

    public sealed class Windows
    {
        private readonly Window _window;

        internal Windows(Window window) => _window = window;

        /// <summary>
        /// Only window 1 exists, one per workbook; Excel can open more windows on the same
        /// workbook.
        /// </summary>
        public Window this[object Index] => Convert.ToInt32(Index) == 1 ? _window : throw new COMException("No window " + Index + ".");
    }
}
