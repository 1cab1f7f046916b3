// Stand-in for the ElbeZo server's database: one SQLite file, rebuilt at every start from Data/seed.json.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace ElbeZoServer
{
    internal class Store
    {
        private readonly SqliteConnection _db;
        private readonly object _lock = new object();

        public Store(string file, string seedFile)
        {
            if (File.Exists(file))
                File.Delete(file);
            _db = new SqliteConnection("Data Source=" + file);
            _db.Open();
            foreach (var table in JObject.Parse(File.ReadAllText(seedFile)).Properties().Where(p => p.Value.Type == JTokenType.Object))
            {
                var columns = table.Value["Columns"].Select(c => (string)c).ToList();
                var rows = (JArray)table.Value["Rows"];
                var types = columns.Select((c, i) => SqlType(rows.Select(r => r[i]).FirstOrDefault(v => v.Type != JTokenType.Null)));
                Execute("CREATE TABLE [" + table.Name + "] (" + string.Join(", ", columns.Zip(types, (c, t) => "[" + c + "] " + t)) + ")");
                foreach (JArray row in rows)
                    Insert(table.Name, columns.Select((c, i) => new KeyValuePair<string, object>(c, ((JValue)row[i]).Value)));
            }
            Execute("CREATE TABLE UserLog (UserName TEXT, MachineName TEXT, LogDate TEXT, Application TEXT)");
        }

        private static string SqlType(JToken value)
        {
            var type = value?.Type;
            return type == JTokenType.Integer || type == JTokenType.Boolean ? "INTEGER" : type == JTokenType.Float ? "DOUBLE" : "TEXT";
        }

        public DataTable Query(string sql, params object[] args)
        {
            lock (_lock)
                using (var cmd = Command(sql, args))
                using (var reader = cmd.ExecuteReader())
                {
                    var table = new DataTable();
                    for (int i = 0; i < reader.FieldCount; i++)
                        table.Columns.Add(reader.GetName(i), TypeOf(reader.GetDataTypeName(i)));
                    while (reader.Read())
                        table.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i)).ToArray());
                    return table;
                }
        }

        private static Type TypeOf(string sqlType)
        {
            var type = (sqlType ?? "").ToUpperInvariant();
            return type == "INTEGER" ? typeof(long) : type == "DOUBLE" ? typeof(double) : typeof(string);
        }

        public int Execute(string sql, params object[] args)
        {
            lock (_lock)
                using (var cmd = Command(sql, args))
                    return cmd.ExecuteNonQuery();
        }

        public int Insert(string table, IEnumerable<KeyValuePair<string, object>> values)
        {
            var list = values.ToList();
            return Execute("INSERT INTO [" + table + "] (" + string.Join(", ", list.Select(v => "[" + v.Key + "]")) + ") VALUES (" +
                           string.Join(", ", list.Select((v, i) => "@p" + i)) + ")", list.Select(v => v.Value).ToArray());
        }

        public List<string> Columns(string table)
        {
            return Query("PRAGMA table_info([" + table + "])").Rows.Cast<DataRow>().Select(r => (string)r["name"]).ToList();
        }

        public List<string> Tables()
        {
            return Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY rowid").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToList();
        }

        private SqliteCommand Command(string sql, object[] args)
        {
            var cmd = new SqliteCommand(sql, _db);
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }
    }
}
