// Stands in for the Excel interop Worksheet with its custom properties, pictures and charts; cells are kept sparse.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class Worksheet
    {
        internal const int MaxRows = 1048576, MaxColumns = 16384;
        internal readonly Dictionary<(int, int), Cell> Data = new Dictionary<(int, int), Cell>();
        private readonly List<WeakReference<Range>> _ranges = new List<WeakReference<Range>>();
        private ChartObjects _charts;

        internal Worksheet(Workbook book, string name, string codeName)
        {
            (Book, Name, CodeName) = (book, name, codeName ?? "");
            Selection = new Range(this, 1, 1, 1, 1);
        }

        internal Workbook Book { get; }
        internal Range Selection { get; set; }
        internal string Quoted => Name.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.') ? Name : "'" + Name.Replace("'", "''") + "'";
        public string Name { get; }
        public string CodeName { get; }
        public int Index => Book.SheetList.IndexOf(this) + 1;
        public dynamic Parent => Book;
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;
        public Range Cells => new Range(this, 1, 1, MaxRows, MaxColumns);
        public Range Rows => new Range(this, 1, 1, MaxRows, MaxColumns, Range.Kind.Rows);
        public Range Columns => new Range(this, 1, 1, MaxRows, MaxColumns, Range.Kind.Columns);
        public Shapes Shapes { get; } = new Shapes();
        public CustomProperties CustomProperties { get; } = new CustomProperties();

        public Range UsedRange
        {
            get
            {
                var keys = CellsIn(Cells).Select(p => p.Key).DefaultIfEmpty((1, 1)).ToList();
                return new Range(this, keys.Min(k => k.Item1), keys.Min(k => k.Item2), keys.Max(k => k.Item1), keys.Max(k => k.Item2));
            }
        }

        public ChartObjects ChartObjects() => _charts ?? (_charts = new ChartObjects());
        /// <summary>
        /// Replace is ignored, so the sheet is never added to a group of selected sheets as Excel
        /// does when Replace is false.
        /// </summary>
        public void Select(object Replace) => Book.ActiveWorksheet = this;
        public void select() => Select(null);

        /// <summary>
        /// Throws unless Before or After is a sheet, whereas Excel, given neither, moves the sheet
        /// into a new workbook.
        /// </summary>
        public void Move(object Before, object After)
        {
            var anchor = Before as Worksheet ?? After as Worksheet ?? throw new ArgumentException("Before or After must be a sheet.");
            if (anchor != this)
            {
                Book.SheetList.Remove(this);
                Book.SheetList.Insert(Book.SheetList.IndexOf(anchor) + (Before is Worksheet ? 0 : 1), this);
            }
        }

        internal Cell Get(int row, int column)
        {
            lock (Data)
            {
                return Data.TryGetValue((row, column), out var cell) ? cell : null;
            }
        }

        internal void Put(int row, int column, Cell cell)
        {
            lock (Data)
            {
                Data[(row, column)] = cell;
                if (cell.IsEmpty)
                {
                    Data.Remove((row, column));
                }
            }
        }

        internal List<KeyValuePair<(int, int), Cell>> CellsIn(Range r)
        {
            lock (Data)
            {
                return Data.Where(p => p.Key.Item1 >= r.R1 && p.Key.Item1 <= r.R2 && p.Key.Item2 >= r.C1 && p.Key.Item2 <= r.C2).ToList();
            }
        }

        internal void Track(Range range)
        {
            if (_ranges.Count > 4096 && _ranges.Count % 1024 == 0)
            {
                _ranges.RemoveAll(w => !w.TryGetTarget(out _));
            }
            _ranges.Add(new WeakReference<Range>(range));
        }

        internal void ShiftRows(int at, int count)
        {
            lock (Data)
            {
                var moved = Data.Where(p => count > 0 ? p.Key.Item1 < at || p.Key.Item1 + count <= MaxRows : p.Key.Item1 < at || p.Key.Item1 >= at - count).ToList();
                Data.Clear();
                moved.ForEach(p => Data[(p.Key.Item1 >= at ? p.Key.Item1 + count : p.Key.Item1, p.Key.Item2)] = p.Value);
            }
            foreach (var weak in _ranges.ToList())
            {
                if (weak.TryGetTarget(out var range))
                {
                    range.OnRowsShifted(at, count);
                }
            }
            Book.Saved = false;
        }
    }

    internal sealed class Cell
    {
        public object Value { get; set; }
        public string Formula { get; set; }
        public string NumberFormat { get; set; }
        public string Comment { get; set; }
        internal bool IsEmpty => Value == null && Formula == null && NumberFormat == null && Comment == null;
        internal Cell Clone() => (Cell)MemberwiseClone();
        internal void Clear() => Value = Formula = NumberFormat = Comment = null;

        internal void Set(object value, bool typed)
        {
            Formula = value is string text && text.StartsWith("=") ? text : null;
            Value = Formula != null ? Value
                : typed && value is string s && double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var n) ? n
                : typed && value is string b && bool.TryParse(b, out var flag) ? flag : Normalize(value);
        }

        internal static object Normalize(object value) =>
            value is string s ? (s.Length == 0 ? null : s)
            : value is DateTime d ? d.ToOADate()
            : value is IConvertible c && c.GetTypeCode() >= TypeCode.SByte && c.GetTypeCode() <= TypeCode.Decimal ? c.ToDouble(CultureInfo.InvariantCulture)
            : value;
    }

    public sealed class CustomProperties : IEnumerable<CustomProperty>
    {
        private readonly List<CustomProperty> _items = new List<CustomProperty>();

        public CustomProperty Add(string Name, object Value)
        {
            _items.Add(new CustomProperty { Name = Name, Value = Value });
            return _items.Last();
        }

        public IEnumerator<CustomProperty> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class CustomProperty
    {
        public string Name { get; internal set; }
        public dynamic Value { get; set; }
    }

    public sealed class Shapes : IEnumerable<Shape>
    {
        private readonly List<Shape> _items = new List<Shape>();

        /// <summary>
        /// Width and Height are neither used nor stored, and LinkToFile and SaveWithDocument have
        /// no effect, unlike Excel.
        /// </summary>
        public Shape AddPicture(string Filename, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width, float Height)
        {
            _items.Add(new Shape { Name = "Picture " + (_items.Count + 1), FileName = Filename, Left = Left, Top = Top });
            return _items.Last();
        }

        public IEnumerator<Shape> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Shape
    {
        public string Name { get; internal set; }
        public string FileName { get; internal set; }
        public float Left { get; internal set; }
        public float Top { get; internal set; }
    }

    /// <summary>
    /// Nothing ever adds to the list and there is no Add, so enumeration always yields nothing,
    /// unlike Excel's ChartObjects.
    /// </summary>
    public sealed class ChartObjects : IEnumerable<ChartObject>
    {
        private readonly List<ChartObject> _items = new List<ChartObject>();

        public IEnumerator<ChartObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ChartObject
    {
        public Chart Chart { get; internal set; }
    }

    public sealed class Chart
    {
        private readonly SeriesCollection _series = new SeriesCollection();
        public string Name { get; internal set; }
        public SeriesCollection SeriesCollection() => _series;
    }

    public sealed class SeriesCollection
    {
        private readonly List<Series> _items = new List<Series>();
        public int Count => _items.Count;
        public Series Item(int Index) => _items[Index - 1];
    }

    public sealed class Series
    {
        public object Values { get; set; } = new object[0];
    }
}
