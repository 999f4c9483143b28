/*
 * Holds the data types exchanged between adapters, the coordinator and its journal. Actions
 * describe a reviewed change, observations a fresh platform readback, outcomes the recorded result
 * per action, and capabilities what an adapter may do.
 */
using System;
using System.Collections.Generic;
namespace SolleRia
{
    /// <summary>
    /// Carries one readback of a post with flags saying which source verified it, whether its media
    /// was confirmed and whether its metadata was checked.
    /// </summary>
    public sealed class UnifiedCorrectionFact { public bool LocalJobVerified { get; set; } public string WorkspaceId { get; set; } public string Platform { get; set; } public string AccountId { get; set; } public string RemoteId { get; set; } public string ObservationKey { get; set; } public string MediaKey { get; set; } public bool MediaConfirmed { get; set; } public string Status { get; set; } public DateTime? ScheduledUtc { get; set; } public DateTime ObservedUtc { get; set; } public string Title { get; set; } public string Caption { get; set; } public List<string> Tags { get; set; } public bool MetadataVerified { get; set; } public bool ApiVerified { get; set; } }
    /// <summary>
    /// MetadataFields starts empty. An adapter with UpdateMetadata set and no fields therefore
    /// passes the coordinator's check only for metadata actions whose Fields list is empty.
    /// </summary>
    public sealed class UnifiedCorrectionCapability { public string Platform { get; set; } public string AccountId { get; set; } public bool ReadSchedule { get; set; } public bool UpdateSchedule { get; set; } public bool UpdateMetadata { get; set; } public List<string> MetadataFields { get; set; } public string AvailabilityExplanation { get; set; } public UnifiedCorrectionCapability() { MetadataFields = new List<string>(); } }
    /// <summary>
    /// The Id must equal the ActionId recomputed from these contents, so only Status, BlockedReason
    /// and RequiredAction may change after review without invalidating the plan. Fields starts
    /// empty.
    /// </summary>
    public sealed class UnifiedCorrectionAction { public string Id { get; set; } public string WorkspaceId { get; set; } public string Platform { get; set; } public string AccountId { get; set; } public string RemoteId { get; set; } public string ObservationKey { get; set; } public string MediaKey { get; set; } public string Kind { get; set; } public string Title { get; set; } public DateTime? OldUtc { get; set; } public DateTime? NewUtc { get; set; } public string ExpectedTitle { get; set; } public string ExpectedCaption { get; set; } public List<string> ExpectedTags { get; set; } public List<string> Fields { get; set; } public string RoutineReviewReason { get; set; } public string Status { get; set; } public string BlockedReason { get; set; } public string RequiredAction { get; set; } public string DependsOnActionId { get; set; } public DateTime ObservedUtc { get; set; } public string OriginalTitle { get; set; } public string OriginalCaption { get; set; } public List<string> OriginalTags { get; set; } public UnifiedCorrectionAction() { Fields = new List<string>(); } }
    /// <summary>
    /// The coordinator recomputes the Id from the sorted action ids whenever it merges or saves a
    /// calendar or health plan.
    /// </summary>
    public sealed class UnifiedCorrectionPlan { public string Id { get; set; } public string WorkspaceId { get; set; } public DateTime GeneratedUtc { get; set; } public string FromDate { get; set; } public string ThroughDate { get; set; } public List<UnifiedCorrectionAction> Actions { get; set; } public string Summary { get; set; } public string ScopeLabel { get; set; } public List<string> RefreshWarnings { get; set; } public UnifiedCorrectionPlan() { Actions = new List<UnifiedCorrectionAction>(); } }
    /// <summary>
    /// The Native properties have internal setters, so only code in this assembly can set them, as
    /// the Instagram adapter does. VerifiedFields starts empty, which fails every metadata field
    /// check.
    /// </summary>
    public sealed class UnifiedCorrectionObservation { public string ReplacementRemoteId { get; set; } public string ReplacementPhase { get; set; } public bool OldAbsenceVerified { get; set; } public bool NativeDispatchNotRecorded { get; internal set; } public string NativeOperationId { get; internal set; } public DateTime? NativeClaimObservedUtc { get; internal set; } public bool LocalJobVerified { get; set; } public bool NativeScheduleVerified { get; set; } public string WorkspaceId { get; set; } public string Platform { get; set; } public string AccountId { get; set; } public string RemoteId { get; set; } public bool ApiVerified { get; set; } public string Status { get; set; } public DateTime? ScheduledUtc { get; set; } public DateTime ObservedUtc { get; set; } public string Title { get; set; } public string Caption { get; set; } public List<string> Tags { get; set; } public List<string> VerifiedFields { get; set; } public UnifiedCorrectionObservation() { VerifiedFields = new List<string>(); } }
    /// <summary>
    /// The journal keeps at most one outcome per ActionId, with identity fields copied from the
    /// action so later merges can match them exactly.
    /// </summary>
    public sealed class UnifiedCorrectionOutcome { public string ReplacementRemoteId { get; set; } public string ReplacementPhase { get; set; } public string ActionId { get; set; } public string WorkspaceId { get; set; } public string Platform { get; set; } public string AccountId { get; set; } public string RemoteId { get; set; } public string Status { get; set; } public string Message { get; set; } public DateTime UpdatedUtc { get; set; } }
    /// <summary>
    /// Outcomes starts empty, and Summary stays null until a run or check fills it in.
    /// </summary>
    public sealed class UnifiedCorrectionExecutionResult { public List<UnifiedCorrectionOutcome> Outcomes { get; set; } public string Summary { get; set; } public UnifiedCorrectionExecutionResult() { Outcomes = new List<UnifiedCorrectionOutcome>(); } }
}
