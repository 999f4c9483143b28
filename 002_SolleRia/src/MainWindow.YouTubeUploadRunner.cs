/*
 * Runs one YouTube upload as a tracked background job and then acts on what YouTube reports back.
 * Upload registers an UploadActivity in activeUploads and passes a Progress callback to
 * TransferReviewedYouTube. That callback repaints the job as the transfer advances. After the
 * transfer, Upload records the post link and handles playlists, processing polls, the preview
 * link, the saved plan, the thumbnail, logging and a channel sync. TransferReviewedYouTube either
 * only verifies an existing upload, or checks any pending session and the source rules before any
 * bytes are sent. The finally block removes the job, disposes its Stop source and redraws the
 * overlay.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Web;
using System.Windows.Interop;
using System.Xml.Linq;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace SolleRia
{
 partial class MainWindow
 {
  /// <summary>
  /// Being async void, the method cannot be awaited by callers, so failures inside the try are
  /// reported through Store.Log and Notify rather than thrown.
  /// </summary>
  async void Upload(Video source,YouTubeUploadRequest request,bool duplicateReviewed=false,bool verifyOnly=false)
  {
   // An upload counts as a duplicate when workspace, channel and source hash all match. A
   // duplicate only brings the overlay back into view, so no second transfer starts.
   if(activeUploads.Any(u=>u.Workspace==request.WorkspaceId&&u.Account==request.ChannelId&&u.Hash==request.SourceHash))
   {
    uploadsMinimized=false;
    DrawUploadOverlay();
    Notify("This upload is already in progress.");
    return;
   }
   // First throws if request.WorkspaceId is not among state.Workspaces.
   UploadActivity job=new UploadActivity{Workspace=request.WorkspaceId,Account=request.ChannelId,Hash=request.SourceHash,Creator=state.Workspaces.First(w=>w.Id==request.WorkspaceId).Name,Title=request.Title,Stage="Checking channel"};
   activeUploads.Add(job);
   // Cancelling job.Stop stops the transfer, playlist step, processing polls, thumbnail step and
   // sync, because all of them share this token.
   var token=job.Stop.Token;
   try
   {
    AccountIdentity identity=AccountConnections.GetIdentity(request.WorkspaceId,"YouTube");
    job.Photo=identity==null?null:identity.AvatarUrl;
    DrawUploadOverlay();
    var snapshot=VisualStateSnapshot();
    source=CopyReviewSource(source);
    // Progress<T> posts each report to the context it was created on, so the job fields and Paint
    // are updated there.
    var progress=new Progress<YouTubeUploadProgress>(value=>
    {
     job.Stage=value.Stage;job.Uploaded=value.BytesConfirmed;job.Total=value.TotalBytes;
     if(value.Updated!=null)job.Thumbnail=LoadCachedImage(value.Updated.ThumbnailUrl,240);
     job.Paint();
    });
    var result=await TransferReviewedYouTube(snapshot,source,request,request.WorkspaceId,duplicateReviewed,verifyOnly,token,progress);
    job.Stage="Checking delivery";job.Total=0;job.Paint();
    // A result is treated as this upload only when its operation, channel and workspace match the
    // request and it carries a remote id.
    if(result.UploadComplete&&result.OperationId==request.OperationId&&result.ChannelId==request.ChannelId&&result.WorkspaceId==request.WorkspaceId&&!string.IsNullOrEmpty(result.RemoteId))
    {
     RememberPostLink(request.WorkspaceId,"YouTube",request.ChannelId,source.Hash,result.RemoteId,null,request.Title,YouTubeReceiptLabel(result));
     job.Delivered=true;
     DrawUploadOverlay();
     if(request.PlaylistIds!=null&&request.PlaylistIds.Count>0)
     {
      job.Stage="Adding to playlists";job.Paint();
      try{await AccountConnections.ApplyUploadPlaylists(request,result.RemoteId,token);}
      catch(Exception ex){Store.Log(state,"YouTube playlists need attention: "+ex.Message,request.WorkspaceId);}
     }
     if(result.Status=="Processing")
     {
      job.Stage="Processing on YouTube";job.Paint();
      // The polling waits 10 s on attempts 0 and 1, then 30 s on attempts 2 to 5, for at most 140
      // s in total. Polling stops early once the status leaves "Processing" or any
      // non-cancellation error occurs. Cancellation is rethrown to the outer handler.
      for(int attempt=0;attempt<6;attempt++)
      {
       await Task.Delay(TimeSpan.FromSeconds(attempt<2?10:30),token);
       try
       {
        var latest=await AccountConnections.VerifyYouTubeUploadAsync(request,token);
        // Only a reply for the same remote id replaces the result.
        if(latest.RemoteId==result.RemoteId)result=latest;
       }
       catch(OperationCanceledException){throw;}
       catch{break;}
       if(result.Status!="Processing")break;
      }
      // The link is recorded again so that its label reflects the latest status.
      RememberPostLink(request.WorkspaceId,"YouTube",request.ChannelId,source.Hash,result.RemoteId,null,request.Title,YouTubeReceiptLabel(result));
     }
    }
    if(!result.Verified&&result.OperationId==request.OperationId&&YouTubePreviewSource.Matches(result,source,request.WorkspaceId,request.ChannelId,result.RemoteId))
    {
     try{await Task.Run(()=>RemoteSourceLinks.LinkOriginal(snapshot,request.WorkspaceId,request.ChannelId,result.RemoteId,source.Id));}
     catch(Exception ex){Store.Log(state,"Could not link the uploaded video for preview: "+ex.Message,request.WorkspaceId);}
    }
    // Publishing now requires the status "Published" with an observed time. Scheduling requires
    // the observed time to equal PublishAtUtc exactly.
    if(result.Verified&&result.WorkspaceId==request.WorkspaceId&&result.ChannelId==request.ChannelId&&result.SourceHash==request.SourceHash&&result.SourceLength==request.SourceLength&&!string.IsNullOrWhiteSpace(result.RemoteId)
     &&(request.PublishNow?(result.Status=="Published"&&result.ObservedUtc.HasValue):(result.ObservedUtc!=null&&result.ObservedUtc.Value==request.PublishAtUtc)))
    {
     try
     {
      RemoteSourceLinks.Bind(state,request.WorkspaceId,request.ChannelId,result.RemoteId,source.Id);
      var post=state.Posts.FirstOrDefault(p=>p.RemoteId==result.RemoteId);
      // A plan is created only when no post shares this remote id. Its LocalTime is PublishAtUtc
      // converted to the workspace time zone, formatted as "yyyy-MM-dd HH:mm" with the invariant
      // culture.
      if(post==null){post=new ScheduledPost{Id=Guid.NewGuid().ToString("N"),WorkspaceId=request.WorkspaceId,VideoId=source.Id,Platform="YouTube",LocalTime=TimeZoneInfo.ConvertTimeFromUtc(request.PublishAtUtc,TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(request.WorkspaceId).TimeZoneId)).ToString("yyyy-MM-dd HH:mm",System.Globalization.CultureInfo.InvariantCulture),TimeZoneId=state.SettingsFor(request.WorkspaceId).TimeZoneId};state.Posts.Add(post);}
      // For an immediate publish, LocalTime is replaced by the time YouTube observed, shown in the
      // post's own zone.
      post.Status=request.PublishNow?"Posted":"Scheduled";if(request.PublishNow)post.LocalTime=TimeZoneInfo.ConvertTimeFromUtc(result.ObservedUtc.Value,TimeZoneInfo.FindSystemTimeZoneById(post.TimeZoneId)).ToString("yyyy-MM-dd HH:mm",System.Globalization.CultureInfo.InvariantCulture);
      post.RemoteId=result.RemoteId;post.Verified=true;post.Error=null;
      Save();
     }
     catch{Notify("YouTube confirmed the upload, but the local source link or plan could not be saved. Verify the existing upload; do not start another.");}
     // The slot is settled outside the try, so it happens even if binding or saving failed.
     if(!request.PublishNow)SettleSubmittedSlot(request.WorkspaceId,"YouTube",source.Id,request.PublishAtUtc);
    }
    if(result.UploadComplete&&!string.IsNullOrEmpty(request.ThumbnailPath)&&!string.IsNullOrEmpty(result.RemoteId)&&result.OperationId==request.OperationId)
    {
     job.Stage="Applying thumbnail";job.Paint();
     try{await AccountConnections.ApplySavedThumbnailAsync(request,result.RemoteId,token);}
     catch(Exception ex){Store.Log(state,"YouTube thumbnail needs attention: "+ex.Message,request.WorkspaceId);}
    }
    // The schedule is refreshed both before and after the sync, so local changes appear even when
    // the sync fails.
    Store.Log(state,"YouTube · "+request.Title+" · "+result.Status+". "+result.Message,request.WorkspaceId);
    Save();
    RefreshSavedAppSchedule(request.WorkspaceId);
    try{await AccountConnections.SyncYouTubeAsync(request.WorkspaceId,token);}
    catch{Store.Log(state,"Refresh YouTube to update the latest calendar data.",request.WorkspaceId);}
    RefreshSavedAppSchedule(request.WorkspaceId);
    Notify(job.Creator+" · "+request.Title+" · "+result.Status);
   }
   catch(OperationCanceledException)
   {
    // Cancellation ends the job without logging; the finally block still removes it.
    Notify(job.Creator+" · Upload stopped. Open the video's YouTube review to check its saved session.");
   }
   catch(Exception ex)
   {
    string message="YouTube upload needs attention: "+ex.Message;Store.Log(state,message,request.WorkspaceId);Notify(job.Creator+" · "+message);
   }
   finally{activeUploads.Remove(job);job.Stop.Dispose();DrawUploadOverlay();}
  }
  /// <summary>
  /// Returns YouTube's result for the request, either from verification alone or from a full
  /// upload.
  /// </summary>
  async Task<YouTubeUploadResult> TransferReviewedYouTube(AppState snapshot,Video source,YouTubeUploadRequest request,string workspace,bool duplicateReviewed,bool verifyOnly,CancellationToken token,IProgress<YouTubeUploadProgress> progress)
  {
   if(verifyOnly)return await AccountConnections.VerifyYouTubeUploadAsync(request,token);
   var prior=AccountConnections.GetPendingUpload(workspace,request.ChannelId,request.SourceHash);
   // A pending session is set aside when either guard says this request is a reviewed repost or an
   // acknowledged copy.
   if(prior!=null&&(AccountConnectionService.IsReviewedRepostOriginalGuard(request,prior)||AccountConnectionService.IsAcknowledgedCopyGuard(request,prior)))prior=null;
   // Any remaining pending session may only be resumed by the same operation in the
   // "ReadyToResume" state; otherwise it must be verified first.
   if(prior!=null&&(prior.OperationId!=request.OperationId||prior.Status!="ReadyToResume"))throw new InvalidOperationException("An existing upload must be verified before sending any more bytes. Open this video’s YouTube publishing screen.");
   if(!string.IsNullOrEmpty(request.RepostOfRemoteId))
   {
    progress.Report(new YouTubeUploadProgress{Stage="Checking channel queue"});
    await AccountConnections.SyncYouTubeAsync(workspace,token);
   }
   progress.Report(new YouTubeUploadProgress{Stage="Verifying source file"});
   // The check is told this is a resume or a reviewed duplicate, and receives the prior remote id.
   // If the check disallows the upload, the reasons are joined with newlines into the thrown
   // message.
   var check=await Task.Run(()=>CheckYouTubeUploadFor(snapshot,source,request,prior!=null||duplicateReviewed,prior==null?null:prior.RemoteId,null,true)); if(!check.Allowed) throw new InvalidOperationException(string.Join("\n",check.Reasons));
   // Advisories are always logged, but shown to the user only when workspace is the current Wid.
   if(check.Advisories.Count>0){string notice="Continuing the reviewed YouTube upload. "+string.Join(" ",check.Advisories);if(Wid==workspace)Notify(notice);Store.Log(state,notice,workspace);}
   return await Task.Run(()=>AccountConnections.UploadYouTubeVideoAsync(request,token,progress),token);
  }
 }
}
