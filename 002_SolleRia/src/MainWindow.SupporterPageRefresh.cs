/*
 * Tracks where a video's caption came from by storing a SHA-256 digest of the trimmed caption next
 * to the provider name, and falls back to a saved review record when that digest no longer
 * matches. It also rebinds saved review metadata onto videos, queues imported-metadata work on the
 * dispatcher, and builds the Supporters page with its range picker, status and platform filters,
 * empty view, reading-position helpers and 60-second drafting timer. The page shares state through
 * supporterDays (0 means all history), supporterPlatform, supporterStatus, the per-workspace
 * supporterViewCache and supporterRefreshGeneration. Filter changes re-render through Render() or
 * through the cached supporter refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolleRia {
public partial class MainWindow {
    /// <summary>
    /// Throws unless the metadata exists, is in the source's workspace and has the source's hash
    /// (case is ignored). A JSON round trip builds a separate object, so the VideoId, disclosure
    /// and brand changes land on that copy and not on the instance passed in. The brand gets a null
    /// name when the workspace is not found.
    /// </summary>
    private VideoReviewMetadata RebindReviewedMetadata(VideoReviewMetadata metadata, Video source) {
        if (metadata == null || metadata.WorkspaceId != source.WorkspaceId || !string.Equals(metadata.SourceHash, source.Hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Saved visual review does not match this source or disclosure. Review its saved metadata before changing it.");
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        VideoReviewMetadata copy = serializer.Deserialize<VideoReviewMetadata>(serializer.Serialize(metadata));
        copy.VideoId = source.Id;
        Workspace workspace = state.Workspaces.FirstOrDefault(w => w.Id == source.WorkspaceId);
        return Integrations.ApplyChannelBrand(Integrations.ApplySelectedDisclosure(copy, source.AiGenerated), workspace == null ? null : CalendarWorkspaceName(workspace));
    }
    /// <summary>
    /// A null caption is hashed as an empty string, and trimming means "Hi " and "Hi" give the same
    /// digest.
    /// </summary>
    private static string CaptionDigest(string caption) {
        using (SHA256 sha = SHA256.Create())
            return AutoMetadataReviewStore.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes((caption ?? "").Trim())));
    }
    /// <summary>
    /// The digest is taken from the caption as it is now, so the caption has to be set before this
    /// call.
    /// </summary>
    internal static void MarkCaptionSource(Video video, string provider) {
        video.CaptionSource = provider;
        video.CaptionSourceDigest = CaptionDigest(video.Caption);
    }
    /// <summary>
    /// The checks run in order: an empty caption, then a recorded provider whose digest still
    /// matches the caption, then a Complete review record. Anything else ends as "Source
    /// unrecorded".
    /// </summary>
    private string SavedCaptionSource(Video video) {
        if (string.IsNullOrWhiteSpace(video.Caption)) return "No caption yet";
        if (video.CaptionSourceDigest == CaptionDigest(video.Caption) && !string.IsNullOrWhiteSpace(video.CaptionSource)) return video.CaptionSource;
        // Only outside demo mode, and only for hashes that pass BatchPublishingPlanner.Sha, is the
        // review store consulted.
        if (!demo && BatchPublishingPlanner.Sha(video.Hash)) {
            try {
                AutoMetadataReviewRecord record = AutoMetadataReviewStore.Load(video.WorkspaceId, video.Hash);
                if (record != null && record.Status == "Complete") {
                    VideoReviewMetadata rebound = RebindReviewedMetadata(record.Metadata, video);
                    // The caption may equal the description plus hashtags of either the rebound
                    // copy or the stored metadata, so both are tried. An
                    // InvalidOperationException, such as the mismatch thrown by
                    // RebindReviewedMetadata, is swallowed and falls through to the default.
                    if (!string.IsNullOrEmpty(rebound.Provider) &&
                        new[] { rebound, record.Metadata }.Any(m => CaptionDigest(video.Caption) == CaptionDigest(BatchDescription(m.Description, m.Hashtags))))
                        return rebound.Provider;
                }
            } catch (InvalidOperationException) {
            }
        }
        return "Source unrecorded";
    }
    /// <summary>
    /// Overwrites the video's text fields with the reviewed metadata and stamps MetadataSourceHash
    /// with the video's current hash.
    /// </summary>
    private void ApplyReviewedMetadata(Video source, VideoReviewMetadata metadata) {
        source.Title = metadata.Title;
        source.Caption = BatchDescription(metadata.Description, metadata.Hashtags);
        source.SeoTags = metadata.SeoTags;
        source.Hashtags = metadata.Hashtags;
        source.VisualSummary = metadata.VisualSummary;
        source.MetadataSourceHash = source.Hash;
        source.MetadataReviewedUtc = metadata.ReviewedUtc;
        // This runs last because the digest must cover the caption set a few lines up.
        MarkCaptionSource(source, metadata.Provider);
    }
    /// <summary>
    /// Returns true when a non-empty hash equals the recorded automatic-draft conflict hash, when a
    /// saved record exists but is not Complete, or when loading throws anything. Having no record
    /// gives false.
    /// </summary>
    private bool SavedMetadataNeedsAttention(Video source) {
        if (!string.IsNullOrEmpty(source.Hash) && source.AutomaticDraftConflictHash == source.Hash) return true;
        try {
            AutoMetadataReviewRecord record = AutoMetadataReviewStore.Load(source.WorkspaceId, source.Hash);
            return record != null && record.Status != "Complete";
        } catch {
            return true;
        }
    }
    private void QueueImportedMetadata(string workspace) {
        // Nothing is queued in demo mode, while metadata is closing, for a workspace other than
        // the current one, with auto-inspect off, or when the provider is "None" and desktop-chat
        // drafting is not both enabled and set to auto-draft.
        if (demo || metadataClosing || workspace != Wid || !state.Settings.AutoInspectVideos ||
            (state.Settings.Provider == "None" && (!state.Settings.DesktopChatEnabled || !state.Settings.AutoDraftWithDesktopChat))) return;
        pendingImportWorkspace = workspace;
        // BeginInvoke posts the coverage refresh so it runs after the current dispatcher work,
        // once pendingImportWorkspace is set.
        Dispatcher.BeginInvoke(new Action(BeginImportCoverageRefresh));
    }
    /// <summary>
    /// Posts the same refresh with none of the checks above and without touching
    /// pendingImportWorkspace.
    /// </summary>
    private void ScheduleImportDrain() {
        Dispatcher.BeginInvoke(new Action(BeginImportCoverageRefresh));
    }
    internal static List<Video> AutomaticDraftCandidates(IEnumerable<Video> videos, List<InboxVideoCoverage> coverage, Func<Video, bool> held) {
        // A coverage entry counts as matched only when it has a non-blank matched title and its
        // source does not need review.
        HashSet<string> matched = new HashSet<string>(coverage.Where(c => !string.IsNullOrWhiteSpace(c.MatchedTitle) && !c.SourceNeedsReview).Select(c => c.VideoId));
        // Keeps the newest video per hash, because the group keeps the sorted order and First
        // takes the latest. For two copies modified at 10:00 and 11:00, the 11:00 one is kept.
        return videos.Where(v => !v.NeedsReview && LocalTitleReconciliation.NeedsTitle(v) && !matched.Contains(v.Id) && !held(v))
            .OrderByDescending(v => v.ModifiedUtc)
            .GroupBy(v => v.Hash)
            .Select(group => group.First())
            .ToList();
    }
    internal static Tuple<string, double> CaptureSupporterReadingPosition(StackPanel list, double offset) {
        // An offset of zero or less means the list is at the top, so there is no anchor to keep.
        if (offset <= 0) return null;
        foreach (FrameworkElement row in list.Children) {
            double top = row.TranslatePoint(new Point(), list).Y;
            // The anchor is the first tagged row whose bottom lies past the offset, saved with the
            // distance into that row. With top 300, height 120 and offset 350, this returns (tag,
            // 50).
            if (top + row.ActualHeight > offset && row.Tag is string) return Tuple.Create((string)row.Tag, offset - top);
        }
        return null;
    }
    internal static double RestoreSupporterReadingPosition(StackPanel list, Tuple<string, double> reading, double fallback) {
        if (reading != null) {
            foreach (FrameworkElement row in list.Children) {
                // Finds the same tag after re-rendering and adds the saved distance back. If that
                // row now starts at 500, the offset becomes 550, never below 0.
                if (row.Tag as string == reading.Item1) return Math.Max(0, row.TranslatePoint(new Point(), list).Y + reading.Item2);
            }
        }
        // With no anchor, or a tag that is gone, the fallback offset is used and clamped to 0 or
        // above.
        return Math.Max(0, fallback);
    }
    private bool SupporterInRange(SupporterComment comment) {
        // A range of 0 days admits every comment.
        return supporterDays == 0 || SupporterWindow.Contains(comment.CreatedUtc, DateTime.UtcNow, supporterDays);
    }
    private System.Windows.Controls.ComboBox SupporterRangePicker() {
        // Any range other than 7 or 30 selects "All available history". The handler is attached
        // after this initializer, so the initial selection does not fire it.
        ComboBox range = new ComboBox { Width = 148, Height = 32, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 8, 4), VerticalContentAlignment = VerticalAlignment.Center, ItemsSource = new[] { "Past 7 days", "Past 30 days", "All available history" }, SelectedIndex = supporterDays == 7 ? 0 : supporterDays == 30 ? 1 : 2 };
        range.SelectionChanged += async (object selected, SelectionChangedEventArgs _) => {
            // From all history, any pick sets 7 days and marks the range as pending without
            // asking, and the chosen option is not read on this path.
            if (supporterDays == 0) { supporterDays = 7; supporterRangePending = true; Render(); return; }
            string option = range.SelectedItem as string;
            // Picking the range already in force does nothing.
            if (option == null || ((option == "Past 7 days" && supporterDays == 7) || (option == "Past 30 days" && supporterDays == 30) || (option == "All available history" && supporterDays == 0))) return;
            DialogResult offline = StyledDialog.ShowDialog("Other devices", "", this,
                "Review offline devices", "Other reading checks are paused",
                new DialogAction("Review offline devices", "", () => DialogResult.Yes),
                new DialogAction("Use normal range", "", () => DialogResult.Tertiary),
                new DialogAction("Cancel", "", () => DialogResult.None, true));
            // Cancel and "Use normal range" leave the range alone. Render rebuilds the picker with
            // the old selection, and "Use normal range" also re-initializes the workspace.
            if (offline != DialogResult.Yes) {
                Say("Supporter reading period unchanged.");
                Render();
                if (offline == DialogResult.Tertiary) InitializeCurrentWorkspace();
                return;
            }
            // The range changes only if this awaited data-use check succeeds.
            if (!await RequireWhitelistedDataUse("Supporters", "Read every YouTube video selected by the one-device availability setting")) {
                Say("Supporter reading period unchanged.");
                Render();
                return;
            }
            if (option == "Past 7 days") { supporterDays = 7; Render(); }
            else if (option == "Past 30 days") { supporterDays = 30; Render(); }
            else {
                // All history needs a second confirmation, and anything but "Continue" keeps the
                // current range.
                DialogResult decision = StyledDialog.ShowDialog("All available history", "", this,
                    "Continue with reduced certainty", "Midnight may not know what backup devices checked",
                    new DialogAction("Continue with reduced certainty", "", () => DialogResult.Yes),
                    new DialogAction("Choose another range", "", () => DialogResult.No, true));
                if (decision != DialogResult.Yes) {
                    Say("Supporter reading period unchanged.");
                    Render();
                    return;
                }
                supporterDays = 0; Render();
            }
        };
        return range;
    }
    private bool SupporterViewActive {
        // The view counts as active on the Supporters page, or while a pinned preview window is
        // open.
        get { return page == "Supporters" || (supporterPreviewWindow != null && supporterPreviewPinned); }
    }
    private bool SupporterSnapshotNeedsRefresh(string workspace, string before, string after) {
        // A refresh is needed when the snapshot key changed or this workspace has never been
        // loaded.
        return before != after || !supporterViewLoaded.Contains(workspace);
    }
    /// <summary>
    /// These two differ only in the flag passed to PollActiveSupporterView.
    /// </summary>
    private void RefreshSupporterViews() { PollActiveSupporterView(true); }
    private void RefreshSupporterViewsCached() {
        PollActiveSupporterView(false);
    }
    private SupporterInbox CachedSupporterView() {
        string current = Wid;
        SupporterInbox cached;
        // The first request for a workspace stores an empty inbox and starts a refresh, so callers
        // get a placeholder right away and later calls get the same object.
        if (supporterViewCache.TryGetValue(current, out cached)) return cached;
        cached = new SupporterInbox { Workspace = current };
        supporterViewCache[current] = cached;
        RefreshSupporterViews();
        return cached;
    }
    private void StopSupporters(bool preservePinned = false) {
        // When asked to spare a pinned preview, returns before touching any state.
        if (preservePinned && supporterPreviewWindow != null && supporterPreviewPinned) return;
        if (supporterPreviewWindow != null) supporterPreviewWindow.Close();
        // Increments supporterRefreshGeneration, resets the pending and refreshing flags and the
        // notice, and cancels any token.
        supporterRefreshGeneration++;
        supporterRangePending = false;
        SetProcessingFlag(ref supporterRefreshing, false);
        supporterNotice = "";
        if (supporterCancellation != null) supporterCancellation.Cancel();
        // Nulling the timer lets EnsureSupporterTimer create a new one later.
        if (supporterTimer != null) { supporterTimer.Stop(); supporterTimer = null; }
    }

    private void EnsureSupporterTimer() {
        // There is at most one timer, and none in demo mode.
        if (demo || supporterTimer != null) return;
        supporterTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // The tick checks for null because StopSupporters clears the field. It drafts for the
        // workspace current at tick time, with no cancellation.
        supporterTimer.Tick += async delegate { if (supporterTimer != null) await DraftSupporterBatch(Wid, SupporterAccounts(), CancellationToken.None); };
        supporterTimer.Start();
    }

    private void Supporters() {
        // Each render clears the toolbar reference and the creator profiles before rebuilding the
        // header and filters.
        EnsureSupporterTimer(); supporterToolbar = null;
        supporterCreatorProfiles.Clear();
        DockPanel title = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        Button voice = Button("Voice & automation", SupporterVoice);
        voice.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(voice, Dock.Right); title.Children.Add(voice);
        // The button shows "Refreshing…" and is disabled while a refresh runs, and the handler
        // also returns early in that case.
        if (!demo) { Button refresh = ProcessingButton(supporterRefreshing ? "Refreshing…" : "Refresh", async () => {
            if (supporterRefreshing) return;
            await RefreshWithProgress(() => RequireProcessingConsent("Supporters", "Read YouTube comments across the selected video range", RefreshSupportersNow));
        });
            refresh.ToolTip = "Refresh comments now"; supporterRefreshButton = refresh; refresh.IsEnabled = !supporterRefreshing; refresh.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(refresh, Dock.Right); title.Children.Add(refresh); }
        title.Children.Add(Stack(Text("MIDNIGHT / " + CalendarWorkspaceName(state.Workspaces.First(w => w.Id == Wid)).ToUpperInvariant(), AccountBodySize, Muted), Text("Your people. Your voice.", 26, Ink, true)));
        content.Children.Add(title);
        StackPanel intro = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        WrapPanel times = new WrapPanel();
        WrapPanel periods = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        foreach (string value in new[] { "All", "Drafts", "Sent" }) {
            string selected = value;
            // Status buttons use the cached refresh, and the current status gets a 2-pixel
            // underline.
            Button period = Button(value == "All" ? "All comments" : value, delegate { supporterStatus = selected; RefreshSupporterViewsCached(); });
            period.BorderThickness = new Thickness(0, 0, 0, supporterStatus == value ? 2 : 0); period.BorderBrush = Lime; period.Background = Brushes.Transparent; periods.Children.Add(period);
        }
        times.Children.Add(SupporterRangePicker());
        times.Children.Add(periods);
        StackPanel platforms = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (string value in new[] { "All", "Instagram", "TikTok", "Facebook", "YouTube" }) {
            string selected = value;
            // Platform buttons only set the filter and re-render.
            Button platform = Button(value, () => { supporterPlatform = selected; Render(); }, supporterPlatform == value);
            if (value != "All") {
                StackPanel badge = new StackPanel { Orientation = Orientation.Horizontal }; Border chip = PlatformChip(value); chip.Margin = new Thickness(0, 0, 6, 0); badge.Children.Add(chip); badge.Children.Add(Text(value, 12, Ink)); platform.Content = badge;
            }
            platform.ToolTip = value == "All" ? "All platforms" : value; platform.Margin = new Thickness(0, 0, 4, 4); platforms.Children.Add(platform);
        } intro.Children.Add(new ScrollViewer { Content = platforms, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
        intro.Children.Add(times);
        content.Children.Add(intro);
        if (!demo) { RenderRealSupporters(); return; }
        // Here (supporterStatus == "Sent") is compared with r.Sent, so "Sent" keeps sent rows and
        // "Drafts" keeps unsent ones.
        List<SupporterConversation> rows = supporterDemo.Where(r => (supporterPlatform == "All" || r.Platform == supporterPlatform) && (supporterStatus == "All" || (supporterStatus == "Sent" == r.Sent))).ToList();
        TextBlock separator = Text(rows.Count + " conversations · Demonstration comments and replies · Nothing is sent", AccountBodySize, Muted); separator.Margin = new Thickness(0, 3, 0, 7); content.Children.Add(separator);
        if (rows.Count == 0) { AddEmptySupporterView(false); return; }
        content.Children.Add(SupporterThreads(rows.Select(r => new KeyValuePair<string, UIElement>(r.Platform, SupporterRow(r)))));
    }
    
    private void AddEmptySupporterView(bool loading) {
        content.Children.Add(Text(loading ? "Reading your comments…" : "No conversations match these filters.", 12, Muted));
        // The "Show all" button appears only after loading, and only when some filter narrows the
        // view.
        if (loading || (supporterDays == 0 && supporterPlatform == "All" && supporterStatus == "All")) return;
        Button show = Button("Show all conversations", async delegate {
            await RequireProcessingConsent("Supporters", "Read YouTube comments across the selected video range", delegate {
                // Resets days, platform and status and reads the comments again.
                ClearSupporterFilters();
                return Task.CompletedTask;
            });
        });
        show.HorizontalAlignment = HorizontalAlignment.Left;
        content.Children.Add(show);
    }

    /// <summary>
    /// The result always holds all four platform keys, with an empty string where no identity is
    /// connected.
    /// </summary>
    private Dictionary<string, string> SupporterAccounts() {
        Dictionary<string, string> accounts = new Dictionary<string, string>();
        AccountIdentity youTube = ConnectedIdentity();
        accounts["YouTube"] = youTube == null ? "" : youTube.ChannelId;
        MetaReadIdentity meta = MetaIdentity();
        accounts["Instagram"] = meta == null ? "" : meta.InstagramId;
        accounts["Facebook"] = meta == null ? "" : meta.PageId;
        TikTokAccountIdentity tikTok = TikTokIdentity();
        accounts["TikTok"] = tikTok == null ? "" : tikTok.OpenId;
        return accounts;
    }

    private bool SupporterStudioSignedIn(string platform) {
        // A Facebook studio confirmation also counts as signed in for Instagram.
        return StudioConfirmation(Wid, platform) != null ||
            (platform == "Instagram" && StudioConfirmation(Wid, "Facebook") != null);
    }

    private string SupporterReadStatus(SupporterInbox inbox, string platform, string account) {
        // The last argument is true only when no account id is known but the platform's studio
        // sign-in is confirmed.
        return inbox.ReadLimitation(platform, account, supporterDays, DateTime.UtcNow,
            string.IsNullOrEmpty(account) && SupporterStudioSignedIn(platform));
    }
}
}
