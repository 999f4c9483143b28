/*
 * Moves Instagram jobs that the app scheduled locally and has not yet sent to a new time, and
 * builds the list of Instagram correction adapters. Own checks each action's workspace, platform,
 * account, kind and "appjob:" remote id, and returns the operation id. ReadAsync and ApplyAsync
 * both pass the job they find to Observe, which checks again that the job is still unsent and that
 * its source still verifies. ApplyAsync needs both times, a beforeDispatch callback and a passing
 * capacity check before the repository reschedules the job. CapabilityFor returns the capability
 * of the one scoped adapter that claims an action.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia {
    public sealed class InstagramJobUnifiedCorrectionAdapter : IUnifiedCorrectionAdapter, IAppJobCorrectionAdapter, IScopedUnifiedCorrectionAdapter {
        public UnifiedCorrectionCapability Capability { get; private set; }
        readonly string workspace, instagram, zone;
        readonly InstagramLocalJobRepository jobs;
        readonly Func<UnifiedCorrectionAction, CancellationToken, Task<bool>> targetCapacity;
        readonly Func<DateTime> clock;
        /// <summary>
        /// Uses the same identity test as Own but does not check Kind. A null RemoteId is treated
        /// as empty, so it fails the ordinal "appjob:" prefix test.
        /// </summary>
        public bool Supports(UnifiedCorrectionAction action) { return action != null && action.WorkspaceId == workspace && action.Platform == "Instagram" && action.AccountId == instagram && (action.RemoteId ?? "").StartsWith("appjob:", StringComparison.Ordinal); }
        public InstagramJobUnifiedCorrectionAdapter(string owner, string instagramId, string timeZoneId, InstagramLocalJobRepository repository, Func<UnifiedCorrectionAction, CancellationToken, Task<bool>> freshTargetCapacityCheck, Func<DateTime> utcClock = null) {
            // The account id must be 1 to 40 ASCII digits. A null id becomes "" and is rejected,
            // and so is a blank owner.
            if(repository == null || string.IsNullOrWhiteSpace(owner) || !Regex.IsMatch(instagramId ?? "", "^[0-9]{1,40}$")) throw new ArgumentException("An owned Instagram app-job repository and account are required.");
            // Called only so that it throws: a null or unknown zone id fails here, before any
            // field is set.
            TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            workspace = owner; instagram = instagramId; zone = timeZoneId; jobs = repository; targetCapacity = freshTargetCapacityCheck;
            clock = utcClock ?? (() => DateTime.UtcNow);
            // UpdateSchedule is true only when a capacity check was supplied, which matches
            // ApplyAsync throwing when there is none.
            Capability = new UnifiedCorrectionCapability { Platform="Instagram", AccountId=instagramId, ReadSchedule=true, UpdateSchedule=targetCapacity != null,
                UpdateMetadata=false, AvailabilityExplanation="Unsent Midnight app-scheduled jobs can be moved after a fresh target-capacity check. This does not edit Instagram's native scheduled posts." };
        }
        string Own(UnifiedCorrectionAction action) {
            if(action == null || action.WorkspaceId != workspace || action.Platform != "Instagram" || action.AccountId != instagram
                || action.Kind != "ScheduleUpdate" || !(action.RemoteId ?? "").StartsWith("appjob:", StringComparison.Ordinal))
                throw new InvalidOperationException("This adapter can move only the selected creator's unsent Instagram app job.");
            // The prefix was already checked, so "appjob:post-42" yields "post-42".
            var op = action.RemoteId.Substring("appjob:".Length);
            // Bare "appjob:" gives an empty id and fails, since 1 to 128 letters, digits,
            // underscores, dots or hyphens are required.
            if(!Regex.IsMatch(op, "^[A-Za-z0-9_.-]{1,128}$")) throw new InvalidOperationException("Use the exact saved Instagram app operation.");
            return op;
        }
        UnifiedCorrectionObservation Observe(UnifiedCorrectionAction action, InstagramLocalJob job) {
            // A job counts as unsent only while it has no dispatch stage, container id, remote id
            // or upload URI. If any of these is set, the job is refused. Own is called again, so
            // the action is re-checked against the job's operation id.
            if(job == null || job.Request.WorkspaceId != workspace || job.Request.InstagramId != instagram || job.Request.OperationId != Own(action) || job.Status != "AppScheduled"
                || job.LastDispatchStage != null || job.ContainerId != null || job.RemoteId != null || job.UploadUri != null) throw new InvalidOperationException("The saved local job is no longer an unsent Instagram app schedule.");
            if(!InstagramPublishingService.VerifySource(job.Request.Source)) throw new InvalidOperationException("The app job source no longer matches its reviewed bytes.");
            var now = clock();
            if(now.Kind != DateTimeKind.Utc) throw new InvalidOperationException("The app-job observation clock must be UTC.");
            // The data comes only from the local job, so ApiVerified is false. The title falls
            // back to the source name when it has no title.
            return new UnifiedCorrectionObservation { WorkspaceId=workspace, Platform="Instagram", AccountId=instagram, RemoteId=action.RemoteId,
                ApiVerified=false, LocalJobVerified=true, Status="AppScheduled", ScheduledUtc=job.Request.TargetUtc, ObservedUtc=now,
                Title=job.Request.Source.Title ?? job.Request.Source.Name, Caption=job.Request.Caption };
        }
        public Task<UnifiedCorrectionObservation> ReadAsync(UnifiedCorrectionAction action, CancellationToken ct) {
            ct.ThrowIfCancellationRequested(); var op = Own(action);
            // If nothing matches, null reaches Observe, which throws. Two jobs with the same
            // operation id make SingleOrDefault throw.
            return Task.FromResult(Observe(action, jobs.Read(workspace).SingleOrDefault(j => j.Request.OperationId == op)));
        }
        public async Task<UnifiedCorrectionObservation> ApplyAsync(UnifiedCorrectionAction action, Action beforeDispatch, CancellationToken ct) {
            var op = Own(action);
            if(!action.OldUtc.HasValue || !action.NewUtc.HasValue || beforeDispatch == null) throw new InvalidOperationException("The reviewed before and after times are required.");
            // A missing check and a false result both stop the move before the repository is
            // touched.
            if(targetCapacity == null || !await targetCapacity(action, ct).ConfigureAwait(false)) throw new InvalidOperationException("Verify the target's complete native and app-job capacity before moving this local schedule.");
            // Checked again after the await, so a request cancelled during the capacity check
            // never starts rescheduling.
            ct.ThrowIfCancellationRequested();
            // The move must begin at the reviewed old time. The returned job goes through Observe,
            // so a result that no longer looks unsent throws even though the repository has
            // already been called.
            var job = jobs.RescheduleUnsent(workspace, op, instagram, action.OldUtc.Value, action.NewUtc.Value, clock(), zone, beforeDispatch, ct, false);
            return Observe(action, job);
        }
    }
    public static class InstagramCorrectionComposition {
        public static System.Collections.Generic.List<IUnifiedCorrectionAdapter> Create(string workspace, string account, string asset, string zone,
            InstagramLocalJobRepository jobs, Func<UnifiedCorrectionAction, CancellationToken, Task<bool>> localCapacity,
            InstagramNativeBrowserTransport nativeTransport = null, Func<UnifiedCorrectionAction, CancellationToken, Task<bool>> nativeCapacity = null) {
            // The app-job adapter always comes first; the native adapter is added only when a
            // browser transport is given.
            var items = new System.Collections.Generic.List<IUnifiedCorrectionAdapter> { new InstagramJobUnifiedCorrectionAdapter(workspace, account, zone, jobs, localCapacity) };
            if(nativeTransport != null) items.Add(new InstagramNativeUnifiedCorrectionAdapter(workspace, account, asset, nativeTransport, nativeCapacity));
            else if(nativeCapacity != null) throw new ArgumentException("Native capacity cannot enable correction without an owned browser transport.");
            return items;
        }
        public static UnifiedCorrectionCapability CapabilityFor(System.Collections.Generic.IEnumerable<IUnifiedCorrectionAdapter> adapters, UnifiedCorrectionAction action) {
            if(action == null) return null;
            // An adapter matches only if its capability has the same platform and account and it
            // is scoped and its Supports accepts the action. A null list is treated as empty.
            var matches = (adapters ?? new IUnifiedCorrectionAdapter[0]).Where(a => a != null && a.Capability != null && a.Capability.Platform == action.Platform && a.Capability.AccountId == action.AccountId && a is IScopedUnifiedCorrectionAdapter && ((IScopedUnifiedCorrectionAdapter)a).Supports(action)).ToList();
            // If two adapters claim the same action, this throws rather than picking one; if none
            // does, null is returned.
            if(matches.Count > 1) throw new InvalidOperationException("More than one correction adapter claims this exact schedule.");
            return matches.Count == 1 ? matches[0].Capability : null;
        }
    }

    /// <summary>
    /// Only this assembly can set the three native-claim properties, because their setters are
    /// internal; the rest are publicly settable.
    /// </summary>
    public sealed class InstagramNativeScheduleProof {
        public bool NativeDispatchNotRecorded { get; internal set; }
        public string NativeOperationId { get; internal set; }
        public DateTime? NativeClaimObservedUtc { get; internal set; }
        public string WorkspaceId { get; set; }
        public string AccountId { get; set; }
        public string AssetId { get; set; }
        public string RemoteId { get; set; }
        public string Caption { get; set; }
        public DateTime ScheduledUtc { get; set; }
        public DateTime ObservedUtc { get; set; }
        public bool ExactIdentityVerified { get; set; }
        public bool TimezoneVerified { get; set; }
        public bool IsScheduled { get; set; }
        public bool CanReschedule { get; set; }
    }
}
