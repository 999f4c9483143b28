/*
 * Runs the Facebook publishing path from the main window. reAuthMeta upgrades an existing read
 * connection to publishing permission and then checks that the Page and linked Instagram are
 * unchanged. OpenFacebookPublishing checks the mode, the permission and the source, then
 * ShowFacebookPublishFormCore snapshots app state, looks for a pending upload of the same source
 * and hands off to CreateFacebookPublishForm. That form either starts a new publication or locks
 * its fields to a saved job and continues it. Each async step captures the workspace id first and
 * returns if Wid changed while awaiting, so results never land in another creator's workspace.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        async void reAuthMeta()
        {
            // Demonstration mode returns before any Meta client is created, so no consent flow can
            // start.
            if (demo) { UiNotice.Show(this, "Demonstration mode does not request account permissions.", "Demonstration mode"); return; }
            // Captured before the awaits so the check after consent can tell whether the user
            // switched workspace meanwhile.
            var workspace = Wid;
            MetaConnectionClient client;
            MetaReadIdentity existing;
            try
            {
                client = MetaClient();
                existing = client.GetIdentity(workspace);
                // Throwing here sends the missing-identity case through the same catch and notice
                // as a failure inside MetaClient or GetIdentity.
                if (existing == null) throw new InvalidOperationException("Connect and select a verified Facebook Page first.");
            }
            catch (Exception error)
            {
                UiNotice.Show(this, error.Message, "Meta connection required");
                return;
            }
            string linked = string.IsNullOrWhiteSpace(existing.InstagramUsername)
                ? "No linked professional Instagram account."
                : "Linked Instagram: @" + existing.InstagramUsername;
            // Any answer other than Yes, including closing the notice, ends the method without
            // contacting Meta.
            if (UiNotice.Show(this, "Enable publishing permission for " + existing.PageName + "?\n\n" + linked + "\n\nMeta opens in MM to request Page post management and Instagram content publishing permissions, alongside existing read access. The selected Page and linked Instagram must stay the same.\n\nThis authorizes the connection only. It does not upload, schedule, delete, promote or spend money. If consent fails or is cancelled, your existing read connection stays intact.", "Enable Meta publishing", MessageBoxButton.YesNo, MessageBoxImage.Question, "Continue to Meta") != MessageBoxResult.Yes) return;
            var grants = await MetaOperation("Enable Meta publishing", "Complete the additional permissions in MM. No posts are being created.", token => client.AuthorizeAndSelectPublishingPage(workspace, token));
            // A null result is treated as a failed or cancelled consent. The method also stops if
            // the workspace changed during the await.
            if (grants == null || Wid != workspace) return;
            var current = client.GetIdentity(workspace);
            // Identity is read again after consent. Success needs the same PageId and InstagramId
            // as before plus a reported publishing permission; any difference shows a notice and
            // skips BuildShell.
            if (current == null || current.PageId != existing.PageId || current.InstagramId != existing.InstagramId || !client.HasPublishingPermission(workspace))
            {
                UiNotice.Show(this, "Publishing permission was not verified for the same Page and linked Instagram. No posting action was performed.", "Meta publishing needs attention");
                return;
            }
            // The shell is rebuilt so the new permission state appears before the confirmation
            // notice.
            BuildShell();
            UiNotice.Show(this, "Publishing permission is verified for " + current.PageName + ". You can review your scheduled posts in Accounts.", "Meta publishing authorized");
        }

        /// <summary>
        /// async void entry point. Exceptions from the core, including the workspace-mismatch
        /// throw, are caught here and shown as a publishing notice instead of escaping the event.
        /// </summary>
        async void OpenFacebookPublishing(Video selected, DateTime? suggestedTargetUtc, bool postNow)
        {
            try
            {
                await OpenFacebookPublishingCore(selected, suggestedTargetUtc, postNow);
            }
            catch (Exception error)
            {
                PublishingAttention(this, "Facebook", "Facebook publishing needs attention", error.Message);
            }
        }


        async Task OpenFacebookPublishingCore(Video selected, DateTime? suggestedTargetUtc, bool postNow)
        {
            // A busy window ignores the request silently.
            if (busy) return;
            if (demo) { UiNotice.Show(this, "Live Facebook publishing is disabled in demonstration mode.", "Demonstration mode"); return; }
            var identity = MetaIdentity();
            if (identity == null || !MetaClient().HasPublishingPermission(Wid)) { PublishingAttention(this, "Facebook", "Facebook publishing setup", "Connect the intended Page and enable Facebook publishing in Accounts first. Your read-only connection stays available."); return; }
            // With no video, a picker opens and its callback re-enters through the wrapper with
            // the same target time and post-now flag.
            if (selected == null) { ChooseCommandVideo("Choose a video for Facebook", v => OpenFacebookPublishing(v, suggestedTargetUtc, postNow)); return; }
            if (selected.WorkspaceId != Wid) throw new InvalidOperationException("Choose a source from this creator’s workspace.");
            await ShowFacebookPublishFormCore(selected, identity, suggestedTargetUtc, postNow);
        }

        /// <summary>
        /// Works on a private copy of state so later edits to the live state do not change the
        /// source or settings the form reads.
        /// </summary>
        async Task ShowFacebookPublishFormCore(Video source, MetaReadIdentity identity, DateTime? suggestedTargetUtc, bool postNow)
        {
            var workspace = Wid;
            AppState snapshot;
            var json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            // Serializing and deserializing builds new objects, giving a copy detached from state.
            // The 16 MB limit caps how large the serialized state may be.
            snapshot = json.Deserialize<AppState>(new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Serialize(state));
            Func<Video> currentSource = () => snapshot.Videos.FirstOrDefault(video => video.Id == source.Id && video.WorkspaceId == workspace);
            var v = currentSource();
            // Returns quietly when the video no longer exists in this workspace's snapshot.
            if (v == null) return;
            MetaPublishingJob pending = null;
            // The journal lookup runs off the UI thread and matches on workspace, Page id, file
            // hash and length, so a renamed copy of the same file still finds its pending upload.
            try { pending = await Task.Run(() => FacebookJournal().GetPendingForSource(workspace, identity.PageId, v.Hash, v.Length)); }
            catch (Exception error) { PublishingAttention(this, "Facebook", "Facebook upload needs attention", error.Message); return; }
            if (Wid != workspace) return;
            // When an upload is already pending, the user must confirm. The callback lets them
            // open the saved operation instead; declining returns without a form.
            if (pending != null && !ConfirmAnotherPlatformCopy("Facebook", DisplayTitle(v), pending.State, () => { ShowFacebookSavedOperation(pending, identity); })) return;
            // The pending OperationId is passed as the acknowledged operation so the journal Load
            // in the form returns that job. The form is shown modally.
            CreateFacebookPublishForm(v, identity, workspace, snapshot, false, suggestedTargetUtc, pending == null ? null : pending.OperationId, postNow).ShowDialog();
        }

        Window CreateFacebookPublishForm(Video video, MetaReadIdentity identity, string workspace, AppState snapshot, bool fixture, DateTime? suggestedTargetUtc, string acknowledgedOperation = null, bool? initialPostNow = null)
        {
            var defaults = snapshot.Settings ?? new Settings();
            var job = FacebookJournal().Load(workspace, identity.PageId, acknowledgedOperation);
            var window = PlatformDialog("Facebook", "Publish to Facebook", 650, 720);
            // Shared by the closing handler, begin and the cancel button to tell whether a
            // publication is in progress.
            bool running = false;
            // Closing the window during a run cancels the shared account token. Fixture forms
            // attach no handler.
            if (!fixture) window.Closing += (s, a) => { if (running && accountCancellation != null) accountCancellation.Cancel(); };
            var form = new StackPanel { Margin = new Thickness(28) };
            var title = TextField(System.IO.Path.GetFileNameWithoutExtension(video.Path)); var caption = TextField(defaults.AutomaticCaption ? "" : (video.Caption ?? "")); caption.AcceptsReturn = true; caption.TextWrapping = TextWrapping.Wrap; caption.MinHeight = 130;
            // The suggested time is held in UTC and shown in the workspace's time zone, which the
            // publication reads it in, in the same format as the field label.
            var zone = snapshot.SettingsFor(workspace).TimeZoneId;
            // For example, a UTC time of 14:30 in a zone at UTC+2 displays as 16:30 in yyyy-MM-dd
            // HH:mm form.
            var target = TextField(suggestedTargetUtc == null ? "" : Local(suggestedTargetUtc.Value, zone).ToString("yyyy-MM-dd HH:mm"));
            // When opened with post-now set, the checkbox is locked checked and the schedule field
            // is hidden and disabled, so it cannot be switched back.
            target.IsEnabled = initialPostNow != true;
            var timing = new StackPanel { Visibility = initialPostNow == true ? Visibility.Collapsed : Visibility.Visible };
            var now = new CheckBox { Content = "Publish now", IsChecked = initialPostNow == true, Foreground = Brushes.White, Margin = new Thickness(0, 10, 0, 4), IsEnabled = initialPostNow != true };
            // The label changes with the saved disclosure default, and the checkbox starts from
            // that default.
            var ai = new CheckBox { Content = defaults.FacebookDisclosureDefault == true ? "Apply Meta’s AI-content label if Facebook is unable to identify it" : "AI-content disclosure", IsChecked = defaults.FacebookDisclosureDefault == true, Foreground = Brushes.White, Margin = new Thickness(0, 10, 0, 4) };
            var manual = new CheckBox { Content = "Apply Meta’s AI-content label now for this upload", IsChecked = false, Foreground = Brushes.White, Margin = new Thickness(0, 8, 0, 0) };
            form.Children.Add(new TextBlock { Text = "Post as " + identity.PageName, Foreground = Brushes.White, FontWeight = FontWeights.Bold });
            if (!string.IsNullOrWhiteSpace(identity.InstagramUsername)) form.Children.Add(new TextBlock { Text = "Paired Instagram account: @" + identity.InstagramUsername, Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 0) });
            form.Children.Add(Field("Title for MM (not the Facebook caption)", title)); form.Children.Add(Field("Optional description caption", caption)); form.Children.Add(ai);
            now.Checked += (s, a) => { timing.Visibility = Visibility.Collapsed; target.IsEnabled = false; };
            now.Unchecked += (s, a) => { timing.Visibility = Visibility.Visible; target.IsEnabled = true; };
            form.Children.Add(now);
            timing.Children.Add(Field(FriendlyZone(zone) + " schedule (YYYY-MM-DD HH:mm)", target)); form.Children.Add(timing);
            if (job != null) form.Children.Add(new TextBlock { Text = "You have an unfinished Facebook upload. Continue it to check for the existing video upload before creating another.", Foreground = Brushes.White, FontWeight = FontWeights.Bold });
            // The click handler starts empty; the real one is attached once begin exists.
            var button = Button("Publish to Facebook", delegate { }, true, true); form.Children.Add(button);
            var cancel = Button("Cancel", delegate { }, false, true); cancel.Visibility = Visibility.Collapsed; form.Children.Add(cancel);
            var anotherCopy = new CheckBox { Content = "Another Facebook copy on the next attempt", IsChecked = false, Foreground = Brushes.White, Margin = new Thickness(0, 6, 0, 6), Visibility = Visibility.Collapsed };
            form.Children.Add(anotherCopy);
            var status = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) }; form.Children.Add(status); form.Children.Add(new TextBlock { Text = "MM must stay open through verification. Published posts come from Meta, including posts you publish directly on Facebook or Instagram.", Opacity = .75, Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 0) });
            window.Content = new ScrollViewer { Content = form };
            // Writes the disclosure and another-copy choices back to settings, unless the
            // workspace changed since the form opened.
            Action rememberChoices = () =>
            {
                if (Wid != workspace) return;
                defaults.FacebookDisclosureDefault = ai.IsChecked == true;
                defaults.FacebookAllowAnotherCopy = anotherCopy.IsChecked == true;
                Save();
            };
            string copyIntent = null;
            // A journaled job overwrites every field with its saved values and locks them, so a
            // continued upload sends the same title, caption, timing and disclosure as the first
            // attempt.
            if (job != null)
            {
                title.Text = job.Title;
                caption.Text = job.Caption;
                ai.IsChecked = job.AiGenerated;
                manual.IsChecked = job.ManualDisclosure;
                target.Text = Local(job.TargetUtc, zone).ToString("yyyy-MM-dd HH:mm");
                now.IsChecked = job.PublishNow;
                title.IsEnabled = caption.IsEnabled = ai.IsEnabled = manual.IsEnabled = target.IsEnabled = now.IsEnabled = false;
                // An ambiguous job is offered as a status check rather than a fresh continuation.
                button.Content = job.State == MetaPublishingState.Ambiguous ? "Check upload status" : "Continue upload";
                cancel.Visibility = Visibility.Visible;
                title.ToolTip = caption.ToolTip = ai.ToolTip = manual.ToolTip = target.ToolTip = "Servers own the existing upload. Cancel to start a new one.";
                if (job.State == MetaPublishingState.Blocked || job.State == MetaPublishingState.NeedsCopyChoice)
                {
                    anotherCopy.Visibility = Visibility.Visible;
                    anotherCopy.IsChecked = defaults.FacebookAllowAnotherCopy == true;
                    // The intent id is fresh for each form instance, so repeated attempts from
                    // this form share one another-copy intent.
                    copyIntent = "another-copy-" + Guid.NewGuid();
                    status.Text = job.State == MetaPublishingState.NeedsCopyChoice ? "This source is already published. If you confirm it once, choose another copy and we will check Reels before uploading again." : "Another Facebook copy is blocked. Turn on the protection in Advanced settings to create another copy.";
                }
            }
            // Fixture forms never publish. During a real run the whole form is disabled, and the
            // finally block re-enables it only if the window is still visible.
            Func<Task> begin = async () => {
                if (fixture) return;
                form.IsEnabled = false;
                running = true;
                try
                {
                    // Choices are saved only when the manual label checkbox is ticked.
                    if (manual.IsChecked == true) rememberChoices();
                    // Target and title are trimmed; the caption is passed untrimmed so its line
                    // breaks and spacing are kept.
                    await RunFacebookPublication(window, form, status, video, identity, workspace, target.Text.Trim(), title.Text.Trim(), caption.Text, ai.IsChecked == true, manual.IsChecked == true, snapshot, null, now.IsChecked == true, anotherCopy.IsChecked == true, acknowledgedOperation, copyIntent);
                }
                catch (Exception error) { PublishingAttention(window, "Facebook", "Facebook upload needs attention", error.Message); }
                finally { running = false; if (window.IsVisible) form.IsEnabled = true; }
            };
            button.Click += async (s, a) => await begin();
            // During a run, Cancel only cancels the shared token and leaves the window open for
            // the result. Otherwise it closes the window. The button is visible only for a loaded
            // job.
            cancel.Click += (s, a) =>
            {
                if (running && accountCancellation != null) { accountCancellation.Cancel(); return; }
                window.Close();
            };
            // The window is returned unshown so the caller decides how to display it.
            return window;
        }

    }
}
