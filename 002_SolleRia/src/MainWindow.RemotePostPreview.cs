/*
 * Finds which local video backs a remotely scheduled post, drives hover playback and click-to-link
 * on that post's preview frame, and fetches its thumbnail. ResolvePostSourceAsync does the lookup
 * one call at a time behind a gate, off the UI thread. ShowPostPreview's mouse handlers call it
 * and compare the workspace they captured with Wid, so results that arrive after a workspace
 * switch are dropped. RemotePostImage shares one download task per thumbnail key in memory, capped
 * at 120 keys. DownloadYouTubeThumbnail adds a disk cache beneath it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns null in demo mode without demo links, and on any exception. When recoverUpload
        /// is set and no stored link exists, it tries recovery through pending uploads and stores
        /// the recovered link.
        /// </summary>
        private async Task<Video> ResolvePostSourceAsync(RemoteScheduledPost post, bool recoverUpload)
        {
            if (demo && demoSourceLinks is null) return null;
            var workspace = string.IsNullOrWhiteSpace(post.WorkspaceId) ? Wid : post.WorkspaceId;
            // The snapshot is taken on the UI thread before waiting, so the background work sees
            // state as of this call.
            var snapshot = VisualStateSnapshot();
            await sourceLinkGate.WaitAsync();
            try
            {
                return await Task.Run(() =>
                {
                    if (demo) return demoSourceLinks.Resolve(snapshot, workspace, post.ChannelId, post.RemoteId);
                    var linked = RemoteSourceLinks.Resolve(snapshot, workspace, post.ChannelId, post.RemoteId);
                    // Without recovery, a missing link simply resolves to null.
                    if (linked is not null || !recoverUpload) return linked;
                    var recovered = YouTubePreviewSource.Recover(snapshot, workspace, post.ChannelId, post.RemoteId, hash => AccountConnections.GetPendingUpload(workspace, post.ChannelId, hash));
                    // Storing the link lets later calls with recoverUpload false find this video
                    // directly.
                    if (recovered is not null) RemoteSourceLinks.LinkOriginal(snapshot, workspace, post.ChannelId, post.RemoteId, recovered.Id);
                    return recovered;
                });
            }
            catch { return null; }
            finally { sourceLinkGate.Release(); }
        }
        /// <summary>
        /// The closures below share hovered and request, which are local to this call, so each
        /// frame keeps its own hover state.
        /// </summary>
        private void ShowPostPreview(RemoteScheduledPost post, Border poster, Grid host, Border frame, Action<BitmapSource> showImage, Action reset)
        {
            var viewWorkspace = Wid;
            var workspace = string.IsNullOrWhiteSpace(post.WorkspaceId) ? viewWorkspace : post.WorkspaceId;
            PreviewState preview = null; Video linked = null; var hovered = false; var request = 0;
            async void Start()
            {
                // Each hover gets a new request number. For example, enter (1), leave, then enter
                // (2): when the lookup for 1 finishes, current 1 != request 2, so its result is
                // ignored.
                hovered = true; request++; var current = request;
                var resolved = await ResolvePostSourceAsync(post, false);
                if (hovered && current == request && frame.IsLoaded && viewWorkspace == Wid)
                {
                    if (resolved is null) { Stop(); return; }
                    linked = resolved;
                    // An existing preview is reused when the path matches. Otherwise the old media
                    // is closed and removed from the host before a new preview is built.
                    if (preview is null || preview.Path != resolved.Path)
                    {
                        if (preview is not null)
                        {
                            if (activePreview == preview) CloseActivePreview();
                            host.Children.Remove(preview.Media); preview.Media.Close();
                        }
                        preview = CreatePreview(host, poster, resolved.Path);
                    }
                    StartPreview(preview);
                }
            }
            async void Stop()
            {
                if (!hovered) return;
                hovered = false; CloseActivePreview();
            }
            // beginPreview points at this frame's Start while hovered. Leave and Unloaded clear it
            // only if it still points here.
            frame.MouseEnter += delegate { beginPreview = Start; Start(); };
            frame.MouseLeave += delegate {
                if (beginPreview == Start) beginPreview = null; Stop();
            };
            frame.Unloaded += delegate {
                if (beginPreview == Start) beginPreview = null;
                CloseActivePreview();
            };
            frame.Cursor = System.Windows.Input.Cursors.Hand;
            // Only the first click asks for upload recovery. Later clicks look up stored links
            // only.
            bool checkedUploadReceipt = false;
            frame.MouseLeftButtonUp += async (object sender, MouseButtonEventArgs e) =>
            {
                e.Handled = true;
                var video = await ResolvePostSourceAsync(post, !checkedUploadReceipt);
                checkedUploadReceipt = true;
                // The workspace may have changed while the lookup was awaited. In that case the
                // click is ignored.
                if (viewWorkspace != Wid) return;
                if (video is not null) Guard(() => { linked = video; ApplyFrame(poster, video, false); frame.ToolTip = "Verified source · hover to play with sound · leave to pause"; });
                else
                {
                    Stop();
                    // Linking is offered only inside the post's own workspace. Otherwise the user
                    // is told to open it.
                    if (workspace != Wid) UiNotice.Show(this, "Open this creator’s workspace to link the exact source video.", "Source not linked");
                    else LinkNativeSource(post.Platform, post.AccountId, post.RemoteId, null);
                }
            };
            void ShowImage(BitmapSource image)
            {
                if (image is not null)
                {
                    poster.Child = new Image { Source = image, Stretch = Stretch.Uniform };
                    FitPreview(poster, image.PixelWidth, image.PixelHeight);
                }
            }
            // Shows any image already stored on the frame before the thumbnail load finishes.
            ShowImage(frame.GetValue(PreviewImageProperty) as BitmapSource);
            LoadSaveThumbnail(post.Platform, SaveThumbnailKey(workspace, post.AccountId, post.RemoteId), post.ThumbnailUrl, image => {
                if (viewWorkspace != Wid) return;
                ShowImage(image); frame.SetValue(PreviewImageProperty, image);
                // The revision counter is bumped only for posts that have a non-empty remote id.
                if (post.RemoteId is { Length: > 0 }) ConnectionCacheRevision++;
                reset();
            });
        }

        /// <summary>
        /// Falls back to the matching cached video's thumbnail URL when the post has none. Returns
        /// null in demo mode or when the URL fails OfficialYouTubeThumbnail.
        /// </summary>
        private async Task<BitmapSource> RemotePostImage(string workspace, RemoteScheduledPost post)
        {
            var url = post.ThumbnailUrl;
            if (string.IsNullOrWhiteSpace(url)) url = (workspace == Wid ? ConnectedVideos() : AccountConnections.GetCachedYouTubeVideos(workspace)).FirstOrDefault(v => v.Id == post.RemoteId)?.ThumbnailUrl;
            if (demo || !OfficialYouTubeThumbnail(url, post.RemoteId)) return null;
            string key;
            // The key hashes workspace, remote id and URL together, so a changed URL gives a new
            // cache entry.
            using (var sha = SHA256.Create()) key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(workspace + "|" + post.RemoteId + "|" + url))).Replace("-", "").ToLowerInvariant();
            // Tasks are cached instead of images, so concurrent callers for one key share a single
            // download.
            if (!youtubeThumbs.TryGetValue(key, out var process))
            {
                // The queue holds keys oldest first. At 120 keys the oldest are evicted before the
                // new one is added.
                while (youtubeThumbOrder.Count >= 120) { var old = youtubeThumbOrder.Dequeue(); youtubeThumbs.Remove(old); }
                process = DownloadYouTubeThumbnail(key, url);
                youtubeThumbs[key] = process;
                youtubeThumbOrder.Enqueue(key);
            }
            return await process;
        }
        private async void AskToLinkSourceVideo(string ownerWorkspace, string platform, string account, string remote, string observation, Video video)
        {
            // Checks the file against its reviewed hash off the UI thread before anything is
            // shown.
            var current = await Task.Run(() => CurrentSourceMatches(video, video.Hash));
            if (!current) { UiNotice.Show(this, "This source no longer matches the reviewed import. Import and review its current version first.", "Source needs attention"); return; }
            // If the user switched workspaces during the check, nothing further happens.
            if (Wid != ownerWorkspace) return;
            if (UiNotice.Show(this, "Link this exact local file to the selected " + platform + " record? This changes local playback association only; no platform post changes.", "Confirm source link", MessageBoxButton.YesNo, MessageBoxImage.None, "Link video") != MessageBoxResult.Yes) return;
            // The group key is "source-sha256:" plus the hash. boardEvidenceRows is cleared before
            // Render, so it is not reused after the binding.
            try { NativeMediaGroups.Bind(ownerWorkspace, "source-sha256:" + video.Hash, new[] { new MediaGroupMember { Platform = platform, AccountId = account, RemoteId = remote, ObservationKey = observation, SourceHash = video.Hash } }, "User explicitly selected the exact local source in the app."); boardEvidenceRows = null; BoardNotice("Library video linked."); Render(); }
            catch (Exception ex) { UiNotice.Show(this, ex.Message, "Source link needs attention"); }
        }
        private async Task<BitmapSource> DownloadYouTubeThumbnail(string key, string url)
        {
            try
            {
                var folder = System.IO.Path.Combine(Store.DataDirectory, "thumbnail-cache");
                var path = System.IO.Path.Combine(folder, key + ".image");
                if (File.Exists(path))
                {
                    // A disk copy that cannot be read or decoded falls through to a fresh
                    // download.
                    try { return DecodeThumbnail(await Task.Run(() => File.ReadAllBytes(path))); } catch { }
                }
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(8);
                // The 5 MB cap is checked again below, together with empty responses.
                http.MaxResponseContentBufferSize = 5 * 1024 * 1024;
                var bytes = await http.GetByteArrayAsync(url);
                if (bytes.Length == 0 || bytes.Length > 5 * 1024 * 1024) return null;
                // Decoding happens before the disk write, so bytes that fail to decode throw into
                // the outer catch and are never cached.
                var image = DecodeThumbnail(bytes);
                await Task.Run(() =>
                {
                    try
                    {
                        Directory.CreateDirectory(folder);
                        // Writes to a unique temp file and then moves it into place. If another
                        // write already produced the file, the temp copy is deleted. Disk errors
                        // are ignored, and the decoded image is still returned.
                        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        File.WriteAllBytes(temp, bytes);
                        if (File.Exists(path)) File.Delete(temp);
                        else File.Move(temp, path);
                    }
                    catch { }
                });
                return image;
            }
            catch { return null; }
        }
    }
}
