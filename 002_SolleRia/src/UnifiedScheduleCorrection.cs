/*
 * Turns saved platform schedule observations into correction plans made of proposed schedule
 * moves, metadata updates, upload requests and manual reviews. Each action is marked Prepared or
 * Blocked with a reason and gets an identifier hashed from its content. BuildHealthPlan checks
 * each verified account against a daily limit and shared times. Build combines a conformance
 * audit, the correction planner, detection of surplus posts and alignment of other platforms to
 * YouTube reference posts. ReadyConflictMoves then takes a built plan and returns the IDs of
 * routine moves whose target day is free. All of them share the 24-hour freshness window and the
 * newest-observation-per-key rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SolleRia {
    /// <summary>
    /// Stateless helpers: every input arrives as a parameter and every plan is built fresh on each
    /// call.
    /// </summary>
    public static class UnifiedScheduleCorrection {
        /// <summary>
        /// Returns true only for a schedule-only update on YouTube, Facebook or Instagram with
        /// workspace, account and remote ID all present. A null or empty Fields list passes, but
        /// any field other than "Schedule" rejects the action.
        /// </summary>
        internal static bool IsInPlaceMove(UnifiedCorrectionAction action) {
            if (action == null || action.Kind != "ScheduleUpdate" ||
                String.IsNullOrWhiteSpace(action.WorkspaceId) ||
                String.IsNullOrWhiteSpace(action.AccountId) ||
                String.IsNullOrWhiteSpace(action.RemoteId) ||
                (action.Fields != null && action.Fields.Any(field => field != "Schedule"))) return false;
            // A null observation key becomes empty, so both prefix and substring tests below pass
            // for it.
            var key = action.ObservationKey ?? "";
            // The key must not start with the native-replacement prefix and must not contain the
            // disposable marker anywhere.
            return (action.Platform == "YouTube" ||
                    action.Platform == "Facebook" || action.Platform == "Instagram")
                && !key.StartsWith("native-replacement:", StringComparison.Ordinal)
                && key.IndexOf("disposable:", StringComparison.Ordinal) < 0;
        }

        /// <summary>
        /// Adds timing and status rules on top of the in-place test. Both times must be UTC, the
        /// old time must still be in the future, and the new time must be more than 15 minutes
        /// ahead of now and differ from the old one. Example: at 10:00 UTC a target of 10:10 fails
        /// and 10:16 passes. RoutineReviewReason uses IsNullOrEmpty, so a whitespace-only reason
        /// still disqualifies the action.
        /// </summary>
        public static bool IsRoutineMove(UnifiedCorrectionAction action,DateTime nowUtc) {
            return IsInPlaceMove(action) &&
                   nowUtc.Kind == DateTimeKind.Utc && action.Status == "Prepared" &&
                   !String.IsNullOrWhiteSpace(action.Id) &&
                   String.IsNullOrEmpty(action.RoutineReviewReason) &&
                   String.IsNullOrWhiteSpace(action.BlockedReason) &&
                   String.IsNullOrWhiteSpace(action.DependsOnActionId) &&
                   action.OldUtc.HasValue && action.OldUtc.Value.Kind==DateTimeKind.Utc &&
                   action.OldUtc.Value > nowUtc && action.NewUtc.HasValue &&
                   action.NewUtc.Value.Kind==DateTimeKind.Utc &&
                   action.NewUtc.Value > nowUtc.AddMinutes(15) && action.NewUtc != action.OldUtc &&
                   Fresh(action.ObservedUtc, nowUtc);
        }

        /// <summary>
        /// Returns IDs of routine moves in the plan's workspace and scope whose source coverage is
        /// complete and fresh, and whose destination local day is not claimed by a pending board
        /// move or a local plan. The zone lookup throws for an unknown zone ID before any action is
        /// examined.
        /// </summary>
        public static HashSet<string> ReadyConflictMoves(UnifiedCorrectionPlan fresh,string scope,
            IEnumerable<ConformanceCoverage> coverage,IEnumerable<BoardMoveRequest> pending,
            IEnumerable<ScheduledPost> localPlans,DateTime nowUtc,string zoneId)
        {
            var ready = new HashSet<string>(StringComparer.Ordinal);
            var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
            // An empty scope or "All platforms" admits every platform; any other scope must equal
            // the action's platform exactly.
            foreach (var action in fresh.Actions.Where(a => a.WorkspaceId == fresh.WorkspaceId &&
                IsRoutineMove(a,nowUtc) && (String.IsNullOrEmpty(scope) || scope == "All platforms" ||
                                            a.Platform == scope))) {
                // The action is skipped unless at least one coverage row exists for its account
                // and every such row is current, complete and fresh.
                var source = coverage.Where(c => c.WorkspaceId == fresh.WorkspaceId &&
                    c.Platform == action.Platform && c.AccountId == action.AccountId).ToList();
                if (source.Count == 0 || source.Any(c => !c.IdentityCurrent || !c.Complete ||
                    !Fresh(c.ObservedUtc, nowUtc))) continue;
                // The destination is compared as a calendar date in the given zone, not as a UTC
                // date.
                var destination = TimeZoneInfo.ConvertTimeFromUtc(action.NewUtc.Value, zone).Date;
                // A pending move occupies the destination if it touches the same post, or the same
                // old time when it has no remote ID. It also occupies it if it has no target at
                // all, so an unknown target blocks every move for that platform. A blank pending
                // account matches any account.
                var occupied = pending.Any(m => m.Workspace == fresh.WorkspaceId &&
                    m.Platform == action.Platform &&
                    (String.IsNullOrEmpty(m.Account) || m.Account == action.AccountId) &&
                    (m.RemoteId == action.RemoteId ||
                     (String.IsNullOrEmpty(m.RemoteId) && m.BeforeUtc == action.OldUtc) ||
                     !m.TargetUtc.HasValue ||
                     TimeZoneInfo.ConvertTimeFromUtc(m.TargetUtc.Value, zone).Date == destination))
                    || localPlans.Where(p => p.WorkspaceId == fresh.WorkspaceId &&
                        p.Platform == action.Platform && p.Status != "Deleted" &&
                        p.Status != "Cancelled")
                        .Any(p => {
                            // A local plan with the same remote ID counts as occupied regardless
                            // of its date.
                            if (!String.IsNullOrEmpty(p.RemoteId) && p.RemoteId == action.RemoteId) return true;
                            // A local plan whose time or zone cannot be converted counts as
                            // occupied, so the move waits instead of being approved blind.
                            try {
                                return TimeZoneInfo.ConvertTimeFromUtc(
                                    Engine.ToUtc(p.LocalTime, p.TimeZoneId), zone).Date == destination;
                            }
                            catch (ArgumentException) { return true; }
                            catch (FormatException) { return true; }
                            catch (TimeZoneNotFoundException) { return true; }
                            catch (InvalidTimeZoneException) { return true; }
                        });
                // Only moves with no conflicting pending move and no conflicting local plan are
                // returned.
                if (!occupied) ready.Add(action.Id);
            }
            return ready;
        }

        /// <summary>
        /// Lowercase hex of the SHA-256 digest of the UTF-8 bytes, always 64 characters.
        /// </summary>
        public static string Hash(string value) {
            using(var sha=SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// The field order in this array is part of the identity; reordering it changes every
        /// action ID. Status, BlockedReason, Title, RequiredAction and ObservedUtc are excluded.
        /// The same proposed change therefore keeps its ID whether it is prepared or blocked, and
        /// Build's duplicate check relies on that.
        /// </summary>
        public static string ActionId(UnifiedCorrectionAction a) {
            return Hash(new JavaScriptSerializer().Serialize(new object[] {
                a.WorkspaceId,a.Platform,a.AccountId,a.RemoteId,a.ObservationKey,a.MediaKey,a.Kind,
                a.OldUtc,a.NewUtc,a.ExpectedTitle,a.ExpectedCaption,a.ExpectedTags,a.Fields,
                a.OriginalTitle,a.OriginalCaption,a.OriginalTags,a.DependsOnActionId}));
        }
        /// <summary>
        /// Fresh means observed in UTC within the last 24 hours, with up to five minutes of clock
        /// skew allowed into the future. Example: at 12:00 an observation from 12:30 the previous
        /// day passes, one from 11:30 the previous day fails, and one stamped 12:06 today fails.
        /// </summary>
        static bool Fresh(DateTime t,DateTime now) {
            return t.Kind == DateTimeKind.Utc && t > now.AddHours(-24) &&
                   t <= now.AddMinutes(5);
        }
        /// <summary>
        /// The "remote:" and "observation:" tags keep a remote ID from colliding with an
        /// observation key that has the same text. Serializing as an array keeps platform and
        /// account boundaries unambiguous.
        /// </summary>
        static string Key(UnifiedCorrectionFact f) {
            // The key is the account plus the provider video ID when present;
            // otherwise the exact native observation.
            return new JavaScriptSerializer().Serialize(new[] {
                f.Platform,f.AccountId,
                !String.IsNullOrWhiteSpace(f.RemoteId) ? "remote:" + f.RemoteId
                    : "observation:" + f.ObservationKey
            });
        }
        /// <summary>
        /// Builds a plan that only moves posts exceeding maximumPerDay, or sharing an exact time,
        /// to a later free day inside the range. Each coverage account is processed independently.
        /// </summary>
        public static UnifiedCorrectionPlan BuildHealthPlan(string workspace, string zoneId,
            DateTime from, DateTime through, DateTime now, IEnumerable<UnifiedCorrectionFact> facts,
            IEnumerable<ConformanceCoverage> coverage, IEnumerable<UnifiedCorrectionCapability> capabilities,
            int maximumPerDay, string scope)
        {
            // The range and the limit are checked before the zone lookup, so bad arguments fail
            // with this message rather than a zone error.
            if (now.Kind != DateTimeKind.Utc || through.Date < from.Date || maximumPerDay < 1)
                throw new ArgumentException("A valid date range, UTC clock and daily limit are required.");
            var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
            var plan = new UnifiedCorrectionPlan {
                WorkspaceId = workspace, GeneratedUtc = now,
                FromDate = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ThroughDate = through.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ScopeLabel = String.IsNullOrEmpty(scope) || scope == "All platforms"
                    ? "Connected platforms" : scope,
                RefreshWarnings = new List<string>()
            };
            // A source is a platform and account pair with a current identity and a non-blank
            // account. Its coverage rows are grouped so that all of them must be verified
            // together.
            var sources = coverage.Where(c => c.WorkspaceId == workspace && c.IdentityCurrent &&
                                          !String.IsNullOrWhiteSpace(c.AccountId) &&
                                          (String.IsNullOrEmpty(scope) ||
                                           scope == "All platforms" || scope == c.Platform))
                .GroupBy(c => new { c.Platform, c.AccountId }).ToList();
            foreach (var source in sources) {
                string platform = source.Key.Platform, account = source.Key.AccountId;
                // Exactly one newest observation per verified identity participates; histories
                // and duplicates never make a routine healthy day appear unstable.
                var observations = facts.Where(f => f.WorkspaceId == workspace && f.Platform == platform &&
                        f.AccountId == account && (!String.IsNullOrWhiteSpace(f.RemoteId) ||
                        !String.IsNullOrWhiteSpace(f.ObservationKey)))
                    .GroupBy(Key).Select(g => g.OrderByDescending(f => f.ObservedUtc).First())
                    .Where(f => f.ScheduledUtc.HasValue && f.ScheduledUtc.Value.Kind == DateTimeKind.Utc)
                    .OrderBy(f => f.ScheduledUtc).ThenBy(Key, StringComparer.Ordinal).ToList();
                // One incomplete or stale coverage row marks the whole source unverified; its
                // moves are still proposed but blocked.
                bool verified=source.All(c => c.Complete && Fresh(c.ObservedUtc,now));
                if (!verified) plan.RefreshWarnings.Add(platform +
                    " returned partial or older schedule information.");
                // Editing requires a capability row for this exact platform and account that
                // allows both reading and updating schedules.
                bool edit = capabilities.Any(c => c.Platform==platform && c.AccountId==account &&
                    c.ReadSchedule && c.UpdateSchedule);
                // Every newest observation occupies its local day, whatever its status and even if
                // it is in the past, so moves never land on those days.
                var occupied = new HashSet<DateTime>(observations.Select(f =>
                    TimeZoneInfo.ConvertTimeFromUtc(f.ScheduledUtc.Value, zone).Date));
                // A saved observation can be hours old. Only a scheduled entry still
                // in the future has a time an owner may act on now.
                var current = observations.Where(f => f.Status=="Scheduled" &&
                    f.ScheduledUtc.Value>now).ToList();
                // Future scheduled entries that are stale or lack a remote ID produce one warning
                // per source and are left out of the limit check.
                var age = current.Where(f => !Fresh(f.ObservedUtc,now) || String.IsNullOrWhiteSpace(f.RemoteId)).ToList();
                if (age.Count>0) plan.RefreshWarnings.Add(platform +
                    " has saved entries awaiting a current post ID and time check.");
                var all = current;
                // Days are grouped in the plan's zone. GroupBy keeps the earlier ordering by time
                // and key, which decides which entries count toward the limit.
                var days = all.Where(f => Fresh(f.ObservedUtc,now) && !String.IsNullOrWhiteSpace(f.RemoteId))
                    .GroupBy(f => TimeZoneInfo.ConvertTimeFromUtc(f.ScheduledUtc.Value,zone).Date);
                // Days outside the requested range are ignored even though they still occupy dates
                // for targets.
                foreach (var day in days.Where(d => d.Key >= from.Date && d.Key <= through.Date).OrderBy(d => d.Key)) {
                    var seen = new HashSet<DateTime>();
                    int included=0;
                    // seen holds the UTC times already met on this day; a second entry at an
                    // already-seen time is a duplicate.
                    foreach (var item in day) { var scheduled = item.ScheduledUtc.Value; bool duplicate=!seen.Add(scheduled);
                        // The first maximumPerDay distinct times stay put, and duplicates are
                        // always moved. Example: with a limit of 1 and entries at 09:00, 09:00 and
                        // 14:00, the first 09:00 stays, the second is a duplicate and 14:00
                        // exceeds the limit, so both of those get actions.
                        if(!duplicate && included<maximumPerDay) { included++; continue; }
                        DateTime? target=null; var timeOfDay=TimeZoneInfo.ConvertTimeFromUtc(scheduled,zone);
                        // The search keeps the same local clock time and walks forward one day at
                        // a time up to the range end. If nothing qualifies, target stays null and
                        // the action becomes a manual review.
                        for(var next=day.Key.AddDays(1);next<=through.Date;next=next.AddDays(1)) {
                            // Days whose local time is skipped or repeated by a daylight saving
                            // change are passed over, so the conversion to UTC is never ambiguous.
                            var candidate=DateTime.SpecifyKind(next+timeOfDay.TimeOfDay,DateTimeKind.Unspecified);
                            if(occupied.Contains(next) || zone.IsInvalidTime(candidate) || zone.IsAmbiguousTime(candidate))
                                continue;
                            var converted=TimeZoneInfo.ConvertTimeToUtc(candidate,zone);
                            // The target must be more than 15 minutes ahead, matching
                            // IsRoutineMove. The chosen day is marked occupied so two moves from
                            // this source never share a new day.
                            if(converted>now.AddMinutes(15)) { target=converted; occupied.Add(next);break; }
                        }
                        var action = new UnifiedCorrectionAction { WorkspaceId = workspace, Platform = platform,
                            AccountId = account, RemoteId = item.RemoteId, ObservationKey = item.ObservationKey,MediaKey=item.MediaKey,
                            Title = item.Title, Kind = target.HasValue?"ScheduleUpdate":"ManualReview",
                            OldUtc = scheduled, NewUtc = target, ObservedUtc = item.ObservedUtc,
                            RequiredAction = duplicate?"Two posts share this time on "+platform+".":"This date exceeds the workspace daily limit on "+platform+".",
                            Fields=new List<string>{"Schedule"} };
                        // The first failing check wins, in this order: no target, stale
                        // observation, unverified source, missing edit access or remote ID.
                        if(!target.HasValue) action.BlockedReason="Review another date outside this period.";
                        else if(!Fresh(item.ObservedUtc,now)) action.BlockedReason="Verify the original scheduled post again.";
                        else if(!verified) action.BlockedReason="The native queue is partial or stale.";
                        else if(!edit || String.IsNullOrWhiteSpace(item.RemoteId)) action.BlockedReason="Check the scheduled post and its editing access on this platform.";
                        // The ID is computed after the status is set, but status is not part of
                        // it.
                        action.Status=action.BlockedReason==null?"Prepared":"Blocked"; action.Id=ActionId(action); plan.Actions.Add(action);
                    }
                }
            }
            // With no eligible coverage the plan has no actions and carries only this warning.
            if(sources.Count==0) plan.RefreshWarnings.Add("Connect a schedule source to check this selection.");
            // Sorting the action IDs ordinally makes the plan ID independent of the order in which
            // actions were produced.
            plan.Id=Hash("health|"+workspace+"|"+plan.ScopeLabel+"|"+plan.FromDate+"|"+plan.ThroughDate+"|"+String.Join("|",plan.Actions.Select(a=>a.Id).OrderBy(id=>id,StringComparer.Ordinal)));
            plan.Summary=plan.Actions.Count+(plan.Actions.Count==1?" proposed change":" proposed changes");
            return plan;
        }
        /// <summary>
        /// Null facts, coverage or capabilities are treated as empty. Default posting slots are
        /// used when none are given.
        /// </summary>
        public static UnifiedCorrectionPlan Build(string workspace, string zone, DateTime from, DateTime through, DateTime now, IEnumerable<UnifiedCorrectionFact> facts, IEnumerable<ConformanceCoverage> coverage, IEnumerable<UnifiedCorrectionCapability> capabilities, IEnumerable<string> postingSlots=null) {
            var cov=(coverage??new ConformanceCoverage[0]).Where(c=>c.WorkspaceId==workspace).ToList();
            var caps=(capabilities??new UnifiedCorrectionCapability[0]).ToList();
            // Only the newest observation per key is used, so repeated reads of one post never
            // count twice.
            var latest=(facts??new UnifiedCorrectionFact[0]).Where(f=>f!=null&&f.WorkspaceId==workspace).GroupBy(Key).Select(g=>g.OrderByDescending(f=>f.ObservedUtc).First()).ToList();
            var entries=latest.Where(f=>f.ScheduledUtc.HasValue).Select(f=>new ConformanceScheduleEntry{WorkspaceId=workspace,Platform=f.Platform,AccountId=f.AccountId,RemoteId=f.RemoteId,ObservationKey=f.ObservationKey,MediaKey=f.MediaKey,MediaConfirmed=f.MediaConfirmed,Title=f.Title,Status=f.Status,ScheduledUtc=f.ScheduledUtc.Value,ObservedUtc=f.ObservedUtc}).ToList();
            var conformance=ScheduleConformanceAudit.Run(workspace,zone,from,through,now,entries,cov,1,2);
            var plan=new UnifiedCorrectionPlan{WorkspaceId=workspace,GeneratedUtc=now,FromDate=conformance.FromDate,ThroughDate=conformance.ThroughDate};
            // Applies access checks to every action not already blocked. Later failing checks
            // overwrite earlier reasons, so a missing remote ID has the final word. An action
            // passed in as Blocked keeps its own reason. Duplicates by ID are dropped, and the
            // first one added wins.
            Action<UnifiedCorrectionAction> add=a=>{
                var cap=caps.FirstOrDefault(x=>x.Platform==a.Platform&&x.AccountId==a.AccountId);
                bool verified=cov.Any(x=>x.Platform==a.Platform&&x.AccountId==a.AccountId&&x.IdentityCurrent&&x.Complete&&Fresh(x.ObservedUtc,now));
                if(a.Status!="Blocked") {
                    // The prerequisite is only seen as blocked if it was added earlier, so the
                    // order in which actions are added matters.
                    if(!String.IsNullOrEmpty(a.DependsOnActionId)&&plan.Actions.Any(x=>x.Id==a.DependsOnActionId&&x.Status=="Blocked")) a.BlockedReason="The prerequisite schedule correction is blocked and must be verified first.";
                    if(a.Kind=="ScheduleUpdate"&&(!verified||cap==null||!cap.ReadSchedule||!cap.UpdateSchedule)) a.BlockedReason=!verified?"The native queue is partial or stale.":(cap==null?"No authorized adapter is available.":(cap.AvailabilityExplanation??"Existing schedule editing is unavailable."));
                    if(a.Kind=="MetadataUpdate"&&(!verified||cap==null||!cap.UpdateMetadata||a.Fields.Any(field=>!cap.MetadataFields.Contains(field)))) a.BlockedReason=!verified?"Refresh complete current-account evidence first.":"The authorized adapter cannot update and verify all requested metadata fields.";
                    if(String.IsNullOrWhiteSpace(a.RemoteId)&&new[]{"ScheduleUpdate","MetadataUpdate"}.Contains(a.Kind)) a.BlockedReason="The native observation has no verified platform video ID.";
                    a.Status=String.IsNullOrEmpty(a.BlockedReason)?"Prepared":"Blocked";
                }
                a.Id=ActionId(a); if(!plan.Actions.Any(x=>x.Id==a.Id)) plan.Actions.Add(a);
            };
            // Build time conflicts first.
            var corrections=ScheduleCorrectionPlanner.Build(workspace,conformance,cov,entries,new Video[0],postingSlots??new[]{"07:00","19:00"},zone,now,caps.Where(c=>c.UpdateSchedule).Select(c=>c.Platform+"ScheduleUpdate"),true);
            // Maps planner move IDs to the hashed IDs of the actions created here, so dependencies
            // point at plan actions. Only moves processed earlier can be resolved.
            var actionIds=new Dictionary<string,string>();
            // YouTube moves are added first; OrderBy is stable, so other moves keep the planner's
            // order.
            foreach(var move in corrections.Actions.Where(a=>a.Kind=="MoveExisting").OrderBy(a=>a.Platform=="YouTube"?0:1)) {
                var action=new UnifiedCorrectionAction{WorkspaceId=workspace,Platform=move.Platform,AccountId=move.AccountId,RemoteId=move.RemoteId,ObservationKey=move.ObservationKey,MediaKey=move.MediaKey,Kind="ScheduleUpdate",Title=move.Title,OldUtc=move.OldUtc,NewUtc=move.NewUtc,ObservedUtc=move.ObservedUtc,RequiredAction="Review the exact old and proposed target, then apply only through the authorized platform adapter."};
                if(move.DependsOnActionId!=null && actionIds.ContainsKey(move.DependsOnActionId))
                    action.DependsOnActionId=actionIds[move.DependsOnActionId];
                add(action);
                actionIds[move.Id]=action.Id;
            }
            // Candidates for surplus detection are future scheduled posts on these three platforms
            // whose remote ID consists of 10 to 30 digits only.
            var content=latest.Where(f=>(f.Platform=="Facebook"||f.Platform=="Instagram"||f.Platform=="TikTok") &&
                f.Status=="Scheduled" && f.ScheduledUtc.HasValue && f.ScheduledUtc.Value.Kind==DateTimeKind.Utc && f.ScheduledUtc.Value>now &&
                System.Text.RegularExpressions.Regex.IsMatch(f.RemoteId??"","^[0-9]{10,30}$")).ToList();
            // A tentative machine-rendered new time created only by a partial read is
            // never a verified correction, even if the original schedule itself was complete.
            var nativeZone=TimeZoneInfo.FindSystemTimeZoneById(zone);
            // Surplus posts are those beyond the first two by time on one local day for an
            // account, plus all but the first by remote ID at an identical instant. A post caught
            // by both rules appears once. Example: posts at 08:00, 12:00 and 18:00 on one day make
            // 18:00 surplus.
            var extras=content.GroupBy(f=>f.Platform+"|"+f.AccountId+"|"+TimeZoneInfo.ConvertTimeFromUtc(f.ScheduledUtc.Value,nativeZone).ToString("yyyy-MM-dd"))
                .SelectMany(g=>g.OrderBy(f=>f.ScheduledUtc).ThenBy(f=>f.RemoteId,StringComparer.Ordinal).Skip(2))
                .Concat(content.GroupBy(f=>f.Platform+"|"+f.AccountId+"|"+f.ScheduledUtc.Value.ToString("o"))
                    .SelectMany(g=>g.OrderBy(f=>f.RemoteId,StringComparer.Ordinal).Skip(1)))
                .GroupBy(Key).Select(g=>g.First());
            // Every day that already holds a candidate post for the account is unavailable as a
            // new day.
            var occupiedDays=new HashSet<string>(content.Select(f=>f.Platform+"|"+f.AccountId+"|"+TimeZoneInfo.ConvertTimeFromUtc(f.ScheduledUtc.Value,nativeZone).ToString("yyyy-MM-dd")));
            foreach(var extra in extras) {
                var chosenTime=TimeZoneInfo.ConvertTimeFromUtc(extra.ScheduledUtc.Value,nativeZone);
                // Surplus posts outside the requested range are left alone.
                if(chosenTime.Date<from.Date || chosenTime.Date>through.Date) continue;
                // A post the correction planner already moves is not given a second, tentative
                // move.
                if(plan.Actions.Any(a=>a.Platform==extra.Platform&&a.AccountId==extra.AccountId&&a.RemoteId==extra.RemoteId&&a.Kind=="ScheduleUpdate")) continue;
                DateTime? tentativeNew=null;
                // The search keeps the local clock time and stops at the range end; with no free
                // day, no action is added.
                for(var candidate=chosenTime.Date.AddDays(1);candidate<=through.Date;candidate=candidate.AddDays(1)) {
                    var key=extra.Platform+"|"+extra.AccountId+"|"+candidate.ToString("yyyy-MM-dd");
                    if(occupiedDays.Contains(key)) continue;
                    // The local date and time text is turned back into UTC for the plan's zone.
                    var value=Engine.ToUtc(candidate.ToString("yyyy-MM-dd")+" "+chosenTime.ToString("HH:mm"),zone);
                    // This path requires more than 30 minutes of lead time, compared with 15 in
                    // the health plan.
                    if(value>now.AddMinutes(30)) { tentativeNew=value; occupiedDays.Add(key); break; }
                }
                // The action is created already Blocked, so the add helper keeps this reason and
                // skips its own checks.
                if(tentativeNew.HasValue)
                    add(new UnifiedCorrectionAction{WorkspaceId=workspace,Platform=extra.Platform,AccountId=extra.AccountId,RemoteId=extra.RemoteId,ObservationKey=extra.ObservationKey,MediaKey=extra.MediaKey,Kind="ScheduleUpdate",Title=extra.Title,OldUtc=extra.ScheduledUtc,NewUtc=tentativeNew,ObservedUtc=extra.ObservedUtc,Status="Blocked",BlockedReason="Native coverage is partial. This tentative target is not verified empty.",RequiredAction="Open the exact-video replacement review. Its provider must verify the target before creating a later copy; old-copy cleanup remains separate."});
            }
            // YouTube reference posts are future scheduled entries whose local date falls inside
            // the range.
            var mediaGroups=latest.Where(f=>f.Platform=="YouTube" && f.Status=="Scheduled" && f.ScheduledUtc.HasValue && f.ScheduledUtc.Value.Kind==DateTimeKind.Utc && f.ScheduledUtc.Value>now && TimeZoneInfo.ConvertTimeFromUtc(f.ScheduledUtc.Value,TimeZoneInfo.FindSystemTimeZoneById(zone)).Date>=from.Date && TimeZoneInfo.ConvertTimeFromUtc(f.ScheduledUtc.Value,TimeZoneInfo.FindSystemTimeZoneById(zone)).Date<=through.Date).ToList();
            foreach(var platform in new[]{"Facebook","Instagram","TikTok"}) {
                // The first current coverage row decides the account for each platform; with none,
                // account is null and only null-account facts can match.
                var acc=cov.FirstOrDefault(c=>c.Platform==platform&&c.IdentityCurrent);
                string account=acc==null?null:acc.AccountId;
                var used=new HashSet<string>();
                foreach(var master in mediaGroups) {
                    // A copy matches only when both sides confirm the same non-empty media key. A
                    // copy at the exact same time is preferred, then the newest observation. used
                    // stops one copy from serving two references.
                    var target=latest.Where(f=>f.Platform==platform&&f.AccountId==account&&f.MediaConfirmed&&master.MediaConfirmed&&!String.IsNullOrEmpty(master.MediaKey)&&f.MediaKey==master.MediaKey&&f.Status=="Scheduled"&&!used.Contains(Key(f))).OrderBy(f=>(f.ScheduledUtc==master.ScheduledUtc)?0:1).ThenByDescending(f=>f.ObservedUtc).FirstOrDefault();
                    // With no confirmed copy, a blocked upload request is recorded instead of
                    // claiming the copy is missing.
                    if(target==null) { add(new UnifiedCorrectionAction{WorkspaceId=workspace,Platform=platform,AccountId=account,MediaKey=master.MediaKey,Kind="RequiresUpload",Title=master.Title,NewUtc=master.ScheduledUtc,Status="Blocked",BlockedReason="A corresponding scheduled copy is not confirmed; partial queues cannot prove it is missing.",RequiredAction="Connect/read the selected account, confirm this exact source is absent, and review a supported upload or native scheduling action."}); continue; }
                    used.Add(Key(target));
                    // If YouTube itself is being moved, copies follow its new time and depend on
                    // that move.
                    var adjust=plan.Actions.FirstOrDefault(a=>a.Platform=="YouTube"&&a.Kind=="ScheduleUpdate"&&a.RemoteId==master.RemoteId);
                    DateTime? targetSchedule=adjust==null?master.ScheduledUtc:adjust.NewUtc;
                    var move=plan.Actions.FirstOrDefault(a=>a.Platform==platform&&a.Kind=="ScheduleUpdate"&&a.RemoteId==target.RemoteId&&a.ObservationKey==target.ObservationKey);
                    // A move is created only when none exists for this copy and its time differs
                    // from the target. When move stays null, the copy already sits at the target
                    // time.
                    if(move==null && target.ScheduledUtc!=targetSchedule) {
                        move=new UnifiedCorrectionAction{WorkspaceId=workspace,Platform=platform,AccountId=account,RemoteId=target.RemoteId,ObservationKey=target.ObservationKey,MediaKey=master.MediaKey,Kind="ScheduleUpdate",Title=master.Title,OldUtc=target.ScheduledUtc,NewUtc=targetSchedule,ObservedUtc=target.ObservedUtc,DependsOnActionId=adjust==null?null:adjust.Id,RequiredAction="Verify current account capacity, then align this exact known video to the YouTube reference target."};
                        add(move);
                    }
                    // Old and new times are equal here in both branches. The metadata update
                    // depends on the move when there is one.
                    var metadata=new UnifiedCorrectionAction{WorkspaceId=workspace,Platform=platform,AccountId=account,RemoteId=target.RemoteId,ObservationKey=target.ObservationKey,MediaKey=master.MediaKey,Title=master.Title,OldUtc=move==null?target.ScheduledUtc:targetSchedule,NewUtc=targetSchedule,DependsOnActionId=move==null?null:move.Id,ObservedUtc=target.ObservedUtc,Kind="MetadataUpdate",ExpectedTitle=master.Title,ExpectedCaption=master.Caption,ExpectedTags=master.Tags,OriginalTitle=target.Title,OriginalCaption=target.Caption,OriginalTags=target.Tags,RequiredAction="Review reference metadata and platform-specific supported fields; unavailable SEO tags require a fresh owner read."};
                    // Metadata is blocked unless both sides are API-verified, metadata-verified
                    // and fresh; being pre-blocked, the add helper keeps this reason.
                    if(!master.MetadataVerified||!target.MetadataVerified||!master.ApiVerified||!target.ApiVerified||!Fresh(master.ObservedUtc,now)||!Fresh(target.ObservedUtc,now)) { metadata.Status="Blocked"; metadata.BlockedReason="Fresh API-verified source and destination metadata are required; browser observations do not verify metadata."; }
                    // Titles are compared even when null; a caption is only compared when the
                    // reference has one.
                    if(master.Title!=target.Title) metadata.Fields.Add("Title");
                    if(master.Caption!=null && master.Caption!=target.Caption) metadata.Fields.Add("Caption");
                    // Absent provider tags are unknown. An explicitly empty reference
                    // tag set may intentionally clear a retained odd destination set.
                    if(master.Tags!=null && (target.Tags==null || !master.Tags.SequenceEqual(target.Tags))) metadata.Fields.Add("Tags");
                    // A metadata action is added only when at least one field differs, even if it
                    // is blocked.
                    if(metadata.Fields.Count>0) add(metadata);
                }
            }
            // Each listed finding becomes a blocked action using the audit message as its reason.
            // BelowMinimum asks for an upload review and every other kind asks for a manual
            // review.
            foreach(var f in conformance.Findings.Where(f=>new[]{"BelowMinimum","AboveMaximum","RepeatedMedia","OverlappingTime","CoverageUnknown","MediaIdentityUnknown","UnplacedTargets"}.Contains(f.Kind))) add(new UnifiedCorrectionAction{WorkspaceId=workspace,Platform=f.Platform,AccountId=cov.Where(c=>c.Platform==f.Platform&&c.IdentityCurrent).Select(c=>c.AccountId).FirstOrDefault(),Kind=f.Kind=="BelowMinimum"?"RequiresUpload":"ManualReview",Title=f.Title??f.Kind,MediaKey=f.MediaKey,Status="Blocked",BlockedReason=f.Message,RequiredAction=f.Kind=="BelowMinimum"?"Review a new unused source or explicitly select a low-performing published video for repost. Nothing is automatically repeated.":"Open the native schedule and verify the account, exact video ID and target; then refresh this plan."});
            // The plan ID hashes the sorted action IDs, so the same set of actions gives the same
            // plan ID.
            plan.Id=Hash(workspace+"|"+plan.FromDate+"|"+plan.ThroughDate+"|"+String.Join("|",plan.Actions.Select(a=>a.Id).OrderBy(x=>x)));
            // The summary counts Prepared and Blocked actions separately.
            plan.Summary=plan.Actions.Count(a=>a.Status=="Prepared")+" reviewable supported changes · "+plan.Actions.Count(a=>a.Status=="Blocked")+" actions need account access, native verification or explicit upload review. No platform changes yet.";
            return plan;
        }
    }
}
