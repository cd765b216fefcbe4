using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Management;
using System.Threading;
using System.Diagnostics;
using System.IO;
using HP.SUDFClient.Common;

namespace MitaLia
{
    class SingleInstanceUtil
    {
        private static Mutex singleInstanceMutex;
        private static NamedPipeServerStream pipeServer;
        private static int BufferSize = 32768;

        /// <summary>
        /// These are sentinel values that getProcessOwner returns in place of an owner.
        /// </summary>
        private static string[] procGetOwnerErrStr = new string[]
        {
            "NO OWNER",
            "GET OWNER ERROR"
        };

        /// <summary>
        /// Returns One only when this process created the global mutex. Otherwise it returns More,
        /// or DifferentUsersMore in Manual mode when another user's lock file is held. Any
        /// exception falls through to More.
        /// </summary>
        internal static SingleInstanceStatus IsFirstInstance(Application app)
        {
            try
            {
                bool firstInstance;

                #region MyRegion For Language switch bug:3745
                //The mutex is Global so that its namespace matches the global pipe namespace. Otherwise,
                //if a non-admin user opens the service UI and then switches the language, step 5 of the power app fails at once with ERROR_ACCESS_DENIED and the screen shows HPSA as already running.
                MutexSecurity mutextSecurity = new MutexSecurity();
                // Modify and Synchronize let processes of other users and elevations open and wait
                // on the global mutex.
                mutextSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));

                try
                {
                    // If the mutex exists but does not grant FullControl to this caller,
                    // OpenExisting throws. The constructor below then opens that same mutex and
                    // reports firstInstance as false.
                    singleInstanceMutex = Mutex.OpenExisting("Global\\" + Assembly.GetExecutingAssembly().GetName().Name, MutexRights.FullControl);// for old mutex, the mutexsecurity by default should be "Security"
                    firstInstance = false;
                }
                catch (Exception)
                {
                    // initiallyOwned is true, so the first instance holds the mutex until
                    // ReleaseMuTex disposes it.
                    singleInstanceMutex = new Mutex(true, "Global\\" + Assembly.GetExecutingAssembly().GetName().Name, out firstInstance, mutextSecurity);
                }
                #endregion

