/*
 * Finds posts that were submitted to YouTube, Facebook, Instagram and TikTok but not yet linked
 * locally, by reading each platform's published state and passing every match to RememberPostLink.
 * It also gathers posting-time windows for a set of names. Recovery runs at most once per 30
 * seconds per workspace. Each platform has its own try block, so a failure in one does not stop
 * the rest. Instagram and TikTok jobs are matched only when they name the same account identity
 * that the platform read reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns void, so callers cannot await it or see its errors; each platform section
        /// catches and drops its own exceptions instead.
        /// </summary>
        private async void RecoverSubmittedPublishingPostsAsync(string workspace)
        {
            if(demo) return;
            DateTime now=DateTime.UtcNow;
            DateTime lastCheck;
            // Throttle: if the last check ran at 12:00:00, a call at 12:00:20 returns at once,
            // while a call at 12:00:31 goes ahead.
            if(linkChecks.TryGetValue(workspace,out lastCheck) && now-lastCheck<TimeSpan.FromSeconds(30)) return;
            // The timestamp is recorded before any await, so a second call made during the awaits
            // below is also throttled, and a run that fails still counts as a check.
            linkChecks[workspace]=now;
            try
            {
            // Only the workspace equal to Wid verifies YouTube uploads; every other workspace gets
            // an empty list.
            List<YouTubeUploadResult> youTube=workspace==Wid?await VerifyYouTubeUploadsAsync():new List<YouTubeUploadResult>();
            foreach(YouTubeUploadResult r in youTube)
                RememberPostLink(workspace,"YouTube",r.ChannelId,r.SourceHash,r.RemoteId,null,DisplayTitle(state.Videos.FirstOrDefault(v=>v.Hash==r.SourceHash)),YouTubeReceiptLabel(r));
            }
            catch(Exception) { }
            try
            {
            List<MetaPublishingJob> facebook=await System.Threading.Tasks.Task.Run(()=>SubmittedFacebookJobs(workspace));
            foreach(MetaPublishingJob j in facebook) RememberPostLink(workspace,"Facebook",j.PageId,j.SourceHash,j.VideoId,null,j.Title,j.PublishNow?"Published":"Scheduled");
            }
            catch(Exception) { }
            try
            {
            List<InstagramLocalJob> instagram=await System.Threading.Tasks.Task.Run(()=>InstagramJobs().Read(workspace).Where(j=>j.Status=="NeedsVerification").ToList());
            // Replaces this workspace's attention list with the jobs that still lack a RemoteId,
            // then redraws the overlay so it shows them.
            instagramAttention[workspace]=instagram.Where(j=>string.IsNullOrWhiteSpace(j.RemoteId)).ToList(); DrawUploadOverlay();
            List<InstagramLocalJob> needsLink=instagram.Where(InstagramLocalJobRepository.AwaitsBrowserReceipt).ToList();
            if(needsLink.Count>0)
            {
                // A Reconnect on another page must not reclassify Instagram's separately
                // valid reel. Require the same visible account named by the queued job.
                MetaBrokerConfig metaConfig=MetaConnectionSettings.LoadConfig(workspace)??ProductConnections.Bundled.Meta;
                MetaConnectionClient meta=new MetaConnectionClient(metaConfig,Path.Combine(Store.DataDirectory,"meta-connections"),new MetaBrokerHttpTransport(),u=>false);
                MetaReadSnapshot feed=await meta.ReadAsync(workspace, CancellationToken.None);
                if(feed!=null && feed.Identity!=null && feed.InstagramPublished!=null && feed.InstagramPublished.Items!=null)
                {
                    bool changed=false;
                    foreach(InstagramLocalJob j in needsLink.Where(v=>v.Request.InstagramId==feed.Identity.InstagramId))
                    {
                        // A match must be a video with exactly the same caption, published within
                        // 15 minutes either side of the browser share time. If either time is null
                        // the difference is null, the comparison is false, and the post does not
                        // match.
                        MetaObservedPost railway=feed.InstagramPublished.Items.FirstOrDefault(f=>f.IsVideo && f.Caption==j.Request.Caption && (f.PublishedUtc-j.BrowserShareUtc)?.Duration()<=TimeSpan.FromMinutes(15));
                        if(railway!=null)
                        {
                            changed=true;
                            RememberPostLink(workspace,"Instagram",railway.AccountId,j.Request.Source.Hash,railway.Id,railway.Permalink,DisplayTitle(j.Request.Source),"Published");
                        }
                    }
                    // The saved snapshot is overwritten only when there is none or it is older
                    // than this read; the schedule is refreshed only when some link was
                    // remembered.
                    if(changed){MetaReadSnapshot c=MetaConnectionSettings.LoadSnapshot(workspace); if(c==null||c.ObservedUtc<feed.ObservedUtc) meta.SaveCurrentRead(workspace,feed,null); RefreshSavedAppSchedule(workspace);}
                }
            }
            }
            catch(Exception) { }
            try
            {
            // Reconcile a Direct Post that TikTok accepted but the app did not remember.
            List<TikTokLocalJob> tikTok=await System.Threading.Tasks.Task.Run(()=>PendingTikTokJobs(workspace));
            if(tikTok.Count>0)
            {
                // The broker origin comes from the TikTok settings saved for this workspace.
                TikTokConnectionConfig tikTokConfig=new TikTokConnectionConfig{BrokerOrigin=TikTokConnectionSettings.Load(workspace)};
                TikTokConnectionClient tikTokClient=new TikTokConnectionClient(tikTokConfig,Path.Combine(Store.DataDirectory,"tiktok-connections"),new MetaBrokerHttpTransport(),u=>false);
                TikTokPublishedSnapshot posted=await tikTokClient.ReadPublishedAsync(workspace, CancellationToken.None);
                if(posted!=null && posted.Identity!=null && posted.Videos!=null)
                {
                    // Accepts public videos published from 15 minutes before to 2 hours after
                    // submission; for example, a job submitted at 10:00 accepts 09:45 to 12:00. A
                    // null description counts as empty, and a job matching several videos
                    // remembers each of them.
                    foreach(TikTokLocalJob j in tikTok.Where(v=>v.Request.OpenId==posted.Identity.OpenId))
                    foreach(TikTokPublishedVideo v in posted.Videos.Where(v=>v.Publicity=="Public" && v.PublishedUtc>=j.SubmittedUtc.AddMinutes(-15) && v.PublishedUtc<=j.SubmittedUtc.AddHours(2) && (v.Description??"").Contains(DisplayTitle(j.Request.Source))))
                        RememberPostLink(workspace,"TikTok",j.Request.OpenId,j.Request.Source.Hash,v.Id,v.ShareUrl,DisplayTitle(j.Request.Source),"Published");
                }
            }
            } catch(Exception) { }
        }
        private List<PostingTimeWindow> ReadPostingTimeWindows(string workspace,string[] names,TimeZoneInfo zone)
        {
            List<PostingTimeWindow> windows=new List<PostingTimeWindow>();
            IEnumerable<SupporterComment> comments=new List<SupporterComment>();
            try
            {
                // If the supporter comments fail to load with one of the listed errors, the list
                // stays empty and windows are still computed without them.
                comments=SupporterStore.Load(workspace).Comments??new List<SupporterComment>();
            }
            catch(IOException){}
            catch(InvalidOperationException){}
            catch(CryptographicException){}
            catch(UnauthorizedAccessException){}
            foreach(string name in names)
            {
                // A failure for one name skips only that name. OutOfMemoryException is rethrown,
                // and null windows are left out of the result.
                try
                {
                    PostingTimeWindow window=PostingTimeInsights.Read(workspace,name,zone,DateTime.UtcNow,comments);
                    if(window!=null) windows.Add(window);
                }
                catch(Exception ex)
                {
                    if(ex is OutOfMemoryException) throw;
                }
            }
            return windows;
        }
    }
}
