/*
 * Keeps per-creator, per-account replacement state for re-releasing existing Instagram media at a
 * later date, stored as encrypted vault files under a hashed scope directory. A creator first
 * saves a freshly reviewed policy. QueueReviewedAsync then validates the request against that
 * policy and against fresh evidence, writes a record and queues the job with the job repository.
 * RefreshRecords copies the job's current state back into each record, and ConfirmManualCleanup
 * marks the old copy as manually reviewed once a job exists. Each of these three writers holds the
 * scope's lock file while it works.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>
    /// Manual Instagram old-copy replacement path for the current exact media.  It queues a later release
    /// through the local Instagram job repository and records the manual review of the old native copy;
    /// it never deletes or edits the old native post.
    /// </summary>
    public sealed class InstagramLegacyReplacementService
    {
        /// <summary>
        /// The evidence callback supplies observations of the old copy, and the injected clock lets
        /// tests control every time-window check.
        /// </summary>
        private readonly string root; private readonly InstagramLocalJobRepository jobs; private readonly Func<InstagramLegacyReplacementRequest, CancellationToken, Task<InstagramLegacyReplacementEvidence>> evidence; private readonly Func<DateTime> clock;
        /// <summary>
        /// The 16777216-character limit (16 MiB) applies to both serializing and deserializing
        /// vault payloads.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16777216 }; }
        /// <summary>
        /// Returns 64 lowercase hex characters of the SHA-256 of the UTF-8 bytes; the same input
        /// always gives the same hash, which the derived ids and file names rely on.
        /// </summary>
        private static string Hash(string v){ using(var a=SHA256.Create()) return BitConverter.ToString(a.ComputeHash(Encoding.UTF8.GetBytes(v))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Deep-copies through a JSON round trip, so later changes to the caller's object cannot
        /// alter validated or stored state.
        /// </summary>
        private static T Copy<T>(T v){ return Json().Deserialize<T>(Json().Serialize(v)); }
        public InstagramLegacyReplacementService(string directory, InstagramLocalJobRepository repository, Func<InstagramLegacyReplacementRequest, CancellationToken, Task<InstagramLegacyReplacementEvidence>> readEvidence, Func<DateTime> utcClock = null)
        { if(repository==null || readEvidence==null) throw new ArgumentException("Exact source evidence and the actual Instagram job repository are required."); root=Path.GetFullPath(directory); jobs=repository; evidence=readEvidence; clock=utcClock ?? new Func<DateTime>(()=>DateTime.UtcNow); }
        /// <summary>
        /// The workspace must be 1–128 characters with no control characters, and the account must
        /// be 1–40 ASCII digits; a null account becomes "" and fails.
        /// </summary>
        private static void Scope(string w,string a){ if(String.IsNullOrWhiteSpace(w)||w.Length>128||w.Any(Char.IsControl)||!Regex.IsMatch(a??"","^[0-9]{1,40}$")) throw new ArgumentException("Choose the exact creator and Instagram account."); }
        private string ScopePath(string w,string a)
        { Scope(w,a); return Path.Combine(root, Hash(w+"|"+a).Substring(0,32)); }
        /// <summary>
        /// The DPAPI entropy binds each vault to its workspace and account, so a vault moved to
        /// another scope fails Unprotect and Read throws.
        /// </summary>
        private byte[] Entropy(string w,string a){ return Encoding.UTF8.GetBytes("Midnight|IGLegacyReplacement|"+w+"|"+a); }
        private void Write<T>(string p,T v,string w,string a){
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // CurrentUser scope means only the same Windows user can decrypt the file.
            var protectedData=ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(v)),Entropy(w,a),DataProtectionScope.CurrentUser);
            var temp=p+"."+Guid.NewGuid().ToString("N")+".tmp";
            try{
                // CreateNew requires a unique temp file, and Flush(true) pushes the bytes to disk
                // before the swap, so a crash never leaves a half-written target.
                using(var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ s.Write(protectedData,0,protectedData.Length); s.Flush(true); }
                // Replacing an existing vault keeps the previous contents as a ".bak" file; the
                // finally block removes the temp file if the swap failed.
                if(File.Exists(p)) File.Replace(temp,p,p+".bak",true); else File.Move(temp,p);
            }finally{ if(File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Every failure is rewrapped, including a missing file, wrong user, wrong scope or bad
        /// JSON, so callers see one message telling them to keep the file rather than recreate it.
        /// </summary>
        private T Read<T>(string p,string w,string a){ try{ return Json().Deserialize<T>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p),Entropy(w,a),DataProtectionScope.CurrentUser)));}catch(Exception ex){ throw new InvalidOperationException("Saved Instagram replacement review cannot be read. Preserve it and do not create another copy.",ex);} }
        public InstagramLegacyReplacementPolicy ReadPolicy(string w,string a){
            var p=Path.Combine(ScopePath(w,a),"policy.vault"); if(!File.Exists(p)) return null;
            // Returns null when no policy exists; a stored policy whose ids differ from the
            // requested scope is rejected.
            var v=Read<InstagramLegacyReplacementPolicy>(p,w,a); if(v==null||v.WorkspaceId!=w||v.InstagramId!=a) throw new InvalidOperationException("Replacement policy scope changed."); return v;
        }
        public void SavePolicy(InstagramLegacyReplacementPolicy input)
        {
            // The clock must produce UTC, and the DateTime Kind is checked on the caller's value
            // rather than on the copy.
            var v=Copy(input); Scope(v.WorkspaceId,v.InstagramId); var now=clock(); if(now.Kind!=DateTimeKind.Utc) throw new InvalidOperationException("Review manual old-copy cleanup and app-open scheduling for this creator first.");
            // The review time must fall in the last five minutes: with now at 12:00, 11:56 is
            // accepted, while 11:54 and 12:01 are rejected.
            if(input.ReviewedUtc.Kind!=DateTimeKind.Utc || v.ReviewedUtc>now || v.ReviewedUtc<now.AddMinutes(-5) || v.Revision!="ig-manual-cleanup-v1" || !v.ManualOldCleanupAccepted || !v.AppOpenSchedulingAccepted) throw new InvalidOperationException("Review manual old-copy cleanup and app-open scheduling for this creator first.");
            Write(Path.Combine(ScopePath(v.WorkspaceId,v.InstagramId),"policy.vault"),v,v.WorkspaceId,v.InstagramId);
        }
        /// <summary>
        /// The id is deterministic for identical request contents, and any changed field yields a
        /// different operation and record file.
        /// </summary>
        public static string OperationId(InstagramLegacyReplacementRequest r){ return "ig-replace-"+Hash(Json().Serialize(r)); }
        public List<InstagramLegacyReplacementRecord> ReadRecords(string w,string a)
        {
            var d=ScopePath(w,a); if(!Directory.Exists(d)) return new List<InstagramLegacyReplacementRecord>();
            // One record with the wrong scope, or whose stored operation id no longer matches its
            // request, makes the whole read throw.
            return Directory.GetFiles(d,"replacement-*.vault").Select(p=>Read<InstagramLegacyReplacementRecord>(p,w,a)).Select(v=>{ if(v==null||v.Request==null||v.Request.WorkspaceId!=w||v.Request.InstagramId!=a||v.JobOperationId!=OperationId(v.Request)) throw new InvalidOperationException("Replacement records changed scope or intent."); return v; }).ToList();
        }
        public List<InstagramLegacyReplacementRecord> RefreshRecords(string workspace,string account)
        {
            var d=ScopePath(workspace,account); Directory.CreateDirectory(d);
            // A FileShare.None handle on the lock file makes refresh, confirm and queue for the
            // same scope exclusive; a concurrent opener fails with an IOException instead of
            // waiting.
            using(var inter=new FileStream(Path.Combine(d,"replacement.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
            var records=ReadRecords(workspace,account); var currentJobs=jobs.Read(workspace);
            foreach(var record in records){
                // The account, operation, source hash and target time must all match; with zero
                // matches or several, the record is returned unchanged and is not rewritten.
                var matches=currentJobs.Where(j=>j.Request.OperationId==record.JobOperationId && j.Request.InstagramId==account && j.Request.Source.Hash==record.Request.Source.Hash && j.Request.TargetUtc==record.Request.TargetUtc).ToList();
                if(matches.Count!=1) continue; var job=matches[0]; record.JobId=job.Id; record.JobStatus=job.Status; record.PublishedRemoteId=job.RemoteId;
                // The status joins a job part and a cleanup part: a "Failed" job with no absence
                // review gives "AppJobFailedManualCleanupPending", and "Published" needs a
                // non-blank remote id, otherwise it becomes "AppJobPublished…".
                record.Status=(job.Status=="Published"&&!String.IsNullOrWhiteSpace(job.RemoteId)?"Published":job.Status=="AppScheduled"?"AppScheduled":"AppJob"+job.Status)+((record.Request.OldAbsenceReviewed||record.OldAbsenceManuallyReviewed)?"OldAbsenceReviewed":"ManualCleanupPending");
                record.UpdatedUtc=clock(); Write(Path.Combine(ScopePath(workspace,account),"replacement-"+Hash(record.JobOperationId).Substring(0,32)+".vault"),record,workspace,account);
            }
            return records;
            }
        }
        public InstagramLegacyReplacementRecord ConfirmManualCleanup(string workspace,string account,string recordId,string exactOldId,string exactSourceHash,DateTime exactOldTarget,DateTime reviewedUtc)
        {
            // Confirmation uses the same five-minute review window as the policy, so it cannot be
            // backdated.
            var now=clock(); if(reviewedUtc.Kind!=DateTimeKind.Utc || reviewedUtc>now || reviewedUtc<now.AddMinutes(-5)) throw new InvalidOperationException("Review the exact old copy’s absence now.");
            var d=ScopePath(workspace,account); Directory.CreateDirectory(d);
            using(var inter=new FileStream(Path.Combine(d,"replacement.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
                var record=ReadRecords(workspace,account).SingleOrDefault(r=>r.Id==recordId);
                // Every stored identifier must match exactly, and a record whose job id was never
                // set cannot be confirmed.
                if(record==null || record.Request.OldNativeId!=exactOldId || record.Request.Source.Hash!=exactSourceHash || record.Request.OldTargetUtc!=exactOldTarget || String.IsNullOrWhiteSpace(record.JobId)) throw new InvalidOperationException("Cleanup confirmation differs from the exact saved old copy and replacement.");
                // A later refresh replaces this status with a job-based status, but the flag keeps
                // its "OldAbsenceReviewed" suffix.
                record.OldAbsenceManuallyReviewed=true; record.Message="Old-copy absence was manually reviewed. No native deletion or native date edit was performed by Midnight."; record.Status="OldAbsenceManuallyReviewed"; record.UpdatedUtc=now;
                Write(Path.Combine(d,"replacement-"+Hash(record.JobOperationId).Substring(0,32)+".vault"),record,workspace,account); return Copy(record);
            }
        }
        public async Task<InstagramLegacyReplacementRecord> QueueReviewedAsync(InstagramLegacyReplacementRequest input,CancellationToken ct)
        {
            // Validation works on a copy, so the caller cannot change the request between the
            // checks and the queuing.
            var r=Copy(input); if(r==null || r.Source==null) throw new ArgumentException("Review the source first."); Scope(r.WorkspaceId,r.InstagramId); var now=clock();
            // The new target must come after the old one and fall between 30 minutes and 30 days
            // from now: at 12:00, 12:20 is too early. Without an absence review, duplicate risk
            // must be accepted.
            if(now.Kind!=DateTimeKind.Utc || input.OldTargetUtc.Kind!=DateTimeKind.Utc || input.TargetUtc.Kind!=DateTimeKind.Utc || r.TargetUtc<=r.OldTargetUtc || r.TargetUtc<now.AddMinutes(30) || r.TargetUtc>now.AddDays(30) || !Regex.IsMatch(r.OldNativeId??"","^[0-9]{1,40}$") || r.Source.WorkspaceId!=r.WorkspaceId || !r.TargetCapacityReviewed || (!r.OldAbsenceReviewed && !r.DuplicateRiskAccepted)) throw new InvalidOperationException("Review the exact old copy, later date, native capacity and manual cleanup risk.");
            // An unknown time-zone id throws here, before any lock or file is touched.
            TimeZoneInfo.FindSystemTimeZoneById(r.TimeZoneId); if(!InstagramPublishingService.VerifySource(r.Source)) throw new InvalidOperationException("The reviewed source bytes changed.");
            var policy=ReadPolicy(r.WorkspaceId,r.InstagramId); if(policy==null || policy.Revision!=r.PolicyRevision || !policy.ManualOldCleanupAccepted || !policy.AppOpenSchedulingAccepted) throw new InvalidOperationException("Accept this creator’s replacement policy first.");
            var operation=OperationId(r); var scope=ScopePath(r.WorkspaceId,r.InstagramId); Directory.CreateDirectory(scope);
            using(var inter=new FileStream(Path.Combine(scope,"replacement.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
                // Only one replacement may exist per old native id; rerunning the identical
                // request reaches the same operation and continues.
                var alreadyQueued=ReadRecords(r.WorkspaceId,r.InstagramId).FirstOrDefault(v=>v.Request.OldNativeId==r.OldNativeId && v.JobOperationId!=operation);
                if(alreadyQueued!=null) throw new InvalidOperationException("This old native copy already has saved replacement "+alreadyQueued.Id+". Review that operation before changing targets or creating another copy.");
                var recordPath=Path.Combine(scope,"replacement-"+Hash(operation).Substring(0,32)+".vault");
                var existing=File.Exists(recordPath)?Read<InstagramLegacyReplacementRecord>(recordPath,r.WorkspaceId,r.InstagramId):null;
                if(existing!=null && existing.JobOperationId!=operation) throw new InvalidOperationException("Saved replacement intent changed.");
                // The evidence is read while the lock is held, and the check time is taken after
                // it returns, so the freshness window measures the observation itself.
                ct.ThrowIfCancellationRequested(); var e=await evidence(r,ct).ConfigureAwait(false); var checkedUtc=clock();
                // The observation must fall between five minutes before the check and ten seconds
                // after it. A request that claims absence needs evidence of absence, and an
                // evidence failure adds no job.
                if(e==null || e.WorkspaceId!=r.WorkspaceId || e.InstagramId!=r.InstagramId || e.OldNativeId!=r.OldNativeId || e.SourceHash!=r.Source.Hash || e.OldTargetUtc!=r.OldTargetUtc || !e.SourceAssociationVerified || e.ObservedUtc.Kind!=DateTimeKind.Utc || e.ObservedUtc<checkedUtc.AddMinutes(-5) || e.ObservedUtc>checkedUtc.AddSeconds(10) || e.ReviewMethod!="manual-exact-copy" || (!e.OldPresentReviewed && !e.OldAbsenceReviewed) || (r.OldAbsenceReviewed && !e.OldAbsenceReviewed)) throw new InvalidOperationException("Fresh exact original/source evidence is required. No app job was added.");
                if(!InstagramPublishingService.VerifySource(r.Source)) throw new InvalidOperationException("The source changed during review.");
                ct.ThrowIfCancellationRequested();
                // The record is saved as "PreparingAppJob" before the job is queued, so an
                // interrupted run leaves a record that refresh can match by operation id.
                if(existing==null)
                {
                    existing=new InstagramLegacyReplacementRecord { Id=Hash(operation), Request=r, JobOperationId=operation, Status="PreparingAppJob", UpdatedUtc=checkedUtc };
                    Write(recordPath,existing,r.WorkspaceId,r.InstagramId);
                }
                // The review flags are set to true only after the policy, evidence and source
                // checks above have passed.
                var job=jobs.Queue(new InstagramJobRequest { OperationId=operation, WorkspaceId=r.WorkspaceId, InstagramId=r.InstagramId, Source=r.Source, Caption=r.Caption, AiGenerated=r.AiGenerated, TargetUtc=r.TargetUtc, DuplicateReviewConfirmed=true, CapacityReviewConfirmed=true, ApplicationSchedulingAcknowledged=true }, checkedUtc, r.TimeZoneId);
                existing.JobId=job.Id; existing.JobStatus=job.Status; existing.PublishedRemoteId=job.RemoteId;
                existing.Status=(r.OldAbsenceReviewed || existing.OldAbsenceManuallyReviewed ? "AppScheduledOldAbsenceReviewed" : "AppScheduledManualCleanupPending");
                existing.Message=(r.OldAbsenceReviewed || existing.OldAbsenceManuallyReviewed ? "Later app release saved. Old-copy absence was reviewed manually; no native schedule was edited." : "Later app release saved. The old native copy is still present and must be removed manually. Duplicate-release risk was explicitly accepted for this operation.");
                existing.UpdatedUtc=checkedUtc;
                Write(recordPath,existing,r.WorkspaceId,r.InstagramId);
                // A copy is returned so the caller cannot change the saved record object.
                return Copy(existing);
            }
        }
    }
}
