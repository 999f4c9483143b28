/*
 * Builds parts of the main window's WPF interface: a read-only dialog for a cached YouTube
 * schedule record, calendar tiles with platform icon chips, two dashboard cards, and video
 * thumbnails that play a preview on hover or keyboard focus. Thumbnail creates a PreviewState
 * through CreatePreview, which places a hidden MediaElement over a poster. Entering the thumbnail
 * calls StartPreview and leaving calls PausePreview. The shared activePreview field holds the one
 * preview allowed to play, and StartPreview closes any other before taking over. The media event
 * handlers check Hovered and activePreview, so a late event on a thumbnail no longer in use pauses
 * instead of playing. FitPreview reshapes the thumbnail to the video's aspect ratio once the media
 * opens.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using QRCoder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows a modal dialog for one cached remote schedule record. It has no edit controls,
        /// only linking a local source video and closing, and ShowDialog blocks until the dialog is
        /// closed.
        /// </summary>
        private void RemoteScheduleDetails(RemoteScheduledPost post)
        {
            Window d = Dialog("YouTube schedule target", 620, 500);
            StackPanel p = new StackPanel { Margin = new Thickness(20) }; d.Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            p.Children.Add(Text(post.Title, 16, Ink, true));
            // The status colour depends only on Verified: green when verified, amber otherwise.
            p.Children.Add(Text(post.Status + " · YouTube cache · Read-only", 13, post.Verified ? Hex("#138F80") : Hex("#9D651B")));
            p.Children.Add(new Border { Height = 19 });
            // The same moment is shown twice: here converted by RemoteLocal into workspace time
            // with the friendly zone name, and on the next line in UTC.
            p.Children.Add(Text("Workspace target: " + RemoteLocal(post).ToString("yyyy-MM-dd HH:mm:ss") + " · " + FriendlyZone(), 14, Ink, true));
            // ToUniversalTime keeps the text labelled UTC correct when the stored value's Kind is
            // Local, and leaves a value whose Kind is Utc unchanged.
            p.Children.Add(Text("UTC target: " + post.PublishAtUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'"), 12, Muted));
            p.Children.Add(Text("Last checked: " + post.VerifiedUtc.ToLocalTime().ToString("g"), 12, Muted));
            p.Children.Add(Text("Video ID: " + post.RemoteId, 12, Muted));
            p.Children.Add(Text("Channel ID: " + post.ChannelId, 12, Muted));
            p.Children.Add(new Border { Height = 19 });
            // The wording is chosen only by Verified; the text states that nothing local is
            // changed by viewing this record.
            p.Children.Add(Text(post.Verified ? "This record was read from YouTube. Its schedule may have changed since the last sync." : "This cached record needs attention. It was not confirmed in the latest sync; check the channel before changing local plans.", 13, Muted));
            p.Children.Add(Text("Local plans and source files are unchanged. Scheduling controls are available in YouTube Studio.", 13, Muted));
            WrapPanel a = new WrapPanel { Margin = new Thickness(0, 22, 0, 0) };
            a.Children.Add(Button("Link source video", delegate { LinkRemoteSource(post); }));
            a.Children.Add(Button("Close", d.Close));
            p.Children.Add(a);
            d.ShowDialog();
        }
        /// <summary>
        /// Builds one clickable calendar tile for a group of posts that share a video. The first
        /// post supplies the video, status colour and tooltip times, while every post adds its
        /// platform icon. The list must be non-empty, since First throws on an empty list. Clicking
        /// opens PostDialog for the whole group.
        /// </summary>
        private UIElement VideoTile(List<ScheduledPost> posts, bool compact)
        {
            ScheduledPost p = posts.First();
            // v is null when no video has this id; Thumbnail then returns its placeholder without
            // preview handlers.
            Video v = Videos.FirstOrDefault(x => x.Id == p.VideoId);
            StackPanel panel = new StackPanel();
            panel.Children.Add(Thumbnail(v, compact ? 48 : 100, false, true));
            TextBlock t = Text(DisplayTitle(v), 12, Ink, true);
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            // A capped height with character ellipsis keeps a long title from growing the tile;
            // compact tiles get the smaller cap.
            t.MaxHeight = compact ? 28 : 37;
            t.Margin = new Thickness(0, compact ? 5 : 8, 0, compact ? 4 : 8);
            panel.Children.Add(t);
            WrapPanel platformIcons = new WrapPanel { Margin = new Thickness(0, 0, 0, compact ? 3 : 9) };
            // Distinct gives one chip per platform: posts for YouTube, Instagram and YouTube
            // produce two chips.
            foreach (string platform in posts.Select(x => x.Platform).Distinct()) platformIcons.Children.Add(PlatformChip(platform));
            panel.Children.Add(platformIcons);
            // The label reads "Verified" only when every post in the group is verified; otherwise
            // it shows the first post's status even if other posts differ.
            string state = posts.All(x => x.Verified) ? "Verified" : p.Status;
            // Colour is chosen from the first post's Status alone, so a group whose first post is
            // "Needs attention" shows amber even when the label says "Verified".
            TextBlock status = Text(state == "Prepared" ? "◷ Prepared" : state, 10, p.Status == "Needs attention" ? Hex("#AD6621") : Hex("#138F80"), true);
            status.TextWrapping = TextWrapping.NoWrap; status.TextTrimming = TextTrimming.CharacterEllipsis; Border chip = new Border {
                Background = p.Status == "Needs attention" ? Hex("#FFF1DC") : Hex("#E5F7F2"),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(7, 5, 7, 5), HorizontalAlignment = HorizontalAlignment.Left,
                Child = status
            }; panel.Children.Add(chip);
            // The button starts with empty text and its content is then replaced by the panel, so
            // the whole tile is the click target.
            Button b = Button("", delegate { PostDialog(posts); });
            b.Content = panel; b.Padding = new Thickness(compact ? 6 : 9); b.Margin = new Thickness(0);
            b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            b.VerticalContentAlignment = VerticalAlignment.Top;
            // The tooltip sets the converted workspace time beside the raw saved LocalTime and
            // TimeZoneId, so a difference between them can be seen.
            b.ToolTip = "Workspace time: " + DisplayLocal(p).ToString("yyyy-MM-dd HH:mm") + " · " + FriendlyZone() + ". Saved target: " + p.LocalTime + " · " + p.TimeZoneId;
            return b;
        }
        /// <summary>
        /// Forwards to the static PlatformIconChip, which uses no window state.
        /// </summary>
        private Border PlatformChip(string platform, Brush iconBrush = null)
        {
            return PlatformIconChip(platform, iconBrush);
        }
        /// <summary>
        /// Draws a 16-pixel platform glyph from vector shapes laid out on a 24-unit canvas.
        /// YouTube, Instagram and Facebook have their own shapes; any other string gets the last
        /// shape. A non-null iconBrush replaces the per-platform colour in every case.
        /// </summary>
        internal static Border PlatformIconChip(string platform, Brush iconBrush = null)
        {
            DrawingGroup icon = new DrawingGroup();
            // The default colour follows the same platform chain, so an unrecognised platform gets
            // the final colour in the chain.
            Brush color = iconBrush ?? Hex(platform == "YouTube" ? "#FF0033" : platform == "Instagram" ? "#B336A9" : platform == "Facebook" ? "#1877F2" : "#142137");
            if (platform == "YouTube")
            {
                // A rounded rectangle filled with the colour, with a white triangle drawn on top
                // of it.
                icon.Children.Add(new GeometryDrawing(color, null, new RectangleGeometry(new Rect(0, 3, 24, 18), 5, 5)));
                icon.Children.Add(new GeometryDrawing(Brushes.White, null, Geometry.Parse("M 10,7 L 17,12 L 10,17 Z")));
            }
            else if (platform == "Instagram")
            {
                // Instagram is drawn as outlines with a 2-unit pen, plus one small filled dot.
                icon.Children.Add(new GeometryDrawing(null, new Pen(color, 2), new RectangleGeometry(new Rect(2, 2, 20, 20), 6, 6)));
                icon.Children.Add(new GeometryDrawing(null, new Pen(color, 2), new EllipseGeometry(new Point(12, 12), 4.5, 4.5)));
                icon.Children.Add(new GeometryDrawing(color, null, new EllipseGeometry(new Point(18, 6), 1.3, 1.3)));
            }
            else if (platform == "Facebook")
            {
                icon.Children.Add(new GeometryDrawing(color, null, Geometry.Parse("M 14,24 L 14,14 L 18,14 L 18.6,10 L 14,10 L 14,7 C 14,5 15,5 17,5 L 19,5 L 19,1 C 18,1 16,0.5 15,0.5 C 10,0.5 8,3 8,7 L 8,10 L 5,10 L 5,14 L 8,14 L 8,24 Z")));
            }
            else
            {
                icon.Children.Add(new GeometryDrawing(color, null, Geometry.Parse("M 14,1 L 18,1 C 18,5 20,7 24,7 L 24,11 C 21,11 19,10 18,9 L 18,17 C 18,22 14,24 10,24 C 5,24 2,21 2,17 C 2,12 6,9 11,10 L 11,14 C 8,13 6,15 6,17 C 6,19 8,20 10,20 C 13,20 14,18 14,16 Z")));
            }
            // Stretch.Uniform scales the 24-unit drawing down to 16 pixels without distorting its
            // proportions.
            Image glyph = new Image { Source = new DrawingImage(icon), Width = 16, Height = 16, Stretch = Stretch.Uniform };
            // Use a transparent tile in every theme. Opaque icon-specific
            // tiles looked badly embedded against the white Posts surface.
            return new Border { Background = Brushes.Transparent, Padding = new Thickness(1),
                Margin = new Thickness(0, 0, 4, 3), Child = glyph, ToolTip = platform,
                VerticalAlignment = VerticalAlignment.Center };
        }
        /// <summary>
        /// Builds the nightly manager card from the settings as they are when it is called.
        /// Changing the settings later does not update it, so the card must be rebuilt. The "Next
        /// check" text is a fixed string, not a computed time.
        /// </summary>
        private Border ManagerPanel()
        {
            StackPanel p = new StackPanel();
            DockPanel title = new DockPanel();
            Border status = new Border { Background = state.Settings.NightlyEnabled ? Hex("#C9F5AD") : Hex("#EEF1F6"), CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 2, 6, 2), Child = Text(state.Settings.NightlyEnabled ? "Enabled" : "Paused", 10, Ink, true), Height = 22, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(status, Dock.Right);
            title.Children.Add(status);
            title.Children.Add(Text("◕  Midnight Manager", 17, Ink, true));
            p.Children.Add(title);
            TextBlock sub = Text(state.Settings.NightlyEnabled ? "Next check · Tonight, 12:00 AM" : "Nightly checks are paused", 12, Muted); sub.Margin = new Thickness(0, 12, 0, 17); p.Children.Add(sub);
            // names and texts are parallel arrays read with the same index, so they must keep the
            // same length and order.
            string[] names = { "Find new videos", "Fill empty dates", "Check overlaps" }; string[] texts = { "Looks for finished files in your inbox", state.Settings.NightlyPlanningEnabled ? "Prepares your available videos" : "Automatic planning is paused", "Flags duplicate content and conflicts" };
            for (int i = 0; i < names.Length; i++)
            {
                Grid g = new Grid { Margin = new Thickness(0, 0, 0, 14) }; g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) }); g.ColumnDefinitions.Add(new ColumnDefinition());
                // Only row 1, "Fill empty dates", reflects NightlyPlanningEnabled: grey with a
                // dash when planning is paused. The other rows always show a green check.
                Border c = new Border { Width = 23, Height = 23, CornerRadius = new CornerRadius(3), Background = i == 1 && !state.Settings.NightlyPlanningEnabled ? Hex("#CBD4DE") : Hex("#36C38B"), Child = new TextBlock{ Text = i == 1 && !state.Settings.NightlyPlanningEnabled ? "–" : "✓", Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                c.VerticalAlignment = VerticalAlignment.Top;
                g.Children.Add(c); StackPanel s = Stack(Text(names[i], 14, Ink, true), Text(texts[i], AccountBodySize, Muted)); Grid.SetColumn(s, 1); g.Children.Add(s); p.Children.Add(g);
            }
            StackPanel ready = Stack(Text("Local planning is ready", 13, Hex("#178B67"), true), Text("Keep Midnight open while it checks your local plans.", AccountBodySize, Muted));
            p.Children.Add(new Border { Background = Hex("#F0FAF2"), CornerRadius = new CornerRadius(3), Padding = new Thickness(13), Child = ready });
            return Card(p, new Thickness(14));
        }
        /// <summary>
        /// Builds the "New videos" card: up to three videos, newest ModifiedUtc first, that no post
        /// refers to yet.
        /// </summary>
        private Border NewVideosPanel()
        {
            StackPanel p = new StackPanel(); DockPanel h = new DockPanel(); Button all = Button("See all", delegate { ShowPage("Video inbox"); }); all.FontSize = AccountBodySize; all.Padding = new Thickness(0); all.BorderThickness = new Thickness(0); all.Foreground = Hex("#6273EE"); DockPanel.SetDock(all, Dock.Right); h.Children.Add(all); h.Children.Add(Text("New videos", 18, Ink, true)); p.Children.Add(h);
            // Any post for a video removes it from the inbox whatever that post's status. Posts is
            // scanned once per video, so the cost grows with videos times posts.
            List<Video> inbox = Videos.Where(v => !Posts.Any(q => q.VideoId == v.Id)).OrderByDescending(v => v.ModifiedUtc).Take(3).ToList();
            if (inbox.Count == 0) { TextBlock empty = Text("Your inbox is clear. Add finished videos to prepare your next posts.", 12, Muted); empty.Margin = new Thickness(0, 14, 0, 15); p.Children.Add(empty); }
            foreach (Video v in inbox)
            {
                Grid g = new Grid { Margin = new Thickness(0, 8, 0, 0) }; g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) }); g.ColumnDefinitions.Add(new ColumnDefinition());
                Border thumb = Thumbnail(v, 40, false, true); thumb.Margin = new Thickness(0, 0, 10, 0); g.Children.Add(thumb);
                StackPanel detail = Stack(Text(DisplayTitle(v), 12, Ink, true), Text(v.NeedsReview ? "● Needs version review" : "● Ready to plan", 10, v.NeedsReview ? System.Windows.Media.Brushes.DarkOrange : Hex("#309FD5"))); detail.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(detail, 1); g.Children.Add(detail); p.Children.Add(g);
            }
            // The label and the action both use the list captured when the card was built, and the
            // count is at most three even when more unplanned videos exist.
            Button add = Button(inbox.Count == 0 ? "Add videos →" : "Review " + inbox.Count + " videos  →", delegate { if (inbox.Count == 0) Import(); else ShowPage("Video inbox"); }, true); add.Margin = new Thickness(0, 12, 0, 0); p.Children.Add(add);
            return Card(p, new Thickness(14));
        }
        /// <summary>
        /// Returns a thumbnail that starts as a placeholder and gains hover and focus preview
        /// playback when the video file exists. verifyOnHover changes the tooltip and messages and
        /// turns off click-to-open. calendarFallback labels the source as remote metadata, attaches
        /// the calendar player and starts playback before any frame extraction.
        /// </summary>
        private Border Thumbnail(Video video, double height, bool verifyOnHover = false, bool handleClick = true, bool calendarFallback = false, bool retainedReceipt = false)
        {
            Border thumb = new Border { Height = height, CornerRadius = new CornerRadius(8), Background = Hex("#E9EEF6"), ClipToBounds = true };
            Border poster = new Border { Background = Hex("#111925") };
            Grid media = new Grid();
            media.Children.Add(new TextBlock { Text = "▣", FontSize = 24, Foreground = Hex("#B5C3D7"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -13, 0, 0) });
            media.Children.Add(new TextBlock { Text = demo ? "Demo preview" : "Preview unavailable", FontSize = 9, MaxWidth = 90, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = Hex("#CCD7E5"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 28, 3, 0) });
            poster.Child = media; Grid stage = new Grid(); stage.Children.Add(poster); thumb.Child = stage;
            // A null video, a blank path or a missing file returns the bare placeholder, with no
            // handlers attached, so such thumbnails neither play nor open.
            if (video == null || string.IsNullOrWhiteSpace(video.Path) || !File.Exists(video.Path)) return thumb;
            // The PreviewState is stored in the stage's Tag next to the elements it controls.
            PreviewState preview = CreatePreview(stage, poster, video.Path); stage.Tag = preview;
            if (calendarFallback) AttachLocalCalendarPlayer(thumb, stage, poster, video, preview, retainedReceipt);
            // hoverRequest is a counter local to this thumbnail. Each play raises it, and a frame
            // extraction applies its result only while the counter still matches, so a frame from
            // an earlier hover is dropped.
            int hoverRequest = 0; thumb.ToolTip = verifyOnHover ? "Hover to play · move away to pause" : "Hover to play with sound · leave to pause · click to open full video";
            Func<Task> play = async delegate
            {
                // In calendar mode, once the player has opened, later hovers skip frame work,
                // clear the fallback flag and play at once.
                if (calendarFallback && preview.Opened) { preview.UseFallback = false; StartPreview(preview); return; }
                preview.PlaybackSource = calendarFallback ? "Remote metadata" : video.DisplayName;
                preview.VerificationRunning = verifyOnHover;
                // Keep the already captured first frame visible while FFmpeg opens
                // the media and extracts its second frame. Replacing the frame
                // before that finishes flashes the placeholder during playback.
                int request = ++hoverRequest;
                // && binds tighter than ||, so this applies to a clip under 8 seconds or to any
                // calendar tile: a 5-second clip takes it, a 20-second local clip goes to the
                // else. There request becomes 0, which never equals hoverRequest (at least 1
                // here), so later checks against request are false for this hover.
                if (video.Duration.HasValue && video.Duration.Value.TotalSeconds < 8 || calendarFallback) ApplyFrame(poster, video, false);
                else request = 0;
                if (calendarFallback && string.IsNullOrWhiteSpace(video.ThumbnailPath))
                    PreviewMessage(poster, "Extracting video frame…");
                if (!preview.Opened) PreviewMessage(poster, verifyOnHover ? "Preparing verification preview…" : "Preparing playback…");
                // Hovering should not wait for the second-frame extractor. Start the
                // player immediately; the short first-frame poster remains visible
                // until MediaOpened proves the player has a frame to show.
                if (calendarFallback) StartPreview(preview);
                // A video with no known Duration counts as short here.
                bool longVideo = video.Duration.HasValue && video.Duration.Value.TotalSeconds >= 8;
                // Extraction runs for long videos and for all non-calendar thumbnails; only short
                // or untimed calendar clips skip it.
                if (longVideo || !calendarFallback)
                {
                    // The predicate passed to ExtractFrame is true only while this hover is
                    // current and the pointer is still over the thumbnail.
                    try { BitmapSource frame = await ExtractFrame(video.Path, () => hoverRequest == request && thumb.IsMouseOver); if (hoverRequest == request) PosterFrame(poster, frame); }
                    catch (Exception) { if (hoverRequest == request) poster.Child = media; }
                }
                // The pointer may have left during the await. Non-calendar thumbnails start only
                // if still hovered or focused; calendar thumbnails, already started, are paused if
                // the pointer has left.
                if (!calendarFallback) { if (thumb.IsMouseOver || thumb.IsKeyboardFocusWithin) StartPreview(preview); } else if (!thumb.IsMouseOver) PausePreview(preview);
            };
            // Both pointer entry and keyboard focus start the same play sequence.
            thumb.MouseEnter += delegate { play(); };
            // Leaving with the mouse keeps playing while keyboard focus is still inside the
            // thumbnail.
            thumb.MouseLeave += delegate { if (!thumb.IsKeyboardFocusWithin) PausePreview(preview); };
            thumb.GotKeyboardFocus += delegate { play(); };
            thumb.LostKeyboardFocus += delegate { PausePreview(preview); };
            if (!verifyOnHover && handleClick) {
                thumb.Cursor = Cursors.Hand;
                // The tunnelling Preview event fires before child elements see the click; the
                // OpenFile call runs inside Guard.
                thumb.PreviewMouseLeftButtonDown += delegate { Guard(delegate { OpenFile(video.Path); }); };
            }
            // On unload the shared player is closed only when this thumbnail owns it; other
            // thumbnails' playback is untouched.
            thumb.Unloaded += delegate { if (activePreview == preview) CloseActivePreview(); };
            // Shows the stored frame on the poster as soon as the thumbnail is built, before any
            // hover.
            ApplyFrame(poster, video, false);
            return thumb;
        }
        /// <summary>
        /// Creates the per-thumbnail state and a hidden MediaElement layered over the poster in the
        /// host grid. The element is built without a Source; StartPreview sets it on first use.
        /// </summary>
        private PreviewState CreatePreview(Grid host, Border poster, string path)
        {
            PreviewState preview = new PreviewState {
                Host = host, Poster = poster, Path = path,
                Media = new MediaElement { LoadedBehavior = MediaState.Manual,
                    UnloadedBehavior = MediaState.Close, IsMuted = false, Volume = 1,
                    Stretch = Stretch.Uniform, Visibility = Visibility.Hidden,
                    ScrubbingEnabled = true, IsHitTestVisible = false }
            };
            host.Children.Add(preview.Media);
            preview.Media.MediaOpened += delegate {
                // Natural dimensions are only known once the media has opened, so the thumbnail is
                // reshaped here.
                FitPreview(poster, preview.Media.NaturalVideoWidth, preview.Media.NaturalVideoHeight);
                preview.Opened = true;
                // The video replaces the poster only if this preview is still hovered and active;
                // otherwise it is paused so a late open does not start sound.
                if (preview.Hovered && activePreview == preview) {
                    preview.Media.Visibility = Visibility.Visible; preview.Poster.Visibility = Visibility.Hidden; preview.Media.Play();
                } else preview.Media.Pause();
            };
            // While hovered and active the clip loops by seeking to zero; otherwise it stays
            // paused at the end.
            preview.Media.MediaEnded += delegate { if (preview.Hovered && activePreview == preview) { preview.Media.Position = TimeSpan.Zero; preview.Media.Play(); } else preview.Media.Pause(); };
            // On failure the player is reset to its unopened state and the poster restored. When a
            // fallback exists it is chosen for later starts and, if the preview was hovered and
            // active at the failure, started at once.
            preview.Media.MediaFailed += delegate {
                bool keep = preview.Hovered && activePreview == preview;
                preview.Hovered = false; preview.Opened = false;
                preview.Media.Visibility = Visibility.Hidden; preview.Poster.Visibility = Visibility.Visible;
                preview.Media.Close(); preview.Media.Source = null;
                if (preview.StartFallback != null) { preview.UseFallback = true;
                if (keep) { preview.Hovered = true; preview.StartFallback(); }}
            };
            return preview;
        }
        /// <summary>
        /// Makes this preview the single active one and plays either the fallback or the
        /// MediaElement. The first Source assignment starts loading; the video becomes visible here
        /// only if already opened, otherwise MediaOpened reveals it.
        /// </summary>
        private void StartPreview(PreviewState preview)
        {
            // A file removed since the thumbnail was built makes this return silently, leaving the
            // active preview as it was.
            if (!File.Exists(preview.Path)) return;
            if (activePreview != null && activePreview != preview) CloseActivePreview();
            activePreview = preview; preview.Hovered = true;
            // In this file UseFallback is set to true only when StartFallback is non-null.
            if (preview.UseFallback) { preview.StartFallback(); return; }
            // An InvalidOperationException is rethrown when there is no fallback; otherwise the
            // preview switches to the fallback, which stays chosen until a later calendar hover
            // clears it.
            try {
                if (preview.Media.Source == null) { preview.Media.Source = new Uri(Path.GetFullPath(preview.Path)); preview.Opened = false; }
                if (preview.Opened) { preview.Media.Visibility = Visibility.Visible; preview.Poster.Visibility = Visibility.Hidden; }
                preview.Media.Play();
            } catch (InvalidOperationException) { if (preview.StartFallback == null) throw; preview.UseFallback = true; preview.StartFallback(); }
        }
        /// <summary>
        /// Pausing keeps Source, Opened and activePreview, so the next hover resumes without
        /// reopening; only CloseActivePreview releases the media.
        /// </summary>
        private void PausePreview(PreviewState preview)
        {
            preview.Hovered = false;
            if (preview.StopFallback != null) preview.StopFallback();
            // While the fallback is in use the MediaElement is not paused, though it is still
            // hidden below.
            if (!preview.UseFallback) preview.Media.Pause();
            preview.Media.Visibility = Visibility.Hidden; preview.Poster.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Releases the active player fully. The field is cleared first; closing the media and
        /// clearing Source means the next StartPreview loads it again and waits for MediaOpened.
        /// </summary>
        private void CloseActivePreview()
        {
            if (activePreview == null) return;
            PreviewState preview = activePreview; activePreview = null;
            preview.Hovered = false; if (preview.StopFallback != null) preview.StopFallback();
            preview.Opened = false; preview.Media.Close(); preview.Media.Source = null;
            preview.Media.Visibility = Visibility.Hidden; preview.Poster.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Reshapes the thumbnail border, the poster's grandparent through the stage grid, to the
        /// video's aspect ratio, keeping its recorded height and limiting its width.
        /// </summary>
        private static void FitPreview(Border poster, double width, double height)
        {
            if (width <= 0 || height <= 0) return; Grid media = poster.Parent as Grid; Border host = media == null ? null : media.Parent as Border;
            if (host == null) return;
            PreviewSizing sizing = host.Tag as PreviewSizing;
            // The first call records the original height (80 if unset) and width limit (unbounded
            // if unset) in host.Tag; later calls reuse them, so reopening sizes from the original
            // values, not the last fit.
            if (sizing == null) host.Tag = sizing = new PreviewSizing { Height = double.IsNaN(host.Height) ? 80 : host.Height, WidthLimit = double.IsNaN(host.Width) ? double.PositiveInfinity : host.Width };
            FrameworkElement parent = host.Parent as FrameworkElement;
            // With FixedStage the recorded width limit is the bound; otherwise the parent's
            // laid-out width, or unbounded when the parent has no width yet.
            double bound = sizing.FixedStage ? sizing.WidthLimit : parent != null && parent.ActualWidth > 0 ? parent.ActualWidth : double.PositiveInfinity;
            // Constrain by the real stage as well as the natural ratio. A wide
            // vertical video is otherwise sized by height and can overflow the
            // calendar grid, then render underneath neighbouring entries.
            double ratio = width / height, widthAtHeight = sizing.Height * ratio;
            // Example: height 100 and a 1920×1080 video give ratio 1.78 and widthAtHeight 177.8;
            // in a 150-wide parent w is 150 and the height becomes 84.4. A 1080×1920 video gives
            // 56.25 wide by 100 high.
            double widthBound = Math.Min(sizing.WidthLimit, bound);
            double w = Math.Min(widthAtHeight, widthBound);
            // Leaves the host unchanged when no finite positive width results.
            if (double.IsInfinity(w) || w <= 0) return;
            // Horizontal-only pillarboxing. Keep the box left aligned and its
            // height matching the visible video, leaving no vertical bars.
            host.HorizontalAlignment = HorizontalAlignment.Left;
            host.Width = w; host.Height = w / ratio;
            host.Background = Brushes.Transparent;
            media.Background = Brushes.Transparent;
        }
        /// <summary>
        /// True when at least one border registered under key in frameConsumers is loaded; false
        /// when the key is absent or every consumer has unloaded.
        /// </summary>
        private bool FrameNeeded(string key)
        {
            HashSet<Border> borders;
            return frameConsumers.TryGetValue(key, out borders) && borders.Any(p => p.IsLoaded);
        }
        /// <summary>
        /// Sets the text of the last TextBlock in the poster's grid, which in Thumbnail's
        /// placeholder is the caption under the icon. When the poster's child is not a Grid nothing
        /// changes.
        /// </summary>
        private void PreviewMessage(Border poster, string message)
        {
            Grid g = poster.Child as Grid;
            if (g != null) { TextBlock t = g.Children.OfType<TextBlock>().LastOrDefault(); if (t != null) t.Text = message; }
        }
        /// <summary>
        /// Runs the remote hover check through invalidationState and maps the result to a message;
        /// any state other than Passed or NoVideo reports FAIL.
        /// </summary>
        public async Task<string> RunRemoteHoverTest(string source)
        {
            FrameState state = await invalidationState.RunRemoteHoverTest(source);
            return state == FrameState.Passed ? "PASS remote hover, touch, poster and player" : state == FrameState.NoVideo ? "BLOCKED no selected YouTube video" : "FAIL remote hover did not settle correctly";
        }
        /// <summary>
        /// Runs the local hover check the same way; any state other than Passed or NoVideo reports
        /// FAIL.
        /// </summary>
        public async Task<string> RunHoverTest(string source)
        {
            FrameState state = await invalidationState.RunHoverTest(source);
            return state == FrameState.Passed ? "PASS hover, touch/stationary, poster, keyboard focus and player state" : state == FrameState.NoVideo ? "BLOCKED no local video source selected" : "FAIL hover run did not settle filled→empty→filled";
        }
    }
}
