/*
 * Builds the Studio audience card and parses TikTok Studio CSV exports into period reports,
 * validating each file's name, header, row count and consecutive dates before any numbers are
 * kept. StudioAudienceCard reads per-platform reports from CurrentStudioPeriod and uses
 * dashboardData rows for platforms that have no usable Studio breakdown. StartStudioCalendarReads
 * throttles Studio reads through shared dictionaries keyed by workspace, platform and cache
 * generation, then queues each read on the dispatcher. The remaining helpers check Studio list
 * URLs and move the calendar to a chosen day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using QRCoder;
using Windows.Security.Credentials;
using Windows.Security.Credentials.UI;

namespace SolleRia {
public partial class MainWindow : Window {
  /// <summary>
  /// Per platform, invalid breakdowns are dropped and unavailable reasons are shown as muted notes.
  /// Platforms that get no Studio rows are filled from dashboardData. If no platform has any, the
  /// shared dashboard card is returned as it is, without the title added at the end.
  /// </summary>
  UIElement StudioAudienceCard(bool regions) {
    var title = regions ? "Top regions" : "Audience"; var heading = regions ? "Audience location" : "Age and demographics";
    var available = new HashSet<string>(); var panel = new StackPanel();
    var reports = new[] { "YouTube", "Instagram", "TikTok", "Facebook" }.Where(p => dashboardPlatform == "All" || p == dashboardPlatform).Select(CurrentStudioPeriod).Where(r => r != null);
    foreach (var report in reports) {
      var breakdowns = (report.Breakdowns ?? new List<StudioAudienceBreakdown>()).Where(b => b != null && b.ValidFor(report) && (regions ? b.Kind == "regions" : b.Kind != "regions")).ToList();
      // All() is true on an empty list, so a platform whose breakdowns are empty or all
      // unavailable is skipped here when the shared provider has rows for it. This lets the
      // fallback show that platform instead of the notes.
      var coveredBySharedProvider = breakdowns.All(b => !string.IsNullOrWhiteSpace(b.Unavailable)) && (regions ? dashboardData.Regions : dashboardData.Audience).Any(r => r.Platform == report.Platform);
      if (coveredBySharedProvider) continue;
      if (breakdowns.Count == 0) continue;
      available.Add(report.Platform);
      var reasonsShown = new HashSet<string>();
      foreach (var b in breakdowns) {
        var period = string.IsNullOrEmpty(b.AsOf) ? b.Start + " – " + b.End : "As of " + b.AsOf;
        if (!string.IsNullOrWhiteSpace(b.Unavailable)) {
          // The reason and period form the dedupe key, so the same note for the same window
          // appears once per platform.
          if (reasonsShown.Add(b.Unavailable + "|" + period)) { var reason = Text(report.Platform + " · " + period + "\n" + b.Unavailable, 11, Muted, false); reason.Margin = new Thickness(0, 8, 0, 0); panel.Children.Add(reason); }
          continue;
        }
        var kind = regions ? "Top regions" : b.Kind == "age" ? "Age" : "Gender";
        var title3 = Text(report.Platform + " · " + kind + " · " + b.Basis, 12, Ink, true); title3.Margin = new Thickness(0, 10, 0, 1); panel.Children.Add(title3);
        panel.Children.Add(Text(period, 11, Muted, false));
        // Regions are sorted by value and cut to five. If any value is only a "less than" bound,
        // the given order is kept, because those bounds do not sort reliably. Age and gender show
        // every value.
        var shown = regions ? (b.Values.Where(v => v.LessThan).Any() ? b.Values.AsEnumerable() : b.Values.OrderByDescending(v => v.Value)).Take(5) : b.Values.AsEnumerable();
        foreach (var v in shown) {
          // Percent keeps up to two decimals, so 12.5 becomes "12.5%" and a bound of 1 becomes
          // "<1%". Other units get grouped whole numbers.
          var name = regions ? DashboardRegionName(v.Name) : v.Name; var value = (v.LessThan ? "<" : "") + v.Value.ToString(b.Unit == "percent" ? "0.##" : "N0", CultureInfo.CurrentCulture) + (b.Unit == "percent" ? "%" : "");
          var row = new DockPanel { Margin = new Thickness(0, 3, 0, 0) }; var count = Text(value, 12, Ink, true); DockPanel.SetDock(count, Dock.Right); row.Children.Add(count);
          row.Children.Add(Text(name, 12, Ink, false)); panel.Children.Add(row);
        }
      }
    }
    var fallback = (regions ? dashboardData.Regions : dashboardData.Audience).Where(r => (dashboardPlatform == "All" || dashboardPlatform == r.Platform) && !available.Contains(r.Platform)).ToList();
    if (available.Count == 0) return regions ? DashboardBreakdowns(title, heading, fallback) : DashboardAudience(fallback);
    if (fallback.Count > 0) panel.Children.Add(regions ? DashboardBreakdowns(title, heading, fallback) : DashboardAudience(fallback));
    panel.Children.Insert(0, Text(title, 13, Ink, true)); return panel;
  }
  /// <summary>
  /// Returns null on any mismatch instead of a partial report. The file's date is taken as the
  /// first data row's date. With that date D and 29 data rows, end is D+28, and for days=28 start
  /// is D+1, so only the last 28 rows are kept.
  /// </summary>
  internal static StudioPeriodReport ParseTikTokOverview(string csv, string fileName, string owner, int days, DateTime now) {
    if (string.IsNullOrWhiteSpace(csv) || csv.Length > 262144 || new[] { 7, 28, 90 }.Contains(days) == false) return null;
    var text = csv.TrimStart('\uFEFF'); var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    // Needs at least days data rows after the header, and at most 366.
    if (lines.Length <= days || lines.Length > 367) return null;
    var rows = new List<string[]>();
    // Every field must be double-quoted, with no embedded quotes. The first field comes from group
    // 1 and the rest from the repeated captures of group 2.
    foreach (var line in lines) { var m = Regex.Match(line, "^\\\"([^\\\"]*)\\\"(?:,\\\"([^\\\"]*)\\\")+$"); if (!m.Success) return null; rows.Add(new[] { m.Groups[1].Value }.Concat(m.Groups[2].Captures.Cast<Capture>().Select(capture => capture.Value)).ToArray()); }
    var header = rows[0]; var d = Array.IndexOf(header, "Date"); var v = Array.IndexOf(header, "Video Views"); var l = Array.IndexOf(header, "Likes"); var c = Array.IndexOf(header, "Comments");
    if (header.Distinct().Count() != header.Length || new[] { d, v, l, c }.Any(i => i < 0) || rows.Skip(1).Any(row => row.Length != header.Length)) return null;
    var match = Regex.Match(fileName ?? "", "^Overview_(\\d{4}-\\d{2}-\\d{2})_\\d{10,13}_([A-Za-z0-9._]{2,24})\\.zip$", RegexOptions.IgnoreCase);
    if (!match.Success || !string.Equals(match.Groups[2].Value, owner, StringComparison.OrdinalIgnoreCase) || !DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd", CsvCulture, DateTimeStyles.None, out var downloaded)) return null;
    for (var i = 1; i < rows.Count; i++) if (!TikTokDate(rows[i][d], downloaded.AddDays(i - 1))) return null;
    var end = downloaded.AddDays(rows.Count - 2); var start = end.AddDays(1 - days);
    // The last row must fall between four days ago and today.
    if (end > now.Date || end < now.Date.AddDays(-4)) return null;
    var report = new StudioPeriodReport { Platform = "TikTok", Owner = owner, Start = start.ToString("yyyy-MM-dd", CsvCulture), End = end.ToString("yyyy-MM-dd", CsvCulture) };
    for (var i = 0; i < days; i++) { var row = rows[rows.Count - days + i]; var date = start.AddDays(i); if (!TikTokDate(row[d], date)) return null; report.Daily.Add(new StudioPeriodDay { Date = date.ToString("yyyy-MM-dd", CsvCulture), Views = TikTokCount(row[v]), Likes = TikTokCount(row[l]), Comments = TikTokCount(row[c]) }); }
    report.Views = AnalyticsData.SumAvailable(report.Daily.Select(day => day.Views)); report.Likes = AnalyticsData.SumAvailable(report.Daily.Select(day => day.Likes)); report.Comments = AnalyticsData.SumAvailable(report.Daily.Select(day => day.Comments));
    // A report in which no day had a readable count is treated as unusable.
    if (!report.Daily.Any(day => day.Views != null || day.Likes != null || day.Comments != null)) return null;
    return report;
  }
  /// <summary>
  /// Accepts a full month name, an abbreviated one, or an ISO date, each compared against the one
  /// expected day.
  /// </summary>
  static bool TikTokDate(string field, DateTime expected) { return field == expected.ToString("MMMM d", CsvCulture) || field == expected.ToString("MMM d", CsvCulture) || field == expected.ToString("yyyy-MM-dd", CsvCulture); }
  /// <summary>
  /// NumberStyles.None allows digits only, with no sign, separators or spaces. Values above
  /// int.MaxValue become null, like unreadable fields.
  /// </summary>
  static long? TikTokCount(string field) { long value; return long.TryParse(field, NumberStyles.None, CsvCulture, out value) && value <= int.MaxValue ? value : (long?)null; }
  /// <summary>
  /// The export carries no year, so the window is found by trying end dates from today back to four
  /// days ago. On the first end date where every row's date matches in sequence, Start and End are
  /// stamped onto all items. With days=7 and back=0, the rows must read today-6 through today.
  /// </summary>
  internal static bool SetTikTokViewerDates(string csv, string fileName, string owner, int days, DateTime now, List<StudioAudienceBreakdown> items) {
    if (!string.Equals(fileName, "Viewers_" + owner + ".zip", StringComparison.OrdinalIgnoreCase) || csv == null || csv.Length > 262144 || items == null) return false;
    var lines = csv.TrimStart('\uFEFF').Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    if (lines.Length != days + 1 || lines[0] != "\"Date\",\"Total Viewers\",\"New Viewers\",\"Returning Viewers\"") return false;
    for (var back = 0; back <= 4; back++) {
      var last = now.Date.AddDays(-back); var first = last.AddDays(1 - days);
      // fields[1] is the text inside the first pair of quotes, which is the Date column.
      if (lines.Skip(1).Select((line, i) => { var fields = line.Split('"'); return fields.Length >= 3 && TikTokDate(fields[1], first.AddDays(i)); }).All(ok => ok)) {
        foreach (var item in items) { item.Start = first.ToString("yyyy-MM-dd", CsvCulture); item.End = last.ToString("yyyy-MM-dd", CsvCulture); }
        return true;
      }
    }
    return false;
  }
  /// <summary>
  /// key blocks a second concurrent read of the same workspace, platform and generation. rangeKey
  /// also holds the planner range and the library flag, so a different range still counts as
  /// recently read for five minutes unless force is set.
  /// </summary>
  void StartStudioCalendarReads(bool force) {
    foreach (var workspace in PlannerWorkspaces().ToList())
      foreach (var platform in StudioCalendarCache.Platforms) {
        if (page == "Master Calendar" && masterPlatform != "All platforms" && masterPlatform != platform) continue;
        // A generation of 0 means there is nothing to read for this pair.
        var generation = StudioCalendarCache.Generation(workspace, platform); if (generation == 0) continue;
        DateTime start, end; PlannerRange(out start, out end);
        var key = workspace + "|" + platform + "|" + generation;
        var libraryInventory = page == "Overview" || page == "Video inbox" || page == "Analytics";
        var rangeKey = key + "|" + start.Ticks + "|" + end.Ticks + (libraryInventory ? "|library" : "");
        DateTime readAt;
        if (activeStudioReads.Contains(key) || !force && studioReadAt.TryGetValue(rangeKey, out readAt) && DateTime.UtcNow - readAt < TimeSpan.FromMinutes(5)) continue;
        // The time and status are recorded before the read is queued, so a repeated call in the
        // meantime is skipped.
        activeStudioReads.Add(key); studioReadAt[rangeKey] = DateTime.UtcNow; studioReadStatus[rangeKey] = "Reading " + platform + " Studio…";
        Dispatcher.BeginInvoke(new Action(() => { ReadStudioCalendar(workspace, platform, generation, key, rangeKey, start, end, libraryInventory); }));
      }
  }
  /// <summary>
  /// Only https on the default port with no user info passes. TikTok must be the Studio content
  /// path, with a trailing slash allowed. Every other platform is checked as a YouTube Studio
  /// channel video list.
  /// </summary>
  static bool StudioListUrl(string platform, string value) {
    Uri uri;
    if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo.Length != 0) return false;
    if (platform == "TikTok") return uri.Host == "www.tiktok.com" && uri.AbsolutePath.TrimEnd('/') == "/tiktokstudio/content";
    return uri.Host == "studio.youtube.com" && Regex.IsMatch(uri.AbsolutePath, "^/channel/UC[A-Za-z0-9_-]{22}/videos(?:/(?:upload|short|shorts))?/?$");
  }
  // The chat server relays each tool call to the pipe named for this Windows user.
  void ListenForDesktopChat() { StartDesktopChatBridge("Midnight.Chat." + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value); }
  /// <summary>
  /// View state is set before ShowPage, so the page is drawn with the focused day, the
  /// first-of-month anchor and the matching week start.
  /// </summary>
  internal void OpenCalendarDate(string mode, DateTime day) {
    calendarMonthView = mode == "month";
    calendarFocusDay = day.Date;
    monthAnchor = new DateTime(day.Year, day.Month, 1);
    week = StartOfWeek(day);
    remoteFocusDone.Add(Wid);
    ShowPage("Calendar");
  }
}
}
