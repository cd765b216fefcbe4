using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace MitaLia
{
    /// <summary>
    /// Scans this PC. The installed versions are the uninstall entries of the registry: DisplayName
    /// is a record's SoftwareID, DisplayVersion is compared with its SPVersion.
    /// </summary>
    internal class PCUpdateDetector : UpdateDetector
    {
        private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        protected override string SerialNumber { get { return DeviceUtil.GetCurrentPCSerialNumber(); } }

        protected override string NotNeeded { get { return "2"; } }

        /// <summary>
        /// True while the stored update guid of this PC is still needed.
        /// </summary>
        public bool RunSingle(string guid)
        {
            Update update = Redetect(SerialNumber).Find(o => o.Guid == guid);
            return update != null && update.CanBeDetected == "0";
        }

        protected override Func<Update, string> GetInstalledVersions(string sn)
        {
            // On a 64-bit system, 32-bit programs register in the 32-bit view; the newest version
            // found for a name counts.
            Dictionary<string, string> versions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            RegistryView[] views = Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Default };
            foreach (RegistryView view in views)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = baseKey.OpenSubKey(UNINSTALL_KEY))
                {
                    if (uninstall == null)
                        continue;
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey entry = uninstall.OpenSubKey(name))
                        {
                            string displayName = entry == null ? null : entry.GetValue("DisplayName") as string;
                            string displayVersion = entry == null ? null : entry.GetValue("DisplayVersion") as string;
                            if (!string.IsNullOrEmpty(displayName) && displayVersion != null)
                            {
                                string old;
                                if (!versions.TryGetValue(displayName, out old) || CompareVersions(old, displayVersion) < 0)
                                    versions[displayName] = displayVersion;
                            }
                        }
                    }
                }
            }
            return update =>
            {
                string version;
                return versions.TryGetValue(update.SoftwareID ?? "", out version) ? version : null;
            };
        }
    }
}
