/*
 * Integration tests for the report tasks TaskItemARReport, TaskItemARMassChange and
 * TaskItemSummaryReport. Each seeds tables, runs a task file through the fixture and checks the
 * generated CSV or xlsx files, the mails sent, the zip or archive contents and the monitoring
 * record. Two tests format one task text twice, once with data and once without, to cover the
 * empty-body mail.
 */
using System;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace AR_TaskHandler.Tests
{
    [Collection("stand-ins")]
    public class ReportTests
    {
        private readonly StandIns s;
        public ReportTests(StandIns standIns) { s = standIns; }

        [Fact]
        public void AR_report_per_deal_mails_recipients_analyst_or_admin_and_goes_on_after_a_failed_deal()
        {
            string dir = s.NewCase();
            // Five deals are flagged 1, matching the five in the monitoring record; Hidden has
            // flag 0.
            s.Exec("INSERT INTO Pyramid VALUES ('Acme Corp', 100, 1), ('Acme Corp', 50, 1), ('Beta Ltd', 10, 1), ('Gamma', 5, 1), ('Broken', 2, 1), ('Delta', 1, 1), ('Hidden', 1.5, 0)");
            // Acme has a code, a manager address and a greeting. Beta Ltd has no code or address
            // but has an analyst. Broken has an invalid address, Delta has an address, and Gamma
            // has no recipients row.
            s.Exec("INSERT INTO ReportRecipients VALUES ('Acme Corp', 'ACME', 'mgr@acme.example', 'Dear Acme', 'an@mail.example', 'Doe, Jane'), " +
                "('Beta Ltd', '', '', '', 'beta.analyst@mail.example', 'Roe, Rick'), ('Broken', 'BRK', 'not an address', '', '', ''), ('Delta', 'DLT', 'mgr@delta.example', '', '', '')");
            Directory.CreateDirectory(Path.Combine(dir, "reports"));
            // An old Delta report that must be deleted, because Delta's only row has cost 1 and
            // the query wants cost > 1.
            File.WriteAllText(Path.Combine(dir, "reports", "AR_DLT.csv"), "an old report");
            s.Mails();
            var run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemARReport"">
    <Name>ARReportTest</Name>
    <DealsList>ARReport</DealsList>
    <ExportType>CSV</ExportType>
    <Query>SELECT [Responsible Entity Name] AS Deal, cost FROM Pyramid WHERE [Responsible Entity Name] = '{0}' AND cost &gt; 1 ORDER BY cost</Query>
    <OutputFile>reports/AR_{0}.csv</OutputFile>
    {SMTP}
    <EmailTo>copy@mail.example</EmailTo>
    <EmailBCC>hidden@mail.example</EmailBCC>
    <EmailSubject>AR report {0}</EmailSubject>
    <EmailBody>{4}: {0} has {2} items worth {3}</EmailBody>
    <EmailBodyAnalyst>Hi {4}: {0} has {2} items worth {3}</EmailBodyAnalyst>
  </TaskItem>");

            Assert.True(run.Code == 0, run.Output);
            // ORDER BY cost puts 50 before 100, each written with one decimal place, and the file
            // takes the deal's code ACME.
            Assert.Equal(new[] { "Deal,cost", "Acme Corp,50.0", "Acme Corp,100.0" }, File.ReadAllLines(Path.Combine(dir, "reports", "AR_ACME.csv")).Select(l => l.TrimStart('\uFEFF')));
            // Beta Ltd has no code, so its file is named after the deal, with the space replaced
            // by an underscore.
            Assert.True(File.Exists(Path.Combine(dir, "reports", "AR_Beta_Ltd.csv")));
            var mails = s.Mails(3);
            Assert.Equal(3, mails.Count);
            Assert.Contains("To: mgr@acme.example", mails[0]);
            Assert.Contains("Cc: copy@mail.example", mails[0]);
            Assert.Contains("Subject: AR report Acme Corp", mails[0]);
            // Acme has two rows worth 50 + 100 = 150.0, and its greeting column 'Dear Acme' fills
            // {4}. EmailTo went to Cc because the deal has its own recipient.
            Assert.Contains("Dear Acme: Acme Corp has 2 items worth 150.0", mails[0]);
            Assert.Contains("filename=AR_ACME.csv", mails[0]);
            // With no deal address, the mail goes to the analyst, uses EmailBodyAnalyst and greets
            // by the part of 'Roe, Rick' after the comma.
            Assert.Contains("To: beta.analyst@mail.example", mails[1]);
            Assert.Contains("Hi Rick: Beta Ltd has 1 items worth 10.0", mails[1]);
            // Gamma has data but no recipients row, so the report admin is warned instead.
            Assert.Contains("To: report.admin@mail.example", mails[2]);
            Assert.Contains("Subject: !!! Missing deal in Recipients table: Gamma", mails[2]);
            // Broken's invalid address fails only that deal; the run goes on and exits 0.
            Assert.Contains("ERROR generating report for deal 'Broken'", run.Output);
            // Delta has no rows, so no report is written, the old file is removed and no mail goes
            // to Delta.
            Assert.False(File.Exists(Path.Combine(dir, "reports", "AR_DLT.csv")));
            Assert.DoesNotContain(mails, m => m.Contains("mgr@delta.example"));
            // The values fit five deals with one failure, which closes the record with status 3
            // even though the run exits 0.
            Assert.Equal(new object[] { 5, 4, 1, 0, 3 }, s.Monitoring("ARReportTest"));
        }

        [Fact]
        public void Pyramid_per_customer_reports_from_template_are_zipped()
        {
            string dir = s.NewCase();
            s.Exec("CREATE TABLE pyramid_regions (customer nvarchar(50), region nvarchar(10), amount float)");
            s.Exec("INSERT INTO pyramid_regions VALUES ('Acme Corp', 'EMEA', 1.5), ('Acme Corp', 'APAC', 2.5), ('Beta', 'EMEA', 3.25)");
            Directory.CreateDirectory(Path.Combine(dir, "zips"));
            Xlsx.Write(Path.Combine(dir, "template.xlsx"), ("Pyramid", new[] { new object[] { "Customer", "Region", "Amount" } }));
            // QueryDeals yields (Acme Corp, EMEA), (Acme Corp, APAC) and (Beta, EMEA), whose
            // customer and region fill {0} and {1} of Query. OutputFile uses only the customer, so
            // both Acme pairs write to Pyramid_Acme_Corp.xlsx.
            var run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemARReport"">
    <Name>PyramidTest</Name>
    <DealsList>PyramidPerCostumer</DealsList>
    <QueryDeals>SELECT DISTINCT 0, customer, region FROM pyramid_regions</QueryDeals>
    <Query>SELECT customer, region, amount FROM pyramid_regions WHERE customer = '{0}' AND region = '{1}'</Query>
    <OutputFile>pyramid/Pyramid_{0}.xlsx</OutputFile>
    <TemplateFile>template.xlsx</TemplateFile>
    <Sheet>Pyramid</Sheet>
    <ZipFiles>true</ZipFiles>
    <ZipFileName>zips/pyramid.zip</ZipFileName>
    <EmailEnabled>false</EmailEnabled>
  </TaskItem>");

            Assert.True(run.Code == 0, run.Output);
            // The per-customer files go into the zip, which leaves the pyramid folder empty.
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "pyramid")));
            string unzipped = Path.Combine(dir, "unzipped");
            new FastZip().ExtractZip(Path.Combine(dir, "zips", "pyramid.zip"), unzipped, null);
            // There are two files for three pairs, and the space in Acme Corp becomes an
            // underscore.
            Assert.Equal(new[] { "Pyramid_Acme_Corp.xlsx", "Pyramid_Beta.xlsx" }, Directory.GetFiles(unzipped).Select(Path.GetFileName).OrderBy(f => f));
            // The template header stays, and Beta's single row follows it.
            Assert.Equal(new[] { new[] { "Customer", "Region", "Amount" }, new[] { "Beta", "EMEA", "3.25" } }, Xlsx.Read(Path.Combine(unzipped, "Pyramid_Beta.xlsx"), "Pyramid"));
            Assert.Equal(new object[] { 3, 3, 0, 0, 2 }, s.Monitoring("PyramidTest"));
        }

        [Fact]
        public void Mass_change_per_region_builds_renames_mails_and_archives_or_mails_the_empty_body()
        {
            string dir = s.NewCase();
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            s.Exec("CREATE TABLE mass_change (region nvarchar(10), deal nvarchar(20), serial nvarchar(10), asset_group nvarchar(10), amount float)");
            s.Exec("INSERT INTO mass_change VALUES ('EMEA', 'Acme', 'S1', 'AG1', 10.5), ('EMEA', 'Acme', 'S2', NULL, 4.25), ('EMEA', 'Beta', 'S3', NULL, 1.25), ('APAC', 'Gamma', 'S4', 'AG4', 1)");
            s.Exec("CREATE TABLE mass_change_to (email nvarchar(50))");
            s.Exec("INSERT INTO mass_change_to VALUES ('mc@mail.example'), ('nobody'), (NULL)");
            // string.Format fills {0} with the region, and the doubled braces leave single-brace
            // placeholders for the task. In file names {2} is the region and {1} the row count; in
            // the subject, the empty body and the archive path, {1} is the region.
            string task = @"
  <TaskItem xsi:type=""TaskItemARMassChange"">
    <Name>MassChange{0}</Name>
    <MonitoringEnabled>true</MonitoringEnabled>
    <Region>{0}</Region>
    <QueryAssetGroup>SELECT serial, asset_group FROM mass_change WHERE region = '{{0}}' AND asset_group IS NOT NULL</QueryAssetGroup>
    <QuerySerialNumber>SELECT serial, deal FROM mass_change WHERE region = '{{0}}'</QuerySerialNumber>
    <QueryParent>SELECT serial FROM mass_change WHERE region = '{{0}}'</QueryParent>
    <QueryDeals>SELECT deal, count(1) AS cnt, sum(amount) AS total FROM mass_change WHERE region = '{{0}}' GROUP BY deal ORDER BY deal</QueryDeals>
    <OutputFileAssetGroup>out/AssetGroup_{{2}}_{{1}}.xlsx</OutputFileAssetGroup>
    <OutputFileSerialNumber>out/Serial_{{2}}_{{1}}.xlsx</OutputFileSerialNumber>
    <OutputFileParent>out/Parent_{{2}}_{{1}}.xlsx</OutputFileParent>
    {{SMTP}}
    <EmailTo>QUERY:SELECT email FROM mass_change_to</EmailTo>
    <EmailSubject>Mass change {{1}}</EmailSubject>
    <EmailBody>Region {{4}}: {{2}} files. &lt;table&gt;{{1}}&lt;/table&gt;</EmailBody>
    <EmailBodyEmpty>Nothing for {{1}}</EmailBodyEmpty>
    <HTMLDataRow>&lt;tr&gt;{{0}}|{{1}}|{{2}}&lt;/tr&gt;</HTMLDataRow>
    <HTMLSummaryRow>&lt;tr&gt;Total|{{1}}|{{2}}&lt;/tr&gt;</HTMLSummaryRow>
    <ArchiveDir>archive/{{1}}</ArchiveDir>
  </TaskItem>";
            s.Mails();
            // LATAM has no rows in mass_change, so its task exercises the empty body.
            var run = s.RunTasks(dir, string.Format(task, "EMEA") + string.Format(task, "LATAM"));

            Assert.True(run.Code == 0, run.Output);
            var mails = s.Mails(2);
            Assert.Contains("To: mc@mail.example", mails[0]);
            Assert.Contains("Subject: Mass change EMEA", mails[0]);
            // Acme sums 10.5 + 4.25 = 14.75 over 2 rows and Beta 1.25 over 1, so the summary row
            // totals 3 rows and 16.00. In the body, {2} is the three files and {1} the rendered
            // rows.
            Assert.Contains("Region EMEA: 3 files. <table><tr>Acme|2|14.75</tr><tr>Beta|1|1.25</tr><tr>Total|3|16.00</tr></table>", mails[0]);
            // AssetGroup has one row because only S1 has an asset group in EMEA; Serial and Parent
            // hold all three EMEA rows.
            foreach (string file in new[] { "AssetGroup_EMEA_1.xlsx", "Serial_EMEA_3.xlsx", "Parent_EMEA_3.xlsx" })
            {
                Assert.Contains("filename=" + file, mails[0]);
                Assert.True(File.Exists(Path.Combine(dir, "archive", "EMEA", file)), file);
            }
            Assert.Equal(new[] { "S1", "AG1" }, Xlsx.Read(Path.Combine(dir, "archive", "EMEA", "AssetGroup_EMEA_1.xlsx"), "Asset Group Update")[1]);
            // Every file sent has moved from out to archive/EMEA.
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "out")));
            Assert.Contains("Nothing for LATAM", mails[1]);
            // The empty run sends no attachment.
            Assert.DoesNotContain("filename=", mails[1]);
            Assert.Equal(new object[] { 1, 3, 0, 3, 2 }, s.Monitoring("MassChangeEMEA"));
        }

        [Fact]
        public void Summary_report_fills_both_sheets_and_mails_the_summary_or_the_empty_body()
        {
            string dir = s.NewCase();
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            s.Exec("CREATE TABLE summary_data (kind nvarchar(10), deal nvarchar(20), cnt_rev_gen int, sum_rev_gen float, cnt_non_rev_gen int, sum_non_rev_gen float, [Count] int, [RLS($)] float)");
            s.Exec("INSERT INTO summary_data VALUES ('mapped', 'DealA', 2, 10.5, 1, 3.25, 3, 13.75), ('mapped', 'DealB', 1, 4.5, 0, 0, 1, 4.5), ('matched', 'DealC', 1, 2.5, 0, 0, 1, 2.5)");
            s.Exec("CREATE TABLE summary_texts (name nvarchar(10), text nvarchar(200))");
            s.Exec("INSERT INTO summary_texts VALUES ('body', '<p>Period {0}</p><table>{1}</table>')");
            // The data row template is read from a file through the FILE: prefix of HTMLDataRow.
            File.WriteAllText(Path.Combine(dir, "row.html"), "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{6}</td></tr>");
            Xlsx.Write(Path.Combine(dir, "template.xlsx"),
                ("Mapped", new[] { new object[] { "Mapped summary" }, new object[] { "Kind", "Deal" } }),
                ("Matched", new[] { new object[] { "Matched summary" }, new object[] { "Kind", "Deal" } }));
            // {0} names the task and output file, and {1} is appended to both kind filters, so
            // '-none' makes both queries return nothing. {{SMTP}} and {{0}} keep single braces for
            // the task.
            string task = @"
  <TaskItem xsi:type=""TaskItemSummaryReport"">
    <Name>Summary{0}</Name>
    <QueryMappedSummary>SELECT * FROM summary_data WHERE kind = 'mapped{1}'</QueryMappedSummary>
    <QueryMatchedSummary>SELECT * FROM summary_data WHERE kind = 'matched{1}'</QueryMatchedSummary>
    <OutputFile>out/summary{0}.xlsx</OutputFile>
    <TemplateFileSummaryReport>template.xlsx</TemplateFileSummaryReport>
    <SheetMapped>Mapped</SheetMapped>
    <SheetMatched>Matched</SheetMatched>
    <Period>November 2026</Period>
    {{SMTP}}
    <EmailTo>QUERY:SELECT 'boss@mail.example'</EmailTo>
    <EmailSubject>Summary</EmailSubject>
    <EmailBody>QUERY:SELECT text FROM summary_texts WHERE name = 'body'</EmailBody>
    <EmailBodyEmpty>Nothing for {{0}}</EmailBodyEmpty>
    <HTMLDataRow>FILE:row.html</HTMLDataRow>
  </TaskItem>";
            s.Mails();
            var run = s.RunTasks(dir, string.Format(task, "Full", "") + string.Format(task, "Empty", "-none"));

            Assert.True(run.Code == 0, run.Output);
            string output = Path.Combine(dir, "out", "summaryFull.xlsx");
            var mapped = Xlsx.Read(output, "Mapped");
            Assert.Equal(new[] { "Mapped summary" }, mapped[0]);
            // The template's title and header rows stay on top, so data starts at the third row.
            Assert.Equal(new[] { "mapped", "DealA", "2", "10.5", "1", "3.25", "3", "13.75" }, mapped[2]);
            // The four rows are the title, the header, DealA and DealB.
            Assert.Equal(4, mapped.Count);
            var matched = Xlsx.Read(output, "Matched");
            // A zero float is written as 0.0.
            Assert.Equal(new[] { "matched", "DealC", "1", "2.5", "0", "0.0", "1", "2.5" }, matched[2]);
            var mails = s.Mails(2);
            Assert.Contains("To: boss@mail.example", mails[0]);
            // Mapped sums cnt_rev_gen 2 + 1 = 3, sum_rev_gen 10.5 + 4.5 = 15.0 and RLS($) 13.75 +
            // 4.5 = 18.25, so {6} is the sixth column after kind and deal. {0} in the queried body
            // is the Period.
            Assert.Contains("<p>Period November 2026</p><table><tr><td>Mapped</td><td>3</td><td>15.0</td><td>18.25</td></tr>" +
                "<tr><td>Matched</td><td>1</td><td>2.5</td><td>2.5</td></tr></table>", mails[0]);
            Assert.Contains("filename=summaryFull.xlsx", mails[0]);
            // In EmailBodyEmpty, {0} is also the Period.
            Assert.Contains("Nothing for November 2026", mails[1]);
            Assert.DoesNotContain("filename=", mails[1]);
        }
    }
}
