/*
 * Builds the Studio Overview dashboard inside the main window's content panel and adds week
 * helpers for the remote calendar. Overview() assembles a width-scaled page with a header toolbar,
 * four metric cards that open other pages, a video gallery or getting-started panel, a
 * recent-activity card and a schedule column. It then rearranges those parts as the page width
 * changes. OverviewMedia lays out one gallery tile, either as a wide featured row or a narrow
 * stacked card. FocusInitialRemoteWeek moves the shared week field to the first week holding an
 * upcoming imported schedule, once per workspace, using StartOfWeek and InitialRemoteWeek.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the whole overview from current state on each call and sets overviewCompact as
        /// a side effect. Layout depends on window width twice: once when choosing compact or wide
        /// columns at build time, and again on every later width change through fitOverview.
        /// </summary>
        private void Overview()
        {
            var page = new StackPanel { MaxWidth = 1480 };
            var viewport = new Grid();
            viewport.Children.Add(page);
            var dashboardScale = new ScaleTransform(1.0, 1.0);
            // A LayoutTransform, unlike a RenderTransform, makes the scaled size take part in
            // layout, so the enlarged page still wraps and scrolls correctly inside the viewport.
            page.LayoutTransform = dashboardScale;
            viewport.SizeChanged += (sender, e) =>
            {
                if (!e.WidthChanged) return;
                // Scale is the viewport width over 1600, clamped between 1.0 and 1.4. For example,
                // 2000 px gives 1.25, 1200 px stays at 1.0 and 2400 px is capped at 1.4.
                double scale = Math.Min(1.4, Math.Max(1.0, e.NewSize.Width / 1600.0));
                dashboardScale.ScaleX = dashboardScale.ScaleY = scale;
            };
            content.Children.Add(viewport);
            var tools = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            // The voice setup and untitled-video tools only make sense with a library, so they
            // appear only when there are videos.
            if (Videos.Any()) { tools.Children.Add(CreatorVoiceSetupButton()); tools.Children.Add(Button("Untitled videos", () => OpenUntitledVideos(), false, false)); }
            // Always offer a manual accounts room refresh: background ones bail out when
            // display names are already cached, so a missing profile wouldn't self-heal.
            tools.Children.Add(Button("Refresh accounts", () => RefreshScheduleConnections("All platforms"), false, false));
            // The SetupPaused flag picks the label and is also passed as the button's third
            // argument, so both change together.
            tools.Children.Add(Button(state.Settings.SetupPaused ? "Resume setup" : "Workspace setup", () => ResumeCreatorSetup(), state.Settings.SetupPaused, false));
            SpaceToolbarButtons(tools);
            page.Children.Add(WorkspacePageHeader("Studio Overview", "", tools));
            var metrics = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 22) };
            string[] labels = { "Videos in library", "Local plans", "Local issues", "Connected platforms" };
            // Each value is paired by index with its entry in labels and with the icon names
            // below, so all three arrays must keep the same order. The counts match the status
            // strings exactly, so a post with any other status is not counted.
            int[] values = { Videos.Count(), Posts.Count(p => p.Status == "Prepared"), Posts.Count(p => p.Status == "Needs attention"), displayConnectedPlatforms.Count };
            for (int i = 0; i < 4; i++)
            {
                // The for-loop variable is shared across iterations, so each click handler needs
                // its own copy. Without it, every card would see i equal to 4 and navigate
                // nowhere.
                int metric = i;
                var card = Button("", () =>
                {
                    if (metric == 0) ShowPage("Video inbox");
                    if (metric == 1) ShowPage("Calendar");
                    if (metric == 2) ShowPage("Activity");
                    if (metric == 3) ShowPage("Accounts");
                }, false, false);
                var inner = new Grid();
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                inner.ColumnDefinitions.Add(new ColumnDefinition());
                var icon = UiIcons.Create(new[] { "library", "calendar", "activity", "accounts" }[i], 18, Muted);
                icon.VerticalAlignment = VerticalAlignment.Center;
                inner.Children.Add(icon);
                var stat = Stack(Text(values[i].ToString(), 23, Ink, true), Text(labels[i], AccountBodySize, Muted, false));
                Grid.SetColumn(stat, 1); inner.Children.Add(stat);
                card.Content = inner; card.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                card.Padding = new Thickness(15, 10, 15, 10); card.Margin = new Thickness(0,0,10,0); metrics.Children.Add(card);
            }
            page.Children.Add(metrics);
            // ActualWidth is zero before the window's first layout, so the requested Width stands
            // in. Below 1320 the overview uses the compact two-column grid.
            bool compact = overviewCompact = (ActualWidth > 0 ? ActualWidth : Width) < 1320;
            int overviewLimit = OverviewCardLimit(ActualWidth > 0 ? ActualWidth : Width);
            var layout = new Grid();
            // Compact mode gives a star column plus a 260 px activity column. Wide mode gives a
            // 2-star column, a 310 px activity column and a third 280 px schedule column.
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = compact ? new GridLength(1, GridUnitType.Star) : new GridLength(2, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(compact ? 260 : 310) });
            if (!compact) layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var left = new StackPanel();
            // When BuildOverviewGallery returns false, the left column shows the numbered welcome
            // steps and first-run actions instead of a gallery.
            if (!BuildOverviewGallery(left, compact, overviewLimit))
            {
                var gettingStarted = Stack(Text("Welcome to your new studio.", 21, Ink, true), Text("1  Add finished videos", 14, Ink, true), Text("Import files or select a folder. Your originals stay untouched.", 13, Muted, false), new Border { Height = 16 }, Text("2  Set up your workspace", 14, Ink, true), Text("Choose your posting rules. Open Brand voice & AI for captions, comment replies, and automatic video titles.", 13, Muted, false), new Border { Height = 16 }, Text("3  Review and publish", 14, Ink, true), Text("Connect your accounts, then use Schedule video to review available destinations. Local plans remain drafts until a platform confirms the schedule.", 13, Muted, false), new Border { Height = 20 }, FirstRunActions());
                left.Children.Add(new Border { Background = (Brush)Hex("#F0F4F8"), Padding = new Thickness(24), Child = gettingStarted });
            }
            var galleryHelpLink = Button("About these statuses", () => UiNotice.Show(this, "Each badge represents a platform where Midnight found a matching post. Hover over a badge to see its status and how it was matched.\n\nLast seen means the last platform check is over a day old. Check time means the platform listed the post without a confirmed time.\n\nQueued in MM means Midnight has a release waiting to run.", "What the statuses mean"), false, false);
            galleryHelpLink.FontSize = 10;
            galleryHelpLink.Padding = new Thickness(0);
            galleryHelpLink.BorderThickness = new Thickness(0);
            galleryHelpLink.Background = System.Windows.Media.Brushes.Transparent;
            galleryHelpLink.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            galleryHelpLink.Margin = new Thickness(0, 5, 0, 0);
            if (Videos.Any()) left.Children.Add(galleryHelpLink);
            layout.Children.Add(left);
            var right = new StackPanel { Margin = new Thickness(20, 0, 0, 0) };
            right.Children.Add(Text("Recent activity", 16, Ink, true));
            // Only activity from the current workspace is shown, newest first, limited to 4
            // entries in compact mode and 8 otherwise.
            var recentActivity = state.Activity.Where(a => a.WorkspaceId == Wid).OrderByDescending(a => a.Utc).Take(compact ? 4 : 8).ToList();
            if (recentActivity.Count == 0) { var emptyActivity = Text("No activity recorded yet. Imports, caption edits, and plans will appear here.", 13, Muted, false); emptyActivity.Margin = new Thickness(0, 19, 0, 0); right.Children.Add(emptyActivity); }
            // Each message is clipped to about two lines with an ellipsis. Its full text stays
            // available in the tooltip.
            foreach (var a in recentActivity) { var message = Text(a.Message, 12, Ink, true); message.MaxHeight = 30; message.TextTrimming = TextTrimming.CharacterEllipsis; message.ToolTip = a.Message; var row = Stack(message, Text(a.Utc.ToLocalTime().ToString("MMM d, h:mm tt"), 10, Muted, false)); right.Children.Add(new Border { BorderBrush = (Brush)Hex("#E2E7ED"), BorderThickness = new Thickness(0,0,0,1), Padding = new Thickness(0,AccountBodySize,0,AccountBodySize), Child = row }); }
            var viewActivity = Button("View activity →", () => ShowPage("Activity"), false, false);
            viewActivity.FontSize = AccountBodySize;
            viewActivity.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            viewActivity.Height = 32;
            viewActivity.Margin = new Thickness(0, 17, 0, 0);
            right.Children.Add(viewActivity);
            // Resets the margin set when the panel was created, because the surrounding card frame
            // now carries the outer spacing instead.
            right.Margin = new Thickness(0);
            Border activityFrame = Card(right, new Thickness(16));
            activityFrame.Margin = new Thickness(20, 0, 0, 0);
            activityFrame.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(activityFrame, 1);
            layout.Children.Add(activityFrame);
            var scheduleColumn = new StackPanel();
            var managerPanel = ManagerPanel();
            scheduleColumn.Children.Add(managerPanel);
            var addMoreButton = Button("Add videos", () => Import(), true, false);
            addMoreButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            addMoreButton.Height = 32;
            addMoreButton.Margin = new Thickness(0, 12, 0, 0);
            if (Videos.Any()) scheduleColumn.Children.Add(addMoreButton);
            if (compact) { Grid.SetRow(scheduleColumn, 1); Grid.SetColumnSpan(scheduleColumn, 2); scheduleColumn.Margin = new Thickness(0, 22, 0, 0); }
            else { Grid.SetColumn(scheduleColumn, 2); scheduleColumn.Margin = new Thickness(20, 0, 0, 0); }
            // Only the wide layout shows the manager panel column. The compact layout instead
            // appends a short manager summary with an import action under the gallery, and only
            // when there are videos.
            if (!compact) layout.Children.Add(scheduleColumn);
            else if (Videos.Any())
            {
                var managerMobile = Stack(Text("Midnight Manager · " + (state.Settings.NightlyEnabled ? "enabled" : "paused"), 13, Ink, true), Text("Checks your folders and local plans while Midnight is open.", AccountBodySize, Muted, false), OverviewImportAction());
                managerMobile.Margin = new Thickness(0, 22, 0, 0);
                left.Children.Add(managerMobile);
            }
            // Metric cards use 1 column below 360 px, 2 below 740 px and 4 otherwise; for example,
            // 600 px gives 2 columns. Only a compact page narrower than 800 px stacks: the
            // activity column collapses to zero width and the activity card moves to row 1, column
            // 0 under the gallery. At any other width both are restored.
            Action<double> fitOverview = width =>
            {
                metrics.Columns = width < 360 ? 1 : width < 740 ? 2 : 4;
                bool stack = compact && width < 800;
                layout.ColumnDefinitions[1].Width = new GridLength(stack ? 0 : compact ? 260 : 310);
                Grid.SetRow(activityFrame, stack ? 1 : 0);
                Grid.SetColumn(activityFrame, stack ? 0 : 1);
                activityFrame.Margin = stack ? new Thickness(0, 16, 0, 0) : new Thickness(20, 0, 0, 0);
            };
            // Reacts only to width changes, since the layout depends on nothing else.
            page.SizeChanged += (s, e) => { if (e.WidthChanged) fitOverview(e.NewSize.Width); };
            // Runs the fit once before the first resize event. For example, ActualWidth 1000 gives
            // 744, so 4 metric columns. Before first layout ActualWidth is 0, which floors to 1
            // and starts with a single column.
            fitOverview(Math.Max(1, ActualWidth - 256));
            page.Children.Add(layout);
        }

        /// <summary>
        /// The caller supplies the title and badge host, and this method changes the title's size
        /// and line settings to suit the tile shape. Featured tiles put a 168 px media column
        /// beside the text. Other tiles place the media above a body row. The background plate
        /// spans both cells either way.
        /// </summary>
        private FrameworkElement OverviewMedia(Video v, string time, string status, Action action, StackPanel badgeHost, TextBlock title, bool featured)
        {
            var tile = new Grid { Margin = new Thickness(0, 0, 10, 12) };
            var plate = VideoGalleryCard(null, new Thickness(0));
            // The plate ignores hit testing so clicks pass through to the preview button and
            // footer controls placed above it.
            plate.IsHitTestVisible = false;
            plate.VerticalAlignment = VerticalAlignment.Stretch;
            plate.Padding = new Thickness(0);
            if (featured) Grid.SetColumnSpan(plate, 2); else Grid.SetRowSpan(plate, 2);
            tile.Children.Add(plate);
            var body = new Grid();
            body.RowDefinitions.Add(new RowDefinition());
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (featured)
            {
                tile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(168) });
                tile.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(body, 1); body.VerticalAlignment = VerticalAlignment.Center; body.Margin = new Thickness(18, 8, 8, 8);
                title.FontSize = 18; title.MaxHeight = 78;
            }
            else
            {
                tile.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                tile.RowDefinitions.Add(new RowDefinition());
                // Fixes the title at exactly two lines so tiles line up in the grid. For example,
                // a font size of 12 gives a line height of 15.6 and a height of 31.2.
                title.LineHeight = title.FontSize * 1.3; title.LineStackingStrategy = LineStackingStrategy.BlockLineHeight; title.Height = title.LineHeight * 2;
                Grid.SetRow(body, 1); body.Margin = new Thickness(8, 0, 8, 8);
            }
            // The stage has no row or column set, so it sits in the first cell: the media column
            // when featured, the top row otherwise, and 228 or 148 px tall respectively.
            var stage = BlackMediaStage(v, double.NaN, featured ? 228 : 148, 0, true);
            stage.Margin = new Thickness(8, 8, 8, featured ? 8 : 0);
            tile.Children.Add(stage);
            tile.Children.Add(body);
            var stack = new StackPanel { Margin = new Thickness(0, featured ? 0 : 8, 0, 0) };
            stack.Children.Add(Text(time, 10, Muted, false)); stack.Children.Add(title); stack.Children.Add(badgeHost);
            var preview = PostPreviewButton(v, stack, title);
            preview.VerticalAlignment = VerticalAlignment.Top;
            body.Children.Add(preview);
            var footer = new DockPanel();
            // The options control is added first and docked right. The action button, as the last
            // child, takes the remaining space on the left.
            var options = LibraryVideoOptions(v);
            DockPanel.SetDock(options, Dock.Right);
            footer.Children.Add(options);
            var action_button = Button(status + "  →", action, false, false);
            action_button.FontSize = 10;
            action_button.Padding = new Thickness(6, 5, 6, 5);
            action_button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            footer.Children.Add(action_button);
            Grid.SetRow(footer, 1);
            footer.Margin = new Thickness(0, 8, 0, 0);
            footer.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            body.Children.Add(footer);
            return tile;
        }
        /// <summary>
        /// Creates a plain card showing a small label, a large value and a detail line, with a 12
        /// px right gap for side-by-side use.
        /// </summary>
        private UIElement Metric(string label, string value, string detail)
        {
            var stack = Stack(Text(label, AccountBodySize, Muted, true), Text(value, 26, Ink, true), Text(detail, 12, Muted, false));
            var card = Card(stack);
            card.Margin = new Thickness(0, 0, 12, 0);
            return card;
        }
        /// <summary>
        /// Formats a seven-day range starting at first. It gives a full month name and one year
        /// when the range stays in one month, short month names with one year when it crosses
        /// months in the same year, and both years when it crosses a year boundary.
        /// </summary>
        private static string WeekLabel(DateTime first)
        {
            DateTime last = first.AddDays(6);
            if (first.Year == last.Year) return first.Month == last.Month
                ? first.ToString("MMMM d") + " – " + last.ToString("d, yyyy")
                : first.ToString("MMM d") + " – " + last.ToString("MMM d, yyyy");
            return first.ToString("MMM d, yyyy") + " – " + last.ToString("MMM d, yyyy");
        }
        /// <summary>
        /// Returns the Monday on or before the given day, without its time. The offset (DayOfWeek +
        /// 6) % 7 counts days since Monday: Monday 1 gives 0, Saturday 6 gives 5 and Sunday 0 gives
        /// 6.
        /// </summary>
        private static DateTime StartOfWeek(DateTime day) { return day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7)); }
        /// <summary>
        /// Keeps the visible week when no target is at or after now, or when any future target
        /// falls within its seven days. Otherwise it jumps to the Monday of the earliest future
        /// target, which comes first because the list is sorted.
        /// </summary>
        private static DateTime InitialRemoteWeek(DateTime visibleWeek, DateTime now, IEnumerable<DateTime> targets)
        {
            var future = targets.Where(t => t >= now).OrderBy(t => t).ToList();
            if (future.Count == 0 || future.Any(t => t.Date >= visibleWeek.Date && t.Date < visibleWeek.Date.AddDays(7))) return visibleWeek;
            return StartOfWeek(future[0]);
        }
        /// <summary>
        /// Repositions the week only once per workspace, so the user's later navigation is not
        /// overridden. The workspace is not marked done when no upcoming targets exist, so a later
        /// call can still focus once schedules arrive.
        /// </summary>
        private void FocusInitialRemoteWeek()
        {
            if (remoteFocusDone.Contains(Wid)) return;
            // Only imported schedules with a time are used, filtered to the selected calendar
            // platform unless it is All, then converted to local time and limited to ones not yet
            // past.
            var targets = ImportedSchedules().Where(p => p.Utc.HasValue && (calendarPlatform == "All" || p.Platform == calendarPlatform)).Select(ImportedLocal).Where(t => t >= LocalNow()).ToList();
            if (targets.Count == 0) return;
            week = InitialRemoteWeek(week, LocalNow(), targets);
            remoteFocusDone.Add(Wid);
        }
    }
}
