using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// The Facebook jobs of the workspace's connected Page that Facebook has confirmed, read
        /// from the publishing journal; nothing is sent.
        /// </summary>
        List<MetaPublishingJob> SubmittedFacebookJobs(string workspace)
        {
            var snapshot = MetaConnectionSettings.LoadSnapshot(workspace);
            if (snapshot == null || snapshot.Identity == null || string.IsNullOrWhiteSpace(snapshot.Identity.PageId)) return new List<MetaPublishingJob>();
            return FacebookJournal().ReadForPage(workspace, snapshot.Identity.PageId, state.Videos.Where(v => v.WorkspaceId == workspace).ToList())
                .Where(j => (j.State == "Verified published" || j.State == "Verified scheduled") && !string.IsNullOrWhiteSpace(j.VideoId)).ToList();
        }

        /// <summary>
        /// The channel's available copies of this exact source after a fresh sync: remote videos
        /// whose source link resolves to the video's id and hash.
        /// </summary>
        static async Task<List<RemoteVideo>> YouTubeSourceCopies(AppState snapshot, string workspace, string channel, Video video, CancellationToken token)
        {
            await AccountConnections.SyncYouTubeAsync(workspace, token);
            return AccountConnections.GetCachedYouTubeVideos(workspace).Where(x => x.ChannelId == channel && !x.UnavailableOnLastSync).Where(x =>
            {
                token.ThrowIfCancellationRequested();
                var linked = RemoteSourceLinks.ResolveForSource(snapshot, workspace, channel, x.Id, video);
                return linked != null && linked.Id == video.Id && linked.Hash == video.Hash;
            }).ToList();
        }

        /// <summary>
        /// A dialog's heading for one source: its preview when given, the title, and the source
        /// file with the start of its hash, so the user sees exactly which file is meant.
        /// </summary>
        FrameworkElement ContentIdentityHeader(Video video, string title, UIElement preview = null)
        {
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            if (preview != null) { DockPanel.SetDock(preview, Dock.Left); header.Children.Add(preview); }
            string hash = string.IsNullOrEmpty(video.Hash) ? "not checked" : video.Hash.Substring(0, Math.Min(12, video.Hash.Length));
            var text = Stack(Text(title, 16, Ink, true), Text(SourceFilename(video) + " · SHA-256 " + hash, AccountBodySize, Muted, false));
            text.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(text);
            AutomationProperties.SetName(header, title);
            return header;
        }

        /// <summary>
        /// Saves the audience, AI disclosure and unlinked-upload choices of a publishing review as
        /// the workspace's defaults. Saved only when both lists hold a real choice.
        /// </summary>
        void RememberPublishingChoices(Window w, string platform)
        {
            if (platform != "YouTube") return;
            var controls = LogicalItems(w).ToList();
            var audience = controls.OfType<ComboBox>().FirstOrDefault(c => AutomationProperties.GetName(c) == "YouTube audience declaration");
            var synthetic = controls.OfType<ComboBox>().FirstOrDefault(c => AutomationProperties.GetName(c) == "Altered or synthetic media disclosure");
            var unlinked = controls.OfType<CheckBox>().FirstOrDefault(c => (c.Content as string ?? "").StartsWith("Allow upload when older videos", StringComparison.Ordinal));
            if (audience == null || synthetic == null || audience.SelectedIndex < 1 || synthetic.SelectedIndex < 1) return;
            var settings = state.SettingsFor(Wid);
            settings.AutoPublishDefaultsSet = true;
            settings.AutoPublishMadeForKids = audience.SelectedIndex == 2;
            settings.AutoPublishAiGenerated = synthetic.SelectedIndex == 2;
            settings.AutoPublishAllowUnlinked = unlinked != null && unlinked.IsChecked == true;
            Save();
        }

        /// <summary>A button that saves the review's current choices as defaults without uploading.</summary>
        void AddPublishPreferenceAction(Panel body, Action remember, bool saved)
        {
            var action = Button(saved ? "Update saved publishing defaults" : "Save these choices as defaults", () => { remember(); Notify("Publishing defaults saved."); }, false, false);
            action.HorizontalAlignment = HorizontalAlignment.Left; action.Margin = new Thickness(0, 4, 0, 8);
            body.Children.Add(action);
        }

        /// <summary>
        /// The reviewed window's fields lock and the message is shown, and the workspace stays
        /// locked until that window has closed, so its choices are saved for the workspace that
        /// made them.
        /// </summary>
        void ReplaceUtilityWindowWithWorkspaceLock(Window w, string message)
        {
            var content = w.Content as UIElement;
            if (content != null) content.IsEnabled = false;
            Notify(message);
            workspacePicker.IsEnabled = false;
            w.Closed += (_, __) => workspacePicker.IsEnabled = !busy;
        }

        /// <summary>
        /// Records in the activity log that a YouTube upload was reviewed for this channel and
        /// time; the receipt stays empty of a post link until YouTube confirms the upload.
        /// </summary>
        void LearnEmptyYouTubePublishReceipt(string workspace, string channel, YouTubeThumbnailImage thumbnail, TextBox time)
        {
            Store.Log(state, "YouTube · upload reviewed for " + channel + " at " + time.Text.Trim() + (thumbnail == null ? "" : " with a custom thumbnail"), workspace);
            Save();
        }

        /// <summary>
        /// Completes a reviewed request with its publish time (the local time in the zone, or now)
        /// and checks it as the upload will; a missing choice is shown over the review.
        /// </summary>
        bool ReviewedYouTubeUploadReady(Window w, YouTubeUploadRequest request, DateTime? local, string zone)
        {
            string problem = null;
            if (request.MadeForKids == null || request.AiGenerated == null) problem = "Choose the YouTube audience and the AI disclosure.";
            else if (request.RepostOfRemoteId != null && !request.RepostReviewed) problem = "Approve the repost of the published video first.";
            else if (!request.PublishNow && local == null) problem = "Enter a valid publish date and time.";
            if (problem == null)
                try
                {
                    request.PublishAtUtc = request.PublishNow ? DateTime.UtcNow : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local.Value, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(zone));
                    AccountConnectionService.ValidateScheduledUpload(request);
                }
                catch (ArgumentException ex) { problem = ex.Message; }
                catch (InvalidOperationException ex) { problem = ex.Message; }
            if (problem != null) UiNotice.Show(w, problem, "Review this upload");
            return problem == null;
        }
    }
}
