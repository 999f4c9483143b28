/*
 * Audits a workspace's cached platform schedule entries over a local-date window of 1 to 30 days,
 * returning per-day counts and findings graded Info, Warning or Unknown. Run audits all four
 * platforms and compares each destination against YouTube; RunHealth audits a chosen or
 * coverage-derived subset without that comparison and with a default minimum of zero. RunCore
 * validates inputs, decides which platforms have usable coverage, keeps one record per entry
 * identity, and sorts records into counted, unresolved or finding-only. It then checks daily
 * limits, repeats and overlaps, optionally matches against YouTube, and writes a summary.
 * Throughout, Fresh decides whether a problem is a Warning or only Unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace SolleRia
{
    // Portable planning kernel; persistence, schedulers and provider mutations are intentionally not invoked here.
    public static class ScheduleConformanceAudit
    {
        /// <summary>
        /// The fixed order here is the order of result platforms in both entry points, and
        /// alignment walks every name except YouTube.
        /// </summary>
        private static readonly string[] Platforms = new[] { "YouTube", "Instagram", "Facebook", "TikTok" };

        /// <summary>
        /// Non-UTC observation times are never fresh. With now at 12:00 UTC, an observation at
        /// 11:59 the previous day is stale, one at 12:04 is fresh, and one at 12:06 is rejected as
        /// too far ahead.
        /// </summary>
        private static bool Fresh(DateTime observed, DateTime now)
        {
            return observed.Kind == DateTimeKind.Utc && observed > now.AddHours(-24) && observed <= now.AddMinutes(5);
        }

        /// <summary>
        /// Builds the deduplication key as a JSON array of platform, account, a source tag and an
        /// id, preferring the remote id. JSON escaping keeps fields that contain separators from
        /// merging, and the tag stops a remote id from colliding with an equal observation key.
        /// </summary>
        private static string Identity(ConformanceScheduleEntry entry)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(new[] { entry.Platform, entry.AccountId,
                string.IsNullOrEmpty(entry.RemoteId) ? "observation" : "remote", string.IsNullOrEmpty(entry.RemoteId) ? entry.ObservationKey : entry.RemoteId });
        }

        /// <summary>
        /// Produces the local calendar date in invariant yyyy-MM-dd form so it can be compared as a
        /// string with the day keys built in RunCore's daily loop.
        /// </summary>
        private static string Day(DateTime instant, TimeZoneInfo zone)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(instant, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Title and MediaKey are copied only when an entry is passed; findings for a whole
        /// platform or day carry neither.
        /// </summary>
        private static void Add(ScheduleConformanceResult result, string severity, string kind, string platform, string date, string message,
            ConformanceScheduleEntry entry = null, DateTime? expected = null, DateTime? actual = null)
        {
            result.Findings.Add(new ConformanceFinding
            {
                Severity = severity,
                Kind = kind,
                Platform = platform,
                Date = date,
                Title = entry == null ? null : entry.Title,
                MediaKey = entry == null ? null : entry.MediaKey,
                ExpectedUtc = expected,
                ActualUtc = actual,
                Message = message
            });
            // HasUnknown is only ever set here and never cleared, so one Unknown finding marks the
            // whole result.
            if (severity == "Unknown") result.HasUnknown = true;
        }

        /// <summary>
        /// Audits every platform with YouTube alignment enabled and a default minimum of one
        /// release per day.
        /// </summary>
        public static ScheduleConformanceResult Run(string workspaceId, string timeZoneId, DateTime fromLocalDate, DateTime throughLocalDate,
            DateTime nowUtc, IEnumerable<ConformanceScheduleEntry> entries, IEnumerable<ConformanceCoverage> coverage,
            int minimumPerDay = 1, int maximumPerDay = 2)
        {
            return RunCore(workspaceId, timeZoneId, fromLocalDate, throughLocalDate, nowUtc, entries, coverage,
                Platforms, minimumPerDay, maximumPerDay, true);
        }

        public static ScheduleConformanceResult RunHealth(string workspaceId, string timeZoneId, DateTime fromLocalDate,
            DateTime throughLocalDate, DateTime nowUtc, IEnumerable<ConformanceScheduleEntry> entries,
            IEnumerable<ConformanceCoverage> coverage, IEnumerable<string> selectedPlatforms, int minimumPerDay = 0, int maximumPerDay = 2)
        {
            // Coverage is narrowed to the workspace once so the selection below and RunCore see
            // the same records.
            var workspaceCoverage = (coverage ?? Enumerable.Empty<ConformanceCoverage>())
                .Where(c => c != null && c.WorkspaceId == workspaceId).ToList();
            // A null selection falls back to platforms with a current identity and a non-blank
            // account id; an empty selection stays empty and ends in the NoConnectedAccounts
            // finding.
            var selectedSource = selectedPlatforms ?? workspaceCoverage
                .Where(c => c.IdentityCurrent && !string.IsNullOrWhiteSpace(c.AccountId)).Select(c => c.Platform);
            var selected = new HashSet<string>(selectedSource, StringComparer.Ordinal);
            // Comparison is ordinal, so any name outside the four, including a case variant,
            // throws before auditing starts.
            if (selected.Any(p => !Platforms.Contains(p))) throw new ArgumentException("Choose a supported platform.");
            // Filtering the fixed list keeps the canonical platform order regardless of the order
            // the caller supplied.
            return RunCore(workspaceId, timeZoneId, fromLocalDate, throughLocalDate, nowUtc, entries, workspaceCoverage,
                Platforms.Where(selected.Contains).ToArray(), minimumPerDay, maximumPerDay, false);
        }

        private static ScheduleConformanceResult RunCore(string workspaceId, string timeZoneId, DateTime fromLocalDate,
            DateTime throughLocalDate, DateTime nowUtc, IEnumerable<ConformanceScheduleEntry> entries,
            IEnumerable<ConformanceCoverage> coverage, string[] selected, int minimumPerDay, int maximumPerDay, bool alignYouTube)
        {
            // Accepts a minimum from 0 up to the maximum and a maximum from 1 to 10.
            if (minimumPerDay < 0 || maximumPerDay < 1 || maximumPerDay > 10 || minimumPerDay > maximumPerDay)
                throw new ArgumentException("Choose a valid daily minimum and maximum.");
            if (string.IsNullOrWhiteSpace(workspaceId)) throw new ArgumentException("An explicit workspace is required.");
            if (nowUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("Audit clock must be UTC.");
            var start = fromLocalDate.Date;
            var end = throughLocalDate.Date;
            // Time of day is dropped first. From the 1st through the 30th differs by 29 days and
            // passes; through the 31st differs by 30 and throws.
            if (end < start || (end - start).TotalDays >= 30) throw new ArgumentException("Choose an inclusive audit range of 1 to 30 days.");
            // An unrecognised zone id throws here, before any result is built.
            var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            // The local date of the audit clock limits BelowMinimum to dates strictly after today.
            var localToday = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, zone).Date;
            var result = new ScheduleConformanceResult
            {
                Platforms = selected.ToList(), MinimumPerDay = minimumPerDay, MaximumPerDay = maximumPerDay, YouTubeAlignment = alignYouTube,
                WorkspaceId = workspaceId, FromDate = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ThroughDate = end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), TimeZoneId = timeZoneId,
                Days = new List<ConformanceDayCount>(), Findings = new List<ConformanceFinding>()
            };
            var allCoverage = (coverage ?? new ConformanceCoverage[0])
                .Where(c => c != null && c.WorkspaceId == workspaceId && selected.Contains(c.Platform)).ToList();
            var usable = new Dictionary<string, bool>();
            foreach (var platform in selected) {
                // With alignment, a current coverage record without an account id still counts; in
                // health mode the record needs an account id.
                var platformCoverage = allCoverage.Where(c => c.Platform == platform && c.IdentityCurrent &&
                    (alignYouTube || !string.IsNullOrWhiteSpace(c.AccountId))).ToList();
                // A platform is usable only if at least one qualifying record exists and every one
                // is complete and fresh, so a single stale record makes the whole platform
                // Unknown.
                usable[platform] = platformCoverage.Count > 0 && platformCoverage.All(c => c.Complete && Fresh(c.ObservedUtc, nowUtc));
                if (!usable[platform]) Add(result, "Unknown", "CoverageUnknown", platform, null, platform + " schedule coverage is missing, partial, stale or not tied to a current account. Empty dates cannot be declared gaps.");
            }
            // Entries need the workspace, a selected platform, an account and some id before being
            // grouped by Identity.
            var cached = (entries ?? new ConformanceScheduleEntry[0]).Where(e => e != null && e.WorkspaceId == workspaceId
                && selected.Contains(e.Platform) && !string.IsNullOrWhiteSpace(e.AccountId) && (!string.IsNullOrWhiteSpace(e.RemoteId) || !string.IsNullOrWhiteSpace(e.ObservationKey))).GroupBy(Identity)
                .Select(group => group.OrderByDescending(e => e.ObservedUtc).ThenBy(e => e.Status == "Scheduled" ? 1 : 0).First()).ToList();
            // Unresolved entries block CoverageKnown, BelowMinimum and trusted alignment verdicts
            // for their platform.
            var unresolved = new List<ConformanceScheduleEntry>();
            // Counted Scheduled entries, including one neighbouring local day at each edge for
            // alignment.
            var observed = new List<ConformanceScheduleEntry>();
            foreach (var entry in cached) {
                // Missed postings are reported only in health mode and only for app-managed jobs.
                bool missed = !alignYouTube && entry.AppManaged && entry.Status == "Missed posting";
                bool sourceProblem = entry.Status == "Processing" || entry.Status == "Needs attention" || entry.Status == "Unknown" || (!alignYouTube && entry.Status == "Needs verification");
                // Any status outside Scheduled, the source problems and missed postings is dropped
                // without a finding.
                if (entry.Status != "Scheduled" && !sourceProblem && !missed) continue;
                // Operator precedence groups this as (alignment and blank coverage account) or
                // equal account ids, so in alignment a current record without an account vouches
                // for every account on that platform.
                bool accountCurrent = allCoverage.Where(c => c.Platform == entry.Platform && c.IdentityCurrent &&
                    (alignYouTube || !string.IsNullOrWhiteSpace(c.AccountId))).Any(c => alignYouTube && string.IsNullOrEmpty(c.AccountId) || c.AccountId == entry.AccountId);
                if (!accountCurrent) { Add(result, "Unknown", "IdentityUnknown", entry.Platform, null, "This cached target is not tied to a currently verified account and was excluded from confirmed counts.", entry); continue; }
                // The window check runs before the timestamp check, so UTC entries outside the
                // window vanish silently while non-UTC entries are always reported.
                if (entry.ScheduledUtc.Kind == DateTimeKind.Utc) {
                    // Alignment keeps one neighbouring local day at each edge of the audit window for matching.
                    var evidenceDate = TimeZoneInfo.ConvertTimeFromUtc(entry.ScheduledUtc, zone).Date;
                    if (evidenceDate < start.AddDays(alignYouTube ? -1 : 0) || evidenceDate > end.AddDays(alignYouTube ? 1 : 0)) continue;
                }
                if (entry.ScheduledUtc.Kind != DateTimeKind.Utc) {
                    Add(result, "Unknown", "TimestampUnknown", entry.Platform, null, "A native schedule lacks explicit UTC and was not placed.", entry); continue;
                }
                // Recorded with the scheduled time as the actual value and excluded from counts.
                if (missed) { Add(result, "Warning", "MissedPosting", entry.Platform, Day(entry.ScheduledUtc, zone), "Midnight recorded a missed posting for this job. Review it before choosing a new time.", entry, null, entry.ScheduledUtc); continue; }
                // Entries reaching here have a source-problem status; they are listed as
                // unresolved rather than counted.
                if (entry.Status != "Scheduled") {
                    var local = TimeZoneInfo.ConvertTimeFromUtc(entry.ScheduledUtc, zone).Date;
                    if (local >= start.AddDays(-1) && local <= end.AddDays(1)) {
                        unresolved.Add(entry);
                        Add(result, "Unknown", "StatusUnknown", entry.Platform, Day(entry.ScheduledUtc, zone), "This remote target is processing or otherwise not confirmed scheduled; it cannot prove an empty day or a missing match.", entry);
                    }
                    continue;
                }
                // Stale Scheduled entries are still counted below but flagged separately.
                if (!Fresh(entry.ObservedUtc, nowUtc)) Add(result, "Unknown", "StaleEntry", entry.Platform, Day(entry.ScheduledUtc, zone), "This target was not checked within the last 24 hours; it remains observed evidence, not a fresh confirmation.", entry);
                var localDate = TimeZoneInfo.ConvertTimeFromUtc(entry.ScheduledUtc, zone).Date;
                if (localDate >= start.AddDays(-1) && localDate <= end.AddDays(1)) observed.Add(entry);
            }
            // Daily counts and limits use only the exact window; the edge days serve alignment
            // alone.
            var inWindow = observed.Where(e => TimeZoneInfo.ConvertTimeFromUtc(e.ScheduledUtc, zone).Date >= start
                && TimeZoneInfo.ConvertTimeFromUtc(e.ScheduledUtc, zone).Date <= end).ToList();
            // Emits one day count per date and platform, date-major.
            for (var date = start; date <= end; date = date.AddDays(1)) {
                foreach (var platform in selected) {
                    var day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    var items = inWindow.Where(e => e.Platform == platform && Day(e.ScheduledUtc, zone) == day).ToList();
                    result.Days.Add(new ConformanceDayCount { Date = day, Platform = platform, Count = items.Count,
                        AppJobCount = items.Count(e => e.AppManaged), CoverageKnown = usable[platform] && items.All(e => Fresh(e.ObservedUtc, nowUtc)) && !unresolved.Any(e => e.Platform == platform && Day(e.ScheduledUtc, zone) == day) });
                    // Warning only if fresh items alone exceed the maximum: with maximum 2 and
                    // three items, one stale, the fresh count is 2 and the finding is Unknown.
                    if (items.Count > maximumPerDay) Add(result, items.Count(e => Fresh(e.ObservedUtc, nowUtc)) > maximumPerDay ? "Warning" : "Unknown", "AboveMaximum", platform, day, "At least " + items.Count + " releases are recorded here; the daily maximum is " + maximumPerDay + ".");
                    // A shortfall is asserted only on fully checked future dates; today and past
                    // dates are never flagged.
                    if (items.Count < minimumPerDay && date > localToday && usable[platform] && items.All(e => Fresh(e.ObservedUtc, nowUtc))
                        && !unresolved.Any(e => e.Platform == platform && Day(e.ScheduledUtc, zone) == day)) Add(result, "Warning", "BelowMinimum", platform, day,
                        "Only " + items.Count + " scheduled video(s) are present on this fully checked future date; the daily minimum is " + minimumPerDay + ".");
                    // Only confirmed media keys are compared, and each repeated key yields one
                    // finding carrying its first entry.
                    foreach (var grouped in items.Where(e => e.MediaConfirmed && !string.IsNullOrWhiteSpace(e.MediaKey)).GroupBy(e => e.MediaKey).Where(g => g.Count() > 1)) {
                        Add(result, grouped.All(e => Fresh(e.ObservedUtc, nowUtc)) ? "Warning" : "Unknown", "RepeatedMedia", platform, day, "The same video has multiple releases on this platform that day.", grouped.First());
                    }
                    // Same exact UTC instant on one platform and day; the instant is recorded as
                    // both expected and actual time.
                    foreach (var grouped in items.GroupBy(e => e.ScheduledUtc).Where(g => g.Count() > 1)) {
                        Add(result, grouped.All(e => Fresh(e.ObservedUtc, nowUtc)) ? "Warning" : "Unknown", "OverlappingTime", platform, day,
                            "Different platform records occupy the same exact UTC time.", grouped.First(), grouped.Key, grouped.Key);
                    }
                }
            }
            if (alignYouTube) {
                // Read-only comparison. Media identity is mandatory; title alone never creates an automatic positive match.
                var referenceItems = inWindow.Where(e => e.Platform == "YouTube" && e.ScheduledUtc > nowUtc).OrderBy(e => e.ScheduledUtc).ToList();
                foreach (var platform in Platforms.Where(p => p != "YouTube")) {
                    // Candidates come from the widened list, so a destination target on an edge
                    // day can still match.
                    var platformItems = observed.Where(e => e.Platform == platform && e.MediaConfirmed && !string.IsNullOrWhiteSpace(e.MediaKey)).ToList();
                    var used = new HashSet<ConformanceScheduleEntry>();
                    var matched = new Dictionary<ConformanceScheduleEntry, ConformanceScheduleEntry>();
                    // Exact matches are reserved before any nearest-time search. With references
                    // at 10:00 and 12:00 sharing a media key and destination targets at 12:00 and
                    // 07:00, this pass gives 12:00 to the later reference, leaving 07:00 for the
                    // earlier one instead of letting it take 12:00 as nearest.
                    foreach (var reference in referenceItems.Where(e => e.MediaConfirmed && !string.IsNullOrWhiteSpace(e.MediaKey))) {
                        var exact = platformItems.FirstOrDefault(e => !used.Contains(e)
                            && e.MediaKey == reference.MediaKey && e.ScheduledUtc == reference.ScheduledUtc);
                        if (exact != null) { used.Add(exact); matched[reference] = exact; }
                    }
                    foreach (var reference in referenceItems) {
                        var localDay = Day(reference.ScheduledUtc, zone);
                        if (!reference.MediaConfirmed || string.IsNullOrWhiteSpace(reference.MediaKey))
                            Add(result, "Unknown", "MediaIdentityUnknown", platform, localDay, "The YouTube source has no confirmed media association; destination matching was not guessed from its title.", reference, reference.ScheduledUtc);
                        else
                        {
                            ConformanceScheduleEntry own;
                            // Fallback takes the unused target with the same media key nearest in
                            // time, the earlier one on a tie.
                            if (!matched.TryGetValue(reference, out own))
                                own = platformItems.Where(e => !used.Contains(e)
                                    && e.MediaKey == reference.MediaKey).OrderBy(e => Math.Abs((e.ScheduledUtc - reference.ScheduledUtc).Ticks)).ThenBy(e => e.ScheduledUtc).FirstOrDefault();
                            if (own != null)
                            {
                                // Claims the fallback target; for an exact match it is already
                                // claimed.
                                used.Add(own);
                                // Both sides must be fresh for a match or mismatch to rise above
                                // Unknown.
                                bool freshComparison = Fresh(reference.ObservedUtc, nowUtc) && Fresh(own.ObservedUtc, nowUtc);
                                if (own.ScheduledUtc == reference.ScheduledUtc)
                                    Add(result, freshComparison ? "Info" : "Unknown", freshComparison ? "MatchedInfo" : "MatchUnknown", platform, localDay,
                                        freshComparison ? "Confirmed media and exact UTC target match YouTube." : "The cached media targets agree but need a fresh platform check.", reference, reference.ScheduledUtc, own.ScheduledUtc);
                                else
                                    Add(result, freshComparison ? "Warning" : "Unknown", freshComparison ? "DifferentTime" : "TimingUnknown", platform, localDay,
                                        "This confirmed video has a different target from YouTube. Matching considers the audit window plus one day at each edge.", reference, reference.ScheduledUtc, own.ScheduledUtc);
                            }
                            else
                            {
                                // Absence is only asserted when the destination is usable, the
                                // reference fresh, the destination has no unresolved entry
                                // anywhere, and no destination entry lacks confirmed media that
                                // might be the missing match.
                                bool trusted = usable[platform] && Fresh(reference.ObservedUtc, nowUtc) && !unresolved.Any(e => e.Platform == platform) && !observed.Any(e => e.Platform == platform && (!e.MediaConfirmed || string.IsNullOrWhiteSpace(e.MediaKey)));
                                Add(result, trusted ? "Warning" : "Unknown", trusted ? "MissingFromPlatform" : "MatchUnknown", platform, localDay, trusted ? "No matching confirmed video is present in this fully checked destination window (including one day at each edge)." : "A matching destination cannot be confirmed from partial, stale or unavailable evidence.", reference, reference.ScheduledUtc);
                            }
                        }
                    }
                    // Leftover future destination targets inside the exact window count as extras;
                    // leftovers on edge days are ignored.
                    foreach (var extra in platformItems.Where(e => !used.Contains(e) && e.ScheduledUtc > nowUtc
                        && TimeZoneInfo.ConvertTimeFromUtc(e.ScheduledUtc, zone).Date >= start && TimeZoneInfo.ConvertTimeFromUtc(e.ScheduledUtc, zone).Date <= end)) {
                        // Extras are trusted only when YouTube coverage is usable, the extra is
                        // fresh, YouTube has no unresolved entry and every reference has confirmed
                        // media.
                        bool trusted = usable["YouTube"] && Fresh(extra.ObservedUtc, nowUtc) && !unresolved.Any(e => e.Platform == "YouTube") && !referenceItems.Any(e => !e.MediaConfirmed || string.IsNullOrWhiteSpace(e.MediaKey));
                        Add(result, trusted ? "Warning" : "Unknown", trusted ? "ExtraOnPlatform" : "ReferenceUnknown", platform, Day(extra.ScheduledUtc, zone), trusted ? "This confirmed destination video has no remaining YouTube master target in the audit window." : "An additional destination target cannot be compared confidently with the incomplete YouTube reference.", extra, null, extra.ScheduledUtc);
                    }
                }
            }
            // Reachable only through RunHealth, since Run always selects all four platforms.
            if (selected.Length == 0) Add(result, "Unknown", "NoConnectedAccounts", null, null, "Connect a platform in Accounts to check its schedule.");
            // With alignment only passed YouTube targets are flagged; in health mode passed
            // targets on every platform are.
            foreach (var item in inWindow.Where(e => (!alignYouTube || e.Platform == "YouTube") && e.ScheduledUtc <= nowUtc)) Add(result, "Unknown", "PublicationUnknown", item.Platform, Day(item.ScheduledUtc, zone),
                "This cached target time has passed. Published status must be checked before treating it as complete.", item, item.ScheduledUtc);
            // Info findings are not counted, so a run whose only findings are confirmed matches
            // still reports the all-clear summary.
            var warnings = result.Findings.Count(f => f.Severity == "Warning");
            var unknowns = result.Findings.Count(f => f.Severity == "Unknown");
            result.Summary = warnings == 0 && unknowns == 0 ? "No conflicts found in the fully checked audit window."
                : warnings + " finding(s), " + unknowns + " unresolved check(s). " + (unknowns > 0 ? "Coverage is not complete; this is not an all-clear." : "Review the listed targets before changing schedules.");
            return result;
        }
    }
}
