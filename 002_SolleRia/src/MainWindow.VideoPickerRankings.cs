/*
 * Refreshes the open workspace's connected YouTube, Facebook/Instagram and TikTok data in the
 * background, and loads per-video view rankings for one platform's picker. Both paths check the
 * current workspace (Wid) again after their awaits, so work started for one creator never updates
 * the screen of another. The refresh is throttled and its failure notices are de-duplicated per
 * workspace through evidenceRefreshAttempts and evidenceRefreshErrors. Rankings turn every
 * platform's videos into MetaObservedPost rows, read inbox coverage on a worker thread, and then
 * confirm that the connected account did not change while the load ran.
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
        /// Runs at most once per workspace every 15 minutes. It reads each connected platform in
        /// turn, reports a changed set of failures once, and reloads the visible schedule or badges
        /// only on the matching page.
        /// </summary>
        private async Task RunAutomaticEvidenceRefreshAsync(string workspace)
        {
            DateTime attempt;
            // && binds tighter than ||, so this returns in demo mode, for a workspace that is not
            // open, or when the last attempt was under 15 minutes ago. With a last attempt at
            // 10:00 UTC, a call at 10:10 is skipped and a call at 10:16 proceeds.
            if (demo || workspace != Wid || evidenceRefreshAttempts.TryGetValue(workspace, out attempt)
                && attempt > DateTime.UtcNow.AddMinutes(-15)) return;
            // The attempt time is stored before any await, so calls made during a refresh are
            // throttled too. It is stored even if the refresh later fails or nothing is connected.
            evidenceRefreshAttempts[workspace] = DateTime.UtcNow;
            AccountIdentity youTube = ConnectedIdentity();
            MetaReadIdentity meta = MetaIdentity();
            TikTokAccountIdentity tikTok = TikTokIdentity();
            if (youTube == null && meta == null && tikTok == null) return;
            MetaConnectionClient metaClient = meta == null ? null : MetaClient();
            TikTokConnectionClient tikTokClient = tikTok == null ? null : TikTokClient();
            // This signature is taken before syncing and compared afterwards, so schedule views
            // reload only when the refresh changed what they show.
            string evidenceSignature = VisibleScheduleEvidenceSignature();
            var failures = new List<string>();
            // All three reads run one after another under a single 90-second budget, so a slow
            // YouTube sync leaves less time for Meta and TikTok. When the budget runs out, the
            // cancellation lands in the catch blocks as a failure.
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90)))
            {
                // Each platform has its own try, so one failure does not stop the others. Only the
                // platform label is kept, not the exception.
                if (youTube != null) try { await AccountConnections.SyncYouTubeAsync(workspace, timeout.Token); }
                    catch (Exception) { failures.Add("YouTube"); }
                if (metaClient != null)
                {
                    try
                    {
                        MetaReadSnapshot snapshot = await metaClient.ReadAsync(workspace, timeout.Token);
                        metaClient.SaveCurrentRead(workspace, snapshot, null);
                    }
                    catch (Exception) { failures.Add("Facebook / Instagram"); }
                }
                if (tikTokClient != null) try { await tikTokClient.ReadPublishedAsync(workspace, timeout.Token); }
                    catch (Exception) { failures.Add("TikTok"); }
            }
            // The user may have switched creator or closed the window during the awaits. In that
            // case no UI is touched and no failure set is recorded.
            if (workspace != Wid || !IsLoaded) return;
            // For example, "YouTube, TikTok" when those two failed, or an empty string when every
            // read succeeded.
            string failureKey = string.Join(", ", failures);
            string previousFailureKey;
            evidenceRefreshErrors.TryGetValue(workspace, out previousFailureKey);
            evidenceRefreshErrors[workspace] = failureKey;
            // The notice appears only for a non-empty set that differs from the last one stored. A
            // repeat of the same failures stays silent, while a success stores "" so a later
            // failure notifies again.
            if (failureKey.Length > 0 && failureKey != previousFailureKey)
                Notify("Account refresh needs attention: " + failureKey + ". Open Accounts to retry; saved information is preserved.");
            string currentSignature = VisibleScheduleEvidenceSignature();
            if (evidenceSignature != currentSignature)
            {
                if (page == "Calendar" || page == "Master Calendar") ReloadScheduleViewsFromCache(workspace);
            }
            if (page == "Overview") RefreshVisibleOverviewBadges();
            // refreshInboxBadges can be null, so it is only called when set.
            if (page == "Video inbox" && refreshInboxBadges != null) refreshInboxBadges();
        }

        /// <summary>
        /// Closure of an older ShowTikTokReplacementExecution (the live one is in
        /// MainWindow.TikTokReplacementReview.cs); the fields are that method's locals and parameters.
        /// </summary>
        private sealed partial class ReplacementReviewContext
        {
            /// <summary>
            /// Owner window for the confirmation dialogs.
            /// </summary>
            public Window w;
            public NativeScheduleReplacementCoordinator coordinator;
            public NativeScheduleReplacementRecord record;
            public string workspace;
            public CancellationToken cancellation;
            /// <summary>
            /// Set for the length of a coordinator call and cleared in finally, even when the call
            /// throws.
            /// </summary>
            public bool working;
            public WrapPanel controls;
            public TextBlock status, technical;
            /// <summary>
            /// Called after the coordinator returns an updated record.
            /// </summary>
            public Action log, render;

            /// <summary>
            /// Asks for explicit Yes on the coordinator's approval text, then sends an approval
            /// that ties the journal id, challenge, account, both remote ids, source hash and both
            /// target times to that text. The returned record replaces the current one. Any error
            /// is shown in status, and the controls are always re-enabled.
            /// </summary>
            private async void BtnApproveReplacementDelete_Click(object sender, RoutedEventArgs e)
            {
                string prompt = NativeScheduleReplacementCoordinator.RequiredApprovalText(
                    record.Request.OldRemoteId, record.ReplacementRemoteId);
                if (UiNotice.Show(w, prompt + "\n\nThis permanently removes only that exact old TikTok copy. Your local source stays intact.",
                    "Approve exact old-copy deletion", MessageBoxButton.YesNo, MessageBoxImage.None, "Delete old copy")
                    != MessageBoxResult.Yes) return;
                try
                {
                    working = true; controls.IsEnabled = false;
                    status.Text = "Approval accepted. Checking the retained replacement, then removing only the approved old copy…";
                    technical.Text = "";
                    // One timestamp feeds both fields, so the approval always expires exactly 10
                    // minutes after it is given: approved at 14:00:00, it expires at 14:10:00.
                    DateTime approved = DateTime.UtcNow;
                    record = await coordinator.ApproveDeleteAsync(new NativeReplacementDeleteApproval
                    {
                        OperationJournalId = record.Id, Challenge = record.DeleteApprovalChallenge, WorkspaceId = workspace,
                        Platform = "TikTok", AccountId = record.Request.AccountId, OldRemoteId = record.Request.OldRemoteId,
                        ReplacementRemoteId = record.ReplacementRemoteId, SourceSha256 = record.Request.SourceSha256,
                        OldTargetUtc = record.Request.OldTargetUtc, NewTargetUtc = record.Request.NewTargetUtc,
                        ApprovedUtc = approved, ExpiresUtc = approved.AddMinutes(10), ApprovalText = prompt
                    }, cancellation);
                    log(); render();
                }
                catch (Exception ex) { status.Text = ex.Message; }
                finally { working = false; controls.IsEnabled = true; }
            }

            /// <summary>
            /// After a Yes, asks the coordinator to keep the correction open for manual cleanup and
            /// replaces the record with the result. It uses the same disable, re-enable and
            /// status-error pattern as the delete approval.
            /// </summary>
            private async void BtnKeepOldCopy_Click(object sender, RoutedEventArgs e)
            {
                if (UiNotice.Show(w, "The later copy is verified. The old copy can still publish until you remove it in TikTok. Keep this correction open for manual cleanup?",
                    "Old copy still scheduled", MessageBoxButton.YesNo, MessageBoxImage.None, "Keep open") != MessageBoxResult.Yes) return;
                try
                {
                    working = true; controls.IsEnabled = false;
                    record = await coordinator.ChooseManualCleanupAsync(workspace, record.Id, cancellation);
                    log(); render();
                }
                catch (Exception ex) { status.Text = ex.Message; }
                finally { working = false; controls.IsEnabled = true; }
            }
        }

        /// <summary>
        /// Holds the inputs and partial results of one ranking load, so its methods can be passed
        /// as delegates to LINQ and Task.Run.
        /// </summary>
        private sealed class PickerRankingWork
        {
            public PickerMetricReport report;
            public MetaReadSnapshot ranked;
            public TikTokPublishedSnapshot rankedTikTok;
            public AppState saved;
            public string workspace;
            public string platform;
            /// <summary>
            /// Relies on report.AccountId already being set. It keeps only videos from that account
            /// on the chosen platform.
            /// </summary>
            public bool MatchMeta(MetaObservedPost p)
            {
                return p.IsVideo && p.AccountId == report.AccountId && p.Platform == platform;
            }
            /// <summary>
            /// Uses the title as the caption when it has text, and otherwise falls back to the
            /// description.
            /// </summary>
            public MetaObservedPost MapTikTok(TikTokPublishedVideo v)
            {
                return new MetaObservedPost
                {
                    Platform = platform, AccountId = report.AccountId, Id = v.Id,
                    Caption = string.IsNullOrWhiteSpace(v.Title) ? v.Description : v.Title,
                    PublishedUtc = v.PublishedUtc, Views = v.Views, Permalink = v.ShareUrl,
                    IsPublished = true, IsVideo = true
                };
            }
            /// <summary>
            /// Keeps only public videos on the report's channel that were not flagged unavailable
            /// on the last sync and were not confirmed deleted.
            /// </summary>
            public bool MatchRemote(RemoteVideo v)
            {
                return v.ChannelId == report.AccountId && v.PrivacyStatus == "public"
                    && !v.UnavailableOnLastSync && !v.ConfirmedDeletedTest;
            }
            /// <summary>
            /// Views become null when the count is not available, so an unknown count is not ranked
            /// as zero.
            /// </summary>
            public MetaObservedPost MapRemote(RemoteVideo v)
            {
                return new MetaObservedPost
                {
                    Platform = platform, AccountId = report.AccountId, Id = v.Id, Caption = v.Title,
                    PublishedUtc = v.PublishedAtUtc, Views = v.ViewsAvailable ? v.Views : (long?)null,
                    IsPublished = true, IsVideo = true
                };
            }
            /// <summary>
            /// Reads coverage for this one platform only. ranked and rankedTikTok are passed
            /// through, and either may be null.
            /// </summary>
            public List<InboxVideoCoverage> LoadCoverage()
            {
                return new InboxCoverageCacheReader(Store.DataDirectory).Read(saved,
                    workspace, new[] { platform }, null, ranked, rankedTikTok, null);
            }
        }

        /// <summary>
        /// Reads the platform's published videos, fills the report, adds coverage, and then
        /// verifies the account. After every await it rechecks cancellation and the open workspace.
        /// </summary>
        private async Task<PickerMetricReport> LoadPickerRankingsAsync(AppState saved, string workspace,
            string platform, CancellationToken token)
        {
            // The saved state must also name this workspace as active, not just the window.
            if (demo || workspace != Wid || saved.ActiveWorkspaceId != workspace)
                throw new InvalidOperationException("Open the intended creator’s video library.");
            var work = new PickerRankingWork { report = new PickerMetricReport
            {
                WorkspaceId = workspace, Platform = platform
            }, workspace = workspace, saved = saved, platform = platform };
            if (platform == "Instagram" || platform == "Facebook")
            {
                MetaConnectionClient client = MetaClient();
                if (client == null) throw new InvalidOperationException("Connect " + platform + " to read per-video views.");
                work.ranked = await client.ReadRankedPostsAsync(workspace, platform, token);
                // The report's account is the Instagram id for Instagram and the Page id for
                // Facebook. MatchMeta filters on it in the next steps.
                work.report.AccountId = platform == "Instagram" ? work.ranked.Identity.InstagramId : work.ranked.Identity.PageId;
                MetaReadCollection<MetaObservedPost> posts = platform == "Instagram"
                    ? work.ranked.InstagramPublished : work.ranked.FacebookPublished;
                work.report.Posts = posts.Items.Where(work.MatchMeta).ToList();
                work.report.UnavailableReason = posts.UnavailableReason;
            }
            else if (platform == "TikTok")
            {
                TikTokConnectionClient client = TikTokClient();
                TikTokPublishedSnapshot snapshot = await client.ReadPublishedAsync(workspace, token, false);
                work.rankedTikTok = snapshot;
                string username;
                // A complete, empty list has no videos to prove the creator from, so the username
                // is left empty. In every other case the creator must be verified or the load
                // fails.
                if (snapshot.Complete && snapshot.Videos.Count == 0) username = "";
                else if (!TikTokPublishedAccountProof.TryGetUsername(snapshot, client.GetIdentity(workspace),
                    DateTime.UtcNow, out username))
                    throw new InvalidOperationException("TikTok could not verify the published videos' creator.");
                // Lower-cased so comparisons ignore case: "Creator" becomes "creator".
                work.report.AccountId = username.ToLowerInvariant();
                work.report.Posts = snapshot.Videos.Select(work.MapTikTok).ToList();
                // A partial list still ranks what was returned, but records the reason.
                if (!snapshot.Complete) work.report.UnavailableReason = "TikTok returned a partial list of published videos.";
            }
            else if (platform == "YouTube")
            {
                // Syncs first, then reads the cached snapshot, so the rankings reflect the sync
                // just made. Errors from the sync pass to the caller.
                await AccountConnections.SyncYouTubeAsync(workspace, token);
                YouTubeReadSnapshot snapshot = AccountConnections.GetCachedYouTubeSnapshot(workspace);
                if (snapshot.Identity == null) throw new InvalidOperationException("Connect YouTube to read per-video views.");
                work.report.AccountId = snapshot.Identity.ChannelId;
                work.report.Posts = snapshot.Videos.Where(work.MatchRemote).Select(work.MapRemote).ToList();
                if (!snapshot.Complete) work.report.UnavailableReason = "YouTube returned a partial list of published videos.";
            }
            else throw new ArgumentException("Choose a platform to rank videos.");
            token.ThrowIfCancellationRequested();
            // A creator switch is raised as a cancellation, not as an error message.
            if (work.workspace != Wid) throw new OperationCanceledException();
            work.report.Coverage = await Task.Run(work.LoadCoverage, token);
            token.ThrowIfCancellationRequested();
            if (work.workspace != Wid) throw new OperationCanceledException();
            // Rereads the current identity, because the account may have been reconnected during
            // the awaits. Meta must match on both the Page id and the Instagram id.
            if (work.ranked != null)
            {
                MetaReadIdentity current = MetaIdentity();
                if (current == null || current.PageId != work.ranked.Identity.PageId
                    || current.InstagramId != work.ranked.Identity.InstagramId)
                    throw new InvalidOperationException("The Meta account changed. Refresh this creator’s rankings.");
            }
            else if (work.platform == "TikTok")
            {
                TikTokAccountIdentity current = TikTokClient().GetIdentity(work.workspace);
                if (current == null || work.rankedTikTok.Identity == null ||
                    current.OpenId != work.rankedTikTok.Identity.OpenId)
                    throw new InvalidOperationException("The TikTok account changed. Refresh this creator’s rankings.");
            }
            else
            {
                // Only YouTube reaches this branch, because any other platform either sets ranked,
                // is TikTok, or has already thrown.
                AccountIdentity current = AccountConnections.GetIdentity(work.workspace, "YouTube");
                if (current == null || current.ChannelId != work.report.AccountId)
                    throw new InvalidOperationException("The YouTube channel changed. Refresh this creator’s rankings.");
            }
            return work.report;
        }

        private sealed partial class ModeSelection
        {
            public bool mode;
            public MainWindow owner;
        }
    }
}
