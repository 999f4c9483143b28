/*
 * Publishes a video as a Facebook Page Reel in three gated phases, then reads the result back from
 * the Graph API. A START request creates a video ID and an upload URL, the bytes of a hash-checked
 * local file are sent to that URL, and a FINISH request either schedules or publishes the video.
 * Begin, upload and schedule each hold one semaphore, and the session object they pass along
 * carries an owner token plus a state string. The state becomes an "outcome unknown" value before
 * each network write, so a call that fails leaves the session needing reconciliation instead of
 * allowing a blind retry. Failures surface as MetaPublicationException carrying the video ID and
 * an uncertain flag.
 */
namespace SolleRia;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public sealed class MetaReelPublishingService
{
    readonly IAccountTransport control;
    readonly IMetaBinaryUploadTransport binary;
    readonly string version;
    readonly string workspace;
    /// <summary>
    /// Every session this instance creates or restores is stamped with this object. Session()
    /// rejects any session whose Owner is a different object, so sessions cannot cross service
    /// instances.
    /// </summary>
    readonly object owner = new object();
    /// <summary>
    /// Admits one begin, upload or schedule call at a time on this instance. The read methods do
    /// not take it.
    /// </summary>
    readonly SemaphoreSlim gate = new SemaphoreSlim(1,1);

