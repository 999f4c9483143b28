using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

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
