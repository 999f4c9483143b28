/*
 * Switches the calendar between week and month view, runs the schedule conformance check and
 * renders its report window. StartScheduleConformance turns the request into a day span and copies
 * the app state. Inside MetaOperation it refreshes the platform read caches and runs
 * ScheduleConformanceReader off the interface thread, then hands the snapshot to
 * ShowConformanceReport with a recheck callback. ConformanceReportView holds the report's data,
 * controls and paging state. Its Render rebuilds the body and pager from the current tab,
 * platform, filter and page, and the selection handlers reset the page before calling the render
 * delegate.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using ND = System.Drawing;
using WinForms = System.Windows.Forms;
using Microsoft.Web.WebView2.Wpf;
using System.Net.Http;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Threading.Tasks;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        // Switches the calendar between week and month view while keeping the focused day in sight.
        private void SetCalendarMonthView(bool mode)
        {
            {
                // Entering month view, the focus day defaults to the fourth day of the shown week,
                // or to today when today falls inside that week; e.g. a week starting on the 10th
                // focuses on the 13th, or on the 12th if that is today.
                if (mode && !calendarMonthView)
                {
                    DateTime focusDay = week.AddDays(3);
                    if (LocalNow().Date >= week.Date && LocalNow().Date < week.AddDays(7).Date) focusDay = LocalNow();
                    calendarFocusDay = focusDay.Date;
                    monthAnchor = new DateTime(focusDay.Year, focusDay.Month, 1);
                }
                // Leaving month view keeps the focused day if it lies in the visible month;
                // otherwise it uses today when the visible month is the current month, else
                // VisibleMonth itself, and the week is rebuilt around that day.
                if (!mode && calendarMonthView)
                {
                    DateTime focusedDay = calendarFocusDay;
                    if (focusedDay.Year != VisibleMonth.Year || focusedDay.Month != VisibleMonth.Month) focusedDay = LocalNow().Year == VisibleMonth.Year && LocalNow().Month == VisibleMonth.Month ? LocalNow() : VisibleMonth;
                    week = StartOfWeek(focusedDay);
                    remoteFocusDone.Add(Wid);
                }
                // The flag is set only after both branches, so each branch compares against the
                // old mode; a call with the current mode just clears the imported group selection
                // and re-renders.
                calendarMonthView = mode;
                selectedImportedGroup = null;
                Render();
            }
        }

        // Reads the selected platforms and compares them with the planned schedule.
        // The refresh and comparison run off the interface thread; a switched workspace is ignored at publication.
        private async void StartScheduleConformance(string request, string? target)
        {
                // A second check started while one is busy is dropped silently.
                if (busy) return;
                int span;
                try
                {
                    // A today-only request checks one day; any exception thrown while parsing the
                    // request is shown as a notice and nothing is refreshed.
                    span = ScheduleAuditIntent.TodayOnly(request)
                        ? 1
                        : ScheduleAuditIntent.Days(request);
                }
                catch (Exception e)
                {
                    UiNotice.Show(this, e.Message, "Schedule check");
                    return;
                }
                // The workspace id is captured so that results and the recheck callback can detect
                // a workspace switch during the await.
                string workspace = Wid;
                // The serialize and deserialize round trip gives the background reader its own
                // AppState object graph instead of the live state; the length limit is 16 × 1024 ×
                // 1024 = 16,777,216 characters.
                AppState stateCopy = new JavaScriptSerializer
                    { MaxJsonLength = 16 * 1024 * 1024 }
                    .Deserialize<AppState>(new JavaScriptSerializer
                        { MaxJsonLength = 16 * 1024 * 1024 }.Serialize(state));
                DateTime from = LocalNow().Date;
                // The range is inclusive: a span of 7 starting on the 1st ends on the 7th.
                DateTime through = from.AddDays(span - 1);
                // In demo mode the check stops here, before any platform refresh.
                if (demo)
                {
                    UiNotice.Show(this, "This audit reads connected platform records. Connect your own accounts in a normal workspace to test it. No schedules were changed.", "Schedule check");
                    return;
                }
                ConformanceSnapshot? snapshot = await MetaOperation<ConformanceSnapshot>("Checking your schedule", "Checking daily limits and overlapping times for your selected platforms.", async token =>
                {
                    // Platforms whose cache refresh failed are passed to the reader as
                    // failedRefreshes, while referenceRefreshFailed is always false here.
                    List<string> failures = await RefreshAllPlatformReadCaches(workspace, token, target);
                    // A cancel that arrives during the refresh skips the comparison entirely.
                    token.ThrowIfCancellationRequested();
                    return await Task.Run(() => ScheduleConformanceReader.Read(stateCopy, workspace,
                        from, through, referenceRefreshFailed: false, target: target,
                        failedRefreshes: failures), token);
                });
                // No report is shown when the operation yields no snapshot or the user has
                // switched workspace meanwhile.
                if (snapshot == null || Wid != workspace) return;
                // A logging failure does not block the report; it only produces a notice.
                try { Log("Schedule check: " + snapshot.Result.Summary); }
                catch { Notify("Schedule check ready. Its activity entry could not be saved."); }
                // Recheck reruns the same request and target, but only while the captured
                // workspace is still active.
                ShowConformanceReport(snapshot.Result, snapshot.Coverage, snapshot.From, snapshot.Through, () =>
                {
                    if (Wid == workspace)
                        StartScheduleConformance(request, target);
                });
        }

        // State and actions of the schedule check report window. The window is read-only;
        // repairs are routed to the schedule check when offered.
        private sealed class ConformanceReportView
        {
            /// <summary>
            /// Workspace id the report was built for; every action compares it with the owner's
            /// current workspace.
            /// </summary>
            public string workspace;
            public string zone;
            public List<ConformanceFinding> findings;
            public List<ConformanceCoverage> sources;
            public List<ConformanceDayCount> days;
            public List<string> checkedPlatforms;
            /// <summary>
            /// Daily maximum passed through to each coverage day row.
            /// </summary>
            public int maximum;
            public Window w;
            public List<TextBlock> metricValues;
            /// <summary>
            /// One of "Findings", "Daily coverage" or any other key, which renders the sources
            /// list.
            /// </summary>
            public string tab;
            /// <summary>
            /// Zero-based page; Render clamps it to the page count of the current tab.
            /// </summary>
            public int pageIndex;
            public ComboBox platform;
            public ComboBox filter;
            public StackPanel body;
            public DockPanel pager;
            public Dictionary<string, Button> tabButtons;
            /// <summary>
            /// Delegate that the pager buttons and selection handlers call to redraw the window.
            /// </summary>
            public Action render;
            public MainWindow owner;
            public ScheduleConformanceResult? result;
            public DateTime fromLocalDate;
            public DateTime throughLocalDate;
            /// <summary>
            /// Recheck dereferences this without a null test, so it must be set before that action
            /// is offered.
            /// </summary>
            public Action? refreshCheck;

            /// <summary>
            /// A null coverage entry counts as not belonging to the workspace.
            /// </summary>
            public bool IsWorkspaceSource(ConformanceCoverage x) => x != null && x.WorkspaceId == workspace;

            /// <summary>
            /// The window closes in every case; the calendar opens only if the owner is still on
            /// the report's workspace.
            /// </summary>
            public void OpenCalendar()
            {
                        w.Close(); if (owner.Wid == workspace) owner.ShowPage("Calendar");
            }

            public void Recheck()
            {
                        w.Close(); if (owner.Wid == workspace) refreshCheck!();
            }

            public void CorrectSchedules()
            {
                        w.Close();
                        // The day count is inclusive, e.g. the 1st through the 7th gives "next 7
                        // days"; the selected platform name is passed as the target.
                        if (owner.Wid == workspace) owner.StartAllPlatformScheduleCheck(
                            "Correct existing schedules for the next " + ((throughLocalDate.Date - fromLocalDate.Date).Days + 1) + " days",
                            Convert.ToString(platform.SelectedItem)!, false);
            }

            public void Render()
            {
                        // Both panels are emptied first so repeated renders do not stack duplicate
                        // rows.
                        body.Children.Clear(); pager.Children.Clear();
                        foreach (var p in tabButtons) p.Value.Background = p.Key == tab ? Hex("#EEF6DB") : Brushes.White;
                        string selectedPlatform = Convert.ToString(platform.SelectedItem)!;
                        filter.Visibility = tab == "Findings" ? Visibility.Visible : Visibility.Collapsed;
                        // "All platforms" is the sentinel entry that disables platform filtering.
                        var shown = findings.Where(x => selectedPlatform == "All platforms" || x.Platform == selectedPlatform).ToList();
                        var coverageRows = days.Where(x => selectedPlatform == "All platforms" || x.Platform == selectedPlatform).ToList();
                        var governed = shown.Where(x => x.Severity == "Warning").ToList();
                        // Exactly four values fill the first four metric blocks. For YouTube
                        // alignment they are warnings, below-minimum, time or presence mismatches
                        // and unknowns; otherwise they are the scheduled total from the coverage
                        // rows, above-maximum, overlaps and unknowns.
                        int[] values = result!.YouTubeAlignment ? new[] { governed.Count, governed.Count(x => x.Kind == "BelowMinimum"), governed.Count(x => x.Kind is "DifferentTime" or "MissingFromPlatform" or "ExtraOnPlatform"), shown.Count(x => x.Severity == "Unknown") } :
                            new[] { coverageRows.Sum(d => d.Count), governed.Count(x => x.Kind == "AboveMaximum"), governed.Count(x => x.Kind == "OverlappingTime"), shown.Count(x => x.Severity == "Unknown") };
                        for (int i = 0; i < values.Length; i++) metricValues[i].Text = values[i].ToString();
                        // A zero total with no day of known coverage shows a dash, so an unchecked
                        // day is not read as a confirmed empty one.
                        if (!result!.YouTubeAlignment && values[0] == 0 && !coverageRows.Any(d => d.CoverageKnown)) metricValues[0].Text = "—";
                        int pages = 1, totalRows = 0;
                        if (tab == "Findings")
                        {
                            // "All findings" is matched by text; otherwise index 0 keeps warnings
                            // and unknowns, 1 warnings, 2 unknowns and 3 info.
                            var filtered = shown.Where(x => Convert.ToString(filter.SelectedItem) == "All findings" ||
                                (filter.SelectedIndex == 0 && (x.Severity == "Warning" || x.Severity == "Unknown")) ||
                                (filter.SelectedIndex == 1 && x.Severity == "Warning") || (filter.SelectedIndex == 2 && x.Severity == "Unknown") ||
                                (filter.SelectedIndex == 3 && x.Severity == "Info")).ToList();
                            // Warnings come first, then unknowns, then everything else, each
                            // sorted by date and platform.
                            var ordered = filtered.OrderBy(x => x.Severity == "Warning" ? 0 : x.Severity == "Unknown" ? 1 : 2)
                                .ThenBy(x => x.Date).ThenBy(x => x.Platform).ToList();
                            // Eight rows per page: 17 findings give ceil(2.125) = 3 pages, while
                            // zero findings still give one page; the clamp keeps the page valid
                            // after a filter narrows the list.
                            totalRows = ordered.Count; pages = Math.Max(1, (int)Math.Ceiling(totalRows / 8.0)); pageIndex = Math.Min(pageIndex, pages - 1);
                            foreach (var item in ordered.Skip(pageIndex * 8).Take(8)) body.Children.Add(owner.ConformanceFindingRow(item, w, zone));
                            if (totalRows == 0) {
                                // The empty message distinguishes no connected platforms, no
                                // findings for the platform, and findings hidden by the filter.
                                TextBlock none = owner.Text(checkedPlatforms.Count == 0 ? "Connect a platform in Accounts to check its schedule." : shown.Count == 0 ? "No issues found for the selected schedule." : "No findings in this filter.", 13d, owner.Muted, false);
                                none.Margin = new Thickness(8, 24, 8, 20); body.Children.Add(none);
                            }
                        }
                        else if (tab == "Daily coverage")
                        {
                            var dates = coverageRows.Select(x => x.Date).Distinct().OrderBy(x => x).ToList();
                            var platforms = checkedPlatforms.Where(x => selectedPlatform == "All platforms" || x == selectedPlatform).ToList();
                            // A null day makes this the header row.
                            body.Children.Add(owner.ConformanceDayRow(null, platforms, days, true, result!.MinimumPerDay, maximum));
                            totalRows = dates.Count; pages = Math.Max(1, (int)Math.Ceiling(totalRows / 8.0)); pageIndex = Math.Min(pageIndex, pages - 1);
                            foreach (string day in dates.Skip(pageIndex * 8).Take(8)) body.Children.Add(owner.ConformanceDayRow(day, platforms, days, false, result!.MinimumPerDay, maximum));
                            if (totalRows == 0) {
                                TextBlock none = owner.Text("No daily coverage was returned for these dates.", 13d, owner.Muted, false);
                                none.Margin = new Thickness(5, 16, 5, 12); body.Children.Add(none);
                            }
                        }
                        else
                        {
                            TextBlock note = owner.Text("Counts cover upcoming platform schedules and dated Midnight jobs. Partial coverage cannot confirm an empty day.", AccountBodySize, owner.Muted, false);
                            note.Margin = new Thickness(0, 4, 0, 10); body.Children.Add(note);
                            var platforms = checkedPlatforms.Where(x => selectedPlatform == "All platforms" || x == selectedPlatform).ToList();
                            // The sources tab is not paged: the page resets to 0 and pages stays
                            // 1, so both pager buttons are disabled.
                            totalRows = platforms.Count; pageIndex = 0;
                            foreach (string name in platforms)
                            {
                                var checks = sources.Where(x => x.Platform == name).ToList();
                                // A platform is complete only if it has at least one coverage
                                // entry and every entry has a current identity, is complete and is
                                // fresh.
                                bool complete = checks.Count > 0 && checks.All(x => x.IdentityCurrent && x.Complete && MainWindow.ConformanceFresh(x.ObservedUtc));
                                // DateTime.MinValue marks a platform with no coverage entries, and
                                // it selects the "No check recorded" text.
                                DateTime observed = checks.Count == 0 ? DateTime.MinValue : checks.Max(x => x.ObservedUtc);
                                var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
                                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) }); row.ColumnDefinitions.Add(new ColumnDefinition());
                                row.Children.Add(owner.PlatformChip(name));
                                // An unverified account takes precedence over both the confirmed
                                // and the partial coverage wording.
                                var text = owner.Stack(owner.Text(name + " · " + (complete ? "Fresh complete cache" : "Needs verification"), 12d, owner.Ink, true), owner.Text(observed == DateTime.MinValue ? "No check recorded" : "Last checked " + MainWindow.ConformanceTime(observed, zone) + " · " + (checks.Any(x => !x.IdentityCurrent) ? "Current account not verified" : complete ? "Coverage confirmed" : "Partial or stale coverage"), AccountBodySize, owner.Muted, false));
                                Grid.SetColumn(text, 1); row.Children.Add(text);
                                body.Children.Add(new Border { Child = row, Padding = new Thickness(9, 10, 9, 7), BorderBrush = Hex("#E1E7EF"), BorderThickness = new Thickness(0, 0, 0, 1) });
                            }
                        }
                        // Both buttons dock right in insertion order, so next sits at the far
                        // right, previous sits to its left, and the label fills the remaining
                        // space.
                        var next = owner.Button("›", () => { pageIndex = Math.Min(pages - 1, pageIndex + 1); render(); }); next.Padding = new Thickness(9, 4, 9, 4); next.IsEnabled = pageIndex + 1 < pages; DockPanel.SetDock(next, Dock.Right); pager.Children.Add(next);
                        var prev = owner.Button("‹", () => { pageIndex = Math.Max(0, pageIndex - 1); render(); }); prev.Padding = new Thickness(9, 4, 9, 4); prev.IsEnabled = pageIndex > 0; DockPanel.SetDock(prev, Dock.Right); pager.Children.Add(prev);
                        var label = owner.Text("Page " + (pageIndex + 1) + " of " + pages + " · " + totalRows + " " + (tab == "Daily coverage" ? "dates" : tab == "Sources" ? "sources" : "findings"), AccountBodySize, owner.Muted, false); label.VerticalAlignment = VerticalAlignment.Center; pager.Children.Add(label);
            }

            /// <summary>
            /// Changing the platform or filter returns to the first page, because the old index may
            /// exceed the new result count.
            /// </summary>
            public void OnPlatformSelectionChanged(object? _, SelectionChangedEventArgs __)
            {
                        pageIndex = 0; render();
            }

            public void OnFilterSelectionChanged(object? _, SelectionChangedEventArgs __)
            {
                        pageIndex = 0; render();
            }
        }
    }
}
