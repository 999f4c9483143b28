/*
 * Checks that a Facebook planner's displayed times map to real instants in a given time zone. It
 * does this by matching one unpublished scheduled post's API instant to exactly one planner card
 * read in that zone. Prove first binds the canonical video, then finds the card by one of three
 * paths: a corroborated card ID, a planner-detail payload, or a caption plus date text checked
 * against the expected local time. It converts the card's wall time back to UTC, confirms the
 * reference day through the capacity evaluator, and then marks the card as identified. Each
 * failure is reported by a diagnostic code. ProjectReference turns a fresh proof back into a
 * verified fact, and Candidates ranks reference records to try.
 */
#nullable disable
using System.Linq;

namespace SolleRia
{
    public static class FacebookPlannerTimeZoneCalibration
    {
        /// <summary>
        /// With no Facebook cards visible the result is empty. Native IDs that appear more than
        /// once are dropped. Ranking is: preferred ID 0, ID shown on a card 1, caption shown on a
        /// card 2, otherwise 3. OrderBy keeps input order within a rank, and at most three are
        /// returned.
        /// </summary>
        public static System.Collections.Generic.List<MetaNativeScheduleRecord> Candidates(System.Collections.Generic.IEnumerable<MetaNativeScheduleRecord> records, System.Collections.Generic.IEnumerable<MetaPlannerCardObservation> cards, string page, string preferred)
        {
            var visible = (cards ?? new MetaPlannerCardObservation[0]).Where(c => c != null && c.Platform == "Facebook").ToList();
            if (visible.Count == 0) return new System.Collections.Generic.List<MetaNativeScheduleRecord>();
            return (records ?? new MetaNativeScheduleRecord[0]).Where(r => r != null && r.Platform == "Facebook" && r.AccountId == page && !string.IsNullOrWhiteSpace(r.NativePostId)).GroupBy(r => r.NativePostId).Where(g => g.Count() == 1).Select(g => g.First()).OrderBy(r => r.NativePostId == preferred ? 0 : !visible.Any(c => c.RemoteId == r.NativePostId) ? (!visible.Any(c => c.Caption == r.Caption) ? 3 : 2) : 1).Take(3).ToList();
        }

        /// <summary>
        /// Returns null unless the proof's kind, workspace, page, Instagram account and zone all
        /// match, every time is UTC, the observation is within (now−5 min, now+1 min], the
        /// scheduled instant is after now, the caption is non-blank, and both IDs are 10–30 digits.
        /// RemoteId holds the canonical video ID, while ObservationKey keeps the native post ID.
        /// </summary>
        public static UnifiedCorrectionFact ProjectReference(MetaNativeScheduleEnvelope evidence, string workspace, string page, string instagram, string zone, System.DateTime now)
        {
            var proof = evidence?.PlannerTimeZoneProof;
            if (proof == null || proof.EvidenceKind != "verified-native-schedule-roundtrip" || proof.WorkspaceId != workspace || proof.PageId != page || proof.InstagramId != instagram || proof.TimeZoneId != zone || evidence.WorkspaceId != workspace || evidence.PageId != page || evidence.InstagramId != instagram || now.Kind != System.DateTimeKind.Utc || proof.ObservedUtc.Kind != System.DateTimeKind.Utc || proof.ObservedUtc <= now.AddMinutes(-5) || proof.ObservedUtc > now.AddMinutes(1) || proof.ScheduledUtc == null || proof.ScheduledUtc.Value.Kind != System.DateTimeKind.Utc || proof.ScheduledUtc <= now || string.IsNullOrWhiteSpace(proof.ReferenceCaption) || !System.Text.RegularExpressions.Regex.IsMatch(proof.NativePostId ?? "", "^[0-9]{10,30}$") || !System.Text.RegularExpressions.Regex.IsMatch(proof.CanonicalVideoId ?? "", "^[0-9]{10,30}$")) return null;
            return new UnifiedCorrectionFact { WorkspaceId = workspace, Platform = "Facebook", AccountId = page, RemoteId = proof.CanonicalVideoId, ObservationKey = "Facebook:" + page + ":" + proof.NativePostId, Status = "Scheduled", ScheduledUtc = proof.ScheduledUtc, ObservedUtc = proof.ObservedUtc, Title = proof.ReferenceCaption, ApiVerified = true, MetadataVerified = false };
        }

