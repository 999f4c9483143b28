/*
 * Shows a creator's public TikTok videos, runs saved TikTok app jobs for every workspace, and
 * reads a source video's duration. RunTikTokJobs-style runs go through RunDueTikTokJobsIfUseful,
 * which collects distinct workspace ids and hands them to a dispatcher together with
 * RunTikTokWorkspaceJobs as the per-workspace step. That step recovers interrupted jobs, checks
 * the connected identity and runs due jobs, then returns a message or null. The runner turns those
 * messages into log entries and notifications, and uses tiktokRunnerNotices to avoid repeating an
 * identical failure for the same workspace. WaitForInstagramJobMedia checks a source and opens it
 * muted in a MediaPlayer to read its length within eight seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia {
    public partial class MainWindow : Window {
        private async void ShowTikTokPublished() {
            if (demo) {
                return;
            }
            // Captured before any await so a workspace switch during the read can be detected and
            // the stale dialog dropped.
            string workspace = Wid;
            TikTokPublishedSnapshot snapshot;
            try {
                snapshot = TikTokClient().GetCachedPublished(workspace);
            } catch (Exception ex) {
                Log("TikTok cached public videos unavailable: " + ex.Message);
                snapshot = null;
            }
            if (snapshot == null) {
                snapshot = await ReadTikTokPublished(workspace);
            }
            if (snapshot == null || workspace != Wid) {
                return;
            }
            // Height is the smaller of 520 and the window height minus 50.
            Window dialog = CreateThemedDialog("TikTok published videos", 720, Math.Min(520, ActualHeight - 50));
            StackPanel panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(Text(snapshot.Identity.DisplayName + " · " + snapshot.Videos.Count + " public records", 16, Ink, true));
            panel.Children.Add(Text(snapshot.Limitation, AccountBodySize, Muted, false));
            // The header reports the full record count, but at most the first 100 videos get
            // cards.
            foreach (TikTokPublishedVideo video in snapshot.Videos.Take(100)) {
                // A null title and a missing publish time each get fallback text; dates are shown
                // in local time with invariant-culture month names.
                panel.Children.Add(Card(Stack(new UIElement[] {
                    Text(video.Title ?? "Published video", 12, Ink, true),
                    Text(video.PublishedUtc.HasValue ? video.PublishedUtc.Value.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.InvariantCulture) : "Publication time unavailable", AccountBodySize, Muted, false)
                }), new Thickness(8)));
            }
            dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            dialog.ShowDialog();
        }
        private async void RunTikTokJobsNow() {
            await RunTikTokJobs();
        }
        /// <summary>
        /// Returns null when there is nothing to report, otherwise a user-facing message;
        /// exceptions propagate to the dispatcher.
        /// </summary>
        private async Task<string> RunTikTokWorkspaceJobs(string workspace, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            // Recovery runs before reading the list so that `before` already holds the recovered
            // statuses.
            int recovered = RecoverTikTokJobs(workspace);
            TikTokLocalJobRepository jobs = TikTokJobs();
            List<TikTokLocalJob> before = jobs.Read(workspace);
            // Only AppScheduled or Processing jobs can run; with none, a message is returned only
            // if recovery changed something.
            if (!before.Any(j => j.Status == "AppScheduled" || j.Status == "Processing")) {
                return recovered > 0 ? "Interrupted TikTok jobs need review. Open Accounts → TikTok jobs; no upload was repeated." : null;
            }
            TikTokConnectionConfig config = new TikTokConnectionConfig { BrokerOrigin = TikTokConnectionSettings.Load(workspace) };
            TikTokConnectionClient client = new TikTokConnectionClient(config, Path.Combine(Store.DataDirectory, "tiktok-connections"), new MetaBrokerHttpTransport(), url => false);
            TikTokAccountIdentity identity = client.GetIdentity(workspace);
            if (identity == null) {
                throw new InvalidOperationException("Reconnect this creator's TikTok account before its saved jobs can run.");
            }
            token.ThrowIfCancellationRequested();
            TikTokPublishingService publisher = new TikTokPublishingService(workspace, identity.OpenId, new MetaBrokerHttpTransport(), new TikTokBinaryTransport(), null);
            // The grant is fetched inside the callback, so each due run gets a fresh one, and a
            // different workspace or OpenId aborts that run.
            List<TikTokLocalJob> after = await jobs.RunDueAsync(workspace, DateTime.UtcNow, async ct => {
                TikTokPublishingGrant grant = await client.GetPublishingGrantAsync(workspace, ct).ConfigureAwait(false);
                if (grant.WorkspaceId != workspace || grant.OpenId != identity.OpenId) {
                    throw new InvalidOperationException("The TikTok creator changed during this job.");
                }
                return grant;
            }, publisher, token).ConfigureAwait(false);
            // Equal status signatures with nothing recovered mean the run changed no job, so no
            // notice is raised.
            if (recovered == 0 && TikTokJobStatusSignature(before) == TikTokJobStatusSignature(after)) {
                return null;
            }
            return after.Any(j => j.Status == "NeedsAttention" || j.Status == "NeedsVerification")
                ? "TikTok jobs need attention. Review Accounts → TikTok jobs; no automatic resend was made."
                : "TikTok app jobs updated. Open Accounts → TikTok jobs to see the saved result.";
        }
        private async Task RunDueTikTokJobsIfUseful() {
            // Skipped in demo mode, during startup preparation, while the window is closing, or
            // once the lifetime token is missing or cancelled.
            if (demo || startupPreparing || updatesWindowClosing || tiktokLifetime == null || tiktokLifetime.IsCancellationRequested) {
                return;
            }
            tiktokRunnerActive = true;
            try {
                // Cancellation from the dispatcher is swallowed here; the finally still resets the
                // active flag.
                try {
                    // Duplicate ids collapse to the first entry's name; a null name falls back to
                    // the id itself.
                    Dictionary<string, string> names = state.Workspaces
                        .Where(w => w != null && !string.IsNullOrWhiteSpace(w.Id))
                        .GroupBy(w => w.Id)
                        .ToDictionary(g => g.Key, g => g.First().Name ?? g.Key);
                    List<AppJobDispatchResult> results = await tiktokDispatch.RunAsync(names.Keys.ToArray(), RunTikTokWorkspaceJobs, tiktokLifetime.Token);
                    // Results are ignored if the window began closing or the lifetime ended during
                    // the await.
                    if (updatesWindowClosing || tiktokLifetime.IsCancellationRequested) {
                        return;
                    }
                    foreach (AppJobDispatchResult result in results) {
                        // An empty message clears any remembered failure, so a later failure for
                        // that workspace is announced again.
                        if (string.IsNullOrEmpty(result.Message)) {
                            tiktokRunnerNotices.Remove(result.WorkspaceId);
                            continue;
                        }
                        string previous;
                        // The same failure text as last time for this workspace is not logged or
                        // notified twice.
                        if (result.Failed && tiktokRunnerNotices.TryGetValue(result.WorkspaceId, out previous) && previous == result.Message) {
                            continue;
                        }
                        if (result.Failed) {
                            tiktokRunnerNotices[result.WorkspaceId] = result.Message;
                        } else {
                            tiktokRunnerNotices.Remove(result.WorkspaceId);
                        }
                        // Failures show fixed guidance text instead of the raw message; successes
                        // show the message returned by RunTikTokWorkspaceJobs.
                        string message = names[result.WorkspaceId] + " · " + (result.Failed ? "TikTok app scheduler needs attention. Open this creator's TikTok jobs and check its connection and saved records." : result.Message);
                        Store.Log(state, message, result.WorkspaceId);
                        Notify(message);
                        if (!result.Failed) {
                            // The saved schedule is refreshed only after a successful run.
                            RefreshSavedAppSchedule(result.WorkspaceId);
                        }
                    }
                } catch (OperationCanceledException) {
                }
            } finally {
                // The flag stays true while the dispatcher still reports active jobs.
                tiktokRunnerActive = tiktokDispatch.HasActiveJobs;
            }
        }
        /// <summary>
        /// Resolves to the source length in seconds, or throws when the source check fails or the
        /// duration cannot be read.
        /// </summary>
        private async Task<double> WaitForInstagramJobMedia(Video source, CancellationToken token) {
            // The source check runs on the thread pool so the UI thread is not blocked.
            if (!await Task.Run(() => InstagramPublishingService.VerifySource(source), token)) {
                throw new InvalidOperationException("Reimport the changed source before scheduling it.");
            }
            MediaPlayer player = new MediaPlayer();
            TaskCompletionSource<bool> opened = new TaskCompletionSource<bool>();
            try {
                player.IsMuted = true;
                // TrySetResult lets only the first of the opened or failed events decide the
                // outcome.
                player.MediaOpened += (sender, e) => opened.TrySetResult(true);
                player.MediaFailed += (sender, e) => opened.TrySetResult(false);
                player.Open(new Uri(source.Path, UriKind.Absolute));
                Task finished = await Task.WhenAny(opened.Task, Task.Delay(8000, token));
                // Throws on timeout, on a media failure, or when the opened media has no finite
                // duration.
                if (finished != opened.Task || !await opened.Task || !player.NaturalDuration.HasTimeSpan) {
                    throw new InvalidOperationException("The source duration could not be verified. No TikTok job was created.");
                }
                token.ThrowIfCancellationRequested();
                return player.NaturalDuration.TimeSpan.TotalSeconds;
            } finally {
                // Closing in finally releases the media on both the success and the error paths.
                player.Close();
            }
        }
    }
}
