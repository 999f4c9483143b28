/*
 * Runs one command release pass for a workspace. It refreshes the platform read caches and takes a
 * conformance snapshot. It may verify the Meta account and import its Planner schedule. It then
 * builds planned releases and delivers each destination in turn. RunCommandDestinations creates or
 * reuses the delivery rows held in CommandDeliveries, adds them to the current run, saves, then
 * calls ProcessDestination for each row and saves again in a finally block. RunCommandSchedulePass
 * wraps a pass so that cancellation marks unfinished rows as recovery-paused before rethrowing. A
 * change of Wid away from the workspace, or the busy flag in recovery mode, stops the pass early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using IoPath = System.IO.Path;

namespace SolleRia
{
    public partial class MainWindow
    {
            /// <summary>
            /// Returns every row added to the run, or null if the workspace changed, or if a
            /// recovery pass finds busy set, once inbox coverage is read. In recovery mode only
            /// rows whose release key is in eligible are touched.
            /// </summary>
            private async Task<List<CommandReleaseDestination>> RunCommandDestinations(CancellationToken token, Func<ConformanceSnapshot> scan, string workspace, AppState state, DateTime today,
                TextBlock progress, HashSet<string> eligible, HashSet<CommandReleaseDestination> currentRun, Video single,
                DateTime? requested, string[] platforms, bool recoveryOnly, IDictionary<string, string> selectedSources = null)
            {
                // failed names the platforms whose cache refresh failed. It later suppresses Meta
                // verification and is handed to ProcessDestination. The platform filter applies
                // only when selectedSources is given.
                var failed = await RefreshAllPlatformReadCaches(workspace, token, "All platforms", selectedSources == null ? null : platforms);
                token.ThrowIfCancellationRequested();
                var snapshot = await Task.Run(scan, token); string metaVerifyError = null;
                // A recovery pass verifies Meta only while some Facebook delivery row is still
                // unfinished. A normal pass always considers it.
                bool shouldVerifyMeta = !recoveryOnly
                    || CommandDeliveries.Any(r => r.Platform == "Facebook" && !r.Finished);
                // The identity is fetched only if Meta's cache refreshed and some active coverage
                // entry requires Facebook.
                var metaVerifyIdentity = shouldVerifyMeta
                    && !failed.Contains("Meta")
                    && snapshot.Coverage.Any(c => c.Active && c.HasRequirement("Facebook"))
                    ? MetaIdentity() : null;
                if (metaVerifyIdentity != null
                    && !string.IsNullOrEmpty(metaVerifyIdentity.PageId)
                    && !string.IsNullOrEmpty(metaVerifyIdentity.InstagramId))
                {
                    try
                    {
                        if (progress != null) progress.Text = "Checking the scheduled posts in Meta Planner…";
                        var metaTimeZoneId = state.SettingsFor(workspace).TimeZoneId;
                        Dictionary<string, object> metaPagesInfo;
                        // The linked source stops the inventory read either on caller cancellation
                        // or after 90 seconds.
                        using (var metaTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            metaTimeout.CancelAfter(TimeSpan.FromSeconds(90));
                            try
                            {
                                metaPagesInfo = await ReadOwnedMetaScheduleInventory(
                                    workspace,
                                    metaVerifyIdentity.InstagramId,
                                    metaVerifyIdentity.PageId,
                                    metaTimeZoneId,
                                    null,
                                    metaTimeout.Token,
                                    recoveryOnly);
                            }
                            catch (OperationCanceledException)
                            {
                                // If the caller cancelled, this rethrows as cancellation.
                                // Otherwise the 90-second limit fired, and it becomes a
                                // TimeoutException that the outer catch turns into a message.
                                token.ThrowIfCancellationRequested();
                                throw new TimeoutException("Planner did not finish its check in time.");
                            }
                        }
                        var metaVerifiedPageId = InspectionText(metaPagesInfo, "pageId");
                        // Also fails if the user switched workspaces while the read was running.
                        if (string.IsNullOrEmpty(metaVerifiedPageId) || Wid != workspace)
                            throw new InvalidOperationException("The account could not be verified.");
                        // The import window runs from today through today plus 29 days, so a today
                        // of 1 March covers up to 30 March.
                        var metaNativeSchedule = MetaNativeScheduleImport.Parse(
                            metaPagesInfo,
                            workspace,
                            metaVerifiedPageId,
                            metaVerifyIdentity.PageId,
                            metaVerifyIdentity.InstagramId,
                            metaTimeZoneId,
                            today,
                            today.AddDays(29),
                            DateTime.UtcNow);
                        if (metaNativeSchedule.Evidence.Range != null)
                        {
                            // The time zone proof is read only when the import found a date range.
                            metaNativeSchedule.Evidence.PlannerTimeZoneProof = await ReadFacebookPlannerTimeZoneProof(
                                    workspace,
                                    metaVerifiedPageId,
                                    metaNativeSchedule.Evidence,
                                    metaTimeZoneId,
                                    token);
                        }
                        token.ThrowIfCancellationRequested();
                        MetaNativeScheduleImport.Save(metaNativeSchedule);
                        // Rescans so the snapshot reflects the Planner import just saved.
                        snapshot = await Task.Run(scan, token);
                        // metaVerifyError holds the status line shown on Facebook and Instagram
                        // rows. On failure it carries the exception message, and the pass
                        // continues. Cancellation alone is rethrown.
                        metaVerifyError = "Checked the connected account and Meta Planner.";
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { metaVerifyError = "Checked the connected account. Meta Planner check: " + ex.Message; }
                }
                var inboxCoverage = await Task.Run(() => InboxCoverageReader.Read(state, workspace, platforms), token);
                // && binds tighter than ||, so this returns null on a workspace change, or on a
                // recovery pass while busy.
                if (Wid != workspace || recoveryOnly && busy) return null;
                // Recovery plans from a fresh planning snapshot instead of the caller's state.
                if (recoveryOnly) state = CommandPlanningSnapshot();
                // In recovery, the planner gets the source hashes of rows already released
                // explicitly. Normal passes pass null.
                var knownCommandHashes = recoveryOnly ? new HashSet<string>(CommandDeliveries.Where(r => r.ExplicitRelease).Select(r => r.SourceHash)) : null;
                var releases = CommandPostPlanner.Build(state, workspace, snapshot, inboxCoverage, platforms, DateTime.UtcNow, single, requested, knownCommandHashes, selectedSources);
                var inspected = new List<CommandReleaseDestination>();
                var rowPlans = new List<Tuple<CommandPlannedRelease, CommandPlannedDestination, CommandReleaseDestination>>();
                foreach (var release in releases)
                    foreach (var dest in release.Destinations)
                    {
                        token.ThrowIfCancellationRequested();
                        if (Wid != workspace) throw new OperationCanceledException();
                        if (recoveryOnly && !eligible.Contains(ReleaseKey(release.Source.Hash, dest.Platform))) continue;
                        // A row is keyed by workspace, source hash, platform and account. An
                        // existing row is reused, so repeated passes never add a duplicate.
                        var row = CommandDeliveries.FirstOrDefault(r => r.WorkspaceId == workspace &&
                            r.SourceHash == release.Source.Hash && r.Platform == dest.Platform && r.AccountId == dest.AccountId);
                        if (row == null)
                        {
                            // New rows start Held. OriginalUtcTicks falls back to TargetUtc when
                            // OriginalUtc is null, and to 0 when both are null.
                            row = new CommandReleaseDestination { WorkspaceId = workspace, VideoId = release.Source.Id, SourceHash = release.Source.Hash,
                                Platform = dest.Platform, AccountId = dest.AccountId, OriginalUtcTicks = (release.OriginalUtc ?? release.TargetUtc)?.Ticks ?? 0, TargetUtcTicks = release.TargetUtc?.Ticks ?? 0,
                                Status = "Held", Detail = "Awaiting the destination check.", UpdatedUtc = DateTime.UtcNow };
                            CommandDeliveries.Add(row);
                        }
                        // ExplicitRelease is only ever set here, never cleared.
                        if (single != null || selectedSources != null) row.ExplicitRelease = true;
                        // Recovery keeps each row's KeepExistingTime. A normal pass resets it to
                        // whether sources were selected.
                        if (!recoveryOnly) row.KeepExistingTime = selectedSources != null;
                        currentRun.Add(row);
                        // A normal pass clears any earlier recovery pause. A recovery pass leaves
                        // it as is.
                        if (!recoveryOnly) row.RecoveryPaused = false;
                        inspected.Add(row);
                        rowPlans.Add(Tuple.Create(release, dest, row));
                    }
                // Saving before delivery persists the new rows even if processing later fails.
                if (rowPlans.Count > 0) Save();
                try
                {
                    var done = 0;
                    foreach (var plan in rowPlans)
                    {
                        token.ThrowIfCancellationRequested();
                        // Breaks instead of throwing, so rows processed so far are still saved and
                        // returned.
                        if (Wid != workspace || recoveryOnly && busy) break;
                        var row = plan.Item3;
                        done++;
                        // The progress line reads like "2 of 5 · Facebook · " followed by the
                        // source's display title.
                        if (progress != null) progress.Text = done + " of " + rowPlans.Count + " · " + row.Platform + " · " + DisplayTitle(plan.Item1.Source);
                        // This default LastAttempt is written before delivery; ProcessDestination
                        // may record more on the row.
                        row.LastAttempt = (row.Platform == "Facebook" || row.Platform == "Instagram") && metaVerifyError != null ? metaVerifyError : "Checked " + row.Platform + " account data and saved delivery records.";
                            try
                            {
                                if (recoveryOnly)
                                {
                                    // In recovery mode, busy and the disabled workspace picker
                                    // last only for each row's delivery. The finally restores both
                                    // even when delivery throws.
                                    busy = true;
                                    workspacePicker.IsEnabled = false;
                                }
                                // Non-cancellation errors are recorded on the row as "Check
                                // delivery" when CheckFirst is set, otherwise as "Held", and the
                                // loop moves on to the next row.
                                await ProcessDestination(state, snapshot, plan.Item1, plan.Item2, row, failed, token);
                                // Only rows that ended Scheduled or "Scheduled in MM" with a
                                // nonzero target time settle their slot.
                                if (row.TargetUtcTicks > 0 && (row.Status == "Scheduled" || row.Status == "Scheduled in MM"))
                                    SettleSubmittedSlot(workspace, row.Platform, row.VideoId, new DateTime(row.TargetUtcTicks, DateTimeKind.Utc));
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex) { SetReleaseResult(row, row.CheckFirst ? "Check delivery" : "Held", ex.Message); }
                            finally
                            {
                                if (recoveryOnly)
                                {
                                    busy = false;
                                    workspacePicker.IsEnabled = true;
                                }
                            }
                    }
                }
                finally { if (rowPlans.Count > 0) Save(); }
                // Includes rows left unprocessed when the loop broke early.
                return inspected;
            }

            /// <summary>
            /// Runs a pass with the token. If the pass is cancelled, it leaves resumable state
            /// behind before the cancellation propagates.
            /// </summary>
            private async Task<List<CommandReleaseDestination>> RunCommandSchedulePass(Func<CancellationToken, Task<List<CommandReleaseDestination>>> run, HashSet<CommandReleaseDestination> currentRun, CancellationToken token)
            {
                try { return await run(token); }
                catch (OperationCanceledException)
                {
                    // ToArray snapshots the query before the rows are changed. Unfinished rows
                    // that are not CheckFirst are paused so a later recovery pass can resume them.
                    // The rows are saved and the cancellation rethrown.
                    foreach (var row in currentRun.Where(r => !r.Finished && !r.CheckFirst).ToArray()) row.RecoveryPaused = true;
                    Save();
                    throw;
                }
            }
    }
}
