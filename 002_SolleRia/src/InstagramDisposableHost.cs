/*
 * Holds in process memory the authority to change the schedule of one exact Instagram post within
 * a short expiry window. SaveDisposablePolicy writes the bounded policy file, and Load or
 * ForReviewed builds a host bound to a workspace, account, asset, remote ID, zone, target minute
 * and expiry. ReadTestAction reads the live post through Transport, builds a ScheduleUpdate action
 * and passes it to PrepareCapacity. PrepareCapacity checks fresh timezone proof and writes a
 * snapshot of reservations taken from local jobs. Scope wraps the native Instagram adapter so that
 * reads and applies are refused unless Own matches this host's exact action before expiry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>Process-memory authority for one exact disposable Instagram copy.</summary>
    public sealed class InstagramDisposableHost
    {
        /// <summary>
        /// These fields are set once by the constructor. remote is the native post ID, and target
        /// is the only NewUtc that Own accepts.
        /// </summary>
        private readonly string root, workspace, account, asset, remote, zone;
        private readonly DateTime target, expires;
        private readonly InstagramLocalJobRepository jobs;
        /// <summary>
        /// This hook is optional. When it is null, PrepareCapacity skips the refresh step.
        /// </summary>
        private Func<UnifiedCorrectionAction, CancellationToken, Task> refreshCapacity;
        public InstagramNativeBrowserTransport Transport { get; private set; }

        /// <summary>
        /// This path needs no policy file, but native qualification must already be Ready. The host
        /// gets an expiry 30 minutes after the current clock.
        /// </summary>
        internal static InstagramDisposableHost ForReviewed(string directory, string workspace, string account, string asset,
            string remote, string zone, DateTime target, string browserPage, IInstagramNativeBrowserChannel channel)
        {
            if (!InstagramNativeQualification.Ready(directory, workspace, account, asset))
                throw new InvalidOperationException("Native Instagram qualification is missing.");
            return new InstagramDisposableHost(directory, workspace, account, asset, remote, zone, target,
                DateTime.UtcNow.AddMinutes(30), browserPage, channel);
        }
        /// <summary>
        /// Returns null for a null dictionary, a missing key or a non-string value.
        /// </summary>
        private static string Text(Dictionary<string, object> d, string k)
        { object v; return d != null && d.TryGetValue(k, out v) ? v as string : null; }
        /// <summary>
        /// Unparsable or non-UTC text becomes DateTime.MinValue. Load then rejects it because
        /// MinValue is never later than now.
        /// </summary>
        private static DateTime Stamp(string s)
        {
            DateTime x;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out x) &&
                x.Kind == DateTimeKind.Utc ? x : DateTime.MinValue;
        }
        /// <summary>
        /// Only these five Windows IDs are mapped. Any other value yields null, which makes
        /// SaveDisposablePolicy throw.
        /// </summary>
        public static string Iana(string value)
        {
            switch (value)
            {
                case "UTC": return "UTC";
                case "Eastern Standard Time": return "America/New_York";
                case "Central Standard Time": return "America/Chicago";
                case "Mountain Standard Time": return "America/Denver";
                case "Pacific Standard Time": return "America/Los_Angeles";
                default: return null;
            }
        }
        /// <summary>
        /// Applies the same windows as the Facebook policy: the target is more than 15 minutes and
        /// at most 30 days ahead on a whole minute, and the expiry falls within the next hour. The
        /// file stores the IANA name, not the caller's Windows zone ID.
        /// </summary>
        public static void SaveDisposablePolicy(string directory, string workspace, string account, string asset,
            string remote, string zone, DateTime target, DateTime expires, DateTime now)
        {
            if (!MetaNativeScheduleEvidence.ValidBinding(workspace, asset, account) ||
                !Regex.IsMatch(remote ?? "", "^[0-9]{10,30}$") || Iana(zone) == null || now.Kind != DateTimeKind.Utc ||
                target.Kind != DateTimeKind.Utc || target <= now.AddMinutes(15) || target > now.AddDays(30) ||
                target.Ticks % TimeSpan.TicksPerMinute != 0 || expires.Kind != DateTimeKind.Utc || expires <= now ||
                expires > now.AddHours(1))
                throw new ArgumentException("An exact disposable post, reviewed future minute and short test expiry are required.");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "instagram-native-test-policy.json"), temp = path + "." +
                Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(new {
                    version = 1, disposableTest = true, workspace, accountId = account, assetId = asset,
                    remoteId = remote, scheduleTimeZone = Iana(zone), targetUtc = target.ToString("o"),
                    expiresUtc = expires.ToString("o") }));
                // Replace overwrites an existing policy, and the first save moves the temp file
                // into place. The finally block removes the temp file if either step fails.
                if (File.Exists(path)) File.Replace(temp, path, null, true); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// The parameters map to fields under different names: owner is workspace, instagram is
        /// account, page is asset and native is remote. The job repository lives under
        /// Store.DataDirectory rather than directory, and the zone resolver given to Transport
        /// resolves only "UTC".
        /// </summary>
        private InstagramDisposableHost(string directory, string owner, string instagram, string page, string native,
            string scheduleZone, DateTime proposed, DateTime expiry, string browserPage, IInstagramNativeBrowserChannel channel)
        {
            root = directory; workspace = owner; account = instagram; asset = page; remote = native; zone = scheduleZone;
            target = proposed; expires = expiry;
            jobs = new InstagramLocalJobRepository(Path.Combine(Store.DataDirectory, "instagram-local-jobs"));
            Transport = new InstagramNativeBrowserTransport(owner, instagram, page, browserPage, channel,
                z => z == "UTC" ? TimeZoneInfo.Utc : null);
        }
        /// <summary>
        /// Every mismatch returns null. Only an oversized file throws. The stored zone is compared
        /// with Iana(zone), while the host keeps the caller's Windows zone ID.
        /// </summary>
        public static InstagramDisposableHost Load(string directory, string workspace, string account, string asset,
            string zone, string browserPage, IInstagramNativeBrowserChannel channel, DateTime now)
        {
            string path = Path.Combine(directory, "instagram-native-test-policy.json");
            if (!File.Exists(path)) return null;
            if (new FileInfo(path).Length > 16 * 1024)
                throw new InvalidOperationException("The native Instagram test policy is too large.");
            var o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            object version, disposable;
            if (o == null || !o.TryGetValue("version", out version) || Convert.ToInt32(version) != 1 ||
                !o.TryGetValue("disposableTest", out disposable) || !(disposable is bool) || !(bool)disposable ||
                Text(o, "workspace") != workspace || Text(o, "accountId") != account || Text(o, "assetId") != asset ||
                Text(o, "scheduleTimeZone") != Iana(zone) ||
                !Regex.IsMatch(Text(o, "remoteId") ?? "", "^[0-9]{10,30}$")) return null;
            var expiresAt = Stamp(Text(o, "expiresUtc")); var targetAt = Stamp(Text(o, "targetUtc"));
            // With now at 10:00Z, an expiry of 10:45Z is accepted and 11:30Z is rejected for
            // exceeding one hour.
            if (now.Kind != DateTimeKind.Utc || expiresAt <= now || expiresAt > now.AddHours(1) ||
                targetAt <= now.AddMinutes(15) || targetAt > now.AddDays(30) || targetAt.Ticks % TimeSpan.TicksPerMinute != 0)
                return null;
            return new InstagramDisposableHost(directory, workspace, account, asset, Text(o, "remoteId"), zone,
                targetAt, expiresAt, browserPage, channel);
        }
        /// <summary>
        /// The expiry is checked against the live clock on every call, so a host stops authorizing
        /// as soon as expires passes, even in the middle of a run. NewUtc must equal target
        /// exactly.
        /// </summary>
        private bool Own(UnifiedCorrectionAction a)
        {
            return DateTime.UtcNow < expires && a != null && a.WorkspaceId == workspace &&
                a.Platform == "Instagram" && a.AccountId == account && a.RemoteId == remote &&
                a.Kind == "ScheduleUpdate" && a.NewUtc == target;
        }
        public void SetCapacityRefresh(Func<UnifiedCorrectionAction, CancellationToken, Task> refresh) { refreshCapacity = refresh; }
        /// <summary>
        /// Own is checked again after the refresh because the awaited refresh may outlast the
        /// expiry.
        /// </summary>
        public async Task<bool> PrepareCapacity(UnifiedCorrectionAction action, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!Own(action)) return false;
            if (refreshCapacity != null) await refreshCapacity(action, ct);
            ct.ThrowIfCancellationRequested();
            if (!Own(action)) return false;
            // One observed instant stamps every reservation, the file's updatedUtc and the proof
            // freshness window.
            var observed = DateTime.UtcNow;
            var nativeEvidence = MetaNativeScheduleEvidence.Load(workspace, asset, account);
            var proof = nativeEvidence == null ? null : nativeEvidence.PlannerTimeZoneProof;
            // The proof must be bound to this workspace, page, account and zone and be observed in
            // the window from five minutes before observed (exclusive) to one minute after. For
            // example, with observed at 10:00:00Z, proof from 09:55:00Z fails and proof from
            // 09:55:01Z passes.
            if (proof == null || proof.WorkspaceId != workspace || proof.PageId != asset ||
                proof.InstagramId != account || proof.TimeZoneId != zone ||
                proof.ObservedUtc.Kind != DateTimeKind.Utc || proof.ObservedUtc <= observed.AddMinutes(-5) ||
                proof.ObservedUtc > observed.AddMinutes(1) || !new[] { "platform-labelled-zone", "verified-native-schedule-roundtrip" }.Contains(proof.EvidenceKind)) return false;
            var reservations = new List<object>();
            // A malformed job or an unexpected status throws instead of returning false, so the
            // caller sees an exception rather than a plain refusal.
            foreach (var job in jobs.Read(workspace).Where(IsActiveForAccount))
            {
                if (job.Request.WorkspaceId != workspace || job.Request.TargetUtc.Kind != DateTimeKind.Utc || job.Request.Source == null)
                    throw new InvalidOperationException("An Instagram reservation needs reconciliation.");
                // Creating, Uploading and Publishing all count as Dispatching. Only AppScheduled,
                // Dispatching, NeedsVerification and Published are accepted.
                var capacityStatus = new[] { "Creating", "Uploading", "Publishing" }.Contains(job.Status)
                    ? "Dispatching" : job.Status;
                if (!new[] { "AppScheduled", "Dispatching", "NeedsVerification", "Published" }.Contains(capacityStatus))
                    throw new InvalidOperationException("An uncertain Instagram reservation must be reconciled before native correction.");
                // Operation IDs get the "appjob:" prefix and hashes get the "source-sha256:"
                // prefix in the written entry.
                reservations.Add(new
                {
                    workspaceId = workspace,
                    accountId = account,
                    dispatchOperationId = "appjob:" + job.Request.OperationId,
                    targetUtc = job.Request.TargetUtc.ToString("o"),
                    observedUtc = observed.ToString("o"),
                    status = capacityStatus,
                    mediaSha256 = "source-sha256:" + job.Request.Source.Hash
                });
            }
            var ledger = new
            {
                workspaceId = workspace, accountId = account, pageId = asset, iana = Iana(zone), timeZoneObservedUtc = proof.ObservedUtc.ToString("o"),
                timeZoneEvidence = proof.EvidenceKind
            };
            var file = new
            {
                source = "protected-instagram-local-jobs",
                workspace,
                account,
                retiredLegacy = true,
                updatedUtc = observed.ToString("o"),
                reservations
            };
            var document = new { ledger, file };
            // The snapshot goes into the policy directory, root, not the job store directory.
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "instagram-native-capacity-reservations.json");
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(document));
                // Cancellation is checked after the temp write but before the swap, so a cancelled
                // call leaves any previous snapshot untouched.
                ct.ThrowIfCancellationRequested();
                if (File.Exists(path)) File.Replace(temp, path, null, true);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            // Returns true only after the snapshot has been written.
            return true;
        }
        /// <summary>
        /// Only InstagramNativeUnifiedCorrectionAdapter instances are wrapped. Other adapters pass
        /// through unchanged, and the result is a new list.
        /// </summary>
        public List<IUnifiedCorrectionAdapter> Scope(IEnumerable<IUnifiedCorrectionAdapter> adapters)
        {
            return adapters.Select(a => a is InstagramNativeUnifiedCorrectionAdapter
                ? (IUnifiedCorrectionAdapter)new Scoped(a, this) : a).ToList();
        }
        /// <summary>
        /// Capability passes through to the inner adapter, but Supports is replaced by host.Own.
        /// Read and Apply check it again, so an expiry between Supports and Apply makes Apply
        /// throw.
        /// </summary>
        private sealed class Scoped : IUnifiedCorrectionAdapter, INativeScheduleCorrectionAdapter,
            IScopedUnifiedCorrectionAdapter
        {
            private readonly IUnifiedCorrectionAdapter inner; private readonly InstagramDisposableHost host;
            public Scoped(IUnifiedCorrectionAdapter value, InstagramDisposableHost owner) { inner = value; host = owner; }
            public UnifiedCorrectionCapability Capability { get { return inner.Capability; } }
            public bool Supports(UnifiedCorrectionAction a) { return host.Own(a); }
            public Task<UnifiedCorrectionObservation> ReadAsync(UnifiedCorrectionAction a, CancellationToken ct)
            {
                if (!Supports(a)) throw new InvalidOperationException("The disposable Instagram policy does not cover this exact action.");
                return inner.ReadAsync(a, ct);
            }
            public Task<UnifiedCorrectionObservation> ApplyAsync(UnifiedCorrectionAction a, Action claim, CancellationToken ct)
            {
                if (!Supports(a)) throw new InvalidOperationException("The disposable Instagram policy expired or changed.");
                return inner.ApplyAsync(a, claim, ct);
            }
        }
        /// <summary>
        /// Each failure throws an exception with a bracketed code. The action is returned only
        /// after the native read checks and PrepareCapacity have all passed.
        /// </summary>
        public async Task<UnifiedCorrectionAction> ReadTestAction(CancellationToken ct)
        {
            var action = new UnifiedCorrectionAction {
                WorkspaceId = workspace, Platform = "Instagram", AccountId = account, RemoteId = remote,
                Kind = "ScheduleUpdate", NewUtc = target};
            var proof = await Transport.ReadAsync(action, ct);
            if (!proof.CanReschedule) throw new InvalidOperationException("The exact Instagram test copy does not offer native Reschedule. [IG_TEST_RESCHEDULE_UNAVAILABLE]");
            if (!proof.ExactIdentityVerified || !proof.TimezoneVerified || !proof.IsScheduled)
                throw new InvalidOperationException("The Instagram test copy needs exact scheduled identity and timezone verification. [IG_TEST_NATIVE_PROOF_MISSING]");
            // The caption read from the post fills Title, OriginalCaption and OriginalTitle, and
            // the scheduled time becomes OldUtc.
            action.OldUtc = proof.ScheduledUtc;
            action.ObservedUtc = proof.ObservedUtc; action.Title = proof.Caption; action.OriginalCaption = proof.Caption;
            action.OriginalTitle = proof.Caption; action.Status = "Prepared";
            action.RequiredAction = "Disposable Instagram test only: review this exact native copy and later target. The worker checks the target day before changing it.";
            // The Id is assigned only after every other field on the action has been filled.
            action.Id = UnifiedScheduleCorrection.ActionId(action);
            if (!await PrepareCapacity(action, ct)) throw new InvalidOperationException("The Instagram test copy was read successfully, but fresh account-bound Planner timezone and protected target-capacity evidence are unavailable. No correction was submitted. [IG_TEST_CAPACITY_NOT_READY]");
            return action;
        }
        /// <summary>
        /// An active job is one for this Instagram account whose status is anything other than
        /// Cancelled.
        /// </summary>
        private bool IsActiveForAccount(InstagramLocalJob j) { return j.Request.InstagramId == account && j.Status != "Cancelled"; }
    }
}
