/*
 * Validates a Facebook publish form and reports every problem at once rather than stopping at the
 * first. Review collects blocking messages in Reasons and softer ones in Advisories, and Allowed
 * is true only when Reasons is empty. When the user picked the release themselves, the
 * manual-queue, exact-time and same-day checks are added as advisories instead of blocking
 * reasons. Known platform facts are filtered to this workspace and Page, reduced to the newest
 * observation per remote ID or observation key, and then used for duplicate-source and
 * schedule-crowding checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolleRia
{
    public sealed class FacebookPublishReviewInput
    {
        public bool UserSelectedRelease { get; set; }
        public string WorkspaceId { get; set; }
        public string PageId { get; set; }
        public bool PublishingAuthorized { get; set; }
        public bool PublishNow { get; set; }
        public Video Source { get; set; }
        public bool SourceCurrent { get; set; }
        public string LocalTarget { get; set; }
        public string TimeZoneId { get; set; }
        public DateTime NowUtc { get; set; }
        public string Title { get; set; }
        public string Caption { get; set; }
        public bool DisclosureReviewed { get; set; }
        public bool ManualQueueReviewed { get; set; }
        public bool AnotherCopyAcknowledged { get; set; }
        public bool KnownSourceCovered { get; set; }
        public List<UploadExistingFact> KnownFacts { get; set; }

        public FacebookPublishReviewInput()
        {
            KnownFacts = new List<UploadExistingFact>();
        }
    }

    public sealed class FacebookPublishReviewResult
    {
        public bool Allowed { get; set; }
        public DateTime? TargetUtc { get; set; }
        public List<string> Reasons { get; set; }
        /// <summary>
        /// Advisories never affect Allowed; only Reasons decides the outcome.
        /// </summary>
        public List<string> Advisories = new List<string>();

        public FacebookPublishReviewResult()
        {
        }
    }

    public static class FacebookPublishingFormRules
    {
        public static FacebookPublishReviewResult Review(FacebookPublishReviewInput input)
        {
            if (input == null) throw new ArgumentNullException("input");
            FacebookPublishReviewResult result = new FacebookPublishReviewResult
            {
                Reasons = new List<string>()
            };
            // The Page ID must be 1 to 40 ASCII digits; a null ID is matched as an empty string
            // and fails.
            if (!input.PublishingAuthorized || string.IsNullOrWhiteSpace(input.WorkspaceId) || !Regex.IsMatch(input.PageId ?? "", "^[0-9]{1,40}$"))
                result.Reasons.Add("Enable publishing for the selected Facebook Page in Accounts first.");
            // The source must belong to the same workspace, not need review, be marked current,
            // and have a length of at least 1.
            if (input.Source == null || input.Source.WorkspaceId != input.WorkspaceId || input.Source.NeedsReview || !input.SourceCurrent || input.Source.Length < 1)
                result.Reasons.Add("Import and review the current source video before uploading.");
            // A non-UTC clock also skips the time-window and same-day checks below, because those
            // checks require a Utc Kind.
            if (input.NowUtc.Kind != DateTimeKind.Utc) result.Reasons.Add("A valid UTC clock is required.");
            DateTime target;
            try
            {
                // Publishing now uses the current clock as the target, so the slot and window
                // checks apply only to scheduled times. Its zone is still looked up here, so an
                // unknown zone blocks the review instead of throwing in the day check below.
                target = input.PublishNow ? input.NowUtc : Engine.ToUtc(input.LocalTarget, input.TimeZoneId);
                if (input.PublishNow) TimeZoneInfo.FindSystemTimeZoneById(input.TimeZoneId);
                result.TargetUtc = target;
                if (!input.PublishNow && !Engine.IsPostingSlot(target)) result.Reasons.Add("Choose a five-minute posting time, such as 7:00, 7:05 or 7:10.");
                // Both bounds are inclusive: with NowUtc at 12:00, a target of 12:29 is rejected,
                // while 12:30 and exactly 28 days ahead pass.
                if (!input.PublishNow && input.NowUtc.Kind == DateTimeKind.Utc &&
                    (target < input.NowUtc.AddMinutes(30) || target > input.NowUtc.AddDays(28)))
                {
                    result.Reasons.Add("Choose a time between 30 minutes and 28 days ahead. Posting immediately is unavailable.");
                }
            }
            catch { result.Reasons.Add("Enter an unambiguous date and time as yyyy-MM-dd HH:mm in the displayed timezone."); }
            // A null caption counts as empty and is allowed; the title must contain non-whitespace
            // and be at most 255 characters.
            if (string.IsNullOrWhiteSpace(input.Title) || (input.Title ?? "").Length > 255 || (input.Caption ?? "").Length > 60000)
                result.Reasons.Add("Add a title of up to 255 characters and a caption of up to 60,000 characters.");
            if (!input.DisclosureReviewed) result.Reasons.Add("Review the AI disclosure choice before scheduling.");
            if (!input.ManualQueueReviewed)
                (input.UserSelectedRelease ? result.Advisories : result.Reasons).Add("Review this exact Page’s native Facebook schedule, including Reels, for the chosen date and confirm this source is not already posted. The available cache is partial.");
            if (input.KnownSourceCovered && !input.AnotherCopyAcknowledged)
                result.Reasons.Add("This exact source is already known as scheduled or published on this Page. Use a deliberate replacement or repost workflow instead.");

            // Only Scheduled or Published Facebook facts for this workspace and Page that carry a
            // remote ID or observation key are kept. Facts are grouped by remote ID when present,
            // else by observation key, and the most recently observed fact in each group wins; for
            // example, two facts with the same remote ID observed at 09:00 and 10:00 leave only
            // the 10:00 one.
            List<UploadExistingFact> facts = (input.KnownFacts ?? new List<UploadExistingFact>())
                .Where(delegate(UploadExistingFact f)
                {
                    return f != null && f.WorkspaceId == input.WorkspaceId && f.Platform == "Facebook" && f.AccountId == input.PageId &&
                        (f.Status == "Scheduled" || f.Status == "Published") && (!String.IsNullOrWhiteSpace(f.RemoteId) || !String.IsNullOrWhiteSpace(f.ObservationKey));
                })
                .GroupBy(f => String.IsNullOrEmpty(f.RemoteId) ? "observation:" + f.ObservationKey : "remote:" + f.RemoteId)
                .Select(g => g.OrderByDescending(f => f.ObservedUtc).First()).ToList();
            // Acknowledging another copy bypasses this check along with the known-source check
            // above.
            if (!input.AnotherCopyAcknowledged && input.Source != null && facts.Any(f => f.AssociationConfirmed && f.SourceHash == input.Source.Hash))
                result.Reasons.Add("A confirmed platform record already uses this exact source.");
            // Runs only when a target was computed and the clock is UTC.
            if (result.TargetUtc.HasValue && input.NowUtc.Kind == DateTimeKind.Utc)
            {
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(input.TimeZoneId);
                // The comparison day is the target's calendar date in the displayed zone, not its
                // UTC date.
                string day = TimeZoneInfo.ConvertTimeFromUtc(result.TargetUtc.Value, zone).ToString("yyyy-MM-dd");
                // Only facts observed within the last 24 hours, up to 5 minutes past now, count;
                // older observations are ignored for crowding.
                List<UploadExistingFact> nearby = facts.Where(f =>
                    f.ObservedUtc.Kind == DateTimeKind.Utc && f.ObservedUtc > input.NowUtc.AddHours(-24) && f.ObservedUtc <= input.NowUtc.AddMinutes(5)).ToList();
                if (nearby.Any(f => f.Status == "Scheduled" && f.ScheduledUtc == result.TargetUtc))
                    (input.UserSelectedRelease ? result.Advisories : result.Reasons).Add("Another observed Facebook record occupies that exact time.");
                // Each fact is dated by its published time if Published, else its scheduled time,
                // and converted to the same zone. For example, one Published and one Scheduled
                // fact on the target's local date give a count of 2, which triggers the message.
                int sameDay = nearby.Count(f =>
                {
                    DateTime? when = f.Status == "Published" ? f.PublishedUtc : f.ScheduledUtc;
                    return when.HasValue && when.Value.Kind == DateTimeKind.Utc && TimeZoneInfo.ConvertTimeFromUtc(when.Value, zone).ToString("yyyy-MM-dd") == day;
                });
                if (sameDay >= 2) (input.UserSelectedRelease ? result.Advisories : result.Reasons).Add("At least two Facebook posts are already observed on this date. Choose another date.");
            }
            result.Allowed = result.Reasons.Count == 0;
            return result;
        }
    }
}
