/*
 * Decides, for planned releases, whether each platform destination is left alone, held, re-checked
 * or dispatched, and drives that work. RunDueCommandRecovery is a throttled background pass: it
 * starts a full release run over BoardPlatformNames only when some delivery is due.
 * ProcessDestination handles one destination row. It checks the account binding, any final status
 * and any earlier delivery, then either moves an existing post through a one-action correction
 * plan or schedules a new post with DispatchSync. Rows are saved before each platform call, so a
 * delivery in flight is marked Dispatching on disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Forms = System.Windows.Forms;

namespace SolleRia {
    public partial class MainWindow : Window {
                /// <summary>
                /// Returns true when a recovery run was attempted, even if it threw, and false when
                /// it was skipped.
                /// </summary>
                private async Task<bool> RunDueCommandRecovery() {
        if (busy || commandReleaseRunning || nextCommandRecoveryUtc > DateTime.UtcNow) return false;
        // The next-attempt time is pushed out before the due check, so even an empty scan holds
        // off further scans for two minutes.
        nextCommandRecoveryUtc = DateTime.UtcNow.AddMinutes(2);
        // A delivery is due only when it is unfinished, not paused for recovery, and its
        // NextCheckUtc has been reached.
        if (!CommandDeliveries.Any(r => !r.Finished && !r.RecoveryPaused && r.NextCheckUtc <= DateTime.UtcNow)) return false;
        // On failure the back-off grows from two to ten minutes; the exception is logged, not
        // rethrown.
        try { await RunCommandReleases(null, null, BoardPlatformNames, true, null); }
        catch (Exception ex) { Store.Log(state, "Release recovery will retry: " + ex.Message, Wid); nextCommandRecoveryUtc = DateTime.UtcNow.AddMinutes(10); }
        return true;
    }
                        /// <summary>
                        /// Every exit leaves the row with a result from SetReleaseResult or
                        /// RecordCommandDelivery. Names of platforms whose account check failed are
                        /// listed in failed.
                        /// </summary>
                        private async Task ProcessDestination(AppState snapshot, ConformanceSnapshot scan, CommandPlannedRelease release, CommandPlannedDestination dest, CommandReleaseDestination row, IList<string> failed, CancellationToken token) {
            var workspace = row.WorkspaceId;
            // A row bound to another account is never moved to the newly connected one; it waits
            // for that account to be reconnected.
            if (!string.IsNullOrEmpty(row.AccountId) && row.AccountId != dest.AccountId) { SetReleaseResult(row, row.CheckFirst ? "Check delivery" : "Held", "Reconnect the original " + row.Platform + " account."); return; }
            if (string.IsNullOrEmpty(row.AccountId)) { row.AccountId = dest.AccountId; }
            // "Scheduled in MM" is final only while the row's target is still ahead. Once that
            // time passes, the row falls through to the checks below.
            if (dest.Status=="Covered" || dest.Status=="Published" || (dest.Status=="Scheduled in MM" && row.TargetUtcTicks > DateTime.UtcNow.Ticks)) { SetReleaseResult(row, dest.Status, dest.Reason); return; }
            if (row.CheckFirst) {
                // A move sent earlier is checked again by verifying only its saved action, without
                // resending it.
                if (row.Moving && row.Status != "Manual" && !string.IsNullOrEmpty(row.MoveActionId)) {
                    var correctionsAfterWake = AllPlatformCorrections(); var planAfterWake = correctionsAfterWake.LoadPlan(workspace);
                    var moveAfterWake = planAfterWake?.Actions.FirstOrDefault(a => a.Id == row.MoveActionId);
                    if (moveAfterWake != null) {
                        var timeZoneAfterWake = snapshot.SettingsFor(workspace).TimeZoneId;
                        // Only Instagram needs the reviewed host; other platforms pass null.
                        var hostAfterWake = row.Platform == "Instagram" ? await LoadReviewedInstagramHost(workspace, timeZoneAfterWake, token) : null;
                        var adaptersAfterWake = CorrectionAdapters(snapshot, workspace, timeZoneAfterWake, null, hostAfterWake, new[] { row.Platform });
                        var wakeVerification = await correctionsAfterWake.VerifyOnlyAsync(planAfterWake, new[] { moveAfterWake.Id }, adaptersAfterWake, token);
                        var wakeOutcome = wakeVerification.Outcomes.FirstOrDefault(o => o.ActionId == moveAfterWake.Id);
                        // Verified becomes Scheduled and FailedNotSent becomes Held. Any other
                        // outcome falls through to the waiting message below.
                        if (wakeOutcome != null && wakeOutcome.Status == "Verified") { SetReleaseResult(row, "Scheduled", wakeOutcome.Message); return; }
                        if (wakeOutcome != null && wakeOutcome.Status == "FailedNotSent") { SetReleaseResult(row, "Held", wakeOutcome.Message); return; }
                    }
                }
                if (row.Moving || row.Status == "Manual") { SetReleaseResult(row, row.Status == "Manual" ? "Manual" : "Check delivery", "Waiting for the exact source and time to appear in the platform schedule."); return; }
                // The match uses the row's stored target time, not the release's current time.
                var match = await CheckDelivery(workspace, release.Source, row.Platform, row.AccountId, new DateTime(row.TargetUtcTicks, DateTimeKind.Utc), token);
                RecordCommandDelivery(row, match);
                return;
            }
            // An unfinished re-send could duplicate a post, so a row already marked finished is
            // only checked, unless the plan now asks for a move.
            if (row.Finished && dest.Status != "Move") { SetReleaseResult(row, "Check delivery", "A previous delivery was recorded. Checking for the exact copy before retrying."); return; }
            // The original time is set only once, while it is still zero. Later runs update only
            // the target.
            if (release.TargetUtc.HasValue) { row.TargetUtcTicks=release.TargetUtc.Value.Ticks; if(row.OriginalUtcTicks==0) row.OriginalUtcTicks=row.TargetUtcTicks; }
            // Instagram and Facebook rows are also held when the shared "Meta" check failed.
            if (failed.Contains(row.Platform) || ((row.Platform == "Instagram" || row.Platform == "Facebook") && failed.Contains("Meta"))) { SetReleaseResult(row, "Held", row.Platform + " didn’t respond to the account check. Midnight will retry."); return; }
            // && binds tighter than ||, so the row is held if the status is neither Missing nor
            // Move, or if there is no target time.
            if (dest.Status!="Missing" && dest.Status!="Move" || !release.TargetUtc.HasValue) { SetReleaseResult(row, "Held", dest.Reason); return; }
            var target = release.TargetUtc.Value;
            if (target <= DateTime.UtcNow) { SetReleaseResult(row, "Held", "The release time passed during this check."); return; }
            if (dest.Status == "Move") {
                // The plan holds just this move and covers the scan window's dates.
                var move = new UnifiedCorrectionPlan { WorkspaceId = workspace, GeneratedUtc = DateTime.UtcNow, FromDate = scan.From.ToString("yyyy-MM-dd"), ThroughDate = scan.Through.ToString("yyyy-MM-dd"), Actions = new List<UnifiedCorrectionAction> { dest.Move } };
                move.Id = dest.Move.Id;
                // The move goes ahead only if it does not clash with pending calendar moves, board
                // moves, or unverified posts that have no remote id.
                var readyMoveIds = UnifiedScheduleCorrection.ReadyConflictMoves(move, row.Platform, scan.Coverage,
                    (state.PendingCalendarMoves ?? new List<BoardMoveRequest>()).Concat(boardMoves),
                    state.Posts.Where(p => !p.Verified && string.IsNullOrWhiteSpace(p.RemoteId)), DateTime.UtcNow,
                    snapshot.SettingsFor(workspace).TimeZoneId);
                if (!readyMoveIds.Contains(dest.Move.Id)) { SetReleaseResult(row, "Held", "The existing time or a pending calendar edit needs to be checked."); return; }
                var moveCorrections = AllPlatformCorrections();
                var savedMovePlan = moveCorrections.SaveHealthPlanWithRecovery(move);
                // Moving and the action id are saved before the move runs, so a later pass can
                // verify it through the branch above.
                row.Moving = true; row.MoveActionId = dest.Move.Id;
                row.SubmissionAttempts += 1;
                SetReleaseResult(row, "Dispatching", "Updating the existing post.");
                Save();
                await ExecuteCheckedScheduleMoves(snapshot, workspace, snapshot.SettingsFor(workspace).TimeZoneId,
                    savedMovePlan, new List<string> { dest.Move.Id }, true, token);
                // The outcome is read back from the stored results: Verified becomes Scheduled,
                // FailedNotSent becomes Held, and anything else or a missing outcome becomes Check
                // delivery.
                var movedOutcome = moveCorrections.ReadOutcomes(workspace).FirstOrDefault(o => o.ActionId == dest.Move.Id);
                SetReleaseResult(row, movedOutcome != null && movedOutcome.Status == "Verified" ? "Scheduled"
                    : movedOutcome != null && movedOutcome.Status == "FailedNotSent" ? "Held" : "Check delivery",
                    movedOutcome == null ? "Waiting for the platform to confirm the new time." : movedOutcome.Message);
                return;
            }
            // A non-empty blocker message holds the row instead of dispatching.
            var blocker = MissingPostBlock(workspace, release.Source, row.Platform, row.AccountId, target);
            if (!string.IsNullOrEmpty(blocker)) { SetReleaseResult(row, "Held", blocker); return; }
            row.Moving = false; row.SubmissionAttempts += 1; row.LastAttempt = "Started the " + row.Platform + " scheduling workflow for the selected time.";
            SetReleaseResult(row, "Dispatching", "Checking the platform response.");
            Save();
            var end = row;
            // The dispatch result is recorded in the same way as a delivery check result.
            RecordCommandDelivery(end, await DispatchSync(workspace, release.Source, row.Platform, row.AccountId, target, token));
        }
}
}
