/*
 * Imports, plans and audits video posts held in an AppState, and reads and writes only that state,
 * local files and the log written through Store.Log. Import paths hash each file with SHA-256 and
 * record its length and write time, then hand off to RegisterImport, which treats equal content as
 * the same video and flags same-path or same-base-name files as versions needing review.
 * ValidateNewPlan, AutoFill and Audit share the same rules: times go through ToUtc, instants must
 * sit on five-minute slots, and each platform has a daily cap clamped to 1–2 and counted in the
 * workspace's time zone. Their snapshot overloads also count external platform reservations and
 * require those snapshots to be fresh. AutoFill sends every candidate through ValidateNewPlan, and
 * Audit rewrites post status and error in place as well as returning issue text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public static class Engine
    {
        /// <summary>
        /// ImportFiles compares these with a lower-cased extension using ordinal Contains, so every
        /// entry must stay lower case.
        /// </summary>
        public static readonly string[] SupportedExtensions = new[] { ".mp4", ".mov", ".m4v", ".webm", ".avi", ".mkv" };
        /// <summary>
        /// IsPostingSlot uses this interval, and the hint text describes the same five-minute grid,
        /// so a change here must be made in both.
        /// </summary>
        internal const int PostingIntervalMinutes = 5;
        internal const string PostingIntervalHint = "Choose a five-minute posting time, such as 7:00, 7:05 or 7:10.";
        /// <summary>
        /// Tests divisibility of the raw ticks, so any seconds or sub-second ticks fail: 7:05:00
        /// passes, while 7:05:30 and 7:07 fail. Now passes local time, and ValidateNewPlan passes
        /// the UTC instant.
        /// </summary>
        internal static bool IsPostingSlot(DateTime time){return time.Ticks % (TimeSpan.TicksPerMinute * PostingIntervalMinutes) == 0;}
        /// <summary>
        /// The current minute of the workspace's schedule moved up to its next posting slot, in
        /// UTC; the starting point of a form that asks for a release time.
        /// </summary>
        public static DateTime Now(AppState state, string workspaceId)
        {
            // Throws if the workspace's time zone id is not a system zone.
            var zone = TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(workspaceId).TimeZoneId);
            var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone);
            // Drops seconds and adds one minute, so the result is always after the current minute.
            // For example, 7:03:40 becomes 7:04, and the loop below advances it to 7:05. The loop
            // also steps past clock-change gaps and repeats, which ToUtc would reject.
            local = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0).AddMinutes(1);
            while (!IsPostingSlot(local) || zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local)) local = local.AddMinutes(1);
            return TimeZoneInfo.ConvertTimeToUtc(local, zone);
        }
        static string BaseName(string path)
        {
            // Strips the extension and a trailing " (n)" copy suffix, then lower-cases. For
            // example, "Clip (2).mp4" and "clip.mov" both give "clip", so RegisterImport treats
            // them as versions of one video.
            return Regex.Replace(Path.GetFileNameWithoutExtension(path).Trim(), @"\s*\(\d+\)$", "").Trim().ToLowerInvariant();
        }
        /// <summary>
        /// Rebuilds the post's instant from its own stored zone, then names the calendar day in the
        /// given zone. Any ToUtc failure on a malformed post propagates.
        /// </summary>
        static string DayInZone(ScheduledPost post, TimeZoneInfo zone) { return TimeZoneInfo.ConvertTimeFromUtc(ToUtc(post.LocalTime, post.TimeZoneId), zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Throws InvalidOperationException unless the file on disk still matches the imported
        /// length, write time and content hash.
        /// </summary>
        internal static void VerifySource(Video video)
        {
            if (!File.Exists(video.Path)) throw new InvalidOperationException("Source video is missing. Restore it or import its replacement.");
            var info = new FileInfo(video.Path);
            var modified = info.LastWriteTimeUtc;
            // Compares length and write time first, so a changed file fails before the cost of
            // hashing it.
            if (info.Length != video.Length || !SourceMetadata.SamePersistedWriteTime(modified, video.ModifiedUtc)) throw new InvalidOperationException("Source video changed after import. Rescan and review the current version.");
            string hash;
            // Hashes are lower-case hex without dashes, the same format used by ImportFiles and
            // ReadSelectedVideo, because hashes are compared as plain strings.
            using (var stream = new FileStream(video.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            // Refresh re-reads the metadata after hashing, and the write time captured before
            // hashing must match exactly, so a write during the hash also fails.
            info.Refresh();
            if (hash != video.Hash || info.Length != video.Length || info.LastWriteTimeUtc != modified) throw new InvalidOperationException("Source video no longer matches this imported version. Rescan and review the current version.");
        }
        /// <summary>
        /// Clears NeedsReview only after VerifySource passes; if the file changed, the exception
        /// leaves the flag set. Posts already marked "Needs attention" are left unchanged.
        /// </summary>
        public static void ApproveVersion(AppState state, string workspaceId, string videoId)
        {
            var video = state.Videos.FirstOrDefault(v => v.WorkspaceId == workspaceId && v.Id == videoId);
            if (video == null) throw new ArgumentException("Video not found in this workspace.");
            VerifySource(video);
            video.NeedsReview = false;
            Store.Log(state, "Approved reviewed version: " + video.Name, workspaceId);
        }
        /// <summary>
        /// Changes nothing and throws on the first failed rule. Input problems raise
        /// ArgumentException and conflicts with stored state raise InvalidOperationException.
        /// Source verification hashes the whole file before any time or conflict check runs.
        /// </summary>
        public static void ValidateNewPlan(AppState state, string workspaceId, string videoId, string platform, string localTime, string timeZoneId)
        {
            if (!state.Workspaces.Any(w => w.Id == workspaceId)) throw new ArgumentException("Workspace not found.");
            var supported = new[] { "YouTube", "Instagram", "Facebook", "TikTok" };
            if (!supported.Contains(platform)) throw new ArgumentException("Choose a supported platform.");
            var video = state.Videos.FirstOrDefault(v => v.WorkspaceId == workspaceId && v.Id == videoId);
            if (video == null) throw new ArgumentException("Video not found in this workspace.");
            if (video.NeedsReview) throw new InvalidOperationException("Review and approve this video version before planning it.");
            VerifySource(video);
            var instant = ToUtc(localTime, timeZoneId);
            if (!IsPostingSlot(instant)) throw new ArgumentException(PostingIntervalHint);
            if (instant <= DateTime.UtcNow) throw new ArgumentException("Choose a future date and time.");
            Settings settings;
            // Falls back to the shared state.Settings only for the active workspace; any other
            // workspace without stored settings gets a new default Settings.
            if (!state.WorkspaceSettings.TryGetValue(workspaceId, out settings)) settings = workspaceId == state.ActiveWorkspaceId ? state.Settings : new Settings();
            var zone = TimeZoneInfo.FindSystemTimeZoneById(settings.TimeZoneId);
            // The day is taken in the workspace zone, not the zone typed by the caller, so posts
            // stored in different zones are counted by the workspace's calendar day.
            var localDay = TimeZoneInfo.ConvertTimeFromUtc(instant, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var sameDayForPlatform = 0;
            foreach (var post in state.Posts.Where(p => p.WorkspaceId == workspaceId && p.Platform == platform && Active(p)))
            {
                DateTime under;
                // An unparsable existing post on this platform blocks all new plans for it until
                // that post is corrected.
                try { under = ToUtc(post.LocalTime, post.TimeZoneId); }
                catch { throw new InvalidOperationException("Resolve invalid existing schedule entries before adding another plan."); }
                // Compared as UTC instants, so the same moment written in two different zones
                // still counts as a collision.
                if (under == instant) throw new InvalidOperationException("Another video already occupies that platform time.");
                if (TimeZoneInfo.ConvertTimeFromUtc(under, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == localDay)
                {
                    sameDayForPlatform++;
                    var other = state.Videos.FirstOrDefault(v => v.WorkspaceId == workspaceId && v.Id == post.VideoId);
                    // A same-day repeat is caught both by video id and by identical content under
                    // another id.
                    if (post.VideoId == videoId || (other != null && other.Hash == video.Hash)) throw new InvalidOperationException("This video is already planned on that platform that day.");
                }
            }
            // Clamps MaxPerDay to 1–2: 0 gives 1 and 5 gives 2. With two posts already that day
            // and a cap of 2, the new plan is rejected.
            if (sameDayForPlatform >= Math.Max(1, Math.Min(2, settings.MaxPerDay))) throw new InvalidOperationException("This platform has reached the daily posting limit.");
        }
        /// <summary>
        /// A null snapshot list is treated as empty; only this workspace's snapshots pass.
        /// </summary>
        static IEnumerable<ExternalScheduleSnapshot> Relevant(string workspace, IEnumerable<ExternalScheduleSnapshot> snapshots) { return (snapshots ?? new ExternalScheduleSnapshot[0]).Where(s => s.WorkspaceId == workspace); }
        /// <summary>
        /// Also guards a null snapshot and null Reservations, which Fresh dereferences without a
        /// check.
        /// </summary>
        public static bool IsExternalSnapshotFresh(ExternalScheduleSnapshot snapshot) { return snapshot != null && snapshot.Reservations != null && Fresh(snapshot); }
        /// <summary>
        /// Requires a complete snapshot observed in UTC within the last 24 hours and no more than
        /// five minutes ahead of this clock. Every reservation must be verified and in UTC; an
        /// empty reservation list passes.
        /// </summary>
        static bool Fresh(ExternalScheduleSnapshot snapshot) { return snapshot.Complete && snapshot.ObservedUtc.Kind == DateTimeKind.Utc && snapshot.ObservedUtc > DateTime.UtcNow.AddHours(-24) && snapshot.ObservedUtc < DateTime.UtcNow.AddMinutes(5) && snapshot.Reservations.All(r => r.Verified && r.Utc.Kind == DateTimeKind.Utc); }
        /// <summary>
        /// Checks snapshot freshness before the local rules, so a stale cache is reported first. A
        /// platform with no snapshots gets only the local checks plus the combined count, which
        /// then covers local posts alone.
        /// </summary>
        public static void ValidateNewPlan(AppState state, string workspace, string video, string platform, string local, string zone, IEnumerable<ExternalScheduleSnapshot> snapshots)
        {
            var platformSnapshots = Relevant(workspace, snapshots).Where(s => s.Platform == platform).ToList();
            if (platformSnapshots.Any(s => !Fresh(s))) throw new InvalidOperationException(platform + " schedule cache is incomplete or older than 24 hours. Sync the account before planning.");
            ValidateNewPlan(state, workspace, video, platform, local, zone);
            // Date in the workspace zone, compared inclusively with each snapshot's optional
            // FromLocalDate and ThroughLocalDate.
            DateTime instant = ToUtc(local, zone), localDate = TimeZoneInfo.ConvertTimeFromUtc(instant, TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(workspace).TimeZoneId)).Date;
            if (platformSnapshots.Any(s => (s.FromLocalDate.HasValue && localDate < s.FromLocalDate.Value) || (s.ThroughLocalDate.HasValue && localDate > s.ThroughLocalDate.Value))) throw new InvalidOperationException(platform + " schedule coverage does not include the selected date.");
            // Merges reservations across snapshots by ReservationKey, or by RemoteId when the key
            // is null, and keeps the first one seen.
            var remote = platformSnapshots.SelectMany(s => s.Reservations).GroupBy(r => r.ReservationKey ?? r.RemoteId).Select(g => g.First()).ToList();
            if (remote.Any(r => r.Utc == instant)) throw new InvalidOperationException("A verified platform video already occupies that time.");
            var zoneInfo = TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(workspace).TimeZoneId);
            var day = TimeZoneInfo.ConvertTimeFromUtc(instant, zoneInfo).ToString("yyyy-MM-dd");
            var locals = state.Posts.Where(p => p.WorkspaceId == workspace && p.Platform == platform && Active(p)).ToList();
            // Counts local active posts on that day, plus remote reservations that day that no
            // local post claims by RemoteId; a reservation with an empty RemoteId always counts.
            // For example, local r1 with remote r1 and r2 gives 1 + 1 = 2, which fails at cap 2.
            // DayInZone cannot throw here because the earlier call already rejected unparsable
            // posts.
            var count = locals.Count(p => DayInZone(p, zoneInfo) == day) + remote.Count(r => TimeZoneInfo.ConvertTimeFromUtc(r.Utc, zoneInfo).ToString("yyyy-MM-dd") == day && (string.IsNullOrEmpty(r.RemoteId) || !locals.Any(p => p.RemoteId == r.RemoteId)));
            if (count >= Math.Max(1, Math.Min(2, state.SettingsFor(workspace).MaxPerDay))) throw new InvalidOperationException("Local and platform schedules have reached the daily posting limit.");
        }
        /// <summary>
        /// Accepts only the exact "yyyy-MM-dd HH:mm" form, such as "2099-01-01 07:00". It rejects
        /// clock-change gaps and repeated hours instead of choosing an offset, and an unknown zone
        /// id makes FindSystemTimeZoneById throw.
        /// </summary>
        public static DateTime ToUtc(string localTime, string timeZoneId)
        {
            if (!DateTime.TryParseExact(localTime, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)) throw new ArgumentException("Use date and time in yyyy-MM-dd HH:mm format.");
            var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            // Unspecified kind makes ConvertTimeToUtc read the value as a wall-clock time in the
            // given zone.
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            if (zone.IsInvalidTime(local)) throw new ArgumentException("That local time does not exist because clocks change. Choose another time.");
            if (zone.IsAmbiguousTime(local)) throw new ArgumentException("That local time occurs twice because clocks change. Choose an unambiguous time.");
            return TimeZoneInfo.ConvertTimeToUtc(local, zone);
        }
        public static int ImportFiles(AppState state, string workspaceId, IEnumerable<string> paths)
        {
            return ImportFiles(state, workspaceId, paths, null);
        }
        /// <summary>
        /// When recoveredFrom is non-null, RegisterImport records each moved video's old path in it
        /// instead of logging the recovery itself. The return value counts new videos only.
        /// </summary>
        static int ImportFiles(AppState state, string workspaceId, IEnumerable<string> paths, IDictionary<string, string> recoveredFrom)
        {
            if (!state.Workspaces.Any(w => w.Id == workspaceId)) throw new ArgumentException("Workspace not found.");
            var added = 0;
            // Paths are deduplicated before being made full, so "a.mp4" and ".\a.mp4" are both
            // scanned; the second then matches the first by hash and is not counted.
            foreach (var raw in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var full = Path.GetFullPath(raw); var info = new FileInfo(full);
                    // Missing files and unsupported extensions are skipped without a log entry.
                    if (!info.Exists || !SupportedExtensions.Contains(info.Extension.ToLowerInvariant())) continue;
                    // Empty files and files written within the last five seconds are logged and
                    // left for a later scan.
                    if (info.Length == 0 || info.LastWriteTimeUtc > DateTime.UtcNow.AddSeconds(-5)) { Store.Log(state, "Waiting for video to finish writing: " + info.Name, workspaceId); continue; }
                    var length = info.Length;
                    var modified = info.LastWriteTimeUtc;
                    string hash;
                    using (var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    info.Refresh();
                    // A change in length or write time during hashing means the hash may not
                    // describe the file, so the file is held for the next scan.
                    if (info.Length != length || info.LastWriteTimeUtc != modified) { Store.Log(state, "Video changed during scan; held for next scan: " + info.Name, workspaceId); continue; }
                    // With explicitImport false, RegisterImport returns true only when it adds a
                    // new Video; recoveries are not counted.
                    if (RegisterImport(state, workspaceId, info, length, modified, hash, false, recoveredFrom)) added++;
                }
                catch (Exception ex) { Store.Log(state, "Could not import " + Path.GetFileName(raw) + ": " + ex.Message, workspaceId); }
            }
            return added;
        }
        /// <summary>
        /// Within a workspace, identity is the content hash. Returns true when a new Video is
        /// added, or when an explicit import restores a removed identical video, and false
        /// otherwise.
        /// </summary>
        internal static bool RegisterImport(AppState state, string workspaceId, FileInfo info, long length, DateTime modified, string hash, bool explicitImport = false, IDictionary<string, string> recoveredFrom = null)
        {
            if (!state.Workspaces.Any(w => w.Id == workspaceId)) throw new ArgumentException("Workspace not found.");
            var path = info.FullName;
            var identical = state.Videos.FirstOrDefault(v => v.WorkspaceId == workspaceId && v.Hash == hash);
            if (identical != null)
            {
                // Relinks an identical video only if its recorded file is gone and no other video
                // with different content claims the new path. Because the Id is kept, posts and
                // metadata stay attached.
                if (!File.Exists(identical.Path) && !state.Videos.Any(v => v.WorkspaceId == workspaceId && v.Id != identical.Id && string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase) && v.Hash != hash))
                { if (recoveredFrom != null && !recoveredFrom.ContainsKey(identical.Id)) recoveredFrom.Add(identical.Id, identical.Path); identical.Path = path; identical.Length = length; identical.ModifiedUtc = modified; if (recoveredFrom == null) LogSourceRecovery(state, identical); }
                else if (!File.Exists(identical.Path)) Store.Log(state, "Identical source found at a path associated with another version; review required: " + info.Name, workspaceId);
                // Restores only explicit imports; folder scans never undo RemovedFromLibrary.
                if (explicitImport && identical.RemovedFromLibrary) { identical.RemovedFromLibrary = false; Store.Log(state, "Restored to library: " + info.Name, workspaceId); return true; }
                return false;
            }
            // Versions are videos at the same path or with the same base name. All of them,
            // including the new one, are flagged for review, so AutoFill skips them. For example,
            // importing "clip (1).mp4" with new content beside "clip.mp4" flags both.
            var versions = state.Videos.Where(v => v.WorkspaceId == workspaceId && (string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase) || BaseName(v.Path) == BaseName(path))).ToList();
            foreach (var version in versions)
            {
                version.NeedsReview = true;
                // Only the video at this exact path had its file overwritten, so only its pending
                // posts are moved to "Needs attention".
                if (string.Equals(version.Path, path, StringComparison.OrdinalIgnoreCase))
                    foreach (var post in state.Posts.Where(p => p.WorkspaceId == workspaceId && p.VideoId == version.Id && p.Status != "Published" && p.Status != "Cancelled" && p.Status != "Deleted"))
                    { post.Status = "Needs attention"; post.Error = "Source video changed after import. Review the replacement before upload."; }
            }
            state.Videos.Add(new Video { Id = Guid.NewGuid().ToString("N"), WorkspaceId = workspaceId, Path = path, Name = Path.GetFileNameWithoutExtension(info.Name), Hash = hash, Length = length, ModifiedUtc = modified, Caption = "", AiGenerated = false, NeedsReview = versions.Count > 0 });
            Store.Log(state, versions.Count > 0 ? "Imported possible replacement " + info.Name + "; versions held for review, excluded from auto-planning." : "Imported " + info.Name + ". Original file preserved.", workspaceId);
            return true;
        }
        /// <summary>
        /// Returns null rather than throwing when the file is empty, ends early or changes during
        /// the read; WaitForSelectedVideo treats null as "try again". It throws for an unsupported
        /// extension and checks no workspace.
        /// </summary>
        internal static Video ReadSelectedVideo(string path, CancellationToken token, Action<int> progress)
        {
            var full = new FileInfo(path);
            if (!SupportedExtensions.Contains(full.Extension, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("This video format is not supported.");
            using (var stream = new FileStream(full.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                var length = stream.Length; if (length == 0) return null;
                var modified = File.GetLastWriteTimeUtc(full.FullName);
                var buffer = new byte[1024 * 256]; long transferred = 0; int last = -1;
                // Progress is reported only when the whole percent changes. For example, a 1 MiB
                // file read in 256 KiB chunks reports 25, 50, 75 and 100.
                while (transferred < length) { token.ThrowIfCancellationRequested(); int read = stream.Read(buffer, 0, buffer.Length); if (read == 0) return null; sha.TransformBlock(buffer, 0, read, buffer, 0); transferred += read; int percent = (int)(100.0 * transferred / length); if (percent != last) { progress(percent); last = percent; } }
                // Finishing with zero bytes completes the hash so that sha.Hash can be read.
                sha.TransformFinalBlock(buffer, 0, 0);
                // Rechecks length and write time after hashing, so a file still being written
                // returns null.
                if (stream.Length != length || File.GetLastWriteTimeUtc(full.FullName) != modified) return null;
                return new Video { Path = full.FullName, Length = length, ModifiedUtc = modified, Hash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() };
            }
        }
        /// <summary>
        /// Retries every 1.5 seconds while the read returns null or fails with an IOException whose
        /// low 16 bits of HResult are 32 or 33. progress(-1) tells the caller it is waiting. Any
        /// other exception propagates, and cancellation ends the loop with
        /// OperationCanceledException.
        /// </summary>
        internal static async Task<Video> WaitForSelectedVideo(string path, CancellationToken token, Action<int> progress)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try { var ready = await Task.Run(() => ReadSelectedVideo(path, token, progress), token).ConfigureAwait(false); if (ready != null) return ready; }
                catch (IOException ex) when ((ex.HResult & 65535) == 32 || (ex.HResult & 65535) == 33) { }
                progress(-1);
                await Task.Delay(1500, token).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Imports one chosen file as an explicit import, waiting while it is still being written.
        /// Returns the library video, or null when the workspace already holds this content.
        /// </summary>
        internal static async Task<Video> Import(AppState state, string path, string workspaceId, CancellationToken token)
        {
            // Progress is ignored on this path.
            var file = await WaitForSelectedVideo(path, token, percent => { }).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Passing true for explicitImport lets an identical removed video be restored and
            // returned.
            if (!RegisterImport(state, workspaceId, new FileInfo(file.Path), file.Length, file.ModifiedUtc, file.Hash, true, null)) return null;
            // A true result means a video with this hash now exists in the workspace, either newly
            // added or restored, so First cannot fail.
            return state.Videos.First(v => v.WorkspaceId == workspaceId && v.Hash == file.Hash);
        }
        public static int ScanFolder(AppState state, string workspaceId)
        {
            return ScanFolder(state, workspaceId, null);
        }
        internal static void LogSourceRecovery(AppState state, Video video)
        { Store.Log(state, "Recovered moved source for " + video.Name + ". Existing video identity, metadata, and plans preserved.", video.WorkspaceId); }
        /// <summary>
        /// An empty folder setting returns 0 without error, while a configured but missing folder
        /// throws. Only files directly in the folder are scanned.
        /// </summary>
        internal static int ScanFolder(AppState state, string workspaceId, IDictionary<string, string> recoveredFrom)
        {
            var folder = state.SettingsFor(workspaceId).Folder;
            if (string.IsNullOrWhiteSpace(folder)) return 0;
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("The watched folder is unavailable.");
            return ImportFiles(state, workspaceId, Directory.GetFiles(folder), recoveredFrom);
        }
        /// <summary>
        /// Everything except Cancelled and Deleted counts, including Published and "Needs
        /// attention" posts.
        /// </summary>
        static bool Active(ScheduledPost p) { return p.Status != "Cancelled" && p.Status != "Deleted"; }
        public static int AutoFill(AppState state, string workspaceId, int days)
        {
            return AutoFill(state, workspaceId, days, null);
        }
        /// <summary>
        /// Fills only empty days, starting tomorrow in the workspace zone, and handles each
        /// distinct platform separately. Eligible videos are queued oldest write time first. Each
        /// day takes up to cap of the earliest slots, and every candidate must pass the
        /// snapshot-aware ValidateNewPlan. Returns the number of posts created.
        /// </summary>
        public static int AutoFill(AppState state, string workspaceId, int days, IEnumerable<ExternalScheduleSnapshot> snapshots)
        {
            var settings = state.SettingsFor(workspaceId);
            if (days < 1 || days > 366) throw new ArgumentException("Planning range must be 1–366 days.");
            var zone = TimeZoneInfo.FindSystemTimeZoneById(settings.TimeZoneId);
            var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone);
            DateTime startDay = now.Date;
            var first = startDay.AddDays(1);
            var created = 0;
            int cap = Math.Max(1, Math.Min(2, settings.MaxPerDay));
            foreach (var platform in settings.Platforms.Distinct())
            {
                var forPlatform = Relevant(workspaceId, snapshots).Where(s => s.Platform == platform).ToList();
                // A stale or incomplete snapshot skips the whole platform rather than failing the
                // call.
                if (forPlatform.Any(s => !Fresh(s))) { Store.Log(state, platform + " planning held: sync incomplete or stale schedule cache.", workspaceId); continue; }
                // A video with any active post on this platform, whether past or future, is never
                // queued again for it.
                var used = new HashSet<string>(state.Posts.Where(p => p.WorkspaceId == workspaceId && p.Platform == platform && Active(p)).Select(p => p.VideoId));
                var videos = new Queue<Video>(state.Videos.Where(v => v.WorkspaceId == workspaceId && !v.RemovedFromLibrary && !v.NeedsReview && !used.Contains(v.Id) && File.Exists(v.Path)).OrderBy(v => v.ModifiedUtc));
                var occupied = new HashSet<string>();
                foreach (var p in state.Posts.Where(p => p.WorkspaceId == workspaceId && p.Platform == platform && Active(p)))
                {
                    try { occupied.Add(DayInZone(p, zone)); }
                    catch { if ((p.LocalTime ?? "").Length >= 10) occupied.Add(p.LocalTime.Substring(0, 10)); }
                }
                // A day holding a remote reservation is treated as taken, just like a day holding
                // a local post.
                foreach (var remote in forPlatform.SelectMany(s => s.Reservations)) occupied.Add(TimeZoneInfo.ConvertTimeFromUtc(remote.Utc, zone).ToString("yyyy-MM-dd"));
                for (int d = 0; d < days && videos.Count > 0; d++)
                {
                    var day = first.AddDays(d).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (occupied.Contains(day)) continue;
                    // Slots are sorted as text, so they must use the zero-padded HH:mm form that
                    // ToUtc also requires.
                    foreach (var time in settings.Slots.Distinct().OrderBy(x => x).Take(cap))
                    {
                        if (videos.Count == 0) break;
                        var localTime = day + " " + time;
                        // Parses the slot first, so a clock-change gap is skipped without taking a
                        // video from the queue.
                        try { ToUtc(localTime, settings.TimeZoneId); }
                        catch (ArgumentException ex) { Store.Log(state, "Skipped automatic posting slot " + localTime + ": " + ex.Message, workspaceId); continue; }
                        var video = videos.Dequeue();
                        // A rejected video has already been dequeued, so it is logged and not
                        // tried again on this platform during this run.
                        try { ValidateNewPlan(state, workspaceId, video.Id, platform, localTime, settings.TimeZoneId, snapshots); }
                        catch (Exception ex) { Store.Log(state, "Held automatic plan for " + video.Name + ": " + ex.Message, workspaceId); continue; }
                        // New plans are never marked verified and carry no remote id.
                        state.Posts.Add(new ScheduledPost { Id = Guid.NewGuid().ToString("N"), WorkspaceId = workspaceId, VideoId = video.Id, Platform = platform, LocalTime = localTime, TimeZoneId = settings.TimeZoneId, Status = "Prepared", Verified = false, RemoteId = "", Error = "Local plan only. Connect a publishing integration or export for manual upload." });
                        created++;
                    }
                }
            }
            Store.Log(state, "Prepared " + created + " local calendar entries. Nothing uploaded or published.", workspaceId);
            return created;
        }
        /// <summary>
        /// Changes posts in place. Past unpublished posts, unparsable times, missing videos and
        /// missing, changed or unreviewed sources become "Needs attention", and verification
        /// without a RemoteId is cleared. It then reports, per platform, posts at the same instant,
        /// the same video twice in one day and days over the cap.
        /// </summary>
        public static List<string> Audit(AppState state, string workspaceId)
        {
            var issues = new List<string>();
            var posts = state.Posts.Where(p => p.WorkspaceId == workspaceId && Active(p)).ToList();
            TimeZoneInfo zone;
            try { zone = TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(workspaceId).TimeZoneId); }
            catch (Exception ex) { issues.Add("Workspace timezone: " + ex.Message); zone = TimeZoneInfo.Utc; }
            var instants = new Dictionary<ScheduledPost, DateTime>();
            var days = new Dictionary<ScheduledPost, string>();
            foreach (var p in posts)
            {
                try
                {
                    var instant = ToUtc(p.LocalTime, p.TimeZoneId);
                    instants[p] = instant;
                    days[p] = TimeZoneInfo.ConvertTimeFromUtc(instant, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // Published posts in the past are not flagged.
                    if (instant <= DateTime.UtcNow && p.Status != "Published") { p.Status = "Needs attention"; p.Error = "The planned time has passed; publication is not confirmed."; issues.Add(p.Platform + ": " + p.Error); }
                }
                catch (Exception ex) { p.Status = "Needs attention"; p.Error = ex.Message; issues.Add(p.Platform + ": " + ex.Message); }
                // Runs even when the time failed to parse.
                if (p.Verified && string.IsNullOrWhiteSpace(p.RemoteId)) { p.Verified = false; issues.Add(p.Platform + ": removed unsupported verification without a platform ID."); }
                var video = state.Videos.FirstOrDefault(v => v.Id == p.VideoId && v.WorkspaceId == workspaceId);
                if (video == null) { p.Status = "Needs attention"; p.Error = "Entry references a missing video."; issues.Add(p.Platform + ": " + p.Error); continue; }
                if (p.Status != "Published")
                {
                    var exists = File.Exists(video.Path);
                    var info = exists ? new FileInfo(video.Path) : null;
                    // Checks metadata only, without rehashing, so it is cheaper than VerifySource.
                    if (!exists || info.Length != video.Length || !SourceMetadata.SamePersistedWriteTime(info.LastWriteTimeUtc, video.ModifiedUtc) || video.NeedsReview) { p.Status = "Needs attention"; p.Error = !exists ? "Source video is missing." : video.NeedsReview ? "Video version requires review." : "Source video changed after import."; issues.Add(p.Platform + ": " + p.Error); }
                }
            }
            // Only posts whose time parsed take part in these grouped checks; keys use the UTC
            // minute.
            foreach (var conflict in posts.Where(instants.ContainsKey).GroupBy(p => p.Platform + "|" + instants[p].ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture)))
                if (conflict.Count() > 1) issues.Add("Overlapping time: " + conflict.Key.Replace("|", " · "));
            foreach (var repeated in posts.Where(days.ContainsKey).GroupBy(p => p.Platform + "|" + days[p] + "|" + p.VideoId))
                if (repeated.Count() > 1) issues.Add("Repeated same-day video: " + repeated.Key.Replace("|", " · "));
            foreach (var daily in posts.Where(days.ContainsKey).GroupBy(p => p.Platform + "|" + days[p]))
                if (daily.Count() > Math.Max(1, Math.Min(2, state.SettingsFor(workspaceId).MaxPerDay))) issues.Add("Daily posting limit exceeded: " + daily.Key.Replace("|", " · "));
            Store.Log(state, issues.Count == 0 ? "Schedule audit passed. Local calendar has no detected conflicts." : "Schedule audit found " + issues.Count + " issue(s).", workspaceId);
            return issues;
        }
        /// <summary>
        /// Runs the local audit first, with its changes and log entry. It then merges each
        /// snapshot's reservations with the local posts, which are skipped when their RemoteId
        /// matches a reservation, and checks exact overlaps and the daily cap in the workspace
        /// zone.
        /// </summary>
        public static List<string> Audit(AppState state, string workspace, IEnumerable<ExternalScheduleSnapshot> snapshots)
        {
            var issues = Audit(state, workspace);
            var zone = TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(workspace).TimeZoneId);
            foreach (var snapshot in Relevant(workspace, snapshots))
            {
                // A stale snapshot is reported, but its reservations are still checked.
                if (!Fresh(snapshot)) issues.Add(snapshot.Platform + ": platform schedule cache is incomplete or older than 24 hours; sync required.");
                var instants = new List<KeyValuePair<string, DateTime>>();
                foreach (var r in snapshot.Reservations.Where(r => r.Utc.Kind == DateTimeKind.Utc).GroupBy(r => r.ReservationKey ?? r.RemoteId).Select(g => g.First())) instants.Add(new KeyValuePair<string, DateTime>(r.RemoteId ?? r.ReservationKey, r.Utc));
                foreach (var p in state.Posts.Where(p => p.WorkspaceId == workspace && p.Platform == snapshot.Platform && Active(p)))
                {
                    if (!string.IsNullOrEmpty(p.RemoteId) && instants.Any(r => r.Key == p.RemoteId)) continue;
                    // Posts that fail to parse were already reported by the local audit, so here
                    // they are skipped.
                    try { instants.Add(new KeyValuePair<string, DateTime>("local:" + p.Id, ToUtc(p.LocalTime, p.TimeZoneId))); }
                    catch { }
                }
                foreach (var overlap in instants.GroupBy(p => p.Value)) if (overlap.Count() > 1) issues.Add("Platform/local overlapping time: " + snapshot.Platform + " · " + overlap.Key.ToString("u"));
                foreach (var day in instants.GroupBy(p => TimeZoneInfo.ConvertTimeFromUtc(p.Value, zone).ToString("yyyy-MM-dd")))
                    if (day.Count() > Math.Max(1, Math.Min(2, state.SettingsFor(workspace).MaxPerDay))) issues.Add("Platform/local daily posting limit exceeded: " + snapshot.Platform + " · " + day.Key);
            }
            return issues;
        }
        /// <summary>
        /// Throws on the first failed check and otherwise returns the count, such as "6 core checks
        /// passed." It builds its own AppState, so the audit changes and log entries stay in that
        /// temporary state.
        /// </summary>
        public static string SelfTest()
        {
            int passed = 0;
            Action<bool, string> assert = (ok, message) => { if (!ok) throw new Exception("Self-test failed: " + message); passed++; };
            // A local time inside the spring-forward gap must be rejected.
            bool rejected = false; try { ToUtc("2026-03-08 02:30", "Eastern Standard Time"); } catch (ArgumentException) { rejected = true; } assert(rejected, "DST nonexistent time rejected");
            // A local time inside the repeated autumn hour must be rejected.
            rejected = false; try { ToUtc("2026-11-01 01:30", "Eastern Standard Time"); } catch (ArgumentException) { rejected = true; } assert(rejected, "DST repeated time rejected");
            // 7:00 at the standard five-hour Eastern offset gives 12:00 UTC.
            assert(ToUtc("2026-11-02 07:00", "Eastern Standard Time").Hour == 12, "Eastern conversion");
            var state = new AppState(); state.Workspaces.Add(new Workspace { Id = "a", Name = "A" }); state.Workspaces.Add(new Workspace { Id = "b", Name = "B" }); state.ActiveWorkspaceId = "a";
            state.Posts.Add(new ScheduledPost { WorkspaceId = "a", Platform = "YouTube", VideoId = "v", LocalTime = "2099-01-01 07:00", TimeZoneId = "UTC", Status = "Prepared" });
            state.Posts.Add(new ScheduledPost { WorkspaceId = "a", Platform = "YouTube", VideoId = "v", LocalTime = "2099-01-01 07:00", TimeZoneId = "UTC", Status = "Prepared" });
            // Two identical posts at one instant must produce an overlap issue.
            assert(Audit(state, "a").Any(s => s.StartsWith("Overlapping")), "overlap detection");
            // Workspace "b" has no posts, so issues from "a" must not appear in its audit.
            assert(!Audit(state, "b").Any(), "workspace audit isolation");
            // The audit only ever clears Verified, so it must stay false on every post.
            assert(state.Posts.All(p => !p.Verified), "plans never verified");
            return passed + " core checks passed.";
        }
    }
}
