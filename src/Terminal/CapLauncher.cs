/*
 * Starts node.exe with a runner script inside a Windows job object that enforces a CPU rate and,
 * optionally, a committed-memory cap. The child is created suspended directly inside the job and
 * only resumed after the job confirms it holds the process and reports the requested limits. Run
 * then polls the child every 100 ms and returns its exit code, or 130 once a supervising process
 * exits or the Ctrl+C grace period ends. cancelStarted is set by the Ctrl+C handler and read by
 * both modes. The availability mode writes one JSON line per second until its optional parent
 * exits, Ctrl+C is pressed or output fails.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using SpareMesh.Desktop;

namespace SpareMesh.Terminal {
    static class CapLauncher {
        const uint CreateSuspended = 0x00000004;
        const uint ExtendedStartupInfoPresent = 0x00080000;
        const uint UseStdHandles = 0x00000100;
        const uint DuplicateSameAccess = 0x00000002;
        const uint Synchronize = 0x00100000;
        const uint WaitObject = 0x00000000;
        const uint WaitTimeout = 0x00000102;
        /// <summary>
        /// ResumeThread returns (DWORD)-1 on failure; any other value is the thread's previous
        /// suspend count.
        /// </summary>
        const uint ResumeFailed = 0xFFFFFFFF;
        /// <summary>
        /// Exit code for every run that ends through Ctrl+C or supervisor exit instead of the
        /// child's own exit.
        /// </summary>
        const int Interrupted = 130;
        /// <summary>
        /// The child shares this console and gets the same Ctrl+C, so Run keeps waiting this long
        /// for it to exit by itself.
        /// </summary>
        const int StopGraceSeconds = 8;
        const string MemoryCapArgument = "--memory-cap-mib=";
        /// <summary>
        /// Stopwatch timestamp of the first Ctrl+C, or 0 before one. The handler runs on another
        /// thread, so every access goes through Interlocked.
        /// </summary>
        static long cancelStarted;
        /// <summary>
        /// Attribute keys for UpdateProcThreadAttribute: the handle list limits which inheritable
        /// handles the child receives, and the job list places the child in the job at creation.
        /// </summary>
        static readonly IntPtr HandleList = new IntPtr(0x00020002);
        static readonly IntPtr JobList = new IntPtr(0x0002000D);

        /// <summary>
        /// Filled by CreateProcessW; the caller owns both handles and must close them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct ProcessInformation {
            internal IntPtr Process;
            internal IntPtr Thread;
            internal uint ProcessId;
            internal uint ThreadId;
        }

        /// <summary>
        /// Field order and sizes must match the native STARTUPINFOW layout exactly; only Size,
        /// Flags and the three standard handles are set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct StartupInfo {
            internal uint Size;
            internal IntPtr Reserved;
            internal IntPtr Desktop;
            internal IntPtr Title;
            internal uint X;
            internal uint Y;
            internal uint XSize;
            internal uint YSize;
            internal uint XCountChars;
            internal uint YCountChars;
            internal uint FillAttribute;
            internal uint Flags;
            internal ushort ShowWindow;
            internal ushort ReservedLength;
            internal IntPtr ReservedBytes;
            internal IntPtr StdInput;
            internal IntPtr StdOutput;
            internal IntPtr StdError;
        }

        /// <summary>
        /// The Attributes pointer is read by CreateProcessW only when EXTENDED_STARTUPINFO_PRESENT
        /// is passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct StartupInfoEx {
            internal StartupInfo Info;
            internal IntPtr Attributes;
        }

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error read the failure code after each
        /// call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern SafeFileHandle OpenProcess(uint access, bool inherit, uint processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(SafeFileHandle handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetExitCodeProcess(SafeFileHandle process, out uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint ResumeThread(SafeFileHandle thread);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool InitializeProcThreadAttributeList(IntPtr list, uint count, uint flags, ref IntPtr size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value,
            IntPtr bytes, IntPtr previousValue, IntPtr returnLength);
        [DllImport("kernel32.dll")]
        static extern void DeleteProcThreadAttributeList(IntPtr list);
        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")]
        static extern IntPtr GetStdHandle(int identifier);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr sourceHandle, IntPtr targetProcess,
            out SafeFileHandle targetHandle, uint access, bool inherit, uint options);
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);
        /// <summary>
        /// The command line is a StringBuilder because CreateProcessW may write into that buffer.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateProcessW(string executable, StringBuilder command, IntPtr processSecurity,
            IntPtr threadSecurity, bool inheritHandles, uint flags, IntPtr environment, string cwd,
            ref StartupInfoEx startup, out ProcessInformation child);

        /// <summary>
        /// All launch arguments are validated before any handle is opened or job created; argument
        /// errors return 2, Windows failures return 1.
        /// </summary>
        static int Main(string[] args) {
            if (args.Length > 0 && args[0] == "availability")
                return RunAvailability(args);
            // Index of the node.exe path; it becomes 2 when args[1] is the memory option. Example:
            // "20 --memory-cap-mib=512 C:\n\node.exe C:\r\run.js" gives percent 20, cap 512, first
            // 2.
            var first = 1;
            var memoryCapMiB = default(int?);
            if (args.Length > 1 && args[1].StartsWith(MemoryCapArgument, StringComparison.Ordinal)) {
                int parsedMemoryCap;
                // NumberStyles.None rejects signs, spaces and separators, so "+512" fails; the
                // range check is left to ChildProcessJob.
                if (!int.TryParse(args[1].Substring(MemoryCapArgument.Length), NumberStyles.None,
                    CultureInfo.InvariantCulture, out parsedMemoryCap) ||
                    !ChildProcessJob.IsSupportedMemoryCap(parsedMemoryCap))
                    return Usage();
                memoryCapMiB = parsedMemoryCap;
                first++;
            }
            int percent;
            // Both the node path and the script path must follow first; extra script arguments are
            // optional. The percent must be 10 to 30 inclusive and the executable's file name must
            // be node.exe, case-insensitively.
            if (args.Length <= first + 1 || !int.TryParse(args[0], NumberStyles.None,
                CultureInfo.InvariantCulture, out percent) || percent < 10 || percent > 30 ||
                !IsAbsoluteFile(args[first]) ||
                !string.Equals(Path.GetFileName(args[first]), "node.exe", StringComparison.OrdinalIgnoreCase) ||
                !IsAbsoluteFile(args[first + 1])) return Usage();
            // Registered before setup, so a Ctrl+C during setup is recorded and Run returns 130
            // before the child runs.
            Console.CancelKeyPress += HandleCancel;
            try {
                // A missing variable means no supervisor; a malformed or zero value throws
                // InvalidOperationException, handled below.
                using (var supervisor = OpenSupervisor(Environment.GetEnvironmentVariable("SPAREMESH_CPU_SUPERVISOR_PID")))
                using (var job = ChildProcessJob.TryCreate(percent, memoryCapMiB)) {
                    // A null job means the limits could not be set, so nothing is started.
                    if (job == null) {
                        Console.Error.WriteLine(memoryCapMiB.HasValue
                            ? "Windows could not enforce the requested CPU and job memory caps. The runner did not start."
                            : "Windows could not enforce the requested CPU cap. The runner did not start.");
                        return 1;
                    }
                    return Run(job, supervisor, percent, memoryCapMiB, args, first);
                }
            } catch (Win32Exception error) {
                Console.Error.WriteLine("Windows could not start or supervise the capped runner (code {0}).",
                    error.NativeErrorCode);
                return 1;
            } catch (InvalidOperationException) {
                Console.Error.WriteLine("Windows could not confirm the capped runner. Contribution stopped.");
                return 1;
            } finally {
                Console.CancelKeyPress -= HandleCancel;
            }
        }

        static int Usage() {
            Console.Error.WriteLine("Usage: SpareMeshCpu <CPU percent 10-30> [--memory-cap-mib=256-16384] <absolute node.exe> <absolute runner script> [arguments...]");
            Console.Error.WriteLine("       SpareMeshCpu availability [parent-pid]");
            return 2;
        }

        /// <summary>
        /// Accepts only drive-rooted paths such as C:\ or C:/ and UNC paths, then requires an
        /// existing file. "C:node.exe" fails because path[2] is 'n', and \\?\ or \\.\ device
        /// prefixes are rejected.
        /// </summary>
        static bool IsAbsoluteFile(string path) {
            var localPath = path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' &&
                (path[2] == '\\' || path[2] == '/');
            var uncPath = path.StartsWith(@"\\", StringComparison.Ordinal) &&
                !path.StartsWith(@"\\?\", StringComparison.Ordinal) &&
                !path.StartsWith(@"\\.\", StringComparison.Ordinal);
            return (localPath || uncPath) && File.Exists(path);
        }

        /// <summary>
        /// Null input means no supervisor. The handle has only SYNCHRONIZE access, which is enough
        /// to wait for the process to exit.
        /// </summary>
        static SafeFileHandle OpenSupervisor(string value) {
            if (value == null) return null;
            uint processId;
            if (!uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out processId) || processId == 0)
                throw new InvalidOperationException();
            var supervisor = OpenProcess(Synchronize, false, processId);
            if (!supervisor.IsInvalid) return supervisor;
            // The error code is read before Dispose so no later call can replace it.
            var error = Marshal.GetLastWin32Error();
            supervisor.Dispose();
            throw new Win32Exception(error);
        }

        static int RunAvailability(string[] args) {
            // At most one extra argument, the parent process ID.
            if (args.Length > 2) {
                Console.Error.WriteLine("Usage: SpareMeshCpu availability [parent-pid]");
                return 2;
            }
            Console.CancelKeyPress += HandleCancel;
            try {
                using (var supervisor = OpenSupervisor(args.Length == 2 ? args[1] : null)) {
                    while (Interlocked.Read(ref cancelStarted) == 0 && !SupervisorExited(supervisor)) {
                        uint idle;
                        // idleMs becomes the JSON literal null when the idle time cannot be read.
                        var idleMs = WindowsAvailability.TryGetIdleTime(out idle)
                            ? idle.ToString(CultureInfo.InvariantCulture)
                            : "null";
                        // Doubled braces are literal braces in the format string, giving lines
                        // such as {"locked":false,"idleMs":1520,"onAC":true}.
                        Console.Out.WriteLine("{{\"locked\":{0},\"idleMs\":{1},\"onAC\":{2}}}",
                            Json(WindowsAvailability.IsSessionLocked()), idleMs,
                            Json(WindowsAvailability.OutletPower()));
                        // Flushing after each line lets the reading process see every sample at
                        // once.
                        Console.Out.Flush();
                        if (supervisor == null) {
                            Thread.Sleep(1000);
                            continue;
                        }
                        // The one-second wait on the parent also acts as the pause, so the loop
                        // ends as soon as the parent exits: 0 normally, or 130 if Ctrl+C was seen.
                        switch (WaitForSingleObject(supervisor, 1000)) {
                        case WaitObject: return Interlocked.Read(ref cancelStarted) == 0 ? 0 : Interrupted;
                        case WaitTimeout: continue;
                        }
                        // Any other wait result, such as WAIT_FAILED, is raised as a Win32 error.
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    return Interlocked.Read(ref cancelStarted) == 0 ? 0 : Interrupted;
                }
            } catch (IOException) {
                return 0;
            } catch (Win32Exception) {
                Console.Error.WriteLine("Windows could not supervise the availability helper.");
                return 1;
            } catch (InvalidOperationException) {
                Console.Error.WriteLine("Choose a valid parent process ID for the availability helper.");
                return 2;
            } finally {
                Console.CancelKeyPress -= HandleCancel;
            }
        }

        /// <summary>
        /// Maps an unknown value to the JSON literal null.
        /// </summary>
        static string Json(bool? value) {
            if (value == null) return "null";
            return value.Value ? "true" : "false";
        }

        /// <summary>
        /// Zero-timeout poll; with no supervisor this always reports false.
        /// </summary>
        static bool SupervisorExited(SafeFileHandle supervisor) {
            if (supervisor == null) return false;
            var result = WaitForSingleObject(supervisor, 0);
            if (result == WaitTimeout) return false;
            if (result == WaitObject) return true;
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// CompareExchange keeps only the first Ctrl+C time, so repeated presses do not extend the
        /// grace period. Setting Cancel keeps this process running through that period.
        /// </summary>
        static void HandleCancel(object sender, ConsoleCancelEventArgs args) {
            Interlocked.CompareExchange(ref cancelStarted, Stopwatch.GetTimestamp(), 0);
            args.Cancel = true;
        }

        static int Run(ChildProcessJob job, SafeFileHandle supervisor, int cpuPercent, int? memoryCapMiB,
            string[] args, int nodeIndex) {
            // Checked before creation and again before resuming, so a cancel or supervisor exit
            // during setup means the child never runs.
            if (SupervisorExited(supervisor) || Interlocked.Read(ref cancelStarted) != 0) return Interrupted;
            var child = CreateChild(job, args, nodeIndex);
            // Wrapping the raw handles closes them on every exit path, exceptions included.
            using (var process = new SafeFileHandle(child.Process, true))
            using (var thread = new SafeFileHandle(child.Thread, true)) {
                // The job reports its CPU rate in hundredths of a percent, so 20% must read back
                // as 2000.
                if (!job.Contains(child.Process) ||
                    job.ReadCpuRate() != cpuPercent * 100)
                    throw new InvalidOperationException();
                if (memoryCapMiB.HasValue && !job.ConfirmsMemoryCap(memoryCapMiB.Value))
                    throw new InvalidOperationException();
                if (SupervisorExited(supervisor) || Interlocked.Read(ref cancelStarted) != 0) return Interrupted;
                // Resumed only after every check has passed.
                if (ResumeThread(thread) == ResumeFailed)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                Console.Error.WriteLine("Windows CPU cap active: {0}%.", cpuPercent);
                if (memoryCapMiB.HasValue)
                    Console.Error.WriteLine("Windows job memory cap active: {0} MiB of committed memory.",
                        memoryCapMiB.Value.ToString(CultureInfo.InvariantCulture));
                // The 100 ms poll bounds how late a supervisor exit or grace expiry is noticed.
                for (;;) {
                    var wait = WaitForSingleObject(process, 100);
                    if (wait == WaitObject) {
                        uint exitCode;
                        if (!GetExitCodeProcess(process, out exitCode))
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        // Exit codes above int.MaxValue become negative; for example 0xFFFFFFFF
                        // becomes -1.
                        return unchecked((int)exitCode);
                    }
                    if (wait != WaitTimeout)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    if (SupervisorExited(supervisor)) return Interrupted;
                    var cancelled = Interlocked.Read(ref cancelStarted);
                    // Elapsed ticks are compared with 8 * Frequency. With a frequency of
                    // 10,000,000 that is 80,000,000 ticks.
                    if (cancelled != 0 &&
                        Stopwatch.GetTimestamp() - cancelled >= StopGraceSeconds * Stopwatch.Frequency)
                        return Interrupted;
                }
            }
        }

        /// <summary>
        /// The parent's duplicated handles are closed when the using blocks end; the child keeps
        /// its own inherited copies.
        /// </summary>
        static ProcessInformation CreateChild(ChildProcessJob job, string[] args, int nodeIndex) {
            // -10, -11 and -12 select standard input, output and error; the access values apply
            // only when NUL must stand in, read for input and write for output.
            using (var rawInput = DuplicateStandardHandle(-10, 0x80000000))
            using (var rawOutput = DuplicateStandardHandle(-11, 0x40000000))
            using (var rawError = DuplicateStandardHandle(-12, 0x40000000)) {
                IntPtr size = IntPtr.Zero;
                // This first call only reports the required size. It fails by design, so a zero
                // size is the real error.
                InitializeProcThreadAttributeList(IntPtr.Zero, 2, 0, ref size);
                if (size == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                var attributes = Marshal.AllocHGlobal(size);
                var pinnedJob = default(GCHandle);
                var pinnedHandles = default(GCHandle);
                // Tracked so DeleteProcThreadAttributeList runs only on a list that was
                // initialized.
                var initialized = false;
                try {
                    initialized = InitializeProcThreadAttributeList(attributes, 2, 0, ref size);
                    if (!initialized) throw new Win32Exception(Marshal.GetLastWin32Error());
                    // The attribute list stores pointers to these arrays, so they stay pinned
                    // until CreateProcessW has returned.
                    pinnedJob = GCHandle.Alloc(new IntPtr[] { job.NativeHandle }, GCHandleType.Pinned);
                    var handles = new IntPtr[] {
                        rawInput.DangerousGetHandle(), rawOutput.DangerousGetHandle(), rawError.DangerousGetHandle()
                    };
                    pinnedHandles = GCHandle.Alloc(handles, GCHandleType.Pinned);
                    AddAttribute(attributes, JobList, pinnedJob, 1);
                    // Even with inheritHandles true, the child inherits only the three handles
                    // listed here.
                    AddAttribute(attributes, HandleList, pinnedHandles, handles.Length);
                    var startup = new StartupInfoEx();
                    startup.Info.Size = (uint)Marshal.SizeOf(typeof(StartupInfoEx));
                    startup.Info.Flags = UseStdHandles;
                    startup.Info.StdInput = handles[0];
                    startup.Info.StdOutput = handles[1];
                    startup.Info.StdError = handles[2];
                    startup.Attributes = attributes;
                    ProcessInformation child;
                    // Passing the node path as the application name avoids a PATH search. A null
                    // environment and directory make the child inherit this process's.
                    if (!CreateProcessW(args[nodeIndex], BuildCommandLine(args, nodeIndex), IntPtr.Zero,
                        IntPtr.Zero, true, CreateSuspended | ExtendedStartupInfoPresent, IntPtr.Zero, null,
                        ref startup, out child)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    return child;
                } finally {
                    if (initialized) DeleteProcThreadAttributeList(attributes);
                    if (pinnedHandles.IsAllocated) pinnedHandles.Free();
                    if (pinnedJob.IsAllocated) pinnedJob.Free();
                    Marshal.FreeHGlobal(attributes);
                }
            }
        }

        /// <summary>
        /// The byte size is count times pointer size; three handles on 64-bit give 24 bytes.
        /// </summary>
        static void AddAttribute(IntPtr attributes, IntPtr kind, GCHandle values, int count) {
            if (!UpdateProcThreadAttribute(attributes, 0, kind, values.AddrOfPinnedObject(),
                new IntPtr(count * IntPtr.Size), IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// A missing standard handle (0 or INVALID_HANDLE_VALUE) is replaced by NUL opened with
        /// shared read and write, so the child always gets valid handles. The temporary NUL handle
        /// is closed after duplication.
        /// </summary>
        static SafeFileHandle DuplicateStandardHandle(int identifier, uint nullAccess) {
            var original = GetStdHandle(identifier);
            if (original != IntPtr.Zero && original != new IntPtr(-1))
                return Duplicate(original);
            using (var nullDevice = CreateFileW("NUL", nullAccess, 3, IntPtr.Zero, 3, 0, IntPtr.Zero)) {
                if (nullDevice.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                return Duplicate(nullDevice.DangerousGetHandle());
            }
        }

        /// <summary>
        /// Makes an inheritable copy with the same access in this process; the original is left
        /// open.
        /// </summary>
        static SafeFileHandle Duplicate(IntPtr original) {
            var currentProcess = GetCurrentProcess();
            SafeFileHandle duplicate;
            if (!DuplicateHandle(currentProcess, original, currentProcess, out duplicate, 0,
                true, DuplicateSameAccess)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return duplicate;
        }

        /// <summary>
        /// Quotes every argument for the usual Windows argv parsing: backslashes stay literal
        /// unless a quote follows. Example: a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and
        /// an empty argument becomes "".
        /// </summary>
        static StringBuilder BuildCommandLine(string[] args, int first) {
            var builder = new StringBuilder();
            for (var i = first; i < args.Length; i++) {
                if (i > first) builder.Append(' ');
                builder.Append('"');
                var slashes = 0;
                foreach (var ch in args[i]) {
                    if (ch == '\\') {
                        slashes++;
                        continue;
                    }
                    // Before a quote, n pending backslashes are written as 2n+1 so the quote stays
                    // literal.
                    if (ch == '"') builder.Append('\\', slashes + 1);
                    builder.Append('\\', slashes);
                    builder.Append(ch);
                    slashes = 0;
                }
                // Trailing backslashes are doubled so the closing quote is not escaped.
                builder.Append('\\', slashes * 2);
                builder.Append('"');
            }
            return builder;
        }
    }
}
