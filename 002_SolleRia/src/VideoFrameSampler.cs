/*
 * Samples four to six still frames from a local video as JPEG bytes, but only while the file's
 * length and SHA-256 still match the values stored on the Video. ExtractAsync checks its inputs
 * and waits on a one-slot semaphore. It then starts a dedicated STA thread with its own WPF
 * dispatcher, where a MediaPlayer draws into a hidden HwndSource and each seek is rendered to a
 * bitmap. SampleTimes picks the target positions, FitSize caps the render size, HasVisiblePixels
 * rejects blank frames, and Verify rehashes the held-open file before and after decoding. The
 * outcome returns to the caller through a TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolleRia
{
    /// <summary>
    /// Extracts a bounded, JPEG-encoded frame sample from one locked local video.
    /// </summary>
    public static class VideoFrameSampler
    {
        /// <summary>
        /// Initial and maximum count are both 1, so only one ExtractAsync call at a time gets past
        /// the wait; the gate is static and shared by every caller in the process.
        /// </summary>
        private static readonly SemaphoreSlim DecoderGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Returned frames are in sampling order with strictly increasing Seconds. Caller
        /// cancellation and the deadline both end as a canceled task, not as an
        /// InvalidOperationException.
        /// </summary>
        public static async Task<List<VideoReviewFrame>> ExtractAsync(
            Video source, int maxFrames, CancellationToken cancellation)
        {
            if (source == null || string.IsNullOrWhiteSpace(source.Path)
                || string.IsNullOrWhiteSpace(source.WorkspaceId)
                || string.IsNullOrWhiteSpace(source.Id))
                throw new ArgumentException("Select an imported source video.");
            if (maxFrames < 4 || maxFrames > 6)
                throw new ArgumentOutOfRangeException("maxFrames", "Choose four to six review frames.");
            // Resolving to an absolute path first means the share check and the extension check
            // both see the path as the player will open it.
            string full = Path.GetFullPath(source.Path);
            // Any path starting with two backslashes is refused. The extension is lower-cased
            // before the lookup, so "CLIP.MP4" is accepted.
            if (full.StartsWith(@"\\", StringComparison.Ordinal)
                || !new[] { ".mp4", ".mov", ".m4v", ".avi", ".webm", ".mkv" }
                    .Contains(Path.GetExtension(full).ToLowerInvariant()))
                throw new ArgumentException("Select a supported local video file.");
            string hash = source.Hash;
            long length = source.Length;
            // 64 hex characters is the length of a hex SHA-256 digest; letter case is free because
            // Verify compares ignoring case.
            if (length <= 0 || hash == null || hash.Length != 64
                || hash.Any(c => !Uri.IsHexDigit(c)))
                throw new InvalidOperationException("Import and verify this source before reviewing it.");

            // WPF MediaPlayer performs its own file I/O.  Only one decode job
            // runs at a time; further requests wait for the decoder.
            await DecoderGate.WaitAsync(cancellation).ConfigureAwait(false);
            // The try starts only after the wait succeeds, so a wait canceled before entry never
            // releases a slot it did not take.
            try
            {
                // This token fires on either the caller's cancellation or the timer, and every
                // wait on the decode thread observes it.
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    // The whole extraction is bounded to 50 seconds.
                    deadline.CancelAfter(TimeSpan.FromSeconds(50));
                // This is the only channel from the decode thread back to the caller; the TrySet
                // calls let only the first outcome count.
                var completion = new TaskCompletionSource<List<VideoReviewFrame>>();
                var decodeThread = new Thread(delegate ()
                {
                    // CurrentDispatcher creates a dispatcher bound to the new thread; the player,
                    // window and visual are created on it and must be used only from it.
                    var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                    // Resources are always torn down here and the dispatcher is
                    // shut down afterwards.  The locked source is verified before
                    // and after extraction.
                    dispatcher.BeginInvoke((Action)(async delegate ()
                    {
                        // Declared outside the try so the finally can release whatever was created
                        // before a failure.
                        MediaPlayer player = null;
                        HwndSource host = null;
                        DrawingVisual visual = null;
                        FileStream locked = null;
                        try
                        {
                            deadline.Token.ThrowIfCancellationRequested();
                            // FileShare.Read lets others read but refuses writers while this
                            // stream stays open, so the verified bytes are the decoded bytes.
                            locked = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
                            // Hashing runs on a pool thread so the dispatcher keeps pumping; the
                            // await then resumes on the dispatcher thread.
                            await Task.Run(delegate () { Verify(locked, length, hash, deadline.Token); },
                                           deadline.Token);
                            var openCompletion = new TaskCompletionSource<bool>();
                            bool failed = false;
                            player = new MediaPlayer { IsMuted = true, Volume = 0 };
                            player.MediaOpened += delegate (object sender, EventArgs e) { openCompletion.TrySetResult(true); };
                            player.MediaFailed += delegate (object sender, ExceptionEventArgs e)
                            {
                                failed = true;
                                openCompletion.TrySetResult(false);
                            };
                            player.Open(new Uri(full, UriKind.Absolute));
                            // If the deadline fires first, the delay ends canceled and wins
                            // WhenAny, and the next check reports cancellation rather than the
                            // timeout message.
                            Task timeout = Task.Delay(10000, deadline.Token);
                            if (await Task.WhenAny(openCompletion.Task, timeout).ConfigureAwait(true) != openCompletion.Task)
                            {
                                deadline.Token.ThrowIfCancellationRequested();
                                throw new InvalidOperationException("The video decoder did not open this source in time.");
                            }
                            // A source without a known positive duration or with zero natural
                            // width or height is rejected before any window is created.
                            if (!await openCompletion.Task.ConfigureAwait(true)
                                || !player.NaturalDuration.HasTimeSpan
                                || player.NaturalDuration.TimeSpan.TotalSeconds <= 0
                                || player.NaturalVideoWidth < 1 || player.NaturalVideoHeight < 1)
                                throw new InvalidOperationException("This source could not be decoded with a known video duration.");
                            int[] size = FitSize(player.NaturalVideoWidth, player.NaturalVideoHeight);
                            var parameters = new HwndSourceParameters(
                                "Midnight source-frame composition")
                            {
                                Width = size[0],
                                Height = size[1],
                                PositionX = -32000,
                                PositionY = -32000,
                                WindowStyle = unchecked((int)0x90000000),
                                ExtendedWindowStyle = 0x08000080
                            };
                            host = new HwndSource(parameters);
                            host.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
                            // DrawVideo is recorded once; each later render of this visual
                            // captures whatever frame the player is currently presenting.
                            visual = new DrawingVisual();
                            using (DrawingContext draw = visual.RenderOpen())
                            {
                                draw.DrawVideo(player,
                                    new Rect(0, 0, size[0], size[1]));
                            }
                            host.RootVisual = visual;
                            double duration = player.NaturalDuration.TimeSpan.TotalSeconds;
                            var decoded = new List<VideoReviewFrame>();
                            // Example: duration 100 s and five frames give targets 8, 28.5, 49,
                            // 69.5 and 90 s.
                            foreach (double requested in SampleTimes(duration, maxFrames))
                            {
                                bool accepted = false;
                                // Tolerance is 3% of the duration, capped at 1 s: a 20 s clip
                                // gives 0.6 s, a 100 s clip gives 1 s.
                                double tolerance = Math.Min(1.0, duration * 0.03);
                                // Candidates are tried as requested, then later, then earlier; the
                                // first one that yields a usable frame is kept.
                                foreach (double seek in new[] { requested, requested + tolerance, requested - tolerance }.Distinct())
                                {
                                    // Candidates at or beyond either end are skipped, and so are
                                    // those not at least 0.02 s past the last accepted frame.
                                    if (seek <= 0 || seek >= duration
                                        || (decoded.Count > 0 && seek <= decoded.Last().Seconds + 0.02))
                                        continue;
                                    deadline.Token.ThrowIfCancellationRequested();
                                    player.Position = TimeSpan.FromSeconds(seek);
                                    // Playback runs for 300 ms and then waits 80 ms after pausing
                                    // before the position and pixels are read; with six frames and
                                    // three candidates each, these waits alone can reach about 6.8
                                    // s.
                                    player.Play();
                                    await Task.Delay(300, deadline.Token).ConfigureAwait(true);
                                    player.Pause();
                                    await Task.Delay(80, deadline.Token).ConfigureAwait(true);
                                    // MediaFailed can fire after opening too, so the flag is
                                    // checked after every seek.
                                    if (failed)
                                        throw new InvalidOperationException("The video decoder failed while seeking a review frame.");
                                    double actual = player.Position.TotalSeconds;
                                    // Video formats can represent the same frame at slightly
                                    // different positions.  Verify that playback actually
                                    // moved to the requested area.
                                    if (Math.Abs(actual - seek) > 1.0 || actual > duration + 0.2)
                                        throw new InvalidOperationException(
                                            "A requested review position could not be decoded reliably.");
                                    int[] frameSize = FitSize(player.NaturalVideoWidth, player.NaturalVideoHeight);
                                    var bitmap = new RenderTargetBitmap(frameSize[0], frameSize[1],
                                        96, 96, PixelFormats.Pbgra32);
                                    bitmap.Render(visual);
                                    // Pbgra32 uses 4 bytes per pixel, so the row stride is width
                                    // times 4; a 960x540 frame needs 2,073,600 bytes.
                                    var pixels = new byte[frameSize[0] * frameSize[1] * 4];
                                    bitmap.CopyPixels(pixels, frameSize[0] * 4, 0);
                                    // A blank render only moves on to the next candidate; it does
                                    // not end the extraction.
                                    if (!HasVisiblePixels(pixels))
                                        continue;
                                    // Require every sampled position to be strictly
                                    // ordered after the previous accepted frame.
                                    if (decoded.Count > 0 && actual <= decoded.Last().Seconds)
                                        continue;
                                    var encoder = new JpegBitmapEncoder { QualityLevel = 80 };
                                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                                    using (var ms = new MemoryStream())
                                    {
                                        encoder.Save(ms);
                                        decoded.Add(new VideoReviewFrame
                                        {
                                            Seconds = actual,
                                            JpegData = ms.ToArray()
                                        });
                                    }
                                    accepted = true;
                                    break;
                                }
                                // A target with no usable candidate fails the whole extraction
                                // instead of returning fewer frames.
                                if (!accepted)
                                    throw new InvalidOperationException(
                                        "This part of the video and nearby positions produced no usable frame. "
                                        + "No unseen fallback will be submitted.");
                            }
                            // The second hash proves the file did not change while it was being
                            // decoded; frames are handed back only after it passes.
                            await Task.Run(delegate () { Verify(locked, length, hash, deadline.Token); },
                                           deadline.Token);
                            deadline.Token.ThrowIfCancellationRequested();
                            completion.TrySetResult(decoded);
                        }
                        catch (OperationCanceledException)
                        {
                            // This also catches TaskCanceledException thrown by the canceled
                            // delays and Task.Run calls.
                            completion.TrySetCanceled();
                        }
                        catch (Exception ex)
                        {
                            completion.TrySetException(ex);
                        }
                        finally
                        {
                            // Cleanup closes the player, detaches and disposes the window,
                            // releases the file lock, and only then shuts down the dispatcher.
                            if (player != null) player.Close();
                            if (host != null)
                            {
                                host.RootVisual = null;
                                host.Dispose();
                            }
                            if (locked != null)
                                locked.Dispose();
                            // Shutdown makes Dispatcher.Run return, which lets the thread end.
                            dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Send);
                        }
                    }));
                    // Run starts the message loop; the delegate queued above runs first and keeps
                    // running across its awaits until cleanup calls for shutdown.
                    System.Windows.Threading.Dispatcher.Run();
                });
                // WPF objects require an STA thread, and the apartment must be set before Start;
                // as a background thread, it does not keep the process alive.
                decodeThread.IsBackground = true;
                decodeThread.Name = "M&M video review decoder";
                decodeThread.SetApartmentState(ApartmentState.STA);
                decodeThread.Start();
                    // Awaiting inside the using and the try keeps the linked token alive and the
                    // gate held until the decode thread reports its outcome.
                    return await completion.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                DecoderGate.Release();
            }
        }

        /// <summary>
        /// Targets are spread evenly from 8% to 90% of the duration. For 50 s and four frames they
        /// are 4, 17.67, 31.33 and 45 s.
        /// </summary>
        internal static double[] SampleTimes(double duration, int count)
        {
            if (double.IsNaN(duration) || double.IsInfinity(duration) || duration <= 0
                || count < 4 || count > 6)
                throw new ArgumentException("Invalid sampling range.");
            return Enumerable.Range(0, count)
                .Select(i => duration * (0.08 + 0.82 * i / (count - 1))).ToArray();
        }

        /// <summary>
        /// Scales the longer side down to at most 960 and never up: 1920x1080 becomes 960x540, and
        /// 640x480 stays as it is. Max(1) stops a thin side from rounding to zero, so 5000x2
        /// becomes 960x1.
        /// </summary>
        internal static int[] FitSize(int width, int height)
        {
            if (width < 1 || height < 1) throw new ArgumentException("Invalid frame dimensions.");
            double scale = Math.Min(1.0, 960.0 / Math.Max(width, height));
            return new[] { Math.Max(1, (int)Math.Round(width * scale)),
                           Math.Max(1, (int)Math.Round(height * scale)) };
        }

        /// <summary>
        /// Reads the buffer as 4-byte pixels in blue, green, red, alpha order.
        /// </summary>
        internal static bool HasVisiblePixels(byte[] pixels)
        {
            if (pixels == null || pixels.Length < 4) return false;
            int visible = 0;
            int sampled = 0;
            // The step is about a 4096th of the buffer, rounded down to a multiple of 4 so each
            // sample starts on a pixel. For 2,073,600 bytes the step is 504, which gives 4,115
            // samples.
            for (int i = 0; i + 3 < pixels.Length; i += Math.Max(4, (pixels.Length / 4096) / 4 * 4))
            {
                sampled++;
                // A sample counts only if it is not fully transparent and some colour channel is
                // above 10, so near-black pixels do not count.
                if (pixels[i + 3] > 0 &&
                    (pixels[i] > 10 || pixels[i + 1] > 10 || pixels[i + 2] > 10))
                    visible++;
            }
            // With 4,115 samples the bar is 8, so at least 9 visible samples are needed; a small
            // buffer needs at least 3.
            return visible > Math.Max(2, sampled / 500);
        }

        /// <summary>
        /// Checks the length first, then hashes the whole stream from offset 0 in 128 KiB chunks
        /// and compares the hex digest ignoring case. It resets the position to 0 when done, and
        /// cancellation is checked between chunks.
        /// </summary>
        private static void Verify(FileStream file, long length, string expected,
                                   CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (file.Length != length) throw new InvalidOperationException(
                "The source length changed. Reimport it before review.");
            file.Position = 0;
            using (SHA256 sha = SHA256.Create())
            {
                var buffer = new byte[128 * 1024];
                int n;
                while ((n = file.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, n, null, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // BitConverter gives upper-case pairs joined by dashes; removing the dashes leaves
                // 64 hex characters.
                string actual = BitConverter.ToString(sha.Hash).Replace("-", "");
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "The source contents changed. Reimport it before review.");
            }
            file.Position = 0;
        }
    }
}
