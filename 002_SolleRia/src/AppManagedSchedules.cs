/*
 * Checks stored schedule requests against their IDs by re-hashing each request in a few accepted
 * JSON shapes, and turns pending local Instagram and TikTok jobs into calendar items.
 * MatchesStoredRequest normalizes a copy of the request and passes it to MatchesFieldOrders, which
 * tries two key orders. StoredRequestHashesMatch runs that check over every job in a raw JSON
 * document. Read filters each platform's local jobs to the workspace and account and labels them
 * through CalendarStatus. TikTokAccount resolves the open ID that Read's TikTok branch takes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace SolleRia {
    public static class AppManagedSchedules {
        /// <summary>
        /// Returns false without hashing when the ID is blank or the request has no Source object.
        /// The request is copied, and the Source is copied before any key is dropped, so removing
        /// flags and replacing Source never changes the caller's dictionaries.
        /// </summary>
        internal static bool MatchesStoredRequest(string id, Dictionary<string, object> savedRequest) {
            if (savedRequest == null || string.IsNullOrWhiteSpace(id) || !savedRequest.ContainsKey("Source")) return false;
            var source = savedRequest["Source"] as Dictionary<string, object>;
            if (source == null) return false;
            var json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
            var request = new Dictionary<string, object>(savedRequest);
            // For example, a request holding PublishNow=false is hashed as if the key were absent,
            // while PublishNow=true stays and must appear in the hashed JSON.
            foreach (var legacyDefault in new[] { "AnotherCopyAcknowledged", "PublishNow" }) {
                object value;
                // An ignored current flag is omitted by the complete digest but
                // serialized explicitly by legacy writers. The current value
                // domain admits only false for this flag, so only false has a
                // second canonical representation.
                if (request.TryGetValue(legacyDefault, out value) && Equals(value, false)) request.Remove(legacyDefault);
            }
            // The Source is first tried exactly as stored, and the reduced legacy shape is tried
            // only when neither key order matches.
            if (MatchesFieldOrders(id, request, source, json)) return true;
            // The app abstraction changed after some records were persisted,
            // adding Source state that did not select the remote caption or
            // media. Match only when precisely this abstraction state is absent,
            // so this never legitimizes a changed caption digest or additional
            // source-selection data.
            object removed, captionSource, captionDigest;
            // All three keys must be present with exactly these values: RemovedFromLibrary false
            // and both caption fields null. A missing key or any other value returns false rather
            // than trying the reduced shape.
            if (!source.TryGetValue("RemovedFromLibrary", out removed) || !Equals(removed, false) ||
                !source.TryGetValue("CaptionSource", out captionSource) || captionSource != null ||
                !source.TryGetValue("CaptionSourceDigest", out captionDigest) || captionDigest != null) return false;
            var legacySource = new Dictionary<string, object>(source);
            legacySource.Remove("RemovedFromLibrary");
            legacySource.Remove("CaptionSource");
            legacySource.Remove("CaptionSourceDigest");
            return MatchesFieldOrders(id, request, legacySource, json);
        }

        /// <summary>
        /// Assigns Source into the request it is given, so callers pass a private copy. The first
        /// attempt serializes in the dictionaries' own order. The second sorts the request and its
        /// Source by ordinal key, while values nested below Source keep their order in both
        /// attempts.
        /// </summary>
        static bool MatchesFieldOrders(string id, Dictionary<string, object> request, Dictionary<string, object> source, JavaScriptSerializer json) {
            request["Source"] = source;
            if (id == UnifiedScheduleCorrection.Hash(json.Serialize(request))) return true;
            // Ordinal sorting compares character codes, so "PublishNow" comes before "Source" and
            // every uppercase-initial key comes before any lowercase one.
            request["Source"] = source.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value);
            // This relies on the new dictionaries enumerating in the order they were filled,
            // because that enumeration is what the serializer writes.
            var canonical = request.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value);
            return id == UnifiedScheduleCorrection.Hash(json.Serialize(canonical));
        }

        // Legacy IDs hashed the live request object; current records hash the
        // exact stored JSON bytes. Prove this independently of deserialization.
        internal static bool StoredRequestHashesMatch(string raw) {
            var json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
            var root = json.Deserialize<Dictionary<string, object>>(raw);
            // The first job whose ID does not match returns false, and an empty Jobs list returns
            // true. A missing Jobs or Id key, or a job that is not a JSON object, throws instead.
            // A Request that is not an object becomes null and fails the match.
            foreach (Dictionary<string, object> job in (IList)root["Jobs"]) if (!MatchesStoredRequest((string)job["Id"], job["Request"] as Dictionary<string, object>)) return false;
            return true;
        }

        /// <summary>
        /// Instagram items are added only when meta carries an Instagram ID, and TikTok items only
        /// when an open ID is given, so passing neither returns an empty list. Cancelled and
        /// Published jobs are skipped.
        /// </summary>
        public static List<WorkspaceScheduleItem> Read(string workspace, MetaReadIdentity meta, string tikTokOpenId) {
            var items = new List<WorkspaceScheduleItem>();
            // One timestamp is taken so that every item from this read carries the same
            // ObservedUtc.
            var now = DateTime.UtcNow;
            // Local journals are authoritative enough to show immediately while
            // approving or uploading remotely. They are explicitly Partial and
            // unverified; treating them as native evidence would violate AC11/AC52.
            if (meta != null && !string.IsNullOrWhiteSpace(meta.InstagramId)) {
                var repository = new InstagramLocalJobRepository(Path.Combine(Store.DataDirectory, "instagram-local-jobs"));
                // Each job is rechecked against the workspace and account even though the
                // repository is read per workspace. The appjob: and source-sha256: prefixes mark
                // the keys as coming from a local operation and a source hash. Title falls back to
                // the source Name when no title is set.
                foreach (var job in repository.ReadForDisplay(workspace).Where(j => j.Request.WorkspaceId == workspace && j.Request.InstagramId == meta.InstagramId && j.Status != "Cancelled" && j.Status != "Published"))
                    items.Add(new WorkspaceScheduleItem {
                        WorkspaceId=workspace,
                        Platform="Instagram",
                        HiddenFromCalendar = job.HiddenFromCalendar,
                        AccountId=meta.InstagramId,
                        RemoteId="appjob:" + job.Request.OperationId,
                        ObservationKey = "source-sha256:" + job.Request.Source.Hash,
                        Title=job.Request.Source.Title ?? job.Request.Source.Name,
                        PublishNow=job.Request.PublishNow,
                        Status=CalendarStatus(job.Status, job.Message),
                        Provenance="app-job",
                        ScheduledUtc=job.Request.TargetUtc,
                        ObservedUtc=now,
                        Partial=true,
                        Verified=false
                    });
            }
            if (!string.IsNullOrWhiteSpace(tikTokOpenId)) {
                var repository = new TikTokLocalJobRepository(Path.Combine(Store.DataDirectory, "tiktok-local-jobs"));
                // Same mapping as the Instagram branch, except that the account is matched by the
                // TikTok open ID.
                foreach (var job in repository.ReadForDisplay(workspace).Where(j => j.Request.WorkspaceId == workspace && j.Request.OpenId == tikTokOpenId && j.Status != "Cancelled" && j.Status != "Published"))
                    items.Add(new WorkspaceScheduleItem {
                        WorkspaceId=workspace,
                        Platform="TikTok",
                        HiddenFromCalendar = job.HiddenFromCalendar,
                        AccountId=tikTokOpenId,
                        RemoteId="appjob:" + job.Request.OperationId,
                        ObservationKey = "source-sha256:" + job.Request.Source.Hash,
                        Title=job.Request.Source.Title ?? job.Request.Source.Name,
                        PublishNow=job.Request.PublishNow,
                        Status=CalendarStatus(job.Status, job.Message),
                        Provenance="app-job",
                        ScheduledUtc=job.Request.TargetUtc,
                        ObservedUtc=now,
                        Partial=true,
                        Verified=false
                    });
            }
            return items;
        }

        /// <summary>
        /// Maps job statuses to calendar labels, and any unrecognized status passes through
        /// unchanged. NeedsAttention becomes Missed posting when the message contains one of the
        /// phrases in any letter case. For example, "The Due Window Passed" gives Missed posting,
        /// while a null message gives Needs attention.
        /// </summary>
        public static string CalendarStatus(string status, string message) {
            if (status == "AppScheduled") return "App scheduled";
            if (status == "NeedsVerification") return "Needs verification";
            if (status == "NeedsAttention") {
                var reason = message ?? "";
                if (new[] { "release was missed", "missed the approved release window", "due window was missed", "due window passed" }.Any(text => reason.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)) return "Missed posting";
                return "Needs attention";
            }
            return status;
        }

        /// <summary>
        /// Builds a connection client for the workspace's configured broker origin and returns the
        /// open ID of its identity, or null when GetIdentity returns none.
        /// </summary>
        public static string TikTokAccount(string workspace) {
            var client = new TikTokConnectionClient(new TikTokConnectionConfig { BrokerOrigin = TikTokConnectionSettings.Load(workspace) }, Path.Combine(Store.DataDirectory, "tiktok-connections"), new MetaBrokerHttpTransport(), _ => false);
            var identity = client.GetIdentity(workspace);
            return identity == null ? null : identity.OpenId;
        }
    }
}
