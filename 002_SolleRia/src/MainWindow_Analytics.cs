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
    /// The key includes the calendar generation, so reports cached under an older generation never
    /// match. For example, workspace "w1", YouTube, 28 days and generation 3 give
    /// "w1|YouTube|28|3".
    /// </summary>
    private static string PeriodKey(string w, string p, int days, long gen) { return w + "|" + p + "|" + days + "|" + gen; }
    private static AnalyticsReportStore PeriodStore(string platform) { return new AnalyticsReportStore(System.IO.Path.Combine(Store.DataDirectory, "studio-period-analytics", platform)); }
    /// <summary>
    /// Returns a cached report only when one exists for the current generation and range and still
    /// fits that range now. Its owner must also match the connected account (not checked for
    /// TikTok) and the Studio account. Otherwise the result is null.
    /// </summary>
    private StudioPeriodReport CurrentStudioPeriod(string platform)
    {
        if (demo || string.IsNullOrWhiteSpace(Wid)) return null;
        // Generation 0 means nothing has been loaded yet. Instagram resolves to the Facebook
        // generation through ProviderProfile.
        long gen = StudioCalendarCache.Generation(Wid, ProviderProfile(platform)); if (gen == 0) return null;
        StudioPeriodReport report;
        if (!studioPeriods.TryGetValue(PeriodKey(Wid, platform, dashboardDays, gen), out report) || !report.Fits(dashboardDays, DateTime.UtcNow)) return null;
        var src = dashboardData == null ? null : dashboardData.Sources.FirstOrDefault(s => s.Platform == platform);
        if (platform != "TikTok" && src != null && src.Connected && !string.Equals(src.AccountId, report.Owner, StringComparison.OrdinalIgnoreCase)) return null;
        var studio = dashboardData == null ? null : dashboardData.Studio.FirstOrDefault(s => s.Platform == platform);
        if (studio != null && !string.Equals(studio.Account, report.Owner, StringComparison.OrdinalIgnoreCase)) return null;
        return report;
    }

    /// <summary>
    /// Returns reports for every connected YouTube account id. On a paid plan with no connected
    /// account, ids stored in credentials are used instead. Throws when the browser session does
    /// not match or the Studio account cannot be identified.
    /// </summary>
    private async Task<List<StudioPeriodReport>> ReadYouTubeStudioPeriods(string w, int days, Func<bool> active)
    {
        var uri = new Uri("https://studio.youtube.com/");
        var domains = new[] { ".youtube.com", ".google.com", ".accounts.google.com" };
        return await WithStudioReportBrowser(w, "YouTube", async core =>
        {
            if (!YouTubeCalendarClient.CookiesLikelyForAccount(core, state, w)) { throw new OperationCanceledException("The built-in browser is not signed in to the connected Google account for this workspace."); }
            var owner = new TaskCompletionSource<string>(); var guard = new YouTubeOwnerGuard(core);
            EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs> complete = (_, __) => guard.Changed(CoreWebView2AccountReader.ChannelIdWithoutError());
            core.NavigationCompleted += complete; guard.Changed(CoreWebView2AccountReader.ChannelIdWithoutError());
            // The finally always unhooks the navigation handler and invalidates the guard, and
            // stops navigation when no owner was found.
            try
            {
                await core.Navigation(uri, owner);
                // Rechecks the channel id up to 60 times while no owner is known, stopping early
                // on cancellation.
                for (int i = 0; i < 60 && Wid == w && active() && string.IsNullOrEmpty(owner.Task.Result); i++) guard.Changed(CoreWebView2AccountReader.ChannelIdWithoutError());
                if (Wid != w || !active()) throw new OperationCanceledException("Studio analytics refresh was canceled.");
                if (string.IsNullOrEmpty(owner.Task.Result)) throw new InvalidOperationException("YouTube did not identify the Studio account.");
                var ids = state.Accounts.Where(a => string.Equals(a.Platform, "YouTube", StringComparison.OrdinalIgnoreCase) && a.Connected && !string.IsNullOrWhiteSpace(a.AccountId)).Select(a => a.AccountId).Distinct().ToList();
                if (ids.Count == 0 && state.Billing.IsPaid) ids = CredentialStore.Load(Wid).Tokens.Where(t => string.Equals(t.Platform, "YouTube", StringComparison.OrdinalIgnoreCase)).Select(t => t.AccountId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
                var returned = new List<StudioPeriodReport>();
                foreach (string id in ids)
                {
                    if (Wid != w || !active()) throw new OperationCanceledException("Studio analytics refresh was canceled.");
                    foreach (var report in await YouTubeStudioReport.Read(core, state, w, id, days, (a, b) => true, () => Wid == w && active()))
                    { report.ReceivedUtc = DateTime.UtcNow; returned.Add(report); }
                }
                return returned;
            }
            finally { try { core.NavigationCompleted -= complete; } catch (Exception) { } guard.Invalidate(); if (owner.Task.IsCompleted && string.IsNullOrEmpty(owner.Task.Result)) core.Stop(); }
        });
    }
    /// <summary>
    /// Starts one read per platform without awaiting. Each read decides for itself whether a
    /// refresh is due.
    /// </summary>
    private void StartStudioPeriodReports(bool force)
    {
        if (demo || page != "Analytics") return;
        foreach (string p in new[] { "YouTube", "TikTok", "Facebook" })
            LoadStudioPeriodReports(Wid, p, dashboardDays, force);
    }
    /// <summary>
    /// Hidden rather than Collapsed keeps the bar's layout space, so the charts don't shift when it
    /// appears.
    /// </summary>
    private void UpdateDashboardChartProgress()
    {
        if (dashboardChartProgress != null)
            dashboardChartProgress.Visibility = dashboardLoading || dashboardRefreshing ? Visibility.Visible : Visibility.Hidden;
    }

    private void AnalyticsDashboard()
    {
        StopAnalyticsDashboard();
        // Switching workspace drops the previous chart state.
        if (dashboardWorkspace != Wid) { dashboardPreviousPoints.Clear(); dashboardPreviousBars.Clear(); dashboardPreviousHeat.Clear(); dashboardWorkspace = Wid; }
        SetProcessingFlag(ref dashboardLoading, !demo);
        dashboardInbox = null;
        dashboardData = new AnalyticsDashboardData { WorkspaceId = Wid };
        string[] keys = { "YouTube", "Instagram", "TikTok", "Facebook" };
        for (int i = 0; i < keys.Length; i++)
        {
            string p = keys[i];
            dashboardData.Sources.Add(new AnalyticsSourceData { Platform = p, Status = demo ? "Account data unavailable in demonstration mode" : "Loading account data" });
        }
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        // Any days value other than 7 or 90 selects 28.
        var range = new ComboBox { ItemsSource = new[] { "Last 7 days", "Last 28 days", "Last 90 days" }, SelectedIndex = dashboardDays == 7 ? 0 : dashboardDays == 90 ? 2 : 1, MinWidth = 140, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(range, Dock.Right); header.Children.Add(range);
        header.Children.Add(Stack(Text("MIDNIGHT / " + CalendarWorkspaceName(state.Workspaces.First(w => w.Id == Wid)).ToUpperInvariant(), 11, Muted), Text("Your audience, in focus.", 28, Ink, true)));
        content.Children.Add(header);
        // Refresh controls, filter chips, and status are static so the
        // charts and tables below can be repainted without discarding them.
        var headerBody = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var headerActions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // Ignored while a load or refresh is already running.
        headerActions.Children.Add(Button("Refresh", () => { if (dashboardLoading || dashboardRefreshing) return; RefreshAnalyticsDashboard(true, true, null); }));
        var autoBar = Button(dashboardAutoRefresh ? "Auto-refresh on" : "Auto-refresh off", () => { dashboardAutoRefresh = !dashboardAutoRefresh; AnalyticsDashboardReopen(); }, dashboardAutoRefresh);
        autoBar.ToolTip = "Check for updated historical reports every minute while this view is visible.";
        headerActions.Children.Add(autoBar);
        DockPanel.SetDock(headerActions, Dock.Right); headerBody.Children.Add(headerActions);
        var filters = new WrapPanel();
        dashboardPlatformButtons.Clear();
        foreach (string platform in new[] { "All", "YouTube", "Instagram", "TikTok", "Facebook" })
        {
            string selected = platform; var button = Button(platform == "All" ? "All platforms" : platform, () => SelectDashboardPlatform(selected), platform == dashboardPlatform);
            if (platform != "All")
            {
                var native = new StackPanel { Orientation = Orientation.Horizontal };
                var chip = PlatformChip(platform, null); chip.Margin = new Thickness(0, 0, 6, 0); native.Children.Add(chip);
                native.Children.Add(Text(platform, 12, Ink));
                button.Content = native;
            }
            button.Margin = new Thickness(0, 0, 8, 6);
            dashboardPlatformButtons[platform] = button; filters.Children.Add(button);
        }
        headerBody.Children.Add(filters);
        dashboardStatus = Text("", 11, Muted);
        dashboardAccess = new StackPanel();
        content.Children.Add(DashboardCard(Stack(headerBody, dashboardStatus, dashboardAccess)));
        dashboardBody = new StackPanel();
        content.Children.Add(dashboardBody);
        // Changing the range clears the previous line points.
        range.SelectionChanged += (_, __) => { dashboardDays = range.SelectedIndex == 0 ? 7 : range.SelectedIndex == 2 ? 90 : 28; dashboardPreviousPoints.Clear(); AnalyticsDashboardReopen(); };
        var host = dashboardBody;
        // Unloading stops the dashboard only if this body is still current. After a rebuild, the
        // old body's unload then leaves the new dashboard running.
        host.Unloaded += (_, __) => { if (dashboardBody == host) StopAnalyticsDashboard(); };
        host.Loaded += (_, __) =>
        {
            // Reads start only while this body is still current, and never in demo mode.
            if (dashboardBody != host || demo) return;
            StartStudioCalendarReads(false);
            LoadAnalyticsDashboard(host);
        };
        DrawAnalyticsDashboard();
    }

    /// <summary>
    /// Instagram uses the Facebook profile; other names pass through unchanged.
    /// </summary>
    private static string ProviderProfile(string provider) { return provider == "Instagram" ? "Facebook" : provider; }
    }
}
