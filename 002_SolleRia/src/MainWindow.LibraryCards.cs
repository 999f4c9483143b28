using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>The CDN address of a published Instagram row's video, when Meta gave one.</summary>
        static Uri CalendarPreviewUrl(MasterEntry row)
        {
            MetaObservedPost post = InstagramPreview(row);
            return post == null ? null : MetaPreviewUri(post.PreviewVideoUrl);
        }

        static BitmapSource cartoonIcon;
        /// <summary>The app's mark drawn at 768 px, large enough to magnify for a poster.</summary>
        Image CartoonIcon()
        {
            if (cartoonIcon == null)
            {
                var visual = new DrawingVisual();
                using (DrawingContext context = visual.RenderOpen()) context.DrawImage(NativeBrand.Mark(), new Rect(0, 0, 768, 768));
                var bitmap = new RenderTargetBitmap(768, 768, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                bitmap.Freeze();
                cartoonIcon = bitmap;
            }
            return new Image { Source = cartoonIcon };
        }

        /// <summary>A card without the outer margin, as the backdrop of a gallery tile.</summary>
        Border VideoGalleryCard(UIElement child, Thickness padding)
        {
            Border card = Card(child, padding);
            card.Margin = new Thickness(0);
            return card;
        }

        /// <summary>
        /// The video's thumbnail on the dark editor stage. A NaN width follows the layout; a
        /// clickable stage opens the full video.
        /// </summary>
        Border BlackMediaStage(Video video, double width, double height, double radius, bool clickable)
        {
            Border thumb = Thumbnail(video, height, false, clickable);
            thumb.CornerRadius = new CornerRadius(radius);
            return new Border { Width = width, Height = height, CornerRadius = new CornerRadius(radius), Background = Theme.EditorCanvas, ClipToBounds = true, Child = thumb };
        }

        /// <summary>The tile's text as one flat button that opens the video's source details.</summary>
        Button PostPreviewButton(Video video, UIElement content, TextBlock title)
        {
            var button = new Button { Content = content, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, Cursor = Cursors.Hand, ToolTip = "View source details" };
            AutomationProperties.SetName(button, "View source details · " + title.Text);
            button.Click += delegate { Guard(delegate { VideoDetails(video); }); };
            return button;
        }

        /// <summary>
        /// Sends the assistant box's text as a request and clears the box.
        /// </summary>
        async Task SendAssistantAsync(TextBox input)
        {
            string request = input.Text.Trim();
            if (request.Length == 0) return;
            input.Clear();
            commandDrafts.Remove(Wid);
            await RunRequestAsync(request);
        }

        /// <summary>
        /// Remote ids of YouTube videos that a finished upload of one of the workspace's sources
        /// was reviewed as reposting.
        /// </summary>
        static List<string> PriorReviewedReposts(AppState copy, string workspace, YouTubeReadSnapshot cached)
        {
            var ids = new List<string>();
            string channel = cached.Identity.ChannelId;
            foreach (string hash in copy.Videos.Where(v => v.WorkspaceId == workspace && BatchPublishingPlanner.Sha(v.Hash))
                .Select(v => v.Hash).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                YouTubeUploadResult upload = AccountConnections.GetPendingUpload(workspace, channel, hash);
                if (upload == null || !upload.UploadComplete) continue;
                YouTubeUploadRequest request = AccountConnections.GetYouTubeUploadRequest(workspace, upload.OperationId);
                if (request != null && request.RepostReviewed && !string.IsNullOrEmpty(request.RepostOfRemoteId)) ids.Add(request.RepostOfRemoteId);
            }
            return ids;
        }

        /// <summary>True when a removed video's file is still the exact imported version.</summary>
        static bool VerifyRemovedSource(Video video)
        {
            try { Engine.VerifySource(video); return true; }
            catch (InvalidOperationException) { return false; }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// Draws the page's library cards. Badges show once coverage is known; until then each
        /// card says that they are being checked.
        /// </summary>
        void UpdateVisibleLibraryCards(WrapPanel library, List<Video> items, double cardWidth, List<InboxVideoCoverage> coverage)
        {
            library.Children.Clear();
            foreach (Video video in items)
            {
                InboxVideoCoverage item = coverage == null ? null : coverage.FirstOrDefault(c => c.VideoId == video.Id);
                var actions = new ContentControl { Content = coverage == null ? (object)Text("Checking platform badges…", 11, Muted, false) : CreateLibraryActionsRow(video, item, false) };
                TextBlock title = Text(DisplayTitle(video), 13, Ink, true);
                title.MaxHeight = 36; title.TextTrimming = TextTrimming.CharacterEllipsis;
                title.Margin = new Thickness(0, 8, 0, 0);
                Border card = Card(Stack(Thumbnail(video, Math.Round(cardWidth * 9 / 16)), title, actions), new Thickness(10));
                card.Width = cardWidth;
                card.Margin = new Thickness(0, LibraryTileMargin.Top, LibraryTileMargin.Right, LibraryTileMargin.Bottom);
                card.Tag = video.Id;
                library.Children.Add(card);
            }
        }

        /// <summary>While coverage reloads, each card shows its last known badges.</summary>
        void ShowPreviousLibraryBadges(WrapPanel library, List<Video> items, Dictionary<string, InboxVideoCoverage> previous)
        {
            foreach (Border card in library.Children.OfType<Border>())
            {
                Video video = items.FirstOrDefault(v => v.Id == card.Tag as string);
                InboxVideoCoverage item;
                var body = card.Child as StackPanel;
                if (video == null || body == null || !previous.TryGetValue(video.Id, out item)) continue;
                ContentControl actions = body.Children.OfType<ContentControl>().FirstOrDefault();
                if (actions != null) actions.Content = CreateLibraryActionsRow(video, item, true);
            }
        }

        /// <summary>
        /// The library's count line, e.g. "13–24 of 40 videos", naming the library's size when
        /// filters hide some.
        /// </summary>
        internal static string LibraryPageRange(int page, int pageSize, int matching, int total)
        {
            if (matching == 0) return "No videos shown · " + total + " in library";
            int first = page * pageSize + 1, last = Math.Min(matching, (page + 1) * pageSize);
            return first + "–" + last + " of " + matching + (matching == total ? " videos" : " matching · " + total + " in library");
        }

        /// <summary>
        /// Plays the linked local source in the tile while the pointer is on it; otherwise, or with
        /// no verified source, the poster shows.
        /// </summary>
        void UpdateNativePreview(Action stop, Video linked, Border poster, bool hovered, Border frame, Grid host, NativeMediaPreview.Session preview)
        {
            if (preview == null || !frame.IsLoaded) return;
            if (hovered && linked != null && !linked.NeedsReview && File.Exists(linked.Path)) preview.Play(linked.Path);
            else stop();
        }
    }
}
