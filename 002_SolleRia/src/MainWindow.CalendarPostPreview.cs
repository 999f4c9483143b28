/*
 * Builds the calendar's post previews: a still poster picked by platform, and a video preview that
 * downloads on hover or keyboard focus and plays in a MediaElement. GridPoster tries a chain of
 * thumbnail sources and returns null when none applies or any step throws. PostVisual layers a
 * placeholder poster, a status panel and a player in one Grid. Its play action downloads through
 * DownloadCalendarPreview into a temp file once, keeps that path, and reuses it on later hovers.
 * Its stop action cancels any download in flight, and Unloaded closes the player and releases the
 * kept file.
 */
using System;
using System.Web.Script.Serialization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;
using System.Windows.Media.Animation;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private static async Task<BitmapSource?> GridPoster(MasterEntry row)
        {
            try
            {
                Uri? thumbnail = MetaPreviewUri(row.PlannerCoverUrl);
                // A usable planner cover wins for Facebook and Instagram, ahead of the API
                // snapshot lookup further down.
                if (thumbnail != null && (row.Platform == "Facebook" || row.Platform == "Instagram"))
                {
                    return await ReadCalendarPoster(thumbnail, null).ConfigureAwait(false);
                }
                if (row.Platform == "TikTok") return await TikTokPoster(row).ConfigureAwait(false);
                if (row.Platform == "YouTube" && MasterPostUrl(row) != null)
                {
                    string? reported = row.YouTube == null ? null : row.YouTube.ThumbnailUrl;
                    string source = OfficialYouTubeThumbnail(reported, row.RemoteId)
                        ? reported!
                        : "https://i.ytimg.com/vi/" + row.RemoteId + "/hqdefault.jpg";
                    return await ReadCalendarPoster(new Uri(source), null).ConfigureAwait(false);
                }
                // Reached for Facebook only when no cover was usable, and only for verified rows
                // that came from the platform API.
                if (row.Platform == "Facebook" && row.Provenance == "platform-api" && row.Verified)
                {
                    MetaReadSnapshot? snapshot = MetaConnectionSettings.LoadSnapshot(row.WorkspaceId);
                    // The stored snapshot must belong to the same page as the row, or no poster is
                    // returned.
                    if (snapshot == null || snapshot.Identity == null || snapshot.Identity.PageId != row.AccountId)
                        return null;
                    // Status "Published" searches the published collection; every other status
                    // searches the scheduled one.
                    MetaReadCollection<MetaObservedPost>? posts = row.Status == "Published"
                        ? snapshot.FacebookPublished : snapshot.FacebookScheduled;
                    MetaObservedPost? post = posts == null || posts.Items == null ? null : posts.Items.FirstOrDefault(item => item.Id == row.RemoteId);
                    Uri? preview = post == null ? null : MetaPreviewUri(post.PreviewImageUrl);
                    if (preview != null) return await ReadCalendarPoster(preview, null).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
            // Returned both when no branch matches and when any step throws, because the catch
            // swallows every exception.
            return null;
        }

        private static async Task DownloadCalendarPreview(Uri video, string path, CancellationToken cancel)
        {
            HttpClientHandler handler = new HttpClientHandler();
            // With redirects off, a 3xx response fails EnsureSuccessStatusCode instead of being
            // followed.
            handler.AllowAutoRedirect = false;
            handler.UseCookies = false;
            HttpClient http = new HttpClient(handler);
            using (http)
            using (HttpResponseMessage response = await http.GetAsync(video, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? length = response.Content.Headers.ContentLength;
                // The 134217728-byte (128 MiB) cap is checked early when the server sends
                // Content-Length; a missing header skips this check.
                if (length > 134217728L && length != null) throw new IOException("Preview exceeds the size limit.");
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    byte[] buffer = new byte[81920];
                    int total = 0;
                    int count;
                    while ((count = await source.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        total += count;
                        // Bytes are counted again while streaming, because the header can be
                        // absent or wrong.
                        if (total > 134217728) throw new IOException("Preview exceeds the size limit.");
                        await target.WriteAsync(buffer, 0, count, cancel).ConfigureAwait(false);
                    }
                    // An empty body counts as failure, and the file that was created stays on
                    // disk, so the caller must delete it.
                    if (total == 0) throw new IOException("Empty preview.");
                }
            }
        }

        private Grid PostVisual(MasterEntry row)
        {
            Grid host = new Grid();
            host.Background = Brushes.Black;
            host.ClipToBounds = true;
            Uri? video = CalendarPreviewUrl(row);
            WrapPanel status = new WrapPanel();
            status.HorizontalAlignment = HorizontalAlignment.Center;
            status.VerticalAlignment = VerticalAlignment.Center;
            Image poster = new Image();
            // Enlarges the icon 1.65 times, then keeps a 1176 by 1176 square that starts 44 pixels
            // in from the top-left corner.
            TransformedBitmap magnified = new TransformedBitmap((BitmapSource)CartoonIcon().Source, new ScaleTransform(1.65, 1.65));
            CroppedBitmap artwork = new CroppedBitmap(magnified, new Int32Rect(44, 44, 1176, 1176));
            poster.Source = artwork;
            poster.Stretch = Stretch.Uniform;
            host.Children.Add(poster);
            Action posterFailed = delegate
            {
                poster.Visibility = Visibility.Collapsed;
                // The message is added only when there is no video to fall back on and no message
                // is already shown.
                if (video == null && status.Children.Count == 0) status.Children.Add(Text("Instagram preview unavailable. Refresh all to retry.", AccountBodySize, Muted, false));
            };
            artwork.DownloadFailed += (sender, e) => posterFailed();
            artwork.DecodeFailed += (sender, e) => posterFailed();
            host.Children.Add(status);
            if (video != null)
            {
                MediaElement player = new MediaElement();
                // Manual behaviour means playback starts and stops only through the Play and Stop
                // calls made by the hover handlers.
                player.LoadedBehavior = MediaState.Manual;
                player.UnloadedBehavior = MediaState.Manual;
                player.Stretch = Stretch.Uniform;
                player.IsMuted = false;
                host.Children.Add(player);
                CancellationTokenSource? pending = null;
                string? cached = null;
                Action failed = delegate
                {
                    player.Visibility = Visibility.Hidden;
                    if (status.Children.Count == 0) status.Children.Add(Text("Instagram preview unavailable. Refresh all to retry.", AccountBodySize, Muted, false));
                };
                Action play = async delegate
                {
                    // A run already in flight makes repeated hover or focus events do nothing, so
                    // downloads never overlap.
                    if (pending != null) return;
                    // The 45-second timeout covers the whole download; when it expires, the
                    // canceled run still owns pending, so the failure message is shown.
                    CancellationTokenSource run = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                    pending = run;
                    string? staged = null;
                    try
                    {
                        if (cached == null)
                        {
                            staged = Path.Combine(Path.GetTempPath(), "mm-preview-" + Guid.NewGuid().ToString("N") + ".mp4");
                            await DownloadCalendarPreview(video, staged, run.Token);
                            run.Token.ThrowIfCancellationRequested();
                            // If the card unloaded during the download, staged is still set, so
                            // the finally block deletes the file.
                            if (!host.IsLoaded) return;
                            // Moves ownership of the file to cached; clearing staged keeps finally
                            // from deleting it.
                            cached = staged; staged = null;
                        }
                        // Source is set once per cached file and reused on later hovers.
                        if (player.Source == null || player.Source.LocalPath != cached) player.Source = new Uri(cached);
                        player.Visibility = Visibility.Visible;
                        player.Play();
                    }
                    catch (OperationCanceledException) { if (object.ReferenceEquals(pending, run)) failed(); }
                    catch (Exception) { failed(); }
                    finally
                    {
                        // A newer run may have started after stop cleared pending, so only this
                        // run's own token is cleared.
                        if (object.ReferenceEquals(pending, run)) pending = null;
                        run.Dispose();
                        ReleaseCalendarPreview(staged);
                    }
                };
                Action stop = delegate
                {
                    // Clearing pending before Cancel lets the canceled run tell a user stop apart
                    // from a timeout.
                    CancellationTokenSource? run = pending;
                    pending = null;
                    if (run != null) run.Cancel();
                    try
                    {
                        if (player.Source != null) player.Stop();
                    }
                    catch (Exception) { failed(); }
                    player.Visibility = Visibility.Hidden;
                };
                host.MouseEnter += (sender, e) => play();
                host.MouseLeave += (sender, e) => stop();
                host.GotKeyboardFocus += (sender, e) => play();
                host.LostKeyboardFocus += (sender, e) => stop();
                player.MediaFailed += (sender, e) => failed();
                host.Unloaded += (sender, e) =>
                {
                    stop();
                    try { player.Close(); } catch (Exception) { }
                    // Deletes the temp file, and clearing cached makes a reloaded card download
                    // again instead of pointing at a deleted path.
                    ReleaseCalendarPreview(cached);
                    cached = null;
                };
            }
            return host;
        }
    }
}
