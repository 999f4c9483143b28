/*
 * Exposes rescheduling of one Facebook Page's Graph videos through the unified correction
 * interface, for a fixed workspace and Page. ReadAsync and ApplyAsync both start with Own, then
 * fetch a fresh publishing grant and stop if its Page differs from the configured account. Only
 * then do they call the schedule writer, and Observe maps the writer's result into a unified
 * observation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace SolleRia{
/// <summary>
/// Capability is worked out once, here: schedule updates are offered only when a capacity check was
/// supplied and the connection reports publishing permission for the owner, and metadata edits are
/// never offered.
/// </summary>
public sealed class FacebookUnifiedCorrectionAdapter:IUnifiedCorrectionAdapter{readonly string workspace;readonly MetaConnectionClient client;readonly FacebookVideoScheduleWriter writer;readonly Func<UnifiedCorrectionAction,CancellationToken,Task<bool>> capacityCheck;public UnifiedCorrectionCapability Capability{get;private set;}public FacebookUnifiedCorrectionAdapter(string owner,string page,MetaConnectionClient connection,FacebookVideoScheduleWriter scheduleWriter,Func<UnifiedCorrectionAction,CancellationToken,Task<bool>> freshCompleteCapacityCheck=null){workspace=owner;client=connection;writer=scheduleWriter;capacityCheck=freshCompleteCapacityCheck;Capability=new UnifiedCorrectionCapability{Platform="Facebook",AccountId=page,ReadSchedule=true,UpdateSchedule=capacityCheck!=null&&connection.HasPublishingPermission(owner),UpdateMetadata=false,AvailabilityExplanation="Numeric Graph Video schedule editing requires Page publishing access and a complete fresh target-capacity check. Native business-detail IDs and metadata fields are not assumed editable."};}
/// <summary>
/// Every entry point calls this first, so actions from another workspace, platform, Page or kind
/// fail before any remote call.
/// </summary>
void Own(UnifiedCorrectionAction a){if(a.WorkspaceId!=workspace||a.Platform!="Facebook"||a.AccountId!=Capability.AccountId||a.Kind!="ScheduleUpdate")throw new InvalidOperationException("This adapter only changes an existing selected-Page Graph Video schedule.");}
/// <summary>
/// Only an explicitly unpublished video with a scheduled time reads as Scheduled; Published true or
/// null, or a missing time, gives Needs attention. AccountId comes from the observed Page, not the
/// action.
/// </summary>
UnifiedCorrectionObservation Observe(UnifiedCorrectionAction a,FacebookScheduleObservation o){return new UnifiedCorrectionObservation{WorkspaceId=workspace,Platform="Facebook",AccountId=o.PageId,RemoteId=o.VideoId,Status=o.Published!=false||!o.ScheduledUtc.HasValue?"Needs attention":"Scheduled",ScheduledUtc=o.ScheduledUtc,ObservedUtc=o.ObservedUtc,ApiVerified=true};}
public async Task<UnifiedCorrectionObservation> ReadAsync(UnifiedCorrectionAction a,CancellationToken ct){Own(a);var grant=await client.GetFacebookPublishingGrantAsync(workspace,ct).ConfigureAwait(false);if(grant.PageId!=a.AccountId)throw new InvalidOperationException("The selected Page changed.");var o=await writer.ReadAsync(grant,a.RemoteId,ct).ConfigureAwait(false);return Observe(a,o);}
/// <summary>
/// The capacity check runs before the grant is fetched, so a failing check makes no remote call.
/// OldUtc and NewUtc must be set, or Value throws.
/// </summary>
public async Task<UnifiedCorrectionObservation> ApplyAsync(UnifiedCorrectionAction a,Action beforeDispatch,CancellationToken ct){Own(a);if(capacityCheck==null||!(await capacityCheck(a,ct).ConfigureAwait(false)))throw new InvalidOperationException("Verify the complete native Facebook queue and target capacity before applying this schedule change.");var grant=await client.GetFacebookPublishingGrantAsync(workspace,ct).ConfigureAwait(false);if(grant.PageId!=a.AccountId)throw new InvalidOperationException("The selected Page changed.");var o=await writer.RescheduleAsync(grant,a.RemoteId,a.OldUtc.Value,a.NewUtc.Value,beforeDispatch,ct).ConfigureAwait(false);return Observe(a,o);}
}}
