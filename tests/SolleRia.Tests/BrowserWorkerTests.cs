/*
 * Drives BrowserWorkerClient through its constructor that takes a start-info factory, so each test
 * can count or record how often the client starts a worker process. Each worker gets its own
 * temporary data root, and that path also appears in the process command line, which lets Gone
 * confirm through /proc that a stopped worker has exited. The tests cover reuse after a reported
 * failure, refusal before any start, a restart after a timeout and a restart after a malformed
 * reply. They need node, /proc and /bin/sh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// BrowserWorkerClient against the stand-in worker (stubs/browser-worker/worker.mjs, copied
    /// beside the tests), started under this machine's node through the client's test hook.
    /// </summary>
    public class BrowserWorkerTests
    {
        /// <summary>
        /// The worker script is expected in a browser-worker folder beside the test binaries.
        /// </summary>
        static readonly string Worker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "browser-worker", "worker.mjs");

        static string Node()
        {
            // /usr/bin/node wins; otherwise each PATH entry is tried in order, skipping empty
            // ones, which would otherwise resolve "node" against the current directory.
            if (File.Exists("/usr/bin/node")) return "/usr/bin/node";
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (dir.Length > 0 && File.Exists(Path.Combine(dir, "node"))) return Path.Combine(dir, "node");
            throw new InvalidOperationException("node is required for the browser worker tests.");
        }

        /// <summary>Start info for the stand-in with its own data root; piped through a filter when one is given.</summary>
        static ProcessStartInfo Start(string dataRoot, string filter = null)
        {
            // This quoted command line is used only for the filtered case, where sh runs it as the
            // left side of a pipeline.
            string worker = "\"" + Node() + "\" \"" + Worker + "\" --data-root \"" + dataRoot + "\"";
            // Without a filter node runs the script directly; with one, the client reads the
            // filter's output as the worker's replies and writes its commands to sh's input, which
            // reaches node.
            return new ProcessStartInfo
            {
                FileName = filter == null ? Node() : "/bin/sh",
                Arguments = filter == null ? "\"" + Worker + "\" --data-root \"" + dataRoot + "\"" : "-c '" + worker + " | " + filter + "'",
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
        }

        /// <summary>True while a process on this machine was started with the marker in its command line.</summary>
        static bool Running(string marker)
        {
            // Each /proc entry's cmdline is checked; folders that are not processes, or processes
            // that end mid-scan, throw and are skipped.
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try { if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(marker)) return true; } catch { }
            }
            return false;
        }

        static bool Gone(string marker)
        {
            // Polls 50 times 100 ms apart, so a worker has about five seconds to exit before this
            // returns false.
            for (int i = 0; i < 50; i++) { if (!Running(marker)) return true; Thread.Sleep(100); }
            return false;
        }

        [Fact]
        public async Task AnswersAnAllowedCommandAsASignedOutBrowser()
        {
            // starts counts calls to the factory, which is each time the client launches a worker.
            string root = TempFolder.Create("mm-worker-"); int starts = 0;
            using (var client = new BrowserWorkerClient(() => { starts++; return Start(root); }, TimeSpan.FromSeconds(20)))
            {
                var opened = await client.SendAsync("openMetaTools", "w1", "Facebook", null, CancellationToken.None);
                Assert.Empty((System.Collections.IEnumerable)opened["pages"]);
                Assert.Equal(false, opened["signedIn"]);
                // The account id passed in comes back unchanged in the reply.
                var access = await client.CheckStudioAccessAsync("w1", "TikTok", "acct-7", "Studio", CancellationToken.None);
                Assert.Equal(false, access["signedIn"]);
                Assert.Equal("acct-7", access["accountId"]);
                // A reported failure leaves the worker running: the next command reuses it.
                var failed = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                    client.ReadMetaQueueAsync("w1", Guid.NewGuid().ToString("D"), "1234567890", "1234567891", CancellationToken.None));
                Assert.Contains("Sign in to Facebook", failed.Message);
                await client.SendAsync("close", "w1", "Facebook", null, CancellationToken.None);
                // Four commands, including the failed queue read, were all served by the single
                // worker started first.
                Assert.Equal(1, starts);
            }
        }

        [Fact]
        public async Task RefusedCommandsNeverReachTheWorker()
        {
            string root = TempFolder.Create("mm-worker-"); int starts = 0;
            using (var client = new BrowserWorkerClient(() => { starts++; return Start(root); }, TimeSpan.FromSeconds(20)))
            {
                await Assert.ThrowsAsync<ArgumentException>(() => client.SendAsync("evaluate", "w1", "YouTube", null, CancellationToken.None));
                await Assert.ThrowsAsync<ArgumentException>(() => client.SendAsync("read", "w1", "YouTube", "not-a-page", CancellationToken.None));
                await Assert.ThrowsAsync<ArgumentException>(() => client.SendAsync("inspect", "w1", "TikTok", Guid.NewGuid().ToString("D"), CancellationToken.None));
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.NativeTikTokAsync("nativeTikTokCommit", "w1", Guid.NewGuid().ToString("D"), "creator", new Dictionary<string, object>(), CancellationToken.None));
                // Zero starts shows each refusal happened inside the client before any process was
                // launched.
                Assert.Equal(0, starts);
            }
            // The real constructor refuses to start when the bundled runtime is missing.
            using (var client = new BrowserWorkerClient(root, Path.Combine(root, "profiles")))
            {
                // The fresh temporary root holds no runtime, so the client reports it unavailable
                // before any command.
                Assert.False(client.RuntimeAvailable);
                var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync("open", "w1", "YouTube", null, CancellationToken.None));
                Assert.Contains("browser component is missing", missing.Message);
            }
        }

        [Fact]
        public async Task ATimeoutStopsTheWorkerAndTheNextCommandStartsANewOne()
        {
            var roots = new List<string>();
            // The factory makes a new root on every start, so roots.Count counts starts and
            // roots[0] marks the first worker's command line.
            using (var client = new BrowserWorkerClient(() => { string root = TempFolder.Create("mm-worker-"); roots.Add(root); return Start(root); }, TimeSpan.FromSeconds(4)))
            {
                // The sign-in window waits for a sign-in that never comes here.
                var late = await Assert.ThrowsAsync<InvalidOperationException>(() => client.CheckStudioAccessAsync("w1", "YouTube", "", "Channel", CancellationToken.None, true));
                // The four-second timeout given to the client produces this message.
                Assert.Contains("did not respond in time", late.Message);
                // The timed-out worker must actually exit, not just be abandoned.
                Assert.True(Gone(roots[0]));
                var access = await client.CheckStudioAccessAsync("w1", "YouTube", "", "Channel", CancellationToken.None);
                Assert.Equal(false, access["signedIn"]);
                // The new worker knows nothing of the stopped one's window.
                Assert.Equal(false, access["windowOpen"]);
                // One start for the timed-out worker and one for the fresh check.
                Assert.Equal(2, roots.Count);
            }
        }

        [Fact]
        public async Task ABrokenReplyStopsTheWorker()
        {
            // The factory adds the root before testing the count: the first call sees 1 and pipes
            // through sed, the second sees 2 and starts plain.
            var roots = new List<string>();
            // The first worker's replies are altered on the way: "ok" is no longer a boolean.
            using (var client = new BrowserWorkerClient(() => { string root = TempFolder.Create("mm-worker-"); roots.Add(root); return Start(root, roots.Count == 1 ? "sed -u s/\\\"ok\\\":true/\\\"ok\\\":1/" : null); }, TimeSpan.FromSeconds(20)))
            {
                var broken = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync("open", "w1", "YouTube", null, CancellationToken.None));
                Assert.Contains("invalid response", broken.Message);
                // Rejecting the reply also stops the first worker, whose command line holds
                // roots[0].
                Assert.True(Gone(roots[0]));
                // The retry succeeds because the factory starts the second worker without the
                // altering filter.
                var opened = await client.SendAsync("open", "w1", "YouTube", null, CancellationToken.None);
                Assert.Equal(false, opened["signedIn"]);
                Assert.Equal(2, roots.Count);
            }
        }
    }
}
