using System.Collections.Generic;

namespace SolleRia
{
    /// <summary>
    /// One read of Meta Planner's week view, as the planner script returns it in JSON. The names
    /// follow the script's fields.
    /// </summary>
    public sealed class PlannerSample
    {
        public bool signedOut { get; set; }
        public bool needsAttention { get; set; }
        public string reason { get; set; }
        // The Page the planner shows, and its linked Instagram account.
        public string assetId { get; set; }
        public string instagramId { get; set; }
        // The first day of the shown week as yyyy-MM-dd.
        public string weekStart { get; set; }
        public List<PlannerCard> rows { get; set; }
    }

    /// <summary>A scheduled post card of the planner week.</summary>
    public sealed class PlannerCard
    {
        public string platform { get; set; }
        public string remoteId { get; set; }
        public string title { get; set; }
        public string status { get; set; }
        // The card's time with its offset, for example "2025-03-09T18:00:00-04:00".
        public string utc { get; set; }
        public string coverUrl { get; set; }
    }
}
