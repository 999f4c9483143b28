/*
 * Loads and refreshes the Analytics dashboard asynchronously. Each method captures the workspace,
 * page, day range or generation before awaiting, and writes into shared window state
 * (dashboardData, studioPeriods, dashboardInbox) only if those still match afterwards.
 * LoadAnalyticsDashboard reads saved data on a worker thread, draws it and adds access buttons. It
 * then starts auto refresh or runs one historical RefreshAnalyticsDashboard pass, which launches
 * studio calendar and period reads and streams partial snapshots through the dispatcher.
 * EnableHistoricalAnalyticsAccess stops auto refresh during Google consent and restarts it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia;

public partial class MainWindow
{
    /// <summary>
    /// Fetches period reports for one workspace and platform, keyed by the studio calendar cache
    /// generation, so a new generation produces new keys. A zero generation means there is nothing
    /// to load yet.
    /// </summary>
    private async void LoadStudioPeriodReports(string w, string platform, int days, bool force)
    {
        long marker = StudioCalendarCache.Generation(w, platform);
        if (marker == 0L) return;
        string key = PeriodKey(w, platform, days, marker);
        // A key already in flight is always skipped. An unforced call three minutes after the last
        // start returns at once, while a forced call only checks for an in-flight load.
        if (loadingStudioPeriods.Contains(key) || !force && lastStudioPeriods.TryGetValue(key, out DateTime last) && DateTime.UtcNow - last < TimeSpan.FromMinutes(5)) return;
        loadingStudioPeriods.Add(key);
        // Stamped before fetching, so the five-minute window counts from the start of the load.
        lastStudioPeriods[key] = DateTime.UtcNow;
        // Re-evaluated after each await, because the user may have switched workspace, page or day
        // range, or the calendar generation may have moved on.
        Func<bool> current = () => Wid == w && page == "Analytics" && dashboardDays == days && StudioCalendarCache.Generation(w, platform) == marker;
        try
        {
            try
            {
                // Facebook stands for both Facebook and Instagram, so each provider's store is
                // read separately.
                foreach (string provider in platform == "Facebook" ? new[] { "Facebook", "Instagram" } : new[] { platform })
                {
                    StudioPeriodReport cached = PeriodStore(provider).Read<StudioPeriodReport>(w, marker.ToString(), null, days, DateTime.UtcNow.Date);
                    // Cached reports are shown before the network fetch only if they match the
                    // provider and still fit the day range.
                    if (cached != null && cached.Platform == provider && cached.Fits(days, DateTime.UtcNow))
                        studioPeriods[PeriodKey(w, provider, days, marker)] = cached;
                }
                if (current()) DrawAnalyticsDashboard();
                // Any platform other than YouTube or TikTok goes through MetaExport.
                List<StudioPeriodReport> reports = platform == "YouTube" ? await ReadYouTubeStudioAnalytics(w, days, current)
                    : platform == "TikTok" ? await TikTokExport(w, days, current)
                    : await MetaExport(w, days, current);
                if (!current()) return;
                foreach (StudioPeriodReport report in reports ?? new List<StudioPeriodReport>())
                {
                    // Drops null reports, reports whose ProviderProfile maps to another platform,
                    // and reports that no longer fit the range.
                    if (report == null || ProviderProfile(report.Platform) != platform || !report.Fits(days, DateTime.UtcNow)) continue;
                    StudioAnalyticsSummary summary = dashboardData.Studio.FirstOrDefault(s => s.Platform == report.Platform && ProviderProfile(s.Platform) == platform);
                    // When a signed-in studio summary exists, a report owned by a different
                    // account (compared case-insensitively) is ignored. With no summary, the
                    // report is accepted.
                    if (summary != null && !string.Equals(summary.Account, report.Owner, StringComparison.OrdinalIgnoreCase)) continue;
                    report.ReceivedUtc = DateTime.UtcNow;
                    studioPeriods[PeriodKey(w, report.Platform, days, marker)] = report;
                    // Written under the same generation and date key the cache read uses, so the
                    // next load shows it immediately.
                    PeriodStore(report.Platform).Write(w, marker.ToString(), null, days, DateTime.UtcNow.Date, report);
                }
                DrawAnalyticsDashboard();
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            loadingStudioPeriods.Remove(key);
            // A run that went stale clears its timestamp, so a later call for the same key is not
            // throttled.
            if (!current()) lastStudioPeriods.Remove(key);
        }
    }

    /// <summary>
    /// Copies only the source identity fields, so the worker thread never touches dashboardData.
    /// Studio is replaced only while the same dashboard body and generation are still shown.
    /// </summary>
    private async void RefreshSignedInStudios(string workspace)
    {
        StackPanel body = dashboardBody;
        long generation = dashboardGeneration;
        var data = new AnalyticsDashboardData { WorkspaceId = workspace };
        foreach (AnalyticsSourceData source in dashboardData.Sources)
            data.Sources.Add(new AnalyticsSourceData { Platform = source.Platform, AccountId = source.AccountId, Connected = source.Connected });
        await Task.Run(() => AnalyticsData.ReadSignedInStudios(data));
        if (workspace != Wid || page != "Analytics" || dashboardBody != body || dashboardGeneration != generation) return;
        dashboardData.Studio = data.Studio;
        DrawAnalyticsDashboard();
    }

    private async void LoadAnalyticsDashboard(StackPanel host)
    {
        string workspace = Wid;
        long generation = dashboardGeneration;
        int days = dashboardDays;
        try
        {
            bool needsAccess = false;
            SupporterInbox inbox = null;
            AnalyticsDashboardData data = await Task.Run(() =>
            {
                AnalyticsDashboardData loaded = AnalyticsData.Load(workspace, days);
                // Set only when a connected YouTube source exists and the granted scopes lack the
                // YouTube Analytics read-only scope.
                needsAccess = loaded.Sources.Any(s => s.Platform == "YouTube" && s.Connected) && !AccountConnections.GetGrantedYouTubeScopes(workspace).Contains("https://www.googleapis.com/auth/yt-analytics.readonly");
                // A failed supporter inbox load leaves inbox null instead of failing the whole
                // dashboard load.
                try { inbox = SupporterStore.Load(workspace); } catch { }
                return loaded;
            });
            if (generation != dashboardGeneration || dashboardBody != host || workspace != Wid || page != "Analytics") return;
            dashboardData = data;
            dashboardInbox = inbox;
            SetProcessingFlag(ref dashboardLoading, false);
            DrawAnalyticsDashboard();
            // First requires a YouTube entry in Sources; if there is none, the exception goes to
            // the catch below.
            AnalyticsSourceData youTube = data.Sources.First(s => s.Platform == "YouTube");
            if (needsAccess && !youTube.StudioOnly)
            {
                Button enable = Button("Enable YouTube historical analytics", EnableHistoricalAnalyticsAccess, false, false);
                enable.HorizontalAlignment = HorizontalAlignment.Left;
                enable.Margin = new Thickness(0, 0, 0, 8);
                dashboardAccess.Children.Add(enable);
            }
            if (data.Sources.Any(s => s.StudioOnly && s.Platform != "TikTok"))
            {
                Button permissions = Button("Reporting permissions", OpenAccountConnections, false, false);
                permissions.HorizontalAlignment = HorizontalAlignment.Left;
                dashboardAccess.Children.Add(permissions);
            }
            // With auto refresh off, one historical pass still runs, seeded with the loaded data
            // as its opened snapshot.
            if (dashboardAutoRefresh) StartAnalyticsDashboard(data);
            else RefreshAnalyticsDashboard(true, false, data);
        }
        catch (Exception e)
        {
            // Only the load still on screen shows its error.
            if (generation == dashboardGeneration && dashboardBody == host)
            {
                SetProcessingFlag(ref dashboardLoading, false);
                DrawAnalyticsDashboard();
                dashboardStatus.Text = "Could not load saved analytics · " + e.Message;
            }
        }
    }

    /// <summary>
    /// Does nothing in demo mode or while busy. Disables the workspace picker so the workspace
    /// cannot change during consent, which times out after five minutes.
    /// </summary>
    private async void EnableHistoricalAnalyticsAccess()
    {
        if (demo || busy) return;
        string workspace = Wid;
        StopAnalyticsDashboard();
        busy = true;
        workspacePicker.IsEnabled = false;
        bool openAccounts = false;
        using (var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
        {
            try
            {
                try
                {
                    dashboardStatus.Text = "Waiting for Google consent in your browser… Existing access and pending edits are preserved.";
                    await AccountConnections.EnableYouTubeAnalyticsAsync(workspace, cancellation.Token);
                    // Cached reports are invalidated so the refresh below fetches them with the
                    // new scope.
                    AnalyticsData.InvalidateReports(workspace);
                    if (Wid == workspace && page == "Analytics")
                    {
                        dashboardData = await AnalyticsData.RefreshAsync(workspace, cancellation.Token, null);
                        Render();
                    }
                    Notify("YouTube analytics access connected. Existing calendar edits remain pending.");
                }
                catch (OperationCanceledException)
                {
                    Notify("Analytics consent cancelled. Your existing connection is unchanged.");
                }
                catch (Exception e)
                {
                    // Yes in the dialog opens Accounts only after cleanup, and also suppresses the
                    // auto refresh restart.
                    if (Wid == workspace)
                        openAccounts = UiNotice.Show(this, e.Message, "YouTube analytics access", MessageBoxButton.YesNo, MessageBoxImage.None, "Open Accounts") == MessageBoxResult.Yes;
                }
            }
            finally
            {
                busy = false;
                workspacePicker.IsEnabled = true;
                if (!openAccounts && Wid == workspace && page == "Analytics" && dashboardAutoRefresh) StartAnalyticsDashboard(null);
            }
        }
        if (openAccounts && Wid == workspace) ShowPage("Accounts");
    }

    /// <summary>
    /// Runs one refresh pass. It returns early when auto refresh is off and the pass is not
    /// historical, when a refresh is already running, off the dashboard's workspace, or in demo
    /// mode.
    /// </summary>
    private async void RefreshAnalyticsDashboard(bool historical = false, bool forceReports = false, AnalyticsDashboardData openedSnapshot = null)
    {
        if (!dashboardAutoRefresh && !historical || dashboardRefreshing || page != "Analytics" || dashboardWorkspace != Wid || demo) return;
        StartStudioCalendarReads(forceReports);
        StartStudioPeriodReports(forceReports);
        string workspace = Wid;
        long generation = dashboardGeneration;
        SetProcessingFlag(ref dashboardRefreshing, true);
        // Each pass gets its own token source. Callbacks compare it by reference, so once a newer
        // pass replaces it, older callbacks stop applying.
        dashboardCancellation = new CancellationTokenSource();
        CancellationTokenSource cancellation = dashboardCancellation;
        int reportDays = dashboardDays;
        dashboardStatus.Text = "Refreshing reports · Available results stay visible while other sources load";
        UpdateDashboardChartProgress();
        // Partial snapshots redraw only when their content key differs from the last one drawn, so
        // repeated identical progress does not redraw.
        string contentKey = DashboardContentKey(dashboardData);
        try
        {
            try
            {
                // Progress snapshots arrive off the UI thread and are marshalled through
                // Dispatcher.BeginInvoke.
                AnalyticsDashboardData result = await Task.Run(() => AnalyticsData.RefreshAsync(workspace, cancellation.Token, snapshot => Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ReferenceEquals(dashboardCancellation, cancellation) && dashboardRefreshing && generation == dashboardGeneration && workspace == Wid && page == "Analytics")
                    {
                        string key = DashboardContentKey(snapshot);
                        if (key != contentKey)
                        {
                            contentKey = key;
                            dashboardData = snapshot;
                            DrawAnalyticsDashboard();
                        }
                    }
                })), reportDays, forceReports, openedSnapshot));
                if (!ReferenceEquals(dashboardCancellation, cancellation) || generation != dashboardGeneration || workspace != Wid || page != "Analytics") return;
                SetProcessingFlag(ref dashboardRefreshing, false);
                ApplyDashboardResult(result);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                // Keeps the last data visible and reports the error on the status line.
                if (generation == dashboardGeneration && dashboardStatus != null)
                {
                    SetProcessingFlag(ref dashboardRefreshing, false);
                    UpdateDashboardChartProgress();
                    dashboardStatus.Text = "Refresh needs attention · " + e.Message + " · Keeping the last available data.";
                }
            }
        }
        finally
        {
            // Flags are reset only for the current generation. The token source is disposed in
            // every case.
            if (generation == dashboardGeneration)
            {
                SetProcessingFlag(ref dashboardRefreshing, false);
                dashboardCancellation = null;
                UpdateDashboardChartProgress();
            }
            cancellation.Dispose();
        }
    }
}
