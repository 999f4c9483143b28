/*
 * Stores publishing batches on disk and takes each one through approval and single-attempt
 * execution. SharedBatchRules validates a batch and hashes its fixed identity fields into a
 * binding string. SharedBatchRepository keeps each batch as a current-user DPAPI-encrypted file
 * and runs every read-modify-write under a named mutex for that batch. The expected order is
 * Create, then Approve with the binding the reviewer saw, then RunAsync, which claims each
 * Prepared destination, calls the supplied delegate and records the outcome through Finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public static class SharedBatchRules
    {
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters. It is used for
        /// bindings, storage file names and mutex names.
        /// </summary>
        public static string Digest(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Throws InvalidOperationException on the first rule that fails. Both Read and Write call
        /// it, so a batch that breaks these rules can be neither saved nor loaded.
        /// </summary>
        public static void Validate(SharedPublishingBatch plan)
        {
            if (plan == null || string.IsNullOrWhiteSpace(plan.WorkspaceId) || plan.WorkspaceId.Length > 128 ||
                !System.Text.RegularExpressions.Regex.IsMatch(plan.Id ?? "", "^[a-f0-9]{32}$") ||
                !System.Text.RegularExpressions.Regex.IsMatch(plan.ChannelId ?? "", "^UC[A-Za-z0-9_-]{22}$") ||
                plan.CreatedUtc.Kind != DateTimeKind.Utc || plan.Videos == null)
                throw new InvalidOperationException("The shared batch identity is invalid.");
            // Throws if TimeZoneId is null or unknown on this machine. The zone decides which
            // local day each release falls on for the daily limits below.
            var zone = TimeZoneInfo.FindSystemTimeZoneById(plan.TimeZoneId);
            var sources = new HashSet<string>();
            var destinations = new HashSet<string>();
            var videoIds = new HashSet<string>();
            // The three sets span the whole batch, so a YouTube id, a source hash or a destination
            // id may appear only once anywhere in it.
            foreach (var v in plan.Videos)
            {
                if (v == null || v.Source == null || v.Source.WorkspaceId != plan.WorkspaceId || v.Source.NeedsReview ||
                    !System.Text.RegularExpressions.Regex.IsMatch(v.Source.Hash ?? "", "^[a-fA-F0-9]{64}$") || v.Source.Length < 1 ||
                    v.TargetUtc.Kind != DateTimeKind.Utc || !System.Text.RegularExpressions.Regex.IsMatch(v.YouTubeId ?? "", "^[A-Za-z0-9_-]{11}$") || string.IsNullOrWhiteSpace(v.Title) || v.Title.Length > 255 || v.Destinations == null || v.Destinations.Count == 0)
                    throw new InvalidOperationException("Every shared release needs its exact source and YouTube reference.");
                if (!videoIds.Add(v.YouTubeId)) throw new InvalidOperationException("A YouTube reference cannot belong to two source videos in one batch.");
                // Hashes are lowercased first, so the same hash in upper and lower case counts as
                // a repeat.
                if (!sources.Add(v.Source.Hash.ToLowerInvariant())) throw new InvalidOperationException("A shared batch cannot repeat the same source.");
                // Null destinations group under an empty key, so two null entries fail here before
                // the per-destination null check runs.
                if (v.Destinations.GroupBy(d => d == null ? "" : d.Platform).Any(g => g.Count() > 1))
                    throw new InvalidOperationException("A source can have only one selected account per platform in this batch.");
                foreach (var d in v.Destinations)
                {
                    // Only the two listed platforms and the seven listed state names are accepted.
                    // Account ids must be 1 to 40 digits.
                    if (d == null || !new[] { "Facebook", "Instagram" }.Contains(d.Platform) || !System.Text.RegularExpressions.Regex.IsMatch(d.AccountId ?? "", "^[0-9]{1,40}$") || !System.Text.RegularExpressions.Regex.IsMatch(d.Id ?? "", "^[a-f0-9]{32}$") || !new[] { "Prepared", "Executing", "NeedsVerification", "Blocked", "Confirmed", "AppScheduled", "AlreadyCovered" }.Contains(d.State))
                        throw new InvalidOperationException("A shared destination is invalid.");
                    if (!destinations.Add(d.Id)) throw new InvalidOperationException("Destination operation identities must be unique.");
                    // Instagram uses InstagramCaption when it is set and otherwise Caption.
                    // Facebook always uses Caption.
                    if ((d.Platform == "Instagram" && (v.InstagramCaption ?? v.Caption ?? "").Length > 2100) || (d.Platform == "Facebook" && (v.Caption ?? "").Length > 60000))
                        throw new InvalidOperationException("The reference caption exceeds this destination's supported length. Review its metadata before scheduling.");
                }
            }
            // AlreadyCovered destinations don't count toward capacity. Each remaining destination
            // is keyed by platform, account and local calendar day of its video's target.
            var daily = plan.Videos.SelectMany(v => v.Destinations.Where(d => d.State != "AlreadyCovered")
                .Select(d => new { v.TargetUtc, d.Platform, d.AccountId, Day = TimeZoneInfo.ConvertTimeFromUtc(v.TargetUtc, zone).Date }))
                .GroupBy(r => r.Platform + "|" + r.AccountId + "|" + r.Day.ToString("yyyy-MM-dd"));
            foreach (var group in daily)
            {
                // For example, three videos for one Instagram account whose targets fall on the
                // same local day fail. So do two videos at the same UTC instant.
                if (group.Count() > 2 || group.GroupBy(v => v.TargetUtc).Any(g => g.Count() > 1))
                    throw new InvalidOperationException("The shared batch exceeds daily capacity or overlaps a release time.");
            }
        }

        /// <summary>
        /// Covers only identity and content fields. Destination state, messages and approval flags
        /// are left out, so progress updates don't change the binding that Approve and Claim
        /// compare against.
        /// </summary>
        public static string Immutable(SharedPublishingBatch plan)
        {
            return Digest(new JavaScriptSerializer().Serialize(new
            {
                plan.Id, plan.WorkspaceId, plan.ChannelId, plan.TimeZoneId, plan.CreatedUtc,
                Videos = plan.Videos.Select(v => new { v.Source, v.TargetUtc, v.YouTubeId, v.Title, v.Caption, v.Tags, Destinations = v.Destinations.Select(d => new { d.Id, d.Platform, d.AccountId }) }).ToList()
            }));
        }
    }

    public sealed class SharedBatchRepository
    {
        private readonly string root;
        /// <summary>
        /// A new serializer is built each time with a 16 MB limit on JSON length.
        /// </summary>
        private static System.Web.Script.Serialization.JavaScriptSerializer Json()
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        }
        public SharedBatchRepository(string path) { root = System.IO.Path.GetFullPath(path); }
        /// <summary>
        /// Hashes workspace and id together, so the file name exposes neither. Throws
        /// ArgumentException unless the id is 32 lowercase hex characters.
        /// </summary>
        private string Key(string w, string id)
        {
            if (string.IsNullOrWhiteSpace(w) || w.Length > 128 || w.Any(char.IsControl) || !System.Text.RegularExpressions.Regex.IsMatch(id ?? "", "^[a-f0-9]{32}$")) throw new System.ArgumentException("Choose the exact creator and batch.");
            return SharedBatchRules.Digest(w + "|" + id);
        }
        private string FileName(string w, string id) { return System.IO.Path.Combine(root, Key(w, id) + ".vault"); }
        /// <summary>
        /// The mutex name joins the digest of root with the batch key, so only callers using the
        /// same directory and batch contend. An abandoned mutex is treated as acquired. After 5
        /// seconds without it, IOException is thrown.
        /// </summary>
        private T Locked<T>(string w, string id, Func<T> action)
        {
            System.IO.Directory.CreateDirectory(root); bool entered = false;
            using (var mutex = new System.Threading.Mutex(false, "Local\\MidnightSharedBatch." + SharedBatchRules.Digest(root) + Key(w, id)))
            {
                try { try { entered = mutex.WaitOne(5000); } catch (System.Threading.AbandonedMutexException) { entered = true; }
                    if (!entered) throw new System.IO.IOException("Another window is updating this batch.");
                    return action();
                } finally { if (entered) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Ties the encrypted bytes to this workspace and id, so a file renamed to another batch's
        /// name fails to decrypt.
        /// </summary>
        private byte[] Entropy(string w, string id) { return System.Text.Encoding.UTF8.GetBytes("Midnight.SharedBatch.v1|" + w + "|" + id); }
        /// <summary>
        /// Returns null when no file exists. After decrypting, it also rejects a batch whose stored
        /// identity differs from the one requested. The plaintext buffer is zeroed even when
        /// validation throws.
        /// </summary>
        private SharedPublishingBatch Read(string w, string id)
        {
            string file = FileName(w, id); if (!System.IO.File.Exists(file)) return null;
            byte[] data = System.Security.Cryptography.ProtectedData.Unprotect(System.IO.File.ReadAllBytes(file), Entropy(w, id), System.Security.Cryptography.DataProtectionScope.CurrentUser);
            try { var plan = Json().Deserialize<SharedPublishingBatch>(System.Text.Encoding.UTF8.GetString(data)); SharedBatchRules.Validate(plan); if (plan.WorkspaceId != w || plan.Id != id) throw new System.InvalidOperationException("The batch belongs to another creator."); return plan; }
            finally { System.Array.Clear(data, 0, data.Length); }
        }
        private void Write(SharedPublishingBatch plan)
        {
            // Each write goes to a new temp file, which CreateNew guarantees is not an existing
            // file.
            SharedBatchRules.Validate(plan); string file = FileName(plan.WorkspaceId, plan.Id); string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Json().Serialize(plan));
            try { byte[] protectedData = System.Security.Cryptography.ProtectedData.Protect(bytes, Entropy(plan.WorkspaceId, plan.Id), System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // Flush(true) pushes the bytes to disk before the swap, so the target file is not
                // replaced with data still in the write cache.
                using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) { stream.Write(protectedData, 0, protectedData.Length); stream.Flush(true); }
                // An existing file is swapped in with File.Replace, which keeps the previous
                // version as .bak. The finally clears the plaintext and deletes the temp file if
                // the swap did not happen.
                if (System.IO.File.Exists(file)) System.IO.File.Replace(temp, file, file + ".bak", true); else System.IO.File.Move(temp, file);
            }
            finally { System.Array.Clear(bytes, 0, bytes.Length); if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
        }
        /// <summary>
        /// Validates before taking the lock, because Key needs a valid id to name the mutex. Saving
        /// over an existing batch is refused.
        /// </summary>
        public void Create(SharedPublishingBatch plan) { SharedBatchRules.Validate(plan); Locked(plan.WorkspaceId, plan.Id, () => { if (Read(plan.WorkspaceId, plan.Id) != null) throw new InvalidOperationException("This batch is already saved."); Write(plan);
            // After the batch is written, the per-workspace .latest pointer is replaced through a
            // temp file so it names the new batch id.
            string latest = System.IO.Path.Combine(root, SharedBatchRules.Digest(plan.WorkspaceId) + ".latest"); string temp = latest + "." + Guid.NewGuid().ToString("N") + ".tmp"; System.IO.File.WriteAllText(temp, plan.Id);
            if (System.IO.File.Exists(latest)) System.IO.File.Replace(temp, latest, null); else System.IO.File.Move(temp, latest); return true; }); }
        /// <summary>
        /// Returns null when the workspace has no pointer file. Otherwise it loads whatever batch
        /// id the pointer holds.
        /// </summary>
        public SharedPublishingBatch Latest(string workspace)
        { string pointer = System.IO.Path.Combine(root, SharedBatchRules.Digest(workspace) + ".latest"); return System.IO.File.Exists(pointer) ? Load(workspace, System.IO.File.ReadAllText(pointer).Trim()) : null; }
        public SharedPublishingBatch Load(string w, string id) { return Locked(w, id, () => Read(w, id)); }
        /// <summary>
        /// Requires the caller's binding to match and a UTC now. Every target must be at least 30
        /// minutes and at most 28 days ahead. For example, at 10:00 a 10:20 target fails. Any
        /// Prepared Instagram destination also needs appAcknowledged.
        /// </summary>
        public void Approve(string w, string id, string binding, bool nativeReviewed, bool appAcknowledged, DateTime now) { Locked(w, id, () => { var plan = Read(w, id); if (plan == null || SharedBatchRules.Immutable(plan) != binding || now.Kind != DateTimeKind.Utc || now < plan.CreatedUtc.AddMinutes(-1) || !nativeReviewed || plan.Videos.Any(v => v.TargetUtc < now.AddMinutes(30) || v.TargetUtc > now.AddDays(28)) || (plan.Videos.Any(v => v.Destinations.Any(d => d.Platform == "Instagram" && d.State == "Prepared")) && !appAcknowledged)) throw new InvalidOperationException("Review the exact current dates, native capacity and app scheduling requirement before approving.");
            plan.NativeCapacityReviewed = true; plan.AppSchedulingAcknowledged = appAcknowledged; plan.ApprovedUtc = now; Write(plan); return true; }); }
        /// <summary>
        /// Moves every Executing destination to NeedsVerification. Claim only takes Prepared items,
        /// so these are not dispatched again. The batch is written even when nothing changed.
        /// </summary>
        public SharedPublishingBatch Recover(string w, string id) { return Locked(w, id, () => { var plan = Read(w, id); if (plan == null) return null; foreach (var d in plan.Videos.SelectMany(v => v.Destinations).Where(d => d.State == "Executing")) { d.State = "NeedsVerification"; d.Message = "Execution was interrupted. Verify the saved platform operation; no new upload will be sent."; d.UpdatedUtc = DateTime.UtcNow; } Write(plan); return plan; }); }
        /// <summary>
        /// Approval must lie between 10 minutes before now and 1 minute after it. For example, a
        /// batch approved at 10:00 can no longer be claimed at 10:11.
        /// </summary>
        public bool Claim(string w, string id, string destination, string binding, DateTime now)
        { return Locked(w, id, () => { var plan = Read(w, id); if (plan == null || SharedBatchRules.Immutable(plan) != binding || now.Kind != DateTimeKind.Utc || !plan.NativeCapacityReviewed || plan.ApprovedUtc == null || plan.ApprovedUtc > now.AddMinutes(1) || plan.ApprovedUtc < now.AddMinutes(-10)) throw new InvalidOperationException("Refresh and review this batch before execution.");
            // Returns false when the item has already left Prepared, so a second caller skips it
            // rather than running it twice.
            var video = plan.Videos.Single(v => v.Destinations.Any(entry => entry.Id == destination)); var item = video.Destinations.Single(x => x.Id == destination); if (item.State != "Prepared") return false;
            // Once 30 minutes or less remain before the target, this throws and leaves the item
            // Prepared.
            if (video.TargetUtc < now.AddMinutes(30)) throw new InvalidOperationException("The approved target is now too close. No immediate or catch-up post is sent.");
            item.State = "Executing"; item.UpdatedUtc = now; Write(plan); return true; });
        }
        /// <summary>
        /// Accepts a result only for an item in Executing or NeedsVerification. A Confirmed,
        /// AppScheduled or AlreadyCovered result must match this item's workspace, platform,
        /// account, source hash and target exactly.
        /// </summary>
        public void Finish(string w, string id, string destination, SharedBatchOutcome result) { Locked(w, id, () => { var plan = Read(w, id); var v = plan.Videos.Single(video => video.Destinations.Any(entry => entry.Id == destination)); var d = v.Destinations.Single(x => x.Id == destination); if (d.State != "Executing" && d.State != "NeedsVerification") throw new InvalidOperationException("This destination has no saved dispatch to finish."); if (result == null || !new[] { "Confirmed", "AppScheduled", "NeedsVerification", "Blocked", "AlreadyCovered" }.Contains(result.State) || (result.State == "Confirmed" && string.IsNullOrWhiteSpace(result.RemoteId)) || (result.State == "AppScheduled" && string.IsNullOrWhiteSpace(result.OperationId))) throw new InvalidOperationException("The destination outcome is not confirmed."); if ((result.State == "Confirmed" || result.State == "AppScheduled" || result.State == "AlreadyCovered") && (result.WorkspaceId != w || result.Platform != d.Platform || result.AccountId != d.AccountId || !string.Equals(result.SourceHash, v.Source.Hash, StringComparison.OrdinalIgnoreCase) || result.TargetUtc != v.TargetUtc)) throw new InvalidOperationException("The verified destination outcome belongs to another source, account or target.");
            // OperationId, RemoteId and Message are overwritten with the result's values, null
            // ones included.
            d.State = result.State; d.OperationId = result.OperationId; d.RemoteId = result.RemoteId; d.Message = result.Message; d.UpdatedUtc = DateTime.UtcNow; Write(plan); return true; }); }
    }

    /// <summary>
    /// Runs one loaded batch item by item through the repository. Each dispatch is wrapped in Claim
    /// before it and Finish after it.
    /// </summary>
    public sealed class SharedBatchCoordinator
    {
        private readonly SharedBatchRepository store;
        public SharedBatchCoordinator(SharedBatchRepository repo) { store = repo; }
        public async System.Threading.Tasks.Task<SharedPublishingBatch> RunAsync(string w, string id, Func<SharedPublishingBatch, SharedBatchVideo, SharedBatchDestination, System.Threading.CancellationToken, System.Threading.Tasks.Task<SharedBatchOutcome>> execute, System.Threading.CancellationToken ct)
        {
            var plan = store.Load(w, id);
            if (plan == null) throw new InvalidOperationException("The reviewed batch was not found.");
            // Computed once from the loaded copy. If the stored batch's identity changes during
            // the run, later Claim calls throw.
            string binding = SharedBatchRules.Immutable(plan);
            foreach (var video in plan.Videos)
                foreach (var destination in video.Destinations)
                {
                    ct.ThrowIfCancellationRequested();
                    // The state check uses the snapshot loaded at the start, and Claim checks the
                    // stored copy again. Exceptions thrown by Claim itself propagate out of this
                    // method.
                    if (destination.State != "Prepared" || !store.Claim(w, id, destination.Id, binding, DateTime.UtcNow)) continue;
                    SharedBatchOutcome result;
                    // Cancellation records NeedsVerification and rethrows, which stops the run.
                    // Any other failure records NeedsVerification and the loop goes on to the next
                    // destination.
                    try { result = await execute(plan, video, destination, ct); store.Finish(w, id, destination.Id, result); }
                    catch (OperationCanceledException) { store.Finish(w, id, destination.Id, new SharedBatchOutcome { State = "NeedsVerification", Message = "Stopped after a saved dispatch. Verify before retrying." }); throw; }
                    catch { store.Finish(w, id, destination.Id, new SharedBatchOutcome { State = "NeedsVerification", Message = "The saved destination needs verification. A new upload will not be repeated automatically." }); }
                }
            // Reloads the batch so the caller sees the states written by Finish, not the stale
            // snapshot.
            return store.Load(w, id);
        }
    }
}
