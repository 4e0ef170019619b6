/*
 * Tests of the program's command line, config checks and task running through the fixture's Run
 * and RunTasks. Each checks the exit code and console output, and some also check the config file,
 * the log file or rows written by TaskItemQuery tasks. Exit codes covered: 0 for help and the
 * sample XML, 10 and 11 for bad settings, 12 and 13 for bad arguments, and 20 when a task fails.
 */
using System;
using System.IO;
using Xunit;

namespace AR_TaskHandler.Tests
{
    [Collection("stand-ins")]
    public class ProgramTests
    {
        private readonly StandIns s;
        public ProgramTests(StandIns standIns) { s = standIns; }

        [Fact]
        public void Help_and_xml_print_and_exit_0()
        {
            string dir = s.NewCase();
            var help = s.Run(dir, "--help");
            Assert.Equal(0, help.Code);
            Assert.Contains("Usage: AR_TaskHandler.exe {PathToXMLFile}", help.Output);

            // /x prints a sample task file that holds a TaskItemQuery calling sp_test_procedure.
            var xml = s.Run(dir, "/x");
            Assert.Equal(0, xml.Code);
            Assert.Contains("<TaskItem xsi:type=\"TaskItemQuery\">", xml.Output);
            Assert.Contains("<Query>sp_test_procedure</Query>", xml.Output);
        }

        [Fact]
        public void Argument_errors_exit_12_and_13()
        {
            string dir = s.NewCase();
            var two = s.Run(dir, "a.xml", "b.xml");
            Assert.Equal(12, two.Code);
            Assert.Contains("ERROR: Too many arguments!", two.Output);
            Assert.Contains("Usage:", two.Output);

            // A single argument naming a file that does not exist in the case directory.
            var missing = s.Run(dir, "no_such_tasks.xml");
            Assert.Equal(13, missing.Code);
            Assert.Contains("ERROR: Cannot locate xml settings file!", missing.Output);
        }

        [Fact]
        public void Settings_checks_exit_10_and_11()
        {
            string dir = s.NewCase();
            // Both settings are blanked. The run with --help still exits 10, so settings are
            // checked before arguments, and the message lists every missing name.
            StandIns.SetSetting(dir, "AR_DB_name", "");
            StandIns.SetSetting(dir, "AR_DB_username", "");
            var empty = s.Run(dir, "--help");
            Assert.Equal(10, empty.Code);
            Assert.Contains("Missing parameter \"AR_DB_name\", \"AR_DB_username\" in application config file!", empty.Output);

            dir = s.NewCase();
            File.WriteAllText(Path.Combine(dir, "afile"), "");
            // LogDir lies under an ordinary file, so the directory cannot be created.
            StandIns.SetSetting(dir, "LogDir", "afile/Log");
            var logDir = s.Run(dir, "--help");
            Assert.Equal(11, logDir.Code);
            Assert.Contains("ERROR: Could not create log directory", logDir.Output);
        }

        [Fact]
        public void Password_is_encrypted_on_first_run_and_used_on_the_next()
        {
            string dir = s.NewCase();
            s.Exec("CREATE TABLE pwd_runs (n int)");
            string tasks = "<TaskItem xsi:type=\"TaskItemQuery\"><Name>pwd</Name><Query>INSERT INTO pwd_runs VALUES (1)</Query></TaskItem>";

            // The first run rewrites AR_DB_password in the config file as a value starting CRP:,
            // with the plain password gone.
            Assert.Equal(0, s.RunTasks(dir, tasks).Code);
            string config = File.ReadAllText(StandIns.ConfigFile(dir));
            Assert.Contains("<value>CRP:", config);
            Assert.DoesNotContain(StandIns.Password, config);

            var second = s.RunTasks(dir, tasks);
            Assert.Equal(0, second.Code);
            // Two rows show that the second run used the stored value and logged in again.
            Assert.Equal(2, s.Rows("SELECT count(1) FROM pwd_runs")[0][0]);

            // The stand-in refuses another password, so a wrong one stops the run.
            StandIns.SetSetting(dir, "AR_DB_password", "wrong");
            var wrong = s.RunTasks(dir, tasks);
            Assert.Equal(20, wrong.Code);
            Assert.Contains("Login failed", wrong.Output);
        }

