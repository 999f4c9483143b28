/*
 * Runs TikTok operations for one creator through a Node helper process and a WebView2 page,
 * exchanging one JSON object per line over the helper's stdin and stdout. InvokeAsync starts the
 * helper on first use with an init/ready handshake, sends a command, then keeps serving the
 * helper's "page" requests through Execute until a "result" or "error" message ends the call. A
 * cancellation on either token stops the worker, and the executing flag allows one command at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        sealed partial class EmbeddedTikTokSession : IDisposable
        {
            /// <summary>
            /// Checks the URL both before navigating and after, against core.Source, so a redirect
            /// to a page Allowed rejects still fails the call.
            /// </summary>
            async Task NavigateFixedPage(Microsoft.Web.WebView2.Core.CoreWebView2 core, string url)
        {
            Check();
            if (!Allowed(url)) throw new InvalidOperationException("The requested page is outside this TikTok review.");
            var completion = new TaskCompletionSource<bool>();
            EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs> handler = delegate(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs args)
            {
                completion.TrySetResult(args.IsSuccess);
            };
            core.NavigationCompleted += handler;
            try
            {
                core.Navigate(url);
                // When the 45-second delay wins, or Token cancels it, WhenAny returns the delay
                // task without throwing, and the next line turns that into the error.
                var finished = await Task.WhenAny(completion.Task, Task.Delay(45000, Token));
                if (finished != completion.Task || !await completion.Task || !Allowed(core.Source)) throw new InvalidOperationException("TikTok Studio could not open that page. Check the sign-in in MM’s Accounts page.");
                Check();
            }
            finally
            {
                // The handler is detached only while the session is not disposed.
                if (!disposed) core.NavigationCompleted -= handler;
            }
        }

        /// <summary>
        /// Spawns the helper only once per session; later calls reuse the running process.
        /// </summary>
        async Task Start()
        {
            if (worker == null)
            {
                string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "browser-worker");
                var startInfo = new ProcessStartInfo(Path.Combine(root, "runtime", "node.exe"), "embedded-tiktok-operation.mjs");
                startInfo.WorkingDirectory = root;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardInput = true;
                // Both pipes use UTF-8 without a byte-order mark, so neither side sees a BOM glued
                // to the first JSON line.
                startInfo.StandardOutputEncoding = new UTF8Encoding(false);
                worker = Process.Start(startInfo);
                writer = new StreamWriter(worker.StandardInput.BaseStream, new UTF8Encoding(false));
                await Write(new { type = "init", workspace = workspace, account = account, pageId = PageId, dataRoot = dataRoot });
                var response = await Read();
                // The first line after init must have type "ready", or the call fails.
                if (Field(response, "type") != "ready") throw new IOException("The embedded TikTok review helper could not start.");
            }
        }

        async Task Write(object obj) { await writer.WriteLineAsync(json.Serialize(obj)); await writer.FlushAsync(); }

        async Task<Dictionary<string, object>> Read()
        {
            // A null line means the helper closed its stdout, usually because the process ended.
            string line = await worker.StandardOutput.ReadLineAsync();
            Check();
            // The length is checked against the serializer's MaxJsonLength before Deserialize runs
            // on the line.
            if (line == null || line.Length > json.MaxJsonLength) throw new IOException("The TikTok review helper stopped. Check the saved operation before retrying.");
            return json.Deserialize<Dictionary<string, object>>(line);
        }

        public async Task<Dictionary<string, object>> InvokeAsync(string command, string creator, string pageId, string expectedUsername, Dictionary<string, object> payload, CancellationToken token)
        {
            CancellationTokenSource linked = null;
            Action cancel = null;
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            Check();
            // Refuses a nested call, or one for a different workspace or account; the username is
            // compared without regard to case.
            if (executing || workspace != creator || !string.Equals(expectedUsername, account, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The TikTok operation no longer belongs to this creator.");
            executing = true;
            linked = CancellationTokenSource.CreateLinkedTokenSource(token, Token);
            try
            {
                cancel = delegate { StopWorker(); };
                // Cancelling either the caller's token or the session Token stops the worker,
                // which makes a pending Read fail.
                registration = linked.Token.Register(cancel);
                linked.Token.ThrowIfCancellationRequested();
                await Start();
                authorizedFile = null;
                string operationId = Field(payload, "operationId");
                string sourcePath = Field(payload, "sourcePath");
                // Only a prepare command with a 32-character lowercase hex operationId and a
                // source path gets an authorized file; every other call leaves it null.
                if (command == "nativeTikTokPrepare" && Regex.IsMatch(operationId ?? "", @"\A[a-f0-9]{32}\z") && !String.IsNullOrEmpty(sourcePath))
                {
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        // The 32-byte hash prints as 64 lowercase hex digits once the dashes are
                        // removed. The file path becomes
                        // dataRoot\native-tiktok-operations\<digest>\<operationId>\a.mp4 for a
                        // source such as C:\clips\a.mp4, because GetFileName drops the folders.
                        string workspaceDigest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(workspace))).Replace("-", "").ToLowerInvariant();
                        authorizedFile = Path.Combine(dataRoot, "native-tiktok-operations", workspaceDigest, operationId, Path.GetFileName(sourcePath));
                    }
                }
                string id = Guid.NewGuid().ToString("N");
                await Write(new { type = "command", id = id, command = command, workspace = workspace, service = "TikTok", account = account, pageId = pageId, payload = payload });
                while (true)
                {
                    var msg = await Read();
                    linked.Token.ThrowIfCancellationRequested();
                    switch (Field(msg, "type"))
                    {
                        case "result": return (Dictionary<string, object>)msg["value"];
                        case "error": throw new InvalidOperationException(Field(msg, "error"));
                        case "page":
                            object replyResult = null; string replyError = null;
                            // A failed page action is sent back as the reply's error text, so the
                            // helper decides what happens next and the loop keeps running.
                            try { replyResult = await Execute(msg); } catch (Exception pageError) { replyError = pageError.Message; }
                            linked.Token.ThrowIfCancellationRequested(); await Write(new { type = "reply", id = msg["id"], result = replyResult, error = replyError });
                            break;
                        default: throw new IOException("Invalid embedded browser response.");
                    }
                }
            }
            finally
            {
                // Clears the busy flag and the authorized file even on failure, so the next
                // command can start.
                executing = false; authorizedFile = null;
                if (registration != default(CancellationTokenRegistration)) registration.Dispose();
                if (linked != null) linked.Dispose();
            }
        }
        }
    }
}
