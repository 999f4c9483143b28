/*
 * Supports the "Check & fix schedules" review screens. Small factories open the correction stores
 * under the data directory, and the adapter builder assembles per-platform correction adapters.
 * Evidence helpers turn imported or master schedule rows into one input shape and colour the
 * resulting badge. A dialog retargets one reviewed all-platform proposal, a review window lists
 * saved YouTube actions for selection or verification, and a validator refuses a move that a fresh
 * snapshot no longer supports. The dialog and the review window compare the plan's workspace with
 * the active Wid, and the dialog checks it again before saving, so a workspace switch abandons the
 * edit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The saved YouTube correction plan of each workspace (Check &amp; fix schedules).
        /// </summary>
        ScheduleCorrectionPlanStore CorrectionStore() { return new ScheduleCorrectionPlanStore(Path.Combine(Store.DataDirectory, "schedule-corrections")); }

        /// <summary>
        /// The reviewed all-platform plan and its operation journal.
        /// </summary>
        UnifiedCorrectionCoordinator AllPlatformCorrections() { return new UnifiedCorrectionCoordinator(Path.Combine(Store.DataDirectory, "unified-corrections")); }

        /// <summary>
        /// The connected accounts' adapters for the selected platforms (null selects all). A
        /// disposable Instagram host scopes the native Instagram adapter to its test post; a reviewed
        /// host adds its own qualified native adapter. TikTok replacements come from their saved
        /// sessions, not from here.
        /// </summary>
        List<IUnifiedCorrectionAdapter> CorrectionAdapters(AppState snapshot, string workspace, string zone, InstagramDisposableHost disposable, InstagramReviewedHost reviewed, IEnumerable<string> platforms)
        {
            // Materialised once so the same list feeds Create and the Instagram check below; null
            // stays null and means every platform.
            var selected = platforms == null ? null : platforms.ToList();
            // The disposable host supplies both the transport and the capacity-preparation
            // callback; without a host both are passed as null.
            var adapters = UnifiedScheduleAdapters.Create(snapshot, workspace, zone, null,
                disposable == null ? null : disposable.Transport,
                disposable == null ? null : (Func<UnifiedCorrectionAction, CancellationToken, Task<bool>>)disposable.PrepareCapacity, selected);
            // Scope replaces the list with whatever the host returns, and it runs before the
            // reviewed adapter is added, so that adapter is never scoped.
            if (disposable != null) adapters = disposable.Scope(adapters);
            // The reviewed adapter joins only when no filter was given or the filter names
            // Instagram.
            if (reviewed != null && (selected == null || selected.Contains("Instagram"))) adapters.Add(reviewed.Adapter());
            return adapters;
        }

        /// <summary>
        /// Delegates to the coordinator's static merge, so no coordinator or store directory is
        /// created here.
        /// </summary>
        void MergeUnifiedOutcomes(UnifiedCorrectionPlan plan, IEnumerable<UnifiedCorrectionOutcome> outcomes) { UnifiedCorrectionCoordinator.MergeOutcomes(plan, outcomes); }

        /// <summary>
        /// A release time in the workspace's zone, e.g. "Tue, Mar 4 · 6:00 PM".
        /// </summary>
        string CorrectionTime(DateTime? utc, string zone)
        {
            // A missing time yields a placeholder instead of reading Value on an empty nullable.
            if (!utc.HasValue) return "No time set";
            // InvariantCulture keeps English day and month names and AM/PM whatever the machine
            // culture.
            return Local(utc.Value, zone).ToString("ddd, MMM d · h:mm tt", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// ImportedSchedule has no local flag, so IsLocal keeps its default; Id is used as the
        /// remote id.
        /// </summary>
        static ScheduleEvidenceInput EvidenceInput(ImportedSchedule r)
        {
            return new ScheduleEvidenceInput { ObservationKey = r.ObservationKey, StudioDay = r.DateText, Status = r.Status, Provenance = r.Provenance, Platform = r.Platform, RemoteId = r.Id, ExactUtc = r.Utc, ObservedUtc = r.ObservedUtc, Verified = r.Verified };
        }
        /// <summary>
        /// Master entries also carry their Local flag and their own RemoteId.
        /// </summary>
        static ScheduleEvidenceInput EvidenceInput(MasterEntry r)
        {
            return new ScheduleEvidenceInput { ObservationKey = r.ObservationKey, StudioDay = r.DateText, IsLocal = r.Local, Status = r.Status, Provenance = r.Provenance, Platform = r.Platform, RemoteId = r.RemoteId, ExactUtc = r.Utc, ObservedUtc = r.ObservedUtc, Verified = r.Verified };
        }
        /// <summary>
        /// Each overload stamps DateTime.UtcNow at call time, so freshness is judged when the badge
        /// is drawn. The group overloads map every row through the same input.
        /// </summary>
        ScheduleEvidenceBadge EvidenceBadge(ImportedSchedule row) { return ScheduleEvidencePresentation.Describe(EvidenceInput(row), DateTime.UtcNow); }
        ScheduleEvidenceBadge EvidenceBadge(MasterEntry row) { return ScheduleEvidencePresentation.Describe(EvidenceInput(row), DateTime.UtcNow); }
        ScheduleEvidenceBadge EvidenceBadge(IEnumerable<ImportedSchedule> rows) { return ScheduleEvidencePresentation.DescribeGroup(rows.Select(EvidenceInput), DateTime.UtcNow); }
        ScheduleEvidenceBadge EvidenceBadge(IEnumerable<MasterEntry> rows) { return ScheduleEvidencePresentation.DescribeGroup(rows.Select(EvidenceInput), DateTime.UtcNow); }

        /// <summary>
        /// Platform proof reads green, anything needing a fresh check amber, the rest muted.
        /// </summary>
        Brush EvidenceColor(ScheduleEvidenceBadge badge)
        {
            // NeedsRefresh is tested before Confirmed, so a confirmed badge that needs a fresh
            // check still reads amber. A null badge is treated the same way.
            if (badge == null || badge.NeedsRefresh) return Hex("#B45309");
            return badge.Confirmed ? Hex("#15803D") : Muted;
        }

        Button NativeReplacementDialogButton(string label, Action command, bool primary = true)
        {
            var button = UiIcons.DialogAction(label, command, primary);
            // The left margin spaces this button from the one before it in a row.
            button.Margin = new Thickness(8, 0, 0, 0);
            return button;
        }

        /// <summary>
        /// Asks for a new local release time for one reviewed proposal and saves it through the
        /// journal, which re-resolves the action and anything depending on it. The caller's plan is
        /// updated in place; false when nothing changed.
        /// </summary>
        bool EditCorrectionTarget(Window owner, UnifiedCorrectionPlan plan, UnifiedCorrectionAction item)
        {
            // Refuses a plan from another workspace, or a proposal that CanRetargetProposal
            // rejects at the current time.
            if (plan == null || item == null || plan.WorkspaceId != Wid || !CanRetargetProposal(item, DateTime.UtcNow)) return false;
            string workspace = plan.WorkspaceId, zone = state.SettingsFor(workspace).TimeZoneId;
            var tz = TimeZoneInfo.FindSystemTimeZoneById(zone);
            // The editor opens at the proposed time, or at the current release time when no new
            // time is proposed yet.
            var start = TimeZoneInfo.ConvertTimeFromUtc(item.NewUtc ?? item.OldUtc.Value, tz);
            var window = CreateThemedDialog("Choose a new time", 420, 320);
            window.Owner = owner;
            // Calendar display starts at today in the workspace zone, not on the machine's local
            // date.
            var date = new DatePicker { SelectedDate = start.Date, DisplayDateStart = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).Date, Margin = new Thickness(0, 8, 0, 0) };
            // Shown as 24-hour HH:mm; the parser below accepts H:mm, so both "9:05" and "09:05"
            // are read.
            var time = new TextBox { Text = start.ToString("HH:mm", CultureInfo.InvariantCulture), Width = 90, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            var message = Text("", 12, Muted, false);
            bool changed = false;
            var save = ScheduleReviewButton("Save time", () =>
            {
                DateTime clock;
                // For example, "18:30" on 4 March becomes 18:30 wall-clock time on that date,
                // which is handed on with the zone id for conversion.
                if (!date.SelectedDate.HasValue || !DateTime.TryParseExact(time.Text.Trim(), "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out clock)) { message.Text = "Enter a date and a time such as 18:30."; return; }
                // If the active workspace changed while the dialog was open, it closes without
                // saving.
                if (Wid != workspace) { window.Close(); return; }
                try
                {
                    // A TikTok post with a staged native replacement keeps its reviewed later copy.
                    bool staged = item.Platform == "TikTok" && NativeScheduleReplacementCoordinator.ReadSaved(Path.Combine(Store.DataDirectory, "native-replacements"), workspace)
                        .Any(r => r.Request.AccountId == item.AccountId && r.Request.OldRemoteId == item.RemoteId);
                    var updated = AllPlatformCorrections().RetargetReviewedAction(plan, item.Id, date.SelectedDate.Value.Date + clock.TimeOfDay, zone, staged, DateTime.UtcNow);
                    // Copies the new id, actions and summary into the caller's plan object, so the
                    // caller's reference reflects the save; other plan fields are left untouched.
                    plan.Id = updated.Id; plan.Actions = updated.Actions; plan.Summary = updated.Summary;
                    // The flag is set only after a successful save. An exception keeps the dialog
                    // open and shows its message instead.
                    changed = true; window.Close();
                }
                catch (Exception ex) { message.Text = ex.Message; }
            }, true);
            var panel = Stack(Text((item.Title ?? item.Platform) + " · " + item.Platform, 13, Ink, true), Text("Current release " + CorrectionTime(item.OldUtc, zone) + " (" + zone + ")", 12, Muted, false), date, time, message);
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            buttons.Children.Add(ScheduleReviewButton("Cancel", window.Close));
            buttons.Children.Add(save);
            panel.Children.Add(buttons);
            panel.Margin = new Thickness(16);
            window.Content = panel;
            // ShowDialog blocks until the dialog closes, so the returned flag reflects whether
            // Save succeeded.
            window.ShowDialog();
            return changed;
        }

        /// <summary>
        /// Shows a saved YouTube correction plan. Ready moves can be chosen and applied one by one
        /// (ConfirmCorrectionSelectionAsync); moves left awaiting readback are only verified, never
        /// sent again (ApplyCorrectionSelection in verify mode).
        /// </summary>
        void ShowCorrectionReview(ScheduleCorrectionPlan plan, string zone)
        {
            if (plan == null || plan.WorkspaceId != Wid) return;
            string workspace = plan.WorkspaceId;
            Window w = OverlayLarge("Review schedule fixes", null, false);
            // Ordinal set of selected action ids, shared by render, the checkboxes and the Move
            // command.
            var selected = new HashSet<string>(StringComparer.Ordinal);
            var body = new StackPanel();
            // Only pending, unblocked YouTube MoveExisting actions with both times set can be
            // selected.
            Func<ScheduleCorrectionAction, bool> movable = a => a.Platform == "YouTube" && a.Kind == "MoveExisting" && !a.Blocked && a.Status == "Pending" && a.OldUtc.HasValue && a.NewUtc.HasValue;
            // Declared before assignment because render enables apply and apply's command receives
            // render.
            Button apply = null;
            Action render = null;
            render = delegate
            {
                body.Children.Clear();
                // After a redraw, drops ids whose action is gone or no longer movable, for example
                // once its status leaves Pending.
                selected.RemoveWhere(id => !plan.Actions.Any(a => a.Id == id && movable(a)));
                body.Children.Add(Text(plan.Summary ?? "", 12, Muted, false));
                foreach (var note in plan.Notes ?? new List<string>()) body.Children.Add(Text(note, AccountBodySize, Muted, false));
                if (plan.Actions.Count == 0) body.Children.Add(Text("No changes are proposed for this period.", 12, Muted, false));
                foreach (var entry in plan.Actions)
                {
                    var action = entry;
                    // Label precedence: blocked reason, then NeedsVerification, Verified,
                    // RequiresUpload, and otherwise "Ready to move".
                    string state = action.Blocked ? action.BlockReason : action.Status == "NeedsVerification" ? "Verify result · it may already have been sent" : action.Status == "Verified" ? "Verified by YouTube" : action.Kind == "RequiresUpload" ? "Needs a new upload" : "Ready to move";
                    var row = Stack(Text(action.Title ?? action.RemoteId ?? action.Platform, 12, Ink, true),
                        Text(action.Platform + " · " + (action.OldUtc.HasValue ? CorrectionTime(action.OldUtc, zone) + " → " : "") + CorrectionTime(action.NewUtc, zone), AccountBodySize, Muted, false),
                        Text(state, AccountBodySize, Muted, false));
                    if (movable(action))
                    {
                        var box = new CheckBox { Content = "Move this post", IsChecked = selected.Contains(action.Id), Margin = new Thickness(0, 6, 0, 0) };
                        // Checking a box enables Move at once; unchecking keeps it enabled only
                        // while other ids remain selected.
                        box.Checked += delegate { selected.Add(action.Id); apply.IsEnabled = true; };
                        box.Unchecked += delegate { selected.Remove(action.Id); apply.IsEnabled = selected.Count > 0; };
                        row.Children.Add(box);
                    }
                    body.Children.Add(Card(row, new Thickness(10, 8, 10, 8)));
                }
                // Re-syncs the button after the rows are rebuilt.
                apply.IsEnabled = selected.Count > 0;
            };
            apply = Button("Move selected", async () => await ConfirmCorrectionSelectionAsync(w, plan, workspace, selected, render, zone), true);
            // The awaiting-readback list is captured once when the window opens; render does not
            // recompute it.
            var pending = plan.Actions.Where(a => a.Status == "NeedsVerification").ToList();
            // The window closes before the verify pass, and the true flag runs
            // ApplyCorrectionSelection in verify mode.
            Button verify = Button("Verify saved changes", async () => { w.Close(); await ApplyCorrectionSelection(plan, pending, zone, true); });
            verify.Visibility = pending.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Button cancel = Button("Close", () => w.Close(), false);
            OverlayPanel(w).Children.Add(body);
            Actions(w, cancel, verify, apply);
            // The first render runs only after apply exists, because render sets apply.IsEnabled.
            render();
            w.ShowDialog();
        }

        /// <summary>
        /// Checks a reviewed YouTube move against a fresh read before it is sent: the account's
        /// schedule must be complete, the post must still stand at the reviewed time, and the new
        /// time must keep the planner's fifteen-minute lead and stay free. Throws to refuse.
        /// </summary>
        void ValidateCorrectionTarget(ScheduleCorrectionAction action, ConformanceSnapshot snapshot, string zone, DateTime nowUtc)
        {
            // A complete coverage entry with current identity must exist for this account and
            // platform.
            if (!snapshot.Coverage.Any(c => c.Platform == action.Platform && c.AccountId == action.AccountId && c.Complete && c.IdentityCurrent))
                throw new InvalidOperationException("A fresh, complete " + action.Platform + " schedule could not be read. Nothing was changed.");
            // The post must still be scheduled at exactly the reviewed OldUtc.
            if (!snapshot.Entries.Any(e => e.Platform == action.Platform && e.AccountId == action.AccountId && e.RemoteId == action.RemoteId && e.ScheduledUtc == action.OldUtc))
                throw new InvalidOperationException("\"" + (action.Title ?? action.RemoteId) + "\" changed on " + action.Platform + " after review. Review a fresh plan.");
            // With now at 12:00 UTC, a new time of 12:15 is refused and 12:16 is accepted.
            if (action.NewUtc.Value <= nowUtc.AddMinutes(15))
                throw new InvalidOperationException("The new time " + CorrectionTime(action.NewUtc, zone) + " needs at least fifteen minutes lead time.");
            // Only another post at the exact same instant counts as a clash; a different minute
            // passes.
            if (snapshot.Entries.Any(e => e.Platform == action.Platform && e.AccountId == action.AccountId && e.RemoteId != action.RemoteId && e.ScheduledUtc == action.NewUtc.Value))
                throw new InvalidOperationException("Another post is already scheduled at " + CorrectionTime(action.NewUtc, zone) + ".");
        }
    }
}
