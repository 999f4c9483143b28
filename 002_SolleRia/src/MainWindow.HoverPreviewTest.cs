using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>The lowercase hex SHA-256 of the bytes, used to name preview cache files.</summary>
        static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The first candidate whose file is still the exact imported version. A candidate in
        /// review is passed over, and so is one whose id ends with excludedIdSuffix when it is
        /// given (a copy recorded under its original's id).
        /// </summary>
        static Video MatchingSource(IEnumerable<Video> candidates, string excludedIdSuffix)
        {
            return (candidates ?? Enumerable.Empty<Video>()).Where(v => v != null && !v.NeedsReview
                    && (excludedIdSuffix == null || !(v.Id ?? "").EndsWith(excludedIdSuffix, StringComparison.Ordinal)))
                .FirstOrDefault(v => CurrentSourceMatches(v, v.Hash));
        }

        HoverFrameTest hoverFrameTest;
        /// <summary>The hover self-test behind --hover-test and --remote-hover-test.</summary>
        HoverFrameTest invalidationState { get { return hoverFrameTest ?? (hoverFrameTest = new HoverFrameTest(this)); } }

        /// <summary>
        /// Drives one library tile the way a pointer and keyboard would: its poster must give way
        /// to the playing video on hover and focus, and come back when the pointer or focus leaves.
        /// </summary>
        sealed class HoverFrameTest
        {
            readonly MainWindow owner;
            internal HoverFrameTest(MainWindow owner) { this.owner = owner; }

            /// <summary>source is a library video's path or id in the active workspace.</summary>
            internal Task<FrameState> RunHoverTest(string source)
            {
                Video video = owner.Videos.FirstOrDefault(v => v.Id == source || string.Equals(v.Path, source, StringComparison.OrdinalIgnoreCase));
                if (video == null || !File.Exists(video.Path)) return Task.FromResult(FrameState.NoVideo);
                return Run(owner.Thumbnail(video, 180));
            }

            /// <summary>
            /// source is a YouTube address; the tile is the library video linked to that channel
            /// video, shown as a calendar tile.
            /// </summary>
            internal Task<FrameState> RunRemoteHoverTest(string source)
            {
                string workspace = owner.Wid;
                RemoteVideo remote = AccountConnections.GetCachedYouTubeVideos(workspace).FirstOrDefault(v => !string.IsNullOrEmpty(v.Id) && (source ?? "").Contains(v.Id));
                Video video = remote == null ? null : RemoteSourceLinks.Resolve(owner.state, workspace, remote.ChannelId, remote.Id);
                if (video == null || !File.Exists(video.Path)) return Task.FromResult(FrameState.NoVideo);
                return Run(owner.Thumbnail(video, 180, false, false, true));
            }

            async Task<FrameState> Run(Border thumb)
            {
                var stage = thumb.Child as Grid;
                var preview = stage == null ? null : stage.Tag as PreviewState;
                if (preview == null) return FrameState.NoVideo;
                var host = new Window { Content = thumb, Width = 360, Height = 260, ShowInTaskbar = false, ShowActivated = false, Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                host.Show();
                try
                {
                    Func<bool> filled = () => !preview.Hovered && preview.Poster.Visibility == Visibility.Visible && preview.Media.Visibility != Visibility.Visible;
                    Func<bool> playing = () => preview.Hovered && preview.Media.Visibility == Visibility.Visible && preview.Poster.Visibility != Visibility.Visible;
                    if (!await Settle(filled)) return FrameState.Failed;
                    thumb.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseEnterEvent });
                    if (!await Settle(playing)) return FrameState.Failed;
                    thumb.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseLeaveEvent });
                    if (!await Settle(filled)) return FrameState.Failed;
                    thumb.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, 0, null, thumb) { RoutedEvent = Keyboard.GotKeyboardFocusEvent });
                    if (!await Settle(playing)) return FrameState.Failed;
                    thumb.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, 0, thumb, null) { RoutedEvent = Keyboard.LostKeyboardFocusEvent });
                    return await Settle(filled) ? FrameState.Passed : FrameState.Failed;
                }
                finally { host.Close(); }
            }

            /// <summary>Waits up to 15 seconds for the tile to reach the state.</summary>
            static async Task<bool> Settle(Func<bool> reached)
            {
                for (int i = 0; i < 150; i++) { if (reached()) return true; await Task.Delay(100); }
                return reached();
            }
        }

        /// <summary>
        /// Plays an Instagram post's CDN video on hover: the video is downloaded once to a
        /// temporary file and that file is handed to the player.
        /// </summary>
        static class MetaMedia
        {
            /// <summary>
            /// Hands a file that is already downloaded (or already playing) straight to play;
            /// otherwise downloads it within 45 seconds. stage names the file while it is being
            /// written, so its owner can delete it if the preview goes away; a failed download is
            /// deleted here and reported through onFailure and failed.
            /// </summary>
            internal static async void PlayPreview(Uri video, string cached, Action<string> play, Action<string> stage, Func<string> playing,
                Action onStart = null, Action onFailure = null, Action failed = null)
            {
                string current = playing == null ? null : playing();
                string ready = cached != null && File.Exists(cached) ? cached : current != null && File.Exists(current) ? current : null;
                if (ready != null)
                {
                    play(ready);
                    if (onStart != null) onStart();
                    return;
                }
                string staged = Path.Combine(Path.GetTempPath(), "mm-preview-" + Guid.NewGuid().ToString("N") + ".mp4");
                stage(staged);
                try
                {
                    using (var run = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                        await DownloadCalendarPreview(video, staged, run.Token);
                    stage(null);
                    play(staged);
                    if (onStart != null) onStart();
                }
                catch (Exception)
                {
                    stage(null);
                    ReleaseCalendarPreview(staged);
                    if (onFailure != null) onFailure();
                    if (failed != null) failed();
                }
            }
        }
    }
}
