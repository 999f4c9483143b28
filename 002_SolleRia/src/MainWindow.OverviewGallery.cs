/*
 * Builds the Overview page's video gallery and its platform-status badges, the dialogs for
 * rechecking native schedules and reviewing local plans, and helpers for automatic metadata
 * review. BuildOverviewGallery chooses the cards and draws them at once from cached badges. It
 * then stores refreshOverviewGallery, which calls LoadOverviewStatuses to read coverage in the
 * background from a serialized copy of state and refills each card body. The counters
 * inboxReadRequest and overviewStatusRequest are raised by each new read and by
 * ReloadScheduleViewsFromCache, so a result that finishes late is dropped. CopyReviewSource takes
 * a snapshot of a video, and AutomaticInputsUnchanged later compares the live video against that
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Left-aligned "Add videos" button that runs Import, set apart from the content above it
        /// by a 12-pixel top margin.
        /// </summary>
        private Button OverviewImportAction()
        {
            Button add = Button("Add videos", Import, true, false);
            add.HorizontalAlignment = HorizontalAlignment.Left; add.Height = 32;
            add.Margin = new Thickness(0, 12, 0, 0);
            return add;
        }
        private void OpenUntitledVideos() { OpenLibraryView("Untitled videos"); }
        /// <summary>
        /// The short "All" filter value becomes the "All platforms" label before the read-only
        /// calendar refresh starts; any other platform name is passed through unchanged.
        /// </summary>
        private void RefreshScheduleConnections(string platform)
        {
            StartReadOnlyCalendarRefresh(platform == "All" ? "All platforms" : platform);
        }
        /// <summary>
        /// Identity used to find a selected imported row again after a reload. For example,
        /// platform "YouTube", account "a1", blank Id and observation key "k7" give
        /// "YouTube|a1|observation:k7". The "remote:" and "observation:" prefixes keep a remote id
        /// from matching an observation key with the same text.
        /// </summary>
        private string ImportedRecordKey(ImportedSchedule row)
        {
            return row.Platform + "|" + row.AccountId + "|" +
                (string.IsNullOrWhiteSpace(row.Id)
                    ? "observation:" + row.ObservationKey
                    : "remote:" + row.Id);
        }
        private void ReloadScheduleViewsFromCache(string workspace)
        {
            // Reloads for other workspaces are ignored.
            if (workspace != Wid) return;
            boardEvidenceRows = null;
            // On the Overview and inbox pages only the badges are redrawn, and the early return
            // skips the selection remap and the shell rebuild.
            if (page == "Overview")
            {
                RefreshVisibleOverviewBadges();
                return;
            }
            if (page == "Video inbox" && refreshInboxBadges != null)
            {
                refreshInboxBadges();
                return;
            }
            // Keys are taken from the old selection before ImportedSchedules is read again,
            // because the fresh list holds new row objects and can only be matched by key,
            // compared ordinally.
            HashSet<string> keys = selectedImportedGroup == null
                ? new HashSet<string>()
                : new HashSet<string>(
                    selectedImportedGroup.Select(ImportedRecordKey),
                    StringComparer.Ordinal);
            List<ImportedSchedule> groups = ImportedSchedules();
            selectedImportedGroup = keys.Count == 0
                ? null
                : groups.Where(row => keys.Contains(ImportedRecordKey(row)))
                    .ToList();
            // If no selected row survives the reload, the selection becomes null rather than an
            // empty list.
            if (selectedImportedGroup != null && selectedImportedGroup.Count == 0)
                selectedImportedGroup = null;
            // Raising both counters makes any status read still in flight fail its stale check in
            // LoadOverviewStatuses, so it cannot fill the shell that is about to be rebuilt.
            overviewStatusRequest++;
            inboxReadRequest++;
            BuildShell();
        }
        private void RecheckNativeSchedule(string platform)
        {
            // A busy operation blocks the dialog completely, and the user only gets a notice.
            if (busy)
            {
                Notify("Wait for the current operation before rechecking the native schedule.");
                return;
            }
            Window dialog = CreateThemedDialog("Update schedule status", 620, 350);
            dialog.SizeToContent = SizeToContent.Height;
            dialog.MaxHeight = Math.Max(300, ActualHeight - 50);
            StackPanel panel = new StackPanel { Margin = new Thickness(18) };
            dialog.Content = panel;
            panel.Children.Add(Text("Check the latest status", 13, Ink, true));
            panel.Children.Add(Text(
                "This card comes from an older schedule check. It does not mean the upload failed. Open the matching platform below to see whether the video is scheduled or already published.",
                12, Muted, false));
            // For "All platforms" or "All", buttons are offered only for platforms that have at
            // least one native batch, in this fixed order; if none have batches, the action row is
            // empty. A single named platform always gets its button.
            string[] targets = platform == "All platforms" || platform == "All"
                ? new[] { "YouTube", "Facebook", "Instagram", "TikTok" }
                    .Where(p => NativeBatches(p).Count > 0).ToArray()
                : new[] { platform };
            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 14) };
            foreach (string target in targets)
            {
                // TikTok and YouTube use their own browser readers, and every other platform goes
                // through ReadStudioSchedule. Each button closes the dialog before it starts
                // reading.
                if (target == "TikTok")
                    actions.Children.Add(Button("Check TikTok schedule", delegate { dialog.Close(); ReadBrowserTikTok(); }, false, false));
                else if (target == "YouTube")
                    actions.Children.Add(Button("Check YouTube schedule", delegate { dialog.Close(); ReadBrowserYouTube(); }, false, false));
                else actions.Children.Add(Button("Check " + target + " schedule", delegate { dialog.Close(); ReadStudioSchedule(target); }, false, false));
            }
            panel.Children.Add(actions);
            panel.Children.Add(Text("Facebook and Instagram: Midnight reads the visible native schedule and exact post details. TikTok: Midnight reads the visible Studio schedule. Partial queues and unmatched videos remain unverified. No post will be changed.", AccountBodySize, Muted, false));
            WrapPanel footer = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            // The footer offers a cache-only reload for the current workspace or a fresh account
            // refresh for the same platform value this dialog was opened with.
            footer.Children.Add(Button("Reload saved status", delegate { dialog.Close(); ReloadScheduleViewsFromCache(Wid); }, false, false));
            footer.Children.Add(Button("Refresh account data", delegate { dialog.Close(); RefreshScheduleConnections(platform); }, false, false));
            footer.Children.Add(Button("Done", dialog.Close, false, false));
            panel.Children.Add(footer);
            dialog.ShowDialog();
        }
        private void RefreshVisibleOverviewBadges()
        {
            // refreshOverviewGallery is only set once BuildOverviewGallery has run, so the null
            // check covers an Overview page that has no gallery.
            if (page == "Overview" && refreshOverviewGallery != null)
                refreshOverviewGallery();
        }
        internal static IEnumerable<InboxPlatformCoverage> SourceBadges(
            InboxVideoCoverage item)
        {
            // A missing item or missing badge list gives an empty sequence, so callers can count
            // and enumerate without null checks.
            return item == null || item.DisplayBadges == null
                ? Enumerable.Empty<InboxPlatformCoverage>()
                : item.DisplayBadges;
        }
        private void DrawSourceBadges(WrapPanel host, InboxVideoCoverage item)
        {
            foreach (InboxPlatformCoverage badge in SourceBadges(item))
            {
                // Chips whose status needs action get the Warning brush; all other chips get the
                // default look because null is passed.
                Border chip = PlatformChip(badge.Platform,
                    OverviewBadgeReport.NeedsAction(badge.Status) ?
                        AppearancePreferences.Brush("Warning") : null);
                // The tooltip adds the reason on a second line, while the accessible name holds
                // only platform and status.
                chip.ToolTip = badge.Platform + " · " + badge.Status + "\n" +
                    badge.Reason;
                AutomationProperties.SetName(chip,
                    badge.Platform + " · " + badge.Status);
                host.Children.Add(chip);
            }
        }
        internal static string SourceBadgeSummary(InboxVideoCoverage item)
        {
            // Checks run in priority order: no data, then a source that needs review, then badge
            // counts, then an unavailable queue, then the platform statuses.
            if (item == null) return "Platform status unavailable";
            if (item.SourceNeedsReview) return "Source needs review";
            // Badges are counted per status and the groups are sorted by status text. For example,
            // statuses Scheduled, Scheduled and "Queued in MM" give "1 queued in MM · 2
            // scheduled". Every other status is lowercased, but "MM" keeps its capitals.
            string[] counts = SourceBadges(item)
                .GroupBy(b => b.Status)
                .OrderBy(g => g.Key)
                .Select(g => g.Count() + " " +
                    (g.Key == "Queued in MM"
                        ? "queued in MM"
                        : g.Key.ToLowerInvariant()))
                .ToArray();
            if (counts.Length > 0) return string.Join(" · ", counts);
            if (item.BadgeQueueUnavailable) return "Local queue unavailable";
            // "No copies found" is shown only when platforms were listed and every one of them is
            // "Missing"; an empty list, or any other status, reads as unverified.
            return item.Platforms == null || item.Platforms.Count == 0 ||
                item.Platforms.Any(p => p.Status != "Missing")
                    ? "Publication status unverified" : "No copies found in checked accounts";
        }
        internal static IEnumerable<Video> SelectBadgeView(
            IEnumerable<Video> ordered, string mode,
            IDictionary<string, InboxVideoCoverage> coverage)
        {
            // "All videos" passes the input through even when coverage is null; every other mode
            // returns nothing without coverage and drops videos that have no coverage entry.
            if (mode == "All videos") return ordered;
            if (coverage == null) return Enumerable.Empty<Video>();
            IEnumerable<Video> evaluated = ordered.Where(v => coverage.ContainsKey(v.Id));
            // OrderBy and OrderByDescending are stable, so videos with equal badge counts keep
            // their incoming order, which is newest-modified first when called from the gallery.
            if (mode == "Most badges first") return evaluated.OrderByDescending(v =>
                SourceBadges(coverage[v.Id]).Count());
            if (mode == "Fewest badges first") return evaluated.OrderBy(v =>
                SourceBadges(coverage[v.Id]).Count());
            // "No badges" also leaves out videos whose queue was unavailable or whose source needs
            // review, because for those an empty badge list proves nothing.
            if (mode == "No badges") return evaluated.Where(v =>
                !coverage[v.Id].BadgeQueueUnavailable &&
                !coverage[v.Id].SourceNeedsReview &&
                !SourceBadges(coverage[v.Id]).Any());
            if (mode == "With badges") return evaluated.Where(v =>
                SourceBadges(coverage[v.Id]).Any());
            // Any mode not matched above is treated as a platform name, and keeps videos that have
            // a badge for that platform.
            return evaluated.Where(v => SourceBadges(coverage[v.Id])
                    .Any(b => b.Platform == mode));
        }
        private bool BuildOverviewGallery(StackPanel media, bool compact, int limit)
        {
            // Returns false, and adds nothing to media, when the library has no videos.
            List<Video> ordered = Videos
                .OrderByDescending(v => v.ModifiedUtc).ToList();
            if (ordered.Count == 0) return false;
            // Video ids must be unique here, since ToDictionary throws on a duplicate key.
            Dictionary<string, Video> byId = ordered.ToDictionary(v => v.Id);
            DateTime now = LocalNow();
            // Only prepared posts for known videos that are still upcoming in local time count.
            // They are sorted by time before grouping, so each group's first post is its earliest,
            // and the lookup's group order follows each source's earliest plan.
            ILookup<string, ScheduledPost> plans = Posts
                .Where(p => p.Status == "Prepared" &&
                    byId.ContainsKey(p.VideoId) && DisplayLocal(p) >= now)
                .OrderBy(DisplayLocal).ToLookup(p => OverviewSourceKey(byId[p.VideoId], p.VideoId));
            // With upcoming plans, there is one card per source, taken from its earliest post's
            // video. Without plans, there is one card per source, using its most recently modified
            // video.
            IEnumerable<Video> cards = plans.Count > 0
                ? plans.Select(g => byId[g.First().VideoId])
                    : ordered.GroupBy(v => OverviewSourceKey(v, v.Id))
                        .Select(g => g.First());
            List<Video> shown = cards.Take(limit).ToList();
            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 10, 12) };
            Button openLibrary = Button("Open library →", delegate { OpenLibraryView("All videos"); }, false, false);
            openLibrary.Padding = new Thickness(6, 2, 6, 2); openLibrary.FontSize = AccountBodySize;
            DockPanel.SetDock(openLibrary, Dock.Right);
            header.Children.Add(openLibrary);
            header.Children.Add(Text(plans.Count > 0 ? "Upcoming local plans" : "Recent videos", 13, Ink, true));
            media.Children.Add(header);
            // The starting column count is capped at 2 in compact mode, 4 otherwise, and at the
            // number of cards.
            UniformGrid grid = new UniformGrid { Columns = Math.Min(shown.Count, compact ? 2 : 4) };
            media.Children.Add(grid);
            grid.SizeChanged += delegate(object sender, SizeChangedEventArgs e) {
                // Columns are refit on each width change, at 210 pixels per column. For example,
                // 700 pixels wide, not compact, with 4 cards gives min(4, 3) = 3, and the result
                // never drops below 1.
                if (e.WidthChanged) grid.Columns = Math.Max(1, Math.Min(shown.Count,
                    Math.Min(compact ? 2 : 4, (int)(e.NewSize.Width / 210))));
            };
            // checking stays true until the first status read returns, so cards with no cached
            // coverage show a "Checking badges…" placeholder instead of a summary.
            bool checking = true;
            Dictionary<string, InboxVideoCoverage> coverage = null;
            Dictionary<string, InboxVideoCoverage> badgeDisplay;
            string libraryBadgeScope = LibraryBadgeScope(
                new[] { "YouTube", "Instagram", "Facebook", "TikTok" });
            // Badges saved earlier for the four-platform scope seed coverage, so cards show
            // previous results before the background read finishes.
            if (libraryBadgeDisplays.TryGetValue(libraryBadgeScope,
                out badgeDisplay))
                coverage = PreviousLibraryBadges(shown, badgeDisplay);
            var titles = new List<TextBlock>();
            var hosts = new List<StackPanel>();
            foreach (Video video in shown)
            {
                // An ILookup returns an empty group for a missing key, so in recent-videos mode
                // every card takes the local-source branch.
                var group = plans[OverviewSourceKey(video, video.Id)].ToList();
                StackPanel body = new StackPanel();
                // A placeholder is added first and replaced below, so titles, hosts and shown stay
                // index-aligned for fill.
                titles.Add(null);
                TextBlock title = Text(DisplayTitle(video), 12, Ink, true);
                title.MaxHeight = 35; title.TextTrimming = TextTrimming.CharacterEllipsis;
                // Planned cards show the earliest plan's time. The click reads title.Text when it
                // fires, so it picks up any matched title that fill has set.
                FrameworkElement card = group.Count == 0
                    ? OverviewMedia(video, "Local source", "Edit caption", delegate {
                        CaptionDialog(video);
                    }, body, title, shown.Count == 1)
                    : OverviewMedia(video,
                        DisplayLocal(group[0]).ToString("MMM d, h:mm tt"), "Review plans",
                        delegate {
                            OverviewPlanDetails(title.Text, group);
                        }, body, title, shown.Count == 1);
                titles[titles.Count - 1] = title;
                hosts.Add(body);
                grid.Children.Add(card);
            }
            // fill clears and rebuilds every card body from the current coverage, so it can run
            // again after each status read.
            Action fill = delegate {
                for (int i = 0; i < shown.Count; i++) {
                    Video video = shown[i];
                    StackPanel body = hosts[i];
                    body.Children.Clear();
                    InboxVideoCoverage item = null;
                    if (coverage != null) coverage.TryGetValue(video.Id, out item);
                    // A matched title is used only when the video has no title of its own and its
                    // source is not flagged for review.
                    if (item != null && !item.SourceNeedsReview &&
                        string.IsNullOrWhiteSpace(video.Title) &&
                        !string.IsNullOrWhiteSpace(item.MatchedTitle))
                        titles[i].Text = item.MatchedTitle;
                    WrapPanel markRow = new WrapPanel {
                        Margin = new Thickness(0, 3, 0, 0)
                    };
                    DrawSourceBadges(markRow, item);
                    body.Children.Add(markRow);
                    body.Children.Add(Text(item == null && checking
                        ? "Checking badges…" : SourceBadgeSummary(item),
                        AccountBodySize, Muted, false));
                }
            };
            // Stored on the window so that RefreshVisibleOverviewBadges can rerun the read later.
            // A null result clears checking but keeps the previous coverage, so cards show the
            // older badges, or "Platform status unavailable" if there were none.
            refreshOverviewGallery = delegate {
                LoadOverviewStatuses(result => {
                    checking = false;
                    if (result != null)
                        coverage = result.ToDictionary(c => c.VideoId);
                    fill();
                });
            };
            // The cached badges are drawn first, and only then does the asynchronous read start.
            fill();
            refreshOverviewGallery();
            return true;
        }
        internal static string OverviewSourceKey(Video video, string fallback)
        {
            return OverviewPresentation.SourceKey(video, fallback);
        }
        private void OverviewPlanDetails(string title, List<ScheduledPost> plans)
        {
            Window dialog = CreateThemedDialog("Video plans and destinations", 540, 420);
            dialog.SizeToContent = SizeToContent.Height;
            // The height is capped by the dialog work area less 24 pixels, and by the larger of
            // 280 or the window height less 40.
            dialog.MaxHeight = Math.Min(UiNotice.DialogWorkArea(this).Height - 24,
                Math.Max(280, ActualHeight - 40));

            Grid root = new Grid { Margin = new Thickness(18, 14, 18, 14) };
            // The star-sized first row holds the scroll area, and the Auto row keeps the Done
            // button visible below it.
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            StackPanel body = new StackPanel();
            body.Children.Add(Text(title, 18, Ink, true));
            // Single throws unless exactly one workspace has the current Wid.
            Workspace workspace = state.Workspaces.Single(x => x.Id == Wid);
            body.Children.Add(Text(workspace.Name + " · " + FriendlyZone(),
                AccountBodySize, Muted, false));
            TextBlock note = Text("Local plans await scheduling on each platform.", 12, Muted, false);
            note.Margin = new Thickness(0, 8, 0, 10);
            body.Children.Add(note);

            // Posts with the same video, local time and time zone merge into one card, so a post
            // sent to several platforms at one moment appears once with one chip per platform.
            foreach (var group in plans
                .OrderBy(DisplayLocal)
                .GroupBy(p => new { p.VideoId, p.LocalTime, p.TimeZoneId })) {
                var exact = group.ToList();
                DockPanel row = new DockPanel();
                Button open = Button("Review plan", delegate {
                    // The exact group for that time slot is handed to PostDialog after this dialog
                    // closes.
                    dialog.Close(); PostDialog(exact);
                }, false, false);
                open.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(open, Dock.Right);
                row.Children.Add(open);
                TextBlock timing = Text(DisplayLocal(exact[0]).ToString("ddd, MMM d, yyyy · h:mm tt"),
                    13, Ink, true);
                timing.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(timing);
                StackPanel item = new StackPanel();
                item.Children.Add(row);
                WrapPanel platforms = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
                foreach (string platform in exact.Select(p => p.Platform).Distinct()) {
                    StackPanel mark = new StackPanel {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        Margin = new Thickness(0, 3, 14, 3)
                    };
                    Border chip = PlatformChip(platform, null);
                    chip.Margin = new Thickness(0, 0, 5, 0);
                    mark.Children.Add(chip);
                    TextBlock name = Text(platform, 12, Ink, false);
                    name.VerticalAlignment = VerticalAlignment.Center;
                    mark.Children.Add(name);
                    platforms.Children.Add(mark);
                }
                item.Children.Add(platforms);
                Border card = Card(item, new Thickness(10, 8, 10, 8));
                card.Margin = new Thickness(0, 0, 0, 6);
                body.Children.Add(card);
            }
            ScrollViewer scroll = new ScrollViewer { Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            root.Children.Add(scroll);
            Button done = Button("Done", dialog.Close, true, false);
            done.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            done.Margin = new Thickness(0, 6, 0, 0);
            Grid.SetRow(done, 1); root.Children.Add(done);
            dialog.Content = root;
            dialog.ShowDialog();
        }
        private async void LoadOverviewStatuses(Action<List<InboxVideoCoverage>> complete)
        {
            // Both counters are raised so this read replaces any earlier inbox or overview read;
            // the values captured here are what the checks after the await compare against.
            inboxReadRequest++;
            int request = inboxReadRequest;
            int statusRequest = ++overviewStatusRequest;
            try
            {
                // The state is copied before the first await, so the background read never
                // enumerates the live collections.
                string workspace = Wid;
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                // A serialize-and-deserialize round trip makes a deep copy of state for the
                // background task.
                AppState snapshot = serializer.Deserialize<AppState>(serializer.Serialize(state));
                var result = await Task.Run(() => InboxCoverageReader.Read(snapshot, workspace, BoardPlatformNames));
                // The result is dropped if a newer read started, if the user left Overview, or if
                // a reload raised the counters.
                if (request != inboxReadRequest || page != "Overview" ||
                    statusRequest != overviewStatusRequest) return;
                complete(result);
            }
            catch
            {
                // A failed read reports null under the same stale checks, which lets the gallery
                // leave its "Checking" state.
                if (request != inboxReadRequest || page != "Overview" ||
                    statusRequest != overviewStatusRequest) return;
                complete(null);
            }
        }

        private void ClearAutomaticReviewServiceBlock(string workspace)
        {
            // The "|" separator limits removal to that workspace's keys: "w1" removes "w1|x" but
            // not "w10|x".
            automaticMetadataServiceBlocks.RemoveWhere(
                k => k.StartsWith(workspace + "|", StringComparison.Ordinal));
        }
        private void EnsureMetadataLifetime()
        {
            // Only one token source is created, and the Closing handler is attached once per
            // window.
            if (metadataCancellation != null) return;
            metadataCancellation = new CancellationTokenSource();
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) {
                // A close that an earlier handler has already cancelled leaves metadata work
                // running.
                if (!e.Cancel) { metadataClosing = true; metadataCancellation.Cancel(); }
            };
        }
        private Video CopyReviewSource(Video v)
        {
            // The tag lists are copied, so later changes to the live video's lists cannot change
            // this snapshot.
            return new Video {
                CreatorDescription = v.CreatorDescription, Id = v.Id,
                WorkspaceId = v.WorkspaceId, Path = v.Path, Name = v.Name,
                Title = v.Title, Caption = v.Caption,
                Hashtags = v.Hashtags == null ? null : new List<string>(v.Hashtags),
                SeoTags = v.SeoTags == null ? null : new List<string>(v.SeoTags),
                CaptionSource = v.CaptionSource,
                CaptionSourceDigest = v.CaptionSourceDigest,
                VisualSummary = v.VisualSummary,
                MetadataReviewedUtc = v.MetadataReviewedUtc,
                MetadataSourceHash = v.MetadataSourceHash,
                RemovedFromLibrary = v.RemovedFromLibrary,
                Hash = v.Hash, Length = v.Length,
                ModifiedUtc = v.ModifiedUtc, AiGenerated = v.AiGenerated,
                NeedsReview = v.NeedsReview
            };
        }
        static bool AutomaticInputsUnchanged(Video current, Video original)
        {
            // Returns false at once for a video that is removed or flagged for review. The tag
            // lists are compared in order, and null counts the same as empty.
            return !current.RemovedFromLibrary && !current.NeedsReview &&
                current.WorkspaceId == original.WorkspaceId &&
                current.Id == original.Id && current.Hash == original.Hash &&
                current.Path == original.Path && current.Name == original.Name &&
                current.Length == original.Length &&
                current.ModifiedUtc == original.ModifiedUtc &&
                current.Title == original.Title && current.Caption == original.Caption &&
                current.CreatorDescription == original.CreatorDescription &&
                current.AiGenerated == original.AiGenerated &&
                current.VisualSummary == original.VisualSummary &&
                current.MetadataReviewedUtc == original.MetadataReviewedUtc &&
                current.MetadataSourceHash == original.MetadataSourceHash &&
                current.CaptionSource == original.CaptionSource &&
                current.CaptionSourceDigest == original.CaptionSourceDigest &&
                (current.Hashtags ?? Enumerable.Empty<string>())
                    .SequenceEqual(original.Hashtags ?? Enumerable.Empty<string>()) &&
                (current.SeoTags ?? Enumerable.Empty<string>())
                    .SequenceEqual(original.SeoTags ?? Enumerable.Empty<string>());
        }
    }
}
