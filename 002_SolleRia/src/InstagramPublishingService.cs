/*
 * Publishes an Instagram reel for one fixed workspace and numeric account through the Graph API.
 * CreateAsync makes a resumable REELS container and checks its upload URI, UploadAsync streams a
 * hash-checked local file to that URI, and ReadContainerAsync reads the container's status.
 * PublishDueAsync publishes only inside an approved time window, then looks for the new media id
 * in the account's feed. Each network operation first checks the grant through Grant, either
 * directly or through Request. Failures after a write may have reached the server tell the caller
 * to reconcile rather than retry, and CheckRecoveryFeedAsync looks for a recent post that could
 * already be this reel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>Explicit, exact-account Instagram reel publishing and verification.</summary>
    public sealed class InstagramPublishingService
    {
        /// <summary>
        /// JSON transport for every Graph request and feed read; binary is used only for the byte
        /// upload.
        /// </summary>
        private readonly IAccountTransport control;
        private readonly IInstagramBinaryTransport binary;
        private readonly string version;
        private readonly string workspace;
        private readonly string instagram;
        /// <summary>
        /// Injectable UTC clock, defaulting to DateTime.UtcNow; it drives grant freshness, the due
        /// window and ObservedUtc.
        /// </summary>
        private readonly Func<DateTime> clock;

        private static JavaScriptSerializer Json()
        {
            // The 65536 limit matches the response-size bound that Request enforces.
            return new JavaScriptSerializer { MaxJsonLength = 65536 };
        }

        private static string Text(Dictionary<string, object> d, string k)
        {
            object v;
            // Returns null for a null dictionary or a missing key; otherwise formats invariantly,
            // so a numeric id parsed from JSON becomes its digit string.
            return d == null || !d.TryGetValue(k, out v) ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static void Id(string id)
        {
            // Accepts 1 to 40 ASCII digits only; null is treated as empty and rejected. It also
            // checks ids that come back in responses, not just ids passed in.
            if (!Regex.IsMatch(id ?? "", "^[0-9]{1,40}$"))
                throw new ArgumentException("An exact numeric Instagram identity is required.");
        }

        public InstagramPublishingService(string owner, string account, string graphVersion, IAccountTransport json,
                                          IInstagramBinaryTransport bytes, Func<DateTime> utcClock = null)
        {
            Id(account);
            // Accepts v1.0 through v99.0: "v19.0" passes, while "v0.0" and "v19.1" fail.
            if (string.IsNullOrWhiteSpace(owner) || !Regex.IsMatch(graphVersion ?? "", "^v[1-9][0-9]?\\.0$") ||
                json == null || bytes == null)
                throw new ArgumentException("A workspace, configured Graph version and transports are required.");
            workspace = owner;
            instagram = account;
            version = graphVersion;
            control = json;
            binary = bytes;
            clock = utcClock ?? (() => DateTime.UtcNow);
        }

        private void Grant(InstagramPublishingGrant g)
        {
            // Reads clock() separately for each bound. With now at 12:00 UTC, VerifiedUtc must be
            // UTC-kinded and between 11:55 and 12:01, and ExpiresUtc must be later than 12:00.
            if (g == null || g.WorkspaceId != workspace || g.InstagramId != instagram || g.ExpiresUtc <= clock() ||
                g.VerifiedUtc.Kind != DateTimeKind.Utc || g.VerifiedUtc < clock().AddMinutes(-5) ||
                g.VerifiedUtc > clock().AddMinutes(1))
                throw new InvalidOperationException("Verify fresh publishing access for this exact Instagram account.");
        }

        public static void ValidateUploadUri(Uri uri, string container)
        {
            // Requires HTTPS to rupload.facebook.com on the default port, with no user info, query
            // or fragment. The path must be /ig-api-upload/, an optional version segment, then a
            // numeric id. If container is given, the last segment must equal it, so .../v19.0/123
            // passes for "123" and fails for "124".
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "rupload.facebook.com" ||
                !uri.IsDefaultPort || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" ||
                !Regex.IsMatch(uri.AbsolutePath, "^/ig-api-upload/(?:v[1-9][0-9]?\\.0/)?[0-9]{1,40}$") ||
                (container != null && uri.AbsolutePath.Split('/').Last() != container))
                throw new InvalidOperationException("The returned Instagram upload URI is not an approved exact-container endpoint.");
        }

        private async Task<Dictionary<string, object>> Request(string method, string relative, InstagramPublishingGrant grant, object body,
                                                               CancellationToken ct)
        {
            Grant(grant);
            Dictionary<string, string> headers = new Dictionary<string, string> { { "Authorization", "Bearer " + grant.Token } };
            // A string body is sent as a form-urlencoded string unchanged; any other non-null body
            // is JSON-serialized, and null sends no body.
            string form = body as string;
            if (form != null) headers["Content-Type"] = "application/x-www-form-urlencoded";
            AccountHttpReply r = await control.SendAsync(method, new Uri("https://graph.facebook.com/" + version + "/" + relative),
                headers, form ?? (body == null ? null : Json().Serialize(body)), ct).ConfigureAwait(false);
            // A non-2xx reply becomes a structured InstagramApiFailure; a null reply falls through
            // to the next check.
            if (r != null && (r.StatusCode < 200 || r.StatusCode >= 300)) throw InstagramApiFailure.From(r);
            // A missing reply, missing body or oversized body leaves the outcome unknown, and a
            // POST may already have been applied.
            if (r == null || r.Body == null || r.Body.Length > 65536)
                throw new InvalidOperationException("Instagram did not provide a successful bounded response. Reconcile any write before retrying.");
            Dictionary<string, object> response = Json().DeserializeObject(r.Body) as Dictionary<string, object>;
            // A 2xx reply whose JSON carries an "error" key is still a failure. JSON that is not
            // an object, such as an array, leads to the next throw.
            if (response != null && response.ContainsKey("error")) throw InstagramApiFailure.From(r);
            if (response == null) throw new InvalidOperationException("Instagram returned an unavailable result. Reconcile any write before retrying.");
            return response;
        }

        public async Task<InstagramContainer> CreateAsync(InstagramPublishingGrant grant, string caption, CancellationToken ct)
        {
            // A null caption is sent as empty; captions over 2200 characters are rejected before
            // any request.
            if ((caption ?? "").Length > 2200) throw new ArgumentException("Instagram captions must fit2200characters.");
            Dictionary<string, object> d = await Request("POST", instagram + "/media", grant,
                new Dictionary<string, string> { { "media_type", "REELS" }, { "upload_type", "resumable" }, { "caption", caption ?? "" } }, ct)
                .ConfigureAwait(false);
            // The container may already exist remotely when these checks fail: the response must
            // carry a numeric id and an absolute upload URI bound to that id.
            string id = Text(d, "id"), uri = Text(d, "uri");
            Id(id);
            Uri target;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out target)) throw new InvalidOperationException("Instagram did not identify the upload endpoint.");
            ValidateUploadUri(target, id);
            return new InstagramContainer { ContainerId = id, UploadUri = target.AbsoluteUri };
        }

        public static bool VerifySource(Video source)
        {
            // Quick rejections come first: a null source, a source flagged for review, a length
            // outside 1 to 1,000,000,000 bytes, a hash that is not 64 lowercase hex characters, or
            // a missing file.
            if (source == null || source.NeedsReview || source.Length < 1 || source.Length > 1000000000L ||
                !Regex.IsMatch(source.Hash ?? "", "^[a-f0-9]{64}$") || !File.Exists(source.Path)) return false;
            try
            {
                FileInfo info = new FileInfo(source.Path);
                DateTime first = info.LastWriteTimeUtc;
                // Size and persisted write time must match the record before the costlier full
                // hash is computed.
                if (info.Length != source.Length ||
                    !SourceMetadata.SamePersistedWriteTime(first, source.ModifiedUtc)) return false;
                string h;
                using (FileStream file = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create()) h = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                // After hashing, existence, length and write time are rechecked against the
                // pre-hash values, so a file rewritten during hashing fails. IO and permission
                // errors yield false instead of throwing.
                info.Refresh();
                return h == source.Hash && info.Exists && info.Length == source.Length && info.LastWriteTimeUtc == first;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public async Task UploadAsync(InstagramPublishingGrant grant, InstagramContainer container, Video source, CancellationToken ct)
        {
            // Grant, container id, upload URI, workspace ownership and source hash are all checked
            // before the file is opened.
            Grant(grant);
            Id(container.ContainerId);
            Uri upload = new Uri(container.UploadUri);
            ValidateUploadUri(upload, container.ContainerId);
            if (source.WorkspaceId != workspace || !VerifySource(source)) throw new InvalidOperationException("The reviewed local source no longer matches its full SHA256.");
            AccountHttpReply r;
            // FileShare.Read lets other readers in but not writers while the bytes stream. The
            // recorded length is what the transport is told to send.
            using (FileStream file = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                r = await binary.UploadAsync(upload, grant.Token, file, source.Length, ct).ConfigureAwait(false);
            // A null or non-2xx reply does not prove nothing arrived, so the caller is told to
            // poll the container instead of resending.
            if (r == null || r.StatusCode < 200 || r.StatusCode >= 300) throw new InvalidOperationException("The Instagram byte transfer is uncertain; poll this container without resending.");
            // Rehashing after transfer catches a file that changed mid-upload; by then the
            // container may already hold those bytes.
            if (!VerifySource(source)) throw new InvalidOperationException("The source changed around upload. Reconcile this exact container; do not create another.");
        }

        public async Task<InstagramPublicationObservation> ReadContainerAsync(InstagramPublishingGrant grant, string container, CancellationToken ct)
        {
            Id(container);
            // The echoed id must equal the requested container; a missing status_code becomes
            // "UNKNOWN".
            Dictionary<string, object> d = await Request("GET", container + "?fields=id,status_code", grant, null, ct).ConfigureAwait(false);
            if (Text(d, "id") != container) throw new InvalidOperationException("Instagram returned another container.");
            return new InstagramPublicationObservation { WorkspaceId = workspace, InstagramId = instagram, ContainerId = container,
                Status = Text(d, "status_code") ?? "UNKNOWN", ObservedUtc = clock() };
        }

        internal Task<MetaReadCollection<MetaObservedPost>> ReadBrowserFeedAsync(InstagramPublishingGrant grant,
                                                                                  CancellationToken ct)
        {
            Grant(grant);
            return new MetaReadService(control, version, 20).InstagramMediaAsync(
                new MetaReadIdentity { InstagramId = instagram }, grant.Token, ct);
        }

        internal async Task CheckRecoveryFeedAsync(InstagramPublishingGrant grant, InstagramJobRequest request,
                                                   CancellationToken ct)
        {
            Grant(grant);
            MetaReadCollection<MetaObservedPost> feed = await new MetaReadService(control, version, 20)
                .InstagramMediaAsync(new MetaReadIdentity { InstagramId = instagram }, grant.Token, ct).ConfigureAwait(false);
            // Any incomplete, truncated or unavailable read aborts, because an unseen item could
            // be an earlier delivery of this reel.
            if (!feed.Complete || feed.Truncated || feed.UnavailableReason != null || feed.Items == null)
                throw new InvalidOperationException("Instagram could not return a complete published feed to check for this reel.");
            foreach (MetaObservedPost post in feed.Items)
            {
                // An item from another account or without a publish time throws rather than being
                // skipped.
                if (post.AccountId != instagram || !post.PublishedUtc.HasValue)
                    throw new InvalidOperationException("Instagram could not verify the account and posting time of every returned item.");
                // Posts published more than one minute before TargetUtc are ignored: with a 12:00
                // target, 11:58:30 is skipped and 11:59:30 is examined.
                if (post.PublishedUtc.Value < request.TargetUtc.AddMinutes(-1)) continue;
                // Only a recent post whose caption is non-blank and differs (trimmed,
                // case-insensitive) is ruled out. A recent blank-caption or matching post blocks
                // republishing.
                if (!string.IsNullOrWhiteSpace(post.Caption) &&
                    !string.Equals((request.Caption ?? "").Trim(), post.Caption.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                throw new InvalidOperationException("A recent Instagram post could be this reel. Check its delivery before publishing again.");
            }
        }

        public async Task<InstagramPublicationObservation> ReadPublishedAsync(InstagramPublishingGrant grant, string container, string remote, CancellationToken ct)
        {
            Id(remote);
            // Only the first page of up to 100 items is searched; an id absent from it yields
            // NeedsVerification, not an exception.
            const string fields = "fields=id&limit=100";
            Dictionary<string, object> d = await Request("GET",
                instagram + "/media?" + fields, grant, null, ct).ConfigureAwait(false);
            // A missing or non-list "data" value is treated as an empty feed.
            var data = d.TryGetValue("data", out object raw) && raw is IEnumerable ? ((IEnumerable)raw).Cast<object>().OfType<Dictionary<string, object>>() : new Dictionary<string, object>[0];
            bool found = data.Any(row => Text(row, "id") == remote);
            return new InstagramPublicationObservation { WorkspaceId = workspace, InstagramId = instagram, ContainerId = container, RemoteId = remote,
                Status = found ? "Published" : "NeedsVerification", Verified = found, ObservedUtc = clock() };
        }

        public async Task<InstagramPublicationObservation> PublishDueAsync(InstagramPublishingGrant grant, string container,
            DateTime approvedUtc, CancellationToken ct, Action<string> recordRemoteId = null, bool publishNow = false,
            Action beforePublish = null)
        {
            Id(container);
            DateTime now = clock();
            // The window lasts 1 minute, or 30 with publishNow. With approval at 12:00, 12:00:40
            // is allowed and 12:01:10 is refused unless publishNow is set.
            DateTime deadline = approvedUtc.AddMinutes(publishNow ? 30 : 1);
            if (approvedUtc.Kind != DateTimeKind.Utc || now < approvedUtc || now > deadline)
                throw new InvalidOperationException("Instagram publication is permitted only inside its approved due window; missed releases are not caught up.");
            InstagramPublicationObservation o = await ReadContainerAsync(grant, container, ct).ConfigureAwait(false);
            // Only the exact status "FINISHED" allows publishing.
            if (o.Status != "FINISHED") throw new InvalidOperationException("Instagram has not finished processing this exact container.");
            // The clock is read again because the status read took time; no publish is sent once
            // the window has closed.
            now = clock();
            if (now < approvedUtc || now > deadline) throw new InvalidOperationException("The approved due window passed during verification. No publication was sent.");
            ct.ThrowIfCancellationRequested();
            // Cancellation and the beforePublish hook run only after every check has passed,
            // immediately before the publish POST.
            if (beforePublish != null) beforePublish();
            Dictionary<string, object> publish = null;
            InstagramApiFailure ambiguous = null;
            try
            {
                // Without a PageId, creation_id goes in a form body; with one, it goes in the
                // query string and no body is sent.
                bool legacyPage = string.IsNullOrEmpty(grant.PageId);
                string relative = instagram + "/media_publish" + (legacyPage ? "" : "?creation_id=" + container);
                publish = await Request("POST", relative, grant,
                    legacyPage ? "creation_id=" + container : null, ct).ConfigureAwait(false);
            }
            catch (InstagramApiFailure f)
            {
                // Only this one subcode is treated as an uncertain outcome; every other API
                // failure propagates unchanged.
                if (f.Subcode != 2207085) throw;
                ambiguous = f;
            }
            if (ambiguous != null)
            {
                InstagramPublicationObservation observed = null;
                try
                {
                    // Any error but cancellation is swallowed here, and the original failure is
                    // rethrown unless the container reads PUBLISHED. That observation carries no
                    // RemoteId.
                    observed = await ReadContainerAsync(grant, container, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { }
                if (observed == null || observed.Status != "PUBLISHED") throw ambiguous;
                observed.Verified = true;
                return observed;
            }
            // recordRemoteId receives the validated id before the feed check, so the id is kept
            // even if that read fails or misses it.
            string remote = Text(publish, "id"); Id(remote);
            if (recordRemoteId != null) recordRemoteId(remote);
            return await ReadPublishedAsync(grant, container, remote, ct).ConfigureAwait(false);
        }
    }
}
