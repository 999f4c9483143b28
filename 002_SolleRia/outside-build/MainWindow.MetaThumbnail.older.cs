/*
 * Loads a post's thumbnail image for a row and returns null whenever anything fails or does not
 * check out. The row's thumbnail URL and the stored post's manifest URL must both be https on the
 * default port, carry no user info and use the expected host suffix. The manifest must also match
 * the workspace snapshot. A cached copy is decoded when both the cache file and its '.verified'
 * marker exist. Otherwise the bytes come from the artifact cache under a read lease, arrive in a
 * temporary file, are renamed into the cache and are decoded.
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
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Failures return null rather than throwing: the explicit checks return early, and the
        /// outer catch swallows any exception.
        /// </summary>
        private async Task<BitmapSource> GetMetaThumbnailAsync(MasterEntry row)
        {
            try
            {
                Uri uri;
                if (!Uri.TryCreate(row.ThumbnailUrl, UriKind.Absolute, out uri) ||
                    uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo.Length != 0 ||
                    !uri.Host.EndsWith(".cdninstagram.com")) return null;
                MetaReadSnapshot snapshot = MetaReadSnapshot.Load(state.WorkspaceRoot, row.WorkspaceId);
                // The post is found by account within the snapshot, then by platform, account and
                // remote id. A missing snapshot, collection or post ends in null at the next
                // check.
                MetaReadCollection<MetaObservedPost> collection = snapshot == null ? null :
                    snapshot.Posts.FirstOrDefault(c => c.Profile.Id == row.AccountId);
                MetaObservedPost post = collection == null ? null : collection.Rows.FirstOrDefault(
                    p => p.Platform == row.Platform && p.AccountId == row.AccountId && p.Id == row.RemoteId);
                Uri manifestUri;
                if (post == null || string.IsNullOrEmpty(post.ThumbnailStoragePath) ||
                    !Uri.TryCreate(post.ThumbnailManifestUrl, UriKind.Absolute, out manifestUri) ||
                    manifestUri.Scheme != "https" || !manifestUri.IsDefaultPort ||
                    manifestUri.UserInfo.Length != 0 || !manifestUri.Host.EndsWith(".cdninstagram.com") ||
                    !MetaSourceManifest.Matches(snapshot, row.WorkspaceId, row.AccountId,
                        ThreadsMedia.ShaFromStoragePath(state.WorkspaceRoot, MetaSourceManifest.SuiteId,
                            row.WorkspaceId, MetaSourceManifest.SubjectKind, row.AccountId, "files",
                            post.ThumbnailManifestSha256, ".manifest.json")))
                    return null;
                // The cache is keyed by the thumbnail's SHA-256 value, so posts that share a
                // thumbnail share one cache file.
                string storagePath = post.ThumbnailStoragePath, cacheFile = Path.Combine(
                    Store.DataDirectory, "thumbnail-cache", post.ThumbnailSha256 + ".image");
                if (File.Exists(cacheFile) && File.Exists(cacheFile + ".verified")) {
                    using (var cached = new FileStream(cacheFile, FileMode.Open))
                        return DecodeThumbnailFile(cached);
                }
                // A unique temp name stops concurrent loads of the same thumbnail from writing to
                // one file. The finally block deletes it, which does nothing once the file has
                // been moved.
                var temp = cacheFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var lease = MetaReplaySession.AcquireRead(state.WorkspaceRoot, row.WorkspaceId, TimeSpan.FromSeconds(3)))
                    {
                        // Any exception from this head comparison reaches the outer catch and
                        // yields null.
                        xRoot.MetaReadTransaction.ValidateSnapshotIds(lease.CommittedValue.HeadGeneration,
                            lease.CommittedValue.HeadTransactionId,
                            MetaReplayLog.HeadGeneration(lease.Paths.Head), MetaReplayLog.HeadTransactionId(lease.Paths.Head));
                        Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
                        Object registered;
                        // Null is returned unless the artifact cache reports Verified, and also
                        // when the cache file already exists by now, because File.Move would not
                        // replace it.
                        if (ArtifactCache.TryGetSnapshot(lease.Paths, storagePath, post.ThumbnailSha256, tempPath: temp, byteCount: null,
                                cacheLockHeld: false, acceptRegistered: false, registered: out registered) !=
                            ArtifactCache.AbsenceProof.Verified || File.Exists(cacheFile)) return null;
                        File.Move(temp, cacheFile);
                        var bytes = File.ReadAllBytes(cacheFile);
                        return DecodeThumbnail(bytes);
                    }
                } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
                finally { try { File.Delete(temp); } catch { } }
            } catch { return null; }
        }
    }
}
