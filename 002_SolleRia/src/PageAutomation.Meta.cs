/*
 * Reads a Meta page's scheduled-post inventory through the browser client, then imports, saves,
 * logs and reports it. ReadOwnedMetaScheduleInventory opens or reuses a browser page, takes the
 * post queue (from the browser or from a recent matching retry), then adds a fresh read of the
 * displayed planner week and a 30-day planner range. ReadNativeMetaSchedulesAsync runs that read
 * under MetaOperation and checks that the workspace and identity did not change. It parses and
 * saves the result, verifying the calendar timezone when range evidence exists. It then writes a
 * summary of which parts could be verified, either to a caller's report callback or to a dialog
 * with retry and review actions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Reports progress through completed at 25, 50, 75 and 100 as each stage ends, and throws
        /// on cancellation between stages.
        /// </summary>
        async Task<Dictionary<string, object>> ReadOwnedMetaScheduleInventory(string workspace, string account, string asset, string zone, Dictionary<string, object> retryInventory, CancellationToken token, bool existingSessionOnly = false, Action<int> completed = null)
        {
            // With existingSessionOnly the browser is only asked to list pages; otherwise it is
            // asked to open the Meta tools.
            Dictionary<string, object> result = await BrowserClient().SendAsync(existingSessionOnly ? "list" : "openMetaTools", workspace, "Facebook", null, token);
            List<Dictionary<string, object>> pages = result.TryGetValue("pages", out object pageValue) && pageValue is System.Collections.IEnumerable pageItems ? pageItems.Cast<object>().OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
            // The first page entry with a non-blank pageId becomes the browser page that every
            // later read uses.
            string browserPage = pages.Select(p => InspectionText(p, "pageId")).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
            if (browserPage == null) throw new InvalidOperationException("The workspace Meta browser could not open.");
            if (completed != null) completed(25);
            Dictionary<string, object> inventory;
            // A retry inventory is reused only if it matches this browser page, asset, account and
            // workspace. Its observedUtc must also parse and fall within the last five minutes,
            // not in the future. For example, an inventory observed six minutes ago, or one from
            // another page, falls through to a fresh queue read.
            if (retryInventory != null && InspectionText(retryInventory, "pageId") == browserPage && InspectionText(retryInventory, "assetId") == asset && InspectionText(retryInventory, "accountId") == account && InspectionText(retryInventory, "workspace") == workspace && DateTimeOffset.TryParse(InspectionText(retryInventory, "observedUtc"), out var observed) && observed.UtcDateTime <= DateTime.UtcNow && observed.UtcDateTime >= DateTime.UtcNow.AddMinutes(-5))
            {
                // Copies the retry inventory so the keys written below do not change the caller's
                // dictionary.
                inventory = new Dictionary<string, object>(retryInventory);
            }
            else inventory = await BrowserClient().ReadMetaQueueAsync(workspace, browserPage, account, asset, token);
            inventory["workspace"] = workspace;
            if (completed != null) completed(50);
            token.ThrowIfCancellationRequested();
            // A retry supplies one exact inventory, but supplying that shortcut never proves that Meta's current week
            // is unchanged. Every Check & fix pass therefore observes the visible week itself.
            inventory.Remove("plannerRead"); inventory.Remove("plannerReadUnavailable");
            // A planner failure other than cancellation does not fail the whole read; it is
            // recorded as plannerReadUnavailable so the importer can treat the week as unverified.
            try { inventory["plannerRead"] = await BrowserClient().ReadMetaPlannerAsync(workspace, browserPage, account, asset, token); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { inventory["plannerReadUnavailable"] = true; }
            token.ThrowIfCancellationRequested();
            if (completed != null) completed(75);
            // The range starts at today's date in the workspace time zone, not in UTC, so near
            // midnight it can differ from the UTC date.
            DateTime localStart = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(zone)).Date;
            inventory.Remove("plannerRangeRead"); inventory.Remove("plannerRangeReadUnavailable");
            // Reads 30 calendar days: localStart through localStart plus 29, both included. The
            // same window is passed to the parser in ReadNativeMetaSchedulesAsync.
            try { inventory["plannerRangeRead"] = await BrowserClient().ReadMetaPlannerRangeAsync(workspace, browserPage, account, asset, localStart, localStart.AddDays(29), token, false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { inventory["plannerRangeReadUnavailable"] = true; }
            token.ThrowIfCancellationRequested();
            if (completed != null) completed(100);
            return inventory;
        }

        /// <summary>
        /// Fire-and-forget entry for UI actions, with no report callback, so the result appears in
        /// a dialog.
        /// </summary>
        async void ReadNativeMetaSchedules(Dictionary<string, object> retryInventory)
        {
            await ReadNativeMetaSchedulesAsync(retryInventory, null);
        }

        async Task ReadNativeMetaSchedulesAsync(Dictionary<string, object> retryInventory, Action<string> report)
        {
            // Does nothing while another operation is busy or in demo mode, and also returns when
            // no identity or Instagram id is available.
            if (busy || demo) return;
            string workspace = Wid; MetaReadIdentity identity = MetaIdentity(); if (identity == null || string.IsNullOrWhiteSpace(identity.InstagramId)) return; string account = identity.InstagramId; string asset = identity.PageId; string browserPage = null;
            string zone = state.SettingsFor(workspace).TimeZoneId;
            Action<int> reportPercent = null;
            // The operation lambda captures the variable reportPercent rather than its null value
            // at this point, so a delegate assigned through the final update callback is the one
            // the read sees as its progress reporter.
            Dictionary<string, object> result = await MetaOperation<Dictionary<string, object>>("Checking Meta schedules", "Checking your scheduled posts…", token => ReadOwnedMetaScheduleInventory(workspace, account, asset, zone, retryInventory, token, false, reportPercent), null, null, update => reportPercent = update);
            browserPage = result == null ? null : InspectionText(result, "pageId");
            // Results are dropped if the user switched workspaces while the read was running.
            if (result == null || workspace != Wid) return;
            // Guards against saving an inventory whose account or asset no longer matches the
            // identity the read was started with.
            if (InspectionText(result, "accountId") != account || InspectionText(result, "assetId") != asset)
            { UiNotice.Show(this, "The returned Meta inventory belongs to another account. No schedules changed.", "Meta identity changed"); return; }
            MetaNativeScheduleImportResult imported = null;
            List<string> calibrationDiagnostics = new List<string>();
            try
            {
                DateTime observationTimeUtc = DateTime.UtcNow;
                // The observation window is recomputed here in the workspace zone and spans the
                // same 30 days as the range read.
                DateTime observationLocalDate = TimeZoneInfo.ConvertTimeFromUtc(observationTimeUtc, TimeZoneInfo.FindSystemTimeZoneById(zone)).Date;
                imported = MetaNativeScheduleImport.Parse(result, workspace, browserPage, asset, account, zone, observationLocalDate, observationLocalDate.AddDays(29), observationTimeUtc);
                if (imported.Evidence.Range != null)
                {
                    MetaNativeScheduleEnvelope native = imported.Evidence;
                    // Timezone verification runs only when range evidence was parsed. Its
                    // diagnostic codes are collected and logged after a successful save.
                    native.PlannerTimeZoneProof = await MetaOperation("Verify calendar timezone", "Checking the time shown on your calendar…", token => ReadFacebookPlannerTimeZoneProof(workspace, browserPage, native, zone, token, code => calibrationDiagnostics.Add(code)), null, null, null);
                    // Returning here leaves the parsed import unsaved, because the workspace
                    // changed during verification.
                    if (workspace != Wid) return;
                }
                MetaNativeScheduleImport.Save(imported);
                if (calibrationDiagnostics.Count > 0) Store.Log(state, "Meta calendar verification: " + string.Join("; ", calibrationDiagnostics), workspace);
            }
            catch (Exception parseException)
            {
                UiNotice.Show(this, "The schedule scan was not saved: " + parseException.Message + "\n\nNo posts changed.", "Meta scan needs attention");
                return;
            }
            var idDictionary = result.TryGetValue("identityCollection", out object identityCollectionObject) ? identityCollectionObject as Dictionary<string, object> : null;
            // The list counts as exact only when identityCollection has a complete flag that is a
            // bool set to true.
            bool exact = idDictionary != null && idDictionary.TryGetValue("complete", out object identityComplete) && identityComplete is bool && (bool)identityComplete;
            string scope = exact
                ? Convert.ToString(idDictionary["rowCount"], System.Globalization.CultureInfo.InvariantCulture) + " scheduled posts identified in Meta’s displayed list.\n\nNo schedules changed. Each correction checks its source post and target date before saving."
                : "The scheduled list could not be fully identified. " + (idDictionary == null ? "" : InspectionText(idDictionary, "reason")) + "\n\nNo schedules changed.";
            var plannerObservationObject = result.TryGetValue("plannerRead", out object legacyPlannerObservation) ? legacyPlannerObservation as Dictionary<string, object> : null;
            var plannerRender = plannerObservationObject == null || !plannerObservationObject.TryGetValue("renderedTraversal", out object renderObject) ? null : renderObject as Dictionary<string, object>;
            // The week counts as verified only when the planner evidence exists, is readable and
            // its rendered traversal was verified.
            bool plannerOk = imported.Evidence.Planner != null && imported.Evidence.Planner.Readable && imported.Evidence.Planner.RenderedTraversalVerified;
            string plannerText = plannerOk ? "Calendar checked for the displayed week. " + Convert.ToString(plannerRender["cardCount"], System.Globalization.CultureInfo.InvariantCulture) + " calendar entries read. Exact schedule times and correction capacity are not yet verified."
                : "The calendar week could not be fully checked. " + (string.IsNullOrWhiteSpace(InspectionText(plannerRender, "reason")) ? (imported.Evidence.Planner == null ? "" : imported.Evidence.Planner.Reason) : InspectionText(plannerRender, "reason")) + " Saved post observations are retained; automatic correction remains unavailable for unverified dates.";
            scope += "\n\n" + plannerText;
            var rangeObservationObject = result.TryGetValue("plannerRangeRead", out object plannerRangeObject) ? plannerRangeObject as Dictionary<string, object> : null;
            var rangeRender = rangeObservationObject == null || !rangeObservationObject.TryGetValue("renderedRange", out object rangeRenderObject) ? null : rangeRenderObject as Dictionary<string, object>;
            MetaPlannerObservation rangePlanner = imported.Evidence.Range == null ? null : imported.Evidence.Range.Observation;
            bool rangeOk = rangePlanner != null && rangePlanner.Readable && rangePlanner.RenderedTraversalVerified;
            // The range text follows the same fallback order for its reason. On success it also
            // states whether timezone proof was obtained.
            scope += "\n\n" + (rangeOk ? "Calendar dates read: " + rangePlanner.FromDate + " to " + rangePlanner.ThroughDate + ". " + (imported.Evidence.PlannerTimeZoneProof == null ? "Calendar timezone still needs verification before correction." : "Calendar timezone verified. Use Check & fix schedules to review eligible changes.")
                : "Upcoming date coverage remains partial. " + (string.IsNullOrWhiteSpace(InspectionText(rangeRender, "reason")) ? (rangePlanner == null ? "" : rangePlanner.Reason) : InspectionText(rangeRender, "reason")));
            // Newlines are flattened so the whole summary is one log entry.
            Store.Log(state, "Meta native schedule scan: " + scope.Replace("\n", " "), workspace); Save();
            // With a report callback, only a short status is sent and no dialog is shown.
            if (report != null) { report(exact && plannerOk && rangeOk ? "Scheduled posts checked" : "Partial schedule information"); return; }
            Window notice = CreateThemedDialog("Meta schedule scan", 580, 430); List<Button> scheduleActions = new List<Button>();
            // Retry is offered only when some part is partial. It reuses this result as retry
            // inventory only if the list was exact; otherwise it passes null so the queue is read
            // again.
            if (!exact || !plannerOk || !rangeOk) scheduleActions.Add(UiIcons.DialogAction("Retry calendar scan", () => { notice.Close(); if (Wid == workspace) ReadNativeMetaSchedules(exact ? result : null); }));
            // Review acts on this scan's result and, like retry, does nothing if the workspace
            // changed before the click.
            scheduleActions.Add(UiIcons.DialogAction("Review scheduled copies", () => { notice.Close(); if (Wid == workspace) ReviewScannedMetaCopies(result, workspace, account, asset); }, true));
            ArrangeScheduleDialog(notice, Text(exact && plannerOk && rangeOk ? "Your scheduled posts have been checked." : "Some scheduled posts still need checking. You can retry or review the posts found so far.", 13, Ink), scheduleActions.ToArray());
            notice.ShowDialog();
        }
    }
}
