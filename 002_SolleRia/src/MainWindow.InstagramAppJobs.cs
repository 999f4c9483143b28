/*
 * Builds the Instagram app-job screens and the account pieces around them: a list of saved jobs
 * with per-state actions, dialogs to schedule, post now, publish a saved upload or re-time a
 * missed release, and the Accounts page card and Facebook status line. Jobs are read through
 * ReadRecoveredInstagramJobs and changed through InstagramJobs(), and each change is followed by
 * RefreshSavedAppSchedule and a Notify. Times are typed and shown in the workspace's zone: Local
 * turns stored UTC into wall time and Engine.ToUtc turns typed text back. The workspace is
 * captured when a dialog opens, and after each await or modal dialog a Wid check drops the result
 * if another workspace is now selected.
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
    public partial class MainWindow
    {
        /// <summary>The selected workspace's time zone id.</summary>
        string Zone { get { return state.SettingsFor(Wid).TimeZoneId; } }

        /// <summary>A stored UTC instant as wall time in the given zone.</summary>
        static DateTime Local(DateTime utc, string zone)
        {
            // SpecifyKind marks the stored value as UTC so ConvertTimeFromUtc accepts it even when
            // it was read back with an unspecified kind. An unknown zone id makes
            // FindSystemTimeZoneById throw. Example: 09:30 UTC in a zone one hour ahead reads
            // 10:30.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById(zone));
        }

        /// <summary>Runs the saved Instagram app jobs now instead of waiting for the runner's next tick.</summary>
        Task RunInstagramJobs()
        {
            // Only hands off to RunAppJobsAsync; the returned task finishes when that run does.
            return RunAppJobsAsync();
        }

        /// <summary>
        /// Lists the selected workspace's Instagram app jobs with the actions each state allows:
        /// cancel an unsent job, change its time, verify or finish a saved upload, show an
        /// unconfirmed job on the calendar again, and choose a new time for a missed release.
        /// </summary>
        void ShowInstagramJobs()
        {
            // Captured once so every button in this dialog acts on the workspace that was selected
            // when the list opened, even if the selection changes later.
            string workspace = Wid;
            List<InstagramLocalJob> jobs;
            // When the saved jobs cannot be read, the error is shown and no dialog opens.
            try { jobs = ReadRecoveredInstagramJobs(workspace); }
            catch (Exception ex) { UiNotice.Show(this, ex.Message, "Instagram app jobs"); return; }
            string zone = Zone;
            var w = PlatformDialog("Instagram", "Instagram app jobs", 720, 560);
            var root = new DockPanel { Margin = new Thickness(20) };
            var intro = Text("Midnight sends these reels itself while it is open and this PC is awake. They are not Instagram native scheduled posts, and each reel is sent once.", 13, Muted, false);
            intro.Margin = new Thickness(0, 0, 0, 12);
            DockPanel.SetDock(intro, Dock.Top); root.Children.Add(intro);
            var close = Button("Close", w.Close, true);
            close.HorizontalAlignment = HorizontalAlignment.Right; close.Margin = new Thickness(0, 12, 0, 0);
            DockPanel.SetDock(close, Dock.Bottom); root.Children.Add(close);
            var panel = new StackPanel();
            // Actions are enabled once, from the dispatch state when the list opens.
            bool running = InstagramDispatchRunning(workspace);
            // Cancelled jobs are hidden; the rest are ordered by target time, latest first, so a
            // job due later is listed above one due earlier.
            var shown = jobs.Where(j => j.Status != "Cancelled").OrderByDescending(j => j.Request.TargetUtc).ToList();
            if (shown.Count == 0) panel.Children.Add(Text("No Instagram reel is queued.", 13, Ink, false));
            foreach (var job in shown)
            {
                var current = job;
                var line = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
                line.Children.Add(Text(DisplayTitle(current.Request.Source), 14, Ink, true));
                // A post-now job shows "Post now" in place of a time; any other job shows its
                // target as wall time in the workspace zone, then the zone id and the status.
                line.Children.Add(Text((current.Request.PublishNow ? "Post now" : Local(current.Request.TargetUtc, zone).ToString("yyyy-MM-dd HH:mm") + " · " + zone) + " · " + current.Status, 12, Muted, false));
                var message = InstagramLocalJobRepository.DisplayMessage(current);
                if (!string.IsNullOrWhiteSpace(message)) line.Children.Add(Text(message, 12, Muted, false));
                var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                // Unsent means no dispatch stage, container or remote id has been recorded for the
                // job, so only such a job may still be moved or cancelled.
                bool unsent = current.LastDispatchStage == null && current.ContainerId == null && current.RemoteId == null;
                if (current.Status == "AppScheduled" && unsent)
                {
                    // The list closes first because the rescheduler is opened from inside this
                    // modal dialog's handler.
                    if (!current.Request.PublishNow) actions.Children.Add(Button("Change time", () => { w.Close(); ShowInstagramRescheduler(current); }));
                    actions.Children.Add(Button("Cancel this scheduled post", () => CancelUnsentInstagramJob(workspace, current, w)));
                }
                // Because of the else, a job that can finish a saved upload offers that action and
                // not "Verify saved outcome", even when its status is NeedsVerification.
                if (InstagramLocalJobRepository.CanFinishSavedUpload(current)) actions.Children.Add(Button("Review saved upload", () => MarkInstagramCalendarEntryManual(current, workspace, w), true));
                else if (current.Status == "NeedsVerification") actions.Children.Add(Button("Verify saved outcome", () => StartInstagramResolve(current, w)));
                if (current.Status == "NeedsVerification" && current.HiddenFromCalendar) actions.Children.Add(Button("Show on calendar", () => ToggleInstagramCalendarVisibility(current, workspace, w)));
                if (InstagramLocalJobRepository.CanRecoverMissed(current)) actions.Children.Add(Button("Choose a new time", () => StartTrackedRecovery(current, w)));
                // While a dispatch is running, every action on every row is disabled; the check is
                // made once, when the list opens, and is not refreshed.
                foreach (var action in actions.Children.OfType<Button>()) action.IsEnabled = !running;
                // A row with no allowed action gets no empty button strip.
                if (actions.Children.Count > 0) line.Children.Add(actions);
                panel.Children.Add(line);
            }
            root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            w.Content = root;
            w.ShowDialog();
        }

        /// <summary>
        /// Publishes the exact saved container of an interrupted post-now job after the user
        /// confirms it. Callers open it only for a job CanFinishSavedUpload accepts. Nothing is
        /// uploaded again.
        /// </summary>
        async void ReviewSavedInstagramUpload(InstagramLocalJob job)
        {
            string workspace = job.Request.WorkspaceId;
            // In demonstration mode, or once another workspace is selected, the request is dropped
            // silently.
            if (demo || Wid != workspace) return;
            // Any answer other than Yes, including closing the message, ends here without
            // contacting Instagram.
            if (UiNotice.Show(this, "Instagram holds the saved upload of “" + DisplayTitle(job.Request.Source) + "”. Publish this exact upload now? No new upload is made.", "Review saved Instagram upload", MessageBoxButton.YesNo, MessageBoxImage.None, "Publish saved upload") != MessageBoxResult.Yes) return;
            try
            {
                var client = MetaClient();
                var config = MetaConfig();
                // The publish runs inside MetaOperation with its cancellation token; the grant is
                // fetched fresh and the job's saved ContainerId is passed so the existing
                // container is published rather than a new upload.
                var saved = await MetaOperation("Publish saved Instagram upload",
                    "Reading the saved container/media identity. No upload is repeated.", async token =>
                    {
                        InstagramPublishingGrant grant = await client.GetInstagramPublishingGrantAsync(workspace, token);
                        var service = new InstagramPublishingService(workspace, job.Request.InstagramId, config.GraphVersion, new MetaBrokerHttpTransport(), new InstagramBinaryTransport());
                        return await InstagramJobs().FinishSavedUploadAsync(workspace, job.Id, job.ContainerId, grant, service, true, token);
                    }, null, "Instagram");
                // A null result or a workspace switch during the await ends without a refresh or
                // notice.
                if (saved == null || Wid != workspace) return;
                RefreshSavedAppSchedule(workspace);
                // A Published status gets the confirmation text; any other status shows the
                // repository's display message for the job.
                Notify(saved.Status == "Published" ? "Instagram confirmed this reel was published." : InstagramLocalJobRepository.DisplayMessage(saved));
            }
            catch (Exception ex) { PublishingAttention(this, "Instagram", "Instagram job needs attention", ex.Message); }
        }

        /// <summary>
        /// A missed, never-sent release gets a new future time through the same checks as a move;
        /// no catch-up post is sent.
        /// </summary>
        async void RecoverMissedInstagramJob(InstagramLocalJob job)
        {
            string workspace = job.Request.WorkspaceId;
            // CanRecoverMissed is checked again here, since the job passed in may have been
            // captured when an earlier list was drawn.
            if (demo || Wid != workspace || !InstagramLocalJobRepository.CanRecoverMissed(job)) return;
            string zone = Zone;
            var w = PlatformDialog("Instagram", "Choose a new time", 420, 340);
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(Text(DisplayTitle(job.Request.Source), 14, Ink, true));
            panel.Children.Add(Text("The release was missed and nothing was sent. Choose a new time in " + zone + " (yyyy-MM-dd HH:mm).", 12, Muted, false));
            // The suggestion is one hour from now in the workspace zone, cut to the whole hour by
            // the format: if that is 15:20 local, the field shows 15:00.
            var target = Input(Local(DateTime.UtcNow.AddHours(1), zone).ToString("yyyy-MM-dd HH:00"));
            target.Margin = new Thickness(0, 10, 0, 10);
            panel.Children.Add(target);
            var status = Text("", 12, Muted, false);
            panel.Children.Add(status);
            DateTime? chosen = null;
            var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            row.Children.Add(Button("Cancel", w.Close));
            // A time that Engine.ToUtc rejects with ArgumentException is shown in the status line
            // and the dialog stays open; only a parsed time closes it with chosen set.
            row.Children.Add(Button("Save new time", () => { try { chosen = Engine.ToUtc(target.Text.Trim(), zone); w.Close(); } catch (ArgumentException ex) { status.Text = ex.Message; } }, true));
            panel.Children.Add(row);
            w.Content = panel;
            w.ShowDialog();
            // Cancel or closing the window leaves chosen null, so nothing is checked or saved.
            if (chosen == null || Wid != workspace) return;
            try
            {
                var client = MetaClient();
                // Posting access is confirmed before the job is changed; a null grant or a
                // workspace switch stops here.
                var grant = await MetaOperation("Check Instagram account", "Checking posting access before saving the new local time.", token => client.GetInstagramPublishingGrantAsync(workspace, token), null, "Instagram");
                if (grant == null || Wid != workspace) return;
                // The grant must belong to this workspace and to the same Instagram account the
                // job was created for, otherwise the change is refused.
                if (grant.WorkspaceId != workspace || grant.InstagramId != job.Request.InstagramId) throw new InvalidOperationException("Reconnect the original Instagram account before changing this job.");
                // Runs off the UI thread; the job is identified by its operation id, account and
                // old target, and moved to the chosen UTC time with the current time and zone.
                await Task.Run(() => InstagramJobs().RescheduleUnsent(workspace, job.Request.OperationId, job.Request.InstagramId, job.Request.TargetUtc, chosen.Value, DateTime.UtcNow, zone, () => { }, CancellationToken.None, true));
                boardEvidenceRows = null;
                RefreshSavedAppSchedule(workspace);
                Notify("Instagram job saved for the new time. No post was sent now.");
                // The list is reopened so the job appears with its new time.
                ShowInstagramJobs();
            }
            catch (Exception ex) { PublishingAttention(this, "Instagram", "Instagram job needs attention", ex.Message); }
        }

        /// <summary>
        /// The Instagram account to post as, with its publishing grant confirmed; null after a
        /// notice when none is connected.
        /// </summary>
        MetaReadIdentity InstagramPublishingIdentity()
        {
            // Demonstration mode never returns an identity; it shows a notice and returns null.
            if (demo) { UiNotice.Show(this, "Live Instagram publishing is disabled in demonstration mode.", "Demonstration mode"); return null; }
            var identity = MetaIdentity();
            // An identity without an Instagram id counts as not connected.
            if (identity == null || string.IsNullOrWhiteSpace(identity.InstagramId)) { PublishingAttention(this, "Instagram", "Instagram publishing setup", "Connect the intended Instagram professional account in Accounts first."); return null; }
            return identity;
        }

        /// <summary>
        /// Schedules one or more videos as Instagram app jobs: each row has its own time, caption,
        /// native-review tick and another-copy choice. Post now goes to the single-video review.
        /// </summary>
        void OpenInstagramScheduling(Video source = null, bool postNow = false, DateTime? suggestedTargetUtc = null)
        {
            if (busy) return;
            // Post now with a source opens the single-video review instead; post now without a
            // source falls through to the scheduling list.
            if (postNow && source != null) { OpenInstagramPostNow(source); return; }
            var identity = InstagramPublishingIdentity();
            if (identity == null) return;
            string workspace = Wid, account = identity.InstagramId, zone = Zone;
            var preferences = state.SettingsFor(workspace);
            // Without a source, every library video not removed from the library becomes a row,
            // each unticked.
            var videos = source != null ? new List<Video> { source } : Videos.Where(v => !v.RemovedFromLibrary).ToList();
            // A source from another workspace throws instead of showing a notice, after the
            // identity check has already run.
            if (source != null && source.WorkspaceId != workspace) throw new InvalidOperationException("Choose a source from this creator’s workspace.");
            if (videos.Count == 0) { Notify("Import a video before scheduling Instagram."); return; }
            var w = PlatformDialog("Instagram", "Schedule Instagram videos", 760, 640);
            var root = new DockPanel { Margin = new Thickness(20) };
            var top = Stack(Text("Post as @" + identity.InstagramUsername, 14, Ink, true),
                Text("Times are in " + zone + " (yyyy-MM-dd HH:mm). Midnight sends each reel at its time while it stays open; this is not an Instagram native schedule.", 12, Muted, false));
            DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
            // The stored preference is nullable; only an explicit true ticks the box.
            var copyDefault = new CheckBox { Content = "Allow another copy by default", IsChecked = preferences.InstagramAllowAnotherCopy == true, Margin = new Thickness(0, 8, 0, 0) };
            var acknowledgement = new CheckBox { Content = "I understand Midnight must stay open and this PC awake at each release.", IsChecked = preferences.InstagramAppSchedulingAccepted, Margin = new Thickness(0, 6, 0, 0) };
            var status = Text("", 12, Muted, false);
            var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            footer.Children.Add(copyDefault); footer.Children.Add(acknowledgement); footer.Children.Add(status);
            var reviews = new List<InstagramReviewRow>();
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            actions.Children.Add(Button("View app jobs", () => OpenJobsFromPreferences(w)));
            if (source != null) actions.Children.Add(Button("Post now instead", () => OpenPostNowFromPreferences(w, source)));
            actions.Children.Add(Button("Cancel", w.Close));
            actions.Children.Add(Button("Save Instagram schedule", async () =>
            {
                // Preferences are saved first; if that fails the message is shown and nothing is
                // queued.
                try { SaveInstagramAccountPreferences(workspace, preferences, copyDefault, acknowledgement); }
                catch (Exception ex) { status.Text = ex.Message; return; }
                await QueueInstagramSchedule(workspace, account, zone, w, reviews, acknowledgement, status);
            }, true));
            footer.Children.Add(actions);
            DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
            var list = new StackPanel();
            foreach (var video in videos)
            {
                // Each row starts at the suggested time or one hour from now; a suggested time
                // keeps its minutes, the default is cut to the whole hour.
                var suggested = suggestedTargetUtc ?? DateTime.UtcNow.AddHours(1);
                var row = new InstagramReviewRow
                {
                    Source = video,
                    Selected = new CheckBox { Content = DisplayTitle(video), IsChecked = source != null, FontWeight = FontWeights.SemiBold },
                    Target = Input(Local(suggested, zone).ToString(suggestedTargetUtc == null ? "yyyy-MM-dd HH:00" : "yyyy-MM-dd HH:mm")),
                    Caption = Input(video.Caption ?? ""),
                    NativeReview = new CheckBox { Content = "I checked Instagram for an existing copy and my daily posting plan." },
                    AnotherCopy = new CheckBox { Content = "Another copy", IsChecked = copyDefault.IsChecked == true }
                };
                row.Caption.AcceptsReturn = true; row.Caption.TextWrapping = TextWrapping.Wrap; row.Caption.MinHeight = 60;
                WireInstagramReviewRow(row);
                reviews.Add(row);
                var card = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
                card.Children.Add(row.Selected);
                card.Children.Add(Field("Release time", row.Target));
                card.Children.Add(Field("Caption", row.Caption));
                card.Children.Add(row.NativeReview);
                card.Children.Add(row.AnotherCopy);
                list.Children.Add(card);
            }
            // Ticking or unticking the default passes both boxes' changes to
            // ApplyInstagramCopyDefault for all rows.
            copyDefault.Checked += (_, __) => ApplyInstagramCopyDefault(reviews, copyDefault);
            copyDefault.Unchecked += (_, __) => ApplyInstagramCopyDefault(reviews, copyDefault);
            root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            w.Content = root;
            w.ShowDialog();
        }

        /// <summary>
        /// Reviews one video for immediate Instagram posting. An earlier unconfirmed post of the
        /// same source must be acknowledged with the another-copy choice before a new one is sent.
        /// </summary>
        void OpenInstagramPostNow(Video source)
        {
            if (busy || source == null) return;
            var identity = InstagramPublishingIdentity();
            if (identity == null) return;
            string workspace = Wid, account = identity.InstagramId, zone = Zone;
            if (source.WorkspaceId != workspace) throw new InvalidOperationException("Choose a source from this creator’s workspace.");
            bool priorUnconfirmed;
            // Blocks a silent repeat: an earlier job for the same account and the same source hash
            // that still needs account identity revalidation counts as an unconfirmed prior post.
            // A read failure shows the error and opens nothing.
            try { priorUnconfirmed = ReadRecoveredInstagramJobs(workspace).Any(j => j.Request.InstagramId == account && j.Request.Source.Hash == source.Hash && j.AccountIdentityRevalidationRequired); }
            catch (Exception ex) { UiNotice.Show(this, ex.Message, "Instagram app jobs"); return; }
            // Made once per dialog, so every press of Post now in this window submits under the
            // same operation id.
            string operation = Guid.NewGuid().ToString("N");
            var w = PlatformDialog("Instagram", "Post to Instagram now", 560, 520);
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(Text("Post as @" + identity.InstagramUsername, 14, Ink, true));
            panel.Children.Add(Text(DisplayTitle(source), 13, Muted, false));
            var caption = Input(source.Caption ?? "");
            caption.AcceptsReturn = true; caption.TextWrapping = TextWrapping.Wrap; caption.MinHeight = 120;
            panel.Children.Add(Field("Caption", caption));
            // Like the scheduling dialog, only a stored true pre-ticks the copy choice.
            var copyChoice = new CheckBox { Content = "Post another copy", IsChecked = state.SettingsFor(workspace).InstagramAllowAnotherCopy == true, Margin = new Thickness(0, 8, 0, 0) };
            if (priorUnconfirmed) panel.Children.Add(Text("An earlier post of this video is not confirmed yet. Midnight checks it first; choose Post another copy to send a new one.", 12, Muted, false));
            panel.Children.Add(copyChoice);
            var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            row.Children.Add(Button("Cancel", w.Close));
            // A copy of the source made by CopyReviewSource is submitted, along with the caption
            // box, copy choice and the window.
            var post = Button("Post now", async () => await SubmitInstagramReview(workspace, account, operation, CopyReviewSource(source), identity.InstagramUsername, zone, priorUnconfirmed, caption, copyChoice, w), true);
            if (priorUnconfirmed)
            {
                // With an unconfirmed prior post, Post now stays disabled unless Post another copy
                // is ticked, and follows the box as it changes.
                post.IsEnabled = copyChoice.IsChecked == true;
                copyChoice.Checked += (_, __) => post.IsEnabled = true;
                copyChoice.Unchecked += (_, __) => post.IsEnabled = false;
            }
            row.Children.Add(post);
            panel.Children.Add(row);
            w.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            w.ShowDialog();
        }

        /// <summary>
        /// A platform card on the Accounts page: title, status line and note on top, then the
        /// details, the action row and the primary account button.
        /// </summary>
        UIElement CompactAccountCard(UIElement header, UIElement status, UIElement note, UIElement actions, UIElement details, Button primary)
        {
            var body = new StackPanel();
            body.Children.Add(header);
            // Each spacer is added only together with the section it separates, so absent sections
            // leave no gaps.
            if (status != null) { body.Children.Add(status); body.Children.Add(new Border { Height = 10 }); }
            if (note != null) body.Children.Add(note);
            if (details != null) { body.Children.Add(new Border { Height = 8 }); body.Children.Add(details); }
            if (actions != null) { body.Children.Add(new Border { Height = 10 }); body.Children.Add(actions); }
            // The primary button is left-aligned and pushed 12 below the content above it.
            if (primary != null) { primary.HorizontalAlignment = HorizontalAlignment.Left; primary.Margin = new Thickness(0, 12, 0, 0); body.Children.Add(primary); }
            // Only a bottom border line is drawn, separating this card from the next.
            return new Border { Child = body, Background = AppearancePreferences.Brush("Surface"), BorderBrush = Hex("#DDE4ED"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 6, 15, 16), Margin = new Thickness(0, 0, 23, 16) };
        }

        /// <summary>
        /// Facebook publishing state of the connected Page; without publishing consent the row
        /// gets the action that asks Meta for it.
        /// </summary>
        TextBlock MetaPublishingStatus(WrapPanel row)
        {
            bool enabled = false;
            // Demonstration mode skips the check and counts as not enabled; a failed check stores
            // its message in metaError and also counts as not enabled.
            if (!demo) { try { enabled = MetaClient().HasPublishingPermission(Wid); } catch (Exception ex) { metaError = ex.Message; } }
            // The button is added to the caller's row only for a live connection without
            // publishing permission.
            if (!enabled && !demo) row.Children.Add(Button("Enable Facebook publishing", reAuthMeta));
            return Text(enabled ? "Facebook publishing enabled for this Page." : "Read-only connection · Facebook publishing is not enabled.", 12, enabled ? Hex("#138F80") : Muted, false);
        }
    }
}
