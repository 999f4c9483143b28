/*
 * Reads free-text scheduling requests and builds a conformance report for one creator workspace.
 * ScheduleAuditIntent classifies a request with keyword regexes and parses the audit window
 * length. ScheduleConformanceReader.Read loads the calendar, resolves YouTube, Meta and TikTok
 * identities, substitutes native Meta evidence where it is current, and records per-platform
 * coverage. Matching timed items become entries, and either the alignment audit or the health
 * audit runs on them. Unknown findings are then added for untimed targets, failed refreshes and
 * read issues before Summarize. Connector exceptions are caught, and most become planning holds or
 * calendar issues, so a partial read still yields a report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public static class ScheduleAuditIntent
    {
        /// <summary>
        /// Matches "today" as a whole word in any case, so "todays" does not count; a null request
        /// is read as empty and gives false.
        /// </summary>
        public static bool TodayOnly(string request)
        {
            return Regex.IsMatch(request ?? "", @"\btoday\b", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// All four tests must pass: a noon or 12 pm mention, a one-only limit, a scheduling noun
        /// and a move verb. For example, "move videos so only one is scheduled at noon" passes,
        /// while the same sentence without "move" fails.
        /// </summary>
        public static bool NoonOverlapFix(string request)
        {
            var r = (request ?? "").ToLowerInvariant();
            return Regex.IsMatch(r, @"\b(?:12(?::00)?\s*p\.?m\.?|noon)\b")
                && Regex.IsMatch(r, @"\b(?:only\s+(?:1|one)|(?:maximum|max)\s+(?:1|one))\b")
                && Regex.IsMatch(r, @"\b(?:scheduled|scheduling|posting|videos?)\b")
                && Regex.IsMatch(r, @"\b(?:move|reschedule|spread|rebalance)\b");
        }
        /// <summary>
        /// True for any noon-overlap request, or when a fix-type verb and a scheduling noun both
        /// appear. "fix the calendar" passes; "fix my thumbnail" does not.
        /// </summary>
        public static bool PrepareFixes(string request)
        {
            var r = (request ?? "").ToLowerInvariant();
            return NoonOverlapFix(request)
                || (Regex.IsMatch(r, @"\b(fix(?:es|ing)?|(?:auto[- ]?)?correct(?:ions?|ing)?|repair|rebalance|align)\b")
                    && Regex.IsMatch(r, @"\b(schedules?|scheduled|scheduling|calendar|platforms?|videos?|posting)\b"));
        }
        public static bool Matches(string request)
        {
            var r = (request ?? "").ToLowerInvariant();
            bool scheduleTopic = Regex.IsMatch(r, @"\b(schedule|scheduled|scheduling|calendar|posting|uploads?)\b");
            bool videoTopic = Regex.IsMatch(r, @"\b(videos?|vids?|vidoes?)\b");
            bool auditWord = Regex.IsMatch(r, @"\b(check|audit|review|ensure|verify)\b") || r.Contains("make sure");
            bool cadence = Regex.IsMatch(r, @"\b(minimum|maximum|min|max)\b") || r.Contains("per day") || r.Contains("every day") || r.Contains("everyday");
            // Only the bare word "audit", after trimming, counts on its own; "missing days"
            // anywhere also counts.
            if (r.Trim() == "audit" || r.Contains("missing days")
                || (scheduleTopic && (auditWord || cadence))
                || (videoTopic && cadence)
                || (r.Contains("youtube") && r.Contains("sync") && (scheduleTopic || videoTopic))) return true;
            return false;
        }
        /// <summary>
        /// Reads "next N days" with one or two digits and accepts 1 to 30. "next 7 days" gives 7,
        /// "next 45 days" throws, and "next 100 days" matches nothing and falls back to 30.
        /// </summary>
        public static int Days(string request)
        {
            var m = Regex.Match(request ?? "", @"\bnext\s+(\d{1,2})\s+days\b", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                int value = int.Parse(m.Groups[1].Value);
                if (value < 1 || value > 30) throw new ArgumentException("Choose an audit period of 1 to 30 days.");
                return value;
            }
            return 30;
        }
    }

    public sealed class ConformanceSnapshot
    {
        public ScheduleConformanceResult Result;
        public List<ConformanceCoverage> Coverage;
        public List<ConformanceScheduleEntry> Entries;
        /// <summary>
        /// Starts empty so a snapshot built directly has a usable set; Read replaces it with the
        /// platforms whose reads failed or stay unresolved.
        /// </summary>
        public HashSet<string> PlanningHolds = new HashSet<string>();
        public DateTime From, Through;
    }

    public static class ScheduleConformanceReader
    {
        /// <summary>
        /// Routes a calendar issue message to a platform by text. Published-history issues never
        /// count, a mention of the platform name counts, "Meta" counts for Facebook and Instagram,
        /// and an "App-scheduled" prefix counts for Instagram and TikTok. For example, "TikTok
        /// account could not be verified." affects only TikTok.
        /// </summary>
        internal static bool AffectsSchedule(string issue, string platform)
        {
            if (issue.IndexOf("published history", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (issue.IndexOf(platform, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if ((platform == "Facebook" || platform == "Instagram") && issue.IndexOf("Meta", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return (platform == "Instagram" || platform == "TikTok")
                && issue.StartsWith("App-scheduled", StringComparison.OrdinalIgnoreCase);
        }

        public static ConformanceSnapshot Read(AppState state, string workspace, DateTime from, DateTime through,
            bool referenceRefreshFailed = false, string target = "All platforms",
            IEnumerable<string> failedRefreshes = null, bool alignYouTube = false, int minimumPerDay = 0, bool forPlanning = false)
        {
            // Only a non-null state containing this workspace is accepted; anything else throws
            // before any connector is touched.
            if (state == null || !state.Workspaces.Any(w => w.Id == workspace)) throw new ArgumentException("Choose an existing creator workspace.");
            var planningHolds = new HashSet<string>();
            var settings = state.SettingsFor(workspace);
            var calendar = WorkspaceScheduleReader.Read(workspace, settings.TimeZoneId);
            var coverage = new List<ConformanceCoverage>();
            // Failure names are normalised so later lookups use platform names: the reference flag
            // means YouTube, and "Meta" expands to Facebook and Instagram.
            var failedSources = new HashSet<string>(failedRefreshes ?? Enumerable.Empty<string>());
            if (referenceRefreshFailed) failedSources.Add("YouTube");
            if (failedSources.Contains("Meta")) { failedSources.Add("Facebook"); failedSources.Add("Instagram"); }
            AccountIdentity youTubeIdentity = null;
            try { youTubeIdentity = AccountConnections.GetIdentity(workspace, "YouTube"); } catch { planningHolds.Add("YouTube"); }
            bool youTubeCache = false;
            try { youTubeCache = AccountConnections.IsYouTubeCacheComplete(workspace); } catch { }
            // YouTube coverage is complete when its refresh did not fail and either this is a
            // planning read, or the cache is complete and every unpublished YouTube item is
            // Scheduled with a time. The identity counts as current only if it belongs to this
            // workspace.
            coverage.Add(new ConformanceCoverage { WorkspaceId = workspace, Platform = "YouTube", AccountId = youTubeIdentity == null ? null : youTubeIdentity.ChannelId,
                IdentityCurrent = youTubeIdentity != null && youTubeIdentity.WorkspaceId == workspace, Complete = !failedSources.Contains("YouTube") && (forPlanning || (youTubeCache && !calendar.Items.Any(x => x.Platform == "YouTube" && x.Status != "Published" && (!x.ScheduledUtc.HasValue || x.Status != "Scheduled")))), ObservedUtc = youTubeIdentity == null ? DateTime.MinValue : youTubeIdentity.LastSyncUtc });
            MetaReadIdentity meta = null;
            MetaReadSnapshot metaHolds = null;
            try {
                var config = MetaConnectionSettings.LoadConfig(workspace);
                if (config != null) meta = new MetaConnectionClient(config, Path.Combine(Store.DataDirectory, "meta-connections"), new MetaBrokerHttpTransport(), u => false).GetIdentity(workspace);
                metaHolds = MetaConnectionSettings.LoadSnapshot(workspace);
            } catch { planningHolds.Add("Facebook"); planningHolds.Add("Instagram"); }
            MetaNativeScheduleAssessment nativeMeta = null;
            if (meta != null && MetaNativeScheduleEvidence.ValidBinding(workspace, meta.PageId, meta.InstagramId)) {
                try {
                    nativeMeta = MetaNativeScheduleEvidence.Assess(
                        MetaNativeScheduleEvidence.Load(workspace, meta.PageId, meta.InstagramId), workspace, meta.PageId, meta.InstagramId, settings.TimeZoneId, from, through, DateTime.UtcNow);
                    if (nativeMeta.Complete) {
                        // Selects imported Meta calendar items for the bound Page or Instagram
                        // account whose local date falls in from..through; items without a time
                        // are treated as inside the window. An unknown zone id throws here and is
                        // caught below, which drops native evidence.
                        Predicate<WorkspaceScheduleItem> inWindow = item => {
                            if (item.Provenance == "app-job" || item.Status == "Published" || item.WorkspaceId != workspace
                                || !((item.Platform == "Facebook" && item.AccountId == meta.PageId) || (item.Platform == "Instagram" && item.AccountId == meta.InstagramId))) return false;
                            if (!item.ScheduledUtc.HasValue) return true;
                            var nativeZone = TimeZoneInfo.FindSystemTimeZoneById(settings.TimeZoneId);
                            var zoned = TimeZoneInfo.ConvertTimeFromUtc(item.ScheduledUtc.Value, nativeZone).Date;
                            return zoned >= from.Date && zoned <= through.Date;
                        };
                        // A calendar item observed after the native proof makes that proof stale,
                        // so coverage stays incomplete. Otherwise those items are removed before
                        // the native items are added, so the newly added items are not removed as
                        // well.
                        if (calendar.Items.Any(item => inWindow(item) && item.ObservedUtc > nativeMeta.ObservedUtc)) {
                            nativeMeta.Complete = false;
                            nativeMeta.Reason = "A newer Meta observation exists; refresh the bounded native proof.";
                        } else { calendar.Items.RemoveAll(item => inWindow(item) && item.ObservedUtc <= nativeMeta.ObservedUtc); calendar.Items.AddRange(nativeMeta.Items); }
                    }
                } catch { nativeMeta = null; calendar.Issues.Add("Native Meta date-window evidence could not be read; automatic correction remains blocked."); }
            }
            string tikAccount = null;
            string tikUsername = null;
            try {
                var client = new TikTokConnectionClient(new TikTokConnectionConfig { BrokerOrigin = TikTokConnectionSettings.Load(workspace) },
                    Path.Combine(Store.DataDirectory, "tiktok-connections"), new MetaBrokerHttpTransport(), u => false);
                var tikIdentity = client.GetIdentity(workspace);
                if (tikIdentity != null) {
                    tikAccount = tikIdentity.OpenId;
                    string username;
                    // A username is used only when the published-account proof confirms it; it is
                    // lowercased to compare with observation batch ids.
                    if (TikTokPublishedAccountProof.TryGetUsername(client.GetCachedPublished(workspace), tikIdentity, DateTime.UtcNow, out username))
                        tikUsername = username.ToLowerInvariant();
                }
            } catch { calendar.Issues.Add("TikTok account could not be verified."); }
            foreach (string platform in new[] { "Instagram", "Facebook", "TikTok" }) {
                string account = platform == "Instagram" ? (meta == null ? null : meta.InstagramId)
                    : platform == "Facebook" ? (meta == null ? null : meta.PageId) : tikAccount;
                // Meta platforms default to the saved Meta snapshot time, and TikTok or a missing
                // snapshot defaults to DateTime.MinValue; a matching batch below overrides it.
                DateTime observed = platform == "TikTok" || metaHolds == null ? DateTime.MinValue : metaHolds.ObservedUtc;
                try {
                    var batches = NativeScheduleObservations.LoadAll(workspace, platform);
                    // Saved observations with no resolved account cannot be attributed, so the
                    // platform is held.
                    if (string.IsNullOrWhiteSpace(account) && batches.Count > 0) planningHolds.Add(platform);
                    // TikTok batches are keyed by username, Meta batches by account id; the newest
                    // matching batch wins.
                    var proof = batches.Where(b => b.WorkspaceId == workspace && (platform == "TikTok" ? b.AccountId == tikUsername : b.AccountId == account))
                        .OrderByDescending(b => b.ObservedUtc).FirstOrDefault();
                    if (proof != null) observed = proof.ObservedUtc;
                } catch { planningHolds.Add(platform); }
                // Only Facebook or Instagram with a complete native assessment can be complete, so
                // TikTok coverage rows are always incomplete.
                bool nativeClear = platform != "TikTok" && nativeMeta != null && nativeMeta.Complete;
                coverage.Add(new ConformanceCoverage { WorkspaceId = workspace, Platform = platform, AccountId = account,
                    IdentityCurrent = !string.IsNullOrWhiteSpace(account), Complete = nativeClear && !failedSources.Contains(platform),
                    ObservedUtc = nativeClear ? nativeMeta.ObservedUtc : observed });
            }
            // A second TikTok row keyed by username lets items recorded under the username pass
            // the belongs test. Last() is the TikTok row, because the loop ends with TikTok.
            if (!string.IsNullOrEmpty(tikUsername) && tikUsername != tikAccount)
                coverage.Add(new ConformanceCoverage { WorkspaceId = workspace, Platform = "TikTok", AccountId = tikUsername,
                    IdentityCurrent = true, Complete = false, ObservedUtc = coverage.Last().ObservedUtc });
            // Filtering happens after all rows exist, so a single-platform audit drops the other
            // rows, including their holds from coverage.
            if (!string.IsNullOrEmpty(target) && target != "All platforms") coverage.RemoveAll(c => c.Platform != target);
            // An item belongs only if some coverage row for its platform has a current identity
            // and the same non-empty account id.
            Func<WorkspaceScheduleItem, bool> belongs = item => item.WorkspaceId == workspace && coverage.Any(c => c.Platform == item.Platform
                && c.IdentityCurrent && !string.IsNullOrEmpty(c.AccountId) && c.AccountId == item.AccountId);
            var entries = new List<ConformanceScheduleEntry>();
            // Untimed items are left out of entries and reported as UnplacedTargets further down.
            foreach (var item in calendar.Items.Where(x => x.ScheduledUtc.HasValue && belongs(x))) {
                // Planning reads skip published posts and also skip the source lookups below.
                if (forPlanning && item.Status == "Published") continue;
                string source = null;
                if (!forPlanning) try { source = CalendarRemoteIdentity.SourceGroup(item.Platform, item.RemoteId, item.Permalink, linkId => NativeMediaGroups.Lookup(workspace, item.Platform, item.AccountId, linkId, item.ObservationKey)); } catch { }
                // App jobs whose observation key already carries a source hash use it as their
                // media key when the group lookup found nothing.
                if (source == null && item.Provenance == "app-job" && (item.ObservationKey ?? "").StartsWith("source-sha256:", StringComparison.Ordinal))
                    source = item.ObservationKey;
                // A YouTube link still needing review is ignored, so the entry stays unconfirmed.
                if (!forPlanning && source == null && item.Platform == "YouTube") try { var linked = RemoteSourceLinks.Resolve(state, workspace, item.AccountId, item.RemoteId); if (linked != null && !linked.NeedsReview) source = "source-sha256:" + linked.Hash; } catch { }
                entries.Add(new ConformanceScheduleEntry { AppManaged = item.Provenance == "app-job",
                    WorkspaceId = workspace, Platform = item.Platform, AccountId = item.AccountId, RemoteId = item.RemoteId,
                    ObservationKey = item.ObservationKey, MediaKey = source, MediaConfirmed = !string.IsNullOrWhiteSpace(source),
                    Title = item.Title, ScheduledUtc = item.ScheduledUtc.Value,
                    Status = item.Provenance == "app-job" && item.Status == "App scheduled" ? "Scheduled" : item.Status,
                    ObservedUtc = item.ObservedUtc });
            }
            // This runs after entries are built but before the audit, so the audit sees these
            // platforms as incomplete.
            foreach (var source in coverage) if (calendar.Issues.Any(issue => AffectsSchedule(issue, source.Platform))) { source.Complete = false; planningHolds.Add(source.Platform); }
            var nowUtc = DateTime.UtcNow;
            string[] planTargets = string.IsNullOrEmpty(target) || target == "All platforms" ? null : new[] { target };
            // Alignment passes the fixed values 1 and 2. The health check clamps MaxPerDay to
            // 1..2, so a setting of 5 becomes 2 and 0 becomes 1.
            var result = alignYouTube
                ? ScheduleConformanceAudit.Run(workspace, settings.TimeZoneId, from, through, nowUtc, entries, coverage, 1, 2)
                : ScheduleConformanceAudit.RunHealth(workspace, settings.TimeZoneId, from, through, nowUtc, entries, coverage,
                    planTargets, minimumPerDay, Math.Max(1, Math.Min(2, settings.MaxPerDay)));
            // Untimed unpublished targets give one Unknown finding per audited platform, with its
            // count.
            foreach (var group in calendar.Items.Where(x => belongs(x) && result.Platforms.Contains(x.Platform)
                && !x.ScheduledUtc.HasValue && x.Status != "Published").GroupBy(x => x.Platform))
                result.Findings.Add(new ConformanceFinding { Severity = "Unknown", Kind = "UnplacedTargets", Platform = group.Key,
                    Message = group.Count() + " observed targets have no exact date or time." });
            // Only audited platforms get a refresh-failed finding.
            foreach (string platform in result.Platforms.Where(failedSources.Contains))
                result.Findings.Add(new ConformanceFinding { Severity = "Unknown", Kind = "RefreshFailed", Platform = platform,
                    Message = "The latest " + platform + " check failed. The report uses saved observations." });
            // An issue affecting several platforms yields one finding for each of them.
            foreach (string issue in calendar.Issues)
                foreach (string platform in result.Platforms.Where(p => AffectsSchedule(issue, p))) result.Findings.Add(new ConformanceFinding { Severity = "Unknown", Kind = "SourceReadIssue", Platform = platform, Message = issue });
            // Runs last so the counts include every finding added above.
            Summarize(result);
            return new ConformanceSnapshot { Result = result, Coverage = coverage, Entries = entries, From = from, Through = through, PlanningHolds = planningHolds };
        }

        /// <summary>
        /// Counts only Warning and Unknown severities; any Unknown sets HasUnknown and blocks the
        /// all-clear. For example, 2 warnings and 1 unknown give "2 findings · 1 checks need
        /// verification. Partial or unavailable queues prevent an all-clear."
        /// </summary>
        public static void Summarize(ScheduleConformanceResult result)
        {
            int warnings = result.Findings.Count(f => f.Severity == "Warning");
            int unknown = result.Findings.Count(f => f.Severity == "Unknown");
            result.HasUnknown = unknown > 0;
            result.Summary = warnings + " findings · " + unknown + " checks need verification. " +
                (unknown > 0 ? "Partial or unavailable queues prevent an all-clear." :
                    warnings > 0 ? "Review findings before changing any schedules." : "No issues found in the checked period.");
        }

    }
}
