/*
 * Plain mutable data classes with no behavior of their own, used to carry one native schedule
 * replacement between stages. A record holds its request and any applied delete approval by
 * reference, and a vault groups records under a workspace id. Most classes repeat workspace,
 * platform and account fields, so each object carries its own copy of that identity. None of the
 * classes enforce agreement between those copies, and none set defaults beyond the language's own.
 */
using System;
using System.Collections.Generic;

namespace SolleRia
{
    /// <summary>
    /// The inputs for one replacement: the old remote item and time, the new time, the source file
    /// and its hash, and the text and settings to publish.
    /// </summary>
    public sealed class NativeScheduleReplacementRequest
    {
        public string OperationId { get; set; }
        public string WorkspaceId { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public string OldRemoteId { get; set; }
        /// <summary>
        /// An unset DateTime stays DateTime.MinValue with Unspecified kind, since nothing here
        /// assigns or converts these values.
        /// </summary>
        public DateTime OldTargetUtc { get; set; }
        public DateTime NewTargetUtc { get; set; }
        public string SourcePath { get; set; }
        public string SourceSha256 { get; set; }
        public string Title { get; set; }
        public string Caption { get; set; }
        public string DisclosureJson { get; set; }
        public string ReplacementSettingsJson { get; set; }
        /// <summary>
        /// Every bool in these classes starts false until a caller sets it.
        /// </summary>
        public bool ReplacementSettingsReviewed { get; set; }
        public string ReplacementSettingsPolicyRevision { get; set; }
        public string KnownOriginalJson { get; set; }
        public bool TargetCoverageReviewed { get; set; }
    }

    /// <summary>
    /// Observations taken before the replacement is created, with one flag for each separate check
    /// plus the time of observation.
    /// </summary>
    public sealed class NativeReplacementPreflight
    {
        public string WorkspaceId { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public string OldRemoteId { get; set; }
        public DateTime OldTargetUtc { get; set; }
        public DateTime NewTargetUtc { get; set; }
        public string SourceSha256 { get; set; }
        public string Title { get; set; }
        public string Caption { get; set; }
        public string DisclosureJson { get; set; }
        public DateTime ObservedUtc { get; set; }
        public bool IdentityVerified { get; set; }
        public bool SourceVerified { get; set; }
        public bool NativeQueueComplete { get; set; }
        public bool TargetCoverageVerified { get; set; }
        /// <summary>
        /// A free-form string with no fixed set of values defined here.
        /// </summary>
        public string CoverageScope { get; set; }
        public bool CapacityVerified { get; set; }
        public bool OldNativeScheduleVerified { get; set; }
    }

    /// <summary>
    /// Observations of the created replacement, keyed by its remote id, with its own target time
    /// and flags.
    /// </summary>
    public sealed class NativeReplacementEvidence
    {
        public string WorkspaceId { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public string ReplacementRemoteId { get; set; }
        public string SourceSha256 { get; set; }
        public DateTime TargetUtc { get; set; }
        public string Title { get; set; }
        public string Caption { get; set; }
        public string DisclosureJson { get; set; }
        public DateTime ObservedUtc { get; set; }
        public bool NativeScheduled { get; set; }
        public bool IdentityVerified { get; set; }
        public bool SourceVerified { get; set; }
        public bool ExactReadComplete { get; set; }
    }

    /// <summary>
    /// Observations that the old remote item is gone, including whether deletion was left
    /// undispatched.
    /// </summary>
    public sealed class NativeOldAbsenceEvidence
    {
        public bool DeletionNotDispatched { get; set; }
        public string WorkspaceId { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public string OldRemoteId { get; set; }
        public DateTime OldTargetUtc { get; set; }
        public DateTime ObservedUtc { get; set; }
        public bool IdentityVerified { get; set; }
        public bool ExactAbsenceVerified { get; set; }
        public bool CompleteRead { get; set; }
    }

    /// <summary>
    /// An approval bound to a journal id, a challenge, both remote ids, the source hash and both
    /// target times, valid between its approved and expiry times.
    /// </summary>
    public sealed class NativeReplacementDeleteApproval
    {
        public string OperationJournalId { get; set; }
        public string Challenge { get; set; }
        public string WorkspaceId { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public string OldRemoteId { get; set; }
        public string ReplacementRemoteId { get; set; }
        public string SourceSha256 { get; set; }
        public DateTime OldTargetUtc { get; set; }
        public DateTime NewTargetUtc { get; set; }
        public DateTime ApprovedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public string ApprovalText { get; set; }
    }

    /// <summary>
    /// The stored state of one replacement; the request is held by reference, so changes to that
    /// object show here.
    /// </summary>
    public sealed class NativeScheduleReplacementRecord
    {
        public string Id { get; set; }
        public NativeScheduleReplacementRequest Request { get; set; }
        /// <summary>
        /// A string rather than an enum, so any value can be stored.
        /// </summary>
        public string Phase { get; set; }
        public string ReplacementRemoteId { get; set; }
        public bool ManualCleanupRequested { get; set; }
        public bool CreationDispatched { get; set; }
        public bool DeletionDispatched { get; set; }
        /// <summary>
        /// Stays null until a caller assigns it, with nothing here linking it to the challenge
        /// below.
        /// </summary>
        public NativeReplacementDeleteApproval AppliedDeleteApproval { get; set; }
        public string DeleteApprovalChallenge { get; set; }
        public DateTime ReplacementVerifiedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Internal container grouping records under one workspace id.
    /// </summary>
    internal sealed class NativeReplacementVault
    {
        public string WorkspaceId { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until a caller assigns a list.
        /// </summary>
        public List<NativeScheduleReplacementRecord> Records { get; set; }
    }
}
