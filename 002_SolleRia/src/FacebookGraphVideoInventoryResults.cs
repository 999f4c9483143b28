/*
 * Carries the outcome of the Graph video read and of the capacity check from the inventory reader
 * to its callers.
 */
using System;
using System.Collections.Generic;

namespace SolleRia
{
    public sealed class FacebookGraphVideoInventoryResult
    {
        public string WorkspaceId { get; set; }
        public string PageId { get; set; }
        public DateTime ObservedUtc { get; set; }
        public bool EdgeExhausted { get; set; }
        public string Reason { get; set; }
        public List<FacebookScheduleObservation> Videos { get; set; }
        /// <summary>
        /// Fixed values: the inventory covers only Graph Page videos and never claims complete
        /// native coverage.
        /// </summary>
        public string Scope { get { return "Graph Page videos"; } }
        public bool CompleteNativeCoverage { get { return false; } }

        public FacebookGraphVideoInventoryResult()
        {
            // Starts empty so the reader can add observations without a null check.
            Videos = new List<FacebookScheduleObservation>();
        }
    }

    public sealed class FacebookGraphCapacityResult
    {
        public bool GraphScopeHasCapacity { get; set; }
        public bool ConfirmedConflict { get; set; }
        public string Reason { get; set; }
        public int OtherScheduledVideos { get; set; }
        /// <summary>
        /// Always false, so a capacity result alone never permits a Facebook correction.
        /// </summary>
        public bool AllowsAllFacebookCorrection { get { return false; } }
    }
}
