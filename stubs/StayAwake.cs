// Stand-in for the StayAwake of the HP.SUDFClient.Common library, which can't be had here: it
// keeps the system from sleeping while updates install. This stand-in asks Windows for that with
// SetThreadExecutionState and does nothing where that API is missing.
using System;
using System.Runtime.InteropServices;

namespace HP.SUDFClient.Common
{
    public static class StayAwake
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Keeps the system awake until setCanSleepMode is called. The request belongs to the
        /// calling thread.
        /// </summary>
        public static void setStayAwakeMode()
        {
            SetState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
        }

        /// <summary>
        /// Lets the system sleep again.
        /// </summary>
        public static void setCanSleepMode()
        {
            SetState(ES_CONTINUOUS);
        }

        private static void SetState(uint flags)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            try
            {
                SetThreadExecutionState(flags);
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }
}
