/*
 * Handles the Instagram review dialogs on the main window: approving an immediate post, turning
 * selected review rows into scheduled local release jobs, saving the account's posting
 * preferences, and acting on saved jobs. Both submit paths re-check publishing access through the
 * Meta client. They stop if the active workspace (Wid) changed during an await, and they refuse to
 * continue if the returned Instagram id differs from the account the review was opened for.
 * Accepted requests go to the local job repository's QueueReviewed on a worker thread, and the
 * saved schedule is refreshed afterwards. Failures are shown through PublishingAttention or
 * UiNotice instead of escaping to the caller.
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
        /// Immediate-post path, in this order: verify access, recheck earlier jobs that need
        /// identity revalidation, check for an existing Instagram copy, queue the job, close the
        /// dialog, then start dispatch. Any exception, including the refusals thrown below, ends in
        /// the catch block.
        /// </summary>
        async Task SubmitInstagramReview(string activeWorkspace, string account, string operation, Video source, string instagramUsername, string zone, bool priorUnconfirmed, TextBox caption, CheckBox copyChoice, Window window)
        {
            // Because && binds tighter than ||, the last condition reads "an earlier job is
            // unconfirmed and the another-copy box is not ticked". In that case, as in demo mode
            // or after a workspace switch, nothing happens.
            if (demo || Wid != activeWorkspace || priorUnconfirmed && copyChoice.IsChecked != true) return;
            try
            {
                // The checkbox and caption are read before the first await, so edits made while
                // verification runs do not change what gets queued.
                bool copy = copyChoice.IsChecked == true;
                string approvedCaption = caption.Text;
                MetaConnectionClient client = MetaClient();
                InstagramPublishingGrant current = await MetaOperation("Verify Instagram account", "Checking publishing access for @" + instagramUsername + ".", token => client.GetInstagramPublishingGrantAsync(activeWorkspace, token), null, "Instagram", null);
                // A null grant means access was not confirmed. The workspace is compared again
                // because the user may have switched it during the await.
                if (current == null || Wid != activeWorkspace) return;
                if (current.InstagramId != account)
                    throw new InvalidOperationException("The Instagram account changed. Reopen the review.");
                if (priorUnconfirmed)
                {
                    // Only jobs flagged for account identity revalidation are rechecked. Each is
                    // verified against the freshly obtained grant.
                    List<InstagramLocalJob> guarded = InstagramJobs().Read(activeWorkspace)
                        .Where(job => job.AccountIdentityRevalidationRequired)
                        .ToList();
                    var service = new InstagramPublishingService(activeWorkspace,
                        account,
                        MetaConfig().GraphVersion,
                        new MetaBrokerHttpTransport(),
                        new InstagramBinaryTransport(),
                        null);
                    foreach (var unconfirmed in guarded)
                    {
                        var revalidated = await InstagramJobs().VerifyAsync(activeWorkspace,
                            unconfirmed.Id,
                            current,
                            service,
                            CancellationToken.None);
                        // If any earlier reel turns out to be published, the new post is
                        // abandoned. Later guarded jobs are not checked.
                        if (revalidated.Status == "Published")
                        {
                            RefreshSavedAppSchedule(activeWorkspace);
                            window.Close();
                            Notify("Instagram confirmed the previous reel was published.");
                            return;
                        }
                    }
                }
                // When no extra copy was acknowledged, the cached inbox coverage is read off the
                // UI thread. An existing Instagram badge for this video blocks the approval.
                if (!copy)
                {
                    List<InboxVideoCoverage> storedCoverage = await Task.Run(() =>
                        new InboxCoverageCacheReader(Store.DataDirectory).ReadForDisplay(state, activeWorkspace, new[] { "Instagram" }));
                    InboxVideoCoverage existing = storedCoverage.FirstOrDefault(row =>
                        row.WorkspaceId == activeWorkspace && row.VideoId == source.Id);
                    if (existing != null && SourceBadges(existing).Any(item => item.Platform == "Instagram"))
                        throw new InvalidOperationException("Midnight already shows an Instagram copy. Review that copy before allowing another.");
                }
                // This check repeats after the coverage read, which also awaited.
                if (Wid != activeWorkspace) return;
                // The same instant is used as the target time and as the queue timestamp, so the
                // job is due at the moment of approval.
                DateTime approved = DateTime.UtcNow;
                // On this path DuplicateReviewConfirmed and CapacityReviewConfirmed are always
                // true. The scheduling path instead takes both from the row's NativeReview box.
                var request = new InstagramJobRequest
                {
                    OperationId = operation,
                    PublishNow = true,
                    WorkspaceId = activeWorkspace,
                    InstagramId = account,
                    Source = source,
                    Caption = approvedCaption,
                    AiGenerated = source.AiGenerated,
                    TargetUtc = approved,
                    DuplicateReviewConfirmed = true,
                    CapacityReviewConfirmed = true,
                    AnotherCopyAcknowledged = copy
                };
                bool browserShare = client.HasStandaloneInstagram(activeWorkspace);
                await Task.Run(() =>
                    InstagramJobs().QueueReviewed(request, approved, zone, browserShare));
                // The dialog closes before dispatch starts. Errors from RunInstagramJobs still
                // reach the catch below.
                window.Close();
                RefreshSavedAppSchedule(activeWorkspace);
                Notify("Instagram post approved. Follow its progress in View app jobs.");
                await RunInstagramJobs();
            }
            catch (Exception ex)
            {
                // If the review window is already closed, the message is parented to the main
                // window.
                PublishingAttention(window.IsVisible ? window : this, "Instagram", "Instagram post needs attention", ex.Message);
            }
        }
        /// <summary>
        /// Rows whose Selected box is disabled, which means they are already queued, keep their own
        /// value. A null IsChecked is copied as is.
        /// </summary>
        void ApplyInstagramCopyDefault(List<InstagramReviewRow> reviews, CheckBox copyDefault)
        {
            foreach (var row in reviews.Where(r => r.Selected.IsEnabled))
                row.AnotherCopy.IsChecked = copyDefault.IsChecked;
        }
        /// <summary>
        /// Both settings are written, then Save runs. If saving throws, the previous values are
        /// restored before rethrowing, so memory never disagrees with what was persisted.
        /// </summary>
        void SaveInstagramAccountPreferences(string workspace, Settings preferences, CheckBox copyDefault, CheckBox acknowledgement)
        {
            if (Wid != workspace)
                throw new InvalidOperationException("Reopen preferences in the selected workspace.");
            bool? previousCopy = preferences.InstagramAllowAnotherCopy;
            bool previousAccepted = preferences.InstagramAppSchedulingAccepted;
            preferences.InstagramAllowAnotherCopy = copyDefault.IsChecked == true;
            preferences.InstagramAppSchedulingAccepted = acknowledgement.IsChecked == true;
            try
            {
                Save();
            }
            catch
            {
                preferences.InstagramAllowAnotherCopy = previousCopy;
                preferences.InstagramAppSchedulingAccepted = previousAccepted;
                throw;
            }
        }
        /// <summary>
        /// The preferences window closes before the post-now review opens.
        /// </summary>
        void OpenPostNowFromPreferences(Window window, Video source)
        {
            window.Close();
            OpenInstagramPostNow(source);
        }
        void OpenJobsFromPreferences(Window window)
        {
            window.Close();
            ShowInstagramJobs();
        }
        /// <summary>
        /// This runs in two phases. First every selected row is validated into a request, and
        /// per-row errors are collected. Then access is verified once and each request is queued on
        /// its own, so one failing row does not stop the rest.
        /// </summary>
        async Task QueueInstagramSchedule(string workspace, string account, string zone, Window window, List<InstagramReviewRow> reviews, CheckBox acknowledgement, TextBlock status)
        {
            try
            {
                var selections = reviews.Where(r => r.Selected.IsChecked == true).ToList();
                if (selections.Count == 0) { status.Text = "Select at least one video to schedule."; return; }
                var jobRequests = new List<InstagramJobRequest>();
                var preparationErrors = new List<string>();
                // One anchor time is shared by all rows, so every row is validated against the
                // same reference moment.
                DateTime queuedPlannerGuardAnchor = DateTime.UtcNow;
                foreach (var row in selections)
                {
                    try
                    {
                        DateTime target;
                        // Parse errors are rethrown with the time zone named, so the message shows
                        // which zone the text was read in.
                        try { target = Engine.ToUtc(row.Target.Text.Trim(), zone); }
                        catch (ArgumentException ex) { throw new ArgumentException("Release time (" + zone + "): " + ex.Message); }
                        // The single NativeReview box sets both the duplicate and the capacity
                        // confirmation.
                        var request = new InstagramJobRequest { OperationId = row.OperationId, WorkspaceId = workspace, InstagramId = account, Source = CopyReviewSource(row.Source), Caption = row.Caption.Text, AiGenerated = row.Source.AiGenerated, TargetUtc = target, AnotherCopyAcknowledged = row.AnotherCopy.IsChecked == true, DuplicateReviewConfirmed = row.NativeReview.IsChecked == true, CapacityReviewConfirmed = row.NativeReview.IsChecked == true, ApplicationSchedulingAcknowledged = acknowledgement.IsChecked == true };
                        InstagramLocalJobRepository.ValidateQueueFields(request, queuedPlannerGuardAnchor, zone);
                        jobRequests.Add(request);
                    }
                    catch (Exception ex) { preparationErrors.Add(DisplayTitle(row.Source) + ": " + ex.Message); }
                }
                // If no row is valid, only the errors are shown. Otherwise the errors from invalid
                // rows are carried into the queuing phase.
                if (jobRequests.Count == 0) { status.Text = string.Join("\n", preparationErrors); return; }
                // The demo check comes after validation, so demo mode still reports input
                // problems.
                if (demo) { UiNotice.Show(window, "No jobs are created in demonstration mode.", "Demonstration mode"); return; }
                MetaConnectionClient client = MetaClient();
                var grant = await MetaOperation("Verify Instagram posting access", "Checking the exact selected Instagram account before saving local release jobs. No post is sent now.", token => client.GetInstagramPublishingGrantAsync(workspace, token), null, "Instagram", null);
                // After a workspace switch the method returns silently. A null grant is reported
                // in the status line instead.
                if (workspace != Wid) return;
                if (grant == null) { status.Text = "Instagram access was not confirmed. No new jobs were saved."; return; }
                if (grant.InstagramId != account) throw new InvalidOperationException("The Instagram identity changed. Review the new account first.");
                int queued = 0;
                bool includesPlannerOvershoot = false;
                foreach (var request in jobRequests)
                    try
                    {
                        // A status other than AppScheduled means a job already existed for this
                        // operation, and it is counted as an error.
                        var job = await Task.Run(() => InstagramJobs().QueueReviewed(request, DateTime.UtcNow, zone, client.HasStandaloneInstagram(workspace)));
                        if (job.Status != "AppScheduled")
                            throw new InvalidOperationException("Existing job status: " + job.Status + ". Open app jobs to review.");
                        queued++;
                        // Detects, from the returned message text, whether any queued job overlaps
                        // the posting plan. This adds a warning to the final notice.
                        includesPlannerOvershoot |= job.Message.Contains("overlaps your posting plan");
                        SettleSubmittedSlot(workspace, "Instagram", request.Source.Id, request.TargetUtc);
                        // Each queued row is unchecked and disabled, so resubmitting skips it and
                        // the copy default no longer changes it.
                        var row = selections.Single(item => item.OperationId == request.OperationId);
                        row.Selected.IsChecked = false;
                        row.Selected.IsEnabled = false;
                    }
                    catch (Exception ex) { preparationErrors.Add(DisplayTitle(request.Source) + ": " + ex.Message); }
                if (queued > 0)
                    RefreshSavedAppSchedule(workspace);
                // For example, with 3 rows selected, 1 invalid and 2 queued, the status reads "2
                // of 3 Instagram jobs queued" and the window stays open.
                if (preparationErrors.Count > 0) { status.Text = queued + " of " + selections.Count + " Instagram jobs queued. Review the remaining selections."; PublishingAttention(window, "Instagram", "Instagram schedule needs attention", string.Join("\n", preparationErrors)); return; }
                window.Close();
                // This is reached only when every selected row was queued.
                UiNotice.Show(this, queued + " Instagram " + (queued == 1 ? "release is" : "releases are") + " queued in Midnight. Keep MM open and this PC awake at the selected time." + (includesPlannerOvershoot ? " This release shares a time or exceeds your daily planning target." : ""), "Instagram schedule saved");
            }
            catch (Exception ex)
            {
                PublishingAttention(window, "Instagram", "Instagram scheduling needs attention", ex.Message);
            }
        }
        void WireInstagramReviewRow(InstagramReviewRow row)
        {
            // Editing a caption clears the confirmation, so the review must be ticked again for
            // the changed text.
            row.Caption.TextChanged += (_, __) => row.NativeReview.IsChecked = false;
        }
        bool InstagramDispatchRunning(string activeWorkspace)
        {
            return instagramDispatch.IsRunning(activeWorkspace);
        }
        /// <summary>
        /// Interrupted jobs are recovered at most once per workspace for this window's set. The
        /// lock makes the check-and-add atomic, and the read itself happens outside the lock.
        /// </summary>
        List<InstagramLocalJob> ReadRecoveredInstagramJobs(string activeWorkspace)
        {
            InstagramLocalJobRepository jobs = InstagramJobs();
            lock (instagramRecovered)
            {
                if (!instagramRecovered.Contains(activeWorkspace))
                {
                    jobs.RecoverInterrupted(activeWorkspace);
                    instagramRecovered.Add(activeWorkspace);
                }
            }
            return jobs.Read(activeWorkspace);
        }
        void MarkInstagramCalendarEntryManual(InstagramLocalJob current, string activeWorkspace, Window w)
        {
            w.Close();
            ReviewSavedInstagramUpload(current);
        }
        void ToggleInstagramCalendarVisibility(InstagramLocalJob current, string activeWorkspace, Window w)
        {
            try
            {
                // The unconfirmed entry is made visible on the calendar. The window then closes
                // and both views are rebuilt.
                InstagramJobs().SetUnconfirmedCalendarVisibility(activeWorkspace, current.Request.InstagramId, current.Request.OperationId, true);
                w.Close(); RefreshSavedAppSchedule(activeWorkspace); ShowInstagramJobs();
            }
            catch (Exception ex) { UiNotice.Show(w, ex.Message, "Instagram calendar entry changed"); }
        }
        void StartTrackedRecovery(InstagramLocalJob current, Window w)
        {
            w.Close();
            RecoverMissedInstagramJob(current);
        }
        void CancelUnsentInstagramJob(string activeWorkspace, InstagramLocalJob current, Window w)
        {
            try
            {
                // The running check uses the job's own workspace rather than activeWorkspace.
                if (instagramDispatch.IsRunning(current.Request.WorkspaceId))
                    throw new InvalidOperationException("This job is being checked. Wait for its saved result before cancelling.");
                InstagramJobs().DiscardUnsent(current.Request.WorkspaceId, current.Id);
                // The cached board rows are cleared so the discarded job is not shown again.
                boardEvidenceRows = null;
                w.Close();
                ShowInstagramJobs();
            }
            catch (Exception ex) { UiNotice.Show(w, ex.Message, "Instagram job changed"); }
        }
    }
}
