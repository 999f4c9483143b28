/*
 * Applies a thumbnail to an uploaded YouTube video. It prefers a local file, or a file recovered
 * through the request's credential. When no file is found and an auto-thumbnail status is set, it
 * runs a browser extraction on a dedicated STA thread, and the calling thread blocks until that
 * work finishes and rethrows any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinVisibility = System.Windows.Visibility;

namespace SolleRia
{
    public partial class MainWindow
    {
        async Task ApplyYouTubeThumbnail(YouTubeUploadRequest request,string remote)
        {
            string local=request.ThumbnailLocalPath;string credential=request.ThumbnailCredential;
            // The credential is consulted only when no local path was given. The lookup is given
            // the remote path's directory, and a null result falls through to the auto-thumbnail
            // branch.
            if(local==null&&!string.IsNullOrWhiteSpace(credential))
            {
                var verified=await YouTubeThumbnailClient.VerifyLocalAsync(credential,Path.GetDirectoryName(remote));
                local=verified;
            }
            if(local!=null)
            {
                UploadScreen("YouTube thumbnail","Setting your uploaded thumbnail...");
                // The finally block removes the creator copy under ThumbnailStaleRoot even when
                // setting the thumbnail throws, and it swallows errors from that removal. The
                // return means the auto branch never runs once a local file was used.
                try{await YouTubeApi.SetThumbnailAsync(remote,local);}
                finally{if(!string.IsNullOrWhiteSpace(request.ThumbnailStaleRoot)&&Directory.Exists(request.ThumbnailStaleRoot))try{YouTubeThumbnailClient.RemoveCreatorCopy(Path.Combine(request.ThumbnailStaleRoot,Path.GetFileName(local??"thumbnail.png")));}catch{}}
                return;
            }
            if(!string.IsNullOrWhiteSpace(request.AutoThumbnailStatus))
            {
                // The event and the captured failure carry completion and any exception from the
                // worker thread back to this thread.
                var thread=new ManualResetEvent(false);Exception failure=null;
                // The callback needs a profile keyed "studio.youtube.com". A null dictionary, a
                // missing key or a null entry throws, and that exception is stored in failure.
                var sta=new Thread(delegate(){try{BrowserUpload.Extract(new[]{new AuthStep("https://studio.youtube.com/","Midnight sets the creator copy of the video’s first frame as the YouTube thumbnail.")},delegate(Dictionary<string,AuthProfileResult> profiles,string workDirectory){AuthProfileResult target;if(profiles==null||!profiles.TryGetValue("studio.youtube.com",out target)||target==null)throw new InvalidOperationException("MM could not prepare the creator thumbnail.");YouTubeThumbnailClient.EnableAuto(target,remote,request.AutoThumbnailStatus);},ProcessingWindow.Current);}catch(Exception error){failure=error;}finally{thread.Set();}});
                // The thread is set to STA before Start, and WaitOne blocks until the finally
                // block signals. A stored exception is then rethrown on this thread.
                sta.SetApartmentState(ApartmentState.STA);sta.Start();thread.WaitOne();if(failure!=null)throw failure;
            }
        }

    }
}
