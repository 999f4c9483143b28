/*
 * Plain data holders for replacing an existing Facebook item with a new upload: a request naming
 * the old native ID, observation key and old target time alongside the new target time, source
 * video, text and review flags, and a record pairing that request with the new item's ID, state,
 * verification time, status and message. Neither class contains logic.
 */
using System;

namespace SolleRia
{
    public sealed class FacebookLegacyReplacementRequest
    {
        public string WorkspaceId { get; set; }
        public string PageId { get; set; }
        public string OldNativeId { get; set; }
        public string ObservationKey { get; set; }
        public DateTime OldTargetUtc { get; set; }
        public DateTime TargetUtc { get; set; }
        public Video Source { get; set; }
        public string Title { get; set; }
        public string Caption { get; set; }
        public bool AiGenerated { get; set; }
        /// <summary>
        /// Three review flags that callers set; nothing in these classes reads or enforces them.
        /// </summary>
        public bool TargetCapacityReviewed { get; set; }
        public bool DuplicateRiskAccepted { get; set; }
        public bool OldAbsenceReviewed { get; set; }
    }

    public sealed class FacebookLegacyReplacementRecord
    {
        public string Id { get; set; }
        public FacebookLegacyReplacementRequest Request { get; set; }
        public string JournalOperationId { get; set; }
        public string NewNativeId { get; set; }
        public string NewState { get; set; }
        public DateTime? NewVerifiedUtc { get; set; }
        public bool OldAbsenceManuallyReviewed { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }

}