                Process currentProcess = Process.GetCurrentProcess();
                int currentProcessID = currentProcess.Id;
                // Every instance listens, not only the first, because senders address a process by
                // its Id as the pipe name.
                ListenForInstancePipeRequests(currentProcessID.ToString());
                if (firstInstance)
                {
                    LogUtil.Init("MitaLia", false, false);

                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("Create file lock", LogUtil.IndentType.None);

                    if (!Directory.Exists(_LockPath))
                    {
                        Directory.CreateDirectory(_LockPath);
                    }
                    try
                    {
                        // File.Create opens the file with FileShare.None, and lockFile keeps it
                        // open for the life of the process. GetInstanceFileLock relies on this:
                        // another process's OpenRead fails only while this file is held. A failure
                        // to create the file is ignored, and the instance stays first.
                        lockFile = File.Create(Path.Combine(_LockPath,SharedCommon.CurrentUserSID));
                    }
                    catch
                    {
                    }

                    return SingleInstanceStatus.One;
                }
                else
                {
                    LogUtil.Init("MitaLia" + currentProcess.Id, false, false);

                    // Only Manual mode goes on to forward a command. Every other mode returns More
                    // without contacting the running instance.
                    if (SharedCommon.ScanMode == ScanType.Manual)
                    {
                        if (!SharedCommon.IsAppCancelled && !SharedCommon.Shutdown)
                        {
                            // This check is skipped when cancelling or shutting down, so those
                            // commands reach instances of any user.
                            if (GetInstanceFileLock() != SharedCommon.CurrentUserSID)
                            {
                                return SingleInstanceStatus.DifferentUsersMore;
                            }
                        }
                    }
                    else
                    {
                        return SingleInstanceStatus.More;
                    }

                    // Matching is by this process's own name. The command goes to every other
                    // matching process, not only the first one found.
                    Process[] alreadyRunningProcess = Process.GetProcessesByName(currentProcess.ProcessName);
                    foreach (Process currentlyRunnigProcess in alreadyRunningProcess)
                    {
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("process" + currentlyRunnigProcess.Id, LogUtil.IndentType.None);

                        if (currentlyRunnigProcess.Id != currentProcess.Id)
                        {
                            //send command to the first running HPSF instance
                            string otherArgs = getProcessCommandLine(currentlyRunnigProcess.Id).ToLower();
                            if (LogUtil.IsDebug)
                                LogUtil.LogDebugMessage(String.Format("Another process args: {0}", otherArgs), LogUtil.IndentType.None);
                            // Instances launched to cancel or shut down are skipped, so a command
                            // is never forwarded to another sender.
                            if (otherArgs.Contains("cancel"))//cancel command
                            {
                                continue;
                            }
                            else if (otherArgs.Contains("shutdown"))//shutdown command
                            {
                                continue;
                            }
                            else if (SharedCommon.IsAppCancelled)//the app is cancelled, and the second instance is notifying the main one to cancel
                            {
                                SendCommandToFirstIntance("cancel", currentlyRunnigProcess.Id.ToString());
                            }
                            else if (SharedCommon.Shutdown)//shutdown command
                            {
                                SendCommandToFirstIntance("shutdown", currentlyRunnigProcess.Id.ToString());
                            }
                            else if (SharedCommon.ScanMode == ScanType.Manual)//when power App is launch, scan id will be notified to the first instance.
                            {
                                SendCommandToFirstIntance(SharedCommon.SerialNumberToScan, currentlyRunnigProcess.Id.ToString());
                            }
                            else
                            {
                                Environment.Exit(-993);
                            }
                        }
                        else
                        {
                            if (LogUtil.IsDebug)
                                LogUtil.LogDebugMessage("Is current process", LogUtil.IndentType.None);
                        }
                    }
                    return SingleInstanceStatus.More;
                }
            }
            catch (Exception exp)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Exception in CheckIfFirstInstance: " + exp.Message, LogUtil.IndentType.None);
            }

            // Also reached when the lock directory is missing, because Directory.GetFiles throws.
            return SingleInstanceStatus.More;
        }
        /// <summary>
        /// Safe to call more than once; the field is cleared after Dispose.
        /// </summary>
        internal static void ReleaseMuTex()
        {
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.Dispose();
                singleInstanceMutex = null;
            }
        }

        /// <summary>
        /// This method is used to listen to any pipe request by other instance to notify this instance.
        /// </summary>
        /// <param name="pipeName"></param>
        public static void ListenForInstancePipeRequests(string pipeName)
        {
            try
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("ListenForInstancePipeRequests", LogUtil.IndentType.None);
                // Allow all the authenticated users full access for this pipe. We need this access in order to broadcast our upgrade intent to all possible instances launched on this machine
                // Where the instances can be admin or non-admin.
                PipeSecurity pipeSecurity = new PipeSecurity();
                // Everyone gets ReadWrite, so a client of any user or elevation can connect.
                PipeAccessRule rule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);
                pipeSecurity.AddAccessRule(rule);
                // Make the pipe non-hardended. This is because a non-admin powerapp will be be able to request this pipe created by an admin powerapp.
                // This is also the only way for the new instance to request the pipe created by an older instance.
                // There might be some risk incurring by non-hardened pipe, but eventually even elevating to System can't completely prevent it. Because a malware running as System can directly takecontrol without this pipe.
                pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, BufferSize, BufferSize, pipeSecurity);
                pipeServer.BeginWaitForConnection(new AsyncCallback(WaitForPipeConnectionCallBack), pipeServer);
            }
            catch (Exception exp)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Exception in ListenForInstancePipeRequests: " + exp.Message, LogUtil.IndentType.None);
            }

        }

        /// <summary>
        /// This method is used to sent a command to the first instance.
        /// </summary>
        /// <param name="commandMessage"></param>
        private static void SendCommandToFirstIntance(string commandMessage, string pipeName)
        {
            try
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage(commandMessage + " command is sent  to: " + pipeName, LogUtil.IndentType.None);
                // The pipe is on the local machine. Connect waits at most 3000 ms and then throws;
                // the exception is logged and the command is dropped.
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.WriteThrough))
                {
                    pipeClient.Connect(3000);
                    // The server decodes with Encoding.Default too, and reads at most 5012 bytes
                    // in one Read, so commands must stay within that.
                    byte[] _buffer = Encoding.Default.GetBytes(commandMessage);
                    pipeClient.Write(_buffer, 0, _buffer.Length);
                }

            }
            catch (Exception exp)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Exception in SendCommandToFirstIntance: " + exp.Message + exp.StackTrace, LogUtil.IndentType.None);
            }

        }

        /// <summary>
        /// This method is used to close the instance pipe server
        /// </summary>
        public static void CloseInstancePipe()
        {
            if (pipeServer != null)
            {
                pipeServer.Close();
                pipeServer.Dispose();
                pipeServer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. A null field means CloseInstancePipe already ran, so
        /// nothing is read.
        /// </summary>
        private static void WaitForPipeConnectionCallBack(IAsyncResult iar)
        {
            if (pipeServer == null)
            {
                return;
            }
            try
            {
                string command = "";
                // The static field is pointed at the stream that accepted this connection.
                // CloseInstancePipe inside the block nulls it, and the second Dispose from using
                // is harmless.
                using (pipeServer = (NamedPipeServerStream)iar.AsyncState)
                {
                    pipeServer.EndWaitForConnection(iar);
                    byte[] _buffer = new byte[5012];
                    int bytes = pipeServer.Read(_buffer, 0, 5012);
                    // bytes is the count actually read. For "cancel", 6 bytes are read, the
                    // 5012-character string carries trailing NULs, and it is cut to 6 characters.
                    command = Encoding.Default.GetString(_buffer).Substring(0, bytes);
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("Receive command: " + command, LogUtil.IndentType.None);
                    CloseInstancePipe();// close it to ensure only one instance process will handle the command when several ones are running.
                }

                //restart listening for pipe request ASAP
                ListenForInstancePipeRequests(Process.GetCurrentProcess().Id.ToString());

                // Comparison is exact and case-insensitive. Any other text, including a serial
                // number sent from a Manual launch, only brings the main window forward.
                if (string.Compare(command, "cancel", true) == 0)
                {
                    //Start HPSF UI with message of cancellation of current instance
                    //You may show the message here or on second instance start up.Currently we are showing
                    //it on second instance. This is UI logic and can be implemented as per product.
                    SharedCommon.IsAppCancelled = true;
                }
                else if (string.Compare(command, "shutdown", true) == 0)
                {
                    // Window work is marshalled to the UI thread. While installing, a visible
                    // window shows an AlertBox instead of shutting down, and a hidden window is
                    // left as it is.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MainWindow window = Application.Current.MainWindow as MainWindow;
                        if (SharedCommon.IsInstalling && window != null)
                        {
                            if (window.Visibility == Visibility.Visible)
                            {
                                window.ccAlertOverlay.Content = new AlertBox();
                                showMainWindow();
                            }
                        }
                        else
                        {
                            Application.Current.Shutdown();
                        }
                    }));
                }
                else//show main window
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        showMainWindow();
                    }));
                }

            }
            catch (Exception exp)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Exception in WaitForConnectionCallBack: " + exp.Message, LogUtil.IndentType.None);
            }
        }

        private static string getProcessOwner(int processId)
        {
            string processOwner = null;
            try
            {
                ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(
                    "Select * From Win32_Process Where ProcessID = " + processId);
                ManagementObjectCollection processList = managementObjectSearcher.Get();
                foreach (ManagementObject managementObject in processList)
                {
                    //Get the owner of the process
                    String[] argList = new string[] { string.Empty, string.Empty };
                    if (Convert.ToInt32(managementObject.InvokeMethod("GetOwner", argList)) == 0)
                    {
                        processOwner = argList[1] + "\\" + argList[0];
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("[INFO] Getting the owner of the process [ID " + processId + "] succesfully: " + processOwner, LogUtil.IndentType.None);
                        return processOwner;
                    }
                }
                processOwner = procGetOwnerErrStr[0];
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("[WARN] Failed to get the owner of the process [ID " + processId + "]: " + processOwner, LogUtil.IndentType.None);
                return processOwner;
            }
            catch (Exception ex)
            {
                processOwner = procGetOwnerErrStr[1];
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("[ERROR] Getting process owner failed with exceptions, [ID " + processId + "] - [" + processOwner + "]: " + ex.ToString(), LogUtil.IndentType.None);
                return processOwner;
            }
        }

        /// <summary>
        /// The command line of another process, read through WMI: the StartInfo of a process that
        /// this one did not start is empty. Returns "" when it cannot be read.
        /// </summary>
        private static string getProcessCommandLine(int processId)
        {
            try
            {
                using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(
                    "Select CommandLine From Win32_Process Where ProcessID = " + processId))
                {
                    foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                    {
                        // Convert.ToString(null) gives "", so an unreadable CommandLine yields an
                        // empty string.
                        return Convert.ToString(managementObject["CommandLine"]);
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        private static string _LockPath = Path.Combine(SharedCommon.DEVICE_FOLDER_PATH, "__Lock");
        private static FileStream lockFile;

        /// <summary>
        /// Returns the Sid whose lock file is held open by a running MitaLia, which may be not the current user.
        /// If no lock file is in use, the current user's Sid is returned.
        /// </summary>
        internal static string GetInstanceFileLock()
        {
            // A file left by an exited process opens without error and is skipped. Any open
            // failure, access denial included, counts as held.
            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("GetInstanceFileLock", LogUtil.IndentType.None);
            string FirstUser = SharedCommon.CurrentUserSID;
            foreach (string file in Directory.GetFiles(_LockPath))
            {
                try
                {
                    // Set before the open so the catch returns this file's name.
                    FirstUser = Path.GetFileName(file);
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage(String.Format("lock file: {0}", file), LogUtil.IndentType.None);
                    using (File.OpenRead(file))
                    {
                    }
                }
                catch
                {
                    LogUtil.LogDebugMessage(string.Format("File is used. {0} open MitaLia.", FirstUser), LogUtil.IndentType.None);
                    return FirstUser;
                }
            }
            return SharedCommon.CurrentUserSID;
        }

        /// <summary>
        /// NOTICE:unused method since the dordalio for different users can front each other. KV4.4.8.R01
        /// This method is used to check only current user DORDALIO can callback to power app . If admin start app, the new app has different sid.which can't caalback power app and need't cancel the other instance.
        /// </summary>
        /// <param name="anotherProcessID"></param>
        /// <param name="currentProcessID"></param>
        /// <returns></returns>
        private static bool isCurrentUserProcess(int anotherProcessID, int currentProcessID)
        {
            bool isCurUserProc = false;

            try
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("[INFO] isCurrentUserProcess", LogUtil.IndentType.None);

                string anotherSid = ProcessAPI.GetSidFromPid(anotherProcessID);
                string currentSid = ProcessAPI.GetSidFromPid(currentProcessID);

                if (currentSid != anotherSid)
                {
                    isCurUserProc = false;
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("[INFO]Sid different, not current USER", LogUtil.IndentType.None);
                }
                else
                {
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("[INFO]Sid same, not current USER", LogUtil.IndentType.None);
                    isCurUserProc = true;

                    // Keeps the part after the last backslash, e.g. "NT AUTHORITY\SYSTEM" becomes
                    // "SYSTEM".
                    string userName = new SecurityIdentifier(currentSid).Translate(typeof(NTAccount)).
                        ToString().Split(new char[] { '\\' }).Last();

                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("[INFO]userName= " + userName, LogUtil.IndentType.None);
                    if (string.Compare(userName, "system", true) == 0)//if current user is system
                    {
                        // Under the system account, a matching host process whose first thread is
                        // suspended makes the result "different user".
                        IEnumerable<Process> proceses = Process.GetProcessesByName("WWAHost").
                        Where(o => getProcessCommandLine(o.Id).Contains("AD2F1837.HPSupportAssistant") && o.Threads[0].ThreadState == System.Diagnostics.ThreadState.Wait && o.Threads[0].WaitReason == ThreadWaitReason.Suspended);//the system UWP thread can be suspended when DORDALIO runs in system account,we should not let the run-ing DORDALIO concel it.
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("[INFO]suspend WWAHost Processes= " + proceses.Count(), LogUtil.IndentType.None);

                        if (proceses.Count() == 0)
                        {
                            proceses = Process.GetProcessesByName("backgroundTaskHost").
                            Where(o => getProcessCommandLine(o.Id).Contains("AD2F1837.HPSupportAssistant") && o.Threads[0].ThreadState == System.Diagnostics.ThreadState.Wait && o.Threads[0].WaitReason == ThreadWaitReason.Suspended);//the system UWP thread can be suspended when DORDALIO runs in system account,we should not let the run-ing DORDALIO concel it.
                            if (LogUtil.IsDebug)
                                LogUtil.LogDebugMessage("[INFO]suspend backgroundTaskHost Processes= " + proceses.Count(), LogUtil.IndentType.None);
                        }

                        if (proceses.Count() > 0)
                        {
                            if (LogUtil.IsDebug)
                                LogUtil.LogDebugMessage("[INFO]Has suspend Processes, different user", LogUtil.IndentType.None);
                            isCurUserProc = false;
                        }

                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("[INFO]isCurUserProc=" + isCurUserProc.ToString(), LogUtil.IndentType.None);
                    }
                }


                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("[INFO] the process [ID ] " + anotherProcessID + (isCurUserProc ? " runs" : " does NOT run") + " by the current user.", LogUtil.IndentType.None);
            }
            catch (Exception ex)
            {
                isCurUserProc = true;//on an exception, the process is taken as the current user's, which is better than then killing the whole CU process
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("[ERROR] Checking if the process [ID " + anotherProcessID + "] runs by the current user failed, the new DORDALIO process will exit silently: " + ex.ToString(), LogUtil.IndentType.None);
            }

            return isCurUserProc;
        }

        /// <summary>
        /// The count includes this process and uses the fixed name, not the current process name.
        /// </summary>
        internal static int HPSFInstanceCount()
        {
            Process[] processes = Process.GetProcessesByName("MitaLia");

            if (processes == null)
                return 0;
            else
                return processes.Length;
        }

        /// <summary>
        /// refactor for free main window size . fix power issue,3510
        /// </summary>
        private static void showMainWindow()
        {
            try
            {
                MainWindow window = Application.Current.MainWindow as MainWindow;
               
                if (window != null)
                {
                    //fix issue: 3345.showmitalia when selecting a language and changing the app.
                    if (window.Visibility != Visibility.Visible)
                        window.Visibility = Visibility.Visible;

                    window.ShowInTaskbar = true;
                    // CenterScreen applies only to a first Show; MoveToCenter below handles a
                    // window that is already shown.
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    window.Show();
                    // The window is restored before BringToFront, because a minimized window would
                    // stay minimized.
                    if (window.WindowState == WindowState.Minimized)//Windows 10 customer-reported bug 4599: the Update Window on the desktop does not appear on top after clicking the HP Keyboard Icon
                    {
                        window.WindowState = WindowState.Normal;
                    }
                    window.MoveToCenter();
                    // Bringing the window forward turns a Weekly run into a Manual one.
                    if (SharedCommon.ScanMode == ScanType.Weekly)
                        SharedCommon.ScanMode = ScanType.Manual;
                    WindowForeground.BringToFront(window);
                }
                else
                {
                    // If the main window is not a MainWindow instance, it is only brought forward.
                    // With no main window at all, the application shuts down.
                    if (Application.Current.MainWindow != null)
                    {
                        WindowForeground.BringToFront(Application.Current.MainWindow);
                    }
                    else
                    {
                        // this may be a bug follew 1815 DORDALIO would be closed directly.so shutdown this.
                        Application.Current.Shutdown();
                    }
                }
            }
            catch (Exception exp)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Exception in showMainWindow: " + exp.Message, LogUtil.IndentType.None);
            }
        }
    }

    /// <summary>
    /// DifferentUsersMore comes only from Manual mode, when a lock file of another SID is held.
    /// </summary>
    internal enum SingleInstanceStatus
    {
        /// <summary>
        /// First instance.
        /// </summary>
        One = 1,
        /// <summary>
        /// Second or further instance.
        /// </summary>
        More = 2,
        /// <summary>
        /// Make Sure DifferentUsersMore
        /// </summary>
        DifferentUsersMore = 3
    };
}
