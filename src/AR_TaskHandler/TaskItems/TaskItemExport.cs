/*
 * Runs a configured query on the task's SQL Server connection and streams the result into one
 * target chosen by ExportType: a CSV file, an .xlsx workbook (blank or copied from a template), or
 * an Oracle table through bulk copy. Perform opens the reader, hands it to the matching writer,
 * then optionally emails and archives the files listed in EmailAttachmentsStr. OutputFile,
 * EmailAttachmentsStr, EmailSubject and ArchiveDir are composite format patterns filled with
 * DateTime.Now each time they are read, so a pattern such as report_{0:yyyyMMdd}.csv gives a dated
 * name. When monitoring is enabled it is opened before the query, then updated and closed in a
 * finally block whether the export succeeds or fails.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using Oracle.DataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using DataTable = System.Data.DataTable;

namespace AR_TaskHandler
{
    [Serializable()]
    public class TaskItemExport : TaskItem
    {
        /// <summary>
        /// Set only by the TemplateFile setter: false for null or empty input, true otherwise.
        /// </summary>
        bool useTemplate;
        string templateFile;
        string outPutFile;

        /// <summary>
        /// Raw pattern as deserialized; the public getter formats it on every read.
        /// </summary>
        string emailAttachmentsStr;
        [XmlElement("EmailAttachmentsStr")]
        public string EmailAttachmentsStr
        {
            get
            {
                // DateTime.Now is argument {0}, so literal braces in a path must be doubled or
                // string.Format throws FormatException; a null pattern yields an empty string,
                // which splits into no attachments.
                return string.Format(this.emailAttachmentsStr ?? "", DateTime.Now);
            }
            set {
                this.emailAttachmentsStr = value;
                    }
        }


        public ExportType ExportType { get; set; }
        public string DestinationTable { get; set; }

        public string ConnectionString { get; set; }

        /// <summary>
        /// The pattern is re-formatted on each read, so it must be set before any export method
        /// runs.
        /// </summary>
        public string OutputFile { get => string.Format(outPutFile, DateTime.Now); set => outPutFile = value; }
        public string SheetName { get; set; }
        public string TemplateFile { get => templateFile; set
            {
                // Null or empty turns the template flag off and returns without touching
                // templateFile.
                if (value == "" || value == null)
                {
                    useTemplate = false;
                    return;
                }
                useTemplate = true;
                templateFile = value;

            }
        }
        public string Query { get; set; }
        public System.Data.CommandType QueryType { get; set; }

        /// <summary>
        /// Serialized as repeated Parameter elements; Perform adds each pair as a SqlParameter by
        /// name.
        /// </summary>
        [XmlElement("Parameter")]
        public List<ParametersPair<string, object>> Parameters { get; set; }

        public string Sheet { get; set; }

        /// <summary>
        /// Defaults: Excel output, plain-text query, sheet named Sheet1.
        /// </summary>
        public TaskItemExport()
        {
            this.ExportType = ExportType.Excel;
            this.QueryType = System.Data.CommandType.Text;
            this.SheetName = "Sheet1";
        }

        /// <summary>
        /// Builds the workbook at OutputFile, either a new one with a single sheet named SheetName
        /// or a copy of the template, then writes every reader row into SheetName by SAX and
        /// returns the row count from that call. createNew tells the writer whether the sheet came
        /// from CreateXlsxFile rather than from the template.
        /// </summary>
        private int ExportToExcel(SqlDataReader reader)
        {
            int totalRows = 0;
            bool createNew = false;

            if (string.IsNullOrEmpty(templateFile))
            {
                ExportToXlsx.CreateXlsxFile(OutputFile, SheetName, 1);
                createNew = true;
            }
            else
            {
                if (File.Exists(templateFile))
                {
                    // File.Copy without overwrite throws if OutputFile already exists; Perform
                    // deletes any old output first, so that order must be kept.
                    File.Copy(templateFile, OutputFile);
                    
                }
                else
                {
                    // A missing template is not fatal: it is logged and a blank workbook is used
                    // instead.
                    Program.WriteLog(Program.LogFile, "Cannot find template file '" + templateFile + "'. Creating new document", true);
                    ExportToXlsx.CreateXlsxFile(OutputFile, SheetName, 1);
                    createNew = true;
                }
            }
           totalRows = ExportToXlsx.AddDataToExistingSheetSAX(OutputFile, SheetName, reader, createNew, 1);



            return totalRows;
        }

        /// <summary>
        /// Writes the column names as a header line, then one line per row, and returns the number
        /// of data rows. A field containing a comma or double quote is wrapped in quotes with inner
        /// quotes doubled, e.g. He said "hi", ok becomes "He said ""hi"", ok". DBNull becomes an
        /// empty field.
        /// </summary>
        private int ExportToCSV(SqlDataReader reader)
        {
            int totalRows = 0;

            // One builder is reused for every line and cleared at the start of each row.
            StringBuilder sb = new StringBuilder();
            using (StreamWriter writer = new StreamWriter(this.OutputFile , append: false, Encoding.Default))
            {
                //Writing headers
                for (int colNo = 0; colNo < reader.FieldCount; colNo++)
                {
                    string columnValue = reader.GetName(colNo);
                    sb.Append(columnValue.Contains(",") || columnValue.Contains("\"") ? "\"" + columnValue.Replace("\"", "\"\"") + "\"" : columnValue);
                    if (colNo < reader.FieldCount - 1) // do not add delimiter after last column in row.
                    {
                        sb.Append(",");
                    }
                }
                // The header is written even when the query returns no rows, giving a header-only
                // file.
                writer.WriteLine(sb);
                writer.Flush();
                Console.WriteLine();

                while (reader.Read())
                {
                    totalRows++;
                    sb.Clear();
                    for (int colNo = 0; colNo < reader.FieldCount; colNo++)
                    {
                        String value = "";
                        if (reader.IsDBNull(colNo))
                        {
                            value = "";
                        }
                        else {
                            // Tabs and line breaks become spaces so each record stays on one
                            // physical line; "\r\n" is replaced before the lone "\r" and "\n" so a
                            // CRLF turns into a single space, not two.
                            value = reader.GetValue(colNo).ToString().Replace("\t", " ").Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
                        }
                        sb.Append((value.Contains(",") || value.Contains("\"") ? "\"" + value.Replace("\"", "\"\"") + "\"" : value) + (colNo == reader.FieldCount - 1 ? "" : ","));
                    }

                    writer.WriteLine(sb);
                    writer.Flush();

                    // Every 50,000 rows the count is redrawn on the same console line; the cursor
                    // is moved only when output is not redirected, because SetCursorPosition
                    // throws on a redirected console.
                    if (totalRows % 50000 == 0)
                    {
                        if (!Console.IsOutputRedirected) Console.SetCursorPosition(0, Console.CursorTop);
                        Console.Write("Rows = {0}", totalRows);
                        if (MonitoringEnabled)
                        {
                            // Reports the running count in the same argument slots Perform uses
                            // for its final update.
                            MonitoringUpdate(totalRows,0,0,0,totalRows,0,totalRows);
                        }
                    }
                }
                writer.Close();
                if (!Console.IsOutputRedirected) Console.SetCursorPosition(0, Console.CursorTop);
                // Prints the final count, including totals that are not a multiple of 50,000.
                Console.WriteLine("Rows = {0}", totalRows);
                if (MonitoringEnabled)
                {
                    MonitoringUpdate(totalRows, 0, 0, 0, totalRows, 0, totalRows);
                }
                }
            return totalRows;
        }

        /// <summary>
        /// Empties DestinationTable on the Oracle connection from ConnectionString, then
        /// bulk-copies the whole reader into it in batches of 10,000 and returns the copied-row
        /// count.
        /// </summary>
        private int ExportToOracleUnmng(SqlDataReader reader)
        {
            int totalRows = 0;

            using (OracleConnection Conn = new OracleConnection(this.ConnectionString))
            {
                Conn.Open();
                using (OracleCommand Cmd = new OracleCommand())
                {
                    Cmd.Connection = Conn;
                    Cmd.CommandType = CommandType.Text;
                    // Runs before the bulk copy in its own command, so the destination is already
                    // empty if the copy later fails; DestinationTable is concatenated into the
                    // statement text as it stands.
                    Cmd.CommandText = "TRUNCATE TABLE " + DestinationTable;
                    Cmd.ExecuteNonQuery();
                }

                using (OracleBulkCopy bulkCopy =
                           new OracleBulkCopy(Conn))
                {
                    bulkCopy.DestinationTableName = DestinationTable;
                    bulkCopy.BatchSize = 10000;
                    bulkCopy.OracleRowsCopied += new OracleRowsCopiedEventHandler(this.OnSqlRowsCopied);
                    bulkCopy.NotifyAfter = bulkCopy.BatchSize;

                    // Each source column is printed and mapped to the destination column of the
                    // same name, so the query's column names must match the Oracle table.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        Console.WriteLine(reader.GetName(i));
                        bulkCopy.ColumnMappings.Add(reader.GetName(i), reader.GetName(i));
                    }
                    DateTime startTime = DateTime.Now;

                    Console.WriteLine("Starting import...");
                    // A timeout of 0 lets the copy run without a time limit.
                    bulkCopy.BulkCopyTimeout = 0;
                    bulkCopy.WriteToServer(reader);
                    DateTime endTime = DateTime.Now;
                    TimeSpan executionTime = endTime.Subtract(startTime);
                    totalRows = bulkCopy.RowsCopiedCount();

                    // Minutes, Seconds and Milliseconds are TimeSpan components, so whole hours do
                    // not appear in the printed duration.
                    Console.WriteLine("Import finished in " + executionTime.Minutes + "min : " + executionTime.Seconds + "s : " + executionTime.Milliseconds + "ms");
                    Console.WriteLine("Rows inserted: " + totalRows);
                    bulkCopy.Close();
                }
            }
            return totalRows;
        }

        /// <summary>
        /// Executes Query with its parameters and a two-hour timeout, dispatches the reader by
        /// ExportType, then sends email and archives files. Any failure is rethrown wrapped with
        /// the report name; email and archiving run only when no exception occurred.
        /// </summary>
        public override void Perform()
        {
            int totalRows = 0;
            // Counted in the catch so the finally block can choose the failure close code.
            int MonitoringErrors = 0;

            Console.WriteLine("Performing task " + this.Name + " of type " + this.GetType());
            try
            {
                if (MonitoringEnabled)
                {
                    MonitoringOpen(this.sDealId, this.MonitoringId, 0, 1);
                }

                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = SQLConnector;
                    cmd.CommandType = this.QueryType;
                    cmd.CommandText = this.Query;
                    // Parameters must be set, even if empty, because its Count is read here.
                    if (Parameters.Count > 0)
                    {
                        foreach (var param in Parameters)
                        {
                            cmd.Parameters.Add(new SqlParameter(param.Key, param.Value));
                        }
                    }
                    cmd.CommandTimeout = 7200; // 2 hours
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        switch (this.ExportType)
                        {
                            case ExportType.CSV:
                                {
                                    // Ensures the output folder exists and removes any previous
                                    // output so each run starts from nothing.
                                    if (!Directory.Exists(Path.GetDirectoryName(OutputFile)))
                                    {
                                        Directory.CreateDirectory(Path.GetDirectoryName(OutputFile));
                                    }
                                    if (File.Exists(OutputFile))
                                    {
                                        File.Delete(OutputFile);
                                    }
                                    totalRows = ExportToCSV(reader);
                                    break;
                                }

                            case ExportType.Excel:
                                {
                                    if (!Directory.Exists(Path.GetDirectoryName(OutputFile)))
                                    {
                                        Directory.CreateDirectory(Path.GetDirectoryName(OutputFile));
                                    }
                                    if (File.Exists(OutputFile))
                                    {
                                        File.Delete(OutputFile);
                                    }
                                    totalRows = ExportToExcel(reader);
                                    break;
                                }

                            // Oracle export writes to a database table, so no output folder or
                            // file is prepared.
                            case ExportType.OracleUnmng:
                                {
                                    totalRows = ExportToOracleUnmng(reader);
                                    break;
                                }
                            // Any other ExportType fails and is reported through the catch below.
                            default:
                                {
                                    throw new NotImplementedException("This type of export is not yet implemented.");
                                }
                        }

                        reader.Close();
                    }
                }

                // Reached only after a successful export, since an exception jumps straight to the
                // catch.
                if (emailEnabled == true)
                {
                    EmailModule Email = EmailModule.Instance;

                    List<string> mailTo = new List<string>();
                    List<string> mailCC = new List<string>();
                    List<string> mailBCC = new List<string>();
                    List<string> emailAttachments = new List<string>();
                    var sub = string.Format(this.EmailSubject, DateTime.Now);

                    // Addresses may be separated by semicolons, commas or spaces; empty pieces are
                    // dropped. EmailTo is split without a null check, so it must be set whenever
                    // email is enabled.
                    mailTo = EmailTo.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
                    if (!String.IsNullOrEmpty(EmailCC))
                    {
                        mailCC = EmailCC.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
                    }
                    if (!String.IsNullOrEmpty(EmailBCC))
                    {
                        mailBCC = EmailBCC.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
                    }

                    // Attachments split only on semicolons and commas, so paths containing spaces
                    // stay whole.
                    var attachments = EmailAttachmentsStr.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    emailAttachments = attachments.Select(p => p.Trim()).ToList();
                    Email.SendSmtpMail(
                        Recipients: mailTo,
                        Subject: sub,
                        Body: EmailBody,
                        Files: emailAttachments,
                        SmtpServer: SMTPserver,
                        SMTPport: SMTPport,
                        SmtpEmailFrom: EmailFrom,
                        CarbonCopies: mailCC,
                        BCarbonCopies: mailBCC
                        );
                }

            }
            catch (Exception Ex)
            {
                // The message prefers MonitoringName over Name and embeds the full inner exception
                // text, including its stack trace.
                MonitoringErrors++;
                throw new Exception("ERROR generating report '" + (string.IsNullOrEmpty(MonitoringName) ? Name : MonitoringName) + "':\r\n" + Ex.ToString());
            }
            finally
            {
                // Runs on success and failure alike: the final count is recorded, and the close
                // code is 3 when an error was counted, 2 otherwise.
                if (MonitoringEnabled)
                {
                    MonitoringUpdate(totalRows, 0, MonitoringErrors, 0, totalRows, 0, totalRows);
                    MonitoringClose(MonitoringErrors > 0 ? 3 : 2);
                }
            }

            // Runs only after the try block completed without an exception. It moves each existing
            // file listed in EmailAttachmentsStr into the formatted ArchiveDir, replacing any file
            // of the same name there; listed files that do not exist are skipped.
            if (!string.IsNullOrEmpty(this.ArchiveDir))
            {
                var archivePath = string.Format(this.ArchiveDir, DateTime.Now);
                if (!Directory.Exists(archivePath))
                {
                    Directory.CreateDirectory(archivePath);
                }

                // Paths are joined with + below, so a trailing separator is added when missing.
                if (!archivePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    archivePath += Path.DirectorySeparatorChar;
                }
                // The attachment pattern is formatted again here, so the list is rebuilt from the
                // current time rather than reused from the email step.
                var attachments = EmailAttachmentsStr.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                var files = attachments.Select(p => p.Trim()).ToList();

                    foreach (var filePathStr in files)
                {
                    var newPath = archivePath + Path.GetFileName(filePathStr);
                    if (File.Exists(filePathStr))
                    {
                        if (File.Exists(newPath))
                        {
                            File.Delete(newPath);
                        }
                        File.Move(filePathStr, newPath);
                    }
                }

            } 
        }

    }
}
