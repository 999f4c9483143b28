/*
 * Draws the views-over-time chart and runs the schedule confirm and calendar refresh flows of the
 * main window. Each async flow captures the current workspace id (Wid) at its start and checks it
 * again after awaiting, so results for a workspace the user has left are dropped or only close
 * their dialog. The read-only refresh registers a per-workspace CalendarRefreshState in
 * calendarRefreshes. That entry blocks a second refresh of the same workspace and makes
 * RefreshVisualBoardSummary back off, and it is removed in finally. The summary refresh guards
 * itself with the boardRefreshing flag instead.
 */
using System;
using System.Collections.Generic; using System.Linq; using System.Net; using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading; using System.Threading.Tasks; using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Security.Cryptography;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a 220-high card whose canvas plots Views against ObservedUtc. Rows lacking Views
        /// or a timestamp are dropped, ties at the same time are ordered by the caller's comparer,
        /// and TakeLastCompatible is asked for the last 80.
        /// </summary>
        Border AnalyticsChart(List<AnalyticsObservation> rows,string title,IComparer<AnalyticsObservation> sort)
        {
            List<AnalyticsObservation> series=rows.Where(p=>p.Views.HasValue&&p.ObservedUtc!=default(DateTime)).OrderBy(p=>p.ObservedUtc,Comparer<DateTime>.Create(DateTime.Compare)).ThenBy(p=>p,sort).TakeLastCompatible(80).ToList();
            var border=new Border{CornerRadius=new CornerRadius(8),Margin=new Thickness(0,16,0,0),Height=220,Background=new SolidColorBrush(Color.FromRgb(9,13,16)),BorderBrush=FrozenBrush("#18363A"),BorderThickness=new Thickness(1),Cursor=System.Windows.Input.Cursors.Arrow,Padding=new Thickness(12)};
            // Fewer than two usable points give no span to plot, so the card holds only a centred
            // placeholder built from title.
            if(series.Count<2){border.Child=new TextBlock{Text="No chartable "+title+" yet.",TextAlignment=TextAlignment.Center,Foreground=Brush("FrameSoft"),VerticalAlignment=VerticalAlignment.Center};return border;}
            // Bound recorded ranges to keep resize and hover work proportional to the user's history.
            int stride=Math.Max(1,(int)Math.Ceiling(series.Count/0.24d/120));var drawn=series.Where((p,index)=>index%stride==0||index==series.Count-1).ToArray();
            // The plot spans x from left 54 to width and y from bottom 166 up to top 24. max comes
            // from the whole series rather than the thinned points, and is floored at 1 so an
            // all-zero series does not divide by zero. Because drawn keeps the first and last
            // index of a time-sorted series, start and end are its first and last times.
            Canvas g=new(){ClipToBounds=true}; border.Child=g;double width=Math.Max(360,this.ActualWidth-430),left=54,bottom=166,top=24,max=Math.Max(series.Max(p=>p.Views!.Value),1);DateTime end=drawn.Max(p=>p.ObservedUtc),start=drawn.Min(p=>p.ObservedUtc);
            var baseline=new Line{X1=left,X2=width-16,Y1=bottom,Y2=bottom,Stroke=Brush("Line"),StrokeThickness=1};g.Children.Add(baseline);
            // x is the point's fraction of the start–end time span and y scales views against max.
            // For example, 500 views with max 1000 gives y = 166 − 0.5 × 142 = 95. When every
            // point shares one time, every x falls at left.
            Point At(AnalyticsObservation p)=>new(left+(end>start?(p.ObservedUtc-start).TotalSeconds/(end-start).TotalSeconds:0)*(width-left),bottom-p.Views!.Value/max*(bottom-top));
            // Each 12-pixel dot is offset by 6 so it is centred on its vertex. Its tooltip is
            // built on hover from the observation captured in that iteration.
            var line=new Polyline{Stroke=Brush("Amber"),StrokeThickness=2.5,StrokeLineJoin=PenLineJoin.Round};foreach(var point in drawn){Point p=At(point);line.Points.Add(p);var dot=new Ellipse{Width=12,Height=12,Fill=Brush("Amber"),Stroke=Brush("CharcoalBorder"),StrokeThickness=1,Cursor=Cursors.Hand};Canvas.SetLeft(dot,p.X-6);Canvas.SetTop(dot,p.Y-6);dot.MouseEnter+=(_,_)=>dot.ToolTip="Views · "+WhenUtc(point.ObservedUtc)+"\n"+point.Views!.Value.ToString("N0")+" · "+(point.Tracked?"tracked":"unknown sibling metric");g.Children.Add(dot);}
            // Count-2 and Count-1 refer to the two labels just added, so the order of these adds
            // matters.
            g.Children.Add(line);g.Children.Add(new TextBlock{Text="0 views",Foreground=Brush("FrameMuted"),FontSize=11});g.Children.Add(new TextBlock{Text=max.ToString("N0")+" views",Foreground=Brush("FrameMuted"),FontSize=11});Canvas.SetLeft(g.Children[g.Children.Count-2],0);Canvas.SetTop(g.Children[g.Children.Count-2],bottom-10);Canvas.SetLeft(g.Children[g.Children.Count-1],0);Canvas.SetTop(g.Children[g.Children.Count-1],top-6);
            // Both date labels sit 6 pixels under the baseline in local time, the earlier one at
            // left and the latest one 96 pixels in from width.
            g.Children.Add(new TextBlock{Text="Earlier "+start.ToLocalTime().ToString("MMM d"),Foreground=Brush("FrameMuted"),FontSize=11});Canvas.SetLeft(g.Children[g.Children.Count-1],left);Canvas.SetTop(g.Children[g.Children.Count-1],baseline.Y1+6);g.Children.Add(new TextBlock{Text="Latest "+end.ToLocalTime().ToString(rows.Any(p=>p.ObservedUtc!=default(DateTime))?"MMM d":"MMM d, yyyy"),Foreground=Brush("FrameMuted"),FontSize=11});Canvas.SetLeft(g.Children[g.Children.Count-1],width-96);Canvas.SetTop(g.Children[g.Children.Count-1],baseline.Y1+6);
            return border;
        }
        /// <summary>
        /// Checks whether one imported job now shows as scheduled in the platform's own studio by
        /// triggering a studio read and then searching the cache it fills.
        /// </summary>
        async void ConfirmAppScheduledJob(ImportedSchedule row)
        {
            string workspace=Wid;
            try{Func<CancellationToken,Task<string>> confirm=async token=>
            {
                // started is taken before the read so the match below accepts only cache rows
                // observed during this call, not an older copy of the same job.
                DateTime started=DateTime.UtcNow;string checkedBrowser=await ReadWorkspaceStudioAsync(workspace,row.Platform,token);
                // TikTok rows come from the studio calendar cache; every other platform is looked
                // up in the signed-in embedded planner rows.
                IEnumerable<WorkspaceScheduleItem> rows=row.Platform=="TikTok"?StudioCalendarCache.Read(workspace,"TikTok"):EmbeddedPlannerCache.SignedInRows(workspace);
                // A match must agree on platform, account and remote id (the imported row's Id),
                // be in Scheduled status and carry a scheduled time; the first such row wins.
                WorkspaceScheduleItem? confirmed=rows.FirstOrDefault(x=>
                    x.Platform==row.Platform&&x.AccountId==row.AccountId&&
                    !string.IsNullOrEmpty(x.RemoteId)&&x.RemoteId==row.Id&&
                    x.Status=="Scheduled"&&x.ObservedUtc.ToUniversalTime()>=started&&
                    x.ScheduledUtc.HasValue);
                if(confirmed==null)return checkedBrowser+" · The exact time for this post still needs verification.";
                // The confirmed UTC time is shown in the workspace's configured time zone, not the
                // machine's.
                DateTime local=TimeZoneInfo.ConvertTimeFromUtc(confirmed.ScheduledUtc!.Value,TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(workspace).TimeZoneId));return row.Platform+" confirmed "+local.ToString("ddd, MMM d · h:mm tt")+" "+FriendlyZone()+".";
            };
            // No cancellation token is passed, so this runs until the read finishes or throws.
            // Success and error notices are both suppressed if the user switched workspace
            // meanwhile.
            string result=await confirm(CancellationToken.None);if(workspace==Wid)Notify(result);}
            catch(Exception ex){if(Wid==workspace)Notify(AppliedCursorError(ex));}
        }
        async void StartReadOnlyCalendarRefresh(string scope)
        {
            string workspace=Wid;
            // A refresh already running for this workspace is shown again rather than started
            // twice. This check and the Add below run on the UI thread before any await, so two
            // clicks cannot both pass it.
            if(calendarRefreshes.TryGetValue(workspace,out CalendarRefreshState? existing)){ShowCalendarProgress(existing);return;}
            if(demo){Notify("Refresh is available in a connected workspace.");return;}
            if(visualBoardSaving||boardRefreshing){Notify("A calendar check is already running.");return;}
            bool wantsMetaPlatforms=IncludesSchedulePlatform(scope,"Facebook")||IncludesSchedulePlatform(scope,"Instagram");
            // On Master Calendar a harvest is needed when any workspace lacks signed-in planner
            // rows for a visible, in-scope platform. Elsewhere, only a Facebook studio
            // confirmation for this workspace triggers it.
            bool studioDayNeedsHarvest=wantsMetaPlatforms&&(page=="Master Calendar"
                ? state.Workspaces.Any(x=>VisibleColumns().Any(p=>IncludesSchedulePlatform(scope,p)&&!EmbeddedPlannerCache.SignedInRows(x.Id).Any(r=>r.Platform==p)))
                : StudioConfirmation(workspace,"Facebook")!=null);
            bool plannerRefresh=PlannerWorkspaces().Any(w=>StudioCalendarCache.Platforms.Any(p=>IncludesSchedulePlatform(scope,p)&&StudioConfirmation(w,p)!=null));
            // The harvest takes precedence, and studio calendar reads start only when no harvest
            // was needed. Either one counts as useful work even when no account below is selected.
            if(studioDayNeedsHarvest) StartPlannerRefresh(true);
            else if(plannerRefresh) StartStudioCalendarReads(true);
            bool usefulRefresh=studioDayNeedsHarvest||plannerRefresh;
            // The state is registered before the try, and the finally removes it. CancelAfter
            // turns a run longer than five minutes into the timeout branch.
            var run=new CalendarRefreshState();calendarRefreshes.Add(workspace,run);run.Cancellation.CancelAfter(TimeSpan.FromMinutes(5));
            Action? retry=null;string? retryLabel=null;bool readSettled=true;string message;
            try
            {
                UpdateCalendarPercent(workspace,run,0);
                ShowCalendarProgress(run);
                var progress=new Progress<int>(value=>UpdateCalendarPercent(workspace,run,value));
                var token=run.Cancellation.Token;
                var selected=new List<string>();
                // A platform is read only when it is in scope and its identity exists. Facebook
                // and Instagram also need a non-blank page or Instagram id.
                if(IncludesSchedulePlatform(scope,"YouTube")&&ConnectedIdentity()!=null)selected.Add("YouTube");
                MetaReadIdentity? metaRefresh=MetaIdentity();
                if(metaRefresh!=null&&IncludesSchedulePlatform(scope,"Facebook")&&!string.IsNullOrWhiteSpace(metaRefresh.PageId))selected.Add("Facebook");
                if(metaRefresh!=null&&IncludesSchedulePlatform(scope,"Instagram")&&!string.IsNullOrWhiteSpace(metaRefresh.InstagramId))selected.Add("Instagram");
                if(IncludesSchedulePlatform(scope,"TikTok")&&TikTokIdentity()!=null)selected.Add("TikTok");
                // readSettled is false only while the background read runs, so
                // CalendarRefreshFault can tell a failure inside the read from one after it.
                readSettled=false;List<string> failures=await Task.Run(()=>RefreshAllPlatformReadCaches(workspace,token,scope,selected,progress));
                readSettled=true;
                // Checked after the read so that a cancel or timeout arriving during it still
                // reports as stopped rather than finished.
                token.ThrowIfCancellationRequested();
                // Failed reads, or a run with nothing to read and no studio work, point the retry
                // at the Accounts page.
                if(failures.Count>0 || (selected.Count==0&&!usefulRefresh)){retryLabel="Open Accounts";retry=()=>{if(Wid==workspace)ShowPage("Accounts");};}
                message=selected.Count>0
                    ? failures.Count>0
                        ? "Checks finished · 100%. Couldn’t refresh "+string.Join(", ",failures.Select(PlatformName))+". Review the connection in Accounts."
                        : usefulRefresh? "Account checks complete. Studio reads report their progress on the calendar." : "Refresh complete · 100%. Studio-only schedules use the last Studio check."
                    : usefulRefresh? "Refreshing signed-in studios. Progress appears on the calendar." : "Connect an account to refresh this calendar.";
                if(selected.Count>0 && workspace==Wid)
                {
                    string zone=state.SettingsFor(workspace).TimeZoneId;
                    WorkspaceScheduleView saved=await Task.Run(()=>WorkspaceScheduleReader.Read(workspace,zone));
                    token.ThrowIfCancellationRequested();
                    // A platform is flagged when the saved schedule reports that its app-scheduled
                    // jobs could not be read. Instagram comes first in the list, so when both are
                    // flagged the retry opens the Instagram jobs.
                    List<string> unknownApp=new[]{"Instagram","TikTok"}.Where(platform=>IncludesSchedulePlatform(scope,platform)&&saved.Issues.Any(issue=>issue.IndexOf("app-scheduled jobs could not be read",StringComparison.OrdinalIgnoreCase)>=0&&ScheduleConformanceReader.AffectsSchedule(issue,platform))).ToList();
                    if(unknownApp.Count>0){string practicalPlatform=unknownApp[0];message=(failures.Count>0?message+" ":"Checks finished · 100%. ")+"Couldn’t read saved releases on this PC for "+string.Join(" and ",unknownApp)+".";retryLabel="View "+practicalPlatform+" jobs";retry=()=>{if(practicalPlatform=="TikTok")ShowTikTokJobs();else ShowInstagramJobs();};}
                }
                UpdateCalendarPercent(workspace,run,100);
            }
            catch(OperationCanceledException){
                // A user cancel ends with no retry. A timeout keeps the saved schedule and offers
                // a retry that runs only if the same workspace is still current.
                string stopped=run.CancelledByUser?"Refresh cancelled.":"Refresh timed out. Your saved schedule is available.";message=stopped;if(!run.CancelledByUser){retryLabel="Retry refresh";retry=()=>{if(Wid==workspace)StartReadOnlyCalendarRefresh(scope);};}
            }catch(Exception ex){
                // CalendarRefreshFault fills the message and label and decides whether the retry
                // re-runs the refresh or opens the issue report.
                bool retryable=CalendarRefreshFault(ex,readSettled,out message,out retryLabel);retry=()=>{if(Wid==workspace){if(retryable)StartReadOnlyCalendarRefresh(scope);else ShowIssueReport();}};
            }finally{calendarRefreshes.Remove(workspace);run.Cancellation.Dispose();UpdateProcessingStatus();}
            // The dialog shows the result with its action only for the current workspace when a
            // retry exists; otherwise it is closed.
            if(run.Dialog!=null){if(workspace==Wid&&retry!=null)run.FinishDialog!(message,retry,retryLabel);else run.Dialog.Close();}
            if(Wid!=workspace||!IsLoaded)return;
            // The recovery fields keep the message and action so the board can offer them again
            // for this workspace.
            calendarRecoveryWorkspace=workspace;calendarRecoveryMessage=message;calendarRecoveryLabel=retryLabel;calendarRecoveryAction=retry;BoardNotice(message);
            if(boardRefreshButtonWorkspace==workspace&&boardRefreshButton!=null){boardRefreshButton.Content="Refresh all";}
            Border? inspector=boardInspector;
            // While the Calendar inspector is open, reloading the saved schedule waits until it
            // hides. The handler unsubscribes itself on the first hide, then reloads on the
            // dispatcher only if the window, workspace, page and inspector are all unchanged.
            if(page=="Calendar"&&!showScheduleSources&&inspector!=null&&inspector.IsVisible)
            {
                boardEvidenceRows=null;DependencyPropertyChangedEventHandler? whenClosed=null;
                whenClosed=(_,_)=>{
                    if(inspector.IsVisible)return;
                    inspector.IsVisibleChanged-=whenClosed;
                    Dispatcher.BeginInvoke(new Action(()=>{if(IsLoaded&&Wid==workspace&&page=="Calendar"&&boardInspector==inspector&&!inspector.IsVisible)RefreshSavedAppSchedule(workspace);}));
                };
                inspector.IsVisibleChanged+=whenClosed;
            }
            else RefreshSavedAppSchedule(workspace);
        }
        async void RefreshVisualBoardSummary()
        {
            // Returns early in demo mode, while busy, saving or already refreshing, or while a
            // read-only refresh is registered for this workspace. boardRefreshing is set before
            // the await, so a second call returns early.
            if(demo||busy||visualBoardSaving||boardRefreshing||calendarRefreshes.ContainsKey(Wid))return;string workspace=Wid;SetProcessingFlag(ref boardRefreshing,true);
            try{string? detail=await MetaOperation<string?>("Check schedules in Studio","Reading the signed-in Studio accounts in MM…",async token =>
                {
                    var details=new List<string>();
                    var failures=await RefreshAllPlatformReadCaches(workspace,token,"All platforms",null,null);
                    if(failures.Count>0) details.Add("Account reads needing review: "+string.Join(", ",failures));
                    foreach(string platform in new[]{"Facebook","TikTok","YouTube"})
                    {
                        // Leaving the workspace mid-loop throws OperationCanceledException, so the
                        // remaining studio reads are not made.
                        if(Wid!=workspace) throw new OperationCanceledException();
                        if(StudioConfirmation(workspace,platform)==null) continue;
                        details.Add(await ReadWorkspaceStudioAsync(workspace,platform,token));
                    }
                    return details.Count>0?string.Join("\n",details):"Open a platform in MM from Accounts to check its Studio schedule.";
                });if(Wid==workspace&&detail!=null)UiNotice.Show(this, detail,"Studio schedules");}finally{SetProcessingFlag(ref boardRefreshing,false);if(Wid==workspace)ReloadScheduleViewsFromCache(workspace);}
        }
    }
}
