/*
 * Builds the tile for an imported remote post, and binds a remote post to a local video.
 * RemoteMediaThumbnail returns a Border whose Loaded, hover, click and Unloaded handlers share
 * closure state. That state is a request counter that each Loaded run captures and Unloaded bumps,
 * the prepared native preview session, the linked local video and the hover flag, all of which are
 * handed to UpdateNativePreview. BindRemoteSource runs after a local video is picked. The evidence
 * matcher must pick that same video before the upload-status link, the linkup write and the page
 * refresh run, in that order. Any failed step shows a recovery message and stops.
 */
namespace SolleRia;
using Native=NativeMediaPreview;
using MediaKey = MediaPreviewKey;
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Text;using System.Threading.Tasks;
using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;using System.Windows.Media;using System.Windows.Threading;
public partial class MainWindow:Window{
Border RemoteMediaThumbnail(RemoteScheduledPost post,double height){
    // viewWorkspace remembers which workspace was on screen when the tile was built, so later
    // callbacks re-render only if it is still shown; a post without a workspace id falls back to
    // the current one.
    var viewWorkspace=Wid;var workspace=string.IsNullOrWhiteSpace(post.WorkspaceId)?Wid:post.WorkspaceId;
    var poster=new Border{Background=Hex("#111925"),Child=UiIcons.Create("play",14,Hex("#8F9DB2"))};
    var host=new Grid();host.Children.Add(poster);
    var frame=new Border{Height=height,Child=host,ClipToBounds=true,Background=Hex("#111925"),ToolTip="YouTube thumbnail · link the exact local source for hover playback"};
    // Closure state shared by every handler below: preview is the session handed back by
    // MediaPreview.Start, linked is the resolved local source, and request is the generation
    // counter that async continuations compare against.
    Native.Session? preview=null;Video? linked=null;bool hovered=false;int request=0;
    // Starts as a no-op, so Unloaded can call it even when no preview was ever started.
    Action stop=()=>{};
    // && binds tighter than ||, so the image is skipped when the frame is not loaded, or when it
    // has an explicit width of 36 or less; an unset Width is NaN, fails both comparisons, and lets
    // the image through.
    Action<System.Windows.Media.Imaging.BitmapSource> showImage=image=>{if(!frame.IsLoaded || frame.Width>0 && frame.Width<=36)return;host.Children.Clear();host.Children.Add(new System.Windows.Controls.Image{Source=image,Stretch=Stretch.UniformToFill});poster.Visibility=Visibility.Collapsed;};
    Action reset=()=>{host.Children.Clear();poster.Visibility=Visibility.Visible;};
    frame.Loaded+=async(_,_)=>{
        // Each load takes a new generation number; Unloaded also increments request, so a
        // continuation that resumes after unload or reload finds request != generation and does
        // not touch the tile.
        var generation=++request;
        bool isVisual=SourceMetadata.IsVisual(post.SourceFileName);
        // Posts whose provenance is "app-job" take their cover from the Facebook Graph helper;
        // every other post uses the general thumbnail cache. Both return a local path, or null
        // when nothing is available.
        var thumbnailPath=post.Provenance=="app-job"
            ? await MetaThumbnails.EnsureFacebookGraphCoverAsync(workspace,post.AccountId,post.RemoteId,post.ThumbnailUrl)
            : await MetaThumbnails.EnsureAsync(workspace,post.AccountId,post.RemoteId,post.ThumbnailUrl);
        if(thumbnailPath!=null)
            try{var image=new System.Windows.Media.Imaging.BitmapImage();image.BeginInit();image.UriSource=new(thumbnailPath,UriKind.Absolute);
                // OnLoad reads the whole file at EndInit, so the file is not held open afterwards;
                // decoding at 360 px wide bounds memory, and Freeze makes the bitmap read-only and
                // usable from any thread.
                image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;image.DecodePixelWidth=360;image.EndInit();image.Freeze();
                // A decode failure is swallowed and leaves the poster icon; the image is shown
                // only for visual sources and only if no newer load has started.
                if(isVisual && request==generation)showImage(image);}catch{}
        // No thumbnail, or a non-visual source that already has a preview session, returns the
        // tile to the bare poster.
        if(thumbnailPath==null || (preview!=null && !isVisual))reset();
        else if(isVisual){
            // Start hands back the stop action that Unloaded and the hover updates use, and
            // reports the prepared session through the callback that fills preview.
            stop=MediaPreview.Start(frame,host,poster,()=>null,null,prepared=>preview=prepared,thumbnailPath);
            if(!post.HasVerifiedLinkup && isVisual){
                var resolved=await ResolveRemoteSource(post);
                // Do not attach or play after the page has been replaced.
                if(frame.IsLoaded && generation==request)linked=resolved;
                // Re-evaluates playback with the newly resolved source, so a cursor that is
                // already over the tile can start playing without another MouseEnter.
                UpdateNativePreview(stop,linked,poster,hovered,frame,host,preview);
            }
        }
        if(thumbnailPath==null){
            // Without a local thumbnail, falls back to a fetched YouTube thumbnail, which
            // showImage still skips if the frame has been unloaded.
            var remote=await YouTubeThumbnail(workspace,post);
            if(remote!=null)showImage(remote);
        }
    };
    frame.MouseEnter+=(_,_)=>{hovered=true;UpdateNativePreview(stop,linked,poster,hovered,frame,host,preview);};
    frame.MouseLeave+=(_,_)=>{hovered=false;UpdateNativePreview(stop,linked,poster,hovered,frame,host,preview);};
    // Limits receipt recovery to the first click on this tile; later clicks go straight to the
    // recovery dialog.
    bool checkedUploadReceipt=false;
    frame.PreviewMouseLeftButtonDown+=async(_,e)=>{
        // A YouTube app-job post without a linked source takes over the click, so the default
        // handling never sees it.
        if(linked==null && post.Platform=="YouTube" && post.Provenance=="app-job"){e.Handled=true;
            if(!checkedUploadReceipt){checkedUploadReceipt=true;if(await Db.RecoverUploadReceipt(frame,post)!=null){SetStatus("M&M upload receipt linked");if(Wid==viewWorkspace)Render();return;}}
            UserRecovery.Show(frame,"M&M could not read this upload's exact local receipt. Nothing was guessed. Reset the app-private receipt or restore its complete backup.",
                () => { Db.ResetAppJournalDatabase(); SetStatus("Upload receipts reset; nothing on YouTube changed");
                    if(Wid==viewWorkspace)Load(); });
            return;}
        // Only verified YouTube links get the unlink popup; every other post returns here and
        // leaves the event unhandled.
        if(!post.HasVerifiedLinkup || post.Platform!="YouTube")return;e.Handled=true;
        var unlink=Button("Remove source link",()=>{
            // DatabaseLoadError is cleared first, so a value seen after the unlink call can only
            // come from that call.
            var app=((App)Application.Current);app.DatabaseLoadError=null;var ok=app.Database.UnlinkYouTubePost(post.AccountId,post.RemoteId);
            if(app.DatabaseLoadError!=null)UserRecovery.Show(frame,
                "Legacy high-level links are legacy metadata and were not changed. The app cannot safely edit this exact YouTube job identity; close it (or this view) and remove only this native-observation-only link externally before the journal is installed.",
                Close,"Reopen library",() => { app.OpenStoredVideo(); Close(); });
            else if(ok && Wid==viewWorkspace){SetStatus("YouTube source link removed");Render();}
        },true,false);
        var p=new StackPanel();p.Children.Add(Text(post.Title,13,Ink,true));p.Children.Add(unlink);
        // The popup opens at the mouse position, and StaysOpen=false closes it on any click
        // outside.
        var popup=new Popup{PlacementTarget=frame,Placement=PlacementMode.Mouse,StaysOpen=false,Child=new Border{Background=Hex("#F8FAFD"),BorderBrush=Hex("#68758B"),BorderThickness=new(1),Padding=new(9),Child=p}};
        popup.IsOpen=true;
    };
    // preview is copied to a local and set to null before the await, so any handler that runs
    // meanwhile sees no session while the old one is closed.
    frame.Unloaded+=async(_,_)=>{++request;hovered=false;var current=preview;preview=null;linked=null;stop();host.Children.Clear();poster.Visibility=Visibility.Visible;if(current!=null)await current.CloseAsync();};
    return frame;
}
async void BindRemoteSource(RemoteScheduledPost post,Video video,Window dialog){
    var viewWorkspace=Wid;
    var app=((App)System.Windows.Application.Current);
    DialogResult? result;
    // The matcher runs on the thread pool and must land on exactly the video the user picked; a
    // null result or any other id stops here.
    var preview=await Task.Run(()=>new OwnYouTubeLinkEvidenceMatcher(app.Database).Find(post));
    // Only the exact hash-verified source can be linked.
    if(preview==null || preview.Id!=video.Id){UserRecovery.Show(dialog,"M&M did not link a source. The receipt, remote video ID, account, workspace, YouTube title, and queued-video evidence must all match one local video, or the observed publish time must strictly identify one imported upload.");return;}
    try{result=await YouTubeUploadStatus.LinkSourceAsync(dialog,InstalledLibraryFolder,App.ImportedUploadStatusFile,post.ScheduledUtc,
        new YouTubeOwnVideoPost(post.WorkspaceId,post.AccountId,post.VideoTitle,post.RemoteId,"",-1,post.ScheduledTimeText));
        // If the dialog closed while the link call was pending, nothing further is done.
        if(!dialog.IsLoaded)return;
    }catch{result=null;}if(result==null)return;
    if(result.Failed){UserRecovery.Show(dialog,"A changed or already-created YouTube post is not touched on a failed reread. M&M will retry the source link safely when connected.");return;}
    var linked=result.LinkedVideo;if(linked==null){UserRecovery.Show(dialog,"A unique active source match was not found in the replacement local list. No arbitrary source was chosen."); return;}
    var remote=Native.RemoteMaster(post,null);
    // The persistence call returns a tri-state: true means a new linkup was saved, false means the
    // source is already linked elsewhere, and any other value means the save failed.
    var linkupAdded=await Task.Run(()=>Database.PersistRemoteLinkupIfAbsent(Db.Portable,linked,remote,App.ImportedUploadStatusFile,post.ObservedUtc));
    if(linkupAdded==false){UserRecovery.Show(dialog,"That exact source is already linked to a different remote video. No duplicate or move was attempted.");return;}
    if(linkupAdded!=true){UserRecovery.Show(dialog,"M&M could not save this exact match, so nothing was changed.");return;}
    // After the awaits, the dialog is closed and the page refreshed only if the user is still in
    // the workspace where the bind started.
    if(Wid!=viewWorkspace)return;
    dialog.DialogResult=true;dialog.Close();
    SetStatus("YouTube source linked locally");
    Render();MakeCurrentWorkspaceTheme();ShowRemoteScheduleDetails(post);
    await RefreshTileLibraryAsync();
}
}
