using HP.SUDFClient.Common;
using Microsoft.Win32;
using System;
using System.Configuration;
using System.IO;
using System.Net;

namespace MitaLia
{
    /// <summary>
    /// Requests to the update server, which serves the catalogs, the checksums and the usage log.
    /// </summary>
    internal static class WebUtil
    {
        private const int TIMEOUT = 30000;

        /// <summary>
        /// Scheme and host of the update server: the appSettings key UpdateServer, by default the host
        /// that SharedCommon.MD5_URL names.
        /// </summary>
        internal static string UpdateServer = ConfigurationManager.AppSettings["UpdateServer"] ?? SharedCommon.MD5_URL.Substring(0, PathStart(SharedCommon.MD5_URL));

        /// <summary>
        /// True when the update server answers, whatever its status code.
        /// </summary>
        internal static bool IsInternetConnected()
        {
            try
            {
                using (CreateRequest(UpdateServer, "HEAD").GetResponse())
                {
                    return true;
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                ex.Response.Close();
                return true;
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Update server not reachable: " + ex.Message, LogUtil.IndentType.None);
                return false;
            }
        }

        /// <summary>
        /// True when the drive of the Softpaq folder, where the updates are downloaded and
        /// extracted, has more free space than size (bytes).
        /// </summary>
        internal static bool HasMoreDiskSpace(double size)
        {
            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(SharedCommon.SOFTPAQ_FOLDER_PATH)));
                return drive.AvailableFreeSpace > size;
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Exception in HasMoreDiskSpace: " + ex.Message, LogUtil.IndentType.None);
                return false;
            }
        }

        /// <summary>
        /// The URL to download the update from: its CDN copy when it has one, else the URL meant for
        /// the user interface in a manual run and the plain one otherwise, each falling back to the
        /// other. A printer driver also gets its CheckSum here, fresh from the server.
        /// </summary>
        internal static string GetDownloadURL(Update update, bool isManual)
        {
            string url = isManual ? update.UrlResultUI : update.UrlResult;
            if (string.IsNullOrEmpty(url))
                url = isManual ? update.UrlResult : update.UrlResultUI;
            if (IsValidURL(update.Cdn))
                url = update.Cdn;

            if (update.ActionType == ActionTypeEnum.PrinterDriver)
            {
                try
                {
                    string path = SharedCommon.MD5_URL.Substring(PathStart(SharedCommon.MD5_URL))
                        .Replace("%country%", Uri.EscapeDataString(SharedCommon.Country))
                        .Replace("%lang%", Uri.EscapeDataString(SharedCommon.Language))
                        .Replace("%itemid%", Uri.EscapeDataString(update.SoftwareID ?? ""));
                    update.CheckSum = SharedCommon.StringToSecureString(DownloadString(ServerUrl(path)).Trim());
                }
                catch (Exception ex)
                {
                    if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Exception when getting the checksum: " + ex.Message, LogUtil.IndentType.None);
                }
            }
            return url;
        }

        internal static bool IsValidURL(string url)
        {
            return FieldValidator.IsValidURL(url);
        }

        /// <summary>
        /// The proxy set in the signed-in user's Internet settings, "" when none.
        /// </summary>
        internal static string GetIEProxyForCurrentUser()
        {
            const string settings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            try
            {
                string sid = SharedCommon.CurrentUserSID;
                using (RegistryKey key = string.IsNullOrEmpty(sid) ? Registry.CurrentUser.OpenSubKey(settings) : Registry.Users.OpenSubKey(sid + @"\" + settings))
                {
                    if (key != null && Convert.ToInt32(key.GetValue("ProxyEnable", 0)) == 1)
                    {
                        // The server is "host:port", or per protocol "http=host:port;https=...".
                        string server = (key.GetValue("ProxyServer") ?? "").ToString();
                        foreach (string part in server.Split(';'))
                        {
                            if (part.StartsWith("http=", StringComparison.OrdinalIgnoreCase))
                                return part.Substring(5);
                        }
                        return server.Contains("=") ? "" : server;
                    }
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Exception in GetIEProxyForCurrentUser: " + ex.Message, LogUtil.IndentType.None);
            }
            return "";
        }

        /// <summary>
        /// The URL of path on the update server.
        /// </summary>
        internal static string ServerUrl(string path)
        {
            return UpdateServer.TrimEnd('/') + "/" + path.TrimStart('/');
        }

        /// <summary>
        /// The body of a GET; throws when the server can't be reached or answers with an error.
        /// </summary>
        internal static string DownloadString(string url)
        {
            using (WebResponse response = CreateRequest(url, "GET").GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        internal static WebRequest CreateRequest(string url, string method)
        {
            WebRequest request = WebRequest.Create(url);
            request.Method = method;
            request.Timeout = TIMEOUT;
            if (!string.IsNullOrEmpty(SharedCommon.ProxyString))
                request.Proxy = new WebProxy(SharedCommon.ProxyString, true);
            return request;
        }

        // Index of the path in an absolute URL: "https://host/a/b" gives the index of "/a/b".
        private static int PathStart(string url)
        {
            return url.IndexOf('/', url.IndexOf("//") + 2);
        }
    }
}
