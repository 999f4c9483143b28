/*
 * Builds the calendar's list of imported schedule rows for the current workspace by layering
 * sources in a fixed order. The sources are the base imported schedules, cached planner rows,
 * YouTube published history, Meta and TikTok published history, a cleanup of failed app jobs, and
 * then Studio calendar cache rows. Later layers replace earlier rows with the same identity, so
 * the order of steps decides which source wins. A source that cannot be read records a message in
 * nativeReadErrors under its platform key instead of aborting the build. The remaining methods
 * turn these rows into coverage labels and format Studio clock and slot times.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using QRCoder;
using System.Windows.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Web.WebView2.Core;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;
namespace SolleRia {
  public partial class MainWindow : Window {
    /// <summary>
    /// In demo mode every cached native source is skipped except the Meta snapshot, which comes
    /// from demoMetaSnapshot instead.
    /// </summary>
    List<ImportedSchedule> CalendarImportedSchedules(){
      var records=ImportedSchedules();
      if(!demo) try {
        var cachedPlannedRows=EmbeddedPlannerCache.SignedInRows(Wid);
        foreach(var planned in cachedPlannedRows){
          var prior=records.Where(r=>CalendarRemoteIdentity.MatchesPlannerEntry(planned,r.Platform,r.AccountId,r.Id,r.Url,r.Title,r.Utc)).ToList();
          // A planner entry that matches two or more rows is ambiguous, so it is skipped and none
          // of those rows is replaced.
          if(prior.Count>1)continue;
          // With exactly one match, the planner entry replaces that row only when
          // PreferPlannerEntry favors it over the row's status and timestamps.
          if(prior.Count==1&&!CalendarRemoteIdentity.PreferPlannerEntry(planned,prior[0].Status,prior[0].ObservedUtc,prior[0].Utc))continue;
          if(prior.Count==1)records.Remove(prior[0]);
          records.Add(new ImportedSchedule{DisplayCopyFileName=planned.DisplayCopyFileName,StudioOriginalFileName=planned.StudioOriginalFileName,
            StudioCoverUrl=planned.StudioCoverUrl,PlannerCoverUrl=planned.PlannerCoverUrl,Platform=planned.Platform,AccountId=planned.AccountId,Id=planned.RemoteId,ObservationKey=planned.ObservationKey,
            Title=planned.Title,Status=planned.Status,Provenance=planned.Provenance,Utc=planned.ScheduledUtc,ObservedUtc=planned.ObservedUtc,Partial=true,Verified=planned.Verified});
        }
      } catch { nativeReadErrors["Facebook Planner"]="Cached Planner entries could not be read."; }
      if(!demo){
        var youtubeSnapshot=AccountConnections.GetCachedYouTubeSnapshot(Wid);
        // The cached snapshot must belong to this workspace; otherwise YouTube history adds
        // nothing.
        if(youtubeSnapshot.Identity!=null&&youtubeSnapshot.Identity.WorkspaceId==Wid)
          foreach(var post in AccountConnectionService.ProjectYouTubePublishedHistory(Wid,youtubeSnapshot.Identity.ChannelId,state.SettingsFor(Wid).TimeZoneId,youtubeSnapshot.Videos,DateTime.UtcNow)){
            // Any earlier row for the same channel and video id is dropped, so the API-verified
            // Published row stands alone.
            records.RemoveAll(p=>p.Platform=="YouTube"&&p.AccountId==post.ChannelId&&p.Id==post.RemoteId);
            records.Add(new ImportedSchedule{Platform="YouTube",AccountId=post.ChannelId,AccountName=youtubeSnapshot.Identity.DisplayName,Id=post.RemoteId,Title=post.Title,Status="Published",
              Provenance="platform-api",Utc=post.PublishAtUtc,ObservedUtc=post.VerifiedUtc,Verified=true,YouTube=post});
          }
      }
      var meta=MetaIdentity();
      MetaReadSnapshot snapshot=null;
      // Only InvalidOperationException is caught; snapshot then stays null and is still passed to
      // CalendarPublishedHistory.Meta.
      try { snapshot=demo?demoMetaSnapshot:MetaConnectionSettings.LoadSnapshot(Wid); }
      catch(InvalidOperationException){ nativeReadErrors["Instagram"]="The saved Instagram calendar could not be read. Refresh Instagram to try again."; }
      var published=CalendarPublishedHistory.Meta(Wid,meta,snapshot,DateTime.UtcNow).ToList();
      // Receipts are applied to the published list before it is merged into records.
      if(!demo&&meta!=null)new InboxCoverageCacheReader(Store.DataDirectory).ApplyCalendarReceipts(Wid,published,"Instagram",meta.InstagramId,null);
      // TikTok history joins the same list, so the loop below deduplicates it the same way.
      if(!demo) try { published.AddRange(new CachedWorkspaceScheduleSource().TikTokHistory(Wid)); } catch { nativeReadErrors["TikTok"]="TikTok published history is unavailable."; }
      foreach(var post in published){
        // Rows match on platform, on account id ignoring case, and on canonical identity built
        // from id or URL. A row known only by URL can therefore still collapse with one known by
        // id.
        records.RemoveAll(r=>r.Platform==post.Platform&&string.Equals(r.AccountId,post.AccountId,StringComparison.OrdinalIgnoreCase)
          &&CalendarRemoteIdentity.Canonical(r.Platform,r.Id,r.Url)==CalendarRemoteIdentity.Canonical(post.Platform,post.RemoteId,post.Permalink));
        records.Add(new ImportedSchedule{StudioCoverUrl=post.StudioCoverUrl,StudioOriginalFileName=post.StudioOriginalFileName,DisplayCopyFileName=post.DisplayCopyFileName,
          PlannerCoverUrl=post.PlannerCoverUrl,ReceiptGroup=post.ReceiptGroup,Platform=post.Platform,AccountId=post.AccountId,Id=post.RemoteId,Title=post.Title,Utc=post.ScheduledUtc,Status=post.Status,
          Verified=post.Verified,Partial=post.Partial,Provenance=post.Provenance,ObservedUtc=post.ObservedUtc,Url=post.Permalink});
      }
      // Only verified, published, dated posts whose ReceiptGroup starts with "source-sha256:" can
      // clear a failed app job.
      foreach(var post in published.Where(p=>p.Verified&&p.Status=="Published"&&p.ScheduledUtc!=null&&!string.IsNullOrEmpty(p.ReceiptGroup)&&
        p.ReceiptGroup.StartsWith("source-sha256:",StringComparison.Ordinal))){
        // The posted day is taken in the workspace time zone. For example, 23:30 UTC in a UTC+2
        // zone is 01:30 on the following local day.
        var postedDay=TimeZoneInfo.ConvertTimeFromUtc(post.ScheduledUtc.Value,TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(Wid).TimeZoneId)).Date;
        // A candidate is an app-job row with the same platform, account and observation key. It
        // must be due no later than the post, fall on the same local day, and be marked Needs
        // attention or Missed posting.
        var failed=records.Where(r=>r.Platform==post.Platform&&r.AccountId==post.AccountId
          &&r.Provenance=="app-job"&&r.ObservationKey==post.ReceiptGroup
          &&r.Utc.HasValue && r.Utc <= post.ScheduledUtc
          && ImportedLocal(r).Date==postedDay
          &&(r.Status=="Needs attention" || r.Status=="Missed posting")).Take(2).ToList();
        // Take(2) is enough to tell one candidate from several; the job row is removed only when
        // exactly one exists, so ambiguous pairs stay visible.
        if(failed.Count==1)records.Remove(failed[0]);
      }
      // Each Instagram row is projected into a WorkspaceScheduleItem, and the dictionary maps that
      // projection back to its row so the cache helpers' results can be applied to it.
      var sources=records.Where(row=>row.Platform=="Instagram").ToDictionary(row=>new WorkspaceScheduleItem{
        WorkspaceId=Wid,Platform=row.Platform,AccountId=row.AccountId,RemoteId=row.Id,ObservationKey=row.ObservationKey,Title=row.Title,ObservedDateText=row.DateText,
        Status=row.Status,ScheduledUtc=row.Utc,Provenance=row.Provenance,ObservedUtc=row.ObservedUtc},row=>row);
      var sourceRows=sources.Keys.ToList();
      var superseded=new HashSet<WorkspaceScheduleItem>(CalendarDuplicateObservations.FromCache(Wid,sourceRows));
      // Earlier observations only gain an EarlierReason and remain in the result.
      foreach(var alias in CalendarEarlierObservations.FromCache(Wid,sourceRows))sources[alias.Key].EarlierReason=alias.Value;
      // Superseded rows are fixed here, before the Studio merge. A row that a Studio post later
      // replaces is therefore no longer filtered out, since the new row is not in this set.
      var suppressed=new HashSet<ImportedSchedule>(superseded.Select(alias=>sources[alias]));
      if(!demo)foreach(var platform in StudioCalendarCache.Platforms)try{
        foreach(var post in StudioCalendarCache.Read(Wid,platform)){
          var matches=records.Where(r=>r.Platform==platform&&r.AccountId==post.AccountId&&r.Id==post.RemoteId).ToList();
          // When exactly one row matches and RefreshNativeClock returns true, the Studio post
          // replaces that row.
          var refreshed=matches.Count==1&&StudioCalendarCache.RefreshNativeClock(post,matches[0].Status,matches[0].Provenance,matches[0].ObservedUtc,matches[0].Utc,matches[0].DateText);
          // Otherwise, if any matching row is preferred over the Studio post, the rows are kept
          // and only take the Studio cover and original file name when those are non-empty.
          if(!refreshed&&matches.Any(r=>!StudioCalendarCache.PreferStudio(post,r.Status,r.ObservedUtc,r.Utc))){
            foreach(var existing in matches){
              if(!string.IsNullOrEmpty(post.StudioCoverUrl))existing.StudioCoverUrl=post.StudioCoverUrl;
              if(!string.IsNullOrEmpty(post.StudioOriginalFileName))existing.StudioOriginalFileName=post.StudioOriginalFileName;
            }
            continue;
          }
          // All matches are replaced by a Partial Studio row, even when there are none. The single
          // old row's ReceiptGroup is carried over when the post has none.
          foreach(var older in matches)records.Remove(older);
          records.Add(new ImportedSchedule{Platform=platform,AccountId=post.AccountId,Id=post.RemoteId,Title=post.Title,Url=post.Permalink,DateText=post.ObservedDateText,StudioClock=post.StudioClock,
            Utc=post.ScheduledUtc,Status=post.Status,Provenance=post.Provenance,Partial=true,ObservedUtc=post.ObservedUtc,StudioCoverUrl=post.StudioCoverUrl,
            StudioOriginalFileName=post.StudioOriginalFileName,DisplayCopyFileName=post.DisplayCopyFileName,
            Verified=post.Verified,ReceiptGroup=post.ReceiptGroup??(matches.Count==1?matches[0].ReceiptGroup:null)});
        }}catch{nativeReadErrors[platform]=platform+" Studio calendar could not be read.";}
      return records.Where(row=>!suppressed.Contains(row)).ToList();
    }
    bool CompleteYouTubeCoverage(){
      // Any exception while reading snapshots reports the YouTube cache as incomplete.
      try{var plans=ScheduleSnapshots(Wid);return Engine.IsExternalSnapshotFresh(plans.FirstOrDefault(p=>p.Platform=="YouTube"));}catch{return false;}
    }
    string ImportedCoverage(string filter){
      var parts=new List<string>();
      // filter is "All" or a platform name; any other value yields an empty string.
      foreach(var platform in new[]{"YouTube","Facebook","Instagram","TikTok"}.Where(p=>filter=="All"||filter==p)) {
        if(platform=="YouTube") parts.Add("YT: "+(ConnectedIdentity()==null?"not connected":CompleteYouTubeCoverage()?"complete cache":"sync required"));
        else {
          var batches=NativeBatches(platform);
          // Cached native batches take precedence. Without them, a Meta identity decides between
          // the Facebook and Instagram fallback labels, and TikTok always shows "no schedule
          // cache".
          parts.Add((platform=="Instagram"?"IG":platform=="Facebook"?"FB":"TT")+": "+(batches.Count>0?"partial native observations":platform=="Facebook" && MetaIdentity()!=null?"API endpoint only":platform=="Instagram" && MetaIdentity()!=null?"native future queue unavailable":"no schedule cache"));
        }
      }
      return string.Join(" · ",parts);
    }
    string DailyImportedCoverage(DateTime day,List<ImportedSchedule> records,string filter){
      var parts=new List<string>();
      foreach(var platform in new[]{"YouTube","Instagram","Facebook","TikTok"}.Where(p=>filter=="All"||p==filter)){
        // Only rows with a calendar day on this local date that are Scheduled, Processing, or App
        // scheduled from an app job are counted.
        int count=records.Count(p=>p.Platform==platform&&HasCalendarDay(p)&&(p.Status=="Scheduled"||p.Status=="Processing"||(p.Provenance=="app-job"&&p.Status=="App scheduled"))&&ImportedLocal(p).Date==day.Date);
        string label=platform=="YouTube"?"YT":platform=="Instagram"?"IG":platform=="Facebook"?"FB":"TT";
        bool complete=platform=="YouTube"&&CompleteYouTubeCoverage();
        // Only fully cached YouTube reports exact counts. A zero on a future day reads "YT gap"
        // and a zero today or earlier reads "YT 0 queued". With MaxPerDay 3, a count of 4 shows
        // "YT 4 !".
        if(complete)parts.Add(count==0?(day.Date>LocalNow().Date?label+" gap":label+" 0 queued"):label+" "+count+(count>state.Settings.MaxPerDay?" !":""));
        else if(count>0)parts.Add(label+" ≥"+count);
        else if(filter!="All")parts.Add("? partial / unknown");
      }
      return string.Join(" · ",parts);
    }
    /// <summary>
    /// The remote view and platform choices are stored per workspace before the Calendar page is
    /// shown.
    /// </summary>
    void OpenImportedPlatform(string platform){calendarRemote=true;calendarPlatform=platform;
      calendarViewChoices[Wid]=true;
      calendarPlatformChoices[Wid]=platform;
      ShowPage("Calendar");}
    /// <summary>
    /// A row has a day either from its UTC time or from Studio date text that
    /// StudioCalendarCache.Day can place.
    /// </summary>
    static bool HasCalendarDay(ImportedSchedule row){return row.Utc.HasValue||StudioCalendarCache.Day(row.Provenance,row.DateText).HasValue;}
    static string StudioClockLabel(string clock){DateTime parsed;
      // The clock must parse as "h:mm tt", such as "9:05 PM". When it does, the original string is
      // returned with a suffix, not reformatted.
      if(!DateTime.TryParseExact(clock,"h:mm tt",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out parsed))return "Time unavailable";
      return clock+" · Studio time";}
    static string FormatCalendarSlot(string slot){DateTime parsed;
      // A slot of "14:30" becomes "2:30 PM"; a slot that does not parse is returned unchanged.
      if(!DateTime.TryParseExact(slot,"HH:mm",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out parsed))return slot;
      return parsed.ToString("h:mm tt");}
    string StudioTimeSlot(ImportedSchedule row){
      // Without a UTC time the result is a Studio clock label; otherwise it is the 24-hour local
      // time, such as "14:30".
      if(!row.Utc.HasValue)return StudioClockLabel(row.StudioClock);
      return ImportedLocal(row).ToString("HH:mm");
    }
  }
}
