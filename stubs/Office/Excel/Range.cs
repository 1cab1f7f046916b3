// Stands in for the Excel interop Range and Comment: a sheet and a rectangle that follows inserted and deleted rows.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public class Range : IEnumerable
    {
        internal enum Kind { Cells, Rows, Columns }
        private static readonly Regex RefPattern = new Regex(@"^\$?([A-Z]{1,3})\$?(\d+)(?::\$?([A-Z]{1,3})\$?(\d+))?$", RegexOptions.IgnoreCase);
        private readonly Kind _kind;
        internal int R1, C1, R2, C2;
        internal bool Dead;

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2, Kind kind = Kind.Cells)
        {
            Worksheet = sheet;
            (R1, C1, R2, C2, _kind) = (r1, c1, r2, c2, kind);
            sheet.Track(this);
        }

        private Range Live => Dead ? throw new COMException("The range was deleted.") : this;
        private Application App => Worksheet.Book.Application;
        private Cell First => Worksheet.Get(Live.R1, C1);
        public Worksheet Worksheet { get; }
        public int Row => Live.R1;
        public int Column => Live.C1;
        public int Count => _kind == Kind.Rows ? R2 - R1 + 1 : _kind == Kind.Columns ? C2 - C1 + 1 : checked((R2 - R1 + 1) * (C2 - C1 + 1));
        public Range Cells => new Range(Worksheet, R1, C1, R2, C2);
        public Range Rows => new Range(Worksheet, R1, C1, R2, C2, Kind.Rows);
        public Range Columns => new Range(Worksheet, R1, C1, R2, C2, Kind.Columns);
        public Range EntireRow => new Range(Worksheet, R1, 1, R2, Worksheet.MaxColumns, Kind.Rows);
        public RangeResize Resize => new RangeResize(this);
        /// <summary>
        /// Every column counts as 48 points wide and every row as 15 high, so C5 gives Left 96 and
        /// Top 60; Excel uses the sheet's actual column widths and row heights.
        /// </summary>
        public float Left => (C1 - 1) * 48f;
        public float Top => (R1 - 1) * 15f;
        /// <summary>
        /// Always false, even over merged cells, where Excel gives true.
        /// </summary>
        public dynamic MergeCells => false;
        /// <summary>
        /// The first cell's raw value as a string, with no number format applied, unlike Excel's
        /// Text, which is the value as displayed.
        /// </summary>
        public string Text => Convert.ToString(First?.Value) ?? "";
        /// <summary>
        /// False whenever any cell lacks a formula; Excel gives null when only some of the cells
        /// hold formulas.
        /// </summary>
        public bool HasFormula => Worksheet.CellsIn(this).Count(p => p.Value.Formula != null) == (long)(R2 - R1 + 1) * (C2 - C1 + 1);
        public Comment Comment => First?.Comment == null ? null : new Comment(new Range(Worksheet, R1, C1, R1, C1));

        public Range this[object index, object column = null]
        {
            get
            {
                int i = Convert.ToInt32(index) - 1, w = C2 - C1 + 1;
                return column != null ? At(R1 + i, C1 + Convert.ToInt32(column) - 1)
                    : _kind == Kind.Rows ? new Range(Worksheet, R1 + i, C1, R1 + i, C2, Kind.Rows)
                    : _kind == Kind.Columns ? new Range(Worksheet, R1, C1 + i, R2, C1 + i, Kind.Columns)
                    : At(R1 + i / w, C1 + i % w);
            }
        }

        /// <summary>
        /// Same as Value2 here; in Excel, Value turns date and currency cells into DateTime and
        /// decimal, which Value2 leaves as double.
        /// </summary>
        public object Value
        {
            get => Value2;
            set => Value2 = value;
        }

        public object Value2
        {
            get
            {
                if (Live.R1 == R2 && C1 == C2)
                {
                    return First?.Value;
                }
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { R2 - R1 + 1, C2 - C1 + 1 }, new[] { 1, 1 });
                foreach (var p in Worksheet.CellsIn(this))
                {
                    values[p.Key.Item1 - R1 + 1, p.Key.Item2 - C1 + 1] = p.Value.Value;
                }
                return values;
            }
            set => Write(cell => cell.Set(value, false));
        }

        public object Formula
        {
            get => First?.Formula ?? Text;
            set => Write(cell => cell.Set(value, true));
        }

        public object NumberFormat
        {
            get => First?.NumberFormat ?? "General";
            set => Format(cell => cell.NumberFormat = "General".Equals(value) ? null : Convert.ToString(value));
        }

        public dynamic Name
        {
            get => Worksheet.Book.Names.For(Live) ?? throw new COMException("No name refers to " + Address(this) + ".");
            set => Worksheet.Book.Names.Define(Convert.ToString(value), Live);
        }

        public Comment AddComment(object text)
        {
            if (First?.Comment != null)
            {
                throw new COMException("The cell already has a comment.");
            }
            Format(cell => cell.Comment = Convert.ToString(text));
            return Comment;
        }

        public void ClearComments() => Format(cell => cell.Comment = null);
        /// <summary>
        /// Every argument is ignored: the result is always absolute A1 style without a sheet, such
        /// as $B$2:$C$4, while Excel honours them.
        /// </summary>
        public string get_Address(object RowAbsolute, object ColumnAbsolute, XlReferenceStyle ReferenceStyle, object External, object RelativeTo) => Address(Live);
        /// <summary>
        /// Shift is ignored and the move is always by rows; in Excel, Shift can move cells sideways
        /// instead.
        /// </summary>
        public void Insert(object Shift, object CopyOrigin = null) => ShiftRows(R2 - R1 + 1);
        public void Delete(object Shift = null) => ShiftRows(R1 - R2 - 1);
        public void Enter(string text) => Write(cell => cell.Set(text, true));

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            Range a = Cell1 as Range ?? Offset(Cell1), b = Cell2 as Range ?? (Cell2 == null ? a : Offset(Cell2));
            return new Range(Worksheet, Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2));
        }

        public void Select()
        {
            Worksheet.Book.ActiveWorksheet = Worksheet;
            Worksheet.Selection = new Range(Worksheet, Live.R1, C1, R2, C2);
            App.OnSheetSelectionChange(Worksheet, Worksheet.Selection);
        }

        public void Copy(object Destination)
        {
            var to = (Range)Destination;
            var target = new Range(to.Worksheet, to.R1, to.C1, to.R1 + R2 - R1, to.C1 + C2 - C1);
            var copies = Worksheet.CellsIn(Live).Select(p => (p.Key.Item1 - R1, p.Key.Item2 - C1, p.Value.Clone())).ToList();
            target.Format(cell => cell.Clear());
            copies.ForEach(c => to.Worksheet.Put(target.R1 + c.Item1, target.C1 + c.Item2, c.Item3));
            App.OnSheetChange(to.Worksheet, target);
        }

        public IEnumerator GetEnumerator()
        {
            int r1 = Live.R1, c1 = C1, r2 = _kind == Kind.Columns ? R1 : R2, c2 = _kind == Kind.Rows ? C1 : C2;
            for (int r = r1; r <= r2; r++)
            {
                for (int c = c1; c <= c2; c++)
                {
                    yield return _kind == Kind.Rows ? new Range(Worksheet, r, C1, r, C2, Kind.Rows)
                        : _kind == Kind.Columns ? new Range(Worksheet, R1, c, R2, c, Kind.Columns) : At(r, c);
                }
            }
        }

        internal bool SameArea(Range o) => !o.Dead && o.Worksheet == Worksheet && (o.R1, o.C1, o.R2, o.C2) == (R1, C1, R2, C2);
        internal bool Contains(Range o) => o.Worksheet == Worksheet && o.R1 >= R1 && o.R2 <= R2 && o.C1 >= C1 && o.C2 <= C2;

        internal void OnRowsShifted(int at, int count)
        {
            int last = at - count - 1;
            if (count > 0)
            {
                R1 += R1 >= at ? count : 0;
                R2 = Math.Min(Worksheet.MaxRows, R2 + (R2 >= at ? count : 0));
            }
            else
            {
                R1 = R1 < at ? R1 : R1 > last ? R1 + count : at;
                R2 = R2 < at ? R2 : R2 > last ? R2 + count : at - 1;
            }
            Dead |= R2 < R1 || R1 > Worksheet.MaxRows;
        }

        internal void Format(Action<Cell> change)
        {
            for (int r = Live.R1; r <= R2; r++)
            {
                for (int c = C1; c <= C2; c++)
                {
                    var cell = Worksheet.Get(r, c) ?? new Cell();
                    change(cell);
                    Worksheet.Put(r, c, cell);
                }
            }
            Worksheet.Book.Saved = false;
        }

        private void Write(Action<Cell> change)
        {
            App.RememberForUndo(Live);
            Format(change);
            App.OnSheetChange(Worksheet, this);
        }

        private void ShiftRows(int count)
        {
            int r1 = Live.R1, r2 = R2;
            Worksheet.ShiftRows(r1, count);
            App.OnSheetChange(Worksheet, new Range(Worksheet, r1, 1, r2, Worksheet.MaxColumns, Kind.Rows));
        }

        private Range At(int r, int c) => new Range(Worksheet, r, c, r, c);

        private Range Offset(object address)
        {
            var a = Parse(Convert.ToString(address)) ?? throw new COMException("Not a cell reference: " + address);
            return new Range(Worksheet, R1 + a[0] - 1, C1 + a[1] - 1, R1 + a[2] - 1, C1 + a[3] - 1);
        }

        internal static string ColumnName(int c) => c == 0 ? "" : ColumnName((c - 1) / 26) + (char)('A' + (c - 1) % 26);
        internal static string Address(Range r) => "$" + ColumnName(r.C1) + "$" + r.R1 + (r.R1 == r.R2 && r.C1 == r.C2 ? "" : ":$" + ColumnName(r.C2) + "$" + r.R2);

        internal static int[] Parse(string address)
        {
            var m = RefPattern.Match(address.Trim());
            int Col(int g) => m.Groups[g].Value.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
            if (!m.Success)
            {
                return null;
            }
            int r1 = int.Parse(m.Groups[2].Value), c1 = Col(1), r2 = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : r1, c2 = m.Groups[3].Success ? Col(3) : c1;
            return new[] { Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2) };
        }
    }

    public sealed class RangeResize
    {
        private readonly Range _range;

        internal RangeResize(Range range) => _range = range;

        public Range this[object RowSize, object ColumnSize = null] => new Range(_range.Worksheet, _range.R1, _range.C1,
            _range.R1 + Convert.ToInt32(RowSize) - 1, ColumnSize == null ? _range.C2 : _range.C1 + Convert.ToInt32(ColumnSize) - 1);
    }

    public sealed class Comment
    {
        private readonly Range _cell;

        internal Comment(Range cell) => _cell = cell;

        public string Text(object text = null, object start = null, object overwrite = null)
        {
            if (text is string value)
            {
                _cell.Format(cell => cell.Comment = value);
            }
            return _cell.Worksheet.Get(_cell.R1, _cell.C1)?.Comment ?? "";
        }
    }
}
