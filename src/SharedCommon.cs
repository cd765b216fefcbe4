/*
 * Holds process-wide static state for a device scan and update client. This covers the UI locale
 * and what is derived from it, the device being scanned, weekly scheduling values, and fixed
 * folder and file paths. Most settings are read from the local machine registry under a support
 * key, with Wow6432NodePrefix choosing the 32-bit view on 64-bit systems. Several getters write a
 * default back when a value is missing, so reading them can change the registry. Product details
 * come from DeviceUtil by SerialNumberToScan and are cached after the first non-empty read. The
 * current user's SID is found from other running processes and used by GetTheme and
 * GetEnvironmentKeyForCurrentUser; WindowProc uses GetTheme to swap colour resources when the
 * Windows theme changes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Security.Principal;
using HP.SUDFClient.Common;

namespace MitaLia
{
    /// <summary>
    /// Every member is static, so these values are shared by the whole process and by all threads,
    /// and nothing here takes a lock around them.
    /// </summary>
    internal class SharedCommon
    {
        /// <summary>
        /// These paths are resolved once, when the class is first touched. The folder paths end in
        /// a separator, so a file name can be appended directly.
        /// </summary>
        internal static string SOFTPAQ_FOLDER_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HP\HP Support Framework\Softpaq\");
        internal static string DEVICE_FOLDER_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HP\HP Support Framework\Devices\");
        /// <summary>
        /// The four JSON file paths all sit in DEVICE_FOLDER_PATH. LastUpdateFileChangeDate reads
        /// the write time of UPDATE_FILE_PATH.
        /// </summary>
        internal static string UPDATE_FILE_PATH = Path.Combine(DEVICE_FOLDER_PATH, @"Updates.json");
        internal static string UPDATE_SIMPLE_FILE_PATH = Path.Combine(DEVICE_FOLDER_PATH, @"UpdatesLight.json");
        internal static string UPDATE_SETTING_FILE_PATH = Path.Combine(DEVICE_FOLDER_PATH, @"UpdatesSettings.json");
        internal static string UPDATE_META_FILE_PATH = Path.Combine(DEVICE_FOLDER_PATH, @"UpdatesMeta.json");
        /// <summary>
        /// On 32-bit Windows, ProgramFilesX86 resolves to the ordinary Program Files folder, so
        /// this path works on both kinds of system.
        /// </summary>
        internal static string RESOURCE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"HP\HP Support Framework\Resources\");
        internal static string FENSAZO_PATH = Path.Combine(RESOURCE_PATH, @"HPNetworkCheck\HPNetworkCheck.exe");
        internal static string LAUNCHER_PATH = Path.Combine(RESOURCE_PATH, @"DORDALIOLauncher.exe");
        /// <summary>
        /// The three %…% tokens are left in the text and have to be replaced before the address is
        /// requested.
        /// </summary>
        internal const string MD5_URL = "https://support.vendor.example/core-services/checksum/%country%/%lang%/%itemid%";
        internal const int UPDATE_INSTALL_RETRY_COUNT = 3;
        internal const int UPDATE_INSTALL_TIMEOUT = 1800000; // 30 minutes
        internal const string PRIVACY_LINK_TASK = "Open privacy";
        /// <summary>
        /// This is the seven-character option string stored as Updtopt. Through the
        /// InstallLevelInReg setter it maps to Install status "3", because it neither starts with
        /// '0' nor equals "1000000".
        /// </summary>
        internal const string DEFAULT_INSTALL_OPTIONS = "1011111";
        /// <summary>
        /// These status codes are written as strings to the Install registry value, and the
        /// InstallLevelInReg setter chooses among them.
        /// </summary>
        internal const string INSTALL_STATUS_UnInstalled = "0";
        internal const string INSTALL_STATUS_Installed = "1";
        internal const string INSTALL_STATUS_Invalid = "2";
        internal const string INSTALL_STATUS_InstalledByDORDALIO = "3";
        /// <summary>
        /// Unlike the constants above, these task names are static fields and can be reassigned at
        /// run time.
        /// </summary>
        internal static string REBOOT_TASK_NAME = "PC Health Analysis Restart";
        internal static string Analysis_TASK_NAME = "PC Health Analysis";

        /// <summary>
        /// The product fields are filled on first use and are never cleared in this class. Changing
        /// SerialNumberToScan after a product property has been read does not refresh that
        /// property.
        /// </summary>
        private static bool _IsAppCancelled = false;
        private static string _locale = null;
        private static string _productImage = null;
        private static string _productLine = null;
        private static string _productName = null;
        private static string _productNumber = null;
        private static string _proxy = null;
        private static string _sid = null;
        internal static AutoScanStep AutoStep { get; set; } = AutoScanStep.Scan;
        internal static Dictionary<string, DateTime> AllLastLocalScanDate { get; set; } = new Dictionary<string, DateTime>();
        internal static bool IsAppCancelled { get { return _IsAppCancelled; } set { _IsAppCancelled = value; } }
        internal static bool Shutdown { get; set; }
        internal static bool IsRebootMode { get; set; }
        internal static ScanType ScanMode { get; set; }
        internal static string SerialNumberToScan { get; set; }
        /// <summary>
        /// The getter recomputes from the current UI culture whenever the stored value is null or
        /// empty, so assigning null or "" forces a fresh lookup. Country and Language rely on the
        /// "ll-CC" shape that GetUILanguageFromThread produces.
        /// </summary>
        internal static string Locale
        {
            get
            {
                if (string.IsNullOrEmpty(_locale))
                {
                    _locale = GetUILanguageFromThread();
                }
                return _locale;

            }
            set { _locale = value; }
        }
        /// <summary>
        /// This is true only for Arabic and Hebrew locales, which GetUILanguageFromThread always
        /// produces as "ar-SA" and "he-IL". Any exception while reading yields false.
        /// </summary>
        internal static bool IsBidirectionalLanguage
        {
            get
            {
                try { return Locale.StartsWith("ar") || Locale.StartsWith("he"); }
                catch { return false; }
            }
        }
        /// <summary>
        /// The getter takes everything after the first three characters, so "en-US" gives "US" and
        /// "zh-HK" gives "HK". Locale must therefore be at least three characters long.
        /// </summary>
        internal static string Country
        {
            get
            {
                return Locale.Substring(3);
            }
        }
        /// <summary>
        /// The language is the lowercased first two letters, except that country CN maps to
        /// "zh-hans" and TW or HK map to "zh-hant". So "pt-BR" gives "pt" and "zh-TW" gives
        /// "zh-hant". The switch tests only the country part.
        /// </summary>
        internal static string Language
        {
            get
            {
                string language = Locale.Substring(0, 2).ToLower();
                string country = Locale.Substring(3).ToLower();
                switch (country)
                {
                    case "cn":
                        language = "zh-hans";
                        break;
                    case "tw":
                        language = "zh-hant";
                        break;
                    case "hk":
                        language = "zh-hant";
                        break;
                }
                return language;
            }
        }

        internal static string Client { get; set; }
        internal static string OptinString { get; set; }
        internal static string InstallLevel { get; set; }
        internal static int ScanDayofWeekSetting { get; set; }
        internal static int ScanTimeSetting { get; set; }

        internal static DateTime? CurrentDeviceLastCheck { get; set; }

        // gets the next drift in time per setting, 
        internal static DateTime? NextCheck
        {
            // The value is built from the start of the current week (Sunday, since DayOfWeek
            // counts from 0), plus FrequencyInReg days, plus RuntimeInReg hours. If that moment
            // has already passed, a week is added. For example, on Wednesday at 10:00 with
            // Frequency 1 and Runtime 9, the result is this week's Monday 09:00, which is past, so
            // next Monday 09:00 is returned. Reading this may write default Frequency and Runtime
            // values into the registry.
            get
            {
                int day = FrequencyInReg;
                int time = RuntimeInReg;
                DateTime nextCheckTime;
                DateTime now = DateTime.Now;
                nextCheckTime = now.AddDays(-(int)DateTime.Now.DayOfWeek);
                nextCheckTime = nextCheckTime.Date;
                nextCheckTime = nextCheckTime.AddDays(day);
                nextCheckTime = nextCheckTime.AddHours(time);

                if (nextCheckTime < DateTime.Now)
                {
                    nextCheckTime = nextCheckTime.AddDays(7);
                }
                return nextCheckTime;
            }
            set
            {
                ;
            }
        }

        /// <summary>
        /// The value is read from the registry on every access and is not cached. If the key is
        /// missing, SysID is missing or empty, or the read throws, DeviceUtil.GetSysID supplies the
        /// value.
        /// </summary>
        internal static string SysID
        {
            get
            {
                string systemID = "";
                try
                {
                    RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\" + Wow6432NodePrefix() + "HP\\HPActiveSupport");
                    if (regKey != null)
                    {
                        object result = regKey.GetValue("SysID");
                        regKey.Dispose();
                        systemID = result == null ? "" : result.ToString();
                    }
                }
                catch { }

                if (string.IsNullOrEmpty(systemID))
                    systemID = DeviceUtil.GetSysID();
                return systemID;
            }
        }

        /// <summary>
        /// Major and minor start from Environment.OSVersion, which can report an older version to
        /// applications that are not manifested for newer Windows. The WMI Win32_OperatingSystem
        /// Version, when the query succeeds, replaces them.
        /// </summary>
        internal static string WindowNTVersion
        {
            get
            {
                OperatingSystem osInfo = Environment.OSVersion;
                int major = osInfo.Version.Major;
                int minor = osInfo.Version.Minor;
                try
                {
                    object wVersion;
                    using (ManagementObjectSearcher osSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                    using (ManagementObjectCollection osList = osSearcher.Get())
                        wVersion = osList.OfType<ManagementObject>().Select(x => x.GetPropertyValue("Version")).First();
                    // The WMI string is split on dots, and only its first two parts are used as
                    // major and minor. Any failure in the query or parsing is swallowed, and the
                    // values from Environment.OSVersion are kept.
                    if (wVersion != null)
                    {
                        String[] versionNO = wVersion.ToString().Split(new char[] { '.' });
                        major = Convert.ToInt32(versionNO[0]);
                        minor = Convert.ToInt32(versionNO[1]);
                    }
                }
                catch (Exception) { }

                // For NT platforms, majors 3 to 5 get fixed names and any other major is reported
                // as "Windows NT major.minor". Non-NT platforms get the runtime's own OS
                // description.
                switch (osInfo.Platform)
                {
                    case PlatformID.Win32NT:
                        switch (major)
                        {
                            case 3:
                                return "Windows NT 3.51";
                            case 4:
                                return "Windows NT 4.0";
                            case 5:
                                if (minor == 0)
                                {
                                    return "Windows 2000";
                                }
                                else
                                {
                                    return "Windows XP";
                                }
                            default:
                                return "Windows NT " + major + "." + minor;
                        }

                    default:
                        return osInfo.ToString();
                }
            }
        }

        internal static bool IsInstalling { get; set; }

        /// <summary>
        /// Unlike the properties below, this one is not cached, so each read asks DeviceUtil again
        /// for the current SerialNumberToScan.
        /// </summary>
        internal static string ProductType { get { return DeviceUtil.GetDeviceKeyValue("ProductType", SerialNumberToScan); } }

        /// <summary>
        /// ImageLink is preferred, with LgImgUri as the fallback. An empty result is not kept as
        /// cached, so later reads try both keys again.
        /// </summary>
        internal static string ProductImage
        {
            get
            {
                if (string.IsNullOrEmpty(_productImage))
                {
                    string image = DeviceUtil.GetDeviceKeyValue("ImageLink", SerialNumberToScan);
                    if (string.IsNullOrEmpty(image))
                        image = DeviceUtil.GetDeviceKeyValue("LgImgUri", SerialNumberToScan);
                    _productImage = image;
                }
                return _productImage;
            }
        }

        internal static string DeviceImageLocalPath { get; set; }

        /// <summary>
        /// The value is cached only once it is non-empty, so a missing value is looked up again on
        /// every read.
        /// </summary>
        internal static string ProductLine
        {
            get
            {
                if (string.IsNullOrEmpty(_productLine))
                    _productLine = DeviceUtil.GetDeviceKeyValue("ProductLineCode", SerialNumberToScan);
                return _productLine;
            }

        }
        internal static string ProductName
        {
            get
            {
                if (string.IsNullOrEmpty(_productName))
                    _productName = DeviceUtil.GetDeviceKeyValue("ProductName", SerialNumberToScan);
                return _productName;
            }
        }

        /// <summary>
        /// The device key is preferred, with WMI as the fallback. Anything from the first '#' on is
        /// cut off, so "AB123CD#XYZ" becomes "AB123CD". A '#' at position 0 is kept, because the
        /// index must be greater than zero.
        /// </summary>
        internal static string ProductNumber
        {
            get
            {
                if (string.IsNullOrEmpty(_productNumber))
                {
                    string number = DeviceUtil.GetDeviceKeyValue("ProductNumber", SerialNumberToScan);
                    if (string.IsNullOrEmpty(number))
                        number = DeviceUtil.GetProductNumberFromWMI();
                    int index = number.IndexOf("#");
                    if (index > 0)
                    {
                        number = number.Substring(0, index);
                    }
                    _productNumber = number;
                    return _productNumber;
                }
                else
                    return _productNumber;

            }
        }

        internal static bool SystemRestoreEnabled
        {
            get
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\SystemRestore");
                // A missing key or value becomes "", which reads as disabled. Any value whose
                // text contains the digit 1 counts as enabled.
                object result = regKey?.GetValue("RPSessionInterval") ?? "";
                regKey?.Dispose();
                // The test is textual: a value of 0 or "200" reads as disabled, while "10" or "1"
                // reads as enabled.
                if (!result.ToString().Contains("1"))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Null or empty input returns null rather than an empty SecureString. The result is made
        /// read-only, so callers cannot append to it. An exception is logged in debug mode and also
        /// gives null.
        /// </summary>
        internal static SecureString StringToSecureString(string str)
        {
            SecureString secureString = null;
            try
            {
                if (!string.IsNullOrEmpty(str))
                {
                    secureString = new SecureString();
                    Array.ForEach(str.ToCharArray(), secureString.AppendChar);
                    secureString.MakeReadOnly();
                    return secureString;
                }
                else return null;
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("exception in StringToSecureString: " + ex.Message, LogUtil.IndentType.None);
                return null;
            }
        }

        /// <summary>
        /// The secure contents are copied into an unmanaged Unicode buffer to build the managed
        /// string. The finally block zeroes and frees that buffer on every path. Null input returns
        /// an empty string, so "" passed through StringToSecureString and back comes out as "".
        /// </summary>
        internal static string SecureStringToString(SecureString secureString)
        {
            IntPtr byteString = IntPtr.Zero;
            try
            {
                if (secureString != null)
                {
                    byteString = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                    return Marshal.PtrToStringUni(byteString);
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("exception in SecureStringToString: " + ex.Message, LogUtil.IndentType.None);
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("StackTrace: " + ex.StackTrace, LogUtil.IndentType.None);
                return string.Empty;
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(byteString);
            }
        }

        /// <summary>
        /// This calls the CreateRestorePoint method of the WMI SystemRestore class in root\default.
        /// True means only that the call completed without an exception; the returned object is not
        /// inspected. The outer catch covers failures while building the scope and class, and the
        /// inner finally disposes the class after the call.
        /// </summary>
        internal static bool CreateRestorePoint(string description)
        {
            try
            {
                var scope = new ManagementScope(@"\\localhost\root\default");
                ManagementPath path = new ManagementPath("SystemRestore");
                ObjectGetOptions options = new ObjectGetOptions();
                ManagementClass mc = new ManagementClass(scope, path, options);

                try
                {
                    ManagementBaseObject inParams = mc.GetMethodParameters("CreateRestorePoint");
                    inParams["Description"] = description;
                    inParams["RestorePointType"] = 0;
                    inParams["EventType"] = 100;

                    object result = mc.InvokeMethod("CreateRestorePoint", inParams, null);
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    mc.Dispose();
                }
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// The action runs synchronously on the WPF application dispatcher, and the caller waits
        /// until it finishes. Application.Current must exist when this is called.
        /// </summary>
        internal static void UpdateUI(Action method)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, method);
        }

        /// <summary>
        /// These paths are relative to HKEY_LOCAL_MACHINE and are rebuilt on each read, so the
        /// Is64BitSystem file check runs every time.
        /// </summary>
        internal static string DeviceKeyPath
        {
            get
            {
                return @"Software\" + Wow6432NodePrefix() + "HP\\HPActiveSupport\\Devices";
            }
        }

        internal static string HPHCKeyPath
        {
            get
            {
                return @"Software\" + Wow6432NodePrefix() + "HP\\HPActiveSupport\\HPHC";
            }
        }

        internal static string SoftwareKeyPath
        {
            get
            {
                return @"Software\" + Wow6432NodePrefix();
            }
        }

        /// <summary>
        /// This returns null when Updates.json does not exist. Otherwise it gives the file's last
        /// write time in local time.
        /// </summary>
        internal static DateTime? LastUpdateFileChangeDate
        {
            get
            {
                DateTime? time = null;
                if (File.Exists(SharedCommon.UPDATE_FILE_PATH))
                {
                    time = File.GetLastWriteTime(SharedCommon.UPDATE_FILE_PATH);
                }
                return time;
            }
        }

        internal static string SessionID { get; set; }
        internal static string ShowPopup { get; set; }

        /// <summary>
        /// The cache test is against null, not against empty, so an empty proxy string is stored
        /// and never looked up again.
        /// </summary>
        internal static string ProxyString
        {
            get
            {
                if (_proxy == null)
                    _proxy = WebUtil.GetIEProxyForCurrentUser();
                return _proxy;
            }
        }

        /// <summary>
        /// This is the directory that holds the executing assembly, not the working directory.
        /// </summary>
        internal static String CurrentAppFolder
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// A SID is cached only when it is found from a WWAHost or backgroundTaskHost process.
        /// backgroundTaskHost is searched only if no WWAHost process is running, and the first
        /// process that yields a SID wins. Any exception ends the search. The fallback SID of the
        /// current process is not cached, so later reads search again.
        /// </summary>
        internal static string CurrentUserSID
        {
            get
            {
                if (!string.IsNullOrEmpty(_sid))
                {
                    return _sid;
                }

                try
                {
                    Process[] dordalioProcesses = Process.GetProcessesByName("WWAHost");
                    if (dordalioProcesses.Length == 0)
                    {
                        dordalioProcesses = Process.GetProcessesByName("backgroundTaskHost");
                    }

                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("[Info]After get processes.", LogUtil.IndentType.None);
                    if (dordalioProcesses.Length > 0)
                    {
                        if (LogUtil.IsDebug)
                            LogUtil.LogDebugMessage("[Info]DORDALIO process exist.", LogUtil.IndentType.None);
                        foreach (var dordalioProcess in dordalioProcesses)
                        {
                            if (LogUtil.IsDebug)
                                LogUtil.LogDebugMessage("[Info]DORDALIO process state: " + (dordalioProcess.Threads[0].ThreadState == ThreadState.Wait ? dordalioProcess.Threads[0].WaitReason.ToString() : dordalioProcess.Threads[0].ThreadState.ToString()), LogUtil.IndentType.None);
                            string userSid = ProcessAPI.GetSidFromPid(dordalioProcess.Id);
                            if (!string.IsNullOrEmpty(userSid))
                            {
                                if (LogUtil.IsDebug)
                                    LogUtil.LogDebugMessage("[Info]DORDALIO process sid=" + userSid, LogUtil.IndentType.None);
                                _sid = userSid;
                                try
                                {
                                    SecurityIdentifier sid = new SecurityIdentifier(_sid);
                                    // The account name is resolved only for the debug log, and a
                                    // failure to translate it does not stop the SID from being
                                    // returned.
                                    string name = sid.Translate(typeof(NTAccount)).ToString().Split('\\').Last();

                                    if (LogUtil.IsDebug)
                                        LogUtil.LogDebugMessage("[Info]Current user name=" + name, LogUtil.IndentType.None);
                                }
                                catch
                                {
                                }
                                return _sid;
                            }
                        }
                    }
                }
                catch
                {
                }

                var currrentProcessID = Process.GetCurrentProcess().Id;
                return ProcessAPI.GetSidFromPid(currrentProcessID);
            }
        }

        /// <summary>
        /// The conversion happens only when Locale starts with "ar". Each ASCII digit is replaced
        /// by its Arabic-Indic form, and other characters stay as they are, so "v2.10" becomes
        /// "v٢.١٠".
        /// </summary>
        internal static string ConvertToEasternArabicNumerals(string input)
        {
            if (Locale.StartsWith("ar"))
            {
                input = input.Replace('0', '٠')
                        .Replace('1', '١')
                        .Replace('2', '٢')
                        .Replace('3', '٣')
                        .Replace('4', '٤')
                        .Replace('5', '٥')
                        .Replace('6', '٦')
                        .Replace('7', '٧')
                        .Replace('8', '٨')
                        .Replace('9', '٩');
            }
            return input;
        }

        /// <summary>
        /// This opens HKEY_USERS\&lt;sid&gt;\Environment for writing. It returns null when no SID
        /// is found, when that user's hive is not loaded, or when opening throws. The key is
        /// returned open, and disposing it is left to the caller.
        /// </summary>
        internal static RegistryKey GetEnvironmentKeyForCurrentUser()
        {
            RegistryKey result = null;
            try
            {
                string sid = CurrentUserSID;
                if (!string.IsNullOrEmpty(sid))
                {
                    string key = sid + @"\Environment";
                    result = Registry.Users.OpenSubKey(key, true);

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("exception in SetEnvironmentKeyForCurrentUser: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// This is true only when RunDailyUpdateEveryTime exists and equals "true" in any letter
        /// case; a missing key or value gives false. The registry read is not inside a try block.
        /// </summary>
        internal static bool RunDailyUpdateEachHour
        {
            get
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\" + Wow6432NodePrefix() + "HP\\DORDALIOTest");
                if (regKey != null)
                {
                    object result = regKey.GetValue("RunDailyUpdateEveryTime");
                    regKey.Dispose();
                    return (result == null ? "" : result.ToString()).ToLowerInvariant() == "true";
                }
                return false;
            }
        }

        /// <summary>
        /// The getter returns "" when the key or value is missing or the read fails. The setter
        /// only opens an existing key and does nothing if the key is absent.
        /// </summary>
        internal static string StateData
        {
            get
            {
                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(HPHCKeyPath))
                    {
                        if (regKey != null)
                        {
                            object value = regKey.GetValue("StateData");
                            if (value != null)
                            {
                                return value.ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("Exception in get StateData key: " + ex.Message, LogUtil.IndentType.None);
                }
                return "";
            }
            set
            {
                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(HPHCKeyPath, true))
                    {
                        if (regKey != null)
                        {
                            regKey.SetValue("StateData", value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (LogUtil.IsDebug)
                        LogUtil.LogDebugMessage("Exception in set StateData key: " + ex.Message, LogUtil.IndentType.None);
                }
            }
        }

        internal static bool DailyScanHappened { get; set; }

        /// <summary>
        /// On a 64-bit system, "Wow6432Node\" is inserted after "Software\", so every path built
        /// here points at the 32-bit registry view whatever the bitness of the process.
        /// </summary>
        private static string Wow6432NodePrefix()
        {
            if (!Is64BitSystem)
            {
                return string.Empty;
            }
            return "Wow6432Node\\";
        }

        /// <summary>
        /// The system is detected as 64-bit by whether notepad.exe exists in the syswow64 folder on
        /// the system drive. No OS API is used, and the check runs on every read.
        /// </summary>
        internal static bool Is64BitSystem
        {
            get
            {
                return File.Exists(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), @"Windows\syswow64\notepad.exe"));
            }
        }

        /// <summary>
        /// The lowercased UI culture is mapped to one supported "ll-CC" locale using its first two
        /// letters, and anything unlisted becomes en-US. For example, "fr-ca" becomes "fr-FR". An
        /// empty culture name, as with the invariant culture, also becomes en-US.
        /// </summary>
        private static string GetUILanguageFromThread()
        {
            string locale = null;

            locale = System.Globalization.CultureInfo.CurrentUICulture.Name.ToLowerInvariant();

            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("In GetUILanguageFromThread() CultureInfo.CurrentUICulture.Name is:" + locale, LogUtil.IndentType.None);

            if (!string.IsNullOrEmpty(locale))
            {
                string language = locale.Substring(0, 2);
                switch (language)
                {
                    case "ar":
                        locale = "ar-SA";
                        break;
                    case "bg":
                        locale = "bg-BG";
                        break;
                    // Catalan, Galician and Basque all fall back to Spanish, es-ES.
                    case "ca":
                        locale = "es-ES";
                        break;
                    case "gl":
                        locale = "es-ES";
                        break;
                    case "eu":
                        locale = "es-ES";
                        break;
                    case "pt":
                        // Only "pt-br" maps to Brazilian Portuguese. Plain "pt" and every other
                        // Portuguese culture become pt-PT.
                        if (locale == "pt-br")
                        {
                            locale = "pt-BR";
                            break;
                        }
                        else
                        {
                            locale = "pt-PT";
                            break;
                        }
                    case "cs":
                        locale = "cs-CZ";
                        break;
                    case "da":
                        locale = "da-DK";
                        break;
                    case "et":
                        locale = "et-EE";
                        break;
                    case "nl":
                        locale = "nl-NL";
                        break;
                    case "en":
                        locale = "en-US";
                        break;
                    case "fi":
                        locale = "fi-FI";
                        break;
                    case "fr":
                        locale = "fr-FR";
                        break;
                    case "de":
                        locale = "de-DE";
                        break;
                    case "el":
                        locale = "el-GR";
                        break;
                    case "he":
                        locale = "he-IL";
                        break;
                    case "hr":
                        locale = "hr-HR";
                        break;
                    case "hu":
                        locale = "hu-HU";
                        break;
                    case "it":
                        locale = "it-IT";
                        break;
                    case "ja":
                        locale = "ja-JP";
                        break;
                    case "ko":
                        locale = "ko-KR";
                        break;
                    case "lt":
                        locale = "lt-LT";
                        break;
                    case "lv":
                        locale = "lv-LV";
                        break;
                    case "nb":
                    // All three Norwegian codes share the single locale nb-NO.
                    case "no":
                    case "nn":
                        locale = "nb-NO";
                        break;
                    case "pl":
                        locale = "pl-PL";
                        break;
                    case "ro":
                        locale = "ro-RO";
                        break;
                    case "ru":
                        locale = "ru-RU";
                        break;
                    case "sk":
                        locale = "sk-SK";
                        break;
                    case "sl":
                        locale = "sl-SI";
                        break;
                    case "sr":
                        locale = "sr-BA";
                        break;
                    case "zh":
                        // CultureInfo names Hong Kong and Taiwan "zh-hk" and "zh-tw", or with the
                        // script as "zh-hant-hk" and "zh-hant-tw". Every other Chinese culture,
                        // including "zh-hant" alone, becomes zh-CN.
                        if (locale == "zh-cn")
                        {
                            locale = "zh-CN";
                            break;
                        }
                        else if (locale == "zh-hant-hk" || locale == "zh-hk")
                        {
                            locale = "zh-HK";
                            break;
                        }
                        else if (locale == "zh-hant-tw" || locale == "zh-tw")
                        {
                            locale = "zh-TW";
                            break;
                        }
                        else
                        {
                            locale = "zh-CN";
                            break;
                        }
                    case "es":
                        locale = "es-ES";
                        break;
                    case "sv":
                        locale = "sv-SE";
                        break;
                    case "th":
                        locale = "th-TH";
                        break;
                    case "tr":
                        locale = "tr-TR";
                        break;
                    case "uk":
                        locale = "uk-UA";
                        break;
                    default:
                        locale = "en-US";
                        break;
                }
            }
            else
                locale = "en-US";
            return locale;
        }

        #region Json Sample files
        /// <summary>
        /// These properties are publicly readable but set only inside the assembly, and they hold 0
        /// or null until assigned.
        /// </summary>
        public static int WindowWidth { get; internal set; }
        public static int WindowHeight { get; internal set; }
        public static int WindowX { get; internal set; }
        public static int WindowY { get; internal set; }
        public static int WarrantyStatus { get; internal set; }
        public static string SignIn { get; internal set; }
        #endregion

        /// <summary>
        /// The getter returns the stored Updtopt when it is non-empty. Every other case, including
        /// any exception, returns DEFAULT_INSTALL_OPTIONS.
        /// </summary>
        internal static string InstallLevelInReg
        {
            get
            {
                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(HPHCKeyPath))
                    {
                        if (regKey != null)
                        {
                            object installUpdate = regKey.GetValue("Updtopt");
                            if (installUpdate != null)
                            {
                                string s = installUpdate.ToString();
                                if (!string.IsNullOrEmpty(s))
                                {
                                    return s;
                                }
                            }
                            else
                            {
                                // The first read seeds both the option string and the Install
                                // flag, so later readers find consistent values. An empty but
                                // present Updtopt returns the default without being rewritten.
                                // The setter opens the key for writing; this one is read-only.
                                InstallLevelInReg = DEFAULT_INSTALL_OPTIONS;
                            }
                        }
                    }
                }
                catch
                {
                }
                return DEFAULT_INSTALL_OPTIONS;
            }
            // Updtopt is written first, and then Install is derived from it. A first character of
            // '0' gives "0", exactly "1000000" gives "2", and anything else gives "3". For
            // example, "0111111" gives "0" and "1011111" gives "3". Exceptions are swallowed.
            set
            {
                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(HPHCKeyPath, true))
                    {
                        if (regKey != null)
                        {
                            regKey.SetValue("Updtopt", value);
                            string installSetting = "";
                            if (value[0] == '0')
                            {
                                installSetting = INSTALL_STATUS_UnInstalled;
                            }
                            else if (value == "1000000")
                            {
                                installSetting = INSTALL_STATUS_Invalid;
                            }
                            else
                            {
                                installSetting = INSTALL_STATUS_InstalledByDORDALIO;
                            }
                            regKey.SetValue("Install", installSetting);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The value is a day of the week from 0 to 6, counting from Sunday, and NextCheck adds it
        /// to the start of the week. Numeric text from 0 to 6 is accepted first, then an English
        /// day name. Anything else leads to a random day being chosen and stored.
        /// </summary>
        internal static int FrequencyInReg
        {
            get
            {
                int result;
                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(HPHCKeyPath))
                    {
                        if (regKey != null)
                        {
                            object frequency = regKey.GetValue("Frequency");
                            if (frequency != null)
                            {
                                int day;
                                if (Int32.TryParse(frequency.ToString(), out day) && day < 7 && day > -1)
                                {
                                    return day;

                                }
                                else
                                {
                                    // check for the old string for frequency
                                    int frequencyint = new List<string> { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" }.IndexOf(frequency.ToString());
                                    // The day-name match is case-sensitive: "Tuesday" gives 2, but
                                    // "tuesday" gives -1 and falls through to the random choice.
                                    if (frequencyint != -1)
                                    {
                                        return frequencyint;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // not registry found, gen a new number
                Random rnd = new Random();
                // Next(0, 7) excludes its upper bound, so the random day falls in the same 0 to 6
                // range as the parse check. This write-back is outside the try block, so an
                // exception while opening or writing the key reaches the caller.
                result = rnd.Next(0, 7);

                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(HPHCKeyPath, true))
                {
                    if (regKey != null)
                    {
                        regKey.SetValue("Frequency", result.ToString());
                    }
                }

                return result;
            }
            set
            {
                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(HPHCKeyPath, true))
                    {
                        if (regKey != null)
                        {
                            regKey.SetValue("Frequency", value.ToString());
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The value is the hour offset that NextCheck adds to the chosen day, and it has no range
        /// check. "9" schedules 09:00, while "25" lands at 01:00 on the following day. A missing or
        /// unparsable value is replaced by "0", and 0 is returned.
        /// </summary>
        internal static int RuntimeInReg
        {
            get
            {
                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(HPHCKeyPath))
                    {
                        if (regKey != null)
                        {
                            object runtime = regKey.GetValue("Runtime");
                            if (runtime != null)
                            {
                                return int.Parse(runtime.ToString());
                            }
                        }
                    }
                }
                catch
                {
                }

                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(HPHCKeyPath, true))
                {
                    if (regKey != null)
                    {
                        regKey.SetValue("Runtime", "0");
                    }
                }

                return 0;
            }
            set
            {
                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(HPHCKeyPath, true))
                    {
                        if (regKey != null)
                        {
                            regKey.SetValue("Runtime", value.ToString());
                        }
                    }
                }
                catch
                {
                }
            }
        }

        internal static bool IsUpgrade { get; set; }

        /// <summary>
        /// This reads CurrentTheme from the user's hive and keeps only the file name up to its
        /// first dot. For example, "C:\Windows\Resources\Themes\aero.theme" gives "aero". The
        /// result is empty when no SID is found or the Themes key is missing.
        /// </summary>
        public static string GetTheme()
        {
            // get current user sid
            string retVal = "";
            if (!string.IsNullOrEmpty(CurrentUserSID))
            {
                if (LogUtil.IsDebug)
                    LogUtil.LogDebugMessage("[Info]DORDALIO process dis=" + CurrentUserSID, LogUtil.IndentType.None);

                string themeKeyName = CurrentUserSID + @"\Software\Microsoft\Windows\CurrentVersion\Themes";
                RegistryKey themeKey = Registry.Users.OpenSubKey(themeKeyName);
                if (themeKey != null)
                {
                    retVal = themeKey.GetValue("CurrentTheme", string.Empty).ToString();
                    themeKey.Dispose();
                    retVal = retVal.Split('\\').Last().Split('.').First().ToString();
                }
            }
            if (LogUtil.IsDebug)
                LogUtil.LogDebugMessage("[Info]theme=" + retVal, LogUtil.IndentType.None);
            return retVal;
        }
        /// <summary>
        /// The signature fits an HwndSource hook. The handler reacts only to WM_THEMECHANGED,
        /// leaves handled false and returns zero, so every message still reaches default
        /// processing.
        /// </summary>
        public static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // check for windows theme change WM_THEMECHANGED = 0x031A
            if (msg == 0x031A)
            {
                // A theme name containing "hc" is treated as high contrast. The colour dictionary
                // merged before is removed, then the one for the new theme is merged.
                for (int i = Application.Current.Resources.MergedDictionaries.Count - 1; i >= 0; i--)
                    if (Application.Current.Resources.MergedDictionaries[i].Source != null && Application.Current.Resources.MergedDictionaries[i].Source.OriginalString.StartsWith("Styles/Color"))
                        Application.Current.Resources.MergedDictionaries.RemoveAt(i);
                // The "hc" test is case-sensitive and looks anywhere in the theme name. Removal
                // runs backwards so that RemoveAt does not shift the entries still to be checked.
                if (GetTheme().Contains("hc"))
                    Application.Current.Resources.MergedDictionaries.Add(
                        new ResourceDictionary() { Source = new Uri("Styles/ColorHC.xaml", UriKind.Relative) });
                else
                    Application.Current.Resources.MergedDictionaries.Add(
                        new ResourceDictionary() { Source = new Uri("Styles/Color.xaml", UriKind.Relative) });
            }
            // Returning zero together with handled left false means this hook never consumes a
            // message.
            return IntPtr.Zero;
        }
    }
}
