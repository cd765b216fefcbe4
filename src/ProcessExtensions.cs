/*
 * Launches a program as the user signed in at the physical console. It takes that session's token,
 * duplicates it as a primary token, builds the user's environment block, and passes all three to
 * CreateProcessAsUser on the interactive desktop. Every handle and the environment block are
 * released in finally, whether the launch succeeded or threw.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MitaLia
{
    /// <summary>
    /// Starts a program in the signed-in user's session from a service or SYSTEM context. Throws
    /// when that can't be done; callers then start the program directly.
    /// </summary>
    internal static class ProcessExtensions
    {
        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the
        /// console, for example during a session switch.
        /// </summary>
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;
        private const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const int CREATE_NO_WINDOW = 0x08000000;
        private const int CREATE_NEW_CONSOLE = 0x00000010;
        private const short SW_HIDE = 0;
        private const short SW_SHOW = 5;
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        /// <summary>
        /// An impersonation level and a primary token type are requested because
        /// CreateProcessAsUser needs a primary token.
        /// </summary>
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, int creationFlags,
            IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        internal static bool StartProcessAsCurrentUser(string appPath, string cmdLine, string workDir, bool visible)
        {
            IntPtr userToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            PROCESS_INFORMATION processInfo = new PROCESS_INFORMATION();
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();
                // WTSQueryUserToken needs the caller to run as LocalSystem with the TCB privilege.
                // Otherwise it fails, and the Win32Exception carries the error.
                if (sessionId == INVALID_SESSION_ID || !WTSQueryUserToken(sessionId, out userToken))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "No user session token");
                if (!DuplicateTokenEx(userToken, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx failed");
                // The environment comes from the user's profile rather than this process (inherit
                // is false), so variables such as TEMP point to the user's own folders.
                if (!CreateEnvironmentBlock(out environment, primaryToken, false))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateEnvironmentBlock failed");

                STARTUPINFO startupInfo = new STARTUPINFO();
                // cb must hold the structure's size, which the API checks; Marshal.SizeOf gives
                // the unmanaged size.
                startupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // Names the interactive window station and desktop, so a visible program appears
                // on the user's screen.
                startupInfo.lpDesktop = "winsta0\\default";
                startupInfo.dwFlags = STARTF_USESHOWWINDOW;
                startupInfo.wShowWindow = visible ? SW_SHOW : SW_HIDE;
                // The Unicode flag matches the block from CreateEnvironmentBlock. A visible start
                // gets its own console; a hidden one gets none.
                int flags = CREATE_UNICODE_ENVIRONMENT | (visible ? CREATE_NEW_CONSOLE : CREATE_NO_WINDOW);
                // The path is quoted as the first token, so a path with spaces stays whole; for
                // example C:\a b\x.exe with /s gives "C:\a b\x.exe" /s.
                string commandLine = "\"" + appPath + "\" " + cmdLine;

                if (!CreateProcessAsUser(primaryToken, appPath, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags,
                    environment, workDir, ref startupInfo, out processInfo))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser failed");
                // The handles in processInfo are closed below, so the caller can't wait for or
                // query the new process.
                return true;
            }
            finally
            {
                // Closing these handles only drops this process's references; the started program
                // keeps running.
                if (processInfo.hThread != IntPtr.Zero) CloseHandle(processInfo.hThread);
                if (processInfo.hProcess != IntPtr.Zero) CloseHandle(processInfo.hProcess);
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
            }
        }
    }
}
