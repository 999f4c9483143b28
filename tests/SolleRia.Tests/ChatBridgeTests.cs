using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// The chat server's Call, given a pipe name, against the app's pipe end (DesktopChatPipe).
    /// The window's own handler (HandleDesktopChat) needs WPF, so each test hands the pipe a
    /// handler that answers as the window does: a result, or an InvalidOperationException.
    /// </summary>
    public class ChatBridgeTests
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        sealed class Bridge : IDisposable
        {
            public readonly string PipeName = "Midnight.Chat.test-" + Guid.NewGuid().ToString("N");
            volatile bool closing;
            volatile NamedPipeServerStream current;
            readonly Task loop;

            // Off Windows a PipeSecurity is not supported, so the pipe opens with the default one.
            public Bridge(Func<Dictionary<string, string>, object> handle)
            {
                loop = DesktopChatPipe.ServeAsync(PipeName, null, handle, () => closing, pipe => current = pipe);
            }

            public Dictionary<string, object> Call(string tool, Dictionary<string, object> arguments)
            {
                var input = new Dictionary<string, object> { { "name", tool }, { "arguments", arguments } };
                return Json.Deserialize<Dictionary<string, object>>(Json.Serialize(DesktopChatServer.Call(input, PipeName)));
            }

            // Stops the loop as the window does when it closes.
            public void Dispose()
            {
                closing = true;
                NamedPipeServerStream pipe = current;
                if (pipe != null) pipe.Dispose();
                Assert.True(loop.Wait(5000));
            }
        }

        static string Text(Dictionary<string, object> reply)
        {
            return (string)((Dictionary<string, object>)((ArrayList)reply["content"])[0])["text"];
        }

        [Fact]
        public void RelaysAToolCallAndReturnsTheAppsResult()
        {
            Dictionary<string, string> received = null;
            using (var bridge = new Bridge(request => { received = request; return new { day = request["date"], calendar = new object[0] }; }))
            {
                var reply = bridge.Call("get_schedule", new Dictionary<string, object> { { "workspace", "w1" }, { "date", "2025-01-01" } });
                Assert.Equal(false, reply["isError"]);
                Assert.Equal("{\"day\":\"2025-01-01\",\"calendar\":[]}", Text(reply));
            }
            Assert.Equal("get_schedule", received["name"]);
            Assert.Equal("w1", received["workspace"]);
            Assert.Equal("2025-01-01", received["date"]);
        }

        [Fact]
        public void SendsTheAppsRefusalBackAsAnError()
        {
            using (var bridge = new Bridge(request => { throw new InvalidOperationException("The active creator changed. Check the workspace again."); }))
            {
                var reply = bridge.Call("find_videos", new Dictionary<string, object> { { "workspace", "old" }, { "search", "trip" } });
                Assert.Equal(true, reply["isError"]);
                Assert.Equal("The active creator changed. Check the workspace again.", Text(reply));
            }
        }

        [Fact]
        public void AnyOtherFailureGetsNoReplyAndTheNextCallIsServed()
        {
            int calls = 0;
            using (var bridge = new Bridge(request => { if (++calls == 1) throw new KeyNotFoundException(); return new { workspace = "w1" }; }))
            {
                var failed = bridge.Call("get_workspace", null);
                Assert.Equal(true, failed["isError"]);
                Assert.StartsWith("MM could not answer.", Text(failed));
                // The loop opens a new pipe after the failure.
                var next = bridge.Call("get_workspace", null);
                Assert.Equal(false, next["isError"]);
                Assert.Equal("{\"workspace\":\"w1\"}", Text(next));
            }
        }
    }
}
