using System;

namespace SolleRia
{
    /// <summary>
    /// Which studio-calendar rows the planner shows for a range: rows of the workspace, not hidden,
    /// cancelled or deleted, whose day falls in start..end. The day is the exact time in the
    /// schedule's zone, else the day the studio showed.
    /// </summary>
    internal sealed class StudioCalendarOverview
    {
        internal bool Display(WorkspaceScheduleItem item, string workspace, DateTime start, DateTime end, TimeZoneInfo zone)
        {
            if (item == null || item.WorkspaceId != workspace || item.HiddenFromCalendar || item.Status == "Cancelled" || item.Status == "Deleted") return false;
            DateTime? day = item.ScheduledUtc.HasValue
                ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(item.ScheduledUtc.Value.ToUniversalTime(), DateTimeKind.Utc), zone).Date
                : StudioCalendarCache.Day(item.Provenance, item.ObservedDateText);
            return day.HasValue && day.Value >= start.Date && day.Value <= end.Date;
        }
    }
}
