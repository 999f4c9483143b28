/*
 * Renders the floating upload overlay and the form sections used when scheduling posts.
 * DrawUploadOverlay rebuilds the overlay from scratch out of active upload jobs, Instagram uploads
 * awaiting review and saved post-link receipts in the activity log. Toggles, dismissals and newly
 * stored links redraw it by calling it again. PostLink turns platform ids and URLs into canonical
 * links, and RememberPostLink stores them on activity entries. AppendLinkReceipts later shows
 * those entries as cards through OverlayCard and OverlayAvatar. AddPlaylistPicker, TimingForField
 * and PostingTimePanel build form sections whose choices flow back through a returned function or
 * an apply callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SolleRia;

public partial class MainWindow
{
    private void DrawUploadOverlay()
    {
        // Nothing is drawn until the overlay border exists.
        if (uploadOverlay == null) return;
        // Receipts are the five newest activity entries that have a link and have not been marked
        // done.
        var receipts = state.Activity.Where(a => !a.LinkDismissed && a.PostUrl != null).OrderByDescending(a => a.Utc).Take(5).ToList();
        if (reviewedReceipt != null && reviewedReceipt.WorkspaceId != Wid) reviewedReceipt = null;
        // The receipt under review is pinned first while its workspace is current. Remove comes
        // first so it never appears twice. If it was outside the newest five, inserting it makes
        // the list six long.
        if (reviewedReceipt != null) { receipts.Remove(reviewedReceipt); receipts.Insert(0, reviewedReceipt); }
        // Issues gather every workspace's Instagram attention jobs, minus those dismissed, newest
        // first.
        var issues = instagramAttention.Values.SelectMany(j => j).Where(j => !dismissedUploadIssues.Contains(j.Id)).OrderByDescending(j => j.UpdatedUtc).ToList();
        var empty = activeUploads.Count == 0 && receipts.Count == 0 && issues.Count == 0;
        uploadOverlay.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        var root = new StackPanel();
        // The old content is replaced even when the overlay becomes empty, so a hidden overlay
        // never keeps a stale list.
        uploadOverlay.Child = root;
        if (empty) return;
        var summary = activeUploads.Count + " active " + (activeUploads.Count == 1 ? "job" : "jobs");
        var archiveOnly = activeUploads.Count == 0;
        // The collapse state depends on the mode. With active jobs it follows uploadsMinimized.
        // With none, the overlay acts as an archive and stays collapsed unless saved links are
        // shown.
        var collapsed = archiveOnly ? !showSavedPostLinks : uploadsMinimized;
        // For example, no active jobs and two issues give "2 uploads to review", while no issues
        // and three receipts give "Saved post links (3)".
        if (archiveOnly)
            summary = issues.Count > 0 ? issues.Count + " upload" + (issues.Count == 1 ? "" : "s") + " to review" : "Saved post links (" + receipts.Count + ")";
        var toggle = Button(summary + (collapsed ? "  ▴" : "  ▾"), () =>
        {
            if (archiveOnly) showSavedPostLinks = !showSavedPostLinks; else uploadsMinimized = !uploadsMinimized;
            DrawUploadOverlay();
        });
        toggle.ToolTip = archiveOnly ? "Links to previous posts" : collapsed ? "Show upload details" : "Minimize uploads";
        AutomationProperties.SetName(toggle, (collapsed ? "Expand " : "Minimize ") + summary);
        var list = new StackPanel();
        var header = new DockPanel();
        // Archive mode shows avatars for up to four distinct workspaces, with issue workspaces
        // before receipt workspaces.
        if (archiveOnly)
            foreach (var workspace in issues.Select(j => j.Request.WorkspaceId).Concat(receipts.Select(a => a.WorkspaceId)).Distinct().Take(4))
            {
                var owner = state.Workspaces.FirstOrDefault(w => w.Id == workspace);
                var avatar = OverlayAvatar(workspace, owner == null ? "Creator" : owner.Name, 24);
                avatar.Margin = new Thickness(0, 0, 4, 0);
                DockPanel.SetDock(avatar, Dock.Left);
                header.Children.Add(avatar);
            }
        header.Children.Add(toggle);
        root.Children.Add(header);
        // When collapsed, the list is limited to 110 units instead of 290 and scrolls beyond that.
        root.Children.Add(new ScrollViewer { Content = list, MaxHeight = collapsed ? 110 : 290, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        foreach (var job in activeUploads)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var avatar = CreatorAvatar(job.Creator, job.Photo, uploadsMinimized ? 22 : 32, job.Workspace);
            avatar.ToolTip = job.Creator;
            avatar.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(avatar, Dock.Left);
            row.Children.Add(avatar);
            var details = new StackPanel();
            // Every draw gives the job new Status and Bar controls. Minimized rows keep Bar null
            // and get only the status line, and Paint runs after these are attached.
            job.Bar = null;
            if (!uploadsMinimized)
            {
                var cancel = Button("Cancel upload", () =>
                {
                    // A click after cancellation was requested does nothing. The stage is painted
                    // as Stopping before the token is cancelled.
                    if (job.Stop.IsCancellationRequested) return;
                    job.Stage = "Stopping"; job.Paint(); job.Stop.Cancel();
                });
                cancel.ToolTip = "Cancel upload of " + job.Title;
                DockPanel.SetDock(cancel, Dock.Right);
                // A delivered job gets no cancel button.
                if (!job.Delivered) row.Children.Add(cancel);
                details.Width = 210;
                details.Children.Add(Text(job.Creator + " · YouTube", AccountBodySize, Muted, true));
                var title = Text(job.Title, 12, Ink, true);
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                title.ToolTip = job.Title;
                details.Children.Add(title);
                job.Bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, Foreground = Lime, Margin = new Thickness(0, 5, 6, 3) };
                details.Children.Add(job.Bar);
            }
            job.Status = Text("", AccountBodySize, Muted);
            row.ToolTip = job.Creator + " · " + job.Title;
            details.Children.Add(job.Status);
            job.Paint();
            row.Children.Add(details);
            list.Children.Add(row);
        }
        // Issue cards are listed only while the overlay is expanded.
        if (!collapsed)
            foreach (var saved in issues)
                OverlayCard(list, saved.Request.WorkspaceId, "Instagram", DisplayTitle(saved.Request.Source),
                    "Publication unconfirmed · " + saved.Request.TargetUtc.ToLocalTime().ToString("h:mm tt"), true, actions =>
                    {
                        actions.Children.Add(Button("Review attempt", () =>
                        {
                            // Review is refused while another action is running.
                            if (busy) { Notify("Wait for the current action to finish, then review this attempt."); return; }
                            SwitchCreatorWorkspace(saved.Request.WorkspaceId);
                            // If the workspace switch did not take effect, the review stops rather
                            // than acting on the wrong workspace.
                            if (Wid != saved.Request.WorkspaceId) return;
                            // The saved-upload review opens directly only when three things hold:
                            // the repository says the upload can finish, any recovery dispatch has
                            // standalone Instagram available for the workspace, and the upload was
                            // not shared through the browser. Otherwise the job list opens.
                            if (InstagramLocalJobRepository.CanFinishSavedUpload(saved) &&
                                (!saved.RecoveryDispatchUtc.HasValue || MetaClient().HasStandaloneInstagram(Wid)) &&
                                !saved.BrowserShareUtc.HasValue)
                            { ReviewSavedInstagramUpload(saved); return; }
                            ShowInstagramJobs();
                        }, true));
                        actions.Children.Add(Button("Dismiss", () => { dismissedUploadIssues.Add(saved.Id); DrawUploadOverlay(); }));
                    });
        // In archive mode, receipts are shown only while expanded. With active jobs, a separate
        // toggle button lists them below the jobs unless uploads are minimized.
        if (archiveOnly && showSavedPostLinks) AppendLinkReceipts(list, receipts);
        if (!archiveOnly && !uploadsMinimized && receipts.Count > 0)
        {
            list.Children.Add(Button("Saved post links (" + receipts.Count + ")", () => { showSavedPostLinks = !showSavedPostLinks; DrawUploadOverlay(); }));
            if (showSavedPostLinks) AppendLinkReceipts(list, receipts);
        }
    }
    internal static string PostLink(string platform, string id, string url = null)
    { if (platform == "YouTube" && System.Text.RegularExpressions.Regex.IsMatch(id ?? "", @"\A[A-Za-z0-9_-]{11}\z")) return "https://youtu.be/" + id; if (platform == "Facebook" && System.Text.RegularExpressions.Regex.IsMatch(id ?? "", @"\A[0-9]{1,40}\z")) return "https://www.facebook.com/watch/?v=" + id; if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || parsed.Scheme != "https" || !parsed.IsDefaultPort || parsed.UserInfo != "") return null; var host = parsed.Host; var path = parsed.AbsolutePath; if (platform == "Instagram" && (host == "instagram.com" || host == "www.instagram.com") && System.Text.RegularExpressions.Regex.IsMatch(path, @"^/(p|reels?)/[A-Za-z0-9_-]+/?$")) return parsed.GetLeftPart(UriPartial.Path); if (platform == "TikTok" && (host == "tiktok.com" || host == "www.tiktok.com") && System.Text.RegularExpressions.Regex.IsMatch(id ?? "", @"\A[0-9]{1,40}\z") && System.Text.RegularExpressions.Regex.IsMatch(path, @"^/@[A-Za-z0-9._]+/video/" + id + @"/?$")) return parsed.GetLeftPart(UriPartial.Path); return null; }
    /// <summary>
    /// Processing, and any status other than NeedsVerification, map directly to a label. For
    /// NeedsVerification, the cached snapshot is searched for a video with the same id and channel.
    /// Only processed videos that are private or public get specific labels. A missing snapshot or
    /// video, or any other state, gives the generic check-visibility label.
    /// </summary>
    private static string YouTubeReceiptLabel(YouTubeUploadResult receipt) { if (receipt.Status == "Processing") return "Processing on YouTube"; if (receipt.Status != "NeedsVerification") return receipt.Status; var snapshot = AccountConnections.GetCachedYouTubeSnapshot(receipt.WorkspaceId); var video = snapshot?.Videos?.FirstOrDefault(v => v.Id == receipt.RemoteId && v.ChannelId == receipt.ChannelId); if (video == null) return "Upload received · Check visibility"; if (video.UploadStatus == "processed" && video.PrivacyStatus == "private") return "Processed · Private on YouTube"; if (video.UploadStatus == "processed" && video.PrivacyStatus == "public") return "Public on YouTube · Review upload details"; return "Upload received · Check visibility"; }
    /// <summary>
    /// Setting the clipboard can throw ExternalException while another program holds it. The user
    /// is asked to retry instead of the error escaping.
    /// </summary>
    private void CopyPostLink(string link) { try { Clipboard.SetText(link); Notify("Post link copied."); } catch (System.Runtime.InteropServices.ExternalException) { Notify("Clipboard is busy. Try Copy link again."); } }
    /// <summary>
    /// Nothing is stored unless PostLink accepts the link and an account is known. The newest entry
    /// for the same workspace, platform, account and post id is updated in place. Otherwise a new
    /// activity is logged, and the last activity entry is filled in as the receipt. An unchanged
    /// link and message return early, skipping Save and the redraw.
    /// </summary>
    private void RememberPostLink(string workspace, string platform, string account, string hash, string id, string url, string title, string status)
    {
        var link = PostLink(platform, id, url);
        if (link == null || string.IsNullOrEmpty(account)) return;
        var entry = state.Activity.LastOrDefault(a => a.WorkspaceId == workspace && a.PostPlatform == platform && a.PostAccount == account && a.PostId == id);
        // The message joins platform, status and title, for example "YouTube · Public · My video".
        // AppendLinkReceipts splits it back apart when the title or status field is blank.
        var message = platform + " · " + status + " · " + title;
        if (entry == null) { Store.Log(state, message, workspace); entry = state.Activity.Last(); entry.PostAccount = account; entry.PostPlatform = platform; entry.PostSourceHash = hash; entry.PostId = id; }
        else if (entry.PostUrl == link && entry.Message == message) return;
        entry.PostTitle = title; entry.PostStatus = status; entry.PostUrl = link; entry.Message = message;
        Save(); DrawUploadOverlay();
    }
    /// <summary>
    /// A photo is cached per workspace only when non-empty, so workspaces without one are looked up
    /// again on every draw. Demo mode skips the lookup, an identity belonging to another workspace
    /// is ignored, and an InvalidOperationException leaves the avatar without a photo.
    /// </summary>
    private Border OverlayAvatar(string workspace, string creator, int size)
    { if (!overlayPhotos.TryGetValue(workspace, out var photo)) try { var identity = demo ? null : AccountConnections.GetIdentity(workspace, "YouTube"); if (identity != null && identity.WorkspaceId == workspace) photo = identity.AvatarUrl; if (!string.IsNullOrEmpty(photo)) overlayPhotos[workspace] = photo; } catch (InvalidOperationException) { } var avatar = CreatorAvatar(creator, photo, size, workspace); avatar.ToolTip = creator; return avatar; }
    /// <summary>
    /// Cards are a fixed 300 units wide. attention switches the status text to the Warning brush,
    /// and addActions fills the button row before the card joins parent.
    /// </summary>
    private void OverlayCard(Panel parent, string workspace, string platform, string title, string status, bool attention, Action<WrapPanel> addActions)
    {
        var creatorWorkspace = state.Workspaces.FirstOrDefault(w => w.Id == workspace);
        var creator = creatorWorkspace == null ? "Creator" : creatorWorkspace.Name;
        var card = new Border { Width = 300, Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(7), Background = AppearancePreferences.Brush("SurfaceAlt"), Margin = new Thickness(0, 5, 0, 0) };
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() } };
        var avatar = OverlayAvatar(workspace, creator, 34);
        avatar.VerticalAlignment = VerticalAlignment.Top; avatar.Margin = new Thickness(0, 0, 10, 0); grid.Children.Add(avatar);
        var stack = new StackPanel(); Grid.SetColumn(stack, 1); grid.Children.Add(stack);
        var brand = new StackPanel { Orientation = Orientation.Horizontal }; var chip = PlatformChip(platform); chip.Margin = new Thickness(0, 0, 5, 0);
        var creatorName = Text(creator, 12, Ink, true); creatorName.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(chip); brand.Children.Add(creatorName); stack.Children.Add(brand);
        var titleText = Text(title, 13, Ink, true); titleText.Margin = new Thickness(0, 4, 0, 2); titleText.TextWrapping = TextWrapping.Wrap; titleText.TextTrimming = TextTrimming.CharacterEllipsis; titleText.MaxHeight = 38; titleText.ToolTip = title; stack.Children.Add(titleText);
        var statusText = Text(status, 11, attention ? AppearancePreferences.Brush("Warning") : Muted); statusText.TextWrapping = TextWrapping.Wrap; stack.Children.Add(statusText);
        var actions = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) }; addActions(actions); stack.Children.Add(actions);
        card.Child = grid; parent.Children.Add(card);
    }
    private void AppendLinkReceipts(Panel panel, List<ActivityEntry> receipts)
    {
        foreach (var receipt in receipts)
        {
            // The fallbacks parse the stored message. For "YouTube · Public · My video", the title
            // is the last part, "My video". The status is everything between the first and last
            // parts, "Public". A two-part message gives an empty status.
            var parts = receipt.Message.Split(new[] { " · " }, StringSplitOptions.None);
            var title = string.IsNullOrWhiteSpace(receipt.PostTitle) ? parts.Last() : receipt.PostTitle;
            var status = string.IsNullOrWhiteSpace(receipt.PostStatus) ? string.Join(" · ", parts.Skip(1).Take(Math.Max(0, parts.Length - 2))) : receipt.PostStatus;
            OverlayCard(panel, receipt.WorkspaceId, receipt.PostPlatform, title, status, false, actions =>
            {
                actions.Children.Add(Button("Copy link", () => CopyPostLink(receipt.PostUrl), true));
                // Done on the pinned receipt unpins it. If that receipt was already marked done,
                // only a redraw follows. Otherwise the receipt is marked done and saved, which
                // drops it from the overlay.
                actions.Children.Add(Button("Done", () => { if (receipt == reviewedReceipt) { reviewedReceipt = null; if (receipt.LinkDismissed) { DrawUploadOverlay(); return; } } receipt.LinkDismissed = true; Save(); DrawUploadOverlay(); }));
            });
        }
    }
    /// <summary>
    /// Returns a commit function. The checkbox selection lives in a set seeded from this channel's
    /// saved playlists. Calling the function writes the set back into settings and the header,
    /// without calling Save itself.
    /// </summary>
    private Func<List<string>> AddPlaylistPicker(Window window, Panel form,
        string workspace, string channel)
    {
        var settings = state.SettingsFor(workspace);
        // A missing dictionary is created so the commit function always has somewhere to write.
        settings.YouTubePlaylists ??= new Dictionary<string, List<string>>();
        settings.YouTubePlaylists.TryGetValue(channel, out var chosen);
        var selected = new HashSet<string>(chosen ?? new List<string>());
        var options = new StackPanel();
        var status = Text("", AccountBodySize, Muted);
        options.Children.Add(status);
        var expander = new Expander { Header = "Playlists · " + selected.Count + " selected",
            Content = options, Margin = new Thickness(0, 8, 0, 8) };
        form.Children.Add(expander);
        var loaded = false;
        var loading = false;
        var cancel = new System.Threading.CancellationTokenSource();
        // Closing the window cancels any playlist request still running.
        window.Closed += (_, _) => cancel.Cancel();
        expander.Expanded += async (_, _) =>
        {
            // The catalog loads on the first expansion only, and never in demo mode. loaded is set
            // only after a success, so a failed load can run again.
            if (loaded || loading || demo) return;
            loading = true;
            try
            {
                var catalog = (await AccountConnections.ListChannelPlaylists(workspace, channel, cancel.Token)).Select(p => new { Id = p.Key, Name = p.Value }).ToList();
                // After the await the window may be closing, and the options are then left
                // untouched.
                if (window.Dispatcher.HasShutdownStarted) return;
                options.Children.Clear();
                var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
                // Filter hides playlists whose names do not contain the query, ignoring case. All
                // and None then act only on the boxes still visible.
                void Filter(string query)
                {
                    foreach (CheckBox option in options.Children.OfType<CheckBox>())
                        option.Visibility = option.Content is string name &&
                            name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0
                                ? Visibility.Visible : Visibility.Collapsed;
                }
                var search = Input("Search playlists");
                search.Width = 210;
                search.TextChanged += (_, _) => Filter(search.Text.Trim());
                top.Children.Add(search);
                Button Quick(string name, Action action)
                { var quick = this.Button(name, action); quick.Margin = new Thickness(0, 0, 6, 0); return quick; }
                top.Children.Add(Quick("All", () => { foreach (CheckBox option in options.Children.OfType<CheckBox>().Where(o => o.Visibility == Visibility.Visible)) option.IsChecked = true; }));
                top.Children.Add(Quick("None", () => { foreach (CheckBox option in options.Children.OfType<CheckBox>().Where(o => o.Visibility == Visibility.Visible)) option.IsChecked = false; }));
                top.Children.Add(Quick("Refresh", () => Save()));
                options.Children.Add(top);
                // Each box adds or removes its id in selected as it is toggled. Nothing reaches
                // settings until the commit function runs.
                foreach (var playlist in catalog.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    var box = new CheckBox { Content = playlist.Name, IsChecked = selected.Contains(playlist.Id),
                        ToolTip = "Playlist ID: " + playlist.Id + "\nUpload-only. MM changes this only when you save with Add to playlists." };
                    box.Checked += (_, _) => selected.Add(playlist.Id);
                    box.Unchecked += (_, _) => selected.Remove(playlist.Id);
                    options.Children.Add(box);
                }
                // For example, a catalog of one gives "1 active playlist shown".
                status.Text = catalog.Count + " active " + (catalog.Count == 1 ? "playlist" : "playlists") + " shown";
                loaded = true;
            }
            catch (Exception ex)
            {
                if (window.Dispatcher.HasShutdownStarted) return;
                options.Children.Clear();
                Logs.Write("YouTubePlaylist", ex.Message);
                var detail = new Expander { Header = "Connection details", Content = Text(ex.Message, 12, Muted) };
                // Try again clears loaded and sets IsExpanded to true, false, then true. The
                // expander is already open, so only the final change raises Expanded and restarts
                // the load.
                options.Children.Add(new StackPanel
                {
                    Children =
                    {
                        Text("Playlist list unavailable.", 12, Ink),
                        Text("Upload privacy controls add-to-playlists.", 12, Muted),
                        detail,
                        Button("Try again", () => { loaded = false; expander.IsExpanded = true; expander.IsExpanded = false; expander.IsExpanded = true; })
                    }
                });
            }
            // This line is also reached after a failure, which allows another attempt. The early
            // returns taken while the window shuts down skip it.
            loading = false;
        };
        return () =>
        {
            chosen = selected.ToList();
            settings.YouTubePlaylists[channel] = chosen;
            expander.Header = "Playlists · " + chosen.Count + " selected";
            return chosen;
        };
    }
    /// <summary>
    /// Only the exact invariant-culture form "yyyy-MM-dd HH:mm" parses. Any other text, including
    /// one with seconds, gives null, and a parsed time has an unspecified kind.
    /// </summary>
    private static DateTime? ReadTimingField(string text)
    {
        if (!DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) return null;
        return time;
    }
    private TextBlock TimeSourceLabel(PostingTimeSource source)
    {
        var label = Text(source.Label(), AccountBodySize, Muted);
        label.Margin = new Thickness(0, 3, 0, 0);
        // The label follows every later change of the source.
        source.Changed += () => label.Text = source.Label();
        return label;
    }
    /// <summary>
    /// The source starts as either the selected schedule time or the default. Manual edits report
    /// to it. Picked times are written back in the format ReadTimingField parses, so they read back
    /// unchanged. Automatic timing is offered only when no time was selected.
    /// </summary>
    private StackPanel TimingForField(string platform, TextBox field, bool hasSelectedTime)
    {
        Func<DateTime?> current = () => ReadTimingField(field.Text);
        var source = new PostingTimeSource(current,
            hasSelectedTime ? "Selected schedule time" : "MM default");
        var section = new StackPanel();
        section.Children.Add(TimeSourceLabel(source));
        field.TextChanged += (_, _) => source.FieldEdited();
        section.Children.Add(PostingTimePanel(new[] { platform }, current,
            time => field.Text = time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            !hasSelectedTime, source));
        return section;
    }
    private StackPanel PostingTimePanel(
        IEnumerable<string> platforms, Func<DateTime?> current, Action<DateTime> apply,
        bool allowAutomatic, PostingTimeSource source, bool compactPicker = false)
    {
        // Duplicate platform names are dropped. Demo mode or an empty platform list gives a
        // collapsed, empty panel.
        var names = platforms.Distinct().ToArray();
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
        if (demo || names.Length == 0) { panel.Visibility = Visibility.Collapsed; return panel; }
        // The workspace and its time zone are captured now, so a later workspace switch does not
        // retarget this panel. FindSystemTimeZoneById throws when the stored id is unknown.
        var workspace = Wid;
        var settings = state.SettingsFor(workspace);
        var zone = TimeZoneInfo.FindSystemTimeZoneById(settings.TimeZoneId);
        // The suggestions loader (MainWindow.PostingTimeSuggestions.cs) reads the account history behind the
        // analytics licence and offers the free times of each window on the picked date.
        var owner = new PostingTimePanelScope { window = this, names = names, panel = panel, workspace = workspace, zone = zone,
            initial = current(), current = current, apply = apply, allowAutomatic = allowAutomatic,
            source = source, compactPicker = compactPicker };
        // Loaded can fire again when the panel is re-added to the tree; the owner's started flag
        // keeps the load to one run.
        panel.Loaded += (_, _) =>
        {
            // Each Loaded starts a new loader from its initial state on a fresh builder, sharing
            // the same owner scope.
            var loader = new PostingTimePanelScope.SuggestionsLoader { owner = owner, state = -1, builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create() };
            loader.builder.Start(ref loader);
        };
        return panel;
    }

}
