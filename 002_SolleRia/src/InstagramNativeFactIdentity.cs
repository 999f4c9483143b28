/*
 * Links Instagram correction facts that lack a remote post ID to one native post ID from Meta
 * schedule evidence, and explains why a saved observation could not be linked. Apply checks that
 * the batch and evidence belong to the same workspace and Instagram account. For each eligible
 * scheduled fact, it needs exactly one browser-observed batch row with the same observation key
 * and time, then matches that row's normalized title and displayed date against the evidence
 * records. MissingReason repeats the binding and matching steps to choose a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolleRia
{
    public static class InstagramNativeFactIdentity
    {
        /// <summary>
        /// Collapses each whitespace run to one space and trims, so "A  b\n" and "A b" compare
        /// equal; null becomes empty.
        /// </summary>
        static string Text(string value)
        {
            return Regex.Replace(value ?? "", @"\s+", " ").Trim();
        }
        static bool Source(string value)
        {
            // Accepts only this prefix followed by exactly 64 lowercase hex characters.
            return Regex.IsMatch(value ?? "", @"^source-sha256:[a-f0-9]{64}$");
        }
        /// <summary>
        /// Both public methods stop early when this is false, so neither later reads Items or
        /// Records when they are null.
        /// </summary>
        static bool Bound(NativeScheduleBatch batch, MetaNativeScheduleEnvelope evidence)
        {
            return batch != null && evidence != null
                && batch.Platform == "Instagram" && batch.WorkspaceId == evidence.WorkspaceId && batch.AccountId == evidence.InstagramId
                && MetaNativeScheduleEvidence.ValidBinding(evidence.WorkspaceId, evidence.PageId, evidence.InstagramId)
                && evidence.SchemaVersion == 1 && batch.Items != null && evidence.Records != null;
        }
        static List<MetaNativeScheduleRecord> Matches(NativeScheduledItem row, MetaNativeScheduleEnvelope evidence)
        {
            // The post ID must be 10 to 30 digits, and the row's title must equal the record's
            // full caption after whitespace normalization.
            return evidence.Records.Where(r => r != null && r.Platform == "Instagram" && r.AccountId == evidence.InstagramId
                && Regex.IsMatch(r.NativePostId ?? "", "^[0-9]{10,30}$") && Text(r.Caption) == Text(row.Title) && Text(r.ObservedDateText) == Text(row.ObservedDateText)).ToList();
        }
        public static int Apply(List<UnifiedCorrectionFact> facts, NativeScheduleBatch batch, MetaNativeScheduleEnvelope evidence, Func<string, string, string> groupLookup)
        {
            if (facts == null || groupLookup == null || !Bound(batch, evidence)) return 0;
            int bound = 0;
            foreach (var fact in facts.Where(f => f != null && f.WorkspaceId == batch.WorkspaceId && f.Platform == "Instagram"
                && f.AccountId == batch.AccountId && string.IsNullOrWhiteSpace(f.RemoteId) && !string.IsNullOrWhiteSpace(f.ObservationKey) && f.MediaConfirmed && Source(f.MediaKey)
                && f.Status == "Scheduled" && f.ScheduledUtc != null && f.ScheduledUtc.Value.Kind == DateTimeKind.Utc))
            {
                // The scheduled time must equal the fact's UTC time exactly, and the row must
                // itself still lack a remote ID.
                var rows = batch.Items.Where(r => r != null && r.ObservationKey == fact.ObservationKey && string.IsNullOrWhiteSpace(r.RemoteId)
                    && r.SourceIdentityKind == "browser-observation" && r.Status == "Scheduled" && r.ScheduledUtc == fact.ScheduledUtc).ToList();
                if (rows.Count != 1 || string.IsNullOrWhiteSpace(rows[0].Title) || rows[0].Title.Length >= 1000 || string.IsNullOrWhiteSpace(rows[0].ObservedDateText)) continue;
                var row = rows[0];
                // The lookup is keyed by observation here and by post ID below. A row whose
                // normalized title and date are shared by another unbound row is skipped, because
                // the evidence match could not tell those rows apart.
                if (groupLookup(null, row.ObservationKey) != fact.MediaKey || batch.Items.Count(r => r != null && string.IsNullOrWhiteSpace(r.RemoteId) && Text(r.Title) == Text(row.Title) && Text(r.ObservedDateText) == Text(row.ObservedDateText)) != 1) continue;
                var matched = Matches(row, evidence);
                if (matched.Count != 1) continue;
                var native = matched[0];
                // Skips the fact if another fact for the same workspace and account already holds
                // this post ID, so one native post is never bound twice.
                if (facts.Any(f => f != fact && f.WorkspaceId == fact.WorkspaceId && f.Platform == "Instagram" && f.AccountId == fact.AccountId && f.RemoteId == native.NativePostId)) continue;
                var group = groupLookup(native.NativePostId, null);
                // A null group means the post has no association yet and is accepted.
                if (group != null && group != fact.MediaKey) continue;
                fact.RemoteId = native.NativePostId;
                fact.Caption = native.Caption;
                // Both verification flags are cleared, so the new RemoteId is not marked as
                // verified.
                fact.MetadataVerified = false;
                fact.ApiVerified = false;
                bound++;
            }
            // Counts only the facts bound in this call; it is 0 when the inputs fail the early
            // checks.
            return bound;
        }
        public static string MissingReason(string observation, NativeScheduleBatch batch, MetaNativeScheduleEnvelope evidence)
        {
            if (!Bound(batch, evidence)) return "Read the exact Instagram account's native post details to identify this saved observation.";
            // Unlike Apply, this selects rows by observation key alone, with no status, remote ID
            // or time filter.
            var rows = batch.Items.Where(r => r != null && r.ObservationKey == observation).ToList();
            if (rows.Count != 1) return "This saved Instagram observation is ambiguous. Associate the exact native scheduled copy with its confirmed source.";
            var matched = Matches(rows[0], evidence);
            if (matched.Count == 0) return "This saved Instagram row is absent from the latest native inventory. Its full caption and displayed date no longer identify a current copy; confirm its exact post ID or cancellation. The saved observation is retained.";
            if (matched.Count > 1) return "Multiple native Instagram copies share this full caption and displayed time. Associate the exact post ID with its confirmed source before correction.";
            return "Confirm the source association for this exact Instagram post ID. A title or thumbnail match alone cannot authorize moving it.";
        }
    }
}
