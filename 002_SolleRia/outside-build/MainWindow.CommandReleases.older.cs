/*
 * Sends or re-checks one video's release to one or two platforms at a target time.
 * RunCommandRelease keeps a CommandReleaseDestination per workspace, video hash and platform in
 * CommandDeliveries, reserves each target, and hands the still-open platforms to
 * RunCommandPostWork in recovery mode. RunCommandPostWork stops and waits for the previous
 * operation, prepares the engine and media, and runs a bounded send loop that can rebuild a
 * platform copy after a protocol failure. For a recovery row it then inspects native outcomes and
 * writes verified scheduled posts into the snapshot. The shared runId, cancellationSource and
 * operation decide which run is current.
 */
using System;
using System.Net.Http;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Media = System.Windows.Media;

namespace SolleRia {
public partial class MainWindow : Window {
    /// <summary>
    /// The local target's ticks are relabelled as UTC without conversion; RunCommandPostWork
    /// relabels requested the same way when it looks for the rollback row, so the two tick values
    /// compare equal.
    /// </summary>
    async Task RunCommandRelease(Video video, DateTime targetLocal, IEnumerable<string> platforms) {
        DateTime utc = new DateTime(targetLocal.Ticks, DateTimeKind.Utc);
        // Groups the platforms that still need a send by video hash; every key here is video.Hash,
        // so at most one batch is sent.
        var missingByHash = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (string platform in platforms) {
            string key = ReleaseKey(video.Hash, platform);
            // The receipt for this workspace whose ReleaseKey of hash and platform matches this
            // platform, if any.
            CommandReleaseDestination row = CommandDeliveries.FirstOrDefault(existing =>
                existing.WorkspaceId == Wid && ReleaseKey(existing.SourceHash, existing.Platform) == key);
            // Skip only a resolved receipt for this exact target/scope.
            // A differing reservation is stale and may identify the replacement.
            if (row != null && row.Finished && row.TargetUtcTicks == utc.Ticks) continue;
            // Every receipt for this video in the workspace, across platforms, used by the
            // stale-attempt and same-time checks below.
            List<CommandReleaseDestination> sameMedia = CommandDeliveries.Where(existing =>
                existing.WorkspaceId == Wid &&
                existing.SourceHash.Equals(video.Hash, StringComparison.OrdinalIgnoreCase)).ToList();
            // A different target time is a deliberate new time. Free only this
            // platform's ambiguous prior attempt so the fresh target is not
            // blocked by its old receipt.
            CommandReleaseDestination prior = sameMedia.FirstOrDefault(existing =>
                ReleaseKey(existing.SourceHash, existing.Platform) == key && !existing.Finished && existing.TargetUtcTicks != utc.Ticks);
            // Removing the stale attempt also drops its reservation token from released, so the
            // reservation for the new time starts fresh.
            if (prior != null) {
                released.Remove(prior.ReservationToken);
                CommandDeliveries.Remove(prior);
            }
            // An unfinished command for another platform of the same video at the same instant
            // blocks this platform, which is skipped with a progress message.
            if (sameMedia.Any(existing => ReleaseKey(existing.SourceHash, existing.Platform) != key &&
                existing.TargetUtcTicks == utc.Ticks && !existing.Finished)) {
                SetProgress(null, Localization.DisplayPlatform(platform) + " already has another unresolved command at this exact time. Wait for its receipt before retrying.");
                continue;
            }
            if (row == null) {
                row = new CommandReleaseDestination { SourceHash = video.Hash, Platform = platform };
                CommandDeliveries.Add(row);
            }
            // All fields are rewritten even on a reused row, so a receipt for an earlier time now
            // carries the new target, reservation and a Scheduled result.
            row.WorkspaceId = Wid;
            row.SourceHash = video.Hash;
            row.VideoId = video.Id;
            row.Platform = platform;
            row.TargetUtcTicks = utc.Ticks;
            row.ReservationToken = ReleaseReservation(video, utc, platform);
            SetReleaseResult(row, "Scheduled", "Waiting for the exact platform result.");
            if (!missingByHash.ContainsKey(video.Hash)) missingByHash[video.Hash] = new List<string>();
            missingByHash[video.Hash].Add(platform);
        }
        // Passing the target time makes RunCommandPostWork treat the batch as automatic, and
        // recoveryOnly lets it find the receipt just written as its rollback row.
        foreach (var entry in missingByHash) await RunCommandPostWork(video, targetLocal, entry.Value.ToArray(), true);
        ShowCommandReleaseRecovery(video.Hash + ":release");
    }

