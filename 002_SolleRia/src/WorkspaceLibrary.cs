/*
 * Cross-checks Instagram schedule rows against independent evidence. CalendarEarlierObservations
 * flags older browser-seen rows whose numeric IDs are absent from a newer native scan.
 * CalendarDuplicateObservations hides browser rows that duplicate a verified numeric row.
 * InstagramCalendarTimeProof turns browser-supplied dictionaries into NativeScheduleBatch results
 * that are always marked incomplete. Each FromCache entry point loads cached evidence and calls
 * the matching Find, and any exception there yields an empty result. The projection methods throw
 * ArgumentException when identity, freshness or timezone checks fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Compression;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Wpf;
using System.Collections;
using System.Security;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Web;

namespace SolleRia
{
    public static class CalendarEarlierObservations
    {
        /// <summary>
        /// Returns a note for each qualifying row, keyed by the row itself. The dictionary is empty
        /// whenever the scan cannot be trusted for this workspace, page and account.
        /// </summary>
        public static Dictionary<WorkspaceScheduleItem, string> Find(IEnumerable<WorkspaceScheduleItem> items, MetaNativeScheduleEnvelope scan, string workspace, string page, string account, DateTime now)
        {
            var notes=new Dictionary<WorkspaceScheduleItem,string>();
            // The scan must be schema 1, bound to the same identifiers, and UTC-stamped. Its
            // observation time must lie between 24 hours before now and one minute after it, so a
            // scan taken 25 hours ago is ignored.
            if(scan==null||!MetaNativeScheduleEvidence.ValidBinding(workspace,page,account)||scan.SchemaVersion!=1||scan.WorkspaceId!=workspace||scan.PageId!=page||scan.InstagramId!=account||scan.Provenance!="meta-native-date-window"||now.Kind!=DateTimeKind.Utc||scan.ObservedUtc.Kind!=DateTimeKind.Utc||scan.ObservedUtc<now.AddHours(-24)||scan.ObservedUtc>now.AddMinutes(1)||scan.Records==null)return notes;
            var ids=new HashSet<string>(StringComparer.Ordinal);
            foreach(var record in scan.Records.Where(r=>r!=null&&r.Platform=="Instagram"))
            {
                // A single foreign account ID, malformed ID or repeated ID rejects the whole scan,
                // not just that record; notes is still empty here.
                if(record.AccountId!=account||!Regex.IsMatch(record.NativePostId??"","^[0-9]{10,30}$")||!ids.Add(record.NativePostId))return notes;
            }
            // Both dates must parse before Assess runs. Because of short-circuiting, a bad
            // FromDate leaves the scan incomplete without evaluating the rest.
            bool complete=DateTime.TryParseExact(scan.FromDate,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out DateTime from)&&DateTime.TryParseExact(scan.ThroughDate,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out DateTime through)&&MetaNativeScheduleEvidence.Assess(scan,workspace,page,account,scan.VerifiedTimeZoneId,from,through,now).Complete;
            // A partial scan that listed no IDs says nothing about any row, so it produces no
            // notes.
            if(!complete&&ids.Count==0)return notes;
            string reason=complete?"This ID was absent from the verified schedule for "+scan.FromDate+" through "+scan.ThroughDate+". Its final outcome is unknown.":"The newer partial scan did not show this ID. Its current status is unknown.";
            // Only rows seen before the scan qualify: browser-visible, still Scheduled, with no
            // known UTC time and a well-formed numeric ID that the scan did not list.
            foreach(var row in items.Where(r=>r.WorkspaceId==workspace&&r.Platform=="Instagram"&&r.AccountId==account&&r.Status=="Scheduled"&&r.Provenance=="browser-visible"&&!r.ScheduledUtc.HasValue&&r.ObservedUtc.Kind==DateTimeKind.Utc&&r.ObservedUtc<scan.ObservedUtc&&Regex.IsMatch(r.RemoteId??"","^[0-9]{10,30}$")&&!ids.Contains(r.RemoteId)))notes.Add(row,reason);
            return notes;
        }

        public static Dictionary<WorkspaceScheduleItem,string> FromCache(string workspace,List<WorkspaceScheduleItem> items)
        {
            // The cached identity and scan are loaded only when some Instagram row lacks a UTC
            // time, since Find can flag nothing otherwise. A missing identity or any failure gives
            // an empty dictionary.
            if(items.Any(r=>r.Platform=="Instagram"&&!r.ScheduledUtc.HasValue)){try{var id=new CachedWorkspaceScheduleSource().MetaIdentity(workspace);if(id!=null)return Find(items,MetaNativeScheduleEvidence.Load(workspace,id.PageId,id.InstagramId),workspace,id.PageId,id.InstagramId,DateTime.UtcNow);}catch{}}return new Dictionary<WorkspaceScheduleItem,string>();
        }
    }
    public static class CalendarDuplicateObservations
    {
        /// <summary>
        /// Returns browser rows to hide because a verified native row for the same post exists.
        /// sourceGroup maps a row to its media group key and may return null.
        /// </summary>
        public static HashSet<WorkspaceScheduleItem> Find(string workspace,IEnumerable<WorkspaceScheduleItem> items,Func<WorkspaceScheduleItem,string> sourceGroup)
        {
            var hidden=new HashSet<WorkspaceScheduleItem>();
            // Long or blank titles and rows without date text are left out, so they are never
            // grouped or hidden.
            var scheduled=items.Where(row=>row.WorkspaceId==workspace&&row.Platform=="Instagram"&&!string.IsNullOrEmpty(row.AccountId)&&!string.IsNullOrWhiteSpace(row.Title)&&row.Title.Length<1000&&!string.IsNullOrWhiteSpace(row.ObservedDateText));
            foreach(var pair in scheduled.GroupBy(row=>new {row.AccountId,row.Title,row.ObservedDateText}))
            {
                // Only groups of exactly two rows are considered; three identical titles on one
                // date stay visible.
                if(pair.Count()!=2)continue;
                var browser=pair.FirstOrDefault(row=>string.IsNullOrWhiteSpace(row.RemoteId)&&!string.IsNullOrWhiteSpace(row.ObservationKey)&&row.Provenance=="browser-visible");
                var numeric=pair.FirstOrDefault(row=>Regex.IsMatch(row.RemoteId??"","^[0-9]{10,30}$")&&row.Provenance=="native-display-verified");
                // Both rows must be Scheduled with the same UTC-kind time. The browser row must be
                // observed no later than the numeric one and at most 31 days before it. A browser
                // row seen 40 days earlier is kept.
                if(browser==null||numeric==null||browser.Status!="Scheduled"||numeric.Status!="Scheduled"||!(numeric.ScheduledUtc is DateTime numericUtc)||numericUtc.Kind!=DateTimeKind.Utc||browser.ScheduledUtc!=numeric.ScheduledUtc||!(browser.ScheduledUtc is DateTime browserUtc)||browserUtc.Kind!=DateTimeKind.Utc||browser.ObservedUtc.Kind!=DateTimeKind.Utc||numeric.ObservedUtc.Kind!=DateTimeKind.Utc||browser.ObservedUtc>numeric.ObservedUtc||browser.ObservedUtc<numeric.ObservedUtc.AddDays(-31))continue;
                string browserGroup=sourceGroup(browser);
                // The browser row must map to a SHA-256 source group; without one there is no
                // content evidence linking the two rows.
                if(!Regex.IsMatch(browserGroup??"","^source-sha256:[a-f0-9]{64}$"))continue;
                string numericGroup=sourceGroup(numeric);
                // An ungrouped numeric row is accepted, but a numeric row grouped elsewhere means
                // different media, so the browser row stays.
                if(numericGroup!=null&&numericGroup!=browserGroup)continue;
                hidden.Add(browser);
            }
            return hidden;
        }

        public static HashSet<WorkspaceScheduleItem> FromCache(string workspace,List<WorkspaceScheduleItem> items)
        {
            // Each row's group comes from one cached snapshot lookup. A snapshot or lookup failure
            // hides nothing.
            try{var groups=NativeMediaGroups.Snapshot(workspace);return Find(workspace,items,r=>groups.Lookup(workspace,r.Platform,r.AccountId,r.RemoteId,r.ObservationKey));}catch{return new HashSet<WorkspaceScheduleItem>();}
        }
    }
    public static class InstagramCalendarTimeProof
    {
        /// <summary>
        /// Builds a batch from calendar items opened in the browser. Each item is confirmed against
        /// a record in the native evidence, and its displayed local time is converted with the
        /// calibrated planner timezone.
        /// </summary>
        public static NativeScheduleBatch ProjectPlanner(IDictionary<string,object> response,MetaNativeScheduleEnvelope evidence,string workspace,string page,string account,DateTime now)
        {
            // A timezone calibration must project successfully before any display time is
            // interpreted.
            WorkspaceScheduleItem verification=MetaCalendarVerifiedReference.Project(evidence,workspace,page,account,now);
            if(verification==null)throw new ArgumentException("Calibrate the calendar timezone first.");
            if(!B(response,"supported")||S(response,"workspace")!=workspace||S(response,"assetId")!=page||S(response,"accountId")!=account||S(response,"identityScope")!="opened-native-calendar-id")throw new ArgumentException("Exact owned calendar identity evidence required.");
            // The response must be observed between ten minutes ago and one minute ahead.
            DateTime observed=U(S(response,"observedUtc"));if(observed<now.AddMinutes(-10)||observed>now.AddMinutes(1))throw new ArgumentException("Fresh calendar evidence required.");
            object raw;if(!response.TryGetValue("identityItems",out raw)||!(raw is System.Collections.IEnumerable))throw new ArgumentException("Opened calendar identities required.");
            TimeZoneInfo zone=TimeZoneInfo.FindSystemTimeZoneById(evidence.PlannerTimeZoneProof.TimeZoneId);var items=new List<NativeScheduledItem>();var ids=new HashSet<string>();
            // Items sharing a remoteId are all dropped rather than choosing one, so an ambiguous
            // ID never yields an item.
            foreach(IDictionary<string,object> sample in ((System.Collections.IEnumerable)raw).Cast<object>().OfType<IDictionary<string,object>>().GroupBy(c=>S(c,"remoteId")).Where(g=>g.Count()==1).Select(g=>g.First()))
            {
                string id=S(sample,"remoteId");if(S(sample,"platform")!="Instagram"||string.IsNullOrEmpty(id)||!ids.Add(id))continue;
                // The ID must match exactly one native record for this account, which supplies the
                // caption and date text.
                var matches=evidence.Records.Where(r=>r.Platform=="Instagram"&&r.AccountId==account&&r.NativePostId==id).ToList();if(matches.Count!=1)continue;MetaNativeScheduleRecord record=matches[0];
                DateTime day;if(!DateTime.TryParseExact(S(sample,"date"),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out day))continue;
                // Whitespace runs are collapsed before parsing, so "3:07   PM" becomes "3:07 PM"
                // and parses as 12-hour time.
                string display=Regex.Replace(S(sample,"timeText")??"","\\s+"," ").Trim();DateTime local;if(!DateTime.TryParseExact(display,new[]{"h:mm tt","hh:mm tt"},CultureInfo.InvariantCulture,DateTimeStyles.None,out local))continue;
                // Rebuilds the native date text from the sample, such as "Tue Mar 5, 3:07pm". Both
                // sides are compared with spaces and commas removed and lowercased.
                string expected=day.ToString("ddd MMM d",CultureInfo.InvariantCulture)+", "+local.ToString("h:mmtt",CultureInfo.InvariantCulture).ToLowerInvariant();
                if(Regex.Replace(record.ObservedDateText??"","[\\s,]","").ToLowerInvariant()!=Regex.Replace(expected,"[\\s,]","").ToLowerInvariant())continue;
                // Local times that fall in a daylight-saving gap or overlap are skipped, because
                // they have no single UTC instant.
                DateTime instant=DateTime.SpecifyKind(day.Date.Add(local.TimeOfDay),DateTimeKind.Unspecified);if(zone.IsAmbiguousTime(instant)||zone.IsInvalidTime(instant))continue;
                DateTime utc=TimeZoneInfo.ConvertTimeToUtc(instant,zone);object off;
                // The offset is negated and taken at noon UTC on that day. A zone at UTC-5 expects
                // 300, matching a browser that reports minutes behind UTC as positive.
                double expectedOffset=-zone.GetUtcOffset(DateTime.SpecifyKind(day.Date.AddHours(12),DateTimeKind.Utc)).TotalMinutes;
                // A missing or mismatched browser offset, or a time not in the future, drops the
                // item.
                if(!sample.TryGetValue("browserOffsetMinutes",out off)||Convert.ToDouble(off,CultureInfo.InvariantCulture)!=expectedOffset||utc<=now)continue;
                string caption=Regex.Replace(record.Caption??"","\\s+"," ").Trim();
                items.Add(new NativeScheduledItem{RemoteId=id,SourceIdentityKind="platform-id",Title=caption.Length>1000?caption.Substring(0,1000):caption,Status="Scheduled",ScheduledUtc=utc,ObservedUtc=observed,ObservedDateText=record.ObservedDateText,Provenance="browser-visible",DisplayTimeVerified=true});
            }
            // Complete is false because unopened dates were not checked, so an absent record does
            // not prove a date is empty.
            return new NativeScheduleBatch{WorkspaceId=workspace,Platform="Instagram",AccountId=account,AccountName="Instagram",ObservedUtc=observed,Provenance="browser-visible",Complete=false,Items=items,CoverageReasons=new List<string>{"Exact opened calendar IDs and calibrated display times only; missing records do not establish empty dates."}};
        }
        /// <summary>
        /// Yields the value only when it is a string; any other type or a missing key gives null.
        /// </summary>
        private static string S(IDictionary<string,object> d,string k){object v;return d!=null&&d.TryGetValue(k,out v)?v as string:null;}
        /// <summary>
        /// True only for a stored boolean true; a missing key or the string "true" gives false.
        /// </summary>
        private static bool B(IDictionary<string,object> d,string k){object v;return d!=null&&d.TryGetValue(k,out v)&&v is bool&&(bool)v;}
        /// <summary>
        /// Accepts only the ISO form ending in Z with up to seven fractional digits, so the parsed
        /// value has UTC kind. Anything else throws.
        /// </summary>
        private static DateTime U(string value){DateTime parsed;if(!Regex.IsMatch(value??"","^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}(?:\\.\\d{1,7})?Z$")||!DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out parsed)||parsed.Kind!=DateTimeKind.Utc)throw new ArgumentException("Explicit UTC evidence required.");return parsed;}
        /// <summary>
        /// Verifies one post's displayed schedule time from three samples taken under different
        /// browser timezones, and returns a one-item incomplete batch.
        /// </summary>
        public static NativeScheduleBatch Project(IDictionary<string,object> proof,string workspace,string page,string account,string post,DateTime now)
        {
            // The proof must use one of the two exact-display scopes and name the same workspace,
            // account, page and numeric post ID.
            if(now.Kind!=DateTimeKind.Utc||!MetaNativeScheduleEvidence.ValidBinding(workspace,page,account)||!Regex.IsMatch(post??"","^[0-9]{10,30}$")||!B(proof,"supported")||!B(proof,"browserZoneResponsive")||(S(proof,"scope")!="exact-native-form-display"&&S(proof,"scope")!="exact-native-calendar-display")||S(proof,"workspace")!=workspace||S(proof,"accountId")!=account||S(proof,"assetId")!=page||S(proof,"remoteId")!=post)throw new ArgumentException("Exact native display proof did not match the requested account and post.");
            // The proof must be observed within the last five minutes, or up to one minute ahead,
            // and its inferred time must be in the future.
            DateTime observed=U(S(proof,"observedUtc")),parsedUtc=U(S(proof,"inferredDisplayedUtc"));if(observed<now.AddMinutes(-5)||observed>now.AddMinutes(1)||parsedUtc<=now)throw new ArgumentException("Fresh future schedule evidence required.");
            object rawSamples;if(!proof.TryGetValue("samples",out rawSamples)||!(rawSamples is System.Collections.IEnumerable))throw new ArgumentException("Three timezone samples required.");
            // The samples must come in the order UTC, Honolulu, UTC.
            var samples=((System.Collections.IEnumerable)rawSamples).Cast<object>().OfType<IDictionary<string,object>>().ToList();string[] zones={"UTC","Pacific/Honolulu","UTC"};if(samples.Count!=3)throw new ArgumentException("Three timezone samples required.");
            string caption=S(samples[0],"caption");if(string.IsNullOrWhiteSpace(caption))throw new ArgumentException("Exact caption required.");
            // Each sample must share the caption and inferred UTC, and must be observed between
            // five minutes ago and the proof's own time. The Honolulu sample's 24-hour local time
            // gets ten hours added. For an inferred 18:00Z, the UTC samples show 18:00 and
            // Honolulu shows 08:00.
            for(int i=0;i<3;i++){var s=samples[i];DateTime local;if(S(s,"zone")!=zones[i]||S(s,"caption")!=caption||U(S(s,"inferredUtc"))!=parsedUtc||U(S(s,"observedUtc"))<now.AddMinutes(-5)||U(S(s,"observedUtc"))>observed||!DateTime.TryParseExact(S(s,"localDate")+" "+S(s,"localTime"),"yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out local)||DateTime.SpecifyKind(local.AddHours(i==1?10:0),DateTimeKind.Utc)!=parsedUtc)throw new ArgumentException("Native timezone samples disagree.");}
            // Normalization happens after the comparisons, so the raw captions must match exactly.
            caption=Regex.Replace(caption,"\\s+"," ").Trim();
            // The date text records the verified UTC time in round-trip "o" format instead of
            // native calendar text.
            return new NativeScheduleBatch{WorkspaceId=workspace,Platform="Instagram",AccountId=account,AccountName="Instagram",ObservedUtc=observed,Provenance="browser-visible",Complete=false,CoverageReasons=new List<string>{"Exact native display time checked; this is not complete queue coverage or mutation authorization."},Items=new List<NativeScheduledItem>{new NativeScheduledItem{DisplayTimeVerified=true,RemoteId=post,SourceIdentityKind="platform-id",Title=caption.Length>1000?caption.Substring(0,1000):caption,Status="Scheduled",ScheduledUtc=parsedUtc,ObservedUtc=observed,Provenance="browser-visible",ObservedDateText="Verified native display: "+parsedUtc.ToString("o")}}};
        }
    }
}
