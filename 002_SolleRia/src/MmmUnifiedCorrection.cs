/*
 * Gates native Instagram schedule corrections behind a recorded, verified disposable test and a
 * file of per-operation grants. RecordVerifiedTest matches an action against a local test policy
 * and a claim and verified file pair, then writes a DPAPI-protected qualification vault that Ready
 * reads back. InstagramReviewedHost will not construct until Ready is true and rechecks it on
 * every Own call. Reads, capacity preparation and the Scoped adapter each record a grant in
 * instagram-native-reviewed-grants.json, and SaveGrantFile serializes those writes behind a lock
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    /// <summary>
    /// Writes and reads the per-user encrypted record that a disposable native reschedule was
    /// verified for one workspace, account and asset.
    /// </summary>
    public static class InstagramNativeQualification
    {
        /// <summary>
        /// Each call builds a new serializer capped at 1048576 characters of JSON; longer input
        /// throws on deserialize.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 1048576 }; }
        /// <summary>
        /// Serializing the triple as a JSON array keeps field boundaries unambiguous, so
        /// ("a|b","c") and ("a","b|c") give different keys.
        /// </summary>
        private static string Key(string w,string a,string p) { return Json().Serialize(new[] { w, a, p }); }
        private static string PathFor(string root,string key) { return Path.Combine(root, "instagram-native-qualified-" + UnifiedScheduleCorrection.Hash(key) + ".vault"); }
        /// <summary>
        /// The key is bound into the DPAPI entropy, so a vault copied to another key's path fails
        /// to unprotect and Ready returns false.
        /// </summary>
        private static byte[] Entropy(string key) { return Encoding.UTF8.GetBytes("Midnight|InstagramNativeQualification|" + key); }
        /// <summary>
        /// These helpers return null rather than throwing when the dictionary is null, the key is
        /// absent or the value has another type, so chained lookups stay null-safe.
        /// </summary>
        private static Dictionary<string,object> Object(Dictionary<string,object> d,string key) { object v; return d == null || !d.TryGetValue(key,out v) ? null : v as Dictionary<string,object>; }
        private static string Text(Dictionary<string,object> d,string key) { object v; return d == null || !d.TryGetValue(key,out v) ? null : v as string; }
        /// <summary>
        /// Only a real boolean true counts; a string "true" or a missing key yields false.
        /// </summary>
        private static bool Yes(Dictionary<string,object> d,string key) { object v; return d != null && d.TryGetValue(key,out v) && v is bool && (bool)v; }
        public static bool Ready(string root,string workspace,string account,string asset)
        {
            string key=Key(workspace,account,asset), path=PathFor(root,key);
            if(!File.Exists(path)) return false;
            try
            {
                // Any failure to unprotect or parse, including a vault protected by another
                // Windows user under CurrentUser scope, is caught and reported as not ready.
                var p=Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy(key),DataProtectionScope.CurrentUser)));
                // The decrypted fields must echo the requested triple and the one proof kind
                // RecordVerifiedTest writes; a blank operationId disqualifies the record.
                return Text(p,"workspace")==workspace && Text(p,"accountId")==account && Text(p,"assetId")==asset &&
                    Text(p,"proofKind")=="verified-disposable-native-reschedule" && !string.IsNullOrWhiteSpace(Text(p,"operationId"));
            }
            catch { return false; }
        }
        /// <summary>
        /// Returns true only after writing the vault. The action needs a real old-to-new move, a
        /// caption, and an Id equal to ActionId recomputed from its own fields.
        /// </summary>
        public static bool RecordVerifiedTest(string root,UnifiedCorrectionAction action)
        {
            if(action==null || action.Platform!="Instagram" || action.OldUtc==null || action.NewUtc==null || action.OldUtc==action.NewUtc || string.IsNullOrEmpty(action.OriginalCaption) || action.Id!=UnifiedScheduleCorrection.ActionId(action)) return false;
            string file=Path.Combine(root,"instagram-native-test-policy.json");
            if(!File.Exists(file)) return false;
            var p=Json().Deserialize<Dictionary<string,object>>(File.ReadAllText(file));
            string assetId=Text(p,"assetId");
            DateTime target;
            // The policy names the disposable post allowed for the test. DateTime equality
            // compares ticks only, so the Kind that RoundtripKind parses does not take part in the
            // targetUtc match.
            if(!Yes(p,"disposableTest") || Text(p,"workspace")!=action.WorkspaceId || Text(p,"accountId")!=action.AccountId || Text(p,"remoteId")!=action.RemoteId ||
                !DateTime.TryParse(Text(p,"targetUtc"),null,DateTimeStyles.RoundtripKind,out target) || target!=action.NewUtc.Value ||
                !MetaNativeScheduleEvidence.ValidBinding(action.WorkspaceId,assetId,action.AccountId)) return false;
            // Operations are grouped under a directory named by hashing the workspace, account,
            // asset and remote id tuple; HasClaim builds the same path from a grant.
            string operations=Path.Combine(root,"instagram-native-operations",UnifiedScheduleCorrection.Hash(Json().Serialize(new[]{action.WorkspaceId,action.AccountId,assetId,action.RemoteId})));
            if(!Directory.Exists(operations)) return false;
            // The first claim that passes every check ends the search; claims for other operations
            // or targets are skipped.
            foreach(string claim in Directory.GetFiles(operations,"*.claim.json"))
            {
                var c=Json().Deserialize<Dictionary<string,object>>(File.ReadAllText(claim));
                var request=Object(c,"request");var intent=Object(request,"intent");
                DateTime sent;
                // The claim's operationId is the first 32 characters of the action Id, the same
                // form Grant stores, and its intent must have targeted NewUtc with the unchanged
                // caption.
                if(Text(request,"operationId")!=action.Id.Substring(0,32) || Text(request,"workspace")!=action.WorkspaceId || Text(intent,"platform")!="Instagram" ||
                    Text(intent,"accountId")!=action.AccountId || Text(intent,"assetId")!=assetId || Text(intent,"remoteId")!=action.RemoteId ||
                    Text(intent,"caption")!=action.OriginalCaption || !DateTime.TryParse(Text(intent,"targetUtc"),null,DateTimeStyles.RoundtripKind,out sent) ||
                    sent!=action.NewUtc.Value) continue;
                // The verified file sits beside its claim with the same prefix, e.g. x.claim.json
                // pairs with x.verified.json.
                string verified=claim.Replace(".claim.json",".verified.json");
                if(!File.Exists(verified)) continue;
                var v=Json().Deserialize<Dictionary<string,object>>(File.ReadAllText(verified));
                var proof=Object(v,"proof");
                DateTime actual;
                // A non-empty digest shared by claim and verified file ties the proof to that
                // request; the proof must also report support, a verified time zone and the post
                // now scheduled at NewUtc.
                if(string.IsNullOrWhiteSpace(Text(c,"digest")) || Text(c,"digest")!=Text(v,"digest") || !Yes(proof,"supported") || !Yes(proof,"timezoneVerified") ||
                    Text(proof,"platform")!="Instagram" || Text(proof,"accountId")!=action.AccountId || Text(proof,"assetId")!=assetId ||
                    Text(proof,"remoteId")!=action.RemoteId || Text(proof,"caption")!=action.OriginalCaption ||
                    !DateTime.TryParse(Text(proof,"scheduledUtc"),null,DateTimeStyles.RoundtripKind,out actual) || actual!=action.NewUtc.Value) continue;
                string qualification=Key(action.WorkspaceId,action.AccountId,assetId);
                string qualificationPath=PathFor(root,qualification);
                // Writing a unique temp file and then replacing or moving it means Ready does not
                // read a half-written vault; the finally removes the temp if either step fails.
                string qualificationTemp=qualificationPath+"."+Guid.NewGuid().ToString("N")+".tmp";
                // verifiedUtc is copied from the verified file and may be null; Ready does not
                // check it.
                var qp=new {workspace=action.WorkspaceId,accountId=action.AccountId,assetId=assetId,operationId=action.Id.Substring(0,32),proofKind="verified-disposable-native-reschedule",verifiedUtc=Text(v,"verifiedUtc")};
                try{File.WriteAllBytes(qualificationTemp,ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(qp)),Entropy(qualification),DataProtectionScope.CurrentUser));if(File.Exists(qualificationPath))File.Replace(qualificationTemp,qualificationPath,null,true);else File.Move(qualificationTemp,qualificationPath);}finally{if(File.Exists(qualificationTemp))File.Delete(qualificationTemp);}return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Wraps the native Instagram transport for one qualified workspace, account and asset,
    /// admitting only actions that pass Own and logging each in the grant file.
    /// </summary>
    public sealed class InstagramReviewedHost
    {
        private readonly string root,workspace,account,asset,zone,page;
        private readonly IInstagramNativeBrowserChannel channel;
        private readonly Func<UnifiedCorrectionAction,CancellationToken,Task> refresh;
        public InstagramNativeBrowserTransport Transport { get; private set; }
        public InstagramReviewedHost(string directory,string owner,string instagram,string facebook,string scheduleZone,string browserPage,IInstagramNativeBrowserChannel browser,Func<UnifiedCorrectionAction,CancellationToken,Task> refreshEvidence)
        {
            // Construction fails unless the qualification vault exists for this exact triple.
            if(!InstagramNativeQualification.Ready(directory,owner,instagram,facebook)) throw new InvalidOperationException("Complete the disposable native Instagram correction test first.");
            root=directory;workspace=owner;account=instagram;asset=facebook;zone=scheduleZone;page=browserPage;channel=browser;refresh=refreshEvidence;
            // The time zone resolver maps only the literal "UTC"; any other name resolves to null
            // for the transport.
            Transport=new InstagramNativeBrowserTransport(owner,instagram,facebook,browserPage,browser,z=>z=="UTC"?TimeZoneInfo.Utc:null);
        }
        /// <summary>
        /// Ready is rechecked on every call, so removing the vault revokes the host at once.
        /// RemoteId must be 10 to 30 digits, both times UTC-kind, and Id must equal the recomputed
        /// ActionId so no field changed after the id was made.
        /// </summary>
        private bool Own(UnifiedCorrectionAction a)
        {
            if(!InstagramNativeQualification.Ready(root,workspace,account,asset) || a==null || a.WorkspaceId!=workspace || a.Platform!="Instagram" ||
                a.AccountId!=account || !Regex.IsMatch(a.RemoteId??"","^[0-9]{10,30}$") ||
                a.Kind!="ScheduleUpdate" || string.IsNullOrWhiteSpace(a.MediaKey) || string.IsNullOrWhiteSpace(a.OriginalCaption) ||
                a.OldUtc==null || a.OldUtc.Value.Kind!=DateTimeKind.Utc || a.NewUtc==null || a.NewUtc.Value.Kind!=DateTimeKind.Utc) return false;
            return a.Id==UnifiedScheduleCorrection.ActionId(a);
        }
        /// <summary>
        /// Returns true when any claim for the grant's publication carries the grant's operation id
        /// or has no operation id at all; a claim without a request object throws instead of being
        /// skipped.
        /// </summary>
        private static bool HasClaim(string root,Dictionary<string,object> grant,JavaScriptSerializer json)
        {
            string dir=Path.Combine(root,"instagram-native-operations",UnifiedScheduleCorrection.Hash(json.Serialize(new[]{Convert.ToString(grant["workspace"]),Convert.ToString(grant["accountId"]),Convert.ToString(grant["assetId"]),Convert.ToString(grant["remoteId"])})));
            if(!Directory.Exists(dir)) return false;
            foreach(string path in Directory.GetFiles(dir,"*.claim.json"))
            {
                var claim=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
                object request=null;
                if(claim==null || !claim.TryGetValue("request",out request) || !(request is Dictionary<string,object>)) throw new InvalidOperationException("Native operation recovery is required before changing this target.");
                var r=(Dictionary<string,object>)request;
                if(!r.ContainsKey("operationId") || Convert.ToString(r["operationId"]) == Convert.ToString(grant["operationId"])) return true;
            }
            return false;
        }
        private static void SaveGrantFile(string root,Dictionary<string,object> grant,string retire=null)
        {
            string file=Path.Combine(root,"instagram-native-reviewed-grants.json"); Directory.CreateDirectory(root);
            // The lock file opened with FileShare.None serializes read-modify-write across threads
            // and processes; a second writer gets an IOException while it is held.
            using(var guard=new FileStream(file+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
                var serializer=new JavaScriptSerializer {MaxJsonLength=1048576};
                var values=new List<Dictionary<string,object>>();
                if(File.Exists(file))
                {
                    // Oversized, unparsable or malformed grant files throw rather than being
                    // reset, so existing grants are not silently dropped.
                    if(new FileInfo(file).Length>1048576L) throw new InvalidOperationException("Native grants require reconciliation.");
                    var current=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(file));
                    object list;
                    if(current==null || !current.TryGetValue("grants",out list) || !(list is System.Collections.IEnumerable)) throw new InvalidOperationException("Native grants are unreadable; preserve existing operations.");
                    foreach(object value in (System.Collections.IEnumerable)list) { var row=value as Dictionary<string,object>; if(row==null) throw new InvalidOperationException("Native grant is malformed."); values.Add(row); }
                }
                // Rows are keyed by operationId; a stored row without it makes the indexer throw
                // KeyNotFoundException here and in the checks below.
                if(retire!=null) values.RemoveAll(delegate(Dictionary<string,object> d){ return Convert.ToString(d["operationId"])==retire; });
                if(grant!=null)
                {
                    // A target correction is exact and final. Replacing it before
                    // recovery could orphan remote state, so duplicate and stale
                    // targets for the same publication are rejected fail closed.
                    // The id-keyed block below cannot detect this because a new
                    // correction has a new operation id.
                    var conflicts=values.Where(d=>Convert.ToString(d["operationId"])!=Convert.ToString(grant["operationId"]) && new[]{"workspace","accountId","assetId","remoteId"}.All(k=>d.ContainsKey(k)&&Convert.ToString(d[k])==Convert.ToString(grant[k]))).ToList();
                    // A conflict may be dropped only if approvedForWrite is the boolean false and
                    // HasClaim finds no matching claim; a missing flag, true, or a matching claim
                    // throws.
                    foreach(var conflict in conflicts){ object approved; if(!conflict.TryGetValue("approvedForWrite",out approved) || !(approved is bool) || (bool)approved || HasClaim(root,conflict,serializer)) throw new InvalidOperationException("Verify the previous native Instagram operation before changing this post's target."); }
                    foreach(var conflict in conflicts) values.Remove(conflict);
                }
                if(grant!=null)
                {
                    // Same-id rows may be replaced only when all eight identity fields match.
                    // expiresUtc and approvedForWrite may change, so a later unapproved Grant
                    // resets an approved row to false and restarts its expiry.
                    string id=(string)grant["operationId"];
                    foreach(var previous in values.Where(d=>Convert.ToString(d["operationId"])==id))
                        foreach(string key in new[]{"workspace","accountId","assetId","remoteId","oldUtc","newUtc","captionHash","scheduleTimeZone"})
                            if(!previous.ContainsKey(key)||Convert.ToString(previous[key])!=Convert.ToString(grant[key])) throw new InvalidOperationException("The immutable native grant changed; reconcile instead of replacing it.");
                    values.RemoveAll(d=>Convert.ToString(d["operationId"])==id);
                    values.Add(grant);
                }
                // The limit is checked after adding, so the 101st grant throws and nothing is
                // written.
                if(values.Count>100) throw new InvalidOperationException("Reconcile prior native operations before adding more grants.");
                // The same temp-then-replace pattern as the vault keeps readers from seeing a
                // partial grant list.
                string temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
                try
                {
                    File.WriteAllText(temp,serializer.Serialize(new {version=1,grants=values}));
                    if(File.Exists(file)) File.Replace(temp,file,null,true); else File.Move(temp,file);
                }
                finally{ if(File.Exists(temp)) File.Delete(temp); }
            }
        }
        /// <summary>
        /// A missing file means nothing to retire, so it returns without creating the root
        /// directory or lock file.
        /// </summary>
        public static void RetireVerifiedGrant(string root,string operationId)
        {
            if(!File.Exists(Path.Combine(root,"instagram-native-reviewed-grants.json"))) return;
            SaveGrantFile(root,null,operationId);
        }
        /// <summary>
        /// Approved grants need NewUtc at most 15 minutes ahead: at 12:00 a target of 12:15 passes
        /// and 12:16 throws. Each grant expires 30 minutes after writing and stores only a hash of
        /// the caption.
        /// </summary>
        private void Grant(UnifiedCorrectionAction action,bool approved)
        {
            if(!Own(action) || (approved && action.NewUtc.Value>DateTime.UtcNow.AddMinutes(15))) throw new InvalidOperationException("The exact native Instagram source, caption, target or qualification changed.");
            SaveGrantFile(root,new Dictionary<string,object>{{"operationId",action.Id.Substring(0,32)},{"workspace",workspace},{"accountId",account},{"assetId",asset},{"remoteId",action.RemoteId},{"oldUtc",action.OldUtc.Value.ToString("o")},{"newUtc",action.NewUtc.Value.ToString("o")},{"captionHash",UnifiedScheduleCorrection.Hash(action.OriginalCaption)},{"scheduleTimeZone",InstagramDisposableHost.Iana(zone)},{"expiresUtc",DateTime.UtcNow.AddMinutes(30).ToString("o")},{"approvedForWrite",approved}});
        }
        /// <summary>
        /// Order matters: evidence is refreshed, the disposable host prepares capacity, and only if
        /// that succeeds is an approved grant written; a false from capacity writes nothing.
        /// </summary>
        public async Task<bool> PrepareCapacity(UnifiedCorrectionAction action,CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested(); if(!Own(action) || action.NewUtc.Value > DateTime.UtcNow.AddMinutes(15)) return false;
            if(refresh!=null) await refresh(action,ct);
            var capacity=InstagramDisposableHost.ForReviewed(root,workspace,account,asset,action.RemoteId,zone,action.NewUtc.Value,page,channel);
            if(!await capacity.PrepareCapacity(action,ct)) return false;
            Grant(action,true); return true;
        }
        /// <summary>
        /// Records an unapproved grant before reading, so an approved or claimed grant for another
        /// target on the same post throws here. True means the live post is still at OldUtc with
        /// the original caption and can be rescheduled.
        /// </summary>
        public async Task<bool> VerifyCandidate(UnifiedCorrectionAction action,CancellationToken ct)
        {
            if(!Own(action) || action.NewUtc.Value>DateTime.UtcNow.AddMinutes(15)) return false;
            Grant(action,false);
            var proof=await Transport.ReadAsync(action,ct);
            return proof.ExactIdentityVerified && proof.TimezoneVerified && proof.IsScheduled && proof.CanReschedule &&
                proof.ScheduledUtc==action.OldUtc.Value && proof.Caption==action.OriginalCaption;
        }
        /// <summary>
        /// The inner adapter receives PrepareCapacity as its callback, so capacity work through the
        /// adapter passes the same checks and writes the same approved grant.
        /// </summary>
        public IUnifiedCorrectionAdapter Adapter()
        {
            return new Scoped(new InstagramNativeUnifiedCorrectionAdapter(workspace,account,asset,Transport,PrepareCapacity),this);
        }
        /// <summary>
        /// Narrows the inner adapter to actions this host owns. ReadAsync logs an unapproved grant
        /// first, which throws for a foreign action, and ApplyAsync rechecks Own just before
        /// delegating.
        /// </summary>
        private sealed class Scoped:IUnifiedCorrectionAdapter,INativeScheduleCorrectionAdapter,IScopedUnifiedCorrectionAdapter
        {
            private readonly IUnifiedCorrectionAdapter inner; private readonly InstagramReviewedHost host;
            public Scoped(IUnifiedCorrectionAdapter a,InstagramReviewedHost h){inner=a;host=h;}
            public UnifiedCorrectionCapability Capability{get{return inner.Capability;}}
            public bool Supports(UnifiedCorrectionAction a){return host.Own(a);}
            public Task<UnifiedCorrectionObservation> ReadAsync(UnifiedCorrectionAction a,CancellationToken ct)
            { host.Grant(a,false); return inner.ReadAsync(a,ct); }
            public Task<UnifiedCorrectionObservation> ApplyAsync(UnifiedCorrectionAction a,Action claim,CancellationToken ct)
            { if(!Supports(a)) throw new InvalidOperationException("The reviewed native Instagram action changed."); return inner.ApplyAsync(a,claim,ct); }
        }
    }
}
