/*
 * Returns true only when a provenance string exactly matches one of two fixed, case-sensitive
 * values; null gives false.
 */
using System;

namespace SolleRia
{
    public static class ScheduleRefreshPresentation
    {
        public static bool IsNative(string provenance)
        {
            return string.Equals(provenance, "browser-visible", StringComparison.Ordinal)
                || string.Equals(provenance, "current-visible-page", StringComparison.Ordinal);
        }
    }
}
