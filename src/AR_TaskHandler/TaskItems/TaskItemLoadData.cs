/*
 * Loads rows into a SQL Server table through SqlBulkCopy from one of three sources chosen by
 * LoadType: a CSV file streamed through CsvReader, one sheet of an .xls or .xlsx workbook read
 * into memory, or a query on an Oracle connection. Perform checks the destination and connector,
 * opens monitoring, optionally truncates the destination, dispatches to the loader and closes
 * monitoring with 2 on success or 3 on failure. The file loaders move the input file into
 * ArchiveDir after a successful copy, adding a timestamp to its name. Most settings are string
 * properties for XML serialization that parse into private char, bool, list and dictionary fields.
 */
using ITAM.Load.Csv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using System.Data;

namespace AR_TaskHandler
{
    [Serializable()]
    public class TaskItemLoadData : TaskItem
    {
        public LoadType LoadType { get; set; }
        public string DestinationTable { get; set; }

        /// <summary>
        /// Defaults to emptying the destination table before each load.
        /// </summary>
        bool truncate = true;
        [XmlElement("Truncate")]
        public string Truncate { get => this.truncate ? "true" : "false"; set => this.truncate = GetBooleanVal(value); }

        public string ConnectionString { get; set; }
        public string Query { get; set; }

        public string InputFile { get; set; }
        char csvDelimiter = ',';
        [XmlElement("CSVDelimiter")]
        public string CSVDelimiter { get => csvDelimiter.ToString(); set => csvDelimiter = value.Single(); }

        bool csvHasHeader = true;
        [XmlElement("CSVHasHeader")]
        public string CSVHasHeader { get => this.csvHasHeader ? "true" : "false"; set => this.csvHasHeader = GetBooleanVal(value); }

        char csvQuote = '"';
        [XmlElement("CSVQuote")]
        public string CSVQuote { get => csvQuote.ToString(); set => csvQuote = value.Single(); }

        char csvEscape = '"';
        [XmlElement("CSVEscape")]
        public string CSVEscape { get => csvEscape.ToString(); set => csvEscape = value.Single(); }

        char csvComment = '#';
        [XmlElement("CSVComment")]
        public string CSVComment { get => csvComment.ToString(); set => csvComment = value.Single(); }
        /// <summary>
        /// Zero-based index into the workbook's sheets, as the DataSet holds one table per sheet;
        /// -1 is rejected by PerformExcelLoad.
        /// </summary>
        public int SheetPosition { get; set; }

        bool firstRowHeader = true;
        [XmlElement("UseHeader")]
        public string FirstRowHeader { get => this.firstRowHeader ? "true" : "false"; set => this.firstRowHeader = GetBooleanVal(value); } // true, false

        int headerRowNumber = 1;
        /// <summary>
        /// One-based sheet row that holds the header; values above 1 make PerformExcelLoad rebuild
        /// column names from that row.
        /// </summary>
        public int HeaderRowNumber { get => headerRowNumber; set => headerRowNumber = value; }

        /// <summary>
        /// One-based column positions to keep in an Excel load; null or empty keeps every column.
        /// </summary>
        List<int> columnsToLoad;
        public string ColumnsToLoad { get { 
                if (this.columnsToLoad != null)
                {
                    return string.Join(",", this.columnsToLoad);
                }
                return "";
                } set { 
                // "2,5,7" becomes [2, 5, 7]; empty pieces are skipped, and a non-numeric piece
                // throws FormatException.
                this.columnsToLoad = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList(); 
            } }

        /// <summary>
        /// Maps a one-based column position to the name the column gets before the bulk copy.
        /// </summary>
        Dictionary<int, string> columnsMapping;
        public string ColumnsMapping {
            get {
                if (this.columnsMapping == null)
                { 
                return "";
                }
                return string.Join(",", this.columnsMapping.Select(p => p.Key.ToString()+"="+p.Value).ToList());

            } set {
                var parts = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // "1=Id,3=Amount" becomes {1: "Id", 3: "Amount"}; newlines are removed from keys
                // and names so the value can span lines in XML. A piece without '=' throws
                // IndexOutOfRangeException, and a repeated position throws ArgumentException from
                // ToDictionary.
                this.columnsMapping = parts.Select(part => part.Split('='))
                            .ToDictionary(split => int.Parse(split[0].Replace(Environment.NewLine,"")), split => split[1].Replace(Environment.NewLine, ""));
            } }

