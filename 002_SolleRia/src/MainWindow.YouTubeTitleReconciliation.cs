/*
 * Recovers titles for local videos that still need one by matching them against cached YouTube
 * channel data, and builds a review of how YouTube uploads line up with the planned schedule.
 * ReconcileLocalTitlesAsync shares one running task per workspace. Its core copies the app state
 * through a JSON round trip, derives and applies proposals on that copy on a worker thread, merges
 * only verified titles back into the live state on the UI thread, then runs
 * ReconcileOwnerTitlesAsync for owner-only file metadata. After each await the code rechecks that
 * the workspace is still current and, where it matters, that the connected channel is unchanged,
 * returning 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Interop;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections.Concurrent;
namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the number of live titles replaced using owner file metadata; it returns 0
        /// before any work when metadata is closing, the workspace is no longer current, no video
        /// needs a title or there are no records.
        /// </summary>
        private async Task<int> ReconcileOwnerTitlesAsync(
            string workspace,
            string channel,
            System.Collections.Generic.List<RemoteVideo> records)
        {
            if (metadataClosing || workspace != Wid ||
                !Videos.Any(LocalTitleReconciliation.NeedsTitle) ||
                records.Count == 0) return 0;
            // Runs before metadataCancellation.Token is first read below.
            EnsureMetadataLifetime();
            var files = await YouTubeOwnerFiles.ReadAsync(
                workspace,
                records.Select(r => r.Id),
                metadataCancellation.Token);
            if (metadataClosing || workspace != Wid) return 0;
            // Serialize on the UI thread; derive proposals off the UI thread.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            // The serialize/deserialize round trip gives the worker its own copy of the state;
            // state larger than 16 * 1024 * 1024 = 16,777,216 characters of JSON makes the
            // serializer throw.
            AppState snapshot = serializer.Deserialize<AppState>(
                serializer.Serialize(state));
            // Proposals are derived from the copy, so the live Videos list is not read off the UI
            // thread.
            var proposals = await Task.Run(() => OwnerFileReconciliation.Build(
                snapshot, workspace, channel, files, records),
                metadataCancellation.Token);
            if (metadataClosing || workspace != Wid) return 0;
            AccountIdentity current = ConnectedIdentity();
            // If the connected channel changed during the awaits, the proposals belong to another
            // channel and are dropped.
            if (current == null || current.ChannelId != channel) return 0;
            // Titles require a matching local source after the owner metadata
            // arrives.
            await Task.Run(() =>
            {
                // Links are bound into the copy, not the live state; the token is checked per
                // link, so cancellation throws out of this await.
                foreach (var link in proposals.Links)
                {
                    metadataCancellation.Token.ThrowIfCancellationRequested();
                    RemoteSourceLinks.Bind(
                        snapshot,
                        workspace,
                        channel,
                        link.RemoteId,
                        link.VideoId);
                }
            }, metadataCancellation.Token);
            if (metadataClosing || workspace != Wid) return 0;
            int n = 0;
            // This loop runs on the UI thread against the live list.
            foreach (var proposal in proposals.Titles)
            {
                var local = Videos.FirstOrDefault(v => v.Id == proposal.VideoId);
                if (local == null) continue;
                // Hash and title are compared with the values the proposal was built from; if the
                // user renamed the video or its source changed meanwhile, the proposal is skipped.
                if (local.Hash != proposal.SourceHash)
                    continue;
                if (local.Title != proposal.OriginalTitle) continue;
                if (!LocalTitleReconciliation.NeedsTitle(local)) continue;
                local.Title = proposal.Title;
                n++;
            }
            // Log and save happen only when at least one title changed.
            if (n > 0)
            {
                Log("Recovered " + n + " titles from owner-only YouTube original filename and size matches. Missing files remain unavailable; no platform posts changed.");
                Save();
            }
            return n;
        }
        private async Task<int> ReconcileLocalTitlesAsync(string workspace)
        {
            // A second caller for the same workspace awaits the run already in progress instead of
            // starting another.
            if (titleReconciliationTasks.TryGetValue(workspace, out Task<int> active))
                return await active;
            Task<int> created = ReconcileLocalTitlesCore(workspace);
            titleReconciliationTasks[workspace] = created;
            // The entry is removed whether the run succeeds or throws, so the next call starts a
            // fresh run.
            try { return await created; }
            finally { titleReconciliationTasks.Remove(workspace); }
        }
        private async Task<int> ReconcileLocalTitlesCore(string workspace)
        {
            // The reconciliation compares the titles that still need proof
            // with the local source and the cached YouTube owner metadata.
            if (demo || workspace != Wid ||
                !Videos.Any(LocalTitleReconciliation.NeedsTitle)) return 0;
            try
            {
                Func<YouTubeReadSnapshot> cachedReader =
                    () => AccountConnections.GetCachedYouTubeSnapshot(workspace);
                // The cached snapshot is read on a worker thread.
                YouTubeReadSnapshot cached = await Task.Run(cachedReader);
                if (workspace != Wid || cached.Identity == null ||
                    string.IsNullOrWhiteSpace(cached.Identity.ChannelId)) return 0;
                var channel = cached.Identity.ChannelId;
                // Include every title still awaiting proof.
                string request = workspace + "|" + channel + "|" +
                    cached.Identity.LastSyncUtc.Ticks + "|" +
                    string.Join(";", Videos.Where(LocalTitleReconciliation.NeedsTitle)
                    .Select(v => v.Id + ":" + v.Hash + ":" + v.Title));
                // The key joins workspace, channel, last sync ticks and id:hash:title of every
                // video still needing a title; a new sync or any edit to those videos changes the
                // key and allows another run.
                if (reconciledTitleReads.Contains(request)) return 0;
                // A copy of the local database for the worker; only the
                // verified title proposals are merged back on the UI thread.
                var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
                AppState snapshot = serializer.Deserialize<AppState>(
                    serializer.Serialize(state));
                // On the worker, proposals are applied to the copy and kept only if a copy video
                // in this workspace then carries the proposal's id, source hash and title.
                List<LocalTitleProposal> corrections = await Task.Run(() =>
                {
                    var result = LocalTitleReconciliation.Build(
                        snapshot,
                        workspace,
                        channel,
                        cached.Videos,
                        (id) => RemoteSourceLinks.Resolve(
                            snapshot,
                            workspace,
                            channel,
                            id));
                    LocalTitleReconciliation.Apply(
                        snapshot,
                        workspace,
                        channel,
                        result.Proposals);
                    return result.Proposals.Where(p => snapshot.Videos.Any(v =>
                        v.Id == p.VideoId &&
                        v.WorkspaceId == workspace &&
                        v.Hash == p.SourceHash &&
                        v.Title == p.Title)).ToList();
                });
                if (workspace != Wid) return 0;
                AccountIdentity current = ConnectedIdentity();
                if (current == null || current.ChannelId != channel) return 0;
                // Only the verified corrections touch the live state; the returned count is what
                // was actually changed.
                int n = VerifiedTitleUiMerge.Apply(state, workspace, channel, corrections);
                if (n > 0)
                {
                    Store.Log(state, "Recovered " + n + " video title(s) from exact-source YouTube metadata. Source files and meaningful custom titles were preserved.", workspace);
                    Save();
                }
                // The owner-file pass runs even when n is 0, and its count is added.
                n += await ReconcileOwnerTitlesAsync(workspace, channel, cached.Videos);
                // Clearing when the set exceeds 64 keys keeps it at most 65 entries.
                if (reconciledTitleReads.Count > 64) reconciledTitleReads.Clear();
                // The key is recorded only after both passes finish; an exception skips this, so
                // the same inputs are retried next time.
                reconciledTitleReads.Add(request);
                return n;
            }
            catch (Exception ex)
            {
                // Any failure, including from the owner pass, yields 0; the message is shown only
                // if the workspace is still current.
                if (workspace == Wid) Notify("Some video titles need review: " + ex.Message);
                return 0;
            }
        }
        private async Task<YouTubeAlignmentReviewResult> BuildYouTubeAlignmentReviewAsync(
            string workspace, string zone, DateTime from, int days, CancellationToken token)
        {
            // The state copy is taken before the sync await, so the plan reflects the state at the
            // time of the call.
            AppState copy = new JavaScriptSerializer { MaxJsonLength = 16777216 }
                .Deserialize<AppState>(new JavaScriptSerializer { MaxJsonLength = 16777216 }
                    .Serialize(state));
            // Sync runs first so the cached snapshot read below reflects it.
            await AccountConnections.SyncYouTubeAsync(workspace, token);
            token.ThrowIfCancellationRequested();
            return await Task.Run(() =>
            {
                YouTubeReadSnapshot cached = AccountConnections.GetCachedYouTubeSnapshot(workspace);
                if (cached.Identity == null)
                    throw new InvalidOperationException("Connect YouTube first.");
                // The range is inclusive: from plus days minus 1, so days = 7 starting on a Monday
                // ends on the Sunday.
                ConformanceSnapshot plan = ScheduleConformanceReader.Read(
                    copy, workspace, from, from.AddDays(days - 1), false, "All platforms");
                // The schedule-update action is offered only when YouTube scheduling is available
                // for the workspace.
                YouTubeAlignmentReviewResult review = YouTubeAlignmentReview.Build(
                    workspace, zone, from, from.AddDays(days - 1), DateTime.UtcNow,
                    plan.Entries, plan.Coverage, cached.Videos,
                    cached.Identity.ChannelId, copy.Videos,
                    id => RemoteSourceLinks.Resolve(
                        copy, workspace, cached.Identity.ChannelId, id),
                    copy.SettingsFor(workspace).Slots, 100, 7,
                    PriorReviewedReposts(copy, workspace, cached),
                    AccountConnections.CanScheduleYouTube(workspace)
                        ? new[] { "YouTubeScheduleUpdate" } : new string[0]);
                // A cancellation that arrives while the review is built discards the finished
                // result.
                token.ThrowIfCancellationRequested();
                return review;
            });
        }
    }
}
