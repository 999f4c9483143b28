/*
 * Builds or reuses a schedule correction plan for one workspace. A saved plan is loaded first, its
 * recorded outcomes are merged, and any in-place moves left mid-apply are checked. In noon mode,
 * if any outcome is still Applying, NeedsVerification or CleanupPending, the saved plan is
 * returned as it stands. Otherwise platform read caches are refreshed, and on a background task
 * conformance and facts are read for a local date window and turned into a noon plan or a health
 * plan, with per-platform adjustments and warnings added on top. Afterwards routine moves are
 * flagged for review, the plan is saved, and ready moves may be executed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia {
    public partial class MainWindow {
        /// <summary>
        /// Returns the saved plan early or a freshly built one; the noon flag selects the builder,
        /// the save path and the early-return check.
        /// </summary>
        private async Task<UnifiedCorrectionPlan> GetSharedScheduleCorrectionPlan(AppState copy, string workspace, string zone, int days,
            UnifiedCorrectionCoordinator coordinator, string request, string platformFilter, bool noon, bool runReady, CancellationToken token) {
            // Both are assigned inside the background task and read after it finishes, so they are
            // declared out here.
            List<UnifiedCorrectionCapability> capabilities = null;
            List<ConformanceCoverage> checkedCoverage = null;
            UnifiedCorrectionPlan saved = coordinator.LoadPlan(workspace);
            if (saved != null) {
                MergeUnifiedOutcomes(saved, coordinator.ReadOutcomes(workspace));
                // Actions still marked Applying or NeedsVerification that are in-place moves may
                // have stopped part-way, so their real state is checked before anything else is
                // planned.
                List<UnifiedCorrectionAction> staleMoves = saved.Actions.Where(a => IncludesSchedulePlatform(platformFilter, a.Platform) &&
                    (a.Status == "Applying" || a.Status == "NeedsVerification") && UnifiedScheduleCorrection.IsInPlaceMove(a)).ToList();
                if (staleMoves.Count > 0) {
                    List<IUnifiedCorrectionAdapter> recoveryAdapters = CorrectionAdapters(copy, workspace, zone, null, null,
                        staleMoves.Select(a => a.Platform));
                    UnifiedCorrectionExecutionResult recovery = await coordinator.CheckInterruptedMovesAsync(
                        saved, staleMoves.Select(a => a.Id), recoveryAdapters, token);
                    MergeUnifiedOutcomes(saved, recovery.Outcomes);
                }
                // Outcomes are read again because the recovery merge above may have changed their
                // statuses.
                if (noon && coordinator.ReadOutcomes(workspace).Any(r => r.Status == "Applying" || r.Status == "NeedsVerification" || r.Status == "CleanupPending")) {
                    capabilities = UnifiedScheduleAdapters.Capabilities(copy, workspace, zone, platformFilter);
                    return saved;
                }
            }
            // Collects the names of platforms whose refresh failed; later steps can add more
            // names, such as Facebook.
            List<string> failedReads = await RefreshAllPlatformReadCaches(workspace, token, platformFilter);
            UnifiedCorrectionPlan plan = await Task.Run(async () => {
                token.ThrowIfCancellationRequested();
                // The window starts at local midnight today in the given zone and spans the given
                // number of days; for example, days = 7 on 10 March gives 10 March through 16
                // March, and days = 1 gives today only.
                DateTime localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(zone));
                DateTime from = localNow.Date;
                DateTime to = from.AddDays(days - 1);
                ConformanceSnapshot conformance = ScheduleConformanceReader.Read(copy, workspace, from, to, false, platformFilter, failedReads);
                capabilities = UnifiedScheduleAdapters.Capabilities(copy, workspace, zone, platformFilter);
                List<UnifiedCorrectionFact> facts = AllPlatformFacts(copy, workspace, conformance);
                if (IncludesSchedulePlatform(platformFilter, "Facebook")) {
                    AddCalibratedFacebookReference(workspace, zone, facts);
                }
                FacebookGraphVideoInventoryResult facebookPreflight = null;
                try {
                    facebookPreflight = await SyncFacebookScheduleTruthAsync(workspace, platformFilter, facts, token);
                } catch (OperationCanceledException) {
                    throw;
                } catch {
                    failedReads.Add("Facebook");
                    foreach (UnifiedCorrectionFact fact in facts.Where(f => f.Platform == "Facebook")) fact.ApiVerified = false;
                }
                // Runs after the Facebook sync so that a failure there also invalidates coverage.
                ConnectedScheduleRefresh.InvalidateFailedCoverage(failedReads, conformance.Coverage, facts);
                // A copy is kept so the coverage can be used after the task returns.
                checkedCoverage = conformance.Coverage.ToList();
                // The noon builder gets today's date as a limit only when the request asks for
                // today alone; the health builder is capped by the workspace's MaxPerDay.
                UnifiedCorrectionPlan built = noon
                    ? NoonScheduleCorrection.Build(workspace, zone, from, to, DateTime.UtcNow, facts, conformance.Coverage, capabilities,
                        platformFilter, ScheduleAuditIntent.TodayOnly(request) ? from : null)
                    : UnifiedScheduleCorrection.BuildHealthPlan(workspace, zone, from, to, DateTime.UtcNow, facts,
                        conformance.Coverage, capabilities, copy.SettingsFor(workspace).MaxPerDay, platformFilter);
                MetaBrokerConfig metaConfig = MetaConnectionSettings.LoadConfig(workspace);
                // Bounded eligibility is applied only when a Meta config exists and neither
                // Facebook nor Meta failed to read.
                if (metaConfig != null && !failedReads.Contains("Facebook") && !failedReads.Contains("Meta")) {
                    MetaReadIdentity meta = new MetaConnectionClient(metaConfig, Path.Combine(Store.DataDirectory, "meta-connections"),
                        new MetaBrokerHttpTransport(), url => false).GetIdentity(workspace);
                    if (meta != null) FacebookBoundedPlanEligibility.Apply(built, facts, capabilities, action =>
                        UnifiedScheduleAdapters.FreshFacebookTargetCapacity(copy, workspace, meta.PageId, meta.InstagramId, zone, action), DateTime.UtcNow);
                }
                FacebookGraphCorrectionPreflight.Apply(built, facebookPreflight, zone, DateTime.UtcNow);
                built.RefreshWarnings ??= [];
                // One warning per failed platform, e.g. "TikTok refresh failed. Updates based on
                // this data need verification."
                built.RefreshWarnings.AddRange(failedReads.Select(p => p + " refresh failed. Updates based on this data need verification."));
                // Each optional step below rethrows cancellation but turns any other error into a
                // warning, so the plan is still returned.
                try {
                    await PrepareReviewedInstagramActions(copy, workspace, zone, platformFilter, built, facts, capabilities, token);
                } catch (OperationCanceledException) {
                    throw;
                } catch (Exception ex) {
                    built.RefreshWarnings.Add("Instagram schedule check: " + ex.Message);
                }
                if (noon) {
                    try {
                        await AddDisposableFacebookCorrection(copy, workspace, zone, platformFilter, built, capabilities, token);
                    } catch (OperationCanceledException) {
                        throw;
                    } catch (Exception ex) {
                        built.RefreshWarnings.Add("Facebook test: " + ex.Message);
                    }
                    try {
                        await ComposeUnifiedCorrectionPlanAsync(copy, workspace, zone, platformFilter, built, capabilities, token);
                    } catch (OperationCanceledException) {
                        throw;
                    } catch (Exception ex) {
                        built.RefreshWarnings.Add("Instagram test: " + ex.Message);
                    }
                }
                if (IncludesSchedulePlatform(platformFilter, "TikTok")) {
                    // Saved native replacements are appended to the plan as TikTok corrections.
                    List<NativeScheduleReplacementRecord> rl = NativeScheduleReplacementCoordinator.ReadSaved(Path.Combine(Store.DataDirectory, "native-replacements"), workspace);
                    TikTokSavedCorrectionComposition.Append(built, rl);
                }
                return built;
            });
            token.ThrowIfCancellationRequested();
            // The selected workspace can change while the build is awaited, so a plan for a
            // workspace that is no longer selected is rejected.
            if (Wid != workspace) throw new InvalidOperationException("The selected creator changed. Check this creator’s schedules again.");
            // Candidate rows are local posts with no remote id, plus any rows changed in an
            // unsaved board draft.
            List<ScheduledPost> rows = copy.Posts.Where(p => p.WorkspaceId == workspace && string.IsNullOrWhiteSpace(p.RemoteId)).ToList();
            if (boardDrafts.TryGetValue(workspace, out VisualScheduleDraft draft) && draft.HasChanges) {
                rows.AddRange(draft.Rows.Where(p => draft.IsChanged(p.Id)));
            }
            HashSet<string> freshIds = UnifiedScheduleCorrection.ReadyConflictMoves(plan, platformFilter, checkedCoverage, boardMoves, rows, DateTime.UtcNow, zone);
            // Routine moves that did not pass the ready-conflict check are left for manual review.
            foreach (UnifiedCorrectionAction action in plan.Actions.Where(a => UnifiedScheduleCorrection.IsRoutineMove(a, DateTime.UtcNow) && !freshIds.Contains(a.Id))) {
                action.RoutineReviewReason = "Review the target day and calendar reservations.";
            }
            if (noon) coordinator.SavePlan(plan);
            else plan = coordinator.SaveHealthPlanWithRecovery(plan);
            // Taken from the saved plan so that only moves both fresh and routine are
            // auto-approved.
            List<string> autoApproveIds = plan.Actions.Where(a => freshIds.Contains(a.Id) && UnifiedScheduleCorrection.IsRoutineMove(a, DateTime.UtcNow))
                .Select(a => a.Id).ToList();
            // Runs only when runReady is set, and its result replaces the plan summary.
            if (runReady && autoApproveIds.Count > 0) plan.Summary = await ExecuteCheckedScheduleMoves(copy, workspace, zone, plan, autoApproveIds, true, token);
            return plan;
        }
    }
}