        public TaskItemLoadData()
        {
           this.SheetPosition = 0;
            // Loads report to monitoring unless configuration turns it off.
            MonitoringEnabled = true;
        }

        /// <summary>
        /// Uses the values in the row at zero-based headerRowPosition as column names, then deletes
        /// that row and every row above it, modifying the passed table in place. A name already in
        /// use gets a numeric suffix: a header row Amount, Amount gives Amount and Amount_1.
        /// </summary>
        private DataTable AdjustHeaderRow(int headerRowPosition, DataTable data)
        {
            DataTable table = data;

            if (headerRowPosition < 0)
            {
                throw new ArgumentOutOfRangeException("headerRowPosition", "ERROR: Specified headerRowPosition is out of range (" + headerRowPosition.ToString() + ")!");
            }
            if (headerRowPosition >= table.Rows.Count)
            {
                throw new ArgumentOutOfRangeException("headerRowPosition", "ERROR: Specified headerRowPosition has value higher then there are rows in the table (" + headerRowPosition.ToString() + " vs. " + table.Rows.Count + ")!");
            }

            foreach (DataColumn column in table.Columns)
            {
                string newColName = table.Rows[headerRowPosition][column].ToString();
                string uniqColName = newColName;
                for (int i = 1; table.Columns.Contains(uniqColName); i++)
                {
                    uniqColName = newColName + "_" + i;
                }
                // Changing the ColumnName from the header row
                column.ColumnName = uniqColName;
            }

            // Deleting the header row and all rows above it
            for (int i = headerRowPosition; i >= 0; i--)
            {
                // Removal goes from the highest index down so lower indexes stay valid; with
                // position 2, rows 2, 1 and 0 are removed in that order.
                table.Rows.RemoveAt(i);
            }

            return table;

        }

        /// <summary>
        /// Drops every column whose one-based position is not in columnsToLoad; names are collected
        /// first because the Columns collection cannot be changed while it is enumerated. With [1,
        /// 3] on four columns, columns 2 and 4 are removed.
        /// </summary>
        private void AdjustTableColumns(DataTable data)
        {
            var dataTableColumns = data.Columns.Cast<DataColumn>().Where(cl => !this.columnsToLoad.Contains(cl.Ordinal + 1)).Select(col => col.ColumnName).ToList();

            foreach(string colName in dataTableColumns)
            {
                data.Columns.Remove(colName);
            }
        }

        /// <summary>
        /// Renames by position; a key larger than the column count throws IndexOutOfRangeException.
        /// </summary>
        private void RenameTableColumns(DataTable data)
        {
            foreach (var col in this.columnsMapping)
            {
                data.Columns[col.Key - 1].ColumnName = col.Value; // its zero-based so we must subtract 1 
            }
        }

