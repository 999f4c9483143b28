/*
 * Keeps a partial, visible-page snapshot of one YouTube channel per workspace, and turns schedule
 * data into per-platform reservation snapshots. BrowserObservationStore.FromInspection converts a
 * browser inspection dictionary into a BrowserObservation, which
 * BrowserObservationRepository.Validate checks. The static store forwards Save, Load and Forget to
 * one repository under the app data directory. That repository encrypts each observation with
 * DPAPI for the current user, keyed by workspace and platform, and serializes file access in the
 * process through one lock object. ExternalScheduleAudit builds ExternalScheduleSnapshot lists
 * either from the cached YouTube read or by projecting a conformance scan into local-date windows.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public class BrowserObservedVideo
    {
        public string RemoteId { get; set; }
        public string Title { get; set; }
        public string Status { get; set; }
        public string ObservedScheduledDateText { get; set; }
        public string ThumbnailUrl { get; set; }
    }

    public class BrowserObservation
    {
        public string ChannelId { get; set; }
        public string DisplayName { get; set; }
        public DateTime ObservedUtc { get; set; }
        public List<BrowserObservedVideo> Rows { get; set; }
        /// <summary>
        /// Fixed values: every observation is stored as a partial view of the page shown, never as
        /// a full channel listing.
        /// </summary>
        public bool Partial { get { return true; } }
        public string Provenance { get { return "current-visible-page"; } }
    }

    public sealed class BrowserObservationRepository
    {
        private readonly string root;
        private readonly object gate = new object();
        public BrowserObservationRepository(string directory) { root = Path.GetFullPath(directory); }

        /// <summary>
        /// Uppercase hex SHA-256 of the UTF-8 key, giving a fixed-length file name that holds none
        /// of the workspace text.
        /// </summary>
        private static string Hash(string s) { using (SHA256 h = SHA256.Create()) { return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", ""); } }
        private static string Key(string workspace, string platform)
        {
            // Workspace must be non-blank, at most 128 characters and free of control characters.
            // Platform must equal "YouTube" exactly, so "youtube" is rejected. The result, such as
            // "ws1|YouTube", is both hashed for the file name and folded into the DPAPI entropy.
            if (string.IsNullOrWhiteSpace(workspace) || workspace.Length > 128 || workspace.Any(char.IsControl)) throw new ArgumentException("A valid workspace is required.");
            if (platform != "YouTube") throw new ArgumentException("Browser observations currently support YouTube only.");
            return workspace + "|" + platform;
        }
        private string FilePath(string key) { return Path.Combine(root, Hash(key) + ".vault"); }
        /// <summary>
        /// Binding the entropy to the key means a vault file copied under another workspace's file
        /// name fails to unprotect.
        /// </summary>
        private static byte[] Entropy(string key) { return Encoding.UTF8.GetBytes("M&M|BrowserObservation|" + key); }
        private static void Text(string value, int max, bool required)
        {
            // Null passes when the value is not required. Otherwise a length over max, or any
            // control character other than newline, carriage return or tab, rejects the value.
            if ((required && string.IsNullOrWhiteSpace(value)) || (value != null && (value.Length > max || value.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t'))))
                throw new ArgumentException("Browser observation contains invalid or oversized text.");
        }
        internal static void Validate(BrowserObservation value)
        {
            // Channel IDs must be "UC" followed by 22 letters, digits, underscores or hyphens, 24
            // characters in all.
            if (value == null || !Regex.IsMatch(value.ChannelId ?? "", @"^UC[A-Za-z0-9_-]{22}$")) throw new ArgumentException("A valid observed channel ID is required.");
            Text(value.DisplayName, 300, true);
            // ObservedUtc must carry Utc kind and fall between five years ago and five minutes
            // ahead, which allows small clock skew.
            if (value.ObservedUtc.Kind != DateTimeKind.Utc || value.ObservedUtc < DateTime.UtcNow.AddYears(-5) || value.ObservedUtc > DateTime.UtcNow.AddMinutes(5)) throw new ArgumentException("A valid UTC observation time is required.");
            if (value.Rows == null || value.Rows.Count > 100) throw new ArgumentException("Browser observation exceeds the visible page limit.");
            // Tracks IDs already seen, so a repeated video ID on the same page fails the whole
            // observation.
            HashSet<string> seen = new HashSet<string>();
            foreach (BrowserObservedVideo v in value.Rows)
            {
                if (v == null || !Regex.IsMatch(v.RemoteId ?? "", @"^[A-Za-z0-9_-]{11}$") || !seen.Add(v.RemoteId)) throw new ArgumentException("Observed video IDs are invalid or repeated.");
                Text(v.Title, 1000, true); Text(v.Status, 300, false); Text(v.ObservedScheduledDateText, 500, false); Text(v.ThumbnailUrl, 2048, false);
                Uri u;
                if (!string.IsNullOrEmpty(v.ThumbnailUrl) && (!Uri.TryCreate(v.ThumbnailUrl, UriKind.Absolute, out u) || u.Scheme != "https" || u.UserInfo != "" || u.Query != "" || u.Fragment != ""))
                    throw new ArgumentException("Observed thumbnails must use HTTPS without credentials or query data.");
            }
        }
        public void Save(string workspace, string platform, BrowserObservation value)
        {
            // Key and content are checked before any encryption or disk work, so a bad call leaves
            // the files untouched.
            string key = Key(workspace, platform); Validate(value);
            JavaScriptSerializer js = new JavaScriptSerializer(); byte[] plain = Encoding.UTF8.GetBytes(js.Serialize(value));
            byte[] cipher = ProtectedData.Protect(plain, Entropy(key), DataProtectionScope.CurrentUser);
            lock (gate)
            {
                // A unique temp name combined with CreateNew means an existing leftover temp file
                // is never overwritten.
                Directory.CreateDirectory(root); string path = FilePath(key), tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Flush(true) forces the bytes to disk before the swap, so the visible file holds
                // either the old content or the full new content.
                try { using (FileStream f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(cipher, 0, cipher.Length); f.Flush(true); }
                    // File.Replace keeps the previous vault as .bak, which Load falls back to when
                    // the main file cannot be read.
                    if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true); else File.Move(tmp, path); }
                finally { if (File.Exists(tmp)) File.Delete(tmp); }
            }
        }
        public BrowserObservation Load(string workspace, string platform)
        {
            string key = Key(workspace, platform);
            lock (gate)
            {
                string path = FilePath(key);
                // Returns null only when neither the file nor its backup exists. A file that is
                // present but unreadable throws below instead.
                if (!File.Exists(path) && !File.Exists(path + ".bak")) return null;
                foreach (string candidate in new[] { path, path + ".bak" })
                {
                    if (!File.Exists(candidate)) continue;
                    // Any failure to unprotect, parse or validate a candidate is swallowed so that
                    // the backup is tried next. Files are never deleted here.
                    try {
                        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(candidate), Entropy(key), DataProtectionScope.CurrentUser);
                        BrowserObservation value = new JavaScriptSerializer().Deserialize<BrowserObservation>(Encoding.UTF8.GetString(plain));
                        Validate(value);
                        return value;
                    } catch { }
                }
                throw new InvalidOperationException("Saved browser observations cannot be read. Reinspect the channel; existing files were preserved.");
            }
        }
        public void Forget(string workspace, string platform)
        {
            string key = Key(workspace, platform);
            // Removes both the main vault and its backup, skipping any file that is missing.
            lock (gate) foreach (string p in new[] { FilePath(key), FilePath(key) + ".bak" }) if (File.Exists(p)) File.Delete(p);
        }
    }
    public static class BrowserObservationStore
    {
        /// <summary>
        /// One repository is shared by all callers, so its lock covers every save, load and forget
        /// in this process.
        /// </summary>
        private static readonly BrowserObservationRepository store = new BrowserObservationRepository(Path.Combine(global::SolleRia.Store.DataDirectory, "browser-observations"));
        public static void Save(string workspace, string platform, BrowserObservation value) { store.Save(workspace, platform, value); }
        public static BrowserObservation Load(string workspace, string platform) { return store.Load(workspace, platform); }
        public static void Forget(string workspace, string platform) { store.Forget(workspace, platform); }
        /// <summary>
        /// Returns the value only when the key exists and holds a string. Numbers, booleans or
        /// nested objects come back as null.
        /// </summary>
        private static string Field(Dictionary<string, object> data, string name) { object v; return data.TryGetValue(name, out v) && v is string ? (string)v : null; }
        public static BrowserObservation FromInspection(Dictionary<string, object> result)
        {
            object supported, complete, rows;
            DateTime observedUtc;
            // The inspection must report supported true and complete false, and scope
            // "current-visible-page". Its observedUtc must parse with RoundtripKind into Utc kind:
            // ISO text ending in Z does, text with no zone does not. It must also have a rows
            // collection that is not a string.
            if (result == null || !result.TryGetValue("supported", out supported) || !(supported is bool) || !(bool)supported ||
                !result.TryGetValue("complete", out complete) || !(complete is bool) || (bool)complete ||
                Field(result, "scope") != "current-visible-page" || !DateTime.TryParse(Field(result, "observedUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out observedUtc) ||
                observedUtc.Kind != DateTimeKind.Utc || !result.TryGetValue("rows", out rows) || !(rows is IEnumerable) || rows is string)
                throw new ArgumentException("The browser did not provide a valid partial channel observation.");
            BrowserObservation value = new BrowserObservation { ChannelId = Field(result, "channelId"), DisplayName = Field(result, "displayName"), ObservedUtc = observedUtc, Rows = new List<BrowserObservedVideo>() };
            foreach (object item in (IEnumerable)rows)
            {
                // Each row must be a JSON object. A single non-object row rejects the whole
                // inspection.
                Dictionary<string, object> r = item as Dictionary<string, object>; if (r == null) throw new ArgumentException("Invalid observed video row.");
                value.Rows.Add(new BrowserObservedVideo { RemoteId = Field(r, "remoteId"), Title = Field(r, "title"), Status = Field(r, "status"), ObservedScheduledDateText = Field(r, "observedScheduledDateText"), ThumbnailUrl = Field(r, "thumbnailUrl") });
            }
            // Field turns missing or mistyped values into null, so this check catches absent IDs
            // or titles and duplicate rows before the observation is returned.
            BrowserObservationRepository.Validate(value);
            return value;
        }
    }
    public static class ExternalScheduleAudit
    {
        public static List<ExternalScheduleSnapshot> GetYouTubeSnapshots(string workspace)
        {
            YouTubeReadSnapshot read = AccountConnections.GetCachedYouTubeSnapshot(workspace);
            // With no cached identity there is no connected account, so the result is an empty
            // list rather than an empty snapshot.
            if (read.Identity == null) return new List<ExternalScheduleSnapshot>();
            // Only private videos with a publish time count as reserved slots. Videos confirmed as
            // deleted tests are dropped.
            IEnumerable<RemoteVideo> reserved = read.Videos.Where(v => !v.ConfirmedDeletedTest && v.PrivacyStatus == "private" && v.PublishAtUtc.HasValue);
            // A reservation is Verified when the video was reachable on the last sync and has a
            // VerifiedUtc other than DateTime.MinValue.
            return new List<ExternalScheduleSnapshot> { new ExternalScheduleSnapshot { WorkspaceId = workspace, Platform = "YouTube", ObservedUtc = read.Identity.LastSyncUtc,
                Complete = read.Complete, Reservations = reserved.Select(v => new ExternalScheduleReservation { RemoteId = v.Id,
                    Utc = v.PublishAtUtc.Value, Verified = !v.UnavailableOnLastSync && v.VerifiedUtc != DateTime.MinValue }).ToList() } };
        }
        /// <summary>
        /// Reads the scan for the range, looks up the workspace time zone by its stored ID, and
        /// projects at the current UTC time. An unknown zone ID makes FindSystemTimeZoneById throw.
        /// </summary>
        public static List<ExternalScheduleSnapshot> GetSnapshots(AppState state, string workspace, DateTime from, DateTime through)
        {
            ConformanceSnapshot scan = ScheduleConformanceReader.Read(state, workspace, from, through, false, "All platforms", null, false, 0, true);
            TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(workspace).TimeZoneId);
            return Project(workspace, scan, zone, DateTime.UtcNow);
        }
        /// <summary>
        /// Takes now as a parameter so freshness can be evaluated against a fixed clock. Platforms
        /// with no current account and no planning hold are left out entirely.
        /// </summary>
        internal static List<ExternalScheduleSnapshot> Project(string workspace, ConformanceSnapshot scan, TimeZoneInfo zone, DateTime now)
        {
            List<ExternalScheduleSnapshot> snapshots = new List<ExternalScheduleSnapshot>();
            var coverage = scan.Coverage.Where(c => c.WorkspaceId == workspace);
            foreach (var platform in coverage.GroupBy(c => c.Platform))
            {
                // Only coverage rows with a current identity and a non-blank account ID count as
                // accounts. Entries belonging to any other account are ignored below.
                List<ConformanceCoverage> accounts = platform.Where(c => c.IdentityCurrent && !string.IsNullOrWhiteSpace(c.AccountId)).ToList();
                bool held = scan.PlanningHolds.Contains(platform.Key);
                if (accounts.Count == 0 && !held) continue;
                // ObservedUtc is the oldest account observation, or DateTime.MinValue for a held
                // platform with no accounts. Complete needs at least one account, no hold, every
                // account complete and fresh, and no UnplacedTargets finding for this platform.
                ExternalScheduleSnapshot snapshot = new ExternalScheduleSnapshot { WorkspaceId = workspace, Platform = platform.Key,
                    FromLocalDate = scan.From.Date, ThroughLocalDate = scan.Through.Date, ObservedUtc = accounts.Count == 0 ? DateTime.MinValue : accounts.Min(c => c.ObservedUtc),
                    Complete = accounts.Count > 0 && !held && accounts.All(c => c.Complete && Fresh(c.ObservedUtc, now)) &&
                        !scan.Result.Findings.Any(f => f.Platform == platform.Key && f.Kind == "UnplacedTargets") };
                foreach (ConformanceScheduleEntry e in scan.Entries.Where(e => e.WorkspaceId == workspace && e.Platform == platform.Key &&
                    accounts.Any(c => c.AccountId == e.AccountId) && e.Status != "Published" && e.Status != "Cancelled"))
                {
                    // A time without Utc kind cannot be placed on a local date, so the entry is
                    // skipped and the snapshot is marked incomplete.
                    if (e.ScheduledUtc.Kind != DateTimeKind.Utc) { snapshot.Complete = false; continue; }
                    DateTime local = TimeZoneInfo.ConvertTimeFromUtc(e.ScheduledUtc, zone).Date;
                    // Dates are compared in the workspace zone. For example, 23:30 UTC in a zone
                    // at UTC+2 falls on the next local date, and only that date is tested against
                    // From and Through.
                    if (local < scan.From.Date || local > scan.Through.Date) continue;
                    string identity = string.IsNullOrWhiteSpace(e.RemoteId) ? e.ObservationKey : e.RemoteId;
                    if (string.IsNullOrWhiteSpace(identity)) { snapshot.Complete = false; continue; }
                    // Key example: account "a1" with remote ID "v9" gives "a1|remote:v9". With no
                    // remote ID, observation key "k3" gives "a1|observation:k3". The prefixes keep
                    // the two sources from colliding.
                    snapshot.Reservations.Add(new ExternalScheduleReservation { RemoteId = e.RemoteId, ReservationKey = e.AccountId + "|" + (string.IsNullOrWhiteSpace(e.RemoteId) ? "observation:" : "remote:") + identity,
                        Utc = e.ScheduledUtc, Verified = e.Status == "Scheduled" && Fresh(e.ObservedUtc, now) });
                }
                snapshots.Add(snapshot);
            }
            return snapshots;
        }
        /// <summary>
        /// Fresh means Utc kind, newer than 24 hours before now, and less than five minutes after
        /// it. With now at 12:00, a value from 12:01 the day before passes and one from 11:59
        /// fails.
        /// </summary>
        private static bool Fresh(DateTime value, DateTime now) { return value.Kind == DateTimeKind.Utc && value > now.AddHours(-24) && value < now.AddMinutes(5); }
    }
}
