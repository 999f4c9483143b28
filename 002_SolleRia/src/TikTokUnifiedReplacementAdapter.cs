/*
 * Adapts one reviewed TikTok schedule replacement, which moves a post to a later time through a
 * new copy plus removal of the old one, to the unified correction interfaces. The constructor
 * validates the reviewed request and keeps a private serialized copy, and Supports and Own hold
 * every incoming action to that request field by field. ReadAsync finds the coordinator's single
 * journal record for the post and uses its phase to choose which provider evidence to fetch, then
 * turns that evidence into an observation. ApplyAsync passes a copy of the request and the
 * caller's claim callback to the coordinator, then reports state through ReadAsync.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public sealed class TikTokUnifiedReplacementAdapter : IUnifiedCorrectionAdapter, INativeScheduleCorrectionAdapter, IScopedUnifiedCorrectionAdapter, IReplacementCorrectionAdapter
    {
        private readonly NativeScheduleReplacementRequest request;
        private readonly NativeScheduleReplacementCoordinator coordinator;
        private readonly INativeScheduleReplacementProvider provider;
        public UnifiedCorrectionCapability Capability { get; private set; }

        public TikTokUnifiedReplacementAdapter(NativeScheduleReplacementRequest reviewed,
            NativeScheduleReplacementCoordinator journal, INativeScheduleReplacementProvider backend)
        {
            // Rejects anything but a complete reviewed TikTok request: both targets must be
            // UTC-kind with the new one strictly later, the old id must be 10 to 30 digits, and
            // the hash must be 64 lowercase hex characters. For example, an old and new target of
            // 10:00Z and 10:00Z throws.
            if (reviewed == null || journal == null || backend == null || reviewed.Platform != "TikTok" ||
                reviewed.OldTargetUtc.Kind != DateTimeKind.Utc || reviewed.NewTargetUtc.Kind != DateTimeKind.Utc ||
                !Regex.IsMatch(reviewed.OldRemoteId ?? "", "^[0-9]{10,30}$") ||
                !Regex.IsMatch(reviewed.SourceSha256 ?? "", "^[a-f0-9]{64}$") ||
                !reviewed.ReplacementSettingsReviewed || !reviewed.TargetCoverageReviewed ||
                string.IsNullOrWhiteSpace(reviewed.Caption) ||
                string.IsNullOrWhiteSpace(reviewed.KnownOriginalJson) ||
                reviewed.NewTargetUtc <= reviewed.OldTargetUtc)
                throw new ArgumentException("An exact reviewed later TikTok replacement is required.");
            var s = new JavaScriptSerializer();
            // The serializer round trip builds a separate object, so later edits to the caller's
            // request do not reach the one this adapter checks against.
            request = s.Deserialize<NativeScheduleReplacementRequest>(s.Serialize(reviewed));
            coordinator = journal; provider = backend;
            Capability = new UnifiedCorrectionCapability
            {
                Platform = "TikTok", AccountId = request.AccountId,
                ReadSchedule = true, UpdateSchedule = true, UpdateMetadata = false,
                AvailabilityExplanation = "Reviewed later replacement; exact old-copy cleanup remains separately approved."
            };
        }

        /// <summary>
        /// Each provider and coordinator call gets its own fresh copy, so nothing they do to the
        /// object can alter the stored request.
        /// </summary>
        private NativeScheduleReplacementRequest Copy()
        {
            var s = new JavaScriptSerializer();
            return s.Deserialize<NativeScheduleReplacementRequest>(s.Serialize(request));
        }

        public bool Supports(UnifiedCorrectionAction a)
        {
            if (a == null || a.WorkspaceId != request.WorkspaceId || a.Platform != "TikTok" ||
                a.AccountId != request.AccountId || a.RemoteId != request.OldRemoteId ||
                a.Kind != "ScheduleUpdate" || a.OldUtc != request.OldTargetUtc ||
                a.NewUtc != request.NewTargetUtc ||
                a.MediaKey != ("source-sha256:" + request.SourceSha256) ||
                a.OriginalCaption != request.Caption)
                return false;
            // Matching fields are not enough: the action's Id must also equal the Id derived from
            // its own contents.
            return a.Id == UnifiedScheduleCorrection.ActionId(a);
        }
        private void Own(UnifiedCorrectionAction a)
        { if (!Supports(a)) throw new InvalidOperationException("The reviewed TikTok source, identity, caption or target changed."); }
        /// <summary>
        /// Accepts only UTC-kind stamps from two minutes in the past to ten seconds ahead; at
        /// 12:00:00, both 11:57:59 and 12:00:11 fail.
        /// </summary>
        private static bool Fresh(DateTime d)
        { return d.Kind == DateTimeKind.Utc && d >= DateTime.UtcNow.AddMinutes(-2) && d <= DateTime.UtcNow.AddSeconds(10); }
        private bool Scope(string w, string p, string a)
        { return w == request.WorkspaceId && p == "TikTok" && a == request.AccountId; }
        private UnifiedCorrectionObservation Observation(DateTime utc, DateTime stamp)
        {
            return new UnifiedCorrectionObservation
            {
                WorkspaceId = request.WorkspaceId, Platform = "TikTok", AccountId = request.AccountId,
                RemoteId = request.OldRemoteId, NativeScheduleVerified = true, Status = "Scheduled",
                ScheduledUtc = utc, ObservedUtc = stamp, Caption = request.Caption
            };
        }

        public async Task<UnifiedCorrectionObservation> ReadAsync(UnifiedCorrectionAction action, CancellationToken ct)
        {
            Own(action); ct.ThrowIfCancellationRequested();
            // Journal records for this workspace are narrowed to this account and old post;
            // exactly one must remain.
            var all = coordinator.Read(request.WorkspaceId).Where(r => r.Request.Platform == "TikTok" &&
                r.Request.AccountId == request.AccountId && r.Request.OldRemoteId == request.OldRemoteId).ToList();
            if (all.Count > 1) throw new InvalidOperationException("Conflicting replacement records require reconciliation.");
            if (all.Count == 0) throw new InvalidOperationException("Stage the exact reviewed replacement before unified execution.");
            NativeScheduleReplacementRecord r = all[0];
            var s = new JavaScriptSerializer();
            // Comparing serialized forms treats a difference in any field, not only identity, as a
            // different operation.
            if (s.Serialize(r.Request) != s.Serialize(request))
                throw new InvalidOperationException("A different immutable replacement operation already owns this post.");
            // A record still in Reviewed with nothing dispatched has only the original to check,
            // so the preflight must confirm the old schedule and the observation reports the old
            // target.
            if (r.Phase == "Reviewed" && !r.CreationDispatched && !r.DeletionDispatched && r.ReplacementRemoteId == null)
            {
                NativeReplacementPreflight p = await provider.PreflightAsync(Copy(), ct);
                if (p == null || !Scope(p.WorkspaceId, p.Platform, p.AccountId) || p.OldRemoteId != request.OldRemoteId ||
                    p.OldTargetUtc != request.OldTargetUtc || p.NewTargetUtc != request.NewTargetUtc ||
                    p.SourceSha256 != request.SourceSha256 || p.Caption != request.Caption ||
                    p.Title != request.Title || p.DisclosureJson != request.DisclosureJson || !Fresh(p.ObservedUtc) ||
                    !p.IdentityVerified || !p.SourceVerified || !p.OldNativeScheduleVerified)
                    throw new InvalidOperationException("The exact original TikTok schedule is not verified.");
                return Observation(p.OldTargetUtc, p.ObservedUtc);
            }
            // Past preparation without a dispatched creation, this path throws instead of
            // uploading again.
            if (!r.CreationDispatched) throw new InvalidOperationException("Saved preparation requires the replacement recovery workflow; no upload was retried.");
            // The journal's replacement id may still be null; the checks below only require it to
            // match the evidence when the journal already holds one.
            NativeReplacementEvidence e = await provider.VerifyReplacementAsync(Copy(), r.ReplacementRemoteId, ct);
            if (e == null || !Scope(e.WorkspaceId, e.Platform, e.AccountId) ||
                !Regex.IsMatch(e.ReplacementRemoteId ?? "", "^[0-9]{10,30}$") || e.ReplacementRemoteId == request.OldRemoteId ||
                r.ReplacementRemoteId != null && r.ReplacementRemoteId != e.ReplacementRemoteId ||
                e.TargetUtc != request.NewTargetUtc || e.TargetUtc.Kind != DateTimeKind.Utc ||
                e.SourceSha256 != request.SourceSha256 || e.Caption != request.Caption || e.Title != request.Title ||
                e.DisclosureJson != request.DisclosureJson || !Fresh(e.ObservedUtc) || !e.NativeScheduled ||
                !e.IdentityVerified || !e.SourceVerified || !e.ExactReadComplete)
                throw new InvalidOperationException("The exact later TikTok copy needs readback; no upload was retried.");
            // The observation switches to the new copy's time and id, and stays CleanupPending
            // until the old copy is proven gone.
            var o = Observation(e.TargetUtc, e.ObservedUtc); o.ReplacementRemoteId = e.ReplacementRemoteId;
            o.ReplacementPhase = "CleanupPending";
            NativeOldAbsenceEvidence abs = null;
            // After a dispatched deletion, absence is verified directly; otherwise only a provider
            // that also implements the external removal interface can report it, and any other
            // provider leaves abs null, so OldAbsenceVerified is false.
            if (r.DeletionDispatched) abs = await provider.VerifyOldAbsentAsync(Copy(), ct);
            else if (provider is INativeExternalRemovalRecovery)
                abs = await ((INativeExternalRemovalRecovery)provider).ReconcileRemovalAsync(Copy(), ct);
            o.OldAbsenceVerified = abs != null && Scope(abs.WorkspaceId, abs.Platform, abs.AccountId) &&
                abs.OldRemoteId == request.OldRemoteId && abs.OldTargetUtc == request.OldTargetUtc &&
                Fresh(abs.ObservedUtc) && abs.IdentityVerified && abs.ExactAbsenceVerified && abs.CompleteRead;
            if (o.OldAbsenceVerified) o.ReplacementPhase = "Complete";
            return o;
        }

        public async Task<UnifiedCorrectionObservation> ApplyAsync(UnifiedCorrectionAction action, Action claim, CancellationToken ct)
        {
            // The action and the claim are both checked before the coordinator is called.
            Own(action); if (claim == null) throw new ArgumentNullException("claim"); ct.ThrowIfCancellationRequested();
            // The outcome is taken from a fresh ReadAsync, not from the coordinator call, so the
            // caller sees provider-verified state.
            await coordinator.ExecuteReviewedAsync(Copy(), claim, ct);
            return await ReadAsync(action, ct);
        }
    }
}
