/*
 * Assembles the analytics dashboard for one workspace from locally cached platform snapshots, then
 * layers date-ranged YouTube and Meta reports on top. Load fills four platform sources in a fixed
 * order, adds Studio calendar summaries and recorded observation history, restores saved reports
 * from disk into the in-memory caches, and then hands off to ApplyReports, which copies everything
 * into a fresh result. RefreshAsync runs one refresh at a time per workspace. It fetches reports
 * over the network and merges each with the earlier one, so sections whose read failed keep their
 * older values, then stores the result in memory and on disk. The report caches and the
 * per-workspace generation counters are shared static state guarded by reportLock, and
 * InvalidateReports bumps the generation so refreshes already in flight discard their results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia {
    public static class AnalyticsData {
        /// <summary>
        /// One single-slot semaphore per workspace id, created on first use and never removed, so
        /// refreshes of the same workspace run one after another while different workspaces refresh
        /// in parallel.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> refreshGates = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        private static readonly AnalyticsHistoryStore history = new AnalyticsHistoryStore(Path.Combine(Store.DataDirectory, "analytics-observations"));
        private static readonly AnalyticsReportStore savedReports = new AnalyticsReportStore(Path.Combine(Store.DataDirectory, "analytics-reports"));
        /// <summary>
        /// YouTube reports keyed by ReportKey; read and written only under reportLock.
        /// </summary>
        private static readonly Dictionary<string, AnalyticsReportData> reportCache = new Dictionary<string, AnalyticsReportData>();
        private static readonly object reportLock = new object();
        /// <summary>
        /// Per-workspace counter bumped by InvalidateReports; a refresh captures it before its
        /// network call and stores its result only if the value is unchanged afterwards.
        /// </summary>
        private static readonly Dictionary<string, int> reportGenerations = new Dictionary<string, int>();
        /// <summary>
        /// Meta reports keyed by ReportKey, holding one Page and Instagram pair per key; guarded by
        /// reportLock like reportCache.
        /// </summary>
        private static readonly Dictionary<string, MetaAnalyticsData> metaReports = new Dictionary<string, MetaAnalyticsData>();
        /// <summary>
        /// The length prefix keeps one workspace's prefix from matching another's keys: workspace
        /// "ab" gives "2:ab|", which is not a prefix of "4:ab|7|28|...", the key of workspace
        /// "ab|7", whereas a bare "ab|" would be.
        /// </summary>
        private static string ReportPrefix(string workspace) { return workspace.Length + ":" + workspace + "|"; }
        /// <summary>
        /// The date is written last as eight digits, and the pruning in RefreshAsync depends on
        /// that by reading the final eight characters of each key.
        /// </summary>
        private static string ReportKey(string workspace, int days, DateTime end) { return ReportPrefix(workspace) + days + "|" + end.ToString("yyyyMMdd"); }
        /// <summary>
        /// Workspaces that were never invalidated are at generation 0.
        /// </summary>
        private static int Generation(string workspace) { int value; return reportGenerations.TryGetValue(workspace, out value) ? value : 0; }
        /// <summary>
        /// Removes every cached YouTube and Meta report for the workspace, clears its saved reports
        /// on disk and advances its generation, so a refresh that started earlier cannot write its
        /// result back afterwards.
        /// </summary>
        public static void InvalidateReports(string workspace) {
            lock (reportLock) {
                string prefix = ReportPrefix(workspace);
                foreach (string key in reportCache.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList()) reportCache.Remove(key);
                foreach (string key in metaReports.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList()) metaReports.Remove(key);
                reportGenerations[workspace] = Generation(workspace) + 1;
                savedReports.Clear(workspace);
            }
        }
        /// <summary>
        /// Returns null when the workspace has no saved Meta configuration, and callers check for
        /// that before asking for an identity.
        /// </summary>
        private static MetaConnectionClient Meta(string workspace) {
            MetaBrokerConfig config = MetaConnectionSettings.LoadConfig(workspace);
            return config == null ? null : new MetaConnectionClient(config, Path.Combine(Store.DataDirectory, "meta-connections"), new MetaBrokerHttpTransport(), url => false);
        }
        private static TikTokConnectionClient TikTok(string workspace) {
            return new TikTokConnectionClient(new TikTokConnectionConfig { BrokerOrigin = TikTokConnectionSettings.Load(workspace) }, Path.Combine(Store.DataDirectory, "tiktok-connections"), new MetaBrokerHttpTransport(), url => false);
        }
        /// <summary>
        /// YouTube report days follow Pacific time, every other platform follows the UTC date. At
        /// 03:00 UTC the Pacific clock still shows the previous evening, so YouTube's today is one
        /// day behind the UTC date.
        /// </summary>
        public static DateTime ReportingToday(string platform, DateTime utc) {
            DateTime coordinated = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return platform == "YouTube" ? TimeZoneInfo.ConvertTimeFromUtc(coordinated, TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time")).Date : coordinated.Date;
        }
        // Account totals are derived only from values observed on this computer. No absent
        // metric is assumed to be zero, and no metric observed on a different account can be
        // combined into the selected account's card.
        public static long? SumAvailable(IEnumerable<long?> values) {
            // The input is materialized once so that the emptiness check and the sum enumerate the
            // same values.
            List<long?> materialized = values.ToList();
            // An empty input or any missing value yields null: {3, 5} gives 8, {3, null} gives
            // null and {} gives null, so a partly unknown total is never shown as a smaller
            // number.
            return materialized.Count > 0 && !materialized.Any(v => !v.HasValue) ? (long?)materialized.Sum(v => v.Value) : null;
        }
        public static AnalyticsDashboardData Load(string workspace) {
            return Load(workspace, 28);
        }
        /// <summary>
        /// Sources are added in the order YouTube, Instagram, TikTok, Facebook, and the code below
        /// uses Sources[0] for YouTube and Sources[2] for TikTok by index. Each platform is read
        /// inside its own try, so a failure only changes that platform's status.
        /// </summary>
        public static AnalyticsDashboardData Load(string workspace, int days) {
            AnalyticsDashboardData result = new AnalyticsDashboardData { WorkspaceId = workspace };
            string[] platforms = { "YouTube", "Instagram", "TikTok", "Facebook" };
            foreach (string platform in platforms) result.Sources.Add(new AnalyticsSourceData { Platform = platform, Status = "Not connected", WorkspaceId = workspace });
            // Read only the cached snapshot written by the AccountConnections client.
            try {
                // The snapshot's videos are used only when an identity is present, so totals
                // always belong to the cached channel.
                YouTubeReadSnapshot cached = AccountConnections.GetCachedYouTubeSnapshot(workspace);
                if (cached != null && cached.Identity != null) {
                    AccountIdentity identity = cached.Identity;
                    AnalyticsSourceData source = result.Sources[0];
                    source.Connected = true;
                    source.AccountId = identity.ChannelId;
                    source.AccountName = identity.DisplayName;
                    source.ObservedUtc = identity.LastSyncUtc;
                    source.Views = identity.ViewsAvailable ? (long?)identity.Views : null;
                    // Hidden subscriber counts stay absent rather than being shown as zero.
                    source.Followers = identity.SubscribersAvailable && !identity.SubscriberCountHidden
                                        ? (long?)identity.Subscribers : null;
                    // Videos flagged ConfirmedDeletedTest are excluded entirely, while videos
                    // unavailable on the last sync stay in the list and mark the source
                    // incomplete.
                    List<RemoteVideo> enumerated = (cached.Videos ?? new List<RemoteVideo>()).Where(v => !v.ConfirmedDeletedTest).ToList();
                    // Complete requires both a complete cache and no video that was unavailable on
                    // the last sync.
                    source.Complete = cached.Complete && !enumerated.Any(v => v.UnavailableOnLastSync);
                    // Available metrics are authoritative; absent fields stay absent. Use null,
                    // not zero, as the missing sentinel so a genuine zero-like or legitimate zero
                    // value cannot be mistaken for a mapper miss.
                    source.Likes = SumAvailable(enumerated.Select(v => v.LikesAvailable && !v.UnavailableOnLastSync ? (long?)v.Likes : null));
                    source.Comments = SumAvailable(enumerated.Select(v => v.CommentsAvailable && !v.UnavailableOnLastSync ? (long?)v.Comments : null));
                    source.Status = source.Complete ? "YouTube lifetime totals; likes/comments cover cached videos" : "Partial YouTube cache; totals may cover different content";
                }
            } catch { result.Sources[0].Status = "YouTube cached data needs attention"; }
            // Meta account identity gathering is intentionally limited to an already connected
            // account. No Analytics credential prompt, publish, or mutation is performed here.
            try {
                MetaConnectionClient metaClient = Meta(workspace);
                MetaReadIdentity meta = metaClient == null ? null : metaClient.GetIdentity(workspace);
                MetaReadSnapshot metaSnapshot = MetaConnectionSettings.LoadSnapshot(workspace);
                if (meta != null) {
                    // Instagram takes the identity's Instagram id and Facebook its Page id; a
                    // platform without an id stays unconnected and keeps "Not connected".
                    foreach (AnalyticsSourceData source in result.Sources.Where(s => s.Platform == "Instagram" || s.Platform == "Facebook")) {
                        source.AccountId = source.Platform == "Instagram" ? meta.InstagramId : meta.PageId;
                        if (string.IsNullOrEmpty(source.AccountId)) continue;
                        source.Connected = true;
                        source.AccountName = source.Platform == "Instagram" ? meta.InstagramUsername : meta.PageName;
                        source.Status = "Connected; audience metrics unavailable";
                        // The cached snapshot is used only when both its Page id and Instagram id
                        // equal the live identity's, so posts cached for an earlier account pair
                        // never feed the current cards.
                        if (metaSnapshot == null || metaSnapshot.Identity == null || metaSnapshot.Identity.PageId != meta.PageId || metaSnapshot.Identity.InstagramId != meta.InstagramId) continue;
                        source.ObservedUtc = metaSnapshot.ObservedUtc;
                        MetaReadCollection<MetaObservedPost> posts = source.Platform == "Instagram" ? metaSnapshot.InstagramPublished : metaSnapshot.FacebookPublished;
                        // Without a post collection the source keeps its connected status and has
                        // no totals.
                        if (posts == null) continue;
                        source.Complete = posts.Complete;
                        List<MetaObservedPost> observed = posts.Items ?? new List<MetaObservedPost>();
                        // Each metric becomes null as soon as one returned post lacks it.
                        source.Likes = SumAvailable(observed.Select(p => p.Likes));
                        source.Comments = SumAvailable(observed.Select(p => p.Comments));
                        source.Views = SumAvailable(observed.Select(p => p.Views));
                        source.Status = source.Platform == "Instagram"
                            ? source.Complete ? "Likes/comments on returned Instagram posts; views unavailable" : "Partial Instagram post coverage"
                            : "Facebook audience metrics unavailable through this connection";
                    }
                }
            } catch { foreach (AnalyticsSourceData source in result.Sources.Where(s => s.Platform == "Facebook" || s.Platform == "Instagram")) source.Status = "Meta cached data needs attention"; }
            // TikTok summarizes only metrics returned by already-authorized list reads; no
            // upload/publish work or second credential prompt is introduced here.
            try {
                // Unlike Meta, a TikTok client is always constructed, and GetIdentity decides
                // whether an account is connected.
                TikTokConnectionClient tikTokClient = TikTok(workspace);
                TikTokAccountIdentity tikTok = tikTokClient.GetIdentity(workspace);
                if (tikTok != null) {
                    AnalyticsSourceData source = result.Sources[2];
                    source.Connected = true;
                    source.AccountId = tikTok.OpenId;
                    source.AccountName = tikTok.DisplayName;
                    TikTokPublishedSnapshot published = tikTokClient.GetCachedPublished(workspace);
                    // Cached published videos count only when they belong to the same OpenId as
                    // the current identity.
                    if (published != null && published.Identity != null && published.Identity.OpenId == tikTok.OpenId) {
                        source.ObservedUtc = published.ObservedUtc;
                        source.Complete = published.Complete;
                        List<TikTokPublishedVideo> videos = published.Videos ?? new List<TikTokPublishedVideo>();
                        source.Views = SumAvailable(videos.Select(v => v.Views));
                        source.Likes = SumAvailable(videos.Select(v => v.Likes));
                        source.Comments = SumAvailable(videos.Select(v => v.Comments));
                    }
                    // The status depends on Views alone: a snapshot with likes but one missing
                    // view count still reports metrics not returned yet.
                    source.Status = source.Views.HasValue ? source.Complete ? "TikTok public-video lifetime totals" : "Partial TikTok public-video totals" : "TikTok connected; metrics not returned yet";
                }
            } catch { result.Sources[2].Status = "TikTok cached data needs attention"; }
            // Runs after the API reads so that Studio data can mark a still-unconnected platform
            // as Studio-only.
            ReadSignedInStudios(result);
            try {
                // Recording saves this load's totals, and the returned points are kept only where
                // a connected source has the same platform and account id, which hides history
                // from other accounts. If saving fails, History keeps the value it had when the
                // result was created.
                result.History = history.Record(workspace, result.Sources).Where(p => result.Sources.Any(s => s.Connected && s.Platform == p.Platform && s.AccountId == p.AccountId)).ToList();
            } catch { result.ReportStatus = "Observation history could not be saved; current source totals remain visible."; }
            // Both steps use the days range chosen by the caller: saved reports are first loaded
            // into memory, then copied into a new result.
            RestoreSavedReports(result, days, savedReports);
            return ApplyReports(result, days);
        }
        // Reads are strictly local; this method performs no sign-in and no network access.
        internal static void ReadSignedInStudios(AnalyticsDashboardData data) {
            // Unreadable caches are skipped; the other platforms remain usable.
            List<StudioAnalyticsSummary> summaries = new List<StudioAnalyticsSummary>();
            // Every source gets a Studio lookup, connected or not.
            foreach (AnalyticsSourceData source in data.Sources) {
                IEnumerable<WorkspaceScheduleItem> rows;
                // Platforms listed by StudioCalendarCache read their own calendar cache; any other
                // platform falls back to the embedded planner's signed-in rows, which
                // SummarizeStudio then filters by platform.
                try { rows = (StudioCalendarCache.Platforms.Contains(source.Platform) ? StudioCalendarCache.Read(data.WorkspaceId, source.Platform) : EmbeddedPlannerCache.SignedInRows(data.WorkspaceId)).ToList(); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException || ex is ArgumentException || ex is InvalidOperationException) { continue; }
                // A null summary means no single account could be identified, so that platform
                // adds no Studio entry.
                StudioAnalyticsSummary summary = SummarizeStudio(data.WorkspaceId, source, rows);
                if (summary == null) continue;
                summaries.Add(summary);
                // Only a source that is still unconnected takes its account id from Studio; a
                // connected source keeps its API identity and status.
                if (!source.Connected) { source.Connected = true; source.StudioOnly = true; source.AccountId = summary.Account; source.Status = "Signed in to Studio in MM"; }
            }
            data.Studio = summaries;
        }
        internal static StudioAnalyticsSummary SummarizeStudio(string workspace, AnalyticsSourceData source, IEnumerable<WorkspaceScheduleItem> items) {
            // Rows must belong to this workspace and platform, be visible on the calendar and
            // carry an account id.
            List<WorkspaceScheduleItem> rows = items.Where(i => i.WorkspaceId == workspace && i.Platform == source.Platform && !i.HiddenFromCalendar && !string.IsNullOrEmpty(i.AccountId)).ToList();
            List<string> accounts = rows.Select(i => i.AccountId).Distinct().ToList();
            // Exactly one distinct account is required. For a connected YouTube, Instagram or
            // Facebook source it must also equal the source's account id, while connected TikTok
            // is not checked against its OpenId.
            if (accounts.Count != 1 || (source.Connected && source.Platform != "TikTok" && accounts[0] != source.AccountId)) return null; // never merges accounts
            // Published rows with a remote id are deduplicated by that id, keeping the latest
            // observation, so a post seen in three syncs counts once with its newest numbers.
            List<WorkspaceScheduleItem> posts = rows.Where(i => i.Status == "Published" && !string.IsNullOrEmpty(i.RemoteId)).GroupBy(i => i.RemoteId).Select(g => g.OrderByDescending(i => i.ObservedUtc).First()).ToList();
            // Each sum treats a missing value as 0 and sits next to a count of the posts that had
            // the value: views of 10, missing and 5 give ViewPosts 2 and Views 15. rows is
            // non-empty here because one account was found, so Max cannot fail.
            return new StudioAnalyticsSummary {
                Platform = source.Platform, Account = accounts[0], Published = posts.Count,
                ObservedUtc = rows.Max(i => i.ObservedUtc),
                ViewPosts = posts.Count(i => i.StudioViews.HasValue), Views = posts.Sum(i => i.StudioViews ?? 0),
                LikePosts = posts.Count(i => i.StudioLikes.HasValue), Likes = posts.Sum(i => i.StudioLikes ?? 0),
                CommentPosts = posts.Count(i => i.StudioComments.HasValue), Comments = posts.Sum(i => i.StudioComments ?? 0)
            };
        }
        /// <summary>
        /// Fills the memory caches from disk only when they have no entry matching the current
        /// accounts, so a saved report can be shown after a restart without a network read.
        /// </summary>
        internal static void RestoreSavedReports(AnalyticsDashboardData data, int days, AnalyticsReportStore store) {
            DateTime now = DateTime.UtcNow;
            // First assumes all three platforms exist, which holds for the four sources Load
            // always adds.
            AnalyticsSourceData youtube = data.Sources.First(s => s.Platform == "YouTube");
            AnalyticsSourceData facebook = data.Sources.First(s => s.Platform == "Facebook");
            AnalyticsSourceData instagram = data.Sources.First(s => s.Platform == "Instagram");
            string workspace = data.WorkspaceId;
            lock (reportLock) {
                if (youtube.Connected) {
                    // YouTube's window ends on the Pacific yesterday, while Meta's below ends on
                    // the UTC yesterday.
                    DateTime end = ReportingToday("YouTube", now).AddDays(-1);
                    string key = ReportKey(workspace, days, end);
                    AnalyticsReportData cached;
                    // A cached entry for another channel is replaced by the saved report for the
                    // current one.
                    if (!reportCache.TryGetValue(key, out cached) || cached.AccountId != youtube.AccountId) {
                        AnalyticsReportData saved = store.Read<AnalyticsReportData>(workspace, youtube.AccountId, null, days, end);
                        // A saved report is accepted only for the same channel and the exact
                        // window: for 28 days ending yesterday, StartDate must be end minus 27
                        // days.
                        if (saved != null && saved.AccountId == youtube.AccountId && saved.StartDate == end.AddDays(1 - days) && saved.EndDate == end) reportCache[key] = saved;
                    }
                }
                if (facebook.Connected || instagram.Connected) {
                    DateTime end = now.Date.AddDays(-1);
                    string key = ReportKey(workspace, days, end);
                    MetaAnalyticsData cached;
                    // The Page and Instagram pair must match the current sources, so a cached or
                    // saved report for a different pair is never restored.
                    if (!metaReports.TryGetValue(key, out cached) || cached.PageId != facebook.AccountId || cached.InstagramId != instagram.AccountId) {
                        MetaAnalyticsData saved = store.Read<MetaAnalyticsData>(workspace, facebook.AccountId, instagram.AccountId, days, end);
                        if (saved != null && saved.PageId == facebook.AccountId && saved.InstagramId == instagram.AccountId) metaReports[key] = saved;
                    }
                }
            }
        }
        /// <summary>
        /// Builds new source objects instead of changing the caller's, so the follower values set
        /// below do not leak back into a snapshot that later refreshes reuse. Each copy also gets
        /// the history points for its own connected account.
        /// </summary>
        internal static AnalyticsDashboardData ApplyReports(AnalyticsDashboardData sources, int days) {
            string workspace = sources.WorkspaceId;
            AnalyticsDashboardData result = new AnalyticsDashboardData { WorkspaceId = workspace, Studio = sources.Studio, ReportStatus = sources.ReportStatus, History = sources.History, Sources = sources.Sources.Select(s => new AnalyticsSourceData{Platform=s.Platform,AccountId=s.AccountId,AccountName=s.AccountName,ObservedUtc=s.ObservedUtc,Views=s.Views,Followers=s.Followers,Likes=s.Likes,Comments=s.Comments,Status=s.Status,Connected=s.Connected,StudioOnly=s.StudioOnly,Complete=s.Complete,WorkspaceId=s.WorkspaceId,Observed=sources.History.Where(p => s.Connected && p.Platform == s.Platform && p.AccountId == s.AccountId).ToList()}).ToList() };
            DateTime reportUtc = DateTime.UtcNow;
            lock (reportLock) {
                AnalyticsReportData report;
                // The YouTube report is copied only if its key, start date, end date and channel
                // all match the current connected YouTube source; otherwise Daily, Regions and
                // Audience keep the values set in the new result.
                if (reportCache.TryGetValue(ReportKey(workspace, days, ReportingToday("YouTube", reportUtc).AddDays(-1)), out report) && report.StartDate == ReportingToday("YouTube", reportUtc).AddDays(-days) && report.EndDate == ReportingToday("YouTube", reportUtc).AddDays(-1) && result.Sources.Any(s => s.Platform == "YouTube" && s.Connected && s.AccountId == report.AccountId)) { result.Daily=report.Daily.ToList(); result.Regions=report.Regions.ToList(); result.Audience=report.Audience.ToList(); result.ReportStatus=report.Status; result.ReportReceivedUtc=report.ReceivedUtc; }
            }
            // Read the account-keyed Meta report under the lock. A ReportKey lookup alone proves
            // only the selected date, range, and workspace. It does not prove the cached Page/IG
            // pair is still connected; validating that pair before copying values keeps Meta
            // account switching as account-pure as YouTube's channel check.
            lock (reportLock) { MetaAnalyticsData meta; if (metaReports.TryGetValue(ReportKey(workspace, days, reportUtc.Date.AddDays(-1)), out meta)) { if (result.Sources.Any(s => s.Connected && (s.Platform == "Facebook" || s.Platform == "Instagram")) && result.Sources.First(s => s.Platform == "Facebook").AccountId == meta.PageId && result.Sources.First(s => s.Platform == "Instagram").AccountId == meta.InstagramId) { result.Daily = result.Daily.Concat(meta.Daily.Where(p => result.Sources.Any(s => s.Connected && s.Platform == p.Platform && s.AccountId == p.AccountId))).ToList(); result.ReportStatus=result.ReportReceivedUtc == DateTime.MinValue ? meta.Status : result.ReportStatus + " " + meta.Status; result.ReportReceivedUtc=result.ReportReceivedUtc > meta.ReceivedUtc ? result.ReportReceivedUtc : meta.ReceivedUtc; foreach(AnalyticsSourceData s in result.Sources){ if(s.Platform=="Facebook" && s.AccountId==meta.PageId) s.Followers=meta.FacebookFollowers; if(s.Platform=="Instagram" && s.AccountId==meta.InstagramId) s.Followers=meta.InstagramFollowers;}}}}
            // ReportReceivedUtc still at DateTime.MinValue means no YouTube report was applied,
            // which is why the Meta status replaces the status instead of being appended to it.
            return result;
        }
        /// <summary>
        /// These overloads default to a 28-day range, no forced reports and no opened snapshot.
        /// </summary>
        public static Task<AnalyticsDashboardData> RefreshAsync(string workspace, CancellationToken cancellation, Action<AnalyticsDashboardData> progress = null) {
            return RefreshAsync(workspace, cancellation, progress, 28);
        }
        public static Task<AnalyticsDashboardData> RefreshAsync(string workspace, CancellationToken cancellation, Action<AnalyticsDashboardData> progress, int days) {
            return RefreshAsync(workspace, cancellation, progress, days, false);
        }
        public static Task<AnalyticsDashboardData> RefreshAsync(string workspace, CancellationToken cancellation, Action<AnalyticsDashboardData> progress, int days, bool forceReports) {
            return RefreshAsync(workspace, cancellation, progress, days, forceReports, null);
        }
        /// <summary>
        /// Returns the dashboard with fresh reports applied, or throws on cancellation. Progress is
        /// called once after each report finishes.
        /// </summary>
        internal static async Task<AnalyticsDashboardData> RefreshAsync(string workspace, CancellationToken cancellation, Action<AnalyticsDashboardData> progress, int days, bool forceReports, AnalyticsDashboardData openedSnapshot) {
            var gate = refreshGates.GetOrAdd(workspace, key => new SemaphoreSlim(1, 1));
            // The wait comes before the try, so Release runs only once the gate was actually
            // acquired; a cancelled wait never releases it.
            await gate.WaitAsync(cancellation).ConfigureAwait(false);
            try {
                // Only 7, 28 and 90 days are accepted, and the exception is thrown inside the try
                // so the gate is still released.
                if (days != 7 && days != 28 && days != 90) throw new ArgumentException("Choose a supported reporting range.");
                DateTime now = DateTime.UtcNow;
                DateTime end = now.Date.AddDays(-1);
                // For 28 days ending yesterday, start is end minus 27 days, which gives 28
                // inclusive UTC dates.
                DateTime start = end.AddDays(1-days);
                // Invalidation submitted before reading this snapshot must not repopulate the
                // opened workspace when its asynchronous network task finally finishes.
                int generation;
                lock (reportLock) {
                    // The generation is captured before any network work begins.
                    generation = Generation(workspace);
                    // Keep local reports across launches, but retain only a three-day
                    // maximum window.
                    DateTime oldest = DateTime.UtcNow.Date.AddDays(-3);
                    string oldestKey = oldest.ToString("yyyyMMdd");
                    // The last eight key characters are the yyyyMMdd end date, and ordinal
                    // comparison of such digits follows date order. Keys whose end date is older
                    // than three days before today are dropped.
                    foreach (string key in reportCache.Keys.Where(k => string.CompareOrdinal(k.Substring(k.Length - 8), oldestKey) < 0).ToList()) reportCache.Remove(key);
                    foreach (string key in metaReports.Keys.Where(k => string.CompareOrdinal(k.Substring(k.Length - 8), oldestKey) < 0).ToList()) metaReports.Remove(key);
                }
                // Snapshot data is already exact for the opened launch. Avoid a redundant
                // cache/history pass before replaying the normal lazy report reads.
                AnalyticsDashboardData sources = openedSnapshot != null && openedSnapshot.WorkspaceId == workspace ? openedSnapshot : Load(workspace, days);
                var tasks = new List<Task>();
                AnalyticsSourceData youtube = sources.Sources.First(s => s.Platform == "YouTube");
                // A Studio-only YouTube source has no API channel, so no report is requested for
                // it. The dates use the Pacific calendar, unlike start and end above.
                if (youtube.Connected && !youtube.StudioOnly) tasks.Add(RefreshYouTubeReport(workspace, youtube.AccountId, ReportingToday("YouTube", DateTime.UtcNow).AddDays(-days), ReportingToday("YouTube", DateTime.UtcNow).AddDays(-1), days, generation, cancellation, progress, sources, forceReports));
                MetaConnectionClient metaClient = Meta(workspace);
                MetaReadIdentity meta = metaClient == null ? null : metaClient.GetIdentity(workspace);
                // A Meta report is requested whenever an identity exists, using its current Page
                // and Instagram ids rather than the snapshot's.
                if (meta != null) tasks.Add(RefreshMetaReport(workspace, metaClient, meta.PageId, meta.InstagramId, start, end, days, generation, cancellation, progress, sources, forceReports));
                // If one report task throws, WhenAll rethrows after both tasks have finished, and
                // no final dashboard is returned.
                await Task.WhenAll(tasks).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                return ApplyReports(sources, days);
            } finally { gate.Release(); }
        }
        /// <summary>
        /// Fetches and caches one YouTube report unless a suitable one is already cached.
        /// </summary>
        private static async Task RefreshYouTubeReport(string workspace, string account, DateTime start, DateTime end, int days, int generation, CancellationToken token, Action<AnalyticsDashboardData> progress, AnalyticsDashboardData sources, bool forceReports) {
            // A cached report is reused when forceReports is off, its channel and window match,
            // and it is under an hour old. It also needs daily rows or must be under a minute old,
            // so an empty report is fetched again after a minute.
            string key=ReportKey(workspace,days,end); lock(reportLock){AnalyticsReportData cached; if(!forceReports && reportCache.TryGetValue(key,out cached) && cached.AccountId==account && cached.StartDate==start && cached.EndDate==end && cached.ReceivedUtc >= DateTime.UtcNow.AddHours(-1) && (cached.Daily.Count > 0 || cached.ReceivedUtc >= DateTime.UtcNow.AddMinutes(-1))) return; }
            AnalyticsReportData report=await AccountConnections.ReadAnalyticsReportsAsync(workspace,start,end,token).ConfigureAwait(false); token.ThrowIfCancellationRequested();
            // The result is stored only if no invalidation happened during the fetch, and it is
            // written to disk only when it matches the requested channel and window. Progress is
            // reported in either case.
            lock(reportLock){ if(Generation(workspace)==generation){ AnalyticsReportData prior; reportCache.TryGetValue(key, out prior); reportCache[key]=MergeYouTubeRefresh(prior, report); if(report.AccountId==account && report.StartDate==start && report.EndDate==end)savedReports.Write(workspace,account,null,days,end,reportCache[key]);} } if(progress!=null)progress(ApplyReports(sources,days));
        }
        internal static AnalyticsReportData MergeYouTubeRefresh(AnalyticsReportData prior, AnalyticsReportData report) {
            // Data is merged only with a prior report for the same channel and window; otherwise
            // the new report is used as it is.
            if (prior == null || prior.AccountId != report.AccountId || prior.StartDate != report.StartDate || prior.EndDate != report.EndDate) return report;
            List<string> preserved = new List<string>();
            // Each section whose read failed keeps the previous values, and daily points are
            // marked stale so they can be shown as old.
            if (!report.DailyReadSucceeded && prior.Daily.Count > 0) {
                report.Daily = prior.Daily.Select(p => p.AsStale()).ToList();
                preserved.Add("daily totals");
            }
            if (!report.RegionsReadSucceeded && prior.Regions.Count > 0) {
                report.Regions = prior.Regions.ToList();
                preserved.Add("regions");
            }
            if (!report.AudienceReadSucceeded && prior.Audience.Count > 0) {
                report.Audience = prior.Audience.ToList();
                preserved.Add("demographics");
            }
            if (preserved.Count > 0) {
                // With only daily totals failing, the status begins "Refresh failed for daily
                // totals. Showing previously received YouTube data." and the new status follows
                // it.
                report.Status = "Refresh failed for " + string.Join(", ", preserved) + ". Showing previously received YouTube data. " + report.Status;
                // ReceivedUtc falls back to the prior time only when all three reads failed, so a
                // report made entirely of old data does not look newly received.
                if (!report.DailyReadSucceeded && !report.RegionsReadSucceeded && !report.AudienceReadSucceeded) report.ReceivedUtc = prior.ReceivedUtc;
            }
            return report;
        }
        /// <summary>
        /// Changes and returns the new report, adding prior daily points as stale ones when their
        /// platform's read did not finish.
        /// </summary>
        internal static MetaAnalyticsData MergeMetaRefresh(MetaAnalyticsData prior, MetaAnalyticsData report, DateTime start, DateTime end) {
            if (prior == null || prior.PageId != report.PageId || prior.InstagramId != report.InstagramId) return report;
            // Only prior points inside the requested start to end dates are considered.
            foreach (AnalyticsDailyPoint old in prior.Daily.Where(p => p.Date >= start.Date && p.Date <= end.Date)) {
                // Facebook points come back when Facebook is missing from CompletedPlatforms.
                // Instagram points come back when Instagram did not complete, or when their
                // particular date is listed as failed.
                bool replaced = old.Platform == "Facebook" && old.AccountId == report.PageId && !report.CompletedPlatforms.Contains("Facebook")
                    || old.Platform == "Instagram" && old.AccountId == report.InstagramId && (!report.CompletedPlatforms.Contains("Instagram") || report.FailedInstagramDates.Contains(old.Date.Date));
                if (replaced) report.Daily.Add(old.AsStale());
            }
            if (report.Daily.Any(p => p.IsStale)) {
                report.Status += " Showing previously received daily values for failed reads.";
                // ReceivedUtc keeps the prior time only when neither platform completed.
                if (report.CompletedPlatforms.Count == 0) report.ReceivedUtc = prior.ReceivedUtc;
            }
            return report;
        }
        /// <summary>
        /// Fetches and caches one Meta report for a Page and Instagram pair, using the same
        /// freshness rule as the YouTube refresh.
        /// </summary>
        private static async Task RefreshMetaReport(string workspace, MetaConnectionClient client, string page, string instagram, DateTime start, DateTime end, int days, int generation, CancellationToken token, Action<AnalyticsDashboardData> progress, AnalyticsDashboardData sources, bool forceReports) {
            string key=ReportKey(workspace,days,end); lock(reportLock){MetaAnalyticsData cached; if(!forceReports && metaReports.TryGetValue(key,out cached) && cached.PageId==page && cached.InstagramId==instagram && cached.ReceivedUtc >= DateTime.UtcNow.AddHours(-1) && (cached.Daily.Count > 0 || cached.ReceivedUtc >= DateTime.UtcNow.AddMinutes(-1))) return; }
            MetaAnalyticsData report;
            try { report = await client.ReadAnalyticsAsync(workspace, start, end, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch { report = new MetaAnalyticsData { PageId = page, InstagramId = instagram, ReceivedUtc = DateTime.UtcNow, Status = "Meta insight reports unavailable. Reconnect or retry; no values have been estimated." }; }
            token.ThrowIfCancellationRequested();
            // Stored only if the workspace generation is unchanged, and saved to disk only when
            // the report's ids equal the requested ones.
            lock(reportLock){ if(Generation(workspace)==generation){ MetaAnalyticsData prior; metaReports.TryGetValue(key, out prior); metaReports[key]=MergeMetaRefresh(prior,report,start,end); if(report.PageId==page && report.InstagramId==instagram)savedReports.Write(workspace,page,instagram,days,end,metaReports[key]);} }
            if(progress!=null)progress(ApplyReports(sources,days));
        }
    }
}
