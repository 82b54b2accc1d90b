/*
 * Records one backup trigger in the database. Main fills the static fields in order: first from
 * the /trigger=, /equipment= and /task= switches, then from config.ini. The log folder from
 * config.ini is then searched for today's log, and any ERR lines in it are collected. The result
 * is inserted as a single row into the triggers table. The config must be read before the log
 * step, because the log step needs the folder it supplies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using BackupMonitor.My;

namespace BackupMonitor
{
    [StandardModule]
    internal static class App
    {
        /// <summary>
        /// Trigger type. It stays 0 when the switch is missing or not an integer, because TryParse
        /// writes 0 on failure. The value 1 stores an empty text_log.
        /// </summary>
        internal static int v_trigger;

        /// <summary>
        /// Equipment and task ids are kept as raw strings and stay null when their switch is
        /// absent.
        /// </summary>
        internal static string v_equipment;

        internal static string v_task;

        internal static string v_log;

        internal static string v_server;

        internal static string v_user;

        internal static string v_password;

        [STAThread]
        public static void Main()
        {
            string triggerSwitch = "/trigger=";
            string equipmentSwitch = "/equipment=";
            string taskSwitch = "/task=";
            foreach (string arg in MyProject.Application.CommandLineArgs)
            {
                // Only the prefix match ignores case; Remove works on the original arg, so the
                // value keeps its case.
                if (arg.ToLower().StartsWith(triggerSwitch))
                {
                    // Reuses triggerSwitch to hold the value; a second /trigger= switch would then be
                    // compared against that value, not the prefix.
                    triggerSwitch = arg.Remove(0, triggerSwitch.Length);
                    int.TryParse(triggerSwitch, out v_trigger);
                }
                else if (arg.ToLower().StartsWith(equipmentSwitch))
                {
                    v_equipment = arg.Remove(0, equipmentSwitch.Length);
                }
                else if (arg.ToLower().StartsWith(taskSwitch))
                {
                    v_task = arg.Remove(0, taskSwitch.Length);
                }
            }
            using (StreamReader streamReader = new StreamReader("config.ini"))
            {
                // Line counter starting at 1: line 2 of config.ini is the log folder, line 4 is
                // the database server, lines 6 and 8 are the database user and password, other
                // lines are ignored.
                byte lineNumber = 1;
                for (string line = streamReader.ReadLine(); line != null; line = streamReader.ReadLine())
                {
                    if (lineNumber == 2)
                    {
                        v_log = line;
                    }
                    else if (lineNumber == 4)
                    {
                        v_server = line;
                    }
                    else if (lineNumber == 6)
                    {
                        v_user = line;
                    }
                    else if (lineNumber == 8)
                    {
                        v_password = line;
                    }
                    // The checked byte throws OverflowException once the counter passes 255, so
                    // config.ini must have fewer than 255 lines.
                    lineNumber = checked((byte)(lineNumber + 1));
                }
            }
            DirectoryInfo directoryInfo = new DirectoryInfo(v_log);
            // Takes the most recently written file matching "log *.txt", or null when none exists.
            FileInfo fileInfo = directoryInfo.EnumerateFiles("log *.txt").OrderByDescending((FileInfo f) => f.LastWriteTime).FirstOrDefault();
            // For "log yyyy-MM-dd.txt", Remove(0, 4) drops "log " and Remove(10, 4) drops ".txt",
            // leaving the date. Names shorter than 14 characters throw.
            string logDate = fileInfo != null ? fileInfo.Name.Remove(0, 4).Remove(10, 4) : null;
            List<string> errorLines = new List<string>();
            // A null logDate never equals today's date, so with no log file errorLines stays
            // empty. An older newest file is also skipped.
            if (Operators.CompareString(logDate, DateAndTime.Now.ToString("yyyy-MM-dd"), false) == 0)
            {
                // FileShare.ReadWrite allows reading while another process still holds the log
                // open for writing.
                FileStream stream = new FileStream(v_log + "\\log " + logDate + ".txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using (StreamReader logReader = new StreamReader(stream))
                {
                    for (string logLine = logReader.ReadLine(); logLine != null; logLine = logReader.ReadLine())
                    {
                        // A line counts as an error only when its first space-separated token is
                        // exactly "ERR", compared case-sensitively.
                        if (Operators.CompareString(logLine.Split(new char[] { ' ' })[0], "ERR", false) == 0)
                        {
                            errorLines.Add(logLine);
                        }
                    }
                }
            }
            using (SqlConnection sqlConnection = new SqlConnection())
            {
                sqlConnection.ConnectionString = "Data Source=" + v_server + "; Initial Catalog=dbBackupMonitor; User ID=" + v_user + "; PWD=" + v_password;
                sqlConnection.Open();
                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    // For trigger 1, text_log is written as an empty string. Otherwise error lines
                    // are joined, so "ERR a" and "ERR b" become "ERR a, ERR b".
                    if (v_trigger == 1)
                    {
                        // The subquery yields NULL when no task matches both the task and the
                        // equipment id, so idtask receives NULL.
                        sqlCommand.CommandText = "INSERT INTO triggers (type, idtask, text_log) VALUES (@type, (SELECT idtask FROM tasks WHERE idtask = @task AND idequipment = @equipment), '')";
                    }
                    else
                    {
                        sqlCommand.CommandText = "INSERT INTO triggers (type, idtask, text_log) VALUES (@type, (SELECT idtask FROM tasks WHERE idtask = @task AND idequipment = @equipment), @text_log)";
                        sqlCommand.Parameters.AddWithValue("@text_log", string.Join(", ", errorLines.ToArray()));
                    }
                    sqlCommand.Parameters.AddWithValue("@type", v_trigger);
                    // Missing switches are sent as DBNull so the subquery compares against NULL.
                    sqlCommand.Parameters.AddWithValue("@task", (object)v_task ?? DBNull.Value);
                    sqlCommand.Parameters.AddWithValue("@equipment", (object)v_equipment ?? DBNull.Value);
                    sqlCommand.CommandType = CommandType.Text;
                    sqlCommand.Connection = sqlConnection;
                    sqlCommand.ExecuteNonQuery();
                }
                sqlConnection.Close();
            }
        }
    }
}
