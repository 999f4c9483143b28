using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public sealed class YouTubeUploadRequest
    {
        public string OperationId { get; set; }
        public string WorkspaceId { get; set; }
        public string ChannelId { get; set; }
        public string SourcePath { get; set; }
        public string SourceHash { get; set; }
        public long SourceLength { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string CategoryId { get; set; }
        public DateTime PublishAtUtc { get; set; }
        public bool PublishNow { get; set; }
        public bool? MadeForKids { get; set; }
        public bool? AiGenerated { get; set; }
        public bool NotifySubscribers { get; set; }
        public List<string> Tags { get; set; }
        public string RepostOfRemoteId { get; set; }
        public bool RepostReviewed { get; set; }
        public bool AnotherCopyAcknowledged { get; set; }
        public string AcknowledgedUploadOperationId { get; set; }
        public string RepostSourceHash { get; set; }
        public string RepostTimeZoneId { get; set; }
        public List<string> PlaylistIds { get; set; }
        public string ThumbnailPath { get; set; }
        public string ThumbnailHash { get; set; }
        /// <summary>
        /// Category 22 is the default, and Tags starts empty so callers can add to it without a
        /// null check.
        /// </summary>
        public YouTubeUploadRequest()
        {
            CategoryId = "22";
            Tags = new List<string>();
        }
    }
    public sealed class YouTubeUploadResult
    {
        public string OperationId { get; set; }
        public string WorkspaceId { get; set; }
        public string ChannelId { get; set; }
        public string SourceHash { get; set; }
        public long SourceLength { get; set; }
        public string RemoteId { get; set; }
        public string Status { get; set; }
        public bool Verified { get; set; }
        public bool UploadComplete { get; set; }
        public long BytesConfirmed { get; set; }
        public DateTime? ObservedUtc { get; set; }
        public DateTime VerifiedUtc { get; set; }
        public string Message { get; set; }
    }
    public sealed class YouTubeUploadProgress
    {
        public string OperationId { get; set; }
        public string Stage { get; set; }
        public long BytesConfirmed { get; set; }
        public long TotalBytes { get; set; }
        public RemoteVideo Updated { get; set; }
    }
    public sealed class YouTubeUploadReply
    {
        public int StatusCode { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Header names are looked up without regard to case, matching HTTP semantics.
        /// </summary>
        public YouTubeUploadReply() { Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
    }
    public sealed class YouTubeUploadHttpTransport : IYouTubeUploadTransport
    {
        public async Task<YouTubeUploadReply> SendAsync(string method, Uri uri,
            Dictionary<string, string> headers, byte[] body, string contentType,
            CancellationToken cancellation)
        {
            // Any method may go to an approved upload URI. A thumbnail endpoint is accepted only
            // for POST.
            if (!AccountConnectionService.SafeYouTubeUploadUri(uri, true)
                && !(method == "POST" && AccountConnectionService.IsThumbnailEndpoint(uri)))
            {
                throw new InvalidOperationException("The upload endpoint is not an approved Google endpoint.");
            }
            // OR-ing in TLS 1.2 keeps any protocols already enabled. This is process-wide state.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Redirects are not followed, so a request cannot be moved off the endpoint checked
            // above.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using (var client = new HttpClient(handler))
            using (var request = new HttpRequestMessage(new HttpMethod(method), uri))
            {
                client.Timeout = TimeSpan.FromMinutes(2);
                // The response is buffered only up to 8 MiB, and a larger body fails the read.
                client.MaxResponseContentBufferSize = 8 * 1024 * 1024;
                // A null body is sent as empty content, which gives the Content-Type header
                // somewhere to go.
                request.Content = new ByteArrayContent(body ?? new byte[0]);
                request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                foreach (var header in headers)
                {
                    // Content-* headers belong on the content object, and HttpClient will not
                    // accept them on the request.
                    if (header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    else
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using (var response = await client.SendAsync(request, cancellation).ConfigureAwait(false))
                {
                    var result = new YouTubeUploadReply
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = await response.Content.ReadAsStringAsync().ConfigureAwait(false)
                    };
                    foreach (var item in response.Headers)
                    {
                        // Values of a repeated header are joined with commas, and a content header
                        // overwrites a response header with the same name.
                        result.Headers[item.Key] = string.Join(",", item.Value);
                    }
                    foreach (var item in response.Content.Headers)
                    {
                        result.Headers[item.Key] = string.Join(",", item.Value);
                    }
                    return result;
                }
            }
        }
    }
    internal sealed class YouTubeUploadJournal
    {
        public YouTubeUploadRequest Request { get; set; }
        public string Fingerprint { get; set; }
        public string AppliedThumbnailHash { get; set; }
        public string Stage { get; set; }
        public string SessionUri { get; set; }
        public string RemoteId { get; set; }
        public long BytesConfirmed { get; set; }
        public DateTime SourceLastWriteUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public YouTubeUploadResult Result { get; set; }
    }
    internal sealed class YouTubeUploadSourceGuard
    {
        public string WorkspaceId { get; set; }
        public string ChannelId { get; set; }
        public string SourceHash { get; set; }
        public string OperationId { get; set; }
    }
}
