/*
 * Builds the Analytics dashboard page and looks up cached studio period reports for each platform.
 * AnalyticsDashboard resets the shared dashboard fields and seeds one source entry per platform.
 * It then builds a static header (range picker, refresh and auto-refresh buttons, platform
 * filters, status line) above an empty body panel and draws at once. Loading starts only when that
 * body panel is loaded, and only outside demo mode. CurrentStudioPeriod hands back a cached report
 * only if its key matches the workspace, platform, day range and calendar generation, the report
 * fits the range now, and its owner matches the connected account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace SolleRia
{
    public partial class MainWindow
    {
    /// <summary>
    /// Joins the four parts with "|", e.g. workspace "w1", "YouTube", 28 days, generation 5 gives
    /// "w1|YouTube|28|5". Because the generation is part of the key, entries cached under an older
    /// generation are simply not found.
    /// </summary>
    private static string PeriodKey(string w, string p, int days, long gen) { return w + "|" + p + "|" + days + "|" + gen; }
    /// <summary>
    /// Each platform gets its own store directory under the "studio-period-analytics" folder of the
    /// data directory.
    /// </summary>
    private static AnalyticsReportStore PeriodStore(string platform) { return new AnalyticsReportStore(System.IO.Path.Combine(Store.DataDirectory, "studio-period-analytics", platform)); }
    /// <summary>
    /// Returns null rather than a stale or mismatched report, so callers treat null as "no usable
    /// period data".
    /// </summary>
    private StudioPeriodReport CurrentStudioPeriod(string platform)
    {
        if (demo || string.IsNullOrWhiteSpace(Wid)) return null;
        // Instagram reads the Facebook calendar generation through ProviderProfile; a generation
        // of 0 counts as no calendar data yet.
        long gen = StudioCalendarCache.Generation(Wid, ProviderProfile(platform)); if (gen == 0) return null;
        StudioPeriodReport report;
        // A cached report must also fit the current day range at the current UTC time, not just
        // match the key.
        if (!studioPeriods.TryGetValue(PeriodKey(Wid, platform, dashboardDays, gen), out report) || !report.Fits(dashboardDays, DateTime.UtcNow)) return null;
        var src = dashboardData == null ? null : dashboardData.Sources.FirstOrDefault(s => s.Platform == platform);
        // The account check is skipped for TikTok and for sources that are absent or not
        // connected; otherwise the source's account id must equal the report owner, ignoring case.
        if (platform != "TikTok" && src != null && src.Connected && !string.Equals(src.AccountId, report.Owner, StringComparison.OrdinalIgnoreCase)) return null;
        var studio = dashboardData == null ? null : dashboardData.Studio.FirstOrDefault(s => s.Platform == platform);
        // A studio entry for the platform, when present, must name the same owner too.
        if (studio != null && !string.Equals(studio.Account, report.Owner, StringComparison.OrdinalIgnoreCase)) return null;
        return report;
    }

    /// <summary>
    /// Runs only on the Analytics page outside demo mode, and requests YouTube, TikTok and Facebook
    /// reports; Instagram is not requested here.
    /// </summary>
    private void StartStudioPeriodReports(bool force)
    {
        if (demo || page != "Analytics") return;
        foreach (string p in new[] { "YouTube", "TikTok", "Facebook" })
            LoadStudioPeriodReports(Wid, p, dashboardDays, force);
    }
    /// <summary>
    /// Hidden rather than Collapsed, so the indicator keeps its layout space whether or not it
    /// shows.
    /// </summary>
    private void UpdateDashboardChartProgress()
    {
        if (dashboardChartProgress != null)
            dashboardChartProgress.Visibility = dashboardLoading || dashboardRefreshing ? Visibility.Visible : Visibility.Hidden;
    }

    private void AnalyticsDashboard()
    {
        // Stops any running dashboard work before the shared fields below are reset.
        StopAnalyticsDashboard();
        // The previous points, bars and heat values are kept across reopens within one workspace
        // and cleared only when the workspace changes.
        if (dashboardWorkspace != Wid) { dashboardPreviousPoints.Clear(); dashboardPreviousBars.Clear(); dashboardPreviousHeat.Clear(); dashboardWorkspace = Wid; }
        // Demo mode never loads, so the loading flag stays false there.
        SetProcessingFlag(ref dashboardLoading, !demo);
        dashboardInbox = null;
        dashboardData = new AnalyticsDashboardData { WorkspaceId = Wid };
        string[] keys = { "YouTube", "Instagram", "TikTok", "Facebook" };
        for (int i = 0; i < keys.Length; i++)
        {
            string p = keys[i];
            // Every platform starts with a placeholder status that the load later replaces.
            dashboardData.Sources.Add(new AnalyticsSourceData { Platform = p, Status = demo ? "Account data unavailable in demonstration mode" : "Loading account data" });
        }
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        // Maps the stored range to an index: 7 gives 0, 90 gives 2, and any other value, 28
        // included, shows "Last 28 days".
        var range = new ComboBox { ItemsSource = new[] { "Last 7 days", "Last 28 days", "Last 90 days" }, SelectedIndex = dashboardDays == 7 ? 0 : dashboardDays == 90 ? 2 : 1, MinWidth = 140, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(range, Dock.Right); header.Children.Add(range);
        // First throws if the current workspace id is missing from the saved workspaces.
        header.Children.Add(Stack(Text("MIDNIGHT / " + CalendarWorkspaceName(state.Workspaces.First(w => w.Id == Wid)).ToUpperInvariant(), 11, Muted), Text("Your audience, in focus.", 28, Ink, true)));
        content.Children.Add(header);
        // Refresh controls, filter chips, and status are static so the
        // charts and tables below can be repainted without discarding them.
        var headerBody = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var headerActions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // Clicks are ignored while a load or refresh is already running.
        headerActions.Children.Add(Button("Refresh", () => { if (dashboardLoading || dashboardRefreshing) return; RefreshAnalyticsDashboard(true, true, null); }));
        // Toggling auto-refresh rebuilds the whole dashboard so the button label and schedule
        // match the new setting.
        var autoBar = Button(dashboardAutoRefresh ? "Auto-refresh on" : "Auto-refresh off", () => { dashboardAutoRefresh = !dashboardAutoRefresh; AnalyticsDashboardReopen(); }, dashboardAutoRefresh);
        autoBar.ToolTip = "Check for updated historical reports every minute while this view is visible.";
        headerActions.Children.Add(autoBar);
        DockPanel.SetDock(headerActions, Dock.Right); headerBody.Children.Add(headerActions);
        var filters = new WrapPanel();
        dashboardPlatformButtons.Clear();
        foreach (string platform in new[] { "All", "YouTube", "Instagram", "TikTok", "Facebook" })
        {
            // Copies the loop variable so each button's click handler selects its own platform.
            string selected = platform; var button = Button(platform == "All" ? "All platforms" : platform, () => SelectDashboardPlatform(selected), platform == dashboardPlatform);
            if (platform != "All")
            {
                var native = new StackPanel { Orientation = Orientation.Horizontal };
                var chip = PlatformChip(platform, null); chip.Margin = new Thickness(0, 0, 6, 0); native.Children.Add(chip);
                native.Children.Add(Text(platform, 12, Ink));
                button.Content = native;
            }
            button.Margin = new Thickness(0, 0, 8, 6);
            // The dictionary is cleared above and refilled here, so it always holds the buttons of
            // the current page only.
            dashboardPlatformButtons[platform] = button; filters.Children.Add(button);
        }
        headerBody.Children.Add(filters);
        dashboardStatus = Text("", 11, Muted);
        dashboardAccess = new StackPanel();
        content.Children.Add(DashboardCard(Stack(headerBody, dashboardStatus, dashboardAccess)));
        dashboardBody = new StackPanel();
        content.Children.Add(dashboardBody);
        // Maps the index back to days (0 to 7, 2 to 90, anything else to 28). Only the previous
        // points are cleared before the rebuild; bars and heat are kept.
        range.SelectionChanged += (_, __) => { dashboardDays = range.SelectedIndex == 0 ? 7 : range.SelectedIndex == 2 ? 90 : 28; dashboardPreviousPoints.Clear(); AnalyticsDashboardReopen(); };
        var host = dashboardBody;
        // A rebuilt page replaces dashboardBody, so an old panel unloading later does not stop the
        // newer dashboard.
        host.Unloaded += (_, __) => { if (dashboardBody == host) StopAnalyticsDashboard(); };
        host.Loaded += (_, __) =>
        {
            // The same identity check keeps a replaced panel from starting a load.
            if (dashboardBody != host || demo) return;
            StartStudioCalendarReads(false);
            LoadAnalyticsDashboard(host);
        };
        // Draws right away from the seeded placeholder sources, before any data arrives.
        DrawAnalyticsDashboard();
    }

    /// <summary>
    /// Instagram uses the Facebook profile; every other provider name passes through unchanged.
    /// </summary>
    private static string ProviderProfile(string provider) { return provider == "Instagram" ? "Facebook" : provider; }
    }
}
