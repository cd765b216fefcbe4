/*
 * Runs an update scan on a background worker as soon as the control is built, choosing a PC or
 * printer detector by comparing the target serial number with this machine's. When the worker
 * ends, the completion handler clears the main window's overlay and passes the scan result to it,
 * unless the user stopped the scan, in which case the stop handler shuts the application down
 * instead. The cancel flag, detector and result are shared between the UI thread and the worker.
 */
using System;
using System.ComponentModel;
using System.Text;
using HP.SUDFClient.Common;
using MitaLia.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Net.NetworkInformation;

namespace MitaLia
{
    /// <summary>
    /// Interaction logic for LoadingScan.xaml
    /// </summary>
    public partial class LoadingScan : UserControl
    {
        /// <summary>
        /// Keeps its initial value unless an uncancelled scan sets Succeed or the stop link sets
        /// Stopped, so a scan that throws hands the initial value to Load.
        /// </summary>
        private DaiyScanResult _result;
        private Detector _detector;

        /// <summary>
        /// Set on the UI thread and read on the worker; once true, neither Succeed is stored nor
        /// the main window loaded.
        /// </summary>
        private bool _isCancellled;

        public LoadingScan()
        {

            bool isRightToLeft = SharedCommon.IsBidirectionalLanguage;

            InitializeComponent();

            HP.SupportFramework.Localization.Translations translations = HP.SupportFramework.Localization.Translations.Instance;

            tbChecking.Text = TranslationManager.Instance.GetString("ChekingUpdates");


            // English text is the default; other locales replace it with the translated "Wait"
            // then "Load" strings, and if lookup throws the English text stays.
            tbLoading.Text = "This may take up to 60 seconds. Please wait.";
            if (string.Compare(SharedCommon.Locale, "en-US", true) != 0)
            {
                try

                {
                    string load = TranslationManager.Instance.GetString("Load");
                    string wait = TranslationManager.Instance.GetString("Wait");
                    tbLoading.Text = wait + load;
                }
                catch (System.Exception)
                {
                }
            }

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            // Starting here means the scan begins when the control is constructed, not when it is
            // loaded.
            worker.RunWorkerAsync();
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A stopped scan has already requested shutdown, so the main window is left untouched.
            if (!_isCancellled)
            {
                // A scan that threw did not run: the stored list is shown, and the next start
                // scans again.
                if (e.Error != null && LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Scan failed: " + e.Error.Message, LogUtil.IndentType.None);
                }
                MainWindow mainwindow = Application.Current.MainWindow as MainWindow;
                mainwindow.ccAlertOverlay.Content = null;
                mainwindow.Load(this._result);
            }
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("This device hasn't been scanned today, start a scan first.", LogUtil.IndentType.None);
            }

            // Only a serial number equal to this PC's selects the PC detector; any other value is
            // scanned as a printer.
            if (SharedCommon.SerialNumberToScan == DeviceUtil.GetCurrentPCSerialNumber())
            {
                _detector = new PCUpdateDetector();
            }
            else
            {
                _detector = new PrinterUpdateDetector();
            }

            _detector.RunAll(null);
            // Blocks the worker thread until detection ends or the stop link calls Stop.
            _detector.Wait();
            // Checked after Wait so a scan stopped mid-way does not overwrite Stopped with
            // Succeed.
            if (!_isCancellled)
            {
                _result = DaiyScanResult.Succeed;
            }

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("End a scan.", LogUtil.IndentType.None);
            }
        }


        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }


        private void lbStopAutoScan_Click(object sender, RoutedEventArgs e)
        {
            this._isCancellled = true;
            // The link can be clicked before the worker has created a detector, hence the null
            // check.
            this._detector?.Stop();
            this._result = DaiyScanResult.Stopped;
            Application.Current.Shutdown();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                MainWindow window = Application.Current.MainWindow as MainWindow;
                // DragMove throws when the left button is no longer pressed; the empty catch
                // ignores that failure.
                window.DragMove();
            }
            catch
            {

            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

      
    }
}
