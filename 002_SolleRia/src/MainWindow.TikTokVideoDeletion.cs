/*
 * Removes a TikTok video from the studio calendar through an embedded TikTok session, and picks
 * the single library video that a set of calendar rows all describe. The deletion handler checks
 * that the connected creator still matches the post and resolves the creator's username. It then
 * hands that username to the embedded delete, which checks the creator again and accepts only a
 * reply that echoes the same workspace, account and video. A confirmed removal retires the cached
 * calendar entry, flags future observations of a scheduled post as missing, and then refreshes the
 * calendar. The summary method matches each qualifying calendar row to a library video by file
 * source or caption text, and returns null as soon as rows disagree or a match is ambiguous.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia {
    public partial class MainWindow : System.Windows.Window {
        /// <summary>
        /// Deletes the TikTok video of the delete dialog's calendar row. Runs only when the open
        /// workspace is still the one shown, nothing else is in progress and the dialog's actions
        /// are enabled.
        /// </summary>
        async void RunTikTokUploadDeletion(string workspace, TikTokConnectionClient client, string account, string video,
            System.Windows.Controls.TextBlock instruction, System.Windows.Controls.WrapPanel actions, System.Windows.Window dialog, ImportedSchedule target) {
            // Because the actions are disabled for the whole run, this guard also drops repeated
            // clicks while a deletion is in progress.
            if (workspace != Wid || busy || !actions.IsEnabled) return;
            // The approval time is taken before any network work, so the payload carries the
            // moment the user acted.
            DateTime approved = DateTime.UtcNow;
            bool deleted = false;
            actions.IsEnabled = false; busy = true;
            try {
                var identity = client.GetIdentity(workspace);
                if (identity == null || identity.OpenId != account) throw new InvalidOperationException("The connected TikTok creator changed. Reopen the post.");
                var snapshot = await client.ReadPublishedAsync(workspace, System.Threading.CancellationToken.None);
                string username;
                // Only when a fresh published snapshot cannot prove the username is the publishing
                // grant fetched and the creator queried directly, and that grant must belong to
                // the same open id.
                if (!TikTokPublishedAccountProof.TryGetUsername(snapshot, identity, DateTime.UtcNow, out username)) {
                    var grant = await client.GetPublishingGrantAsync(workspace, System.Threading.CancellationToken.None);
                    if (grant.OpenId != account) throw new InvalidOperationException("Reconnect the TikTok creator for this post.");
                    username = (await new TikTokPublishingService(workspace, account, new MetaBrokerHttpTransport(), new TikTokBinaryTransport(), null).QueryCreatorAsync(grant, System.Threading.CancellationToken.None)).Username;
                }
                // The row passes if its account id is the creator's open id or, ignoring case, the
                // resolved username; for example, AccountId "Solle" with username "solle" passes.
                if (target.AccountId != account && !string.Equals(target.AccountId, username, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("This calendar post belongs to another TikTok creator. Refresh the calendar.");
                // The username is lowercased after the comparison, so the session, cache
                // retirement, observation filter and reply check all use one spelling.
                username = username.ToLowerInvariant();
                // The connected creator is checked again around the native call.
                Action verify = () => { var current = client.GetIdentity(workspace); if (current == null || current.OpenId != account) throw new InvalidOperationException("The connected TikTok creator changed. Reopen the post."); };
                // The generation is read before the native call and passed to the retirement with
                // the username and video.
                long cacheGeneration = StudioCalendarCache.Generation(workspace, "TikTok");
                deleted = await RunEmbeddedCalendarDeleteAsync(dialog, workspace, username, video, target.Status == "Scheduled", approved, verify);
                if (deleted) StudioCalendarCache.RetireConfirmedTikTokDeletion(workspace, cacheGeneration, username, video);
                if (deleted && target.Status == "Scheduled") {
                    // Only batches for this creator that still hold a future item with this video
                    // id are loaded for rewrite.
                    var affected = NativeScheduleObservations.LoadAll(workspace, "TikTok")
                        .Where(batch => batch.Items.Any(item => item.ScheduledUtc.HasValue
                            && item.ScheduledUtc.Value > DateTime.UtcNow
                            && item.RemoteId == video
                            && string.Equals(batch.AccountId, username, StringComparison.OrdinalIgnoreCase)))
                        .ToList();
                    foreach (var batch in affected) {
                        var missing = batch.Items.Where(item => item.ScheduledUtc.HasValue
                            && item.ScheduledUtc.Value > DateTime.UtcNow
                            && item.RemoteId == video).ToList();
                        // The current time is read again here, so an item whose slot has passed
                        // since the filter above is not flagged, and a batch left with none is not
                        // saved.
                        if (missing.Count == 0) continue;
                        foreach (var item in missing) item.MissingFromLatestQueue = true;
                        NativeScheduleObservations.Save(batch);
                    }
                }
                // A false result without an exception means the page did not report the video
                // absent with matching ids, so the dialog stays open.
                if (!deleted) instruction.Text = "TikTok has not confirmed removal. Check this post again to verify the result.";
            } catch (Exception ex) {
                // An exception after a confirmed removal comes from the cache or observation
                // updates; clearing deleted keeps the dialog open with this message and starts no
                // refresh.
                if (deleted) {
                    instruction.Text = "TikTok confirmed removal. The calendar copy could not be updated. Refresh the calendar.";
                    deleted = false;
                } else instruction.Text = ex.Message;
            } finally { busy = false; actions.IsEnabled = true; }
            // This runs after finally, so busy is already cleared; the refresh is skipped if the
            // user has moved to another workspace meanwhile.
            if (deleted) {
                if (dialog.IsVisible) dialog.Close();
                if (Wid == workspace) {
                    BoardNotice("TikTok confirmed removal. Refreshing its calendar.");
                    StartReadOnlyCalendarRefresh("TikTok");
                }
            }
        }

        /// <summary>
        /// Returns true only when the page reports status Absent and echoes the same remote id,
        /// lowercased username and workspace; any mismatch returns false, and the session is
        /// disposed on every path.
        /// </summary>
        private async Task<bool> RunEmbeddedCalendarDeleteAsync(System.Windows.Window owner, string workspace, string username, string remoteId, bool scheduled, DateTime approved, Action verify) {
            using (var session = await OpenEmbeddedTikTokAsync(owner, workspace, username, System.Threading.CancellationToken.None)) {
                // The creator is checked once the session is open and again after the page call,
                // so a creator switch during either wait throws instead of returning a result.
                verify();
                session.Token.ThrowIfCancellationRequested();
                // approvedUtc uses an invariant ISO-8601 form with milliseconds and a literal Z,
                // which fits because the caller passes DateTime.UtcNow.
                var payload = new Dictionary<string, object> {
                    { "workspaceId", workspace },
                    { "accountId", username },
                    { "remoteId", remoteId },
                    { "scheduled", scheduled },
                    { "approvedUtc", approved.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture) }
                };
                var result = await session.InvokeAsync("nativeTikTokCalendarDelete", workspace, session.PageId, username, payload, session.Token);
                verify();
                return InspectionText(result, "status") == "Absent"
                    && InspectionText(result, "remoteId") == remoteId
                    && InspectionText(result, "accountId") == username
                    && InspectionText(result, "workspaceId") == workspace;
            }
        }

        /// <summary>
        /// Returns the one library video that every qualifying row resolves to, or null when no row
        /// qualifies, rows point at different videos, or the final source check fails.
        /// </summary>
        private async Task<Video> StudioTikTokCalendarSummaryAsync(List<MasterEntry> rows) {
            Video result = null;
            foreach (var row in rows) {
                string group = row.Group ?? "";
                bool fileKeyed = group.StartsWith("source-sha256:", StringComparison.Ordinal);
                string filename = row.Platform == "YouTube" ? row.StudioOriginalFileName : row.DisplayCopyFileName;
                // Rows grouped by source hash, or with a filename, remote id and account id, are
                // resolved through the verified display source instead of caption matching.
                if (fileKeyed || (!String.IsNullOrEmpty(filename) && !String.IsNullOrEmpty(row.RemoteId) && !String.IsNullOrEmpty(row.AccountId))) {
                    // The library is copied to an array before going to the thread pool, so the
                    // background check works on that copy.
                    var library = this.state.Videos.ToArray();
                    var source = await Task.Run(() => VerifiedCalendarDisplaySource(row.WorkspaceId, row.Group, filename, library));
                    if (source == null || (result != null && result.Hash != source.Hash)) return null;
                    result = source;
                    continue;
                }
                // A row continues only if it is a verified platform-API post with a URL, a planner
                // observation from Facebook or Instagram, a published studio-calendar copy, or a
                // published Instagram copy; that last check runs off-thread and only when the
                // others fail.
                bool durableTikTok = (row.Status == "Published" || row.Status == "Scheduled") && row.Verified && row.Provenance == "platform-api" && MasterPostUrl(row) != null;
                bool observedInstagram = (row.Platform == "Facebook" || row.Platform == "Instagram") && row.Provenance == "browser-visible"
                    && ((row.ObservationKey ?? "").StartsWith("planner:", StringComparison.Ordinal) || (row.ObservationKey ?? "").StartsWith("planner-sha256:", StringComparison.Ordinal))
                    && row.Utc.HasValue && !String.IsNullOrEmpty(row.AccountId);
                bool studioCopy = (row.Platform == "TikTok" || row.Platform == "YouTube")
                    && row.Provenance == "studio-calendar" && row.Status == "Published"
                    && !String.IsNullOrEmpty(row.AccountId) && !String.IsNullOrEmpty(row.RemoteId);
                if (!durableTikTok && !observedInstagram && !studioCopy && !await Task.Run(() => PublishedInstagramCopy(row))) continue;
                string published = PreviewCopy(row.Title);
                // Non-studio YouTube rows need their YouTube record to agree on channel, workspace
                // and video id, and are compared against the cached video's title plus
                // description.
                if (row.Platform == "YouTube" && !studioCopy) {
                    if (row.YouTube == null || row.YouTube.ChannelId != row.AccountId || row.YouTube.WorkspaceId != row.WorkspaceId || row.YouTube.RemoteId != row.RemoteId) continue;
                    var remote = await Task.Run(() => AccountConnections.GetCachedYouTubeVideos(row.WorkspaceId).FirstOrDefault(v => v.ChannelId == row.AccountId && v.Id == row.RemoteId));
                    if (remote == null) continue;
                    published = PreviewCopy(remote.Title + " " + remote.Description);
                } else if (!studioCopy && row.Platform != "Instagram" && row.Platform != "Facebook" && row.Platform != "TikTok") continue;
                // Candidates are videos in the row's workspace with a non-blank title that are
                // still in the library or kept by a retained studio receipt.
                var matches = this.state.Videos.Where(v => v.WorkspaceId == row.WorkspaceId
                    && (!v.RemovedFromLibrary || RetainedStudioReceipt(row, v))
                    && !String.IsNullOrWhiteSpace(v.Title)).Where(v => {
                    if (studioCopy && !v.RemovedFromLibrary && published == PreviewCopy(v.Title)) return true;
                    if (String.IsNullOrWhiteSpace(v.Caption)) return false;
                    // The lead is the caption's first paragraph, split at a blank line, and must
                    // be at least 40 characters after PreviewCopy; with title T and lead L, the
                    // published text must equal the whole caption, equal "T L", or begin with "T L
                    // ".
                    string lead = PreviewCopy(Regex.Split(v.Caption.Trim(), "\\r?\\n\\s*\\r?\\n")[0]);
                    if (lead.Length < 40) return false;
                    string combined = PreviewCopy(v.Title) + " " + lead;
                    return published == PreviewCopy(v.Caption) || published == combined || published.StartsWith(combined + " ", StringComparison.Ordinal);
                }).ToList();
                // Two candidates make the row ambiguous, which voids the whole summary rather than
                // skipping the row.
                if (matches.Count > 1) return null;
                if (matches.Count == 0) continue;
                var match = matches[0];
                if (group.StartsWith("source-sha256:", StringComparison.Ordinal) && group.Substring(14) != match.Hash) return null;
                // A match flagged for review, lacking a hash, or differing from an earlier row's
                // hash or workspace also voids the result.
                if (match.NeedsReview || String.IsNullOrEmpty(match.Hash) || (result != null && (result.Hash != match.Hash || result.WorkspaceId != match.WorkspaceId))) return null;
                result = match;
            }
            // The agreed video is checked off-thread against its own hash before it is returned.
            return result != null && await Task.Run(() => CurrentSourceMatches(result, result.Hash)) ? result : null;
        }
    }
}
