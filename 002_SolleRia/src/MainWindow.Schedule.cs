using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        // The current command post run: a newer run cancels the older one.
        CancellationTokenSource cancellationSource = new CancellationTokenSource();

        /// <summary>
        /// Whether a platform falls in a command's scope: "All platforms" (or no scope) covers
        /// every platform, any other scope only itself.
        /// </summary>
        internal static bool IncludesSchedulePlatform(string scope, string platform)
        {
            return string.IsNullOrEmpty(scope) || scope == "All platforms" || string.Equals(scope, platform, StringComparison.Ordinal);
        }

        /// <summary>The rows of the board in time order in the workspace zone.</summary>
        sealed class BoardRows { public List<ScheduledPost> items; }
        static BoardRows Build(IEnumerable<ScheduledPost> rows, Settings settings)
        {
            // A row whose stored time cannot be read keeps its place after the readable ones.
            Func<ScheduledPost, DateTime> at = p => { try { return Engine.ToUtc(p.LocalTime, p.TimeZoneId ?? settings.TimeZoneId); } catch (ArgumentException) { return DateTime.MaxValue; } catch (TimeZoneNotFoundException) { return DateTime.MaxValue; } };
            return new BoardRows { items = (rows ?? Enumerable.Empty<ScheduledPost>()).OrderBy(at).ThenBy(p => p.Platform, StringComparer.Ordinal).ToList() };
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

        // A platform handoff of a command post is queued with the platform.
        void Queued(string label)
        {
            SetProgress(100, label + " is queued for release.");
        }

        static void Push(StackPanel panel, UIElement element)
        {
            if (element != null) panel.Children.Add(element);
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
