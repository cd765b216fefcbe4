using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using HP.SupportFramework.Localization;
using MitaLia.Localization;

namespace MitaLia
{
    /// <summary>
    /// Interaction logic for Reboot.xaml
    /// </summary>
    public partial class Reboot : Window
    {
        /// <summary>
        /// Set when Alt is pressed and cleared by the very next key, so Alt+F4 closes only if F4 is
        /// the next key press after Alt.
        /// </summary>
        private bool AltKeyPressed = false;
        public Reboot()
        {
            // Flow direction is set before InitializeComponent so the layout is built
            // right-to-left for bidirectional languages.
            if (SharedCommon.IsBidirectionalLanguage)
            {
                this.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            }
            WindowStyle = WindowStyle.SingleBorderWindow;
            InitializeComponent();
            Activate();
            // Topmost stays on only until Reboot_Loaded clears it, so the prompt first appears
            // above other windows without staying pinned there.
            Topmost = true;
            this.Focus();
            // The window handle exists only from SourceInitialized on, so the message hook cannot
            // be attached earlier in the constructor.
            SourceInitialized += Reboot_SourceInitialized;
            Loaded += Reboot_Loaded; 

            Translations translations = Translations.Instance;
            this.btnLater.Content = translations.GetTranslationFromKey("Pop_RestartLater");
            // The automation name copies the translated button text, so it must follow the Content
            // assignment.
            AutomationProperties.SetName(this.btnLater, this.btnLater.Content.ToString());
            this.btnRestart.Content = translations.GetTranslationFromKey("POP_RestartNow");
            AutomationProperties.SetName(this.btnRestart, this.btnRestart.Content.ToString());
            tbAppTitle.Text = TranslationManager.Instance.GetString("GLB_Software_Drivers");
            tbReboot.Text = TranslationManager.Instance.GetString("Update_Reboot_Reminder");
            tbRestartNeeded.Text = TranslationManager.Instance.GetString("Update_Reboot_Computer");

        }
        private void Reboot_SourceInitialized(object sender, EventArgs e)
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (source != null) source.AddHook(SharedCommon.WindowProc);
        }

        private void Reboot_Loaded(object sender, RoutedEventArgs e)
        {
            WindowForeground.BringToFront(this);
	    System.Threading.Thread.Sleep(500); //added delay for bring to front as topmost is overwritten 
            Topmost = false;
        }

        /// <summary>
        /// Restart later button click.
        /// </summary>
        /// <param name="sender">The object that defines properties for the RoutedEventArgs class.</param>
        /// <param name="e">An object that provides Event Data for routed events that do not have an associated delegate.</param>
        private void btnRestartLater_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }

        /// <summary>
        /// Restart now button click.
        /// </summary>
        /// <param name="sender">The object that defines properties for the RoutedEventArgs class.</param>
        /// <param name="e">An object that provides Event Data for routed events that do not have an associated delegate.</param>
        /// <SPEC period="critical">2.5.9.5 Reboot Needed pop-up window, 2.5.1.2 Reboot Needed pop-up window, 2.5.3.3 Reboot Needed pop-up window, 2.5.3.2 Reboot Needed pop-up window</SPEC>
        private void btnRestartNow_Click(object sender, RoutedEventArgs e)
        {
            // shutdown -r is started and not waited on. The restart goes ahead on its own while
            // the application shuts down below.
            Process proc = new Process();
            proc.StartInfo.Arguments = "-r";
            proc.StartInfo.FileName = "shutdown";
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.Start();
            // Closing the application raises Popup_Closing, which removes the reboot reminder task
            // before the system restarts.
            CloseWindow();
        }

        /// <summary>
        /// Windows_Loaded event handler.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event information.</param>
        private void Popup_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Popup KeyDown event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event info.</param>
        private void Popup_KeyDown(object sender, KeyEventArgs e)
        {
            // Look for ALT+F4
            if (AltKeyPressed)
            {
                AltKeyPressed = false;
                // While Alt is held, WPF reports F4 as a system key, so the real key is read from
                // SystemKey rather than Key.
                if (e.SystemKey == Key.F4)
                {
                    CloseWindow();
                }
            }

            if ((e.SystemKey == Key.LeftAlt) || (e.SystemKey == Key.RightAlt))
            {
                AltKeyPressed = true;
            }

            // Close window when ESC was pressed.
            if (e.Key == Key.Escape)
            {
                this.CloseWindow();
            }

            // Enter restarts at once whichever button has focus. The handler ignores its event
            // arguments, so null is passed.
            if (e.Key == Key.Return)
            {
                this.btnRestartNow_Click(this, null);
            }
        }

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            // Update display location.
            Popup_SizeChanged(null, null);
        }

        /// <summary>
        /// Popup_SizeChanged event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event info.</param>
        private void Popup_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Close the window.
        /// </summary>
        private void CloseWindow()
        {
            // Shutdown ends the whole application, not just this window. The window's Closing
            // handler runs as part of it.
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Popup Closing.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event info.</param>
        private void Popup_Closing(object sender, CancelEventArgs e)
        {
            LogUtil.LogDebugMessage("Delete task", LogUtil.IndentType.None);
            // This runs however the window closes (Restart now, Restart later, Esc, Alt+F4), so
            // the reminder task is removed on every path.
            if (ScheduledTaskUtil.DoesDORDALIOTaskExist(SharedCommon.REBOOT_TASK_NAME))
            {
                ScheduledTaskUtil.DeleteTask(SharedCommon.REBOOT_TASK_NAME);
            }

            LogUtil.LogDebugMessage("Shutdown", LogUtil.IndentType.None);
        }

        /// <summary>
        /// Border MouseDown event handler.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event information.</param>
        private void Border_header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws if the left button is no longer down when it runs; that case is
                // ignored.
                DragMove();
            }
            catch
            {
            }
        }
    }
}
