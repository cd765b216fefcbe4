/*
 * Shows one device's updates in two lists and runs install, postpone and never actions on them.
 * The first list holds active updates the user can select; the second is a log of the rest.
 * LoadData clears both lists and starts Worker_DoWork on a background thread, which reads the
 * updates from file and fetches the device image. Worker_RunWorkerCompleted then builds view
 * models, preselects items by install level or restores the saved selection, sorts, binds and
 * refreshes the summary. Selection is kept as update Guids in _selectedUpdateList, so it survives
 * reloads. Install, postpone, never and a settings change each end by calling LoadData again, and
 * in background scan modes a finished load moves on to the next automatic scan step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web;
using HP.SupportFramework.Localization;
using MitaLia.Localization;

namespace MitaLia
{
    /// <summary>
    /// Interaction logic for UpdatesMain.xaml
    /// </summary>
    public partial class UpdatesMain : System.Windows.Controls.UserControl
    {
        readonly MainWindow _mainWindow;
        MouseButtonEventHandler _clickOutsideHandler;
        /// <summary>
        /// Static, so the open or closed state of the history expander outlives a reload and this
        /// instance; LoadData copies it back into epLog.IsExpanded.
        /// </summary>
        static bool _isActionLogOpen = false;
        static bool _isUpdateSettingOpen = false;
        Settings _ucSetting;
        /// <summary>
        /// Static, so it is shared by every instance, and each constructor replaces it with a new
        /// worker wired to that instance's handlers.
        /// </summary>
        static BackgroundWorker _loadWorker;
        /// <summary>
        /// Starts true so the first finished load preselects items from the install level. It is
        /// cleared at the end of each finished load, so later loads restore the user's own picks
        /// from _selectedUpdateList. UcSetting_SettingChanged sets it again.
        /// </summary>
        bool _isSettingChanged = true;
        /// <summary>
        /// Set by LoadData when the worker is still busy. The next completion then throws its
        /// result away and loads again.
        /// </summary>
        bool _isReloadPending = false;
        bool _isFirstLoad = true;
        ObservableCollection<UpdateItemVM> _activeUpdateList;
        /// <summary>
        /// Guids of the selected active updates. It is kept in step by UpdateVM_PropertyChanged and
        /// by the preselection pass, and it is emptied only when the settings change.
        /// </summary>
        List<String> _selectedUpdateList;
        ObservableCollection<UpdateItemVM> _logUpdateList;
        string _tmpInstallLevel;

        /// <summary>
        /// Localizes the static texts, applies the layout for the current window width, and wires
        /// the worker and both collections. Data is not loaded here; LoadData must be called for
        /// that.
        /// </summary>
        public UpdatesMain()
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("UpdatesMain", LogUtil.IndentType.None);
            }

            InitializeComponent();
            // Change UI direction to meet language which is bidirectional.
            if (SharedCommon.IsBidirectionalLanguage)
            {
                FlowDirection = FlowDirection.RightToLeft;
            }

            Translations translation = Translations.Instance;
            btnExpander.Content = translation.GetTranslationFromKey("GLB_Download_install");
            tbStatusV.Text = TranslationManager.Instance.GetString("Status");
            tbStatusH.Text = TranslationManager.Instance.GetString("Status");

            btnSetting.Text = TranslationManager.Instance.GetString("GLB_Remote_Update_Settings");
            AutomationProperties.SetName(btnSetting, btnSetting.Text);
            tbHistory.Text = TranslationManager.Instance.GetString("GLB_Remote_Update_History");

            tbSelectAll.Text = TranslationManager.Instance.GetString("Update_Select_All");
            AutomationProperties.SetName(cbAll, tbSelectAll.Text);

            tbTitle.Text = HP.SupportFramework.Localization.Translations.Instance.GetTranslationFromKey("UPD_Updates_available");
            tbNoUpdateTitle.Text = TranslationManager.Instance.GetString("Update_UpToDate");
            // The layout follows the main window's width, not this control's, both here and on
            // every SizeChanged.
            SizeChanged += UpdatesMain_SizeChanged;
            ChangeLayout(Application.Current.MainWindow.Width);

            // Created once and kept in a field so the same delegate instance can later be removed
            // by HandleClickOutsideOfControl.
            _clickOutsideHandler = new MouseButtonEventHandler(HandleClickOutsideOfControl);
            _mainWindow = Application.Current.MainWindow as MainWindow;

            _loadWorker = new BackgroundWorker();
            _loadWorker.DoWork += new DoWorkEventHandler(Worker_DoWork);
            _loadWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_RunWorkerCompleted);
            _activeUpdateList = new ObservableCollection<UpdateItemVM>();
            // Both lists share one handler, so adding to or removing from either one refreshes the
            // summary and the visibility of the panels.
            _activeUpdateList.CollectionChanged += _updateList_CollectionChanged;
            _logUpdateList = new ObservableCollection<UpdateItemVM>();
            _logUpdateList.CollectionChanged += _updateList_CollectionChanged;

            _selectedUpdateList = new List<String>();
        }

        /// <summary>
        /// A new install level makes the old picks meaningless. The Guid list is emptied and the
        /// flag is set, so the next finished load preselects from the new level.
        /// </summary>
        private void UcSetting_SettingChanged(object sender, EventArgs e)
        {
            _selectedUpdateList.Clear();
            _isSettingChanged = true;
            LoadData();
        }

        void UpdatesMain_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ChangeLayout(Application.Current.MainWindow.Width);
        }

        /// <summary>
        /// Below 900 pixels, info and details are stacked top to bottom, and the whole page scrolls
        /// in svMain. From 900 up, they sit side by side, and only the details scroll in svDetail.
        /// Texts and the device image move between their horizontal and vertical twins.
        /// </summary>
        void ChangeLayout(double width)
        {
            try
            {
                if (width < 900)
                {
                    // The parent check runs the move only when switching layouts, so repeated
                    // SizeChanged events in the same range do nothing. RemoveAt(0) relies on the
                    // element being moved being the first child of its panel.
                    if (dpDetail.Parent != gdDetail)
                    {
                        DockPanel.SetDock(gdInfo, Dock.Top);
                        DockPanel.SetDock(gdDetail, Dock.Top);
                        // Detaching dpMain from gdMain first is needed, because WPF lets an
                        // element have only one parent before it becomes svMain's content.
                        gdMain.Children.RemoveAt(0);
                        svMain.Content = dpMain;
                        svMain.Visibility = Visibility.Visible;

                        svDetail.Content = null;
                        svDetail.Visibility = Visibility.Collapsed;
                        // Removes svDetail (the first child) so dpDetail can be put straight into
                        // gdDetail without a scroll viewer of its own.
                        gdDetail.Children.RemoveAt(0);
                        gdDetail.Children.Add(dpDetail);

                        tbStatusV.Visibility = Visibility.Visible;
                        tbStatusH.Visibility = Visibility.Collapsed;

                        tbProductNameV.Visibility = Visibility.Visible;
                        tbProductName.Visibility = Visibility.Collapsed;

                        spDeviceImageH.Children.RemoveAt(0);
                        spDeviceImageV.Children.Add(gdDeviceImage);

                        dpDetail.Margin = new Thickness(60, 0, 40, 20);
                        tbLastCheck.HorizontalAlignment = HorizontalAlignment.Left;
                        tbNextCheck.HorizontalAlignment = HorizontalAlignment.Left;
                        btnSetting.HorizontalAlignment = HorizontalAlignment.Left;
                        epInstall.HorizontalAlignment = HorizontalAlignment.Left;
                        tbDetailsLabel.HorizontalAlignment = HorizontalAlignment.Left;
                        spTitle.HorizontalAlignment = HorizontalAlignment.Left;
                    }
                }
                else
                {
                    if (dpMain.Parent != gdMain)
                    {
                        DockPanel.SetDock(gdInfo, Dock.Left);
                        DockPanel.SetDock(gdDetail, Dock.Left);
                        // The reverse move: dpDetail's plain placement is removed, dpDetail goes
                        // back inside svDetail, and svMain is emptied so dpMain can rejoin gdMain.
                        gdDetail.Children.RemoveAt(0);
                        svDetail.Content = dpDetail;
                        svDetail.Visibility = Visibility.Visible;
                        gdDetail.Children.Add(svDetail);
                        svMain.Content = null;
                        svMain.Visibility = Visibility.Collapsed;
                        gdMain.Children.Add(dpMain);

                        tbStatusV.Visibility = Visibility.Collapsed;
                        tbStatusH.Visibility = Visibility.Visible;

                        tbProductNameV.Visibility = Visibility.Collapsed;
                        tbProductName.Visibility = Visibility.Visible;

                        spDeviceImageV.Children.RemoveAt(0);
                        spDeviceImageH.Children.Add(gdDeviceImage);

                        dpDetail.Margin = new Thickness(80, 40, 40, 20);
                        tbLastCheck.HorizontalAlignment = HorizontalAlignment.Center;
                        tbNextCheck.HorizontalAlignment = HorizontalAlignment.Center;
                        btnSetting.HorizontalAlignment = HorizontalAlignment.Center;
                        epInstall.HorizontalAlignment = HorizontalAlignment.Center;
                        tbDetailsLabel.HorizontalAlignment = HorizontalAlignment.Center;
                        spTitle.HorizontalAlignment = HorizontalAlignment.Center;
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Only Add and Remove are handled. Clear raises Reset, so clearing in LoadData does not
        /// refresh the summary, and the completion handler calls SetInstallDetails itself.
        /// </summary>
        void _updateList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Remove)
            {
                SetInstallDetails();
            }
        }

        /// <summary>
        /// Mirrors each item's IsSelected into _selectedUpdateList by Guid. Adding is skipped when
        /// the Guid is already there, so no duplicates build up.
        /// </summary>
        void UpdateVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                var updateItem = sender as UpdateItemVM;
                if (updateItem.IsSelected)
                {
                    if (!_selectedUpdateList.Exists(o => o == updateItem.Update.Guid))
                    {
                        _selectedUpdateList.Add(updateItem.Update.Guid);
                    }
                }
                else
                {
                    _selectedUpdateList.RemoveAll(o => o == updateItem.Update.Guid);
                    // Unchecking any single item also unchecks select-all. Checking every item by
                    // hand does not check it again.
                    cbAll.IsChecked = false;
                }
                SetInstallDetails();
            }
        }

        /// <summary>
        /// Shows the loading overlay and empties both lists at once. The lists stay empty until
        /// Worker_RunWorkerCompleted refills them on the UI thread.
        /// </summary>
        public void LoadData()
        {
            _tmpInstallLevel = SharedCommon.InstallLevel;
            tbProductName.Text = SharedCommon.ProductName;
            tbProductNameV.Text = SharedCommon.ProductName;
            AutomationProperties.SetName(tbDevice, SharedCommon.ProductName);
            _mainWindow.ccLoading.Visibility = Visibility.Visible;
            _activeUpdateList.Clear();
            _logUpdateList.Clear();
            epLog.IsExpanded = _isActionLogOpen;

            // A previous load still running ends on this thread, so it can't be waited for here
            // (BackgroundWorker refuses a second RunWorkerAsync while IsBusy is still true): its
            // completion loads again instead.
            if (_loadWorker.IsBusy)
            {
                _isReloadPending = true;
                return;
            }

            _loadWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the UI thread after Worker_DoWork. e.Result is the list read from file.
        /// </summary>
        void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var updateList = e.Result as List<Update>;
            if (_isReloadPending)
            {
                // The list changed while this load ran.
                _isReloadPending = false;
                LoadData();
                return;
            }

            // Display last and next schedule
            SetLastNextDate();

            // Active updates with no package size (empty or "0") are dropped and appear in neither
            // list. Inactive ones always go to the log.
            foreach (var item in updateList)
            {
                UpdateItemVM itemVM = new UpdateItemVM(item);
                itemVM.PropertyChanged += new PropertyChangedEventHandler(UpdateVM_PropertyChanged);

                if (item.IsActive())
                {
                    if (!String.IsNullOrEmpty(item.SPSize) && item.SPSize != "0")
                    {
                        // Select install level //
                        if (_isSettingChanged)
                        {
                            char[] installLevel = SharedCommon.InstallLevel.ToCharArray();
                            // The level must have exactly 7 characters: auto-update, BIOS, video,
                            // audio, printer, network, placeholder. Any character other than '0'
                            // means on. With any other length, nothing is preselected.
                            if (installLevel.Length == 7)
                            {
                                // is auto-update
                                bool isAutoupdate = installLevel[0] == '0' ? false : true;

                                if (isAutoupdate)
                                {
                                    if (LogUtil.IsDebug)
                                    {
                                        LogUtil.LogDebugMessage("Update= " + itemVM.Update.Symptom, LogUtil.IndentType.None);
                                        LogUtil.LogDebugMessage("Category= " + itemVM.Update.Category, LogUtil.IndentType.None);
                                    }

                                    bool isBIOS = installLevel[1] == '0' ? false : true;
                                    bool isVideo = installLevel[2] == '0' ? false : true;
                                    bool isAudio = installLevel[3] == '0' ? false : true;
                                    bool isPrinter = installLevel[4] == '0' ? false : true;
                                    bool isNetwork = installLevel[5] == '0' ? false : true;
                                    bool isPlaceholder = installLevel[6] == '0' ? false : true;

                                    // Example with level "1010000": a critical non-BIOS update is
                                    // selected, a recommended video update is selected, a
                                    // recommended audio one is not, and a BIOS update is selected
                                    // only if it is critical, because the BIOS flag is off.
                                    if (!(itemVM.Update.Category == Category.BIOS))
                                    {
                                        // Select critical updates
                                        if (item.ActionImportance == ActionImportanceEnum.Critical)
                                        {
                                            // Show always critical updates
                                            itemVM.IsSelected = true;
                                        }

                                        // Select recommended categories
                                        if (item.ActionImportance == ActionImportanceEnum.Recommended)
                                        {
                                            if ((isVideo && itemVM.Update.Category == Category.Video) ||
                                                 (isAudio && itemVM.Update.Category == Category.Audio) ||
                                                 (isPrinter && itemVM.Update.Category == Category.Printer) ||
                                                 (isNetwork && itemVM.Update.Category == Category.Network) ||
                                                 (isPlaceholder && itemVM.Update.Category == Category.Placeholder)
                                                 )
                                            {
                                                //Select all custom categories
                                                itemVM.IsSelected = true;
                                            }
                                        }
                                    }
                                    else
                                    {  // is BIOS
                                        if (isBIOS)
                                        {
                                            // Show or silent install all BIOS update
                                            itemVM.IsSelected = true;
                                        }
                                        else
                                        {
                                            // Show critical BIOS updates
                                            if (item.ActionImportance == ActionImportanceEnum.Critical)
                                            {
                                                itemVM.IsSelected = true;
                                            }
                                        }
                                    }
                                }
                            }

                            // Items the rules selected are recorded by Guid. The Exists check
                            // prevents a duplicate if the property handler has already added the
                            // Guid.
                            if (itemVM.IsSelected)
                            {
                                if (!_selectedUpdateList.Exists(o => o == item.Guid))
                                {
                                    _selectedUpdateList.Add(item.Guid);
                                }
                            }
                        }
                        else
                        {
                            itemVM.IsSelected = _selectedUpdateList.Exists(o => o == item.Guid);
                        }

                        _activeUpdateList.Add(itemVM);
                    }
                }
                else
                {
                    // A logged item without a package size is marked not applicable, so
                    // SetInstallDetails never counts it.
                    if (String.IsNullOrEmpty(item.SPSize) || item.SPSize == "0")
                    {
                        itemVM.IsApplicable = false;
                    }
                    _logUpdateList.Add(itemVM);
                }
            }

            // Set image
            try
            {
                var automationName = SharedCommon.ProductName;
                AutomationProperties.SetName(imgDevice, automationName);
                if (!String.IsNullOrEmpty(SharedCommon.DeviceImageLocalPath))
                {
                    tbDevice.Visibility = Visibility.Collapsed;
                    imgDevice.Visibility = Visibility.Visible;
                    // BitmapCacheOption.OnLoad reads the whole image while the stream is open, so
                    // the file can be closed by the using block and is not kept locked.
                    using (FileStream fs = new FileStream(SharedCommon.DeviceImageLocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        BitmapImage bitmapImage = new BitmapImage();
                        fs.Seek(0, SeekOrigin.Begin);
                        bitmapImage.BeginInit();
                        var bco = BitmapCreateOptions.PreservePixelFormat;
                        bco |= BitmapCreateOptions.IgnoreColorProfile;
                        bitmapImage.CreateOptions = bco;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.StreamSource = fs;
                        bitmapImage.EndInit();
                        imgDevice.Source = bitmapImage;
                    }
                }
                else
                {
                    imgDevice.Visibility = Visibility.Collapsed;
                    tbDevice.Visibility = Visibility.Visible;
                    tbDevice.Text = HttpUtility.HtmlDecode(DeviceUtil.GetDefaultImagePath());
                }
            }
            catch (Exception ex)
            {
                imgDevice.Visibility = Visibility.Collapsed;
                tbDevice.Visibility = Visibility.Visible;
                tbDevice.Text = HttpUtility.HtmlDecode(DeviceUtil.GetDefaultImagePath());
            }

            // Active updates are ordered by importance and the log by date. Index is then
            // renumbered so each item's Index matches its shown position.
            _activeUpdateList.Sort(UpdateItemVM.SortByImportance);
            _logUpdateList.Sort(UpdateItemVM.SortByDate);

            for (int i = 0; i < _activeUpdateList.Count; i++)
            {
                _activeUpdateList[i].Index = i;
            }

            for (int i = 0; i < _logUpdateList.Count; i++)
            {
                _logUpdateList[i].Index = i;
            }

            // Binding happens after filling and sorting. SetInstallDetails reads the lists through
            // ItemsSource, so it sees the final lists here.
            icUpdate.ItemsSource = _activeUpdateList;
            icLogUpdate.ItemsSource = _logUpdateList;

            SetInstallDetails();

            gdMainContent.Visibility = Visibility.Visible;
            _mainWindow.ccLoading.Visibility = Visibility.Collapsed;

            // In background and weekly scan modes, the finished load moves the automatic scan on.
            // Scan starts a refresh, and Install runs btnInstall_Click. Complete or a cancel shuts
            // down the app, but only when the window is not shown.
            if (SharedCommon.ScanMode == ScanType.Weekly || SharedCommon.ScanMode == ScanType.DailyBackground || SharedCommon.ScanMode == ScanType.Background || SharedCommon.ScanMode == ScanType.BackgroundAll)
            {
                if (SharedCommon.AutoStep == AutoScanStep.Scan && !SharedCommon.IsAppCancelled)
                {
                    _mainWindow.btnRefresh.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
                if (SharedCommon.AutoStep == AutoScanStep.Install && !SharedCommon.IsAppCancelled)
                {
                    // Called with null arguments, since the handler does not use them. Once the
                    // install finishes, UcInstallUpdate_InstalledFinished sets AutoStep to
                    // Complete and reloads, so the next completion reaches the shutdown branch.
                    btnInstall_Click(null, null);
                }
                if (SharedCommon.AutoStep == AutoScanStep.Complete || SharedCommon.IsAppCancelled)
                {
                    if (_mainWindow.Visibility == Visibility.Collapsed || _mainWindow.Visibility == Visibility.Hidden)
                    {
                        Application.Current.Shutdown();
                    }
                }
            }

            // Cleared only after a full pass. Loads after this one restore the user's picks
            // instead of preselecting.
            _isFirstLoad = false;
            _isSettingChanged = false;
        }

        /// <summary>
        /// Runs on the worker thread and touches no controls. Its only results are e.Result and
        /// SharedCommon.DeviceImageLocalPath, which the completion handler reads.
        /// </summary>
        void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = FileUtil.LoadFromFile(new List<string> { SharedCommon.SerialNumberToScan });

            // The device picture: a local file is used as it is, a link is downloaded once into
            // the device's folder. On failure the path stays empty and the default text shows.
            try
            {
                string image = SharedCommon.ProductImage;
                // Once DeviceImageLocalPath is set, it is never looked up again on later loads.
                if (String.IsNullOrEmpty(SharedCommon.DeviceImageLocalPath) && !String.IsNullOrEmpty(image))
                {
                    if (!File.Exists(image))
                    {
                        // The file is named from the link's extension. For example, a link ending
                        // in ".png" is saved as "ProductImage.png" in the serial number's folder,
                        // and an earlier download there is reused.
                        string localPath = Path.Combine(SharedCommon.DEVICE_FOLDER_PATH, SharedCommon.SerialNumberToScan, "ProductImage" + Path.GetExtension(new Uri(image).LocalPath));
                        if (!File.Exists(localPath))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                            using (var client = new System.Net.WebClient())
                            {
                                if (!String.IsNullOrEmpty(SharedCommon.ProxyString))
                                {
                                    client.Proxy = new System.Net.WebProxy(SharedCommon.ProxyString);
                                }
                                client.DownloadFile(image, localPath);
                            }
                        }
                        image = localPath;
                    }
                    SharedCommon.DeviceImageLocalPath = image;
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Device image: " + ex.Message, LogUtil.IndentType.None);
            }
        }

        /// <summary>
        /// Fills the last and next check texts for both the list view and the no-update panel. It
        /// reads SharedCommon and also runs on its own, not only after a load.
        /// </summary>
        public void SetLastNextDate()
        {
            // Set last and next check date
            String lastCheck = Translations.Instance.GetTranslationFromKey("GLB_Never");
            var shortDateMask = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
            if (SharedCommon.CurrentDeviceLastCheck != null)
            {
                // Compares only calendar years, on the stored value before local conversion. A
                // difference of 5 is still shown, while 6 or more shows "Never".
                if (DateTime.Now.Year - SharedCommon.CurrentDeviceLastCheck.Value.Year <= 5) 
                {
                    // The date pattern comes from the thread's current culture, but the formatting
                    // culture comes from SharedCommon.Locale, so the two can differ.
                    lastCheck = SharedCommon.CurrentDeviceLastCheck.Value.ToLocalTime().ToString(shortDateMask, CultureInfo.CreateSpecificCulture(SharedCommon.Locale));
                }
            }
            tbLastCheck.Text = Translations.Instance.GetTranslationFromKey("UPD_Last_check") + " " + SharedCommon.ConvertToEasternArabicNumerals(lastCheck);

            if (SharedCommon.NextCheck != null)
            {
                // When the first install level character is '0' (auto-update off), the next check
                // reads "Never" whatever NextCheck holds. A null NextCheck hides the line instead.
                String nextCheck = SharedCommon.InstallLevel[0] == '0' ? Translations.Instance.GetTranslationFromKey("GLB_Never") : SharedCommon.ConvertToEasternArabicNumerals(SharedCommon.NextCheck.Value.ToString(shortDateMask, CultureInfo.CreateSpecificCulture(SharedCommon.Locale)));
                tbNextCheck.Text = Translations.Instance.GetTranslationFromKey("UPD_Next_schedule_check") + " " + nextCheck;
            }
            else
            {
                tbNextCheck.Visibility = Visibility.Collapsed;
            }

            // Copied last, so the no-update panel shows the same texts, including a possibly
            // hidden next check line's old text.
            tbNoUpdateLastCheck.Text = tbLastCheck.Text;
            tbNoUpdateNextCheck.Text = tbNextCheck.Text;
        }

        /// <summary>
        /// Recomputes the visible panels and the selected count and size from the bound lists. It
        /// runs on every Add or Remove, on each checkbox change, and after each load.
        /// </summary>
        private void SetInstallDetails()
        {
            var activeUpdateList = icUpdate.ItemsSource as ObservableCollection<UpdateItemVM> ?? new ObservableCollection<UpdateItemVM>();
            var logUpdateList = icLogUpdate.ItemsSource as ObservableCollection<UpdateItemVM> ?? new ObservableCollection<UpdateItemVM>();

            spNoUpdateAvailable.Visibility = activeUpdateList.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            spInstallAllButton.Visibility = activeUpdateList.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            tbLastCheck.Visibility = spInstallAllButton.Visibility;
            tbNextCheck.Visibility = spInstallAllButton.Visibility;
            spTitle.Visibility = spInstallAllButton.Visibility;
            spSelectAll.Visibility = activeUpdateList.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            double dTotalSize = 0;
            int updateCount = 0;
            foreach (var o in activeUpdateList)
            {
                // Only items that are both selected and applicable are counted, so a selected
                // logged item or an item without a size adds nothing.
                if (o == null || (o.IsSelected && o.IsApplicable))
                {
                    // SPSizeRaw is divided by 1024 and rounded to two places before summing. For
                    // example, "1536" gives 1.5 and "2048" gives 2, so two such items total 3.5.
                    // An empty value counts as 0 but still adds to the count.
                    var currentSize = String.IsNullOrEmpty(o.SPSizeRaw) ? 0 : Math.Round((Double.Parse(o.SPSizeRaw)) / 1024, 2);
                    dTotalSize = dTotalSize + currentSize;
                    updateCount++;
                }
            }

            // Exactly one item uses the singular text with only the size; any other count, zero
            // included, uses the plural text with count and size.
            if (updateCount == 1)
            {
                tbDetailsLabel.Text = String.Format(TranslationManager.Instance.GetString("GLB_Remote_Update_Selected_Count_1"), FormatUtil.ConvertSize(dTotalSize.ToString(), null, "{@Y}", CultureInfo.CurrentUICulture).ToString());
            }
            else
            {
                tbDetailsLabel.Text = String.Format(TranslationManager.Instance.GetString("GLB_Remote_Update_Selected_Count"), updateCount, FormatUtil.ConvertSize(dTotalSize.ToString(), null, "{@Y}", CultureInfo.CurrentUICulture).ToString());
            }

            AutomationProperties.SetName(btnExpander, (tbDetailsLabel.Text + Translations.Instance.GetTranslationFromKey("GLB_Download_install")));

            // With nothing counted, the install, postpone and never actions stay out of reach.
            epInstall.IsEnabled = updateCount != 0;

            epLog.Visibility = logUpdateList.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// In weekly mode, the updates come from the install level and the checkboxes are ignored.
        /// In every other mode, exactly the checked active items are installed.
        /// </summary>
        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            epInstall.IsExpanded = false;
            puRemind.IsOpen = false;

            var updateList = new List<Update>();
            if (SharedCommon.ScanMode == ScanType.Weekly)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Get updates for weekly install", LogUtil.IndentType.None);
                }
                char[] installLevel = SharedCommon.InstallLevel.ToCharArray();
                // A level of the wrong length falls back to the default options, unlike the
                // preselection in Worker_RunWorkerCompleted, which then selects nothing.
                if (installLevel.Length != 7)
                {
                    installLevel = SharedCommon.DEFAULT_INSTALL_OPTIONS.ToCharArray();
                }

                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Install level= " + SharedCommon.InstallLevel, LogUtil.IndentType.None);
                }

                bool isAutoupdate = installLevel[0] == '0' ? false : true;
                if (isAutoupdate)
                {
                    bool isBIOS = installLevel[1] == '0' ? false : true;
                    bool isVideo = installLevel[2] == '0' ? false : true;
                    bool isAudio = installLevel[3] == '0' ? false : true;
                    bool isPrinter = installLevel[4] == '0' ? false : true;
                    bool isNetwork = installLevel[5] == '0' ? false : true;
                    bool isPlaceholder = installLevel[6] == '0' ? false : true;

                    // Critical, all critical except BIOS
                    var criticalUpdates = _activeUpdateList.Where(o => o.ActionItemImportance == ActionImportanceEnum.Critical &&
                        o.ActionItemType == ActionTypeEnum.Update && !o.Update.IsBiosException).Select(o => o.Update);

                    if (criticalUpdates != null)
                    {
                        if (LogUtil.IsDebug)
                        {
                            LogUtil.LogDebugMessage("criticalUpdates= " + criticalUpdates.Count(), LogUtil.IndentType.None);
                        }
                        updateList.AddRange(criticalUpdates.ToList());
                    }

                    //BIOS
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Add BIOS: " + isBIOS.ToString(), LogUtil.IndentType.None);
                        LogUtil.LogDebugMessage("Add BIOS, check warranty status: " + SharedCommon.WarrantyStatus, LogUtil.IndentType.None);
                    }

                    // BIOS updates are added only for warranty status codes 2 through 6. Within
                    // those, all BIOS updates go in when the BIOS flag is on, and only critical
                    // ones otherwise.
                    if (SharedCommon.WarrantyStatus == 2 || SharedCommon.WarrantyStatus == 3 || SharedCommon.WarrantyStatus == 4 || SharedCommon.WarrantyStatus == 5 || SharedCommon.WarrantyStatus == 6)
                    {
                        var BIOSUpdates = _activeUpdateList.Where(o => o.ActionItemType == ActionTypeEnum.Update &&
                                    o.Update.IsBiosException
                                    && (isBIOS || o.ActionItemImportance == ActionImportanceEnum.Critical)
                            ).Select(o => o.Update);

                        if (BIOSUpdates != null)
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("BIOSUpdates= " + BIOSUpdates.Count(), LogUtil.IndentType.None);
                            }
                            updateList.AddRange(BIOSUpdates.ToList());
                        }
                    }

                    //Video
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Add Video: " + isVideo.ToString(), LogUtil.IndentType.None);
                    }
                    if (isVideo)
                    {
                        var videoUpdates = _activeUpdateList.Where(o => o.ActionItemImportance == ActionImportanceEnum.Recommended &&
                        o.ActionItemType == ActionTypeEnum.Update && !o.Update.IsBiosException && o.Update.Category == Category.Video)
                        .Select(o => o.Update);

                        if (videoUpdates != null)
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("videoUpdates= " + videoUpdates.Count(), LogUtil.IndentType.None);
                            }
                            updateList.AddRange(videoUpdates.ToList());
                        }
                    }
                    //Audio
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Add Audio: " + isAudio.ToString(), LogUtil.IndentType.None);
                    }
                    if (isAudio)
                    {
                        var audioUpdates = _activeUpdateList.Where(o => o.ActionItemImportance == ActionImportanceEnum.Recommended &&
                        o.ActionItemType == ActionTypeEnum.Update && !o.Update.IsBiosException && o.Update.Category == Category.Audio)
                        .Select(o => o.Update);

                        if (audioUpdates != null)
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("audioUpdates= " + audioUpdates.Count(), LogUtil.IndentType.None);
                            }
                            updateList.AddRange(audioUpdates.ToList());
                        }
                    }
                    //Printer
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Add Printer: " + isPrinter.ToString(), LogUtil.IndentType.None);
                    }
                    if (isPrinter)
                    {
                        var printerUpdates = _activeUpdateList.Where(o => o.ActionItemImportance == ActionImportanceEnum.Recommended &&
                        o.ActionItemType == ActionTypeEnum.Update && !o.Update.IsBiosException && o.Update.Category == Category.Printer)
                        .Select(o => o.Update);

                        if (printerUpdates != null)
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("printerUpdates= " + printerUpdates.Count(), LogUtil.IndentType.None);
                            }
                            updateList.AddRange(printerUpdates.ToList());
                        }
                    }
                    //Network
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Add Network: " + isNetwork.ToString(), LogUtil.IndentType.None);
                    }
                    if (isNetwork)
                    {
                        var networkUpdates = _activeUpdateList.Where(o => o.ActionItemImportance == ActionImportanceEnum.Recommended &&
                        o.ActionItemType == ActionTypeEnum.Update && !o.Update.IsBiosException && o.Update.Category == Category.Network)
                        .Select(o => o.Update);

                        if (networkUpdates != null)
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("networkUpdates= " + networkUpdates.Count(), LogUtil.IndentType.None);
                            }
                            updateList.AddRange(networkUpdates.ToList());
                        }
                    }
                    //Placeholder
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Add Placeholder: " + isPlaceholder.ToString(), LogUtil.IndentType.None);
                    }
                    if (isPlaceholder)
                    {
                        var placeholderUpdates = _activeUpdateList.Where(o => o.ActionItemImportance == ActionImportanceEnum.Recommended &&
                        o.ActionItemType == ActionTypeEnum.Update && !o.Update.IsBiosException && o.Update.Category == Category.Placeholder)
                        .Select(o => o.Update);

                        if (placeholderUpdates != null)
                        {
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("placeholderUpdates= " + placeholderUpdates.Count(), LogUtil.IndentType.None);
                            }
                            updateList.AddRange(placeholderUpdates.ToList());
                        }
                    }
                }

                // When the weekly rules find nothing, the finish handler runs directly. It marks
                // the automatic step Complete and reloads, which can then shut down a hidden
                // window.
                if (updateList.Count == 0)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("Start install updates:", LogUtil.IndentType.None);
                        updateList.ForEach(o =>
                        {
                            LogUtil.LogDebugMessage(o.Symptom, LogUtil.IndentType.None);
                            LogUtil.LogDebugMessage(o.Guid, LogUtil.IndentType.None);
                            LogUtil.LogDebugMessage(o.SPName, LogUtil.IndentType.None);
                        });
                    }
                    UcInstallUpdate_InstalledFinished(null, null);
                    return;                    
                }
            }
            else
            {
                var userSelectedUpdates = _activeUpdateList.Where(o => o.IsSelected)
                    .Select(o => o.Update);

                if (userSelectedUpdates != null)
                {
                    updateList.AddRange(userSelectedUpdates.ToList());
                }
            }

            if (updateList.Count > 0)
            {
                // A new install control is hosted in the main window's overlay. The finish handler
                // is attached before Start, so the reload after installing cannot be missed.
                var ucInstallUpdate = new InstallUpdates();
                ucInstallUpdate.InstallFinished += UcInstallUpdate_InstalledFinished;
                _mainWindow.ccOverlay.Content = ucInstallUpdate;
                ucInstallUpdate.Start(updateList, true);
            }
        }

        /// <summary>
        /// Runs after an install, or directly when a weekly run has nothing to install. Setting
        /// Complete before reloading lets the next completion end an automatic run.
        /// </summary>
        void UcInstallUpdate_InstalledFinished(object sender, EventArgs e)   //After install 
        {
            SharedCommon.AutoStep = AutoScanStep.Complete;
            LoadData();
        }

        /// <summary>
        /// Marks every checked active update as PostponeNever with the current UTC time. It reports
        /// each change, saves them under the scanned serial number, then reloads so the lists
        /// reflect the new state.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            epInstall.IsExpanded = false;
            puRemind.IsOpen = false;

            List<Update> updateList = new List<Update>();

            foreach (var o in _activeUpdateList)
            {
                if (o.IsSelected)
                {
                    var update = o.Update;
                    update.Result = IssueResult.PostponeNever;
                    update.PostponeStatus = IssueResult.PostponeNever;
                    update.StatusChangeDate = DateTime.UtcNow;
                    updateList.Add(update);

                    // Send the update log for this change
                    ReportUtil.SendUpdateIISLog(update, false);
                }
            }

            FileUtil.SaveToFile(updateList, false, SharedCommon.SerialNumberToScan);
            LoadData();
        }

        private void btnTomorrow_Click(object sender, RoutedEventArgs e)
        {
            PostponeUpdates(IssueResult.Postpone1Day);
        }

        private void btnOneWeek_Click(object sender, RoutedEventArgs e)
        {
            PostponeUpdates(IssueResult.Postpone1Week);
        }

        private void btnOneMonth_Click(object sender, RoutedEventArgs e)
        {
            PostponeUpdates(IssueResult.Postpone1Month);
        }

        /// <summary>
        /// Shared by the three remind buttons: tomorrow maps to Postpone1Day, one week to
        /// Postpone1Week and one month to Postpone1Month. Each checked update gets the same result,
        /// postpone status and UTC time, is reported, saved, and the lists are reloaded.
        /// </summary>
        private void PostponeUpdates(IssueResult type)
        {
            epInstall.IsExpanded = false;
            puRemind.IsOpen = false;
            List<Update> updateList = new List<Update>();

            foreach (var o in _activeUpdateList)
            {
                if (o.IsSelected)
                {
                    var update = o.Update;
                    update.Result = type;
                    update.PostponeStatus = type;
                    update.StatusChangeDate = DateTime.UtcNow;
                    updateList.Add(update);

                    // Send the update log for this change
                    ReportUtil.SendUpdateIISLog(update, false);
                }
            }

            FileUtil.SaveToFile(updateList, false, SharedCommon.SerialNumberToScan);
            LoadData();
        }

        /// <summary>
        /// Focus is moved through the dispatcher at Input priority so it happens after the popup
        /// has opened. Capturing the mouse on epInstall's subtree makes a click anywhere outside
        /// fire HandleClickOutsideOfControl.
        /// </summary>
        private void btnRemindMe_Click(object sender, RoutedEventArgs e)
        {
            puRemind.IsOpen = !puRemind.IsOpen;
            this.Dispatcher.BeginInvoke(
                DispatcherPriority.Input,
                new Action(delegate ()
                {
                    btnTomorrow.Focus();
                    Keyboard.Focus(btnTomorrow);
                }));

            Mouse.Capture(epInstall, CaptureMode.SubTree);
            // handledEventsToo is true, so the outside click closes the menu even when another
            // element has already handled it.
            this.AddHandler(Mouse.PreviewMouseDownOutsideCapturedElementEvent, _clickOutsideHandler, true);
        }

        private void epInstall_Collapsed(object sender, RoutedEventArgs e)
        {
            puRemind.IsOpen = false;
        }

        private void UpdateItem_StatusChanged(object sender, EventArgs e)
        {
            LoadData();
        }

        private void epInstall_Expanded(object sender, RoutedEventArgs e)
        {
            // Same deferred focus and outside-click capture as the remind popup, here aimed at the
            // install menu's list.
            this.Dispatcher.BeginInvoke(
                DispatcherPriority.Input,
                new Action(delegate ()
                {
                    lbInstall.Focus();
                    Keyboard.Focus(lbInstall);
                }));

            Mouse.Capture(epInstall, CaptureMode.SubTree);
            this.AddHandler(Mouse.PreviewMouseDownOutsideCapturedElementEvent, _clickOutsideHandler, true);
        }

        /// <summary>
        /// Closes both the install menu and the remind popup, then releases the capture and
        /// detaches the handler. Detaching matters because each expand or remind adds the handler
        /// again.
        /// </summary>
        private void HandleClickOutsideOfControl(object sender, MouseButtonEventArgs e)
        {
            epInstall.IsExpanded = false;
            puRemind.IsOpen = false;
            epInstall.ReleaseMouseCapture();
            this.RemoveHandler(Mouse.PreviewMouseDownOutsideCapturedElementEvent, _clickOutsideHandler);
        }

        /// <summary>
        /// Sets every active item to the checkbox state. Each change goes through
        /// UpdateVM_PropertyChanged, so the Guid list and the summary follow item by item.
        /// </summary>
        private void cbAll_Click(object sender, RoutedEventArgs e)
        {

            if (cbAll.IsChecked == true)
            {
                foreach (var o in _activeUpdateList)
                {
                    o.IsSelected = true;
                }
            }
            else
            {
                foreach (var o in _activeUpdateList)
                {
                    o.IsSelected = false;
                }
            }
        }

        private void epLog_Expanded(object sender, RoutedEventArgs e)
        {
            _isActionLogOpen = true;
        }

        private void epLog_Collapsed(object sender, RoutedEventArgs e)
        {
            _isActionLogOpen = false;
        }

        private void epSettings_Expanded(object sender, RoutedEventArgs e)
        {
            _isUpdateSettingOpen = true;
        }

        private void epSettings_Collapsed(object sender, RoutedEventArgs e)
        {
            _isUpdateSettingOpen = false;
        }

        /// <summary>
        /// Each click builds a new Settings control in the main window's settings host. Its
        /// SettingChanged event leads to UcSetting_SettingChanged, which clears the selection and
        /// reloads.
        /// </summary>
        private void btnSetting_Click(object sender, RoutedEventArgs e)
        {
            _ucSetting = new Settings();
            _ucSetting.Visibility = Visibility.Visible;
            _ucSetting.SettingChanged += new EventHandler(UcSetting_SettingChanged);
            _mainWindow.ccSetting.Content = _ucSetting;
        }
    }
}
