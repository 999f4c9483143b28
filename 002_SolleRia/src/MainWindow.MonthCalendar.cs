/*
 * Builds the month view of the schedule as a WPF grid: one header row of weekday names, then one
 * star-sized row per week, with a button per day and a few item cards in each day cell. Day and
 * overflow buttons open a modal list of every item for that day. Two helpers size the board: one
 * binds its width to a horizontal scroll viewer, and one stretches its height to the nearest
 * vertically scrolling ancestor once layout has run. On wide, non-master remote views, the grid
 * shares space with a 270-pixel detail panel for the selected imported group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Wpf;
using Path = System.IO.Path;
using WinForms = System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// When entries is null, an empty list is passed to MonthItems. The result is placed in
        /// content, either alone or inside the split layout.
        /// </summary>
        private void MonthCalendarBody(bool master, List<MasterEntry> entries = null)
        {
            var items = MonthItems(master, entries ?? new List<MasterEntry>());
            var days = MonthDays(VisibleMonth);
            int weeks = days.Count / 7;
            // The height leaves room for the surrounding chrome (290 in master mode, 250
            // otherwise) and never drops below 330. It falls back to Height until the window has
            // an ActualHeight.
            double calendarHeight = Math.Max(330, (ActualHeight > 0 ? ActualHeight : Height) - (master ? 290 : 250));
            var board = new Grid { Height = calendarHeight };
            FitCalendarViewport(board);
            for (int c = 0; c < 7; c++) board.ColumnDefinitions.Add(new ColumnDefinition());
            board.RowDefinitions.Add(new RowDefinition { Height = new GridLength(29) });
            foreach (int column in Enumerable.Range(0, 7))
            {
                // The reference date falls on a Monday, so the headers run Monday to Sunday.
                // Because cell i goes in column i % 7, they line up only when days[0] is a Monday.
                var weekday = Text(new DateTime(2026, 11, 2).AddDays(column).ToString("ddd"), AccountBodySize, Muted, true);
                weekday.HorizontalAlignment = HorizontalAlignment.Center; weekday.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(weekday, column); board.Children.Add(weekday);
            }
            for (int r = 0; r < weeks; r++) board.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < days.Count; i++)
            {
                var day = days[i];
                var dayItems = items.Where(x => x.Local.Date == day.Date).ToList();
                double rowHeight = (calendarHeight - 29) / weeks;
                // Each card is budgeted about 51 px after 44 px for the day number and padding.
                // Example: calendarHeight 630 with 5 weeks gives a row of 120.2, so (76.2 / 51) =
                // 1 card. Height 900 gives 174.2, so 2 cards. At least one is always shown.
                int visible = Math.Max(1, (int)((rowHeight - 44) / 51));
                var stack = new StackPanel { Margin = new Thickness(5, 4, 5, 3) };
                var number = Button(day.Day.ToString(), delegate { MonthDayDetails(day, dayItems, master); }, false, false);
                number.FontSize = AccountBodySize; number.Padding = new Thickness(4, 2, 4, 2); number.Margin = new Thickness(0, 0, 0, 3);
                number.MinHeight = 20; number.HorizontalAlignment = HorizontalAlignment.Left;
                number.Background = day.Date == LocalNow().Date ? Lime : Brushes.Transparent; number.BorderThickness = new Thickness(0);
                number.Foreground = day.Date == LocalNow().Date ? AppearancePreferences.Brush("AccentText") : (day.Month == VisibleMonth.Month ? Ink : Muted);
                number.ToolTip = day.ToString("D");
                var topRow = new DockPanel();
                Action showDay = delegate { MonthDayDetails(day, dayItems, master); };
                // Cards that do not fit are counted on a "+N" button that opens the same day
                // dialog. It is docked right and added before the number, because a DockPanel's
                // last child fills the space that remains.
                if (dayItems.Count > visible)
                {
                    var more = Button("+" + (dayItems.Count - visible), showDay, false, false);
                    more.FontSize = 10; more.Padding = new Thickness(3, 1, 3, 1); more.MinHeight = 18; more.Margin = new Thickness(0);
                    more.BorderThickness = new Thickness(0); more.Background = Brushes.Transparent;
                    more.ToolTip = "Show all " + dayItems.Count + " videos for " + day.ToString("MMMM d");
                    DockPanel.SetDock(more, Dock.Right); topRow.Children.Add(more);
                }
                topRow.Children.Add(number);
                stack.Children.Add(topRow);
                foreach (var item in dayItems.Take(visible)) stack.Children.Add(MonthItemCard(item, false));
                // Days outside the visible month get a gray fill, weekends a lighter tint, and
                // other days white. Only the top and right borders are drawn, so neighbouring
                // cells do not double their lines.
                var cell = new Border { Child = stack, Background = day.Month != VisibleMonth.Month ? Hex("#F5F7FA") : ((day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday) ? Hex("#F3F6FA") : Brushes.White), BorderBrush = Hex("#CBD5E1"), BorderThickness = new Thickness(0, 1, 1, 0), ClipToBounds = true };
                // The row offset of one skips the weekday header row.
                Grid.SetRow(cell, i / 7 + 1); Grid.SetColumn(cell, i % 7); board.Children.Add(cell);
            }
            var surface = new Border { Child = ScrollableCalendar(board), BorderBrush = Hex("#E1E7EF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), ClipToBounds = true };
            // The side panel appears only for non-master remote views when the window is at least
            // 1380 px wide. Otherwise the plain surface is added below.
            if (!master && calendarRemote && (ActualWidth > 0 ? ActualWidth : Width) >= 1380)
            {
                var bookings = CalendarImportedSchedules().Where(x => HasCalendarDay(x) && (calendarPlatform == "All" || x.Platform == calendarPlatform) && ImportedLocal(x).Month == VisibleMonth.Month && ImportedLocal(x).Year == VisibleMonth.Year).ToList();
                // If nothing is selected yet, the first group of this month's filtered bookings is
                // selected, so the panel opens with content.
                if (selectedImportedGroup == null && bookings.Count > 0) selectedImportedGroup = bookings.GroupBy(ImportedGroupKey).First().ToList();
                var split = new Grid();
                split.ColumnDefinitions.Add(new ColumnDefinition()); split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
                split.Children.Add(surface);
                UIElement detail = selectedImportedGroup == null ? (UIElement)Card(Stack(Text("Video details", 13, Ink, true), Text("Select a scheduled video to see its preview and destinations.", AccountBodySize, Muted, false))) : ImportedGroupPanel(selectedImportedGroup);
                Grid.SetColumn(detail, 1); split.Children.Add(detail); content.Children.Add(split);
                // The early return keeps the surface from also being added a second time on its
                // own.
                return;
            }
            content.Children.Add(surface);
        }
        /// <summary>
        /// Builds one clickable item. In detailed form (day dialog) it has a larger preview, the
        /// creator name and up to four platforms. In the grid form it has a small avatar and two
        /// platforms plus a "+N" count.
        /// </summary>
        private UIElement MonthItemCard(MonthItem item, bool detailed)
        {
            // Compact mode shrinks the preview and button padding in grid cells when the window is
            // under 850 px tall or 1250 px wide.
            bool compact = !detailed && (ActualHeight < 850 || ActualWidth < 1250);
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(detailed ? 48 : 24) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            if (item.Preview != null && item.Preview(detailed ? 58 : (compact ? 24 : 38)) is FrameworkElement preview)
            {
                preview.MaxWidth = detailed ? 42 : 22; preview.HorizontalAlignment = HorizontalAlignment.Left; row.Children.Add(preview);
            }
            if (!detailed && !string.IsNullOrWhiteSpace(item.Creator))
            {
                // In grid form the avatar shares column 0 with the preview, pinned to the
                // bottom-left so it overlaps the thumbnail's corner.
                var avatar = CreatorAvatar(item.Creator, item.Avatar, 12, item.WorkspaceId);
                avatar.VerticalAlignment = VerticalAlignment.Bottom; avatar.HorizontalAlignment = HorizontalAlignment.Left; avatar.ToolTip = item.Creator;
                row.Children.Add(avatar);
            }
            var text = new StackPanel();
            if (detailed && !string.IsNullOrWhiteSpace(item.Creator))
            {
                var creator = new StackPanel { Orientation = Orientation.Horizontal };
                creator.Children.Add(CreatorAvatar(item.Creator, item.Avatar, 16, item.WorkspaceId));
                var name = Text(item.Creator, AccountBodySize, Muted, false); name.Margin = new Thickness(4, 0, 0, 0); creator.Children.Add(name);
                text.Children.Add(creator);
            }
            var title = Text(item.Title, AccountBodySize, Ink, true); title.TextWrapping = TextWrapping.NoWrap; title.TextTrimming = TextTrimming.CharacterEllipsis; title.MaxHeight = 16;
            text.Children.Add(title);
            var meta = new StackPanel { Orientation = Orientation.Horizontal };
            var time = Text(item.TimeLabel, AccountBodySize, Muted, false); time.Margin = new Thickness(0, 2, 4, 0); meta.Children.Add(time);
            foreach (var platform in item.Platforms.Take(detailed ? 4 : 2))
            {
                var chip = PlatformChip(platform, null); chip.ToolTip = platform + " · " + item.Status; meta.Children.Add(chip);
            }
            if (!detailed && item.Platforms.Count > 2) meta.Children.Add(Text("+" + (item.Platforms.Count - 2), 10, Muted, false));
            text.Children.Add(meta);
            Grid.SetColumn(text, 1); row.Children.Add(text);
            var button = Button("", item.Open, false, false); button.Content = row; button.Padding = new Thickness(compact ? 1 : 3); button.Margin = new Thickness(0, 0, 0, 3); button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Date-only items show the long date and their time label; timed items use the full
            // date/time pattern. The creator line is added only when a creator is set.
            button.ToolTip = item.Title + "\n" + (item.DateOnly ? item.Local.ToString("D") + " · " + item.TimeLabel : item.Local.ToString("f")) + " · " + item.Status + (string.IsNullOrWhiteSpace(item.Creator) ? "" : "\n" + item.Creator);
            return button;
        }
        private Border CalendarSurface(Grid board)
        {
            return new Border { Child = ScrollableCalendar(board), CornerRadius = new CornerRadius(8), Background = AppearancePreferences.Brush("Background"), BorderBrush = AppearancePreferences.Brush("Border"), BorderThickness = new Thickness(1) };
        }
        private ScrollViewer ScrollableCalendar(Grid board)
        {
            // Vertical scrolling is disabled here, so the ancestor search in FitCalendarViewport
            // skips this viewer.
            var viewer = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
            board.MinWidth = 840;
            // The board follows the viewport width but keeps 840 px as a minimum. A horizontal
            // scrollbar therefore appears only when the viewport is narrower than 840.
            board.SetBinding(WidthProperty, new System.Windows.Data.Binding("ViewportWidth") { Source = viewer });
            viewer.Content = board;
            return viewer;
        }
        /// <summary>
        /// Runs after Loaded at Loaded dispatcher priority, so positions and viewport sizes are
        /// already measured when the height is set.
        /// </summary>
        private void FitCalendarViewport(System.Windows.FrameworkElement board)
        {
            board.Loaded += delegate
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate
                {
                    DependencyObject parent = board; ScrollViewer shell = null;
                    // Walks up the visual tree to the first ScrollViewer that can scroll
                    // vertically. If the root is reached without one, shell ends as null and
                    // nothing changes.
                    while (parent != null)
                    {
                        parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                        shell = parent as ScrollViewer;
                        if (shell != null && shell.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled) break;
                    }
                    if (shell == null || shell.ViewportHeight <= 0) return;
                    // Adding VerticalOffset turns the visible position into a position within the
                    // scrolled content, so the result does not depend on the current scroll
                    // position.
                    double top = board.TranslatePoint(new Point(0, 0), shell).Y + shell.VerticalOffset;
                    double available = shell.ViewportHeight - top - 5;
                    // Example: viewport 900 with the board's top at 250 gives 645. Results of 200
                    // or less keep the height computed in MonthCalendarBody.
                    if (available > 200) board.Height = available;
                }));
            };
        }
        /// <summary>
        /// Shows every item for the day in a modal dialog. The header names the time zone and the
        /// data source: master scope, cached remote targets or local plans.
        /// </summary>
        private void MonthDayDetails(DateTime day, List<MonthItem> items, bool master)
        {
            var dialog = Dialog(day.ToString("dddd, MMMM d"), 560, 650);
            var panel = new StackPanel();
            panel.Children.Add(Text(FriendlyZone() + " · " + (master ? masterScope : (calendarRemote ? "Cached platform targets" : "Local prepared plans")), 12, Muted, false));
            // An empty remote or master day warns that records may be incomplete rather than
            // stating that the day is free.
            if (items.Count == 0) panel.Children.Add(Text(calendarRemote || master ? "No exact targets are shown in the current records. Sync coverage before treating this as an empty day." : "No local plans for this day.", 12, Muted, false));
            foreach (var item in items)
            {
                // The item is copied with Open wrapped so that the dialog closes before the item's
                // own action runs.
                var expanded = MonthItemCard(new MonthItem { Local = item.Local, DateOnly = item.DateOnly, StudioClock = item.StudioClock, WorkspaceId = item.WorkspaceId, Title = item.Title, Creator = item.Creator, Avatar = item.Avatar, Status = item.Status, Platforms = item.Platforms, Preview = item.Preview, Open = delegate { dialog.Close(); item.Open(); } }, true);
                ((FrameworkElement)expanded).Margin = new Thickness(0, 10, 0, 0);
                panel.Children.Add(expanded);
            }
            ArrangeScheduleDialog(dialog, panel, UiIcons.DialogAction("Done", dialog.Close, false));
            dialog.ShowDialog();
        }
        /// <summary>
        /// Allowed only in demo mode. It switches to month view anchored at the first day of the
        /// current local month.
        /// </summary>
        public void MonthCalendarForSmoke() { if (!demo) throw new InvalidOperationException("Month fixtures must remain isolated."); calendarMonthView = true; monthAnchor = new DateTime(LocalNow().Year, LocalNow().Month, 1); }
        public void ShowConformanceReport(ScheduleConformanceResult result, IEnumerable<ConformanceCoverage> evidence, DateTime fromLocalDate, DateTime throughLocalDate, Action refreshCheck)
        {
            // A report from another workspace is dropped without a dialog. A null result still
            // goes on to be built and shown.
            if (result != null && result.WorkspaceId != Wid) return;
            BuildConformanceReport(result, evidence, fromLocalDate, throughLocalDate, refreshCheck).ShowDialog();
        }
    }
}
