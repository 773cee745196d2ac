/*
 * Owns the Windows job object that CapLauncher starts node.exe in. TryCreate sets a hard CPU rate
 * cap, kill-on-close and, optionally, a job-wide committed-memory cap; the query methods read the
 * limits back so the launcher resumes the child only once the job reports them. Disposing the job
 * closes its last handle, which ends every process still inside it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SpareMesh.Desktop {
    internal sealed class ChildProcessJob : IDisposable {
        const int ExtendedLimitInformationClass = 9;
        const int CpuRateControlInformationClass = 15;
        const uint CpuRateControlEnable = 0x00000001;
        const uint CpuRateControlHardCap = 0x00000004;
        const uint LimitJobMemory = 0x00000200;
        const uint LimitKillOnJobClose = 0x00002000;
        const int MinimumMemoryCapMiB = 256;
        const int MaximumMemoryCapMiB = 16384;
        const ulong BytesPerMiB = 1024 * 1024;
        readonly IntPtr handle;

        /// <summary>
        /// JOBOBJECT_CPU_RATE_CONTROL_INFORMATION; CpuRate is in hundredths of a percent.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct CpuRateControlInformation {
            internal uint ControlFlags;
            internal uint CpuRate;
        }

        /// <summary>
        /// Field order and sizes must match JOBOBJECT_BASIC_LIMIT_INFORMATION, since the extended
        /// structure embeds it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BasicLimitInformation {
            internal long PerProcessUserTimeLimit;
            internal long PerJobUserTimeLimit;
            internal uint LimitFlags;
            internal UIntPtr MinimumWorkingSetSize;
            internal UIntPtr MaximumWorkingSetSize;
            internal uint ActiveProcessLimit;
            internal UIntPtr Affinity;
            internal uint PriorityClass;
            internal uint SchedulingClass;
        }

        /// <summary>
        /// Only present to give JOBOBJECT_EXTENDED_LIMIT_INFORMATION its native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct IoCounters {
            internal ulong ReadOperationCount;
            internal ulong WriteOperationCount;
            internal ulong OtherOperationCount;
            internal ulong ReadTransferCount;
            internal ulong WriteTransferCount;
            internal ulong OtherTransferCount;
        }

        /// <summary>
        /// JobMemoryLimit counts bytes of committed memory for all processes in the job together.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct ExtendedLimitInformation {
            internal BasicLimitInformation BasicLimitInformation;
            internal IoCounters IoInfo;
            internal UIntPtr ProcessMemoryLimit;
            internal UIntPtr JobMemoryLimit;
            internal UIntPtr PeakProcessMemoryUsed;
            internal UIntPtr PeakJobMemoryUsed;
        }

        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateJobObjectW(IntPtr security, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref CpuRateControlInformation info,
            uint length);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimitInformation info,
            uint length);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool QueryInformationJobObject(IntPtr job, int infoClass, out CpuRateControlInformation info,
            uint length, IntPtr returnLength);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool QueryInformationJobObject(IntPtr job, int infoClass, out ExtendedLimitInformation info,
            uint length, IntPtr returnLength);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool result);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        ChildProcessJob(IntPtr handle) {
            this.handle = handle;
        }

        /// <summary>
        /// The job handle that CreateChild places in the job list attribute.
        /// </summary>
        internal IntPtr NativeHandle {
            get { return handle; }
        }

        /// <summary>
        /// The range the usage names, 256 to 16384 MiB inclusive; CapLauncher only parses the
        /// number.
        /// </summary>
        internal static bool IsSupportedMemoryCap(int mib) {
            return mib >= MinimumMemoryCapMiB && mib <= MaximumMemoryCapMiB;
        }

        /// <summary>
        /// Returns null, with the job closed, when Windows refuses a limit, so the caller starts
        /// nothing without its caps. Kill-on-close is always set: it is what ends the runner when
        /// the launcher stops before the child does.
        /// </summary>
        internal static ChildProcessJob TryCreate(int cpuPercent, int? memoryCapMiB) {
            var handle = CreateJobObjectW(IntPtr.Zero, null);
            if (handle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            var job = new ChildProcessJob(handle);
            var rate = new CpuRateControlInformation();
            rate.ControlFlags = CpuRateControlEnable | CpuRateControlHardCap;
            rate.CpuRate = (uint)cpuPercent * 100;
            var limits = new ExtendedLimitInformation();
            limits.BasicLimitInformation.LimitFlags = LimitKillOnJobClose;
            if (memoryCapMiB.HasValue) {
                limits.BasicLimitInformation.LimitFlags |= LimitJobMemory;
                limits.JobMemoryLimit = new UIntPtr((ulong)memoryCapMiB.Value * BytesPerMiB);
            }
            if (SetInformationJobObject(handle, CpuRateControlInformationClass, ref rate,
                (uint)Marshal.SizeOf(typeof(CpuRateControlInformation))) &&
                SetInformationJobObject(handle, ExtendedLimitInformationClass, ref limits,
                (uint)Marshal.SizeOf(typeof(ExtendedLimitInformation)))) return job;
            job.Dispose();
            return null;
        }

        internal bool Contains(IntPtr process) {
            bool result;
            if (!IsProcessInJob(process, handle, out result))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return result;
        }

        /// <summary>
        /// Reads the rate back from Windows rather than trusting what was set, in hundredths of a
        /// percent: 20% reads 2000.
        /// </summary>
        internal long ReadCpuRate() {
            CpuRateControlInformation rate;
            if (!QueryInformationJobObject(handle, CpuRateControlInformationClass, out rate,
                (uint)Marshal.SizeOf(typeof(CpuRateControlInformation)), IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return rate.CpuRate;
        }

        /// <summary>
        /// True only when the job memory limit is switched on and equals that many MiB.
        /// </summary>
        internal bool ConfirmsMemoryCap(int mib) {
            ExtendedLimitInformation limits;
            if (!QueryInformationJobObject(handle, ExtendedLimitInformationClass, out limits,
                (uint)Marshal.SizeOf(typeof(ExtendedLimitInformation)), IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return (limits.BasicLimitInformation.LimitFlags & LimitJobMemory) != 0 &&
                limits.JobMemoryLimit.ToUInt64() == (ulong)mib * BytesPerMiB;
        }

        /// <summary>
        /// Closing the last job handle ends the processes inside it through kill-on-close.
        /// </summary>
        public void Dispose() {
            CloseHandle(handle);
        }
    }
}
