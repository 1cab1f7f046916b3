// Stands in for SQL Server Compact's SqlCeDataAdapter (System.Data.SqlServerCe): fills through Mono.Data.Sqlite.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeDataAdapter
    {
        private readonly SqlCeCommand _selectCommand;

        public SqlCeDataAdapter(SqlCeCommand selectCommand)
        {
            _selectCommand = selectCommand;
        }

        public int Fill(DataSet dataSet)
        {
            using (var command = _selectCommand.CreateSqliteCommand())
            using (var adapter = new SqliteDataAdapter(command))
            {
                return adapter.Fill(dataSet);
            }
        }

        public int Fill(DataTable dataTable)
        {
            using (var command = _selectCommand.CreateSqliteCommand())
            using (var adapter = new SqliteDataAdapter(command))
            {
                return adapter.Fill(dataTable);
            }
        }
    }
}
