/*
 * Keeps each workspace's TikTok posting jobs in a DPAPI-encrypted JSON vault file and drives due
 * jobs through preflight, initialization, chunked upload and status readback. Every change takes
 * the workspace's exclusive lock file, loads the whole vault, edits it and writes it back through
 * a temporary file. A job's Id is a hash of its request serialized with sorted keys. Loading
 * rechecks each Id, also accepting other key orders, and keeps such requests' raw fields so that
 * saving reproduces them. RunDueAsync records each stage through Claim and Update before the
 * matching network call, so RecoverInterrupted can settle an interrupted run without resending
 * anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QRCoder;

namespace SolleRia
{
    /// <summary>
    /// Holds no job state in memory; every public call rereads the vault from disk, and mutating
    /// calls hold the workspace lease for the whole load-edit-save cycle.
    /// </summary>
    public sealed class TikTokLocalJobRepository
    {
        /// <summary>
        /// Absolute directory that holds the .vault, .lock, .bak and temporary files for every
        /// workspace.
        /// </summary>
        readonly string root;
        /// <summary>
        /// Video properties that the fallback fingerprint matching may move to the end of Source,
        /// or drop while they hold their defaults.
        /// </summary>
        static readonly string[] LibraryFields = new[] { "RemovedFromLibrary", "CaptionSource", "CaptionSourceDigest" };
        /// <summary>
        /// A new serializer per call, with the length limit raised to 16 MiB so large vaults still
        /// round-trip.
        /// </summary>
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }; }
        public TikTokLocalJobRepository(string directory) { root = Path.GetFullPath(directory); }
        /// <summary>
        /// Deep copy through a JSON round-trip, so a returned job or a queued request shares no
        /// objects with the vault that gets saved.
        /// </summary>
        static T Copy<T>(T value) { return Json().Deserialize<T>(Json().Serialize(value)); }
        /// <summary>
        /// A request as a plain dictionary; a false flag is removed, so it adds nothing to the hash
        /// and matches a stored request that lacks the key.
        /// </summary>
        static Dictionary<string, object> RequestFields(TikTokPostRequest request)
        {
            var fields = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(request));
            if (!request.PublishNow) fields.Remove("PublishNow");
            if (!request.AnotherCopyAcknowledged) fields.Remove("AnotherCopyAcknowledged");
            return fields;
        }
        static Dictionary<string, object> InOrder(Dictionary<string, object> fields, IEnumerable<string> order)
        {
            // Keeps only keys present in fields, in the given order; the dictionary's insertion
            // order then sets the serialized key order that the hash sees.
            return order.Where(fields.ContainsKey).ToDictionary(key => key, key => fields[key]);
        }
        /// <summary>
        /// Canonical job Id: Source keys and top-level keys are both sorted ordinally before
        /// hashing, so the declaration order of properties does not change the Id.
        /// </summary>
        static string Fingerprint(TikTokPostRequest request)
        {
            var fields = RequestFields(request);
            var source = (Dictionary<string, object>)fields["Source"];
            fields["Source"] = InOrder(source, source.Keys.OrderBy(key => key, StringComparer.Ordinal));
            return UnifiedScheduleCorrection.Hash(Json().Serialize(InOrder(fields, fields.Keys.OrderBy(key => key, StringComparer.Ordinal))));
        }
        /// <summary>
        /// Accepts an Id whose hash came from a different key order. It tries every pairing of
        /// candidate Source orders and request orders and returns true on the first hash that
        /// equals id.
        /// </summary>
        static bool MatchesFingerprint(string id, TikTokPostRequest request)
        {
            if (id == Fingerprint(request)) return true;
            var fields = RequestFields(request);
            var source = (Dictionary<string, object>)fields["Source"];
            // Video properties in declaration order, taken from MetadataToken.
            string[] allTopKeys = typeof(Video).GetProperties().OrderBy(p => p.MetadataToken)
                .Select(p => p.Name).ToArray();
            string[] canonicalTopKeys = allTopKeys.Except(LibraryFields).ToArray();
            var sourceOrders = new List<IEnumerable<string>> { source.Keys, allTopKeys, canonicalTopKeys.Concat(LibraryFields) };
            // The order without the library fields only fits when those fields still hold their
            // defaults, because InOrder would otherwise drop real values.
            if (!request.Source.RemovedFromLibrary && request.Source.CaptionSource == null && request.Source.CaptionSourceDigest == null)
                sourceOrders.Add(canonicalTopKeys);
            var requestOrders = new List<IEnumerable<string>>
            {
                fields.Keys,
                typeof(TikTokPostRequest).GetProperties().OrderBy(p => p.MetadataToken).Select(p => p.Name)
            };
            // With a null CreatorDescription, each order is tried again without that key, and both
            // Source and request keys are also tried in sorted order.
            if (request.Source.CreatorDescription == null)
            {
                var legacy = sourceOrders.Select(order => order.Where(key => key != "CreatorDescription").ToArray()).ToList();
                sourceOrders.AddRange(legacy);
                sourceOrders.Add(source.Keys.Where(key => key != "CreatorDescription").OrderBy(key => key, StringComparer.Ordinal));
                requestOrders.Add(fields.Keys.OrderBy(key => key, StringComparer.Ordinal));
            }
            foreach (var sourceOrder in sourceOrders)
            {
                // Swaps the re-ordered Source into fields before each hash; fields is a local
                // copy, so the request itself is untouched.
                fields["Source"] = InOrder(source, sourceOrder);
                foreach (var requestOrder in requestOrders)
                    if (id == UnifiedScheduleCorrection.Hash(Json().Serialize(InOrder(fields, requestOrder)))) return true;
            }
            return false;
        }
        /// <summary>
        /// Vault file path. The workspace is hashed into the file name, so its text never appears
        /// in the path; blank names, names over 128 characters and names with control characters
        /// are rejected.
        /// </summary>
        string PathFor(string w)
        {
            if (string.IsNullOrWhiteSpace(w) || w.Length > 128 || w.Any(char.IsControl))
                throw new ArgumentException("Choose an exact TikTok workspace.");
            return Path.Combine(root, UnifiedScheduleCorrection.Hash(w) + ".vault");
        }
        /// <summary>
        /// Exclusive lease: FileShare.None makes a second open of the same lock file fail with an
        /// IOException, in this process or another, instead of waiting. Dispose the stream to
        /// release it.
        /// </summary>
        FileStream Lease(string w)
        {
            Directory.CreateDirectory(root);
            return new FileStream(PathFor(w) + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        /// <summary>
        /// DPAPI entropy bound to the workspace, so a vault only decrypts under the same user and
        /// the same workspace id.
        /// </summary>
        byte[] Entropy(string w) { return Encoding.UTF8.GetBytes("M&M|TikTokLocalJobs|" + w); }
        /// <summary>
        /// A missing file or directory yields an empty vault. Any other failure, including
        /// decryption, validation or a signature mismatch, is rethrown as one
        /// InvalidOperationException.
        /// </summary>
        TikTokJobVault Load(string w)
        {
            string path = PathFor(w);
            try
            {
                FileStream stream;
                try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); }
                catch (FileNotFoundException) { return new TikTokJobVault { WorkspaceId = w, Jobs = new List<TikTokLocalJob>() }; }
                catch (DirectoryNotFoundException) { return new TikTokJobVault { WorkspaceId = w, Jobs = new List<TikTokLocalJob>() }; }
                using (stream)
                {
                    byte[] protectedValue;
                    using (var copy = new MemoryStream()) { stream.CopyTo(copy); protectedValue = copy.ToArray(); }
                    string text = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedValue, Entropy(w), DataProtectionScope.CurrentUser));
                    var value = Json().Deserialize<TikTokJobVault>(text);
                    // Rejects a vault for another workspace, a missing job list, more than 10000
                    // jobs, or any job whose request names another workspace.
                    if (value == null || value.WorkspaceId != w || value.Jobs == null || value.Jobs.Count > 10000 ||
                        value.Jobs.Any(j => j == null || j.Request == null || j.Request.WorkspaceId != w)) throw new Exception();
                    IList raw = null;
                    for (int i = 0; i < value.Jobs.Count; i++)
                    {
                        var job = value.Jobs[i];
                        // An Id that differs from today's canonical fingerprint is checked against
                        // the raw stored request first and then against the alternate key orders.
                        if (job.Id != Fingerprint(job.Request))
                        {
                            // Parses the raw text only once, and only when a mismatch occurs;
                            // raw[i] lines up with Jobs[i] because both come from the same array.
                            if (raw == null) raw = (IList)Json().Deserialize<Dictionary<string, object>>(text)["Jobs"];
                            var requestFields = (Dictionary<string, object>)((Dictionary<string, object>)raw[i])["Request"];
                            if (!AppManagedSchedules.MatchesStoredRequest(job.Id, requestFields) &&
                                !MatchesFingerprint(job.Id, job.Request)) throw new InvalidDataException("Saved TikTok request signature mismatch.");
                            // Keeps the raw request so SerializeVault writes it back verbatim and
                            // the Id still matches on the next load.
                            job.LegacyRequest = requestFields;
                        }
                    }
                    return value;
                }
            }
            catch { throw new InvalidOperationException("TikTok job records could not be read. Existing operations were preserved; no duplicate upload was started."); }
        }
        /// <summary>
        /// Normal serialization, except that each job carrying LegacyRequest gets that raw
        /// dictionary in place of its Request, keeping the stored key order behind its Id.
        /// </summary>
        static string SerializeVault(TikTokJobVault vault)
        {
            var serializer = Json();
            string normal = serializer.Serialize(vault);
            if (!vault.Jobs.Any(j => j.LegacyRequest != null)) return normal;
            var fields = serializer.Deserialize<Dictionary<string, object>>(normal);
            var jobs = (IList)fields["Jobs"];
            for (int i = 0; i < vault.Jobs.Count; i++)
            {
                var job = vault.Jobs[i];
                if (job.LegacyRequest == null) continue;
                ((Dictionary<string, object>)jobs[i])["Request"] = job.LegacyRequest;
            }
            return serializer.Serialize(fields);
        }
        /// <summary>
        /// Callers must already hold the lease. Data is encrypted before any file is touched, so an
        /// encryption failure leaves the vault unchanged.
        /// </summary>
        void Save(TikTokJobVault vault)
        {
            string path = PathFor(vault.WorkspaceId);
            // A unique temporary name means two writers never share a temporary file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(SerializeVault(vault)), Entropy(vault.WorkspaceId), DataProtectionScope.CurrentUser);
            try
            {
                // CreateNew plus Flush(true) puts the full ciphertext on disk before it replaces
                // the live vault.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(data, 0, data.Length); stream.Flush(true); }
                // File.Replace swaps the file in one step and keeps the previous vault as .bak;
                // the first save simply moves the file into place.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// The saved job with this ID, or null.
        /// </summary>
        public TikTokLocalJob Find(string workspace, string id)
        {
            // Reads without taking the lease.
            return Read(workspace).FirstOrDefault(j => j.Id == id);
        }
        internal List<TikTokLocalJob> ReadForDisplay(string workspace)
        {
            return Load(workspace).Jobs;
        }

        public List<TikTokLocalJob> Read(string workspace) { return Load(workspace).Jobs; }

        public TikTokLocalJob Queue(TikTokPostRequest input, DateTime nowUtc, string timeZoneId) { return QueueCore(input, nowUtc, timeZoneId, false); }
        internal TikTokLocalJob QueueReviewed(TikTokPostRequest input, DateTime nowUtc, string timeZoneId) { return QueueCore(input, nowUtc, timeZoneId, true); }
        /// <summary>
        /// userSelected (QueueReviewed) only relaxes the daily-capacity and same-target check;
        /// every other rule still applies.
        /// </summary>
        TikTokLocalJob QueueCore(TikTokPostRequest input, DateTime nowUtc, string timeZoneId, bool userSelected)
        {
            TikTokPublishingService.ValidateRequest(input);
            input.Source.CheckMetadataSource();
            // PublishNow needs TargetUtc within one minute of now. Otherwise with now 12:00 UTC,
            // 12:20 is rejected, 12:30 is accepted, and anything past 30 days is rejected. A
            // nowUtc that is not Kind Utc is always rejected.
            if (nowUtc.Kind != DateTimeKind.Utc || (input.PublishNow
                    ? input.TargetUtc < nowUtc.AddMinutes(-1) || input.TargetUtc > nowUtc.AddMinutes(1)
                    : input.TargetUtc < nowUtc.AddMinutes(30) || input.TargetUtc > nowUtc.AddDays(30)) ||
                !InstagramPublishingService.VerifySource(input.Source))
                throw new ArgumentException("Choose a verified source and TikTok app release 30 minutes to 30 days ahead.");
            // Copies the request and fingerprints it before taking the lease, so later changes to
            // input by the caller cannot alter the stored request.
            var request = Copy(input);
            string fingerprint = Fingerprint(request);
            var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            using (Lease(request.WorkspaceId))
            {
                var vault = Load(request.WorkspaceId);
                var existing = vault.Jobs.FirstOrDefault(j => j.Request.OperationId == request.OperationId);
                // Retrying the same OperationId with the same intent returns the saved job without
                // adding another. The same OperationId with different content is an error.
                if (existing != null)
                {
                    if (Fingerprint(existing.Request) != fingerprint) throw new InvalidOperationException("This TikTok operation ID belongs to a different reviewed intent.");
                    return Copy(existing);
                }
                if (!request.PublishNow && !Engine.IsPostingSlot(request.TargetUtc)) throw new InvalidOperationException("Choose a five-minute posting time, such as 7:00, 7:05 or 7:10.");
                // Blocks a second live job for the same account and source hash unless the request
                // acknowledges another copy. Cancelled jobs do not count.
                if (!request.AnotherCopyAcknowledged && vault.Jobs.Any(j => j.Request.OpenId == request.OpenId && j.Request.Source.Hash == request.Source.Hash && j.Status != "Cancelled"))
                    throw new InvalidOperationException("This exact source already has a TikTok operation. Verify it instead of uploading another copy.");
                // Capacity is counted per calendar day in timeZoneId, not per UTC day. For
                // example, two live jobs already on that local date make a third exceed the limit.
                DateTime day = TimeZoneInfo.ConvertTimeFromUtc(request.TargetUtc, zone).Date;
                var visible = vault.Jobs.Where(j => j.Request.OpenId == request.OpenId && j.Status != "Cancelled" &&
                    TimeZoneInfo.ConvertTimeFromUtc(j.Request.TargetUtc, zone).Date == day).ToList();
                bool exceeds = visible.Count >= 2 || visible.Any(j => j.Request.TargetUtc == request.TargetUtc);
                if (exceeds && !userSelected) throw new InvalidOperationException("TikTok app jobs already occupy this target or daily capacity.");
                var job = new TikTokLocalJob
                {
                    Id = fingerprint,
                    Request = request,
                    Status = "AppScheduled",
                    RemoteIds = new List<string>(),
                    UpdatedUtc = nowUtc,
                    Message = "App-scheduled only. Keep Midnight open and this PC awake. TikTok publishes after the due-time export finishes; this is not a native TikTok schedule."
                };
                // A reviewed request that overlaps is still saved as AppScheduled; only its
                // message records the overlap.
                if (exceeds) job.Message += " The selected date or time overlaps your posting plan. Your reviewed release will proceed.";
                vault.Jobs.Add(job);
                Save(vault);
                return Copy(job);
            }
        }
        /// <summary>
        /// Run at startup. Jobs left mid-run become NeedsVerification if a dispatch stage was
        /// recorded, and NeedsAttention otherwise. Returns how many jobs changed and saves only
        /// when that is more than zero.
        /// </summary>
        public int RecoverInterrupted(string workspace)
        {
            using (Lease(workspace))
            {
                var vault = Load(workspace);
                int changed = 0;
                foreach (var job in vault.Jobs.Where(j => j.Status == "Checking" || j.Status == "Initializing" || j.Status == "Uploading"))
                {
                    // Initialize/upload may have sent bytes, so a restart must perform read-only verification instead.
                    // Checking has no durable pre-dispatch marker; preserve support history and require a fresh target.
                    job.Status = job.LastDispatchStage == null ? "NeedsAttention" : "NeedsVerification";
                    job.Message = job.LastDispatchStage == null
                        ? "TikTok preflight was interrupted before export. Review a new future target."
                        : "An interrupted TikTok request needs readback. No upload or initialization will be repeated.";
                    changed++;
                }
                if (changed > 0) Save(vault);
                return changed;
            }
        }
        public void RemoveAttentionFromCalendar(string workspace, string account, string operation, DateTime target)
        {
            using (Lease(workspace))
            {
                var vault = Load(workspace);
                // SingleOrDefault throws if more than one job matches, so the workspace, account,
                // operation and target together must pick a single job.
                var job = vault.Jobs.SingleOrDefault(j => j.Request.WorkspaceId == workspace && j.Request.OpenId == account &&
                    j.Request.OperationId == operation && j.Request.TargetUtc == target);
                if (job == null || job.Status != "NeedsAttention") throw new InvalidOperationException("The TikTok job changed. Refresh its status.");
                // Cancels only when nothing shows the job reached TikTok: no publish ID, no
                // dispatch stage, no remote IDs and zero uploaded bytes. The job is hidden from
                // the calendar either way.
                if (string.IsNullOrEmpty(job.PublishId) && string.IsNullOrEmpty(job.LastDispatchStage) &&
                    (job.RemoteIds == null || job.RemoteIds.Count == 0) && job.UploadedBytes == 0)
                {
                    job.Status = "Cancelled";
                    job.Message = "Unsent local TikTok job cancelled. Original source preserved.";
                }
                job.HiddenFromCalendar = true;
                Save(vault);
            }
        }
        public void DiscardUnsent(string workspace, string id)
        {
            using (Lease(workspace))
            {
                var vault = Load(workspace);
                var job = vault.Jobs.Single(j => j.Id == id);
                // Refuses once a publish ID exists, or once dispatch started without a recorded
                // provider failure code. Single throws if the Id is absent.
                if (job.PublishId != null || (job.LastDispatchStage != null && job.FailureCode == null)) throw new InvalidOperationException("TikTok may already have this operation. Local cancellation cannot delete a platform post.");
                job.Status = "Cancelled"; job.Message = "Unsent local TikTok job cancelled. Original source preserved.";
                Save(vault);
            }
        }
        /// <summary>
        /// Shared write path for RunDueAsync and VerifyAsync. It stamps UpdatedUtc from the system
        /// clock, not from the caller's nowUtc.
        /// </summary>
        TikTokLocalJob Update(string workspace, string id, Action<TikTokLocalJob> edit)
        {
            using (Lease(workspace))
            {
                var vault = Load(workspace);
                var job = vault.Jobs.Single(j => j.Id == id);
                edit(job); job.UpdatedUtc = DateTime.UtcNow;
                Save(vault);
                return Copy(job);
            }
        }
        /// <summary>
        /// Moves a due AppScheduled job to Checking under the lease, so only one runner can claim
        /// it. Null means not due, already claimed, or missed; for example, due at 09:00 and now
        /// 09:02 marks it NeedsAttention with no catch-up.
        /// </summary>
        TikTokLocalJob Claim(string workspace, string id, DateTime now)
        {
            using (Lease(workspace))
            {
                var vault = Load(workspace);
                var job = vault.Jobs.Single(j => j.Id == id);
                if (job.Status != "AppScheduled" || now < job.Request.TargetUtc) return null;
                if (now > job.Request.TargetUtc.AddMinutes(1))
                {
                    job.Status = "NeedsAttention";
                    job.Message = "The approved due window was missed. Review another future target; no catch-up publication was attempted.";
                    Save(vault);
                    return null;
                }
                job.Status = "Checking";
                job.Message = "Checking the selected creator and current TikTok export settings.";
                Save(vault);
                return Copy(job);
            }
        }
        public async Task<List<TikTokLocalJob>> RunDueAsync(string workspace, DateTime nowUtc,
            Func<CancellationToken, Task<TikTokPublishingGrant>> grants, TikTokPublishingService service, CancellationToken ct)
        {
            if (nowUtc.Kind != DateTimeKind.Utc || grants == null || service == null)
            {
                throw new ArgumentException("A UTC clock and TikTok execution dependencies are required.");
            }
            // This snapshot is only a candidate list; Claim rechecks each job's status under the
            // lease.
            var due = Read(workspace).Where(j => j.Status == "AppScheduled" && j.Request.TargetUtc <= nowUtc).ToList();
            foreach (var summary in due)
            {
                ct.ThrowIfCancellationRequested();
                TikTokLocalJob job = Claim(workspace, summary.Id, nowUtc);
                if (job == null) continue;
                // dispatched turns true after Initializing is saved, just before
                // InitializeDueAsync is called. From then on, failures lead to verification rather
                // than a resend.
                bool dispatched = false; try
                {
                    var grant = await grants(ct).ConfigureAwait(false);
                    if (grant.WorkspaceId != workspace || grant.OpenId != job.Request.OpenId)
                    {
                        throw new InvalidOperationException("TikTok account changed.");
                    }
                    TikTokCreatorInfo current = await service.QueryCreatorAsync(grant, ct).ConfigureAwait(false);
                    service.ValidateDue(grant, job.Request, current);
                    ct.ThrowIfCancellationRequested();
                    DesktopLicense.Post(workspace, "TikTok", job.Request.OpenId, job.Request.OperationId, "reserve");
                    // The stage is written before the network call, so a crash during
                    // initialization is recovered as NeedsVerification.
                    Update(workspace, job.Id, j => { j.Status = "Initializing"; j.LastDispatchStage = "Initialize"; j.Message = "TikTok initialization may be in flight. Recovery must not repeat it."; });
                    dispatched = true;
                    var session = await service.InitializeDueAsync(grant, job.Request, current, ct).ConfigureAwait(false);
                    // Saves the publish ID and upload session right away, so readback after a
                    // later failure has an operation to query.
                    Update(workspace, job.Id, j =>
                    {
                        j.PublishId = session.PublishId; j.UploadUri = session.UploadUri;
                        j.ChunkSize = session.ChunkSize; j.ChunkCount = session.ChunkCount; j.Status = "Uploading";
                    });
                    // The first callback records the chunk offset as the dispatch stage; the
                    // second records bytes confirmed so far.
                    await service.UploadDueAsync(job.Request, session,
                        offset => Update(workspace, job.Id, j => { j.Status = "Uploading"; j.LastDispatchStage = "UploadChunk:" + offset.ToString(System.Globalization.CultureInfo.InvariantCulture); }),
                        offset => Update(workspace, job.Id, j => j.UploadedBytes = offset), ct).ConfigureAwait(false);
                    DesktopLicense.Post(workspace, "TikTok", job.Request.OpenId, job.Request.OperationId, "commit");
                    Update(workspace, job.Id, j => { j.Status = "Processing"; j.Message = "TikTok accepted the bytes; publication still requires status confirmation."; });
                    await VerifyAsync(workspace, job.Id, grant, service, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    var rejected = ex as TikTokPostingException;
                    if (dispatched && rejected != null && rejected.ProviderRejected && job.PublishId == null)
                        DesktopLicense.Post(workspace, "TikTok", job.Request.OpenId, job.Request.OperationId, "release");
                    Update(workspace, job.Id, j =>
                    {
                        // Only a provider rejection with no publish ID is treated as unsent,
                        // giving NeedsAttention. Any other failure after dispatch becomes
                        // NeedsVerification, and a failure before dispatch becomes NeedsAttention.
                        j.Status = dispatched && (rejected == null || !rejected.ProviderRejected || j.PublishId != null) ? "NeedsVerification" : "NeedsAttention";
                        if (rejected != null && rejected.ProviderRejected && j.PublishId == null) j.FailureCode = rejected.Code;
                        j.Message = rejected != null ? rejected.Message
                            : dispatched ? "TikTok's result is uncertain. Verify the saved operation; no automatic resend will occur."
                            : "TikTok preflight did not complete. No export was sent; review the current creator settings.";
                    });
                    // Cancellation stops the loop only after the failed job's state has been
                    // saved.
                    if (ct.IsCancellationRequested) break;
                }
            }
            var latest = Read(workspace);
            // Rechecks every Processing job, including those left by earlier runs. Cancellation
            // propagates; other errors are ignored so one failed check does not stop the rest.
            foreach (var summary in latest.Where(j => j.Status == "Processing").ToList())
            {
                try
                {
                    ct.ThrowIfCancellationRequested();
                    var grant = await grants(ct).ConfigureAwait(false);
                    await VerifyAsync(workspace, summary.Id, grant, service, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }
            return Read(workspace);
        }
        /// <summary>
        /// Read-only status query. It needs a saved publish ID and requires both the grant and the
        /// response to match this workspace, account and publish ID before anything is written.
        /// </summary>
        public async Task<TikTokLocalJob> VerifyAsync(string workspace, string id, TikTokPublishingGrant grant, TikTokPublishingService service, CancellationToken ct)
        {
            var job = Read(workspace).Single(j => j.Id == id);
            if (job.PublishId == null) throw new InvalidOperationException("TikTok initialization has no returned publish ID. Do not recreate it automatically; review the account manually.");
            if (grant.WorkspaceId != workspace || grant.OpenId != job.Request.OpenId)
            {
                throw new InvalidOperationException("TikTok verification belongs to another account.");
            }
            var observation = await service.ReadStatusAsync(grant, job.PublishId, ct).ConfigureAwait(false);
            if (observation.WorkspaceId != workspace || observation.OpenId != job.Request.OpenId || observation.PublishId != job.PublishId)
                throw new InvalidOperationException("TikTok returned another operation.");
            return Update(workspace, id, j =>
            {
                j.UploadedBytes = observation.UploadedBytes; j.RemoteIds = observation.RemoteIds;
                if (observation.Status == "FAILED") j.FailureCode = observation.FailureCode ?? "platform_reported_failed";
                // PROCESSING_UPLOAD or PROCESSING_DOWNLOAD stays Processing only when
                // UploadedBytes covers Source.Length. For example, 900 of 1000 bytes gives
                // NeedsVerification.
                j.Status = observation.Verified ? "Published"
                    : observation.Status == "FAILED" ? "NeedsAttention"
                    : (observation.Status == "PROCESSING_UPLOAD" || observation.Status == "PROCESSING_DOWNLOAD") && j.UploadedBytes >= j.Request.Source.Length ? "Processing"
                    : "NeedsVerification";
                j.Message = observation.Verified ? (observation.RemoteIds.Count > 0
                        ? "TikTok confirmed publication and returned the exact public post IDs."
                        : "TikTok confirmed this publish operation completed. Private or moderated post IDs may not be available; no public visibility is claimed.")
                    : observation.Status == "FAILED" ? "TikTok reported this saved operation failed. Review it before another upload."
                    : "TikTok is still processing this exact operation. No upload was repeated.";
            });
        }

        /// <summary>
        /// Takes the lease, then returns the jobs only when CommandWriteAhead.HasPrimary reports
        /// true for this vault path; otherwise it returns an empty list.
        /// </summary>
        internal List<TikTokLocalJob> ReadForDelivery(string workspace)
        {
            using (Lease(workspace))
                return CommandWriteAhead.HasPrimary(PathFor(workspace)) ? Load(workspace).Jobs : new List<TikTokLocalJob>();
        }
    }

}
