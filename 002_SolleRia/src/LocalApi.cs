using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace SolleRia
{
    /// <summary>
    /// Calls the app's local API on the loopback address, JSON in and out.
    /// </summary>
    internal static class LocalApi
    {
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// The reply text of one call on App.Port; throws when the local API does not answer.
        /// </summary>
        internal static async Task<string> LoopbackJson(string path, string method, string body = null)
        {
            string reply = await SendAsync(App.Port, path, method, body, null).ConfigureAwait(false);
            if (reply == null) throw new InvalidOperationException("Midnight's local connection did not answer. Restart Midnight and try again.");
            return reply;
        }

        /// <summary>
        /// Null when nothing listens on the port or the reply is not a success.
        /// </summary>
        internal static async Task<string> SendAsync(int port, string path, string method, string body, string accessToken)
        {
            using (var request = new HttpRequestMessage(new HttpMethod(method), new Uri("http://127.0.0.1:" + port + path)))
            {
                if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                if (accessToken != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                try
                {
                    using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                        return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
                }
                catch (HttpRequestException) { return null; }
            }
        }
    }
}
