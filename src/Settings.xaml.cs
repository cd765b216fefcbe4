/*
 * A WPF user control for automatic update settings: a seven-character string of '0'/'1' flags in
 * SharedCommon.InstallLevel, plus a scan day and hour. The constructor fills localized labels and
 * accessibility names, checks the flag string, copies each character into a checkbox and fills the
 * two schedule combo boxes. The checkbox and combo handlers write back into SharedCommon one flag
 * or one index at a time and raise SettingChanged after each write. The master checkbox decides
 * whether the advanced toggle is shown and whether the schedule combos can be used.
 */
using HP.SupportFramework.Localization;
using MitaLia.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace MitaLia
{
    public partial class Settings : UserControl
    {
        /// <summary>
        /// Raised with null event args whenever a stored value changes, so listeners should not
        /// read anything from the args.
        /// </summary>
        public event EventHandler SettingChanged;

        /// <summary>
        /// Character positions in the seven-character InstallLevel string; INDEX_SELECTED is the
        /// master on/off flag and the rest are per-category flags. A '0' reads as off and any other
        /// character reads as on.
        /// </summary>
        private const int INDEX_SELECTED = 0;
        private const int INDEX_BIOS = 1;
        private const int INDEX_Video = 2;
        private const int INDEX_Audio = 3;
        private const int INDEX_Printer = 4;
        private const int INDEX_Network = 5;
        private const int INDEX_Placeholder = 6;

        public Settings()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(Settings_Loaded);
            // Labels come from two sources: some from Translations by key, others from
            // TranslationManager.
            Translations t = Translations.Instance;
            tbSelectSchedule.Text = MitaLia.Localization.TranslationManager.Instance.GetString("Settings_Updates_Schedule_Label");
            tbTitle.Text = TranslationManager.Instance.GetString("SoftwareUpdateSetting_Title");
            tbAdvanceSettings.Text = TranslationManager.Instance.GetString("Settings_AdvancedSettings");
            // Each accessibility name is copied from the displayed localized text, so screen
            // readers announce the same label that is shown.
            AutomationProperties.SetName(tgbAdvanceSettings, tbAdvanceSettings.Text);
            lbResotre.Text = TranslationManager.Instance.GetString("Settings_RestoreDefaults");
            AutomationProperties.SetName(lbResotre, lbResotre.Text);
            tbSelectCritical.Text = TranslationManager.Instance.GetString("Update_AllCriticalUpdates");
            AutomationProperties.SetName(chkSelectCritical, tbSelectCritical.Text);
            // The BIOS label is a literal and is not looked up for translation.
            tbBIOS.Text = "BIOS";
            AutomationProperties.SetName(chkBIOS, tbBIOS.Text);
            tbPrinter.Text = TranslationManager.Instance.GetString("GLB_Printer");
            AutomationProperties.SetName(chkPrinter, tbPrinter.Text);
            tbPlaceholder.Text = TranslationManager.Instance.GetString("Settings_All_other_updates");
            AutomationProperties.SetName(chkPlaceholder, tbPlaceholder.Text);
            tbAudio.Text = t.GetTranslationFromKey("AUD_AudioSound");
            AutomationProperties.SetName(chkAudio, tbAudio.Text);
            tbNetwork.Text = t.GetTranslationFromKey("UEFI_HPAdvSysDiag_Network");
            AutomationProperties.SetName(chkNetwork, tbNetwork.Text);
            tbVideo.Text = t.GetTranslationFromKey("AUD_VideoDisplay");
            AutomationProperties.SetName(chkVideo, tbVideo.Text);

            // A stored string of any length other than seven is replaced by
            // DEFAULT_INSTALL_OPTIONS. That default is written back to SharedCommon before any
            // character is read by index.
            char[] installlevel = SharedCommon.InstallLevel.ToCharArray();
            if (installlevel.Length != 7)
            {
                SharedCommon.InstallLevel = SharedCommon.DEFAULT_INSTALL_OPTIONS;
                installlevel = SharedCommon.InstallLevel.ToCharArray();
            }
            
            // Any character but '0' checks the box. Example: "1010001" turns on the master flag,
            // Video and Placeholder, and leaves BIOS, Audio, Printer and Network off.
            chkSelected.IsChecked = (installlevel[INDEX_SELECTED] == '0' ? false : true);
            tbSelected.Text = chkSelected.IsChecked == true ? Translations.Instance.GetTranslationFromKey("GLB_On") : Translations.Instance.GetTranslationFromKey("GLB_Off");
            AutomationProperties.SetName(chkSelected, tbSelected.Text);
            // This mirrors chkSelected_Checked. With the master flag off, the advanced toggle is
            // hidden but keeps its layout space, and both schedule combos are disabled.
            if (chkSelected.IsChecked == true)
            {
                tgbAdvanceSettings.Visibility = Visibility.Visible;
                cbDay.IsEnabled = true;
                cbTime.IsEnabled = true;
            }
            else
            {
                tgbAdvanceSettings.Visibility = Visibility.Hidden;
                cbDay.IsEnabled = false;
                cbTime.IsEnabled = false;
            }
            chkBIOS.IsChecked = (installlevel[INDEX_BIOS] == '0' ? false : true);
            chkVideo.IsChecked = (installlevel[INDEX_Video] == '0' ? false : true);
            chkAudio.IsChecked = (installlevel[INDEX_Audio] == '0' ? false : true);
            chkPrinter.IsChecked = (installlevel[INDEX_Printer] == '0' ? false : true);
            chkNetwork.IsChecked = (installlevel[INDEX_Network] == '0' ? false : true);
            chkPlaceholder.IsChecked = (installlevel[INDEX_Placeholder] == '0' ? false : true);
            // SET_ANAL_Days is a comma-separated list. Each entry is keyed by its zero-based
            // position as a string, so a combo index equals its key number. An empty translation
            // still yields one item with empty text.
            var days = t.GetTranslationFromKey("SET_ANAL_Days").Split(new char[] { ',' }).ToList();
            var recurrenceDay = new Dictionary<string, string>();
            for (var i = 0; i < days.Count; i++)
            {
                recurrenceDay.Add(i.ToString(), days[i]);
            }
            this.cbDay.ItemsSource = recurrenceDay;
            
            // Twenty-four hourly slots keyed "0" to "23"; index n is the slot that starts at hour
            // n. For example, index 13 shows the 1–2 PM label.
            Dictionary<string, string> recurrenceTime = new Dictionary<string, string>();
            
            recurrenceTime.Add("0", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_12_1_AM"));
            recurrenceTime.Add("1", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_1_2_AM"));
            recurrenceTime.Add("2", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_2_3_AM"));
            recurrenceTime.Add("3", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_3_4_AM"));
            recurrenceTime.Add("4", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_4_5_AM"));
            recurrenceTime.Add("5", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_5_6_AM"));
            recurrenceTime.Add("6", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_6_7_AM"));
            recurrenceTime.Add("7", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_7_8_AM"));
            recurrenceTime.Add("8", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_8_9_AM"));
            recurrenceTime.Add("9", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_9_10_AM"));
            recurrenceTime.Add("10", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_10_11_AM"));
            recurrenceTime.Add("11", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_11_12_PM"));
            recurrenceTime.Add("12", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_12_1_PM"));
            recurrenceTime.Add("13", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_1_2_PM"));
            recurrenceTime.Add("14", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_2_3_PM"));
            recurrenceTime.Add("15", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_3_4_PM"));
            recurrenceTime.Add("16", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_4_5_PM"));
            recurrenceTime.Add("17", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_5_6_PM"));
            recurrenceTime.Add("18", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_6_7_PM"));
            recurrenceTime.Add("19", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_7_8_PM"));
            recurrenceTime.Add("20", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_8_9_PM"));
            recurrenceTime.Add("21", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_9_10_PM"));
            recurrenceTime.Add("22", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_10_11_PM"));
            recurrenceTime.Add("23", MitaLia.Localization.TranslationManager.Instance.GetString("ScanTime_11_12_AM"));

            // With a dictionary as ItemsSource, each item is a KeyValuePair<string, string>. The
            // casts below treat SelectedValue as that pair and read its display text.
            this.cbTime.ItemsSource = recurrenceTime;

            // The stored indexes restore the previous selections before the accessibility names
            // are taken from the selected items.
            this.cbDay.SelectedIndex = SharedCommon.FrequencyInReg;
            this.cbTime.SelectedIndex = SharedCommon.RuntimeInReg;
            AutomationProperties.SetName(cbDay, ((KeyValuePair<string, string>)this.cbDay.SelectedValue).Value);
            AutomationProperties.SetName(cbTime, ((KeyValuePair<string, string>)this.cbTime.SelectedValue).Value);
        }

        /// <summary>
        /// On load, focus goes to the master checkbox, and the "Open" storyboard plays only if the
        /// control is visible at that moment.
        /// </summary>
        void Settings_Loaded(object sender, RoutedEventArgs e)
        {
            this.chkSelected.Focus();
            if (this.Visibility == Visibility.Visible)
                (this.FindResource("Open") as Storyboard).Begin();
        }

        /// <summary>
        /// Writes only when the index differs from ScanDayofWeekSetting, so reselecting the same
        /// day raises no SettingChanged. On a change it updates both ScanDayofWeekSetting and
        /// FrequencyInReg and refreshes the accessible name.
        /// </summary>
        private void cbDay_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SharedCommon.ScanDayofWeekSetting != cbDay.SelectedIndex)
            {
                SharedCommon.ScanDayofWeekSetting = cbDay.SelectedIndex;
                SharedCommon.FrequencyInReg = cbDay.SelectedIndex;
                AutomationProperties.SetName(cbDay, ((KeyValuePair<string, string>)this.cbDay.SelectedValue).Value);
                SettingChanged?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Same pattern as the day combo: it writes ScanTimeSetting and RuntimeInReg only when the
        /// hour index actually changes.
        /// </summary>
        private void cbTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SharedCommon.ScanTimeSetting != cbTime.SelectedIndex)
            {
                SharedCommon.ScanTimeSetting = cbTime.SelectedIndex;
                SharedCommon.RuntimeInReg = cbTime.SelectedIndex;
                AutomationProperties.SetName(cbTime, ((KeyValuePair<string, string>)this.cbTime.SelectedValue).Value);
                SettingChanged?.Invoke(this, null);
            }
        }

        /// <summary>
        /// When the main window is a MainWindow, the viewer is hosted in its bdHtmlOverlay border;
        /// otherwise it is given the main window itself.
        /// </summary>
        private void btnViewData_Click(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                HTMLViewer viewer = new HTMLViewer(mainWindow.bdHtmlOverlay);
                viewer.Open();
            }
            else
            {
                HTMLViewer viewer = new HTMLViewer(Application.Current.MainWindow);
                viewer.Open();
            }
        }

        /// <summary>
        /// Only starts the "Close" storyboard; anything that hides the control has to come from
        /// that storyboard.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            (this.FindResource("Close") as Storyboard).Begin();
        }

        /// <summary>
        /// Reads IsChecked instead of assuming a state, so the same handler handles both checking
        /// and unchecking. Turning the master flag on reloads the category boxes before the master
        /// flag is saved. Turning it off collapses the advanced section and disables the schedule.
        /// </summary>
        private void chkSelected_Checked(object sender, RoutedEventArgs e)
        {
            tbSelected.Text = chkSelected.IsChecked == true ? Translations.Instance.GetTranslationFromKey("GLB_On") : Translations.Instance.GetTranslationFromKey("GLB_Off");
            AutomationProperties.SetName(chkSelected, tbSelected.Text);
            if (chkSelected.IsChecked == true)
            {
                tgbAdvanceSettings.Visibility = Visibility.Visible;
                // A bad-length string falls back to the default here for display only;
                // SaveInstallationSetting below also falls back to the default before writing.
                char[] installlevel = SharedCommon.InstallLevel.ToCharArray();
                if (installlevel.Length != 7)
                {
                    installlevel = SharedCommon.DEFAULT_INSTALL_OPTIONS.ToCharArray();
                }
                chkBIOS.IsChecked = (installlevel[INDEX_BIOS] == '0' ? false : true);
                chkVideo.IsChecked = (installlevel[INDEX_Video] == '0' ? false : true);
                chkAudio.IsChecked = (installlevel[INDEX_Audio] == '0' ? false : true);
                chkPrinter.IsChecked = (installlevel[INDEX_Printer] == '0' ? false : true);
                chkNetwork.IsChecked = (installlevel[INDEX_Network] == '0' ? false : true);
                chkPlaceholder.IsChecked = (installlevel[INDEX_Placeholder] == '0' ? false : true);
                SaveInstallationSetting(true, INDEX_SELECTED);
                cbDay.IsEnabled = true;
                cbTime.IsEnabled = true;
            }
            else
            {
                tgbAdvanceSettings.Visibility = Visibility.Hidden;
                // Unchecking the toggle keeps it in line with the hidden section, so turning the
                // master flag back on shows the toggle collapsed.
                tgbAdvanceSettings.IsChecked = false;
                HideRecommenededSettings();
                SaveInstallationSetting(false, INDEX_SELECTED);
                cbDay.IsEnabled = false;
                cbTime.IsEnabled = false;
            }
        }

        /// <summary>
        /// Each category handler stores its own box state at its fixed index through
        /// SaveInstallationSetting. IsChecked.Value throws if the box is ever indeterminate.
        /// </summary>
        private void chkBIOS_Checked(object sender, RoutedEventArgs e)
        {
            SaveInstallationSetting(chkBIOS.IsChecked.Value, INDEX_BIOS);
        }

        private void chkVideo_Checked(object sender, RoutedEventArgs e)
        {
            SaveInstallationSetting(chkVideo.IsChecked.Value, INDEX_Video);
        }

        private void chkAudio_Checked(object sender, RoutedEventArgs e)
        {
            SaveInstallationSetting(chkAudio.IsChecked.Value, INDEX_Audio);
        }

        private void chkPrinter_Checked(object sender, RoutedEventArgs e)
        {
            SaveInstallationSetting(chkPrinter.IsChecked.Value, INDEX_Printer);
        }

        private void chkNetwork_Checked(object sender, RoutedEventArgs e)
        {
            SaveInstallationSetting(chkNetwork.IsChecked.Value, INDEX_Network);
        }

        private void chkPlaceholder_Checked(object sender, RoutedEventArgs e)
        {
            SaveInstallationSetting(chkPlaceholder.IsChecked.Value, INDEX_Placeholder);
        }

        /// <summary>
        /// Takes a copy of the stored flags, sets one character to '1' or '0' and stores the whole
        /// string again. If the stored string is not seven characters, the default is used as the
        /// base, so the other stored flags are replaced by default values. Example: stored
        /// "1000001" with SaveInstallationSetting(true, INDEX_Audio) gives "1001001".
        /// </summary>
        private void SaveInstallationSetting(bool value, int index)
        {
            char[] installlevel = SharedCommon.InstallLevel.ToCharArray();
            if (installlevel.Length != 7)
            {
                installlevel = SharedCommon.DEFAULT_INSTALL_OPTIONS.ToCharArray();
            }
            installlevel[index] = value ? '1' : '0';
            SharedCommon.InstallLevel = new string(installlevel);
            // Only the main window's settings reach the InstallLevelInReg copy.
            if (Application.Current.MainWindow is MainWindow)
            {
                SharedCommon.InstallLevelInReg = SharedCommon.InstallLevel;
            }
            // Raised after the string is stored, so listeners read the new value.
            SettingChanged?.Invoke(this, null);        
        }

        /// <summary>
        /// Sets all seven checkboxes from DEFAULT_INSTALL_OPTIONS, then stores the default string
        /// as a whole. This makes InstallLevel equal the default whatever the per-box updates did,
        /// and SettingChanged is raised once more at the end.
        /// </summary>
        private void lbResotre_Click(object sender, RoutedEventArgs e)
        {
            char[] install_level = SharedCommon.DEFAULT_INSTALL_OPTIONS.ToCharArray();

            chkSelected.IsChecked = (install_level[INDEX_SELECTED] == '0' ? false : true);
            chkBIOS.IsChecked = (install_level[INDEX_BIOS] == '0' ? false : true);
            chkVideo.IsChecked = (install_level[INDEX_Video] == '0' ? false : true);
            chkAudio.IsChecked = (install_level[INDEX_Audio] == '0' ? false : true);
            chkPrinter.IsChecked = (install_level[INDEX_Printer] == '0' ? false : true);
            chkNetwork.IsChecked = (install_level[INDEX_Network] == '0' ? false : true);
            chkPlaceholder.IsChecked = (install_level[INDEX_Placeholder] == '0' ? false : true);
            SharedCommon.InstallLevel = SharedCommon.DEFAULT_INSTALL_OPTIONS;
            if (Application.Current.MainWindow is MainWindow)
            {
                SharedCommon.InstallLevelInReg = SharedCommon.InstallLevel;
            }
            SettingChanged?.Invoke(this, null);
        }

        /// <summary>
        /// The toggle's own checked state decides whether the recommended-update options are shown
        /// or hidden.
        /// </summary>
        private void tgbAdvanceSettings_Click(object sender, RoutedEventArgs e)
        {
            if (tgbAdvanceSettings.IsChecked == true)
            {
                ShowRecommendedSettings();
            }
            else
            {
                HideRecommenededSettings();
            }
        }

        /// <summary>
        /// Shows the four elements of the recommended-updates section together; the hide method
        /// below reverses exactly the same four.
        /// </summary>
        private void ShowRecommendedSettings()
        {
            this.spSelectCritical.Visibility = Visibility.Visible;
            tbRecommendedUpdates.Visibility = Visibility.Visible;
            lbResotre.Visibility = Visibility.Visible;
            gdRecommendedOptions.Visibility = Visibility.Visible;
        }
        private void HideRecommenededSettings()
        {
            // Uses Hidden rather than Collapsed, so the section keeps its layout space while
            // invisible.
            this.spSelectCritical.Visibility = Visibility.Hidden;
            tbRecommendedUpdates.Visibility = Visibility.Hidden;
            lbResotre.Visibility = Visibility.Hidden;
            gdRecommendedOptions.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Pressing Enter on either combo opens its drop-down. The cast assumes the handler is
        /// attached only to ComboBox controls.
        /// </summary>
        private void cb_KeyDown(object sender, KeyEventArgs e)
        {
            if( e?.Key == Key.Return)
                (sender as ComboBox).IsDropDownOpen = true;
        }
    }
}
