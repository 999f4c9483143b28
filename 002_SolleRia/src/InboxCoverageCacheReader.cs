/*
 * Builds per-video inbox coverage for one workspace by gathering remote evidence from cached
 * YouTube, Meta (Facebook and Instagram) and TikTok snapshots, native schedule observations and
 * local publish receipts into Row objects, each tied to an InboxPlatformEvidence source. Rows then
 * gain a source hash through confirmed media groups, receipts, single-hash groups or an Instagram
 * title-and-date join, and every row becomes a fact on its source before InboxCoverage.Project
 * turns the videos and sources into coverage items. Later passes set NeverPostedConfirmed and
 * matched titles. When an OverviewBadgeReport is passed, they also add Studio-calendar rows,
 * planner rows and local jobs for badges. Each provider's load sits in its own try, so one
 * provider failing leaves the others' evidence in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SolleRia
{
    /// <summary>
    /// Holds only the full data directory path. Every repository and cache is opened under that
    /// root on each call, so an instance keeps no other state between reads.
    /// </summary>
    public sealed class InboxCoverageCacheReader
    {
        private readonly string root;
        public InboxCoverageCacheReader(string dataDirectory)
        {
            // Normalising to a full path lets the later comparisons with
            // Path.GetFullPath(Store.DataDirectory) compare like forms.
            root = Path.GetFullPath(dataDirectory);
        }
        /// <summary>
        /// Returns a detached copy holding only this workspace's workspaces, videos and posts. The
        /// JSON round trip makes the copy share no objects with the input state.
        /// </summary>
        internal static AppState CaptureWorkspace(AppState state, string workspace)
        {
            var copy = new AppState
            {
                ActiveWorkspaceId = workspace,
                Workspaces = state.Workspaces.Where(w => w.Id == workspace).ToList(),
                Videos = state.Videos.Where(v => v.WorkspaceId == workspace).ToList(),
                Posts = state.Posts.Where(p => p.WorkspaceId == workspace).ToList()
            };
            // A workspace whose JSON exceeds 16 MiB makes Serialize throw rather than produce a
            // partial copy.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            return serializer.Deserialize<AppState>(serializer.Serialize(copy));
        }
        /// <summary>
        /// Overwrites Complete on every source. It stays true only when the schedule holds a
        /// matching identity-current, complete coverage entry, and the source's own identity,
        /// published inventory, workspace and timestamp also pass.
        /// </summary>
        internal static void SetSyncInventoryCompleteness(string workspace, List<InboxPlatformEvidence> sources, ConformanceSnapshot schedule, DateTime now)
        {
            foreach (var source in sources)
            {
                // The window is strict on its older end. With now at 12:00 UTC, 12:00 the previous
                // day already fails, while 12:05 today still passes.
                bool covered = schedule.Coverage.Any(c => c.WorkspaceId == workspace && c.Platform == source.Platform &&
                    c.AccountId == source.AccountId && c.IdentityCurrent && c.Complete &&
                    c.ObservedUtc > now.AddHours(-24) && c.ObservedUtc <= now.AddMinutes(5));
                // A null Facts list counts as empty, so the All test over it is true and facts add
                // no condition.
                var observed = source.Facts ?? new List<InboxRemoteFact>();
                // Each fact must be confirmed, hashed and Published or Scheduled. Every
                // non-published schedule entry for the account must be Scheduled, and backed
                // either by confirmed media whose key starts with source-sha256: or by a confirmed
                // fact with the same remote id.
                source.Complete = covered && source.IdentityCurrent && source.PublishedInventoryComplete && source.WorkspaceId == workspace &&
                    source.ObservedUtc > now.AddHours(-24) && source.ObservedUtc <= now.AddMinutes(5) &&
                    observed.All(f => f.AssociationConfirmed && !string.IsNullOrEmpty(f.SourceHash) && (f.Status == "Published" || f.Status == "Scheduled")) &&
                    schedule.Entries.Where(e => e.WorkspaceId == workspace && e.Platform == source.Platform && e.AccountId == source.AccountId && e.Status != "Published")
                        .All(e => e.Status == "Scheduled" && ((e.MediaConfirmed && (e.MediaKey ?? "").StartsWith("source-sha256:", StringComparison.Ordinal)) || observed.Any(f =>
                            f.AssociationConfirmed && !string.IsNullOrEmpty(f.RemoteId) && f.RemoteId == e.RemoteId)));
            }
        }
        /// <summary>
        /// Unlike the window above, this also requires DateTimeKind.Utc, so a Local or Unspecified
        /// value is never fresh even if its clock reading lies within 24 hours back and 5 minutes
        /// ahead.
        /// </summary>
        private static bool Fresh(DateTime value)
        {
            return value.Kind == DateTimeKind.Utc && value > DateTime.UtcNow.AddHours(-24) && value <= DateTime.UtcNow.AddMinutes(5);
        }
        /// <summary>
        /// Runs the full read with a fresh badge report so the overview-only passes run, then asks
        /// the report for each item's badges.
        /// </summary>
        internal List<InboxVideoCoverage> ReadForDisplay(AppState state, string workspace, IEnumerable<string> requiredPlatforms)
        {
            var overview = new OverviewBadgeReport();
            var result = Read(state, workspace, requiredPlatforms, null, null, null, overview);
            // ToDictionary throws on duplicate video ids in the workspace. The indexer below needs
            // every item's VideoId to be a video of this workspace.
            var videos = state.Videos.Where(v => v.WorkspaceId == workspace).ToDictionary(v => v.Id);
            foreach (var item in result)
            {
                item.DisplayBadges = overview.ForVideo(videos[item.VideoId], state, item);
                // The same report-wide flag is copied onto every item.
                item.BadgeQueueUnavailable = overview.LocalJobsUnavailable;
            }
            return result;
        }
        /// <summary>
        /// Mutable working record for one remote observation. Evidence names the source whose Facts
        /// it joins, Group holds the confirmed media group key, and Hash holds the bare source hash
        /// once a later pass fills it in place.
        /// </summary>
        public sealed class Row
        {
            public InboxPlatformEvidence Evidence;
            public string Remote;
            public string VideoId;
            public string Observation;
            public string Status;
            public string Group;
            public string Hash;
            public string Title;
            public string Description;
            public string DateText;
            public string Permalink;
            public string StudioOriginalFileName;
            public DateTime Observed;
            public DateTime? TargetUtc;
            public DateTime? StudioDay;
            public long? Views;
        }
        /// <summary>
        /// Public overload with no sync schedule, ranked snapshots or badge report, so completeness
        /// is not recomputed and no badge rows are read.
        /// </summary>
        public List<InboxVideoCoverage> Read(AppState state, string workspace, IEnumerable<string> requiredPlatforms) { return Read(state, workspace, requiredPlatforms, null, null, null, null); }
        /// <summary>
        /// syncSchedule, when given, drives SetSyncInventoryCompleteness. rankedPosts and
        /// rankedTikTok replace the cached Meta and TikTok snapshots. overview switches on the
        /// Studio, planner and local-job passes at the end.
        /// </summary>
        internal List<InboxVideoCoverage> Read(AppState state, string workspace, IEnumerable<string> requiredPlatforms, ConformanceSnapshot syncSchedule, MetaReadSnapshot rankedPosts = null, TikTokPublishedSnapshot rankedTikTok = null, OverviewBadgeReport overview = null)
        {
            // A null state or an unknown workspace id stops the read before any repository is
            // opened.
            if (state == null || !state.Workspaces.Any(w => w.Id == workspace)) throw new ArgumentException("Choose an existing workspace.");
            // Repositories come from fixed subfolders of root on each call, so readers with
            // different roots see separate data.
            var groups = new NativeMediaGroupRepository(Path.Combine(root, "confirmed-media-groups"));
            var links = new RemoteSourceLinkRepository(Path.Combine(root, "remote-source-links"));
            var accounts = new AccountConnectionService(Path.Combine(root, "accounts"), new AccountHttpTransport(), u => false);
            var meta = new MetaConnectionSettingsRepository(Path.Combine(root, "meta-settings"));
            var observations = new NativeScheduleObservationRepository(Path.Combine(root, "native-schedule-observations"));
            var sources = new List<InboxPlatformEvidence>();
            var publishedRows = new List<Row>();
            AccountIdentity youTubeIdentity = null;
            MetaReadIdentity metaIdentity = null;
            MetaReadSnapshot posts = null;
            var overviewTikTokOwner = (string)null;
            var overviewTikTokOpenId = (string)null;
            // Each feed owns its fresh identity and inventory. A failed YouTube
            // refresh cannot mask Meta, and a failed Meta refresh cannot mask
            // YouTube.
            try
            {
                var youTube = accounts.GetCachedYouTubeSnapshot(workspace);
                youTubeIdentity = youTube.Identity;
                // The cached identity must belong to this workspace. Otherwise no YouTube source
                // is added at all, and coverage sees no YouTube evidence rather than another
                // workspace's.
                if (youTubeIdentity != null && youTubeIdentity.WorkspaceId == workspace)
                {
                    // Complete starts as the snapshot's own flag and is replaced only if
                    // SetSyncInventoryCompleteness runs later.
                    var evidence = new InboxPlatformEvidence { WorkspaceId = workspace, Platform = "YouTube", AccountId = youTubeIdentity.ChannelId, IdentityCurrent = true, PublishedInventoryComplete = youTube.Complete, Complete = youTube.Complete, ObservedUtc = youTubeIdentity.LastSyncUtc };
                    sources.Add(evidence);
                    foreach (var v in youTube.Videos.Where(v => v.ChannelId == youTubeIdentity.ChannelId))
                    {
                        // A public video becomes Published. A private video with PublishAtUtc
                        // tomorrow and UploadStatus processed becomes Scheduled. The same video
                        // with a past publish time, still processing, or missing on the last sync
                        // becomes Unknown.
                        string status = v.UnavailableOnLastSync ? "Unknown" : v.PrivacyStatus == "public" ? "Published" : v.PrivacyStatus == "private" && v.PublishAtUtc > DateTime.UtcNow && v.UploadStatus == "processed" ? "Scheduled" : "Unknown";
                        // Views stays null when the count is unavailable, so a missing count is
                        // not shown as zero.
                        var row = new Row { Evidence = evidence, Remote = v.Id, Title = v.Title, Description = v.Description, TargetUtc = v.PublishAtUtc, Views = v.ViewsAvailable ? v.Views : (long?)null, Status = status, Observed = v.VerifiedUtc };
                        try
                        {
                            // A link failure is swallowed and leaves Hash null, so the group and
                            // receipt passes below can still fill it.
                            var link = links.Resolve(state, workspace, youTubeIdentity.ChannelId, v.Id);
                            if (link != null) row.Hash = link.Hash;
                        }
                        catch { }
                        publishedRows.Add(row);
                    }
                }
            }
            catch { }
            try
            {
                var config = meta.LoadConfig(workspace);
                // The identity is fetched only when a config exists, but the snapshot loads
                // regardless. A snapshot without a current identity then fails
                // OwnsPlatformInventory and contributes no rows.
                if (config != null) metaIdentity = new MetaConnectionClient(config, Path.Combine(root, "meta-connections"), new MetaBrokerHttpTransport(), u => false).GetIdentity(workspace);
                posts = rankedPosts ?? meta.LoadSnapshot(workspace);
            }
            catch { }
            // One provider's snapshot may later receive administrative evidence from another provider, but it cannot become
            // positive published coverage for a platform/account that was not loaded from that same snapshot.
            foreach (var platform in new[] { "Facebook", "Instagram", "TikTok" })
            {
                var source = new InboxPlatformEvidence
                {
                    WorkspaceId = workspace,
                    Platform = platform,
                    AccountId = platform == "Facebook" ? metaIdentity?.PageId : platform == "Instagram" ? metaIdentity?.InstagramId : null,
                    IdentityCurrent = metaIdentity != null && !string.IsNullOrWhiteSpace(platform == "Facebook" ? metaIdentity.PageId : platform == "Instagram" ? metaIdentity.InstagramId : null),
                    Complete = false,
                    ObservedUtc = posts == null ? DateTime.MinValue : posts.ObservedUtc
                };
                // The TikTok placeholder is never added here. TikTok sources enter only from an
                // observation batch below or from the fresh published snapshot.
                if (platform != "TikTok") sources.Add(source);
                // Requires the current Meta identity and the snapshot's identity to agree on the
                // platform's id. TikTok always fails this.
                if (OwnsPlatformInventory(platform, metaIdentity, posts?.Identity))
                {
                    var published = platform == "Facebook" ? posts.FacebookPublished : platform == "Instagram" ? posts.InstagramPublished : null;
                    // A single null or foreign item, truncation, an unavailable reason or an
                    // incomplete list leaves the inventory incomplete. Complete itself stays false
                    // until the sync pass.
                    source.PublishedInventoryComplete = published != null && published.Items != null && published.Complete && !published.Truncated && string.IsNullOrEmpty(published.UnavailableReason) && published.Items.All(p => p != null && p.AccountId == source.AccountId);
                    // Rows are still taken from an incomplete list, but only items for this
                    // account whose platform is empty or matches.
                    if (published != null) foreach (var p in published.Items ?? new List<MetaObservedPost>()) if (p != null && p.AccountId == source.AccountId && (string.IsNullOrEmpty(p.Platform) || p.Platform == platform))
                        publishedRows.Add(new Row { Evidence = source, Remote = p.Id, Title = p.Caption, Permalink = p.Permalink, VideoId = p.VideoId, Views = p.IsVideo ? p.Views : (long?)null, Status = "Published", Observed = posts.ObservedUtc });
                    // Meta exposes public and scheduled feeds separately. Only Facebook's scheduled feed is an
                    // actual queue; an Instagram value, although present in this shared snapshot object, is not
                    // positive scheduled coverage for that workspace or account.
                    if (platform == "Facebook" && posts.FacebookScheduled != null) foreach (var p in posts.FacebookScheduled.Items ?? new List<MetaObservedPost>()) if (p != null && p.AccountId == source.AccountId && (string.IsNullOrEmpty(p.Platform) || p.Platform == platform))
                        publishedRows.Add(new Row { Evidence = source, Remote = p.Id, Title = p.Caption, Permalink = p.Permalink, TargetUtc = p.ScheduledUtc, Status = p.ScheduledUtc == null ? "Unknown" : "Scheduled", Observed = posts.ObservedUtc });
                }
                // For TikTok, the newest batch returned replaces the placeholder source, before
                // any workspace filter. That source takes the batch's account and is current only
                // if its time passes Fresh. Rows then come from batches of this workspace and that
                // account, skipping items missing from the latest queue. For Meta platforms the
                // Meta account id is the filter. An exception stops further rows for this platform
                // only.
                try { var queued = observations.LoadAll(workspace, platform); if (platform == "TikTok") { var snapshot = queued.OrderByDescending(b => b.ObservedUtc).FirstOrDefault(); if (snapshot != null) { source = new InboxPlatformEvidence { WorkspaceId = workspace, Platform = platform, AccountId = snapshot.AccountId, IdentityCurrent = Fresh(snapshot.ObservedUtc), Complete = false, ObservedUtc = snapshot.ObservedUtc }; sources.Add(source); } } foreach (var batch in queued.Where(b => b.WorkspaceId == workspace && b.AccountId == source.AccountId)) foreach (var raw in (batch.Items ?? new List<NativeScheduledItem>()).Where(i => !i.MissingFromLatestQueue)) publishedRows.Add(new Row { Evidence = source, Remote = raw.RemoteId, Observation = raw.ObservationKey, TargetUtc = raw.ScheduledUtc, Status = raw.Status, Observed = raw.ObservedUtc, Title = raw.Title, DateText = raw.ObservedDateText }); } catch { }
            }
            // Badge-only rows join publishedRows only after facts, posted hashes and matched
            // titles are settled, so they never affect coverage.
            var overviewRows = new List<Row>();
            try
            {
                // Workspace broker settings apply only when root is the store's data directory.
                // Any other root gets a fixed origin.
                var tikTokConfig = new TikTokConnectionConfig
                {
                    BrokerOrigin = Path.GetFullPath(Store.DataDirectory) == root
                        ? TikTokConnectionSettings.Load(workspace)
                        : "https://broker-sandbox.example"
                };
                var client = new TikTokConnectionClient(tikTokConfig, Path.Combine(root, "tiktok-connections"), new MetaBrokerHttpTransport(), u => false);
                var identity = client.GetIdentity(workspace);
                // A ranked snapshot passed by the caller replaces the cached published list.
                var tikTokPublished = rankedTikTok ?? client.GetCachedPublished(workspace);
                if (identity != null)
                {
                    // The OpenId is kept whenever an identity exists, even without a proven owner,
                    // so local TikTok jobs can still be read for badges.
                    overviewTikTokOpenId = identity.OpenId;
                    if (tikTokPublished != null && TikTokPublishedAccountProof.TryGetUsername(tikTokPublished, identity, tikTokPublished.ObservedUtc, out var owner))
                        overviewTikTokOwner = owner;
                }
                // Coverage evidence needs a UTC-kind snapshot under 24 hours old whose owner
                // username is proven. The account id is stored lowercased.
                if (tikTokPublished != null && Fresh(tikTokPublished.ObservedUtc) && TikTokPublishedAccountProof.TryGetUsername(tikTokPublished, identity, tikTokPublished.ObservedUtc, out var tikTokAccount))
                {
                    var source = new InboxPlatformEvidence
                    {
                        WorkspaceId = workspace, Platform = "TikTok", AccountId = tikTokAccount.ToLowerInvariant(), IdentityCurrent = true,
                        Complete = false, ObservedUtc = tikTokPublished.ObservedUtc, PublishedInventoryComplete = tikTokPublished.Complete
                    };
                    sources.Add(source);
                    foreach (var video in tikTokPublished.Videos)
                    {
                        // Queue rows for the same account (ignoring case) and remote id, observed
                        // no later than the snapshot, are upgraded. For example, a Scheduled row
                        // seen at 09:00 with a snapshot at 10:00 listing the same id becomes
                        // Published at 10:00. A separate Published row is still added below.
                        foreach (var stale in publishedRows.Where(r => r.Evidence.Platform == "TikTok" && string.Equals(r.Evidence.AccountId, source.AccountId, StringComparison.OrdinalIgnoreCase) &&
                                 r.Remote == video.Id && r.Observed <= tikTokPublished.ObservedUtc))
                        {
                            stale.Status = "Published";
                            stale.Observed = tikTokPublished.ObservedUtc;
                        }
                        publishedRows.Add(new Row
                        {
                            Evidence = source, Remote = video.Id, Title = video.Title, Description = video.Description,
                            Views = video.Views, Status = "Published", Observed = tikTokPublished.ObservedUtc
                        });
                    }
                    // Receipt exceptions fall to the outer catch. Rows already added stay, but
                    // without receipt hashes.
                    ApplyTikTokReceipts(workspace, identity.OpenId, source, publishedRows);
                }
                else if (overview != null && overviewTikTokOwner != null)
                {
                    // Reached when a badge report is requested and an owner was proven above, but
                    // the fresh branch was not taken. The rows then feed badges only. A missing
                    // remote id yields an empty lookup group and a null description.
                    var descriptions = tikTokPublished.Videos.ToLookup(v => v.Id, v => v.Description);
                    foreach (var row in CalendarPublishedHistory.TikTok(workspace, identity, tikTokPublished, DateTime.UtcNow))
                    {
                        overviewRows.Add(new Row
                        {
                            Evidence = new InboxPlatformEvidence { WorkspaceId = workspace, Platform = "TikTok", AccountId = row.AccountId, IdentityCurrent = true },
                            Remote = row.RemoteId, Title = row.Title, Description = descriptions[row.RemoteId].FirstOrDefault(),
                            Permalink = row.Permalink, Status = row.Status, Observed = row.ObservedUtc
                        });
                    }
                }
            }
            catch { }
            // With a badge report, TikTok sources whose account differs from the proven owner lose
            // IdentityCurrent. With no proven owner, every TikTok source does.
            if (overview != null)
                foreach (var source in sources.Where(s => s.Platform == "TikTok" && !string.Equals(s.AccountId, overviewTikTokOwner, StringComparison.OrdinalIgnoreCase)))
                    source.IdentityCurrent = false;
            // Runs once all rows exist. A confirmed group key found next overwrites any hash bound
            // here.
            ApplyInstagramReceipts(workspace, metaIdentity, publishedRows);
            NativeMediaGroupLookup lookup = null;
            // A snapshot failure leaves lookup null and skips group mapping for every row.
            try { lookup = groups.Snapshot(workspace); } catch { }
            var groupEvidence = new Dictionary<string, HashSet<string>>();
            foreach (var row in publishedRows)
            {
                try
                {
                    // Facebook rows that miss by post id retry with their VideoId as the remote
                    // id.
                    row.Group = lookup == null ? null : lookup.Lookup(workspace, row.Evidence.Platform, row.Evidence.AccountId, row.Remote, row.Observation);
                    if (row.Group == null && lookup != null && row.Evidence.Platform == "Facebook" &&
                        !string.IsNullOrEmpty(row.VideoId))
                        row.Group = lookup.Lookup(workspace, "Facebook", row.Evidence.AccountId, row.VideoId, null);
                }
                catch { }
                // The prefix "source-sha256:" is 14 characters, so "source-sha256:ab12…" yields
                // "ab12…".
                if (row.Group != null && row.Group.StartsWith("source-sha256:", StringComparison.Ordinal)) row.Hash = row.Group.Substring(14);
                // Only rows with both a group and a hash record evidence. The map collects the
                // distinct hashes seen per group.
                if (row.Group == null || string.IsNullOrEmpty(row.Hash)) continue;
                HashSet<string> observed;
                if (!groupEvidence.TryGetValue(row.Group, out observed)) groupEvidence[row.Group] = observed = new HashSet<string>();
                observed.Add(row.Hash);
            }
            // Name join is constrained to one immutable observation: exact durable platform + account + remote id.
            foreach (var row in publishedRows.Where(r => r.Hash == null)) row.Hash = ResolveNativeSource(row, publishedRows);
            foreach (var row in publishedRows)
            {
                // A group lends its hash only when exactly one hash was seen for it. A group
                // linked to two different hashes leaves its hashless rows unresolved.
                if (row.Hash == null && row.Group != null && groupEvidence.TryGetValue(row.Group, out var hashesInGroup) && hashesInGroup.Count == 1)
                    row.Hash = hashesInGroup.First();
                // Every row becomes a fact, resolved or not. AssociationConfirmed is true exactly
                // when a hash exists, so an unresolved row makes its source fail the completeness
                // check.
                row.Evidence.Facts.Add(new InboxRemoteFact { WorkspaceId = workspace, Platform = row.Evidence.Platform, AccountId = row.Evidence.AccountId, RemoteId = row.Remote, ObservationKey = row.Observation, SourceHash = row.Hash, AssociationConfirmed = !string.IsNullOrEmpty(row.Hash), Status = row.Status, Views = row.Views, ObservedUtc = row.Observed });
            }
            var proofHashes = new HashSet<string>(publishedRows.Where(row => row.Hash != null &&
                (row.Status == "Published" || row.Status == "Scheduled")).Select(row => row.Hash));
            // New Video objects, so marking NeedsReview below never changes state.Videos.
            var videos = state.Videos.Where(v => v.WorkspaceId == workspace).Select(v => new Video
            {
                Id = v.Id,
                WorkspaceId = v.WorkspaceId,
                Hash = v.Hash,
                NeedsReview = v.NeedsReview,
                Path = v.Path,
                Length = v.Length,
                ModifiedUtc = v.ModifiedUtc
            }).ToList();
            // Only videos that remote rows prove posted are rehashed, because CurrentSource reads
            // the whole file. A changed or missing file marks the copy for review.
            foreach (var video in videos.Where(v => !v.NeedsReview && proofHashes.Contains(v.Hash)))
                if (!CurrentSource(video)) video.NeedsReview = true;
            // Without a schedule, Complete keeps its load-time value: the snapshot flag for
            // YouTube and false for the other sources.
            if (syncSchedule != null) SetSyncInventoryCompleteness(workspace, sources, syncSchedule, DateTime.UtcNow);
            var result = InboxCoverage.Project(workspace, videos, requiredPlatforms, sources);
            var historyPostedHashes = new HashSet<string>(StringComparer.Ordinal);
            // Restricting the workspace to letters, digits, underscore and hyphen keeps the
            // history path a single file name. Other workspaces skip the history file.
            if (Regex.IsMatch(workspace, @"^[a-zA-Z0-9_-]+$"))
            {
                var printed = Path.Combine(root, "creator-posting-history", workspace + ".txt");
                // Lines that are not exactly 64 lowercase hex characters are ignored.
                if (File.Exists(printed))
                    foreach (var hash in File.ReadAllLines(printed))
                        if (Regex.IsMatch(hash, "^[a-f0-9]{64}$")) historyPostedHashes.Add(hash);
            }
            // Local posts count when Status is exactly Scheduled, or Published in any letter case.
            var postedIds = new HashSet<string>(state.Posts.Where(p => p.WorkspaceId == workspace && (p.Status == "Scheduled" || string.Equals(p.Status, "Published", StringComparison.OrdinalIgnoreCase))).Select(p => p.VideoId));
            var postedHashes = new HashSet<string>(videos.Where(v => postedIds.Contains(v.Id)).Select(v => v.Hash));
            foreach (var job in publishedRows.Where(r => r.Hash != null && (r.Status == "Published" || r.Status == "Scheduled"))) postedHashes.Add(job.Hash);
            // Titles come only from current-identity rows and are compared trimmed and ignoring
            // case, so a remote " Summer Trip " marks every local video titled "summer trip" as
            // posted.
            var usedTitles = new HashSet<string>(publishedRows.Where(r => { return r.Evidence.IdentityCurrent && (r.Status == "Published" || r.Status == "Scheduled") && !string.IsNullOrWhiteSpace(r.Title); }).Select(r => r.Title.Trim()), StringComparer.OrdinalIgnoreCase);
            var titleMatchedHashes = new HashSet<string>(state.Videos.Where(v => v.WorkspaceId == workspace && !string.IsNullOrWhiteSpace(v.Title) && usedTitles.Contains(v.Title.Trim())).Select(v => v.Hash));
            foreach (var item in result)
            {
                // Any match by hash or by title means the video has been posted. A history file
                // that lists posted hashes can only confirm "never posted" for a current,
                // unreviewed source that matches none of these and is not listed.
                if (postedHashes.Contains(item.SourceHash) || titleMatchedHashes.Contains(item.SourceHash))
                {
                    item.NeverPostedConfirmed = false;
                }
                else if (!item.SourceNeedsReview && historyPostedHashes.Count > 0 && !historyPostedHashes.Contains(item.SourceHash))
                    item.NeverPostedConfirmed = CurrentSource(videos.First(v => v.Id == item.VideoId));
            }
            // Runs before badge rows are appended, so Studio and planner rows never supply a
            // matched title.
            SetMatchedTitles(result, publishedRows);
            if (overview != null)
            {
                // Studio calendar and planner caches are read only for the store's own data
                // directory.
                if (root == Path.GetFullPath(Store.DataDirectory))
                {
                    foreach (var platform in StudioCalendarCache.Platforms)
                    {
                        // Every platform other than YouTube uses the proven TikTok owner. A null
                        // account lets StudioBadgeRows accept any account.
                        var account = platform == "YouTube" ? youTubeIdentity?.ChannelId : overviewTikTokOwner;
                        try
                        {
                            // Only the listed exception types are absorbed per platform. Any other
                            // type leaves Read.
                            foreach (var row in StudioBadgeRows(workspace, platform, account, StudioCalendarCache.Read(workspace, platform)))
                            {
                                if (platform == "YouTube")
                                {
                                    // YouTube remains a verified untitled source group. Native URL/account identity
                                    // alone never proves which untitled file an ambiguous Studio card represents.
                                    var link = links.FindDisplaySource(state, workspace, row.Evidence.AccountId, row.Remote);
                                    // The hash comes only from a display source link. Otherwise
                                    // the row stays hashless here.
                                    if (link != null) row.Hash = link.Hash;
                                }
                                overviewRows.Add(row);
                            }
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException || ex is ArgumentException || ex is InvalidOperationException) { }
                    }
                    var plannerCards = EmbeddedPlannerCache.SignedInRows(workspace);
                    foreach (var group in plannerCards.GroupBy(p => new { p.Platform, p.AccountId }))
                    {
                        // Facebook groups compare with the page id. Every other platform compares
                        // with the Instagram id.
                        var current = group.Key.Platform == "Facebook" ? metaIdentity?.PageId : metaIdentity?.InstagramId;
                        // Cards for a different account than the current identity are dropped.
                        // With no current id, every group is kept.
                        if (!string.IsNullOrEmpty(current) && current != group.Key.AccountId) continue;
                        var source = new InboxPlatformEvidence { WorkspaceId = workspace, Platform = group.Key.Platform, AccountId = group.Key.AccountId, IdentityCurrent = true };
                        foreach (var post in group.Where(c => c.Status == "Published" || c.Status == "Scheduled"))
                            overviewRows.Add(new Row { Evidence = source, Title = post.Title, Remote = post.RemoteId, Permalink = post.Permalink, Observation = post.ObservationKey, Observed = post.ObservedUtc.ToUniversalTime(), TargetUtc = post.ScheduledUtc, Status = post.Status });
                        // Queue observations are added only when there is no current id for the
                        // platform.
                        if (string.IsNullOrEmpty(current)) foreach (var batch in observations.LoadAll(workspace, group.Key.Platform).Where(b => b.AccountId == group.Key.AccountId))
                            foreach (var raw in batch.Items.Where(i => !i.MissingFromLatestQueue))
                                overviewRows.Add(new Row { Evidence = source, Title = raw.Title, Remote = raw.RemoteId, Observation = raw.ObservationKey, Observed = raw.ObservedUtc.ToUniversalTime(), TargetUtc = raw.ScheduledUtc, Status = raw.Status });
                    }
                }
                publishedRows.AddRange(overviewRows);
                // Rows still hashless, with a current identity, an account and a remote id or
                // observation key, try the calendar-item lookup. The prefix is stripped as above.
                if (lookup != null) foreach (var row in publishedRows.Where(r => r.Hash == null && r.Evidence.IdentityCurrent && !string.IsNullOrEmpty(r.Evidence.AccountId) && (!string.IsNullOrEmpty(r.Remote) || !string.IsNullOrEmpty(r.Observation))))
                {
                    var receipt = lookup.LookupCalendarItem(workspace, row.Evidence.Platform, row.Evidence.AccountId, row.Remote, row.Observation, row.Permalink);
                    if (receipt != null && receipt.StartsWith("source-sha256:", StringComparison.Ordinal)) row.Hash = receipt.Substring(14);
                }
                // The zone stays null when unset, unknown or invalid, and AddObserved receives
                // that null.
                TimeZoneInfo presentationZone = null;
                var presentationZoneId = state.SettingsFor(workspace).TimeZoneId;
                if (!string.IsNullOrWhiteSpace(presentationZoneId))
                {
                    try { presentationZone = TimeZoneInfo.FindSystemTimeZoneById(presentationZoneId); }
                    catch (TimeZoneNotFoundException) { }
                    catch (InvalidTimeZoneException) { }
                }
                // Receives all of state.Videos, not the review-marked copies, along with every row
                // including badge-only ones.
                overview.AddObserved(workspace, state.Videos, result, publishedRows, DateTime.UtcNow, presentationZone);
                // The overview is first a passive Studio-calendar projection. Every
                // background verification source is additive, not a switch between
                // Meta's credential schedule and other platforms.
                if (root == Path.GetFullPath(Store.DataDirectory))
                {
                    // Meta and TikTok job reads are independent, so both run when both identities
                    // are known.
                    if (metaIdentity != null)
                        overview.ReadLocalJobs(workspace, () => AppManagedSchedules.Read(workspace, metaIdentity, null));
                    if (overviewTikTokOpenId != null)
                        overview.ReadLocalJobs(workspace, () => AppManagedSchedules.Read(workspace, null, overviewTikTokOpenId));
                }
            }
            return result;
        }
        /// <summary>
        /// Either identity null gives false. Facebook needs equal non-blank page ids and Instagram
        /// equal non-blank Instagram ids. For example, current page "p1" against snapshot page "p1"
        /// is true for Facebook. TikTok and any other platform give false.
        /// </summary>
        internal static bool OwnsPlatformInventory(string platform, MetaReadIdentity current, MetaReadIdentity snapshot)
        {
            if (current == null || snapshot == null) return false;
            if (platform == "Instagram")
                return !string.IsNullOrWhiteSpace(current.InstagramId) && current.InstagramId == snapshot.InstagramId;
            return platform == "Facebook" && !string.IsNullOrWhiteSpace(current.PageId) && current.PageId == snapshot.PageId;
        }
        /// <summary>
        /// Lazy iterator, so its filtering runs inside the caller's try. It keeps only
        /// Studio-calendar items with an account, a remote id and a Published or Scheduled status.
        /// An empty currentAccount admits every account, and TikTok accounts compare ignoring case.
        /// </summary>
        internal static IEnumerable<Row> StudioBadgeRows(string workspace, string platform, string currentAccount, IEnumerable<WorkspaceScheduleItem> items)
        {
            foreach (var i in items.Where(i => i != null && i.WorkspaceId == workspace && i.Platform == platform &&
                i.Provenance == "studio-calendar" && !string.IsNullOrEmpty(i.AccountId) &&
                !string.IsNullOrEmpty(i.RemoteId) && (i.Status == "Published" || i.Status == "Scheduled")))
            if (string.IsNullOrEmpty(currentAccount) || string.Equals(i.AccountId, currentAccount,
                platform == "TikTok" ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                yield return new Row { Evidence = new InboxPlatformEvidence { WorkspaceId = workspace, Platform = platform, AccountId = i.AccountId, IdentityCurrent = true }, Remote = i.RemoteId, Title = i.Title, StudioOriginalFileName = i.StudioOriginalFileName, Permalink = i.Permalink, Status = i.Status, Observed = i.ObservedUtc.ToUniversalTime(), DateText = i.ObservedDateText, TargetUtc = i.ScheduledUtc, StudioDay = StudioCalendarCache.Day(i.Provenance, i.ObservedDateText) };
        }
        /// <summary>
        /// Builds one Row per Published item of this account and binds receipts. It then writes
        /// "source-sha256:" plus the hash back onto each matching schedule item. Row keeps
        /// reference equality, so each key maps to its own item. Platforms other than Instagram and
        /// TikTok get no binding.
        /// </summary>
        internal void ApplyCalendarReceipts(string workspace, List<WorkspaceScheduleItem> posts, string platform, string account, string tikTokOpenId = null)
        {
            if (string.IsNullOrEmpty(account)) return;
            var evidence = new InboxPlatformEvidence { WorkspaceId = workspace, Platform = platform, AccountId = account };
            var rowsByProjection = posts.Where(p => p.WorkspaceId == workspace && p.Platform == platform && p.AccountId == account && p.Status == "Published")
                .ToDictionary(p => new Row { Evidence = evidence, Remote = p.RemoteId, Status = p.Status }, p => p);
            if (rowsByProjection.Count == 0) return;
            var rows = rowsByProjection.Keys.ToList();
            if (platform == "Instagram") ApplyInstagramReceipts(workspace, new MetaReadIdentity { InstagramId = account }, rows);
            else if (platform == "TikTok" && !string.IsNullOrEmpty(tikTokOpenId))
            {
                // Listed TikTok failures abandon the method before any ReceiptGroup is written.
                // Instagram handles its own failures inside ApplyInstagramReceipts.
                try { ApplyTikTokReceipts(workspace, tikTokOpenId, evidence, rows); }
                catch (IOException) { return; }
                catch (UnauthorizedAccessException) { return; }
                catch (CryptographicException) { return; }
                catch (InvalidOperationException) { return; }
            }
            foreach (var row in rows) if (row.Hash != null) rowsByProjection[row].ReceiptGroup = "source-sha256:" + row.Hash;
        }
        /// <summary>
        /// Needs an Instagram id and an existing jobs folder. It maps each remote id of a Published
        /// job for this workspace and account to the job's source hash. The listed exceptions leave
        /// rows unchanged.
        /// </summary>
        private void ApplyInstagramReceipts(string workspace, MetaReadIdentity meta, List<Row> rows)
        {
            if (meta == null || string.IsNullOrEmpty(meta.InstagramId)) return;
            var jobs = Path.Combine(root, "instagram-local-jobs");
            if (!Directory.Exists(jobs)) return;
            try
            {
                var matches = new InstagramLocalJobRepository(jobs).Read(workspace)
                    .Where(j => j.Status == "Published" && j.Request != null && j.Request.WorkspaceId == workspace && j.Request.InstagramId == meta.InstagramId && j.Request.Source != null && j.Request.Source.WorkspaceId == workspace && !string.IsNullOrEmpty(j.RemoteId))
                    .ToLookup(j => j.RemoteId, j => j.Request.Source.Hash);
                BindPublishedReceipts(workspace, "Instagram", meta.InstagramId, rows, matches);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (CryptographicException) { }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Jobs match on OpenId. A single job may list several remote ids, each mapped to that
        /// job's hash. Exceptions are not caught here.
        /// </summary>
        private void ApplyTikTokReceipts(string workspace, string openId, InboxPlatformEvidence source, List<Row> rows)
        {
            var jobs = Path.Combine(root, "tiktok-local-jobs");
            if (!Directory.Exists(jobs)) return;
            var persisted = new TikTokLocalJobRepository(jobs).Read(workspace);
            var matches = persisted
                .Where(j => j.Status == "Published" && j.Request != null && j.Request.WorkspaceId == workspace && j.Request.OpenId == openId && j.Request.Source != null && j.Request.Source.WorkspaceId == workspace && !string.IsNullOrEmpty(j.PublishId) && j.RemoteIds != null)
                .SelectMany(j => j.RemoteIds.Select(id => new { Id = id, j.Request.Source.Hash }))
                .ToLookup(x => x.Id, x => x.Hash);
            BindPublishedReceipts(workspace, "TikTok", source.AccountId, rows, matches);
        }
        internal static void BindPublishedReceipts(string workspace, string platform, string account, List<Row> rows, ILookup<string, string> matches)
        {
            foreach (var row in rows.Where(r => r.Evidence.WorkspaceId == workspace && r.Evidence.Platform == platform && r.Evidence.AccountId == account && r.Status == "Published" && !string.IsNullOrEmpty(r.Remote)))
            {
                // Distinct lets two jobs with the same hash count once. Remote X claimed by hashes
                // A and A binds A, while A and B leave the row as it was.
                var found = matches[row.Remote].Distinct().ToList();
                // Ambiguity is terminal: a remote ID is ignored if two immutable reviewed uploads claim it.
                if (found.Count == 1 && BatchPublishingPlanner.Sha(found[0])) row.Hash = found[0];
            }
        }
        /// <summary>
        /// Sets each unreviewed item's MatchedTitle from the best fresh, current, hashed and titled
        /// row for its source hash.
        /// </summary>
        internal static void SetMatchedTitles(IEnumerable<InboxVideoCoverage> items, IEnumerable<Row> rows)
        {
            // Rows are ordered newest first. Ties break by platform, remote id and observation
            // key, so the choice does not depend on input order.
            var byHash = rows.Where(r => r.Evidence != null && r.Evidence.IdentityCurrent &&
                Fresh(r.Observed) && !string.IsNullOrWhiteSpace(r.Hash) && !string.IsNullOrWhiteSpace(r.Title) &&
                 (r.Status == "Scheduled" || r.Status == "Published"))
                .OrderByDescending(r => r.Observed)
                .ThenBy(r => r.Evidence.Platform, StringComparer.Ordinal)
                .ThenBy(r => r.Remote, StringComparer.Ordinal)
                .ThenBy(r => r.Observation, StringComparer.Ordinal)
                .ToLookup(r => r.Hash);
            foreach (var item in items.Where(v => !v.SourceNeedsReview))
            {
                // The row must match an item platform entry that is Scheduled or Published and
                // lists its remote id. A row without a remote id must instead match an observation
                // key.
                var row = byHash[item.SourceHash]
                    .FirstOrDefault(r => r.Evidence.WorkspaceId == item.WorkspaceId && item.Platforms.Any(p =>
                        p.Platform == r.Evidence.Platform &&
                        (p.Status == "Scheduled" || p.Status == "Published") &&
                        ((!string.IsNullOrEmpty(r.Remote) && p.RemoteIds.Contains(r.Remote)) ||
                         (string.IsNullOrEmpty(r.Remote) && !string.IsNullOrEmpty(r.Observation) && p.ObservationKeys.Contains(r.Observation)))));
                // Only the first line is kept, trimmed, so " Launch\r\nmore" becomes "Launch".
                if (row != null) item.MatchedTitle = row.Title.Trim().Split(new[] { '\r', '\n' })[0].Trim();
            }
        }
        /// <summary>
        /// Instagram only. It rebuilds rows from every stored observation of the account, including
        /// items missing from the latest queue, and hashes them through confirmed groups.
        /// Repository exceptions reach the caller.
        /// </summary>
        public string FindNativeSourceHash(string workspace, string platform, string account, string remote, string observation)
        {
            if (platform != "Instagram" || string.IsNullOrWhiteSpace(workspace) || string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(remote)) return null;
            var observations = new NativeScheduleObservationRepository(Path.Combine(root, "native-schedule-observations"));
            var groups = new NativeMediaGroupRepository(Path.Combine(root, "confirmed-media-groups")).Snapshot(workspace);
            var idEvidence = new InboxPlatformEvidence { WorkspaceId = workspace, Platform = platform, AccountId = account };
            var rows = new List<Row>();
            foreach (var batch in observations.LoadAll(workspace, platform).Where(b => b.WorkspaceId == workspace && b.AccountId == account))
                foreach (var item in batch.Items ?? new List<NativeScheduledItem>())
                {
                    var group = groups.Lookup(workspace, platform, account, item.RemoteId, item.ObservationKey);
                    rows.Add(new Row { Evidence = idEvidence, Remote = item.RemoteId, Observation = item.ObservationKey, Title = item.Title, DateText = item.ObservedDateText, Observed = item.ObservedUtc, Group = group, Hash = group != null && group.StartsWith("source-sha256:", StringComparison.Ordinal) ? group.Substring(14) : null });
                }
            // The newest observation of the remote id wins. Its group hash is used first, then the
            // title-and-date join.
            var row = rows.Where(r => r.Remote == remote).OrderByDescending(r => r.Observed).FirstOrDefault();
            return row == null ? null : row.Hash ?? ResolveNativeSource(row, rows);
        }
        public static string ResolveNativeSource(Row row, List<Row> rows)
        {
            // Only hashless, ungrouped Instagram rows with a remote id, a title under 1000
            // characters, date text and a UTC-kind time can be joined.
            if (row == null || rows == null || row.Evidence == null || row.Evidence.Platform != "Instagram" || row.Hash != null || row.Group != null || string.IsNullOrWhiteSpace(row.Remote) || string.IsNullOrWhiteSpace(row.Title) || row.Title.Length >= 1000 || string.IsNullOrWhiteSpace(row.DateText) || row.Observed.Kind != DateTimeKind.Utc) return null;
            var id = new List<Row>();
            // The join set holds rows of the same workspace, platform and account with exactly the
            // same title and date text.
            foreach (var r in rows) if (r != null && r.Evidence != null && r.Evidence.WorkspaceId == row.Evidence.WorkspaceId && r.Evidence.Platform == row.Evidence.Platform && r.Evidence.AccountId == row.Evidence.AccountId && r.Title == row.Title && r.DateText == row.DateText) id.Add(r);
            var remotes = id.Where(r => !string.IsNullOrWhiteSpace(r.Remote)).Select(r => r.Remote).Distinct().ToList();
            // Candidate hashes come from remote-less observation rows with a 64-hex hash, seen
            // within the 31 days up to the row's time.
            var sources = id.Where(r => string.IsNullOrWhiteSpace(r.Remote) && !string.IsNullOrWhiteSpace(r.Observation) && Regex.IsMatch(r.Hash ?? "", "^[a-f0-9]{64}$") && r.Observed.Kind == DateTimeKind.Utc && r.Observed <= row.Observed && r.Observed >= row.Observed.AddDays(-31)).Select(r => r.Hash).Distinct().ToList();
            // For example, one remote R, plus one remote-less row with hash H seen 3 days earlier,
            // returns H. A second remote, a second hash, or any joined row holding another hash
            // returns null.
            return remotes.Count == 1 && sources.Count == 1 && !id.Any(r => r.Hash != null && r.Hash != sources[0]) ? sources[0] : null;
        }
        private static bool CurrentSource(Video video)
        {
            try
            {
                var before = new FileInfo(video.Path);
                // Missing files and changed length or write time fail before any hashing.
                if (!before.Exists || before.Length != video.Length || !SourceMetadata.SamePersistedWriteTime(before.LastWriteTimeUtc, video.ModifiedUtc)) return false;
                var stamp = before.LastWriteTimeUtc;
                string hash;
                using (var stream = new FileStream(video.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 h = SHA256.Create()) hash = BitConverter.ToString(h.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                // Refreshing and rechecking length and write time rejects a file that changed
                // while it was being hashed. Any exception also returns false.
                before.Refresh();
                return hash == video.Hash && before.Exists && before.Length == video.Length && before.LastWriteTimeUtc == stamp;
            }
            catch { return false; }
        }
    }
}
