/*
 * Finds a local video that can serve as the playable source for a group of master-calendar rows.
 * LibraryCopyPreview turns Instagram and TikTok remote rows into copy claims, maps them off the UI
 * thread, and returns a video only when a verified row has exactly one match in its workspace, or
 * a TikTok row has local text evidence. MasterPlayableSource tries each source in order and stops
 * at the first hit: a reviewed job source, an imported video whose id equals the group key, a
 * committed or hash-rechecked remote link, a link with an external object URI, and finally a
 * workspace video found by exact key in the media browser.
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
        private async Task<Video> LibraryCopyPreview(List<MasterEntry> rows)
        {
            // Rows that are local or have no remote id never become claims.
            var claims = new List<LibraryCopyClaim>();
            foreach (var row in rows.Where(r => !r.Local && !string.IsNullOrWhiteSpace(r.RemoteId)))
            {
                switch (row.Platform)
                {
                    case "Instagram":
                        // An Instagram claim needs an account; the account id is lowercased and
                        // the remote id kept as is, while TikTok claims carry no account and a
                        // trimmed remote id.
                        if (string.IsNullOrWhiteSpace(row.AccountId)) continue;
                        claims.Add(new LibraryCopyClaim(LibraryCopyPlatform.Instagram,
                            row.AccountId.ToLowerInvariant(), row.RemoteId));
                        break;
                    case "TikTok":
                        claims.Add(new LibraryCopyClaim(LibraryCopyPlatform.TikTok, null, row.RemoteId.Trim()));
                        break;
                }
            }
            if (claims.Count == 0) return null;
            // The mapper runs on the thread pool; ConfigureAwait(true) brings the loop below back
            // to the captured UI context.
            var lookup = await Task.Run(() => new LibraryCopyMapper(
                System.IO.Path.Combine(Store.DataDirectory, "library-remote-copies"),
                System.IO.Path.Combine(Store.DataDirectory, "library-text-evidence"))
                .Map(state, claims, DateTimeOffset.UtcNow)).ConfigureAwait(true);
            foreach (var row in rows)
            {
                var platform = row.Platform == "Instagram" ? LibraryCopyPlatform.Instagram
                    : row.Platform == "TikTok" ? LibraryCopyPlatform.TikTok : (LibraryCopyPlatform?)null;
                // Only verified Instagram or TikTok rows with a remote id, plus an account for
                // Instagram, are looked up.
                if (platform == null || !row.Verified || string.IsNullOrWhiteSpace(row.RemoteId)
                    || (platform == LibraryCopyPlatform.Instagram && string.IsNullOrWhiteSpace(row.AccountId))) continue;
                // A published Instagram copy ends the whole search with no preview, even if other
                // rows could match.
                if (row.Platform == "Instagram" && PublishedInstagramCopy(row)) return null;
                // The lookup only counts for the workspace it was built for; a row from another
                // workspace gets no matches, and the keys are normalised the same way the claims
                // were.
                var matches = lookup.WorkspaceId != row.WorkspaceId
                    ? new LibraryCopyMatch[0] : lookup.Matches(platform.Value,
                    row.Platform == "Instagram" ? row.AccountId.ToLowerInvariant() : null,
                    row.Platform == "Instagram" ? row.RemoteId : row.RemoteId.Trim());
                // Only a single unambiguous match is returned; zero or several fall through to the
                // TikTok text evidence or the next row.
                if (matches.Length == 1) return matches[0].Video;
                Video local;
                if (row.Platform == "TikTok" && TextEvidenceStore.TryReadTikTokLocal(
                    System.IO.Path.Combine(Store.DataDirectory, "library-text-evidence"),
                    row.WorkspaceId, row.RemoteId.Trim(), DateTimeOffset.UtcNow, out local)) return local;
            }
            return null;
        }

        private async Task<Video> MasterPlayableSource(List<MasterEntry> rows)
        {
            // Demo mode never resolves a playable source.
            if (demo) return null;
            // The text after the first 14 characters of Group is the key used in the id and hash
            // comparisons below; rows must be non-empty, since rows[0] supplies the workspace and
            // key.
            Video reviewed = rows.Select(r => ReviewedJobSource(r, r.Group.Substring(14)))
                .FirstOrDefault(v => v != null);
            if (reviewed != null) return reviewed;
            Video existing = SourceData.Videos(state, rows[0].WorkspaceId, false, VideoLibraryScope.MediaImport)
                .FirstOrDefault(v => v.Id == rows[0].Group.Substring(14));
            if (existing != null) return existing;
            var links = new RemoteSourceLinkRepository(System.IO.Path.Combine(Store.DataDirectory, "remote-source-links"));
            // Only rows with both an account and a remote id are tried, and the platform is
            // accepted by a substring test on the joined names.
            foreach (var row in rows.Where(r => !string.IsNullOrWhiteSpace(r.AccountId) && !string.IsNullOrWhiteSpace(r.RemoteId)
                && ("TikTok|Instagram|Facebook|Threads".Contains(r.Platform))))
            {
                RemoteSourceLink linked = null;
                var committed = SourcePlaybackReference(state, links, row.WorkspaceId, row.Platform,
                    row.AccountId, row.RemoteId, out linked);
                if (committed != null)
                {
                    // A committed reference is remembered in _lastExplicitVideo before being
                    // returned.
                    _lastExplicitVideo = committed;
                    return committed;
                }
                // A link whose hash equals the group key is accepted only if the file, re-hashed
                // now, still has the recorded hash and byte count, and the recorded snapshot is
                // present and not rejected; otherwise the row is skipped.
                if (linked != null && linked.Sha256 == row.Group.Substring(14))
                {
                    var transitionSnapshot = links.RecordFor(state, row.WorkspaceId, row.Platform, row.AccountId, row.RemoteId);
                    if (transitionSnapshot != null && !transitionSnapshot.Rejected && transitionSnapshot.Record != null)
                    {
                        var current = new VideoHashService().Compute(linked.WorkspaceId, linked.Folder, linked.Filename);
                        if (current != null && current.Sha256 == transitionSnapshot.Record.Sha256
                            && current.Bytes == transitionSnapshot.Record.Bytes) return linked;
                    }
                    continue;
                }
                // A link that carries an external object URI returns whatever a second reference
                // lookup yields, which may be null, and ends the loop.
                if (!string.IsNullOrWhiteSpace(linked == null || linked.ExternalObjectUri == null ? null : linked.ExternalObjectUri.AbsoluteUri))
                    return SourcePlaybackReference(state, links, row.WorkspaceId, row.Platform,
                        row.AccountId, row.RemoteId, out linked);
                WorkspaceVideoRoute route;
                // The last fallback needs the media browser and an exact platform, account and
                // remote id match; the route is added to the active workspace and its video
                // returned.
                if (_mediaBrowser == null || !_mediaBrowser.TryReadWorkspaceVideoByExactKey(row.Platform,
                    row.AccountId, row.RemoteId, out route)) continue;
                return (await _mediaBrowser.AddWorkspaceVideoAsync(route, state.Workspaces[state.ActiveWorkspaceIndex].Id)
                    ).Video;
            }
            return null;
        }
    }
}