        [Fact]
        public void Task_run_in_order_skips_disabled_and_logs_a_failure_with_exit_20()
        {
            string dir = s.NewCase();
            s.Exec("CREATE TABLE run_order (step nvarchar(20))");
            // Task 'off' is disabled, and Enabled also accepts 1. 'broken' fails and 'after' never
            // runs, so a failure stops the remaining tasks. LogFile is date-formatted like the
            // other paths.
            var run = s.RunTasks(dir, @"
  <LogFile>logs/run_{0:yyyyMMdd}.log</LogFile>
  <TaskItem xsi:type=""TaskItemQuery""><Name>first</Name><Query>INSERT INTO run_order VALUES ('first')</Query></TaskItem>
  <TaskItem xsi:type=""TaskItemQuery""><Name>off</Name><Enabled>false</Enabled><Query>INSERT INTO run_order VALUES ('off')</Query></TaskItem>
  <TaskItem xsi:type=""TaskItemQuery""><Name>second</Name><Enabled>1</Enabled><Query>INSERT INTO run_order VALUES ('second')</Query></TaskItem>
  <TaskItem xsi:type=""TaskItemQuery""><Name>broken</Name><Query>SELECT * FROM no_such_table</Query></TaskItem>
  <TaskItem xsi:type=""TaskItemQuery""><Name>after</Name><Query>INSERT INTO run_order VALUES ('after')</Query></TaskItem>");

            Assert.Equal(20, run.Code);
            var rows = s.Rows("SELECT step FROM run_order ORDER BY rowid");
            Assert.Equal(new[] { "first", "second" }, rows.ConvertAll(r => (string)r[0]));
            string log = File.ReadAllText(Path.Combine(dir, "logs", "run_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
            // The log holds the exception type and its message.
            Assert.Contains("ERROR: System.Data.SqlClient.SqlException", log);
            Assert.Contains("no such table: no_such_table", log);
        }

        [Fact]
        public void Query_with_typed_parameters_and_stored_procedure()
        {
            string dir = s.NewCase();
            s.Exec("CREATE TABLE query_target (name nvarchar(50), qty int, price decimal(18,2), due datetime, flag bit)");
            s.Exec("CREATE PROCEDURE sp_test_procedure @Par01 nvarchar(50), @Par02 int = 5 AS BEGIN INSERT INTO query_target (name, qty) VALUES (@Par01, @Par02); END");
            // Each xsi:type sets the value's type: a string with a quote and a comma, a negative
            // int, a decimal, a dateTime and a boolean. The procedure gets Par01 without the @,
            // and its @Par02 falls back to its default of 5.
            var run = s.RunTasks(dir, @"
  <TaskItem xsi:type=""TaskItemQuery"">
    <Name>text</Name>
    <Query>INSERT INTO query_target VALUES (@name, @qty, @price, @due, @flag)</Query>
    <Parameter><Key>@name</Key><Value xsi:type=""xsd:string"">O'Brien, Ltd</Value></Parameter>
    <Parameter><Key>@qty</Key><Value xsi:type=""xsd:int"">-3</Value></Parameter>
    <Parameter><Key>@price</Key><Value xsi:type=""xsd:decimal"">1234.56</Value></Parameter>
    <Parameter><Key>@due</Key><Value xsi:type=""xsd:dateTime"">2026-03-04T05:06:07</Value></Parameter>
    <Parameter><Key>@flag</Key><Value xsi:type=""xsd:boolean"">true</Value></Parameter>
  </TaskItem>
  <TaskItem xsi:type=""TaskItemQuery"">
    <Name>proc</Name>
    <Query>sp_test_procedure</Query>
    <QueryType>StoredProcedure</QueryType>
    <Parameter><Key>Par01</Key><Value xsi:type=""xsd:string"">StrValue</Value></Parameter>
  </TaskItem>");

            Assert.Equal(0, run.Code);
            var rows = s.Rows("SELECT name, qty, price, due, flag FROM query_target ORDER BY rowid");
            // The bit column reads back as 1.
            Assert.Equal(new object[] { "O'Brien, Ltd", -3, 1234.56m, new DateTime(2026, 3, 4, 5, 6, 7), 1 }, rows[0]);
            // Columns the procedure does not set stay NULL.
            Assert.Equal(new object[] { "StrValue", 5, null, null, null }, rows[1]);
        }
    }
}
