using System.Net;
using System.Net.Sockets;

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
    }
}
