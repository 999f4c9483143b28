/*
 * Turns stored Meta native schedule evidence into one Facebook schedule item marked
 * native-verified. It does so only when the evidence carries a planner time-zone proof that is
 * UTC, was observed within the past 24 hours and is at most one minute ahead of the clock, and
 * when the projected release is still in the future. Read loads the evidence for a page and
 * Instagram pair and supplies the current UTC clock.
 */
using System;

namespace SolleRia
{
    public static class MetaCalendarVerifiedReference
    {
        public static WorkspaceScheduleItem Project(MetaNativeScheduleEnvelope evidence, string workspace, string page, string instagram, DateTime now)
        {
            var proof = evidence == null ? null : evidence.PlannerTimeZoneProof;
            if (proof == null || now.Kind != DateTimeKind.Utc || proof.ObservedUtc.Kind != DateTimeKind.Utc || proof.ObservedUtc <= now.AddHours(-24) || proof.ObservedUtc > now.AddMinutes(1)) return null;
            var fact = FacebookPlannerTimeZoneCalibration.ProjectReference(evidence, workspace, page, instagram, proof.TimeZoneId, proof.ObservedUtc);
            // A release at or before now is never returned as Scheduled, even if the proof is
            // fresh.
            if (fact == null || fact.ScheduledUtc <= now) return null;
            return new WorkspaceScheduleItem { WorkspaceId = workspace, Platform = "Facebook", AccountId = page, RemoteId = proof.NativePostId, Title = fact.Title, Status = "Scheduled", ScheduledUtc = fact.ScheduledUtc, ObservedUtc = fact.ObservedUtc, Provenance = "native-verified", Verified = true, Partial = true, SourceIdentityKind = "platform-id" };
        }
        public static WorkspaceScheduleItem Read(string workspace, MetaReadIdentity identity)
        {
            return identity == null ? null : Project(MetaNativeScheduleEvidence.Load(workspace, identity.PageId, identity.InstagramId), workspace, identity.PageId, identity.InstagramId, DateTime.UtcNow);
        }
    }
}
