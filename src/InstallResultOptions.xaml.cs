/*
 * Asks the user how a manually run update turned out and writes that answer into the update's
 * Result. The caller passes the update to SetData and then awaits WaitForResult. Skip or Next
 * completes the awaited task and raises Closed. Next stays disabled until a radio button is
 * checked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MitaLia.Localization;
using System.Threading.Tasks;
using System.Windows.Automation;
using HP.SupportFramework.Localization;


namespace MitaLia
{
    /// <summary>
    /// Logic for the InstallResultOptions.xaml UserControl
    /// </summary>
    public partial class InstallResultOptions : UserControl
    {
        #region ctor
        /// <summary>
        /// Initializes a new instance of the InstallResultOptions class.
        /// </summary>
        public InstallResultOptions()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(InstallResultOptions_Loaded);
            btnSkip.Content = Translations.Instance.GetTranslationFromKey("GLB_Skip");
            AutomationProperties.SetName(btnSkip, btnSkip.Content.ToString());
            btnNext.Content = Translations.Instance.GetTranslationFromKey("GLB_Next");
            AutomationProperties.SetName(btnNext, btnNext.Content.ToString());
            tbFailed.Text = Translations.Instance.GetTranslationFromKey("UPD_Failed");
            AutomationProperties.SetName(tbFailed, tbFailed.Text);
            tbSuccess.Text = Translations.Instance.GetTranslationFromKey("UPD_Installation_successful");
            AutomationProperties.SetName(tbSuccess, tbSuccess.Text);
            tbUnkown.Text = Translations.Instance.GetTranslationFromKey("UPD_I_dont_know");
            AutomationProperties.SetName(tbUnkown, tbUnkown.Text);
        }
        #endregion
        #region event
        public event RoutedEventHandler Closed;
        #endregion

        /// <summary>
        /// Moves the focus to the success option
        /// </summary>
        private void InstallResultOptions_Loaded(object sender, RoutedEventArgs e)
        {
            rbSuccess.Focus();
        }

        /// <summary>
        /// Completed by either button click. A TaskCompletionSource can be completed only once, so
        /// each instance handles a single answer.
        /// </summary>
        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
        private Update _update = null;
        /// <summary>
        /// Must run before either button is clicked, because both click handlers write to _update.
        /// It also disables Next so that an answer has to be picked first.
        /// </summary>
        public void SetData(Update update)
        {
            _update = update;
            btnNext.IsEnabled = false;
        }

        /// <summary>
        /// Returns once Skip or Next has been clicked; the completion value is not used.
        /// </summary>
        public async Task WaitForResult()
        {
            await tcs.Task;
        }

        private void btnSkip_Click(object sender, RoutedEventArgs e)
        {
            // Skipping records StoppedInstall, which the result summary lists apart from the other
            // outcomes.
            _update.Result = IssueResult.StoppedInstall;
            tcs.SetResult(true);
            Closed?.Invoke(this, null);
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // The three checks run in turn and do not exclude each other. If none is checked,
            // Result is left as it was.
            if (rbSuccess.IsChecked == true)
            {
                _update.Result = IssueResult.SuccessNoReboot;
            }
            if (rbFailed.IsChecked == true)
            {
                _update.Result = IssueResult.FailInstall;
            }
            if (rbUnknown.IsChecked == true)
            {
                // For a printer driver, the unknown answer is stored as an unknown return code.
                // The summary then shows it as unknown or failed, depending on the update's Mode.
                if (_update.ActionType == ActionTypeEnum.PrinterDriver)
                {
                    _update.Result = IssueResult.FailUnknownReturnCode;
                }
                else
                {
                    // For other kinds, the unknown answer keeps the existing Result. Only when
                    // that Result already reads as a success is the update checked again by
                    // PCUpdateDetector.RunSingle with its Guid, and a true return downgrades it to
                    // FailInvalidDetailFile. A prior failure stays as it is.
                    if (_update.Result == IssueResult.SuccessNoReboot || _update.Result == IssueResult.SuccessReboot)
                    {
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("Start validation. ", LogUtil.IndentType.None);

                        bool invalid = new PCUpdateDetector().RunSingle(_update.Guid);

                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("Validation result is " + invalid.ToString(), LogUtil.IndentType.None);

                        if (invalid)
                        {
                            _update.Result = IssueResult.FailInvalidDetailFile;
                        }
                    }
                }
            }
            // The task completes before Closed is raised, in the same order Skip uses.
            tcs.SetResult(true);
            Closed?.Invoke(this, null);
        }

        private void rb_Checked(object sender, RoutedEventArgs e)
        {
            // Any checked radio button wired to this handler enables Next; nothing here disables
            // it again.
            btnNext.IsEnabled = true;
        }
    }
}
