/*
 * Holds property-only types with no behaviour: a reviewed policy, a replacement request, observed
 * evidence, and a record that ties a request to a job and its statuses. The types are linked only
 * by repeated WorkspaceId, InstagramId and OldNativeId strings, and no type here checks that these
 * match.
 */
using System;
using System.Security.Cryptography;
using System.Windows;

namespace SolleRia
{
    public sealed class InstagramLegacyReplacementPolicy
    {
        public string WorkspaceId { get; set; }
        public string InstagramId { get; set; }
        public string Revision { get; set; }
        public bool ManualOldCleanupAccepted { get; set; }
        public bool AppOpenSchedulingAccepted { get; set; }
        /// <summary>
        /// Nothing sets or checks DateTimeKind here, so the Utc suffix is a naming rule that
        /// callers must keep.
        /// </summary>
        public DateTime ReviewedUtc { get; set; }
    }

    public sealed class InstagramLegacyReplacementRequest
    {
        public string WorkspaceId { get; set; }
        public string InstagramId { get; set; }
        public string OldNativeId { get; set; }
        public string ObservationKey { get; set; }
        public DateTime OldTargetUtc { get; set; }
        public DateTime TargetUtc { get; set; }
        public string TimeZoneId { get; set; }
        public Video Source { get; set; }
        public string Caption { get; set; }
        public bool AiGenerated { get; set; }
        /// <summary>
        /// Nothing in these types compares this with the policy's Revision; a match has to be
        /// checked wherever the request is used.
        /// </summary>
        public string PolicyRevision { get; set; }
        public bool DuplicateRiskAccepted { get; set; }
        public bool TargetCapacityReviewed { get; set; }
        public bool OldAbsenceReviewed { get; set; }
    }

    public sealed class InstagramLegacyReplacementEvidence
    {
        public string WorkspaceId { get; set; }
        public string InstagramId { get; set; }
        public string OldNativeId { get; set; }
        public string SourceHash { get; set; }
        public DateTime OldTargetUtc { get; set; }
        public bool SourceAssociationVerified { get; set; }
        public string ReviewMethod { get; set; }
        public bool OldPresentReviewed { get; set; }
        /// <summary>
        /// The request, the evidence and the record each hold their own absence-review flag, and
        /// nothing here keeps the three in step.
        /// </summary>
        public bool OldAbsenceReviewed { get; set; }
        public DateTime ObservedUtc { get; set; }
    }

    public sealed class InstagramLegacyReplacementRecord
    {
        public string Id { get; set; }
        public InstagramLegacyReplacementRequest Request { get; set; }
        public string JobOperationId { get; set; }
        public string JobId { get; set; }
        /// <summary>
        /// Status and JobStatus are free strings with no fixed set of values in this code.
        /// </summary>
        public string Status { get; set; }
        public string JobStatus { get; set; }
        public string PublishedRemoteId { get; set; }
        public bool OldAbsenceManuallyReviewed { get; set; }
        public string Message { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
