/*
 * Checks hover-preview playback and video frame capture, and drives the library screen's paging,
 * filtering and badge display. RunHoverPreviewVerification puts one preview panel into content,
 * starts it, and samples the playback position to confirm motion, pause, sound and release. It
 * returns a summary or throws. ExtractFrame opens a muted MediaPlayer one caller at a time under
 * frameGate, grabs a frame and records the source size in lastFrameSourceSize, which
 * RunThumbnailVerification reports after saving and hashing a PNG. LibraryScreenClosures keeps the
 * library controls and view state; its handlers update libraryView, reset libraryPage and call the
 * fill delegate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;
using System.Windows.Interop;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        public async Task<string> RunHoverPreviewVerification(string source)
        {
            Grid panel = null; Border thumb = null; PreviewState preview = default(PreviewState);
            // Closing any existing preview first keeps only one preview active before the panel
            // replaces everything in content.
            CloseActivePreview();
            panel = new Grid { Width = 360, Height = 300 };
            thumb = new Border { Background = Brushes.Black };
            panel.Children.Add(thumb);
            preview = CreatePreview(panel, thumb, source);
            content.Children.Clear(); content.Children.Add(panel); panel.UpdateLayout();
            // The open and fail handlers are attached before StartPreview, so an open that
            // completes during the start call still resolves the task.
            var opened = new TaskCompletionSource<bool>();
            preview.Media.MediaOpened += delegate { opened.TrySetResult(true); };
            preview.Media.MediaFailed += delegate { opened.TrySetResult(false); };
            StartPreview(preview);
            // This throws when six seconds pass with no open event, and also when MediaFailed
            // fired instead.
            if (await Task.WhenAny(opened.Task, Task.Delay(6000)) != opened.Task || !await opened.Task) throw new InvalidOperationException("Hover video did not open.");
            // The first sample is taken after a short settling delay. The second comes 550 ms
            // later and must be at least 150 ms further on. For example, 400 then 950 gives 550
            // and passes.
            await Task.Delay(350);
            double first = preview.Media.Position.TotalMilliseconds;
            await Task.Delay(550);
            double second = preview.Media.Position.TotalMilliseconds;
            if (second - first < 150) throw new InvalidOperationException("Playback position did not advance while hovering.");
            PausePreview(preview);
            // After pausing, two samples 500 ms apart may differ by at most 80 ms in either
            // direction.
            await Task.Delay(200);
            double pausedFirst = preview.Media.Position.TotalMilliseconds;
            await Task.Delay(500);
            double pausedSecond = preview.Media.Position.TotalMilliseconds;
            if (Math.Abs(pausedSecond - pausedFirst) > 80) throw new InvalidOperationException("Playback continued after pointer leave.");
            if (preview.Media.IsMuted || preview.Media.Volume <= 0) throw new InvalidOperationException("Hover previews must have sound enabled.");
            string result = "PASS: source motion on hover advanced " + (second - first).ToString("0") + " ms; pause after leave drift " + Math.Abs(pausedSecond - pausedFirst).ToString("0") + " ms; natural source " + preview.Media.NaturalVideoWidth + "x" + preview.Media.NaturalVideoHeight + "; sound enabled=" + (!preview.Media.IsMuted && preview.Media.Volume > 0) + "; volume=" + preview.Media.Volume + "; one active preview.";
            CloseActivePreview();
            // Once CloseActivePreview has run, the media element's Source must be null, or the
            // check fails even though the PASS text was already built.
            if (preview.Media.Source != null) throw new InvalidOperationException("Navigation cleanup did not release media source.");
            return result + " Source closed and released.";
        }
        /// <summary>
        /// The result is null on an open timeout, a failed open, a zero video size or any exception
        /// other than cancellation. The needed callback is checked only once, before opening.
        /// </summary>
        private async Task<BitmapSource> ExtractFrame(string path, Func<bool> needed)
        {
            // The gate is released in the outer finally, so even a cancelled or failed extraction
            // frees it for the next caller.
            await frameGate.WaitAsync();
            MediaPlayer p = new MediaPlayer();
            try
            {
                TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
                EventHandler opened = delegate { ready.TrySetResult(true); };
                EventHandler<ExceptionEventArgs> failed = delegate { ready.TrySetResult(false); };
                try
                {
                    // Cancellation is rethrown by the first catch below, so it reaches the caller
                    // instead of becoming a null result.
                    if (needed != null && !needed()) throw new OperationCanceledException();
                    p.IsMuted = true;
                    p.MediaOpened += opened;
                    p.MediaFailed += failed;
                    p.Open(new Uri(path));
                    // Waits up to five seconds for an open event. A timeout or MediaFailed ends
                    // with null, and the finally still closes the player.
                    if (await Task.WhenAny(ready.Task, Task.Delay(5000)) != ready.Task || !await ready.Task) return null;
                    // Seeks to a third of the duration, capped at 1000 ms. A 1.5 s clip seeks to
                    // 500 ms, a 10 s clip to 1000 ms, and an unknown duration to 1000 ms.
                    p.Position = TimeSpan.FromMilliseconds(Math.Min(1000, p.NaturalDuration.HasTimeSpan ? p.NaturalDuration.TimeSpan.TotalMilliseconds / 3 : 1000));
                    // A brief play of 250 ms before pausing gives the player time to present the
                    // frame at the new position.
                    p.Play(); await Task.Delay(250); p.Pause();
                    if (p.NaturalVideoWidth <= 0 || p.NaturalVideoHeight <= 0) return null;
                    // This field is set only after the size check passes, so a failed extraction
                    // leaves the previous value in place.
                    lastFrameSourceSize = p.NaturalVideoWidth + "x" + p.NaturalVideoHeight;
                    // The height keeps the source aspect ratio at a fixed width of 360. For
                    // 1920x1080, 360*1080/1920 = 202.5, which truncates to 202. Max keeps very
                    // wide sources at least 1 pixel tall.
                    int width = 360, height = Math.Max(1, (int)(width * (double)p.NaturalVideoHeight / p.NaturalVideoWidth));
                    DrawingVisual visual = new DrawingVisual();
                    using (DrawingContext cx = visual.RenderOpen()) cx.DrawVideo(p, new Rect(0, 0, width, height));
                    // Freezing the bitmap makes it read-only and usable from threads other than
                    // the one that rendered it.
                    RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32); bitmap.Render(visual); bitmap.Freeze(); return bitmap;
                }
                catch (OperationCanceledException) { throw; }
                catch { return null; }
                finally { p.Close(); }
            }
            finally { frameGate.Release(); }
        }
        /// <summary>
        /// Throws if no frame came back. Otherwise it writes the frame as a PNG under the
        /// application folder and reports the sizes and a file hash.
        /// </summary>
        public async Task<string> RunThumbnailVerification(string source)
        {
            BitmapSource frame = await ExtractFrame(source, null);
            if (frame == null) throw new InvalidOperationException("Video decoder did not return a frame.");
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-artifacts");
            Directory.CreateDirectory(directory);
            // Each run overwrites the same file name.
            string path = Path.Combine(directory, "private-source-thumbnail.png");
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));
            using (FileStream stream = File.Create(path)) encoder.Save(stream);
            string hash;
            // The hash covers the saved PNG bytes, not the in-memory pixels, and is written as
            // uppercase hex with the dashes removed.
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
            return "Source natural size: " + lastFrameSourceSize + "; frame: " + frame.PixelWidth + "x" + frame.PixelHeight + "; SHA256: " + hash;
        }

        private sealed partial class LibraryScreenClosures
        {
            public string workspace;
            /// <summary>
            /// Compared with inboxReadRequest elsewhere; OnPlatformFilterChanged sets it to a
            /// freshly incremented value.
            /// </summary>
            public int readRequest;
            public List<InboxVideoCoverage> coverage;
            public LibraryViewState libraryView;
            public Dictionary<string, InboxVideoCoverage> badgeIndex;
            /// <summary>
            /// Badges from an earlier completed load, looked up by platform scope in
            /// libraryBadgeDisplays.
            /// </summary>
            public Dictionary<string, InboxVideoCoverage> lastSuccessfulBadges;
            public string badgeOwner;
            public Action restoreBadgeDisplay;
            /// <summary>
            /// When set, FillLibrary shows the lastSuccessfulBadges snapshot instead of badgeIndex.
            /// </summary>
            public bool showPreviousBadges;
            public TextBlock total;
            public TextBox search;
            public ComboBox statusFilter;
            public ComboBox platformFilter;
            public WrapPanel library;
            public StackPanel pagination;
            public double minimumColumn;
            public TextBlock statusNote;
            /// <summary>
            /// The page size used by the last fill. Zero means no fill has run yet, so there is
            /// nothing to rescale.
            /// </summary>
            public int previousPageSize;
            public Action fill;
            public Action loadCoverage;
            public MainWindow owner;

            /// <summary>
            /// Uses the scope of the configured platforms for All platforms, or of the single
            /// chosen platform. Only for All platforms does a miss retry with the four-platform
            /// scope.
            /// </summary>
            public void LoadLastSuccessfulBadges()
            {
                bool platformIsAll = libraryView.Platform == "All platforms";
                string scope = LibraryBadgeScope(platformIsAll ? owner.state.Settings.Platforms : new List<string> { libraryView.Platform });
                if (!owner.libraryBadgeDisplays.TryGetValue(scope, out lastSuccessfulBadges))
                {
                    // For All platforms, fall back to the display covering every supported platform.
                    if (platformIsAll)
                        owner.libraryBadgeDisplays.TryGetValue(LibraryBadgeScope(new[] { "YouTube", "Instagram", "Facebook", "TikTok" }), out lastSuccessfulBadges);
                }
            }
            /// <summary>
            /// Works out the columns from the width, filters and orders the videos, applies the
            /// badge views, then clamps the page, fills the cards and rebuilds the pagination
            /// controls.
            /// </summary>
            public void FillLibrary()
            {
                // Before layout has measured the panel, the content width is used, and never less
                // than one column.
                double availableWidth = library.ActualWidth > 0 ? library.ActualWidth : Math.Max(owner.content.ActualWidth, minimumColumn);
                // For example, 1000 px with a 240 px minimum gives floor(4.16) = 4 columns. The
                // result is always clamped to between 1 and 4.
                int columns = Math.Max(1, Math.Min(4, (int)Math.Floor(availableWidth / minimumColumn)));
                double cardWidth = Math.Max(1, Math.Floor(availableWidth / columns) - LibraryTileMargin.Right);
                string query = search.Text.Trim();
                var selectedPlatforms = (string)platformFilter.SelectedItem == "All platforms" ? owner.state.Settings.Platforms : new List<string> { (string)platformFilter.SelectedItem };
                string view = (string)statusFilter.SelectedItem;
                string platformCompletionFilter = (string)platformFilter.SelectedItem;
                // The badge views skip the InboxVisible status filter. Their selection is done by
                // SelectBadgeView below.
                bool badgeMode = view == "With badges" || view == "No badges" || view == "Most badges first" || view == "Fewest badges first";
                var plannedIds = new HashSet<string>(owner.Posts.Select(p => p.VideoId));
                var rows = owner.Videos.Where(v => badgeMode || MainWindow.InboxVisible(v, MainWindow.CoverageFor(badgeIndex, v.Id), view, selectedPlatforms, plannedIds.Contains(v.Id))).Where(v => query.Length == 0 || owner.DisplayTitle(v).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || owner.SourceFilename(v).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || (v.Caption ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).OrderByDescending(v => v.ModifiedUtc).ToList();
                Dictionary<string, InboxVideoCoverage> previousBadges = showPreviousBadges ? MainWindow.PreviousLibraryBadges(owner.Videos, lastSuccessfulBadges) : null;
                // The snapshot takes priority over the live badgeIndex, which is null while
                // coverage is reloading.
                Dictionary<string, InboxVideoCoverage> displayBadges = previousBadges ?? badgeIndex;
                // A single-platform filter only narrows rows here for All videos or a badge view.
                // The other status views already filtered by platform through InboxVisible.
                if ((view == "All videos" || badgeMode) && platformCompletionFilter != "All platforms") rows = MainWindow.SelectBadgeView(rows, platformCompletionFilter, displayBadges).ToList();
                if (badgeMode) rows = MainWindow.SelectBadgeView(rows, view, displayBadges).ToList();
                int pageSize = columns * 3;
                // Rescales the page when the column count changes, using integer division. For
                // example, page 5 at 12 per page becomes 5*12/9 = 6 at 9 per page.
                if (previousPageSize > 0 && previousPageSize != pageSize)
                    owner.libraryPage = owner.libraryPage * previousPageSize / pageSize;
                previousPageSize = pageSize;
                // A count of zero still gives one page.
                int pageCount = Math.Max(1, (int)Math.Ceiling(rows.Count / (double)pageSize));
                // Preserve the existing page until exact coverage is known.
                if (coverage != null) owner.libraryPage = Math.Max(0, Math.Min(owner.libraryPage, pageCount - 1));
                var itemsOnPage = rows.Skip(owner.libraryPage * pageSize).Take(pageSize).ToList();
                owner.UpdateVisibleLibraryCards(library, itemsOnPage, cardWidth, coverage);
                if (previousBadges != null) owner.ShowPreviousLibraryBadges(library, itemsOnPage, previousBadges);
                pagination.Children.Clear();
                if (pageCount > 1)
                {
                    // Both buttons ignore clicks while busy unless the background tick is what set
                    // busy.
                    pagination.Children.Add(owner.Button("← Previous", delegate { if (owner.busy && !owner.backgroundTickRunning) return; owner.libraryPage = Math.Max(0, owner.libraryPage - 1); fill(); }, false, true));
                    TextBlock pageLabel = owner.Text("Page " + (owner.libraryPage + 1) + " of " + pageCount, 12, owner.Muted);
                    pageLabel.Margin = new Thickness(7, 6, 15, 0);
                    pagination.Children.Add(pageLabel);
                    pagination.Children.Add(owner.Button("Next →", delegate { if (owner.busy && !owner.backgroundTickRunning) return; owner.libraryPage = Math.Min(pageCount - 1, owner.libraryPage + 1); fill(); }, false, true));
                }
                owner.CompactScheduleToolbar(pagination);
                // The empty-list message depends on the state: whether coverage is still loading,
                // or whether the Needs upload view is selected.
                if (rows.Count == 0) library.Children.Add(owner.Text(coverage == null ? "Checking platform badges…" : (string)statusFilter.SelectedItem == "Needs upload" ? "No uploads are currently needed for the selected destinations. Switch to All videos to view your sources." : "No videos match this search.", 14, owner.Muted));
                total.Text = MainWindow.LibraryPageRange(owner.libraryPage, pageSize, rows.Count, owner.Videos.Count());
            }
            public void OnLibrarySizeChanged(object sender, SizeChangedEventArgs e)
            {
                // A width change (restore, maximize, edge drag) redraws the current page with the measured width.
                if (e.WidthChanged && owner.page == "Video inbox" && ReferenceEquals(owner.visibleLibraryPanel, library)) fill();
            }
            public void OnSearchChanged(object o, TextChangedEventArgs e)
            {
                libraryView.Query = search.Text;
                owner.libraryPage = 0;
                fill();
            }
            public void OnStatusFilterChanged(object o, SelectionChangedEventArgs e)
            {
                // Choosing No badges resets the platform filter to its first entry and locks it
                // until another view is picked.
                libraryView.View = (string)statusFilter.SelectedItem; owner.libraryPage = 0;
                if (libraryView.View == "No badges") platformFilter.SelectedIndex = 0;
                platformFilter.IsEnabled = libraryView.View != "No badges";
                fill();
            }
            public void OnPlatformFilterChanged(object o, SelectionChangedEventArgs e)
            {
                libraryView.Platform = (string)platformFilter.SelectedItem;
                owner.libraryPage = 0;
                // Clearing coverage and badgeIndex lets the page stay unclamped during the reload.
                // The previous snapshot is shown if one exists.
                coverage = null;
                badgeIndex = null;
                restoreBadgeDisplay();
                showPreviousBadges = lastSuccessfulBadges != null;
                // The incremented counter becomes this screen's current request number before the
                // refill and the coverage load start.
                readRequest = ++owner.inboxReadRequest;
                fill();
                if (loadCoverage != null) loadCoverage();
            }
        }
    }
}
