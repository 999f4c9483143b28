/*
 * Builds the library's per-video actions: platform context menus, the Instagram draft hand-off,
 * removal, the source-version approval dialog and the search box, plus keys for caching library
 * badges. VideoPlatformMenu adds its entries through AddVideoMenuAction, and those entries lead to
 * PrepareInstagramVideo, destination review, studio browsing or clipboard copies.
 * PrepareInstagramVideo passes an approved caption to RunEmbeddedStudioDraft, then calls
 * RegisterStudioReturn, which queues one StudioReturnCheck per workspace and scope in
 * studioReturnChecks; MarkStudioReturned flags every queued check. Most methods read the shared
 * Wid, state, demo and busy fields, and they capture Wid first so that a workspace switch during a
 * dialog cancels the rest. SetLibraryBadgeOwner clears libraryBadgeDisplays only when its
 * serialized owner key changes.
 */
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
            // Column 0 is a fixed 27 px slot for the 16 px icon, which leaves an 11 px gap before
            // the text column that takes the remaining width.
            var content = new Grid(); content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(27) });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            var glyph = UiIcons.Create(icon, 16, AppearancePreferences.Brush("Text"));
            // The casts expect UiIcons.Create to return a Viewbox around a Canvas of Paths.
            // Binding each stroke to the nearest MenuItem's Foreground makes the icon follow the
            // item's foreground instead of keeping the brush it was created with.
            foreach (var path in ((Canvas)((Viewbox)glyph).Child).Children.OfType<System.Windows.Shapes.Path>()) path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(MenuItem), 1) });
            glyph.HorizontalAlignment = HorizontalAlignment.Left; glyph.VerticalAlignment = VerticalAlignment.Center; content.Children.Add(glyph);
            // The label is semibold only when a hint line follows it, so two-line items read as a
            // heading with a note under it.
            var text = new StackPanel(); text.Children.Add(new TextBlock { Text = label, FontWeight = hint == null ? FontWeights.Normal : FontWeights.SemiBold });
            if (hint != null) text.Children.Add(new TextBlock { Text = hint, FontSize = AccountBodySize, Margin = new Thickness(0, 3, 0, 0) });
            Grid.SetColumn(text, 1); content.Children.Add(text);
            // The Header is a Grid rather than a string, so the label is also set as the
            // automation name to give the item a plain-text accessible name.
            var item = new MenuItem { Header = content }; AutomationProperties.SetName(item, label);
            // The action runs through Guard on click. Items are appended, so the order of calls
            // sets the order of the menu.
            item.Click += delegate { Guard(action); }; menu.Items.Add(item);
        }
        internal static string StudioCaption(Video video, bool includeTitle = false, string platform = null)
        {
            // Title is included only on request, and caption parts are joined by blank lines
            // before the text is adapted for the given platform; null means no platform.
            return Video.PlatformCaption(Video.PostingCaption(video.Caption, video.Hashtags,
                includeTitle ? video.Title : null, "\n\n"), platform);
        }
        // Studio supplies scopes only for official HTTPS pages, avoiding subdomains and credentialed URLs.
        internal static string StudioReadScope(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https"
                || !uri.IsDefaultPort || uri.UserInfo != "") return null;
            // Hosts are compared exactly, so a subdomain such as "x.studio.youtube.com" gets no
            // scope.
            if (uri.Host == "studio.youtube.com") return "YouTube";
            // Only the root path or paths under "/latest/" count, so "/latest" without the
            // trailing slash is rejected.
            if (uri.Host == "business.facebook.com" && (uri.AbsolutePath == "/"
                || uri.AbsolutePath.StartsWith("/latest/", StringComparison.Ordinal))) return "Facebook";
            if (uri.Host == "www.instagram.com" && uri.AbsolutePath == "/") return "Instagram";
            // Accepts "/tiktokstudio" itself or paths below it; the slash in the prefix keeps
            // "/tiktokstudiox" from matching.
            if (uri.Host == "www.tiktok.com" && (uri.AbsolutePath == "/tiktokstudio"
                || uri.AbsolutePath.StartsWith("/tiktokstudio/", StringComparison.Ordinal))) return "TikTok";
            return null;
        }
        void RegisterStudioReturn(string workspace, string scope, bool alreadyReturned = false)
        {
            // Nothing is tracked in demo mode, without a scope, or before the window has loaded.
            if (demo || scope == null || !IsLoaded) return;
            // Instagram is folded into the Facebook scope, so both share one check per workspace.
            if (scope == "Instagram") scope = "Facebook";
            // Removing before adding keeps at most one check per workspace and scope pair.
            // Registering again resets Due to now and Expires to two hours later.
            studioReturnChecks.RemoveAll(c => c.Workspace == workspace && c.Scope == scope);
            studioReturnChecks.Add(new StudioReturnCheck { Workspace = workspace, Scope = scope,
                Returned = alreadyReturned, Due = DateTime.UtcNow, Expires = DateTime.UtcNow.AddHours(2) });
            // The checker is started only while checkingStudioReturns is false, so a check already
            // in progress is not started a second time.
            if (!checkingStudioReturns) CheckStudioReturns();
        }
        void MarkStudioReturned(object sender, EventArgs args)
        {
            // Flags every queued check, whatever its workspace or scope. The (sender, args)
            // signature lets this be attached as an event handler.
            foreach (var check in studioReturnChecks) check.Returned = true;
        }
        void PrepareInstagramVideo(Video video)
        {
            // Returns silently for a null video, a video from another workspace, or one already
            // removed from the library.
            if (video == null || video.WorkspaceId != Wid || video.RemovedFromLibrary) return;
            if (busy) { Notify("Midnight is finishing another action. Open the Instagram draft when it finishes."); return; }
            if (demo) { Notify("Open Instagram from a connected creator workspace."); return; }
            // The workspace is captured here so the later comparisons with Wid can tell when the
            // user switched workspaces while the review dialog was open.
            string workspace = Wid; MetaReadIdentity identity = MetaIdentity();
            if (identity == null || string.IsNullOrWhiteSpace(identity.InstagramUsername))
            { PublishingAttention(this, "Instagram", "Connect Instagram", "Choose the Instagram account for this workspace in Accounts."); return; }
            try
            {
                // A failure here or later in the try block reaches the catch and is reported
                // through PublishingAttention with the exception message.
                video.CheckMetadataSource();
                var lines = new List<string> { StudioCaption(video, true) };
                var description = (video.CreatorDescription ?? "").Trim();
                // The saved description is added only when the caption does not already contain it
                // (case-insensitive), which avoids repeating it.
                if (description.Length > 0 && lines[0].IndexOf(description, StringComparison.OrdinalIgnoreCase) < 0) lines.Add(description);
                var fullCaption = string.Join("\n\n", lines);
                // The check uses fullCaption, built before this line, so the AI label is added
                // only when neither the caption nor the description already mentions
                // "AI-generated".
                if (video.AiGenerated && fullCaption.IndexOf("AI-generated", StringComparison.OrdinalIgnoreCase) < 0) lines.Add("AI-generated content.");
                var draft = Input(Video.PlatformCaption(string.Join("\n\n", lines).Trim(), "Instagram")); draft.AcceptsReturn = true; draft.TextWrapping = TextWrapping.Wrap;
                draft.Height = 145; draft.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                // Marks a repeat when a stored Instagram job for the same account and the same
                // file hash is still "NeedsVerification"; the dialog then shows a duplicate
                // warning.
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
                // Instagram captions are capped at 2,200 characters, so at 2,201 the counter shows
                // the overage and the open button is disabled.
                Action validate = delegate { count.Text = draft.Text.Length + " / 2,200 characters"; open.IsEnabled = draft.Text.Length <= 2200; };
                draft.TextChanged += delegate { validate(); };
                validate(); actions.Children.Add(open); panel.Children.Add(actions);
                review.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                // The dialog grows with its content but is limited to the window height minus 40
                // px, and never to less than 300 px.
                review.SizeToContent = SizeToContent.Height; review.MaxHeight = Math.Max(300, ActualHeight - 40);
                // The dialog is shown only for an unconfirmed earlier upload or an over-long
                // caption. Otherwise the draft counts as approved and the unshown dialog is just
                // closed.
                if (previousAttempt || draft.Text.Length > 2200) review.ShowDialog(); else { approved = true; review.Close(); }
                // Stops if the user cancelled or the active workspace changed while the dialog was
                // open.
                if (!approved || Wid != workspace) return;
                // A leading "@" is removed so the username can form the profile URL path.
                string username = identity.InstagramUsername.TrimStart('@'), caption = draft.Text;
                RunEmbeddedStudioDraft(workspace, "Instagram",
                    "https://www.instagram.com/" + Uri.EscapeDataString(username) + "/",
                    (core, token, status) => EnterDraftStepAsync(core, workspace, username, video, caption, token, status),
                    "Instagram draft ready. Review the video and caption.");
                // Registered with alreadyReturned set to true.
                if (Wid == workspace) RegisterStudioReturn(workspace, "Instagram", true);
            }
            catch (Exception ex) { PublishingAttention(this, "Instagram", "Open Instagram uploader", ex.Message); }
        }
        internal ContextMenu VideoPlatformMenu(Video video, string name, InboxPlatformCoverage match)
        {
            var menu = MidnightMenu(248);
            // Connected platforms get upload, scheduling and studio actions. Other platforms get a
            // Connect entry, and Instagram also gets manual fallbacks.
            if (connectedCreatorPlatforms.Contains(name))
            {
                if (name == "TikTok") AddVideoMenuAction(menu, "Upload this video in Studio", "upload", "Opens with this file attached", () => PrepareTikTokStudioVideo(video));
                else if (name == "Instagram") AddVideoMenuAction(menu, "Upload this video on Instagram", "upload", "Opens a draft with your saved text", () => PrepareInstagramVideo(video));
                else AddVideoMenuAction(menu, "Upload this video", "upload", "Review and schedule on " + name + " in Midnight", () => OpenDestinationReview(video, name, false));
                AddVideoMenuAction(menu, "Open " + StudioLabel(name), "share", "Browse your posts", () => OpenLibraryStudio(video.WorkspaceId, name, match));
                // The divider is skipped only for Instagram without SEO tags.
                if (name != "Instagram" || (video.SeoTags != null && video.SeoTags.Count > 0)) menu.Items.Add(MenuDivider());
                if (name == "TikTok") AddVideoMenuAction(menu, "Schedule on " + name, "calendar", null, delegate { OpenDestinationReview(video, name, false); });
                AddVideoMenuAction(menu, "Post now on " + name, "upload", null, delegate { OpenDestinationReview(video, name, true); });
                // Sorting by time descending and taking one yields at most the newest receipt for
                // this file and platform that has a saved URL. When there is none, no copy item is
                // added.
                foreach (var receipt in state.Activity.Where(a => a.WorkspaceId == video.WorkspaceId && a.PostSourceHash == video.Hash && a.PostPlatform == name && !string.IsNullOrWhiteSpace(a.PostUrl)).OrderByDescending(a => a.Utc).Take(1))
                    AddVideoMenuAction(menu, "Copy post link", "share", "Copy the most recent saved link", () => CopyClipboard(receipt.PostUrl));
                if (name == "YouTube" && !demo)
                {
                    var identity = ConnectedIdentity();
                    // A pending upload is looked up only with a connected identity, keyed by
                    // workspace, channel and file hash.
                    var receipt = identity == null ? null : AccountConnections.GetPendingUpload(video.WorkspaceId, identity.ChannelId, video.Hash);
                    // Saved playlists and thumbnails are offered only once the upload finished and
                    // a remote video id exists.
                    if (receipt != null && receipt.UploadComplete && !string.IsNullOrEmpty(receipt.RemoteId))
                    {
                        var saved = AccountConnections.GetYouTubeUploadRequest(video.WorkspaceId, receipt.OperationId);
                        if (saved != null && saved.PlaylistIds != null && saved.PlaylistIds.Count > 0)
                            AddVideoMenuAction(menu, "Apply saved playlists", "upload", "Add this existing video to its selected playlists", delegate
                            { Task.Run(() => AccountConnections.ApplyUploadPlaylists(saved, receipt.RemoteId, System.Threading.CancellationToken.None)); });
                        if (saved != null && !string.IsNullOrEmpty(saved.ThumbnailHash))
                            AddVideoMenuAction(menu, "Apply saved thumbnail", "upload", "Apply the reviewed image to this YouTube video", delegate
                            { Task.Run(() => AccountConnections.ApplySavedThumbnailAsync(saved, receipt.RemoteId, System.Threading.CancellationToken.None)); });
                    }
                }
                if (video.SeoTags != null && video.SeoTags.Count > 0) AddVideoMenuAction(menu, "Copy search keywords", "caption-text", null, delegate { CopyClipboard(string.Join(" ", video.SeoTags)); });
            }
            else
            {
                if (name == "Instagram")
                {
                    // Without a connection, Instagram falls back to posting by hand: open the
                    // site, copy the caption or copy the file path.
                    AddVideoMenuAction(menu, "Open Instagram", "share", "Post manually with your Instagram account", OpenInstagramManually);
                    var caption = StudioCaption(video, false, "Instagram");
                    if (!string.IsNullOrWhiteSpace(caption)) AddVideoMenuAction(menu, "Copy caption and hashtags", "caption-text", null, delegate { CopyClipboard(caption); });
                    if (!string.IsNullOrWhiteSpace(video.Path)) AddVideoMenuAction(menu, "Copy video path", "upload", null, delegate { CopyClipboard(video.Path); });
                    menu.Items.Add(MenuDivider());
                }
                // accountsBrowser is set before ShowPage so the Accounts page opens in that mode.
                AddVideoMenuAction(menu, "Connect " + name, "accounts", null, delegate { accountsBrowser = true; ShowPage("Accounts"); });
            }
            return menu;
        }
        void RemoveLibraryVideo(Video video)
        {
            // Acts only on a video in the active workspace that is still in the library.
            if (Wid != video.WorkspaceId || video.RemovedFromLibrary) return;
            if (UiNotice.Show(this, "Remove “" + DisplayTitle(video) + "” from this workspace’s library? Your file and scheduled or published posts are kept. Import the file again to restore it.", "Remove from library", MessageBoxButton.YesNo, MessageBoxImage.None, "Remove from library") != MessageBoxResult.Yes) return;
            // The flag is set before saving. If Save throws, the flag is restored and the
            // exception rethrown, so memory matches what was stored and Render is skipped.
            video.RemovedFromLibrary = true; try { Save(); } catch { video.RemovedFromLibrary = false; throw; }
            Render(); Notify("Video removed from this library.");
        }
        UIElement LibraryMetadataRow(Video video, TextBlock metadata)
        {
            var row = new Grid { Height = 30, Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The text is cut with an ellipsis inside the 30 px row, so the tooltip carries the
            // full metadata.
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
            // Returns false for null, for a video from another workspace, or for one no longer in
            // state.Videos.
            if (video == null || video.WorkspaceId != workspace || !state.Videos.Contains(video)) return false;
            // A video that needs no review passes straight through without a dialog.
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
            // The handler is attached below, after the import button exists, because approving can
            // reveal that button.
            var approve = Button("Approve this file", delegate { }, true, false);
            // Import stays hidden until approval fails with InvalidOperationException.
            var import = Button("Import current file…", delegate { ChooseVideoFiles("Import the current source video", false, review, delegate(Video current) { feedback.Text = "The library now contains " + SourceFilename(current) + ". Open its current entry to review that file. This original entry stays on hold."; }); }, false, false);
            import.Visibility = Visibility.Collapsed; actions.Children.Add(import);
            approve.Click += delegate
            {
                // Checked again at click time because the workspace or video list may have changed
                // while the dialog was open, for example through the preview or an import.
                if (Wid != workspace || !state.Videos.Contains(video)) { feedback.Text = "This creator or video has changed. Reopen it from the library."; approve.IsEnabled = false; return; }
                // A copy of the activity list so a failed save can restore what ApproveVersion
                // added.
                var rollbackActivity = state.Activity.ToList();
                // Each failure type sets a message and leaves the dialog open so the user can
                // retry.
                try { Engine.ApproveVersion(state, workspace, video.Id); }
                catch (IOException) { feedback.Text = "The source file could not be read. Close any app writing to it and try again."; return; }
                catch (UnauthorizedAccessException) { feedback.Text = "Midnight could not read this file. Check its file permissions and try again."; return; }
                catch (InvalidOperationException ex) { feedback.Text = ex.Message + " Select the current copy in the library or import it here."; import.Visibility = Visibility.Visible; return; }
                // Only NeedsReview and the activity list are restored when the save fails, and the
                // video stays on hold.
                try { Save(); } catch (Exception)
                { video.NeedsReview = true; state.Activity = rollbackActivity; feedback.Text = "Approval could not be saved. The file is still on hold."; return; }
                // Setting DialogResult closes the dialog and makes ShowDialog return true.
                review.DialogResult = true;
            };
            actions.Children.Add(approve); actions.Children.Add(Button("Cancel", review.Close, false, false)); panel.Children.Add(actions);
            review.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Cancel or closing the window gives false or null, which both read as not approved.
            return review.ShowDialog()==true;
        }
        // WPF exposes no native search cue, so keep an accessible non-submitting hint.
        Grid LibrarySearchField(TextBox input)
        {
            var shell = new Grid();
            input.Margin = new Thickness(0, 0, 0, 8); input.ToolTip = "Search display title, original filename, or caption";
            AutomationProperties.SetName(input, "Search your videos");
            // High contrast uses system colour resources instead of the app theme so the box
            // follows the user's system palette.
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
            // The left margin matches the text start (padding plus border). The bottom margin
            // equals the input's 8 px bottom margin, which centres the hint on the box rather than
            // on the taller grid.
            placeholder.Margin = new Thickness(input.Padding.Left + input.BorderThickness.Left, 0, 0, input.Margin.Bottom);
            // Clicks pass through the hint to the text box underneath.
            placeholder.VerticalAlignment = VerticalAlignment.Center; placeholder.IsHitTestVisible = false;
            shell.Children.Add(placeholder);
            Action updateHint = delegate
            {
                // The hint shows only when the box is empty and does not have keyboard focus.
                placeholder.Visibility = input.Text.Length == 0 && !input.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;
            };
            input.TextChanged += delegate { updateHint(); };
            input.IsKeyboardFocusWithinChanged += delegate { updateHint(); };
            updateHint(); return shell;
        }
        static string LibraryBadgeScope(IEnumerable<string> platforms)
        {
            // Removing duplicates and sorting ordinally makes the key independent of order, so
            // {"YouTube","Facebook","YouTube"} gives "Facebook|YouTube".
            return string.Join("|", platforms.Distinct().OrderBy(p => p, StringComparer.Ordinal));
        }
        void SetLibraryBadgeOwner(params string[] identities)
        {
            // Demo mode adds no generations. Otherwise one calendar cache generation is added for
            // each of the four platforms, in a fixed order.
            IEnumerable<string> generations = demo ? Enumerable.Empty<string>() :
                new[] { "YouTube", "Facebook", "Instagram", "TikTok" }
                    .Select(p => StudioCalendarCache.Generation(Wid, p).ToString(CultureInfo.InvariantCulture));
            // Serializing to a JSON array gives a comparable key; identities ["a"] with
            // generations 3, 0, 0, 1 give ["a","3","0","0","1"].
            var owner = new JavaScriptSerializer().Serialize(identities.Concat(generations).ToArray());
            // An unchanged key keeps the cached badge displays. Any change in identity or
            // generation discards them all.
            if (owner == libraryBadgeOwner) return;
            libraryBadgeOwner = owner; libraryBadgeDisplays.Clear();
        }
        internal static Dictionary<string, InboxVideoCoverage> PreviousLibraryBadges(
            IEnumerable<Video> videos, IDictionary<string, InboxVideoCoverage> prior)
        {
            // With no prior map, nothing carries over.
            var badges = new Dictionary<string, InboxVideoCoverage>();
            if (prior == null) return badges;
            foreach (var video in videos)
            {
                InboxVideoCoverage old;
                // An old badge is reused only for a video not under review that has a hash, in the
                // same workspace, with a hash that matches ignoring case, and whose old coverage
                // was not flagged for review.
                if (!video.NeedsReview && !string.IsNullOrEmpty(video.Hash) && prior.TryGetValue(video.Id, out old)
                    && old.WorkspaceId == video.WorkspaceId && string.Equals(old.SourceHash, video.Hash, StringComparison.OrdinalIgnoreCase)
                    && !old.SourceNeedsReview) badges[video.Id] = old;
            }
            return badges;
        }
        string LibrarySourceKey(Video video)
        {
            // The key changes when any of workspace, id, hash, path or length changes, for example
            // "w1|v7|ab12|C:\clip.mp4|1048576".
            return video.WorkspaceId + "|" + video.Id + "|" + video.Hash + "|" + video.Path + "|" + video.Length;
        }
    }
}
