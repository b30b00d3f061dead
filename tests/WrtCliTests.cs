/*
 * Runs the built wrtcli program as a child process and checks what it prints, the wrtcli.log it
 * writes and the command lines a WrtServer process receives. Start launches each program through
 * dotnet. RunWrtCli gives every run a new temporary working directory, so no earlier run's log can
 * leak into a later one. RunAgainstServer starts WrtServer on port 0, learns the bound port from
 * its first printed line, puts that port wherever the literal PORT appears in the arguments, then
 * kills the server and returns the rest of its output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WRTCli.Tests {
    public class WrtCliTests {
        private const string USAGE = "wrtcli [-a|--address ADDR][-p|--port PORT] -c|--command [start [-i|--input CONFIG]|stop]";

        // Starts a built program of the solution the way a user does: `dotnet NAME.dll ARGS`.
        private static Process Start(string name, string workingDirectory, params string[] args) {
            var info = new ProcessStartInfo("dotnet") {
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory
            };

            // The dll is resolved from the test's own output directory, so wrtcli and WrtServer
            // must be built into that directory.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));

            foreach (string arg in args) {
                info.ArgumentList.Add(arg);
            }

            return Process.Start(info);
        }

        // Runs wrtcli in a fresh working directory; returns what it printed and its wrtcli.log (null when none).
        private static (string Output, string Log) RunWrtCli(params string[] args) {
            string directory = Directory.CreateTempSubdirectory("wrtcli").FullName;
            string logPath = Path.Combine(directory, "wrtcli.log");

            using (Process process = Start("wrtcli", directory, args)) {
                // Reading all of standard output before WaitForExit keeps a full redirected pipe
                // from blocking the child while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();

                process.WaitForExit();
                // The log is read only after wrtcli has exited, so it holds everything the run
                // wrote.
                string log = File.Exists(logPath) ? File.ReadAllText(logPath) : null;

                Directory.Delete(directory, true);

                return (output, log);
            }
        }

        // Runs wrtcli against a WRT server stand-in on a free port; returns what wrtcli logged and the lines the stand-in printed after its endpoint.
        private static (string Log, string[] Received) RunAgainstServer(params string[] args) {
            using (Process server = Start("WrtServer", AppContext.BaseDirectory, "-p", "0")) {
                string log;

                try {
                    string port = server.StandardOutput.ReadLine().Split(':')[1];

                    // Every occurrence of PORT in any argument is replaced, e.g. "--port PORT"
                    // becomes "--port 50123".
                    log = RunWrtCli(Array.ConvertAll(args, arg => arg.Replace("PORT", port))).Log;
                } finally {
                    // The server accepts clients in an endless loop, so it is killed in finally
                    // even when the wrtcli run throws.
                    server.Kill(true);
                }

                server.WaitForExit();

                // The endpoint line was already consumed, so only the "Received:" lines remain;
                // dropping empty entries removes the piece after the final newline.
                return (log, server.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries));
            }
        }

        [Fact]
        public void NoArgumentsPrintsUsageOnly() {
            var (output, log) = RunWrtCli();

            Assert.Equal(USAGE, output.Trim());
            // With no arguments wrtcli must not create wrtcli.log at all.
            Assert.Null(log);
        }

        [Theory]
        [InlineData("Invalid command: bogus", "-c", "bogus")]
        [InlineData("Invalid flag: x", "x")]
        [InlineData("Unsupported flag: -z", "-z")]
        [InlineData("Unsupported long flag: --zzz", "--zzz")]
        [InlineData("Missing flag parameter", "-a", "127.0.0.1", "-p")]
        [InlineData("Missing command!", "-a", "127.0.0.1")]
        [InlineData("Invalid port: 70000", "-p", "70000", "-c", "start")]
        public void BadArgumentsPrintUsageAndLogWhyWithoutConnecting(string reason, params string[] args) {
            var (output, log) = RunWrtCli(args);

            Assert.Contains(USAGE, output);
            Assert.Contains(reason, output);
            Assert.Contains(reason, log);
            // No "Server:" output shows wrtcli rejected the arguments before any connection.
            Assert.DoesNotContain("Server:", output);
        }

        [Theory]
        [InlineData("bt fw_trace_start -config trace.cfg", "-a", "127.0.0.1", "--port", "PORT", "--command", "start", "--input", "trace.cfg")]
        [InlineData("bt fw_trace_start", "-p", "PORT", "-c", "start")]
        public void StartClearsBufferThenStartsTrace(string startCommand, params string[] args) {
            var (log, received) = RunAgainstServer(args);

            // Order matters: the buffer is cleared before the trace starts, and --input adds
            // "-config" with the file name.
            Assert.Equal(new[] { "Received: wrt clear_buffer", "Received: " + startCommand }, received);
            Assert.Contains("Success!", log);
            Assert.EndsWith("WRTCli Session ended", log.Trim());
        }

        [Fact]
        public void StopStopsCollectingThenCapturesDump() {
            var (log, received) = RunAgainstServer("-p", "PORT", "-c", "stop");

            Assert.Equal(new[] { "Received: wrt stop_collecting", "Received: wrt capture_dump" }, received);
            Assert.Contains("Success!", log);
        }

        [Fact]
        public void RefusedConnectionIsLoggedWithoutSuccess() {
            // Binding port 0 picks a free port; stopping the listener leaves nothing on it, so
            // wrtcli's connect is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);

            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();

            var (output, log) = RunWrtCli("-p", port, "-c", "stop");

            Assert.Contains("Connection refused", log);
            Assert.Contains("Connection refused", output);
            Assert.EndsWith("WRTCli Session ended", log.Trim());
            Assert.DoesNotContain("Success!", log);
        }
    }
}
