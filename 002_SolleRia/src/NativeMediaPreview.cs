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
