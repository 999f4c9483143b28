/*
 * Builds, refreshes and redraws the analytics dashboard inside the main window.
 * StartAnalyticsDashboard starts a 60-second DispatcherTimer and runs one refresh right away.
 * StopAnalyticsDashboard increments dashboardGeneration, stops the timer and cancels pending work.
 * Each result passes through ApplyDashboardResult, which compares serialized content keys: only a
 * change redraws the page, and an unchanged result updates just the status line and chart
 * progress. The helpers share dashboardData, dashboardPlatform and dashboardDays to work out
 * period totals and daily series, format numbers and build card rows that rearrange as the window
 * is resized.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WindowsApplication = System.Windows.Application;
using WindowsClipboard = System.Windows.Clipboard;
using WindowsContextMenu = System.Windows.Controls.ContextMenu;
using WindowsCursors = System.Windows.Input.Cursors;
using WindowsDataFormats = System.Windows.DataFormats;
using WindowsDragDrop = System.Windows.DragDrop;
using WindowsDragDropEffects = System.Windows.DragDropEffects;
using WindowsDragEventArgs = System.Windows.DragEventArgs;
using WindowsImage = System.Windows.Controls.Image;
using WindowsMessageBox = System.Windows.MessageBox;
using WindowsMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WindowsOrientation = System.Windows.Controls.Orientation;
using WindowsPath = System.IO.Path;
using WindowsPoint = System.Windows.Point;
using WindowsScrollEventArgs = System.Windows.Controls.Primitives.ScrollEventArgs;
using WindowsScrollEventHandler = System.Windows.Controls.Primitives.ScrollEventHandler;
using WindowsScrollVisibility = System.Windows.Controls.ScrollBarVisibility;
using WindowsSize = System.Windows.Size;
using WindowsTextHorizontalAlignment = System.Windows.TextAlignment;
using WindowsVerticalAlignment = System.Windows.VerticalAlignment;
using WindowsWindow = System.Windows.Window;
using WindowsWindowStartupLocation = System.Windows.WindowStartupLocation;
using GdiImage = System.Drawing.Image;
using GdiPoint = System.Drawing.Point;
using GdiSize = System.Drawing.Size;
using GdiStringAlignment = System.Drawing.StringAlignment;
using GdiStringFormat = System.Drawing.StringFormat;

namespace SolleRia {
public partial class MainWindow : Window {

string DashboardContentKey(AnalyticsDashboardData data) {
    // Manual and automatic refreshes compare a compact result fingerprint. Only
    // a changed result rebuilds the page; unchanged checks update status only.
    var serializer = new JavaScriptSerializer();
    // JavaScriptSerializer throws when output passes MaxJsonLength, so the limit is raised to let
    // large daily and region lists still produce a key.
    serializer.MaxJsonLength = 16000000;
    // Sources are reduced to platform, account and connection state, so other source fields never
    // trigger a redraw; report status is included so status changes do.
    return serializer.Serialize(new {
        workspace = data.WorkspaceId,
        sources = data.Sources.Select(s => new { s.Platform, s.AccountId, s.Connected }),
        studio = data.Studio, daily = data.Daily, regions = data.Regions,
        audience = data.Audience, status = data.ReportStatus
    });
}

long? PeriodValue(string platform, List<AnalyticsDailyPoint> points, Func<StudioPeriodReport, long?> total, Func<AnalyticsDailyPoint, long?> point) {
    // Prefer the reported period total when present; otherwise sum the daily points.
    StudioPeriodReport period = CurrentStudioPeriod(platform);
    // Example: a studio period total of 1,200 views wins even if the daily points add up to 1,100;
    // only a missing period or a null total falls back to the sum.
    long? canonical = period == null ? null : total(period);
    return canonical ?? DashboardSum(points.Where(d => d.Platform == platform).Select(point));
}

static string StudioCount(long count, string singular) {
    // Example: (1, "video") gives "1 video", and (2500, "video") gives "2,500 videos" with the
    // current culture's digit grouping.
    return count.ToString("N0") + " " + singular + (count == 1 ? "" : "s");
}

void UpdateDashboardStatus() {
    // Returns early when the status text block does not exist yet or no data has loaded, so the
    // method can be called at any time.
    if (dashboardStatus == null || dashboardData == null) return;
    DateTime received = dashboardData.ReportReceivedUtc;
    var studioPeriods = dashboardData.Sources
        .Where(s => dashboardPlatform == "All" || dashboardPlatform == s.Platform)
        .Select(s => CurrentStudioPeriod(s.Platform))
        .Where(r => r != null)
        .ToList();
    // The shown time is the later of the workspace report time and the newest studio period among
    // sources that match the selected platform.
    if (studioPeriods.Count > 0) received = new DateTime[] { received, studioPeriods.Max(r => r.ReceivedUtc) }.Max();
    // Checked in order: loading, refreshing, demo workspace, and then the historical summary.
    // DateTime.MinValue means no report has arrived.
    dashboardStatus.Text = dashboardLoading ? "Loading saved analytics…"
        : dashboardRefreshing ? "Refreshing reports · Available results stay visible while other sources load"
        : demo ? "Demonstration workspace · Account analytics are unavailable. No sample numbers are displayed."
        : "Historical reports · Last " + dashboardDays + " days"
            + (dashboardAutoRefresh ? " · Checking every minute" : "")
            + " · " + (received == DateTime.MinValue ? "Waiting for account data" : "Latest report received " + received.ToLocalTime().ToString("MMM d, h:mm:ss tt"));
}

void ApplyDashboardResult(AnalyticsDashboardData result) {
    // The first result always redraws. After that, both keys are serialized on every call and
    // compared as strings.
    bool content = dashboardData == null || DashboardContentKey(dashboardData) != DashboardContentKey(result);
    dashboardData = result;
    if (content) {
        DrawAnalyticsDashboard();
    } else {
        UpdateDashboardStatus();
        UpdateDashboardChartProgress();
    }
}

void AnalyticsDashboardReopen() { Render(); }

void SelectDashboardPlatform(string platform) {
    dashboardPlatform = platform;
    foreach (var pair in dashboardPlatformButtons) {
        bool selected = pair.Key == platform;
        // The selected button is drawn with Lime, and the others go back to the theme Surface and
        // Border brushes. A full redraw follows because the platform filters every section.
        pair.Value.Background = selected ? Lime : AppearancePreferences.Brush("Surface");
        pair.Value.BorderBrush = selected ? Lime : AppearancePreferences.Brush("Border");
        pair.Value.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }
    DrawAnalyticsDashboard();
}

void StopAnalyticsDashboard() {
    // Clears the timer and cancellation source to null, so a later StartAnalyticsDashboard can
    // create fresh ones.
    dashboardGeneration++;
    if (dashboardTimer != null) {
        dashboardTimer.Stop();
        dashboardTimer = null;
    }
    if (dashboardCancellation != null) {
        dashboardCancellation.Cancel();
        dashboardCancellation = null;
    }
    SetProcessingFlag(ref dashboardRefreshing, false);
}

void StartAnalyticsDashboard(AnalyticsDashboardData openedSnapshot = null) {
    // Does nothing when auto-refresh is off, a timer already exists, or this is the demo
    // workspace. This keeps repeated calls from stacking timers.
    if (!dashboardAutoRefresh || dashboardTimer != null || demo) return;
    dashboardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
    dashboardTimer.Tick += delegate {
        // Hidden or minimized windows skip the refresh tick.
        if (!IsVisible || WindowState == WindowState.Minimized) return;
        RefreshAnalyticsDashboard();
    };
    dashboardTimer.Start();
    // The first refresh runs now with the opened snapshot instead of waiting 60 seconds for the
    // first tick.
    RefreshAnalyticsDashboard(false, false, openedSnapshot);
}

double DashboardTrendHeight(ScrollViewer viewport) {
    if (viewport == null || viewport.ActualHeight <= 0) return 135;
    // Height is clamped to 135–190. Example: a viewport of 800 gives 130, raised to 135; 820 gives
    // 150; 900 gives 230, capped at 190.
    return Math.Max(135, Math.Min(190, viewport.ActualHeight - 670));
}

Brush DashboardSeriesBrush(string platform) {
    switch (platform) {
        case "YouTube": return Hex("#DC6B73");
        case "Instagram": return Hex("#AA7BD6");
        case "TikTok": return Hex("#57A89D");
        default: return Hex("#5F90D5");
    }
}

/// <summary>
/// A missing value shows as a dash so it cannot be mistaken for zero.
/// </summary>
string DashboardNumber(long? value) { return value.HasValue ? value.Value.ToString("N0") : "—"; }

long? DashboardSum(IEnumerable<long?> values) {
    var present = values.Where(v => v.HasValue).ToList();
    // Returns null only when no value is present, which keeps "no data" apart from zero. Example:
    // [5, null, 7] gives 12, and [null] gives null.
    return present.Count == 0 ? (long?)null : present.Sum(v => v.Value);
}

/// <summary>
/// Animation is off when the dashboard's reduced-motion setting is on or Windows has client-area
/// animation disabled.
/// </summary>
bool DashboardAnimate { get { return !dashboardReducedMotion && SystemParameters.ClientAreaAnimation; } }

Border DashboardCard(UIElement child) {
    Border card = Card(child, new Thickness(14));
    card.Margin = new Thickness(0, 0, 0, 12);
    if (SystemParameters.HighContrast) {
        // Resource references follow the system high-contrast colors, so the card updates if those
        // colors change while it is shown.
        card.SetResourceReference(Border.BackgroundProperty, SystemColors.WindowBrushKey);
        card.SetResourceReference(Border.BorderBrushProperty, SystemColors.WindowTextBrushKey);
    }
    else {
        ThemeResources.Bind(card, Border.BackgroundProperty, "Surface");
        ThemeResources.Bind(card, Border.BorderBrushProperty, "Border");
    }
    return card;
}

Grid DashboardCardRow(double minimumRowWidth, double firstWeight, params UIElement[] sections) {
    // Sections sit on two columns when they fit and stack full-width when they do not.
    Grid row = new Grid();
    for (int i = 0; i < sections.Length; i++) {
        // Only the first section gets firstWeight. Example: a weight of 2 with three sections
        // gives columns of 2*, 1* and 1*.
        double width = i == 0 ? firstWeight : 1;
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        // One Auto row is added per section so the stacked layout has a row ready for each card.
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.Children.Add(DashboardCard(sections[i]));
    }
    Action<bool> arrange = delegate(bool stacked) {
        for (int i = 0; i < row.Children.Count; i++) {
            Border card = (Border)row.Children[i];
            Grid.SetColumn(card, stacked ? 0 : i);
            Grid.SetColumnSpan(card, stacked ? sections.Length : 1);
            Grid.SetRow(card, stacked ? i : 0);
            // Side-by-side cards get a 12-pixel right gap except the last one. Stacked cards have
            // no right gap.
            card.Margin = new Thickness(0, 0, !stacked && i + 1 < sections.Length ? 12 : 0, 12);
        }
    };
    arrange(false);
    row.SizeChanged += delegate(object sender, SizeChangedEventArgs e) {
        // Rearranges on the first sizing (previous width 0) or when the width crosses
        // minimumRowWidth. Example with 900: 1000→950 keeps the layout, and 950→880 stacks the
        // cards.
        if (!e.WidthChanged || (e.PreviousSize.Width != 0 && (e.PreviousSize.Width < minimumRowWidth) == (e.NewSize.Width < minimumRowWidth))) return;
        arrange(e.NewSize.Width < minimumRowWidth);
    };
    return row;
}

List<AnalyticsDailyPoint> DashboardPeriod(IEnumerable<AnalyticsSourceData> connected) {
    // Daily points of each connected account in the selected period; the
    // studio's daily figures replace matching dates.
    DateTime utcNow = DateTime.UtcNow;
    return connected.SelectMany(delegate(AnalyticsSourceData source) {
        // Each platform uses its own reporting calendar.
        DateTime end = AnalyticsData.ReportingToday(source.Platform, utcNow);
        // The window is [end − dashboardDays, end) on each platform's own reporting day. Example:
        // 28 days covers 28 dates and excludes end.
        DateTime start = end.AddDays(-dashboardDays);
        var daily = dashboardData.Daily
            .Where(point => point.Platform == source.Platform && point.AccountId == source.AccountId && point.Date >= start && point.Date < end)
            .ToDictionary(p => p.Date.Date);
        StudioPeriodReport period = CurrentStudioPeriod(source.Platform);
        // Only studio days with views replace or add points. These days are merged without the
        // start/end filter, so the period report's own dates decide which days appear.
        if (period != null) foreach (StudioPeriodDay series in period.Daily.Where(d => d.Views.HasValue)) {
            DateTime day = DateTime.ParseExact(series.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            AnalyticsDailyPoint existing; daily.TryGetValue(day, out existing);
            // A replaced point takes its account from period.Owner. Likes, comments and followers
            // missing from the studio day keep the values of the earlier daily point, or stay null
            // if there was none.
            daily[day] = new AnalyticsDailyPoint { Date = day, Platform = source.Platform, AccountId = period.Owner,
                Views = series.Views.Value, Likes = series.Likes ?? (existing == null ? (long?)null : existing.Likes),
                Comments = series.Comments ?? (existing == null ? (long?)null : existing.Comments),
                NewFollowers = series.Followers ?? (existing == null ? (long?)null : existing.NewFollowers) };
        }
        return daily.Values;
    }).ToList();
}
}
}
