/*
 * Decides whether one more scheduled post fits on a platform's day in the native Planner, given a
 * move to a new UTC time. EvaluateRange validates a multi-week Planner observation, narrows it to
 * the target day and passes that to Evaluate. Evaluate checks the binding, timezone proof and day,
 * then counts same-platform cards on that day. It leaves out the post being moved and applies a
 * limit of two cards plus a clash check on exact times. Every failed check returns the same "none"
 * result with DayObserved false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolleRia
{
    /// <summary>
    /// Accepts only bounded, unambiguous native Planner observations.
    /// </summary>
    public static class MetaPlannerDayCapacityEvaluator
    {
        /// <summary>
        /// Same window as the evidence check: from five minutes before now to one minute after, UTC
        /// only.
        /// </summary>
        private static bool Fresh(DateTime value, DateTime now)
        {
            return value.Kind == DateTimeKind.Utc && value > now.AddMinutes(-5)
                && value <= now.AddMinutes(1);
        }
        private static bool Date(string value, out DateTime date)
        {
            return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date);
        }
        /// <summary>
        /// Combines the card's date with a 12-hour time such as "9:05  PM" (whitespace collapsed to
        /// "9:05 PM", giving 21:05 local) and converts it to UTC in the zone.
        /// </summary>
        private static DateTime? Clock(MetaPlannerCardObservation card, TimeZoneInfo zone)
        {
            DateTime day;
            if (!Date(card.Date, out day))
                return null;
            DateTime local;
            string time = Regex.Replace((card.TimeText ?? "").Trim(), @"\s+", " ");
            if (!DateTime.TryParseExact(time, new[] { "h:mm tt", "hh:mm tt" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out local))
                return null;
            var wall = DateTime.SpecifyKind(day.AddHours(local.Hour).AddMinutes(local.Minute),
                DateTimeKind.Unspecified);
            // Wall times skipped or repeated by a daylight-saving change give null; Evaluate then
            // counts that card's time as unknown.
            return zone.IsInvalidTime(wall) || zone.IsAmbiguousTime(wall)
                ? (DateTime?)null
                : TimeZoneInfo.ConvertTimeToUtc(wall, zone);
        }
        public static MetaPlannerDayCapacity EvaluateRange(MetaNativeScheduleEnvelope envelope,
            MetaPlannerTimeZoneProof proof, UnifiedCorrectionAction action, string zone, DateTime now)
        {
            var none = new MetaPlannerDayCapacity
            {
                Reason = "A fresh bounded Planner range covering this exact day is required."
            };
            if (envelope == null || envelope.SchemaVersion != 1 || envelope.Range == null
                || envelope.Range.Observation == null || envelope.Range.Weeks == null || action == null
                || !action.NewUtc.HasValue)
                return none;
            var r = envelope.Range;
            var obs = r.Observation;
            DateTime from, through;
            TimeSpan span;
            // The range may hold at most 2000 cards and must be readable and traversal-verified.
            if (!obs.Readable || !obs.RenderedTraversalVerified || obs.Cards == null
                || obs.Cards.Count > 2000 || !Date(obs.FromDate, out from)
                || !Date(obs.ThroughDate, out through) || through < from)
                return none;
            span = through - from;
            // Days counts the gap, so 34 allows 35 calendar days; between one and six weeks must
            // be present.
            if (span.Days > 34 || r.Weeks.Count < 1 || r.Weeks.Count > 6)
                return none;
            TimeZoneInfo tz;
            try { tz = TimeZoneInfo.FindSystemTimeZoneById(zone); }
            catch { return none; }
            if (action.NewUtc.Value.Kind != DateTimeKind.Utc)
                return none;
            // The target day is the new time's local date in the requested zone.
            var local = TimeZoneInfo.ConvertTimeFromUtc(action.NewUtc.Value, tz);
            DateTime day = local.Date;
            if (day < from || day > through)
                return none;

            // Holds the previous week's end so each week must start the next day, leaving no gaps.
            DateTime? expected = null;
            MetaPlannerWeekObservation target = null;
            foreach (var w in r.Weeks)
            {
                DateTime ws, we;
                // Each week spans exactly seven days, was read at least twice and is not
                // timestamped more than a minute ahead.
                if (w == null || !Date(w.FromDate, out ws) || !Date(w.ThroughDate, out we)
                    || (we - ws).Days != 6 || w.Passes < 2 || w.CardCount < 0
                    || w.ObservedUtc.Kind != DateTimeKind.Utc
                    || w.ObservedUtc > now.AddMinutes(1)
                    || (expected.HasValue && ws != expected.Value.AddDays(1)))
                    return none;
                // The first week must start on or before the range start.
                if (!expected.HasValue && ws > from)
                    return none;
                expected = we;
                if (day >= ws && day <= we)
                    target = w;
            }
            // The last week must reach the range end, and the week holding the target day must
            // itself be fresh.
            if (!expected.HasValue || expected.Value < through || target == null
                || !Fresh(target.ObservedUtc, now))
                return none;

            // One malformed card anywhere in the range refuses the whole evaluation.
            foreach (var card in obs.Cards)
            {
                DateTime day2;
                if (card == null || !Date(card.Date, out day2) || day2 < from || day2 > through
                    || !new[] { "Facebook", "Instagram" }.Contains(card.Platform)
                    || !new[] { "scheduled", "published", "unknown" }.Contains(card.Kind))
                    return none;
            }
            // Cards are matched by comparing their date text with this exact string.
            string day3 = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Uses the target week's observation time, so Evaluate's freshness test reflects when
            // that week was read.
            var sampled = new MetaNativeScheduleEnvelope
            {
                SchemaVersion = 1,
                WorkspaceId = envelope.WorkspaceId,
                PageId = envelope.PageId,
                InstagramId = envelope.InstagramId,
                Planner = new MetaPlannerObservation
                {
                    Readable = true,
                    RenderedTraversalVerified = true,
                    ObservedUtc = target.ObservedUtc,
                    FromDate = day3,
                    ThroughDate = day3,
                    Cards = new List<MetaPlannerCardObservation>(obs.Cards.Where(c => c.Date == day3)),
                },
            };
            return Evaluate(sampled, proof, action, zone, now);
        }

        public static MetaPlannerDayCapacity Evaluate(MetaNativeScheduleEnvelope envelope,
            MetaPlannerTimeZoneProof proof, UnifiedCorrectionAction action, string zone, DateTime now)
        {
            var none = new MetaPlannerDayCapacity
            {
                Reason = "A fresh fully rendered native day and verified Planner timezone are required."
            };
            if (envelope == null || envelope.Planner == null || proof == null || action == null
                || now.Kind != DateTimeKind.Utc)
                return none;
            // The action must be a future ScheduleUpdate for this binding, with AccountId matching
            // the Page id for Facebook and the Instagram id otherwise.
            if (!MetaNativeScheduleEvidence.ValidBinding(envelope.WorkspaceId, envelope.PageId,
                    envelope.InstagramId)
                || action.WorkspaceId != envelope.WorkspaceId
                || !new[] { "Facebook", "Instagram" }.Contains(action.Platform)
                || action.AccountId != (action.Platform == "Facebook" ? envelope.PageId : envelope.InstagramId)
                || action.Kind != "ScheduleUpdate" || !action.NewUtc.HasValue
                || action.NewUtc.Value.Kind != DateTimeKind.Utc
                || action.NewUtc.Value <= now)
                return none;
            var p = envelope.Planner;
            // A single-day view allows at most 500 cards; the timezone proof must bind the same
            // three ids and the requested zone, be fresh and be one of two accepted kinds.
            if (!p.Readable || !p.RenderedTraversalVerified || p.Cards == null || p.Cards.Count > 500
                || !Fresh(p.ObservedUtc, now)
                || proof.WorkspaceId != envelope.WorkspaceId
                || proof.PageId != envelope.PageId || proof.InstagramId != envelope.InstagramId
                || proof.TimeZoneId != zone || !Fresh(proof.ObservedUtc, now)
                || !new[] { "platform-labelled-zone", "verified-native-schedule-roundtrip" }
                    .Contains(proof.EvidenceKind))
                return none;
            TimeZoneInfo timezone;
            try { timezone = TimeZoneInfo.FindSystemTimeZoneById(zone); }
            catch { return none; }
            DateTime from, through;
            // At most seven calendar days may be observed.
            if (!Date(p.FromDate, out from) || !Date(p.ThroughDate, out through) || through < from
                || (through - from).Days > 6)
                return none;
            var local = TimeZoneInfo.ConvertTimeFromUtc(action.NewUtc.Value, timezone);
            DateTime day = local.Date;
            if (day < from || day > through)
                return none;
            // Only cards on the target day and the action's own platform count toward capacity.
            var sameDay = new List<MetaPlannerCardObservation>();
            foreach (var card in p.Cards)
            {
                DateTime cardDay;
                if (card == null || !Date(card.Date, out cardDay) || cardDay < from
                    || cardDay > through
                    || !new[] { "Facebook", "Instagram" }.Contains(card.Platform)
                    || !new[] { "scheduled", "published", "unknown" }.Contains(card.Kind))
                    return none;
                if (cardDay == day && card.Platform == action.Platform)
                    sameDay.Add(card);
            }
            // Empty when the action has no remote id, so nothing is excluded.
            var sameIdentity = sameDay.Where(c => !string.IsNullOrWhiteSpace(action.RemoteId)
                && c.RemoteId == action.RemoteId).ToList();
            // The post being moved is dropped only when it is the single match, is a corroborated
            // scheduled card and shows the old time. Two matches, or a displayed time different
            // from OldUtc, keep it counted.
            if (sameIdentity.Count == 1 && sameIdentity[0].Kind == "scheduled"
                && sameIdentity[0].ScheduledIdentityCorroborated && action.OldUtc.HasValue
                && action.OldUtc.Value.Kind == DateTimeKind.Utc
                && Clock(sameIdentity[0], timezone) == action.OldUtc)
                sameDay.Remove(sameIdentity[0]);
            // Two cards is the limit: one other card leaves room, while two block the addition.
            bool roomBeforeTarget = sameDay.Count < 2;
            // Any remaining card whose time cannot be read, or that equals the new time exactly,
            // makes the target time unavailable.
            bool targetClear = sameDay.All(c => Clock(c, timezone).HasValue
                && Clock(c, timezone) != action.NewUtc);
            return new MetaPlannerDayCapacity
            {
                DayObserved = true,
                OccupiedCards = sameDay.Count,
                DailyLimitAllowsAddition = roomBeforeTarget,
                TargetTimeAvailable = roomBeforeTarget && targetClear,
                Reason = !roomBeforeTarget
                    ? "Two or more native cards already occupy this platform's target day."
                    : !targetClear ? "Daily room exists, but an occupied card's time is unknown or overlaps the target."
                    : "The bounded native day has room at this time; combine with app-job reservations and exact source checks before any write."
            };
        }
    }
}
