using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// Issue reports go to the receiver that MM_ISSUE_RECEIVER names; here a listener on this machine.
    /// </summary>
    public class IssueReportsTests
    {
        /// <summary>
        /// Serves one report on 127.0.0.1 with the given status and reply, and hands back the body
        /// it received.
        /// </summary>
        static async Task<string> Receive(Func<Task> send, int status, string reply)
        {
            int port = Loopback.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string previous = Environment.GetEnvironmentVariable("MM_ISSUE_RECEIVER");
            Environment.SetEnvironmentVariable("MM_ISSUE_RECEIVER", "http://127.0.0.1:" + port + "/v1/reports");
            try
            {
                var served = Task.Run(async () =>
                {
                    var context = await listener.GetContextAsync();
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    Assert.Equal("/v1/reports", context.Request.Url.AbsolutePath);
                    context.Response.StatusCode = status;
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                    return body;
                });
                await send();
                return await served;
            }
            finally
            {
                Environment.SetEnvironmentVariable("MM_ISSUE_RECEIVER", previous);
                listener.Close();
            }
        }

        [Fact]
        public async Task ReportWithDetailsAndLastCrashReachesTheConfiguredReceiver()
        {
            IssueReports.RememberCrash(new InvalidOperationException("boom"));
            try
            {
                string crash = IssueReports.Crash();
                Assert.NotNull(crash);
                var details = IssueReports.Details("Calendar", "Publishing", "TikTok", "HTTP/1.1 503 Service Unavailable, code -2/17, token=secret");
                string ticket = null;
                string body = await Receive(async () =>
                {
                    Assert.True(IssueReports.CanSend());
                    var payload = IssueReports.Payload(details, "  The post never left.  ", crash, true);
                    ticket = await IssueReports.Send(IssueReports.Receiver(), payload);
                }, 200, "{\"ticket\":\"MM-42\"}");
                Assert.Equal("MM-42", ticket);
                var sent = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                Assert.Equal("The post never left.", sent["message"]);
                Assert.Equal(crash, sent["crash"]);
                var diagnostics = (Dictionary<string, object>)sent["diagnostics"];
                Assert.Equal("Calendar", diagnostics["screen"]);
                Assert.Equal("TikTok", diagnostics["platform"]);
                Assert.Equal("HTTP 503 · Code -2/17", diagnostics["result"]);
                Assert.DoesNotContain("secret", body);
            }
            finally { File.Delete(IssueReports.CrashPath); }
        }

        [Fact]
        public void CrashStaysOnTheDeviceUnlessChosen()
        {
            var sent = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                IssueReports.Payload(new Dictionary<string, string>(), "Calendar froze", "2026-01-01T00:00:00.0000000Z HRESULT 80131509", false));
            Assert.False(sent.ContainsKey("crash"));
        }

        [Fact]
        public async Task RefusedSendIsReported()
        {
            var prompts = new List<string>();
            bool confirmed = false;
            await Receive(async () =>
            {
                var request = new IssueReports.Request(new System.Threading.CancellationTokenSource(), async operation => { await operation(); return true; });
                var payload = IssueReports.Payload(IssueReports.Details("Overview", "Report issue", null, null), "Nothing happens", null, false);
                await request.Run(() => IssueReports.Send(IssueReports.Receiver(), payload),
                    text => confirmed = true, prompts.Add, prompts.Add, () => prompts.Add("stopping"),
                    failure => failure is OperationCanceledException, failure => failure is System.Net.Http.HttpRequestException);
            }, 503, "{}");
            Assert.False(confirmed);
            var prompt = Assert.Single(prompts);
            Assert.Contains("HTTP 503", prompt);
        }
    }
}
