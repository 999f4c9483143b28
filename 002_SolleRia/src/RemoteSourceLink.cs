using System;

namespace SolleRia
{
    /// <summary>
    /// The saved link between one workspace's YouTube post and the reviewed local video it was
    /// made from, with the source hash recorded when the link was made.
    /// </summary>
    public sealed class RemoteSourceLink
    {
        public string WorkspaceId { get; set; }
        public string ChannelId { get; set; }
        public string RemoteId { get; set; }
        public string VideoId { get; set; }
        public string SourceHash { get; set; }
        public DateTime LinkedUtc { get; set; }
    }
}
