/*
 * Runs a JSON-RPC 2.0 tool server over standard input and output, speaking the Model Context
 * Protocol, and forwards each tool call to a local named pipe. Main reads one request per line and
 * answers initialize, tools/list, tools/call and ping. Tools supplies the advertised tool schemas.
 * Call checks each tool's arguments against its own per-tool list, sends them as one
 * length-prefixed JSON frame, and waits for one framed reply. Call wraps each outcome, including
 * failures, with Content. The tool names and argument lists in Tools must be kept in step with the
 * allow-list in Call by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal class DesktopChatServer
{
    /// <summary>
    /// Shared by every serialize and deserialize call. MaxJsonLength caps JSON text at 1048576
    /// characters and RecursionLimit caps nesting at 20 levels.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 20 };
    /// <summary>
    /// One schema object for plain string arguments, reused by many tool definitions.
    /// </summary>
    static readonly object TextField = new { type = "string" };
    /// <summary>
    /// Builds one tool definition. Every property becomes required and additionalProperties is
    /// false, so the schema accepts exactly the listed keys. destructiveHint is always false, and
    /// readOnlyHint comes from the caller.
    /// </summary>
    static object Tool(string name, string description, Dictionary<string, object> properties, bool readOnly)
    {
        return new { name, description, inputSchema = new { type = "object", properties, required = properties.Keys.ToArray(), additionalProperties = false }, annotations = new { readOnlyHint = readOnly, destructiveHint = false } };
    }
    /// <summary>
    /// Advertises 11 tools. The enum lists here are only hints to the client, because Call checks
    /// only that each value is a string within its length limit.
    /// </summary>
    static object Tools()
    {
        return new object[] {
            Tool("get_workspace", "Read the active creator, timezone, workspace ID and available Command Center actions. Requires permission in MM.", new Dictionary<string, object>(), true),
            Tool("get_schedule", "Read saved platform observations and local plans for one date in the active workspace.", new Dictionary<string, object> { { "workspace", TextField }, { "date", new { type = "string", description = "YYYY-MM-DD in the creator’s time zone" } } }, true),
            Tool("library_preview", "Browse the local video library and play visible tiles.", new Dictionary<string, object> { { "workspace", TextField }, { "action", TextField }, { "tile", TextField } }, false),
            Tool("ask_tomorrow", "Show tomorrow in Ask Midnight.", new Dictionary<string, object> { { "workspace", TextField }, { "step", new { type = "string", @enum = new[] { "prepare","send","result","calendar" } } } }, false),
            Tool("review_post_link", "Review a saved post receipt and show its link in Midnight.", new Dictionary<string, object> { { "workspace", TextField }, { "post_id", TextField }, { "panel", new { type = "string", @enum = new[] { "expanded","collapsed" } } } }, false),
            Tool("review_saved_caption", "Open a saved video caption or navigate its existing review sections. No generation, saving or publication.", new Dictionary<string, object> { { "workspace", TextField }, { "video_id", TextField }, { "section", new { type = "string", @enum = new[] { "open","title","tags","caption","read" } } } }, false),
            Tool("review_setup_guide", "Browse the account or channel direction section of workspace setup without changing any settings.", new Dictionary<string, object> { { "workspace", TextField }, { "section", new { type = "string", @enum = new[] { "accounts","direction","close" } } } }, false),
            Tool("open_calendar_view", "Open the Visual Scheduler at a date in the current workspace.", new Dictionary<string, object> { { "workspace", TextField }, { "mode", new { type = "string", @enum = new[] { "week","month" } } }, { "date", TextField } }, false),
            Tool("find_videos", "Find the first 12 matching library titles and IDs by search text. Includes the creator’s saved voice and captions to draft copy in ChatGPT.", new Dictionary<string, object> { { "workspace", TextField }, { "search", TextField } }, true),
            Tool("review_caption", "Prepare a proposed title and caption (including hashtags) for one library video. Include the active creator's branded hashtag exactly once (derive it from their channel name with spaces removed). Include #Midnightmanager once for every creator. Reserve both branded tags before selecting discovery tags. Use the main searchable topic naturally in the title and opening caption, then specific terms grounded in the video. Within the hashtag limit aim for two distinct relevant broad tags alongside the creator tag: one with at least 1 million posts and another with at least 10 million on the destination platform. When current counts are unavailable suggest relevant broad topics without claiming a count. Never transfer counts between platforms or stuff keywords into the caption. The creator can edit and save it in Midnight.", new Dictionary<string, object> { { "workspace", TextField }, { "video_id", TextField }, { "title", TextField }, { "caption", TextField } }, false),
            Tool("open_command", "Ask MM to open one of the Command Center actions listed by get_workspace. The creator completes the action in MM. A handoff does not confirm publishing or scheduling.", new Dictionary<string, object> { { "workspace", TextField }, { "command", TextField } }, false)
        };
    }
    /// <summary>
    /// Returns a tool result object and never throws. ArgumentException messages reach the client
    /// as they are. Any other failure, such as a missing "name" key, a pipe timeout or a malformed
    /// reply, becomes one fixed error text.
    /// </summary>
    internal static object Call(Dictionary<string, object> input, string pipeName)
    {
        try
        {
            string name = input["name"] as string;
            // The outgoing frame is a flat string map, for example
            // {"name":"get_schedule","workspace":"w1","date":"2025-01-02"}.
            var output = new Dictionary<string, string> { { "name", name } };
            // If "arguments" is present but is not a JSON object, the `as` cast yields null and it
            // is treated as absent.
            var arguments = input.ContainsKey("arguments") ? input["arguments"] as Dictionary<string, object> : null;
            // Maps each tool name to its exact argument set. An unknown or null name gives null.
            // get_workspace takes no arguments, so it passes with arguments omitted.
            string[] allowed = name == "get_workspace" ? new string[0] : name == "get_schedule" ? new[] { "workspace", "date" } : name == "review_saved_caption" ? new[] { "workspace", "video_id", "section" } : name == "library_preview" ? new[] { "workspace","action","tile" } : name == "ask_tomorrow" ? new[] { "workspace","step" } : name == "review_setup_guide" ? new[] { "workspace", "section" } : name == "review_post_link" ? new[] { "workspace","post_id","panel" } : name == "open_calendar_view" ? new[] { "workspace","mode","date" } : name == "find_videos" ? new[] { "workspace", "search" } : name == "review_caption" ? new[] { "workspace", "video_id", "title", "caption" } : name == "open_command" ? new[] { "workspace","command" } : null;
            // Rejects any extra key. For example, get_schedule called with {workspace, date,
            // extra} fails here because "extra" is not in its list.
            if (allowed == null || (arguments != null && arguments.Keys.Except(allowed).Any())) throw new ArgumentException("Unknown tool or argument.");
            foreach (var field in allowed)
            {
                object value;
                // Each listed field must be present and be a string. caption may be up to 5000
                // UTF-16 characters and every other field up to 256, so an over-long title fails
                // while a 4000-character caption passes.
                if (arguments == null || !arguments.TryGetValue(field, out value) || !(value is string) || ((string)value).Length > (field == "caption" ? 5000 : 256)) throw new ArgumentException("Missing or invalid " + field);
                output[field] = (string)value;
            }
            byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(output));
            Func<string> read = null;
            // Identification level lets the pipe server learn the caller's identity but not
            // impersonate it. The connect timeout is 2 seconds.
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification))
            {
                pipe.Connect(2000);
                // Frame format: a 4-byte little-endian length from BinaryWriter, then the UTF-8
                // bytes. leaveOpen is true so disposing the writer does not close the pipe before
                // the reply is read.
                using (var write = new BinaryWriter(pipe, Encoding.UTF8, true)) { write.Write(data.Length); write.Write(data); write.Flush(); }
                // The read is wrapped in a delegate so it can run on a worker task and be bounded
                // by a timeout.
                read = delegate()
                {
                    using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
                    {
                        int len = reader.ReadInt32();
                        // Rejects lengths below 2, the size of the smallest JSON object "{}", and
                        // above 1 MiB, the same limit as the serializer.
                        if (len < 2 || len > 1048576) throw new IOException();
                        byte[] reply = reader.ReadBytes(len);
                        // ReadBytes returns fewer bytes if the pipe closes early, so a short reply
                        // is treated as a truncated stream.
                        if (len != reply.Length) throw new EndOfStreamException();
                        return Encoding.UTF8.GetString(reply);
                    }
                };
                var task = Task.Run(read);
                // Waits at most 12 seconds. A timeout, or an exception from the read surfacing
                // through Wait, ends in the generic error result.
                if (!task.Wait(12000)) throw new TimeoutException();
                var result = Json.Deserialize<Dictionary<string, object>>(task.Result);
                // Only a JSON boolean true counts as success. A string "true" or the number 1 is
                // treated as failure, and a missing "ok" key throws.
                bool ok = object.Equals(result["ok"], true);
                // On success the "result" value is re-serialized to JSON text. On failure the
                // "error" value is converted to text and the result is flagged isError.
                return Content(ok ? Json.Serialize(result["result"]) : Convert.ToString(result["error"]), !ok);
            }
        }
        catch (ArgumentException ex) { return Content(ex.Message, true); }
        catch (Exception) { return Content("MM could not answer. Open the updated app, check the active workspace and its ChatGPT permission. Check MM before retrying an action.", true); }
    }
    /// <summary>
    /// Wraps text in a tool-result shape: one text content item plus the isError flag.
    /// </summary>
    static object Content(string text, bool error) { return new { content = new[] { new { type = "text", text } }, isError = error }; }
    /// <summary>
    /// The loop ends when standard input closes. Each request line gets at most one response line.
    /// </summary>
    static void Main()
    {
        // BOM-free UTF-8 keeps a byte-order mark from being written ahead of the first JSON line.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            object id = null;
            try
            {
                var request = Json.Deserialize<Dictionary<string, object>>(line);
                // Messages without an id are notifications and get no reply. If the line fails to
                // parse, id stays null in the error reply.
                if (!request.TryGetValue("id", out id)) continue;
                // tools/call sends params to Call using a pipe name made from a fixed prefix plus
                // the current Windows user's SID, so each user reaches only their own pipe. A
                // missing "method" key throws and returns the generic invalid-request error.
                string method = request["method"] as string;
                object result;
                if (method == "initialize")
                {
                    var incoming = request["params"] as Dictionary<string, object>;
                    object requested;
                    string version = incoming != null && incoming.TryGetValue("protocolVersion", out requested) ? requested as string : null;
                    // A missing or unlisted protocol version falls back to the newest listed
                    // version instead of failing initialize.
                    if (!(new[] { "2024-11-05", "2025-03-26", "2025-06-18", "2025-11-25" }).Contains(version)) version = "2025-11-25";
                    result = new { protocolVersion = version, capabilities = new { tools = new Dictionary<string, object>() }, serverInfo = new { name = "solleria", version = "1.1.0" } };
                }
                else if (method == "tools/list") result = new { tools = Tools() };
                else if (method == "tools/call") result = Call((Dictionary<string, object>)request["params"], "Midnight.Chat." + WindowsIdentity.GetCurrent().User.Value);
                else if (method == "ping") result = new Dictionary<string, object>();
                else { Console.WriteLine(Json.Serialize(new { jsonrpc = "2.0", id, error = new { code = -32601, message = "Unknown method" } })); continue; }
                Console.WriteLine(Json.Serialize(new { jsonrpc = "2.0", id, result }));
            }
            catch (Exception) { Console.WriteLine(Json.Serialize(new { jsonrpc = "2.0", id, error = new { code = -32600, message = "Invalid request" } })); }
        }
    }
}
