/*
 * Checks Facebook schedule corrections against native data before any change is made.
 * HasEligibleFacts says whether any future, scheduled Facebook fact in scope has a numeric remote
 * id. Apply checks each unverified Facebook schedule update on the inventory's page with
 * FacebookGraphVideoInventory.Assess. It then blocks the prepared updates whose target day has a
 * confirmed conflict and rebuilds the plan summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolleRia
{
    public static class FacebookGraphCorrectionPreflight
    {
        public static bool HasEligibleFacts(string workspace, string filter, IEnumerable<UnifiedCorrectionFact> facts, DateTime now)
        {
            bool scopeMatches = filter == "All platforms" || filter == "Facebook";
            // RemoteId must be 1 to 40 ASCII digits; a null id is tested as an empty string and so
            // never matches.
            return scopeMatches && facts != null && facts.Any(f => f.WorkspaceId == workspace &&
                f.Platform == "Facebook" && f.Status == "Scheduled" && f.ScheduledUtc > now &&
                Regex.IsMatch(f.RemoteId ?? "", "^[0-9]{1,40}$"));
        }

        public static void Apply(UnifiedCorrectionPlan plan, FacebookGraphVideoInventoryResult inventory,
            string zone, DateTime now)
        {
            // A missing input or an inventory from another workspace leaves the whole plan
            // untouched, summary included.
            if (plan == null || inventory == null || plan.WorkspaceId != inventory.WorkspaceId) return;
            foreach (UnifiedCorrectionAction action in plan.Actions.Where(a => a.WorkspaceId == inventory.WorkspaceId &&
                a.Platform == "Facebook" && a.AccountId == inventory.PageId && a.Kind == "ScheduleUpdate" && a.Status != "Verified"))
            {
                FacebookGraphCapacityResult decision = FacebookGraphVideoInventory.Assess(inventory, action, zone, now);
                if (decision.ConfirmedConflict)
                {
                    // Only Prepared actions become Blocked; an action in any other state keeps its
                    // status but still receives the required-action note.
                    if (action.Status == "Prepared")
                    {
                        action.Status = "Blocked";
                        action.BlockedReason = decision.Reason;
                    }
                    action.RequiredAction = decision.Reason + " Verify complete native Facebook target-day coverage before applying.";
                }
            }
            // The counts cover every action in the plan, not only the Facebook updates checked
            // above.
            plan.Summary = plan.Actions.Count(a => a.Status == "Prepared") + " reviewable supported changes · " +
                plan.Actions.Count(a => a.Status == "Blocked") + " actions need account access, native verification or explicit upload review. No platform changes yet.";
        }
    }
}
