using System;
using System.Windows;
using MitaLia.Migration;

namespace MitaLia
{
    /// <summary>
    /// The start. Arguments, by position, as the weekly task writes them: 0 Locale,
    /// 1 SerialNumberToScan (empty: this PC), 4 Client, 5 OptinString, 6 InstallLevel (empty: the
    /// registry's), 8 ShowPopup, 9 scan mode ("w" is Weekly, or a ScanType name; none is Manual).
    /// "Reboot" alone opens the restart reminder; "cancel" and "shutdown" are passed on to the
    /// running instance.
    /// </summary>
    public partial class App : Application
    {
        private bool _isFirstInstance;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (e.Args.Length == 1 && string.Compare(e.Args[0], "Reboot", true) == 0)
            {
                SharedCommon.IsRebootMode = true;
                MainWindow = new Reboot();
                MainWindow.Show();
                return;
            }

            ReadArguments(e.Args);

            // A later instance hands its arguments to the running one and ends; so does a
            // cancel or shutdown that finds no instance to hand them to.
            if (SingleInstanceUtil.IsFirstInstance(this) != SingleInstanceStatus.One || SharedCommon.IsAppCancelled || SharedCommon.Shutdown)
            {
                Shutdown();
                return;
            }
            _isFirstInstance = true;

            LogMigration.SaveToFile();
            InstallHelper.RecordInstallsAfterRestart(DeviceUtil.GetLastBootTime());
            SharedCommon.ScanDayofWeekSetting = SharedCommon.FrequencyInReg;
            SharedCommon.ScanTimeSetting = SharedCommon.RuntimeInReg;

            MainWindow window = new MainWindow();
            MainWindow = window;
            if (SharedCommon.ScanMode == ScanType.Manual)
            {
                window.Show();
            }
            window.Start();
        }

        internal static void ReadArguments(string[] args)
        {
            foreach (string arg in args)
            {
                if (string.Compare(arg, "cancel", true) == 0)
                    SharedCommon.IsAppCancelled = true;
                else if (string.Compare(arg, "shutdown", true) == 0)
                    SharedCommon.Shutdown = true;
            }
            if (SharedCommon.IsAppCancelled || SharedCommon.Shutdown)
                return;

            if (!string.IsNullOrEmpty(Argument(args, 0)))
                SharedCommon.Locale = Argument(args, 0);
            SharedCommon.SerialNumberToScan = Argument(args, 1);
            if (string.IsNullOrEmpty(SharedCommon.SerialNumberToScan))
                SharedCommon.SerialNumberToScan = DeviceUtil.GetCurrentPCSerialNumber();
            SharedCommon.Client = Argument(args, 4);
            SharedCommon.OptinString = Argument(args, 5);
            SharedCommon.InstallLevel = Argument(args, 6);
            if (string.IsNullOrEmpty(SharedCommon.InstallLevel))
                SharedCommon.InstallLevel = SharedCommon.InstallLevelInReg;
            SharedCommon.ShowPopup = Argument(args, 8);

            string mode = Argument(args, 9);
            ScanType scanType;
            if (string.Compare(mode, "w", true) == 0)
                SharedCommon.ScanMode = ScanType.Weekly;
            else if (!string.IsNullOrEmpty(mode) && Enum.TryParse(mode, true, out scanType) && Enum.IsDefined(typeof(ScanType), scanType))
                SharedCommon.ScanMode = scanType;
            else
                SharedCommon.ScanMode = ScanType.Manual;
        }

        private static string Argument(string[] args, int index)
        {
            return args.Length > index ? args[index] : "";
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_isFirstInstance)
            {
                Try(FileUtil.SaveUpdateResult);
                Try(ScheduledTaskUtil.CreateHPAnalysisTask);
                // Exit code 1: a background install needs a restart; the reminder shows it in
                // the user's session.
                if (e.ApplicationExitCode == 1)
                    Try(() => ScheduledTaskUtil.CreateRebootTask(0));
                SingleInstanceUtil.ReleaseMuTex();
                SingleInstanceUtil.CloseInstancePipe();
            }
            base.OnExit(e);
        }

        private static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Exception on exit: " + ex.Message, LogUtil.IndentType.None);
            }
        }
    }
}
