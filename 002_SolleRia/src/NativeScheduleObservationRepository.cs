/*
 * Stores one encrypted JSON batch of native schedule observations per workspace, platform and
 * account, plus an encrypted list of account names for each workspace and platform that LoadAll
 * uses to enumerate them. Each batch file is named by the SHA-256 of a serialized key and
 * protected with Windows DPAPI for the current user, using entropy tied to that key. Save
 * validates the batch, reloads the stored batch under a lock and refuses older observations. For
 * incomplete batches it carries forward stored rows that were not seen again, then writes through
 * a temp file and File.Replace. NativeScheduleObservations wraps a single shared repository and
 * turns a batch into reservations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>
    /// Durable, per-account schedule cache written from current platform/browser responses.
    /// Existing data is preserved unless the accepted coverage rules permit change.
    /// </summary>
    public sealed class NativeScheduleObservationRepository
    {
        /// <summary>
        /// Serializes loads, saves, reconciles and forgets within this instance; Save and
        /// ReconcileFacebook call Load and Save while already holding it, which works because a C#
        /// lock is reentrant on the same thread.
        /// </summary>
        private readonly object gate = new object();
        private readonly string root;

        /// <summary>
        /// Resolved to an absolute path once, against the working directory at construction, so
        /// every later path derives from the same folder.
        /// </summary>
        public NativeScheduleObservationRepository(string directory) { root = Path.GetFullPath(directory); }

        static void Text(string s, int max, bool required)
        {
            // Since && binds tighter than ||, this throws when a required value is null or
            // whitespace, or when a non-null value is longer than max or has any control
            // character; a null optional value passes.
            if (required && string.IsNullOrWhiteSpace(s) || s != null && (s.Length > max || s.Any(char.IsControl)))
                throw new ArgumentException("Native schedule observation contains invalid text.");
        }
        /// <summary>
        /// Validates the three parts and returns them as a JSON array such as ["w","YouTube","a"],
        /// so a separator inside one part cannot make two different triples produce the same key.
        /// </summary>
        static string Key(string workspace, string platform, string account)
        {
            Text(workspace, 128, true); Text(account, 128, true);
            // The platform must match one of these four names exactly, case included.
            if (!new[] { "YouTube", "Facebook", "Instagram", "TikTok" }.Contains(platform))
                throw new ArgumentException("Unsupported schedule platform.");
            return new JavaScriptSerializer().Serialize(new[] { workspace, platform, account });
        }
        static string Hash(string value)
        {
            // Produces 64 uppercase hex characters; BitConverter yields "AB-CD-..." and the dashes
            // are stripped.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }
        string PathFor(string key) { return Path.Combine(root, Hash(key) + ".vault"); }
        /// <summary>
        /// Binds each ciphertext to its key, so a vault file renamed to another account's hash
        /// fails to unprotect.
        /// </summary>
        static byte[] Entropy(string key) { return Encoding.UTF8.GetBytes("M&M|NativeScheduleObservations|" + key); }

        public static string IdentityKey(NativeScheduledItem item)
        {
            // The prefixes keep the two namespaces apart: RemoteId "123" gives "remote:123", while
            // an empty RemoteId with ObservationKey "k" gives "observation:k".
            return string.IsNullOrWhiteSpace(item.RemoteId) ? "observation:" + item.ObservationKey : "remote:" + item.RemoteId;
        }

        static string NormalizedScheduleText(string value)
        {
            // Collapses every whitespace run to one space and trims, so "Jun  3\n" and "Jun 3"
            // compare equal; null becomes "".
            return System.Text.RegularExpressions.Regex.Replace(value ?? "", @"\s+", " ").Trim();
        }

        static void Time(DateTime value)
        {
            // Accepts only UTC values from five years ago up to five minutes past the local clock.
            if (value.Kind != DateTimeKind.Utc || value < DateTime.UtcNow.AddYears(-5) || value > DateTime.UtcNow.AddMinutes(5))
                throw new ArgumentException("Observation time must be UTC and credible.");
        }
        /// <summary>
        /// Throws ArgumentException at the first broken rule; it runs before Save, after every Load
        /// and inside Project, so stored and projected batches obey the same rules.
        /// </summary>
        internal static void Validate(NativeScheduleBatch batch)
        {
            if (batch == null) throw new ArgumentNullException("batch");
            // Called only for its validation; the key itself is discarded.
            Key(batch.WorkspaceId, batch.Platform, batch.AccountId);
            Text(batch.AccountName, 300, false); Time(batch.ObservedUtc);
            if (batch.Provenance != "platform-api" && batch.Provenance != "browser-visible")
                throw new ArgumentException("Specify actual platform API or visible-browser provenance.");
            if (batch.Provenance == "browser-visible" && batch.Complete)
                throw new ArgumentException("Visible browser rows cannot claim complete schedule coverage.");
            if (batch.CoverageReasons != null)
            {
                if (batch.CoverageReasons.Count > 100) throw new ArgumentException("Too many coverage diagnostics.");
                foreach (var reason in batch.CoverageReasons) Text(reason, 1000, true);
            }
            // An empty item list passes; null or more than 2000 items fails.
            if (batch.Items == null || batch.Items.Count > 2000)
                throw new ArgumentException("Native schedule observation exceeds its record limit.");
            var ids = new HashSet<string>();
            foreach (var item in batch.Items)
            {
                if (item == null) throw new ArgumentException("Missing schedule item.");
                Text(item.RemoteId, 200, false); Text(item.ObservationKey, 300, false);
                if (string.IsNullOrWhiteSpace(item.RemoteId) && string.IsNullOrWhiteSpace(item.ObservationKey))
                    throw new ArgumentException("A platform ID or explicit browser observation key is required.");
                // A row with a RemoteId may leave SourceIdentityKind null or set it to
                // "platform-id"; a row without one must say "browser-observation".
                if (!string.IsNullOrEmpty(item.RemoteId) && item.SourceIdentityKind != null &&
                    item.SourceIdentityKind != "platform-id")
                    throw new ArgumentException("Only a real platform ID may use platform identity.");
                if (string.IsNullOrEmpty(item.RemoteId) && item.SourceIdentityKind != "browser-observation")
                    throw new ArgumentException("Missing platform IDs must be labeled browser-observation.");
                Text(item.Title, 1000, false); Text(item.ObservedDateText, 500, false);
                // Uniqueness is by IdentityKey, so two rows sharing a RemoteId fail even when
                // their observation keys differ.
                if (!ids.Add(IdentityKey(item))) throw new ArgumentException("Duplicate platform schedule identifiers.");
                if (!new[] { "Scheduled", "Published", "Cancelled", "Unknown" }.Contains(item.Status))
                    throw new ArgumentException("Specify a truthful native schedule status.");
                // Rows carried forward keep their original observation time, which can age past
                // five years while stored; here only the UTC kind is required of an item time.
                if (item.ObservedUtc.Kind != DateTimeKind.Utc)
                    throw new ArgumentException("Observation time must be UTC and credible.");
                // One second of slack is allowed past the batch time.
                if (item.ObservedUtc > batch.ObservedUtc.AddSeconds(1))
                    throw new ArgumentException("Item observation cannot be newer than its batch.");
                // A complete batch claims full coverage, so every item, not just the batch, must
                // carry API provenance.
                if (batch.Complete && item.Provenance != "platform-api")
                    throw new ArgumentException("Complete native cache requires API provenance for every item.");
                if (item.Provenance != "platform-api" && item.Provenance != "browser-visible")
                    throw new ArgumentException("Item provenance is required.");
                if (item.ScheduledUtc.HasValue && item.ScheduledUtc.Value.Kind != DateTimeKind.Utc)
                    throw new ArgumentException("Exact schedule timestamps must be UTC; never infer a time from a date-only label.");
            }
        }
        /// <summary>
        /// Reuses the vault naming scheme with the reserved account name "account-index" and a
        /// ".index" suffix, so it never equals an account's ".vault" path.
        /// </summary>
        string IndexPath(string workspace, string platform)
        { return PathFor(Key(workspace, platform, "account-index")) + ".index"; }
        byte[] IndexEntropy(string workspace, string platform)
        {
            return Encoding.UTF8.GetBytes("M&M|NativeScheduleAccountIndex|" +
                Key(workspace, platform, "account-index"));
        }
        /// <summary>
        /// Returns an empty list when no index exists; any read, decrypt or parse failure, a null
        /// list, more than 100 names, duplicates or an invalid name becomes one
        /// InvalidOperationException, and no file is touched.
        /// </summary>
        List<string> Accounts(string workspace, string platform)
        {
            string path = IndexPath(workspace, platform);
            if (!File.Exists(path)) return new List<string>();
            try
            {
                byte[] protectedBytes = File.ReadAllBytes(path);
                string json = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    protectedBytes, IndexEntropy(workspace, platform),
                    DataProtectionScope.CurrentUser));
                var accounts = new JavaScriptSerializer().Deserialize<List<string>>(json);
                if (accounts == null || accounts.Count > 100 || accounts.Distinct().Count() != accounts.Count)
                    throw new Exception();
                foreach (string account in accounts) Key(workspace, platform, account);
                return accounts;
            }
            catch
            {
                throw new InvalidOperationException("Native schedule account index cannot be read; existing files preserved.");
            }
        }
        void SaveAccounts(string workspace, string platform, List<string> accounts)
        {
            if (accounts.Count > 100) throw new InvalidOperationException("Too many observed native accounts.");
            string path = IndexPath(workspace, platform);
            // A unique temp name keeps concurrent writers apart; File.Replace keeps the previous
            // index as ".bak", and the finally block removes the temp file if the swap did not
            // happen.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var json = new JavaScriptSerializer().Serialize(accounts);
            byte[] protectedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), IndexEntropy(workspace, platform),
                DataProtectionScope.CurrentUser);
            try
            {
                File.WriteAllBytes(temp, protectedBytes);
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Loads accounts in index order and skips those whose vault file is absent; one unreadable
        /// vault makes the whole call throw.
        /// </summary>
        public List<NativeScheduleBatch> LoadAll(string workspace, string platform)
        {
            lock (gate)
            {
                var accounts = Accounts(workspace, platform);
                return accounts.Select(account => Load(workspace, platform, account))
                    .Where(batch => batch != null).ToList();
            }
        }

        public NativeScheduleBatch Load(string workspace, string platform, string account)
        {
            lock (gate)
            {
                string key = Key(workspace, platform, account), path = PathFor(key);
                if (!File.Exists(path)) return null;
                // Every failure here, including a decrypt error, a validation error or an identity
                // mismatch, surfaces as one InvalidOperationException and the file stays in place.
                try
                {
                    string json = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(key), DataProtectionScope.CurrentUser));
                    var batch = new JavaScriptSerializer { MaxJsonLength = 16777216 }.Deserialize<NativeScheduleBatch>(json);
                    Validate(batch);
                    // A vault that decrypts and validates but names a different workspace,
                    // platform or account is still rejected.
                    if (batch.WorkspaceId != workspace || batch.Platform != platform || batch.AccountId != account) throw new Exception();
                    return batch;
                }
                catch { throw new InvalidOperationException("Native schedule cache cannot be read. Existing records were preserved."); }
            }
        }

        public void Save(NativeScheduleBatch batch)
        {
            Validate(batch);
            // Only incoming items get the five-year window; rows carried forward below are added
            // after this check and keep their original times.
            foreach (var item in batch.Items) Time(item.ObservedUtc);
            string key = Key(batch.WorkspaceId, batch.Platform, batch.AccountId);
            // Round-trip a detached copy before persistence: an invalid candidate may not
            // contaminate the current in-memory cache state.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 };
            // The merge below edits only this copy, so the caller's batch object is left as passed
            // in.
            NativeScheduleBatch candidate = serializer.Deserialize<NativeScheduleBatch>(
                serializer.Serialize(batch));
            lock (gate)
            {
                // An unreadable stored vault throws here, so a corrupt file blocks the save rather
                // than being overwritten.
                var current = Load(batch.WorkspaceId, batch.Platform, batch.AccountId);
                // Equal timestamps are allowed, so resaving the same observation succeeds.
                if (current != null && batch.ObservedUtc < current.ObservedUtc)
                    throw new InvalidOperationException("An older observation cannot overwrite newer schedule evidence.");
                // A complete batch replaces the stored items outright; only an incomplete one
                // merges with them.
                if (current != null && !batch.Complete)
                {
                    for (int i = 0; i < candidate.Items.Count; i++)
                    {
                        var incoming = candidate.Items[i];
                        var previous = current.Items.FirstOrDefault(item => IdentityKey(item) == IdentityKey(incoming));
                        // Example: stored row Scheduled at 14:00 UTC with text "Jun 3", incoming
                        // row Scheduled with no exact time and text "Jun  3"; the texts normalize
                        // equal, so the stored row is kept.
                        if (previous != null && previous.Status == "Scheduled" && incoming.Status == "Scheduled" && previous.ScheduledUtc.HasValue &&
                            !incoming.ScheduledUtc.HasValue && !string.IsNullOrWhiteSpace(previous.ObservedDateText) &&
                            NormalizedScheduleText(previous.ObservedDateText) == NormalizedScheduleText(incoming.ObservedDateText))
                        {
                            // A date-only label is a weaker observation of the
                            // same row; retain the exact timestamp.
                            previous.MissingFromLatestQueue = false;
                            // The whole stored row is kept, including its earlier ObservedUtc and
                            // title, not just its timestamp.
                            candidate.Items[i] = previous;
                        }
                    }
                    var ids = new HashSet<string>(candidate.Items.Select(IdentityKey));
                    // Observation keys from all incoming rows, including rows identified by
                    // RemoteId.
                    var observations = new HashSet<string>(candidate.Items.Where(i => !string.IsNullOrEmpty(i.ObservationKey))
                        .Select(i => i.ObservationKey));
                    // Stored rows with a RemoteId are carried forward whenever their identity is
                    // absent; a browser-only row is also dropped when any incoming row reuses its
                    // ObservationKey, for example stored "observation:k" against incoming
                    // "remote:9" with key k.
                    var missing = current.Items.Where(i => !ids.Contains(IdentityKey(i)) &&
                        (!string.IsNullOrEmpty(i.RemoteId) || !observations.Contains(i.ObservationKey))).ToList();
                    // Only after a flagged TikTok queue scan are carried Scheduled rows marked
                    // missing; they stay stored but Project leaves them out of reservations.
                    if (batch.Platform == "TikTok" && batch.ScannedTikTokQueue)
                        foreach (var item in missing.Where(i => i.Status == "Scheduled"))
                            item.MissingFromLatestQueue = true;
                    candidate.Items.AddRange(missing);
                    // Checked again because carrying rows forward can push a list of 2000 or fewer
                    // past the limit.
                    if (candidate.Items.Count > 2000)
                        throw new InvalidOperationException("Merged native schedule cache exceeds its safety limit. Review old observations first.");
                }
                Directory.CreateDirectory(root);
                string path = PathFor(key);
                var json = new JavaScriptSerializer { MaxJsonLength = 16777216 }.Serialize(candidate);
                byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy(key), DataProtectionScope.CurrentUser);
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // CreateNew fails rather than reuse an existing temp file, and Flush(true)
                    // pushes the bytes to disk before the swap.
                    using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { stream.Write(protectedBytes, 0, protectedBytes.Length); stream.Flush(true); }
                    if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
                    else File.Move(temp, path);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                // The account index is updated only after the vault is in place, and only when the
                // account is new.
                var accounts = Accounts(batch.WorkspaceId, batch.Platform);
                if (!accounts.Contains(batch.AccountId)) {
                    accounts.Add(batch.AccountId);
                    SaveAccounts(batch.WorkspaceId, batch.Platform, accounts);
                }
            }
        }
        public void ReconcileFacebook(string workspace, string page,
            MetaReadSnapshot snapshot, MetaReadSnapshot previous = null)
        {
            lock (gate)
            {
                var batch = Load(workspace, "Facebook", page);
                // Load may return null, and that null is passed on unchanged; Save runs only when
                // the reconciliation reports true, reacquiring the gate on this thread.
                if (NativeScheduleReconciliation.MarkMissingFacebookSchedules(batch, workspace, snapshot, previous)) Save(batch);
            }
        }
        public void Forget(string workspace, string platform, string account)
        {
            string key = Key(workspace, platform, account);
            // Deletes the vault and its ".bak" copy before removing the account from the index.
            lock (gate) { foreach (var path in new[] { PathFor(key), PathFor(key) + ".bak" }) if (File.Exists(path)) File.Delete(path);
                var accounts = Accounts(workspace, platform);
                if (accounts.Remove(account)) SaveAccounts(workspace, platform, accounts);
            }
        }
    }

    /// <summary>
    /// Static entry point that forwards to one shared repository and adds Project.
    /// </summary>
    public static class NativeScheduleObservations
    {
        static readonly NativeScheduleObservationRepository store = new NativeScheduleObservationRepository(Path.Combine(Store.DataDirectory, "native-schedule-observations"));

        public static List<NativeScheduleBatch> LoadAll(string workspace, string platform)
        {
            return store.LoadAll(workspace, platform);
        }
        public static void ReconcileFacebook(string workspace, string page,
            MetaReadSnapshot snapshot, MetaReadSnapshot previous = null)
        {
            store.ReconcileFacebook(workspace, page, snapshot, previous);
        }
        public static void Save(NativeScheduleBatch batch) { store.Save(batch); }
        public static NativeScheduleBatch Load(string workspace, string platform, string account)
        { return store.Load(workspace, platform, account); }
        public static void Forget(string workspace, string platform, string account) { store.Forget(workspace, platform, account); }

        public static ExternalScheduleSnapshot Project(NativeScheduleBatch batch)
        {
            if (batch == null) return null;
            NativeScheduleObservationRepository.Validate(batch);
            // Complete holds only when the batch is complete, no item is Unknown and every
            // Scheduled item has an exact time.
            return new ExternalScheduleSnapshot {
                WorkspaceId = batch.WorkspaceId, Platform = batch.Platform, ObservedUtc = batch.ObservedUtc,
                Complete = batch.Complete && batch.Items.All(i => i.Status != "Unknown" && (i.Status != "Scheduled" || i.ScheduledUtc.HasValue)),
                Reservations = batch.Items.Where(i => !i.MissingFromLatestQueue && i.Status == "Scheduled" && i.ScheduledUtc.HasValue).Select(i =>
                    new ExternalScheduleReservation { RemoteId = i.RemoteId,
                        ReservationKey = batch.AccountId + "|" + NativeScheduleObservationRepository.IdentityKey(i), Utc = i.ScheduledUtc.Value,
                        Verified = i.ObservedUtc > DateTime.UtcNow.AddHours(-24) }).ToList() };
        }
    }
}
