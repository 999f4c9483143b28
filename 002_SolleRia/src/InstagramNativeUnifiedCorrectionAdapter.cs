/*
 * Reads and reschedules one native Instagram post for a single workspace, account and Page through
 * a transport. Both ReadAsync and ApplyAsync first pass through Own, which rejects any action
 * outside this scope or any action that is not a ScheduleUpdate. Every transport result goes
 * through Observe before it becomes an observation. ApplyAsync reads the post first and requires
 * it to still sit at OldUtc and to offer rescheduling. It then runs the capacity check and lets
 * the transport call a claim callback at most once before dispatch. The readback after the write
 * must show NewUtc with the caption unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public sealed class InstagramNativeUnifiedCorrectionAdapter : IUnifiedCorrectionAdapter, INativeScheduleCorrectionAdapter, IScopedUnifiedCorrectionAdapter
    {
        private readonly string workspace, account, asset;
        private readonly IInstagramNativeCorrectionTransport transport;
        /// <summary>
        /// When this is null, Capability.UpdateSchedule is false and ApplyAsync always throws at
        /// the capacity step, so the adapter can only read.
        /// </summary>
        private readonly Func<UnifiedCorrectionAction, CancellationToken, Task<bool>> capacityCheck;
        public UnifiedCorrectionCapability Capability { get; private set; }
        public InstagramNativeUnifiedCorrectionAdapter(string owner, string instagramId, string pageId, IInstagramNativeCorrectionTransport backend, Func<UnifiedCorrectionAction, CancellationToken, Task<bool>> freshCompleteTargetCapacityCheck = null)
        {
            // Numeric accepts only 10 to 30 ASCII digits, so a 9-digit id or one with a letter
            // fails here.
            if (string.IsNullOrWhiteSpace(owner) || !Numeric(instagramId) || !Numeric(pageId) || backend == null) throw new ArgumentException("An exact owned Instagram account, Page and native transport are required.");
            workspace = owner; account = instagramId; asset = pageId; transport = backend; capacityCheck = freshCompleteTargetCapacityCheck;
            Capability = new UnifiedCorrectionCapability { Platform = "Instagram", AccountId = account, ReadSchedule = true, UpdateSchedule = capacityCheck != null, UpdateMetadata = false, AvailabilityExplanation = "Native Instagram copies can move only when Meta offers Reschedule and the exact identity, timezone and complete target capacity are verified." };
        }
        /// <summary>
        /// A null value is matched as an empty string and so never passes.
        /// </summary>
        private static bool Numeric(string value) { return System.Text.RegularExpressions.Regex.IsMatch(value ?? "", "^[0-9]{10,30}$"); }
        /// <summary>
        /// All comparisons are ordinal string equality, and the RemoteId must also be a 10 to 30
        /// digit number.
        /// </summary>
        public bool Supports(UnifiedCorrectionAction action) { return action != null && action.WorkspaceId == workspace && action.Platform == "Instagram" && action.AccountId == account && Numeric(action.RemoteId); }
        private void Own(UnifiedCorrectionAction action)
        {
            if (!Supports(action) || action.Kind != "ScheduleUpdate") throw new InvalidOperationException("This adapter only moves exact native Instagram schedules for the selected workspace and account.");
        }
        private UnifiedCorrectionObservation Observe(UnifiedCorrectionAction action, InstagramNativeScheduleProof proof)
        {
            var now = DateTime.UtcNow;
            // The caption is compared only when the action carries an OriginalCaption. The proof
            // must be observed between 5 minutes before and 1 minute after now: at 12:00, a proof
            // stamped 11:54 is rejected and one stamped 11:56 passes.
            if (proof == null || (action.OriginalCaption != null && proof.Caption != action.OriginalCaption) || proof.WorkspaceId != workspace || proof.AccountId != account || proof.AssetId != asset || proof.RemoteId != action.RemoteId || !proof.ExactIdentityVerified || !proof.TimezoneVerified || !proof.IsScheduled || string.IsNullOrEmpty(proof.Caption) || proof.ScheduledUtc.Kind != DateTimeKind.Utc || proof.ObservedUtc.Kind != DateTimeKind.Utc || proof.ObservedUtc < now.AddMinutes(-5) || proof.ObservedUtc > now.AddMinutes(1)) throw new InvalidOperationException("Fresh native readback did not prove the exact Instagram copy and its scheduling timezone.");
            // ApiVerified and LocalJobVerified stay false, so the coordinator's owner check
            // accepts this observation only through NativeScheduleVerified, since this class is an
            // INativeScheduleCorrectionAdapter.
            return new UnifiedCorrectionObservation { WorkspaceId = workspace, Platform = "Instagram", AccountId = account, RemoteId = action.RemoteId, NativeScheduleVerified = true, NativeDispatchNotRecorded = proof.NativeDispatchNotRecorded, NativeOperationId = proof.NativeOperationId, NativeClaimObservedUtc = proof.NativeClaimObservedUtc, ApiVerified = false, LocalJobVerified = false, Status = "Scheduled", ScheduledUtc = proof.ScheduledUtc, ObservedUtc = proof.ObservedUtc, Caption = proof.Caption };
        }
        public async Task<UnifiedCorrectionObservation> ReadAsync(UnifiedCorrectionAction action, CancellationToken cancellation)
        {
            Own(action); cancellation.ThrowIfCancellationRequested();
            return Observe(action, await transport.ReadAsync(action, cancellation).ConfigureAwait(false));
        }
        public async Task<UnifiedCorrectionObservation> ApplyAsync(UnifiedCorrectionAction action, Action beforeDispatch, CancellationToken cancellation)
        {
            // The target must be more than 15 minutes ahead: at 12:00 a NewUtc of 12:15 is refused
            // and 12:16 is accepted.
            Own(action); if (beforeDispatch == null || action.OldUtc == null || action.NewUtc == null || action.OldUtc.Value.Kind != DateTimeKind.Utc || action.NewUtc.Value.Kind != DateTimeKind.Utc || action.NewUtc.Value <= DateTime.UtcNow.AddMinutes(15)) throw new InvalidOperationException("Exact reviewed future schedule targets are required.");
            // Observe is called only for its checks. The raw proof is kept because CanReschedule
            // is read from it and the transport receives it.
            var proof = await transport.ReadAsync(action, cancellation).ConfigureAwait(false); Observe(action, proof);
            if (!proof.CanReschedule || proof.ScheduledUtc != action.OldUtc.Value) throw new InvalidOperationException("The original changed or this native Instagram copy does not offer rescheduling.");
            if (capacityCheck == null || !await capacityCheck(action, cancellation).ConfigureAwait(false)) throw new InvalidOperationException("Verify complete fresh native and app-job target capacity before moving this Instagram schedule.");
            cancellation.ThrowIfCancellationRequested(); bool claimed = false;
            // The callback refuses a second call and checks cancellation before beforeDispatch.
            // claimed turns true only after beforeDispatch returns, so if that callback throws, no
            // claim counts.
            var after = await transport.RescheduleAsync(action, proof, () => { if (claimed) throw new InvalidOperationException("The operation already claimed submission."); cancellation.ThrowIfCancellationRequested(); beforeDispatch(); claimed = true; }, cancellation).ConfigureAwait(false);
            var result = Observe(action, after);
            // This fails if the transport never invoked the callback, if the readback time differs
            // from NewUtc, or if the caption differs from the pre-write read.
            if (!claimed || result.ScheduledUtc != action.NewUtc || after.Caption != proof.Caption) throw new InvalidOperationException("The native Instagram result needs readback. Do not submit again.");
            return result;
        }
    }
}
