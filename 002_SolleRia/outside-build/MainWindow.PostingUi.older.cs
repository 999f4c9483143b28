/*
 * Refreshes the publishing state of saved uploads for one workspace, one platform at a time:
 * receipts first, then Instagram, Facebook and TikTok local jobs. It finishes by redrawing the
 * review list and the upload overlay. Wid is checked again after awaits, so the work stops once
 * the user switches to another workspace. Each platform block has its own try, so an exception is
 * logged under that block's tag and the next block still runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SolleRia;

public partial class MainWindow
{
    /// <summary>
    /// This is async void, so it runs fire-and-forget; demo mode does nothing.
    /// </summary>
    private async void CollectPublishedLinks(string workspace)
    {
        if (demo) return;
        // The receipt's matching video, or a stub that carries only the remote post id, is
        // recorded for visibility approvals. A link is remembered only when the status is
        // Published.
        try { var result = await Publisher.RefreshPublishingReceiptsAsync(state, workspace); if (Wid != workspace) return; var video = result.Videos.FirstOrDefault(v => v.PostId == result.RemotePostId); YouTubeVisibilityApprovals.RecordResult(workspace, video ?? new RemoteVideo { Id = result.RemotePostId }, result); if (result.Status == "Published") RememberPostLink(workspace, "Instagram", result.Account, result.SourceHash, result.RemotePostId, result.Permalink, result.Title, "Uploaded"); }
        catch (Exception ex) { Logs.Write("LinkRefresh", ex.Message); }
        try
        {
            var instagram = new InstagramLocalJobRepository(Wid);
            // First pass: jobs that never got a remote id. Their ids are copied into a list before
            // any refresh runs.
            foreach (var item in instagram.Load().Where(j => string.IsNullOrWhiteSpace(j.RemoteId)).Select(j => j.Id).ToList()) if (Wid != workspace) return; else await Publisher.RefreshSavedInstagramUploadAsync(state, workspace, item);
            if (Wid != workspace) return; var activeInstagram = new HashSet<string>(activeUploads.Where(j => j.Request.Platform == "Instagram").Select(j => j.Request.Source.Hash), StringComparer.OrdinalIgnoreCase);
            // Final or unrecoverable states and native drafts are skipped. A 'preflight:' job is
            // refreshed when no active upload has its source hash, or when the text after the
            // ten-character prefix is an integer; for example, 'preflight:42' leaves '42'.
            foreach (var job in instagram.Load().Where(j => j.State != InstagramLocalJobState.Published && j.State != InstagramLocalJobState.DeletedLocally && j.OperationSource != InstagramOperationSource.NativeDraft && j.State != InstagramLocalJobState.PublishedUnverified && j.State != InstagramLocalJobState.MediaMissing &&
                (!j.RemoteId.StartsWith("preflight:", StringComparison.OrdinalIgnoreCase) || !activeInstagram.Contains(j.SourceHash) || int.TryParse(j.RemoteId.Substring(10), out _))))
            { if (Wid != workspace) return; await Publisher.RefreshSavedInstagramUploadAsync(state, workspace, job.Id); }
        }
        catch (Exception ex) { Logs.Write("InstagramRefresh", ex.Message); }
        try
        {
            var facebook = new FacebookLocalJobRepository(Wid);
            foreach (var item in facebook.Load().Where(j => string.IsNullOrWhiteSpace(j.RemoteId)).Select(j => j.Id).ToList()) if (Wid != workspace) return; else await Publisher.RefreshSavedFacebookUploadAsync(state, workspace, item);
            if (Wid != workspace) return; var activeFacebook = new HashSet<string>(activeUploads.Where(j => j.Request.Platform == "Facebook").Select(j => j.Request.Intent.IdempotencyKey), StringComparer.OrdinalIgnoreCase);
            // Same rule, keyed by idempotency key, except that the text after the prefix must be
            // an absolute URI.
            foreach (var job in facebook.Load().Where(j => j.State != FacebookLocalJobState.Published && j.State != FacebookLocalJobState.DeletedLocally && j.State != FacebookLocalJobState.PublishedUnverified && j.State != FacebookLocalJobState.MediaMissing &&
                (!j.RemoteId.StartsWith("preflight:", StringComparison.OrdinalIgnoreCase) || !activeFacebook.Contains(j.IdempotencyKey) || Uri.TryCreate(j.RemoteId.Substring(10), UriKind.Absolute, out _))))
            { if (Wid != workspace) return; await Publisher.RefreshSavedFacebookUploadAsync(state, workspace, job.Id); }
        }
        catch (Exception ex) { Logs.Write("FacebookRefresh", ex.Message); }
        try
        {
            var tiktok = TikTokJobs();
            // Three passes each read the job store again, so every pass sees changes made by the
            // one before. The passes cover preflight publish ids, then unreviewed checks for jobs
            // that are not final, then jobs still in Applying.
            foreach (var job in tiktok.Read(workspace).Where(j => (j.PublishId ?? "").StartsWith("preflight:", StringComparison.OrdinalIgnoreCase) && j.Status != TikTokLocalJobState.ReconciliationRequired && j.Status != TikTokLocalJobState.Published && j.Status != TikTokLocalJobState.DeletedLocally && j.OperationSource != TikTokOperationSource.NativeInbox))
            { if (Wid != workspace) return; await Publisher.RefreshSavedTikTokUploadAsync(state, workspace, job.Id); }
            if (Wid != workspace) return; foreach (var id in tiktok.Read(workspace).Where(j => j.Status != TikTokLocalJobState.Published && j.Status != TikTokLocalJobState.DeletedLocally && j.Status != TikTokLocalJobState.PublishedUnverified && j.Status != TikTokLocalJobState.MediaMissing).Select(j => j.Id).ToList()) { if (Wid != workspace) return; await Publisher.RefreshUnreviewedTikTokUploadAsync(state, workspace, id); }
            if (Wid != workspace) return; foreach (var job in tiktok.Read(workspace).Where(j => j.Status == TikTokLocalJobState.Applying)) { if (Wid != workspace) return; await Publisher.RefreshSavedTikTokUploadAsync(state, workspace, job.Id); }
        }
        catch (Exception ex) { Logs.Write("TikTokRefresh", ex.Message); }
        // Redraws only if the same workspace is still shown.
        if (Wid == workspace) { ReviewActiveSavedPosts(); DrawUploadOverlay(); }
    }
}
