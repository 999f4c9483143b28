/*
 * Finds a usable local video for calendar master rows and fetches published TikTok cover
 * thumbnails through an on-disk cache. ResolveMasterExactSourceAsync walks the rows in order and
 * tries each candidate source it can find: the local record, a source hash, a YouTube match or a
 * native lookup. GetPublishedThumbnailAsync reads a cache file named from a SHA-256 of the row
 * identity, then tries the studio cover URL and then the post cover URL. Each URL goes through
 * TryTikTokCover, which filters hosts before ReadCalendarPoster downloads, decodes and caches the
 * bytes. Thumbnail failures come back as null rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using QRCoder;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using MonthCalendar = System.Windows.Controls.Calendar;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using WinForms = System.Windows.Forms;

namespace SolleRia
{
    public partial class MainWindow
    {
        private async Task<Video> ResolveMasterExactSourceAsync(List<MasterEntry> rows)
        {
            foreach (var row in rows)
            {
                Video source = null;
                // A removed-from-library local video is returned early only when its workspace
                // matches, the group equals its hash tag, and VerifyRemovedSource passes on a
                // worker thread. Otherwise the value still goes through the exact lookup below.
                if (row.Local)
                {
                    source = row.LocalVideo;
                    if (source != null && source.RemovedFromLibrary && source.WorkspaceId == row.WorkspaceId
                        && row.Group == "source-sha256:" + source.Hash
                        && await Task.Run(() => VerifyRemovedSource(source))) return source;
                }
                else if (Regex.IsMatch(row.Group ?? "", "\\Asource-sha256:[a-f0-9]{64}\\z")
                    || row.Provenance == "app-job" && !string.IsNullOrEmpty(row.AccountId)
                       && Regex.IsMatch(row.ObservationKey ?? "", "\\Asource-sha256:[a-f0-9]{64}\\z"))
                {
                    // The hash comes from Group when it matches the pattern, else from
                    // ObservationKey; for "source-sha256:" plus 64 hex characters, skipping the
                    // 14-character prefix leaves the 64-character hex digest.
                    var hash = (Regex.IsMatch(row.Group ?? "", "\\Asource-sha256:[a-f0-9]{64}\\z")
                        ? row.Group : row.ObservationKey).Substring("source-sha256:".Length);
                    var candidates = state.Videos.Where(v => v.WorkspaceId == row.WorkspaceId
                        && string.Equals(v.Hash, hash, StringComparison.OrdinalIgnoreCase)).ToArray();
                    // A ":reexported" match is preferred. Only app-job rows retry without the tag,
                    // and that fallback is returned directly, skipping the path and file check
                    // below.
                    source = await Task.Run(() => MatchingSource(candidates, ":reexported"));
                    if (source == null && row.Provenance == "app-job")
                    {
                        var fallback = await Task.Run(() => MatchingSource(candidates, null));
                        if (fallback != null) return fallback;
                    }
                }
                else if (row.YouTube != null && row.YouTube.WorkspaceId == row.WorkspaceId
                    && row.YouTube.ChannelId == row.AccountId && row.YouTube.RemoteId == row.RemoteId)
                    source = await ResolveRemoteSource(row.YouTube, false);
                else if (!string.IsNullOrEmpty(row.AccountId)) source = await ResolveNativeSource(row.WorkspaceId,
                    row.Platform, row.AccountId, row.RemoteId, row.ObservationKey);
                // A candidate counts only if its path, hash and workspace match a state.Videos
                // entry whose file exists. Otherwise the loop moves to the next row, and the
                // method returns null when no row qualifies.
                if (source != null && source.WorkspaceId == row.WorkspaceId)
                {
                    var exact = state.Videos.FirstOrDefault(v => v.Path == source.Path && v.Hash == source.Hash && v.WorkspaceId == source.WorkspaceId);
                    if (exact != null && File.Exists(exact.Path)) return exact;
                }
            }
            return null;
        }
        private static async Task<BitmapSource> GetPublishedThumbnailAsync(MasterEntry row)
        {
            try
            {
                string cacheFile = null;
                if (!string.IsNullOrEmpty(row.WorkspaceId) && !string.IsNullOrEmpty(row.AccountId)
                    && Regex.IsMatch(row.RemoteId ?? "", "^\\d{10,25}$"))
                {
                    // The key is a JSON array of workspace, "TikTok", account and remote id,
                    // hashed into 64 lowercase hex characters for the file name. When the remote
                    // id is not 10 to 25 digits, cacheFile stays null and downloads are not
                    // cached.
                    string key = new JavaScriptSerializer().Serialize(new[] {
                        row.WorkspaceId, "TikTok", row.AccountId, row.RemoteId });
                    using (var sha = SHA256.Create())
                        cacheFile = Path.Combine(Store.DataDirectory, "thumbnail-cache",
                            BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key)))
                              .Replace("-", "").ToLowerInvariant() + ".image");
                    // A cache file that fails to decode is ignored. The download below then
                    // overwrites it.
                    if (File.Exists(cacheFile)) try { return DecodeThumbnail(File.ReadAllBytes(cacheFile)); }
                        catch { }
                }
                var cover = await TryTikTokCover(row.StudioCoverUrl, cacheFile).ConfigureAwait(false);
                if (cover != null) return cover;
                var post = CalendarTikTokVideo(row);
                // The post cover is fetched only when its URL differs from the studio URL, so the
                // same address is not requested twice.
                if (post != null && post.CoverUrl != row.StudioCoverUrl)
                    return await TryTikTokCover(post.CoverUrl, cacheFile).ConfigureAwait(false);
                return null;
            }
            catch { return null; }
        }
        private static async Task<BitmapSource> TryTikTokCover(string url, string cacheFile)
        {
            Uri uri;
            // Only absolute https URLs on the default port with no user info and an allowed TikTok
            // host pass. Anything else returns null before any network call.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https"
                || !uri.IsDefaultPort || uri.UserInfo.Length != 0
                || uri.Host != "p0-pu-private-useast8.us.tiktok.com"
                && uri.Host != "image.us.tiktok.com"
                && !uri.Host.EndsWith(".tiktokcdn-us.com")
                && !uri.Host.EndsWith(".tiktokcdn.com")
                && !uri.Host.EndsWith(".tiktokcdn-eu.com")) return null;
            try { return await ReadCalendarPoster(uri, cacheFile).ConfigureAwait(false); }
            catch { return null; }
        }
        private static async Task<BitmapSource> ReadCalendarPoster(Uri uri, string cacheFile)
        {
            byte[] raw;
            // The client bounds remote bodies and keeps the calendar's explicit timeout.
            using (var handler = new HttpClientHandler()) { handler.AllowAutoRedirect = false; handler.UseCookies = false;
                // With redirects off, the body comes only from the vetted host. A body over 4 MiB
                // or a request past 8 seconds throws, and TryTikTokCover turns that into null.
                using (var client = new HttpClient(handler)) { client.MaxResponseContentBufferSize = 4 * 1024 * 1024; client.Timeout = TimeSpan.FromSeconds(8);
                    raw = await client.GetByteArrayAsync(uri).ConfigureAwait(false); } }
            // Decoding happens before caching, so bytes that fail to decode throw here and are
            // never written to disk.
            var decoded = DecodeThumbnail(raw);
            if (cacheFile != null)
            {
                // Write the complete file to a temporary name, then publish it in one step.
                // Every I/O failure is intentionally non-fatal: the UI already has the decoded image.
                var temp = cacheFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
                      File.WriteAllBytes(temp, raw);
                      // If another caller creates the cache file between the existence check and
                      // the Move, the IOException is swallowed and the decoded image is still
                      // returned.
                      if (File.Exists(cacheFile)) File.Replace(temp, cacheFile, null);
                      else File.Move(temp, cacheFile); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                finally { try { File.Delete(temp); } catch (IOException) { }
                    catch (UnauthorizedAccessException) { } }
            }
            return decoded;
        }
    }
}
