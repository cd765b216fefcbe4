/*
 * Drives a batch install of updates inside an overlay control, with a progress list and a step
 * indicator. Start filters the updates into two index-aligned lists (Update records and progress
 * rows) and hands off to a BackgroundWorker. The worker checks the connection and disk space and
 * may create a restore point, then downloads, verifies and installs each update silently or with a
 * visible installer, and persists and reports each result. Cancellation is a shared flag that the
 * Stop button sets and the worker polls between steps. Retry counters and a static list of GUIDs
 * decide whether later attempts switch to a visible installer.
 */
using HP.SupportFramework.Localization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace MitaLia
{
    public partial class InstallUpdates : UserControl
    {
        /// <summary>
        /// Raised once results are shown or handed off; when a reboot is needed, ShowReboot decides
        /// whether it is raised.
        /// </summary>
        public event EventHandler InstallFinished;

        /// <summary>
        /// Set on the UI thread by the Stop button and polled by the worker thread between steps;
        /// once true it is never reset in this control.
        /// </summary>
        bool _isCancelled = false;
        /// <summary>
        /// Set when the worker completes, so closing the overlay afterwards only dismisses it
        /// instead of acting as a stop.
        /// </summary>
        bool _isFinished = false;
        /// <summary>
        /// Count of loop positions the worker has finished; passed to InstallResult so it knows how
        /// far the batch got.
        /// </summary>
        int _currentInstallIndex = 0;
        /// <summary>
        /// Share of the progress bar given to the download: 1.0 for a visible install and 0.7 for a
        /// silent one, which leaves 0.3 for the install animation.
        /// </summary>
        double _weight = 1; //100%
        /// <summary>
        /// Index of the update being processed, read by the download progress handler to find its
        /// progress row.
        /// </summary>
        int _installUpdatesNumber;
        /// <summary>
        /// Zero when system restore is enabled, otherwise the restore-point step value, which the
        /// step control then hides.
        /// </summary>
        int _hideStep;
        /// <summary>
        /// Static, so it is shared by every instance in the process; holds GUIDs of updates that
        /// failed silently, timed out or were cancelled, and in manual mode those updates get a
        /// visible installer next time.
        /// </summary>
        static List<string> _loudInstallList = new List<string>();
        /// <summary>
        /// Index i here and index i in _downloadList describe the same update; both lists are built
        /// together in Start.
        /// </summary>
        List<Update> _installList;
        List<object> _downloadList;
        bool _fromActiveList;
        /// <summary>
        /// Kept in a field so the Stop button, running on another thread, can cancel the download
        /// in progress.
        /// </summary>
        WebDownloader _downloader;

        #region Init

        public InstallUpdates()
        {
            InitializeComponent();
            olInstall.Closed += OlInstall_Closed;
            ucInstall.btnNext.Click += btnNext_Click;
            ucInstall.btnStop.Click += btnStop_Click;
            ucInstall.btnNext.Content = Translations.Instance.GetTranslationFromKey("GLB_Next");
            AutomationProperties.SetName(ucInstall.btnNext, ucInstall.btnNext.Content.ToString());
            ucInstall.btnStop.Content = Translations.Instance.GetTranslationFromKey("GLB_CancelButtonText");
            AutomationProperties.SetName(ucInstall.btnStop, ucInstall.btnStop.Content.ToString());
            // With restore disabled, _hideStep equals the restore-point step, and the worker marks
            // that step as done without creating a restore point.
            _hideStep = (SharedCommon.SystemRestoreEnabled) ? 0 : (int)Global.StepStatus.STEP_3_CREATE_RESTORE_POINT;
            ucInstall.HideStep = _hideStep;
        }

        #endregion

        #region Event

        private void OlInstall_Closed(object sender, RoutedEventArgs e)
        {
            // While an installer runs, closing is refused and an alert is shown instead, because
            // the install cannot be interrupted at that point.
            if (SharedCommon.IsInstalling)
            {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                mainWindow.ccAlertOverlay.Content = new AlertBox();
            }
            else if (_isFinished || _isCancelled)
            {
                // The install has ended or was stopped: closing only closes.
                btnNext_Click(null, null);
            }
            else
            {
                // Closing while downloads or checks are still going on counts as a Stop request.
                btnStop_Click(null, null);
            }
        }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// start installing updates
        /// </summary>
        /// <param name="updateList">updated list to install</param>
        /// <param name="isActive">whether the updates come from the active list</param>
        public void Start(List<Update> updateList, bool isActive)
        {
            // When true, each update's applicability is checked again before download, because the
            // list may be out of date.
            _fromActiveList = isActive;
            tbTitle.Text = Translations.Instance.GetTranslationFromKey("UPD_Installation_in_progress");
            ucInstall.btnNext.Visibility = Visibility.Hidden;
            ucInstall.ExcutingStep = (int)Global.StepStatus.STEP_1_CONNECT_SERVER;
            _downloadList = new List<object>();
            _installList = new List<Update>();
            foreach (var update in updateList)
            {
                // Updates flagged ExceptionSP are left out of both lists, so they get no progress
                // row and are never processed.
                if (!update.ExceptionSP)
                {
                    // NewDetected marks an update as not yet handled; the Stop handler cancels
                    // only updates still in this state.
                    update.Result = IssueResult.NewDetected;
                    // Auto records "0" for a manual scan and "1" for any other scan mode.
                    update.Auto = (SharedCommon.ScanMode == ScanType.Manual) ? "0" : "1";
                    _installList.Add(update);
                    _downloadList.Add(new DownloadItem() { Title = update.Symptom, DownloadPercentage = 0 });
                }
            }
            ucInstall.UpdateList = _downloadList;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += BackgroundWorker_DoWork;
            worker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
            // Work runs off the UI thread; DoWork reads _installList and _downloadList, which are
            // filled above before the worker starts.
            worker.RunWorkerAsync(updateList);
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns or throws.
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _isFinished = true;
            if (e.Error != null)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Install ended by an exception: " + e.Error.Message);
                }
                // An exception inside InstallSoftpaq leaves IsInstalling set, and the window could
                // not be closed.
                SharedCommon.IsInstalling = false;
            }
            ucInstall.btnStop.IsEnabled = false;
            olInstall.FocusCloseButton();
            tbTitle.Text = Translations.Instance.GetTranslationFromKey("UPD_Completed");
            // After a Stop, the Stop handler shows the results itself, so this path shows nothing
            // to avoid showing them twice.
            if (!e.Cancelled && !_isCancelled)
            {
                // A single update that reports SuccessReboot is enough to take the reboot path;
                // ShowReboot decides whether InstallFinished is raised.
                bool isNeedReboot = _installList.Find(o => o.Result == IssueResult.SuccessReboot) != null;
                if (isNeedReboot)
                {
                    ShowReboot();
                    return;
                }
                ShowInstallResult();
                InstallFinished?.Invoke(this, null);
            }
        }

        #endregion

        #region PRIVATE METHODS

        /// <summary>
        /// Runs on the worker thread. Steps go in this order: choose each update's install mode,
        /// check the connection, check disk space, create a restore point, then process each
        /// update. Every UI change goes through SharedCommon.UpdateUI or UpdateUIStep.
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            _currentInstallIndex = 0;
            double size = 0;
            foreach (var softPaqItem in _installList)
            {
                // A size that does not parse adds 0, so the disk-space check uses only the sizes
                // that parse.
                double.TryParse(softPaqItem.SPSize, out double tempSize);
                size += tempSize;
                bool isManualBios = softPaqItem.IsBiosException && SharedCommon.ScanMode == ScanType.Manual;
                bool isManualCancelTimoutBefore = SharedCommon.ScanMode == ScanType.Manual && _loudInstallList.Contains(softPaqItem.Guid);
                // An update needs a visible installer if it has no silent command line; if it is a
                // manual scan and the GUID failed or was cancelled earlier in this process; if it
                // is a BIOS exception in a manual scan; or if any retry counter is greater than
                // (not equal to) UPDATE_INSTALL_RETRY_COUNT.
                bool isLoudInstall = string.IsNullOrEmpty(softPaqItem.SilentInstallString) || isManualCancelTimoutBefore || isManualBios
                    || softPaqItem.SilentFailCount > SharedCommon.UPDATE_INSTALL_RETRY_COUNT
                    || softPaqItem.CancelCount > SharedCommon.UPDATE_INSTALL_RETRY_COUNT
                    || softPaqItem.LoudFailCount > SharedCommon.UPDATE_INSTALL_RETRY_COUNT
                    || softPaqItem.TimeoutCount > SharedCommon.UPDATE_INSTALL_RETRY_COUNT;
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("update:" + softPaqItem.Symptom);
                    LogUtil.LogDebugMessage("isLoudInstall:" + isLoudInstall.ToString());
                    LogUtil.LogDebugMessage("isManualCancelTimoutBefore:" + isManualCancelTimoutBefore.ToString());
                    LogUtil.LogDebugMessage("isManualBios:" + isManualBios.ToString());
                }
                // Mode is stored on the update as "1" for visible and "0" for silent; later steps
                // and the saved history read it back.
                softPaqItem.Mode = isLoudInstall ? "1" : "0";
            }

            //Internet checking
            var isInternetConnected = WebUtil.IsInternetConnected();
            if (!_isCancelled)
            {
                // UpdateUIStep moves the indicator to the given step and records the result of the
                // step before it, so this call records the connection check.
                UpdateUIStep((int)Global.StepStatus.STEP_2_CHECKING_DISK_SPACE, isInternetConnected);

                //Disk space checking
                var hasMoreDiskSpace = WebUtil.HasMoreDiskSpace(size);
                if (!_isCancelled)
                {
                    // Restore disabled: the restore-point step is always marked as passed
                    // (UpdateUIStep with 4 and true), and no restore point is created.
                    if (_hideStep == (int)Global.StepStatus.STEP_3_CREATE_RESTORE_POINT)
                    {
                        UpdateUIStep((int)Global.StepStatus.STEP_3_CREATE_RESTORE_POINT, hasMoreDiskSpace);
                        UpdateUIStep(4, true);
                    }
                    else
                    {
                        // Records the disk-space result; the restore-point result is recorded by
                        // the following UpdateUIStep(4, ...) call.
                        UpdateUIStep((int)Global.StepStatus.STEP_3_CREATE_RESTORE_POINT, hasMoreDiskSpace);

                        //Create system restore point
                        bool restorePointCreated = SharedCommon.CreateRestorePoint("GARRIRA Applying updates");
                        if (!_isCancelled)
                        {
                            UpdateUIStep(4, restorePointCreated);
                        }
                    }
                }
            }

            var updateCount = _installList.Count;
            if (updateCount > 0)
            {
                for (int i = 0; i < updateCount; i++)
                {
                    // Set before any download starts so the progress handler writes to row i.
                    _installUpdatesNumber = i;
                    SharedCommon.UpdateUI(() => { ucInstall.btnStop.IsEnabled = true; });
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Start install softpaq " + _installList[i].Symptom);
                    }
                    // Mode was fixed in the first loop; a weekly scan skips visible installs
                    // completely, so nothing is downloaded, installed, saved or reported for them.
                    bool isLoudInstall = _installList[i].Mode == "1";
                    //a weekly scan skips updates that need a visible installer.
                    if (SharedCommon.ScanMode == ScanType.Weekly && isLoudInstall)
                    {
                        continue;
                    }


                    LogUtil.LogDebugMessage("SilentInstallString:" + _installList[i].SilentInstallString);
                    // For a silent install at 50% downloaded, the row shows 0.05 + 0.5 × (0.7 −
                    // 0.05) = 0.375.
                    _weight = isLoudInstall ? 1.0 : 0.7;
                    if (!_isCancelled)
                    {
                        // Updates that do not come from the active list are always treated as
                        // still needed.
                        var isNeedProcess = (_fromActiveList) ? InstallHelper.CheckSoftpaqNeededToInstall(_installList[i]) : true;
                        if (!isNeedProcess)
                        {
                            // not applicable any more ,need not download and install.
                            _installList[i].CanBeDetected = "3";
                            _installList[i].Result = IssueResult.Skipped;
                            // Step i + 5 becomes current and step i + 4, which is update i's row
                            // in the indicator, is marked failed.
                            UpdateUIStep(i + 5, false);
                        }

                        if (!_isCancelled && isNeedProcess)
                        {
                            //Processing download.
                            var downloadItem = _downloadList[i] as DownloadItem;
                            // A small starting value so the row visibly leaves zero before the
                            // first progress event arrives.
                            downloadItem.DownloadPercentage = 0.05;
                            bool isDownloadSucceed = DownloadSoftpaq(_installList[i], downloadItem);
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage(string.Format("Download _isCancelled: {0}", _isCancelled));
                            }
                            // A failed download is marked right away, but the code below still
                            // runs ParseInstallResult, so the failure result set during download
                            // updates the retry counters.
                            if (!isDownloadSucceed && !_isCancelled)
                            {
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("Download failed. ");
                                }

                                _installList[i].SPExitCode = "";
                                UpdateUIStep(i + 5, false);
                            }

                            if (!_isCancelled)
                            {
                                if (isDownloadSucceed)
                                {
                                    if (LogUtil.IsDebug)
                                    {
                                        LogUtil.LogDebugMessage("Download is OK and not cancelled.");
                                    }

                                    if (isLoudInstall)
                                    {
                                        // A visible install is saved as pending to disk before its
                                        // installer starts; the flag is cleared in memory
                                        // afterwards and reaches disk through SaveToLocal.
                                        _installList[i].IsPending = true;
                                        List<Update> updatesList = new List<Update>() { _installList[i] };
                                        FileUtil.SaveToFile(updatesList, false, _installList[i].SerialNumber, false);
                                        FileUtil.SaveUpdateResult();
                                    }

                                    InstallSoftpaq(_installList[i], isLoudInstall, downloadItem);
                                }


                                if (isLoudInstall)
                                {
                                    //We delete this flag because have finished install
                                    if (LogUtil.IsDebug)
                                    {
                                        LogUtil.LogDebugMessage("Delete flag in actionlog.xml.");
                                    }
                                    _installList[i].IsPending = false;
                                }

                                // Also updates retry counters and _loudInstallList, which affect
                                // the install mode chosen on later runs.
                                bool isInstalledSucceed = ParseInstallResult(_installList[i], isLoudInstall);

                                //Install progressbar
                                downloadItem.DownloadPercentage = 1;

                                // Overwrites the mark set earlier for a failed download with the
                                // final outcome.
                                UpdateUIStep(i + 5, isInstalledSucceed);
                            }
                        }
                    }

                    // After a Stop, saving and reporting are left to the Stop handler, which deals
                    // with every update still NewDetected.
                    if (!_isCancelled)
                    {
                        SaveToLocal(_installList[i]);
                        // Updates needing a reboot are saved but not reported here.
                        if (_installList[i].Result != IssueResult.SuccessReboot)
                        {
                            SendReport(_installList[i]);
                        }
                    }
                    // Advanced even for skipped or failed updates, but not on the weekly-scan
                    // continue path above.
                    _currentInstallIndex = i + 1;
                }
            }
            // The result list is the same _installList object, which the completion handler reads
            // directly.
            e.Result = _installList;
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("End background");
            }
        }

        /// <summary>
        /// Wraps StartDownload with timing and progress: on success the row jumps to _weight, and
        /// on failure it drops back to 0.05.
        /// </summary>
        private bool DownloadSoftpaq(Update item, DownloadItem downloadItem)
        {
            var result = false;
            if (!_isCancelled)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Start download softpaq.");
                }

                DateTime t1 = System.DateTime.Now;
                result = StartDownload(item);
                if (!_isCancelled)
                {
                    downloadItem.DownloadPercentage = result ? _weight : 0.05;
                }
                DateTime t2 = System.DateTime.Now;
                // Rounded up to whole seconds, so a 2.1-second download records 3.
                item.DownloadTime = (int)Math.Ceiling((t2 - t1).TotalSeconds);

                // A signature failure overrides whatever result StartDownload set.
                if (!result && _downloader != null && _downloader.DownloadStatus == WebDownloader.DownloadStatusType.FailSignature)
                {
                    item.Result = IssueResult.FailSignatureCode;
                }

                // A Stop during the download always ends as Cancel, whatever the download status
                // was.
                if (_isCancelled)
                {
                    item.Result = IssueResult.Cancel;
                }
            }
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Download finished. Result is " + result.ToString());
            }
            return result;
        }

        /// <summary>
        /// Returns true only when the URL is valid, the server reports a size above zero, the
        /// download reaches Completed or later, and the version check passes. Every false path
        /// except an invalid Update sets update.Result to the reason.
        /// </summary>
        private bool StartDownload(Update update)
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Start DownloadACUpdates");
            }
            var retCode = false;
            // If the update fails IsValidUpdate, false is returned and Result is left unchanged.
            if (Update.IsValidUpdate(update))
            {
                string downloadURL = WebUtil.GetDownloadURL(update, SharedCommon.ScanMode == ScanType.Manual);
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Start download:download url=" + downloadURL);
                }
                // Saved on the update because the downloader is built from UrlResult, and the
                // result is also reported.
                update.UrlResult = downloadURL;

                var isValidUrl = WebUtil.IsValidURL(downloadURL);
                if (!Directory.Exists(SharedCommon.SOFTPAQ_FOLDER_PATH))
                {
                    Directory.CreateDirectory(SharedCommon.SOFTPAQ_FOLDER_PATH);
                }
                bool alreadyDownloaded = false;
                // Only immediate subfolders are searched, and file names are compared
                // case-sensitively; the first match picks the folder. The file is still downloaded
                // again into that folder below.
                var directories = Directory.GetDirectories(SharedCommon.SOFTPAQ_FOLDER_PATH);
                foreach (var directory in directories)
                {
                    var filePaths = Directory.GetFiles(directory);
                    foreach (var filePath in filePaths)
                    {
                        if (string.Compare(Path.GetFileName(filePath), update.ExecutableName) == 0)
                        {
                            alreadyDownloaded = true;
                            update.TempDirectory = directory + "\\";
                            break;
                        }
                    }
                    if (alreadyDownloaded)
                    {
                        break;
                    }
                }

                if (!alreadyDownloaded)
                {
                    // A random five-digit folder name from 10000 to 99998; an existing folder with
                    // that name is reused as it is.
                    var dirIndex = new Random().Next(10000, 99999);
                    var dirName = dirIndex.ToString();
                    var dirFullpath = System.IO.Path.Combine(SharedCommon.SOFTPAQ_FOLDER_PATH, dirName);
                    if (!Directory.Exists(dirFullpath))
                        Directory.CreateDirectory(dirFullpath);

                    // The trailing backslash matters to code that joins TempDirectory with a file
                    // name by plain concatenation.
                    update.TempDirectory = dirFullpath + "\\";
                }

                var isFilePresent = WebDownloader.GetFileSizeFromServer(downloadURL) > 0;

                LogUtil.LogDebugMessage("isFilePresent: " + isFilePresent);
                LogUtil.LogDebugMessage("isValidUrl: " + isValidUrl);

                if (isFilePresent && isValidUrl && !_isCancelled)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("CreateDownloadRequest");
                    }

                    var expectedFileSize = 0L;
                    // A size that does not parse leaves the expected size at 0.
                    long.TryParse(update.SPSize, out expectedFileSize);
                    var isCheckSignature = false;

                    // The downloader checks a signature only for updates marked ExternalySigned.
                    isCheckSignature = update.ExternalySigned;
                    string localFilePath = Path.Combine(update.TempDirectory, update.ExecutableName);
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("DownloadFileSync");
                    }
                    _downloader = new WebDownloader(update.UrlResult, localFilePath, expectedFileSize,
                                                    (SharedCommon.ScanMode == ScanType.Manual), isCheckSignature);
                    _downloader.OnDownloadProgress += Downloader_OnDownloadProgress;
                    // Blocks this worker thread until the download ends, fails or is cancelled
                    // through _downloader.
                    _downloader.DownloadFileSync();

                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Download finished");
                    }

                    if (update.ActionType == ActionTypeEnum.PrinterDriver)
                    {
                        // Printer drivers also go through an MD5 check, which can downgrade the
                        // downloader status to Failed before the status check below.
                        ValidateMD5(update);
                    }


                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Download finished: " + _downloader.DownloadStatus.ToString());
                    }

                    if (!_isCancelled)
                    {
                        // Relies on the order of the enum: any status below Completed counts as a
                        // failure. The default is FailDownload, which Cancelled and FailSignature
                        // override.
                        if (_downloader.DownloadStatus < WebDownloader.DownloadStatusType.Completed)
                        {
                            update.Result = IssueResult.FailDownload;

                            if (_downloader.DownloadStatus == WebDownloader.DownloadStatusType.Cancelled)
                            {
                                update.Result = IssueResult.Cancel;
                            }
                            if (_downloader.DownloadStatus == WebDownloader.DownloadStatusType.FailSignature)
                            {
                                update.Result = IssueResult.FailSignatureCode;
                            }


                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("Result= " + update.Result);
                            }
                        }
                        else if (!CheckDownloadedFileVersion(localFilePath))
                        {

                            retCode = false;
                            update.Result = IssueResult.InvalidPackageWrapper;
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("Result= " + update.Result);
                            }
                        }
                        else
                        {
                            retCode = true;
                        }
                    }
                    else
                    {
                        update.Result = IssueResult.Cancel;
                    }
                    _downloader.Dispose();
                }
                else
                {
                    // Order of overrides: an invalid URL gives FailInstall, a missing file gives
                    // FailDownload, and a Stop gives Cancel.
                    update.Result = IssueResult.FailInstall;
                    if (!isFilePresent)
                    {
                        update.Result = IssueResult.FailDownload;
                    }
                    if (_isCancelled)
                    {
                        update.Result = IssueResult.Cancel;
                    }
                    retCode = false;
                }
            }
            return retCode;
        }

        /// <summary>
        /// Compares the file's MD5 with the expected checksum held as a SecureString. On a mismatch
        /// it deletes the file and sets the downloader status to Failed, so StartDownload reports
        /// FailDownload. If the file is missing, nothing happens.
        /// </summary>
        private void ValidateMD5(Update deviceUpdate)
        {
            string filePath = System.IO.Path.Combine(deviceUpdate.TempDirectory, deviceUpdate.ExecutableName);
            if (File.Exists(filePath))
            {
                using (var md5 = MD5.Create())
                {
                    using (FileStream stream = File.OpenRead(filePath))
                    {
                        // Hex digest with dashes removed and lowercased; the comparison ignores
                        // case anyway.
                        string resultMD5 = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
                        if (!SharedCommon.SecureStringToString(deviceUpdate.CheckSum).Equals(resultMD5, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("MD5 verification failed.");
                            }
                            // Must happen before StartDownload reads DownloadStatus, which is why
                            // this runs right after DownloadFileSync.
                            _downloader.DownloadStatus = WebDownloader.DownloadStatusType.Failed;
                            try
                            {
                                FileUtil.DeleteFile(filePath);
                            }
                            catch (Exception e)
                            {
                                if (LogUtil.IsDebug)
                                {
                                    LogUtil.LogDebugMessage("Faile to delete the file:" + e.Message);
                                }
                            }
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("Validation failed.");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies only to files named like "sp12345.exe", ignoring case; any other name passes. A
        /// matching file passes only if its FileMajorPart is 0; otherwise it is deleted and false
        /// is returned.
        /// </summary>
        private bool CheckDownloadedFileVersion(string localFilePath)
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Check sp file version.");
            }
            if (Regex.IsMatch(Path.GetFileName(localFilePath), @"^sp\d+.exe$", RegexOptions.IgnoreCase))
            {
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(localFilePath);
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Version= " + fileVersionInfo);
                }

                if (fileVersionInfo.FileMajorPart == 0)
                {
                    return true;
                }
                else
                {
                    FileUtil.DeleteFile(localFilePath);
                    return false;
                }
            }
            return true;
        }

        private void InstallSoftpaq(Update item, bool isLoudInstall, DownloadItem downloadItem)
        {
            // While this flag is set, closing the overlay shows an alert instead; if the installer
            // throws, the worker's completion handler clears the flag.
            SharedCommon.IsInstalling = true;
            SharedCommon.UpdateUI(() =>
                {
                    // Stop is disabled while an installer runs and turned on again at the start of
                    // the next loop iteration.
                    ucInstall.btnStop.IsEnabled = false;
                    olInstall.FocusCloseButton();
                });

            DateTime t1 = System.DateTime.Now;

            if (isLoudInstall)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Install with UI.");
                }
                LoudInstall ucLoudInstall = null;
                SharedCommon.UpdateUI(() =>
                    {
                        ucLoudInstall = new LoudInstall();
                        ucLoudInstall.SetData(item);
                        rightPanelContent.Content = ucLoudInstall;
                        rightPanel.Visibility = Visibility.Visible;
                    });

                // Blocks the worker thread until the visible installer finishes.
                ucLoudInstall.StartInstallation(item).Wait();

                SharedCommon.UpdateUI(() =>
                    {
                        rightPanelContent.Content = null;
                        rightPanel.Visibility = Visibility.Hidden;
                    });
            }
            else
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Silent install.");
                }

                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Start installation.");
                }
                // Animates the row from its current value toward about 0.95 while the silent
                // installer runs, because it gives no progress of its own.
                UpdatePercentage(downloadItem, 0.3);
                // Exit code and result come from InstallHelper and are copied onto the update for
                // saving and reporting.
                var updateResult = InstallHelper.InstallSoftpaq(item, false);
                item.SPExitCode = updateResult.SPExitCode;
                item.Result = updateResult.Result;
            }
            DateTime t2 = System.DateTime.Now;
            // Install time is rounded up to whole seconds, like the download time.
            item.InstallTime = (int)Math.Ceiling((t2 - t1).TotalSeconds);
            SharedCommon.IsInstalling = false;
        }

        /// <summary>
        /// Maps the install result to success or failure and updates retry counters and
        /// _loudInstallList. After a Stop it changes nothing and returns false.
        /// </summary>
        private bool ParseInstallResult(Update update, bool isLoudInstall)
        {
            var isInstalledSucceed = false;
            if (!_isCancelled)
            {
                switch (update.Result)
                {
                    case IssueResult.SuccessReboot:
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Log installation result(SuccessReboot).");
                        }
                        // Marks the update pending with a UTC time until the reboot.
                        isInstalledSucceed = true;
                        update.IsPending = true;
                        update.PendingDate = DateTime.UtcNow;
                        break;
                    case IssueResult.SuccessNoReboot:
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Log installation result(SuccessNoReboot).");
                        }

                        if (update.Result == IssueResult.Postpone1Day
                            || update.Result == IssueResult.Postpone1Month || update.Result == IssueResult.Postpone1Week)
                        {
                            update.Result = IssueResult.SuccessNoReboot;
                        }

                        // A silent success is confirmed by checking applicability again: if the
                        // update still looks needed, the install did not take effect.
                        if (!isLoudInstall)
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("Start validation. ");
                            }
                            var isNeedProcess = InstallHelper.CheckSoftpaqNeededToInstall(update);
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("Validation result is " + isNeedProcess.ToString());
                            }
                            isInstalledSucceed = !isNeedProcess;
                            // A silent BIOS install that checks out is treated as needing a
                            // reboot.
                            if (isInstalledSucceed && update.IsBiosException)
                            {
                                update.Result = IssueResult.SuccessReboot;
                            }
                        }
                        else
                        {
                            isInstalledSucceed = true;
                        }

                        if (!_isCancelled && !isInstalledSucceed)
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("Log installation result(FailInvalidDetailFile).");
                            }

                            // A silent success that fails the applicability check becomes a
                            // failure, counts against the silent budget, and puts the GUID on
                            // _loudInstallList.
                            update.Result = IssueResult.FailInvalidDetailFile;
                            update.SilentFailCount++;
                            if (!_loudInstallList.Contains(update.Guid))
                            {
                                _loudInstallList.Add(update.Guid);
                            }
                        }
                        break;
                    case IssueResult.FailTimeout:
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Log installation result(timeout).");
                        }
                        // Timeouts and cancellations both add the GUID to _loudInstallList, so in
                        // a manual scan a later attempt in this process uses the visible
                        // installer.
                        update.TimeoutCount++;
                        if (!_loudInstallList.Contains(update.Guid))
                        {
                            _loudInstallList.Add(update.Guid);
                        }
                        break;
                    case IssueResult.Cancel:
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Log installation result(cancelled).");
                        }
                        update.CancelCount++;
                        if (!_loudInstallList.Contains(update.Guid))
                        {
                            _loudInstallList.Add(update.Guid);
                        }
                        break;
                    case IssueResult.FailDownload:
                    case IssueResult.StoppedInstall:
                        // Visible failures count only toward LoudFailCount; silent failures also
                        // add the GUID to _loudInstallList.
                        if (isLoudInstall)
                        {
                            update.LoudFailCount++;
                        }
                        else
                        {
                            update.SilentFailCount++;
                            if (!_loudInstallList.Contains(update.Guid))
                            {
                                _loudInstallList.Add(update.Guid);
                            }
                        }
                        break;
                    default:
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Log installation result(failed).");
                        }
                        // NewDetected means nothing ran, so no counter changes.
                        if (update.Result != IssueResult.NewDetected)
                        {
                            if (isLoudInstall)
                            {
                                update.LoudFailCount++;
                            }
                            else
                            {
                                update.SilentFailCount++;
                                if (!_loudInstallList.Contains(update.Guid))
                                {
                                    _loudInstallList.Add(update.Guid);
                                }
                            }

                        }
                        isInstalledSucceed = false;
                        break;
                }
            }
            return isInstalledSucceed;
        }

        /// <summary>
        /// Persists one update's outcome. NewDetected is not saved. SuccessReboot is saved without
        /// a history entry. Other results add a history entry and are then sorted into success,
        /// retry or postponed. Exceptions are only logged.
        /// </summary>
        private void SaveToLocal(Update updateToSave)
        {
            try
            {
                // Changes below are made on the object returned by ShallowCopy, not on the item in
                // _installList.
                var saveItem = updateToSave.ShallowCopy();
                if (saveItem.Result != IssueResult.NewDetected)
                {
                    if (saveItem.Result != IssueResult.SuccessReboot)
                    {
                        saveItem.InstallHistory.Add(new InstallHistory() { InstallDate = System.DateTime.UtcNow, Result = saveItem.Result, ExiteCode = saveItem.SPExitCode, Mode = saveItem.Mode });
                        // A success clears every retry counter and sets CanBeDetected to "3".
                        if (saveItem.Result == IssueResult.SuccessReboot || saveItem.Result == IssueResult.SuccessNoReboot)
                        {
                            saveItem.PostponeStatus = saveItem.Result;
                            saveItem.CanBeDetected = "3";
                            saveItem.TimeoutCount = 0;
                            saveItem.CancelCount = 0;
                            saveItem.LoudFailCount = 0;
                            saveItem.SilentFailCount = 0;
                        }
                        else if (saveItem.LoudFailCount <= SharedCommon.UPDATE_INSTALL_RETRY_COUNT && saveItem.Result != IssueResult.Skipped)
                        {
                            saveItem.Result = IssueResult.NewDetected;
                        }
                        else if (saveItem.PostponeStatus != IssueResult.PostponeNever)
                        {
                            saveItem.PostponeStatus = saveItem.Result;
                        }
                    }

                    FileUtil.SaveToFile(new List<Update>() { saveItem }, false, saveItem.SerialNumber, true);
                }
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in LogSoftPaqResults: " + e.Message);
                }
            }
        }

        private void SendReport(Update update)
        {
            // Each update is reported through two report calls, with the flag true and then false.
            ReportUtil.SendUpdateIISLog(update, true);
            ReportUtil.SendUpdateInstallIISLog(update, false);
        }
        #endregion

        #region Event

        /// <summary>
        /// Raised by the downloader during DownloadFileSync; maps 0–100 percent onto the row range
        /// from 0.05 to _weight.
        /// </summary>
        private void Downloader_OnDownloadProgress(object sender, WebDownloader.DownloadProgress e)
        {
            if (!_isCancelled)
            {
                var realProgress = e.ProgressPercentage / 100.00;
                (_downloadList[_installUpdatesNumber] as DownloadItem).DownloadPercentage = 0.05 + realProgress * (_weight - 0.05);
            }
        }

        #endregion

        #region Utils

        /// <summary>
        /// Marshals to the UI thread; marks the step before excuteStep as passed or failed and
        /// makes excuteStep the current step.
        /// </summary>
        private void UpdateUIStep(int excuteStep, bool lastStepStatus)
        {
            SharedCommon.UpdateUI(() =>
                {
                    ucInstall.ExcutingStep = excuteStep;
                    if (lastStepStatus)
                    {
                        ucInstall.SuccessStep = excuteStep - 1;
                    }
                    else
                    {
                        ucInstall.FailStep = excuteStep - 1;
                    }
                });
        }

        /// <summary>
        /// Clears the main window's overlay, which removes this control from view.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            var mainWindow = Application.Current.MainWindow as MainWindow;
            mainWindow.ccOverlay.Content = null;
        }

        /// <summary>
        /// Sets the cancel flag first so the worker sees it at its next check. The rest runs on a
        /// thread pool task so cancelling the download and saving do not block the UI.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            _isCancelled = true;
            ucInstall.btnStop.IsEnabled = false;
            olInstall.FocusCloseButton();
            Task.Run(() =>
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Stop button is clicked.");
                }

                if (_downloader != null)
                {
                    _downloader.CancelDownload();
                }

                // Cancels every update not yet handled: its CancelCount goes up by one, it is
                // saved and reported, and its GUID goes on _loudInstallList. Updates already
                // handled keep their results.
                foreach (var installSoftpaq in _installList)
                {
                    if (installSoftpaq.Result == IssueResult.NewDetected)
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("Change softpaq " + installSoftpaq.Symptom + "result to cancel");
                        }
                        installSoftpaq.Result = IssueResult.Cancel;
                        installSoftpaq.CancelCount++;

                        SaveToLocal(installSoftpaq);
                        if (!_loudInstallList.Contains(installSoftpaq.Guid))
                        {
                            _loudInstallList.Add(installSoftpaq.Guid);
                        }
                        SendReport(installSoftpaq);
                    }
                }

                // Results are shown here instead of in the completion handler, which skips them
                // when _isCancelled is set.
                SharedCommon.UpdateUI(() =>
                {
                    var isNeedReboot = _installList.Find(o => o.Result == IssueResult.SuccessReboot) != null;
                    if (isNeedReboot)
                    {
                        ShowReboot();
                    }
                    else
                    {
                        ShowInstallResult();
                        InstallFinished?.Invoke(this, null);
                    }
                });
            });
        }

        /// <summary>
        /// Adds 0.01 every 1.5 seconds on a thread pool task until the row reaches start + weight −
        /// 0.05 or 0.99. Starting from 0.7 with weight 0.3, it stops at 0.95 after about 25 ticks,
        /// roughly 37 seconds.
        /// </summary>
        private void UpdatePercentage(DownloadItem downloadItem, double weight)
        {
            double start = downloadItem.DownloadPercentage;
            Task.Run(() =>
            {
                while (downloadItem.DownloadPercentage < (start + weight - 0.05) && downloadItem.DownloadPercentage < 0.99)
                {
                    downloadItem.DownloadPercentage += 0.01;
                    System.Threading.Thread.Sleep(1500);
                }
            });
        }

        private void ShowInstallResult()
        {
            // If results are already shown, a second call closes the overlay instead of showing
            // them again.
            if (rightPanelContent.Content is InstallResult)
            {
                btnNext_Click(null, null);

            }
            else
            {
                InstallResult resultItem = new InstallResult();
                resultItem.Closed += btnNext_Click;
                // _currentInstallIndex tells InstallResult how many updates the loop had reached.
                resultItem.SetData(_installList, _currentInstallIndex);
                rightPanelContent.Content = resultItem;
                rightPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// In a manual scan it raises InstallFinished and shows a reboot panel. In other modes, if
        /// ShowPopup is "true" (any case) and nothing is full screen, it hides the main window and
        /// shuts down with exit code 1. Otherwise it only raises InstallFinished.
        /// </summary>
        private void ShowReboot()
        {
            if (SharedCommon.ScanMode == ScanType.Manual)
            {
                InstallFinished?.Invoke(this, null);
                var rebootItem = new RebootContent();
                rebootItem.Closed += btnNext_Click;
                rightPanelContent.Content = rebootItem;
                rightPanel.Visibility = Visibility.Visible;
            }
            else
            {
                if (String.Compare(SharedCommon.ShowPopup, "true", true) == 0)
                {
                    if (!InstallHelper.CheckFullScreen())
                    {
                        Application.Current.MainWindow.Hide();
                        if (SharedCommon.ScanMode == ScanType.Manual)
                        {
                            Reboot reboot = new Reboot();
                            reboot.Show();
                        }
                        else
                        {
                            Application.Current.Shutdown(1);
                        }
                    }
                    else
                    {
                        InstallFinished?.Invoke(this, null);
                    }
                }
                else
                {
                    InstallFinished?.Invoke(this, null);
                }
            }
        }

        #endregion
    }
}
