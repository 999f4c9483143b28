/*
 * Confirms and applies user-selected moves of existing YouTube release times, and handles removing
 * or publishing reviewed YouTube videos. ConfirmCorrectionSelectionAsync filters a
 * ScheduleCorrectionPlan down to the selected actions, rejects moves that are too close, asks for
 * confirmation, then passes the chosen actions to ApplyCorrectionSelection. That method runs
 * inside MetaOperation, rechecks each action against the stored plan and a freshly synced
 * schedule, applies or verifies the change, and records the time read back. After awaits, the
 * methods compare the captured workspace with Wid so they stop if the user has switched
 * workspaces, and the shared busy flag guards against overlapping operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using System.Security.Cryptography;
using System.IO.Compression;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        async Task ConfirmCorrectionSelectionAsync(Window w, ScheduleCorrectionPlan plan, string workspace, HashSet<string> selected, Action render, string zone)
        {
            // Keeps the plan's order, not the order of selection, and ignores selected ids that
            // are not in the plan.
            var chosen = plan.Actions.Where(a => selected.Contains(a.Id)).ToList();
            if (chosen.Count == 0 || Wid != workspace) return;
            // An action with no new time also counts as too soon, so it can never be confirmed.
            // For example, at 10:00 UTC a new time of 10:15 is rejected and 10:16 passes.
            Func<ScheduleCorrectionAction, bool> tooSoon = a => !a.NewUtc.HasValue || a.NewUtc.Value <= DateTime.UtcNow.AddMinutes(15);
            if (chosen.Any(tooSoon))
            {
                // Only the offending ids are deselected, so the re-rendered list keeps the valid
                // picks.
                selected.RemoveWhere(id => chosen.Any(a => a.Id == id && tooSoon(a)));
                render();
                if (UiNotice.Show(w, "A selected release is less than 15 minutes away or has already passed. Refresh the plan to review new times.", "Update proposed times", MessageBoxButton.YesNo, MessageBoxImage.None, "Refresh plan") == MessageBoxResult.Yes)
                {
                    w.Close();
                    // Wid is checked again after the dialog closes, so a refresh starts only in
                    // the same workspace.
                    if (Wid == workspace) StartScheduleCorrections(null);
                }
                return;
            }
            // Each entry shows the title, or the remote id when there is no title, followed by the
            // old and new times in the given zone.
            string summary = string.Join("\n\n", chosen.Select(a => (a.Title ?? a.RemoteId) + "\n" + CorrectionTime(a.OldUtc, zone) + " → " + CorrectionTime(a.NewUtc, zone)));
            if (UiNotice.Show(w, "Review the release times below (" + zone + ").\n\n" + summary, "Move selected YouTube posts?", MessageBoxButton.YesNo, MessageBoxImage.None, chosen.Count == 1 ? "Move YouTube post" : "Move YouTube posts") != MessageBoxResult.Yes) return;
            // The workspace is checked again because it may have changed while the confirmation
            // was open.
            if (Wid != workspace) return;
            w.Close();
            await ApplyCorrectionSelection(plan, chosen, zone, false);
        }

        /// <summary>
        /// When verifyOnly is true, each change is only read back: the stored-plan checks, the sync
        /// and MarkApplying are skipped.
        /// </summary>
        async Task ApplyCorrectionSelection(ScheduleCorrectionPlan plan, List<ScheduleCorrectionAction> chosen, string zone, bool verifyOnly)
        {
            string workspace = plan.WorkspaceId;
            // Demo mode, a running operation or a stale workspace ends the call without a message.
            if (demo || busy || Wid != workspace) return;
            List<string> result = await MetaOperation(verifyOnly ? "Verifying saved changes" : "Applying reviewed YouTube moves",
                "Each video is checked again before editing. Saved times are read back. An uncertain result stops the batch.",
                async token =>
                {
                    var lines = new List<string>();
                    foreach (var action in chosen)
                    {
                        token.ThrowIfCancellationRequested();
                        // Any action that does not match this exact shape aborts the whole batch
                        // before it is edited.
                        if (action.WorkspaceId != workspace || action.Platform != "YouTube" || action.Kind != "MoveExisting" || action.OldUtc == null || action.NewUtc == null)
                            throw new InvalidOperationException("Only exact existing YouTube schedule moves can be applied.");
                        if (!verifyOnly)
                        {
                            // The stored plan is reloaded before every edit, so a plan replaced
                            // mid-batch stops the remaining actions.
                            var latest = CorrectionStore().Load(workspace);
                            if (latest == null || latest.Id != plan.Id) throw new InvalidOperationException("The saved plan changed. Review a fresh plan.");
                            var current = latest.Actions.FirstOrDefault(x => x.Id == action.Id);
                            if (current == null || current.Blocked || current.Status != "Pending")
                                throw new InvalidOperationException("This action is blocked or has already been attempted. Verify it before retrying.");
                            await AccountConnections.SyncYouTubeAsync(workspace, token);
                            // The snapshot covers today through today plus 29 days, 30 local days
                            // in all, and is read only after the YouTube sync so the validation
                            // sees current remote times.
                            var latestSnapshot = ScheduleConformanceReader.Read(state, workspace, LocalNow().Date, LocalNow().Date.AddDays(29), false, "All platforms", null, false, 0, false);
                            ValidateCorrectionTarget(action, latestSnapshot, zone, DateTime.UtcNow);
                            // MarkApplying runs before the remote call, and the Pending check
                            // above rejects any action whose status has moved on.
                            CorrectionStore().MarkApplying(workspace, plan.Id, action.Id);
                        }
                        var change = new YouTubeScheduleChange
                        {
                            OperationId = action.Id,
                            WorkspaceId = workspace,
                            ChannelId = action.AccountId,
                            VideoId = action.RemoteId,
                            ExpectedPublishAtUtc = action.OldUtc.Value,
                            NewPublishAtUtc = action.NewUtc.Value
                        };
                        YouTubeScheduleChangeResult verification = verifyOnly
                            ? await AccountConnections.VerifyYouTubeScheduleChangeAsync(change, token)
                            : await AccountConnections.ApplyYouTubeScheduleChangeAsync(change, token);
                        // Success needs both Verified and an observed time. Anything else stops
                        // the batch at that action and leaves later actions untouched.
                        if (verification.Verified && verification.ObservedUtc.HasValue)
                        {
                            CorrectionStore().MarkVerified(workspace, plan.Id, action.Id, action.RemoteId, verification.ObservedUtc.Value);
                            lines.Add((action.Title ?? action.RemoteId) + ": verified " + CorrectionTime(verification.ObservedUtc, zone));
                        }
                        else
                        {
                            lines.Add((action.Title ?? action.RemoteId) + ": " + verification.Message + " Batch stopped; verify before retrying.");
                            break;
                        }
                    }
                    // Cancellation still propagates, but any other sync failure only adds a note,
                    // so the lines already gathered are still returned.
                    try { await AccountConnections.SyncYouTubeAsync(workspace, token); }
                    catch (OperationCanceledException) { throw; }
                    catch { lines.Add("The calendar refresh failed. Verified operation records were preserved."); }
                    return lines;
                });
            if (Wid != workspace) return;
            // A null result skips the log and the notice, but the review is still reopened from
            // the stored plan.
            if (result != null)
            {
                Log("Command: Reviewed schedule changes processed. " + string.Join(" ", result));
                UiNotice.Show(this, string.Join("\n\n", result), verifyOnly ? "Verification results" : "Schedule change results");
            }
            // Reloading picks up the MarkVerified updates made during the batch.
            var refreshed = CorrectionStore().Load(workspace);
            if (refreshed != null) ShowCorrectionReview(refreshed, zone);
        }

        /// <summary>
        /// Disables the dialog's action panel and holds busy only while the delete call runs. The
        /// UI is restored in finally whether the call succeeds, returns false or throws.
        /// </summary>
        async Task RemoveReviewedYouTubeVideoAsync(Window dialog, string workspace, string channel, string video, Button remove, TextBlock instruction, WrapPanel actions)
        {
            if (workspace != Wid || busy || !remove.IsEnabled) return;
            actions.IsEnabled = false;
            busy = true;
            bool deleted = false;
            try
            {
                try
                {
                    // With CancellationToken.None, the call cannot be cancelled from here.
                    deleted = await AccountConnections.DeleteReviewedYouTubeVideoAsync(workspace, channel, video, CancellationToken.None);
                    if (!deleted)
                        instruction.Text = "Deletion has not been confirmed. Check again to read the video’s status, or review it in YouTube Studio.";
                }
                catch (Exception ex) { instruction.Text = ex.Message; }
            }
            finally
            {
                busy = false;
                actions.IsEnabled = true;
            }
            if (deleted)
            {
                if (dialog.IsVisible) dialog.Close();
                if (workspace == Wid)
                {
                    BoardNotice("YouTube confirmed the video is absent. Refreshing the channel schedule.");
                    StartReadOnlyCalendarRefresh("YouTube");
                }
            }
            else if (instruction.Text.StartsWith("Deletion has not", StringComparison.Ordinal))
            {
                remove.Content = "Check deletion status";
            }
        }

        /// <summary>
        /// Because the method is async void, no caller can observe its exceptions, so failures are
        /// shown here as a notice.
        /// </summary>
        async void PublishExistingYouTubeVideoAsync(Video video, bool postNow)
        {
            if (busy || video == null || video.WorkspaceId != Wid) return;
            string workspace = Wid;
            try
            {
                if (workspace != Wid) return;
                // Passes the video with both null arguments and false, and lets postNow choose
                // between posting now and scheduling.
                await PublishYouTubeDialogCore(video, null, null, postNow, false);
            }
            catch (Exception ex) { UiNotice.Show(this, ex.Message, "Could not check existing YouTube uploads"); }
        }
    }
}
