/*
 * Turns cached schedule records into user-facing evidence badges and shorter labels for calendar
 * cells and action buttons. Describe classifies one record by testing rules in a fixed order, and
 * the first match wins: app jobs, local plans, stale observations, Planner sightings,
 * studio-calendar days, processing, scheduled, published, then a fallback. DescribeGroup runs
 * Describe on each destination and merges the results into one badge only when they agree. Fresh
 * and RealId are the shared checks for observation age and the shape of the platform ID.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace SolleRia
{
    public static class ScheduleEvidencePresentation
    {
        /// <summary>
        /// Reads badge.Label directly, so callers pass a non-null badge. Any label not listed, such
        /// as "Mixed evidence" from DescribeGroup, becomes "Review needed".
        /// </summary>
        public static string CalendarLabel(ScheduleEvidenceBadge badge)
        {
            switch (badge.Label)
            {
                case "Published":
                    return "Posted";
                case "Platform confirmed":
                case "Time verified in platform":
                case "Verified in platform":
                    return "Scheduled";
                case "Observed schedule":
                    return "Schedule observed";
                case "Seen in Planner":
                    return badge.Label;
                case "Local plan":
                    return "Draft · not scheduled";
                case "Needs refresh":
                case "Needs attention":
                case "Needs verification":
                    return "Review needed";
                case "Queued in MM":
                case "Processing":
                case "Uploading":
                case "Missed posting":
                    return badge.Label;
                default:
                    return "Review needed";
            }
        }
        /// <summary>
        /// Only badges flagged NeedsRefresh are reworded, by matching the Detail text Describe
        /// writes. A group Detail keeps its "N destination(s). " prefix, but Contains still matches
        /// the text after it.
        /// </summary>
        public static string ActionLabel(ScheduleEvidenceBadge badge)
        {
            if (badge == null) return "Not verified";
            if (!badge.NeedsRefresh) return badge.Label;
            var detail = badge.Detail ?? "";
            if (detail.Contains("release time has passed")) return "Past time · check status";
            if (detail.Contains("exact release time")) return "Time not verified";
            if (badge.Label == "Mixed evidence") return "Review destinations";
            return "Check status";
        }

        /// <summary>
        /// Uses an ordinal, case-insensitive comparison, so "scheduled" matches "Scheduled". A null
        /// compared with a non-null string is false.
        /// </summary>
        private static bool Is(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// The observation must be UTC, strictly newer than 24 hours before now, and no more than
        /// five minutes after now. With now at 12:00, an observation at 12:04 passes, 12:06 fails,
        /// and exactly 12:00 the previous day fails.
        /// </summary>
        private static bool Fresh(DateTime observed, DateTime now)
        {
            return observed.Kind == DateTimeKind.Utc && observed > now.AddHours(-24) && observed <= now.AddMinutes(5);
        }
        /// <summary>
        /// Checks the general shape first: not blank, at most 200 characters, letters, digits,
        /// underscore or hyphen. Then it applies per-platform rules. YouTube needs exactly 11 such
        /// characters. Facebook needs digits with at most one underscore-joined digit group, as in
        /// "123_456". Instagram and TikTok need digits only. Other platforms pass on the general
        /// shape alone.
        /// </summary>
        private static bool RealId(ScheduleEvidenceInput value)
        {
            if (string.IsNullOrWhiteSpace(value.RemoteId)) return false;
            if (value.RemoteId.Length > 200 || !Regex.IsMatch(value.RemoteId, "^[A-Za-z0-9_-]+$")) return false;
            if (value.Platform == "YouTube") return Regex.IsMatch(value.RemoteId, "^[A-Za-z0-9_-]{11}$");
            if (value.Platform == "Facebook") return Regex.IsMatch(value.RemoteId, "^[0-9]+(?:_[0-9]+)?$");
            return (value.Platform != "Instagram" && value.Platform != "TikTok") || Regex.IsMatch(value.RemoteId, "^[0-9]+$");
        }

        /// <summary>
        /// Requires a non-null record and a UTC clock; otherwise it throws. Later branches assume
        /// every earlier branch failed, so reordering them changes which label a record gets.
        /// </summary>
        public static ScheduleEvidenceBadge Describe(ScheduleEvidenceInput value, DateTime nowUtc)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (nowUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("Use a UTC presentation clock.");
            var result = new ScheduleEvidenceBadge { InternalStatus = value.Status };
            // App jobs skip the freshness and ID checks entirely. Known statuses are renamed, and
            // any other status, such as "Missed posting", is used as the label unchanged. The
            // Detail is then chosen from that label.
            if (value.Provenance == "app-job")
            {
                result.Label = Is(value.Status, "AppScheduled") || Is(value.Status, "App scheduled") ? "Queued in MM" : Is(value.Status, "NeedsAttention") ? "Needs attention" : Is(value.Status, "NeedsVerification") ? "Needs verification" : value.Status;
                result.Detail = Is(result.Label, "Missed posting")
                    ? "This local app job missed its approved release window. No catch-up publication was sent. Review the saved job and choose a new future time if eligible."
                    : Is(result.Label, "Needs verification")
                    ? "The saved app job has an uncertain platform outcome. Review and verify the existing operation before planning another copy; do not resend automatically."
                    : Is(result.Label, "Needs attention")
                    ? "This local app job stopped and needs review. Open the saved job for its reason and available recovery actions."
                    : "Saved Midnight execution job. Keep the app open and PC awake; no native platform schedule or publication is implied.";
                return result;
            }
            // This comparison is case-sensitive, unlike the status checks that use Is.
            bool fromPlatformApi = string.Equals(value.Provenance, "platform-api", StringComparison.Ordinal);
            // Local plans are caught before the freshness check, so they never show "Needs
            // refresh".
            if (value.IsLocal || Is(value.Status, "Prepared") || (value.Provenance ?? "").StartsWith("Local", StringComparison.OrdinalIgnoreCase))
            {
                return new ScheduleEvidenceBadge { InternalStatus = value.Status, Label = "Local plan", Detail = "Prepared locally; no platform scheduling or publication is confirmed." };
            }
            // A stale or non-UTC observation stops here, before any status is read, so even a
            // Published record becomes "Needs refresh".
            if (!Fresh(value.ObservedUtc, nowUtc))
            {
                return new ScheduleEvidenceBadge { InternalStatus = value.Status, Label = "Needs refresh", NeedsRefresh = true, Detail = "This cached record needs a fresh platform check; its internal status remains " + (value.Status ?? "Unknown") + "." };
            }
            DateTime studioDay;
            // A browser-seen Facebook or Instagram card with Unknown status counts as a Planner
            // sighting only if it has a future UTC time and a planner observation key. Otherwise
            // it falls through and ends at the final fallback.
            if (Is(value.Status, "Unknown") && value.Provenance == "browser-visible")
            {
                if ((value.Platform == "Facebook" || value.Platform == "Instagram") &&
                    value.ExactUtc.HasValue &&
                    value.ExactUtc.Value.Kind == DateTimeKind.Utc &&
                    value.ExactUtc.Value > nowUtc &&
                    !string.IsNullOrEmpty(value.ObservationKey) &&
                    (value.ObservationKey.StartsWith("planner:", StringComparison.Ordinal) ||
                     value.ObservationKey.StartsWith("planner-sha256:", StringComparison.Ordinal)))
                {
                    return new ScheduleEvidenceBadge { InternalStatus = value.Status, Label = "Seen in Planner", Detail = "This card appeared at the displayed time in Meta Planner. Planner did not identify its posting status." };
                }
            }
            // A day-only TikTok or YouTube schedule with a valid ID is accepted if its day is no
            // earlier than the UTC date twelve hours ago. At 05:00 UTC, yesterday still qualifies;
            // at 13:00 UTC, only today or later does. A record with ExactUtc set skips this branch
            // and goes to the Scheduled rules.
            if (Is(value.Status, "Scheduled") && value.Provenance == "studio-calendar" && !value.ExactUtc.HasValue &&
                (value.Platform == "TikTok" || value.Platform == "YouTube") &&
                RealId(value) &&
                DateTime.TryParseExact(value.StudioDay, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out studioDay) &&
                studioDay >= nowUtc.AddHours(-12).Date)
            {
                return new ScheduleEvidenceBadge { InternalStatus = value.Status, Label = "Observed schedule", Detail = "Studio lists this post as scheduled on " + value.StudioDay + ". Its exact release time in your time zone is unverified." };
            }
            if (Is(value.Status, "Processing") || Is(value.Status, "Uploading"))
            {
                return new ScheduleEvidenceBadge { InternalStatus = value.Status, Label = Is(value.Status, "Processing") ? "Processing" : "Uploading", Detail = "The record is not yet confirmed scheduled. Processing or uploading does not mean publication is ready." };
            }
            if (Is(value.Status, "Scheduled"))
            {
                // A Scheduled record needs a future UTC release time. The Detail says the time has
                // passed whenever a value exists that is not after now, whatever its Kind, and
                // otherwise asks for an exact time.
                if (!value.ExactUtc.HasValue || value.ExactUtc.Value.Kind != DateTimeKind.Utc || value.ExactUtc.Value <= nowUtc)
                {
                    return new ScheduleEvidenceBadge { InternalStatus = value.Status, Label = "Needs refresh", NeedsRefresh = true, Detail = value.ExactUtc.HasValue && value.ExactUtc.Value <= nowUtc ? "The saved release time has passed. Refresh this platform to check whether the video published. This is not an upload-failure notice." : "The saved schedule needs an exact release time. Check this video on the platform." };
                }
                // There are three confirmed tiers, each needing a valid ID. Display verification
                // does not need the Verified flag; native and API verification do.
                if (value.Provenance == "native-display-verified" && RealId(value))
                {
                    return new ScheduleEvidenceBadge { InternalStatus = value.Status, Label = "Time verified in platform", Confirmed = true, Detail = "The exact post ID and displayed release time were checked using calibrated native timezone evidence. This is display evidence, not API verification or permission to change the post." };
                }
                if (value.Provenance == "native-verified" && value.Verified && RealId(value))
                {
                    return new ScheduleEvidenceBadge { InternalStatus = value.Status, Label = "Verified in platform", Confirmed = true, Detail = "The exact native post ID and release time were checked against platform evidence. This verifies this copy only, not complete queue coverage." };
                }
                if (fromPlatformApi && value.Verified && RealId(value)) return new ScheduleEvidenceBadge { InternalStatus = value.Status, Label = "Platform confirmed", Confirmed = true, Detail = "A fresh supported API read verified this platform record and exact future schedule target." };
                // A future schedule that fails every confirmed tier stays unconfirmed. Its Detail
                // depends only on whether it came from the platform API.
                return new ScheduleEvidenceBadge { InternalStatus = value.Status, Label = "Observed schedule", Detail = fromPlatformApi ? "A future schedule target is cached, but current API verification is incomplete." : "The schedule was observed in the platform browser. It is not API-verified and does not prove complete queue coverage." };
            }
            // Published records are never marked Confirmed. API verification with a valid ID only
            // strengthens the Detail wording.
            if (Is(value.Status, "Published")) return new ScheduleEvidenceBadge { InternalStatus = value.Status, Label = "Published", Detail = fromPlatformApi && value.Verified && RealId(value) ? "Published status was read from the supported API; this is not a future schedule confirmation." : "Publication was observed; refresh before treating its current visibility as verified." };
            // Any other status reaches this fallback, including Unknown records that did not
            // qualify as Planner sightings.
            return new ScheduleEvidenceBadge { InternalStatus = value.Status, Label = "Needs refresh", NeedsRefresh = true, Detail = "The original status is " + (value.Status ?? "Unknown") + ". Verify this record before relying on it." };
        }

        public static ScheduleEvidenceBadge DescribeGroup(System.Collections.Generic.IEnumerable<ScheduleEvidenceInput> values, DateTime nowUtc)
        {
            // A null sequence is treated as empty, which yields the "No schedule evidence" badge.
            var rows = (values ?? new ScheduleEvidenceInput[0]).ToList();
            if (rows.Count == 0) return new ScheduleEvidenceBadge { Label = "Needs refresh", NeedsRefresh = true, Detail = "No schedule evidence is available." };
            var badges = rows.Select(row => Describe(row, nowUtc)).ToList();
            // The group counts as mixed if labels, internal statuses or provenances differ, with a
            // null provenance counted as empty. For example, one "Verified in platform" row and
            // one "Observed schedule" row make a mixed group.
            bool mixed = badges.Select(b => b.Label).Distinct().Count() > 1 || badges.Select(b => b.InternalStatus).Distinct().Count() > 1 || rows.Select(row => row.Provenance ?? "").Distinct().Count() > 1;
            // Agreeing rows reuse the first badge and prefix its Detail with the row count, such
            // as "2 destination(s). ". Confirmed requires every row to be confirmed, while
            // NeedsRefresh is set if any row needs it.
            if (!mixed) return new ScheduleEvidenceBadge { Label = badges[0].Label, Detail = badges.Count + " destination(s). " + badges[0].Detail, InternalStatus = string.Join(", ", badges.Select(b => b.InternalStatus).Distinct()), Confirmed = badges.All(b => b.Confirmed), NeedsRefresh = badges.Any(b => b.NeedsRefresh) };
            // A mixed group is never Confirmed, so one strong destination cannot raise the others.
            return new ScheduleEvidenceBadge { Label = "Mixed evidence", Detail = "Destinations have different evidence or states; open the group to review each one. No weak member is upgraded by another platform.", InternalStatus = string.Join(", ", badges.Select(b => b.InternalStatus).Distinct()), Confirmed = false, NeedsRefresh = badges.Any(b => b.NeedsRefresh) };
        }
    }
}
