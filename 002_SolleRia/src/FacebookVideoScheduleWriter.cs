/*
 * Reads and changes the scheduled publish time of a Page-owned Facebook video through the Graph
 * API, using an injected transport. Each public call checks that the id is numeric and validates
 * the grant, both locally and through MetaReadService. It then reads the node and requires its id
 * and from.id to match exactly. Request turns every failed exchange into
 * FacebookScheduleWriteException, whose flag tells whether an edit may already have reached Graph.
 * RescheduleAsync runs one edit at a time per instance: it reads, compares against the reviewed
 * time, calls beforeDispatch, posts the new time, and reads back. The other public methods map an
 * unpublished Page post to its single attached video or return a facebook.com permalink.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    // An atomic, schema-bound future-only schedule writer for the exact persisted Page/video pair.
    public sealed class FacebookVideoScheduleWriter
    {
        /// <summary>
        /// A new serializer is built per call, with a 65536-character limit that matches the
        /// reply-body cap in Request.
        /// </summary>
        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 65536 };
        }

        /// <summary>
        /// Returns null when the dictionary is null or lacks the key, so a missing field simply
        /// fails the equality checks callers make against expected ids.
        /// </summary>
        private static string Text(Dictionary<string, object> d, string k)
        {
            object v;
            return d == null || !d.TryGetValue(k, out v) ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only 1 to 40 ASCII digits pass; null is treated as empty and rejected, so "12345" passes
        /// while "" or "123_45" throws.
        /// </summary>
        private static void Id(string id)
        {
            if (!Regex.IsMatch(id ?? "", "^[0-9]{1,40}$"))
                throw new ArgumentException("Use a verified numeric Graph video identity.");
        }

        private readonly IAccountTransport transport;
        private readonly string version;
        /// <summary>
        /// One slot, taken only by RescheduleAsync, so two edits on this instance cannot interleave
        /// their read, write and readback; plain reads do not wait on it.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The version must be "v", one or two digits without a leading zero, then ".0": "v19.0"
        /// passes, "v0.0" and "v19.1" throw.
        /// </summary>
        public FacebookVideoScheduleWriter(IAccountTransport jsonTransport, string graphVersion)
        {
            if (jsonTransport == null || !Regex.IsMatch(graphVersion ?? "", "^v[1-9][0-9]?\\.0$"))
                throw new ArgumentException("A JSON Meta transport and configured Graph version are required.");
            transport = jsonTransport;
            version = graphVersion;
        }

        /// <summary>
        /// A positive digit string under the upper bound is read as Unix seconds, so "60" yields
        /// one minute past the epoch in UTC.
        /// </summary>
        private static DateTime? Time(string raw)
        {
            long seconds;
            if (long.TryParse(raw, out seconds) && seconds > 0 && seconds < 253402300800L)
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds((double)seconds);
            DateTime parsed;
            // Text timestamps are accepted only with a trailing Z or an explicit offset such as
            // +02:00 or +0200, so a zone-less string is never read as local time; the result is
            // converted to UTC.
            if (raw != null && (raw.EndsWith("Z") || Regex.IsMatch(raw, "[+-][0-9]{2}:?[0-9]{2}$")) &&
                DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            // Null, "0", negatives and zone-less text all yield null, which callers treat as
            // having no schedule.
            return null;
        }

        /// <summary>
        /// uncertain only chooses the message and is copied onto the exception; RescheduleAsync
        /// passes true for its POST alone, marking that the edit's outcome may be unknown.
        /// </summary>
        private async Task<Dictionary<string, object>> Request(
            string method, string relative, MetaPageGrant grant, object body, bool uncertain, CancellationToken ct)
        {
            AccountHttpReply reply = null;
            Dictionary<string, object> payload = null;
            try
            {
                reply = await transport.SendAsync(method, new Uri("https://graph.facebook.com/" + version + "/" + relative),
                    new Dictionary<string, string> { { "Authorization", "Bearer " + grant.Token } },
                    body == null ? null : Json().Serialize(body), ct).ConfigureAwait(false);
                // A body over 65536 characters, or one that is not a JSON object, leaves payload
                // null and fails the check below.
                payload = reply == null || reply.Body == null || reply.Body.Length > 65536 ? null
                    : Json().DeserializeObject(reply.Body) as Dictionary<string, object>;
                // A 2xx reply that still carries an "error" object is rejected as well.
                if (reply == null || reply.StatusCode < 200 || reply.StatusCode >= 300 ||
                    payload == null || payload.ContainsKey("error"))
                    throw new FacebookScheduleWriteException(uncertain
                        ? "Facebook did not confirm this edit. Read the existing video before any retry."
                        : "Facebook could not verify this Page-owned video. Check permission, login and the real Graph video ID.",
                        uncertain);
                return payload;
            }
            catch (FacebookScheduleWriteException) { throw; }
            catch
            {
                // Any other failure, including transport errors, JSON parse errors and
                // cancellation, is rewrapped so callers see a single exception type; the exception
                // built above passes through the earlier clause unchanged.
                throw new FacebookScheduleWriteException(uncertain
                    ? "The schedule edit outcome is unknown. Do not resend before reconciliation."
                    : "The Facebook video could not be read; no edit was sent.", uncertain);
            }
        }

        /// <summary>
        /// The cheap local checks run before the network verification, so an empty token or missing
        /// content-creation access never causes a Graph call.
        /// </summary>
        private async Task ValidateGrant(MetaPageGrant grant, CancellationToken ct)
        {
            if (grant == null || String.IsNullOrWhiteSpace(grant.Token) || !grant.HasContentCreationAccess)
                throw new InvalidOperationException("Refresh the selected Page's publishing grant first.");
            Id(grant.PageId);
            await new MetaReadService(transport, version, 20).VerifySelectedPageAsync(grant, ct).ConfigureAwait(false);
        }

        private async Task<FacebookScheduleObservation> ReadNode(
            MetaPageGrant grant, string videoId, CancellationToken ct)
        {
            var node = await Request("GET", videoId + "?fields=id,from,published,scheduled_publish_time,status", grant, null, false, ct).ConfigureAwait(false);
            // If from is missing or is not an object, owner is null, Text returns null and the
            // ownership check fails.
            var owner = node.TryGetValue("from", out object f) ? f as Dictionary<string, object> : null;
            if (Text(node, "id") != videoId || Text(owner, "id") != grant.PageId)
                throw new FacebookScheduleWriteException("The video does not freshly verify ownership by the selected Page.", false);
            // Published is set only when Graph returns a real boolean; otherwise it stays null,
            // and callers that require Published == false reject it.
            bool? published = node.TryGetValue("published", out object pv) && pv is bool ? (bool?)pv : null;
            bool failed = false;
            if (node.TryGetValue("status", out object sv) && sv is Dictionary<string, object> status)
            {
                string state = Text(status, "video_status");
                failed = state == "error" || state == "upload_failed" || state == "expired";
            }
            var o = new FacebookScheduleObservation
            {
                VideoId = videoId,
                PageId = grant.PageId,
                Published = published,
                ScheduledUtc = Time(Text(node, "scheduled_publish_time")),
                ObservedUtc = DateTime.UtcNow,
                Status = failed ? "Failed" : (published == true ? "Published" : "Observed"),
            };
            return o;
        }

        public async Task<FacebookScheduleObservation> ReadAsync(MetaPageGrant grant, string videoId, CancellationToken ct)
        {
            // The id is checked before grant validation, so a malformed id throws
            // ArgumentException without any network call.
            Id(videoId);
            await ValidateGrant(grant, ct).ConfigureAwait(false);
            return await ReadNode(grant, videoId, ct).ConfigureAwait(false);
        }

    // Resolve only Graph's exact post->global-video relation. No title/date matching.
    public async Task<FacebookScheduleObservation> ResolveScheduledPostVideoAsync(
        MetaPageGrant grant, string postId, CancellationToken ct)
        {
            if (grant == null) throw new ArgumentNullException("grant");
            Id(grant.PageId);
            // For page 111, post ids "111_222" and "222" both become exact "111_222"; "999_222"
            // keeps its underscore and fails Id.
            string prefix = grant.PageId + "_";
            string local = postId != null && postId.StartsWith(prefix, StringComparison.Ordinal)
                ? postId.Substring(prefix.Length) : postId;
            Id(local); string exact = prefix + local;
            await ValidateGrant(grant, ct).ConfigureAwait(false);
            var node = await Request("GET", exact + "?fields=id,from,is_published,scheduled_publish_time,attachments{target{id}}", grant, null, false, ct).ConfigureAwait(false);
            var owner = node.TryGetValue("from", out object f) ? f as Dictionary<string, object> : null;
            // is_published must be present, must be a boolean and must be false.
            if (Text(node, "id") != exact || Text(owner, "id") != grant.PageId ||
                !node.TryGetValue("is_published", out object pv) || !(pv is bool) || (bool)pv)
                throw new FacebookScheduleWriteException("The exact unpublished Page post was not verified.", false);
            DateTime? scheduled = Time(Text(node, "scheduled_publish_time"));
            var attachments = node.TryGetValue("attachments", out object ao)
                ? ao as Dictionary<string, object> : null;
            var paging = attachments != null && attachments.TryGetValue("paging", out object po)
                ? po as Dictionary<string, object> : null;
            var data = attachments != null && attachments.TryGetValue("data", out object dv)
                ? dv as System.Collections.IEnumerable : null;
            // Rows that are not objects become null entries and fail the single-row check.
            var rows = (data == null ? new List<Dictionary<string, object>>()
                : System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Cast<object>(data),
                        row => row as Dictionary<string, object>)));
            // Exactly one attachment, a schedule time and no next page are required, so a
            // truncated attachment list is never treated as complete.
            if (!scheduled.HasValue || rows.Count != 1 || rows[0] == null ||
                !String.IsNullOrEmpty(Text(paging, "next")))
                throw new FacebookScheduleWriteException("This post does not identify one complete scheduled video attachment.", false);
            var target = rows[0].TryGetValue("target", out object tg) ? tg as Dictionary<string, object> : null;
            // A missing target yields a null id, which Id rejects.
            string videoId = Text(target, "id"); Id(videoId);
            var video = await ReadNode(grant, videoId, ct).ConfigureAwait(false);
            // The video must match the post: unpublished, not failed and scheduled at the same
            // instant.
            if (video.Published != false ||
                video.Status == "Failed" || video.ScheduledUtc != scheduled)
                throw new FacebookScheduleWriteException("The attached video does not match this post's unpublished schedule.", false);
            return video;
        }

        // Resolve only the documented, read-only permalink field.
        public async Task<string> ReadCanonicalVideoLinkAsync(MetaPageGrant grant, string videoId, CancellationToken ct)
        {
            Id(videoId);
            await ValidateGrant(grant, ct).ConfigureAwait(false);
            var node = await Request("GET", videoId + "?fields=id,from,permalink_url", grant, null, false, ct).ConfigureAwait(false);
            var owner = node.TryGetValue("from", out object fv) ? fv as Dictionary<string, object> : null;
            string link = Text(node, "permalink_url");
            // Only single-slash relative permalinks get the facebook.com origin; "//" forms and
            // backslashes are left as they are for the check below.
            if (link != null && link.StartsWith("/", StringComparison.Ordinal) &&
                !link.StartsWith("//", StringComparison.Ordinal) && !link.Contains("\\")) link = "https://www.facebook.com" + link;
            Uri u;
            if (Text(node, "id") != videoId || Text(owner, "id") != grant.PageId ||
                !Uri.TryCreate(link, UriKind.Absolute, out u) || u.Scheme != "https" || !u.IsDefaultPort ||
                u.UserInfo != "" || (u.Host != "facebook.com" && u.Host != "www.facebook.com"))
                throw new FacebookScheduleWriteException("Facebook did not provide an exact Page-owned video link.", false);
            // Only the path is kept; any query or fragment is dropped.
            return u.GetLeftPart(UriPartial.Path);
        }

        public async Task<FacebookScheduleObservation> RescheduleAsync(
            MetaPageGrant grant, string videoId, DateTime expectedCurrentUtc,
            DateTime targetUtc, Action beforeDispatch, CancellationToken ct)
        {
            if (beforeDispatch == null) throw new ArgumentNullException("beforeDispatch", "Persist a durable operation claim before dispatch.");
            Id(videoId);
            // Both times must be UTC and the target must fall on a whole second, 30 minutes to 28
            // days ahead; a target ending in .5 seconds is rejected.
            if (expectedCurrentUtc.Kind != DateTimeKind.Utc || targetUtc.Kind != DateTimeKind.Utc ||
                targetUtc.Ticks % TimeSpan.TicksPerSecond != 0 ||
                targetUtc < DateTime.UtcNow.AddMinutes(30) || targetUtc > DateTime.UtcNow.AddDays(28) ||
                expectedCurrentUtc <= DateTime.UtcNow)
                throw new ArgumentException("Review explicit future UTC times. The app uses a conservative 30-minute to 28-day target window.");
            // The gate is taken only after argument checks and is always released in finally.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await ValidateGrant(grant, ct).ConfigureAwait(false);
                var before = await ReadNode(grant, videoId, ct).ConfigureAwait(false);
                // A schedule that no longer matches the reviewed expectedCurrentUtc stops the edit
                // before anything is sent.
                if ((before.Published != false || before.ScheduledUtc != expectedCurrentUtc ||
                     before.Status == "Failed"))
                    throw new FacebookScheduleWriteException("The current unpublished schedule differs from the reviewed plan. Refresh before editing.", false);
                // When nothing changes, the method returns before beforeDispatch is called, so no
                // claim is persisted and nothing is posted.
                if (targetUtc == expectedCurrentUtc) return before;
                // This is the last cancellation point; from here on, failures carry uncertain =
                // true because the edit may already have been sent.
                ct.ThrowIfCancellationRequested();
                // A durable operation claim is persisted before Graph is called.
                beforeDispatch();
                // Exact whole seconds, because the target was checked to have no sub-second ticks.
                long unix = (long)(targetUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                var reply = await Request("POST", videoId, grant, new {
                    scheduled_publish_time = unix,
                }, true, ct).ConfigureAwait(false);
                // Either success == true or an echoed video id counts as acknowledgment.
                bool unsafeReplyDetail = reply.TryGetValue("success", out object sv) && sv is bool && (bool)sv;
                if (!unsafeReplyDetail && Text(reply, "id") != videoId)
                    throw new FacebookScheduleWriteException("Facebook did not acknowledge the edit. Reconcile without resending.", true);
                FacebookScheduleObservation after;
                try
                {
                    // The post-write readback is authoritative.
                    after = await ReadNode(grant, videoId, ct).ConfigureAwait(false);
                }
                catch { throw new FacebookScheduleWriteException("Edit sent, but its readback is unavailable. Reconcile without resending.", true); }
                // The readback must show exactly the target time; any difference is reported as
                // uncertain rather than retried.
                if ((after.Published != false || after.ScheduledUtc != targetUtc ||
                     after.Status == "Failed"))
                    throw new FacebookScheduleWriteException("Edit sent, but the exact future schedule is not verified. Do not resend automatically.", true);
                // The status is upgraded only after the readback has matched.
                after.Status = "Verified scheduled";
                return after;
            }
            finally { gate.Release(); }
        }
    }
}
