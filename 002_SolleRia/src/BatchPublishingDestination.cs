using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolleRia
{
    /// <summary>
    /// One platform's settings in the batch dialog: whether it is posted automatically, its text
    /// and the release time given to each video.
    /// </summary>
    public sealed class BatchPublishingDestination
    {
        public string Platform { get; set; }
        public bool Automatic { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        // The release time as "HH:mm" in the workspace zone.
        public string Time { get; set; }
        public string IdealTime { get; set; }
        public bool UsesSetTime { get; set; }
        // Null until the platform asks whether an existing copy may be changed.
        public bool? ChangeExisting { get; set; }
        // Each video gets its own copy, so a time set for one video never reaches another.
        public BatchPublishingDestination Clone() { return (BatchPublishingDestination)MemberwiseClone(); }
    }

    /// <summary>
    /// A video of the batch with the platforms it still goes to. The playable path is set only for
    /// a prepared copy, which the batch removes when it ends.
    /// </summary>
    public sealed class BatchPublishingVideoDestination
    {
        public Video Video { get; private set; }
        public long Length { get; private set; }
        public List<string> Platforms { get; private set; }
        public string PlayablePath { get; private set; }
        // The dialog session that planned the video; a newer session makes it stale.
        public object Session { get; private set; }
        public BatchPublishingVideoDestination(Video video, long length, IEnumerable<string> platforms, string playablePath)
        {
            Video = video; Length = length; Platforms = (platforms ?? Enumerable.Empty<string>()).ToList(); PlayablePath = playablePath;
        }
        public BatchPublishingVideoDestination(Video video, long length, IEnumerable<string> platforms, object session)
            : this(video, length, platforms, (string)null) { Session = session; }
    }

    /// <summary>Release clock text of the batch: 24-hour "HH:mm", the form slots are saved in.</summary>
    internal static class BatchReleaseClock
    {
        internal static string Hhmm(DateTime time) { return time.ToString("HH:mm", CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Days of the automatic release slots, counted from today: day 0 is today, day 1 tomorrow.
    /// </summary>
    internal static class AutomaticSlots
    {
        // The key of a day, for example "2025-03-09".
        internal static string Key(DateTime day) { return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        // The label shown for a day, for example "Sun, Mar 9".
        internal static string Display(DateTime day) { return day.ToString("ddd, MMM d", CultureInfo.InvariantCulture); }
        internal static DateTime Date(int dayNumber) { return DateTime.Today.AddDays(dayNumber); }
        /// <summary>
        /// The day number of an assigned release. A bare clock time such as "18:00" is today's
        /// slot; a value starting with a day key counts the days from today to it.
        /// </summary>
        internal static int DayNumber(string assigned)
        {
            DateTime day;
            if (assigned != null && assigned.Length >= 10 && DateTime.TryParseExact(assigned.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                return Math.Max(0, (day.Date - DateTime.Today).Days);
            return 0;
        }
    }
}
