using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MitaLia
{
    /// <summary>
    /// Brings a window in front of the others, also when another program has the focus.
    /// </summary>
    internal static class WindowForeground
    {
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmdShow);

        internal static void BringToFront(Window window)
        {
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            try
            {
                IntPtr handle = new WindowInteropHelper(window).Handle;
                // Windows gives the foreground only to the thread that has the input, so this
                // thread joins the input of the current foreground window for the call.
                uint foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
                uint thisThread = GetCurrentThreadId();
                bool attached = foregroundThread != thisThread && AttachThreadInput(thisThread, foregroundThread, true);
                ShowWindow(handle, SW_RESTORE);
                SetForegroundWindow(handle);
                if (attached)
                    AttachThreadInput(thisThread, foregroundThread, false);
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("BringToFront: " + ex.Message, LogUtil.IndentType.None);
            }
            window.Focus();
        }
    }
}
