/*
 * Shows step-by-step progress for an update scan and clears the main window's overlay when done.
 * StartScan runs Worker_DoWork on a BackgroundWorker, which picks a PC or printer detector from
 * the scan mode and serial number and runs it. The detector reports through
 * Detector_ProgessChanged and Detector_Completed, which push changes to the UI thread via the
 * dispatcher. The Stop button and the overlay's Closed event both go through btnStop_Click, which
 * sets _isStopped under the lock the worker checks after creating the detector, so an early stop
 * is not lost.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using HP.SupportFramework.Localization;
using MitaLia.Localization;

namespace MitaLia
{
    /// <summary>
    /// interaction logic for ScanUpdates.xaml
    /// </summary>
    public partial class ScanUpdates : UserControl
    {
        public event EventHandler ScanFinished;
        /// <summary>
        /// Assigned on the worker thread and read by btnStop_Click on the UI thread; null until
        /// Worker_DoWork sets it.
        /// </summary>
        Detector _detector;
        /// <summary>
        /// Handed to the detector; in daily background mode a null or empty list blocks the 24-hour
        /// path to a scan.
        /// </summary>
        private List<Update> _currentList = null;
        // Set by Stop under _stopLock, which the worker takes once it has set _detector.
        private bool _isStopped;
        private readonly object _stopLock = new object();

        /// <summary>
        /// Initializes a new instance of the ScanUpdates class.
        /// </summary>
        public ScanUpdates()
        {
            InitializeComponent();

            this.ucScan.btnStop.Click += btnStop_Click;
            this.ucScan.btnNext.Click += btnNext_Click;
            this.ucScan.btnStop.Content = Translations.Instance.GetTranslationFromKey("GLB_CancelButtonText");
            // The automation name is taken from the translated content so accessibility tools read
            // the localized label.
            AutomationProperties.SetName(this.ucScan.btnStop, this.ucScan.btnStop.Content.ToString());
            this.ucScan.btnNext.Content = Translations.Instance.GetTranslationFromKey("GLB_Next");
            AutomationProperties.SetName(this.ucScan.btnNext, this.ucScan.btnNext.Content.ToString());
            // Next stays hidden until a finished scan leaves the view open.
            this.ucScan.btnNext.Visibility = Visibility.Collapsed;

            // Closing the overlay is handled as a cancel.
            this.overlay.Closed += (sender, args) =>
            {
                this.btnStop_Click(sender, args);
            };
        }

        /// <summary>
        /// start scanning update, will get available patches.
        /// </summary>
        internal void StartScan(List<Update> currentList = null)
        {
            this._currentList = currentList;
            this.tbTitle.Text = MitaLia.Localization.TranslationManager.Instance.GetString("GLB_Check_Updates_Label");
            this.ucScan.ExcutingStep = 1;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            string sn = DeviceUtil.GetCurrentPCSerialNumber();

            // Weekly and all-device background scans check printers first and then scan this PC;
            // otherwise the PC detector is used only when the requested serial number is this
            // PC's.
            if (SharedCommon.ScanMode == ScanType.Weekly ||
                 SharedCommon.ScanMode == ScanType.BackgroundAll ||
                 SharedCommon.ScanMode == ScanType.DailyBackground)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Start local scan status for printers", LogUtil.IndentType.None);
                DetectUtil detect = new DetectUtil();
                detect.DetectAllPrintersUpdates();
                _detector = new PCUpdateDetector();
            }
            else if (SharedCommon.SerialNumberToScan == sn)
            {
                _detector = new PCUpdateDetector();
            }
            else
            {
                _detector = new PrinterUpdateDetector();
            }


            _detector.Completed += Detector_Completed;
            _detector.ProgessChanged += Detector_ProgessChanged;
            lock (_stopLock)
            {
                // Stop came before the detector was set: no scan starts.
                if (_isStopped)
                {
                    return;
                }
            }
            //Silient mode for daily background, check every hour, but realy update if over 24 hours
            if (SharedCommon.ScanMode == ScanType.DailyBackground)
            {
                // Since && binds tighter than ||, the scan runs when RunDailyUpdateEachHour is
                // set, or when this PC's last recorded scan is over 24 hours old and there are
                // patches; a PC with no recorded date runs only through the first flag.
                bool hasPatches = _currentList != null && _currentList.Count > 0;
                // Run if (hours over 1, or logs indicate over 24 hours and has patches)
                if (SharedCommon.RunDailyUpdateEachHour ||
                    (SharedCommon.AllLastLocalScanDate.ContainsKey(sn) && DateTime.UtcNow > SharedCommon.AllLastLocalScanDate[sn].AddHours(24)) && hasPatches)
                {
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("Start local scan status for local PC", LogUtil.IndentType.None);
                    _detector.ScanStatus(_currentList);
                }
                else
                {
                    // Skipping still completes as a successful, uncancelled scan, so the UI
                    // reaches its final step and closes.
                    Detector_Completed(null, new ScanResultEventArgs(null, false, false));
                }
            }
            else
            {
                this._detector.RunAll(_currentList);
            }
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception before the scan started ends it as a failed scan.
            if (e.Error != null)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("Scan not started: " + e.Error.Message, LogUtil.IndentType.None);
                // Passing _isStopped as the cancel flag means a scan the user already stopped gets
                // no further UI updates.
                Detector_Completed(null, new ScanResultEventArgs(null, true, _isStopped));
            }
        }

        private void Detector_ProgessChanged(object sender, ScanProgressEventArgs e)
        {
            // Progress strings are matched by step marker; step 2 reports the current internet
            // check rather than the detector's status.
            if (e.Progress.Contains("[2]"))
            {
                UpdateUIStep(2, WebUtil.IsInternetConnected());
            }
            if (e.Progress.Contains("[3]"))
            {
                UpdateUIStep(3, e.Status);
            }
            if (e.Progress.Contains("[4]"))
            {
                UpdateUIStep(4, e.Status);
            }
            if (e.Progress.Contains("[5]"))
            {
                UpdateUIStep(5, e.Status);
            }
        }

        private void Detector_Completed(object sender, ScanResultEventArgs e)
        {
            // if not cancelled scan
            if (!e.IsCancelled)
            {
                // Cancelled scans skip all of this because btnStop_Click has already raised
                // ScanFinished and cleared the overlay; step 6 marks step 5, the last one, as
                // success or failure.
                if (e.IsFailed == false)
                {
                    UpdateUIStep(6, true);
                }
                else
                {
                    UpdateUIStep(6, false);
                }
                // close user control on UI thread
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    ScanFinished?.Invoke(this, null);
                    // A clean run with no failed step clears the overlay, as does any background
                    // or weekly mode even after failure; otherwise the user dismisses it with
                    // Next.
                    this.tbTitle.Text = Translations.Instance.GetTranslationFromKey("UPD_Completed");
                    // close window when scanning is silient background or normal scan with no error
                    if ((e.IsFailed == false && this.ucScan.FailStep == 0) ||
                        SharedCommon.ScanMode == ScanType.Weekly ||
                        SharedCommon.ScanMode == ScanType.Background ||
                        SharedCommon.ScanMode == ScanType.BackgroundAll ||
                        SharedCommon.ScanMode == ScanType.DailyBackground)
                    {
                        ((MainWindow)Application.Current.MainWindow).ccOverlay.Content = null;
                    }
                    else
                    {
                        this.ucScan.btnNext.Visibility = Visibility.Visible;
                        this.ucScan.btnStop.Visibility = Visibility.Collapsed;
                    }
                }));
            }
        }
        /// <summary>
        /// update ui step status and color.
        /// </summary>
        /// <param name="excuteStep"></param>
        private void UpdateUIStep(int excuteStep, bool lastStepStatus)
        {
            // update on UI thread
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                // change image and text color
                this.ucScan.ExcutingStep = excuteStep;
                // Reaching a step records the result of the one before it: UpdateUIStep(3, false)
                // sets ExcutingStep 3 and FailStep 2.
                if (lastStepStatus)
                {
                    this.ucScan.SuccessStep = excuteStep - 1;
                }
                else
                {
                    this.ucScan.FailStep = excuteStep - 1;
                }
            }));
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).ccOverlay.Content = null;
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            ScanFinished?.Invoke(this, null);
            // Setting the flag under _stopLock makes a worker that has not yet checked it return
            // without starting the detector; a detector that already exists is stopped directly
            // below.
            lock (_stopLock)
            {
                _isStopped = true;
            }
            // The detector is still null when Stop comes before the worker creates it.
            this._detector?.Stop();
            ((MainWindow)Application.Current.MainWindow).ccOverlay.Content = null;
        }
    }
}
