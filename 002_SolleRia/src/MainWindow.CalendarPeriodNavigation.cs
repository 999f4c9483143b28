/*
 * Builds parts of the main window's calendar: a modal dialog for reviewing per-creator replacement
 * defaults, a demonstration-only fixture that opens a replacement review, and the calendar's
 * period navigation with month-grid data. Navigation methods change shared fields (week,
 * monthAnchor, calendarFocusDay, calendarMonthView, remoteFocusDone) and then call Render, which
 * rebuilds the view from those fields. MonthItems draws tiles from one of three sources: master
 * entries, imported remote schedules, or local posts. It groups each source into tiles that carry
 * preview and open callbacks, sorted by local time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns at once in demo mode or for any workspace other than the active Wid. A failed
        /// policy read does not stop the dialog: the error message becomes the status text and the
        /// checkboxes fall back to their defaults.
        /// </summary>
        private void OpenTikTokReplacementDefaults(Window owner, string workspace, string username)
        {
            if (demo || workspace != Wid)
                return;
            TikTokNativeReplacementPolicy policy = null;
            string readError = null;
            try
            {
                policy = ReplacementPolicyStore().Read(workspace, username);
            }
            catch (Exception error)
            {
                // Only the message is kept, so the dialog still opens and shows why the defaults
                // could not be loaded.
                readError = error.Message;
            }
            Window dialog = CreateThemedDialog("TikTok replacement defaults", 540, 370);
            dialog.Owner = owner;
            var layout = new Grid { Margin = new Thickness(18) };
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialog.Content = layout;
            var body = new StackPanel();
            layout.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            body.Children.Add(Text("Replacement defaults · @" + username, 15, Ink, true));
            body.Children.Add(Text("For future replacements in this creator workspace. Each video keeps its freshly read caption, audience and AI disclosure. Existing operations stay unchanged.", AccountBodySize, Muted, false));
            // With no saved policy, comments start ticked while reuse and server saving start
            // unticked.
            var comments = new CheckBox { Content = "Allow comments", IsChecked = policy == null || policy.AllowComment, Margin = new Thickness(0, 12, 0, 7) };
            var reuse = new CheckBox { Content = "Allow reuse of content", IsChecked = policy != null && policy.AllowReuse, Margin = new Thickness(0, 0, 0, 7) };
            var saving = new CheckBox { Content = "Allow TikTok to save videos for scheduled release", IsChecked = policy != null && policy.AllowServerSave, Margin = new Thickness(0, 0, 0, 7) };
            // Never prefilled, so approval has to be ticked again each time the dialog opens and
            // after every save.
            var reviewed = new CheckBox { Content = "I approve these defaults; replacements are not commercial promotion", Margin = new Thickness(0, 0, 0, 10) };
            foreach (CheckBox box in new[] { comments, reuse, saving, reviewed })
                body.Children.Add(box);
            string statusText = readError;
            if (readError == null)
            {
                // A read error takes precedence; otherwise the status shows the review time in
                // local short date/time ("g") or says that no defaults exist.
                statusText = policy != null
                    ? "Defaults reviewed " + policy.ReviewedUtc.ToLocalTime().ToString("g") + ". Permanent deletion always needs a separate exact approval."
                    : "No saved defaults. New replacements require a review.";
            }
            TextBlock status = Text(statusText, AccountBodySize, Muted, false);
            body.Children.Add(status);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            Button save = NativeReplacementDialogButton("Save creator defaults", () =>
            {
                try
                {
                    // Second guard behind the disabled button, so nothing is written without the
                    // approval tick.
                    if (reviewed.IsChecked != true)
                        return;
                    // The returned policy's AllowServerSave picks which confirmation message is
                    // shown.
                    TikTokNativeReplacementPolicy saved = ReplacementPolicyStore().Approve(workspace, username, comments.IsChecked == true, reuse.IsChecked == true, saving.IsChecked == true, true);
                    Store.Log(state, "Reviewed TikTok replacement defaults for @" + username + "; existing operations unchanged.", workspace);
                    // Called after Store.Log, so the log entry is persisted together with the
                    // state.
                    Save();
                    status.Text = saved.AllowServerSave
                        ? "Saved. Future replacements reuse these choices after fresh source and schedule verification."
                        : "Saved with scheduled saving off. Each future replacement will require a review.";
                    // Unticking raises Unchecked, which disables the save button again until
                    // approval is ticked anew.
                    reviewed.IsChecked = false;
                }
                catch (Exception error)
                {
                    status.Text = error.Message;
                }
            }, true);
            // Starts disabled because the approval box starts unticked; the two handlers below
            // keep the button's enablement matched to the box.
            save.IsEnabled = false;
            reviewed.Checked += (sender, args) => save.IsEnabled = true;
            reviewed.Unchecked += (sender, args) => save.IsEnabled = false;
            actions.Children.Add(NativeReplacementDialogButton("Reset defaults", () =>
            {
                try
                {
                    // Reset does not need the approval tick; it also unticks the box, which
                    // disables saving.
                    ReplacementPolicyStore().Reset(workspace, username);
                    reviewed.IsChecked = false;
                    status.Text = "Defaults cleared. Future replacements require a review; existing operations are unchanged.";
                    Store.Log(state, "Reset TikTok replacement defaults for @" + username + ".", workspace);
                    Save();
                }
                catch (Exception error)
                {
                    status.Text = error.Message;
                }
            }, false));
            actions.Children.Add(NativeReplacementDialogButton("Close", dialog.Close, false));
            // Added last, so it sits at the far right of the right-aligned row.
            actions.Children.Add(save);
            Grid.SetRow(actions, 1);
            layout.Children.Add(actions);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Throws outside demo mode and does nothing when there are no videos. It builds a
        /// correction action that moves a post from one day ahead to two days ahead. The settings
        /// dictionary links the first video's hash to the action's RemoteId. The review then opens
        /// with a fresh id formatted "N", which gives 32 hex digits without dashes.
        /// </summary>
        public void NativeTikTokReplacementReviewForSmoke()
        {
            if (!demo)
                throw new InvalidOperationException("Review fixtures are available only in demonstration mode.");
            Video video = Videos.FirstOrDefault();
            if (video == null)
                return;
            var action = new UnifiedCorrectionAction
            {
                Platform = "TikTok",
                WorkspaceId = Wid,
                AccountId = "example_creator",
                RemoteId = "7704028282458623245",
                OldUtc = DateTime.UtcNow.AddDays(1),
                NewUtc = DateTime.UtcNow.AddDays(2)
            };
            var settings = new Dictionary<string, object>
            {
                { "caption", "Clocked out. Still somehow on the clock. #Example" },
                { "privacyLevel", "Followers" },
                { "aiGenerated", true },
                { "sourceHash", video.Hash },
                { "oldRemoteId", action.RemoteId },
                { "proofKind", "app-verified-source" }
            };
            ReviewTikTokReplacementSettings(this, action, video, settings, Guid.NewGuid().ToString("N"), Wid, "example_creator");
        }

        /// <summary>
        /// Serializes the visible imported schedules as key, title, status, time and evidence
        /// label, ordered by key. The same set of schedules therefore yields the same string
        /// whatever order the source lists them in, so two signatures can be compared for visible
        /// changes.
        /// </summary>
        private string VisibleScheduleEvidenceSignature()
        {
            var serializer = new JavaScriptSerializer();
            // Raises the output limit to 16,777,216 characters, well above the serializer's
            // default; output past the limit makes Serialize throw.
            serializer.MaxJsonLength = 16777216;
            return serializer.Serialize(ImportedSchedules()
                .Select(p => new { Key = ImportedRecordKey(p), p.Title, p.Status, p.Utc, EvidenceBadge(p).Label })
                .OrderBy(p => p.Key));
        }

        /// <summary>
        /// Outside demo mode the batch is reconciled against cached data for Wid; in demo mode it
        /// passes through unchanged.
        /// </summary>
        private NativeScheduleBatch ReconcileNativeBatch(NativeScheduleBatch batch)
        {
            if (!demo)
                return NativeScheduleReconciliation.FromCache(batch, Wid);
            return batch;
        }

        /// <summary>
        /// Returns whole weeks of dates, beginning at StartOfWeek of the month's 1st. The count is
        /// the gap from that start to the 1st plus the month's length, rounded up to a multiple of
        /// 7. Example: a gap of 3 days and 31 days gives 34 / 7 = 4.86, which rounds up to 5 weeks,
        /// or 35 dates.
        /// </summary>
        private static List<DateTime> MonthDays(DateTime month)
        {
            var first = new DateTime(month.Year, month.Month, 1);
            DateTime start = StartOfWeek(first);
            int count = (int)Math.Ceiling(((first - start).Days + DateTime.DaysInMonth(first.Year, first.Month)) / 7d) * 7;
            return Enumerable.Range(0, count).Select(n => start.AddDays(n)).ToList();
        }

        private DateTime VisibleMonth
        {
            get
            {
                // DateTime.MinValue marks an unset anchor; in that case the first day of the
                // current local month is used.
                if (monthAnchor != DateTime.MinValue)
                    return monthAnchor;
                DateTime now = LocalNow();
                return new DateTime(now.Year, LocalNow().Month, 1);
            }
        }

        /// <summary>
        /// Week view uses WeekLabel(week); month view shows the full month name and the four-digit
        /// year of VisibleMonth.
        /// </summary>
        private string CalendarPeriodLabel()
        {
            if (!calendarMonthView)
                return WeekLabel(week);
            return VisibleMonth.ToString("MMMM yyyy");
        }

        /// <summary>
        /// direction comes from the arrows as -1 or +1, and in the remote calendar Wid is added to
        /// remoteFocusDone first. Month view shifts the anchor by whole months and clears the focus
        /// day. Week view shifts by seven days and focuses the fourth day of the new week.
        /// </summary>
        private void MoveCalendarPeriod(int direction)
        {
            if (calendarRemote)
                remoteFocusDone.Add(Wid);
            if (calendarMonthView)
            {
                monthAnchor = VisibleMonth.AddMonths(direction);
                // A cleared focus counts as outside any month, so switching back to week view
                // falls back to today or the month's first day.
                calendarFocusDay = DateTime.MinValue;
            }
            else
            {
                week = week.AddDays(direction * 7);
                calendarFocusDay = week.AddDays(3);
            }
            Render();
        }

        /// <summary>
        /// Resets week, month anchor and focus day to today in both modes, so either view lands on
        /// the current period. Unlike MoveCalendarPeriod, it adds Wid to remoteFocusDone
        /// unconditionally.
        /// </summary>
        private void JumpCalendarToday()
        {
            remoteFocusDone.Add(Wid);
            calendarFocusDay = LocalNow().Date;
            week = StartOfWeek(LocalNow());
            monthAnchor = new DateTime(LocalNow().Year, LocalNow().Month, 1);
            Render();
        }

        private UIElement CalendarNavigation()
        {
            var row = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
            var arrows = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0) };
            // Each iteration's lambda captures its own step, so the left arrow moves by -1 and the
            // right arrow by +1.
            foreach (int step in new[] { -1, 1 })
            {
                Button arrow = Button(step < 0 ? "‹" : "›", () => MoveCalendarPeriod(step), false, false);
                arrow.Width = 32;
                arrow.Height = 32;
                arrow.MinHeight = 32;
                arrow.FontSize = 18;
                arrow.Padding = new Thickness(0);
                arrow.Margin = new Thickness(0, 0, 4, 0);
                arrows.Children.Add(arrow);
            }
            row.Children.Add(arrows);
            // The label is computed only when the row is built; navigation updates it because
            // Render rebuilds this row.
            TextBlock label = Text(CalendarPeriodLabel(), 15, Ink, true);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextWrapping = TextWrapping.NoWrap;
            label.Margin = new Thickness(0, 0, 16, 0);
            row.Children.Add(label);
            Button today = Button("Today", JumpCalendarToday, false, false);
            today.MinWidth = 62;
            today.Height = 32;
            today.MinHeight = 32;
            today.Padding = new Thickness(12, 5, 12, 5);
            today.Margin = new Thickness(0, 0, 16, 0);
            row.Children.Add(today);
            row.Children.Add(CalendarModePicker());
            return row;
        }

        /// <summary>
        /// Centres every element vertically, but only Controls get the 32-pixel height, font size
        /// 12, padding and margins. Buttons whose content is a UIElement rather than text become
        /// 32-pixel squares with no padding.
        /// </summary>
        private void AlignCalendarActions(Panel row)
        {
            foreach (FrameworkElement element in row.Children.OfType<FrameworkElement>())
            {
                element.VerticalAlignment = VerticalAlignment.Center;
                var control = element as Control;
                if (control == null)
                    continue;
                control.Height = 32;
                control.MinHeight = 32;
                control.FontSize = 12;
                control.Padding = new Thickness(12, 5, 12, 5);
                control.Margin = new Thickness(0, 0, 8, 8);
                var button = control as Button;
                if (button != null && button.Content is UIElement)
                {
                    button.Width = 32;
                    button.Padding = new Thickness(0);
                }
            }
        }

        private UIElement CalendarModePicker()
        {
            var picker = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0) };
            // false builds the Week option and true builds the Month option; each click handler
            // captures its own mode.
            foreach (bool mode in new[] { false, true })
            {
                Button option = Button(mode ? "Month" : "Week", () =>
                {
                    // Week to month: the focus is today if today lies in the shown week, otherwise
                    // the week's fourth day, and the month anchor follows the focus. Example: for
                    // a week starting on the 29th of a 31-day month, the fourth day is the 1st of
                    // the next month, so the next month is shown unless today falls in the week.
                    if (mode && !calendarMonthView)
                    {
                        DateTime focus = week.AddDays(3);
                        if (LocalNow().Date >= week.Date && LocalNow().Date < week.AddDays(7).Date)
                            focus = LocalNow();
                        calendarFocusDay = focus.Date;
                        monthAnchor = new DateTime(focus.Year, focus.Month, 1);
                    }
                    // Month to week: the focus day is kept if it lies in the visible month.
                    // Otherwise the week takes today when the visible month is the current one, or
                    // else the month's first day.
                    if (!mode && calendarMonthView)
                    {
                        DateTime focus = calendarFocusDay;
                        if (focus.Year != VisibleMonth.Year || focus.Month != VisibleMonth.Month)
                        {
                            focus = LocalNow().Year == VisibleMonth.Year && LocalNow().Month == VisibleMonth.Month
                                ? LocalNow()
                                : VisibleMonth;
                        }
                        week = StartOfWeek(focus);
                        remoteFocusDone.Add(Wid);
                    }
                    // Clicking the already active mode skips both branches; the click then only
                    // clears the selected imported group and re-renders.
                    calendarMonthView = mode;
                    selectedImportedGroup = null;
                    Render();
                }, calendarMonthView == mode, false);
                option.FontSize = 12;
                option.Padding = new Thickness(12, 5, 12, 5);
                option.Margin = new Thickness(0, 0, 4, 0);
                option.MinWidth = 62;
                option.Height = 32;
                option.MinHeight = 32;
                // Both this call and the Button argument above mark the option that matches the
                // current view.
                ThemeResources.SetButtonSelection(option, calendarMonthView == mode);
                AutomationProperties.SetName(option, (mode ? "Month" : "Week") + " calendar view");
                picker.Children.Add(option);
            }
            return picker;
        }

        /// <summary>
        /// master is checked first, then calendarRemote, and otherwise local posts are used. Each
        /// group becomes one tile, and the final list is ordered by local time.
        /// </summary>
        private List<MonthItem> MonthItems(bool master, List<MasterEntry> masterEntries)
        {
            var items = new List<MonthItem>();
            if (master)
            {
                // An entry is kept only if it has a UTC time or the studio cache yields a day for
                // it; all other entries are dropped.
                var dated = masterEntries.Where(x => x.Utc.HasValue || StudioCalendarCache.Day(x.Provenance, x.DateText).HasValue);
                foreach (IGrouping<string, MasterEntry> group in dated.GroupBy(MasterKey))
                {
                    List<MasterEntry> entries = group.ToList();
                    // An entry with YouTube data leads the tile when one exists; otherwise the
                    // group's first entry leads.
                    MasterEntry lead = entries.FirstOrDefault(x => x.YouTube != null) ?? entries[0];
                    // DateOnly is set when the lead has no UTC time, so the tile is placed by day
                    // alone; local plans are labelled "Local plan" whatever their stored status.
                    items.Add(new MonthItem
                    {
                        Local = MasterLocal(lead),
                        DateOnly = !lead.Utc.HasValue,
                        StudioClock = lead.StudioClock,
                        Title = lead.Title,
                        WorkspaceId = lead.WorkspaceId,
                        Creator = lead.CreatorName,
                        Avatar = lead.AvatarUrl,
                        Status = lead.Local ? "Local plan" : lead.Status,
                        Platforms = entries.Select(x => x.Platform).Distinct().ToList(),
                        Preview = h => CalendarTilePreview(entries, h, null),
                        Open = () => MasterDetails(entries)
                    });
                }
            }
            else if (calendarRemote)
            {
                List<ImportedSchedule> imported = CalendarImportedSchedules();
                // A platform filter of "All" lets every platform through; entries without a
                // calendar day are left out.
                var visible = imported.Where(x => HasCalendarDay(x) && (calendarPlatform == "All" || x.Platform == calendarPlatform));
                foreach (IGrouping<string, ImportedSchedule> group in visible.GroupBy(ImportedGroupKey))
                {
                    List<ImportedSchedule> entries = group.ToList();
                    ImportedSchedule lead = entries.FirstOrDefault(x => x.YouTube != null) ?? entries[0];
                    items.Add(new MonthItem
                    {
                        Local = ImportedLocal(lead),
                        DateOnly = !lead.Utc.HasValue,
                        StudioClock = lead.StudioClock,
                        Title = lead.Title,
                        Status = lead.Status,
                        Platforms = entries.Select(x => x.Platform).Distinct().ToList(),
                        Preview = h => CalendarTilePreview(PreviewRows(Wid, entries), h, null),
                        Open = () => ShowImportedGroup(entries)
                    });
                }
            }
            else
            {
                // Cancelled and Deleted posts are excluded. The grouping key is the video id plus
                // the local minute, so posts of one video to several platforms at the same minute
                // share a single tile.
                var active = Posts.Where(x => x.Status != "Cancelled" && x.Status != "Deleted");
                foreach (IGrouping<string, ScheduledPost> group in active.GroupBy(x => x.VideoId + "|" + DisplayLocal(x).ToString("yyyy-MM-dd HH:mm")))
                {
                    List<ScheduledPost> entries = group.ToList();
                    ScheduledPost first = entries[0];
                    // When no video matches, the tile is titled "Missing source" and the null
                    // video is passed to Thumbnail.
                    Video video = Videos.FirstOrDefault(x => x.Id == first.VideoId);
                    items.Add(new MonthItem
                    {
                        Local = DisplayLocal(first),
                        Title = video == null ? "Missing source" : DisplayTitle(video),
                        Status = "Local plan",
                        Platforms = entries.Select(x => x.Platform).Distinct().ToList(),
                        Preview = h => Thumbnail(video, h, false, true, false, false),
                        Open = () => PostDialog(entries)
                    });
                }
            }
            // OrderBy is a stable sort, so tiles with equal times keep the order in which their
            // groups were built.
            return items.OrderBy(x => x.Local).ToList();
        }
    }
}
