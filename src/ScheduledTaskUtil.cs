/*
 * Creates, queries, starts, stops, postpones and deletes Windows Task Scheduler jobs in one fixed
 * folder, through the TaskScheduler COM interop. Each operation builds its own TaskSchedulerClass,
 * connects to the local service when it is not already connected, looks up the folder and then the
 * named task, and most of them swallow failures by returning false or doing nothing. The Create
 * methods work out a start time, check the target executable, and pass everything to createTask.
 * createTask builds the definition, chooses the trigger and settings from the trigger type, the
 * task name and the argument text, and registers the task with create-or-update semantics. Every
 * start and end boundary goes through getLocalizedDateString, so the scheduler always receives ISO
 * 8601 text whatever the thread culture.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using Microsoft.Win32;
using HP.SUDFClient.Common;
using Application = System.Windows.Application;
using FileInfo = System.IO.FileInfo;
using System.Threading;
using TaskScheduler;

namespace MitaLia
{
    /// <summary>
    /// Holds only static members; the single mutable field is _CustomArgument, and every call opens
    /// its own scheduler connection.
    /// </summary>
    class ScheduledTaskUtil
    {
        /// <summary>
        /// Task Scheduler's TASK_CREATE_OR_UPDATE value, which is create (2) plus update (4), so
        /// registering a name that already exists replaces its definition instead of failing.
        /// </summary>
        private const int TaskCreateOrUpdate = 6;
        /// <summary>
        /// All jobs built here run MitaLia.exe from this folder under the 32-bit Program Files
        /// path. createTask also uses the exe's parent folder as the working directory.
        /// </summary>
        private static string _workingDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"HP\HP Support Framework\Resources\MitaLia");
        /// <summary>
        /// When non-empty, this replaces the two-hour logon delay of the /SetTaskbarTask job, so it
        /// must be an ISO 8601 duration such as PT30M.
        /// </summary>
        private static string _CustomArgument;
        
        static void connectSched(TaskSchedulerClass tasks)
        {
            // Four nulls connect to the local machine's scheduler as the current user, with no
            // domain or password.
            tasks.Connect(null, null, null, null);
        }

        //Verify the task exists or not.
        internal static bool DoesDORDALIOTaskExist(string taskName)
        {
            // Checks the same fixed folder the other methods use, and any error during the lookup
            // counts as absent.
            return DoesTaskExist(taskName, "\\HP\\HP Support Assistant");
        }

        /// <summary>
        /// Returns true only when both the folder and the named task are found. The scheduler
        /// reports a missing folder or task by throwing, and the catch turns that into false, as it
        /// does for a failed connection.
        /// </summary>
        internal static bool DoesTaskExist(string strName, string taskFolder)
        {
            try
            {
                TaskSchedulerClass sc = new TaskSchedulerClass();
                if (!sc.Connected)
                {
                    connectSched(sc);
                }

                ITaskFolder hpFolder = sc.GetFolder(taskFolder);
                if (hpFolder != null)
                {
                    IRegisteredTask hpTask = hpFolder.GetTask(strName);
                    if (hpTask != null)
                    {
                        return true;
                    }
                }
                
                return false;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Acts only on a task that is Running or Queued; Ready, Disabled or missing tasks are left
        /// alone. All errors are swallowed, so the DeleteTask fallback can call this
        /// unconditionally.
        /// </summary>
        internal static void StopTask(string strName)
        {
            try
            {
                TaskSchedulerClass sc = new TaskSchedulerClass();
                if (!sc.Connected)
                {
                    connectSched(sc);
                }
                ITaskFolder hpAgentFolder = null;
                hpAgentFolder = sc.GetFolder("\\HP\\HP Support Assistant");
                if (hpAgentFolder != null)
                {
                    IRegisteredTask sTask = hpAgentFolder.GetTask(strName);
                    if (sTask != null)
                    {
                        if (sTask.State == TaskState.Running || sTask.State == TaskState.Queued)
                        {
                            // The flags argument of Stop is reserved and must be 0.
                            sTask.Stop(0);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only after Run has been issued for a task in the Ready or Queued state; a
        /// task that is Running or Disabled returns false without an attempt.
        /// </summary>
        internal static bool StartTask(string strName)
        {
            try
            {
                TaskSchedulerClass sc = new TaskSchedulerClass();
                if (!sc.Connected)
                {
                    connectSched(sc);
                }
                ITaskFolder hpAgentFolder = null;
                hpAgentFolder = sc.GetFolder("\\HP\\HP Support Assistant");
                if (hpAgentFolder != null)
                {
                    IRegisteredTask sTask = hpAgentFolder.GetTask(strName);
                    if (sTask != null)
                    {
                        if (sTask.State == TaskState.Ready || sTask.State == TaskState.Queued)
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("Get user SID", LogUtil.IndentType.None);
                            }

                            // Starts the task with no parameters and discards the running-task
                            // handle, so true means the request was accepted, not that the program
                            // finished.
                            sTask.Run(null);
                            return true;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Task can't run because " + ex.Message, LogUtil.IndentType.None);
                }
            }
            return false;
        }


        /// <summary>
        /// Deletes through COM only when the task is found. Any exception, including a missing
        /// folder or task, switches to the SCHTASKS command line instead.
        /// </summary>
        internal static void DeleteTask(string strName)
        {
            try
            {
                TaskSchedulerClass sc = new TaskSchedulerClass();
                if (!sc.Connected)
                {
                    connectSched(sc);
                }
                ITaskFolder hpAgentFolder = sc.GetFolder("\\HP\\HP Support Assistant");
                if (hpAgentFolder != null && hpAgentFolder.GetTask(strName) != null)
                {
                    hpAgentFolder.DeleteTask(strName, 0);
                }
            }
            catch
            {
                // Removes double quotes so the name cannot close the quoted /TN value early; for
                // example, Foo"Bar becomes FooBar.
                string safeName = (strName ?? string.Empty).Replace("\"", string.Empty);
                ProcessStartInfo RemovePsi = new ProcessStartInfo();
                RemovePsi.FileName = Path.Combine(Environment.GetEnvironmentVariable("windir"), @"system32\SCHTASKS.exe");
                // /F suppresses the confirmation prompt, which matters because the process is
                // hidden and could never answer one.
                RemovePsi.Arguments = "/Delete /TN \"\\HP\\HP Support Assistant\\" + safeName + "\" /F";
                RemovePsi.CreateNoWindow = true;
                RemovePsi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process removeTaskProcess = new Process())
                {
                    removeTaskProcess.StartInfo = RemovePsi;
            
                    removeTaskProcess.Start();
                    // Blocks until SCHTASKS exits, so the stop below runs after the delete
                    // attempt; the exit code is not read, and exceptions thrown inside this catch
                    // leave the method.
                    removeTaskProcess.WaitForExit();
                    //stop task
                    StopTask(strName);
                }


            }
        }
        /// <summary>
        /// Connecting and opening the root folder are not inside a try, so failures there reach the
        /// caller. Only the trigger rewrite is guarded and logged.
        /// </summary>
        internal static void PostponeTask(string taskName, TimeSpan timeToPostpone)
        {
            TaskSchedulerClass sc = new TaskSchedulerClass();
            if (!sc.Connected)
            {
                connectSched(sc);
            }
            ITaskFolder rootFolder = sc.GetFolder("\\");
            ITaskFolder taskFolder = null;
            try
            {
                // GetFolder throws when the path does not exist, so the catch creates the folder;
                // taskFolder is the target of the re-registration below.
                taskFolder = rootFolder.GetFolder("\\HP\\HP Support Assistant");
            }
            catch
            {
                taskFolder = rootFolder.CreateFolder("\\HP\\HP Support Assistant", null);
            }

            try
            {
                ITaskFolder hpFolder = sc.GetFolder("\\HP\\HP Support Assistant");
                if (hpFolder != null)
                {
                    IRegisteredTask hpTask = hpFolder.GetTask(taskName);
                    if (hpTask != null)
                    {
                        ITaskDefinition taskDefinition = hpTask.Definition;
                        // The scheduler's trigger collection is 1-based, so index 1 is the first
                        // trigger, and the count check keeps a task with no triggers from
                        // throwing.
                        if (taskDefinition.Triggers.Count > 0)
                        {
                            // Parses the stored StartBoundary, adds the delay and formats it
                            // again. For example, a first trigger at 09:00:00 postponed by 90
                            // minutes is written back as 10:30:00; the end boundary and any other
                            // triggers stay as they were.
                            taskDefinition.Triggers[1].StartBoundary = getLocalizedDateString(getLocalizedDate(taskDefinition.Triggers[1].StartBoundary).Add(timeToPostpone));
                            // Replaces the stored task, reusing its principal's UserId with a
                            // group logon and no password.
                            taskFolder.RegisterTaskDefinition(taskName, taskDefinition, TaskCreateOrUpdate, taskDefinition.Principal.UserId, null, TaskLogonType.Group, "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in PostponeTask: " + ex.Message, LogUtil.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Creates a one-time job that runs MitaLia.exe with "Reboot" hoursToPostpone hours from
        /// now. A value of 1.5 gives a start 90 minutes ahead.
        /// </summary>
        internal static void CreateRebootTask(double hoursToPostpone)
        {
            string strExePath = System.IO.Path.Combine(_workingDir, @"MitaLia.exe");
            string strExeArgs = "Reboot";
            // The start is computed from the current local time.
            string StartTime = getLocalizedDateString(getLocalizedDate().AddHours(hoursToPostpone));

            // The task is created only when both the signature check and the path check pass;
            // otherwise nothing happens and no error is raised.
            if (FileValidator.VerifyHPSignature(strExePath) && FileValidator.VerifyFilePath(strExePath))
            {
                // The day mask of 0 has no effect on a time trigger. "Reboot" matches none of the
                // argument tests in createTask, so the job runs as SYSTEM at the highest run level
                // and ends eight years from now.
                createTask(true, SharedCommon.REBOOT_TASK_NAME, "Some operation need to reboot system", StartTime, 0, TaskTriggerType.Time, strExePath, strExeArgs);
            }
        }

        /// <summary>
        /// Does nothing when the client string contains "DORDALIO".
        /// </summary>
        internal static void CreateHPAnalysisTask()
        {
            if (SharedCommon.Client.Contains("DORDALIO"))
            {
                return;
            }

            string strExePath = System.IO.Path.Combine(_workingDir, @"MitaLia.exe");
            // Builds ten quoted arguments: positions three, four and eight are empty and the last
            // is the literal w, so the receiving program depends on this exact order.
            string strExeArgs = string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\" \"{6}\" \"{7}\" \"{8}\" \"w\"", SharedCommon.Locale, SharedCommon.SerialNumberToScan, "", "", SharedCommon.Client, SharedCommon.OptinString, SharedCommon.InstallLevel, "", SharedCommon.ShowPopup);
            DateTime startTime = getLocalizedDate();

            // When the task is not registered yet, the first run moves to the next day; otherwise
            // the existing schedule is replaced for today.
            if (!DoesDORDALIOTaskExist(SharedCommon.Analysis_TASK_NAME))
            {
                startTime = startTime.AddDays(1);
            }

            // Keeps the date but sets the hour from ScanTimeSetting, with minutes and seconds at
            // zero. For example, with no existing task and a setting of "10", the start is
            // tomorrow at 10:00:00. A setting outside 0–23 throws here, and this method has no
            // catch.
            string StartTime = getLocalizedDateString(new System.DateTime(startTime.Year, startTime.Month, startTime.Day,  Convert.ToInt32(SharedCommon.ScanTimeSetting), 0, 0));

            if (FileValidator.VerifyHPSignature(strExePath) && FileValidator.VerifyFilePath(strExePath))
            {

                //create the new task
                createTask(true, SharedCommon.Analysis_TASK_NAME, "", StartTime, getScanDayOfWeekMask(), TaskTriggerType.Weekly, strExePath, strExeArgs);
            }
        }

        internal static void CreateInstantTask(string path, string taskName, string taskParams, bool isAdmin = false)
        {
            //this is to get the scriptblock scheduled to start immediately
            string StartTime = getLocalizedDateString(getLocalizedDate().AddHours(-1));
            // The task name also serves as the description. Because the start lies in the past and
            // createTask enables StartWhenAvailable for time triggers, the scheduler can run the
            // job as soon as it is registered. isAdmin only changes the account for the argument
            // or path cases tested in createTask.
            createTask(isAdmin, taskName, taskName, StartTime, 0, TaskTriggerType.Time, path, taskParams);
        }


        /// <summary>
        /// Only the Running state counts, so a Queued task reports false here even though StopTask
        /// would stop it.
        /// </summary>
        internal static bool IsTaskRunning(string taskName)
        {
            try
            {
                TaskSchedulerClass sc = new TaskSchedulerClass();
                if (!sc.Connected)
                {
                    connectSched(sc);
                }
                ITaskFolder hpAgentFolder = null;
                hpAgentFolder = sc.GetFolder("\\HP\\HP Support Assistant");
                if (hpAgentFolder != null)
                {
                    IRegisteredTask sTask = hpAgentFolder.GetTask(taskName);
                    if (sTask != null)
                    {
                        if (sTask.State == TaskState.Running)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps the 0–6 setting to the scheduler's DaysOfWeek bits, where 0x01 is Sunday and 0x40
        /// is Saturday; for example, 5 gives 0x20, which is Friday.
        /// </summary>
        static Int16 getScanDayOfWeekMask()
        {
            switch (SharedCommon.ScanDayofWeekSetting)
            {
                case 0 :
                    return 0x01;
                case 1:
                    return 0x02;
                case 2:
                    return 0x04;
                case 3:
                    return 0x08;
                case 4:
                    return 0x10;
                case 5:
                    return 0x20;
                case 6:
                    return 0x40;
                default:
                    // Any other setting falls back to 0x08, the same as 3, which is Wednesday.
                    return 0x08;
            }
        }

        /// <summary>
        /// Returns the current local time, and never throws for lack of culture handling because
        /// the catch repeats the plain conversion.
        /// </summary>
        static DateTime getLocalizedDate()
        {
            try
            {

                // Culture names such as ar-SA start with "ar". For them the value is rebuilt from
                // its fields, which drops fractions of a second, so 14:05:09.734 becomes 14:05:09.
                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTime dt = DateTime.Now;
                    DateTimeFormatInfo dateFormat = new CultureInfo("en-US", false).DateTimeFormat;
                    return Convert.ToDateTime(new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second), dateFormat);
                }
                else
                {
                    // Converting a DateTime to DateTime returns it unchanged and ignores the
                    // culture argument, so milliseconds are kept on this path.
                    return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
                }
            }
            catch (Exception)
            {
                return Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));
            }
        }
        
        /// <summary>
        /// Same handling as the parameterless overload, applied to a given value instead of the
        /// current time.
        /// </summary>
        static DateTime getLocalizedDate(DateTime date)
        {
            try
            {

                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTime dt = date;
                    DateTimeFormatInfo dateFormat = new CultureInfo("en-US", false).DateTimeFormat;
                    return Convert.ToDateTime(new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second), dateFormat);
                }
                else
                {
                    return Convert.ToDateTime(date, new CultureInfo("en-US"));
                }
            }
            catch (Exception)
            {
                return Convert.ToDateTime(date, new CultureInfo("en-US"));
            }
        }

        /// <summary>
        /// Under an "ar" culture, the string is parsed first with the thread culture; otherwise it
        /// is parsed with en-US. If either parse throws, the catch retries with en-US and lets a
        /// second failure reach the caller.
        /// </summary>
        internal static DateTime getLocalizedDate(string dateTimeStr)
        {
            try
            {

                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTime dt = Convert.ToDateTime(dateTimeStr);
                    DateTimeFormatInfo dateFormat = new CultureInfo("en-US", false).DateTimeFormat;
                    return Convert.ToDateTime(new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second), dateFormat);
                }
                else
                {
                    return Convert.ToDateTime(dateTimeStr, new CultureInfo("en-US"));
                }
            }
            catch (Exception)
            {
                return Convert.ToDateTime(dateTimeStr, new CultureInfo("en-US"));
            }
        }

        /// <summary>
        /// Both branches format with en-US, so the fixed pattern always uses the Gregorian calendar
        /// and ASCII separators, which scheduler boundaries need even when the thread culture's
        /// calendar differs. For example, 2:05:09 PM prints with T14:05:09.
        /// </summary>
        internal static string getLocalizedDateString(System.DateTime dt)
        {
            try
            {

                if (Thread.CurrentThread.CurrentCulture.ToString().StartsWith("ar"))
                {
                    DateTimeFormatInfo dateFormat = new CultureInfo("en-US", false).DateTimeFormat;   
                    return dt.ToString("yyyy-MM-ddTHH:mm:ss", dateFormat);
                }
                else
                {
                    return dt.ToString("yyyy-MM-ddTHH:mm:ss", new CultureInfo("en-US"));
                }
            }
            catch (Exception)
            {
                // When formatting throws, only the date part is kept, so the string ends in
                // T00:00:00.
                return dt.Date.ToString("yyyy-MM-ddTHH:mm:ss", new CultureInfo("en-US"));
            }
        }

        /// <summary>
        /// Pads a one-digit result with a leading zero: 7 gives "07", 12 gives "12", and -5 stays
        /// "-5" because it is already two characters.
        /// </summary>
        static string convertDouble(int iVal)
        {
            string s = iVal.ToString();
            if (!string.IsNullOrEmpty(s))
            {
                if (s.Length == 1)
                {
                    return "0" + s;
                }
                else
                {
                    return s;
                }
            }
            else
            {
                return "00";
            }
        }

        /// <summary>
        /// Builds, configures and registers a complete task. The trigger type selects the trigger
        /// block, and the substrings GetPackages, SetSchedule and "/L Analysis", the name "First
        /// Boot" and the updater path adjust the limits and the account. All errors are only
        /// logged, so callers get no signal of failure.
        /// </summary>
        static void createTask(bool isAdmin, String strName, String strDescription, String strStartTime, Int16 shrDOW, TaskTriggerType trigType, String strExePath, String strExeArgs)
        {
            try
            {
                TaskSchedulerClass sc = new TaskSchedulerClass();
                DateTime currentData = getLocalizedDate();
                // By default every trigger ends eight years after registration; the branches below
                // shorten or lengthen this.
                string EndTime = getLocalizedDateString(currentData.AddYears(8));

                //connect to service
                connectSched(sc);

                //Create task type
                ITaskDefinition taskDef = sc.NewTask(0);

                taskDef.Settings.WakeToRun = false;

                if(strExeArgs.Contains("/SetSchedule"))
                {
                    EndTime = getLocalizedDateString(currentData.AddYears(8));
                }

                //default value
                if (strExeArgs.Contains("/GetPackages"))
                {
                    // Jobs with /GetPackages in their arguments expire two hours after
                    // registration and are force-stopped after one minute.
                    EndTime = getLocalizedDateString(currentData.AddHours(2));
                    taskDef.Settings.AllowHardTerminate = true;
                    taskDef.Settings.ExecutionTimeLimit = "PT1M"; //limit the schedule task to 1 minute for script when schedule for first boot
                }
                else
                {
                    // The ISO 8601 duration PT24H lets every other job run for up to 24 hours
                    // before the scheduler stops it.
                    taskDef.Settings.ExecutionTimeLimit = "PT24H"; //limit the schedule task to 24 hours
                }
                taskDef.Settings.StopIfGoingOnBatteries = false;
                taskDef.Settings.DisallowStartIfOnBatteries = false;
                // Starts at the highest run level; the registration step lowers this to LUA for
                // some non-admin cases.
                taskDef.Principal.RunLevel = TaskRunLevel.Highest;
                taskDef.RegistrationInfo.Author = "Example Corp.";
                taskDef.RegistrationInfo.Date = getLocalizedDateString(getLocalizedDate());
                taskDef.RegistrationInfo.Description = strDescription;
                // V2 compatibility is needed for the settings and trigger properties set below.
                taskDef.Settings.Compatibility = TaskCompatibility.V2;
                taskDef.Settings.StartWhenAvailable = true;
                taskDef.Settings.Enabled = true;
                
                IActionCollection actionCollection = taskDef.Actions;
                IAction action = actionCollection.Create(TaskActionType.Execute);
                IExecAction execAction = (IExecAction)action;

                execAction.Id = @"Action";
                execAction.Path = strExePath;
                execAction.Arguments = strExeArgs;
                // The working directory is the folder that contains the executable.
                execAction.WorkingDirectory = Directory.GetParent(strExePath).FullName;

                switch (trigType)
                {
                    //Create Trigger
                    case TaskTriggerType.Time:
                        {
                            ITimeTrigger timeTrigger = (ITimeTrigger)taskDef.Triggers.Create(trigType);
                            timeTrigger.Id = "Time";
                            timeTrigger.StartBoundary = strStartTime;
                            timeTrigger.EndBoundary = EndTime;
                            // Matched by file name, the updater's time trigger ends eight hours
                            // after now instead of the default.
                            if (strExePath.Contains("HPSSFUpdater.exe"))
                            {
                                timeTrigger.EndBoundary = getLocalizedDateString(currentData.AddHours(8));
                            }
                            taskDef.Settings.RunOnlyIfIdle = false;
                            taskDef.Settings.IdleSettings.RestartOnIdle = false;
                            taskDef.Settings.IdleSettings.StopOnIdleEnd = false;
                            break;
                        }
                    case TaskTriggerType.Weekly:
                        {
                            IWeeklyTrigger weeklyTrigger = (IWeeklyTrigger)taskDef.Triggers.Create(trigType);
                            weeklyTrigger.Id = "Weekly";
                            // A bit mask from getScanDayOfWeekMask. Only one day is ever set by the shown
                            // callers.
                            weeklyTrigger.DaysOfWeek = shrDOW;
                            weeklyTrigger.StartBoundary = strStartTime;
                            weeklyTrigger.EndBoundary = EndTime;
                            // The scheduler adds a random delay of up to 60 minutes to each weekly
                            // start.
                            weeklyTrigger.RandomDelay = "PT60M";
                            taskDef.Settings.RunOnlyIfIdle = false;
                            taskDef.Settings.IdleSettings.RestartOnIdle = false;
                            taskDef.Settings.IdleSettings.StopOnIdleEnd = false;
                            if (strExeArgs.Contains("/L Analysis"))
                            {
                                // Analysis runs wait for a network connection and retry up to 8
                                // times at 30-minute intervals, about four hours in total.
                                taskDef.Settings.RunOnlyIfNetworkAvailable = true;
                                taskDef.Settings.RestartCount = 8;
                                taskDef.Settings.RestartInterval = "PT30M"; 
                            }
                            break;
                        }
                    case TaskTriggerType.Daily:
                        {
                            IDailyTrigger dailyTrigger = (IDailyTrigger)taskDef.Triggers.Create(trigType);
                            dailyTrigger.Id = "Daily";
                            dailyTrigger.StartBoundary = strStartTime;
                            dailyTrigger.EndBoundary = EndTime;
                            dailyTrigger.DaysInterval = 1;
                            dailyTrigger.RandomDelay = "PT60M";
                            taskDef.Settings.RunOnlyIfIdle = false;
                            taskDef.Settings.IdleSettings.RestartOnIdle = false;
                            taskDef.Settings.IdleSettings.StopOnIdleEnd = false;
                            if (strExeArgs.Contains("/L Analysis"))
                            {
                                taskDef.Settings.RunOnlyIfNetworkAvailable = true;
                                // The daily analysis variant allows 48 retries at 30 minutes,
                                // which covers about a full day.
                                taskDef.Settings.RestartCount = 48;
                                taskDef.Settings.RestartInterval = "PT30M";
                            }                            
                            else if (string.Compare(strName, "First Boot", true)==0)
                            {
                                taskDef.Settings.RestartInterval = "PT30M";
                                taskDef.Settings.RestartCount = 8;
                                taskDef.Settings.StartWhenAvailable = true;
                            }
                            break;
                        }
                    case TaskTriggerType.Logon:
                        {
                            ILogonTrigger logonTrigger = (ILogonTrigger)taskDef.Triggers.Create(trigType);
                            // Requires an exact match of the whole argument string, unlike the
                            // substring tests elsewhere.
                            if (strExeArgs == "/SetTaskbarTask")
                            {
                                logonTrigger.Delay = "PT2H";
                                if (!string.IsNullOrEmpty(_CustomArgument))
                                {
                                    logonTrigger.Delay = _CustomArgument;
                                }

                                // Only this branch extends the end boundary to ten years.
                                EndTime = getLocalizedDateString(currentData.AddYears(10));
                            }
                            else if (string.Compare(strName, "First Boot", true) == 0)
                            {
                                taskDef.Settings.RestartInterval = "PT30M";
                                taskDef.Settings.RestartCount = 8;
                                taskDef.Settings.StartWhenAvailable = true;
                                logonTrigger.Delay = "PT1H";
                            }
                            else
                            {
                                logonTrigger.Delay = "PT4M";
                            }

                            logonTrigger.StartBoundary = strStartTime;
                            logonTrigger.EndBoundary = EndTime;
                            taskDef.Settings.IdleSettings.RestartOnIdle = false;
                            taskDef.Settings.IdleSettings.StopOnIdleEnd = false;
                            // This runs after the branches above, so it overrides the
                            // StartWhenAvailable = true set earlier, including the one in the
                            // First Boot branch.
                            taskDef.Settings.StartWhenAvailable = false;
                            taskDef.Settings.RunOnlyIfIdle = false;
                            break;
                        }
                }

                //register task
                ITaskFolder rootFolder = sc.GetFolder("\\");
                ITaskFolder hpAgentFolder = null;


                try
                {
                    // GetFolder throws for a missing path, so the catch creates the folder before
                    // the task is registered.
                    hpAgentFolder = rootFolder.GetFolder("\\HP\\HP Support Assistant");
                }
                catch
                {
                    hpAgentFolder = rootFolder.CreateFolder("\\HP\\HP Support Assistant", null);
                }

                var systemUserSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                // Translating the well-known SYSTEM SID produces the account name in the system's
                // own language, rather than relying on a hard-coded name.
                string systemUser = systemUserSid.Translate(typeof(NTAccount)).Value;
                // Substring tests without slashes, so "/GetPackages" and "/SetSchedule" both match
                // here.
                if (strExeArgs.Contains("GetPackages") || strExeArgs.Contains("SetSchedule") || strExePath.Contains("HPSSFUpdater.exe"))//Replace relative task
                {
                    if (isAdmin)
                    {
                        // For admin requests, the job is registered for the built-in Users group
                        // and keeps the highest run level.
                        systemUserSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    }
                    else
                    {
                        // For non-admin requests, the account stays SYSTEM but the run level drops
                        // to LUA.
                        taskDef.Principal.RunLevel = TaskRunLevel.LUA;
                    }
                    systemUser = systemUserSid.Translate(typeof(NTAccount)).Value;
                    hpAgentFolder.RegisterTaskDefinition(strName, taskDef, TaskCreateOrUpdate, systemUser, null, TaskLogonType.Group, "");
                }
                else
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Create task", LogUtil.IndentType.None);
                    }

                    // All other jobs are registered under the SYSTEM account name with a group
                    // logon and no password.
                    hpAgentFolder.RegisterTaskDefinition(strName, taskDef, TaskCreateOrUpdate, systemUser, null, TaskLogonType.Group, "");
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("finish Create task", LogUtil.IndentType.None);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in building or registering the task ends here; the message is
                // written only when debug logging is on.
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage(ex.Message, LogUtil.IndentType.None);
                }
            }
        }
    }
}
