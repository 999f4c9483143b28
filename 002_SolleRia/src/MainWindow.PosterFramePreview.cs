/*
 * Shows a still frame for a video poster and checks remote hover playback in demonstration state.
 * ApplyFrame builds a key from the workspace, the hash or path, the write time and the size. It
 * registers the poster as a consumer of that key and awaits one shared decode task from
 * frameCache. frameOrder trims that cache in insertion order, and frameRetryAfter delays a new
 * decode after a failure. VerifyMappedRemoteHoverAsync imports a source into the demo state, binds
 * it to a remote post, and raises mouse enter and leave on a scheduled card to check that
 * activePreview starts, advances with sound, pauses, and stays off once the binding is forgotten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolleRia {
    public partial class MainWindow : Window {
        /// <summary>
        /// Shows a loading message, then replaces the poster's child with the decoded frame or with
        /// an unavailable message. With fillStage the image uses UniformToFill; otherwise it is
        /// Uniform and FitPreview is given the frame's pixel size.
        /// </summary>
        async void ApplyFrame(Border poster, Video video, bool fillStage) {
            // An unloaded poster defers the whole call to its first Loaded event, and the handler
            // removes itself so the call runs once.
            if (!poster.IsLoaded) {
                RoutedEventHandler loaded = null;
                loaded = delegate {
                    poster.Loaded -= loaded;
                    ApplyFrame(poster, video, fillStage);
                };
                poster.Loaded += loaded;
                return;
            }
            try {
                PreviewMessage(poster, "Loading preview…");
                FileInfo file = new FileInfo(video.Path);
                // A change to the file's write time or length gives a new key, so an edited file
                // is decoded again instead of being served from the cache.
                string key = video.WorkspaceId + "|" + (video.Hash ?? video.Path) + "|" + file.LastWriteTimeUtc.Ticks + "|" + file.Length;
                HashSet<Border> consumers;
                if (!frameConsumers.TryGetValue(key, out consumers)) {
                    consumers = new HashSet<Border>();
                    frameConsumers[key] = consumers;
                }
                consumers.Add(poster);
                // When a poster unloads it leaves the consumer set, and the key's entry in
                // frameConsumers is dropped once no poster is left.
                RoutedEventHandler unloaded = null;
                unloaded = delegate {
                    poster.Unloaded -= unloaded;
                    consumers.Remove(poster);
                    if (consumers.Count == 0) frameConsumers.Remove(key);
                };
                poster.Unloaded += unloaded;
                Task<BitmapSource> pending;
                // A finished task that was cancelled, faulted or returned null is evicted only
                // when no retry time is recorded or that time has passed. A failed decode is
                // therefore not repeated within 30 seconds.
                if (frameCache.TryGetValue(key, out pending) && pending.IsCompleted) {
                    if (pending.IsCanceled || pending.IsFaulted || pending.Result == null) {
                        DateTime retryAfter;
                        if (!frameRetryAfter.TryGetValue(key, out retryAfter) || retryAfter <= DateTime.UtcNow) {
                            frameCache.Remove(key);
                            frameRetryAfter.Remove(key);
                        }
                    }
                }
                if (!frameCache.TryGetValue(key, out pending)) {
                    // Removes the oldest keys while 120 or more entries exist, but stops at the
                    // first task still running, so an in-flight decode is never dropped and the
                    // cache can grow past 120.
                    while (frameCache.Count >= 120 && frameOrder.Count > 0) {
                        string oldest = frameOrder.Peek();
                        Task<BitmapSource> oldestTask;
                        if (frameCache.TryGetValue(oldest, out oldestTask) && !oldestTask.IsCompleted) break;
                        frameOrder.Dequeue();
                        frameCache.Remove(oldest);
                    }
                    pending = CachedFrame(video.Path, key);
                    frameCache[key] = pending;
                    frameOrder.Enqueue(key);
                }
                BitmapSource frame = await pending;
                // The poster may have unloaded during the await, and nothing is then written into
                // it.
                if (!poster.IsLoaded) return;
                if (frame == null) {
                    // Records the earliest time this key may be decoded again; the null-result
                    // task stays cached until then.
                    frameRetryAfter[key] = DateTime.UtcNow.AddSeconds(30);
                    PreviewMessage(poster, "Preview unavailable");
                    poster.ToolTip = "Preview could not be decoded. Reopen this view to retry.";
                } else {
                    poster.Child = new Image { Source = frame, Stretch = fillStage ? Stretch.UniformToFill : Stretch.Uniform };
                    if (!fillStage) FitPreview(poster, frame.PixelWidth, frame.PixelHeight);
                }
            } catch (OperationCanceledException) {
            } catch {
                // Other exceptions show the unavailable message only on a poster that is still
                // loaded, while cancellation leaves the loading message as it is.
                if (poster.IsLoaded) PreviewMessage(poster, "Preview unavailable");
            }
        }
        async Task<string> VerifyMappedRemoteHoverAsync(string source) {
            // Runs only in demonstration state, so the import and binding work on the demo state
            // rather than on saved data.
            if (!demo) throw new InvalidOperationException("Remote media QA must use unsaved demonstration state.");
            // busy and the disabled workspace picker last for the whole check, and the finally
            // block restores both on success or failure.
            busy = true;
            workspacePicker.IsEnabled = false;
            try {
                // The link store gets a new folder with a random 8-character hex suffix under
                // MMM_TEST_ROOT, or under the temp path when that variable is unset.
                string root = Environment.GetEnvironmentVariable("MMM_TEST_ROOT") ?? Path.GetTempPath();
                string folder = Path.Combine(root, ".mm-ui-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                demoSourceLinks = new RemoteSourceLinkRepository(folder);
                await Task.Run(() => Engine.ImportFiles(state, Wid, new string[] { source }));
                // Finds the imported video by its full path, ignoring case.
                Video video = state.Videos.FirstOrDefault(v => string.Equals(v.Path, Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase));
                if (video == null) throw new InvalidOperationException("The read-only source fixture could not be imported into isolated memory.");
                // The video's own hash must match the current bytes, and a different 64-character
                // hash must not.
                if (!CurrentSourceMatches(video, video.Hash) || CurrentSourceMatches(video, new string('0', 64)))
                    throw new InvalidOperationException("Confirmed native previews must validate current source bytes against the exact SHA256.");
                string channel = "UCabcdefghijklmnopqrstuv";
                string remote = "abcDEF01234";
                await Task.Run(delegate { demoSourceLinks.Bind(state, Wid, channel, remote, video.Id); });
                RemoteScheduledPost post = new RemoteScheduledPost();
                post.WorkspaceId = Wid;
                post.ChannelId = channel;
                post.RemoteId = remote;
                post.Platform = "YouTube";
                post.Title = video.Name;
                post.PublishAtUtc = DateTime.UtcNow.AddDays(1);
                post.Verified = true;
                post.ReadOnly = true;
                CloseActivePreview();
                Border card = ScheduledFrame(Wid, post, 180);
                // Clearing the content leaves this card as the only one that receives the
                // simulated mouse events.
                content.Children.Clear();
                content.Children.Add(card);
                UpdateLayout();
                await Task.Delay(150);
                card.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseEnterEvent });
                // Polls up to 50 times at 100 ms intervals, about 5 seconds, for the hover to open
                // a preview.
                for (int attempt = 0; attempt < 50 && (activePreview == null || !activePreview.Opened); attempt++)
                    await Task.Delay(100);
                PreviewState playing = activePreview;
                if (playing == null || !playing.Opened) throw new InvalidOperationException("The explicit mapped remote source did not start.");
                // The card's width over height must be within 0.01 of the media's natural ratio.
                // For example, a 1920x1080 source needs a card ratio between about 1.768 and
                // 1.788.
                if (Math.Abs(card.Width / card.Height - (double)playing.Media.NaturalVideoWidth / playing.Media.NaturalVideoHeight) > 0.01)
                    throw new InvalidOperationException("The live source preview must fit its genuine aspect ratio.");
                double started = playing.Media.Position.TotalMilliseconds;
                await Task.Delay(550);
                double advanced = playing.Media.Position.TotalMilliseconds;
                // Over 550 ms the position must move at least 150 ms, and the media must be
                // unmuted with a volume above zero.
                if (advanced - started < 150 || playing.Media.IsMuted || playing.Media.Volume <= 0)
                    throw new InvalidOperationException("Mapped remote hover must advance with sound.");
                card.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseLeaveEvent });
                await Task.Delay(200);
                double paused = playing.Media.Position.TotalMilliseconds;
                await Task.Delay(400);
                // After the leave and a 200 ms settle, the position may move at most 80 ms over
                // the next 400 ms.
                double drift = Math.Abs(playing.Media.Position.TotalMilliseconds - paused);
                if (drift > 80) throw new InvalidOperationException("Mapped remote video did not pause on leave.");
                // With the binding forgotten, a new hover must not create any preview.
                demoSourceLinks.Forget(Wid, channel, remote);
                card.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseEnterEvent });
                await Task.Delay(550);
                if (activePreview != null) throw new InvalidOperationException("An unlinked remote card played a file despite having no exact mapping.");
                CloseActivePreview();
                return "PASS: explicit encrypted temporary source mapping; source hash checked before remote hover; playback advanced "
                    + (advanced - started).ToString("0") + " ms with sound; leave drift " + drift.ToString("0")
                    + " ms; removing mapping prevented playback even with identical title. No live mapping, account, or original file changed.";
            } finally {
                busy = false;
                workspacePicker.IsEnabled = true;
                demoSourceLinks = null;
                // Closing again here covers a check that threw while a preview was still open.
                CloseActivePreview();
            }
        }
    }
}
