/*
 * Moves an upcoming scheduled release to a new time and manages per-profile WebView2 environments
 * for studio browsers. A move is validated first, then branches. TikTok goes through a native
 * replacement review and is judged by its saved replacement record. Other platforms run inside a
 * Meta operation that reads schedule facts, matches the exact post, builds a one-action correction
 * plan, and then either executes it or only verifies it. Environment creation caches one pending
 * task per profile folder and evicts it on failure, while cookie clearing reuses a studio browser
 * and then drops the saved confirmation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace SolleRia
{
public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when the platform confirms the move. It returns false when busy or in demo
    /// mode, when TikTok is still pending, when there is no outcome, when the workspace changes, or
    /// when the outcome is not Verified. It throws InvalidOperationException for missing IDs or
    /// unacceptable times.
    /// </summary>
    async Task<bool> MoveCalendarReleaseAsync(string platform, string account, string remoteId, DateTime oldUtc, DateTime target)
    {
        if (busy || demo) return false;
        if (string.IsNullOrWhiteSpace(remoteId) || string.IsNullOrWhiteSpace(account))
            throw new InvalidOperationException("Open " + platform + " schedule details and refresh this post so Midnight can check its account and post ID.");
        // Captured before any await so later checks can detect a workspace switch during the
        // operation.
        var workspace = Wid;
        var zone = state.SettingsFor(Wid).TimeZoneId;
        // Both times must be UTC, the original must still be in the future, and the target must be
        // more than 15 minutes ahead. For example, with now at 10:00 UTC, 10:15 is rejected and
        // 10:16 is accepted.
        if (target.Kind != DateTimeKind.Utc || oldUtc.Kind != DateTimeKind.Utc || oldUtc <= DateTime.UtcNow || target <= DateTime.UtcNow.AddMinutes(15))
            throw new InvalidOperationException("Choose an upcoming release and a target at least 15 minutes away.");
        // Taken once and shared by every reader inside the operation, so all of them see the same
        // state.
        var snapshot = VisualStateSnapshot();
        var action = new UnifiedCorrectionAction
        {
            WorkspaceId = workspace,
            Platform = platform,
            AccountId = account,
            RemoteId = remoteId,
            Kind = "ScheduleUpdate",
            OldUtc = oldUtc,
            NewUtc = target,
            Status = "Prepared",
            Fields = new List<string> { "Schedule" }
        };
        if (platform == "TikTok")
        {
            if (!NativeTikTokReviewable(action))
                throw new InvalidOperationException("A native TikTok release can move only to a later time with its exact post ID. For an app job, open TikTok jobs.");
            await ReviewTikTokReplacement(action, this, false, null);
            // At most one saved record may match this account and old post ID, because
            // SingleOrDefault throws on duplicates.
            var saved = NativeScheduleReplacementCoordinator.ReadSaved(Path.Combine(Store.DataDirectory, "native-replacements"), workspace);
            var record = saved.SingleOrDefault(r => r.Request.AccountId == account && r.Request.OldRemoteId == remoteId);
            if (VerifiedTikTokCalendarMove(record))
            {
                Notify("TikTok confirmed the later copy and removal of the original.");
                return true;
            }
            // With no record the user is pointed to the badge. A Complete phase that failed
            // verification still lacks an exact replacement ID. Any other phase shows its label.
            var pending = record == null ? "Review the move from its platform badge." : record.Phase == "Complete" ? "The saved result needs an exact replacement ID." : NativeReplacementPhaseLabel(record.Phase);
            BoardNotice("TikTok move pending · " + pending);
            return false;
        }
        var outcome = await MetaOperation<UnifiedCorrectionOutcome>("Save calendar time", "Checking the original post, available time, and saved result.", async token =>
        {
            var targetDay = TimeZoneInfo.ConvertTimeFromUtc(target, TimeZoneInfo.FindSystemTimeZoneById(zone)).Date;
            var sourceDay = TimeZoneInfo.ConvertTimeFromUtc(oldUtc, TimeZoneInfo.FindSystemTimeZoneById(zone)).Date;
            // The read spans from the earlier local day to the later one, so backward moves are
            // covered too. A source of May 3 and a target of May 1 reads May 1 through May 3.
            var read = await Task.Run(() => ScheduleConformanceReader.Read(snapshot, workspace, sourceDay < targetDay ? sourceDay : targetDay, sourceDay < targetDay ? targetDay : sourceDay), token);
            var facts = await Task.Run(() => AllPlatformFacts(snapshot, workspace, read), token);
            // Requires the exact original UTC time, so a post whose stored time is stale finds no
            // fact and the move stops.
            var fact = facts.SingleOrDefault(f => f.Platform == platform && f.AccountId == account && f.RemoteId == remoteId && f.ScheduledUtc == oldUtc);
            if (fact == null)
                throw new InvalidOperationException("Refresh this exact platform post and original time before moving it.");
            if (platform == "Facebook")
            {
                // Facebook facts are synced against Graph first, which is what sets ApiVerified
                // for the check below.
                await SyncFacebookScheduleTruthAsync(workspace, platform, new List<UnifiedCorrectionFact> { fact }, token);
                if (!fact.ApiVerified)
                    throw new InvalidOperationException("Facebook has not verified the exact editable Graph video for this schedule.");
            }
            // The action takes identifiers from the matched fact, and its Id is computed only
            // afterwards so that it reflects them.
            action.RemoteId = fact.RemoteId;
            action.MediaKey = fact.MediaKey;
            action.ObservationKey = fact.ObservationKey;
            // Builds a fallback media key from account and post ID when the post is not a local
            // job and its media is unconfirmed or its key is empty.
            if (platform == "Instagram" && !fact.LocalJobVerified && (!fact.MediaConfirmed || string.IsNullOrWhiteSpace(action.MediaKey)))
                action.MediaKey = "instagram-post:" + account + ":" + remoteId;
            action.Title = fact.Title;
            action.ObservedUtc = fact.ObservedUtc;
            action.Id = UnifiedScheduleCorrection.ActionId(action);
            var plan = new UnifiedCorrectionPlan
            {
                WorkspaceId = workspace,
                GeneratedUtc = DateTime.UtcNow,
                FromDate = sourceDay.ToString("yyyy-MM-dd"),
                ThroughDate = targetDay.ToString("yyyy-MM-dd"),
                Actions = new List<UnifiedCorrectionAction> { action }
            };
            InstagramReviewedHost host = null;
            if (platform == "Instagram" && !fact.LocalJobVerified)
            {
                // Starts Blocked, so only the Instagram review setting the status back to Prepared
                // lets the move continue. Otherwise it throws with both times shown in the
                // workspace zone.
                action.Status = "Blocked";
                action.BlockedReason = "This exact video needs fresh platform verification before it can be moved.";
                var capabilities = UnifiedScheduleAdapters.Capabilities(snapshot, workspace, zone, "All platforms");
                await PrepareReviewedInstagramActions(snapshot, workspace, zone, platform, plan, facts, capabilities, token, action);
                if (action.Status != "Prepared")
                {
                    var original = TimeZoneInfo.ConvertTimeFromUtc(oldUtc, TimeZoneInfo.FindSystemTimeZoneById(zone));
                    var title = (fact.Title ?? "Instagram post").Split('\n')[0].Trim();
                    // The default verification reason is swapped for a Meta Business Suite hint,
                    // any other reason is kept, and a null reason gets a generic hint.
                    var reason = action.BlockedReason == "This exact video needs fresh platform verification before it can be moved."
                        ? "Midnight couldn’t verify this scheduled post. Open Planner in Meta Business Suite and check its original time."
                        : action.BlockedReason ?? "Open Meta Business Suite Planner and check the post’s original time.";
                    var moved = TimeZoneInfo.ConvertTimeFromUtc(target, TimeZoneInfo.FindSystemTimeZoneById(zone));
                    throw new InvalidOperationException("Instagram move is pending for “" + title + "” (" + original.ToString("MMM d, h:mm tt") + " → " + moved.ToString("MMM d, h:mm tt") + "). " + reason);
                }
                host = await LoadReviewedInstagramHost(workspace, zone, token);
            }
            var coordinator = AllPlatformCorrections();
            var adapters = CorrectionAdapters(snapshot, workspace, zone, null, host, new[] { platform });
            // Checked after the awaits above and before saving, so a plan is never saved under a
            // workspace the user has left.
            if (Wid != workspace)
                throw new InvalidOperationException("The creator workspace changed.");
            plan = coordinator.SaveCalendarMove(plan);
            var ids = new[] { action.Id };
            var previous = coordinator.ReadOutcomes(workspace).LastOrDefault(o => o.ActionId == action.Id);
            // If an earlier outcome for this action is already applying, awaiting verification or
            // cleanup, or verified, the change is only verified and is not applied a second time.
            var started = previous != null && new[] { "Applying", "NeedsVerification", "CleanupPending", "Verified" }.Contains(previous.Status);
            var result = started
                ? await coordinator.VerifyOnlyAsync(plan, ids, adapters, token)
                : await coordinator.ExecuteReviewedAsync(plan, ids, adapters, true, token);
            RecordInstagramNativeOutcomes(plan, result.Outcomes);
            // Single throws if the result has no outcome for this action.
            return result.Outcomes.Single(o => o.ActionId == action.Id);
        }, null, null, null);
        // Nothing is logged or saved when there is no outcome or the workspace changed meanwhile.
        if (outcome == null || Wid != workspace) return false;
        Store.Log(state, platform + " calendar change · " + outcome.Status + " · " + outcome.Message, workspace);
        Save();
        if (outcome.Status == "Verified")
        {
            Notify(platform + " confirmed the new time.");
            return true;
        }
        UiNotice.Show(this, outcome.Message, platform + " · " + outcome.Status);
        return false;
    }

    async Task<CoreWebView2Environment> StudioEnvironmentAsync(string workspace, string platform)
    {
        // The cache dictionary has no lock, so every call must stay on the UI thread. Concurrent
        // callers for one folder await the same creation task.
        Dispatcher.VerifyAccess();
        var folder = StudioProfileFolder(workspace, platform);
        Task<CoreWebView2Environment> pending;
        if (!studioEnvironments.TryGetValue(folder, out pending))
        {
            pending = CoreWebView2Environment.CreateAsync(null, folder, null);
            studioEnvironments.Add(folder, pending);
        }
        try
        {
            return await pending;
        }
        catch
        {
            // Removes the entry only if it is still this failed task, so a newer retry entry is
            // not dropped.
            Task<CoreWebView2Environment> saved;
            if (studioEnvironments.TryGetValue(folder, out saved) && ReferenceEquals(saved, pending))
                studioEnvironments.Remove(folder);
            throw;
        }
    }

    async Task ClearStudioCookiesAsync(string workspace, string platform)
    {
        if (string.IsNullOrWhiteSpace(workspace) || !new[] { "Facebook", "Instagram", "TikTok", "YouTube" }.Contains(platform))
            throw new ArgumentException("Choose a workspace and platform.");
        await WithStudioReportBrowser<bool>(workspace, platform, async core =>
        {
            await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.Cookies);
            return true;
        });
        // Runs only after cookies are cleared; if the browser call throws, the confirmation
        // remains.
        ClearStudioConfirmation(workspace, platform);
    }
}
}
