/*
 * Stores each publishing batch as an encrypted file for the current user and moves its items
 * through a fixed set of states, under a named mutex per workspace. Each public operation takes
 * the lease, reloads the plan from disk, checks it, changes it and writes it back atomically, so
 * no plan stays in memory between calls. A random session ID ties the stored plan to this
 * repository instance, and a plan last written by another instance is flagged as needing an
 * explicit resume. Items go from Queued to Reviewing, MetadataReady, Uploading, Processing and
 * Scheduled, or to NeedsAttention. A separate journal keyed by source hash records paid review
 * attempts across batches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>
    /// Durable single-writer outcome store for a multi-item explicit batch, guarded by a
    /// per-workspace mutex and persisted with user-scoped data protection.
    /// </summary>
    public sealed class BatchRepository
    {
        /// <summary>
        /// Full path with any trailing separator removed, so "C:\data\" and "C:\data" give the same
        /// file paths and the same mutex name.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// A new ID for each repository instance. A stored plan whose OwnerSessionId differs was
        /// last written by another instance, and Recover treats its in-flight items as having
        /// unknown outcomes.
        /// </summary>
        private readonly string session = Guid.NewGuid().ToString("N");
        public BatchRepository(string directory)
        {
            root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        private static void Owner(string workspace, string batch)
        {
            // A workspace must be non-blank, at most 128 characters and free of control
            // characters, and the batch ID must pass BatchPublishingPlanner.Sha. PathFor and
            // Validate both rely on this check.
            if (string.IsNullOrWhiteSpace(workspace) || workspace.Length > 128 || workspace.Any(char.IsControl) || !BatchPublishingPlanner.Sha(batch)) throw new ArgumentException("Valid workspace and batch IDs are required.");
        }
        private string PathFor(string workspace, string batch) { Owner(workspace, batch); return Path.Combine(root, BatchPublishingPlanner.Hash(workspace + "|" + batch) + ".vault"); }
        /// <summary>
        /// Extra entropy for DPAPI. A blob saved for one workspace and batch pair fails to
        /// unprotect under another, so a renamed or copied file cannot pass as a different batch.
        /// </summary>
        private static byte[] Entropy(string workspace, string batch) { return Encoding.UTF8.GetBytes("M&M|BatchPublishing|" + workspace + "|" + batch); }
        private Mutex Lease(string workspace)
        {
            if (string.IsNullOrWhiteSpace(workspace)) throw new ArgumentException("Workspace is required.");
            // The root is lowercased, so two repositories pointed at the same folder in different
            // letter case still exclude each other for the same workspace.
            var lease = new Mutex(false, "Local\\MMM-Batch-" + BatchPublishingPlanner.Hash(root.ToLowerInvariant() + "|" + workspace));
            // If the last owner exited without releasing the mutex, WaitOne throws
            // AbandonedMutexException but still grants ownership. Swallowing it keeps the lease,
            // and the following reload and validation decide whether the stored data is usable.
            try { lease.WaitOne(); } catch (AbandonedMutexException) { }
            return lease;
        }
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }; }
        /// <summary>
        /// A deep copy made by a JSON round trip. Callers get items detached from the stored plan,
        /// so changing a returned item cannot change persisted state.
        /// </summary>
        private static T Copy<T>(T value) { var j = Json(); return j.Deserialize<T>(j.Serialize(value)); }
        private static void Validate(BatchPublishingPlan plan)
        {
            // Requires a list of at most 60 items, both authorization flags set, and a channel ID
            // of "UC" followed by exactly 22 characters from [A-Za-z0-9_-].
            if (plan == null || plan.Items == null || plan.Items.Count > 60 || !plan.AudienceAuthorized || !plan.AiDisclosureAuthorized || !Regex.IsMatch(plan.ChannelId ?? "", "^UC[A-Za-z0-9_-]{22}$")) throw new ArgumentException("Invalid authorized batch.");
            Owner(plan.WorkspaceId, plan.Id);
            // Item IDs must be unique and each must equal BatchPublishingPlanner.Binding(plan,
            // item). Source hashes must pass Sha, and both timestamps must have Kind Utc, so a
            // Local or Unspecified DateTime is rejected.
            if (plan.Items.Select(i => i.Id).Distinct().Count() != plan.Items.Count || plan.Items.Any(i => i.Id != BatchPublishingPlanner.Binding(plan, i) || !BatchPublishingPlanner.Sha(i.SourceHash) || i.TargetUtc.Kind != DateTimeKind.Utc || i.SourceModifiedUtc.Kind != DateTimeKind.Utc)) throw new InvalidOperationException("Batch owner, source binding, disclosure or schedule was changed.");
        }
        private BatchPublishingPlan LoadCore(string workspace, string batch)
        {
            var path = PathFor(workspace, batch); if (!File.Exists(path)) return null;
            // Decryption, JSON, validation and ID mismatch failures all become the single
            // exception below. The file stays on disk for reconciliation.
            try { var p = Json().Deserialize<BatchPublishingPlan>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(workspace, batch), DataProtectionScope.CurrentUser))); Validate(p); if (p.WorkspaceId != workspace || p.Id != batch) throw new Exception(); return p; }
            catch { throw new InvalidOperationException("Saved batch cannot be read. Stop and reconcile pending work; existing files were preserved."); }
        }
        private static void Atomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The temp name is unique and opened with CreateNew, and Flush(true) pushes the bytes
            // to disk before the swap. File.Replace keeps the previous version as ".bak". Move is
            // used only on first write, when no target exists yet.
            try { using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); } if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        private void SaveCore(BatchPublishingPlan plan) { Validate(plan); Atomic(PathFor(plan.WorkspaceId, plan.Id), ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(plan)), Entropy(plan.WorkspaceId, plan.Id), DataProtectionScope.CurrentUser)); }
        /// <summary>
        /// A pointer file that holds only the ID of the most recently created batch, protected with
        /// "latest" as the batch slot of its entropy.
        /// </summary>
        private string LatestPath(string workspace) { return Path.Combine(root, BatchPublishingPlanner.Hash(workspace) + ".latest"); }
        public void Create(BatchPublishingPlan plan) { Validate(plan); using (var l = Lease(plan.WorkspaceId)) try {
            // The existence check runs under the lease, so two callers creating the same ID cannot
            // both pass it.
            if (LoadCore(plan.WorkspaceId, plan.Id) != null) throw new InvalidOperationException("This batch already exists. Inspect its saved outcomes instead of starting duplicate work.");
            // Works on a copy, so the caller's plan is left as it was. Every item is reset to
            // Queued with no attempt, remote ID, verification or reason, whatever state was
            // submitted.
            var p = Copy(plan); p.OwnerSessionId = session; p.RequiresUserResume = false; foreach (var i in p.Items) { i.State = "Queued"; i.ReviewAttemptId = i.UploadAttemptId = i.RemoteId = null; i.VerifiedUtc = null; i.ReasonCode = null; }
            // The plan is saved before the latest pointer, so the pointer never names a batch that
            // has no file.
            SaveCore(p); Atomic(LatestPath(plan.WorkspaceId), ProtectedData.Protect(Encoding.UTF8.GetBytes(plan.Id), Entropy(plan.WorkspaceId, "latest"), DataProtectionScope.CurrentUser));
        } finally { l.ReleaseMutex(); } }
        private BatchPublishingPlan Recover(BatchPublishingPlan plan)
        {
            // Returns null unchanged, and also a plan already owned by this session, without
            // rewriting it.
            if (plan == null || plan.OwnerSessionId == session) return plan;
            plan.OwnerSessionId = session; plan.RequiresUserResume = true;
            // Only the three in-flight states are converted. An item with no UploadAttemptId was
            // still in its paid review. For example, a Reviewing item gets
            // PaidReviewOutcomeUnknown, and a Processing item with an attempt ID gets
            // UploadOutcomeUnknown.
            foreach (var i in plan.Items) if (i.State == "Reviewing" || i.State == "Uploading" || i.State == "Processing") { i.State = "NeedsAttention"; i.ReasonCode = string.IsNullOrEmpty(i.UploadAttemptId) ? "PaidReviewOutcomeUnknown" : "UploadOutcomeUnknown"; }
            SaveCore(plan); return plan;
        }
        public BatchPublishingPlan Load(string workspace, string batch) { using (var l = Lease(workspace)) try { return Recover(LoadCore(workspace, batch)); } finally { l.ReleaseMutex(); } }
        public BatchPublishingPlan LoadLatest(string workspace)
        {
            using (var l = Lease(workspace)) try {
                var f = LatestPath(workspace); if (!File.Exists(f)) return null;
                string batch; try { batch = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(f), Entropy(workspace, "latest"), DataProtectionScope.CurrentUser)); } catch { throw new InvalidOperationException("Saved latest batch cannot be read; existing files were preserved."); }
                // Reads the pointer first, then loads the batch it names. A pointer to a deleted
                // batch file gives null.
                return Recover(LoadCore(workspace, batch));
            } finally { l.ReleaseMutex(); }
        }
        private BatchPublishingPlan Active(string workspace, string batch)
        {
            // Every step that can start charged or upload work needs ownership by this session and
            // no pending resume. After Load or LoadLatest in a new instance, Resume must be called
            // first.
            var p = LoadCore(workspace, batch); if (p == null) throw new InvalidOperationException("Batch not found in this workspace."); if (p.OwnerSessionId != session || p.RequiresUserResume) throw new InvalidOperationException("Explicitly resume this saved batch. Interrupted paid or upload work is never repeated automatically."); return p;
        }
        private BatchPublishingItem Item(BatchPublishingPlan plan, string item, string hash = null)
        { var i = plan.Items.FirstOrDefault(v => v.Id == item); if (i == null || hash != null && i.SourceHash != hash) throw new InvalidOperationException("Source version does not match this batch item."); return i; }
        /// <summary>
        /// Runs Recover first, so in-flight items still become NeedsAttention. Resume only clears
        /// the flag and does not restart them.
        /// </summary>
        public void Resume(string workspace, string batch) { using (var l = Lease(workspace)) try { var p = Recover(LoadCore(workspace, batch)); if (p == null) throw new InvalidOperationException("Batch not found."); p.OwnerSessionId = session; p.RequiresUserResume = false; SaveCore(p); } finally { l.ReleaseMutex(); } }
        private static void Metadata(BatchPublishingItem item)
        {
            // Limits: title 1 to 100 characters, description up to 5000, at most 15 hashtags and
            // each SEO tag up to 100 characters, with SEO tags costing length + 1 each up to 500.
            // Description and hashtags are also checked together. For example, a 4900-character
            // description with three 30-character hashtags costs 4900 + 93 + 2 = 4995 and passes.
            if (string.IsNullOrWhiteSpace(item.Title) || item.Title.Length > 100 || (item.Description ?? "").Length > 5000 || item.Hashtags == null || item.Hashtags.Count > 15 || item.Hashtags.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 100) || item.SeoTags == null || item.SeoTags.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 100) || item.SeoTags.Sum(s => s.Length + 1) > 500 || (item.Description ?? "").Length + item.Hashtags.Sum(s => s.Length + 1) + 2 > 5000 || (item.VisualSummary ?? "").Length > 5000 || (item.Limitations ?? "").Length > 5000) throw new ArgumentException("Review metadata exceeds supported title, description, hashtag or SEO tag limits.");
        }
        public void Save(BatchPublishingPlan input)
        {
            Validate(input); using (var l = Lease(input.WorkspaceId)) try {
                var p = Active(input.WorkspaceId, input.Id);
                // Compares against the stored plan, and Validate has already tied item IDs to
                // their bindings, so items cannot be added, removed or retargeted.
                if (p.ChannelId != input.ChannelId || p.Items.Count != input.Items.Count) throw new InvalidOperationException("Batch destination cannot be changed.");
                // Execution fields must match stored values exactly. Only items in MetadataReady
                // take the edited text; other items are compared but not changed. The lists are
                // copied rather than shared with the input.
                foreach (var submitted in input.Items) { var i = Item(p, submitted.Id); if (i.State != submitted.State || i.ReviewAttemptId != submitted.ReviewAttemptId || i.UploadAttemptId != submitted.UploadAttemptId || i.RemoteId != submitted.RemoteId) throw new InvalidOperationException("Execution state cannot be changed through metadata editing."); if (i.State == "MetadataReady") { Metadata(submitted); i.Title = submitted.Title; i.Description = submitted.Description; i.Hashtags = new List<string>(submitted.Hashtags); i.SeoTags = new List<string>(submitted.SeoTags); i.VisualSummary = submitted.VisualSummary; i.Limitations = submitted.Limitations; } }
                SaveCore(p);
            } finally { l.ReleaseMutex(); }
        }
        /// <summary>
        /// The journal is keyed by workspace and source hash, not batch, so it spans every batch in
        /// the workspace that uses the same source.
        /// </summary>
        private string PaidPath(string workspace, string hash) { return Path.Combine(root, BatchPublishingPlanner.Hash(workspace + "|" + hash + "|paid-review") + ".paid"); }
        /// <summary>
        /// Returns null when no journal exists. An unreadable journal throws rather than being
        /// treated as empty, so it cannot be taken as permission for a new charge.
        /// </summary>
        private string PaidHold(string workspace, string hash) { var path = PaidPath(workspace, hash); if (!File.Exists(path)) return null; try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(workspace, "paid:" + hash), DataProtectionScope.CurrentUser)); } catch { throw new InvalidOperationException("The paid review journal cannot be read; do not start another charged request."); } }
        private void PaidState(string workspace, string hash, string state) { Atomic(PaidPath(workspace, hash), ProtectedData.Protect(Encoding.UTF8.GetBytes(state), Entropy(workspace, "paid:" + hash), DataProtectionScope.CurrentUser)); }
        private static void VerifySource(BatchPublishingItem row)
        {
            try {
                // A quick size and write-time check before hashing.
                // SourceMetadata.SamePersistedWriteTime decides whether the stored and current
                // times count as equal.
                var f = new FileInfo(row.SourcePath); if (!f.Exists || f.Length != row.SourceLength || !SourceMetadata.SamePersistedWriteTime(f.LastWriteTimeUtc, row.SourceModifiedUtc)) throw new InvalidOperationException();
                // The write time is captured before hashing, and the hash is written as lowercase
                // hex with no separators.
                var before = f.LastWriteTimeUtc; string hash; using (var s = new FileStream(row.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
                // After hashing, length and write time must still match their earlier values, so a
                // file changed during the read is rejected even when the hash happens to match.
                f.Refresh(); if (hash != row.SourceHash || f.Length != row.SourceLength || f.LastWriteTimeUtc != before) throw new InvalidOperationException();
            } catch { throw new InvalidOperationException("The current file no longer matches this bound source version. No new paid review or upload attempt was started."); }
        }
        public BatchPublishingItem BeginPaidReview(string workspace, string batch, string item, string expectedHash)
        {
            using (var l = Lease(workspace)) try {
                var p = Active(workspace, batch); var i = Item(p, item, expectedHash);
                // Allows only one review attempt per item. Once ReviewAttemptId is set, this
                // method never runs for that item again.
                if (i.State != "Queued" || i.ReviewAttemptId != null) throw new InvalidOperationException("This paid review was already attempted; reconcile it before any additional charge.");
                // Blocks a new charge while any batch has a Pending journal entry for this source.
                // An entry marked Completed does not block.
                if ((PaidHold(workspace, i.SourceHash) ?? "").StartsWith("Pending|", StringComparison.Ordinal)) throw new InvalidOperationException("An earlier paid review of this source has an unknown outcome. Reconcile it before another charged request, even in another batch.");
                // The plan is saved as Reviewing before the journal becomes Pending. If the
                // process stops in between, the item's own state still stops a retry, and Recover
                // later marks it NeedsAttention.
                VerifySource(i); i.State = "Reviewing"; i.ReviewAttemptId = Guid.NewGuid().ToString("N"); SaveCore(p); PaidState(workspace, i.SourceHash, "Pending|" + batch + "|" + i.Id + "|" + i.ReviewAttemptId); return Copy(i);
            } finally { l.ReleaseMutex(); }
        }
        public void CompleteMetadata(string workspace, string batch, string item, string attempt, string expectedHash, string title, string description, IEnumerable<string> hashtags, IEnumerable<string> seoTags, string visualSummary, string limitations)
        {
            // A source change found here is saved as NeedsAttention before rethrowing. Invalid
            // metadata throws before SaveCore, so the stored item stays Reviewing and the journal
            // stays Pending.
            using (var l = Lease(workspace)) try { var p = Active(workspace, batch); var i = Item(p, item, expectedHash); if (i.State != "Reviewing" || i.ReviewAttemptId != attempt) throw new InvalidOperationException("Paid review attempt does not match this source."); try { VerifySource(i); } catch { i.State = "NeedsAttention"; i.ReasonCode = "SourceChangedAfterPaidReview"; SaveCore(p); throw; } i.Title = title; i.Description = description; i.Hashtags = (hashtags ?? new string[0]).ToList(); i.SeoTags = (seoTags ?? new string[0]).ToList(); i.VisualSummary = visualSummary; i.Limitations = limitations; Metadata(i); i.State = "MetadataReady"; SaveCore(p); PaidState(workspace, i.SourceHash, "Completed|" + batch + "|" + i.Id + "|" + i.ReviewAttemptId); } finally { l.ReleaseMutex(); }
        }
        public BatchPublishingItem BeginUpload(string workspace, string batch, string item, string expectedHash)
        {
            using (var l = Lease(workspace)) try {
                var p = Active(workspace, batch); var i = Item(p, item, expectedHash);
                if (i.State != "MetadataReady" || i.UploadAttemptId != null) throw new InvalidOperationException("Upload cannot be repeated without checking the existing operation.");
                Metadata(i); VerifySource(i);
                // The target must be at least 15 minutes in the future. For example, at 10:00 UTC
                // a 10:14 target is rejected and a 10:15 target is accepted.
                if (i.TargetUtc < DateTime.UtcNow.AddMinutes(15)) throw new InvalidOperationException("The reserved target is too close or passed. Review a new schedule before any upload.");
                // UploadAttemptId is set and saved before the copy is returned, so a second
                // BeginUpload for this item fails.
                i.UploadAttemptId = Guid.NewGuid().ToString("N"); i.State = "Uploading"; SaveCore(p); return Copy(i);
            } finally { l.ReleaseMutex(); }
        }
        public void MarkProcessing(string workspace, string batch, string item, string operation, string remote)
        {
            // The remote ID must be exactly 11 characters from [A-Za-z0-9_-]. Repeating the call
            // with the same remote while Processing succeeds, but a different remote is rejected
            // once one is recorded.
            using (var l = Lease(workspace)) try { var p = Active(workspace, batch); var i = Item(p, item); if (i.StableOperationId != operation || ((i.State != "Uploading" && i.State != "Processing") || !Regex.IsMatch(remote ?? "", "^[A-Za-z0-9_-]{11}$") || i.RemoteId != null && i.RemoteId != remote)) throw new InvalidOperationException("Processing record does not match this upload operation."); i.RemoteId = remote; i.State = "Processing"; SaveCore(p); } finally { l.ReleaseMutex(); }
        }
        public void RecordScheduled(string workspace, string batch, string item, string operation, string remote, DateTime actualScheduledUtc, DateTime nowUtc)
        {
            // Uses LoadCore rather than Active, so a readback can still be recorded for a batch
            // awaiting resume or an item in NeedsAttention. The reported time must equal TargetUtc
            // exactly and be later than nowUtc, and a successful call clears ReasonCode.
            using (var l = Lease(workspace)) try { var p = LoadCore(workspace, batch); if (p == null) throw new InvalidOperationException("Batch not found."); var i = Item(p, item); if (i.StableOperationId != operation || i.UploadAttemptId == null || ((i.State != "Uploading" && i.State != "Processing" && i.State != "NeedsAttention" && i.State != "Scheduled") || !Regex.IsMatch(remote ?? "", "^[A-Za-z0-9_-]{11}$") || (i.RemoteId != null && i.RemoteId != remote) || actualScheduledUtc.Kind != DateTimeKind.Utc || nowUtc.Kind != DateTimeKind.Utc || actualScheduledUtc != i.TargetUtc || actualScheduledUtc <= nowUtc)) throw new InvalidOperationException("Actual platform readback does not match the bound source, operation and target."); i.RemoteId = remote; i.State = "Scheduled"; i.VerifiedUtc = nowUtc; i.ReasonCode = null; SaveCore(p); } finally { l.ReleaseMutex(); }
        }
        public void MarkNeedsAttention(string workspace, string batch, string item, string reasonCode)
        {
            // Reason codes are limited to 80 characters of [A-Za-z0-9_-] and are checked before
            // the lease is taken.
            if (string.IsNullOrWhiteSpace(reasonCode) || reasonCode.Length > 80 || !Regex.IsMatch(reasonCode, "^[A-Za-z0-9_-]+$")) throw new ArgumentException("Use a safe reason code, never raw provider errors.");
            // Also skips the session check, so any state except Scheduled can be marked, including
            // an item not yet started.
            using (var l = Lease(workspace)) try { var p = LoadCore(workspace, batch); if (p == null) throw new InvalidOperationException("Batch not found."); var i = Item(p, item); if (i.State == "Scheduled") throw new InvalidOperationException("Do not overwrite a verified outcome without a fresh platform read."); i.State = "NeedsAttention"; i.ReasonCode = reasonCode; SaveCore(p); } finally { l.ReleaseMutex(); }
        }
    }
}
