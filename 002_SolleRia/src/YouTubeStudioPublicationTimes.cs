using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace SolleRia
{
    /// <summary>
    /// Gives YouTube Studio content-list rows an exact time where the list shows a day and a
    /// clock but no instant. The clock is read in the schedule's time zone.
    /// </summary>
    internal sealed class YouTubeStudioPublicationTimes
    {
        /// <summary>
        /// Only rows of owner's list whose day lies in start..end are given a time; rows that
        /// already carry one, or whose day or clock does not parse, are left alone.
        /// </summary>
        internal Task Resolve(List<StudioCalendarRow> rows, string owner, DateTime start, DateTime end, TimeZoneInfo zone)
        {
            if (rows == null || string.IsNullOrWhiteSpace(owner)) return Task.FromResult(0);
            foreach (var row in rows)
            {
                DateTime local;
                if (!string.IsNullOrWhiteSpace(row.utc) || string.IsNullOrWhiteSpace(row.clock)) continue;
                // The same form as a studio clock read elsewhere: "2025-03-05 3:00 PM".
                if (!DateTime.TryParseExact(row.date + " " + row.clock.Trim(), "yyyy-MM-dd h:mm tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out local)) continue;
                if (local.Date < start.Date || local.Date > end.Date || zone.IsInvalidTime(local)) continue;
                row.utc = TimeZoneInfo.ConvertTimeToUtc(local, zone).ToString("o", CultureInfo.InvariantCulture);
            }
            return Task.FromResult(0);
        }
    }
}
