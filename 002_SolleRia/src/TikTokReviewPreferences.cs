/*
 * Holds a reviewer's TikTok post settings and renders them as one line of text for display.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolleRia {
    public sealed class TikTokReviewPreferences {
        public string Privacy { get; set; }
        public bool Comments { get; set; }
        public bool Duet { get; set; }
        public bool Stitch { get; set; }
        public bool AiGenerated { get; set; }
        public string Summary() {
            var parts = new List<string>();
            // A privacy value that the policy does not permit is left out of the summary without
            // any error.
            if(TikTokPrivacyPolicy.Permitted(Privacy)) parts.Add(TikTokPrivacyPolicy.Label(Privacy));
            if(Comments) parts.Add("Comments");
            if(Duet) parts.Add("Duet");
            if(Stitch) parts.Add("Stitch");
            if(AiGenerated) parts.Add("AI disclosure");
            // With Comments and Stitch on and privacy not permitted, this gives "Comments ·
            // Stitch". With nothing set, it gives the fixed fallback text.
            return parts.Count == 0 ? "No interactions or AI disclosure" : string.Join(" · ", parts);
        }
    }
}
