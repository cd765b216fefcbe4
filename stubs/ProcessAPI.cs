// Stand-in for the ProcessAPI of the HP.SUDFClient.Common library, which can't be had here: it
// finds the user that owns a process and the child processes of a process. On Windows this
// stand-in reads the process token and asks WMI; elsewhere it reads /proc.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace HP.SUDFClient.Common
{
    public static class ProcessAPI
    {
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint TOKEN_QUERY = 0x0008;

        // Authority used for Unix user ids written as SIDs ("S-1-22-1-<uid>").
        private const string UnixUserSidPrefix = "S-1-22-1-";

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns the SID text of the user that owns the process, such as "S-1-5-21-...-1001".
        /// Where there is no Windows token, the owner's Unix user id is given in the "S-1-22-1-uid"
        /// form read from /proc. Returns null when the process is gone or cannot be read; never
        /// throws.
        /// </summary>
        public static string GetSidFromPid(int pid)
        {
            try
            {
                if (IsWindows())
                {
                    return GetWindowsSid(pid);
                }

                return GetUnixSid(pid);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the processes whose parent is the given process, lowest id first. Returns an
        /// empty list when there are none or they cannot be read; never throws.
        /// </summary>
        public static List<Process> GetChildren(Process process)
        {
            List<Process> children = new List<Process>();
            try
            {
                if (process == null)
                {
                    return children;
                }

                int parentId = process.Id;
                List<int> childIds;
                if (IsWindows())
                {
                    childIds = GetWindowsChildIds(parentId);
                }
                else if (Directory.Exists("/proc"))
                {
                    childIds = GetProcChildIds(parentId);
                }
                else
                {
                    return children;
                }

                childIds.Sort();
                foreach (int id in childIds)
                {
                    try
                    {
                        children.Add(Process.GetProcessById(id));
                    }
                    catch (Exception)
                    {
                        // The child ended in between.
                    }
                }
            }
            catch (Exception)
            {
            }

            return children;
        }

        private static string GetWindowsSid(int pid)
        {
            IntPtr processHandle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (processHandle == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                IntPtr token;
                if (!OpenProcessToken(processHandle, TOKEN_QUERY, out token))
                {
                    return null;
                }

                try
                {
                    using (WindowsIdentity identity = new WindowsIdentity(token))
                    {
                        return identity.User == null ? null : identity.User.Value;
                    }
                }
                finally
                {
                    CloseHandle(token);
                }
            }
            finally
            {
                CloseHandle(processHandle);
            }
        }

        private static string GetUnixSid(int pid)
        {
            string statusPath = "/proc/" + pid.ToString(CultureInfo.InvariantCulture) + "/status";
            if (!File.Exists(statusPath))
            {
                return null;
            }

            // The line reads "Uid:<tab>real<tab>effective<tab>saved<tab>filesystem".
            foreach (string line in File.ReadAllLines(statusPath))
            {
                if (line.StartsWith("Uid:", StringComparison.Ordinal))
                {
                    string[] parts = line.Substring(4).Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    uint uid;
                    if (parts.Length > 0 && uint.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out uid))
                    {
                        return UnixUserSidPrefix + uid.ToString(CultureInfo.InvariantCulture);
                    }

                    return null;
                }
            }

            return null;
        }

        // Kept apart so System.Management is only loaded on Windows.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<int> GetWindowsChildIds(int parentId)
        {
            List<int> ids = new List<int>();
            string query = "SELECT ProcessId FROM Win32_Process WHERE ParentProcessId=" + parentId.ToString(CultureInfo.InvariantCulture);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject item in results)
                {
                    using (item)
                    {
                        ids.Add(Convert.ToInt32(item["ProcessId"], CultureInfo.InvariantCulture));
                    }
                }
            }

            return ids;
        }

        private static List<int> GetProcChildIds(int parentId)
        {
            List<int> ids = new List<int>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int id;
                if (!int.TryParse(Path.GetFileName(dir), NumberStyles.None, CultureInfo.InvariantCulture, out id))
                {
                    continue;
                }

                try
                {
                    // /proc/<pid>/stat is "pid (name) state ppid ..."; the name may hold spaces or
                    // brackets, so the fields are read after the last ')'.
                    string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    int end = stat.LastIndexOf(')');
                    if (end < 0)
                    {
                        continue;
                    }

                    string[] fields = stat.Substring(end + 1).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int ppid;
                    if (fields.Length > 1 && int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out ppid) && ppid == parentId)
                    {
                        ids.Add(id);
                    }
                }
                catch (Exception)
                {
                    // The process ended while it was read.
                }
            }

            return ids;
        }

        private static bool IsWindows()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }
    }
}
