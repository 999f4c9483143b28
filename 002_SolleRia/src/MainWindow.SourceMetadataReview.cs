/*
 * Computes per-video platform coverage for the Overview page and starts automatic caption review
 * of imported sources. The two refresh methods take a JSON round-trip copy of state, build a
 * coverage projection off the UI thread, and pass it to StartAutomaticImportMetadata only if the
 * workspace and request are still current. ReviewSourceAsync shares one review task per workspace
 * and hash through sourceReviewTasks. ReviewSourceCore records Begin, Complete or Fail in
 * AutoMetadataReviewStore around each provider call.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Timer = System.Timers.Timer;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private async void RefreshOverviewStatus(Action<List<InboxVideoCoverage>> complete = null)
        {
            // Each call takes a new request number, so older refreshes drop their result. For
            // example, if call 1 is still waiting when call 2 starts, call 1 later sees 2 here and
            // returns.
            overviewStatusRequest++;
            var request = overviewStatusRequest;
            StartupCoverageStarted(request);
            var workspace = Wid;
            var owner = libraryBadgeOwner;
            var platforms = new[] { "YouTube", "Instagram", "Facebook", "TikTok" };
            List<InboxVideoCoverage> projection = null;
            // The gate lets only one coverage read run at a time. The finally block releases it
            // and pairs StartupCoverageCompleted with StartupCoverageStarted, even when the check
            // below returns early.
            await inboxCoverageGate.WaitAsync();
            try
            {
                if (request != overviewStatusRequest || Wid != workspace || page != "Overview") return;
                var serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 };
                // Serializing and then deserializing gives a separate object graph, so the
                // background read does not share objects with the live state.
                var snapshot = serializer.Deserialize<AppState>(serializer.Serialize(state));
                // Demo mode projects coverage from the snapshot's videos with no platform evidence
                // and does not read the cache directory.
                if (demo)
                    projection = InboxCoverage.Project(workspace, snapshot.Videos, platforms, new InboxPlatformEvidence[0]);
                else
                    projection = await Task.Run(() => new InboxCoverageCacheReader(Store.DataDirectory).ReadForDisplay(snapshot, workspace, platforms));
            }
            catch (Exception) { }
            finally { inboxCoverageGate.Release(); StartupCoverageCompleted(request); }
            // The result is checked again after the await; a change of badge owner also makes it
            // stale.
            if (request != overviewStatusRequest || Wid != workspace || page != "Overview" || owner != libraryBadgeOwner) return;
            if (projection != null)
                libraryBadgeDisplays[LibraryBadgeScope(platforms)] = projection.ToDictionary(c => c.VideoId);
            // If the read failed or was skipped, the callback receives null and automatic metadata
            // is not started.
            complete?.Invoke(projection);
            if (projection != null) StartAutomaticImportMetadata(projection);
        }
        private async void BeginImportCoverageRefresh()
        {
            // At most one import coverage load runs at a time, and none starts while automatic
            // metadata runs or is closing.
            if (loadingImportCoverage || automaticMetadataRunning || metadataClosing || pendingImportWorkspace == null) return;
            var workspace = pendingImportWorkspace;
            // The queued workspace is cleared before the await, so a request that arrives during
            // the load can queue again.
            pendingImportWorkspace = null;
            if (Wid != workspace) return;
            SetProcessingFlag(ref loadingImportCoverage, true);
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var snapshot = serializer.Deserialize<AppState>(serializer.Serialize(state));
                var projection = await Task.Run(() => new InboxCoverageCacheReader(Store.DataDirectory).ReadForDisplay(snapshot, workspace, new[] { "YouTube", "Instagram", "Facebook", "TikTok" }));
                if (Wid == workspace && !metadataClosing)
                {
                    // If an automatic run started during the load, the workspace is queued again
                    // instead of starting a second run.
                    if (automaticMetadataRunning) pendingImportWorkspace = workspace;
                    else StartAutomaticImportMetadata(projection);
                }
            }
            catch (Exception ex)
            {
                if (Wid == workspace) Notify("Automatic captions need attention: " + ex.Message);
            }
            finally
            {
                SetProcessingFlag(ref loadingImportCoverage, false);
                // A workspace queued while this load ran is drained here.
                if (pendingImportWorkspace != null && !automaticMetadataRunning) ScheduleImportDrain();
            }
        }
        /// <summary>
        /// Callers with the same workspace and hash share one task. A faulted or canceled task is
        /// replaced so that a retry runs again. Cancelling the caller only stops this caller's
        /// wait; the shared task keeps running until metadataCancellation is cancelled.
        /// </summary>
        private async Task<VideoReviewMetadata> ReviewSourceAsync(Video source, Settings settings, CancellationToken caller, string retryAttempt)
        {
            EnsureMetadataLifetime();
            var key = source.WorkspaceId + "|" + source.Hash;
            if (!sourceReviewTasks.TryGetValue(key, out var task) || task.IsFaulted || task.IsCanceled)
            {
                // The run gets copies of the source and settings, so later edits by the caller do
                // not change it.
                task = ReviewSourceWithLifetime(CopyReviewSource(source), CopyPublishingSettings(settings), retryAttempt);
                sourceReviewTasks[key] = task;
            }
            if (caller.CanBeCanceled)
            {
                // The delay task finishes only when the caller's token is cancelled.
                var observed = await Task.WhenAny(task, Task.Delay(Timeout.Infinite, caller));
                if (!ReferenceEquals(observed, task)) throw new OperationCanceledException(caller);
            }
            var metadata = await task;
            caller.ThrowIfCancellationRequested();
            // The source is checked again because the shared task may have finished before the
            // file changed.
            await Task.Run(() => AutoMetadataReviewStore.Verify(source), metadataCancellation.Token);
            return RebindReviewedMetadata(metadata, source);
        }
        private async Task<VideoReviewMetadata> ReviewSourceWithLifetime(Video source, Settings settings, string retryAttempt)
        {
            // The linked source lets the review be cancelled only through metadataCancellation; it
            // is disposed when the review ends.
            using (var work = CancellationTokenSource.CreateLinkedTokenSource(metadataCancellation.Token))
                return await ReviewSourceCore(source, settings, work.Token, retryAttempt);
        }
        private async Task<VideoReviewMetadata> ReviewSourceCore(Video source, Settings settings, CancellationToken cancellation, string retryAttempt)
        {
            // Any verify failure other than cancellation is reported with the reason code
            // SourceChanged.
            try { await Task.Run(() => AutoMetadataReviewStore.Verify(source), cancellation); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { throw new AutomaticReviewSourceException("SourceChanged", ex); }
            // A Complete record is reused. A Reviewing record means a request began but was never
            // completed or failed, so it is refused rather than sent again. A failed record is
            // retried only when retryAttempt matches its AttemptId.
            var previous = AutoMetadataReviewStore.Load(source.WorkspaceId, source.Hash);
            if (previous != null)
            {
                if (previous.Status == "Complete") return RebindReviewedMetadata(previous.Metadata, source);
                if (previous.Status == "Reviewing")
                    throw new InvalidOperationException("A previous AI request has no confirmed result. You can write the caption here or draft it in ChatGPT.");
                if (previous.AttemptId != retryAttempt) throw new InvalidOperationException(ReviewAccessException.Explanation(previous.ReasonCode));
            }
            List<VideoReviewFrame> frames;
            try { frames = await VideoFrameSampler.ExtractAsync(source, 4, cancellation); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { throw new AutomaticReviewSourceException("SourceDecodeFailed", ex); }
            cancellation.ThrowIfCancellationRequested();
            // Begin is recorded before the provider call, which is why an interrupted run leaves a
            // Reviewing record.
            var attemptId = AutoMetadataReviewStore.Begin(source.WorkspaceId, source.Hash, retryAttempt);
            try
            {
                VideoReviewMetadata reviewed;
                if (settings.Provider == "ChatGPT desktop")
                {
                    reviewed = await Task.Run(() =>
                        Integrations.RunDesktopCaption(DesktopPluginCli(), frames, source, settings, cancellation, false), cancellation);
                }
                else
                {
                    reviewed = await Integrations.ReviewVideoAsync(source, settings, source.WorkspaceId, frames, cancellation, false);
                }
                // The source is verified again so a result is never stored against a file that has
                // changed.
                await Task.Run(() => AutoMetadataReviewStore.Verify(source), cancellation);
                AutoMetadataReviewStore.Complete(source.WorkspaceId, source.Hash, attemptId, reviewed);
                return RebindReviewedMetadata(reviewed, source);
            }
            catch (Exception ex)
            {
                var access = ex as ReviewAccessException;
                // A ReviewAccessException keeps its own reason code; any other error is stored as
                // ReviewNeedsAttention, and the original exception is rethrown.
                AutoMetadataReviewStore.Fail(source.WorkspaceId, source.Hash, attemptId,
                    access == null ? "ReviewNeedsAttention" : access.ReasonCode);
                throw;
            }
        }
    }
}
