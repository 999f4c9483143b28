/*
 * Builds the per-platform schedule-correction adapters for a workspace and decides whether a
 * proposed move fits on its target local day. Create builds YouTube and Meta adapters from stored
 * connections and hands each Meta adapter a capacity-check delegate, which defaults to
 * FreshFacebookTargetCapacity or FreshTargetCapacity. The Facebook check tries the generic
 * conformance-based capacity first and falls back to journal and native-schedule evidence only
 * when that fails. Capabilities runs Create, then adds explanation-only entries for requested
 * platforms that produced no adapter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public static class UnifiedScheduleAdapters
    {
        /// <summary>
        /// If the generic check fails, the move is still allowed only when every other
        /// non-cancelled journal job on the target local day is a verified, card-corroborated
        /// schedule that shares no media with the action.
        /// </summary>
        public static bool FreshFacebookTargetCapacity(AppState state, string workspace, string page, string instagram, string zone, UnifiedCorrectionAction action)
        {
            if (FreshTargetCapacity(state, workspace, zone, action)) return true;
            // The action must belong to this page and workspace, and carry a UTC-kind old time and
            // a remote id.
            if (action == null || action.Platform != "Facebook" || action.WorkspaceId != workspace || action.AccountId != page || action.OldUtc == null || action.OldUtc.Value.Kind != DateTimeKind.Utc || string.IsNullOrWhiteSpace(action.RemoteId) || !MetaNativeScheduleEvidence.ValidBinding(workspace, page, instagram)) return false;
            var terminalJournal = new MetaPublishingJournal(Path.Combine(Store.DataDirectory, "facebook-publishing"));
            var jobs = terminalJournal.ReadForPage(workspace, page, state.Videos);
            var envelope = MetaNativeScheduleEvidence.Load(workspace, page, instagram);
            var now = DateTime.UtcNow;
            // Without saved evidence, or when the planner evaluator reports the target time
            // unavailable, the move is refused.
            if (envelope == null || !MetaPlannerDayCapacityEvaluator.EvaluateRange(envelope, envelope.PlannerTimeZoneProof, action, zone, now).TargetTimeAvailable) return false;
            var tz = TimeZoneInfo.FindSystemTimeZoneById(zone);
            // The day is taken in the planner zone. For example, 03:00 UTC in a zone five hours
            // behind UTC lands on the previous local date.
            var day = TimeZoneInfo.ConvertTimeFromUtc(action.NewUtc.Value, tz).Date;
            // The invariant format keeps this string comparable with the card Date values.
            var localDay = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            foreach (var j in jobs.Where(j => j.State != "Cancelled" && TimeZoneInfo.ConvertTimeFromUtc(j.TargetUtc, tz).Date == day))
            {
                // The action's own verified video is skipped so it is not counted against itself.
                if (j.VideoId == action.RemoteId && j.State == "Verified scheduled") continue;
                // Any other job on that day blocks the move unless a Facebook card for the same
                // day and video corroborates it.
                if (!(j.State == "Verified scheduled" && !string.IsNullOrEmpty(j.VideoId) && envelope.Range.Observation.Cards.Any(c => c.Date == localDay && c.Platform == "Facebook" && c.RemoteId == j.VideoId && c.ScheduledIdentityCorroborated))) return false;
                // A job with the same source hash would put identical media twice on one day.
                if (!string.IsNullOrEmpty(action.MediaKey) && action.MediaKey == "source-sha256:" + j.SourceHash) return false;
            }
            foreach (var c in envelope.Range.Observation.Cards.Where(c => c.Platform == "Facebook" && c.Date == localDay && c.RemoteId != action.RemoteId))
            {
                // Native cards for other videos on that day also block the move when they map to
                // the action's media group.
                if (!string.IsNullOrEmpty(action.MediaKey) && !string.IsNullOrEmpty(c.RemoteId) && NativeMediaGroups.Lookup(workspace, "Facebook", page, c.RemoteId, null) == action.MediaKey) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false when there is no new time; an unknown zone id makes FindSystemTimeZoneById
        /// throw.
        /// </summary>
        static bool FreshTargetCapacity(AppState state, string workspace, string zone, UnifiedCorrectionAction action)
        {
            if (action == null || action.NewUtc == null) return false;
            var tz = TimeZoneInfo.FindSystemTimeZoneById(zone);
            var day = TimeZoneInfo.ConvertTimeFromUtc(action.NewUtc.Value, tz).Date;
            // Conformance is read for the single target day only.
            return UnifiedTargetCapacity.IsAvailable(ScheduleConformanceReader.Read(state, workspace, day, day, false), workspace, zone, action, DateTime.UtcNow);
        }

        /// <summary>
        /// A null selectedPlatforms means every platform is wanted. An InvalidOperationException in
        /// either section leaves that section's adapters out and still returns the rest.
        /// </summary>
        public static List<IUnifiedCorrectionAdapter> Create(AppState state, string workspace, string zone, Func<UnifiedCorrectionAction, CancellationToken, Task<bool>> facebookCapacityCheck = null, InstagramNativeBrowserTransport instagramNativeTransport = null, Func<UnifiedCorrectionAction, CancellationToken, Task<bool>> instagramNativeCapacityCheck = null, IEnumerable<string> selectedPlatforms = null)
        {
            var list = new List<IUnifiedCorrectionAdapter>();
            // The comparison is ordinal, so names must match case exactly.
            var selected = selectedPlatforms == null ? null : new HashSet<string>(selectedPlatforms, StringComparer.Ordinal);
            if (selected == null || selected.Contains("YouTube"))
            try
            {
                var yt = new AccountConnectionService(Path.Combine(Store.DataDirectory, "accounts"), new AccountHttpTransport(), url => false);
                var id = yt.GetIdentity(workspace, "YouTube");
                // An identity stored for another workspace is ignored.
                if (id != null && id.WorkspaceId == workspace)
                    list.Add(new YouTubeUnifiedCorrectionAdapter(workspace, id.ChannelId, zone, state, yt));
            }
            catch (InvalidOperationException) { }
            bool facebookRequested = selected == null || selected.Contains("Facebook");
            bool instagramRequested = selected == null || selected.Contains("Instagram");
            // When neither Meta platform is requested, the Meta config is never loaded.
            if (!facebookRequested && !instagramRequested) return list;
            try
            {
                var cfg = MetaConnectionSettings.LoadConfig(workspace);
                // Without config or identity, only the YouTube adapter, if any, is returned.
                if (cfg == null) return list;
                var meta = new MetaConnectionClient(cfg, Path.Combine(Store.DataDirectory, "meta-connections"), new MetaBrokerHttpTransport(), url => false);
                var id = meta.GetIdentity(workspace);
                if (id == null) return list;
                if (facebookRequested)
                list.Add(new FacebookUnifiedCorrectionAdapter(workspace, id.PageId, meta, new FacebookVideoScheduleWriter(new MetaBrokerHttpTransport(), cfg.GraphVersion), facebookCapacityCheck ?? ((action, ct) =>
                {
                    ct.ThrowIfCancellationRequested();
                    return Task.FromResult(FreshFacebookTargetCapacity(state, workspace, id.PageId, id.InstagramId, zone, action));
                })));
                // Instagram is only wired when the identity has an Instagram id, and its default
                // check uses only generic capacity.
                if (instagramRequested && !string.IsNullOrWhiteSpace(id.InstagramId))
                    list.AddRange(InstagramCorrectionComposition.Create(workspace, id.InstagramId, id.PageId, zone, new InstagramLocalJobRepository(Path.Combine(Store.DataDirectory, "instagram-local-jobs")), (action, ct) => { ct.ThrowIfCancellationRequested(); return Task.FromResult(FreshTargetCapacity(state, workspace, zone, action)); }, instagramNativeTransport, instagramNativeCapacityCheck));
            }
            catch (InvalidOperationException) { }
            return list;
        }

        public static List<UnifiedCorrectionCapability> Capabilities(AppState state, string workspace, string zone, string scope = "All platforms")
        {
            // Empty or "All platforms" becomes null, which Create treats as no filter.
            var scopes = string.IsNullOrEmpty(scope) || scope == "All platforms"
                ? null
                : new[] { scope };
            var caps = Create(state, workspace, zone, selectedPlatforms: scopes).Select(a => a.Capability).ToList();
            // Each listed platform in scope that lacks a capability gets an entry with an
            // explanation text only.
            foreach (var platform in new[] { "YouTube", "Facebook", "Instagram", "TikTok" })
            if (scopes == null || scope == platform)
            if (!caps.Any(c => c.Platform == platform)) caps.Add(new UnifiedCorrectionCapability { Platform = platform, AvailabilityExplanation = platform == "TikTok" ? "Native replacement review is available for exact linked videos. Automatic moves stay blocked until the complete native queue and later copy are verified." : platform == "Instagram" ? "Some native copies offer rescheduling in Meta. Automatic correction requires verified controls, timezone and target-day capacity; account refresh alone does not enable it." : "Connect the intended account and enable the required editing permission." });
            return caps;
        }
    }
}
