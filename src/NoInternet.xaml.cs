/*
 * User control shown when no network connection is available. The constructor fills localized
 * texts and splits a description around a placeholder so a link can sit between its two parts. It
 * then shows either the link to the network-check tool at SharedCommon.FENSAZO_PATH, when the file
 * exists and passes both validator checks, or a plain no-internet message. Clicking the link
 * starts that tool with a fixed argument, first in the current user's session and then as a direct
 * child process; the close button only hides the control.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace MitaLia
{
   /// <summary>
   /// Interaction logic for NoInternet.xaml
   /// </summary>
   public partial class NoInternet : UserControl
   {
      public NoInternet()
      {
         InitializeComponent();
         this.ol.Closed += new RoutedEventHandler(btnClose_Click);

         tbTitle.Text = Localization.TranslationManager.Instance.GetString("AppDisplayName");
         btnClose.Content = HP.SupportFramework.Localization.Translations.Instance.
            GetTranslationFromKey("GLB_Acknowledgment");
         // The automation name copies the button text so screen readers announce the same
         // translated label.
         AutomationProperties.SetName(btnClose, btnClose.Content.ToString());

         tbNoInternet.Text = Localization.TranslationManager.Instance.GetString("GLB_No_Internet");
         hlFENSAZO.Inlines.Add(new Run(Localization.TranslationManager.Instance.GetString("GLB_Network_Check")));

         string noInternetDescription = Localization.TranslationManager.Instance.GetString("GLB_No_Internet_Description");
         if(!string.IsNullOrEmpty(noInternetDescription))
         {
            const string networkCheckLink = "{{ networkcheck }}";
            // For "Run {{ networkcheck }} now" part one gets "Run " and part two " now"; without
            // the placeholder the whole text goes to part one and part two is left as is.
            int linkIndex = noInternetDescription.IndexOf(networkCheckLink);
            if (linkIndex >= 0)
            {
               this.FENSAZOText1.Text = noInternetDescription.Substring(0, linkIndex);
               this.FENSAZOText2.Text = noInternetDescription.Substring(linkIndex + networkCheckLink.Length);
            }
            else
            {
               this.FENSAZOText1.Text = noInternetDescription;
            }
         }

         // Existence is tested first and && stops early, so the validators never run on a missing
         // file.
         if (File.Exists(SharedCommon.FENSAZO_PATH) &&
            HP.SUDFClient.Common.FileValidator.VerifyHPSignature(SharedCommon.FENSAZO_PATH) &&
            HP.SUDFClient.Common.FileValidator.VerifyFilePath(SharedCommon.FENSAZO_PATH))
         {
            this.tbFENSAZO.Visibility = Visibility.Visible;
         }
         else
         {
            this.tbNoInternet.Visibility = Visibility.Visible;
         }

         this.btnClose.Focus();
      }

      #region Event Handler

      private void btnClose_Click(object sender, RoutedEventArgs e)
      {
         Visibility = Visibility.Hidden;
      }

      private void hlFENSAZO_Click(object sender, RoutedEventArgs e)
      {
         if (LogUtil.IsDebug)
         {
            LogUtil.LogDebugMessage(SharedCommon.FENSAZO_PATH, LogUtil.IndentType.None);
         }
         if (File.Exists(SharedCommon.FENSAZO_PATH))
         {
            bool isUserMode = false;
            try
            {

               if (LogUtil.IsDebug)
               {
                  LogUtil.LogDebugMessage("Start process", LogUtil.IndentType.None);
               }

               ProcessExtensions.StartProcessAsCurrentUser(SharedCommon.FENSAZO_PATH, "/p 76", null, true);
               isUserMode = true;
            }
            catch (Exception ex)
            {
               if (LogUtil.IsDebug)
               {
                  LogUtil.LogDebugMessage("Open FENSAZO exception " + ex.Message, LogUtil.IndentType.None);
               }
            }

            if (!isUserMode)
            {
               // Reached only when the user-session launch threw; an exception from this Start is
               // not caught.
               var fensazo = new Process()
               {
                  StartInfo =
                  {
                     FileName = SharedCommon.FENSAZO_PATH,
                     Arguments = "/p 76"
                  }
               };

               fensazo.Start();
            }
         }
      }

      private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         try
         {
            // DragMove throws unless the left button is down, and such a failure is ignored.
            Application.Current.MainWindow.DragMove();
         }
         catch { }
      }
      #endregion Event Handler
   }
}
