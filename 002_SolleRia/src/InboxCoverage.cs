/*
 * Decides, for each video in one workspace, whether it is Published, Scheduled, Missing or Unknown
 * on each required platform, using per-account platform evidence. Project keeps only evidence for
 * the workspace's current identities and builds a PlatformIndex for each supported platform. It
 * then asks the required platforms' indexes for a per-video entry and derives the video-level
 * flags from those entries. Only confirmed, Published or Scheduled facts for the matching account
 * with a well-formed source hash enter an index. Any other fact stops a platform from confirming
 * that a video was never posted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolleRia {
    public sealed class InboxRemoteFact {
        public long? Views { get; set; }
        public string WorkspaceId { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public string RemoteId { get; set; }
        public string ObservationKey { get; set; }
        public string SourceHash { get; set; }
        public bool AssociationConfirmed { get; set; }
        public string Status { get; set; }
        public DateTime ObservedUtc { get; set; }
    }

    public sealed class InboxPlatformEvidence {
        public string WorkspaceId { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public bool IdentityCurrent { get; set; }
        public bool PublishedInventoryComplete { get; set; }
        public bool Complete { get; set; }
        public DateTime ObservedUtc { get; set; }
        public List<InboxRemoteFact> Facts { get; set; }

        public InboxPlatformEvidence() {
            Facts = new List<InboxRemoteFact>();
        }
    }

    public sealed class InboxPlatformCoverage {
        public string AccountId { get; set; }
        public long? BestPublishedViews { get; set; }
        public bool PreviouslyPublished { get; set; }
        public string Platform { get; set; }
        public string Status { get; set; }
        public string Reason { get; set; }
        public bool HasSourceMatch { get; set; }
        public List<string> RemoteIds { get; set; }
        public List<string> ObservationKeys { get; set; }
    }

    public sealed class InboxVideoCoverage {
        [ScriptIgnore]
        public List<InboxPlatformCoverage> DisplayBadges { get; set; }
        [ScriptIgnore]
        public bool BadgeQueueUnavailable { get; set; }
        public string WorkspaceId { get; set; }
        public string VideoId { get; set; }
        public string SourceHash { get; set; }
        public string MatchedTitle { get; set; }
        public List<InboxPlatformCoverage> Platforms { get; set; }
        public bool HideFromNewUploads { get; set; }
        public bool NeedsReview { get; set; }
        public bool NeverPostedConfirmed { get; set; }
        public bool SourceNeedsReview { get; set; }
    }

    public static class InboxCoverage {
        static readonly string[] Platforms = { "YouTube", "Instagram", "Facebook", "TikTok" };

        /// <summary>
        /// Accepts only 64 lowercase hex characters, so uppercase digits fail. The length check
        /// also rejects a 64-character value followed by a newline, which the $ anchor alone would
        /// allow.
        /// </summary>
        static bool Hash(string value) {
            return value != null && value.Length == 64 && Regex.IsMatch(value, "^[a-f0-9]{64}$");
        }

        /// <summary>
        /// A time is fresh only when it is UTC, newer than 24 hours ago, and at most five minutes
        /// ahead. With now at 12:00, yesterday 12:01 and today 12:04 pass, while yesterday 12:00,
        /// today 12:06 and any Local or Unspecified time fail.
        /// </summary>
        static bool Fresh(DateTime time, DateTime now) {
            return time.Kind == DateTimeKind.Utc && time > now.AddHours(-24) && time <= now.AddMinutes(5);
        }

        /// <summary>
        /// Uses the current UTC clock; the overload below takes the time explicitly so results can
        /// be reproduced.
        /// </summary>
        public static List<InboxVideoCoverage> Project(string workspaceId, IEnumerable<Video> videos, IEnumerable<string> requiredPlatforms, IEnumerable<InboxPlatformEvidence> evidence) {
            return Project(workspaceId, videos, requiredPlatforms, evidence, DateTime.UtcNow);
        }

        /// <summary>
        /// Throws for a blank workspace, a non-UTC time or an unsupported required platform. Null
        /// videos, platforms or evidence count as empty. Duplicate required platforms are
        /// collapsed, and each video's Platforms list keeps their first-appearance order.
        /// </summary>
        public static List<InboxVideoCoverage> Project(string workspaceId, IEnumerable<Video> videos, IEnumerable<string> requiredPlatforms, IEnumerable<InboxPlatformEvidence> evidence, DateTime utcNow) {
            if (string.IsNullOrWhiteSpace(workspaceId)) throw new ArgumentException("An explicit workspace is required.");
            if (utcNow.Kind != DateTimeKind.Utc) throw new ArgumentException("Coverage time must be UTC.");
            var required = (requiredPlatforms ?? new string[0]).Distinct().ToList();
            if (required.Any(p => !Platforms.Contains(p))) throw new ArgumentException("Choose supported required platforms.");
            // Evidence from other workspaces, from stale identities or with blank accounts is
            // dropped here, so it neither counts toward completeness nor blocks confirmation.
            var sources = (evidence ?? new InboxPlatformEvidence[0]).Where(s => s != null && s.WorkspaceId == workspaceId && s.IdentityCurrent && !string.IsNullOrWhiteSpace(s.AccountId)).ToList();
            // Indexes are built for all four platforms, not only the required ones, because
            // NeverPostedConfirmed checks every platform.
            var indexes = Platforms.ToDictionary(p => p, p => new PlatformIndex(workspaceId, p, sources, utcNow));
            var result = new List<InboxVideoCoverage>();
            foreach (var video in (videos ?? new Video[0]).Where(v => v != null && v.WorkspaceId == workspaceId)) {
                var validHash = Hash(video.Hash);
                var coverage = new InboxVideoCoverage {
                    WorkspaceId = workspaceId,
                    VideoId = video.Id,
                    SourceHash = video.Hash,
                    SourceNeedsReview = video.NeedsReview || !validHash,
                    Platforms = required.Select(p => indexes[p].ForVideo(p, video.Hash, validHash, utcNow)).ToList()
                };
                // Any platform without usable evidence has CanConfirmNew false, so a single such
                // platform makes this false for every video.
                coverage.NeverPostedConfirmed = !coverage.SourceNeedsReview && indexes.Values.All(index => index.CanConfirmNew && !index.Associated.Contains(video.Hash));
                // With no required platforms a video is never hidden. A Missing or Unknown
                // platform also keeps it visible.
                coverage.HideFromNewUploads = !coverage.SourceNeedsReview && required.Count > 0 && coverage.Platforms.All(p => p.Status == "Scheduled" || p.Status == "Published");
                // Only Unknown entries trigger review; Missing is treated as a definite answer.
                coverage.NeedsReview = coverage.SourceNeedsReview || coverage.Platforms.Any(p => p.Status == "Unknown");
                result.Add(coverage);
            }
            return result;
        }

        /// <summary>
        /// Holds one platform's evidence, its accepted facts grouped by source hash, and the
        /// completeness flags that every video's entry reads.
        /// </summary>
        sealed class PlatformIndex {
            public List<InboxPlatformEvidence> Sources;
            public ILookup<string, InboxRemoteFact> Associated;
            public bool Complete;
            public bool AnyFresh;
            public bool CanConfirmNew;
            public string AccountId;

            public PlatformIndex(string workspace, string platform, IEnumerable<InboxPlatformEvidence> inventory, DateTime now) {
                Sources = inventory.Where(s => s.Platform == platform).ToList();
                var accounts = Sources.Select(s => s.AccountId).Distinct().ToList();
                // AccountId is reported only when all sources share one account; zero accounts or
                // several accounts give null.
                AccountId = accounts.Count == 1 ? accounts[0] : null;
                AnyFresh = Sources.Any(s => Fresh(s.ObservedUtc, now));
                // Complete and CanConfirmNew both need at least one source and every source to be
                // fresh, so one stale or incomplete account downgrades the whole platform.
                Complete = Sources.Count > 0 && Sources.All(s => s.Complete && Fresh(s.ObservedUtc, now));
                CanConfirmNew = Sources.Count > 0 && Sources.All(s => s.PublishedInventoryComplete && Fresh(s.ObservedUtc, now) && s.Facts != null);
                var associated = new List<InboxRemoteFact>();
                foreach (var source in Sources) {
                    if (source.Facts == null) continue;
                    foreach (var fact in source.Facts) {
                        // A rejected fact clears CanConfirmNew but leaves Complete alone, so
                        // Missing can still be reported while never-posted confirmation is
                        // withheld. Because && binds tighter than ||, any status other than
                        // Published or Scheduled is rejected.
                        if (fact == null || fact.WorkspaceId != workspace || fact.Platform != platform || fact.AccountId != source.AccountId || !fact.AssociationConfirmed || fact.Status != "Published" && fact.Status != "Scheduled") CanConfirmNew = false;
                        else if (!Hash(fact.SourceHash)) CanConfirmNew = false;
                        else associated.Add(fact);
                    }
                }
                // Ordinal keys make hash lookups exact and case-sensitive, and a hash with no
                // facts yields an empty group.
                Associated = associated.ToLookup(f => f.SourceHash, StringComparer.Ordinal);
            }

            public InboxPlatformCoverage ForVideo(string platform, string hash, bool validHash, DateTime now) {
                var matches = Associated[hash];
                // A match is current only when the video hash is valid, the observation is fresh,
                // and the fact carries a remote ID or an observation key.
                var current = matches.Where(f => validHash && Fresh(f.ObservedUtc, now) && (!string.IsNullOrWhiteSpace(f.RemoteId) || !string.IsNullOrWhiteSpace(f.ObservationKey))).ToList();
                var expired = matches.Any(f => !Fresh(f.ObservedUtc, now));
                // For example, a fresh Scheduled fact plus a fresh Published fact give Published.
                // A lone stale Published fact gives Unknown, while PreviouslyPublished is still
                // true.
                var status = current.Any(f => f.Status == "Published") ? "Published" : current.Count > 0 ? "Scheduled" : validHash && Complete && !expired ? "Missing" : "Unknown";
                string reason;
                // Reasons are checked in priority order, so an invalid hash is explained first
                // even when matches exist, and an expired match is reported before any
                // completeness wording.
                if (!validHash) reason = "Check the local source file to identify its platform copies.";
                else if (current.Count > 0) reason = "Exact source matched to a recently read platform record.";
                else if (Sources.Count == 0) reason = "Current account identity has not been confirmed for this workspace.";
                else if (expired) reason = "An exact match was saved, but its platform check has expired. Read the schedule again.";
                else if (status == "Missing") reason = "No exact source match was found in the complete, recently read inventory.";
                else if (!AnyFresh) reason = "Saved platform data is out of date. Refresh this account and its native schedule.";
                else reason = "No recent exact source match is available. The inventory is partial; this does not mean the video is missing.";
                // BestPublishedViews is the largest non-negative view count among current
                // Published matches, or null when none has one, because Max over nullable values
                // skips nulls. A fact adds its observation key only when it has no remote ID, so
                // the two lists never describe the same fact.
                return new InboxPlatformCoverage {
                    AccountId = AccountId,
                    Platform = platform,
                    Status = status,
                    Reason = reason,
                    BestPublishedViews = current.Where(f => f.Status == "Published" && f.Views >= 0).Max(f => f.Views),
                    PreviouslyPublished = validHash && matches.Any(f => f.Status == "Published"),
                    HasSourceMatch = matches.Any(),
                    RemoteIds = current.Where(f => !string.IsNullOrEmpty(f.RemoteId)).Select(f => f.RemoteId).Distinct().ToList(),
                    ObservationKeys = current.Where(f => string.IsNullOrEmpty(f.RemoteId) && !string.IsNullOrEmpty(f.ObservationKey)).Select(f => f.ObservationKey).Distinct().ToList()
                };
            }
        }
    }
}
