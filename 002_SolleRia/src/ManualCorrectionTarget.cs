/*
 * Moves one schedule correction to a manually chosen local time and rebuilds the plan around it.
 * RetargetPlan checks that the plan is intact and calls Retarget to build the replacement action.
 * It then drops every action that depends on the old one, directly or through a chain, and
 * rehashes the plan id. TikTokSavedCorrectionComposition turns saved TikTok replacement records
 * into plan actions and merges them in, replacing any TikTok action for the same account and
 * video. Both classes copy data through a JavaScriptSerializer round trip, so the caller's plan or
 * action is not edited in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public static class ManualCorrectionTarget
    {
        public const string RevalidationReason="The manually selected target requires fresh source and destination-capacity verification.";

        /// <summary>
        /// Returns a new plan and leaves the input plan unchanged. It throws if the plan, the
        /// target, or any dependent that is already in flight fails a check.
        /// </summary>
        public static UnifiedCorrectionPlan RetargetPlan(
            UnifiedCorrectionPlan plan,
            string actionId,
            DateTime localDateTime,
            string zoneId,
            IEnumerable<UnifiedCorrectionOutcome> outcomes,
            DateTime nowUtc,
            bool nativeReplacementStaged=false)
        {
            // Each stored Id must equal the id recomputed from the action's content, and ids must
            // be unique. An action edited since the plan was built makes the call throw.
            if(plan==null||plan.Actions==null||
                plan.Actions.Any(a=>a==null||a.WorkspaceId!=plan.WorkspaceId||a.Id!=UnifiedScheduleCorrection.ActionId(a))||
                plan.Actions.Select(a=>a.Id).Distinct().Count()!=plan.Actions.Count)
                throw new InvalidOperationException("The correction plan changed. Refresh before choosing a target.");
            // The ids were just shown to be distinct, so SingleOrDefault cannot throw on
            // duplicates here.
            var selected=plan.Actions.SingleOrDefault(a=>a.Id==actionId);
            if(selected==null)throw new InvalidOperationException("Choose an existing action in this plan.");
            // A null outcomes argument counts as no outcomes. The list is materialized because it
            // is scanned once per dependent.
            var observedOutcomes=(outcomes??new UnifiedCorrectionOutcome[0]).ToList();
            // The new target is validated before dependents are examined, so an invalid time is
            // reported first.
            var replacement=Retarget(selected,localDateTime,zoneId,observedOutcomes,nativeReplacementStaged,nowUtc);
            var obsolete=new HashSet<string>{actionId};
            bool added;
            // Repeats passes until one adds nothing, which collects the transitive dependents. For
            // example, if C depends on B and B on A, and C comes before B in the list, pass one
            // adds B, pass two adds C and pass three stops. Add returns false for ids already
            // present, which guarantees the loop ends.
            do
            {
                added=false;
                foreach(var action in plan.Actions)
                    if(!string.IsNullOrEmpty(action.DependsOnActionId)&&
                        obsolete.Contains(action.DependsOnActionId)&&
                        obsolete.Add(action.Id))
                        added=true;
            }while(added);
            // The selected action is replaced, not removed, so only its dependents stay in the set
            // and in the summary count.
            obsolete.Remove(actionId);
            string[] protectedStates={
                "Applying",
                "NeedsVerification",
                "CleanupPending",
                "Verified"};
            // A dependent is blocked if its own status is protected. It is also blocked if an
            // outcome for the same workspace, platform and account, matching it by action id or by
            // remote id, has a protected status.
            foreach(var dependent in plan.Actions.Where(a=>obsolete.Contains(a.Id)))
                if(protectedStates.Contains(dependent.Status)||observedOutcomes.Any(o=>
                    o!=null&&o.WorkspaceId==dependent.WorkspaceId&&o.Platform==dependent.Platform&&
                    o.AccountId==dependent.AccountId&&(o.ActionId==dependent.Id||o.RemoteId==dependent.RemoteId)&&
                    protectedStates.Contains(o.Status)))
                    throw new InvalidOperationException(
                        "A dependent correction is dispatched, uncertain or complete. Verify that operation before changing its reference target.");
            var serializer=new JavaScriptSerializer();
            var corrected=serializer.Deserialize<UnifiedCorrectionPlan>(serializer.Serialize(plan));
            corrected.Actions.RemoveAll(a=>obsolete.Contains(a.Id));
            // FindIndex always finds the action here, because the selected id was taken out of the
            // removal set.
            int index=corrected.Actions.FindIndex(a=>a.Id==actionId);
            corrected.Actions[index]=replacement;
            // Sorting the ids makes the hash independent of action order. The replacement's new id
            // therefore yields a new plan id.
            corrected.Id=UnifiedScheduleCorrection.Hash(
                corrected.WorkspaceId+"|"+corrected.FromDate+"|"+corrected.ThroughDate+"|"+
                string.Join("|",corrected.Actions.Select(a=>a.Id).OrderBy(x=>x)));
            corrected.Summary="Manual target saved. "+obsolete.Count+
                " dependent proposals removed; no platform posts changed. Apply the reviewed change, then check schedules again to rebuild alignment proposals.";
            return corrected;
        }

        /// <summary>
        /// Produces a copy of a schedule update with NewUtc set to the chosen local time converted
        /// to UTC, and a recomputed Id.
        /// </summary>
        public static UnifiedCorrectionAction Retarget(
            UnifiedCorrectionAction action,
            DateTime localDateTime,
            string zoneId,
            IEnumerable<UnifiedCorrectionOutcome> outcomes,
            bool nativeReplacementStaged,
            DateTime nowUtc)
        {
            if(action==null||action.Kind!="ScheduleUpdate"||
                string.IsNullOrWhiteSpace(action.RemoteId)||string.IsNullOrWhiteSpace(action.WorkspaceId)||
                string.IsNullOrWhiteSpace(action.AccountId)||!action.OldUtc.HasValue||
                action.OldUtc.Value.Kind!=DateTimeKind.Utc||action.Id!=UnifiedScheduleCorrection.ActionId(action))
                throw new InvalidOperationException("Choose an exact unchanged existing schedule correction.");
            // The local time must carry no kind and fall exactly on a minute. For example,
            // 07:05:30 leaves 30 seconds of ticks after the modulo and is rejected.
            if(nowUtc.Kind!=DateTimeKind.Utc||localDateTime.Kind!=DateTimeKind.Unspecified||
                localDateTime.Ticks%TimeSpan.TicksPerMinute!=0)
                throw new ArgumentException("Use an exact local date and minute with the workspace timezone.");
            if(nativeReplacementStaged)
                throw new InvalidOperationException(
                    "This replacement already has an immutable review. Restage it through its replacement workflow before changing the target.");
            // Only actions that do not follow another correction can be retargeted directly.
            if(!string.IsNullOrEmpty(action.DependsOnActionId))
                throw new InvalidOperationException(
                    "This target follows another correction. Review that dependency before selecting a different date.");
            string[] finalStates={
                "Applying",
                "NeedsVerification",
                "CleanupPending",
                "Verified"};
            // Unlike the dependent check in RetargetPlan, outcomes are matched here only by remote
            // id, not by action id.
            if(finalStates.Contains(action.Status)||(outcomes??new UnifiedCorrectionOutcome[0]).Any(o=>
                o!=null&&o.WorkspaceId==action.WorkspaceId&&o.Platform==action.Platform&&
                o.AccountId==action.AccountId&&o.RemoteId==action.RemoteId&&finalStates.Contains(o.Status)))
                throw new InvalidOperationException(
                    "This video has a dispatched, uncertain or completed correction. Verify its existing operation before reviewing another target.");
            TimeZoneInfo zone;
            // Any failure to resolve the zone, including a null id, becomes the same
            // ArgumentException.
            try{zone=TimeZoneInfo.FindSystemTimeZoneById(zoneId);}
            catch{throw new ArgumentException("Choose a valid workspace timezone.");}
            // Rejecting skipped and repeated local times leaves exactly one UTC instant for the
            // conversion below.
            if(zone.IsInvalidTime(localDateTime)||zone.IsAmbiguousTime(localDateTime))
                throw new InvalidOperationException(
                    "This local time is skipped or repeated by daylight saving. Choose another time.");
            if(!Engine.IsPostingSlot(localDateTime)) throw new InvalidOperationException(
                "Choose a five-minute posting time, such as 7:00, 7:05 or 7:10.");
            var proposedUtc=TimeZoneInfo.ConvertTimeToUtc(localDateTime,zone);
            // The target must be strictly later than now plus fifteen minutes. With now at 12:00
            // UTC, 12:15 fails and 12:16 passes this check.
            if(proposedUtc<=nowUtc.AddMinutes(15))throw new InvalidOperationException(
                "Choose a release more than fifteen minutes in the future.");
            // A null NewUtc never compares equal, so only an existing NewUtc or OldUtc is
            // excluded.
            if(proposedUtc==action.OldUtc||proposedUtc==action.NewUtc)
                throw new InvalidOperationException("Choose a different release time.");
            if(action.Platform=="TikTok"&&proposedUtc<=action.OldUtc.Value)
                throw new InvalidOperationException("TikTok replacement supports later releases only.");
            var serializer=new JavaScriptSerializer();
            var corrected=serializer.Deserialize<UnifiedCorrectionAction>(serializer.Serialize(action));
            corrected.NewUtc=proposedUtc;
            // A blocked action stays blocked, with its reason kept. Otherwise it becomes Prepared,
            // its reason is cleared and it asks for a fresh review.
            bool blocked=action.Status=="Blocked"||!string.IsNullOrWhiteSpace(action.BlockedReason);
            corrected.Status=blocked?"Blocked":"Prepared";
            if(!blocked)
            {
                corrected.BlockedReason=null;
                corrected.RequiredAction=
                    "Review this manually selected date and time. Recheck the exact original and the destination date before applying.";
            }
            corrected.Id=UnifiedScheduleCorrection.ActionId(corrected);
            return corrected;
        }
    }

    public static class TikTokSavedCorrectionComposition
    {
        /// <summary>
        /// Returns null whenever the saved record fails a check. The record must be in this
        /// workspace, be a reviewed TikTok request, have a 64-character lowercase hex source hash
        /// and UTC targets, and move the release later.
        /// </summary>
        public static UnifiedCorrectionAction Action(string workspace,NativeScheduleReplacementRecord saved)
        {
            var r=saved==null?null:saved.Request;
            if(r==null||r.WorkspaceId!=workspace||r.Platform!="TikTok"||
                !r.ReplacementSettingsReviewed||!r.TargetCoverageReviewed||
                string.IsNullOrWhiteSpace(r.KnownOriginalJson)||string.IsNullOrWhiteSpace(r.Caption)||
                !Regex.IsMatch(r.SourceSha256??"","^[a-f0-9]{64}$")||
                r.OldTargetUtc.Kind!=DateTimeKind.Utc||r.NewTargetUtc.Kind!=DateTimeKind.Utc||
                r.NewTargetUtc<=r.OldTargetUtc)return null;
            // Starts as NeedsVerification and uses the caption as the title when there is none.
            var action=new UnifiedCorrectionAction{
                WorkspaceId=workspace,Platform="TikTok",AccountId=r.AccountId,RemoteId=r.OldRemoteId,
                ObservationKey="native-replacement:"+r.OperationId,MediaKey="source-sha256:"+r.SourceSha256,
                Title=r.Title??r.Caption,OriginalTitle=r.Title,OriginalCaption=r.Caption,Kind="ScheduleUpdate",
                OldUtc=r.OldTargetUtc,NewUtc=r.NewTargetUtc,Status="NeedsVerification",
                RequiredAction=
                    "Verify this saved replacement without creating another copy. Old-copy cleanup requires its separate exact review."};
            // Only a reviewed record with neither creation nor deletion dispatched is ready to
            // apply.
            if(saved.Phase=="Reviewed"&&!saved.CreationDispatched&&!saved.DeletionDispatched){
                action.Status="Prepared";
                action.RequiredAction=
                    "Reviewed settings are saved. Apply selected fixes checks fresh source and target coverage, "+
                    "then prepares the later copy. Old-copy deletion remains a separate review.";
            }
            // These phases override the earlier status, so the action waits on old-copy cleanup.
            if(new[]{"ReplacementVerified","AwaitingDeleteApproval","AwaitingManualCleanup","Deleting"}.Contains(saved.Phase))
                action.Status="CleanupPending";
            action.Id=UnifiedScheduleCorrection.ActionId(action);
            return action;
        }

        /// <summary>
        /// Merges saved TikTok replacements into the plan in place. If several records share a
        /// platform, account and original video, that video is skipped entirely.
        /// </summary>
        public static void Append(UnifiedCorrectionPlan plan,IEnumerable<NativeScheduleReplacementRecord> records)
        {
            bool changed=false;
            foreach(var r in records.Where(r=>r!=null&&r.Request!=null)
                .GroupBy(r=>r.Request.Platform+"|"+r.Request.AccountId+"|"+r.Request.OldRemoteId)
                .Where(g=>g.Count()==1).Select(g=>g.First()))
            {
                var action=Action(plan.WorkspaceId,r);
                if(action==null||r.Phase=="Complete")continue;
                // Any existing TikTok action for the same account and video is dropped before the
                // saved one is added.
                plan.Actions.RemoveAll(a=>a.Platform=="TikTok"&&a.AccountId==action.AccountId&&a.RemoteId==action.RemoteId);
                plan.Actions.Add(action);changed=true;
            }
            // The summary is rebuilt only when a record was merged, and counts statuses across all
            // actions in the plan.
            if(changed)plan.Summary=plan.Actions.Count(a=>a.Status=="Prepared"&&string.IsNullOrWhiteSpace(a.BlockedReason))+
                " ready for review · "+plan.Actions.Count(a=>a.Status=="NeedsVerification")+
                " require readback · "+plan.Actions.Count(a=>a.Status=="CleanupPending")+
                " awaiting old-copy cleanup. Other findings remain listed.";
        }
    }
}
