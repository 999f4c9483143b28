/*
 * Carries out one posting request from the web for a single workspace and returns a short status
 * text. It checks the request, the library video and the chosen destination. It then takes one of
 * four platform branches. YouTube and Facebook publish or schedule directly and check the returned
 * record. Instagram and TikTok only queue a local job. The WebRequire guards run in order, so the
 * first failing condition stops the post with its own message. One state loaded from Store is
 * shared by all later lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Results are "Published" or "Scheduled" for verified direct posts, "Queued in MM" for
        /// locally queued jobs, and "Check delivery" when a direct post returns but its record does
        /// not match the request.
        /// </summary>
        private async System.Threading.Tasks.Task<string> ExecuteWebPost(string workspace, WebIntent q)
        {
            // The time is captured once and used by every expiry and timing check below. The
            // request fields later read a fresh DateTime.UtcNow instead.
            DateTime now = DateTime.UtcNow;
            // q.id must parse as a GUID in "N" format (32 hex digits with no dashes), and the
            // request must be marked reviewed.
            WebRequire(q != null && q.workspace == workspace && Guid.TryParseExact(q.id, "N", out _) &&
                       q.reviewed,
                "The posting request belongs to a different connection or needs review.");
            // expires and target are Unix epoch milliseconds.
            DateTimeOffset expires =
                DateTimeOffset.FromUnixTimeMilliseconds(q.expires);
            // The comparison is strict, so a request whose expiry equals now is already expired.
            WebRequire(expires.UtcDateTime > now, "This posting request expired.");
            WebRequire(q.mode == "now" || q.mode == "schedule", "Choose a posting time.");
            bool publishNow = q.mode == "now";
            DateTimeOffset target = DateTimeOffset.FromUnixTimeMilliseconds(q.target);
            DateTime scheduled = target.UtcDateTime;
            // An immediate post must target a time between ten minutes ago and one minute ahead.
            // With now at 12:00:00, a target of 11:55 passes, while 11:49 and 12:02 fail.
            // Scheduled targets skip this check.
            WebRequire(!publishNow || (scheduled <= now.AddMinutes(1) && scheduled >= now.AddMinutes(-10)),
                "This immediate post expired.");
            AppState state = Store.Load();
            Settings settings = state.SettingsFor(workspace);
            string timeZone = settings.TimeZoneId;
            // SingleOrDefault throws if two matching videos exist. Videos removed from the library
            // are never matched.
            Video v = state.Videos.SingleOrDefault(x => x.WorkspaceId == workspace && x.Id == q.video && !x.RemovedFromLibrary);
            // The reviewed version must equal the video's current version, and the source file
            // must still match the stored hash. An edit after review therefore forces a new
            // review.
            WebRequire(v != null && q.version == WebVideoVersion(v) && CurrentSourceMatches(v, v.Hash),
                "The video or its metadata changed. Refresh the library and review it again.");
            v.CheckMetadataSource();
            // The account must still be one of this workspace's destinations for the same
            // platform.
            WebRequire(WebDestinations(workspace).Any(x => x.platform == q.platform && x.id == q.account),
                "The connected publishing account changed. Refresh and choose the destination again.");
            if (!publishNow)
            {
                // Block returns null when the scheduled time is allowed. Otherwise its text
                // becomes the failure message.
                string block = CommandDispatchWindow.Block(q.platform, scheduled, now);
                WebRequire(block == null, block);
            }
            InboxVideoCoverage coverage = new InboxCoverageCacheReader(Store.DataDirectory)
                .ReadForDisplay(state, workspace, new[] { q.platform }).FirstOrDefault(x => x.VideoId == v.Id);
            // A badge for this platform stops the post, so a second copy is never started from
            // the web.
            WebRequire(!SourceBadges(coverage).Any(badge => badge.Platform == q.platform), "This video already has a destination record. Review the existing copy in MM.");
            // The operation id joins a fixed prefix to the request GUID, giving "web-" plus 32 hex
            // digits.
            string operation = "web-" + q.id;
            // With CancellationToken.None, none of the awaited calls below can be cancelled from
            // here.
            CancellationToken token = CancellationToken.None;
            if (q.platform == "YouTube")
            {
                // The audience choice is nullable and has to be set explicitly.
                WebRequire(q.kids != null, "Choose the YouTube audience.");
                var request = new YouTubeUploadRequest
                {
                    OperationId = operation,
                    WorkspaceId = workspace,
                    ChannelId = q.account,
                    SourcePath = v.Path,
                    SourceHash = v.Hash,
                    SourceLength = v.Length,
                    Title = v.Title,
                    Description = StudioCaption(v, false, "YouTube"),
                    PublishNow = publishNow,
                    PublishAtUtc = scheduled,
                    MadeForKids = q.kids,
                    AiGenerated = v.AiGenerated,
                    Tags = new List<string>(v.SeoTags ?? new List<string>())
                };
                AccountConnectionService.ValidateScheduledUpload(request);
                // A pending upload for the same channel and source hash stops this one.
                WebRequire(AccountConnections.GetPendingUpload(workspace, q.account, v.Hash) == null,
                    "Review the existing upload in MM.");
                // The sync runs before the eligibility check and the upload, and runs again after
                // binding.
                await AccountConnections.SyncYouTubeAsync(workspace, token);
                UploadEligibilityResult eligible = CheckYouTubeUploadFor(state, v, request,
                    q.reviewed, null, timeZone);
                WebRequire(eligible.Allowed, string.Join(" ", eligible.Reasons));
                YouTubeUploadResult sent = await AccountConnections.UploadYouTubeVideoAsync(request, token);
                // The upload counts as delivered only if the result is verified and repeats the
                // request's workspace, channel, hash and length with a remote id. A scheduled post
                // also needs ObservedUtc equal to the requested time. An immediate post needs
                // status "Published" and some observed time.
                if (!sent.Verified || sent.WorkspaceId != workspace || sent.ChannelId != q.account ||
                    sent.SourceHash != v.Hash || sent.SourceLength != v.Length ||
                    string.IsNullOrEmpty(sent.RemoteId) ||
                    (!publishNow ? sent.ObservedUtc != scheduled :
                        (sent.Status != "Published" || !sent.ObservedUtc.HasValue)))
                    return "Check delivery";
                // The remote id is bound to the library video only after the checks above pass.
                RemoteSourceLinks.Bind(state, workspace, q.account, sent.RemoteId, v.Id);
                await AccountConnections.SyncYouTubeAsync(workspace, token);
                return publishNow ? "Published" : "Scheduled";
            }
            if (q.platform == "Instagram")
            {
                // Instagram supports scheduled releases only, so mode "now" fails here.
                WebRequire(!publishNow, "Choose an Instagram release at least 30 minutes ahead.");
                InstagramPublishingGrant socialGrant = await WebMeta(workspace)
                    .GetInstagramPublishingGrantAsync(workspace, token);
                // The granted workspace and Instagram id must match the request.
                WebRequire(socialGrant.WorkspaceId == workspace && socialGrant.InstagramId == q.account,
                    "The Instagram account changed.");
                var repo = new InstagramLocalJobRepository(
                    System.IO.Path.Combine(Store.DataDirectory, "instagram-local-jobs"));
                // All three review confirmations are taken from the single q.reviewed flag.
                var request = new InstagramJobRequest
                {
                    OperationId = operation,
                    WorkspaceId = workspace,
                    InstagramId = q.account,
                    Source = v,
                    Caption = SharedInstagramCaption(StudioCaption(v, true, "Instagram"), v.AiGenerated),
                    AiGenerated = v.AiGenerated,
                    TargetUtc = scheduled,
                    DuplicateReviewConfirmed = q.reviewed,
                    CapacityReviewConfirmed = q.reviewed,
                    ApplicationSchedulingAcknowledged = q.reviewed
                };
                // The job is written to the local Instagram job folder rather than published. The
                // branch therefore reports a queued state.
                repo.Queue(request, DateTime.UtcNow, timeZone);
                return "Queued in MM";
            }
            if (q.platform == "TikTok")
            {
                // q.music must be true to continue.
                WebRequire(q.music, "Confirm TikTok music use for this video.");
                TikTokPublishingGrant grant = await WebTikTok(workspace)
                    .GetPublishingGrantAsync(workspace, token);
                WebRequire(grant.WorkspaceId == workspace && grant.OpenId == q.account,
                    "The TikTok account changed.");
                var service = new TikTokPublishingService(workspace, q.account,
                    new MetaBrokerHttpTransport(), new TikTokBinaryTransport());
                TikTokCreatorInfo creator = await service.QueryCreatorAsync(grant, token);
                // The creator info must name the same account and list the chosen privacy level
                // among its options.
                WebRequire(creator.OpenId == q.account && creator.PrivacyOptions.Contains(q.privacy),
                    "This privacy choice is unavailable for this TikTok account.");
                // The duration comes from the prepared TikTok source, read on the UI thread; a
                // source that is not ready reports 0, which the check below rejects. Unwrap turns
                // the dispatched Task<double> into the awaited double.
                double duration = await Dispatcher.InvokeAsync(() => TikTokSourceDuration(v, token)).Task.Unwrap();
                // Example: with a limit of 600 seconds, 0 and 601 both fail, and 600 passes.
                WebRequire(duration > 0 && duration <= creator.MaxDurationSeconds,
                    "The video exceeds the TikTok account’s duration limit.");
                var repo = new TikTokLocalJobRepository(
                    System.IO.Path.Combine(Store.DataDirectory, "tiktok-local-jobs"));
                // Comments, duets and stitches are always disabled. For an immediate post the
                // target is the current time rather than q.target.
                var request = new TikTokPostRequest
                {
                    OperationId = operation,
                    WorkspaceId = workspace,
                    OpenId = q.account,
                    Source = v,
                    Caption = StudioCaption(v, true, "TikTok"),
                    PrivacyLevel = q.privacy,
                    DisableComment = true,
                    DisableDuet = true,
                    DisableStitch = true,
                    AiGenerated = v.AiGenerated,
                    CommercialContentReviewed = true,
                    MusicUsageConfirmed = q.music,
                    ExplicitPostingConsent = q.reviewed,
                    CapacityReviewConfirmed = q.reviewed,
                    DuplicateReviewConfirmed = q.reviewed,
                    ApplicationSchedulingAcknowledged = q.reviewed,
                    PublishNow = publishNow,
                    DurationSeconds = duration,
                    TargetUtc = publishNow ? DateTime.UtcNow : scheduled
                };
                repo.Queue(request, DateTime.UtcNow, timeZone);
                return "Queued in MM";
            }
            // Any platform other than the four handled here fails at this guard.
            WebRequire(q.platform == "Facebook", "Choose a supported platform.");
            MetaPageGrant grantFacebook = await WebMeta(workspace)
                .GetFacebookPublishingGrantAsync(workspace, token);
            // The Page grant must match the selected Page and allow content creation.
            WebRequire(grantFacebook.PageId == q.account && grantFacebook.HasContentCreationAccess,
                "The selected Facebook Page cannot publish.");
            // This Page's existing Facebook items are passed to the review as known facts. A
            // published time is known only for published items, and it is taken from the
            // scheduled time.
            List<UploadExistingFact> facts = WorkspaceScheduleReader.Read(workspace, timeZone).Items
                .Where(x => x.AccountId == q.account && x.Platform == "Facebook")
                .Select(x => new UploadExistingFact
                {
                    Platform = x.Platform,
                    AccountId = x.AccountId,
                    WorkspaceId = workspace,
                    Status = x.Status,
                    ScheduledUtc = x.ScheduledUtc,
                    PublishedUtc = x.Status == "Published" ? x.ScheduledUtc : null,
                    ObservedUtc = x.ObservedUtc
                }).ToList();
            // LocalTarget is the scheduled UTC time shown in the workspace time zone. For example,
            // 14:30 UTC becomes 16:30 in a zone two hours ahead. FindSystemTimeZoneById throws if
            // the stored id is unknown.
            var review = new FacebookPublishReviewInput
            {
                WorkspaceId = workspace,
                PageId = q.account,
                PublishingAuthorized = true,
                PublishNow = publishNow,
                Source = v,
                SourceCurrent = true,
                LocalTarget = TimeZoneInfo.ConvertTimeFromUtc(scheduled,
                    TimeZoneInfo.FindSystemTimeZoneById(timeZone)).ToString("yyyy-MM-dd HH:mm"),
                TimeZoneId = timeZone,
                NowUtc = DateTime.UtcNow,
                Title = v.Title,
                Caption = StudioCaption(v, false, "Facebook"),
                DisclosureReviewed = q.reviewed,
                ManualQueueReviewed = q.reviewed,
                KnownFacts = facts
            };
            // The rules return an allowed flag, the reasons used as the failure message, and the
            // target they resolved.
            FacebookPublishReviewResult eligibleFacebook =
                FacebookPublishingFormRules.Review(review);
            // For a scheduled post, the target resolved by the review must equal the requested
            // time exactly.
            WebRequire(eligibleFacebook.Allowed && (publishNow ||
                                                    eligibleFacebook.TargetUtc == scheduled),
                string.Join(" ", eligibleFacebook.Reasons));
            MetaPublishingJournal journal = FacebookJournal();
            // A pending journal operation for the same Page, hash and length stops a second one.
            WebRequire(journal.GetPendingForSource(workspace, q.account, v.Hash, v.Length) == null,
                "Review the existing Facebook operation in MM.");
            // The job is created in the journal first, so the coordinator can find it by its
            // operation id.
            MetaPublishingJob job = journal.Create(workspace, q.account, v, scheduled,
                StudioCaption(v, false, "Facebook"), v.Title, v.AiGenerated,
                publishNow);
            // If the workspace has no saved config, the bundled Meta config is used.
            MetaBrokerConfig configFacebook = MetaConnectionSettings.LoadConfig(workspace)
                                       ?? ProductConnections.Bundled.Meta;
            var reelService = new MetaReelPublishingService(
                new MetaBrokerHttpTransport(), new MetaBinaryUploadTransport(),
                configFacebook.GraphVersion, workspace);
            // The coordinator advances the journaled job with the reel service and returns the job
            // record, which is checked below.
            MetaPublishingJob advancedFacebook = await new MetaPublishingCoordinator(journal, reelService)
                .AdvanceAsync(workspace, q.account, job.OperationId, grantFacebook, token);
            // Delivery is accepted only when the job repeats the workspace, Page, hash and mode,
            // and a scheduled job keeps the exact target. Its state must read "Verified published"
            // or "Verified scheduled" to match the mode. It must also carry a verified time and a
            // video id.
            if (advancedFacebook == null || advancedFacebook.WorkspaceId != workspace ||
                advancedFacebook.PageId != q.account || advancedFacebook.SourceHash != v.Hash ||
                advancedFacebook.PublishNow != publishNow ||
                (!publishNow && advancedFacebook.TargetUtc != scheduled) ||
                advancedFacebook.State != (publishNow ? "Verified published" : "Verified scheduled") ||
                !advancedFacebook.VerifiedUtc.HasValue ||
                string.IsNullOrEmpty(advancedFacebook.VideoId))
                return "Check delivery";
            // Only scheduled posts are recorded here, using the job's verified time.
            if (!publishNow)
                RememberSyncFacebook(workspace, v, advancedFacebook, grantFacebook, advancedFacebook.VerifiedUtc.Value);
            return publishNow ? "Published" : "Scheduled";
        }
    }
}
