/*
 * Runs a one-shot local HTTP endpoint that catches the browser's TikTok sign-in redirect, checks
 * its state value and returns the authorization code. It also checks that a freshly observed list
 * of public videos belongs to the connected account and turns that list into an evidence
 * dictionary. The rest are data holders for grants, creator settings, post requests, upload
 * sessions and post status. An exception type maps TikTok error codes to user-facing messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    /// <summary>
    /// Construct it first, give RedirectUri to the sign-in flow, then await ReceiveCodeAsync once;
    /// Dispose stops the listener and ends any pending accept.
    /// </summary>
    public sealed class TikTokLoopback : ITikTokLoopback, IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, and binding to loopback keeps the
        /// endpoint reachable only from this machine.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public string RedirectUri { get; private set; }
        public TikTokLoopback()
        {
            // Start must come before reading LocalEndpoint, because the real port is only assigned
            // once the socket is bound; the 8 is the backlog of pending connections.
            listener.Start(8);
            RedirectUri = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/tiktok/callback/";
        }
        public static void ValidateRedirect(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttp || uri.Host != "127.0.0.1" ||
                uri.Port < 1024 || uri.AbsolutePath != "/tiktok/callback/" ||
                uri.Query != "" || uri.Fragment != "" || uri.UserInfo != "")
                throw new InvalidOperationException("TikTok requires the registered local callback path and port.");
        }
        /// <summary>
        /// '+' becomes a space before percent-decoding, so a literal %2B still decodes to '+'. For
        /// example "?state=a%2Bb&amp;code=x+y" gives state "a+b" and code "x y". Empty pairs are
        /// skipped, and a key with no '=' maps to "". Keys are compared after decoding, so
        /// "st%61te" and "state" count as duplicates and throw.
        /// </summary>
        internal static Dictionary<string, string> ParseQuery(string query)
        {
            var fields = new Dictionary<string, string>();
            var text = query.TrimStart('?');
            foreach (var pair in text.Split('&'))
            {
                if (pair == "") continue;
                var pieces = pair.Split(new[] { '=' }, 2);
                var key = Uri.UnescapeDataString(pieces[0].Replace('+', ' '));
                if (fields.ContainsKey(key)) throw new InvalidOperationException("Duplicate sign-in response fields.");
                fields[key] = pieces.Length == 2 ? Uri.UnescapeDataString(pieces[1].Replace('+', ' ')) : "";
            }
            return fields;
        }
        /// <summary>
        /// Accepts up to eight connections one at a time. Each rejected one gets a 400 reply and
        /// uses up an attempt. The first request with a matching state either returns its code or
        /// throws.
        /// </summary>
        public async Task<string> ReceiveCodeAsync(string expectedState, CancellationToken ct)
        {
            using (var registration = ct.Register(listener.Stop))
            for (var attempt = 0; attempt < 8; attempt++)
            {
                TcpClient accepted;
                try
                {
                    // Cancelling ct stops the listener through the registration above, which makes
                    // this pending accept fail.
                    accepted = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Turns a failure caused by cancellation into OperationCanceledException; any
                    // other accept failure ends the wait.
                    ct.ThrowIfCancellationRequested();
                    throw new InvalidOperationException("TikTok's local callback could not be received.");
                }
                using (var client = accepted)
                using (var stream = client.GetStream())
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Each connection gets at most 15 seconds to deliver its request head, and the
                    // caller's token still applies.
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    // Only the request head matters, and it is capped at 8192 bytes; if the
                    // request line is cut off it fails validation.
                    var buffer = new byte[8192];
                    var count = 0;
                    // Closing the client ends a read that does not observe the token. A silent or
                    // reset connection is then skipped like a bad request; a caller's cancel is
                    // reported as such, as for the accept above.
                    try
                    {
                        using (timeout.Token.Register(client.Close))
                        do
                        {
                            // Reads append at offset count. The loop ends when the peer closes,
                            // the buffer fills, or the decoded bytes contain the blank line that
                            // ends the headers.
                            var read = await stream.ReadAsync(buffer, count, buffer.Length - count, timeout.Token).ConfigureAwait(false);
                            if (read == 0) break;
                            count += read;
                        }
                        while (count < buffer.Length && !Encoding.ASCII.GetString(buffer, 0, count).Contains("\r\n\r\n"));
                    }
                    catch { ct.ThrowIfCancellationRequested(); continue; }
                    // Only the request line is used and headers are ignored. For example "GET
                    // /tiktok/callback/?code=abc&state=s1 HTTP/1.1" splits into exactly three
                    // parts.
                    var line = Encoding.ASCII.GetString(buffer, 0, count).Split(new[] { "\r\n" }, StringSplitOptions.None)[0];
                    var parts = line.Split(' ');
                    Uri received = null;
                    Dictionary<string, string> fields = null;
                    var valid = false;
                    try
                    {
                        // The target must be a relative path under the callback path. Resolved
                        // against RedirectUri, it must land on this listener's own host, port and
                        // path.
                        valid = parts.Length == 3 && parts[0] == "GET" &&
                            parts[1].StartsWith("/tiktok/callback/?") &&
                            Uri.TryCreate(new Uri(RedirectUri), parts[1], out received) &&
                            received.Host == "127.0.0.1" && received.Port == new Uri(RedirectUri).Port &&
                            received.AbsolutePath == "/tiktok/callback/";
                        if (valid)
                        {
                            // ParseQuery throws on duplicate keys or bad escapes; the catch below
                            // turns that into a rejected request.
                            fields = ParseQuery(received.Query);
                            string actual;
                            // The state must be present and equal to expectedState by exact
                            // ordinal comparison; if it is missing, the request is rejected.
                            valid = fields.TryGetValue("state", out actual) && actual == expectedState;
                        }
                    }
                    catch { valid = false; }
                    // The body is encoded first so Content-Length counts bytes, not characters.
                    var body = Encoding.UTF8.GetBytes(valid
                        ? "TikTok sign-in response received. Return to SolleRia."
                        : "This sign-in response was not accepted.");
                    var response = Encoding.ASCII.GetBytes("HTTP/1.1 " + (valid ? "200 OK" : "400 Bad Request") +
                        "\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
                    // The reply is written before the fields are acted on, so the browser always
                    // gets an answer even when an error or bad code then throws. A refused client
                    // that is already gone is skipped too.
                    try
                    {
                        await stream.WriteAsync(response, 0, response.Length, ct).ConfigureAwait(false);
                        await stream.WriteAsync(body, 0, body.Length, ct).ConfigureAwait(false);
                    }
                    catch when (!valid) { ct.ThrowIfCancellationRequested(); continue; }
                    // Rejected requests use up an attempt only after their 400 reply has been
                    // attempted.
                    if (!valid) continue;
                    // An error field wins even when a code is also present, so a declined sign-in
                    // never yields a code.
                    if (fields.ContainsKey("error")) throw new InvalidOperationException("TikTok sign-in was declined. No connection was saved.");
                    string code;
                    // The code must be present and non-blank, at most 2048 characters long, and
                    // free of control characters.
                    if (!fields.TryGetValue("code", out code) || string.IsNullOrWhiteSpace(code) ||
                        code.Length > 2048 || code.Any(char.IsControl))
                        throw new InvalidOperationException("TikTok did not return a valid authorization code.");
                    return code;
                }
            }
            // Reached after eight connections that all failed validation or timed out.
            throw new InvalidOperationException("Too many invalid local sign-in responses. Start connecting again.");
        }
        public void Dispose() { listener.Stop(); }
    }
    public static class TikTokPublishedAccountProof
    {
        /// <summary>
        /// Returns true only if every input is present, the creator's workspace and open id match,
        /// and the saved account equals either the open id (exact case) or the username (any case).
        /// For example, saved "maker.one" matches Username "Maker.One".
        /// </summary>
        public static bool MatchesCreator(string savedAccount, string workspace,
            TikTokAccountIdentity connected, TikTokCreatorInfo creator)
        {
            if (string.IsNullOrWhiteSpace(savedAccount) || string.IsNullOrWhiteSpace(workspace) ||
                connected == null || string.IsNullOrWhiteSpace(connected.OpenId) || creator == null ||
                creator.WorkspaceId != workspace || creator.OpenId != connected.OpenId) return false;
            return string.Equals(savedAccount, creator.OpenId, StringComparison.Ordinal) ||
                string.Equals(savedAccount, creator.Username, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The username comes from the first video's share URL. It is then passed to TryRead, so
        /// every video must agree with it and the snapshot must be fresh. On false, username stays
        /// null.
        /// </summary>
        public static bool TryGetUsername(TikTokPublishedSnapshot snapshot, TikTokAccountIdentity connected,
            DateTime nowUtc, out string username)
        {
            username = null;
            Uri uri;
            if (snapshot == null || snapshot.Videos == null || snapshot.Videos.Count == 0 ||
                snapshot.Videos[0] == null || !Uri.TryCreate(snapshot.Videos[0].ShareUrl, UriKind.Absolute, out uri)) return false;
            // Matches paths such as "/@maker.one/video/1234567890", with an optional trailing
            // slash, and captures "maker.one".
            var match = Regex.Match(uri.AbsolutePath, @"^/@([A-Za-z0-9._]{2,24})/video/[0-9]{10,30}/?$");
            List<string> ignored;
            if (!match.Success || !TryRead(snapshot, connected, match.Groups[1].Value, nowUtc, out ignored)) return false;
            username = match.Groups[1].Value;
            return true;
        }
        /// <summary>
        /// Throws if TryRead rejects the snapshot. accountId is lowercased, observedUtc has
        /// millisecond precision with a literal Z, and videoIds come sorted from TryRead.
        /// publishedTimes lists only videos whose published time is present and of UTC kind, in
        /// round-trip format.
        /// </summary>
        public static Dictionary<string, object> BrowserEvidence(TikTokPublishedSnapshot snapshot,
            TikTokAccountIdentity connected, string workspace, string username, DateTime nowUtc)
        {
            List<string> ids;
            if (!TryRead(snapshot, connected, username, nowUtc, out ids))
                throw new InvalidOperationException("Fresh public-video identity could not be verified for this creator.");
            return new Dictionary<string, object> {
                { "workspaceId", workspace }, { "accountId", username.ToLowerInvariant() },
                { "identityVerified", true }, { "provenance", "tiktok-public-video-api" },
                { "observedUtc", snapshot.ObservedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") },
                { "videoIds", ids },
                { "publishedTimes", snapshot.Videos.Where(v => v.PublishedUtc.HasValue &&
                    v.PublishedUtc.Value.Kind == DateTimeKind.Utc)
                    .Select(v => new Dictionary<string, object> {
                        { "remoteId", v.Id }, { "publishedUtc", v.PublishedUtc.Value.ToString("o") } }).ToArray() }
            };
        }
        /// <summary>
        /// Returns false unless the username is 2 to 24 letters, digits, dots or underscores, both
        /// times are of UTC kind, the snapshot identity matches the connected open id, and there
        /// are 1 to 1000 videos. With now at 12:00:00, an observation at 11:55:00 or 12:00:10
        /// passes, while 11:54:59 or 12:00:11 fails.
        /// </summary>
        public static bool TryRead(TikTokPublishedSnapshot snapshot, TikTokAccountIdentity connected,
            string username, DateTime nowUtc, out List<string> videoIds)
        {
            // Assigned before any check, so callers get an empty list whenever the method returns
            // false.
            videoIds = new List<string>();
            if (!Regex.IsMatch(username ?? "", @"^[A-Za-z0-9._]{2,24}$") || nowUtc.Kind != DateTimeKind.Utc ||
                snapshot == null || snapshot.Identity == null || connected == null ||
                string.IsNullOrWhiteSpace(connected.OpenId) || snapshot.Identity.OpenId != connected.OpenId ||
                snapshot.ObservedUtc.Kind != DateTimeKind.Utc ||
                snapshot.ObservedUtc < nowUtc.AddMinutes(-5) || snapshot.ObservedUtc > nowUtc.AddSeconds(10) ||
                snapshot.Videos == null || snapshot.Videos.Count == 0 || snapshot.Videos.Count > 1000)
                return false;
            // Ordinal set; a repeated video id makes the whole snapshot fail.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var video in snapshot.Videos)
            {
                Uri uri;
                if (video == null || !Regex.IsMatch(video.Id ?? "", @"^[0-9]{10,30}$") || !ids.Add(video.Id) ||
                    !Uri.TryCreate(video.ShareUrl, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps ||
                    uri.Host != "www.tiktok.com" || uri.Port != 443 || !string.IsNullOrEmpty(uri.UserInfo) ||
                    !string.IsNullOrEmpty(uri.Fragment)) return false;
                // The path's username must equal the argument, ignoring case, and the path's id
                // must equal the video's own id.
                var match = Regex.Match(uri.AbsolutePath, @"^/@([A-Za-z0-9._]{2,24})/video/([0-9]{10,30})/?$");
                if (!match.Success || !string.Equals(match.Groups[1].Value, username, StringComparison.OrdinalIgnoreCase) ||
                    match.Groups[2].Value != video.Id) return false;
            }
            // Ordinal order is by characters, not numbers, so "10000000000" sorts before
            // "9999999999".
            videoIds = ids.OrderBy(id => id, StringComparer.Ordinal).ToList();
            return true;
        }
    }
    /// <summary>
    /// Values are set only through the constructor and nothing is validated here. ToString returns
    /// fixed text and never includes Token.
    /// </summary>
    public sealed class TikTokPublishingGrant
    {
        public string WorkspaceId { get; private set; }
        public string OpenId { get; private set; }
        public string Token { get; private set; }
        public DateTime VerifiedUtc { get; private set; }
        public DateTime ExpiresUtc { get; private set; }
        /// <summary>
        /// Note the parameter order: expires comes before verified, the reverse of the property
        /// order.
        /// </summary>
        public TikTokPublishingGrant(string workspace, string account, string token,
            DateTime expires, DateTime verified)
        {
            WorkspaceId = workspace;
            OpenId = account;
            Token = token;
            ExpiresUtc = expires;
            VerifiedUtc = verified;
        }
        public override string ToString() { return "TikTok posting grant [protected]"; }
    }
    /// <summary>
    /// Mutable creator settings. MatchesCreator reads only WorkspaceId, OpenId and Username.
    /// </summary>
    public sealed class TikTokCreatorInfo
    {
        public string WorkspaceId { get; set; }
        public string OpenId { get; set; }
        public string Username { get; set; }
        public string Nickname { get; set; }
        public string AvatarUrl { get; set; }
        public List<string> PrivacyOptions { get; set; }
        public bool CommentDisabled { get; set; }
        public bool DuetDisabled { get; set; }
        public bool StitchDisabled { get; set; }
        public int MaxDurationSeconds { get; set; }
        public DateTime ObservedUtc { get; set; }
    }
    /// <summary>
    /// Mutable request data; the class itself places no limits on any flag, TargetUtc or
    /// DurationSeconds.
    /// </summary>
    public sealed class TikTokPostRequest
    {
        public string OperationId { get; set; }
        public string WorkspaceId { get; set; }
        public string OpenId { get; set; }
        public Video Source { get; set; }
        public string Caption { get; set; }
        public string PrivacyLevel { get; set; }
        public bool DisableComment { get; set; }
        public bool DisableDuet { get; set; }
        public bool DisableStitch { get; set; }
        public bool AiGenerated { get; set; }
        public bool BrandContentToggle { get; set; }
        public bool BrandOrganicToggle { get; set; }
        public bool CommercialContentReviewed { get; set; }
        public bool MusicUsageConfirmed { get; set; }
        public bool ExplicitPostingConsent { get; set; }
        public bool AnotherCopyAcknowledged { get; set; }
        public bool DuplicateReviewConfirmed { get; set; }
        public bool CapacityReviewConfirmed { get; set; }
        public bool ApplicationSchedulingAcknowledged { get; set; }
        public bool PublishNow { get; set; }
        public DateTime TargetUtc { get; set; }
        public double DurationSeconds { get; set; }
    }
    /// <summary>
    /// Nothing here ties ChunkCount to ChunkSize; any agreement between them must be set by whoever
    /// fills the object.
    /// </summary>
    public sealed class TikTokUploadSession
    {
        public string PublishId { get; set; }
        public string UploadUri { get; set; }
        public long ChunkSize { get; set; }
        public int ChunkCount { get; set; }
    }
    /// <summary>
    /// Mutable status record; the Verified flag is only as reliable as the code that sets it.
    /// </summary>
    public sealed class TikTokPostObservation
    {
        public string WorkspaceId { get; set; }
        public string OpenId { get; set; }
        public string PublishId { get; set; }
        public string Status { get; set; }
        public string FailureCode { get; set; }
        public List<string> RemoteIds { get; set; }
        public long UploadedBytes { get; set; }
        public DateTime ObservedUtc { get; set; }
        public bool Verified { get; set; }
    }
    /// <summary>
    /// Code keeps the raw TikTok code for callers; ProviderRejected is whatever the creator passes
    /// and is not derived from the code.
    /// </summary>
    public sealed class TikTokPostingException : InvalidOperationException
    {
        public string Code { get; private set; }
        public bool ProviderRejected { get; private set; }
        public TikTokPostingException(string code, bool rejected)
            : base(MessageFor(code))
        { Code = code; ProviderRejected = rejected; }
        /// <summary>
        /// Unknown codes, including null, fall to the default message; only the invalid_params
        /// message includes the code text.
        /// </summary>
        private static string MessageFor(string code)
        {
            switch (code)
            {
                case "invalid_params": return "TikTok rejected a request parameter (invalid_params).";
                case "unaudited_client_can_only_post_to_private_accounts":
                    return "TikTok requires this API app to pass its publishing audit before this account can use Direct Post. No privacy setting was changed.";
                case "scope_not_authorized": return "TikTok posting permission is missing. Reconnect posting access for the intended account.";
                case "privacy_level_option_mismatch": return "TikTok privacy options changed. Review the current creator settings before posting.";
                case "rate_limit_exceeded": return "TikTok is temporarily limiting requests. No automatic upload will be retried.";
                default: return "TikTok did not confirm this posting operation. Check its saved status before attempting another upload.";
            }
        }
    }
}
