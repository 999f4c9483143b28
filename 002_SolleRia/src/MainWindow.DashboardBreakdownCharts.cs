/*
 * Builds the dashboard cards that break reports down: a weekday-by-hour heatmap of fetched
 * comments, top-five breakdown bars, audience age columns and a placeholder card for any report
 * with no data. The heatmap reads the workspace time zone, passes comments and sources to
 * DashboardCommentBins, and then colours a 7×6 grid from the counts. Each card reads the same
 * filters, dashboardPlatform and dashboardDays, so cards that are built together match.
 * dashboardPreviousHeat carries heat colours from one build to the next so that changed cells can
 * animate. The trend canvas keeps its hover and keyboard state in its Tag as a
 * DashboardTrendInteraction, and InitializeDashboardTrendInteraction must run before the show and
 * hide helpers can do anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds the placeholder card. While dashboardLoading is set, the caller's reason is
        /// replaced by a loading message, so a card that is only waiting does not claim that data
        /// is missing.
        /// </summary>
        private UIElement DashboardUnavailable(string title, string subtitle, string reason)
        {
            var stack = Stack(Text(title, 13, Ink, true), Text(subtitle, AccountBodySize, Muted), new Border { Height = 12 }, Text(dashboardLoading ? "Loading reports…" : "Not available yet", 12, Ink), new Border { Height = 7 }, Text(dashboardLoading ? "Waiting for the selected report. Available data will appear as it returns." : reason, 12, Muted));
            return stack;
        }
        private UIElement DashboardCommentHeatmap()
        {
            // Demo mode never builds a heatmap, because no sample timestamps are made up for it.
            if (demo)
            {
                return DashboardUnavailable("When comments peak",
                    "Comment activity by day and hour",
                    "Connect a real account to see fetched comment activity. No sample timestamps are generated.");
            }
            var inbox = dashboardInbox;
            if (inbox == null)
            {
                return DashboardUnavailable("When comments peak", "Comment activity", "Refresh Supporters to read available comments.");
            }
            TimeZoneInfo zone;
            // FindSystemTimeZoneById throws when the stored id is unknown, invalid or null. The
            // bare catch turns any of these into a card that points to Settings instead of a
            // crash.
            try { zone = TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId); }
            catch { return DashboardUnavailable("When comments peak", "Time zone needs attention", "Choose a valid workspace time zone in Settings before grouping comment times."); }
            int sampleCount;
            var bins = DashboardCommentBins(inbox.Comments, dashboardData.Sources, Wid, dashboardPlatform, dashboardDays, DateTime.UtcNow, zone, out sampleCount);
            // A zero count covers both an empty inbox and comments that were all filtered out by
            // account, date or timestamp.
            if (sampleCount == 0)
            {
                return DashboardUnavailable("When comments peak", FriendlyZone() + " · Last " + dashboardDays + " days",
                    "No fetched comments with timestamps match these accounts and dates. Refresh Supporters to read available comments.");
            }
            // maximum starts at 1 so the strength division below never divides by zero. The strict
            // comparison keeps the first cell that reaches the top count, in Monday-to-Sunday and
            // bucket order. For example, if Tuesday bucket 1 and Friday bucket 3 both hold 4,
            // Tuesday wins.
            int maximum = 1, bestDay = 0, bestBucket = 0;
            for (int weekday = 0; weekday < 7; weekday++)
                for (int bucket = 0; bucket < 6; bucket++)
                    if (bins[weekday, bucket] > maximum) { maximum = bins[weekday, bucket]; bestDay = weekday; bestBucket = bucket; }
            // If every non-empty cell holds exactly 1, the first scan never moves the peak. This
            // scan runs backwards and assigns each positive cell, so the last assignment is the
            // earliest non-empty cell in forward order. For example, ones at Tuesday bucket 2 and
            // Friday bucket 0 end on Tuesday bucket 2.
            if (maximum == 1)
                for (int weekday = 6; weekday >= 0; weekday--)
                    for (int bucket = 5; bucket >= 0; bucket--)
                        if (bins[weekday, bucket] > 0) { bestDay = weekday; bestBucket = bucket; }
            var stack = Stack(Text("When comments peak", 13, Ink, true), Text(FriendlyZone() + " · Last " + dashboardDays + " days", AccountBodySize, Muted));
            var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            // Column 0 holds the one-letter day labels. Columns 1 to 6 are the six four-hour
            // buckets, and row 7 under the seven weekday rows holds the time axis.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            for (int bucket = 0; bucket < 6; bucket++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int row = 0; row < 8; row++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            string[] days = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
            // Empty cells blend into the theme's SurfaceAlt colour. Gray is used when that
            // resource is not a SolidColorBrush.
            var background = AppearancePreferences.Brush("SurfaceAlt") as SolidColorBrush;
            Color low = background == null ? Colors.Gray : background.Color;
            Color green = Color.FromRgb(142, 188, 72);
            for (int weekday = 0; weekday < 7; weekday++)
            {
                TextBlock label = Text(days[weekday].Substring(0, 1), AccountBodySize, Muted);
                Grid.SetRow(label, weekday); grid.Children.Add(label);
                for (int bucket = 0; bucket < 6; bucket++)
                {
                    // An empty cell stays at the background colour. Any non-zero count maps into
                    // 0.22 to 1, so a single comment still shows. For example, with a maximum of
                    // 10, a count of 5 gives 0.22 + 0.78 × 0.5 = 0.61.
                    double strength = bins[weekday, bucket] == 0 ? 0 : 0.22 + 0.78 * bins[weekday, bucket] / maximum;
                    // Each channel is a linear blend from the background colour to green, and the
                    // byte cast truncates the fraction.
                    var cellColor = Color.FromRgb(
                        (byte)(low.R + (green.R - low.R) * strength),
                        (byte)(low.G + (green.G - low.G) * strength),
                        (byte)(low.B + (green.B - low.B) * strength));
                    var cellBrush = new SolidColorBrush(cellColor);
                    // The key holds the workspace, platform and day range as well as the cell. A
                    // colour is therefore only animated against the same cell of the same view,
                    // never against a cell from another filter.
                    string cellKey = Wid + "|" + dashboardPlatform + "|" + dashboardDays + "|" + weekday + "|" + bucket;
                    Color previousColor;
                    // The fade runs only when animation is on, the cell was drawn before and its
                    // colour changed. The current colour is stored in either case, so the next
                    // build compares against it.
                    if (DashboardAnimate && dashboardPreviousHeat.TryGetValue(cellKey, out previousColor) && previousColor != cellColor)
                        cellBrush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(previousColor, cellColor, TimeSpan.FromMilliseconds(650)));
                    dashboardPreviousHeat[cellKey] = cellColor;
                    // Each bucket covers four hours. For example, bucket 2 gives "08:00–11:59".
                    string tip = days[weekday] + " · " + (bucket * 4).ToString("00") + ":00–" + (bucket * 4 + 3).ToString("00") + ":59 · " + bins[weekday, bucket] + " fetched comments · " + FriendlyZone();
                    var cell = new Border { Background = cellBrush, CornerRadius = new CornerRadius(3), Margin = new Thickness(2), ToolTip = tip };
                    AutomationProperties.SetName(cell, tip);
                    DashboardHover(cell);
                    Grid.SetRow(cell, weekday); Grid.SetColumn(cell, bucket + 1); grid.Children.Add(cell);
                }
            }
            // hour is a bucket index here, not an hour. Buckets 0, 2 and 4 start at 0:00, 8:00 and
            // 16:00, which match the labels. Each label spans two bucket columns and is offset by
            // one past the day-label column.
            foreach (int hour in new[] { 0, 2, 4 })
            {
                var label = Text(hour == 0 ? "12 AM" : hour == 2 ? "8 AM" : "4 PM", AccountBodySize, Muted);
                Grid.SetColumn(label, hour + 1); Grid.SetColumnSpan(label, 2); Grid.SetRow(label, 7); grid.Children.Add(label);
            }
            stack.Children.Add(grid);
            stack.Children.Add(Text("Sample peak · " + days[bestDay] + " " + (bestBucket * 4).ToString("00") + ":00–" + (bestBucket * 4 + 3).ToString("00") + ":59", AccountBodySize, Ink));
            stack.Children.Add(Text(sampleCount.ToString("N0") + " fetched comments · Partial coverage", AccountBodySize, Muted));
            stack.Children.Add(Text("Completed platform reporting days · Cached comment sample, not total audience activity. Lower intensity → higher intensity.", AccountBodySize, Muted));
            return stack;
        }

        /// <summary>
        /// Counts unique, dated comments by local weekday (Monday = 0) and four-hour bucket. Only
        /// comments from accounts of the given workspace are counted, and only from the given
        /// platform unless platform is "All". Only completed platform reporting days within the
        /// last days are counted. sampleCount is the total placed in bins.
        /// </summary>
        internal static int[,] DashboardCommentBins(IEnumerable<SupporterComment> comments, IEnumerable<AnalyticsSourceData> sources, string workspace, string platform, int days, DateTime utcNow, TimeZoneInfo zone, out int sampleCount)
        {
            var bins = new int[7, 6];
            sampleCount = 0;
            // Accounts are matched on a "platform|accountId" key, so one account id on two
            // platforms stays separate.
            var identities = new HashSet<string>(sources.Where(source => (platform == "All" || source.Platform == platform) && source.WorkspaceId == workspace).Select(source => source.Platform + "|" + source.AccountId));
            // Comments fetched more than once collapse to their first copy. The key joins
            // platform, post, id, parent, exact ticks and normalised text, and any null id becomes
            // an empty part.
            foreach (var comment in comments.Where(item => identities.Contains(item.Platform + "|" + item.Account)).GroupBy(item => item.Platform + "|" + (item.PostId ?? "") + "|" + (item.Id ?? "") + "|" + (item.ParentCommentId ?? "") + "|" + item.CreatedUtc.Ticks + "|" + OverviewBadgeReport.Normalize(item.Text)).Select(item => item.First()))
            {
                // DateTime.MinValue is treated as a missing timestamp, and times after utcNow are
                // skipped, so neither lands in a bucket.
                if (comment.CreatedUtc == DateTime.MinValue || comment.CreatedUtc > utcNow) continue;
                // SpecifyKind marks the stored value as UTC before converting. ConvertTimeFromUtc
                // rejects values whose Kind is Local.
                var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(comment.CreatedUtc, DateTimeKind.Utc), zone);
                var reportDay = AnalyticsData.ReportingToday(comment.Platform, comment.CreatedUtc);
                var currentReportDay = AnalyticsData.ReportingToday(comment.Platform, utcNow);
                // The window is measured in the platform's reporting days, not in the workspace
                // zone. The current reporting day is left out because it is not complete, and days
                // below 1 count as 1. For example, with days = 7 and current day D, days D−7
                // through D−1 are kept.
                if (reportDay < currentReportDay.AddDays(-Math.Max(1, days)) || reportDay >= currentReportDay) continue;
                // DayOfWeek counts Sunday as 0. Adding 6 modulo 7 moves Monday to 0 and Sunday to
                // 6. Hour / 4 yields buckets 0 to 5.
                bins[((int)local.DayOfWeek + 6) % 7, local.Hour / 4]++;
                sampleCount++;
            }
            return bins;
        }

        private UIElement DashboardBreakdowns(string title, string subtitle, IEnumerable<AnalyticsBreakdown> source)
        {
            // Keeps at most the five largest values for the selected platform. Ties keep their
            // source order, because OrderByDescending is stable.
            var rows = source.Where(p => dashboardPlatform == "All" || p.Platform == dashboardPlatform).OrderByDescending(p => p.Value).Take(5).ToList();
            if (rows.Count == 0) return DashboardUnavailable(title, subtitle, "This report has not been returned for the selected account. Missing information is not estimated.");
            var stack = Stack(Text(title, 13, Ink, true), Text("Last " + dashboardDays + " days requested · " + string.Join(", ", rows.Select(r => r.Platform).Distinct()), AccountBodySize, Muted));
            // Bars are scaled against the largest row, but never against less than 1. For example,
            // a largest value of 0.4 fills only 40% of its bar.
            double maximum = Math.Max(1, rows.Max(r => r.Value));
            foreach (var item in rows)
            {
                var label = DashboardRegionName(item.Label);
                string tip = label + " · " + item.Platform + " · " + item.Value.ToString("N0") + " " + item.Unit + " · Last " + dashboardDays + " days requested";
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 3), ToolTip = tip };
                // Units named "percent" get a % sign, and any other unit is written after a space.
                // The value is rounded to one decimal place here, while the tooltip uses a grouped
                // whole number.
                var number = Text(item.Value.ToString("0.#") + (item.Unit == "percent" ? "%" : " " + item.Unit), AccountBodySize, Ink);
                DockPanel.SetDock(number, Dock.Right); row.Children.Add(number);
                var coarseLabel = Text(label, 12, Ink);
                coarseLabel.TextWrapping = TextWrapping.NoWrap;
                coarseLabel.TextTrimming = TextTrimming.CharacterEllipsis;
                row.Children.Add(coarseLabel); DashboardHover(row); stack.Children.Add(row);
                var bar = new Grid { Height = 6, Background = AppearancePreferences.Brush("SurfaceAlt"), ToolTip = tip };
                DashboardHover(bar); DashboardBarHover(bar, bar, false, false); AutomationProperties.SetName(bar, tip);
                // The two star columns split the bar in proportion to value over maximum. For
                // example, 30 of 120 gives weights 0.25 and 0.75. The 0.001 floor keeps each
                // weight positive.
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, item.Value / maximum), GridUnitType.Star) });
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, 1 - item.Value / maximum), GridUnitType.Star) });
                bar.Children.Add(new Border { Background = DashboardSeriesBrush(item.Platform), CornerRadius = new CornerRadius(3) });
                stack.Children.Add(bar);
            }
            return stack;
        }
        internal static string DashboardRegionName(string code)
        {
            // "ZZ" and blank codes are shown as unknown. RegionInfo throws ArgumentException for
            // codes it does not recognise, and in that case the raw code is shown.
            if (string.IsNullOrWhiteSpace(code) || code == "ZZ") return "Unknown region";
            try { return new RegionInfo(code).EnglishName; }
            catch (ArgumentException) { return code; }
        }
        private UIElement DashboardAudience(IEnumerable<AnalyticsBreakdown> source = null)
        {
            // Without an explicit source, the dashboard's audience report is used, filtered to the
            // selected platform.
            var rows = (source ?? dashboardData.Audience).Where(p => dashboardPlatform == "All" || p.Platform == dashboardPlatform).ToList();
            if (rows.Count == 0) return DashboardUnavailable("Audience", "Age and demographics", "No audience report is available for this account yet.");
            var stack = Stack(Text("Audience", 13, Ink, true), Text("Last " + dashboardDays + " days requested · YouTube", AccountBodySize, Muted));
            // The text before the first "·" becomes a column, and columns are sorted by that text
            // with the values summed. "age" is then removed and "65-" becomes "65+". For example,
            // a label "age18-24 · female" goes to the column "18-24".
            var axes = rows.GroupBy(r => r.Label.Split('·')[0].Trim()).OrderBy(g => g.Key).Select(g => new { Label = g.Key.Replace("age", "").Replace("65-", "65+"), Value = g.Sum(r => r.Value) }).ToList();
            // rows is non-empty at this point, so axes has at least one entry. Max is safe, and
            // the column count is at least 1.
            var plot = new UniformGrid { Columns = Math.Max(1, axes.Count), Height = 140, Margin = new Thickness(0, 10, 0, 0) };
            double maximum = Math.Max(1, axes.Max(a => a.Value));
            foreach (var item in axes)
            {
                string tip = item.Label + " years · " + item.Value.ToString("0.##") + "% of reported viewers · YouTube · Last " + dashboardDays + " days requested";
                var group = new Grid { Margin = new Thickness(3, 0, 3, 0), Background = Brushes.Transparent, ToolTip = tip };
                AutomationProperties.SetName(group, (string)group.ToolTip); DashboardHover(group);
                group.RowDefinitions.Add(new RowDefinition()); group.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Bars top out at 112 of the 140-pixel plot height, which leaves room for the
                // label row below. Each bar is scaled to the largest summed column.
                var bar = new Border { Height = 112 * item.Value / maximum, Background = Hex("#8EBC45"), CornerRadius = new CornerRadius(3, 3, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
                DashboardBarHover(group, bar, true, false); group.Children.Add(bar);
                var label = Text(item.Label, AccountBodySize, Muted); label.TextAlignment = TextAlignment.Center; label.Margin = new Thickness(0, 5, 0, 0);
                Grid.SetRow(label, 1); group.Children.Add(label); plot.Children.Add(group);
            }
            stack.Children.Add(plot);
            // The text after the first "·" is summed into a caption line. Labels with no "·" are
            // grouped as "Unknown".
            var labels = rows.GroupBy(r => r.Label.Contains("·") ? r.Label.Split('·')[1].Trim() : "Unknown").Select(g => g.Key + " " + g.Sum(r => r.Value).ToString("0.#") + "%");
            stack.Children.Add(Text(string.Join(" · ", labels), AccountBodySize, Muted));
            return stack;
        }
        /// <summary>
        /// Finds the index by a linear scan of absolute distance in seconds. A null or empty list
        /// yields −1. The strict comparison keeps the earlier index when two dates are equally
        /// near.
        /// </summary>
        internal static int DashboardNearestDate(IList<DateTime> dates, DateTime target)
        {
            if (dates == null || dates.Count == 0) return -1;
            int bestIndex = 0; double best = Math.Abs((dates[0] - target).TotalSeconds);
            for (int index = 1; index < dates.Count; index++)
            {
                double distance = Math.Abs((dates[index] - target).TotalSeconds);
                if (distance < best) { best = distance; bestIndex = index; }
            }
            return bestIndex;
        }

        private void DashboardBarHover(FrameworkElement target, FrameworkElement bar, bool vertical, bool selected)
        {
            // Vertical bars widen along X and horizontal bars thicken along Y. A selected bar
            // starts and stays enlarged whether or not it is hovered.
            var scale = new ScaleTransform(vertical && selected ? 1.12 : 1, !vertical && selected ? 1.45 : 1);
            // For vertical bars the origin sits at the bottom, so they widen on their baseline
            // instead of lifting off it.
            bar.RenderTransform = scale; bar.RenderTransformOrigin = new Point(.5, vertical ? 1 : .5);
            Action<bool> change = hover =>
            {
                double value = hover || selected ? (vertical ? 1.12 : 1.45) : 1;
                DependencyProperty property = vertical ? ScaleTransform.ScaleXProperty : ScaleTransform.ScaleYProperty;
                // Without animation, any running animation is cleared first. An active animation
                // would otherwise keep overriding the value set directly.
                if (DashboardAnimate) scale.BeginAnimation(property, new DoubleAnimation(value, TimeSpan.FromMilliseconds(130)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
                else { scale.BeginAnimation(property, null); scale.SetValue(property, value); }
            };
            target.MouseEnter += delegate { change(true); }; target.MouseLeave += delegate { change(false); };
            // Losing keyboard focus only shrinks the bar if the pointer has also left, so a
            // hovered bar stays enlarged.
            target.GotKeyboardFocus += delegate { change(true); }; target.LostKeyboardFocus += delegate { change(target.IsMouseOver); };
        }
        private void DashboardHover(FrameworkElement target)
        {
            // Builds a themed tooltip template, a rounded bordered box around a ContentPresenter
            // bound to the tooltip's content.
            var template = new ControlTemplate(typeof(ToolTip));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, AppearancePreferences.Brush("Surface"));
            border.SetValue(Border.BorderBrushProperty, AppearancePreferences.Brush("Border"));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.PaddingProperty, new Thickness(10, 7, 10, 7));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
            border.AppendChild(presenter);
            template.VisualTree = border;
            var style = new Style(typeof(ToolTip));
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
            // The style is stored under the ToolTip type in the target's resources. It therefore
            // applies implicitly to tooltips of the target and of elements inside it, so the
            // target's children pick up the theme as well.
            target.Resources[typeof(ToolTip)] = style;
            // Tooltips open after 80 ms, switch between elements at once and stay open for up to
            // 30 seconds.
            ToolTipService.SetInitialShowDelay(target, 80); ToolTipService.SetBetweenShowDelay(target, 0); ToolTipService.SetShowDuration(target, 30000);
        }
        private void InitializeDashboardTrendInteraction(Canvas canvas)
        {
            // The Tag check makes setup idempotent. Calling this again on a canvas that is already
            // set up adds no second set of handlers, and the existing state is kept.
            if (canvas.Tag is DashboardTrendInteraction) return;
            canvas.Tag = new DashboardTrendInteraction();
            canvas.Cursor = Cursors.Cross;
            AutomationProperties.SetName(canvas, "Views over time. Hover for exact reported values, or focus and use Left and Right arrow keys.");
            canvas.MouseMove += delegate(object sender, MouseEventArgs e)
            {
                var view = (DashboardTrendInteraction)canvas.Tag;
                double x = e.GetPosition(canvas).X;
                if (view.Dates.Count == 0 || x < view.Left) { HideDashboardTrendSelection(canvas); return; }
                // The pointer's x is mapped to a fraction of the plot area right of view.Left,
                // clamped to 0 to 1, and then to a time between Start and End. For example, with
                // Left 40, width 440 and x 240, the fraction is 0.5, which selects the date
                // nearest the midpoint.
                double fraction = Math.Max(0, Math.Min(1, (x - view.Left) / Math.Max(1, canvas.ActualWidth - view.Left)));
                ShowDashboardTrendSelection(canvas, DashboardNearestDate(view.Dates, view.Start.AddSeconds((view.End - view.Start).TotalSeconds * fraction)));
            };
            canvas.MouseLeave += delegate { HideDashboardTrendSelection(canvas); };
            // Clicking gives the canvas keyboard focus, so the arrow keys then move the selection.
            canvas.MouseLeftButtonDown += delegate { canvas.Focus(); };
            // With no point selected yet, focus shows the last date.
            canvas.GotKeyboardFocus += delegate { var view = (DashboardTrendInteraction)canvas.Tag; ShowDashboardTrendSelection(canvas, view.Selected < 0 ? view.Dates.Count - 1 : view.Selected); };
            canvas.LostKeyboardFocus += delegate { if (!canvas.IsMouseOver) HideDashboardTrendSelection(canvas); };
            canvas.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                var view = (DashboardTrendInteraction)canvas.Tag;
                // Escape only hides the selection and is handled even when there are no dates.
                if (e.Key == Key.Escape) { HideDashboardTrendSelection(canvas); e.Handled = true; return; }
                if (view.Dates.Count == 0) return;
                // Keys step from the current selection, or from the last point when nothing is
                // selected. The result is clamped, so Left at index 0 stays at 0. Unrelated keys
                // return before Handled is set, so they are left to other handlers.
                int current = view.Selected < 0 ? view.Dates.Count - 1 : view.Selected;
                if (e.Key == Key.Left) current--;
                else if (e.Key == Key.Right) current++;
                else if (e.Key == Key.Home) current = 0;
                else if (e.Key == Key.End) current = view.Dates.Count - 1;
                else return;
                e.Handled = true; ShowDashboardTrendSelection(canvas, Math.Max(0, Math.Min(view.Dates.Count - 1, current)));
            };
        }
        private void HideDashboardTrendSelection(Canvas canvas)
        {
            // Does nothing on a canvas that was never set up. Otherwise it collapses the
            // crosshair, callout and markers while leaving Selected as it is.
            var view = canvas.Tag as DashboardTrendInteraction;
            if (view == null) return;
            if (view.Crosshair != null) view.Crosshair.Visibility = Visibility.Collapsed;
            if (view.Callout != null) view.Callout.Visibility = Visibility.Collapsed;
            foreach (var marker in view.Markers) marker.Visibility = Visibility.Collapsed;
        }
    }
}
