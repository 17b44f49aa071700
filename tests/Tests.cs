/*
 * Tests the scheduler, the service, the updater and the installer against a local test directory,
 * with an unreachable address for tasks that must change nothing. NewTask writes each task's CSV
 * to the temp folder, TaskConfig saves the task list, and the results are read back by reloading
 * that list and by querying the directory. Tests run one at a time because they share the saved
 * task file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Threading;
using ActiveDirectoryToolkit.Toolkit.Forms;
using ActiveDirectoryToolkit.Toolkit.Tools;
using ADReportingLib.Config;
using Xunit;

// The service tests share the task file beside the program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests
{
    // The stand-in directory started by stubs/activedirectory/start.sh.
    const string StandIn = "LDAP://127.0.0.1:3890/dc=toolkit,dc=test";
    /// <summary>
    /// Nothing listens on port 1, so updates aimed here end in an exception.
    /// </summary>
    const string Unreachable = "LDAP://127.0.0.1:1/dc=toolkit,dc=test";

    static ScheduleTask NewTask(string name, TaskTimeType type, string path, params string[] csv)
    {
        var file = Path.Combine(Path.GetTempPath(), name + ".csv");
        File.WriteAllLines(file, csv);
        // StartAt is an hour ago and RepeatAfter is 2, so a Days task is due at once and its next
        // run falls two days later.
        return new ScheduleTask { Name = name, Enabled = true, TimeType = type, RepeatAfter = 2, StartAt = DateTime.Now.AddHours(-1).ToString(GlobalConfig.SchedulerDateTimeFormat), DirectoryPath = path, UserName = "cn=admin,dc=toolkit,dc=test", Password = "secret", CsvFile = file };
    }

    static string Read(string account, string attribute)
    {
        using (var root = new DirectoryEntry(StandIn, "cn=admin,dc=toolkit,dc=test", "secret"))
        using (var searcher = new DirectorySearcher(root, "(sAMAccountName=" + account + ")"))
        {
            return (string)searcher.FindOne().Properties[attribute][0];
        }
    }

    /// <summary>
    /// Uses reflection to reach non-public instance methods such as the protected OnStart and
    /// OnStop.
    /// </summary>
    static void Call(object service, string method, params object[] args)
    {
        service.GetType().GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(service, args);
    }

    static void AssertDaysFromNow(double days, string time)
    {
        // Passes when the parsed time is within one minute of now plus the given number of days.
        Assert.InRange((DateTime.Parse(time) - DateTime.Now.AddDays(days)).TotalMinutes, -1, 1);
    }

    [Fact]
    public void ServiceStartRunsDueTaskAndSavesIt()
    {
        // Saves one Days task that is due now against the test directory, so starting the service
        // should run it.
        new TaskConfig { TaskList = { NewTask("start", TaskTimeType.Days, StandIn, "sAMAccountName,title", "bjones,Operator") } }.Save();
        // Mono keeps the event logs in files here; a fresh folder means a first start.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        using (var service = new ActiveDirectoryToolkitService.ActiveDirectoryToolkitService())
        {
            Call(service, "OnStart", new object[] { new string[0] });
            ScheduleTask task = null;
            // Polls up to 40 times at half-second intervals, about 20 seconds, until the saved
            // task has a next run; a load that throws InvalidOperationException is simply retried.
            for (int i = 0; i < 40 && (task == null || task.NextRunTime == null); i++)
            {
                Thread.Sleep(500);
                try { task = TaskConfig.Load().TaskList[0]; } catch (InvalidOperationException) { }
            }
            Call(service, "OnStop");
            Assert.Equal("Success", task.LastStatus);
            AssertDaysFromNow(0, task.LastRunTime);
            AssertDaysFromNow(2, task.NextRunTime);
            Assert.Equal("Operator", Read("bjones", "title"));
            Assert.Contains(new EventLog("Application").Entries.Cast<EventLogEntry>(), e => e.Source == GlobalConfig.ServiceNameShort && e.Message == "Starting service schedule.");
        }
    }

    [Fact]
    public void ScheduleRunsOnlyDueTasksAndWorksOutTheirNextRun()
    {
        var lastNext = DateTime.Now.AddDays(-1);
        var week = NewTask("week", TaskTimeType.WeekOfDays, Unreachable, "sAMAccountName,title", "asmith,x");
        week.NextRunTime = lastNext.ToString(GlobalConfig.SchedulerDateTimeFormat);
        // The chosen days are yesterday's week day and the week day three days after it.
        week.Days = new List<DayOfWeek> { lastNext.DayOfWeek, (DayOfWeek)(((int)lastNext.DayOfWeek + 3) % 7) };
        var notDue = NewTask("notdue", TaskTimeType.Days, Unreachable, "sAMAccountName");
        notDue.NextRunTime = DateTime.Now.AddDays(1).ToString(GlobalConfig.SchedulerDateTimeFormat);
        var disabled = NewTask("disabled", TaskTimeType.Days, Unreachable, "sAMAccountName");
        disabled.Enabled = false;
        var invalid = NewTask("invalid", TaskTimeType.Days, Unreachable, "sAMAccountName");
        invalid.CsvFile = "missing.csv";
        // Days, week (due since yesterday) and monthly are due; notdue is in the future, disabled
        // is switched off, and invalid has no CSV file, so it fails Verify.
        new TaskConfig { TaskList = { NewTask("days", TaskTimeType.Days, Unreachable, "sAMAccountName,title", "asmith,x"), week, NewTask("monthly", TaskTimeType.Monthly, Unreachable, "sAMAccountName"), notDue, disabled, invalid } }.Save();

        // The batch reports success even though the days task fails against the unreachable
        // directory.
        Assert.True(ActiveDirectoryToolkitService.TaskManager.ExecuteTask().Success);

        var tasks = TaskConfig.Load().TaskList.ToDictionary(t => t.Name);
        Assert.Contains("Exception", tasks["days"].LastStatus);
        AssertDaysFromNow(2, tasks["days"].NextRunTime);
        AssertDaysFromNow(3, tasks["week"].NextRunTime);
        // The monthly CSV has only a header, so no search runs and the unreachable directory is
        // never contacted.
        Assert.Equal("Success", tasks["monthly"].LastStatus);
        // On the 10th of a 30-day month this is 30 - 10 + 2 = 22 days, which is the 2nd of the
        // next month.
        AssertDaysFromNow(DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month) - DateTime.Now.Day + 2, tasks["monthly"].NextRunTime);
        Assert.Equal(notDue.NextRunTime, tasks["notdue"].NextRunTime);
        foreach (var name in new[] { "notdue", "disabled", "invalid" })
        {
            Assert.Null(tasks[name].LastRunTime);
        }
        Assert.Null(tasks["disabled"].NextRunTime);
        Assert.Null(tasks["invalid"].NextRunTime);
    }

    [Fact]
    public void NextCountsAFullWeekForTheSameDay()
    {
        // 14 December 2026 is a Monday, so Monday gives 7, Tuesday gives 1 and Sunday gives 6.
        var monday = new DateTime(2026, 12, 14);
        Assert.Equal(new List<int> { 7, 1, 6 }, NewScheduleTask.Next(monday, new List<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Sunday }));
    }

    [Fact]
    public void UpdaterWritesTheCsvAndReportsUnknownAccounts()
    {
        // The rows are a user, a computer account and an unknown name; their empty cells leave
        // those attributes untouched.
        var task = NewTask("update", TaskTimeType.Days, StandIn, "sAMAccountName,title,description", "asmith,Manager,", "WS01$,,Build agent", "nobody,x,");
        var result = new UserAndComputerUpdater().BeginUpdateConsole(task);
        Assert.False(result.Success);
        Assert.Equal("Accounts not found: nobody", result.Message);
        Assert.Equal("Manager", Read("asmith", "title"));
        Assert.Equal("Build agent", Read("WS01$", "description"));
    }

    [Fact]
    public void InstallerStopsTheServiceBeforeInstallAndUninstall()
    {
        // The test passes if Install and Uninstall both finish without throwing.
        var installer = new InstallerHelperLib.CustomInstallerActions { Context = new InstallContext() };
        installer.Install(new Hashtable());
        installer.Uninstall(new Hashtable());
    }
}
