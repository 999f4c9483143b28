/*
 * Data shapes for a change to a YouTube video's publish time: the requested change, the result
 * reported back, and an internal journal entry. The journal entry pairs a change with its stage,
 * its last update time, a captured status dictionary and the result. No behaviour is defined here;
 * every member is a public settable property, the form JavaScriptSerializer needs for round trips.
 */
#pragma warning disable 0618
using System;
using System.Collections.Generic;

namespace SolleRia
{
    public sealed class YouTubeScheduleChange
    {
        public string OperationId { get; set; }
        public string WorkspaceId { get; set; }
        public string ChannelId { get; set; }
        public string VideoId { get; set; }
        public DateTime ExpectedPublishAtUtc { get; set; }
        public DateTime NewPublishAtUtc { get; set; }
        public bool PublishNow { get; set; }
    }

    public sealed class YouTubeScheduleChangeResult
    {
        public string OperationId { get; set; }
        public string WorkspaceId { get; set; }
        public string ChannelId { get; set; }
        public string VideoId { get; set; }
        public string Status { get; set; }
        public bool Verified { get; set; }
        public bool WriteAttempted { get; set; }
        public bool PreservedStatusVerified { get; set; }
        public DateTime BeforeUtc { get; set; }
        public DateTime RequestedUtc { get; set; }
        /// <summary>
        /// Unlike the other times in the result, this one is nullable, so a result can carry no
        /// observed publish time.
        /// </summary>
        public DateTime? ObservedUtc { get; set; }
        public DateTime VerifiedUtc { get; set; }
        public DateTime LastReadUtc { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Declared without an access modifier, so it is internal and only visible inside this
    /// assembly, unlike the two public classes.
    /// </summary>
    sealed class YouTubeScheduleJournal
    {
        public YouTubeScheduleChange Change { get; set; }
        public string Stage { get; set; }
        public DateTime UpdatedUtc { get; set; }
        /// <summary>
        /// Values are typed as object, so any captured value is stored as whatever the serializer
        /// produces.
        /// </summary>
        public Dictionary<string, object> PreservedStatus { get; set; }
        public YouTubeScheduleChangeResult Result { get; set; }
    }
}
#pragma warning restore 0618
