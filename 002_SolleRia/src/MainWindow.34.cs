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
/// <summary>
/// Maps the time to x as a share of the start–end span. Math.Max(1, …) guards a zero-length span,
/// and x is clamped inside the plot. The crosshair is created once per draw and reused, while the
/// markers are replaced on every call.
/// </summary>
void ShowDashboardTrendSelection(Canvas canvas,int index)
{var data=canvas.Tag as DashboardTrendInteraction;if(data==null||index<0||index>=data.Dates.Count)return;data.Selected=index;var stamp=data.Dates[index];var rows=data.Points.Where(p=>p.ObservedUtc==stamp&&p.Views.HasValue).OrderBy(p=>p.Platform).ToList();if(rows.Count==0)return;double x=data.Left+(stamp-data.Start).TotalSeconds/Math.Max(1,(data.End-data.Start).TotalSeconds)*(canvas.ActualWidth-data.Left);x=Math.Max(data.Left,Math.Min(canvas.ActualWidth-1,x));if(data.Crosshair==null){data.Crosshair=new Line{Stroke=Lime,StrokeThickness=1.5,StrokeDashArray=new DoubleCollection{3,3},IsHitTestVisible=false};Panel.SetZIndex(data.Crosshair,20);canvas.Children.Add(data.Crosshair);}data.Crosshair.X1=data.Crosshair.X2=x;data.Crosshair.Y1=data.Top;data.Crosshair.Y2=data.Bottom;data.Crosshair.Visibility=Visibility.Visible;foreach(var marker in data.Markers)canvas.Children.Remove(marker);data.Markers.Clear();
// The callout flips to the left of the crosshair when it would run past the right edge. The same
// readout goes into the automation help text so screen readers get it.
var callout=new StackPanel();string stampTime=data.Daily?stamp.ToString("MMM d, yyyy")+" · Reported day":stamp.ToLocalTime().ToString("MMM d, h:mm:ss tt")+" · Observed";callout.Children.Add(Text(stampTime,11,Muted,false));foreach(var row in rows){double y=data.Bottom-row.Views.Value/data.Maximum*(data.Bottom-data.Top);var marker=new Ellipse{Width=8,Height=8,Fill=DashboardSeriesBrush(row.Platform),Stroke=AppearancePreferences.Brush("Surface"),StrokeThickness=2,IsHitTestVisible=false};Canvas.SetLeft(marker,x-4);Canvas.SetTop(marker,y-4);Panel.SetZIndex(marker,21);canvas.Children.Add(marker);data.Markers.Add(marker);var line=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,4,0,0)};line.Children.Add(new Border{Width=7,Height=7,CornerRadius=new CornerRadius(3.5),Background=DashboardSeriesBrush(row.Platform),Margin=new Thickness(0,0,6,0),VerticalAlignment=VerticalAlignment.Center});line.Children.Add(Text(row.Platform+" · "+row.Views.Value.ToString("N0")+(data.Daily?" daily views":" lifetime views"),12,Ink,true));callout.Children.Add(line);}if(data.Callout==null){data.Callout=new Border{Background=AppearancePreferences.Brush("Surface"),BorderBrush=AppearancePreferences.Brush("Border"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(5),Padding=new Thickness(10,7,10,7),IsHitTestVisible=false};Panel.SetZIndex(data.Callout,30);canvas.Children.Add(data.Callout);}data.Callout.Child=callout;data.Callout.MaxWidth=Math.Max(120,Math.Min(310,canvas.ActualWidth-data.Left-8));data.Callout.Visibility=Visibility.Visible;data.Callout.Measure(new Size(data.Callout.MaxWidth,double.PositiveInfinity));double calloutX=x+12;if(calloutX+data.Callout.DesiredSize.Width>canvas.ActualWidth)calloutX=x-data.Callout.DesiredSize.Width-12;Canvas.SetLeft(data.Callout,Math.Max(data.Left,calloutX));Canvas.SetTop(data.Callout,Math.Max(0,Math.Min(data.Top,canvas.ActualHeight-data.Callout.DesiredSize.Height)));AutomationProperties.SetHelpText(canvas,stampTime+". "+string.Join(". ",rows.Select(r=>r.Platform+" "+r.Views.Value.ToString("N0")+" "+(data.Daily?"daily":"lifetime")+" views")));
}
/// <summary>
/// Clearing the canvas removes the crosshair, callout and markers, so their references are dropped
/// here and rebuilt on the next selection. When there are daily points, end becomes the day after
/// the last reported day.
/// </summary>
void DrawDashboardTrend(Canvas canvas){if(dashboardData==null||canvas.ActualWidth<80)return;canvas.Children.Clear();var interaction=canvas.Tag as DashboardTrendInteraction;if(interaction==null){InitializeDashboardTrendInteraction(canvas);interaction=(DashboardTrendInteraction)canvas.Tag;}interaction.Crosshair=null;interaction.Callout=null;interaction.Markers.Clear();double width=canvas.ActualWidth,left=48,bottom=Math.Max(60,canvas.ActualHeight-30),top=12;var end=dashboardData.Sources.Where(source=>source.ObservedTotals&&source.Observed.Count>0).Select(source=>source.Observed.Max(point=>point.ObservedUtc)).DefaultIfEmpty(DateTime.UtcNow.Date).Max();var start=dashboardData.Sources.Where(source=>source.ObservedTotals&&source.Observed.Count>0).Select(source=>source.Observed.Min(point=>point.ObservedUtc)).DefaultIfEmpty(DateTime.UtcNow.Date).Min().AddDays(-dashboardDays);var daily=DashboardPeriod(dashboardData.Sources.Where(source=>source.ConfirmedDaily));var points=daily.OrderBy(point=>point.Date).ToList();if(points.Count>0){start=new[]{start,points[0].Date.Date}.Min();end=new[]{end,points[points.Count-1].Date.Date.AddDays(1)}.Max();}
// max is at least 1 so the y scaling never divides by zero. Selected can become -1 when there are
// no dates, which is why it is clamped again at line 45.
var observations=points.Select(point=>new AnalyticsObservation{ObservedUtc=point.Date,Platform=point.Platform,Views=point.Views}).ToList();double max=Math.Max(1,observations.Select(point=>point.Views??0).DefaultIfEmpty(1).Max());interaction.Points=observations;interaction.Dates=observations.Select(point=>point.ObservedUtc).Distinct().OrderBy(point=>point).ToList();interaction.Start=start;interaction.End=end;interaction.Daily=points.Count>0;interaction.Maximum=max;interaction.Left=left;interaction.Bottom=bottom;interaction.Top=top;interaction.Selected=Math.Min(interaction.Selected,interaction.Dates.Count-1);
if(observations.Count==0){var waiting=Text(dashboardLoading?"Loading daily reports…\nAvailable sources will appear as they return.":"Daily reports are unavailable for this selection.\nLifetime totals are not substituted for historical views.",13,Muted,false);waiting.MaxWidth=Math.Max(50,width-left-30);Canvas.SetLeft(waiting,left+15);Canvas.SetTop(waiting,65);canvas.Children.Add(waiting);return;}
// Draws three gridlines labelled max, max/2 and 0. For example, a max of 2,400,000 gives 2.4M,
// 1.2M and 0.
for(int i=0;i<3;i++){double y=top+(bottom-top)*i/2,value=max*(2-i)/2;canvas.Children.Add(new Line{X1=left,X2=width,Y1=y,Y2=y,Stroke=AppearancePreferences.Brush("Border"),StrokeThickness=1});var label=Text(value>=1000000?(value/1000000).ToString("0.#")+"M":value>=1000?(value/1000).ToString("0.#")+"K":value.ToString("0.#"),11,Muted,false);Canvas.SetTop(label,y-7);canvas.Children.Add(label);}
// Shows end minus one day because end sits one day past the last reported day.
var first=Text(start.ToString("MMM d"),11,Muted,false);Canvas.SetLeft(first,left);Canvas.SetTop(first,bottom+10);canvas.Children.Add(first);var last=Text(end.AddDays(-1).ToString("MMM d"),11,Muted,false);Canvas.SetLeft(last,Math.Max(left,width-48));Canvas.SetTop(last,bottom+10);canvas.Children.Add(last);
// Thins each series to about 300 points and always keeps the last one. For example, 1000 points
// give a stride of ceil(1000/300) = 4, so indices 0, 4, …, 996 and 999 are kept, 251 points in
// all.
foreach(var group in observations.GroupBy(point=>point.Platform)){var series=group.ToList();int stride=Math.Max(1,(int)Math.Ceiling(series.Count/300.0));var values=series.Where((point,index)=>index%stride==0||index==series.Count-1).Select(point=>{double px=left+(point.ObservedUtc-start).TotalSeconds/Math.Max(1,(end-start).TotalSeconds)*(width-left);double py=bottom-((point.Views??0)/max)*(bottom-top);return new Point(px,py);}).ToList();
List<Point> previousPoints;dashboardPreviousPoints.TryGetValue(group.Key,out previousPoints);
// Each segment animates from the previous draw's point at the same index. When the new series is
// longer, it starts from the old last point. Unchanged points are not animated.
var figure=new PathFigure{StartPoint=values[0],IsClosed=false,IsFilled=false};for(int i=1;i<values.Count;i++){var segment=new LineSegment(values[i],true);figure.Segments.Add(segment);if(DashboardAnimate&&previousPoints!=null&&previousPoints.Count>0&&previousPoints[Math.Min(i,previousPoints.Count-1)]!=values[i])segment.BeginAnimation(LineSegment.PointProperty,new PointAnimation(previousPoints[Math.Min(i,previousPoints.Count-1)],values[i],TimeSpan.FromMilliseconds(700)));}
if(DashboardAnimate&&previousPoints!=null&&previousPoints.Count>0&&previousPoints[0]!=values[0])figure.BeginAnimation(PathFigure.StartPointProperty,new PointAnimation(previousPoints[0],values[0],TimeSpan.FromMilliseconds(700)));
var geometry=new PathGeometry();geometry.Figures.Add(figure);canvas.Children.Add(new System.Windows.Shapes.Path{Data=geometry,Stroke=DashboardSeriesBrush(group.Key),StrokeThickness=2.5,ToolTip=group.Key+(points.Count>0?" · Reported daily views":" · Observed lifetime views")});
// Stores this draw's points so the next draw can animate from them.
var latest=new Ellipse{Width=6,Height=6,Fill=DashboardSeriesBrush(group.Key),ToolTip=group.Key+" · "+group.Last().Views.Value.ToString("N0")+" views · "+group.Last().ObservedUtc.ToString("MMM d, yyyy")};Canvas.SetLeft(latest,values.Last().X-3);Canvas.SetTop(latest,values.Last().Y-3);canvas.Children.Add(latest);if(DashboardAnimate&&previousPoints!=null&&previousPoints.Count>0&&previousPoints.Last()!=values.Last()){latest.BeginAnimation(Canvas.LeftProperty,new DoubleAnimation(previousPoints.Last().X-3,values.Last().X-3,TimeSpan.FromMilliseconds(700)));latest.BeginAnimation(Canvas.TopProperty,new DoubleAnimation(previousPoints.Last().Y-3,values.Last().Y-3,TimeSpan.FromMilliseconds(700)));}dashboardPreviousPoints[group.Key]=values;}
// Redrawing removed the callout, so the readout is restored only while the chart is hovered or
// focused.
if(canvas.IsMouseOver||canvas.IsKeyboardFocusWithin)ShowDashboardTrendSelection(canvas,Math.Max(0,interaction.Selected));}
/// <summary>
/// Returns the reason a slot is blocked, or null when it is free. The per-day cap is MaxPerDay
/// clamped to 1..2, so a setting of 5 still allows only 2 posts a day. A plan time that can be
/// replaced does not count against its own day and is never "Time reserved".
/// </summary>
string BoardSlotHold(string platform,DateTime local){var used=boardUsedTimes[platform];if(!demo&&replaceablePlanTimes!=null&&replaceablePlanTimes[platform].Contains(local)){return used.Count(t=>t.Date==local.Date&&t!=local)>=Math.Max(1,Math.Min(2,state.Settings.MaxPerDay))?"Day is full":null;}if(used.Contains(local))return "Time reserved";return used.Count(t=>t.Date==local.Date)>=Math.Max(1,Math.Min(2,state.Settings.MaxPerDay))?"Day is full":null;}
/// <summary>
/// Outside demo, any time is accepted. In demo, the time needs a free slot on at least one
/// platform.
/// </summary>
bool CanAddAt(DateTime local){return !demo||BoardPlatformNames.Any(p=>BoardSlotHold(p,local)==null);}
void ShowBoardSaveStatus(string message,bool working){saveStatusWorkspace=Wid;saveStatus=message;saveStatusLabel.Text=message;saveProgress.Visibility=working?Visibility.Visible:Visibility.Collapsed;saveProgress.IsIndeterminate=working;}
/// <summary>
/// Ignores progress from a run that has been replaced or removed, and any value lower than the
/// current one, so the shown percent only rises.
/// </summary>
void UpdateCalendarPercent(string workspace,CalendarRefreshState run,int value){CalendarRefreshState current;if(!calendarRefreshes.TryGetValue(workspace,out current)||current!=run||value<run.Percent)return;run.Percent=value;if(run.UpdateDialog!=null)run.UpdateDialog(value);if(Wid==workspace&&workspace==boardRefreshButtonWorkspace&&boardRefreshButton!=null)boardRefreshButton.Content="Refreshing "+value+"%";UpdateProcessingStatus();}
void ShowCalendarProgress(CalendarRefreshState run){if(run.Dialog!=null){run.Dialog.Activate();return;}
// CancelledByUser is set before Cancel so the handlers stay silent. "Run in background" only
// closes the window and the run continues.
var window=(ThemedDialog)Dialog("Refreshing calendar",400,210);window.SuppressOwnerShade=true;window.ShowActivated=false;window.SizeToContent=SizeToContent.Height;var body=new StackPanel{Margin=new Thickness(20)};var status=Text("",14,Ink,true);var meter=ProcessingMeter(double.NaN);meter.IsIndeterminate=false;meter.Margin=new Thickness(0,12,0,16);body.Children.Add(status);body.Children.Add(meter);var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};actions.Children.Add(Button("Cancel refresh",()=>{run.CancelledByUser=true;run.Cancellation.Cancel();window.Close();}));actions.Children.Add(Button("Run in background",window.Close));body.Children.Add(actions);window.Content=body;run.Dialog=window;run.UpdateDialog=percent=>{status.Text="Checking your accounts · "+percent+"%";meter.Value=percent;};run.UpdateDialog(run.Percent);
// Closing drops the callbacks so later progress never touches a closed window. The next request
// builds a new one.
run.FinishDialog=(message,action,label)=>{status.Text=message;window.Title="Calendar refresh";actions.Children.Clear();actions.Children.Add(Button("Close",window.Close));if(action!=null)actions.Children.Add(Button(label,()=>{window.Close();action();},true));};window.Closed+=delegate{run.Dialog=null;run.UpdateDialog=null;run.FinishDialog=null;};window.Show();
}
void RefreshBoardSchedules(){RefreshConnectedCalendar("All platforms");}
/// <summary>
/// Network exceptions count as connection faults. An IOException counts as one only when not
/// reading local data. Other errors get a code such as "calendar-local-IOException". The return
/// value is true for connection faults.
/// </summary>
internal static bool CalendarRefreshFault(Exception error,bool readingLocal,out string message,out string action){bool connection=error is System.Net.WebException||error is System.Net.Http.HttpRequestException||(!readingLocal&&error is IOException&&!(error is InvalidDataException));if(connection){message="The calendar service could not be reached. Check your connection and retry.";action="Retry refresh";}else{string code=(readingLocal?"calendar-local-":"calendar-refresh-")+error.GetType().Name;message=(readingLocal?"Midnight could not read the saved calendar or account data. ":"The calendar check could not finish. ")+"Include "+code+" when reporting this issue.";action="Report an issue";}return connection;}
async void RefreshConnectedCalendar(string scope)
{
    // Captured because the user may switch workspaces during the awaits.
    string workspace=Wid;
    CalendarRefreshState run;
    // Only one refresh runs per workspace at a time. A second request brings up the running one's
    // dialog instead.
    if(calendarRefreshes.TryGetValue(workspace,out run)&&!run.Task.IsCompleted)
    {
        ShowCalendarProgress(run);
        return;
    }
    run=new CalendarRefreshState(scope);
    // Registered before the first await, so a click during the read sees the run.
    calendarRefreshes[workspace]=run;
    List<ScheduledPost> local;
    try{local=(await Task.Run(()=>ReadBoardRows(workspace),run.Cancellation.Token)).Where(r=>r.InPlan&&!r.Completed&&r.When>=DateTime.Now).ToList();}
    catch(Exception readError)
    {
        // The entry is removed on every exit path so a later refresh can start.
        calendarRefreshes.Remove(workspace);
        if(run.CancelledByUser)return;
        string message,action;
        bool connection=CalendarRefreshFault(readError,true,out message,out action);
        if(workspace==Wid)
        {
            ShowSavedToast(message+" ");
            var report=Button(action,delegate{GuardedAsync(async()=>{if(connection)RefreshConnectedCalendar(scope);else await ShowReportDialog(message);});},!connection);
            saveStatusWorkspace=workspace;saveStatus=message;saveStatusLabel.Text=message;saveProgress.Visibility=Visibility.Collapsed;var statusPanel=saveStatusLabel.Parent as Panel;if(statusPanel!=null)statusPanel.Children.Add(report);
        }
        return;
    }
    // Refresh is refused while any upcoming post is publishing or needs attention.
    if(local.Any(row=>row.Status=="Publishing"||row.Status=="Needs Attention")){calendarRefreshes.Remove(workspace);ShowBlockingAlert("Refresh unavailable","Midnight is finishing or reviewing a post. Refresh calendar after that post is saved and scheduled.");return;}
    if(local.Count==0){calendarRefreshes.Remove(workspace);ShowSavedToast("No upcoming planned posts to refresh. ");return;}
    ShowCalendarProgress(run);
    try
    {
        // A demo workspace skips the accounts and gets an empty result, and a null result is
        // replaced the same way. Progress is marshalled back to the UI thread.
        var result=await Task.Run(()=>DemoWorkspace?new CalendarRefreshResult():ConnectedProfiles.ReconcilePlannedTitles(local,progress=>Dispatcher.BeginInvoke(new Action(()=>UpdateCalendarPercent(workspace,run,progress))))??new CalendarRefreshResult(),run.Cancellation.Token);
        calendarRefreshes.Remove(workspace);
        // A cancelled run's result is discarded even if the work finished.
        if(run.CancelledByUser||run.Cancellation.IsCancellationRequested)return;
        if(workspace!=Wid)
        {
            // After a workspace switch, the titles are not applied. The stored rows are only
            // rebuilt and saved.
            SaveBoardRows(workspace,Build(ReadBoardRows(workspace),state.SettingsFor(workspace)).items);
            return;
        }
        var current=state.Workspaces.First(w=>w.Id==workspace);
        // Rebuilt from storage rather than from the snapshot read at the start.
        var rows=Build(ReadBoardRows(workspace),current.Settings).items;
        rows=ApplyPlannedTitles(rows,result.TitlesByPayload);
        int manual=ApplyManualCalendar(ref rows,current.Settings);
        // Saves only when titles came back and an uncompleted row actually changed.
        if(result.TitlesByPayload.Count>0&&rows.Any(row=>row.Changed&&!row.Completed)){SaveBoardRows(workspace,rows);SaveState();}
        // Moves the calendar forward if it shows a period before today.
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
            if(run.FinishDialog!=null)run.FinishDialog(message,delegate{if(connection)RefreshConnectedCalendar(run.Scope);else GuardedAsync(()=>ShowReportDialog(message));},action);
            // Demo shows the fault in the status line, otherwise in a toast.
            if(demo){saveStatusWorkspace=workspace;saveStatus=message;saveStatusLabel.Text=message;saveProgress.Visibility=Visibility.Collapsed;}else ShowSavedToast(message+" ");
        }
    }
}
async void RefreshBoardInStudio()
{
    string workspace=Wid;
    var row=Build(ReadBoardRows(workspace),state.SettingsFor(workspace)).items.FirstOrDefault(i=>i.InPlan&&i.When==selectedBoardDay);
    if(row==null)return;
    if(row.Status=="Publishing"){ShowBoardSaveStatus("We are finishing that post. Refresh after it is saved.",false);return;}
    if(row.Status=="Needs Attention"){ShowBoardSaveStatus("Review this post first. Refresh will not change it.",false);return;}
    // Disabled for the duration and re-enabled in finally. The label is reset only if the same
    // workspace is still shown.
    Button button=boardRefreshButton;if(button!=null)button.IsEnabled=false;
    try
    {
        var result=await Task.Run(()=>ConnectedProfiles.ReconcilePlannedTitles(new[]{row},null)??new CalendarRefreshResult());
        if(workspace!=Wid){SaveBoardRows(workspace,Build(ReadBoardRows(workspace),state.SettingsFor(workspace)).items);return;}
        var current=state.Workspaces.First(w=>w.Id==workspace);
        var rows=ApplyPlannedTitles(Build(ReadBoardRows(workspace),current.Settings).items,result.TitlesByPayload);
        int manual=ApplyManualCalendar(ref rows,current.Settings);
        if(result.TitlesByPayload.Count>0&&rows.Any(r=>r.Changed)){SaveBoardRows(workspace,rows);SaveState();}
        if(studioPage=="schedule")Render();else RenderStudioPage();
        string message;
        if(result.Warnings.Any(w=>w.IndexOf("not been refreshed"  ,StringComparison.OrdinalIgnoreCase)>=0))message="This platform has not been refreshed recently. Refresh its caption in your account, then try again.";
        else if(result.Updated>0)message="Caption refreshed.";
        else if(result.Warnings.Any(w=>w.IndexOf("video title",StringComparison.OrdinalIgnoreCase)>=0))message="This account has not shared a current caption.";
        else message="Time refreshed.";
        // A manual calendar time overrides every message above.
        if(manual>0)message="Time refreshed. We saved your manual calendar setting.";
        ShowBoardSaveStatus(message,false);
    }
    catch(Exception error)
    {
        string message,action;
        // Only the message is used, and no retry is offered here.
        CalendarRefreshFault(error,false,out message,out action);
        ShowBoardSaveStatus(message,false);
    }
    finally{if(button!=null){button.IsEnabled=true;if(workspace==Wid&&workspace==boardRefreshButtonWorkspace)button.Content="Refresh selected day";}}
}
async void VerifyBoardNativeTime(string workspace,ImportedSchedule row)
{
    // Skips completed rows and rows that already carry a local schedule.
    if(row==null||row.Completed||row.LocalSchedule!=null)return;
    using(var http=new HttpClient{Timeout=TimeSpan.FromSeconds(12)})
    {
        // The result is dropped if the workspace changed during the request.
        string time=await ConnectedProfiles.MetadataAsync(http,row);if(workspace!=Wid||boardRefreshButtonWorkspace!=workspace)return;
        var rows=ApplyPlannedTimes(Build(ReadBoardRows(workspace),state.Workspaces.First(w=>w.Id==workspace).Settings).items);SaveBoardRows(workspace,rows);Render();
    }
}
}
}
