/*
 * Exports three Mass Change workbooks for one region and mails a summary of them. Perform checks
 * the mandatory settings and runs the asset group, serial number and parent queries through
 * CreateReport into randomly named files. It then renames or deletes each file according to its
 * row count. When email is enabled it resolves recipients, loads deal aggregates with
 * GetDealsDataSet, renders them as HTML rows with FormatHTMLDealTable and sends the chosen
 * attachments through the shared EmailModule instance. Every query runs on the inherited
 * SQLConnector, and Region is substituted into the queries, file names, subject and archive path
 * before the remaining files are moved to the archive directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.IO;
using System.Net.Mail;
using System.Data;

namespace AR_TaskHandler
{
    /// <summary>
    /// Advanced Reporting task for a Mass Change export.
    /// </summary>
    [Serializable]
    public class TaskItemARMassChange : TaskItem
    {
        #region constructor

        /// <summary>
        /// Constructor of the TaskItemARMassChange class.
        /// </summary>
        public TaskItemARMassChange()
            : base()
        {
            // Monitoring stays off unless configured, and Region starts as an empty string so that
            // the string.Format calls in Perform substitute an empty value rather than failing on
            // null.
            MonitoringEnabled = false;
            Region = "";
        }

        #endregion

        #region properties

        // Common properties

        /// <summary>
        /// Region for this task.
        /// </summary>
        public string Region { get; set; }


        // Database properties

        /// <summary>
        /// Main query for the export.
        /// </summary>
        public string QueryAssetGroup { get; set; }
        /// <summary>
        /// Main query for the export.
        /// </summary>
        public string QuerySerialNumber { get; set; }
        /// <summary>
        /// Main query for the export.
        /// </summary>
        public string QueryParent { get; set; }
        /// <summary>
        /// Query for distinct Deals.
        /// </summary>
        public string QueryDeals { get; set; }

        // File Export properties

        /// <summary>
        /// Output filename for the export.
        /// </summary>
        public string OutputFileAssetGroup { get; set; }
        /// <summary>
        /// Output filename for the export.
        /// </summary>
        public string OutputFileSerialNumber { get; set; }
        /// <summary>
        /// Output filename for the export.
        /// </summary>
        public string OutputFileParent { get; set; }
        /// <summary>
        /// Excel sheet name within the workbook for the export.
        /// </summary>
        public string SheetAssetGroup { get; set; }
        /// <summary>
        /// Excel sheet name within the workbook for the export.
        /// </summary>
        public string SheetSerialNumber { get; set; }
        /// <summary>
        /// Excel sheet name within the workbook for the export.
        /// </summary>
        public string SheetParent { get; set; }

        /// <summary>
        /// Defaults to an empty string so that CreateReport builds a fresh workbook when no asset
        /// group template is configured.
        /// </summary>
        string templateFileAssetGroup = "";
        /// <summary>
        /// Template filename the export.
        /// </summary>
        public string TemplateFileAssetGroup { get { return templateFileAssetGroup; } set { templateFileAssetGroup = value; } }

        /// <summary>
        /// Same rule as the asset group template: empty means CreateReport creates a new workbook
        /// with just the sheet name.
        /// </summary>
        string templateFileSerialNumber = "";
        /// <summary>
        /// Template filename the export.
        /// </summary>
        public string TemplateFileSerialNumber { get { return templateFileSerialNumber; } set { templateFileSerialNumber = value; } }

        /// <summary>
        /// Same rule for the parent report: an empty or nonexistent template path makes
        /// CreateReport create the workbook instead of copying it.
        /// </summary>
        string templateFileParent = "";
        /// <summary>
        /// Template filename the export.
        /// </summary>
        public string TemplateFileParent { get { return templateFileParent; } set { templateFileParent = value; } }

        #endregion

        /// <summary>
        /// Reads one DealParameters per row of the deals query, falling back to a built-in
        /// aggregate over Pyramid rows marked for report, left-joined to ReportRecipients and
        /// ordered by cost descending. Columns are read by position (0 name, 1 abbreviation, 2
        /// recipients, 3 recipient title, 4 analyst email, 5 analyst name, 6 cost as decimal, 7
        /// count as int, 8 customer name), so a custom QueryDeals must return the same order and
        /// types, and non-null strings in columns 1 to 5.
        /// </summary>
        private List<DealParameters> GetDealsList()
        {
            var deals = new List<DealParameters>();

            Console.WriteLine("Getting aggregated data for deals...");

            using (var SqlCmd = new SqlCommand())
            {
                var strQuery = string.IsNullOrEmpty(QueryDeals) ?
            @"SELECT t.deal_name, isnull(d.Customer_Abbr, ''), isnull(d.Recipients, ''), isnull(d.Recipient_Friendly_Name, ''), 
isnull(Analyst_Email, ''), isnull(Analyst_Name, ''), t.cost, t.number, d.Customer_Name FROM  
(SELECT p.[Responsible Entity Name] deal_name, SUM(p.cost) cost, count(1) number FROM Pyramid p 
  WHERE p.mark_for_report = 1
  GROUP BY p.[Responsible Entity Name]) t LEFT JOIN ReportRecipients d ON t.deal_name = d.Customer_Name
  ORDER BY t.cost desc" :
    QueryDeals;
                SqlCmd.Connection = SQLConnector;
                SqlCmd.CommandType = CommandType.Text;
                SqlCmd.CommandText = strQuery;
                SqlCmd.CommandTimeout = 1800;

                using (var reader = SqlCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var newRec = new DealParameters();
                        newRec.DealName = reader.GetString(0);
                        newRec.DealAbbr = reader.GetString(1);
                        // An empty abbreviation falls back to the deal name so that the next step
                        // always has a base string to clean.
                        if (string.IsNullOrEmpty(newRec.DealAbbr))
                            newRec.DealAbbr = newRec.DealName;

                        // The listed characters are those not allowed in Windows file names, plus
                        // space; each is handed to Replace with an underscore, which makes the
                        // abbreviation usable in a file name.
                        newRec.DealAbbr = newRec.DealAbbr.Replace(new string[] { @"\", "/", ":", "*", "?", "\"", "<", ">", "|", " " }, "_");
                        // Runs after the cleanup, so a deal with an empty name always ends up as
                        // UNKNW whatever its abbreviation was.
                        if (newRec.DealName == "")
                            newRec.DealAbbr = "UNKNW";
                        newRec.Recipients = reader.GetString(2);
                        newRec.RecipientTitle = reader.GetString(3);
                        newRec.AnalystEmail = reader.GetString(4);
                        newRec.AnalystName = reader.GetString(5);
                        // With no comma, IndexOf returns -1, so Substring(0) keeps the whole name,
                        // trimmed.
                        newRec.AnalystName = newRec.AnalystName.Substring(newRec.AnalystName.IndexOf(',') + 1).Trim(); // from "Last, First" keep First
                        newRec.DealCost = reader.GetDecimal(6);
                        newRec.DealCount = reader.GetInt32(7);
                        // Column 8 is the joined Customer_Name, so with the built-in query a null
                        // here means the deal has no row in ReportRecipients.
                        newRec.isMissing = reader.IsDBNull(8);
                        deals.Add(newRec);
                    }
                }
            }

            return deals;
        }

        /// <summary>
        /// Formats QueryDeals with Region as {0}, so literal braces in that SQL must be doubled.
        /// Each result set becomes one DataTable, in order. DataTable.Load moves the reader to the
        /// next result set and closes it after the last, which ends the loop. Perform treats table
        /// 0 as the mapped deals and an optional table 1 as the unmapped deals.
        /// </summary>
        private DataSet GetDealsDataSet()
        {
            var dataSet = new DataSet();

            Console.WriteLine("Getting aggregated data for deals...");

            using (var SqlCmd = new SqlCommand())
            {
                var strQuery = string.Format(
            QueryDeals,
            Region);
                SqlCmd.Connection = SQLConnector;
                SqlCmd.CommandType = CommandType.Text;
                SqlCmd.CommandText = strQuery;
                SqlCmd.CommandTimeout = 1800;

                using (var reader = SqlCmd.ExecuteReader())
                {
                    while (!reader.IsClosed)
                    {
                        var table = new DataTable();
                        table.Load(reader);
                        dataSet.Tables.Add(table);
                    }
                }

                return dataSet;
            }
        }

        /// <summary>
        /// Runs a recipient query and joins the first column of every row into a
        /// semicolon-separated list, skipping nulls and values without an @. For example, rows
        /// holding two addresses, a null and a plain word give "first;second". With no usable rows
        /// the result is an empty string.
        /// </summary>
        private string GetEmailRecipientsQuery(string Query)
        {
            var result = "";

            using (var SqlCmd = new SqlCommand())
            {
                SqlCmd.Connection = SQLConnector;
                SqlCmd.CommandType = CommandType.Text;
                SqlCmd.CommandText = Query;
                SqlCmd.CommandTimeout = 1800;

                using (var reader = SqlCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            var email = reader.GetString(0);
                            if (email.Contains('@'))
                            {
                                result += email + ";";
                            }
                        }
                    }

                    // Each kept address is appended with a trailing semicolon, so only the final
                    // one is removed here.
                    result = result.TrimEnd(';');
                }
            }

            return result;
        }

        /// <summary>
        /// Renders a table as HTML rows: each row's ItemArray is passed as format arguments to
        /// baseTR, so {0} is the first column, {1} the second, and so on. A trailing summary row
        /// follows, rendered with sumTR.
        /// </summary>
        private string FormatHTMLDealTable(DataTable data)
        {
            StringBuilder sb = new StringBuilder();

            // NewRow only creates a detached row with the table's schema; it is never added to the
            // table, so it does not affect the sums or the row loop.
            DataRow tSum = data.NewRow();

            foreach (DataRow dr in data.Rows)
            {
                sb.Append(string.Format(baseTR, dr.ItemArray));
            }

            for (var i = 0; i < data.Columns.Count; i++)
            {
                // Only non-string columns are summed with DataTable.Compute; string cells of the
                // summary row stay DBNull and therefore format as empty text.
                if (data.Columns[i].DataType != typeof(string))
                    tSum[i] = data.Compute("SUM(" + data.Columns[i].ColumnName + ")", "");
            }

            sb.Append(string.Format(sumTR, tSum.ItemArray));

            return sb.ToString();
        }

        /// <summary>
        /// Writes one query result into an xlsx file and returns the number of rows written. The
        /// query is executed before the old output is deleted, so a failing query leaves any
        /// existing file in place. The 7200-second timeout allows two hours per export.
        /// </summary>
        private int CreateReport(string outputFile, string sheetName, string query, string templateFile = "")
        {
            int rows = 0;

            using (var SqlCmd = new SqlCommand())
            {
                SqlCmd.Connection = SQLConnector;
                SqlCmd.CommandType = CommandType.Text;
                SqlCmd.CommandText = query;
                SqlCmd.CommandTimeout = 7200;
                bool newXlsxFile = false;

                using (var SqlRdr = SqlCmd.ExecuteReader())
                {
                    // File.Copy below does not overwrite, so any earlier output at this path must
                    // be removed first.
                    if (File.Exists(outputFile))
                        File.Delete(outputFile);

                    if (String.IsNullOrEmpty(templateFile))
                    {
                        ExportToXlsx.CreateXlsxFile(outputFile, sheetName, 1u);
                        newXlsxFile = true;
                    }
                    else
                    {
                        // A configured template that does not exist on disk is treated like no
                        // template, and a new workbook with only the named sheet is created.
                        if (File.Exists(templateFile))
                            File.Copy(templateFile, outputFile);
                        else
                        {
                            ExportToXlsx.CreateXlsxFile(outputFile, sheetName, 1u);
                            newXlsxFile = true;
                        }
                    }

                    // newXlsxFile tells the writer whether the sheet was just created or comes
                    // from a copied template; in both cases the sheet name must exist in the
                    // workbook.
                    rows = ExportToXlsx.AddDataToExistingSheetSAX(outputFile, sheetName, SqlRdr, newXlsxFile, 1u);
                }
            }

            return rows;
        }

        /// <summary>
        /// Builds MailAddress and Attachment objects from the string arrays, so an invalid address
        /// or a missing attachment path throws here, before anything is sent. The SMTP settings are
        /// written into the shared EmailModule instance on every call, so they reflect this task's
        /// values at send time.
        /// </summary>
        private void SendEmail(string[] recipients, string[] attachments, string subject, string body, string[] carbonCopies, string[] BCCopies)
        {
            Console.WriteLine("Sending email...");

            var rcp = new MailAddress[recipients.Length];
            var att = new Attachment[attachments.Length];
            var cc = new MailAddress[carbonCopies.Length];
            var bcc = new MailAddress[BCCopies.Length];

            for (int i = 0; i < recipients.Length; i++)
                rcp[i] = new MailAddress(recipients[i]);

            for (int i = 0; i < attachments.Length; i++)
                att[i] = new Attachment(attachments[i]);

            for (int i = 0; i < carbonCopies.Length; i++)
                cc[i] = new MailAddress(carbonCopies[i]);

            for (int i = 0; i < BCCopies.Length; i++)
                bcc[i] = new MailAddress(BCCopies[i]);

            EmailModule.Instance.SmtpServer = SMTPserver;
            EmailModule.Instance.SmtpPort = SMTPport;
            EmailModule.Instance.SmtpEmailFrom = EmailFrom;

            EmailModule.Instance.SendSmtpMail(rcp, subject, body, att, cc, bcc);
        }

        /// <summary>
        /// Plain variant with only To recipients, no attachments and no copies; it sets the same
        /// shared SMTP settings before sending.
        /// </summary>
        private void SendEmail(string[] recipients, string subject, string body)
        {
            Console.WriteLine("Sending error email...");

            var rcp = new MailAddress[recipients.Length];

            for (int i = 0; i < recipients.Length; i++)
                rcp[i] = new MailAddress(recipients[i]);

            EmailModule.Instance.SmtpServer = SMTPserver;
            EmailModule.Instance.SmtpPort = SMTPport;
            EmailModule.Instance.SmtpEmailFrom = EmailFrom;

            EmailModule.Instance.SendSmtpMail(rcp, subject, body);
        }

        /// <summary>
        /// Runs the stored procedure sp_Mark_as_Reported with the region as its only parameter, on
        /// the same connection and with a two-hour timeout.
        /// </summary>
        private void MarkAsReported(string region)
        {
            using (var SqlCmd = new SqlCommand())
            {
                SqlCmd.Connection = SQLConnector;
                SqlCmd.CommandType = CommandType.StoredProcedure;
                SqlCmd.CommandText = "sp_Mark_as_Reported";
                SqlCmd.Parameters.Add(new SqlParameter("region", region));
                SqlCmd.CommandTimeout = 7200;
                SqlCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The main body of the specific type of task for deriving the subtasks in the Mass Change report.
        /// </summary>
        public override void Perform()
        {
            // Status handed to MonitoringClose: 2 when the task finishes normally, changed to 4 on
            // a recipient failure; other failures close monitoring with 3 instead.
            var taskStatus = 2;

            Console.WriteLine(string.Format(
            "Performing task {0} of type {1}",
            Name,
            GetType()));

            // Declared outside the try so the archive step at the end can still see the final file
            // paths.
            string fileOutputAssetGroup = "";
            string fileOutputSerialNumber = "";
            string fileOutputParent = "";

            int rowsMonitored = 0;

            if (MonitoringEnabled)
                MonitoringOpen(MonitoringId, 1);

            try
            {
                if (string.IsNullOrEmpty(QueryAssetGroup) ||
                    string.IsNullOrEmpty(QuerySerialNumber) ||
                    string.IsNullOrEmpty(QueryParent) ||
                    string.IsNullOrEmpty(QueryDeals) ||
                    string.IsNullOrEmpty(HTMLDataRow) ||
                    string.IsNullOrEmpty(HTMLSummaryRow)
                    )
                {
                    // Each missing name adds a ", Name" piece; for example, missing QueryParent
                    // and HTMLSummaryRow gives ", QueryParent, HTMLSummaryRow".
                    var missingSetting = "" +
                        (string.IsNullOrEmpty(QueryAssetGroup) ? ", QueryAssetGroup" : "") +
                        (string.IsNullOrEmpty(QuerySerialNumber) ? ", QuerySerialNumber" : "") +
                        (string.IsNullOrEmpty(QueryParent) ? ", QueryParent" : "") +
                        (string.IsNullOrEmpty(QueryDeals) ? ", QueryDeals" : "") +
                        (string.IsNullOrEmpty(HTMLDataRow) ? ", HTMLDataRow" : "") +
                        (string.IsNullOrEmpty(HTMLSummaryRow) ? ", HTMLSummaryRow" : "");
                    // Drops the leading ", " from the first piece; the if above guarantees at
                    // least one piece, so the string is never shorter than two characters.
                    missingSetting = missingSetting.Substring(2);
                    throw new Exception("ERROR: Mandatory setting(s) missing: " + missingSetting);
                }

                int rowsAssetGroup = 0;
                int rowsSerialNumber = 0;
                int rowsParent = 0;

                // Each export first goes to a random file name in the directory part of the
                // unformatted output pattern, so placeholders in that directory part are not
                // expanded for the temporary file.
                fileOutputAssetGroup = Path.Combine(Path.GetDirectoryName(OutputFileAssetGroup), Path.GetRandomFileName());
                fileOutputSerialNumber = Path.Combine(Path.GetDirectoryName(OutputFileSerialNumber), Path.GetRandomFileName());
                fileOutputParent = Path.Combine(Path.GetDirectoryName(OutputFileParent), Path.GetRandomFileName());

                // Default sheet names are written back into the properties, so they also apply to
                // later runs of the same task object.
                if (string.IsNullOrEmpty(SheetAssetGroup))
                    SheetAssetGroup = "Asset Group Update";

                if (string.IsNullOrEmpty(SheetSerialNumber))
                    SheetSerialNumber = "Serial Number Update";

                if (string.IsNullOrEmpty(SheetParent))
                    SheetParent = "Parent matched";

                // In email test mode no workbook is created and all row counts stay 0, which later
                // selects EmailBodyEmpty and no attachments.
                if (!emailTest)
                {
                    // Each query is formatted with Region as {0}.
                    rowsAssetGroup = CreateReport(fileOutputAssetGroup, SheetAssetGroup,
                        string.Format(QueryAssetGroup, Region),
                        templateFileAssetGroup);

                    rowsSerialNumber = CreateReport(fileOutputSerialNumber, SheetSerialNumber,
                        string.Format(QuerySerialNumber, Region),
                        templateFileSerialNumber);

                    rowsParent = CreateReport(fileOutputParent, SheetParent,
                        string.Format(QueryParent, Region),
                        templateFileParent);

                    Console.WriteLine("RowsAssetGroup: " + rowsAssetGroup);
                    Console.WriteLine(string.Format(OutputFileAssetGroup, DateTime.Now, rowsAssetGroup, Region));
                    Console.WriteLine("RowsSerialNUmber: " + rowsSerialNumber);
                    Console.WriteLine(string.Format(OutputFileSerialNumber, DateTime.Now, rowsSerialNumber, Region));
                    Console.WriteLine("RowsParent: " + rowsParent);
                    Console.WriteLine(string.Format(OutputFileParent, DateTime.Now, rowsParent, Region));

                    // Output patterns take {0} as the current time, {1} as the row count and {2}
                    // as Region; for example, a pattern containing {1} with 250 asset group rows
                    // yields a name containing 250.
                    string newAssetGroup =
                    string.Format(
                        OutputFileAssetGroup,
                        DateTime.Now,
                        rowsAssetGroup,
                        Region);

                    string newSerialNumber =
                    string.Format(
                        OutputFileSerialNumber,
                        DateTime.Now,
                        rowsSerialNumber,
                        Region);

                    string newParent =
                    string.Format(
                        OutputFileParent,
                        DateTime.Now,
                        rowsParent,
                        Region);

                    // When neither the asset group nor the serial number export has rows, all
                    // three files are dropped, including the parent export, regardless of how many
                    // rows it has.
                    if (rowsAssetGroup == 0 && rowsSerialNumber == 0)
                    {
                        File.Delete(fileOutputAssetGroup);
                        File.Delete(fileOutputSerialNumber);
                        File.Delete(fileOutputParent);
                    }
                    else
                    {
                        // Rename output file
                        if (rowsAssetGroup > 0)
                        {
                            // The random temporary name can never equal the final name, so an
                            // older file with the final name is deleted to let File.Move succeed.
                            if (File.Exists(newAssetGroup) && newAssetGroup != fileOutputAssetGroup)
                                File.Delete(newAssetGroup);

                            File.Move(fileOutputAssetGroup, newAssetGroup);
                            fileOutputAssetGroup = newAssetGroup;
                        }
                        else
                        {
                            File.Delete(fileOutputAssetGroup);
                        }

                        // Rename output file
                        if (rowsSerialNumber > 0)
                        {
                            // Same rename rule as the asset group file; an empty serial number
                            // export is deleted instead of renamed.
                            if (File.Exists(newSerialNumber) && newSerialNumber != fileOutputSerialNumber)
                                File.Delete(newSerialNumber);

                            File.Move(fileOutputSerialNumber, newSerialNumber);
                            fileOutputSerialNumber = newSerialNumber;
                        }
                        else
                        {
                            File.Delete(fileOutputSerialNumber);
                        }

                        // Rename output file
                        if (File.Exists(newParent) && newParent != fileOutputParent)
                            File.Delete(newParent);

                        // The parent file is kept whenever at least one of the other two exports
                        // has rows, even when the parent export itself has none.
                        File.Move(fileOutputParent, newParent);
                        fileOutputParent = newParent;
                        // Only the parent row count is reported to monitoring; it stays 0 when all
                        // files were dropped.
                        rowsMonitored = rowsParent;
                    }

                    // The same count is passed to several of the monitoring fields.
                    if (MonitoringEnabled)
                        MonitoringUpdate(rowsMonitored, 0, 0, 0, rowsMonitored, 0, rowsMonitored);
                }

                // Any failure inside this block, including recipient queries and deal aggregation,
                // is rewrapped as one of the two email exceptions handled below.
                try
                {
                    if (emailEnabled)
                    {
                        Console.WriteLine("Sending email...");

                        // Get query for To and CC recipients
                        var recipientTo = EmailTo.Contains("QUERY:") ? GetEmailRecipientsQuery(EmailTo.Replace("QUERY:", "")) : EmailTo;

                        // A setting starting with QUERY: is run as SQL through
                        // GetEmailRecipientsQuery; otherwise it is used as a literal list.
                        var recipientCc = "";
                        var recipientBCc = "";

                        if (!string.IsNullOrEmpty(EmailCC))
                            recipientCc = EmailCC.Contains("QUERY:") ? GetEmailRecipientsQuery(EmailCC.Replace("QUERY:", "")) : EmailCC;

                        if (!string.IsNullOrEmpty(EmailBCC))
                            recipientBCc = EmailBCC.Contains("QUERY:") ? GetEmailRecipientsQuery(EmailBCC.Replace("QUERY:", "")) : EmailBCC;

                        Console.WriteLine(" To: " + recipientTo);
                        Console.WriteLine(" Cc: " + recipientCc);
                        Console.WriteLine(" BCc: " + recipientBCc);

                        // Get recipients as list of strings.
                        string[] rcpt = recipientTo
                            .Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(p => p.Trim()).ToArray();

                        // Addresses may be separated by semicolons, commas or spaces; empty
                        // entries are removed, so an empty string gives an empty array.
                        string[] rcptCc = recipientCc
                            .Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(p => p.Trim()).ToArray();

                        string[] rcptBCc = recipientBCc
                            .Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(p => p.Trim()).ToArray();

                        // The subject takes {0} as the current time and {1} as Region.
                        var emailSubjectReport = string.Format(EmailSubject, DateTime.Now, Region);

                        // Queried even in test mode, so the deal tables appear in test emails as
                        // well.
                        var deals = GetDealsDataSet();

                        var trDatas = FormatHTMLDealTable(deals.Tables[0]);
                        var emailBodyReport = "";

                        // List items naming the attached files
                        var itemAssetGroup = "<p class=MsoListParagraph style='text-indent:-.25in;mso-list:l0 level1 lfo1'> <span style='mso-list:Ignore'>- <span style='font:7.0pt \"Times New Roman\"'>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp; </span></span> Pyramid Mass Change Form - Asset Group file </p>";
                        var itemSerialNumber = "<p class=MsoListParagraph style='text-indent:-.25in;mso-list:l0 level1 lfo1'> <span style='mso-list:Ignore'>- <span style='font:7.0pt \"Times New Roman\"'>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp; </span></span> Pyramid Mass Change Form - Serial Number file </p>";

                        // The count includes the parent file, which is always attached alongside
                        // the others, while fileList names only the asset group and serial number
                        // files.
                        var fileCount = "3";
                        var fileList = itemAssetGroup + " " + itemSerialNumber;
                        var attachments = new List<string>();

                        // A second result set switches EmailBody to the layout with an
                        // unmapped-deals table: {0} time, {1} deal rows, {2} unmapped rows, {3}
                        // file count, {4} file list, {5} Region.
                        if (deals.Tables.Count > 1)
                        {
                            // Unmapped Deals
                            var trUnmapped = FormatHTMLDealTable(deals.Tables[1]);

                            // Attachments follow the row counts: both non-empty gives three files,
                            // one empty gives two (that file plus the parent), and both empty
                            // gives EmailBodyEmpty with none.
                            if (rowsAssetGroup > 0 && rowsSerialNumber > 0)
                            {
                                emailBodyReport = string.Format(EmailBody, new object[] { DateTime.Now, trDatas, trUnmapped, fileCount, fileList, Region });
                                attachments.Add(fileOutputAssetGroup);
                                attachments.Add(fileOutputSerialNumber);
                                attachments.Add(fileOutputParent);
                            }
                            else if (rowsAssetGroup == 0 && rowsSerialNumber > 0)
                            {
                                fileCount = "2";
                                fileList = itemSerialNumber;
                                emailBodyReport = string.Format(EmailBody, new object[] { DateTime.Now, trDatas, trUnmapped, fileCount, fileList, Region });
                                attachments.Add(fileOutputSerialNumber);
                                attachments.Add(fileOutputParent);
                            }
                            else if (rowsSerialNumber == 0 && rowsAssetGroup > 0)
                            {
                                fileCount = "2";
                                fileList = itemAssetGroup;
                                emailBodyReport = string.Format(EmailBody, new object[] { DateTime.Now, trDatas, trUnmapped, fileCount, fileList, Region });
                                attachments.Add(fileOutputAssetGroup);
                                attachments.Add(fileOutputParent);
                            }
                            else
                                emailBodyReport = string.Format(EmailBodyEmpty, DateTime.Now, Region);
                        }
                        else
                        {
                            // Without a second result set the body placeholders shift down: {0}
                            // time, {1} deal rows, {2} file count, {3} file list, {4} Region.
                            if (rowsAssetGroup > 0 && rowsSerialNumber > 0)
                            {
                                emailBodyReport = string.Format(EmailBody, new object[] { DateTime.Now, trDatas, fileCount, fileList, Region });
                                attachments.Add(fileOutputAssetGroup);
                                attachments.Add(fileOutputSerialNumber);
                                attachments.Add(fileOutputParent);
                            }
                            else if (rowsAssetGroup == 0 && rowsSerialNumber > 0)
                            {
                                fileCount = "2";
                                fileList = itemSerialNumber;
                                emailBodyReport = string.Format(EmailBody, new object[] { DateTime.Now, trDatas, fileCount, fileList, Region });
                                attachments.Add(fileOutputSerialNumber);
                                attachments.Add(fileOutputParent);
                            }
                            else if (rowsSerialNumber == 0 && rowsAssetGroup > 0)
                            {
                                fileCount = "2";
                                fileList = itemAssetGroup + " ";
                                emailBodyReport = string.Format(EmailBody, new object[] { DateTime.Now, trDatas, fileCount, fileList, Region });
                                attachments.Add(fileOutputAssetGroup);
                                attachments.Add(fileOutputParent);
                            }
                            else
                                emailBodyReport = string.Format(EmailBodyEmpty, DateTime.Now, Region);
                        }

                        // Test mode sends the same body and recipients but never attaches files.
                        if (!emailTest)
                        {
                            SendEmail(rcpt, attachments.ToArray(), emailSubjectReport, emailBodyReport, rcptCc, rcptBCc);
                        }
                        else
                        {
                            SendEmail(rcpt, new string[] {}, emailSubjectReport, emailBodyReport, rcptCc, rcptBCc);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failed-recipient SMTP errors are separated from all other failures because
                    // only they let the task finish with a status instead of rethrowing.
                    if (e is SmtpFailedRecipientException || e is SmtpFailedRecipientsException)
                        throw new EmailRecipientFailureException("Email recipient failure! ", e);
                    else throw new EmailFailureException("Error sending email! ", e);
                }
            }
            catch (EmailRecipientFailureException e)
            {
                // A recipient failure is logged and the task goes on to close monitoring with
                // status 4 and to archive the files.
                taskStatus = 4;
                Program.WriteLog(Program.appLogFile, e.ToString(), true);
            }
            catch
            {
                // Any other failure, such as missing settings, an export error or an
                // EmailFailureException, closes monitoring with 3 and rethrows, so the archive
                // step is skipped and the output files stay where they are.
                if (MonitoringEnabled)
                    MonitoringClose(3);
                throw;
            }

            // Reached only after success or a recipient failure, with taskStatus 2 or 4.
            if (MonitoringEnabled)
                MonitoringClose(taskStatus);

            // The archive directory pattern takes {0} as the current time and {1} as Region, and
            // the directory is created when missing.
            if (!string.IsNullOrEmpty(ArchiveDir))
            {
                var arcDir = string.Format(
                ArchiveDir,
                DateTime.Now,
                Region);
                if (!Directory.Exists(arcDir))
                    Directory.CreateDirectory(arcDir);

                // A separator is added because the archive paths below are built by string
                // concatenation rather than Path.Combine.
                if (!arcDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    arcDir += Path.DirectorySeparatorChar;
                var fileInArchiveAssetGroup = arcDir + Path.GetFileName(fileOutputAssetGroup);
                var fileInArchiveSerialNumber = arcDir + Path.GetFileName(fileOutputSerialNumber);
                var fileInArchiveParent = arcDir + Path.GetFileName(fileOutputParent);

                // Existing archive files with the same names are deleted so that File.Move does
                // not fail on them.
                if (File.Exists(fileInArchiveAssetGroup))
                    File.Delete(fileInArchiveAssetGroup);
                if (File.Exists(fileInArchiveSerialNumber))
                    File.Delete(fileInArchiveSerialNumber);
                if (File.Exists(fileInArchiveParent))
                    File.Delete(fileInArchiveParent);

                // Files that were deleted, or never created in test mode, fail the File.Exists
                // check and are simply skipped.
                if (File.Exists(fileOutputAssetGroup))
                    File.Move(fileOutputAssetGroup, fileInArchiveAssetGroup);

                if (File.Exists(fileOutputSerialNumber))
                    File.Move(fileOutputSerialNumber, fileInArchiveSerialNumber);

                if (File.Exists(fileOutputParent))
                    File.Move(fileOutputParent, fileInArchiveParent);
            }
        }
    }
}
