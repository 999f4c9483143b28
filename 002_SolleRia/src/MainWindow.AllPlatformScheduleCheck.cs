/*
 * Checks the current workspace's posting schedules across connected platforms, then lets the user
 * apply chosen moves or read back uncertain earlier ones. StartAllPlatformScheduleCheck rejects
 * overlapping work and demo mode, reads scope and period from the request text, and builds a
 * correction plan from a detached copy of state. It passes that plan to the review screen with two
 * callbacks, one to apply moves and one to verify; each sets busy and locks the workspace picker
 * while it runs. CaptureNativeTikTokEvidenceAsync returns published-video evidence only after the
 * saved request and the connected account prove to be the same creator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using QRCoder;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using WinForms = System.Windows.Forms;

namespace SolleRia
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// With runReady false the run only checks and reports; with runReady true it also prepares
        /// ready moves, and returns early when none are ready.
        /// </summary>
        async void StartAllPlatformScheduleCheck(string request = null, string scope = null, bool runReady = false)
        {
            // Refuses to start while a busy operation, automatic metadata work or any unfinished
            // source review task is running.
            if (busy || automaticMetadataRunning
                || sourceReviewTasks.Values.Any(task => !task.IsCompleted))
            {
                Notify("Finish the current operation before checking schedules."); return;
            }
            if (demo)
            {
                UiNotice.Show(this, "Connect your own accounts to check real platform schedules. Demonstration data cannot change posts.",
                    "Check all platform schedules");
                return;
            }
            // Keeps the workspace id so later checks of Wid != w can notice a workspace switch
            // during the awaits.
            string w = Wid;
            // An explicit scope wins; otherwise request text containing "all platforms" in any
            // case gives "All platforms", and anything else falls back to commandPlatform, e.g.
            // scope null with "check all platforms next week" gives "All platforms".
            string platformFilter = scope
                ?? ((request ?? "").IndexOf("all platforms", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "All platforms" : commandPlatform);
            var noon = ScheduleAuditIntent.NoonOverlapFix(request);
            int days;
            // An unreadable period shows its message under "Schedule period" and stops before any
            // work starts.
            try { days = ScheduleAuditIntent.Days(request); }
            catch (Exception e) { UiNotice.Show(this, e.Message, "Schedule period"); return; }
            // A serialize and deserialize round trip gives the plan a separate copy of state, and
            // the 16 MB limit sets how large that JSON may be.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            AppState copy = serializer.Deserialize<AppState>(serializer.Serialize(state));
            string zone = copy.SettingsFor(w).TimeZoneId;
            var coordinator = AllPlatformCorrections();
            // Set inside the operation delegate and read after the await, so it stays null if
            // planning never reaches that line.
            List<UnifiedCorrectionCapability> capabilities = null;
            List<ConformanceCoverage> checkedCoverage = new List<ConformanceCoverage>();
            var freshIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            try
            {
                UnifiedCorrectionPlan reviewedPlan = await MetaOperation<UnifiedCorrectionPlan>(
                    runReady ? "Fix schedule conflicts" : "Check schedules",
                        runReady ? "Checking connected schedules, moving eligible releases and verifying each new time."
                            : "Checking each connected schedule and confirming earlier moves.",
                        async token =>
                {
                    UnifiedCorrectionPlan planned = await GetSharedScheduleCorrectionPlan(copy, w, zone, days, coordinator, request, platformFilter, noon, runReady, token);
                    capabilities = UnifiedScheduleAdapters.Capabilities(copy, w, zone, platformFilter);
                    return planned;
                });
                // A null plan or a changed workspace ends the run without showing anything.
                if (reviewedPlan == null || Wid != w) return;
                RefreshCommandScheduleSummary(reviewedPlan, platformFilter);
                // In fix mode with nothing Ready, the plan summary is shown if some action is
                // Blocked; otherwise a plain no-conflict notice is shown.
                if (runReady && !reviewedPlan.Actions.Any(a => a.Status == "Ready"))
                {
                    Notify(reviewedPlan.Actions.Any(a => a.Status == "Blocked")
                        ? reviewedPlan.Summary : "Schedule check complete. No confirmed conflicts to fix.");
                    return;
                }
                ShowScopedScheduleReview(reviewedPlan, capabilities,
                    async (selected, token) =>
                    {
                        // Apply callback: it stops the monitoring timer and restores it in finally
                        // only if it had been running.
                        if (busy) throw new InvalidOperationException(
                            "Finish the current operation before applying schedule changes.");
                        busy = true; workspacePicker.IsEnabled = false;
                        bool monitoring = timer.IsEnabled; timer.Stop();
                        try
                        {
                            return await ExecuteCheckedScheduleMoves(copy, w, zone,
                                reviewedPlan, selected, false, token);
                        }
                        finally
                        {
                            busy = false; workspacePicker.IsEnabled = true;
                            if (monitoring) timer.Start();
                        }
                    },
                    async token =>
                    {
                        // Verify callback: it refuses while the workspace has changed or other
                        // work is active.
                        if (Wid != w || busy || automaticMetadataRunning)
                            throw new InvalidOperationException(
                                "Finish active work before verifying saved corrections.");
                        // Pending ids join the saved outcomes still Applying, NeedsVerification or
                        // CleanupPending with plan actions in CleanupPending or NeedsVerification,
                        // without duplicates.
                        var pending = coordinator.ReadOutcomes(w)
                            .Where(r => r.Status == "Applying" || r.Status == "NeedsVerification"
                                || r.Status == "CleanupPending")
                            .Select(r => r.ActionId)
                            .Concat(reviewedPlan.Actions
                                .Where(a => a.Status == "CleanupPending"
                                    || a.Status == "NeedsVerification")
                                .Select(a => a.Id))
                            .Distinct()
                            .ToList();
                        // Keeps only ids that belong to this plan and whose platform is inside the
                        // platform filter.
                        pending = pending
                            .Where(id => reviewedPlan.Actions.Any(a => a.Id == id
                                && IncludesSchedulePlatform(platformFilter, a.Platform)))
                            .ToList();
                        // Returns early without setting busy, because nothing needs a readback.
                        if (pending.Count == 0)
                            return "No uncertain changes need readback. Blocked actions still require their listed setup or native action.";
                        busy = true; workspacePicker.IsEnabled = false;
                        try
                        {
                            // Instagram hosts are loaded only when a pending action is on
                            // Instagram, and adapters cover only the platforms of pending actions.
                            var adapters = CorrectionAdapters(copy, w, zone,
                                reviewedPlan.Actions.Any(a => a.Platform == "Instagram" && pending.Contains(a.Id))
                                    ? await LoadDisposableInstagramHost(w, zone, token) : null,
                                reviewedPlan.Actions.Any(a => a.Platform == "Instagram" && pending.Contains(a.Id))
                                    ? await LoadReviewedInstagramHost(w, zone, token) : null,
                                reviewedPlan.Actions.Where(a => pending.Contains(a.Id))
                                    .Select(a => a.Platform).Distinct().ToList());
                            // TikTok sessions are requested only if a pending action is on TikTok,
                            // and the coordinator then reads back the pending actions.
                            var result = await RunWithTikTokCorrectionSessions(w, reviewedPlan, token,
                                pending, adapters, reviewedPlan.Actions.Any(a => a.Platform == "TikTok"
                                    && pending.Contains(a.Id)),
                                () => coordinator.VerifyOnlyAsync(reviewedPlan, pending, adapters, token));
                            // Merges the readback outcomes into the reviewed plan, and also
                            // records them for Instagram native actions, before the summary is
                            // returned.
                            MergeUnifiedOutcomes(reviewedPlan, result.Outcomes);
                            RecordInstagramNativeOutcomes(reviewedPlan, result.Outcomes);
                            return result.Summary;
                        }
                        finally { busy = false; workspacePicker.IsEnabled = true; }
                    },
                    () => { if (Wid == w) StartAllPlatformScheduleCheck(request, platformFilter); }, platformFilter);
                // Refreshes the summary again after the review call, but only if the workspace has
                // not changed.
                if (Wid == w) RefreshCommandScheduleSummary(reviewedPlan, platformFilter);
            }
            catch (Exception e) { UiNotice.Show(this, e.Message, "Schedule review needs attention"); }
        }

        internal async Task<NativePublishedVideoEvidence> CaptureNativeTikTokEvidenceAsync(
            string workspace, NativeScheduleReplacementRequest r, TikTokConnectionClient client,
            NativeScheduleReplacementRequest x, CancellationToken ct)
        {
            // The replacement request x must match the current workspace and the account of r.
            if (x.WorkspaceId != workspace || x.AccountId != r.AccountId
                || Wid != workspace)
                throw new InvalidOperationException("The saved replacement creator changed.");
            // The identity from the client is the expected owner that the published snapshot is
            // checked against.
            TikTokAccountIdentity expected = client.GetIdentity(workspace);
            TikTokPublishedSnapshot snapshot = await client.ReadPublishedAsync(workspace, ct);
            List<string> ids;
            // Proof is checked against the current UTC time, and a failed proof throws instead of
            // returning partial evidence.
            if (!TikTokPublishedAccountProof.TryRead(snapshot, expected, r.AccountId, DateTime.UtcNow, out ids))
                throw new InvalidOperationException("The connected TikTok account does not verify the saved creator.");
            // PublishedTimes is cast from the "publishedTimes" entry of the browser evidence; a
            // different stored type would throw InvalidCastException.
            return new NativePublishedVideoEvidence
            {
                WorkspaceId = workspace, AccountId = r.AccountId, IdentityVerified = true,
                ObservedUtc = snapshot.ObservedUtc, VideoIds = ids,
                PublishedTimes = (System.Collections.Generic.Dictionary<string, object>[])
                    TikTokPublishedAccountProof.BrowserEvidence(snapshot, expected, workspace,
                        r.AccountId, DateTime.UtcNow)["publishedTimes"]
            };
        }
    }
}
