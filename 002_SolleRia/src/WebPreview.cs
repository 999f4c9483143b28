/*
 * Builds a short, small MP4 preview of a library video. Create finds the matching, not-removed
 * video in the store by workspace, id and hash. EncodeImportedSource holds the source open while
 * it is checked and encoded, and Encode renders a trimmed, downscaled clip into a temp file
 * through Windows media editing. The catches shown return null when the file cannot be read, and
 * Encode also returns null when rendering fails or the result is empty or too large.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using WindowsStorageFile = Windows.Storage.StorageFile;

namespace SolleRia
{
    internal static class WebPreview
    {
        /// <summary>
        /// This is 512 KiB, and any encode larger than this is discarded rather than returned.
        /// </summary>
        internal const int MaxBytes = 512 * 1024;
        internal static async Task<byte[]> Create(string workspace, string id, string hash)
        {
            // The hash is compared without regard to case.
            var video = Store.Load().Videos.SingleOrDefault(v => v.WorkspaceId == workspace && v.Id == id && !v.RemovedFromLibrary && string.Equals(v.Hash, hash, StringComparison.OrdinalIgnoreCase));
            return video == null ? null : await EncodeImportedSource(video);
        }
        internal static async Task<byte[]> EncodeImportedSource(Video video)
        {
            try
            {
                // FileShare.Read lets others read the file but blocks writers until encoding
                // finishes.
                using (var source = File.Open(video.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Engine.VerifySource(video);
                    return await Encode(video.Path);
                }
            }
            catch (InvalidOperationException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
        internal static async Task<byte[]> Encode(string path)
        {
            // The temp name is unique per call, and the finally block deletes it whether or not
            // encoding succeeded.
            string output = Path.Combine(Path.GetTempPath(), "mm-preview-" + Guid.NewGuid().ToString("N") + ".mp4");
            try
            {
                WindowsStorageFile file = await WindowsStorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
                var clip = await MediaClip.CreateFromFileAsync(file);
                double duration = clip.OriginalDuration.TotalSeconds;
                if (duration <= 0) return null;
                // Skips min(1 s, 8% of duration) and keeps up to 4 s. For 10 s, start is 0.8 and
                // the end trim is 5.2, giving 0.8–4.8 s. For 3 s, start is 0.24 and the end trim
                // clamps to 0, leaving 2.76 s.
                double start = Math.Min(1, duration * .08);
                clip.TrimTimeFromStart = TimeSpan.FromSeconds(start);
                clip.TrimTimeFromEnd = TimeSpan.FromSeconds(Math.Max(0, duration - start - 4));
                clip.Volume = 1;
                var composition = new MediaComposition();
                composition.Clips.Add(clip);
                var video = clip.GetVideoEncodingProperties();
                var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Vga);
                // The longest side is capped at 320 and never enlarged, and sizes are rounded down
                // to even numbers with a minimum of 2. 1920x1080 gives a scale of 1/6 and 320x180,
                // while 1000x562 gives 320x178.
                double scale = Math.Min(1, 320.0 / Math.Max(video.Width, video.Height));
                profile.Video.Width = (uint)Math.Max(2, 2 * (int)(video.Width * scale / 2));
                profile.Video.Height = (uint)Math.Max(2, 2 * (int)(video.Height * scale / 2));
                profile.Video.FrameRate.Numerator = 15; profile.Video.FrameRate.Denominator = 1;
                profile.Video.Bitrate = 320000;
                // An audio track is encoded only when the source has embedded audio; otherwise the
                // profile has none.
                profile.Audio = clip.EmbeddedAudioTracks.Count > 0 ? AudioEncodingProperties.CreateAac(44100, 2, 96000) : null;
                // An empty file is created first because GetFileFromPathAsync needs an existing
                // path.
                using (File.Create(output)) { }
                WindowsStorageFile destination = await WindowsStorageFile.GetFileFromPathAsync(output);
                // Rendering is cancelled after 25 seconds through the token.
                using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
                {
                    var reason = await composition.RenderToFileAsync(destination, MediaTrimmingPreference.Fast, profile).AsTask(cancel.Token);
                    if (reason != TranscodeFailureReason.None) return null;
                }
                long length = new FileInfo(output).Length;
                return length > 0 && length <= MaxBytes ? File.ReadAllBytes(output) : null;
            }
            finally { try { File.Delete(output); } catch (IOException) { } }
        }
    }
}
