using HP.SUDFClient.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Windows.Forms;
using System.Drawing;

namespace MitaLia
{

    class InstallHelper
    {
        #region App visibility types

        /// <summary>
        /// Standard COM result codes. The enum is based on long so that 0x80070057 and 0x8007000E,
        /// which are above int's positive range, fit as constants.
        /// </summary>
        public enum HRESULT : long
        {
            S_FALSE = 0x0001,
            S_OK = 0x0000,
            E_INVALIDARG = 0x80070057,
            E_OUTOFMEMORY = 0x8007000E
        }

        public enum MONITOR_APP_VISIBILITY
        {
            MAV_UNKNOWN = 0,
            MAV_NO_APP_VISIBLE = 1,
            MAV_APP_VISIBLE = 2
        }

        /// <summary>
        /// COM import of the shell's app visibility interface. With InterfaceIsIUnknown, calls go
        /// by vtable slot and not by name, so these methods must keep this exact order; reordering
        /// or inserting one would call the wrong native entry.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("2246EA2D-CAEA-4444-A3C4-6DE827E44313")]
        public interface IAppVisibility
        {
            HRESULT GetAppVisibilityOnMonitor(IntPtr hMonitor, ref MONITOR_APP_VISIBILITY pMode);
            HRESULT IsLauncherVisible(ref bool pfVisible);
            HRESULT Advise(IAppVisibilityEvents pCallback, ref int pdwCookie);
            HRESULT Unadvise(int dwCookie);
        }

        /// <summary>
        /// Callback side of IAppVisibility. An object passed to Advise receives changes until
        /// Unadvise is called with the cookie that Advise filled in; method order matters here for
        /// the same vtable reason.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6584CE6B-7D82-49C2-89C9-C6BC02BA8C38")]
        public interface IAppVisibilityEvents
        {
            HRESULT AppVisibilityOnMonitorChanged(IntPtr hMonitor, MONITOR_APP_VISIBILITY previousMode, MONITOR_APP_VISIBILITY currentMode);
            HRESULT LauncherVisibilityChange(bool currentVisibleState);
        }

        #endregion

        #region win32api
        /// <summary>
        /// Synthesizes keyboard input; BringProcessToFront uses it to send a left Ctrl press and
        /// release just before SetForegroundWindow.
        /// </summary>
        [DllImport("user32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);       
        /// <summary>
        /// 162 (0xA2) is the virtual-key code of the left Ctrl key. EXTENDEDKEY and KEYUP are
        /// keybd_event flag bits 1 and 2, combined as 3 for the release.
        /// </summary>
        const int VK_LCONTROL = 162;
        const int EXTENDEDKEY = 1;
        const int KEYUP = 2;

        [DllImport("User32.dll")]
        static extern bool SetForegroundWindow(IntPtr handle);

        [DllImport("User32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern IntPtr GetDesktopWindow();

        // Get a handle to the desktop shell window.
        [DllImport("user32.dll")]
        static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr GetWindowRect(IntPtr hwnd, out RECT rc);

        /// <summary>
        /// Sequential layout of four ints matches the native RECT so GetWindowRect can fill it;
        /// width is Right minus Left and height is Bottom minus Top.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;        // x position of upper-left corner
            public int Top;         // y position of upper-left corner
            public int Right;       // x position of lower-right corner
            public int Bottom;      // y position of lower-right corner
        }

        /// <summary>
        /// Fills lpdwProcessId with the id of the process that owns the window; CheckFullScreen
        /// uses it to leave out explorer windows.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr GetWindowThreadProcessId(IntPtr hwnd, out int lpdwProcessId);

        /// <summary>
        /// Callback shape for EnumDisplayMonitors: it is called once per monitor with that
        /// monitor's bounds, and returning false stops the enumeration.
        /// </summary>
        public delegate bool EnumMonitorsDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, EnumMonitorsDelegate lpfnEnum, IntPtr dwData);

        #endregion
        /// <summary>
        /// Depth counter for log lines. RunScheduledTask sets it to 1, and WaitInstallProcess adds
        /// one each time it finds a child process to follow, so each message shows how deep in the
        /// process chain it comes from.
        /// </summary>
        static int _index = 0;
        /// <summary>
        /// Exit code written by the Exited handlers that WaitInstallProcess attaches.
        /// RunScheduledTask clears it before starting and reads it after the wait; every followed
        /// process writes it, so the handler that runs last decides the value.
        /// </summary>
        static string _exitCode = string.Empty;

        #region Check input
        /// <summary>
        /// Returns true when the update still applies and should be installed. PC updates are
        /// re-detected by Guid, while printer updates rescan the printer by serial number and look
        /// for the same SoftwareID.
        /// </summary>
        internal static bool CheckSoftpaqNeededToInstall(Update item)
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Start single scan", LogUtil.IndentType.None);
            }
            bool isDetect = false;
            if (item.ActionType == ActionTypeEnum.PCDriverUpdate)
            {
                PCUpdateDetector detector = new PCUpdateDetector();
                isDetect = detector.RunSingle(item.Guid);
            }
            else
            {
                PrinterUpdateDetector detector = new PrinterUpdateDetector();
                List<Update> updates = detector.RunLocallyBySerialNumber(item.SerialNumber);
                if (updates != null)
                {
                    // A match needs both SerialNumber and SoftwareID, so an update for the same
                    // printer with a different SoftwareID does not count.
                    isDetect = updates.Find(action => action.SerialNumber == item.SerialNumber && action.SoftwareID == item.SoftwareID) != null;
                }
                else
                {
                    // A null scan result counts as detected, so the install goes ahead. An empty
                    // list, by contrast, finds nothing and gives false.
                    isDetect = true;
                }
            }

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("End single scan: isDetected= " + isDetect.ToString(), LogUtil.IndentType.None);
            }

            return isDetect;
        }

        #endregion

        #region Install

