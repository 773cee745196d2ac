/*
 * Each test runs the built SpareMeshCpu as a child process and judges it only by exit code,
 * standard output and standard error. The constructor builds a temporary working folder holding
 * node links and a script, and Run starts the program there with chosen arguments and environment
 * overrides. The script's "ran" file, holding its pid, shows whether anything was launched, and
 * AssertRunnerGone reads that pid to check the runner ended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace SpareMesh.Tests {
    /// <summary>
    /// Starts the built SpareMeshCpu in a folder holding C:/n/node.exe, a link to this machine's
    /// node, and C:/r/run.js, which records its pid in "ran", prints its arguments and exits 3.
    /// </summary>
    public sealed class LauncherTests : IDisposable {
        /// <summary>
        /// Both paths are relative on this Unix host, since "C:/n" has no leading slash, so
        /// Path.Combine keeps them under the folder.
        /// </summary>
        const string Node = "C:/n/node.exe";
        const string Script = "C:/r/run.js";
        readonly string folder = Directory.CreateTempSubdirectory("sparemesh").FullName;

        public LauncherTests() {
            Directory.CreateDirectory(Path.Combine(folder, "C:/n"));
            Directory.CreateDirectory(Path.Combine(folder, "C:/r"));
            // Takes the first PATH entry holding a file named node; First throws when there is
            // none, so setup fails before any test runs.
            var node = Environment.GetEnvironmentVariable("PATH").Split(':')
                .Select(dir => Path.Combine(dir, "node")).First(File.Exists);
            File.CreateSymbolicLink(Path.Combine(folder, Node), node);
            File.CreateSymbolicLink(Path.Combine(folder, "C:/n/other.exe"), node);
            // "ran" is a relative name, so it lands in the runner's working directory, which the
            // tests read as the folder.
            File.WriteAllText(Path.Combine(folder, Script),
                "require('fs').writeFileSync('ran', String(process.pid));\n" +
                "console.log(JSON.stringify(process.argv.slice(2)));\n" +
                "setTimeout(() => process.exit(3), Number(process.env.RUN_WAIT_MS || 0));\n");
        }

        public void Dispose() {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ArgumentChecksPrintUsageAndStartNothing() {
            // Every case must give exit code 2 and usage: no arguments, CPU 9 and 31 around the
            // accepted 20, memory cap 255 just below 256, a signed "+512", an absolute node path,
            // a different executable name, and availability with an extra argument.
            var cases = new[] {
                new string[0],
                new[] { "9", Node, Script },
                new[] { "31", Node, Script },
                new[] { "20", "--memory-cap-mib=255", Node, Script },
                new[] { "20", "--memory-cap-mib=+512", Node, Script },
                new[] { "20", Path.Combine(folder, Node), Script },
                new[] { "20", "C:/n/other.exe", Script },
                new[] { "availability", "1", "2" },
            };
            foreach (var args in cases) {
                var result = Run(null, null, args);
                Assert.True(result.Code == 2, string.Join(" ", args));
                Assert.Contains("Usage: SpareMeshCpu ", result.Error);
            }
            // Checked once after the loop, because no case may have started the script.
            Assert.False(File.Exists(Path.Combine(folder, "ran")));
        }

        [Fact]
        public void CappedLaunchPassesArgumentsAndReturnsTheExitCode() {
            // Spaces, quotes, a trailing backslash and an empty string must all reach node
            // unchanged, as the expected JSON array shows.
            var result = Run(null, null, "20", Node, Script, "a", "b c", "say \"hi\"", @"back\", "");
            Assert.Equal(3, result.Code);
            Assert.Equal("[\"a\",\"b c\",\"say \\\"hi\\\"\",\"back\\\\\",\"\"]", result.Output.Trim());
            Assert.Contains("Windows CPU cap active: 20%.", result.Error);
            // Without --memory-cap-mib the launcher must not mention a memory cap at all.
            Assert.DoesNotContain("memory cap", result.Error);

            result = Run(null, null, "20", "--memory-cap-mib=512", Node, Script, "a");
            Assert.Equal(3, result.Code);
            Assert.Contains("Windows CPU cap active: 20%.", result.Error);
            Assert.Contains("Windows job memory cap active: 512 MiB of committed memory.", result.Error);
        }

        [Fact]
        public void SupervisorExitEndsTheRunnerWith130() {
            // The supervisor exits after one second while the runner would wait 30, so code 130
            // well inside Run's 30-second limit shows the launcher reacted to it.
            using (var supervisor = Process.Start("sleep", "1")) {
                var result = Run(new Dictionary<string, string> {
                    ["RUN_WAIT_MS"] = "30000",
                    ["SPAREMESH_CPU_SUPERVISOR_PID"] = supervisor.Id.ToString(),
                }, null, "20", Node, Script);
                Assert.Equal(130, result.Code);
                AssertRunnerGone();
            }
        }

        [Fact]
        public void CtrlCEndsTheRunnerWith130AfterTheGrace() {
            var watch = Stopwatch.StartNew();
            // Waits for "ran" so the interrupt arrives only after the runner has started.
            var result = Run(new Dictionary<string, string> { ["RUN_WAIT_MS"] = "30000" }, launcher => {
                while (!File.Exists(Path.Combine(folder, "ran"))) System.Threading.Thread.Sleep(50);
                Process.Start("kill", "-INT " + launcher.Id).WaitForExit();
            }, "20", Node, Script);
            Assert.Equal(130, result.Code);
            // The lower bound shows a grace period before the runner is ended; the upper bound
            // shows the runner's own 30-second wait never finished.
            Assert.InRange(watch.Elapsed.TotalSeconds, 8, 25);
            AssertRunnerGone();
        }

        [Fact]
        public void MalformedSupervisorStartsNothing() {
            var result = Run(new Dictionary<string, string> { ["SPAREMESH_CPU_SUPERVISOR_PID"] = "abc" }, null,
                "20", Node, Script);
            Assert.Equal(1, result.Code);
            Assert.Contains("could not confirm", result.Error);
            Assert.False(File.Exists(Path.Combine(folder, "ran")));
        }

        [Fact]
        public void AvailabilityReportsTheSessionUntilTheParentExits() {
            var session = Path.Combine(folder, "session");
            // Backdating the file by five seconds is why each line below must report idleMs of at
            // least 5000.
            File.WriteAllText(session, "locked=1\nac=0\n");
            File.SetLastWriteTimeUtc(session, DateTime.UtcNow.AddSeconds(-5));
            // Run returns only when the launcher exits, so code 0 here means it stopped once this
            // two-and-a-half-second parent ended.
            using (var parent = Process.Start("sleep", "2.5")) {
                var result = Run(new Dictionary<string, string> { ["SPAREMESH_STANDIN_SESSION"] = session }, null,
                    "availability", parent.Id.ToString());
                Assert.Equal(0, result.Code);
                var lines = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                Assert.NotEmpty(lines);
                foreach (var line in lines) {
                    Assert.Matches("^\\{\"locked\":true,\"idleMs\":[0-9]+,\"onAC\":false\\}$", line);
                    // Splitting {"locked":true,"idleMs":5123,"onAC":false} on ':' gives
                    // 5123,"onAC" at index 2, and splitting that on ',' leaves 5123.
                    Assert.True(long.Parse(line.Split(':')[2].Split(',')[0]) >= 5000, line);
                }
            }
            using (var parent = Process.Start("sleep", "1.5")) {
                var result = Run(null, null, "availability", parent.Id.ToString());
                Assert.Equal(0, result.Code);
                Assert.StartsWith("{\"locked\":null,\"idleMs\":null,\"onAC\":null}\n", result.Output);
            }
            // Pid 0 is refused as a parent with code 2.
            var invalid = Run(null, null, "availability", "0");
            Assert.Equal(2, invalid.Code);
            Assert.Contains("Choose a valid parent process ID", invalid.Error);
        }

        /// <summary>
        /// The runner, reparented once the launcher ends, may stay a zombie for a moment.
        /// </summary>
        void AssertRunnerGone() {
            // In /proc/<pid>/stat the state follows ") ", so ") Z " marks a zombie; the loop polls
            // up to three seconds.
            var stat = "/proc/" + File.ReadAllText(Path.Combine(folder, "ran")) + "/stat";
            var watch = Stopwatch.StartNew();
            while (File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z ") && watch.Elapsed.TotalSeconds < 3)
                System.Threading.Thread.Sleep(50);
            Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "), "the runner still runs");
        }

        (int Code, string Output, string Error) Run(IDictionary<string, string> environment,
            Action<Process> whileRunning, params string[] args) {
            // Single throws unless exactly one ProgramFolder metadata entry exists.
            var programFolder = typeof(LauncherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(attribute => attribute.Key == "ProgramFolder").Value;
            var start = new ProcessStartInfo(Path.Combine(programFolder, "SpareMeshCpu")) {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            // Removes inherited values so the host's environment cannot steer a test; overrides
            // are applied afterwards.
            start.Environment.Remove("SPAREMESH_CPU_SUPERVISOR_PID");
            start.Environment.Remove("SPAREMESH_STANDIN_SESSION");
            if (environment != null)
                foreach (var pair in environment) start.Environment[pair.Key] = pair.Value;
            using (var process = Process.Start(start)) {
                // Both streams are read before the callback and the wait, so a full pipe cannot
                // stall the launcher.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                whileRunning?.Invoke(process);
                if (!process.WaitForExit(30000)) {
                    // Kill(true) ends the whole process tree before the test fails.
                    process.Kill(true);
                    Assert.Fail("SpareMeshCpu did not exit: " + string.Join(" ", args));
                }
                return (process.ExitCode, output.Result, error.Result);
            }
        }
    }
}
