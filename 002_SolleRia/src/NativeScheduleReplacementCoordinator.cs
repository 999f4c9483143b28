/*
 * Replaces a natively scheduled platform video with a later-scheduled copy of the same reviewed
 * source file, and journals every step in an encrypted file kept for each workspace. Each public
 * entry point takes an exclusive lock file for the workspace and loads and verifies the journal.
 * It then moves one record through the phases and saves after each change. The provider does the
 * remote preflight, creation, readback and deletion. The coordinator checks every evidence object
 * it returns against the stored request and a fresh UTC clock. Creation and deletion go out
 * through callbacks that first journal a dispatch flag, so a resume reads back instead of
 * repeating the send, and deletion also needs a verified replacement and a matching approval that
 * expires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia {
    public sealed class NativeScheduleReplacementCoordinator {
        /// <summary>
        /// The provider is null only when the private constructor is used alone, as ReadSaved does,
        /// and that path never reaches a provider call. The clock is read through Now, which
        /// rejects any non-UTC value.
        /// </summary>
        private readonly string root; private readonly INativeScheduleReplacementProvider provider; private readonly Func<DateTime> clock;
        private NativeScheduleReplacementCoordinator(string directory, Func<DateTime> utcClock) {
            // The directory is resolved to a full path once. A null clock falls back to the system
            // UTC time.
            root = Path.GetFullPath(directory); clock = utcClock ?? (() => DateTime.UtcNow);
        }
        public NativeScheduleReplacementCoordinator(string directory, INativeScheduleReplacementProvider provider, Func<DateTime> utcClock = null) : this(directory, utcClock) {
            if (provider == null) throw new ArgumentNullException("provider");
            this.provider = provider;
        }
        /// <summary>
        /// Builds a coordinator without a provider, which is enough for Read because Read only
        /// locks, loads and copies.
        /// </summary>
        public static List<NativeScheduleReplacementRecord> ReadSaved(string directory, string workspace) {
            return new NativeScheduleReplacementCoordinator(directory, null).Read(workspace);
        }
        /// <summary>
        /// The limit of 16777216 characters is 16 × 1024 × 1024, so journals up to that size can be
        /// serialized and deserialized.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16777216 }; }
        /// <summary>
        /// Round-trips through JSON to produce detached objects. Callers and the provider receive
        /// copies, so their changes never reach the journal records.
        /// </summary>
        private static T Copy<T>(T x) { return Json().Deserialize<T>(Json().Serialize(x)); }
        /// <summary>
        /// Produces the 64-character lowercase hex SHA-256 of the UTF-8 text. It is used for
        /// journal file names and record ids.
        /// </summary>
        private static string Hash(string x) { using (var a = SHA256.Create()) return BitConverter.ToString(a.ComputeHash(Encoding.UTF8.GetBytes(x))).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// An accepted id is non-blank, has at most 256 characters and contains no control
        /// characters.
        /// </summary>
        private static bool Id(string x) { return !String.IsNullOrWhiteSpace(x) && x.Length <= 256 && !x.Any(Char.IsControl); }
        /// <summary>
        /// Only exactly 64 lowercase hex characters pass, which matches the lowercase form computed
        /// in VerifyLocalSource. An uppercase digest is rejected.
        /// </summary>
        private static bool Sha(string s) { return s != null && s.Length == 64 && s.All(c => (c>='0'&&c<='9')||(c>='a'&&c<='f')); }
        private static bool Utc(DateTime t) { return t.Kind == DateTimeKind.Utc; }
        /// <summary>
        /// The workspace text is hashed, so it never becomes a path segment. The journal is
        /// root/&lt;64 hex&gt;.native-replacement.vault.
        /// </summary>
        private string PathFor(string workspace) { if (!Id(workspace)) throw new ArgumentException("An exact creator workspace is required."); return Path.Combine(root, Hash(workspace) + ".native-replacement.vault"); }
        /// <summary>
        /// The lock file is opened with FileShare.None, so a second opener fails while this stream
        /// is held. Callers keep it for the whole load-modify-save, including the awaited provider
        /// calls.
        /// </summary>
        private FileStream Lease(string w) { Directory.CreateDirectory(root); return new FileStream(PathFor(w)+".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        /// <summary>
        /// This extra entropy for the data protection API ties the ciphertext to the workspace id.
        /// A vault file decrypted under another workspace's id fails to unprotect.
        /// </summary>
        private byte[] Entropy(string w) { return Encoding.UTF8.GetBytes("Midnight|NativeScheduleReplacement|v1|"+w); }
        // Versions stored before diagnostics received the later safety clauses use
        // this exact canonical serialization of the original core intent alone.
        private static string Fingerprint(NativeScheduleReplacementRequest r) {
            // When none of the newer fields is set, the fixed key list below is hashed. When any
            // of them is set, the whole serialized request is hashed, with the literal text for a
            // false TargetCoverageReviewed removed first. The result is the record Id, and Load
            // recomputes it for every record.
            if (r.ReplacementSettingsJson == null && !r.ReplacementSettingsReviewed && r.ReplacementSettingsPolicyRevision == null && r.KnownOriginalJson == null && !r.TargetCoverageReviewed) {
                var core = new Dictionary<string,object> {{"OperationId",r.OperationId},{"WorkspaceId",r.WorkspaceId},{"Platform",r.Platform},{"AccountId",r.AccountId},{"OldRemoteId",r.OldRemoteId},{"OldTargetUtc",r.OldTargetUtc},{"NewTargetUtc",r.NewTargetUtc},{"SourcePath",r.SourcePath},{"SourceSha256",r.SourceSha256},{"Title",r.Title},{"Caption",r.Caption},{"DisclosureJson",r.DisclosureJson}};
                return Hash(Json().Serialize(core));
            }
            return Hash(Json().Serialize(r).Replace(",\"TargetCoverageReviewed\":false", ""));
        }
        /// <summary>
        /// A missing file gives an empty vault for the workspace.
        /// </summary>
        private NativeReplacementVault Load(string w) {
            var p=PathFor(w); if(!File.Exists(p)) return new NativeReplacementVault{WorkspaceId=w,Records=new List<NativeScheduleReplacementRecord>()};
            // The vault is accepted only if it decrypts for the current user and names this
            // workspace. It must also hold a non-null list of at most 10000 records, each with a
            // request for this workspace and an Id equal to its recomputed fingerprint. Every
            // failure, whether in decryption, parsing or these checks, becomes one
            // InvalidOperationException.
            try { var v=Json().Deserialize<NativeReplacementVault>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p),Entropy(w),DataProtectionScope.CurrentUser))); if(v!=null&&v.WorkspaceId==w&&v.Records!=null&&v.Records.Count<=10000&&!v.Records.Any(r=>r==null||r.Request==null||r.Request.WorkspaceId!=w||r.Id!=Fingerprint(r.Request))) return v; throw new Exception(); }
            catch { throw new InvalidOperationException("Replacement records cannot be verified. Originals and journal files were preserved; do not create another copy."); }
        }
        /// <summary>
        /// Encrypts the vault and writes it to a uniquely named temp file created new, flushed to
        /// disk. It then swaps that file in with File.Replace, keeping a .bak of the previous
        /// vault, or moves it into place on the first save. The finally block removes the temp file
        /// if neither step consumed it.
        /// </summary>
        private void Save(NativeReplacementVault v) {
            var p=PathFor(v.WorkspaceId); var tmp=p+"."+Guid.NewGuid().ToString("N")+".tmp"; var b=ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(v)),Entropy(v.WorkspaceId),DataProtectionScope.CurrentUser);
            try { using(var s=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { s.Write(b,0,b.Length); s.Flush(true); } if(File.Exists(p)) File.Replace(tmp,p,p+".bak",true); else File.Move(tmp,p); }
            finally { if(File.Exists(tmp)) File.Delete(tmp); }
        }
        private DateTime Now() { var now=clock(); if(!Utc(now)) throw new InvalidOperationException("An exact UTC clock is required."); return now; }
        /// <summary>
        /// An observation counts as fresh if it is no more than 10 seconds ahead of now and no more
        /// than 2 minutes behind. With now at 12:00:00, the window runs from 11:58:00 to 12:00:10.
        /// </summary>
        private bool Fresh(DateTime t) { var now=Now(); return Utc(t)&&t<=now.AddSeconds(10)&&t>=now.AddMinutes(-2); }
        /// <summary>
        /// Every phase change is persisted at once, so the file on disk shows the last step taken
        /// before the next remote call.
        /// </summary>
        private void Phase(NativeReplacementVault v,NativeScheduleReplacementRecord r,string phase,string message) { r.Phase=phase; r.Message=message; r.UpdatedUtc=Now(); Save(v); }
        // Blank names are preserved exactly. Do not trim, canonicalize or reinterpret them.
        private static bool TextEqual(string a, string b) { return String.Equals(a??"",b??"",StringComparison.Ordinal); }
        /// <summary>
        /// Workspace, platform and account must all match exactly.
        /// </summary>
        private static bool Scope(NativeScheduleReplacementRequest r,string w,string p,string a) { return r.WorkspaceId==w&&r.Platform==p&&r.AccountId==a; }
        private void Validate(NativeScheduleReplacementRequest r) {
            // The new target must be later than the old one and more than two minutes ahead of
            // now. With now at 10:00:00 UTC, 10:02:00 is rejected and 10:02:01 passes. The
            // platform must be one of four listed names and the source path must be absolute. Only
            // then is the file rehashed.
            if(r==null||!Id(r.OperationId)||!Id(r.WorkspaceId)||!new[]{"TikTok","Instagram","Facebook", "YouTube"}.Contains(r.Platform)||!Id(r.AccountId)||!Id(r.OldRemoteId)||!Utc(r.OldTargetUtc)||!Utc(r.NewTargetUtc)||r.NewTargetUtc<=Now().AddMinutes(2)||r.NewTargetUtc<=r.OldTargetUtc||!Sha(r.SourceSha256)||String.IsNullOrWhiteSpace(r.SourcePath)||!Path.IsPathRooted(r.SourcePath)) throw new ArgumentException("Bind the exact creator, old platform video and target, reviewed source, and a later future release.");
            VerifyLocalSource(r);
        }
        /// <summary>
        /// Streams the file contents through SHA-256 and compares the lowercase hex with the
        /// reviewed digest. A missing or locked file throws from the FileStream constructor.
        /// </summary>
        private static void VerifyLocalSource(NativeScheduleReplacementRequest r) {
            using (var file=new FileStream(r.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha=SHA256.Create()) {
                var actual=BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant();
                if(actual!=r.SourceSha256) throw new InvalidOperationException("Source content changed; the original platform copy is preserved.");
            }
        }
        private void CheckPreflight(NativeScheduleReplacementRequest r,NativeReplacementPreflight e) {
            // Because && binds tighter than ||, the coverage flags, the review flag and the
            // coverage scope are required only when the native queue read was incomplete. Capacity
            // and the old native schedule must be verified in every case.
            if(e==null||!Scope(r,e.WorkspaceId,e.Platform,e.AccountId)||e.OldRemoteId!=r.OldRemoteId||!Utc(e.OldTargetUtc)||!Utc(e.NewTargetUtc)||e.OldTargetUtc!=r.OldTargetUtc||e.NewTargetUtc!=r.NewTargetUtc||e.SourceSha256!=r.SourceSha256||!TextEqual(e.Title, r.Title)||!TextEqual(e.Caption, r.Caption)||!TextEqual(e.DisclosureJson, r.DisclosureJson)||!Fresh(e.ObservedUtc)||!e.IdentityVerified||!e.SourceVerified||(!e.NativeQueueComplete && (!e.TargetCoverageVerified || !r.TargetCoverageReviewed || e.CoverageScope!="native-rendered-target-date") || !e.CapacityVerified || !e.OldNativeScheduleVerified)) throw new InvalidOperationException("Fresh exact native schedule, creator, source, preserved metadata and target capacity must be verified.");
        }
        private void CheckReplacement(NativeScheduleReplacementRecord record,NativeReplacementEvidence e) {
            var r=record.Request;
            // Once a replacement id is journaled, the evidence must name that same id. It must
            // also differ from the old id, match the new target, and keep that target more than
            // two minutes in the future.
            if(e==null||!Scope(r,e.WorkspaceId,e.Platform,e.AccountId)||!Id(e.ReplacementRemoteId)||e.ReplacementRemoteId==r.OldRemoteId||(record.ReplacementRemoteId!=null&&record.ReplacementRemoteId!=e.ReplacementRemoteId)||e.TargetUtc!=r.NewTargetUtc||!Utc(e.TargetUtc)||e.TargetUtc<=Now().AddMinutes(2)||e.SourceSha256!=r.SourceSha256||!TextEqual(e.Title, r.Title)||!TextEqual(e.Caption, r.Caption)||!TextEqual(e.DisclosureJson, r.DisclosureJson)||!Fresh(e.ObservedUtc)||!e.NativeScheduled||!e.IdentityVerified||!e.SourceVerified||!e.ExactReadComplete) throw new InvalidOperationException("The later native replacement is not fully verified. The old copy stays untouched.");
        }
        /// <summary>
        /// Absence counts only when the evidence is fresh, names the same old copy and old target,
        /// and confirms identity, exact absence and a complete read.
        /// </summary>
        private bool Absent(NativeScheduleReplacementRequest r,NativeOldAbsenceEvidence e) { return e!=null&&Scope(r,e.WorkspaceId,e.Platform,e.AccountId)&&e.OldRemoteId==r.OldRemoteId&&Utc(e.OldTargetUtc)&&e.OldTargetUtc==r.OldTargetUtc&&Fresh(e.ObservedUtc)&&e.IdentityVerified&&e.ExactAbsenceVerified&&e.CompleteRead; }
        public Task<NativeScheduleReplacementRecord> StageReviewedAsync(NativeScheduleReplacementRequest input, CancellationToken cancellation) {
            // Staging also requires both review flags and a non-blank KnownOriginalJson.
            // Validation hashes the source before the lock is taken.
            var r=Copy(input); cancellation.ThrowIfCancellationRequested(); Validate(r); if(!r.ReplacementSettingsReviewed||!r.TargetCoverageReviewed||String.IsNullOrWhiteSpace(r.KnownOriginalJson)) throw new InvalidOperationException("Review the exact replacement settings and target coverage before staging.");
            using(Lease(r.WorkspaceId)){
                // Any record with the same operation id, or the same platform, account and old
                // video, blocks a new record. Exactly one match with the same fingerprint is
                // returned unchanged, which makes repeated staging idempotent.
                var v=Load(r.WorkspaceId); var same=v.Records.Where(x=>x.Request.OperationId==r.OperationId||(x.Request.Platform==r.Platform&&x.Request.AccountId==r.AccountId&&x.Request.OldRemoteId==r.OldRemoteId)).ToList(); if(same.Count>0){ if(same.Count!=1||same[0].Id!=Fingerprint(r)) throw new InvalidOperationException("A different replacement operation already owns this original."); return Task.FromResult(Copy(same[0])); }
                // The new record stays in the Reviewed phase, and no provider call is made.
                cancellation.ThrowIfCancellationRequested(); var rec=new NativeScheduleReplacementRecord{Id=Fingerprint(r),Request=r,Phase="Reviewed",UpdatedUtc=Now(),Message="Reviewed replacement saved. No upload or deletion has been sent."}; v.Records.Add(rec); Save(v); return Task.FromResult(Copy(rec));
            }
        }
        public async Task<NativeScheduleReplacementRecord> ExecuteReviewedAsync(NativeScheduleReplacementRequest input,Action beforeDispatch,CancellationToken cancellation) {
            // The caller must resupply the exact staged request, because the record is found by
            // recomputing its fingerprint.
            var r=Copy(input); cancellation.ThrowIfCancellationRequested(); Validate(r); if(beforeDispatch==null) throw new ArgumentNullException("beforeDispatch");
            using(Lease(r.WorkspaceId)){
                // The record must still be Reviewed, with no dispatch flag set and no replacement
                // id.
                var v=Load(r.WorkspaceId); var rec=v.Records.SingleOrDefault(x=>x.Id==Fingerprint(r)); if(rec==null||rec.Phase!="Reviewed"||rec.CreationDispatched||rec.DeletionDispatched||rec.ReplacementRemoteId!=null) throw new InvalidOperationException("Only the exact staged review can begin. Recover existing operations without another upload.");
                // beforeDispatch runs under the lock before Preparing is saved. If it throws, the
                // record stays Reviewed.
                cancellation.ThrowIfCancellationRequested(); beforeDispatch(); Phase(v,rec,"Preparing","Reviewed unified operation started; recovery must inspect this journal before retrying."); return await ResumeLocked(v,rec,cancellation);
            }
        }
        /// <summary>
        /// Returns detached copies of all records, read under the lock.
        /// </summary>
        public List<NativeScheduleReplacementRecord> Read(string workspace) { using(Lease(workspace)) return Copy(Load(workspace).Records); }
        public async Task<NativeScheduleReplacementRecord> ChooseManualCleanupAsync(string workspace,string journalId,CancellationToken cancellation) {
            using(Lease(workspace)){
                var v=Load(workspace);
                // Single throws if no record has this journal id.
                var rec=v.Records.Single(x=>x.Id==journalId);
                if(rec.DeletionDispatched||rec.Phase=="Complete"||!rec.CreationDispatched||String.IsNullOrEmpty(rec.ReplacementRemoteId)) throw new InvalidOperationException("A verified later copy is required before choosing manual cleanup.");
                // The replacement is read back again, and the saved claim is not trusted.
                var current=await provider.VerifyReplacementAsync(Copy(rec.Request),rec.ReplacementRemoteId,cancellation);
                var evidence=current; CheckReplacement(rec,evidence);
                // Clearing the challenge means a delete approval built from it can no longer
                // match. Later resumes stop at AwaitingManualCleanup.
                rec.ManualCleanupRequested=true; rec.DeleteApprovalChallenge=null;
                Phase(v,rec,"AwaitingManualCleanup","Later copy "+rec.ReplacementRemoteId+" is verified. Old copy "+rec.Request.OldRemoteId+" still needs removal in TikTok. This is not a completed schedule correction.");
                return Copy(rec);
            }
        }
        /// <summary>
        /// Unlike staging, preparation needs no review flags. A known operation id with the same
        /// fingerprint resumes, and a different fingerprint throws.
        /// </summary>
        public async Task<NativeScheduleReplacementRecord> PrepareAsync(NativeScheduleReplacementRequest input,CancellationToken cancellation) {
            var r=Copy(input); Validate(r);
            using(Lease(r.WorkspaceId)){
                var v=Load(r.WorkspaceId); var existing=v.Records.FirstOrDefault(x=>x.Request.OperationId==r.OperationId);
                if(existing!=null) { if(existing.Id!=Fingerprint(r)) throw new InvalidOperationException("This operation is already bound to a different replacement intent."); return await ResumeLocked(v,existing,cancellation); }
                // Any other operation on the same platform, account and old video blocks a second
                // copy.
                if(v.Records.Any(x=>x.Request.Platform==r.Platform&&x.Request.AccountId==r.AccountId&&x.Request.OldRemoteId==r.OldRemoteId)) throw new InvalidOperationException("This old video already has a replacement operation. Resume its readback instead of creating another copy.");
                var rec=new NativeScheduleReplacementRecord{Id=Fingerprint(r),Request=r,Phase="Preparing",UpdatedUtc=Now()}; v.Records.Add(rec); Save(v);
                return await ResumeLocked(v,rec,cancellation);
            }
        }
        public async Task<NativeScheduleReplacementRecord> ResumeAsync(string workspace,string id,CancellationToken cancellation) {
            using(Lease(workspace)){
                // Single throws if the id is not in the journal.
                var v=Load(workspace); var rec=v.Records.Single(x=>x.Id==id); return await ResumeLocked(v,rec,cancellation);
            }
        }
        private async Task<NativeScheduleReplacementRecord> ResumeLocked(NativeReplacementVault v,NativeScheduleReplacementRecord record,CancellationToken cancellation) {
            // Complete records are returned untouched.
            if(record.Phase=="Complete") return Copy(record);
            try {
            cancellation.ThrowIfCancellationRequested();
            // An old copy removed outside this flow is detected first. A verified absence
            // completes the record without any approval or delete, once the replacement has been
            // read back.
            if(record.CreationDispatched&&!String.IsNullOrEmpty(record.ReplacementRemoteId)&&provider is INativeExternalRemovalRecovery) {
                var external=await ((INativeExternalRemovalRecovery)provider).ReconcileRemovalAsync(Copy(record.Request),cancellation);
                // If the replacement was never verified, with ReplacementVerifiedUtc still the
                // default value, it is read back and checked before the record completes.
                if(Absent(record.Request,external)) { if(record.ReplacementVerifiedUtc==default(DateTime)) { var verified=await provider.VerifyReplacementAsync(Copy(record.Request),record.ReplacementRemoteId,cancellation); CheckReplacement(record,verified); record.ReplacementVerifiedUtc=verified.ObservedUtc; } Phase(v,record,"Complete","Later replacement verified; exact old copy confirmed unavailable and absent from the native collection."); return Copy(record); }
            }
            // After a deletion dispatch, only an absence readback happens, and deletion is never
            // sent again here.
            if(record.DeletionDispatched) { var current=await provider.VerifyOldAbsentAsync(Copy(record.Request),cancellation); var absent=current;
                // If the provider fresh-reports that the deletion never went out, the dispatch
                // flag, approval and challenge are cleared. The method then runs again,
                // reverifying the replacement and issuing a new challenge.
                if(absent!=null&&absent.DeletionNotDispatched&&Scope(record.Request,absent.WorkspaceId,absent.Platform,absent.AccountId)&&absent.OldRemoteId==record.Request.OldRemoteId&&absent.OldTargetUtc==record.Request.OldTargetUtc&&Utc(absent.ObservedUtc)&&absent.ObservedUtc>=Now().AddMinutes(-2)&&absent.ObservedUtc<=Now().AddSeconds(10)) { record.DeletionDispatched=false; record.AppliedDeleteApproval=null; record.DeleteApprovalChallenge=null; Phase(v,record,"ReplacementVerified","Worker confirmed deletion never reached its durable claim. Reverify the saved pair before a new approval."); return await ResumeLocked(v,record,cancellation); }
                // A verified absence completes the record. Anything else leaves it at
                // NeedsAttention.
                if(Absent(record.Request,absent)) Phase(v,record,"Complete","Later replacement verified; exact old copy confirmed absent."); else Phase(v,record,"NeedsAttention","Deletion outcome needs exact complete readback. No deletion or upload was repeated."); return Copy(record); }
            // Creation was flagged but no id was saved. A recovery-capable provider may confirm
            // that nothing was submitted, and then the flag is cleared so the block below creates
            // again.
            if(record.CreationDispatched&&String.IsNullOrEmpty(record.ReplacementRemoteId)&&provider is INativePreparationRecovery&&await((INativePreparationRecovery)provider).RecoverBeforeUploadAsync(Copy(record.Request),cancellation)) { record.CreationDispatched=false; Phase(v,record,"Preparing","Native receipt confirms no Schedule submission was dispatched. Rechecking the same operation."); }
            if(!record.CreationDispatched) {
                Validate(record.Request); var preflight=await provider.PreflightAsync(Copy(record.Request),cancellation); CheckPreflight(record.Request,preflight);
                Phase(v,record,"Creating","Preparing the exact later native scheduled copy.");
                // The provider must call the callback right before sending. The callback rehashes
                // the source, rechecks the preflight, which must still be within two minutes, and
                // persists CreationDispatched. The source stays open with read-only sharing during
                // CreateAsync.
                bool dispatched=false; string created; using(var source=new FileStream(record.Request.SourcePath,FileMode.Open,FileAccess.Read,FileShare.Read)) created=await provider.CreateAsync(Copy(record.Request),()=>{ if(dispatched) throw new InvalidOperationException("Creation dispatch was already recorded."); cancellation.ThrowIfCancellationRequested(); Validate(record.Request); CheckPreflight(record.Request,preflight); record.CreationDispatched=true; Phase(v,record,"Creating","Creation dispatched; resume will read back before any further action."); dispatched=true; },cancellation);
                // A provider that returns without calling the callback causes a throw. The general
                // handler below then marks the record NeedsAttention.
                if(!dispatched) throw new InvalidOperationException("Provider did not record its dispatch before sending.");
                // A rejected id leaves CreationDispatched true with no id saved, so a later resume
                // goes through the recovery check above.
                if(!Id(created)||created==record.Request.OldRemoteId) throw new InvalidOperationException("Replacement identity was not confirmed.");
                record.ReplacementRemoteId=created; Phase(v,record,"AwaitingReplacementVerification","Reading the exact native replacement back.");
            }
            // This is the first readback for a new copy and a fresh readback on resume. It
            // verifies the stored or newly returned replacement id.
            var replacement=await provider.VerifyReplacementAsync(Copy(record.Request),record.ReplacementRemoteId,cancellation); CheckReplacement(record,replacement);
            record.ReplacementRemoteId=replacement.ReplacementRemoteId;
            record.ReplacementVerifiedUtc=replacement.ObservedUtc;
            Phase(v,record,"ReplacementVerified","Later native copy, source, identity, target and metadata verified.");
            // Once manual cleanup is chosen, the flow stops here and deletion is never offered.
            if(record.ManualCleanupRequested) {
                Phase(v,record,"AwaitingManualCleanup","Later copy verified. Remove the exact old copy in TikTok; this operation remains unfinished until native absence can be verified.");
                return Copy(record);
            }
            // An existing challenge is kept, so resuming again does not invalidate an approval
            // already built from it.
            if(String.IsNullOrEmpty(record.DeleteApprovalChallenge))
                record.DeleteApprovalChallenge=Guid.NewGuid().ToString("N");
            Phase(v,record,"AwaitingDeleteApproval","The old copy remains. Specific permanent-delete approval is required for these exact two copies.");
            } catch(OperationCanceledException) {
                // Cancellation is journaled and then rethrown. The message depends on whether
                // creation was already dispatched.
                Phase(v,record,"NeedsAttention",record.CreationDispatched?"Interrupted operation needs readback. No upload will be replayed.":"Preparation cancelled before upload.");
                throw;
            } catch {
                // Any other failure is swallowed. The record is saved as NeedsAttention and
                // returned to the caller instead of throwing.
                Phase(v,record,"NeedsAttention","Replacement needs exact verification. Original copy preserved; no ambiguous operation will be replayed.");
            }
            return Copy(record);
        }
        /// <summary>
        /// The approval must carry this exact sentence, built from the two ids it names.
        /// </summary>
        public static string RequiredApprovalText(string oldId,string newId) { return "Permanently delete only old video "+oldId+" after verifying replacement "+newId+"."; }
        /// <summary>
        /// Approval requires the AwaitingDeleteApproval phase and the current challenge. The ids,
        /// digest and targets must match the record. ApprovedUtc must not be in the future or
        /// earlier than the replacement readback. ExpiresUtc must be in the future and at most 15
        /// minutes after approval: approved at 10:00, an expiry of 10:15 passes until then, and
        /// 10:15:01 is rejected.
        /// </summary>
        private void CheckApproval(NativeScheduleReplacementRecord r,NativeReplacementDeleteApproval a) { var n=Now(); if(a==null||r.Phase!="AwaitingDeleteApproval"||r.DeletionDispatched||a.OperationJournalId!=r.Id||String.IsNullOrEmpty(r.DeleteApprovalChallenge)||a.Challenge!=r.DeleteApprovalChallenge||!Scope(r.Request,a.WorkspaceId,a.Platform,a.AccountId)||a.OldRemoteId!=r.Request.OldRemoteId||a.ReplacementRemoteId!=r.ReplacementRemoteId||a.SourceSha256!=r.Request.SourceSha256||a.OldTargetUtc!=r.Request.OldTargetUtc||a.NewTargetUtc!=r.Request.NewTargetUtc||!Utc(a.ApprovedUtc)||!Utc(a.ExpiresUtc)||a.ApprovedUtc>n||a.ApprovedUtc<r.ReplacementVerifiedUtc||a.ExpiresUtc<=n||a.ExpiresUtc>a.ApprovedUtc.AddMinutes(15)||a.ExpiresUtc<=a.ApprovedUtc||a.ApprovalText!=RequiredApprovalText(a.OldRemoteId,a.ReplacementRemoteId)) throw new InvalidOperationException("A fresh explicit permanent-delete approval for these exact verified copies is required."); }
        public async Task<NativeScheduleReplacementRecord> ApproveDeleteAsync(NativeReplacementDeleteApproval approval,CancellationToken cancellation) {
            if(approval==null) throw new ArgumentNullException("approval");
            approval=Copy(approval);
            using(Lease(approval.WorkspaceId)) {
                var v=Load(approval.WorkspaceId); var r=v.Records.Single(x=>x.Id==approval.OperationJournalId);
                // The first check runs before any provider call.
                CheckApproval(r,approval);
                try {
                    Validate(r.Request); var preflight=await provider.PreflightAsync(Copy(r.Request),cancellation); CheckPreflight(r.Request,preflight);
                    var replacement=await provider.VerifyReplacementAsync(Copy(r.Request),r.ReplacementRemoteId,cancellation); CheckReplacement(r,replacement);
                    // The approval is checked again because the preflight and the readback took
                    // time and may have let it expire.
                    CheckApproval(r,approval);
                    bool dispatched=false;
                    // The callback rechecks everything, saves the applied approval, and clears the
                    // challenge so the same approval cannot be reused. It persists the Deleting
                    // phase before the provider sends.
                    await provider.DeleteOldAsync(Copy(r.Request),r.ReplacementRemoteId,Copy(approval),()=>{ if(dispatched) throw new InvalidOperationException("Deletion dispatch was already recorded."); cancellation.ThrowIfCancellationRequested(); CheckApproval(r,approval); Validate(r.Request); CheckPreflight(r.Request,preflight); CheckReplacement(r,replacement); r.AppliedDeleteApproval=Copy(approval); r.DeletionDispatched=true; r.DeleteApprovalChallenge=null; Phase(v,r,"Deleting","Exact old-copy deletion dispatched; outcome requires complete readback."); dispatched=true; },cancellation);
                    if(!dispatched) throw new InvalidOperationException("Provider did not journal deletion before sending.");
                    var post=await provider.VerifyOldAbsentAsync(Copy(r.Request),cancellation); var postAbsence=post;
                    // On failure, DeletionDispatched stays true, so a resume takes the
                    // absence-readback path.
                    if(!Absent(r.Request,postAbsence)) throw new InvalidOperationException("Old copy absence is unverified.");
                    Phase(v,r,"Complete","Later replacement retained; exact old copy confirmed absent.");
                } catch(OperationCanceledException) { Phase(v,r,"NeedsAttention","Interrupted deletion requires complete readback. No deletion will be replayed."); throw; }
                catch { Phase(v,r,"NeedsAttention","Exact deletion or replacement verification needs attention. No operation will be replayed."); }
                // The record is returned as a copy, whatever phase it reached.
                return Copy(r);
            }
        }
    }
}
