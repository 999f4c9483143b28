/*
 * Builds a schedule correction plan for one workspace from a conformance audit result. It finds
 * future YouTube dates that are verified empty and moves surplus YouTube releases from crowded
 * days onto them. It then realigns media-confirmed entries on other platforms to the new YouTube
 * times and proposes uploads for any empty dates left over. Build runs the whole flow and sends
 * every proposal through Add, which marks it Blocked or Pending, gives it a content-hash Id and
 * drops duplicates. A single queue of reusable dates is shared: moves take dates from it first,
 * and uploads get whatever remains.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public static class ScheduleCorrectionPlanner
    {
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters with no dashes.
        /// </summary>
        internal static string Hash(string value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Accepts only UTC-kind times in the window (now minus 24 hours, now plus 5 minutes]. For
        /// example, with now at 12:00, 12:00 the previous day fails and 12:05 today passes; Local
        /// or Unspecified kinds always fail.
        /// </summary>
        private static bool Fresh(DateTime time, DateTime now)
        {
            return time.Kind == DateTimeKind.Utc && time > now.AddHours(-24) && time <= now.AddMinutes(5);
        }
        private static string Day(DateTime time, TimeZoneInfo zone)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(time, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Identity used to deduplicate entries. It falls back to ObservationKey only when RemoteId
        /// is null, not when it is empty.
        /// </summary>
        private static string Key(ConformanceScheduleEntry e) { return e.Platform + "|" + e.AccountId + "|" + (e.RemoteId ?? e.ObservationKey); }
        /// <summary>
        /// Matches current-identity rows for the workspace and platform that either have no account
        /// or name this exact account. It needs at least one such row, and every one of them must
        /// be complete and fresh.
        /// </summary>
        private static bool Complete(string workspace, string platform, string account, IEnumerable<ConformanceCoverage> coverage, DateTime now)
        {
            var rows = coverage.Where(c => c.WorkspaceId == workspace && c.Platform == platform && c.IdentityCurrent && String.IsNullOrEmpty(c.AccountId) || (c.WorkspaceId == workspace && c.Platform == platform && c.IdentityCurrent && c.AccountId == account)).ToList();
            return rows.Count > 0 && rows.All(c => c.Complete && Fresh(c.ObservedUtc, now));
        }
        /// <summary>
        /// Serializes only the identifying fields in a fixed order, with times truncated to
        /// milliseconds, and hashes the result. Title, Reason, Status and Blocked are left out, so
        /// actions that differ only in those fields share an Id. Because DependsOnActionId is
        /// included, a child's Id changes with its parent's Id.
        /// </summary>
        internal static string Stable(ScheduleCorrectionAction action)
        {
            var s = new JavaScriptSerializer().Serialize(new[] { action.WorkspaceId, action.Kind, action.Platform, action.AccountId, action.RemoteId, action.ObservationKey, action.MediaKey, action.SourceVideoId, action.SourceHash, action.DependsOnActionId, action.OldUtc.HasValue ? (action.OldUtc.Value.Ticks / 10000).ToString() : null, action.NewUtc.HasValue ? (action.NewUtc.Value.Ticks / 10000).ToString() : null });
            return Hash(s);
        }
        /// <summary>
        /// The checks run in order and the first one that fails sets the reason. No check clears
        /// Blocked, so an action the caller blocked beforehand stays blocked, although a later
        /// failing check overwrites its reason. RequiresUpload actions are always blocked here.
        /// </summary>
        private static void Add(ScheduleCorrectionPlan plan, ScheduleCorrectionAction action, IEnumerable<ConformanceCoverage> coverage, HashSet<string> capabilities, DateTime now)
        {
            if (action.Kind == "RequiresUpload")
            { action.Blocked = true; action.BlockReason = "Uploading a new file is not supported by this correction action. Confirm the candidate and use an authorized upload flow."; }
            else if (String.IsNullOrWhiteSpace(action.RemoteId) || String.IsNullOrWhiteSpace(action.AccountId))
            { action.Blocked = true; action.BlockReason = "Verify the actual platform record ID and current account before changing it."; }
            else if (!Fresh(action.ObservedUtc, now) || !Complete(plan.WorkspaceId, action.Platform, action.AccountId, coverage, now))
            { action.Blocked = true; action.BlockReason = "A fresh, complete account schedule must be verified before applying this change."; }
            else if (!(action.OldUtc.HasValue && action.OldUtc.Value > now && action.NewUtc.HasValue && action.NewUtc.Value > now.AddMinutes(15)))
            { action.Blocked = true; action.BlockReason = "Both targets must be explicit UTC; the old target must remain future and the new target needs at least fifteen minutes lead time."; }
            else if (!capabilities.Contains(action.RequiredCapability))
            { action.Blocked = true; action.BlockReason = "The required authorized platform scheduling capability is unavailable: " + action.RequiredCapability + "."; }
            action.Status = action.Blocked ? "Blocked" : "Pending";
            // The Id is computed after Status is set, but Status is not part of the hash.
            action.Id = Stable(action);
            // When two proposals have the same Id, the first one added wins and the later one is
            // dropped.
            if (!plan.Actions.Any(old => old.Id == action.Id)) plan.Actions.Add(action);
        }
        /// <summary>
        /// The required capability is the platform name plus "ScheduleUpdate", for example
        /// "YouTubeScheduleUpdate". OldUtc comes from the observed scheduled time.
        /// </summary>
        private static ScheduleCorrectionAction Move(string workspace, ConformanceScheduleEntry entry, DateTime target, string reason)
        {
            return new ScheduleCorrectionAction { WorkspaceId = workspace, Kind = "MoveExisting", Platform = entry.Platform, AccountId = entry.AccountId, RemoteId = entry.RemoteId, ObservationKey = entry.ObservationKey, MediaKey = entry.MediaKey, Title = entry.Title, OldUtc = entry.ScheduledUtc, NewUtc = target, ObservedUtc = entry.ObservedUtc, RequiredCapability = entry.Platform + "ScheduleUpdate", Reason = reason };
        }

        public static ScheduleCorrectionPlan Build(string workspace, ScheduleConformanceResult result, IEnumerable<ConformanceCoverage> coverage, IEnumerable<ConformanceScheduleEntry> entries, IEnumerable<Video> sourceCandidates, IEnumerable<string> postingSlots, string timeZoneId, DateTime nowUtc, IEnumerable<string> availableCapabilities = null, bool rebalanceValidDays = true)
        {
            DateTime from, through;
            if (result == null || result.WorkspaceId != workspace || nowUtc.Kind != DateTimeKind.Utc || result.TimeZoneId != timeZoneId)
                throw new ArgumentException("Use the exact workspace audit, timezone and UTC clock.");
            // The difference must be under 30 days, so at most 30 calendar dates are covered. From
            // the 1st through the 30th (29 days) is accepted; through the 31st (30 days) is
            // rejected.
            if (!DateTime.TryParseExact(result.FromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out from) || !DateTime.TryParseExact(result.ThroughDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out through) || through < from || (through - from).TotalDays >= 30)
                throw new ArgumentException("Use a verified finite audit period up to thirty days.");
            var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            var coverageRows = (coverage ?? Enumerable.Empty<ConformanceCoverage>()).Where(c => c != null).ToList();
            var capabilities = new HashSet<string>(availableCapabilities ?? Enumerable.Empty<string>());
            // For each Key, keeps only the most recently observed entry.
            var known = (entries ?? Enumerable.Empty<ConformanceScheduleEntry>()).Where(e => e != null && e.WorkspaceId == workspace).GroupBy(Key).Select(g => g.OrderByDescending(e => e.ObservedUtc).First()).ToList();
            // The master set holds future, UTC-kind entries whose status is Scheduled; everything
            // later that moves existing releases starts from it.
            var master = known.Where(e => e.Status == "Scheduled" && e.ScheduledUtc.Kind == DateTimeKind.Utc && e.ScheduledUtc > nowUtc).ToList();
            var plan = new ScheduleCorrectionPlan { WorkspaceId = workspace, GeneratedUtc = nowUtc, Actions = new List<ScheduleCorrectionAction>(), Notes = new List<string>() };
            // The slots are zero-padded "HH:mm", so ordinal string order equals time order. The
            // format check runs before the emptiness check.
            var slotValues = (postingSlots ?? Enumerable.Empty<string>()).Distinct().OrderBy(s => s).ToList();
            foreach (var s in slotValues) { DateTime parsed; if (!DateTime.TryParseExact(s, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) throw new ArgumentException("Posting slots must use HH:mm."); }
            if (slotValues.Count == 0) throw new ArgumentException("Provide at least one posting slot.");
            // Keeps YouTube entries whose local date falls inside the audit period. Ordering by
            // time and then RemoteId decides which release stays on a crowded day: the first one
            // remains.
            var youtube = master.Where(e => e.Platform == "YouTube" && TimeZoneInfo.ConvertTimeFromUtc(e.ScheduledUtc, zone).Date >= from && TimeZoneInfo.ConvertTimeFromUtc(e.ScheduledUtc, zone).Date <= through).OrderBy(e => e.ScheduledUtc).ThenBy(e => e.RemoteId).ToList();
            // If several current YouTube rows exist, the first in input order supplies the channel
            // account.
            var channel = coverageRows.FirstOrDefault(c => c.WorkspaceId == workspace && c.Platform == "YouTube" && c.IdentityCurrent);
            string channel_id = channel == null ? null : channel.AccountId;
            // Dates and moves are planned only if all of these hold: the channel has complete,
            // fresh coverage; every in-period YouTube entry belongs to that channel and is fresh;
            // and the audit has no Unknown YouTube finding.
            bool authoritative = channel != null && Complete(workspace, "YouTube", channel_id, coverageRows, nowUtc) && youtube.All(e => e.AccountId == channel_id && Fresh(e.ObservedUtc, nowUtc)) && !result.Findings.Any(f => f.Platform == "YouTube" && f.Severity == "Unknown");
            var reusable = new Queue<DateTime>();
            // This is a local calendar date, compared against the period dates in the loop below.
            var now = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, zone).Date;
            if (authoritative) for (var date = from; date <= through; date = date.AddDays(1))
            {
                var day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Skips today and past dates, dates that already hold a YouTube release, and dates
                // the audit does not report as known-empty (zero count) for YouTube.
                if (date <= now || youtube.Any(e => Day(e.ScheduledUtc, zone) == day) || !result.Days.Any(d => d.Platform == "YouTube" && d.Date == day && d.CoverageKnown && d.Count == 0)) continue;
                DateTime? safe = null;
                foreach (var slot in slotValues)
                {
                    // Takes the earliest slot that lands more than 15 minutes ahead. A slot whose
                    // conversion throws ArgumentException is skipped and the next one is tried.
                    try { var candidate = Engine.ToUtc(day + " " + slot, timeZoneId); if (candidate > nowUtc.AddMinutes(15)) { safe = candidate; break; } }
                    catch (ArgumentException) { }
                }
                // Dates are queued in ascending order, so the earliest empty dates are filled
                // first.
                if (safe.HasValue) reusable.Enqueue(safe.Value); else plan.Notes.Add("No safe unambiguous future posting slot exists on " + day + ".");
            }
            else plan.Notes.Add("YouTube schedule coverage is not freshly complete. Empty dates and master moves require verification first.");

            // Selects days holding more than one release; days with three or more come first, then
            // by date.
            var sameDays = youtube.GroupBy(e => Day(e.ScheduledUtc, zone)).Where(g => g.Count() > 1).OrderByDescending(g => g.Count() > 2).ThenBy(g => g.Key).ToList();
            // Overflow is the third and later releases on a day with more than two. For example, a
            // day with releases at 09:00, 12:00, 15:00 and 18:00 yields 15:00 and 18:00, unless
            // they fall within the next 24 hours.
            var overflow = sameDays.Where(g => g.Count() > 2).SelectMany(g => g.Skip(2)).Where(e => e.ScheduledUtc > nowUtc.AddHours(24)).ToList();
            // For releases sharing the exact same instant, every one after the first is a
            // candidate to move.
            var sameTimes = youtube.GroupBy(e => e.ScheduledUtc).Where(g => g.Count() > 1).SelectMany(g => g.Skip(1)).Where(e => e.ScheduledUtc > nowUtc.AddHours(24));
            // The order is overflow, then same-time duplicates, then, if rebalancing is on, the
            // second and later releases on any multi-release day. Grouping by Key keeps the first
            // occurrence, so overflow entries claim the earliest dates.
            var reassignments = overflow.Concat(sameTimes).Concat(rebalanceValidDays ? sameDays.SelectMany(g => g.Skip(1)).Where(e => e.ScheduledUtc > nowUtc.AddHours(24)) : Enumerable.Empty<ConformanceScheduleEntry>()).GroupBy(Key).Select(g => g.First()).ToList();
            foreach (var move in reassignments)
            {
                // Once dates run out, only overflow records get a note; other candidates are
                // silently left in place.
                if (!authoritative || reusable.Count == 0)
                { if (overflow.Contains(move)) plan.Notes.Add("No verified empty future date is available for overfull YouTube record " + move.RemoteId + ". Its original release is preserved."); continue; }
                var target = reusable.Dequeue();
                Add(plan, Move(workspace, move, target, "Keep one existing release on the donor day and move this existing future upload into the earliest verified empty future date. Releases within the next 24 hours are protected."), coverageRows, capabilities, nowUtc);
            }
            // Copies the known entries so the projection does not change the caller's entries.
            var projectedRows = known.Select(e => new ConformanceScheduleEntry { WorkspaceId = e.WorkspaceId, Platform = e.Platform, AccountId = e.AccountId, RemoteId = e.RemoteId, ObservationKey = e.ObservationKey, MediaKey = e.MediaKey, MediaConfirmed = e.MediaConfirmed, Title = e.Title, ScheduledUtc = e.ScheduledUtc, Status = e.Status, ObservedUtc = e.ObservedUtc }).ToList();
            // Applies every planned YouTube move to the projection, including blocked ones.
            foreach (var move in plan.Actions.Where(a => a.Platform == "YouTube" && a.Kind == "MoveExisting" && a.NewUtc.HasValue))
            {
                var old = projectedRows.FirstOrDefault(e => e.Platform == "YouTube" && e.AccountId == move.AccountId && e.RemoteId == move.RemoteId);
                if (old != null) old.ScheduledUtc = move.NewUtc.Value;
            }
            // Re-audits the projected schedule so the rules can be checked against the proposed
            // YouTube times.
            var forward = ScheduleConformanceAudit.Run(workspace, timeZoneId, from, through, nowUtc, projectedRows, coverageRows, 1, 2);
            foreach (var finding in forward.Findings.Where(f => f.Kind == "DifferentTime" && f.ExpectedUtc.HasValue && f.ActualUtc.HasValue && !String.IsNullOrEmpty(f.MediaKey)))
            {
                // The reference is the projected YouTube row at the expected time, and the
                // observed entry is the current master entry at the actual time. Both must be
                // media-confirmed with the same MediaKey.
                var reference = projectedRows.FirstOrDefault(e => e.Platform == "YouTube" && e.MediaConfirmed && e.MediaKey == finding.MediaKey && e.ScheduledUtc == finding.ExpectedUtc.Value);
                var observed = master.FirstOrDefault(e => e.Platform == finding.Platform && e.MediaConfirmed && e.MediaKey == finding.MediaKey && e.ScheduledUtc == finding.ActualUtc.Value);
                if (reference == null || observed == null) continue;
                var action = Move(workspace, observed, reference.ScheduledUtc, "Align this confirmed destination with the proposed YouTube master target after any parent move is verified.");
                var parent = plan.Actions.FirstOrDefault(a => a.Platform == "YouTube" && a.RemoteId == reference.RemoteId && a.AccountId == reference.AccountId);
                // Links the alignment to the YouTube move of the reference record. A blocked
                // parent blocks the child up front, and Add keeps it blocked.
                if (parent != null) { action.DependsOnActionId = parent.Id; if (parent.Blocked) { action.Blocked = true; action.BlockReason = "The parent YouTube master move is blocked and must be verified before this destination can change."; } }
                Add(plan, action, coverageRows, capabilities, nowUtc);
            }
            // "source-sha256:" is 14 characters long, so Substring(14) leaves the bare hash of
            // media already confirmed on YouTube.
            var usedHashes = new HashSet<string>(youtube.Where(e => e.MediaConfirmed && e.MediaKey != null && e.MediaKey.StartsWith("source-sha256:")).Select(e => e.MediaKey.Substring(14)));
            // Keeps unreviewed-free candidates that have a path, a positive length and a
            // 64-character lowercase hex hash not already used. Per hash it keeps the lowest Id,
            // and it orders the survivors by oldest modification time.
            var source_queue = new Queue<Video>((sourceCandidates ?? Enumerable.Empty<Video>()).Where(v => v != null && v.WorkspaceId == workspace && !v.NeedsReview && !String.IsNullOrEmpty(v.Path) && v.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(v.Hash ?? "", "^[a-f0-9]{64}$") && !usedHashes.Contains(v.Hash)).GroupBy(v => v.Hash).Select(g => g.OrderBy(v => v.Id).First()).OrderBy(v => v.ModifiedUtc).ThenBy(v => v.Id));
            // Every date the moves did not consume becomes an upload proposal. Once candidates run
            // out, the suggestion is null and the title asks for an additional video.
            while (reusable.Count > 0)
            {
                var target = reusable.Dequeue();
                Video suggestion = source_queue.Count > 0 ? source_queue.Dequeue() : null;
                var upload = new ScheduleCorrectionAction { WorkspaceId = workspace, Kind = "RequiresUpload", Platform = "YouTube", AccountId = channel_id, SourceVideoId = suggestion == null ? null : suggestion.Id, SourceHash = suggestion == null ? null : suggestion.Hash, Title = suggestion == null ? "Additional video required" : suggestion.Title ?? suggestion.Name, NewUtc = target, ObservedUtc = nowUtc, RequiredCapability = "YouTubeUpload", Reason = "A verified empty future date needs a new upload. The suggested source must be manually confirmed unused; filenames or missing associations are not proof." };
                Add(plan, upload, coverageRows, capabilities, nowUtc);
            }
            if (result.HasUnknown) plan.Notes.Add("Unresolved platform coverage is not repaired automatically. Unknown and partial destinations need verification before changes.");
            // Action Ids are sorted, so the plan Id does not depend on the order in which actions
            // were added.
            plan.Id = Hash(workspace + "|" + result.FromDate + "|" + result.ThroughDate + "|" + String.Join("|", plan.Actions.Select(a => a.Id).OrderBy(s => s)));
            // Blocked and pending counts are taken from the final action list.
            plan.Summary = plan.Actions.Count(a => !a.Blocked) + " applicable proposal(s), " + plan.Actions.Count(a => a.Blocked) + " blocked/manual proposal(s). Originals and source files remain unchanged until a separately authorized executor verifies and applies each action.";
            return plan;
        }
    }
}
