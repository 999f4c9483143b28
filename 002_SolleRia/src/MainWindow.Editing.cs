/*
 * Builds a modal planning dialog where the user picks one library video, a platform and a local
 * date-time, then records a local scheduled post. CreateScheduleWindow lays out the window, wires
 * a search box that rebuilds the video list on every keystroke, and adds a confirm handler that
 * validates against the engine before appending to state.Posts and re-rendering. ScheduleDialog
 * refuses to open it when the library is empty. CreatePickerForSmoke builds the same window
 * without showing it, with the first video and tomorrow's date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        // Scheduling always begins by selecting exactly one item from the library.

        Window CreateScheduleWindow(Video chosen,DateTime day,string selectedSlot)
        {
            // Height is clamped to 620–760: an ActualHeight of 900 gives 865, capped to 760, while
            // 500 gives 465, raised to 620.
            var w=Dialog("Plan a video",800,Math.Min(760,Math.Max(620,ActualHeight-35)));var root=new Grid{Margin=new Thickness(20)};
            // Five rows in order: header, search, list (the only star row, so it takes the spare
            // height), fields, footer.
            root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            w.Content=root;var header=Stack(Text("Plan your next post",16,Ink,true),Text("Choose the video, then set its destination and time. This prepares a local plan.",13,Muted,false));
            header.Margin=new Thickness(0,0,0,17);root.Children.Add(header);
            var search=Input("");search.Margin=new Thickness(0,0,0,12);search.ToolTip="Search title or original filename";
            // The hint text sits beneath the transparent TextBox in the same cell, and
            // IsHitTestVisible=false lets clicks pass through to the box; TextChanged hides it
            // once anything is typed.
            var searchWrap=new Grid();var picked=Text("Search your video library…",13,Muted,false);picked.Margin=new Thickness(AccountBodySize,0,0,12);picked.VerticalAlignment=VerticalAlignment.Center;picked.IsHitTestVisible=false;searchWrap.Children.Add(picked);search.Background=Brushes.Transparent;searchWrap.Children.Add(search);Grid.SetRow(searchWrap,1);root.Children.Add(searchWrap);
            var list=new ListBox{BorderBrush=Hex("#DCE4EE"),BorderThickness=new Thickness(1),Background=AppearancePreferences.Brush("Surface"),Padding=new Thickness(0),
                HorizontalContentAlignment=HorizontalAlignment.Stretch,Margin=new Thickness(0,0,0,17)};
            ScrollViewer.SetHorizontalScrollBarVisibility(list,ScrollBarVisibility.Disabled);
            Grid.SetRow(list,2);root.Children.Add(list);
            var fields=new Grid();fields.ColumnDefinitions.Add(new ColumnDefinition());fields.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(18)});fields.ColumnDefinitions.Add(new ColumnDefinition());
            var platform=new ComboBox{ItemsSource=new[]{"YouTube","Instagram","Facebook","TikTok"},SelectedIndex=0,Padding=new Thickness(10),
                Margin=new Thickness(0,6,0,15)};
            var platformPanel=Stack(Text("Platform",12,Ink,true));platformPanel.Children.Add(platform);fields.Children.Add(platformPanel);
            // Without a passed slot, the first configured slot is used; with no slots
            // FirstOrDefault yields null, which concatenates as nothing, leaving only the date and
            // a trailing space.
            var time=Input(day.ToString("yyyy-MM-dd")+" "+(selectedSlot ?? state.Settings.Slots.FirstOrDefault()));var timePanel=Stack(Text("Date and time · 24-hour",12,Ink,true));timePanel.Children.Add(time);
            Grid.SetColumn(timePanel,2);fields.Children.Add(timePanel);Grid.SetRow(fields,3);root.Children.Add(fields);
            var foot=new StackPanel();foot.Children.Add(Text("Timezone  "+FriendlyZone()+"  ·  Your workspace posting rules still apply.",12,Muted,false));
            var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,18,0,0)};
            buttons.Children.Add(Button("Cancel",delegate{w.Close();},false,false));
            // With no selected item this throws an ArgumentException carrying the user-facing
            // message, so nothing below runs.
            buttons.Children.Add(Button("Prepare plan →",delegate{var selected=list.SelectedItem as ListBoxItem;if(selected==null)throw new ArgumentException("Choose a video from your library.");var selectedVideo=(Video)selected.Tag;
                var selectedPlatform=(string)platform.SelectedItem;
                // The entered text is converted to UTC and back into the workspace zone to get its
                // local calendar day, and snapshots for that one day are passed in. If
                // ValidateNewPlan throws, no post is added.
                Engine.ValidateNewPlan(state,Wid,selectedVideo.Id,selectedPlatform,time.Text.Trim(),state.Settings.TimeZoneId,PlanningSnapshots(state,Wid,TimeZoneInfo.ConvertTimeFromUtc(Engine.ToUtc(time.Text.Trim(),state.Settings.TimeZoneId),TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId)).Date,1));
                // The new post is marked Prepared and unverified with an empty RemoteId; Error
                // holds a note that it is only a local plan.
                state.Posts.Add(new ScheduledPost{Id=Guid.NewGuid().ToString("N"),WorkspaceId=Wid,VideoId=selectedVideo.Id,Platform=selectedPlatform,LocalTime=time.Text.Trim(),TimeZoneId=state.Settings.TimeZoneId,
                    Status="Prepared",Verified=false,RemoteId="",Error="Local plan only; publication is not confirmed."});
                // The window closes before Render, so the calendar redraws with the new post
                // already in state.Posts.
                Log("Prepared "+DisplayTitle(selectedVideo)+" for "+selectedPlatform+" at "+time.Text+".");w.Close();Render();},true,false));
            foot.Children.Add(buttons);Grid.SetRow(foot,4);root.Children.Add(foot);
            // Each call clears and rebuilds every list item, so selection is reapplied below
            // rather than carried over.
            Action fill=()=>
            {
                list.Items.Clear();var query=search.Text.Trim();
                // An empty query matches everything; otherwise it is a case-insensitive substring
                // match on the display title or the source filename, with the most recently
                // modified videos first.
                foreach(var v in Videos.Where(all=>query.Length==0 || DisplayTitle(all).IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0 || SourceFilename(all).IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0).OrderByDescending(all=>all.ModifiedUtc))
                {
                    var item=new Grid{Margin=new Thickness(9,8,9,8)};item.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(69)});item.ColumnDefinitions.Add(new ColumnDefinition());
                    var thumb=Thumbnail(v,82,false,true,false,false);thumb.Margin=new Thickness(0,0,14,0);item.Children.Add(thumb);
                    // Status precedence: NeedsReview wins over an existing post for the video,
                    // which wins over "Ready to plan"; only the review state turns orange.
                    var textPanel=Stack(Text(DisplayTitle(v),15,Ink,true),SourceLabel(v),new Border{Height=5},Text(v.NeedsReview?"Version review required":Posts.Any(p=>p.VideoId==v.Id)?"Already in your calendar":"Ready to plan",AccountBodySize,v.NeedsReview?Brushes.DarkOrange:Muted,false));
                    textPanel.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(textPanel,1);item.Children.Add(textPanel);
                    var choice=new ListBoxItem{Content=item,Tag=v,HorizontalContentAlignment=HorizontalAlignment.Stretch,Padding=new Thickness(0),ToolTip=v.Path??v.Name};
                    // The requested video is found by Id, not by reference.
                    list.Items.Add(choice);if(chosen!=null&&v.Id==chosen.Id)list.SelectedItem=choice;
                }
                // If the requested video is filtered out or none was given, the top result becomes
                // selected, so confirming picks the first match.
                if(list.SelectedIndex<0 && list.Items.Count>0)list.SelectedIndex=0;
            };
            search.TextChanged+=(s,e)=>{picked.Visibility=search.Text.Length==0?Visibility.Visible:Visibility.Collapsed;fill();};
            fill();
            // Closing by any route, Cancel, confirm or the window frame, also closes the active
            // preview.
            w.Closed+=(s,e)=>CloseActivePreview();
            return w;
        }
        void ScheduleDialog(Video chosen,DateTime day,string selectedSlot=null)
        {
            // An empty library sends the user to the video inbox instead of opening a dialog with
            // nothing to choose.
            if(!Videos.Any()){Notify("Import a video before adding a plan.");ShowPage("Video inbox");return;}
            CreateScheduleWindow(chosen,day,selectedSlot).ShowDialog();
        }
        public Window CreatePickerForSmoke()
        {
            // The window is returned unshown; with an empty library the first video is null, so
            // the top list item is selected if there is one.
            return CreateScheduleWindow(Videos.FirstOrDefault(),LocalNow().Date.AddDays(1),null);
        }

    }
}
