// Stand-in for the Excel program: starts the stand-in Excel, loads the add-in into it the way Office does, prints the
// ribbon, then turns typed commands into the Excel and ribbon events that a user's actions raise ("help" lists them).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

namespace ExcelHost
{
    internal static class Program
    {
        private const string Help = @"open <file>                open a workbook file
new [template]             a new workbook (from a template file)
select <range>             select cells (A1, B2:C4, Sheet1!A1)
type <range> <text>        type text (or =formula) into the cells
calc                       recalculate the active workbook
rightclick <range>         right-click the cells and print the cell menu
menu <caption>             click the cell menu entry that starts so
click <control>            click a ribbon button
choose <drop-down> <item>  choose a drop-down item (its position or label)
save [file]                save the active workbook (as file)
close                      close the active workbook
cells <range>              print the cells that hold something
names                      print the names of the active workbook
status                     print the status bar
ribbon                     print the ribbon
quit                       unload the add-in and end";

        private static Application _excel;
        private static RibbonBase[] _ribbons;

        [STAThread]
        private static void Main()
        {
            _excel = new Application();
            var addIn = new TalvaVex.ThisAddIn();
            _ribbons = AddInLoader.Load(addIn, _excel);
            PrintRibbon();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Run(line.Trim());
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
                }
            }
            AddInLoader.Unload(addIn);
        }

        private static void Run(string line)
        {
            var words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            var rest = words.Length > 1 ? line.Substring(words[0].Length).Trim() : "";
            var book = _excel.ActiveWorkbook;
            switch (words.Length == 0 ? "" : words[0])
            {
                case "":
                    return;
                case "help":
                    Console.WriteLine(Help);
                    return;
                case "open":
                    _excel.Workbooks.Open(rest);
                    break;
                case "new":
                    _excel.Workbooks.Add(rest.Length > 0 ? rest : null);
                    break;
                case "select":
                    Cells(rest).Select();
                    break;
                case "type":
                    Cells(words[1]).Enter(words.Length > 2 ? words[2] : "");
                    break;
                case "calc":
                    _excel.Calculate();
                    break;
                case "rightclick":
                    _excel.RightClick(Cells(rest));
                    Console.WriteLine(string.Join(" | ", _excel.CommandBars["Cell"].Controls.Select(c => c.Caption)));
                    return;
                case "menu":
                    _excel.CommandBars["Cell"].Controls.First(c => c.Caption.StartsWith(rest)).Execute();
                    break;
                case "click":
                    Done(((RibbonButton)Control(rest)).PerformClick());
                    break;
                case "choose":
                    var box = (RibbonDropDown)Control(words[1]);
                    var index = int.TryParse(words[2], out var i) ? i : box.Items.ToList().FindIndex(item => item.Label == words[2]);
                    Done(box.PerformSelect(index));
                    break;
                case "save":
                    book.SaveAs(rest.Length > 0 ? rest : book.FullName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    break;
                case "close":
                    book.Close();
                    break;
                case "cells":
                    foreach (Range cell in Cells(rest).Cells)
                    {
                        if (cell.Value2 != null || cell.HasFormula)
                        {
                            Console.WriteLine(cell.get_Address(false, false, XlReferenceStyle.xlA1, false, null) + " " + cell.Formula);
                        }
                    }
                    return;
                case "names":
                    foreach (Name name in book.Names)
                    {
                        Console.WriteLine(name.Name + " " + name.Value);
                    }
                    return;
                case "status":
                    Console.WriteLine(_excel.StatusBar);
                    return;
                case "ribbon":
                    PrintRibbon();
                    return;
                default:
                    Console.WriteLine("unknown command; help lists them");
                    return;
            }
            // the add-in handles selections and calculations 200 ms after the last one
            Thread.Sleep(400);
            Console.WriteLine("ok; active: " + _excel.ActiveWorkbook?.Name + ", status bar: " + _excel.StatusBar);
        }

        private static void Done(bool performed)
        {
            if (!performed)
            {
                throw new InvalidOperationException("the control is disabled or hidden");
            }
        }

        private static Range Cells(string address)
        {
            var bang = address.LastIndexOf('!');
            var sheet = bang < 0 ? _excel.ActiveWindow.RangeSelection.Worksheet : _excel.ActiveWorkbook.Worksheets[address.Substring(0, bang)];
            return sheet.Cells.get_Range(address.Substring(bang + 1));
        }

        private static IEnumerable<RibbonControl> Controls(IEnumerable<RibbonControl> controls)
        {
            return controls.SelectMany(c => new[] { c }.Concat(Controls(c is RibbonGroup g ? g.Items : c is RibbonBox b ? b.Items : new RibbonControl[0])));
        }

        private static RibbonControl Control(string name)
        {
            return Controls(_ribbons.SelectMany(r => r.Tabs).SelectMany(t => t.Groups)).FirstOrDefault(c => c.Name == name)
                ?? throw new ArgumentException("no ribbon control " + name);
        }

        private static void PrintRibbon()
        {
            foreach (var tab in _ribbons.SelectMany(r => r.Tabs))
            {
                Console.WriteLine("[" + tab.Label + "]");
                foreach (var control in Controls(tab.Groups).Where(c => !(c is RibbonBox) && !(c is RibbonSeparator)))
                {
                    Console.WriteLine((control is RibbonGroup ? "  " : "    ") + control.Name + " \"" + control.Label + "\"" + (control.Enabled ? "" : " disabled")
                        + (control.Visible ? "" : " hidden") + (control is RibbonToggleButton toggle && toggle.Checked ? " checked" : ""));
                    var box = control as RibbonDropDown;
                    for (int i = 0; box != null && i < box.Items.Count; i++)
                    {
                        Console.WriteLine("      " + (i == box.SelectedItemIndex ? "*" : " ") + i + " " + box.Items[i].Label);
                    }
                }
            }
        }
    }
}
