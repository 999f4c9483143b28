/*
 * Data shapes for a schedule correction plan. A plan carries its workspace, generation time,
 * notes, summary and list of actions. Each action describes one change to a platform post, with
 * its identity keys and old and new UTC times.
 */
using System;
using System.Collections.Generic;

namespace SolleRia
{
    public sealed class ScheduleCorrectionAction
    {
        public string Status { get; set; }
        public string OutcomeReasonCode { get; set; }
        public string Id { get; set; }
        public string WorkspaceId { get; set; }
        public string Kind { get; set; }
        public string Platform { get; set; }
        public string AccountId { get; set; }
        public string RemoteId { get; set; }
        public string ObservationKey { get; set; }
        public string MediaKey { get; set; }
        public string SourceVideoId { get; set; }
        public string SourceHash { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Both times are nullable, so an action may carry only one of them.
        /// </summary>
        public DateTime? OldUtc { get; set; }
        public DateTime? NewUtc { get; set; }
        public DateTime ObservedUtc { get; set; }
        /// <summary>
        /// Holds another action's Id, which lets actions be ordered by dependency.
        /// </summary>
        public string DependsOnActionId { get; set; }
        public string RequiredCapability { get; set; }
        /// <summary>
        /// Blocked and BlockReason are independent properties; nothing in the class keeps them
        /// consistent.
        /// </summary>
        public bool Blocked { get; set; }
        public string BlockReason { get; set; }
        public string Reason { get; set; }
    }

    public sealed class ScheduleCorrectionPlan
    {
        public string Id { get; set; }
        public string WorkspaceId { get; set; }
        public DateTime GeneratedUtc { get; set; }
        public List<ScheduleCorrectionAction> Actions { get; set; }
        public List<string> Notes { get; set; }
        public string Summary { get; set; }
    }
}
