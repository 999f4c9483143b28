using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        // Shared menu presentation: consistent sizing, padding and icon spacing
        void AddVideoMenuAction(ContextMenu menu, string label, string icon, string hint, Action action)
        {
            var content = new Grid(); content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(27) });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            var glyph = UiIcons.Create(icon, 16, AppearancePreferences.Brush("Text"));
            // Each icon stroke follows the enclosing MenuItem's Foreground, so highlight and
            // disabled colors reach the glyph. The casts require UiIcons.Create to return a
            // Viewbox holding a Canvas.
            foreach (var path in ((Canvas)((Viewbox)glyph).Child).Children.OfType<System.Windows.Shapes.Path>()) path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(MenuItem), 1) });
            glyph.HorizontalAlignment = HorizontalAlignment.Left; glyph.VerticalAlignment = VerticalAlignment.Center; content.Children.Add(glyph);
            // Actions with a hint get a semibold label above the smaller hint line.
            var text = new StackPanel(); text.Children.Add(new TextBlock { Text = label, FontWeight = hint == null ? FontWeights.Normal : FontWeights.SemiBold });
            if (hint != null) text.Children.Add(new TextBlock { Text = hint, FontSize = AccountBodySize, Margin = new Thickness(0, 3, 0, 0) });
            Grid.SetColumn(text, 1); content.Children.Add(text);
            var item = new MenuItem { Header = content }; AutomationProperties.SetName(item, label);
            item.Click += delegate { Guard(action); }; menu.Items.Add(item);
        }
        internal static string StudioCaption(Video video, bool includeTitle = false, string platform = null)
        {
            // Caption, hashtags and the optional title are joined with blank lines, then formatted
            // for the platform.
            return Video.PlatformCaption(Video.PostingCaption(video.Caption, video.Hashtags,
                includeTitle ? video.Title : null, "\n\n"), platform);
        }
        // Studio supplies scopes only for official HTTPS pages, avoiding subdomains and credentialed URLs.
        internal static string StudioReadScope(string url)
        {
            Uri uri;
            // Credentials, non-HTTPS schemes and explicit non-default ports all yield null; an
            // explicit :443 still passes because it is the default port.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https"
                || !uri.IsDefaultPort || uri.UserInfo != "") return null;
            // Hosts are compared for equality, so subdomains and look-alike hosts fall through to
            // null.
            if (uri.Host == "studio.youtube.com") return "YouTube";
            if (uri.Host == "business.facebook.com" && (uri.AbsolutePath == "/"
                || uri.AbsolutePath.StartsWith("/latest/", StringComparison.Ordinal))) return "Facebook";
            if (uri.Host == "www.instagram.com" && uri.AbsolutePath == "/") return "Instagram";
            // The prefix includes the trailing slash so "/tiktokstudiofoo" is rejected while
            // "/tiktokstudio/upload" is accepted.
            if (uri.Host == "www.tiktok.com" && (uri.AbsolutePath == "/tiktokstudio"
                || uri.AbsolutePath.StartsWith("/tiktokstudio/", StringComparison.Ordinal))) return "TikTok";
            return null;
        }
        void RegisterStudioReturn(string workspace, string scope, bool alreadyReturned = false)
        {
            if (demo || scope == null || !IsLoaded) return;
            // Instagram returns are tracked under the Facebook scope, so one pending check covers
            // both for a workspace.
            if (scope == "Instagram") scope = "Facebook";
            // At most one pending check per workspace and scope; registering again restarts it
            // with a fresh two-hour window.
            studioReturnChecks.RemoveAll(c => c.Workspace == workspace && c.Scope == scope);
            studioReturnChecks.Add(new StudioReturnCheck { Workspace = workspace, Scope = scope,
                Returned = alreadyReturned, Due = DateTime.UtcNow, Expires = DateTime.UtcNow.AddHours(2) });
            // The flag keeps a second loop from starting while one is already awaiting.
            if (!checkingStudioReturns) CheckStudioReturns();
        }
        void MarkStudioReturned(object sender, EventArgs args)
        {
            // Marks every pending check, whatever its workspace or scope.
            foreach (var check in studioReturnChecks) check.Returned = true;
        }
        async void CheckStudioReturns()
        {
            checkingStudioReturns = true;
            // Snapshot the due checks, because RegisterStudioReturn can replace list entries while
            // this method is suspended in an await.
            var due = studioReturnChecks.Where(c => DateTime.UtcNow >= c.Due).ToArray();
            foreach (var check in due)
            {
                if (!check.Returned && DateTime.UtcNow < check.Expires)
                {
                    // A failed delay clears the flag before leaving, otherwise
                    // RegisterStudioReturn would never start this loop again.
                    try { await Task.Delay(1200); }
                    catch { checkingStudioReturns = false; return; }
                    var window = activeStudioSession;
                    check.Returned = window is PlatformWindow platformWindow && platformWindow.Browser != null
                        && platformWindow.Browser.VerifiedScope == check.Scope;
                    if (!check.Returned && window != null && window.Browser != null)
                    {
                        try
                        {
                            var source = await window.Browser.EvaluateStringAsync(
                                "location.protocol + '//' + location.hostname + location.pathname + location.search + location.hash");
                            // Only the scheme, host, path, query and hash are rebuilt here, so a
                            // page whose real URL carries a port or user info never equals
                            // Browser.Source and cannot count as a return.
                            if (window.Browser.Source == source) check.Returned =
                                StudioReadScope(source) == check.Scope;
                        }
                        catch { check.Returned = false; }
                    }
                    if (!check.Returned && window != null && window.Browser != null)
                    {
                        try
                        {
                            var programmaticUrl = await window.Browser.EvaluateStringAsync("location.href");
                            // If the page's href differs from what the control reports, the check
                            // is skipped without retiring it: Due stays in the past, so the next
                            // pass picks it up again.
                            if (window.Browser.Source != programmaticUrl) continue;
                        }
                        catch { continue; }
                        var candidates = new[] { window.Browser.Source,
#pragma warning disable CS0618
                            window.Browser.CoreWebView2 == null ? null : window.Browser.CoreWebView2.DocumentTitle }
                            .Where(value => value != null);
#pragma warning restore CS0618
                        foreach (var value in candidates)
                            if (StudioReadScope(value) == check.Scope) check.Returned = true;
                    }
                }
                // Returned and expired checks are both retired by pushing Due to the far future;
                // they stay in the list until RegisterStudioReturn replaces them for the same
                // workspace and scope.
                check.Due = DateTime.MaxValue;
                if (!demo && check.Returned)
                {
                    state.StudioReturnViews[check.Workspace + "|" + check.Scope] = AppState.StudioReturnVersion;
                    try { Save(); } catch { /* Metric refresh still proceeds for this session without an upgrade notice */ }
                    if (IsLoaded && Wid == check.Workspace)
                    {
                        // Keep the connected platform visible while its refreshed metrics are reviewed.
                        accountsBrowser = true;
                        ShowPage("Accounts");
                    }
                }
                if (!demo && check.Returned) RefreshStudioMetrics(check.Workspace, check.Scope);
                // Notices are shown only for the workspace on screen; metrics were already
                // refreshed above for any workspace.
                if (demo || !IsLoaded || Wid != check.Workspace) continue;
                if (check.Scope == "YouTube")
                {
                    var summary = StudioMetricCache.TopPosts(check.Workspace, "YouTube");
                    var active = state.Videos.Where(v => v.WorkspaceId == check.Workspace
                        && !v.RemovedFromLibrary && v.NeedsReview).ToArray();
                    // Counts review-held files that have no match in the returned YouTube posts;
                    // the notices below are ordered so only the first applicable one is shown.
                    var remaining = active.Count(v => StudioMetricCache.Find(summary, v) == null);
                    if (remaining > 0) Notice("YouTube metrics returned, but " + remaining + " source file(s) still need review. Their title search was skipped.");
                    else if (active.Length != 0 && MissingTitleText(active).Count > 0)
                        Notice("YouTube metrics returned, but one or more titles are unavailable or contain Unicode YouTubeStudio refused to enter. Those searches were skipped.");
                    else if (summary == null) Notice("YouTube did not return post metrics for this workspace.");
                    else if (active.Length != 0 && active.All(v => StudioMetricCache.Find(summary, v) == null))
                        Notice("YouTube metrics returned, but no uploaded video matched the imported titles.");
                }
            }
            checkingStudioReturns = false;
        }
        async void WatchTikTokStudioBadge(Video video, TikTokConnectionClient client, StudioBadgeWatch watch)
        {
            string slug = demo ? "TikTokDemo" : TikTokOAuth.ResolveSafeId(Wid);
            var mediaType = AppState.IsVideopath(video.Path) ? "video" : "image";
            try
            {
                var queue = WebView2StudioUploader.PublishQueue(slug);
                // A ready marker for this queue means the selection was already handled, so this
                // watcher stops before polling.
                if (state.StudioUploadReady.ContainsKey(queue)) return;
                while (true)
                {
                    var batches = await client.StudioUploadQueueAsync(WebView2StudioUploader.QueueRequest(slug, mediaType));
                    var items = WebView2StudioUploader.QueueItems(batches);
                    // Exactly one match is required to continue; zero or several queued items that
                    // match leave the loop polling.
                    var matches = items.Where(i => WebView2StudioUploader.Matches(0, video, i)).ToArray();
                    var active = state.StudioPublishLocks.TryGetValue(queue, out var current) ? current : null;
                    // This video holds the queue lock only while the shared publishing hash is
                    // still its own or it has already been published.
                    bool locked = active == video.Id && (state.PublishingHash == video.Hash || video.Published);
                    if (matches.Length == 1)
                    {
                        var preview = matches[0].Preview;
                        // The hash and queue lock are taken only when no other publish holds the
                        // hash; the metric cache entry uses the Studio preview URI as the post id.
                        if (string.IsNullOrWhiteSpace(state.PublishingHash))
                        {
                            state.PublishingHash = video.Hash;
                            state.StudioPublishLocks[queue] = video.Id;
                            if (!demo && preview != null && !string.IsNullOrWhiteSpace(preview.Uri))
                                StudioMetricCache.Save(video.WorkspaceId, "TikTok",
                                    new StudioMetricCache.Summary { Posts = new List<StudioMetricCache.Post> {
                                        new StudioMetricCache.Post { PostId = preview.Uri,
                                            Title = preview.Matcher.Title, Thumbnail = preview.Matcher.Thumbnail } } });
                            Save();
                        }
                        if (!state.StudioUploadReady.ContainsKey(queue))
                        {
                            state.StudioUploadReady[queue] = video.Id;
                            Save();
                        }
                        PublishTikTokStudioVideo(video);
                        return;
                    }
                    // With nothing matching in the queue, a ready marker that still names this
                    // video is stale and is dropped.
                    if (matches.Length == 0 && state.StudioUploadReady.GetValueOrDefault(queue) == video.Id)
                        state.StudioUploadReady.Remove(queue);
                    bool refreshBatches = false;
                    if (locked && (matches.Length != 1 || state.PublishingHash != video.Hash))
                    {
                        // Ready plus our hash but no single match means Studio no longer shows one
                        // clear copy, so the watcher stops instead of releasing the lock.
                        if (state.PublishingHash == video.Hash && state.StudioUploadReady.ContainsKey(queue))
                        { Notice("Midnight could not safely reselect this video in TikTok Studio. Check the Studio draft before scheduling or posting."); return; }
                        state.PublishingHash = null;
                        state.StudioPublishLocks.Remove(queue);
                        state.StudioUploadReady.Remove(queue);
                        refreshBatches = true;
                    }
                    // tiktok returns everything queued, which includes earlier midnight items now
                    var olderMatchesClear = !items.Any(i => i.Id != video.Id && WebView2StudioUploader.Matches(0, video, i));
                    // AddAnother watches never take this exit; they keep polling until a single
                    // match or an exception.
                    if ((watch == StudioBadgeWatch.SingleUpload || watch == StudioBadgeWatch.RepeatedUpload)
                        && olderMatchesClear)
                    {
                        state.StudioReturnViews[video.WorkspaceId + "|TikTok"] = AppState.StudioReturnVersion;
                        state.PublishingHash = null; state.StudioPublishLocks.Remove(queue);
                        state.StudioUploadReady.Remove(queue); Save();
                        if (!demo) RefreshStudioMetrics(video.WorkspaceId, "TikTok");
                        if (IsLoaded && Wid == video.WorkspaceId) RefreshStudioSurface();
                        return;
                    }
                    // After releasing a lock the poll waits longer, 8 s for AddAnother and 2.5 s
                    // otherwise, before asking TikTok again; normal polling is every 1.4 s.
                    if (refreshBatches) await Task.Delay(watch == StudioBadgeWatch.AddAnother ? 8000 : 2500);
                    else await Task.Delay(1400);
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }
        async void PrepareTikTokStudioVideo(Video video)
        {
            if (video == null || video.WorkspaceId != Wid || video.RemovedFromLibrary) return;
            if (busy) { Notify("Midnight is finishing another action. Open TikTok Studio when it finishes."); return; }
            if (demo) { Notify("Open TikTok Studio from a connected creator workspace."); return; }
            // The workspace is captured once because Wid can change while the upload is awaited.
            string workspace = Wid, slug = TikTokOAuth.ResolveSafeId(workspace); int attempt = 0; bool check = false;
            string queue = WebView2StudioUploader.PublishQueue(slug); var item = new StudioUploadItem();
            try
            {
                // Fast path: this video is already marked ready for the queue and its file
                // verifies, so Studio opens without a new selection and the return counts as
                // already made.
                if (state.StudioUploadReady.GetValueOrDefault(queue) == video.Id && VerifyTikTokFile(video, busy: true))
                { RunEmbeddedStudio(workspace, "TikTok", StudioUploadUrl, StudioUploadScope, "TikTok Studio is showing the already-uploaded video. Continue there."); RegisterStudioReturn(workspace, "TikTok", true); return; }
                // The ready marker is cleared only when no publish holds the hash.
                if (string.IsNullOrWhiteSpace(state.PublishingHash)) { state.StudioUploadReady.Remove(queue); Save(); }
                // Preflight may advance attempt through the ref parameter before it is used below.
                check = TikTokPreflight(video, demo ? TikTokOAuth.DemoSelf() : TikTokOAuth.Self(), ref attempt);
                string holder = state.StudioPublishLocks.TryGetValue(queue, out var current) ? current : null;
                // Another video holds this queue and the hash is not ours, so a second Studio
                // selection is refused.
                if (holder != null && holder != video.Id && state.PublishingHash != video.Hash)
                { PublishingAttention(this, "TikTok", "Check the video in TikTok Studio", "Midnight cannot safely add another Studio video until the file selected there has returned to your library. Open TikTok Studio and find any selected file before uploading."); return; }
                // The attempt number, hash and lock are saved before the upload starts, so a
                // failure mid-upload leaves them on disk for the catch and later calls.
                if (string.IsNullOrWhiteSpace(state.PublishingHash))
                { attempt++; state.PublishingAttempt = attempt; state.PublishingHash = video.Hash; state.StudioPublishLocks[queue] = video.Id; Save(); }
                // The queue generation and label come from the attempt; attempt 2 gives the label
                // "Midnight attempt 2".
                item = await WebView2StudioUploader.HumanPickerLockedAsync(slug, video, new TikTokConnectionClient(workspace, demo),
                    WebView2StudioUploader.QueueGeneration(video, attempt), "Midnight attempt " + attempt.ToString(CultureInfo.InvariantCulture));
                // A prior Studio selection means preserved create state.
                var reusing = item.Id != null && state.StudioUploadReady.GetValueOrDefault(queue) != video.Id;
                state.StudioUploadReady[queue] = video.Id; Save();
                // A reused Studio item goes straight to publishing; a new selection gets a watcher
                // and the embedded Studio page instead.
                if (reusing) PublishTikTokStudioVideo(video);
                else { WatchTikTokStudioBadge(video, new TikTokConnectionClient(workspace, demo), StudioBadgeWatch.SingleUpload);
                    RunEmbeddedStudio(workspace, "TikTok", StudioUploadUrl, StudioUploadScope, "Midnight selected the video or image in TikTok Studio. Review the metadata and publish there."); RegisterStudioReturn(workspace, "TikTok", true); }
            }
            catch (Exception ex)
            {
                // Recovery runs only when this call advanced the attempt and the shared hash is
                // still this video's.
                if (attempt > 0 && state.PublishingHash == video.Hash)
                {
                    var unknown = ex as WebView2StudioUploader.CandidateUnknownException;
                    item = unknown == null ? VerifiedTikTokStudioItem(slug, video, new TikTokConnectionClient(workspace, demo), ex) : unknown.Item;
                    // When the item is unknown or verified afterwards, the lock is kept and the
                    // queue marked ready, so the next open takes the fast path.
                    if (unknown != null || item != null)
                    {
                        state.StudioUploadReady[queue] = video.Id; Save();
                        PublishingAttention(this, "TikTok", unknown != null
                            ? "Check the video in TikTok Studio"
                            : (item.Id != null ? "Continue in TikTok Studio" : "Midnight selected the video in TikTok Studio"),
                            unknown != null
                                ? "TikTok could not confirm that a video already in Studio matches Midnight. Compare the visible file before scheduling, adding another video, or opening Upload."
                                : (item.Id != null ? "Midnight verified the upload in TikTok Studio. Review and publish there."
                                    : "Midnight selected your video and captions. Review them in TikTok Studio."));
                        return;
                    }
                    // Nothing in Studio could be tied to this video, so the hash and queue lock
                    // are released for a retry.
                    if (unknown == null) { state.PublishingHash = null; state.StudioPublishLocks.Remove(queue); }
                    Save();
                }
                // Without a passed preflight it cannot be told whether TikTok kept the file, so
                // the manual-upload advice is withheld.
                if (!check)
                {
                    PublishingAttention(this, "TikTok", "Check TikTok before trying again", "Midnight could not safely prove whether TikTok saved " + DisplayTitle(video) + ". Review creator videos before retrying.");
                    return;
                }
                PublishingAttention(this, "TikTok", "TikTok Studio needs a manual upload", ex.Message + Environment.NewLine + Environment.NewLine +
                    "Midnight saved where its selection stopped. Open TikTok Studio and upload the video manually; Midnight will keep the diagnostics available if you need them.");
                // The uploader's latest trace is preferred over the caught exception when one
                // exists.
                WebView2StudioUploader.TraceFailure(video, WebView2StudioUploader.LatestTrace ?? ex);
            }
        }
        void PrepareInstagramVideo(Video video)
        {
            if (video == null || video.WorkspaceId != Wid || video.RemovedFromLibrary) return;
            if (busy) { Notify("Midnight is finishing another action. Open the Instagram draft when it finishes."); return; }
            if (demo) { Notify("Open Instagram from a connected creator workspace."); return; }
            string workspace = Wid; MetaReadIdentity identity = MetaIdentity();
            if (identity == null || string.IsNullOrWhiteSpace(identity.InstagramUsername))
            { PublishingAttention(this, "Instagram", "Connect Instagram", "Choose the Instagram account for this workspace in Accounts."); return; }
            try
            {
                video.CheckMetadataSource();
                var lines = new List<string> { StudioCaption(video, true) };
                var description = (video.CreatorDescription ?? "").Trim();
                // The saved description is appended only when the caption does not already contain
                // it, ignoring case.
                if (description.Length > 0 && lines[0].IndexOf(description, StringComparison.OrdinalIgnoreCase) < 0) lines.Add(description);
                var fullCaption = string.Join("\n\n", lines);
                // The AI label is checked against the text before it is added, so it is appended
                // once and not when the phrase is already present.
                if (video.AiGenerated && fullCaption.IndexOf("AI-generated", StringComparison.OrdinalIgnoreCase) < 0) lines.Add("AI-generated content.");
                var draft = Input(Video.PlatformCaption(string.Join("\n\n", lines).Trim(), "Instagram")); draft.AcceptsReturn = true; draft.TextWrapping = TextWrapping.Wrap;
                draft.Height = 145; draft.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                bool previousAttempt = InstagramJobs().Read(workspace).Any(j => j.Request.InstagramId == identity.InstagramId
                    && j.Request.Source.Hash == video.Hash && j.Status == "NeedsVerification");
                var review = PlatformDialog("Instagram", "Open Instagram uploader", 570, 420); var panel = new StackPanel { Margin = new Thickness(16) };
                panel.Children.Add(ContentIdentityHeader(video, DisplayTitle(video)));
                panel.Children.Add(Text("Public caption for @" + identity.InstagramUsername + " · Includes saved description and Instagram hashtags", AccountBodySize, Muted, false));
                panel.Children.Add(draft);
                if (previousAttempt) panel.Children.Add(Text("An earlier upload is unconfirmed. Opening this draft attaches the file again. Check your reels before sharing.", 12, Ink, false));
                var count = Text("", AccountBodySize, Muted, false); panel.Children.Add(count);
                bool approved = false; var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
                actions.Children.Add(Button("Cancel", review.Close, false, false));
                var open = Button("Open Instagram draft", delegate
                {
                    approved = true; review.Close();
                }, true, false);
                // Instagram's 2,200-character limit is applied to string length, which counts
                // UTF-16 code units.
                Action validate = delegate { count.Text = draft.Text.Length + " / 2,200 characters"; open.IsEnabled = draft.Text.Length <= 2200; };
                draft.TextChanged += delegate { validate(); };
                validate(); actions.Children.Add(open); panel.Children.Add(actions);
                review.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                review.SizeToContent = SizeToContent.Height; review.MaxHeight = Math.Max(300, ActualHeight - 40);
                // The review dialog appears only after an unconfirmed earlier attempt or when the
                // caption is too long; otherwise the draft is approved without showing it.
                if (previousAttempt || draft.Text.Length > 2200) review.ShowDialog(); else { approved = true; review.Close(); }
                // The dialog is modal, so the workspace can change while it is open; a changed
                // workspace cancels the draft.
                if (!approved || Wid != workspace) return;
                // A leading @ is removed and the name is escaped before it goes into the profile
                // URL.
                string username = identity.InstagramUsername.TrimStart('@'), caption = draft.Text;
                RunEmbeddedStudioDraft(workspace, "Instagram",
                    "https://www.instagram.com/" + Uri.EscapeDataString(username) + "/",
                    (core, token, status) => PrepareEmbeddedInstagramDraft(core, workspace, username, video, caption, token, status),
                    "Instagram draft ready. Review the video and caption.");
                if (Wid == workspace) RegisterStudioReturn(workspace, "Instagram", true);
            }
            catch (Exception ex) { PublishingAttention(this, "Instagram", "Open Instagram uploader", ex.Message); }
        }
        internal ContextMenu VideoPlatformMenu(Video video, string name, InboxPlatformCoverage match)
        {
            var menu = MidnightMenu(248);
            if (connectedCreatorPlatforms.Contains(name))
            {
                if (name == "TikTok") AddVideoMenuAction(menu, "Upload this video in Studio", "upload", "Opens with this file attached", () => PrepareTikTokStudioVideo(video));
                else if (name == "Instagram") AddVideoMenuAction(menu, "Upload this video on Instagram", "upload", "Opens a draft with your saved text", () => PrepareInstagramVideo(video));
                else AddVideoMenuAction(menu, "Upload this video", "upload", "Review and schedule on " + name + " in Midnight", () => OpenPlatformAction(name, "Upload"));
                // The first known post id opens that post; without a matching post the studio
                // opens at its default page.
                AddVideoMenuAction(menu, "Open " + StudioLabel(name), "share", "Browse your posts", () => OpenPlatformAction(name, match != null && match.PostIds.Count > 0 ? match.PostIds.First() : null));
                if (name != "Instagram" || (video.SeoTags != null && video.SeoTags.Count > 0)) menu.Items.Add(MenuDivider());
                if (name == "TikTok") AddVideoMenuAction(menu, "Schedule on " + name, "calendar", null, delegate { PrepareScheduleVideo(video, name, true); });
                AddVideoMenuAction(menu, "Post now on " + name, "upload", null, delegate { PrepareScheduleVideo(video, name, false); });
                // Only the most recent receipt with a saved link for this file and platform adds a
                // copy action.
                foreach (var receipt in state.Activity.Where(a => LocalPath.Same(a.VideoPath, video.Path) && a.Platform == name && !string.IsNullOrWhiteSpace(a.PlatformLink)).OrderByDescending(a => a.Utc).Take(1))
                    AddVideoMenuAction(menu, "Copy post link", "share", "Copy the most recent saved link", () => CopyClipboard(receipt.PlatformLink));
                if (name == "YouTube" && !demo)
                {
                    var identity = ConnectedIdentity();
                    var receipt = identity == null ? null : AccountConnections.GetPendingUpload(video.WorkspaceId, identity.ChannelId, video.Hash);
                    if (receipt != null && receipt.UploadComplete && !string.IsNullOrEmpty(receipt.RemoteId))
                    {
                        var saved = AccountConnections.GetYouTubeUploadRequest(video.WorkspaceId, receipt.OperationId);
                        if (saved != null && saved.PlaylistIds != null && saved.PlaylistIds.Count > 0)
                            AddVideoMenuAction(menu, "Apply saved playlists", "upload", "Add this existing video to its selected playlists", delegate
                            { Task.Run(delegate { Instance.AddSavedPlaylists(video.WorkspaceId, receipt, saved.PlaylistIds); }); });
                        if (saved != null && !string.IsNullOrEmpty(saved.ThumbnailHash))
                            AddVideoMenuAction(menu, "Apply saved thumbnail", "upload", "Apply the reviewed image to this YouTube video", delegate
                            { Task.Run(delegate { Instance.ApplySavedYouTubeMedia(video.WorkspaceId, receipt, saved, video.Path); }); });
                    }
                }
                if (video.SeoTags != null && video.SeoTags.Count > 0) AddVideoMenuAction(menu, "Copy search keywords", "caption-text", null, delegate { CopyClipboard(string.Join(" ", video.SeoTags)); });
            }
            else
            {
                if (name == "Instagram")
                {
                    AddVideoMenuAction(menu, "Open Instagram", "share", "Post manually with your Instagram account", OpenInstagramManually);
                    var caption = StudioCaption(video, false, "Instagram");
                    if (!string.IsNullOrWhiteSpace(caption)) AddVideoMenuAction(menu, "Copy caption and hashtags", "caption-text", null, delegate { CopyClipboard(caption); });
                    if (!string.IsNullOrWhiteSpace(video.Path)) AddVideoMenuAction(menu, "Copy video path", "upload", null, delegate { CopyClipboard(video.Path); });
                    menu.Items.Add(MenuDivider());
                }
                AddVideoMenuAction(menu, "Connect " + name, "accounts", null, delegate { accountsBrowser = true; ShowPage("Accounts"); });
            }
            return menu;
        }
        void RemoveLibraryVideo(Video video)
        {
            if (Wid != video.WorkspaceId || video.RemovedFromLibrary) return;
            if (UiNotice.Show(this, "Remove “" + DisplayTitle(video) + "” from this workspace’s library? Your file and scheduled or published posts are kept. Import the file again to restore it.", "Remove from library", MessageBoxButton.YesNo, MessageBoxImage.None, "Remove from library") != MessageBoxResult.Yes) return;
            // The flag is reverted when saving fails, so the library and saved state stay in step,
            // and the error is rethrown.
            video.RemovedFromLibrary = true; try { Save(); } catch { video.RemovedFromLibrary = false; throw; }
            Render(); Notify("Video removed from this library.");
        }
        UIElement LibraryMetadataRow(Video video, TextBlock metadata)
        {
            var row = new Grid { Height = 30, Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            metadata.ToolTip = metadata.Text; metadata.MaxHeight = 28; metadata.Margin = new Thickness(0, 0, 8, 0);
            metadata.VerticalAlignment = VerticalAlignment.Center; metadata.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(metadata);
            var edit = Button("Edit caption", delegate { CaptionDialog(video); }, false, false);
            edit.FontSize = AccountBodySize; edit.Padding = new Thickness(0, 4, 0, 4); edit.BorderThickness = new Thickness(0);
            edit.Background = Brushes.Transparent; edit.Margin = new Thickness(0); edit.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(edit, 1); row.Children.Add(edit);
            return row;
        }
        bool ReviewSourceVersion(Video video, Window parent)
        {
            string workspace = Wid;
            // The video must still be the same instance in the current workspace's list; a
            // reloaded or removed entry is refused.
            if (video == null || video.WorkspaceId != workspace || !state.Videos.Contains(video)) return false;
            // Files not on hold count as approved without showing the dialog.
            if (!video.NeedsReview) return true;
            var review = Dialog("Review source file", 580, 360); if (parent != null) review.Owner = parent; review.SizeToContent = SizeToContent.Height;
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(Text("Choose the file Midnight should use", 18, Ink, true));
            panel.Children.Add(Text("This creator has more than one imported version with the same name or path. Preview the file before approving it for caption generation and planning.", 13, Muted, false));
            var name = Text(System.IO.Path.GetFileName(video.Path), 14, Ink, true); name.Margin = new Thickness(0, 12, 0, 2); panel.Children.Add(name);
            panel.Children.Add(Text(video.Path, 12, Muted, false));
            panel.Children.Add(Text("Imported version · " + video.ModifiedUtc.ToLocalTime().ToString("g") + " · " + video.Length.ToString("N0") + " bytes", 12, Muted, false));
            var feedback = Text("", 12, Muted, false); feedback.Margin = new Thickness(0, 6, 0, 0); panel.Children.Add(feedback);
            var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            var preview = Button("Preview file", delegate { ShowLibraryPreview(video, review); }, false, false);
            actions.Children.Add(preview);
            // The approve handler is attached below because it needs the import button created
            // after it.
            var approve = Button("Approve this file", delegate { }, true, false);
            var import = Button("Import current file…", delegate { ChooseVideoFiles("Import the current source video", false, review, delegate(Video current) { feedback.Text = "The library now contains " + SourceFilename(current) + ". Open its current entry to review that file. This original entry stays on hold."; }); }, false, false);
            import.Visibility = Visibility.Collapsed; actions.Children.Add(import);
            approve.Click += delegate
            {
                if (Wid != workspace || !state.Videos.Contains(video)) { feedback.Text = "This creator or video has changed. Reopen it from the library."; approve.IsEnabled = false; return; }
                // Activity is copied first because approval can append entries that must be undone
                // if saving fails.
                var rollbackActivity = state.Activity.ToList();
                try { Engine.ApproveVersion(state, workspace, video.Id); }
                catch (IOException) { feedback.Text = "The source file could not be read. Close any app writing to it and try again."; return; }
                catch (UnauthorizedAccessException) { feedback.Text = "Midnight could not read this file. Check its file permissions and try again."; return; }
                catch (InvalidOperationException ex) { feedback.Text = ex.Message + " Select the current copy in the library or import it here."; import.Visibility = Visibility.Visible; return; }
                try { Save(); } catch (Exception)
                { video.NeedsReview = true; state.Activity = rollbackActivity; feedback.Text = "Approval could not be saved. The file is still on hold."; return; }
                // Setting DialogResult closes the dialog and makes ShowDialog return true.
                review.DialogResult = true;
            };
            actions.Children.Add(approve); actions.Children.Add(Button("Cancel", review.Close, false, false)); panel.Children.Add(actions);
            review.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            return review.ShowDialog()==true;
        }
        // WPF exposes no native search cue, so keep an accessible non-submitting hint.
        Grid LibrarySearchField(TextBox input)
        {
            var shell = new Grid();
            input.Margin = new Thickness(0, 0, 0, 8); input.ToolTip = "Search display title, original filename, or caption";
            AutomationProperties.SetName(input, "Search your videos");
            if (SystemParameters.HighContrast)
            {
                input.SetResourceReference(Control.BackgroundProperty, SystemColors.WindowBrushKey);
                input.SetResourceReference(Control.ForegroundProperty, SystemColors.WindowTextBrushKey);
                input.SetResourceReference(Control.BorderBrushProperty, SystemColors.WindowTextBrushKey);
            }
            else
            {
                ThemeResources.Bind(input, Control.BackgroundProperty, "Surface");
                ThemeResources.Bind(input, Control.ForegroundProperty, "Text");
                ThemeResources.Bind(input, Control.BorderBrushProperty, "Border");
            }
            shell.Children.Add(input);
            var placeholder = Text("Search your videos…", 12, Muted, false);
            if (SystemParameters.HighContrast) placeholder.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.WindowTextBrushKey);
            // The hint starts where typed text starts, after padding and border, and its bottom
            // margin matches the input's so it centers on the box rather than on its margin.
            placeholder.Margin = new Thickness(input.Padding.Left + input.BorderThickness.Left, 0, 0, input.Margin.Bottom);
            placeholder.VerticalAlignment = VerticalAlignment.Center; placeholder.IsHitTestVisible = false;
            shell.Children.Add(placeholder);
            Action updateHint = delegate
            {
                // The hint hides on focus as well as on text, so it never sits under the caret.
                placeholder.Visibility = input.Text.Length == 0 && !input.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;
            };
            input.TextChanged += delegate { updateHint(); };
            input.IsKeyboardFocusWithinChanged += delegate { updateHint(); };
            updateHint(); return shell;
        }
        static string LibraryBadgeScope(IEnumerable<string> platforms)
        {
            // Duplicates are removed and names sorted ordinally, so ["YouTube", "TikTok",
            // "YouTube"] gives "TikTok|YouTube" whatever the input order.
            return string.Join("|", platforms.Distinct().OrderBy(p => p, StringComparer.Ordinal));
        }
        void SetLibraryBadgeOwner(params string[] identities)
        {
            // Demo mode adds no cache generations, so only the identities decide the owner.
            IEnumerable<string> generations = demo ? Enumerable.Empty<string>() :
                new[] { "YouTube", "Facebook", "Instagram", "TikTok" }
                    .Select(p => StudioCalendarCache.Generation(Wid, p).ToString(CultureInfo.InvariantCulture));
            // The owner is a JSON array of the identities followed by four generation numbers; any
            // change clears the cached badge displays.
            var owner = new JavaScriptSerializer().Serialize(identities.Concat(generations).ToArray());
            if (owner == libraryBadgeOwner) return;
            libraryBadgeOwner = owner; libraryBadgeDisplays.Clear();
        }
        internal static Dictionary<string, InboxVideoCoverage> PreviousLibraryBadges(
            IEnumerable<Video> videos, IDictionary<string, InboxVideoCoverage> prior)
        {
            var badges = new Dictionary<string, InboxVideoCoverage>();
            // Without earlier badges nothing is reused.
            if (prior == null) return badges;
            foreach (var video in videos)
            {
                InboxVideoCoverage old;
                // A badge is reused only for the same workspace and a matching non-empty hash,
                // case-insensitive, with neither the video nor the old badge on hold.
                if (!video.NeedsReview && !string.IsNullOrEmpty(video.Hash) && prior.TryGetValue(video.Id, out old)
                    && old.WorkspaceId == video.WorkspaceId && string.Equals(old.SourceHash, video.Hash, StringComparison.OrdinalIgnoreCase)
                    && !old.SourceNeedsReview) badges[video.Id] = old;
            }
            return badges;
        }
        string LibrarySourceKey(Video video)
        {
            // Any change to path, hash or length gives a new key; for example
            // "w1|v7|ab12|C:\clip.mp4|2048".
            return video.WorkspaceId + "|" + video.Id + "|" + video.Hash + "|" + video.Path + "|" + video.Length;
        }
    }
}
