/*
 * Keeps an editable copy of one workspace's active scheduled posts, with an undo stack of earlier
 * copies and the source-video hashes captured when edits were first staged. Add, Move, Remove and
 * ClearPlans each clone the working list, change the clone, and pass it to Stage, which validates
 * it before pushing the old list onto undo. Save and RemoveImmediately check that the stored rows
 * still match the snapshot taken at open, revalidate on a separate candidate state, persist it,
 * and only then copy the results back. MakeRoomForRelease works on the shared state directly:
 * local plans at a release's instant are fulfilled or moved to the next free slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolleRia
{
    // A complete, user-owned staging copy of one workspace's active plan.
    // Commands only edit this copy; the board and facts are unchanged until
    // Save or RemoveImmediately succeeds through Store's optimistic-concurrency path.
    public sealed class VisualScheduleDraft
    {
        /// <summary>
        /// Each entry is a whole earlier working list; Stage replaces working rather than mutating
        /// it, so pushed lists stay intact.
        /// </summary>
        private readonly Stack<List<ScheduledPost>> undo = new Stack<List<ScheduledPost>>();
        /// <summary>
        /// Maps video id to the library hash seen when that video's first live change was staged;
        /// PersistChanges compares against it.
        /// </summary>
        private readonly Dictionary<string, string> videoHashes = new Dictionary<string, string>();
        /// <summary>
        /// Lookup by id over original; it decides whether a working row is new or edited.
        /// </summary>
        private Dictionary<string, ScheduledPost> originalById;
        /// <summary>
        /// State that Stage validates against; it is replaced on Reset and after RemoveImmediately.
        /// </summary>
        private AppState source;
        private List<ScheduledPost> original, working;
        public string WorkspaceId { get; private set; }
        public bool CanUndo { get { return undo.Count > 0; } }
        /// <summary>
        /// Returns clones of the non-cancelled, non-deleted rows, so callers cannot alter the
        /// working list through them.
        /// </summary>
        public List<ScheduledPost> Rows { get { return working.Where(Active).Select(Clone).ToList(); } }
        /// <summary>
        /// A row added and then removed in this draft has no original and is Cancelled, so it does
        /// not count as a change.
        /// </summary>
        public bool HasChanges { get { return working.Any(Changed); } }
        static readonly string[] Platforms = { "YouTube", "Instagram", "Facebook", "TikTok" };
        /// <summary>
        /// Time zone fixed at open; every prepared row is stamped with it, and Validate refuses to
        /// proceed if the settings zone later differs.
        /// </summary>
        private readonly string zone;
        public VisualScheduleDraft(AppState state, string workspaceId)
        {
            // Editing is allowed only for the workspace that is currently active in the given
            // state.
            if (workspaceId == null || workspaceId != state.ActiveWorkspaceId)
                throw new InvalidOperationException("Open this creator's workspace before editing the calendar.");
            source = state; WorkspaceId = workspaceId; zone = state.Settings.TimeZoneId; Reset(state);
        }
        private void Reset(AppState state)
        {
            source = state;
            // Only active rows of this workspace are copied, and as clones, so the draft never
            // mutates objects held by the state.
            original = state.Posts.Where(p => p.WorkspaceId == WorkspaceId && Active(p)).Select(Clone).ToList();
            originalById = original.ToDictionary(p => p.Id); working = original.Select(Clone).ToList();
            // A fresh snapshot starts with no undo history and no captured hashes.
            videoHashes.Clear(); undo.Clear();
        }
        private static bool Active(ScheduledPost p) { return p.Status != "Cancelled" && p.Status != "Deleted"; }
        private static ScheduledPost Clone(ScheduledPost p)
        {
            return new ScheduledPost {
                Id = p.Id, WorkspaceId = p.WorkspaceId, VideoId = p.VideoId,
                LocalTime = p.LocalTime, TimeZoneId = p.TimeZoneId, Platform = p.Platform,
                Status = p.Status, Error = p.Error, RemoteId = p.RemoteId, Verified = p.Verified
            };
        }
        private static bool Equal(ScheduledPost a, ScheduledPost b)
        {
            return a != null && b != null && a.Id == b.Id && a.WorkspaceId == b.WorkspaceId &&
                a.VideoId == b.VideoId && a.LocalTime == b.LocalTime && a.TimeZoneId == b.TimeZoneId &&
                a.Platform == b.Platform && a.Status == b.Status && a.Verified == b.Verified &&
                a.RemoteId == b.RemoteId && a.Error == b.Error;
        }
        public bool IsChanged(string id)
        {
            var p = working.FirstOrDefault(x => x.Id == id); return p != null && Changed(p);
        }
        private bool Changed(ScheduledPost row)
        {
            // Rows without an original count as changed only while active; rows with one count
            // when any compared field differs.
            ScheduledPost before; return !originalById.TryGetValue(row.Id, out before) ? Active(row) : !Equal(before, row);
        }
        private static DateTime Utc(ScheduledPost p) { return Engine.ToUtc(p.LocalTime, p.TimeZoneId); }
        private static void Future(DateTime utc)
        {
            if (utc <= DateTime.UtcNow) throw new InvalidOperationException("That time has passed. Use again to pick a future time.");
        }
        private static void Editable(ScheduledPost p, bool removing = false)
        {
            // Removal skips the future-time check, so past local plans can still be cancelled, but
            // they must remain local plans.
            if (!removing) Future(Utc(p));
            if (!LocalPlan(p)) throw new InvalidOperationException("This release has platform activity. Open platform schedules to review its correction.");
        }
        /// <summary>
        /// Minute precision with invariant culture; seconds are dropped, so 09:15:40 becomes 09:15.
        /// </summary>
        private string Local(DateTime time){ return time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); }
        private void Prepare(ScheduledPost p, DateTime time)
        {
            // Every edited row becomes an unconfirmed local plan in the board's zone, whatever
            // status or zone it had before.
            p.LocalTime = Local(time); p.TimeZoneId = zone; p.Status = "Prepared";
            p.Error = "Local plan only; publication is not confirmed.";
        }
        private static HashSet<string> Ids(IEnumerable<string> ids){ return new HashSet<string>(ids ?? Enumerable.Empty<string>()); }
        private static List<ScheduledPost> SelectRows(List<ScheduledPost> rows, HashSet<string> ids, bool removing = false)
        {
            var chosen = rows.Where(p => Active(p) && ids.Contains(p.Id)).ToList();
            // Every requested id must match an active row; if one id is missing or inactive, the
            // counts differ and the selection is refused.
            if (chosen.Count == 0 || chosen.Count != ids.Count) throw new InvalidOperationException("That calendar entry has changed. Open it again.");
            foreach (var p in chosen) Editable(p, removing);
            // A selection is one video's rows on several platforms at a single UTC instant, which
            // lets Move treat it as one block.
            if (chosen.Select(p => p.VideoId).Distinct().Count() != 1 || chosen.Select(Utc).Distinct().Count() != 1)
                throw new InvalidOperationException("Select one video at one time.");
            return chosen;
        }
        private void Stage(List<ScheduledPost> next, List<ScheduledPost> changed)
        {
            // Validation runs before anything changes, so a rejected edit leaves working, undo and
            // hashes as they were.
            Validate(source, next, changed);
            // Capture each video hash once, when its first live change is
            // staged. Repeated moves or remove/re-add edits of one video still
            // reveal any library change made while the board was open.
            foreach (var id in changed.Where(Active).Select(p => p.VideoId).Distinct())
                if (!videoHashes.ContainsKey(id)) videoHashes.Add(id, source.Videos.First(v => v.WorkspaceId == WorkspaceId && v.Id == id).Hash);
            undo.Push(working); working = next;
        }
        public void Add(string videoId, DateTime local, IEnumerable<string> platforms)
        {
            // Duplicate platform names collapse, so asking for YouTube twice creates one row.
            var chosen = (platforms ?? Enumerable.Empty<string>()).Distinct().ToList();
            // A null or empty platform list, or any name outside the four supported ones, is
            // rejected before any row is built.
            if (chosen.Count == 0 || chosen.Any(p => !Platforms.Contains(p))) throw new InvalidOperationException("Choose a supported platform.");

            var next = working.Select(Clone).ToList();
            var added = new List<ScheduledPost>();
            foreach (var platform in chosen)
            {
                var post = new ScheduledPost {
                    Id = Guid.NewGuid().ToString("N"), WorkspaceId = WorkspaceId,
                    VideoId = videoId, Platform = platform
                };
                // The video's existence, review state and future time are not checked here;
                // Stage's Validate rejects them.
                Prepare(post, local);
                next.Add(post); added.Add(post);
            }
            Stage(next, added);
        }
        public void Move(IEnumerable<string> ids, DateTime local, IEnumerable<string> swapIds)
        {
            var next = working.Select(Clone).ToList(); var selected = SelectRows(next, Ids(ids), false);
            // The target is reformatted at minute precision in the board's zone before conversion,
            // so it compares the same way rows are stored.
            var from = Utc(selected[0]); var target = Engine.ToUtc(Local(local), zone);
            // Moving to the same instant stages nothing and leaves no undo entry.
            if (from == target) return;
            var affected = new List<ScheduledPost>(selected); var swapped = Ids(swapIds);
            if (swapped.Count > 0)
            {
                // Swap rows must be one video at exactly the target instant; they then take the
                // selected rows' former time.
                var other = SelectRows(next, swapped); if (Utc(other[0]) != target) throw new InvalidOperationException("The second video is no longer at that time.");
                // The former UTC instant is converted back into the board's zone so Prepare can
                // format it as a local time.
                var local2 = TimeZoneInfo.ConvertTimeFromUtc(from, TimeZoneInfo.FindSystemTimeZoneById(zone));
                foreach (var p in other) Prepare(p, local2);
                affected.AddRange(other);
            }
            foreach (var p in selected) Prepare(p, local);
            Stage(next, affected);
        }
        internal static bool LocalPlan(ScheduledPost p)
        {
            // A local plan has never been verified, has no remote id, and is either Prepared or
            // Needs attention; other rows are left to platform handling.
            return !p.Verified && string.IsNullOrWhiteSpace(p.RemoteId) && (p.Status == "Prepared" || p.Status == "Needs attention");
        }

        // Whether this is a local plan of the given workspace and platform
        // at exactly this instant. Unreadable times never match.
        internal static bool SavedPlanAt(ScheduledPost p, string workspace, string platform, DateTime utc)
        {
            // Cheap field checks run first; only matching rows have their stored time converted.
            if (p.WorkspaceId != workspace || p.Platform != platform || !LocalPlan(p)) return false;
            try { return Utc(p) == utc; }
            catch (ArgumentException) { return false; }
            catch (TimeZoneNotFoundException) { return false; }
            catch (InvalidTimeZoneException) { return false; }
        }

        // When a release lands at a time, every local plan of this platform
        // at that instant is either fulfilled (same video) or moved into this
        // platform's next open slot. Verified and submitted posts are never
        // touched. The result is logged and persisted; on failure the state
        // is restored.
        internal static List<string> MakeRoomForRelease(AppState state, string workspace, string platform, string videoId, DateTime targetUtc, IEnumerable<DateTime> platformTimes, Action<AppState> persist)
        {
            // Ordering by id keeps slot assignment the same from run to run when several plans are
            // displaced.
            var displaced = state.Posts
                .Where(p => VisualScheduleDraft.SavedPlanAt(p, workspace, platform, targetUtc))
                .OrderBy(p => p.Id)
                .ToList();
            var messages = new List<string>();
            if (displaced.Count == 0) return messages;

            var settings = state.SettingsFor(workspace);
            var zone = TimeZoneInfo.FindSystemTimeZoneById(settings.TimeZoneId);
            var targetLocal = TimeZoneInfo.ConvertTimeFromUtc(targetUtc, zone);
            var dayStart = targetLocal.Date;
            var slots = new SortedSet<TimeSpan>();
            // Slot strings that fail to parse as H:mm or HH:mm are skipped; the sorted set tries
            // earlier times first.
            foreach (var value in settings.Slots ?? new List<string>())
                if (DateTime.TryParseExact(value, new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) slots.Add(parsed.TimeOfDay);
            // With no usable slots, the release's own time of day is used, and because candidates
            // must come after the release, the plan lands on a later day at that time.
            if (slots.Count == 0) slots.Add(targetLocal.TimeOfDay);

            var occupiedLocal = new HashSet<DateTime>();
            Action<DateTime> occupy = utc => occupiedLocal.Add(TimeZoneInfo.ConvertTimeFromUtc(utc, zone));
            // The release instant itself counts as taken, along with every known time on this
            // platform listed below.
            occupy(targetUtc);
            foreach (var value in platformTimes) occupy(value);
            foreach (var p in state.Posts.Where(x => x.WorkspaceId == workspace && x.Platform == platform && VisualScheduleDraft.Active(x))) occupy(Utc(p));
            // A pending move holds both its old and new instants until it completes.
            foreach (var m in state.PendingCalendarMoves.Where(m => m.Workspace == workspace && m.Platform == platform)) { occupy(m.BeforeUtc); occupy(m.RequireTargetUtc()); }
            foreach (var r in (state.CommandReleaseDestinations ?? new List<CommandReleaseDestination>()).Where(r => r.WorkspaceId == workspace && r.Platform == platform && r.TargetUtcTicks > 0)) occupy(new DateTime(r.TargetUtcTicks, DateTimeKind.Utc));
            var next = state.Posts.ToList();
            foreach (var original in displaced)
            {
                var plan = Clone(original);
                var video = state.Videos.FirstOrDefault(v => v.WorkspaceId == workspace && v.Id == plan.VideoId);
                var title = video == null ? "Video" : (video.Title ?? video.Name ?? "Video");
                // A plan for the same video as the release is cancelled as fulfilled and takes no
                // slot.
                if (plan.VideoId == videoId)
                {
                    // The submitted release carries this video at the same
                    // time, so its local plan is fulfilled rather than moved.
                    plan.Status = "Cancelled";
                    plan.Error = "Local plan fulfilled by the submitted release.";
                    messages.Add(platform + " local plan fulfilled at " + TimeZoneInfo.ConvertTimeFromUtc(targetUtc, zone).ToString("MMM d, h:mm tt") + ".");
                    // next holds the same objects as state.Posts, so IndexOf finds the original
                    // and swaps in the edited clone; state keeps the originals until commit.
                    next[next.IndexOf(original)] = plan;
                    continue;
                }

                DateTime? chosen = null;
                // The search starts on the release's local day and moves forward a day at a time
                // until some slot is free.
                for (var day = dayStart; chosen == null; day = day.AddDays(1))
                {
                    // The per-day cap is MaxPerDay clamped to 1–2; with MaxPerDay 5 the cap is 2,
                    // so a day already holding two occupied times is skipped.
                    if (occupiedLocal.Count(t => t.Date == day) >= Math.Max(1, Math.Min(2, settings.MaxPerDay))) continue;
                    foreach (var slot in slots)
                    {
                        var candidate = day + slot;
                        // A candidate is skipped if it is at or before the release, already taken,
                        // or falls in a daylight-saving gap or overlap.
                        if (candidate <= targetLocal || occupiedLocal.Contains(candidate) || zone.IsInvalidTime(candidate) || zone.IsAmbiguousTime(candidate)) continue;
                        chosen = candidate; break;
                    }
                }

                // Marking the chosen time keeps later displaced plans in this loop from taking the
                // same slot.
                occupiedLocal.Add(chosen.Value);
                plan.LocalTime = chosen.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                plan.TimeZoneId = zone.Id;
                messages.Add(platform + " draft “" + title + "” moved from " + targetLocal.ToString("MMM d, h:mm tt") + " to " + chosen.Value.ToString("MMM d, h:mm tt") + ".");
                next[next.IndexOf(original)] = plan;
            }

            var oldPosts = state.Posts; var oldActivity = state.Activity;
            // Activity is copied so Store.Log appends to a new list and the old one can be put
            // back.
            state.Posts = next; state.Activity = state.Activity.ToList();
            try { foreach (var message in messages) Store.Log(state, message, workspace); persist(state); return messages; }
            catch { state.Posts = oldPosts; state.Activity = oldActivity; throw; }
        }
        public bool CanClearPlans { get { return working.Any(LocalPlan); } }
        public void ClearPlans()
        {
            if (!CanClearPlans) return;
            var next = working.Select(Clone).ToList();
            // All local plans in the draft are cancelled; verified or submitted rows are left
            // alone.
            foreach (var plan in next.Where(LocalPlan)) plan.Status = "Cancelled";
            // An empty change list means no per-row validation or hash capture; only the workspace
            // and zone checks in Validate run.
            Stage(next, new List<ScheduledPost>());
        }
        public void Remove(IEnumerable<string> ids)
        {
            var next = working.Select(Clone).ToList(); var chosen = SelectRows(next, Ids(ids), true);
            foreach (var p in chosen) p.Status = "Cancelled";
            // Cancelled rows are skipped by Validate's per-row checks, so removal depends only on
            // SelectRows' checks.
            Stage(next, chosen);
        }

        public void RemoveImmediately(AppState state, IEnumerable<string> ids, Action<AppState> persist = null)
        {
            var selected = Ids(ids);
            // Used only for its checks on the current working rows; its result is not needed.
            SelectRows(working, selected, true);
            Validate(state, working, new List<ScheduledPost>());
            var cancelled = new List<ScheduledPost>();
            foreach (var id in selected)
            {
                ScheduledPost original;
                // Rows that existed at open are cancelled from their original snapshot, not from
                // any edited working version.
                if (originalById.TryGetValue(id, out original))
                {
                    var copy = Clone(original);
                    copy.Status = "Cancelled";
                    cancelled.Add(copy);
                }
                else if (state.Posts.Any(p => p.WorkspaceId == WorkspaceId && p.Id == id))
                {
                    // An id missing from the snapshot but present in storage was saved by someone
                    // else after the board opened.
                    throw new InvalidOperationException("This schedule changed. Reopen the board before removing it.");
                }
            }
            // Rows added only within this draft need no write; they are simply dropped below.
            if (cancelled.Count > 0) PersistChanges(state, cancelled, persist);
            // After a successful write, the removed ids disappear from working, the snapshot and
            // the lookup, so later saves ignore them.
            working.RemoveAll(p => selected.Contains(p.Id));
            original.RemoveAll(p => selected.Contains(p.Id));
            foreach (var id in selected) originalById.Remove(id);
            var previous = working;
            var surviving = new List<List<ScheduledPost>>();
            // Undo enumerates from the top; stripping the ids can make a snapshot equal to the
            // newer list above it, and such a snapshot is dropped, so undo never restores a step
            // that changes nothing.
            foreach (var snapshot in undo)
            {
                snapshot.RemoveAll(p => selected.Contains(p.Id));
                if (snapshot.Count == previous.Count && snapshot.Zip(previous, Equal).All(same => same)) continue;
                surviving.Add(snapshot); previous = snapshot;
            }
            undo.Clear();
            // Pushing the kept snapshots in reverse restores their original order, newest on top.
            for (var i = surviving.Count-1; i >=0; i--) undo.Push(surviving[i]);
            // Later Stage calls validate against the state that now includes the removal.
            source = state;
        }

        public void Undo()
        {
            if (!CanUndo) return;
            working = undo.Pop();
            var stillEdited = new HashSet<string>(working.Where(p => Active(p) && Changed(p)).Select(p => p.VideoId));
            // Hashes for videos with no remaining active edit are dropped so a later edit records
            // the library's current hash.
            foreach (var id in videoHashes.Keys.Where(id => !stillEdited.Contains(id)).ToList()) videoHashes.Remove(id);
        }
        private void Validate(AppState state, List<ScheduledPost> all, List<ScheduledPost> changes)
        {
            if (state.ActiveWorkspaceId != WorkspaceId || state.Settings.TimeZoneId != zone)
                throw new InvalidOperationException("The workspace or timezone changed. Reopen the calendar before saving.");
            var tz = TimeZoneInfo.FindSystemTimeZoneById(zone);
            // Same 1–2 clamp as MakeRoomForRelease; MaxPerDay 0 allows one post a day.
            var max = Math.Max(1, Math.Min(2, state.Settings.MaxPerDay));
            foreach (var p in changes.Where(Active))
            {
                var video = state.Videos.FirstOrDefault(v => v.WorkspaceId == WorkspaceId && v.Id == p.VideoId);
                if (video == null || video.NeedsReview) throw new InvalidOperationException("Review this source video in the library first.");

                var utc = Utc(p); Future(utc);
                var day = TimeZoneInfo.ConvertTimeFromUtc(utc, tz).Date;
                // The list includes p itself, so one match at p's instant is p and a second means
                // a clash.
                var existing = all.Where(x => x.WorkspaceId == WorkspaceId && x.Platform == p.Platform && Active(x))
                    .Select(x => Utc(x)).ToList();
                // Move, remove/re-add, second platform, and resurrection all converge
                // here; stronger final-state invariants therefore cover each.
                if (existing.Count(t => t == utc) > 1)
                    throw new InvalidOperationException(p.Platform + " already has a video at that time.");
                // With a cap of 2, three active rows for a platform on that local day give 3 > 2
                // and fail.
                if (existing.Count(t => TimeZoneInfo.ConvertTimeFromUtc(t, tz).Date == day) > max)
                    throw new InvalidOperationException(p.Platform + " already has the maximum number of videos for that day.");
            }
        }

        // Revalidation runs against the state that is actually about to be
        // written, not against an optimistic snapshot captured while the user
        // was still editing. A change made after the board opened fails before
        // Store saves; a failed Store save leaves the caller's real state and
        // this draft unchanged so the save can be retried.
        public List<ScheduledPost> Save(AppState state, Action<AppState> persist = null)
        {
            // Cancelled rows that existed at open are included, so removals are saved with edits.
            var changed = working.Where(Changed).Select(Clone).ToList();
            if (changed.Count == 0) return changed;
            // Reset rebuilds the draft from the updated state; the caller gets only rows that are
            // still scheduled.
            PersistChanges(state, changed, persist); Reset(state); return changed.Where(Active).ToList();
        }
        private void PersistChanges(AppState state, List<ScheduledPost> changes, Action<AppState> persist)
        {
            var all = state.Posts.ToList();
            foreach (var p in changes)
            {
                var before = original.FirstOrDefault(x => x.Id == p.Id);
                var index = all.FindIndex(x => x.Id == p.Id && x.WorkspaceId == WorkspaceId);
                // A new row must not exist yet, and an existing row must still be stored exactly
                // as it was at open.
                if ((before == null && index >= 0) || (before != null && (index < 0 || !Equal(before, all[index]))))
                    throw new InvalidOperationException("This schedule changed while you were editing. Reopen the board to see the latest times.");
                // The stored row, not the edit, must still be an editable local plan;
                // cancellations skip the future check.
                if (before != null) Editable(before, p.Status == "Cancelled");
                if (index < 0) all.Add(p); else all[index] = p;
            }
            Validate(state, all, changes);
            // Posts leaves out the changed rows so the per-video plan check sees only other
            // workspaces' and unchanged rows; the full list is attached afterwards.
            var candidate = new AppState { Version = state.Version, Revision = state.Revision, SavedUtc = state.SavedUtc, LoadedFingerprint = state.LoadedFingerprint, ActiveWorkspaceId = state.ActiveWorkspaceId, Workspaces = state.Workspaces, Videos = state.Videos, Posts = all.Where(x => x.WorkspaceId != WorkspaceId || !changes.Any(c => c.Id == x.Id)).ToList(), PendingCalendarMoves = state.PendingCalendarMoves, CommandReleaseDestinations = state.CommandReleaseDestinations, Activity = state.Activity.ToList(), Settings = state.Settings, WorkspaceSettings = new Dictionary<string, Settings>(state.WorkspaceSettings) };
            // One check per video, using its first changed row, since a selection shares one video
            // and time.
            foreach (var p in changes.Where(Active).GroupBy(x => x.VideoId).Select(g => g.First()))
            {
                var video = state.Videos.First(v => v.WorkspaceId == WorkspaceId && v.Id == p.VideoId);
                // The hash captured during staging must still match the library, or the video was
                // replaced during editing.
                if (video.Hash != videoHashes[p.VideoId])
                    throw new InvalidOperationException("Your source video changed while editing. Reopen the board and review the new version.");
                Engine.ValidateNewPlan(candidate, WorkspaceId, p.VideoId, p.Platform, p.LocalTime, p.TimeZoneId);
            }
            // The full list is attached only after the per-video checks.
            candidate.Posts = all;
            Store.Log(candidate, "Saved " + changes.Count + " local calendar destination change(s).", WorkspaceId);
            (persist ?? Store.Save)(candidate);
            // Results, including revision and fingerprint set during the save, are copied back
            // only after persistence succeeds.
            state.Posts = candidate.Posts; state.Activity = candidate.Activity; state.Revision = candidate.Revision; state.SavedUtc = candidate.SavedUtc;
            state.LoadedFingerprint = candidate.LoadedFingerprint;
        }
    }
}
