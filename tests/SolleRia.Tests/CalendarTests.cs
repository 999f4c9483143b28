/*
 * Exercises the scheduling side of the app against temporary files and an in-memory AppState: the
 * board draft, filling empty days, batch planning and its saved batch, the write-ahead delivery
 * record, the posting-rule checks, the cross-workspace calendar read, command release planning and
 * schedule-read coverage. Each test builds its sources with Source, which writes and hashes a real
 * file under a per-instance temp folder. It builds its state with State, which fixes one
 * workspace, the Eastern zone, two daily slots, one post a day and YouTube. Day and Local turn
 * offsets from today in that zone into the stored "yyyy-MM-dd HH:mm" strings, so expectations
 * follow the current date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// The calendar jobs: the visual scheduler's draft, filling empty dates, batch planning with its
    /// saved release times, the command delivery record written ahead, the master calendar read
    /// across workspaces, a command release planned, and the posting rules.
    /// </summary>
    public class CalendarTests : IDisposable
    {
        /// <summary>
        /// The zone is named by its Windows id; Day, the expected strings and every stored
        /// TimeZoneId use it, so local-time expectations and UTC expectations stay in step.
        /// </summary>
        const string Workspace = "creator-1", Zone = "Eastern Standard Time";
        /// <summary>
        /// A new folder name for each test instance, so repeated runs never share source files or
        /// batch folders.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "calendar-tests-" + Guid.NewGuid().ToString("N"));
        readonly TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(Zone);

        /// <summary>
        /// The folder exists before any Source call writes into it.
        /// </summary>
        public CalendarTests() { Directory.CreateDirectory(root); }
        /// <summary>
        /// Recursive delete removes every source file and the batches folder with it.
        /// </summary>
        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        /// <summary>A reviewed library video backed by a real file, as an import records it.</summary>
        Video Source(string id, int minutesOld = 0)
        {
            // Each file's bytes include its id, so every source gets its own hash unless a test
            // overwrites Hash, as the batch test does for its copy.
            string path = Path.Combine(root, id + ".mp4");
            File.WriteAllBytes(path, System.Text.Encoding.UTF8.GetBytes("video " + id));
            // Ages come from a fixed instant, not the clock: minutesOld 30 gives a write time 30
            // minutes before minutesOld 0, which is how the fill and batch tests decide which
            // source is older.
            File.SetLastWriteTimeUtc(path, new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc).AddMinutes(-minutesOld));
            // Length and ModifiedUtc are read back after the write time is set, so the record
            // matches the file on disk.
            return new Video { Id = id, WorkspaceId = Workspace, Path = path, Name = id + ".mp4", Title = id, Hash = UpdateClient.Sha256(path),
                Length = new FileInfo(path).Length, ModifiedUtc = File.GetLastWriteTimeUtc(path) };
        }

        /// <summary>
        /// Two slots a day (09:00 and 18:00), at most one post a day and YouTube only; tests widen
        /// these settings when a case needs more.
        /// </summary>
        AppState State(params Video[] videos)
        {
            var state = new AppState { ActiveWorkspaceId = Workspace };
            state.Workspaces.Add(new Workspace { Id = Workspace, Name = "Creator" });
            state.Settings.TimeZoneId = Zone; state.Settings.Slots = new List<string> { "09:00", "18:00" };
            state.Settings.MaxPerDay = 1; state.Settings.Platforms = new List<string> { "YouTube" };
            state.Videos.AddRange(videos);
            return state;
        }

        /// <summary>A local day a few days ahead in the workspace zone.</summary>
        DateTime Day(int ahead) { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone).Date.AddDays(ahead); }
        /// <summary>
        /// Invariant culture keeps digits and separators fixed, so these strings compare equal to
        /// the LocalTime values the engine and the draft store.
        /// </summary>
        static string Local(DateTime time) { return time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); }

        [Fact]
        public void BoardPlanIsMadeMovedUndoneAndSaved()
        {
            // The board test covers the draft's whole life: add, move, undo, then save through the
            // persist callback.
            var video = Source("clip");
            var state = State(video);
            var draft = new VisualScheduleDraft(state, Workspace);
            // One Add with two platforms makes one row per platform, which is why the move takes
            // every row id and Save later returns two posts.
            draft.Add(video.Id, Day(3).AddHours(9), new[] { "YouTube", "TikTok" });
            var ids = draft.Rows.Select(r => r.Id).ToList();
            // The move sets every listed row to Day(4) 18:00; Undo then puts all of them back at
            // Day(3) 09:00, so one move is undone as a unit.
            draft.Move(ids, Day(4).AddHours(18), null);
            Assert.All(draft.Rows, r => Assert.Equal(Local(Day(4).AddHours(18)), r.LocalTime));
            draft.Undo();
            Assert.All(draft.Rows, r => Assert.Equal(Local(Day(3).AddHours(9)), r.LocalTime));
            // HasChanges stays true after Undo because the Add itself is still pending.
            Assert.True(draft.HasChanges);
            // Nothing reaches the state until Save, and Save writes through the persist step.
            Assert.Empty(state.Posts);
            AppState persisted = null;
            // Save returns the posts it stored and hands the state to the persist callback;
            // afterwards the draft reports no changes and no undo history.
            var saved = draft.Save(state, s => persisted = s);
            Assert.NotNull(persisted);
            Assert.Equal(2, saved.Count);
            Assert.Equal(new[] { "TikTok", "YouTube" }, state.Posts.Select(p => p.Platform).OrderBy(p => p));
            // Each saved post keeps the time given to Add, the workspace zone and the status
            // Prepared.
            Assert.All(state.Posts, p => { Assert.Equal("Prepared", p.Status); Assert.Equal(Local(Day(3).AddHours(9)), p.LocalTime); Assert.Equal(Zone, p.TimeZoneId); });
            Assert.False(draft.HasChanges);
            Assert.False(draft.CanUndo);
        }

        [Fact]
        public void BoardSaveRefusesASecondSameDayPlanOfAVideoAlreadyStored()
        {
            var video = Source("clip");
            // MaxPerDay is raised to 2 so the daily limit cannot be what refuses; the refusal
            // comes from the same video already stored for YouTube on that day.
            var state = State(video); state.Settings.MaxPerDay = 2;
            state.Posts.Add(new ScheduledPost { Id = "p1", WorkspaceId = Workspace, VideoId = video.Id, Platform = "YouTube",
                LocalTime = Local(Day(3).AddHours(9)), TimeZoneId = Zone, Status = "Prepared", RemoteId = "" });
            var draft = new VisualScheduleDraft(state, Workspace);
            draft.Add(video.Id, Day(3).AddHours(18), new[] { "YouTube" });
            // Save throws before writing anything, so the state still holds only the stored post.
            var refused = Assert.Throws<InvalidOperationException>(() => draft.Save(state, s => { }));
            Assert.Contains("already planned", refused.Message);
            Assert.Single(state.Posts);
        }

        [Fact]
        public void EmptyDatesAreFilledWithinThePostingRules()
        {
            // Ages 30, 20, 10 and 40 minutes make planned and unreviewed older than oldest, yet
            // the expectations below show both passed over, so oldest and then newer are used.
            var planned = Source("planned", 30); var oldest = Source("oldest", 20); var newer = Source("newer", 10);
            var unreviewed = Source("unreviewed", 40); unreviewed.NeedsReview = true;
            var state = State(planned, oldest, newer, unreviewed);
            // Tomorrow already holds a plan, so it is not topped up.
            state.Posts.Add(new ScheduledPost { Id = "p0", WorkspaceId = Workspace, VideoId = planned.Id, Platform = "YouTube",
                LocalTime = Local(Day(1).AddHours(18)), TimeZoneId = Zone, Status = "Prepared", RemoteId = "" });
            // Instagram's queue already holds the day after tomorrow, read as "Run audit" reads it.
            state.Settings.Platforms.Add("Instagram");
            // Observation times sit a minute before the current time that Project is given.
            var now = DateTime.UtcNow.AddMinutes(-1);
            // The Instagram queue read is complete, has a current identity, covers Day(1) to
            // Day(3) and holds one entry at Day(2) 12:00 local converted to UTC; Project turns it
            // into the bookings AutoFill respects.
            var booked = ExternalScheduleAudit.Project(Workspace, new ConformanceSnapshot {
                Result = new ScheduleConformanceResult { Findings = new List<ConformanceFinding>() }, From = Day(1), Through = Day(3),
                Coverage = new List<ConformanceCoverage> { new ConformanceCoverage { WorkspaceId = Workspace, Platform = "Instagram", AccountId = "ig",
                    Complete = true, IdentityCurrent = true, ObservedUtc = now } },
                Entries = new List<ConformanceScheduleEntry> { new ConformanceScheduleEntry { WorkspaceId = Workspace, Platform = "Instagram", AccountId = "ig",
                    RemoteId = "1790", Status = "Scheduled", ScheduledUtc = TimeZoneInfo.ConvertTimeToUtc(Day(2).AddHours(12), zone), ObservedUtc = now } } }, zone, DateTime.UtcNow);
            // Three days for two platforms: YouTube skips Day(1), which p0 holds, and fills Day(2)
            // and Day(3); Instagram skips the booked Day(2) and fills Day(1) and Day(3), so 4
            // posts are made.
            int created = Engine.AutoFill(state, Workspace, 3, booked);
            Assert.Equal(4, created);
            var added = state.Posts.Where(p => p.Id != "p0" && p.Platform == "YouTube").OrderBy(p => p.LocalTime).ToList();
            // One post a day at the first slot, oldest source first; the unreviewed one is left out.
            Assert.Equal(new[] { Local(Day(2).AddHours(9)), Local(Day(3).AddHours(9)) }, added.Select(p => p.LocalTime));
            Assert.Equal(new[] { oldest.Id, newer.Id }, added.Select(p => p.VideoId));
            // Filled posts are Prepared and not Verified.
            Assert.All(added, p => { Assert.Equal("Prepared", p.Status); Assert.False(p.Verified); });
            // The booked Instagram day is left to its queue.
            Assert.Equal(new[] { Local(Day(1).AddHours(9)), Local(Day(3).AddHours(9)) },
                state.Posts.Where(p => p.Platform == "Instagram").Select(p => p.LocalTime).OrderBy(t => t));
        }

        [Fact]
        public void BatchOfVideosIsPlannedAndPersistedWithItsReleaseTimes()
        {
            // 12:00 UTC is 07:00 in the zone in January (five hours behind), so planning starts on
            // the next local day.
            var now = new DateTime(2030, 1, 10, 12, 0, 0, DateTimeKind.Utc);
            // Sources a to d are 0 to 3 minutes old; the copy gets a's hash so it counts as the
            // same video.
            var sources = new[] { "a", "b", "c", "d" }.Select((id, i) => Source(id, i)).ToList();
            var duplicate = Source("a-copy"); duplicate.Hash = sources[0].Hash;
            var input = new BatchStartInput {
                WorkspaceId = Workspace, ChannelId = "UC" + new string('x', 22), IdentityCurrent = true, NowUtc = now,
                QueueComplete = true, QueueObservedUtc = now, TimeZoneId = Zone, Days = 4, MaxPerDay = 2,
                AudienceAuthorized = true, AiDisclosureAuthorized = true, SourceAssociationCoverageComplete = true,
                SourceCandidates = sources.Concat(new[] { duplicate }).ToList()
            };
            // 07:00 local is 12:00 UTC and 19:00 local is 00:00 UTC the next day, so the expected
            // list is 07:00 on three successive days followed by 19:00 on the first day.
            var plan = BatchPublishingPlanner.Create(input);
            // Each day's 07:00 is used before any 19:00, starting tomorrow in the channel's zone.
            var expected = new[] {
                new DateTime(2030, 1, 11, 12, 0, 0, DateTimeKind.Utc), new DateTime(2030, 1, 12, 12, 0, 0, DateTimeKind.Utc),
                new DateTime(2030, 1, 13, 12, 0, 0, DateTimeKind.Utc), new DateTime(2030, 1, 12, 0, 0, 0, DateTimeKind.Utc) };
            Assert.Equal(expected, plan.Items.Select(i => i.TargetUtc));
            Assert.Equal(new[] { "a", "b", "c", "d" }, plan.Items.Select(i => i.SourceVideoId));
            // The copy is left out of the items and named in a note instead.
            Assert.Contains(plan.Notes, n => n.Contains("a-copy"));

            var folder = Path.Combine(root, "batches");
            // A second repository over the same folder reads what the first one wrote, as a
            // restarted session would.
            new BatchRepository(folder).Create(plan);
            // Another session (a restart) reads the saved batch back and must resume it explicitly.
            var reloaded = new BatchRepository(folder).LoadLatest(Workspace);
            Assert.Equal(plan.Id, reloaded.Id);
            Assert.Equal(expected, reloaded.Items.Select(i => i.TargetUtc));
            Assert.All(reloaded.Items, i => Assert.Equal("Queued", i.State));
            // The reloaded batch keeps its UTC targets, has every item Queued and waits for the
            // user to resume it.
            Assert.True(reloaded.RequiresUserResume);
        }

        [Fact]
        public void CommandDeliveryRecordWrittenAheadIsRecoveredAfterAnInterruption()
        {
            var record = Path.Combine(root, "delivery.vault");
            // No file at the record path reads as no primary rather than as an error.
            Assert.False(CommandWriteAhead.HasPrimary(record));
            // A write cut off before its swap leaves only the side file: no second attempt starts.
            var side = record + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(side, "{}");
            File.WriteAllText(record + ".lock", "");
            // HasPrimary throws an IOException mentioning recovery instead of reporting the record
            // absent.
            var refused = Assert.Throws<IOException>(() => CommandWriteAhead.HasPrimary(record));
            Assert.Contains("needs recovery", refused.Message);
            // Recovery completes the swap; the record then stands and is read for delivery.
            File.Move(side, record);
            // Once the side file is moved into place the record is found, even though the lock
            // file is still present.
            Assert.True(CommandWriteAhead.HasPrimary(record));
            // An emptied record counts as damaged rather than absent.
            File.WriteAllText(record, "");
            // An empty record throws rather than returning false.
            Assert.Throws<IOException>(() => CommandWriteAhead.HasPrimary(record));
        }

        [Fact]
        public void PostingRulesRefuseOffGridTimesFullDaysAndNonexistentTimes()
        {
            // p1 holds Day(2) for YouTube, which is the daily cap of one.
            var first = Source("first"); var second = Source("second");
            var state = State(first, second);
            state.Posts.Add(new ScheduledPost { Id = "p1", WorkspaceId = Workspace, VideoId = first.Id, Platform = "YouTube",
                LocalTime = Local(Day(2).AddHours(9)), TimeZoneId = Zone, Status = "Prepared", RemoteId = "" });
            // 09:07 falls off the slot grid; the message is exactly the engine's interval hint.
            var offGrid = Assert.Throws<ArgumentException>(() => Engine.ValidateNewPlan(state, Workspace, second.Id, "YouTube", Local(Day(3).AddHours(9).AddMinutes(7)), Zone));
            Assert.Equal(Engine.PostingIntervalHint, offGrid.Message);
            // Day(2) 18:00 is on the grid but the day already holds p1.
            var full = Assert.Throws<InvalidOperationException>(() => Engine.ValidateNewPlan(state, Workspace, second.Id, "YouTube", Local(Day(2).AddHours(18)), Zone));
            Assert.Contains("daily posting limit", full.Message);
            // 2:30 on the morning clocks spring forward does not exist in the zone.
            var missing = Assert.Throws<ArgumentException>(() => Engine.ValidateNewPlan(state, Workspace, second.Id, "YouTube", "2030-03-10 02:30", Zone));
            Assert.Contains("does not exist", missing.Message);
            // The board refuses the same full day when a move would exceed it.
            var draft = new VisualScheduleDraft(state, Workspace);
            draft.Add(second.Id, Day(3).AddHours(9), new[] { "YouTube" });
            var id = draft.Rows.Single(r => r.VideoId == second.Id).Id;
            // A refused move changes nothing: the row keeps its Day(3) 09:00 time.
            var refused = Assert.Throws<InvalidOperationException>(() => draft.Move(new[] { id }, Day(2).AddHours(18), null));
            Assert.Contains("maximum number of videos", refused.Message);
            Assert.Equal(Local(Day(3).AddHours(9)), draft.Rows.Single(r => r.Id == id).LocalTime);
        }

        [Fact]
        public void MasterCalendarReadsTwoWorkspacesAndKeepsThemApart()
        {
            // Both creators hold the same TikTok account and post id in their native caches, each
            // with its own caption; the master calendar reads them through the shared reader.
            string first = "master-a-" + Guid.NewGuid().ToString("N"), second = "master-b-" + Guid.NewGuid().ToString("N");
            var folder = Path.Combine(Store.DataDirectory, "native-schedule-observations");
            // The files already present are noted so the finally block deletes only the ones this
            // test saved.
            var before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            var observed = DateTime.UtcNow.AddMinutes(-1);
            try
            {
                // Platform, account, remote id and time are the same in both workspaces and only
                // the caption differs, so any mixing between them shows as a wrong title.
                foreach (var workspace in new[] { first, second })
                    NativeScheduleObservations.Save(new NativeScheduleBatch { WorkspaceId = workspace, Platform = "TikTok", AccountId = "creator",
                        ObservedUtc = observed, Provenance = "platform-api", Complete = true,
                        Items = { new NativeScheduledItem { RemoteId = "7300", SourceIdentityKind = "platform-id", Title = "caption " + workspace, Status = "Scheduled",
                            ScheduledUtc = new DateTime(2030, 1, 11, 14, 0, 0, DateTimeKind.Utc), ObservedUtc = observed, Provenance = "platform-api" } } });
                // Under Mono the Studio and Planner caches (which name MainWindow) fail to load and
                // only add an issue each; the rest of the read goes on.
                var views = WorkspaceScheduleReader.ReadMany(new[] { first, second, first }, Zone);
                // The first workspace is listed twice but read once, and views come back in
                // first-seen order.
                Assert.Equal(new[] { first, second }, views.Select(v => v.WorkspaceId));
                foreach (var view in views)
                {
                    var item = Assert.Single(view.Items);
                    Assert.Equal(view.WorkspaceId, item.WorkspaceId);
                    Assert.Equal("caption " + view.WorkspaceId, item.Title);
                    // 14:00 UTC in January is 09:00 in the zone.
                    Assert.Equal("2030-01-11 09:00:00", item.LocalTime);
                    Assert.True(item.Verified);
                    Assert.False(item.Partial);
                }
            }
            finally { if (Directory.Exists(folder)) foreach (var file in Directory.GetFiles(folder).Except(before)) File.Delete(file); }
        }

        [Fact]
        public void CommandReleaseIsPlannedIntoTheFirstSlotWithRoom()
        {
            // 12:00 UTC on the day before the checked period begins.
            var now = new DateTime(2030, 1, 10, 12, 0, 0, DateTimeKind.Utc);
            const string channel = "UC-creator";
            var video = Source("release");
            var state = State(video);
            // The checked period's first day already holds another video at 09:00, its daily cap.
            var scan = new ConformanceSnapshot {
                Result = new ScheduleConformanceResult { WorkspaceId = Workspace, TimeZoneId = Zone },
                Coverage = new List<ConformanceCoverage> { new ConformanceCoverage { WorkspaceId = Workspace, Platform = "YouTube", AccountId = channel,
                    Complete = true, IdentityCurrent = true, ObservedUtc = now.AddMinutes(-5) } },
                Entries = new List<ConformanceScheduleEntry> { new ConformanceScheduleEntry { WorkspaceId = Workspace, Platform = "YouTube", AccountId = channel,
                    RemoteId = "other", Title = "Other", Status = "Scheduled", ScheduledUtc = new DateTime(2030, 1, 11, 14, 0, 0, DateTimeKind.Utc), ObservedUtc = now.AddMinutes(-5) } },
                From = new DateTime(2030, 1, 11), Through = new DateTime(2030, 1, 12) };
            // The inventory marks the video missing on YouTube for the channel, which becomes the
            // release's only destination and its MissingPlatforms.
            var inventory = new List<InboxVideoCoverage> { new InboxVideoCoverage { WorkspaceId = Workspace, VideoId = video.Id, SourceHash = video.Hash,
                Platforms = new List<InboxPlatformCoverage> { new InboxPlatformCoverage { Platform = "YouTube", AccountId = channel, Status = "Missing" } } } };
            // With MaxPerDay 1, the 09:00 entry (14:00 UTC) fills the first checked day, so the
            // release goes to the second day's first slot.
            var release = Assert.Single(CommandPostPlanner.Build(state, Workspace, scan, inventory, new[] { "YouTube" }, now, video));
            // 09:00 on the second day in New York.
            Assert.Equal(new DateTime(2030, 1, 12, 14, 0, 0, DateTimeKind.Utc), release.TargetUtc);
            // A new release starts with OriginalUtc equal to TargetUtc.
            Assert.Equal(release.TargetUtc, release.OriginalUtc);
            Assert.Equal(channel, Assert.Single(release.Destinations).AccountId);
            Assert.Equal(new[] { "YouTube" }, release.MissingPlatforms);
        }

        [Fact]
        public void ScheduleRead_CoversOnlyCompleteReadsWithinItsRange()
        {
            // Covers compares local dates, so 19:00 on the through date still counts.
            var tomorrow = new DateTime(2024, 5, 2);
            Assert.True(new ExternalScheduleSnapshot { Complete = true, FromLocalDate = tomorrow.AddDays(-1), ThroughLocalDate = tomorrow }.Covers(tomorrow.AddHours(19)));
            // A missing bound is open, as in the plan check; an incomplete read covers nothing.
            Assert.True(new ExternalScheduleSnapshot { Complete = true, ThroughLocalDate = tomorrow }.Covers(tomorrow));
            // A range ending the day before does not cover the day.
            Assert.False(new ExternalScheduleSnapshot { Complete = true, FromLocalDate = tomorrow.AddDays(-7), ThroughLocalDate = tomorrow.AddDays(-1) }.Covers(tomorrow));
            // An incomplete read covers nothing, even a date inside its bounds.
            Assert.False(new ExternalScheduleSnapshot { Complete = false, FromLocalDate = tomorrow, ThroughLocalDate = tomorrow }.Covers(tomorrow));
        }
    }
}
