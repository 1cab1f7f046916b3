// Stand-in for the ElbeZo server's report rendering: a template workbook (the stand-in Excel's JSON form)
// filled with a job's values.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ElbeZoServer
{
    internal class Report
    {
        private static readonly Regex Pattern = new Regex(@"^=?'?(.+?)'?!\$?([A-Z]+)\$?(\d+)(?::\$?([A-Z]+)\$?(\d+))?$");
        private readonly Store _store;
        private JObject _book;
        private JObject _names;
        private int _controlId;

        // A reference =Sheet!$A$1 or =Sheet!$A$1:$C$2.
        private class Area
        {
            public string Sheet, Column, LastColumn;
            public int Row, LastRow;

            public Area(string reference)
            {
                var m = Pattern.Match(reference);
                if (!m.Success)
                    throw new FormatException("Bad reference " + reference);
                Sheet = m.Groups[1].Value;
                Column = m.Groups[2].Value;
                Row = int.Parse(m.Groups[3].Value);
                LastColumn = m.Groups[4].Success ? m.Groups[4].Value : Column;
                LastRow = m.Groups[4].Success ? int.Parse(m.Groups[5].Value) : Row;
            }

            public string Address(int down = 0)
            {
                return Column + (Row + down);
            }

            public string Reference(int down = 0, int height = 1, string lastColumn = null)
            {
                lastColumn = lastColumn ?? Column;
                var first = "=" + Sheet + "!$" + Column + "$" + (Row + down);
                return height == 1 && lastColumn == Column ? first : first + ":$" + lastColumn + "$" + (Row + down + height - 1);
            }
        }

        public Report(Store store)
        {
            _store = store;
        }

        public string Render(string filesFolder, string jobId, string scenarioId, string reportTemplateId)
        {
            var template = _store.Query("SELECT ExcelTemplateFile FROM ReportTemplates WHERE ReportTemplateID = @p0", reportTemplateId);
            if (template.Rows.Count == 0 || _store.Query("SELECT JobID FROM Jobs WHERE JobID = @p0", jobId).Rows.Count == 0)
                throw new FileNotFoundException("Unknown job or report template");
            _book = JObject.Parse(File.ReadAllText(Path.Combine(filesFolder, (string)template.Rows[0][0])));
            _names = (JObject)_book["Names"];
            _controlId = _names.Properties().Where(p => p.Name.StartsWith("AF.")).Select(p => int.Parse(p.Name.Split('.')[1])).DefaultIfEmpty(0).Max();
            foreach (var block in _names.Properties().Where(p => p.Name.StartsWith("so_")).ToList())
                RenderBlock(block.Name, new Area((string)block.Value), jobId);
            var records = new Dictionary<string, DataRow>();
            foreach (var name in _names.Properties().Where(p => p.Name.StartsWith("AF.")).ToList())
            {
                var parts = name.Name.Split('.');
                if (!parts[3].StartsWith("Valuations"))
                    continue;
                if (!records.ContainsKey(parts[3]))
                    records[parts[3]] = _store.Columns(parts[3]).Count == 0 ? null
                        : _store.Query("SELECT * FROM [" + parts[3] + "] WHERE JobID = @p0", jobId).Rows.Cast<DataRow>().FirstOrDefault();
                parts[4] = jobId;
                name.Replace(new JProperty(string.Join(".", parts), name.Value));
                SetCell(new Area((string)name.Value), records[parts[3]], parts[5]);
            }
            var properties = (JObject)(_book["Properties"] ?? (_book["Properties"] = new JObject()));
            properties["JobID"] = jobId;
            properties["ReportTemplateID"] = reportTemplateId;
            properties["ScenarioID"] = scenarioId;
            return _book.ToString();
        }

        private JObject Cells(string sheet)
        {
            var found = _book["Sheets"].First(s => (string)s["Name"] == sheet);
            return (JObject)(found["Cells"] ?? (found["Cells"] = new JObject()));
        }

        private void SetCell(Area at, DataRow record, string column)
        {
            var cells = Cells(at.Sheet);
            var cell = (JObject)(cells[at.Address()] ?? (cells[at.Address()] = new JObject()));
            if (record == null || !record.Table.Columns.Contains(column) || record[column] == DBNull.Value)
                cell.Remove("Value");
            else
                cell["Value"] = JToken.FromObject(record[column]);
        }

        // The sub-object block: one copy of the template rows per record, named vpTable.<n>.so_<Name>.<key>, with
        // its AF names keyed to the record; the block name covers them all. Without records the template rows stay.
        private void RenderBlock(string table, Area block, string jobId)
        {
            var key = table.Substring(3) + "ID";
            var records = _store.Query("SELECT * FROM [" + table + "] WHERE JobID = @p0 ORDER BY [" + key + "]", jobId).Rows.Cast<DataRow>().ToList();
            if (records.Count == 0)
                return;
            int height = block.LastRow - block.Row + 1;
            var cells = Cells(block.Sheet);
            Func<Area, bool> inBlock = a => a.Sheet == block.Sheet && a.Row >= block.Row && a.Row <= block.LastRow;
            var blockNames = _names.Properties().Where(p => p.Name.StartsWith("AF.") && inBlock(new Area((string)p.Value))).ToList();
            var blockCells = cells.Properties().Select(p => Tuple.Create(new Area(block.Sheet + "!" + p.Name), p.Value)).Where(c => inBlock(c.Item1)).ToList();
            blockNames.ForEach(p => p.Remove());
            Shift(block, (records.Count - 1) * height);
            for (int i = 0; i < records.Count; i++)
            {
                var keyValue = Convert.ToString(records[i][key]);
                foreach (var cell in blockCells)
                    cells[cell.Item1.Address(i * height)] = cell.Item2.DeepClone();
                foreach (var name in blockNames)
                {
                    var parts = name.Name.Split('.');
                    parts[1] = (++_controlId).ToString();
                    parts[4] = keyValue;
                    var at = new Area(new Area((string)name.Value).Reference(i * height));
                    _names[string.Join(".", parts)] = at.Reference();
                    SetCell(at, records[i], parts[5]);
                }
                _names["vpTable." + (i + 1) + "." + table + "." + keyValue] = block.Reference(i * height, height, block.LastColumn);
            }
            _names[table] = block.Reference(0, records.Count * height, block.LastColumn);
        }

        // Moves the cells and names of the block's sheet below the block down by the given number of rows.
        private void Shift(Area block, int rows)
        {
            var cells = Cells(block.Sheet);
            var moved = cells.Properties().Select(c => Tuple.Create(c, new Area(block.Sheet + "!" + c.Name))).Where(c => c.Item2.Row > block.LastRow).ToList();
            moved.ForEach(c => c.Item1.Remove());
            moved.ForEach(c => cells[c.Item2.Address(rows)] = c.Item1.Value);
            foreach (var name in _names.Properties().ToList())
            {
                var at = new Area((string)name.Value);
                if (at.Sheet == block.Sheet && at.Row > block.LastRow)
                    name.Value = at.Reference(rows, at.LastRow - at.Row + 1, at.LastColumn);
            }
        }
    }
}