    public MetaReelPublishingService(IAccountTransport controlTransport, IMetaBinaryUploadTransport binaryTransport, string graphVersion, string workspaceId)
    {
        // Jobs and sources are later compared against this workspace, so it must be non-blank, at
        // most 128 characters, and free of control characters.
        if (string.IsNullOrWhiteSpace(workspaceId) || workspaceId.Length > 128 || workspaceId.Any(char.IsControl)) throw new ArgumentException("Select an explicit creator workspace.");
        workspace=workspaceId;
        // Only versions of the form "v<1-99>.0" pass, e.g. "v19.0" is accepted while "v19.1" and
        // "v0.0" are not. The value is then inserted verbatim into every Graph URL path.
        if (controlTransport == null || binaryTransport == null || !Regex.IsMatch(graphVersion ?? "", @"^v[1-9][0-9]?\.0$")) throw new ArgumentException("Supply Meta transports and a validated Graph version.");
        control = controlTransport; binary = binaryTransport; version = graphVersion;
    }
    /// <summary>
    /// A new serializer is built on every call, and its 65536 limit matches the body-size check in
    /// Parse.
    /// </summary>
    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength=65536 }; }
    /// <summary>
    /// Accepts 1 to 40 ASCII digits. Null is tested as an empty string and so fails.
    /// </summary>
    static bool Id(string text) { return Regex.IsMatch(text ?? "", "^[0-9]{1,40}$"); }
    internal static void ValidateUploadUri(Uri uri)
    {
        // Accepts only an https URL on rupload.facebook.com port 443 with no user info, query or
        // fragment, whose path is /video-upload/, an optional version segment, then a numeric ID,
        // e.g. /video-upload/v19.0/123. Callers separately require that last segment to equal the
        // video ID.
        if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != "https" || uri.Host != "rupload.facebook.com" || uri.Port != 443 || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" || !System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath, @"^/video-upload/(v[1-9][0-9]?\.0/)?[0-9]{1,40}$")) throw new InvalidOperationException("Meta returned an unexpected upload destination. No file bytes were sent.");
    }
    /// <summary>
    /// Returns null when the key is missing or its value is not a string, so an ID that arrives as
    /// a JSON number reads as null and fails Id().
    /// </summary>
    static string Text(Dictionary<string,object> data, string key)
    {
        object value; if(!data.TryGetValue(key,out value) || !(value is string)) return null; return (string)value;
    }
    static Dictionary<string,object> Parse(AccountHttpReply reply, string id, bool uncertain)
    {
        // Oversized or missing bodies are rejected before any deserializing happens.
        if (reply == null || reply.Body == null || reply.Body.Length > 65536) throw new MetaPublicationException("Meta returned an unreadable result; reconcile the saved video ID before retrying.", id, uncertain);
        // A parse failure is turned into null so it reaches the same exception as an error reply.
        Dictionary<string,object> data; try { data=Json().DeserializeObject(reply.Body) as Dictionary<string,object>; } catch { data=null; }
        if (reply.StatusCode < 200 || reply.StatusCode >= 300 || data == null || data.ContainsKey("error"))
        {
            // Takes error.code through its invariant string form. Code 190 selects the reconnect
            // message, and any other code or none selects the generic one.
            object err; int code=0; if (data != null && data.TryGetValue("error",out err)) { var map=err as Dictionary<string,object>; if (map != null && map.TryGetValue("code", out err)) int.TryParse(Convert.ToString(err,CultureInfo.InvariantCulture), out code); }
            throw new MetaPublicationException(code == 190 ? "Meta authorization expired. Reconnect; reconcile this operation before retrying." : "Meta did not confirm the operation. Check permissions and reconcile its saved video ID before retrying.", id, uncertain);
        }
        return data;
    }
    /// <summary>
    /// Sends one Graph call with a bearer token and serializes the payload only when there is one
    /// (GET passes null). Cancellation and already-classified errors pass through unchanged. Any
    /// other exception becomes an outcome-unknown error, because the request may still have reached
    /// Meta.
    /// </summary>
    async Task<Dictionary<string,object>> Request(string method, string path, MetaPageGrant grant, object payload, string videoId, bool uncertain, CancellationToken cancel)
    {
        try
        {
            var headers = new Dictionary<string,string>(); headers.Add("Authorization", "Bearer " + grant.Token);
            // The path may carry its own query string, as ReadFacebookAsync's "?fields=..." does.
            var reply = await control.SendAsync(method, new Uri("https://graph.facebook.com/"+version+"/"+path), headers, payload == null ? null : Json().Serialize(payload), cancel).ConfigureAwait(false);
            return Parse(reply, videoId, uncertain);
        }
        catch (OperationCanceledException) { throw; }
        catch (MetaPublicationException) { throw; }
        catch { throw new MetaPublicationException("The Meta request outcome is unknown. Reconcile its saved video ID before retrying.", videoId, uncertain); }
    }
    async Task VerifyGrant(MetaPageGrant grant, CancellationToken cancel)
    {
        // Local checks run first, and only then is the selected Page verified remotely through
        // MetaReadService on the control transport.
        if (grant == null || !Id(grant.PageId) || !grant.HasContentCreationAccess) throw new InvalidOperationException("A verified selected Page publishing grant with content-creation access is required.");
        var read=new MetaReadService(control, version, 20); await read.VerifySelectedPageAsync(grant, cancel).ConfigureAwait(false);
    }
    public async Task<MetaReelUploadSession> BeginFacebookAsync(MetaPageGrant grant, CancellationToken cancel)
    {
        await gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            await VerifyGrant(grant, cancel).ConfigureAwait(false);
            // The START call passes uncertain true, so a failure here is reported as possibly
            // having created a video.
            var response = await Request("POST", grant.PageId+"/video_reels", grant, new { upload_phase="START" }, null, true, cancel).ConfigureAwait(false);
            // A missing or non-numeric video_id, or an upload_url that is not absolute, ends
            // creation. The video ID may be null in that exception.
            string videoId=Text(response,"video_id"); Uri upload; if(!Id(videoId) || !Uri.TryCreate(Text(response,"upload_url"),UriKind.Absolute,out upload)) throw new MetaPublicationException("Meta did not return a valid upload session. Do not repeat creation without reconciliation.", videoId, true);
            // The URL's last path segment must equal the video ID, e.g. ".../v19.0/123" with
            // video_id "123". A mismatch means the URL points at another video.
            ValidateUploadUri(upload); if(upload.AbsolutePath.Split('/').Last()!=videoId) throw new MetaPublicationException("Meta upload URL did not match the created video/version.", videoId, true);
            return new MetaReelUploadSession { PageId=grant.PageId, VideoId=videoId, UploadUri=upload, Owner=owner, State="Created" };
        }
        finally { gate.Release(); }
    }
    void Session(MetaReelUploadSession session, MetaPageGrant grant)
    {
        // Upload, schedule and both read paths all call this first. It requires this instance's
        // owner token, the same Page as the grant, and a numeric video ID.
        if (session == null || session.Owner != owner || grant == null || session.PageId != grant.PageId || !Id(session.VideoId)) throw new InvalidOperationException("Use the created session and its original selected Page.");
    }
    internal async Task<MetaReelPublicationObservation> ReadSavedFacebookAsync(MetaPublishingJob job,MetaPageGrant grant,CancellationToken token)
    {
        // Only a job from this workspace and the grant's Page is accepted.
        if(job==null||grant==null||job.WorkspaceId!=workspace||job.PageId!=grant.PageId||!Id(job.VideoId)) throw new InvalidOperationException("Check the original Facebook Page and saved video ID.");
        await VerifyGrant(grant,token).ConfigureAwait(false);
        // Builds a minimal session with no upload URL and no state, used only to pass Session()
        // for the readback. It takes no gate.
        var session=new MetaReelUploadSession{PageId=grant.PageId,VideoId=job.VideoId,Owner=owner};
        return await ReadFacebookAsync(session,grant,token).ConfigureAwait(false);
    }

    internal MetaReelUploadSession RestoreConfirmedSession(MetaPublishingJob job)
    {
        Uri upload;
        // A journal job can resume only in "Created" or "Uploaded" with a saved absolute upload
        // URL. Jobs left in an "outcome unknown" state are refused.
        if(job==null||job.WorkspaceId!=workspace||!Id(job.PageId)||!Id(job.VideoId)||!new[]{"Created","Uploaded"}.Contains(job.State)||!Uri.TryCreate(job.UploadUrl,UriKind.Absolute,out upload)) throw new InvalidOperationException("Only a confirmed journal session can resume.");
        ValidateUploadUri(upload); if(upload.AbsolutePath.Split('/').Last()!=job.VideoId) throw new InvalidOperationException("The saved upload URL does not match this API version/video.");
        // TransferAttempted is restored as true for "Uploaded", so UploadFacebookAsync refuses
        // that session, while a "Created" session may still upload once.
        return new MetaReelUploadSession{PageId=job.PageId,VideoId=job.VideoId,UploadUri=upload,Owner=owner,State=job.State,SourceHash=job.SourceHash,SourceLength=job.SourceLength,TransferAttempted=job.State=="Uploaded"};
    }
    /// <summary>
    /// A read-only wrapper whose Dispose does nothing and whose Write and SetLength throw.
    /// Disposing it leaves the FileStream open for the second hash check after the upload.
    /// </summary>
    sealed class NonClosingStream:Stream{readonly Stream inner;public NonClosingStream(Stream value){inner=value;}public override bool CanRead{get{return inner.CanRead;}}public override bool CanSeek{get{return inner.CanSeek;}}public override bool CanWrite{get{return false;}}public override long Length{get{return inner.Length;}}public override long Position{get{return inner.Position;}set{inner.Position=value;}}public override int Read(byte[] b,int o,int c){return inner.Read(b,o,c);}public override long Seek(long o,SeekOrigin origin){return inner.Seek(o,origin);}public override void Flush(){}public override void SetLength(long v){throw new NotSupportedException();}public override void Write(byte[] b,int o,int c){throw new NotSupportedException();}protected override void Dispose(bool disposing){}}
    public async Task UploadFacebookAsync(MetaReelUploadSession session, MetaPageGrant grant, Video source, CancellationToken cancel)
    {
        await gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            Session(session, grant);
            // Each session allows one transfer attempt, and a restored "Uploaded" session is
            // rejected here too.
            if (session.State != "Created" || session.TransferAttempted) throw new InvalidOperationException("This transfer was already attempted; reconcile before retrying.");
            // The hash must be exactly 64 hex characters in either case, the length positive, and
            // the source from this workspace.
            if (source == null || source.WorkspaceId!=workspace || source.Length <= 0 || source.Hash == null || !System.Text.RegularExpressions.Regex.IsMatch(source.Hash,"^[a-fA-F0-9]{64}$") || string.IsNullOrWhiteSpace(source.Path)) throw new ArgumentException("Choose an imported, hash-verified source.");
            // The lambdas below capture this copy, which holds only the path, length and hash
            // checked above.
            source = new Video { Path = source.Path, Length = source.Length, Hash = source.Hash };
            // Resolved paths beginning with \\ (UNC and device paths) are refused.
            string full = Path.GetFullPath(source.Path); if (full.StartsWith(@"\\")) throw new ArgumentException("Choose a local source file.");
            // FileShare.Read lets other readers open the file but blocks writers while the stream
            // is open.
            using (var file = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The file is hashed on a thread-pool thread before any bytes are sent.
                await Task.Run(() => VerifySource(file, source, cancel), cancel).ConfigureAwait(false);
                cancel.ThrowIfCancellationRequested();
                // The session is marked before sending. If UploadBytes throws, it stays "Transfer
                // outcome unknown" with TransferAttempted true, which both upload and schedule
                // reject.
                session.SourceHash = source.Hash; session.SourceLength = source.Length; session.TransferAttempted = true; session.State = "Transfer outcome unknown";
                var response = await UploadBytes(session, grant, file, source.Length, cancel).ConfigureAwait(false);
                // Only a JSON boolean true counts as success. A string "true" or a missing key
                // fails.
                object success; if(!response.TryGetValue("success",out success)||!(success is bool)||!(bool)success) throw new MetaPublicationException("Meta did not acknowledge the byte transfer. Reconcile before retrying.", session.VideoId, true);
                // The file is hashed again after the transfer, and only a match moves the state to
                // "Uploaded".
                await Task.Run(() => VerifySource(file, source, cancel), cancel).ConfigureAwait(false);
                session.State = "Uploaded";
            }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Maps failures the same way as Request, except that uncertain is always true because the
    /// bytes may have been received.
    /// </summary>
    async Task<Dictionary<string,object>> UploadBytes(MetaReelUploadSession session, MetaPageGrant grant, FileStream file, long length, CancellationToken cancel)
    {
        try
        {
            var reply = await binary.UploadAsync(session.UploadUri, grant.Token, new NonClosingStream(file), length, cancel).ConfigureAwait(false);
            return Parse(reply, session.VideoId, true);
        }
        catch (OperationCanceledException) { throw; }
        catch (MetaPublicationException) { throw; }
        catch { throw new MetaPublicationException("Meta byte-transfer outcome is unknown. Reconcile the saved video ID before retrying.", session.VideoId, true); }
    }
    static void VerifySource(FileStream file, Video source, CancellationToken cancel)
    {
        // The length is compared first because it is cheap, before the full hash.
        if (file.Length != source.Length) throw new InvalidOperationException("The source changed; reimport before uploading.");
        // Hashes the file in 128 KiB chunks, checking cancellation between reads, then compares
        // the uppercase hex digest to the expected hash ignoring case.
        file.Position = 0; using (SHA256 hash=SHA256.Create()) { byte[] buffer=new byte[131072]; int n; while((n=file.Read(buffer,0,buffer.Length))>0){ cancel.ThrowIfCancellationRequested(); hash.TransformBlock(buffer,0,n,null,0);} hash.TransformFinalBlock(new byte[0],0,0); if(!string.Equals(BitConverter.ToString(hash.Hash).Replace("-",""),source.Hash,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The source changed; reimport before uploading.");}
        // Rewinds so the following upload, or a caller's next read, starts at byte 0.
        file.Position = 0;
    }
    public async Task<MetaReelPublicationObservation> ScheduleFacebookAsync(MetaReelUploadSession session, MetaPageGrant grant, string caption, string title, bool aiGenerated, DateTime targetUtc, CancellationToken cancel, bool publishNow=false)
    {
        await gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            Session(session, grant);
            // Scheduling needs a completed upload and no earlier FINISH attempt on this session.
            if (session.State != "Uploaded" || session.FinishAttempted) throw new InvalidOperationException("Upload once, then reconcile any previous scheduling attempt.");
            // The Kind must be Utc even when publishing now. A scheduled target must fall between
            // now plus 30 minutes and now plus 28 days.
            if (targetUtc.Kind != DateTimeKind.Utc || (!publishNow && (targetUtc < DateTime.UtcNow.AddMinutes(30) || targetUtc > DateTime.UtcNow.AddDays(28)))) throw new ArgumentException("Choose an explicit UTC target between 30 minutes and 28 days ahead. This conservative app window does not assert Meta's full platform limit.");
            // Null caption and title are treated as empty, with limits of 60000 and 255
            // characters.
            if ((caption ?? "").Length > 60000 || (title ?? "").Length > 255) throw new ArgumentException("Shorten the Reel metadata.");
            await VerifyGrant(grant, cancel).ConfigureAwait(false);
            long epoch=(long)(targetUtc - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
            // The session is marked before sending for the same reason as the upload: a failure
            // leaves it rejected until reconciled.
            session.FinishAttempted = true; session.State = "Scheduling outcome unknown";
            // The publish-now body sets video_state PUBLISHED and omits scheduled_publish_time.
            // The scheduled body carries the epoch seconds.
            object body=publishNow?(object)new{upload_phase="FINISH",video_id=session.VideoId,video_state="PUBLISHED",description=caption??"",title=title??"",isLabeledBranded=aiGenerated}:new{upload_phase="FINISH",video_id=session.VideoId,video_state="SCHEDULED",scheduled_publish_time=epoch,description=caption??"",title=title??"",isLabeledBranded=aiGenerated};
            var response = await Request("POST", grant.PageId+"/video_reels", grant, body, session.VideoId, true, cancel).ConfigureAwait(false);
            object success; if(!response.TryGetValue("success",out success)||!(success is bool)||!(bool)success) throw new MetaPublicationException("Meta did not acknowledge future scheduling. Read back before retrying.", session.VideoId, true);
            var result = await ReadFacebookAsync(session, grant, cancel).ConfigureAwait(false);
            if (publishNow)
            {
                // Reads up to 12 more times at 2.5-second intervals, about 30 seconds in all, and
                // stops early once the video is published or failed.
                for(int poll=0;poll<12;poll++)
                {
                    if(result.Published==true||result.State=="Failed") break;
                    await Task.Delay(2500,cancel).ConfigureAwait(false); result=await ReadFacebookAsync(session,grant,cancel).ConfigureAwait(false);
                }
                // If the video never shows as published, the returned state stays as read, and the
                // session stays "Scheduling outcome unknown".
                if(result.Published==true&&result.State!="Failed"){result.State="Verified published"; session.State="Verified published";}
                return result;
            }
            var expected = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(epoch);
            // Verification needs published to be exactly false (null does not count), the
            // read-back time to equal the target to the second, and no failure status.
            if (result.Published == false && result.ScheduledUtc == expected && result.State != "Failed") { result.State = "Verified scheduled"; session.State = "Verified scheduled"; }
            return result;
        }
        finally { gate.Release(); }
    }
    public async Task<MetaReelPublicationObservation> ReadFacebookAsync(MetaReelUploadSession session, MetaPageGrant grant, CancellationToken cancel)
    {
        Session(session, grant);
        // A failure of this GET is reported with uncertain false. A mismatched identity below is
        // reported with true.
        var read = await Request("GET", session.VideoId + "?fields=id,scheduled_publish_time,published,status", grant, null, session.VideoId, false, cancel).ConfigureAwait(false);
        if (Text(read,"id") != session.VideoId) throw new MetaPublicationException("Meta returned another video identity.", session.VideoId, true);
        DateTime? scheduled = null; object raw;
        // Accepts epoch seconds strictly between 0 and 253402300800, which keeps AddSeconds inside
        // DateTime's range. Otherwise it accepts a string ending in Z or an explicit offset such
        // as "+0000", converted to UTC. Any other form leaves scheduled null.
        if (read.TryGetValue("scheduled_publish_time", out raw)) { string text=Convert.ToString(raw,CultureInfo.InvariantCulture); long epoch; DateTime local; if (long.TryParse(text,out epoch) && epoch > 0 && epoch < 253402300800) scheduled=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(epoch);
            else if(text.EndsWith("Z")||Regex.IsMatch(text,"[+-][0-9]{2}:?[0-9]{2}$")) if(DateTime.TryParse(text,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out local)) scheduled=DateTime.SpecifyKind(local,DateTimeKind.Utc); }
        // The video counts as failed when video_status is error, upload_failed or expired, or when
        // status.publishing_phase.status is error.
        bool failed=false; if(read.TryGetValue("status", out raw)){var status=raw as Dictionary<string,object>; if(status!=null){string state=Text(status,"video_status"); failed=state=="error"||state=="upload_failed"||state=="expired"; object phase; if(status.TryGetValue("publishing_phase",out phase)){var p=phase as Dictionary<string,object>; if(p!=null&&Text(p,"status")=="error")failed=true;}}}
        bool? published = null; if (read.TryGetValue("published", out raw) && raw is bool) published=(bool)raw;
        // Failed takes precedence over Published. Published false or missing both yield "Needs
        // verification", which ScheduleFacebookAsync may promote to a verified state.
        return new MetaReelPublicationObservation{VideoId=session.VideoId,State=failed?"Failed":published==true?"Published":"Needs verification",ScheduledUtc=scheduled,Published=published,ObservedUtc=DateTime.UtcNow,Limitation="Created/uploaded/processing are not scheduling confirmation; only exact future target plus unpublished readback is verified."};
    }
}
