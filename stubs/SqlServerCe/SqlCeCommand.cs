// Stands in for SQL Server Compact's SqlCeCommand (System.Data.SqlServerCe): runs the statement on SQLite after
// rewriting the T-SQL the callers send (TOP n, TOP(n), TOP (n) and WITH (NOLOCK)).
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Unlike SQL Server Compact, this stub runs statements on SQLite after turning TOP n into a
    /// trailing LIMIT n and dropping WITH (NOLOCK), and ExecuteReader reads from a DataTable filled
    /// up front rather than streaming rows.
    /// </summary>
    public sealed class SqlCeCommand
    {
        private static readonly Regex _top = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s*\(?\s*(\d+)\s*\)?\s*", RegexOptions.IgnoreCase);
        private static readonly Regex _noLock = new Regex(@"\s+WITH\s*\(\s*NOLOCK\s*\)", RegexOptions.IgnoreCase);

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public SqlCeConnection Connection { get; set; }

        public int ExecuteNonQuery()
        {
            using (var command = CreateSqliteCommand())
            {
                return command.ExecuteNonQuery();
            }
        }

        public SqlCeDataReader ExecuteReader(CommandBehavior behavior = CommandBehavior.Default)
        {
            var table = new DataTable();
            new SqlCeDataAdapter(this).Fill(table);
            return new SqlCeDataReader(table, behavior.HasFlag(CommandBehavior.CloseConnection) ? Connection : null);
        }

        internal SqliteCommand CreateSqliteCommand()
        {
            var sql = CommandType == CommandType.TableDirect ? "SELECT * FROM [" + CommandText + "]" : CommandText;
            sql = _noLock.Replace(sql, "");
            var top = _top.Match(sql);
            if (top.Success)
            {
                sql = top.Groups[1].Value + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[2].Value;
            }
            return new SqliteCommand(sql, Connection.Inner);
        }
    }
}
