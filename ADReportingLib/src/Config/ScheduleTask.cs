/*
 * Holds a scheduled task's settings, with its run times kept as text, and checks through Verify
 * that the task names a directory and that its CSV file exists.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ADReportingLib.Config
{
    public enum TaskTimeType
    {
        Days,
        WeekOfDays,
        Monthly
    }

    /// <summary>
    /// A scheduled run of the user and computer updater: the CSV file it applies and the
    /// directory, with its credentials, that it applies it to.
    /// </summary>
    public class ScheduleTask
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Times are kept as strings; the tests write them with
        /// GlobalConfig.SchedulerDateTimeFormat.
        /// </summary>
        public string StartAt { get; set; }
        public string NextRunTime { get; set; }
        public string LastRunTime { get; set; }
        public string LastStatus { get; set; }
        public TaskTimeType TimeType { get; set; }
        public int RepeatAfter { get; set; }
        /// <summary>
        /// Week days used by WeekOfDays tasks; the list starts empty rather than null.
        /// </summary>
        public List<DayOfWeek> Days { get; set; } = new List<DayOfWeek>();
        public string DirectoryPath { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string CsvFile { get; set; }

        /// <summary>
        /// The directory is checked first, so a task lacking both reports only the directory; a
        /// null CsvFile makes File.Exists return false, and the message then ends after the colon.
        /// </summary>
        public OperationResult Verify()
        {
            var result = new OperationResult();
            if (String.IsNullOrEmpty(DirectoryPath))
            {
                result.Message = "No directory path";
            }
            else if (!File.Exists(CsvFile))
            {
                result.Message = "CSV file not found: " + CsvFile;
            }
            else
            {
                result.Success = true;
            }
            return result;
        }

        public override string ToString()
        {
            return String.Format("{0} ({1}, next run {2})", Name, TimeType, NextRunTime);
        }
    }
}