        /// <summary>
        /// Reads the whole workbook into a DataSet, prepares the chosen sheet (header row, renames,
        /// column filter), bulk-copies it in batches of 50,000, archives the input file and returns
        /// the copied-row count.
        /// </summary>
        private int PerformExcelLoad()
        {
            if (!File.Exists(this.InputFile))
            {
                throw new FileNotFoundException("Unable to find input file " + this.InputFile);
            }
            if (this.SheetPosition == -1)
            {
                throw new FileNotFoundException("ERROR: Sheet position is missing");
            }
            if (this.FirstRowHeader == null)
            {
                throw new FileNotFoundException("ERROR: First row header definition is missing");
            }

            // Converts the one-based sheet row to a zero-based DataTable index. When the reader
            // already used sheet row 1 as column names, one more row is gone: HeaderRowNumber 4
            // gives index 2 with firstRowHeader and index 3 without it.
            int rowsToAdjust = 0;
            if (this.HeaderRowNumber > 1)
            {
                if (this.firstRowHeader)
                {
                    rowsToAdjust = this.HeaderRowNumber - 2;
                }
                else
                {
                    rowsToAdjust = this.HeaderRowNumber - 1;
                }

            }

            int totalRows = 0;

            using (var stream = File.Open(this.InputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Excel.IExcelDataReader excelReader = null;
                // The extension is compared in lower case, so .XLSX is accepted too.
                switch (Path.GetExtension(this.InputFile).ToLowerInvariant())
                {
                    case ".xls":
                        excelReader = Excel.ExcelReaderFactory.CreateBinaryReader(stream); break;
                    case ".xlsx":
                        excelReader = Excel.ExcelReaderFactory.CreateOpenXmlReader(stream); break;
                    default:
                        throw new NotSupportedException("Unsupported Excel file type " + this.InputFile);
                }
                
                    // DataSet - The result of each spreadsheet will be created in the result.Tables
                    excelReader.IsFirstRowAsColumnNames = this.firstRowHeader;
                    // All sheet data is now in memory, so the reader is closed before the copy
                    // begins.
                    var dataSet = excelReader.AsDataSet();
                    excelReader.Close();

                if (dataSet.Tables.Count > this.SheetPosition)
                {
                    using (SqlBulkCopy bulkCopy =
                    new SqlBulkCopy(SQLConnector))
                    {
                        bulkCopy.DestinationTableName = this.DestinationTable;
                        bulkCopy.BatchSize = 50000;
                        bulkCopy.SqlRowsCopied += new
                            SqlRowsCopiedEventHandler(this.OnSqlRowsCopied);
                        bulkCopy.NotifyAfter = bulkCopy.BatchSize;

                        // Renaming runs before the column filter, so ColumnsMapping keys refer to
                        // the sheet's original column positions, while ColumnsToLoad is matched
                        // against the renamed table.
                        DataTable preparedDataTable = null; 
                        if (this.HeaderRowNumber > 1)
                        {
                            preparedDataTable = AdjustHeaderRow(rowsToAdjust, dataSet.Tables[this.SheetPosition]);
                        }
                        else
                        {
                            preparedDataTable = dataSet.Tables[this.SheetPosition];
                        }
                        if (this.columnsMapping != null)
                        {
                            RenameTableColumns(preparedDataTable);
                        }
                        if(this.columnsToLoad != null && this.columnsToLoad.Count > 0)
                        {
                            AdjustTableColumns(preparedDataTable);
                        }

                        // Every remaining column is mapped to the destination column of the same
                        // name.
                        foreach (DataColumn col in preparedDataTable.Columns)
                        {
                            bulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                        }

                        DateTime startTime = DateTime.Now;

                        Console.WriteLine("Starting import...");
                        // Timeout is in seconds.
                        bulkCopy.BulkCopyTimeout = 7200; // 2 hours
                        bulkCopy.WriteToServer(preparedDataTable);
                        DateTime endTime = DateTime.Now;
                        TimeSpan executionTime = endTime.Subtract(startTime);
                        totalRows = bulkCopy.RowsCopiedCount();

                        Console.WriteLine("Import finished in " + executionTime.Minutes + "min : " + executionTime.Seconds + "s : " + executionTime.Milliseconds + "ms");
                        Console.WriteLine("Rows inserted: " + totalRows);
                        bulkCopy.Close();
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException("SheetPosition", "ERROR: Specified sheet position " + this.SheetPosition + " is not in the input file, which has " + dataSet.Tables.Count + " sheet(s)!");
                }
            }
            // Runs only after a successful copy, since any exception above skips it, and after the
            // input stream is closed, which File.Move needs. The file is renamed to
            // name_yyyyMMdd-HHmmss.ext inside the formatted ArchiveDir, replacing any file already
            // at that path.
            if (!string.IsNullOrEmpty(this.ArchiveDir))
            {
                var archivePath = string.Format(this.ArchiveDir, DateTime.Now);
                if (!archivePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    archivePath += Path.DirectorySeparatorChar;
                }
                if (!Directory.Exists(archivePath))
                {
                    Directory.CreateDirectory(archivePath);
                }
                var newPath = archivePath + Path.GetFileNameWithoutExtension(this.InputFile) + "_" +
                    DateTime.Now.ToString("yyyyMMdd-HHmmss") + Path.GetExtension(this.InputFile);

                if (File.Exists(newPath))
                {
                    File.Delete(newPath);
                }
                File.Move(this.InputFile, newPath);

            }
            return totalRows;
        }

        /// <summary>
        /// Streams the CSV through CsvReader straight into SqlBulkCopy without loading it into
        /// memory, then archives the input file as the Excel load does and returns the copied-row
        /// count.
        /// </summary>
        private int PerformCSVLoad()
        {
            if (!File.Exists(this.InputFile))
            {
                throw new FileNotFoundException("Unable to find input file " + this.InputFile);
            }

            int totalRows = 0;
            using (var fileReader = File.Open(this.InputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var streamReader = new StreamReader(fileReader))
                {
                    using (CsvReader csv
                        = new CsvReader(streamReader,
                            hasHeaders: this.csvHasHeader,
                            delimiter: this.csvDelimiter,
                            quote: this.csvQuote,
                            escape: this.csvEscape,
                            comment: this.csvComment,
                            trimSpaces: false
                            ))
                    {

                        using (SqlBulkCopy bulkCopy =
                        new SqlBulkCopy(SQLConnector))
                        {
                            bulkCopy.DestinationTableName = this.DestinationTable;
                            bulkCopy.BatchSize = 50000;
                            bulkCopy.SqlRowsCopied += new
                                SqlRowsCopiedEventHandler(this.OnSqlRowsCopied);
                            bulkCopy.NotifyAfter = bulkCopy.BatchSize;

                            // Set before the first read, so it governs every record the bulk copy
                            // pulls.
                            csv.MissingFieldAction = MissingFieldAction.ReplaceByNull;
                            // Destination columns are matched by these field header names.
                            string[] headers = csv.GetFieldHeaders();
                            foreach (var col in headers)
                            {
                                bulkCopy.ColumnMappings.Add(col, col);
                            }

                            DateTime startTime = DateTime.Now;

                            Console.WriteLine("Starting import...");
                            bulkCopy.BulkCopyTimeout = 7200; // 2 hours
                            bulkCopy.WriteToServer(csv);
                            DateTime endTime = DateTime.Now;
                            TimeSpan executionTime = endTime.Subtract(startTime);
                            totalRows = bulkCopy.RowsCopiedCount();

                            Console.WriteLine("Import finished in " + executionTime.Minutes + "min : " + executionTime.Seconds + "s : " + executionTime.Milliseconds + "ms");
                            Console.WriteLine("Rows inserted: " + totalRows);
                            bulkCopy.Close();
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(this.ArchiveDir))
            {
                var archivePath = string.Format(this.ArchiveDir, DateTime.Now);
                if (!archivePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    archivePath += Path.DirectorySeparatorChar;
                }
                if (!Directory.Exists(archivePath))
                {
                    Directory.CreateDirectory(archivePath);
                }
                var newPath = archivePath + Path.GetFileNameWithoutExtension(this.InputFile) + "_" +
                    DateTime.Now.ToString("yyyyMMdd-HHmmss") + Path.GetExtension(this.InputFile);

                if (File.Exists(newPath))
                {
                    File.Delete(newPath);
                }
                File.Move(this.InputFile, newPath);

            }

            return totalRows;
        }

        /// <summary>
        /// Runs Query on the Oracle connection and streams its reader into the SQL Server
        /// destination in batches of 10,000. No file is involved, so nothing is archived; the
        /// return sits inside the using blocks, so connection and reader are disposed as it leaves.
        /// </summary>
        private int PerformOracleLoad()
        {
            int totalRows = 0;
            using (OracleConnection conn = new OracleConnection(this.ConnectionString))
            {
                conn.Open();
                using (OracleCommand cmd = new OracleCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = this.Query;
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandTimeout = 7200; // 2 hours
                    using (OracleDataReader reader = cmd.ExecuteReader())
                    {

                        using (SqlBulkCopy bulkCopy =
                     new SqlBulkCopy(SQLConnector))
                        {
                            bulkCopy.DestinationTableName = this.DestinationTable;
                            bulkCopy.BatchSize = 10000;
                            bulkCopy.SqlRowsCopied += new
                                SqlRowsCopiedEventHandler(this.OnSqlRowsCopied);
                            bulkCopy.NotifyAfter = bulkCopy.BatchSize;

                            // Oracle column names must match destination columns, as each is
                            // mapped to the same name.
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                Console.WriteLine(reader.GetName(i));
                                bulkCopy.ColumnMappings.Add(reader.GetName(i), reader.GetName(i));
                            }
                            DateTime startTime = DateTime.Now;

                            Console.WriteLine("Starting import...");
                            bulkCopy.BulkCopyTimeout = 7200; // 2 hours
                            bulkCopy.WriteToServer(reader);
                            DateTime endTime = DateTime.Now;
                            TimeSpan executionTime = endTime.Subtract(startTime);
                            totalRows = bulkCopy.RowsCopiedCount();

                            Console.WriteLine("Import finished in " + executionTime.Minutes + "min : " + executionTime.Seconds + "s : " + executionTime.Milliseconds + "ms");
                            Console.WriteLine("Rows inserted: " + totalRows);
                            bulkCopy.Close();
                        }
                    }
                    return totalRows;
                }
            }
        }

        /// <summary>
        /// Always throws; Perform's truncate condition leaves out this type, so the table is not
        /// emptied first.
        /// </summary>
        private int PerformSQLLoad()
        {
            throw new NotSupportedException("SQL load is not supported.");
        }

        /// <summary>
        /// Validates the destination and connector before monitoring is opened, so those failures
        /// leave monitoring untouched. Any failure inside the try closes monitoring with code 3 and
        /// rethrows with the original stack.
        /// </summary>
        public override void Perform()
        {
            Console.WriteLine("Performing task " + this.Name + " of type " + this.GetType());
            int Total = 0;

            if (string.IsNullOrEmpty(this.DestinationTable))
            {
                throw new ArgumentException("No destination table provided!");
            }
            if(this.SQLConnector == null)
            {
                throw new ArgumentNullException("No SQL connector available! Did you assigned one after deserializing xml data?");
            }
            

            if (MonitoringEnabled)
            {
                MonitoringOpen(MonitoringId, 1);
            }

            try
            {
                // Empty the table only for a load that can run: Oracle, or a CSV or Excel file that is there
                if (this.truncate && (this.LoadType == LoadType.Oracle || ((this.LoadType == LoadType.CSV || this.LoadType == LoadType.EXCEL) && File.Exists(this.InputFile))))
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = SQLConnector;
                        cmd.CommandType = CommandType.Text;
                        // Runs only when the load can start: for a CSV or Excel load whose file is
                        // missing, the table is kept and the loader then throws
                        // FileNotFoundException. The truncate is a separate statement, so a load
                        // that fails after it leaves the table empty.
                        cmd.CommandText = "TRUNCATE TABLE " + this.DestinationTable;
                        cmd.ExecuteNonQuery();
                    }
                }

                switch (this.LoadType)
                {
                    case LoadType.CSV: { Total = PerformCSVLoad(); break; }
                    case LoadType.EXCEL: { Total = PerformExcelLoad(); break; }
                    case LoadType.Oracle: { Total = PerformOracleLoad(); break; }
                    case LoadType.SQL: { Total = PerformSQLLoad(); break; }
                    default: { throw new ArgumentException("Unknown Load Type"); }
                }
            }
            catch (Exception)
            {
                if (MonitoringEnabled)
                {
                    MonitoringClose(3);
                }
                throw;
            }

            if (MonitoringEnabled)
            {
                // Reached only on success; the total is recorded before closing with code 2.
                MonitoringUpdate(Total, 0, 0, 0, Total, 0, Total);
                MonitoringClose(2);
            }
        }

    }
}
