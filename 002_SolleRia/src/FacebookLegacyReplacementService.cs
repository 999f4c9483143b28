/*
 * Keeps encrypted records that link an old native Facebook copy to a later replacement copy
 * scheduled through the Meta publishing journal, with one directory per creator and Page.
 * PrepareReviewed validates a reviewed request, derives the record id from the request's hash,
 * saves the record and creates the journal job under a directory lock. AdvanceAsync drives that
 * job through the coordinator, and ConfirmManualCleanup records that the old copy's absence was
 * checked by hand. Each of these ends in Refresh, which re-checks the job against the saved
 * request, derives the status and rewrites the record.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public sealed class FacebookLegacyReplacementService
    {
        /// <summary>
        /// The root is resolved once to a full path; sourceBinding is the caller's check that the
        /// request's original and source belong together.
        /// </summary>
        private readonly string root; private readonly MetaPublishingJournal journal; private readonly Func<FacebookLegacyReplacementRequest,bool> sourceBinding;
        /// <summary>
        /// A new serializer per call, allowing JSON up to 16 MiB.
        /// </summary>
        private static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=16*1024*1024};}
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text, 64 characters; callers keep the first 32.
        /// </summary>
        private static string Hash(string s){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Deep copy by a JSON round trip, so the result shares no objects with the input.
        /// </summary>
        private static T Copy<T>(T v){return Json().Deserialize<T>(Json().Serialize(v));}
        public FacebookLegacyReplacementService(string directory, MetaPublishingJournal store, Func<FacebookLegacyReplacementRequest,bool> exactSourceBinding){if(store==null||exactSourceBinding==null)throw new ArgumentException("Actual Facebook journal and exact source association are required.");root=Path.GetFullPath(directory);journal=store;sourceBinding=exactSourceBinding;}
        /// <summary>
        /// Accepts a non-blank creator of at most 128 characters with no control characters, and a
        /// Page id of 1 to 40 digits; the folder is the first 32 hex characters of the hash of
        /// "creator|page".
        /// </summary>
        private string DirectoryFor(string w,string p){if(string.IsNullOrWhiteSpace(w)||w.Length>128||w.Any(char.IsControl)||!Regex.IsMatch(p??"","^[0-9]{1,40}$"))throw new ArgumentException("Choose the exact creator and Facebook Page.");return Path.Combine(root,Hash(w+"|"+p).Substring(0,32));}
        /// <summary>
        /// The id must have the same form as a 32-character hash prefix, which also keeps it from
        /// carrying path characters.
        /// </summary>
        private string PathFor(string w,string p,string id){if(!Regex.IsMatch(id??"","^[a-f0-9]{32}$"))throw new ArgumentException("Choose an exact saved replacement.");return Path.Combine(DirectoryFor(w,p),id+".vault");}
        /// <summary>
        /// Binding the protected bytes to creator and Page means a file moved under another pair
        /// fails to unprotect.
        /// </summary>
        private byte[] Entropy(string w,string p){return Encoding.UTF8.GetBytes("Midnight|FBLegacyReplacement|"+w+"|"+p);}
        /// <summary>
        /// Writes to a fresh temp file with CreateNew and flushes it to disk, then swaps it in,
        /// keeping the previous file as .bak; the finally block removes any temp left by a failure.
        /// </summary>
        private void Save(FacebookLegacyReplacementRecord r){var path=PathFor(r.Request.WorkspaceId,r.Request.PageId,r.Id);Directory.CreateDirectory(Path.GetDirectoryName(path));var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";var bytes=ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(r)),Entropy(r.Request.WorkspaceId,r.Request.PageId),DataProtectionScope.CurrentUser);try{using(var f=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes,0,bytes.Length);f.Flush(true);}if(File.Exists(path))File.Replace(temporary,path,path+".bak",true);else File.Move(temporary,path);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
        /// <summary>
        /// Returns null only when the file is absent; a blob that fails to unprotect or parse, or
        /// whose creator, Page or id does not match, or whose id is not the hash prefix of its
        /// request, raises InvalidOperationException.
        /// </summary>
        public FacebookLegacyReplacementRecord Read(string w,string p,string id){var path=PathFor(w,p,id);if(!File.Exists(path))return null;try{var r=Json().Deserialize<FacebookLegacyReplacementRecord>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy(w,p),DataProtectionScope.CurrentUser)));if(r==null||r.Request==null||r.Request.WorkspaceId!=w||r.Request.PageId!=p||r.Id!=id||r.Id!=Hash(Json().Serialize(r.Request)).Substring(0,32))throw new Exception();return r;}catch(Exception ex){throw new InvalidOperationException("Saved Facebook replacement linkage cannot be read; do not create another copy.",ex);}}
        /// <summary>
        /// One unreadable file makes the whole call throw.
        /// </summary>
        public FacebookLegacyReplacementRecord[] ReadAll(string w,string p){var directory=DirectoryFor(w,p);return !Directory.Exists(directory)?new FacebookLegacyReplacementRecord[0]:Directory.GetFiles(directory,"*.vault").Select(f=>Read(w,p,Path.GetFileNameWithoutExtension(f))).ToArray();}
        public FacebookLegacyReplacementRecord PrepareReviewed(FacebookLegacyReplacementRequest input,DateTime nowUtc,CancellationToken ct)
        {
            // The copy is what gets hashed and saved, so later caller changes cannot alter it; the
            // first DirectoryFor call only validates creator and Page.
            var r=Copy(input);if(r==null||r.Source==null)throw new ArgumentException("Review the original source.");DirectoryFor(r.WorkspaceId,r.PageId);
            // The new target must be after the old one and between 30 minutes and 28 days from
            // now, and all three times must be UTC. The caller's kinds are checked, since the copy
            // reads every time back as UTC.
            if(nowUtc.Kind!=DateTimeKind.Utc||input.OldTargetUtc.Kind!=DateTimeKind.Utc||input.TargetUtc.Kind!=DateTimeKind.Utc||r.TargetUtc<=r.OldTargetUtc||r.TargetUtc<nowUtc.AddMinutes(30)||r.TargetUtc>nowUtc.AddDays(28)||!Regex.IsMatch(r.OldNativeId??"","^[0-9]{1,40}$")||r.Source.WorkspaceId!=r.WorkspaceId||!r.TargetCapacityReviewed||(!r.OldAbsenceReviewed&&!r.DuplicateRiskAccepted)||string.IsNullOrWhiteSpace(r.Title)||r.Title.Length>255||(r.Caption??"").Length>60000)throw new InvalidOperationException("Review the exact original, later date, metadata, native capacity and manual cleanup risk.");
            if(!sourceBinding(r)||!InstagramPublishingService.VerifySource(r.Source))throw new InvalidOperationException("The exact original-to-source association or source bytes changed.");
            // The id comes from the full request, so resubmitting an identical request reaches the
            // same record, while any changed field gives a different id.
            ct.ThrowIfCancellationRequested();var id=Hash(Json().Serialize(r)).Substring(0,32);var dir=DirectoryFor(r.WorkspaceId,r.PageId);Directory.CreateDirectory(dir);
            // Opening review.lock with FileShare.None serialises concurrent prepares for one
            // creator and Page, including across processes.
            using(var gate=new FileStream(Path.Combine(dir,"review.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                // Only one saved replacement may exist per old native id.
                var existing=ReadAll(r.WorkspaceId,r.PageId).FirstOrDefault(v=>v.Request.OldNativeId==r.OldNativeId&&v.Id!=id);if(existing!=null)throw new InvalidOperationException("This old native copy already has saved replacement "+existing.Id+". Review that operation instead of changing the target or creating another copy.");
                // A record already linked to a journal operation is refreshed, not given a second
                // job.
                var record=Read(r.WorkspaceId,r.PageId,id);if(record!=null&&!string.IsNullOrWhiteSpace(record.JournalOperationId))return Refresh(record);
                if(record==null)record=new FacebookLegacyReplacementRecord{Id=id,Request=r,Status="PreparingLaterCopy",Message="Old native copy retained; no native date edit or deletion performed."};
                // The record is saved before the job is created and again once it holds the
                // operation id.
                Save(record);var job=journal.Create(r.WorkspaceId,r.PageId,r.Source,r.TargetUtc,r.Caption,r.Title,r.AiGenerated,false,null,null);record.JournalOperationId=job.OperationId;Save(record);return Refresh(record);
            }
        }
        /// <summary>
        /// Loads the linked job and rejects it unless hash, length, target, title, caption (null as
        /// empty) and AI flag all equal the saved request.
        /// </summary>
        private MetaPublishingJob Bound(FacebookLegacyReplacementRecord r){if(r==null||r.Request==null||string.IsNullOrWhiteSpace(r.JournalOperationId))throw new InvalidOperationException("The later Facebook journal operation is not yet linked. Retry the same reviewed intent.");var j=journal.Load(r.Request.WorkspaceId,r.Request.PageId,r.JournalOperationId);if(j==null||j.SourceHash!=r.Request.Source.Hash||j.SourceLength!=r.Request.Source.Length||j.TargetUtc!=r.Request.TargetUtc||j.Title!=r.Request.Title||j.Caption!=(r.Request.Caption??"")||j.AiGenerated!=r.Request.AiGenerated)throw new InvalidOperationException("Saved Facebook source, metadata or target differs from this replacement.");return j;}
        /// <summary>
        /// Example: job state "Needs reconciliation" with no manual review gives
        /// "LaterCopyNeedsVerificationManualCleanupPending". A copy is returned, so caller edits do
        /// not touch the saved state.
        /// </summary>
        public FacebookLegacyReplacementRecord Refresh(FacebookLegacyReplacementRecord r){var j=Bound(r);r.NewState=j.State;r.NewNativeId=j.VideoId;r.NewVerifiedUtc=j.VerifiedUtc;var verified=j.State=="Verified scheduled"&&j.VerifiedUtc!=null&&!string.IsNullOrWhiteSpace(j.VideoId);r.Status=(verified?"LaterCopyVerified":j.State=="Needs reconciliation"?"LaterCopyNeedsVerification":"LaterCopy"+j.State)+((r.Request.OldAbsenceReviewed||r.OldAbsenceManuallyReviewed)?"OldAbsenceReviewed":"ManualCleanupPending");r.Message=verified?"Facebook confirmed the later release. The old copy has not been edited or deleted by Midnight.":"Later-copy state: "+j.State+". Keep the old native copy until the new release is verified; uncertain uploads are not repeated.";Save(r);return Copy(r);}        
        public async Task<FacebookLegacyReplacementRecord> AdvanceAsync(string w,string p,string id,MetaPageGrant grant,MetaPublishingCoordinator coordinator,CancellationToken ct)
        {
            // Page grant, source association and source bytes are rechecked before any advance.
            var r=Read(w,p,id);if(r==null||coordinator==null||grant==null||grant.PageId!=p||!sourceBinding(r.Request)||!InstagramPublishingService.VerifySource(r.Request.Source))throw new InvalidOperationException("Verify the exact selected Page, original/source and saved replacement first.");Bound(r);ct.ThrowIfCancellationRequested();
            // Refresh runs on failure too, so the record reflects whatever the job reached before
            // the exception goes up.
            try{await coordinator.AdvanceAsync(w,p,r.JournalOperationId,grant,ct).ConfigureAwait(false);}catch{Refresh(r);throw;}return Refresh(r);
        }
        public FacebookLegacyReplacementRecord ConfirmManualCleanup(string w,string p,string id,string oldId,string sourceHash,DateTime oldTarget)
        {
            // The caller must restate the old native id, source hash and old target exactly; the
            // flag then switches the status suffix to OldAbsenceReviewed.
            var r=Read(w,p,id);if(r==null||r.Request.OldNativeId!=oldId||r.Request.Source.Hash!=sourceHash||r.Request.OldTargetUtc!=oldTarget)throw new InvalidOperationException("Review the exact saved old-copy identity before recording manual absence.");r.OldAbsenceManuallyReviewed=true;return Refresh(r);
        }
    }
}
