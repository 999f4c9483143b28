/*
 * Builds the WPF views for schedules imported from social platforms: a side panel for a group of
 * destinations, calendar cards, read-only detail dialogs, and lists of undated or earlier
 * observations. Card clicks open either the side panel or a modal dialog, depending on window
 * width. The details view sends app-job records to job lists and YouTube posts to remote details,
 * and shows every other record read-only. Native thumbnails resolve a local source asynchronously
 * and drop results that arrive late. Source resolution returns a video only if its file still
 * hashes to the recorded value, and the selectedImportedGroup field both drives the side panel and
 * highlights the matching card.
 */
namespace SolleRia;
using Native=NativeMediaPreview;
using MediaKey = MediaPreviewKey;
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Text;using System.Threading.Tasks;
using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;using System.Windows.Media;using System.Windows.Threading;
public partial class MainWindow:Window{
/// <summary>
/// Takes the header from the first post that has YouTube data, falling back to posts[0], so the
/// list must not be empty. The closing icon clears selectedImportedGroup and re-renders to hide the
/// panel.
/// </summary>
Border ImportedGroupPanel(List<ImportedSchedule> posts){
    var target=posts.FirstOrDefault(p=>p.YouTube!=null)??posts[0];
    var p=new StackPanel();
    var header=new DockPanel();
    var close=UiIcons.FocusAction("close","Close video details",()=>{selectedImportedGroup=null;Render();});
    DockPanel.SetDock(close,Dock.Right);
    header.Children.Add(close);
    var titleText=Text(target.Title,17,Ink,true);
    titleText.MaxHeight=78;
    titleText.TextTrimming=TextTrimming.CharacterEllipsis;
    header.Children.Add(titleText);
    p.Children.Add(header);
    // Uses the exact local time when Utc is known and otherwise the studio clock label. Example:
    // three posts at 6:00 PM read "6:00 PM · 3 destinations".
    p.Children.Add(Text((target.Utc.HasValue?ImportedLocal(target).ToString("h:mm tt"):StudioClockLabel(target.StudioClock))+" · "+posts.Count+" destinations",13,Muted,false));
    var previewRows=PreviewRows(Wid,posts);
    var tilePreview=CalendarTilePreview(previewRows,140,null);
    tilePreview.Margin=new Thickness(0,16,0,18);
    p.Children.Add(tilePreview);
    p.Children.Add(Text("Platform schedules",14,Ink,true));
    // Rows are sorted by platform name, and each one opens its own post's details.
    foreach(var post in posts.OrderBy(p=>p.Platform)){
        var item=post;
        var row=new Grid();
        row.ColumnDefinitions.Add(new(){Width=new(27)}); row.ColumnDefinitions.Add(new());
        row.Children.Add(PlatformChip(post.Platform,null));
        var platform=Text(post.Platform+"  "+ImportedLocal(post).ToString("h:mm tt"),12,Ink,true); Grid.SetColumn(platform,1); row.Children.Add(platform);
        var b=Button("",()=>ImportedScheduleDetails(item),false,false);
        b.Content=Stack(row,
            Text(ScheduleEvidencePresentation.ActionLabel(EvidenceBadge(post)),AccountBodySize,EvidenceColor(EvidenceBadge(post)),false));
        b.HorizontalContentAlignment=HorizontalAlignment.Stretch;b.Padding=new(8);b.Margin=new(0,7,0,0); p.Children.Add(b);
    }
    var all=Button("Review destinations",()=>GroupDestinationsDialog(posts),false,false);
    all.Margin=new(0,25,0,0); p.Children.Add(all);
    // Only a left border is drawn, which separates the panel from the content beside it.
    return new(){Child=p,BorderBrush=Hex("#E0E6EE"),BorderThickness=new(1,0,0,0),Padding=new(22,10,0,10),Margin=new(15,0,0,0)};
}
void ShowScheduleSyncStatus(List<ImportedSchedule> rows){ScheduleSyncStatusDialog(rows).ShowDialog();}
/// <summary>
/// In compact mode every size shrinks: title 28 instead of 42, tile height 50 instead of 78, tile
/// width 28 instead of 44, first column 34 instead of 50. YouTube posts get a calendar preview
/// tile, while other posts get a native thumbnail that resolves a local source and links one on
/// click.
/// </summary>
UIElement ImportedScheduleCard(ImportedSchedule post,bool compact){
        var title=Text(post.Title,12,Ink,true);
        title.MaxHeight=compact?28:42;
        title.TextTrimming=TextTrimming.CharacterEllipsis;
        var line=new DockPanel();
        var platformChip=PlatformChip(post.Platform,null);
        platformChip.Margin=new Thickness(0,0,3,0);
        DockPanel.SetDock(platformChip,Dock.Left);
        line.Children.Add(platformChip);
        // The last argument passes whether ScheduleRefreshPresentation classifies this post's
        // provenance as native, and the status action uses it when rendering.
        var evidence=ScheduleStatusAction(EvidenceBadge(post),post.Platform,11,ScheduleRefreshPresentation.IsNative(post.Provenance));
        evidence.TextWrapping=TextWrapping.NoWrap;
        evidence.TextTrimming=TextTrimming.CharacterEllipsis;
        line.Children.Add(evidence);
        UIElement cardContent;
        if(post.YouTube!=null){
            var details=new Grid();
            details.ColumnDefinitions.Add(new(){Width=new(compact?34:50)}); details.ColumnDefinitions.Add(new());
            var previewRows=PreviewRows(Wid,new[]{post});
            var tile=CalendarTilePreview(previewRows,compact?50:78,null);
            tile.Width=compact?28:44;
            tile.HorizontalAlignment=HorizontalAlignment.Left;
            details.Children.Add(tile);
            var copy=Stack(
                title,
                new Border{Height=2},
                line);
            copy.VerticalAlignment=VerticalAlignment.Center;
            Grid.SetColumn(copy,1); details.Children.Add(copy);
            cardContent=details;
        }
        else{
            var tile=NativeMediaThumbnail(Wid,post.Platform,post.AccountId,post.Id,post.ObservationKey,compact?50:78);
            tile.Width=compact?28:44;
            var details=new Grid();
            details.ColumnDefinitions.Add(new(){Width=new(compact?34:50)}); details.ColumnDefinitions.Add(new());
            details.Children.Add(tile);
            var copy=Stack(title,new Border{Height=2},line);Grid.SetColumn(copy,1);details.Children.Add(copy);
            cardContent=details;
        }
        // ActualWidth is 0 before layout, so the declared Width stands in. Windows at least 1380
        // wide open the side panel with this single post; narrower ones open a modal dialog.
        // Example: at 1280 the dialog opens.
        var b=Button("",()=>{if((ActualWidth>0?ActualWidth:Width)>=1380)ShowImportedGroup(new(){post});else ImportedScheduleDetails(post);},false,false);
        b.Content=cardContent;b.Padding=new(compact?5:6);b.Margin=new(0,0,0,4);b.HorizontalContentAlignment=HorizontalAlignment.Stretch;
        // Compares only the first post of the selected group, so a card is highlighted whenever
        // its group key matches that post.
        if(selectedImportedGroup!=null && ImportedGroupKey(selectedImportedGroup[0])==ImportedGroupKey(post)){b.BorderBrush=Lime;b.BorderThickness=new(1.5);}
        // An empty Id marks a browser observation, and the tooltip then says no platform ID
        // exists.
        b.ToolTip=post.Platform+" · "+post.AccountName+"\n"+post.Title+"\n"+post.Status+" · "+post.Provenance+(post.Partial?" · partial":"")+"\nLast observed "+post.ObservedUtc.ToLocalTime().ToString("g")+" · "+(string.IsNullOrWhiteSpace(post.Id)?"Platform ID unavailable (browser observation)":post.Id);
        return b;
}
void ImportedScheduleDetails(ImportedSchedule post){
    // Null Id becomes " " so StartsWith cannot throw. An app-job record whose Id starts with
    // "appjob:" opens the Instagram or TikTok job list; for any other platform it returns without
    // showing anything.
    if(post.Provenance=="app-job" && (post.Id??" ").StartsWith("appjob:",StringComparison.Ordinal)){
        if(post.Platform=="Instagram"){ShowInstagramJobs();return;}
        if(post.Platform=="TikTok")ShowTikTokJobs();
        return;
    }
    // YouTube posts use the remote details view instead of this generic dialog.
    if(post.YouTube!=null){RemoteScheduleDetails(post.YouTube);return;}
    var w=Dialog(post.Platform+" imported schedule",640,500);var outer=new StackPanel{Margin=new(20)};
    w.Content=new ScrollViewer{Content=outer,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    outer.Children.Add(Text(post.Title,16,Ink,true));outer.Children.Add(Text(post.Platform+" · "+post.AccountName+" · Read-only",13,Ink,true));
    outer.Children.Add(Text(post.Status+" · "+post.Provenance+(post.Partial?" · partial observation":""),13,Muted,false));outer.Children.Add(new Border{Height=18});
    // Without Utc, no calendar time is derived from DateText; the raw text is shown separately on
    // the next line.
    outer.Children.Add(Text(post.Utc.HasValue?"Exact target: "+ImportedLocal(post).ToString("yyyy-MM-dd HH:mm:ss")+" · "+FriendlyZone():"Exact publish time unavailable. Date text is not converted into a calendar slot.",14,Ink,true));
    if(!string.IsNullOrWhiteSpace(post.DateText))outer.Children.Add(Text("Observed date text: "+post.DateText,12,Muted,false));
    outer.Children.Add(Text("Last observed: "+post.ObservedUtc.ToLocalTime().ToString("g"),12,Muted,false));
    outer.Children.Add(Text((string.IsNullOrWhiteSpace(post.Id)?"Platform ID unavailable · browser observation":"Remote ID: "+post.Id)+" · Account: "+post.AccountId,AccountBodySize,Muted,false));outer.Children.Add(new Border{Height=18});
    outer.Children.Add(Text("This cached record does not prove current publication or complete native-queue coverage. No local plan or platform post is changed here.",13,Muted,false));
    var actions=new WrapPanel{Margin=new(0,22,0,0)};
    // Demo mode shows a notice instead of opening a link. Otherwise the post URL opens only if
    // SafeMetaLink accepts it for that platform, and the platform's general URL is used in its
    // place.
    actions.Children.Add(Button("Open platform",()=>{
        if(demo)UiNotice.Show(w,"This is an explicit UI fixture.","Demonstration mode");
        else OpenUrl(SafeMetaLink(post.Url,post.Platform)?post.Url:PlatformUrl(post.Platform));
    },false,false));
    actions.Children.Add(Button("Close",w.Close,false,false));
    outer.Children.Add(actions);
    w.ShowDialog();
}
/// <summary>
/// Joins five lines. Example: creator "A", platform "TikTok", id "9", title "T", date "Mon", reason
/// "R" gives "A · TikTok", "T", "Originally displayed: Mon", "Post ID: 9", "R".
/// </summary>
static string EarlierObservationText(string creator,string platform,string id,string title,string dateText,string reason)=>$"{creator} · {platform}\n{title}\nOriginally displayed: {dateText}\nPost ID: {id}\n{reason}";
void ShowEarlierObservations(IEnumerable<string> rows){var w=Dialog("Earlier schedule observations",720,480);var p=new StackPanel{Margin=new(18)};w.Content=new ScrollViewer{Content=p,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    foreach(var r in rows){var t=Text(r,13,Ink,false);t.TextWrapping=TextWrapping.Wrap;t.Margin=new(0,0,0,16);p.Children.Add(t);}p.Children.Add(Button("Close",w.Close,false,false));w.ShowDialog();}
void ShowUndatedSchedules(List<ImportedSchedule> rows){var w=Dialog("Schedule observations without exact times",800,620);var p=new StackPanel{Margin=new(20)};w.Content=new ScrollViewer{Content=p,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    // Closes this dialog before verification starts, so the list does not stay open with stale
    // rows.
    p.Children.Add(Text("Exact time still required",16,Ink,true));p.Children.Add(Button("Verify exact Meta times",()=>{w.Close();VerifySavedMetaTimes();},true,false));
    p.Children.Add(Text("These observations are preserved but are not assigned a calendar slot. No time, year, or timezone is guessed from a date-only label.",13,Muted,false));
    // Every row is labelled partial whatever its flag, and each one opens the generic details for
    // that post.
    foreach(var post in rows){var selected=post;var b=Button("",()=>ImportedScheduleDetails(selected),false,false);
        b.Content=Stack(Text(post.Platform+" · "+post.Title,14,Ink,true),Text(post.DateText??"No exact schedule time returned",12,Muted,false),Text(post.Provenance+" · partial",AccountBodySize,Muted,false));
        b.HorizontalContentAlignment=HorizontalAlignment.Left;b.Margin=new(0,15,0,0);p.Children.Add(b);}
    p.Children.Add(Button("Close",w.Close,false,false));w.ShowDialog();
}
/// <summary>
/// Returns true only when every check holds: the video exists, needs no review, and matches the
/// hash; its file exists with the recorded length and a write time equal under
/// SamePersistedWriteTime; its content hashes to the same value; and it is unchanged after hashing.
/// Any exception, such as a missing or locked file, gives false.
/// </summary>
static bool CurrentSourceMatches(Video? video,string hash){
    if(video==null || video.NeedsReview || video.Hash!=hash)return false;
    try{
        var before=new FileInfo(video.Path);
        if(!before.Exists || before.Length!=video.Length || !SourceMetadata.SamePersistedWriteTime(before.LastWriteTimeUtc,video.ModifiedUtc))return false;
        var writeTime=before.LastWriteTimeUtc;
        string current;
        // FileShare.Read blocks writers during the read. The digest is lowercase hex without
        // dashes, so a stored hash in another form never matches.
        using(var stream=new FileStream(video.Path,FileMode.Open,FileAccess.Read,FileShare.Read))
        using(var sha=System.Security.Cryptography.SHA256.Create())current=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
        // Refresh rereads the file metadata. An exact match against the write time taken before
        // hashing shows the file was not rewritten during the read.
        before.Refresh();
        return current==hash && before.Exists && before.Length==video.Length && before.LastWriteTimeUtc==writeTime;
    }catch{return false;}
}
/// <summary>
/// Starts as a dark poster with a play icon. The closures share the preview session, the linked
/// video, a hover flag, a request counter and the current stop action.
/// </summary>
Border NativeMediaThumbnail(string workspace,string platform,string account,string remote,string observation,double height){
    // Captures the workspace at creation, so a resolution that finishes after a workspace switch
    // is discarded.
    var viewWorkspace=Wid;
    Func<Task<Video?>> resolve=()=>ResolveNativeSource(workspace,platform,account,remote,observation);
    var poster=new Border{Background=Hex("#111925"),Child=UiIcons.Create("play",14,Hex("#AFBACB"))};
    var host=new Grid();host.Children.Add(poster);
    var frame=new Border{Height=height,Child=host,ClipToBounds=true,Background=Hex("#111925"),ToolTip="Preview unavailable · click to link the exact local source",Cursor=Cursors.Hand};
    Native.Session? preview=null;Video? linked=null;bool hovered=false;int request=0;Action stop=()=>{};
    // Each load increments request, and the result is kept only if the frame is still loaded, no
    // later load or unload has changed the counter, and the workspace is unchanged. Example: a
    // load takes generation 1, an unload raises the counter to 2, and the late result is dropped.
    // The path provider returns null until a source is linked.
    frame.Loaded+=async(_,_)=>{var generation=++request;stop=MediaPreview.Start(frame,host,poster,()=>linked==null?null:MediaPath(linked),key=>new MediaKey(true,Wid,LibraryVersionKey,key).TryValue(out var value)?value:null,prepared=>preview=prepared,null);
        var resolved=await resolve();if(frame.IsLoaded&&generation==request&&Wid==viewWorkspace)linked=resolved;UpdateNativePreview(stop,linked,poster,hovered,frame,host,preview);};
    frame.MouseEnter+=(_,_)=>{hovered=true;UpdateNativePreview(stop,linked,poster,hovered,frame,host,preview);};
    frame.MouseLeave+=(_,_)=>{hovered=false;UpdateNativePreview(stop,linked,poster,hovered,frame,host,preview);};
    // Marking the event handled keeps the click from reaching the enclosing card button, so
    // clicking the thumbnail starts linking instead of opening details.
    frame.PreviewMouseLeftButtonDown+=(_,e)=>{e.Handled=true;LinkNativeSource(platform,account,remote,observation);};
    // Raising request invalidates any resolution in flight. The session is detached from the
    // shared field before it is awaited for closing, so later events see no preview.
    frame.Unloaded+=async(_,_)=>{++request;hovered=false;var current=preview;preview=null;linked=null;stop();host.Children.Clear();poster.Visibility=Visibility.Visible;if(current!=null)await current.CloseAsync();};
    return frame;
}
/// <summary>
/// Captures the workspace before the picker opens, so the link targets the workspace that was
/// active when the user clicked, even if it changes while the picker is open.
/// </summary>
void LinkNativeSource(string platform,string account,string remote,string observation){
    if(demo){UiNotice.Show(this,"Source linking is disabled in demo mode.","Demonstration mode");return;}
    var workspace=Wid;
    ChooseCommandVideo("Link the exact source video",video=>{
        if(video==null){SetStatus("Link needs a verified local source");return;}
        // The chosen file is checked against its reviewed import and confirmed before the link is saved.
        AskToLinkSourceVideo(workspace,platform,account,remote,observation,video);
    });
}
static bool OfficialYouTubeThumbnail(string url,string remoteId){
    if(!string.IsNullOrWhiteSpace(remoteId) &&
       Uri.TryCreate(url,UriKind.Absolute,out var uri) && uri.Scheme=="https" && uri.IsDefaultPort &&
       uri.UserInfo=="" && (uri.Host.Equals("i.ytimg.com",StringComparison.OrdinalIgnoreCase) ||
        uri.Host.EndsWith(".ytimg.com",StringComparison.OrdinalIgnoreCase) ||
        uri.Host.Equals("img.youtube.com",StringComparison.OrdinalIgnoreCase)))return uri.AbsolutePath.Contains("/"+remoteId+"/");
    return false;
}
/// <summary>
/// OnLoad decodes the whole stream during EndInit, so the MemoryStream can be disposed on return.
/// The image is scaled to 360 pixels wide and frozen so other threads can use it.
/// </summary>
static System.Windows.Media.Imaging.BitmapSource DecodeThumbnail(byte[] bytes){
    using var stream=new MemoryStream(bytes);var image=new System.Windows.Media.Imaging.BitmapImage();image.BeginInit();
    image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;image.DecodePixelWidth=360;
    image.StreamSource=stream;image.EndInit();image.Freeze();return image;
}
/// <summary>
/// Only official thumbnail URLs are fetched, cached under "workspaceId:remoteId". If the stored URL
/// yields nothing, a verified posted URL is downloaded under the same key; if there is none, the
/// result is null.
/// </summary>
async Task<System.Windows.Media.Imaging.BitmapSource?> YouTubeThumbnail(string workspace,RemoteScheduledPost post){
    if(!OfficialYouTubeThumbnail(post.ThumbnailUrl,post.RemoteId))return null;
    var key=post.WorkspaceId+':'+post.RemoteId;
    return await DownloadYouTubeThumbnail(key,post.ThumbnailUrl)
        ?? (await VerifyYouTubePostedThumbnail(workspace,post) is {} verified ? await DownloadYouTubeThumbnail(key,verified) : null);
}
async Task<Video?> ResolveRemoteSource(RemoteScheduledPost post,bool recoverUpload=false){
    // An existing link is preferred and the upload receipt is read only when recovery is asked
    // for; either way the file must still pass the hash check against its imported version.
    var value=await ResolvePostSourceAsync(post,recoverUpload);
    // Hashing reads the whole file, so it runs on the thread pool instead of the UI thread.
    return value!=null && await Task.Run(()=>CurrentSourceMatches(value,value.Hash)) ? value : null;
}
/// <summary>
/// Refuses in demo mode or when the library is empty. The grid has four rows: header, search, a
/// list that takes the remaining height, and actions.
/// </summary>
void LinkRemoteSource(RemoteScheduledPost post){
    if(demo){UiNotice.Show(this,"Live source links are disabled in demonstration mode.","Demonstration mode");return;}
    if(!Videos.Any()){UiNotice.Show(this,"Import the exact source video into your library first. M&M will not guess a source from its title.","Add the original source first");return;}
    var w=Dialog("Link the exact source video",800,650);var outer=new Grid{Margin=new(20)};
    outer.RowDefinitions.Add(new(){Height=GridLength.Auto});outer.RowDefinitions.Add(new(){Height=GridLength.Auto});outer.RowDefinitions.Add(new());outer.RowDefinitions.Add(new(){Height=GridLength.Auto});
    w.Content=outer;
    outer.Children.Add(Stack(Text("Link source video",16,Ink,true),Text(post.Title,14,Ink,true),Text("Choose the exact file uploaded for this YouTube video. This creates a local playback link; it does not change the YouTube upload or your source file. No file is selected automatically.",13,Muted,false)));
    var query=Input("");query.ToolTip="Search your local library";query.Margin=new(0,15,0,12);Grid.SetRow(query,1);outer.Children.Add(query);
    var list=new ListBox{BorderBrush=Hex("#DDE4ED"),BorderThickness=new(1)};Grid.SetRow(list,2);outer.Children.Add(list);
    // Rebuilds the list on each keystroke with a case-insensitive substring match over title plus
    // filename; an empty query lists every video. Videos that need review are listed but marked.
    Action fill=()=>{list.Items.Clear();foreach(var video in Videos.Where(v=>(DisplayTitle(v)+" "+SourceFilename(v)).IndexOf(query.Text,StringComparison.OrdinalIgnoreCase)>=0)){
        var row=new Grid{Margin=new(8)};row.ColumnDefinitions.Add(new(){Width=new(65)});row.ColumnDefinitions.Add(new());
        row.Children.Add(Thumbnail(video,70,false,true,false,false));
        var copy=Stack(Text(DisplayTitle(video),14,Ink,true),SourceLabel(video),Text(video.NeedsReview?"Version review required":"Imported local source",AccountBodySize,video.NeedsReview?Hex("#9D651B"):Muted,false));
        copy.Margin=new(12,0,0,0);Grid.SetColumn(copy,1);row.Children.Add(copy);
        list.Items.Add(new ListBoxItem{Content=row,Tag=video,Padding=new(0),HorizontalContentAlignment=HorizontalAlignment.Stretch});
    }};
    query.TextChanged+= (_,_)=>fill();fill();
    var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,16,0,0)};
    // Each item's Tag holds its Video. The button stays disabled until something is selected, and
    // because a refill clears the selection, it disables the button again.
    var link=Button("Link selected source",()=>{if(list.SelectedItem is ListBoxItem item)LinkSelectedSource(w,post,(Video)item.Tag);},true,false);
    link.IsEnabled=false;list.SelectionChanged+=(_,_)=>link.IsEnabled=list.SelectedItem!=null;
    actions.Children.Add(link);
    actions.Children.Add(Button("Cancel",w.Close,false,false));Grid.SetRow(actions,3);outer.Children.Add(actions);
    // Closes the active preview when the dialog closes.
    w.Closed+=(_,_)=>CloseActivePreview();w.ShowDialog();
}
}