        /// <summary>
        /// Reports the code, if a callback is given, and returns null, so each check in Prove can
        /// fail in one line.
        /// </summary>
        private static MetaPlannerTimeZoneProof CalibrationFailure(System.Action<string> diagnostic, string code) { if (diagnostic != null) diagnostic(code); return null; }

        public static MetaPlannerTimeZoneProof Prove(MetaNativeScheduleEnvelope evidence, string workspace, string page, string instagram, string zone, System.Collections.Generic.Dictionary<string, object> native, FacebookScheduleObservation api, System.DateTime now, System.Action<string> diagnostic = null)
        {
            // The API observation must be an unpublished post with a UTC scheduled instant,
            // observed within the same five-minute-back, one-minute-ahead window as the other
            // checks.
            if (evidence == null || evidence.WorkspaceId != workspace || evidence.PageId != page || evidence.InstagramId != instagram || !MetaNativeScheduleEvidence.ValidBinding(workspace, page, instagram) || native == null || api == null || api.PageId != page || api.Published != false || api.ScheduledUtc == null || api.ScheduledUtc.Value.Kind != System.DateTimeKind.Utc || api.ObservedUtc.Kind != System.DateTimeKind.Utc || api.ObservedUtc <= now.AddMinutes(-5) || api.ObservedUtc > now.AddMinutes(1) || now.Kind != System.DateTimeKind.Utc) return CalibrationFailure(diagnostic, "BINDING_OR_API_STATE");
            // Values are stringified with invariant culture. A missing key yields null.
            System.Func<string, string> read = k => native.ContainsKey(k) ? System.Convert.ToString(native[k], System.Globalization.CultureInfo.InvariantCulture) : null;
            var nativeId = read("nativePostId");
            // Bind the returned canonical ID before any identity used to select
            // planner evidence. A displayed or verified native ID remains input.
            var boundFact = new UnifiedCorrectionFact { WorkspaceId = workspace, Platform = "Facebook", AccountId = page, RemoteId = nativeId, Status = "Scheduled", ScheduledUtc = api.ScheduledUtc };
            // A failed binding stops calibration before any planner card is considered.
            if (!FacebookScheduleProof.BindNativeVideo(boundFact, native, api, now)) return CalibrationFailure(diagnostic, "CANONICAL_ID_BINDING");
            // When a range is present, its observation replaces the single planner snapshot, and
            // EvaluateRange is used below.
            var observation = evidence.Range == null ? evidence.Planner : evidence.Range.Observation;
            if (observation == null || !observation.Readable || !observation.RenderedTraversalVerified || observation.Cards == null) return CalibrationFailure(diagnostic, "PLANNER_NOT_READABLE");
            // First path: a card already tied to this native ID by corroborated identity.
            var rows = observation.Cards.Where(c => c != null && c.Platform == "Facebook" && c.Kind == "scheduled" && c.ScheduledIdentityCorroborated && c.RemoteId == nativeId).ToList();
            // Second path: used only when the first found no card and the payload carries a
            // planner-detail dictionary.
            if (rows.Count == 0 && native.ContainsKey("plannerIdentity") && native["plannerIdentity"] is System.Collections.Generic.Dictionary<string, object> opened)
            {
                System.Func<string, string> i = k => opened.ContainsKey(k) ? System.Convert.ToString(opened[k], System.Globalization.CultureInfo.InvariantCulture) : null;
                System.DateTime tableObserved;
                // The detail must name this workspace, page, Instagram account and native ID, have
                // supported stringified as "True", and carry an observedUtc within the window.
                // Cards may then be "unknown" or lack an ID, but must match caption, date and
                // whitespace-collapsed time text exactly.
                if (opened != null && i("provenance") == "native-planner-detail-id" && i("workspace") == workspace && i("assetId") == page && i("accountId") == instagram && i("platform") == "Facebook" && i("nativePostId") == nativeId && i("supported") == "True" && System.DateTime.TryParse(i("observedUtc"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out tableObserved) && tableObserved > now.AddMinutes(-5) && tableObserved <= now.AddMinutes(1))
                    rows = observation.Cards.Where(c => c != null && c.Platform == "Facebook" && (c.Kind == "scheduled" || c.Kind == "unknown") && (string.IsNullOrEmpty(c.RemoteId) || c.RemoteId == nativeId) && c.Caption == i("caption") && c.Date == i("date") && System.Text.RegularExpressions.Regex.Replace(c.TimeText ?? "", "\\s+", " ").Trim() == System.Text.RegularExpressions.Regex.Replace(i("timeText") ?? "", "\\s+", " ").Trim()).ToList();
            }
            // Third path: derive the expected card from a native record and the API instant.
            if (rows.Count == 0)
            {
                var fresh = evidence.Records.Where(r => r.Platform == "Facebook" && r.AccountId == page && r.NativePostId == nativeId && r.ObservedUtc.Kind == System.DateTimeKind.Utc && r.ObservedUtc > now.AddMinutes(-5) && r.ObservedUtc <= now.AddMinutes(1)).ToList();
                System.Func<string, string> read2 = k => native.ContainsKey(k) ? System.Convert.ToString(native[k], System.Globalization.CultureInfo.InvariantCulture) : null;
                // A caption and date text in the payload replace any fresh records with one
                // synthesized record stamped with the API observation time.
                if (!string.IsNullOrWhiteSpace(read2("caption")) && !string.IsNullOrWhiteSpace(read2("observedDateText"))) fresh = new System.Collections.Generic.List<MetaNativeScheduleRecord> { new MetaNativeScheduleRecord { Platform = "Facebook", AccountId = page, NativePostId = nativeId, Caption = read2("caption"), ObservedDateText = read2("observedDateText"), ObservedUtc = api.ObservedUtc } };
                // Zero records, several records, or a blank caption all fail here.
                if (fresh.Count != 1 || string.IsNullOrWhiteSpace(fresh[0].Caption)) return CalibrationFailure(diagnostic, "REFERENCE_ROW_UNAVAILABLE");
                var record = fresh[0];
                System.TimeZoneInfo tz;
                try { tz = System.TimeZoneInfo.FindSystemTimeZoneById(zone); } catch { return CalibrationFailure(diagnostic, "ZONE_UNAVAILABLE"); }
                // The API instant as local wall time in the zone. The table text is compared
                // against this value.
                var expected = System.TimeZoneInfo.ConvertTimeFromUtc(api.ScheduledUtc.Value, tz);
                var text = System.Text.RegularExpressions.Regex.Replace(record.ObservedDateText ?? "", "\\s+", " ");
                // A year is checked only if one appears in the text. Text without a year passes
                // this step.
                var year = System.Text.RegularExpressions.Regex.Match(text, "\\b20\\d{2}\\b");
                if (year.Success && year.Value != expected.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)) return CalibrationFailure(diagnostic, "TABLE_EXPLICIT_YEAR_MISMATCH");
                // The expected year is appended before parsing. For example, "Mar 5" becomes "Mar
                // 5, <expected year>", parsed with "MMM d, yyyy", and must equal expected's date.
                var date = System.Text.RegularExpressions.Regex.Match(text, "\\b(January|February|March|April|May|June|July|August|September|October|November|December|Jan|Feb|Mar|Apr|Jun|Jul|Aug|Sep|Oct|Nov|Dec)\\s+(\\d{1,2})\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The meridiem is upper-cased before parsing. For example, "9:05 pm" becomes "9:05
                // PM", giving hour 21 and minute 5, which must match expected.
                var clock = System.Text.RegularExpressions.Regex.Match(text, "\\b(\\d{1,2}:[0-5]\\d)\\s*(AM|PM)\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                System.DateTime parsedDate, parsedClock;
                if (!date.Success || !clock.Success || !System.DateTime.TryParseExact(date.Value + ", " + expected.Year, new[] { "MMMM d, yyyy", "MMM d, yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDate) || parsedDate.Date != expected.Date || !System.DateTime.TryParseExact(clock.Groups[1].Value + " " + clock.Groups[2].Value.ToUpperInvariant(), "h:mm tt", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedClock) || parsedClock.Hour != expected.Hour || parsedClock.Minute != expected.Minute) return CalibrationFailure(diagnostic, "TABLE_DATE_OR_CLOCK_MISMATCH");
                // Cards are matched by caption and the expected local date written as yyyy-MM-dd.
                rows = observation.Cards.Where(c => c != null && c.Platform == "Facebook" && (c.Kind == "scheduled" || c.Kind == "unknown") && (string.IsNullOrEmpty(c.RemoteId) || c.RemoteId == nativeId) && c.Caption == record.Caption && c.Date == expected.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).ToList();
            }
            // Whichever path ran, exactly one card must remain.
            if (rows.Count != 1) return CalibrationFailure(diagnostic, "CALENDAR_IDENTITY_NOT_UNIQUE");
            var row = rows[0];
            System.DateTime d, t;
            // Accepts times with or without a leading zero after collapsing whitespace, for
            // example "9:05 PM" or "09:05 PM".
            if (!System.DateTime.TryParseExact(row.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) || !System.DateTime.TryParseExact(System.Text.RegularExpressions.Regex.Replace(row.TimeText ?? "", "\\s+", " ").Trim(), new[] { "h:mm tt", "hh:mm tt" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t)) return CalibrationFailure(diagnostic, "CALENDAR_DATE_OR_CLOCK_PARSE");
            System.TimeZoneInfo zi;
            // The zone is looked up again because the earlier lookup runs only on the third path.
            try { zi = System.TimeZoneInfo.FindSystemTimeZoneById(zone); } catch { return CalibrationFailure(diagnostic, "ZONE_UNAVAILABLE"); }
            // Unspecified kind makes ConvertTimeToUtc read the value as wall time in zi. Seconds
            // are always zero here.
            var local = System.DateTime.SpecifyKind(d.AddHours(t.Hour).AddMinutes(t.Minute), System.DateTimeKind.Unspecified);
            // Times in a daylight-saving gap or overlap have no single instant and are rejected.
            // Otherwise the converted value must equal the API instant exactly, so an API instant
            // with nonzero seconds never matches.
            if (zi.IsInvalidTime(local) || zi.IsAmbiguousTime(local) || System.TimeZoneInfo.ConvertTimeToUtc(local, zi) != api.ScheduledUtc.Value) return CalibrationFailure(diagnostic, "CALENDAR_API_INSTANT_MISMATCH");
            var proof = new MetaPlannerTimeZoneProof { WorkspaceId = workspace, PageId = page, InstagramId = instagram, TimeZoneId = zone, EvidenceKind = "verified-native-schedule-roundtrip", ObservedUtc = api.ObservedUtc, NativePostId = nativeId, CanonicalVideoId = api.VideoId, ScheduledUtc = api.ScheduledUtc, ReferenceCaption = row.Caption };
            // An action whose old and new times are both the API instant checks only the reference
            // post's own day.
            var bounded = evidence.Range == null ? MetaPlannerDayCapacityEvaluator.Evaluate(evidence, proof, new UnifiedCorrectionAction { WorkspaceId = workspace, Platform = "Facebook", AccountId = page, RemoteId = nativeId, Kind = "ScheduleUpdate", OldUtc = api.ScheduledUtc, NewUtc = api.ScheduledUtc }, zone, now) : MetaPlannerDayCapacityEvaluator.EvaluateRange(evidence, proof, new UnifiedCorrectionAction { WorkspaceId = workspace, Platform = "Facebook", AccountId = page, RemoteId = nativeId, Kind = "ScheduleUpdate", OldUtc = api.ScheduledUtc, NewUtc = api.ScheduledUtc }, zone, now);
            if (!bounded.DayObserved) return CalibrationFailure(diagnostic, "BOUNDED_REFERENCE_DAY_INVALID");
            // Bind only the displayed row to the same canonical returned native
            // video. This is identity, not synthesized scheduling evidence.
            row.RemoteId = nativeId; row.Kind = "scheduled"; row.ScheduledIdentityCorroborated = true;
            // The card changes above persist in the shared observation, so a later Prove on the
            // same evidence and native ID can match on the first path.
            return proof;
        }
    }
}
