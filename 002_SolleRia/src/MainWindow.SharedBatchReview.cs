/*
 * Builds, stores and shows a review of shared Facebook and Instagram destinations for selected
 * videos. PrepareSharedBatchAsync checks the Meta identity and publishing permissions, then runs
 * BuildSharedBatchAsync inside MetaOperation. BuildSharedBatchAsync requires a fresh, complete
 * YouTube reference and ties each source to exactly one future YouTube release through its source
 * link. It marks each destination Prepared or AlreadyCovered from the coverage cache, then
 * validates and saves the batch. ShowSharedMetaBatch opens a modal dialog for inspecting metadata,
 * opening saved operations, verifying, or approving the batch with two confirmations.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using QRCoder;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        async Task<SharedPublishingBatch> BuildSharedBatchAsync(List<Video> selected, string channel,
            Settings approvedSettings, List<string> platforms, string workspace, MetaReadIdentity meta, CancellationToken ct)
        {
            // Sync first so that the identity and cache checked next reflect the current remote
            // channel.
            await AccountConnections.SyncYouTubeAsync(workspace, ct);
            var verified = AccountConnections.GetIdentity(workspace, "YouTube");
            // Rejects a missing identity, a different channel, an incomplete cache, or a sync
            // older than five minutes. A sync at 10:00 fails a check at 10:06. The throw happens
            // before anything is stored.
            if (verified == null || verified.ChannelId != channel ||
                !AccountConnections.IsYouTubeCacheComplete(workspace) ||
                verified.LastSyncUtc < DateTime.UtcNow.AddMinutes(-5))
                throw new InvalidOperationException("Refresh the complete current YouTube reference before matching destinations.");
            // Candidates are releases whose publish time is later than five minutes ago and that
            // are private or already processed. A release scheduled two minutes ago still
            // qualifies.
            var future = AccountConnections.GetCachedYouTubeVideos(workspace)
                .Where(y => y.PublishAtUtc.HasValue && y.PublishAtUtc.Value > DateTime.UtcNow.AddMinutes(-5) &&
                    (string.Equals(y.PrivacyStatus, "private", StringComparison.OrdinalIgnoreCase) ||
                     y.UploadStatus == "processed")).ToList();
            // Coverage is read once here and reused for every source and platform below.
            var coverage = new InboxCoverageCacheReader(Store.DataDirectory)
                .Read(state, workspace, platforms);
            var batch = new SharedPublishingBatch {
                Id = Guid.NewGuid().ToString("N"), WorkspaceId = workspace,
                ChannelId = channel, TimeZoneId = approvedSettings.TimeZoneId,
                CreatedUtc = DateTime.UtcNow, Videos = new List<SharedBatchVideo>() };

            // Any throw inside this loop aborts the whole batch, because Create runs only after
            // every source has been matched.
            foreach (var source in selected)
            {
                ct.ThrowIfCancellationRequested();
                // Both source checks run before any release is matched against this source.
                source.CheckMetadataSource();
                AutoMetadataReviewStore.Verify(source);
                // A release matches through its source link to this exact source and hash.
                var matches = future.Where(r => { var linked = RemoteSourceLinks.ResolveForSource(
                    state, workspace, channel, r.Id, source); return linked != null && linked.Id == source.Id; }).ToList();
                // Zero matches and several matches are rejected alike, so each row maps to a
                // single YouTube release.
                if (matches.Count != 1)
                    throw new InvalidOperationException(DisplayTitle(source) +
                        ": exactly one verified future YouTube release must match this source. Include YouTube to create that reference first, or resolve its existing source link. No Meta uploads were sent.");
                var y = matches[0];
                // SpecifyKind only relabels the release time as UTC without shifting it. The
                // Instagram caption joins description and title with a blank line before the
                // platform adjustment. Missing tags become an empty list, which the metadata view
                // later joins.
                var row = new SharedBatchVideo {
                    Source = CopyReviewSource(source), TargetUtc = DateTime.SpecifyKind(y.PublishAtUtc.Value, DateTimeKind.Utc),
                    YouTubeId = y.Id, Title = y.Title, Caption = Video.PlatformCaption(y.Description, "Facebook"),
                    InstagramCaption = Video.PlatformCaption(Video.PostingCaption(y.Description, null, y.Title, "\n\n"), "Instagram"),
                    Tags = y.Tags ?? new List<string>(),
                    Destinations = new List<SharedBatchDestination>() };
                foreach (var p in platforms)
                {
                    // Any platform other than "Facebook" takes the Instagram account id.
                    string id = p == "Facebook" ? meta.PageId : meta.InstagramId;
                    // This is checked per platform inside the source loop, so an unconnected
                    // account fails on the first source.
                    if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Connect the intended " + p + " account first.");
                    // Both id and hash must match, so the same video with a changed hash is not
                    // treated as covered.
                    var hit = coverage.FirstOrDefault(v => v.VideoId == source.Id && v.SourceHash == source.Hash);
                    // Only Scheduled or Published count as coverage; any other status leaves the
                    // destination Prepared.
                    var x = hit == null ? null : hit.Platforms.FirstOrDefault(z => z.Platform == p &&
                        (z.Status == "Scheduled" || z.Status == "Published"));
                    row.Destinations.Add(new SharedBatchDestination {
                        Id = Guid.NewGuid().ToString("N"), Platform = p, AccountId = id,
                        State = x == null ? "Prepared" : "AlreadyCovered",
                        RemoteId = x == null ? null : (x.RemoteIds ?? new List<string>()).FirstOrDefault(),
                        UpdatedUtc = DateTime.UtcNow,
                        Message = x == null ? "Ready for target and native-capacity review." :
                            "Exact source is already covered on this destination; no second upload will be sent."
                    });
                }
                batch.Videos.Add(row);
            }
            // Validation runs before Create, so an invalid batch is never persisted.
            SharedBatchRules.Validate(batch);
            SharedBatches().Create(batch);
            return batch;
        }

        async Task PrepareSharedBatchAsync(List<Video> selected, string channel,
            Settings approvedSettings, List<string> platforms)
        {
            // Returns silently in demo mode or while another operation is busy.
            if (demo || busy) return;
            // The workspace is captured before awaiting so the result can be compared with the
            // workspace afterwards.
            var work = Wid; var me = MetaIdentity();
            // A missing identity, or a missing permission for any selected platform, stops here
            // before YouTube is read.
            if (me == null || (platforms.Contains("Instagram") && !MetaClient().InstagramPublishingAllowed(work)) ||
                (platforms.Contains("Facebook") && !MetaClient().HasPublishingPermission(work)))
            {
                UiNotice.Show(this, "Enable publishing for the selected destinations in Accounts first.", "Publishing connection required");
                return;
            }
            SharedPublishingBatch batch = await MetaOperation("Preparing shared destinations", "Reading the YouTube reference and matching exact sources. No Meta uploads are sent while preparing this review.",
                ct => BuildSharedBatchAsync(selected, channel, approvedSettings, platforms, work, me, ct));
            // MetaOperation may yield null. A batch built for a workspace that is no longer
            // current stays saved but is not shown.
            if (batch != null && work == Wid) ShowSharedMetaBatch(batch);
        }

        void ShowSharedMetaBatch(SharedPublishingBatch plan)
        {
            // Ignores a plan from another workspace, so the Open and Approve buttons never act
            // across workspaces.
            if (plan == null || plan.WorkspaceId != Wid) return;
            var w = new Window { Title = "Review shared destinations", Width = 980, Height = 720, MinWidth = 700, MinHeight = 560,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ResizeMode = ResizeMode.CanResize };
            var body = new StackPanel { Margin = new Thickness(16) };
            foreach (var video in plan.Videos)
            {
                body.Children.Add(new TextBlock { Text = video.Title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4), TextWrapping = TextWrapping.Wrap });
                var metadata = new Button { Content = "Metadata", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(9, 4, 9, 5) };
                // The Instagram caption falls back to the Facebook caption when it is null.
                metadata.Click += (s, e) => UiNotice.Show(w, "Facebook title: " + video.Title + "\n\nFacebook caption: " + video.Caption + "\n\nInstagram caption: " + (video.InstagramCaption ?? video.Caption) + "\n\nYouTube search tags: " + string.Join(", ", video.Tags) + "\n\nInstagram and Facebook use the caption/hashtags; they do not expose YouTube's separate search-tag field.", "Shared metadata");
                body.Children.Add(metadata);
                foreach (var destination in video.Destinations)
                {
                    // Captured per destination so the Open handler looks up the journal by this
                    // row's source hash and length.
                    var original = video.Source;
                    var line = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
                    var open = new Button { Content = "Open", Padding = new Thickness(9, 4, 9, 5), Margin = new Thickness(6, 0, 0, 0) };
                    DockPanel.SetDock(open, Dock.Right);
                    // The dialog closes first. Instagram goes to the job list. Facebook requires
                    // the connected Page to equal the reviewed AccountId before the pending
                    // journal entry for workspace, Page, hash and length is opened.
                    open.Click += (s, e) => {
                        w.Close();
                        if (destination.Platform == "Instagram") { ShowInstagramJobs(); return; }
                        var identity = MetaIdentity();
                        if (identity == null || identity.PageId != destination.AccountId)
                        {
                            UiNotice.Show(this, "Reconnect the exact reviewed Facebook Page before opening its saved operation.", "Account check");
                            return;
                        }
                        var job = FacebookJournal().GetPendingForSource(plan.WorkspaceId, destination.AccountId, original.Hash, original.Length);
                        if (job == null)
                        {
                            UiNotice.Show(this, "No saved Facebook upload was found. No retry was sent; refresh and prepare a new reviewed batch if the native schedule confirms no copy exists.", "Saved operation");
                            return;
                        }
                        ShowFacebookSavedOperation(job, identity);
                    };
                    line.Children.Add(open);
                    line.Children.Add(new TextBlock { Text = destination.Platform + " - " + destination.State + " - " + destination.Message, TextWrapping = TextWrapping.Wrap });
                    body.Children.Add(line);
                }
            }
            // Both boxes are passed to Approve only as booleans, and Approve decides whether
            // unchecked ones are acceptable.
            var native = new CheckBox { Content = "Native schedule capacity confirmed", Margin = new Thickness(0, 14, 0, 0) };
            var appJobs = new CheckBox { Content = "Other publishing jobs accepted", Margin = new Thickness(0, 6, 0, 0) };
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            body.Children.Add(native); body.Children.Add(appJobs); body.Children.Add(status);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var verify = new Button { Content = "Verify", Padding = new Thickness(9, 4, 9, 5) };
            // Verify closes the dialog before running, so the review must be reopened to approve.
            verify.Click += async (s, e) => { w.Close(); await VerifySharedMetaBatchAsync(plan); };
            var approve = new Button { Content = "Approve", Padding = new Thickness(9, 4, 9, 5), Margin = new Thickness(6, 0, 0, 0) };
            approve.Click += async (s, e) => {
                try
                {
                    // Approve receives an immutable snapshot of the plan. If it throws, the dialog
                    // stays open and shows the message, because Close runs only after Approve
                    // returns.
                    SharedBatches().Approve(plan.WorkspaceId, plan.Id, SharedBatchRules.Immutable(plan), native.IsChecked == true, appJobs.IsChecked == true, DateTime.UtcNow);
                    w.Close();
                    await AwaitSharedMetaBatchAsync(plan);
                }
                catch (Exception ex) { status.Text = ex.Message; }
            };
            buttons.Children.Add(verify); buttons.Children.Add(approve); body.Children.Add(buttons);
            w.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // ShowDialog blocks until the window is closed by a button or by the user.
            w.ShowDialog();
        }
    }
}
