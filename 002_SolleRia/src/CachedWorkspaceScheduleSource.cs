/*
 * Answers schedule, YouTube, app-job and TikTok history queries from locally cached connection
 * data, mostly by passing calls to static stores. For TikTok it builds a connection client over
 * the cached "tiktok-connections" directory, reads the identity and the cached published snapshot,
 * and turns them into calendar history. When that history is non-empty it records the items as
 * calendar receipts in the inbox coverage cache before returning them. The Meta identity feeds
 * both MetaIdentity callers and AppJobs, which pass it to the app-managed schedule reader together
 * with the stored TikTok account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace SolleRia
{
    internal sealed class CachedWorkspaceScheduleSource:IWorkspaceScheduleSource,IWorkspaceYouTubeSnapshotSource,IWorkspaceAppJobSource,IWorkspaceTikTokHistorySource
    {
        public List<WorkspaceScheduleItem> TikTokHistory(string workspace)
        {
            var config=new TikTokConnectionConfig{BrokerOrigin=TikTokConnectionSettings.Load(workspace)};
            var client=new TikTokConnectionClient(config,Path.Combine(Store.DataDirectory,"tiktok-connections"),new MetaBrokerHttpTransport(),url=>false);
            var identity=client.GetIdentity(workspace);
            var history=CalendarPublishedHistory.TikTok(workspace,identity,client.GetCachedPublished(workspace),DateTime.UtcNow);
            // Taking the account from the first item is enough, because
            // CalendarPublishedHistory.TikTok gives every item the same lowercased verified
            // username.
            if(history.Count!=0)new InboxCoverageCacheReader(Store.DataDirectory).ApplyCalendarReceipts(workspace,history,"TikTok",history[0].AccountId,identity.OpenId);
            return history;
        }
        public YouTubeReadSnapshot YouTubeSnapshot(string workspace){return AccountConnections.GetCachedYouTubeSnapshot(workspace);}
        public bool YouTubeComplete(string workspace){return AccountConnections.IsYouTubeCacheComplete(workspace);}
        public AccountIdentity YouTubeIdentity(string workspace){return AccountConnections.GetIdentity(workspace,"YouTube");}
        public List<RemoteScheduledPost> YouTubeSchedule(string workspace,string zone){return AccountConnections.GetCachedYouTubeSchedule(workspace,zone);}
        public MetaReadIdentity MetaIdentity(string workspace)
        {
            var config=MetaConnectionSettings.LoadConfig(workspace);
            // A null config yields a null identity, so AppJobs then reads app-managed schedules
            // without a Meta identity.
            if(config==null)return null;return new MetaConnectionClient(config,Path.Combine(Store.DataDirectory,"meta-connections"),new MetaBrokerHttpTransport(),url=>false).GetIdentity(workspace);
        }
        public List<WorkspaceScheduleItem> AppJobs(string workspace)
        {
            return AppManagedSchedules.Read(workspace,MetaIdentity(workspace),AppManagedSchedules.TikTokAccount(workspace));
        }
        public MetaReadSnapshot MetaSnapshot(string workspace){return MetaConnectionSettings.LoadSnapshot(workspace);}
        /// <summary>
        /// Each cached observation batch for the platform is reconciled separately, and the batch
        /// order is kept.
        /// </summary>
        public List<NativeScheduleBatch> NativeBatches(string workspace,string platform){return NativeScheduleObservations.LoadAll(workspace,platform).Select(batch=>NativeScheduleReconciliation.FromCache(batch,workspace)).ToList();}
    }
}
