/*
 * Links a published post to its original video and runs the TikTok native replacement review. The
 * first method checks that the workspace, original file and connected account all still match
 * before storing the link, and it reports every failure as a returned message. The review method
 * locks a source, opens an embedded TikTok sign-in, validates the schedule batch, builds a check
 * package and measures eligibility through the replacement policy. It then hands the upload to the
 * replacement coordinator. Afterwards it records durable recovery state, registers the new media,
 * and releases the source lock whenever the review stops early or fails.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Web;
using System.Web.Script.Serialization;
using WinForms = System.Windows.Forms;
namespace SolleRia
{
public partial class MainWindow : Window
{
    private async Task<string> CorrectExactSourceOnRemoteAsync(string workspace, string platform, MetaObservedPost remote, Video original)
    {
        // Returns a message instead of linking unless the app is outside demo mode, the current
        // workspace is the given one, the original belongs to it, and the remote post is on the
        // named platform with an id, an account id and a non-negative view count.
        if (demo || !string.Equals(Wid, workspace, StringComparison.Ordinal) || original == null || !string.Equals(original.WorkspaceId, workspace, StringComparison.Ordinal) || remote == null || !string.Equals(remote.Platform, platform, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(remote.Id) || string.IsNullOrWhiteSpace(remote.AccountId) || remote.Views == null || remote.Views.Value < 0) return "Open the published post and its original video in the same creator workspace.";
        try
        {
            Video expected = CopyReviewSource(original);
            // The file check runs off the UI thread; false means the original no longer matches
            // its recorded hash.
            bool current = await Task.Run(() => CurrentSourceMatches(expected, expected.Hash));
            if (!current) return "The original file changed or is unavailable. Check it in Video Library.";
            // Re-checked after the await, because the selected workspace or the library may have
            // changed while the file was checked; the video must still exist with the same
            // workspace, id and hash.
            if (!string.Equals(Wid, workspace, StringComparison.Ordinal) || !Videos.Any(v => string.Equals(v.WorkspaceId, expected.WorkspaceId, StringComparison.Ordinal) && string.Equals(v.Id, expected.Id, StringComparison.Ordinal) && string.Equals(v.Hash, expected.Hash, StringComparison.Ordinal))) return "The workspace or video changed. Choose the original again.";
            string account = null;
            if (platform == "TikTok")
            {
                TikTokConnectionClient client = TikTokClient();
                TikTokPublishedSnapshot published = client.GetCachedPublished(workspace);
                string proven;
                // The cached snapshot is used when it proves the username and already lists this
                // post with the same account, id and view count; otherwise a fresh read replaces
                // it.
                if (!TikTokPublishedAccountProof.TryGetUsername(published, client.GetIdentity(workspace), DateTime.UtcNow, out proven) || !published.Videos.Any(v => string.Equals(v.AccountId, remote.AccountId, StringComparison.OrdinalIgnoreCase) && string.Equals(v.Id, remote.Id, StringComparison.Ordinal) && v.Views == remote.Views))
                {
                    published = await client.ReadPublishedAsync(workspace, CancellationToken.None, false);
                }
                // Another post-await check: the picker may have switched creators during the read.
                if (!string.Equals(Wid, workspace, StringComparison.Ordinal)) return "The selected creator changed. Open the picker again.";
                // The account is set only when the proof and the post match in the snapshot now
                // held; on any mismatch it stays null and the account check below fails.
                if (TikTokPublishedAccountProof.TryGetUsername(published, client.GetIdentity(workspace), DateTime.UtcNow, out proven) && published.Videos.Any(v => string.Equals(v.AccountId, remote.AccountId, StringComparison.OrdinalIgnoreCase) && string.Equals(v.Id, remote.Id, StringComparison.Ordinal) && v.Views == remote.Views)) account = proven.ToLowerInvariant();
            }
            else if (platform == "Instagram" || platform == "Facebook")
            {
                MetaReadIdentity identity = MetaIdentity();
                // Meta platforms take the account from the connected identity alone: the page id
                // for Facebook, the Instagram id otherwise.
                if (identity != null) account = platform == "Facebook" ? identity.PageId : identity.InstagramId;
            }
            else if (platform == "YouTube")
            {
                YouTubeReadSnapshot saved = AccountConnections.GetCachedYouTubeSnapshot(workspace);
                // A YouTube post counts when its id equals a saved video id or, for ids of six or
                // more characters, ends a saved watch URL; for example id abc123 matches a URL
                // ending in v=abc123.
                if (saved.Identity != null && string.Equals(saved.Identity.WorkspaceId, workspace, StringComparison.Ordinal) && saved.Videos.Any(v => remote.Id == v.Id || (remote.Id.Length >= 6 && v.WatchUrl.EndsWith(remote.Id, StringComparison.Ordinal)))) account = saved.Identity.ChannelId;
            }
            // Platforms not handled above leave account null and stop here. A TikTok username
            // matches in any case, and is linked in lower case.
            if (platform == "TikTok" ? !string.Equals(account, remote.AccountId, StringComparison.OrdinalIgnoreCase) : account != remote.AccountId) return "The connected account changed. Refresh its posts and try again.";
            if (platform == "YouTube")
            {
                // An existing link is accepted only if it already names this same source hash, so
                // relinking the same original is allowed but a different one is refused.
                string existing = NativeMediaGroups.Lookup(workspace, platform, account, remote.Id, null);
                if (existing != null && !string.Equals(existing, "source-sha256:" + expected.Hash, StringComparison.Ordinal)) return "This YouTube post already has a different confirmed link.";
                AppState snapshot = VisualStateSnapshot();
                await Task.Run(() =>
                {
                    // The YouTube link is stored with the source link of the original, then the
                    // state is written.
                    RemoteSourceLinks.LinkOriginal(snapshot, workspace, account, remote.Id, expected.Id);
                    // Up to 20 write attempts, 250 ms apart, while the file is busy; the exception
                    // filter lets the IOException of the twentieth attempt propagate, after at
                    // most 19 waits.
                    for (int attempt = 0; attempt < 20; attempt++)
                    {
                        try { WriteVisualState(snapshot, false); break; }
                        catch (IOException) when (attempt < 19) { Thread.Sleep(250); }
                    }
                });
            }
            else
            {
                NativeMediaGroups.LinkOriginal(workspace, platform, account, remote.Id, expected.Hash);
            }
            // Null tells the caller the link succeeded; the cached board evidence rows are cleared
            // first.
            boardEvidenceRows = null;
            return null;
        }
        catch (Exception exception)
        {
            // Any failure, including one from the link stores, is returned as its message rather
            // than thrown.
            return exception.Message;
        }
    }

    /// <summary>
    /// Fire-and-forget entry point for callers that cannot await; the task it awaits shows its own
    /// failures in message boxes.
    /// </summary>
    public async void ReviewNativeReplacementAsync(Window owner, UnifiedCorrectionAction action, bool stageOnly, Action staged)
    {
        await ReviewTikTokNativeReplacementAsync(owner, action, stageOnly, staged);
    }

    private async Task ReviewTikTokNativeReplacementAsync(Window owner, UnifiedCorrectionAction action, bool stageOnly, Action staged)
    {
        // The workspace is read once, so every later step, callback and saved record targets the
        // creator that was current when the review started.
        string workspace = Wid;
        CancellationTokenSource cancellation = new CancellationTokenSource();
        // Closing the owner window cancels the packaging, preview, read and capabilities calls
        // that take this token.
        owner.Closing += delegate { cancellation.Cancel(); };
        // Identifies this review's durable record in a reloaded batch by platform, account and old
        // remote id.
        Func<NativeScheduleReplacementRecord, bool> sameReview = r => r.Request.Platform == "TikTok" && r.Request.AccountId == action.AccountId && r.Request.OldRemoteId == action.RemoteId;
        try
        {
            Exception signIn = default(Exception);
            Video source = null;
            EmbeddedTikTokSession session = default(EmbeddedTikTokSession);
            bool sourceAttached = false;
            try
            {
                // The source is marked attached only after it is obtained, so a sign-in failure
                // knows whether there is a lock to release.
                source = await NativeReviewStore.EnsureCurrentAsync(this, workspace, action.Platform, action.AccountId, action.RemoteId);
                sourceAttached = true;
                session = await OpenEmbeddedTikTokSignInAsync(owner, workspace, TikTokRequiredScope, "the qualifying 2,500 views in the last 90 days", "Change here");
            }
            catch (Exception error)
            {
                signIn = error;
            }
            if (signIn != null)
            {
                // If releasing the lock fails, the sign-in error is replaced by one telling the
                // user to restart, with the cleanup error as its inner exception.
                if (sourceAttached) try { source.InUse = false; source.Save(); } catch (Exception cleanup) { signIn = new InvalidOperationException("TikTok review stopped, but the source lock could not be released. Restart the app before preparing another copy.", cleanup); }
                // Goes to the outer handler, which stays silent for a cancellation and shows any
                // other error as a warning.
                throw signIn;
            }
            NativeScheduleBatch batch = NativeScheduleStore.Load(workspace);
            NativeScheduleReplacementRecord existing = CurrentNativeReview(batch, action, null);
            // The batch still applies when it is for this workspace and account, the account is 2
            // to 24 letters, digits, dots or underscores, and either a review record exists or a
            // scheduled item has the old remote id and old time; for example creator.name_1 passes
            // the pattern, but a one-character name fails.
            Func<NativeScheduleBatch, bool> currentBatch = b => b.WorkspaceId == workspace && b.AccountId == action.AccountId && Regex.IsMatch(b.AccountId ?? "", "^[A-Za-z0-9._]{2,24}$") && (existing != null || b.Items.Any(v => v.RemoteId == action.RemoteId && v.Status == "Scheduled" && v.ScheduledUtc == action.OldUtc));
            string binding = null;
            // A batch that no longer matches, and validation failures, are collected as a
            // message, not thrown, so they are shown as a warning, the source lock is released
            // and the session is still disposed.
            if (!currentBatch(batch))
            {
                binding = "The Workspace changed during review.";
            }
            string username = action.AccountId;
            // Full replacement validation runs only in solo mode, and only while no earlier
            // problem was found.
            if (solo && binding == null)
                try { ValidateNativeReplacement(batch, action, existing); }
                catch (Exception exception) { binding = exception.Message; }
            if (binding == null)
            {
                try
                {
                    Video linked = source;
                    Func<Video, bool> sameMedia = v => string.Equals(v.WorkspaceId, workspace, StringComparison.Ordinal) && string.Equals(v.Id, linked.Id, StringComparison.Ordinal) && string.Equals(v.Hash, linked.Hash, StringComparison.Ordinal);
                    // Metadata is reused only when a review record exists and both the video pool
                    // and the saved metadata state hold this exact workspace, id and hash; then it
                    // is just verified off the UI thread.
                    bool ready = existing != null && Directory.Exists(Store.DataDirectory) && VideoPool(workspace).Any(sameMedia) && AutoMetadataReviewStore.LoadState(workspace).Any(sameMedia);
                    if (ready) await Task.Run(() => AutoMetadataReviewStore.Verify(source));
                    else
                    {
                        // Otherwise the review source is revised under the native- prefix, and
                        // metadata is prepared now unless the call only stages the copy.
                        AutoMetadataReviewStore.ReviseReviewSource(source, "native-");
                        if (!stageOnly) await PrepareAutoMetadataAsync(new[] { source });
                    }
                }
                catch (Exception exception)
                {
                    binding = exception.Message;
                }
            }
            try
            {
                // Messages collected above stop the review here; the finally block below still
                // hides and disposes the session.
                if (binding != null)
                {
                    System.Windows.MessageBox.Show(owner, binding, "Native replacement", MessageBoxButton.OK, MessageBoxImage.Warning);
                    source.InUse = false;
                    source.Save();
                    return;
                }
                // No session means nothing to upload, so the lock is released without a message.
                if (session == null)
                {
                    source.InUse = false;
                    source.Save();
                    return;
                }
                TikTokConnectionClient publishedClient = session.PublishedClient;
                TikTokNativeReplacementProvider provider = new TikTokNativeReplacementProvider(session.Http, session.Token, session.ProfileRoot, username);
                Func<NativeScheduleReplacementRequest, NativeReplacementSourceBinding> sourceBinding = delegate (NativeScheduleReplacementRequest r)
                {
                    // Returns null, refusing the binding, unless the request names this workspace,
                    // creator, old post and source hash, and the file on disk still matches that
                    // hash.
                    if (r.WorkspaceId != workspace || r.AccountId != username || r.OldRemoteId != action.RemoteId || r.SourceSha256 != source.Hash || !CurrentSourceMatches(source, r.SourceSha256)) return null;
                    return new NativeReplacementSourceBinding { WorkspaceId = workspace, AccountId = username, OldRemoteId = r.OldRemoteId, SourcePath = source.Path, SourceSha256 = source.Hash, VerifiedUtc = DateTime.UtcNow };
                };
                Func<NativeScheduleReplacementRequest, CancellationToken, Task<NativePublishedVideoEvidence>> evidence = async delegate (NativeScheduleReplacementRequest r, CancellationToken ct)
                {
                    if (r.WorkspaceId != workspace || r.AccountId != username) throw new InvalidOperationException("Creator changed before the native check.");
                    TikTokAccountIdentity proofIdentity = publishedClient.GetIdentity(workspace);
                    TikTokPublishedSnapshot published = await publishedClient.ReadPublishedAsync(workspace, ct);
                    List<string> videoIds;
                    // The public video list must prove this exact username, or the evidence call
                    // throws instead of returning unverified ids.
                    if (!TikTokPublishedAccountProof.TryRead(published, proofIdentity, username, DateTime.UtcNow, out videoIds))
                        throw new InvalidOperationException("The connected TikTok public videos do not verify this exact creator username. Reconnect the matching account before preparing a later copy.");
                    return new NativePublishedVideoEvidence { WorkspaceId = workspace, AccountId = username, IdentityVerified = true, ObservedUtc = published.ObservedUtc, VideoIds = videoIds, PublishedTimes = (Dictionary<string, object>[])TikTokPublishedAccountProof.BrowserEvidence(published, proofIdentity, workspace, username, DateTime.UtcNow)["publishedTimes"] };
                };
                // The coordinator is limited to TikTok and gets the provider, the source-binding
                // check and the evidence reader defined above.
                NativeScheduleReplacementCoordinator coordinator = new NativeScheduleReplacementCoordinator(workspace, provider, sourceBinding, new[] { "TikTok" }, evidence);
                string packageDirectory = Path.Combine(Store.DataDirectory, "NativeReplacementReviews", workspace);
                Directory.CreateDirectory(packageDirectory);
                // The name ends in a 17-digit UTC timestamp down to milliseconds, formatted with
                // the invariant culture so the digits never depend on the user's locale.
                string packageName = "native-check-" + username + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".zip";
                FileInfo source2 = await provider.CreateCheckSourcePackageAsync(workspace, Path.Combine(packageDirectory, packageName), source.Path, source.Hash, cancellation.Token);
                // Preview, snapshot, account proof and capabilities are all gathered before the
                // policy, which combines them into one eligibility decision.
                Dictionary<string, object> preview = await provider.PreviewAsync(workspace, source2.FullName, source.Hash, cancellation.Token);
                TikTokPublishedSnapshot snapshot = await publishedClient.ReadPublishedAsync(workspace, cancellation.Token);
                Dictionary<string, object> proof = publishedClient.AccountProof(workspace, cancellation.Token);
                Dictionary<string, object> status = JSON(await session.Session.Call("capabilities", new Dictionary<string, object>(), cancellation.Token), "TikTok did not return its upload boundary.");
                decimal balance;
                int sameDayLimit;
                string reason;
                // The policy reports the estimated balance, same-day slot limit and a reason
                // through out values; an undefined policy ends the review with its deferred
                // reason.
                TikTokNativeReplacementPolicy policy = new TikTokNativeReplacementPolicy(new TikTokCheckSource(preview, source2, source.Hash), snapshot, publishedClient.GetIdentity(workspace), proof, status, null, DateTime.UtcNow, out balance, out sameDayLimit, out reason);
                if (!policy.Defined)
                {
                    throw new InvalidOperationException(policy.DeferredReason);
                }
                Dictionary<string, object> measured = (Dictionary<string, object>)policy.Data["measured"];
                decimal measuredBalance;
                int measuredLimit;
                // The primary check is current when the snapshot is at most two minutes old, so
                // one seen 90 seconds ago passes and one seen three minutes ago is stale; the
                // secondary check is always marked as needing provider proof.
                Dictionary<string, object> verification = new Dictionary<string, object>{ { "primary", (DateTime.UtcNow - snapshot.ObservedUtc).TotalMinutes <= 2 ? "current" : "stale" }, { "secondary", "needs-provider-proof" } };
                // The unboxing casts need aggregateViews stored as UInt64 and the three flags as
                // nullable booleans, or an InvalidCastException ends the review.
                Dictionary<string, object> guarded = TikTokNativeReplacementPolicy.Current(snapshot.Videos, snapshot.ObservedUtc, (UInt64)measured["aggregateViews"], (bool?)policy.Data["guardVerified"], (bool?)policy.Data["quotaVerified"], (bool?)policy.Data["quotaAdjusting"], verification, DateTime.UtcNow, out measuredBalance, out measuredLimit, out reason);
                // A missing or false defined entry stops the review with the deferred reason, or
                // with a default message when none is given.
                if (!guarded.ContainsKey("defined") || !(bool)guarded["defined"])
                    throw new InvalidOperationException(guarded.ContainsKey("deferredReason") ? (string)guarded["deferredReason"] : "The TikTok eligibility measurement is not current.");
                // Both capture hashes are upper-cased, QualifyingViews falls back to 0 when
                // unknown, and NewUtc needs the action's item to be a scheduled item with a time
                // set.
                NativeScheduleReplacementRequest request = new NativeScheduleReplacementRequest
                {
                    Platform = action.Platform,
                    AccountId = username,
                    OldRemoteId = action.RemoteId,
                    SourceLabel = action.Title,
                    SourceSha256 = source.Hash,
                    NewSlotCaptureSha256 = ((Dictionary<string, object>)snapshot.Slots.Data["slots"])["sha256"].ToString().ToUpperInvariant(),
                    HistoryCaptureSha256 = ((Dictionary<string, object>)((Dictionary<string, object>)proof["postsBoundary"])["networkResponse"])["sha256"].ToString().ToUpperInvariant(),
                    ObservedViews = (Decimal)(UInt64)measured["aggregateViews"],
                    QualifyingViews = action.QualifyingViews ?? 0,
                    OldStatus = "Posted",
                    NewCaption = action.Title,
                    NewDescription = action.Description,
                    NewTags = action.Tags,
                    NewUtc = ((NativeScheduledItem)action.Item).ScheduledUtc.Value,
                    OldInputCount = source.OriginalInputCount,
                    OldOutputCount = source.OriginalOutputCount,
                    SourceProvenanceComplete = policy.Evidence.ReplacementRedistribution.SourceProvenanceComplete,
                    NoExternalDuplicateEvidence = policy.Evidence.ReplacementRedistribution.NoExternalDuplicateEvidence,
                    PublishedCaptionMatches = policy.Evidence.ReplacementRedistribution.PublishedCaptionMatches,
                    CurrentPolicyVerified = true,
                    PublishedStillVisible = true,
                    QualifyingCountVerified = true,
                    Reconnect = false,
                    EstimatedBalance = balance,
                    SameDaySlotLimit = sameDayLimit
                };
                // Filled by the upload callback and checked once the coordinator returns.
                NativeScheduleReplacementProof completedProof = null;
                Dictionary<string, object> renderedTreatment = null;
                await coordinator.RunAsync(request, async (r, ct) =>
                {
                    TikTokUploadRecord latest = await provider.UploadAsync(workspace, source2.FullName, source.Hash, action.Platform, username, action.RemoteId, cancellation.Token);
                    completedProof = latest.Sync == null ? null : latest.Sync.Proof;
                    // Null when the upload has no media; the media itself when it carries no audio
                    // treatment; otherwise the treatment applied to it.
                    renderedTreatment = latest.Media == null ? null : (latest.Media.AudioTreatment == null ? latest.Media : latest.Media.AudioTreatment.Apply(latest.Media));
                    return new NativeScheduleReplacementResult(latest.UploadId, latest.DraftId, latest.FinalizedUtc);
                });
                // A durable update is needed when TikTok returned a new remote id, the recovery
                // was ambiguous, or audio treatment was required or already applied but nothing
                // was rendered.
                if (provider.LastReturnedNewRemoteId != null || provider.LastRemoteRecoveryAmbiguous || (renderedTreatment == null && ((bool)action.Item.Data["ReplacementRequiresAudioTreatment"] || (action.Item.Data["AudioTreatment"] != null && (bool)((Dictionary<string, object>)action.Item.Data["AudioTreatment"])["applied"]))))
                {
                    try
                    {
                        // Reloaded so the update starts from the stored batch rather than the copy
                        // read before the upload.
                        batch = NativeScheduleStore.Load(workspace);
                        NativeScheduleReplacementRecord durable = NativeScheduleStore.Replacements(batch).FirstOrDefault(sameReview);
                        if (durable != null && provider.LastReturnedNewRemoteId != null) NativeScheduleStore.SetReplacementRemote(batch, durable.Fingerprint, provider.LastReturnedNewRemoteId);
                        if (durable != null && provider.LastRemoteRecoveryAmbiguous) NativeScheduleStore.SetReplacementStatus(batch, durable.Fingerprint, "remote-recovery-ambiguous", "TikTok returned the replacement, but the returned remote could not be bound to the exact selected schedule slot. Publish evidence has been preserved; inspect the native Schedule before any retry.", DateTime.UtcNow);
                        if (durable != null && renderedTreatment == null && ((bool)action.Item.Data["ReplacementRequiresAudioTreatment"] || (action.Item.Data["AudioTreatment"] != null && (bool)((Dictionary<string, object>)action.Item.Data["AudioTreatment"])["applied"]))) NativeScheduleStore.SetReplacementStatus(batch, durable.Fingerprint, "local-failed", "The recovered app-correction export stopped after TikTok manual publish. Audio correction was not confirmed, so the old media-pair record was not created.", DateTime.UtcNow);
                        // Saved when a record was found or TikTok reported a remote outcome.
                        if (durable != null || provider.LastReturnedNewRemoteId != null || provider.LastRemoteRecoveryAmbiguous) NativeScheduleStore.Save(workspace, batch);
                    }
                    catch (Exception recordError)
                    {
                        // A save failure is rethrown with a warning not to retry, since the upload
                        // may already be live.
                        throw new InvalidOperationException("TikTok may already contain the replacement, but its durable remote/recovery record could not be saved. Do not retry until native Schedule is refreshed.", recordError);
                    }
                }
                // Both the rendered treatment and the sync proof are needed to register the new
                // copy.
                if (renderedTreatment == null || completedProof == null) throw new InvalidOperationException("TikTok manual publish was verified, but the recovered app correction could not be exported for local artifact proof.");
                // The new media points at the check package but keeps the original's hash, with an
                // id built from the upload id.
                Video newMedia = new Video();
                newMedia.WorkspaceId = workspace;
                newMedia.Type = action.Platform;
                newMedia.Caption = action.Title;
                newMedia.Path = source2.FullName;
                newMedia.Hash = source.Hash;
                newMedia.Id = "tiktok-native-" + completedProof.UploadId;
                newMedia.RecoveredAudioTreatment = renderedTreatment;
                AutoMetadataReviewStore.ActivateRenderedReview(source, newMedia, "native-" + completedProof.UploadId);
                // A new record is created from the proof only when none existed before the review.
                SaveNativeReplacementRecord(workspace, existing == null ? CreateNativeReplacementRecord(workspace, action, completedProof) : existing);
                AccountConnectionStore.MarkTikTokSessionAuthoritative(workspace);
                MainWindow.AccountConnectionSnapshot connection = AccountConnections.GetCachedTikTokSnapshot(workspace);
                // A line reporting the verified upload is appended to the cached session lines.
                connection.Session = Enumerable.ToList(Enumerable.Concat(connection.Session, new[] { Lines("TikTok replacement uploaded and verified", TikTokSessionLines(true)) }));
                NativeReviewStore.Consume(source, newMedia, "native-" + completedProof.UploadId);
                // A caller-supplied staged callback takes precedence; otherwise solo mode shows
                // the post-recovery view.
                if (staged != null)
                    staged();
                else if (solo)
                    ShowPostRecovery("Prepared in native Schedule");
            }
            catch (Exception failure)
            {
                string message = failure.Message;
                // Any failure after sign-in releases the source lock before the message is shown.
                source.InUse = false;
                source.Save();
                // For an expired or stopped-after-publish failure on a known review, the stored
                // record's status decides the follow-up advice appended to the message.
                if ((message.Contains("has expired") || message.Contains("stopped after publish")) && existing != null)
                {
                    batch = NativeScheduleStore.Load(workspace);
                    NativeScheduleReplacementRecord durable = NativeScheduleStore.Replacements(batch).First(sameReview);
                    message = durable.Status == "pending-human-publish" || durable.Status == "remote-created" ? message + "\n\nThe creator account remains locked. Publish the side window, then use this same review to record its live URL." : message + "\n\nTikTok may have posted before this required confirmation failed. The creator account remains locked and the durable record is pending. Open this same missed post and use TikTok Review to record if it published, or change that account's approval only after proving nothing posted.";
                }
                else if (message.Contains("human-entered content") || message.Contains("decided not to publish"))
                {
                    // A human cancellation replaces the message entirely, telling the user to keep
                    // the account locked.
                    message = "TikTok did not publish, and no Midnight copy was created.\n\nThis cancellation was not verified as safe to retry yet. Leave this account locked until native Schedule or the creator's TikTok profile shows that the post did not publish. After human review, a later verification pass proves that every provider-tracked draft is empty, nothing is active, the row was not reused, and a fresh current upload identity reached the manual publish boundary before TikTok Review can create another identical copy. Otherwise discard the pending draft in TikTok Studio and keep the local copy pending.";
                }
                System.Windows.MessageBox.Show(owner, message, "Native replacement", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs on every return and failure inside the inner try, so the embedded session
                // is hidden and disposed exactly once.
                if (session != null)
                {
                    await session.HideAsync();
                    session.Dispose();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(owner, exception.Message, "Native replacement", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
}
