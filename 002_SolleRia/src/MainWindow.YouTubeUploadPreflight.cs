using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The small progress window of an account step: title, description, a status line the
        /// caller may rewrite, and a bar that stays indeterminate until a percent is reported.
        /// Cancel cancels the step and closes the window.
        /// </summary>
        FolderProgress AccountProgressWithStatus(string title, string description, CancellationTokenSource cancellation, out TextBlock status, string platform = null, Action<Action<int>> bindPercent = null)
        {
            var window = new FolderProgress { Title = title, Owner = this, Width = 440, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            if (!string.IsNullOrEmpty(platform))
            {
                var chip = PlatformChip(platform); chip.Width = 22; chip.Height = 22; chip.Margin = new Thickness(0, 0, 10, 0);
                DockPanel.SetDock(chip, Dock.Left); header.Children.Add(chip);
            }
            header.Children.Add(Text(title, 17, Ink, true));
            var message = Text(description, 13, Muted, false); message.TextWrapping = TextWrapping.Wrap;
            var bar = new ProgressBar { Height = 6, IsIndeterminate = true, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 14, 0, 0) };
            if (bindPercent != null) bindPercent(percent => { bar.IsIndeterminate = false; bar.Value = Math.Max(0, Math.Min(100, percent)); });
            var cancel = Button("Cancel", () => { cancellation.Cancel(); window.Close(); }, false, true);
            cancel.HorizontalAlignment = HorizontalAlignment.Right; cancel.Margin = new Thickness(0, 16, 0, 0);
            window.Content = new StackPanel { Margin = new Thickness(22), Children = { header, message, bar, cancel } };
            status = message;
            return window;
        }
        FolderProgress PlatformAccountProgress(string title, string description, CancellationTokenSource cancellation, string platform)
        {
            TextBlock status;
            return AccountProgressWithStatus(title, description, cancellation, out status, platform);
        }

        /// <summary>
        /// The upload preflight for the active state; see CheckYouTubeUploadFor.
        /// </summary>
        UploadEligibilityResult CheckYouTubeUpload(Video source, YouTubeUploadRequest request, bool duplicateReviewed, string resumingRemoteId, string timeZoneId)
        {
            return CheckYouTubeUploadFor(state, source, request, duplicateReviewed, resumingRemoteId, timeZoneId);
        }
        /// <summary>
        /// Checks one YouTube upload against the connected channel, the source file and the cached
        /// channel queue. The source is hashed here, so this runs off the UI thread. The upload
        /// being resumed (resumingRemoteId) is left out of the queue so it does not block itself;
        /// a null time zone means the workspace's own.
        /// </summary>
        UploadEligibilityResult CheckYouTubeUploadFor(AppState snapshot, Video source, YouTubeUploadRequest request, bool duplicateReviewed, string resumingRemoteId, string timeZoneId, bool userSelectedRelease = false)
        {
            string workspace = request.WorkspaceId;
            var identity = AccountConnections.GetIdentity(workspace, "YouTube");
            var queue = AccountConnections.GetUploadQueueSnapshot(workspace);
            bool linkedAll;
            var facts = YouTubeUploadFacts(snapshot, workspace, request.ChannelId, queue.Videos ?? new List<RemoteVideo>(), out linkedAll)
                .Where(f => string.IsNullOrEmpty(resumingRemoteId) || f.RemoteId != resumingRemoteId).ToList();
            bool hashVerified = false;
            try { Engine.VerifySource(source); hashVerified = source.Hash == request.SourceHash && source.Length == request.SourceLength; } catch { }
            var now = DateTime.UtcNow;
            // The queue was observed at the channel's last completed sync; no sync yet reads as
            // never observed.
            var observed = queue.Identity == null ? default(DateTime) : queue.Identity.LastSyncUtc;
            return UploadEligibility.Validate(new UploadPreflightInput
            {
                UserSelectedRelease = userSelectedRelease,
                WorkspaceId = workspace,
                Platform = "YouTube",
                AccountId = request.ChannelId,
                IdentityCurrent = identity != null && identity.ChannelId == request.ChannelId && source.WorkspaceId == workspace && !AccountConnections.ReconnectRequired(workspace),
                WriteCapabilityAvailable = AccountConnections.CanScheduleYouTube(workspace),
                SourceHash = source.Hash,
                SourceExists = File.Exists(source.Path),
                SourceVersionReviewed = !source.NeedsReview,
                SourceHashVerified = hashVerified,
                TargetUtc = request.PublishNow ? now : request.PublishAtUtc,
                PublishNow = request.PublishNow,
                NowUtc = now,
                TimeZoneId = timeZoneId ?? snapshot.SettingsFor(workspace).TimeZoneId,
                QueueComplete = queue.Complete,
                QueueObservedUtc = DateTime.SpecifyKind(observed, DateTimeKind.Utc),
                PublishedTodayCoverageComplete = queue.Complete,
                SourceAssociationCoverageComplete = linkedAll,
                ExplicitDuplicateReview = duplicateReviewed,
                AnotherCopyAcknowledged = request.AnotherCopyAcknowledged,
                RepostOfRemoteId = request.RepostOfRemoteId,
                RepostReviewed = request.RepostReviewed,
                RepostSourceHash = request.RepostSourceHash,
                Facts = facts
            });
        }
        /// <summary>
        /// The channel's videos as upload facts; a video's source hash is attached only when its
        /// local source link is confirmed, and linkedAll tells whether every video had one.
        /// </summary>
        static List<UploadExistingFact> YouTubeUploadFacts(AppState snapshot, string workspace, string channel, IEnumerable<RemoteVideo> videos, out bool linkedAll)
        {
            var facts = new List<UploadExistingFact>();
            linkedAll = true;
            foreach (var remote in videos)
            {
                var linked = RemoteSourceLinks.Resolve(snapshot, workspace, channel, remote.Id);
                bool confirmed = linked != null && !linked.NeedsReview;
                if (!confirmed) linkedAll = false;
                facts.Add(new UploadExistingFact
                {
                    WorkspaceId = workspace, Platform = "YouTube", AccountId = remote.ChannelId ?? channel, RemoteId = remote.Id,
                    AssociationConfirmed = confirmed, SourceHash = confirmed ? linked.Hash : null,
                    Status = UploadEligibility.YouTubeQueueStatus(remote),
                    PublicProcessed = remote.PrivacyStatus == "public" && remote.UploadStatus == "processed",
                    ScheduledUtc = remote.PublishAtUtc, PublishedUtc = remote.PublishedAtUtc,
                    ObservedUtc = DateTime.SpecifyKind(remote.VerifiedUtc, DateTimeKind.Utc)
                });
            }
            return facts;
        }

        /// <summary>
        /// Reads the workspace's YouTube channel before a batch and says whether its queue can be
        /// trusted. A channel that is not connected is Missing and is not read.
        /// </summary>
        async Task<YouTubeOutletSync> SyncYouTubeOutletAsync(string workspace)
        {
            var outlet = new YouTubeOutletSync { WorkspaceId = workspace };
            var identity = AccountConnections.GetIdentity(workspace, "YouTube");
            if (identity == null) { outlet.State = YouTubeSyncState.Missing; return outlet; }
            outlet.ChannelId = identity.ChannelId;
            if (AccountConnections.ReconnectRequired(workspace)) { outlet.State = YouTubeSyncState.ReconnectRequired; return outlet; }
            YouTubeSyncResult read;
            try { read = await AccountConnections.SyncYouTubeAsync(workspace, CancellationToken.None); }
            catch (YouTubeAuthorizationException ex) { outlet.State = YouTubeSyncState.ReconnectRequired; outlet.Message = ex.Message; return outlet; }
            catch (Exception ex) { outlet.State = YouTubeSyncState.Failed; outlet.Message = ex.Message; return outlet; }
            var videos = read.Videos ?? new List<RemoteVideo>();
            bool linkedAll;
            var snapshot = VisualStateSnapshot();
            var facts = YouTubeUploadFacts(snapshot, workspace, identity.ChannelId, videos, out linkedAll);
            for (int i = 0; i < videos.Count; i++) outlet.Videos.Add(new YouTubeOutletVideo { Remote = videos[i], Upload = facts[i] });
            outlet.State = read.Incomplete || read.Truncated ? YouTubeSyncState.Incomplete : !linkedAll ? YouTubeSyncState.Unlinked : YouTubeSyncState.Ready;
            return outlet;
        }

        /// <summary>
        /// Asks YouTube for the post's current thumbnail; only an official thumbnail URL of this
        /// exact video is returned.
        /// </summary>
        async Task<string> VerifyYouTubePostedThumbnail(string workspace, RemoteScheduledPost post)
        {
            if (demo || string.IsNullOrWhiteSpace(post.RemoteId) || AccountConnections.GetIdentity(workspace, "YouTube") == null) return null;
            try
            {
                var video = await AccountConnections.VerifyYouTubeVideoAsync(workspace, post.RemoteId, CancellationToken.None);
                return video != null && OfficialYouTubeThumbnail(video.ThumbnailUrl, post.RemoteId) ? video.ThumbnailUrl : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Counts thumbnails saved for connected posts during the session.
        /// </summary>
        int ConnectionCacheRevision;

        readonly Dictionary<string, ImageSource> cachedImages = new Dictionary<string, ImageSource>();
        /// <summary>
        /// An image from a URL, decoded at the given width and kept for the session; null for
        /// a missing or unreadable URL.
        /// </summary>
        ImageSource LoadCachedImage(string url, int decodeWidth)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri)) return null;
            var key = decodeWidth + "|" + url;
            ImageSource image;
            if (cachedImages.TryGetValue(key, out image)) return image;
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit(); bitmap.UriSource = uri; bitmap.DecodePixelWidth = decodeWidth; bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.EndInit();
                cachedImages[key] = bitmap;
                return bitmap;
            }
            catch { return null; }
        }

        /// <summary>
        /// The thumbnail shown on a post frame, kept on the frame so a rebuilt frame paints it at
        /// once.
        /// </summary>
        static readonly DependencyProperty PreviewImageProperty = DependencyProperty.RegisterAttached("PreviewImage", typeof(BitmapSource), typeof(MainWindow));
        /// <summary>
        /// The cache key of a post's saved thumbnail: the workspace, account and remote id, so
        /// the saved image outlives an expiring thumbnail URL.
        /// </summary>
        static string SaveThumbnailKey(string workspace, string account, string remote)
        {
            return Sha256Hex(Encoding.UTF8.GetBytes(workspace + "|" + account + "|" + remote));
        }
        /// <summary>
        /// Shows a post's saved thumbnail, downloading it first when it is not saved yet. Only an
        /// https URL of the platform's own image hosts is fetched; nothing is shown otherwise.
        /// </summary>
        async void LoadSaveThumbnail(string platform, string key, string url, Action<BitmapSource> show)
        {
            Uri uri;
            bool official = Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo == "" &&
                (platform == "YouTube" ? uri.Host.EndsWith("ytimg.com", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("img.youtube.com", StringComparison.OrdinalIgnoreCase)
                : uri.Host.EndsWith(".fbcdn.net", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".cdninstagram.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".tiktokcdn.com", StringComparison.OrdinalIgnoreCase));
            bool saved = File.Exists(Path.Combine(Store.DataDirectory, "thumbnail-cache", key + ".image"));
            if (demo || (!saved && !official)) return;
            var image = await DownloadYouTubeThumbnail(key, url);
            if (image != null) show(image);
        }

        /// <summary>
        /// The sync status of the schedule rows in view, per platform: how many have an exact
        /// time and how each one's time is evidenced. Each row opens its details.
        /// </summary>
        Window ScheduleSyncStatusDialog(List<ImportedSchedule> rows)
        {
            var w = Dialog("Schedule sync status", 760, 600);
            var p = new StackPanel { Margin = new Thickness(20) };
            w.Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            if (rows.Count == 0) p.Children.Add(Text("No platform schedules have been read for this view. Refresh accounts to read them.", 13, Muted, false));
            foreach (var platform in rows.GroupBy(r => r.Platform).OrderBy(g => g.Key))
            {
                var heading = Text(platform.Key, 16, Ink, true); heading.Margin = new Thickness(0, 12, 0, 2); p.Children.Add(heading);
                p.Children.Add(Text(platform.Count(r => r.Utc.HasValue) + " with an exact time · " + platform.Count(r => !r.Utc.HasValue) + " without · " + platform.Count(r => r.Verified) + " verified", AccountBodySize, Muted, false));
                foreach (var row in platform.OrderBy(r => r.Utc ?? DateTime.MaxValue))
                {
                    var selected = row; var badge = EvidenceBadge(row);
                    var b = Button("", () => ImportedScheduleDetails(selected), false, false);
                    b.Content = Stack(Text(AccountLabel(row.AccountName, row.Platform) + " · " + row.Title, 13, Ink, true), Text((row.Utc.HasValue ? ImportedLocal(row).ToString("ddd d MMM · h:mm tt") : row.DateText ?? "No exact schedule time returned") + " · " + badge.Label, 12, Muted, false));
                    b.HorizontalContentAlignment = HorizontalAlignment.Left; b.Margin = new Thickness(0, 8, 0, 0); p.Children.Add(b);
                }
            }
            var close = Button("Close", w.Close, false, false); close.Margin = new Thickness(0, 16, 0, 0); p.Children.Add(close);
            return w;
        }

        /// <summary>
        /// The name of an account as shown beside its platform; an account without a name shows
        /// the platform alone.
        /// </summary>
        static string AccountLabel(string accountName, string platform)
        {
            return string.IsNullOrWhiteSpace(accountName) ? platform : platform + " · " + accountName.Replace("\n", " ");
        }
        /// <summary>
        /// Opens the slot of a calendar cell, keyed "yyyy-MM-dd HH:mm".
        /// </summary>
        void QuickAddVideo(string key)
        {
            OpenSlot(DateTime.ParseExact(key.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture), key.Substring(11));
        }
    }
}
