/*
 * Opens a publishing review for one video on one platform at a chosen calendar time, once the slot
 * is checked for conflicts. The method may first wait out a running operation. It then turns the
 * local target into UTC with the workspace time zone. Next it reads the workspace schedule off the
 * UI thread and checks each entry at that exact instant to see whether it is the same video.
 * Because it awaits several times, it rechecks workspace == Wid after the awaits and returns
 * quietly if the active workspace changed. visualReviewOpening blocks re-entry, and any thrown
 * message becomes the board's slot outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        async Task OpenVisualReviewCoreAsync(
            string workspace,
            string videoId,
            string platform,
            DateTime targetLocal,
            bool requirePlan)
        {
            // When board scheduling calls this while busy, it polls every 150 ms for up to 45 s
            // instead of refusing at once. The loop also ends early if the workspace changes or
            // the window unloads.
            if (boardSchedulingSelection && busy && workspace == Wid)
            {
                BoardNotice("Waiting to open " + platform + "…");
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (busy && workspace == Wid && IsLoaded &&
                       watch.Elapsed < TimeSpan.FromSeconds(45))
                    await Task.Delay(150);
                // Still busy after the timeout, so it records the outcome and gives up. If the
                // workspace changed instead, control falls through and the guard below returns.
                if (busy && workspace == Wid && IsLoaded)
                {
                    boardSlotOutcome = platform +
                        " review is waiting for another operation. Try again when it finishes.";
                    BoardNotice(boardSlotOutcome);
                    return;
                }
                if (!IsLoaded) return;
            }
            // This guard runs even after waiting, so demo mode, an already opening review or a
            // switched workspace all end silently.
            if (busy || demo || visualReviewOpening || workspace != Wid)
                return;
            // The flag is set before the first await, so a second call arriving during the awaits
            // below stops at the guard. The finally block clears it on every exit.
            visualReviewOpening = true;
            try
            {
                // Single throws if the video is missing or duplicated in this workspace, and the
                // catch turns that into an attention message.
                var source = Videos.Single(x => x.Id == videoId &&
                    x.WorkspaceId == workspace);
                var zone = state.SettingsFor(workspace).TimeZoneId;
                // Comparison is done in UTC, so a local time that converts to a past instant
                // throws "Choose a future time."
                var target = VisualTargetUtc(targetLocal, zone);
                if (target <= DateTime.UtcNow)
                    throw new InvalidOperationException("Choose a future time.");
                // With requirePlan, the saved row must match platform, video, a live status and
                // the same UTC instant. Without it, row stays null and the null-conditional checks
                // below pass.
                var row = requirePlan
                    ? Posts.FirstOrDefault(p => p.Platform == platform &&
                        p.VideoId == videoId && p.Status != "Deleted" &&
                        p.Status != "Cancelled" && Engine.ToUtc(p.LocalTime,
                        p.TimeZoneId) == target)
                    : null;
                // Another reservation on an unplanned slot only produces a warning and does not
                // block.
                if (!requirePlan && BoardSlotHold(platform, targetLocal) != null)
                    BoardNotice(platform + " has another reservation. Review the selected release time.");
                if (requirePlan && row == null)
                    throw new InvalidOperationException("The saved calendar entry changed. Reopen it.");
                // A row that is verified or has a remote id already points at a platform post, so
                // a second review from the calendar is refused.
                if (row?.Verified == true || !string.IsNullOrWhiteSpace(row?.RemoteId))
                    throw new InvalidOperationException(
                        "This calendar row already references a platform post. Open that post to review its time.");
                // The state snapshot is taken on the UI thread before Task.Run, so the background
                // link resolution below works against one fixed copy.
                var snapshot = VisualStateSnapshot();
                var view = await Task.Run(() => WorkspaceScheduleReader.Read(workspace, zone));
                if (workspace != Wid) return;
                // Only "could not be read" issues that concern this platform count. One about
                // app-scheduled jobs blocks the review, while any other only warns.
                var issue = view.Issues.FirstOrDefault(x =>
                    x.IndexOf("could not be read", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (x.StartsWith(platform, StringComparison.OrdinalIgnoreCase) ||
                    ScheduleConformanceReader.AffectsSchedule(x, platform)));
                if (issue?.IndexOf("app-scheduled jobs",
                    StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new InvalidOperationException("Midnight couldn’t read the " +
                        platform + " releases saved on this PC. Review the " +
                        "existing jobs before adding another release.");
                if (issue != null) BoardNotice(
                    "Calendar details are incomplete. You can continue reviewing this video.");
                // Each entry on this platform at exactly the target UTC instant is checked for
                // being this video. The first test is the observation key "source-sha256:" plus
                // the hash. Failing that, YouTube resolves remote source links and needs both id
                // and hash to match, and other platforms resolve the native source and compare the
                // hash only.
                foreach (var existing in view.Items.Where(x =>
                    x.Platform == platform && x.ScheduledUtc == target))
                {
                    var same = existing.ObservationKey ==
                        "source-sha256:" + source.Hash;
                    if (!same && platform == "YouTube")
                    {
                        var linked = await Task.Run(() => RemoteSourceLinks.Resolve(
                            snapshot, workspace,
                            existing.AccountId, existing.RemoteId));
                        same = linked != null && linked.Id == source.Id &&
                            linked.Hash == source.Hash;
                    }
                    else if (!same)
                    {
                        var native = await ResolveNativeSource(workspace, platform,
                            existing.AccountId, existing.RemoteId,
                            existing.ObservationKey);
                        same = native != null && native.Hash == source.Hash;
                    }
                    if (workspace != Wid) return;
                    // A matching local app job refreshes the saved schedule first, then throws so
                    // the message can say the calendar was refreshed.
                    if (same && existing.Provenance == "app-job")
                    {
                        RefreshSavedAppSchedule(workspace);
                        throw new InvalidOperationException("Midnight already has a saved " +
                            platform + " job for " +
                            targetLocal.ToString("ddd, MMM d · h:mm tt") + " " +
                            FriendlyZone() + ". Status: " + existing.Status +
                            ". The calendar has been refreshed. This is a local app job, " +
                            "not a platform-confirmed post.");
                    }
                    if (same) throw new InvalidOperationException(
                        platform + " already has this video at the selected time. " +
                        "Open its saved post to review.");
                    // A different video at the same time only warns, and the loop continues.
                    BoardNotice(platform + " also has another entry at this time.");
                }
                // Metadata verification runs off the UI thread, and any exception it raises lands
                // in the catch below.
                await Task.Run(() => AutoMetadataReviewStore.Verify(source));
                // After the awaits, the saved row is found again by id under the original
                // conditions, so an edit made meanwhile ends the review silently. The && groups
                // before ||, so the row check applies only with requirePlan.
                if (workspace != Wid || requirePlan && !Posts.Any(p => p.Id == row.Id &&
                    p.VideoId == videoId && p.Platform == platform &&
                    p.Status != "Deleted" && p.Status != "Cancelled" &&
                    !p.Verified && string.IsNullOrWhiteSpace(p.RemoteId) &&
                    Engine.ToUtc(p.LocalTime, p.TimeZoneId) == target)) return;
                if (platform == "YouTube")
                {
                    if (workspace != Wid) return;
                    // A matching video is searched for only when the cached identity belongs to
                    // this workspace. It must be public, still available, on the connected channel
                    // and linked to this source by id and hash.
                    var cache = AccountConnections.GetCachedYouTubeSnapshot(workspace);
                    RemoteVideo existing = null;
                    if (cache.Identity?.WorkspaceId == workspace)
                        existing = await Task.Run(() => cache.Videos.Where(x =>
                            x.ChannelId == cache.Identity.ChannelId &&
                            !x.UnavailableOnLastSync &&
                            x.PrivacyStatus == "public").FirstOrDefault(x =>
                            {
                                var linked = RemoteSourceLinks.ResolveForSource(snapshot,
                                    workspace, x.ChannelId, x.Id, source);
                                return linked != null && linked.Id == videoId &&
                                    linked.Hash == source.Hash;
                            }));
                    if (workspace != Wid) return;
                    // With no cached identity for this workspace, the dialog opens with no
                    // pending-upload or auto-upload handling.
                    if (cache.Identity?.WorkspaceId != workspace)
                    {
                        await PublishYouTubeDialogCore(source, existing, target, false, false);
                        return;
                    }
                    // A pending upload is looked up by channel and source hash.
                    var recovery = AccountConnections.GetPendingUpload(
                        workspace, cache.Identity.ChannelId, source.Hash);
                    var settings = state.SettingsFor(workspace);
                    // A direct upload skips the dialog only for an unplanned slot. It also needs
                    // no existing or pending upload, saved auto-publish defaults, a matching
                    // AI-generated flag, and permission to schedule.
                    if (!requirePlan && existing == null && recovery == null &&
                        settings.AutoPublishDefaultsSet &&
                        settings.AutoPublishAiGenerated == source.AiGenerated &&
                        AccountConnections.CanScheduleYouTube(workspace))
                    {
                        // Each request gets a fresh operation id, and the tags are copied into a
                        // new list so the source's list is not shared.
                        var request = new YouTubeUploadRequest
                        {
                            OperationId = Guid.NewGuid().ToString("N"),
                            WorkspaceId = workspace,
                            ChannelId = cache.Identity.ChannelId,
                            SourcePath = source.Path,
                            SourceHash = source.Hash,
                            SourceLength = source.Length,
                            Title = DisplayTitle(source),
                            Description = source.Caption ?? "",
                            PublishAtUtc = target,
                            MadeForKids = settings.AutoPublishMadeForKids,
                            AiGenerated = source.AiGenerated,
                            Tags = new List<string>(source.SeoTags ?? new List<string>())
                        };
                        Upload(source, request,
                            settings.AutoPublishAllowUnlinked, false);
                        return;
                    }
                    // A pending upload that is not yet verified as the found video takes this
                    // path. If its stored request is gone or aims at another time, the dialog
                    // opens without the existing video; otherwise it opens with it.
                    if (recovery != null && (existing == null ||
                        !recovery.Verified || recovery.RemoteId != existing.Id))
                    {
                        var request = AccountConnections.GetYouTubeUploadRequest(
                            workspace, recovery.OperationId);
                        if (request == null || request.PublishAtUtc != target)
                            await PublishYouTubeDialogCore(source, null, target, false, false);
                        else await PublishYouTubeDialogCore(source, existing, target, false, false);
                        return;
                    }
                    await PublishYouTubeDialogCore(source, existing, target, false, false);
                }
                else if (platform == "Instagram") OpenInstagramScheduling(source, false, target);
                else if (platform == "Facebook") await OpenFacebookPublishingCore(source, target, false);
                else if (platform == "TikTok") await QueryReviewedTikTokCreator(source, target, false, null);
                else throw new InvalidOperationException("Choose a supported platform.");
            }
            catch (Exception ex)
            {
                // Every failure in the try, including the validation throws above, is reported
                // both on the board and through the publishing attention channel.
                boardSlotOutcome = platform + " schedule needs attention. " + ex.Message;
                BoardNotice(boardSlotOutcome);
                PublishingAttention(this, platform, "Calendar publishing review", ex.Message);
            }
            finally { visualReviewOpening = false; }
        }
    }
}
