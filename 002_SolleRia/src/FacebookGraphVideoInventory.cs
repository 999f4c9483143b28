/*
 * Reads a Facebook Page's Graph video edge page by page, turns each record into a schedule
 * observation, and judges whether one scheduled video can move to a new time. ReadAsync checks the
 * grant and has MetaReadService verify the selected Page. It then follows Graph paging only while
 * each next link and cursor match the request it built itself. Any failure other than cancellation
 * ends in a result with a blocker reason instead of an exception. ReadForCorrectionAsync fetches
 * the grant through the connection before calling ReadAsync. Assess is static and works on that
 * result only when it is fresh and matches the action's workspace and Page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>
    /// Bounded, read-only reader of a Page's Graph video edge. It issues no mutating request.
    /// Incomplete pagination and unreadable replies remain explicit blockers.
    /// </summary>
    public sealed class FacebookGraphVideoInventory
    {
        /// <summary>
        /// Sends every Graph request; it is also handed to MetaReadService, so Page verification
        /// goes through the same channel.
        /// </summary>
        private readonly IAccountTransport transport;
        /// <summary>
        /// Checked by the constructor to be v, one or two digits and .0; it forms part of each
        /// request URL and of the path a next link must have.
        /// </summary>
        private readonly string version;
        /// <summary>
        /// Caps on request rounds and on kept records; reaching either ends the read with an
        /// unknown-capacity reason and EdgeExhausted left false.
        /// </summary>
        private readonly int maxPages;
        private readonly int maxRecords;

        /// <summary>
        /// Returns the value under the key as invariant-culture text, or null when the dictionary,
        /// the key or the value is missing, so it can be chained after Child with no null checks.
        /// </summary>
        private static string Text(IDictionary<string, object> d, string key)
        {
            object value;
            return d != null && d.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Returns a nested JSON object, or null when the key is absent or its value is not an
        /// object, such as a string or an array.
        /// </summary>
        private static IDictionary<string, object> Child(IDictionary<string, object> d, string key)
        {
            object value;
            return d != null && d.TryGetValue(key, out value) ? value as IDictionary<string, object> : null;
        }

        /// <summary>
        /// Accepts only 1 to 40 ASCII digits; null is treated as empty and fails.
        /// </summary>
        private static bool Id(string id)
        {
            return Regex.IsMatch(id ?? "", "^[0-9]{1,40}$");
        }

        /// <summary>
        /// Converts Unix seconds to a UTC DateTime, or returns null. NumberStyles.None rejects
        /// signs, spaces and decimals, so "-5" or "1.5" give null. Zero and values at or above the
        /// upper bound also give null, which keeps AddSeconds in range.
        /// </summary>
        private static DateTime? Unix(object value)
        {
            if (value == null)
            {
                return null;
            }
            long seconds;
            if (!long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out seconds) ||
                seconds <= 0 || seconds >= 253402300800L)
            {
                return null;
            }
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }

        /// <summary>
        /// The defaults of 20 pages and 1000 records lie inside the accepted ranges of 1–40 and
        /// 1–2000. The version pattern rejects a leading zero or a nonzero minor part, so v0.0 and
        /// v5.1 both fail.
        /// </summary>
        public FacebookGraphVideoInventory(IAccountTransport transport, string version, int maxPages = 20, int maxRecords = 1000)
        {
            if (transport == null || !Regex.IsMatch(version ?? "", "^v[1-9][0-9]?\\.0$") ||
                maxPages < 1 || maxPages > 40 || maxRecords < 1 || maxRecords > 2000)
            {
                throw new ArgumentException("Use a bounded Graph video reader with a configured API version.");
            }
            this.transport = transport;
            this.version = version;
            this.maxPages = maxPages;
            this.maxRecords = maxRecords;
        }

        /// <summary>
        /// Reads only Facebook's Graph Page-video edge. It never invokes publishing or correction
        /// mutations, because this inventory supplies Fact evidence only.
        /// </summary>
        public async Task<FacebookGraphVideoInventoryResult> ReadAsync(
            string workspace,
            MetaPageGrant grant,
            System.Threading.CancellationToken cancellation)
        {
            // These checks run before the try, so a bad workspace or grant throws rather than
            // returning a blocked result.
            if (string.IsNullOrWhiteSpace(workspace) || workspace.Length > 128 ||
                workspace.Any(char.IsControl) ||
                grant == null || !Id(grant.PageId) ||
                string.IsNullOrWhiteSpace(grant.Token) ||
                !grant.HasContentCreationAccess)
            {
                throw new ArgumentException("Refresh the exact workspace Page publishing grant before reading correction capacity.");
            }
            // Built first so the catch and finally can still return it with the workspace and Page
            // set; videos added before a later failure stay in it.
            FacebookGraphVideoInventoryResult result = new FacebookGraphVideoInventoryResult
            {
                WorkspaceId = workspace,
                PageId = grant.PageId
            };
            // The edge path never changes, and every next link must point at this same path under
            // the configured version.
            string nextUrl = grant.PageId + "/videos";
            string expectedCursor = null;
            // Holds every after cursor seen so far; a cursor that comes back throws, so a looping
            // paging chain cannot use up all rounds on the same page.
            HashSet<string> cursors = new HashSet<string>();
            // Holds video ids across all pages; a repeated id throws and turns the whole read into
            // a blocker.
            HashSet<string> records = new HashSet<string>();
            try
            {
                // Capacity/conflict inventory must reflect the selected Page now, not a code-release constant.
                await new MetaReadService(transport, version, 20).VerifySelectedPageAsync(grant, cancellation).ConfigureAwait(false);
                // Each round sends exactly one GET. Leaving through the loop condition means
                // maxPages rounds were used without ever seeing an empty next link.
                for (int page = 0; page < maxPages; page++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // The URL is rebuilt from the fixed base, version, path and field list. Only
                    // the escaped cursor comes from the reply, so the next link itself is never
                    // fetched.
                    Uri uri = new Uri("https://graph.facebook.com/" + version + "/" + nextUrl +
                        "?fields=id,from,published,scheduled_publish_time,status&limit=50" +
                        (expectedCursor == null ? "" : "&after=" + Uri.EscapeDataString(expectedCursor)));
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("Authorization", "Bearer " + grant.Token);
                    AccountHttpReply reply = await transport.SendAsync("GET", uri, headers, null, cancellation).ConfigureAwait(false);
                    // A non-200 status, a missing body or a body over 65536 characters lands in
                    // the catch below as the blocker reason.
                    if (reply == null || reply.StatusCode != 200 || reply.Body == null || reply.Body.Length > 65536)
                    {
                        throw new InvalidOperationException();
                    }
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    serializer.MaxJsonLength = 65536;
                    // A top-level JSON value that is not an object yields null and fails the next
                    // check.
                    IDictionary<string, object> root = serializer.DeserializeObject(reply.Body) as IDictionary<string, object>;
                    object rawData;
                    // An error member, a missing or non-array data member, or more than 1000 items
                    // rejects the whole page.
                    if (root == null || root.ContainsKey("error") || !root.TryGetValue("data", out rawData) ||
                        !(rawData is System.Collections.IList) || ((System.Collections.IList)rawData).Count > 1000)
                    {
                        throw new InvalidOperationException();
                    }
                    foreach (object raw in (System.Collections.IList)rawData)
                    {
                        // Runs before each record, so with maxRecords at 1000 the 1001st record
                        // stops the read and the result holds exactly 1000 videos.
                        if (result.Videos.Count >= maxRecords)
                        {
                            result.Reason = "Graph video record limit reached; capacity remains unknown.";
                            return result;
                        }
                        IDictionary<string, object> record = raw as IDictionary<string, object>;
                        string id = Text(record, "id");
                        // Each record needs a numeric id not seen before, a from.id equal to the
                        // granted Page, and a real boolean published flag; a published value sent
                        // as a string fails the bool test.
                        if (record == null || !Id(id) || !records.Add(id) ||
                            Text(Child(record, "from"), "id") != grant.PageId || !record.TryGetValue("published", out var rawPublished) ||
                            !(rawPublished is bool))
                        {
                            throw new InvalidOperationException();
                        }
                        // A missing scheduled time and the value 0 both mean no schedule; any
                        // other value that Unix cannot convert throws.
                        record.TryGetValue("scheduled_publish_time", out var rawScheduled);
                        DateTime? scheduled = Unix(rawScheduled);
                        if (rawScheduled != null &&
                            Convert.ToString(rawScheduled, CultureInfo.InvariantCulture) != "0" && !scheduled.HasValue)
                        {
                            throw new InvalidOperationException();
                        }
                        string status = Text(Child(record, "status"), "video_status");
                        // Only these three video_status values mark a failure; a missing status
                        // gives null and does not.
                        bool failed = new[] { "error", "upload_failed", "expired" }.Contains(status);
                        // Status precedence is failure, then published, then scheduled, else
                        // Unplaced. For example, published false with a schedule of 0 and status
                        // ready yields Unplaced.
                        result.Videos.Add(new FacebookScheduleObservation
                        {
                            PageId = grant.PageId,
                            VideoId = id,
                            Published = (bool)rawPublished,
                            ScheduledUtc = scheduled,
                            Status = failed ? "Failed" : ((bool)rawPublished ? "Published" :
                                (scheduled.HasValue ? "Scheduled" : "Unplaced")),
                            ObservedUtc = DateTime.UtcNow
                        });
                    }
                    IDictionary<string, object> paging = Child(root, "paging");
                    // A paging member that is present but not an object throws; a missing one
                    // counts as the last page.
                    if (root.ContainsKey("paging") && paging == null)
                    {
                        throw new InvalidOperationException();
                    }
                    string next = Text(paging, "next");
                    // An empty or missing next link is the only path that sets EdgeExhausted.
                    if (string.IsNullOrEmpty(next))
                    {
                        result.EdgeExhausted = true;
                        result.Reason = "Graph Page video edge exhausted; native Facebook queue coverage remains unverified.";
                        return result;
                    }
                    Uri nextUri;
                    // The next link must be absolute https on graph.facebook.com port 443, with no
                    // user info or fragment, and with the same version and edge path as the
                    // request.
                    if (!Uri.TryCreate(next, UriKind.Absolute, out nextUri) ||
                        nextUri.Scheme != "https" || nextUri.Host != "graph.facebook.com" ||
                        nextUri.Port != 443 || nextUri.UserInfo != "" ||
                        nextUri.AbsolutePath != "/" + version + "/" + nextUrl || nextUri.Fragment != "")
                    {
                        throw new InvalidOperationException();
                    }
                    string cursor = Text(Child(paging, "cursors"), "after");
                    // The after cursor must be present, at most 2048 characters long, free of
                    // control characters, and new in this read.
                    if (string.IsNullOrEmpty(cursor) || cursor.Length > 2048 || cursor.Any(char.IsControl) ||
                        !cursors.Add(cursor))
                    {
                        throw new InvalidOperationException();
                    }
                    // Keeps query pairs whose unescaped name is after. Exactly one must exist, and
                    // its value, with + read as a space and then unescaped, must equal the paging
                    // cursor, so the link and the cursor agree.
                    string queryText = nextUri.Query.TrimStart('?');
                    string[] query = queryText.Split('&');
                    List<string[]> cursorMatches = query.Select(p => p.Split(new[] { '=' }, 2))
                        .Where(p => p.Length == 2 && Uri.UnescapeDataString(p[0]) == "after").ToList();
                    if (cursorMatches.Count != 1 || Uri.UnescapeDataString(cursorMatches[0][1].Replace('+', ' ')) != cursor)
                    {
                        throw new InvalidOperationException();
                    }
                    expectedCursor = cursor;
                }
                // Reached after maxPages rounds; the videos collected so far are returned.
                result.Reason = "Graph video page limit reached; capacity remains unknown.";
                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown instead of becoming a blocked result; finally still
                // stamps ObservedUtc.
                throw;
            }
            catch
            {
                // Provider bodies, cursors, and URLs may contain account data. Keep them out of the result.
                result.EdgeExhausted = false;
                // Every other exception, including JSON errors, the checks above and any failure
                // from Page verification, ends here with one fixed reason.
                result.Reason = "Graph video inventory could not be completely verified. No schedule changes were sent.";
                return result;
            }
            finally
            {
                // Runs on every exit, so Assess can judge freshness from this stamp.
                result.ObservedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Connection-owned, bounded schedule-capacity read. It issues no mutation and cannot be satisfied by
        /// a caller-supplied token or metadata from a different provider account.
        /// </summary>
        public async Task<FacebookGraphVideoInventoryResult> ReadForCorrectionAsync(
            MetaConnectionClient connection,
            UnifiedCorrectionAction action,
            System.Threading.CancellationToken cancellation)
        {
            if (connection == null || action == null || action.Platform != "Facebook" || action.Kind != "ScheduleUpdate")
            {
                throw new ArgumentException("An exact Facebook schedule correction is required.");
            }
            // The grant comes from the connection for the action's workspace, not from the caller,
            // and its Page must equal the action's account before any Graph read.
            MetaPageGrant grant = await connection.GetFacebookPublishingGrantAsync(action.WorkspaceId, cancellation).ConfigureAwait(false);
            if (grant.PageId != action.AccountId)
            {
                throw new InvalidOperationException("The correction Page no longer matches the connected account.");
            }
            return await ReadAsync(action.WorkspaceId, grant, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Reports a conflict when fresh evidence shows the target day full or the exact time
        /// taken. It reports capacity only when the edge is exhausted and every record is
        /// consistent, and returns unknown otherwise. Conflicts are checked before completeness
        /// because even a partial read can prove one.
        /// </summary>
        public static FacebookGraphCapacityResult Assess(
            FacebookGraphVideoInventoryResult inventory,
            UnifiedCorrectionAction action,
            string zone,
            DateTime now)
        {
            FacebookGraphCapacityResult unknown = new FacebookGraphCapacityResult
            {
                Reason = "Fresh complete Graph video evidence for this exact correction is required."
            };
            // Requires a matching workspace and Page, UTC clocks, an inventory stamped within (now
            // − 5 min, now + 1 min], old and new times both set in UTC, and a new time later than
            // now.
            if (inventory == null || action == null || action.Platform != "Facebook" || action.Kind != "ScheduleUpdate" ||
                inventory.WorkspaceId != action.WorkspaceId || inventory.PageId != action.AccountId ||
                inventory.Videos == null || now.Kind != DateTimeKind.Utc ||
                inventory.ObservedUtc.Kind != DateTimeKind.Utc || inventory.ObservedUtc <= now.AddMinutes(-5) ||
                inventory.ObservedUtc > now.AddMinutes(1) || !action.OldUtc.HasValue || !action.NewUtc.HasValue ||
                action.NewUtc.Value.Kind != DateTimeKind.Utc || action.OldUtc.Value.Kind != DateTimeKind.Utc ||
                action.NewUtc.Value <= now)
            {
                return unknown;
            }
            TimeZoneInfo timezone;
            // An unknown or invalid zone id gives the unknown result instead of an exception.
            try { timezone = TimeZoneInfo.FindSystemTimeZoneById(zone); }
            catch { return unknown; }
            // The target day is the local date of the new time, so two UTC times on one UTC date
            // can fall on different local days.
            DateTime day = TimeZoneInfo.ConvertTimeFromUtc(action.NewUtc.Value, timezone).Date;
            // Collects other fresh, unpublished videos scheduled on that local day, leaving out
            // the video being moved. An id whose copies disagree on the time is dropped, so only
            // unambiguous entries can prove a conflict.
            List<FacebookScheduleObservation> others = inventory.Videos
                .Where(v => v != null && v.PageId == inventory.PageId && Id(v.VideoId) && v.VideoId != action.RemoteId &&
                    v.Published == false && v.ScheduledUtc.HasValue && v.ScheduledUtc.Value.Kind == DateTimeKind.Utc &&
                    v.ObservedUtc.Kind == DateTimeKind.Utc &&
                    v.ObservedUtc > now.AddMinutes(-5) && v.ObservedUtc <= now.AddMinutes(1) &&
                    TimeZoneInfo.ConvertTimeFromUtc(v.ScheduledUtc.Value, timezone).Date == day)
                .GroupBy(v => v.VideoId)
                .Where(g => g.Select(v => v.ScheduledUtc).Distinct().Count() == 1)
                .Select(g => g.First())
                .ToList();
            // Two others on the day, or one at exactly the new time, is a confirmed conflict. For
            // example, one other at 09:00 with a new time of 15:00 falls through.
            if (others.Count >= 2 || others.Any(v => v.ScheduledUtc == action.NewUtc.Value))
            {
                return new FacebookGraphCapacityResult
                {
                    ConfirmedConflict = true,
                    OtherScheduledVideos = others.Count,
                    Reason = "The Graph-video target day is full or the exact time is occupied."
                };
            }
            // Without an exhausted edge, the absence of other videos proves nothing.
            if (!inventory.EdgeExhausted) return unknown;
            // A target day of today or earlier in the zone stays unknown.
            if (day <= TimeZoneInfo.ConvertTimeFromUtc(now, timezone).Date)
            {
                unknown.Reason = "Today's published-video release times are not established by this Graph inventory.";
                return unknown;
            }
            // One stale, foreign or incomplete record, or any duplicate id, makes the whole answer
            // unknown.
            if (inventory.Videos.Any(v => v == null || v.PageId != inventory.PageId || !v.Published.HasValue ||
                    (!v.Published.Value && (!v.ScheduledUtc.HasValue || v.ScheduledUtc.Value.Kind != DateTimeKind.Utc)) ||
                    v.ObservedUtc.Kind != DateTimeKind.Utc ||
                    v.ObservedUtc <= now.AddMinutes(-5) || v.ObservedUtc > now.AddMinutes(1)) ||
                inventory.Videos.Select(v => v.VideoId).Distinct().Count() != inventory.Videos.Count)
            {
                return unknown;
            }
            // SingleOrDefault cannot throw here because the previous check ruled out duplicate
            // ids.
            FacebookScheduleObservation exact = inventory.Videos.SingleOrDefault(v => v.VideoId == action.RemoteId);
            // The video being moved must still be unpublished, not failed, and scheduled at
            // exactly the old time.
            if (exact == null || exact.Published != false || exact.Status == "Failed" ||
                exact.ScheduledUtc != action.OldUtc)
            {
                unknown.Reason = "The exact old Graph video schedule changed or is absent.";
                return unknown;
            }
            // ScheduledUtc has a value here because the validation above required one on every
            // unpublished record.
            List<FacebookScheduleObservation> scheduled = inventory.Videos
                .Where(v => v.VideoId != action.RemoteId && v.Published == false &&
                    TimeZoneInfo.ConvertTimeFromUtc(v.ScheduledUtc.Value, timezone).Date == day)
                .ToList();
            // For example, one other video at a different time gives true with
            // OtherScheduledVideos set to 1.
            bool has = scheduled.Count < 2 && !scheduled.Any(v => v.ScheduledUtc == action.NewUtc.Value);
            return new FacebookGraphCapacityResult
            {
                GraphScopeHasCapacity = has,
                OtherScheduledVideos = scheduled.Count,
                Reason = has
                    ? "Graph-video target capacity is available. Native Facebook coverage and same-media associations still require verification before correction."
                    : "The Graph-video target day is full or the exact time is occupied."
            };
        }
    }
}
