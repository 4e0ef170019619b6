/*
 * Base class for XML-configured tasks. XmlSerializer builds the listed derived types from this
 * class, and each derived type puts its work in an override of Perform. Boolean settings travel as
 * lowercase "true"/"false" string elements and are read leniently. The email bodies and HTML row
 * templates resolve a "FILE:" or "QUERY:" prefix as soon as they are set, by reading a file or
 * running a scalar query against Program.connString. For progress tracking, MonitoringOpen must
 * run first: it stores the id returned by sp_Process_Insert, and MonitoringUpdate, MonitoringClose
 * and the bulk-copy row handlers send that id back.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using AR_TaskHandler;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Oracle.DataAccess.Client;
using System.Data.OleDb;

namespace AR_TaskHandler
{
    /// <summary>
    /// The XmlInclude list lets the serializer map the derived type name written in the XML
    /// (xsi:type) back to the right subclass when reading into a TaskItem.
    /// </summary>
    [Serializable()]
    [XmlInclude(typeof(TaskItemLoadData))]
    [XmlInclude(typeof(TaskItemQuery))]
    [XmlInclude(typeof(TaskItemExport))]
    [XmlInclude(typeof(TaskItemARReport))]
    [XmlInclude(typeof(TaskItemARMassChange))]
    [XmlInclude(typeof(TaskItemSummaryReport))]
    public class TaskItem
    {
        private SqlConnection sqlConnector;
        /// <summary>
        /// Holds the id returned by sp_Process_Insert. Zero means monitoring has not been opened,
        /// and MonitoringUpdate and MonitoringClose check for that.
        /// </summary>
        private int monitoringId;
        /// <summary>
        /// Both flags default to true, so a task whose XML omits the element stays enabled and
        /// monitored.
        /// </summary>
        private bool enabled = true;
        private bool monitoringEnabled = true;
        protected int smtpPort = 25;
        protected bool emailTest=false;
        protected bool emailEnabled = true;
        protected string emailBody;
        protected string emailBodyEmpty;
        protected string baseTR;
        protected string sumTR;
        /// <summary>
        /// Exact "True"/"False" are matched first because XmlConvert.ToBoolean rejects capitalised
        /// forms. Anything else goes to XmlConvert, which accepts "true", "false", "1" and "0". For
        /// example, " True " gives true, "1" gives true, and "yes" throws FormatException. A null
        /// input throws on Trim.
        /// </summary>
        protected bool GetBooleanVal(string inputValue)
        {
            if (inputValue.Trim().Equals("True"))
                return true;
            else if (inputValue.Trim().Equals("False"))
                return false;
            else
                return XmlConvert.ToBoolean(inputValue.Trim());
        }
        /// <summary>
        /// Not serialized directly; EnabledStr carries this value under the "Enabled" element.
        /// </summary>
        [XmlIgnore]
        public bool Enabled { get { return enabled; } set { enabled = value; } }
        [XmlIgnore]
        public bool MonitoringEnabled { get => monitoringEnabled; set => monitoringEnabled = value; }

        /// <summary>
        /// Excluded from XML; any connection must be assigned in code after loading.
        /// </summary>
        [XmlIgnore]
        public SqlConnection SQLConnector { get { return sqlConnector; } set { sqlConnector = value; } }

        public String Name { get; set; }

        public String MonitoringName { get; set; }

        /// <summary>
        /// Defaults to "AR" when the XML does not supply SDealId.
        /// </summary>
        protected string sDealId = "AR";
        public string SDealId { get { return sDealId; } set { sDealId = value; } }
        /// <summary>
        /// This auto-property has its own storage. MonitoringOpen writes the private monitoringId
        /// field, not this property.
        /// </summary>
        public int MonitoringId { get; set; }

        /// <summary>
        /// String wrapper so the element is always written lowercase and parsed through
        /// GetBooleanVal on read.
        /// </summary>
        [System.Xml.Serialization.XmlElement("MonitoringEnabled")]
        public String MonitoringEnabledStr
        {
            get
            {
                return (monitoringEnabled ? "true" : "false");
            }
            set
            {
                monitoringEnabled = GetBooleanVal(value);
            }
        }

        [System.Xml.Serialization.XmlElement("Enabled")]
        public String EnabledStr
        {
            get
            {
                return (enabled ? "true" : "false");
            }
            set
            {
                enabled = GetBooleanVal(value);
            }
        }
        public String ArchiveDir { get; set; }
        public string SMTPserver { get; set; }
        public int SMTPport { get { return smtpPort; } set { smtpPort = value; } }
        public string EmailFrom { get; set; }
        public string EmailSubject { get; set; }
        public string EmailTo { get; set; }
        public string EmailCC { get; set; }
        public string EmailBCC { get; set; }
        /// <summary>
        /// The setter runs during deserialization, so any file read or database query happens while
        /// the task list is being loaded. A query therefore needs Program.connString to be set by
        /// then.
        /// </summary>
        public string EmailBody
        {
            get
            {
                return emailBody;
            }
            set
            {
                // The prefix is found with Contains, not StartsWith, and Replace strips every
                // occurrence. "FILE:body.html" reads body.html. A value containing both markers
                // takes the FILE branch with "QUERY:" left in the path. A null value throws.
                if (value.Contains("FILE:"))
                    emailBody = GetStringFile(value.Replace("FILE:", ""));
                else if (value.Contains("QUERY:"))
                    emailBody = GetStringQuery(value.Replace("QUERY:", ""));
                else
                    emailBody = value;
            }
        }
        public string EmailBodyEmpty
        {
            get
            {
                return emailBodyEmpty;
            }
            set
            {
                if (value.Contains("FILE:"))
                    emailBodyEmpty = GetStringFile(value.Replace("FILE:", ""));
                else if (value.Contains("QUERY:"))
                    emailBodyEmpty = GetStringQuery(value.Replace("QUERY:", ""));
                else
                    emailBodyEmpty = value;
            }
        }

        [System.Xml.Serialization.XmlElement("EmailEnabled")]
        public String EmailEnabled
        {
            get
            {
                return (emailEnabled ? "true" : "false");
            }
            set
            {
                emailEnabled = GetBooleanVal(value);
            }
        }

        [System.Xml.Serialization.XmlElement("EmailTest")]
        public String EmailTest
        {
            get
            {
                return (emailTest ? "true" : "false");
            }
            set
            {
                emailTest = GetBooleanVal(value);
            }
        }

        /// <summary>
        /// Holds the per-row HTML template, resolved by the same FILE:/QUERY: rules as the email
        /// bodies.
        /// </summary>
        public string HTMLDataRow
        {
            get
            {
                return baseTR;
            }
            set
            {
                if (value.Contains("FILE:"))
                    baseTR = GetStringFile(value.Replace("FILE:", ""));
                else if (value.Contains("QUERY:"))
                    baseTR = GetStringQuery(value.Replace("QUERY:", ""));
                else
                    baseTR = value;
            }
        }
        /// <summary>
        /// Holds the summary-row HTML template, resolved by the same prefix rules.
        /// </summary>
        public string HTMLSummaryRow
        {
            get
            {
                return sumTR;
            }
            set
            {
                if (value.Contains("FILE:"))
                    sumTR = GetStringFile(value.Replace("FILE:", ""));
                else if (value.Contains("QUERY:"))
                    sumTR = GetStringQuery(value.Replace("QUERY:", ""));
                else
                    sumTR = value;
            }
        }

        // override in derived classes
        public virtual void Perform()
        {
        }

        /// <summary>
        /// Handler for SqlBulkCopy.SqlRowsCopied. RowsCopied is the running total for the copy, so
        /// each event overwrites the current, inserted and iCnt figures with that total. The long
        /// is cast to int.
        /// </summary>
        protected void OnSqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
        {
            int RowsCount = (int)e.RowsCopied;
            Console.WriteLine("Records inserted: {0}", RowsCount);

            if (MonitoringEnabled)
                MonitoringUpdate(RowsCount, 0, 0, 0, RowsCount, 0, RowsCount);
        }

        /// <summary>
        /// Same reporting for the Oracle bulk-copy event.
        /// </summary>
        protected void OnSqlRowsCopied(object sender, OracleRowsCopiedEventArgs e)
        {
            int RowsCount = (int)e.RowsCopied;
            Console.WriteLine("Records inserted: {0}", RowsCount);

            if (MonitoringEnabled)
                MonitoringUpdate(RowsCount, 0, 0, 0, RowsCount, 0, RowsCount);
        }

        /// <summary>
        /// Opens its own connection for each call. ExecuteScalar returns the first column of the
        /// first row, and "as string" turns no row, DBNull or a non-string column into null. The
        /// timeout of 1800 seconds allows 30 minutes.
        /// </summary>
        protected string GetStringQuery(String Query)
        {
            string RetVal = "";
            using (SqlConnection conn = new SqlConnection(Program.connString))
            using (SqlCommand queryCommand = new SqlCommand())
            {
                conn.Open();
                queryCommand.Connection = conn;
                queryCommand.CommandType = CommandType.Text;
                queryCommand.CommandText = Query;
                queryCommand.CommandTimeout = 1800;

                RetVal = queryCommand.ExecuteScalar() as string;
            }
            return RetVal;
        }

        /// <summary>
        /// Reads the whole file into one string. A missing path throws from the StreamReader
        /// constructor.
        /// </summary>
        protected string GetStringFile(string file)
        {
            string RetVal = "";
            using (StreamReader myFile = new StreamReader(file))
                RetVal = myFile.ReadToEnd();
            return RetVal;
        }

        protected void MonitoringOpen(int lMainId, int iCount = 1)
        {
            using (SqlConnection conn = new SqlConnection(Program.connString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = "sp_Process_Insert";
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@sDealId", "AR"));
                    cmd.Parameters.Add(new SqlParameter("@lDealId", 91));
                    cmd.Parameters.Add(new SqlParameter("@iCount", iCount));
                    cmd.Parameters.Add(new SqlParameter("@sGroupText", ""));
                    cmd.Parameters.Add(new SqlParameter("@sName", (string.IsNullOrEmpty(MonitoringName))?Name:MonitoringName));
                    cmd.Parameters.Add(new SqlParameter("@lMainId", lMainId));

                    // A ReturnValue parameter captures the procedure's integer RETURN value, which
                    // becomes the process id.
                    cmd.Parameters.Add(new SqlParameter
                    {
                        ParameterName = "@idProcess",
                        Direction = ParameterDirection.ReturnValue
                    });

                    cmd.ExecuteNonQuery();
                    // Read only after ExecuteNonQuery, because return values are filled in once
                    // the command has executed. The cast throws if no value came back.
                    monitoringId = (int)cmd.Parameters["@idProcess"].Value;
                    Console.WriteLine("Monitoring ID: {0}", monitoringId);
                }
            }
        }

        /// <summary>
        /// Same as the overload above, but the caller supplies sDealId, and lDealId defaults to 0.
        /// </summary>
        protected void MonitoringOpen(string sDealId, int lMainId, int lDealId = 0, int iCount = 1)
        {
            using (SqlConnection conn = new SqlConnection(Program.connString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = "sp_Process_Insert";
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@sDealId", sDealId));
                    cmd.Parameters.Add(new SqlParameter("@lDealId", lDealId));
                    cmd.Parameters.Add(new SqlParameter("@iCount", iCount));
                    cmd.Parameters.Add(new SqlParameter("@sGroupText", ""));
                    cmd.Parameters.Add(new SqlParameter("@sName", (string.IsNullOrEmpty(MonitoringName)) ? Name : MonitoringName));
                    cmd.Parameters.Add(new SqlParameter("@lMainId", lMainId));

                    cmd.Parameters.Add(new SqlParameter
                    {
                        ParameterName = "@idProcess",
                        Direction = ParameterDirection.ReturnValue
                    });

                    cmd.ExecuteNonQuery();
                    monitoringId = (int)cmd.Parameters["@idProcess"].Value;
                    Console.WriteLine("Monitoring ID: {0}", monitoringId);
                }
            }
        }

        protected void MonitoringUpdate(int iCurrent, int iError, int iFatal, int iIgnored, int iInserted, int iUpdated, int iCnt = -1)
        {
            if (monitoringId == 0)
                throw new InvalidOperationException("Monitoring Update called, but Monitoring has not been opened yet!");

            using (SqlConnection conn = new SqlConnection(Program.connString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = "sp_Process_Update";
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@iProcessId", monitoringId));
                    cmd.Parameters.Add(new SqlParameter("@iCurrent", iCurrent));
                    cmd.Parameters.Add(new SqlParameter("@iError", iError));
                    cmd.Parameters.Add(new SqlParameter("@iFatal", iFatal));
                    cmd.Parameters.Add(new SqlParameter("@iIgnored", iIgnored));
                    cmd.Parameters.Add(new SqlParameter("@iInserted", iInserted));
                    cmd.Parameters.Add(new SqlParameter("@iUpdated", iUpdated));
                    if (iCnt!=-1)
                        cmd.Parameters.Add(new SqlParameter("@iCnt", iCnt));

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sends the final status for the stored process id. monitoringId is not reset, so later
        /// Update or Close calls still pass the zero check.
        /// </summary>
        protected void MonitoringClose(int ilStatus)
        {
            if (monitoringId == 0)
                throw new InvalidOperationException("Monitoring Close called, but Monitoring has not been opened yet!");

            using (SqlConnection conn = new SqlConnection(Program.connString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = "sp_Process_Finish";
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add(new SqlParameter("@iProcessId", monitoringId));
                    cmd.Parameters.Add(new SqlParameter("@ilStatus", ilStatus));

                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
