/*
 * Builds one report file per deal from SQL Server data, emails it, and can zip the results
 * afterwards. Perform drives the run: GetDeals reads the deal list, PerformForDeal writes each
 * deal's Excel or CSV file and picks who gets the email, and for PyramidPerCostumer runs
 * CompressFolder packs the output folder. Every query goes through the inherited SQLConnector
 * connection. The SMTP settings, EmailTo, EmailBCC and the subject and body templates come from
 * the TaskItem base.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using ICSharpCode.SharpZipLib.Zip;

using ITAM;

namespace AR_TaskHandler
{
	/// <summary>
	/// Public properties hold the task settings. ZipFiles is exposed as a string so that XML
	/// serialization reads and writes it as "true" or "false".
	/// </summary>
	[Serializable]
	public class TaskItemARReport : TaskItem
	{
		private string templateFile;
		public DealsList DealsList { get; set; }
		public string EmailBodyAnalyst { get; set; }
		/// <summary>
		/// Format string for each deal's report query: {0} is the deal name and {1} the region
		/// (empty when there is none), both with single quotes doubled.
		/// </summary>
		public string Query { get; set; }
		/// <summary>
		/// When set, replaces the built-in deals query. Its {0} receives DealMinCost; the built-in
		/// query has no placeholder, so DealMinCost has no effect there.
		/// </summary>
		public string QueryDeals { get; set; }
		private int dealMinCost;
		public int DealMinCost { get { return dealMinCost; } set { dealMinCost = value; } }
		/// <summary>
		/// Format string for each report path: {0} is DealAbbr and {1} is DateTime.Now. Its
		/// directory part is also the folder that Perform zips.
		/// </summary>
		public string OutputFile { get; set; }
		public string Sheet { get; set; }
		public ExportType ExportType { get; set; }
		public string ZipFileName { get; set; }

		[XmlElement("ZipFiles")]
		public string ZipFiles
		{
			// The setter parses the text with GetBooleanVal from the base class.
			get { return ((zipFiles == false) ? "false" : "true"); }
			set { zipFiles = GetBooleanVal(value); }
		}
		public string TemplateFile
		{
			get
			{
				return templateFile;
			}
			set
			{
				templateFile = value;
			}
		}
		private bool zipFiles = true;

		/// <summary>
		/// An empty ZipFileName makes Perform name the archive after the output folder.
		/// </summary>
		public TaskItemARReport()
			: base()
		{
			ExportType = ExportType.Excel;
			Sheet = "Sheet1";
			ZipFileName = "";
			zipFiles = true;
		}
		/// <summary>
		/// Reads one DealParameters per result row. Which column ordinals are read depends on
		/// DealsList. The built-in query uses the ARReport layout, and isnull turns missing
		/// recipient data into empty strings so GetString never meets DBNull in those columns.
		/// </summary>
		private List<DealParameters> GetDeals()
		{
			List<DealParameters> deals = new List<DealParameters>();

			Console.WriteLine("Getting list of deals...");

			using (SqlCommand cmd = new SqlCommand())
			{
				string sql = (String.IsNullOrEmpty(QueryDeals) ?
					"SELECT t.deal_name, isnull(d.Customer_Abbr, ''), isnull(d.Recipients, ''), isnull(d.Recipient_Friendly_Name, ''), " +
					"isnull(Analyst_Email, ''), isnull(Analyst_Name, ''), t.cost, t.number, d.Customer_Name FROM  " +
					"(SELECT p.[Responsible Entity Name] deal_name, SUM(p.cost) cost, count(1) number FROM Pyramid p " +
					"  WHERE p.mark_for_report = 1" +
					"  GROUP BY p.[Responsible Entity Name]) t LEFT JOIN ReportRecipients d ON t.deal_name = d.Customer_Name" +
					"  ORDER BY t.cost desc"
					: QueryDeals);
				// The SQL passes through string.Format, so any literal braces in QueryDeals must
				// be written as {{ and }} or a FormatException is thrown.
				sql = string.Format(sql, dealMinCost);

				cmd.Connection = SQLConnector;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.CommandText = sql;
				// The timeout is 1800 seconds, which is 30 minutes.
				cmd.CommandTimeout = 1800;
				using (SqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						DealParameters deal = new DealParameters();
						switch (DealsList)
						{
							case DealsList.ARReport:
								deal.DealName = reader.GetString(0);
								deal.DealAbbr = reader.GetString(1);
								if (string.IsNullOrEmpty(deal.DealAbbr))
									deal.DealAbbr = deal.DealName;
								// The listed characters are the ones Windows forbids in file
								// names, plus space. Each is mapped to "_" because DealAbbr
								// becomes part of the output file name.
								deal.DealAbbr = deal.DealAbbr.Replace(new string[] { "\\", "/", ":", "*", "?", "\"", "<", ">", "|", " " }, "_");
								// An empty deal name always ends up as "UNKNW", whatever
								// abbreviation came from the database.
								if (deal.DealName == "")
									deal.DealAbbr = "UNKNW";
								deal.Recipients = reader.GetString(2);
								deal.RecipientTitle = reader.GetString(3);
								deal.AnalystEmail = reader.GetString(4);
								deal.AnalystName = reader.GetString(5);
								// Keeps only the text after the first comma, trimmed: "Lastname,
								// First" becomes "First". With no comma, IndexOf returns -1, so
								// Substring(0) keeps the whole name.
								deal.AnalystName = deal.AnalystName.Substring(deal.AnalystName.IndexOf(',') + 1).Trim();
								deal.DealCost = reader.GetDecimal(6);
								deal.DealCount = reader.GetInt32(7);
								// Customer_Name is NULL only when the LEFT JOIN found no
								// ReportRecipients row. PerformForDeal then sends the admin notice
								// instead of a report email.
								deal.isMissing = reader.IsDBNull(8);
								break;

							// In this layout column 0 is not read. Cost, count and the recipient
							// fields are not set here.
							case DealsList.PyramidPerCostumer:
								deal.DealName = reader.GetString(1);
								deal.DealAbbr = deal.DealName;
								deal.Region = reader.GetString(2);
				
								deal.DealAbbr = deal.DealAbbr.Replace(new string[] { "\\", "/", ":", "*", "?", "\"", "<", ">", "|", " " }, "_");
								if (deal.DealName == "")
									deal.DealAbbr = "UNKNW";
								break;

							default:
								// Any other DealsList value fails on the first row, before any
								// report is written.
								throw new ArgumentException("Unknown Load Type");
						}
						deals.Add(deal);
					}
				}
			}
			return deals;
		}

		/// <summary>
		/// Runs the report query into an .xlsx file. If templateFile names an existing file, it is
		/// copied and the data is added to it. An empty or missing template falls back to a fresh
		/// workbook.
		/// </summary>
		private void CreateReportExcel(string outputFile, string sheetName, DealParameters deal, string query, string templateFile = "")
		{
			Console.WriteLine("Creating report '" + outputFile + "'...");

			using (SqlCommand cmd = new SqlCommand())
			{
				cmd.Connection = SQLConnector;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.CommandText = query;
				// 7200 seconds is two hours.
				cmd.CommandTimeout = 7200;
				bool newXlsxFile = false;
				using (SqlDataReader reader = cmd.ExecuteReader())
				{
					// Deletion happens only after ExecuteReader succeeds, so a failing query
					// leaves any earlier file with this name in place. An empty result leaves no
					// file at all, and PerformForDeal then sends no email.
					if (File.Exists(outputFile))
						File.Delete(outputFile);

					if (!reader.HasRows)
						return;

					if (string.IsNullOrEmpty(templateFile))
					{
						ExportToXlsx.CreateXlsxFile(outputFile, sheetName, 1);
						newXlsxFile = true;
					} else
						if (File.Exists(templateFile))
						{
							File.Copy(templateFile, outputFile);
						} else
						{
							ExportToXlsx.CreateXlsxFile(outputFile, sheetName, 1);
							newXlsxFile = true;
						}

					ExportToXlsx.AddDataToExistingSheetSAX(outputFile, sheetName, reader, newXlsxFile);
				}
			}
		}
		/// <summary>
		/// Doubles embedded quotes, optionally flattens line breaks and tabs to spaces, then quotes
		/// the field if it contains a line break, tab, comma or quote. For example, the value a,"b"
		/// becomes "a,""b""".
		/// </summary>
		private string AdjustCSVvalue(string value, bool replWhites = false)
		{
			string s = value.Replace("\"", "\"\"");
			if (replWhites)
				s = s.Replace(Environment.NewLine, " ").Replace("\t", " ");
			s = ((s.Contains("\n") || s.Contains("\r") || s.Contains("\t") || s.Contains(',') || s.Contains("\"")) ? "\"" + s + "\"" : s);
			return s;
		}
		/// <summary>
		/// Writes a header row of column names, then one line per row. DBNull becomes an empty
		/// field; other values use ToString, so numbers and dates follow the current culture. The
		/// file is written in Encoding.Default.
		/// </summary>
		private void CreateReportCSV(string outputFile, DealParameters deal, string query)
		{
			Console.WriteLine("Creating report '" + outputFile + "'...");

			using (SqlCommand cmd = new SqlCommand())
			{
				cmd.Connection = SQLConnector;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.CommandText = query;
				cmd.CommandTimeout = 7200;
				using (SqlDataReader reader = cmd.ExecuteReader())
				{
					if (File.Exists(outputFile))
						File.Delete(outputFile);

					if (!reader.HasRows)
						return;

					StringBuilder line = new StringBuilder();
					using (StreamWriter sw = new StreamWriter(outputFile, false, Encoding.Default))
					{
						for (int i = 0; i < reader.FieldCount; i++)
						{
							string fn = reader.GetName(i);
							line.Append(AdjustCSVvalue(fn));
							if (i < reader.FieldCount - 1)
								line.Append(",");
						}
						// Flushing after each line keeps the written part of the file on disk as
						// rows arrive.
						sw.WriteLine(line);
						sw.Flush();
						while (reader.Read())
						{
							line.Clear();
							for (int i = 0; i < reader.FieldCount; i++)
							{
								string s = "";
								if (reader.IsDBNull(i))
									s = "";
								else
									s = reader.GetValue(i).ToString();
								line.Append(AdjustCSVvalue(s) + ((i == reader.FieldCount - 1) ? "" : ","));
							}
							sw.WriteLine(line);
							sw.Flush();
						}
						sw.Close();
					}

				}
			}
		}

		/// <summary>
		/// Turns the address and path strings into MailAddress and Attachment objects; MailAddress
		/// throws on a malformed address. The SMTP settings are copied onto the shared EmailModule
		/// instance before every send.
		/// </summary>
		private void SendEmail(string[] recipients, string[] attachments, string subject, string body, string[] carbonCopies, string[] bCarbonCopies)
		{
			Console.WriteLine("Sending email...");

			MailAddress[] rcptAds = new MailAddress[recipients.Length];
			Attachment[] atts = new Attachment[attachments.Length];
			MailAddress[] carbonCopiesAds = new MailAddress[carbonCopies.Length];
			MailAddress[] bCarbonCopiesAds = new MailAddress[bCarbonCopies.Length];

			//Preparing list of recipients and attachments
			for (int i = 0; i < recipients.Length; i++)
				rcptAds[i] = new MailAddress(recipients[i]);
			for (int i = 0; i < attachments.Length; i++)
				atts[i] = new Attachment(attachments[i]);
			for (int i = 0; i < carbonCopies.Length; i++)
				carbonCopiesAds[i] = new MailAddress(carbonCopies[i]);
			for (int i = 0; i < bCarbonCopies.Length; i++)
				bCarbonCopiesAds[i] = new MailAddress(bCarbonCopies[i]);

			EmailModule.Instance.SmtpServer = SMTPserver;
			EmailModule.Instance.SmtpPort = SMTPport;
			EmailModule.Instance.SmtpEmailFrom = EmailFrom;
			EmailModule.Instance.SendSmtpMail(rcptAds, subject, body, atts, carbonCopiesAds, bCarbonCopiesAds);
		}

		//Email without attachment..
		private void SendEmail(string[] recipients, string subject, string body)
		{
			// Only PerformForDeal's missing-recipient notice goes through this overload.
			Console.WriteLine("Sending error email...");

			MailAddress[] rcptAds = new MailAddress[recipients.Length];

			//Preparing list of recipients
			for (int i = 0; i < recipients.Length; i++)
				rcptAds[i] = new MailAddress(recipients[i]);

			EmailModule.Instance.SmtpServer = SMTPserver;
			EmailModule.Instance.SmtpPort = SMTPport;
			EmailModule.Instance.SmtpEmailFrom = EmailFrom;
			EmailModule.Instance.SendSmtpMail(rcptAds, subject, body);
		}

		/// <summary>
		/// For one deal this builds the output path, makes sure its folder exists, formats the
		/// report query, writes the file, then sends the matching email. A failure while writing
		/// the report propagates unwrapped; a failure while emailing is wrapped.
		/// </summary>
		private void PerformForDeal(DealParameters deal)
		{
			Console.WriteLine("Deal: " + deal.DealName);

			//Get output file
			string sOutputFile = String.Format(OutputFile, deal.DealAbbr, DateTime.Now);

			//Check that output folder exists
			string sOutputFolder = Path.GetDirectoryName(sOutputFile);
			// An empty folder means OutputFile yields a bare file name, which is written to the
			// current directory.
			if (!string.IsNullOrEmpty(sOutputFolder) && !Directory.Exists(sOutputFolder))
			{
				Directory.CreateDirectory(sOutputFolder);
			}

			// Create query
			string sReportQuery = string.Format(Query, deal.DealName.Replace("'", "''"), (deal.Region ?? "").Replace("'", "''"));

			//Create report

			if (string.IsNullOrEmpty(Sheet))
				Sheet = "Sheet1";
			// Any other ExportType writes no file, so the File.Exists check below skips the email.
			switch (ExportType)
			{
				case ExportType.CSV:
					CreateReportCSV(sOutputFile, deal, sReportQuery);
					break;
				case ExportType.Excel:
					CreateReportExcel(sOutputFile, Sheet, deal, sReportQuery, templateFile);
					break;
			}

			//Send emails
			try
			{
				// The email step runs only when the report file exists.
				if (emailEnabled && File.Exists(sOutputFile)) // no report, no mail
				{
					if (!deal.isMissing)
					{
						// Deals with Recipients get EmailBody, whose {4} is RecipientTitle.
						// Otherwise the analyst gets EmailBodyAnalyst, whose {4} is AnalystName.
						// With neither, no mail is sent. Both cases copy EmailTo as CC and
						// EmailBCC as BCC.
						if (!string.IsNullOrEmpty(deal.Recipients))
						{
							//Email for managers
							string[] arrRecipients = deal.Recipients.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
							string[] arrAttachments = new string[] { sOutputFile };
							// Addresses may be separated by semicolons, commas or spaces; empty
							// pieces are dropped.
							string[] arrCC = EmailTo.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
							string[] arrBCC = EmailBCC.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
							// In the subject and body, {0} is the deal name and {1} today's date
							// as MM/dd/yyyy. In the body, {2} is the row count and {3} the cost.
							string subject = String.Format(EmailSubject, deal.DealName, DateTime.Now.ToString("MM/dd/yyyy"));
							string body = String.Format(EmailBody, deal.DealName, DateTime.Now.ToString("MM/dd/yyyy"), deal.DealCount, deal.DealCost, deal.RecipientTitle);
							SendEmail(arrRecipients, arrAttachments, subject, body, arrCC, arrBCC);
						} else
						{
							if (!string.IsNullOrEmpty(deal.AnalystEmail))
							{
								string[] arrRecipients = deal.AnalystEmail.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
								string[] arrAttachments = new string[] { sOutputFile };
								string[] arrCC = EmailTo.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
								string[] arrBCC = EmailBCC.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
								string subject = String.Format(EmailSubject, deal.DealName, DateTime.Now.ToString("MM/dd/yyyy"));
								string body = String.Format(EmailBodyAnalyst, deal.DealName, DateTime.Now.ToString("MM/dd/yyyy"), deal.DealCount, deal.DealCost, deal.AnalystName);
								SendEmail(arrRecipients, arrAttachments, subject, body, arrCC, arrBCC);
							}
						}
					} else
					{
						//Email for admins in case that manager is missing:
						string sErrorBody = String.Format("Deal {0} has been selected by 'QueryDeals' query but is not listed in 'ReportRecipients' table!\r\nPlease add this customer deal manually to the table.\r\n\r\nReport has been generated and is stored in: {1}", deal.DealName, sOutputFile);
						string sErrorSubject = String.Format("!!! Missing deal in Recipients table: {0}", deal.DealName);
						// The notice goes to one fixed address; the generated report stays on
						// disk.
						SendEmail(new string[] { "report.admin@mail.example" }, sErrorSubject, sErrorBody);
					}
				}
			}
			catch (Exception e)
			{
				// Perform catches this exception and counts the deal as failed, even though its
				// report file was already written.
				throw new EmailFailureException("Error sending email for deal '" + deal.DealName + "'!", e);
			}
		}

		/// <summary>
		/// Deletes any earlier archive at the destination, zips every file in folderToCompress that
		/// matches filter, then moves the archive into fileDestFolderName. A relative fileName is
		/// created in the current directory. Each source file is deleted as soon as its entry is
		/// written.
		/// </summary>
		private static void CompressFolder(string folderToCompress, string fileName, string fileDestFolderName, string filter = "*.xlsx")
		{
			// Delete old zip file
			if (File.Exists(Path.Combine(fileDestFolderName, fileName)))
				File.Delete(Path.Combine(fileDestFolderName, fileName));

			string[] sFilesToZip = Directory.GetFiles(folderToCompress, filter);

			// When no files match, no archive is created and the move below is skipped.
			if (sFilesToZip.Length > 0) // Zip only if there are files to zip
			{
				using (FileStream fsOut = File.Create(fileName))
				using (ZipOutputStream zipStream = new ZipOutputStream(fsOut))
				{
					foreach (string sFileToZip in sFilesToZip)
					{
						FileInfo fiToZip = new FileInfo(sFileToZip);
						string sFileName = Path.GetFileName(sFileToZip);

						ZipEntry zipEntry = new ZipEntry(sFileName);

						zipEntry.DateTime = fiToZip.LastWriteTime;
						// Each entry's date and size are taken from the source file before its
						// bytes are copied.
						zipEntry.Size = fiToZip.Length;

						zipStream.PutNextEntry(zipEntry);

						byte[] buffer = new byte[1024];
						int sourceBytes = 0;
						// Read from file and write to zip archive
						using (FileStream fsIn = File.OpenRead(sFileToZip))
						{
							while ((sourceBytes = fsIn.Read(buffer, 0, buffer.Length)) > 0)
							{
								zipStream.Write(buffer, 0, sourceBytes);
							}
						}

						zipStream.CloseEntry();
						//Delete zipped file
						File.Delete(sFileToZip);
					}
					zipStream.Finish();
				}
			}

			if (File.Exists(fileName))
				File.Move(fileName, Path.Combine(fileDestFolderName, fileName));
		}

		/// <summary>
		/// Extracts each file entry under outFolder and recreates its subfolders. Directory entries
		/// are skipped.
		/// </summary>
		private static void UncompressFile(string archiveFilenameIn, string outFolder)
		{
			ZipFile zf = null;
			try
			{
				FileStream fs = File.OpenRead(archiveFilenameIn);
				zf = new ZipFile(fs);
				foreach (ZipEntry zipEntry in zf)
				{
					if (!zipEntry.IsFile)
					{
						continue;	// Ignore directories
					}
					String entryFileName = zipEntry.Name;
					byte[] buffer = new byte[4096];
					Stream zipStream = zf.GetInputStream(zipEntry);

					string fullZipToPath = Path.Combine(outFolder, entryFileName);
					string directoryName = Path.GetDirectoryName(fullZipToPath);
					if (directoryName.Length > 0)
						Directory.CreateDirectory(directoryName);

					// Write file to disk
					using (FileStream streamWriter = File.Create(fullZipToPath))
					{
						ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(zipStream, streamWriter, buffer);
					}
				}
			}
			finally
			{
				if (zf != null)
				{
					// Setting IsStreamOwner makes Close also close the FileStream opened above.
					zf.IsStreamOwner = true; // Makes close also shut the underlying stream
					zf.Close(); // Ensure we release resources
				}
			}
		}

		/// <summary>
		/// Calls the sp_Mark_as_Reported stored procedure, passing the deal name as the deal_name
		/// parameter.
		/// </summary>
		private void MarkAsReported(DealParameters deal)
		{
			using (SqlCommand cmd = new SqlCommand())
			{
				cmd.Connection = SQLConnector;
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				cmd.CommandText = "sp_Mark_as_Reported";
				cmd.Parameters.Add(new SqlParameter("deal_name", deal.DealName));
				cmd.CommandTimeout = 7200;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Query is required. An error from GetDeals ends the run before monitoring opens. An error
		/// for one deal is logged and counted, and the loop goes on to the next deal.
		/// </summary>
		public override void Perform()
		{
			Console.WriteLine("Performing task " + Name + " of type " + this.GetType());

			if (string.IsNullOrEmpty(Query))
				throw new Exception("ERROR: Mandatory setting missing: Query");

			List<DealParameters> deals = GetDeals();
			int itemsCountTotal = deals.Count;
			int itemsCountOK = 0;
			int itemsCountFail = 0;

			if (MonitoringEnabled)
				MonitoringOpen(MonitoringId, itemsCountTotal);

			foreach (DealParameters deal in deals)
			{
				try
				{
					PerformForDeal(deal);

					itemsCountOK++;
				}
				catch (Exception e)
				{
					itemsCountFail++;
					Program.WriteLog(Program.LogFile, "ERROR generating report for deal '" + deal.DealName + "':\r\n" + e.ToString(), true);
				}
				finally
				{
					// Progress is reported after every deal, whether it succeeded or failed.
					if (MonitoringEnabled)
						MonitoringUpdate(itemsCountOK, itemsCountFail, 0, 0, 0, 0);
				}
			}

			//Zip files if separate file was created
			if (DealsList == DealsList.PyramidPerCostumer && zipFiles)
			{
				// Example: OutputFile "D:\Out\{0}.csv" gives filter "*.csv" and folder "D:\Out".
				// With an empty ZipFileName, the destination is "D:\Out" and the archive name is
				// "D:\Out.zip". The folder comes from the unformatted OutputFile.
				string sFilter = "*" + Path.GetExtension(OutputFile);
				string sFilesToZip = Path.GetDirectoryName(OutputFile);
				string fileDestFolderName = (string.IsNullOrEmpty(ZipFileName) || string.IsNullOrEmpty(Path.GetDirectoryName(ZipFileName)) ? sFilesToZip : Path.GetDirectoryName(ZipFileName));
				string fileName = (string.IsNullOrEmpty(ZipFileName) ? sFilesToZip + ".zip" : Path.GetFileName(ZipFileName));
				CompressFolder(sFilesToZip, fileName, fileDestFolderName, sFilter);
			}

			// CLOSE MONITORING REQUEST	
			if (this.MonitoringEnabled)
			{
				// Closes the monitoring request with code 3 when any deal failed, and code 2
				// otherwise.
				this.MonitoringClose(itemsCountFail > 0 ? 3 : 2);
			}
		}
	}
}
