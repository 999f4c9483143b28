using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The earliest verified empty YouTube date that the alignment plan offers for a new
        /// upload, as UTC. Null when none is left, or when its day is no longer after today in
        /// the workspace's zone (the review may stay open past midnight).
        /// </summary>
        DateTime? FirstEmptyAlignmentTarget(YouTubeAlignmentReviewResult review, string zone)
        {
            if (review == null || review.CorrectionPlan == null || review.CorrectionPlan.Actions == null) return null;
            TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(zone);
            DateTime today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).Date;
            return review.CorrectionPlan.Actions
                .Where(a => a.Kind == "RequiresUpload" && a.Platform == "YouTube" && !a.Blocked && a.NewUtc.HasValue
                    && TimeZoneInfo.ConvertTimeFromUtc(a.NewUtc.Value, tz).Date > today)
                .Select(a => a.NewUtc).OrderBy(t => t).FirstOrDefault();
        }

        /// <summary>
        /// Copies the SEO tags the YouTube read supplied onto the library videos with the same
        /// source hash (media key "source-sha256:&lt;hash&gt;"), so later posts of that source use
        /// them. Transfers whose tags were not supplied are skipped.
        /// </summary>
        void ApplyAlignmentTags(YouTubeAlignmentReviewResult review, Window w)
        {
            string workspace = Wid;
            int updated = 0;
            foreach (AlignmentMetadataTransfer entry in review.MetadataTransfers.Where(t => t.SeoTagsAvailable && t.SeoTags != null && !string.IsNullOrEmpty(t.MediaKey)))
                foreach (Video video in state.Videos.Where(v => v.WorkspaceId == workspace && !string.IsNullOrEmpty(v.Hash) && "source-sha256:" + v.Hash == entry.MediaKey))
                {
                    video.SeoTags = new List<string>(entry.SeoTags);
                    updated++;
                }
            if (updated > 0) Save();
            w.Close();
            Notify(updated == 0 ? "No library video matched the YouTube metadata." : "YouTube tags copied to " + updated + " library video" + (updated == 1 ? "." : "s."));
        }

        /// <summary>
        /// Adds "Delete from YouTube" to a deletion review when every YouTube row of the parts is
        /// verified evidence of one video on the connected channel. Otherwise nothing is added and
        /// the review offers YouTube Studio instead.
        /// </summary>
        void AddYouTubeDeleteAction(string workspace, List<VisualBoardCard> parts, TextBlock instruction, WrapPanel actions, Window dialog)
        {
            if (demo || workspace != Wid) return;
            var rows = parts.SelectMany(part => part.Destinations).Where(row => row.Platform == "YouTube").ToList();
            if (rows.Count == 0) return;
            AccountIdentity identity = AccountConnections.GetIdentity(workspace, "YouTube");
            string channel = identity == null ? null : identity.ChannelId;
            string video;
            try { video = BoardYouTubeStudioVideoId(workspace, channel, rows.Select(r => r.AccountId), rows.Select(r => r.YouTube)); }
            catch (InvalidOperationException) { return; }
            if (video == null) return;
            instruction.Text = "Permanently delete this video from YouTube? Video ID " + video + ".";
            Button remove = null;
            remove = UiIcons.DialogAction("Delete from YouTube", async () => await RemoveReviewedYouTubeVideoAsync(dialog, workspace, channel, video, remove, instruction, actions), true);
            remove.Margin = new Thickness(0, 0, 8, 0);
            actions.Children.Add(remove);
        }

        /// <summary>
        /// Opens the workspace's YouTube Studio on the channel, or on one video when its id is
        /// known. StudioTarget refuses a malformed channel or video id.
        /// </summary>
        void OpenWorkspaceYouTubeStudio(string workspace, string channelId, string videoId)
        {
            if (Wid != workspace) return;
            ShowEmbeddedStudio(workspace, "YouTube", WorkspaceMediaBrowser.StudioTarget(channelId, channelId, videoId), false);
            if (Wid == workspace) RegisterStudioReturn(workspace, "YouTube", true);
        }

        /// <summary>
        /// The platform a post link belongs to, by its host; null for any other address.
        /// </summary>
        internal static string EmbeddedMediaPlatform(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) return null;
            string host = uri.Host.ToLowerInvariant();
            if (host == "youtube.com" || host == "www.youtube.com" || host == "studio.youtube.com") return "YouTube";
            if (host == "instagram.com" || host == "www.instagram.com") return "Instagram";
            if (host == "facebook.com" || host == "www.facebook.com") return "Facebook";
            if (host == "tiktok.com" || host == "www.tiktok.com") return "TikTok";
            return null;
        }

        /// <summary>
        /// Reads the row's studio again and reports the time it now shows for this exact post in
        /// the workspace's zone. Only rows observed by this read count.
        /// </summary>
        async Task<string> VerifyImportedScheduleAsync(string workspace, ImportedSchedule row, CancellationToken token = default(CancellationToken))
        {
            DateTime started = DateTime.UtcNow;
            string checkedStudio = await ReadWorkspaceStudioAsync(workspace, row.Platform, token);
            IEnumerable<WorkspaceScheduleItem> rows = row.Platform == "TikTok" ? StudioCalendarCache.Read(workspace, "TikTok") : EmbeddedPlannerCache.SignedInRows(workspace);
            WorkspaceScheduleItem seen = rows.FirstOrDefault(x => x.Platform == row.Platform && x.AccountId == row.AccountId
                && !string.IsNullOrEmpty(x.RemoteId) && x.RemoteId == row.Id && x.ObservedUtc.ToUniversalTime() >= started && x.ScheduledUtc.HasValue);
            if (seen == null) return checkedStudio + " · The exact time for this post still needs verification.";
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(seen.ScheduledUtc.Value, TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(workspace).TimeZoneId));
            return row.Platform + " shows " + local.ToString("ddd, MMM d · h:mm tt") + " " + FriendlyZone() + ".";
        }

        /// <summary>
        /// The platform columns the master calendar shows: all four, or the one platform chosen
        /// in its filter.
        /// </summary>
        IEnumerable<string> VisibleColumns()
        {
            return PlatformsInScope(masterPlatform);
        }

        /// <summary>An observation time as the chart's hover readout shows it, in the PC's zone.</summary>
        static string WhenUtc(DateTime utc)
        {
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("MMM d, h:mm tt");
        }

        /// <summary>
        /// The notice for a failed confirmation of an app-scheduled post; the saved job itself is
        /// left as it was.
        /// </summary>
        static string AppliedCursorError(Exception error)
        {
            return "The scheduled time could not be confirmed: " + error.Message;
        }

        /// <summary>
        /// True for a library video still waiting for its details: no real title yet, or no
        /// caption. Removed videos and sources that need review are passed over.
        /// </summary>
        bool NeedsScanning(Video video)
        {
            return video != null && !video.RemovedFromLibrary && !video.NeedsReview
                && (LocalTitleReconciliation.NeedsTitle(video) || string.IsNullOrWhiteSpace(video.Caption));
        }

        /// <summary>
        /// Queues the automatic details review for a video just imported into the workspace. The
        /// import loop runs off the interface thread, so the queue is reached through the
        /// dispatcher; QueueImportedMetadata itself skips it when automatic review is off.
        /// </summary>
        Task AutoInspectImportedVideo(Video video, string workspace)
        {
            return Dispatcher.InvokeAsync(() => { if (video.WorkspaceId == workspace) QueueImportedMetadata(workspace); }).Task;
        }

        /// <summary>
        /// The library video stored at this path: from the picker's own list first, then from the
        /// live library for a source linked while the picker was open.
        /// </summary>
        Video LocalEquivalent(List<Video> videos, string path)
        {
            return videos.Concat(Videos).FirstOrDefault(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The studio read statuses of the planner workspaces for the range now shown, keyed as
        /// StartStudioCalendarReads records them (library pages keep their own entries).
        /// </summary>
        List<string> StudioCalendarStatuses()
        {
            DateTime start, end; PlannerRange(out start, out end);
            bool libraryInventory = page == "Overview" || page == "Video inbox" || page == "Analytics";
            string range = "|" + start.Ticks + "|" + end.Ticks + (libraryInventory ? "|library" : "");
            var workspaces = PlannerWorkspaces().ToList();
            return studioReadStatus.Where(p => p.Key.EndsWith(range, StringComparison.Ordinal)
                && workspaces.Any(w => p.Key.StartsWith(w + "|", StringComparison.Ordinal))).Select(p => p.Value).ToList();
        }

        /// <summary>Deletes the file or the whole folder at this path, when one is there.</summary>
        static void DeletePath(string path)
        {
            if (System.IO.Directory.Exists(path)) System.IO.Directory.Delete(path, true);
            else if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }
    }
}
