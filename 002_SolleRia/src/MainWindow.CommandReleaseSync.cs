/*
 * Builds the modal release-status dialog for pending Command Center destinations and holds the
 * checks that decide whether a destination may be scheduled or counted as delivered.
 * ShowCommandReleaseRecovery lists the rows grouped by source video. Its buttons change the shared
 * row objects in place, call TriggerDispatch and close the dialog, so reopening it shows the new
 * state. MissingPostBlock returns null when scheduling can go ahead, or a message saying what is
 * blocking it. The small static helpers compare stored jobs, requests and receipts field by field
 * with the current source, and turn local job records into "Status · detail" strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using QRCoder;
using Threading = System.Threading.Tasks;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        void ShowCommandReleaseRecovery(IEnumerable<CommandReleaseDestination> source)
        {
            // Sorting by release time first means the groups built later appear in order of each
            // source's earliest release. GroupBy keeps the order in which each key first appears.
            var rows = source.OrderBy(r => r.TargetUtcTicks).ThenBy(r => r.VideoId).ThenBy(r => r.Platform).ToList(); var dialog = Dialog("Release status", 680, 620);
            var stack = new StackPanel();
            // An empty selection still opens the dialog, with this line and a lone Done button.
            if (rows.Count == 0) stack.Children.Add(Text("No pending destinations for this selection.", 14, Ink, false));
            // Holds the dialog's footer buttons. "Check again" is added only if some row can still
            // be checked; otherwise "Done" is added at the end.
            var actions = new List<Button>();
            // Each pending destination gets its own 30-second timeout, disposed in finally. Any
            // exception is stored on that row as recoverable and the loop moves on, so one failing
            // platform never stops the others. Rows whose source video is no longer in Videos are
            // skipped and left unchanged. The
            // action passed to RunBusy is this same button, because it is the last one added when
            // the click runs.
            if (rows.Any(r => !r.Finished && !r.RecoveryPaused && r.Status != "Scheduled in MM")) actions.Add(UiIcons.DialogAction("Check again", () => { RunBusy(async () => { foreach (var destination in rows.Where(r => { if (r.Finished || r.RecoveryPaused || r.Status == "Scheduled in MM") return false; var video = Videos.FirstOrDefault(v => string.Equals(v.Hash, r.SourceHash, StringComparison.OrdinalIgnoreCase)); return video != null; })) { var video = Videos.First(v => string.Equals(v.Hash, destination.SourceHash, StringComparison.OrdinalIgnoreCase)); var workspace = video.WorkspaceId ?? Wid; var token = new CancellationTokenSource(TimeSpan.FromSeconds(30)); try { RecordCommandDelivery(destination, await CheckDelivery(workspace, video, destination.Platform, destination.AccountId, new DateTime(destination.TargetUtcTicks, DateTimeKind.Utc), token.Token)); } catch (Exception ex) { RecordCommandDelivery(destination, "Check delivery · " + ex.Message); } finally { token.Dispose(); } } }, action: actions[actions.Count - 1]); }, true));
            // Rows are grouped by source hash, with one header per video. The lookup ignores case,
            // matching how Check again finds the video.
            foreach (var groupedSource in rows.GroupBy(r => r.SourceHash))
            {
                // A hash with no matching entry in Videos still gets a group, under "Source
                // unavailable". Later, video is null for every row in that group.
                var first = groupedSource.First(); var video = Videos.FirstOrDefault(v => string.Equals(v.Hash, first.SourceHash, StringComparison.OrdinalIgnoreCase)); var sourceHeader = Text(video == null ? "Source unavailable" : DisplayTitle(video), 14, Ink, true); sourceHeader.Margin = new Thickness(0, 8, 0, 6); stack.Children.Add(sourceHeader);
                foreach (var r in groupedSource)
                {
                    var row = new StackPanel { Margin = new Thickness(0, 2, 0, 8) };
                    var heading = new StackPanel { Orientation = Orientation.Horizontal };
                    var headingChip = PlatformChip(r.Platform); headingChip.Margin = new Thickness(0, 0, 7, 0); heading.Children.Add(headingChip);
                    heading.Children.Add(Text(r.Platform + " · " + r.Status, 13, Ink, true));
                    // A null Detail shows as an empty line rather than failing.
                    var body = Stack(new UIElement[] { heading, Text(r.Detail ?? "", 12, Muted, false) }); row.Children.Add(body);
                    if (!string.IsNullOrEmpty(r.LastAttempt)) body.Children.Add(Text(r.LastAttempt, AccountBodySize, Muted, false));
                    // A paused row shows the pause notice in place of the next-check time. The
                    // next-check time appears only for unfinished rows whose NextCheckUtc was ever
                    // set past DateTime.MinValue, and it is shown in the creator's configured time
                    // zone.
                    if (r.RecoveryPaused) body.Children.Add(Text("Automatic retry paused.", AccountBodySize, Muted, false));
                    else if (!r.Finished && r.NextCheckUtc > DateTime.MinValue) body.Children.Add(Text("Next check · " + CorrectionTime(r.NextCheckUtc.ToUniversalTime(), state.Settings.TimeZoneId), AccountBodySize, Muted, false));
                    // A TargetUtcTicks of zero means no release time is known, so the line is left
                    // out.
                    if (r.TargetUtcTicks > 0) body.Children.Add(Text("Release · " + CorrectionTime(new DateTime(r.TargetUtcTicks, DateTimeKind.Utc), state.Settings.TimeZoneId), AccountBodySize, Muted, false));
                    // The original time appears only when it was set and differs from the current
                    // target. For example, original 18:00 UTC and target 20:00 UTC shows both
                    // lines, while equal values show only the Release line.
                    if (r.OriginalUtcTicks > 0 && r.OriginalUtcTicks != r.TargetUtcTicks) body.Children.Add(Text("Original release · " + CorrectionTime(new DateTime(r.OriginalUtcTicks, DateTimeKind.Utc), state.Settings.TimeZoneId), AccountBodySize, Muted, false));
                    // Finished rows, and rows already scheduled in MM, are shown as read-only,
                    // with no row buttons.
                    if (!r.Finished && r.Status != "Scheduled in MM")
                    {
                        var rowActions = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
                        // Setting NextCheckUtc to now, not leaving the old value, brings the row
                        // up for checking straight away. The dialog closes instead of redrawing,
                        // because this row's text is already out of date.
                        if (r.RecoveryPaused) rowActions.Children.Add(Button("Resume automatic retry", () => { r.RecoveryPaused = false; r.NextCheckUtc = DateTime.UtcNow; r.LastAttempt = "Automatic retry resumed."; TriggerDispatch("resume"); Message("Release check resumed", "Midnight will check this destination before its next automatic attempt."); dialog.Close(); }, false, false));
                        // Offered only for a held TikTok row with an account and a release still
                        // in the future. The release window is checked again, and if it is not
                        // open the row is held without touching the existing schedule. The extra
                        // confirmation is asked only when an AppScheduled job matches the exact
                        // account, hash, length and caption. In every other case revalidation goes ahead without a
                        // prompt.
                        if (r.Platform == "TikTok" && r.Status == "Held" && video != null && !string.IsNullOrEmpty(r.AccountId) && r.TargetUtcTicks > DateTime.UtcNow.Ticks) rowActions.Children.Add(ProcessingButton("Review in MM", async () => { var workspace = video.WorkspaceId ?? Wid; var now = DateTime.UtcNow; var block = CommandDispatchWindow.Block(r.Platform, new DateTime(r.TargetUtcTicks, DateTimeKind.Utc), now); if (block != null) { SetReleaseResult(r, "Held", block + " The existing schedule is unchanged."); Message("Not open yet", r.Detail); return; } bool revalidate = true; if (TikTokJobs().Read(workspace).Any(job => job.Status == "AppScheduled" && job.Request.WorkspaceId == workspace && job.Request.OpenId == r.AccountId && job.Request.Source.Hash == video.Hash && job.Request.Source.Length == video.Length && job.Request.Caption == StudioCaption(video, false, "TikTok"))) revalidate = Dispatcher.Invoke(() => Confirm("Midnight can reopen the exact hashed TikTok media and send its cover and user confirmation, but it cannot read TikTok’s private-release selection back. Continue only after confirming that selection was visible in TikTok.", "Full media check required")); if (revalidate) { r.RecoveryPaused = false; SetReleaseResult(r, "Check delivery", "Midnight verified the approved Command Center schedule and started one TikTok revalidation. No schedule or privacy selection will be sent."); r.NextCheckUtc = DateTime.UtcNow; TriggerDispatch("tiktok-studio-verify"); Message("Studio verification started", r.Detail); dialog.Close(); } }, false, false));
                        // With no account there is nothing to hand off or check, so the only offer
                        // is to connect one.
                        if (string.IsNullOrEmpty(r.AccountId)) rowActions.Children.Add(Button("Connect account", () => Navigate("Accounts"), false, false));
                        else {
                            // Read once here, so every button in this expander agrees on whether a
                            // manual handoff is allowed.
                            var handoffAllowed = r.CanStartManualHandoff;
                            // The expander opens by itself only for rows already in Manual status.
                            var manual = new Expander { Header = handoffAllowed ? "Manual options" : "Check on platform", IsExpanded = r.Status == "Manual" }; var stackButtons = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
                            // When a handoff is allowed, the row is switched to Manual before
                            // going to the library. The bool that BeginManualHandoff returns is
                            // not used.
                            stackButtons.Children.Add(Button(handoffAllowed ? "Continue manually in library" : "Open video library", () => { if (handoffAllowed) BeginManualHandoff(r, true); Navigate("Library"); }, false, false));
                            // The copy buttons appear only during an allowed handoff, and only
                            // when the value is non-empty, so Clipboard.SetText never gets an
                            // empty string here.
                            if (handoffAllowed && video != null && !string.IsNullOrEmpty(video.Caption)) stackButtons.Children.Add(Button("Copy caption", () => { Clipboard.SetText(video.Caption); Toast("Caption copied"); }, false, false));
                            // The path copied is the library file's local path as stored on the
                            // video.
                            if (handoffAllowed && video != null && !string.IsNullOrEmpty(video.Path)) stackButtons.Children.Add(Button("Copy video path", () => { Clipboard.SetText(video.Path); Toast("Video path copied"); }, false, false));
                            // SubmissionAttempts decides how a Manual row resumes. With 0 it goes
                            // back to Held and triggers "resume-manual". With any other count, for
                            // example 1, it becomes "Check delivery" and triggers
                            // "delivery-recheck". The log entry is written under Wid, the current
                            // workspace, not the video's own workspace.
                            if (r.Status == "Manual") stackButtons.Children.Add(Button(r.SubmissionAttempts == 0 ? "I didn’t submit · Resume automation" : "Resume delivery checks", () => { SetReleaseResult(r, r.SubmissionAttempts != 0 ? "Check delivery" : "Held", r.SubmissionAttempts != 0 ? "Checking delivery of the manually scheduled post." : "Automation resumed; nothing was submitted manually."); r.NextCheckUtc = DateTime.UtcNow; TriggerDispatch(r.SubmissionAttempts == 0 ? "resume-manual" : "delivery-recheck"); Message(r.SubmissionAttempts == 0 ? "Automation resumed" : "Delivery check started", "Midnight will keep checking this destination through the release window."); Log(Wid, "release.complete.manual", r.Platform + " was resumed or marked delivered by the creator"); dialog.Close(); }, false, false)); manual.Content = stackButtons; rowActions.Children.Add(manual);
                        }
                        row.Children.Add(rowActions);
                    }
                    stack.Children.Add(row);
                }
            }
            // This note is shown only when Check again exists, because that is the only action
            // that can be added before this point.
            if (actions.Count > 0) stack.Children.Add(Text("Midnight checks pending destinations while this creator is active.", AccountBodySize, Muted, false)); else actions.Add(UiIcons.DialogAction("Done", dialog.Close, false));
            // ShowDialog blocks until the dialog closes, and each row button closes it after
            // changing its row.
            ArrangeScheduleDialog(dialog, stack, actions.ToArray()); dialog.ShowDialog();
        }

        /// <summary>
        /// Does nothing and returns false unless the caller asked for it and the row allows a
        /// handoff. Otherwise it marks the row Manual and returns true.
        /// </summary>
        internal static bool BeginManualHandoff(CommandReleaseDestination row, bool requested)
        {
            if (!requested || !row.CanStartManualHandoff) return false;
            SetReleaseResult(row, "Manual", "Manual scheduling selected. Midnight will check for the matching post.");
            return true;
        }

        /// <summary>
        /// Checks run from cheapest to costliest, and the first failure's message is returned. They
        /// cover workspace and account, then the reviewed source and its file, then the release
        /// window, then file unchanged, then per-platform publishing access and earlier jobs. Null
        /// means scheduling may go ahead. Any exception along the way becomes the returned message.
        /// </summary>
        string MissingPostBlock(string workspace, Video source, string platform, string accountId, DateTime targetUtc)
        {
            // Demo mode, or a workspace other than the active one, is refused before any account
            // or file is looked at.
            if (demo || Wid != workspace) return "Choose the intended live creator workspace."; if (string.IsNullOrWhiteSpace(accountId)) return "Connect the destination account first.";
            // The source must belong to this workspace, must not need review, and must carry a
            // hash that BatchPublishingPlanner.Sha accepts. The file must still exist at its path.
            if (source == null || source.WorkspaceId != workspace || source.NeedsReview || !BatchPublishingPlanner.Sha(source.Hash)) return "Link a reviewed library video to this creator."; if (!File.Exists(source.Path)) return "The original video file is unavailable.";
            // A non-null block from the dispatch window is a message explaining why the release
            // time cannot be used yet. It is returned as it is.
            var window = CommandDispatchWindow.Block(platform, targetUtc, DateTime.UtcNow); if (window != null) return window;
            // Both the current size and the write time must match what was recorded. A file
            // rewritten at the same length is still caught by the time check.
            try { source.CheckMetadataSource(); var info = new FileInfo(source.Path); if (info.Length != source.Length || !SourceMetadata.SamePersistedWriteTime(info.LastWriteTimeUtc, source.ModifiedUtc)) return "The library file changed. Review its new version before scheduling.";
                // An earlier pending YouTube upload for the same hash makes this return early. It
                // returns null only if that upload is scheduled, not publish-now, for the same
                // time and the same length, so scheduling continues with the existing copy rather
                // than a second one. ValidateScheduledUpload's result is not used, and anything it
                // throws comes back through the catch as the message.
                if (platform == "YouTube") { var identity = AccountConnections.GetIdentity(workspace, "YouTube"); if (identity == null || identity.ChannelId != accountId || !AccountConnections.CanScheduleYouTube(workspace)) return "Connect publishing for the selected YouTube channel."; var pending = AccountConnections.GetPendingUpload(workspace, accountId, source.Hash); if (pending != null) { var request = AccountConnections.GetYouTubeUploadRequest(workspace, pending.OperationId); if (request == null || request.PublishNow || request.PublishAtUtc != targetUtc || request.SourceLength != source.Length) return "Review the earlier YouTube upload before scheduling another copy."; return null; } if (!AccountConnections.NoSyncUpload(workspace, accountId, source.Hash, CommandSyncOperation(workspace, platform, accountId, source.Hash, targetUtc))) return "Review the earlier YouTube upload record before scheduling."; var settings = state.SettingsFor(workspace); if (!settings.AutoPublishDefaultsSet || settings.AutoPublishAiGenerated != source.AiGenerated) return "Set the YouTube audience and AI disclosure for this video."; AccountConnectionService.ValidateScheduledUpload(SyncYouTubeRequest(workspace, source, accountId, targetUtc, settings)); return null; }
                // TikTok needs a matching identity and a publishing grant. Scheduling then depends
                // only on an approved AppScheduled job that matches exactly.
                if (platform == "TikTok") { var client = TikTokClient(); var identity = client.GetIdentity(workspace); if (identity == null || identity.OpenId != accountId || !client.HasPublishingGrant(workspace)) return "Connect TikTok posting access for this creator."; return ApprovedTikTokSyncJob(workspace, source, accountId, targetUtc) ? null : "Choose privacy and confirm music use and release for this video in TikTok scheduling."; }
                // Any platform other than YouTube, TikTok, Instagram or Facebook stops here.
                // Instagram is matched on InstagramId and Facebook on PageId, each with its own
                // permission check.
                if (platform != "Instagram" && platform != "Facebook") return "This destination does not support scheduling."; var metaClient = MetaClient(); var meta = metaClient.GetIdentity(workspace); if (meta == null || ((platform == "Instagram" ? meta.InstagramId : meta.PageId) != accountId || !(platform == "Instagram" ? metaClient.InstagramPublishingAllowed(workspace) : metaClient.HasPublishingPermission(workspace)))) return "Connect publishing for the selected " + platform + " account.";
                // The 2,200 limit counts the caption after the AI disclosure is added. Earlier
                // non-cancelled jobs for the same account and hash must all be AppScheduled for
                // this target and length. For example, one matching job plus one NeedsAttention
                // job blocks scheduling. The Facebook branch below allows an earlier pending job
                // only if it is not publish-now, targets the same time, and is either verified
                // scheduled or passes CanContinueFacebook. It also limits the title to 255
                // characters and the caption to 60,000.
                if (platform == "Instagram") { if (SharedInstagramCaption(StudioCaption(source, true, "Instagram"), source.AiGenerated).Length > 2200) return "Shorten the Instagram caption to 2,200 characters, including its disclosure."; var instagramJobs = InstagramJobs().Read(workspace).Where(j => j.Request.InstagramId == accountId && j.Request.Source.Hash == source.Hash && j.Status != "Cancelled").ToList(); if (instagramJobs.Count > 0 && !instagramJobs.All(j => j.Status == "AppScheduled" && j.Request.TargetUtc == targetUtc && j.Request.Source.Length == source.Length)) return "Review the earlier Instagram job for this file."; }
                else { var job = FacebookJournal().GetPendingForSource(workspace, accountId, source.Hash, source.Length); if (job != null && (job.PublishNow || job.TargetUtc != targetUtc || (job.State != "Verified scheduled" && !CanContinueFacebook(job, workspace, accountId, source, DisplayTitle(source), targetUtc, state.SettingsFor(workspace).FacebookDisclosureDefault == true)))) return "Review the earlier Facebook upload for this file."; if (string.IsNullOrWhiteSpace(source.Title)) return "Add a title to this video before scheduling on Facebook."; if (StudioCaption(source, false, "Facebook").Length > 60000 || source.Title.Trim().Length > 255) return "Shorten the Facebook title or caption before scheduling."; }
                // Reached only when the chosen platform's branch found nothing blocking.
                return null;
            } catch (Exception ex) { return ex.Message; }
        }
        /// <summary>
        /// True only for an AppScheduled job with the same workspace, account, hash, length and
        /// target, not publish-now, and with posting consent, music use and app-scheduling
        /// acknowledgement all recorded.
        /// </summary>
        bool ApprovedTikTokSyncJob(string workspace, Video source, string accountId, DateTime targetUtc) => TikTokJobs().Read(workspace).Any(j => j.Status == "AppScheduled" && j.Request.WorkspaceId == workspace && j.Request.OpenId == accountId && j.Request.Source.Hash == source.Hash && j.Request.Source.Length == source.Length && !j.Request.PublishNow && j.Request.TargetUtc == targetUtc && j.Request.ExplicitPostingConsent && j.Request.MusicUsageConfirmed && j.Request.ApplicationSchedulingAcknowledged);
        /// <summary>
        /// Both videos must be in the given workspace, the length must be positive and equal, and
        /// the hash must be valid. Hashes are compared ignoring case, so an uppercase and a
        /// lowercase spelling of the same digest match.
        /// </summary>
        internal static bool ExactAppSource(Video stored, string workspace, Video source) => stored != null && source != null && stored.WorkspaceId == workspace && source.WorkspaceId == workspace && source.Length > 0 && stored.Length == source.Length && BatchPublishingPlanner.Sha(source.Hash) && string.Equals(stored.Hash, source.Hash, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Accepts 1 to 40 ASCII digits. "17890" passes, while "", "12a" and a 41-digit string
        /// fail.
        /// </summary>
        internal static bool PostId(string value) => !string.IsNullOrEmpty(value) && value.Length <= 40 && value.All(c => c >= '0' && c <= '9');
        /// <summary>
        /// Order matters. A Published job whose RemoteId fails PostId drops through to "Check
        /// delivery". NeedsAttention counts as needing attention only if it stopped before the
        /// Publishing stage with no RemoteId, because otherwise the media may have gone out.
        /// </summary>
        internal static string InstagramDelivery(InstagramLocalJob job)
        {
            if (job.Status == "Published" && PostId(job.RemoteId)) return "Published · Instagram verified this media ID on the selected account.";
            if (job.Status == "AppScheduled" || job.Status == "Ready" || job.Status == "Processing") return "Scheduled in MM · Instagram app job " + (job.Status == "Processing" ? "is processing." : "is awaiting release.");
            if (job.Status == "Cancelled" || (job.Status == "NeedsAttention" && job.LastDispatchStage != "Publishing" && job.RemoteId == null)) return "Needs attention · " + (job.Message ?? "The Instagram job stopped before publication.");
            return "Check delivery · Instagram has not verified publication for this job.";
        }
        /// <summary>
        /// Published needs a PublishId and at least one numeric remote ID. Since &amp;&amp; binds
        /// tighter than ||, Cancelled needs attention on its own, while NeedsAttention does so only
        /// with a failure code, or with neither a dispatch stage nor a PublishId.
        /// </summary>
        internal static string TikTokDelivery(TikTokLocalJob job)
        {
            if (job.Status == "Published" && !string.IsNullOrWhiteSpace(job.PublishId) && job.RemoteIds != null && job.RemoteIds.Any(PostId)) return "Published · TikTok returned a public post ID for this upload.";
            if (job.Status == "AppScheduled") return "Scheduled in MM · Approved TikTok app job.";
            if (job.Status == "NeedsAttention" && (!string.IsNullOrWhiteSpace(job.FailureCode) || (job.LastDispatchStage == null && job.PublishId == null)) || job.Status == "Cancelled") return "Needs attention · " + (job.Message ?? "TikTok could not publish this job.");
            // A Published job without a post ID is kept in Check delivery, with text saying the
            // upload itself finished.
            return job.Status == "Published" ? "Check delivery · TikTok completed the upload. A public post ID is unavailable." : "Check delivery · TikTok has not verified this release.";
        }
        /// <summary>
        /// A receipt confirms the schedule only if it is verified as Scheduled and has a remote ID.
        /// It must also repeat the request's operation, workspace, channel, hash and length, and
        /// its observed time must equal the requested publish time exactly.
        /// </summary>
        internal static bool ConfirmedSyncYouTube(YouTubeUploadResult result, YouTubeUploadRequest request) => result != null && result.Verified && result.Status == "Scheduled" && result.OperationId == request.OperationId && result.WorkspaceId == request.WorkspaceId && result.ChannelId == request.ChannelId && result.SourceHash == request.SourceHash && result.SourceLength == request.SourceLength && !string.IsNullOrWhiteSpace(result.RemoteId) && !request.PublishNow && result.ObservedUtc == request.PublishAtUtc;
        /// <summary>
        /// Only Prepared, Created or Uploaded jobs can be continued. The AI flag must equal
        /// source.AiGenerated OR disclose. For example, a source not marked AI with disclose true
        /// needs a job flagged AI.
        /// </summary>
        internal static bool CanContinueFacebook(MetaPublishingJob job, string workspace, string account, Video source, string title, DateTime target, bool disclose = false) => job != null && job.WorkspaceId == workspace && job.PageId == account && (job.State == "Prepared" || job.State == "Created" || job.State == "Uploaded") && !job.PublishNow && job.TargetUtc == target && job.SourceHash == source.Hash && job.SourceLength == source.Length && job.Caption == StudioCaption(source, false, "Facebook") && job.Title == title && job.AiGenerated == (source.AiGenerated || disclose);
        /// <summary>
        /// Compares a stored request with the one SyncYouTubeRequest would build now. Any
        /// difference in operation ID, settings, time, file, title, description or flags means it
        /// is not the same intent. Null tag lists count as empty, and tag order must match.
        /// </summary>
        bool SameYouTubeSyncIntent(YouTubeUploadRequest request, string workspace, Video source, string channel, DateTime target)
        {
            var settings = state.SettingsFor(workspace); if (!settings.AutoPublishDefaultsSet || source.AiGenerated != settings.AutoPublishAiGenerated || request.OperationId != CommandSyncOperation(workspace, "YouTube", channel, source.Hash, target) || request.WorkspaceId != workspace || request.ChannelId != channel || request.PublishNow || request.PublishAtUtc != target || request.SourceHash != source.Hash || request.SourceLength != source.Length || request.Title != (source.Title ?? "").Trim() || request.Description != StudioCaption(source, false, "YouTube") || request.AiGenerated != source.AiGenerated || request.MadeForKids != settings.AutoPublishMadeForKids || !(request.Tags ?? new List<string>()).SequenceEqual(source.SeoTags ?? new List<string>())) return false;
            return true;
        }
        /// <summary>
        /// Published means the receipt ties this request to the remote ID, and the remote video on
        /// that channel is public and processed. It must also not be marked unavailable at the last
        /// sync or confirmed deleted.
        /// </summary>
        internal static bool RemoteYouTubePublished(RemoteVideo video, YouTubeUploadResult receipt, YouTubeUploadRequest request) => video != null && receipt != null && request != null && !request.PublishNow && receipt.WorkspaceId == request.WorkspaceId && receipt.ChannelId == request.ChannelId && receipt.OperationId == request.OperationId && receipt.SourceHash == request.SourceHash && receipt.SourceLength == request.SourceLength && !string.IsNullOrEmpty(receipt.RemoteId) && video.Id == receipt.RemoteId && video.ChannelId == request.ChannelId && video.PrivacyStatus == "public" && video.UploadStatus == "processed" && !video.UnavailableOnLastSync && !video.ConfirmedDeletedTest;
        /// <summary>
        /// Links the Facebook video to the source hash and saves a one-item observation. Complete
        /// is false, so it does not stand for the page's full schedule. A failure in either step
        /// still reports Scheduled, but asks for a calendar refresh.
        /// </summary>
        string RememberSyncFacebook(string workspace, Video source, MetaPublishingJob job, MetaPageGrant page, DateTime observed)
        {
            try { NativeMediaGroups.Bind(workspace, "source-sha256:" + source.Hash, new[] { new MediaGroupMember { Platform = "Facebook", AccountId = page.PageId, RemoteId = job.VideoId, SourceHash = source.Hash } }, "Facebook confirmed the Command Center schedule for this file."); NativeScheduleObservations.Save(new NativeScheduleBatch { WorkspaceId = workspace, Platform = "Facebook", AccountId = page.PageId, AccountName = page.Name, ObservedUtc = observed, Provenance = "platform-api", Complete = false, Items = new List<NativeScheduledItem> { new NativeScheduledItem { RemoteId = job.VideoId, SourceIdentityKind = "platform-id", Title = job.Title, Status = "Scheduled", ScheduledUtc = job.TargetUtc, ObservedUtc = observed, Provenance = "platform-api" } } }); }
            catch { return "Scheduled · Facebook confirmed the time. The calendar needs a refresh."; }
            return "Scheduled · Facebook confirmed the release time.";
        }

        /// <summary>
        /// Deterministic. The same five inputs always give the same ID, and moving the target by
        /// even one tick gives a new one. Serializing them as a JSON array keeps field boundaries,
        /// so ("ab","c") and ("a","bc") differ. Ticks are formatted with the invariant culture so
        /// the ID does not vary with locale.
        /// </summary>
        internal static string CommandSyncOperation(string workspace, string platform, string account, string hash, DateTime target)
        {
            var data = new JavaScriptSerializer().Serialize(new[] { workspace, platform, account, hash, target.Ticks.ToString(CultureInfo.InvariantCulture) });
            return "command-sync-" + UnifiedScheduleCorrection.Hash(data);
        }

        /// <summary>
        /// Mirrors every field SameYouTubeSyncIntent compares. The title is trimmed, with null
        /// becoming "", and tags are copied into a new list so later changes to source.SeoTags
        /// leave this request unchanged.
        /// </summary>
        YouTubeUploadRequest SyncYouTubeRequest(string workspace, Video source, string channel, DateTime target, Settings settings) => new YouTubeUploadRequest
        { OperationId = MainWindow.CommandSyncOperation(workspace, "YouTube", channel, source.Hash, target), WorkspaceId = workspace, ChannelId = channel, SourcePath = source.Path, SourceHash = source.Hash, SourceLength = source.Length, PublishAtUtc = target, Title = (source.Title ?? "").Trim(), Description = MainWindow.StudioCaption(source, false, "YouTube"), MadeForKids = settings.AutoPublishMadeForKids, AiGenerated = source.AiGenerated, Tags = new List<string>(source.SeoTags ?? new List<string>()) };
    }
}
