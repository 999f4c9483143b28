/*
 * Sends one slice of a video file to an upload address by HTTP PUT after checking the address,
 * bounds and media type, and returns only the response status. Each call builds its own
 * HttpClient, so no state is shared between chunks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace SolleRia
{
    public sealed class TikTokBinaryTransport : ITikTokBinaryTransport
    {
        public async Task<AccountHttpReply> UploadChunkAsync(Uri uri, byte[] bytes, long offset, long total, string mime, System.Threading.CancellationToken ct)
        {
            TikTokPublishingService.ValidateUploadUri(uri);
            // The slice must be non-empty and end within total; for example, offset 4000 with 1000
            // bytes needs a total of at least 5000.
            if (bytes == null || bytes.Length < 1 || offset < 0 || total < offset + bytes.LongLength || !new[] { "video/mp4", "video/quicktime", "video/webm" }.Contains(mime))
                throw new ArgumentException("Invalid TikTok file chunk.");
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false };
            using (var http = new System.Net.Http.HttpClient(handler))
            using (var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Put, uri))
            {
                http.Timeout = TimeSpan.FromMinutes(10);
                req.Content = new System.Net.Http.ByteArrayContent(bytes);
                req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mime);
                req.Content.Headers.ContentLength = bytes.LongLength;
                // The range end is inclusive, so 1000 bytes at offset 4000 are sent as bytes
                // 4000-4999/total.
                req.Content.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(offset, offset + bytes.LongLength - 1, total);
                using (var resp = await http.SendAsync(req, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    // Body stays empty because the response content is never read.
                    return new AccountHttpReply { StatusCode = (int)resp.StatusCode, Body = "" };
                }
            }
        }
    }
}
