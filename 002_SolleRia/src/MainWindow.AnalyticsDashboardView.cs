/*
 * Rebuilds the analytics dashboard body from scratch on every call, using the shared
 * dashboardData, the selected platform filter in dashboardPlatform and the loading and refreshing
 * flags. When nothing at all has been reported, it shows one connect-an-account card and stops.
 * Otherwise it stacks a metric card, a row with the views trend chart and per-platform bars, an
 * optional Studio summary card, a row of comment heatmap and audience cards, and a view-controls
 * card. Per-platform numbers come from PeriodValue over the period list that DashboardPeriod
 * returns. The chart itself is drawn later by DrawDashboardTrend, once its canvas is loaded and
 * has a real size.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolleRia
{
    public partial class MainWindow
    {
        private void DrawAnalyticsDashboard()
        {
            // Calls made before the body panel exists or before data has arrived do nothing.
            if (dashboardBody == null || dashboardData == null) return;
            // Every card is recreated on each call, so all the state built below is rebuilt along
            // with it.
            dashboardBody.Children.Clear();
            // "All" keeps every source. Despite the name, this list also holds disconnected
            // sources, which later appear in the legend and bars as unavailable.
            var connected = dashboardData.Sources
                .Where(s => dashboardPlatform == "All" || s.Platform == dashboardPlatform).ToList();
            // Only used to choose the reporting period; sources count if they are connected or
            // have a current Studio period.
            var visibleSources = connected
                .Where(s => s.Connected || CurrentStudioPeriod(s.Platform) != null).ToList();
            // Runs before the empty-state check so the status text is current on both paths.
            UpdateDashboardStatus();
            // The empty state needs every condition to hold: at least one source, every source
            // disconnected with one of the two listed statuses, no load in progress, and no
            // Studio, daily, region, audience, history or inbox data. Any single piece of data
            // falls through to the full dashboard. An empty Sources list also falls through, and
            // then the dashboard shows empty values.
            if (dashboardData.Sources.Count > 0
                && dashboardData.Sources.All(s => !s.Connected && (s.Status == "Not connected" || (demo && s.Status == "Account data unavailable in demonstration mode")))
                && !dashboardLoading && !dashboardRefreshing
                && dashboardData.Studio.Count == 0
                && !connected.Any(s => CurrentStudioPeriod(s.Platform) != null)
                && dashboardData.Daily.Count == 0 && dashboardData.Regions.Count == 0
                && dashboardData.Audience.Count == 0 && dashboardData.History.Count == 0
                && !(dashboardInbox != null && dashboardInbox.Comments.Any()))
            {
                // The old progress panel went away with the cleared children, and this path builds
                // no chart, so the field is cleared rather than left pointing at a removed
                // element.
                dashboardChartProgress = null;
                var connect = Button(demo ? "View account connections" : "Connect an account", OpenAccountConnections, false, false);
                connect.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                connect.Margin = new Thickness(0, 10, 0, 0);
                dashboardBody.Children.Add(DashboardCard(Stack(
                    Text("Audience reports", 13, Ink, true),
                    Text("Connected platforms supply your views, interactions and audience breakdowns.", AccountBodySize, Muted, false),
                    connect)));
                return;
            }
            // The period is based on visibleSources, not on the filtered list, so disconnected
            // sources without a Studio period do not shape it.
            var period = DashboardPeriod(visibleSources);
            var studio = dashboardData.Studio
                .Where(s => dashboardPlatform == "All" || s.Platform == dashboardPlatform).ToList();
            Border studioCard = null;
            if (studio.Count > 0)
            {
                StackPanel studioStack = new StackPanel();
                studioStack.Children.Add(Text("Posts observed in Studio", 13, Ink, true));
                // Each summary becomes one line. A count pair is added only when its post count is
                // above zero, so a summary with no viewed posts omits views instead of showing
                // zero on zero posts.
                foreach (StudioAnalyticsSummary summary in studio)
                {
                    List<string> published = new List<string>();
                    published.Add(StudioCount(summary.Published, "published post") + " observed");
                    if (summary.ViewPosts > 0)
                        published.Add(StudioCount(summary.Views, "view") + " on " + StudioCount(summary.ViewPosts, "post"));
                    if (summary.LikePosts > 0)
                        published.Add(StudioCount(summary.Likes, "like") + " on " + StudioCount(summary.LikePosts, "post"));
                    if (summary.CommentPosts > 0)
                        published.Add(StudioCount(summary.Comments, "comment") + " on " + StudioCount(summary.CommentPosts, "post"));
                    studioStack.Children.Add(Text(summary.Platform + " · " + string.Join(" · ", published)
                        + " · Checked " + summary.ObservedUtc.ToLocalTime().ToString("MMM d, h:mm tt"), 12, Ink, false));
                }
                studioStack.Children.Add(Text("Lifetime totals for the posts MM could read.", AccountBodySize, Muted, false));
                studioCard = DashboardCard(studioStack);
            }
            // Maps are keyed by platform, so ToDictionary throws if two filtered sources share a
            // platform name. A null value means no report, which is kept apart from zero.
            var views = connected.ToDictionary(s => s.Platform,
                s => PeriodValue(s.Platform, period, r => r.Views, p => (long?)p.Views));
            var follows = connected.ToDictionary(s => s.Platform,
                s => PeriodValue(s.Platform, period, r => r.Followers, p => p.NewFollowers));
            var comments = connected.ToDictionary(s => s.Platform,
                s => PeriodValue(s.Platform, period, r => r.Comments, p => p.Comments));
            // Interactions are likes plus comments only when both are present. If either is
            // missing, the result is null rather than a partial sum.
            var interactions = connected.ToDictionary(s => s.Platform,
                s => PeriodValue(s.Platform, period, r => (r.Likes != null && r.Comments != null) ? (long?)(r.Likes.Value + r.Comments.Value) : null,
                    p => (p.Likes != null && p.Comments != null) ? (long?)(p.Likes.Value + p.Comments.Value) : null));

            // Starts at four columns and drops to two when the grid is narrower than 540. The
            // comparison avoids reassigning an unchanged value on every resize.
            var metrics = new UniformGrid { Columns = 4 };
            metrics.SizeChanged += (_, args) =>
            {
                int columns = metrics.ActualWidth < 540 ? 2 : 4;
                if (metrics.Columns != columns) metrics.Columns = columns;
            };
            var metricDefinitions = new[]
            {
                new { Title = "Video views", Values = views },
                new { Title = "New followers", Values = follows },
                new { Title = "Interactions", Values = interactions },
                new { Title = "Comments", Values = comments }
            };
            var metricValues = metricDefinitions
                .Select(metric => DashboardSum(metric.Values.Values)).ToArray();
            // Lists the platforms that returned a value. It shows "No report available" when every
            // value is null, which includes the case of no filtered sources, because All is true
            // on an empty set.
            var metricCoverage = metricDefinitions.Select(metric => metric.Values.Values.All(value => value == null)
                ? "No report available"
                : string.Join(", ", metric.Values.Where(value => value.Value != null).Select(value => value.Key))).ToArray();
            for (int index = 0; index < metricDefinitions.Length; index++)
            {
                var metric = metricDefinitions[index];
                var coverage = Text(metricCoverage[index], AccountBodySize, Muted, false);
                // A fixed minimum height keeps the metric columns aligned when one coverage line
                // is shorter than another.
                coverage.MinHeight = 28;
                var metricStack = Stack(
                    Text(metric.Title, 12, Muted, false),
                    Text(metricValues[index] == null && dashboardLoading ? "…" : DashboardNumber(metricValues[index]), 30, Ink, true),
                    coverage);
                metricStack.Margin = new Thickness(0, 0, 18, 0);
                metrics.Children.Add(metricStack);
            }
            dashboardBody.Children.Add(DashboardCard(Stack(
                metrics,
                Text("Totals include only reporting sources. Missing access is not counted as zero.", AccountBodySize, Muted, false))));

            var trendStack = new StackPanel();
            var trendHeader = new Grid { MinHeight = 38 };
            trendHeader.ColumnDefinitions.Add(new ColumnDefinition());
            // The fixed second column holds the chart progress panel next to the title.
            trendHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(142) });
            trendHeader.Children.Add(Stack(Text("Views over time", 13, Ink, true),
                Text("Daily views · Available reporting sources", AccountBodySize, Muted, false)));
            // Kept in a field so the progress display can be updated outside this method. Its
            // label is chosen once here, from dashboardLoading at build time.
            dashboardChartProgress = new StackPanel
            {
                Margin = new Thickness(12, 2, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            dashboardChartProgress.Children.Add(Text(dashboardLoading ? "Loading chart…" : "Updating chart…", 12, Muted, false));
            dashboardChartProgress.Children.Add(new ProgressBar
            {
                IsIndeterminate = true, Height = 3, Foreground = Lime,
                Background = AppearancePreferences.Brush("SurfaceAlt"), Margin = new Thickness(0, 5, 0, 0)
            });
            AutomationProperties.SetName(dashboardChartProgress, "Chart processing status");
            Grid.SetColumn(dashboardChartProgress, 1);
            trendHeader.Children.Add(dashboardChartProgress);
            trendStack.Children.Add(trendHeader);
            UpdateDashboardChartProgress();
            // Null when the content is not hosted in a ScrollViewer; the height logic below then
            // sticks to its starting height.
            var viewport = content.Parent as ScrollViewer;
            double startingHeight = DashboardTrendHeight(viewport);
            // Focus and the cross cursor serve the pointer and keyboard interaction that
            // InitializeDashboardTrendInteraction attaches.
            var canvas = new Canvas { Height = startingHeight, Margin = new Thickness(0, 8, 0, 0), ClipToBounds = true,
                Background = Brushes.Transparent, Focusable = true, Cursor = Cursors.Cross };
            InitializeDashboardTrendInteraction(canvas);
            trendStack.Children.Add(canvas);
            var legend = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // One legend entry per filtered source, coloured with the same DashboardSeriesBrush as
            // that platform's bar.
            foreach (var source in connected)
            {
                var item = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 15, 0) };
                item.Children.Add(new Border { Width = 12, Height = 3, Background = DashboardSeriesBrush(source.Platform),
                    Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                item.Children.Add(Text(source.Platform, AccountBodySize, Muted, false));
                legend.Children.Add(item);
            }
            trendStack.Children.Add(legend);
            // Captured per rebuild. Drawing is skipped until the canvas is loaded and has a
            // positive size, and it is also skipped when the size has not changed, so Loaded and
            // SizeChanged firing together draw only once.
            Size lastChartSize = Size.Empty;
            Action drawSizedChart = delegate
            {
                if (!canvas.IsLoaded || canvas.RenderSize == lastChartSize
                    || canvas.ActualWidth <= 0 || canvas.ActualHeight <= 0) return;
                lastChartSize = canvas.RenderSize;
                DrawDashboardTrend(canvas);
            };
            canvas.SizeChanged += (sender, args) => drawSizedChart();
            // Recomputes the chart height from the viewport. It is attached on Loaded and run once
            // right away with null arguments, which it ignores. It is detached on Unloaded, so a
            // canvas removed by a later rebuild no longer follows the viewport.
            SizeChangedEventHandler resizeChart = (sender, args) => canvas.Height = DashboardTrendHeight(viewport);
            canvas.Loaded += (sender, args) =>
            {
                if (viewport != null) { viewport.SizeChanged += resizeChart; resizeChart(null, null); }
                drawSizedChart();
            };
            canvas.Unloaded += (sender, args) =>
            {
                if (viewport != null) viewport.SizeChanged -= resizeChart;
            };
            var sourcesPanel = Stack(Text("Views by platform", 13, Ink, true),
                Text("Reported views · Last " + dashboardDays + " days", AccountBodySize, Muted, false));
            // The largest reported view count, floored at 1 to keep the division below from
            // hitting zero. For example, values of 0 and 250 give 250, and all-null values give 1
            // through DefaultIfEmpty.
            long maximumViews = Math.Max(1, connected
                .Select(s => views[s.Platform]).Where(v => v != null)
                .Select(v => v.Value).DefaultIfEmpty(1).Max());
            foreach (var source in connected)
            {
                var value = views[source.Platform];
                var row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
                var left = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                var platformChip = PlatformChip(source.Platform, null);
                platformChip.Margin = new Thickness(0, 0, 6, 0);
                left.Children.Add(platformChip);
                left.Children.Add(Text(source.Platform, 12, Ink, false));
                row.Children.Add(left);
                Canvas track = new Canvas { Height = 7, Background = AppearancePreferences.Brush("SurfaceAlt"),
                    Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, ClipToBounds = true };
                Grid.SetColumn(track, 1);
                row.Children.Add(track);
                string platformName = source.Platform;
                DashboardBarHover(row, track, false, dashboardPlatform == platformName);
                // With a maximum of 250, a platform reporting 125 gets 0.5. A null value gets 0,
                // which leaves the track empty.
                double proportion = value != null ? (double)value.Value / maximumViews : 0;
                // The bar is rebuilt on every track resize. A 200-pixel track at proportion 0.5
                // gives a 100-pixel bar.
                track.SizeChanged += (sender, args) =>
                {
                    track.Children.Clear();
                    double width = track.ActualWidth * proportion;
                    var run = new Border { Height = 7, Width = width,
                        Background = DashboardSeriesBrush(platformName), CornerRadius = new CornerRadius(3) };
                    track.Children.Add(run);
                    double previous;
                    // Animates over 650 ms from this platform's last stored width when
                    // DashboardAnimate allows it and the change exceeds 0.1 pixel. The first
                    // appearance has no stored width, so it does not animate. Storing the width
                    // afterwards makes the next rebuild or resize start from this one.
                    if (dashboardPreviousBars.TryGetValue(platformName, out previous) && DashboardAnimate
                        && Math.Abs(previous - width) > 0.1)
                        run.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(previous, width, TimeSpan.FromMilliseconds(650)));
                    dashboardPreviousBars[platformName] = width;
                };
                var number = Text(DashboardNumber(value), 12, Ink, false);
                number.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                Grid.SetColumn(number, 2);
                row.Children.Add(number);
                // The same text serves as the tooltip and as the accessible name of the row.
                string readout = platformName + " · "
                    + (value != null ? value.Value.ToString("N0") + " reported views in selected period"
                        : "Views unavailable") + ". Select to filter this dashboard.";
                DashboardHover(row);
                row.ToolTip = readout;
                // The selected platform's row keeps the highlight, and MouseLeave restores that
                // state rather than always clearing it.
                row.Background = dashboardPlatform == platformName ? AppearancePreferences.Brush("SurfaceAlt") : Brushes.Transparent;
                row.Cursor = Cursors.Hand;
                row.Focusable = true;
                AutomationProperties.SetName(row, readout);
                row.MouseEnter += (sender, args) => row.Background = AppearancePreferences.Brush("SurfaceAlt");
                row.MouseLeave += (sender, args) => row.Background = dashboardPlatform == platformName ? AppearancePreferences.Brush("SurfaceAlt") : Brushes.Transparent;
                // A click, Enter or Space selects this platform as the filter. Marking the key
                // handled stops it from being processed further.
                row.MouseLeftButtonUp += (sender, args) => SelectDashboardPlatform(platformName);
                row.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Return || e.Key == Key.Space) { e.Handled = true; SelectDashboardPlatform(platformName); }
                };
                sourcesPanel.Children.Add(row);
                // The note is chosen in order: reported value, not connected, still loading, then
                // history unavailable.
                sourcesPanel.Children.Add(Text(value != null ? "Daily report totals; reporting delays apply"
                    : (!source.Connected ? "Not connected" : (dashboardLoading ? "Loading daily reports…" : "Daily view history unavailable")), AccountBodySize, Muted, false));
            }
            // Per platform, counts distinct calendar dates out of dashboardDays and shows the
            // earliest and latest date. For example, a platform with 28 distinct dates in a 30-day
            // window reads "28/30 days returned".
            var allPeriodSources = period.GroupBy(p => p.Platform).Select(g => g.Key + " · "
                + g.Select(p => p.Date.Date).Distinct().Count() + "/" + dashboardDays + " days returned · "
                + g.Min(p => p.Date).ToString("MMM d") + "–" + g.Max(p => p.Date).ToString("MMM d")).ToList();
            // Counts stale period entries per platform. These mark values kept from an earlier
            // fetch after a refresh failed.
            var staleSources = period.Where(p => p.IsStale).GroupBy(p => p.Platform)
                .Select(g => g.Key + " (" + g.Count() + " days)").ToList();
            string staleNote = staleSources.Count == 0 ? ""
                : "Refresh failed for " + string.Join(", ", staleSources)
                    + ". Showing last received values. ";
            var acquisitionPeriods = connected
                .Select(s => CurrentStudioPeriod(s.Platform)).Where(r => r != null).ToList();
            // Shows the report status from the data unless some filtered source has a current
            // Studio period. In that case it lists each platform's Studio start and end instead.
            string acquisitionStatus = acquisitionPeriods.Count == 0
                ? dashboardData.ReportStatus
                : string.Join(" · ", acquisitionPeriods.Select(r => r.Platform
                    + " Studio " + r.Start + " to " + r.End));
            // The text is built in order: stale warning, per-platform coverage, then either the
            // fetching message or the acquisition status.
            var reportCoverage = Text(staleNote
                + (allPeriodSources.Count > 0 ? string.Join(" · ", allPeriodSources) + ". Reporting delays may leave recent days unreported. " : "")
                + (dashboardLoading ? "Fetching reports…" : acquisitionStatus), AccountBodySize, Muted, false);
            reportCoverage.Margin = new Thickness(0, 12, 0, 0);
            trendStack.Children.Add(reportCoverage);

            // The trend chart and the per-platform bars share one responsive row.
            dashboardBody.Children.Add(DashboardCardRow(700, 1.7, trendStack, sourcesPanel));
            if (studioCard != null) dashboardBody.Children.Add(studioCard);
            // The comment heatmap and two audience cards, one built with true and one with false,
            // share a second row.
            dashboardBody.Children.Add(DashboardCardRow(810, 1, DashboardCommentHeatmap(), StudioAudienceCard(true), StudioAudienceCard(false)));
            var viewControls = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Toggling only updates dashboardReducedMotion; this handler does not redraw anything
            // itself.
            var motion = new CheckBox { Content = "Reduce chart motion", IsChecked = dashboardReducedMotion,
                Foreground = Muted, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            motion.Checked += (sender, args) => dashboardReducedMotion = true;
            motion.Unchecked += (sender, args) => dashboardReducedMotion = false;
            DockPanel.SetDock(motion, Dock.Right);
            viewControls.Children.Add(motion);
            Button accountsLink = Button("Manage account connections", OpenAccountConnections, false, false);
            accountsLink.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            viewControls.Children.Add(accountsLink);
            dashboardBody.Children.Add(DashboardCard(viewControls));
        }
    }
}
