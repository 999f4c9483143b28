/*
 * Sends a whole video source in one POST to an upload address and returns the raw status and body.
 * The file also defines the records that describe an upload session, an observed publication state
 * and a publication failure. The URI and token are checked before any request is built. The reply
 * body is read in 4 KB chunks with a 64 KB cap. Internal session fields track the upload address,
 * its owner, and whether the transfer and finish steps have already been attempted.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia {
public sealed class MetaBinaryUploadTransport : IMetaBinaryUploadTransport {
    public async Task<AccountHttpReply> UploadAsync(Uri uri, string pageToken, Stream source, long length, CancellationToken cancellation) {
        // These checks run before any network setup, so a rejected URI or token throws without
        // sending anything.
        MetaReelPublishingService.ValidateUploadUri(uri); MetaReadService.ValidateToken(pageToken);
        // OR-ing adds TLS 1.2 without dropping protocols already enabled, and the setting applies
        // to the whole process.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        // Redirects are not followed, so a 3xx reply becomes the returned status instead of the
        // token being resent elsewhere.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using (var client = new HttpClient(handler))
        using (var message = new HttpRequestMessage(HttpMethod.Post, uri)) {
            client.Timeout = System.TimeSpan.FromMinutes(10);
            // TryAddWithoutValidation lets the OAuth scheme and the non-standard headers through
            // exactly as written.
            message.Headers.TryAddWithoutValidation("Authorization", "OAuth " + pageToken);
            message.Headers.TryAddWithoutValidation("offset", "0");
            message.Headers.TryAddWithoutValidation("file_size", length.ToString(CultureInfo.InvariantCulture));
            message.Content = new StreamContent(source); message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The stream goes out with a declared length rather than chunked. The caller's length
            // must match the bytes that remain in source.
            message.Content.Headers.ContentLength = length;
            // ResponseHeadersRead stops HttpClient from buffering the body, so the loop below can
            // enforce the size cap itself.
            using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
            using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var copy = new MemoryStream()) {
                var buffer = new byte[4096]; int count;
                while ((count = await body.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) > 0) {
                    // For example, 65,000 buffered bytes plus a 4,096-byte read exceeds 65,536 and
                    // throws. A body of exactly 65,536 bytes is accepted.
                    if (copy.Length + count > 65536) throw new InvalidOperationException("Meta upload response exceeded its limit.");
                    copy.Write(buffer, 0, count);
                }
                // Non-success statuses are returned rather than thrown, and the caller interprets
                // them.
                return new AccountHttpReply { StatusCode = (int)response.StatusCode, Body = Encoding.UTF8.GetString(copy.ToArray()) };
            }
        }
    }
}
public sealed class MetaReelUploadSession {
    public string PageId { get; internal set; } public string VideoId { get; internal set; } public string SourceHash { get; internal set; }
    public long SourceLength { get; internal set; } public string State { get; internal set; } internal System.Uri UploadUri;
    internal object Owner; internal bool TransferAttempted; internal bool FinishAttempted;
}
public sealed class MetaReelPublicationObservation {
    /// <summary>
    /// A nullable schedule or published flag means the value was not observed, which is different
    /// from false.
    /// </summary>
    public string VideoId { get; set; } public string State { get; set; } public System.DateTime? ScheduledUtc { get; set; }
    public bool? Published { get; set; } public System.DateTime ObservedUtc { get; set; } public string Limitation { get; set; }
}
public sealed class MetaPublicationException : System.InvalidOperationException {
    public string VideoId { get; private set; } public bool ReconcileBeforeRetry { get; private set; }
    /// <summary>
    /// The constructor is internal, so only this assembly creates these exceptions.
    /// ReconcileBeforeRetry travels with the video id so callers can check state before retrying.
    /// </summary>
    internal MetaPublicationException(string message, string id, bool reconcile) : base(message) { VideoId = id; ReconcileBeforeRetry = reconcile; }
}
}
