using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Whether a platform falls in a command's scope: "All platforms" (or no scope) covers
        /// every platform, any other scope only itself.
        /// </summary>
        internal static bool IncludesSchedulePlatform(string scope, string platform)
        {
            return string.IsNullOrEmpty(scope) || scope == "All platforms" || string.Equals(scope, platform, StringComparison.Ordinal);
        }

        async void OpenVideoBatch(IEnumerable<string> platforms)
        {
            try { await StartBatchAsync(platforms); }
            catch (Exception error) { Notify(error.Message); }
        }

        /// <summary>Removes a temporary file when it is there; a file still in use is left.</summary>
        static void DeleteFileIfExists(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Makes paused or waiting releases due now and starts a delivery pass, instead of waiting
        /// for the next timer tick.
        /// </summary>
        void TriggerDispatch(string reason)
        {
            Store.Log(state, "Release check requested (" + reason + ").", Wid);
            Save();
            nextCommandRecoveryUtc = DateTime.MinValue;
            GuardedAsync(async () => { await RunDueCommandRecovery(); });
        }

        /// <summary>
        /// A muted local preview of a library video for a calendar tile, played on hover over the
        /// poster cell.
        /// </summary>
        FrameworkElement CreateLocalCalendarPlayer(Border posterSlot, Video video, bool retainedReceipt)
        {
            var host = new Grid();
            var preview = new PreviewState {
                Host = host, Poster = posterSlot, Path = video.Path,
                Media = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, IsMuted = true,
                    Stretch = Stretch.Uniform, Visibility = Visibility.Hidden, ScrubbingEnabled = true, IsHitTestVisible = false }
            };
            host.Children.Add(preview.Media);
            AttachLocalCalendarPlayer(posterSlot, host, posterSlot, video, preview, retainedReceipt);
            return host;
        }
    }
}
