/*
 * Builds the Command Center page and handles its actions, and also resolves imported schedule rows
 * into per-post groups for the Tomorrow view. Each tile click goes through RunQuickCommand, which
 * logs a "Command:" line. UpdateRecentCommands reads those lines back from state.Activity to fill
 * the history card. Schedule-check summaries are cached in commandScheduleResults under a
 * workspace-plus-platform key by RefreshCommandScheduleSummary, and UpdateCommandScheduleStatus
 * shows the entry matching the current workspace and the platform picked in the combo box.
 * TomorrowTargets links each row to a local video or link group and then groups rows sharing a UTC
 * time and a source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private void StartCommandSchedulePost(string[] destinations)
        {
            // Today's date is passed as the initial day, and the same array serves as both the
            // offered destinations and the preselected ones.
            ChooseSchedulerVideo("Schedule a post", video => ChooseCommandPostingTime(video, LocalNow().Date, destinations, destinations));
        }

        private void RunQuickCommand(string label, Action handler)
        {
            // The "Command:" prefix is what UpdateRecentCommands filters on, so the history list
            // picks up only lines written here. The line is logged before the list refresh and
            // before the handler runs.
            Log("Command: " + label + " requested.");
            if (page == "Command Center") UpdateRecentCommands();
            handler();
        }

        private void UpdateRecentCommands()
        {
            // commandRecent is null until CommandCenter has built the page, so a call before then
            // does nothing.
            if (commandRecent == null) return;
            commandRecent.Children.Clear();
            // Only the current workspace's command entries are kept, newest first, capped at
            // commandHistoryLimit. fitHistory sets that cap to a value from 3 to 10.
            var recent = state.Activity
                .Where(a => a.WorkspaceId == Wid && a.Message.StartsWith("Command:", StringComparison.Ordinal))
                .OrderByDescending(a => a.Utc)
                .Take(commandHistoryLimit)
                .ToList();
            if (recent.Count == 0) commandRecent.Children.Add(Text("No commands recorded yet.", 12, Muted, false));
            foreach (var entry in recent)
            {
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                var when = Text(entry.Utc.ToLocalTime().ToString("MMM d, h:mm tt"), 12, Muted, false);
                DockPanel.SetDock(when, Dock.Right);
                row.Children.Add(when);
                // The prefix is stripped for display, so "Command: Schedule a post requested."
                // shows as "Schedule a post requested.".
                row.Children.Add(Text(entry.Message.Substring("Command:".Length).Trim(), 13, Ink, false));
                commandRecent.Children.Add(row);
            }
        }

        internal static string CommandScheduleResult(UnifiedCorrectionPlan plan, string scope, DateTime now)
        {
            if (plan == null) return "";
            // Only actions in the plan's own workspace and in the chosen platform scope are
            // counted.
            List<UnifiedCorrectionAction> actions = plan.Actions.Where(a => a.WorkspaceId == plan.WorkspaceId && IncludesSchedulePlatform(scope, a.Platform)).ToList();
            int verified = actions.Count(a => a.Status == "Verified");
            int pending = actions.Count(a => PendingReadback(a));
            int approved = actions.Count(a => CanApplyProposal(a, now));
            // Attention is whatever is left after the other three counts. With 5 actions, 2
            // verified, 1 pending and 1 approved, it is 1, and the result reads "2 verified · 1
            // awaiting verification · 1 ready for review · 1 needs attention". A zero or negative
            // remainder adds nothing.
            int attention = actions.Count - verified - pending - approved;
            List<string> parts = new List<string>();
            if (verified > 0) parts.Add(verified + " verified");
            if (pending > 0) parts.Add(pending + " awaiting verification");
            if (approved > 0) parts.Add(approved + " ready for review");
            if (attention > 0) parts.Add(attention + (attention == 1 ? " needs attention" : " need attention"));
            // Blank warning strings are ignored. Any non-blank warning adds "limited coverage" but
            // no count.
            int warnings = plan.RefreshWarnings == null ? 0 : plan.RefreshWarnings.Count(s => !string.IsNullOrWhiteSpace(s));
            if (warnings > 0) parts.Add("limited coverage");
            if (parts.Count == 0) parts.Add("no conflicts found");
            return "Last check " + plan.GeneratedUtc.ToLocalTime().ToString("MMM d, h:mm tt") + " · " + string.Join(" · ", parts);
        }

        private void RefreshCommandScheduleSummary(UnifiedCorrectionPlan plan, string scope)
        {
            if (plan == null) return;
            // An empty scope is stored under "All platforms", the combo box's first item, so the
            // key matches what UpdateCommandScheduleStatus looks up.
            scope = string.IsNullOrEmpty(scope) ? "All platforms" : scope;
            commandScheduleResults[plan.WorkspaceId + "\n" + scope] = CommandScheduleResult(plan, scope, DateTime.UtcNow);
            // The cache is always written, but the visible label is refreshed only when this page
            // is open for the same workspace and platform. Other summaries appear when the user
            // switches to them.
            if (page == "Command Center" && plan.WorkspaceId == Wid && scope == commandPlatform) UpdateCommandScheduleStatus();
        }

        private void UpdateCommandScheduleStatus()
        {
            if (commandScheduleStatus == null) return;
            string summary;
            bool available = commandScheduleResults.TryGetValue(Wid + "\n" + commandPlatform, out summary);
            // With no cached summary for this workspace and platform, the label is emptied and
            // collapsed rather than left showing another scope's text.
            commandScheduleStatus.Text = available ? summary : "";
            commandScheduleStatus.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CommandCenter()
        {
            var chooser = new DockPanel { Margin = new Thickness(0, 3, 0, 16) };
            var scope = new ComboBox { Width = 150, MinHeight = 30, ItemsSource = new[] { "All platforms", "YouTube", "Instagram", "Facebook", "TikTok" }, SelectedItem = commandPlatform, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(scope, "Command platform");
            // commandPlatform is read again at click time by every tile's Open call, so changing
            // it here redirects all tiles without rebuilding them.
            scope.SelectionChanged += (_, __) => { if (scope.SelectedItem == null) return; commandPlatform = (string)scope.SelectedItem; UpdateCommandScheduleStatus(); };
            DockPanel.SetDock(scope, Dock.Right); chooser.Children.Add(scope);
            chooser.Margin = new Thickness(0);
            content.Children.Add(WorkspacePageHeader("Command Center", FriendlyZone(), chooser));
            var deck = new UniformGrid { Margin = new Thickness(-5, 0, -5, 11) };
            foreach (var card in CommandCards)
            {
                var item = card; Button tile = null;
                // The lambda reads commandPlatform when the tile is clicked, not when it is built.
                tile = CommandAutomationTile(item.Icon, item.Label, item.Description, () => item.Open(this, commandPlatform), item.Featured);
                if (item.Label == "Pending destinations")
                {
                    // CommandAutomationTile stores the description TextBlock in Tag, so this
                    // card's second line can be rewritten in place.
                    var detail = (TextBlock)tile.Tag;
                    Action updateCount = () =>
                    {
                        detail.Text = CommandReleaseDestination.PendingSummary(CommandDeliveries.Where(r => r.WorkspaceId == Wid && IncludesSchedulePlatform(commandPlatform, r.Platform)), item.Description);
                        AutomationProperties.SetHelpText(tile, detail.Text);
                    };
                    updateCount();
                    // The pending count is recomputed whenever the platform changes, because it
                    // filters deliveries by commandPlatform.
                    scope.SelectionChanged += (_, __) => updateCount();
                }
                deck.Children.Add(tile);
            }
            Action<double> sizeCards = width =>
            {
                // Width picks the column count. For example, 700 gives 3 columns, and 1010 or more
                // also raises every tile to 148 high.
                int columns = width >= 820 ? 4 : width >= 650 ? 3 : width >= 450 ? 2 : 1;
                deck.Columns = columns;
                foreach (Button tile in deck.Children) tile.MinHeight = width >= 1010 ? 148 : 128;
            };
            // Before layout the deck has no width, so the window width minus 255 is used as an
            // estimate, clamped to at least 1.
            sizeCards(Math.Max(1, Width - 255));
            deck.SizeChanged += (_, sizeArgs) => { if (sizeArgs.WidthChanged) sizeCards(sizeArgs.NewSize.Width); };
            content.Children.Add(deck);

            commandScheduleStatus = Text("", 12, Muted, false);
            commandScheduleStatus.Margin = new Thickness(0, 0, 0, 12);
            UpdateCommandScheduleStatus();
            content.Children.Add(commandScheduleStatus);

            var recentStack = new StackPanel();
            var header = new DockPanel();
            var viewAll = Button("View activity", () => ShowPage("Activity"), false, false);
            viewAll.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(viewAll, Dock.Right);
            header.Children.Add(viewAll);
            var title = Text("Recent commands", 16, Ink, true);
            title.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(title);
            recentStack.Children.Add(header);
            commandRecent = new StackPanel();
            recentStack.Children.Add(commandRecent);
            UpdateRecentCommands();
            var historyCard = Card(recentStack, new Thickness(18, 14, 18, 16));
            historyCard.Margin = new Thickness(0);
            content.Children.Add(historyCard);
            // Fitting the history to the visible height only works when the page content sits
            // directly in a ScrollViewer.
            if (content.Parent is ScrollViewer viewport)
            {
                StackPanel list = commandRecent;
                Action fitHistory = () =>
                {
                    // commandRecent != list means the page has since been rebuilt with a new
                    // panel, so this stale handler leaves the new one alone.
                    if (!historyCard.IsLoaded || commandRecent != list || viewport.ViewportHeight <= 0) return;
                    // The space left is the viewport height minus the list's top offset inside
                    // content, minus 18 for the card's bottom padding.
                    double available = viewport.ViewportHeight - list.TranslatePoint(new Point(), content).Y - 18;
                    const double rowHeight = 26;
                    // Each row is assumed to be 26 high, clamped to 3..10 rows. A 700 viewport
                    // with the list at 500 leaves 182, which gives 7 rows.
                    int desired = Math.Max(3, Math.Min(10, (int)(available / rowHeight)));
                    // The list is rebuilt only when the count changes, so repeated scroll events
                    // do not redraw it.
                    if (desired == commandHistoryLimit) return;
                    commandHistoryLimit = desired;
                    UpdateRecentCommands();
                };
                ScrollChangedEventHandler resized = (_, sizeChange) =>
                {
                    if (sizeChange.ViewportHeightChange != 0 || sizeChange.ExtentHeightChange != 0 || sizeChange.ViewportWidthChange != 0) fitHistory();
                };
                // The handler is attached on Loaded and removed on Unloaded, so a page that has
                // been navigated away from stops reacting to the shared viewport.
                historyCard.Loaded += (_, __) =>
                {
                    viewport.ScrollChanged += resized;
                    fitHistory();
                };
                historyCard.Unloaded += (_, __) => viewport.ScrollChanged -= resized;
            }
        }

        private Button CommandAutomationTile(string icon, string label, string description, Action run, bool featured = false)
        {
            // The action is registered by label in chatCommandActions. A later tile with the same
            // label replaces the earlier entry.
            chatCommandActions[label] = run;
            // Clicks go through RunQuickCommand, so every tile use is logged and appears in the
            // recent list.
            var tile = Button("", () => RunQuickCommand(label, run), false, false);
            tile.Style = RoundedButton(VerticalAlignment.Top);
            tile.Padding = new Thickness(17, 15, 17, 15);
            tile.Margin = new Thickness(5, 0, 5, 10);
            tile.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            tile.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;

            var shell = new Grid();
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.RowDefinitions.Add(new RowDefinition());
            var topLine = new Grid();
            // Featured tiles use the accent background and accent text colour for the icon. Other
            // tiles use the alternate surface colour.
            var iconBox = new Border { Width = 36, Height = 32, CornerRadius = new CornerRadius(7), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Background = AppearancePreferences.Brush(featured ? "Accent" : "SurfaceAlt"), Child = UiIcons.Create(icon, 20, featured ? AppearancePreferences.Brush("AccentText") : Ink) };
            topLine.Children.Add(iconBox);
            var arrow = UiIcons.Create("chevron", 13, Muted);
            arrow.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            arrow.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            topLine.Children.Add(arrow);
            shell.Children.Add(topLine);

            var text = Stack(new UIElement[] { Text(label, 16, Ink, true) });
            text.Margin = new Thickness(0, 12, 0, 0);
            text.VerticalAlignment = VerticalAlignment.Top;
            var detail = Text(description, 13, Muted, false);
            tile.Tag = detail;
            detail.Margin = new Thickness(0, 3, 0, 0);
            detail.TextWrapping = System.Windows.TextWrapping.Wrap;
            text.Children.Add(detail);
            Grid.SetRow(text, 1);
            shell.Children.Add(text);
            tile.Content = shell;
            AutomationProperties.SetName(tile, label);
            AutomationProperties.SetHelpText(tile, description);
            return tile;
        }

        private void ChooseCommandPostingTime(Video video, DateTime initial, string[] destinations, string[] selected)
        {
            // A missing video or one from another workspace is ignored.
            if (video == null || video.WorkspaceId != Wid) return;
            var workspace = Wid;
            ChooseBoardPostingTime(initial.Date, new[] { initial }, true, when =>
            {
                // The workspace is captured before the picker opens, and a pick made after
                // switching workspaces is dropped.
                if (Wid != workspace) return;
                // The calendar's focus day, week and month are all moved to the chosen date before
                // the Calendar page is shown.
                calendarFocusDay = when.Date; week = StartOfWeek(when); monthAnchor = new DateTime(when.Year, when.Month, 1);
                remoteFocusDone.Add(workspace); showScheduleSources = false; ShowPage("Calendar");
                // The platform selection is built after ShowPage, so it belongs to the Calendar
                // page that was just shown.
                BuildBoardPlatformSelection(video, when, destinations, true, selected);
            }, selected ?? destinations, initial.TimeOfDay == TimeSpan.Zero, () => ShowDestinationPicker(video, selected ?? destinations ?? new string[0], true));
        }

        public void SmokeTomorrow()
        {
            // Writes a screenshot and closes the app, so it refuses to run outside demo mode.
            if (!demo) throw new InvalidOperationException("Tomorrow rendering is demo-only.");
            // The capture is queued first at ApplicationIdle priority, so it runs only after
            // ShowTomorrow below has returned and the dispatcher has no more pending work.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                // The preview is taken to be the first open window other than this one. If there
                // is none, the app just closes.
                var preview = Application.Current.Windows.Cast<Window>().FirstOrDefault(x => x != this);
                if (preview == null) { Close(); return; }
                preview.UpdateLayout();
                // The window is rendered at 96 DPI using its actual size, then saved as a PNG next
                // to the executable, overwriting any earlier file.
                var bitmap = new RenderTargetBitmap((int)preview.ActualWidth, (int)preview.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(preview);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app-tomorrow-compact.png")))
                {
                    encoder.Save(stream);
                }
                preview.Close();
                Close();
            }));
            ShowTomorrow("All platforms");
        }

        private List<List<TomorrowTarget>> TomorrowTargets(IEnumerable<ImportedSchedule> rows)
        {
            RefreshBoardEvidence();
            var links = new RemoteSourceLinkRepository(System.IO.Path.Combine(Store.DataDirectory, "remote-source-links"));
            // Videos flagged for review are never matched as sources.
            var localSources = Videos.Where(v => !v.NeedsReview).ToList();
            var targets = new List<TomorrowTarget>();
            foreach (var row in rows)
            {
                var item = new TomorrowTarget { Row = row };
                if (demo)
                {
                    // In demo mode the link comes only from demoMediaGroups, keyed by the row's
                    // identity.
                    demoMediaGroups.TryGetValue(ImportedIdentity(row), out item.LinkedGroup);
                }
                else
                {
                    // App-job rows whose observation key is a source hash use it directly.
                    // Otherwise a board link lookup is tried, but only when the row has an account
                    // id.
                    if (row.Provenance == "app-job" && (row.ObservationKey ?? "").StartsWith("source-sha256:", StringComparison.Ordinal)) item.LinkedGroup = row.ObservationKey;
                    else if (boardLinks != null && !string.IsNullOrWhiteSpace(row.AccountId)) item.LinkedGroup = boardLinks.LookupCalendarItem(Wid, row.Platform, row.AccountId, row.Id, row.ObservationKey, row.Url);
                }
                // The receipt group is the last fallback for the link.
                if (item.LinkedGroup == null) item.LinkedGroup = row.ReceiptGroup;
                if ((item.LinkedGroup ?? "").StartsWith("source-sha256:", StringComparison.Ordinal))
                {
                    var matches = localSources.Where(v => string.Equals(v.Hash, item.LinkedGroup.Substring("source-sha256:".Length), StringComparison.OrdinalIgnoreCase)).ToList();
                    // Hashes match ignoring case. A copy whose file still exists on disk is
                    // preferred, otherwise the first match is used.
                    item.Source = matches.FirstOrDefault(v => File.Exists(v.Path)) ?? matches.FirstOrDefault();
                }
                if (!demo && item.LinkedGroup == null && item.Source == null && row.YouTube != null && !string.IsNullOrEmpty(row.AccountId))
                {
                    // A repository failure of any of these three kinds just leaves the row without
                    // a source.
                    try { item.Source = links.FindDisplaySource(state, Wid, row.AccountId, row.Id); }
                    catch (System.IO.IOException) { }
                    catch (System.ArgumentException) { }
                    catch (System.Security.Cryptography.CryptographicException) { }
                }
                if (item.Source == null && item.LinkedGroup == null)
                {
                    var title = OverviewBadgeReport.Normalize(row.Title);
                    // Take(2) allows only a unique title match to become the poster. If two videos
                    // match, no poster is set.
                    var posted = localSources.Where(v => !string.IsNullOrWhiteSpace(v.Title) && OverviewBadgeReport.StartsWithTitle(title, OverviewBadgeReport.Normalize(v.Title))).Take(2).ToList();
                    if (posted.Count == 1) item.Poster = posted[0];
                }
                targets.Add(item);
            }
            return targets.GroupBy(item =>
            {
                var source = item.Source;
                // A poster guess is promoted to the real source only if another target at the same
                // time on a different platform has that video as its source. Every same-time,
                // same-platform target sharing the video must also have the same account and
                // normalized title, and that title must contain a caption opening of at least 32
                // characters. If no such same-platform targets exist, All is true.
                if (source == null && item.Poster != null
                    && targets.Any(other => other.Source != null && other.Source.Id == item.Poster.Id && other.Row.Utc == item.Row.Utc && other.Row.Platform != item.Row.Platform)
                    && targets.Where(other => other != item && other.Row.Utc == item.Row.Utc && other.Row.Platform == item.Row.Platform && (other.Source ?? other.Poster) != null && (other.Source ?? other.Poster).Id == item.Poster.Id)
                        .All(other => !string.IsNullOrEmpty(item.Row.AccountId) && item.Row.AccountId == other.Row.AccountId && OverviewBadgeReport.Normalize(item.Row.Title) == OverviewBadgeReport.Normalize(other.Row.Title) && OverviewBadgeReport.CaptionOpening(item.Poster.Caption).Length >= 32 && OverviewBadgeReport.Normalize(item.Row.Title).Contains(OverviewBadgeReport.CaptionOpening(item.Poster.Caption))))
                    source = item.Poster;
                // Rows group by UTC time plus video id, else link group, else the target itself,
                // so unmatched rows each form their own group. Groups keep first-appearance order.
                return Tuple.Create(item.Row.Utc.Value.ToUniversalTime(), source != null ? (object)("video:" + source.Id) : item.LinkedGroup != null ? (object)("link:" + item.LinkedGroup) : item);
            }).Select(g => g.ToList()).ToList();
        }
    }
}
