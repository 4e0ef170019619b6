/*
 * Integration tests for TaskItemLoadData. CSV and Excel files, and a query on an Oracle-type
 * connection string, are loaded into tables, and then the rows, the archived input and the
 * monitoring record are checked. Failing loads must exit 20, close monitoring with status 3, keep
 * the table's existing rows and leave the input file where it was.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Xunit;

namespace AR_TaskHandler.Tests
{
    [Collection("stand-ins")]
    public class LoadTests
    {
        private readonly StandIns s;
        public LoadTests(StandIns standIns) { s = standIns; }

        [Fact]
        public void Csv_load_with_task_file_options_archives_and_monitors()
        {
            string dir = s.NewCase();
            s.Exec("CREATE TABLE csv_target (Id int, Customer nvarchar(100), Amount decimal(18,2), Due datetime)");
            // Row 99 is absent afterwards, so without a Truncate setting the table is emptied
            // before loading.
            s.Exec("INSERT INTO csv_target VALUES (99, 'old row', 0, NULL)");
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            // The header order differs from the table's and '!' lines are comments. One quoted
            // field spans a newline and holds the delimiter, '' inside quotes is an escaped quote,
            // and the last record has only two fields.
            File.WriteAllText(Path.Combine(dir, "in", "deals.csv"),
                "Customer|Id|Amount|Due\n" +
                "! a comment line\n" +
                "'Smith| John\nsecond line'|1|12.50|2026-01-15\n" +
                "'It''s'|2|7|2026-02-01 10:30:00\n" +
                "  Short  |3\n");
            var run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemLoadData"">
    <Name>csv load</Name>
    <MonitoringName>CsvLoadTest</MonitoringName>
    <LoadType>CSV</LoadType>
    <DestinationTable>[dbo].[csv_target]</DestinationTable>
    <InputFile>in/deals.csv</InputFile>
    <CSVDelimiter>|</CSVDelimiter>
    <CSVQuote>'</CSVQuote>
    <CSVEscape>'</CSVEscape>
    <CSVComment>!</CSVComment>
    <CSVHasHeader>true</CSVHasHeader>
    <ArchiveDir>archive/{0:yyyy}</ArchiveDir>
  </TaskItem>");

            Assert.Equal(0, run.Code);
            var rows = s.Rows("SELECT Id, Customer, Amount, Due FROM csv_target ORDER BY Id");
            Assert.Equal(3, rows.Count);
            // Columns match by header name, so Id 1 lands in Id although it is the second field.
            Assert.Equal(new object[] { 1, "Smith| John\nsecond line", 12.5m, new DateTime(2026, 1, 15) }, rows[0]);
            Assert.Equal(new object[] { 2, "It's", 7m, new DateTime(2026, 2, 1, 10, 30, 0) }, rows[1]);
            // The short record loads Amount and Due as NULL, and its spaces are kept.
            Assert.Equal(new object[] { 3, "  Short  ", null, null }, rows[2]);
            Assert.False(File.Exists(Path.Combine(dir, "in", "deals.csv")));
            // The input is moved into archive/yyyy under a name starting deals_, so the name gets
            // a suffix.
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "archive", DateTime.Now.ToString("yyyy")), "deals_*.csv"));
            Assert.Equal(new object[] { 1, 3, 0, 3, 2 }, s.Monitoring("CsvLoadTest"));
        }

        [Fact]
        public void Missing_input_or_sheet_fails_the_task_keeps_the_table_and_closes_monitoring_with_status_3()
        {
            string dir = s.NewCase();
            s.Exec("CREATE TABLE csv_missing (Id int)");
            s.Exec("INSERT INTO csv_missing VALUES (7)");
            var run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemLoadData"">
    <Name>CsvMissingTest</Name>
    <LoadType>CSV</LoadType>
    <DestinationTable>csv_missing</DestinationTable>
    <InputFile>in/none.csv</InputFile>
  </TaskItem>");

            Assert.Equal(20, run.Code);
            Assert.Contains("Unable to find input file in/none.csv", run.Output);
            Assert.Equal(3, s.Monitoring("CsvMissingTest")[4]);
            // Row 7 survives, so the table is not emptied when the input file is missing.
            Assert.Equal(7, s.Rows("SELECT Id FROM csv_missing").Single()[0]);

            Xlsx.Write(Path.Combine(dir, "one.xlsx"), ("Only", new[] { new object[] { "Id" }, new object[] { 8 } }));
            // SheetPosition counts from zero, so position 1 asks for a second sheet that this
            // workbook lacks.
            run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemLoadData"">
    <Name>SheetMissingTest</Name>
    <LoadType>EXCEL</LoadType>
    <DestinationTable>csv_missing</DestinationTable>
    <InputFile>one.xlsx</InputFile>
    <SheetPosition>1</SheetPosition>
    <ArchiveDir>archive</ArchiveDir>
  </TaskItem>");

            Assert.Equal(20, run.Code);
            Assert.Contains("sheet position 1 is not in the input file", run.Output);
            // A failed load does not archive its input, even with ArchiveDir set.
            Assert.True(File.Exists(Path.Combine(dir, "one.xlsx")));
            Assert.Equal(3, s.Monitoring("SheetMissingTest")[4]);
        }

        [Fact]
        public void Excel_load_of_xlsx_sheet_with_header_row_columns_and_mapping_and_of_xls()
        {
            string dir = s.NewCase();
            s.Exec("CREATE TABLE xlsx_target (Code nvarchar(20), Amount float)");
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            // Sheet position 1 is the second sheet, Data, whose first two rows are titles and
            // whose third row holds the header.
            Xlsx.Write(Path.Combine(dir, "in", "book.xlsx"),
                ("Ignored", new[] { new object[] { "x" } }),
                ("Data", new[]
                {
                    new object[] { "Report title", "", "" },
                    new object[] { "generated today", "", "" },
                    new object[] { "code", "note", "amount" },
                    new object[] { "A1", "skip me", 10.5 },
                    new object[] { "B2", "skip me", 3 },
                }));
            // Here the header is the second row, under a one-cell title.
            Xlsx.Write(Path.Combine(dir, "in", "second.xlsx"), ("Data", new[] { new object[] { "Title" }, new object[] { "Code", "Amount" }, new object[] { "C3", 4 } }));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "book.xls"), Path.Combine(dir, "in", "book.xls"));
            // In the first task, HeaderRowNumber 3 skips the two title rows, ColumnsToLoad 1,3
            // keeps code and amount but drops note, and the mapping sends them to Code and Amount.
            // The other two tasks set Truncate to false, so their rows add to the first task's:
            // book.xls from its first sheet, and second.xlsx with header row 2.
            var run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemLoadData"">
    <Name>XlsxLoadTest</Name>
    <LoadType>EXCEL</LoadType>
    <DestinationTable>xlsx_target</DestinationTable>
    <InputFile>in/book.xlsx</InputFile>
    <SheetPosition>1</SheetPosition>
    <UseHeader>true</UseHeader>
    <HeaderRowNumber>3</HeaderRowNumber>
    <ColumnsMapping>1=Code,3=Amount</ColumnsMapping>
    <ColumnsToLoad>1,3</ColumnsToLoad>
    <ArchiveDir>archive</ArchiveDir>
  </TaskItem>
  <TaskItem xsi:type=""TaskItemLoadData"">
    <Name>XlsLoadTest</Name>
    <LoadType>EXCEL</LoadType>
    <DestinationTable>xlsx_target</DestinationTable>
    <Truncate>false</Truncate>
    <InputFile>in/book.xls</InputFile>
  </TaskItem>
  <TaskItem xsi:type=""TaskItemLoadData"">
    <Name>XlsxHeaderRow2Test</Name>
    <LoadType>EXCEL</LoadType>
    <DestinationTable>xlsx_target</DestinationTable>
    <Truncate>false</Truncate>
    <InputFile>in/second.xlsx</InputFile>
    <HeaderRowNumber>2</HeaderRowNumber>
  </TaskItem>");

            Assert.Equal(0, run.Code);
            var rows = s.Rows("SELECT Code, Amount FROM xlsx_target ORDER BY Code");
            // Ordered by Code: A1 and B2 come from book.xlsx, C3 from second.xlsx, and X1 and X2
            // from book.xls.
            Assert.Equal(new object[] { "A1", 10.5m }, rows[0]);
            Assert.Equal(new object[] { "B2", 3m }, rows[1]);
            Assert.Equal(new object[] { "C3", 4m }, rows[2]);
            Assert.Equal(new object[] { "X1", 1.5m }, rows[3]);
            Assert.Equal(new object[] { "X2", 2m }, rows[4]);
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "archive"), "book_*.xlsx"));
            // Index 3 of the monitoring record equals the two data rows of book.xlsx.
            Assert.Equal(2, s.Monitoring("XlsxLoadTest")[3]);
        }

        [Fact]
        public void Oracle_load_copies_the_query_rows()
        {
            string dir = s.NewCase();
            s.Exec("CREATE TABLE ora_target (Id int, Name nvarchar(50), Amount decimal(18,2))");
            string oracleFile = Path.Combine(dir, "oracle.db");
            using (var conn = new SqliteConnection("Data Source=" + oracleFile))
            using (var cmd = new SqliteCommand("CREATE TABLE src (id integer, name text, amount real, region text); " +
                "INSERT INTO src VALUES (1, 'One', 1.25, 'EU'), (2, NULL, NULL, 'EU'), (3, 'Three', 3, 'US');", conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            // The connection string names the SQLite file written above. Only the two EU rows
            // should arrive, with row 2's NULLs kept.
            var run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemLoadData"">
    <Name>OracleLoadTest</Name>
    <LoadType>Oracle</LoadType>
    <DestinationTable>ora_target</DestinationTable>
    <ConnectionString>Data Source=" + oracleFile + @";User Id=ar;Password=secret</ConnectionString>
    <Query>SELECT id AS Id, name AS Name, amount AS Amount FROM src WHERE region = 'EU'</Query>
  </TaskItem>");

            Assert.Equal(0, run.Code);
            var rows = s.Rows("SELECT Id, Name, Amount FROM ora_target ORDER BY Id");
            Assert.Equal(new object[] { 1, "One", 1.25m }, rows[0]);
            Assert.Equal(new object[] { 2, null, null }, rows[1]);
            Assert.Equal(2, rows.Count);
            Assert.Equal(new object[] { 1, 2, 0, 2, 2 }, s.Monitoring("OracleLoadTest"));
        }
    }
}
