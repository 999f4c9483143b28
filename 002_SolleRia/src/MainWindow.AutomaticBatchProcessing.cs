/*
 * Plans and runs an automatic YouTube publishing batch for a set of selected videos. StartAsync
 * runs PlanAndPersistAsync inside MetaOperation, which syncs the channel, screens out sources with
 * earlier uploads, builds a plan through BatchPublishingPlanner and stores it; the reloaded plan
 * then goes to RunAutomaticBatch. ProcessAutomaticBatchAsync walks the plan's items in order,
 * reloading each from the repository, running a paid AI review for queued items, checking
 * eligibility, uploading, polling YouTube while it processes and recording the verified schedule.
 * The repository holds each item's state, so a later run resumes from what was saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Returns false when planning produced no plan or the active workspace changed while
        /// planning ran; otherwise returns the result of RunAutomaticBatch for the stored plan.
        /// </summary>
        public async Task<bool> StartAsync(List<Video> selected, string channel, Settings approvedSettings, bool showResult)
        {
            // The workspace is captured before the await so a switch of Wid during planning is
            // caught below and the plan is never run under a different workspace.
            string workspace = Wid;
            Settings settings = approvedSettings;
            BatchPublishingPlan plan = await MetaOperation<BatchPublishingPlan>("Preparing automatic batch", "Checking current schedules, known source duplicates and safe dates before any paid AI review.", (CancellationToken token) => PlanAndPersistAsync(selected, workspace, channel, settings, token), null, null, null);
            if (plan == null || Wid != workspace)
            {
                return false;
            }
            return await RunAutomaticBatch(plan, approvedSettings, false, showResult);
        }

        private async Task<BatchPublishingPlan> PlanAndPersistAsync(List<Video> selected, string workspace, string channel, Settings settings, CancellationToken token)
        {
            // Syncing first means the pending uploads and publishing facts read below reflect the
            // channel's current remote state.
            await AccountConnections.SyncYouTubeAsync(workspace, token);
            bool sourceCoverageComplete;
            // The out flag reports whether source associations are fully known and is passed on as
            // SourceAssociationCoverageComplete.
            List<UploadExistingFact> existing_facts = PublishingFacts(workspace, channel, out sourceCoverageComplete);
            AccountIdentity identity = AccountConnections.GetIdentity(workspace, "YouTube");
            List<Video> candidates = new List<Video>();
            List<string> pending_notes = new List<string>();
            foreach (Video item in selected)
            {
                YouTubeUploadResult pending_upload = AccountConnections.GetPendingUpload(workspace, channel, item.Hash);
                // A source with no pending upload becomes a candidate; one whose pending upload is
                // verified and Scheduled is skipped with a note; any other pending upload throws,
                // so no plan is created or stored.
                if (pending_upload == null)
                {
                    candidates.Add(item);
                }
                else
                {
                    if (pending_upload.Verified && pending_upload.Status == "Scheduled")
                    {
                        // The title falls back to the file name when it is null.
                        pending_notes.Add((item.Title ?? item.Name) + ": skipped because this source already has a confirmed upload operation.");
                        continue;
                    }
                    throw new InvalidOperationException("An earlier upload of " + (item.Title ?? item.Name) + " needs verification. Resolve it through this video’s YouTube screen before starting another batch.");
                }
            }
            BatchStartInput input = new BatchStartInput
            {
                WorkspaceId = workspace,
                ChannelId = channel,
                SourceCandidates = candidates,
                ExistingFacts = existing_facts,
                QueueComplete = AccountConnections.IsYouTubeCacheComplete(workspace),
                QueueObservedUtc = identity.LastSyncUtc,
                IdentityCurrent = identity.ChannelId == channel,
                NowUtc = DateTime.UtcNow,
                TimeZoneId = settings.TimeZoneId,
                Slots = settings.Slots,
                MaxPerDay = Math.Min(2, settings.MaxPerDay),
                Days = 30,
                MadeForKids = settings.AutoPublishMadeForKids,
                AudienceAuthorized = true,
                AiGeneratedDefault = settings.AutoPublishAiGenerated,
                AiDisclosureAuthorized = true,
                DuplicateReviewConfirmed = settings.AutoPublishAllowUnlinked,
                SourceAssociationCoverageComplete = sourceCoverageComplete
            };
            input.Platforms = new List<string> { "YouTube" };
            BatchPublishingPlan plan = BatchPublishingPlanner.Create(input);
            // Notes for skipped sources are added after planning so they travel with the stored
            // plan.
            plan.Notes.AddRange(pending_notes);
            // The plan is stored and then reloaded so the caller works with the persisted form,
            // not the in-memory one.
            BatchStore().Create(plan);
            return BatchStore().Load(workspace, plan.Id);
        }

        private async Task<BatchPublishingPlan> ProcessAutomaticBatchAsync(string workspace, Settings settings, BatchRepository repo, BatchPublishingPlan plan, bool resumeSafe, CancellationToken token, Action<string, int> showProgress)
        {
            // Counts items already scheduled or newly scheduled in this run; it is the progress
            // figure passed to showProgress.
            int completed = 0;
            foreach (BatchPublishingItem item in plan.Items)
            {
                token.ThrowIfCancellationRequested();
                // Each item is reloaded from the repository so states written by earlier
                // iterations or earlier runs are seen instead of the plan.Items snapshot.
                BatchPublishingItem current = repo.Load(workspace, plan.Id).Items.First((BatchPublishingItem i) => i.Id == item.Id);
                if (current.State == "Scheduled")
                {
                    completed++;
                    continue;
                }
                // An item needing attention halts the run unless resumeSafe is set, in which case
                // it is skipped and later items proceed.
                if (current.State == "NeedsAttention")
                {
                    if (!resumeSafe)
                    {
                        break;
                    }
                    continue;
                }
                // The source must still match workspace, id and content hash; an edited file no
                // longer matches and is treated as changed.
                Video source = state.Videos.FirstOrDefault((Video v) => v.WorkspaceId == workspace && v.Id == current.SourceVideoId && v.Hash == current.SourceHash);
                if (source == null)
                {
                    BatchAttention(plan, current, "SourceChanged", "The selected source version changed. No upload was started.");
                    break;
                }
                // Tracks the step in progress so the catch blocks can choose the matching
                // attention code.
                string stage = "Source review";
                showProgress("Reading clip frames · " + (current.Title ?? current.SourceName), completed);
                try
                {
                    // Only queued items are reviewed; items past review go straight to upload
                    // using the metadata already stored.
                    if (current.State == "Queued")
                    {
                        // A copy carrying the item's AiGenerated value is reviewed, so the real
                        // source changes only after the review succeeds.
                        Video reviewSource = new Video
                        {
                            CreatorDescription = source.CreatorDescription,
                            Id = source.Id,
                            WorkspaceId = workspace,
                            Path = source.Path,
                            Name = source.Name,
                            Title = source.Title,
                            Caption = source.Caption,
                            Hash = source.Hash,
                            Length = source.Length,
                            ModifiedUtc = source.ModifiedUtc,
                            NeedsReview = source.NeedsReview,
                            AiGenerated = current.AiGenerated
                        };
                        token.ThrowIfCancellationRequested();
                        stage = "AI review";
                        showProgress("Writing title, caption and tags · " + current.SourceName, completed);
                        // The paid review attempt is recorded before the call, and its id ties
                        // CompleteMetadata to that same attempt.
                        string reviewAttemptId = repo.BeginPaidReview(workspace, plan.Id, current.Id, current.SourceHash).ReviewAttemptId;
                        VideoReviewMetadata review = await ReviewSourceAsync(reviewSource, settings, token, null);
                        token.ThrowIfCancellationRequested();
                        // Rejects a review returned for another workspace, video or source version
                        // before any metadata is stored.
                        if (review.WorkspaceId != workspace || review.VideoId != source.Id || review.SourceHash != current.SourceHash)
                        {
                            throw new InvalidOperationException("The AI review does not belong to this exact source.");
                        }
                        repo.CompleteMetadata(workspace, plan.Id, current.Id, reviewAttemptId, current.SourceHash, review.Title, review.Description, review.Hashtags, review.SeoTags, review.VisualSummary, string.Join(" ", review.Limitations));
                        ApplyReviewedMetadata(source, review);
                        source.AiGenerated = current.AiGenerated;
                        Save();
                        // Reloads the item so the upload request is built from the metadata and
                        // state that CompleteMetadata just saved.
                        current = repo.Load(workspace, plan.Id).Items.First((BatchPublishingItem i) => i.Id == item.Id);
                    }
                    YouTubeUploadRequest request = BatchUploadRequest(plan, current);
                    // A fresh sync before the eligibility check lets it see schedules created
                    // since the batch was planned.
                    await AccountConnections.SyncYouTubeAsync(workspace, token);
                    UploadEligibilityResult eligibility = await Task.Run(() => CheckYouTubeUpload(source, request, plan.DuplicateReviewConfirmed, null, plan.TimeZoneId));
                    if (!eligibility.Allowed)
                    {
                        BatchAttention(plan, current, "SchedulePreflightBlocked", string.Join(" ", eligibility.Reasons));
                        break;
                    }
                    // The upload start is recorded before any bytes are sent, so an interrupted
                    // run can tell an upload may exist.
                    repo.BeginUpload(workspace, plan.Id, current.Id, current.SourceHash);
                    stage = "Upload";
                    showProgress("Uploading · " + current.Title, completed);
                    // Progress text shows a percentage capped at 100: 30 of 120 confirmed bytes
                    // shows 25%; a zero total shows "checking".
                    Progress<YouTubeUploadProgress> progress = new Progress<YouTubeUploadProgress>((YouTubeUploadProgress p) => showProgress("Uploading · " + current.Title + " · " + ((p.TotalBytes > 0) ? (Math.Min(100.0, 100.0 * p.BytesConfirmed / p.TotalBytes).ToString("0") + "%") : "checking"), completed));
                    YouTubeUploadResult upload = await AccountConnections.UploadYouTubeVideoAsync(request, token, progress);
                    int attempts = 0;
                    // Polls at most 60 times, 5 seconds apart, roughly five minutes of waiting,
                    // recording the remote id each round.
                    while (upload.Status == "Processing" && attempts < 60)
                    {
                        showProgress("YouTube is processing · " + current.Title, completed);
                        repo.MarkProcessing(workspace, plan.Id, current.Id, current.StableOperationId, upload.RemoteId);
                        await Task.Delay(5000, token);
                        upload = await AccountConnections.VerifyYouTubeUploadAsync(request, token);
                        attempts++;
                    }
                    // The outcome counts only if verified and its workspace, hash, length,
                    // observed time (which must equal the target time) and channel all match the
                    // item and plan.
                    if (!upload.Verified || upload.WorkspaceId != workspace || upload.SourceHash != current.SourceHash || upload.SourceLength != current.SourceLength || upload.ObservedUtc != current.TargetUtc || upload.ChannelId != plan.ChannelId)
                    {
                        BatchAttention(plan, current, "UploadOutcomeUnverified", upload.Message);
                        break;
                    }
                    // The schedule is recorded first, then the remote video is bound to its
                    // source.
                    repo.RecordScheduled(workspace, plan.Id, current.Id, current.StableOperationId, upload.RemoteId, upload.ObservedUtc.Value, DateTime.UtcNow);
                    RemoteSourceLinks.Bind(state, workspace, plan.ChannelId, upload.RemoteId, source.Id);
                    Log("Automatic batch: YouTube verified a saved schedule for " + current.Title + ".");
                    completed++;
                    showProgress("Verified · " + current.Title, completed);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation marks the item with an interruption code for its stage and
                    // rethrows so the caller sees the cancellation.
                    BatchAttention(plan, current, (stage == "AI review") ? "PaidReviewInterrupted" : ((stage == "Upload") ? "UploadInterrupted" : "SourceReviewInterrupted"), stage + " interrupted; verify saved work before retrying.");
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error marks the item and stops the loop, so later items are not
                    // attempted in this run.
                    BatchAttention(plan, current, (stage == "AI review") ? "PaidReviewNeedsVerification" : ((stage == "Upload") ? "UploadNeedsVerification" : "SourceReviewFailed"), ex.Message);
                    break;
                }
            }
            // A final sync refreshes cached channel data; cancellation still propagates, while
            // other sync errors are ignored so they do not hide the batch result.
            try
            {
                await AccountConnections.SyncYouTubeAsync(workspace, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
            // Returns the plan as stored, including states written during this run.
            return repo.Load(workspace, plan.Id);
        }
    }
}
