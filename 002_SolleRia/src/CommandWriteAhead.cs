/*
 * Checks for a saved delivery record before a dispatch and validates requested release times.
 * HasPrimary returns true for a non-empty record file and false when nothing is present. It throws
 * when the file is empty or when other entries share its name prefix. Block returns a reason a
 * time is refused, or null when allowed.
 */
using System;
using System.IO;
using System.Linq;

namespace SolleRia
{
    internal static class CommandWriteAhead
    {
        internal const string NotStarted = "Needs attention · No dispatch was recorded. MM can try on the next check.";

        internal static bool HasPrimary(string path)
        {
            string name = Path.GetFileName(path);
            // The prefix search finds the file and any companions such as name plus ".tmp" in one
            // listing.
            var files = Directory.GetFileSystemEntries(Path.GetDirectoryName(path), name + "*").Select(Path.GetFileName).ToList();
            if (files.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                // FileShare.ReadWrite lets this check open the file while another handle writes
                // it.
                using (FileStream file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (file.Length == 0)
                    {
                        throw new IOException("The saved delivery record is empty.");
                    }
                }
                return true;
            }
            // A lock file alone is tolerated; "record.tmp" beside a missing "record" throws.
            if (files.Any(f => f.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase) && !string.Equals(f, name + ".lock", StringComparison.OrdinalIgnoreCase)))
            {
                throw new IOException("A saved delivery record needs recovery before another attempt.");
            }
            return false;
        }
    }

    internal static class CommandDispatchWindow
    {
        internal static string Block(string platform, DateTime target, DateTime now)
        {
            // Non-UTC times are refused like past times.
            if (target.Kind != DateTimeKind.Utc || now.Kind != DateTimeKind.Utc || target <= now)
                return "Choose a future release time.";
            if (!Engine.IsPostingSlot(target))
                return "Choose a five-minute posting time, such as 7:00, 7:05 or 7:10.";
            if (platform == "YouTube")
                return target < now.AddMinutes(10) ? "YouTube needs at least 10 minutes before release." : null;
            if (platform == "Instagram" || platform == "Facebook" || platform == "TikTok")
            {
                int days = platform == "Facebook" ? 28 : 30;
                // For Facebook at 10:00, a 10:20 target is under 30 minutes and is refused.
                if (target < now.AddMinutes(30) || target > now.AddDays(days))
                    return "Choose a " + platform + " release between 30 minutes and " + days + " days ahead.";
            }
            return null;
        }
    }
}
