/*
 * Checks and stores evidence that a complete, bounded read of the native Facebook and Instagram
 * scheduled-post lists was made for one workspace, Page and Instagram account. Assess applies a
 * fixed series of gates: binding, freshness, date window, timezone, filters, traversal and row
 * inventory, then each record. Only when all of them pass does it turn the records inside the
 * requested days into verified schedule items; any failed gate returns an incomplete assessment
 * carrying only a reason. The repository keeps one encrypted file per binding and guards writes
 * with a named mutex plus an in-process lock. A newer observation replaces an older one, never the
 * reverse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
    /// One row read from the native scheduled list; Assess accepts it only with a UTC ScheduledUtc
    /// and an ObservedUtc no later than one second after its envelope's.
    /// </summary>
    public sealed class MetaNativeScheduleRecord
    {
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public string NativePostId { get; set; }
        public string Caption { get; set; }
        public string NativeFormDate { get; set; }
        public string ObservedDateText { get; set; }
        public DateTime? ScheduledUtc { get; set; }
        public DateTime ObservedUtc { get; set; }
    }

    /// <summary>
    /// Carries the observation flags and counts that Assess requires to all be set before any
    /// record is trusted.
    /// </summary>
    public sealed class MetaNativeScheduleEnvelope
    {
        public int SchemaVersion { get; set; }
        public string WorkspaceId { get; set; }
        public string PageId { get; set; }
        public string InstagramId { get; set; }
        public string Provenance { get; set; }
        public DateTime ObservedUtc { get; set; }
        public string FromDate { get; set; }
        public string ThroughDate { get; set; }
        public bool DateWindowVerified { get; set; }
        public string TimeZoneId { get; set; }
        public string VerifiedTimeZoneId { get; set; }
        public string TimeZoneEvidence { get; set; }
        public DateTime TimeZoneObservedUtc { get; set; }
        public bool FiltersVerified { get; set; }
        public bool AllPostTypes { get; set; }
        public bool BothPlatforms { get; set; }
        public bool ScheduledOnly { get; set; }
        public bool SearchEmpty { get; set; }
        public bool TraversalComplete { get; set; }
        public int StablePasses { get; set; }
        public bool StartedAtTop { get; set; }
        public bool ReachedBottom { get; set; }
        public bool PaginationExhausted { get; set; }
        public bool RecordLimitVerified { get; set; }
        public int RecordLimit { get; set; }
        public int CandidateCount { get; set; }
        public bool HasUnidentifiedRows { get; set; }
        public List<MetaNativeScheduleRecord> Records { get; set; }
        public MetaPlannerObservation Planner { get; set; }
        public MetaPlannerRangeObservation Range { get; set; }
        public MetaPlannerTimeZoneProof PlannerTimeZoneProof { get; set; }

        /// <summary>
        /// Starts with an empty list so a freshly built envelope passes Save's non-null Records
        /// check.
        /// </summary>
        public MetaNativeScheduleEnvelope() { Records = new List<MetaNativeScheduleRecord>(); }
    }

    /// <summary>
    /// On refusal Complete stays false and Items stays empty; only Reason is set.
    /// </summary>
    public sealed class MetaNativeScheduleAssessment
    {
        public bool Complete { get; set; }
        public string Reason { get; set; }
        public DateTime ObservedUtc { get; set; }
        public List<WorkspaceScheduleItem> Items { get; set; }
        public MetaNativeScheduleAssessment() { Items = new List<WorkspaceScheduleItem>(); }
    }

    public static class MetaNativeScheduleEvidence
    {
        /// <summary>
        /// One shared repository for the process, so its in-process lock covers every static
        /// caller.
        /// </summary>
        private static readonly MetaNativeScheduleEvidenceRepository repository =
            new MetaNativeScheduleEvidenceRepository(Path.Combine(Store.DataDirectory,
                "meta-native-schedule-evidence"));

        /// <summary>
        /// Workspace must be 1–128 characters with no control characters; both account ids must be
        /// 10–30 ASCII digits, so "12345" or a null id fails.
        /// </summary>
        public static bool ValidBinding(string workspace, string page, string instagram)
        {
            return !string.IsNullOrWhiteSpace(workspace) && workspace.Length <= 128
                && !workspace.Any(char.IsControl)
                && Regex.IsMatch(page ?? "", "^[0-9]{10,30}$")
                && Regex.IsMatch(instagram ?? "", "^[0-9]{10,30}$");
        }
        /// <summary>
        /// Accepts only UTC values from five minutes before now up to one minute after; with now at
        /// 12:00, 11:55 is rejected and 12:01 accepted.
        /// </summary>
        private static bool Fresh(DateTime value, DateTime now)
        {
            return value.Kind == DateTimeKind.Utc && value > now.AddMinutes(-5) && value <= now.AddMinutes(1);
        }
        /// <summary>
        /// Exact four-digit year and two-digit month and day, so a single-digit month or day fails
        /// to parse.
        /// </summary>
        private static bool Date(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date);
        }
        public static MetaNativeScheduleAssessment Assess(MetaNativeScheduleEnvelope evidence,
            string workspace, string page, string instagram, string zone, DateTime from,
            DateTime through, DateTime now)
        {
            // Each refusal builds a new assessment, so no partly filled Items list is ever
            // returned.
            Func<string, MetaNativeScheduleAssessment> refuse = reason => new MetaNativeScheduleAssessment
            { Reason = reason };
            if (!ValidBinding(workspace, page, instagram) || evidence == null || evidence.SchemaVersion != 1
                || evidence.WorkspaceId != workspace || evidence.PageId != page
                || evidence.InstagramId != instagram)
                return refuse("The native evidence does not bind this workspace and both selected Meta accounts.");
            // now must be UTC, because every freshness comparison below is made against it.
            if (now.Kind != DateTimeKind.Utc || evidence.Provenance != "meta-native-date-window"
                || !Fresh(evidence.ObservedUtc, now))
                return refuse("Read a fresh bounded native schedule; published-media caches do not establish future coverage.");
            DateTime sourceFrom, sourceThrough;
            // The stored window may span at most 366 days (day D through D+366 passes, D+367
            // fails), must be marked verified and must contain the whole requested range.
            if (!Date(evidence.FromDate, out sourceFrom) || !Date(evidence.ThroughDate, out sourceThrough)
                || sourceThrough < sourceFrom || (sourceThrough - sourceFrom).TotalDays > 366
                || !evidence.DateWindowVerified || from.Date > through.Date || from.Date < sourceFrom
                || through.Date > sourceThrough)
                return refuse("The checked native date window does not cover the requested dates.");
            TimeZoneInfo tz;
            // Any lookup failure, including a null or unknown id, becomes a refusal instead of an
            // exception.
            try { tz = TimeZoneInfo.FindSystemTimeZoneById(zone); }
            catch { return refuse("The requested timezone is unavailable."); }
            // The recorded and verified zones must both equal the requested zone, and the zone
            // proof must not postdate the list observation by more than a second.
            if (evidence.TimeZoneId != zone || evidence.VerifiedTimeZoneId != zone
                || !new[] { "platform-labelled-zone", "platform-local-clock-calibration" }.Contains(evidence.TimeZoneEvidence)
                || !Fresh(evidence.TimeZoneObservedUtc, now)
                || evidence.TimeZoneObservedUtc > evidence.ObservedUtc.AddSeconds(1))
                return refuse("Verify the native scheduling timezone before converting or changing its times.");
            if (!evidence.FiltersVerified || !evidence.AllPostTypes || !evidence.BothPlatforms
                || !evidence.ScheduledOnly || !evidence.SearchEmpty)
                return refuse("Clear search and verify all scheduled-post filters for both Meta accounts.");
            if (!evidence.TraversalComplete || evidence.StablePasses < 2 || !evidence.StartedAtTop
                || !evidence.ReachedBottom || !evidence.PaginationExhausted)
                return refuse("The native scheduled list has not been completely traversed twice.");
            // The candidate count must stay strictly below the limit: with a limit of 50, 49 rows
            // pass and 50 are refused, since a full page may hide more rows. Records must then
            // match the count exactly.
            if (!evidence.RecordLimitVerified || evidence.RecordLimit < 1 || evidence.RecordLimit > 2000
                || evidence.CandidateCount < 0 || evidence.CandidateCount >= evidence.RecordLimit
                || evidence.Records == null || evidence.Records.Count != evidence.CandidateCount
                || evidence.HasUnidentifiedRows)
                return refuse("The native result limit or exact row inventory remains incomplete.");

            // Complete is set up front; any later refusal discards this object and returns a fresh
            // refused one.
            var result = new MetaNativeScheduleAssessment { Complete = true, ObservedUtc = evidence.ObservedUtc };
            // Keys are Platform:NativePostId, so a repeated post on one platform refuses the whole
            // assessment.
            var seen = new HashSet<string>();
            foreach (var record in evidence.Records)
            {
                // AccountId must equal the Page id for Facebook rows and the Instagram id
                // otherwise; a single bad record refuses everything rather than being skipped.
                if (record == null || !new[] { "Facebook", "Instagram" }.Contains(record.Platform)
                    || record.AccountId != (record.Platform == "Facebook" ? page : instagram)
                    || !Regex.IsMatch(record.NativePostId ?? "", "^[0-9]{10,30}$")
                    || !seen.Add(record.Platform + ":" + record.NativePostId)
                    || string.IsNullOrWhiteSpace(record.Caption) || record.Caption.Length > 10000
                    || string.IsNullOrWhiteSpace(record.ObservedDateText)
                    || record.ObservedDateText.Length > 500
                    || record.ScheduledUtc == null || record.ScheduledUtc.Value.Kind != DateTimeKind.Utc
                    || !Fresh(record.ObservedUtc, now) || record.ObservedUtc > evidence.ObservedUtc.AddSeconds(1))
                    return refuse("A native scheduled copy lacks exact identity, unchanged caption or verified UTC time.");
                // The day is taken in the requested zone, not UTC: 23:30 UTC falls on the next day
                // in a zone two hours ahead.
                var posted = TimeZoneInfo.ConvertTimeFromUtc(record.ScheduledUtc.Value, tz).Date;
                // Outside the verified source window is a refusal, while 151 only skips rows
                // outside the narrower requested range.
                if (posted < sourceFrom || posted > sourceThrough)
                    return refuse("A native scheduled copy is outside the verified date window.");
                if (posted < from.Date || posted > through.Date) continue;
                // The observation key adds the account id to the platform and post id.
                result.Items.Add(new WorkspaceScheduleItem
                {
                    WorkspaceId = workspace,
                    Platform = record.Platform,
                    AccountId = record.AccountId,
                    RemoteId = record.NativePostId,
                    ObservationKey = record.Platform + ":" + record.AccountId + ":" + record.NativePostId,
                    Title = record.Caption,
                    ObservedDateText = record.ObservedDateText,
                    SourceIdentityKind = "platform-id",
                    Status = "Scheduled",
                    ScheduledUtc = record.ScheduledUtc,
                    Provenance = "native-bounded-queue",
                    ObservedUtc = record.ObservedUtc,
                    Partial = false,
                    Verified = true
                });
            }
            return result;
        }

        public static MetaNativeScheduleEnvelope Load(string workspace, string page, string instagram)
        {
            return repository.Load(workspace, page, instagram);
        }

        public static void Save(MetaNativeScheduleEnvelope evidence)
        {
            repository.Save(evidence);
        }

        /// <summary>
        /// Load, change and save run as one step under the repository's locks.
        /// </summary>
        public static bool TryMergeReviewedFormDate(string workspace, string page, string instagram,
            IDictionary<string, object> review, DateTime now)
        {
            return repository.TryMergeReviewedFormDate(workspace, page, instagram, review, now);
        }
    }

    /// <summary>
    /// One file per binding under root, named by hash and encrypted for the current Windows user.
    /// </summary>
    public sealed class MetaNativeScheduleEvidenceRepository
    {
        /// <summary>
        /// Serializes threads in this process; the named mutex in Save and TryMergeReviewedFormDate
        /// coordinates processes in the same logon session.
        /// </summary>
        private readonly object gate = new object();
        private readonly string root;
        public MetaNativeScheduleEvidenceRepository(string directory)
        {
            root = Path.GetFullPath(directory);
        }
        /// <summary>
        /// The 4 MiB JSON limit matches the file size caps in Load and Save.
        /// </summary>
        private static JavaScriptSerializer Json()
        { return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }; }
        /// <summary>
        /// Serializing the three ids as a JSON array gives distinct triples distinct keys, because
        /// quotes and separators inside ids are escaped. Throws on any invalid binding.
        /// </summary>
        private static string Key(string workspace, string page, string instagram)
        {
            if (!MetaNativeScheduleEvidence.ValidBinding(workspace, page, instagram))
                throw new ArgumentException("Exact workspace, Page and Instagram identities are required.");
            return Json().Serialize(new[] { workspace, page, instagram });
        }
        /// <summary>
        /// Ties the ciphertext to its binding, so a file copied under another binding's name fails
        /// to decrypt.
        /// </summary>
        private static byte[] Entropy(string key)
        {
            return Encoding.UTF8.GetBytes("Midnight|MetaNativeScheduleEvidence|v1|" + key);
        }
        /// <summary>
        /// Filename is the 64 uppercase hex characters of SHA-256(key) plus ".vault", so no id text
        /// appears on disk names.
        /// </summary>
        private string PathFor(string key)
        {
            using (var sha = SHA256.Create())
                return Path.Combine(root, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key)))
                    .Replace("-", "") + ".vault");
        }
        public MetaNativeScheduleEnvelope Load(string workspace, string page, string instagram)
        {
            lock (gate)
            {
                string key = Key(workspace, page, instagram), path = PathFor(key);
                // A missing file yields null, which Assess refuses as an unbound envelope.
                if (!File.Exists(path)) return null;
                try
                {
                    var bytes = File.ReadAllBytes(path);
                    // Checked before decryption so an oversized file is rejected without
                    // processing.
                    if (bytes.Length > 4 * 1024 * 1024) throw new InvalidDataException();
                    // CurrentUser scope means only the same Windows user can decrypt the file.
                    var decoded = ProtectedData.Unprotect(bytes, Entropy(key), DataProtectionScope.CurrentUser);
                    var result = Json().Deserialize<MetaNativeScheduleEnvelope>(Encoding.UTF8.GetString(decoded));
                    // The decrypted ids must match the request, in addition to the filename and
                    // entropy binding.
                    if (result == null || result.WorkspaceId != workspace || result.PageId != page
                        || result.InstagramId != instagram) throw new InvalidDataException();
                    return result;
                }
                catch
                {
                    // Every failure, including decryption and JSON errors, surfaces as this one
                    // exception; the file is left in place.
                    throw new InvalidOperationException("The native Meta proof could not be read. Existing evidence was preserved; correction remains blocked.");
                }
            }
        }
        /// <summary>
        /// Returns false without writing when the reviewed date is not applied.
        /// </summary>
        public bool TryMergeReviewedFormDate(string workspace, string page, string instagram,
            IDictionary<string, object> review, DateTime now)
        {
            string key = Key(workspace, page, instagram);
            // Named from the file hash so each binding gets its own cross-process lock.
            using (var lockObject = new Mutex(false, "Local\\MidnightMetaEvidence-" +
                Path.GetFileNameWithoutExtension(PathFor(key))))
            {
                bool owned = false;
                try
                {
                    // Waits up to ten seconds; a mutex abandoned by a dead holder is treated as
                    // acquired.
                    try { owned = lockObject.WaitOne(10000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned)
                        throw new IOException("Another native Meta scan is saving evidence. Retry shortly.");
                    lock (gate)
                    {
                        var current = Load(workspace, page, instagram);
                        if (!MetaNativeScheduleImport.TryApplyReviewedFormDate(current, workspace,
                                page, instagram, review, now)) return false;
                        // Save takes the same named mutex again; Windows mutexes are recursive for
                        // the owning thread, so this does not deadlock.
                        Save(current);
                        return true;
                    }
                }
                finally { if (owned) lockObject.ReleaseMutex(); }
            }
        }
        public void Save(MetaNativeScheduleEnvelope evidence)
        {
            if (evidence == null) throw new ArgumentNullException("evidence");
            string key = Key(evidence.WorkspaceId, evidence.PageId, evidence.InstagramId);
            // ObservedUtc must be UTC and at most one minute ahead of the clock; more than 2000
            // records is refused.
            if (evidence.ObservedUtc.Kind != DateTimeKind.Utc || evidence.ObservedUtc > DateTime.UtcNow.AddMinutes(1)
                || evidence.Records == null || evidence.Records.Count > 2000)
                throw new ArgumentException("The native Meta observation is malformed.");
            // Stores and compares this exact text; evidence is replaced by a copy rebuilt from it,
            // so the ids used below come from what is written.
            string value = Json().Serialize(evidence);
            evidence = Json().Deserialize<MetaNativeScheduleEnvelope>(value);
            using (var lockObject = new Mutex(false, "Local\\MidnightMetaEvidence-" +
                Path.GetFileNameWithoutExtension(PathFor(key))))
            {
                bool owned = false;
                try
                {
                    try { owned = lockObject.WaitOne(10000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned)
                        throw new IOException("Another native Meta scan is saving evidence. Retry shortly.");
                    lock (gate)
                    {
                        var current = Load(evidence.WorkspaceId, evidence.PageId, evidence.InstagramId);
                        // An older stored observation is replaced. An equal timestamp is accepted
                        // only when the stored text is identical, and a newer stored one always
                        // blocks the write.
                        if (current != null && (current.ObservedUtc > evidence.ObservedUtc || (current.ObservedUtc
                            == evidence.ObservedUtc && Json().Serialize(current) != value)))
                            throw new InvalidOperationException("An older or conflicting Meta observation cannot replace newer evidence.");
                        Directory.CreateDirectory(root);
                        string path = PathFor(key), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        var encoded = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy(key),
                            DataProtectionScope.CurrentUser);
                        // Capped so Load will later accept the file.
                        if (encoded.Length > 4 * 1024 * 1024)
                            throw new ArgumentException("The native Meta observation is too large to store.");
                        try
                        {
                            // CreateNew on a unique temp name never overwrites; Flush(true)
                            // reaches the disk before the swap.
                            using (var stream = new FileStream(temp, FileMode.CreateNew,
                                FileAccess.Write, FileShare.None))
                            { stream.Write(encoded, 0, encoded.Length); stream.Flush(true); }
                            // Replace keeps the previous file as .bak; the first save is a plain
                            // move.
                            if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
                            else File.Move(temp, path);
                        }
                        finally { if (File.Exists(temp)) File.Delete(temp); }
                    }
                }
                finally { if (owned) lockObject.ReleaseMutex(); }
            }
        }
    }

    public sealed class MetaNativeScheduleImportResult
    {
        public List<NativeScheduleBatch> Batches { get; set; }
        public MetaNativeScheduleEnvelope Evidence { get; set; }
        public int ExactIdentities { get; set; }
        public int UnidentifiedRows { get; set; }
        public MetaNativeScheduleImportResult() { }
    }
}
