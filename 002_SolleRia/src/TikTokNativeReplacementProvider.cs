using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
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
    /// <summary>
    /// Instance fields hold only fixed configuration, and all progress lives in the vault records
    /// keyed by workspace and operation id. One instance can therefore serve many operations, and a
    /// new instance resumes where an earlier one stopped.
    /// </summary>
    public sealed class TikTokNativeReplacementProvider : INativeScheduleReplacementProvider,
        INativePreparationRecovery, INativeExternalRemovalRecovery
    {
        /// <summary>
        /// Optional, and consulted only when a request has TargetCoverageReviewed set. If it is
        /// null, such requests fail in WithCoverageAsync before anything is sent.
        /// </summary>
        private readonly Func<NativeScheduleReplacementRequest, CancellationToken, Task<NativePublishedVideoEvidence>> publishedEvidenceResolver;

        /// <summary>
        /// Transport for the preflight, prepare, commit, status and unsubmitted-recovery commands.
        /// It is called with a command name, workspace, page id, account and payload, and returns
        /// the worker's response dictionary.
        /// </summary>
        private readonly NativeTikTokCommand send;
        /// <summary>
        /// May be null. In that case DeleteOldAsync and VerifyOldAbsentAsync throw
        /// NotSupportedException, and ReconcileRemovalAsync returns null.
        /// </summary>
        private readonly NativeTikTokCommand deleteSend;
        /// <summary>
        /// root is normalized to a full path once. workspace is mixed into vault file names and
        /// encryption entropy. pageId is the configured browser page, which can differ from a
        /// record's PageId after preparation.
        /// </summary>
        private readonly string root, workspace, account, pageId, iana;
        /// <summary>
        /// Used only to turn the new UTC target into the localDate and localTime payload fields.
        /// The IANA id in iana is sent next to them unchanged.
        /// </summary>
        private readonly TimeZoneInfo zone;
        /// <summary>
        /// Payload throws while this is false, so no preflight, preparation, commit or status
        /// request can be built without it.
        /// </summary>
        private readonly bool nativeSaveAcknowledged;
        /// <summary>
        /// Must return DateTime values of Kind Utc; Now throws otherwise.
        /// </summary>
        private readonly Func<DateTime> clock;
        /// <summary>
        /// If this is null or returns null, Source throws. Every method that builds a payload or
        /// deletes then fails.
        /// </summary>
        private readonly Func<NativeScheduleReplacementRequest, NativeReplacementSourceBinding> sourceBinding;
        /// <summary>
        /// Convenience constructor that wraps the client's two worker calls as the main and delete
        /// transports, so deletion is always wired in this form.
        /// </summary>
        public TikTokNativeReplacementProvider(BrowserWorkerClient client, string vaultDirectory,
            string expectedWorkspace, string expectedUsername, string selectedPageId,
            string windowsTimeZoneId, string ianaTimeZoneId, bool nativeSaveAcknowledged = false,
            Func<NativeScheduleReplacementRequest, NativeReplacementSourceBinding> verifiedSourceResolver = null,
            Func<DateTime> utcClock = null,
            Func<NativeScheduleReplacementRequest, CancellationToken, Task<NativePublishedVideoEvidence>> publishedEvidenceResolver = null)
            : this(new NativeTikTokCommand(client.NativeTikTokAsync), vaultDirectory,
                expectedWorkspace, expectedUsername, selectedPageId,
                windowsTimeZoneId, ianaTimeZoneId, nativeSaveAcknowledged,
                verifiedSourceResolver, utcClock, new NativeTikTokCommand(client.NativeTikTokDeleteAsync), publishedEvidenceResolver)
        { }
        /// <summary>
        /// Main constructor. Only transport is required; passing a null deleteTransport disables
        /// the deletion and absence paths.
        /// </summary>
        public TikTokNativeReplacementProvider(NativeTikTokCommand transport,
            string vaultDirectory, string expectedWorkspace, string expectedUsername,
            string selectedPageId, string windowsTimeZoneId, string ianaTimeZoneId,
            bool nativeSaveAcknowledged = false,
            Func<NativeScheduleReplacementRequest, NativeReplacementSourceBinding> verifiedSourceResolver = null,
            Func<DateTime> utcClock = null, NativeTikTokCommand deleteTransport = null,
            Func<NativeScheduleReplacementRequest, CancellationToken, Task<NativePublishedVideoEvidence>> publishedEvidenceResolver = null)
        {
            this.publishedEvidenceResolver = publishedEvidenceResolver;
            if (transport == null) throw new ArgumentNullException("transport");
            // Example checks: a username of 1–24 letters, digits, underscores or dots passes, and
            // 25 characters fails. The page id must be 36 lowercase hex characters or hyphens.
            // "Europe/London" and three-part names with letters and underscores pass, but an id
            // containing "+" or digits fails.
            if (string.IsNullOrWhiteSpace(expectedWorkspace) || !Regex.IsMatch(expectedUsername ?? "", "^[A-Za-z0-9_.]{1,24}$")
                || !Regex.IsMatch(selectedPageId ?? "", "^[a-f0-9-]{36}$")
                || !Regex.IsMatch(ianaTimeZoneId ?? "", "^(UTC|[A-Za-z_]+/[A-Za-z_]+(/[A-Za-z_]+)?)$"))
                throw new ArgumentException("Choose the exact signed-in TikTok creator, owned browser page and timezone.");
            // vaultDirectory is resolved here, so a relative path is fixed against the current
            // directory at construction time.
            send = transport; deleteSend = deleteTransport; root = Path.GetFullPath(vaultDirectory); workspace = expectedWorkspace;
            account = expectedUsername; pageId = selectedPageId;
            // FindSystemTimeZoneById throws for an unknown Windows id, so a bad zone fails
            // construction rather than scheduling.
            zone = TimeZoneInfo.FindSystemTimeZoneById(windowsTimeZoneId); iana = ianaTimeZoneId;
            sourceBinding = verifiedSourceResolver;
            this.nativeSaveAcknowledged = nativeSaveAcknowledged;
            // Defaults to the system UTC clock; tests can inject a fixed one.
            clock = utcClock ?? (() => DateTime.UtcNow);
        }
        /// <summary>
        /// A new serializer is made on each call, with the JSON length limit raised to 16 MiB so
        /// large worker responses still parse.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }; }
        /// <summary>
        /// Returns the lowercase 64-character hex SHA-256 of the UTF-8 text. It is used for vault
        /// file names, record ids and intent hashes, and Sha accepts its output.
        /// </summary>
        private static string Hash(string s)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }
        private static bool Sha(string s) { return Regex.IsMatch(s ?? "", "^[a-f0-9]{64}$"); }
        /// <summary>
        /// Checks only Kind, not the value. A MinValue with Kind Utc still passes, so callers add
        /// their own range checks.
        /// </summary>
        private static bool Utc(DateTime d) { return d.Kind == DateTimeKind.Utc; }
        /// <summary>
        /// Every freshness window and UpdatedUtc stamp goes through this guard.
        /// </summary>
        private DateTime Now() { DateTime now = clock(); if (!Utc(now)) throw new InvalidOperationException("UTC clock required."); return now; }
        /// <summary>
        /// Writes second precision with a literal Z and drops fractional seconds. It is meant for
        /// UTC inputs, which Bound and Approval already require.
        /// </summary>
        private static string Iso(DateTime t) { return t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns null for a missing key, a non-string value or a null dictionary. Equality checks
        /// against expected strings then fail instead of throwing.
        /// </summary>
        private static string S(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) && v is string ? (string)v : null; }
        /// <summary>
        /// A missing key, a non-bool value or false all read as false, so only an explicit JSON
        /// true passes.
        /// </summary>
        private static bool B(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) && v is bool && (bool)v; }
        /// <summary>
        /// Parses a string field as UTC. With AssumeUniversal and AdjustToUniversal, a parsed value
        /// has Kind Utc. A missing or unparsable value yields MinValue of Kind Unspecified, which
        /// the Utc and freshness checks reject.
        /// </summary>
        private static DateTime D(Dictionary<string, object> d, string key)
        {
            DateTime value;
            return DateTime.TryParse(S(d, key), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value) ? value : DateTime.MinValue;
        }
        /// <summary>
        /// The name hashes workspace and operation together, so the same operation id under two
        /// workspaces maps to two files and the id does not appear in the file name.
        /// </summary>
        private string FileFor(string operation) { return Path.Combine(root, Hash(workspace + "|" + operation) + ".vault"); }
        /// <summary>
        /// The lock file is opened with FileShare.None, so a second lease on the same operation
        /// fails with an IOException until the first stream is disposed. Public methods hold it
        /// across all their awaits.
        /// </summary>
        private FileStream Lease(string op) { Directory.CreateDirectory(root); return new FileStream(FileFor(op) + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        /// <summary>
        /// Extra DPAPI entropy that binds each record to its workspace and operation id. A record
        /// copied under another operation's file name does not decrypt.
        /// </summary>
        private byte[] Entropy(string op) { return Encoding.UTF8.GetBytes("Midnight|TikTokNativeBridge|v1|" + workspace + "|" + op); }
        /// <summary>
        /// Returns null only when the file does not exist. Decryption, parse or identity mismatch
        /// failures all become one InvalidOperationException, so an unreadable record is never
        /// treated as absent and overwritten by a new Preflight record.
        /// </summary>
        private TikTokNativeReplacementOperation Load(string op)
        {
            string path = FileFor(op); if (!File.Exists(path)) return null;
            try
            {
                var clear = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(op), DataProtectionScope.CurrentUser);
                var value = Json().Deserialize<TikTokNativeReplacementOperation>(Encoding.UTF8.GetString(clear));
                // Throwing here routes identity mismatches into the same catch and message as
                // decryption failures.
                if (value == null || value.WorkspaceId != workspace || value.AccountId != account || value.OperationId != op) throw new Exception();
                return value;
            }
            catch { throw new InvalidOperationException("Native browser operation record is unavailable. No upload will be repeated."); }
        }
        /// <summary>
        /// Stamps UpdatedUtc and encrypts the whole record. It writes a uniquely named temp file
        /// and then swaps it into place: File.Replace keeps the previous version as .bak, and
        /// File.Move is used for the first save. The finally removes any temp file left by a
        /// failure.
        /// </summary>
        private void Save(TikTokNativeReplacementOperation op)
        {
            op.UpdatedUtc = Now(); string path = FileFor(op.OperationId), tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] data = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(op)), Entropy(op.OperationId), DataProtectionScope.CurrentUser);
            // Flush(true) pushes the bytes to disk before the swap, so the visible record is
            // either the old or the new complete one.
            try { using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { fs.Write(data, 0, data.Length); fs.Flush(true); } if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true); else File.Move(tmp, path); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        /// <summary>
        /// Read-only status query under the lease. It returns the last saved Message, or a fixed
        /// text when no record exists.
        /// </summary>
        public string LastBlockedReason(string expectedWorkspace, string operationId) { if (expectedWorkspace != workspace) throw new InvalidOperationException("Creator workspace mismatch."); using (Lease(operationId)) { var op = Load(operationId); return op == null ? "No native replacement operation has been prepared." : op.Message; } }
        /// <summary>
        /// Validates a request and returns its durable record. With requireFuture false, as used by
        /// readback and recovery, it skips the future-time check and refuses to create a record.
        /// </summary>
        private TikTokNativeReplacementOperation Bound(NativeScheduleReplacementRequest r, bool requireFuture = true)
        {
            // Example of an accepted request: a 32-character lowercase hex OperationId, an
            // OldRemoteId of 10–30 digits, UTC times, a NewTargetUtc on a whole minute that is
            // after OldTargetUtc and more than two minutes after now, a rooted SourcePath, and a
            // caption of at most 2200 characters.
            if (r == null || r.WorkspaceId != workspace || r.Platform != "TikTok" || r.AccountId != account
                || !Regex.IsMatch(r.OperationId ?? "", "^[a-f0-9]{32}$") || !Regex.IsMatch(r.OldRemoteId ?? "", "^[0-9]{10,30}$")
                || !Sha(r.SourceSha256) || !Utc(r.OldTargetUtc) || !Utc(r.NewTargetUtc) || r.NewTargetUtc.Second != 0
                || (requireFuture && r.NewTargetUtc <= Now().AddMinutes(2))
                || r.NewTargetUtc <= r.OldTargetUtc || string.IsNullOrWhiteSpace(r.SourcePath) || !Path.IsPathRooted(r.SourcePath)
                || (r.Caption ?? "").Length > 2200)
                throw new InvalidOperationException("Native replacement requires an exact owned creator, source, old native ID and later future minute.");
            var existing = Load(r.OperationId);
            // The intent hash covers the whole serialized request, so a changed caption, path,
            // setting or time is rejected for an existing operation. The text for a false
            // TargetCoverageReviewed is removed first, so setting that flag to true gives a
            // different intent than false.
            string intent = Hash(Json().Serialize(r).Replace(",\"TargetCoverageReviewed\":false", ""));
            if (existing != null)
            {
                // While still in Preflight, the record takes the currently configured page. If its
                // TransportRevision differs from "utf8-v1", the stored digest and preflight
                // readiness are cleared, so the next preflight adopts a new digest and CreateAsync
                // needs a fresh preflight. The record is saved only when something changed.
                if (existing.IntentHash != intent) throw new InvalidOperationException("Native operation is already bound to another intent."); if (existing.Stage == "Preflight") { bool changed = existing.PageId != pageId || existing.TransportRevision != "utf8-v1"; existing.PageId = pageId; if (existing.TransportRevision != "utf8-v1") { existing.PayloadDigest = null; existing.PreflightReady = false; existing.PreflightVerifiedUtc = DateTime.MinValue; existing.TransportRevision = "utf8-v1"; } if (changed) Save(existing); }
                return existing;
            }
            // Readback and recovery callers land here when no record exists, so they cannot start
            // a new operation.
            if (!requireFuture) throw new InvalidOperationException("No durable native operation exists for this readback; no new operation will be created.");
            // Id uses the same hash as the vault file's base name. A new record starts in
            // Preflight with PreflightReady false.
            var created = new TikTokNativeReplacementOperation { Id = Hash(workspace + "|" + r.OperationId), WorkspaceId = workspace,
                AccountId = account, OperationId = r.OperationId, IntentHash = intent, PageId = pageId, Stage = "Preflight", TransportRevision = "utf8-v1",
                Message = "Native replacement has not been verified." };
            Save(created); return created;
        }
        /// <summary>
        /// Checks that the resolver's binding names this workspace, account, old post, hash and
        /// file, with paths compared case-insensitively after normalization. VerifiedUtc must be
        /// UTC, set, and not in the future. It then streams the file through SHA-256 and requires
        /// the hex digest to equal SourceSha256.
        /// </summary>
        private void Source(NativeScheduleReplacementRequest r)
        {
            NativeReplacementSourceBinding binding = sourceBinding == null ? null : sourceBinding(r);
            if (binding == null || binding.WorkspaceId != workspace || binding.AccountId != account
                || binding.OldRemoteId != r.OldRemoteId || binding.SourceSha256 != r.SourceSha256
                || string.Equals(Path.GetFullPath(binding.SourcePath ?? ""), Path.GetFullPath(r.SourcePath),
                    StringComparison.OrdinalIgnoreCase) == false || !Utc(binding.VerifiedUtc)
                || binding.VerifiedUtc == DateTime.MinValue || binding.VerifiedUtc > Now())
                throw new InvalidOperationException("Link and verify the exact source of this old TikTok post before replacement. A matching thumbnail or disk hash alone is insufficient.");
            using (var file = new FileStream(r.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
                if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant() != r.SourceSha256)
                    throw new InvalidOperationException("The reviewed source bytes changed.");
        }
        /// <summary>
        /// Builds the worker payload. Source runs first, so every payload re-reads and re-hashes
        /// the file. Then the acknowledgement, disclosure, settings and known-original checks run,
        /// and any failure throws before anything is sent. Example: a NewTargetUtc of 18:30Z with a
        /// zone at UTC+2 gives localTime "20:30", with localDate taken from the same converted
        /// value.
        /// </summary>
        private Dictionary<string, object> Payload(NativeScheduleReplacementRequest r, bool prepare, bool commit, string claim)
        {
            Source(r);
            if (!nativeSaveAcknowledged) throw new InvalidOperationException("Review and approve TikTok’s native server-save setting before preparing this replacement.");
            // A null DisclosureJson is parsed as an empty string, and any parse error becomes this
            // message.
            Dictionary<string, object> disclosure; try { disclosure = Json().Deserialize<Dictionary<string, object>>(r.DisclosureJson ?? ""); } catch { throw new InvalidOperationException("The original AI disclosure must be explicitly preserved."); }
            // aiGenerated must be a JSON boolean. A string such as "true" fails here.
            if (disclosure == null || !disclosure.ContainsKey("aiGenerated") || !(disclosure["aiGenerated"] is bool)) throw new InvalidOperationException("Original disclosure must include its exact aiGenerated true/false value.");
            Dictionary<string, object> settings = SettingsSnapshot(r);
            Dictionary<string, object> known = KnownSnapshot(r, settings);
            var info = new FileInfo(r.SourcePath);
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(r.NewTargetUtc, zone);
            // Both flags are sent on every payload, so the worker can tell preflight and status
            // (false/false), preparation (true/false) and commit (true/true) apart.
            var authorization = new Dictionary<string, object> { { "prepare", prepare }, { "commit", commit } };
            if (commit)
            {
                // Commit needs a 32-character lowercase hex claim, which matches the Guid "N"
                // format CreateAsync generates.
                if (!Regex.IsMatch(claim ?? "", "^[a-f0-9]{32}$")) throw new InvalidOperationException("An exact durable native commit claim is required.");
                authorization["claimId"] = claim;
            }
            // sourceLength and sourceModifiedUtc are read from the file after the hash check, and
            // are sent along with the hash.
            return new Dictionary<string, object> {
                { "operationId", r.OperationId }, { "accountId", account }, { "sourcePath", r.SourcePath },
                { "sourceHash", r.SourceSha256 }, { "sourceLength", info.Length },
                { "sourceModifiedUtc", info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture) },
                { "caption", r.Caption ?? "" }, { "aiGenerated", (bool)disclosure["aiGenerated"] },
                { "targetUtc", Iso(r.NewTargetUtc) }, { "localDate", local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                { "localTime", local.ToString("HH:mm", CultureInfo.InvariantCulture) }, { "timezone", iana },
                { "allowServerSave", nativeSaveAcknowledged },
                { "oldRemoteId", r.OldRemoteId }, { "oldTargetUtc", Iso(r.OldTargetUtc) },
                { "sourceBinding", new Dictionary<string, object> { { "oldRemoteId", r.OldRemoteId },
                    { "sourceHash", r.SourceSha256 }, { "kind", "app-verified-source" } } },
                { "replacementSettings", settings }, { "replacementSettingsReviewed", r.ReplacementSettingsReviewed },
                { "replacementSettingsPolicyRevision", r.ReplacementSettingsPolicyRevision },
                { "knownOriginal", known }, { "authorization", authorization },
                { "targetCoverageReviewed", r.TargetCoverageReviewed }
            };
        }
        /// <summary>
        /// Returns the payload unchanged unless the request has TargetCoverageReviewed set.
        /// Otherwise the resolver's evidence must name this workspace and account, be
        /// identity-verified, have been observed between five minutes ago and ten seconds ahead,
        /// and list at most 10000 ids of 10–30 digits each.
        /// </summary>
        private async Task<Dictionary<string, object>> WithCoverageAsync(NativeScheduleReplacementRequest r,
            Dictionary<string, object> payload, CancellationToken cancellation)
        {
            if (!r.TargetCoverageReviewed) return payload;
            if (publishedEvidenceResolver == null)
                throw new InvalidOperationException("Refresh this creator’s authenticated TikTok public videos before reviewing target-date coverage.");
            NativePublishedVideoEvidence evidence = await publishedEvidenceResolver(r, cancellation).ConfigureAwait(false);
            if (evidence == null || evidence.WorkspaceId != workspace || evidence.AccountId != account
                || evidence.IdentityVerified != true || !Utc(evidence.ObservedUtc)
                || evidence.ObservedUtc < Now().AddMinutes(-5) || evidence.ObservedUtc > Now().AddSeconds(10)
                || evidence.VideoIds == null || evidence.VideoIds.Count > 10000
                || evidence.VideoIds.Any(id => !Regex.IsMatch(id ?? "", "^[0-9]{10,30}$")))
                throw new InvalidOperationException("Fresh authenticated published-video evidence must match the exact creator; display names cannot establish identity.");
            // Already true on this path; it is set explicitly next to the evidence it refers to.
            payload["targetCoverageReviewed"] = true;
            // The observation time is sent with millisecond precision, and duplicate video ids are
            // removed.
            payload["publishedEvidence"] = new Dictionary<string, object>
            {
                { "workspaceId", workspace }, { "accountId", account }, { "identityVerified", true },
                { "provenance", "tiktok-public-video-api" },
                { "observedUtc", evidence.ObservedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) },
                { "videoIds", evidence.VideoIds.Distinct().ToArray() }
            };
            // publishedTimes is attached only when present, and is passed through without
            // validation here.
            if (evidence.PublishedTimes != null)
                ((Dictionary<string, object>)payload["publishedEvidence"])["publishedTimes"] = evidence.PublishedTimes;
            return payload;
        }
        /// <summary>
        /// The first accepted response's digest is adopted into the record, and every later
        /// response must echo the same digest. Saving the adopted digest is left to the caller's
        /// next Save.
        /// </summary>
        private void ResponseBinding(TikTokNativeReplacementOperation op, Dictionary<string, object> d)
        {
            if (d == null || S(d, "operationId") != op.OperationId || !Sha(S(d, "payloadDigest"))
                || (op.PayloadDigest != null && op.PayloadDigest != S(d, "payloadDigest")))
                throw new InvalidOperationException("Native browser response did not match its durable operation binding.");
            if (op.PayloadDigest == null) op.PayloadDigest = S(d, "payloadDigest");
        }
        /// <summary>
        /// Read-only check of whether an old post is already gone. It returns null when no delete
        /// transport is wired, when no approval or replacement id is recorded, or when the worker
        /// reports OldStillPresent. Approval is checked without the active time window, so an
        /// expired approval still permits this readback.
        /// </summary>
        public async Task<NativeOldAbsenceEvidence> ReconcileRemovalAsync(NativeScheduleReplacementRequest request, CancellationToken cancellation)
        {
            if (deleteSend == null) return null;
            using (Lease(request.OperationId))
            {
                TikTokNativeReplacementOperation op = Bound(request, false); if (op.DeleteApproval == null || string.IsNullOrEmpty(op.NativeRemoteId)) return null;
                try
                {
                    Approval(request, op, op.NativeRemoteId, op.DeleteApproval, false);
            Dictionary<string, object> data = await deleteSend("nativeTikTokReconcileRemoval", workspace, pageId, account, DeletePayload(request, op, op.DeleteApproval), cancellation).ConfigureAwait(false);
            ResponseBinding(op, data);
            // Returns without saving, so the record keeps its current stage and message.
            if (S(data, "status") == "OldStillPresent") return null;
            DateTime observed = D(data, "observedUtc");
            // Unlike VerifyOldAbsentAsync, this path also requires the specific proofScope value.
            // The observation must be between two minutes ago and ten seconds ahead.
            bool absentResidual = S(data, "status") == "OldAbsenceVerified" && S(data, "workspaceId") == workspace
                && S(data, "accountId") == account && S(data, "oldRemoteId") == request.OldRemoteId
                && S(data, "replacementRemoteId") == op.NativeRemoteId && S(data, "sourceHash") == request.SourceSha256
                && D(data, "oldTargetUtc") == request.OldTargetUtc && D(data, "newTargetUtc") == request.NewTargetUtc
                && S(data, "proofScope") == "exact-video-unavailable-and-rendered-collection"
                && B(data, "complete") && B(data, "identityVerified") && Utc(observed)
                && observed >= Now().AddMinutes(-2) && observed <= Now().AddSeconds(10);
            if (!absentResidual) throw new InvalidOperationException("The old copy's removal and retained replacement are not both verified.");
                    // Reaching this stage here never sends a delete; it only records what the
                    // worker observed.
                    op.Stage = "OldAbsenceVerified";
                    op.Message = "Exact old video is unavailable to its owner and absent from the native collection; later replacement retained. No deletion was repeated.";
                    Save(op);
                    return new NativeOldAbsenceEvidence { WorkspaceId = workspace, Platform = "TikTok", AccountId = account,
                        OldRemoteId = request.OldRemoteId, OldTargetUtc = request.OldTargetUtc, ObservedUtc = observed,
                        IdentityVerified = true, ExactAbsenceVerified = true, CompleteRead = true };
                }
                catch (Exception exception)
                {
                    // Any failure, including a digest mismatch, is recorded with its message cut
                    // to 800 characters, and then rethrown.
                    op.Message = "Read-only cleanup verification stopped. " + (exception.Message.Length > 800 ? exception.Message.Substring(0, 800) : exception.Message);
                    Save(op); throw;
                }
            }
        }
        /// <summary>
        /// Parse errors in any snapshot JSON become one settings-review message. A null input is
        /// parsed as an empty string.
        /// </summary>
        private Dictionary<string, object> Parsed(string json)
        {
            try { return Json().Deserialize<Dictionary<string, object>>(json ?? ""); } catch { throw new InvalidOperationException("Review the exact native settings snapshot before scheduling."); }
        }
        /// <summary>
        /// Requires exactly five keys: privacyLevel set to Everyone, Followers or Friends, plus
        /// four boolean keys. Those five checks leave room for no other key. The policy revision
        /// must be non-blank, at most 128 characters and free of control characters.
        /// </summary>
        private Dictionary<string, object> SettingsSnapshot(NativeScheduleReplacementRequest r)
        {
            Dictionary<string, object> d = Parsed(r.ReplacementSettingsJson);
            if (!r.ReplacementSettingsReviewed || string.IsNullOrWhiteSpace(r.ReplacementSettingsPolicyRevision) || r.ReplacementSettingsPolicyRevision.Length > 128 || r.ReplacementSettingsPolicyRevision.Any(char.IsControl)
                || d == null || d.Count != 5 || !new[] { "Everyone", "Followers", "Friends" }.Contains(S(d, "privacyLevel")))
                throw new InvalidOperationException("Approve the exact replacement settings and policy revision for this operation.");
            foreach (string key in new[] { "allowComment", "allowReuse", "aiGenerated", "commercialDisclosure" })
            { object v; if (!d.TryGetValue(key, out v) || !(v is bool)) throw new InvalidOperationException("Replacement settings require explicit reviewed interaction, AI and commercial choices."); }
            // A reviewed true commercial disclosure throws NotSupportedException, a separate type
            // from the validation failures, so it is never uploaded.
            if (B(d, "commercialDisclosure")) throw new NotSupportedException("Commercial native replacements need a supported disclosure review; no upload is sent.");
            Dictionary<string, object> original = Parsed(r.DisclosureJson);
            // The replacement's aiGenerated choice must equal the original disclosure's value,
            // whichever way it was set.
            if (original == null || !original.ContainsKey("aiGenerated") || !(original["aiGenerated"] is bool) || B(original, "aiGenerated") != B(d, "aiGenerated"))
                throw new InvalidOperationException("Preserve the original reviewed AI disclosure.");
            return d;
        }
        /// <summary>
        /// The known-original snapshot must agree with the request and the reviewed settings on
        /// caption, privacy, AI flag, source hash and old post id, and must carry proofKind
        /// "app-verified-source". The count of six matches the six fields checked.
        /// </summary>
        private Dictionary<string, object> KnownSnapshot(NativeScheduleReplacementRequest r, Dictionary<string, object> settings)
        {
            Dictionary<string, object> d = Parsed(r.KnownOriginalJson);
            if (d == null || d.Count != 6 || S(d, "caption") != r.Caption || S(d, "privacyLevel") != S(settings, "privacyLevel")
                || !d.ContainsKey("aiGenerated") || !(d["aiGenerated"] is bool) || B(d, "aiGenerated") != B(settings, "aiGenerated")
                || S(d, "sourceHash") != r.SourceSha256 || S(d, "oldRemoteId") != r.OldRemoteId || S(d, "proofKind") != "app-verified-source")
                throw new InvalidOperationException("Preserve the verified original caption, privacy, AI flag and exact source association. Unknown interactions need reviewed new choices.");
            return d;
        }
        /// <summary>
        /// Compares the worker's echoed reviewedReplacementSettings and top-level policy revision
        /// with a freshly recomputed snapshot. Missing or mistyped echoes return false. The
        /// snapshot itself throws if the request no longer validates.
        /// </summary>
        private bool SettingsVerified(NativeScheduleReplacementRequest r, Dictionary<string, object> d)
        {
            object v; if (!d.TryGetValue("reviewedReplacementSettings", out v)) return false;
            var actual = v as Dictionary<string, object>; var expected = SettingsSnapshot(r);
            if (actual == null) return false;
            foreach (string k in new[] { "allowComment", "allowReuse", "aiGenerated", "commercialDisclosure" })
            { object av; if (!actual.TryGetValue(k, out av) || !(av is bool) || (bool)av != B(expected, k)) return false; }
            return S(actual, "privacyLevel") == S(expected, "privacyLevel") && S(d, "replacementSettingsPolicyRevision") == r.ReplacementSettingsPolicyRevision;
        }
        /// <summary>
        /// Requires an explicit knownOriginalVerified true and an echoed knownOriginalFields object
        /// whose five strings and boolean aiGenerated match the recomputed known snapshot.
        /// </summary>
        private bool KnownVerified(NativeScheduleReplacementRequest r, Dictionary<string, object> d)
        {
            object v; if (!B(d, "knownOriginalVerified") || !d.TryGetValue("knownOriginalFields", out v)) return false;
            var actual = v as Dictionary<string, object>; var expected = KnownSnapshot(r, SettingsSnapshot(r));
            if (actual == null) return false;
            foreach (string k in new[] { "caption", "privacyLevel", "sourceHash", "oldRemoteId", "proofKind" })
                if (S(actual, k) != S(expected, k)) return false;
            return actual.ContainsKey("aiGenerated") && actual["aiGenerated"] is bool && B(actual, "aiGenerated") == B(expected, "aiGenerated");
        }
        /// <summary>
        /// Keeps only the three interaction field names, dropping duplicates in first-seen order. A
        /// string value is treated as no list, since a string would otherwise enumerate as
        /// characters.
        /// </summary>
        private static List<string> UnknownFields(Dictionary<string, object> d)
        {
            object v;
            if (!d.TryGetValue("unknownOriginalFields", out v)) return new List<string>();
            var list = v as IEnumerable;
            if (list == null || v is string) return new List<string>();
            var fields = new List<string>();
            foreach (object item in list)
                if (item is string && new[] { "allowComment", "allowReuse", "commercialDisclosure" }.Contains((string)item) && !fields.Contains((string)item)) fields.Add((string)item);
            return fields;
        }
        /// <summary>
        /// Returns a copy of the list stored by the last preflight, or an empty list when no record
        /// or list exists.
        /// </summary>
        public List<string> UnknownOriginalFields(string expectedWorkspace, string operationId)
        {
            if (expectedWorkspace != workspace) throw new InvalidOperationException("Creator workspace mismatch.");
            using (Lease(operationId)) { var op = Load(operationId); return op == null || op.UnknownOriginalFields == null ? new List<string>() : new List<string>(op.UnknownOriginalFields); }
        }
        /// <summary>
        /// Returns null rather than throwing when any check fails, so callers can fall back to a
        /// status read. The new id must be 10–30 digits and differ from the old id, and once
        /// recorded it must stay the same. The observation must be between two minutes ago and ten
        /// seconds ahead.
        /// </summary>
        private NativeReplacementEvidence NativeProof(NativeScheduleReplacementRequest r, TikTokNativeReplacementOperation op, Dictionary<string, object> data)
        {
            if (S(data, "status") != "ScheduledVerified" || !B(data, "uploadedSourceVerified") || !B(data, "baselineExcluded")
                || !B(data, "reviewedReplacementSettingsApplied") || !SettingsVerified(r, data)
                || S(data, "accountId") != account || S(data, "sourceHash") != r.SourceSha256
                || S(data, "caption") != r.Caption || D(data, "targetUtc") != r.NewTargetUtc || S(data, "privacyLevel") != S(SettingsSnapshot(r), "privacyLevel")) return null;
            string id = S(data, "nativeRemoteId"); DateTime observed = D(data, "observedUtc");
            if (!Regex.IsMatch(id ?? "", "^[0-9]{10,30}$") || id == r.OldRemoteId || (op.NativeRemoteId != null && op.NativeRemoteId != id) || observed.Kind != DateTimeKind.Utc || observed < Now().AddMinutes(-2) || observed > Now().AddSeconds(10)) return null;
            return new NativeReplacementEvidence { WorkspaceId = workspace, Platform = "TikTok", AccountId = account, ReplacementRemoteId = id,
                SourceSha256 = r.SourceSha256, TargetUtc = r.NewTargetUtc, Title = r.Title, Caption = r.Caption,
                DisclosureJson = r.DisclosureJson,
                ObservedUtc = observed, NativeScheduled = true, IdentityVerified = true, SourceVerified = true, ExactReadComplete = true };
        }
        /// <summary>
        /// Turns a preflight response into flags. ok gates every flag on account, old id and both
        /// times matching. fresh requires capacityObservedUtc between two minutes ago and ten
        /// seconds ahead. CapacityVerified needs newDateAvailable plus either a complete queue or
        /// reviewed, verified coverage of the rendered target date.
        /// </summary>
        private NativeReplacementPreflight Evidence(NativeScheduleReplacementRequest r, Dictionary<string, object> d)
        {
            bool ok = S(d, "accountId") == account && S(d, "oldRemoteId") == r.OldRemoteId
                && D(d, "oldTargetUtc") == r.OldTargetUtc && D(d, "targetUtc") == r.NewTargetUtc;
            // A missing capacity time parses as MinValue with Kind Unspecified, so fresh is false
            // and ObservedUtc carries MinValue.
            DateTime capacity = D(d, "capacityObservedUtc"); bool fresh = capacity.Kind == DateTimeKind.Utc && capacity <= Now().AddSeconds(10) && capacity >= Now().AddMinutes(-2);
            bool metadata = S(d, "status") == "ReadyForPreparation" && SettingsVerified(r, d) && KnownVerified(r, d);
            return new NativeReplacementPreflight { WorkspaceId = workspace, Platform = "TikTok", AccountId = account, OldRemoteId = r.OldRemoteId,
                OldTargetUtc = r.OldTargetUtc, NewTargetUtc = r.NewTargetUtc, SourceSha256 = r.SourceSha256,
                Title = r.Title, Caption = r.Caption, DisclosureJson = r.DisclosureJson,
                ObservedUtc = capacity, IdentityVerified = ok && metadata, SourceVerified = ok && B(d, "sourceVerified") && S(d, "sourceAssociation") == "app-verified-source",
                OldNativeScheduleVerified = ok && B(d, "oldVerified"), NativeQueueComplete = ok && fresh && B(d, "capacityComplete"),
                TargetCoverageVerified = ok && fresh && r.TargetCoverageReviewed && B(d, "targetCoverageVerified")
                    && S(d, "coverageScope") == "native-rendered-target-date",
                CoverageScope = S(d, "coverageScope"),
                CapacityVerified = ok && fresh && (B(d, "capacityComplete") || (r.TargetCoverageReviewed && B(d, "targetCoverageVerified")
                    && S(d, "coverageScope") == "native-rendered-target-date")) && B(d, "newDateAvailable") };
        }
        /// <summary>
        /// Validates and binds the request, sends a non-preparing payload, and stores whether all
        /// checks passed. CreateAsync relies on PreflightReady and PreflightVerifiedUtc from this
        /// call.
        /// </summary>
        public async Task<NativeReplacementPreflight> PreflightAsync(NativeScheduleReplacementRequest request, CancellationToken cancellation)
        {
            using (Lease(request.OperationId))
            {
                TikTokNativeReplacementOperation op = Bound(request);
                Dictionary<string, object> data = null;
                try
                {
            data = await WithCoverageAsync(request, Payload(request, false, false, null), cancellation).ConfigureAwait(false);
            data = await send("nativeTikTokPreflight", workspace, pageId, account, data, cancellation).ConfigureAwait(false);
            ResponseBinding(op, data);
            var result = Evidence(request, data);
            // Example: a verified identity, source and old schedule with an incomplete queue still
            // passes if reviewed target-date coverage is verified and the new date is available.
            bool ready = result.IdentityVerified && result.SourceVerified && result.OldNativeScheduleVerified
                && (result.NativeQueueComplete || result.TargetCoverageVerified) && result.CapacityVerified;
            op.UnknownOriginalFields = UnknownFields(data);
            op.PreflightReady = ready;
            // CreateAsync accepts this stamp for only two minutes, so preparation must follow soon
            // after a successful preflight.
            op.PreflightVerifiedUtc = ready ? Now() : DateTime.MinValue;
            // The first failing check picks the message, in order: metadata and settings, old
            // schedule, queue coverage, capacity, and finally identity or source association.
            op.Message = ready ? "Exact native preflight verified; no new copy has been submitted."
                : (!KnownVerified(request, data) || !SettingsVerified(request, data)) ? "Known original caption, privacy and AI disclosure must match, and replacement interactions require this operation’s reviewed settings; no upload will be prepared."
                : !result.OldNativeScheduleVerified ? "The exact old native ID and UTC release need verification; no copy will be uploaded."
                : (!result.NativeQueueComplete && !result.TargetCoverageVerified) ? "TikTok’s native queue coverage is incomplete. Existing releases and daily capacity cannot yet be verified."
                : !result.CapacityVerified ? "The later native date is unavailable or unverified; no copy will be uploaded."
                : "The creator or exact original-source association is unverified.";
            object reasons;
            // Up to four non-blank worker reasons, each cut to 500 characters, are appended. They
            // are added only when the preflight failed.
            if (!ready && data.TryGetValue("reasons", out reasons) && reasons is IEnumerable && !(reasons is string))
            {
            IEnumerable<string> reasonStrings = ((IEnumerable)reasons).Cast<object>().OfType<string>();
            IEnumerable<string> reasonValues = reasonStrings.Where(x => !string.IsNullOrWhiteSpace(x)).Take(4)
                .Select(x => x.Length > 500 ? x.Substring(0, 500) : x);
            op.Message += " " + string.Join(" ", reasonValues);
            }
            Save(op); return result;
                }
                catch (Exception exception)
                {
                    // Stage is not changed on failure, so the operation stays in Preflight and can
                    // be preflighted again.
                    op.Message = "Native preflight stopped before upload. " + (exception.Message.Length > 800 ? exception.Message.Substring(0, 800) : exception.Message);
                    Save(op); throw;
                }
            }
        }
        /// <summary>
        /// Prepares, commits and verifies the new copy. The payload is built before the stage
        /// changes, so validation failures leave the record in Preflight. From
        /// PreparationDispatched onward, this method refuses to run again for the operation, and
        /// recovery goes through RecoverBeforeUploadAsync or VerifyReplacementAsync.
        /// </summary>
        public async Task<string> CreateAsync(NativeScheduleReplacementRequest request, Action beforeDispatch, CancellationToken cancellation)
        {
            using (Lease(request.OperationId))
            {
                TikTokNativeReplacementOperation op = Bound(request); if (op.Stage != "Preflight") throw new InvalidOperationException("A native creation may already have been dispatched. Resume status; do not upload again.");
                // The readiness stamp must fall in the last two minutes and must not be in the
                // future.
                if (!op.PreflightReady || op.PreflightVerifiedUtc < Now().AddMinutes(-2) || op.PreflightVerifiedUtc > Now()) throw new InvalidOperationException("A complete fresh native preflight is required before preparing any upload.");
                Dictionary<string, object> data = null;
                Dictionary<string, object> d = await WithCoverageAsync(request, Payload(request, true, false, null), cancellation).ConfigureAwait(false);
                // Saved before the callback and the send, so a crash during preparation leaves a
                // record showing that an upload may have happened.
                op.Stage = "PreparationDispatched"; op.Message = "Native creation may upload a temporary copy; readback is required before repeating anything."; Save(op);
                // Runs only after the dispatch stage is durable. If it throws, the stage stays
                // PreparationDispatched and nothing is sent.
                beforeDispatch();
                try { data = await send("nativeTikTokPrepare", workspace, op.PageId, account, d, cancellation).ConfigureAwait(false); }
                catch (Exception exception) { op.Message = "Native preparation needs recovery; the original remains. " + (exception.Message.Length > 800 ? exception.Message.Substring(0, 800) : exception.Message); Save(op); throw; }
                ResponseBinding(op, data);
                string preparedPage = S(data, "preparedPageId");
                // Preparation must report PreparedNotSubmitted with a 36-character page id and a
                // non-empty preparation id. Otherwise the method throws, and the record keeps the
                // dispatch stage.
                if (S(data, "status") != "PreparedNotSubmitted" || !Regex.IsMatch(preparedPage ?? "", "^[a-f0-9-]{36}$") || string.IsNullOrEmpty(S(data, "preparationId"))) throw new InvalidOperationException("Native preparation is not confirmed. Old copy remains untouched.");
                // The commit is sent to the page the worker prepared, not the configured page.
                op.PageId = preparedPage;
                op.PreparationId = S(data, "preparationId"); op.Stage = "PreparedAwaitingMetadataVerification"; Save(op);
                // If the form's metadata or reviewed settings are not confirmed, the record stops
                // at PreparedAwaitingMetadataVerification and no commit is sent.
                if (!B(data, "metadataPreserved") || !B(data, "reviewedReplacementSettingsApplied") || !SettingsVerified(request, data)) { op.Message = "Native preparation is saved, but known original fields or the explicitly reviewed replacement settings have not been confirmed on the upload form. No Schedule commit was sent."; Save(op); throw new InvalidOperationException(op.Message); }
                // The claim id and CommitDispatched stage are saved before the commit is sent, so
                // a crash still leaves the claim on record.
                op.CommitClaimId = Guid.NewGuid().ToString("N"); op.Stage = "CommitDispatched"; Save(op);
                // Rebuilt with commit set, so the source is re-hashed and all settings are checked
                // again just before the commit.
                d = await WithCoverageAsync(request, Payload(request, true, true, op.CommitClaimId), cancellation).ConfigureAwait(false);
                var commitData = await send("nativeTikTokCommit", workspace, op.PageId, account, d, cancellation).ConfigureAwait(false);
                // Saved before the proof check, so a failed proof leaves the operation in
                // AwaitingVerification for VerifyReplacementAsync.
                ResponseBinding(op, commitData); op.Stage = "AwaitingVerification"; op.Message = "Native save is awaiting grounded video-ID and release readback. Candidate IDs are not verified schedules."; Save(op);
                var proof = NativeProof(request, op, commitData);
                if (proof == null)
                {
                    // If the commit response is not itself proof, one status read against the
                    // configured page is tried.
                    Dictionary<string, object> status = await send("nativeTikTokStatus", workspace, pageId, account, await WithCoverageAsync(request, Payload(request, false, false, null), cancellation).ConfigureAwait(false), cancellation).ConfigureAwait(false);
                    ResponseBinding(op, status);
                    proof = NativeProof(request, op, status);
                }
                if (proof == null) throw new InvalidOperationException(op.Message);
                // FirstNativeVerifiedUtc is set only once. Approval later requires a delete
                // approval to be no older than this first verification.
                op.NativeRemoteId = proof.ReplacementRemoteId; if (op.FirstNativeVerifiedUtc == DateTime.MinValue) op.FirstNativeVerifiedUtc = proof.ObservedUtc; op.NativeVerifiedUtc = proof.ObservedUtc;
                op.Stage = "NativeScheduledVerified"; op.Message = "Exact new native video, owned upload source, release, privacy and reviewed settings verified. Old copy remains."; Save(op);
                return op.NativeRemoteId;
            }
        }
        /// <summary>
        /// Returns true only when the worker confirms nothing was submitted, and then resets the
        /// operation to Preflight. It acts only in the two early stages and only when no
        /// preparation id, commit claim, replacement id or delete dispatch is recorded. Otherwise
        /// it returns false without sending.
        /// </summary>
        public async Task<bool> RecoverBeforeUploadAsync(NativeScheduleReplacementRequest request, CancellationToken cancellation)
        {
            using (Lease(request.OperationId))
            {
                TikTokNativeReplacementOperation op = Bound(request, false);
                if ((op.Stage != "PreparationDispatched" && op.Stage != "AwaitingVerification")
                    || !string.IsNullOrEmpty(op.PreparationId) || !string.IsNullOrEmpty(op.CommitClaimId)
                    || !string.IsNullOrEmpty(op.NativeRemoteId) || op.DeleteDispatched) return false;
                // This first status request carries no coverage evidence. The recovery request
                // below adds it.
                var data = await send("nativeTikTokStatus", workspace, pageId, account, Payload(request, false, false, null), cancellation).ConfigureAwait(false);
                ResponseBinding(op, data);
                if (S(data, "status") == "NeedsVerification")
                {
                    var recovery = await send("nativeTikTokRecoverUnsubmitted", workspace, pageId, account, await WithCoverageAsync(request, Payload(request, false, false, null), cancellation).ConfigureAwait(false), cancellation).ConfigureAwait(false);
                    ResponseBinding(op, recovery);
                    data = recovery;
                }
                // && binds tighter than ||, so this accepts either NeedsAttention with
                // uploadNotDispatched true, or UnsubmittedAbandoned.
                if (S(data, "status") == "NeedsAttention" && B(data, "uploadNotDispatched")
                    || S(data, "status") == "UnsubmittedAbandoned")
                {
                    // Readiness is cleared as well as the stage, so CreateAsync still requires a
                    // new preflight.
                    op.Stage = "Preflight"; op.PageId = pageId; op.PreflightReady = false; op.PreflightVerifiedUtc = DateTime.MinValue;
                    op.Message = "Saved worker receipt confirms no Schedule submission was dispatched. The same operation needs a fresh preflight.";
                    Save(op);
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Reads status and, on proof, records the replacement id and its verification times. If
        /// knownReplacementId is given and the proven id differs, it throws without saving.
        /// </summary>
        public async Task<NativeReplacementEvidence> VerifyReplacementAsync(NativeScheduleReplacementRequest request, string knownReplacementId, CancellationToken cancellation)
        {
            using (Lease(request.OperationId))
            {
                // Nothing has been dispatched in Preflight, so it returns null without contacting
                // the worker.
                TikTokNativeReplacementOperation op = Bound(request, false); if (op.Stage == "Preflight") { op.Message = "No native replacement creation has been dispatched."; Save(op); return null; }
                Dictionary<string, object> data = await send("nativeTikTokStatus", workspace, pageId, account, Payload(request, false, false, op.CommitClaimId), cancellation).ConfigureAwait(false);
                ResponseBinding(op, data);
                var proof = NativeProof(request, op, data);
                if (proof != null)
                {
                    if (knownReplacementId != null && knownReplacementId != proof.ReplacementRemoteId) throw new InvalidOperationException("Verified replacement ID changed.");
                    op.NativeRemoteId = proof.ReplacementRemoteId; if (op.FirstNativeVerifiedUtc == DateTime.MinValue) op.FirstNativeVerifiedUtc = proof.ObservedUtc; op.NativeVerifiedUtc = proof.ObservedUtc;
                    op.Stage = "NativeScheduledVerified"; op.Message = "Exact native scheduled replacement readback verified; old copy remains.";
                    Save(op); return proof;
                }
                // PreparationDispatched is kept, so RecoverBeforeUploadAsync still accepts the
                // record. Stages other than PreparationDispatched become AwaitingVerification.
                if (op.Stage != "PreparationDispatched") op.Stage = "AwaitingVerification";
                op.Message = "TikTok native replacement readback is incomplete. No exact saved video ID/source/release proof is available; original copy remains."; Save(op); return null;
            }
        }
        /// <summary>
        /// Throws unless the approval matches this operation's intent hash, identity, old and new
        /// ids, hash and times, carries a 32-character hex challenge, and has a UTC window of at
        /// most 15 minutes with the exact required text. Example: approved at 10:00 and expiring
        /// 10:15 passes, but 10:16 fails. With active set, now must be inside the window, approval
        /// must follow first verification, and native verification must be under two minutes old.
        /// </summary>
        private void Approval(NativeScheduleReplacementRequest r, TikTokNativeReplacementOperation op, string replacement, NativeReplacementDeleteApproval a, bool active)
        {
            DateTime now = Now();
            if (a == null || a.OperationJournalId != op.IntentHash || a.WorkspaceId != workspace || a.Platform != "TikTok"
                || a.AccountId != account || a.OldRemoteId != r.OldRemoteId || a.ReplacementRemoteId != replacement
                || replacement != op.NativeRemoteId || a.SourceSha256 != r.SourceSha256 || a.OldTargetUtc != r.OldTargetUtc
                || a.NewTargetUtc != r.NewTargetUtc || !Regex.IsMatch(a.Challenge ?? "", "^[a-f0-9]{32}$") || !Utc(a.ApprovedUtc)
                || !Utc(a.ExpiresUtc) || a.ExpiresUtc <= a.ApprovedUtc || a.ExpiresUtc > a.ApprovedUtc.AddMinutes(15)
                || a.ApprovalText != NativeScheduleReplacementCoordinator.RequiredApprovalText(r.OldRemoteId, replacement)
                || (active && (a.ApprovedUtc > now || a.ExpiresUtc <= now || a.ApprovedUtc < op.FirstNativeVerifiedUtc || op.NativeVerifiedUtc < now.AddMinutes(-2))))
                throw new InvalidOperationException("Exact verified replacement and fresh specific permanent-delete approval are required.");
        }
        /// <summary>
        /// Sends the approval's timestamps at second precision. The replacement id comes from the
        /// record, not from the caller.
        /// </summary>
        private Dictionary<string, object> DeletePayload(NativeScheduleReplacementRequest r, TikTokNativeReplacementOperation op, NativeReplacementDeleteApproval a)
        {
            return new Dictionary<string, object> { { "operationId", r.OperationId }, { "workspaceId", workspace }, { "accountId", account },
                { "oldRemoteId", r.OldRemoteId }, { "replacementRemoteId", op.NativeRemoteId }, { "sourceHash", r.SourceSha256 },
                { "oldTargetUtc", Iso(r.OldTargetUtc) }, { "newTargetUtc", Iso(r.NewTargetUtc) },
                { "approval", new Dictionary<string, object> { { "challenge", a.Challenge }, { "approvedUtc", Iso(a.ApprovedUtc) },
                    { "expiresUtc", Iso(a.ExpiresUtc) }, { "approvalText", a.ApprovalText } } } };
        }
        /// <summary>
        /// Bound runs with requireFuture, so deletion is refused once the new target is within two
        /// minutes. The approval must be active. DeleteDispatched blocks any second send, and the
        /// source is re-hashed before sending.
        /// </summary>
        public async Task DeleteOldAsync(NativeScheduleReplacementRequest request, string replacementId, NativeReplacementDeleteApproval approval, Action beforeDispatch, CancellationToken cancellation)
        {
            if (deleteSend == null) throw new NotSupportedException("The exact native deletion bridge is not connected; original copy remains.");
            using (Lease(request.OperationId))
            {
                TikTokNativeReplacementOperation op = Bound(request);
            Approval(request, op, replacementId, approval, true);
            if (op.DeleteDispatched) throw new InvalidOperationException("A native deletion may already have been dispatched. Read back exact absence; never repeat deletion.");
            Source(request);
            // A JSON round trip stores a separate approval object, so later changes to the
            // caller's instance do not alter the recorded one.
            NativeReplacementDeleteApproval saved = Json().Deserialize<NativeReplacementDeleteApproval>(Json().Serialize(approval));
            // The dispatch flag and approval are saved before the callback and the send, so a
            // crash leaves the record blocking a second delete.
            op.DeleteApproval = saved; op.DeleteDispatched = true; op.Stage = "DeleteDispatched";
            op.Message = "Exact approved native deletion may be sent; only complete absence readback can finish this operation.";
            Save(op);
            beforeDispatch();
            Dictionary<string, object> data = await deleteSend("nativeTikTokDelete", workspace, pageId, account, DeletePayload(request, op, saved), cancellation).ConfigureAwait(false);
            ResponseBinding(op, data);
            // Any other reply throws and leaves the stage at DeleteDispatched. Only an absence
            // readback can move it on.
            if (S(data, "status") != "AwaitingAbsenceVerification" || S(data, "oldRemoteId") != request.OldRemoteId || S(data, "replacementRemoteId") != op.NativeRemoteId)
                throw new InvalidOperationException("Native deletion outcome needs exact absence verification; do not repeat the delete.");
            op.Stage = "AwaitingAbsenceVerification"; Save(op);
            }
        }
        /// <summary>
        /// Reads back the outcome of a recorded delete. The approval is checked without its time
        /// window. A worker receipt showing that no deletion was dispatched clears the dispatch
        /// flag. Otherwise it records whether complete absence was proven.
        /// </summary>
        public async Task<NativeOldAbsenceEvidence> VerifyOldAbsentAsync(NativeScheduleReplacementRequest request, CancellationToken cancellation)
        {
            if (deleteSend == null) throw new NotSupportedException("The native absence bridge is not connected; completion cannot be claimed.");
            using (Lease(request.OperationId))
            {
                TikTokNativeReplacementOperation op = Bound(request, false);
            // A DeleteNotDispatched record may be read again even though its dispatch flag was
            // cleared, because its approval is still stored.
            if ((!op.DeleteDispatched && op.Stage != "DeleteNotDispatched") || op.DeleteApproval == null)
                throw new InvalidOperationException("No exact approved native deletion has been recorded.");
            Approval(request, op, op.NativeRemoteId, op.DeleteApproval, false);
            Dictionary<string, object> data = await deleteSend("nativeTikTokVerifyOldAbsence", workspace, pageId, account, DeletePayload(request, op, op.DeleteApproval), cancellation).ConfigureAwait(false);
            ResponseBinding(op, data);
            DateTime observed = D(data, "observedUtc");
            if (S(data, "status") == "DeleteNotDispatched" && B(data, "deletionNotDispatched") && S(data, "workspaceId") == workspace
                && S(data, "accountId") == account && S(data, "oldRemoteId") == request.OldRemoteId
                && S(data, "replacementRemoteId") == op.NativeRemoteId && S(data, "sourceHash") == request.SourceSha256
                && D(data, "oldTargetUtc") == request.OldTargetUtc && D(data, "newTargetUtc") == request.NewTargetUtc && Utc(observed)
                && observed >= Now().AddMinutes(-2) && observed <= Now().AddSeconds(10))
            {
                // Clearing the flag lets DeleteOldAsync run again, where Approval with the active
                // check requires a fresh, unexpired approval.
                op.DeleteDispatched = false; op.Stage = "DeleteNotDispatched";
                op.Message = "Worker lock and saved receipt confirm no deletion claim was acquired. Fresh verification and approval are required before retry.";
                Save(op);
                return new NativeOldAbsenceEvidence { WorkspaceId = workspace, Platform = "TikTok", AccountId = account,
                    OldRemoteId = request.OldRemoteId, OldTargetUtc = request.OldTargetUtc, ObservedUtc = observed,
                    DeletionNotDispatched = true };
            }
            // Absence counts only with a complete, identity-verified read that matches every id,
            // hash and time, observed between two minutes ago and ten seconds ahead.
            bool verified = S(data, "status") == "OldAbsenceVerified" && S(data, "workspaceId") == workspace
                && S(data, "accountId") == account && S(data, "oldRemoteId") == request.OldRemoteId
                && S(data, "replacementRemoteId") == op.NativeRemoteId && S(data, "sourceHash") == request.SourceSha256
                && D(data, "oldTargetUtc") == request.OldTargetUtc && D(data, "newTargetUtc") == request.NewTargetUtc
                && B(data, "complete") && B(data, "identityVerified") && Utc(observed)
                && observed >= Now().AddMinutes(-2) && observed <= Now().AddSeconds(10);
            // A failed check still saves and returns evidence with all verification flags false,
            // rather than throwing.
            op.Stage = verified ? "OldAbsenceVerified" : "AwaitingAbsenceVerification";
            op.Message = verified ? "Exact old native copy confirmed absent; verified later replacement retained."
                : "Fresh complete native absence and retained replacement proof are still required; no deletion was repeated.";
            Save(op);
            return new NativeOldAbsenceEvidence { WorkspaceId = workspace, Platform = "TikTok", AccountId = account,
                OldRemoteId = request.OldRemoteId, OldTargetUtc = request.OldTargetUtc, ObservedUtc = observed,
                IdentityVerified = verified, ExactAbsenceVerified = verified, CompleteRead = verified };
            }
        }
    }
}
