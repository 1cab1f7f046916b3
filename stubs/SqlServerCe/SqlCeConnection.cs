// Stands in for SQL Server Compact's SqlCeConnection (System.Data.SqlServerCe): "Data Source=<path>.sdf" opens
// a SQLite file at that path through Mono.Data.Sqlite.
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Unlike SQL Server Compact, this stub opens the Data Source path as a SQLite file, turning
    /// backslashes into slashes where the directory separator is not a backslash.
    /// </summary>
    public sealed class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
            Inner = new SqliteConnection("Data Source=" + GetFilePath(connectionString) + ";Version=3");
        }

        public string ConnectionString { get; }

        public void Open()
        {
            Inner.Open();
        }

        public void Close()
        {
            Inner.Close();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }

        private static string GetFilePath(string connectionString)
        {
            foreach (var part in connectionString.Split(';'))
            {
                var pair = part.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    var path = pair[1].Trim();
                    return Path.DirectorySeparatorChar == '\\' ? path : path.Replace('\\', '/');
                }
            }
            throw new ArgumentException("The connection string names no Data Source.", nameof(connectionString));
        }
    }
}
