/*
 * Defines the calendar item and view records and turns cached published-post snapshots into
 * "Published" calendar items. Both the TikTok and Meta paths reject a snapshot observed more than
 * five minutes after now and require an identity proof that matches the connected account. They
 * also skip posts whose publish time is missing, not UTC, or later than now. Every history item is
 * built by one helper, so each one is marked verified, partial and sourced from the platform API.
 * TikTok returns a filled list, while Meta yields lazily, so its checks run only when the result
 * is enumerated.
 */
using System;
using System.Collections.Generic;

namespace SolleRia
{
    public sealed class WorkspaceScheduleItem
    {
        public long? StudioViews { get; set; }
        public long? StudioLikes { get; set; }
        public long? StudioComments { get; set; }
        public string StudioClock { get; set; }
        public string PlannerPageId { get; set; }
        public string PlannerCoverUrl { get; set; }
        public string StudioCoverUrl { get; set; }
        public string StudioOriginalFileName { get; set; }
        internal string DisplayCopyFileName { get; set; }
        public string WorkspaceId { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public string RemoteId { get; set; }
        public string ReceiptGroup { get; set; }
        public string Permalink { get; set; }
        public string ObservationKey { get; set; }
        public string Title { get; set; }
        public string ObservedDateText { get; set; }
        public string SourceIdentityKind { get; set; }
        public bool PublishNow { get; set; }
        public bool HiddenFromCalendar { get; set; }
        public string Status { get; set; }
        public DateTime? ScheduledUtc { get; set; }
        public string LocalTime { get; set; }
        public int UTCOffsetMinutes { get; set; }
        public string Provenance { get; set; }
        public DateTime ObservedUtc { get; set; }
        public bool Partial { get; set; }
        public bool Verified { get; set; }
        public RemoteScheduledPost YouTubeRemotePost { get; set; }
    }

    public sealed class WorkspaceScheduleView
    {
        public string WorkspaceId { get; set; }
        public string CreatorName { get; set; }
        public string AvatarUrl { get; set; }
        public string TimeZoneId { get; set; }
        public List<WorkspaceScheduleItem> Items { get; set; }
        public List<string> Issues { get; set; }
    }
    internal static class CalendarPublishedHistory
    {
        /// <summary>
        /// A blank title falls back to the platform name, so an Instagram post with an empty
        /// caption becomes "Instagram post". ObservedUtc records when the snapshot was taken, not
        /// when the post was published.
        /// </summary>
        static WorkspaceScheduleItem Post(string workspace,string platform,string account,string id,string title,string url,DateTime utc,DateTime observed)
        {
            return new WorkspaceScheduleItem{WorkspaceId=workspace,Platform=platform,AccountId=account,RemoteId=id,Title=string.IsNullOrWhiteSpace(title)?platform+" post":title,Permalink=url,ScheduledUtc=utc,ObservedUtc=observed,Status="Published",Provenance="platform-api",Verified=true,Partial=true};
        }
        public static System.Collections.Generic.List<WorkspaceScheduleItem> TikTok(string workspace, TikTokAccountIdentity identity, TikTokPublishedSnapshot snapshot, DateTime now)
        {
            var items = new System.Collections.Generic.List<WorkspaceScheduleItem>(); string verifiedAccount;
            // Example: with now at 12:00, a snapshot stamped 12:06 is rejected and an empty list
            // comes back. The proof step also supplies the username that becomes each item's
            // AccountId. Without it, no items are produced.
            if (snapshot == null || snapshot.ObservedUtc > now.AddMinutes(5) || !TikTokPublishedAccountProof.TryGetUsername(snapshot, identity, snapshot.ObservedUtc, out verifiedAccount)) return items;
            // The title falls back to the video description and then, inside Post, to "TikTok
            // post". Videos stamped with a local or unspecified DateTimeKind are dropped rather
            // than converted.
            foreach (var video in snapshot.Videos) if (video.PublishedUtc != null && video.PublishedUtc.Value.Kind == DateTimeKind.Utc && video.PublishedUtc.Value <= now)
                items.Add(Post(workspace, "TikTok", verifiedAccount.ToLowerInvariant(), video.Id, string.IsNullOrWhiteSpace(video.Title) ? video.Description : video.Title, video.ShareUrl, video.PublishedUtc.Value, snapshot.ObservedUtc));
            return items;
        }
        public static IEnumerable<WorkspaceScheduleItem> Meta(string workspace, MetaReadIdentity identity, MetaReadSnapshot snapshot, DateTime now)
        {
            // Because this is an iterator, these null checks run only on the first MoveNext, not
            // when Meta is called.
            if(identity==null||snapshot==null||snapshot.Identity==null)yield break;
            if(snapshot.ObservedUtc.Kind!=DateTimeKind.Utc||snapshot.ObservedUtc>now.AddMinutes(5))yield break;
            // Each platform pairs the connected account id with the id proven by the snapshot's
            // own identity. Both must be non-blank and equal, otherwise that platform is skipped
            // entirely.
            foreach (var meta in new[]{new{Platform="Instagram",Account=identity.InstagramId,Collection=snapshot.InstagramPublished,Proof=snapshot.Identity.InstagramId},new{Platform="Facebook",Account=identity.PageId,Collection=snapshot.FacebookPublished,Proof=snapshot.Identity.PageId}})
            {
                if(string.IsNullOrWhiteSpace(meta.Account)||meta.Proof!=meta.Account||meta.Collection==null||meta.Collection.Items==null)continue;
                foreach(var post in meta.Collection.Items)
                {
                    // Posts from a different account are skipped, and so are posts marked
                    // unpublished. Posts without an id are skipped because the id becomes RemoteId
                    // and a media group key.
                    if(post==null||post.AccountId!=meta.Account||string.IsNullOrWhiteSpace(post.Id)||post.IsPublished==false)
                        continue;
                    // Only Instagram falls back to the creation time. A Facebook post with no
                    // publish time gets null here and is dropped by the next check.
                    DateTime? when=post.PublishedUtc??(meta.Platform=="Instagram"?post.CreatedUtc:null);
                    if(when==null||when.Value.Kind!=DateTimeKind.Utc||when.Value>now)continue;
                    var item=Post(workspace,meta.Platform,meta.Account,post.Id,post.Caption,post.Permalink,when.Value,snapshot.ObservedUtc);
                    // The preview image is used as the planner cover for the calendar tile.
                    item.PlannerCoverUrl=post.PreviewImageUrl;yield return item;
                }
            }
        }
    }
}
