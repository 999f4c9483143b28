/*
 * Turns one video's chosen release time into a scheduling action on one platform and returns a
 * one-line status whose prefix ("Scheduled", "Scheduled in MM", "Needs attention", "Check
 * delivery") tells the caller how it went. DispatchSync first asks MissingPostBlock for a blocking
 * reason. It then sends YouTube to DispatchSyncYouTube, answers TikTok from the approved-job
 * check, queues Instagram as a local app job, and runs every other platform through the Facebook
 * journal and coordinator. After several awaits the code checks that the workspace still equals
 * Wid, because the active creator can change while a call is pending. Cancellation is always
 * rethrown; other exceptions become status text.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;
using System.Windows.Shell;
using System.Windows.Forms;

namespace SolleRia
{
    public partial class MainWindow : System.Windows.Window
    {
        async Task<string> DispatchSync(string workspace, Video source, string platform, string accountId, DateTime targetUtc, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A non-null block reason stops dispatch before any grant lookup or upload.
            string copyBlock = MissingPostBlock(workspace, source, platform, accountId, targetUtc);
            if (copyBlock != null) return "Needs attention · " + copyBlock;
            // This flag sets the prefix in the final catch. Before it is set, nothing has been
            // sent, so errors read "Needs attention". After it is set, remote or queued state may
            // already exist, so they read "Check delivery".
            bool operationStarted = false;
            try
            {
                if (platform == "YouTube") return await DispatchSyncYouTube(workspace, source, accountId, targetUtc, token);
                // TikTok makes no remote call here. The result depends only on whether
                // ApprovedTikTokSyncJob finds an approved job.
                if (platform == "TikTok") return ApprovedTikTokSyncJob(workspace, source, accountId, targetUtc) ? "Scheduled in MM · Approved TikTok app job." : "Needs attention · Review the TikTok privacy and release choices for this video.";
                MetaConnectionClient client = MetaClient();
                if (platform == "Instagram")
                {
                    InstagramPublishingGrant instagramGrant = await client.GetInstagramPublishingGrantAsync(workspace, token);
                    // The grant is fetched again for each dispatch. It must still belong to this
                    // workspace and to the exact Instagram account passed in, and the workspace
                    // must still be the active one.
                    if (workspace != Wid || instagramGrant.WorkspaceId != workspace || instagramGrant.InstagramId != accountId) return "Needs attention · The connected Instagram account changed.";
                    string zone = state.SettingsFor(workspace).TimeZoneId;
                    Video copy = CopyReviewSource(source);
                    // This prevents a duplicate queue entry. An AppScheduled job for the same
                    // account, the same source hash and length, and the same target time counts as
                    // already done.
                    InstagramLocalJob existing = InstagramJobs().Read(workspace).FirstOrDefault(j => j.Status == "AppScheduled" && j.Request.InstagramId == accountId && j.Request.Source.Hash == copy.Hash && j.Request.Source.Length == copy.Length && j.Request.TargetUtc == targetUtc);
                    if (existing != null) return "Scheduled in MM · Existing Instagram app job.";
                    // The review and acknowledgement flags are set to true here, so queuing does
                    // not wait for any further confirmation.
                    var request = new InstagramJobRequest { OperationId = CommandSyncOperation(workspace, platform, accountId, copy.Hash, targetUtc), WorkspaceId = workspace, InstagramId = accountId, Source = copy, TargetUtc = targetUtc, Caption = StudioCaption(copy, true, "Instagram"), AiGenerated = copy.AiGenerated, DuplicateReviewConfirmed = true, CapacityReviewConfirmed = true, ApplicationSchedulingAcknowledged = true };
                    token.ThrowIfCancellationRequested();
                    operationStarted = true;
                    // The last argument is true when the Instagram grant carries no PageId.
                    InstagramLocalJob queued = await Task.Run(() => InstagramJobs().QueueForConnection(request, DateTime.UtcNow, zone, string.IsNullOrEmpty(instagramGrant.PageId)), token);
                    // Any status other than AppScheduled means the queue kept or returned a
                    // different job, which the user must inspect.
                    return queued.Status == "AppScheduled" ? "Scheduled in MM · Instagram app job saved." : "Check delivery · Check the existing Instagram job.";
                }
                MetaBrokerConfig config = MetaConfig();
                MetaPageGrant grant = await client.GetFacebookPublishingGrantAsync(workspace, token);
                if (workspace != Wid || grant.PageId != accountId) return "Needs attention · The connected Facebook Page changed.";
                token.ThrowIfCancellationRequested();
                MetaPublishingJournal journal = FacebookJournal();
                // A pending journal job for the same page, source hash and length is reused
                // instead of creating a second one.
                MetaPublishingJob job = journal.GetPendingForSource(workspace, accountId, source.Hash, source.Length);
                string title = (source.Title ?? "").Trim();
                if (job == null)
                {
                    // Disclosure is on when the video is AI-generated or the workspace's nullable
                    // Facebook default is exactly true. A null default counts as off.
                    job = await Task.Run(() => journal.Create(workspace, accountId, source, targetUtc, StudioCaption(source, false, "Facebook"), title, source.AiGenerated || state.SettingsFor(workspace).FacebookDisclosureDefault == true, false, null, null), token);
                }
                else if (!CanContinueFacebook(job, workspace, accountId, source, title, targetUtc, state.SettingsFor(workspace).FacebookDisclosureDefault == true))
                {
                    // The pending job no longer matches this source, title, target or disclosure,
                    // so the code reports its delivery state instead of advancing it.
                    return await CheckDelivery(workspace, source, platform, accountId, targetUtc, token);
                }
                if (workspace != Wid) return "Needs attention · The active creator changed before upload.";
                var transport = new MetaBrokerHttpTransport();
                var upload = new MetaBinaryUploadTransport();
                var service = new MetaReelPublishingService(transport, upload, config.GraphVersion, workspace);
                operationStarted = true;
                // AdvanceAsync moves the journal job forward by OperationId and returns the saved
                // job used for the checks below.
                MetaPublishingJob saved = await new MetaPublishingCoordinator(journal, service).AdvanceAsync(workspace, accountId, job.OperationId, grant, token);
                // Every field must agree before success is reported. For example, a job saved with
                // PublishNow true, or with no VerifiedUtc, returns "Check delivery" even if the
                // upload went through.
                if (saved == null || saved.WorkspaceId != workspace || saved.PageId != accountId || saved.PublishNow || saved.State != "Verified scheduled" || saved.SourceHash != source.Hash || saved.SourceLength != source.Length || !saved.VerifiedUtc.HasValue || saved.TargetUtc != targetUtc || string.IsNullOrWhiteSpace(saved.VideoId)) return "Check delivery · Facebook has not confirmed this upload time.";
                return RememberSyncFacebook(workspace, source, saved, grant, saved.VerifiedUtc.Value);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { return (operationStarted ? "Check delivery · " : "Needs attention · ") + error.Message; }
        }

        async Task<string> DispatchSyncYouTube(string workspace, Video source, string channel, DateTime target, CancellationToken token)
        {
            Settings settings = state.SettingsFor(workspace);
            // Looks for an earlier pending upload of the same source hash on this channel, so that
            // upload is resumed or verified rather than duplicated.
            YouTubeUploadResult original = AccountConnections.GetPendingUpload(workspace, channel, source.Hash);
            YouTubeUploadRequest request;
            if (original != null)
            {
                request = AccountConnections.GetYouTubeUploadRequest(workspace, original.OperationId);
                // A missing or different stored request means the earlier upload served another
                // intent, so the code reports delivery state and starts no new upload.
                if (request == null || !SameYouTubeSyncIntent(request, workspace, source, channel, target)) return await CheckDelivery(workspace, source, "YouTube", channel, target, token);
                if (!AccountConnections.CurrentSyncUpload(request)) return "Check delivery · The original YouTube upload record needs recovery.";
                YouTubeUploadResult verified;
                try
                {
                    verified = await AccountConnections.VerifyYouTubeUploadAsync(request, token);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) { return "Check delivery · " + error.Message; }
                if (ConfirmedSyncYouTube(verified, request)) return await RememberSyncYouTube(source, verified, token);
                // Only ReadyToResume falls through to upload again with the stored request. Any
                // other unconfirmed status stops here.
                if (verified.Status != "ReadyToResume")
                {
                    return "Check delivery · The current YouTube upload is unconfirmed.";
                }
            }
            else
            {
                request = SyncYouTubeRequest(workspace, source, channel, target, settings);
            }
            // The sync runs before the eligibility check, so that check sees the account as it now
            // stands.
            await AccountConnections.SyncYouTubeAsync(workspace, token);
            if (workspace != Wid) return "Needs attention · The active creator changed.";
            // Re-evaluate against the current active account after reconciliation.
            UploadEligibilityResult eligibility = await Task.Run(() => CheckYouTubeUpload(source, request, settings.AutoPublishAllowUnlinked, null, settings.TimeZoneId), token);
            // All refusal reasons are joined with single spaces into one status line.
            if (!eligibility.Allowed) return "Needs attention · " + string.Join(" ", eligibility.Reasons);
            // The active creator is checked again because it may have changed during the
            // background eligibility check.
            if (workspace != Wid) return "Needs attention · The active creator changed.";
            token.ThrowIfCancellationRequested();
            YouTubeUploadResult result;
            try
            {
                result = await AccountConnections.UploadYouTubeVideoAsync(request, token, null);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { return "Check delivery · " + error.Message; }
            // The upload counts as scheduled only if ConfirmedSyncYouTube accepts the result
            // against the request that was sent.
            if (!ConfirmedSyncYouTube(result, request)) return "Check delivery · YouTube has not confirmed this upload time.";
            return await RememberSyncYouTube(source, result, token);
        }

        /// <summary>
        /// Binds the confirmed remote video to the local source, then syncs the workspace. Because
        /// YouTube has already confirmed the time, every outcome starts with "Scheduled".
        /// </summary>
        async Task<string> RememberSyncYouTube(Video source, YouTubeUploadResult result, CancellationToken token)
        {
            try
            {
                await Task.Run(() =>
                {
                    RemoteSourceLinks.Bind(state, result.WorkspaceId, result.ChannelId, result.RemoteId, source.Id);
                }, token);
                await AccountConnections.SyncYouTubeAsync(result.WorkspaceId, token);
                return "Scheduled · YouTube confirmed the release time.";
            }
            catch
            {
                return "Scheduled · YouTube confirmed the time. The calendar needs a refresh.";
            }
        }
    }
}
