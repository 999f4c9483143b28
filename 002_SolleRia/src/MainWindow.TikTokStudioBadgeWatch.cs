/*
 * Opens the TikTok Studio upload page in an embedded browser for a library video, then polls the
 * connected account to notice when that video has been published. PrepareTikTokStudioVideo reads
 * the account's published posts as a baseline and builds a StudioBadgeWatch from them. It runs the
 * draft preparation and only then hands the watch to WatchTikTokStudioBadge. The watcher keeps one
 * polling loop per workspace in studioBadgeWatches, holding a per-video dictionary that later
 * calls join instead of starting a second loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Being async void, callers never wait on it. The first call for a workspace owns the loop
        /// and, through finally, removes the workspace entry; later calls only add or replace a
        /// video's watch.
        /// </summary>
        private async void WatchTikTokStudioBadge(Video video, TikTokConnectionClient client, StudioBadgeWatch watch)
        {
            var workspace = video.WorkspaceId;
            Dictionary<string, StudioBadgeWatch> watches;
            // A found entry means another call's loop is already polling this dictionary.
            bool running = studioBadgeWatches.TryGetValue(workspace, out watches);
            if (!running)
            {
                studioBadgeWatches[workspace] = watches = new Dictionary<string, StudioBadgeWatch>();
            }

            // A second prepare for the same video replaces its watch object; the loop's
            // ReferenceEquals check then ignores the old one.
            watches[video.Id] = watch;
            if (running) return;
            try
            {
                while (IsLoaded)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10));
                    // The window can unload during the delay.
                    if (!IsLoaded) return;
                    // ExpiresUtc is two hours after preparation. Checks grows only on cycles that
                    // pass the workspace and activity test, so each watch gets at most six account
                    // reads.
                    var expired = watches
                        .Where(p => p.Value.ExpiresUtc <= DateTime.UtcNow || p.Value.Checks >= 6)
                        .Select(p => p.Key).ToList();
                    foreach (var id in expired) watches.Remove(id);
                    if (watches.Count == 0) return;
                    // While another workspace is shown or the window is inactive, nothing is
                    // counted and the loop just waits another 10 seconds.
                    if (Wid != workspace || !IsActive)
                    {
                        continue;
                    }
                    // Copied because watches is modified while iterating.
                    var current = watches.ToList();
                    foreach (var pair in current) pair.Value.Checks++;
                    try
                    {
                        // A read slower than 45 seconds is cancelled and ends up in the empty
                        // catch, like any other failure.
                        using (var verification = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                        {
                            var snapshot = await client.ReadPublishedAsync(workspace, verification.Token);
                            string currentUsername;
                            // When the account cannot be proved, continue skips the 35-second
                            // pause, so the next read comes after only 10 seconds.
                            if (!TikTokPublishedAccountProof.TryGetUsername(snapshot, client.GetIdentity(workspace), DateTime.UtcNow, out currentUsername))
                            {
                                continue;
                            }
                            bool selectionChanged = false;
                            foreach (var pair in current)
                            {
                                var item = pair.Value;
                                // Skips a watch replaced during the await; its replacement is
                                // compared on the next cycle.
                                if (!ReferenceEquals(watches[pair.Key], item)) continue;
                                // A different account or username means the baseline no longer
                                // applies, so the watch is dropped.
                                if (snapshot.Identity.OpenId != item.OpenId || !string.Equals(currentUsername, item.Username, StringComparison.OrdinalIgnoreCase))
                                {
                                    watches.Remove(pair.Key);
                                    continue;
                                }
                                var selectedVideo = state.Videos.FirstOrDefault(v => v.Id == pair.Key);
                                if (selectedVideo == null)
                                {
                                    watches.Remove(pair.Key);
                                    continue;
                                }
                                // Example: with a baseline of {a, b} and a snapshot of {a, b, c},
                                // only c is new. If c's title or description matches, the watch
                                // ends. Otherwise c joins the baseline and is never compared
                                // again.
                                var newPosts = snapshot.Videos.Where(v =>
                                    !String.IsNullOrEmpty(v.Id)
                                    && !item.PreviousPosts.Contains(v.Id)).ToList();
                                if (newPosts.Count == 0) continue;
                                selectionChanged = true;
                                var title = OverviewBadgeReport.Normalize(selectedVideo.Title);
                                var opening = OverviewBadgeReport.CaptionOpening(selectedVideo.Caption);
                                if (newPosts.Any(post => OverviewBadgeReport.MatchesPublishedCopy(OverviewBadgeReport.Normalize(post.Title), OverviewBadgeReport.Normalize(post.Description), title, opening)))
                                {
                                    watches.Remove(pair.Key);
                                }
                                else
                                {
                                    item.PreviousPosts.UnionWith(newPosts.Select(v => v.Id));
                                }
                            }
                            // Runs when any watch saw new posts, matched or not.
                            if (selectionChanged && IsLoaded) RefreshSavedAppSchedule(workspace);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (watches.Count == 0) return;
                    // Together with the opening delay, a full cycle waits about 45 seconds plus
                    // read time.
                    await Task.Delay(TimeSpan.FromSeconds(35));
                }
            }
            finally
            {
                studioBadgeWatches.Remove(workspace);
            }
        }

        private async void PrepareTikTokStudioVideo(Video video)
        {
            // Does nothing in demo mode, while busy, or for a video outside the shown workspace.
            if (video == null || demo || busy || Wid != video.WorkspaceId) return;
            if (!Videos.Any(v => v.Id == video.Id)) return;
            var workspace = Wid;
            var client = TikTokClient();
            var watch = await MetaOperation("Open TikTok Studio", "Checking the TikTok account for this workspace…", async token =>
            {
                var identity = client.GetIdentity(workspace);
                // The snapshot taken now is the "before" baseline every
                // subsequent upload is diffed against.
                var beforeSnapshot = await client.ReadPublishedAsync(workspace, token);
                string username;
                if (!TikTokPublishedAccountProof.TryGetUsername(beforeSnapshot, identity, DateTime.UtcNow, out username))
                    throw new InvalidOperationException("Refresh the TikTok connection so Midnight can verify the destination account.");
                return new StudioBadgeWatch {
                    OpenId = identity.OpenId,
                    Username = username,
                    ExpiresUtc = DateTime.UtcNow.AddHours(2),
                    PreviousPosts = new HashSet<string>(beforeSnapshot.Videos.Select(v => v.Id))
                };
            }, null, "TikTok");
            // Ends when no watch came back or the user switched workspace during the read.
            if (watch == null || workspace != Wid) return;
            // Preparation awaited; the workspace may have changed since.
            var selected = Videos.FirstOrDefault(v => v.Id == video.Id && v.WorkspaceId == workspace && !v.RemovedFromLibrary);
            if (selected == null) return;
            var handle = watch.Username.TrimStart('@');
            // Example: with username "@acme" and hashtags ["#Acme"], brand is "#Acme", passed on
            // as "Acme"; with no matching hashtag it falls back to "acme".
            var brand = (selected.Hashtags ?? new List<string>()).FirstOrDefault(t => string.Equals((t ?? "").TrimStart('#'), handle, StringComparison.OrdinalIgnoreCase)) ?? handle;
            var caption = StudioCaption(selected, false, "TikTok");
            Func<CoreWebView2, CancellationToken, Action<string>, Task> prepareAndSave = async (core, token, report) =>
            {
                string draftCaption = await PrepareDraftAsync(core, workspace, handle, selected, token, report);
                await PrepareEmbeddedTikTokCaptionAsync(core, caption, draftCaption, brand.TrimStart('#'), token, report);
            };
            bool opened = RunEmbeddedStudioDraft(workspace, "TikTok", "https://www.tiktok.com/tiktokstudio/upload",
                prepareAndSave, "Ready for review · Video uploaded and caption and hashtags verified");
            // Watching starts only when the draft opened and the same workspace is still shown.
            if (!(opened && Wid == workspace)) return;
            WatchTikTokStudioBadge(selected, client, watch);
        }
    }
}
