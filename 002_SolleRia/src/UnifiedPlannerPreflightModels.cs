/*
 * Data shapes for an upload eligibility preflight. UploadPreflightInput gathers the request's
 * account identity, source file checks, target timing, queue and coverage completeness, duplicate
 * and repost review flags, and UploadExistingFact records of copies already seen on a platform.
 * UploadEligibilityResult carries the decision, whether duplicate review is required, and its
 * reasons and advisories.
 */
using System;
using System.Collections.Generic;

namespace SolleRia
{
    public sealed class UploadExistingFact
    {
        public string WorkspaceId { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public string RemoteId { get; set; }
        public string ObservationKey { get; set; }
        public string SourceHash { get; set; }
        public bool AssociationConfirmed { get; set; }
        public bool PublicProcessed { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Scheduled and published times are nullable, so an absent time is null. ObservedUtc is
        /// not nullable and defaults to DateTime.MinValue if never set.
        /// </summary>
        public DateTime? ScheduledUtc { get; set; }
        public DateTime? PublishedUtc { get; set; }
        public DateTime ObservedUtc { get; set; }
    }

    public sealed class UploadPreflightInput
    {
        public bool UserSelectedRelease { get; set; }
        public string WorkspaceId { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public bool IdentityCurrent { get; set; }
        public bool WriteCapabilityAvailable { get; set; }
        public string SourceHash { get; set; }
        public bool SourceExists { get; set; }
        public bool SourceVersionReviewed { get; set; }
        public bool SourceHashVerified { get; set; }
        public DateTime TargetUtc { get; set; }
        public bool PublishNow { get; set; }
        public DateTime NowUtc { get; set; }
        public string TimeZoneId { get; set; }
        public bool QueueComplete { get; set; }
        public DateTime QueueObservedUtc { get; set; }
        public bool PublishedTodayCoverageComplete { get; set; }
        public bool SourceAssociationCoverageComplete { get; set; }
        public bool ExplicitDuplicateReview { get; set; }
        public bool AnotherCopyAcknowledged { get; set; }
        public string RepostOfRemoteId { get; set; }
        public bool RepostReviewed { get; set; }
        public string RepostSourceHash { get; set; }
        public List<UploadExistingFact> Facts { get; set; }

        /// <summary>
        /// Facts starts as an empty list on each new instance, though its public setter can still
        /// replace it.
        /// </summary>
        public UploadPreflightInput() { Facts = new List<UploadExistingFact>(); }
    }

    public sealed class UploadEligibilityResult
    {
        public bool Allowed { get; set; }
        public bool RequiresDuplicateReview { get; set; }
        /// <summary>
        /// Reasons has no initializer and stays null until assigned. Advisories is a public field
        /// that starts as an empty list.
        /// </summary>
        public List<string> Reasons { get; set; }
        public List<string> Advisories = new List<string>();
    }
}
