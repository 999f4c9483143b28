/*
 * Plans when each library video of one creator workspace should go out on each selected platform,
 * and gives every destination a status and a reason. Build first checks that the schedule scan
 * belongs to this workspace and time zone. It then fills a capacity table, keyed by platform and
 * local calendar day, from scan entries, local posts, release receipts and staged calendar moves.
 * Each candidate video is checked per platform by Inspect, given one shared target time, and its
 * placeable destinations are reserved in that same table. Because of this, candidates earlier in
 * the ordering take capacity before later ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolleRia
{
    internal static class CommandPostPlanner
    {
        /// <summary>
        /// These are the only platforms accepted. Inspect runs for all four on every candidate, so
        /// release evidence on an unselected platform can still keep a video in the plan.
        /// </summary>
        private static readonly string[] Platforms = new[] { "Instagram", "Facebook", "TikTok", "YouTube" };
        /// <summary>
        /// These status strings are written to destination rows and are also compared against
        /// stored receipt statuses.
        /// </summary>
        private const string Missing = "Missing", Covered = "Covered", Held = "Held", Move = "Move";

        /// <summary>
        /// Working state for one video on one platform: the output row, the single fresh future
        /// scan entry for this exact video, the newest matching receipt, whether the row may be
        /// scheduled, and whether any release evidence exists.
        /// </summary>
        private sealed class Destination
        {
            public CommandPlannedDestination Row;
            public ConformanceScheduleEntry Existing;
            public CommandReleaseDestination Previous;
            public bool CanPlace;
            public bool HasRelease;
        }

        /// <summary>
        /// One booking in the capacity table. A null Account counts against every account of the
        /// platform, which is how local posts are booked.
        /// </summary>
        private sealed class Reservation
        {
            public string Platform;
            public string Account;
            public string Hash;
            public string Remote;
            public DateTime Time;
        }

        /// <summary>
        /// Returns an empty list when no platform is selected. single limits planning to one video,
        /// requestedUtc forces its time, recoveryHashes limits to those hashes and lets removed
        /// videos back in, and selectedSources maps video id to the expected hash of a batch.
        /// </summary>
        public static List<CommandPlannedRelease> Build(AppState state, string workspace, ConformanceSnapshot scan,
            List<InboxVideoCoverage> inventory, IEnumerable<string> platforms, DateTime nowUtc,
            Video single = null, DateTime? requestedUtc = null, ISet<string> recoveryHashes = null,
            IDictionary<string, string> selectedSources = null)
        {
            // The scan must come from this workspace and nowUtc must be UTC, so that every later
            // UTC comparison is meaningful.
            if (state == null || scan == null || scan.Result == null || scan.Result.WorkspaceId != workspace || scan.Coverage == null || scan.Entries == null ||
                nowUtc.Kind != DateTimeKind.Utc || !state.Workspaces.Any(w => w.Id == workspace) || string.IsNullOrWhiteSpace(workspace))
                throw new ArgumentException("A current schedule check for this creator is required.");
            if (requestedUtc.HasValue && (requestedUtc.Value.Kind != DateTimeKind.Utc || requestedUtc <= nowUtc))
                throw new ArgumentException("Choose a posting time in the future.");
            if (requestedUtc.HasValue && single == null)
                throw new ArgumentException("Choose one video for an explicit posting time.");
            // Duplicates are dropped but the caller's order is kept, and that order becomes the
            // order of each row's Destinations.
            var selected = (platforms ?? Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();
            if (selected.Any(p => !Platforms.Contains(p))) throw new ArgumentException("Choose a supported platform.");
            var output = new List<CommandPlannedRelease>();
            if (selected.Count == 0) return output;

            Settings settings;
            // Per-workspace settings come first. Global settings are used only when this is the
            // active workspace; otherwise the call fails below.
            if (state.WorkspaceSettings == null || !state.WorkspaceSettings.TryGetValue(workspace, out settings))
                settings = workspace == state.ActiveWorkspaceId ? state.Settings : null;
            // The settings zone must equal the scan's zone so local days and the scanned date
            // range line up.
            if (settings == null || settings.TimeZoneId != scan.Result.TimeZoneId)
                throw new ArgumentException("Refresh schedules in this creator’s time zone.");
            var zone = TimeZoneInfo.FindSystemTimeZoneById(settings.TimeZoneId);
            // The daily cap is clamped to one or two, e.g. MaxPerDay 0 gives 1 and MaxPerDay 5
            // gives 2.
            int limit = Math.Max(1, Math.Min(2, settings.MaxPerDay));
            // Platforms may keep multiple observations of one scheduled item. Plan
            // rows are account-level, so collapse each stable scheduled-item key to
            // the newest confirmation before reserving calendar capacity.
            var entries = scan.Entries.Where(e => e.WorkspaceId == workspace && Platforms.Contains(e.Platform) && e.ScheduledUtc.Kind == DateTimeKind.Utc)
                .GroupBy(e => new { e.Platform, e.AccountId,
                    Key = !string.IsNullOrEmpty(e.RemoteId) ? "id:" + e.RemoteId :
                          !string.IsNullOrEmpty(e.ObservationKey) ? "obs:" + e.ObservationKey :
                          "unknown:" + e.ScheduledUtc.Ticks + ":" + e.Title })
                .Select(g => g.OrderByDescending(e => e.ObservedUtc).First()).ToList();
            var receipts = (state.CommandReleaseDestinations ?? new List<CommandReleaseDestination>())
                .Where(r => r.WorkspaceId == workspace && selected.Contains(r.Platform)).ToList();
            // Cancelled and deleted local posts take no capacity.
            var localPosts = state.Posts.Where(p => p.WorkspaceId == workspace && selected.Contains(p.Platform) && p.Status != "Cancelled" && p.Status != "Deleted").ToList();
            // With an explicit time, local posts that VisualScheduleDraft.SavedPlanAt reports as
            // saved at that time are removed, so they do not block their own slot.
            if (requestedUtc.HasValue) localPosts.RemoveAll(p => VisualScheduleDraft.SavedPlanAt(p, workspace, p.Platform, requestedUtc.Value));
            var staged = (state.PendingCalendarMoves ?? new List<BoardMoveRequest>()).Where(m => m.Workspace == workspace).ToList();
            // Key is (platform, local date in the creator's zone); the lists grow as candidates
            // are placed.
            var reservations = new Dictionary<Tuple<string, DateTime>, List<Reservation>>();
            foreach (var row in entries)
            {
                var local = TimeZoneInfo.ConvertTimeFromUtc(row.ScheduledUtc, zone).Date;
                // Scan entries are added directly, without Reserve's duplicate check, since the
                // grouping above already left one row per scheduled item.
                DayBookings(reservations, row.Platform, local).Add(new Reservation { Platform = row.Platform, Account = row.AccountId,
                    Hash = HashOf(row), Remote = row.RemoteId, Time = row.ScheduledUtc });
            }
            // Platforms with a local post whose time cannot be converted, or a staged move with no
            // target, are collected here. No destination on them is placed.
            var invalidLocal = new HashSet<string>();
            foreach (var post in localPosts)
            {
                Video local = state.Videos.FirstOrDefault(v => v.WorkspaceId == workspace && v.Id == post.VideoId);
                DateTime target;
                try { target = Engine.ToUtc(post.LocalTime, post.TimeZoneId); }
                catch (Exception x) when (x is ArgumentException || x is TimeZoneNotFoundException || x is InvalidTimeZoneException)
                { invalidLocal.Add(post.Platform); continue; }
                // Account is null, so the post counts against every account on its platform.
                Reserve(reservations, zone, post.Platform, null, local == null ? null : local.Hash, post.RemoteId, target);
            }
            // Manual and Held receipts, and receipts without a valid target instant, reserve
            // nothing.
            foreach (var receipt in receipts.Where(r => r.Status != "Manual" && r.Status != Held && Instant(r.TargetUtcTicks).HasValue))
                Reserve(reservations, zone, receipt.Platform, receipt.AccountId, receipt.SourceHash, null, Instant(receipt.TargetUtcTicks).Value);
            foreach (var move in staged)
            {
                if (move.TargetUtc == null) invalidLocal.Add(move.Platform);
                else Reserve(reservations, zone, move.Platform, move.Account, null, move.RemoteId, move.TargetUtc.Value);
            }
            var library = state.Videos.Where(v => v.WorkspaceId == workspace).ToList();
            if (selectedSources != null)
            {
                // A batch cannot be combined with single or recovery, must be non-empty, and every
                // entry must name a library video with that exact hash that passes Sha and does
                // not need review.
                if (single != null || recoveryHashes != null || selectedSources.Count == 0 ||
                    selectedSources.Any(pair => !BatchPublishingPlanner.Sha(pair.Value) || !library.Any(v => v.Id == pair.Key && v.Hash == pair.Value && !v.NeedsReview)))
                    throw new ArgumentException("A selected video changed. Review your batch again.");
            }
            if (single != null && (single.WorkspaceId != workspace || !library.Any(v => v.Id == single.Id && v.Hash == single.Hash)))
                throw new ArgumentException("The selected source is no longer in this creator’s library.");
            // Instant returns null for unset ticks, and a null target never compares greater than
            // nowUtc, so such receipts are not counted here.
            var futureIntents = new HashSet<string>(receipts.Where(r => Instant(r.TargetUtcTicks) > nowUtc).Select(r => r.SourceHash));
            var scheduledSources = new HashSet<string>(entries.Where(e => e.ScheduledUtc > nowUtc && e.Status == "Scheduled" && Fresh(e.ObservedUtc, nowUtc)).Select(HashOf).Where(h => !string.IsNullOrEmpty(h)));
            // Copies sharing a hash collapse to one, preferring a copy not needing review, then
            // the lowest id. Videos with future receipts come first, then ones freshly seen
            // scheduled, then by id. That order decides who gets scarce capacity.
            var candidates = library
                .Where(v => single == null || (v.Id == single.Id && v.Hash == single.Hash))
                .Where(v => !v.RemovedFromLibrary || (recoveryHashes != null && recoveryHashes.Contains(v.Hash)))
                .Where(v => selectedSources == null || selectedSources.ContainsKey(v.Id))
                .Where(v => recoveryHashes == null || recoveryHashes.Contains(v.Hash))
                .GroupBy(v => string.IsNullOrEmpty(v.Hash) ? "id:" + v.Id : v.Hash)
                .Select(g => g.OrderBy(v => v.NeedsReview).ThenBy(v => v.Id, StringComparer.Ordinal).First())
                .OrderByDescending(v => futureIntents.Contains(v.Hash))
                .ThenByDescending(v => scheduledSources.Contains(v.Hash))
                .ThenBy(v => v.Id, StringComparer.Ordinal);
            // Candidate slots come only from the scanned local date range.
            var slots = WorkspaceSlots(settings, zone, scan.From.Date, scan.Through.Date, nowUtc).ToList();
            foreach (var video in candidates)
            {
                // Inventory is matched on workspace, id and hash together, so a replaced source
                // gets no stale coverage.
                InboxVideoCoverage item = (inventory ?? new List<InboxVideoCoverage>()).FirstOrDefault(i => i.WorkspaceId == workspace && i.VideoId == video.Id && i.SourceHash == video.Hash);
                var origins = Platforms.Select(p => Inspect(workspace, video, item, p, entries, scan, receipts, nowUtc, localPosts, staged,
                    single != null || selectedSources != null, settings.AutoPublishAllowUnlinked)).ToList();
                // Single throws if a platform appears twice in origins; Platforms has four
                // distinct names, so each selected platform matches exactly one.
                var destinations = selected.Select(p => origins.Single(d => d.Row.Platform == p)).ToList();
                bool alreadyTracked = receipts.Any(r => r.SourceHash == video.Hash && selected.Contains(r.Platform) && Unfinished(r.Status));
                // Automatic scanning may plan a video that already has known unfinished
                // destinations or already-scheduled work.
                if (single == null && selectedSources == null && !alreadyTracked && !origins.Any(d => d.HasRelease)) continue;
                var row = new CommandPlannedRelease { Source = video, Destinations = destinations.Select(d => d.Row).ToList() };
                output.Add(row);
                // Receipts are ordered newest first, so the First/FirstOrDefault picks below take
                // the most recently updated one.
                var retained = destinations.Where(d => d.Previous != null).Select(d => d.Previous).OrderByDescending(r => r.UpdatedUtc).ToList();
                // Set only when an unfinished receipt's target has already passed and no time was
                // requested; reusable rows then keep their existing copies as they are.
                bool reuseOriginalSlots = !requestedUtc.HasValue && retained.Any(r => Unfinished(r.Status) && Instant(r.TargetUtcTicks) <= nowUtc);
                row.OriginalUtc = retained.Select(r => Instant(r.OriginalUtcTicks)).FirstOrDefault(t => t.HasValue);
                // Target precedence is the requested time, then the newest receipt target still in
                // the future, then the future existing time shared by the most platforms, ties
                // going to the earliest. E.g. copies at 10:00 on two platforms and 12:00 on one
                // give 10:00.
                row.TargetUtc = requestedUtc ?? retained.Select(r => Instant(r.TargetUtcTicks)).FirstOrDefault(t => t > nowUtc) ??
                    origins.Where(d => d.Existing != null && d.Existing.ScheduledUtc > nowUtc).GroupBy(d => d.Existing.ScheduledUtc)
                        .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => (DateTime?)g.Key).FirstOrDefault();
                if (!row.TargetUtc.HasValue)
                {
                    var available = destinations.Where(d => d.CanPlace && !invalidLocal.Contains(d.Row.Platform)).ToList();
                    if (available.Count > 0)
                    {
                        int bestFill = 0;
                        // Slots arrive ordered by local day then time of day, and only a strictly
                        // greater fill replaces the best. So with three placeable rows, fills of 2
                        // at 09:00 and 2 at 18:00 keep 09:00.
                        foreach (var slot in slots)
                        {
                            // Slots rejected by Engine.IsPostingSlot are never chosen.
                            if (!Engine.IsPostingSlot(slot)) continue;
                            int fill = available.Count(d => HasRoom(reservations, d, slot, limit, zone, video.Hash));
                            if (fill > bestFill)
                            {
                                row.TargetUtc = slot; bestFill = fill;
                                // A slot that can fill every placeable account is
                                // guaranteed to be the maximum fill possible.
                                if (fill == available.Count) break;
                            }
                        }
                    }
                }
                // When nothing older is known, the newly chosen target becomes the original time.
                row.OriginalUtc = row.OriginalUtc ?? row.TargetUtc;
                foreach (var d in destinations)
                {
                    // Only statuses that meant a copy was already in place can keep that copy
                    // while its receipt is overdue.
                    bool reusableHold = reuseOriginalSlots && d.Existing != null && d.Previous != null &&
                        new[] { Covered, "Scheduled", "Scheduled in MM" }.Contains(d.Previous.Status);
                    if (reusableHold)
                    {
                        Set(d.Row, d.Existing.AppManaged ? "Scheduled in MM" : Covered, "The existing copy keeps its scheduled time.");
                        continue;
                    }
                    // A mismatch here is held only for batch runs, or for recovery when the
                    // receipt asked to keep its time. Otherwise it falls through and may become a
                    // move.
                    bool mismatch = d.Existing != null && d.Existing.ScheduledUtc != row.TargetUtc;
                    if (mismatch && (selectedSources != null || (recoveryHashes != null && d.Previous != null && d.Previous.KeepExistingTime)))
                    {
                        Set(d.Row, Held, "This video already has a different scheduled time. Review it in Visual Scheduler.");
                        continue;
                    }
                    if (d.Existing != null && d.Existing.ScheduledUtc == row.TargetUtc)
                    {
                        Set(d.Row, d.Existing.AppManaged ? "Scheduled in MM" : Covered, d.Existing.AppManaged ? "MM has this video queued for the selected time." : "The exact video is already scheduled at this time."); continue;
                    }
                    // Rows Inspect did not mark placeable keep the status and reason Inspect set.
                    if (d.CanPlace)
                    {
                        if (!row.TargetUtc.HasValue) Set(d.Row, Held, "No available posting time in the checked period.");
                        else
                        {
                            var target = row.TargetUtc.Value;
                            if (!Engine.IsPostingSlot(target)) { Set(d.Row, Held, "Choose a five-minute posting time, such as 7:00, 7:05 or 7:10."); continue; }
                            var localTarget = TimeZoneInfo.ConvertTimeFromUtc(target, zone);
                            var parsedLocal = localTarget.Date;
                            // Local dates outside the scan cannot have been checked for conflicts,
                            // so they are held.
                            if (parsedLocal < scan.From.Date || parsedLocal > scan.Through.Date) { Set(d.Row, Held, "Refresh schedule coverage for the selected date."); continue; }
                            if (invalidLocal.Contains(d.Row.Platform) || !HasRoom(reservations, d, target, limit, zone, video.Hash)) { Set(d.Row, Held, "This account already has a reservation or has reached its daily limit."); continue; }
                            // With an existing copy, the plan is a schedule change of that copy
                            // rather than a new post.
                            if (d.Existing != null)
                            {
                                // Build only a routine exact-source schedule move.
                                ConformanceScheduleEntry expected = d.Existing;
                                var move = new UnifiedCorrectionAction { WorkspaceId = workspace, Platform = expected.Platform, AccountId = expected.AccountId,
                                    RemoteId = expected.RemoteId, ObservationKey = expected.ObservationKey,
                                    MediaKey = "source-sha256:" + video.Hash, Kind = "ScheduleUpdate",
                                    OldUtc = expected.ScheduledUtc, NewUtc = target, ObservedUtc = expected.ObservedUtc,
                                    Fields = new List<string> { "Schedule" }, Title = expected.Title, Status = "Prepared" };
                                // The id is derived from the prepared action, so it is filled in
                                // after every other field.
                                move.Id = UnifiedScheduleCorrection.ActionId(move);
                                // Moves that UnifiedScheduleCorrection.IsRoutineMove does not
                                // accept are held for manual review.
                                if (!UnifiedScheduleCorrection.IsRoutineMove(move, nowUtc)) { Set(d.Row, Held, "Review this platform’s existing scheduled copy."); continue; }
                                d.Row.Move = move;
                                Set(d.Row, Move, "Move the existing post to the shared time.");
                            }
                            // Both new placements and moves are booked, so later candidates in
                            // this run see the reduced capacity.
                            Reserve(reservations, zone, d.Row.Platform, d.Row.AccountId, video.Hash, null, target);
                        }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Starts from a held row and returns at the first check that decides the outcome. The
        /// account is the only current account, else the inventory claim's account if it is among
        /// the current ones, else unresolved.
        /// </summary>
        private static CommandPostPlanner.Destination Inspect(string workspace, Video video, InboxVideoCoverage item, string platform,
            List<ConformanceScheduleEntry> entries, ConformanceSnapshot scan, List<CommandReleaseDestination> receipts,
            DateTime now, List<ScheduledPost> localPosts, List<BoardMoveRequest> staged, bool explicitlySelected, bool allowUnlinked)
        {
            var row = new CommandPlannedDestination { Platform = platform };
            var d = new Destination { Row = row };
            Set(row, Held, "Connect and check this account.");
            var current = scan.Coverage.Where(c => c.WorkspaceId == workspace && c.Platform == platform && c.IdentityCurrent && !string.IsNullOrWhiteSpace(c.AccountId)).ToList();
            var accountIds = current.Select(c => c.AccountId).Distinct().ToList();
            var claim = item == null || item.Platforms == null ? null : item.Platforms.FirstOrDefault(p => p.Platform == platform);
            row.AccountId = accountIds.Count == 1 ? accountIds[0] : claim != null && accountIds.Contains(claim.AccountId) ? claim.AccountId : null;
            // Computed before the account check so a retained receipt is known even when no
            // account resolves. An account-less receipt matches only while it is Held.
            d.Previous = receipts.Where(r => r.SourceHash == video.Hash && r.Platform == platform && (r.AccountId == row.AccountId || (string.IsNullOrEmpty(r.AccountId) && r.Status == Held)))
                .OrderByDescending(r => r.UpdatedUtc).FirstOrDefault();
            if (row.AccountId == null) return d;
            // A claim about another account is ignored for matching.
            if (claim != null && claim.AccountId != row.AccountId) claim = null;
            // Matches are entries on this account whose confirmed media hash is the video's, or
            // entries with no confirmed hash that the claim links by remote id or observation key.
            var matches = entries.Where(e => e.Platform == platform && e.AccountId == row.AccountId && ((!string.IsNullOrEmpty(video.Hash) && HashOf(e) == video.Hash) ||
                (HashOf(e) == null && SameRemote(claim, e)))).ToList();
            var future = matches.Where(e => e.Status == "Scheduled" && e.ScheduledUtc > now && Fresh(e.ObservedUtc, now)).ToList();
            // HasRelease lets Build keep automatically scanned videos that already have scheduled
            // or published evidence here.
            d.HasRelease = future.Count > 0 || matches.Any(e => e.Status == "Published" && Fresh(e.ObservedUtc, now)) ||
                (claim != null && claim.HasSourceMatch && (claim.Status == "Published" || claim.Status == "Scheduled"));
            if (video.NeedsReview || !BatchPublishingPlanner.Sha(video.Hash) || item == null || item.SourceNeedsReview) { Set(row, Held, "Verify the original library video."); return d; }
            if (future.Count > 1) { Set(row, Held, "Multiple future copies match this video. Choose which copy to move."); return d; }
            d.Existing = future.SingleOrDefault();
            // A click only says intent. After a timeout or app restart, first look
            // for a distinctive publish confirmation at the exact submitted UTC
            // instant; otherwise defer rather than double-post.
            if (d.Previous != null && d.Previous.CheckFirst)
            {
                var intended = Instant(d.Previous.TargetUtcTicks);
                if (d.Existing == null && intended.HasValue && intended <= now)
                {
                    // A proof must be a fresh, non-app-managed published entry with a remote id,
                    // timed at or up to one minute after the intended instant. E.g. intended
                    // 10:00:00 accepts 10:00:40 but not 10:01:00. Exactly one proof is required.
                    var proofs = matches.Where(e => !e.AppManaged && e.Status == "Published" && !string.IsNullOrWhiteSpace(e.RemoteId) && Fresh(e.ObservedUtc, now) &&
                        e.ScheduledUtc <= e.ObservedUtc && e.ScheduledUtc <= now && e.ScheduledUtc >= intended.Value && (e.ScheduledUtc - intended.Value).TotalMinutes < 1).ToList();
                    if (proofs.Count == 1) { Set(row, Covered, "The platform confirmed the published video at its release time."); return d; }
                }
                // An existing copy counts only when it sits exactly at the receipt's target
                // instant.
                if (d.Existing == null || d.Existing.ScheduledUtc != Instant(d.Previous.TargetUtcTicks)) { d.Existing = null; Set(row, Held, "Checking the earlier submission for its exact destination and time."); return d; }
                Set(row, d.Existing.AppManaged ? "Scheduled in MM" : Covered, "The exact video was found at the original release time."); return d;
            }
            if (d.Existing == null)
            {
                if (matches.Any(e => e.Status == "Published" && Fresh(e.ObservedUtc, now)) || (claim != null && claim.HasSourceMatch && claim.Status == "Published"))
                { Set(row, Covered, "This account has already published the video."); return d; }
            }
            // Check first instead of creating another visible copy.
            if (d.Existing == null && d.Previous != null && new[] { "Scheduled", "Scheduled in MM", Covered }.Contains(d.Previous.Status)) { Set(row, Held, "Recheck the earlier scheduling result."); return d; }
            // A copy without a remote id, a claim listing several remote ids, or several scheduled
            // matches leaves the copy ambiguous.
            if (d.Existing != null && (d.Existing.RemoteId == null || (claim != null && claim.RemoteIds != null && claim.RemoteIds.Count > 1) || matches.Count(e => e.Status == "Scheduled") > 1)) { d.Existing = null; Set(row, Held, "Confirm which scheduled copy belongs to this release."); return d; }
            // A staged move on this copy, or an unsent local plan for this video, means this row
            // is left alone.
            if (staged.Any(m => m.Platform == platform && (string.IsNullOrEmpty(m.Account) || m.Account == row.AccountId) && d.Existing != null && (m.RemoteId == d.Existing.RemoteId || (string.IsNullOrEmpty(m.RemoteId) && m.BeforeUtc == d.Existing.ScheduledUtc))) ||
                localPosts.Any(p => p.Platform == platform && p.VideoId == video.Id && string.IsNullOrEmpty(p.RemoteId) && (p.Status == "Prepared" || p.Status == "Needs attention"))) { d.Existing = null; Set(row, Held, "This video already has a calendar edit or local plan."); return d; }
            // Findings with no platform apply to every platform, and any incomplete or stale
            // coverage row for this account blocks placement.
            if ((scan.Result.Findings != null && scan.Result.Findings.Any(f => (f.Platform == platform || string.IsNullOrEmpty(f.Platform)) && (f.Kind == "UnplacedTargets" || f.Kind == "RefreshFailed" || f.Kind == "SourceReadIssue"))) ||
                current.Any(c => c.AccountId == row.AccountId && (!c.Complete || !Fresh(c.ObservedUtc, now)))) { Set(row, Held, "This account’s schedule coverage is incomplete."); return d; }
            bool previousRelease = d.Previous != null && d.Previous.ExplicitRelease;
            // YouTube only: the workspace setting plus an explicit selection or earlier explicit
            // release allows uploading when the claim is unknown and nothing matches.
            bool optInUnlinkedUpload = platform == "YouTube" && allowUnlinked && (explicitlySelected || previousRelease) &&
                (claim != null && claim.Status == "Unknown" && !claim.HasSourceMatch && !claim.PreviouslyPublished) && matches.Count == 0;
            // Without that opt-in, a new copy needs the claim to report Missing with no source
            // match, no earlier publish and no matches.
            if (!optInUnlinkedUpload && d.Existing == null && (claim == null || claim.Status != Missing || claim.HasSourceMatch || claim.PreviouslyPublished || matches.Count > 0)) { Set(row, Held, "The platform has not confirmed that this copy is missing."); return d; }
            d.CanPlace = true;
            Set(row, d.Existing == null ? Missing : Move, optInUnlinkedUpload ? "Your upload preference allows older unlinked videos." : d.Existing == null ? "Ready to schedule." : "Existing copy found.");
            return d;
        }

        /// <summary>
        /// Held and Manual count as unfinished, so receipts in those states still keep a video
        /// tracked.
        /// </summary>
        private static bool Unfinished(string status)
        {
            return status == Held || status == "Dispatching" || status == "Check delivery" || status == "Manual" || status == "Scheduled in MM";
        }

        private static void Set(CommandPlannedDestination row, string status, string reason)
        {
            row.Status = status;
            row.Reason = reason;
        }

        /// <summary>
        /// Fresh means observed in the last 24 hours and no more than five minutes ahead of now.
        /// E.g. at 12:00, 12:04 is fresh and 12:06 is not.
        /// </summary>
        private static bool Fresh(DateTime observed, DateTime now)
        {
            return observed.Kind == DateTimeKind.Utc && observed > now.AddHours(-24) && observed <= now.AddMinutes(5);
        }

        /// <summary>
        /// Slot texts that fail "H:mm"/"HH:mm" parsing are skipped and repeated times collapse.
        /// Times are yielded by local day, then time of day.
        /// </summary>
        private static IEnumerable<DateTime> WorkspaceSlots(Settings settings, TimeZoneInfo zone, DateTime from, DateTime through, DateTime now)
        {
            // Use the creator’s saved posting rhythm, not every five-minute grid
            // slot. This avoids packing many unrelated accounts onto :00/:05.
            var usable = new SortedSet<TimeSpan>();
            foreach (var raw in settings.Slots ?? new List<string>())
            {
                DateTime parsed;
                if (DateTime.TryParseExact(raw, new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                    usable.Add(parsed.TimeOfDay);
            }
            for (var local = from; local <= through; local = local.AddDays(1))
            {
                foreach (var time in usable)
                {
                    var naive = DateTime.SpecifyKind(local + time, DateTimeKind.Unspecified);
                    // Local times skipped or repeated by a daylight-saving change are left out,
                    // since they have no single UTC instant.
                    if (zone.IsInvalidTime(naive) || zone.IsAmbiguousTime(naive)) continue;
                    var utc = TimeZoneInfo.ConvertTimeToUtc(naive, zone);
                    // Keep a normal planning horizon.
                    if (utc >= now.AddMinutes(30) && utc <= now.AddDays(28)) yield return utc;
                }
            }
        }

        /// <summary>
        /// Creates and stores an empty list on first access, so lookups from HasRoom also add keys.
        /// </summary>
        private static List<Reservation> DayBookings(Dictionary<Tuple<string, DateTime>, List<Reservation>> bookings, string platform, DateTime day)
        {
            var k = Tuple.Create(platform, day); List<Reservation> result; if (!bookings.TryGetValue(k, out result)) bookings[k] = result = new List<Reservation>(); return result;
        }

        /// <summary>
        /// Counts that day's bookings on this platform that apply to this account, leaving out the
        /// copy being moved and this video's own booking at this instant. E.g. with limit 2 and one
        /// other booking at 09:00, 18:00 has room; with two, it does not.
        /// </summary>
        private static bool HasRoom(Dictionary<Tuple<string, DateTime>, List<Reservation>> reservations, Destination d, DateTime target, int limit, TimeZoneInfo zone, string hash)
        {
            var day = TimeZoneInfo.ConvertTimeFromUtc(target, zone).Date;
            var existing = DayBookings(reservations, d.Row.Platform, day).Where(r => (r.Account == null || r.Account == d.Row.AccountId) &&
                !(d.Existing != null && !string.IsNullOrEmpty(r.Remote) && r.Remote == d.Existing.RemoteId) &&
                !(r.Hash == hash && r.Time == target)).ToList();
            // Beyond the count, a slot is refused if another booking uses the same instant or the
            // same video already sits on that day.
            return existing.Count < limit && !existing.Any(r => r.Time == target || r.Hash == hash);
        }

        /// <summary>
        /// Skips a booking already recorded at the same instant on a compatible account with the
        /// same remote id or hash, so repeated sources do not count twice.
        /// </summary>
        private static void Reserve(Dictionary<Tuple<string, DateTime>, List<Reservation>> schedule, TimeZoneInfo zone, string platform, string account, string hash, string remote, DateTime time)
        {
            var rows = DayBookings(schedule, platform, TimeZoneInfo.ConvertTimeFromUtc(time, zone).Date);
            if (rows.Any(r => r.Time == time && r.Platform == platform && (r.Account == account || r.Account == null || account == null) && ((!string.IsNullOrEmpty(remote) && r.Remote == remote) || (!string.IsNullOrEmpty(hash) && r.Hash == hash)))) return;
            rows.Add(new Reservation { Platform = platform, Account = account, Hash = hash, Remote = remote, Time = time });
        }

        /// <summary>
        /// Zero, negative or out-of-range ticks give null, so an unset tick value means no time.
        /// </summary>
        private static System.Nullable<DateTime> Instant(long ticks)
        {
            return ticks > 0 && ticks <= DateTime.MaxValue.Ticks ? (DateTime?)new DateTime(ticks, DateTimeKind.Utc) : null;
        }

        /// <summary>
        /// Only media-confirmed entries whose key has the source prefix yield a hash; everything
        /// else gives null.
        /// </summary>
        private static string HashOf(ConformanceScheduleEntry row)
        {
            return row.MediaConfirmed && (row.MediaKey ?? "").StartsWith("source-sha256:", StringComparison.Ordinal) ? row.MediaKey.Substring("source-sha256:".Length) : null;
        }

        /// <summary>
        /// Links an entry lacking a confirmed hash to the claim through its remote id or
        /// observation key, and only when the claim itself matched the source.
        /// </summary>
        private static bool SameRemote(InboxPlatformCoverage claim, ConformanceScheduleEntry row)
        {
            return claim != null && claim.HasSourceMatch && ((!string.IsNullOrEmpty(row.RemoteId)
                    && claim.RemoteIds != null && claim.RemoteIds.Contains(row.RemoteId)) ||
                  (!string.IsNullOrEmpty(row.ObservationKey) && claim.ObservationKeys != null
                    && claim.ObservationKeys.Contains(row.ObservationKey)));
        }
    }
}
