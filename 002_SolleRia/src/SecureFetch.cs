using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    /// <summary>
    /// The one way AI requests leave the app. A saved key or a supporter's comment only travels
    /// over HTTPS, or in plain HTTP to a model on this PC; an answer larger than the limit is
    /// refused instead of being held in memory.
    /// </summary>
    public static class SecureFetch
    {
        /// <summary>The address would send data in the clear to another machine.</summary>
        public sealed class Security : InvalidOperationException
        {
            public Security(string message) : base(message) { }
        }

        /// <summary>The answer grew past the size the caller accepts.</summary>
        public sealed class LimitExceeded : InvalidOperationException
        {
            public LimitExceeded(string message) : base(message) { }
        }

        /// <summary>Answers above 4 MiB are refused.</summary>
        public const int ReplyLimit = 4 * 1024 * 1024;

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Throws Security unless the address is HTTPS, or HTTP to the loopback interface, and
        /// carries no user name or password of its own.
        /// </summary>
        public static Uri Require(Uri address)
        {
            if (address == null || !address.IsAbsoluteUri || !string.IsNullOrEmpty(address.UserInfo))
                throw new Security("The AI address is not a valid web address.");
            if (address.Scheme == Uri.UriSchemeHttps) return address;
            IPAddress ip;
            bool loopback = address.Scheme == Uri.UriSchemeHttp &&
                (string.Equals(address.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                 (IPAddress.TryParse(address.Host.Trim('[', ']'), out ip) && IPAddress.IsLoopback(ip)));
            if (!loopback) throw new Security("The AI address must use HTTPS unless the model runs on this PC.");
            return address;
        }

        /// <summary>
        /// Posts the prebuilt JSON body with the request's headers. The timeout covers the whole
        /// exchange and is reported as TimeoutException; the caller's own cancellation stays an
        /// OperationCanceledException.
        /// </summary>
        public static async Task<VideoReviewHttpReply> PostAsync(VideoReviewHttpRequest request, TimeSpan timeout, CancellationToken cancellation)
        {
            var address = Require(request.Endpoint);
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (var message = new HttpRequestMessage(HttpMethod.Post, address))
            {
                deadline.CancelAfter(timeout);
                message.Content = new StringContent(request.JsonBody ?? "{}", Encoding.UTF8, "application/json");
                foreach (var header in request.Headers ?? new Dictionary<string, string>())
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                try
                {
                    using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var body = new MemoryStream())
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false)) > 0)
                        {
                            if (body.Length + read > ReplyLimit) throw new LimitExceeded("The AI service's answer was larger than this app accepts.");
                            body.Write(buffer, 0, read);
                        }
                        return new VideoReviewHttpReply { StatusCode = (int)response.StatusCode, Body = Encoding.UTF8.GetString(body.ToArray()) };
                    }
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    throw new TimeoutException("The AI request timed out.");
                }
            }
        }
    }
}
