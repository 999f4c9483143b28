/*
 * Schedules one saved shared batch from a reviewed YouTube source onto Facebook and Instagram
 * destinations for the current workspace. The method wraps the work in MetaOperation and gives
 * SharedBatchCoordinator.RunAsync a per-destination callback. That callback re-checks the
 * workspace, the Meta identity, the YouTube source and release, a fresh Meta read, existing copies
 * and daily capacity, and only then acts. Instagram destinations become locally stored app jobs.
 * Facebook destinations go through the publishing journal and coordinator, are bound to the source
 * hash and are saved as a native schedule observation. The callback returns a SharedBatchOutcome
 * whose State is AlreadyCovered, Blocked, AppScheduled, NeedsVerification or Confirmed, or it
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        // Shared batch scheduling copies one reviewed YouTube source to the reviewed Meta destinations. Every
        // destination re-verifies account, source and release before anything is transferred or queued.
        async Task AwaitSharedMetaBatchAsync(SharedPublishingBatch plan) {
            // The workspace is captured once, so every later check compares against the creator
            // the run started with.
            string workspace = Wid;
            // The method does nothing in demo mode, while another operation is busy, or when the
            // plan belongs to a different workspace.
            if (demo || busy || plan.WorkspaceId != workspace) return;
            await MetaOperation("Scheduling shared destinations", "Facebook transfers are verified against their future targets. Instagram jobs are saved locally; no immediate publication is sent.", async delegate(CancellationToken ct) {
                var client = MetaClient();
                var config = MetaConfig();
                var coordinator = new SharedBatchCoordinator(SharedBatches());
                // The callback receives the plan p, the reviewed row, the destination d and a
                // token. Each return copies the destination's platform, account, source hash and
                // target into the outcome, and an exception stops work for that destination.
                return await coordinator.RunAsync(workspace, plan.Id, async (p, row, d, token) => {
                    token.ThrowIfCancellationRequested();
                    // Wid is read again on every call, so switching creators mid-run stops the
                    // remaining destinations.
                    if (Wid != workspace) throw new InvalidOperationException("The creator changed.");
                    var expectedIdentity = MetaIdentity();
                    // Facebook destinations are compared with PageId and all others with
                    // InstagramId. A missing identity also throws.
                    if (expectedIdentity == null || (d.Platform == "Facebook" ? expectedIdentity.PageId : expectedIdentity.InstagramId) != d.AccountId)
                        throw new InvalidOperationException("The destination identity changed.");
                    AutoMetadataReviewStore.Verify(row.Source);
                    // Syncing first makes the cached video list read on the next lines reflect the
                    // channel's current state.
                    await AccountConnections.SyncYouTubeAsync(workspace, token);
                    AccountIdentity youTube = AccountConnections.GetIdentity(workspace, "YouTube");
                    RemoteVideo actualYouTube = AccountConnections.GetCachedYouTubeVideos(workspace).SingleOrDefault(v => v.Id == row.YouTubeId);
                    Video sourceLink = RemoteSourceLinks.Resolve(state, workspace, p.ChannelId, row.YouTubeId);
                    // The video must still be private and processed, with a publish time exactly
                    // equal to the target. Its title must match and its tags must match in the
                    // same order, with null tags treated as empty. The description must match
                    // either as-is or in its Facebook caption form, and the resolved source link
                    // must carry the reviewed id and hash.
                    if (youTube == null || youTube.ChannelId != p.ChannelId || actualYouTube == null || actualYouTube.PrivacyStatus != "private" || actualYouTube.UploadStatus != "processed" || actualYouTube.PublishAtUtc != row.TargetUtc || actualYouTube.Title != row.Title || ((actualYouTube.Description ?? "") != row.Caption && Video.PlatformCaption(actualYouTube.Description, "Facebook") != row.Caption) || !(actualYouTube.Tags ?? new List<string>()).SequenceEqual(row.Tags) || sourceLink == null || sourceLink.Id != row.Source.Id || sourceLink.Hash != row.Source.Hash) throw new InvalidOperationException("The exact YouTube source, metadata or release changed after review.");
                    MetaReadSnapshot snapshot = await client.ReadAsync(workspace, token);
                    // Both the Page id and the Instagram id must match the reviewed identity,
                    // whichever platform this destination uses.
                    if (snapshot == null || snapshot.Identity == null || snapshot.Identity.PageId != expectedIdentity.PageId || snapshot.Identity.InstagramId != expectedIdentity.InstagramId)
                        throw new InvalidOperationException("The refreshed Meta accounts differ from the reviewed destinations.");
                    // The fresh read is saved only after it passed the identity check.
                    client.SaveCurrentRead(workspace, snapshot);
                    InboxCoverageCacheReader cacheReader = new InboxCoverageCacheReader(Store.DataDirectory);
                    // A copy counts as matching by the exact source id and hash (any case).
                    InboxVideoCoverage coverage = cacheReader.Read(state, workspace, new[] { d.Platform }).FirstOrDefault(v => {
                        return v.VideoId == row.Source.Id && string.Equals(v.SourceHash, row.Source.Hash, StringComparison.OrdinalIgnoreCase);
                    });
                    // A missing coverage entry leaves covered null, so the run continues to the
                    // capacity check.
                    InboxPlatformCoverage covered = coverage == null ? null : coverage.Platforms.FirstOrDefault(v => {
                        // Only a Scheduled or Published copy on this exact account counts.
                        return string.Equals(v.Platform, d.Platform, StringComparison.Ordinal) && v.AccountId == d.AccountId &&
                            (v.Status == "Scheduled" || v.Status == "Published");
                    });
                    // The first known remote id is reported, or null when the copy lists none.
                    if (covered != null) return new SharedBatchOutcome { WorkspaceId = workspace, Platform = d.Platform, AccountId = d.AccountId, SourceHash = row.Source.Hash, TargetUtc = row.TargetUtc, State = "AlreadyCovered", RemoteId = (covered.RemoteIds ?? new List<string>()).FirstOrDefault(), Message = "Fresh source matching found an existing destination copy. No duplicate upload sent." };
                    // Only YouTube schedules observed for the plan's channel count toward
                    // capacity.
                    List<ImportedSchedule> observed = ImportedSchedules().Where(v => v.Platform == "YouTube" && v.AccountId == p.ChannelId).ToList();
                    // An unknown TimeZoneId makes this call throw, which ends this destination.
                    TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(p.TimeZoneId);
                    // The target's local calendar day decides which schedules compete. For
                    // example, a late-evening UTC target in a zone ahead of UTC falls on the next
                    // local day.
                    DateTime day = TimeZoneInfo.ConvertTimeFromUtc(row.TargetUtc, zone).Date;
                    // Only future entries with a time are kept, because a null Utc fails the
                    // comparison before Value is read. Entries are deduplicated by Id, or by
                    // ObservationKey when Id is empty, so one release observed twice counts once.
                    List<ImportedSchedule> imported = observed.Where(v => v.Utc > DateTime.UtcNow && string.Equals(TimeZoneInfo.ConvertTimeFromUtc(v.Utc.Value, zone).Date.ToString("yyyy-MM-dd"), day.ToString("yyyy-MM-dd"), StringComparison.Ordinal)).GroupBy(v => string.IsNullOrEmpty(v.Id) ? v.ObservationKey : v.Id).Select(g => g.First()).ToList();
                    // Two distinct releases on that local day, or any entry reporting a capacity
                    // limit in either spelling, block the destination.
                    if (imported.Count >= 2 || imported.Any(v => v.Status == "Capacity limit" || v.Status == "capacity-limit")) return new SharedBatchOutcome { WorkspaceId = workspace, Platform = d.Platform, AccountId = d.AccountId, SourceHash = row.Source.Hash, TargetUtc = row.TargetUtc, State = "Blocked", Message = "Observed native or app-managed releases already occupy this time or daily capacity. No upload sent." };
                    if (d.Platform == "Instagram") {
                        InstagramPublishingGrant grant = await client.GetInstagramPublishingGrantAsync(workspace, token);
                        // The consent grant must belong to the exact Instagram account under
                        // review.
                        if (grant.InstagramId != d.AccountId) throw new InvalidOperationException("Instagram consent returned another account.");
                        // An existing job with the same account, operation id, source hash, target
                        // and SharedInstagramCaption-formatted caption is reused, which keeps
                        // reruns from queueing a second job.
                        InstagramLocalJob existing = InstagramJobs().Read(workspace).FirstOrDefault(j => j.Request != null && j.Request.InstagramId == d.AccountId && j.Request.OperationId == d.Id && j.Request.Source.Hash == row.Source.Hash && j.Request.TargetUtc == row.TargetUtc && string.Equals(j.Request.Caption, SharedInstagramCaption(row.InstagramCaption ?? row.Caption, row.Source.AiGenerated), StringComparison.Ordinal));
                        // A reused job reports AppScheduled only when its status is AppScheduled.
                        // Any other status becomes NeedsVerification.
                        if (existing != null) return new SharedBatchOutcome { WorkspaceId = workspace, Platform = d.Platform, AccountId = d.AccountId, SourceHash = row.Source.Hash, TargetUtc = row.TargetUtc, State = existing.Status == "AppScheduled" && existing.Request.TargetUtc == row.TargetUtc ? "AppScheduled" : "NeedsVerification", OperationId = existing.Request.OperationId, RemoteId = existing.RemoteId, Message = "An existing exact-source Instagram operation was retained; no second job created." };
                        // The Instagram caption falls back to the shared caption. Both review
                        // flags come from NativeCapacityReviewed, and the source is copied through
                        // CopyReviewSource.
                        var request = new InstagramJobRequest { OperationId = d.Id, WorkspaceId = workspace, InstagramId = d.AccountId, Source = CopyReviewSource(row.Source), TargetUtc = row.TargetUtc, Caption = row.InstagramCaption ?? row.Caption, AiGenerated = row.Source.AiGenerated, DuplicateReviewConfirmed = p.NativeCapacityReviewed, CapacityReviewConfirmed = p.NativeCapacityReviewed, ApplicationSchedulingAcknowledged = p.AppSchedulingAcknowledged };
                        // The queue receives the current time, the plan's zone and whether a
                        // standalone Instagram connection exists for the workspace.
                        InstagramLocalJob queued = InstagramJobs().QueueForConnection(request, DateTime.UtcNow, p.TimeZoneId, client.HasStandaloneInstagram(workspace));
                        return new SharedBatchOutcome { WorkspaceId = workspace, Platform = d.Platform, AccountId = d.AccountId, SourceHash = row.Source.Hash, TargetUtc = row.TargetUtc, State = "AppScheduled", OperationId = queued.Request.OperationId, Message = "Durable Instagram app job saved. Native publication is pending until release time." };
                    }
                    MetaPageGrant grantV = await client.GetFacebookPublishingGrantAsync(workspace, token);
                    // The grant must name the destination Page before any journal entry is
                    // created.
                    if (grantV.PageId != d.AccountId) throw new InvalidOperationException("Facebook consent returned another Page.");
                    MetaPublishingJournal journal = FacebookJournal();
                    // A pending job is looked up by Page, source hash and source length.
                    MetaPublishingJob claimed = journal.GetPendingForSource(workspace, d.AccountId, row.Source.Hash, row.Source.Length);
                    // A pending job whose target, title, caption or AI flag differs is left
                    // untouched rather than overwritten.
                    if (claimed != null && (claimed.TargetUtc != row.TargetUtc || claimed.Title != row.Title || claimed.Caption != row.Caption || claimed.AiGenerated != row.Source.AiGenerated)) return new SharedBatchOutcome { WorkspaceId = workspace, Platform = d.Platform, AccountId = d.AccountId, SourceHash = row.Source.Hash, TargetUtc = row.TargetUtc, State = "NeedsVerification", OperationId = claimed.OperationId, RemoteId = claimed.VideoId, Message = "A different saved Facebook operation uses this source; it was preserved." };
                    // A matching pending job is resumed, and only when none exists is a new
                    // journal entry created.
                    MetaPublishingJob job = claimed ?? journal.Create(workspace, d.AccountId, row.Source, row.TargetUtc, row.Caption, row.Title, row.Source.AiGenerated, false, null, null);
                    // A job needing reconciliation is never advanced again, so a request whose
                    // remote effect is unknown is not repeated.
                    if (job.State == "Needs reconciliation") return new SharedBatchOutcome { WorkspaceId = workspace, Platform = d.Platform, AccountId = d.AccountId, SourceHash = row.Source.Hash, TargetUtc = row.TargetUtc, State = "NeedsVerification", OperationId = job.OperationId, RemoteId = job.VideoId, Message = "The prior Facebook request needs reconciliation; it will not be repeated." };
                    MetaReelPublishingService worker = new MetaReelPublishingService(new MetaBrokerHttpTransport(), new MetaBinaryUploadTransport(), config.GraphVersion, workspace);
                    // Only the "Verified scheduled" state counts as success. Every other state
                    // returns NeedsVerification with whatever operation and video ids the job
                    // holds.
                    MetaPublishingJob result = await new MetaPublishingCoordinator(journal, worker).AdvanceAsync(workspace, d.AccountId, job.OperationId, grantV, token);
                    if (result.State != "Verified scheduled") return new SharedBatchOutcome { WorkspaceId = workspace, Platform = d.Platform, AccountId = d.AccountId, SourceHash = row.Source.Hash, TargetUtc = row.TargetUtc, State = "NeedsVerification", OperationId = result.OperationId, RemoteId = result.VideoId, Message = "Facebook has not confirmed this exact future target." };
                    // Link the copy by the exact stored source hash.
                    NativeMediaGroups.Bind(workspace, "source-sha256:" + row.Source.Hash, new[] { new MediaGroupMember { Platform = "Facebook", AccountId = d.AccountId, RemoteId = result.VideoId, SourceHash = row.Source.Hash } }, "Shared batch exact-source transfer and future target readback.");
                    // Metadata confirmation is not a native Schedule observation. Never fabricate peer rows.
                    NativeScheduleBatch native = new NativeScheduleBatch { WorkspaceId = workspace, Platform = "Facebook", AccountId = d.AccountId, AccountName = expectedIdentity.PageName, ObservedUtc = result.VerifiedUtc.Value, Provenance = "platform-api", Complete = false, Items = new List<NativeScheduledItem> { new NativeScheduledItem { RemoteId = result.VideoId, SourceIdentityKind = "platform-id", Title = result.Title, Status = "Scheduled", ScheduledUtc = result.TargetUtc, ObservedUtc = result.VerifiedUtc.Value, Provenance = "platform-api" } } };
                    // The saved observation holds only this one verified item and is marked
                    // incomplete.
                    NativeScheduleObservations.Save(native);
                    return new SharedBatchOutcome { WorkspaceId = workspace, Platform = d.Platform, AccountId = d.AccountId, SourceHash = row.Source.Hash, TargetUtc = row.TargetUtc, State = "Confirmed", OperationId = result.OperationId, RemoteId = result.VideoId, Message = "Facebook confirmed the exact future target." };
                }, ct);
            });
            // The saved schedule and batch view are refreshed only if the user is still on the
            // same workspace after the operation.
            if (Wid == workspace) { RefreshSavedAppSchedule(workspace); ShowSharedMetaBatch(SharedBatches().Load(workspace, plan.Id)); }
        }
    }
}
