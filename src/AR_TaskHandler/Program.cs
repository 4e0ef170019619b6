/*
 * Console entry point that runs database tasks described in an XML file. Main reads the AR_DB_*
 * and LogDir settings and stops with a distinct exit code when required values or inputs are
 * missing. It then builds a timestamped log file name and resolves the task file path from the
 * arguments. The stored password is encrypted into the config file on first run and decrypted on
 * later runs. Main then opens a SqlConnection, deserializes the task file into Tasks, optionally
 * switches the log file, and hands the open connection to Tasks.Perform. WriteLog and the shared
 * appLogFile and connString fields are the state other code can reach.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;
using System.Xml;
using System.Reflection;

namespace AR_TaskHandler
{
    class Program
    {
        /// <summary>
        /// Full path of the running executable; its file name without extension gives the default
        /// task file and log file names, e.g. "AR_TaskHandler.exe" gives "AR_TaskHandler.xml".
        /// </summary>
        private static string appPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// Current log file path, exposed through LogFile; Main assigns it before its first
        /// WriteLog call and may replace it with the task file's LogFile.
        /// </summary>
        public static string appLogFile;
        public static string LogFile
        {
            get { return appLogFile; }
            set { appLogFile = value; }
        }

        /// <summary>
        /// Filled by Main just before the connection opens; it holds the decrypted password in
        /// plain text.
        /// </summary>
        public static string connString = "";

        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; changing these bytes makes every
        /// stored "CRP:" password undecryptable, and DecryptString then yields an empty password.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.Unicode.GetBytes("System.Text.Encoding.Unicode.GetString");

        /// <summary>
        /// Turns the secret into UTF-16 bytes, protects them with DPAPI in LocalMachine scope
        /// (readable by any account on this machine, not on another), and returns base64 so it can
        /// sit as XML text.
        /// </summary>
        public static string EncryptString(SecureString input)
        {
            byte[] encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(ToInsecureString(input)),
                Entropy,
                DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Reverses EncryptString. Any failure, such as bad base64 or data protected on another
        /// machine, is swallowed. The result is then an empty SecureString, so the connection is
        /// attempted with an empty password.
        /// </summary>
        public static SecureString DecryptString(string encryptedData)
        {
            try
            {
                byte[] decryptedData = ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    Entropy,
                    DataProtectionScope.LocalMachine);
                return ToSecureString(Encoding.Unicode.GetString(decryptedData));
            }
            catch
            {
                return new SecureString();
            }
        }

        /// <summary>
        /// Copies the characters one by one and seals the result read-only, so later AppendChar
        /// calls throw; an empty input gives an empty secure string.
        /// </summary>
        public static SecureString ToSecureString(string input)
        {
            SecureString secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Copies the secret into a BSTR, reads it back as a managed string, and zeroes and frees
        /// the unmanaged copy in the finally block even if reading throws.
        /// </summary>
        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }

        /// <summary>
        /// Color helpers for PrintXMLOptions; callers must call Console.ResetColor afterwards or
        /// later output keeps the color.
        /// </summary>
        private static void Red()
        {
            Console.ForegroundColor = ConsoleColor.Red;
        }
        private static void Green()
        {
            Console.ForegroundColor = ConsoleColor.Green;
        }
        private static void Yellow()
        {
            Console.ForegroundColor = ConsoleColor.DarkYellow;
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: " + Path.GetFileName(appPath) + " {PathToXMLFile}|{-h|/h|--help}|{-x|/x|--xml}");
            Console.WriteLine("\tPathToXMLFile: Path to xml file which contains task definitions for the application.");
            Console.WriteLine("\tIf not specified, application is trying to use \"" + System.IO.Path.GetFileNameWithoutExtension(appPath) + ".xml\"");
            Console.WriteLine("\t--help: Prints this usage.");
            Console.WriteLine("\t--xml: Prints XML config file options for task definitions.");
        }

        /// <summary>
        /// Prints an annotated sample task file. Red lines are mandatory, green lines are optional,
        /// and the explanations between them appear in the default console color.
        /// </summary>
        private static void PrintXMLOptions()
        {
            Console.WriteLine("XML file explanation:");


            Red(); Console.Write("<Red>"); Console.ResetColor(); Console.WriteLine(" elements are mandatory,");
            Green(); Console.Write("<green>"); Console.ResetColor(); Console.WriteLine(" elements are optional.");

            Console.ResetColor();

            Console.WriteLine("--------------File beginning-------------");

            Yellow();
            Console.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            Red();
            Console.WriteLine(@"<Tasks xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">");
            Console.ResetColor();

            Console.WriteLine(" Possible types of TaskItems: TaskItemLoadData, TaskItemQuery.");

            Red();
            Console.WriteLine(@" <TaskItem xsi:type=""TaskItemLoadData"">");
            Console.ResetColor();

            Console.WriteLine(" TaskItemLoadData is used to populate a DB table in" + Environment.NewLine +
                " destination server (server defined in application config file).");

            Red();
            Console.WriteLine("  <Name>Example_task_CSV</Name>");
            Green();
            Console.WriteLine(@"  <Enabled>true</Enabled>");
            Console.ResetColor();
            Console.WriteLine(@"  Values: [True, true, 1]|[False, false, 0], defaults to true");
            Green();
            Console.WriteLine("  <MonitoringName>CSVLoad</MonitoringName>");
            Console.ResetColor();
            Console.WriteLine(@"  If blank, <Name> is used");
            Green();
            Console.WriteLine("  <MonitoringEnabled>true</MonitoringEnabled>");
            Console.ResetColor();
            Console.WriteLine("  TaskItemLoadData defaults to true, TaskItemQuery to false (it's supposed" + Environment.NewLine +
                "  TaskItemQuery will run stored procedure with monitoring already implemented)");

            Red();
            Console.WriteLine("  <LoadType>CSV</LoadType>");
            Console.ResetColor();
            Console.WriteLine("  Values: CSV|SQL|Oracle." + Environment.NewLine +
                "\tCSV: <InputFile> is mandatory" + Environment.NewLine +
                "\tSQL, Oracle: <ConnectionString> and <Query> is mandatory");

            Red();
            Console.WriteLine(@"  <DestinationTable>[dbo].[testTable]</DestinationTable>");

            Console.WriteLine(@"  <InputFile>C:\test.csv</InputFile>");

            Console.WriteLine("  <ConnectionString>" + Environment.NewLine +
                "   Data source=localhost;" + Environment.NewLine +
                "   Initial Catalog=database;" + Environment.NewLine +
                "   User ID=user;" + Environment.NewLine +
                "   Password=pass" + Environment.NewLine +
                "  </ConnectionString>");

            Console.WriteLine(@"  <Query>SELECT * FROM AnotherTestTable</Query>");

            Console.WriteLine(" </TaskItem>");

            Red();
            Console.WriteLine(@" <TaskItem xsi:type=""TaskItemQuery"">");
            Console.ResetColor();
            Console.WriteLine(" TaskItemQuery is used to perform queries (f.e. Updates) or call" + Environment.NewLine +
                " stored procedures on destination DB.");

            Red();
            Console.WriteLine("  <Name>Example_task_Query</Name>");
            Console.WriteLine("  <Query>sp_test_procedure</Query>");
            Green();
            Console.WriteLine("  <QueryType>StoredProcedure</QueryType>");
            Console.ResetColor();
            Console.WriteLine("  Values: Text|StoredProcedure. Defaults to Text.");
            Green();
            Console.WriteLine("  <Parameter>");
            Red();
            Console.WriteLine("   <Key>Par01</Key>" + Environment.NewLine +
                "   <Value xsi:type=\"xsd:string\">StrValue</Value>");
            Green();
            Console.WriteLine("  </Parameter>");
            Console.WriteLine("  <Parameter>");
            Red();
            Console.WriteLine("   <Key>Par02</Key>" + Environment.NewLine +
                "   <Value xsi:type=\"xsd:int\">10</Value>");
            Green();
            Console.WriteLine("  </Parameter>");
            Red();
            Console.WriteLine(" </TaskItem>" + Environment.NewLine + "</Tasks>");
            Console.ResetColor();
        }

        /// <summary>
        /// Runs before Main, so the AssemblyResolve handler is in place before any method touching
        /// an unresolved referenced assembly is compiled and executed.
        /// </summary>
        static Program()
        {
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.MyResolveEventHandler;
        }

        static int Main(string[] args)
        {
            // Only a file name, so File.Exists later resolves it against the current working
            // directory, not the executable's folder.
            string connPath = System.IO.Path.GetFileNameWithoutExtension(appPath) + ".xml";
            string AR_DB_server = "";
            string AR_DB_name = "";
            string AR_DB_username = "";
            string AR_DB_password = "";
            string logDir = "";
            // Walks the declared settings and matches names case-insensitively via ToUpper. A
            // setting with any other name only prints a warning, and its value is ignored.
            foreach (System.Configuration.SettingsProperty p in Properties.Settings.Default.Properties)
            {
                switch (p.Name.ToString().ToUpper())
                {
                    case "AR_DB_SERVER":
                        AR_DB_server = Properties.Settings.Default[p.Name].ToString();
                        break;
                    case "AR_DB_NAME":
                        AR_DB_name = Properties.Settings.Default[p.Name].ToString();
                        break;
                    case "AR_DB_USERNAME":
                        AR_DB_username = Properties.Settings.Default[p.Name].ToString();
                        break;
                    case "AR_DB_PASSWORD":
                        AR_DB_password = Properties.Settings.Default[p.Name].ToString();
                        break;
                    case "LOGDIR":
                        logDir = Properties.Settings.Default[p.Name].ToString();
                        break;
                    default:
                        Console.WriteLine("WARNING: Unexpected property: " + p.Name + " = " + Properties.Settings.Default[p.Name].ToString());
                        break;
                }
            }

            // Collects the names of required empty settings as a comma-separated list; LogDir is
            // optional and not checked.
            string missingAppConfigParameters = "";
            if (String.IsNullOrEmpty(AR_DB_server))
                missingAppConfigParameters += "\"AR_DB_server\", ";
            if (String.IsNullOrEmpty(AR_DB_name))
                missingAppConfigParameters += "\"AR_DB_name\", ";
            if (String.IsNullOrEmpty(AR_DB_username))
                missingAppConfigParameters += "\"AR_DB_username\", ";
            if (String.IsNullOrEmpty(AR_DB_password))
                missingAppConfigParameters += "\"AR_DB_password\", ";

            if (!String.IsNullOrEmpty(missingAppConfigParameters))
            {
                // Drops the trailing ", ". For example, "\"AR_DB_name\", \"AR_DB_password\", "
                // becomes "\"AR_DB_name\", \"AR_DB_password\"".
                missingAppConfigParameters = missingAppConfigParameters.Remove(missingAppConfigParameters.Length - 2);
                Console.WriteLine("Missing parameter " + missingAppConfigParameters + " in application config file!");
                // No log file name exists yet at this point, so this message goes only to the
                // console.
                return 10;
            }

            // An empty LogDir skips creation and places the log in the current directory; a
            // creation failure ends the run with exit code 11.
            if ((logDir != "") && !Directory.Exists(logDir))
            {
                try
                {
                    Directory.CreateDirectory(logDir);
                }
                catch (Exception e)
                {
                    Console.WriteLine("ERROR: Could not create log directory \"" + logDir + "\"! " + Environment.NewLine + e);
                    return 11;
                }
            }

            // Ensures the directory ends with a separator so that plain concatenation below forms
            // a valid path.
            if (logDir.Length > 0 && !logDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                logDir = logDir + Path.DirectorySeparatorChar;
            };
            // The name is the app name, then "_", then day, month and four-digit year, "_", hour
            // without a leading zero, "_", minutes, "_", seconds, and ".log". A new file is made
            // each second-distinct run.
            appLogFile = logDir + System.IO.Path.GetFileNameWithoutExtension(appPath) + "_" + DateTime.Now.ToString("ddMMyyyy_H_mm_ss") + ".log";

            // Flags are matched exactly and case-sensitively; any other single argument is taken
            // as the task file path, and with no arguments the default name is kept.
            if (args.Length == 1)
            {
                if (args[0].Equals("/h") || args[0].Equals("-h") || args[0].Equals("--help"))
                {
                    PrintUsage();
                    return 0;
                }
                else if (args[0].Equals("/x") || args[0].Equals("-x") || args[0].Equals("--xml"))
                {
                    PrintXMLOptions();
                    return 0;
                }
                else
                    connPath = args[0];
            }
            else if (args.Length > 1)
            {
                // This is the first point where the log file is written, so the error is both
                // appended to it and echoed to the console.
                WriteLog(appLogFile, "ERROR: Too many arguments!");
                PrintUsage();
                return 12;
            }

            if (!System.IO.File.Exists(connPath))
            {
                WriteLog(appLogFile, "ERROR: Cannot locate xml settings file!");
                return 13;
            }

            // A stored value without the "CRP:" marker is treated as plain text. It is encrypted
            // and written back to the config file, while this run keeps using the plain value
            // already in ssAR_DB_password.
            SecureString ssAR_DB_password = ToSecureString(AR_DB_password);
            if (!ToInsecureString(ssAR_DB_password).Contains("CRP:"))
            {
                // Save encrypted password to app.config

                //Assign file path and load the config file.
                string configFile = AppDomain.CurrentDomain.GetData("APP_CONFIG_FILE").ToString();
                // The config file path comes from the app domain's APP_CONFIG_FILE data. The whole
                // file is loaded as XML so that one setting value can be rewritten in place.
                XmlDocument doc = new XmlDocument();
                doc.Load(configFile);

                //Get all nodes under the settings section node.
                XmlNode xNode = doc.SelectSingleNode("//AR_TaskHandler.Properties.Settings");
                // Looks for the setting element whose name attribute is "AR_DB_password" and
                // replaces the text of its first child, the value element. Other settings are left
                // as they are.
                if (xNode != null)
                {
                    foreach (XmlNode xChildNode in xNode.ChildNodes)
                    {
                        if (xChildNode.Attributes != null)
                        {
                            foreach (XmlAttribute attr in xChildNode.Attributes)
                            {
                                if (attr.Name == "name" && attr.Value == "AR_DB_password")
                                {
                                    xChildNode.FirstChild.InnerText = "CRP:" + EncryptString(ssAR_DB_password); // CRP = Crypted
                                }
                            }
                        }
                    }
                }
                // The document is saved even when no matching setting was found, in which case its
                // content is unchanged.
                doc.Save(configFile);
            }
            else
            {
                // Remove(0,4) strips the four-character "CRP:" marker before decrypting the base64
                // remainder.
                ssAR_DB_password = DecryptString(ToInsecureString(ssAR_DB_password).Remove(0,4));
            }

            connString = "Data Source=" + AR_DB_server + ";Initial Catalog=" + AR_DB_name + ";User ID=" + AR_DB_username + ";Password=" + ToInsecureString(ssAR_DB_password);
            try
            {
                // The connection is opened before the task file is read, so connection errors end
                // the run with exit code 20 before any task is parsed.
                using (SqlConnection SQLConn = new SqlConnection(connString))
                {
                    SQLConn.Open();

                    // Any deserialization error in the task file is thrown here and handled by the
                    // outer catch, which returns 20.
                    XmlSerializer serializer = new XmlSerializer(typeof(Tasks));
                    using (TextReader reader = new StreamReader(connPath))
                    {
                        Tasks tasks = (Tasks)serializer.Deserialize(reader);
                        if (tasks.LogFile != null)
                        {
                            // Log file directory exists?
                            string testDirectory = Path.GetDirectoryName(tasks.LogFile);
                            // The optional LogFile from the task file is resolved to an absolute
                            // path against the current directory. Its directory is created first
                            // if missing. If creation fails, newLogFile stays empty and the
                            // default log file is kept.
                            string newLogFile = "";
                            if ((testDirectory != "") && !Directory.Exists(testDirectory))
                            {
                                try
                                {
                                    // Create log dir, when it does not exist
                                    Directory.CreateDirectory(testDirectory);
                                    newLogFile = Path.IsPathRooted(tasks.LogFile) ? tasks.LogFile : Path.Combine(Directory.GetCurrentDirectory(), tasks.LogFile);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(e.StackTrace);
                                }
                                
                            }
                            else
                            {
                                newLogFile = Path.IsPathRooted(tasks.LogFile) ? tasks.LogFile : Path.Combine(Directory.GetCurrentDirectory(), tasks.LogFile);
                            }
                            if (newLogFile != "")
                            {
                                // The configured name is used as a format string with the current
                                // time as argument 0. For example, "run_{0:yyyyMMdd}.log" gets
                                // today's date, and other unescaped braces make string.Format
                                // throw.
                                appLogFile = string.Format(newLogFile, DateTime.Now);
                            }
                        }
                        // Tasks receives the already open connection. Perform runs inside this
                        // using block, so the connection stays open for every task and is closed
                        // only afterwards.
                        tasks.SQLconnector = SQLConn;
                        tasks.Perform();
                    }

                    SQLConn.Close();
                }
            }
            catch (Exception e)
            {
                // Any failure from connecting, parsing or performing tasks is logged with the full
                // exception text, and the run exits with code 20.
                WriteLog(appLogFile, "ERROR: " + e.ToString());
                Console.WriteLine(e.StackTrace);
                return 20;
            }

            return 0;
        }

        /// <summary>
        /// Opens the file in append mode on every call, creating it if needed, and closes it again.
        /// "START" and "END", matched case-insensitively, write banner lines. Any other text is
        /// written as the current time, a tab, then the text. The console echo can be turned off
        /// with toConsole.
        /// </summary>
        public static void WriteLog(string logFile, string strLogText, bool toConsole = true)
        {
            // Write the string to a file.
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(logFile, true))
            {
                if (strLogText.ToUpper() == "START")
                {
                    file.WriteLine("--------------------------- SCRIPT START ---------------------------");
                    file.WriteLine(DateTime.Now.ToString() + "\t" + "Script started");
                    if (toConsole)
                        Console.WriteLine(DateTime.Now.ToString() + "\t" + "Script started");
                }
                else if (strLogText.ToUpper() == "END")
                {
                    file.WriteLine(DateTime.Now.ToString() + "\t" + "Script finished");
                    file.WriteLine("--------------------------- SCRIPT END ---------------------------");
                    if (toConsole)
                        Console.WriteLine(DateTime.Now.ToString() + "\t" + "Script finished");
                }
                else
                {
                    file.WriteLine(DateTime.Now.ToString() + "\t" + strLogText);
                    if (toConsole)
                        Console.WriteLine(DateTime.Now.ToString() + "\t" + strLogText);
                }
            }
        }
    }
}
