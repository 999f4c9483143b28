/*
 * Promotes Facebook schedule updates that were blocked only for partial queue coverage to
 * reviewable once fresh API evidence, account capabilities and a caller-supplied capacity check
 * agree, then rewrites the plan summary. A journal type pairs a workspace's plan with its list of
 * outcome records.
 */
#nullable disable
using System.Linq;

namespace SolleRia
{
    public static class FacebookBoundedPlanEligibility
    {
        /// <summary>
        /// A null plan or capacity callback returns at once and leaves the summary untouched.
        /// </summary>
        public static void Apply(UnifiedCorrectionPlan plan, System.Collections.Generic.IEnumerable<UnifiedCorrectionFact> facts, System.Collections.Generic.IEnumerable<UnifiedCorrectionCapability> capabilities, System.Func<UnifiedCorrectionAction, bool> capacity, System.DateTime now)
        {
            if (plan == null || capacity == null) return;
            // Only these three coverage reasons are reconsidered. Actions blocked for any other
            // reason stay blocked.
            foreach (var action in plan.Actions.Where(a => a.Platform == "Facebook" && a.Kind == "ScheduleUpdate" && a.Status == "Blocked" && new[] { "The native queue is partial or stale.", "Native coverage is partial. This tentative target is not verified empty.", "Refresh complete current-account schedule coverage before selecting an empty date." }.Contains(a.BlockedReason)))
            {
                // Skips actions that belong to another workspace, lack either time, target a time
                // not after now, or depend on an action that is not yet Prepared.
                if (action.WorkspaceId != plan.WorkspaceId || action.OldUtc == null || action.NewUtc == null || action.NewUtc <= now || (!string.IsNullOrEmpty(action.DependsOnActionId) && !plan.Actions.Any(a => a.Id == action.DependsOnActionId && a.Status == "Prepared"))) continue;
                // The account must be able to both read and update schedules.
                if (!capabilities.Any(c => c.Platform == "Facebook" && c.AccountId == action.AccountId && c.ReadSchedule && c.UpdateSchedule)) continue;
                // The fact must be observed in the window (now−5 min, now+1 min]. With now at
                // 12:00, 11:55 fails and 12:01 passes. Capacity is called only after a matching
                // fact is found.
                if (facts.Any(f => f.WorkspaceId == action.WorkspaceId && f.Platform == "Facebook" && f.AccountId == action.AccountId && f.RemoteId == action.RemoteId && f.ApiVerified && f.Status == "Scheduled" && f.ScheduledUtc == action.OldUtc && f.ObservedUtc.Kind == System.DateTimeKind.Utc && f.ObservedUtc > now.AddMinutes(-5) && f.ObservedUtc <= now.AddMinutes(1)) && capacity(action))
                {
                    action.Status = "Prepared";
                    action.BlockedReason = null;
                    action.RequiredAction = "Review this exact Facebook change. Its bounded native target day is verified; capacity and the old schedule are checked again before writing.";
                }
            }
            // Counts every action in the plan, including non-Facebook ones. It is recomputed even
            // when nothing was promoted.
            plan.Summary = plan.Actions.Count(a => a.Status == "Prepared") + " reviewable supported changes · " + plan.Actions.Count(a => a.Status == "Blocked") + " actions still need verification. No platform changes yet.";
        }
    }

    /// <summary>
    /// Records starts as an empty list, so callers can append without a null check.
    /// </summary>
    internal sealed class UnifiedCorrectionJournal
    {
        public string WorkspaceId { get; set; }
        public UnifiedCorrectionPlan Plan { get; set; }
        public System.Collections.Generic.List<UnifiedCorrectionOutcome> Records { get; set; }
        public UnifiedCorrectionJournal() { Records = new System.Collections.Generic.List<UnifiedCorrectionOutcome>(); }
    }
}
