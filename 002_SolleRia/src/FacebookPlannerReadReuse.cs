/*
 * Decides which dates a Facebook planner read must request and whether an earlier range read
 * already covers them. Both methods count target and reference together only within one
 * Sunday-started week. A reusable range must also contain a seven-day week read in two passes that
 * holds both days.
 */
using System;
using System.Globalization;
using System.Linq;

namespace SolleRia
{
    public static class FacebookPlannerReadReuse
    {
        public static DateTime[] RequestDates(DateTime target, DateTime reference, bool needsReference)
        {
            target = target.Date; reference = reference.Date;
            // Subtracting DayOfWeek moves each date back to its Sunday, because Sunday is 0; equal
            // Sundays mean the two days share a week.
            bool sameWeek = target.AddDays(-(int)target.DayOfWeek) == reference.AddDays(-(int)reference.DayOfWeek);
            // For example, a Thursday target with the Monday before it gives [Monday, Thursday],
            // while a reference in another week gives [target, target].
            return needsReference && sameWeek
                ? new[] { target < reference ? target : reference, target > reference ? target : reference }
                : new[] { target, target };
        }

        public static bool Covers(MetaPlannerRangeObservation range, DateTime target, DateTime reference)
        {
            if (range == null || range.Observation == null || !range.Observation.Readable ||
                !range.Observation.RenderedTraversalVerified || range.Weeks == null) return false;
            var culture = CultureInfo.InvariantCulture;
            var style = DateTimeStyles.None;
            DateTime start, end;
            // Any bound that does not parse as exact yyyy-MM-dd makes the range fail instead of
            // throwing.
            if (!DateTime.TryParseExact(range.Observation.FromDate, "yyyy-MM-dd", culture, style, out start) ||
                !DateTime.TryParseExact(range.Observation.ThroughDate, "yyyy-MM-dd", culture, style, out end) ||
                target.Date < start || target.Date > end || reference.Date < start || reference.Date > end) return false;
            return range.Weeks.Any(w => w != null && w.Passes == 2 && DateTime.TryParseExact(w.FromDate, "yyyy-MM-dd", culture, style, out var wstart) &&
                DateTime.TryParseExact(w.ThroughDate, "yyyy-MM-dd", culture, style, out var wend) && wend == wstart.AddDays(6) &&
                target.Date >= wstart && target.Date <= wend && reference.Date >= wstart && reference.Date <= wend);
        }
    }
}
