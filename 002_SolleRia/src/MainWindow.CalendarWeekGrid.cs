/*
 * Builds the calendar page of the main window and supplies demo data for it. Calendar either hands
 * off to VisualScheduleBoard or builds a toolbar. The toolbar holds a platform filter, rules,
 * refresh and menu buttons, and notices for imported schedules without a time. It then renders the
 * month view, the remote view, or a local week grid of posting slots by seven days with side
 * panels and bottom actions. Controls change fields such as calendarPlatform or
 * showScheduleSources and then call Render. RemoteLocal and RemoteSchedule supply YouTube schedule
 * data. The ForSmoke methods run only in demo mode and fill fixture lists before switching the
 * calendar to the remote view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using System.Windows.Automation;

namespace SolleRia
{
public partial class MainWindow : Window
{
    /// <summary>
    /// Appends controls to content in a fixed top-to-bottom order: tools row, heading, toolbar,
    /// then whichever body the view flags select.
    /// </summary>
    void Calendar()
    {
        // While showScheduleSources is false, the editable board replaces this whole page; the
        // first button below sets it back to false and re-renders.
        if (!showScheduleSources) { VisualScheduleBoard(); return; }
        var tools = new WrapPanel();
        tools.Children.Add(Button("Back to editable calendar", () => { showScheduleSources = false; Render(); }, false, false));
        var checkStudio = Button("Check schedules in Studio…", RefreshVisualBoardSummary, false, false);
        // Disabled in demo mode, while busy, while the board is refreshing, or while
        // calendarRefreshes already holds an entry for this workspace.
        checkStudio.IsEnabled = !demo && !busy && !boardRefreshing && !calendarRefreshes.ContainsKey(Wid);
        checkStudio.ToolTip = "Open the platform windows to check schedules available only in Studio.";
        tools.Children.Add(checkStudio);
        content.Children.Add(tools);
        if (calendarRemote) FocusInitialRemoteWeek();
        Heading("Visual Scheduler", "One video. Every destination.");
        var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        var nav = CalendarNavigation(); top.Children.Add(nav);
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        var sourceOptions = new[] { "All platforms", "YouTube", "Facebook", "Instagram", "TikTok" };
        // "All" maps to index 0; any other stored value is looked up by name, and a value missing
        // from the list gives -1, which leaves nothing selected.
        var source = new ComboBox { Width = 170, ItemsSource = sourceOptions, SelectedIndex = calendarPlatform == "All" ? 0 : Array.IndexOf(sourceOptions, calendarPlatform), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        source.ToolTip = "Local preparation and imported platform schedules are separate";
        // Index 0 is stored as "All" rather than "All platforms", because the filters below
        // compare against "All". The choice is kept per workspace only outside demo mode.
        source.SelectionChanged += (_, __) => { calendarPlatform = source.SelectedIndex == 0 ? "All" : source.SelectedItem.ToString(); if (!demo) calendarPlatformChoices[Wid] = calendarPlatform; Render(); };
        right.Children.Add(source);
        var zone = Text(FriendlyZone(), AccountBodySize, Muted); zone.VerticalAlignment = VerticalAlignment.Center; zone.Margin = new Thickness(0, 0, 10, 0);
        // Before layout ActualWidth is 0, so the declared Width stands in; below 1380 the zone
        // label is hidden. The same threshold controls the unverified pin and the compact week
        // layout.
        zone.Visibility = ((ActualWidth > 0 ? ActualWidth : Width) < 1380) ? Visibility.Collapsed : Visibility.Visible;
        right.Children.Add(zone);
        var workspaceRules = Button("Posting rules", () => ShowPage("Settings"), true);
        workspaceRules.FontSize = 12; workspaceRules.Padding = new Thickness(AccountBodySize, 8, AccountBodySize, 8);
        workspaceRules.ToolTip = "Edit this creator’s posting times, timezone, and frequency";
        right.Children.Add(workspaceRules);
        var refresh = Button("", () => RefreshScheduleConnections(calendarPlatform), false); refresh.Content = UiIcons.Create("sync", 14, Ink); refresh.Width = 28; refresh.Padding = new Thickness(8); refresh.Margin = new Thickness(0, 0, 6, 0); refresh.ToolTip = "Read current connected account data; native queues may require their separate browser check"; AutomationProperties.SetName(refresh, "Refresh accounts");
        right.Children.Add(refresh);
        // The action is supplied through Click rather than the constructor so that ShowCalendarMenu
        // receives the button itself.
        var more = Button("", () => { }, false); more.Content = UiIcons.Create("more", 16, Ink); more.Padding = new Thickness(8); more.Margin = new Thickness(0); more.ToolTip = "Schedule actions"; more.Click += (_, __) => ShowCalendarMenu(more);
        right.Children.Add(more);
        // Only imported entries without a UTC time reach these buttons. Those with an
        // EarlierReason are listed under "Earlier observations", and the rest are counted as
        // unverified.
        var imported = CalendarImportedSchedules().Where(p => !p.Utc.HasValue && (calendarPlatform == "All" || p.Platform == calendarPlatform)).ToList();
        var earlier = imported.Where(p => p.EarlierReason != null).Select(p => EarlierObservationText(p.AccountName, p.Platform, p.Id, p.Title, p.DateText, p.EarlierReason)).ToList();
        if (earlier.Count > 0) right.Children.Add(Button("Earlier observations (" + earlier.Count + ")", () => MessageBox.Show(string.Join("\n", earlier), "Waiting, draft, or failed entries were not displayed in posting slots", MessageBoxButton.OK, MessageBoxImage.Information)));
        var attentionItems = imported.Where(p => p.EarlierReason == null).ToList();
        // The unverified-times pin appears only on wide windows; narrow windows drop it rather
        // than wrap.
        if (attentionItems.Count > 0 && (ActualWidth > 0 ? ActualWidth : Width) >= 1380)
        {
            var pin = Button(attentionItems.Count + " times unverified", () =>
            {
                // Newlines in ids and titles are replaced with spaces so each entry stays on one
                // line of the dialog; an empty title or date text adds no separator.
                MessageBox.Show(string.Join("\n", attentionItems.Select(item => AccountLabel(item.AccountName, item.Platform) + ": " + item.Id.Replace("\n", " ") + (item.Title == "" ? "" : " — " + item.Title.Replace("\n", " ")) + (item.DateText == "" ? "" : " · " + item.DateText))), "Unverified platform times", MessageBoxButton.OK, MessageBoxImage.Information);
            });
            pin.FontSize = AccountBodySize;
            pin.Padding = new Thickness(9, 7, 9, 7); pin.Margin = new Thickness(6, 0, 0, 0); pin.Background = Hex("#FFF0CD"); pin.Foreground = Hex("#80551B"); pin.BorderBrush = Hex("#F5DFAB");
            right.Children.Add(pin);
        }
        AlignCalendarActions(right);
        top.Children.Add(right);
        content.Children.Add(top);
        // Month and remote views return here, so the week grid, side panels and bottom actions
        // appear only in the local week view.
        if (calendarMonthView) { MonthCalendarBody(false); return; }
        else if (calendarRemote) { RemoteCalendarBody(); return; }
        var calendarCompact = (ActualWidth > 0 ? ActualWidth : Width) < 1380;
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A wide window gets a 294-pixel second column for the side panels; a compact one gets a
        // second row under the grid instead.
        if (!calendarCompact) body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(294) });
        else body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var weekGrid = new Grid();
        // Column 0 (68 px) holds time labels and columns 1–7 hold the days; row 0 (62 px) holds
        // day headers, so slot rows start at 1.
        weekGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
        for (int i = 0; i < 7; i++) weekGrid.ColumnDefinitions.Add(new ColumnDefinition());
        weekGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(62) });
        // Row times are the configured slots plus the HH:mm of any post whose display-local date
        // falls in the shown week, without duplicates. They are sorted as strings, which is
        // chronological for zero-padded 24-hour values, e.g. "07:00" before "19:00".
        var slots = state.Settings.Slots.Concat(Posts.Where(p => DisplayLocal(p).Date >= week.Date && DisplayLocal(p).Date <= week.AddDays(6).Date).Select(p => DisplayLocal(p).ToString("HH:mm"))).Distinct().OrderBy(x => x).ToList();
        // With no configured slots and no posts this week, two default rows keep the grid from
        // being empty.
        if (slots.Count == 0) slots.AddRange(new[] { "07:00", "19:00" });
        for (int day = 0; day < 7; day++)
        {
            DateTime d = week.AddDays(day);
            var h = new Border { BorderBrush = Hex("#E4E9F0"), BorderThickness = new Thickness(0, 0, 1, 1), Child = Stack(Text(d.ToString("ddd"), 15, Ink, true), Text(d.ToString("MMM d"), 12, Muted)) };
            ((StackPanel)h.Child).HorizontalAlignment = HorizontalAlignment.Center; ((StackPanel)h.Child).VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(h, day + 1); weekGrid.Children.Add(h);
        }
        for (int slotIndex = 0; slotIndex < slots.Count; slotIndex++)
        {
            var slot = slots[slotIndex];
            weekGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // "19:00" parses and shows as "7:00 PM" (AM/PM text follows the current culture); a
            // value that does not parse as HH:mm is shown unchanged.
            string displayTime = DateTime.TryParseExact(slot, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed) ? parsed.ToString("h:mm tt") : slot;
            var timeLabel = Text(displayTime, AccountBodySize, Ink, true);
            timeLabel.TextWrapping = TextWrapping.NoWrap;
            var timeCell = Button("", () => ShowPage("Settings"), false);
            timeCell.Content = timeLabel;
            timeCell.Padding = new Thickness(4); timeCell.Margin = new Thickness(0); timeCell.Background = Brushes.Transparent; timeCell.BorderThickness = new Thickness(0); timeCell.VerticalAlignment = VerticalAlignment.Center; timeCell.HorizontalAlignment = HorizontalAlignment.Stretch;
            timeCell.ToolTip = "Edit this workspace’s posting times · " + FriendlyZone();
            Grid.SetRow(timeCell, slotIndex + 1); weekGrid.Children.Add(timeCell);
            for (int day = 0; day < 7; day++)
            {
                // The key joins the day's yyyy-MM-dd date, a space and the slot. It is matched
                // against each post's display-local time formatted the same way and is passed to
                // QuickAddVideo for empty cells.
                string key = week.AddDays(day).ToString("yyyy-MM-dd") + " " + slot;
                var cell = new StackPanel { Margin = new Thickness(5, 10, 5, 10) };
                // Matching is to the exact minute. Grouping by VideoId gives one tile per video
                // even when several posts share it at this time.
                var posts = Posts.Where(p => DisplayLocal(p).ToString("yyyy-MM-dd HH:mm") == key).GroupBy(p => p.VideoId).ToList();
                if (posts.Count == 0)
                {
                    // Empty cells are shorter in compact mode (136 vs 208) so the grid fits narrow
                    // windows.
                    var addSpace = new Grid { Height = calendarCompact ? 136 : 208 };
                    var border = new System.Windows.Shapes.Rectangle { Stroke = Hex("#D8DFEA"), StrokeThickness = 1, RadiusX = 9, RadiusY = 9, Margin = new Thickness(0, 0, 0, 0) };
                    addSpace.Children.Add(border);
                    var addButton = Button("", () => QuickAddVideo(key)); addButton.Background=Brushes.Transparent; addButton.BorderThickness=new Thickness(0); addButton.Margin=new Thickness(0);
                    addButton.Content = Stack(new TextBlock{ Text="+", FontSize=25, Foreground=Hex("#8493AE"), HorizontalAlignment=HorizontalAlignment.Center }, new TextBlock{Text="Fill slot", FontSize=12, Foreground=Hex("#8493AE"), HorizontalAlignment=HorizontalAlignment.Center});
                    addSpace.Children.Add(addButton);
                    cell.Children.Add(addSpace);
                }
                else foreach (var g in posts) cell.Children.Add(VideoTile(g.ToList(), calendarCompact));
                var cellBorder = new Border { Background = Hex("#FCFDFE"), BorderBrush = Hex("#E7EBF1"), BorderThickness = new Thickness(0, 0, 1, 1), Child = cell };
                Grid.SetColumn(cellBorder, day + 1); Grid.SetRow(cellBorder, slotIndex + 1); weekGrid.Children.Add(cellBorder);
            }
        }
        var weekBorder = new Border { BorderBrush = Hex("#E2E7EF"), BorderThickness=new Thickness(1), CornerRadius = new CornerRadius(3), Background = AppearancePreferences.Brush("Surface"), Child = weekGrid, ClipToBounds=true };
        body.Children.Add(weekBorder);
        var right2 = new StackPanel(); right2.Children.Add(ManagerPanel()); right2.Children.Add(NewVideosPanel());
        // The side panels go under the grid in compact mode and to its right otherwise, matching
        // the rows or columns added above.
        if (calendarCompact) { Grid.SetRow(right2, 1); right2.Margin = new Thickness(55, 20, 0, 0); } else { Grid.SetColumn(right2, 1); right2.Margin = new Thickness(18, -2, 0, 0); }
        body.Children.Add(right2);
        content.Children.Add(body);
        var bottom = new DockPanel { Margin = new Thickness(55, 13, 0, 0) };
        var actionsPrimary = new StackPanel { Orientation = Orientation.Horizontal };
        actionsPrimary.Children.Add(Button("Prepare empty dates", Plan, true));
        actionsPrimary.Children.Add(Button("Run audit", Audit, false));
        bottom.Children.Add(actionsPrimary);
        // Chooses singular or plural wording, e.g. 1 gives "1 publishing account connected" and 2
        // gives "2 publishing accounts connected".
        var acc = Text(connectedCreatorPlatforms.Count + (connectedCreatorPlatforms.Count == 1 ? " publishing account connected" : " publishing accounts connected"), AccountBodySize, Muted);
        acc.HorizontalAlignment = HorizontalAlignment.Right; acc.VerticalAlignment = VerticalAlignment.Center; bottom.Children.Add(acc);
        content.Children.Add(bottom);
        // With no videos at all, a first-step hint is shown after the page is built.
        if (!Videos.Any()) Notify("Start here: Add videos, then prepare empty dates. Your original files stay untouched.");
    }
    /// <summary>
    /// The time is marked as UTC before conversion because ConvertTimeFromUtc throws for a
    /// Local-kind value. FindSystemTimeZoneById throws if the stored zone id is unknown.
    /// </summary>
    DateTime RemoteLocal(RemoteScheduledPost post) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(post.PublishAtUtc, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId));
    List<RemoteScheduledPost> RemoteSchedule()
    {
        // Demo mode projects the schedule from the in-memory fixture videos at the current UTC
        // time instead of reading the cache.
        if (demo) return AccountConnectionService.ProjectYouTubeSchedule(Wid, state.Settings.TimeZoneId, demoRemoteVideos, DateTime.UtcNow);
        try { return AccountConnections.GetCachedYouTubeSchedule(Wid, state.Settings.TimeZoneId); }
        catch (Exception exception) { accountLoadError = exception.Message; return new List<RemoteScheduledPost>(); }
    }
    public void ThreeRemoteRowsForSmoke()
    {
        // These fixture methods refuse to run outside demo mode, so fixture data never enters a
        // real workspace.
        if (!demo) throw new InvalidOperationException("Use isolated demonstration mode.");
        AccountDemoForSmoke();
        var monday = StartOfWeek(LocalNow());
        var nextWeek = monday.AddDays(7);
        demoRemoteVideos.Clear();
        // Three fixtures fall on consecutive days starting one week after the current week's
        // start, at 07:00, 12:00 and 19:00 local time, converted to UTC.
        for (int i = 0; i < 3; i++) demoRemoteVideos.Add(new RemoteVideo{Id="fixture000"+(i+1),ChannelId="UCabcdefghijklmnopqrstuv",Title="Explicit UI fixture target "+(i+1),PrivacyStatus="private",UploadStatus="processed",PublishAtUtc=Engine.ToUtc(nextWeek.AddDays(i).ToString("yyyy-MM-dd")+" "+new[]{"07:00","12:00","19:00"}[i], state.Settings.TimeZoneId),VerifiedUtc=DateTime.UtcNow});
        // Drops this workspace's marker from remoteFocusDone after the fixtures are replaced.
        remoteFocusDone.Remove(Wid);
    }
    public void UnifiedDemoForSmoke()
    {
        if (!demo) throw new InvalidOperationException("Use isolated UI demonstration mode.");
        // ThreeRemoteRowsForSmoke must run first: entries 0 and 2 of demoRemoteVideos are read
        // below.
        ThreeRemoteRowsForSmoke(); MetaDemoForSmoke();
        demoMetaSnapshot.FacebookScheduled.Items.Clear();
        demoNativeSchedules.Clear();
        // Facebook and Instagram fixtures share the first YouTube fixture's instant and the same
        // RemoteId, so one time carries several destinations.
        var exactNextWeek = demoRemoteVideos[0].PublishAtUtc.Value;
        foreach (var platform in new[] { "Facebook", "Instagram" })
        {
            demoNativeSchedules.Add(new NativeScheduleBatch { WorkspaceId = Wid, Platform = platform, AccountId = platform == "Facebook" ? "111" : "222", AccountName = "Example " + platform + " (UI fixture)", ObservedUtc = DateTime.UtcNow, Provenance = "browser-visible", Complete = false, Items = new List<NativeScheduledItem> { new NativeScheduledItem { RemoteId = "shared-fixture-id", Title = "Separate " + platform + " destination — UI fixture", Status = "Scheduled", ScheduledUtc = exactNextWeek, ObservedUtc = DateTime.UtcNow, Provenance = "browser-visible" } } });
        }
        // TikTok gets one item at the third fixture's exact time and one with only
        // ObservedDateText and no ScheduledUtc.
        demoNativeSchedules.Add(new NativeScheduleBatch { WorkspaceId = Wid, Platform = "TikTok", AccountId = "example_fixture", AccountName = "Example TikTok (UI fixture)", ObservedUtc = DateTime.UtcNow, Provenance = "browser-visible", Complete = false, Items = new List<NativeScheduledItem> { new NativeScheduledItem { RemoteId = "tt-exact-fixture", Title = "TikTok exact target — UI fixture", Status = "Scheduled", ScheduledUtc = demoRemoteVideos[2].PublishAtUtc.Value, ObservedUtc = DateTime.UtcNow, Provenance = "browser-visible" }, new NativeScheduledItem { RemoteId = "tt-date-only-fixture", Title = "TikTok date-only observation — UI fixture", Status = "Scheduled", ObservedDateText = "Thursday (date-only UI fixture)", ObservedUtc = DateTime.UtcNow, Provenance = "browser-visible" } } });
        // Selects the remote view for all platforms and stores both choices for this workspace
        // before showing the page.
        calendarRemote = true; calendarPlatform = "All"; calendarViewChoices[Wid] = true; calendarPlatformChoices[Wid]="All"; remoteFocusDone.Remove(Wid);
        ShowPage("Calendar");
    }
    public void RemoteCalendarForSmoke()
    {
        if (!demo) throw new InvalidOperationException("Only unsaved UI checks may select the fixture calendar.");
        // Same as above but filtered to YouTube only.
        calendarRemote = true; calendarPlatform = "YouTube"; calendarViewChoices[Wid]=true; calendarPlatformChoices[Wid]="YouTube"; ShowPage("Calendar");
    }
}
}
