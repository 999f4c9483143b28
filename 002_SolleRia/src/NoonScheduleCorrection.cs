/*
 * Builds a plan that keeps one local-noon release per platform, account and date, and proposes
 * moving each extra to noon on a later date that has no scheduled post. It also provides two
 * Facebook checks that mark facts as API-verified. BindNativeVideo and VerifyFactsAsync change the
 * facts in place, setting ApiVerified, ObservedUtc and, for BindNativeVideo, RemoteId. Build then
 * reads those fields to decide whether a move is Prepared or Blocked, so the checks must run
 * before Build for their results to count. Coverage gaps and platforms with no coverage become
 * blocked ManualReview actions in the same plan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public static class NoonScheduleCorrection
    {
        /// <summary>
        /// True only for a UTC time in the last 24 hours, up to 5 minutes ahead. With now at 12:00
        /// UTC, a time of 11:59 the previous day is false. Local or Unspecified kinds are always
        /// false.
        /// </summary>
        static bool Fresh(DateTime time, DateTime now)
        {
            return time.Kind == DateTimeKind.Utc && time > now.AddHours(-24) && time <= now.AddMinutes(5);
        }

        public static UnifiedCorrectionPlan Build(
            string workspace,
            string zoneId,
            DateTime from,
            DateTime through,
            DateTime now,
            IEnumerable<UnifiedCorrectionFact> facts,
            IEnumerable<ConformanceCoverage> coverage,
            IEnumerable<UnifiedCorrectionCapability> capabilities,
            string platformFilter,
            DateTime? sourceDate = null)
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
            // Keeps future, UTC, Scheduled facts for the workspace. It then collapses repeated
            // observations of the same post (by remote id, or by observation key when there is no
            // id) to the latest one, so a post is never counted twice.
            var rows = facts
                .Where(p => p.WorkspaceId == workspace && (platformFilter == "All platforms" || p.Platform == platformFilter) && p.Status == "Scheduled" && p.ScheduledUtc.HasValue && p.ScheduledUtc.Value.Kind == DateTimeKind.Utc && p.ScheduledUtc.Value > now)
                .GroupBy(p => p.Platform + "|" + p.AccountId + "|" + (!String.IsNullOrEmpty(p.RemoteId) ? "id:" + p.RemoteId : "observation:" + p.ObservationKey))
                .Select(g => g.OrderByDescending(p => p.ObservedUtc).First())
                .ToList();
            var plan = new UnifiedCorrectionPlan { WorkspaceId = workspace, GeneratedUtc = now, ScopeLabel = sourceDate.HasValue ? "Keep one noon release on " + sourceDate.Value.ToString("MMM d") + "; move extras to later empty dates" : "Keep one noon release; move extras to later empty dates", FromDate = from.ToString("yyyy-MM-dd"), ThroughDate = through.ToString("yyyy-MM-dd") };
            // Noon means local 12:00 exactly, with the local date inside from..through and on
            // sourceDate when one is given. A 12:01 release is not counted.
            var noon = rows.Where(p =>
            {
                var local = TimeZoneInfo.ConvertTimeFromUtc(p.ScheduledUtc.Value, zone);
                return local.Date >= from.Date && local.Date <= through.Date && (!sourceDate.HasValue || local.Date == sourceDate.Value.Date) && local.Hour == 12 && local.Minute == 0;
            });
            // Every future scheduled row marks its local date as occupied, whatever its time or
            // whether it falls in the range. An "empty date" therefore means no post at all for
            // that platform and account.
            var occupied = new HashSet<string>(rows.Select(p => p.Platform + "|" + p.AccountId + "|" + TimeZoneInfo.ConvertTimeFromUtc(p.ScheduledUtc.Value, zone).ToString("yyyy-MM-dd")));
            foreach (var group in noon.GroupBy(p => p.Platform + "|" + p.AccountId + "|" + TimeZoneInfo.ConvertTimeFromUtc(p.ScheduledUtc.Value, zone).ToString("yyyy-MM-dd")))
            {
                // The first row in ordinal order stays; the rest become actions. The sort key is
                // the media key when media is confirmed, otherwise the remote id. Three noon rows
                // on one date give two actions.
                foreach (var row in group.OrderBy(p => p.MediaConfirmed ? p.MediaKey : p.RemoteId, StringComparer.Ordinal).Skip(1))
                {
                    var action = new UnifiedCorrectionAction { WorkspaceId = workspace, Platform = row.Platform, AccountId = row.AccountId, RemoteId = row.RemoteId, ObservationKey = row.ObservationKey, MediaKey = row.MediaKey, Kind = "ScheduleUpdate", Title = row.Title, OldUtc = row.ScheduledUtc, ObservedUtc = row.ObservedUtc, Status = "Prepared", RequiredAction = "Keep one noon release. Move this extra to noon on a later empty date; preserve its content and metadata." };
                    var capability = capabilities.FirstOrDefault(c => c.Platform == row.Platform && c.AccountId == row.AccountId);
                    // Checks run in order and the first failure sets the reason. First, fresh,
                    // complete, current coverage for the account. Then the row itself:
                    // API-verified, or local-job verified with an "appjob:" id, plus a fresh
                    // observation and a non-blank id. Last, read and update capability.
                    if (!coverage.Any(c => c.WorkspaceId == workspace && c.Platform == row.Platform && c.AccountId == row.AccountId && c.IdentityCurrent && c.Complete && Fresh(c.ObservedUtc, now))) action.BlockedReason = "Refresh complete current-account schedule coverage before selecting an empty date.";
                    else if ((!row.ApiVerified && (!row.LocalJobVerified || !(row.RemoteId ?? "").StartsWith("appjob:", StringComparison.Ordinal))) || !Fresh(row.ObservedUtc, now) || String.IsNullOrWhiteSpace(row.RemoteId)) action.BlockedReason = "This exact video needs fresh platform verification before it can be moved.";
                    else if (capability == null || !capability.ReadSchedule || !capability.UpdateSchedule) action.BlockedReason = "Schedule editing is not available for this connected platform.";
                    if (action.BlockedReason == null)
                    {
                        // Scans day by day from the day after the post's local date through the
                        // end of the range. It takes the first unoccupied date whose noon is more
                        // than 15 minutes after now. For a post on day 3 with days 4 and 5
                        // occupied, day 6 is chosen.
                        var localDate = TimeZoneInfo.ConvertTimeFromUtc(row.ScheduledUtc.Value, zone).Date;
                        for (var candidate = localDate.AddDays(1); candidate <= through.Date; candidate = candidate.AddDays(1))
                        {
                            var key = row.Platform + "|" + row.AccountId + "|" + candidate.ToString("yyyy-MM-dd");
                            if (occupied.Contains(key))
                                continue;
                            var utc = Engine.ToUtc(candidate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " 12:00", zoneId);
                            if (utc <= now.AddMinutes(15))
                                continue;
                            action.NewUtc = utc;
                            // Reserving the date stops a later extra in the same plan from
                            // choosing it too.
                            occupied.Add(key);
                            break;
                        }
                        // Reached when every remaining date is occupied or too close to now,
                        // including when the post is already on the last day of the range.
                        if (!action.NewUtc.HasValue) action.BlockedReason = "No later empty date was verified in this review period.";
                    }
                    if (action.BlockedReason != null)
                    {
                        action.Status = "Blocked";
                        // Blocked rows on these three platforms with a 10–30 digit id may still
                        // get a date. Their status stays Blocked, and they use a stricter
                        // 30-minute margin and a warning in RequiredAction.
                        if ((row.Platform == "Facebook" || row.Platform == "TikTok" || row.Platform == "Instagram") && Regex.IsMatch(row.RemoteId ?? "", "^[0-9]{10,30}$"))
                        {
                            if (!action.NewUtc.HasValue)
                            {
                                var localDate = TimeZoneInfo.ConvertTimeFromUtc(row.ScheduledUtc.Value, zone).Date;
                                for (var candidate = localDate.AddDays(1); candidate <= through.Date; candidate = candidate.AddDays(1))
                                {
                                    var key = row.Platform + "|" + row.AccountId + "|" + candidate.ToString("yyyy-MM-dd");
                                    if (occupied.Contains(key)) continue;
                                    var utc = Engine.ToUtc(candidate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " 12:00", zoneId);
                                    if (utc <= now.AddMinutes(30)) continue;
                                    action.NewUtc = utc; occupied.Add(key);
                                    action.RequiredAction = "Tentative later date only; target capacity is NOT verified. Open the exact-video replacement review and verify its target before creating a copy. The old copy remains until separately approved cleanup.";
                                    break;
                                }
                            }
                        }
                    }
                    action.Id = UnifiedScheduleCorrection.ActionId(action);
                    plan.Actions.Add(action);
                }
            }
            // Each stale, incomplete or non-current coverage entry in scope adds its own blocked
            // review. These are added even when no noon rows exist for that account.
            foreach (var c in coverage.Where(c => c.WorkspaceId == workspace && (platformFilter == "All platforms" || c.Platform == platformFilter) && (!c.IdentityCurrent || !c.Complete || !Fresh(c.ObservedUtc, now))))
            {
                var action = new UnifiedCorrectionAction { WorkspaceId = workspace, Platform = c.Platform, AccountId = c.AccountId, Kind = "ManualReview", Status = "Blocked", Title = "Noon schedule needs verification", BlockedReason = "This queue is incomplete or outdated; Midnight cannot confirm how many noon releases it contains.", RequiredAction = "Refresh the native schedule. No post will be moved from incomplete evidence." };
                action.Id = UnifiedScheduleCorrection.ActionId(action); plan.Actions.Add(action);
            }
            // A platform in this fixed list with no coverage for the workspace gets a connect
            // prompt. AccountId stays unset because no account is known.
            foreach (var p in new[]{"YouTube","Facebook","Instagram","TikTok"}.Where(p => (platformFilter == "All platforms" || p == platformFilter) && !coverage.Any(c => c.WorkspaceId == workspace && c.Platform == p)))
            {
                var action = new UnifiedCorrectionAction { WorkspaceId = workspace, Platform = p, Kind = "ManualReview", Status = "Blocked", Title = "Connect account to check noon releases", BlockedReason = "No current schedule evidence is available for this platform.", RequiredAction = "Connect and refresh this account before checking its noon releases." };
                action.Id = UnifiedScheduleCorrection.ActionId(action); plan.Actions.Add(action);
            }
            // Counts cover all actions, including the coverage and connect reviews added above.
            plan.Summary = "Noon only: " + plan.Actions.Count(p => p.Status == "Prepared") + " extra releases ready for review; " + plan.Actions.Count(p => p.Status == "Blocked") + " checks need verification. Other times and metadata stay unchanged.";
            // Action ids are sorted before hashing, so the order in which actions were added does
            // not change the plan id.
            plan.Id = UnifiedScheduleCorrection.Hash(workspace + "|noon-only|" + plan.FromDate + "|" + plan.ThroughDate + "|" + String.Join("|", plan.Actions.Select(p => p.Id).OrderBy(p => p)));
            return plan;
        }
    }

    public static class FacebookScheduleProof
    {
        /// <summary>
        /// Returns true only when the native copy-link record and the API observation both match
        /// this scheduled Facebook fact. On success the fact's RemoteId is replaced by the video
        /// id.
        /// </summary>
        public static bool BindNativeVideo(UnifiedCorrectionFact fact, Dictionary<string, object> native, FacebookScheduleObservation proof, DateTime now)
        {
            if (fact == null || native == null || proof == null || fact.Platform != "Facebook" || fact.Status != "Scheduled") return false;
            // Missing keys read as null, and values are converted to strings with the invariant
            // culture before comparison.
            Func<string, string> read = k => native.ContainsKey(k) ? Convert.ToString(native[k], CultureInfo.InvariantCulture) : null;
            object supported; DateTime observed;
            // "supported" must be a boxed true. The native record must also match platform,
            // provenance, post id, page and video id. Its UTC observedUtc must fall between 5
            // minutes ago and 1 minute ahead.
            if (!native.TryGetValue("supported", out supported) || !(supported is bool) || !(bool)supported || read("platform") != "Facebook" || read("provenance") != "native-copy-post-link" || read("nativePostId") != fact.RemoteId || read("assetId") != fact.AccountId || read("videoId") != proof.VideoId || !Regex.IsMatch(proof.VideoId ?? "", "^[0-9]{10,30}$") || !DateTime.TryParse(read("observedUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out observed) || observed.Kind != DateTimeKind.Utc || observed < now.AddMinutes(-5) || observed > now.AddMinutes(1)) return false;
            // A null Published counts as published and rejects the proof. The scheduled times must
            // match exactly.
            if (proof.PageId != fact.AccountId || (proof.Published ?? true) || proof.Status == "Failed" || !fact.ScheduledUtc.HasValue || proof.ScheduledUtc != fact.ScheduledUtc || proof.ObservedUtc.Kind != DateTimeKind.Utc || proof.ObservedUtc < now.AddMinutes(-5) || proof.ObservedUtc > now.AddMinutes(1)) return false;
            fact.RemoteId = proof.VideoId; fact.ApiVerified = true; fact.ObservedUtc = proof.ObservedUtc; return true;
        }
        /// <summary>
        /// For each Facebook fact of this workspace and page, verification is cleared first. It is
        /// then set again only if a fresh read confirms the scheduled video, so a skipped or failed
        /// read leaves it false.
        /// </summary>
        public static async Task VerifyFactsAsync(string workspace, string page, IEnumerable<UnifiedCorrectionFact> facts, Func<string, CancellationToken, Task<FacebookScheduleObservation>> read, CancellationToken ct)
        {
            foreach (var fact in facts.Where(f => f.WorkspaceId == workspace && f.Platform == "Facebook" && f.AccountId == page))
            {
                fact.ApiVerified = false;
                // Only all-digit ids up to 40 long that are still Scheduled with a time are read.
                // Others stay unverified.
                if (!Regex.IsMatch(fact.RemoteId ?? "", "^[0-9]{1,40}$") || fact.Status != "Scheduled" || !fact.ScheduledUtc.HasValue) continue;
                try
                {
                    ct.ThrowIfCancellationRequested();
                    var proof = await read(fact.RemoteId, ct).ConfigureAwait(false);
                    // Freshness uses DateTime.UtcNow here rather than a passed-in now. The window
                    // is after 5 minutes ago and at most 1 minute ahead.
                    if (proof != null && proof.PageId == page && proof.VideoId == fact.RemoteId && !(proof.Published ?? true) && proof.Status != "Failed" && proof.ScheduledUtc == fact.ScheduledUtc && proof.ObservedUtc.Kind == DateTimeKind.Utc && proof.ObservedUtc > DateTime.UtcNow.AddMinutes(-5) && proof.ObservedUtc <= DateTime.UtcNow.AddMinutes(1))
                    {
                        fact.ApiVerified = true;
                        fact.ObservedUtc = proof.ObservedUtc;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { continue; }
            }
        }
    }
    /// <summary>
    /// Holds one read of a Facebook video's schedule state. The checks above compare it field by
    /// field with a fact.
    /// </summary>
    public sealed class FacebookScheduleObservation { public string VideoId { get; set; } public string PageId { get; set; } public bool? Published { get; set; } public DateTime? ScheduledUtc { get; set; } public DateTime ObservedUtc { get; set; } public string Status { get; set; } }
    /// <summary>
    /// Carries whether the outcome of a failed schedule write is unknown, as opposed to known to
    /// have failed.
    /// </summary>
    public sealed class FacebookScheduleWriteException : InvalidOperationException { public bool OutcomeUnknown { get; private set; } public FacebookScheduleWriteException(string message, bool unknown) : base(message) { OutcomeUnknown = unknown; } }
}
