/*
 * Prompt shown once installation has finished, with localized text and two buttons: restart later
 * just shuts the application down, restart now asks Windows to restart and then shuts the
 * application down.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace MitaLia
{
   /// <summary>
   /// Interaction logic for RebootContent.xaml
   /// </summary>
   public partial class RebootContent : UserControl
   {
      public event RoutedEventHandler Closed;
      public RebootContent()
      {
         InitializeComponent();

         btnLater.Content = HP.SupportFramework.Localization.Translations.Instance.
            GetTranslationFromKey("Pop_RestartLater");
         // Automation names follow the translated button captions so screen readers read the same
         // labels.
         AutomationProperties.SetName(btnLater, btnLater.Content.ToString());

         btnRestart.Content = HP.SupportFramework.Localization.Translations.Instance.
            GetTranslationFromKey("POP_RestartNow");
         AutomationProperties.SetName(btnRestart, btnRestart.Content.ToString());

         tbInstallComplete.Text = Localization.TranslationManager.Instance.GetString("Update_Success_installation_complete");
         tbReboot.Text = Localization.TranslationManager.Instance.GetString("Update_Reboot_Reminder");

         // Keyboard focus starts on the restart-now button.
         btnRestart.Focus();
      }

      #region Event Handler

      private void btnRestartLater_Click(object sender, RoutedEventArgs e)
      {
         Application.Current.Shutdown();
      }

      private void btnRestartNow_Click(object sender, RoutedEventArgs e)
      {
         // shutdown -r requests a restart; CreateNoWindow and Hidden keep any console from
         // showing.
         var rebootProcess = new Process()
         {
            StartInfo =
            {
                     Arguments = "-r",
                     FileName = "shutdown",
                     CreateNoWindow = true,
                     WindowStyle = ProcessWindowStyle.Hidden
                   }
               };
               rebootProcess.Start();

          // The app does not wait for the shutdown command; it exits right after starting it.
          Application.Current.Shutdown();
      }
      #endregion Event Handler
   }
}
