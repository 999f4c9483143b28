using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolleRia
{
    /// <summary>
    /// Scores how likely a library video is the original of a published post, from 0 (no match)
    /// to 100, by comparing the post's caption with the video's saved caption and title. The
    /// picker labels 90 and up "Likely", 70 "Possible" and 50 "Weak".
    /// </summary>
    internal static class VideoRelinkCandidateMatcher
    {
        internal static int Score(Video video, MetaObservedPost remote, string platform)
        {
            if (video == null || remote == null || video.RemovedFromLibrary) return 0;
            // A post read from another platform is never this platform's original.
            if (!string.IsNullOrEmpty(remote.Platform) && !string.IsNullOrEmpty(platform) && remote.Platform != platform) return 0;
            string posted = OverviewBadgeReport.Normalize(remote.Caption);
            if (posted.Length == 0) return 0;
            // The same opening paragraph as the saved caption means the post carries this
            // video's copy.
            string opening = OverviewBadgeReport.CaptionOpening(video.Caption);
            if (opening.Length > 0 && string.Equals(opening, OverviewBadgeReport.CaptionOpening(remote.Caption), StringComparison.OrdinalIgnoreCase)) return 95;
            string title = OverviewBadgeReport.Normalize(video.Title);
            if (title.Length == 0) return 0;
            if (OverviewBadgeReport.StartsWithTitle(posted, title)) return 90;
            if (posted.IndexOf(title, StringComparison.OrdinalIgnoreCase) >= 0) return 75;
            // Otherwise the share of the title's words (three letters or more) found in the
            // caption: half of them give 30, all of them 60.
            var words = Words(title);
            if (words.Length == 0) return 0;
            var captionWords = Words(posted);
            double share = words.Count(w => captionWords.Contains(w)) / (double)words.Length;
            return share < 0.5 ? 0 : (int)Math.Round(60 * share);
        }

        static string[] Words(string text)
        {
            return Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]{3,}").Cast<Match>().Select(m => m.Value).Distinct().ToArray();
        }
    }
}
