/*
 * Shows the outcome of an update run. The constructor fills every heading and caption with
 * localized text and gives each status icon its heading as an accessible name. SetData sorts a
 * list of updates into result groups, binds each group to an items control and hides any group
 * that ends up empty. The close button raises Closed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MitaLia.Localization;
using System.Windows.Automation;
using HP.SupportFramework.Localization;


namespace MitaLia
{
    /// <summary>
    /// Logic for the InstallResult.xaml UserControl
    /// </summary>
    public partial class InstallResult : UserControl
    {
        #region ctor
        /// <summary>
        /// Initializes a new instance of the InstallResult class.
        /// </summary>
        public InstallResult()
        {
            InitializeComponent();
            // Focus is moved in the Loaded handler because a WPF element cannot take keyboard
            // focus before it is part of a loaded visual tree.
            Loaded += new RoutedEventHandler(InstallResult_Loaded);
            
            // Headings and list captions come from TranslationManager, while the close button uses
            // Translations. Each key is looked up once here, so the assigned text does not follow
            // a later language change.
            tbSuccessTitle.Text = TranslationManager.Instance.GetString("UPD_Successful_installation");
            tbFailedTitle.Text = TranslationManager.Instance.GetString("UPD_Failed_installation");
            tbCancelTitle.Text = TranslationManager.Instance.GetString("UPD_Cancelled_installation");
            tbNotApplicableTitle.Text = TranslationManager.Instance.GetString("UPD_No_Longer_Applicable");
            tbUnknownTitle.Text = TranslationManager.Instance.GetString("UPD_Unkown_installation");
            tbSkippedTitle.Text = TranslationManager.Instance.GetString("UPD_Skipped_installation");

            tbInstallSuccessList.Text = TranslationManager.Instance.GetString("Update_Following_install_successful");
            tbInstallFailedList.Text = TranslationManager.Instance.GetString("Update_Following_install_failed");
            tbInstallCancelledList.Text = TranslationManager.Instance.GetString("Update_Following_install_cancelled");
            tbInstallNotApplicableList.Text = TranslationManager.Instance.GetString("Update_Following_install_no_applicable");
            tbInstallUnknownList.Text = TranslationManager.Instance.GetString("Update_Following_install_unknown");
            tbInstallSkippedList.Text = TranslationManager.Instance.GetString("Update_Following_install_skipped");
            tbDownloadFailed.Text = TranslationManager.Instance.GetString("Update_Download_failed");

            btnClose.Content = Translations.Instance.GetTranslationFromKey("GLB_Acknowledgment");

            // Set automation names and text
            AutomationProperties.SetName(btnClose, btnClose.Content.ToString());
            // Each status icon takes its heading text as its automation name, so these calls must
            // stay after the headings are filled in above. Moved earlier, they would read whatever
            // text the elements held before.
            AutomationProperties.SetName(imgSuccessTitle, tbSuccessTitle.Text);
            AutomationProperties.SetName(imgFailedTitle, tbFailedTitle.Text);
            AutomationProperties.SetName(imgCancelTitle, tbCancelTitle.Text);
            AutomationProperties.SetName(imgNotApplicableTitle, tbNotApplicableTitle.Text);
            AutomationProperties.SetName(imgUnknownTitle, tbUnknownTitle.Text);
            AutomationProperties.SetName(imgSkippedTitle, tbSkippedTitle.Text);
        }
        #endregion

        #region event
        /// <summary>
        /// Raised by btnClose_Click with this control as sender and null event arguments, so
        /// handlers must not read e.
        /// </summary>
        public event RoutedEventHandler Closed;
        #endregion
        /// <summary>
        /// Moves the focus to the close button
        /// </summary>
        private void InstallResult_Loaded(object sender, RoutedEventArgs e)
        {
            btnClose.Focus();
        }
        /// <summary>
        /// Sorts updates into result groups by position and by Result. currentInstallIndex counts
        /// processed updates from 1. Every item at or before that position is grouped by its
        /// Result, and every later item counts as cancelled. For example, with five updates and
        /// currentInstallIndex 3, the first three are grouped by Result and the last two go to the
        /// cancelled list whatever their Result holds. An empty list leaves every group collapsed.
        /// </summary>
        public void SetData(List<Update> list, int currentInstallIndex)
        {
            List<string> updateSuccessfulList = new List<string>();
            List<string> updateFailedList = new List<string>();
            List<string> updateCancelledList = new List<string>();
            List<string> updateSkippedList = new List<string>();
            List<string> updateUnknownList = new List<string>();
            List<string> updateManualSkippedList = new List<string>();
            bool downloadFailed = false;
            // This 1-based counter is compared with currentInstallIndex. An index of 0 or less
            // sends every update to the cancelled list.
            int i = 1;
            foreach (Update item in list)
            {
                if (i <= currentInstallIndex)
                {
                    if (item.Result == IssueResult.SuccessNoReboot || item.Result == IssueResult.SuccessReboot)
                    {
                        updateSuccessfulList.Add(item.Symptom);
                    }
                    else if (item.Result == IssueResult.Cancel)
                    {
                        updateCancelledList.Add(item.Symptom);
                    }
                    else if (item.Result == IssueResult.Skipped)
                    {
                        updateSkippedList.Add(item.Symptom);
                    }
                    else if (item.Result == IssueResult.FailUnknownReturnCode)
                    {
                        // An unknown return code is listed as unknown only when Mode is exactly
                        // the string "1". Any other Mode, including null, lists it as a failure.
                        if (item.Mode == "1")
                        {
                            updateUnknownList.Add(item.Symptom);
                        }
                        else
                        {
                            updateFailedList.Add(item.Symptom);
                        }
                    }
                    else if (item.Result == IssueResult.StoppedInstall)
                    {
                        // StoppedInstall gets a list of its own, kept apart from the Skipped
                        // result above.
                        updateManualSkippedList.Add(item.Symptom);
                    }
                    else
                    {
                        // Every remaining Result is listed as failed. The flag turns on if at
                        // least one of them is FailDownload and then stays on for the rest of the
                        // loop.
                        downloadFailed = downloadFailed || item.Result == IssueResult.FailDownload;
                        updateFailedList.Add(item.Symptom);
                    }
                }
                else
                {
                    updateCancelledList.Add(item.Symptom);
                }

                i++;
            }

            // Each group is bound as a new list, replacing whatever an earlier SetData call had
            // bound.
            icCancelledList.ItemsSource = updateCancelledList;
            icFailedList.ItemsSource = updateFailedList;
            icManualSkippedList.ItemsSource = updateManualSkippedList;
            icSkippedList.ItemsSource = updateSkippedList;
            icSuccessfulList.ItemsSource = updateSuccessfulList;
            icUnknownList.ItemsSource = updateUnknownList;

            // A group's panel is shown only when it has at least one entry, so empty sections take
            // no space.
            spSuccessfulList.Visibility = (updateSuccessfulList.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            spFailedList.Visibility = (updateFailedList.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            spCancelledList.Visibility = (updateCancelledList.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            spSkippedList.Visibility = (updateSkippedList.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            spUnknownList.Visibility = (updateUnknownList.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            spManualSkippedList.Visibility = (updateManualSkippedList.Count > 0) ? Visibility.Visible : Visibility.Collapsed;

            // The download-failure notice does not depend on the group panels. It appears if any
            // processed update failed with FailDownload.
            tbDownloadFailed.Visibility = downloadFailed ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional call does nothing when no handler is attached.
            Closed?.Invoke(this, null);
        }
    }
}
