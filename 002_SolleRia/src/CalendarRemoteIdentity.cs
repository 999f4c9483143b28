/*
 * Decides whether a post seen on a platform and a planner entry are the same item, and which of
 * the two should be shown. It also maps a remote id to a source group. For Facebook, Canonical
 * turns an https facebook.com reel permalink into its numeric id. MatchesPlannerEntry compares
 * that canonical id, and SourceGroup looks it up, so a raw remote id and a reel link resolve to
 * the same key.
 */
#pragma warning disable 0618
using System;
using System.Text.RegularExpressions;

namespace SolleRia
{
    // Remote-key normalization for Calendar overlap.
    public static class CalendarRemoteIdentity
    {
        internal static bool MatchesPlannerEntry(WorkspaceScheduleItem planner, string platform, string account,
                                                 string remote, string url, string title, DateTime? time)
        {
            if (planner.Platform != platform || planner.AccountId != account) return false;
            string observed = Canonical(platform, remote, url);
            // Ids decide the match only when both sides have one. Otherwise the entries match on
            // an exact scheduled time plus an identical, non-blank title.
            if (!string.IsNullOrEmpty(planner.RemoteId) && !string.IsNullOrEmpty(observed))
                return planner.RemoteId == observed;
            return planner.ScheduledUtc.HasValue && planner.ScheduledUtc == time &&
                !string.IsNullOrWhiteSpace(title) && planner.Title == title;
        }

        internal static bool PreferPlannerEntry(WorkspaceScheduleItem planner, string status,
                                                DateTime observed, DateTime? time)
        {
            // Material platform state or a newer observation wins over the planner entry.
            if (status == "Published" || status == "Cancelled" || status == "Deleted") return false;
            // The comparison is strict, so an observation at the same instant as the planner's
            // leaves the planner entry in play. ToUniversalTime treats Unspecified-kind values as
            // local.
            if (planner.ObservedUtc.ToUniversalTime() < observed.ToUniversalTime()) return false;
            if (planner.Status == "Published" && !string.IsNullOrEmpty(planner.RemoteId))
                return true;
            // Example: a Scheduled planner entry at 10:00 against a platform time of 11:00 means
            // the planner wins. A platform time of 10:00 means the platform wins.
            return planner.ScheduledUtc.HasValue && (!time.HasValue ||
                (planner.Status == "Scheduled" && planner.ScheduledUtc != time));
        }

        public static string SourceGroup(string platform, string remoteId, string permalink, Func<string, string> lookup)
        {
            string remote = lookup(remoteId);
            if (remote != null) return remote;
            string canonical = Canonical(platform, remoteId, permalink);
            // Skips the second lookup when canonicalization changed nothing, because that key
            // already returned null.
            return canonical == remoteId ? null : lookup(canonical);
        }

        public static string Canonical(string platform, string remoteId, string permalink)
        {
            if (platform != "Facebook" || string.IsNullOrWhiteSpace(permalink)) return remoteId;
            Uri u;
            if (!Uri.TryCreate(permalink, UriKind.Absolute, out u) || u.Scheme != "https" ||
                (u.Host != "www.facebook.com" && u.Host != "facebook.com" && u.Host != "m.facebook.com"))
                return remoteId;
            var m = Regex.Match(u.AbsolutePath, "^/reel/([0-9]{1,40})/?$");
            return m.Success ? m.Groups[1].Value : remoteId;
        }
    }
}
#pragma warning restore 0618
