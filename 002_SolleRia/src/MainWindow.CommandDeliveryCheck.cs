/*
 * Checks whether a scheduled video upload reached its platform at the requested UTC time and
 * returns a one-line status string starting with "Published", "Needs attention" or "Check
 * delivery". CheckDelivery validates the workspace, source and target, then branches on the
 * platform name. YouTube and Facebook are handled inline. Instagram and TikTok go to helpers that
 * read saved jobs, narrow them to exactly one scheduled match, and may ask the remote service to
 * verify that job. Checks that confirm nothing, and unhandled platforms, fall through to a generic
 * message; cancellation propagates, and other exceptions become a status carrying their message.
 */
using Microsoft.Win32;
using System;
using QRCoder;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace SolleRia
{
public partial class MainWindow : Window
{
    /// <summary>
    /// Finds saved Instagram jobs for this workspace, account and exact source, and requires
    /// exactly one job that is not PublishNow and targets the requested time. That job is
    /// re-verified remotely only when its status is NeedsVerification, its RemoteId passes PostId,
    /// and no Instagram dispatch is running for the workspace. The returned text always comes from
    /// InstagramDelivery, whether or not verification ran.
    /// </summary>
    private async Task<string> CheckInstagramDelivery(string workspace,
        Video source, string account, DateTime target, CancellationToken token)
    {
        var repo = InstagramJobs();
        // The read runs on the thread pool; the token can cancel it only before it starts.
        var jobs = await Task.Run(() => repo.ReadForDelivery(workspace), token);
        var candidates = jobs.Where(j => j.Request.WorkspaceId == workspace && j.Request.InstagramId == account &&
            ExactAppSource(j.Request.Source, workspace, source)).ToList();
        if (candidates.Count == 0) {
            return "Needs attention · No dispatch was recorded. MM can try on the next check.";
        }
        // TargetUtc is compared for exact equality, so a job scheduled even one tick away is not a
        // match, and two matches are treated the same as none.
        var matches = candidates.Where(j => !j.Request.PublishNow && j.Request.TargetUtc == target).ToList();
        if (matches.Count != 1) {
            return "Check delivery · The Instagram job time or identity needs review.";
        }
        var job = matches[0];
        // While a dispatch runs for the workspace, the job is reported from its saved state
        // without remote verification.
        if (job.Status == "NeedsVerification" && PostId(job.RemoteId) && !instagramDispatch.IsRunning(workspace)) {
            var config = MetaConfig();
            var grant = await MetaClient().GetInstagramPublishingGrantAsync(workspace, token);
            var service = new InstagramPublishingService(workspace, account, config.GraphVersion,
                new MetaBrokerHttpTransport(), new InstagramBinaryTransport(), null);
            job = await repo.VerifyAsync(workspace, job.Id, grant, service, token);
        }
        return InstagramDelivery(job);
    }

    /// <summary>
    /// Uses the same narrowing as the Instagram check but keys on OpenId. Verification happens only
    /// when the first status text begins with "Check delivery", a PublishId is saved, and no TikTok
    /// dispatch is running. The status is then recomputed from the verified job.
    /// </summary>
    private async Task<string> CheckTikTokDelivery(string workspace,
        Video source, string account, DateTime target, CancellationToken token)
    {
        var repo = TikTokJobs();
        var jobs = await Task.Run(() => repo.ReadForDelivery(workspace), token);
        var candidates = jobs.Where(j => j.Request.WorkspaceId == workspace && j.Request.OpenId == account &&
            ExactAppSource(j.Request.Source, workspace, source)).ToList();
        if (candidates.Count == 0) {
            return "Needs attention · Choose TikTok privacy and music consent before creating this app job.";
        }
        var matches = candidates.Where(j => !j.Request.PublishNow && j.Request.TargetUtc == target).ToList();
        if (matches.Count != 1) {
            return "Check delivery · The TikTok job time or identity needs review.";
        }
        var job = matches[0];
        var delivery = TikTokDelivery(job);
        if (delivery.StartsWith("Check delivery", StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(job.PublishId) && !tiktokDispatch.IsRunning(workspace)) {
            var grant = await TikTokClient().GetPublishingGrantAsync(workspace, token);
            var service = new TikTokPublishingService(workspace, account,
                new MetaBrokerHttpTransport(), new TikTokBinaryTransport(), null);
            job = await repo.VerifyAsync(workspace, job.Id, grant, service, token);
        }
        return TikTokDelivery(job);
    }

    private async Task<string> CheckDelivery(string workspace,
        Video source, string platform, string accountId, DateTime targetUtc, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Any mismatch stops the check before any service is contacted: demo mode, a different
        // active workspace, a video from another workspace, a blank account, or a target not
        // marked Utc. A Local or Unspecified DateTime is rejected rather than converted.
        if (demo || Wid != workspace || source == null || source.WorkspaceId != workspace ||
            string.IsNullOrWhiteSpace(accountId) || targetUtc.Kind != DateTimeKind.Utc) {
            return "Check delivery · Select the original workspace, video and destination.";
        }
        try {
            if (platform == "YouTube") {
                var identity = AccountConnections.GetIdentity(workspace, platform);
                if (identity != null && identity.ChannelId == accountId) {
                    // With no pending upload, and NoSyncUpload true for the computed operation,
                    // nothing was sent, so the next check may send it.
                    var pending = AccountConnections.GetPendingUpload(workspace, accountId, source.Hash);
                    var operation = CommandSyncOperation(workspace, platform, accountId, source.Hash, targetUtc);
                    if (pending == null && AccountConnections.NoSyncUpload(workspace, accountId, source.Hash, operation)) {
                        return "Needs attention · No dispatch was recorded. MM can try on the next check.";
                    }
                    var request = pending == null ? null : AccountConnections.GetYouTubeUploadRequest(workspace, pending.OperationId);
                    // The saved request must match the workspace, channel, source hash and length,
                    // and the exact scheduled time before its upload is verified.
                    if (request != null && request.WorkspaceId == workspace && request.ChannelId == accountId &&
                        request.SourceHash == source.Hash && request.SourceLength == source.Length &&
                        !request.PublishNow && request.PublishAtUtc == targetUtc) {
                        var result = await AccountConnections.VerifyYouTubeUploadAsync(request, token);
                        // A confirmed sync is recorded first. Failing that, a returned RemoteId
                        // lets the public video be checked directly. Failing both, a resumable
                        // upload with the same intent is reported as able to continue.
                        if (ConfirmedSyncYouTube(result, request)) {
                            return await RememberSyncYouTube(source, result, token);
                        }
                        if (!string.IsNullOrWhiteSpace(result.RemoteId)) {
                            var remote = await AccountConnections.VerifyYouTubeVideoAsync(workspace, result.RemoteId, token);
                            if (RemoteYouTubePublished(remote, result, request)) {
                                return "Published · YouTube confirmed the exact public video on this channel.";
                            }
                        }
                        if (result.Status == "ReadyToResume" &&
                            SameYouTubeSyncIntent(request, workspace, source, accountId, targetUtc) &&
                            AccountConnections.CurrentSyncUpload(request)) {
                            return "Needs attention · The existing YouTube upload can continue on the next check.";
                        }
                    }
                }
            } else if (platform == "Facebook") {
                var journal = FacebookJournal();
                var candidates = await Task.Run(() => journal.ReadForDelivery(workspace, accountId, source),
                    token);
                if (candidates.Count == 0) {
                    return "Needs attention · No dispatch was recorded. MM can try on the next check.";
                }
                var matches = candidates.Where(j => !j.PublishNow && j.TargetUtc == targetUtc).ToList();
                if (matches.Count != 1) {
                    return "Check delivery · The Facebook upload time or identity needs review.";
                }
                var job = matches[0];
                // Cancelled is tested before the continue check, so a cancelled job is never
                // reported as resumable.
                if (job.State == "Cancelled") {
                    return "Needs attention · The saved Facebook upload was cancelled.";
                }
                // The disclosure flag counts as true only when the workspace setting is exactly
                // true; null counts as false.
                if (CanContinueFacebook(job, workspace, accountId, source,
                    DisplayTitle(source), targetUtc, state.SettingsFor(workspace)
                        .FacebookDisclosureDefault == true)) {
                    return "Needs attention · The saved Facebook transfer can continue on the next check.";
                }
                // Only a job with a saved VideoId can be read back from the Page.
                if (job != null && !job.PublishNow && job.TargetUtc == targetUtc && !string.IsNullOrWhiteSpace(job.VideoId)) {
                    var config = MetaConfig();
                    var grant = await MetaClient().GetFacebookPublishingGrantAsync(workspace, token);
                    // Nothing is read unless the grant's Page is the destination and the workspace
                    // is still the active one.
                    if (grant.PageId == accountId && Wid == workspace) {
                        var service = new MetaReelPublishingService(new MetaBrokerHttpTransport(),
                            new MetaBinaryUploadTransport(), config.GraphVersion, workspace);
                        var read = await service.ReadSavedFacebookAsync(job, grant, token);
                        if (read.VideoId == job.VideoId && read.Published == true && read.State == "Published") {
                            return "Published · Facebook confirmed the saved video is published on this Page.";
                        }
                        // A video that is unpublished, not Failed and scheduled for exactly the
                        // target time is recorded as synced, using the observed time from the
                        // read.
                        if (read.VideoId == job.VideoId && read.Published == false &&
                            read.State != "Failed" && read.ScheduledUtc == targetUtc) {
                            return RememberSyncFacebook(workspace, source, job,
                                grant, read.ObservedUtc);
                        }
                    }
                }
            } else if (platform == "Instagram") {
                return await CheckInstagramDelivery(workspace, source, accountId, targetUtc, token);
            } else if (platform == "TikTok") {
                return await CheckTikTokDelivery(workspace, source, accountId, targetUtc, token);
            }
            // Reached when a YouTube or Facebook branch confirms nothing, or for a platform not
            // handled above.
            return "Check delivery · " + platform + " has not confirmed this video at the requested time.";
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception ex) {
            return "Check delivery · " + ex.Message;
        }
    }
}
}
