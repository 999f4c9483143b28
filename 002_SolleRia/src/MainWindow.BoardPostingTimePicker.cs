/*
 * Handles the visual posting board's drag-and-drop, its time-picking dialog, and the review dialog
 * for deleting a card from one platform. Drops, empty-slot clicks and picked times all end in
 * BoardTransfer or BoardEmptySlot. These check that the time is in the future, look for clashes in
 * boardReservations and weigh platform evidence before passing a change to BoardChange.
 * ChooseBoardPostingTime is a modal dialog whose hour, minute and AM/PM boxes are read through one
 * shared readClock closure and tracked by a PostingTimeSource. Most entry points compare the
 * workspace with Wid and return quietly when they differ. PickerPostTitle turns a post caption
 * into a one-line title.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// When card.Parts is null the card counts as its own single part, and only parts that
        /// include the platform are kept. Destinations whose Provenance is all "app-job" skip the
        /// dialog and go straight to cancelling. Anything else opens a modal that explains what is
        /// needed and offers platform or studio actions.
        /// </summary>
        private void ReviewBoardDeletion(VisualBoardCard card, string platform, string workspace)
        {
            if (workspace != Wid) return;
            var parts = (card.Parts ?? new System.Collections.Generic.List<VisualBoardCard> { card })
                .Where(c => c.Platforms.Contains(platform)).ToList();
            // Instagram and Facebook share the "Meta Planner" label, and any other platform gets
            // its name plus " Studio", e.g. "TikTok Studio".
            var studio = platform == "Instagram" || platform == "Facebook" ? "Meta Planner" : platform + " Studio";
            var title = "Delete on " + platform;
            var remote = parts.SelectMany(c => c.Destinations).Where(r => r.Platform == platform).ToList();
            // The Count check matters because All returns true on an empty list, which would
            // otherwise send an empty remote list into the app-job branch.
            if (remote.Count > 0 && remote.All(r => r.Provenance == "app-job"))
            {
                // The anonymous type compares by value, so several parts that point at the same
                // account, id and time collapse to one release. Two different release times stop
                // here and ask the user to pick one.
                if (remote.Select(r => new { r.AccountId, r.Id, r.Utc }).Distinct().Count() != 1)
                {
                    UiNotice.Show(this, "Open the release time you want to cancel.", "Choose a release");
                    return;
                }
                CancelOrReviewBoardJob(workspace, remote[0]);
                return;
            }
            var dialog = UiNotice.BuildWindow(this, "", title, MessageBoxButton.OK, MessageBoxImage.None, null, null);
            var panel = new StackPanel();
            var header = UiNotice.CreateHeader(title, dialog.Close, "Close deletion review");
            header.Margin = new Thickness(0, 0, 0, 16);
            panel.Children.Add(header);
            // Only the first line of the title is shown, with "Video" as the fallback. The full
            // title stays available in the tooltip.
            var title0 = (card.Title ?? "Video").Split(new[] { '\n' })[0];
            var t = Text(title0, 15, Ink, true);
            t.TextWrapping = TextWrapping.Wrap; t.MaxHeight = 58; t.TextTrimming = TextTrimming.CharacterEllipsis;
            t.ToolTip = card.Title; t.Margin = new Thickness(0, 0, 0, 4);
            panel.Children.Add(t);
            // Parts at the same local time show once, e.g. two parts at "Mon Jun 3, 2:00 PM" give
            // a single entry before the zone name.
            panel.Children.Add(Text(string.Join(" · ", parts.Select(c => c.Local.ToString("ddd MMM d, h:mm tt")).Distinct()) + " · " + FriendlyZone(), 12, Muted));
            var msg = Text("MM needs a verified post and access to manage it on " + platform + ". Refresh this creator’s connection, or open " + studio + " to review it.", AccountBodySize, Muted);
            msg.TextWrapping = TextWrapping.Wrap;
            msg.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(msg);
            var actions = new WrapPanel { Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = UiIcons.DialogAction("Cancel", dialog.Close, false);
            cancel.Margin = new Thickness(0, 0, 8, 0);
            actions.Children.Add(cancel);
            // Each platform helper may append its own delete action to the row and may use msg and
            // dialog to report progress.
            if (platform == "YouTube") AddYouTubeDeleteAction(workspace, parts, msg, actions, dialog);
            if (platform == "Facebook") AddFacebookDeleteAction(workspace, parts, msg, actions, dialog);
            if (platform == "Instagram") AddInstagramDeleteAction(workspace, parts, msg, actions, dialog);
            if (platform == "TikTok") AddTikTokDeleteAction(workspace, parts, msg, actions, dialog);
            // A single child means only Cancel is present, so no platform helper added an action
            // and the studio button is the fallback.
            if (actions.Children.Count == 1)
                actions.Children.Add(UiIcons.DialogAction("Open " + studio, () =>
                {
                    dialog.Close();
                    // The workspace is compared again at click time, because the button's closure
                    // keeps the workspace captured when the dialog opened.
                    if (workspace != Wid) return;
                    if (demo) { Notify("Open this studio from a connected creator workspace."); return; }
                    if (platform != "YouTube") { OpenLibraryStudio(workspace, platform, null, false); return; }
                    try
                    {
                        var identity = AccountConnections.GetIdentity(workspace, "YouTube");
                        var channelId = identity == null ? null : identity.ChannelId;
                        var rows = parts.SelectMany(p => p.Destinations).Where(d => d.Platform == "YouTube")
                                        .ToList();
                        // YouTube Studio opens on a video chosen from the YouTube destination rows
                        // and their accounts. An InvalidOperationException from this lookup or the
                        // launch shows as a notice instead of escaping the click handler.
                        var studioVideo = BoardYouTubeStudioVideoId(
                            workspace, channelId, rows.Select(r => r.AccountId),
                            rows.Select(r => r.YouTube));
                        OpenWorkspaceYouTubeStudio(workspace, channelId, studioVideo);
                    }
                    catch (InvalidOperationException ex)
                    {
                        UiNotice.Show(this, ex.Message, "Open YouTube Studio");
                    }
                }, true));
            panel.Children.Add(actions);
            dialog.Content = UiNotice.CreateFrame(panel); dialog.ShowDialog();
        }

        /// <summary>
        /// Both handlers mark the event handled. The drag-over handler only sets the cursor effect,
        /// and the drop handler acts. When chooseTime is given, the drop hands the drag to it
        /// instead of moving to this target's own local time.
        /// </summary>
        private void AttachBoardDrop(FrameworkElement target, DateTime local, VisualBoardCard occupied,
            Action<VisualBoardDrag> chooseTime = null)
        {
            target.AllowDrop = true;
            target.PreviewDragOver += (_, e) =>
            {
                var drag = e.Data.GetData(VisualBoardDragFormat) as VisualBoardDrag;
                // A drop is allowed only for a VisualBoardDrag from the current workspace onto a
                // future slot, and a copy only onto an empty slot. For example, a copy over an
                // occupied slot shows None.
                e.Effects = drag != null && drag.Workspace == Wid && local > LocalNow()
                    && (!drag.Copy || occupied == null)
                    ? (drag.Copy ? DragDropEffects.Copy : DragDropEffects.Move)
                    : DragDropEffects.None;
                e.Handled = true;
            };
            target.PreviewDrop += (_, e) =>
            {
                e.Handled = true;
                // The drop does not repeat the time and occupancy checks from drag-over, because
                // BoardTransfer checks the time again itself.
                if (!(e.Data.GetData(VisualBoardDragFormat) is VisualBoardDrag drag) || drag.Workspace != Wid) return;
                if (chooseTime != null)
                {
                    chooseTime(drag);
                    return;
                }
                BoardTransfer(drag, local, occupied, true);
            };
        }

        private void BoardTransfer(VisualBoardDrag drag, DateTime local, VisualBoardCard occupied,
                                   bool singleTarget)
        {
            // It quietly ignores drops while a save or other work is running, from another
            // workspace, or onto the card itself.
            if (visualBoardSaving || busy || drag.Workspace != Wid || ReferenceEquals(occupied, drag.Card)) return;
            if (local <= LocalNow() || !singleTarget)
            {
                BoardNotice("Choose one future slot."); return;
            }
            var card = drag.Card;
            // A grouped card with no MoveRemote cannot move as a whole. It opens in the inspector
            // so one platform can be handled at a time.
            if (!drag.Copy && card.Parts != null && card.MoveRemote == null)
            {
                BoardInspect(card);
                BoardNotice("Choose a platform below to review or move its post.");
                return;
            }
            // When a card that already has platform evidence moves to another future time, only
            // other evidenced reservations count as clashes below.
            bool movingScheduled = !drag.Copy && card.HasPlatformEvidence && card.Local > LocalNow();
            // The card, the occupied card and both of their parts are ignored. A clash is another
            // reservation at the target time sharing a platform with the card. In a swap, it is
            // also one at the card's old time sharing a platform with the occupied card, which
            // would move there. Example: YouTube+TikTok dropped at 3:00 PM where another TikTok
            // post sits is refused.
            if (boardReservations.Any(c => !ReferenceEquals(c, card) && !ReferenceEquals(c, occupied)
                && (card.Parts == null || !card.Parts.Contains(c))
                && (occupied == null || occupied.Parts == null || !occupied.Parts.Contains(c))
                && (!movingScheduled || c.HasPlatformEvidence)
                && ((c.Local == local && c.Platforms.Intersect(card.Platforms).Any())
                    || (occupied != null && c.Local == card.Local && c.Platforms.Intersect(occupied.Platforms).Any()))))
            {
                BoardNotice("A video already uses this platform and time. Choose another slot.");
                return;
            }
            // Copies, and cards whose time has passed, add a new draft from card.Source at the new
            // time instead of moving anything. This needs an empty slot and a source.
            if (drag.Copy || card.Local <= LocalNow())
            {
                if (occupied != null || card.Source == null)
                {
                    BoardNotice("Choose an open time for the copy."); return;
                }
                BoardChange(() => AddBoardDraft(card.Source.Id, local, card.Platforms), "Copy added to your plans. Click Save changes.");
            }
            else if (card.HasPlatformEvidence || (occupied != null && occupied.HasPlatformEvidence))
            {
                // An evidenced move only goes ahead through MoveRemote onto an empty slot. Any
                // swap that involves evidence is refused with a notice.
                if (occupied == null && card.MoveRemote != null)
                    BoardChange(() => card.MoveRemote(local), string.Join(", ", card.Platforms) + " · " + card.Local.ToString("ddd h:mm tt")
                                + " → " + local.ToString("ddd h:mm tt") + " " + FriendlyZone() + ". Open a badge to save just that move.");
                else BoardNotice("This release has platform evidence. Open Platform schedule details to review the exact destination before changing it.");
            }
            else
            {
                // Plain drafts move by row ids. Passing the occupied card's rows turns the move
                // into a swap, which is why the message changes.
                BoardChange(() => boardDraft.Move(
                    card.Rows.Select(p => p.Id),
                    local, occupied == null ? null : occupied.Rows.Select(p => p.Id)),
                    occupied == null
                        ? "Video moved. Save changes when ready."
                        : "Times swapped. Save changes when ready.");
            }
        }

        /// <summary>
        /// The chosen time goes to BoardTransfer when a drag is pending, otherwise to
        /// BoardEmptySlot. Auto-suggest and the post-now button appear only when there is no drag,
        /// and the insight platforms come from the dragged card when there is one.
        /// </summary>
        private void BoardDayTimes(DateTime day, System.Collections.Generic.IEnumerable<DateTime> preferred, VisualBoardDrag drag = null)
        {
            calendarFocusDay = day.Date;
            boardInspector.Visibility = Visibility.Collapsed;
            ChooseBoardPostingTime(day, preferred, false, target =>
            {
                if (drag != null) BoardTransfer(drag, target, null, true);
                else BoardEmptySlot(target);
            }, drag != null && drag.Card != null ? drag.Card.Platforms : connectedCreatorPlatforms,
               drag == null,
               drag == null ? new Action(() => ChooseCommandVideo("Choose a video to post now", ReviewPostNow)) : null);
        }

        private void ChooseBoardPostingTime(DateTime day, System.Collections.Generic.IEnumerable<DateTime> preferred,
                                            bool chooseDate, Action<DateTime> choose,
                                            System.Collections.Generic.IEnumerable<string> insightPlatforms = null,
                                            bool autoSuggest = false, Action postNow = null)
        {
            var hint = Text("", AccountBodySize, Muted);
            var timeDialog = Dialog("Choose posting time", 448, 390);
            timeDialog.SizeToContent = SizeToContent.Height;
            timeDialog.ResizeMode = ResizeMode.NoResize;
            var panel = new StackPanel { Margin = new Thickness(20, 12, 20, 16) };
            var dateHeading = Text(day.ToString("dddd, MMMM d", System.Globalization.CultureInfo.InvariantCulture),
                                   18, Ink, true);
            panel.Children.Add(dateHeading);
            var zone = Text(FriendlyZone(), AccountBodySize, Muted);
            zone.Margin = new Thickness(0, 2, 0, 12);
            panel.Children.Add(zone);
            DatePicker date = null;
            if (chooseDate)
            {
                panel.Children.Add(Text("Posting date", AccountBodySize, Ink, true));
                // DisplayDateStart stops the calendar from offering days before today.
                date = new DatePicker { DisplayDateStart = LocalNow().Date, SelectedDate = day.Date,
                                        FontSize = 12, Margin = new Thickness(0, 3, 0, 10) };
                AutomationProperties.SetName(date, "Posting date");
                panel.Children.Add(date);
                date.SelectedDateChanged += (_, __) => dateHeading.Text = date.SelectedDate.HasValue
                    ? date.SelectedDate.Value.ToString("dddd, MMMM d", System.Globalization.CultureInfo.InvariantCulture) : "Choose a date";
            }
            var now = LocalNow();
            // The first preferred time that is in the future and passes Engine.IsPostingSlot wins.
            // default(DateTime) marks that none matched, and the fallback is noon of the day.
            var selected = preferred.FirstOrDefault(t => t > now && Engine.IsPostingSlot(t));
            var hasPreferred = selected != default(DateTime);
            if (!hasPreferred) selected = day.Date.AddHours(12);
            if (selected <= now && day.Date == now.Date)
                selected = now.Date.AddMinutes(Math.Ceiling((now.TimeOfDay.TotalMinutes + 1) / 5) * 5);
            if (date != null) date.SelectedDate = selected.Date;
            var fields = new StackPanel { Orientation = Orientation.Horizontal };
            Func<string, System.Collections.Generic.IEnumerable<string>, int, ComboBox> makeField = (label, values, index) =>
            {
                var stack = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
                stack.Children.Add(Text(label, 12, Ink, true));
                var box = new ComboBox { Width = 80, MinHeight = 30, FontSize = 12, ItemsSource = values.ToArray(),
                                         SelectedIndex = index, Margin = new Thickness(0, 3, 0, 0) };
                AutomationProperties.SetName(box, label);
                stack.Children.Add(box);
                fields.Children.Add(stack);
                return box;
            };
            // Hour index 0 means "1" and index 11 means "12", so 00:xx maps to index 11 and 13:xx
            // to index 0. Minutes are truncated to 5-minute steps, so 14:07 shows as 05.
            var hour = makeField("Hour", Enumerable.Range(1, 12).Select(i => i.ToString()), (selected.Hour + 11) % 12);
            var minute = makeField("Minute", Enumerable.Range(0, 12).Select(i => (i * 5).ToString("00")), selected.Minute / 5);
            var period = makeField("AM / PM", new[] { "AM", "PM" }, selected.Hour < 12 ? 0 : 1);
            panel.Children.Add(fields);
            // This reverses the mapping above: index 11 gives 12 % 12 = 0, so 12 AM is 00:00 and
            // 12 PM is 12:00. It returns null when the date picker has been cleared.
            Func<DateTime?> readClock = () =>
                (date == null ? (DateTime?)day : date.SelectedDate) is DateTime day0
                    ? day0.Date.AddHours((hour.SelectedIndex + 1) % 12 + (period.SelectedIndex == 1 ? 12 : 0))
                       .AddMinutes(minute.SelectedIndex * 5)
                    : (DateTime?)null;
            // The starting label depends on whether a preferred calendar time was found.
            var source = new PostingTimeSource(readClock, hasPreferred ? "Calendar time" : "MM default");
            var sourceLabel = Text("", AccountBodySize, Muted);
            Action updateSource = () =>
            {
                var label = source.Label();
                // Only the text after the first " · " separator is shown. A label without one is
                // shown whole.
                var index = label.IndexOf(" · ", StringComparison.Ordinal);
                sourceLabel.Text = index < 0 ? label : label.Substring(index + 3);
            };
            source.Changed += () => updateSource();
            updateSource();
            sourceLabel.Margin = new Thickness(0, 6, 0, 10);
            panel.Children.Add(sourceLabel);
            // Any manual edit is reported to the source, and its Changed event then refreshes both
            // the source label and the Use button.
            foreach (var box in new[] { hour, minute, period })
                box.SelectionChanged += (_, __) => source.FieldEdited();
            if (date != null)
                date.SelectedDateChanged += (_, __) => source.FieldEdited();
            // The callback writes a suggested time back into the boxes using the same mapping as
            // the first selection. In WPF, changing SelectedIndex also raises the SelectionChanged
            // handlers above.
            panel.Children.Add(PostingTimePanel(insightPlatforms ?? connectedCreatorPlatforms,
                                                readClock,
                                                time =>
                                                {
                                                    hour.SelectedIndex = (time.Hour + 11) % 12;
                                                    minute.SelectedIndex = time.Minute / 5;
                                                    period.SelectedIndex = time.Hour < 12 ? 0 : 1;
                                                }, autoSuggest, source, true));
            hint.Visibility = Visibility.Collapsed;
            panel.Children.Add(hint);
            var buttonRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
            if (postNow != null)
            {
                var postNowButton = BoardSmallButton("Review for posting now", "Review for posting now", () =>
                {
                    timeDialog.Close();
                    postNow();
                });
                DockPanel.SetDock(postNowButton, Dock.Left);
                buttonRow.Children.Add(postNowButton);
            }
            // The dialog closes and choose runs only when a date is set, the time is in the future
            // and VisualTargetUtc accepts it. Otherwise the hint explains why, and the dialog
            // stays open.
            var use = BoardSmallButton("Use time", "Use selected posting time", () =>
            {
                var target = readClock();
                if (!target.HasValue) hint.Text = "Choose a posting date.";
                else if (target.Value <= LocalNow()) hint.Text = "Choose a future time.";
                else
                {
                    // The converted value is thrown away, so this call only checks the time
                    // against the configured time zone.
                    try { VisualTargetUtc(target.Value, state.Settings.TimeZoneId); }
                    catch (ArgumentException ex) { hint.Text = ex.Message; hint.Visibility = Visibility.Visible; return; }
                    timeDialog.Close();
                    choose(target.Value);
                    return;
                }
                hint.Visibility = Visibility.Visible;
            });
            // The button shows the picked time, e.g. "Continue · 3:15 PM", and any stale hint is
            // hidden after each change.
            Action refreshUseLabel = () =>
            {
                var target = readClock();
                use.Content = target.HasValue ? "Continue · " + target.Value.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture) : "Use time";
                AutomationProperties.SetName(use, use.Content.ToString());
                hint.Visibility = Visibility.Collapsed;
            };
            source.Changed += () => refreshUseLabel();
            refreshUseLabel();
            use.IsDefault = true; use.Background = Lime; use.Padding = new Thickness(12, 5, 12, 5);
            DockPanel.SetDock(use, Dock.Right);
            buttonRow.Children.Add(use);
            var cancel = BoardSmallButton("Cancel", "Cancel time selection", () => timeDialog.Close());
            // IsCancel lets Esc close the dialog, just as IsDefault above lets Enter trigger Use.
            cancel.IsCancel = true;
            cancel.Margin = new Thickness(0, 0, 6, 0);
            DockPanel.SetDock(cancel, Dock.Right);
            buttonRow.Children.Add(cancel);
            panel.Children.Add(buttonRow);
            // The height is capped at the work area minus 90, so a tall panel scrolls instead of
            // running off screen.
            timeDialog.Content = new ScrollViewer
            {
                Content = panel,
                MaxHeight = SystemParameters.WorkArea.Height - 90,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            timeDialog.ContentRendered += (_, __) => hour.Focus();
            timeDialog.ShowDialog();
        }

        /// <summary>
        /// A pending boardPick turns a click on an empty slot into a move of that pick. Otherwise
        /// CanAddAt must allow the time before a video is chosen and its platforms are set.
        /// </summary>
        private void BoardEmptySlot(DateTime local)
        {
            if (local <= LocalNow()) { BoardNotice("Choose a future time."); return; }
            if (boardPick != null) { BoardTransfer(boardPick, local, null, true); return; }
            if (!CanAddAt(local)) { BoardNotice("All four platforms are busy. Pick another time."); return; }
            ChooseSchedulerVideo("Pick a video for " + local.ToString("MMM d · h:mm tt"),
                                 v => BoardPlatforms(v, local, BoardPlatformNames, true));
        }

        /// <summary>
        /// Empty lines are dropped, but a first line of only spaces is kept, so a caption like "
        /// \nHi" falls back to "Platform post Id" instead of "Hi".
        /// </summary>
        private static string PickerPostTitle(MetaObservedPost post)
        {
            var line = (post.Caption ?? "").Split(new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return string.IsNullOrWhiteSpace(line) ? post.Platform + " post " + post.Id : line.Trim();
        }
    }
}
