/*
 * Drives a scheduled TikTok video post through the publish API: a creator settings query, an
 * upload initialization, a chunked transfer of a locally hashed source file, and status reads.
 * Callers are expected to run QueryCreatorAsync, then InitializeDueAsync, then UploadDueAsync with
 * the returned session, and finally ReadStatusAsync with the saved publish ID. Every API call goes
 * through Request. Request re-checks the access grant against the bound workspace and open ID, and
 * it returns the reply's data object only after a 2xx status and an error code of ok. All time
 * checks read the injected clock, so the grant, the creator snapshot and the due window are judged
 * against one replaceable time source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public sealed class TikTokPublishingService
    {
        /// <summary>
        /// Accepted privacy level values. Creator option lists and post requests are rejected if
        /// they contain anything outside this set.
        /// </summary>
        internal static readonly string[] Privacy = new string[] 
        {
            "PUBLIC_TO_EVERYONE", "MUTUAL_FOLLOW_FRIENDS", "FOLLOWER_OF_CREATOR", "SELF_ONLY"
        };
        private readonly string workspace;
        private readonly string account;
        private readonly IAccountTransport transport;
        private readonly ITikTokBinaryTransport binary;
        /// <summary>
        /// Time source for every freshness and due-window check. It defaults to DateTime.UtcNow,
        /// whose Kind is Utc as Due requires.
        /// </summary>
        private readonly Func<DateTime> clock;

        /// <summary>
        /// Builds a fresh serializer per call. Its 1,048,576-character JSON limit matches the reply
        /// size cap in Request.
        /// </summary>
        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 1048576 };
        }

        /// <summary>
        /// Reads a value as invariant-culture text, so later number parsing does not depend on the
        /// current culture. Returns null when the dictionary or the key is absent.
        /// </summary>
        private static string Text(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v)
                ? Convert.ToString(v, CultureInfo.InvariantCulture)
                : null;
        }

        /// <summary>
        /// Returns a nested JSON object, or null when the key is missing or its value is not an
        /// object. This lets callers chain lookups without separate null checks.
        /// </summary>
        private static Dictionary<string, object> Child(
            Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v)
                ? v as Dictionary<string, object>
                : null;
        }

        /// <summary>
        /// Unlike Text, a missing or non-boolean flag throws instead of defaulting, so a creator
        /// snapshot is never built with guessed interaction settings.
        /// </summary>
        private static bool Bool(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || !(v is bool))
            {
                throw new InvalidOperationException(
                    "TikTok omitted current interaction settings.");
            }
            return (bool)v;
        }

        /// <summary>
        /// Binds the service to one workspace and one creator open ID. Every later grant, request
        /// and creator snapshot must carry these same identifiers.
        /// </summary>
        public TikTokPublishingService(string workspaceId, string openId,
            IAccountTransport http, ITikTokBinaryTransport upload, Func<DateTime> time = null)
        {
            if (String.IsNullOrWhiteSpace(workspaceId)
                || String.IsNullOrWhiteSpace(openId) || http == null || upload == null)
            {
                throw new ArgumentException(
                    "TikTok execution requires an exact workspace/account and real transports.");
            }
            workspace = workspaceId;
            account = openId;
            transport = http;
            binary = upload;
            clock = time ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Accepts a grant only for this workspace and creator. It must have been verified between
        /// five minutes ago and one minute ahead, and must expire more than one minute from now. At
        /// 12:00, a grant verified at 11:54 or expiring at 12:01 fails. The token must be non-blank
        /// with no whitespace or control characters, since it goes into a Bearer header.
        /// </summary>
        private void Grant(TikTokPublishingGrant g)
        {
            DateTime now = clock();
            if (g == null || g.WorkspaceId != workspace || g.OpenId != account
                || g.VerifiedUtc.Kind != DateTimeKind.Utc
                || g.VerifiedUtc < now.AddMinutes(-5) || g.VerifiedUtc > now.AddMinutes(1)
                || g.ExpiresUtc.Kind != DateTimeKind.Utc
                || g.ExpiresUtc <= now.AddMinutes(1)
                || String.IsNullOrWhiteSpace(g.Token) || g.Token.Any(Char.IsWhiteSpace)
                || g.Token.Any(Char.IsControl))
            {
                throw new InvalidOperationException(
                    "Verify fresh TikTok posting access for this exact creator first.");
            }
        }

        private async Task<Dictionary<string, object>> Request(string endpoint,
            TikTokPublishingGrant grant, object body, CancellationToken ct)
        {
            // The grant is checked before any network call, so a stale grant never reaches the
            // transport.
            Grant(grant);
            AccountHttpReply r = await transport.SendAsync("POST",
                new Uri("https://open.tiktokapis.com/v2/post/publish/" + endpoint + "/"),
                new Dictionary<string, string>
                {
                    { "Authorization", "Bearer " + grant.Token },
                    { "Content-Type", "application/json; charset=UTF-8" }
                }, Json().Serialize(body), ct).ConfigureAwait(false);
            Dictionary<string, object> d = null;
            // A malformed or oversized body leaves d null instead of throwing. It then fails below
            // as an unconfirmed response.
            try
            {
                if (r != null && r.Body != null && r.Body.Length <= 1048576)
                {
                    d = Json().DeserializeObject(r.Body) as Dictionary<string, object>;
                }
            }
            catch { }
            Dictionary<string, object> error = Child(d, "error");
            string code = Text(error, "code");
            if (r == null || r.StatusCode < 200 || r.StatusCode >= 300 || code != "ok")
            {
                // Only a 4xx reply with a short lowercase error code is surfaced with its own code
                // and the safe flag. A null reply, a 5xx, a 2xx without ok, and any odd code all
                // collapse to unconfirmed_response.
                bool safe = r != null && r.StatusCode >= 400 && r.StatusCode < 500
                    && Regex.IsMatch(code ?? "", "^[a-z0-9_]{1,100}$");
                throw new TikTokPostingException(safe ? code : "unconfirmed_response", safe);
            }
            Dictionary<string, object> data = Child(d, "data");
            // A success without a data object is treated as unconfirmed rather than as an empty
            // result.
            if (data == null) throw new TikTokPostingException("unconfirmed_response", false);
            return data;
        }

        public async Task<TikTokCreatorInfo> QueryCreatorAsync(
            TikTokPublishingGrant grant, CancellationToken ct)
        {
            // Posts an empty JSON object. The reply must give a username of 2 to 24 letters,
            // digits, dots or underscores; a non-blank nickname; a non-empty list of known privacy
            // strings; and a maximum duration from 1 to 86,400 seconds.
            Dictionary<string, object> d = await Request("creator_info/query", grant, new { }, ct)
                .ConfigureAwait(false);
            object options;
            object[] plist = d.TryGetValue("privacy_level_options", out options)
                ? options as object[] : null;
            if (!Regex.IsMatch(Text(d, "creator_username") ?? "", "^[A-Za-z0-9._]{2,24}$")
                || String.IsNullOrWhiteSpace(Text(d, "creator_nickname"))
                || plist == null || plist.Length == 0
                || plist.Any(p => !(p is String) || !Privacy.Contains((string)p))
                || !Int32.TryParse(Text(d, "max_video_post_duration_sec"), out int maxDur)
                || maxDur < 1 || maxDur > 86400)
            {
                throw new InvalidOperationException(
                    "TikTok creator settings are incomplete; no post was sent.");
            }
            // ObservedUtc stamps when the snapshot was taken. ValidateCreator rejects it once it
            // is more than five minutes old.
            return new TikTokCreatorInfo
            {
                WorkspaceId = workspace,
                OpenId = account,
                Username = Text(d, "creator_username"),
                Nickname = Text(d, "creator_nickname"),
                AvatarUrl = Text(d, "creator_avatar_url"),
                PrivacyOptions = plist.Cast<string>().Distinct().ToList(),
                CommentDisabled = Bool(d, "comment_disabled"),
                DuetDisabled = Bool(d, "duet_disabled"),
                StitchDisabled = Bool(d, "stitch_disabled"),
                MaxDurationSeconds = maxDur,
                ObservedUtc = clock()
            };
        }

        /// <summary>
        /// Accepts only HTTPS on port 443, to one of the two named upload hosts or an
        /// upload.xx.tiktokapis.com host. The path must be one of three exact values, with no user
        /// info or fragment, and the whole address at most 2,048 characters.
        /// </summary>
        public static void ValidateUploadUri(Uri u)
        {
            if (u == null || u.Scheme != Uri.UriSchemeHttps || u.Port != 443
                || u.UserInfo != "" || u.Fragment != "" || u.AbsoluteUri.Length > 2048
                || (u.Host != "open-upload.tiktokapis.com" && u.Host != "open-upload.tiktokapis.us"
                    && !Regex.IsMatch(u.Host, "^upload\\.[a-z]{2}\\.tiktokapis\\.com$"))
                || !new[] { "/video/", "/upload/", "/upload" }.Contains(u.AbsolutePath)
                || String.IsNullOrWhiteSpace(u.Query))
            {
                throw new InvalidOperationException(
                    "TikTok returned an untrusted file upload address.");
            }
            // The query must hold exactly the two keys upload_id and upload_token, both non-blank
            // and free of control characters. Any extra parameter rejects the address.
            var q = TikTokLoopback.ParseQuery(u.Query);
            if (q.Count != 2 || !q.ContainsKey("upload_id") || !q.ContainsKey("upload_token")
                || String.IsNullOrWhiteSpace(q["upload_id"])
                || String.IsNullOrWhiteSpace(q["upload_token"])
                || q.Values.Any(v => v.Any(Char.IsControl)))
            {
                throw new InvalidOperationException(
                    "TikTok upload address did not include its scoped upload identity.");
            }
        }

        /// <summary>
        /// Splits a size of 1 byte to 4 GiB into 16 MiB chunks, rounding the count down so the
        /// final chunk absorbs the remainder. For 41,943,040 bytes the count is 2 and the chunk
        /// size 16,777,216, and UploadDueAsync sends the last 25,165,824 bytes as one chunk. A file
        /// at or below 16 MiB is one chunk of its whole size, and 4 GiB gives 256 chunks.
        /// </summary>
        public static TikTokUploadSession ChunkPlan(long size)
        {
            if (size < 1 || size > 4294967296L)
            {
                throw new ArgumentException(
                    "TikTok source must be within the supported file size.");
            }
            const long preferred = 16777216;
            long chunk = Math.Min(size, preferred);
            int count = size <= chunk ? 1
                : checked((int)Math.Max(1L, size / chunk));
            return new TikTokUploadSession
            {
                ChunkSize = count == 1 ? size : chunk,
                ChunkCount = count
            };
        }

        /// <summary>
        /// Checks a request on its own, without instance state: identifiers, the operation ID
        /// pattern, a known privacy level and a UTC target. It also requires a caption of at most
        /// 2,200 characters, every review flag set, and a finite duration above 0 and up to 86,400
        /// seconds.
        /// </summary>
        public static void ValidateRequest(TikTokPostRequest r)
        {
            if (r == null || r.Source == null || String.IsNullOrWhiteSpace(r.WorkspaceId)
                || String.IsNullOrWhiteSpace(r.OpenId) || r.Source.WorkspaceId != r.WorkspaceId
                || !Regex.IsMatch(r.OperationId ?? "", "^[A-Za-z0-9_.-]{1,128}$")
                || !Privacy.Contains(r.PrivacyLevel) || r.TargetUtc.Kind != DateTimeKind.Utc
                || String.IsNullOrWhiteSpace(r.Caption) || r.Caption.Length > 2200
                || !r.ExplicitPostingConsent || !r.CommercialContentReviewed
                || !r.MusicUsageConfirmed || !r.DuplicateReviewConfirmed
                || !r.CapacityReviewConfirmed || !r.ApplicationSchedulingAcknowledged
                || Double.IsNaN(r.DurationSeconds) || Double.IsInfinity(r.DurationSeconds)
                || r.DurationSeconds <= 0 || r.DurationSeconds > 86400)
            {
                throw new ArgumentException(
                    "Review the selected TikTok creator, privacy, interactions, source, caption, disclosures, rights and exact future release before scheduling.");
            }
            if (r.BrandContentToggle && r.PrivacyLevel == "SELF_ONLY")
            {
                throw new ArgumentException(
                    "TikTok does not allow paid-partnership content with Only me privacy.");
            }
            // Both calls are made only for their exceptions: the size must fit ChunkPlan and the
            // extension must map to a video type.
            ChunkPlan(r.Source.Length);
            Mime(r.Source.Path);
        }

        /// <summary>
        /// Maps the extension case-insensitively, so .MP4 and .mp4 both give video/mp4. The result
        /// is also sent as the content type of each uploaded chunk.
        /// </summary>
        private static string Mime(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".mp4": return "video/mp4";
                case ".mov": return "video/quicktime";
                case ".webm": return "video/webm";
                default:
                    throw new ArgumentException(
                        "Select an MP4, MOV or WebM video for TikTok.");
            }
        }

        /// <summary>
        /// Allows work only from the target instant up to one minute after it. With a target of
        /// 09:00:00, a clock reading of 08:59:59 or 09:01:01 throws, and a non-UTC clock value
        /// always throws.
        /// </summary>
        private void Due(TikTokPostRequest r)
        {
            DateTime now = clock();
            if (now.Kind != DateTimeKind.Utc || now < r.TargetUtc
                || now > r.TargetUtc.AddMinutes(1))
            {
                throw new InvalidOperationException(
                    "TikTok export runs only during its approved due window; future and missed releases are never published immediately.");
            }
        }

        /// <summary>
        /// Compares the request with a creator snapshot taken within the last five minutes. The
        /// chosen privacy must be offered, the duration must not exceed the creator's maximum, and
        /// every interaction the creator has disabled must also be disabled in the request.
        /// </summary>
        private void ValidateCreator(TikTokPostRequest r, TikTokCreatorInfo c)
        {
            if (c == null || c.WorkspaceId != workspace || c.OpenId != account
                || c.ObservedUtc.Kind != DateTimeKind.Utc
                || c.ObservedUtc < clock().AddMinutes(-5)
                || c.ObservedUtc > clock().AddMinutes(1)
                || c.PrivacyOptions == null || !c.PrivacyOptions.Contains(r.PrivacyLevel)
                || r.DurationSeconds > c.MaxDurationSeconds
                || (c.CommentDisabled && !r.DisableComment) || (c.DuetDisabled && !r.DisableDuet)
                || (c.StitchDisabled && !r.DisableStitch))
            {
                throw new InvalidOperationException(
                    "TikTok creator settings changed. Review the latest privacy, interactions and duration before posting.");
            }
        }

        /// <summary>
        /// Runs the checks in order: request shape, binding to this service and source, grant,
        /// creator snapshot, and finally the due window.
        /// </summary>
        public void ValidateDue(TikTokPublishingGrant grant,
            TikTokPostRequest r, TikTokCreatorInfo creator)
        {
            ValidateRequest(r);
            if (r.WorkspaceId != workspace || r.OpenId != account
                || !InstagramPublishingService.VerifySource(r.Source))
            {
                throw new InvalidOperationException(
                    "The exact reviewed TikTok source/account no longer matches.");
            }
            Grant(grant);
            ValidateCreator(r, creator);
            Due(r);
        }

        public async Task<TikTokUploadSession> InitializeDueAsync(
            TikTokPublishingGrant grant, TikTokPostRequest r,
            TikTokCreatorInfo creator, CancellationToken ct)
        {
            ValidateDue(grant, r, creator);
            // UploadDueAsync recomputes this same plan and rejects a session whose chunk size or
            // count differs from it.
            TikTokUploadSession plan = ChunkPlan(r.Source.Length);
            Dictionary<string, object> d = await Request("video/init", grant, new
            {
                post_info = new
                {
                    title = r.Caption, privacy_level = r.PrivacyLevel,
                    disable_comment = r.DisableComment, disable_duet = r.DisableDuet,
                    disable_stitch = r.DisableStitch,
                    brand_content_toggle = r.BrandContentToggle,
                    brand_organic_toggle = r.BrandOrganicToggle,
                    video_made_with_ai = r.AiGenerated
                },
                source_info = new
                {
                    source = "FILE_UPLOAD", video_size = r.Source.Length,
                    chunk_size = plan.ChunkSize, total_chunk_count = plan.ChunkCount
                }
            }, ct).ConfigureAwait(false);
            // The publish ID must be present, at most 64 characters and free of control
            // characters. These are the same limits ReadStatusAsync later applies.
            string publish = Text(d, "publish_id");
            if (String.IsNullOrWhiteSpace(publish) || publish.Length > 64
                || publish.Any(Char.IsControl))
            {
                throw new TikTokPostingException("unconfirmed_response", false);
            }
            Uri upload;
            if (!Uri.TryCreate(Text(d, "upload_url"), UriKind.Absolute, out upload))
            {
                throw new TikTokPostingException("unconfirmed_response", false);
            }
            // The upload address from the reply passes the same host and query checks again in
            // UploadDueAsync before any bytes are sent.
            ValidateUploadUri(upload);
            // The returned session carries the plan, the publish ID and the upload address, and
            // the caller passes it to UploadDueAsync.
            plan.PublishId = publish;
            plan.UploadUri = upload.AbsoluteUri;
            return plan;
        }

        public async Task UploadDueAsync(TikTokPostRequest r,
            TikTokUploadSession session, Action<long> beforeChunk,
            Action<long> afterChunk, CancellationToken ct)
        {
            // No grant is taken here. The upload relies on the scoped upload address and the
            // session created by InitializeDueAsync.
            ValidateRequest(r);
            if (r.WorkspaceId != workspace || r.OpenId != account || session == null
                || String.IsNullOrWhiteSpace(session.PublishId) || beforeChunk == null
                || afterChunk == null || !InstagramPublishingService.VerifySource(r.Source))
            {
                throw new InvalidOperationException(
                    "Verify the bound source and durable upload session first.");
            }
            // The due window is checked once before opening the file and again before each chunk,
            // so a transfer that runs past the window stops between chunks.
            Due(r);
            TikTokUploadSession plan = ChunkPlan(r.Source.Length);
            if (session.ChunkSize != plan.ChunkSize || session.ChunkCount != plan.ChunkCount)
            {
                throw new InvalidOperationException(
                    "Upload chunk intent changed.");
            }
            Uri upload = new Uri(session.UploadUri);
            ValidateUploadUri(upload);
            using (FileStream file = new FileStream(r.Source.Path, FileMode.Open,
                FileAccess.Read, FileShare.Read))
            {
                if (file.Length != r.Source.Length)
                {
                    throw new InvalidOperationException(
                        "TikTok source byte size changed before upload.");
                }
                // Hashes the whole file as lowercase hex SHA-256 and compares it with the recorded
                // source hash before any byte is sent. The file is then rewound for the chunk
                // reads.
                string hash;
                using (SHA256 h = SHA256.Create())
                {
                    hash = BitConverter.ToString(h.ComputeHash(file))
                        .Replace("-", "").ToLowerInvariant();
                }
                if (hash != r.Source.Hash)
                {
                    throw new InvalidOperationException(
                        "TikTok source changed before its locked byte transfer.");
                }
                file.Position = 0;
                long offset = 0;
                for (int index = 0; index < session.ChunkCount; index++)
                {
                    ct.ThrowIfCancellationRequested();
                    Due(r);
                    // Every chunk except the last has the session's chunk size. The last chunk
                    // takes whatever remains from the current offset.
                    long remaining = session.ChunkCount - index == 1
                        ? r.Source.Length - offset : session.ChunkSize;
                    var chunk = new byte[checked((int)remaining)];
                    int filled = 0;
                    // ReadAsync may return fewer bytes than asked, so reads repeat until the chunk
                    // is full. A zero read means the file is shorter than its recorded length.
                    while (filled < chunk.Length)
                    {
                        int read = await file.ReadAsync(
                            chunk, filled, chunk.Length - filled, ct).ConfigureAwait(false);
                        if (read == 0) throw new IOException(
                            "Source ended before its bound byte size.");
                        filled += read;
                    }
                    // beforeChunk receives the starting offset, and afterChunk receives the offset
                    // after a confirmed chunk, so a caller can record progress around each
                    // transfer.
                    beforeChunk(offset);
                    AccountHttpReply reply = await binary.UploadChunkAsync(upload,
                        chunk, offset, r.Source.Length, Mime(r.Source.Path), ct).ConfigureAwait(false);
                    // Intermediate chunks must answer 206 and the final chunk 201. Any other
                    // status, or a null reply, stops the upload as unconfirmed.
                    int expected = index == session.ChunkCount - 1 ? 201 : 206;
                    if (reply == null || reply.StatusCode != expected)
                        throw new TikTokPostingException("unconfirmed_response", false);
                    offset += remaining;
                    afterChunk(offset);
                }
            }
            // The source is verified again after the transfer, so a file changed during the upload
            // is reported even though its bytes were already sent.
            if (!InstagramPublishingService.VerifySource(r.Source))
            {
                throw new InvalidOperationException(
                    "Source changed during TikTok upload; verify the saved publish operation without sending another.");
            }
        }

        public async Task<TikTokPostObservation> ReadStatusAsync(
            TikTokPublishingGrant grant, string publishId, CancellationToken ct)
        {
            // Applies the same publish ID limits as InitializeDueAsync before asking for status.
            if (String.IsNullOrWhiteSpace(publishId) || publishId.Length > 64
                || publishId.Any(Char.IsControl))
            {
                throw new ArgumentException(
                    "A saved exact TikTok publish ID is required.");
            }
            Dictionary<string, object> d = await Request("status/fetch", grant,
                new { publish_id = publishId }, ct).ConfigureAwait(false);
            string status = Text(d, "status");
            // Only the five listed statuses are accepted. An unknown or missing status is treated
            // as unconfirmed.
            if (!new[] { "PROCESSING_UPLOAD", "PROCESSING_DOWNLOAD", "SEND_TO_USER_INBOX",
                "PUBLISH_COMPLETE", "FAILED" }.Contains(status))
            {
                throw new TikTokPostingException("unconfirmed_response", false);
            }
            var ids = new List<string>();
            object rawIds;
            // The post ID list is optional, but when present every entry must be 1 to 40 digits.
            // Duplicate entries are removed.
            if (d.TryGetValue("publicaly_available_post_id", out rawIds))
            {
                object[] values = rawIds as object[];
                if (values == null || values.Any(v => !Regex.IsMatch(
                    Convert.ToString(v, CultureInfo.InvariantCulture), "^[0-9]{1,40}$")))
                {
                    throw new TikTokPostingException("unconfirmed_response", false);
                }
                ids = values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))
                    .Distinct().ToList();
            }
            long uploaded = 0;
            object rawUploaded;
            // uploaded_bytes is optional and stays 0 when absent. A value that is present must
            // parse as a non-negative 64-bit integer.
            if (d.TryGetValue("uploaded_bytes", out rawUploaded)
                && (!Int64.TryParse(Convert.ToString(rawUploaded,
                    CultureInfo.InvariantCulture), out uploaded) || uploaded < 0))
            {
                throw new TikTokPostingException("unconfirmed_response", false);
            }
            string fail = Text(d, "fail_reason");
            // A failure reason is kept only if it is a short lowercase code. Verified is true only
            // for PUBLISH_COMPLETE, so processing and inbox states stay unverified.
            return new TikTokPostObservation
            {
                WorkspaceId = workspace,
                OpenId = account,
                PublishId = publishId,
                Status = status,
                FailureCode = Regex.IsMatch(fail ?? "", "^[a-z0-9_]{1,100}$") ? fail : null,
                RemoteIds = ids,
                UploadedBytes = uploaded,
                ObservedUtc = clock(),
                Verified = status == "PUBLISH_COMPLETE"
            };
        }
    }
}
