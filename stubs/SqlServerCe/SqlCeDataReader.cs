// Stands in for SQL Server Compact's SqlCeDataReader (System.Data.SqlServerCe): the rows are read at once, so
// no SQLite statement stays open while the caller reads.
using System.Collections;
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly DataTableReader _rows;
        private readonly SqlCeConnection _closeWith;

        internal SqlCeDataReader(DataTable table, SqlCeConnection closeWith)
        {
            _rows = table.CreateDataReader();
            _closeWith = closeWith;
        }

        public override object this[int ordinal] => _rows[ordinal];
        public override object this[string name] => _rows[name];
        public override int Depth => _rows.Depth;
        public override int FieldCount => _rows.FieldCount;
        public override bool HasRows => _rows.HasRows;
        public override bool IsClosed => _rows.IsClosed;
        public override int RecordsAffected => _rows.RecordsAffected;
        /// <summary>
        /// Also closes the connection passed in, if there is one; SQL Server Compact's reader
        /// closes its connection only when the command ran with CommandBehavior.CloseConnection.
        /// </summary>
        public override void Close()
        {
            _rows.Close();
            _closeWith?.Close();
        }
        public override bool GetBoolean(int ordinal) => _rows.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _rows.GetByte(ordinal);
        public override long GetBytes(int ordinal, long offset, byte[] buffer, int bufferOffset, int length) => _rows.GetBytes(ordinal, offset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _rows.GetChar(ordinal);
        public override long GetChars(int ordinal, long offset, char[] buffer, int bufferOffset, int length) => _rows.GetChars(ordinal, offset, buffer, bufferOffset, length);
        /// <summary>
        /// Gives the column's .NET type name, as DataTableReader does, where SQL Server Compact's
        /// reader gives its SQL type name, such as nvarchar.
        /// </summary>
        public override string GetDataTypeName(int ordinal) => _rows.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _rows.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _rows.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _rows.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => _rows.GetEnumerator();
        public override Type GetFieldType(int ordinal) => _rows.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _rows.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _rows.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _rows.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _rows.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _rows.GetInt64(ordinal);
        public override string GetName(int ordinal) => _rows.GetName(ordinal);
        public override int GetOrdinal(string name) => _rows.GetOrdinal(name);
        public override DataTable GetSchemaTable() => _rows.GetSchemaTable();
        public override string GetString(int ordinal) => _rows.GetString(ordinal);
        public override object GetValue(int ordinal) => _rows.GetValue(ordinal);
        public override int GetValues(object[] values) => _rows.GetValues(values);
        public override bool IsDBNull(int ordinal) => _rows.IsDBNull(ordinal);
        public override bool NextResult() => _rows.NextResult();
        public override bool Read() => _rows.Read();
    }
}
