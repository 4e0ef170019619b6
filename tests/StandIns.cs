/*
 * Test fixture that starts a Python TDS server, loaded from the AR schema script, and Python's
 * smtpd debugging server on ports chosen when the fixture is built. Tests use it to make per-case
 * folders holding a copy of the build output with an edited config, run the program under Mono,
 * query the database and read the mails the SMTP server printed. The constructor sets the ports,
 * Root, AppDir and Work before any helper reads them. SMTP output builds up in smtpOut on a
 * background reader and is drained by Mails. Dispose kills both servers and removes Work.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace AR_TaskHandler.Tests
{
    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }

    /// <summary>
    /// Starts the SQL Server stand-in (stubs/tds_server.py with src/Sql/AR.sql) and Python's SMTP debugging server
    /// on free ports, and runs the built AR_TaskHandler.exe under Mono in a fresh folder per run.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const string Password = "ar_password";
        /// <summary>
        /// The first ancestor of the test binary folder that contains stubs/tds_server.py.
        /// </summary>
        public readonly string Root;
        /// <summary>
        /// Per-fixture temporary folder holding the database file and every case folder. Dispose
        /// deletes it.
        /// </summary>
        public readonly string Work;
        public readonly string AppDir;
        /// <summary>
        /// These are field initializers, so both ports are set before the constructor body passes
        /// them to the servers.
        /// </summary>
        public readonly int SqlPort = FreePort();
        public readonly int SmtpPort = FreePort();
        private readonly Process sql;
        private readonly Process smtp;
        /// <summary>
        /// Filled by the SMTP server's output handler on a background thread and drained by Mails,
        /// so every access locks on it.
        /// </summary>
        private readonly StringBuilder smtpOut = new StringBuilder();
        /// <summary>
        /// Incremented atomically, so concurrent NewCase calls get distinct folder numbers.
        /// </summary>
        private int runs;

        public StandIns()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Root = dir;
            // Climbs one directory at a time. TrimEnd removes a trailing separator so that
            // GetDirectoryName returns the parent and not the same folder.
            while (!File.Exists(Path.Combine(Root, "stubs", "tds_server.py")))
                Root = Path.GetDirectoryName(Root.TrimEnd(Path.DirectorySeparatorChar));
            // The program's build output of the same configuration as the tests, e.g. src/bin/Debug/net48.
            string build = dir.Substring(dir.LastIndexOf(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar) + 1);
            // With a base directory such as /r/tests/bin/Debug/net48/, LastIndexOf finds /bin/ and
            // the +1 skips its leading separator. build is then bin/Debug/net48/ and AppDir is
            // /r/src/bin/Debug/net48/.
            AppDir = Path.Combine(Root, "src", build);
            // The GUID in N format has no dashes, and it keeps separate fixture instances from
            // sharing a folder.
            Work = Path.Combine(Path.GetTempPath(), "ar_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Work);

            // Set by the SQL stub's stdout handler when a line contains "listening".
            var ready = new ManualResetEventSlim();
            // -u turns off Python's output buffering so the readiness line arrives at once. The
            // stub gets the port, the password, a database file inside Work and the schema script.
            sql = Start("python3", string.Format("-u \"{0}\" --port {1} --password {2} \"{3}\" \"{4}\"",
                Path.Combine(Root, "stubs", "tds_server.py"), SqlPort, Password, Path.Combine(Work, "ar.db"), Path.Combine(Root, "src", "Sql", "AR.sql")),
                line => { if (line.Contains("listening")) ready.Set(); });
            // DebuggingServer prints each message it receives to stdout. Every line is kept for
            // Mails.
            smtp = Start("python3", "-u -W ignore -m smtpd -n -c DebuggingServer 127.0.0.1:" + SmtpPort,
                line => { lock (smtpOut) smtpOut.AppendLine(line); });
            // Waits up to 30 seconds for the readiness line. The SMTP server prints none, so its
            // port is polled instead.
            Assert.True(ready.Wait(30000), "SQL Server stand-in did not start");
            WaitForPort(SmtpPort);
        }

        /// <summary>
        /// Both streams are read asynchronously so the child never blocks on a full pipe. Stdout
        /// lines go to onLine and stderr lines are echoed to the test's standard error. The null
        /// check skips the event raised when a stream closes.
        /// </summary>
        private static Process Start(string file, string args, Action<string> onLine)
        {
            var p = new Process { StartInfo = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            p.OutputDataReceived += (s, e) => { if (e.Data != null) onLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port, which is read back and released for
        /// the caller to bind later.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Tries to connect every 100 ms, up to 300 times (at least about 30 seconds), before
        /// throwing.
        /// </summary>
        private static void WaitForPort(int port)
        {
            for (int i = 0; i < 300; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("SMTP stand-in did not start");
        }

        /// <summary>
        /// Uses the host,port form for the server. The stub was started with the same password.
        /// </summary>
        public string ConnectionString => "Data Source=127.0.0.1," + SqlPort + ";Initial Catalog=AR;User ID=db_user;Password=" + Password;

        /// <summary>A fresh folder with a copy of the built program whose config points at the stand-in.</summary>
        public string NewCase()
        {
            // Cases go into folders case1, case2, and so on under Work. The program's top-level
            // files, but not subfolders, are copied into app. The case folder itself becomes the
            // working directory in Run.
            string dir = Path.Combine(Work, "case" + Interlocked.Increment(ref runs));
            string app = Path.Combine(dir, "app");
            Directory.CreateDirectory(app);
            foreach (string file in Directory.GetFiles(AppDir))
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            // The source App.config overwrites the built config, and its AR_DB_server setting is
            // then pointed at the stub.
            File.Copy(Path.Combine(Root, "src", "App.config"), ConfigFile(dir), true);
            SetSetting(dir, "AR_DB_server", "127.0.0.1," + SqlPort);
            return dir;
        }

        /// <summary>
        /// The config lives next to the copied exe, under the exe.config name that .NET loads.
        /// </summary>
        public static string ConfigFile(string dir) => Path.Combine(dir, "app", "AR_TaskHandler.exe.config");

        public static void SetSetting(string dir, string name, string value)
        {
            string config = File.ReadAllText(ConfigFile(dir));
            // Groups 1 and 2 keep the opening tags and the closing </value>, so only the text
            // between them changes. Only String settings whose value has no '<' match. If nothing
            // matches, the file is written back unchanged.
            config = Regex.Replace(config, "(<setting name=\"" + name + "\" serializeAs=\"String\">\\s*<value>)[^<]*(</value>)", "${1}" + value + "${2}");
            File.WriteAllText(ConfigFile(dir), config);
        }

        /// <summary>Runs AR_TaskHandler.exe under Mono in dir with the given arguments; returns its exit code and output.</summary>
        public (int Code, string Output) Run(string dir, params string[] args)
        {
            // Each argument is wrapped in double quotes so a path with spaces stays one argument.
            // Because the case folder is the working directory, a relative name like tasks.xml
            // resolves there.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "app", "AR_TaskHandler.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
            using (var p = Process.Start(info))
            {
                // Stderr is read asynchronously while stdout is read to the end on this thread, so
                // neither pipe can fill up and stall the child.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                // The limit is two minutes. The returned text is all of stdout followed by all of
                // stderr, not interleaved.
                Assert.True(p.WaitForExit(120000), "AR_TaskHandler did not finish");
                return (p.ExitCode, output + err.Result);
            }
        }

        /// <summary>Writes the task file (TaskItem elements) in dir and runs the program on it.</summary>
        public (int Code, string Output) RunTasks(string dir, string taskItems)
        {
            // The {SMTP} placeholder becomes SMTPserver, SMTPport and EmailFrom elements aimed at
            // the stub, so a task's mails show up in Mails.
            File.WriteAllText(Path.Combine(dir, "tasks.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Tasks xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\n"
                + taskItems.Replace("{SMTP}", "<SMTPserver>127.0.0.1</SMTPserver><SMTPport>" + SmtpPort + "</SMTPport><EmailFrom>ar@mail.example</EmailFrom>")
                + "\n</Tasks>");
            return Run(dir, "tasks.xml");
        }

        public int Exec(string sql)
        {
            using (var conn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                // Each call opens its own connection and returns the affected-row count.
                return cmd.ExecuteNonQuery();
            }
        }

        public List<object[]> Rows(string sql)
        {
            var rows = new List<object[]>();
            using (var conn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        // DBNull becomes null so tests can compare against plain values.
                        rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                    }
            }
            return rows;
        }

        /// <summary>The Process row that monitoring left for a task: iInserted (or iCurrent), iError and ilStatus.</summary>
        public object[] Monitoring(string name) =>
            Rows("SELECT iCount, iCurrent, iError, iInserted, ilStatus FROM Process WHERE sName = '" + name + "' ORDER BY ProcessId DESC").First();

        /// <summary>The messages the SMTP stand-in printed since the last call (waiting for the expected count): headers, and base64 parts decoded.</summary>
        public List<string> Mails(int expected = 0)
        {
            string text;
            // Polls every 100 ms, up to 100 times, until the buffer holds at least expected "END
            // MESSAGE" markers. With expected 0 it returns at once.
            for (int i = 0; i < 100 && Regex.Matches(Text(), "END MESSAGE").Count < expected; i++)
                Thread.Sleep(100);
            // Takes a snapshot and clears the buffer under one lock, so later lines belong to the
            // next call.
            lock (smtpOut)
            {
                text = smtpOut.ToString();
                smtpOut.Clear();
            }
            var mails = new List<string>();
            // Skip(1) drops the text before the first marker. Each block runs until the next
            // marker.
            foreach (string block in text.Split(new[] { "---------- MESSAGE FOLLOWS ----------" }, StringSplitOptions.None).Skip(1))
            {
                var sb = new StringBuilder();
                var base64 = new StringBuilder();
                foreach (string raw in block.Split('\n'))
                {
                    // Removes a b'...' or b"..." wrapper around a line.
                    string line = Regex.Replace(raw.Trim(), "^b['\"](.*)['\"]$", "$1");
                    // Consecutive base64-looking lines are gathered so a body split over several
                    // lines decodes as one piece.
                    if (Regex.IsMatch(line, "^[A-Za-z0-9+/]{4,}=*$"))
                        base64.Append(line);
                    else
                    {
                        // Any other line ends the run. The run is decoded first, which keeps the
                        // original order.
                        Flush(base64, sb);
                        sb.AppendLine(line);
                    }
                }
                Flush(base64, sb);
                mails.Add(sb.ToString());
            }
            return mails;
        }

        private string Text()
        {
            lock (smtpOut) return smtpOut.ToString();
        }

        private static void Flush(StringBuilder base64, StringBuilder sb)
        {
            // Decodes the gathered run as UTF-8. If it is not valid base64, such as a 6-character
            // run, the raw text is kept. Clearing lets the next run start empty.
            if (base64.Length == 0) return;
            try { sb.AppendLine(Encoding.UTF8.GetString(Convert.FromBase64String(base64.ToString()))); }
            catch (FormatException) { sb.AppendLine(base64.ToString()); }
            base64.Clear();
        }

        public void Dispose()
        {
            // Kills only servers still running. An IOException while deleting Work is ignored.
            foreach (var p in new[] { sql, smtp })
                if (!p.HasExited) p.Kill();
            try { Directory.Delete(Work, true); } catch (IOException) { }
        }
    }
}
