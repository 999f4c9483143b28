/*
 * Syncs one workspace's Meta Planner calendar for a date range. It loads the Business Suite
 * content calendar in an offscreen WebView2 controller, steps through it week by week, and merges
 * the visible Facebook and Instagram cards into the embedded planner cache. The Page is taken from
 * the studio-confirmed page, the broker identity, or the only known account, in that order. The
 * cache is saved after every week, and results go to plannerMessages, instagramPlannerMessages and
 * plannerRanges. Cancellation clears the range bookkeeping, other failures store the error text,
 * and cleanup closes the browser and refreshes the views.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using System.Windows.Interop;
using QRCoder;
using System.Windows.Forms;
using WinForms=System.Windows.Forms;
using System.Xml.Linq;

namespace SolleRia {
public partial class MainWindow : Window {
    async Task SyncMetaPlanner(string workspace, DateTime start, DateTime end){
        CoreWebView2Controller controller=null;
        NativeWindow host=null;
        string key=RangeKey(workspace,start,end);
        string label=start.ToString("MMM d")+" – "+end.ToString("MMM d");
        try{
            string confirmation=StudioConfirmation(workspace,"Facebook");
            // confirmedAt and confirmation are passed to every sample read and to
            // PlannerSessionStillCurrent, so a studio session that is re-confirmed mid-sync stops
            // the run.
            DateTime confirmedAt=File.GetLastWriteTimeUtc(StudioConfirmationFile(workspace,"Facebook"));
            TimeZoneInfo displayZone=TimeZoneInfo.FindSystemTimeZoneById(page=="Master Calendar"?state.Settings.TimeZoneId:state.SettingsFor(workspace).TimeZoneId);
            List<WorkspaceScheduleItem> cache=EmbeddedPlannerCache.Read(workspace);
            MetaBrokerConfig config=MetaConnectionSettings.LoadConfig(workspace) ?? ProductConnections.Bundled.Meta;
            MetaReadIdentity identity=config!=null?new MetaConnectionClient(config,Path.Combine(Store.DataDirectory,"meta-connections"),new MetaBrokerHttpTransport(),url=>false).GetIdentity(workspace):null;
            // Candidate Page ids come from cached Facebook rows plus native observations, with
            // empty ids removed and duplicates collapsed.
            List<string> knownPages=cache.Where(r=>r.Platform=="Facebook").Select(r=>r.AccountId).Concat(NativeScheduleObservations.LoadAll(workspace,"Facebook").Select(b=>b.AccountId)).Where(id=>!string.IsNullOrEmpty(id)).Distinct().ToList();
            // With no confirmed page and no identity, a single known page is used. Two known pages
            // give null, which the throw below turns into a prompt to choose one.
            string pageId=StudioConfirmedFacebookPage(workspace) ?? (identity!=null?identity.PageId:knownPages.Count==1?knownPages[0]:null);
            // A broker identity for a different Page is dropped so its Instagram id is never
            // attached to this Page's cards.
            if(identity!=null&&!string.IsNullOrEmpty(identity.PageId)&&pageId!=identity.PageId)identity=null;
            if(pageId==null&&knownPages.Count>1)throw new InvalidOperationException("Choose a Facebook Page to sync Planner.");
            CoreWebView2Environment environment=await StudioEnvironmentAsync(workspace,"Facebook");
            // The controller needs a native parent handle, so a bare NativeWindow handle is
            // created and destroyed in finally.
            host=new NativeWindow();host.CreateHandle(new CreateParams());
            controller=await environment.CreateCoreWebView2ControllerAsync(host.Handle);
            controller.IsVisible=true;controller.Bounds=new System.Drawing.Rectangle(0,0,1500,950);
            CoreWebView2 core=controller.CoreWebView2;
            // Host objects and web messages are turned off and new-window requests are swallowed,
            // so the page can only be read through injected scripts.
            core.Settings.AreHostObjectsAllowed=false;core.Settings.IsWebMessageEnabled=false;core.NewWindowRequested+=(_,e)=>e.Handled=true;
            core.Navigate("https://business.facebook.com/latest/content_calendar"+(pageId==null?"":"?asset_id="+Uri.EscapeDataString(pageId)));
            string script;
            using(var reader=new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight.FacebookPlanner.js")))script=reader.ReadToEnd();
            // The first read passes no week. The asset id the page reports then replaces pageId,
            // so later navigation checks expect the Page actually shown.
            PlannerSample sample=await ReadSettledPlannerSample(core,script,workspace,pageId,null,confirmedAt,confirmation);
            pageId=sample.assetId;
            DateTime shownWeek=DateTime.ParseExact(sample.weekStart,"yyyy-MM-dd",CultureInfo.InvariantCulture);
            int facebookCount=0,instagramCount=0;
            bool accountUnidentified=false;
            bool libraryPage=page=="Overview"||page=="Video inbox";
            var weeks=new List<DateTime>();
            // Covers each Sunday-based week from PlannerSunday(start) while it is on or before
            // end.
            for(DateTime week=PlannerSunday(start);week<=end;week=week.AddDays(7))weeks.Add(week);
            if(libraryPage){
                // The earliest local post date, converted to the display zone, bounds how far back
                // library pages may reach. With no posts it falls back to start.
                DateTime earliest=state.Posts.Where(post=>post.WorkspaceId==workspace&&!string.IsNullOrEmpty(post.LocalTime)).Select(post=>TimeZoneInfo.ConvertTimeFromUtc(Engine.ToUtc(post.LocalTime,post.TimeZoneId),displayZone).Date).DefaultIfEmpty(start).Min();
                DateTime oldest=PlannerSunday(earliest);
                int remaining=12;
                // Library pages add up to 12 earlier weeks, walking backwards. A week is skipped
                // if it was completed less than 12 hours ago.
                for(DateTime week=PlannerSunday(start).AddDays(-7);week>=oldest&&remaining>0;week=week.AddDays(-7)){
                    DateTime completed;
                    if(!completedLibraryWeeks.TryGetValue(RangeKey(workspace,week,week.AddDays(6)),out completed)||DateTime.UtcNow-completed>TimeSpan.FromHours(12)){weeks.Add(week);remaining--;}
                }
            }
            foreach(DateTime week in weeks){
                // Moves one week per step so that every intermediate page is re-sampled before the
                // target week is compared.
                while(shownWeek!=week){
                    DateTime rangeStart,rangeEnd;
                    PlannerRange(out rangeStart,out rangeEnd);
                    // If the visible range, the workspace set or the library page changed, the
                    // sync is cancelled rather than writing data for a stale view.
                    if(start!=rangeStart||end!=rangeEnd||!PlannerWorkspaces().Contains(workspace)||libraryPage&&page!="Overview"&&page!="Video inbox")throw new OperationCanceledException();
                    int direction=shownWeek<week?1:-1;
                    string move=WeekMove.Replace("DIRECTION",direction<0?"0":"2").Replace("EXPECTED",new JavaScriptSerializer().Serialize(pageId));
                    // The move script must return the literal string "true". Anything else is
                    // treated as navigation being unavailable.
                    if(await ReadStudioDocument(core,move)!="true")throw new InvalidOperationException("Planner week navigation is unavailable.");
                    shownWeek=shownWeek.AddDays(7*direction);
                    sample=await ReadSettledPlannerSample(core,script,workspace,pageId,shownWeek,confirmedAt,confirmation);
                }
                string instagramId=sample.instagramId;
                // The identity's Instagram id wins when the page shows none or the same one. A
                // conflicting id becomes null, and its cards are counted as unidentified.
                if(identity!=null&&!string.IsNullOrEmpty(identity.InstagramId))instagramId=instagramId==null||identity.InstagramId==instagramId?identity.InstagramId:null;
                foreach(PlannerCard card in sample.rows){
                    if(card.platform!="Instagram"&&card.platform!="Facebook")continue;
                    string account=card.platform=="Instagram"?instagramId:sample.assetId;
                    if(string.IsNullOrEmpty(account)){accountUnidentified=true;continue;}
                    DateTime time=DateTimeOffset.Parse(card.utc,CultureInfo.InvariantCulture).UtcDateTime;
                    DateTime day=TimeZoneInfo.ConvertTimeFromUtc(time,displayZone).Date;
                    // Only cards whose display-zone day falls inside start..end are counted. Cards
                    // from extra library weeks are still cached.
                    if(day>=start&&day<=end){if(card.platform=="Instagram")instagramCount++;else facebookCount++;}
                    string observationKey=EmbeddedPlannerCache.CalendarKey("planner:"+card.utc+"|"+card.title);
                    // Existing rows are replaced by remote id when the card has one, otherwise by
                    // matching scheduled time and title, so repeated syncs do not duplicate
                    // entries.
                    cache.RemoveAll(row=>row.WorkspaceId==workspace&&row.Platform==card.platform&&row.AccountId==account&&(card.remoteId!=null?row.RemoteId==card.remoteId:row.ScheduledUtc==time&&row.Title==card.title));
                    cache.Add(new WorkspaceScheduleItem{WorkspaceId=workspace,PlannerPageId=pageId,PlannerCoverUrl=card.coverUrl,AccountId=account,Platform=card.platform,RemoteId=card.remoteId,ObservationKey=observationKey,Title=card.title,Status=card.status,ScheduledUtc=time,ObservedUtc=DateTime.UtcNow,Partial=true,Provenance="browser-visible",SourceIdentityKind=card.remoteId==null?"browser-observation":"platform-id"});
                }
                // The session is checked before each save so rows read under a superseded
                // confirmation are never written.
                if(!PlannerSessionStillCurrent(workspace,confirmedAt,confirmation))throw new OperationCanceledException();
                EmbeddedPlannerCache.Save(workspace,cache);
                boardEvidenceRows=null;
                // accountUnidentified never resets, so once any card lacks an account, no later
                // library week is marked completed.
                if(libraryPage&&week<PlannerSunday(start)&&!accountUnidentified)completedLibraryWeeks[RangeKey(workspace,week,week.AddDays(6))]=DateTime.UtcNow;
            }
            plannerMessages[workspace]="Planner synced · "+facebookCount+" Facebook calendar entries";
            instagramPlannerMessages[workspace]=accountUnidentified?"Planner could not identify the linked Instagram account.":"Planner synced · "+instagramCount+" Instagram calendar entries";
            plannerRanges[key]="Meta Planner · "+label+" · "+facebookCount+" Facebook · "+instagramCount+" Instagram"+(accountUnidentified?" · Instagram account needs review":"");
        }catch(OperationCanceledException){
            // Removing the check stamps, including the library variant, lets the same range be
            // tried again.
            plannerChecks.Remove(key);
            plannerChecks.Remove(key+"|library");
            plannerRanges.Remove(key);
        }catch(Exception ex){
            // A failure is still stamped as checked, and its message replaces all three status
            // texts.
            plannerChecks[key]=DateTime.UtcNow;
            plannerRanges[key]=plannerMessages[workspace]=instagramPlannerMessages[workspace]="Planner sync · "+label+" · "+ex.Message;
        }finally{
            if(controller!=null)controller.Close();
            if(host!=null)host.DestroyHandle();
            // Runs on every exit path, so the workspace is no longer marked as being read.
            plannerReading.Remove(workspace);
            if(IsLoaded&&workspace==Wid&&(page=="Overview"||page=="Video inbox"))ReloadScheduleViewsFromCache(workspace);
            if(IsLoaded&&!busy&&(page=="Master Calendar"||Wid==workspace&&(page=="Accounts"||page=="Calendar")))BuildShell();
        }
    }
}
}
