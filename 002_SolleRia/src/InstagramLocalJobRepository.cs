/*
 * Stores each workspace's Instagram posting jobs in its own file, encrypted with Windows DPAPI,
 * and moves each job through string statuses from queued to published or to needing review. Each
 * method that changes jobs takes an exclusive lock file through Lease, loads the whole vault,
 * changes jobs in memory and writes the vault back through Save, often several times in one async
 * run so every external step is recorded around the call. A job's Id is a hash of its request;
 * Load rejects a vault whose ids no longer match unless the stored serialized shape can be
 * reproduced. Queueing validates and dedupes requests, RunDueAsync creates, uploads, processes and
 * publishes due jobs, and the verify, finish, resume and share methods settle jobs whose outcome
 * is uncertain. Most results are returned as serializer round-trip copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia {
    /// <summary>
    /// Each workspace maps to one vault file under the root directory, plus a lock file, a backup
    /// and temporary files whose names add suffixes to the vault's name.
    /// </summary>
    public sealed class InstagramLocalJobRepository {
        readonly string root;
        /// <summary>
        /// Selects the Video properties that go into a fingerprint and sets their order, which is
        /// ordinal-sorted. Any Source property missing from this list, such as CreatorDescription,
        /// does not affect a job's Id.
        /// </summary>
        static readonly string[] FingerprintedVideoFields = new[] { "AiGenerated", "Caption", "CaptionSource", "CaptionSourceDigest", "Hash", "Hashtags", "Id", "Length", "MetadataReviewedUtc", "MetadataSourceHash", "ModifiedUtc", "Name", "NeedsReview", "Path", "RemovedFromLibrary", "SeoTags", "Title", "VisualSummary", "WorkspaceId" };
        /// <summary>
        /// A new serializer is built on each call with its length limit raised to 16 * 1024 * 1024
        /// = 16,777,216 characters, and that limit applies to both Serialize and Deserialize.
        /// </summary>
        static JavaScriptSerializer Json() {
            return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        }
        /// <summary>
        /// DisplayMessage replaces this stored text with InterruptedMessage when it shows a
        /// NeedsVerification job.
        /// </summary>
        const string PreviousInterruptedMessage = "An interrupted platform operation needs exact readback. No automatic upload or publication will be repeated.";
        const string InterruptedMessage = "MM closed before it could confirm whether this reel posted. Choose Verify saved outcome to check Instagram.";
        /// <summary>
        /// The root is turned into a full path once, so a relative path resolves against the
        /// current directory at construction time.
        /// </summary>
        public InstagramLocalJobRepository(string path) { root = Path.GetFullPath(path); }
        /// <summary>
        /// Rejects blank ids, ids over 128 characters and ids with control characters. The file
        /// name is a hash of the workspace id plus ".vault", so the id itself never appears in the
        /// path.
        /// </summary>
        string PathFor(string w) {
            if (string.IsNullOrWhiteSpace(w) || w.Length > 128 || w.Any(char.IsControl)) throw new ArgumentException("An exact workspace is required.");
            return Path.Combine(root, UnifiedScheduleCorrection.Hash(w) + ".vault");
        }
        /// <summary>
        /// FileShare.None means that while one lease stream is open, a second open of the same lock
        /// file fails with an IOException instead of waiting. Callers hold the lease in a using
        /// block for the whole load, change and save sequence, including every await inside it.
        /// </summary>
        FileStream Lease(string w) {
            Directory.CreateDirectory(root);
            return new FileStream(PathFor(w) + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        /// <summary>
        /// DPAPI's optional entropy binds the ciphertext to the workspace id, so a vault stored
        /// under another workspace's entropy does not decrypt here.
        /// </summary>
        byte[] Entropy(string w) { return Encoding.UTF8.GetBytes("M&M|InstagramLocalJobs|" + w); }
        /// <summary>
        /// A missing file yields an empty vault. Otherwise the file is decrypted, deserialized and
        /// checked: the workspace must match, Jobs must be non-null with at most 10,000 entries,
        /// and every job's request must belong to this workspace. Every failure, including a failed
        /// decryption, becomes the same InvalidOperationException.
        /// </summary>
        InstagramJobVault Load(string w, bool forDisplay = false) {
            if (!File.Exists(PathFor(w))) return new InstagramJobVault { WorkspaceId = w, Jobs = new List<InstagramLocalJob>() };
            try {
                // The file bytes are copied into memory first, so no handle stays open during
                // decryption or parsing.
                var raw = Encoding.UTF8.GetString(ProtectedData.Unprotect(ReadSnapshot(PathFor(w)), Entropy(w), DataProtectionScope.CurrentUser));
                var vault = Json().Deserialize<InstagramJobVault>(raw);
                // The bare exception only routes a failed check into the shared catch below.
                if (vault == null || vault.WorkspaceId != w || vault.Jobs == null || vault.Jobs.Count > 10000 || vault.Jobs.Any(j => j == null || j.Request == null || j.Request.WorkspaceId != w)) throw new Exception();
                // Ids must equal freshly computed fingerprints. If they don't,
                // RestoreLegacyFingerprints tries to reproduce them and may rewrite ids in memory;
                // they are persisted only if the caller later saves. For display, a failed restore
                // is still accepted when the stored request hashes pass their own check, and the
                // ids stay as stored.
                if (vault.Jobs.Any(j => j.Id != Fingerprint(j.Request)) && !RestoreLegacyFingerprints(vault, raw) && (!forDisplay || !AppManagedSchedules.StoredRequestHashesMatch(raw))) throw new InvalidDataException();
                return vault;
            } catch { throw new InvalidOperationException("Instagram job records cannot be read. Existing jobs were preserved; do not create duplicates."); }
        }
        static byte[] ReadSnapshot(string path) {
            // Sharing Read and Delete lets other readers, and a rename or delete of the path, go
            // ahead while the bytes are copied.
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) using (var data = new MemoryStream()) { input.CopyTo(data); return data.ToArray(); }
        }
        /// <summary>
        /// The caller must already hold the Lease; Save does not take it. The vault is serialized,
        /// protected and written to a uniquely named temp file, then flushed to disk with
        /// Flush(true). It replaces the vault and keeps the previous copy as .bak, or is moved into
        /// place on the first save. The finally block removes the temp file if the replace or move
        /// did not consume it.
        /// </summary>
        void Save(InstagramJobVault v) {
            var path = PathFor(v.WorkspaceId); var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(v)), Entropy(v.WorkspaceId), DataProtectionScope.CurrentUser);
            try { using (var s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { s.Write(data, 0, data.Length); s.Flush(true); } if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true); else File.Move(tmp, path); } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        /// <summary>
        /// Round-trips the request through the serializer into a dictionary of its serialized
        /// properties. Either flag is dropped when it is false, so such a request hashes the same
        /// as a serialized form that lacks the property.
        /// </summary>
        static Dictionary<string, object> FingerprintFields(InstagramJobRequest request) {
            var fields = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(request));
            if (!request.AnotherCopyAcknowledged) fields.Remove("AnotherCopyAcknowledged");
            if (!request.PublishNow) fields.Remove("PublishNow");
            return fields;
        }
        /// <summary>
        /// Keeps only the keys present in both inputs and builds the result in the sequence given
        /// by order. The fingerprint relies on this to fix the key order of the serialized JSON.
        /// </summary>
        static Dictionary<string, object> OrderedFields(Dictionary<string, object> fields, IEnumerable<string> order) {
            return order.Where(fields.ContainsKey).ToDictionary(k => k, k => fields[k]);
        }
        /// <summary>
        /// Source is filtered and ordered by the whitelist, and top-level keys are sorted ordinally
        /// before hashing. For example, keys WorkspaceId, Caption and Source are serialized as
        /// Caption, Source, WorkspaceId, so property order does not change the Id.
        /// </summary>
        static string Fingerprint(InstagramJobRequest r) {
            var fields = FingerprintFields(r);
            var source = (Dictionary<string, object>)fields["Source"];
            fields["Source"] = OrderedFields(source, FingerprintedVideoFields);
            return UnifiedScheduleCorrection.Hash(Json().Serialize(OrderedFields(fields, fields.Keys.OrderBy(k => k, StringComparer.Ordinal))));
        }
        /// <summary>
        /// Orders properties by metadata token, which generally follows the order in which they are
        /// declared.
        /// </summary>
        static IEnumerable<string> DeclaredFields(Type type) {
            return type.GetProperties().OrderBy(p => p.MetadataToken).Select(p => p.Name);
        }
        /// <summary>
        /// Succeeds only if every job whose Id differs from its current fingerprint can be matched
        /// by reconstructing its stored request. First it tries FingerprintFields without the
        /// source keys absent from the raw JSON. Next it compares exact key sets, then asks the
        /// stored-request check or tries four key orders. Any job that fails returns false with no
        /// ids changed.
        /// </summary>
        static bool RestoreLegacyFingerprints(InstagramJobVault vault, string raw) {
            var document = Json().Deserialize<Dictionary<string, object>>(raw);
            // The raw Jobs list is indexed in parallel with vault.Jobs, since both were parsed
            // from the same string.
            var jobs = (System.Collections.IList)document["Jobs"];
            var fingerprints = new List<string>();
            for (int index = 0; index < vault.Jobs.Count; index++) {
                var job = vault.Jobs[index];
                var fingerprint = Fingerprint(job.Request);
                fingerprints.Add(fingerprint);
                if (fingerprint != job.Id) {
                    var requestFields = (Dictionary<string, object>)((Dictionary<string, object>)jobs[index])["Request"];
                    var sourceFields = (Dictionary<string, object>)requestFields["Source"];
                    // Library removal and caption advisories exist independently of the original serialized shape. Omitting their defaults reconstructs only the legacy bytes.
                    var legacy = FingerprintFields(job.Request);
                    var legacySource = (Dictionary<string, object>)legacy["Source"];
                    foreach (var key in new[] { "RemovedFromLibrary", "CaptionSource", "CaptionSourceDigest", "CreatorDescription" })
                        if (!sourceFields.ContainsKey(key)) legacySource.Remove(key);
                    // This candidate is hashed in FingerprintFields' own key order, unsorted and
                    // with the full Source, not the whitelisted one.
                    if (UnifiedScheduleCorrection.Hash(Json().Serialize(legacy)) != job.Id) {
                        // Prunes the raw request dictionary the same way FingerprintFields pruned
                        // legacy, so the key sets below compare like with like.
                        if (!job.Request.AnotherCopyAcknowledged) requestFields.Remove("AnotherCopyAcknowledged");
                        if (!job.Request.PublishNow) requestFields.Remove("PublishNow");
                        // Any key present on one side only means the stored bytes cannot be
                        // rebuilt from the current request, so the whole restore fails.
                        if (!new HashSet<string>(legacySource.Keys).SetEquals(sourceFields.Keys) || !new HashSet<string>(legacy.Keys).SetEquals(requestFields.Keys)) return false;
                        if (!AppManagedSchedules.MatchesStoredRequest(job.Id, requestFields)) {
                            var matchesCurrentOrder = false;
                            // Tries four combinations: Source keys in raw or declared Video order,
                            // each with request keys in raw or declared request order. A hash
                            // equal to the stored Id from any one of them is enough.
                            var sourceOrders = new[] { sourceFields.Keys.AsEnumerable(), DeclaredFields(typeof(Video)) };
                            var requestOrders = new[] { requestFields.Keys.AsEnumerable(), DeclaredFields(typeof(InstagramJobRequest)) };
                            foreach (var sourceOrder in sourceOrders) {
                                legacy["Source"] = OrderedFields(legacySource, sourceOrder);
                                foreach (var requestOrder in requestOrders) if (UnifiedScheduleCorrection.Hash(Json().Serialize(OrderedFields(legacy, requestOrder))) == job.Id) matchesCurrentOrder = true;
                            }
                            if (!matchesCurrentOrder) return false;
                        }
                    }
                }
            }
            // Ids are replaced only after every job has passed, so a failure partway through
            // leaves all ids as they were.
            for (int index = 0; index < fingerprints.Count; index++) vault.Jobs[index].Id = fingerprints[index];
            return true;
        }
        /// <summary>
        /// Deep copy through a JSON round trip; only state the serializer writes survives the copy.
        /// </summary>
        static T Copy<T>(T v) { return Json().Deserialize<T>(Json().Serialize(v)); }
        /// <summary>
        /// An API failure keeps its own message prefixed by the stage, network and cancellation
        /// errors get a generic readback prompt, and anything else uses the fallback. For example,
        /// stage "Uploading" with an HttpRequestException gives "Uploading: Instagram did not
        /// return a usable response…".
        /// </summary>
        static string PostingFailure(string stage, Exception error, string fallback) {
            var api = error as InstagramApiFailure;
            if (api != null) return stage + ": " + api.Message;
            if (error is HttpRequestException || error is OperationCanceledException) return stage + ": Instagram did not return a usable response. Check the saved operation before taking further action.";
            return fallback;
        }
        /// <summary>
        /// Matches a post-now job that got as far as publishing or checking publication and has a
        /// container but no media id. That is the only shape FinishSavedUploadAsync will publish.
        /// </summary>
        internal static bool CanFinishSavedUpload(InstagramLocalJob job) {
            return job != null && job.Status == "NeedsVerification" && job.Request != null && job.Request.PublishNow && (job.LastDispatchStage == "Publishing" || job.LastDispatchStage == "CheckingPublication") && !string.IsNullOrEmpty(job.ContainerId) && string.IsNullOrEmpty(job.RemoteId);
        }
        /// <summary>
        /// Publishes a saved, already processed container for an interrupted post-now job. The
        /// whole sequence runs under the workspace lease, and every status change is saved before
        /// the copy is returned.
        /// </summary>
        internal async Task<InstagramLocalJob> FinishSavedUploadAsync(string workspace, string jobId, string expectedContainer, InstagramPublishingGrant grant, InstagramPublishingService service, bool confirmed, CancellationToken ct) {
            if (!confirmed) throw new InvalidOperationException("Review and confirm this saved reel before publishing.");
            using (Lease(workspace)) {
                var vault = Load(workspace);
                var job = vault.Jobs.Single(j => j.Id == jobId);
                // The grant, account and container must all match what the caller reviewed, so a
                // change between review and confirmation aborts.
                if (grant.WorkspaceId != workspace || job.Request.InstagramId != grant.InstagramId || job.ContainerId != expectedContainer) throw new InvalidOperationException("The saved Instagram account or upload changed. Reopen the review.");
                // A job that is already published returns at once, without any platform call.
                if (job.Status == "Published") return Copy(job);
                if (!CanFinishSavedUpload(job)) throw new InvalidOperationException("Use Verify saved outcome for this job.");
                // One container may back only one job.
                if (vault.Jobs.Any(other => other.Id != job.Id && other.ContainerId == expectedContainer)) throw new InvalidOperationException("Another job already references this upload.");
                // If the container has already published, the job is marked Published without
                // sending anything.
                var current = await service.ReadContainerAsync(grant, expectedContainer, ct).ConfigureAwait(false);
                if (current.Status == "PUBLISHED") {
                    job.Status = "Published"; job.Message = "Instagram confirms this exact upload was published."; job.UpdatedUtc = DateTime.UtcNow; Save(vault); return Copy(job);
                }
                // Only a container that reads back FINISHED can go on to publication.
                if (current.Status != "FINISHED") throw new InvalidOperationException("Instagram reports " + current.Status + " for this saved upload. It cannot be published now.");
                // Other unresolved uploads of the same source on the same account are read back;
                // if any of them published, this one is not published as a second copy.
                foreach (var other in vault.Jobs.Where(j => j.Id != job.Id && j.Request.InstagramId == job.Request.InstagramId && j.Request.Source.Hash == job.Request.Source.Hash && j.Status == "NeedsVerification" && !string.IsNullOrEmpty(j.ContainerId))) {
                    var otherStatus = await service.ReadContainerAsync(grant, other.ContainerId, ct).ConfigureAwait(false);
                    if (otherStatus.Status == "PUBLISHED") throw new InvalidOperationException("Instagram confirmed a previous upload of this video was published. Check the existing reel.");
                }
                // This check runs before the try block, so an exception from it aborts the method
                // before anything is sent.
                await service.CheckRecoveryFeedAsync(grant, job.Request, ct).ConfigureAwait(false);
                // A recorded recovery dispatch blocks a second finishing request; only a definite
                // refusal with no media id clears it, below.
                if (job.RecoveryDispatchUtc.HasValue) throw new InvalidOperationException("A request to finish this upload was already sent. Use Verify saved outcome.");
                try {
                    // "reserve" is posted before publishing, and "commit" only after the publish
                    // call returns, whether or not the result was verified.
                    DesktopLicense.Post(job.Request.WorkspaceId, "Instagram", job.Request.InstagramId, job.Request.OperationId, "reserve");
                    // The media id callback rejects ids already held by another job on the account
                    // and saves the id at once. The last callback stamps RecoveryDispatchUtc, sets
                    // Publishing and saves, which is what the guard above reads on a later call.
                    var observation = await service.PublishDueAsync(grant, expectedContainer, current.ObservedUtc, ct, id => {
                        if (vault.Jobs.Any(other => other.Id != job.Id && other.Request.InstagramId == grant.InstagramId && other.RemoteId == id)) throw new InvalidOperationException("Instagram returned a media ID already used by another job.");
                        job.RemoteId = id; Save(vault); }, true, () => { job.RecoveryDispatchUtc = DateTime.UtcNow; job.LastDispatchStage = "Publishing"; job.Status = "Publishing"; Save(vault); }).ConfigureAwait(false);
                    job.Status = observation.Verified ? "Published" : "NeedsVerification";
                    DesktopLicense.Post(job.Request.WorkspaceId, "Instagram", job.Request.InstagramId, job.Request.OperationId, "commit");
                    job.Message = observation.Verified ? "Published reel verified on the selected Instagram account." : "Media ID saved. Verify its published status.";
                } catch (Exception ex) {
                    job.Status = "NeedsVerification";
                    var api = ex as InstagramApiFailure;
                    // Only a definite refusal with no media id clears the dispatch stamp, which
                    // lets a later finish attempt run. Any other failure keeps it set, and Verify
                    // saved outcome is needed.
                    if (api != null && api.DefinitelyRefused && job.RemoteId == null) job.RecoveryDispatchUtc = null;
                    job.Message = PostingFailure("Finish saved reel", ex, "Instagram has not confirmed publication. Use Verify saved outcome.");
                }
                job.UpdatedUtc = DateTime.UtcNow; Save(vault); return Copy(job);
            }
        }
        /// <summary>
        /// Matches a browser share to the account feed by a time window and an exact caption. For a
        /// share at 12:00:00, posts from 11:59:55 to 12:10:00 inclusive qualify, and captions are
        /// compared after turning CRLF into LF and trimming. Exactly one distinct media id must
        /// match; none or several give null.
        /// </summary>
        internal static string BrowserPublishedId(InstagramLocalJob job, MetaReadCollection<MetaObservedPost> feed) {
            if (!job.BrowserShareUtc.HasValue || feed == null || feed.Items == null || string.IsNullOrWhiteSpace(job.BrowserSharedCaption)) return null;
            var matches = feed.Items.Where(p => p.AccountId == job.Request.InstagramId && p.PublishedUtc.HasValue && p.PublishedUtc.Value >= job.BrowserShareUtc.Value.AddSeconds(-5) && p.PublishedUtc.Value <= job.BrowserShareUtc.Value.AddMinutes(10) && !string.IsNullOrEmpty(p.Id) && string.Equals((p.Caption ?? "").Replace("\r\n", "\n").Trim(), job.BrowserSharedCaption.Replace("\r\n", "\n").Trim(), StringComparison.Ordinal)).Select(p => p.Id).Distinct().ToList();
            return matches.Count == 1 ? matches[0] : null;
        }
        /// <summary>
        /// Published is included because a browser share that reported success sets Published
        /// without a media id, and the id is filled in later.
        /// </summary>
        internal static bool AwaitsBrowserReceipt(InstagramLocalJob job) {
            return job != null && job.BrowserShareUtc.HasValue && string.IsNullOrEmpty(job.RemoteId) && (job.Status == "NeedsVerification" || job.Status == "Published");
        }
        /// <summary>
        /// Groups matches by media id and skips an id claimed by more than one job or already
        /// recorded on any job of the account, so no id is ever given to two jobs. The vault is
        /// saved only if something changed.
        /// </summary>
        internal List<InstagramLocalJob> ReconcileBrowserShares(string workspace, string account, MetaReadCollection<MetaObservedPost> feed) {
            List<InstagramLocalJob> changed;
            using (Lease(workspace)) {
                var vault = Load(workspace);
                changed = new List<InstagramLocalJob>();
                var unresolved = vault.Jobs.Where(j => AwaitsBrowserReceipt(j) && j.Request.InstagramId == account).ToList();
                var matches = unresolved.Select(j => new { Job = j, Id = BrowserPublishedId(j, feed) }).Where(m => m.Id != null).GroupBy(m => m.Id);
                foreach (var group in matches) {
                    if (group.Count() != 1 || vault.Jobs.Any(j => j.Request.InstagramId == account && j.RemoteId == group.Key)) continue;
                    var job = group.First().Job;
                    job.RemoteId = group.Key; job.Status = "Published"; job.UpdatedUtc = DateTime.UtcNow; job.Message = "Instagram confirmed this reel on the selected account."; changed.Add(job);
                }
                if (changed.Count > 0) Save(vault);
            }
            return changed;
        }
        /// <summary>
        /// Reads without taking the lease and passes the display flag, so a vault that fails the
        /// stricter id check can still be listed.
        /// </summary>
        internal List<InstagramLocalJob> ReadForDisplay(string workspace) { return Load(workspace, true).Jobs; }
        /// <summary>
        /// The job is found by account, operation and exact target, and must be NeedsAttention. If
        /// SingleOrDefault finds more than one match, it throws. A job with no trace of dispatch,
        /// container, media id or browser share is also cancelled; any other is only hidden.
        /// </summary>
        public void RemoveAttentionFromCalendar(string workspace, string account, string operation, DateTime target) {
            using (Lease(workspace)) {
                var vault = Load(workspace);
                var job = vault.Jobs.SingleOrDefault(j => j.Request.InstagramId == account && j.Request.OperationId == operation && j.Request.TargetUtc == target);
                if (job == null || job.Status != "NeedsAttention") throw new InvalidOperationException("The Instagram job changed. Refresh its status.");
                if (job.LastDispatchStage == null && job.ContainerId == null && job.RemoteId == null && !job.BrowserShareUtc.HasValue) { job.Status = "Cancelled"; job.Message = "Unsent local Instagram job cancelled. Original source preserved."; }
                job.HiddenFromCalendar = true;
                Save(vault);
            }
        }
        /// <summary>
        /// Only NeedsVerification jobs can be hidden or shown, and visibility is stored as its
        /// inverse in HiddenFromCalendar.
        /// </summary>
        public void SetUnconfirmedCalendarVisibility(string workspace, string account, string operation, bool visible) {
            using (Lease(workspace)) {
                var vault = Load(workspace);
                var job = vault.Jobs.SingleOrDefault(j => j.Request.InstagramId == account && j.Request.OperationId == operation);
                if (job == null || job.Status != "NeedsVerification") throw new InvalidOperationException("This Instagram job changed. Open it again to check its current status.");
                job.HiddenFromCalendar = !visible;
                Save(vault);
            }
        }
        /// <summary>
        /// Queues without user selection, so the duplicate and capacity checks in QueueCore are
        /// strict; the standalone flag becomes the browser share plan.
        /// </summary>
        internal InstagramLocalJob QueueForConnection(InstagramJobRequest request, DateTime now, string zone, bool standalone) { return QueueCore(request, now, zone, false, standalone); }
        internal static string DisplayMessage(InstagramLocalJob job) { return job.Status == "NeedsVerification" && job.Message == PreviousInterruptedMessage ? InterruptedMessage : job.Message; }
        /// <summary>
        /// Reads without taking the lease and without the display allowance.
        /// </summary>
        public List<InstagramLocalJob> Read(string workspace) { return Load(workspace).Jobs; }
        /// <summary>
        /// Jobs left in Creating, Uploading or Publishing are moved to NeedsVerification rather
        /// than retried, since their platform outcome is unknown. The method returns how many
        /// changed and saves only when that count is above zero.
        /// </summary>
        public int RecoverInterrupted(string workspace) {
            using (Lease(workspace)) {
                var vault = Load(workspace); int changed = 0;
                foreach (var job in vault.Jobs.Where(j => j.Status == "Creating" || j.Status == "Uploading" || j.Status == "Publishing")) { job.Status = "NeedsVerification"; job.Message = InterruptedMessage; changed++; }
                if (changed > 0) Save(vault); return changed;
            }
        }
        /// <summary>
        /// Queue is the strict, non-selected path; QueueReviewed passes userSelected, which relaxes
        /// duplicate and capacity conflicts as QueueCore shows.
        /// </summary>
        public InstagramLocalJob Queue(InstagramJobRequest input, DateTime nowUtc, string timeZoneId) { return QueueCore(input, nowUtc, timeZoneId, false, false); }
        internal InstagramLocalJob QueueReviewed(InstagramJobRequest input, DateTime nowUtc, string timeZoneId, bool browserShare = false) { return QueueCore(input, nowUtc, timeZoneId, true, browserShare); }
        /// <summary>
        /// The window runs from 30 minutes ahead, rounded up to a five-minute mark, to 30 days
        /// ahead, rounded down, and is shown in the workspace zone. For now 10:02:30 UTC, 10:32:30
        /// rounds up to 10:35 and the last slot is 10:00 thirty days on. A value already on a mark
        /// stays as it is, because (increment - 0) % increment is 0.
        /// </summary>
        internal static string ReleaseWindow(DateTime nowUtc, string timeZoneId) {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            var increment = TimeSpan.FromMinutes(5).Ticks;
            var firstTicks = nowUtc.AddMinutes(30).Ticks; var lastTicks = nowUtc.AddDays(30).Ticks;
            var first = new DateTime(firstTicks + (increment - firstTicks % increment) % increment, DateTimeKind.Utc);
            var last = new DateTime(lastTicks - lastTicks % increment, DateTimeKind.Utc);
            return TimeZoneInfo.ConvertTimeFromUtc(first, zone).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " through " + TimeZoneInfo.ConvertTimeFromUtc(last, zone).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " (" + zone.Id + ")";
        }
        /// <summary>
        /// A disclosure is appended to AI-generated captions that don't already contain
        /// "AI-generated", in any case. For example, "Sunset " becomes "Sunset\n\nAI-generated
        /// fictional scene.". Otherwise the original Caption is returned unchanged, even if it is
        /// null.
        /// </summary>
        static string ReviewedCaption(InstagramJobRequest request) {
            var caption = request.Caption ?? "";
            return request.AiGenerated && caption.IndexOf("AI-generated", StringComparison.OrdinalIgnoreCase) < 0 ? caption.Trim() + "\n\nAI-generated fictional scene." : request.Caption;
        }
        internal static void ValidateQueueFields(InstagramJobRequest input, DateTime nowUtc, string timeZoneId) {
            if (input == null || input.Source == null) throw new ArgumentException("Select a video from the Library.");
            if (string.IsNullOrWhiteSpace(input.WorkspaceId) || input.Source.WorkspaceId != input.WorkspaceId) throw new ArgumentException("Select a video from this creator workspace.");
            // The account id must be 1 to 40 digits, and a null id is tested as an empty string,
            // so it fails.
            if (!Regex.IsMatch(input.InstagramId ?? "", "^[0-9]{1,40}$")) throw new ArgumentException("Reconnect the Instagram account for this creator in Accounts.");
            if (!Regex.IsMatch(input.OperationId ?? "", "^[A-Za-z0-9_.-]{1,128}$")) throw new ArgumentException("Reopen the scheduling form to start a new release request.");
            // Both times must carry DateTimeKind.Utc; Local or Unspecified values are rejected
            // rather than converted.
            if (nowUtc.Kind != DateTimeKind.Utc || input.TargetUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("Re-enter the release date and time in the workspace time zone.");
            // A post-now target must lie in the last minute, from now - 1 minute up to now, so a
            // stale confirmation expires.
            if (input.PublishNow) { if (input.TargetUtc > nowUtc || input.TargetUtc < nowUtc.AddMinutes(-1)) throw new ArgumentException("The Post now confirmation expired. Open Post now again."); }
            else {
                // A scheduled target must fall within 30 minutes to 30 days from now, and the
                // error message quotes the same bounds through ReleaseWindow.
                if (input.TargetUtc < nowUtc.AddMinutes(30) || input.TargetUtc > nowUtc.AddDays(30)) throw new ArgumentException("Release time is outside the scheduling window. Choose " + ReleaseWindow(nowUtc, timeZoneId) + ".");
                if (!Engine.IsPostingSlot(input.TargetUtc)) throw new InvalidOperationException("Choose a five-minute posting time, such as 7:00, 7:05 or 7:10.");
            }
            // When both reviews are missing, a single combined message is shown before the
            // individual checks.
            if (!input.DuplicateReviewConfirmed && !input.CapacityReviewConfirmed) throw new ArgumentException("Check the Instagram account for an existing copy and space in its schedule at this time, then select the review checkbox.");
            if (!input.DuplicateReviewConfirmed) throw new ArgumentException("Check this video for existing Instagram releases, then confirm the duplicate review.");
            if (!input.CapacityReviewConfirmed) throw new ArgumentException("Review the account's existing schedule and confirm the capacity check.");
            if (!input.PublishNow && !input.ApplicationSchedulingAcknowledged) throw new ArgumentException("Confirm that Midnight will stay open and this PC awake at release time.");
            if (input.Source.NeedsReview) throw new InvalidOperationException("Open this video in the Library and review its current source version.");
            input.Source.CheckMetadataSource();
            // The 2,200-character limit is applied to the caption after the AI disclosure has been
            // added.
            if ((ReviewedCaption(input) ?? "").Length > 2200) throw new InvalidOperationException("Shorten the Instagram caption to 2,200 characters, including any AI disclosure.");
            // The size must be from 1 to 1,000,000,000 bytes, and the file must still exist at its
            // Library path.
            if (input.Source.Length < 1 || input.Source.Length > 1000000000L) throw new InvalidOperationException("Choose a nonempty video file up to 1,000,000,000 bytes.");
            if (!File.Exists(input.Source.Path)) throw new InvalidOperationException("Restore the video at its Library path or import the file again.");
        }
        /// <summary>
        /// Validation, the caption rewrite, source verification and fingerprinting all run before
        /// the lease, and only the vault checks and the save run under it.
        /// </summary>
        InstagramLocalJob QueueCore(InstagramJobRequest input, DateTime nowUtc, string timeZoneId, bool userSelected, bool browserShare = false) {
            ValidateQueueFields(input, nowUtc, timeZoneId);
            // Only the copy gets the reviewed caption, so the caller's request is untouched and
            // the Id covers the caption that will be posted.
            var request = Copy(input); request.Caption = ReviewedCaption(input);
            if (!InstagramPublishingService.VerifySource(request.Source)) throw new InvalidOperationException("Midnight could not verify the saved video file. Open the Library, refresh the file and review its current version.");
            var id = Fingerprint(request);
            var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            using (Lease(request.WorkspaceId)) {
                var vault = Load(request.WorkspaceId);
                var existing = vault.Jobs.FirstOrDefault(j => j.Request.OperationId == request.OperationId);
                // Resubmitting the same operation returns the stored job, which is the vault
                // instance and not a copy, when the fingerprint matches. A different intent under
                // the same operation id is rejected.
                if (existing != null) { if (existing.Id != id) throw new InvalidOperationException("This operation ID already belongs to another Instagram intent."); return existing; }
                var occupied = vault.Jobs.Where(j => j.Request.InstagramId == request.InstagramId && j.Request.Source.Hash == request.Source.Hash && j.Status != "Cancelled");
                // Automatic post-now is blocked while any non-cancelled job for this account and
                // source is still unpublished.
                if (!userSelected && request.PublishNow && occupied.Any(j => j.Status != "Published")) throw new InvalidOperationException("An earlier Instagram job is unresolved. Automatic posting is paused for this video.");
                // Without acknowledgment of another copy, an automatic queue is blocked by any
                // non-cancelled job for the source. A user-selected queue is blocked only by one
                // already Published.
                if (!request.AnotherCopyAcknowledged && occupied.Any(j => !userSelected || j.Status == "Published")) throw new InvalidOperationException("This exact source already has an Instagram job. Review the existing copy before posting another.");
                var day = TimeZoneInfo.ConvertTimeFromUtc(request.TargetUtc, zone).Date;
                var sameDay = vault.Jobs.Where(j => j.Request.InstagramId == request.InstagramId && j.Status != "Cancelled" && TimeZoneInfo.ConvertTimeFromUtc(j.Request.TargetUtc, zone).Date == day).ToList();
                // Capacity is two jobs per account per local day, counted in the workspace zone.
                // For example, two jobs on the same local date, or any job at the exact target,
                // make a conflict.
                bool conflict = sameDay.Count >= 2 || sameDay.Any(j => j.Request.TargetUtc == request.TargetUtc);
                // A conflict only stops non-selected requests; a user-selected request is queued
                // with a note appended to its message.
                if (conflict && !userSelected) throw new InvalidOperationException("Instagram local jobs already occupy this target or daily capacity.");
                var queued = new InstagramLocalJob { Id = id, Request = request, BrowserSharePlanned = browserShare, Status = "AppScheduled", UpdatedUtc = nowUtc, Message = request.PublishNow ? "Approved to post now. Keep Midnight open while Instagram processes this reel." : "Local app schedule only. Keep Midnight open and this PC awake; this is not an Instagram native scheduled post. AI disclosure, when needed, is included in the caption." };
                if (conflict) queued.Message += " The selected date or time overlaps your posting plan. Your reviewed release will proceed.";
                vault.Jobs.Add(queued); Save(vault); return Copy(queued);
            }
        }
        /// <summary>
        /// Only the missed-release text written by RunDueAsync qualifies, and only for a scheduled
        /// job that left no dispatch, container, upload URI or media id behind.
        /// </summary>
        public static bool CanRecoverMissed(InstagramLocalJob job) {
            return job != null && job.Request != null && !job.Request.PublishNow && job.Status == "NeedsAttention" && job.LastDispatchStage == null && job.ContainerId == null && job.UploadUri == null && job.RemoteId == null && (job.Message ?? "").IndexOf("release was missed", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Moves an unsent job to a new slot. The caller must name its current target exactly, and
        /// any mismatch means the job changed since it was reviewed.
        /// </summary>
        public InstagramLocalJob RescheduleUnsent(string workspace, string operationId, string instagramId, DateTime expectedUtc, DateTime targetUtc, DateTime nowUtc, string timeZoneId, Action beforeCommit, CancellationToken ct, bool recoverMissed = false) {
            if (nowUtc.Kind != DateTimeKind.Utc || expectedUtc.Kind != DateTimeKind.Utc || targetUtc.Kind != DateTimeKind.Utc || targetUtc < nowUtc.AddMinutes(30) || targetUtc > nowUtc.AddDays(30) || !Regex.IsMatch(operationId ?? "", "^[A-Za-z0-9_.-]{1,128}$") || !Regex.IsMatch(instagramId ?? "", "^[0-9]{1,40}$") || beforeCommit == null) throw new ArgumentException("Review the exact unsent Instagram app job and a safely future target before moving it.");
            var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            using (Lease(workspace)) {
                var vault = Load(workspace);
                var job = vault.Jobs.SingleOrDefault(j => j.Request.OperationId == operationId);
                if (job == null || job.Request.WorkspaceId != workspace || job.Request.InstagramId != instagramId || job.Request.TargetUtc != expectedUtc) throw new InvalidOperationException("The saved Instagram app job changed. Refresh and review its current target.");
                bool missedUnsent = recoverMissed && CanRecoverMissed(job);
                // The && binds before ||, so the status test fails only when the job is neither
                // AppScheduled nor a recoverable missed job. Post-now jobs and any job with
                // dispatch traces are always refused.
                if (job.Request.PublishNow || job.Status != "AppScheduled" && !missedUnsent || job.LastDispatchStage != null || job.ContainerId != null || job.UploadUri != null || job.RemoteId != null) throw new InvalidOperationException("Only an unsent Instagram app job can be moved. A dispatched or uncertain operation must be reconciled instead.");
                if (!InstagramPublishingService.VerifySource(job.Request.Source)) throw new InvalidOperationException("The current source no longer matches the reviewed Instagram job. No schedule was changed.");
                if (!Engine.IsPostingSlot(targetUtc)) throw new InvalidOperationException("Choose a five-minute posting time, such as 7:00, 7:05 or 7:10.");
                var day = TimeZoneInfo.ConvertTimeFromUtc(targetUtc, zone).Date;
                var sameDay = vault.Jobs.Where(j => j.Request.OperationId != operationId && j.Request.InstagramId == instagramId && j.Status != "Cancelled" && TimeZoneInfo.ConvertTimeFromUtc(j.Request.TargetUtc, zone).Date == day).ToList();
                // Excluding the job itself, the target day may hold fewer than two other jobs,
                // none at the same time and none with the same source hash.
                if (sameDay.Count >= 2 || sameDay.Any(j => j.Request.TargetUtc == targetUtc) || sameDay.Any(j => j.Request.Source.Hash == job.Request.Source.Hash)) throw new InvalidOperationException("Another Instagram app job occupies this time, daily capacity, or exact source date.");
                ct.ThrowIfCancellationRequested();
                // beforeCommit runs after every check but before any change, so an exception from
                // it leaves the job as it was.
                beforeCommit();
                // TargetUtc is part of the request, so the Id is recomputed, and callers must use
                // the new Id afterwards.
                job.Request.TargetUtc = targetUtc; job.Id = Fingerprint(job.Request); job.UpdatedUtc = nowUtc; job.Status = "AppScheduled";
                job.Message = "Verified local app-schedule move. No native Instagram schedule was changed; keep Midnight open and this PC awake for the release.";
                Save(vault);
                return Copy(job);
            }
        }
        /// <summary>
        /// Any status is accepted as long as no dispatch stage, container or media id was recorded.
        /// </summary>
        public void DiscardUnsent(string workspace, string jobId) {
            using (Lease(workspace)) {
                var vault = Load(workspace); var job = vault.Jobs.Single(j => j.Id == jobId);
                if (job.LastDispatchStage != null || job.ContainerId != null || job.RemoteId != null) throw new InvalidOperationException("An external operation may exist. Reconcile it; local cancellation cannot delete or undo platform state.");
                job.Status = "Cancelled"; job.Message = "Unsent local preparation cancelled. Source preserved."; Save(vault);
            }
        }
        /// <summary>
        /// The lease is held for the whole run, across every await, and jobs are processed in
        /// target order. A job goes from AppScheduled through Creating, Uploading and Processing to
        /// Ready and then Published or NeedsVerification, with a save after each step.
        /// </summary>
        public async Task<List<InstagramLocalJob>> RunDueAsync(string workspace, Func<string, CancellationToken, Task<InstagramPublishingGrant>> grantProvider, Func<string, InstagramPublishingService> serviceFactory, Func<DateTime> utcClock, CancellationToken ct, Func<InstagramJobRequest, DateTime, Action, string, Task<bool>> browserShare = null) {
            var clock = utcClock ?? (() => DateTime.UtcNow);
            using (Lease(workspace)) {
                var vault = Load(workspace);
                // Jobs in other statuses are never touched here, including ones that need
                // verification or attention.
                var jobs = vault.Jobs.Where(j => j.Status == "AppScheduled" || j.Status == "Processing" || j.Status == "Ready").OrderBy(j => j.Request.TargetUtc).ToList();
                foreach (var job in jobs) {
                    InstagramPublishingGrant grant = null;
                    ct.ThrowIfCancellationRequested(); var now = clock(); if (now.Kind != DateTimeKind.Utc) throw new ArgumentException("Runner clock must be UTC.");
                    // Jobs sent through the platform API start 10 minutes early so the upload can
                    // finish; browser share jobs wait for the target. For a 09:00 target that
                    // means 08:50 and 09:00.
                    if (job.Status == "AppScheduled" && now < job.Request.TargetUtc.AddMinutes(job.BrowserSharePlanned ? 0 : -10)) continue;
                    // Grace after the target: a post-now job gets 1 minute while AppScheduled and
                    // 30 minutes once in progress. A scheduled API job gets 0 minutes while
                    // AppScheduled, and any other scheduled job gets 1 minute. Past that point the
                    // job is marked missed, with the text CanRecoverMissed looks for.
                    if (now > job.Request.TargetUtc.AddMinutes(job.Request.PublishNow ? (job.Status == "AppScheduled" ? 1 : 30) : (job.Status == "AppScheduled" && !job.BrowserSharePlanned ? 0 : 1))) {
                        job.Status = "NeedsAttention"; job.Message = "The release was missed. No catch-up publication was sent; review and choose a new future release."; job.UpdatedUtc = now; Save(vault); continue;
                    }
                    try {
                        if (!InstagramPublishingService.VerifySource(job.Request.Source)) throw new InvalidOperationException("Source changed or is missing; review current bytes before publishing.");
                        grant = await grantProvider(job.Request.InstagramId, ct).ConfigureAwait(false);
                        if (grant.WorkspaceId != workspace || grant.InstagramId != job.Request.InstagramId) throw new InvalidOperationException("The selected Instagram identity changed.");
                        InstagramPublishingService service = serviceFactory(job.Request.InstagramId);
                        if (job.BrowserSharePlanned) {
                            if (browserShare == null) throw new InvalidOperationException("The Instagram workspace browser is unavailable.");
                            // If the early check let a job through before its target, it is
                            // skipped and picked up on a later run.
                            if (job.Request.TargetUtc > clock()) continue;
                            // The share deadline is the target plus 30 minutes for post-now jobs
                            // and plus 1 minute otherwise.
                            var shareDeadline = job.Request.TargetUtc.AddMinutes(job.Request.PublishNow ? 30 : 1);
                            await ShareDraftLocked(vault, job, job.Request.Caption, shareDeadline, browserShare, null, clock).ConfigureAwait(false);
                            continue;
                        }
                        // "reserve" is posted before anything is sent, and "commit" only after a
                        // publish call returns.
                        DesktopLicense.Post(job.Request.WorkspaceId, "Instagram", job.Request.InstagramId, job.Request.OperationId, "reserve");
                        if (job.Status == "AppScheduled") {
                            // Creating is saved before the API call, so an interruption leaves a
                            // stage the catch block and RecoverInterrupted treat as possibly sent.
                            job.Status = "Creating"; job.LastDispatchStage = "Creating"; job.UpdatedUtc = clock(); Save(vault);
                            var container = await service.CreateAsync(grant, job.Request.Caption, ct).ConfigureAwait(false);
                            // A container id already held by another job on the account aborts the
                            // run before upload.
                            if (vault.Jobs.Any(other => other.Id != job.Id && other.Request.InstagramId == job.Request.InstagramId && other.ContainerId == container.ContainerId)) throw new InvalidOperationException("Instagram returned a container already associated with another source operation.");
                            job.ContainerId = container.ContainerId; job.UploadUri = container.UploadUri; job.Status = "Uploading"; job.LastDispatchStage = "Uploading"; Save(vault);
                            await service.UploadAsync(grant, container, job.Request.Source, ct).ConfigureAwait(false);
                            job.Status = "Processing"; Save(vault);
                        }
                        if (job.Status == "Processing") {
                            // A fresh grant is fetched and checked before the readback; the
                            // earlier one may be reused otherwise.
                            var freshGrant = await grantProvider(job.Request.InstagramId, ct).ConfigureAwait(false);
                            grant = freshGrant;
                            if (grant.WorkspaceId != workspace || grant.InstagramId != job.Request.InstagramId) throw new InvalidOperationException("The selected Instagram identity changed before processing readback.");
                            var observation = await service.ReadContainerAsync(grant, job.ContainerId, ct).ConfigureAwait(false);
                            // Statuses other than FINISHED, ERROR or EXPIRED leave the job in
                            // Processing for a later run, but the vault is saved either way.
                            if (observation.Status == "FINISHED") job.Status = "Ready";
                            else if (observation.Status == "ERROR" || observation.Status == "EXPIRED") { job.Status = "NeedsAttention"; job.Message = "Instagram processing failed or expired. No replacement upload was started."; }
                            Save(vault);
                        }
                        now = clock();
                        // A Ready job is published only at or after its target; an earlier run
                        // leaves it Ready.
                        if (job.Status == "Ready" && now >= job.Request.TargetUtc) {
                            if (now > job.Request.TargetUtc.AddMinutes(job.Request.PublishNow ? 30 : 1)) { job.Status = "NeedsAttention"; job.Message = "Processing missed the approved release window. No catch-up post was sent."; Save(vault); continue; }
                            var freshGrant = await grantProvider(job.Request.InstagramId, ct).ConfigureAwait(false);
                            grant = freshGrant;
                            if (grant.WorkspaceId != workspace || grant.InstagramId != job.Request.InstagramId) throw new InvalidOperationException("The selected Instagram identity changed before publication.");
                            // The window is checked again after authorization, because fetching
                            // the grant takes time.
                            now = clock();
                            if (now > job.Request.TargetUtc.AddMinutes(job.Request.PublishNow ? 30 : 1)) throw new InvalidOperationException("The approved due window passed during authorization.");
                            // CheckingPublication is saved before the publish call, so any failure
                            // from here on is classified as NeedsVerification.
                            job.LastDispatchStage = "CheckingPublication"; Save(vault);
                            var publication = await service.PublishDueAsync(grant, job.ContainerId, job.Request.TargetUtc, ct, id => {
                                // The media id is saved as soon as it is returned, and an id
                                // already held by another job aborts.
                                if (vault.Jobs.Any(other => other.Id != job.Id && other.Request.InstagramId == job.Request.InstagramId && other.RemoteId == id)) throw new InvalidOperationException("Instagram returned a media ID already associated with another source operation.");
                                job.RemoteId = id; Save(vault); }, job.Request.PublishNow, () => { job.Status = "Publishing"; job.LastDispatchStage = "Publishing"; Save(vault); }).ConfigureAwait(false);
                            DesktopLicense.Post(job.Request.WorkspaceId, "Instagram", job.Request.InstagramId, job.Request.OperationId, "commit");
                            // The returned media id overwrites any id saved by the callback.
                            job.RemoteId = publication.RemoteId;
                            job.Status = publication.Verified ? "Published" : "NeedsVerification";
                            job.Message = publication.Verified ? "Instagram readback confirmed the exact published media ID on the selected account." : "Publication response needs exact account readback; no automatic resend.";
                            job.UpdatedUtc = clock(); Save(vault);
                        }
                    } catch (Exception failure) {
                        // Any recorded dispatch stage or browser share means something may have
                        // been sent, so the job needs verification. Otherwise, including the
                        // UploadVerified stage, it needs attention.
                        job.Status = job.BrowserShareUtc.HasValue || job.LastDispatchStage == "Creating" || job.LastDispatchStage == "Uploading" || job.LastDispatchStage == "Publishing" || job.LastDispatchStage == "CheckingPublication" ? "NeedsVerification" : "NeedsAttention";
                        job.Message = job.Status == "NeedsVerification" ? "A platform operation may have been sent. Read back this saved container/media ID without recreating or republishing." : "Instagram access, source or processing needs review. No catch-up publication was sent.";
                        job.Message = PostingFailure(job.LastDispatchStage, failure, job.Message);
                        job.UpdatedUtc = clock(); Save(vault);
                        // Cancellation ends the run after the failure is saved; other failures
                        // move on to the next job.
                        if (ct.IsCancellationRequested) break;
                    }
                }
                // Returns copies of every job in the vault, not only the ones processed in this
                // run.
                return Copy(vault.Jobs);
            }
        }
        /// <summary>
        /// Must be called under the lease. The callback refuses once a share is stamped or the
        /// deadline has passed; otherwise it records the time, the caption and the BrowserShare
        /// stage and saves. If the callback never ran, the method throws and leaves the job
        /// unchanged. A true result marks the job Published without a media id; false marks it
        /// NeedsVerification.
        /// </summary>
        async Task ShareDraftLocked(InstagramJobVault vault, InstagramLocalJob job, string caption, DateTime deadline, Func<InstagramJobRequest, DateTime, Action, string, Task<bool>> share, string reviewedToken, Func<DateTime> clock) {
            if (job.BrowserShareUtc.HasValue) throw new InvalidOperationException("MM already requested Share for this draft. Check its outcome.");
            var reviewed = Copy(job.Request); reviewed.Caption = caption;
            DesktopLicense.Post(reviewed.WorkspaceId, "Instagram", reviewed.InstagramId, reviewed.OperationId, "reserve");
            var requested = await share(reviewed, deadline, () => { if (job.BrowserShareUtc.HasValue || clock() > deadline) throw new InvalidOperationException("The approval is no longer current."); job.BrowserShareUtc = clock(); job.BrowserSharedCaption = caption; job.Status = "Publishing"; job.LastDispatchStage = "BrowserShare"; Save(vault); }, reviewedToken).ConfigureAwait(false);
            if (!job.BrowserShareUtc.HasValue) throw new InvalidOperationException("Share was not requested.");
            if (requested) DesktopLicense.Post(reviewed.WorkspaceId, "Instagram", reviewed.InstagramId, reviewed.OperationId, "commit");
            job.Status = requested ? "Published" : "NeedsVerification"; job.UpdatedUtc = clock();
            job.Message = requested ? "Instagram confirmed that this reel was shared." : "MM pressed Share. Instagram has not confirmed delivery.";
            Save(vault);
        }
        /// <summary>
        /// Re-shares a NeedsVerification job through the browser with a reviewed caption and a
        /// five-minute deadline on the wall clock.
        /// </summary>
        internal async Task<InstagramLocalJob> ShareReviewedDraftAsync(string workspace, string jobId, string caption, string reviewedToken, InstagramPublishingGrant grant, InstagramPublishingService service, Func<InstagramJobRequest, DateTime, Action, string, Task<bool>> share, CancellationToken ct) {
            using (Lease(workspace)) {
                var vault = Load(workspace);
                var job = vault.Jobs.Single(j => j.Id == jobId);
                if (grant.WorkspaceId != workspace || grant.InstagramId != job.Request.InstagramId || job.Status != "NeedsVerification" || job.BrowserShareUtc.HasValue || string.IsNullOrEmpty(reviewedToken)) throw new InvalidOperationException("Reopen this Instagram attempt to check its current status.");
                // Every saved container for this source and account, including this job's own, is
                // read back first, and any publication stops the share.
                foreach (var other in vault.Jobs.Where(j => j.Request.InstagramId == grant.InstagramId && j.Request.Source.Hash == job.Request.Source.Hash && j.ContainerId != null)) {
                    var otherStatus = await service.ReadContainerAsync(grant, other.ContainerId, ct).ConfigureAwait(false);
                    if (otherStatus.Status == "PUBLISHED") throw new InvalidOperationException("Instagram reports that a saved upload of this video already published.");
                }
                var recoveryRequest = Copy(job.Request); await service.CheckRecoveryFeedAsync(grant, recoveryRequest, ct).ConfigureAwait(false);
                // The recovery feed is checked against the stored caption and, when the reviewed
                // caption differs, against that one too.
                if (recoveryRequest.Caption != caption) { recoveryRequest.Caption = caption; await service.CheckRecoveryFeedAsync(grant, recoveryRequest, ct).ConfigureAwait(false); }
                ct.ThrowIfCancellationRequested();
                try {
                    await ShareDraftLocked(vault, job, caption, DateTime.UtcNow.AddMinutes(5), share, reviewedToken, () => DateTime.UtcNow).ConfigureAwait(false);
                } catch {
                    // A failure after Share was stamped is saved as NeedsVerification before the
                    // exception is rethrown. A failure before the stamp saves nothing.
                    if (job.BrowserShareUtc.HasValue) { job.Status = "NeedsVerification"; job.Message = "MM requested Share. Check Instagram before starting another post."; Save(vault); }
                    throw;
                }
                return Copy(job);
            }
        }
        /// <summary>
        /// Resumes a job whose upload finished but whose run was interrupted. It requires stage
        /// Uploading, a container, no media id, a target at least 2 minutes ahead and unchanged
        /// source bytes.
        /// </summary>
        public async Task<InstagramLocalJob> ResumeVerifiedUploadAsync(string workspace, string jobId, InstagramPublishingGrant grant, InstagramPublishingService service, DateTime nowUtc, bool explicitReview, CancellationToken ct) {
            if (!explicitReview || nowUtc.Kind != DateTimeKind.Utc) throw new InvalidOperationException("Explicitly review this future job before resuming its verified container.");
            using (Lease(workspace)) {
                var vault = Load(workspace); var job = vault.Jobs.Single(j => j.Id == jobId);
                if (job.Status != "NeedsVerification" || job.LastDispatchStage != "Uploading" || job.ContainerId == null || job.RemoteId != null || job.Request.TargetUtc < nowUtc.AddMinutes(2) || grant.WorkspaceId != workspace || grant.InstagramId != job.Request.InstagramId || !InstagramPublishingService.VerifySource(job.Request.Source)) throw new InvalidOperationException("Only a known uploaded container with unchanged source and a safely future target can be resumed; no missed or uncertain publication is retried.");
                var observation = await service.ReadContainerAsync(grant, job.ContainerId, ct).ConfigureAwait(false);
                if (observation.Status != "FINISHED") throw new InvalidOperationException("The exact container is not confirmed finished. No upload or publication was sent.");
                // Setting Ready puts the job back in RunDueAsync's list, which publishes it at its
                // original target; the UploadVerified stage records that nothing was resent.
                job.Status = "Ready"; job.LastDispatchStage = "UploadVerified"; job.UpdatedUtc = nowUtc; job.Message = "User-reviewed container upload verified. The original future app-scheduled release may proceed while Midnight remains open and active; no bytes or publication were repeated.";
                Save(vault); return Copy(job);
            }
        }
        /// <summary>
        /// Chooses a check from what is known, in order: a media id, then a browser share, then a
        /// container, otherwise only an explanatory message.
        /// </summary>
        public async Task<InstagramLocalJob> VerifyAsync(string workspace, string jobId, InstagramPublishingGrant grant, InstagramPublishingService service, CancellationToken ct) {
            using (Lease(workspace)) {
                var vault = Load(workspace); var job = vault.Jobs.Single(j => j.Id == jobId);
                if (grant.WorkspaceId != workspace || grant.InstagramId != job.Request.InstagramId) throw new InvalidOperationException("Choose the exact saved Instagram account.");
                if (job.RemoteId != null) { var published = await service.ReadPublishedAsync(grant, job.ContainerId, job.RemoteId, ct).ConfigureAwait(false); job.Status = published.Verified ? "Published" : "NeedsVerification"; }
                else if (job.BrowserShareUtc.HasValue) {
                    var browserFeed = await service.ReadBrowserFeedAsync(grant, ct).ConfigureAwait(false); var id = BrowserPublishedId(job, browserFeed);
                    // A match from the feed is accepted only if no other job on the account
                    // already holds that media id.
                    if (id != null && !vault.Jobs.Any(other => other != job && other.Request.InstagramId == job.Request.InstagramId && other.RemoteId == id)) { job.Status = "Published"; job.RemoteId = id; job.Message = "Instagram returned the reviewed reel on the selected account."; }
                    else job.Message = "No unique published reel matched this Share yet. Check again later.";
                } else if (job.ContainerId != null) { var observation = await service.ReadContainerAsync(grant, job.ContainerId, ct).ConfigureAwait(false);
                    if (observation.Status == "PUBLISHED") { job.Status = "Published"; job.UpdatedUtc = observation.ObservedUtc; job.Message = "Instagram confirms this exact upload was published."; }
                    else job.Message = "Exact container status: " + observation.Status + ". No new upload or publication was sent."; }
                else job.Message = "Creation outcome is unknown and no container ID was returned. Review native drafts before any new operation.";
                // The vault is saved even when only the message changed.
                Save(vault); return Copy(job);
            }
        }
        /// <summary>
        /// Takes the lease and loads jobs only when CommandWriteAhead.HasPrimary accepts the vault
        /// path; otherwise it returns an empty list.
        /// </summary>
        internal List<InstagramLocalJob> ReadForDelivery(string workspace) { using (Lease(workspace)) return CommandWriteAhead.HasPrimary(PathFor(workspace)) ? Load(workspace).Jobs : new List<InstagramLocalJob>(); }
    }
}
