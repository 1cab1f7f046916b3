// Stands in for the Excel interop Application, Workbooks, WorksheetFunction, the application events and the Excel enums.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WindowActivateEventHandler(Workbook Wb, Window Wn);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetCalculateEventHandler(object Sh);
    public delegate void AppEvents_SheetBeforeRightClickEventHandler(object Sh, Range Target, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public enum XlReferenceStyle { xlA1 = 1 }
    public enum XlSheetVisibility { xlSheetVisible = -1 }
    public enum XlFileFormat { xlOpenXMLWorkbookMacroEnabled = 52 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlInsertShiftDirection { xlShiftDown = -4121 }

    public class Application
    {
        private static int _handles = 0x10000;
        internal readonly List<Workbook> OpenBooks = new List<Workbook>();
        private (Range Target, List<(int, int, Cell)> Cells) _undo;
        private int _newBooks;

        public Application() => Workbooks = new Workbooks(this);

        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WindowActivateEventHandler WindowActivate;
        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetCalculateEventHandler SheetCalculate;
        public event AppEvents_SheetBeforeRightClickEventHandler SheetBeforeRightClick;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        /// <summary>
        /// A number from a shared counter rather than a window handle, unlike Excel's Hwnd.
        /// </summary>
        public int Hwnd { get; } = NewHandle();
        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook { get; private set; }
        public Window ActiveWindow => ActiveWorkbook?.Window;
        /// <summary>
        /// Takes the first cell of the selection, whereas Excel's active cell can be any cell
        /// inside the selection.
        /// </summary>
        public Range ActiveCell => ActiveWindow?.RangeSelection[1];
        public dynamic Selection => ActiveWindow?.RangeSelection;
        public object ActiveProtectedViewWindow => null;
        public object StatusBar { get; set; } = false;
        public Names Names => ActiveWorkbook?.Names;
        public CommandBars CommandBars { get; } = new CommandBars();
        public LanguageSettings LanguageSettings { get; } = new LanguageSettings();
        public WorksheetFunction WorksheetFunction { get; } = new WorksheetFunction();

        /// <summary>
        /// Takes two ranges only, where Excel accepts up to thirty, and gives null for ranges on
        /// different sheets, where Excel raises an error.
        /// </summary>
        public Range Intersect(Range Arg1, Range Arg2)
        {
            int r1 = Math.Max(Arg1.R1, Arg2.R1), c1 = Math.Max(Arg1.C1, Arg2.C1), r2 = Math.Min(Arg1.R2, Arg2.R2), c2 = Math.Min(Arg1.C2, Arg2.C2);
            return Arg1.Worksheet != Arg2.Worksheet || r1 > r2 || c1 > c2 ? null : new Range(Arg1.Worksheet, r1, c1, r2, c2);
        }

        public void Undo()
        {
            var (target, cells) = _undo;
            _undo = default;
            if (target != null && !target.Dead)
            {
                target.Format(cell => cell.Set(null, false));
                cells.ForEach(c => target.Worksheet.Put(target.R1 + c.Item1, target.C1 + c.Item2, c.Item3));
                SheetChange?.Invoke(target.Worksheet, target);
            }
        }

        /// <summary>
        /// Evaluates no formulas and raises SheetCalculate only for the active workbook's sheets,
        /// whereas Excel's Calculate recalculates every open workbook.
        /// </summary>
        public void Calculate() => ActiveWorkbook?.SheetList.ToList().ForEach(sheet => SheetCalculate?.Invoke(sheet));

        public bool RightClick(Range target)
        {
            if (target.Worksheet.Book.ActiveWorksheet != target.Worksheet || !target.Worksheet.Selection.Contains(target))
            {
                target.Select();
            }
            bool cancel = false;
            SheetBeforeRightClick?.Invoke(target.Worksheet, target.Worksheet.Selection, ref cancel);
            return !cancel;
        }

        internal static int NewHandle() => Interlocked.Increment(ref _handles);

        internal Workbook Open(string path, bool fromTemplate)
        {
            var name = fromTemplate ? (path == null ? "Book" : Path.GetFileNameWithoutExtension(path)) + ++_newBooks : Path.GetFileName(path);
            var book = new Workbook(this, name, fromTemplate ? name : path);
            if (path != null)
            {
                book.Load(path);
            }
            else
            {
                book.SheetList.Add(new Worksheet(book, "Sheet1", "Sheet1"));
            }
            OpenBooks.Add(book);
            // as in Excel, the book is the active one while WorkbookOpen runs; the activation events follow
            var active = ActiveWorkbook;
            ActiveWorkbook = book;
            if (!fromTemplate)
            {
                WorkbookOpen?.Invoke(book);
            }
            ActiveWorkbook = ActiveWorkbook == book ? active : ActiveWorkbook;
            Activate(book);
            return book;
        }

        internal void Activate(Workbook book)
        {
            if (ActiveWorkbook != book)
            {
                ActiveWorkbook = book;
                WorkbookActivate?.Invoke(book);
                WindowActivate?.Invoke(book, book.Window);
            }
        }

        internal void Remove(Workbook book)
        {
            OpenBooks.Remove(book);
            if (ActiveWorkbook == book)
            {
                ActiveWorkbook = null;
                if (OpenBooks.Count > 0)
                {
                    Activate(OpenBooks.Last());
                }
            }
        }

        internal void RememberForUndo(Range target) =>
            _undo = (target, target.Worksheet.CellsIn(target).Select(p => (p.Key.Item1 - target.R1, p.Key.Item2 - target.C1, p.Value.Clone())).ToList());

        internal void OnSheetChange(Worksheet sheet, Range target) => SheetChange?.Invoke(sheet, target);
        internal void OnSheetSelectionChange(Worksheet sheet, Range target) => SheetSelectionChange?.Invoke(sheet, target);
        internal void OnWorkbookBeforeSave(Workbook book, bool saveAsUI, ref bool cancel) => WorkbookBeforeSave?.Invoke(book, saveAsUI, ref cancel);
        internal void OnWorkbookBeforeClose(Workbook book, ref bool cancel) => WorkbookBeforeClose?.Invoke(book, ref cancel);
    }

    public sealed class Workbooks : IEnumerable<Workbook>
    {
        private readonly Application _application;

        internal Workbooks(Application application) => _application = application;

        public Workbook Add(object Template = null) => _application.Open(Template == null ? null : LocalPath(Template), true);
        public IEnumerator<Workbook> GetEnumerator() => _application.OpenBooks.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal static string LocalPath(object path) => Path.GetFullPath(Convert.ToString(path).Replace('\\', Path.DirectorySeparatorChar));

        /// <summary>
        /// UpdateLinks and ReadOnly are ignored in this stub, unlike Excel.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null)
        {
            var open = _application.OpenBooks.FirstOrDefault(b => b.FullName == LocalPath(Filename));
            open?.Activate();
            return open ?? _application.Open(LocalPath(Filename), false);
        }
    }

    public sealed class WorksheetFunction
    {
        private static readonly string[] Errors = { "#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A" };

        /// <summary>
        /// Checks only the top-left cell and counts text that reads like an error code as an error,
        /// whereas Excel holds errors as error values and treats such text as plain text.
        /// </summary>
        public bool IsError(object Arg1) => (Arg1 is Range r ? r.Worksheet.Get(r.R1, r.C1)?.Value : Arg1) is string text && Errors.Contains(text);
    }
}
