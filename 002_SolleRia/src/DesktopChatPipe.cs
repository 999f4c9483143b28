using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>
    /// The app's end of the desktop chat bridge: serves the chat server's tool calls on a named
    /// pipe, one length-prefixed UTF-8 JSON request and one reply per connection. The window
    /// starts it with its own request handler (MainWindow.StartDesktopChatBridge).
    /// </summary>
    internal static class DesktopChatPipe
    {
        /// <summary>
        /// Only the current Windows user may connect, and never over the network.
        /// </summary>
        internal static PipeSecurity CurrentUserOnly()
        {
            var user = WindowsIdentity.GetCurrent().User;
            var security = new PipeSecurity();
            // This drops inherited ACL entries, so only the two rules below apply.
            security.SetAccessRuleProtection(true, false);
            // An explicit deny overrides the allow below, so remote connections are refused even
            // for the same user.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Accepts clients until closing() is true. Each open pipe is passed to current, and null
        /// once it is gone, so the owner can dispose it to stop the loop. The handler runs on the
        /// caller's context: the awaits here keep it.
        /// </summary>
        internal static async Task ServeAsync(string pipeName, PipeSecurity security, Func<Dictionary<string, string>, object> handle, Func<bool> closing, Action<NamedPipeServerStream> current)
        {
            var json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 12 };
            while (!closing())
            {
                try
                {
                    // maxNumberOfServerInstances is 1, so one client is served at a time per pipe.
                    using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 8192, 8192, security))
                    {
                        current(pipe);
                        await Task.Factory.FromAsync(pipe.BeginWaitForConnection, pipe.EndWaitForConnection, null);
                        var readTask = Task.Run(() =>
                        {
                            using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
                            {
                                // The frame is a 4-byte little-endian length followed by UTF-8
                                // JSON. A length of 2 is the smallest object, "{}". 32768 bytes is
                                // the cap.
                                var length = reader.ReadInt32();
                                if (length < 2 || length > 32768) throw new InvalidDataException();
                                var body = reader.ReadBytes(length);
                                if (body.Length != length) throw new EndOfStreamException();
                                return json.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(body));
                            }
                        });
                        // A client that does not send a full frame within 5 seconds is dropped.
                        // Disposing the pipe ends the blocked read, and the loop then opens a new
                        // pipe.
                        if (await Task.WhenAny(readTask, Task.Delay(5000)) != readTask)
                        {
                            pipe.Dispose();
                            try { await readTask; } catch (IOException) { }
                            continue;
                        }
                        var request = await readTask;
                        string response;
                        // Only InvalidOperationException becomes an error reply. Any other
                        // exception skips the reply and reaches the outer catch.
                        try { response = json.Serialize(new { ok = true, result = handle(request) }); }
                        catch (InvalidOperationException ex) { response = json.Serialize(new { ok = false, error = ex.Message }); }
                        var bytes = Encoding.UTF8.GetBytes(response);
                        // The reply uses the same length-prefixed framing as the request.
                        await pipe.WriteAsync(BitConverter.GetBytes(bytes.Length), 0, 4);
                        await pipe.WriteAsync(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception) { if (closing()) return; }
                finally { current(null); }
                // The short pause stops a failing pipe from spinning in a tight loop.
                if (!closing()) await Task.Delay(100);
            }
        }
    }
}
