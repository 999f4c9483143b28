/*
 * Runs the YouTube upload review for one local video. It first checks the channel connection, any
 * pending upload record and the channel copies matched to this file, and from them decides whether
 * to publish an existing scheduled copy now, stop with a notice, offer a repost, recover a saved
 * operation, or create another copy. It then builds a modal dialog whose fields come from the
 * saved request, the repost or the video. The buttons only record a choice and close the window;
 * the upload runs after ShowDialog returns, through the afterReview delegate, and only if the
 * active workspace is still the one captured at the start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using MediaDrawing = System.Drawing;
using BtBitmap = System.Windows.Controls.Button;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Flags and arguments interact: anotherCopy clears any repost, a recovered saved request
        /// makes every field read-only, and demo mode skips all remote lookups and recovery.
        /// </summary>
        private async Task PublishYouTubeDialogCore(Video video, RemoteVideo repost, DateTime? repostUtc, bool postNow, bool anotherCopy)
        {
            // Leaves silently when another operation is running, when no video is given, or when
            // the video belongs to a workspace other than the active one.
            if (busy || video == null || video.WorkspaceId != Wid) return;
            // The workspace is captured before any await so that later checks against Wid can
            // detect a workspace switch made while a scan or dialog was open.
            string workspace = Wid;
            // Demo mode uses a fixed identity, so the connection check below only applies outside
            // demo mode.
            AccountIdentity identity = demo ? new AccountIdentity { WorkspaceId = Wid, DisplayName = "Example creator · demonstration", ChannelId = "UCabcdefghijklmnopqrstuv" } : ConnectedIdentity();
            if (identity == null)
            {
                PublishingAttention(this, "YouTube", "Connect YouTube", "Connect your YouTube channel to upload this video.");
                return;
            }
            YouTubeUploadResult pending = null;
            string acknowledgedOperation = null;
            var channelVideos = new List<RemoteVideo>();
            if (!demo)
            {
                // Future repost selection starts from already matched source copies on the chosen channel.
                pending = AccountConnections.GetPendingUpload(workspace, identity.ChannelId, video.Hash);
                // The channel scan runs only when there is neither a pending upload nor a
                // caller-supplied repost; otherwise channelVideos stays an empty list.
                if (pending == null && repost == null)
                {
                    var snapshot = VisualStateSnapshot();
                    // The scan runs on the thread pool with a snapshot taken on the UI thread,
                    // wrapped in MetaOperation, which is passed a cancellation token.
                    channelVideos = await MetaOperation("Checking existing YouTube copies", "Matching this file against the selected channel before opening review.", token => Task.Run(() => YouTubeSourceCopies(snapshot, workspace, identity.ChannelId, video, token)), null, "YouTube", null);
                    // A null result ends the flow, as does a workspace change during the scan.
                    if (channelVideos == null || Wid != workspace) return;
                }
                if (pending != null || repost != null || channelVideos.Count != 0)
                {
                    // When a future, not yet public copy exists, no confirmation is asked here,
                    // because the branch below handles that copy instead of creating a new one.
                    if (!anotherCopy && !channelVideos.Any(x => x.PublishAtUtc.HasValue && x.PrivacyStatus != "public"))
                    {
                        // NeedsVerification is shown to the user as "Awaiting confirmation"; any
                        // other pending status is shown unchanged.
                        var existing = pending == null ? null : pending.Status == "NeedsVerification" ? "Awaiting confirmation" : pending.Status;
                        if (!ConfirmAnotherPlatformCopy("YouTube", DisplayTitle(video), existing, null)) return;
                        anotherCopy = true;
                    }
                }
                // Choosing another copy records which pending operation was acknowledged and drops
                // the repost, so the request becomes a plain new upload.
                if (anotherCopy) { acknowledgedOperation = pending == null ? null : pending.OperationId; repost = null; }
            }
            if (!anotherCopy && repost == null && !demo)
            {
                // Takes the first scheduled non-public copy in the order the scan returned them.
                var earliest = channelVideos.FirstOrDefault(x => x.PublishAtUtc.HasValue && x.PrivacyStatus != "public");
                if (earliest != null)
                {
                    // With postNow the existing scheduled copy is published instead of uploading
                    // again; otherwise the user is sent to that copy's calendar card.
                    if (postNow)
                    {
                        await PublishYouTubeNowAsync(video, earliest);
                        return;
                    }
                    UiNotice.Show(this, "This video already has a future YouTube upload. Open its calendar card to move that scheduled copy. A repost creates another copy of a published video; it does not replace a scheduled upload.", "Already scheduled on YouTube");
                    return;
                }
                // With nothing scheduled, the most recently published public copy that YouTube has
                // finished processing becomes the repost candidate; with none, repost stays null
                // and this is a first upload.
                repost = channelVideos.Where(x => x.PrivacyStatus == "public" && x.UploadStatus == "processed").OrderByDescending(x => x.PublishedAtUtc).FirstOrDefault();
            }
            // The repost here may come from the caller or from the line above; either way post-now
            // on an already public source stops.
            if (postNow && repost != null)
            {
                UiNotice.Show(this, "This source is already public on YouTube. Review its existing post before creating another copy.", "Already posted");
                return;
            }
            YouTubeUploadRequest original = null;
            YouTubeUploadResult saved = null;
            try
            {
                // The pending record is read again and skipped for demo and for another copy,
                // since an acknowledged copy must not resume the old operation.
                saved = demo || anotherCopy ? null : AccountConnections.GetPendingUpload(workspace, identity.ChannelId, video.Hash);
                if (saved != null) original = AccountConnections.GetYouTubeUploadRequest(workspace, saved.OperationId);
            }
            catch (Exception recover) { UiNotice.Show(this, recover.Message, "Upload recovery"); return; }
            // A record whose request cannot be loaded blocks the dialog rather than falling
            // through to a new upload.
            if (saved != null && original == null) { UiNotice.Show(this, "This source already has an upload record, but its saved request cannot be recovered. Inspect the channel and the protected operation record before trying again. Midnight will not create a duplicate upload.", "Upload needs attention"); return; }
            if (repost != null)
            {
                var repostSource = RemoteSourceLinks.Resolve(state, workspace, identity.ChannelId, repost.Id);
                // The repost must resolve to this exact local file, matching both Id and Hash, on
                // the connected channel; any mismatch stops the review.
                if (repostSource == null || repostSource.Id != video.Id || repostSource.Hash != video.Hash || repost.ChannelId != identity.ChannelId) { UiNotice.Show(this, "Refresh the exact source match before reviewing this repost.", "Repost needs verification"); return; }
                // A saved upload that is verified, complete and is itself the repost target no
                // longer blocks, so it is cleared and the dialog opens as a repost instead of
                // recovery.
                if (saved != null && saved.Verified && saved.UploadComplete && saved.RemoteId == repost.Id) { saved = null; original = null; }
                if (saved != null) { UiNotice.Show(this, "Another upload of this source needs verification first. The original post will not be bypassed.", "Repost needs verification"); return; }
            }
            // From here on, recovery means the dialog shows the saved request read-only and cannot
            // build a new one.
            bool recovery = original != null;
            string zone = state.SettingsFor(workspace).TimeZoneId;
            // Height is ActualHeight minus 40, kept between 620 and 760: a 900 window gives 760, a
            // 500 window gives 620.
            var w = PlatformDialog("YouTube", recovery ? "Existing YouTube upload" : "Schedule on YouTube", 790, Math.Min(760, Math.Max(620, ActualHeight - 40)));
            var grid = new Grid { Margin = new Thickness(18) };
            w.Content = grid;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var preview = Thumbnail(video, 56, false, true, false, false); preview.MaxWidth = 95;
            grid.Children.Add(Stack(ContentIdentityHeader(video, DisplayTitle(video), preview), Text("YouTube · " + identity.DisplayName + " · " + FriendlyZone(), AccountBodySize, Muted, false)));
            var scroll = new ScrollViewer { Content = new StackPanel(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 14, 0, 8) };
            Grid.SetRow(scroll, 1); grid.Children.Add(scroll);
            var body = (StackPanel)scroll.Content;
            body.Children.Add(Text("Video title", 12, Ink, true));
            // Field values prefer the saved request, then the repost, then the local video;
            // recovery locks the title.
            var title = Input(recovery ? original.Title : repost != null ? repost.Title : (video.Title ?? "").Trim()); AutomationProperties.SetName(title, "YouTube video title"); title.MaxLength = 100; title.IsReadOnly = recovery; body.Children.Add(title);
            body.Children.Add(Text("Description and hashtags", 12, Ink, true));
            var description = Input(recovery ? original.Description : repost != null ? repost.Description : StudioCaption(video, false, "YouTube")); AutomationProperties.SetName(description, "YouTube description and hashtags"); description.Height = 95; description.MaxLength = 5000; description.TextWrapping = TextWrapping.Wrap; description.AcceptsReturn = true; description.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; description.IsReadOnly = recovery; body.Children.Add(description);
            // Length is in bytes: 52428800 bytes shows as 50.0 MB.
            var fileDetails = new Expander { Header = "Source file", Margin = new Thickness(0, 4, 0, 6), Content = Text(SourceFilename(video) + " · " + (video.Length / 1048576.0).ToString("0.0") + " MB", AccountBodySize, Muted, false) };
            body.Children.Add(fileDetails);
            // Recovery shows no pickers; the thumbnail reads as null and playlists come straight
            // from the saved request.
            Func<YouTubeThumbnailImage> selectedThumbnail = recovery ? (() => null) : AddYouTubeThumbnailPicker(w, body);
            Func<List<string>> playlistSelection = recovery ? () => original.PlaylistIds : AddPlaylistPicker(w, body, workspace, identity.ChannelId);
            // Tags are copied into a new list, with an empty list when the chosen source has none.
            var keywordTags = new List<string>((recovery ? original.Tags : repost != null ? repost.Tags : video.SeoTags) ?? new List<string>());
            var keywordHeader = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 3) };
            var keywordBadge = PlatformChip("YouTube", null); keywordBadge.Margin = new Thickness(0, 0, 5, 0);
            keywordHeader.Children.Add(keywordBadge);
            keywordHeader.Children.Add(Text("YouTube keyword tags (" + keywordTags.Count + ")", 12, Ink, true));
            var keywordText = Text(keywordTags.Count == 0 ? "No keyword tags saved for this video." : string.Join(" · ", keywordTags), 12, keywordTags.Count == 0 ? Muted : Ink, false);
            keywordText.TextWrapping = TextWrapping.Wrap; keywordText.Margin = new Thickness(0, 0, 0, 8);
            var keywordDetails = new Expander { Header = keywordHeader, Content = keywordText, IsExpanded = false };
            AutomationProperties.SetName(keywordDetails, "YouTube keyword tags (" + keywordTags.Count + ")");
            body.Children.Add(keywordDetails);
            // Post now can only be changed for a fresh upload; recovery shows the saved choice and
            // a repost keeps it off.
            var nowChoice = new CheckBox { Content = "Post now · public as soon as YouTube finishes processing", IsChecked = recovery ? original.PublishNow : postNow, IsEnabled = !recovery && repost == null, Margin = new Thickness(0, 8, 0, 4) }; body.Children.Add(nowChoice);
            var dateRow = new Grid { Margin = new Thickness(0, 8, 0, 10) }; dateRow.ColumnDefinitions.Add(new ColumnDefinition()); dateRow.ColumnDefinitions.Add(new ColumnDefinition());
            // Default time is tomorrow at 07:00 from LocalNow; saved or selected UTC times are
            // converted with the workspace zone, so 14:00 UTC in a UTC+2 zone shows 16:00.
            var local = recovery ? TimeZoneInfo.ConvertTimeFromUtc(original.PublishAtUtc, TimeZoneInfo.FindSystemTimeZoneById(zone)) : repostUtc.HasValue ? TimeZoneInfo.ConvertTimeFromUtc(repostUtc.Value, TimeZoneInfo.FindSystemTimeZoneById(zone)) : LocalNow().Date.AddDays(1).AddHours(7);
            var day = Input(local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); AutomationProperties.SetName(day, "Publish date, YYYY-MM-DD"); day.IsReadOnly = recovery; day.Margin = new Thickness(0, 5, 12, 0); dateRow.Children.Add(Stack(Text("Publish date · YYYY-MM-DD", 12, Ink, true), day));
            var time = Input(local.ToString("HH:mm", CultureInfo.InvariantCulture)); AutomationProperties.SetName(time, "Publish time, 24-hour " + FriendlyZone()); time.IsReadOnly = recovery;
            var timeBox = Stack(Text("Time · 24-hour · " + FriendlyZone(), 12, Ink, true), time);
            // In recovery the date and time are never read, so timing suggestions are not built
            // from them.
            Func<DateTime?> readFriendlyLocal = () => recovery ? null : ReadDialogLocal(grid, day, time, zone);
            var timeSource = new PostingTimeSource(readFriendlyLocal, recovery ? "Saved upload time" : repostUtc.HasValue ? "Selected schedule time" : "MM default");
            dateRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dateRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var timeLabel = TimeSourceLabel(timeSource); Grid.SetRow(timeLabel, 1); Grid.SetColumnSpan(timeLabel, 2); dateRow.Children.Add(timeLabel);
            // The text handlers capture the variable, not its value, so assigning the real
            // delegate further down is enough as long as no text changes before then.
            Action updateTiming = null;
            day.TextChanged += (_, __) => updateTiming();
            time.TextChanged += (_, __) => updateTiming();
            Grid.SetColumn(timeBox, 1); dateRow.Children.Add(timeBox); body.Children.Add(dateRow);
            // A time picked from the suggestions; the default-times flag stays off in this dialog.
            var displayedTimes = new Dictionary<string, DateTime>(); bool postingOrderUsesDefaultYouTubeTimes = false;
            // Picking a suggested time stores it in displayedTimes, which later takes precedence
            // over the typed date and time.
            StackPanel timing = recovery ? new StackPanel() : PostingTimePanel(new[] { "YouTube" }, readFriendlyLocal, value => displayedTimes["YouTube"] = value, !repostUtc.HasValue, timeSource, false); body.Children.Add(timing);
            // Each change rebuilds the suggestion panel from scratch; with Post now checked or an
            // unreadable date and time, the panel stays empty and the time box border changes.
            updateTiming = () => { var panel = timing as StackPanel; if (panel != null) panel.Children.Clear(); time.BorderBrush = nowChoice.IsChecked == true || postingOrderUsesDefaultYouTubeTimes ? Theme.BorderStrong : Line; if (nowChoice.IsChecked == true || readFriendlyLocal() == null || postingOrderUsesDefaultYouTubeTimes) return; if (panel != null) panel.Children.Add(PostingTimePanel(new[] { "YouTube" }, readFriendlyLocal, value => displayedTimes["YouTube"] = value, !repostUtc.HasValue, timeSource, false)); };
            nowChoice.Checked += (_, __) => { updateTiming(); ResizeDialogForContent(w, grid); };
            nowChoice.Unchecked += (_, __) => { updateTiming(); ResizeDialogForContent(w, grid); };
            // Runs once so the initial border and panel match the starting values.
            updateTiming();
            var defaults = state.SettingsFor(workspace);
            // Index 0 means no answer, 1 no and 2 yes; saved publishing defaults preselect an
            // answer, otherwise the user must choose.
            var audience = new ComboBox { ItemsSource = new[] { "Choose an audience", "No — not made for kids", "Yes — made for kids" }, SelectedIndex = recovery ? (original.MadeForKids == true ? 2 : 1) : defaults.AutoPublishDefaultsSet ? (defaults.AutoPublishMadeForKids ? 2 : 1) : 0, IsEnabled = !recovery, Margin = new Thickness(0, 6, 0, 10) };
            body.Children.Add(Text("YouTube audience declaration", 12, Ink, true));
            AutomationProperties.SetName(audience, "YouTube audience declaration");
            body.Children.Add(audience);
            // A video already marked as AI generated always preselects yes, ahead of any saved
            // default.
            var synthetic = new ComboBox { ItemsSource = new[] { "Choose AI disclosure", "No altered or synthetic content requiring disclosure", "Yes — altered or synthetic content" }, SelectedIndex = recovery ? (original.AiGenerated == true ? 2 : 1) : video.AiGenerated ? 2 : defaults.AutoPublishDefaultsSet ? (defaults.AutoPublishAiGenerated ? 2 : 1) : 0, IsEnabled = !recovery, Margin = new Thickness(0, 6, 0, 10) };
            body.Children.Add(Text("Altered or synthetic media disclosure", 12, Ink, true));
            AutomationProperties.SetName(synthetic, "Altered or synthetic media disclosure");
            body.Children.Add(synthetic);
            var repostReview = new CheckBox { Content = "I approve a new repost of this published video; keep the original intact.", IsChecked = false, Margin = new Thickness(0, 6, 0, 9), Visibility = repost == null ? Visibility.Collapsed : Visibility.Visible };
            if (repost != null) { body.Children.Add(Text("Original: " + repost.Id + " · " + repost.Views + " views. The chosen future date must be completely empty.", AccountBodySize, Muted, false)); body.Children.Add(repostReview); }
            // Checked when no defaults have been saved, or when the saved defaults allow unlinked
            // older videos.
            var duplicateReview = new CheckBox { Content = "Allow upload when older videos are not linked to source files.", IsChecked = !defaults.AutoPublishDefaultsSet || defaults.AutoPublishAllowUnlinked, Margin = new Thickness(0, 6, 0, 9), IsEnabled = !recovery };
            body.Children.Add(duplicateReview);
            body.Children.Add(Text("Calendar conflicts and daily planning limits are advisory for this reviewed upload. Known duplicates require acknowledgment before a new copy is created. This option allows uploads when older videos have no source-file link. YouTube handles processing and copyright checks after transfer; an upload is not proof of public release.", AccountBodySize, Muted, false));
            Action rememberChoices = () => {
                RememberPublishingChoices(w, "YouTube");
            };
            if (!recovery) AddPublishPreferenceAction(body, rememberChoices, defaults.AutoPublishDefaultsSet);
            // Only recovery reaches this line, so saved is known to be non-null here.
            if (recovery) body.Children.Add(Text("Saved upload: " + saved.Status + " · " + saved.Message + ". Recovery uses the existing operation; it never starts a new upload automatically.", 12, Muted, false));
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right }; Grid.SetRow(buttons, 2); grid.Children.Add(buttons);
            var cancel = Button("Close", w.Close, false, false); cancel.Margin = new Thickness(8, 0, 0, 0);
            Func<Task> afterReview = null;
            // Which button closed the review: true verifies, false uploads or resumes, null does nothing.
            bool? qaResult = null; string qaChannel = null;
            // Resume is offered only for a ReadyToResume record; verify is always offered in
            // recovery.
            if (recovery) { buttons.Children.Add(Button("Verify existing upload", () => { qaResult = true; w.Close(); }, false, false)); if (saved.Status == "ReadyToResume") buttons.Children.Add(Button("Resume this upload", () => { qaResult = false; w.Close(); }, true, false)); }
            else buttons.Children.Add(Button("Review and upload", () =>
            {
                // Marks a new-upload choice; Close alone leaves qaResult null.
                qaResult = false;
                qaChannel = identity.DisplayName;
                var savedThumbnail = selectedThumbnail();
                // The thumbnail prompt follows the postNow argument passed in; declining it
                // returns with the dialog still open.
                if (!recovery && postNow)
                {
                    if (savedThumbnail != null && !Confirm("Post now stays fast by skipping your custom thumbnail. A matching saved YouTube thumbnail may still be checked, but yours will not be uploaded. Continue?", "Skip thumbnail check")) return;
                }
                // The reviewed fields become one upload request; a missing choice keeps the review open.
                bool now = nowChoice.IsChecked == true; DateTime? chosen = displayedTimes.ContainsKey("YouTube") ? displayedTimes["YouTube"] : readFriendlyLocal();
                // Each click creates a fresh operation id; combo indexes map to null, false or
                // true, and post-now requests carry no custom thumbnail.
                var request = new YouTubeUploadRequest { OperationId = Guid.NewGuid().ToString("N"), WorkspaceId = workspace, ChannelId = identity.ChannelId, SourcePath = video.Path, SourceHash = video.Hash, SourceLength = video.Length, Title = title.Text.Trim(), Description = description.Text, PublishNow = now, MadeForKids = audience.SelectedIndex == 0 ? (bool?)null : audience.SelectedIndex == 2, AiGenerated = synthetic.SelectedIndex == 0 ? (bool?)null : synthetic.SelectedIndex == 2, Tags = keywordTags, PlaylistIds = playlistSelection(), RepostOfRemoteId = repost == null ? null : repost.Id, RepostReviewed = repostReview.IsChecked == true, RepostSourceHash = repost == null ? null : video.Hash, RepostTimeZoneId = repost == null ? null : zone, AnotherCopyAcknowledged = anotherCopy, AcknowledgedUploadOperationId = acknowledgedOperation, ThumbnailPath = now || savedThumbnail == null ? null : savedThumbnail.LocalPath, ThumbnailHash = now || savedThumbnail == null ? null : savedThumbnail.Credential };
                // When the request fails the readiness check, the dialog stays open for
                // correction.
                if (!ReviewedYouTubeUploadReady(w, request, chosen, zone)) return;
                // The upload itself is deferred until after ShowDialog returns, so it runs outside
                // the modal window.
                afterReview = () => { Upload(video, request, duplicateReview.IsChecked == true, false); return Task.CompletedTask; };
                ReplaceUtilityWindowWithWorkspaceLock(w, "The destination is open. Close it before Midnight verifies or saves learning.");
                w.Topmost = false;
                // An approved repost does not save the publishing choices as defaults; any other
                // new upload saves them through rememberChoices.
                if (!recovery) { LearnEmptyYouTubePublishReceipt(workspace, identity.ChannelId, savedThumbnail, time); (repostReview.IsChecked == true ? (Action)(() => postingOrderUsesDefaultYouTubeTimes = false) : rememberChoices)(); }
                w.Close();
            }, true, false));
            buttons.Children.Add(cancel);
            // Recovery hands the saved request back to the upload runner: verify reads it, resume continues it.
            if (recovery) afterReview = () => { if (qaResult != null) Upload(video, original, true, qaResult == true); return Task.CompletedTask; };
            w.ShowDialog();
            // The deferred work is skipped when the workspace changed while the dialog was open.
            if (afterReview != null && workspace == Wid) await afterReview();
        }
    }
}
