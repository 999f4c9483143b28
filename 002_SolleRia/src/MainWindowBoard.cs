/*
 * Builds the board's post-details popup for a VisualBoardCard and manages the board's pending
 * calendar moves, post-release slot settling and cached evidence rows. The popup shows one section
 * per platform with saved times, badges and action buttons. Every action closes the popup first
 * and then runs only if the active workspace is still the one the popup was built for. Calendar
 * moves are stored in state.PendingCalendarMoves, and the in-memory list is restored if saving
 * fails. Evidence rows are cached per workspace and state revision for fifteen seconds, and
 * RefreshSavedAppSchedule clears that cache before re-rendering the visible page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace SolleRia
{
    public partial class MainWindow
    {
        Border BuildBoardPostAlert(VisualBoardCard card, Action close)
        {
            // The workspace is captured when the popup is built, so an action clicked after a
            // workspace switch still closes the popup but does nothing else.
            string workspace=Wid; Action<Action> run=action=>{close();if(workspace==Wid)action();};StackPanel panel=new StackPanel();DockPanel header=UiNotice.CreateHeader("Post details",close,"Close post details");header.Margin=new Thickness(0,0,0,16);panel.Children.Add(header);
            string label=card.Source==null?card.Title:DisplayTitle(card.Source);
            TextBlock title=Text(label??"Video",15,Ink,true);title.TextWrapping=TextWrapping.Wrap;title.MaxHeight=64;title.TextTrimming=TextTrimming.CharacterEllipsis;title.ToolTip=card.Title;
            StackPanel summary=new StackPanel{VerticalAlignment=VerticalAlignment.Center};summary.Children.Add(title);
            TextBlock time=Text(card.Local.ToString("dddd, MMM d")+" · "+FriendlyZone()+(card.Source?.AiGenerated==true?" · AI-generated":""),12,Muted,false);time.Margin=new Thickness(0,6,0,0);summary.Children.Add(time);
            WrapPanel badges=new WrapPanel{Margin=new Thickness(0,8,0,0)};summary.Children.Add(badges);
            StackPanel body=new StackPanel();body.Children.Add(BoardPostPreview(card,summary));StackPanel addArea=new StackPanel{Visibility=Visibility.Collapsed,Margin=new Thickness(0,0,0,10)};body.Children.Add(addArea);
            // A card without Parts is treated as a one-part list, so the per-platform loop and the
            // later time choices work the same for single and grouped cards.
            var cards=card.Parts??new List<VisualBoardCard>{card};
            // Distinct gives each platform a single section and a single badge, even when several
            // parts list it.
            foreach(string platform in card.Platforms.Distinct())
            {
                string selected=platform;DockPanel row=new DockPanel{LastChildFill=true};
                Border swatch=PlatformChip(selected,null);swatch.Width=20;swatch.Height=20;swatch.Margin=new Thickness(0,2,12,0);swatch.VerticalAlignment=VerticalAlignment.Top;DockPanel.SetDock(swatch,Dock.Left);row.Children.Add(swatch);
                StackPanel times=new StackPanel();times.Children.Add(Text(selected,13,Ink,true));TextBlock status=Text(BoardPlatformStatus(card,selected),12,Muted,false);status.TextWrapping=TextWrapping.Wrap;status.Margin=new Thickness(0,4,0,0);times.Children.Add(status);
                foreach(VisualBoardCard destinationCard in cards.Where(p=>p.Platforms.Contains(selected)))
                {
                    VisualBoardCard destination=destinationCard;DockPanel timeRow=new DockPanel{Margin=new Thickness(0,4,0,0)};
                    // Each saved local plan for this platform on this part gets its own
                    // right-docked button labelled with its full local time.
                    foreach(ScheduledPost savedPlan in destination.Rows.Where(p=>p.Platform==selected&&VisualScheduleDraft.LocalPlan(p)))
                    {
                        VisualBoardCard saved=LocalDestination(destination,savedPlan);
                        var open=BoardPlatformRemoveButton(saved,selected,run,saved.Local.ToString("f")+" · "+FriendlyZone());DockPanel.SetDock(open,Dock.Right);timeRow.Children.Add(open);
                    }
                    // A second button is added only when the part has platform evidence and one of
                    // its destination rows is on this platform.
                    if(destination.HasPlatformEvidence&&destination.Destinations.Any(r=>r.Platform==selected))
                    {
                        var evidence=BoardPlatformRemoveButton(destination,selected,run,destination.Local.ToString("f")+" · "+FriendlyZone());DockPanel.SetDock(evidence,Dock.Right);timeRow.Children.Add(evidence);
                    }
                    // If any destination row on this platform has no UTC time, the first such
                    // row's studio clock label is shown. Otherwise the card's local time is used,
                    // for example "3:30 PM".
                    string shown=!destination.Destinations.Any(r=>r.Platform==selected&&!r.Utc.HasValue)?destination.Local.ToString("h:mm tt"):StudioClockLabel(destination.Destinations.First(r=>r.Platform==selected&&!r.Utc.HasValue).StudioClock);
                    // When two or more parts share this platform, the button label names which one
                    // it is, such as "Local draft · 3:30 PM". With a single part it just says
                    // "Details".
                    string changePlatform=cards.Count(p=>p.Platforms.Contains(selected))>1?(destination.HasPlatformEvidence?"Platform entry":"Local draft")+" · "+shown:"Details";
                    Button inspect=BoardSmallButton(changePlatform,"Review "+selected+" · "+shown,()=>run(()=>InspectBoardPlatform(destination,selected)));inspect.HorizontalAlignment=HorizontalAlignment.Left;inspect.Margin=new Thickness(0,2,0,0);timeRow.Children.Add(inspect);
                    times.Children.Add(timeRow);
                }
                row.Children.Add(times);
                Border section=new Border{Background=AppearancePreferences.Brush("SurfaceAlt"),CornerRadius=new CornerRadius(7),Padding=new Thickness(12),Margin=new Thickness(0,0,0,8),Child=row};body.Children.Add(section);
                // The badge carries no text and only scrolls its platform section into view. Its
                // tooltip repeats the platform status.
                Button badge=BoardSmallButton("",$"Show {platform} schedule",section.BringIntoView);Border badgeIcon=PlatformChip(platform,null);badgeIcon.Margin=new Thickness(0);badge.Content=badgeIcon;badge.ToolTip=BoardPlatformStatus(card,platform);badges.Children.Add(badge);
            }
            // Offered add times are the parts' distinct future local times, earliest first. Past
            // slots are dropped, so this list can be empty.
            List<DateTime> choices=cards.Select(p=>p.Local).Distinct().Where(t=>t>LocalNow()).OrderBy(t=>t).ToList();
            string[] missing=MissingBoardPlatforms(card);
            // The add button appears only for cards that have a source, are not pending-only and
            // still miss at least one platform.
            if(card.Source!=null&&!card.PendingOnly&&missing.Length>0)
            {
                Button addButton=BoardSmallButton("+","Add platforms to this post",()=>
                {
                    // With no future slot to attach to, the full destination picker opens instead
                    // of the inline selector.
                    if(choices.Count==0){run(()=>ShowDestinationPicker(card.Source,missing,true));return;}
                    // A second click on the button collapses the open add area rather than
                    // rebuilding it.
                    if(addArea.IsVisible){addArea.Visibility=Visibility.Collapsed;return;}
                    addArea.Children.Clear();ContentControl selection=new ContentControl();
                    if(choices.Count>1)
                    {
                        ComboBox times=new ComboBox{ItemsSource=choices,ItemStringFormat="ddd, MMM d · h:mm tt",SelectedIndex=0,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,4)};
                        // Changing the time rebuilds the selector for the chosen slot. A single
                        // choice skips the combo box and uses choices[0] directly.
                        AutomationProperties.SetName(times,"Posting time");times.SelectionChanged+=(_,__)=>{if(times.SelectedItem is DateTime selectedTime)selection.Content=BoardPlatformSelector(card.Source,selectedTime,missing,false,null,close);};addArea.Children.Add(times);
                    }
                    selection.Content=BoardPlatformSelector(card.Source,choices[0],missing,false,null,close);addArea.Children.Add(selection);
                    addArea.Visibility=Visibility.Visible;addArea.BringIntoView();
                });badges.Children.Add(addButton);
            }
            // The scroll height follows the work area minus 310, clamped to 110–410. For example,
            // a 1040 work area gives 410, 600 gives 290 and 400 gives 110.
            ScrollViewer bodyScroll=new ScrollViewer{Content=body,MaxHeight=Math.Max(110,Math.Min(410,SystemParameters.WorkArea.Height-310)),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
            panel.Children.Add(bodyScroll);
            WrapPanel actions=new WrapPanel{Margin=new Thickness(0,10,0,0)};
            // Every footer button goes through run, so it closes the popup and respects the
            // workspace check.
            Action<string,string,Action> add=(text,tip,action)=>{Button b=UiIcons.DialogAction(text,()=>run(action),false);b.ToolTip=tip;b.Margin=new Thickness(0,0,8,8);actions.Children.Add(b);};
            if(card.Source!=null)add("Post now","Review this video for immediate posting",()=>ReviewPostNow(card.Source));
            // Picking only arms boardPick and hides the inspector. The actual move or copy happens
            // when the user next chooses a slot on the board.
            Action<bool> choose=copy=>{boardPick=new VisualBoardDrag{Workspace=Wid,Card=card,Copy=copy};boardInspector.Visibility=Visibility.Collapsed;BoardNotice(copy?"Choose an open time for another copy.":"Choose a future slot to move or swap.");};
            // Move is offered only for future cards that are either purely local or have a
            // MoveRemote handler.
            if(card.Local>LocalNow()&&(!card.HasPlatformEvidence||card.MoveRemote!=null))add("Move",$"Move {card.Title}",()=>choose(false));
            add("Use again","Use this source again",()=>BoardReuse(card));
            if(card.LinkSource!=null)add("Link video…","Link library video",card.LinkSource);
            // App-job rows are grouped by platform, so each platform gets one review button even
            // if several jobs exist.
            foreach(ImportedSchedule savedJob in card.Destinations.Where(r=>r.Provenance=="app-job").GroupBy(r=>r.Platform).Select(g=>g.First()))
            {ImportedSchedule capture=savedJob;add($"Review {savedJob.Platform} job",$"Review saved app job",()=>ImportedScheduleDetails(capture));}
            if(card.Details!=null)add("Platform details","Inspect platform evidence",card.Details);
            // A review button appears for each row of a future, non-demo card that is unverified,
            // has no remote id, has no unsaved board edit and has no platform proof starting with
            // "<platform> ".
            foreach(ScheduledPost platformPost in card.Rows.Where(p=>card.Local>LocalNow()&&!demo&&!p.Verified&&string.IsNullOrEmpty(p.RemoteId)&&!boardDraft.IsChanged(p.Id)&&!card.PlatformProof.Any(proof=>proof.StartsWith($"{p.Platform} ",StringComparison.OrdinalIgnoreCase))))
            {ScheduledPost destination=platformPost;add($"Review {platformPost.Platform}", $"Review {platformPost.Platform} publishing",()=>ReviewVisualScheduleDestination(Wid,destination.VideoId,destination.Platform,DisplayLocal(destination)));}
            panel.Children.Add(actions);return (Border)UiNotice.CreateFrame(panel);
        }
        void BoardShowPanel(WrapPanel panel,DateTime local)
        {
            // The inspector goes in the grid row below the week of the chosen day, with two rows
            // per week. For example, a day 10 days after boardFirstDay is in week 1, so the
            // inspector lands in row 4.
            panel.Children.Add(BoardSmallButton("Close","Close calendar selection",()=>boardInspector.Visibility=Visibility.Collapsed));boardInspector.Child=panel;Grid.SetRow(boardInspector,2+((local.Date-boardFirstDay).Days/7)*2);boardInspector.Visibility=Visibility.Visible;boardInspector.BringIntoView();
        }
        /// <summary>
        /// A row counts as a planner card only when it is a browser-visible Facebook or Instagram
        /// entry with an id and a planner observation key.
        /// </summary>
        static bool IsPublishedPlannerCard(ImportedSchedule row)=>row.Provenance=="browser-visible"&&!string.IsNullOrEmpty(row.Id)&&(row.Platform=="Facebook"||row.Platform=="Instagram")&&row.ObservationKey!=null&&(row.ObservationKey.StartsWith("planner:",StringComparison.Ordinal)||row.ObservationKey.StartsWith("planner-sha256:",StringComparison.Ordinal));
        /// <summary>
        /// The pending list is created on first read and stored back into state, so callers never
        /// see null.
        /// </summary>
        List<BoardMoveRequest> boardMoves=>state.PendingCalendarMoves??=new List<BoardMoveRequest>();
        void StoreBoardMoves(List<BoardMoveRequest> next)
        {
            // If saving throws, the previous list is restored before rethrowing, so state does not
            // keep moves that were not saved. Demo mode changes only memory.
            var before=boardMoves;state.PendingCalendarMoves=next;
            try{if(!demo)Store.Save(state);}catch{state.PendingCalendarMoves=before;throw;}
        }
        bool VisualRemoteMovesPending=>boardMoves.Any(m=>m.Workspace==Wid);
        /// <summary>
        /// Only the current workspace's moves are dropped. Other workspaces keep theirs.
        /// </summary>
        void ClearVisualRemoteMoves()=>StoreBoardMoves(boardMoves.Where(m=>m.Workspace!=Wid).ToList());
        void StageVisualRemoteMove(IEnumerable<ImportedSchedule> records,DateTime newTime)
        {
            List<ImportedSchedule> selected=records.ToList();
            // The kind is reset to Unspecified so SetTarget reads the value as wall-clock time in
            // the workspace's time zone.
            newTime=DateTime.SpecifyKind(newTime,DateTimeKind.Unspecified);
            // Both the new time and each record's current UTC time must be in the future, and a
            // record without a UTC time rejects the whole batch.
            if(newTime<=LocalNow()||selected.Any(x=>!x.Utc.HasValue||x.Utc.Value<=DateTime.UtcNow))throw new InvalidOperationException("Pick a future time. Use again to reuse a past video.");
            List<BoardMoveRequest> next=boardMoves.ToList();
            foreach(ImportedSchedule row in selected)
            {
                // Any earlier pending move for the same identity is removed first, so restaging
                // replaces it instead of stacking a second move.
                string identity=ImportedIdentity(row);next.RemoveAll(m=>m.Workspace==Wid&&m.Identity==identity);BoardMoveRequest move=new BoardMoveRequest{Workspace=Wid,Identity=identity,Platform=row.Platform,Account=row.AccountId,RemoteId=row.Id,BeforeUtc=row.Utc.Value};
                // A move whose target equals the current UTC time is not added. Combined with the
                // removal above, moving a post back to its original time cancels its pending move.
                move.SetTarget(newTime,state.SettingsFor(Wid).TimeZoneId);if(move.TargetUtc!=row.Utc)next.Add(move);
            }
            StoreBoardMoves(next);
        }
        void SettleSubmittedSlot(string workspace,string platform,string videoId,DateTime targetUtc)
        {
            // Demo mode and targets already in the past leave the local drafts untouched.
            if(demo||targetUtc<=DateTime.UtcNow)return;
            try
            {
                // Room is made only when a saved local plan actually sits on the target slot for
                // this platform.
                if(!state.Posts.Any(p=>VisualScheduleDraft.SavedPlanAt(p,workspace,platform,targetUtc)))return;
                WorkspaceScheduleView view=WorkspaceScheduleReader.Read(workspace,state.SettingsFor(workspace).TimeZoneId);
                // An unreadable saved post on this platform blocks making room.
                if(view.Issues.Any(issue=>issue.Contains("could not be read")&&ScheduleConformanceReader.AffectsSchedule(issue,platform)))throw new InvalidOperationException("Refresh the saved "+platform+" schedules first.");
                // These are the already scheduled times on this platform that MakeRoomForRelease
                // has to work around.
                var existing=view.Items.Where(i=>i.WorkspaceId==workspace&&i.Platform==platform&&i.ScheduledUtc.HasValue).Select(i=>i.ScheduledUtc!.Value);
                // Store.Save is passed in so the draft helper saves state itself after it
                // reshuffles plans.
                List<string> outcome=VisualScheduleDraft.MakeRoomForRelease(state,workspace,platform,videoId,targetUtc,existing,Store.Save);
                if(workspace==Wid&&outcome.Count>0){boardSlotOutcome=string.Join(" ",outcome);BoardNotice(boardSlotOutcome);}
            }
            catch(Exception ex)
            {
                // Failures are logged and shown instead of rethrown, because the platform release
                // has already gone through and only the local draft is out of step.
                string message="The "+platform+" release was accepted. Its local draft still needs review. "+ex.Message;Store.Log(state,message,workspace);if(workspace==Wid){boardSlotOutcome=message;BoardNotice(message);}
            }
        }
        void RefreshSavedAppSchedule(string workspace)
        {
            CollectPublishedLinks(workspace);
            // Clearing the rows makes the next RefreshBoardEvidence reload, ignoring its
            // fifteen-second cache.
            if(workspace==Wid)boardEvidenceRows=null;
            if(workspace==Wid&&page=="Overview")RefreshVisibleOverviewBadges();
            if(workspace==Wid&&page=="Video inbox"&&refreshInboxBadges!=null)refreshInboxBadges();
            // The master calendar spans all workspaces, so it re-renders whichever workspace
            // changed.
            if(page=="Master Calendar"||(workspace==Wid&&page=="Calendar"))Render();
        }
        void RefreshBoardEvidence()
        {
            // The cache is reused only for the same workspace and state revision, and only within
            // fifteen seconds of the last read.
            if(boardEvidenceRows!=null&&boardEvidenceOwner==Wid&&boardEvidenceRevision==state.Revision&&DateTime.UtcNow-boardEvidenceRead<TimeSpan.FromSeconds(15))return;
            var snapshot=CalendarImportedSchedules();
            // Links are reset before the snapshot, so a failed or demo read leaves boardLinks null
            // rather than holding the previous workspace's links.
            boardLinks=null;
            if(!demo)
            {
                // Only InvalidOperationException is handled here. The board still shows platform
                // entries, just without source links.
                try{boardLinks=NativeMediaGroups.Snapshot(Wid);}catch(InvalidOperationException){BoardNotice("Saved source links need review. Platform entries are shown separately.");}
            }
            boardEvidenceRows=snapshot;boardEvidenceOwner=Wid;boardEvidenceRevision=state.Revision;boardEvidenceRead=DateTime.UtcNow;
        }
    }
}
