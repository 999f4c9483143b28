/*
 * Decides whether a schedule update may move an item onto its target local day, judged only from a
 * conformance snapshot. Any invalid input, unknown zone, blocking finding, stale or incomplete
 * data or clash returns false instead of throwing.
 */
using System;
using System.Linq;
namespace SolleRia{
/// <summary>
/// The observation must be UTC and fall in the last five minutes, with up to one minute ahead
/// allowed: for now 12:00, observed times in (11:55, 12:01] pass.
/// </summary>
public static class UnifiedTargetCapacity{static bool Fresh(DateTime observed,DateTime now){return observed.Kind==DateTimeKind.Utc && observed>now.AddMinutes(-5) && observed<=now.AddMinutes(1);} 
/// <summary>
/// The target is NewUtc's date in the given zone, and it must lie within the snapshot's From and
/// Through dates, both inclusive. A read-issue or unplaced finding with a blank platform blocks
/// every platform.
/// </summary>
public static bool IsAvailable(ConformanceSnapshot snapshot,string workspace,string zone,UnifiedCorrectionAction action,DateTime now){if(snapshot==null||snapshot.Result==null||snapshot.Result.Findings==null||snapshot.Coverage==null||snapshot.Entries==null||snapshot.Result.WorkspaceId!=workspace||snapshot.Result.TimeZoneId!=zone||action==null||action.WorkspaceId!=workspace||string.IsNullOrWhiteSpace(action.AccountId)||string.IsNullOrWhiteSpace(action.RemoteId)||action.Kind!="ScheduleUpdate"||action.OldUtc==null||action.OldUtc.Value.Kind!=DateTimeKind.Utc||action.NewUtc==null||action.NewUtc.Value.Kind!=DateTimeKind.Utc||now.Kind!=DateTimeKind.Utc||action.NewUtc.Value<=now)return false;TimeZoneInfo tz;try{tz=TimeZoneInfo.FindSystemTimeZoneById(zone);}catch{return false;}var target=TimeZoneInfo.ConvertTimeFromUtc(action.NewUtc.Value,tz).Date;if(snapshot.From.Date>target||snapshot.Through.Date<target||snapshot.Result.Findings.Any(f=>(f.Kind=="SourceReadIssue"||f.Kind=="UnplacedTargets")&&(string.IsNullOrWhiteSpace(f.Platform)||f.Platform==action.Platform)))return false;
// An account needs exactly one current, complete, fresh coverage record. One entry with neither
// RemoteId nor ObservationKey rejects the whole account. The action's own item is excluded by
// RemoteId, or by a matching ObservationKey together with its old time.
var coverage=snapshot.Coverage.Where(c=>c.WorkspaceId==workspace&&c.Platform==action.Platform&&c.AccountId==action.AccountId).ToList();if(coverage.Count!=1||!coverage[0].IdentityCurrent||!coverage[0].Complete||!Fresh(coverage[0].ObservedUtc,now))return false;var entries=snapshot.Entries.Where(e=>e.WorkspaceId==workspace&&e.Platform==action.Platform&&e.AccountId==action.AccountId).ToList();if(entries.Any(e=>e.ScheduledUtc.Kind!=DateTimeKind.Utc||(string.IsNullOrWhiteSpace(e.RemoteId)&&string.IsNullOrWhiteSpace(e.ObservationKey))))return false;var day=entries.Where(e=>TimeZoneInfo.ConvertTimeFromUtc(e.ScheduledUtc,tz).Date==target).ToList();if(day.Any(e=>!Fresh(e.ObservedUtc,now)))return false;var others=day.Where(e=>e.RemoteId!=action.RemoteId&&(action.OldUtc==null||string.IsNullOrWhiteSpace(action.ObservationKey)||e.ObservationKey!=action.ObservationKey||e.ScheduledUtc!=action.OldUtc.Value)).ToList();
// The target day may hold at most one other entry, and it must not sit at the new time or carry
// the same confirmed media; one other at 09:00 against a new 14:00 with different media passes.
if(others.Count>=2)return false;return !others.Any(e=>e.ScheduledUtc==action.NewUtc.Value||e.MediaConfirmed&&!string.IsNullOrEmpty(action.MediaKey)&&e.MediaKey==action.MediaKey);}
}}
