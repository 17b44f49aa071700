/*
 * Runs a Windows service whose one-shot timer starts a scheduling pass 500 ms after start and
 * again one minute after each pass ends. Each pass calls TaskManager.ExecuteTask. It loads the
 * task configuration and runs every enabled, verified task whose next run time has passed. It
 * records the task's status and new next run time, then saves the configuration. A volatile
 * Stopping flag links OnStop to the timer thread so that a stop keeps the timer from being
 * re-armed. Messages go to both the Application event log and log4net.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;
using ADReportingLib.Config;

namespace ActiveDirectoryToolkitService
{
    public class ActiveDirectoryToolkitService : ServiceBase
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private System.Timers.Timer ScheduleTimer;
        private EventLog eventLog;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Written by OnStart and OnStop and read in OnTimerTick, which runs on a timer thread.
        /// volatile makes the timer thread see the latest value.
        /// </summary>
        private volatile bool Stopping;
        private static int MilliSecondsInOneMinute = 60000;
        private static int MilliSecondsInOneHour = MilliSecondsInOneMinute * 60;

        /// <summary>
        /// One minute (60000 ms). It is used both to re-arm the timer and to compute the next run
        /// time that gets logged.
        /// </summary>
        private int ServiceInterval
        {
            get { return MilliSecondsInOneMinute; }
        }

        public ActiveDirectoryToolkitService()
        {
            this.InitializeComponent();
            this.ServiceName = ADReportingLib.Config.GlobalConfig.ServiceNameShort;
        }

        /// <summary>
        /// ServiceName is set first because the event source and the eventLog's Source are named
        /// after it. Any failure here, such as lacking rights to create a source, is logged only
        /// through log4net.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = ADReportingLib.Config.GlobalConfig.ServiceNameShort;
           

            try
            {
                this.components = new System.ComponentModel.Container();

                if (!EventLog.SourceExists(this.ServiceName))
                {
                        EventLog.CreateEventSource(this.ServiceName, "Application");
                }
                eventLog = new System.Diagnostics.EventLog();
                ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
                this.eventLog.Log = "Application";
                this.eventLog.Source = this.ServiceName;

                this.CanShutdown = true;
                ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        private void InitializeService()
        {
            try
            {
                using (Process p = Process.GetCurrentProcess())
                    p.PriorityClass = ProcessPriorityClass.Normal;

                // AutoReset is false, so each Start gives exactly one Elapsed event. The short 500
                // ms first interval lets OnStart return before any task work begins.
                ScheduleTimer = new System.Timers.Timer();
                ScheduleTimer.AutoReset = false;
                ScheduleTimer.Interval = 500;
                ScheduleTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimerTick);
                ScheduleTimer.Enabled = true;
                ScheduleTimer.Start();
            }
            catch(Exception ex)
            {
                LogEventError("Exception in " + System.Reflection.MethodBase.GetCurrentMethod().Name + ". " + ADReportingLib.Helper.GetExceptionDetails(ex));
            }
        }

        private void OnTimerTick(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                this.LogEvent("Starting service schedule.");
                Logger.Info("**********************************************************");
                Logger.Info(this.ServiceName + " : Running schedule.");
                // The timer stays off for the whole pass, so a long pass cannot overlap a second
                // tick.
                ScheduleTimer.Stop();
                ScheduleTimer.Enabled = false;
                ProcessScheduleTask(); 
            }
            catch (Exception ex)
            {
                LogEventError("Exception in " + System.Reflection.MethodBase.GetCurrentMethod().Name + ". " + ADReportingLib.Helper.GetExceptionDetails(ex));
            }
            // This is a separate try so that the timer is still re-armed when the pass above
            // throws. For example, a pass that starts at 10:00:00 and takes 20 s ends at 10:00:20,
            // so the next tick comes at about 10:01:20.
            try
            {
                // A stop during the pass leaves the timer off.
                if (Stopping) return;
                ScheduleTimer.Enabled = true;
                ScheduleTimer.Interval = this.ServiceInterval;
                ScheduleTimer.Start();
                LogNextSchedule();
            }
            catch (Exception ex)
            {
                LogEventError("Exception2 in " + System.Reflection.MethodBase.GetCurrentMethod().Name + ". " + ADReportingLib.Helper.GetExceptionDetails(ex));
            }
        }

        private void LogNextSchedule()
        {
            // The time is measured from after the restart, so the logged value is close to the
            // real tick time but not exact.
            DateTime NextRunTime = DateTime.Now.AddMilliseconds(this.ServiceInterval);
            Logger.Info(String.Format("Next sync schedule would run at [{0}]", NextRunTime)); 
        }

        private void ProcessScheduleTask()
        {
            // ExecuteTask turns errors inside its task loop into a failed result. An exception
            // from loading or saving the configuration instead reaches the catch in OnTimerTick.
            ADReportingLib.OperationResult result = TaskManager.ExecuteTask();

            if (result.Success)
            {
                Logger.Info("Tasks executed successfully.'");
            }
            else
            {
                Logger.Error(result.Message);
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Resetting the flag lets a stop followed by a start in the same process schedule
                // passes again.
                Stopping = false;
                this.InitializeService();
            }
            catch (Exception ex)
            {
                LogEventError("Exception in " + System.Reflection.MethodBase.GetCurrentMethod().Name + ". " + ADReportingLib.Helper.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Stopping the timer does not abort a tick already running; that schedule pass completes
        /// on its own thread and does not re-arm the timer.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                Stopping = true;
                if (ScheduleTimer != null)
                {
                    ScheduleTimer.Stop();
                }
            }
            catch (Exception ex)
            {
                LogEventError("Exception in " + System.Reflection.MethodBase.GetCurrentMethod().Name + ". " + ADReportingLib.Helper.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Writes through the static WriteEntry using the stored source name. If the event log
        /// write throws, the log4net line is skipped as well, and the error is swallowed so that
        /// logging never breaks the caller.
        /// </summary>
        private void LogEvent(string message)
        {
            try
            {
                System.Diagnostics.EventLog.WriteEntry(this.eventLog.Source, message, EventLogEntryType.Information);
                Logger.Info(message);
            }
            catch (Exception)
            {
            }
        }
        public void LogEventError(string message)
        {
            try
            {
                System.Diagnostics.EventLog.WriteEntry(this.eventLog.Source, message, EventLogEntryType.Error);
                Logger.Error(message);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Same as the string overload, but the message is built from the exception's details.
        /// </summary>
        public void LogEventError(Exception e)
        {
            try
            {
                string message = ADReportingLib.Helper.GetExceptionDetails(e);
                System.Diagnostics.EventLog.WriteEntry(this.eventLog.Source, message, EventLogEntryType.Error);
                Logger.Error(message);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Disposes the container created in InitializeComponent before the base ServiceBase
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }



    /// <summary>
    /// Performs one scheduling pass over the saved task list. Task state is changed in place and
    /// written back at the end.
    /// </summary>
    internal class TaskManager
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static ADReportingLib.OperationResult ExecuteTask()
        {
            ADReportingLib.OperationResult r = new ADReportingLib.OperationResult();
            // Loading happens outside the try, so a load failure propagates to the caller, and
            // nothing is saved.
            var taskConfig = ADReportingLib.Config.TaskConfig.Load();

            try
            {
                var updater = new ActiveDirectoryToolkit.Toolkit.Tools.UserAndComputerUpdater();
                foreach (var task in taskConfig.TaskList.Where(t => t.Enabled))
                {
                    var valid = task.Verify();
                    if (valid.Success)
                    {
                        // TryParse overwrites this default in both branches. When parsing fails it
                        // gives DateTime.MinValue, so an unparseable NextRunTime or StartAt makes
                        // the task due at once.
                        var NextRunTime = DateTime.MaxValue;
                        if (!String.IsNullOrEmpty(task.NextRunTime))
                        {
                            DateTime.TryParse(task.NextRunTime, out NextRunTime);
                        }
                        else
                        {
                            DateTime.TryParse(task.StartAt, out NextRunTime);
                        }

                        if (NextRunTime < DateTime.Now)
                        {
                            Logger.Info(String.Format("Running the task '{0}", task));
                            // LastRunTime is stamped before the update runs, so it is recorded
                            // even if the update fails.
                            task.LastRunTime = DateTime.Now.ToString(ADReportingLib.Config.GlobalConfig.SchedulerDateTimeFormat);
                            var taskRes = updater.BeginUpdateConsole(task);
                            if (taskRes.Success)
                            {
                                task.LastStatus = "Success";
                                Logger.Debug("Result: Success");
                            }
                            else
                            {
                                task.LastStatus = taskRes.Message;
                                Logger.Debug("Failed: " + taskRes.Message);
                            }
                            // Each branch counts from the current time, not from the scheduled
                            // time. For a Days task with RepeatAfter 2 that runs Monday at
                            // 10:00:30, the next run is Wednesday at 10:00:30.
                            switch (task.TimeType)
                            {
                                //Days
                                case ADReportingLib.Config.TaskTimeType.Days:
                                    task.NextRunTime = DateTime.Now.AddDays(task.RepeatAfter).ToString(ADReportingLib.Config.GlobalConfig.SchedulerDateTimeFormat);
                                    break;

                                //WeekOfDays
                                case ADReportingLib.Config.TaskTimeType.WeekOfDays:
                                    // Uses the previous NextRunTime if set, otherwise StartAt, and
                                    // takes the smallest day offset in the returned list. An empty
                                    // list makes Min throw, and a bad date makes Parse throw.
                                    // Either exception ends the loop through the outer catch.
                                    List<int> daysToEachDay = (!String.IsNullOrEmpty(task.NextRunTime)) ? ActiveDirectoryToolkit.Toolkit.Forms.NewScheduleTask.Next(DateTime.Parse(task.NextRunTime), task.Days) : ActiveDirectoryToolkit.Toolkit.Forms.NewScheduleTask.Next(DateTime.Parse(task.StartAt), task.Days);
                                    int daysleft = daysToEachDay.Min();
                                   
                                    task.NextRunTime = DateTime.Now.AddDays(daysleft).ToString(ADReportingLib.Config.GlobalConfig.SchedulerDateTimeFormat);
                                    break;
                                //Monthly
                                case ADReportingLib.Config.TaskTimeType.Monthly:
                                    // On 10 March, which has 31 days, daysLeftInCurrentMonth is
                                    // 21. With RepeatAfter 1 the task moves 22 days ahead, to 1
                                    // April at the current time of day.
                                    var TotalDayOfCurrentMonth = DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month);
                                    var daysLeftInCurrentMonth = TotalDayOfCurrentMonth - DateTime.Now.Day;
                                   
                                    task.NextRunTime = DateTime.Now.AddDays(daysLeftInCurrentMonth+task.RepeatAfter).ToString(ADReportingLib.Config.GlobalConfig.SchedulerDateTimeFormat);
                                    break;
                            }
                        }
                        else
                        {
                            Logger.Info(String.Format("Task skipped: {0}", task));
                        }
                    }
                    else
                    {
                        Logger.Error(String.Format("Error:{0}. Task skipped: {1}", valid.Message, task));
                    }
                }
                // Success is set only here, after every enabled task has been handled. An
                // exception skips the remaining tasks.
                r.Success = true;
            }
            catch (Exception e)
            {
                r.Message = ADReportingLib.Helper.GetExceptionDetails(e);
            }
            // Save runs after the catch, so status and next-run changes for tasks handled before a
            // failure are still stored.
            taskConfig.Save();
            return r;
        }
    }
}