        /// <summary>
        /// After the restart an install needed: each update pending since before the last start
        /// is recorded the way a finished install records a success, and reported.
        /// </summary>
        internal static void RecordInstallsAfterRestart(DateTime lastStart)
        {
            try
            {
                // The whole loop sits in one try, so an exception on one update ends the loop and
                // the updates after it stay pending until the next call.
                foreach (Update update in FileUtil.LoadPendingUpdates(""))
                {
                    // Takes only updates waiting on a reboot whose PendingDate is earlier than
                    // lastStart. For example, with lastStart at 09:30, an update pending since
                    // 09:00 is recorded and one pending since 09:45 is skipped.
                    if (update.Result != IssueResult.SuccessReboot || !(update.PendingDate < lastStart))
                    {
                        continue;
                    }
                    // The history entry carries the stored reboot result and exit code, with the
                    // current UTC time as its install date.
                    update.InstallHistory.Add(new InstallHistory() { InstallDate = DateTime.UtcNow, Result = update.Result, ExiteCode = update.SPExitCode, Mode = update.Mode });
                    update.PostponeStatus = update.Result;
                    update.CanBeDetected = "3";
                    // Retry and failure counters are reset, so earlier failures do not carry over
                    // once the install is counted.
                    update.TimeoutCount = 0;
                    update.CancelCount = 0;
                    update.LoudFailCount = 0;
                    update.SilentFailCount = 0;
                    // Clearing IsPending keeps the next start from recording the same update
                    // again, provided SaveToFile below succeeds.
                    update.IsPending = false;
                    // Saves only this update, under its own serial number, and then reports it.
                    FileUtil.SaveToFile(new List<Update>() { update }, false, update.SerialNumber, true);
                    ReportUtil.SendUpdateInstallIISLog(update, true);
                }
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in RecordInstallsAfterRestart: " + e.Message, LogUtil.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Entry point for one update. Result is always set on the returned object; the silent PC
        /// path turns any exception into FailInstall. Silent mode is used only when a
        /// silent command exists and isLoudMode is false; the timeout is UPDATE_INSTALL_TIMEOUT, 30
        /// minutes.
        /// </summary>
        internal static Update InstallSoftpaq(Update update, bool isLoudMode)
        {

            // An invalid update fails at once, and the stay-awake mode is never set.
            if (Update.IsValidUpdate(update))
            {
                // Pairs with setCanSleepMode below, so the machine is kept awake only for the
                // duration of the install.
                StayAwake.setStayAwakeMode();
                update.SPExitCode = string.Empty;
                // A printer update with no ExecutableName takes the last URL segment, so
                // ".../drivers/setup.exe" gives "setup.exe". A URL with no slash gives the whole
                // URL, because LastIndexOf returns -1 and Substring(0) follows.
                if (string.IsNullOrEmpty(update.ExecutableName) && update.ActionType == ActionTypeEnum.PrinterDriver)
                {
                    string url = update.UrlResult;
                    update.ExecutableName = url.Substring(url.LastIndexOf("/") + 1);
                }
                // Silent mode needs both a silent command and isLoudMode false. Otherwise the loud
                // path runs, even when the update has a silent command.
                if (!string.IsNullOrEmpty(update.SilentInstallString) && !isLoudMode)
                {
                    // isManual is true only when the scan mode is Manual. It sets the post-install
                    // delay in SilentRunInstaller and decides whether a direct loud install runs
                    // at all.
                    update = InstallSoftpaqsSilently(update, SharedCommon.UPDATE_INSTALL_TIMEOUT, SharedCommon.ScanMode == ScanType.Manual);
                }
                else
                {
                    update = InstallSoftpaqsLoudly(update, SharedCommon.UPDATE_INSTALL_TIMEOUT, SharedCommon.ScanMode == ScanType.Manual);
                }
                StayAwake.setCanSleepMode();
            }
            else update.Result = IssueResult.FailInstall;
            return update;
        }

        private static Update InstallSoftpaqsSilently(Update diSoftPaqs, int timeOut, bool isManual)
        {
            // Failure is the default; each branch below overwrites it only when it reaches a
            // result of its own.
            diSoftPaqs.Result = IssueResult.FailInstall;
            if (!String.IsNullOrEmpty(diSoftPaqs.SilentInstallString))
            {
                // PC updates check the file, signature and path themselves. Every other action
                // type goes to the printer routine with isSilent true.
                if (diSoftPaqs.ActionType == ActionTypeEnum.PCDriverUpdate)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("PC update, silent install string=" + diSoftPaqs.SilentInstallString, LogUtil.IndentType.None);
                    }

                    return StartInstallSoftpaqsSilently(diSoftPaqs, timeOut, isManual);
                }
                else
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Printer update, silent install string=" + diSoftPaqs.SilentInstallString, LogUtil.IndentType.None);
                    }
                    return StartInstallPrinterUpdates(diSoftPaqs, timeOut, isManual, true);
                }

            }
            else
            {
                // InstallSoftpaq calls here only with a silent command, so only a caller without
                // one gets this result.
                diSoftPaqs.Result = IssueResult.FailInvalidSilentCommand;
                return diSoftPaqs;
            }
        }

        private static Update InstallSoftpaqsLoudly(Update diSoftPaqs, int timeOut, bool isManual)
        {
            // Failure is the default here too, kept by any branch that sets nothing else.
            diSoftPaqs.Result = IssueResult.FailInstall;
            // With no InstallCmd, the downloaded file itself runs with no arguments. With one, the
            // command goes through the printer routine's signature, extraction and placeholder
            // steps.
            if (string.IsNullOrEmpty(diSoftPaqs.InstallCmd))
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("deviceActionItem == null?" + (diSoftPaqs == null).ToString(), LogUtil.IndentType.None);
                }

                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("InstallCmd=" + (diSoftPaqs == null ? "" : diSoftPaqs.InstallCmd), LogUtil.IndentType.None);
                }

                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Install directly", LogUtil.IndentType.None);
                }

                return StartInstallSoftpaqsDirectly(diSoftPaqs, timeOut, isManual);
            }
            else
            {
                // install use installCmd
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Install use InstallCmd", LogUtil.IndentType.None);
                }
                // isManual is passed as true whatever the scan mode, so the early return in
                // InstallUpdateUsingCommand for loud, non-manual calls never applies here.
                return StartInstallPrinterUpdates(diSoftPaqs, timeOut, true, false);
            }
        }

        /// <summary>
        /// Runs the downloaded file unchanged, and only in a manual scan. Otherwise the update
        /// comes back with the FailInstall set by the caller.
        /// </summary>
        private static Update StartInstallSoftpaqsDirectly(Update diSoftPaq, int timeOut, bool isManual)
        {
            if (isManual)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("StartInstallSoftpaqsDirectly", LogUtil.IndentType.None);
                }

                string path = Path.Combine(diSoftPaq.TempDirectory, diSoftPaq.ExecutableName);

                // The extension test is ordinal and case-insensitive. "Setup.EXE" passes, while
                // "driver.zip" gives FailInstall before the file is even looked for.
                string[] supportedExtensions = new string[] { ".exe", ".msi", ".msp", ".msu" };
                if (!supportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Not a executable", LogUtil.IndentType.None);
                    }
                    diSoftPaq.Result = IssueResult.FailInstall;
                }
                else
                {
                    // Existence is checked before the signature, so a missing file reports
                    // FailDownload rather than a signature failure.
                    if (!File.Exists(path))
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Doesn't exist, FailDownload.", LogUtil.IndentType.None);
                        }
                        diSoftPaq.Result = IssueResult.FailDownload;
                    }
                    else
                    {
                        if (!FileValidator.VerifyHPSignature(path))
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("VerifyHPSignature failed.", LogUtil.IndentType.None);
                            }
                            diSoftPaq.Result = IssueResult.FailSignatureCode;
                        }
                        else
                        {
                            //install softpaq here

                            diSoftPaq.SPExitCode = RunScheduledTask(path, "");

                            // The exit code comes from RunScheduledTask. An empty string, which it
                            // returns on exceptions or when no process was followed, always maps
                            // to FailUnknownReturnCode, because the split code lists drop empty
                            // entries.
                            SetMappingInstallationResult(diSoftPaq);
                        }
                    }
                }
            }
            return diSoftPaq;
        }

        /// <summary>
        /// Shared by printer installs and by loud installs that have an InstallCmd. It verifies the
        /// downloaded file's signature, using IsValidSignature for externally signed files and the
        /// file validator otherwise, and only then runs the command that matches isSilent.
        /// </summary>
        private static Update StartInstallPrinterUpdates(Update deviceActionItem, int timeOut, bool isManual, bool isSilent)
        {
            bool isSigned = false;
            if (deviceActionItem.ExternalySigned)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Check casl signature", LogUtil.IndentType.None);
                }
                // Checks the same TempDirectory plus ExecutableName path that the install later
                // runs from.
                isSigned = HPSignCheck.IsValidSignature(Path.Combine(deviceActionItem.TempDirectory, deviceActionItem.ExecutableName), false);
            }
            else
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Check signature", LogUtil.IndentType.None);
                }

                isSigned = FileValidator.VerifyHPSignature(Path.Combine(deviceActionItem.TempDirectory, deviceActionItem.ExecutableName));
            }

            // On every signed path, including when no command matches, the printer environment
            // value is set before the command and removed after it. InstallUpdateUsingCommand
            // catches its own exceptions, so the removal is reached.
            if (isSigned)
            {
                AddEnvrionmentVar(deviceActionItem);
                // isSilent decides which command must be present: silent needs SilentInstallString
                // and loud needs InstallCmd. A mismatch sets FailInvalidSilentCommand without
                // running anything.
                if (isSilent && !String.IsNullOrEmpty(deviceActionItem.SilentInstallString))
                {
                    InstallUpdateUsingCommand(deviceActionItem, timeOut, isManual, deviceActionItem.SilentInstallString, true);
                }
                else if (!isSilent && !String.IsNullOrEmpty(deviceActionItem.InstallCmd))
                {
                    InstallUpdateUsingCommand(deviceActionItem, timeOut, isManual, deviceActionItem.InstallCmd, false);
                }
                else deviceActionItem.Result = IssueResult.FailInvalidSilentCommand;
                RemoveEnvrionmentVar();

            }
            else
            {
                deviceActionItem.Result = IssueResult.FailSignatureCode;
            }

            return deviceActionItem;
        }

        /// <summary>
        /// Start install softpaqs.
        /// </summary>
        /// <param name="diSoftPaq"></param>
        private static Update StartInstallSoftpaqsSilently(Update diSoftPaq, int timeOut, bool isManual)
        {
            // Silent PC path: before its silent command runs, the file must exist and pass both
            // the signature check and the path check.
            try
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("StartInstallSoftpaqsSilently.", LogUtil.IndentType.None);
                }

                Convert.ToDateTime(DateTime.Now, new CultureInfo("en-US"));

                string softPaq = Path.Combine(diSoftPaq.TempDirectory, diSoftPaq.ExecutableName);

                if (!File.Exists(softPaq))
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Doesn't exist, FailDownload.", LogUtil.IndentType.None);
                    }
                    diSoftPaq.Result = IssueResult.FailDownload;
                }
                else
                {
                    // If either check fails, the downloaded file is deleted. A failed delete is
                    // only logged, and the result stays FailSignatureCode.
                    if (!FileValidator.VerifyHPSignature(softPaq) || !FileValidator.VerifyFilePath(softPaq))
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("VerifyHPSignature failed.", LogUtil.IndentType.None);
                        }

                        diSoftPaq.Result = IssueResult.FailSignatureCode;
                        try
                        {
                            File.Delete(softPaq);
                        }
                        catch (Exception ex)
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("Faile to delete the file:" + ex.Message, LogUtil.IndentType.None);
                            }
                        }
                    }
                    else
                    {
                        // InstallUpdateUsingCommand sets the result, and nothing here changes it
                        // afterwards.
                        InstallUpdateUsingCommand(diSoftPaq, timeOut, isManual, diSoftPaq.SilentInstallString, true);
                    }
                }

                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Finial Result:" + diSoftPaq.Result, LogUtil.IndentType.None);
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception when install a softpaq:" + ex.Message, LogUtil.IndentType.None);
                }

                diSoftPaq.Result = IssueResult.FailInstall;
            }
            return diSoftPaq;
        }

        /// <summary>
        /// Install update use silent command
        /// </summary>
        /// <param name="diSoftPaq"></param>
        /// <param name="timeOut"></param>
        /// <param name="isManual"></param>
        private static void InstallUpdateUsingCommand(Update diSoftPaq, int timeOut, bool isManual, string command, bool isSilent)
        {
            // Turns a command string into an executable path and arguments, then runs it. When the
            // command names the downloaded file, or the type is "self", it runs from
            // TempDirectory; otherwise the package is extracted into a setup folder and the
            // placeholders are filled in first.
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("InstallUpdateUsingCommand.", LogUtil.IndentType.None);
            }

            try
            {
                // A loud, non-manual call runs nothing and leaves the caller's Result unchanged.
                if (!isSilent && !isManual)
                    return;

                #region Parameters
                bool installSuccess = false;
                bool extractSuccess = false;
                bool findValidateCommnad = false;

                string exexcutableFile = "";
                string installArgument = "";
                // PC packages are always treated as cab; printer packages use their own
                // CompressionType.
                string decompressType = diSoftPaq.ActionType == ActionTypeEnum.PCDriverUpdate ? "cab" : diSoftPaq.CompressionType;
                string fileFullName = diSoftPaq.ExecutableName;

                // The extraction target is a fixed folder under the system drive root, named after
                // the file: with SystemDirectory C:\Windows\System32 and "SP123.exe", it is a
                // folder "sp123" under that setup folder on C:\. Replace removes ".exe" anywhere
                // in the lowercased name, not only at its end.
                string decompressFolder = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory),
                    @"hpswsetup",
                    fileFullName.ToLower().Replace(".exe", string.Empty));
                #endregion

                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("fileFullName " + fileFullName, LogUtil.IndentType.None);
                }
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("decompressType= " + decompressType, LogUtil.IndentType.None);
                }
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("command= " + command, LogUtil.IndentType.None);
                }
                bool needParse = false;
                if (FieldValidator.IsValidCommand(command))
                {
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("ValidateCommand= true", LogUtil.IndentType.None);
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("ExecutableName= " + diSoftPaq.ExecutableName, LogUtil.IndentType.None);

                    // This is a substring test. With ExecutableName "sp123.exe" and command
                    // "\"sp123.exe\" /s" it matches, so nothing is extracted and the file runs
                    // from TempDirectory. needParse stays false, which later means the target must
                    // pass the signature check rather than the format check.
                    if (command.Contains(Path.GetFileNameWithoutExtension(diSoftPaq.ExecutableName)) || command.Contains(diSoftPaq.ExecutableName) || string.Compare(decompressType, "self", true) == 0)
                    {
                        decompressFolder = diSoftPaq.TempDirectory;
                        extractSuccess = true;
                    }
                    else
                    {
                        // Extraction reads the file from TempDirectory and fills decompressFolder.
                        // Setting needParse to true selects the existence and format check below.
                        extractSuccess = ExtractSoftPaq(fileFullName, diSoftPaq.TempDirectory, decompressFolder, decompressType);
                        needParse = true;
                    }


                    if (!extractSuccess)
                    {
                        // ExtractError survives: with extractSuccess false the whole run block is
                        // skipped, so nothing overwrites it.
                        diSoftPaq.Result = IssueResult.ExtractError;
                    }
                }
                else
                {
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("Command is not valid.", LogUtil.IndentType.None);
                    diSoftPaq.Result = IssueResult.FailInvalidSilentCommand;
                }
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("extractSuccess=" + extractSuccess.ToString(), LogUtil.IndentType.None);
                }


                if (extractSuccess)
                {
                    // For PC updates ParseCommand returns true and leaves the command unchanged.
                    // For printers it can return false, which leaves findValidateCommnad false and
                    // the result FailInvalidSilentCommand.
                    bool parseSuccess = ParseCommand(diSoftPaq, decompressFolder, ref command);

                    // Splitting on quotes finds the program. "\"setup.exe\" /s" gives ["",
                    // "setup.exe", " /s"], so element 1 is the program. An unquoted "setup.exe /s"
                    // gives a single element, and the whole string is used as the file name with
                    // no arguments left over.
                    string[] commandArray = command.Split(new string[] { "\"" }, StringSplitOptions.None);
                    if (parseSuccess && FieldValidator.IsValidCommand(command))
                    {
                        // findCommand covers a non-empty command with no quotes; findInstaller
                        // covers a command with at least one quote.
                        bool findCommand = (commandArray != null && commandArray.Length == 1 && !String.IsNullOrEmpty(commandArray[0]));
                        bool findInstaller = (commandArray != null && commandArray.Length > 1);

                        if (findCommand || findInstaller)
                        {
                            if (commandArray.Length == 1)
                            {
                                exexcutableFile = commandArray[0];
                            }
                            else
                            {
                                exexcutableFile = commandArray[1];
                            }

                            try
                            {
                                string fileToExecute = System.IO.Path.Combine(decompressFolder, exexcutableFile);
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("path=" + fileToExecute, LogUtil.IndentType.None);
                                }
                                // A file that was not extracted runs from TempDirectory and must
                                // pass the signature check. An extracted file only needs to exist
                                // and pass IsValidFileFormat.
                                if (!needParse)
                                {
                                    if (FileValidator.VerifyHPSignature(fileToExecute))
                                    {
                                        findValidateCommnad = true;
                                    }
                                    else
                                    {
                                        diSoftPaq.Result = IssueResult.FailSignatureCode;
                                    }
                                }
                                else
                                {
                                    if (File.Exists(fileToExecute) && FileValidator.IsValidFileFormat(fileToExecute))
                                    {
                                        if (LogUtil.IsDebug)
                                            LogUtil.LogDebugMessage("Install command is valid.", LogUtil.IndentType.None);
                                        findValidateCommnad = true;
                                    }
                                }



                            }
                            catch
                            {
                                // Any exception in the checks above counts as having no valid
                                // command.
                                if (LogUtil.IsDebug)
                                    LogUtil.LogDebugMessage("File not exist, command is not valid. ", LogUtil.IndentType.None);
                                findValidateCommnad = false;
                            }

                            // The arguments are the command minus every occurrence of the program
                            // name, with two leading characters dropped when more than four
                            // remain. "\"setup.exe\" /s /v" becomes "\"\" /s /v" (8 characters)
                            // and then " /s /v"; a remainder of four characters or fewer is passed
                            // as is.
                            String installParametersString = command.Replace(exexcutableFile, "");

                            if (installParametersString.Length > 4)
                            {
                                installParametersString = installParametersString.Remove(0, 2);
                            }
                            installArgument = installParametersString;

                        }
                    }

                    if (findValidateCommnad)
                    {
                        #region Install
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("StartInstallSoftpaqs", LogUtil.IndentType.None);
                        }

                        string file = System.IO.Path.Combine(decompressFolder, exexcutableFile);
                        if (isSilent)
                        {
                            // The delay, 5 s in manual scans and 10 s otherwise, is used only
                            // after a successful install of an update with store packages.
                            SilentRunInstaller(file, installArgument, diSoftPaq, timeOut, isManual ? 5000 : 10000);
                        }
                        else
                        {
                            LoudRunInstaller(file, installArgument, diSoftPaq);
                        }
                        #endregion
                    }
                    else
                    {
                        // A signature failure found above is kept; every other way of reaching
                        // here reports FailInvalidSilentCommand.
                        if (diSoftPaq.Result != IssueResult.FailSignatureCode)
                            diSoftPaq.Result = IssueResult.FailInvalidSilentCommand;
                    }
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception when install a softpaq:" + ex.Message, LogUtil.IndentType.None);
                }
                // Any exception, from setting up extraction through the run itself, reports
                // FailInstall.
                diSoftPaq.Result = IssueResult.FailInstall;

            }
        }


        private static void SilentRunInstaller(string filePath, string command, Update diSoftPaq, int timeOut, int delay)
        {
            // The installer runs as a one-shot scheduled task named after ExecutableName. Any
            // existing task with that name is removed first so CreateInstantTask starts from a
            // clean state.
            if (ScheduledTaskUtil.DoesDORDALIOTaskExist(diSoftPaq.ExecutableName))
            {
                ScheduledTaskUtil.DeleteTask(diSoftPaq.ExecutableName);
            }
            ScheduledTaskUtil.CreateInstantTask(filePath, diSoftPaq.ExecutableName, command, false);

            #region install
            ScheduledTaskUtil.StartTask(diSoftPaq.ExecutableName);
            Process vtProcess = null;
            DateTime startCheck = DateTime.Now;
            while (true)
            {
                // The installer is looked up by process name only (the file name without its
                // extension), so any running process with that name is taken.
                vtProcess = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(filePath)).FirstOrDefault();

                if (vtProcess != null)
                {
                    break;
                }
                // Gives up after more than 15 seconds in either scan mode, since both branches of
                // the conditional are 15. Seconds is the seconds component, and the loop leaves at
                // 16 s, well before that component wraps at 60.
                if ((DateTime.Now - startCheck).Seconds > ((SharedCommon.ScanMode == ScanType.Manual) ? 15 : 15))
                {
                    break;
                }

                Thread.Sleep(1000 * 1);
            }

            // The Exited handler writes to this captured local, not to the static _exitCode
            // field, so the value read below comes from this run and not from
            // RunScheduledTask.
            string installerExitCode = "";
            bool htmCompleted = false;
            if (vtProcess != null)
            {
                // Raising events must be on for Exited to fire at all.
                vtProcess.EnableRaisingEvents = true;
                // The handler is attached after the process may already have exited. WaitForExit
                // with a timeout returns before async Exited handlers are guaranteed to run, so
                // installerExitCode can still be empty when read below. In that case it maps to
                // FailUnknownReturnCode.
                vtProcess.Exited += (sender, e) =>
                {
                    if (sender is Process _proc)
                    {
                        installerExitCode = _proc.ExitCode.ToString();

                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("exite code= " + installerExitCode, LogUtil.IndentType.None);
                    }
                };
                // return exit code use different method from if use process.ExitCode and before.HasExited
                // For before.HasExited, there may have exception, don't use this method
                htmCompleted = vtProcess.WaitForExit(timeOut);
            }

            // The task can outlive the watched process, so this loop waits for the task itself to
            // finish before deleting it, until the install timeout has passed.
            while (ScheduledTaskUtil.IsTaskRunning(diSoftPaq.ExecutableName) && (DateTime.Now - startCheck).TotalMilliseconds < timeOut)
            {
                Thread.Sleep(1000 * 1);
            }
            // The task is deleted on every path, whether or not the process was found.
            ScheduledTaskUtil.DeleteTask(diSoftPaq.ExecutableName);
            #endregion

            // Only a process that was found and exited within the timeout gets its exit code
            // mapped. A timeout, or a process never found within 15 seconds, ends as FailTimeout.
            if (htmCompleted)
            {
                diSoftPaq.SPExitCode = installerExitCode;
                SetMappingInstallationResult(diSoftPaq);

                // for UWP package, need wait
                if (diSoftPaq.Result == IssueResult.SuccessNoReboot && !string.IsNullOrEmpty(diSoftPaq.StorePackages))
                {
                    // A successful install of an update with store packages waits the caller's
                    // delay before returning.
                    if (LogUtil.IsDebug) LogUtil.LogDebugMessage("UWP package wait for= " + delay, LogUtil.IndentType.None);
                    Thread.Sleep(delay);
                }
            }
            else
            {
                diSoftPaq.Result = IssueResult.FailTimeout;
            }
        }

        private static void LoudRunInstaller(string filePath, string command, Update diSoftPaq)
        {
            // Loud run of an installer whose path is already resolved. It checks only that the
            // file exists, then runs it with the arguments through RunScheduledTask and maps the
            // exit code.
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("StartInstallSoftpaqsDirectly", LogUtil.IndentType.None);
            }

            if (!File.Exists(filePath))
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Doesn't exist, FailDownload.", LogUtil.IndentType.None);
                }
                diSoftPaq.Result = IssueResult.FailDownload;

            }
            else
            {
                //install softpaq here

                diSoftPaq.SPExitCode = RunScheduledTask(filePath, command);

                SetMappingInstallationResult(diSoftPaq);
            }
        }

        private static string RunScheduledTask(string filePath, string command = "")
        {
            // Starts the installer, waits for it and for what it starts, and returns the exit code
            // caught by WaitInstallProcess. It returns an empty string if no code was caught or
            // anything threw. The static is cleared first so a code left by an earlier run cannot
            // be returned.
            _exitCode = "";
            string exitCode = "";
           
            try
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("filePath:" + filePath, LogUtil.IndentType.None);
                }

                Process process = null;
                #region Use SessionProcess
                try
                {
                    // First attempt: cmd from the system directory, started through
                    // ProcessExtensions.StartProcessAsCurrentUser.
                    string programeName = System.IO.Path.Combine(Environment.SystemDirectory, "cmd.exe");

                    // With filePath C:\t\setup.exe and command /s, the arguments are /c START /B
                    // cmd /c "C:\t\setup.exe /s". START /B makes the outer cmd return at once, so
                    // the installer is not its direct child and has to be found by name below.
                    string args = $"/c START /B cmd /c \"{filePath} {command}\"";

                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Start the task.", LogUtil.IndentType.None);
                    }

                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Start the run process.", LogUtil.IndentType.None);
                    }

                    ProcessExtensions.StartProcessAsCurrentUser(programeName, args, null, false);

                }
                catch (Exception ex)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Exception when run as current user: " + ex.Message, LogUtil.IndentType.None);
                    }

                    // Fallback when the user-session start throws: the file is started directly
                    // from its own folder with the arguments, and its window is brought forward.
                    ProcessStartInfo processInfor = new ProcessStartInfo();
                    Process currentProcess = new Process();
                    processInfor.WorkingDirectory = Path.GetDirectoryName(filePath);
                    processInfor.FileName = filePath;
                    processInfor.UseShellExecute = false;
                    processInfor.Arguments = command;
                    currentProcess.StartInfo = processInfor;

                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("File name= " + processInfor.FileName, LogUtil.IndentType.None);
                    }

                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Start the process.", LogUtil.IndentType.None);
                    }
                    currentProcess.Start();

                    BringProcessToFront(currentProcess);


                    // This value is replaced by the name lookup on the first pass of the loop
                    // below.
                    process = currentProcess;
                }
                #endregion

                DateTime startCheck = DateTime.Now;
                Process consentProcess = null;
                bool consentInvoked = false;
                int UACExitCode = 0;
                // Polls once a second for the installer by name and for a consent process (the UAC
                // prompt). It ends when the installer appears, or after more than 15 seconds with
                // no consent process running; while a consent process runs, it keeps waiting with
                // no limit.
                while (true)
                {
                    consentProcess = Process.GetProcessesByName("consent").FirstOrDefault();
                    process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(filePath)).FirstOrDefault();
                    if (process != null)
                    {
                        break;
                    }
                    if (consentProcess == null && (DateTime.Now - startCheck).Seconds
                        > ((SharedCommon.ScanMode == ScanType.Manual) ? 15 : 15))
                    {
                        break;
                    }
                    // Subscribes once, to the first consent process seen, to capture its exit
                    // code.
                    if (!consentInvoked)
                    {
                        try
                        {
                            if (consentProcess != null)
                            {
                                consentInvoked = true;
                                consentProcess.EnableRaisingEvents = true;
                                consentProcess.Exited += (sender, e) =>
                                {
                                    if (LogUtil.IsDebug) LogUtil.LogDebugMessage("UAC Process exit", LogUtil.IndentType.None);
                                    if (sender is Process _proc) 
                                    {
                                        UACExitCode = _proc.ExitCode;
                                        if(LogUtil.IsDebug) {
                                            LogUtil.LogDebugMessage(String.Format("UAC Process exit code={0}", _proc.ExitCode.ToString()), LogUtil.IndentType.None);
                                        }
                                    }
                                };
                            }
                        }
                        catch(Exception ex) 
                        { 
                            if(LogUtil.IsDebug) 
                            { 
                                LogUtil.LogDebugMessage(String.Format("Exception={0}",ex.Message), LogUtil.IndentType.None);
                            }
                        }
                    }
                    Thread.Sleep(1000 * 1);
                }

                // The installer was not seen, so a second wait of up to 15 seconds follows. If the
                // consent process has exited with a non-zero code, that code is returned straight
                // away as this method's result, without going through WaitInstallProcess.
                if (process == null)
                {
                    startCheck = DateTime.Now;
                    while (true)
                    {
                        // Still has exit code
                        if (consentInvoked && UACExitCode != 0)
                        {
                            return UACExitCode.ToString();
                        }

                        process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(filePath)).FirstOrDefault();
                        if (process != null || (DateTime.Now - startCheck).Seconds
                            > ((SharedCommon.ScanMode == ScanType.Manual) ? 15 : 15))
                        {
                            break;
                        }
                        Thread.Sleep(1000 * 1);
                    }
                }
                else
                {
                    if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Process id:" + process.Id, LogUtil.IndentType.None);
                }

                // Set before WaitInstallProcess so the depth shown in its log lines starts at 1.
                _index = 1;
   
                // With no process found this does nothing, and the result is the empty string set
                // above.
                WaitInstallProcess(process);

                exitCode = _exitCode;
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception in RunScheduledTask " + ex.Message, LogUtil.IndentType.None);
                }
            }

            return exitCode;
        }


        private static void WaitInstallProcess(Process process)
        {
            // Follows a chain of processes. It waits for the first child of this process to
            // appear, follows that child the same way by recursion, and then waits for this
            // process itself with no timeout. Each level attaches an Exited handler that writes
            // _exitCode.
            if (process != null)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage(_index + " Process:" + process.ProcessName, LogUtil.IndentType.None);
                }

                // Tries to raise this process's window first, which can take up to about 30
                // seconds of waiting for a main window.
                BringProcessToFront(process);

                try
                {
                    // Subscription failures are ignored; in that case this level writes no exit
                    // code.
                    process.EnableRaisingEvents = true;
                    process.Exited += (sender, e) =>
                    {
                        if (sender is Process _proc)
                        {
                            string processExitCode = _proc.ExitCode.ToString();

                            if (LogUtil.IsDebug)
                                LogUtil.LogDebugMessage("Process " + process.ProcessName + " exite code= " + processExitCode, LogUtil.IndentType.None);

                            _exitCode = processExitCode;
                        }
                    };
                }
                catch { }

                Process vtProcess = null;
                int waitCount = 0;
                while (true)
                {
                    // Only the first child returned is followed; any other children are not waited
                    // on.
                    List<Process> vtSubProcesses = ProcessAPI.GetChildren(process);
                    if (vtSubProcesses.Count > 0)
                    {
                        int vtProcessId = vtSubProcesses[0].Id;
                        if (vtProcessId != -1)
                        {
                            try
                            {
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("Found sub process", LogUtil.IndentType.None);
                                }
                                vtProcess = Process.GetProcessById(vtProcessId);
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("Sub process: " + vtProcess.ProcessName, LogUtil.IndentType.None);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("exception when get sub process: " + ex.Message + ex.StackTrace, LogUtil.IndentType.None);
                                }
                            }
                        }
                    }

                    // Leaves the polling loop as soon as a child is found.
                    if (vtProcess != null)
                    {
                        _index = _index + 1;
                        break;
                    }
                    else
                    {
                        if (vtProcess == null)
                        {
                            // With no child found, the loop stops once more than five polls (about
                            // six seconds) have passed and the process has ended. While the
                            // process is still running, it keeps polling with no limit.
                            if (waitCount > 5 && process.HasExited)
                            {
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("Can't find sub process and process " + process.ProcessName + " ended, exit.", LogUtil.IndentType.None);
                                }
                                break;
                            }
                        }
                    }
                    Thread.Sleep(1000);
                    waitCount++;
                }


                if (vtProcess != null)
                {
                    // The child and its own chain are waited on completely before this process.
                    WaitInstallProcess(vtProcess);
                }

                try
                {
                    if (!process.HasExited)
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("wait process: " + process.ProcessName, LogUtil.IndentType.None);
                        }
                    }

                    // Waits with no timeout; exceptions here are only logged.
                    process.WaitForExit();

                }
                catch (Exception ex)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("exception when wait process: " + ex.Message + ex.StackTrace, LogUtil.IndentType.None);
                    }
                }
            }
        }

        /// <summary>
        /// Fills placeholders in a printer command after checking the values. Any other action type
        /// gets the command back unchanged with true; false makes the caller report
        /// FailInvalidSilentCommand.
        /// </summary>
        private static bool ParseCommand(Update actionItem, string path, ref string command)
        {

            string physicalUpdatePath = path;
            if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Start ParseCommand." + command, LogUtil.IndentType.None);

            if (actionItem.ActionType == ActionTypeEnum.PrinterDriver)
            {
                string model_no = GetProductModel(actionItem.SerialNumber);
                // The version, the product model and the extraction folder must all pass. A
                // missing ProductConfigDyn.xml yields an empty model, which is judged by
                // IsValidCommandField like any other value.
                if (!(FieldValidator.IsValidCommandField(actionItem.SPVersion) &&
                    FieldValidator.IsValidCommandField(model_no) &&
                    FileValidator.IsValidFileFormat(physicalUpdatePath)
                    ))
                {
                    return false;
                }

                string ProductLineCode = DeviceUtil.GetDeviceKeyValue("ProductLineCode", actionItem.SerialNumber);
                bool isUSB = string.Compare(DeviceUtil.GetDeviceKeyValue("DeviceType", actionItem.SerialNumber), "usb", true) == 0;
                string ipAddress = DeviceUtil.GetDeviceKeyValue("Location", actionItem.SerialNumber);
                // USB printers need only a Location that passes the field check. Network printers
                // need a Location that parses as an IP address, but only when the command uses the
                // IP placeholder.
                if (isUSB)
                {
                    if (!FieldValidator.IsValidCommandField(ipAddress))
                    {
                        return false;
                    }
                }
                else if (command.Contains("{IpAddress}") || command.Contains("{ipAddress}"))
                {
                    if (!IPAddress.TryParse(ipAddress.Trim(), out IPAddress ip))
                    {
                        return false;
                    }
                }

                // Both capitalizations of each placeholder are replaced with the same value.
                List<Tuple<string, string>> keyValueList = new List<Tuple<string, string>>();
                keyValueList.Add(new Tuple<string, string>("{IpAddress}", ipAddress));
                keyValueList.Add(new Tuple<string, string>("{ipAddress}", ipAddress));
                keyValueList.Add(new Tuple<string, string>("{LedmProductModel}", model_no));
                keyValueList.Add(new Tuple<string, string>("{ledmProductModel}", model_no));
                keyValueList.Add(new Tuple<string, string>("{version}", actionItem.SPVersion));
                keyValueList.Add(new Tuple<string, string>("{updatePath}", physicalUpdatePath));
                keyValueList.Add(new Tuple<string, string>("{resources}", SharedCommon.RESOURCE_PATH));
                foreach (Tuple<string, string> keyValue in keyValueList)
                {
                    command = command.Replace(keyValue.Item1, keyValue.Item2);
                    // After the path or resources value is inserted, every doubled backslash in
                    // the whole command becomes a single one. With path "C:\sp\" and command
                    // "{updatePath}\setup.exe", the result goes from C:\sp\\setup.exe to
                    // C:\sp\setup.exe; doubled backslashes elsewhere in the command collapse too.
                    if (keyValue.Item1 == "{updatePath}" || keyValue.Item1 == "{resources}")
                    {
                        command = command.Replace(@"\\", @"\");
                    }
                }
            }
            if (LogUtil.IsDebug) LogUtil.LogDebugMessage("End ParseCommand." + command, LogUtil.IndentType.None);

            return true;
        }


        #endregion

        #region cab extract
        private static bool ExtractSoftPaq(string fileName, string downloadFolder, string decompressFolder, string decompressType)
        {
            // Copies the package into a fresh temporary folder, then extracts that copy into
            // decompressFolder, which is emptied first. It returns true only when the
            // type-specific extractor succeeds; "self" counts as success without extracting, while
            // an unknown, differently cased or empty type returns false.
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Start decompress " + decompressType, LogUtil.IndentType.None);
            }
            bool decompressSuccess = false;
            string tmpRoot = Path.Combine(downloadFolder, "tmp");
            // The temporary folder is tmp plus the first 8 of the Guid's 32 hex digits, for
            // example tmp\3f2a9c1b.
            string tmpFolder = Path.Combine(tmpRoot, Guid.NewGuid().ToString("n").Substring(0, 8));
            string sourceTmpFile = Path.Combine(tmpFolder, fileName);
            // The whole tmp root is removed before and after, so leftovers from earlier runs are
            // cleared as well.
            FileUtil.DeleteFolder(tmpRoot);
            try
            {
                Directory.CreateDirectory(tmpFolder);
                if (Directory.Exists(decompressFolder))
                {
                    FileUtil.DeleteFolder(decompressFolder);
                }
                Directory.CreateDirectory(decompressFolder);
                FileUtil.RemoveFileSecurity(decompressFolder);
                // Extraction reads the copy, and the original stays in downloadFolder.
                File.Copy(Path.Combine(downloadFolder, fileName), sourceTmpFile);
                if (!string.IsNullOrEmpty(decompressType))
                {
                    // The match is case-sensitive: "Zip" or "CAB" fall to default and fail.
                    switch (decompressType)
                    {
                        case "7zip":
                            decompressSuccess = Un7z(decompressFolder, sourceTmpFile);
                            break;
                        case "zip":
                            decompressSuccess = Unzip(decompressFolder, sourceTmpFile);
                            break;
                        case "cab":
                            decompressSuccess = ExtractCab(decompressFolder, sourceTmpFile);
                            break;
                        case "self":
                            decompressSuccess = true;
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Exception in ExtractSoftPaq: " + ex.Message, LogUtil.IndentType.None);
                }
            }
            // Runs even after an exception, since the catch above does not rethrow.
            FileUtil.DeleteFolder(tmpRoot);
            return decompressSuccess;
        }

        private static bool ExtractCab(string tmpDir, string filePath)
        {
            // Unpacks a cab into tmpDir by running Extract.exe from the application folder as a
            // scheduled task. Both the archive and the tool must pass the path and signature
            // checks first.
            bool successful = false;
            FileStream fs = null;
            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("Extract cab", LogUtil.IndentType.None);
            try
            {
                string extractexc = Path.Combine(SharedCommon.CurrentAppFolder, "Extract.exe");
                if (!FileValidator.VerifyFilePath(filePath) || !FileValidator.VerifyHPSignature(filePath)
                    || !FileValidator.VerifyFilePath(extractexc) || !FileValidator.VerifyHPSignature(extractexc))
                {
                    return false;
                }

                // The tool is held open for reading and locked over its whole length until
                // finally, so no other handle can write to it between the checks and the run.
                fs = new FileStream(extractexc, FileMode.Open, FileAccess.Read, FileShare.Read);
                fs.Lock(0, fs.Length);
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Valid cab", LogUtil.IndentType.None);
                // The task name "Extract" is shared with Un7z, so any leftover task with that name
                // is deleted before a new one is created.
                string taskName = "Extract";
                if (ScheduledTaskUtil.DoesDORDALIOTaskExist(taskName))
                    ScheduledTaskUtil.DeleteTask(taskName);
                ScheduledTaskUtil.CreateInstantTask(extractexc, taskName, "/E /L \"" + tmpDir + "\" \"" + filePath + "\"", false);
                ScheduledTaskUtil.StartTask(taskName);
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("start extract", LogUtil.IndentType.None);
                DateTime startTime = DateTime.Now;
                bool timedOut = false;
                // Polls every 3 seconds. The Minutes component passes 15 at 16 minutes, so a run
                // lasting longer than about 16 minutes counts as timed out.
                do
                {
                    Thread.Sleep(3000);
                    if ((DateTime.Now - startTime).Minutes > 15)
                    {
                        timedOut = true;
                        break;
                    }
                } while (ScheduledTaskUtil.IsTaskRunning(taskName));
                // Success only means the task stopped within the limit; the tool's own exit code
                // is never read.
                successful = !timedOut;
                if (!successful)
                {
                    // On a timeout, the first process named Extract is killed before the task is
                    // deleted.
                    Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(extractexc));
                    if (processes != null && processes.Count() > 0)
                    {
                        processes.FirstOrDefault().Kill();
                    }
                }
                ScheduledTaskUtil.DeleteTask(taskName);
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("finish extract", LogUtil.IndentType.None);
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Exception in ExtractCab: " + ex.Message, LogUtil.IndentType.None);
            }
            finally
            {
                // Unlock must cover the same range as Lock, and it does, since the file length is
                // unchanged.
                if (fs != null)
                {
                    fs.Unlock(0, fs.Length);
                    fs.Dispose();
                }
            }
            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("End extract cab", LogUtil.IndentType.None);
            return successful;
        }

        private static bool Unzip(string tmpDir, string filePath)
        {
            // Extracts with ZipFile after the signature and path checks. It returns false on a
            // failed check or on any exception, such as ZipFile refusing to overwrite a file that
            // already exists in tmpDir.
            try
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Extract zip", LogUtil.IndentType.None);
                if (FileValidator.VerifyHPSignature(filePath) && FileValidator.VerifyFilePath(filePath))
                {
                    System.IO.Compression.ZipFile.ExtractToDirectory(filePath, tmpDir);
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("End Extract zip", LogUtil.IndentType.None);
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Exception in Extract zip: " + ex.Message, LogUtil.IndentType.None);
            }
            return false;
        }

        private static bool Un7z(string tmpDir, string filePath)
        {
            // Same flow as ExtractCab, using 7za.exe from the application folder, except that the
            // tool is checked with IsValidSignature rather than the file validator's signature
            // check.
            bool successful = false;
            FileStream fs = null;
            try
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Extract 7z", LogUtil.IndentType.None);
                string _7zxp = Path.Combine(SharedCommon.CurrentAppFolder, "7za.exe");
                if (!FileValidator.VerifyFilePath(filePath) || !FileValidator.VerifyHPSignature(filePath)
                    || !FileValidator.VerifyFilePath(_7zxp) || !HPSignCheck.IsValidSignature(_7zxp, false))
                {
                    return false;
                }

                fs = new FileStream(_7zxp, FileMode.Open, FileAccess.Read, FileShare.Read);
                fs.Lock(0, fs.Length);
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Valid 7z", LogUtil.IndentType.None);
                string taskName = "Extract";
                if (ScheduledTaskUtil.DoesDORDALIOTaskExist(taskName))
                    ScheduledTaskUtil.DeleteTask(taskName);
                // Arguments: x to extract with paths, the quoted archive, -o followed directly by
                // the output folder with no space, and -y to answer yes to any prompt.
                ScheduledTaskUtil.CreateInstantTask(_7zxp, taskName, "x \"" + filePath + "\" -o\"" + tmpDir + "\" -y", false);
                ScheduledTaskUtil.StartTask(taskName);
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("start extract", LogUtil.IndentType.None);
                DateTime startTime = DateTime.Now;
                bool timedOut = false;
                do
                {
                    Thread.Sleep(3000);
                    if ((DateTime.Now - startTime).Minutes > 15)
                    {
                        timedOut = true;
                        break;
                    }
                } while (ScheduledTaskUtil.IsTaskRunning(taskName));
                successful = !timedOut;
                if (!successful)
                {
                    Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_7zxp));
                    if (processes != null && processes.Count() > 0)
                    {
                        processes.FirstOrDefault().Kill();
                    }
                }
                ScheduledTaskUtil.DeleteTask(taskName);
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("finish extract", LogUtil.IndentType.None);
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Exception in Extract 7z: " + ex.Message, LogUtil.IndentType.None);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Unlock(0, fs.Length);
                    fs.Dispose();
                }
            }
            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("End zip", LogUtil.IndentType.None);
            return successful;
        }
        #endregion

        #region UpdateController
        private static string GetProductModel(string sn)
        {
            // Reads the printer's make and model from ProductConfigDyn.xml in the printer's device
            // folder. A missing file gives an empty string, while a malformed file throws from
            // Load.
            string productCode = string.Empty;
            string prodCfgDynXmlPath = Path.Combine(SharedCommon.DEVICE_FOLDER_PATH, sn, "ProductConfigDyn.xml");

            if (!File.Exists(prodCfgDynXmlPath))
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("ProductConfigDyn.xml file not exist for printer " + sn, LogUtil.IndentType.None);
                }
                return string.Empty;
            }
            XmlDocument prodCfgDynXml = new XmlDocument();
            prodCfgDynXml.Load(prodCfgDynXmlPath);
            XmlNamespaceManager xnsmgr = new XmlNamespaceManager(prodCfgDynXml.NameTable);
            // Each root attribute is registered as a namespace prefix, so xmlns:dd="..." registers
            // "dd". An attribute with no colon, such as a default xmlns, makes Split return one
            // element and the index throw, so it is registered under "prdcfgdyn" instead.
            foreach (XmlAttribute attr in prodCfgDynXml.DocumentElement.Attributes)
            {
                string key = "prdcfgdyn";
                try
                {
                    key = attr.Name.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[1];
                }
                catch (Exception ex)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Exception when trying to get prefix 'prdcfgdyn' for printer " + sn + ":" + ex.Message, LogUtil.IndentType.None);
                    }
                }
                xnsmgr.AddNamespace(key, attr.Value);
            }

            // The XPath uses the prdcfgdyn and dd prefixes. If either is not registered,
            // SelectSingleNode throws on the undefined prefix, and InstallUpdateUsingCommand turns
            // that into FailInstall.
            XmlNode makeAndModelNode = prodCfgDynXml.DocumentElement.SelectSingleNode("prdcfgdyn:ProductInformation/dd:MakeAndModel", xnsmgr);
            if (makeAndModelNode != null)
                productCode = makeAndModelNode.InnerText;
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Get version from ProductConfigDyn.xml" + productCode, LogUtil.IndentType.None);
            }
            return productCode;
        }
        #endregion

        #region Updater
        #region result map
        private static void SetMappingInstallationResult(Update update)
        {
            // Maps update.SPExitCode to a Result, checking the update's own semicolon-separated
            // code lists first and the fixed defaults second.
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("SetMappingInstallationResult", LogUtil.IndentType.None);
            }

            string exitCode = update.SPExitCode;
            List<string> noRebootSuccess = new List<string>();
            List<string> noRebootFail = new List<string>();
            List<string> reboot = new List<string>();
            List<string> noRebootCancel = new List<string>();
            if (!String.IsNullOrEmpty(update.NoRebootSuccessReturnCode))
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("NoRebootSuccessReturnCode=" + update.NoRebootSuccessReturnCode, LogUtil.IndentType.None);
                }

                // "0;1641;" becomes ["0", "1641"]. Empty entries are dropped, so an empty exit
                // code never matches any list.
                noRebootSuccess = new List<string>(update.NoRebootSuccessReturnCode.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }

            if (!String.IsNullOrEmpty(update.NoRebootFailureReturnCode))
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("NoRebootFailureReturnCode=" + update.NoRebootFailureReturnCode, LogUtil.IndentType.None);
                }

                noRebootFail = new List<string>(update.NoRebootFailureReturnCode.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }

            if (!String.IsNullOrEmpty(update.RebootSuccessReturnCode))
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("RebootSuccessReturnCode=" + update.RebootSuccessReturnCode, LogUtil.IndentType.None);
                }

                reboot = new List<string>(update.RebootSuccessReturnCode.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }

            if (!String.IsNullOrEmpty(update.NoRebootCancelReturnCode))
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("NoRebootCancelReturnCode=" + update.NoRebootCancelReturnCode, LogUtil.IndentType.None);
                }

                noRebootCancel = new List<string>(update.NoRebootCancelReturnCode.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }

            // Matching is an exact string comparison, in this order: no-reboot success, no-reboot
            // failure, cancel, reboot. A code listed twice takes the first match, so "3010" in
            // both the failure and reboot lists gives FailInstall; " 0" with a space does not
            // match "0".
            if (noRebootSuccess.Contains(exitCode))
            {
                update.Result = IssueResult.SuccessNoReboot;
            }
            else if (noRebootFail.Contains(exitCode))
            {
                update.Result = IssueResult.FailInstall;
            }
            else if (noRebootCancel.Contains(exitCode))
            {
                update.Result = IssueResult.Cancel;
            }
            else if (reboot.Contains(exitCode))
            {
                update.Result = IssueResult.SuccessReboot;
            }
            else
            {
                // default mapping from HTM
                if (String.IsNullOrEmpty(exitCode))
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("ExitCode is empty.", LogUtil.IndentType.None);
                    }

                    update.Result = IssueResult.FailUnknownReturnCode;
                }
                else if (exitCode == "0")
                {
                    // The defaults apply only when no list names the code: "0" maps to success,
                    // "1602" and "1223" to cancel, "3010" to success with reboot, and any other
                    // code to FailUnknownReturnCode.
                    update.Result = IssueResult.SuccessNoReboot;
                }
                else if (exitCode == "1602" || exitCode == "1223")
                {
                    update.Result = IssueResult.Cancel;
                }
                else if (exitCode == "3010")
                {
                    update.Result = IssueResult.SuccessReboot;
                }
                else
                {
                    update.Result = IssueResult.FailUnknownReturnCode;
                }
            }

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Mapped result= " + update.Result, LogUtil.IndentType.None);
            }
        }
        #endregion

        #region BringProcessToFront
        private static bool BringProcessToFront(Process process, Func<bool> IsCancelled = null)
        {
            // Waits for the process's main window and tries to make it the foreground window. It
            // returns true when the window became foreground or when IsCancelled reported true,
            // and false otherwise or on an exception.
            try
            {

                List<String> activeProcessNames = new List<String>();

                if (process != null)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Bring process to front for " + process.ProcessName, LogUtil.IndentType.None);
                    }

                    IntPtr mainuiHandle = process.MainWindowHandle;
                    DateTime startCheck = DateTime.Now;
                    // Polls every 500 ms. The Seconds component passes 30 at 31 s, after which the
                    // loop gives up and carries on with whatever handle it has, which may be zero.
                    while (mainuiHandle == IntPtr.Zero)
                    {
                        if (IsCancelled != null && IsCancelled())
                        {
                            return true;
                        }
                        if ((DateTime.Now - startCheck).Seconds > 30)
                        {
                            break;
                        }
                        mainuiHandle = process.MainWindowHandle;
                        Thread.Sleep(500);
                    }

                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("MainWindowHandle= " + mainuiHandle.ToString(), LogUtil.IndentType.None);
                    }
                    // Sends a left Ctrl press and release just before SetForegroundWindow, a call
                    // Windows may refuse for a process that did not receive the most recent input.
                    keybd_event(VK_LCONTROL, 0x45, EXTENDEDKEY, 0);
                    keybd_event(VK_LCONTROL, 0x45, EXTENDEDKEY | KEYUP, 0);
                    SetForegroundWindow(mainuiHandle);

                    IntPtr foregroundWindHandle = GetForegroundWindow();
                    // The outcome is checked rather than assumed, since SetForegroundWindow can
                    // return without the window actually becoming foreground.
                    return foregroundWindHandle.Equals(mainuiHandle);
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in BringProcessToFront: " + ex.Message, LogUtil.IndentType.None);
                }
            }
            return false;
        }



        #endregion


        #region Check full screen
        internal static bool CheckFullScreen()
        {
            // Get the desktop window.
            IntPtr hDeskWnd = GetDesktopWindow();

            // Get the shell's window handle.
            IntPtr hShellWnd = GetShellWindow();

            // Reports whether the foreground window belongs to something other than the desktop,
            // the shell or explorer, and covers its whole monitor.
            bool isFullScreen = false;

            // Got active window.
            RECT vtAppRect;
            Rectangle screenBounds;
            IntPtr handle = GetForegroundWindow();
            if (!handle.Equals(IntPtr.Zero))
            {
                int pid;
                GetWindowThreadProcessId(handle, out pid);
                // GetProcessById throws if that process has already ended. There is no catch here,
                // so the exception reaches the caller.
                Process p = Process.GetProcessById(pid);

                // If application is foreground and it is not desktop window and shell window, and it is not explorer, then 
                if (!handle.Equals(hDeskWnd) && !handle.Equals(hShellWnd) && p.ProcessName != "explorer")
                {
                    GetWindowRect(handle, out vtAppRect);
                    Rectangle rect = new Rectangle(vtAppRect.Left, vtAppRect.Top, vtAppRect.Right - vtAppRect.Left,
                        vtAppRect.Bottom - vtAppRect.Top);
                    screenBounds = Screen.FromHandle(handle).Bounds;

                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage(string.Format("the current screenbounds: height: {0}, width: {1} \n", screenBounds.Height, screenBounds.Width), LogUtil.IndentType.None);
                        LogUtil.LogDebugMessage(string.Format("the current foreground app's bounds: height: {0}, width: {1} \n", rect.Height, rect.Width), LogUtil.IndentType.None);
                    }
                    // Contains is true when the monitor bounds lie wholly inside the window, equal
                    // bounds included. A 1920x1080 window at 0,0 on a 1920x1080 monitor counts; a
                    // maximized window that stops above the taskbar at 1920x1040 does not.
                    if (rect.Contains(screenBounds))
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("current app is in full screen mode", LogUtil.IndentType.None);
                        }
                        isFullScreen = true;
                    }
                }
            }

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("CheckFullScreen return= " + isFullScreen.ToString(), LogUtil.IndentType.None);
            }

            return isFullScreen;
        }
        #endregion
        #region environment variable

        /// <summary>
        /// Puts the printer's Location into the current user's environment key as
        /// dordalioPrinterFirmware for the installer to read. It is skipped when the Location is empty,
        /// and failures are ignored.
        /// </summary>
        private static void AddEnvrionmentVar(Update update)
        {
            try
            {
                string ipAddress = DeviceUtil.GetDeviceKeyValue("Location", update.SerialNumber);
                RegistryKey environment = SharedCommon.GetEnvironmentKeyForCurrentUser();
                if (environment != null && !string.IsNullOrEmpty(ipAddress))
                {
                    environment.SetValue("dordalioPrinterFirmware", ipAddress);
                }
            }
            catch (Exception)
            {

            }
        }

        private static void RemoveEnvrionmentVar()
        {
            // Deletes the value that AddEnvrionmentVar set. DeleteValue throws when the value is
            // missing, and the catch turns that, like any other failure, into a no-op, so calling
            // this after a skipped add changes nothing.
            try
            {
                RegistryKey environment = SharedCommon.GetEnvironmentKeyForCurrentUser();
                if (environment != null)
                {
                    environment.DeleteValue("dordalioPrinterFirmware");
                }
            }
            catch
            {

            }
        }
        #endregion
        #endregion
    }
}
