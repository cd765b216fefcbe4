/*
 * Hosts the updates screen and decides, on start, whether to scan first, show the offline notice
 * or load the stored list. Start clears SharedCommon.CurrentDeviceLastCheck, loads the device's
 * stored file, then reads that value back. The refresh button runs a ScanUpdates overlay whose
 * finish reloads the list. Outside manual mode, a missing connection ends the application instead
 * of showing a notice. Closing is refused while an install runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using MitaLia.Localization;

namespace MitaLia
{
    /// <summary>
    /// The main window: the updates screen with its overlays. Hidden in the automatic modes.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once on the first Load and reused, so later loads only refresh its data.
        /// </summary>
        private UpdatesMain _updatesMain;

        public MainWindow()
        {
            // Bidirectional languages mirror the whole window.
            if (SharedCommon.IsBidirectionalLanguage)
            {
                FlowDirection = FlowDirection.RightToLeft;
            }
            InitializeComponent();
            Title = TranslationManager.Instance.GetString("AppDisplayName");
            tbAppTitle.Text = TranslationManager.Instance.GetString("GLB_Software_Drivers");
            btnRefresh.Content = TranslationManager.Instance.GetString("GLB_Check_Updates_Label");
            AutomationProperties.SetName(btnRefresh, btnRefresh.Content.ToString());
            SourceInitialized += MainWindow_SourceInitialized;
        }

        /// <summary>
        /// Opens the device: the no-internet notice when offline, a scan first when the device
        /// was not scanned today, else the stored list.
        /// </summary>
        internal void Start()
        {
            if (!WebUtil.IsInternetConnected())
            {
                Load(DaiyScanResult.NoInternet);
                return;
            }

            // Cleared first, so a value left from an earlier load can't pass for this device's
            // last check.
            SharedCommon.CurrentDeviceLastCheck = null;
            FileUtil.LoadFromFile(new List<string> { SharedCommon.SerialNumberToScan });
            DateTime? lastCheck = SharedCommon.CurrentDeviceLastCheck;
            // Dates are compared in local time. A check stored at 23:30 yesterday means a scan
            // today, even though it was under 24 hours ago.
            if (SharedCommon.ScanMode == ScanType.Manual && (lastCheck == null || lastCheck.Value.ToLocalTime().Date != DateTime.Now.Date))
            {
                // The LoadingScan overlay takes over from here; the list is not loaded in this
                // branch.
                ccAlertOverlay.Content = new LoadingScan();
            }
            else
            {
                Load(DaiyScanResult.NoNeed);
            }
        }

        /// <summary>
        /// Puts the updates screen on and loads its list.
        /// </summary>
        public void Load(DaiyScanResult result)
        {
            // The notice goes over the screen, and the stored list still loads beneath it.
            if (result == DaiyScanResult.NoInternet)
            {
                if (SharedCommon.ScanMode != ScanType.Manual)
                {
                    Application.Current.Shutdown();
                    return;
                }
                ccAlertOverlay.Content = new NoInternet();
            }

            if (_updatesMain == null)
            {
                _updatesMain = new UpdatesMain();
                ccMain.Content = _updatesMain;
            }
            _updatesMain.LoadData();
        }

        public void MoveToCenter()
        {
            Rect workArea = SystemParameters.WorkArea;
            // Centers on the work area, which excludes the taskbar; for example, a 1920-wide area
            // and an 800-wide window give Left (1920 - 800) / 2 = 560.
            Left = workArea.Left + (workArea.Width - ActualWidth) / 2;
            Top = workArea.Top + (workArea.Height - ActualHeight) / 2;
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (!WebUtil.IsInternetConnected())
            {
                if (SharedCommon.ScanMode != ScanType.Manual)
                {
                    Application.Current.Shutdown();
                    return;
                }
                ccAlertOverlay.Content = new NoInternet();
                return;
            }

            ScanUpdates scan = new ScanUpdates();
            scan.ScanFinished += Scan_ScanFinished;
            ccOverlay.Content = scan;
            scan.StartScan(FileUtil.LoadFromFile(new List<string> { SharedCommon.SerialNumberToScan }));
        }

        private void Scan_ScanFinished(object sender, EventArgs e)
        {
            // Only an automatic run at its scan step moves on to the install step; other runs just
            // reload.
            if (SharedCommon.AutoStep == AutoScanStep.Scan)
            {
                SharedCommon.AutoStep = AutoScanStep.Install;
            }
            Load(DaiyScanResult.Succeed);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // An install can't be left half done: the alert tells the user to wait.
            if (SharedCommon.IsInstalling)
            {
                e.Cancel = true;
                ccAlertOverlay.Content = new AlertBox();
            }
        }

        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            // The hook lets SharedCommon.WindowProc see this window's messages. It needs the
            // window handle, which exists only from SourceInitialized on.
            if (source != null) source.AddHook(SharedCommon.WindowProc);
        }
    }
}
