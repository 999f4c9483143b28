/*
 * Builds the master calendar page, which merges every creator's schedule entries into one week or
 * month grid. MasterCalendar gathers the entries and their source issues, moves the week to
 * upcoming entries on the first visit only, and builds the filter and action bar. It then shows an
 * empty-state message when needed and calls MasterProfileCalendar last to draw the grid. The grid
 * places one avatar button per creator per day, and each button opens ShowMasterProfileDay, a
 * floating preview laid over the shell. The fields masterCreator, masterPlatform, masterScope,
 * masterFocused, week and closeMasterDay hold state between renders, and at most one day preview
 * is open at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Automation;
using System.Web.Script.Serialization;
using QRCoder;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        #region Master calendar
        /// <summary>
        /// Every filter control writes its choice into a field and then calls Render, so this
        /// method reads those fields again on each build and the selections persist across renders.
        /// </summary>
        private void MasterCalendar()
        {
            Heading("Master Calendar", "Every creator. One clear schedule.");
            List<string> issues;
            // The issues list is filled alongside the entries and is reused twice: by the "Sync
            // status" menu item and to choose the empty-state message.
            var entries = MasterEntries(out issues);
            // masterFocused is set after the first pass, so later renders (filter changes, week
            // navigation) never pull the week back. Only entries with a UTC time at or after now
            // are considered, sorted ascending; if there are none, week is left unchanged.
            if (!masterFocused)
            {
                var first = entries.Where(x => x.Utc != null).Select(MasterLocal)
                    .Where(x => x >= LocalNow()).OrderBy(x => x).ToList();
                if (first.Count > 0) week = InitialRemoteWeek(week, LocalNow(), first);
                masterFocused = true;
            }
            var filters = new WrapPanel { Margin = new Thickness(0,0,0,8) };
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Left };
            var creators = new ComboBox { Width=130, Margin=new Thickness(0,0,8,0), SelectedValuePath="Id" };
            // A synthetic workspace whose Id is "All creators" heads the list; that same string is
            // the sentinel the local-plan check compares masterCreator against. SelectedValuePath
            // makes SelectedValue the workspace Id.
            var creatorWorkspaces = new List<Workspace>{ new Workspace{ Id="All creators", Name="All creators" } };
            creatorWorkspaces.AddRange(state.Workspaces);
            creators.ItemsSource = creatorWorkspaces; DisplayItems(creators, "Name");
            creators.SelectedValue = masterCreator;
            // SelectedValue can be null during item changes, and the handler ignores that case
            // instead of storing null as the creator.
            creators.SelectionChanged += (o,a)=>{if(creators.SelectedValue!=null){masterCreator=(string)creators.SelectedValue; Render();}};
            actions.Children.Add(creators);
            var platform = new ComboBox { Width=145, ItemsSource=new[]{"All platforms","YouTube","Instagram","Facebook","TikTok"}, SelectedItem=masterPlatform, Margin=new Thickness(0,0,8,0) };
            platform.SelectionChanged += (o,a)=>{masterPlatform=(string)platform.SelectedItem; Render();};
            actions.Children.Add(platform);
            // The refresh uses the platform filter current at click time, so "All platforms"
            // passes that label through as is.
            var refresh = Button("", ()=>RefreshScheduleConnections(masterPlatform));
            refresh.Content = UiIcons.Create("sync", 14, Ink); refresh.Width = 28;
            refresh.ToolTip = "Refresh accounts"; AutomationProperties.SetName(refresh, "Refresh accounts");
            actions.Children.Add(refresh);
            // Entries carrying an EarlierReason are turned into display texts. The button appears
            // only when there is at least one, and its label carries the count, for example
            // "Earlier observations (3)".
            var earlier = entries.Where(x => x.EarlierReason != null).Select(x =>
                EarlierObservationText(x.CreatorName, x.Platform, x.RemoteId, x.Title, x.DateText, x.EarlierReason)).ToList();
            if (earlier.Count > 0) actions.Children.Add(Button("Earlier observations (" + earlier.Count + ")",
                ()=>ShowEarlierObservations(earlier)));
            // The button's own action is empty. The Click handler below builds a new ContextMenu
            // on every click, so the check marks follow the current masterScope.
            var more = Button("", ()=>{});
            more.Content = UiIcons.Create("more", 16, Ink);
            more.Padding = new Thickness(8); more.ToolTip = "Master calendar views and sync status";
            more.Click += (_,__)=>{
                var menu = new ContextMenu();
                foreach (var view in new[]{ "Platform schedules", "Local plans", "Both" })
                {
                    string selectedView = view;
                    var item = new MenuItem { Header = view, IsCheckable = true, IsChecked = masterScope == view };
                    item.Click += (sender, args) => { masterScope = selectedView; Render(); };
                    menu.Items.Add(item);
                }
                menu.Items.Add(MenuDivider());
                var status = new MenuItem { Header="Sync status" };
                status.Click += (sender, args) => UiNotice.Show(this, issues.Count > 0
                    ? string.Join("\n\n", issues) : "Cached platform schedules and local plans remain separate. Browser observations are partial.", "Master schedule sources");
                menu.Items.Add(status);
                // An entry counts as needing an exact time only when it has no UTC time and no
                // EarlierReason. Entries with an EarlierReason are already listed under earlier
                // observations.
                var missing = entries.Where(x => x.Utc == null && x.EarlierReason == null).ToList();
                if (missing.Count > 0)
                {
                    var missingItem = new MenuItem { Header = missing.Count + " items need an exact time" };
                    missingItem.Click += (sender, args) => UiNotice.Show(this, string.Join("\n\n",
                        missing.Select(x => x.CreatorName + " · " + x.Platform + " · " + x.Title)), "Targets without exact times");
                    menu.Items.Add(missingItem);
                }
                more.ContextMenu = menu; menu.PlacementTarget = more;
                menu.Placement = PlacementMode.Bottom; menu.IsOpen = true;
            };
            actions.Children.Add(more);
            DockPanel.SetDock(actions, Dock.Right);
            filters.Children.Add(actions);
            // Inserting at index 0 puts the calendar navigation before the actions panel in the
            // wrap order.
            filters.Children.Insert(0, CalendarNavigation());
            AlignCalendarActions(actions);
            content.Children.Add(filters);
            var scope = Text(this.FriendlyZone() + " · " + masterScope, AccountBodySize, Muted);
            scope.Margin = new Thickness(0,0,0,12); content.Children.Add(scope);
            // The message is chosen in priority order: any source issue wins, then the scope
            // decides. For example, scope "Both" with no issues gives the last message.
            if (entries.Count == 0)
            {
                var empty = new WrapPanel { Margin = new Thickness(0,0,0,10) };
                var showsPlatform = masterScope == "Platform schedules";
                var message = issues.Count > 0
                    ? "Schedule history is incomplete. Check sync status for the selected accounts."
                    : showsPlatform
                        ? "No platform schedules found for these filters."
                        : masterScope == "Local plans"
                        ? "No local plans found for these filters."
                        : "No schedules or local plans found for these filters.";
                var t = Text(message, 12, Muted);
                t.VerticalAlignment = VerticalAlignment.Center; t.Margin = new Thickness(0,0,8,0);
                empty.Children.Add(t);
                // "Show local plans" is offered only in platform scope, and only when some post
                // matches the current creator and platform filters and is not Published, Cancelled
                // or Deleted. Otherwise, if there are no Videos at all, "Connect accounts" is
                // offered instead.
                if (showsPlatform && state.Posts.Any(p =>
                    (masterCreator == "All creators" || p.WorkspaceId == masterCreator) &&
                    (masterPlatform == "All platforms" || p.Platform == masterPlatform) &&
                    p.Status != "Published" && p.Status != "Cancelled" && p.Status != "Deleted"))
                    empty.Children.Add(Button("Show local plans", ()=>{ masterScope = "Local plans"; Render(); }));
                else if (showsPlatform && !Videos.Any()) empty.Children.Add(Button("Connect accounts", ()=>ShowPage("Accounts")));
                content.Children.Add(empty);
            }
            // The grid is drawn even when the page is empty, so the navigation still has a
            // calendar to show.
            MasterProfileCalendar(entries);
        }

        /// <summary>
        /// Builds the calendar grid: row 0 holds the day names, and each further star-sized row
        /// holds one week of day cells.
        /// </summary>
        private void MasterProfileCalendar(List<MasterEntry> entries)
        {
            // The header loop indexes days[0] to days[6], so either view must yield at least seven
            // days; week view yields exactly seven starting at week.Date.
            var days = calendarMonthView
                ? MonthDays(VisibleMonth).ToList()
                : Enumerable.Range(0, 7).Select(i => week.Date.AddDays(i)).ToList();
            // An entry is placed if it has a UTC time or the studio cache can resolve a day from
            // its DateText. Entries are keyed by the local date that MasterLocal gives them.
            var byDay = entries.Where(e => e.Utc != null || StudioCalendarCache.Day(e.Provenance, e.DateText) != null).ToLookup(e => MasterLocal(e).Date);
            // In month view with entries, the height is a 36 header plus 138 per week row; for
            // example, 35 days gives 36 + 5 * 138 = 726. An empty month gets 480 and week view
            // gets 360. The actual height grows to fill the window minus 310.
            double height = calendarMonthView
                ? (days.Any(d => byDay.Contains(d.Date)) ? 36 + (days.Count / 7) * 138 : 480)
                : 360;
            var grid = new Grid { MinHeight = height,
                Height = Math.Max(height, (ActualHeight > 0 ? ActualHeight : Height) - 310) };
            FitCalendarViewport(grid);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for(int i=0;i<7;i++){ grid.ColumnDefinitions.Add(new ColumnDefinition()); var dayName=Text(days[i].ToString("ddd").ToUpperInvariant(),AccountBodySize,Muted,true); dayName.Margin=new Thickness(14,7,0,12); Grid.SetColumn(dayName,i); grid.Children.Add(dayName);}
            for(int i=0;i<days.Count;i++){
                // A new row starts every seven days, and each cell goes to row 1 + i/7, column
                // i%7; for example, i = 9 lands in row 2, column 2.
                if(i%7==0)grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
                // outsideMonth can be true only in month view, for padding days from neighbouring
                // months; those cells get muted text and the alternate surface.
                var day=days[i]; bool today=day.Date==LocalNow().Date; bool outsideMonth=calendarMonthView&&day.Month!=VisibleMonth.Month;
                var inner=new DockPanel{Margin=new Thickness(10,8,6,8)};
                var dayLabel=Text(day.ToString("%d"),14,today?AppearancePreferences.Brush("AccentText"):outsideMonth?Muted:Ink,today); dayLabel.HorizontalAlignment=HorizontalAlignment.Center; dayLabel.VerticalAlignment=VerticalAlignment.Center;
                var dayBadge=new Border{Child=dayLabel,Width=28,Height=28,CornerRadius=new CornerRadius(14),Background=today?Lime:Brushes.Transparent,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,6)};
                DockPanel.SetDock(dayBadge,Dock.Top); inner.Children.Add(dayBadge);
                var wrap=new WrapPanel();
                // A day gets one button per workspace, ordered by creator name. Within a group,
                // entries are sorted by local time, so primary is the earliest, and the avatar
                // uses the first non-blank URL in the group.
                foreach(var group in byDay[day.Date].GroupBy(e=>e.WorkspaceId).OrderBy(g=>g.First().CreatorName)){
                    var videos=group.OrderBy(MasterLocal).ToList(); var primary=videos[0];
                    var avatarUrl=videos.Select(e=>e.AvatarUrl).FirstOrDefault(url=>!string.IsNullOrWhiteSpace(url));
                    // The button is created with an empty action and its tooltip removed. The real
                    // click is attached below, and the accessible name is set explicitly in place
                    // of the tooltip.
                    var profile=BoardSmallButton("",primary.CreatorName + " · " + day.ToString("D"),()=>{}); profile.ToolTip=null;
                    var name=Text(primary.CreatorName,AccountBodySize,Ink); name.TextWrapping=TextWrapping.NoWrap; name.TextTrimming=TextTrimming.CharacterEllipsis;
                    name.TextAlignment=TextAlignment.Center; name.Margin = new Thickness(0,4,0,0);
                    var avatar = CreatorAvatar(primary.CreatorName, avatarUrl, calendarMonthView ? 42 : 56, primary.WorkspaceId);
                    avatar.HorizontalAlignment = HorizontalAlignment.Center;
                    var plate = new StackPanel();
                    plate.Children.Add(avatar); plate.Children.Add(name);
                    profile.Content = new Border { Width = calendarMonthView ? 70 : 76, Padding = new Thickness(2,4,2,4),
                        CornerRadius = new CornerRadius(8), Background = AppearancePreferences.Brush("SurfaceAlt"), BorderBrush = AppearancePreferences.Brush("Border"),
                        BorderThickness = new Thickness(1), Child = plate };
                    AutomationProperties.SetName(profile, primary.CreatorName + " · " + day.ToString("D"));
                    profile.Padding=new Thickness(0); profile.Margin=new Thickness(0,4,7,5); profile.BorderThickness=new Thickness(0);
                    profile.Background=Brushes.Transparent;
                    // The click passes all of this creator's entries for the day, not just the
                    // primary one.
                    profile.Click+=(a,b)=>ShowMasterProfileDay(profile,videos,day);
                    wrap.Children.Add(profile);
                }
                inner.Children.Add(new ScrollViewer{Content=wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
                var col=new Border{Child=inner,ClipToBounds=true,Background=outsideMonth?AppearancePreferences.Brush("SurfaceAlt"):AppearancePreferences.Brush("Surface"),BorderBrush=AppearancePreferences.Brush("Border"),BorderThickness=new Thickness(.5)};
                Grid.SetRow(col,1+i/7);Grid.SetColumn(col,i%7);grid.Children.Add(col);
            }
            content.Children.Add(CalendarSurface(grid));
        }

        /// <summary>
        /// Shows the day preview as a card on a top-most Canvas spanning every row and column of
        /// the shell. Any preview already open is closed first through closeMasterDay.
        /// </summary>
        private void ShowMasterProfileDay(Button anchor, List<MasterEntry> entries, DateTime day)
        {
            if (closeMasterDay != null) closeMasterDay();
            var host = shell;
            var layer = new Canvas();
            Grid.SetColumnSpan(layer, Math.Max(1, host.ColumnDefinitions.Count));
            Grid.SetRowSpan(layer, Math.Max(1, host.RowDefinitions.Count));
            Panel.SetZIndex(layer, 1000);
            // dismiss is declared before it is assigned so the close button and key handlers can
            // capture it. They run only after the assignment below.
            Action dismiss = null;
            var outer = new StackPanel();
            var header = new DockPanel();
            var close = UiIcons.FocusAction("close", "Close daily preview", () => { dismiss(); anchor.Focus(); });
            DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
            // entries comes from a group, so it is never empty and entries[0] exists.
            var first = entries[0];
            var logo = CreatorAvatar(first.CreatorName, first.AvatarUrl, 34, first.WorkspaceId);
            logo.Margin = new Thickness(0,0,10,0); header.Children.Add(logo);
            header.Children.Add(Stack(Text(entries[0].CreatorName,17,Ink,true),Text(day.ToString("dddd, MMM d")+" · "+this.FriendlyZone(),12,Muted)));
            header.Margin=new Thickness(0,0,0,10); outer.Children.Add(header);
            var stack = new StackPanel();
            // Entries sharing a MasterKey form one row, with rows ordered by local time. Each
            // row's primary prefers an entry with a YouTube or LocalVideo link over the first one.
            foreach (var group in entries.GroupBy(MasterKey).OrderBy(g => MasterLocal(g.First())))
            {
                var videos = group.ToList();
                var primary = videos.FirstOrDefault(e => e.YouTube != null || e.LocalVideo != null) ?? videos[0];
                var row = new StackPanel();
                // Without a UTC time the row shows the studio clock label instead of a local "h:mm
                // tt" time.
                row.Children.Add(Text(primary.Utc == null ? StudioClockLabel(primary.StudioClock) : MasterLocal(primary).ToString("h:mm tt"),12,Muted));
                // Only the first non-empty line of the title is shown. A null title, or one made
                // only of line breaks, falls back to "Video", while the tooltip keeps the full
                // title.
                var title = (primary.Title ?? "Video").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "Video";
                var label = Text(title, 14, Ink, true); label.Margin=new Thickness(0,3,0,8); label.TextWrapping=TextWrapping.Wrap;
                label.MaxHeight=60; label.TextTrimming=TextTrimming.CharacterEllipsis; label.ToolTip=primary.Title;
                row.Children.Add(label);
                AddMasterVideoActions(row, videos, () => dismiss());
                stack.Children.Add(new Border { Child = row, Padding = new Thickness(12,10,12,10), Margin = new Thickness(0,0,3,6), CornerRadius = new CornerRadius(7), Background = AppearancePreferences.Brush("Surface"), BorderBrush = AppearancePreferences.Brush("Border"), BorderThickness = new Thickness(1) });
            }
            // The list scrolls beyond 450 or 55% of the window height, whichever is smaller.
            outer.Children.Add(new ScrollViewer { Content = stack, MaxHeight = Math.Min(450, ActualHeight * .55), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var card=new Border{Name="MasterDayDetails",Child=outer,Padding=new Thickness(14),Width=Math.Min(430,ActualWidth),CornerRadius=new CornerRadius(10),Background=AppearancePreferences.Brush("Surface"),BorderBrush=AppearancePreferences.Brush("Border"),BorderThickness=new Thickness(1)};
            layer.Children.Add(card); host.Children.Add(layer);
            // Runs on every shell layout pass. The card is clamped horizontally within the host
            // and placed 8 below the anchor if it fits, otherwise 8 above, never above 0. Example:
            // with host height 800, anchor Y 700 and height 90, and a card of 300, the below
            // position 798 + 300 exceeds 800, so the top is 700 - 300 - 8 = 392.
            EventHandler position = (a, b) =>
            {
                if (!anchor.IsLoaded || !anchor.IsDescendantOf(host)) return;
                var anchorPoint = anchor.TranslatePoint(new Point(0, 0), host);
                var targetLeft = Math.Max(0, Math.Min(anchorPoint.X, host.ActualWidth - card.ActualWidth));
                var below = anchorPoint.Y + anchor.ActualHeight + 8;
                var targetTop = below + card.ActualHeight <= host.ActualHeight
                    ? below : Math.Max(0, anchorPoint.Y - card.ActualHeight - 8);
                if (Canvas.GetLeft(card) != targetLeft) Canvas.SetLeft(card, targetLeft);
                if (Canvas.GetTop(card) != targetTop) Canvas.SetTop(card, targetTop);
            };
            // Any mouse press in the window that is not over the card closes the preview. Presses
            // on the card itself pass through.
            MouseButtonEventHandler outside = (a, b) => { if (!card.IsMouseOver) dismiss(); };
            KeyEventHandler key = (sender, e) =>
            {
                if (e.Key == Key.Escape) { dismiss(); anchor.Focus(); e.Handled = true; }
            };
            RoutedEventHandler unload = (a, b) => dismiss();
            dismiss = () =>
            {
                // Only the currently registered dismiss acts, so a repeated call (such as the
                // Unloaded event after closing) or a stale closure does nothing. It unhooks all
                // four handlers and removes the layer.
                if (closeMasterDay != dismiss) return;
                closeMasterDay = null;
                host.LayoutUpdated -= position; PreviewMouseDown -= outside; PreviewKeyDown -= key;
                anchor.Unloaded -= unload; host.Children.Remove(layer);
            };
            // dismiss is registered before the handlers are attached, and focus moves to the close
            // button so Escape and the keyboard work at once.
            closeMasterDay = dismiss; host.LayoutUpdated += position; PreviewMouseDown += outside;
            PreviewKeyDown += key; anchor.Unloaded += unload;
            close.Focus();
        }
        #endregion
    }
}
