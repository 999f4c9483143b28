/*
 * Sends a file body to an Instagram upload address and turns Instagram error replies into
 * exceptions with a short, filtered message. UploadAsync checks the URI and token, posts the whole
 * stream from offset zero with its declared size, and returns the status code with a UTF-8 body
 * capped at 64 KiB. It does not throw on error statuses. InstagramApiFailure.From reads such a
 * reply's error object to build the message and decide whether the request was plainly refused.
 * The last two classes only carry container and observation data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>Bounded Meta-host HTTP and response helpers for Instagram rendezvous.</summary>
    public sealed class InstagramBinaryTransport : IInstagramBinaryTransport
    {
        /// <summary>
        /// Disposing the request also disposes source through its StreamContent, so the caller
        /// should not reuse that stream afterwards.
        /// </summary>
        public async Task<AccountHttpReply> UploadAsync(
            Uri uri,
            string token,
            Stream source,
            long length,
            CancellationToken ct)
        {
            InstagramPublishingService.ValidateUploadUri(uri, null);
            MetaReadService.ValidateToken(token);
            // The OR adds TLS 1.2 to the process-wide setting without removing other protocols, so
            // it affects every later connection in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Redirects are not followed, so a 3xx comes back as the reply status instead of the
            // Authorization header being sent to another address.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using (var client = new HttpClient(handler))
            using (var request = new HttpRequestMessage(HttpMethod.Post, uri))
            {
                client.Timeout = TimeSpan.FromMinutes(10);
                request.Headers.TryAddWithoutValidation("Authorization", "OAuth " + token);
                // The length is sent both in file_size and as Content-Length, so it must equal the
                // number of bytes source will yield.
                request.Headers.TryAddWithoutValidation("offset", "0");
                request.Headers.TryAddWithoutValidation(
                    "file_size",
                    length.ToString(CultureInfo.InvariantCulture));
                request.Content = new StreamContent(source);
                request.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/octet-stream");
                request.Content.Headers.ContentLength = length;
                // ResponseHeadersRead lets the body be read in pieces below, so its size can be
                // capped before it is all in memory.
                using (var response = await client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    ct).ConfigureAwait(false))
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var buffer = new MemoryStream())
                {
                    var raw = new byte[4096];
                    int read;
                    while ((read = await stream.ReadAsync(raw, 0, raw.Length, ct)
                        .ConfigureAwait(false)) > 0)
                    {
                        // The check runs before writing. A body of exactly 65,536 bytes passes
                        // (sixteen full 4096-byte reads), and any further byte throws.
                        if (buffer.Length + read > 65536)
                            throw new InvalidOperationException("Instagram upload response exceeded its limit.");
                        buffer.Write(raw, 0, read);
                    }
                    // Error statuses are returned rather than thrown, and callers decide what to
                    // do, for example through InstagramApiFailure.From.
                    return new AccountHttpReply
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = Encoding.UTF8.GetString(buffer.ToArray())
                    };
                }
            }
        }
    }

    /// <summary>Observable Meta refusal with deliberately narrow duplicate eligibility.</summary>
    internal sealed class InstagramApiFailure : InvalidOperationException
    {
        /// <summary>
        /// Set by From only for a 4xx status with subcode 2207027 or code 190, 10 or 200.
        /// </summary>
        internal bool DefinitelyRefused { get; private set; }
        internal int Subcode { get; private set; }

        private InstagramApiFailure(string message, bool refused) : base(message)
        {
            DefinitelyRefused = refused;
        }

        internal static InstagramApiFailure From(AccountHttpReply reply)
        {
            int code = 0;
            int subcode = 0;
            string fbtrace = null;
            string userMessage = null;
            // Empty or oversized bodies skip parsing, leaving code and subcode at zero and the
            // generic message.
            if (!string.IsNullOrEmpty(reply.Body) && reply.Body.Length <= 65536)
            {
                try
                {
                    var payload = new JavaScriptSerializer().DeserializeObject(reply.Body) as Dictionary<string, object>;
                    object value;
                    var error = payload != null && payload.TryGetValue("error", out value)
                        ? value as Dictionary<string, object> : null;
                    // A trace id is kept only if it is 3 to 80 letters, digits, underscores or
                    // hyphens.
                    if (error != null && error.TryGetValue("fbtrace_id", out value) &&
                        Regex.IsMatch(Convert.ToString(value) ?? "", @"\A[A-Za-z0-9_-]{3,80}\z"))
                        fbtrace = Convert.ToString(value);
                    if (error != null && error.TryGetValue("error_user_msg", out value))
                    {
                        var candidate = Convert.ToString(value);
                        // The user message is dropped if it exceeds 350 characters, has control
                        // characters, contains http:, https: or token, or has a 40-character run
                        // of id-like characters, so such text is not repeated to the user.
                        if (candidate != null && candidate.Length <= 350 &&
                            !candidate.Any(char.IsControl) &&
                            !Regex.IsMatch(candidate, @"https?:|token|[A-Za-z0-9_-]{40}",
                                RegexOptions.IgnoreCase))
                            userMessage = candidate;
                    }
                    // A non-numeric code leaves zero, because TryParse writes 0 on failure.
                    if (error != null && error.TryGetValue("code", out value))
                        int.TryParse(Convert.ToString(value), out code);
                    if (error != null && error.TryGetValue("error_subcode", out value))
                        int.TryParse(Convert.ToString(value), out subcode);
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            // Code 100 with subcode 33 gives ", code 100/33". A zero code omits both numbers, even
            // if the subcode is set.
            string reference = code == 0 ? "" :
                ", code " + code + (subcode == 0 ? "" : "/" + subcode);
            string message = subcode == 2207027
                ? "Instagram needs more processing time."
                : (code == 190 ? "Reconnect this Instagram account." : "Instagram returned an error.");
            // Subcode 2207085 replaces the whole message, including the reconnect text for code
            // 190.
            if (subcode == 2207085)
                message = "Instagram could not confirm publication of this video. In Instagram app jobs, choose Verify saved outcome to check the original upload.";
            if (userMessage != null)
                message += " " + userMessage;
            if (fbtrace != null)
                reference += ", reference " + fbtrace;
            // HTTP 400 with code 190 yields "Reconnect this Instagram account. (HTTP 400, code
            // 190)" and DefinitelyRefused true. The same body with HTTP 500 is not refused.
            return new InstagramApiFailure(message + " (HTTP " + reply.StatusCode + reference + ")",
                reply.StatusCode >= 400 && reply.StatusCode < 500 &&
                (subcode == 2207027 || code == 190 || code == 10 || code == 200))
                { Subcode = subcode };
        }
    }

    /// <summary>The durable post container and its opaque rendezvous URI.</summary>
    public sealed class InstagramContainer
    {
        public string ContainerId { get; set; }
        public string UploadUri { get; set; }
    }

    /// <summary>One bounded classification of an owned media object.</summary>
    public sealed class InstagramPublicationObservation
    {
        public string WorkspaceId { get; set; }
        public string InstagramId { get; set; }
        public string ContainerId { get; set; }
        public string RemoteId { get; set; }
        public string Status { get; set; }
        public bool Verified { get; set; }
        public DateTime ObservedUtc { get; set; }
    }
}
