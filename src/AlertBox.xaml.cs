/*
 * Builds the localized notice that an install is running and shows it in the main window's alert
 * overlay. Its OK button clears that overlay to dismiss the notice.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using MitaLia.Localization;

namespace MitaLia
{
    /// <summary>
    /// Tells the user that an install is running and the window can't close now.
    /// </summary>
    public partial class AlertBox : UserControl
    {
        public AlertBox()
        {
            InitializeComponent();
            tbMessage.Text = TranslationManager.Instance.GetString("Update_Install_In_Progress");
            btnOK.Content = TranslationManager.Instance.GetString("GLB_OK");
            AutomationProperties.SetName(btnOK, btnOK.Content.ToString());
            // Focus is set on Loaded because the button can't take keyboard focus before the
            // control is in the visual tree.
            Loaded += (s, e) => btnOK.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            MainWindow window = Application.Current.MainWindow as MainWindow;
            if (window != null)
            {
                // Clearing the overlay is how the notice closes. If the main window is not a
                // MainWindow, the click does nothing.
                window.ccAlertOverlay.Content = null;
            }
        }
    }
}
