/*
 * Keeps a DPAPI-encrypted, per-user journal of Facebook reel publishing jobs, so that each remote
 * upload step is claimed on disk before it is sent and cannot be repeated without notice after a
 * crash or a stale response. Each job lives in a .vault file named by the SHA-256 of its JSON key
 * of workspace, Page and operation. A .index file holds the encrypted key, so ReadForPage can map
 * job files back to Pages. A separate .source reservation ties each workspace, Page, source hash
 * and length to one operation. Create reserves the source and writes a Prepared job; Claim then
 * marks it Needs reconciliation with a fresh attempt token before each remote stage, and
 * RecordCreated, RecordUploaded and RecordScheduled go through Complete to advance it. Every read
 * and write of a key runs inside a Lease, and where both are needed the source lease is taken
 * before the operation lease.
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
    /// <summary>A reel publication operation persisted in the DPAPI-protected publishing journal.</summary>
    public sealed class MetaPublishingJob
    {
        /// <summary>
        /// Holds 32 lowercase hex characters derived by Create from a SHA-256 of the request; Key
        /// accepts nothing else.
        /// </summary>
        public string OperationId { get; set; }
        public string WorkspaceId { get; set; }
        public string PageId { get; set; }
        public string SourcePath { get; set; }
        /// <summary>
        /// Holds 64 hex characters of SHA-256 over the file content. Create checks it against the
        /// file before the job is written, and comparisons elsewhere ignore case.
        /// </summary>
        public string SourceHash { get; set; }
        public long SourceLength { get; set; }
        /// <summary>
        /// Kept in UTC and truncated to whole seconds by Create; RecordScheduled requires the
        /// observed schedule to equal it exactly.
        /// </summary>
        public DateTime TargetUtc { get; set; }
        public string Caption { get; set; }
        public string Title { get; set; }
        public bool AiGenerated { get; set; }
        // The form's choice to apply Meta's AI-content label now, shown again when the job is resumed.
        public bool ManualDisclosure { get; set; }
        public bool PublishNow { get; set; }
        public string VideoId { get; set; }
        /// <summary>
        /// Must be an absolute URI whose last path segment equals VideoId once the job has reached
        /// Created.
        /// </summary>
        public string UploadUrl { get; set; }
        /// <summary>
        /// Must be one of the names in MetaPublishingJournal.States; Validate rejects anything
        /// else.
        /// </summary>
        public string State { get; set; }
        /// <summary>
        /// A GUID in N format written by Claim; Complete accepts an attempt only while its token
        /// still equals this.
        /// </summary>
        public string AttemptId { get; set; }
        /// <summary>
        /// Names the stage most recently claimed (Create, Transfer or Finish); it is not cleared
        /// when the stage completes.
        /// </summary>
        public string AttemptStage { get; set; }
        public string AttentionReason { get; set; }
        /// <summary>
        /// Starts at 1 and increases with every state change, so a Complete holding an older
        /// revision is refused.
        /// </summary>
        public long Revision { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public DateTime? VerifiedUtc { get; set; }
    }

    /// <summary>An in-memory proof-of-claim bound to an exact persisted state revision.</summary>
    public sealed class MetaPublishingAttempt
    {
        /// <summary>
        /// The job as Claim wrote it; Complete compares its Revision and immutable digest with the
        /// stored file.
        /// </summary>
        public MetaPublishingJob Job { get; internal set; }
        /// <summary>
        /// A copy of the AttemptId that Claim generated.
        /// </summary>
        internal string Token;
        /// <summary>
        /// The Immutable SHA-256 of the job's fixed request fields at claim time.
        /// </summary>
        internal string ImmutableDigest;
        /// <summary>The subject of a reviewed delete: the published post or draft, its address and the new state.</summary>
        internal string FacebookPostIdem, Idem, LatestBound, DraftPost, BatchState;
    }

    /// <summary>Protects publishing intent and cross-app exclusion with encrypted per-operation state, a named mutex and an exclusively opened lock file.</summary>
    public sealed class MetaPublishingJournal
    {
        /// <summary>
        /// Every state Validate accepts. The flow runs Prepared, Created, Uploaded, then a verified
        /// state; Needs reconciliation is set while each stage is in flight, and Cancelled is an
        /// exit.
        /// </summary>
        static readonly string[] States = new[] { "Prepared", "Created", "Uploaded", "Verified scheduled", "Verified published", "Needs reconciliation", "Cancelled" };
        /// <summary>
        /// Normalised absolute directory; it is also part of every Lease mutex name, so journals in
        /// different folders use different mutexes.
        /// </summary>
        readonly string root;
        public MetaPublishingJournal(string directory) { root = Path.GetFullPath(directory); }

        /// <summary>
        /// Fixed DPAPI entropy for .index files, distinct from the per-key entropy of job files, so
        /// an index blob does not decrypt as a job and a job does not decrypt as an index.
        /// </summary>
        static byte[] IndexEntropy() { return Encoding.UTF8.GetBytes("M&M|MetaPublishingJobIndex|v1"); }
        /// <summary>
        /// Writes the key, encrypted, beside its .vault file once. An existing index is left as it
        /// is, and CreateNew makes a concurrent second creator fail rather than overwrite it.
        /// </summary>
        void Index(string key)
        {
            string indexPath = PathFor(key) + ".index";
            if (File.Exists(indexPath)) return;
            byte[] protectedKey = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), IndexEntropy(), DataProtectionScope.CurrentUser);
            // Flush(true) forces the bytes to disk before the index is treated as present.
            using (var stream = new FileStream(indexPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(protectedKey, 0, protectedKey.Length); stream.Flush(true); }
        }
        /// <summary>Lists the journal's operations for one Page, first indexing the reservations of the known sources; every index must match its job file exactly.</summary>
        public List<MetaPublishingJob> ReadForPage(string workspace, string page, IEnumerable<Video> knownSources)
        {
            // Validates workspace and Page by building a key with a placeholder operation ID. The
            // result is discarded, and invalid input throws ArgumentException.
            Key(workspace, page, new string('0', 32));
            var result = new List<MetaPublishingJob>();
            // A missing directory means nothing has been journaled yet, so the Page has no
            // operations.
            if (!Directory.Exists(root)) return result;
            // A null knownSources skips this pass, so only jobs that are already indexed are
            // found.
            foreach (var source in knownSources ?? Enumerable.Empty<Video>())
            {
                // Sources from another workspace, or with no positive length or no 64-character
                // hex hash, are skipped rather than rejected.
                if (source == null || source.WorkspaceId != workspace || source.Length <= 0 || !Regex.IsMatch(source.Hash ?? "", "^[a-fA-F0-9]{64}$")) continue;
                string sourceKey = SourceKey(workspace, page, source.Hash, source.Length);
                // Takes the source lease first and then the operation lease, matching the order
                // used in Create and ReadForDelivery.
                using (new Lease(root, sourceKey))
                {
                    string operation = ReadSourceOperation(sourceKey);
                    if (operation == null) continue;
                    string key = Key(workspace, page, operation);
                    // A reservation that points at a missing job stops the whole listing instead
                    // of hiding that reservation.
                    using (new Lease(root, key)) { if (Read(key) == null) throw new InvalidOperationException("A publishing reservation has no readable journal."); Index(key); }
                }
            }
            string[] primaryFiles = Directory.GetFiles(root, "*.vault");
            // A job file without an index cannot be attributed to a workspace and Page, so the
            // listing refuses to return a partial result.
            int unindexed = primaryFiles.Count(path => !File.Exists(path + ".index"));
            if (unindexed > 0)
                throw new InvalidOperationException(unindexed + " legacy Facebook publishing operation(s) lack recoverable account identity. Reconcile these reservations before native correction.");
            foreach (string primaryIndex in primaryFiles)
            {
                try
                {
                    // Decrypts the index of each job file to recover which key that file belongs
                    // to.
                    string indexedKey = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(primaryIndex + ".index"), IndexEntropy(), DataProtectionScope.CurrentUser));
                    string[] indexed = Json().Deserialize<string[]>(indexedKey);
                    // The index must be a three-element array that re-serialises through Key to
                    // the identical string and hashes to this very file name; an index copied
                    // beside another job fails here.
                    if (indexed == null || indexed.Length != 3 || Key(indexed[0], indexed[1], indexed[2]) != indexedKey || PathFor(indexedKey) != primaryIndex) throw new Exception();
                    // Jobs of other workspaces or Pages are skipped only after verification, so a
                    // corrupt index anywhere still aborts the call.
                    if (indexed[0] != workspace || indexed[1] != page) continue;
                    // Reads the job under its own lease. Read returning null means the file
                    // disappeared after listing, and that also aborts the call.
                    using (new Lease(root, indexedKey)) { var job = Read(indexedKey); if (job == null) throw new Exception(); result.Add(job); }
                }
                catch { throw new InvalidOperationException("A Facebook publishing index could not be verified; its reservation remains protected."); }
            }
            return result;
        }
        /// <summary>
        /// Each call returns a fresh serializer limited to 256 KiB of JSON, which bounds what Read
        /// will deserialize.
        /// </summary>
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 256 * 1024 }; }
        /// <summary>
        /// Returns 64 uppercase hex characters with the dashes removed; used for file names,
        /// operation IDs and the immutable digest.
        /// </summary>
        static string Hash(string value) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", ""); }
        /// <summary>
        /// Builds the canonical key as a JSON array of three strings, for example workspace w1,
        /// Page 1234 and a 32-hex operation. The workspace must be non-blank, at most 128
        /// characters and free of control characters; the Page must be 1 to 40 digits; the
        /// operation must be exactly 32 lowercase hex characters.
        /// </summary>
        static string Key(string workspace, string page, string operation)
        {
            if (string.IsNullOrWhiteSpace(workspace) || workspace.Length > 128 || workspace.Any(char.IsControl) || !Regex.IsMatch(page ?? "", "^[0-9]{1,40}$") || !Regex.IsMatch(operation ?? "", "^[a-f0-9]{32}$")) throw new ArgumentException("Use an explicit creator, Page and operation ID.");
            return Json().Serialize(new[] { workspace, page, operation });
        }
        /// <summary>
        /// Gives one job file per key, named by the key's hash, so the file name does not show the
        /// workspace or Page.
        /// </summary>
        string PathFor(string key) { return Path.Combine(root, Hash(key) + ".vault"); }
        /// <summary>
        /// Binding the DPAPI entropy to the key means a job file renamed to another key's path
        /// fails to decrypt.
        /// </summary>
        static byte[] Entropy(string key) { return Encoding.UTF8.GetBytes("M&M|MetaPublishingJob|" + key); }
        /// <summary>
        /// Hashes only the request fields fixed at creation. State, VideoId, UploadUrl, attempt
        /// data, Revision and the update and verification times are left out, so the digest stays
        /// equal across stage changes.
        /// </summary>
        static string Immutable(MetaPublishingJob job)
        {
            return Hash(Json().Serialize(new { job.OperationId, job.WorkspaceId, job.PageId, job.SourcePath, job.SourceHash, job.SourceLength, job.TargetUtc, job.Caption, job.Title, job.AiGenerated, job.PublishNow, job.CreatedUtc }));
        }
        /// <summary>
        /// Runs on every Read and before every Write. A file that decrypts but carries another key,
        /// a non-UTC time, an unknown state or a relative, non-normalised or UNC source path is
        /// refused and left on disk.
        /// </summary>
        static void Validate(MetaPublishingJob job, string key)
        {
            if (job == null || Key(job.WorkspaceId, job.PageId, job.OperationId) != key || job.TargetUtc.Kind != DateTimeKind.Utc || job.CreatedUtc.Kind != DateTimeKind.Utc || job.UpdatedUtc.Kind != DateTimeKind.Utc || job.Revision < 1 || !States.Contains(job.State) || job.SourceLength <= 0 || !Regex.IsMatch(job.SourceHash ?? "", "^[a-fA-F0-9]{64}$") || string.IsNullOrWhiteSpace(job.SourcePath) || job.SourcePath != Path.GetFullPath(job.SourcePath) || job.SourcePath.StartsWith(@"\\") || (job.Caption ?? "").Length > 60000 || (job.Title ?? "").Length > 255) throw new InvalidOperationException("The saved publishing operation failed identity or source validation. It was preserved.");
            // The numeric form of the video ID is checked only outside Prepared, and only when an
            // ID is present.
            if (job.State != "Prepared" && !string.IsNullOrEmpty(job.VideoId) && !Regex.IsMatch(job.VideoId, "^[0-9]{1,40}$")) throw new InvalidOperationException("The saved remote video ID is invalid.");
            // From Created onward, and while a Transfer or Finish attempt is unresolved, the
            // upload session must exist. It must be an absolute URI whose last path segment is the
            // video ID, for example a path ending /98765 for VideoId 98765.
            if (job.State == "Created" || job.State == "Uploaded" || job.State == "Verified scheduled" || job.State == "Verified published" || (job.State == "Needs reconciliation" && (job.AttemptStage == "Transfer" || job.AttemptStage == "Finish")))
            {
                Uri uri;
                if (!Uri.TryCreate(job.UploadUrl, UriKind.Absolute, out uri) || string.IsNullOrEmpty(job.VideoId)) throw new InvalidOperationException("The saved upload session is missing.");
                MetaReelPublishingService.ValidateUploadUri(uri);
                if (uri.AbsolutePath.Split('/').Last() != job.VideoId) throw new InvalidOperationException("The saved upload session does not match its remote video.");
            }
            // An unresolved job must name which of the three stages was claimed.
            if (job.State == "Needs reconciliation" && !new[] { "Create", "Transfer", "Finish" }.Contains(job.AttemptStage)) throw new InvalidOperationException("The saved interrupted attempt is invalid.");
        }
        /// <summary>
        /// Returns null only when the file is absent. A decryption, parse or validation failure
        /// becomes one InvalidOperationException, and the file is kept for reconciliation.
        /// </summary>
        MetaPublishingJob Read(string key)
        {
            string path = PathFor(key);
            if (!File.Exists(path)) return null;
            try
            {
                byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(key), DataProtectionScope.CurrentUser);
                // The decrypted bytes are zeroed whether or not parsing succeeds.
                try { var job = Json().Deserialize<MetaPublishingJob>(Encoding.UTF8.GetString(json)); Validate(job, key); return job; }
                finally { Array.Clear(json, 0, json.Length); }
            }
            catch { throw new InvalidOperationException("The publishing journal cannot be read safely. Existing files were preserved; do not resend the upload."); }
        }
        /// <summary>
        /// Validates and indexes first, then writes the encrypted job to a uniquely named temporary
        /// file, flushes it to disk and swaps it in. The .vault file is therefore replaced only by
        /// a fully written copy.
        /// </summary>
        void Write(string key, MetaPublishingJob job)
        {
            Validate(job, key);
            // Indexing first means a crash can leave an index without a job, which ReadForPage
            // ignores, but cannot leave a job written here without an index.
            Index(key);
            string path = PathFor(key), temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] json = Encoding.UTF8.GetBytes(Json().Serialize(job));
            try
            {
                byte[] protectedJson = ProtectedData.Protect(json, Entropy(key), DataProtectionScope.CurrentUser);
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(protectedJson, 0, protectedJson.Length); stream.Flush(true); }
                // File.Replace keeps the previous version as .vault.bak; the first write has
                // nothing to replace, so it moves the file into place.
                if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", true);
                else File.Move(temporary, path);
            }
            finally { Array.Clear(json, 0, json.Length); if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Builds the reservation key for one Page and exact source. For example, length 1048576
        /// gives source| followed by the JSON array of workspace, Page, the upper-cased hash and
        /// 1048576 in invariant digits. Upper-casing makes hashes that differ only in case share
        /// one reservation.
        /// </summary>
        static string SourceKey(string workspace, string page, string hash, long length)
        {
            // Calls Key only to validate the workspace and Page.
            Key(workspace, page, new string('0', 32));
            if (!Regex.IsMatch(hash ?? "", "^[a-fA-F0-9]{64}$") || length <= 0) throw new ArgumentException("An exact imported source hash and length are required.");
            return "source|" + Json().Serialize(new[] { workspace, page, hash.ToUpperInvariant(), length.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }
        /// <summary>Creates the global source-reservation namespace only when no legacy publishing records were left behind.</summary>
        void EnsureSourceGuardVersion()
        {
            // Runs under its own fixed lease key, so two processes cannot both decide to create
            // the marker.
            using (new Lease(root, "source-guard-version"))
            {
                string marker = Path.Combine(root, "source-guards-v1");
                // Once the marker exists, every job file is treated as covered by source
                // reservations.
                if (File.Exists(marker)) return;
                // Job files found without the marker are older than source reservations, so new
                // operations are blocked until those files are reconciled.
                if (Directory.GetFiles(root, "*.vault").Length > 0)
                    throw new InvalidOperationException("This older publishing journal needs source-reservation migration and reconciliation before creating any new operation. Existing records were preserved.");
                // CreateNew together with the lease means the marker is written once; its content
                // is a single byte.
                using (var stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.WriteByte(1); stream.Flush(true); }
            }
        }
        /// <summary>
        /// Reads the operation ID that owns a source, or returns null when none does. Files over
        /// 4096 bytes, undecryptable data or anything other than 32 lowercase hex characters throw
        /// instead of being treated as free.
        /// </summary>
        string ReadSourceOperation(string sourceKey)
        {
            string path = Path.Combine(root, Hash(sourceKey) + ".source");
            if (!File.Exists(path)) return null;
            try
            {
                if (new FileInfo(path).Length > 4096) throw new Exception();
                byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(sourceKey), DataProtectionScope.CurrentUser);
                string operation = Encoding.UTF8.GetString(json);
                if (!Regex.IsMatch(operation, "^[a-f0-9]{32}$")) throw new Exception();
                return operation;
            }
            catch { throw new InvalidOperationException("The source reservation cannot be read. Reconcile previous uploads before creating another one."); }
        }
        /// <summary>
        /// Points the source at an operation, using the same temporary-file-and-replace pattern as
        /// Write. An existing reservation is overwritten, so callers must decide beforehand whether
        /// that is allowed.
        /// </summary>
        void ReserveSource(string sourceKey, string operation)
        {
            string path = Path.Combine(root, Hash(sourceKey) + ".source"), temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] protectedOperation = ProtectedData.Protect(Encoding.UTF8.GetBytes(operation), Entropy(sourceKey), DataProtectionScope.CurrentUser);
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(protectedOperation, 0, protectedOperation.Length); stream.Flush(true); }
                if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", true);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// A source stays held unless its job is cancelled, or is verified scheduled with its
        /// target already past. For example, a job verified for 10:00 UTC releases the source just
        /// after 10:00:00, while a verified published job keeps holding it.
        /// </summary>
        static bool SourceHeld(MetaPublishingJob job) { return job.State != "Cancelled" && (job.State != "Verified scheduled" || job.TargetUtc > DateTime.UtcNow); }
        /// <summary>
        /// Returns the job that currently blocks a new upload of this exact source, or null when
        /// the source is free or its job no longer holds it.
        /// </summary>
        public MetaPublishingJob GetPendingForSource(string workspace, string page, string hash, long length)
        {
            EnsureSourceGuardVersion();
            string sourceKey = SourceKey(workspace, page, hash, length);
            using (new Lease(root, sourceKey))
            {
                string operation = ReadSourceOperation(sourceKey);
                if (operation == null) return null;
                var job = Load(workspace, page, operation);
                // A reservation without a job is treated as blocking, not as free.
                if (job == null) throw new InvalidOperationException("A source reservation has no readable operation. Manual reconciliation is required.");
                return SourceHeld(job) ? job : null;
            }
        }
        /// <summary>
        /// Cancels a job that never reached Claim. The reservation file still names it, but
        /// SourceHeld treats a cancelled job as not holding the source.
        /// </summary>
        public void CancelPrepared(string workspace, string page, string operation)
        {
            string key = Key(workspace, page, operation);
            using (new Lease(root, key))
            {
                var job = Read(key);
                if (job == null || job.State != "Prepared" || job.AttemptId != null || job.VideoId != null) throw new InvalidOperationException("Only a local prepared operation with no external attempt can be cancelled here. Reconcile all other states on the platform.");
                job.State = "Cancelled"; job.Revision++; job.UpdatedUtc = DateTime.UtcNow; Write(key, job);
            }
        }
        /// <summary>Cancels only an interrupted Create attempt that never recorded a remote session; transfers and later stages remain protected.</summary>
        public void CancelUntransferredCreate(string workspace, string page, string operation)
        {
            string key = Key(workspace, page, operation);
            using (new Lease(root, key))
            {
                var job = Read(key);
                // A recorded VideoId or UploadUrl means a remote session may exist, so that case
                // is refused.
                if (job == null || job.State != "Needs reconciliation" || job.AttemptStage != "Create" || job.VideoId != null || job.UploadUrl != null) throw new InvalidOperationException("Only an interrupted empty-session creation can be reset. Transfers and publication attempts remain protected.");
                job.State = "Cancelled"; job.AttentionReason = "Empty upload-session creation abandoned before any transfer or publication could start."; job.Revision++; job.UpdatedUtc = DateTime.UtcNow; Write(key, job);
            }
        }
        /// <summary>
        /// Validates the request and verifies the source file, then, under the source lease,
        /// reserves the source and writes a Prepared job. Resubmitting the same request returns the
        /// stored job instead of creating a second one.
        /// </summary>
        public MetaPublishingJob Create(string workspace, string page, Video source, DateTime targetUtc, string caption, string title, bool aiGenerated, bool publishNow = false, string acknowledgedOperation = null, string copyIntent = null)
        {
            if (source == null || source.WorkspaceId != workspace) throw new ArgumentException("Choose a source belonging to this creator.");
            source.CheckMetadataSource();
            // Scheduled targets must lie between 30 minutes and 28 days ahead; with publishNow,
            // only the UTC kind is checked.
            if (targetUtc.Kind != DateTimeKind.Utc || (!publishNow && (targetUtc < DateTime.UtcNow.AddMinutes(30) || targetUtc > DateTime.UtcNow.AddDays(28)))) throw new ArgumentException("Choose a future UTC target within the supported application window.");
            // Drops sub-second ticks, for example 12:00:00.750 becomes 12:00:00, so the ID is
            // computed from the same value the job stores.
            targetUtc = new DateTime(targetUtc.Ticks - (targetUtc.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            // Builds a deterministic ID from the first 32 hex characters of the SHA-256 of the
            // request fields, lowercased to satisfy Key. Identical requests map to the same job.
            string operation = Hash(Json().Serialize(new { workspace, page, SourceHash = (source.Hash ?? "").ToUpperInvariant(), source.Length, targetUtc, caption = caption ?? "", title = title ?? "", aiGenerated })).Substring(0,32).ToLowerInvariant();
            string key = Key(workspace, page, operation);
            // A copy intent derives a second ID from the first, so a deliberate extra copy gets
            // its own job and file instead of colliding with the original.
            if (!string.IsNullOrWhiteSpace(copyIntent)) { operation = Hash(operation + "|another-copy|" + copyIntent).Substring(0,32).ToLowerInvariant(); key = Key(workspace, page, operation); }
            var job = new MetaPublishingJob { OperationId = operation, WorkspaceId = workspace, PageId = page, SourcePath = Path.GetFullPath(source.Path), SourceHash = source.Hash, SourceLength = source.Length, TargetUtc = new DateTime(targetUtc.Ticks - targetUtc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc), Caption = caption ?? "", Title = title ?? "", AiGenerated = aiGenerated, PublishNow = publishNow, State = "Prepared", Revision = 1, CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow };
            Validate(job, key);
            // Re-hashes the file, opened with read sharing; its length and SHA-256 must still
            // match the imported values before anything is reserved.
            using (var file = new FileStream(job.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (file.Length != job.SourceLength) throw new InvalidOperationException("The approved source length changed; reimport it.");
                using (SHA256 sha = SHA256.Create()) if (!string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""), job.SourceHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The approved source content changed; reimport it.");
            }
            // Refuses to create on an unmigrated journal before any reservation is touched.
            EnsureSourceGuardVersion();
            string sourceKey = SourceKey(workspace, page, job.SourceHash, job.SourceLength);
            using (new Lease(root, sourceKey))
            {
                string existingOperation = ReadSourceOperation(sourceKey);
                // A reservation already naming this operation means a resubmission, and it passes
                // straight through.
                if (existingOperation != null && existingOperation != operation)
                {
                    var existing = Load(workspace, page, existingOperation);
                    // Another operation blocks unless it no longer holds the source. A holding one
                    // can be bypassed only when the caller names it as acknowledged and gives a
                    // copy intent; one whose job file is missing never can.
                    if (existing == null || SourceHeld(existing))
                        if (existing == null || existingOperation != acknowledgedOperation || string.IsNullOrWhiteSpace(copyIntent)) throw new InvalidOperationException("This Page/source already has an unfinished or future scheduled operation. Review operation " + existingOperation + " before changing its metadata or creating another upload.");
                }
                // The reservation moves to this operation before its job is written. If the
                // process stops between the two, later lookups report a reservation with no
                // journal.
                ReserveSource(sourceKey, operation);
                using (new Lease(root, key))
                {
                    // Within the operation lease an existing job wins, so its original CreatedUtc
                    // and state are kept.
                    var existing = Read(key);
                    if (existing != null) return existing;
                    Write(key, job);
                }
                return job;
            }
        }
        /// <summary>
        /// Reads one job under its lease; returns null when the job was never written.
        /// </summary>
        public MetaPublishingJob Load(string workspace, string page, string operation)
        {
            string key = Key(workspace, page, operation);
            using (new Lease(root, key)) return Read(key);
        }
        /// <summary>Atomically claims a specific state revision before the prior outcome is known. A response or crash therefore cannot be retried by replaying an earlier file.</summary>
        public MetaPublishingAttempt Claim(string workspace, string page, string operation, string stage)
        {
            // Each stage can start only from the state the previous stage produced: Create from
            // Prepared, Transfer from Created, Finish from Uploaded.
            string required = stage == "Create" ? "Prepared" : stage == "Transfer" ? "Created" : stage == "Finish" ? "Uploaded" : null;
            if (required == null) throw new ArgumentException("Unknown publishing attempt stage.");
            string key = Key(workspace, page, operation);
            using (new Lease(root, key))
            {
                var job = Read(key);
                if (job == null || job.State != required) throw new InvalidOperationException("This operation is not ready for that attempt. Reconcile existing activity before retrying.");
                // Checked again at every stage, so a scheduled job delayed until less than 30
                // minutes before its target cannot proceed.
                if (!job.PublishNow && job.TargetUtc < DateTime.UtcNow.AddMinutes(30)) throw new InvalidOperationException("The approved future target is too close or past. Review a new operation; nothing was published.");
                // Marks the job unresolved and writes it before the remote call. If the call's
                // outcome is lost, the state no longer matches what Claim requires, so the stage
                // cannot be claimed again without reconciliation.
                job.State = "Needs reconciliation"; job.AttemptStage = stage; job.AttemptId = Guid.NewGuid().ToString("N"); job.AttentionReason = "Attempt claimed; outcome not confirmed"; job.Revision++; job.UpdatedUtc = DateTime.UtcNow;
                Write(key, job);
                // The attempt carries the new revision, for example 2 after the first claim on a
                // fresh job, and Complete requires the file to still hold exactly that revision.
                return new MetaPublishingAttempt { Job = job, Token = job.AttemptId, ImmutableDigest = Immutable(job) };
            }
        }
        /// <summary>
        /// Shared tail of the Record methods. It re-reads the job under its lease, checks that it
        /// is still the same unresolved attempt at the same revision with unchanged request fields,
        /// applies update and writes the next revision. If update or validation throws, the stored
        /// file stays unchanged.
        /// </summary>
        void Complete(MetaPublishingAttempt attempt, string stage, Action<MetaPublishingJob> update)
        {
            if (attempt == null || attempt.Job == null) throw new ArgumentNullException("attempt");
            var suppliedJob = attempt.Job;
            string key = Key(suppliedJob.WorkspaceId, suppliedJob.PageId, suppliedJob.OperationId);
            using (new Lease(root, key))
            {
                var job = Read(key);
                // The digest is compared against both the stored job and the caller's object, so a
                // change to the request fields on either side is refused.
                if (job == null || job.State != "Needs reconciliation" || job.AttemptStage != stage || job.AttemptId != attempt.Token || job.Revision != suppliedJob.Revision || Immutable(job) != attempt.ImmutableDigest || Immutable(suppliedJob) != attempt.ImmutableDigest)
                    throw new InvalidOperationException("This attempt is stale, changed or already completed. No journal state was replaced.");
                // update works on the freshly read job, not on the attempt's copy, which stays at
                // the claimed revision.
                update(job);
                // For example, a job claimed at revision 2 is written here as 3; a second Complete
                // with the same attempt then fails the state check.
                job.Revision++; job.UpdatedUtc = DateTime.UtcNow; job.AttentionReason = null;
                Write(key, job);
            }
        }
        /// <summary>
        /// Stores the provider's video ID and upload URI; Write's validation then also requires the
        /// URI's last segment to equal that video ID.
        /// </summary>
        public void RecordCreated(MetaPublishingAttempt attempt, MetaReelUploadSession session)
        {
            Complete(attempt, "Create", job => {
                if (session == null || session.PageId != job.PageId || session.State != "Created" || session.UploadUri == null) throw new InvalidOperationException("Only a provider-created session can advance this job.");
                job.VideoId = session.VideoId; job.UploadUrl = session.UploadUri.AbsoluteUri; job.State = "Created";
            });
        }
        /// <summary>
        /// Accepts the transfer only for the same Page, video, source hash (in any case) and length
        /// that the job approved.
        /// </summary>
        public void RecordUploaded(MetaPublishingAttempt attempt, MetaReelUploadSession session)
        {
            Complete(attempt, "Transfer", job => {
                if (session == null || session.PageId != job.PageId || session.VideoId != job.VideoId || session.State != "Uploaded" || !string.Equals(session.SourceHash, job.SourceHash, StringComparison.OrdinalIgnoreCase) || session.SourceLength != job.SourceLength) throw new InvalidOperationException("The acknowledged upload does not match this approved source.");
                job.State = "Uploaded";
            });
        }
        /// <summary>
        /// A scheduled job needs an unpublished observation at exactly TargetUtc, and a publish-now
        /// job needs a published one. In both cases the observation time must be UTC, no earlier
        /// than the job's creation and at most one minute ahead of the local clock.
        /// </summary>
        public void RecordScheduled(MetaPublishingAttempt attempt, MetaReelPublicationObservation observation)
        {
            Complete(attempt, "Finish", job => {
                if (observation == null || observation.VideoId != job.VideoId ||
                    (!job.PublishNow && (observation.State != "Verified scheduled" || observation.Published != false || observation.ScheduledUtc != job.TargetUtc)) ||
                    (job.PublishNow && (observation.State != "Verified published" || observation.Published != true)) ||
                    observation.ObservedUtc.Kind != DateTimeKind.Utc || observation.ObservedUtc < job.CreatedUtc || observation.ObservedUtc > DateTime.UtcNow.AddMinutes(1))
                    throw new InvalidOperationException("Exact unpublished future scheduling was not verified. Reconcile this job before retrying.");
                job.State = job.PublishNow ? "Verified published" : "Verified scheduled";
                job.VerifiedUtc = observation.ObservedUtc;
            });
        }
        /// <summary>
        /// Lists this Page's jobs for one exact source under the source lease. It fails when a
        /// reservation exists but none of the listed jobs is the reserved operation.
        /// </summary>
        internal List<MetaPublishingJob> ReadForDelivery(string workspace, string page, Video source)
        {
            string sourceKey = SourceKey(workspace, page, source.Hash, source.Length);
            using (new Lease(root, sourceKey))
            {
                string reservationPath = Path.Combine(root, Hash(sourceKey) + ".source");
                // The reservation is read only when CommandWriteAhead.HasPrimary returns true for
                // its path; otherwise no reserved operation is enforced.
                string reserved = CommandWriteAhead.HasPrimary(reservationPath)
                    ? ReadSourceOperation(sourceKey) : null;
                // Maps each file derived from a job file back to its .vault path, for example
                // name.vault.bak to name.vault, and passes that path to
                // CommandWriteAhead.HasPrimary.
                foreach (string path in Directory.GetFiles(root, "*.vault.*"))
                {
                    int marker = path.LastIndexOf(".vault.", StringComparison.OrdinalIgnoreCase);
                    CommandWriteAhead.HasPrimary(path.Substring(0, marker + ".vault".Length));
                }
                // Passing no sources reads only jobs that are already indexed. The hash comparison
                // ignores case because stored hashes keep the imported spelling.
                List<MetaPublishingJob> jobs = ReadForPage(workspace, page, null)
                    .Where(j => string.Equals(j.SourceHash, source.Hash, StringComparison.OrdinalIgnoreCase)
                        && j.SourceLength == source.Length)
                    .ToList();
                if (reserved != null &&
                    !jobs.Any(job => job.OperationId == reserved))
                    throw new IOException("The saved Facebook reservation has no readable upload record.");
                return jobs;
            }
        }
        /// <summary>
        /// Holds one key exclusively, first through a session-local named mutex and then through an
        /// exclusively opened lock file in the journal directory, which also excludes other Windows
        /// sessions. It is used only in using blocks, because a mutex must be released by the
        /// thread that acquired it.
        /// </summary>
        sealed class Lease : IDisposable
        {
            Mutex mutex; FileStream file; bool held;
            public Lease(string root, string key)
            {
                Directory.CreateDirectory(root);
                // Hashing the root and key keeps the name a fixed length and free of backslashes.
                // Upper-casing the root lets differently cased spellings of one directory share a
                // mutex.
                mutex = new Mutex(false, @"Local\MidnightMetaPublish." + Hash(root.ToUpperInvariant() + "|" + key));
                // Any failure after the mutex is taken releases it through Dispose before
                // rethrowing, so a timeout on the lock file does not leave the mutex owned.
                try
                {
                    // An abandoned mutex means its previous owner exited while holding it;
                    // ownership still passes to this thread, so it counts as held.
                    try { held = mutex.WaitOne(5000); } catch (AbandonedMutexException) { held = true; }
                    if (!held) throw new IOException("Another process is updating this publishing operation.");
                    DateTime byteLockDeadline = DateTime.UtcNow.AddSeconds(5);
                    // Retries every 20 ms for up to 5 seconds; FileShare.None makes the open fail
                    // while any other handle to the lock file is open.
                    while (file == null)
                    {
                        // The .lock file stays on disk; the open handle alone is the lock.
                        try { file = new FileStream(Path.Combine(root, Hash(key) + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                        catch (IOException) { if (DateTime.UtcNow >= byteLockDeadline) throw new IOException("Another Windows session is updating this publishing operation."); System.Threading.Thread.Sleep(20); }
                    }
                }
                catch { Dispose(); throw; }
            }
            /// <summary>
            /// Closes the lock file before releasing the mutex, the reverse of acquisition. A
            /// second call does nothing, because both fields are cleared.
            /// </summary>
            public void Dispose()
            {
                if (file != null) { file.Dispose(); file = null; }
                if (mutex != null) { if (held) { mutex.ReleaseMutex(); held = false; } mutex.Dispose(); mutex = null; }
            }
        }
    }
}
