/*
 * Declares three mutable property bags with no behavior or validation: published-video evidence
 * keyed by workspace and account, a binding from an old remote id to a source path and hash
 * string, and an operation record holding identifiers, timestamps, a delete approval, flags and a
 * stage string.
 */
using System;
using System.Collections.Generic;

namespace SolleRia
{
    public sealed class NativePublishedVideoEvidence
    {
        public string WorkspaceId { get; set; }
        public string AccountId { get; set; }
        public bool IdentityVerified { get; set; }
        public DateTime ObservedUtc { get; set; }
        public List<string> VideoIds { get; set; }
        /// <summary>
        /// Each entry is an untyped dictionary, so readers must cast its values themselves.
        /// </summary>
        public Dictionary<string, object>[] PublishedTimes { get; set; }
    }

    public sealed class NativeReplacementSourceBinding
    {
        public string WorkspaceId { get; set; }
        public string AccountId { get; set; }
        public string OldRemoteId { get; set; }
        public string SourcePath { get; set; }
        public string SourceSha256 { get; set; }
        public DateTime VerifiedUtc { get; set; }
    }

    public sealed class TikTokNativeReplacementOperation
    {
        public string Id { get; set; }
        public string WorkspaceId { get; set; }
        public string AccountId { get; set; }
        public string OperationId { get; set; }
        public string IntentHash { get; set; }
        public string PageId { get; set; }
        public string PayloadDigest { get; set; }
        public string TransportRevision { get; set; }
        public string PreparationId { get; set; }
        public string CommitClaimId { get; set; }
        public string NativeRemoteId { get; set; }
        /// <summary>
        /// No constructor sets anything, so an unassigned DateTime reads as DateTime.MinValue and
        /// an unassigned reference property reads as null.
        /// </summary>
        public DateTime NativeVerifiedUtc { get; set; }
        public DateTime FirstNativeVerifiedUtc { get; set; }
        public NativeReplacementDeleteApproval DeleteApproval { get; set; }
        public bool DeleteDispatched { get; set; }
        public List<string> UnknownOriginalFields { get; set; }
        public bool PreflightReady { get; set; }
        public DateTime PreflightVerifiedUtc { get; set; }
        /// <summary>
        /// A free-form string, so no type limits which stage values can appear.
        /// </summary>
        public string Stage { get; set; }
        public string Message { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
