/*
 * These MainWindow members push calendar-board edits to local state and to platforms.
 * SaveVisualBoardAsync saves a draft and then, outside demo mode and only while remote moves are
 * pending, calls ReviewPendingVisualMovesAsync. That method replays each pending move for the
 * current workspace through MoveCalendarReleaseAsync and drops it from boardMoves once confirmed.
 * SaveSingleBoardMove handles one move while the workspace picker and content are disabled.
 * Processing flags guard against overlapping runs, and Wid is re-checked after awaits so a
 * workspace switch stops stale work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SolleRia;

public partial class MainWindow
{
    private async Task ReviewPendingVisualMovesAsync()
    {
        // The workspace id is captured so that a switch during the awaits can be detected.
        string workspace = Wid;
        bool missingZone = false;
        // ToList takes a snapshot because StoreBoardMoves replaces boardMoves inside the loop.
        foreach (var move in boardMoves.Where(m => m.Workspace == workspace).ToList())
        {
            if (workspace != Wid) return;
            // Moves with no target time are skipped rather than sent, and they trigger a single
            // notice after the loop.
            if (!move.TargetUtc.HasValue) { missingZone = true; continue; }
            // The first unconfirmed move ends the review, so it and every later move stay pending.
            if (!await MoveCalendarReleaseAsync(move.Platform, move.Account, move.RemoteId, move.BeforeUtc, move.RequireTargetUtc())) return;
            StoreBoardMoves(boardMoves.Except(new[] { move }).ToList());
        }
        if (missingZone && workspace == Wid) BoardNotice("An older pending move needs a time zone. Open its platform details and choose a time.");
    }


    private async Task SaveVisualBoardAsync(VisualScheduleDraft draft)
    {
        if (visualSaveRunning || busy || draft == null || draft.WorkspaceId != Wid) return;
        SetProcessingFlag(ref visualSaveRunning, true);
        string workspace = Wid;
        try
        {
            try
            {
                var saved = new List<ScheduledPost>();
                // This is true when the draft has changes but cannot clear plans, and it only
                // picks the status text.
                bool cleared = draft.HasChanges && !draft.CanClearPlans;
                if (draft.HasChanges)
                {
                    // Demo sessions pass a no-op in place of Store.Save.
                    Action<AppState> persist = demo ? _ => { } : Store.Save;
                    saved = draft.Save(state, persist);
                    BoardNotice(!draft.CanClearPlans && saved.Count == 0 ? "Saved. Your local plans are cleared." : "Your local calendar changes are saved.");
                }
                if (VisualRemoteMovesPending && !demo)
                {
                    ShowBoardSaveStatus("Reviewing platform changes…", true);
                    await ReviewPendingVisualMovesAsync();
                }
                // If the user changed workspace during the review, stop before the status is
                // updated or anything renders.
                if (workspace != Wid) return;
                ShowBoardSaveStatus(VisualRemoteMovesPending ? "Platform review still needed" : cleared ? "✓ Local plans cleared" : "✓ Calendar saved", false);
                Render();
                // Saved posts go on to platform review. Otherwise demo mode gets a practice
                // notice, or the stored board message is shown when it belongs to this workspace.
                if (!demo && saved.Count > 0) ReviewVisualScheduleSaves(workspace, saved);
                else if (demo) Notify("Practice calendar saved.");
                else if (saved.Count == 0 && boardMessageWorkspace == workspace) Notify(boardMessage);
            }
            catch (Exception ex)
            {
                ShowBoardSaveStatus("Save needs attention", false);
                UiNotice.Show(this, ex.Message, "Calendar needs attention");
            }
        }
        finally
        {
            // This also runs after the early return and after caught exceptions.
            SetProcessingFlag(ref visualSaveRunning, false);
        }
    }


    private async Task SaveSingleBoardMove(BoardMoveRequest request)
    {
        // Only a request still in boardMoves for the current workspace is handled, so a repeat
        // click after confirmation does nothing.
        if (visualSaveRunning || visualBoardSaving || busy || request.Workspace != Wid || !boardMoves.Contains(request)) return;
        SetProcessingFlag(ref visualBoardSaving, true);
        // The picker's prior state is kept so the finally block restores it rather than forcing it
        // on.
        bool pickerWasEnabled = workspacePicker.IsEnabled;
        workspacePicker.IsEnabled = false;
        content.IsEnabled = false;
        try
        {
            try
            {
                ShowBoardSaveStatus("Checking " + request.Platform + " move…", true);
                // Yielding at Background priority lets the status text render before the move
                // call.
                await Dispatcher.Yield(DispatcherPriority.Background);
                DateTime targetUtc = request.RequireTargetUtc();
                bool confirmed = await MoveCalendarReleaseAsync(request.Platform, request.Account, request.RemoteId, request.BeforeUtc, targetUtc);
                if (confirmed) StoreBoardMoves(boardMoves.Except(new[] { request }).ToList());
                boardEvidenceRows = null;
                // A RemoteId starting with "appjob:" marks a local job, and a null id counts as
                // not local.
                bool localJob = (request.RemoteId ?? "").StartsWith("appjob:", StringComparison.Ordinal);
                if (confirmed)
                {
                    string what = localJob ? "MM saved the local posting time" : request.Platform + " confirmed the new time";
                    // The notice uses the workspace's configured zone, so 14:00 UTC in a UTC−5
                    // zone shows as 9:00 AM.
                    DateTime local = TimeZoneInfo.ConvertTimeFromUtc(targetUtc, TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(Wid).TimeZoneId));
                    BoardNotice(what + " · " + local.ToString("ddd, MMM d · h:mm tt") + " " + FriendlyZone());
                }
                else if (request.Platform != "TikTok")
                {
                    // TikTok failures get no notice, only the "Review needed" status.
                    BoardNotice(request.Platform + " move still pending. Open its badge to review.");
                }
                ShowBoardSaveStatus(confirmed ? localJob ? "Saved in MM" : "Time confirmed" : "Review needed", false);
            }
            catch (Exception ex)
            {
                BoardNotice(ex.Message);
                ShowBoardSaveStatus("Save needs attention", false);
            }
        }
        finally
        {
            // Cleanup runs even on failure, and the board renders again afterwards.
            SetProcessingFlag(ref visualBoardSaving, false);
            workspacePicker.IsEnabled = pickerWasEnabled;
            content.IsEnabled = true;
            Render();
        }
    }


    /// <summary>
    /// This passes true as the last argument, and as an async void method its callers cannot await
    /// it.
    /// </summary>
    private async void ReviewVisualScheduleDestination(string workspace, string videoId, string platform, DateTime targetLocal)
    {
        await OpenVisualReviewCoreAsync(workspace, videoId, platform, targetLocal, true);
    }

}
