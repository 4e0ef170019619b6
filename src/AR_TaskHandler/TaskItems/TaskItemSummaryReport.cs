/*
 * Builds an Excel summary report from one or two SQL queries and emails it with an HTML summary of
 * the totals. Perform drives everything: it checks the required settings, deletes any earlier
 * output file, and writes the mapped sheet and then the optional matched sheet into one workbook
 * through CreateReport. If email is enabled, it runs GetSummaryData once per query, renders the
 * combined rows as HTML, resolves the recipient lists, and hands them to SendEmail. All SQL goes
 * through the task's shared SQLConnector, and monitoring is opened before the work and closed with
 * a success or failure code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AR_TaskHandler
{
    [Serializable]
    public class TaskItemSummaryReport : TaskItem
    {
        #region ClassProperties

        public String QueryMappedSummary { get; set; }
        public String QueryMatchedSummary { get; set; }
        public String OutputFile { get; set; }
        public String SheetMapped { get; set; }
        public String SheetMatched { get; set; }
        public String TemplateFileSummaryReport { get; set; }    
        public String Period { get; set; }

        #endregion


        #region Private methods

        /// <summary>
        /// Turns the address and file strings into MailAddress and Attachment objects; an address
        /// string that MailAddress cannot parse throws. Every array must be non-null, though empty
        /// arrays are fine. The EmailModule singleton's SMTP settings are set right before each
        /// send because that instance is shared state.
        /// </summary>
        private void SendEmail(string[] recipients, string[] attachments, string subject, string body, string[] carbonCopies, string[] BCCopies)
        {
            Console.WriteLine("Sending email...");

            var rec = new System.Net.Mail.MailAddress[recipients.Length];
            var att = new System.Net.Mail.Attachment[attachments.Length];
            var cc = new System.Net.Mail.MailAddress[carbonCopies.Length];
            var bcc = new System.Net.Mail.MailAddress[BCCopies.Length];

            for (int i = 0; i < recipients.Length; i++)
                rec[i] = new System.Net.Mail.MailAddress(recipients[i]);

            for (int i = 0; i < attachments.Length; i++)
                att[i] = new System.Net.Mail.Attachment(attachments[i]);

            for (int i = 0; i < carbonCopies.Length; i++)
                cc[i] = new System.Net.Mail.MailAddress(carbonCopies[i]);

            for (int i = 0; i < BCCopies.Length; i++)
                bcc[i] = new System.Net.Mail.MailAddress(BCCopies[i]);

            EmailModule.Instance.SmtpServer = SMTPserver;
            EmailModule.Instance.SmtpPort = this.SMTPport;
            EmailModule.Instance.SmtpEmailFrom = this.EmailFrom;

            EmailModule.Instance.SendSmtpMail(rec, subject, body, att, cc, bcc);
        }

        /// <summary>
        /// Runs the given SQL and joins the first column of each row with ';', skipping nulls and
        /// values without '@'. For example, rows "a@x", NULL, "bob", "c@y" give "a@x;c@y". No
        /// usable rows give "".
        /// </summary>
        private String GetEmailRecipientsQuery(string Query)
        {
            String eml = "";

            using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand())
            {
                command.Connection = this.SQLConnector;
                command.CommandType = System.Data.CommandType.Text;
                command.CommandText = Query;
                // CommandTimeout is in seconds, so this allows 30 minutes.
                command.CommandTimeout = 1800;
                
                using (var recipients = command.ExecuteReader())
                {

                    while(recipients.Read())
                    {
                        if (!recipients.IsDBNull(0) && recipients.GetString(0).Contains('@'))
                            eml += recipients.GetString(0) + ';';
                    }


                    // Removes the separator left after the last address.
                    eml = eml.TrimEnd(';');
                }
            }
            
            return eml;
        }

        /// <summary>
        /// Opens or creates the workbook, writes the query's rows into sheetName and returns the
        /// number of rows copied. It runs once per sheet against the same outputFile.
        /// </summary>
        private Int32 CreateReport(string outputFile, string sheetName, string query, string templateFile = "")
        {

            int rowsCopied = 0;

            Console.WriteLine("Creating report '" + outputFile + " " + sheetName + "'...");

            using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand())
            {
                command.Connection = this.SQLConnector;
                command.CommandType = System.Data.CommandType.Text;
                command.CommandText = query;
                command.CommandTimeout = 7200;

                bool fileCreated = false;

                using (System.Data.SqlClient.SqlDataReader data = command.ExecuteReader())
                {
                    // With no template, or a template path that does not exist, a new file is
                    // created and fileCreated is passed as true to the writer. Otherwise the
                    // template is copied only when the output does not exist yet, so the second
                    // call adds its sheet to the copy made by the first.
                    if (String.IsNullOrEmpty(templateFile))
                    {
                        ExportToXlsx.CreateXlsxFile(outputFile, sheetName, 1);
                        fileCreated = true;
                        
                    }
                    else
                    {
                        if (System.IO.File.Exists(templateFile))
                        {
                            if (!System.IO.File.Exists(outputFile))
                                System.IO.File.Copy(templateFile, outputFile);
                        }
                        else
                        {
                            ExportToXlsx.CreateXlsxFile(outputFile, sheetName, 1);
                            fileCreated = true;
                        }
                    }

                    rowsCopied = ExportToXlsx.AddDataToExistingSheetSAX(outputFile, sheetName, data, fileCreated, 2);
                }
            }

            return rowsCopied;
        }

        /// <summary>
        /// Applies the baseTR format string to each row, with the row's values as arguments {0},
        /// {1} and so on, and joins the results with no separator.
        /// </summary>
        private string FormatHTMLSummaryTable(System.Data.DataTable data) {

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            foreach (System.Data.DataRow row in data.Rows)
                sb.Append(String.Format(baseTR, row.ItemArray));

            return sb.ToString();
        }

        /// <summary>
        /// Wraps the caller's query as a subquery named m and sums its revenue, count and RLS
        /// columns, so the result is one row. Its first column is the literal in type, which the
        /// caller passes already quoted. An empty query throws before any SQL runs.
        /// </summary>
        private System.Data.DataTable GetSummaryData(string query, string type) {

            var dt = new System.Data.DataTable();

            Console.WriteLine("Getting summary data, " + type + ".");

            using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand())
            {   
                if (String.IsNullOrEmpty(query))
                    throw new Exception("ERROR: missing query to execute!");

                string q = "select " + type + " as [Report type], SUM(m.cnt_rev_gen) AS cnt_rev_gen, SUM(m.sum_rev_gen) AS sum_rev_gen, SUM(m.cnt_non_rev_gen), SUM(m.sum_non_rev_gen), Sum(m.[Count]) as [Count], Sum(m.[RLS($)]) as [RLS($)] from (" + query + ") as m";

                command.Connection = this.SQLConnector;
                command.CommandType = System.Data.CommandType.Text;
                command.CommandText = q;
                command.CommandTimeout = 15000;

                using (System.Data.SqlClient.SqlDataReader data = command.ExecuteReader())
                {
                    // DataTable.Load reads one result set and moves on to the next, closing the
                    // reader after the last. The loop repeats until that happens.
                    while (!data.IsClosed)
                        dt.Load(data);
                }
                       
            }
               
            return dt;
        }

        #endregion

        public override void Perform()
        {
            Console.WriteLine("Performing task " + this.Name + " of type " + this.GetType());
                    

            if (this.MonitoringEnabled)
                this.MonitoringOpen(this.MonitoringId, 1);

            // A failure anywhere below, including the email step, closes monitoring with code 3
            // and is rethrown unchanged.
            try
            {
                    //verify mandatory parameters            
                    if (String.IsNullOrEmpty(this.QueryMappedSummary) || String.IsNullOrEmpty(this.HTMLDataRow))
                    {
                        // Builds a ", Name" entry for each missing setting, and Substring(2)
                        // strips the leading ", ". With both missing this gives
                        // "QueryMappedSummary, HTMLDataRow". This branch is reached only when at
                        // least one is missing, so the string is never shorter than 2.
                        string mssg = String.IsNullOrEmpty(this.QueryMappedSummary) ? ", QueryMappedSummary" : "";
                        mssg += String.IsNullOrEmpty(this.HTMLDataRow) ? ", HTMLDataRow" : "";
                        mssg = mssg.Substring(2);

                        throw new Exception("ERROR: Mandatory setting(s) missing " + mssg);
                    } else
                    {

                       
                        int rowsCopiedMapped = 0;
                        int rowsCopiedMatched = 0;


                        //Create report using template for format
                        string outputFileName = String.Format(this.OutputFile, DateTime.Now);


                        //check for defaults:
                        if (String.IsNullOrEmpty(this.SheetMapped))
                            this.SheetMapped = "Mapped Report";

                        if (String.IsNullOrEmpty(this.SheetMatched))
                            this.SheetMatched = "Matched Report";

                        // CreateReport copies the template only when the output is absent, so
                        // removing a file left by an earlier run keeps its old sheets out of this
                        // report.
                        if (System.IO.File.Exists(outputFileName))
                            System.IO.File.Delete(outputFileName);

                        rowsCopiedMapped = this.CreateReport(outputFileName, this.SheetMapped, this.QueryMappedSummary, this.TemplateFileSummaryReport);

                        // The matched sheet is optional. Without its query, rowsCopiedMatched
                        // stays 0.
                        if (!String.IsNullOrEmpty(this.QueryMatchedSummary))
                            rowsCopiedMatched = this.CreateReport(outputFileName, this.SheetMatched, this.QueryMatchedSummary, this.TemplateFileSummaryReport);

                        Console.WriteLine("RowsMatched: " + rowsCopiedMatched);
                        Console.WriteLine("RowsMapped: " + rowsCopiedMapped);



                        // Any exception in this block, including errors from the summary queries,
                        // is wrapped in an EmailFailureException.
                        try
                        {
                            if (emailEnabled)
                            {
                                // Single quotes in the sheet name are doubled so that it stays a
                                // valid SQL string literal.
                                var dtMapped = GetSummaryData(this.QueryMappedSummary, "'" + this.SheetMapped.Replace("'", "''") + "'");
                                var dtMatched = new System.Data.DataTable();

                                // dt refers to the same table as dtMapped, so the matched totals
                                // are appended to the mapped table. Both come from the same SELECT
                                // shape, so their column counts agree.
                                System.Data.DataTable dt = dtMapped;

                                if (!String.IsNullOrEmpty(this.QueryMatchedSummary))
                                {
                                    dtMatched = GetSummaryData(this.QueryMatchedSummary, "'" + this.SheetMatched.Replace("'", "''") + "'");

                                    foreach(System.Data.DataRow row in dtMatched.Rows)
                                        dt.Rows.Add(row.ItemArray);
                                        
                                }

                            

                                string changes = FormatHTMLSummaryTable(dt);


                                Console.WriteLine("Sending email...");


                                var emailsubject = String.Format(this.EmailSubject, DateTime.Now.Date);
                                var attachments = new string[] { outputFileName };
                                // A "QUERY:" marker means the rest of the setting is SQL that
                                // returns addresses. Replace removes every occurrence of the
                                // marker before the SQL is run.
                                var recipients = this.EmailTo.Contains("QUERY:") ? GetEmailRecipientsQuery(this.EmailTo.Replace("QUERY:", "")) : this.EmailTo;
                                
                                var cc = "";
                                var bcc = "";

                                if (!String.IsNullOrEmpty(this.EmailCC))
                                    cc = (this.EmailCC.Contains("QUERY:") ? GetEmailRecipientsQuery(this.EmailCC.Replace("QUERY:", "")) : this.EmailCC);

                                if (!String.IsNullOrEmpty(this.EmailBCC))
                                    bcc = (this.EmailBCC.Contains("QUERY:") ? GetEmailRecipientsQuery(this.EmailBCC.Replace("QUERY:", "")) : this.EmailBCC);


                                Console.WriteLine(" To: " + recipients);
                                Console.WriteLine(" Cc: " + cc);
                                Console.WriteLine(" BCc: " + bcc);

                                // Addresses may be separated by ';', ',' or spaces. Empty pieces
                                // are dropped, so an empty cc or bcc gives an empty array.
                                var rec = recipients.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
                                var carbon = cc.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
                                var blind = bcc.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();


                                // When neither sheet received rows, EmailBodyEmpty is sent with
                                // Period as {0} and no attachment. Otherwise EmailBody gets Period
                                // as {0} and the HTML rows as {1}, and the workbook is attached.
                                if (rowsCopiedMapped == 0 && rowsCopiedMatched == 0)
                                {
                                    var emailbody = String.Format(this.EmailBodyEmpty, this.Period);

                                    SendEmail(rec, new string[0], emailsubject, emailbody, carbon, blind);

                                }
                                else
                                {
                                    var emailbody = String.Format(this.EmailBody, this.Period, changes);

                                    SendEmail(rec, attachments, emailsubject, emailbody, carbon, blind);
                                }

                            }

                            

                        }
                        catch (Exception exc)
                        {
                            throw new EmailFailureException("Error sending mail! ", exc);
                        }

                    }

                }
            catch
            {
                if (this.MonitoringEnabled)
                    this.MonitoringClose(3);

                throw;
            }

            // Reached only when no exception escaped, so monitoring closes with code 2.
            if (this.MonitoringEnabled)
                this.MonitoringClose(2);
        }
    }
}
