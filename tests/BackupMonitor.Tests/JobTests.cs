/*
 * Tests each run BackupMonitor.exe as a separate process against a TdsServer listening on a free
 * loopback port and backed by a SQLite file in a fresh temporary folder. The constructor starts
 * the server, which creates the tables, writes config.ini and seeds one task row. Each test writes
 * dated log files, calls Run with command-line switches, and compares the single triggers row with
 * the expected values. Dispose stops the listener and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using SqlServer;
using Xunit;

namespace BackupMonitor.Tests
{
    // Runs the built BackupMonitor.exe under Mono, as a backup job does, in a folder of its own
    // with config.ini and a log folder, against the SQL Server stand-in, and reads the row back.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the folder exists when the
        /// constructor uses it.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("backupmonitor").FullName;
        private readonly TcpListener server;
        private readonly string connectionString;

        public JobTests()
        {
            string database = Path.Combine(folder, "dbBackupMonitor.db");
            // The database file does not exist yet, so Start creates it from dbBackupMonitor.sql.
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint
            // below.
            server = TdsServer.Start(database, 0);
            // The test reads and seeds the same SQLite file directly, without going through TDS.
            connectionString = "Data Source=" + database;
            string logs = Directory.CreateDirectory(Path.Combine(folder, "logs")).FullName;
            // Each setting is a label line followed by its value line. The server is given as
            // host,port. The server acknowledges every login without checking it, so the user and
            // password are not verified.
            File.WriteAllLines(Path.Combine(folder, "config.ini"), new[] { "Log folder:", logs, "SQL Server:", "127.0.0.1," + ((IPEndPoint)server.LocalEndpoint).Port, "User ID:", "monitor", "Password:", "YOUR_PASSWORD" });
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                // Task 3 belongs to equipment 1. The theory case with /equipment=2 expects a null
                // idtask.
                command.CommandText = "INSERT INTO tasks (idtask, idequipment) VALUES (3, 1)";
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Stores_the_trigger_the_task_and_the_ERR_lines_of_todays_log()
        {
            // Only the lines that begin with "ERR " are expected back, joined by ", ". "ERROR not
            // a match" and "INF ERR later" are left out.
            WriteLog(DateTime.Today, DateTime.Now, "INF start", "ERR disk full", "ERROR not a match", "ERR copy failed", "INF ERR later");

            // Task 3 is boxed as a long because SQLite returns integers as Int64.
            Assert.Equal((2L, (object)3L, "ERR disk full, ERR copy failed"), Run("/trigger=2 /equipment=1 /task=3"));
        }

        /// <summary>
        /// Expected outcomes: a missing or non-numeric trigger gives type 0; trigger 1 stores no
        /// text; when yesterday's file is the most recently written, or no log exists, the text is
        /// empty.
        /// </summary>
        [Theory]
        [InlineData("/trigger=1 /equipment=1 /task=3", "today", 1L, 3L, "")]
        [InlineData("/trigger=2 /equipment=2 /task=3", "today", 2L, null, "ERR disk full")]
        [InlineData("/equipment=1 /task=3", "today", 0L, 3L, "ERR disk full")]
        [InlineData("/trigger=x /equipment=1 /task=3", "today", 0L, 3L, "ERR disk full")]
        [InlineData("/trigger=2 /equipment=1 /task=3", "yesterday", 2L, 3L, "")]
        [InlineData("/trigger=2 /equipment=1 /task=3", null, 2L, 3L, "")]
        public void Switches_and_the_newest_log_decide_the_row(string switches, string newestLog, long type, object idtask, string textLog)
        {
            if (newestLog != null)
            {
                WriteLog(DateTime.Today, DateTime.Now.AddHours(-1), "INF start", "ERR disk full");
            }
            if (newestLog == "yesterday")
            {
                // This file's write time is later than today's file, which was set an hour back,
                // so it is the newest log.
                WriteLog(DateTime.Today.AddDays(-1), DateTime.Now, "ERR from yesterday");
            }

            Assert.Equal((type, idtask, textLog), Run(switches));
        }

        private void WriteLog(DateTime date, DateTime lastWrite, params string[] lines)
        {
            string path = Path.Combine(folder, "logs", "log " + date.ToString("yyyy-MM-dd") + ".txt");
            File.WriteAllLines(path, lines);
            // The write time is set after writing, because writing the file sets it to the current
            // time.
            File.SetLastWriteTime(path, lastWrite);
        }

        private (long, object, string) Run(string switches)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono") { WorkingDirectory = folder, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BackupMonitor.exe"));
            // Switches are split on single spaces, and each is added as its own argument without
            // quoting.
            foreach (string argument in switches.Split(' '))
            {
                start.ArgumentList.Add(argument);
            }
            // Makes Mono match file paths without regard to case or separator style.
            start.Environment["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                // Standard error is read to the end before WaitForExit, so a full pipe cannot
                // block the child process. Its text becomes the assertion message.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error);
            }
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT type, idtask, text_log FROM triggers";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // Exactly one row is expected. Each test gets a new database and calls Run
                    // once.
                    Assert.True(reader.Read());
                    (long, object, string) row = (reader.GetInt64(0), reader.IsDBNull(1) ? null : reader.GetValue(1), reader.GetString(2));
                    Assert.False(reader.Read());
                    return row;
                }
            }
        }
    }
}
