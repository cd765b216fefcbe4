/*
 * Script-callable object whose testFunction opens a support web page in the user's browser. The
 * url argument is not used: the page address is fixed and its query string is filled from
 * SharedCommon values. The address is opened through cmd start, first launched in the current
 * user's session and, if that throws, as a plain hidden cmd process; errors in the second try are
 * swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace MitaLia
{
    [ComVisibleAttribute(true)]
    public class JSApp : IApp
    {
        public void testFunction(string url)
        {
            string location = "https://support-links.example/Common/LinkPage.asp";
            // Each value is percent-encoded, so a name like "A&B" becomes "A%26B" instead of
            // splitting the query.
            string param = string.Format("?PNumber={0}&PName={1}&Country={2}&Lang={3}&Context=hpprivacy&SessionId={4}&Source=DORDALIO",
            EscapeQueryValue(SharedCommon.ProductNumber), Uri.EscapeDataString(SharedCommon.ProductName), EscapeQueryValue(SharedCommon.Country), EscapeQueryValue(SharedCommon.Language), EscapeQueryValue(SharedCommon.SessionID));
            location = location + param;

            // The empty quoted title keeps start from taking the quoted URL as a window title.
            var arg= string.Format("/c start \"\" \"{0}\"", location);

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Open privacy url= " + location, LogUtil.IndentType.None);
            }
            //This one can make the instance into SYSTEM process in case of DORDALIO.
            bool isUSerMode = false;
            try
            {
                ProcessExtensions.StartProcessAsCurrentUser(Path.Combine(Environment.SystemDirectory, "cmd.exe"), arg, null, false);
                isUSerMode = true;
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("Open privacy exception " + ex.Message, LogUtil.IndentType.None);
                }
            }

            if (!isUSerMode)
            {
                //case of SSM mode or in case of error from former one.
                //This makes new process instance which has desktop user privilege even in SSM.
                try
                {

                    using (var psi = new Process())
                    {
                        psi.StartInfo.FileName = "cmd.exe";
                        psi.StartInfo.Arguments = arg;
                        psi.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        psi.Start();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Formats any value as text before encoding; a null value yields an empty string.
        /// </summary>
        private static string EscapeQueryValue(object value)
        {
            return Uri.EscapeDataString(Convert.ToString(value) ?? string.Empty);
        }
    }
}
