using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolleRia
{
    /// <summary>
    /// Hover previews of media: a muted local player over a tile's poster, and the platform's own
    /// embed page for a post that has no local file.
    /// </summary>
    internal static class NativeMediaPreview
    {
        /// <summary>
        /// One tile's player. It plays only the file it is given and closes itself, releasing
        /// the file, when the tile goes away.
        /// </summary>
        internal sealed class Session
        {
            readonly Grid host;
            readonly Border poster;
            readonly Func<string, string> cached;
            MediaElement media;
            string playing;

            internal Session(Grid host, Border poster, Func<string, string> cached)
            {
                this.host = host; this.poster = poster; this.cached = cached;
            }

            internal bool Playing { get { return media != null && playing != null; } }

            /// <summary>
            /// Plays the file muted in a loop, or the cached preview made for it when there is one.
            /// A missing file leaves the poster showing.
            /// </summary>
            internal void Play(string path)
            {
                if (string.IsNullOrEmpty(path)) { Pause(); return; }
                string source = (cached == null ? null : cached(path)) ?? path;
                if (!File.Exists(source)) { Pause(); return; }
                if (media == null)
                {
                    media = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, IsMuted = true,
                        Stretch = Stretch.UniformToFill, IsHitTestVisible = false, ScrubbingEnabled = true };
                    media.MediaEnded += (s, e) => { media.Position = TimeSpan.Zero; media.Play(); };
                    // A file the decoder refuses puts the poster back.
                    media.MediaFailed += (s, e) => Pause();
                    host.Children.Add(media);
                }
                if (playing != source) { media.Source = new Uri(source, UriKind.Absolute); playing = source; }
                media.Visibility = Visibility.Visible;
                poster.Visibility = Visibility.Collapsed;
                media.Play();
            }

            internal void Pause()
            {
                if (media != null) { media.Pause(); media.Visibility = Visibility.Hidden; }
                poster.Visibility = Visibility.Visible;
            }

            /// <summary>Stops the player and releases its file.</summary>
            internal Task CloseAsync()
            {
                if (media != null)
                {
                    media.Stop();
                    media.Close();
                    media.Source = null;
                    host.Children.Remove(media);
                    media = null;
                }
                playing = null;
                poster.Visibility = Visibility.Visible;
                return Task.CompletedTask;
            }
        }

        static FrameworkElement surface;

        /// <summary>
        /// Opens the platform's embed page for a post, for a tile with no local file. Only one such
        /// page is open at a time; opening another closes the first. Platforms without an embed page
        /// give null.
        /// </summary>
        internal static FrameworkElement PreviewSurface(string platform, string postId, Action<string, string> error,
            Action<TimeSpan, TimeSpan> progress, Action failed)
        {
            string url = EmbedUrl(platform, postId);
            if (url == null) return null;
            DisposePreviewSurface();
            var browser = new WebBrowser { Width = 325, Height = 578 };
            // The page reports no play position, so its load counts as playback starting.
            browser.LoadCompleted += (s, e) => progress?.Invoke(TimeSpan.Zero, TimeSpan.Zero);
            try { browser.Navigate(new Uri(url)); }
            catch (Exception ex) { error?.Invoke(platform + " preview", ex.Message); failed?.Invoke(); browser.Dispose(); return null; }
            surface = browser;
            return browser;
        }

        internal static string EmbedUrl(string platform, string postId)
        {
            if (string.IsNullOrWhiteSpace(postId)) return null;
            string id = Uri.EscapeDataString(postId.Trim());
            switch ((platform ?? "").Trim().ToLowerInvariant())
            {
                case "tiktok": return "https://www.tiktok.com/embed/v2/" + id;
                case "instagram": return "https://www.instagram.com/p/" + id + "/embed";
                case "youtube": return "https://www.youtube.com/embed/" + id + "?autoplay=1&mute=1";
                default: return null;
            }
        }

        /// <summary>Closes the open embed page, if any, and removes it from its panel.</summary>
        internal static void DisposePreviewSurface()
        {
            FrameworkElement current = surface;
            surface = null;
            if (current == null) return;
            var panel = current.Parent as Panel;
            if (panel != null) panel.Children.Remove(current);
            var browser = current as WebBrowser;
            if (browser != null) browser.Dispose();
        }

        /// <summary>True while the tile's player has a file loaded.</summary>
        internal static bool PreviewActive(MainWindow.PreviewState preview)
        {
            return preview != null && preview.Media != null && preview.Media.Source != null;
        }

        /// <summary>How far the player has played, in milliseconds.</summary>
        internal static double PreviewElapsedMs(MainWindow.PreviewState preview)
        {
            return PreviewActive(preview) ? preview.Media.Position.TotalMilliseconds : 0;
        }

        /// <summary>
        /// Loads the verified library file into the tile's muted player and starts it. False when the
        /// file is gone or the player refuses it.
        /// </summary>
        internal static bool StartCommandedPreview(MainWindow.PreviewState preview, Video video)
        {
            if (preview == null || preview.Media == null || video == null || !File.Exists(video.Path)) return false;
            try
            {
                preview.Path = video.Path;
                preview.Media.IsMuted = true;
                preview.Media.Source = new Uri(Path.GetFullPath(video.Path), UriKind.Absolute);
                preview.Media.Visibility = Visibility.Visible;
                preview.Media.Play();
                return true;
            }
            catch (Exception) { preview.Media.Source = null; return false; }
        }

        /// <summary>
        /// Marks the preview as the one the pointer holds, so a late open shows instead of pausing.
        /// </summary>
        internal static void PreviewRef(MainWindow.PreviewState preview)
        {
            if (preview != null) preview.Hovered = true;
        }

        /// <summary>
        /// Reports a worker step's progress every 200 ms until the step is done, the caller stops
        /// it, the run is finishing or the token is cancelled; the last value is always reported.
        /// </summary>
        internal static async Task TrackProgress(ProgressState state, Action<double> report, Func<bool> stopped,
            Func<bool> finishing, CancellationToken token)
        {
            while (!state.Done && !stopped() && !finishing() && !token.IsCancellationRequested)
            {
                report(state.Value);
                try { await Task.Delay(200, token); } catch (TaskCanceledException) { break; }
            }
            report(state.Value);
        }

        /// <summary>The lower-case hex SHA-256 of a file's bytes.</summary>
        internal static string ComputeSha256(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Starts a tile's hover preview: the player session is handed to the caller, and the returned
    /// action pauses it and shows the poster again.
    /// </summary>
    internal static class MediaPreview
    {
        internal static Action Start(FrameworkElement frame, Grid host, Border poster, Func<string> path,
            Func<string, string> cached, Action<NativeMediaPreview.Session> prepared, string thumbnailPath)
        {
            // A saved thumbnail becomes the poster until the pointer asks for playback.
            if (!string.IsNullOrEmpty(thumbnailPath) && File.Exists(thumbnailPath))
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit(); image.UriSource = new Uri(thumbnailPath, UriKind.Absolute);
                    image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 360; image.EndInit(); image.Freeze();
                    poster.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                }
                catch (Exception) { }
            }
            var session = new NativeMediaPreview.Session(host, poster, cached);
            prepared?.Invoke(session);
            return () => session.Pause();
        }
    }

    /// <summary>
    /// Where the preview made for one media file is kept: a file under the data folder named by the
    /// workspace, the library version and the file's key. A changed library version gives a new name,
    /// so an old preview is never shown for a new file.
    /// </summary>
    internal sealed class MediaPreviewKey
    {
        readonly string path;

        internal MediaPreviewKey(bool native, string workspace, string libraryVersion, string key)
        {
            string name;
            using (var sha = SHA256.Create())
                name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((native ? "native" : "remote") + "|" + workspace + "|" + libraryVersion + "|" + key))).Replace("-", "").ToLowerInvariant();
            path = System.IO.Path.Combine(Store.DataDirectory, "previews", name + ".mp4");
        }

        internal string Path { get { return path; } }

        /// <summary>True with the preview's path when it has been made.</summary>
        internal bool TryValue(out string value)
        {
            value = File.Exists(path) ? path : null;
            return value != null;
        }
    }
}
