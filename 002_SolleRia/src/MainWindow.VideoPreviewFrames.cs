/*
 * Builds the thumbnail tiles for scheduled remote posts and for local videos, and links a remote
 * post to a local video. Each tile is a bordered grid holding a poster layer and, once available,
 * a media preview that plays on hover and pauses when the pointer leaves. Shared fields tie the
 * pieces together: busy guards linking, activePreview marks the preview that is playing, and Wid
 * is compared against a value captured at build time so handlers that finish after a workspace
 * switch do nothing. LinkSelectedSource binds on a background thread and then calls Render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolleRia {
 public partial class MainWindow : Window {
  async void LinkSelectedSource(Window dialog, RemoteScheduledPost post, Video video) {
   // A second link request while one is running returns at once; busy and the disabled workspace
   // picker are restored only in finally, whatever the outcome.
   if(busy) return;
   // Serializing and then deserializing state gives Bind a detached copy instead of the live
   // object; the 16777216-character limit applies to both steps.
   var snapshot=new JavaScriptSerializer{MaxJsonLength=16777216}.Deserialize<AppState>(new JavaScriptSerializer{MaxJsonLength=16777216}.Serialize(state));
   string workspace=Wid;
   busy=true;workspacePicker.IsEnabled=false;
   try {
    await Task.Run(() => RemoteSourceLinks.Bind(snapshot,workspace,post.ChannelId,post.RemoteId,video.Id));
    // The user may have closed the dialog during the await, so it is closed only if still visible.
    if(dialog.IsVisible) dialog.Close();
    Render();
    Notify("Linked exact source for local hover playback. YouTube and source files are unchanged.");
   } catch(Exception ex) {
    // On failure the dialog stays open and the message is shown over it.
    UiNotice.Show(dialog,ex.Message,"Source link needs attention");
   } finally {
    busy=false;workspacePicker.IsEnabled=true;
   }
  }
  Border ScheduledFrame(string workspace,RemoteScheduledPost post,double size){
   var poster=new Border{Height=size,Background=Theme.EditorCanvas,ClipToBounds=true,CornerRadius=new CornerRadius(2)};
   var host=new Grid();host.Children.Add(poster);
   // Size 180 gives a 176-wide tile with a 12 right margin; any other size gives a 72-wide tile
   // with an 8 bottom margin.
   var frame=new Border{Width=size==180?176:72,Height=size,Margin=new Thickness(0,0,size==180?12:0,size==180?0:8),Background=poster.Background,BorderBrush=Theme.BorderStrong,BorderThickness=new Thickness(1),ClipToBounds=true,Cursor=Cursors.Arrow,ToolTip="Official thumbnail · scheduled upload · select to link local source",Child=host};
   string viewWorkspace=Wid;
   PreviewState preview=null;Video linked=null;
   // request is raised by every enter, leave and unload; an awaited hover result is applied only
   // if its captured number still equals request. checkedUploadReceipt makes only the first hover
   // pass true to ResolveRemoteSource.
   bool hovered=false,checkedUploadReceipt=false;int request=0;
   Action<BitmapSource> showImage=image=>{
    if(image==null)return;
    poster.Visibility=Visibility.Visible;
    poster.Child=new Image{Source=image,Stretch=Stretch.UniformToFill};
   };
   // Drops the link and any preview, then shows the play icon again.
   Action reset=delegate{
    linked=null;
    if(preview!=null){
     if(activePreview==preview) CloseActivePreview();
     else {preview.Media.Close();preview.Media.Source=null;}
     host.Children.Remove(preview.Media);
     preview=null;
    }
    poster.Visibility=Visibility.Visible;
    poster.Child=UiIcons.Create("play",14d,Hex("#8F9DB2"));
   };
   // Paint the official artwork first; link the local file and verify its fingerprint before replacing it with motion.
   frame.Loaded+=async delegate{
    var thumb=YouTubeThumbnail(workspace,post);
    var source=ResolveRemoteSource(post,false);
    // If the thumbnail finishes first it is shown while the source is still resolving; if the
    // source wins, the thumbnail is used only when no source resolves.
    var first=await Task.WhenAny(thumb,source);
    if(first==thumb){
     var image=await thumb;
     if(frame.IsLoaded && viewWorkspace==Wid) showImage(image);
    }
    var resolved=await source;
    if(!frame.IsLoaded||viewWorkspace!=Wid)return;
    if(resolved!=null){
     linked=resolved;
     ApplyFrame(poster,resolved,false);
     frame.ToolTip="Linked source · hover to play with sound · leave to pause · click to open full video";
    } else showImage(await thumb);
   };
   frame.MouseEnter+=async delegate{
    hovered=true;
    var current=++request;
    var source=await ResolveRemoteSource(post,!checkedUploadReceipt);
    checkedUploadReceipt=true;
    // Example: enter sets request to 1, then a leave sets it to 2 before resolution, so current 1
    // no longer matches and the result is discarded.
    if(!hovered||current!=request||!frame.IsLoaded||viewWorkspace!=Wid)return;
    if(source==null){
     reset();
     showImage(await YouTubeThumbnail(workspace,post));
     frame.ToolTip="Official thumbnail if available · link the exact local source for hover playback";
     return;
    }
    linked=source;
    // The preview is reused while the path is unchanged; otherwise the old media is detached and
    // closed before a new one is created.
    if(preview==null||preview.Path!=source.Path){
     if(preview!=null){
      if(activePreview==preview) CloseActivePreview();
      host.Children.Remove(preview.Media);
      preview.Media.Close();
     }
     preview=CreatePreview(host,poster,source.Path);
    }
    frame.ToolTip="Verified linked source · hover plays with sound · leave pauses";
    StartPreview(preview);
   };
   frame.MouseLeave+=delegate{
    hovered=false;request++;
    if(preview!=null) PausePreview(preview);
   };
   frame.PreviewMouseLeftButtonUp+=async delegate(object sender,MouseButtonEventArgs e){
    // Clicks on an unlinked tile are not handled. A linked tile resolves its source again before
    // opening it.
    if(linked==null)return;
    e.Handled=true;
    var source=await ResolveRemoteSource(post,false);
    if(viewWorkspace!=Wid||!frame.IsLoaded)return;
    if(source==null){
     reset();
     showImage(await YouTubeThumbnail(workspace,post));
     UiNotice.Show(this,"The linked source no longer matches its imported version. Relink the correct source before playback.","Source needs attention");
     return;
    }
    Guard(delegate{OpenFile(source.Path);});
   };
   frame.Unloaded+=delegate{
    hovered=false;request++;
    if(preview!=null){
     // The active preview is closed through CloseActivePreview rather than directly.
     if(activePreview==preview){CloseActivePreview();return;}
     preview.Media.Close();preview.Media.Source=null;
    }
   };
   return frame;
  }
  /// <summary>
  /// dim lowers opacity to .62, calendarFallback adds keyboard-focus playback, and retainedReceipt
  /// lets videos removed from the library still play.
  /// </summary>
  Border Frame(Video video,double size,bool dim,bool calendarFallback=false,bool verifyOnHover=true,bool retainedReceipt=false){
   var poster=new Border{Height=size,Background=Theme.EditorCanvas,ClipToBounds=true,CornerRadius=new CornerRadius(2)};
   ApplyFrame(poster,video,false);
   var host=new Grid();host.Children.Add(poster);
   var preview=CreatePreview(host,poster,video.Path);
   int hoverRequest=0;
   var border=new Border{Width=size==180?176:72,Height=size,Margin=new Thickness(0,0,size==180?12:0,size==180?0:8),Background=poster.Background,BorderBrush=Theme.BorderStrong,BorderThickness=new Thickness(1),ClipToBounds=true,Cursor=Cursors.Arrow,Child=host,Opacity=dim?.62:.9};
   Func<Task> play=async delegate {
    if(verifyOnHover){
     hoverRequest++;var request=hoverRequest;
     // The hash check runs off the UI thread. A leave or unload during the check changes
     // hoverRequest, so the result is ignored.
     bool current=await Task.Run(() => CurrentSourceMatches(video,video.Hash));
     if(request!=hoverRequest||!border.IsLoaded)return;
     if(!current||video.NeedsReview||(video.RemovedFromLibrary&&!retainedReceipt)){
      PausePreview(preview);PreviewMessage(poster,"Source needs review");border.ToolTip="Source file needs review";return;}
     border.ToolTip="Hover to play · move away to pause";
    }
    StartPreview(preview);
   };
   border.MouseEnter+= async delegate {await play();};
   // In calendar mode a tile that keeps keyboard focus goes on playing after the pointer leaves;
   // losing focus likewise does not pause it while the pointer is over it.
   border.MouseLeave+=delegate {if(calendarFallback&&border.IsKeyboardFocusWithin)return;hoverRequest++;PausePreview(preview);};
   if(calendarFallback){
    border.Focusable=true;
    border.GotKeyboardFocus+=async delegate{await play();};
    border.LostKeyboardFocus+=delegate{if(calendarFallback&&border.IsMouseOver)return;hoverRequest++;PausePreview(preview);};
   }
   // Unlike scheduled tiles, the file is opened directly without checking its hash again.
   border.PreviewMouseLeftButtonUp+= delegate(object sender,MouseButtonEventArgs e){
    e.Handled=true;Guard(delegate{OpenFile(video.Path);});};
   border.Unloaded+=delegate{
    // Raising the counter stops a check that is still in flight from starting playback after
    // unload.
    hoverRequest++;
    if(activePreview==preview){CloseActivePreview();return;}
    preview.Media.Close();preview.Media.Source=null;
   };
   return border;
  }
 }
}
