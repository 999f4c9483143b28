/*
 * Builds the week view of imported remote schedules. RemoteCalendarBody filters cached schedules
 * to the chosen platform and to the seven days starting at `week`. It lays them out as time-slot
 * rows by day columns, and in each cell it merges posts that share an ImportedGroupKey into one
 * card. Clicking a card calls ShowImportedGroup: a wide window stores the group in
 * selectedImportedGroup and re-renders, and a narrow one opens a destinations dialog.
 * RemoteCalendarBody re-resolves selectedImportedGroup by key on each render, and the card
 * builders compare keys against it to draw the highlight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Collections.Concurrent;
using QRCoder;
using System.Net.Http;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Windows.Threading;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Appends the calendar board to `content`, plus a 310-wide detail column when the window
        /// is wide and a note when the week has no placeable posts.
        /// </summary>
        void RemoteCalendarBody()
        {
            // ActualWidth is 0 before the first layout pass, so the declared Width is used
            // instead; the same 1380 threshold appears in ShowImportedGroup.
            bool compact = (ActualWidth > 0 ? ActualWidth : Width) < 1380;
            var exact = CalendarImportedSchedules().Where(p=>calendarPlatform=="All" || p.Platform==calendarPlatform).ToList();
            // A post is placeable only with an exact UTC time or a day resolved from the cache for
            // its DateText. Sorting on nullable Utc puts posts without a time first, and that
            // order decides the default selection further down.
            var visible = exact.Where(p=>(p.Utc.HasValue||StudioCalendarCache.Day(p.Provenance,p.DateText).HasValue)&&ImportedLocal(p).Date>=week.Date&&ImportedLocal(p).Date<=week.AddDays(6).Date).OrderBy(p=>p.Utc).ThenBy(p=>p.Platform).ToList();
            // Column 0 is 68 wide and holds the time labels, so day d sits in column d+1 and slot
            // r in row r+1.
            var grid = new Grid(); FitCalendarViewport(grid); grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(68)});
            for(int d=0;d<7;d++)grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(52)});
            // The header tint gives today precedence over the weekend colour.
            for(int d=0;d<7;d++){var dayDate=week.AddDays(d); var dayPanel=Stack(Text(dayDate.ToString("ddd"),14,Ink,true),Text(dayDate.ToString("MMM d"),AccountBodySize,Muted,false));var summary=Text(DailyImportedCoverage(dayDate,visible,calendarPlatform),AccountBodySize,Muted,false);summary.TextAlignment=TextAlignment.Center;summary.MaxHeight=28;summary.TextTrimming=TextTrimming.CharacterEllipsis;dayPanel.HorizontalAlignment=HorizontalAlignment.Center;dayPanel.VerticalAlignment=VerticalAlignment.Center;var header=new Border{Background=dayDate.Date==LocalNow().Date?Hex("#EEF6DB"):dayDate.DayOfWeek==DayOfWeek.Saturday||dayDate.DayOfWeek==DayOfWeek.Sunday?Hex("#F3F6FA"):Brushes.White,Child=dayPanel,Padding=new Thickness(2),BorderBrush=Hex("#CBD5E1"),BorderThickness=new Thickness(0,0,1,1)};Grid.SetColumn(header,d+1);grid.Children.Add(header);}
            var slots=visible.Select(StudioTimeSlot).Distinct().Select(x=>x).OrderBy(x=>x).ToList();
            // When nothing is placeable, the configured slots still give the grid its rows, and
            // every cell shows the empty dash.
            if(slots.Count==0)slots.AddRange(state.Settings.Slots.Distinct().OrderBy(x=>x));
            grid.Height=Math.Max(260,(ActualHeight>0?ActualHeight:Height)-300);
            // A row's minimum height is the largest need among its days. For example, one identity
            // group holding two posts needs 180 (130 when compact). Groups sized 2, 1 and 1 need
            // 76+64+64+10=214. A fallback slot with no posts needs 72.
            for(int r=0;r<slots.Count;r++){var slot=slots[r]; var timeRows=visible.Where(p=>StudioTimeSlot(p)==slot); double groupHeight=timeRows.GroupBy(p=>ImportedLocal(p).Date).Select(g=>{var identityGroups=g.GroupBy(ImportedGroupKey).ToList();return identityGroups.Count<=1?(identityGroups.First().Count()>1?(compact?130:180):(compact?74:94)):identityGroups.Sum(x=>x.Count()>1?76:64)+10;}).DefaultIfEmpty(72).Max(); grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star),MinHeight=groupHeight});
                var timeLabel=Text(FormatCalendarSlot(slot),AccountBodySize,Ink,true);timeLabel.TextWrapping=TextWrapping.NoWrap;timeLabel.VerticalAlignment=VerticalAlignment.Center;timeLabel.HorizontalAlignment=HorizontalAlignment.Center;Grid.SetRow(timeLabel,r+1);grid.Children.Add(timeLabel);
                for(int d=0;d<7;d++){
                    var day=week.AddDays(d); var panel=new StackPanel{Margin=new Thickness(4,5,4,5),MinHeight=compact?64:92}; var items=visible.Where(p=>ImportedLocal(p).Date==day.Date&&StudioTimeSlot(p)==slot).GroupBy(ImportedGroupKey).ToList();
                    // Once a cell holds more than one group, every card in it switches to the
                    // dense layout to save height.
                    foreach(var group in items)panel.Children.Add(ImportedGroupCard(group.ToList(),compact,items.Count>1));
                    if(panel.Children.Count==0){var empty=Text("—",14,Hex("#BCC7D7"),false);empty.HorizontalAlignment=HorizontalAlignment.Center;empty.Margin=new Thickness(0,25,0,0);panel.Children.Add(empty);}
                    // The weekend tint overrides the alternating row stripes.
                    var cell=new Border{Child=panel,Background=day.DayOfWeek==DayOfWeek.Saturday||day.DayOfWeek==DayOfWeek.Sunday?Hex("#F3F6FA"):(r%2==0?Brushes.White:Hex("#F7F9FC")),BorderBrush=Hex("#CBD5E1"),BorderThickness=new Thickness(0,0,1,1)};Grid.SetRow(cell,r+1);Grid.SetColumn(cell,d+1);grid.Children.Add(cell);
                }
            }
            var calendarBoard=new Border{Child=grid,Background=AppearancePreferences.Brush("Surface"),BorderBrush=Hex("#CBD5E1"),BorderThickness=new Thickness(1)};
            // The selection is matched by the key of its first post, because rebuilt lists are new
            // objects. If that key no longer appears in this week's posts, the selection is
            // cleared.
            if(selectedImportedGroup!=null){var key=ImportedGroupKey(selectedImportedGroup[0]);var replacement=visible.Where(p=>ImportedGroupKey(p)==key).ToList();selectedImportedGroup=replacement.Count>0?replacement:null;}
            if(!compact){
                // By default the group of the first visible post is selected, which is the
                // earliest given the sort above.
                if(selectedImportedGroup==null && visible.Count>0)selectedImportedGroup=visible.GroupBy(ImportedGroupKey).First().ToList();
                var workspace=new Grid();
                workspace.ColumnDefinitions.Add(new ColumnDefinition());
                workspace.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(310)});
                workspace.Children.Add(calendarBoard);
                var detail=selectedImportedGroup!=null?ImportedGroupPanel(selectedImportedGroup):new Border{Child=Stack(Text("Video details",16,Ink,true),Text("Select a scheduled video to review its preview and destinations.",12,Muted,false)),Padding=new Thickness(22),Margin=new Thickness(15,0,0,0),BorderBrush=Hex("#E0E6EE"),BorderThickness=new Thickness(1,0,0,0)};
                Grid.SetColumn(detail,1);workspace.Children.Add(detail);content.Children.Add(workspace);
            } else content.Children.Add(calendarBoard);
            if(visible.Count==0){var note=Text("No exact targets are cached for this week. Partial or missing coverage does not establish that a native platform queue is empty.",12,Muted,false);note.Margin=new Thickness(0,10,0,0);content.Children.Add(note);}
        }
        /// <summary>
        /// Without an AccountId, the identity is a JSON array of the platform, a fixed marker, and
        /// the remote id, or the observation key when the id is blank. Otherwise the identity comes
        /// from the media group repository.
        /// </summary>
        string ImportedIdentity(ImportedSchedule post)=>string.IsNullOrWhiteSpace(post.AccountId)?new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new[]{post.Platform,"account-unavailable",string.IsNullOrWhiteSpace(post.Id)?"observation:"+post.ObservationKey:"remote:"+post.Id}):NativeMediaGroupRepository.ItemKey(post.Platform,post.AccountId,post.Id,post.ObservationKey);
        /// <summary>
        /// Two posts share a key only when both have the same confirmed source group and the same
        /// schedule text. A post with no confirmed group keys on its own identity, so it never
        /// merges.
        /// </summary>
        string ImportedGroupKey(ImportedSchedule post)
        {
            string sourceGroup=null;
            try {
                // In demo mode the source group comes from the in-memory demoMediaGroups map
                // rather than the remote lookup.
                if(demo)demoMediaGroups.TryGetValue(ImportedIdentity(post),out sourceGroup);
                else sourceGroup=CalendarRemoteIdentity.SourceGroup(post.Platform,post.Id,post.Url,linkId=>NativeMediaGroups.Lookup(Wid,post.Platform,post.AccountId,linkId,post.ObservationKey));
            } catch { }
            // Exact times compare as UTC ticks, so the same instant in different offsets matches.
            // A cached-day post without a time uses its DateText, and anything else uses
            // "unknown".
            string schedule=post.Utc.HasValue?post.Utc.Value.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture):StudioCalendarCache.Day(post.Provenance,post.DateText).HasValue?post.DateText:"unknown";
            // For example, "confirmed:G|638000000000000000" and "single:<identity>|unknown".
            return(sourceGroup==null?"single:"+ImportedIdentity(post):"confirmed:"+sourceGroup)+"|"+schedule;
        }
        UIElement ImportedGroupCard(List<ImportedSchedule> posts,bool compact,bool dense=false)
        {
            // A lone post uses the plain schedule card, forced into its dense form when the cell
            // is crowded or the window is compact.
            if(posts.Count==1)return ImportedScheduleCard(posts[0],dense||compact);
            if(dense)return DenseImportedCard(posts);
            // The title is taken from the YouTube destination when there is one.
            var first=posts.FirstOrDefault(p=>p.YouTube!=null)??posts[0];
            var panel=new StackPanel();
            panel.Children.Add(CalendarTilePreview(PreviewRows(Wid,posts),compact?50:92));
            var title=Text(first.Title,12,Ink,true);title.MaxHeight=28;title.TextTrimming=TextTrimming.CharacterEllipsis;title.ToolTip=title.Text;title.Margin=new Thickness(0,5,0,5);panel.Children.Add(title);
            // Each chip opens its own destination's details. Marking the event handled keeps the
            // click from also triggering the surrounding card button.
            var chips=new WrapPanel();foreach(var destination in posts.OrderBy(p=>p.Platform)){var chip=PlatformChip(destination.Platform);chip.ToolTip=destination.Platform+" · "+EvidenceBadge(destination).Label+" · "+destination.AccountName;chip.Cursor=Cursors.Hand;chip.MouseLeftButtonDown+=(_,e)=>{e.Handled=true;Guard(()=>ImportedScheduleDetails(destination));};chips.Children.Add(chip);}panel.Children.Add(chips);
            // The refresh action targets the single platform when all destinations share one, else
            // "All platforms". It uses the native recheck if any destination has native
            // provenance.
            var evidenceAction=ScheduleStatusAction(EvidenceBadge(posts),posts.Select(p=>p.Platform).Distinct().Count()==1?posts[0].Platform:"All platforms",11,posts.Any(p=>ScheduleRefreshPresentation.IsNative(p.Provenance)));evidenceAction.Margin=new Thickness(0,3,0,0);panel.Children.Add(evidenceAction);
            var button=Button("",()=>ShowImportedGroup(posts));button.Content=panel;button.Padding=new Thickness(7);button.Margin=new Thickness(0,0,0,4);button.HorizontalContentAlignment=HorizontalAlignment.Stretch;
            // The selected group is drawn with a lime border, matched by key.
            if(selectedImportedGroup!=null&&ImportedGroupKey(selectedImportedGroup[0])==ImportedGroupKey(posts[0])){button.BorderBrush=Lime;button.BorderThickness=new Thickness(1.5);}
            button.ToolTip=string.Join("\n",posts.Select(p=>p.Platform+" · "+p.Status+" · "+p.Title));return button;
        }
        /// <summary>
        /// Draws a one-row card with a 40-wide thumbnail beside the title, chips and status. Unlike
        /// the full card, its chips have no click handlers.
        /// </summary>
        UIElement DenseImportedCard(List<ImportedSchedule> posts)
        {
            var first=posts.FirstOrDefault(p=>p.YouTube!=null)??posts[0];
            var row=new Grid();row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(46)});row.ColumnDefinitions.Add(new ColumnDefinition());
            var thumb=CalendarTilePreview(PreviewRows(Wid,posts),56);thumb.Width=40;thumb.HorizontalAlignment=HorizontalAlignment.Left;row.Children.Add(thumb);
            var content=new StackPanel{VerticalAlignment=VerticalAlignment.Center};var title=Text(first.Title,12,Ink,true);title.MaxHeight=28;title.TextTrimming=TextTrimming.CharacterEllipsis;content.Children.Add(title);
            var chips=new WrapPanel{Margin=new Thickness(0,4,0,0)};foreach(var destination in posts){var chip=PlatformChip(destination.Platform);chip.ToolTip=destination.Platform+" · "+EvidenceBadge(destination).Label;chips.Children.Add(chip);}content.Children.Add(chips);
            content.Children.Add(ScheduleStatusAction(EvidenceBadge(posts),posts.Select(p=>p.Platform).Distinct().Count()==1?posts[0].Platform:"All platforms",10,posts.Any(p=>ScheduleRefreshPresentation.IsNative(p.Provenance))));
            Grid.SetColumn(content,1);row.Children.Add(content);
            var button=Button("",()=>ShowImportedGroup(posts));button.Content=row;button.HorizontalContentAlignment=HorizontalAlignment.Stretch;if(selectedImportedGroup!=null&&ImportedGroupKey(selectedImportedGroup[0])==ImportedGroupKey(posts[0])){button.BorderBrush=Lime;button.BorderThickness=new Thickness(1.5);}button.Padding=new Thickness(6);button.Margin=new Thickness(0,0,0,4);button.ToolTip=string.Join("\n",posts.Select(p=>p.Platform+" · "+p.Status+" · "+p.Title));return button;
        }
        /// <summary>
        /// Returns the badge label as plain text, or, when the badge needs a refresh, a clickable
        /// underlined action.
        /// </summary>
        TextBlock ScheduleStatusAction(ScheduleEvidenceBadge badge,string platform,int fontSize,bool nativeEvidence=false)
        {
            var label=Text(badge.Label,fontSize,EvidenceColor(badge),false);
            // The event is marked handled so the click does not also select the card that contains
            // this label.
            if(badge.NeedsRefresh){label.Text=ScheduleEvidencePresentation.ActionLabel(badge);label.TextDecorations=TextDecorations.Underline;label.Cursor=Cursors.Hand;label.ToolTip=badge.Detail+" Click to refresh evidence for this destination.";label.MouseLeftButtonDown+=(_,e)=>{e.Handled=true;Guard(()=>{
                if(nativeEvidence)RecheckNativeSchedule(platform);
                else RefreshScheduleConnections(platform);
            });};}
            return label;
        }
        void ShowImportedGroup(List<ImportedSchedule> posts)
        {
            bool compact=(ActualWidth>0?ActualWidth:Width)<1380;
            // Wide windows show the group in the side panel by storing it and rebuilding the whole
            // view.
            if(!compact){selectedImportedGroup=posts;Render();return;}
            GroupDestinationsDialog(posts);
        }
        void GroupDestinationsDialog(List<ImportedSchedule> posts)
        {
            // The dialog height is capped at 700 and kept 50 below the window's current height.
            var w=Dialog("Video destinations",540,Math.Min(700,ActualHeight-50));
            var panel=new StackPanel{Margin=new Thickness(20)}; w.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            var first=posts.FirstOrDefault(p=>p.YouTube!=null)??posts[0];
            // Posts without an exact UTC time show the studio clock label instead of a local time.
            panel.Children.Add(Text(first.Title,16,Ink,true));panel.Children.Add(Text((first.Utc.HasValue?ImportedLocal(first).ToString("h:mm tt"):StudioClockLabel(first.StudioClock))+" · "+posts.Count+" destinations",13,Muted));
            foreach(var destination in posts){var row=new Grid{Margin=new Thickness(0,18,0,0)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(28)});row.ColumnDefinitions.Add(new ColumnDefinition());row.Children.Add(PlatformChip(destination.Platform));var button=Button("",()=>ImportedScheduleDetails(destination));button.Content=Stack(Text(destination.Platform+" · "+EvidenceBadge(destination).Label,14,Ink,true),Text(destination.AccountName+" · "+ImportedLocal(destination).ToString("h:mm tt"),12,Muted));button.HorizontalContentAlignment=HorizontalAlignment.Left;Grid.SetColumn(button,1);row.Children.Add(button);panel.Children.Add(row);}
            // The closing note restates the grouping rule that ImportedGroupKey applies.
            panel.Children.Add(new Border{Height=20});panel.Children.Add(Text("Destinations are grouped only by confirmed media identity and the same exact target time. Each platform record remains separate.",12,Muted));panel.Children.Add(Button("Close",w.Close));w.ShowDialog();
        }
    }
}
