/*
 * Suggests one four-hour posting window per platform from an account's own history and turns it
 * into a concrete local draft time, and tracks where a time field's value came from. Read collects
 * publish-time samples for the connected account from stored platform data and passes them to
 * Rank. Rank scores windows by how posts inside them compare with same-age posts published at
 * other hours, and falls back to clustering recent supporter comments when no window clears the
 * bar. AvailableTime then picks a free five-minute slot inside the chosen window.
 * PostingTimeSource labels the field and records operator edits; its applying flag keeps Apply's
 * own change from counting as one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SolleRia {
    // Timing advice is deliberately read-only: it turns already-observed audience
    // behavior into one ordinary draft time. It never posts or reschedules.
    internal static class PostingTimeInsights {

        /// <summary>
        /// Sorts the values and averages the two middle elements; for an odd count both indexes are
        /// the same element, e.g. [1,3,5,9] gives (3+5)/2 = 4. Every caller checks the count first,
        /// so the input is never empty here.
        /// </summary>
        private static double Median(IEnumerable<double> values) {
            double[] v = values.OrderBy(x => x).ToArray();
            return (v[(v.Length - 1) / 2] + v[v.Length / 2]) / 2;
        }

        /// <summary>
        /// Returns null without an account. Only samples with UTC stamps 3 to 56 days old,
        /// non-negative values and ids are kept, and duplicate ids keep their first entry. Age is
        /// whole weeks since posting: the cast truncates TotalDays before the integer division, so
        /// 20.9 days gives 20 / 7 = 2.
        /// </summary>
        internal static PostingTimeWindow Rank(string platform, IEnumerable<PostingTimeSample> samples,
            string metric, IEnumerable<SupporterComment> comments, string workspace, string account,
            TimeZoneInfo zone, DateTime now) {
            if (string.IsNullOrWhiteSpace(account)) return null;
            var posts = samples.Where(p => p.Utc.Kind == DateTimeKind.Utc
                && p.Utc >= now.AddDays(-56) && p.Utc <= now.AddDays(-3)
                && p.Value >= 0 && !string.IsNullOrEmpty(p.Id))
                .GroupBy(p => p.Id).Select(g => g.First())
                .Select(p => new { local = TimeZoneInfo.ConvertTimeFromUtc(p.Utc, zone),
                    age = (int)(now - p.Utc).TotalDays / 7, value = p.Value }).ToList();
            // A window wins only if its median ratio is strictly above 1.2 and strictly above any
            // earlier winner. On a tie, the window that comes earlier in the list stays.
            double best = 1.2; PostingTimeWindow bestWindow = null;
            foreach (int hour in new[] { 0, 4, 8, 12, 16, 20, 2, 6, 10, 14, 18 }) {
                // Windows cover [hour, hour + 4) in local time, e.g. hour 14 takes posts from
                // 14:00 through 17:59.
                var inWindow = posts.Where(p => p.local.Hour >= hour && p.local.Hour < hour + 4);
                var deviations = new List<double>(); var days = new HashSet<DateTime>();
                var minuteDeviations = new List<double>();
                foreach (var age in inWindow.GroupBy(p => p.age)) {
                    // The baseline for each age week is the posts of that same week published
                    // outside the window. Weeks with fewer than three such posts, or a median
                    // below 1, are skipped, which keeps the ratio from dividing by zero or by tiny
                    // counts.
                    var others = posts.Where(p => p.age == age.Key && (p.local.Hour < hour || p.local.Hour >= hour + 4)).ToList();
                    if (others.Count < 3) continue;
                    double cohort = Median(others.Select(p => (double)p.value));
                    if (cohort < 1) continue;
                    foreach (var post in age) {
                        // A post with 300 views against a cohort median of 200 scores 1.5. Its
                        // minute offset is measured from the window start, so 9:40 in window 8
                        // gives 100.
                        deviations.Add(post.value / cohort); days.Add(post.local.Date);
                        minuteDeviations.Add(post.local.TimeOfDay.TotalMinutes - hour * 60);
                    }
                }
                // A window needs at least three scored posts spread over at least three different
                // local dates.
                if (deviations.Count < 3 || days.Count < 3) continue;
                double typical = Median(deviations);
                if (typical <= best) continue;
                best = typical;
                // FromPosts marks the performance-based result. CanPrefill accepts only these.
                bestWindow = new PostingTimeWindow {
                    Platform = platform, Hour = hour, PreferredMinute = PreferredSlot(Median(minuteDeviations)),
                    FromPosts = true,
                    Evidence = string.Format(CultureInfo.CurrentCulture,
                        "{0} posts · typically {1:0.0}× the {2} of similar-age posts published at other times.",
                        deviations.Count, typical, metric)
                };
            }
            if (bestWindow != null) return bestWindow;

            // Fallback: comments for the same workspace, platform and account, not marked missing,
            // with comment and post ids and UTC stamps from the last 28 days. Duplicate comment
            // ids are dropped.
            var observed = comments.Where(c => c.Workspace == workspace && c.Platform == platform
                && c.Account == account && !c.Missing && !string.IsNullOrEmpty(c.Id) && !string.IsNullOrEmpty(c.PostId)
                && c.CreatedUtc.Kind == DateTimeKind.Utc && c.CreatedUtc >= now.AddDays(-28) && c.CreatedUtc <= now)
                .GroupBy(c => c.Id).Select(g => g.First())
                .Select(c => new { local = TimeZoneInfo.ConvertTimeFromUtc(c.CreatedUtc, zone), c.PostId }).ToList();
            if (observed.Count < 10) return null;
            // Buckets comments by aligned four-hour block, e.g. 14:xx gives block 3, which is
            // window 12.
            var quarter = observed.GroupBy(c => c.local.Hour / 4).OrderByDescending(g => g.Count()).ToList();
            var peak = quarter[0];
            // The busiest block needs at least 5 comments and at least a third of all observed
            // comments, on 3 or more dates across 2 or more posts. It must also be strictly busier
            // than the next block, so a tie yields no window.
            if (peak.Count() < 5 || peak.Count() * 3 < observed.Count
                || peak.Select(c => c.local.Date).Distinct().Count() < 3
                || peak.Select(c => c.PostId).Distinct().Count() < 2
                || (quarter.Count > 1 && peak.Count() == quarter[1].Count())) return null;
            // FromPosts stays false here, so comment-based windows are labelled but never
            // prefilled. Minute offsets are measured from the block start, Key × 240.
            return new PostingTimeWindow { Platform = platform, Hour = peak.Key * 4,
                PreferredMinute = PreferredSlot(Median(peak.Select(c => c.local.TimeOfDay.TotalMinutes - peak.Key * 240))),
                Evidence = string.Format("{0} of {1} sampled comments arrived in this window over the past 28 days.",
                    peak.Count(), observed.Count) };
        }

        /// <summary>
        /// Rounds to the nearest five minutes, using .NET's default midpoint-to-even rounding
        /// (112.5 → 22.5 → 22 → 110), and caps at 235 so the slot stays inside the four-hour
        /// window.
        /// </summary>
        private static int PreferredSlot(double minutes) {
            int slot = 5;
            return Math.Min(240 - slot, (int)Math.Round(minutes / slot) * slot);
        }

        /// <summary>
        /// Tries the 48 five-minute offsets from 0 to 235, nearest the preferred minute first; on
        /// equal distance the stable sort keeps the lower offset first. Returns the local time, or
        /// null when no slot fits.
        /// </summary>
        internal static DateTime? AvailableTime(PostingTimeWindow window, DateTime day, TimeZoneInfo zone, DateTime now,
            HashSet<DateTime> occupied) {
            // Unspecified kind makes ConvertTimeToUtc read the value as a time in the given zone;
            // a Local or Utc kind that does not match the zone would make that call throw.
            DateTime anchor = DateTime.SpecifyKind(day.Date.AddHours(window.Hour), DateTimeKind.Unspecified);
            foreach (int offset in Enumerable.Range(0, 48).Select(i => i * 5)
                .OrderBy(i => Math.Abs(i - window.PreferredMinute))) {
                var candidate = anchor.AddMinutes(offset);
                // Skips local times that daylight-saving changes make repeated or nonexistent.
                if (zone.IsAmbiguousTime(candidate) || zone.IsInvalidTime(candidate)) continue;
                var utc = TimeZoneInfo.ConvertTimeToUtc(candidate, zone);
                // The slot must be at least 31 minutes after now, and its UTC value must not
                // already be in occupied.
                if (utc >= now.AddMinutes(31) && !occupied.Contains(utc)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Items missing either a publish stamp or a count are dropped.
        /// </summary>
        private static void Add(List<PostingTimeSample> samples, string id, DateTime? stamp, long? value) {
            if (stamp.HasValue && value.HasValue) samples.Add(new PostingTimeSample { Id = id, Utc = stamp.Value, Value = value.Value });
        }

        /// <summary>
        /// Calls the feature check before reading any account data. An unrecognised platform leaves
        /// account null, so Rank returns null.
        /// </summary>
        internal static PostingTimeWindow Read(string workspace, string platform, TimeZoneInfo zone, DateTime now, IEnumerable<SupporterComment> comments) {
            DesktopLicense.Feature(workspace, "analyticsOptimization");
            string account = null, displayName = null, metric = "views"; var samples = new List<PostingTimeSample>();
            if (platform == "YouTube") {
                var snapshot = AccountConnections.GetCachedYouTubeSnapshot(workspace);
                // The stored YouTube snapshot must belong to this workspace.
                if (snapshot == null || snapshot.Identity == null || snapshot.Identity.WorkspaceId != workspace) return null;
                account = snapshot.Identity.ChannelId; displayName = snapshot.Identity.DisplayName;
                foreach (var video in snapshot.Videos.Where(v => v.ChannelId == account && v.PrivacyStatus == "public"
                    && v.UploadStatus == "processed" && !v.UnavailableOnLastSync && !v.ConfirmedDeletedTest && v.ViewsAvailable))
                    Add(samples, video.Id, video.PublishedAtUtc, video.Views);
            } else if (platform == "TikTok") {
                var tiktok = new TikTokConnectionClient(new TikTokConnectionConfig { BrokerOrigin = TikTokConnectionSettings.Load(workspace) },
                    Path.Combine(Store.DataDirectory, "tiktok-connections"), new MetaBrokerHttpTransport(), url => false);
                var identity = tiktok.GetIdentity(workspace); if (identity == null) return null;
                account = identity.OpenId; displayName = identity.DisplayName;
                var published = tiktok.GetCachedPublished(workspace);
                // Published videos are used only when the stored list belongs to the same account
                // identity.
                if (published != null && published.Identity != null && published.Identity.OpenId == account && published.Videos != null)
                    foreach (var video in published.Videos) Add(samples, video.Id, video.PublishedUtc, video.Views);
            } else if (platform == "Instagram" || platform == "Facebook") {
                var config = MetaConnectionSettings.LoadConfig(workspace) ?? ProductConnections.Bundled.Meta;
                if (config == null) return null;
                var identity = new MetaConnectionClient(config, Path.Combine(Store.DataDirectory, "meta-connections"), new MetaBrokerHttpTransport(), url => false).GetIdentity(workspace); if (identity == null) return null;
                // Instagram is ranked by likes and Facebook by views, matching the metric named in
                // the evidence text.
                bool instagram = platform == "Instagram"; account = instagram ? identity.InstagramId : identity.PageId;
                metric = instagram ? "likes" : "views"; displayName = instagram ? identity.InstagramUsername : identity.PageName;
                var snapshot = MetaConnectionSettings.LoadSnapshot(workspace);
                // Snapshot items count only if the snapshot's identity matches the current
                // account.
                if (snapshot != null && snapshot.Identity != null
                    && (instagram ? snapshot.Identity.InstagramId : snapshot.Identity.PageId) == account) {
                    var read = instagram ? snapshot.InstagramPublished : snapshot.FacebookPublished;
                    if (read != null && read.Items != null) foreach (var video in read.Items.Where(
                        v => v.AccountId == account && v.Platform == platform && v.IsPublished == true))
                            Add(samples, video.Id, video.PublishedUtc, instagram ? video.Likes : video.Views);
                }
            }
            var window = Rank(platform, samples, metric, comments, workspace, account, zone, now);
            // The display name is attached after ranking; Apply uses it to build the label's
            // source text.
            if (window != null) window.AccountName = displayName;
            return window;
        }
    }

    // Keeps every smart-timing path using the same explicit contract: a
    // computed or keyboard-adjusted time is prefilled, labelled, and editable;
    // the operator's unsaved manual edit always wins; and a new time's current
    // editable value is never silently overwritten.
    internal sealed class PostingTimeSource {
        /// <summary>
        /// Reads the field's current value; null means the entered date or time is not valid.
        /// </summary>
        private readonly Func<DateTime?> read;
        private string description;
        /// <summary>
        /// True only while Apply sets the field, so FieldEdited ignores the change it triggers.
        /// </summary>
        private bool applying;
        /// <summary>
        /// Last seen time of day, used to tell a clock change apart from a date-only edit.
        /// </summary>
        private TimeSpan? lastTime;
        internal bool Edited { get; private set; }
        internal event Action Changed;

        internal PostingTimeSource(Func<DateTime?> read, string initialSource) {
            this.read = read;
            lastTime = Clock();
            description = initialSource;
        }
        private TimeSpan? Clock() {
            var value = read();
            return value.HasValue ? value.Value.TimeOfDay : (TimeSpan?)null;
        }
        /// <summary>
        /// Shows the time and its source only for accepted posting slots or a saved upload time,
        /// e.g. "7:05 PM · Your custom time". Otherwise it asks for a five-minute time.
        /// </summary>
        internal string Label() {
            var value = read();
            if (!value.HasValue) return "Enter a valid date and time.";
            return Engine.IsPostingSlot(value.Value) || description == "Saved upload time"
                ? value.Value.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture) + " · " + description
                : "Choose a five-minute posting time, such as 7:00, 7:05 or 7:10.";
        }
        private void Refresh() { if (Changed != null) Changed(); }
        // An edit that leaves the clock unchanged keeps the computed time's
        // source; once the clock changes, the label reports a custom time.
        internal void FieldEdited() {
            if (applying) return;
            Edited = true;
            var current = Clock();
            if (current.HasValue) {
                // When the field is invalid, the description and lastTime stay as they were, but
                // Edited is still set.
                if (lastTime != current) description = "Your custom time";
                lastTime = current;
            }
            Refresh();
        }
        internal bool CanPrefill(bool newTime, PostingTimeWindow insight, DateTime? initial) {
            // Prefills only a new time from a post-based window, before any edit, while the field
            // still holds its initial value.
            return newTime && insight.FromPosts && !Edited && initial.HasValue && read() == initial;
        }
        internal void Apply(PostingTimeWindow insight, DateTime target, Action<DateTime> setTime) {
            // The finally block clears the flag even if setTime throws, so later operator edits
            // are still recorded.
            applying = true; try { setTime(target); } finally { applying = false; }
            // Recording the applied clock lets a later date-only edit keep this source label.
            lastTime = Clock();
            string src = string.IsNullOrWhiteSpace(insight.AccountName) ? insight.Platform : insight.AccountName + " on " + insight.Platform;
            description = (insight.FromPosts ? "Based on past post performance" : "Based on recent comment activity") + " · " + src;
            Refresh();
        }
    }
}
