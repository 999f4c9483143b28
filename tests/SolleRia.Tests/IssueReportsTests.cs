/*
 * Each test sends its issue report to a local listener that answers one request. Receive points
 * MM_ISSUE_RECEIVER at that listener for the duration of the send and then restores the previous
 * value. The tests check the sent body, which carries a trimmed message, summarised diagnostics
 * with no secret, and the crash text only when asked for. They also check that a refused send
 * produces exactly one prompt naming the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
            // The variable is process-wide, so the old value is kept and put back in finally. A
            // null old value removes the variable again.
            string previous = Environment.GetEnvironmentVariable("MM_ISSUE_RECEIVER");
            try
            {
                return await Loopback.AnswerOnce("/v1/reports", status, reply, root =>
                {
                    // root ends with a slash, so the receiver is exactly the path the listener
                    // serves.
                    Environment.SetEnvironmentVariable("MM_ISSUE_RECEIVER", root + "v1/reports");
                    return send();
                });
            }
            finally { Environment.SetEnvironmentVariable("MM_ISSUE_RECEIVER", previous); }
        }

        [Fact]
        public async Task ReportWithDetailsAndLastCrashReachesTheConfiguredReceiver()
        {
            IssueReports.RememberCrash(new InvalidOperationException("boom"));
            try
            {
                // RememberCrash stores the crash at CrashPath, which the finally deletes so it
                // does not carry into later runs.
                string crash = IssueReports.Crash();
                Assert.NotNull(crash);
                // The raw result includes a token; the sent diagnostics keep only the status and
                // code, and the body must not contain the token.
                var details = IssueReports.Details("Calendar", "Publishing", "TikTok", "HTTP/1.1 503 Service Unavailable, code -2/17, token=secret");
                string ticket = null;
                string body = await Receive(async () =>
                {
                    Assert.True(IssueReports.CanSend());
                    // The padded message is sent trimmed. Passing true includes the crash, and the
                    // next test shows false leaves it out.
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
            // The 503 answer ends the send without confirmation, and exactly one prompt is shown,
            // naming the status.
            var prompt = Assert.Single(prompts);
            Assert.Contains("HTTP 503", prompt);
        }
    }
}
