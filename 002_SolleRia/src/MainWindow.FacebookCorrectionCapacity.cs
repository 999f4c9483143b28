/*
 * Decides whether schedule corrections can go ahead, and adds a disposable Instagram test action
 * to a correction plan. The compose method adds the Instagram action only when the filter allows
 * Instagram and its capability supports schedule updates, then rebuilds the plan id and summary.
 * The Facebook check compares the action with the current workspace `Wid`, the stored Meta
 * identity and, for disposable posts, the disposable policy. It then reads the planner range
 * through the browser client and recalibrates the time-zone proof when that proof is stale.
 * Finally it saves the refreshed evidence and hands the decision to the capacity check.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Windows.Globalization;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Forms = System.Windows.Forms;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using System.Windows.Documents;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using GroupBox = System.Windows.Controls.GroupBox;
using Clipboard = System.Windows.Clipboard;
using File = System.IO.File;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Size = System.Windows.Size;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using TickBar = System.Windows.Controls.Primitives.TickBar;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private async Task ComposeUnifiedCorrectionPlanAsync(AppState snapshot, string workspace, string zone, string platformFilter, UnifiedCorrectionPlan plan, List<UnifiedCorrectionCapability> capabilities, CancellationToken token)
        {
            // Either "All platforms" or "Instagram" lets the Instagram test in. Any other filter
            // leaves the plan untouched.
            if (platformFilter == "All platforms" || platformFilter == "Instagram")
            {
                var host = await LoadDisposableInstagramHost(workspace, zone, token);
                if (host != null)
                {
                    var action = await host.ReadTestAction(token);
                    if (action != null)
                    {
                        // Only the snapshot, workspace, zone and host are supplied here. The two
                        // trailing arguments are passed as null.
                        var adapters = CorrectionAdapters(snapshot, workspace, zone, host, null, null);
                        var capability = InstagramCorrectionComposition.CapabilityFor(adapters, action);
                        // A capability that cannot update the schedule is dropped silently, so the
                        // plan, its id and its summary stay as they were.
                        if (capability != null && capability.UpdateSchedule)
                        {
                            // Removing by Id before adding keeps one copy of the action even when
                            // it is already in the plan. The fresh copy goes to the end of the
                            // list.
                            plan.Actions.RemoveAll(a => a.Id == action.Id);
                            plan.Actions.Add(action);
                            capabilities.Add(capability);
                            // Action ids are sorted before hashing, so the id does not depend on
                            // list order. Ids "b" and "a" both join as "a|b" after the workspace
                            // and the date bounds.
                            plan.Id = UnifiedScheduleCorrection.Hash(workspace + "|" + plan.FromDate + "|" + plan.ThroughDate + "|" + string.Join("|", plan.Actions.Select(a => a.Id).OrderBy(x => x)));
                            // The count covers only actions whose Status is "Prepared", not every
                            // action in the plan.
                            plan.Summary = plan.Actions.Count(a => a.Status == "Prepared") + " reviewable supported changes, including the exact disposable Instagram test. No platform changes yet.";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false as soon as any binding or evidence check fails. True comes only from the
        /// final capacity check.
        /// </summary>
        private async Task<bool> FacebookScheduleApplicable(AppState snapshot, string workspace, string zone, UnifiedCorrectionAction action, CancellationToken token)
        {
            if (Wid != workspace || action == null || action.WorkspaceId != workspace || action.Platform != "Facebook" || action.NewUtc == null || action.OldUtc == null) return false;
            var config = MetaConnectionSettings.LoadConfig(workspace); if (config == null) return false;
            var client = new MetaConnectionClient(config, global::System.IO.Path.Combine(Store.DataDirectory, "meta-connections"), new MetaBrokerHttpTransport(), _ => false);
            var identity = client.GetIdentity(workspace);
            // The action's AccountId must equal the page bound to this workspace's Meta identity.
            if (identity == null || identity.PageId != action.AccountId || !MetaNativeScheduleEvidence.ValidBinding(workspace, identity.PageId, identity.InstagramId)) return false;
            if ((action.ObservationKey ?? "").StartsWith("facebook-disposable:", StringComparison.Ordinal))
            {
                var policy = FacebookDisposablePolicy.Load(global::System.IO.Path.Combine(Store.DataDirectory, "browser-profiles"), workspace, identity.PageId, DateTime.UtcNow);
                // A disposable action must match the policy's video, its exact target time, and a
                // key ending in the policy's native post id.
                if (policy == null || policy.VideoId != action.RemoteId || policy.TargetUtc != action.NewUtc || action.ObservationKey != "facebook-disposable:" + policy.NativePostId) return false;
            }
            var operation = await BrowserClient().SendAsync("openMetaTools", workspace, "Facebook", null, token, null);
            // Only dictionary entries are kept. A missing or non-enumerable "pages" value gives an
            // empty list, and the next line then returns false.
            var pages = operation.TryGetValue("pages", out var value) && value is IEnumerable ? ((IEnumerable)value).Cast<object>().OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
            var browserPage = pages.Select(p => InspectionText(p, "pageId")).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)); if (browserPage == null) return false;
            var timezone = TimeZoneInfo.FindSystemTimeZoneById(zone);
            // Dates are taken in the planner zone. NewUtc at 23:30 becomes 01:30 the next day in a
            // UTC+2 zone, so the target date is that next day.
            var targetDate = TimeZoneInfo.ConvertTimeFromUtc(action.NewUtc.Value, timezone).Date;
            var envelope = MetaNativeScheduleEvidence.Load(workspace, identity.PageId, identity.InstagramId); if (envelope == null) return false;
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            // The serialize and deserialize round trip builds a separate envelope, so changes to
            // readData do not touch the loaded envelope.
            var readData = serializer.Deserialize<MetaNativeScheduleEnvelope>(serializer.Serialize(envelope));
            var oldLocalDate = TimeZoneInfo.ConvertTimeFromUtc(action.OldUtc.Value, timezone).Date;
            var plannerProof = envelope.PlannerTimeZoneProof;
            // The proof counts as stale when it is missing, its time is not UTC-kind, or it was
            // observed four or more minutes ago.
            var readCurrentProof = plannerProof == null || plannerProof.ObservedUtc.Kind != DateTimeKind.Utc || plannerProof.ObservedUtc <= DateTime.UtcNow.AddMinutes(-4);
            var requestDates = FacebookPlannerReadReuse.RequestDates(targetDate, oldLocalDate, readCurrentProof);
            var rangeData = await BrowserClient().ReadMetaPlannerRangeAsync(workspace, browserPage, identity.InstagramId, identity.PageId, requestDates[0], requestDates[1], token, false, null);
            readData.Range = MetaNativeScheduleImport.ParsePlannerRange(rangeData, workspace, browserPage, identity.PageId, identity.InstagramId, readData.Records, DateTime.UtcNow);
            // The evidence is unusable unless the planner range was readable and its rendered
            // traversal was verified.
            if (readData.Range.Observation == null || !readData.Range.Observation.Readable || !readData.Range.Observation.RenderedTraversalVerified) return false;
            if (!(plannerProof != null && plannerProof.ObservedUtc.Kind == DateTimeKind.Utc && plannerProof.ObservedUtc > DateTime.UtcNow.AddMinutes(-4)))
            {
                var diagnostics = new List<string>();
                var calibrationData = serializer.Deserialize<MetaNativeScheduleEnvelope>(serializer.Serialize(readData));
                // The range already read is reused when it covers both the target and the old
                // date. Otherwise only the old local date is fetched.
                var calibrationRange = FacebookPlannerReadReuse.Covers(readData.Range, targetDate, oldLocalDate) ? rangeData : await BrowserClient().ReadMetaPlannerRangeAsync(workspace, browserPage, identity.InstagramId, identity.PageId, oldLocalDate, oldLocalDate, token, false, null);
                calibrationData.Range = MetaNativeScheduleImport.ParsePlannerRange(calibrationRange, workspace, browserPage, identity.PageId, identity.InstagramId, calibrationData.Records, DateTime.UtcNow);
                // The calibration post comes from the disposable key suffix, or else from the
                // native post id of the earlier proof.
                var disposable = (action.ObservationKey ?? "").StartsWith("facebook-disposable:", StringComparison.Ordinal) ? action.ObservationKey.Substring("facebook-disposable:".Length) : envelope.PlannerTimeZoneProof?.NativePostId;
                plannerProof = await ReadFacebookPlannerTimeZoneProof(workspace, browserPage, calibrationData, zone, token, d => diagnostics.Add(d), disposable);
                // A failed calibration does not end the check. It records up to ten diagnostics as
                // the blocked reason and carries on with a null proof.
                if (plannerProof == null) action.BlockedReason = $"Facebook calibration: {string.Join("; ", diagnostics.Take(10))}";
            }
            // The awaits above may outlast a workspace switch, so nothing is saved for a workspace
            // that is no longer current.
            token.ThrowIfCancellationRequested(); if (Wid != workspace) return false;
            readData.PlannerTimeZoneProof = plannerProof; readData.ObservedUtc = readData.Range.Observation.ObservedUtc;
            // The saved observation time is the later of the range read and the proof.
            if (plannerProof != null && plannerProof.ObservedUtc > readData.ObservedUtc) readData.ObservedUtc = plannerProof.ObservedUtc;
            MetaNativeScheduleEvidence.Save(readData);
            // This check runs after the evidence is saved, so it sees the refreshed evidence.
            return UnifiedScheduleAdapters.FreshFacebookTargetCapacity(snapshot, workspace, identity.PageId, identity.InstagramId, zone, action);
        }
    }
}
