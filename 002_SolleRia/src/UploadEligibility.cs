/*
 * Decides whether a video upload may go ahead for one creator account, and collects the messages
 * explaining why not. YouTubeQueueStatus maps a synced remote row to a status string. Validate
 * reads existing-item facts whose Status strings use that same vocabulary, keeps those for the
 * same workspace, platform and account, and collapses repeated observations of one item. It then
 * runs identity, source, clock, queue freshness, duplicate, repost and local-date capacity checks.
 * Each failed check appends a message, but only the Reasons list decides Allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolleRia
{
    public static class UploadEligibility
    {
        /// <summary>
        /// Shared with IsProcessing, so an unscheduled private or unlisted upload counts as
        /// processing but never occupies a dated slot or an unresolved slot.
        /// </summary>
        public const string ProcessingWithoutSchedule = "Processing without schedule";
        public const string UnresolvedSlotMessage =
            "An existing upload has an unknown release time or status. Check it in Studio before scheduling another video.";

        /// <summary>
        /// Order matters here: an unavailable row is checked first so its stale fields are ignored,
        /// and failure wins over privacy. A public row counts as Published only once its upload
        /// status is uploaded or processed. For example, processed with no PublishAtUtc gives
        /// Draft; uploaded and private with no PublishAtUtc gives Processing without schedule; any
        /// other upload status gives Unknown.
        /// </summary>
        public static string YouTubeQueueStatus(RemoteVideo row)
        {
            if (row == null)
            {
                return "Unknown";
            }
            if (row.UnavailableOnLastSync)
            {
                // A row missing on the last sync is Deleted only when deletion was confirmed;
                // otherwise its state cannot be known.
                return row.ConfirmedDeletedTest ? "Deleted" : "Unknown";
            }
            if (row.UploadStatus == "failed" || row.UploadStatus == "rejected")
            {
                return "Needs attention";
            }
            if (row.PrivacyStatus == "public" && (row.UploadStatus == "processed" || row.UploadStatus == "uploaded"))
            {
                return "Published";
            }
            if (row.UploadStatus == "processed")
            {
                return row.PublishAtUtc.HasValue ? "Scheduled" : "Draft";
            }
            if (row.UploadStatus == "uploaded")
            {
                if (!row.PublishAtUtc.HasValue && (row.PrivacyStatus == "unlisted" || row.PrivacyStatus == "private"))
                {
                    return ProcessingWithoutSchedule;
                }
                return "Processing";
            }
            return "Unknown";
        }

        /// <summary>
        /// Unknown and Needs attention always count as unresolved, and statuses other than
        /// Scheduled and Processing never do. A Scheduled item with a UTC time is resolved, and so
        /// is a Processing YouTube item with one. A Processing item on any other platform counts
        /// even with a time. Any Scheduled or Processing item with no time or a non-UTC time
        /// counts.
        /// </summary>
        public static bool HasUnresolvedSlot(UploadExistingFact fact)
        {
            if (fact.Status == "Unknown" || fact.Status == "Needs attention")
            {
                return true;
            }
            if (fact.Status != "Scheduled" && fact.Status != "Processing")
            {
                return false;
            }
            if (fact.ScheduledUtc.HasValue && fact.ScheduledUtc.Value.Kind == DateTimeKind.Utc)
            {
                return fact.Status == "Processing" && fact.Platform != "YouTube";
            }
            return true;
        }

        public static bool IsProcessing(UploadExistingFact fact)
        {
            return fact.Status == "Processing" || fact.Status == ProcessingWithoutSchedule;
        }

        public static UploadEligibilityResult Validate(UploadPreflightInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            var result = new UploadEligibilityResult { Reasons = new List<string>() };
            // Aliases one of the two lists. When the user chose the release, the queue,
            // duplicate-review, unresolved-slot and date-capacity messages become advisories and
            // no longer block Allowed.
            var displayReasons = input.UserSelectedRelease ? result.Advisories : result.Reasons;
            // The bounds keep the minute offsets from NowUtc in the guarded checks below inside
            // DateTime's range. Failing them also fails the target and queue checks and skips
            // every per-date check.
            bool validObservationClock =
                input.NowUtc.Kind == DateTimeKind.Utc
                && input.NowUtc > DateTime.MinValue.AddDays(1)
                && input.NowUtc < DateTime.MaxValue.AddDays(-1);
            bool identityVerified = !string.IsNullOrWhiteSpace(input.WorkspaceId)
                && !string.IsNullOrWhiteSpace(input.AccountId)
                && (new[] { "YouTube", "Facebook", "Instagram", "TikTok" }).Contains(input.Platform)
                && input.IdentityCurrent;
            if (!identityVerified)
            {
                result.Reasons.Add("Verify the exact creator workspace and current platform account.");
            }
            if (!input.WriteCapabilityAvailable)
            {
                result.Reasons.Add("A supported, authorized upload capability is required for this platform.");
            }
            // The hash must be exactly 64 lowercase hex characters; a null hash is tested as empty
            // and fails.
            if (!input.SourceExists
                || !input.SourceVersionReviewed
                || !input.SourceHashVerified
                || !Regex.IsMatch(input.SourceHash ?? "", "^[a-f0-9]{64}$"))
            {
                result.Reasons.Add("Verify the existing source file, reviewed version and current full SHA256 before upload.");
            }
            // A scheduled upload needs lead time: 10 minutes on YouTube, 15 elsewhere. With now at
            // 12:00 UTC, a YouTube target at 12:08 fails and one at 12:10 passes. Post now is
            // accepted only on YouTube, with the target between five minutes before now and one
            // minute after it.
            if (!validObservationClock
                || input.TargetUtc.Kind != DateTimeKind.Utc
                || (!input.PublishNow && input.TargetUtc < input.NowUtc.AddMinutes(input.Platform == "YouTube" ? 10 : 15))
                || (input.PublishNow
                    && (input.Platform != "YouTube"
                        || input.TargetUtc < input.NowUtc.AddMinutes(-5)
                        || input.TargetUtc > input.NowUtc.AddMinutes(1))))
            {
                result.Reasons.Add("Choose a future schedule or an explicitly reviewed Post now target.");
            }
            TimeZoneInfo zone = null;
            // Any failure to resolve the id, including a null id, leaves zone null, and all
            // per-date checks below are then skipped.
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById(input.TimeZoneId);
            }
            catch
            {
                result.Reasons.Add("A valid workspace timezone is required.");
            }
            // The queue snapshot must be complete and observed between five minutes before now and
            // one minute after it.
            if (!validObservationClock
                || !input.QueueComplete
                || input.QueueObservedUtc.Kind != DateTimeKind.Utc
                || input.QueueObservedUtc < input.NowUtc.AddMinutes(-5)
                || input.QueueObservedUtc > input.NowUtc.AddMinutes(1))
            {
                displayReasons.Add("Refresh and verify the complete current account queue within five minutes before uploading.");
            }

            // Keeps only facts for this exact workspace, platform and account that have a status
            // the checks understand and some identity. Facts are grouped by RemoteId when one is
            // present, otherwise by ObservationKey. Each group keeps its most recently observed
            // fact, and Published is preferred when observation times tie.
            var facts = (input.Facts ?? new List<UploadExistingFact>())
                .Where(f => f != null
                    && f.WorkspaceId == input.WorkspaceId
                    && f.Platform == input.Platform
                    && f.AccountId == input.AccountId
                    && (f.Status == "Scheduled" || f.Status == "Published"
                        || IsProcessing(f) || f.Status == "Needs attention" || f.Status == "Unknown")
                    && (!string.IsNullOrWhiteSpace(f.RemoteId) || !string.IsNullOrWhiteSpace(f.ObservationKey)))
                .GroupBy(f => string.IsNullOrEmpty(f.RemoteId)
                    ? "observation:" + f.ObservationKey
                    : "remote:" + f.RemoteId)
                .Select(g => g.OrderByDescending(f => f.ObservedUtc)
                    .ThenBy(f => f.Status == "Published" ? 0 : 1)
                    .First())
                .ToList();
            bool repostRequested = !string.IsNullOrWhiteSpace(input.RepostOfRemoteId);
            // The search covers only the filtered, deduplicated facts, so an original on another
            // account is never found.
            var repostOriginal = repostRequested
                ? facts.FirstOrDefault(f => f.RemoteId == input.RepostOfRemoteId)
                : null;
            // Every condition must hold: YouTube, a reviewed request, the same source hash on the
            // request and on the confirmed original, a public processed original published at
            // least 24 hours ago, and a fresh observation of that original.
            bool validRepost = repostRequested
                && input.Platform == "YouTube"
                && input.RepostReviewed
                && input.RepostSourceHash == input.SourceHash
                && repostOriginal != null
                && repostOriginal.AssociationConfirmed
                && repostOriginal.SourceHash == input.SourceHash
                && repostOriginal.Status == "Published"
                && repostOriginal.PublicProcessed
                && repostOriginal.PublishedUtc.HasValue
                && repostOriginal.PublishedUtc.Value.Kind == DateTimeKind.Utc
                && repostOriginal.PublishedUtc.Value <= input.NowUtc.AddHours(-24)
                && repostOriginal.ObservedUtc.Kind == DateTimeKind.Utc
                && repostOriginal.ObservedUtc >= input.NowUtc.AddMinutes(-5)
                && repostOriginal.ObservedUtc <= input.NowUtc.AddMinutes(1);
            if (repostRequested && !validRepost)
            {
                result.Reasons.Add("Review one exact-source public processed original published at least"
                    + "24hours ago using a fresh current-account read.");
            }

            // Blocks a same-source confirmed scheduled or published item unless another copy was
            // acknowledged. The last condition exempts only the valid repost's own published
            // original, so any other matching item still blocks.
            if (!input.AnotherCopyAcknowledged && facts.Any(f =>
                f.AssociationConfirmed
                && f.SourceHash == input.SourceHash
                && (f.Status == "Scheduled" || f.Status == "Published")
                && (!validRepost || f.RemoteId != input.RepostOfRemoteId || f.Status != "Published")))
            {
                result.Reasons.Add("This exact source is already scheduled or published on the selected "
                    + "account. Use a separate explicit repost/replacement workflow instead of uploading a duplicate.");
            }
            // IsProcessing includes Processing without schedule, and this check ignores
            // AnotherCopyAcknowledged.
            if (facts.Any(f => IsProcessing(f) && f.AssociationConfirmed && f.SourceHash == input.SourceHash))
            {
                result.Reasons.Add("This source already has an upload processing. Check its status in Studio before retrying.");
            }
            // Review is needed when coverage is incomplete, or when any scheduled or published
            // item lacks a confirmed association or a well-formed hash, since such an item could
            // still be the same source.
            bool duplicateReviewRequired = !input.SourceAssociationCoverageComplete
                || facts.Any(f => (f.Status == "Scheduled" || f.Status == "Published")
                    && (!f.AssociationConfirmed || !Regex.IsMatch(f.SourceHash ?? "", "^[a-f0-9]{64}$")));
            result.RequiresDuplicateReview = duplicateReviewRequired;
            if (duplicateReviewRequired && !input.ExplicitDuplicateReview)
            {
                displayReasons.Add("Existing media-to-source associations are incomplete. "
                    + "An explicit duplicate review is required; absence of a match is not proof the source is new.");
            }
            if (facts.Any(HasUnresolvedSlot))
            {
                displayReasons.Add(UnresolvedSlotMessage);
            }

            // Only the exact Scheduled and Processing statuses occupy a time.
            var occupied = facts.Where(f => f.Status == "Scheduled" || f.Status == "Processing").ToList();
            if (zone != null && validObservationClock
                && input.TargetUtc.Kind == DateTimeKind.Utc)
            {
                // Dates are compared as workspace-local yyyy-MM-dd strings, so a 03:00 UTC target
                // in a zone five hours behind UTC counts against the previous local date.
                string day = TimeZoneInfo.ConvertTimeFromUtc(input.TargetUtc, zone).ToString("yyyy-MM-dd");
                var slots = occupied.Where(f => f.ScheduledUtc.HasValue
                    && f.ScheduledUtc.Value.Kind == DateTimeKind.Utc
                    && TimeZoneInfo.ConvertTimeFromUtc(f.ScheduledUtc.Value, zone).ToString("yyyy-MM-dd") == day)
                    .ToList();
                var published = facts.Where(f => f.Status == "Published" && f.PublishedUtc.HasValue
                    && f.PublishedUtc.Value.Kind == DateTimeKind.Utc
                    && TimeZoneInfo.ConvertTimeFromUtc(f.PublishedUtc.Value, zone).ToString("yyyy-MM-dd") == day)
                    .ToList();
                // Applies only when the target falls on today's local date. Today's published
                // count is trusted only if coverage is complete and every published fact has a UTC
                // publish time.
                if (TimeZoneInfo.ConvertTimeFromUtc(input.NowUtc, zone).ToString("yyyy-MM-dd") == day
                    && (!input.PublishedTodayCoverageComplete
                        || facts.Any(f => f.Status == "Published"
                            && (!f.PublishedUtc.HasValue || f.PublishedUtc.Value.Kind != DateTimeKind.Utc))))
                {
                    displayReasons.Add("Refresh published-today history before adding another video to this local date.");
                }
                // A repost needs zero scheduled, processing or published items on the target date,
                // and a local date strictly after today.
                if (repostRequested && slots.Count + published.Count > 0)
                {
                    result.Reasons.Add("An explicitly reviewed repost must use a completely empty workspace-local date.");
                }
                if (repostRequested && TimeZoneInfo.ConvertTimeFromUtc(input.TargetUtc, zone).Date
                    <= TimeZoneInfo.ConvertTimeFromUtc(input.NowUtc, zone).Date)
                {
                    result.Reasons.Add("Choose a later empty date for this reviewed repost.");
                }
                // Scheduled, processing and published items together cap a date at two; with one
                // scheduled and one published already there, this target would be a third.
                if (slots.Count + published.Count >= 2)
                {
                    displayReasons.Add("The selected account already has two targets on this workspace-local date.");
                }
                // This scans every occupied item, not only those on the target date. DateTime
                // equality compares ticks and ignores Kind, and a null ScheduledUtc never matches.
                if (occupied.Any(f => f.ScheduledUtc == input.TargetUtc))
                {
                    displayReasons.Add("Another platform record occupies this exact UTC target.");
                }
                // Same-date, same-source posting is blocked only when no other copy was
                // acknowledged.
                if (!input.AnotherCopyAcknowledged && slots.Any(f => f.AssociationConfirmed && f.SourceHash == input.SourceHash))
                {
                    result.Reasons.Add("The same confirmed source cannot be posted twice on the same platform date.");
                }
            }

            // Advisories never affect the outcome; a single Reasons entry denies the upload.
            result.Allowed = result.Reasons.Count == 0;
            return result;
        }
    }
}
