// Stand-in for Oracle's unmanaged ODP.NET driver (Oracle.DataAccess.Client), which can't be had here:
// the members the program calls, doing the real work in SQLite through Mono.Data.Sqlite
// (the connection and command of the managed stand-in beside this file).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Mono.Data.Sqlite;

namespace Oracle.DataAccess.Client
{
    public class OracleConnection : Oracle.ManagedDataAccess.Client.OracleConnection
    {
        public OracleConnection(string connectionString) : base(connectionString) { }
    }

    public class OracleCommand : Oracle.ManagedDataAccess.Client.OracleCommand
    {
    }

    public class OracleRowsCopiedEventArgs : EventArgs
    {
        public OracleRowsCopiedEventArgs(long rowsCopied)
        {
            RowsCopied = rowsCopied;
        }

        public long RowsCopied { get; }
    }

    public delegate void OracleRowsCopiedEventHandler(object sender, OracleRowsCopiedEventArgs eventArgs);

    public class OracleBulkCopyColumnMappingCollection
    {
        internal readonly List<KeyValuePair<string, string>> Mappings = new List<KeyValuePair<string, string>>();

        public void Add(string sourceColumn, string destinationColumn)
        {
            Mappings.Add(new KeyValuePair<string, string>(sourceColumn, destinationColumn));
        }
    }

    public class OracleBulkCopy : IDisposable
    {
        private readonly OracleConnection connection;
        private int _rowsCopied;

        public OracleBulkCopy(OracleConnection connection)
        {
            this.connection = connection;
        }

        public string DestinationTableName { get; set; }
        public int BatchSize { get; set; }
        public int NotifyAfter { get; set; }
        /// <summary>
        /// Stored but never read, so this stub applies no time limit, whereas ODP.NET's
        /// OracleBulkCopy aborts once this many seconds pass.
        /// </summary>
        public int BulkCopyTimeout { get; set; }
        public OracleBulkCopyColumnMappingCollection ColumnMappings { get; } = new OracleBulkCopyColumnMappingCollection();
        public event OracleRowsCopiedEventHandler OracleRowsCopied;

        // Inserts every row of the reader into DestinationTableName, the mapped columns only, committing every BatchSize rows.
        public void WriteToServer(IDataReader reader)
        {
            var mappings = ColumnMappings.Mappings;
            if (mappings.Count == 0)
                for (int i = 0; i < reader.FieldCount; i++)
                    mappings.Add(new KeyValuePair<string, string>(reader.GetName(i), reader.GetName(i)));

            var ordinals = mappings.Select(m => reader.GetOrdinal(m.Key)).ToArray();
            string sql = "INSERT INTO " + DestinationTableName + " (" + string.Join(", ", mappings.Select(m => "\"" + m.Value + "\"")) +
                ") VALUES (" + string.Join(", ", ordinals.Select((o, i) => "@p" + i)) + ")";

            SqliteTransaction transaction = connection.Connection.BeginTransaction();
            using (var cmd = new SqliteCommand(sql, connection.Connection, transaction))
            {
                while (reader.Read())
                {
                    cmd.Parameters.Clear();
                    for (int i = 0; i < ordinals.Length; i++)
                        cmd.Parameters.AddWithValue("@p" + i, reader.GetValue(ordinals[i]));
                    cmd.ExecuteNonQuery();
                    _rowsCopied++;

                    if (BatchSize > 0 && _rowsCopied % BatchSize == 0)
                    {
                        transaction.Commit();
                        transaction = connection.Connection.BeginTransaction();
                        cmd.Transaction = transaction;
                    }
                    if (NotifyAfter > 0 && _rowsCopied % NotifyAfter == 0)
                        OracleRowsCopied?.Invoke(this, new OracleRowsCopiedEventArgs(_rowsCopied));
                }
            }
            transaction.Commit();
        }

        public void Close() { }
        public void Dispose() { }
    }
}
