/*
 * Reads the three signals of the availability mode from Windows: how long the user has been idle,
 * whether the session is locked and whether the machine runs on outlet power. Each answers null,
 * or false for the idle time, when Windows cannot tell, so nothing here throws.
 */
using System;
using System.Runtime.InteropServices;

namespace SpareMesh.Desktop {
    internal static class WindowsAvailability {
        const uint CurrentSession = 0xFFFFFFFF;
        const int SessionInfoEx = 25;
        const int SessionStateLock = 0;
        const int SessionStateUnlock = 1;
        /// <summary>
        /// WTSINFOEXW starts with its Level; the level 1 data follows at offset 8, where its
        /// 64-bit members align it, and SessionFlags is its third 32-bit field.
        /// </summary>
        const int SessionFlagsOffset = 16;
        const byte AcOffline = 0;
        const byte AcOnline = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct LastInputInfo {
            internal uint Size;
            internal uint Time;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SystemPowerStatus {
            internal byte AcLineStatus;
            internal byte BatteryFlag;
            internal byte BatteryLifePercent;
            internal byte SystemStatusFlag;
            internal uint BatteryLifeTime;
            internal uint BatteryFullLifeTime;
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool GetLastInputInfo(ref LastInputInfo info);
        [DllImport("kernel32.dll")]
        static extern uint GetTickCount();
        [DllImport("wtsapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WTSQuerySessionInformationW(IntPtr server, uint sessionId, int infoClass,
            out IntPtr buffer, out uint bytes);
        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr memory);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

        /// <summary>
        /// Both values are tick counts, so the unchecked difference stays right when the tick
        /// count wraps after 49.7 days.
        /// </summary>
        internal static bool TryGetIdleTime(out uint idleMilliseconds) {
            var info = new LastInputInfo();
            info.Size = (uint)Marshal.SizeOf(typeof(LastInputInfo));
            if (!GetLastInputInfo(ref info)) {
                idleMilliseconds = 0;
                return false;
            }
            idleMilliseconds = unchecked(GetTickCount() - info.Time);
            return true;
        }

        /// <summary>
        /// Any state other than locked or unlocked, or a failed query, is unknown.
        /// </summary>
        internal static bool? IsSessionLocked() {
            IntPtr buffer;
            uint bytes;
            if (!WTSQuerySessionInformationW(IntPtr.Zero, CurrentSession, SessionInfoEx, out buffer, out bytes))
                return null;
            try {
                if (Marshal.ReadInt32(buffer) != 1) return null;
                switch (Marshal.ReadInt32(buffer, SessionFlagsOffset)) {
                case SessionStateLock: return true;
                case SessionStateUnlock: return false;
                }
                return null;
            } finally {
                WTSFreeMemory(buffer);
            }
        }

        /// <summary>
        /// An AC line status of 255 means Windows does not know, and so does this.
        /// </summary>
        internal static bool? OutletPower() {
            SystemPowerStatus status;
            if (!GetSystemPowerStatus(out status)) return null;
            if (status.AcLineStatus == AcOnline) return true;
            if (status.AcLineStatus == AcOffline) return false;
            return null;
        }
    }
}
