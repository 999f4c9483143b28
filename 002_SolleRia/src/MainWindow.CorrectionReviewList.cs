/*
 * Renders the schedule-correction review list and keeps it current. Render reads the scoped
 * actions and drops stale selections. It writes the summary and guidance text, then filters,
 * sorts, groups and pages the actions into rows with checkboxes and buttons. Last, it records
 * nextTransition, the next moment the list's state can change, and the timer tick re-renders when
 * that moment arrives. The handlers share currentPage, selected, nextTransition and running. The
 * nested classes hold the same tests, ids and row state that Render builds inline, as named
 * members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        private sealed partial class CorrectionReviewState
        {
            /// <summary>
            /// Rebuilds both panels from scratch on each call, so every handler that changes state
            /// ends by calling render again.
            /// </summary>
            public void Render()
            {
                // One instant is used for every count, filter and row state in this pass, so a
                // proposal cannot be counted as ready in the summary but shown as expired in its
                // row.
                var now = DateTime.UtcNow;
                var actions = scoped().ToList();
                // Removes selected ids whose action no longer exists or can no longer be applied
                // at this instant, so checks from an earlier render never carry over to a lapsed
                // proposal.
                selected.RemoveWhere(id => !actions.Any(a => a.Id == id && MainWindow.CanApplyProposal(a, now)));
                body.Children.Clear();
                pages.Children.Clear();
                var readyMoves = actions.Count(a => UnifiedScheduleCorrection.IsRoutineMove(a, now));
                var toVerify = actions.Count(MainWindow.PendingReadback);
                var verified = actions.Count(a => a.Status == "Verified");
                // Review is the remainder after the other three counts. For example, 10 actions
                // with 3 ready, 2 to verify and 1 verified leave 4 that need review.
                var needReview = actions.Count - readyMoves - toVerify - verified;
                var summaryParts = new List<string>();
                if (readyMoves > 0) summaryParts.Add(readyMoves + (readyMoves == 1 ? " post ready to move" : " posts ready to move"));
                if (toVerify > 0) summaryParts.Add(toVerify + " to verify");
                if (needReview > 0) summaryParts.Add(needReview + (needReview == 1 ? " needs review" : " need review"));
                if (verified > 0) summaryParts.Add(verified + " verified");
                // With the counts above, the summary reads "3 posts ready to move · 2 to verify ·
                // 4 need review · 1 verified". When every count is zero, the text depends on
                // warningCount: above zero means the check did not cover everything.
                summary.Text = summaryParts.Count > 0 ? string.Join("   ·   ", summaryParts) : warningCount > 0 ? "Schedule check incomplete" : "No schedule changes";
                guidance.Visibility = Visibility.Visible;
                // The first matching condition wins, and choosing mode overrides all of them. The
                // order runs from batch moves, to proposals that need a new time, to individually
                // applicable items, then verification, review, verified and warnings.
                guidance.Text = choosing ? "Select individual changes to apply." : readyMoves > 0 ? "Apply the proposed posting times together. MM checks each result." : actions.Any(a => MainWindow.CanRetargetProposal(a, now) && !MainWindow.CanApplyProposal(a, now)) ? "Choose a future time for the proposal below." : actions.Any(a => MainWindow.CanApplyProposal(a, now)) ? "Use Choose changes to review and apply individual updates." : toVerify > 0 ? "Choose Verify pending to check earlier changes on the platforms." : needReview > 0 ? "Review the platform findings below." : verified > 0 ? "The platforms confirmed these changes." : warningCount > 0 ? "Open Review tools to see which schedules MM could check." : "The check found no changes to apply.";
                var query = search.Text.Trim();
                // Search text is matched case-insensitively against title, platform and remote id
                // joined by spaces, and an empty query lets everything through. Results sort by
                // the priority delegate, then by the new time, falling back to the old time, with
                // timeless items last.
                var items = actions.Where(a => query.Length == 0 || ((a.Title ?? "") + " " + a.Platform + " " + a.RemoteId).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).Where(a =>
                {
                    // Filter indexes: 0 or -1 (nothing selected) shows all, 1 ready moves, 2 items
                    // needing review, 3 pending readback, 4 verified. Any other index shows
                    // nothing.
                    if (filter.SelectedIndex <= 0) return true;
                    if (filter.SelectedIndex == 1) return UnifiedScheduleCorrection.IsRoutineMove(a, now);
                    if (filter.SelectedIndex == 2) return !UnifiedScheduleCorrection.IsRoutineMove(a, now) && !MainWindow.PendingReadback(a) && a.Status != "Verified";
                    if (filter.SelectedIndex == 3) return MainWindow.PendingReadback(a);
                    return filter.SelectedIndex == 4 && a.Status == "Verified";
                }).OrderBy(a => priority(a, now)).ThenBy(a => a.NewUtc ?? a.OldUtc ?? DateTime.MaxValue).ToList();
                // Distinct ids of the ready moves that survive search and filter. They are set
                // before sync() runs, so sync sees this render's visible set.
                displayedMoves = items.Where(a => UnifiedScheduleCorrection.IsRoutineMove(a, now)).Select(a => a.Id).Distinct().ToList();
                // When a search or filter narrows the view outside choosing mode, the guidance
                // states how many ready moves remain visible. For example, 2 gives "The batch
                // includes 2 matching posts."
                if (!choosing && (query.Length > 0 || filter.SelectedIndex > 0) && readyMoves > 0) guidance.Text = displayedMoves.Count == 0 ? "No ready moves match this filter." : "The batch includes " + displayedMoves.Count + (displayedMoves.Count == 1 ? " matching post." : " matching posts.");
                sync();
                // Paging counts groups from ProposalGroup, not rows, so one page can hold more
                // than eight rows.
                var groups = items.GroupBy(MainWindow.ProposalGroup).ToList();
                // Ceiling division into pages of 8 groups. For example, 17 groups give (17 + 7) /
                // 8 = 3 pages, and 0 groups still give 1 page.
                var pageCount = Math.Max(1, (groups.Count + 8 - 1) / 8);
                // Pulls the page back when the list shrinks. For example, being on page index 2
                // when only 1 page remains resets to index 0.
                currentPage = Math.Min(currentPage, pageCount - 1);
                foreach (var group in groups.Skip(currentPage * 8).Take(8))
                {
                    var stack = new StackPanel();
                    var groupTitle = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
                    var groupSample = group.First();
                    // A media key starting with "source-sha256:" carries a hash after the prefix.
                    // A thumbnail is added only when a video with that hash is found, compared
                    // case-insensitively.
                    if ((groupSample.MediaKey ?? "").StartsWith("source-sha256:", StringComparison.Ordinal))
                    {
                        var hash = groupSample.MediaKey.Substring("source-sha256:".Length);
                        var video = host.Videos.FirstOrDefault(v => string.Equals(v.Hash, hash, StringComparison.OrdinalIgnoreCase));
                        if (video != null)
                        {
                            var preview = host.Thumbnail(video, 30, false, true, false, false);
                            preview.Margin = new Thickness(0, 0, 8, 0);
                            groupTitle.Children.Add(preview);
                        }
                    }
                    // The group title falls back to "Video", is capped in height with an ellipsis,
                    // and shows the full title as a tooltip.
                    var titleText = host.Text(groupSample.Title ?? "Video", 14, host.Ink, true);
                    titleText.MaxHeight = 40;
                    titleText.TextTrimming = TextTrimming.CharacterEllipsis;
                    titleText.ToolTip = groupSample.Title;
                    groupTitle.Children.Add(titleText);
                    stack.Children.Add(groupTitle);
                    foreach (var entry in group)
                    {
                        var item = entry;
                        var row = new Grid();
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        row.ColumnDefinitions.Add(new ColumnDefinition());
                        var canApply = MainWindow.CanApplyProposal(item, now);
                        // Checkboxes appear only in choosing mode and only for applicable
                        // proposals. They are disabled when there is no apply action.
                        if (choosing && canApply)
                        {
                            var select = new CheckBox { IsEnabled = apply != null, IsChecked = selected.Contains(item.Id), Margin = new Thickness(0, 6, 9, 0), VerticalAlignment = VerticalAlignment.Top };
                            AutomationProperties.SetName(select, "Select " + item.Platform + " change for " + item.Title);
                            // Applicability is re-tested at click time because the proposal may
                            // have lapsed since rendering. A lapsed item is unchecked and passed
                            // to expire instead of being selected.
                            select.Checked += delegate { if (!MainWindow.CanApplyProposal(item, DateTime.UtcNow)) { select.IsChecked = false; expire(DateTime.UtcNow); return; } selected.Add(item.Id); sync(); };
                            select.Unchecked += delegate { selected.Remove(item.Id); sync(); };
                            row.Children.Add(select);
                        }
                        var details = new StackPanel();
                        Grid.SetColumn(details, 1);
                        row.Children.Add(details);
                        var header = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
                        var platformChip = host.PlatformChip(item.Platform, null);
                        platformChip.Margin = new Thickness(0, 3, 6, 2);
                        header.Children.Add(platformChip);
                        var platformText = host.Text(item.Platform, 12, host.Ink, true);
                        platformText.Margin = new Thickness(0, 2, 10, 0);
                        header.Children.Add(platformText);
                        // Maps the action kind to a short verb, and any unrecognised kind shows as
                        // "Platform review".
                        var actionName = item.Kind == "ScheduleUpdate" ? "Move" : item.Kind == "MetadataUpdate" ? "Metadata" : item.Kind == "RequiresUpload" ? "Upload" : "Platform review";
                        var status = host.Text(actionName + " · " + MainWindow.ProposalStatus(item, now), 12, host.Muted, false);
                        status.Margin = new Thickness(0, 2, 0, 0);
                        header.Children.Add(status);
                        details.Children.Add(header);
                        // The blocked reason appears only for open items, that is, neither
                        // awaiting readback nor verified. Long text is cut to two lines with the
                        // full text in a tooltip.
                        if (!string.IsNullOrWhiteSpace(item.BlockedReason) && !MainWindow.PendingReadback(item) && item.Status != "Verified")
                        {
                            var reason = host.Text(item.BlockedReason, 12, host.Ink, false);
                            reason.Margin = new Thickness(0, 2, 0, 0);
                            reason.TextTrimming = TextTrimming.CharacterEllipsis;
                            reason.MaxHeight = 36;
                            reason.ToolTip = item.BlockedReason;
                            details.Children.Add(reason);
                        }
                        var timeRow = new Grid { Margin = new Thickness(0, 2, 0, 0) };
                        var times = new WrapPanel();
                        // The current and proposed times each appear only when present, so a row
                        // can show one, both or neither.
                        if (item.OldUtc != null)
                        {
                            var current = host.Text("Current  " + host.CorrectionTime(item.OldUtc, zone), 12, host.Muted, false);
                            current.Margin = new Thickness(0, 3, 14, 3);
                            times.Children.Add(current);
                        }
                        if (item.NewUtc != null)
                        {
                            var proposed = host.Text("Proposed  " + host.CorrectionTime(item.NewUtc, zone), 12, host.Ink, true);
                            proposed.Margin = new Thickness(0, 3, 0, 3);
                            times.Children.Add(proposed);
                        }
                        times.VerticalAlignment = VerticalAlignment.Center;
                        var commandLine = new WrapPanel();
                        var routineMove = UnifiedScheduleCorrection.IsRoutineMove(item, now);
                        // Marks items whose target time can be changed but which cannot be applied
                        // as they stand.
                        var editableProblem = MainWindow.CanRetargetProposal(item, now) && !MainWindow.CanApplyProposal(item, now);
                        if (choosing || editableProblem)
                        {
                            if (MainWindow.CanRetargetProposal(item, now))
                            {
                                commandLine.Children.Add(host.ScheduleReviewButton("Choose time", delegate
                                {
                                    // A successful edit clears the whole selection, not just this
                                    // item, before re-rendering, because the plan has changed.
                                    if (host.EditCorrectionTarget(window, plan, item))
                                    {
                                        selected.Clear();
                                        tell("Proposed time updated.");
                                        render();
                                    }
                                }, false));
                            }
                        }
                        // Details appears in choosing mode, or for items that are neither ready
                        // moves nor retargetable problems. Ready moves outside choosing mode get
                        // no per-row buttons.
                        if (choosing || (!routineMove && !editableProblem))
                            commandLine.Children.Add(host.ScheduleReviewButton("Details", delegate { host.ShowProposalDetails(window, item, zone, refresh); }, false));
                        timeRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        timeRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        timeRow.ColumnDefinitions.Add(new ColumnDefinition());
                        timeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        timeRow.Children.Add(times);
                        timeRow.Children.Add(commandLine);
                        // The compact layout moves the buttons under the times, aligned left, and
                        // lets the times span both columns. The wide layout keeps the buttons
                        // right-aligned beside the times.
                        Action<bool> compact = delegate(bool small)
                        {
                            Grid.SetRow(commandLine, small ? 1 : 0);
                            Grid.SetColumn(commandLine, small ? 0 : 1);
                            Grid.SetColumnSpan(times, small ? 2 : 1);
                            commandLine.HorizontalAlignment = small ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                        };
                        // The first layout follows the window width (under 720). Later resizes
                        // follow the row's own width (under 595), so the row re-lays itself
                        // without a full render.
                        compact(window.Width < 720);
                        timeRow.SizeChanged += delegate(object sender, SizeChangedEventArgs e) { if (e.WidthChanged) compact(e.NewSize.Width < 595); };
                        details.Children.Add(timeRow);
                        stack.Children.Add(row);
                    }
                    // Each group is wrapped in a border that draws only a bottom line, separating
                    // groups.
                    body.Children.Add(new Border { Child = stack, BorderBrush = AppearancePreferences.Brush("Border"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(2, 8, 2, 8) });
                }
                // The empty message tells "nothing proposed" apart from "nothing matches the
                // search and filter".
                if (groups.Count == 0) body.Children.Add(host.Text(actions.Count == 0 ? "No changes proposed for this check." : "No changes match your search and filter.", 13, host.Muted, false));
                // The pager appears only when there are several pages. Previous is disabled on the
                // first page and Next on the last, so currentPage stays in range.
                if (pageCount > 1)
                {
                    var previous = host.ScheduleReviewButton("Previous", delegate { currentPage--; render(); list.ScrollToTop(); }, false);
                    previous.IsEnabled = currentPage > 0;
                    pages.Children.Add(previous);
                    var pageText = host.Text("Page " + (currentPage + 1) + " of " + pageCount, 12, host.Muted, false);
                    pageText.VerticalAlignment = VerticalAlignment.Center;
                    pageText.Margin = new Thickness(2, 0, 9, 0);
                    pages.Children.Add(pageText);
                    var next = host.ScheduleReviewButton("Next", delegate { currentPage++; render(); list.ScrollToTop(); }, false);
                    next.IsEnabled = currentPage + 1 < pageCount;
                    pages.Children.Add(next);
                }
                pages.Visibility = pageCount > 1 ? Visibility.Visible : Visibility.Collapsed;
                // Earliest future moment among open actions, drawn from the old time, 15 minutes
                // before the new time, the new time, and 24 hours after observation for ready
                // moves. For example, at 10:00 a new time of 10:30 contributes 10:15. The MinValue
                // guard keeps the subtraction from going below DateTime.MinValue. With no
                // candidate the value is MaxValue, so the timer never re-renders.
                nextTransition = actions.Where(a => a.Status != "Verified" && !MainWindow.PendingReadback(a)).SelectMany(a => new DateTime?[] { a.OldUtc, (a.NewUtc ?? DateTime.MinValue) > DateTime.MinValue.AddMinutes(15) ? a.NewUtc.Value.AddMinutes(-15) : (DateTime?)null, a.NewUtc, UnifiedScheduleCorrection.IsRoutineMove(a, now) ? a.ObservedUtc.AddHours(24) : (DateTime?)null }).Where(t => t.HasValue && t.Value > now).Select(t => t.Value).DefaultIfEmpty(DateTime.MaxValue).Min();
            }
            /// <summary>
            /// Ignored while a run is in progress. Otherwise it returns to the first page, clears
            /// the selection, renders and scrolls to the top.
            /// </summary>
            public void ResetAndRender()
            {
                if (running) return;
                currentPage = 0;
                selected.Clear();
                render();
                list.ScrollToTop();
            }
            public void OnSearchTextChanged(object sender, TextChangedEventArgs e)
            {
                // The placeholder hint shows only while the search box is empty.
                hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                filtered();
            }
            public void OnFilterSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                filtered();
            }
            public void OnTimerTick(object sender, EventArgs e)
            {
                // Ticks before nextTransition, or during a run, do nothing, so the list is rebuilt
                // only when some item's state can have changed.
                if (!running && DateTime.UtcNow >= nextTransition) render();
            }
            public void OnWindowLoaded(object sender, RoutedEventArgs e)
            {
                timer.Start();
            }
            public void OnWindowClosing(object sender, CancelEventArgs e)
            {
                // While a run is active, closing is refused and cancellation is requested instead.
                // The user must close again once the run stops.
                if (running) { cancellation.Cancel(); e.Cancel = true; tell("Stopping. You can verify any outstanding changes here."); }
            }
            public void OnWindowClosed(object sender, EventArgs e)
            {
                // The timer stops before the cancellation source is disposed, so a late tick has
                // no run to consult.
                timer.Stop();
                cancellation.Dispose();
            }
            /// <summary>
            /// Reads the clock on each call rather than using a shared instant, so results may
            /// differ from Render's for items at a boundary.
            /// </summary>
            private static bool IsNotRoutineMove(UnifiedCorrectionAction a)
            {
                return !UnifiedScheduleCorrection.IsRoutineMove(a, DateTime.UtcNow);
            }
            private static bool IsVerified(UnifiedCorrectionAction a)
            {
                return a.Status == "Verified";
            }
            /// <summary>
            /// Uses the same ordering key as Render: new time, else old time, else last.
            /// </summary>
            private static DateTime SortTime(UnifiedCorrectionAction a)
            {
                return a.NewUtc ?? a.OldUtc ?? DateTime.MaxValue;
            }
            private static string IdOf(UnifiedCorrectionAction a)
            {
                return a.Id;
            }
            /// <summary>
            /// Open means neither verified nor awaiting readback, the same set that feeds
            /// nextTransition.
            /// </summary>
            private static bool IsOpen(UnifiedCorrectionAction a)
            {
                return a.Status != "Verified" && !MainWindow.PendingReadback(a);
            }
            /// <summary>
            /// Expects a value to be present and is meant for times already filtered by HasValue.
            /// </summary>
            private static DateTime ValueOf(DateTime? t)
            {
                return t.Value;
            }
            /// <summary>
            /// Holds a workspace state, the ids chosen for a batch, and a supplier of the current
            /// candidates for those ids.
            /// </summary>
            internal sealed class SelectionScope
            {
                public CorrectionReviewState scope;
                public List<string> ids;
                public Func<List<UnifiedCorrectionAction>> candidates;
                public SelectionScope()
                {
                }
                public List<UnifiedCorrectionAction> SelectedCandidates()
                {
                    // Re-reads the scoped actions and keeps those whose id is in the list. The
                    // order follows the scoped list, not the id list.
                    return scope.scoped().Where(a => ids.Contains(a.Id)).ToList();
                }
                public bool SelectionCurrent()
                {
                    var current = candidates();
                    var now = DateTime.UtcNow;
                    // The selection counts as current only when the candidate count equals the id
                    // count and each candidate is in this workspace and carries an id equal to its
                    // recomputed ActionId. Each must also be applicable in choosing mode, or a
                    // ready move otherwise.
                    return current.Count == ids.Count && current.All(a => a.WorkspaceId == scope.workspace && a.Id == UnifiedScheduleCorrection.ActionId(a) && (scope.choosing ? MainWindow.CanApplyProposal(a, now) : UnifiedScheduleCorrection.IsRoutineMove(a, now)));
                }
                public string Describe(UnifiedCorrectionAction a)
                {
                    // Two lines: the platform and title (falling back to "Video"), then "old →
                    // new" in the review's zone. Metadata updates show "Update post details"
                    // instead of times.
                    return a.Platform + " · " + (string.IsNullOrWhiteSpace(a.Title) ? "Video" : a.Title) + "\n" + (a.Kind == "MetadataUpdate" ? "Update post details" : scope.host.CorrectionTime(a.OldUtc, scope.zone) + " → " + scope.host.CorrectionTime(a.NewUtc, scope.zone));
                }
            }
            /// <summary>
            /// Bundles one render's instant, actions and query so the row and filter tests share
            /// them.
            /// </summary>
            internal sealed class RenderScope
            {
                public CorrectionReviewState scope;
                public DateTime now;
                public List<UnifiedCorrectionAction> actions;
                public string query;
                public RenderScope()
                {
                }
                public bool SelectionExpired(string id)
                {
                    // True when the id no longer names an action that can be applied at this
                    // scope's instant, the same test Render uses to prune selections.
                    return !actions.Any(a => a.Id == id && MainWindow.CanApplyProposal(a, now));
                }
                public bool IsRoutineMove(UnifiedCorrectionAction a)
                {
                    return UnifiedScheduleCorrection.IsRoutineMove(a, now);
                }
                public bool NeedsNewTime(UnifiedCorrectionAction a)
                {
                    return MainWindow.CanRetargetProposal(a, now) && !MainWindow.CanApplyProposal(a, now);
                }
                public bool CanApply(UnifiedCorrectionAction a)
                {
                    return MainWindow.CanApplyProposal(a, now);
                }
                /// <summary>
                /// Nested form of Render's filter. Each branch that does not select the item falls
                /// through to the verified test. For example, index 2 with a ready move skips to
                /// the index 4 check and returns false, while index 0 returns true at once.
                /// </summary>
                public bool Matches(UnifiedCorrectionAction a)
                {
                    if (query.Length == 0 || ((a.Title ?? "") + " " + a.Platform + " " + a.RemoteId).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (scope.filter.SelectedIndex > 0)
                        {
                            if (scope.filter.SelectedIndex != 1 || !UnifiedScheduleCorrection.IsRoutineMove(a, now))
                            {
                                if (scope.filter.SelectedIndex != 2 || UnifiedScheduleCorrection.IsRoutineMove(a, now) || MainWindow.PendingReadback(a) || !(a.Status != "Verified"))
                                {
                                    if (scope.filter.SelectedIndex != 3 || !MainWindow.PendingReadback(a))
                                    {
                                        return scope.filter.SelectedIndex == 4 && a.Status == "Verified";
                                    }
                                }
                            }
                        }
                        return true;
                    }
                    return false;
                }
                public int Priority(UnifiedCorrectionAction a)
                {
                    return scope.priority(a, now);
                }
                public bool IsDisplayedMove(UnifiedCorrectionAction a)
                {
                    return UnifiedScheduleCorrection.IsRoutineMove(a, now);
                }
                public void PreviousPage()
                {
                    // Changes the page without bounds checks, relying on the pager's disabled
                    // buttons to keep the index in range.
                    scope.currentPage--;
                    scope.render();
                    scope.list.ScrollToTop();
                }
                public void NextPage()
                {
                    scope.currentPage++;
                    scope.render();
                    scope.list.ScrollToTop();
                }
                public IEnumerable<DateTime?> TransitionTimes(UnifiedCorrectionAction a)
                {
                    // Same four candidate times as Render's nextTransition, including the guard
                    // against subtracting below MinValue.
                    return new DateTime?[] { a.OldUtc, (a.NewUtc ?? DateTime.MinValue) > DateTime.MinValue.AddMinutes(15) ? a.NewUtc.Value.AddMinutes(-15) : (DateTime?)null, a.NewUtc, UnifiedScheduleCorrection.IsRoutineMove(a, now) ? a.ObservedUtc.AddHours(24) : (DateTime?)null };
                }
                public bool IsUpcoming(DateTime? t)
                {
                    return t.HasValue && t.Value > now;
                }
            }
            /// <summary>
            /// Matches videos by hash, case-insensitively, as in the thumbnail lookup.
            /// </summary>
            internal sealed class HashMatch
            {
                public CorrectionReviewState.RenderScope renderScope;
                public CorrectionReviewState scope;
                public string hash;
                public HashMatch()
                {
                }
                public bool Matches(Video v)
                {
                    return string.Equals(v.Hash, hash, StringComparison.OrdinalIgnoreCase);
                }
            }
            internal sealed partial class ProposalRow
            {
                public CorrectionReviewState.RenderScope renderScope;
                public CorrectionReviewState scope;
                public UnifiedCorrectionAction item;
                public WrapPanel times;
                public WrapPanel commandLine;
                public Action<bool> compact;
                public ProposalRow()
                {
                }
                /// <summary>
                /// Unchecking removes the id without re-testing applicability, then syncs.
                /// </summary>
                public void OnUnchecked(object sender, RoutedEventArgs e)
                {
                    scope.selected.Remove(item.Id);
                    scope.sync();
                }
            }
        }
    }
}
