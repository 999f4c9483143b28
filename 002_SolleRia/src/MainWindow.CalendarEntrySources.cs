/*
 * Resolves calendar rows (MasterEntry) to library source videos, canonical post URLs and preview
 * posters, and builds the calendar dialog's per-destination action rows. YouTube rows are linked
 * through a remote-source link repository and regrouped under a "source-sha256:" key. Other rows
 * are checked against app-job records, command release destinations and cached Meta or TikTok
 * snapshots. MasterPostUrl is the shared gate: posters, TikTok lookups and the "View post" buttons
 * all rely on its non-null result. AddMasterVideoActions rearranges the dialog's copy panel, adds
 * one row per grouped destination and then hands the preview slot to AttachCalendarPreview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using UiBrush = System.Windows.Media.Brush;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextAlignment = System.Windows.TextAlignment;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns null unless the row is YouTube, its provenance is "platform-api" or
        /// "studio-calendar", the channel is "UC" plus 22 URL-safe characters (24 in all) and the
        /// remote id is exactly 11 URL-safe characters. Cryptographic, argument and IO failures
        /// from the link lookup also become null, so an unreadable link record leaves that row
        /// unlinked instead of breaking the calendar.
        /// </summary>
        private static Video LinkedCalendarYouTubeSource(RemoteSourceLinkRepository links, AppState data,
            string workspace, string platform, string channel, string remote, string provenance)
        {
            if (platform != "YouTube" || (provenance != "platform-api" && provenance != "studio-calendar")
                || !Regex.IsMatch(channel ?? "", @"\AUC[A-Za-z0-9_-]{22}\z")
                || !Regex.IsMatch(remote ?? "", @"\A[A-Za-z0-9_-]{11}\z")) return null;
            try { return links.FindDisplaySource(data, workspace, channel, remote); }
            catch (CryptographicException) { }
            catch (ArgumentException) { }
            catch (IOException) { }
            return null;
        }

        /// <summary>
        /// Mutates the given rows in place. Local rows and non-YouTube rows are skipped, and demo
        /// mode skips the whole pass.
        /// </summary>
        private void ApplyCalendarYouTubeLinks(IEnumerable<MasterEntry> rows)
        {
            if (demo) return;
            // A fresh repository is opened on the "remote-source-links" folder for each call.
            var links = new RemoteSourceLinkRepository(
                System.IO.Path.Combine(Store.DataDirectory, "remote-source-links"));
            foreach (var row in rows.Where(r => !r.Local && r.Platform == "YouTube"))
            {
                var linked = LinkedCalendarYouTubeSource(links, state, row.WorkspaceId, row.Platform,
                    row.AccountId, row.RemoteId, row.Provenance);
                if (linked != null)
                {
                    row.LocalVideo = linked;
                    // The "source-sha256:" prefix is the key VerifiedCalendarDisplaySource
                    // recognises and strips to recover the hash.
                    row.Group = "source-sha256:" + linked.Hash;
                }
            }
        }
        /// <summary>
        /// Builds an https post URL from fixed hosts, or returns null. Only non-local rows with
        /// workspace, account and remote id qualify, and their provenance must be "platform-api" or
        /// they must be published TikTok rows from "studio-calendar".
        /// </summary>
        private static string MasterPostUrl(MasterEntry row)
        {
            bool studioTikTok = row.Provenance == "studio-calendar" && row.Platform == "TikTok" && row.Status == "Published";
            if (row.Local || (!studioTikTok && row.Provenance != "platform-api")
                || string.IsNullOrWhiteSpace(row.AccountId) || string.IsNullOrWhiteSpace(row.WorkspaceId)
                || string.IsNullOrWhiteSpace(row.RemoteId)) return null;
            if (row.Platform == "YouTube")
            {
                var target = row.YouTube;
                // The attached YouTube target must agree with the row on workspace, channel and
                // video id, and both ids must have YouTube's shape.
                if (target == null || target.WorkspaceId != row.WorkspaceId
                    || target.ChannelId != row.AccountId || target.RemoteId != row.RemoteId
                    || !Regex.IsMatch(row.RemoteId, @"\A[A-Za-z0-9_-]{11}\z")
                    || !Regex.IsMatch(row.AccountId, @"\AUC[A-Za-z0-9_-]{22}\z")) return null;
                if (row.Status == "Published") return "https://www.youtube.com/watch?v=" + row.RemoteId;
                // Scheduled videos open in Studio rather than on the watch page. Any other status
                // gives no link.
                return row.Status == "Scheduled"
                    ? WorkspaceMediaBrowser.StudioTarget(row.AccountId, row.AccountId, row.RemoteId)
                    : null;
            }
            Uri uri;
            // Apart from published studio TikTok rows, the permalink must be verified, and it is
            // rejected if it has credentials, a fragment or a non-default port.
            if ((!studioTikTok && !row.Verified) || !Uri.TryCreate(row.Permalink, UriKind.Absolute, out uri)
                || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort
                || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0) return null;
            string path = uri.AbsolutePath;
            if (row.Platform == "Instagram"
                && (uri.Host == "instagram.com" || uri.Host == "www.instagram.com")
                && Regex.IsMatch(path, @"\A/(?:p|reels?)/[A-Za-z0-9_-]+/?\z"))
                return "https://www.instagram.com" + path;
            if (row.Platform == "TikTok" && uri.Host == "www.tiktok.com")
            {
                // The username must be 2 to 24 characters and the id 10 to 30 digits. Both must
                // match the row: "/@Some.user/video/1234567890" passes for AccountId "some.user"
                // and RemoteId "1234567890".
                var match = Regex.Match(path, @"\A/@([A-Za-z0-9._]{2,24})/video/([0-9]{10,30})/?\z");
                if (match.Success && match.Groups[2].Value == row.RemoteId
                    && string.Equals(match.Groups[1].Value, row.AccountId, StringComparison.OrdinalIgnoreCase))
                    return "https://www.tiktok.com" + path;
            }
            if (row.Platform == "Facebook" && (uri.Host == "www.facebook.com" || uri.Host == "facebook.com"))
            {
                if (Regex.IsMatch(path, @"\A/(?:reel/[0-9]+|[A-Za-z0-9.]+/(?:posts|videos)/[A-Za-z0-9]+|videos/[0-9]+)/?\z"))
                    return "https://www.facebook.com" + path;
                if (path == "/watch" || path == "/watch/")
                {
                    var stable = Regex.Match(uri.Query, @"(?:^\?|&)v=([0-9]+)(?:&|$)");
                    if (stable.Success) return "https://www.facebook.com/watch/?v=" + stable.Groups[1].Value;
                }
            }
            return null;
        }

        private static string PreviewCopy(string value)
        {
            // Collapses every whitespace run to one space and trims. Null becomes "", and "
            // a\n\tb " becomes "a b".
            return Regex.Replace(value ?? "", @"\s+", " ").Trim();
        }

        /// <summary>
        /// Treats a Scheduled, natively verified Instagram row as published when the cached Meta
        /// snapshot for the same Instagram account holds exactly one published post with the same
        /// normalised caption.
        /// </summary>
        private static bool PublishedInstagramCopy(MasterEntry row)
        {
            if (row.Platform != "Instagram" || row.Status != "Scheduled" || row.Provenance != "native-display-verified"
                || !row.Utc.HasValue || string.IsNullOrWhiteSpace(row.AccountId)
                || string.IsNullOrWhiteSpace(row.RemoteId)) return false;
            var snapshot = MetaConnectionSettings.LoadSnapshot(row.WorkspaceId);
            if (snapshot == null || snapshot.Identity == null || snapshot.Identity.InstagramId != row.AccountId
                || snapshot.InstagramPublished == null || snapshot.InstagramPublished.Items == null) return false;
            string caption = PreviewCopy(row.Title);
            // Use only a reasonably discriminating retained caption, never a
            // compatibility token. The five-minute tolerance distinguishes
            // immediate publication from a generic Scheduled API state.
            if (caption.Length < 40) return false;
            // Count must equal 1, so two matching posts give false. For a 12:00 schedule, a post
            // at 12:04 counts and one at 12:06 does not.
            return snapshot.InstagramPublished.Items.Count(post =>
                post.Platform == "Instagram" && post.AccountId == row.AccountId
                && post.IsPublished == true && post.PublishedUtc.HasValue
                && Math.Abs((post.PublishedUtc.Value - row.Utc.Value).TotalMinutes) <= 5
                && PreviewCopy(post.Caption) == caption) == 1;
        }

        /// <summary>
        /// Groups with the "source-sha256:" prefix pass the hash after the 14-character prefix to
        /// the successor lookup. A null or other group falls back to matching by the studio
        /// filename.
        /// </summary>
        internal static Video VerifiedCalendarDisplaySource(string workspace, string group, string filename,
            IEnumerable<Video> library)
        {
            if ((group ?? "").StartsWith("source-sha256:", StringComparison.Ordinal))
                return SourceMetadata.DisplaySuccessor(workspace, group.Substring(14), library);
            return OverviewBadgeReport.StudioFilenamePreview(workspace, filename, library);
        }

        /// <summary>
        /// True only for a published "studio-calendar" row in the video's workspace whose video
        /// hash passes the Sha check, and only when a recorded release destination matches
        /// workspace, platform, account, video id and source hash. A null destination list gives
        /// false.
        /// </summary>
        private bool RetainedStudioReceipt(MasterEntry row, Video video)
        {
            return row.Provenance == "studio-calendar" && row.Status == "Published"
                && !string.IsNullOrEmpty(row.AccountId) && row.WorkspaceId == video.WorkspaceId
                && BatchPublishingPlanner.Sha(video.Hash)
                && state.CommandReleaseDestinations != null
                && state.CommandReleaseDestinations.Any(r => r.WorkspaceId == row.WorkspaceId
                    && r.Platform == row.Platform && r.AccountId == row.AccountId
                    && r.VideoId == video.Id && r.SourceHash == video.Hash);
        }

        private static Video ReviewedJobSource(MasterEntry row, string hash)
        {
            // App-job rows carry "appjob:" plus the operation id in RemoteId. The 7-character
            // prefix is removed to recover the id.
            if (row.Provenance != "app-job" || string.IsNullOrEmpty(row.AccountId)
                || string.IsNullOrEmpty(row.RemoteId) || !row.RemoteId.StartsWith("appjob:", StringComparison.Ordinal))
                return null;
            string operation = row.RemoteId.Substring(7);
            Video video = null;
            if (row.Platform == "TikTok")
            {
                var job = new TikTokLocalJobRepository(System.IO.Path.Combine(Store.DataDirectory, "tiktok-local-jobs"))
                    .ReadForDisplay(row.WorkspaceId).SingleOrDefault(j => j.Request.WorkspaceId == row.WorkspaceId
                        && j.Request.OpenId == row.AccountId && j.Request.OperationId == operation);
                if (job != null) video = job.Request.Source;
            }
            else if (row.Platform == "Instagram")
            {
                var job = new InstagramLocalJobRepository(System.IO.Path.Combine(Store.DataDirectory, "instagram-local-jobs"))
                    .ReadForDisplay(row.WorkspaceId).SingleOrDefault(j => j.Request.WorkspaceId == row.WorkspaceId
                        && j.Request.InstagramId == row.AccountId && j.Request.OperationId == operation);
                if (job != null) video = job.Request.Source;
            }
            // The job's source is returned only when it belongs to the row's workspace and passes
            // CurrentSourceMatches against the given hash.
            return video != null && video.WorkspaceId == row.WorkspaceId && CurrentSourceMatches(video, hash) ? video : null;
        }

        private MasterEntry HeldReleaseEntry(CommandReleaseDestination release)
        {
            // Skips finished releases, releases already "Scheduled in MM", and invalid hashes. The
            // tick range check keeps the DateTime constructor below from throwing on zero,
            // negative or oversized ticks.
            if (release.Finished || release.Status == "Scheduled in MM"
                || release.TargetUtcTicks <= 0 || release.TargetUtcTicks > DateTime.MaxValue.Ticks
                || !BatchPublishingPlanner.Sha(release.SourceHash)) return null;
            // Videos flagged NeedsReview are not attached, and the entry is then titled "Library
            // video unavailable".
            var video = state.Videos.FirstOrDefault(v => v.WorkspaceId == release.WorkspaceId
                && v.Id == release.VideoId && v.Hash == release.SourceHash && !v.NeedsReview);
            return new MasterEntry {
                WorkspaceId = release.WorkspaceId, Platform = release.Platform,
                AccountId = release.AccountId, Local = true, LocalVideo = video,
                Group = "source-sha256:" + release.SourceHash,
                Title = video == null ? "Library video unavailable" : DisplayTitle(video),
                Status = release.Status == "Held" && release.SubmissionAttempts == 0
                    ? "Local attempt on hold" : "Pending destinations",
                Provenance = "Local preparation",
                Utc = new DateTime(release.TargetUtcTicks, DateTimeKind.Utc)
            };
        }

        private static TikTokPublishedVideo CalendarTikTokVideo(MasterEntry row)
        {
            // Applies only to published TikTok rows that MasterPostUrl accepts.
            if (row == null || row.Platform != "TikTok" || row.Status != "Published"
                || MasterPostUrl(row) == null) return null;
            try
            {
                var client = new TikTokConnectionClient(new TikTokConnectionConfig {
                    BrokerOrigin = TikTokConnectionSettings.Load(row.WorkspaceId)
                }, System.IO.Path.Combine(Store.DataDirectory, "tiktok-connections"),
                new MetaBrokerHttpTransport(), host => false);
                // The cached snapshot counts only when its proven username equals the row account,
                // compared case-insensitively. The video must then match both the remote id and
                // the stored permalink, and any exception yields null.
                TikTokPublishedSnapshot snapshot = client.GetCachedPublished(row.WorkspaceId);
                string username;
                return snapshot != null && TikTokPublishedAccountProof.TryGetUsername(snapshot,
                    client.GetIdentity(row.WorkspaceId), snapshot.ObservedUtc, out username)
                    && string.Equals(username, row.AccountId, StringComparison.OrdinalIgnoreCase)
                    ? snapshot.Videos.SingleOrDefault(v => v.Id == row.RemoteId
                        && v.ShareUrl == row.Permalink) : null;
            }
            catch (Exception) { return null; }
        }

        private static async Task<BitmapSource> TikTokPoster(MasterEntry row)
        {
            var video = CalendarTikTokVideo(row);
            // The cover must be https on the default port, on a host ending in ".tiktokcdn.com".
            if (video == null || !Uri.TryCreate(video.CoverUrl, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort
                || !uri.Host.EndsWith(".tiktokcdn.com", StringComparison.OrdinalIgnoreCase)) return null;
            // The cache file name is the SHA-256 hex of the share URL's UTF-8 bytes, stored per
            // workspace.
            return await TryTikTokCover(video.CoverUrl,
                System.IO.Path.Combine(Store.DataDirectory, "tiktok-preview-cache", row.WorkspaceId,
                    Sha256Hex(Encoding.UTF8.GetBytes(video.ShareUrl)) + ".png"));
        }

        private static async Task<BitmapSource> CalendarPoster(MasterEntry row)
        {
            // YouTube rows with a link also reach InstagramPreview, which returns null for them
            // and for every other non-Instagram platform.
            if (row.Platform == "YouTube" && MasterPostUrl(row) == null) return null;
            if (row.Platform == "TikTok") return await TikTokPoster(row);
            var post = InstagramPreview(row);
            if (post == null) return null;
            Uri image = MetaPreviewUri(post.PreviewImageUrl);
            if (image == null) return null;
            // The cache is keyed by workspace, account and a digest of the image URL, so a changed
            // CDN URL gets a new file.
            string digest = Sha256Hex(Encoding.UTF8.GetBytes(image.AbsoluteUri));
            return await ReadCalendarPoster(image, System.IO.Path.Combine(Store.DataDirectory,
                "instagram-preview-cache", row.WorkspaceId, row.AccountId, digest + ".jpg"));
        }

        private void OfferCalendarSource(System.Windows.Controls.Panel actions, List<MasterEntry> rows, Action close)
        {
            // Uses the first remote row that has an account and either a remote id or an
            // observation key. YouTube rows also need their YouTube target, because
            // LinkRemoteSource takes it.
            var row = rows.FirstOrDefault(r => !r.Local && !string.IsNullOrEmpty(r.AccountId)
                && (!string.IsNullOrEmpty(r.RemoteId) || !string.IsNullOrEmpty(r.ObservationKey))
                && (r.Platform != "YouTube" || r.YouTube != null));
            if (row == null) { actions.Children.Add(Text("Source video unavailable in this workspace",
                AccountBodySize, Muted)); return; }
            actions.Children.Add(BoardSmallButton("Link source video", "Choose a library video for " + row.CreatorName, delegate {
                // A transient page observation may have disappeared while this dialog was open.
                if (!state.Workspaces.Any(w => w.Id == row.WorkspaceId)) return;
                // The dialog is closed before switching workspace so it is not left showing rows
                // from another workspace.
                close();
                // SwitchCreatorWorkspace may leave Wid unchanged, so the next check is repeated
                // after it.
                if (Wid != row.WorkspaceId) SwitchCreatorWorkspace(row.WorkspaceId);
                // Navigate only to the dialog's exact workspace, never to a stale remembered destination.
                if (Wid != row.WorkspaceId) return;
                if (row.Platform == "YouTube") LinkRemoteSource(row.YouTube);
                else LinkNativeSource(row.Platform, row.AccountId, row.RemoteId, row.ObservationKey);
            }));
        }

        private static Uri MetaPreviewUri(string value)
        {
            Uri uri;
            // Accepts only absolute https URLs on the default port with no user info, whose host
            // ends in ".cdninstagram.com" or ".fbcdn.net". The leading dot means a bare domain is
            // rejected.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps
                || !uri.IsDefaultPort || uri.UserInfo.Length > 0) return null;
            return uri.Host.EndsWith(".cdninstagram.com", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".fbcdn.net", StringComparison.OrdinalIgnoreCase) ? uri : null;
        }

        private static MetaObservedPost InstagramPreview(MasterEntry row)
        {
            // Only published, verified Instagram rows from "platform-api" qualify, and the
            // snapshot identity must be the row's Instagram account.
            if (row.Platform != "Instagram" || row.Status != "Published" || !row.Verified
                || row.Provenance != "platform-api") return null;
            var snapshot = MetaConnectionSettings.LoadSnapshot(row.WorkspaceId);
            if (snapshot == null || snapshot.Identity == null || snapshot.Identity.InstagramId != row.AccountId
                || snapshot.InstagramPublished == null || snapshot.InstagramPublished.Items == null) return null;
            return snapshot.InstagramPublished.Items.FirstOrDefault(post => post.Platform == "Instagram"
                && post.AccountId == row.AccountId && post.Id == row.RemoteId && post.IsPublished == true);
        }

        private static void ReleaseCalendarPreview(string path)
        {
            if (path == null) return;
            // Deleting a preview file is best effort: a null path does nothing, and IO or access
            // errors are ignored.
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Returns false without touching the slot when the post is null or neither preview URL
        /// passes MetaPreviewUri.
        /// </summary>
        private bool AddInstagramPreview(Border slot, MetaObservedPost post, WrapPanel status)
        {
            if (post == null) return false;
            Uri video = MetaPreviewUri(post.PreviewVideoUrl);
            Uri image = MetaPreviewUri(post.PreviewImageUrl);
            if (video == null && image == null) return false;
            var host = new Grid { Width = 72, Height = 90, Focusable = true, ClipToBounds = true };
            if (image != null)
            {
                var poster = new Image { Stretch = Stretch.Uniform };
                var source = new BitmapImage();
                // Download and decode failures arrive later through events, and synchronous
                // failures reach the catch. All of them swap the slot for a text notice.
                Action posterFailed = () => slot.Child = Text("Preview unavailable", 11, Muted, false, 76);
                source.DownloadFailed += delegate { posterFailed(); };
                source.DecodeFailed += delegate { posterFailed(); };
                try { source.BeginInit(); source.UriSource = image; source.EndInit();
                    poster.Source = source; host.Children.Add(poster); }
                catch (Exception ex)
                {
                    // Only the listed load and IO exceptions count as a failed poster. Any other
                    // exception is rethrown.
                    if (!(ex is COMException || ex is IOException || ex is InvalidOperationException
                        || ex is NotSupportedException || ex is WebException
                        || ex is UnauthorizedAccessException || ex is System.Security.SecurityException
                        || ex is ArgumentException)) throw;
                    posterFailed();
                }
            }
            if (video != null)
            {
                // The player starts hidden and muted and plays only on demand. Closing on unload
                // frees the media.
                var player = new MediaElement {
                    LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close,
                    IsMuted = true, Stretch = Stretch.Uniform, Visibility = Visibility.Hidden
                };
                host.Children.Add(player);
                // Shared by the closures below: pending holds the path PlayPreview reports, and
                // cached holds the file being played. Both are deleted on unload.
                string pending = null, cached = null;
                // A ready local file is remembered and played; the source is set only when it
                // changes.
                Action<string> playFile = path => { cached = path; if (player.Source == null || player.Source.LocalPath != path) player.Source = new Uri(path); player.Play(); };
                Action failed = () => {
                    // A failure is ignored once a local file is loaded or video is showing, so a
                    // playing preview never gets retry buttons.
                    if ((player.Source != null && player.Source.IsFile) || player.HasVideo) return;
                    player.Stop(); player.Visibility = Visibility.Collapsed;
                    Action retry = () => MetaMedia.PlayPreview(video, cached, playFile,
                        path => pending = path, () => player.Source != null ? player.Source.LocalPath : null,
                        onStart: () => player.Visibility = Visibility.Visible,
                        onFailure: () => { status.Visibility = Visibility.Visible; });
                    status.Visibility = Visibility.Visible; status.Children.Clear();
                    status.Children.Add(BoardSmallButton("Retry preview", "Retry the filled Instagram post preview", retry));
                    status.Children.Add(BoardSmallButton("Open on Instagram", null, () => StartGuardedOpen(post.Permalink)));
                };
                Action play = () => { player.Visibility = Visibility.Visible;
                    MetaMedia.PlayPreview(video, cached, playFile, path => pending = path,
                        () => player.Source != null ? player.Source.LocalPath : null, failed: failed); };
                Action stop = () => { player.Stop(); player.Visibility = Visibility.Collapsed; };
                // Hover and keyboard focus both start playback, so keyboard users get the same
                // preview. Leaving or losing focus stops and hides it.
                host.MouseEnter += delegate { play(); }; host.MouseLeave += delegate { stop(); };
                host.GotKeyboardFocus += delegate { play(); }; host.LostKeyboardFocus += delegate { stop(); };
                player.MediaFailed += delegate(object sender, ExceptionRoutedEventArgs e) { failed(); };
                host.Unloaded += delegate { player.Stop(); ReleaseCalendarPreview(pending);
                    ReleaseCalendarPreview(cached); };
            }
            AutomationProperties.SetName(host, "Instagram post preview");
            // With the status panel shown, the host sits directly in the slot with a margin.
            // Otherwise a Viewbox fills the slot with it.
            if (status.Visibility != Visibility.Collapsed) slot.Margin = new Thickness(0, 0, 10, 7);
            slot.Child = status.Visibility == Visibility.Collapsed ? (UIElement)new Viewbox {
                Stretch = Stretch.UniformToFill, Child = host } : host;
            return true;
        }

        /// <summary>
        /// Moves the copy panel's current contents beside a preview slot, adds one action row per
        /// destination group, and ends with the source-actions panel fed to AttachCalendarPreview.
        /// </summary>
        private void AddMasterVideoActions(StackPanel copy, List<MasterEntry> rows, Action close)
        {
            var evidencePanel = new DockPanel();
            var preview = new CalendarPreviewSlot { VerticalAlignment = VerticalAlignment.Top };
            evidencePanel.Children.Add(preview);
            var links = new StackPanel();
            // Each child is removed before being added, because a WPF element can have only one
            // parent. Always taking index 0 keeps the order.
            while (copy.Children.Count > 0) { var child = copy.Children[0]; copy.Children.RemoveAt(0); links.Children.Add(child); }
            evidencePanel.Children.Add(links);
            copy.Children.Add(evidencePanel);
            // Rows sharing workspace, platform, post URL and calendar label collapse into one
            // action row.
            foreach (var destination in rows.GroupBy(row => new { row.WorkspaceId, row.Platform,
                Url = MasterPostUrl(row), Status = ScheduleEvidencePresentation.CalendarLabel(EvidenceBadge(row)) }))
            {
                var key = destination.Key;
                // LastChildFill is off so the right-docked open button keeps its size instead of
                // filling the row.
                var actionRow = new DockPanel { MinHeight = 25, LastChildFill = false }; copy.Children.Add(actionRow);
                var chip = PlatformChip(key.Platform);
                chip.VerticalAlignment = VerticalAlignment.Center; chip.Margin = new Thickness(0, 0, 5, 0);
                actionRow.Children.Add(chip);
                var platform = Text(key.Platform, 12, Ink, true);
                platform.VerticalAlignment = VerticalAlignment.Center; platform.Width = 76; actionRow.Children.Add(platform);
                // For example, "Posted" maps to Success, "Missed posting" to Danger, labels
                // beginning "Review" to Warning, and anything else to Text.
                string statusRole = key.Status == "Posted" ? "Success"
                    : key.Status == "Missed posting" ? "Danger"
                    : key.Status.StartsWith("Review", StringComparison.Ordinal) ? "Warning" : "Text";
                var badge = new Border { Child = Text(key.Status, 11, AppearancePreferences.Brush(statusRole), true),
                    Background = AppearancePreferences.Brush("SurfaceAlt"), CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = EvidenceBadge(destination.First()).Detail };
                actionRow.Children.Add(badge);
                if (key.Url != null)
                {
                    // The open button appears only when MasterPostUrl produced a URL. Its caption
                    // reads "View post" for posted groups.
                    var open = BoardSmallButton(key.Status == "Posted" ? "View post" : "Open " + key.Platform,
                        "Open " + key.Platform + " post for " + destination.First().CreatorName, delegate { StartGuardedOpen(key.Url); });
                    open.ToolTip = key.Url; DockPanel.SetDock(open, Dock.Right); actionRow.Children.Add(open);
                }
            }
            var sourceActions = new WrapPanel(); copy.Children.Add(sourceActions);
            AttachCalendarPreview(preview, sourceActions, rows, close);
        }
    }
}
