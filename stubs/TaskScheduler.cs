// Stand-in for the Windows Task Scheduler COM types (the TaskScheduler interop namespace), which
// can't be had here. This stand-in keeps folders and tasks in memory, shared by the whole process
// so every TaskSchedulerClass sees the same tasks. Triggers are kept but never fire: a task runs
// only when Run is called, which starts its first exec action's program. A task is Running while
// that program runs, Ready otherwise, and Disabled when its settings say so.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TaskScheduler
{
    public enum TaskState
    {
        Unknown = 0,
        Disabled = 1,
        Queued = 2,
        Ready = 3,
        Running = 4
    }

    public enum TaskTriggerType
    {
        Time = 1,
        Daily = 2,
        Weekly = 3,
        Logon = 9
    }

    public enum TaskActionType
    {
        Execute = 0
    }

    public enum TaskLogonType
    {
        Group = 4
    }

    public enum TaskRunLevel
    {
        LUA = 0,
        Highest = 1
    }

    public enum TaskCompatibility
    {
        V2 = 2
    }

    public interface ITaskFolder
    {
        string Name { get; }
        string Path { get; }
        ITaskFolder GetFolder(string path);
        ITaskFolder CreateFolder(string subFolderName, object sddl);
        IRegisteredTask GetTask(string path);
        void DeleteTask(string name, int flags);
        IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, TaskLogonType logonType, object sddl);
    }

    public interface IRegisteredTask
    {
        string Name { get; }
        string Path { get; }
        TaskState State { get; }
        ITaskDefinition Definition { get; }
        IRunningTask Run(object parameters);
        void Stop(int flags);
    }

    public interface IRunningTask
    {
        string Name { get; }
        TaskState State { get; }
    }

    public interface ITaskDefinition
    {
        IRegistrationInfo RegistrationInfo { get; }
        ITaskSettings Settings { get; }
        IPrincipal Principal { get; }
        IActionCollection Actions { get; }
        ITriggerCollection Triggers { get; }
    }

    public interface IRegistrationInfo
    {
        string Author { get; set; }
        string Date { get; set; }
        string Description { get; set; }
    }

    public interface ITaskSettings
    {
        bool AllowHardTerminate { get; set; }
        TaskCompatibility Compatibility { get; set; }
        bool DisallowStartIfOnBatteries { get; set; }
        bool Enabled { get; set; }
        string ExecutionTimeLimit { get; set; }
        IIdleSettings IdleSettings { get; }
        int RestartCount { get; set; }
        string RestartInterval { get; set; }
        bool RunOnlyIfIdle { get; set; }
        bool RunOnlyIfNetworkAvailable { get; set; }
        bool StartWhenAvailable { get; set; }
        bool StopIfGoingOnBatteries { get; set; }
        bool WakeToRun { get; set; }
    }

    public interface IIdleSettings
    {
        bool RestartOnIdle { get; set; }
        bool StopOnIdleEnd { get; set; }
    }

    public interface IPrincipal
    {
        string UserId { get; set; }
        TaskRunLevel RunLevel { get; set; }
    }

    public interface IActionCollection
    {
        IAction Create(TaskActionType type);
    }

    public interface IAction
    {
        string Id { get; set; }
    }

    public interface IExecAction : IAction
    {
        string Path { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
    }

    public interface ITriggerCollection
    {
        int Count { get; }

        /// <summary>One-based, as in the Task Scheduler API.</summary>
        ITrigger this[int index] { get; }

        ITrigger Create(TaskTriggerType type);
    }

    public interface ITrigger
    {
        string Id { get; set; }
        string StartBoundary { get; set; }
        string EndBoundary { get; set; }
    }

    public interface ITimeTrigger : ITrigger
    {
    }

    public interface IDailyTrigger : ITrigger
    {
        short DaysInterval { get; set; }
        string RandomDelay { get; set; }
    }

    public interface IWeeklyTrigger : ITrigger
    {
        short DaysOfWeek { get; set; }
        string RandomDelay { get; set; }
    }

    public interface ILogonTrigger : ITrigger
    {
        string Delay { get; set; }
    }

    /// <summary>
    /// The scheduler service. Connect only accepts the local machine; folders and tasks can be
    /// used with or without it.
    /// </summary>
    public class TaskSchedulerClass
    {
        public bool Connected { get; private set; }

        /// <summary>
        /// The user, domain and password are not read, and any server name other than this machine
        /// throws here. Task Scheduler, by contrast, connects to a remote computer with those
        /// credentials.
        /// </summary>
        public void Connect(object serverName, object user, object domain, object password)
        {
            string server = serverName as string;
            if (!string.IsNullOrEmpty(server)
                && string.Compare(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase) != 0
                && string.Compare(server, "localhost", StringComparison.OrdinalIgnoreCase) != 0
                && server != ".")
            {
                throw new NotSupportedException("Only the local task scheduler is available: " + server);
            }

            Connected = true;
        }

        /// <summary>
        /// Opens a folder by its full path, such as "\" or "\Folder\Sub". Throws
        /// FileNotFoundException when it does not exist.
        /// </summary>
        public ITaskFolder GetFolder(string path)
        {
            return TaskStore.OpenFolder(TaskStore.NormalizeFolderPath("\\", path));
        }

        /// <summary>
        /// Gives an empty task definition with the scheduler's default settings. Flags must be 0.
        /// </summary>
        public ITaskDefinition NewTask(int flags)
        {
            if (flags != 0)
            {
                throw new ArgumentException("Flags must be 0.", "flags");
            }

            return new TaskDefinition();
        }
    }

    /// <summary>
    /// The process-wide folders and tasks, keyed by full folder path and task name, both without
    /// regard to case.
    /// </summary>
    internal static class TaskStore
    {
        internal static readonly object Sync = new object();

        private static readonly Dictionary<string, Dictionary<string, RegisteredTask>> _folders = CreateFolders();

        private static Dictionary<string, Dictionary<string, RegisteredTask>> CreateFolders()
        {
            Dictionary<string, Dictionary<string, RegisteredTask>> folders = new Dictionary<string, Dictionary<string, RegisteredTask>>(StringComparer.OrdinalIgnoreCase);
            folders.Add("\\", NewTaskTable());
            return folders;
        }

        private static Dictionary<string, RegisteredTask> NewTaskTable()
        {
            return new Dictionary<string, RegisteredTask>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a folder path into its full form "\A\B", taken from the root when it starts with
        /// a backslash and from baseFolder otherwise. "/" counts as "\"; "." and ".." are refused.
        /// </summary>
        internal static string NormalizeFolderPath(string baseFolder, string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            string text = path.Replace('/', '\\');
            List<string> segments = new List<string>();
            if (!text.StartsWith("\\", StringComparison.Ordinal))
            {
                segments.AddRange(baseFolder.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
            }

            foreach (string segment in text.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment == "." || segment == "..")
                {
                    throw new ArgumentException("Relative folder segments are not allowed: " + path, "path");
                }

                segments.Add(segment);
            }

            return "\\" + string.Join("\\", segments.ToArray());
        }

        internal static TaskFolder OpenFolder(string fullPath)
        {
            lock (Sync)
            {
                if (!_folders.ContainsKey(fullPath))
                {
                    throw new FileNotFoundException("The task folder does not exist: " + fullPath, fullPath);
                }

                return new TaskFolder(fullPath);
            }
        }

        /// <summary>
        /// Creates the folder and any missing parents. Throws when the folder itself already
        /// exists.
        /// </summary>
        internal static TaskFolder CreateFolder(string fullPath)
        {
            lock (Sync)
            {
                if (_folders.ContainsKey(fullPath))
                {
                    throw new COMException("The task folder already exists: " + fullPath, unchecked((int)0x800700B7));
                }

                string current = string.Empty;
                foreach (string segment in fullPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    current = current + "\\" + segment;
                    if (!_folders.ContainsKey(current))
                    {
                        _folders.Add(current, NewTaskTable());
                    }
                }

                return new TaskFolder(fullPath);
            }
        }

        internal static Dictionary<string, RegisteredTask> GetTasks(string fullPath)
        {
            Dictionary<string, RegisteredTask> tasks;
            if (!_folders.TryGetValue(fullPath, out tasks))
            {
                throw new FileNotFoundException("The task folder does not exist: " + fullPath, fullPath);
            }

            return tasks;
        }
    }

    internal class TaskFolder : ITaskFolder
    {
        private readonly string _path;

        internal TaskFolder(string fullPath)
        {
            _path = fullPath;
        }

        public string Name
        {
            get
            {
                int last = _path.LastIndexOf('\\');
                return _path == "\\" ? "\\" : _path.Substring(last + 1);
            }
        }

        public string Path
        {
            get { return _path; }
        }

        /// <summary>
        /// Opens a folder given from the root ("\A\B") or from this folder ("B"). Throws
        /// FileNotFoundException when it does not exist.
        /// </summary>
        public ITaskFolder GetFolder(string path)
        {
            return TaskStore.OpenFolder(TaskStore.NormalizeFolderPath(_path, path));
        }

        /// <summary>
        /// Creates a folder given from the root or from this folder, with any missing parents.
        /// The security descriptor is not used.
        /// </summary>
        public ITaskFolder CreateFolder(string subFolderName, object sddl)
        {
            return TaskStore.CreateFolder(TaskStore.NormalizeFolderPath(_path, subFolderName));
        }

        /// <summary>
        /// Returns the task of that name in this folder, or null when there is none.
        /// </summary>
        public IRegisteredTask GetTask(string path)
        {
            lock (TaskStore.Sync)
            {
                RegisteredTask task;
                // Only a plain task name in this folder is looked up, and a missing task gives
                // null. Task Scheduler, by contrast, also takes a task path and throws
                // FileNotFoundException for a task that does not exist.
                if (path != null && TaskStore.GetTasks(_path).TryGetValue(path, out task))
                {
                    return task;
                }

                return null;
            }
        }

        /// <summary>
        /// Removes the task from this folder. A program it started keeps running. Throws
        /// FileNotFoundException when there is no such task. Flags must be 0.
        /// </summary>
        public void DeleteTask(string name, int flags)
        {
            lock (TaskStore.Sync)
            {
                if (name == null || !TaskStore.GetTasks(_path).Remove(name))
                {
                    throw new FileNotFoundException("The task does not exist: " + name, name);
                }
            }
        }

        /// <summary>
        /// Registers a copy of the definition under the name. Flags: 2 creates, 4 updates, 6 does
        /// either. The user id is kept as the principal's UserId; the password and security
        /// descriptor are not used. Updating a task keeps a program it is running.
        /// </summary>
        public IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, TaskLogonType logonType, object sddl)
        {
            const int createFlag = 2;
            const int updateFlag = 4;

            // A null or empty name, or a name holding folders, is refused here. Task Scheduler, by
            // contrast, accepts a path with folders and registers a task with a null name in the
            // root folder under a generated GUID name.
            if (string.IsNullOrEmpty(path) || path.IndexOfAny(new char[] { '\\', '/' }) >= 0)
            {
                throw new ArgumentException("A task name without folders is needed.", "path");
            }

            TaskDefinition source = definition as TaskDefinition;
            if (source == null)
            {
                throw new ArgumentException("The definition was not made by NewTask.", "definition");
            }

            if (source.GetExecAction() == null)
            {
                throw new ArgumentException("The definition has no exec action with a program path.", "definition");
            }

            // The registered task keeps this same definition object, so later changes made through
            // it reach the registered task at once. Task Scheduler, by contrast, stores the
            // definition as it was at registration.
            TaskDefinition copy = source;
            string user = userId as string;
            if (!string.IsNullOrEmpty(user))
            {
                copy.PrincipalData.UserId = user;
            }

            copy.PrincipalData.LogonType = logonType;

            lock (TaskStore.Sync)
            {
                Dictionary<string, RegisteredTask> tasks = TaskStore.GetTasks(_path);
                RegisteredTask task;
                if (tasks.TryGetValue(path, out task))
                {
                    if ((flags & updateFlag) == 0)
                    {
                        throw new COMException("The task already exists: " + path, unchecked((int)0x800700B7));
                    }

                    task.SetDefinition(copy);
                    return task;
                }

                if ((flags & createFlag) == 0)
                {
                    throw new FileNotFoundException("The task does not exist: " + path, path);
                }

                task = new RegisteredTask(_path, path, copy);
                tasks.Add(path, task);
                return task;
            }
        }
    }

    internal class RegisteredTask : IRegisteredTask
    {
        private readonly string _folderPath;
        private readonly string _name;
        private TaskDefinition _definition;
        private Process _process;

        internal RegisteredTask(string folderPath, string name, TaskDefinition definition)
        {
            _folderPath = folderPath;
            _name = name;
            _definition = definition;
        }

        public string Name
        {
            get { return _name; }
        }

        public string Path
        {
            get { return (_folderPath == "\\" ? string.Empty : _folderPath) + "\\" + _name; }
        }

        public TaskState State
        {
            get
            {
                lock (TaskStore.Sync)
                {
                    if (IsProcessRunning())
                    {
                        return TaskState.Running;
                    }

                    return _definition.Settings.Enabled ? TaskState.Ready : TaskState.Disabled;
                }
            }
        }

        public ITaskDefinition Definition
        {
            get { return _definition; }
        }

        internal void SetDefinition(TaskDefinition definition)
        {
            _definition = definition;
        }

        /// <summary>
        /// Starts the first exec action's program with its arguments and working folder, after
        /// expanding environment variables and replacing $(Arg0), $(Arg1)... with the given
        /// parameters (a string or an array). While the program runs, a second Run starts
        /// nothing. A disabled task is refused.
        /// </summary>
        public IRunningTask Run(object parameters)
        {
            lock (TaskStore.Sync)
            {
                if (IsProcessRunning())
                {
                    return new RunningTask(this);
                }

                if (!_definition.Settings.Enabled)
                {
                    throw new COMException("The task is disabled: " + _name, unchecked((int)0x80041326));
                }

                ExecAction action = _definition.GetExecAction();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = Environment.ExpandEnvironmentVariables(action.Path);
                startInfo.Arguments = Environment.ExpandEnvironmentVariables(ReplaceParameters(action.Arguments ?? string.Empty, parameters));
                if (!string.IsNullOrEmpty(action.WorkingDirectory))
                {
                    startInfo.WorkingDirectory = Environment.ExpandEnvironmentVariables(action.WorkingDirectory);
                }

                startInfo.UseShellExecute = false;

                if (_process != null)
                {
                    _process.Dispose();
                    _process = null;
                }

                // The program starts from this process, as its user and with its rights and
                // environment variables. The principal's UserId, RunLevel and logon type are not
                // used, unlike Task Scheduler, which runs the action as the registered principal.
                // A program that cannot be started makes Process.Start throw here.
                _process = Process.Start(startInfo);
                return new RunningTask(this);
            }
        }

        /// <summary>
        /// Ends the program the task started, if it still runs. Flags must be 0.
        /// </summary>
        public void Stop(int flags)
        {
            lock (TaskStore.Sync)
            {
                if (IsProcessRunning())
                {
                    try
                    {
                        _process.Kill();
                        _process.WaitForExit(5000);
                    }
                    catch (InvalidOperationException)
                    {
                        // It ended in between.
                    }
                }
            }
        }

        private bool IsProcessRunning()
        {
            if (_process == null)
            {
                return false;
            }

            try
            {
                return !_process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private static string ReplaceParameters(string arguments, object parameters)
        {
            if (parameters == null)
            {
                return arguments;
            }

            List<string> values = new List<string>();
            string single = parameters as string;
            if (single != null)
            {
                values.Add(single);
            }
            else if (parameters is System.Collections.IEnumerable)
            {
                foreach (object value in (System.Collections.IEnumerable)parameters)
                {
                    values.Add(value == null ? string.Empty : value.ToString());
                }
            }
            else
            {
                values.Add(parameters.ToString());
            }

            StringBuilder result = new StringBuilder(arguments);
            for (int i = 0; i < values.Count; i++)
            {
                result.Replace("$(Arg" + i + ")", values[i]);
            }

            return result.ToString();
        }
    }

    internal class RunningTask : IRunningTask
    {
        private readonly RegisteredTask _task;

        internal RunningTask(RegisteredTask task)
        {
            _task = task;
        }

        public string Name
        {
            get { return _task.Name; }
        }

        public TaskState State
        {
            get { return _task.State; }
        }
    }

    internal class TaskDefinition : ITaskDefinition
    {
        internal RegistrationInfo RegistrationData = new RegistrationInfo();
        internal TaskSettings SettingsData = new TaskSettings();
        internal Principal PrincipalData = new Principal();
        internal ActionCollection ActionsData = new ActionCollection();
        internal TriggerCollection TriggersData = new TriggerCollection();

        public IRegistrationInfo RegistrationInfo
        {
            get { return RegistrationData; }
        }

        public ITaskSettings Settings
        {
            get { return SettingsData; }
        }

        public IPrincipal Principal
        {
            get { return PrincipalData; }
        }

        public IActionCollection Actions
        {
            get { return ActionsData; }
        }

        public ITriggerCollection Triggers
        {
            get { return TriggersData; }
        }

        internal ExecAction GetExecAction()
        {
            foreach (IAction action in ActionsData.Items)
            {
                ExecAction exec = action as ExecAction;
                if (exec != null && !string.IsNullOrEmpty(exec.Path))
                {
                    return exec;
                }
            }

            return null;
        }
    }

    internal class RegistrationInfo : IRegistrationInfo
    {
        public string Author { get; set; }
        public string Date { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Starts with the scheduler's defaults.
    /// </summary>
    internal class TaskSettings : ITaskSettings
    {
        private IdleSettings _idleSettings = new IdleSettings();

        /// <summary>
        /// Only Enabled is ever read in this stub. The time limit, battery, idle, network, restart
        /// and wake settings are kept but not acted on, unlike Task Scheduler, which applies them
        /// when it runs the task.
        /// </summary>
        public TaskSettings()
        {
            AllowHardTerminate = true;
            Compatibility = TaskCompatibility.V2;
            DisallowStartIfOnBatteries = true;
            Enabled = true;
            ExecutionTimeLimit = "PT72H";
            StopIfGoingOnBatteries = true;
        }

        public bool AllowHardTerminate { get; set; }
        public TaskCompatibility Compatibility { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public bool Enabled { get; set; }
        public string ExecutionTimeLimit { get; set; }
        public int RestartCount { get; set; }
        public string RestartInterval { get; set; }
        public bool RunOnlyIfIdle { get; set; }
        public bool RunOnlyIfNetworkAvailable { get; set; }
        public bool StartWhenAvailable { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public bool WakeToRun { get; set; }

        public IIdleSettings IdleSettings
        {
            get { return _idleSettings; }
        }
    }

    internal class IdleSettings : IIdleSettings
    {
        public IdleSettings()
        {
            StopOnIdleEnd = true;
        }

        public bool RestartOnIdle { get; set; }
        public bool StopOnIdleEnd { get; set; }
    }

    internal class Principal : IPrincipal
    {
        public string UserId { get; set; }
        public TaskRunLevel RunLevel { get; set; }
        internal TaskLogonType LogonType { get; set; }
    }

    internal class ActionCollection : IActionCollection
    {
        internal readonly List<ExecAction> Items = new List<ExecAction>();

        public IAction Create(TaskActionType type)
        {
            // Only exec actions exist in this stub. Task Scheduler also offers COM handler, e-mail
            // and message actions.
            if (type != TaskActionType.Execute)
            {
                throw new ArgumentException("Unsupported action type: " + type, "type");
            }

            ExecAction action = new ExecAction();
            Items.Add(action);
            return action;
        }
    }

    internal class ExecAction : IExecAction
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    internal class TriggerCollection : ITriggerCollection
    {
        internal readonly List<Trigger> Items = new List<Trigger>();

        public int Count
        {
            get { return Items.Count; }
        }

        public ITrigger this[int index]
        {
            get
            {
                if (index < 1 || index > Items.Count)
                {
                    throw new ArgumentOutOfRangeException("index", "Trigger indexes start at 1.");
                }

                return Items[index - 1];
            }
        }

        public ITrigger Create(TaskTriggerType type)
        {
            Trigger trigger;
            switch (type)
            {
                case TaskTriggerType.Time:
                    trigger = new TimeTrigger();
                    break;
                case TaskTriggerType.Daily:
                    trigger = new DailyTrigger();
                    break;
                case TaskTriggerType.Weekly:
                    trigger = new WeeklyTrigger();
                    break;
                case TaskTriggerType.Logon:
                    trigger = new LogonTrigger();
                    break;
                default:
                    // Only time, daily, weekly and logon triggers exist in this stub. Task
                    // Scheduler also offers event, monthly, idle, boot, registration and session
                    // triggers.
                    throw new ArgumentException("Unsupported trigger type: " + type, "type");
            }

            Items.Add(trigger);
            return trigger;
        }
    }

    internal abstract class Trigger : ITrigger
    {
        public string Id { get; set; }
        public string StartBoundary { get; set; }
        public string EndBoundary { get; set; }
    }

    internal class TimeTrigger : Trigger, ITimeTrigger
    {
    }

    internal class DailyTrigger : Trigger, IDailyTrigger
    {
        public DailyTrigger()
        {
            DaysInterval = 1;
        }

        public short DaysInterval { get; set; }
        public string RandomDelay { get; set; }
    }

    internal class WeeklyTrigger : Trigger, IWeeklyTrigger
    {
        public short DaysOfWeek { get; set; }
        public string RandomDelay { get; set; }
    }

    internal class LogonTrigger : Trigger, ILogonTrigger
    {
        public string Delay { get; set; }
    }
}
