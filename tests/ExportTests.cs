/*
 * Integration tests for TaskItemExport run through the StandIns fixture. Each test creates a case
 * directory, seeds tables, runs a task file and checks the written CSV or xlsx files, the
 * destination table of an OracleUnmng export, the mail sent, the archive folder and the monitoring
 * record. The classes share one xUnit collection, so they do not run in parallel with each other.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Xunit;

namespace AR_TaskHandler.Tests
{
    [Collection("stand-ins")]
    public class ExportTests
    {
        private readonly StandIns s;
        public ExportTests(StandIns standIns) { s = standIns; }

        [Fact]
        public void Csv_export_of_a_query_with_a_parameter()
        {
            string dir = s.NewCase();
            s.Exec("CREATE TABLE csv_export (Name nvarchar(50), Qty int, Note nvarchar(50))");
            s.Exec("INSERT INTO csv_export VALUES ('Acme, Inc.', 5, NULL), ('Beta', 7, 'say \"hi\"\rthen'), ('Gamma', 1, 'x')");
            // @min binds as an int, so Qty >= 5 keeps Beta (7) and then Acme (5) and drops Gamma.
            // The {0:yyyyMMdd} in OutputFile takes the current date, as the expected file name
            // shows.
            var run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemExport"">
    <Name>CsvExportTest</Name>
    <ExportType>CSV</ExportType>
    <Query>SELECT Name, Qty, Note FROM csv_export WHERE Qty &gt;= @min ORDER BY Qty DESC</Query>
    <Parameter><Key>@min</Key><Value xsi:type=""xsd:int"">5</Value></Parameter>
    <OutputFile>out/export_{0:yyyyMMdd}.csv</OutputFile>
    <EmailEnabled>false</EmailEnabled>
  </TaskItem>");

            Assert.Equal(0, run.Code);
            var lines = File.ReadAllLines(Path.Combine(dir, "out", "export_" + DateTime.Now.ToString("yyyyMMdd") + ".csv"));
            // Lines are compared after a leading byte order mark is stripped. A comma forces
            // quotes, embedded double quotes are doubled, the carriage return in Beta's note
            // becomes a space and Acme's NULL note becomes an empty last field.
            Assert.Equal(new[] { "Name,Qty,Note", "Beta,7,\"say \"\"hi\"\" then\"", "\"Acme, Inc.\",5," }, lines.Select(l => l.TrimStart('\uFEFF')));
            // The fifth monitoring value is the closing status: 2 after this success, 3 in the
            // failing test below.
            Assert.Equal(new object[] { 1, 2, 0, 2, 2 }, s.Monitoring("CsvExportTest"));
        }

        [Fact]
        public void Excel_export_new_and_from_template()
        {
            string dir = s.NewCase();
            s.Exec("CREATE TABLE xlsx_export (Name nvarchar(50), Amount decimal(18,2))");
            s.Exec("INSERT INTO xlsx_export VALUES ('Acme', 10.5), ('Beta', NULL)");
            // The template has a Cover sheet and a Data sheet that holds only a header row.
            Xlsx.Write(Path.Combine(dir, "template.xlsx"), ("Cover", new[] { new object[] { "cover" } }), ("Data", new[] { new object[] { "Customer", "Total" } }));
            var run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemExport"">
    <Name>XlsxNew</Name>
    <ExportType>Excel</ExportType>
    <Query>SELECT Name, Amount FROM xlsx_export ORDER BY Name</Query>
    <OutputFile>out/new.xlsx</OutputFile>
    <SheetName>Export</SheetName>
    <EmailEnabled>false</EmailEnabled>
  </TaskItem>
  <TaskItem xsi:type=""TaskItemExport"">
    <Name>XlsxTemplate</Name>
    <ExportType>Excel</ExportType>
    <Query>SELECT Name, Amount FROM xlsx_export ORDER BY Name</Query>
    <OutputFile>out/filled.xlsx</OutputFile>
    <TemplateFile>template.xlsx</TemplateFile>
    <SheetName>Data</SheetName>
    <EmailEnabled>false</EmailEnabled>
  </TaskItem>");

            Assert.Equal(0, run.Code);
            var created = Xlsx.Read(Path.Combine(dir, "out", "new.xlsx"), "Export");
            // A new workbook takes its header from the query's column names, and the NULL amount
            // reads back empty.
            Assert.Equal(new[] { new[] { "Name", "Amount" }, new[] { "Acme", "10.5" }, new[] { "Beta", "" } }, created);
            var filled = Xlsx.Read(Path.Combine(dir, "out", "filled.xlsx"), "Data");
            // Filling the template keeps its own header, Customer and Total, writes the rows
            // beneath it and leaves the Cover sheet unchanged.
            Assert.Equal(new[] { new[] { "Customer", "Total" }, new[] { "Acme", "10.5" }, new[] { "Beta", "" } }, filled);
            Assert.Equal(new[] { new[] { "cover" } }, Xlsx.Read(Path.Combine(dir, "out", "filled.xlsx"), "Cover"));
        }

        [Fact]
        public void OracleUnmng_export_replaces_the_tables_rows()
        {
            string dir = s.NewCase();
            s.Exec("CREATE TABLE ora_export (Id int, Name nvarchar(50))");
            s.Exec("INSERT INTO ora_export VALUES (1, 'One'), (2, 'Two')");
            string oracleFile = Path.Combine(dir, "oracle.db");
            using (var conn = new SqliteConnection("Data Source=" + oracleFile))
            {
                conn.Open();
                // AR_COPY starts with the row (9, 'old'), which must be gone after the export.
                new SqliteCommand("CREATE TABLE AR_COPY (ID integer, NAME text); INSERT INTO AR_COPY VALUES (9, 'old');", conn).ExecuteNonQuery();
                var run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemExport"">
    <Name>OracleExportTest</Name>
    <ExportType>OracleUnmng</ExportType>
    <Query>SELECT Id AS ID, Name AS NAME FROM ora_export</Query>
    <ConnectionString>Data Source=" + oracleFile + @";User Id=ar;Password=secret</ConnectionString>
    <DestinationTable>AR_COPY</DestinationTable>
    <EmailEnabled>false</EmailEnabled>
  </TaskItem>");

                Assert.Equal(0, run.Code);
                var reader = new SqliteCommand("SELECT ID || ':' || NAME FROM AR_COPY ORDER BY ID", conn).ExecuteReader();
                // Range(0, 3) reads at most three rows, which is enough to catch one extra row if
                // the old one survived.
                var rows = Enumerable.Range(0, 3).Where(i => reader.Read()).Select(i => reader.GetString(0)).ToArray();
                // Only the two query rows remain, so the export replaced the table's rows rather
                // than adding to them.
                Assert.Equal(new[] { "1:One", "2:Two" }, rows);
            }
            Assert.Equal(new object[] { 1, 2, 0, 2, 2 }, s.Monitoring("OracleExportTest"));
        }

        [Fact]
        public void Export_mails_the_attachment_then_archives_it()
        {
            string dir = s.NewCase();
            s.Mails();
            // The attachment entry names the same dated file as OutputFile, and ArchiveDir is
            // date-formatted per month.
            var run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemExport"">
    <Name>MailExportTest</Name>
    <ExportType>CSV</ExportType>
    <Query>SELECT 'mailed' AS What</Query>
    <OutputFile>out/mail_{0:yyyyMMdd}.csv</OutputFile>
    {SMTP}
    <EmailTo>boss@mail.example; team@mail.example</EmailTo>
    <EmailCC>cc@mail.example</EmailCC>
    <EmailBCC>bcc@mail.example</EmailBCC>
    <EmailSubject>Export {0:yyyy-MM-dd}</EmailSubject>
    <EmailBody>See attached.</EmailBody>
    <EmailAttachmentsStr>out/mail_{0:yyyyMMdd}.csv</EmailAttachmentsStr>
    <ArchiveDir>archive/{0:yyyyMM}</ArchiveDir>
  </TaskItem>");

            Assert.Equal(0, run.Code);
            string mail = Assert.Single(s.Mails(1));
            Assert.Contains("Subject: Export " + DateTime.Now.ToString("yyyy-MM-dd"), mail);
            // The semicolon-separated EmailTo list appears comma-separated in the To header.
            Assert.Contains("To: boss@mail.example, team@mail.example", mail);
            Assert.Contains("Cc: cc@mail.example", mail);
            Assert.Contains("See attached.", mail);
            string file = "mail_" + DateTime.Now.ToString("yyyyMMdd") + ".csv";
            Assert.Contains("filename=" + file, mail);
            Assert.Contains("What\nmailed", mail.Replace("\r", ""));
            // After sending, the file has moved from out to archive/yyyyMM for the current month.
            Assert.False(File.Exists(Path.Combine(dir, "out", file)));
            Assert.True(File.Exists(Path.Combine(dir, "archive", DateTime.Now.ToString("yyyyMM"), file)));
        }

        [Fact]
        public void Failing_export_query_closes_monitoring_with_status_3()
        {
            string dir = s.NewCase();
            var run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemExport"">
    <Name>FailingExportTest</Name>
    <ExportType>CSV</ExportType>
    <Query>SELECT * FROM no_such_export_table</Query>
    <OutputFile>out/never.csv</OutputFile>
    <EmailEnabled>false</EmailEnabled>
  </TaskItem>");

            // A failed task makes the run exit with 20, and monitoring is still closed, with
            // status 3.
            Assert.Equal(20, run.Code);
            Assert.Contains("ERROR generating report 'FailingExportTest'", run.Output);
            Assert.Equal(new object[] { 1, 0, 0, 0, 3 }, s.Monitoring("FailingExportTest"));
        }
    }
}
