/*
 * Data shapes for analytics reports that cover a fixed window of days, their daily rows and their
 * audience breakdowns, along with validation rules. Fits checks a report against a window length
 * and the current time. ValidFor checks one breakdown against its parent report, either as a
 * same-length period or as a snapshot taken on a single day. MetaAnalyticsData holds Facebook and
 * Instagram follower totals, daily points and the set of Instagram days that failed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

namespace SolleRia
{
    public sealed class StudioPeriodDay
    {
        public string Date;
        public long? Views;
        public long? Likes;
        public long? Comments;
        public long? Followers;
    }
    public sealed class StudioAudienceValue
    {
        public string Name;
        public decimal Value;
        public bool LessThan;
    }
    public sealed class StudioAudienceBreakdown
    {
        public string Kind;
        public string Basis;
        public string Unit;
        public string Start;
        public string End;
        public string AsOf;
        public string Unavailable;
        public List<StudioAudienceValue> Values = new List<StudioAudienceValue>();
        /// <summary>
        /// Accepts only the exact yyyy-MM-dd form under the invariant culture, so values like
        /// "2024-1-5" or ones with a time part fail.
        /// </summary>
        static bool ParseDay(string value, out DateTime day)
        {
            return DateTime.TryParseExact(value, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out day);
        }
        /// <summary>
        /// Both ranges are inclusive, so the report must span exactly 7, 28 or 90 days and the
        /// breakdown the same count, ending no later than today in UTC. For "TikTok" the two end
        /// days may differ by up to 3, so a 28-day breakdown ending two days before the report's
        /// end passes; for every other platform the ends must match.
        /// </summary>
        bool MatchesPeriod(StudioPeriodReport report)
        {
            DateTime start, end, reportStart, reportEnd;
            if (!ParseDay(Start, out start) || !ParseDay(End, out end) ||
                !ParseDay(report.Start, out reportStart) ||
                !ParseDay(report.End, out reportEnd))
                return false;
            var days = (reportEnd - reportStart).Days + 1;
            if (days != 7 && days != 28 && days != 90) return false;
            if ((end - start).Days + 1 != days) return false;
            if (end > DateTime.UtcNow.Date) return false;
            var grace = report.Platform == "TikTok" ? 3 : 0;
            return Math.Abs((end - reportEnd).Days) <= grace;
        }
        /// <summary>
        /// A breakdown with AsOf set counts as a snapshot: Start and End must both be empty and
        /// AsOf must not be in the future. Without AsOf it must match the report's period.
        /// </summary>
        internal bool ValidFor(StudioPeriodReport report)
        {
            if (report == null ||
                (Kind != "regions" && Kind != "age" && Kind != "gender") ||
                string.IsNullOrWhiteSpace(Basis) ||
                (Unit != "percent" && Unit != "count"))
                return false;
            DateTime day;
            var exactPeriod = string.IsNullOrEmpty(AsOf) ? MatchesPeriod(report) :
                (string.IsNullOrEmpty(Start) && string.IsNullOrEmpty(End) &&
                 DateTime.TryParseExact(AsOf, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out day) &&
                 day.Date <= DateTime.UtcNow.Date);
            if (!exactPeriod) return false;
            // A breakdown marked unavailable is valid only when it carries no values.
            if (!string.IsNullOrWhiteSpace(Unavailable))
                return Values == null || Values.Count == 0;
            // Allows 1 to 250 values. LessThan needs a positive value, percent values stay within
            // 0..100, and count values must be whole numbers.
            if (Values == null || Values.Count == 0 || Values.Count > 250 ||
                !Values.All(v => v != null && !string.IsNullOrWhiteSpace(v.Name) &&
                    v.Value >= 0 && (!v.LessThan || v.Value > 0) &&
                    (Unit != "percent" || v.Value <= 100) &&
                    (Unit != "count" || decimal.Truncate(v.Value) == v.Value)))
                return false;
            // Names must be unique after trimming, ignoring case, so "US" and " us" collide and
            // the breakdown is rejected.
            return Values.Select(v => v.Name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() == Values.Count;
        }
    }
    public sealed class StudioPeriodReport
    {
        public string Platform, Owner, Start, End;
        public long? Views, Likes, Comments, Followers;
        public DateTime ReceivedUtc;
        public List<StudioPeriodDay> Daily = new List<StudioPeriodDay>();
        public List<StudioAudienceBreakdown> Breakdowns =
            new List<StudioAudienceBreakdown>();
        /// <summary>
        /// The inclusive span must equal days, and End must fall from four days before now's date
        /// up to that date itself.
        /// </summary>
        internal bool Fits(int days, DateTime now)
        {
            DateTime s, e;
            if (!DateTime.TryParseExact(Start, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out s) ||
                !DateTime.TryParseExact(End, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out e) ||
                (e - s).Days != days - 1 || e > now.Date ||
                e < now.Date.AddDays(-4))
                return false;
            // A null Daily is replaced with an empty list, so calling this method can change the
            // report.
            if (Daily == null) Daily = new List<StudioPeriodDay>();
            // Each daily date must parse and lie within Start..End. An ordinal string comparison
            // orders correctly here because both sides use the fixed-width yyyy-MM-dd form.
            if (string.IsNullOrWhiteSpace(Owner) ||
                Daily.Count > days || !Daily.All(d => d != null &&
                    DateTime.TryParseExact(d.Date, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out s) &&
                    string.CompareOrdinal(d.Date, Start) >= 0 &&
                    string.CompareOrdinal(d.Date, End) <= 0))
                return false;
            // Dates must not repeat, and the report needs at least one total or one daily row.
            return Daily.Select(d => d.Date).Distinct().Count() == Daily.Count &&
                (Views.HasValue || Likes.HasValue || Comments.HasValue ||
                    Followers.HasValue || Daily.Count > 0);
        }
    }
    public sealed class MetaAnalyticsData
    {
        public string PageId { get; set; }
        public string InstagramId { get; set; }
        public long? FacebookFollowers { get; set; }
        public long? InstagramFollowers { get; set; }
        public DateTime ReceivedUtc { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Created in the constructor and never replaced from outside, so callers add to this set
        /// rather than assign it.
        /// </summary>
        public HashSet<DateTime> FailedInstagramDates { get; private set; }
        public List<string> CompletedPlatforms { get; set; }
        public List<AnalyticsDailyPoint> Daily { get; set; }
        public MetaAnalyticsData()
        {
            FailedInstagramDates = new HashSet<DateTime>();
            CompletedPlatforms = new List<string>();
            Daily = new List<AnalyticsDailyPoint>();
        }
    }
}
