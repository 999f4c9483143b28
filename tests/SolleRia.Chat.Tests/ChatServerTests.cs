/*
 * Tests the chat server in two ways. Exchange runs the built executable as a child process, writes
 * every request line, closes its input and parses each reply line until output ends. The second
 * test calls DesktopChatServer.Call directly with a pipe name it never uses. The first test reads
 * replies by position, so it relies on the server answering in request order and skipping
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace SolleRia.Tests
{
    public class ChatServerTests
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Runs the chat server as a chat client does: one JSON-RPC message a line on stdin, one
        /// reply a line on stdout.
        /// </summary>
        static List<Dictionary<string, object>> Exchange(params string[] lines)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolleRia.Chat.exe");
            var info = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process server = Process.Start(info))
            {
                foreach (string line in lines) server.StandardInput.WriteLine(line);
                // Closing stdin marks the end of input; the read loop below only ends once the
                // server closes its output after that.
                server.StandardInput.Close();
                var replies = new List<Dictionary<string, object>>();
                string reply;
                while ((reply = server.StandardOutput.ReadLine()) != null) replies.Add(Json.Deserialize<Dictionary<string, object>>(reply));
                // All output is read before waiting, so the wait cannot stall on an unread pipe;
                // the server gets ten seconds to exit.
                Assert.True(server.WaitForExit(10000));
                return replies;
            }
        }

        [Fact]
        public void AnswersInitializePingAndToolsList()
        {
            var replies = Exchange(
                "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\"}}",
                "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
                "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"ping\"}",
                "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/list\"}",
                "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"resources/list\"}");
            // The notification gets no reply.
            Assert.Equal(4, replies.Count);
            // Indexes follow the requests that get answers: 0 initialize, 1 ping, 2 tools/list, 3
            // resources/list.
            var init = (Dictionary<string, object>)replies[0]["result"];
            Assert.Equal("2025-06-18", init["protocolVersion"]);
            Assert.Empty((Dictionary<string, object>)replies[1]["result"]);
            // JavaScriptSerializer turns a JSON array inside an untyped dictionary into an
            // ArrayList, hence this cast.
            var tools = (System.Collections.ArrayList)((Dictionary<string, object>)replies[2]["result"])["tools"];
            Assert.Equal(11, tools.Count);
            // -32601 is the JSON-RPC code for a method not found, here resources/list.
            Assert.Equal(-32601, ((Dictionary<string, object>)replies[3]["error"])["code"]);
        }

        [Fact]
        public void RefusesBadToolCallsBeforeThePipe()
        {
            // The pipe name is never reached: the arguments are checked first.
            var missing = Json.Serialize(DesktopChatServer.Call(new Dictionary<string, object> { { "name", "get_schedule" }, { "arguments", new Dictionary<string, object> { { "workspace", "w" } } } }, "unused"));
            // get_schedule is called with only a workspace, so the missing date is reported as a
            // tool error result rather than thrown.
            Assert.Contains("Missing or invalid date", missing);
            Assert.Contains("\"isError\":true", missing);
            var extra = Json.Serialize(DesktopChatServer.Call(new Dictionary<string, object> { { "name", "get_workspace" }, { "arguments", new Dictionary<string, object> { { "workspace", "w" } } } }, "unused"));
            // get_workspace given a workspace argument gets the message shared by unknown tools
            // and unknown arguments.
            Assert.Contains("Unknown tool or argument.", extra);
        }
    }
}
