/*
 * Moves an existing scheduled YouTube video to a new publish time, checked against a fresh read of
 * the channel. ApplyAsync syncs the queue, checks capacity and duplicates on the target day, calls
 * the caller's beforeDispatch hook, sends the change, and then ends through ReadAsync. ReadAsync
 * reads the video back and confirms the exact operation once the new time shows. Both entry points
 * first pass Own, which accepts only ScheduleUpdate actions for this workspace and channel.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia;

public sealed class YouTubeUnifiedCorrectionAdapter : IUnifiedCorrectionAdapter
{
    private readonly AccountConnectionService service;
    private readonly string workspace, zone;
    private readonly AppState local;
    public UnifiedCorrectionCapability Capability { get; private set; }
    /// <summary>
    /// UpdateSchedule depends on whether the service can schedule for this workspace; metadata
    /// updates are always off, so YouTube stays the metadata reference.
    /// </summary>
    public YouTubeUnifiedCorrectionAdapter(string owner,string account,string timezone,AppState state,AccountConnectionService backend)
    { workspace=owner;zone=timezone;local=state;service=backend;Capability=new UnifiedCorrectionCapability{Platform="YouTube",AccountId=account,ReadSchedule=true,UpdateSchedule=service.CanScheduleYouTube(owner),UpdateMetadata=false,AvailabilityExplanation="Existing private scheduled videos can be moved with YouTube editing permission. YouTube remains the metadata reference."}; }
    private void Own(UnifiedCorrectionAction a) { if(a.WorkspaceId!=workspace||a.Platform!="YouTube"||a.AccountId!=Capability.AccountId||a.Kind!="ScheduleUpdate")throw new InvalidOperationException("This adapter only changes the selected channel's existing schedule."); }
    /// <summary>
    /// Verification runs only when both times are set and the video already shows the new time. It
    /// uses the same "unified-" operation id as ApplyAsync, so it matches that change. A video
    /// still at the old time is returned unverified.
    /// </summary>
    public async Task<UnifiedCorrectionObservation> ReadAsync(UnifiedCorrectionAction a,CancellationToken ct)
    { Own(a);UnifiedCorrectionObservation r=await service.ReadUnifiedYouTubeAsync(workspace,a.AccountId,a.RemoteId,ct).ConfigureAwait(false); if(a.NewUtc.HasValue&&a.OldUtc.HasValue&&r.ScheduledUtc==a.NewUtc){YouTubeScheduleChangeResult rc=await service.VerifyYouTubeScheduleChangeAsync(new YouTubeScheduleChange{WorkspaceId=workspace,ChannelId=a.AccountId,VideoId=a.RemoteId,OperationId="unified-"+a.Id,ExpectedPublishAtUtc=a.OldUtc.Value,NewPublishAtUtc=a.NewUtc.Value},ct).ConfigureAwait(false);if(!rc.Verified)throw new InvalidOperationException("The exact schedule operation still needs readback.");}return r; }
    /// <summary>
    /// The target day is taken in the configured time zone. Private videos count by PublishAtUtc
    /// and public ones by PublishedAtUtc, and the moved video itself is excluded. If two other
    /// videos already fall on that day, the count is 2 and the target is refused. For each
    /// occupant, a native media group key is tried first, then the linked local source hash. A
    /// failed lookup blocks the move. Once beforeDispatch has run, a failed check is reported as
    /// needing readback rather than a resend.
    /// </summary>
    public async Task<UnifiedCorrectionObservation> ApplyAsync(UnifiedCorrectionAction a,Action beforeDispatch,CancellationToken ct)
    { Own(a);YouTubeSyncResult fresh=await service.SyncYouTubeAsync(workspace,ct).ConfigureAwait(false);if(fresh.Incomplete||fresh.Truncated||fresh.Identity.ChannelId!=a.AccountId||!a.NewUtc.HasValue)throw new InvalidOperationException("Read the complete current YouTube queue before changing a target.");TimeZoneInfo timezone=TimeZoneInfo.FindSystemTimeZoneById(zone);DateTime date=TimeZoneInfo.ConvertTimeFromUtc(a.NewUtc.Value,timezone).Date;var remote=fresh.Videos.Where(v=>v.Id!=a.RemoteId&&(v.PrivacyStatus=="private"&&v.PublishAtUtc.HasValue&&TimeZoneInfo.ConvertTimeFromUtc(v.PublishAtUtc.Value,timezone).Date==date||v.PrivacyStatus=="public"&&v.PublishedAtUtc.HasValue&&TimeZoneInfo.ConvertTimeFromUtc(v.PublishedAtUtc.Value,timezone).Date==date)).ToList();if(remote.Count>=2||remote.Any(v=>v.PublishAtUtc==a.NewUtc))throw new InvalidOperationException("The fresh YouTube queue no longer has capacity at this target.");foreach(RemoteVideo v in remote){string media=null;try{media=NativeMediaGroups.Lookup(workspace,"YouTube",a.AccountId,v.Id,null);if(media==null&&local!=null){Video source=RemoteSourceLinks.Resolve(local,workspace,a.AccountId,v.Id);if(source!=null)media="source-sha256:"+source.Hash;}}catch{throw new InvalidOperationException("Confirm existing source associations before moving this video.");}if(!String.IsNullOrEmpty(a.MediaKey)&&media==a.MediaKey)throw new InvalidOperationException("The same confirmed video already occupies the target date.");}ct.ThrowIfCancellationRequested();beforeDispatch();YouTubeScheduleChangeResult r=await service.ApplyYouTubeScheduleChangeAsync(new YouTubeScheduleChange{WorkspaceId=workspace,ChannelId=a.AccountId,VideoId=a.RemoteId,OperationId="unified-"+a.Id,ExpectedPublishAtUtc=a.OldUtc.Value,NewPublishAtUtc=a.NewUtc.Value},ct).ConfigureAwait(false);if(!r.Verified||!r.PreservedStatusVerified)throw new InvalidOperationException("Read back the existing YouTube change; do not resend it.");return await ReadAsync(a,ct).ConfigureAwait(false); }
}
