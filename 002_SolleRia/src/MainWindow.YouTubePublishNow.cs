/*
 * Publishes an already scheduled YouTube video immediately, or at a chosen time through a shared
 * dialog routine. The immediate path asks for confirmation and sends a schedule change one second
 * before the expected time. If YouTube verifies it, matching local posts are marked posted, then
 * the workspace is resynced and the result is shown. The busy flag and the disabled workspace
 * picker block other operations until Render runs in finally.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private async Task PublishYouTubeNowAsync(Video source, RemoteVideo scheduled)
        {
            // Returns silently while busy, in demo mode, or when the video belongs to a different
            // workspace than the current one.
            if (busy || demo || source.WorkspaceId != Wid) return;
            // The workspace id is captured so the steps after each await use the same workspace.
            string workspace=Wid;
            // The operation id combines the video id with the expected publish ticks, so a retry
            // for the same slot reuses the id. Value throws if no publish time is set.
            var change=new YouTubeScheduleChange{OperationId="publish-now-"+scheduled.Id+"-"+scheduled.PublishAtUtc.Value.Ticks,WorkspaceId=workspace,ChannelId=scheduled.ChannelId,VideoId=scheduled.Id,ExpectedPublishAtUtc=scheduled.PublishAtUtc.Value,NewPublishAtUtc=scheduled.PublishAtUtc.Value.AddSeconds(-1),PublishNow=true};
            if (UiNotice.Show(this, "Publish this existing scheduled video now?\n\n"+DisplayTitle(source)+"\nYouTube · "+ConnectedIdentity().DisplayName+"\n\nThe existing upload becomes public now. No duplicate is uploaded. Other platforms are unchanged.", "Post now on YouTube", MessageBoxButton.YesNo, MessageBoxImage.None, "Publish now")!=MessageBoxResult.Yes) return;
            busy=true; workspacePicker.IsEnabled=false; Notify("Publishing existing YouTube video…");
            try
            {
                var r=await AccountConnections.ApplyYouTubeScheduleChangeAsync(change, CancellationToken.None);
                if (r.Verified)
                {
                    // Every local post in this workspace that points at the same remote video is
                    // updated.
                    foreach (var x in state.Posts.Where(i=>i.WorkspaceId==workspace&&i.RemoteId==scheduled.Id))
                    {
                        // Uses the observed time, or now if none is reported, converted to each
                        // post's own time zone.
                        x.Status="Posted"; x.Verified=true; x.LocalTime=TimeZoneInfo.ConvertTimeFromUtc(r.ObservedUtc ?? DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(x.TimeZoneId)).ToString("yyyy-MM-dd HH:mm"); x.Error=null;
                    }
                    Save();
                }
                // A failed sync is ignored so the result message still appears.
                try{await AccountConnections.SyncYouTubeAsync(workspace, CancellationToken.None);}catch{}
                UiNotice.Show(this, r.Message+"\n\nYouTube video: "+scheduled.Id, r.Verified?"Published on YouTube":"YouTube needs attention");
            }
            catch (Exception e) { PublishingAttention(this, "YouTube", "YouTube needs attention", e.Message); }
            finally { busy=false; workspacePicker.IsEnabled=true; Render(); }
        }

        /// <summary>
        /// This is async void, so exceptions must be caught here because no caller can observe
        /// them.
        /// </summary>
        private async void PublishYouTubeAtTimeAsync(Video video, RemoteVideo original, DateTime target)
        {
            try { await PublishYouTubeDialogCore(video,original,target,false,false); }
            catch (Exception e) { PublishingAttention(this,"YouTube","YouTube needs attention",e.Message); }
        }
    }
}
