/*
 * Builds a per-workspace calendar view by merging schedule and history rows from YouTube, Meta,
 * native Facebook/Instagram/TikTok observations, app-managed jobs, published history, and Planner
 * and Studio caches. Every row goes through Add, which drops rows for other workspaces, converts
 * its time to the display zone, and dedupes on an identity key. The identities dictionary maps
 * each key to a row's index in view.Items, so later sources can replace earlier rows in place.
 * Each source is read inside its own try, so a failing source adds an issue line and the other
 * sources still load. After merging, superseded browser rows are removed, Studio copy file names
 * are matched, and rows are sorted by scheduled time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolleRia
{
    // An absent explicit workspace is rejected.
    public sealed class WorkspaceScheduleReaderService
    {
        /// <summary>
        /// The one collaborator. Read also type-tests it for optional interfaces and for the
        /// concrete cached type, which decides which extra caches are consulted.
        /// </summary>
        private readonly IWorkspaceScheduleSource source;
        public WorkspaceScheduleReaderService(IWorkspaceScheduleSource value)
        { if (value == null) throw new ArgumentNullException("source"); source = value; }

        /// <summary>
        /// Throws for null, blank, longer than 128 characters, or containing any control character.
        /// Read calls this before touching any source; ReadMany turns the throw into a placeholder
        /// view.
        /// </summary>
        private static void Workspace(string workspace)
        {
            if (string.IsNullOrWhiteSpace(workspace) || workspace.Length > 128 || workspace.Any(char.IsControl))
                throw new ArgumentException("An explicit workspace ID is required.");
        }
        /// <summary>
        /// Non-Meta platforms such as TikTok always pass. Facebook compares against meta.PageId and
        /// Instagram against meta.InstagramId; a null meta or blank id returns false, so Meta
        /// native batches are dropped when the current identity is unknown. Example: platform
        /// "Facebook", PageId "p1": account "p1" gives true, "p2" gives false.
        /// </summary>
        internal static bool CurrentNativeAccount(string platform, string account, MetaReadIdentity meta)
        { if (platform != "Instagram" && platform != "Facebook") return true;
            string id = meta == null ? null : platform == "Facebook" ? meta.PageId : meta.InstagramId;
            return !string.IsNullOrWhiteSpace(id) && account == id; }
        /// <summary>
        /// Dedupe key: a JSON array of workspace, platform, account, a kind tag, and either the
        /// observation key or the canonical remote id. Array encoding keeps field boundaries
        /// unambiguous. The "observation"/"remote" tag keeps the two id spaces apart even if their
        /// values coincide.
        /// </summary>
        private static string Identity(WorkspaceScheduleItem item)
        { var s = new System.Web.Script.Serialization.JavaScriptSerializer(); return s.Serialize(new[] {
            item.WorkspaceId, item.Platform, item.AccountId, string.IsNullOrEmpty(item.RemoteId) ? "observation" : "remote",
            string.IsNullOrEmpty(item.RemoteId) ? item.ObservationKey : CalendarRemoteIdentity.Canonical(item.Platform, item.RemoteId, item.Permalink) }); }
        /// <summary>
        /// Rows for another workspace, with a blank account, or with neither a remote id nor an
        /// observation key are dropped silently. publishedHistory forces replacement of an existing
        /// row with the same identity.
        /// </summary>
        private static void Add(WorkspaceScheduleView view, WorkspaceScheduleItem item, TimeZoneInfo zone, Dictionary<string, int> identities, bool publishedHistory = false)
        {
            if (item.WorkspaceId != view.WorkspaceId || string.IsNullOrWhiteSpace(item.AccountId) ||
                (string.IsNullOrWhiteSpace(item.RemoteId) && string.IsNullOrWhiteSpace(item.ObservationKey))) return;
            if (item.ScheduledUtc.HasValue)
            {
                // A timestamp whose Kind is not Utc cannot be placed reliably. Its time is
                // cleared, the row is marked unverified, and an issue is recorded, but the row is
                // still kept.
                if (item.ScheduledUtc.Value.Kind != DateTimeKind.Utc)
                { view.Issues.Add(item.Platform + ": a cached schedule timestamp lacks explicit UTC and was left unplaced.");
                    item.ScheduledUtc = null; item.Verified = false; }
                else { item.LocalTime = TimeZoneInfo.ConvertTimeFromUtc(item.ScheduledUtc.Value, zone)
                    .ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    // The offset is taken at that instant, so daylight saving is reflected. A zone
                    // two hours ahead at that moment gives 120.
                    item.UTCOffsetMinutes = (int)zone.GetUtcOffset(item.ScheduledUtc.Value).TotalMinutes; }
            }
            // Identity is computed after any timestamp clearing. It does not depend on the time,
            // so the key is unaffected by that step.
            string identity = Identity(item); int existing;
            // A new key appends the row and stores its index. Otherwise the existing slot is
            // overwritten in place when forced or when this observation is as new or newer; equal
            // times favour the later call. In-place replacement keeps every stored index valid.
            if (!identities.TryGetValue(identity, out existing)) { identities[identity] = view.Items.Count; view.Items.Add(item); }
            else if (publishedHistory || item.ObservedUtc >= view.Items[existing].ObservedUtc) view.Items[existing] = item;
        }
        /// <summary>
        /// Source order matters. Later sources can overwrite earlier rows through Add, and the
        /// Planner and Studio steps inspect rows already merged.
        /// </summary>
        public WorkspaceScheduleView Read(string workspace, string displayTimeZoneId)
        {
            Workspace(workspace);
            var view = new WorkspaceScheduleView { WorkspaceId = workspace, CreatorName = "Creator",
                TimeZoneId = displayTimeZoneId, Items = new List<WorkspaceScheduleItem>(), Issues = new List<string>() };
            TimeZoneInfo zone;
            // An unknown or null id throws. The catch then returns an empty view with a single
            // issue before any source is read.
            try { zone = TimeZoneInfo.FindSystemTimeZoneById(displayTimeZoneId); }
            catch { view.Issues.Add("The display timezone is unavailable."); return view; }
            var identities = new Dictionary<string, int>();
            // Declared outside the try so the published-history and Meta steps can test whether a
            // YouTube identity for this workspace was found.
            AccountIdentity youtube = null; YouTubeReadSnapshot youtubeSnapshot = null;
            try
            {
                // With a snapshot, identity, completeness and schedule all come from it. Otherwise
                // three separate source calls are made.
                youtubeSnapshot = source is IWorkspaceYouTubeSnapshotSource typed ? typed.YouTubeSnapshot(workspace) : null;
                youtube = youtubeSnapshot == null ? source.YouTubeIdentity(workspace) : youtubeSnapshot.Identity;
                // An identity belonging to another workspace is treated as if there were none.
                if (youtube != null && youtube.WorkspaceId == workspace)
                {
                    view.CreatorName = youtube.DisplayName;
                    view.AvatarUrl = youtube.AvatarUrl;
                    // Incomplete coverage produces an issue and marks each YouTube row Partial.
                    bool complete = youtubeSnapshot == null ? source.YouTubeComplete(workspace) : youtubeSnapshot.Complete;
                    if (!complete) view.Issues.Add("YouTube cached schedule coverage is incomplete; sync before planning.");
                    var remotes = youtubeSnapshot == null ? source.YouTubeSchedule(workspace, displayTimeZoneId) :
                        AccountConnectionService.ProjectYouTubeSchedule(workspace, displayTimeZoneId, youtubeSnapshot.Videos, DateTime.UtcNow);
                    foreach (var remote in remotes ?? new List<RemoteScheduledPost>())
                    {
                        // Rows from another workspace or another channel are skipped, even if the
                        // source returned them.
                        if (remote.WorkspaceId != workspace || remote.ChannelId != youtube.ChannelId) continue;
                        Add(view, new WorkspaceScheduleItem { WorkspaceId = workspace, Platform = "YouTube",
                            AccountId = remote.ChannelId, RemoteId = remote.RemoteId, Title = remote.Title,
                            Status = remote.Status, ScheduledUtc = remote.PublishAtUtc, Provenance = "platform-api",
                            ObservedUtc = remote.VerifiedUtc, Partial = !complete,
                            Verified = remote.Verified && remote.VerifiedUtc > DateTime.UtcNow.AddHours(-24),
                            YouTubeRemotePost = remote }, zone, identities);
                    }
                }
            }
            catch { view.Issues.Add("YouTube cached schedules could not be read for this workspace."); }
            try
            {
                // Published history is projected only on the snapshot path, for the same
                // workspace-matched identity. These rows are added without forcing, so they
                // replace a scheduled row only if observed at least as recently.
                if (youtubeSnapshot != null && youtube != null && youtube.WorkspaceId == workspace)
                {
                    foreach (var remote in AccountConnectionService.ProjectYouTubePublishedHistory(
                        workspace, youtube.ChannelId, displayTimeZoneId, youtubeSnapshot.Videos, DateTime.UtcNow))
                        Add(view, new WorkspaceScheduleItem { WorkspaceId = workspace, Platform = "YouTube",
                            AccountId = remote.ChannelId, RemoteId = remote.RemoteId, Title = remote.Title,
                            Status = "Published", ScheduledUtc = remote.PublishAtUtc, Provenance = "platform-api",
                            ObservedUtc = remote.VerifiedUtc, Verified = true, YouTubeRemotePost = remote }, zone, identities);
                }
            }
            catch { view.Issues.Add("YouTube published history could not be read."); }

            // Kept outside the try because native batch filtering, app-managed reads and published
            // history all use the Meta identity later.
            MetaReadIdentity meta = null; MetaReadSnapshot metaSnapshot = null;
            try
            {
                meta = source.MetaIdentity(workspace);
                // The Meta name is used only when no workspace-matched YouTube identity supplied
                // one; the page name is preferred over the Instagram username.
                if (meta != null && (youtube == null || youtube.WorkspaceId != workspace))
                    view.CreatorName = string.IsNullOrWhiteSpace(meta.PageName) ? meta.InstagramUsername : meta.PageName;
                metaSnapshot = source.MetaSnapshot(workspace);
                // Snapshot posts are trusted only when the snapshot's page id equals the current
                // identity's non-blank PageId. This ignores a snapshot taken for a different page.
                if (meta != null && metaSnapshot != null && metaSnapshot.Identity != null &&
                    !string.IsNullOrWhiteSpace(meta.PageId) && metaSnapshot.Identity.PageId == meta.PageId &&
                    metaSnapshot.FacebookScheduled != null)
                    foreach (var post in metaSnapshot.FacebookScheduled.Items ?? new List<MetaObservedPost>())
                    {
                        if (post.AccountId != meta.PageId) continue;
                        // Status is Published when IsPublished is true, else Scheduled when a time
                        // exists, else Unknown. These rows are always Partial and carry the
                        // snapshot's observation time.
                        Add(view, new WorkspaceScheduleItem { WorkspaceId = workspace, Platform = "Facebook", AccountId = meta.PageId,
                            RemoteId = post.Id, Permalink = post.Permalink, Title = post.Caption,
                            Status = post.IsPublished == true ? "Published" : post.ScheduledUtc.HasValue ? "Scheduled" : "Unknown",
                            ScheduledUtc = post.ScheduledUtc, Provenance = "platform-api", ObservedUtc = metaSnapshot.ObservedUtc,
                            Partial = true, Verified = true }, zone, identities);
                    }
            }
            catch { view.Issues.Add("Meta cached identity or schedules could not be read for this workspace."); }

            // If the Meta step failed, meta is null, so Facebook and Instagram batches are all
            // filtered out here while TikTok batches still load.
            foreach (string platform in new[] { "Facebook", "Instagram", "TikTok" })
            {
                try
                {
                    foreach (NativeScheduleBatch batch in source.NativeBatches(workspace, platform) ?? new List<NativeScheduleBatch>())
                    {
                        if (batch.WorkspaceId != workspace || batch.Platform != platform || !CurrentNativeAccount(platform, batch.AccountId, meta)) continue;
                        foreach (NativeScheduledItem nativeItem in batch.Items ?? new List<NativeScheduledItem>())
                        {
                    // Rows missing from the latest queue are skipped, and only Scheduled or
                    // Unknown statuses are added; any other status is dropped.
                    if (nativeItem.MissingFromLatestQueue) continue;
                    if (nativeItem.Status == "Scheduled" || nativeItem.Status == "Unknown")
                        Add(view, new WorkspaceScheduleItem { WorkspaceId = workspace, Platform = platform,
                            AccountId = batch.AccountId, RemoteId = nativeItem.RemoteId, ObservationKey = nativeItem.ObservationKey, Title = nativeItem.Title,
                            ObservedDateText = nativeItem.ObservedDateText, SourceIdentityKind = nativeItem.SourceIdentityKind,
                            Status = nativeItem.Status, ScheduledUtc = nativeItem.ScheduledUtc,
                            Provenance = nativeItem.DisplayTimeVerified ? "native-display-verified" : nativeItem.Provenance,
                            ObservedUtc = nativeItem.ObservedUtc, Partial = !batch.Complete,
                            Verified = nativeItem.ScheduledUtc.HasValue &&
                                nativeItem.ObservedUtc > DateTime.UtcNow.AddHours(-24) }, zone, identities);
                        }
                    }
                }
                catch { view.Issues.Add(platform + ": native schedule observations could not be read for this workspace."); }
            }
            // Only the concrete cached source enables the app-managed, verified-reference,
            // receipt, Planner and Studio steps.
            bool cachedAppSchedules = source is CachedWorkspaceScheduleSource;
            if (cachedAppSchedules)
                try
                {
                    // The Instagram read passes the Meta identity and no TikTok account; the
                    // TikTok read below does the reverse.
                    foreach (WorkspaceScheduleItem item in AppManagedSchedules.Read(workspace, meta, null))
                        Add(view, item, zone, identities);
                }
                catch { view.Issues.Add("Instagram app-scheduled jobs could not be read."); }
            // The else belongs to this if. The app-job interface is consulted only when the source
            // is not the cached type.
            if (cachedAppSchedules)
                try
                {
                    foreach (WorkspaceScheduleItem item in AppManagedSchedules.Read(workspace, null, AppManagedSchedules.TikTokAccount(workspace)))
                        Add(view, item, zone, identities);
                }
                catch { view.Issues.Add("TikTok app-scheduled jobs could not be read."); }
            else
                try
                {
                    // A source without this interface contributes no app jobs and records no
                    // issue.
                    var appJobSource = source as IWorkspaceAppJobSource;
                    if (appJobSource != null) foreach (WorkspaceScheduleItem item in appJobSource.AppJobs(workspace)) Add(view, item, zone, identities);
                }
                catch { view.Issues.Add("App-scheduled jobs could not be read; their target capacity is unknown."); }
            if (cachedAppSchedules)
                try
                {
                    // Adds at most one verified reference row.
                    WorkspaceScheduleItem verifiedReference = MetaCalendarVerifiedReference.Read(workspace, meta);
                    if (verifiedReference != null) Add(view, verifiedReference, zone, identities);
                }
                catch { view.Issues.Add("Verified Meta schedule evidence could not be read."); }
            // This step is not inside a try, so a throw here ends Read; ReadMany then records a
            // placeholder view.
            var history = CalendarPublishedHistory.Meta(workspace, meta, metaSnapshot, DateTime.UtcNow).ToList();
            // The history list and the Instagram account id are handed to the inbox coverage
            // cache's receipt step before any entry is added.
            if (cachedAppSchedules && meta != null)
                new InboxCoverageCacheReader(Store.DataDirectory)
                    .ApplyCalendarReceipts(workspace, history, "Instagram", meta.InstagramId);
            try
            {
                // TikTok history is appended only when the source implements the optional
                // interface.
                if (source is IWorkspaceTikTokHistorySource tikTokHistory) history.AddRange(tikTokHistory.TikTokHistory(workspace));
            }
            catch { view.Issues.Add("TikTok published history is unavailable for this workspace."); }
            // Every history entry is forced, so it replaces a same-identity row even when that row
            // was observed more recently.
            foreach (var entry in history) Add(view, entry, zone, identities, true);

            // Cached Facebook Planner rows for this workspace may replace a single matching entry.
            if (cachedAppSchedules)
                try
                {
                    // More than one match is ambiguous, so the row is skipped. Zero matches let
                    // Add append the row, or replace a row with the same identity.
                    foreach (WorkspaceScheduleItem row in EmbeddedPlannerCache.SignedInRows(workspace))
                    {
                        var existing = view.Items.Where(r => CalendarRemoteIdentity.MatchesPlannerEntry(row,
                            r.Platform, r.AccountId, r.RemoteId, r.Permalink, r.Title, r.ScheduledUtc)).ToList();
                        if (existing.Count > 1) continue;
                        if (existing.Count == 1 && !CalendarRemoteIdentity.PreferPlannerEntry(row,
                            existing[0].Status, existing[0].ObservedUtc, existing[0].ScheduledUtc)) continue;
                        if (existing.Count == 1)
                        {
                            WorkspaceScheduleItem stale = existing[0];
                            // A preferred Planner row may have a different identity than the row
                            // it supersedes, for example a remote id versus an observation key.
                            // Moving the stale row's index onto the new key makes the forced Add
                            // overwrite that slot instead of appending a duplicate.
                            identities.Remove(Identity(stale));
                            identities[Identity(row)] = view.Items.IndexOf(stale);
                        }
                        Add(view, row, zone, identities, true);
                    }
                }
                catch { view.Issues.Add("Cached Facebook Planner entries could not be read."); }

            // Each Studio platform has its own try, so one unreadable platform records an issue
            // and the rest still load.
            if (cachedAppSchedules)
                foreach (string studioPlatform in StudioCalendarCache.Platforms)
                try
                {
                    foreach (WorkspaceScheduleItem item in StudioCalendarCache.Read(workspace, studioPlatform))
                    {
                        int existingIndex;
                        if (!identities.TryGetValue(Identity(item), out existingIndex))
                        {
                            Add(view, item, zone, identities, true);
                            continue;
                        }
                        WorkspaceScheduleItem existing = view.Items[existingIndex];
                        // The Studio row wins when its native clock should refresh the existing
                        // one or it is preferred outright. The forced Add then overwrites the
                        // slot.
                        if (StudioCalendarCache.RefreshNativeClock(item, existing.Status, existing.Provenance,
                                existing.ObservedUtc, existing.ScheduledUtc, existing.ObservedDateText) ||
                            StudioCalendarCache.PreferStudio(item, existing.Status, existing.ObservedUtc, existing.ScheduledUtc))
                            Add(view, item, zone, identities, true);
                        else
                        {
                            // Otherwise the existing row is kept but gains the Studio cover and
                            // original file name when the accounts match and the values are
                            // non-empty.
                            if (existing.AccountId == item.AccountId && !string.IsNullOrEmpty(item.StudioCoverUrl))
                                existing.StudioCoverUrl = item.StudioCoverUrl;
                            if (existing.AccountId == item.AccountId && !string.IsNullOrEmpty(item.StudioOriginalFileName))
                                existing.StudioOriginalFileName = item.StudioOriginalFileName;
                        }
                    }
                }
                catch { view.Issues.Add(studioPlatform + " Studio calendar could not be read."); }

            // Superseded rows are removed first, so copy matching only sees the rows that will be
            // returned.
            RemoveSupersededBrowserRows(view.Items); MatchStudioCopies(view.Items, zone);
            // Rows without a scheduled time sort last via MaxValue; ties are ordered by platform
            // name.
            view.Items = view.Items.OrderBy(item => item.ScheduledUtc ?? DateTime.MaxValue).ThenBy(item => item.Platform).ToList();
            return view;
        }

        /// <summary>
        /// Gives non-YouTube published posts the Studio original file name of a YouTube video from
        /// the same day when their caption starts with that video's title and continues with long
        /// copy shared across platforms.
        /// </summary>
        internal static void MatchStudioCopies(IEnumerable<WorkspaceScheduleItem> items, TimeZoneInfo zone)
        {
            var possible = new Dictionary<WorkspaceScheduleItem, HashSet<string>>();
            // Cleared first so a value from an earlier pass never survives a changed match.
            foreach (WorkspaceScheduleItem item in items) item.DisplayCopyFileName = null;
            // The day comes from Studio's observed date text when available, else from the
            // scheduled time in the display zone. Rows with no day cannot be matched and are
            // dropped.
            var rows = items.Where(i => i.Status == "Published" && !i.HiddenFromCalendar && !string.IsNullOrEmpty(i.AccountId) && !string.IsNullOrEmpty(i.RemoteId))
                .Select(i => new { Item = i, Title = OverviewBadgeReport.Normalize(i.Title),
                    Day = StudioCalendarCache.Day(i.Provenance, i.ObservedDateText) ?? (i.ScheduledUtc == null || zone == null ? (DateTime?)null : TimeZoneInfo.ConvertTimeFromUtc(i.ScheduledUtc.Value.ToUniversalTime(), zone).Date) }).Where(x => x.Day.HasValue).ToList();
            // Only workspace/platform pairs with exactly one account take part. If two Instagram
            // accounts appear, no Instagram row is matched.
            var singleAccounts = new HashSet<string>(rows.GroupBy(x => x.Item.WorkspaceId + "|" + x.Item.Platform).Where(g => g.Select(x => x.Item.AccountId).Distinct(StringComparer.Ordinal).Count() == 1).Select(g => g.Key));
            var platformTitleRows = rows.Where(x => singleAccounts.Contains(x.Item.WorkspaceId + "|" + x.Item.Platform));
            // YouTube titles must be at least 24 characters and five space-separated words, and
            // are grouped case-insensitively per workspace and day.
            foreach (var day in platformTitleRows.GroupBy(x => new { x.Item.WorkspaceId, x.Day }))
            foreach (var group in day.Where(x => x.Item.Platform == "YouTube" && x.Title.Length >= 24 && x.Title.Split(' ').Length >= 5).GroupBy(x => x.Title, StringComparer.OrdinalIgnoreCase))
            {
                // The title must appear on exactly one YouTube row that day and that row must
                // carry a Studio file name.
                var title = group.ToList(); if (title.Count != 1 || string.IsNullOrWhiteSpace(title[0].Item.StudioOriginalFileName)) continue;
                // The copy is the caption after the YouTube title, cut at the first '#' and
                // trimmed. It must be at least 48 characters and eight words. Example: a caption
                // equal to the title plus "full build story ... #diy" yields "full build story
                // ...".
                foreach (var candidate in day.Where(x => x.Item.Platform != "YouTube" && OverviewBadgeReport.StartsWithTitle(x.Title, group.Key))
                    .Select(x => new { x.Item, Copy = x.Title.Substring(group.Key.Length).Split('#')[0].Trim() })
                    .Where(x => x.Copy.Length >= 48 && x.Copy.Split(' ').Length >= 8)
                    .GroupBy(x => x.Copy, StringComparer.OrdinalIgnoreCase))
                {
                    // The same copy must appear on at least two rows with each platform exactly
                    // once. An Instagram row plus a TikTok row qualify; two Instagram rows do not.
                    var copy = candidate.ToList(); if (copy.Count >= 2 && !copy.GroupBy(x => x.Item.Platform).Any(p => p.Count() != 1))
                        foreach (var item in candidate)
                    {
                        HashSet<string> names;
                        // Names are collected per post across all days and titles.
                        if (!possible.TryGetValue(item.Item, out names)) possible[item.Item] = names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        names.Add(title[0].Item.StudioOriginalFileName);
                    }
                }
            }
            // Only a post with exactly one candidate name gets it; a post with several stays null.
            foreach (var item in possible) if (item.Value.Count == 1) item.Key.DisplayCopyFileName = item.Value.First();
        }
        internal static void RemoveSupersededBrowserRows(List<WorkspaceScheduleItem> items)
        {
            // Considers only scheduled Instagram/Facebook rows with UTC times, a non-blank
            // account, a title under 1000 characters, and observed date text. Rows describing the
            // same post share all grouped fields.
            var groups = items.Where(i => (i.Platform == "Instagram" || i.Platform == "Facebook") && i.Status == "Scheduled" &&
                i.ScheduledUtc.HasValue && i.ScheduledUtc.Value.Kind == DateTimeKind.Utc && i.ObservedUtc.Kind == DateTimeKind.Utc &&
                !string.IsNullOrWhiteSpace(i.AccountId) && !string.IsNullOrWhiteSpace(i.Title) && i.Title.Length < 1000 &&
                !string.IsNullOrWhiteSpace(i.ObservedDateText) && (i.SourceIdentityKind == "platform-id" || i.SourceIdentityKind == "browser-observation"))
                .GroupBy(i => new { i.WorkspaceId, i.Platform, i.AccountId, i.ScheduledUtc, i.Title, i.ObservedDateText });
            var remove = new HashSet<WorkspaceScheduleItem>();
            foreach (var group in groups)
            {
                var old = group.Where(i => i.SourceIdentityKind == "browser-observation" && string.IsNullOrEmpty(i.RemoteId) && !string.IsNullOrEmpty(i.ObservationKey)).ToList();
                // A group's browser-observation row without a remote id is dropped when a
                // platform-id row with a remote id was observed later. If the group has two such
                // browser rows, neither is removed.
                if (old.Count == 1 && group.Any(i => i.SourceIdentityKind == "platform-id" && !string.IsNullOrEmpty(i.RemoteId) && i.ObservedUtc > old[0].ObservedUtc)) remove.Add(old[0]);
            }
            items.RemoveAll(remove.Contains);
        }

        public List<WorkspaceScheduleView> ReadMany(IEnumerable<string> workspaces, string displayTimeZoneId)
        {
            // Duplicate ids are read once. Any failure in Read, including an invalid id, becomes a
            // placeholder view with one issue, so the remaining workspaces are still read in
            // order.
            if (workspaces == null) throw new ArgumentNullException("workspaces");
            var views = new List<WorkspaceScheduleView>();
            foreach (string workspace in workspaces.Distinct())
            {
                try { views.Add(Read(workspace, displayTimeZoneId)); }
                catch { views.Add(new WorkspaceScheduleView { WorkspaceId = workspace, CreatorName = "Creator",
                    TimeZoneId = displayTimeZoneId, Items = new List<WorkspaceScheduleItem>(),
                    Issues = new List<string> { "This workspace schedule could not be read." } }); }
            }
            return views;
        }
    }
}
