/*
 * Two in-memory schedules, one for Instagram moves and one for TikTok replacements, let the tests
 * decide what a remote read returns and count every send. The tests follow the correction pipeline
 * in order. ScheduleConformanceAudit.RunHealth counts local days against a daily minimum and
 * maximum, and ScheduleCorrectionPlanner.Build turns that audit into actions.
 * ScheduleCorrectionPlanStore persists each action's status, and UnifiedCorrectionCoordinator
 * applies reviewed actions through platform adapters while keeping a journal in a folder. Each
 * test instance gets its own temporary root. All dates come from LocalDay and At, which start from
 * today in Eastern time, so the expected values hold on whatever day the tests run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// Instagram's native schedule as the correction transport reads and moves it: one post whose
    /// time the test sets, with a switch that drops the connection after the move was sent.
    /// </summary>
    sealed class FakeInstagramSchedule : IInstagramNativeCorrectionTransport
    {
        /// <summary>
        /// These ids appear both in every proof this schedule returns and in the actions the tests
        /// build with Move, so the adapter sees the same account, page and post on both sides.
        /// </summary>
        public const string Account = "17841400000000001", Page = "1000000000000002", Post = "18000000000000003";
        /// <summary>
        /// Copied into each proof; the tests set it to "ws1" so the proof's workspace matches the
        /// action's.
        /// </summary>
        public string Workspace;
        /// <summary>
        /// The post's current time. ReadAsync reports it, RescheduleAsync overwrites it, and a test
        /// changes it directly to show the post was moved outside the app after review.
        /// </summary>
        public DateTime ScheduledUtc;
        public string Caption = "Night drive #shorts";
        /// <summary>
        /// When true, RescheduleAsync still applies and counts the move, then throws. The change
        /// has landed, but the caller never sees a reply.
        /// </summary>
        public bool DropAfterSend;
        /// <summary>
        /// Counts reschedules that got past beforeDispatch; the tests assert it to prove a later
        /// run sent nothing again.
        /// </summary>
        public int Moves;

        /// <summary>
        /// Builds a fresh snapshot from the current fields with every verification flag set to
        /// true. Only the fields the tests change can differ from what an action expects.
        /// </summary>
        InstagramNativeScheduleProof Proof()
        {
            return new InstagramNativeScheduleProof { WorkspaceId = Workspace, AccountId = Account, AssetId = Page, RemoteId = Post, Caption = Caption, ScheduledUtc = ScheduledUtc, ObservedUtc = DateTime.UtcNow, ExactIdentityVerified = true, TimezoneVerified = true, IsScheduled = true, CanReschedule = true };
        }
        /// <summary>
        /// Ignores the action and reports the schedule as it stands now.
        /// </summary>
        public Task<InstagramNativeScheduleProof> ReadAsync(UnifiedCorrectionAction action, CancellationToken cancellation) { return Task.FromResult(Proof()); }
        /// <summary>
        /// beforeDispatch runs before any state changes. If it throws, the post keeps its time and
        /// Moves is not incremented.
        /// </summary>
        public Task<InstagramNativeScheduleProof> RescheduleAsync(UnifiedCorrectionAction action, InstagramNativeScheduleProof original, Action beforeDispatch, CancellationToken cancellation)
        {
            beforeDispatch();
            Moves++; ScheduledUtc = action.NewUtc.Value;
            // Thrown after the new time is stored, so a later ReadAsync already shows the moved
            // post.
            if (DropAfterSend) throw new IOException("The connection was reset.");
            return Task.FromResult(Proof());
        }
    }

    /// <summary>
    /// TikTok's native schedule as the replacement provider sees it: the old post, and a later copy
    /// created on request.
    /// </summary>
    sealed class FakeTikTokSchedule : INativeScheduleReplacementProvider
    {
        /// <summary>
        /// Stays null until CreateAsync runs; VerifyReplacementAsync returns no evidence while it
        /// is null.
        /// </summary>
        public string CreatedId;
        /// <summary>
        /// Counts creations that got past beforeDispatch; the replacement test expects 1 after two
        /// runs.
        /// </summary>
        public int Creates;
        /// <summary>
        /// Echoes every request field back and sets every preflight check to true, so the preflight
        /// passes for any request.
        /// </summary>
        public Task<NativeReplacementPreflight> PreflightAsync(NativeScheduleReplacementRequest r, CancellationToken cancellation)
        {
            return Task.FromResult(new NativeReplacementPreflight { WorkspaceId = r.WorkspaceId, Platform = r.Platform, AccountId = r.AccountId, OldRemoteId = r.OldRemoteId, OldTargetUtc = r.OldTargetUtc, NewTargetUtc = r.NewTargetUtc, SourceSha256 = r.SourceSha256, Title = r.Title, Caption = r.Caption, DisclosureJson = r.DisclosureJson, ObservedUtc = DateTime.UtcNow, IdentityVerified = true, SourceVerified = true, NativeQueueComplete = true, CapacityVerified = true, OldNativeScheduleVerified = true });
        }
        public Task<string> CreateAsync(NativeScheduleReplacementRequest r, Action beforeDispatch, CancellationToken cancellation)
        {
            // The hook runs first, so a throwing hook leaves Creates at zero and CreatedId null.
            beforeDispatch(); Creates++; CreatedId = "7400000000000000099";
            return Task.FromResult(CreatedId);
        }
        /// <summary>
        /// Evidence describes the copy at the request's new target time, and only once a copy
        /// exists.
        /// </summary>
        public Task<NativeReplacementEvidence> VerifyReplacementAsync(NativeScheduleReplacementRequest r, string known, CancellationToken cancellation)
        {
            return Task.FromResult(CreatedId == null ? null : new NativeReplacementEvidence { WorkspaceId = r.WorkspaceId, Platform = r.Platform, AccountId = r.AccountId, ReplacementRemoteId = CreatedId, SourceSha256 = r.SourceSha256, TargetUtc = r.NewTargetUtc, Title = r.Title, Caption = r.Caption, DisclosureJson = r.DisclosureJson, ObservedUtc = DateTime.UtcNow, NativeScheduled = true, IdentityVerified = true, SourceVerified = true, ExactReadComplete = true });
        }
        /// <summary>
        /// Deleting the old post throws in every case, and VerifyOldAbsentAsync never reports
        /// absence, so these tests cover the steps up to creating the copy.
        /// </summary>
        public Task DeleteOldAsync(NativeScheduleReplacementRequest r, string replacementId, NativeReplacementDeleteApproval approval, Action beforeDispatch, CancellationToken cancellation) { throw new InvalidOperationException("Not approved in these tests."); }
        public Task<NativeOldAbsenceEvidence> VerifyOldAbsentAsync(NativeScheduleReplacementRequest r, CancellationToken cancellation) { return Task.FromResult<NativeOldAbsenceEvidence>(null); }
    }

    /// <summary>
    /// Daily coverage against the posting rules, the correction plan made from it and stored, and
    /// reviewed changes applied and journaled through UnifiedCorrectionCoordinator.
    /// </summary>
    public class CorrectionTests : IDisposable
    {
        /// <summary>
        /// All local days and hours in these tests are taken in this zone.
        /// </summary>
        const string Zone = "Eastern Standard Time";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "correction-tests-" + Guid.NewGuid().ToString("N"));
        readonly TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(Zone);
        /// <summary>
        /// A missing folder raises DirectoryNotFoundException, which is an IOException, so tests
        /// that never create root still dispose quietly.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        /// <summary>
        /// Today's date in the zone plus the given number of days, at local midnight.
        /// </summary>
        DateTime LocalDay(int days) { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, zone).Date.AddDays(days); }
        /// <summary>
        /// A local hour on that day, converted to UTC. For example, At(2, 23) is 23:00 local two
        /// days ahead, which is 04:00 UTC the next day in standard time (03:00 in daylight time).
        /// This is why the audit must count by local day and not by UTC date.
        /// </summary>
        DateTime At(int days, int hour) { return TimeZoneInfo.ConvertTimeToUtc(LocalDay(days).AddHours(hour), zone); }
        /// <summary>
        /// A scheduled YouTube entry in "ws1" on the connected channel, observed now.
        /// </summary>
        static ConformanceScheduleEntry YouTube(string id, DateTime utc) { return new ConformanceScheduleEntry { WorkspaceId = "ws1", Platform = "YouTube", AccountId = FakeGoogle.Channel, RemoteId = id, Title = "Video " + id, ScheduledUtc = utc, Status = "Scheduled", ObservedUtc = DateTime.UtcNow }; }
        /// <summary>
        /// Complete coverage with a current identity: the read is taken to show every post on that
        /// account.
        /// </summary>
        static ConformanceCoverage Covered(string platform, string account) { return new ConformanceCoverage { WorkspaceId = "ws1", Platform = platform, AccountId = account, Complete = true, IdentityCurrent = true, ObservedUtc = DateTime.UtcNow }; }

        [Fact]
        public void Conformance_CountsEachLocalDayAgainstTheDailyMinimumAndMaximum()
        {
            // Three posts on day 2 (9:00, 12:00 and 23:00 local) and one on day 4.
            var entries = new[] { YouTube("aaaaaaaaaaa", At(2, 9)), YouTube("bbbbbbbbbbb", At(2, 12)), YouTube("ccccccccccc", At(2, 23)), YouTube("ddddddddddd", At(4, 10)) };
            var coverage = new[] { Covered("YouTube", FakeGoogle.Channel), new ConformanceCoverage { WorkspaceId = "ws1", Platform = "TikTok", AccountId = "night.drive", Complete = false, IdentityCurrent = true, ObservedUtc = DateTime.UtcNow } };

            // The range is days 1 to 4 inclusive, with a daily minimum of 1 and a maximum of 2, as
            // the assertions below show.
            var result = ScheduleConformanceAudit.RunHealth("ws1", Zone, LocalDay(1), LocalDay(4), DateTime.UtcNow, entries, coverage, new[] { "YouTube", "TikTok" }, 1, 2);

            var youtube = result.Days.Where(d => d.Platform == "YouTube").ToList();
            // Day 2 counts 3 even though its 23:00 post falls on the next UTC date.
            Assert.Equal(new[] { 0, 3, 0, 1 }, youtube.Select(d => d.Count));
            Assert.True(youtube.All(d => d.CoverageKnown));
            Assert.Contains(result.Findings, f => f.Kind == "AboveMaximum" && f.Severity == "Warning" && f.Date == LocalDay(2).ToString("yyyy-MM-dd"));
            // Only the empty days 1 and 3 fall short. Day 4, with one post, meets the minimum.
            Assert.Equal(new[] { LocalDay(1), LocalDay(3) }.Select(d => d.ToString("yyyy-MM-dd")), result.Findings.Where(f => f.Kind == "BelowMinimum").Select(f => f.Date));
            // A partial TikTok read can prove no gap: its days stay unknown and the result is no all-clear.
            Assert.Contains(result.Findings, f => f.Kind == "CoverageUnknown" && f.Platform == "TikTok");
            Assert.DoesNotContain(result.Findings, f => f.Kind == "BelowMinimum" && f.Platform == "TikTok");
            Assert.True(result.HasUnknown);
        }

        [Fact]
        public void Plan_MovesTheOverflowToAnEmptyDateAndIsStoredWithItsStatus()
        {
            // Three posts on day 2 and one each on days 4, 5 and 6. In the range of days 2 to 6,
            // day 3 is the only empty date.
            var entries = new[] { YouTube("aaaaaaaaaaa", At(2, 9)), YouTube("bbbbbbbbbbb", At(2, 12)), YouTube("ccccccccccc", At(2, 23)), YouTube("ddddddddddd", At(4, 10)), YouTube("eeeeeeeeeee", At(5, 10)), YouTube("fffffffffff", At(6, 10)) };
            var coverage = new[] { Covered("YouTube", FakeGoogle.Channel) };
            var audit = ScheduleConformanceAudit.RunHealth("ws1", Zone, LocalDay(2), LocalDay(6), DateTime.UtcNow, entries, coverage, new[] { "YouTube" }, 1, 2);

            // 18:00 is the only local slot offered, and YouTube schedule updates are the allowed
            // kind of change.
            var plan = ScheduleCorrectionPlanner.Build("ws1", audit, coverage, entries, null, new[] { "18:00" }, Zone, DateTime.UtcNow, new[] { "YouTubeScheduleUpdate" }, false);

            // Day 2 is one over the maximum, so exactly one action is expected.
            var move = plan.Actions.Single();
            Assert.Equal("MoveExisting", move.Kind);
            // The latest post on the overfull day, the 23:00 one, is the one moved.
            Assert.Equal("ccccccccccc", move.RemoteId);
            // It lands on day 3, the empty date, at the 18:00 slot in local time.
            Assert.Equal(At(3, 18), move.NewUtc);
            Assert.Equal("Pending", move.Status);
            var store = new ScheduleCorrectionPlanStore(Path.Combine(root, "plans"));
            store.Save(plan);
            // Marks the action as in flight before the plan is saved a second time.
            store.MarkApplying("ws1", plan.Id, move.Id);
            // An interrupted move stays awaiting readback when the same plan is saved again.
            store.Save(plan);
            var saved = store.Load("ws1");
            Assert.Equal(plan.Id, saved.Id);
            Assert.Equal("NeedsVerification", saved.Actions.Single().Status);
            // A readback five minutes off the planned time is refused, so only the exact planned
            // time counts as verified.
            Assert.Throws<InvalidOperationException>(() => store.MarkVerified("ws1", plan.Id, move.Id, move.RemoteId, move.NewUtc.Value.AddMinutes(5)));
            store.MarkVerified("ws1", plan.Id, move.Id, move.RemoteId, move.NewUtc.Value);
            Assert.Equal("Verified", store.Load("ws1").Actions.Single().Status);
        }

        [Fact]
        public void Plan_AStalePlanIsRefusedByTheStore()
        {
            // Day 2 is one over the maximum in a range of days 2 to 3, which gives one action to
            // mark.
            var entries = new[] { YouTube("aaaaaaaaaaa", At(2, 9)), YouTube("bbbbbbbbbbb", At(2, 12)), YouTube("ccccccccccc", At(2, 23)) };
            var coverage = new[] { Covered("YouTube", FakeGoogle.Channel) };
            var audit = ScheduleConformanceAudit.RunHealth("ws1", Zone, LocalDay(2), LocalDay(3), DateTime.UtcNow, entries, coverage, new[] { "YouTube" }, 1, 2);
            var plan = ScheduleCorrectionPlanner.Build("ws1", audit, coverage, entries, null, new[] { "18:00" }, Zone, DateTime.UtcNow, new[] { "YouTubeScheduleUpdate" }, false);
            var store = new ScheduleCorrectionPlanStore(Path.Combine(root, "plans"));
            store.Save(plan);

            // Any plan id other than the stored one is refused, with "plan changed" in the
            // message.
            var ex = Assert.Throws<InvalidOperationException>(() => store.MarkApplying("ws1", "an-older-plan", plan.Actions[0].Id));
            Assert.Contains("plan changed", ex.Message);
            // An action edited after review no longer carries its stable id.
            plan.Actions[0].NewUtc = plan.Actions[0].NewUtc.Value.AddHours(1);
            // The store checks each action's id against its content, so it refuses the plan as a
            // whole.
            Assert.Throws<ArgumentException>(() => store.Save(plan));
        }

        /// <summary>
        /// Gives the Google client the read, manage and upload scopes, then connects "ws1" through
        /// AccountConnectionService. The account data is stored under root/accounts, and the
        /// sign-in callback passes the URL to google.SignIn.
        /// </summary>
        async Task<AccountConnectionService> ConnectedYouTube(FakeGoogle google)
        {
            google.Scope = "https://www.googleapis.com/auth/youtube.readonly https://www.googleapis.com/auth/youtube.force-ssl https://www.googleapis.com/auth/youtube.upload";
            var service = new AccountConnectionService(Path.Combine(root, "accounts"), google, (workspace, url) => google.SignIn(url), google);
            await service.ConnectYouTubeAsync("ws1", new GoogleOAuthConfig { ClientId = "123-abc.apps.googleusercontent.com", ClientSecret = "GOCSPX-secret" }, CancellationToken.None);
            return service;
        }

        /// <summary>
        /// Builds a Prepared schedule update. Its Id is computed from the filled fields by
        /// ActionId, so it has to be assigned last.
        /// </summary>
        static UnifiedCorrectionAction Move(string platform, string account, string remote, DateTime oldUtc, DateTime newUtc, string caption = null)
        {
            var action = new UnifiedCorrectionAction { WorkspaceId = "ws1", Platform = platform, AccountId = account, RemoteId = remote, Kind = "ScheduleUpdate", OldUtc = oldUtc, NewUtc = newUtc, OriginalCaption = caption, Status = "Prepared", ObservedUtc = DateTime.UtcNow };
            action.Id = UnifiedScheduleCorrection.ActionId(action);
            return action;
        }
        /// <summary>
        /// Each call gets a new random Id, so two plans with the same actions are still different
        /// plans to the coordinator.
        /// </summary>
        static UnifiedCorrectionPlan Plan(params UnifiedCorrectionAction[] actions) { return new UnifiedCorrectionPlan { Id = Guid.NewGuid().ToString("N"), WorkspaceId = "ws1", GeneratedUtc = DateTime.UtcNow, Actions = actions.ToList() }; }

        [Fact]
        public async Task Coordinator_AppliesAYouTubeAndANativeMoveAndResumesAnInterruptedOneFromItsJournal()
        {
            var google = new FakeGoogle();
            // YouTube moves from day 3 at 9:00 to day 4 at 18:00; Instagram moves from day 3 at
            // 12:00 to day 5 at 18:00, all local.
            DateTime ytOld = At(3, 9), ytNew = At(4, 18), igOld = At(3, 12), igNew = At(5, 18);
            google.AddVideo("aaaaaaaaaaa", "private", ytOld, null);
            var service = await ConnectedYouTube(google);
            // The first Instagram move lands but its reply is lost.
            var instagram = new FakeInstagramSchedule { Workspace = "ws1", ScheduledUtc = igOld, DropAfterSend = true };
            // One adapter per platform. The Instagram adapter's last argument is a callback that
            // answers true for every action.
            var adapters = new List<IUnifiedCorrectionAdapter> {
                new YouTubeUnifiedCorrectionAdapter("ws1", FakeGoogle.Channel, Zone, null, service),
                new InstagramNativeUnifiedCorrectionAdapter("ws1", FakeInstagramSchedule.Account, FakeInstagramSchedule.Page, instagram, (a, ct) => Task.FromResult(true)) };
            var youtubeMove = Move("YouTube", FakeGoogle.Channel, "aaaaaaaaaaa", ytOld, ytNew);
            var nativeMove = Move("Instagram", FakeInstagramSchedule.Account, FakeInstagramSchedule.Post, igOld, igNew, instagram.Caption);
            var plan = Plan(youtubeMove, nativeMove);
            var journal = Path.Combine(root, "unified");
            // The plan is saved through one coordinator and run through others on the same journal
            // folder, so the state carries over in files, not in the instance.
            new UnifiedCorrectionCoordinator(journal).SavePlan(plan);

            var result = await new UnifiedCorrectionCoordinator(journal).ExecuteReviewedAsync(plan, plan.Actions.Select(a => a.Id), adapters, true, CancellationToken.None);

            Assert.Equal("Verified", result.Outcomes.Single(o => o.ActionId == youtubeMove.Id).Status);
            // The new time is written to the video's publishAt in UTC, to the second, with a Z
            // suffix.
            Assert.Equal(ytNew.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), ((Dictionary<string, object>)google.Videos["aaaaaaaaaaa"]["status"])["publishAt"]);
            // The Instagram move was sent but its answer was lost: the journal keeps it as possibly sent.
            Assert.Equal("NeedsVerification", result.Outcomes.Single(o => o.ActionId == nativeMove.Id).Status);
            var coordinator = new UnifiedCorrectionCoordinator(journal);
            // A new coordinator reads the journaled status, so an interrupted send survives a
            // restart.
            Assert.Equal("NeedsVerification", coordinator.LoadPlan("ws1").Actions.Single(a => a.Id == nativeMove.Id).Status);

            // Applying again sends nothing; the saved operation is only read back.
            instagram.DropAfterSend = false;
            // Still NeedsVerification, because the action was possibly sent; Moves stays at 1, as
            // asserted below.
            var again = await coordinator.ExecuteReviewedAsync(plan, new[] { nativeMove.Id }, adapters, true, CancellationToken.None);
            Assert.Equal("NeedsVerification", again.Outcomes.Single().Status);
            // Reads the post back. The schedule already holds the new time, so the move is
            // confirmed without being sent again.
            var resumed = await coordinator.CheckInterruptedMovesAsync(plan, new[] { nativeMove.Id }, adapters, CancellationToken.None);

            Assert.Equal(1, instagram.Moves);
            Assert.Equal("Verified", resumed.Outcomes.Single().Status);
            // Both the YouTube and the Instagram outcomes now read Verified.
            Assert.True(coordinator.ReadOutcomes("ws1").All(o => o.Status == "Verified"));
        }

        [Fact]
        public async Task Coordinator_RefusesAStalePlanAndAPostThatChangedSinceReview()
        {
            var instagram = new FakeInstagramSchedule { Workspace = "ws1", ScheduledUtc = At(3, 12) };
            var adapters = new List<IUnifiedCorrectionAdapter> { new InstagramNativeUnifiedCorrectionAdapter("ws1", FakeInstagramSchedule.Account, FakeInstagramSchedule.Page, instagram, (a, ct) => Task.FromResult(true)) };
            var move = Move("Instagram", FakeInstagramSchedule.Account, FakeInstagramSchedule.Post, At(3, 12), At(5, 18), instagram.Caption);
            var plan = Plan(move);
            var coordinator = new UnifiedCorrectionCoordinator(Path.Combine(root, "unified"));
            coordinator.SavePlan(plan);

            // Holds the same action under a new plan Id, so it is not the saved plan and is
            // refused before anything is read or sent.
            var stale = Plan(move);
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.ExecuteReviewedAsync(stale, new[] { move.Id }, adapters, true, CancellationToken.None));
            Assert.Contains("exact reviewed plan", refused.Message);
            // Someone moved the post in Instagram after the review: nothing is sent.
            instagram.ScheduledUtc = At(3, 15);
            // The read shows 15:00 while the action expects 12:00, so the move is not sent.
            var result = await coordinator.ExecuteReviewedAsync(plan, new[] { move.Id }, adapters, true, CancellationToken.None);

            Assert.Equal("FailedNotSent", result.Outcomes.Single().Status);
            Assert.Equal(0, instagram.Moves);
            // The outside change is left untouched.
            Assert.Equal(At(3, 15), instagram.ScheduledUtc);
        }

        [Fact]
        public void InstagramGrant_OfAVerifiedMove_IsRetiredAndTheOthersStay()
        {
            // Created here because this test writes its grants file straight into root.
            Directory.CreateDirectory(root);
            string file = Path.Combine(root, "instagram-native-reviewed-grants.json");
            string verified = new string('a', 32), other = new string('b', 32);
            // A grants file holding two operation ids.
            File.WriteAllText(file, "{\"version\":1,\"grants\":[{\"operationId\":\"" + verified + "\"},{\"operationId\":\"" + other + "\"}]}");

            // Only the grant whose operationId matches is removed; the other stays in the file.
            InstagramReviewedHost.RetireVerifiedGrant(root, verified);

            Assert.DoesNotContain(verified, File.ReadAllText(file));
            Assert.Contains(other, File.ReadAllText(file));
        }

        [Fact]
        public async Task Replacement_ALaterTikTokCopyIsCreatedOnceAndRecordedPendingCleanup()
        {
            Directory.CreateDirectory(root);
            var source = Path.Combine(root, "clip.mp4");
            // 4096 bytes from a seeded Random give the same file, and so the same hash, on every
            // run.
            var bytes = new byte[4096]; new Random(3).NextBytes(bytes); File.WriteAllBytes(source, bytes);
            string hash = UpdateClient.Sha256(source);
            // Moves the TikTok post from day 3 at 12:00 to day 5 at 18:00, with every review flag
            // set.
            var request = new NativeScheduleReplacementRequest { OperationId = "op-1", WorkspaceId = "ws1", Platform = "TikTok", AccountId = "night.drive", OldRemoteId = "7400000000000000001", OldTargetUtc = At(3, 12), NewTargetUtc = At(5, 18), SourcePath = source, SourceSha256 = hash, Title = "Night drive", Caption = "Night drive #fyp", DisclosureJson = "{}", ReplacementSettingsJson = "{}", ReplacementSettingsReviewed = true, KnownOriginalJson = "{\"id\":\"7400000000000000001\"}", TargetCoverageReviewed = true };
            var tiktok = new FakeTikTokSchedule();
            var replacements = new NativeScheduleReplacementCoordinator(Path.Combine(root, "native-replacements"), tiktok);
            // The request is staged with the replacement coordinator before the unified plan runs
            // it.
            await replacements.StageReviewedAsync(request, CancellationToken.None);
            var adapter = new TikTokUnifiedReplacementAdapter(request, replacements, tiktok);
            // The MediaKey carries the staged file's hash, and the old and new times copy the
            // request's, so the action matches what was staged.
            var action = new UnifiedCorrectionAction { WorkspaceId = "ws1", Platform = "TikTok", AccountId = "night.drive", RemoteId = request.OldRemoteId, Kind = "ScheduleUpdate", OldUtc = request.OldTargetUtc, NewUtc = request.NewTargetUtc, MediaKey = "source-sha256:" + hash, OriginalCaption = request.Caption, Status = "Prepared", ObservedUtc = DateTime.UtcNow };
            action.Id = UnifiedScheduleCorrection.ActionId(action);
            var plan = Plan(action);
            var coordinator = new UnifiedCorrectionCoordinator(Path.Combine(root, "unified"));
            coordinator.SavePlan(plan);

            var result = await coordinator.ExecuteReviewedAsync(plan, new[] { action.Id }, new[] { adapter }, true, CancellationToken.None);

            var outcome = result.Outcomes.Single();
            // The copy is created but the old post still exists, so the outcome waits for cleanup
            // and records the new remote id.
            Assert.Equal("CleanupPending", outcome.Status);
            Assert.Equal(tiktok.CreatedId, outcome.ReplacementRemoteId);
            var record = replacements.Read("ws1").Single();
            // The record stops before deletion, waiting for approval, and notes that creation was
            // dispatched.
            Assert.Equal("AwaitingDeleteApproval", record.Phase);
            Assert.True(record.CreationDispatched);
            Assert.Equal(tiktok.CreatedId, record.ReplacementRemoteId);
            // A second run reports the recorded outcome and uploads nothing again.
            await coordinator.ExecuteReviewedAsync(plan, new[] { action.Id }, new[] { adapter }, true, CancellationToken.None);
            // Across both runs the copy was created only once.
            Assert.Equal(1, tiktok.Creates);
            Assert.Equal("CleanupPending", coordinator.LoadPlan("ws1").Actions.Single().Status);
        }
    }
}
