/*
 * Refreshes planned posts against the connected profiles, then rebuilds, saves and re-renders the
 * board. RefreshConnectedCalendar covers every upcoming planned row of a workspace, and
 * RefreshBoardInStudio covers only the selected board day. RefreshConnectedCalendar keeps one run
 * per workspace in calendarRefreshes, so a repeated request only shows the progress of the running
 * one. When the user has switched workspace before a result arrives, that workspace's rows are
 * rebuilt and saved without touching the visible UI. VerifyBoardNativeTime fetches metadata for
 * one row, then reapplies planned times to the rebuilt board.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia
{
public partial class MainWindow:Window
{
async void RefreshConnectedCalendar(string scope)
{
    string workspace=Wid;
    CalendarRefreshState run;
    // A registered run whose task has not completed is reused: its progress is shown again and no
    // second reconcile starts for the same workspace.
    if(calendarRefreshes.TryGetValue(workspace,out run)&&!run.Task.IsCompleted)
    {
        ShowCalendarProgress(run);
        return;
    }
    // The run is registered before the first await, so a repeated call made during the board read
    // already finds it.
    run=new CalendarRefreshState(scope);
    calendarRefreshes[workspace]=run;
    List<ScheduledPost> local;
    // Only rows that are in the plan, not completed and not yet due count. The read uses the run's
    // cancellation token, so a user cancel lands in the catch below.
    try{local=(await Task.Run(()=>ReadBoardRows(workspace),run.Cancellation.Token)).Where(r=>r.InPlan&&!r.Completed&&r.When>=DateTime.Now).ToList();}
    catch(Exception readError)
    {
        // Each exit path removes the run again, so the map holds only refreshes that are still
        // working.
        calendarRefreshes.Remove(workspace);
        if(run.CancelledByUser)return;
        string message,action;
        // CalendarRefreshFault fills the message and the button caption. Its result chooses
        // whether the button retries the refresh or opens a report dialog.
        bool connection=CalendarRefreshFault(readError,true,out message,out action);
        // The status line and extra button are only touched if the user still views the workspace
        // that started the refresh.
        if(workspace==Wid)
        {
            ShowSavedToast(message+" ");
            var report=Button(action,delegate{GuardedAsync(async()=>{if(connection)RefreshConnectedCalendar(scope);else await ShowReportDialog(message);});},!connection);
            saveStatusWorkspace=workspace;saveStatus=message;saveStatusLabel.Text=message;saveProgress.Visibility=Visibility.Collapsed;var statusPanel=saveStatusLabel.Parent as Panel;if(statusPanel!=null)statusPanel.Children.Add(report);
        }
        return;
    }
    // A post that is publishing or needs attention blocks the whole refresh, so reconciling never
    // rewrites a post while it is being sent or reviewed.
    if(local.Any(row=>row.Status=="Publishing"||row.Status=="Needs Attention")){calendarRefreshes.Remove(workspace);ShowBlockingAlert("Refresh unavailable","Midnight is finishing or reviewing a post. Refresh calendar after that post is saved and scheduled.");return;}
    if(local.Count==0){calendarRefreshes.Remove(workspace);ShowSavedToast("No upcoming planned posts to refresh. ");return;}
    ShowCalendarProgress(run);
    try
    {
        // The demo workspace gets an empty result. Progress callbacks are marshalled to the UI
        // thread with Dispatcher.BeginInvoke, and a null reconcile result becomes an empty one.
        var result=await Task.Run(()=>DemoWorkspace?new CalendarRefreshResult():ConnectedProfiles.ReconcilePlannedTitles(local,progress=>Dispatcher.BeginInvoke(new Action(()=>UpdateCalendarPercent(workspace,run,progress))))??new CalendarRefreshResult(),run.Cancellation.Token);
        calendarRefreshes.Remove(workspace);
        if(run.CancelledByUser||run.Cancellation.IsCancellationRequested)return;
        // For a workspace the user has left, the rows are only rebuilt from storage and saved; the
        // fetched titles are applied only on the visible workspace.
        if(workspace!=Wid)
        {
            SaveBoardRows(workspace,Build(ReadBoardRows(workspace),state.SettingsFor(workspace)).items);
            return;
        }
        var current=state.Workspaces.First(w=>w.Id==workspace);
        var rows=Build(ReadBoardRows(workspace),current.Settings).items;
        rows=ApplyPlannedTitles(rows,result.TitlesByPayload);
        // ApplyManualCalendar may replace rows through the ref argument. It returns how many rows
        // keep a user-set time, which adds a sentence to the toast.
        int manual=ApplyManualCalendar(ref rows,current.Settings);
        // Rows are saved only when titles came back and at least one unfinished row changed.
        if(result.TitlesByPayload.Count>0&&rows.Any(row=>row.Changed&&!row.Completed)){SaveBoardRows(workspace,rows);SaveState();}
        // Keeps the calendar from starting before alignedStart(tzToday()).
        if(calendarDate<alignedStart(tzToday()))calendarDate=alignedStart(tzToday());
        if(studioPage=="schedule")Render();else if(studioPage=="home")RenderStudioPage();
        string manualMessage=manual>0?" We saved the user-set time; we will not move it again.":"";
        string platformIssue=result.Warnings.Count>0?" Check the platforms that could not be refreshed.":"";
        ShowSavedToast("Refreshed · "+result.Updated+" posts updated · "+result.Checked+" checked."+manualMessage+platformIssue+" ");
    }
    catch(Exception error)
    {
        calendarRefreshes.Remove(workspace);
        if(run.CancelledByUser)return;
        string message,action;
        bool connection=CalendarRefreshFault(error,false,out message,out action);
        if(workspace==Wid)
        {
            // When the progress dialog supplies FinishDialog, it shows the error with either a
            // retry or a report action. The retry reuses the run's original scope.
            if(run.FinishDialog!=null)run.FinishDialog(message,delegate{if(connection)RefreshConnectedCalendar(run.Scope);else GuardedAsync(()=>ShowReportDialog(message));},action);
            if(demo){saveStatusWorkspace=workspace;saveStatus=message;saveStatusLabel.Text=message;saveProgress.Visibility=Visibility.Collapsed;}else ShowSavedToast(message+" ");
        }
    }
}
/// <summary>
/// Works only on the planned row at selectedBoardDay; with no such row nothing happens.
/// </summary>
async void RefreshBoardInStudio()
{
    string workspace=Wid;
    var row=Build(ReadBoardRows(workspace),state.SettingsFor(workspace)).items.FirstOrDefault(i=>i.InPlan&&i.When==selectedBoardDay);
    if(row==null)return;
    if(row.Status=="Publishing"){ShowBoardSaveStatus("We are finishing that post. Refresh after it is saved.",false);return;}
    if(row.Status=="Needs Attention"){ShowBoardSaveStatus("Review this post first. Refresh will not change it.",false);return;}
    // The refresh button is disabled for the whole call and re-enabled in finally, whatever the
    // outcome.
    Button button=boardRefreshButton;if(button!=null)button.IsEnabled=false;
    try
    {
        // Reconciles just this row, with no progress callback.
        var result=await Task.Run(()=>ConnectedProfiles.ReconcilePlannedTitles(new[]{row},null)??new CalendarRefreshResult());
        if(workspace!=Wid){SaveBoardRows(workspace,Build(ReadBoardRows(workspace),state.SettingsFor(workspace)).items);return;}
        var current=state.Workspaces.First(w=>w.Id==workspace);
        var rows=ApplyPlannedTitles(Build(ReadBoardRows(workspace),current.Settings).items,result.TitlesByPayload);
        int manual=ApplyManualCalendar(ref rows,current.Settings);
        if(result.TitlesByPayload.Count>0&&rows.Any(r=>r.Changed)){SaveBoardRows(workspace,rows);SaveState();}
        if(studioPage=="schedule")Render();else RenderStudioPage();
        string message;
        // Messages are picked in order: a warning about a platform not being refreshed, then an
        // updated caption, then a video-title warning, and otherwise a plain time refresh.
        if(result.Warnings.Any(w=>w.IndexOf("not been refreshed"  ,StringComparison.OrdinalIgnoreCase)>=0))message="This platform has not been refreshed recently. Refresh its caption in your account, then try again.";
        else if(result.Updated>0)message="Caption refreshed.";
        else if(result.Warnings.Any(w=>w.IndexOf("video title",StringComparison.OrdinalIgnoreCase)>=0))message="This account has not shared a current caption.";
        else message="Time refreshed.";
        // A manual calendar setting overrides whichever message was picked above.
        if(manual>0)message="Time refreshed. We saved your manual calendar setting.";
        ShowBoardSaveStatus(message,false);
    }
    catch(Exception error)
    {
        string message,action;
        // The connection flag is ignored here; the fault text only goes to the board status line.
        CalendarRefreshFault(error,false,out message,out action);
        ShowBoardSaveStatus(message,false);
    }
    finally{if(button!=null){button.IsEnabled=true;if(workspace==Wid&&workspace==boardRefreshButtonWorkspace)button.Content="Refresh selected day";}}
}
/// <summary>
/// Runs only for an uncompleted row without LocalSchedule, with a 12-second HTTP timeout. The board
/// is rewritten only if the user still views this workspace and the refresh button belongs to it.
/// </summary>
async void VerifyBoardNativeTime(string workspace,ImportedSchedule row)
{
    if(row==null||row.Completed||row.LocalSchedule!=null)return;
    using(var http=new HttpClient{Timeout=TimeSpan.FromSeconds(12)})
    {
        string time=await ConnectedProfiles.MetadataAsync(http,row);if(workspace!=Wid||boardRefreshButtonWorkspace!=workspace)return;
        var rows=ApplyPlannedTimes(Build(ReadBoardRows(workspace),state.Workspaces.First(w=>w.Id==workspace).Settings).items);SaveBoardRows(workspace,rows);Render();
    }
}
}
}