    /// <summary>
    /// requested set means an automatic command. A null single means a manual post whose media the
    /// engine picks. selectedSources may map a video hash to another source hash.
    /// </summary>
    async Task RunCommandPostWork(Video single, DateTime? requested, string[] platforms,
            bool recoveryOnly, IDictionary<string, string> selectedSources = null) {
        AppState snapshot = null;
        // The runId before this run claims a new one; it is later passed to
        // TryAdmitDueCalendarPosts.
        int pausedRunId = runId;
        SetBusy(true);
        bool automatic = requested.HasValue;
        // A sorted, comma-joined platform list: TikTok with Instagram gives "Instagram,TikTok" in
        // either order. Aggregate without a seed throws on an empty array, so at least one
        // platform is needed, and this happens before the try.
        string comparableScope = platforms.OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Aggregate((left, right) => left + "," + right);
        // Only automatic recovery calls get a rollback row: same workspace and video hash, the
        // same relabelled UTC target, and one of the given platforms.
        CommandReleaseDestination rollbackRow = automatic
            ? CommandDeliveries.FirstOrDefault(row => recoveryOnly &&
                row.WorkspaceId == Wid && row.SourceHash.Equals(single.Hash, StringComparison.OrdinalIgnoreCase) &&
                row.TargetUtcTicks == new DateTime(requested.Value.Ticks, DateTimeKind.Utc).Ticks &&
                platforms.Contains(row.Platform, StringComparer.OrdinalIgnoreCase))
            : null;
        List<string> rollbackRecovered = null;
        var rollbackSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int operationRun = 0;
        bool commandFingerprint = false;
        // Path of the current retry copy; it stays null until a protocol failure makes the loop
        // build one.
        string copy = null;
        bool requependsCopy = false;
        try {
        // A pending reply stops the command; the throw reaches the general handler below like any
        // other failure.
        if (replyBusy) throw new InvalidOperationException("Please wait for Frame's current reply");
        retryTimer.Stop();
        // A manual command may remain visible after its saga has gone. Golden
        // discards stale work; actionable distinct candidates are settled below.
        cancellationSource.Cancel();
        Task previous = operation;
        cancellationSource = new CancellationTokenSource();
        CancellationToken token = cancellationSource.Token;
        // The clock at the start of this run; finishing is set while the last step verifies the post.
        DateTime physicalNow = DateTime.Now, physicalCurrentTime = physicalNow; bool finishing = false;
        string dualRollbackMessage = "Only one of the two platforms confirmed its receipt. Review both posts before trying again.";
        // The run works on this snapshot; later ReferenceEquals(state, snapshot) checks decide
        // whether the visible state is refreshed.
        snapshot = CommandPlanningSnapshot();
        Scope = ProviderScope.Normalize(Scope);
        // Claiming a new runId makes every older run's stale() check true.
        operationRun = ++runId;
        // A designated call has posted, but its allowed cloud observation must
        // not become a future .NET decode. It is byte-bounded and limited to a
        // handful of inspections: never an audit for another activation.
        bool silentRetry = automatic && single != null;
        // Automatic attempts start at the rollback row's Checks plus one, clamped to 1..6: Checks
        // 3 gives 4 and Checks 9 gives 6. Manual commands start at 0.
        int attempt = automatic ? Math.Min(6, Math.Max(1, (rollbackRow != null ? rollbackRow.Checks : 0) + 1)) : 0;
        if (requested.HasValue) SetProgress(0, silentRetry ? "Checking the initial result…" :
            (platforms.Length == 1 ? "Preparing the exact " + Localization.DisplayPlatform(platforms[0]) + " send…" : "Preparing the exact two-platform command…"));
        // Queue, replies, UI polling, and the engine each own a stable task.
        // Raising a token without joining a cancelable script would be a lie.
        Task cancelPrevious = CancelOperationAsync(previous);
        var wait = new Stopwatch();
        // Polls the previous operation every 75 ms. After 10 seconds the run fails rather than
        // overlapping the old one.
        while (!cancelPrevious.IsCompleted) {
            wait.Start();
            if (!silentRetry) SetStatus(null, "Stopping the previous action…", true);
            await Task.Delay(TimeSpan.FromMilliseconds(75));
            if (wait.ElapsedMilliseconds >= 10000) throw new InvalidOperationException("The previous action did not stop cleanly. Quit MM before retrying so MM can safely reconcile it.");
        }
        CancellationToken busy = cancellationSource.Token;
        // stale() is true once either token is cancelled or a newer run has taken runId; it is
        // checked before costly steps.
        bool stale() => token.IsCancellationRequested || busy.IsCancellationRequested || operationRun != runId;
        // The native snapshot is prepared in the background and awaited before the media worker
        // starts.
        Task<bool> snapshotWork = Task.Run(() => Startup.EnsureNativeSnapshot(token));
        snapshotWork.ContinueWith(ignored => { }, TaskScheduler.Default);
        // A negative BytesReceived reports a missing WebView2 runtime: progress drops to 0 with an
        // install message instead of a byte count.
        DownloadProgress download = progress => SetProgress(progress.BytesReceived < 0 ? 0 :
            progress.Percent, progress.BytesReceived < 0 ? "Please install Microsoft Edge WebView 2 and try again." :
            "Preparing SolleRia… " + BatchPublishingPlanner.ByteLabel(progress.BytesReceived) + " / ~" + snapshot.Settings.WorkerBrowserDownloadMegabytes + " MB");
        StartupProgress preparing = progress => SetProgress(progress.Percent, progress.Label);
        // A command must never settle merely because automatic preparation did
        // not run first.
        await Task.Run(() => Engine.RefreshEligibility(snapshot, token, null, download: download, progress: preparing));
        // Demo mode uses account 0 without opening the picker; otherwise only the first platform's
        // command target drives the picker.
        int account = demo ? 0 : await Task.Run(() => Engine.ShowAccountPicker(snapshot, CommandTargetFor(platforms[0]), token));
        // A manual post with no preselected video first refreshes observations for the chosen
        // account through Serialized.
        if (single == null) Serialized(() => Engine.RefreshObservations(snapshot, new[] { account }, token));
        Video video = single;
        if (video == null && !automatic) {
            video = await Task.Run(() => Engine.MediaForManualPost(snapshot, platforms, token));
        }
        if (video == null) throw new InvalidOperationException("Copy a TikTok or Instagram post first, then press Post it again");
        Video one = video;
        // A mapped source hash must pass BatchPublishingPlanner.Sha or match a library video's
        // hash, otherwise the command stops.
        string sourceHash = selectedSources != null && selectedSources.ContainsKey(one.Hash)
            ? selectedSources[one.Hash] : one.Hash;
        if (!BatchPublishingPlanner.Sha(sourceHash) && !snapshot.Library.Any(v => v.Hash.Equals(sourceHash, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Please reverify the exact chosen Calendar source");
        // A manual post with no preselected video is sent at physicalNow. Otherwise requested is
        // reread as Unspecified. With no requested time, the latest matching scheduled local time
        // is used, or physicalNow when there is none.
        DateTime? scheduled = single == null ? physicalNow :
            (requested.HasValue ? new DateTime(requested.Value.Ticks, DateTimeKind.Unspecified) :
            snapshot.Accounts.SelectMany(a => a.Scheduled)
                .Where(p => p.Sha256 == video.Hash && platforms.Contains(p.Platform) && p.State == "scheduled")
                .Select(p => p.LocalTime).DefaultIfEmpty(physicalNow).Max());
        // For a preselected video, an existing post within as many minutes of the chosen time as
        // there are platforms counts as done. For example, with two platforms a post 90 seconds
        // away matches. The snapshot is then narrowed to that video and post, and nothing is sent.
        if (single != null) {
            var existing = snapshot.Accounts.SelectMany(a => a.Scheduled)
                .Where(p => p.Sha256 == single.Hash &&
                    platforms.Contains(p.Platform, StringComparer.OrdinalIgnoreCase))
                .OrderBy(p => p.LocalTime).FirstOrDefault();
            if (existing != null && (!scheduled.HasValue ||
                Math.Abs((existing.LocalTime - scheduled.Value).TotalMinutes) <= platforms.Length)) {
                snapshot.Library.Clear();
                snapshot.Library.Add(video);
                snapshot.Posts.Clear();
                snapshot.Posts.Add(existing);
                if (ReferenceEquals(state, snapshot)) Refresh();
                SetProgress(100, existing.State == "scheduled" ? "Already scheduled in MM for " + existing.LocalTime.ToString("d MMM · h:mm tt") + ". Nothing was repeated." : "Already confirmed in MM. Nothing was repeated.");
                ShowModifyImportedPostsNotice();
                return;
            }
        }
        // A silent retry works with only this one video in the library.
        if (silentRetry) {
            snapshot.Library.Clear();
            snapshot.Library.Add(one);
        }
        Worker = snapshot;
        if (requested.HasValue) SetProgress(12, "Preparing the trusted post…");
        await snapshotWork;
        if (stale()) return;
        // A video needing review, or one removed from the library outside a silent retry, ends the
        // run quietly through the OperationCanceledException handler.
        if (one.NeedsReview || (one.RemovedFromLibrary && !silentRetry)) throw new OperationCanceledException();
        // A bounded retry may inspect its already-posted receipt only. Even a
        // source that has been reverified/quarantined must not start FFprobe,
        // re-encode, or directly release a platform account over Queue “Back”.
        // A cold snapshot is identity/hash checked below without hash/remux/encode.
        var startup = new ProgressState();
        // Startup progress maps 0..1 onto 6..88 percent until startup.Done is set.
        Task runUi = Native.TrackProgress(startup, value => SetProgress(6 + 82 * value,
            "Loading media worker…"), () => false, () => finishing, token);
        bool provisioned = true;
        // Only a fresh command provisions the local upload worker; if provisioning reports false
        // the run ends here.
        if (!silentRetry && rollbackRow == null)
            provisioned = await Task.Run(() => Engine.EnsureLocalUploadWorker(snapshot, token, download, preparing));
        startup.Done = true;
        await runUi;
        if (!provisioned) return;

        if (requested.HasValue) SetProgress(91, "Preparing near-lossless media…");
        // A retry after remote writes may already have a verified immutable
        // platform copy. Reuse it only for native-only verification; never
        // rebuild the controlled source or let platform cleanup delete it.
        platformCopyPaths platformCopies = silentRetry || rollbackRow != null
            ? Engine.DiscoverPlatformCopies(one, platforms)
            : new platformCopyPaths();
        // Retries and recovery rows first look up existing platform copies; a fresh command starts
        // with an empty set and prepares media through UploadPrepare.
        string source = one.Path;
        // The settled source copy is preserved. TikTok copies input bytes only;
        // Instagram MVP used C# remux-only despite its historical member name.
        if (!silentRetry && rollbackRow == null) await Task.Run(() => Engine.UploadPrepare(one, platforms, platformCopies));
        else if (silentRetry && platformCopies.Platforms.Any(p => string.Equals(p, "TikTok", StringComparison.OrdinalIgnoreCase))) {
            // A silent retry that includes TikTok may only send from an exact TikTok copy;
            // otherwise it stops here, and with one, source switches to that copy's path.
            if (!platformCopies.TikTokExact) throw new InvalidOperationException("TikTok already has an unrecoverable native state. MM stopped rather than choosing processed media by how a filename looks.");
            source = platformCopies.TikTokPath;
        }
        if (!requested.HasValue && (!silentRetry || platformCopies.TikTokExact)) SetProgress(34, "Checking source media…");
        string fingerprintSource = source;
        string label = platforms.Length == 1 ? Localization.DisplayPlatform(platforms[0]) : "TikTok & Instagram";
        // True when BatchPublishingPlanner.Find knows the scope-and-time text, with time taken
        // from requested or the file's modified ticks. It switches the retry reserve to AutoPolicy
        // and changes the final audit text.
        commandFingerprint = BatchPublishingPlanner.Find(Localization.UiText(
            "Debug E2E Exact Calendar scope " + comparableScope + " at " +
            (requested ?? new DateTime(one.ModifiedTicks)).Ticks, "Debug E2E 精确日历 平台 范围 " +
            comparableScope + " 时间 " + (requested ?? new DateTime(one.ModifiedTicks)).Ticks)) != null;
        string finalCopyPath = Logger.GeneratedPreview(one.DisplayName, label, one.Duration);
        // The retry reserve plus the platform count: reserve 3 with two platforms lets attempts 0
        // to 5 run, and attempt 6 throws.
        int attemptCap = (commandFingerprint ? AutoPolicy.WorkerRetryReserve
            : snapshot.Settings.WorkerRetryReserve) + platforms.Length;
        try {
        // The send loop runs only for non-silent commands. A silent retry goes straight to cleanup
        // and returns, unless it has a rollback row to inspect.
        for (; !silentRetry; attempt++) {
            if (stale()) return;
            if (attempt > attemptCap) throw new InvalidOperationException("Worker retry budget exhausted");
            // The source is hashed before each send so a change made while sending can be detected
            // afterwards.
            string fingerprint = Native.ComputeSha256(fingerprintSource);
            List<BundledFfmpeg.Candidate> plan = await Task.Run(() => Engine.BundledFfmpegCandidates());
            WorkerResult result;
            // Two platforms go through Engine.Upload, where stage N maps to 34 + 25·(N−1) percent,
            // so stage 2 shows 59%. One platform goes through UploadSingle with the platform
            // copies.
            if (platforms.Length > 1) {
                Task<WorkerResult> worker = Task.Run(() => Engine.Upload(snapshot,
                    one, scheduled.Value, platforms, stage => Dispatcher.BeginInvoke(new Action(() => SetProgress(34 + 25 * (stage - 1),
                        "Sending “" + one.DisplayName + "” with ffmpeg " + plan[stage - 1].Version + " (" + plan[stage - 1].Role + ")…"))), token,
                    cap => Dispatcher.BeginInvoke(new Action(() => SetProgress((double)cap.FramesEncoded * 25d / Math.Max(1, one.Duration.TotalSeconds * 25d),
                        Localization.Progress(cap), () => clickableProgress = cap)))));
                result = await worker;
            } else {
                Task<WorkerResult> worker = Task.Run(() => Engine.UploadSingle(snapshot, one, scheduled.Value,
                    platforms[0], token, null, null, stage => Dispatcher.BeginInvoke(new Action(() => SetProgress(34 + 25 * (stage - 1),
                        "Sending “" + one.DisplayName + "” through the media worker…"))), platformCopies,
                    (value, status) => Dispatcher.BeginInvoke(new Action(() => SetProgress(34 + 25 * value, status ==
                        "Sending the file to the platform…" ? SendingMedia(one.DisplayName, label) : Localization.UiText(status, "正在将媒体传送至平台"))))));
                result = await worker;
            }
            // A handoff is a success that also carries a typed failure. It skips the
            // unchanged-file check; otherwise a source whose hash changed during the send aborts.
            bool handoff = result.Ok && result.KnownTypedFailure;
            if (!handoff && fingerprint != Native.ComputeSha256(fingerprintSource))
                throw new InvalidOperationException("The file changed while MM was preparing it. Nothing was sent; Scan again, then repost.");
            // A send that needs a restart installs the pending native snapshot and closes the
            // window with restartAfterStop set. If installing fails, the user is asked to close
            // other windows first.
            if (result.RequiresRestart) {
                if (!Native.InstallPendingNativeSnapshot()) {
                    throw new InvalidOperationException("A verified WebView update is waiting. Quit any window that still says SolleRia, then press Post once more.");
                }
                MessageBox.Show("Microsoft Edge WebView was updated. MM will restart now and send automatically.", "Restart required", MessageBoxButton.OK, MessageBoxImage.Information);
                restartAfterStop = true;
                Close();
                return;
            }
            // A mutable source proven unchanged before direct release needs no
            // private TikTok/Instagram copy and no delayed native insertion.
            if (!result.Ok && platformCopies.TikTokExact && !platformCopies.HasInstagram && !platformCopies.ActiveInstagram && !result.ProtocolFailure)
                attempt = attemptCap;
            snapshot.Worker = result;
            // The worker message is stored on the library video with the cleaned hash; First
            // throws if no video matches.
            snapshot.Library.First(v => v.Hash == BatchPublishingPlanner.CleanSha(one.Hash)).LastWorkerDiagnostic = result.WorkerMessage;
            snapshot.Save();
            if (result.Ok) {
                // After a retry, the worker must report the exact copy path this run created, and
                // its SHA-256 must match, before that platform copy is recorded.
                if (copy != null) {
                    string expectedCopyPath = copy;
                    if (result.RetainedCopyPath != expectedCopyPath) throw new InvalidOperationException("A retained platform copy did not use MM's exact app-owned location.");
                    string expectedSha = Native.ComputeSha256(expectedCopyPath);
                    if (!string.Equals(expectedSha, result.RetainedCopySha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("A retained platform copy could not be verified; MM will not mark that platform safe yet.");
                    platformCopies.SetSingle(platforms[0], expectedCopyPath, platforms[0].Equals("Instagram", StringComparison.OrdinalIgnoreCase));
                }
                if (!String.IsNullOrEmpty(result.VerificationMessage)) SetProgress(94, result.VerificationMessage);
                if (handoff) Queued(label);
                break;
            }
            // A typed failure or any non-protocol failure ends the loop; only a protocol failure
            // leads to a fresh copy and another pass.
            if (result.KnownTypedFailure) break;
            bool upload = result.ProtocolFailure;
            if (!result.ProtocolFailure) {
                if (handoff) Queued(label);
                break;
            }
            // Each retry copy gets a unique temp name carrying the next attempt number.
            copy = Paths.SystemTemp("retry-reencoded-" + (attempt + 1) + "-" + Guid.NewGuid().ToString("N") + ".mov");
            var retryProgress = new ProgressState();
            // Retry progress maps 0..1 onto 20..55 percent.
            Task retry = Native.TrackProgress(retryProgress, value => Dispatcher.BeginInvoke(new Action(() => SetProgress(
                20 + 35 * value, "Creating a fresh platform copy…"))), () => false, () => finishing, token);
            string releaseReason = upload ? "Platform can not finish the upload" : "Fresh platform copy required";
            // Active platform copies that are not exact are released before rebuilding; exact or
            // inactive ones are passed as null. label.Split(' ')[0] gives "TikTok" for the
            // two-platform label.
            await Task.Run(() => Engine.ReleasePlatformCopy(snapshot, one, label.Split(' ')[0],
                platformCopies.TikTokExact || !platformCopies.ActiveTikTok ? null : platformCopies.TikTokPath,
                platformCopies.InstagramExact || !platformCopies.ActiveInstagram ? null : platformCopies.InstagramPath,
                releaseReason, token));
            await Task.Run(() => Engine.CreateRetryPlatformCopy(snapshot, one, copy, token, attempt + 1, upload, label.Split(' ')[0], retryProgress));
            retryProgress.Done = true;
            await retry;
            // Once a retry copy exists, the final cleanup saves the snapshot again through
            // Serialized.
            requependsCopy = true;
            if (handoff) Queued(label);
            source = copy;
        }}
        finally {
            // Cleanup runs only for sends that went through the loop, and only when a retry copy
            // or platform copies exist.
            if (!silentRetry) {
                // The controlled source is intentionally retained, including
                // any platform copy that is still being verified. Delayed
                // native handoff may read those copies after an early UI
                // failure.
                if (copy != null || (platformCopies.Platforms.Length > 0)) {
                    await Task.Run(() => Engine.CleanupRetainedCopies(platformCopies, copy));
                }
            }
        }
        // A silent retry without a rollback row ends here, right after the cleanup above.
        if (silentRetry && rollbackRow == null) return;
        // After saving, the final copy entry is marked replaced or posted, unless this is a
        // single-platform future post already stored as scheduled.
        await Task.Run(() => Engine.Save(snapshot));
        // A future time is durable and verified in MM before it may return
        // beside the exact copy/time/title/comment actions.
        if (single != null && platforms.Length == 1 && scheduled > physicalNow &&
            snapshot.Posts.Any(p => p.Sha256 == single.Hash &&
                p.Platform.Equals(platforms[0], StringComparison.OrdinalIgnoreCase) &&
                p.State == "scheduled")) { }
        else Logger.TransitionCopy(finalCopyPath, copy != null ? "replaced" : "posted");
        // Native commands wait only for a persistent typed outcome. Release
        // the temporary burst pipe instead of stranding an answered request
        // until its long receive timeout.
        if (platforms.Any(p => String.Equals(p, "TikTok", StringComparison.OrdinalIgnoreCase))) Native.ApplyEntityReview();
        // A preselected video reports its end state by whether the chosen time is still in the
        // future.
        if (single != null) SetProgress(100, scheduled > physicalNow ?
            "MM has the automatic platform send. Its exact saved title will be verified later, or press Modify on the item to confirm it now."
            : "Posted. Its exact title, date, and time come from MM’s platform record.");
        // Counts outcomes settled during recovery, attributed to the surface that reported them.
        int updatedSettlements = 0;
        if (rollbackRow != null) {
            rollbackRecovered = new List<string>();
            // Which positions are queued depends on requested; rollbackSeen skips a hash and
            // position pair already inspected in this run.
            var queue = new Queue<string>(requested.HasValue ? new[] { Native.LeadPos } : new[] { Native.LeadPos, Native.ComboPos });
            while (queue.Count > 0) {
                string position = queue.Dequeue();
                if (!rollbackSeen.Add(single.Hash + "|" + position.ToLowerInvariant())) continue;
                OperationResult outcome;
                // An exception from the inspection is shadow-logged with the dual-platform
                // message, and the position stays unsettled.
                try { outcome = Native.InspectPostOutcome(5000, position, single, scheduled.Value); }
                catch (Exception ex) { Shadow(dualRollbackMessage + " " + ex.Message); continue; }
                // Missing, failed-closed, absent or ambiguous outcomes are not settled; they only
                // leave a shadow note naming the position.
                if (outcome == null || outcome.FailedClosed || outcome.NotObservedAbsent || outcome.Ambiguous) {
                    Shadow(dualRollbackMessage + " An unverified scheduled send remains on " + position + ".");
                    continue;
                }
                bool legacy = string.Equals(outcome.Surface, "instagram", StringComparison.OrdinalIgnoreCase) &&
                    outcome.InitialScreenshotPath != null && outcome.PostCommandScreenshotPath != null;
                // Because this is exactly two bound platforms, an unrelated
                // native entry here is a failed close, not an accepted outcome.
                bool accepted = outcome.Action == "Shared" || outcome.Action == "Scheduled" ||
                    outcome.VerificationState == "VerifiedScheduledSurface" ||
                    (outcome.NativeScheduleResult == NativeScheduleVerification.Scheduled &&
                    outcome.Surface == "tiktok" && outcome.ScheduledTime > physicalCurrentTime && legacy);
                // Only an accepted outcome is counted: a Shared or Scheduled action or a
                // VerifiedScheduledSurface state, plus a narrow native-schedule case. Anything
                // else is shadow-logged and skipped.
                if (!accepted) {
                    Shadow(dualRollbackMessage);
                    continue;
                }
                // The count is attributed to the platform that really succeeded
                // rather than to the operation's display label.
                updatedSettlements += 1;
                rollbackRecovered.Add(outcome.Surface);
                bool instagram = "Instagram".Equals(outcome.Surface, StringComparison.OrdinalIgnoreCase);
                ReviewSource reviewSource = CalendarNativeReview.ForTikTok(one.Hash, outcome);
                ReviewFingerprint identity = instagram ? outcome.InstagramFingerprint : new ReviewFingerprint();
                // An observation is queued when ForTikTok gave a review source or the fingerprint
                // carries no file hash. Otherwise the run fails, unless the demo's UI-test adapter
                // produced the checksum.
                if (reviewSource != null || identity.FileSha256 == null) Worker.PendingDestinationObservations.Add(new CalendarDestinationObservation { VideoHash = one.Hash, DisplayName = one.DisplayName, Platform = outcome.Surface,
                    Account = Localization.UiText("Confirmed destination", "已确认的目标"), ScheduledLocal = outcome.ScheduledTime, ScheduledUtc = DateTime.MaxValue, PostId = reviewSource?.PostId, Permalink = reviewSource?.OpaquePermalink, ParserProfileId = outcome.ParserProfileId, ObservationKey = outcome.ObservationKey, MediaShape = outcome.MediaShape, Stage = outcome.Stage, Resolution = outcome.Resolution, SourceSha = identity.FileSha256, ConversionSha = identity.ShareDerivativeSha256, ChosenSha = identity.VisibleCarrierSha256,
                    SourceWidth = identity.SourceWidth, SourceHeight = identity.SourceHeight, SourceFps = identity.SourceFps, SourceBitrate = identity.SourceBitrate,
                    ConversionWidth = identity.ShareDerivativeWidth, ConversionHeight = identity.ShareDerivativeHeight, ConversionFps = identity.ShareDerivativeFps, ConversionBitrate = identity.ShareDerivativeBitrate,
                    ChosenWidth = identity.VisibleCarrierWidth, ChosenHeight = identity.VisibleCarrierHeight, ChosenFps = identity.VisibleCarrierFps, ChosenBitrate = identity.VisibleCarrierBitrate,
                    SourceFileBytes = identity.UploadFileBytes, ConversionFileBytes = identity.RenderedSourceBytes, ChosenFileBytes = identity.VisibleCarrierBytes }); else if (!(demo && outcome.ChecksumSource == "UITestExternalScheduledAdapter")) throw new InvalidOperationException("MM’s native Instagram receipt did not match the exact selected media");
                CalendarSnapshotIdentity settled = accepted
                    ? CalendarNativeReview.SettledTime(scheduled.Value)
                    : new CalendarSnapshotIdentity();
                // Instagram is ready from VerifiedAt. TikTok uses, when the settled time is
                // reliable, the visible observation time, then the compose commit time, then
                // VerifiedAt.
                DateTime readyAt = instagram ? outcome.VerifiedAt : (settled.Reliable
                    ? settled.VisibleObservedAt ?? settled.ComposeCommittedAt ?? outcome.VerifiedAt
                    : outcome.VerifiedAt);
                // Prefers a manually scheduled post for this hash and platform, then any post for
                // them; with neither a new scheduled post is added.
                ScheduledPost row = snapshot.Posts.FirstOrDefault(p =>
                    p.Sha256.Equals(single.Hash, StringComparison.OrdinalIgnoreCase) &&
                    p.Platform.Equals(outcome.Surface, StringComparison.OrdinalIgnoreCase) && p.ManuallyScheduled) ??
                    snapshot.Posts.FirstOrDefault(p => p.Sha256.Equals(single.Hash, StringComparison.OrdinalIgnoreCase) &&
                    p.Platform.Equals(outcome.Surface, StringComparison.OrdinalIgnoreCase));
                if (row != null) {
                    row.AlgorithmicRelease = false; row.ManuallyScheduled = true;
                    row.State = "scheduled"; row.Status = "Scheduled";
                    row.LocalTime = scheduled.Value;
                    row.ScheduledLocalTicks = scheduled.Value.Ticks;
                    row.ScheduledUtcTicks = settled.ScheduledUtc?.Ticks ?? 0;
                    row.ScheduledUtcOffsetTicks = settled.ScheduledUtcOffset?.Ticks ?? 0;
                    if (settled.TimezoneId != null) row.TimezoneId = settled.TimezoneId;
                    if (settled.TimezoneFingerprint != null) row.TimezoneFingerprint = settled.TimezoneFingerprint;
                    row.ScreenshotPath = outcome.PostCommandScreenshotPath;
                    row.PostCommandScreenshotPath = outcome.PostCommandScreenshotPath;
                    row.FinalVerifiedScreenshotPath = outcome.FinalVerifiedScreenshotPath;
                    row.SignedOutcome = outcome.Signature; row.SignatureVerified = outcome.SignatureVerified;
                    row.SecurityDisposition = outcome.SecurityDisposition;
                    row.ChecksumSource = outcome.ChecksumSource; row.EntityRowCount = outcome.EntityRowCount;
                    row.Summary = scheduled.Value.ToString("d MMM · h:mm tt");
                    if (instagram) {
                        row.SourceSha256 = identity.FileSha256;
                        row.ConversionSha256 = identity.ShareDerivativeSha256;
                        row.ChosenSha256 = identity.VisibleCarrierSha256;
                    }
                    // Stays ready for ManualPostTtl after readyAt.
                    row.ReadyUntilUtc = readyAt.Add(AlgorithmicSupply.Defaults.ManualPostTtl);
                } else snapshot.Posts.Add(new ScheduledPost { VideoId = one.Id, Sha256 = one.Hash, Platform = outcome.Surface,
                    LocalTime = scheduled.Value, State = "scheduled", Status = "Scheduled", IsDemo = demo, ManuallyScheduled = true,
                    ReadyUntilUtc = readyAt.Add(AlgorithmicSupply.Defaults.ManualPostTtl),
                    ScheduledLocalTicks = scheduled.Value.Ticks,
                    ScheduledUtcTicks = settled.ScheduledUtc?.Ticks ?? 0,
                    ScheduledUtcOffsetTicks = settled.ScheduledUtcOffset?.Ticks ?? 0,
                    TimezoneId = settled.TimezoneId, TimezoneFingerprint = settled.TimezoneFingerprint,
                    ScreenshotPath = outcome.PostCommandScreenshotPath,
                    PostCommandScreenshotPath = outcome.PostCommandScreenshotPath,
                    FinalVerifiedScreenshotPath = outcome.FinalVerifiedScreenshotPath,
                    SignedOutcome = outcome.Signature, SignatureVerified = outcome.SignatureVerified,
                    SecurityDisposition = outcome.SecurityDisposition,
                    ChecksumSource = outcome.ChecksumSource, EntityRowCount = outcome.EntityRowCount,
                    Summary = scheduled.Value.ToString("d MMM · h:mm tt"),
                    SourceSha256 = instagram ? identity.FileSha256 : null,
                    ConversionSha256 = instagram ? identity.ShareDerivativeSha256 : null,
                    ChosenSha256 = instagram ? identity.VisibleCarrierSha256 : null });
                // The worker result is replaced by an entity summary that carries the verified row
                // count and the scheduled time.
                snapshot.Worker = new WorkerResult {
                    EntityOk = true, EntityChecked = outcome.EntityRowCount,
                    EntitySummary = Engine.SentenceTime(scheduled, "MM verified") };
                ProvenScheduledPostsPrivateBetaProof.RecordVerifiedNativeScheduledBatch(1);
                // finishing tells the progress trackers the last step is verifying. The loop ends
                // after the first accepted outcome, with the snapshot saved.
                finishing = single != null; SetProgress(95, "Verifying the posted title…"); await Task.Run(() => Engine.Save(snapshot)); break;
            }
            finishing = false;
        }
        // The release is marked scheduled only when as many platforms were recovered as were
        // requested; otherwise it asks for a check with the dual message.
        if (rollbackRow != null) {
            rollbackRow.AcceptedPlatforms = string.Join(", ", rollbackRecovered ?? new List<string>());
            SetReleaseResult(rollbackRow, rollbackRecovered == null || rollbackRecovered.Count < platforms.Length ?
                "Check this release" : "Scheduled in MM", rollbackRecovered == null || rollbackRecovered.Count < platforms.Length ?
                dualRollbackMessage : "Both verified platform receipts are recorded.");
            await Task.Run(() => Engine.Save(snapshot));
            ShowCommandReleaseRecovery(rollbackRow.SourceHash + ":" + snapshot.Settings.Scope);
        }
        if (ReferenceEquals(state, snapshot)) Refresh();
        ShowModifyImportedPostsNotice();
        if (single != null && rollbackRow == null) ShowLocalOnlyTimezoneNotice(snapshot, single);
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
            // A login interruption, or a message containing "account session problem", marks the
            // snapshot with SESSION_MISSING and saves it.
            bool accountSessionProblem = ex is AccountLoginInterruptedException ||
                ex.Message.IndexOf("account session problem", StringComparison.OrdinalIgnoreCase) >= 0;
            if (accountSessionProblem && snapshot != null) {
                snapshot.CloudSyncStatus = AccountSessionRecoveryMessage;
                snapshot.CloudSyncCode = "SESSION_MISSING";
                snapshot.Save();
                if (ReferenceEquals(state, snapshot)) Refresh();
            }
            if (rollbackRow != null) {
                SetReleaseResult(rollbackRow, "Check this release",
                    accountSessionProblem ? AccountSessionRecoveryMessage : dualRollbackSettlementNeedsAttentionMessage);
                snapshot.Save();
                ShowCommandReleaseRecovery(rollbackRow.SourceHash + ":" + snapshot.Settings.Scope);
            }
            // Automatic commands report the failure in the progress bar; manual ones get an
            // information dialog.
            if (requested != null) SetProgress(0, WorkerProblemMessage(ex), true);
            // Do not modal-block a queued command. The tray/progress state owns
            // its exact result; old manual commands keep their direct dialog.
            else AppMessageBox.Show(this, ex.Message.StartsWith("A command is already running") ? "A command is already running. Please wait for its current reply." : WorkerProblemMessage(ex), Localization.UiText("Frame", "Frame"), MessageBoxButton.OK, MessageBoxImage.Information);
        } finally {
            // Errors here are swallowed so the closing timer step is still reached.
            try {
                // A run whose snapshot is no longer the app state only clears busy. A recovery run
                // on the live state rebuilds each account's Scheduled list from future scheduled
                // posts that match its route. Other runs refresh visible observations first.
                if (snapshot != null && !ReferenceEquals(state, snapshot)) {
                    SetBusy(false);
                } else if (snapshot != null && rollbackRow != null) {
                    foreach (AccountRecord account in snapshot.Accounts) account.Scheduled = snapshot.Posts
                        .Where(p => String.Equals(p.State, "scheduled", StringComparison.OrdinalIgnoreCase) &&
                            p.LocalTime > physicalCurrentTime)
                        .Where(p => AlgorithmicAdmission.MatchesRoute(p, account))
                        .OrderBy(p => p.LocalTime).ToList();
                    Audit(commandFingerprint ? "Debug E2E Exact Calendar scope " + comparableScope + " finished" : Localization.UiText("Post finished", "发布已完成"));
                    SetBusy(false);
                } else { Serialized(() => Engine.RefreshVisibleObservations(snapshot, snapshot.SelectedAccount, cancellationSource.Token)); SetBusy(false); }
                // After downtime with cloud mutations paused, the policy message is shown only
                // when a sync code is set and the policy says to retry later.
                if (snapshot != null && snapshot.CloudMutationsPaused && snapshot.ServiceDowntimeCount > 0) {
                    string code = snapshot.CloudSyncCode;
                    ServiceDowntimePolicy.Decision decision = ServiceDowntimePolicy.Evaluate(snapshot);
                    if (!String.IsNullOrEmpty(code) && decision.Action == ServiceDowntimePolicy.FailureAction.RetryLater)
                        MessageBox.Show(this, decision.Message, Localization.UiText("Frame", "Frame"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Clears Worker and may admit due calendar posts, passing the runId captured
                // before this run began.
                Worker = null; CommandState(); Serialized(() => { CaptureCalendarBaseline(); AlgorithmicRuntime.TryAdmitDueCalendarPosts(false, false, pausedRunId); });
                // Maintenance runs in the background only for the current, uncancelled run, and
                // its result is applied through Serialized.
                if (snapshot != null) {
                    // A stale or retired command cannot publish over a newer submit.
                    if (operationRun == runId && workerMaintenance && !cancellationSource.IsCancellationRequested)
                        Task.Run(() => {
                            WorkerResult maintenance = Engine.RunWorkerMaintenance(snapshot);
                            Serialized(() => {
                                if (maintenance != null) snapshot.Worker = maintenance;
                                if (ReferenceEquals(state, snapshot)) Refresh();
                            });
                        });
                }
                // Saves the snapshot once more when a retry copy was built for the live state.
                if (requependsCopy && copy != null && ReferenceEquals(state, snapshot))
                    Serialized(() => Engine.Save(snapshot));
            } catch { }
            // Closing the window supersedes native handoff. Normal completion
            // gets a short delayed, relay/file-verified insertion retry before
            // the Workspace clears its UI-state lock.
            if (ReferenceEquals(state, snapshot)) Timer(post ? 4000 : 60000, false);
        }
    }
}
}
