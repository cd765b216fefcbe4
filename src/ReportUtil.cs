using System;
using System.Threading;

namespace MitaLia
{
    /// <summary>
    /// Usage log: one GET on the update server's log path per event, whose query the server logs.
    /// Sent only when the user opted in, on a thread of its own; never blocks or throws.
    /// </summary>
    internal static class ReportUtil
    {
        /// <summary>
        /// The state of an update: newly detected, postponed or hidden, or, with isInstall, its
        /// install result.
        /// </summary>
        internal static void SendUpdateIISLog(Update update, bool isInstall = false)
        {
            Send("log/update", update, "&install=" + isInstall);
        }

        /// <summary>
        /// How an install went; isAfterReboot when it is reported after the restart it needed.
        /// </summary>
        internal static void SendUpdateInstallIISLog(Update update, bool isAfterReboot)
        {
            Send("log/install", update, string.Format("&mode={0}&exitcode={1}&downloadtime={2}&installtime={3}&afterreboot={4}",
                Escape(update.Mode), Escape(update.SPExitCode), update.DownloadTime, update.InstallTime, isAfterReboot));
        }

        private static bool IsOptedIn
        {
            get
            {
                string optin = SharedCommon.OptinString;
                return !string.IsNullOrEmpty(optin) && optin != "0" && string.Compare(optin, "false", true) != 0;
            }
        }

        private static void Send(string path, Update update, string more)
        {
            try
            {
                if (!IsOptedIn)
                {
                    return;
                }

                // The query is made now: the update may change before the thread runs.
                string url = WebUtil.ServerUrl(string.Format("{0}?session={1}&client={2}&sn={3}&id={4}&version={5}&result={6}&postpone={7}&scan={8}{9}",
                    path, Escape(SharedCommon.SessionID), Escape(SharedCommon.Client), Escape(update.SerialNumber), Escape(update.SoftwareID ?? update.SPName),
                    Escape(update.SPVersion), update.Result, update.PostponeStatus, SharedCommon.ScanMode, more));
                // A foreground thread, so a log sent just before the program ends still goes out.
                new Thread(() =>
                {
                    try
                    {
                        WebUtil.DownloadString(url);
                    }
                    catch (Exception ex)
                    {
                        if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Usage log not sent: " + ex.Message, LogUtil.IndentType.None);
                    }
                }).Start();
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Exception in usage log: " + ex.Message, LogUtil.IndentType.None);
            }
        }

        private static string Escape(string text)
        {
            return Uri.EscapeDataString(text ?? "");
        }
    }
}
