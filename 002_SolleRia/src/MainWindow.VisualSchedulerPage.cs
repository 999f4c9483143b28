/*
 * Builds the Visual Scheduler page into `content`: a header with refresh and schedule-detail
 * buttons, a workspace switcher with the time zone label, an action bar for undo, discard, save
 * and clear, a hint footer, and then a week or month grid of day cells holding video cards. The
 * page edits a per-workspace `VisualScheduleDraft` kept in `boardDrafts`, and each button sends
 * its edit through `BoardChange` or calls `Render`, which rebuilds the page. Before drawing cells,
 * it fills the shared fields `boardFirstDay`, `boardReservations`, `boardUsedTimes` and
 * `replaceablePlanTimes` from draft rows, provider evidence, pending moves and command deliveries.
 * Cards are then routed into each day cell by date, time and state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SolleRia;

public partial class MainWindow : Window
{
    void VisualScheduleBoard()
    {
        // A stored draft is reused only while it holds unsaved edits. Otherwise a new draft is
        // built from `state`, so saved data shows up. `TryGetValue` also writes the `boardDraft`
        // field, so both paths leave it set.
        if (!boardDrafts.TryGetValue(Wid, out boardDraft) || !boardDraft.HasChanges) boardDrafts[Wid] = boardDraft = new VisualScheduleDraft(state, Wid);
        // A selected card from another workspace is dropped, so it cannot stay selected after
        // switching workspaces.
        if (boardPick != null && boardPick.Workspace != Wid) boardPick = null;
        Workspace ws = state.Workspaces.FirstOrDefault(w => w.Id == Wid);
        var head = new DockPanel();
        var sources = Button("Platform schedule details", () => { showScheduleSources = true; Render(); });
        DockPanel.SetDock(sources, Dock.Right); sources.Height = 32; sources.MinHeight = 32; sources.VerticalAlignment = VerticalAlignment.Center; sources.Margin = new Thickness(8, 0, 0, 0); head.Children.Add(sources);
        // The label shows the tracked refresh percentage for this workspace when one exists.
        // Otherwise it shows "Checking Studio…" while `boardRefreshing` is set, or "Refresh all"
        // in every other case.
        var refresh = Button(calendarRefreshes.TryGetValue(Wid, out var rs) ? "Refreshing " + rs.Percent + "%" : boardRefreshing ? "Checking Studio…" : "Refresh all", RefreshBoardSchedules);
        // The button is kept in fields together with the workspace it was built for.
        boardRefreshButton = refresh; boardRefreshButtonWorkspace = Wid;
        // The button is disabled in demo mode, while busy, while saving, and while a refresh check
        // runs.
        refresh.ToolTip = "Refresh connected accounts in the background. Select again to view progress."; refresh.IsEnabled = !demo && !busy && !visualBoardSaving && !boardRefreshing;
        DockPanel.SetDock(refresh, Dock.Right); refresh.Height = 32; refresh.MinHeight = 32; refresh.VerticalAlignment = VerticalAlignment.Center; refresh.Margin = new Thickness(8, 0, 0, 0); head.Children.Add(refresh);
        var title = Text("Visual Scheduler", 25, Ink, true); title.VerticalAlignment = VerticalAlignment.Center; head.Children.Add(title); content.Children.Add(head);
        // The button gets a no-op action and its own Click handler, because the handler needs the
        // `owner` variable to place the menu below it.
        var owner = Button(CalendarWorkspaceName(ws) + "  ▾", () => { }); owner.Click += (_, __) => { var menu = WorkspaceMenu(); menu.PlacementTarget = owner; menu.Placement = PlacementMode.Bottom; menu.IsOpen = true; }; owner.ToolTip = "Switch workspace";
        owner.Height=32; owner.MinHeight=32; owner.Margin=new Thickness(0,0,12,0);
        var ownerRow = new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,6,0,0)};
        ownerRow.Children.Add(owner);
        var zoneLabel = Text(FriendlyZone(), 12, Muted, false); zoneLabel.VerticalAlignment=VerticalAlignment.Center;
        ownerRow.Children.Add(zoneLabel);
        content.Children.Add(ownerRow);
        var nav = new WrapPanel{Margin=new Thickness(0,16,0,4)}; nav.Children.Add(CalendarNavigation());
        // Clearing goes through `BoardChange`, so it can be undone and the follow-up hint is
        // shown.
        var clearAll = Button("Clear all plans", () => BoardChange(() => { boardDraft.ClearPlans(); }, "Click Save cleared plans to finish, or Undo to bring them back."));
        clearAll.ToolTip = "Clear unsent plans for all dates in this workspace.";
        // Clearing is blocked while remote moves are pending or a save is running.
        clearAll.IsEnabled = boardDraft.CanClearPlans && !VisualRemoteMovesPending && !visualBoardSaving;
        if (boardDraft.CanUndo) nav.Children.Add(Button("Undo local edit", () => BoardChange(() => { boardDraft.Undo(); }, "Local edit undone.")));
        var discard = Button("Discard unsaved edits", () => BoardChange(() => { boardDrafts[Wid] = boardDraft = new VisualScheduleDraft(state, Wid); ClearVisualRemoteMoves(); }, "Unsaved edits discarded. Showing your saved calendar."));
        discard.IsEnabled = !visualBoardSaving && (boardDraft.HasChanges || VisualRemoteMovesPending); discard.ToolTip = "Restore this workspace’s calendar to its last save."; nav.Children.Add(discard);
        // "Save cleared plans" appears only when the draft has changes, nothing is left to clear,
        // and no remote moves are pending. One example is right after "Clear all plans", when
        // `CanClearPlans` turns false.
        var saveButton = ProcessingButton(boardDraft.HasChanges && !boardDraft.CanClearPlans && !VisualRemoteMovesPending ? "Save cleared plans" : "Save changes", SaveBoardPlansAsync, true);
        saveButton.IsEnabled = !visualBoardSaving && (boardDraft.HasChanges || VisualRemoteMovesPending); nav.Children.Add(saveButton);
        saveProgress = new ProgressBar { Width = 42, Height = 6, Margin = new Thickness(8, 0, 2, 8), VerticalAlignment = VerticalAlignment.Center, IsIndeterminate = visualBoardSaving, Visibility = visualBoardSaving ? Visibility.Visible : Visibility.Collapsed }; nav.Children.Add(saveProgress);
        // Only a status saved for this workspace is shown. Another workspace's status gives an
        // empty caption.
        string caption = saveStatusWorkspace == Wid ? saveStatus : "";
        // Pending edits replace the caption with "Unsaved changes", except for the two attention
        // statuses, which stay visible until they are resolved.
        if (!visualBoardSaving && (boardDraft.HasChanges || VisualRemoteMovesPending) && caption != "Save needs attention" && caption != "Platform review still needed") caption = "Unsaved changes";
        saveStatusLabel = Text(caption, 14, Ink, true); saveStatusLabel.VerticalAlignment = VerticalAlignment.Center; saveStatusLabel.Margin = new Thickness(6,0,0,8); nav.Children.Add(saveStatusLabel);
        nav.Children.Add(clearAll);
        AlignCalendarActions(nav);
        clearAll.Margin = new Thickness(16, 0, 8, 8);
        content.Children.Add(nav);
        // A board message for this workspace takes the place of the default instructions.
        string hint = boardMessageWorkspace==Wid && boardMessage!=null ? boardMessage : "Pick + to add a video. Click a video to change its plan or check its post.";
        var helpFooter = new WrapPanel { VerticalAlignment = VerticalAlignment.Center }; boardHintLabel = Text(hint, 12, Muted, false); boardHintLabel.VerticalAlignment=VerticalAlignment.Center; helpFooter.Children.Add(boardHintLabel);
        // The recovery button appears only when its message is the hint being shown, so it stays
        // paired with its explanation.
        if (calendarRecoveryWorkspace == Wid && calendarRecoveryMessage == hint && calendarRecoveryAction != null) helpFooter.Children.Add(Button(calendarRecoveryLabel, calendarRecoveryAction));
        content.Children.Add(helpFooter);

        // Month view takes its days from `MonthDays`. Week view takes seven consecutive days from
        // `week.Date`.
        var days = calendarMonthView ? MonthDays(VisibleMonth) : Enumerable.Range(0, 7).Select(n => week.Date.AddDays(n)).ToList();
        DateTime start = days[0].Date; boardFirstDay = start;
        // `end` is exclusive: it is midnight after the last shown day, so every time on that day
        // is still in range.
        DateTime end = days.Last().Date.AddDays(1);
        // Unverified draft rows with no remote id, in Prepared or Needs attention status and
        // within the range, are grouped by video and local time. For example, Facebook and YouTube
        // rows for one video at 19:00 become a single card listing both platforms.
        var boardReal = boardDraft.Rows.Where(p => !p.Verified && string.IsNullOrWhiteSpace(p.RemoteId) && (p.Status=="Prepared" || p.Status=="Needs attention"))
            .Select(p => new {Post=p, Time=DisplayLocal(p)}).Where(x => x.Time >= start && x.Time < end)
            .GroupBy(x => new {x.Post.VideoId, When=x.Time})
            .Select(g => { var v=Videos.FirstOrDefault(x=>x.Id==g.Key.VideoId); return new VisualBoardCard{Local=g.Key.When,Source=v,Title=DisplayTitle(v),Platforms=g.Select(x=>x.Post.Platform).Distinct().ToList(),Rows=g.Select(x=>x.Post).ToList()}; }).ToList();
        // Provider cards are collected by `MergeVisualBoardEvidence` and come first in
        // `boardReservations`.
        var boardProvider = new List<VisualBoardCard>();
        MergeVisualBoardEvidence(boardProvider, start, end);
        boardReservations = boardProvider.Concat(boardReal).ToList();
        // These are the occupied times per platform. They come from every draft row whatever its
        // status, from provider cards, and from the original times of this workspace's pending
        // moves. Platforms not in `BoardPlatformNames` are ignored.
        boardUsedTimes = BoardPlatformNames.ToDictionary(p=>p,_=>new HashSet<DateTime>());
        foreach (var r in boardDraft.Rows.Where(r => boardUsedTimes.ContainsKey(r.Platform))) boardUsedTimes[r.Platform].Add(DisplayLocal(r));
        foreach (var card in boardProvider) foreach (var platform in card.Platforms.Where(boardUsedTimes.ContainsKey)) boardUsedTimes[platform].Add(card.Local);
        foreach (var move in boardMoves.Where(m => m.Workspace==Wid && boardUsedTimes.ContainsKey(m.Platform))) boardUsedTimes[move.Platform].Add(TimeZoneInfo.ConvertTimeFromUtc(move.BeforeUtc, TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId)));
        // A time counts as replaceable for a platform only if every draft row there is an unedited
        // local plan.
        replaceablePlanTimes = BoardPlatformNames.ToDictionary(p=>p,_=>new HashSet<DateTime>());
        foreach (var platform in BoardPlatformNames) {
            foreach (var g in boardDraft.Rows.Where(r=>r.Platform==platform).GroupBy(DisplayLocal).Where(g=>g.All(r=>VisualScheduleDraft.LocalPlan(r) && !boardDraft.IsChanged(r.Id)))) replaceablePlanTimes[platform].Add(g.Key);
            // Times backed by provider evidence are never replaceable.
            replaceablePlanTimes[platform].ExceptWith(boardProvider.Where(c=>c.Platforms.Contains(platform)).Select(c=>c.Local));
            var timezone=TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId);
            // The source and target times of pending moves are also removed, after converting them
            // from UTC into the configured time zone.
            foreach (var m in boardMoves.Where(m=>m.Workspace==Wid && m.Platform==platform)) { replaceablePlanTimes[platform].Remove(TimeZoneInfo.ConvertTimeFromUtc(m.BeforeUtc, timezone)); if (m.TargetUtc.HasValue) replaceablePlanTimes[platform].Remove(TimeZoneInfo.ConvertTimeFromUtc(m.TargetUtc.Value,timezone)); }
            // Check-first deliveries are removed too. The ticks bound keeps the `DateTime`
            // constructor from throwing on out-of-range stored values.
            foreach (var r in CommandDeliveries.Where(r=>r.WorkspaceId==Wid && r.Platform==platform && r.CheckFirst && r.TargetUtcTicks>0 && r.TargetUtcTicks<=DateTime.MaxValue.Ticks)) replaceablePlanTimes[platform].Remove(TimeZoneInfo.ConvertTimeFromUtc(new DateTime(r.TargetUtcTicks, DateTimeKind.Utc),timezone));
        }
        // Reservations are merged into display cards, and release badges are added for the same
        // date range.
        var cards = CombineBoardCards(boardReservations); AddCommandReleaseBadges(cards, start, end);

        var grid = new Grid { MinHeight = calendarMonthView ? 480 : 360 };
        // The week grid fills the window height minus 310, with a floor of 360. `Height` is used
        // before layout, while `ActualHeight` is still 0. For example, an `ActualHeight` of 900
        // gives 590.
        if (!calendarMonthView) { grid.Height = Math.Max(360, (ActualHeight > 0 ? ActualHeight : Height) - 310); FitCalendarViewport(grid); }
        // Row 0 holds the weekday headers.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < 7; c++) {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Headers come from the first seven days, so they follow whatever weekday the range
            // starts on.
            var h = Text(days[c].ToString("ddd").ToUpperInvariant(), AccountBodySize, Muted, true); h.Margin = new Thickness(14, 7, 0, 12);
            Grid.SetColumn(h, c); grid.Children.Add(h);
        }
        var slotTimes = new SortedSet<TimeSpan>();
        // Slots must match "HH:mm" exactly. Unparseable entries are skipped, and the `SortedSet`
        // removes duplicates and orders the times.
        foreach (var slot in state.Settings.Slots ?? new List<string>()) if (DateTime.TryParseExact(slot, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) slotTimes.Add(t.TimeOfDay);
        // When no slot parses, 07:00 and 19:00 are used.
        if (!slotTimes.Any()) { slotTimes.Add(TimeSpan.FromHours(7)); slotTimes.Add(TimeSpan.FromHours(19)); }
        for (int index = 0; index < days.Count; index++) {
            if (index % 7 == 0) {
                // Each week adds a content row followed by an auto-height row. A cell goes in row
                // `1 + 2 * (index / 7)`: index 9 lands in row 3, column 2.
                var rowHeight=calendarMonthView?110d:280; grid.RowDefinitions.Add(new RowDefinition { Height = calendarMonthView ? GridLength.Auto : new GridLength(1, GridUnitType.Star), MinHeight = rowHeight }); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            DateTime day = days[index];
            var stack = new StackPanel { Margin = new Thickness(10, 8, 6, 8) };
            var cell = new Border { BorderBrush = AppearancePreferences.Brush("Border"), BorderThickness = new Thickness(.5), Background = AppearancePreferences.Brush("Surface"), Child = stack };
            // Days outside the visible month get only a date label.
            bool monthFiller = calendarMonthView && day.Month != VisibleMonth.Month;
            // Past days and filler days get the alternate background.
            if (monthFiller || day.Date < LocalNow().Date) cell.Background = AppearancePreferences.Brush("SurfaceAlt");
            Grid.SetRow(cell, 1 + 2 * (index / 7)); Grid.SetColumn(cell, index % 7); grid.Children.Add(cell);
            if (monthFiller) { stack.Children.Add(BoardDateLabel(day)); continue; }
            var row = cards.Where(x => x.Local.Date == day).ToList();
            if (calendarMonthView) {
                // On past days, month view keeps only posted cards, cards with pending
                // destinations, and cards from app jobs, sorted by time.
                var ordered = row.Where(c=>day.Date>=LocalNow().Date || c.Posted || c.PendingDestinations.Count>0 || c.Destinations.Any(r=>r.Provenance=="app-job")).OrderBy(c=>c.Local).ToList();
                var dayBar = new DockPanel();
                var topLine = new StackPanel { Orientation = Orientation.Horizontal };
                DockPanel.SetDock(topLine, Dock.Left); dayBar.Children.Add(topLine);
                // The variable is declared first so the click lambda can capture the button it
                // belongs to.
                Button dateButton = null!;
                dateButton = BoardSmallButton("", "View videos for " + day.ToString("D"), () => ShowBoardDay(dateButton, day, ordered));
                dateButton.Content = BoardDateLabel(day); dateButton.Padding = new Thickness(0); dateButton.BorderThickness = new Thickness(0); dateButton.Background = Brushes.Transparent; dateButton.HorizontalAlignment = HorizontalAlignment.Left; topLine.Children.Add(dateButton);
                // "+" is offered while the day has not fully passed. The times it offers must be
                // later than now and pass `CanAddAt`.
                if (day.AddDays(1)>LocalNow()) {
                    var available = slotTimes.Select(t=>day.Add(t)).Where(t=>t>LocalNow() && CanAddAt(t)).ToList();
                    // A drop on "+" uses the day's last tick as its target, and then opens the
                    // time chooser with the dragged item.
                    var add = BoardSmallButton("+", "Choose a time for " + day.ToString("D"), () => BoardDayTimes(day, available)); add.MinWidth=20; add.Margin=new Thickness(0); add.Padding=new Thickness(1,2,1,2); add.Background=Brushes.Transparent; add.BorderThickness=new Thickness(0); add.HorizontalAlignment=HorizontalAlignment.Left; AttachBoardDrop(add, day.AddDays(1).AddTicks(-1), null, drag => BoardDayTimes(day, available, drag)); topLine.Children.Add(add);
                }
                stack.Children.Add(dayBar);
                // A month cell shows only its first card. The rest are counted in a badge, so 4
                // cards give one tile and "3 more".
                if (ordered.Count>0) stack.Children.Add(BoardTile(ordered[0], true, true, () => ShowBoardDay(dateButton, day, ordered)));
                if (ordered.Count>1) { var badge=BoardSmallButton((ordered.Count-1) + " more","View all " + ordered.Count + " videos",()=>ShowBoardDay(dateButton,day,ordered)); badge.Background=Brushes.Transparent; badge.BorderThickness=new Thickness(0); badge.Margin=new Thickness(0); badge.Padding=new Thickness(0); badge.HorizontalAlignment=HorizontalAlignment.Right; dayBar.Children.Add(badge); }
                continue;
            }
            // Past days in week view list only posted cards, pending cards and app-job cards, with
            // no add button.
            if (day.Date < LocalNow().Date) {
                stack.Children.Add(BoardDateLabel(day)); var cardsPanel = new StackPanel();
                foreach (var card in row.Where(c=>c.Posted || c.PendingDestinations.Count>0 || c.Destinations.Any(r=>r.Provenance=="app-job")).OrderBy(c=>c.Local)) cardsPanel.Children.Add(BoardTile(card));
                if (calendarMonthView && cardsPanel.Children.Count>2) stack.Children.Add(new ScrollViewer{Content=cardsPanel,MaxHeight=118,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}); else stack.Children.Add(cardsPanel);
                continue;
            }
            // These are the free slot times for this day. They are computed even when no add
            // button is shown.
            var times = slotTimes.Select(t=>day.Add(t)).Where(t=>t>LocalNow() && CanAddAt(t)).ToList();
            // The add button needs at least a minute left in the day. At 23:59:30, the cutoff of
            // 23:59 has already passed, so only the date label is shown.
            if (day.AddDays(1).AddMinutes(-1) > LocalNow()) {
                var addLabel=""; var add = BoardSmallButton(addLabel, "Choose a time for " + day.ToString("D"), () => BoardDayTimes(day, times)); var line=new StackPanel{Orientation=Orientation.Horizontal}; line.Children.Add(BoardDateLabel(day)); var plus=Text("+",14,Muted,false); plus.VerticalAlignment=VerticalAlignment.Center; plus.Margin=new Thickness(5,0,5,5); line.Children.Add(plus); add.Content=line; add.BorderThickness=new Thickness(0); add.Background=Brushes.Transparent; add.Padding=new Thickness(0); AttachBoardDrop(add, day.AddDays(1).AddTicks(-1), null, drag => BoardDayTimes(day, times, drag)); add.HorizontalAlignment=HorizontalAlignment.Left; stack.Children.Add(add);
            } else stack.Children.Add(BoardDateLabel(day));
            var plans=new StackPanel(); var history=new StackPanel(); var overflow=new StackPanel();
            foreach (var time in row.Select(x=>x.Local.TimeOfDay).Distinct().OrderBy(x=>x)) {
                var target = day.Add(time); var entries = row.Where(x=>x.Local==target).ToList();
                // Cards for the same video stay together. Pending cards go into the cell itself.
                // Unedited cards with no platform evidence go under Draft plans. Cards whose time
                // has passed and needs checking go under history. All others go into the cell.
                foreach (var group in entries.GroupBy(c=>c.Source!=null ? (object)c.Source.Id : c)) foreach(var c in group) { var panel=c.PendingDestinations.Count>0 ? stack : (!c.HasPlatformEvidence && !c.Rows.Any(p=>boardDraft.IsChanged(p.Id)) ? plans : (c.PastTimeToCheck(LocalNow()) ? history : stack)); panel.Children.Add(BoardTile(c)); }
            }
            // The disclosure title notes when an unedited draft without evidence targets Facebook.
            bool draftFacebook = row.Any(c=>!c.HasPlatformEvidence && c.Platforms.Contains("Facebook") && !c.Rows.Any(p=>boardDraft.IsChanged(p.Id)));
            if (plans.Children.Count>0) stack.Children.Add(BoardDisclosure("Draft plans ("+plans.Children.Count+")"+(draftFacebook?" · Facebook":""), plans));
            if (history.Children.Count>0) stack.Children.Add(BoardDisclosure("Past times to check ("+history.Children.Count+")", history));
            if (calendarMonthView && stack.Children.Count>3) {
                while (stack.Children.Count>3) { var old=stack.Children[3]; stack.Children.RemoveAt(3); overflow.Children.Add(old); }
                bool facebookMoved=draftFacebook && overflow.Children.OfType<Expander>().Any(e=>e.Content==(object)plans);
                stack.Children.Add(BoardDisclosure(facebookMoved?"Show more · Facebook plan":"Show more", overflow));
            }
        }
        // The inspector starts hidden and spans all seven columns.
        boardInspector = new Border { Visibility=Visibility.Collapsed, Margin=new Thickness(0,5,0,5), Padding=new Thickness(8), Background=AppearancePreferences.Brush("Surface"), BorderBrush=Hex("#CFDAE5"), BorderThickness=new Thickness(1) };
        Grid.SetColumnSpan(boardInspector, 7); grid.Children.Add(boardInspector);
        // Month rows are fitted after every cell is added, so the fit sees the final content.
        if (calendarMonthView) FitScheduleMonthRows(grid);
        content.Children.Add(CalendarSurface(grid));
    }
}
