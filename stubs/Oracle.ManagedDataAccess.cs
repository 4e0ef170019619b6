// Stand-in for Oracle's ODP.NET managed driver (Oracle.ManagedDataAccess.Client), which can't be had here:
// the members the program calls, doing the real work in SQLite through Mono.Data.Sqlite.
// The connection string's Data Source names the SQLite file.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection : IDisposable
    {
        internal readonly SqliteConnection Connection;

        public OracleConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // Only Data Source is used; User Id, Password and other keys are ignored, where
            // ODP.NET uses them to sign in to an Oracle database.
            Connection = new SqliteConnection("Data Source=" + builder["Data Source"]);
        }

        public void Open() => Connection.Open();
        public void Dispose() => Connection.Dispose();
    }

    public class OracleCommand : IDisposable
    {
        public OracleConnection Connection { get; set; }
        public string CommandText { get; set; }
        /// <summary>
        /// CommandType and CommandTimeout are kept but never read, as this stub always runs
        /// CommandText as SQL text and passes on no timeout, whereas ODP.NET honours both, for
        /// example calling a stored procedure when CommandType is StoredProcedure.
        /// </summary>
        public CommandType CommandType { get; set; }
        public int CommandTimeout { get; set; }

        private SqliteCommand Create()
        {
            // Oracle's TRUNCATE TABLE is SQLite's DELETE FROM.
            string sql = System.Text.RegularExpressions.Regex.Replace(CommandText, @"^\s*TRUNCATE\s+TABLE\b", "DELETE FROM",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return new SqliteCommand(sql, Connection.Connection);
        }

        public OracleDataReader ExecuteReader() => new OracleDataReader(Create().ExecuteReader());
        public int ExecuteNonQuery()
        {
            using (var cmd = Create())
                return cmd.ExecuteNonQuery();
        }
        public void Dispose() { }
    }

    public class OracleDataReader : DbDataReader
    {
        private readonly DbDataReader reader;

        internal OracleDataReader(DbDataReader reader)
        {
            this.reader = reader;
        }

        public override int FieldCount => reader.FieldCount;
        public override string GetName(int ordinal) => reader.GetName(ordinal);
        public override int GetOrdinal(string name) => reader.GetOrdinal(name);
        public override bool Read() => reader.Read();
        public override object GetValue(int ordinal) => reader.GetValue(ordinal);
        public override int GetValues(object[] values) => reader.GetValues(values);
        public override bool IsDBNull(int ordinal) => reader.IsDBNull(ordinal);
        public override Type GetFieldType(int ordinal) => reader.GetFieldType(ordinal);
        public override string GetDataTypeName(int ordinal) => reader.GetDataTypeName(ordinal);
        public override object this[int ordinal] => reader[ordinal];
        public override object this[string name] => reader[name];
        public override bool GetBoolean(int ordinal) => reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override DateTime GetDateTime(int ordinal) => reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => reader.GetDouble(ordinal);
        public override float GetFloat(int ordinal) => reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => reader.GetInt64(ordinal);
        public override string GetString(int ordinal) => reader.GetString(ordinal);
        public override DataTable GetSchemaTable() => reader.GetSchemaTable();
        public override IEnumerator GetEnumerator() => ((IEnumerable)reader).GetEnumerator();
        public override bool HasRows => reader.HasRows;
        public override bool IsClosed => reader.IsClosed;
        public override int RecordsAffected => reader.RecordsAffected;
        public override int Depth => reader.Depth;
        public override bool NextResult() => reader.NextResult();
        public override void Close() => reader.Close();
    }
}
