using HP.SupportFramework.Localization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace MitaLia
{
    /// <summary>
    /// Runs an installer the user sees, then asks the user how the installation went.
    /// </summary>
    public partial class LoudInstall : UserControl
    {
        public LoudInstall()
        {
            InitializeComponent();
            tbInstalling.Text = Translations.Instance.GetTranslationFromKey("UPD_Installing");
        }

        public void SetData(Update update)
        {
            tbTitle.Text = update.Symptom;
            tbSPName.Text = Translations.Instance.GetTranslationFromKey("UPD_Softpaq_number") + " " + update.SPName;
            tbVersion.Text = Translations.Instance.GetTranslationFromKey("UPD_Version") + " " + update.SPVersion;
            AutomationProperties.SetName(this, tbTitle.Text);
        }

        /// <summary>
        /// Runs the installer off the UI thread, then shows InstallResultOptions, which sets the
        /// update's Result; the task completes when it is answered. Without a user (automatic
        /// scans) nobody could answer, so the task completes after the installer.
        /// </summary>
        public Task StartInstallation(Update update)
        {
            return Task.Run(async () =>
            {
                InstallHelper.InstallSoftpaq(update, true);
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Loud install result= " + update.Result, LogUtil.IndentType.None);
                if (SharedCommon.ScanMode != ScanType.Manual)
                {
                    return;
                }

                InstallResultOptions options = null;
                SharedCommon.UpdateUI(() =>
                {
                    options = new InstallResultOptions();
                    options.SetData(update);
                    // Removed at the first answer, so a second click can't answer again.
                    options.Closed += (sender, e) => ccResultOptions.Content = null;
                    tbInstalling.Visibility = Visibility.Collapsed;
                    ccResultOptions.Content = options;
                });
                await options.WaitForResult();
            });
        }
    }
}
