/*
 * Checks whether a scheduled post for one source video has already reached YouTube or Facebook,
 * and returns a status sentence for the user instead of sending again. It first asks the dispatch
 * planner whether the target time can still be handled. On YouTube it looks for proof in this
 * order: the stored upload result, any pending upload, public video candidates, then a saved
 * native media group copy. On Facebook it needs an exact saved journal job, confirms it remotely,
 * binds it to a media group, records the outcome and saves a one-item schedule observation. Any
 * other platform throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using QRCoder;
using Threading = System.Threading.Tasks;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a status string in most cases. It throws on cancellation and for unsupported
        /// platforms, and it rethrows PlatformDeliveryUnverifiedException from the Facebook lookup
        /// after recording it.
        /// </summary>
        async Threading.Task<string> CheckMissingPostDelivery(string workspace, Video source, string platform, string accountId, DateTime targetUtc, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var dispatch = CommandDispatchWindow.Plan(platform, state.Settings, targetUtc, source.Length, DateTime.UtcNow);
            // Only these two planner states stop the check early, and the planner's own Detail
            // text is returned. Every other state goes on to the platform checks.
            if (dispatch.State == "TooLateForSafeDispatch" || dispatch.State == "NeedsRepair") return dispatch.Detail;
            if (platform == "YouTube")
            {
                // Keeps only letters and digits. For example, "UC-abc_123" becomes "UCabc123",
                // which has 8 characters and passes. An empty result, or one longer than 35
                // characters, is rejected before any lookup.
                var normalizedChannel = string.Concat((accountId ?? "").Where(char.IsLetterOrDigit)); if (normalizedChannel.Length == 0 || normalizedChannel.Length > 35) return "The YouTube channel identifier is missing or invalid. Reconnect YouTube and review this destination.";
                // The request is keyed by workspace, platform, normalized channel, source hash and
                // target time. It is the reference the stored upload result must match on the next
                // lines.
                var request = AccountConnections.GetYouTubeUploadRequest(workspace, MainWindow.CommandSyncOperation(workspace, platform, normalizedChannel, source.Hash, targetUtc));
                var channels = AccountConnections.GetPages("YouTube", workspace);
                var channel = channels.FirstOrDefault(c => c.ChannelId == normalizedChannel);
                // The channel must be among the connected YouTube pages and be marked Sellable.
                // Otherwise the user is asked to confirm access first.
                if (channel == null || !channel.Sellable) return "Confirm account access for the selected YouTube channel before checking delivery.";
                // VerifyUploadAsync is reached only when the stored result matches the request,
                // because && stops early. Both checks must pass to report that the schedule is
                // already verified.
                var stored = AccountConnectionService.ReadUploadResult(workspace, normalizedChannel, source.Hash); if (MainWindow.ConfirmedSyncYouTube(stored, request) && await new YouTubeClient().VerifyUploadAsync(stored, token)) return "Scheduled · Command Center already verified the YouTube schedule.";
                // A pending upload blocks every later path. The recoverable flag only chooses
                // which of the two messages is shown.
                if (AccountConnections.HasPendingUpload(workspace, normalizedChannel, source.Hash)) return AccountConnections.IsRecoverablePendingUpload(workspace, normalizedChannel, source.Hash) ? "Interrupted or review · YouTube needs a targeted forensic review before Studio can start." : "YouTube is still awaiting completion before it will allow another schedule.";
                // Candidates are tried in turn. The first one whose RecordRemote call does not
                // throw ends the method as published, and any exception is swallowed so that the
                // next candidate is tried.
                foreach (var candidate in new YouTubeClient().PublicVideoCandidates(Videos, channel, source, targetUtc, channels)) try { AutomaticMatchVerification.RecordRemote(workspace, "CommandCenterSyncDelivery", new PublishingAccountTarget { Platform = "YouTube", AccountId = normalizedChannel, AccountName = channel.Name }, candidate.Video, true, channel.ChannelId); return "Published · Command Center verified the YouTube time by video ID."; }
                catch { }
                var copy = NativeMediaGroups.CandidatesBySourceId(workspace, source.Id).SelectMany(group => group).FirstOrDefault(candidate => NativeMediaGroups.SameDestination(candidate, "YouTube", normalizedChannel));
                // A copy counts only if its account Id matches a connected page whose ChannelId
                // equals the normalized channel by ordinal comparison.
                var copyPage = copy == null ? null : channels.FirstOrDefault(row => row.Id == copy.AccountId && string.Equals(row.ChannelId, normalizedChannel, StringComparison.Ordinal));
                // With no identifiable copy, the message depends on whether the authorization
                // status is "active". Both messages end with the promise not to submit a second
                // copy.
                if (copyPage == null) { var auth = AccountConnections.AuthorizationStatus("YouTube", workspace); return (auth == "active" ? "YouTube shows the channel as connected, but it did not expose a public API ID for its latest uploads. Midnight will retry this public check." : "Midnight could not verify YouTube access: " + MainWindow.ProviderStatus(auth)) + " It will not submit a second copy until it can identify this one."; }
                // Here RecordRemote gets false where the candidate path passed true. An unverified
                // exception's message becomes the returned status; otherwise the media ID counts
                // as confirmed but the public time is still pending.
                try { AutomaticMatchVerification.RecordRemote(workspace, "ScheduledDeliverySourceCopy", new PublishingAccountTarget { Platform = "YouTube", AccountId = normalizedChannel, AccountName = copyPage.Name }, copy.Media, false, copyPage.ChannelId); } catch (PlatformDeliveryUnverifiedException ex) { return ex.Message; } return "YouTube confirmed this exact media ID. Midnight will verify public schedule time after its scheduled time."; }
            if (platform == "Facebook")
            {
                // Unlike the YouTube branch, the Page id is used as given and is only checked for
                // being blank or whitespace.
                var pageId = accountId ?? ""; if (string.IsNullOrWhiteSpace(pageId)) return "The Facebook Page identifier is missing or invalid. Reconnect Facebook and review this destination.";
                // The saved job must match on every field: not publish-now, a video id, the source
                // hash and length, the rebuilt caption, the trimmed title, the target time, and
                // the state "Scheduled". Any mismatch means no exact schedule exists.
                var job = FacebookJournal().GetForDispatch(workspace, pageId, source.Hash); if (job == null || job.PublishNow || string.IsNullOrWhiteSpace(job.VideoId) || job.SourceHash != source.Hash || job.SourceLength != source.Length || job.Caption != MainWindow.StudioCaption(source, false, "Facebook") || job.Title != (source.Title ?? "").Trim() || job.TargetUtc != targetUtc || job.State != "Scheduled") return "Command Center has no exact saved Facebook schedule for this destination, source and time.";
                RemoteFacebookResult remote;
                // Marks the job interrupted, with the exception's RetryAfter, before rethrowing so
                // the caller still sees the failure.
                try { remote = await new FacebookClient().FindScheduledAsync(workspace, pageId, job.VideoId, token); } catch (PlatformDeliveryUnverifiedException ex) { FacebookJournal().MarkInterrupted(workspace, pageId, job.VideoId, ex.Message, ex.RetryAfter); throw; }
                // A null result means Facebook no longer lists the video, so the job is tombstoned
                // and a final status is returned.
                if (remote == null) { FacebookJournal().Tombstone(workspace, pageId, job.VideoId, "Facebook no longer reports this exact scheduled video for the selected Page."); return "Command Center checked Facebook and saved that this video is no longer scheduled."; }
                // The observation time is captured once and reused for the outcome and the batch.
                // The manifest is normalized first and must then be a regular file.
                var observed = DateTime.UtcNow; NativeMediaGroups.NormalizeManifest(workspace); if (!NativeMediaGroups.ManifestRegularFile(NativeMediaGroups.Manifest(workspace))) return "Upload the exact file to Facebook before saving the group destination.";
                // Binds the source to the Facebook destination, then records the outcome with the
                // normalized hash and the manifest proof.
                MediaGroup group; NativeMediaGroups.Bind(workspace, source, "Facebook", pageId, job.VideoId, job.Title, job.TargetUtc, out group); FacebookJournal().MarkOutcome(workspace, pageId, job.VideoId, NativeMediaGroups.Normalize(source.Hash), "", "Facebook confirmed the Command Center schedule for this file.", observed, NativeMediaGroups.ManifestProof(workspace));
                // Observations are saved only when the current Meta identity is this Page. The
                // batch holds one item, hence Complete = false. A failed save still reports the
                // schedule as confirmed but asks for a calendar refresh.
                var page = Meta().GetIdentity(workspace); if (page != null && page.PageId == pageId) try { NativeScheduleObservations.Save(new NativeScheduleBatch { WorkspaceId = workspace, Platform = "Facebook", AccountId = page.PageId, AccountName = page.Name, ObservedUtc = observed, Provenance = "platform-api", Complete = false, Items = new List<NativeScheduledItem> { remote.ToNative() } }); } catch { return "Scheduled · Facebook confirmed the time. The calendar needs a refresh."; }
                return "Scheduled · Facebook confirmed the release time.";
            }
            throw new PlatformBridgeUnavailableException(platform, "Midnight cannot independently confirm this platform.");
        }
    }
}
