using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>Local listeners for the outside servers the tests answer as.</summary>
    static class Loopback
    {
        /// <summary>A port on 127.0.0.1 that is free now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port;
        }

        /// <summary>
        /// Listens on a free port while run gets its root ("http://127.0.0.1:port/"), answers the
        /// one request, which must be for the path, with the status and JSON reply, then stops;
        /// hands back the request body.
        /// </summary>
        public static async Task<string> AnswerOnce(string path, int status, string reply, Func<string, Task> run)
        {
            string root = "http://127.0.0.1:" + FreePort() + "/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(root);
                listener.Start();
                Task<string> served = Task.Run(async () =>
                {
                    var context = await listener.GetContextAsync();
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    Assert.Equal(path, context.Request.Url.AbsolutePath);
                    context.Response.StatusCode = status;
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                    return body;
                });
                await run(root);
                return await served;
            }
        }
    }
}
