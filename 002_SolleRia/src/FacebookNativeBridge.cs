/*
 * Queues one deferred Meta schedule read alongside background work, and reads and reschedules a
 * single Instagram scheduled copy through a browser channel. PendingMetaScheduleRead holds at most
 * one binding behind a lock. The binding is queued while background work runs and is handed out
 * once the window is loaded and idle. InstagramNativeBrowserTransport checks every action against
 * its fixed workspace, account, asset and page, reads the native copy, and keeps a snapshot keyed
 * by the returned proof. RescheduleAsync consumes that snapshot, so a ReadAsync for the same
 * action must come first, and each read allows one dispatch attempt.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
namespace SolleRia {
    public sealed class PendingMetaScheduleRead : IDisposable {
        private readonly object gate = new object();
        private MetaScheduleReadBinding pending;
        private bool closed;
        public bool HasPending { get { lock (gate) return pending != null; } }
        /// <summary>
        /// The binding is queued only while background work runs and the triple passes
        /// ValidBinding. A repeat request for the same triple reports AlreadyQueued. A request for
        /// a different triple drops the queued binding and is itself rejected, so conflicting
        /// requests leave nothing queued.
        /// </summary>
        public PendingMetaReadResult QueueDuringBackground(string workspace, string page, string instagram, bool backgroundRunning) {
            lock (gate) {
                if (closed || !backgroundRunning || !MetaNativeScheduleEvidence.ValidBinding(workspace, page, instagram)) return PendingMetaReadResult.Rejected;
                if (pending != null) {
                    if (pending.Matches(workspace, page, instagram)) return PendingMetaReadResult.AlreadyQueued;
                    pending = null;
                    return PendingMetaReadResult.Rejected;
                }
                pending = new MetaScheduleReadBinding(workspace, page, instagram);
                return PendingMetaReadResult.Queued;
            }
        }
        /// <summary>
        /// The binding is handed out at most once. A closed holder, an unloaded window or a
        /// mismatched triple discards it. When busy is true, the binding is kept for a later call
        /// and null is returned. Only a loaded, matching, idle call returns the binding and clears
        /// it.
        /// </summary>
        public MetaScheduleReadBinding TakeWhenIdle(string workspace, string page, string instagram, bool windowLoaded, bool busy) {
            lock (gate) {
                if (closed || !windowLoaded) { pending = null; return null; }
                if (pending == null) return null;
                if (!pending.Matches(workspace, page, instagram)) { pending = null; return null; }
                if (busy) return null;
                var ready = pending; pending = null; return ready;
            }
        }
        public void Cancel() { lock (gate) pending = null; }
        /// <summary>
        /// Once closed is set, QueueDuringBackground rejects every request and TakeWhenIdle returns
        /// null.
        /// </summary>
        public void Dispose() { lock (gate) { closed = true; pending = null; } }
    }
    public sealed class InstagramNativeBrowserTransport : IInstagramNativeCorrectionTransport {
        /// <summary>
        /// Evidence from the latest read that is compared again before dispatch: the full action
        /// id, caption, page date text, timezone name and scheduled UTC.
        /// </summary>
        private sealed class Snapshot {
            public string ActionKey, Caption, DateText, Zone;
            public DateTime Scheduled;
        }
        private readonly string workspace, account, asset, page; private readonly IInstagramNativeBrowserChannel channel; private readonly Func<string, TimeZoneInfo> zoneResolver;
        /// <summary>
        /// Holds at most one entry, because ReadAsync clears the dictionary before adding.
        /// RescheduleAsync removes the entry it uses.
        /// </summary>
        private readonly Dictionary<InstagramNativeScheduleProof, Snapshot> snapshots = new Dictionary<InstagramNativeScheduleProof, Snapshot>();
        private readonly object sync = new object();
        public InstagramNativeBrowserTransport(string owner, string instagramId, string assetId, string pageId, IInstagramNativeBrowserChannel browser, Func<string, TimeZoneInfo> nativeZoneResolver) {
            // Account and asset ids must be 10 to 30 digits. The page id must be 36 characters of
            // lowercase hex digits and hyphens, which is the usual GUID text form.
            if (string.IsNullOrWhiteSpace(owner) || !Numeric(instagramId) || !Numeric(assetId) || !Regex.IsMatch(pageId ?? "", "^[a-f0-9-]{36}$") || browser == null || nativeZoneResolver == null) throw new ArgumentException("Exact workspace, account, Page, browser page and native timezone resolver are required.");
            workspace = owner; account = instagramId; asset = assetId; page = pageId; channel = browser; zoneResolver = nativeZoneResolver;
        }
        private static bool Numeric(string value) { return Regex.IsMatch(value ?? "", "^[0-9]{10,30}$"); }
        private static string Text(Dictionary<string, object> row, string key) { object value; return row != null && row.TryGetValue(key, out value) ? value as string : null; }
        private static bool Flag(Dictionary<string, object> row, string key) { object value; return row != null && row.TryGetValue(key, out value) && value is bool && (bool)value; }
        /// <summary>
        /// Only a strict ISO 8601 UTC string ending in Z is accepted, with at most seven fractional
        /// digits. The parsed kind must also be Utc. A missing or malformed value throws rather
        /// than defaulting.
        /// </summary>
        private static DateTime Utc(Dictionary<string, object> row, string key) { var text = Text(row, key); DateTime parsed; if (!Regex.IsMatch(text ?? "", "^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}(?:\\.\\d{1,7})?Z$") || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) || parsed.Kind != DateTimeKind.Utc) throw new InvalidOperationException("Exact UTC native schedule evidence is missing."); return parsed; }
        /// <summary>
        /// Throws for an action from another workspace, platform or account, another kind, or a
        /// non-numeric remote id. Otherwise it returns the action id. Callers send the first 32
        /// characters as the operation id and later compare the full id to detect changes to the
        /// action.
        /// </summary>
        private string Own(UnifiedCorrectionAction action) {
            if (action == null || action.WorkspaceId != workspace || action.Platform != "Instagram" || action.AccountId != account || !Numeric(action.RemoteId) || action.Kind != "ScheduleUpdate") throw new InvalidOperationException("The native Instagram action belongs to another workspace or account.");
            return UnifiedScheduleCorrection.ActionId(action);
        }
        /// <summary>
        /// The observed time must lie between five minutes ago and one minute ahead. A
        /// NeedsAttention row always throws. If the row carries matching evidence and an explicit
        /// canReschedule of false, the message says the copy has no Reschedule control; otherwise a
        /// generic message is used.
        /// </summary>
        private InstagramNativeScheduleProof Parse(Dictionary<string, object> row, UnifiedCorrectionAction action) {
            var observed = Utc(row, "observedUtc"); var now = DateTime.UtcNow;
            if (Text(row, "status") == "NeedsAttention") {
                var evidence = Flag(row, "supported") && Text(row, "workspace") == workspace && Text(row, "platform") == "Instagram" && Text(row, "accountId") == account && Text(row, "assetId") == asset && Text(row, "remoteId") == action.RemoteId && !String.IsNullOrEmpty(Text(row, "caption")) && observed >= now.AddMinutes(-5) && observed <= now.AddMinutes(1);
                object canRescheduleValue;
                if (evidence && row.TryGetValue("canReschedule", out canRescheduleValue) && canRescheduleValue is bool && !(bool)canRescheduleValue)
                    throw new InvalidOperationException("This exact Instagram copy does not expose a Reschedule control in Meta. No change was made; manage this copy in Instagram's scheduled content.");
                throw new InvalidOperationException("The native review did not establish an editable schedule for this exact Instagram copy. No change was made.");
            }
            var scheduled = Utc(row, "scheduledUtc");
            // The row needs ScheduledVerified status, both the supported and timezoneVerified
            // flags, and identity fields equal to this transport's values and to the action's
            // remote id.
            if (!Flag(row, "supported") || !Flag(row, "timezoneVerified") || Text(row, "status") != "ScheduledVerified" || Text(row, "workspace") != workspace || Text(row, "platform") != "Instagram" || Text(row, "accountId") != account || Text(row, "assetId") != asset || Text(row, "remoteId") != action.RemoteId || String.IsNullOrEmpty(Text(row, "caption")) || observed < now.AddMinutes(-5) || observed > now.AddMinutes(1)) throw new InvalidOperationException("The worker did not verify this exact native Instagram schedule.");
            return new InstagramNativeScheduleProof { WorkspaceId=workspace, AccountId=account, AssetId=asset, RemoteId=action.RemoteId, Caption=Text(row,"caption"), ScheduledUtc=scheduled, ObservedUtc=observed, ExactIdentityVerified=true, TimezoneVerified=true, IsScheduled=true, CanReschedule=Flag(row,"canReschedule") };
        }
        public async Task<InstagramNativeScheduleProof> ReadAsync(UnifiedCorrectionAction action, CancellationToken cancellation) {
            // The worker is first asked to verify the stored operation id.
            var expectedOperation=Own(action); cancellation.ThrowIfCancellationRequested(); var row=await channel.VerifyInstagramNativeAsync(workspace,page,expectedOperation.Substring(0,32),account,asset,action.RemoteId,cancellation).ConfigureAwait(false);
            DateTime? pendingClaimObservedUtc = null;
            // NotDispatched means the journal holds no claim for this operation. A fully matching,
            // fresh journal row has its observation time kept. A plain read then replaces the row
            // for parsing.
            if (Text(row,"status")=="NotDispatched") {
                DateTime observed;
                if (Flag(row, "journalClaimAbsent") && Text(row, "provenance") == "native-operation-journal" && Text(row, "operationId") == expectedOperation.Substring(0, 32) && Text(row, "workspace") == workspace && Text(row, "platform") == "Instagram" && Text(row, "accountId") == account && Text(row, "assetId") == asset && Text(row, "remoteId") == action.RemoteId) {
                    try {
                        observed = Utc(row, "observedUtc");
                        if (observed > DateTime.UtcNow.AddMinutes(-5) && observed <= DateTime.UtcNow.AddMinutes(1)) pendingClaimObservedUtc = observed;
                    } catch (InvalidOperationException) { }
                }
                row=await channel.ReadInstagramNativeAsync(workspace,page,account,asset,action.RemoteId,cancellation).ConfigureAwait(false);
            }
            else if (Text(row,"operationId")!=expectedOperation.Substring(0,32)) throw new InvalidOperationException("Recovery did not match the exact stored operation.");
            // Running Own again after the awaits catches an action whose fields changed while the
            // worker ran.
            cancellation.ThrowIfCancellationRequested(); if (Own(action)!=expectedOperation) throw new InvalidOperationException("The reviewed action changed during native reading.");
            // The claim marker is copied onto the proof only if its observation is still within
            // five minutes at this point.
            var proof=Parse(row,action); if (pendingClaimObservedUtc.HasValue && pendingClaimObservedUtc.Value>DateTime.UtcNow.AddMinutes(-5)) { proof.NativeDispatchNotRecorded=true; proof.NativeOperationId=expectedOperation.Substring(0,32); proof.NativeClaimObservedUtc=pendingClaimObservedUtc; }
            // Clearing first means only the most recent read can be rescheduled.
            lock(sync) { snapshots.Clear(); snapshots[proof]=new Snapshot{ ActionKey=expectedOperation, Caption=proof.Caption, DateText=Text(row,"observedDateText"), Zone=Text(row,"timeZone"), Scheduled=proof.ScheduledUtc }; }
            return proof;
        }
        /// <summary>
        /// The scheduled time must equal NewUtc exactly. Any other value, or a missing NewUtc,
        /// throws with a warning not to resubmit.
        /// </summary>
        public async Task<InstagramNativeScheduleProof> RecoverAsync(UnifiedCorrectionAction action, CancellationToken cancellation) { var proof=await ReadAsync(action, cancellation).ConfigureAwait(false); if (!action.NewUtc.HasValue || proof.ScheduledUtc!=action.NewUtc.Value) throw new InvalidOperationException("The saved target is not verified. Do not resubmit this operation."); return proof; }
        public async Task<InstagramNativeScheduleProof> RescheduleAsync(UnifiedCorrectionAction action, InstagramNativeScheduleProof original, Action beforeDispatch, CancellationToken cancellation) {
            // The snapshot is taken and removed under the lock, so each read is good for one
            // dispatch attempt, even when later checks throw.
            var operation=Own(action); Snapshot observed; lock(sync) { if (original==null || !snapshots.TryGetValue(original,out observed)) throw new InvalidOperationException("Read this exact native copy before dispatch."); snapshots.Remove(original); }
            // The snapshot must still match the proof and the action's OldUtc. The target must be
            // UTC and more than 15 minutes ahead. The page date text and timezone must be present,
            // and a beforeDispatch callback is required.
            if (observed.ActionKey!=operation || !original.CanReschedule || observed.Caption!=original.Caption || observed.Scheduled!=original.ScheduledUtc || !action.OldUtc.HasValue || observed.Scheduled!=action.OldUtc.Value || !action.NewUtc.HasValue || action.NewUtc.Value.Kind!=DateTimeKind.Utc || action.NewUtc.Value<=DateTime.UtcNow.AddMinutes(15) || String.IsNullOrEmpty(observed.DateText) || String.IsNullOrEmpty(observed.Zone) || beforeDispatch==null) throw new InvalidOperationException("The native scheduling intent changed or its evidence is incomplete.");
            // The target must be a whole minute: 10:30:00 passes, but 10:30:15 throws. It is
            // converted into the evidenced zone. A local time in a skipped or repeated hour
            // throws, because the intent carries only a local date and an HH:mm time.
            var target=action.NewUtc.Value; if (target.Second != 0 || target.Millisecond != 0 || target.Ticks % TimeSpan.TicksPerSecond != 0) throw new InvalidOperationException("Native schedule targets must use exact minutes."); var zone=zoneResolver(observed.Zone); if (zone == null) throw new InvalidOperationException("The evidenced native timezone cannot be resolved."); var local=TimeZoneInfo.ConvertTimeFromUtc(target,zone); if (zone.IsAmbiguousTime(local) || zone.IsInvalidTime(local)) throw new InvalidOperationException("The native local target is ambiguous.");
            // The worker receives the target both as UTC with milliseconds and as local date and
            // time in the page's zone. The old date text is included alongside.
            var intent=new Dictionary<string,object>{ {"platform","Instagram"}, {"accountId",account}, {"assetId",asset}, {"remoteId",action.RemoteId}, {"caption",observed.Caption}, {"oldDateText",observed.DateText}, {"targetUtc",target.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",CultureInfo.InvariantCulture)}, {"localDate",local.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)}, {"localTime",local.ToString("HH:mm",CultureInfo.InvariantCulture)}, {"timeZone",observed.Zone} };
            var payload=new Dictionary<string,object>{ {"operationId",operation.Substring(0,32)}, {"intent",intent} };
            // beforeDispatch runs after the last cancellation check and before the channel call.
            // After dispatch, every failure says to verify or not resubmit. The readback must
            // match the target, the caption and the operation id.
            cancellation.ThrowIfCancellationRequested(); beforeDispatch(); var returned=await channel.ExecuteInstagramNativeAsync(workspace,page,payload,cancellation).ConfigureAwait(false); if (Own(action)!=operation) throw new InvalidOperationException("The action changed after dispatch; verify the original operation."); var proof=Parse(returned,action); if (proof.ScheduledUtc!=target || proof.Caption!=observed.Caption || Text(returned,"operationId")!=operation.Substring(0,32)) throw new InvalidOperationException("The dispatched native target requires exact readback; do not resubmit."); return proof;
        }
    }
}
