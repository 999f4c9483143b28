/*
 * Draws a per-platform daily views line chart on a Canvas and shows a crosshair, markers and a
 * callout for the selected date. It also checks board time slots and reports calendar refresh
 * progress. DrawDashboardTrend rebuilds the canvas and stores the data and layout in the
 * DashboardTrendInteraction held in canvas.Tag. ShowDashboardTrendSelection reads that state back
 * to place its overlays. Each series' plotted points are kept in dashboardPreviousPoints so the
 * next draw can animate from them. Calendar progress flows from UpdateCalendarPercent into
 * callbacks that ShowCalendarProgress stores on the run, and closing the dialog clears them.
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
/// <summary>
/// Returns without drawing when there is no stored state, the index is out of range, or no row at
/// that date has views. The x position maps the timestamp linearly from Start..End onto
/// Left..canvas width, and Math.Max(1,…) guards an empty range. For example, with Left 48, width
/// 648 and a stamp halfway through the range, x = 48 + 0.5 × 600 = 348. The crosshair is created
/// once and then reused. Markers from the previous selection are removed before new ones are added.
/// </summary>
void ShowDashboardTrendSelection(Canvas canvas,int index)
{var data=canvas.Tag as DashboardTrendInteraction;if(data==null||index<0||index>=data.Dates.Count)return;data.Selected=index;var stamp=data.Dates[index];var rows=data.Points.Where(p=>p.ObservedUtc==stamp&&p.Views.HasValue).OrderBy(p=>p.Platform).ToList();if(rows.Count==0)return;double x=data.Left+(stamp-data.Start).TotalSeconds/Math.Max(1,(data.End-data.Start).TotalSeconds)*(canvas.ActualWidth-data.Left);x=Math.Max(data.Left,Math.Min(canvas.ActualWidth-1,x));if(data.Crosshair==null){data.Crosshair=new Line{Stroke=Lime,StrokeThickness=1.5,StrokeDashArray=new DoubleCollection{3,3},IsHitTestVisible=false};Panel.SetZIndex(data.Crosshair,20);canvas.Children.Add(data.Crosshair);}data.Crosshair.X1=data.Crosshair.X2=x;data.Crosshair.Y1=data.Top;data.Crosshair.Y2=data.Bottom;data.Crosshair.Visibility=Visibility.Visible;foreach(var marker in data.Markers)canvas.Children.Remove(marker);data.Markers.Clear();
// Each marker is centred on y = Bottom − views/Maximum × (Bottom − Top). For example, Bottom 200,
// Top 12, Maximum 1000 and 250 views give y = 153. The callout is capped at 120–310 px wide and
// measured to get its size. It sits 12 px right of the crosshair, flips left if it would overflow,
// and never goes left of the axis. Its top is Top unless that would push it past the canvas
// bottom. The help text gives screen readers the same readout.
var callout=new StackPanel();string stampTime=data.Daily?stamp.ToString("MMM d, yyyy")+" · Reported day":stamp.ToLocalTime().ToString("MMM d, h:mm:ss tt")+" · Observed";callout.Children.Add(Text(stampTime,11,Muted,false));foreach(var row in rows){double y=data.Bottom-row.Views.Value/data.Maximum*(data.Bottom-data.Top);var marker=new Ellipse{Width=8,Height=8,Fill=DashboardSeriesBrush(row.Platform),Stroke=AppearancePreferences.Brush("Surface"),StrokeThickness=2,IsHitTestVisible=false};Canvas.SetLeft(marker,x-4);Canvas.SetTop(marker,y-4);Panel.SetZIndex(marker,21);canvas.Children.Add(marker);data.Markers.Add(marker);var line=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,4,0,0)};line.Children.Add(new Border{Width=7,Height=7,CornerRadius=new CornerRadius(3.5),Background=DashboardSeriesBrush(row.Platform),Margin=new Thickness(0,0,6,0),VerticalAlignment=VerticalAlignment.Center});line.Children.Add(Text(row.Platform+" · "+row.Views.Value.ToString("N0")+(data.Daily?" daily views":" lifetime views"),12,Ink,true));callout.Children.Add(line);}if(data.Callout==null){data.Callout=new Border{Background=AppearancePreferences.Brush("Surface"),BorderBrush=AppearancePreferences.Brush("Border"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(5),Padding=new Thickness(10,7,10,7),IsHitTestVisible=false};Panel.SetZIndex(data.Callout,30);canvas.Children.Add(data.Callout);}data.Callout.Child=callout;data.Callout.MaxWidth=Math.Max(120,Math.Min(310,canvas.ActualWidth-data.Left-8));data.Callout.Visibility=Visibility.Visible;data.Callout.Measure(new Size(data.Callout.MaxWidth,double.PositiveInfinity));double calloutX=x+12;if(calloutX+data.Callout.DesiredSize.Width>canvas.ActualWidth)calloutX=x-data.Callout.DesiredSize.Width-12;Canvas.SetLeft(data.Callout,Math.Max(data.Left,calloutX));Canvas.SetTop(data.Callout,Math.Max(0,Math.Min(data.Top,canvas.ActualHeight-data.Callout.DesiredSize.Height)));AutomationProperties.SetHelpText(canvas,stampTime+". "+string.Join(". ",rows.Select(r=>r.Platform+" "+r.Views.Value.ToString("N0")+" "+(data.Daily?"daily":"lifetime")+" views")));
}
/// <summary>
/// Skips drawing when there is no data or the canvas is narrower than 80 px. Clearing the children
/// also removes the old overlays, so their references are nulled and ShowDashboardTrendSelection
/// recreates them. The range starts from the observed sources, and its start is pushed back by
/// dashboardDays. When daily points exist, the range widens to cover the first date and the day
/// after the last, which makes end exclusive.
/// </summary>
void DrawDashboardTrend(Canvas canvas){if(dashboardData==null||canvas.ActualWidth<80)return;canvas.Children.Clear();var interaction=canvas.Tag as DashboardTrendInteraction;if(interaction==null){InitializeDashboardTrendInteraction(canvas);interaction=(DashboardTrendInteraction)canvas.Tag;}interaction.Crosshair=null;interaction.Callout=null;interaction.Markers.Clear();double width=canvas.ActualWidth,left=48,bottom=Math.Max(60,canvas.ActualHeight-30),top=12;var end=dashboardData.Sources.Where(source=>source.ObservedTotals&&source.Observed.Count>0).Select(source=>source.Observed.Max(point=>point.ObservedUtc)).DefaultIfEmpty(DateTime.UtcNow.Date).Max();var start=dashboardData.Sources.Where(source=>source.ObservedTotals&&source.Observed.Count>0).Select(source=>source.Observed.Min(point=>point.ObservedUtc)).DefaultIfEmpty(DateTime.UtcNow.Date).Min().AddDays(-dashboardDays);var daily=DashboardPeriod(dashboardData.Sources.Where(IsShownConnectedTrendSource));var points=daily.OrderBy(point=>point.Date).ToList();if(points.Count>0){start=new[]{start,points[0].Date.Date}.Min();end=new[]{end,points[points.Count-1].Date.Date.AddDays(1)}.Max();}
// Forcing max to at least 1 keeps the later divisions by max finite. Selected is clamped to the
// last date index. This can make it −1 when there are no dates, which is why the final call
// applies Math.Max(0,…).
var observations=points.Select(point=>new AnalyticsObservation{ObservedUtc=point.Date,Platform=point.Platform,Views=point.Views}).ToList();double max=Math.Max(1,observations.Select(point=>point.Views??0).DefaultIfEmpty(1).Max());interaction.Points=observations;interaction.Dates=observations.Select(point=>point.ObservedUtc).Distinct().OrderBy(point=>point).ToList();interaction.Start=start;interaction.End=end;interaction.Daily=points.Count>0;interaction.Maximum=max;interaction.Left=left;interaction.Bottom=bottom;interaction.Top=top;interaction.Selected=Math.Min(interaction.Selected,interaction.Dates.Count-1);
// With nothing to plot, only a message is shown, and the text depends on whether loading is still
// in progress.
if(observations.Count==0){var waiting=Text(dashboardLoading?"Loading daily reports…\nAvailable sources will appear as they return.":"Daily reports are unavailable for this selection.\nLifetime totals are not substituted for historical views.",13,Muted,false);waiting.MaxWidth=Math.Max(50,width-left-30);Canvas.SetLeft(waiting,left+15);Canvas.SetTop(waiting,65);canvas.Children.Add(waiting);return;}
// Draws three gridlines for top, middle and bottom, labelled max, max/2 and 0. For example, max
// 3000 gives "3K", "1.5K" and "0".
for(int i=0;i<3;i++){double y=top+(bottom-top)*i/2,value=max*(2-i)/2;canvas.Children.Add(new Line{X1=left,X2=width,Y1=y,Y2=y,Stroke=AppearancePreferences.Brush("Border"),StrokeThickness=1});var label=Text(value>=1000000?(value/1000000).ToString("0.#")+"M":value>=1000?(value/1000).ToString("0.#")+"K":value.ToString("0.#"),11,Muted,false);Canvas.SetTop(label,y-7);canvas.Children.Add(label);}
// end is exclusive, so the last label shows the day before it.
var first=Text(start.ToString("MMM d"),11,Muted,false);Canvas.SetLeft(first,left);Canvas.SetTop(first,bottom+10);canvas.Children.Add(first);var last=Text(end.AddDays(-1).ToString("MMM d"),11,Muted,false);Canvas.SetLeft(last,Math.Max(left,width-48));Canvas.SetTop(last,bottom+10);canvas.Children.Add(last);
// The stride thins each series to about 300 points while always keeping the last point. For
// example, 750 points give stride 3, so indices 0, 3 … 747 plus 749 are kept, 251 points in total.
foreach(var group in observations.GroupBy(point=>point.Platform)){var series=group.ToList();int stride=Math.Max(1,(int)Math.Ceiling(series.Count/300.0));var values=series.Where((point,index)=>index%stride==0||index==series.Count-1).Select(point=>{double px=left+(point.ObservedUtc-start).TotalSeconds/Math.Max(1,(end-start).TotalSeconds)*(width-left);double py=bottom-((point.Views??0)/max)*(bottom-top);return new Point(px,py);}).ToList();
// Holds the points drawn for this platform on the previous draw, or null for a new series.
List<Point> previousPoints;dashboardPreviousPoints.TryGetValue(group.Key,out previousPoints);
// Each segment animates over 700 ms from the previous point at the same index. When the new series
// is longer, the index is clamped to the last previous point.
var figure=new PathFigure{StartPoint=values[0],IsClosed=false,IsFilled=false};for(int i=1;i<values.Count;i++){var segment=new LineSegment(values[i],true);figure.Segments.Add(segment);if(DashboardAnimate&&previousPoints!=null&&previousPoints.Count>0&&previousPoints[Math.Min(i,previousPoints.Count-1)]!=values[i])segment.BeginAnimation(LineSegment.PointProperty,new PointAnimation(previousPoints[Math.Min(i,previousPoints.Count-1)],values[i],TimeSpan.FromMilliseconds(700)));}
// The start point is not a segment, so it needs its own animation.
if(DashboardAnimate&&previousPoints!=null&&previousPoints.Count>0&&previousPoints[0]!=values[0])figure.BeginAnimation(PathFigure.StartPointProperty,new PointAnimation(previousPoints[0],values[0],TimeSpan.FromMilliseconds(700)));
var geometry=new PathGeometry();geometry.Figures.Add(figure);canvas.Children.Add(new System.Windows.Shapes.Path{Data=geometry,Stroke=DashboardSeriesBrush(group.Key),StrokeThickness=2.5,ToolTip=group.Key+(points.Count>0?" · Reported daily views":" · Observed lifetime views")});
// The end dot follows the last value and animates the same way. Storing values afterwards makes
// this draw the starting point for the next one.
var latest=new Ellipse{Width=6,Height=6,Fill=DashboardSeriesBrush(group.Key),ToolTip=group.Key+" · "+group.Last().Views.Value.ToString("N0")+" views · "+group.Last().ObservedUtc.ToString("MMM d, yyyy")};Canvas.SetLeft(latest,values.Last().X-3);Canvas.SetTop(latest,values.Last().Y-3);canvas.Children.Add(latest);if(DashboardAnimate&&previousPoints!=null&&previousPoints.Count>0&&previousPoints.Last()!=values.Last()){latest.BeginAnimation(Canvas.LeftProperty,new DoubleAnimation(previousPoints.Last().X-3,values.Last().X-3,TimeSpan.FromMilliseconds(700)));latest.BeginAnimation(Canvas.TopProperty,new DoubleAnimation(previousPoints.Last().Y-3,values.Last().Y-3,TimeSpan.FromMilliseconds(700)));}dashboardPreviousPoints[group.Key]=values;}
// Restores the selection only while the chart is hovered or focused, so a redraw keeps an open
// callout in place.
if(canvas.IsMouseOver||canvas.IsKeyboardFocusWithin)ShowDashboardTrendSelection(canvas,Math.Max(0,interaction.Selected));}
/// <summary>
/// Returns a reason the slot is taken, or null if it is free. The per-day cap is MaxPerDay clamped
/// to 1..2. Outside demo mode, a time listed in replaceablePlanTimes does not count as reserved and
/// is left out of its own day's count. For example, with MaxPerDay 5 and two other times that day,
/// the cap is 2 and the result is "Day is full".
/// </summary>
string BoardSlotHold(string platform,DateTime local){var used=boardUsedTimes[platform];if(!demo&&replaceablePlanTimes!=null&&replaceablePlanTimes[platform].Contains(local)){return used.Count(t=>t.Date==local.Date&&t!=local)>=Math.Max(1,Math.Min(2,state.Settings.MaxPerDay))?"Day is full":null;}if(used.Contains(local))return "Time reserved";return used.Count(t=>t.Date==local.Date)>=Math.Max(1,Math.Min(2,state.Settings.MaxPerDay))?"Day is full":null;}
/// <summary>
/// Outside demo mode this is always allowed. In demo mode at least one board platform must have the
/// slot free.
/// </summary>
bool CanAddAt(DateTime local){return !demo||BoardPlatformNames.Any(p=>BoardSlotHold(p,local)==null);}
/// <summary>
/// Tags the status with the current workspace. The progress bar is visible and indeterminate only
/// while working.
/// </summary>
void ShowBoardSaveStatus(string message,bool working){saveStatusWorkspace=Wid;saveStatus=message;saveStatusLabel.Text=message;saveProgress.Visibility=working?Visibility.Visible:Visibility.Collapsed;saveProgress.IsIndeterminate=working;}
/// <summary>
/// Ignores reports from a run that is no longer the workspace's current one, and any percent lower
/// than the last. This keeps out-of-order reports from moving progress backward. The refresh button
/// label changes only when the visible workspace owns that button.
/// </summary>
void UpdateCalendarPercent(string workspace,CalendarRefreshState run,int value){CalendarRefreshState current;if(!calendarRefreshes.TryGetValue(workspace,out current)||current!=run||value<run.Percent)return;run.Percent=value;if(run.UpdateDialog!=null)run.UpdateDialog(value);if(Wid==workspace&&workspace==boardRefreshButtonWorkspace&&boardRefreshButton!=null)boardRefreshButton.Content="Refreshing "+value+"%";UpdateProcessingStatus();}
/// <summary>
/// An open dialog is brought forward instead of being duplicated.
/// </summary>
void ShowCalendarProgress(CalendarRefreshState run){if(run.Dialog!=null){run.Dialog.Activate();return;}
// Cancel sets CancelledByUser before cancelling the token, so the refresh can tell a user cancel
// apart from other stops. "Run in background" only closes the window. UpdateDialog is called at
// once so the dialog opens at the current percent.
var window=(ThemedDialog)Dialog("Refreshing calendar",400,210);window.SuppressOwnerShade=true;window.ShowActivated=false;window.SizeToContent=SizeToContent.Height;var body=new StackPanel{Margin=new Thickness(20)};var status=Text("",14,Ink,true);var meter=ProcessingMeter(double.NaN);meter.IsIndeterminate=false;meter.Margin=new Thickness(0,12,0,16);body.Children.Add(status);body.Children.Add(meter);var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};actions.Children.Add(Button("Cancel refresh",()=>{run.CancelledByUser=true;run.Cancellation.Cancel();window.Close();}));actions.Children.Add(Button("Run in background",window.Close));body.Children.Add(actions);window.Content=body;run.Dialog=window;run.UpdateDialog=percent=>{status.Text="Checking your accounts · "+percent+"%";meter.Value=percent;};run.UpdateDialog(run.Percent);
// FinishDialog swaps the buttons for Close plus an optional action, which closes the window before
// running. On close the callbacks are cleared, so progress updates stop touching the window and a
// later call builds a new dialog.
run.FinishDialog=(message,action,label)=>{status.Text=message;window.Title="Calendar refresh";actions.Children.Clear();actions.Children.Add(Button("Close",window.Close));if(action!=null)actions.Children.Add(Button(label,()=>{window.Close();action();},true));};window.Closed+=delegate{run.Dialog=null;run.UpdateDialog=null;run.FinishDialog=null;};window.Show();
}
void RefreshBoardSchedules(){StartReadOnlyCalendarRefresh("All platforms");}
/// <summary>
/// Network exceptions count as connection faults and get a retry action. So does an IOException
/// that is not an InvalidDataException, but only when not reading local data. Anything else gets a
/// code built from the prefix and the exception type name, for example
/// "calendar-local-FileNotFoundException". Returns whether the fault was a connection fault.
/// </summary>
internal static bool CalendarRefreshFault(Exception error,bool readingLocal,out string message,out string action){bool connection=error is System.Net.WebException||error is System.Net.Http.HttpRequestException||(!readingLocal&&error is IOException&&!(error is InvalidDataException));if(connection){message="The calendar service could not be reached. Check your connection and retry.";action="Retry refresh";}else{string code=(readingLocal?"calendar-local-":"calendar-refresh-")+error.GetType().Name;message=(readingLocal?"Midnight could not read the saved calendar or account data. ":"The calendar check could not finish. ")+"Include "+code+" when reporting this issue.";action="Report an issue";}return connection;}
}
}
