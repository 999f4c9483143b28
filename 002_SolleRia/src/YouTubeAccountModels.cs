/*
 * Plain data shapes for linked accounts, remote videos, sync results, read snapshots, scheduled
 * posts and raw HTTP replies, all with public get/set properties and no validation. The only
 * behavior is SyncSummary, which turns a sync result into a short sentence for the user. Counts
 * such as Views, Likes and Subscribers each sit beside a separate boolean with Available in its
 * name, and nothing here ties a count to its flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SolleRia
{
    /// <summary>
    /// Holds the two client credentials as plain strings; nothing here checks that they are set.
    /// </summary>
    public class GoogleOAuthConfig { public string ClientId { get; set; } public string ClientSecret { get; set; } }
    public class AccountIdentity
    {
        public string AccountId { get; set; } public string WorkspaceId { get; set; } public string Platform { get; set; }
        public string DisplayName { get; set; } public string ChannelId { get; set; }
        /// <summary>
        /// The counts are longs that default to 0, and their Available flags default to false.
        /// SubscriberCountHidden is a separate flag again.
        /// </summary>
        public long Subscribers { get; set; } public bool SubscribersAvailable { get; set; } public bool SubscriberCountHidden { get; set; }
        public long Views { get; set; } public bool ViewsAvailable { get; set; }
        public long VideoCount { get; set; } public bool VideoCountAvailable { get; set; }
        /// <summary>
        /// These DateTime values carry no enforced Kind; the Utc in their names is a convention
        /// that callers must keep.
        /// </summary>
        public string AvatarUrl { get; set; } public string UploadsPlaylistId { get; set; } public DateTime ConnectedUtc { get; set; } public DateTime LastSyncUtc { get; set; }
        public string Status { get; set; } public string LastError { get; set; }
    }
    public class RemoteVideo
    {
        public string Id { get; set; } public string ChannelId { get; set; } public string Title { get; set; } public string Description { get; set; }
        public List<string> Tags { get; set; } public string PrivacyStatus { get; set; } public string UploadStatus { get; set; }
        /// <summary>
        /// Null means no time is set. Both are nullable, unlike PublishAtUtc on
        /// RemoteScheduledPost.
        /// </summary>
        public System.Nullable<DateTime> PublishAtUtc { get; set; } public System.Nullable<DateTime> PublishedAtUtc { get; set; }
        /// <summary>
        /// Duration is kept as an unparsed string.
        /// </summary>
        public string Duration { get; set; }
        public string ThumbnailUrl { get; set; }
        public long Views { get; set; } public long Likes { get; set; } public long Comments { get; set; } public bool ViewsAvailable { get; set; } public bool LikesAvailable { get; set; } public bool CommentsAvailable { get; set; }
        /// <summary>
        /// UnavailableOnLastSync is the flag SyncSummary uses to split verified records from kept
        /// ones.
        /// </summary>
        public bool ArchivedUnlistedUpload { get; set; } public bool HistoricalDeletedPlaceholder { get; set; } public bool UnavailableOnLastSync { get; set; }
        public bool ConfirmedDeletedTest { get; set; } public DateTime VerifiedUtc { get; set; }
    }
    public class YouTubeSyncResult
    {
        public AccountIdentity Identity { get; set; } public List<RemoteVideo> Videos { get; set; } public bool Truncated { get; set; } public bool Incomplete { get; set; }
        public List<string> UnavailableVideoIds { get; set; } public DateTime SyncedUtc { get; set; }
        public string SyncSummary()
        {
            // A null Videos list counts as empty, so the summary still reads "YouTube verified 0
            // videos in this sync."
            var records = Videos ?? new List<RemoteVideo>();
            int verified = records.Count(video => !video.UnavailableOnLastSync);
            // For example, 5 records with 2 flagged unavailable give verified 3 and retained 2,
            // which produce "YouTube verified 3 videos in this sync. Kept 2 earlier records."
            int retained = records.Count - verified;
            var text = "YouTube verified " + verified + (verified == 1 ? " video" : " videos") + " in this sync.";
            // The singular wording applies only to exactly 1; a count of 0 gets the plural.
            if (retained > 0) text += " Kept " + retained + (retained == 1 ? " earlier record." : " earlier records.");
            if (UnavailableVideoIds != null && UnavailableVideoIds.Count > 0) text += " Some videos are unavailable from YouTube.";
            // The 1,000 figure is fixed text, and this method counts nothing against it.
            // Incomplete does not change the summary.
            if (Truncated) text += " The uploads playlist check stopped at 1,000 videos.";
            return text;
        }
    }
    public sealed class YouTubeReadSnapshot
    {
        public AccountIdentity Identity { get; set; }
        public List<RemoteVideo> Videos { get; set; }
        /// <summary>
        /// Complete is a bare flag; nothing in this class relates it to the Videos list.
        /// </summary>
        public bool Complete { get; set; }
    }
    public class RemoteScheduledPost
    {
        public string WorkspaceId { get; set; } public string Platform { get; set; } public string RemoteId { get; set; } public string AccountId { get; set; }
        public string ChannelId { get; set; } public string Title { get; set; } public string ThumbnailUrl { get; set; }
        /// <summary>
        /// The UTC time sits beside a local time string, a time zone id and an offset in minutes,
        /// and nothing here keeps the four consistent.
        /// </summary>
        public DateTime PublishAtUtc { get; set; } public string LocalTime { get; set; } public string TimeZoneId { get; set; }
        public int UTCOffsetMinutes { get; set; } public string Status { get; set; } public bool Verified { get; set; } public DateTime VerifiedUtc { get; set; }
        public bool ReadOnly { get; set; }
    }
    /// <summary>
    /// Holds a status code and a body as given; no status range is checked.
    /// </summary>
    public class AccountHttpReply { public int StatusCode { get; set; } public string Body { get; set; } }
}
