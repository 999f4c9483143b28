/*
 * Defines the analytics data shapes and keeps a per-workspace history of account observations on
 * disk. AnalyticsHistoryStore.Record starts from the list that Read returns and appends the
 * sources not yet recorded. It then writes the whole list back as JSON and returns it. Read loads
 * that file and keeps only the rows stamped with the requested workspace. Both take one
 * per-instance lock, and Record calls Read while holding it, which works because Monitor locks are
 * reentrant.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Linq;

namespace SolleRia {
    public class AnalyticsSourceData { public bool StudioOnly { get; set; } public string Platform { get; set; } public string AccountId { get; set; } public string AccountName { get; set; } public DateTime ObservedUtc { get; set; } public long? Views { get; set; } public long? Followers { get; set; } public long? Likes { get; set; } public long? Comments { get; set; } public string Status { get; set; } public bool Connected { get; set; } public bool Complete { get; set; } public string WorkspaceId { get; set; }
        /// <summary>
        /// The recorded history of this source's account, filled when the dashboard result is
        /// assembled. It is never stored with an observation.
        /// </summary>
        [ScriptIgnore] public List<AnalyticsObservation> Observed { get { return observed ?? (observed = new List<AnalyticsObservation>()); } set { observed = value; } }
        /// <summary>
        /// Backing field for Observed; the getter replaces null with a new empty list, so Observed
        /// never returns null.
        /// </summary>
        List<AnalyticsObservation> observed;
        // Lifetime totals observed on this computer for a connected account.
        [ScriptIgnore] public bool ObservedTotals { get { return Connected && Views.HasValue; } } }
    /// <summary>
    /// Record fills an observation from a source and stamps it with the workspace it was recorded
    /// under.
    /// </summary>
    public sealed class AnalyticsObservation : AnalyticsSourceData {
        // Views were observed together with the sibling metrics likes and comments.
        [ScriptIgnore] public bool Tracked { get { return Likes.HasValue && Comments.HasValue; } }
    }
    /// <summary>
    /// AsStale returns a shallow MemberwiseClone with IsStale set and leaves the original
    /// unchanged; every member is a value type or a string, so the copy shares nothing mutable.
    /// </summary>
    public sealed class AnalyticsDailyPoint { public bool IsStale { get; set; } internal AnalyticsDailyPoint AsStale() { var d = (AnalyticsDailyPoint)MemberwiseClone(); d.IsStale = true; return d; } public string Platform { get; set; } public string AccountId { get; set; } public DateTime Date { get; set; } public long Views { get; set; } public long? Likes { get; set; } public long? Comments { get; set; } public long? NewFollowers { get; set; } }
    public sealed class AnalyticsBreakdown { public string Platform { get; set; } public string Label { get; set; } public double Value { get; set; } public string Unit { get; set; } }
    /// <summary>
    /// The constructor starts every list empty and sets a default ReportStatus, so a dashboard
    /// built without a report still has empty lists and that message.
    /// </summary>
    public sealed class AnalyticsDashboardData { public List<StudioAnalyticsSummary> Studio { get; set; } public string WorkspaceId { get; set; } public List<AnalyticsSourceData> Sources { get; set; } public List<AnalyticsObservation> History { get; set; } public List<AnalyticsDailyPoint> Daily { get; set; } public List<AnalyticsBreakdown> Regions { get; set; } public List<AnalyticsBreakdown> Audience { get; set; } public string ReportStatus { get; set; } public DateTime ReportReceivedUtc { get; set; } public AnalyticsDashboardData() { Studio = new List<StudioAnalyticsSummary>(); Sources = new List<AnalyticsSourceData>(); History = new List<AnalyticsObservation>(); Daily = new List<AnalyticsDailyPoint>(); Regions = new List<AnalyticsBreakdown>(); Audience = new List<AnalyticsBreakdown>(); ReportStatus = "Historical reports have not been read. Observed totals start when Midnight first records them."; } }
    public sealed class StudioAnalyticsSummary { public string Platform; public string Account; public int Published; public int ViewPosts; public int LikePosts; public int CommentPosts; public long Views; public long Likes; public long Comments; public DateTime ObservedUtc; }
    /// <summary>
    /// Daily, Regions and Audience each have their own success flag; the constructor starts all
    /// three lists empty.
    /// </summary>
    public sealed class AnalyticsReportData { public string AccountId { get; set; } public DateTime ReceivedUtc { get; set; } public DateTime StartDate { get; set; } public DateTime EndDate { get; set; } public bool DailyReadSucceeded { get; set; } public bool RegionsReadSucceeded { get; set; } public bool AudienceReadSucceeded { get; set; } public string Status { get; set; } public List<AnalyticsDailyPoint> Daily { get; set; } public List<AnalyticsBreakdown> Regions { get; set; } public List<AnalyticsBreakdown> Audience { get; set; } public AnalyticsReportData() { Daily = new List<AnalyticsDailyPoint>(); Regions = new List<AnalyticsBreakdown>(); Audience = new List<AnalyticsBreakdown>(); } }
    public sealed class AnalyticsHistoryStore {
        /// <summary>
        /// root is fixed to a full path at construction; gate only excludes calls on this instance,
        /// so two stores over the same directory do not block each other.
        /// </summary>
        readonly string root; readonly object gate = new object();
        public AnalyticsHistoryStore(string directory) { root = Path.GetFullPath(directory); }
        string FileFor(string workspace) {
            if (string.IsNullOrWhiteSpace(workspace)) throw new ArgumentException("Workspace is required.");
            // The file name is the uppercase hex SHA-256 of the workspace's UTF-8 bytes (64
            // characters plus .json), so any workspace text maps to a valid name directly inside
            // root.
            using (var sha = SHA256.Create()) return Path.Combine(root, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(workspace))).Replace("-", "") + ".json");
        }
        /// <summary>
        /// Adds one observation per source that carries an account and an observation time, and
        /// returns the workspace's whole history. A source already recorded at the same time is
        /// not added again, so reloading the same cached snapshot adds no points.
        /// </summary>
        public List<AnalyticsObservation> Record(string workspace, List<AnalyticsSourceData> sources) {
            lock (gate) {
                List<AnalyticsObservation> rows = Read(workspace);
                // Sources with no account or a default ObservedUtc are skipped; a null sources
                // list throws here.
                foreach (AnalyticsSourceData s in sources.Where(s => !string.IsNullOrEmpty(s.AccountId) && s.ObservedUtc != default(DateTime))) {
                    // The duplicate check matches platform, account and time against all rows,
                    // including rows added earlier in this loop, so two identical sources in one
                    // call add one row.
                    if (rows.Any(p => p.Platform == s.Platform && p.AccountId == s.AccountId && p.ObservedUtc == s.ObservedUtc)) continue;
                    // Observed is not copied, so stored rows never carry nested history.
                    rows.Add(new AnalyticsObservation { WorkspaceId = workspace, Platform = s.Platform, AccountId = s.AccountId, AccountName = s.AccountName, ObservedUtc = s.ObservedUtc, Views = s.Views, Followers = s.Followers, Likes = s.Likes, Comments = s.Comments, Status = s.Status, Connected = s.Connected, StudioOnly = s.StudioOnly, Complete = s.Complete });
                }
                // A new GUID in the temp name keeps this write from reusing a temp file left by an
                // earlier failed write.
                string f = FileFor(workspace), temp = f + "." + Guid.NewGuid().ToString("N") + ".tmp";
                Directory.CreateDirectory(root);
                // The whole history is written to a temp file and swapped in, so a reader never
                // sees a half-written file.
                try { File.WriteAllText(temp, new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.Serialize(rows)); if (File.Exists(f)) File.Replace(temp, f, null); else File.Move(temp, f); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                // Returns the full history, old rows included, not only the rows added by this
                // call.
                return rows;
            }
        }
        public List<AnalyticsObservation> Read(string workspace) {
            // A missing file gives an empty list; rows whose WorkspaceId differs from the
            // requested workspace are dropped. JSON longer than the 64 MiB MaxJsonLength makes
            // deserialization throw.
            lock (gate) { var f = FileFor(workspace); if (!File.Exists(f)) return new List<AnalyticsObservation>(); return (new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.Deserialize<List<AnalyticsObservation>>(File.ReadAllText(f)) ?? new List<AnalyticsObservation>()).Where(p => p.WorkspaceId == workspace).ToList(); }
        }
    }
    /// <summary>
    /// Materializes the sequence and returns its last count items: with 10 rows and count 3 it
    /// skips 7; a count of 10 or more skips 0; a negative count skips more than the list holds and
    /// returns nothing.
    /// </summary>
    internal static class AnalyticsEnumerable { public static IEnumerable<T> TakeLastCompatible<T>(this IEnumerable<T> rows, int count) { var list = rows.ToList(); return list.Skip(Math.Max(0, list.Count - count)); } }
}
