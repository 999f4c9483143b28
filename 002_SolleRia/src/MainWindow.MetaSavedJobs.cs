using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// An Instagram native copy can get a later app release when the action names its exact
        /// account, numeric media id and old time.
        /// </summary>
        bool InstagramLegacyReviewable(UnifiedCorrectionAction action)
        {
            return action != null && action.Platform == "Instagram" && !string.IsNullOrWhiteSpace(action.AccountId)
                && Regex.IsMatch(action.RemoteId ?? "", "^[0-9]{1,40}$") && action.OldUtc.HasValue;
        }

        /// <summary>A reviewed library source of the selected workspace with this exact hash.</summary>
        bool SourceHashMatches(Video video, string hash)
        {
            return video.WorkspaceId == Wid && video.Hash == hash && !video.NeedsReview;
        }

        /// <summary>The copied source must still carry the expected hash and its file must still hash to it.</summary>
        static void VerifyReviewSourceHash(Video source, string hash)
        {
            if (source == null || !string.Equals(source.Hash, hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Choose a reviewed source version.");
            AutoMetadataReviewStore.Verify(source);
        }

        /// <summary>The evidence reader of the Instagram replacement service: the old copy's stored source link, read now.</summary>
        Task<InstagramLegacyReplacementEvidence> CreateInstagramLegacyReplacement(InstagramLegacyReplacementRequest request, CancellationToken token)
        {
            return new InstagramReplacementCoordinator { workspace = request.WorkspaceId, window = this }.ConfirmEvidence(request, token);
        }

        /// <summary>Closing the review cancels a grant read or queueing still in flight.</summary>
        static void OnInstagramLegacyReplacementClosing(CancelEventArgs e, CancellationTokenSource lifetime)
        {
            lifetime.Cancel();
        }

        /// <summary>Saves the reviewed later app release through the replacement form.</summary>
        Task SaveInstagramLegacyReplacement(string workspace, UnifiedCorrectionAction action, MetaReadIdentity identity, Video source, string hash, string zone, string caption,
            InstagramLegacyReplacementService service, InstagramLegacyReplacementPolicy policy, TextBox targetInput, CheckBox creator, CheckBox exact, CheckBox capacity,
            RadioButton absent, RadioButton risk, TextBlock status, Window w, CancellationTokenSource lifetime)
        {
            return new InstagramReplacementForm
            {
                coordinator = new InstagramReplacementCoordinator { workspace = workspace, window = this, action = action },
                identity = identity, hash = hash, source = source, zone = zone, caption = caption, service = service, policy = policy,
                w = w, lifetime = lifetime, targetInput = targetInput, creator = creator, exact = exact, capacity = capacity,
                absent = absent, risk = risk, status = status
            }.SaveAsync();
        }

        /// <summary>
        /// The schedule read's entries of every platform as correction facts. Entries carry no
        /// caption or tags, so their metadata is never taken as verified; a failed platform read is
        /// unverified later by ConnectedScheduleRefresh.
        /// </summary>
        static List<UnifiedCorrectionFact> AllPlatformFacts(AppState snapshot, string workspace, ConformanceSnapshot read)
        {
            return (read == null || read.Entries == null ? new List<ConformanceScheduleEntry>() : read.Entries)
                .Where(e => e != null && e.WorkspaceId == workspace)
                .Select(e => new UnifiedCorrectionFact
                {
                    WorkspaceId = e.WorkspaceId, Platform = e.Platform, AccountId = e.AccountId, RemoteId = e.RemoteId,
                    ObservationKey = e.ObservationKey, MediaKey = e.MediaKey, MediaConfirmed = e.MediaConfirmed, Status = e.Status,
                    ScheduledUtc = e.ScheduledUtc, ObservedUtc = e.ObservedUtc, Title = e.Title, LocalJobVerified = e.AppManaged,
                    ApiVerified = true
                }).ToList();
        }

        /// <summary>
        /// Adds the Facebook post proven by the planner time-zone round trip, when that proof is
        /// current for the connected Page and this zone.
        /// </summary>
        static void AddCalibratedFacebookReference(string workspace, string zone, List<UnifiedCorrectionFact> facts)
        {
            var identity = new CachedWorkspaceScheduleSource().MetaIdentity(workspace);
            if (identity == null) return;
            var fact = FacebookPlannerTimeZoneCalibration.ProjectReference(MetaNativeScheduleEvidence.Load(workspace, identity.PageId, identity.InstagramId), workspace, identity.PageId, identity.InstagramId, zone, DateTime.UtcNow);
            if (fact != null) facts.Add(fact);
        }

        /// <summary>
        /// Records the post links of the saved Instagram and Facebook jobs that the platforms have
        /// confirmed. Only the job records and the saved Meta read are read: nothing is sent,
        /// verified or retried. Each platform is read in its own try so one failure doesn't stop
        /// the other; errors are only logged.
        /// </summary>
        private async void CollectPublishedLinks(string workspace)
        {
            if (demo || Wid != workspace) return;
            // After each await the user may have switched workspace; every such check stops the
            // collection for the stale one.
            try
            {
                var instagram = await Task.Run(() => InstagramJobs().ReadForDisplay(workspace));
                if (Wid != workspace) return;
                var snapshot = MetaSnapshot();
                var posts = snapshot == null || snapshot.InstagramPublished == null || snapshot.InstagramPublished.Items == null ? new List<MetaObservedPost>() : snapshot.InstagramPublished.Items;
                // Instagram links need the permalink of the confirmed media from the saved read.
                foreach (var job in instagram.Where(j => j.Status == "Published" && !string.IsNullOrWhiteSpace(j.RemoteId)))
                {
                    var post = posts.FirstOrDefault(p => p.Id == job.RemoteId && p.AccountId == job.Request.InstagramId);
                    RememberPostLink(workspace, "Instagram", job.Request.InstagramId, job.Request.Source.Hash, job.RemoteId, post == null ? null : post.Permalink, DisplayTitle(job.Request.Source), "Published");
                }
            }
            catch (Exception ex) { Logs.Write("InstagramRefresh", ex.Message); }
            try
            {
                if (Wid != workspace) return;
                var identity = MetaIdentity();
                if (identity != null && !string.IsNullOrWhiteSpace(identity.PageId))
                {
                    var sources = state.Videos.Where(v => v.WorkspaceId == workspace).ToList();
                    var facebook = await Task.Run(() => FacebookJournal().ReadForPage(workspace, identity.PageId, sources));
                    if (Wid != workspace) return;
                    foreach (var job in facebook.Where(j => (j.State == "Verified published" || j.State == "Verified scheduled") && !string.IsNullOrWhiteSpace(j.VideoId)))
                        RememberPostLink(workspace, "Facebook", job.PageId, job.SourceHash, job.VideoId, null, job.Title, job.PublishNow ? "Published" : "Scheduled");
                }
            }
            catch (Exception ex) { Logs.Write("FacebookRefresh", ex.Message); }
            if (Wid == workspace) DrawUploadOverlay();
        }

        /// <summary>
        /// Shows one saved Facebook publishing operation as the journal holds it: its Page, target,
        /// state and any attention reason. Nothing is sent or retried from here.
        /// </summary>
        void ShowFacebookSavedOperation(MetaPublishingJob job, MetaReadIdentity identity)
        {
            if (job == null) return;
            string zone = Zone;
            var w = PlatformDialog("Facebook", "Saved Facebook operation", 520, 360);
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(Text(string.IsNullOrWhiteSpace(job.Title) ? "Facebook video" : job.Title, 14, Ink, true));
            string page = identity != null && identity.PageId == job.PageId && !string.IsNullOrWhiteSpace(identity.PageName) ? identity.PageName : "Page " + job.PageId;
            panel.Children.Add(Text(page + " · " + (job.PublishNow ? "Post now" : Local(job.TargetUtc, zone).ToString("yyyy-MM-dd HH:mm") + " · " + zone), 12, Muted, false));
            panel.Children.Add(Text("State: " + job.State + (string.IsNullOrWhiteSpace(job.VideoId) ? "" : " · Video " + job.VideoId), 12, Muted, false));
            if (!string.IsNullOrWhiteSpace(job.AttentionReason)) panel.Children.Add(Text(job.AttentionReason, 12, Muted, false));
            var close = Button("Close", w.Close, true);
            close.HorizontalAlignment = HorizontalAlignment.Right; close.Margin = new Thickness(0, 14, 0, 0);
            panel.Children.Add(close);
            w.Content = panel;
            w.ShowDialog();
        }
    }
}
