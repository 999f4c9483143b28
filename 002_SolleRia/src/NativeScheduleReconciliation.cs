/*
 * Reconciles cached native schedule batches with later platform observations. FromCache is the
 * entry point: for TikTok it first replays completed replacement records through
 * ApplyCompletedReplacements, then for Facebook, Instagram and TikTok it loads the cached
 * published listing and passes its ids to Apply, which promotes matching items to Published on a
 * copy. MarkMissingFacebookSchedules instead edits a batch's items in place against a Meta
 * scheduled-posts snapshot, using ReadFacebookQueueIds to collect ids. CompletedReplacementSource
 * answers a single-item question from the same replacement records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolleRia {
    // Pure Windows-local reconciliation of durable native observations. It never guesses when a platform
    // listing state, identity, workspace, account, or UTC observation time is missing or contradictory.
    public static class NativeScheduleReconciliation {
        /// <summary>
        /// Returns true only when at least one item changed; batch workspace, platform and snapshot
        /// page must all agree, otherwise nothing is touched.
        /// </summary>
        public static bool MarkMissingFacebookSchedules(NativeScheduleBatch batch, string workspace, MetaReadSnapshot snapshot, MetaReadSnapshot previous = null) {
            if (batch == null || batch.WorkspaceId != workspace || batch.Platform != "Facebook" || snapshot == null
                || snapshot.Identity == null || snapshot.Identity.PageId != batch.AccountId) {
                return false;
            }
            var query = snapshot.FacebookScheduled;
            // A partial, truncated or unavailable queue listing cannot prove absence, so it stops
            // reconciliation before any item changes.
            if (query == null || !query.Complete || query.Truncated || query.Items == null || !string.IsNullOrEmpty(query.UnavailableReason)) {
                return false;
            }
            var present = new HashSet<string>();
            var ambiguousTimes = new HashSet<DateTime>();
            // present collects every id the queue names; ambiguousTimes holds scheduled times of
            // queue posts whose permalink yields no reel or video id.
            if (!ReadFacebookQueueIds(query, batch.AccountId, present, ambiguousTimes)) return false;
            var recent = new HashSet<string>();
            // An older complete snapshot for the same page can confirm sightings the current one
            // no longer shows; if it fails to read, recent is cleared because ReadFacebookQueueIds
            // may have added ids before failing.
            if (previous != null && previous.Identity != null && previous.Identity.PageId == batch.AccountId
                && previous.ObservedUtc < snapshot.ObservedUtc
                && previous.FacebookScheduled != null && previous.FacebookScheduled.Complete && !previous.FacebookScheduled.Truncated
                && previous.FacebookScheduled.Items != null
                && !ReadFacebookQueueIds(previous.FacebookScheduled, batch.AccountId, recent, new HashSet<DateTime>())) {
                recent.Clear();
            }
            bool changed = false;
            // Only API-sourced scheduled items with a platform id, a scheduled time and an
            // observation no newer than the snapshot are considered.
            foreach (var item in batch.Items.Where(i => i.Provenance == "platform-api" && i.SourceIdentityKind == "platform-id"
                    && i.Status == "Scheduled" && i.ScheduledUtc.HasValue && i.ObservedUtc <= snapshot.ObservedUtc
                    && !string.IsNullOrEmpty(i.RemoteId))) {
                // Skipping items already checked against a snapshot at least this new makes
                // repeating the same snapshot a no-op.
                if (item.FacebookQueueCheckedUtc.HasValue && item.FacebookQueueCheckedUtc.Value >= snapshot.ObservedUtc) {
                    continue;
                }
                bool seen = present.Contains(item.RemoteId);
                // A sighting in the previous snapshot counts only if that snapshot was taken at or
                // after the item's own observation; recent is non-empty only when previous is set.
                if (seen || (recent.Contains(item.RemoteId) && previous.ObservedUtc >= item.ObservedUtc)) {
                    if (!item.SeenInFacebookScheduledPosts) {
                        item.SeenInFacebookScheduledPosts = true;
                        changed = true;
                    }
                }
                // Absence is recorded only when the item was seen before or its scheduled time has
                // passed, and no unidentifiable queue post shares that time. Example: scheduled
                // 10:00, snapshot at 11:00, id absent, no ambiguous 10:00 post, so the checked
                // time is set and MissingFromLatestQueue becomes true; with an ambiguous 10:00
                // post the item is left alone.
                if (seen || ((item.SeenInFacebookScheduledPosts || item.ScheduledUtc.Value < snapshot.ObservedUtc) && !ambiguousTimes.Contains(item.ScheduledUtc.Value))) {
                    item.FacebookQueueCheckedUtc = snapshot.ObservedUtc;
                    changed = true;
                    item.MissingFromLatestQueue = !seen;
                }
            }
            return changed;
        }

        /// <summary>
        /// Returns false, which callers treat as an unusable listing, when any post belongs to
        /// another platform or page, or has neither a recognisable reel or video permalink nor a
        /// scheduled time.
        /// </summary>
        private static bool ReadFacebookQueueIds(MetaReadCollection<MetaObservedPost> queue, string page, HashSet<string> present, HashSet<DateTime> ambiguousTimes) {
            foreach (var post in queue.Items) {
                if (post.Platform != "Facebook" || post.AccountId != page) return false;
                present.Add(post.Id);
                Uri uri;
                if (Uri.TryCreate(post.Permalink, UriKind.Absolute, out uri) && uri.Scheme == "https"
                    && (uri.Host == "www.facebook.com" || uri.Host == "facebook.com")) {
                    // An https facebook.com permalink such as /reel/123/ also adds 123, so an item
                    // whose RemoteId is that numeric id matches too.
                    var match = Regex.Match(uri.AbsolutePath, @"/(?:reels?|videos)/([0-9]+)/?$");
                    if (match.Success) { present.Add(match.Groups[1].Value); continue; }
                }
                if (post.ScheduledUtc.HasValue) ambiguousTimes.Add(post.ScheduledUtc.Value);
                else return false;
            }
            return true;
        }

        public static NativeScheduleBatch FromCache(NativeScheduleBatch batch, string workspace) {
            if (batch.WorkspaceId != workspace) return batch;
            // TikTok batches first get completed replacements from the saved records, so the
            // published check below runs on the replaced items.
            if (batch.Platform == "TikTok") batch = ApplyCompletedReplacements(batch, workspace, NativeScheduleReplacementCoordinator.ReadSaved(System.IO.Path.Combine(Store.DataDirectory, "native-replacements"), workspace), DateTime.UtcNow);
            if (batch.Platform == "Facebook" || batch.Platform == "Instagram") {
                var snapshot = MetaConnectionSettings.LoadSnapshot(workspace);
                var config = MetaConnectionSettings.LoadConfig(workspace);
                if (config == null) {
                    return batch;
                }
                var client = new MetaConnectionClient(config, System.IO.Path.Combine(Store.DataDirectory, "meta-connections"),
                    new MetaBrokerHttpTransport(), url => false);
                var identity = client.GetIdentity(workspace);
                // The cached snapshot must belong to the same Page and Instagram account the
                // client reports now; any mismatch or missing piece returns the batch unchanged.
                if (snapshot == null || identity == null || snapshot.Identity == null ||
                    snapshot.Identity.PageId != identity.PageId || snapshot.Identity.InstagramId != identity.InstagramId) {
                    return batch;
                }
                string account = batch.Platform == "Facebook" ? identity.PageId : identity.InstagramId;
                if (batch.AccountId != account) return batch;
                var published = batch.Platform == "Facebook" ? snapshot.FacebookPublished : snapshot.InstagramPublished;
                if (published == null || published.Items == null) return batch;
                // Only posts for this account and platform with IsPublished explicitly true are
                // passed as published ids.
                return Apply(batch, workspace, published.Items.Where(p => p.AccountId == account && p.Platform == batch.Platform
                    && p.IsPublished == true).Select(p => p.Id), snapshot.ObservedUtc, DateTime.UtcNow);
            }
            if (batch.Platform == "TikTok") {
                // Any exception while reading the TikTok connection falls through to returning the
                // batch unchanged.
                try {
                    var client = new TikTokConnectionClient(new TikTokConnectionConfig { BrokerOrigin = TikTokConnectionSettings.Load(workspace) },
                        System.IO.Path.Combine(Store.DataDirectory, "tiktok-connections"), new MetaBrokerHttpTransport(), url => false);
                    var identity = client.GetIdentity(workspace);
                    var published = client.GetCachedPublished(workspace);
                    // The cached published list is used only if its OpenId matches the current
                    // identity.
                    if (identity != null && published != null && published.Identity != null && published.Identity.OpenId == identity.OpenId && published.Videos != null) {
                        return Apply(batch, workspace, published.Videos.Select(p => p.Id), published.ObservedUtc, DateTime.UtcNow);
                    }
                } catch {}
            }
            return batch;
        }

        public static string CompletedReplacementSource(string workspace, string platform, string account, string remote, IEnumerable<NativeScheduleReplacementRecord> records, DateTime nowUtc) {
            // Returns null unless the platform is TikTok, the remote id is set and nowUtc is UTC.
            if (platform != "TikTok" || string.IsNullOrWhiteSpace(remote) || nowUtc.Kind != DateTimeKind.Utc) return null;
            // Records dated up to ten seconds after nowUtc are still accepted; a record whose
            // replacement reuses the old id is ignored.
            var hashes = (records ?? new NativeScheduleReplacementRecord[0]).Where(r => r != null && r.Request != null && r.Phase == "Complete" && r.CreationDispatched
                && r.Request.WorkspaceId == workspace && r.Request.Platform == platform && r.Request.AccountId == account
                && r.ReplacementRemoteId == remote && r.Request.OldRemoteId != remote && r.UpdatedUtc.Kind == DateTimeKind.Utc
                && r.UpdatedUtc <= nowUtc.AddSeconds(10)).Select(r => r.Request.SourceSha256).Distinct().ToList();
            // Exactly one distinct hash of 64 lowercase hex characters yields "source-sha256:"
            // plus the hash; no hash or two conflicting hashes yield null.
            return hashes.Count == 1 && Regex.IsMatch(hashes[0] ?? "", "^[a-f0-9]{64}$") ? "source-sha256:" + hashes[0] : null;
        }

        public static NativeScheduleBatch ApplyCompletedReplacements(NativeScheduleBatch batch, string workspace, IEnumerable<NativeScheduleReplacementRecord> records, DateTime nowUtc) {
            if (batch == null || batch.WorkspaceId != workspace || batch.Platform != "TikTok" || nowUtc.Kind != DateTimeKind.Utc) return batch;
            var json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
            // Serializing and deserializing produces a separate copy, so the caller's batch and
            // items are not modified.
            var copy = json.Deserialize<NativeScheduleBatch>(json.Serialize(batch));
            // Records are applied oldest first, so a later completion touching the same item
            // overwrites an earlier one.
            foreach (var record in (records ?? new NativeScheduleReplacementRecord[0]).Where(r => r != null && r.Request != null && r.Phase == "Complete").OrderBy(r => r.UpdatedUtc)) {
                var request = record.Request;
                if (request.WorkspaceId != workspace || request.Platform != batch.Platform || request.AccountId != batch.AccountId || !record.CreationDispatched
                    || string.IsNullOrWhiteSpace(record.ReplacementRemoteId) || record.ReplacementRemoteId == request.OldRemoteId || record.UpdatedUtc.Kind != DateTimeKind.Utc
                    || record.UpdatedUtc > nowUtc.AddSeconds(10) || request.NewTargetUtc.Kind != DateTimeKind.Utc) continue;
                // A batch with replayed edits is no longer a complete platform listing, and its
                // observation time moves up to the newest applied record.
                copy.Complete = false;
                if (copy.ObservedUtc < record.UpdatedUtc) copy.ObservedUtc = record.UpdatedUtc;
                // SingleOrDefault throws if two items share the id. The old item is cancelled only
                // if nothing newer than the record was observed for it.
                var old = copy.Items.SingleOrDefault(i => i.RemoteId == request.OldRemoteId);
                if (old != null && old.ObservedUtc <= record.UpdatedUtc) { old.Status = "Cancelled"; old.ObservedUtc = record.UpdatedUtc; old.Provenance = "browser-visible"; }
                var replacement = copy.Items.SingleOrDefault(i => i.RemoteId == record.ReplacementRemoteId);
                // A replacement observed strictly after the record is kept; otherwise it is
                // created if absent and overwritten with the requested title and new target time.
                if (replacement == null || !(replacement.ObservedUtc > record.UpdatedUtc)) {
                    if (replacement == null) { replacement = new NativeScheduledItem { RemoteId = record.ReplacementRemoteId, SourceIdentityKind = "platform-id" }; copy.Items.Add(replacement); }
                    replacement.Title = request.Title; replacement.Status = "Scheduled"; replacement.ScheduledUtc = request.NewTargetUtc;
                    replacement.ObservedUtc = record.UpdatedUtc; replacement.Provenance = "browser-visible"; replacement.ObservedDateText = null;
                }
            }
            return copy;
        }

        public static NativeScheduleBatch Apply(NativeScheduleBatch batch, string workspace, IEnumerable<string> publishedIds, DateTime observedUtc, DateTime nowUtc) {
            // Returns the input batch when the workspace differs, either time is not UTC, or
            // observedUtc is more than 24 hours before or 5 minutes after nowUtc. Example: with
            // now at 12:00, an observation at 11:55 is used, while one at 11:00 the previous day
            // is refused.
            if (batch == null || batch.WorkspaceId != workspace || observedUtc.Kind != DateTimeKind.Utc || nowUtc.Kind != DateTimeKind.Utc
                || observedUtc < nowUtc.AddHours(-24) || observedUtc > nowUtc.AddMinutes(5)) {
                return batch;
            }
            // Blank ids are dropped and matching is ordinal, so ids differing only in case do not
            // match.
            var ids = new HashSet<string>((publishedIds ?? new string[0]).Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.Ordinal);
            // Builds fresh batch, list and item objects so marking items Published does not alter
            // the input batch.
            var copy = new NativeScheduleBatch {
                WorkspaceId = batch.WorkspaceId, Platform = batch.Platform, AccountId = batch.AccountId, AccountName = batch.AccountName,
                ObservedUtc = batch.ObservedUtc, Provenance = batch.Provenance, ScannedTikTokQueue = batch.ScannedTikTokQueue, Complete = batch.Complete,
                CoverageReasons = batch.CoverageReasons == null ? null : new List<string>(batch.CoverageReasons),
                Items = batch.Items.Select(p => new NativeScheduledItem {
                    FacebookQueueCheckedUtc = p.FacebookQueueCheckedUtc, SeenInFacebookScheduledPosts = p.SeenInFacebookScheduledPosts, MissingFromLatestQueue = p.MissingFromLatestQueue, DisplayTimeVerified = p.DisplayTimeVerified, RemoteId = p.RemoteId, ObservationKey = p.ObservationKey, SourceIdentityKind = p.SourceIdentityKind, Title = p.Title,
                    Status = p.Status, ScheduledUtc = p.ScheduledUtc, ObservedDateText = p.ObservedDateText,
                    ObservedUtc = p.ObservedUtc, Provenance = p.Provenance
                }).ToList()
            };
            // An item is promoted only if its own observation is not newer than the published
            // listing, so a later local observation wins.
            foreach (var item in copy.Items.Where(item => !string.IsNullOrWhiteSpace(item.RemoteId) && ids.Contains(item.RemoteId) && item.ObservedUtc <= observedUtc)) {
                item.Status = "Published";
                item.ObservedUtc = observedUtc;
                item.Provenance = "platform-api";
            }
            return copy;
        }
    }
}
