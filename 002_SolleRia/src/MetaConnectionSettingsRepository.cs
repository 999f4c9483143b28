/*
 * Sends HTTP requests with bounded response sizes and posts Meta operations to a connection
 * service, and stores each workspace's service configuration and latest calendar read as files
 * encrypted for the current Windows user. A saved snapshot carries a fingerprint of the
 * configuration it was read under, so changing the service address, app id or Graph version makes
 * it load as null. The repository serializes its file work through one lock, and the static facade
 * shares one repository, and so that lock, across the whole process. It also holds the data shapes
 * for a native schedule read and the summary text built from one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Xml.Serialization;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using QRCoder;

namespace SolleRia{
    /// <summary>
    /// Each SendAsync call builds and disposes its own handler and client, with automatic redirects
    /// turned off, so a 3xx reply comes back as the result instead of being followed.
    /// </summary>
    public class MetaBrokerHttpTransport:IAccountTransport,MetaPublisher{
        readonly Uri service;
        /// <summary>service is the Meta connection service's origin, to which RequestMetaAsync posts.</summary>
        public MetaBrokerHttpTransport(Uri service=null){this.service=service;}
        /// <summary>
        /// Only HTTPS GETs to graph.facebook.com may return up to 4194304 bytes (4 MiB); every
        /// other request, including POSTs to that host, is capped at 65536 bytes (64 KiB).
        /// </summary>
        internal static int ResponseLimit(string method,Uri uri){
            return method=="GET"&&uri.Scheme=="https"&&uri.Host=="graph.facebook.com"?4194304:65536;
        }
        public virtual async Task<AccountHttpReply> SendAsync(string method,Uri uri,Dictionary<string,string> headers,string body,CancellationToken cancellation){
            // OR-ing the flag adds TLS 1.2 to the process-wide protocol set without removing
            // protocols that are already enabled.
            ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
            var handler=new HttpClientHandler();
            handler.AllowAutoRedirect=false;
            using(var client=new HttpClient(handler))
            using(var request=new HttpRequestMessage(new HttpMethod(method),uri)){
                // A POST whose path ends in /media_publish on graph.facebook.com gets three
                // minutes; every other request times out after 30 seconds.
                client.Timeout=
                    method=="POST"&&
                    uri.Host=="graph.facebook.com"&&
                    uri.AbsolutePath.EndsWith("/media_publish",StringComparison.Ordinal)
                    ? TimeSpan.FromMinutes(3)
                    : TimeSpan.FromSeconds(30);
                // Content-Type is pulled out of the header dictionary because it belongs on the
                // body content, not on the request headers; the loop below skips it for that
                // reason.
                var contentType=headers.Where(p=>string.Equals(p.Key,"Content-Type",StringComparison.OrdinalIgnoreCase)).Select(p=>p.Value).FirstOrDefault();
                foreach(var pair in headers)
                    if(!string.Equals(pair.Key,"Content-Type",StringComparison.OrdinalIgnoreCase))request.Headers.TryAddWithoutValidation(pair.Key,pair.Value);
                // A null body sends no content at all; a body without a Content-Type header is
                // sent as application/json.
                if(body!=null)request.Content=AccountHttpTransport.TextBody(method,body,contentType??"application/json");
                using(var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation).ConfigureAwait(false))
                using(var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)){
                    int limit=ResponseLimit(method,uri);
                    var bytes=new MemoryStream();var buffer=new byte[4096];int read;
                    while((read=await stream.ReadAsync(buffer,0,buffer.Length,cancellation).ConfigureAwait(false))>0){
                        // The running total is checked before each write, so a reply of exactly
                        // the limit passes; with the 65536 limit, 16 full 4096-byte reads fill it
                        // and one more byte throws.
                        if(bytes.Length+read>limit)throw new InvalidDataException("The response exceeded the allowed size.");
                        bytes.Write(buffer,0,read);
                    }
                    return new AccountHttpReply{StatusCode=(int)response.StatusCode,Body=Encoding.UTF8.GetString(bytes.ToArray())};
                }
            }
        }
        /// <summary>
        /// Posts the operation to /v1/meta/{operation} on the service with the fields as JSON (or the
        /// given body) under the scope's idempotency key; a 2xx answer succeeds, any other carries the
        /// service's "error" text.
        /// </summary>
        public async Task<MetaServiceSnapshot> RequestMetaAsync(string operation,string workspace,VaultScope scope,string body,Dictionary<string,string> fields,CancellationToken cancellation,int attempt){
            // The leading slash makes the path absolute, so any path on the service address is
            // replaced, not extended. An explicit body wins over the fields, which are serialized
            // only when body is null.
            var reply=await SendAsync("POST",new Uri(service,"/v1/meta/"+operation),new Dictionary<string,string>{{"Idempotency-Key",scope.IdempotencyKey}},body??new JavaScriptSerializer().Serialize(fields),cancellation).ConfigureAwait(false);
            bool ok=reply.StatusCode>=200&&reply.StatusCode<300;
            // The reply body is kept on success and failure alike; Error stays empty on success,
            // and on failure it holds whatever the JSON "error" member yields.
            return new MetaServiceSnapshot{State=ok?MetaServiceRequestState.Succeeded:MetaServiceRequestState.Failed,Body=reply.Body,Error=ok?"":MetaServiceJson.String(MetaServiceJson.Dictionary(reply.Body),"error")};
        }
    }

    /// <summary>
    /// Pairs a snapshot with the configuration fingerprint that was current when it was saved.
    /// </summary>
    internal class MetaSavedSnapshot{ public string Configuration{get;set;} public MetaReadSnapshot Snapshot{get;set;} }

    public sealed class MetaConnectionSettingsRepository{
        /// <summary>
        /// gate guards every load and save; Monitor locks are re-entrant, so public methods that
        /// call each other inside the lock do not deadlock.
        /// </summary>
        readonly string root;readonly object gate=new Object();
        public MetaConnectionSettingsRepository(string directory){root=Path.GetFullPath(directory);}
        /// <summary>
        /// File names use the uppercase hex SHA-256 of the workspace, 64 characters, so the
        /// workspace's own text never reaches the file system.
        /// </summary>
        static string Hash(string input){using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-","");}
        /// <summary>
        /// Rejects null, blank, longer than 128 characters, or containing any control character,
        /// before the value is used in a path or in the entropy.
        /// </summary>
        static string Key(string workspace){if(string.IsNullOrWhiteSpace(workspace)||workspace.Length>128||workspace.Any(char.IsControl))throw new ArgumentException("A valid workspace is required.");return workspace;}
        /// <summary>
        /// The file name is the workspace hash, then "-", the type and ".vault", so each workspace
        /// gets one config file and one snapshot file.
        /// </summary>
        string FilePath(string workspace,string type){return Path.Combine(root,Hash(Key(workspace))+"-"+type+".vault");}
        /// <summary>
        /// Binding the entropy to workspace and type means a file copied under another workspace's
        /// or type's name fails to decrypt.
        /// </summary>
        static byte[] Entropy(string workspace,string type){return Encoding.UTF8.GetBytes("M&M|MetaSettings|"+Key(workspace)+"|"+type);}
        static string Configuration(MetaBrokerConfig config){
            // AbsoluteUri normalizes the base address, so differently written forms of the same
            // address give the same fingerprint.
            return new Uri(config.BaseUrl).AbsoluteUri+"|"+config.AppId+"|"+config.GraphVersion;
        }
        /// <summary>
        /// A missing file returns null, while a file that exists but cannot be decrypted or parsed
        /// throws InvalidOperationException and is left on disk.
        /// </summary>
        T Load<T>(string workspace,string type)where T:class{
            var file=FilePath(workspace,type);
            if(!File.Exists(file))return null;
            try{return new JavaScriptSerializer{MaxJsonLength=16*1024*1024}.Deserialize<T>(Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(file),Entropy(workspace,type),System.Security.Cryptography.DataProtectionScope.CurrentUser)));}
            catch{throw new InvalidOperationException("Saved Meta settings cannot be read. Existing files were preserved.");}
        }
        void Save<T>(string workspace,string type,T value){
            // Encryption happens before any file is touched, so a serialization or protection
            // failure leaves the existing file as it was.
            var bytes=System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=16*1024*1024}.Serialize(value)),Entropy(workspace,type),System.Security.Cryptography.DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(root);
            var file=FilePath(workspace,type);
            // A random temp name beside the target, opened with CreateNew, means concurrent
            // writers never share a temp file; being in the same directory keeps the replace or
            // move below on one volume.
            var temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
            try{
                using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                    // Flush(true) forces the bytes to disk before the swap, so the target never
                    // points at partly written data.
                    output.Write(bytes,0,bytes.Length);output.Flush(true);
                }
                // File.Replace swaps in the new file and keeps the previous one as ".bak"; the
                // finally block deletes the temp only when the replace or move did not consume it.
                if(File.Exists(file))File.Replace(temp,file,file+".bak",true);
                else File.Move(temp,file);
            }finally{if(File.Exists(temp))File.Delete(temp);}
        }
        /// <summary>
        /// A loaded configuration is validated on every read, so a stored value that no longer
        /// passes validation does not reach callers.
        /// </summary>
        public MetaBrokerConfig LoadConfig(string workspace){lock(gate){var value=Load<MetaBrokerConfig>(workspace,"config");if(value!=null)MetaConnectionClient.ValidateConfiguration(value);return value;}}
        public void SaveConfig(string workspace,MetaBrokerConfig config){MetaConnectionClient.ValidateConfiguration(config);lock(gate)Save(workspace,"config",config);}
        /// <summary>
        /// Lookup order: the workspace's own config, then each other creator workspace once in
        /// listed order, then the bundled default. The first match is saved under this workspace,
        /// so later calls find it directly.
        /// </summary>
        public MetaBrokerConfig ReuseConfig(string workspace,IEnumerable<string> creators){
            lock(gate){
                var own=LoadConfig(workspace);
                if(own!=null)return own;
                foreach(var id in creators.Where(id=>id!=workspace).Distinct()){
                    MetaBrokerConfig config;
                    // Only unreadable stores, reported as InvalidOperationException, are skipped;
                    // an invalid workspace id still throws ArgumentException out of the loop.
                    try{config=LoadConfig(id);}catch(InvalidOperationException){continue;}
                    if(config!=null){
                        SaveConfig(workspace,config);
                        return config;
                    }
                }
                var bundled=ProductConnections.Bundled.Meta;
                // When there is no bundled default, nothing is saved and null is returned.
                if(bundled!=null)SaveConfig(workspace,bundled);
                return bundled;
            }
        }
        public MetaReadSnapshot LoadSnapshot(string workspace){
            lock(gate){
                var configuration=LoadConfig(workspace);
                var saved=Load<MetaSavedSnapshot>(workspace,"snapshot");
                // A snapshot saved under a different configuration loads as null, as if absent,
                // but its file is kept.
                return configuration==null||saved==null||saved.Configuration!=Configuration(configuration)?null:saved.Snapshot;
            }
        }
        public void SaveSnapshot(string workspace,MetaReadSnapshot snapshot){
            // Accepts only a snapshot with an identity holding a page id or an Instagram id, and
            // an observation time of DateTimeKind.Utc; a Local or Unspecified time is rejected
            // even if its value is right.
            if(snapshot==null||snapshot.Identity==null||
               (string.IsNullOrWhiteSpace(snapshot.Identity.PageId)&&
                string.IsNullOrWhiteSpace(snapshot.Identity.InstagramId))||
               snapshot.ObservedUtc.Kind!=DateTimeKind.Utc)
                throw new ArgumentException("A verified read snapshot with UTC observation time is required.");
            lock(gate){
                var configuration=LoadConfig(workspace);
                if(configuration==null)throw new InvalidOperationException("Configure the Meta connection service first.");
                // The comparison uses LoadSnapshot, so a snapshot saved under an older
                // configuration cannot block a new save.
                var current=LoadSnapshot(workspace);
                // The check is strict: a snapshot with the same observation time replaces the
                // current one, which RetainIndependentSnapshot relies on when it saves back an
                // edited copy.
                if(current!=null&&current.ObservedUtc>snapshot.ObservedUtc)
                    throw new InvalidOperationException("A newer Meta calendar read is already saved.");
                Save(workspace,"snapshot",new MetaSavedSnapshot{Configuration=Configuration(configuration),Snapshot=snapshot});
            }
        }
        /// <summary>
        /// Keeps one platform's part of the saved read when the account behind it is unchanged.
        /// keepFacebook compares page ids, otherwise Instagram ids; a blank current id never counts
        /// as a match.
        /// </summary>
        public void RetainIndependentSnapshot(string workspace,MetaReadIdentity current,bool keepFacebook){
            lock(gate){
                var saved=LoadSnapshot(workspace);
                var same=saved!=null&&saved.Identity!=null&&current!=null&&
                    (keepFacebook
                     ?!string.IsNullOrWhiteSpace(current.PageId)&&saved.Identity.PageId==current.PageId
                     :!string.IsNullOrWhiteSpace(current.InstagramId)&&saved.Identity.InstagramId==current.InstagramId);
                if(!same){
                    ForgetSnapshot(workspace);
                    return;
                }
                // The other platform's collections are replaced by an empty list with a reason, so
                // the calendar shows them as unread, not as having no posts.
                var empty=new MetaReadCollection<MetaObservedPost>{
                    Items=new List<MetaObservedPost>(),
                    UnavailableReason="Refresh to read this platform."
                };
                if(keepFacebook)saved.InstagramPublished=empty;
                else{saved.FacebookPublished=empty;saved.FacebookScheduled=empty;}
                saved.Identity=current;
                // ObservedUtc is unchanged, so the equal-time rule lets this save pass, and the
                // configuration check inside runs again.
                SaveSnapshot(workspace,saved);
                var backup=FilePath(workspace,"snapshot")+".bak";
                // The save leaves the full previous snapshot as ".bak"; deleting it keeps the
                // discarded platform's data from staying on disk.
                if(File.Exists(backup))File.Delete(backup);
            }
        }
        /// <summary>
        /// Removes the snapshot and its backup but leaves the configuration file in place.
        /// </summary>
        public void ForgetSnapshot(string workspace){lock(gate){foreach(var file in new[]{FilePath(workspace,"snapshot"),FilePath(workspace,"snapshot")+".bak"})if(File.Exists(file))File.Delete(file);}}
    }

    public static partial class MetaConnectionSettings{
        /// <summary>
        /// One repository under the data directory's "meta-settings" folder serves every caller, so
        /// all calls in the process share its lock.
        /// </summary>
        static readonly MetaConnectionSettingsRepository store=new MetaConnectionSettingsRepository(Path.Combine(Store.DataDirectory,"meta-settings"));
        public static void RetainIndependentSnapshot(string workspace,MetaReadIdentity current,bool keepFacebook){store.RetainIndependentSnapshot(workspace,current,keepFacebook);}
        public static MetaBrokerConfig ReuseConfig(string workspace,IEnumerable<string> creators){return store.ReuseConfig(workspace,creators);}
        public static MetaBrokerConfig LoadConfig(string workspace){return store.LoadConfig(workspace);}
        public static void SaveConfig(string workspace,MetaBrokerConfig config){store.SaveConfig(workspace,config);}
        public static MetaReadSnapshot LoadSnapshot(string workspace){return store.LoadSnapshot(workspace);}
        public static void SaveSnapshot(string workspace,MetaReadSnapshot snapshot){store.SaveSnapshot(workspace,snapshot);}
        public static void ForgetSnapshot(string workspace){store.ForgetSnapshot(workspace);}
    }

    /// <summary>
    /// One record from a native schedule read; Status values counted by the summary are
    /// "Scheduled", "Published" and "Unknown".
    /// </summary>
    public class NativeScheduledItem{
        public DateTime? FacebookQueueCheckedUtc{get;set;}
        public bool SeenInFacebookScheduledPosts{get;set;}
        public bool MissingFromLatestQueue{get;set;}
        public bool DisplayTimeVerified{get;set;}
        public string ObservationKey{get;set;}
        public string SourceIdentityKind{get;set;}
        public string RemoteId{get;set;}
        public string Title{get;set;}
        public string Status{get;set;}
        public DateTime? ScheduledUtc{get;set;}
        public string ObservedDateText{get;set;}
        public DateTime ObservedUtc{get;set;}
        public string Provenance{get;set;}
    }

    public class NativeScheduleBatch{
        public bool ScannedTikTokQueue{get;set;}
        public string WorkspaceId{get;set;}
        public string Platform{get;set;}
        public string AccountId{get;set;}
        public string AccountName{get;set;}
        public DateTime ObservedUtc{get;set;}
        public string Provenance{get;set;}
        public bool Complete{get;set;}
        public List<string> CoverageReasons{get;set;}
        public List<NativeScheduledItem> Items{get;set;}
        /// <summary>
        /// Both lists start empty, so a new batch has no null lists, though their setters can still
        /// assign null.
        /// </summary>
        public NativeScheduleBatch(){CoverageReasons=new List<string>();Items=new List<NativeScheduledItem>();}
    }

    public static class NativeScheduleReadSummary{
        public static string Describe(NativeScheduleBatch batch){
            // Validation runs first, so an invalid batch throws before any counting.
            NativeScheduleObservationRepository.Validate(batch);
            var scheduled=batch.Items.Where(i=>i.Status=="Scheduled").ToList();
            // Exact times are the scheduled items that have ScheduledUtc; for example, 5 scheduled
            // with 3 times gives "Exact times verified: 3" and "Times needing verification: 2".
            int exact=scheduled.Count(i=>i.ScheduledUtc.HasValue);
            int unknown=batch.Items.Count(i=>i.Status=="Unknown");
            var lines=new List<string>{
                "Read "+batch.AccountName+": "+batch.Items.Count+" records.",
                "Scheduled: "+scheduled.Count+" · Exact times verified: "+exact+" · Times needing verification: "+(scheduled.Count-exact)+".",
                "Published: "+batch.Items.Count(i=>i.Status=="Published")+" · Unknown status: "+unknown+"."
            };
            // An incomplete batch adds a warning and each distinct coverage reason once; a null
            // reason list adds only the warning.
            if(!batch.Complete){
                lines.Add("Full schedule coverage is not confirmed. Missing records do not mean an empty date.");
                foreach(var reason in (batch.CoverageReasons??new List<string>()).Distinct())
                    lines.Add("• "+reason);
            }
            // This line is added in every case, and the lines are joined with blank lines between
            // them.
            lines.Add("No videos were scheduled, moved or deleted.");
            return string.Join("\n\n",lines);
        }
    }
}
