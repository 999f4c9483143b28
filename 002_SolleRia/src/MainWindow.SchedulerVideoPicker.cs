/*
 * Picks a library video for scheduling and builds the board's platform-selection panel for draft
 * posts. ChooseSchedulerVideo copies the window state and hands loader callbacks to
 * BuildSchedulerVideoPicker, which builds the dialog. On Loaded the dialog reads posting coverage
 * once, then fetches a metric report for each platform as the user opens a ranking tab, and
 * re-runs SchedulerVideosForTab to work out the visible rows. A ranked post with no library video
 * puts the dialog into a linking mode, where the user picks its original. BoardPlatformSelector
 * and AddBoardDraft check each platform against slot holds and reservations before a draft is
 * added, and BoardReuse falls back to the picker when a card has no source video.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using QRCoder;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the rows for one tab from fresh wrappers, so setting Views below changes only
        /// these items and never the Video objects. "All videos" returns the library as is, and
        /// "New videos" filters on coverage. "High performers" ranks above the median, and any
        /// other tab name ranks below it.
        /// </summary>
        internal static SchedulerPickerRows SchedulerVideosForTab(List<Video> videos, string tab, string platform, Dictionary<string, InboxVideoCoverage> coverage, PickerMetricReport report)
        {
            var all = videos.Select(v => new SchedulerPickerItem { Source = v }).ToList();
            var rows = new SchedulerPickerRows { Items = all, Heading = "Video library", Detail = "" };
            if (tab == "All videos") return rows;

            if (tab == "New videos")
            {
                // Without coverage there is no evidence of what is new, so the whole library is
                // offered.
                if (coverage == null) return rows;
                var confirmedNew = all.Where(v => coverage.ContainsKey(v.Source.Id) && coverage[v.Source.Id].NeverPostedConfirmed).ToList();
                if (confirmedNew.Count > 0) { rows.Items = confirmedNew; rows.Heading = "Confirmed new videos"; }
                else rows.Detail = "No videos confirmed as new. Choose any library video below.";
                return rows;
            }

            // Maps each remote post id to the first library item that claims it. An id claimed by
            // two different Video objects goes into the ambiguous set and is never merged with
            // that item later.
            var linkedRemote = new Dictionary<string, SchedulerPickerItem>(StringComparer.Ordinal);
            var linkedAmbiguous = new HashSet<string>(StringComparer.Ordinal);
            if (coverage != null) foreach (var video in all)
            {
                InboxVideoCoverage evidence;
                // Coverage flagged for review, or with no platform list, gives no views and no
                // links.
                if (!coverage.TryGetValue(video.Source.Id, out evidence) || evidence.SourceNeedsReview || evidence.Platforms == null) continue;
                // Takes the first evidence entry for this platform; when the report names an
                // account, the entry must belong to that account too.
                var selected = evidence.Platforms.FirstOrDefault(p => p.Platform == platform && (report == null || String.IsNullOrEmpty(report.AccountId) || report.AccountId == p.AccountId));
                if (selected == null) continue;
                // Only a non-negative count is copied, and it is what makes the item count as
                // measured below.
                if (selected.BestPublishedViews >= 0 && selected.BestPublishedViews.HasValue) video.Views = selected.BestPublishedViews;
                foreach (var remoteId in selected.RemoteIds ?? new List<string>())
                {
                    SchedulerPickerItem existing;
                    // The same Video object claiming an id twice is not ambiguous. Video A and
                    // then video B claiming "r1" is.
                    if (!linkedRemote.TryGetValue(remoteId, out existing)) linkedRemote[remoteId] = video;
                    else if (!Object.ReferenceEquals(existing.Source, video.Source)) linkedAmbiguous.Add(remoteId);
                }
            }
            // Holds the items measured from coverage so far; observed posts can still add to it.
            var measured = all.Where(i => i.Views.HasValue).ToList();

            // A report counts only when it is for this platform and names an account.
            if (report != null && report.Platform == platform && !String.IsNullOrEmpty(report.AccountId))
            {
                // Keeps video posts for this platform and account that have an id and a
                // non-negative view count. A null IsPublished counts as published. Duplicate ids
                // keep their first post.
                var observed = (report.Posts ?? new List<MetaObservedPost>())
                    .Where(p => p != null && p.IsVideo && p.Platform == platform && p.AccountId == report.AccountId && !String.IsNullOrEmpty(p.Id)
                            && (p.IsPublished ?? true) && p.Views >= 0 && p.Views.HasValue)
                    .GroupBy(p => p.Id).Select(g => g.First());
                foreach (var post in observed)
                {
                    SchedulerPickerItem linkedVideo;
                    // A post linked to exactly one library item merges into that item: it joins
                    // measured if it had no count, else the larger count wins (coverage 120, post
                    // 300 gives 300). Any other post becomes a row with no Source, which the
                    // dialog treats as needing linking.
                    if (!linkedAmbiguous.Contains(post.Id) && linkedRemote.TryGetValue(post.Id, out linkedVideo))
                    {
                        if (!linkedVideo.Views.HasValue) { measured.Add(linkedVideo); linkedVideo.Views = post.Views; }
                        else linkedVideo.Views = Math.Max(linkedVideo.Views.Value, post.Views.Value);
                    }
                    else measured.Add(new SchedulerPickerItem { Post = post, Views = post.Views });
                }
            }

            // With nothing measured, no ranking is possible, so the whole library is shown
            // unranked.
            if (measured.Count == 0)
            {
                rows.Heading = "Library videos · unranked";
                rows.Detail = "No " + platform + " view counts are available. Choose any library video below.";
                return rows;
            }

            // The median averages the two middle values, which are the same value when the count
            // is odd. Views 10, 40, 50 and 90 use indices 1 and 2 to give 45; views 10, 40 and 90
            // use index 1 twice to give 40.
            var sorted = measured.Select(i => i.Views.Value).OrderBy(n => n).ToList();
            decimal median = ((decimal)sorted[(sorted.Count - 1) / 2] + (decimal)sorted[sorted.Count / 2]) / 2m;
            bool high = tab == "High performers";
            // The comparisons are strict, so items equal to the median appear on neither tab. High
            // performers sort descending and poor performers ascending.
            var matching = measured.Where(i => high ? i.Views > median : i.Views < median);
            var matchingRows = (high ? matching.OrderByDescending(i => i.Views) : matching.OrderBy(i => i.Views)).ToList();
            // Falls back to every measured item when none is strictly on the chosen side. For
            // views 10, 10 and 20 the median is 10, so "Poor performers" finds nothing below it
            // and shows all three with that note.
            if (matchingRows.Count > 0) { rows.Items = matchingRows; rows.Heading = tab + " · " + platform; rows.Detail = (high ? "Above" : "Below") + " the median of " + median.ToString("0.##") + " views."; }
            else { rows.Items = measured; rows.Heading = "Videos with " + platform + " views"; rows.Detail = sorted.Count == 1 ? "Only one video has a view count." : sorted.First() == sorted.Last() ? "These videos have the same view count." : "No videos fall " + (high ? "above" : "below") + " the median."; }
            return rows;
        }
        /// <summary>
        /// Shows the picker modally and calls selected from inside it; ShowDialog returns only
        /// after the dialog closes.
        /// </summary>
        private void ChooseSchedulerVideo(string title, Action<Video> selected)
        {
            var workspace = Wid;
            var videos = Videos.ToList();
            var profileSerializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            // A JSON round trip deep-copies the state, so the background coverage read runs on a
            // copy and not on the live object.
            var stateSnapshot = profileSerializer.Deserialize<AppState>(profileSerializer.Serialize(state));
            // In demo mode coverage is empty and read stays null, which leaves Refresh disabled
            // and skips every metric fetch.
            Func<Task<List<InboxVideoCoverage>>> load = () => demo ? Task.FromResult(new List<InboxVideoCoverage>()) : Task.Run(() => InboxCoverageReader.Read(stateSnapshot, workspace, BoardPlatformNames));
            Func<string, CancellationToken, Task<PickerMetricReport>> read = null;
            if (!demo) read = (p, ct) => LoadPickerRankingsAsync(stateSnapshot, workspace, p, ct);
            // Linking uses the platform recorded on the observed post, not the platform chosen in
            // the combo box.
            var dialog = BuildSchedulerVideoPicker(title, selected, workspace, videos, load, read,
                (post, file) => LinkPickerOriginalAsync(workspace, post.Platform, post, file));
            dialog.ShowDialog();
        }

        /// <summary>
        /// Builds the dialog without showing it. The data sources come in as load, read and link,
        /// and all mutable picker state is kept in the locals below, shared through closures.
        /// </summary>
        internal Window BuildSchedulerVideoPicker(string title, Action<Video> selected, string workspace, List<Video> videos, Func<Task<List<InboxVideoCoverage>>> load, Func<string, CancellationToken, Task<PickerMetricReport>> read, Func<MetaObservedPost, Video, Task<string>> link)
        {
            var dialog = Dialog(title, 760, 600);
            var root = new DockPanel { Margin = new Thickness(20) };
            dialog.Content = root;
            var controls = new StackPanel(); DockPanel.SetDock(controls, Dock.Top); root.Children.Add(controls);
            var filters = new WrapPanel(); controls.Children.Add(filters);
            const String allVideos = "All videos";
            const String highPerformers = "High performers";
            var tab = allVideos;
            // Starts on the Command Center platform when that page is open and the platform is a
            // board platform. Otherwise it uses the first connected creator platform in
            // OrderCreatorPlatforms order, or the first board platform.
            string initialPlatform = page == "Command Center" && Array.IndexOf(BoardPlatformNames, commandPlatform) >= 0
                ? commandPlatform : OrderCreatorPlatforms(connectedCreatorPlatforms).FirstOrDefault() ?? BoardPlatformNames[0];
            var platform = new ComboBox { ItemsSource = BoardPlatformNames, SelectedItem = initialPlatform, MinWidth = 106, Margin = new Thickness(2, 0, 0, 0) };
            AutomationProperties.SetName(platform, "Ranking platform");
            var headingBar = new DockPanel { Margin = new Thickness(0, 10, 0, 8) };
            var headings = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var heading = Text("", 13, Ink, true);
            var hint = Text("", 12, Muted, false); hint.TextWrapping = TextWrapping.Wrap;
            headings.Children.Add(heading); headings.Children.Add(hint);
            controls.Children.Add(headingBar);
            var search = Input(""); search.Margin = new Thickness(0, 0, 0, 8); search.Visibility = Visibility.Collapsed;
            search.ToolTip = "Search your library by title or filename";
            AutomationProperties.SetName(search, "Find original video");
            controls.Children.Add(search);
            var list = new SchedulerPickerList { BorderBrush = AppearancePreferences.Brush("Border"), BorderThickness = new Thickness(1), Padding = new Thickness(3) };
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            ScrollViewer.SetCanContentScroll(list, true);
            VirtualizingPanel.SetIsVirtualizing(list, true);
            VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
            var footer = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
            root.Children.Add(list);

            // Holds the no-source post row being linked. While set, the list shows the whole
            // library with search, and Continue links instead of selecting.
            SchedulerPickerItem linking = null;
            // Rows show view counts only on the two ranking tabs.
            var rowScope = new SchedulerPickerScope { owner = this, workspace = workspace };
            // The ranking flag is read when each row is built, so rows built in linking mode show
            // no view counts.
            list.BuildRow = item => new SchedulerPickerScope.PickerRowScope { picker = rowScope, ranking = linking == null && (tab == "Poor performers" || tab == highPerformers) }.BuildRow(item);
            // writing blocks closing while a link is in progress, closed stops callbacks after
            // closing, and lifetime cancels metric reads still in flight.
            var writing = false;
            bool closed = false, cacheFailed = false;
            var lifetime = new CancellationTokenSource();
            // Assigned further down; every delegate here runs only after that assignment.
            Action<bool> render = null;
            Button back = null;
            Button next = null;
            // Continue has three paths: link the chosen library video to the pending post, enter
            // linking for a post row, or return a library video.
            next = ProcessingButton("Continue", async delegate
                {
                    var item = list.SelectedItem as SchedulerPickerItem;
                    if (item == null) return;
                    if (linking != null)
                    {
                        // Only a library video can serve as the original of a post.
                        if (item.Source == null) return;
                        writing = true; next.Content = "Connecting…";
                        string path;
                        // finally clears writing even if link throws, so the dialog can close
                        // again.
                        try { path = await link(linking.Post, item.Source); }
                        finally { writing = false; }
                        if (closed) return;
                        // A null path means the link failed; the dialog stays open so the user can
                        // retry.
                        if (path == null) { next.Content = "Try again"; return; }
                        // The returned path goes to LocalEquivalent with the copied video list,
                        // and its result is what the caller receives.
                        selected(LocalEquivalent(videos, path)); dialog.Close(); return;
                    }
                    if (item.Source == null)
                    {
                        // A post row has no library video, so choosing it switches to linking
                        // rather than finishing.
                        linking = item; next.Content = "Link original"; render(true); return;
                    }
                    selected(item.Source); dialog.Close();
                }, true, false);
            // Back leaves linking mode, clears the search and restores the Continue label for the
            // current tab.
            back = Button("Back", delegate { linking = null; search.Text = ""; next.Content = tab == allVideos ? "Use selected video" : "Continue"; render(true); }, false, false);
            var import = Button("Import original…", delegate
                {
                    // The choice is only accepted when the chosen file is newly imported into the
                    // library; a file already there, or a failed import, leaves the dialog open.
                    ChooseVideoFiles("Import the original full-resolution source (MP4 recommended)", false, dialog,
                        video => { selected(video); dialog.Close(); });
                }, false, false);
            footer.Children.Add(import);
            back.Visibility = Visibility.Collapsed;
            footer.Children.Add(back); next.IsEnabled = false; footer.Children.Add(next);
            footer.Children.Add(Button("Cancel", dialog.Close, false, false));
            // In linking mode, Continue is enabled only for a library video.
            list.SelectionChanged += delegate
            {
                var item = list.SelectedItem as SchedulerPickerItem;
                if (linking == null) next.Content = tab == allVideos ? "Use selected video" : "Continue";
                next.IsEnabled = item != null && (linking == null || item.Source != null);
            };

            // cached is coverage keyed by video id. fresh holds reports and errors holds messages,
            // each keyed by platform name. running and attempted stop duplicate and repeated
            // automatic fetches.
            Dictionary<string, InboxVideoCoverage> cached = null;
            var fresh = new Dictionary<string, PickerMetricReport>();
            var errors = new Dictionary<string, string>();
            var running = new HashSet<string>(); var attempted = new HashSet<string>();
            // Fetches the report for the platform now selected; tabName only decides whether to
            // redraw. Without force, a platform already attempted or already holding a report is
            // skipped, so a failed fetch is not retried until Refresh.
            Func<string, bool, Task> refresh = async delegate(string tabName, bool force)
            {
                var p = platform.SelectedItem == null ? BoardPlatformNames[0] : platform.SelectedItem.ToString();
                if (read == null || running.Contains(p) || (!force && (attempted.Contains(p) || fresh.ContainsKey(p)))) return;
                attempted.Add(p);
                running.Add(p);
                errors.Remove(p);
                // Redraws only the heading and hint to show loading, and only if the user is still
                // on the tab that asked.
                if (tabName == tab) render(false);
                PickerMetricReport r = null;
                try { r = await read(p, lifetime.Token); }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                catch (Exception ex) { errors[p] = ex.Message; }
                running.Remove(p);
                if (closed) return;
                // A failed read keeps any earlier report for the platform.
                if (r != null) fresh[p] = r;
                if (tabName == tab) render(true);
            };
            // Refresh clears the attempted mark and forces a fetch for the current platform.
            var reload = ProcessingButton("Refresh views", async delegate { attempted.Remove(platform.SelectedItem == null ? BoardPlatformNames[0] : platform.SelectedItem.ToString()); await refresh(tab, true); }, false, false);
            reload.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(reload, Dock.Right);
            headingBar.Children.Add(reload);
            headingBar.Children.Add(headings);
            // Only ranking tabs outside linking need metrics. refresh is not awaited here; it
            // handles read failures itself.
            Action activate = delegate
            {
                if (tab == allVideos || tab == "New videos" || linking != null) return;
                refresh(tab, false);
            };
            var buttons = new Dictionary<string, Button>();
            // Each tab button also leaves linking mode before redrawing.
            foreach (var choice in new[] { allVideos, "New videos", "Poor performers", highPerformers })
            {
                var button = Button(choice, delegate
                    {
                        tab = choice;
                        linking = null;
                        render(true);
                        activate();
                    }, choice == tab, false);
                buttons.Add(choice, button); filters.Children.Add(button);
            }
            filters.Children.Add(platform);
            // render(false) updates only the heading, hint and Refresh button; render(true) also
            // rebuilds the list and selects its first row. In linking mode rows come from "All
            // videos" with no coverage or report, so only library videos appear.
            render = delegate(bool update)
            {
                var name = platform.SelectedItem == null ? BoardPlatformNames[0] : platform.SelectedItem.ToString();
                PickerMetricReport report;
                fresh.TryGetValue(name, out report);
                var rows = linking != null
                    ? SchedulerVideosForTab(videos, allVideos, name, null, null)
                    : SchedulerVideosForTab(videos, tab, name, cached, report);
                IEnumerable<SchedulerPickerItem> visible = rows.Items;
                var query = search.Text.Trim();
                // Search filters only in linking mode, by display title, ignoring case.
                if (linking != null && query.Length > 0) visible = visible.Where(i => i.Source != null && (DisplayTitle(i.Source) ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
                search.Visibility = linking != null ? Visibility.Visible : Visibility.Collapsed;
                back.Visibility = search.Visibility;
                var busy = running.Contains(name);
                reload.IsEnabled = !busy && read != null;
                reload.Content = busy ? "Refreshing…" : "Refresh views";
                heading.Text = rows.Heading;
                // The hint shows, in order of priority: the linking prompt, loading, the fetch
                // error for this platform, the coverage failure on the "New videos" tab, then the
                // tab's own detail.
                if (linking != null) hint.Text = "Choose the original video for this published post.";
                else if (busy) hint.Text = "Metrics are loading…";
                else if (errors.ContainsKey(name)) hint.Text = errors[name];
                else if (cacheFailed && tab == "New videos") hint.Text = "Posting history could not be loaded.";
                else hint.Text = rows.Detail;
                if (!update) return;
                var visibleItems = visible.ToList();
                list.ItemsSource = visibleItems;
                // An empty list has nothing selected, so Continue is disabled here directly.
                if (visibleItems.Count > 0) list.SelectedIndex = 0; else next.IsEnabled = false;
            };
            search.TextChanged += delegate { render(true); };
            // The chosen platform is written back to commandPlatform, which sets the starting
            // platform of the next picker opened from the Command Center.
            platform.SelectionChanged += delegate { commandPlatform = (string)platform.SelectedItem; render(true); activate(); };
            // Before coverage loads, this sets only the heading and hint; the list is first filled
            // on Loaded.
            render(false);
            dialog.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args)
            {
                // Closing is refused while a link is being written; otherwise the dialog is marked
                // closed and pending reads are cancelled.
                if (writing) { args.Cancel = true; return; }
                closed = true;
                lifetime.Cancel();
            };
            dialog.Closed += delegate { lifetime.Cancel(); };
            // Coverage loads once. A failure only sets cacheFailed, and the tabs fall back to
            // library rows. Entries without a video id are dropped, and duplicates keep their
            // first entry.
            dialog.Loaded += async delegate
            {
                List<InboxVideoCoverage> coverage = null;
                try { coverage = await load(); }
                catch (Exception) { cacheFailed = true; }
                if (closed) return;
                if (coverage != null)
                    cached = coverage.Where(c => c != null && !String.IsNullOrEmpty(c.VideoId)).GroupBy(c => c.VideoId)
                        .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                render(true);
                activate();
                // Focus is deferred so the list has created its row containers before the first
                // row is focused.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (closed) return;
                    var first = list.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
                    if (first != null) first.Focus();
                }));
            };
            return dialog;
        }

        /// <summary>
        /// Throws, adding nothing, if any chosen platform has a slot hold at this time, or if a
        /// reservation with platform evidence at exactly this time shares a platform.
        /// </summary>
        private void AddBoardDraft(string videoId, DateTime local, IEnumerable<string> platforms)
        {
            var selected = platforms.ToList();
            if (selected.Any(p => BoardSlotHold(p, local) != null)) throw new InvalidOperationException("A selected platform is full or already uses this time.");
            if (boardReservations.Any(c => c.HasPlatformEvidence && c.Local == local && c.Platforms.Intersect(selected).Any()))
                throw new InvalidOperationException("A platform entry already uses that time. Choose another slot.");
            boardDraft.Add(videoId, local, selected);
        }

        /// <summary>
        /// Passes no command destinations, so the selector is built in its normal, non one-time
        /// mode.
        /// </summary>
        private void BoardPlatforms(Video video, DateTime local, string[] choices, bool newRelease) { BuildBoardPlatformSelection(video, local, choices, newRelease, null); }
        private void BuildBoardPlatformSelection(Video video, DateTime local, string[] choices, bool newRelease, string[] commandDestinations)
        {
            // Ignores a missing video, a video from another workspace, or a call while the board
            // is saving.
            if (video == null || video.WorkspaceId != Wid || visualBoardSaving) return;
            var panel = BoardPlatformSelector(video, local, choices, newRelease, commandDestinations, null);
            BoardShowPanel(new WrapPanel(), local);
            boardInspector.Child = panel;
        }

        /// <summary>
        /// Builds one checkbox per platform choice. Passing commandDestinations switches to
        /// one-time mode, where those destinations start checked and unconnected platforms are
        /// labelled as needing an account outside demo.
        /// </summary>
        private FrameworkElement BoardPlatformSelector(Video video, DateTime local, string[] choices, bool newRelease, string[] commandDestinations, Action leaveDetails)
        {
            var row = new WrapPanel(); var checks = new List<CheckBox>(); var active = new Dictionary<string, string>(); var oneTime = commandDestinations != null;
            foreach (var platform in choices)
            {
                var hold = BoardSlotHold(platform, local);
                if (oneTime && !demo && !connectedCreatorPlatforms.Contains(platform)) hold = "Connect account";
                if (hold != null) active[platform] = hold;
                // Outside demo every box stays enabled and a hold only changes its label. In demo
                // a held platform is disabled unless in one-time mode. Normal mode pre-checks free
                // platforms, and for a new release only those in the settings' platform list.
                var option = new CheckBox { Content = hold == null ? platform : platform + " · " + hold, Tag = platform,
                    IsEnabled = !demo || oneTime || hold == null, IsChecked = oneTime ? commandDestinations.Contains(platform) : hold == null && (!newRelease || (state.Settings.Platforms ?? new List<string>()).Contains(platform)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3) };
                var choice = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                choice.Children.Add(PlatformChip(platform, null));
                choice.Children.Add(option);
                checks.Add(option);
                row.Children.Add(choice);
            }
            // Demo adds the draft at once and re-renders; otherwise the draft is added and the
            // board plans are saved through GuardedAsync.
            Button add = null; add = BoardSmallButton(demo ? "Add" : "Schedule selected", "Add selected platforms", delegate
                {
                    var selected = checks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
                    if (selected.Count == 0) { Lightbox("Choose a platform", "Select at least one platform to add this draft card."); return; }
                    if (demo) { AddBoardDraft(video.Id, local, selected); BoardNotice(DisplayTitle(video) + " added to planning context."); Render(); }
                    else GuardedAsync(async () => { AddBoardDraft(video.Id, local, selected); await SaveBoardPlansAsync(); });
                });
            var preview = new StackPanel { Margin = new Thickness(0, 4, 0, 2) };
            var updateAdd = new Action(() =>
            {
                // With three boxes checked outside one-time mode the label reads "Schedule 3
                // platform entries"; one box reads just "Schedule". The preview lists each checked
                // platform with the slot time.
                var count = checks.Count(c => c.IsChecked == true); add.IsEnabled = count > 0; add.Content = (demo ? "Add" : "Schedule") + (count > 1 ? " " + count + (oneTime ? " destinations" : " platform entries") : "");
                preview.Children.Clear();
                foreach (var check in checks.Where(c => c.IsChecked == true)) preview.Children.Add(Text((string)check.Tag + " · " + local.ToString("ddd, MMM d · h:mm tt"), 12, Muted, false));
            });
            foreach (var c in checks) { c.Checked += delegate { updateAdd(); }; c.Unchecked += delegate { updateAdd(); }; }
            updateAdd();
            row.Margin = new Thickness(0, 7, 0, 0);
            var stack = new StackPanel();
            if (leaveDetails == null) stack.Children.Add(Text(DisplayTitle(video), 15, Ink, true));
            stack.Children.Add(Text(local.ToString("ddd, MMM d · h:mm tt") + " · " + FriendlyZone() + (newRelease ? " · Post on" : " · Also post on"), 12, Muted, false));
            stack.Children.Add(row);
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition());
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.Children.Add(stack);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(20, 0, 0, 0) };
            if (oneTime)
            {
                // Acts only when the pending board pick belongs to this workspace: its card is
                // replaced with this video and time, and the inspector is hidden.
                var changeTime = BoardSmallButton("Change time", "Choose another shared posting time", delegate { if (boardPick?.Workspace == Wid) { boardPick.Card = new VisualBoardCard { Source = video, Local = local }; boardInspector.Visibility = Visibility.Collapsed; BoardNotice("Pick a new shared posting time."); } });
                changeTime.MinHeight = 36; changeTime.Margin = new Thickness(0, 0, 8, 0);
                buttons.Children.Add(changeTime);
            }
            var postNow = BoardSmallButton("Post now", "Review immediate posting for selected destinations", delegate
            {
                // Duplicate tags are removed before the destination picker opens for immediate
                // posting.
                var current = DateTime.UtcNow; var destinations = checks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).Distinct().ToList();
                if (destinations.Count == 0) { Lightbox("Choose a platform", "Select at least one platform to post this video."); return; }
                ShowDestinationPicker(video, destinations, true);
            });
            postNow.MinHeight = 36; postNow.Padding = new Thickness(12, 8, 12, 8); postNow.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(postNow);
            add.Background = Lime; add.Foreground = AppearancePreferences.Brush("AccentText"); add.FontSize = 12; add.FontWeight = FontWeights.SemiBold; add.MinHeight = 36; add.Padding = new Thickness(16, 8, 16, 8); add.Margin = new Thickness(0); buttons.Children.Add(add);
            var close = BoardSmallButton("Close", "Close calendar selection", delegate { boardInspector.Visibility = Visibility.Collapsed; });
            close.MinHeight = 36; close.Padding = new Thickness(12, 8, 12, 8); close.Margin = new Thickness(8, 0, 0, 0);
            if (leaveDetails == null) buttons.Children.Add(close);
            Grid.SetColumn(buttons, 1);
            top.Children.Add(buttons);
            var boardBody = new StackPanel { Margin = new Thickness(5) };
            boardBody.Children.Add(top);
            // Lists, for each disabled platform, the reservations at this exact time that use it,
            // with the first line of each title.
            foreach (var blockedCheck in checks.Where(c => !c.IsEnabled))
            {
                var blockedPlatform = (string)blockedCheck.Tag;
                foreach (var blocked in boardReservations.Where(c => c.Local == local && c.Platforms != null && c.Platforms.Contains(blockedPlatform)))
                    boardBody.Children.Add(Text(blockedPlatform + " · " + (blocked.HasPlatformEvidence ? "Time taken" : "Already planned") + " · " + (blocked.Title ?? "Video").Split(new[] { '\n' })[0], 12, Muted, false));
            }
            preview.Margin = new Thickness(0, 12, 0, 0);
            boardBody.Children.Add(new Border { Child = preview, Background = AppearancePreferences.Brush("SurfaceAlt"), Padding = new Thickness(10, 0, 10, 9), CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 9, 0, 0) });
            return boardBody;
        }

        /// <summary>
        /// Reuses a card's video at a new time: the card's source is used directly, or the picker
        /// asks for one. The result becomes a copy pick carrying the card's time and platforms,
        /// waiting for the user to choose a time; a video from another workspace is ignored.
        /// </summary>
        private void BoardReuse(VisualBoardCard card)
        {
            Action<Video> reuse = delegate(Video source)
            {
                if (source == null || source.WorkspaceId != Wid) return;
                boardPick = new VisualBoardDrag { Workspace = Wid, Card = new VisualBoardCard { Source = source, Local = card.Local, Title = DisplayTitle(source), Platforms = card.Platforms.ToList() }, Copy = true };
                boardInspector.Visibility = Visibility.Collapsed; BoardNotice("Pick a future time for another copy.");
            };
            if (card.Source != null) reuse(card.Source);
            else ChooseSchedulerVideo("Pick the original video to use again", reuse);
        }
        /// <summary>
        /// Builds a card for one scheduled post, taking its time from DisplayLocal and its single
        /// platform from the row.
        /// </summary>
        private VisualBoardCard LocalDestination(VisualBoardCard card, ScheduledPost row) { return new VisualBoardCard{Title = card.Title, Source = card.Source, Local = DisplayLocal(row), Rows = new List<ScheduledPost>{row}, Platforms = new List<string>{row.Platform}}; }
    }
}
