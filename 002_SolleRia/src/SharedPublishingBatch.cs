/*
 * Plain data classes for a batch that sends videos to one or more platforms. A batch holds videos,
 * each video holds its per-platform text and a list of destinations, and each destination holds
 * its own state, operation and remote IDs. A separate outcome record carries workspace, platform,
 * account, source hash and target time alongside state and IDs. No logic or validation is defined
 * here.
 */
using System;
using System.Collections.Generic;

namespace SolleRia
{
    /// <summary>
    /// One platform and account target for a video, with its state, operation ID, remote ID,
    /// message and last update time.
    /// </summary>
    public sealed class SharedBatchDestination
    {
        public string Id { get; set; } public string Platform { get; set; } public string AccountId { get; set; }
        public string State { get; set; } public string OperationId { get; set; } public string RemoteId { get; set; }
        public string Message { get; set; } public DateTime UpdatedUtc { get; set; }
    }
    /// <summary>
    /// A source video with its target time, optional YouTube ID and caption text, plus the
    /// destinations it is sent to.
    /// </summary>
    public sealed class SharedBatchVideo
    {
        public Video Source { get; set; } public DateTime TargetUtc { get; set; }
        public string YouTubeId { get; set; } public string InstagramCaption { get; set; }
        public string Title { get; set; } public string Caption { get; set; }
        public List<string> Tags { get; set; } public List<SharedBatchDestination> Destinations { get; set; }
    }
    public sealed class SharedPublishingBatch
    {
        public string Id { get; set; } public string WorkspaceId { get; set; } public string ChannelId { get; set; }
        public string TimeZoneId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime? ApprovedUtc { get; set; }
        /// <summary>
        /// Two acknowledgement flags, stored as given; nothing in this class checks them.
        /// </summary>
        public bool NativeCapacityReviewed { get; set; }
        public bool AppSchedulingAcknowledged { get; set; }
        public List<SharedBatchVideo> Videos { get; set; }
    }
    /// <summary>
    /// A flat record combining a destination's state and IDs with its workspace, platform, account,
    /// source hash and optional target time.
    /// </summary>
    public sealed class SharedBatchOutcome
    {
        public string State { get; set; } public string OperationId { get; set; } public string RemoteId { get; set; }
        public string Message { get; set; }
        public string WorkspaceId { get; set; } public string Platform { get; set; } public string AccountId { get; set; }
        public string SourceHash { get; set; } public DateTime? TargetUtc { get; set; }
    }
}
