/*
 * Runs a bundled Node worker (node.exe with worker.mjs) as a child process and talks to it with
 * one JSON object per line over its standard input and output. The public methods check their
 * arguments, such as numeric Meta IDs, usernames and date spans. Some copy caller dictionaries
 * through a JSON round trip. All of them pass into SendCoreAsync, which checks each command
 * against its platform, page and username rules and then sends one request. A one-slot semaphore
 * lets only one exchange run at a time. A separate lock guards starting, stopping and disposing
 * the single worker. A timeout, a broken stream, or a malformed or mismatched reply drops the
 * worker so the next call starts a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia {
    public sealed class BrowserWorkerClient : IDisposable, IInstagramNativeBrowserChannel {
        /// <summary>
        /// Both roots are stored as full paths. appRoot locates the browser-worker folder, and
        /// dataRoot is passed to the worker as its --data-root argument.
        /// </summary>
        private readonly string appRoot, dataRoot;
        /// <summary>
        /// Serializes whole request/reply exchanges: a reply is simply the next line on stdout, so
        /// two requests in flight at once could read each other's answers.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards worker and disposed in Start, Stop and Dispose. It is separate from gate, so
        /// Dispose does not wait for a pending exchange.
        /// </summary>
        private readonly object lifecycle = new object();
        /// <summary>
        /// The live worker process, or null after Stop. A worker that exited by itself is replaced
        /// on the next Start.
        /// </summary>
        private Process worker;
        /// <summary>
        /// When set, it replaces the whole start info, skips the runtime check, and makes every
        /// command wait responseTimeout instead of the eight-minute wait.
        /// </summary>
        private readonly Func<ProcessStartInfo> testStart;
        /// <summary>
        /// Reply wait for short commands. The longer commands in SendCoreAsync wait eight minutes
        /// unless testStart is set.
        /// </summary>
        private readonly TimeSpan responseTimeout = TimeSpan.FromSeconds(75);
        /// <summary>
        /// Once set, it is never cleared, and Start refuses to launch a worker.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Full paths keep the worker's file name and working directory fixed even if the process
        /// current directory changes later.
        /// </summary>
        public BrowserWorkerClient(string applicationDirectory, string browserDataDirectory) {
            // Path.GetFullPath throws on null or malformed paths, so a bad directory fails here
            // rather than at first use.
            appRoot = Path.GetFullPath(applicationDirectory); dataRoot = Path.GetFullPath(browserDataDirectory);
        }
        /// <summary>
        /// Both roots point at the temp folder. They only feed the default start info, which
        /// testStart then replaces.
        /// </summary>
        internal BrowserWorkerClient(Func<ProcessStartInfo> start, TimeSpan timeout) { testStart = start; responseTimeout = timeout; appRoot = dataRoot = Path.GetTempPath(); }
        /// <summary>
        /// True only when node.exe, worker.mjs and a node_modules/playwright folder all exist under
        /// appRoot/browser-worker. It is checked again on every read.
        /// </summary>
        public bool RuntimeAvailable { get { return File.Exists(Path.Combine(appRoot, "browser-worker", "runtime", "node.exe")) &&
                    File.Exists(Path.Combine(appRoot, "browser-worker", "worker.mjs")) &&
                    Directory.Exists(Path.Combine(appRoot, "browser-worker", "node_modules", "playwright")); } }
        /// <summary>
        /// Wrapping keeps a path with spaces as one command-line argument. A path that already
        /// holds a double quote is refused, because plain wrapping could not contain it.
        /// </summary>
        private static string Quote(string value) { if (value.IndexOf('"') >= 0) throw new ArgumentException("Invalid application path."); return "\"" + value + "\""; }
        /// <summary>
        /// Returns the running worker if it has not exited, otherwise launches a new one. It holds
        /// the lifecycle lock so a concurrent Stop or Dispose cannot interleave.
        /// </summary>
        private Process Start() {
            lock (lifecycle) {
                if (disposed) throw new ObjectDisposedException("BrowserWorkerClient");
                if (worker != null && !worker.HasExited) return worker;
                // A missing bundle fails with a user-facing message before any launch is tried.
                if (testStart == null && !RuntimeAvailable) throw new InvalidOperationException("The M&M browser component is missing. Install the complete application package, including its browser-worker folder.");
                // All three streams are redirected with no window. Output is decoded as UTF-8 to
                // match the UTF-8 bytes that Exchange writes.
                ProcessStartInfo start = new ProcessStartInfo {
                    FileName = Path.Combine(appRoot, "browser-worker", "runtime", "node.exe"),
                    Arguments = Quote(Path.Combine(appRoot, "browser-worker", "worker.mjs")) + " --data-root " + Quote(dataRoot),
                    WorkingDirectory = Path.Combine(appRoot, "browser-worker"),
                    UseShellExecute=false, CreateNoWindow=true, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true,
                    StandardOutputEncoding=Encoding.UTF8, StandardErrorEncoding=Encoding.UTF8
                };
                // In test mode the whole start info built above is discarded.
                if (testStart != null) start = testStart();
                // The empty handler plus BeginErrorReadLine keeps stderr drained and thrown away,
                // so the worker never stalls on a full error pipe.
                worker = new Process { StartInfo=start }; worker.ErrorDataReceived += delegate { };
                if (!worker.Start()) throw new InvalidOperationException("The M&M browser component could not start.");
                // Asynchronous error reading must start after Process.Start, which is why it comes
                // last.
                worker.BeginErrorReadLine(); return worker;
            }
        }
        /// <summary>
        /// General entry point with no native payload. SendCoreAsync decides whether the command,
        /// page and username fit together; for example, a username is refused for any command
        /// outside the TikTok and Instagram groups.
        /// </summary>
        public Task<Dictionary<string, object>> SendAsync(string command, string workspace, string platform, string pageId, CancellationToken cancellation, string expectedUsername = null) {
            return SendCoreAsync(command, workspace, platform, pageId, cancellation, expectedUsername, null);
        }
        /// <summary>
        /// The evidence is copied through JSON into a separate dictionary, capped at 1 MiB of JSON.
        /// It goes out as publishedEvidence, so SendCoreAsync requires a page ID and a 2–24
        /// character TikTok username.
        /// </summary>
        public Task<Dictionary<string, object>> ReadTikTokQueueAsync(string workspace, string pageId, string username, Dictionary<string, object> evidence, CancellationToken cancellation) {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
            return SendCoreAsync("inspectTikTokQueue", workspace, "TikTok", pageId, cancellation, username, null, serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(evidence)));
        }
        public Task<Dictionary<string, object>> NativeTikTokAsync(string command, string workspace, string pageId, string expectedUsername, Dictionary<string, object> nativeRequest, CancellationToken cancellation) {
            // Prepare and commit are refused outright, ahead of the allow-list below.
            if (command == "nativeTikTokPrepare" || command == "nativeTikTokCommit") throw new InvalidOperationException("For licensed publishing, use a TikTok Direct Post connection with a verified account ID.");
            if (command != "nativeTikTokReview" && command != "nativeTikTokRecoverUnsubmitted" && command != "nativeTikTokPreflight" && command != "nativeTikTokPrepare" && command != "nativeTikTokCommit" && command != "nativeTikTokStatus") throw new ArgumentException("Unsupported native schedule operation.");
            // A null request is refused, so the call always counts as native in SendCoreAsync:
            // page ID and TikTok username required, eight-minute wait, and the "uncertain" message
            // on failure.
            if (nativeRequest == null) throw new ArgumentException("An exact native scheduling request is required.");
            JavaScriptSerializer canonical = new JavaScriptSerializer { MaxJsonLength = 1048576 };
            // The JSON round trip turns the caller's dictionary into fresh JSON-shaped values, so
            // later changes by the caller do not alter what is sent.
            Dictionary<string, object> canonicalRequest = canonical.Deserialize<Dictionary<string, object>>(canonical.Serialize(nativeRequest));
            return SendCoreAsync(command, workspace, "TikTok", pageId, cancellation, expectedUsername, canonicalRequest);
        }
        /// <summary>
        /// open chooses openStudioAccess over checkStudioAccess. Neither command accepts a page or
        /// username, so both are null, and a null accountId is sent as an empty string.
        /// </summary>
        public Task<Dictionary<string, object>> CheckStudioAccessAsync(string workspace, string platform, string accountId, string name, CancellationToken cancellation, bool open = false) {
            // The dictionary lands in the studioAccount position, after eleven nulls for the
            // unused payload slots.
            return SendCoreAsync(open ? "openStudioAccess" : "checkStudioAccess", workspace, platform, null, cancellation, null, null, null, null, null, null, null, null, null, null, null,
                new Dictionary<string, object> { {"id", accountId ?? ""}, {"name", name} });
        }
        public Task<Dictionary<string, object>> OpenTikTokUploadAsync(string workspace, string username, Video video, string caption, CancellationToken cancellation) {
            // Always throws; uploads cannot start through this entry point.
            throw new InvalidOperationException("Choose the connected TikTok publishing account to send this video.");
        }
        public Task<Dictionary<string,object>> OpenInstagramUploadAsync(string workspace,string username,Video video,string caption,CancellationToken cancellation) {
            // Always throws; Instagram sending goes through InstagramShareAsync instead.
            throw new InvalidOperationException("Use the reviewed Instagram publishing flow for this workspace.");
        }
        /// <summary>
        /// Without a token this asks for a review (reviewInstagramShare). With a token it commits
        /// and sends the deadline as Unix milliseconds, for example 1970-01-01 00:00:01 UTC becomes
        /// 1000.
        /// </summary>
        internal Task<Dictionary<string,object>> InstagramShareAsync(string workspace,string username,Video video,string caption,CancellationToken ct,string reviewedToken=null,DateTime? deadlineUtc=null) {
            // A token without deadlineUtc makes .Value throw. The subtraction ignores
            // DateTime.Kind, so the deadline must already be in UTC.
            Dictionary<string,object> approval=reviewedToken==null?null:new Dictionary<string,object>{{"token",reviewedToken},{"deadline",(long)(deadlineUtc.Value-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds}};
            return OpenStudioUploadAsync("Instagram",workspace,username,video,caption,ct,reviewedToken==null?"reviewInstagramShare":"commitInstagramShare",approval);
        }
        private Task<Dictionary<string,object>> OpenStudioUploadAsync(string platform,string workspace,string username,Video video,string caption,CancellationToken cancellation,string command=null,Dictionary<string,object> approval=null) {
            // Only a video that belongs to this workspace and has not been removed from the
            // library can be sent.
            if(video==null || video.WorkspaceId!=workspace || video.RemovedFromLibrary) throw new ArgumentException("Select a video in this workspace.");
            video.CheckMetadataSource();
            // The draft lowercases the hash, with null as an empty string, and copies the tag
            // list, so the request does not share the video's list.
            Dictionary<string,object> draft=new Dictionary<string,object>{
                {"sourcePath",video.Path},{"sourceHash",(video.Hash??"").ToLowerInvariant()},{"sourceLength",video.Length},
                {"title",video.Title??""},{"caption",caption},{"keywords",new List<string>(video.SeoTags??new List<string>())},{"aiGenerated",video.AiGenerated}
            };
            // With no command given, it defaults to "open" + platform + "Upload", such as
            // openInstagramUpload. The draft fills studioDraft and the approval fills
            // shareApproval.
            return SendCoreAsync(command??("open"+platform+"Upload"),workspace,platform,null,cancellation,username,null,null,null,null,null,null,null,null,null,draft,null,approval);
        }
        public Task<Dictionary<string,object>> OpenTikTokQueueAsync(string workspace,string expectedUsername,CancellationToken cancellation) {
            // Opening the queue takes no page ID, but SendCoreAsync requires a 2–24 character
            // TikTok username.
            return SendCoreAsync("openTikTokQueue",workspace,"TikTok",null,cancellation,expectedUsername,null);
        }
        public Task<Dictionary<string, object>> NativeTikTokDeleteAsync(string command, string workspace, string pageId, string expectedUsername, Dictionary<string, object> exactDeleteRequest, CancellationToken cancellation) {
            // Only these four deletion commands are accepted. Anything else reaches the final else
            // and throws.
            if (command=="nativeTikTokCalendarDelete"||command=="nativeTikTokDelete"||command=="nativeTikTokVerifyOldAbsence"||command=="nativeTikTokReconcileRemoval"){
                if(exactDeleteRequest==null) throw new ArgumentException("An exact approved native deletion request is required.");
                JavaScriptSerializer canonical=new JavaScriptSerializer{MaxJsonLength=1048576};
                // The copied request goes in as nativeRequest, so the deletion gets the native
                // rules: page ID, TikTok username, long wait and the "uncertain" failure message.
                Dictionary<string,object> deleteRequest=canonical.Deserialize<Dictionary<string,object>>(canonical.Serialize(exactDeleteRequest));
                return SendCoreAsync(command,workspace,"TikTok",pageId,cancellation,expectedUsername,deleteRequest);
            } else throw new ArgumentException("Unsupported exact native deletion operation.");
        }
        /// <summary>
        /// Each ID must be 10–30 ASCII digits; null is checked as empty and fails. Instagram post
        /// commands run on the "Facebook" platform, and the IDs travel in instagramPost.
        /// </summary>
        public Task<Dictionary<string,object>> ReviewInstagramPostAsync(string workspace,string pageId,string accountId,string assetId,string remoteId,CancellationToken cancellation) {foreach(string exact in new[]{accountId,assetId,remoteId})if(!System.Text.RegularExpressions.Regex.IsMatch(exact??"", "^[0-9]{10,30}$")) throw new ArgumentException("Choose the exact Instagram account, Page and native post.");return SendCoreAsync("reviewInstagramPost",workspace,"Facebook",pageId,cancellation,null,null,null,new Dictionary<string,object>{{"accountId",accountId},{"assetId",assetId},{"remoteId",remoteId}});}
        public Task<Dictionary<string,object>> ProbeInstagramTimezoneAsync(string workspace,string pageId,string accountId,string assetId,string remoteId,CancellationToken cancellation) {
            // Unlike the other Meta reads, this also refuses any control character in the
            // workspace name.
            if(workspace!=null) foreach(char ch in workspace) if(char.IsControl(ch)) throw new ArgumentException("Choose an exact workspace.");
            foreach(string exact in new[]{accountId,assetId,remoteId}) if(!System.Text.RegularExpressions.Regex.IsMatch(exact??"", "^[0-9]{10,30}$")) throw new ArgumentException("Choose the exact Instagram account, Page and native post.");
            return SendCoreAsync("probeInstagramTimezone",workspace,"Facebook",pageId,cancellation,null,null,null,new Dictionary<string,object>{{"accountId",accountId},{"assetId",assetId},{"remoteId",remoteId}});
        }
        /// <summary>
        /// Both IDs must be 10–30 digits. They travel as metaBinding for the Meta queue read.
        /// </summary>
        public Task<Dictionary<string, object>> ReadMetaQueueAsync(string workspace, string pageId, string accountId, string assetId, CancellationToken cancellation) { if(!System.Text.RegularExpressions.Regex.IsMatch(accountId??"","^[0-9]{10,30}$") || !System.Text.RegularExpressions.Regex.IsMatch(assetId??"","^[0-9]{10,30}$")) throw new ArgumentException("Choose exact connected Meta identities."); return SendCoreAsync("inspectMetaQueue",workspace,"Facebook",pageId,cancellation,null,null,null,null,new Dictionary<string,object>{{"accountId",accountId},{"assetId",assetId}}); }
        /// <summary>
        /// Same checks as the queue read, but sends the Planner command.
        /// </summary>
        public Task<Dictionary<string, object>> ReadMetaPlannerAsync(string workspace, string pageId, string accountId, string assetId, CancellationToken cancellation) { if(!System.Text.RegularExpressions.Regex.IsMatch(accountId??"","^[0-9]{10,30}$") || !System.Text.RegularExpressions.Regex.IsMatch(assetId??"","^[0-9]{10,30}$")) throw new ArgumentException("Choose exact connected Meta identities."); return SendCoreAsync("inspectMetaPlanner",workspace,"Facebook",pageId,cancellation,null,null,null,null,new Dictionary<string,object>{{"accountId",accountId},{"assetId",assetId}}); }
        /// <summary>
        /// Same resolveFacebookPost command as the Planner variant below, but bound only by Page
        /// and post ID in facebookPost.
        /// </summary>
        public Task<Dictionary<string,object>> ResolveFacebookPostAsync(string workspace,string pageId,string assetId,string remoteId,CancellationToken cancellation) { foreach(string exact in new[]{assetId,remoteId}) if(!System.Text.RegularExpressions.Regex.IsMatch(exact??"","^[0-9]{10,30}$")) throw new ArgumentException("Choose the exact Facebook Page and native post."); return SendCoreAsync("resolveFacebookPost",workspace,"Facebook",pageId,cancellation,null,null,null,null,null,new Dictionary<string,object>{{"assetId",assetId},{"remoteId",remoteId}}); }
        /// <summary>
        /// The date is only shape-checked as yyyy-MM-dd, not as a real calendar date. The caption
        /// must be non-blank and at most 10,000 characters. The time must look like "9:05 PM", with
        /// upper-case AM/PM and optional space.
        /// </summary>
        public Task<Dictionary<string,object>> ResolveFacebookPlannerPostAsync(string workspace,string pageId,string accountId,string assetId,string remoteId,string date,string caption,string time,CancellationToken cancellation) { foreach(string exact in new[]{accountId,assetId,remoteId}) if(!System.Text.RegularExpressions.Regex.IsMatch(exact??"","^[0-9]{10,30}$")) throw new ArgumentException("Exact Meta identities are required."); if(!System.Text.RegularExpressions.Regex.IsMatch(date??"","^\\d{4}-\\d{2}-\\d{2}$") || string.IsNullOrWhiteSpace(caption) || caption.Length>10000 || !System.Text.RegularExpressions.Regex.IsMatch(time??"","^\\d{1,2}:\\d{2}\\s*(AM|PM)$")) throw new ArgumentException("Choose an exact rendered Planner card."); return SendCoreAsync("resolveFacebookPost",workspace,"Facebook",pageId,cancellation,null,null,null,null,null,new Dictionary<string,object>{{"assetId",assetId},{"accountId",accountId},{"remoteId",remoteId},{"plannerDate",date},{"plannerCaption",caption},{"plannerTime",time}}); }
        public Task<Dictionary<string,object>> ReadMetaPlannerRangeAsync(string workspace,string pageId,string accountId,string assetId,DateTime from,DateTime through,CancellationToken cancellation,bool identities=false,string[] identityDates=null) {
            // The limit counts whole dates inclusively and ignores time of day: from Jan 1 through
            // Feb 4 differs by 34 days, giving 35 dates, and is allowed, while through Feb 5
            // throws.
            if(from.Date>through.Date || (through.Date-from.Date).TotalDays>34)throw new ArgumentException("Choose at most 35 calendar dates.");
            foreach(string exact in new[]{accountId,assetId})if(!System.Text.RegularExpressions.Regex.IsMatch(exact??"","^[0-9]{10,30}$"))throw new ArgumentException("Choose exact connected Meta identities.");
            if(identityDates!=null) {
                // The copy keeps later changes to the caller's array out of what is checked and
                // sent.
                identityDates=(string[])identityDates.Clone();
                // Identity dates are allowed only when identities is true, with 1–35 entries.
                // identities true with a null array is also accepted.
                if(!identities||identityDates.Length<1||identityDates.Length>35) throw new ArgumentException("Choose between 1 and 35 dates for the Planner identity read.");
                HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
                // Each entry must parse exactly as yyyy-MM-dd, fall within the inclusive
                // from..through dates, and appear once. Because the format is exact, equal strings
                // mean equal dates.
                foreach(string day in identityDates) { DateTime parsed; if(!DateTime.TryParseExact(day,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out parsed)||parsed<from.Date||parsed>through.Date||!seen.Add(day)) throw new ArgumentException("Choose distinct valid identity dates within the requested Planner range."); }
            }
            // The IDs go in metaBinding and the span in plannerRange, formatted with invariant
            // culture, so "2024-01-05" stays stable across locales.
            return SendCoreAsync(identities?"inspectMetaPlannerIdentities":"inspectMetaPlannerRange",workspace,"Facebook",pageId,cancellation,null,null,null,null,new Dictionary<string,object>{{"accountId",accountId},{"assetId",assetId}},null,null,null,new Dictionary<string,object>{{"startDate",from.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture)},{"endDate",through.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture)}},identityDates);
        }
        /// <summary>
        /// Reads one native Instagram post. The three digit-only IDs travel in instagramPost.
        /// </summary>
        public Task<Dictionary<string,object>> ReadInstagramNativeAsync(string workspace,string pageId,string accountId,string assetId,string remoteId,CancellationToken cancellation) { foreach(string exact in new[]{accountId,assetId,remoteId}) if(!System.Text.RegularExpressions.Regex.IsMatch(exact??"","^[0-9]{10,30}$")) throw new ArgumentException("Choose the exact Instagram account, Page and native post."); return SendCoreAsync("readInstagramNative",workspace,"Facebook",pageId,cancellation,null,null,null,new Dictionary<string,object>{{"accountId",accountId},{"assetId",assetId},{"remoteId",remoteId}}); }
        /// <summary>
        /// operationId must be exactly 32 lowercase hex characters. The IDs plus the operation go
        /// in the instagramRecovery position.
        /// </summary>
        public Task<Dictionary<string, object>> VerifyInstagramNativeAsync(string workspace, string pageId, string operationId, string accountId, string assetId, string remoteId, CancellationToken cancellation) { foreach(string exact in new[]{accountId,assetId,remoteId}) if(!System.Text.RegularExpressions.Regex.IsMatch(exact??"","^[0-9]{10,30}$")) throw new ArgumentException("Choose the exact Instagram account, Page and native post."); if(!System.Text.RegularExpressions.Regex.IsMatch(operationId??"","^[a-f0-9]{32}$")) throw new ArgumentException("An exact saved operation is required."); return SendCoreAsync("verifyInstagramNative",workspace,"Facebook",pageId,cancellation,null,null,null,null,null,null,null,new Dictionary<string,object>{{"operationId",operationId},{"accountId",accountId},{"assetId",assetId},{"remoteId",remoteId}}); }
        /// <summary>
        /// The copied request goes in instagramCorrection, not nativeRequest. The command name
        /// alone still gives it the long wait and the "uncertain" message.
        /// </summary>
        public Task<Dictionary<string,object>> ExecuteInstagramNativeAsync(string workspace,string pageId,Dictionary<string,object> request,CancellationToken cancellation) { if(request==null) throw new ArgumentNullException("request"); JavaScriptSerializer s=new JavaScriptSerializer{MaxJsonLength=1048576}; Dictionary<string,object> canonical=s.Deserialize<Dictionary<string,object>>(s.Serialize(request)); return SendCoreAsync("executeInstagramNative",workspace,"Facebook",pageId,cancellation,null,null,null,null,null,null,canonical); }
        private async Task<Dictionary<string,object>> SendCoreAsync(string command, string workspace, string platform, string pageId,
                CancellationToken cancellation, string expectedUsername, Dictionary<string, object> nativeRequest, Dictionary<string, object> publishedEvidence = null,
                Dictionary<string,object> instagramPost = null, Dictionary<string, object> metaBinding = null,
                Dictionary<string,object> facebookPost = null, Dictionary<string,object> instagramCorrection = null,
                Dictionary<string, object> instagramRecovery = null, Dictionary<string, object> plannerRange = null,
                string[] identityDates = null, Dictionary<string, object> studioDraft = null,
                Dictionary<string, object> studioAccount = null, Dictionary<string,object> shareApproval=null) {
            // Review and commit of an Instagram share skip the general allow-list but must carry a
            // draft.
            bool nativeShare=command=="reviewInstagramShare"||command=="commitInstagramShare";
            // Upload and share commands fail before any I/O unless a draft is present and the
            // platform is Instagram.
            if(nativeShare||command=="openInstagramUpload")if(studioDraft==null||platform!="Instagram") throw new ArgumentException("Choose an Instagram library video.");
            if(command=="openTikTokUpload")if(studioDraft==null||platform!="TikTok") throw new ArgumentException("Choose a TikTok library video.");
            // Any non-null nativeRequest exempts the command from the allow-list and the page-only
            // rule, but forces a page ID and a TikTok username.
            bool native = nativeRequest != null;
            if(command=="probeInstagramTimezone"&&instagramPost==null) throw new ArgumentException("Use the typed timezone probe with exact account and post binding.");
            bool native2 = native || command=="executeInstagramNative";
            // Native TikTok operations warn against another upload; the others warn against
            // resubmitting the change.
            string uncertain = native ? "The native scheduling response is uncertain. Resume verification; do not start another upload." : "The native scheduling response is uncertain. Resume verification; do not submit the change again.";
            // Every other command must be on this list. An unknown name throws before the worker
            // is started.
            if (!native && !nativeShare && command != "openStudioAccess" && command != "checkStudioAccess" && command != "openInstagramUpload" && command != "openTikTokUpload" && command != "openTikTokQueue" && command != "openMetaTools" && command != "open" && command != "list" && command != "read" && command != "inspect" && command != "inspectTikTok" && command != "inspectInstagramSelected" && command != "reviewInstagramSelected" && command != "reviewInstagramPost" && command != "probeInstagramTimezone" && command != "resolveFacebookPost" && command != "inspectMetaQueue" && command != "inspectMetaPlanner" && command != "inspectMetaPlannerRange" && command != "inspectMetaPlannerIdentities" && command != "readInstagramNative" && command != "verifyInstagramNative" && command != "executeInstagramNative" && command != "inspectTikTokQueue" && command != "close") throw new ArgumentException("Unsupported browser operation.");
            // The workspace must be non-blank and at most 128 characters.
            if (string.IsNullOrWhiteSpace(workspace) || workspace.Length > 128) throw new ArgumentException("Workspace is required.");
            if (platform != "YouTube" && platform != "Instagram" && platform != "Facebook" && platform != "TikTok") throw new ArgumentException("Unsupported platform.");
            // Read, inspect and native commands need a page ID of 36 characters drawn from
            // lowercase hex and hyphens. Hyphen positions are not checked.
            if ((native || command == "read" || command == "inspect" || command == "inspectTikTok" || command == "inspectInstagramSelected" || command == "reviewInstagramSelected" || command == "reviewInstagramPost" || command == "probeInstagramTimezone" || command == "resolveFacebookPost" || command == "inspectMetaQueue" || command == "inspectMetaPlanner" || command == "inspectMetaPlannerRange" || command == "inspectMetaPlannerIdentities" || command == "readInstagramNative" || command == "verifyInstagramNative" || command == "executeInstagramNative" || command=="inspectTikTokQueue") && (string.IsNullOrWhiteSpace(pageId) || !System.Text.RegularExpressions.Regex.IsMatch(pageId, "^[a-f0-9-]{36}$"))) throw new ArgumentException("Choose an open platform page.");
            // Every other command must pass a null page ID; even an empty string is refused here.
            if (!native && command != "read" && command != "inspect" && command != "inspectTikTok" && command != "inspectInstagramSelected" && command != "reviewInstagramSelected" && command != "reviewInstagramPost" && command != "probeInstagramTimezone" && command != "resolveFacebookPost" && command != "inspectMetaQueue" && command != "inspectMetaPlanner" && command != "inspectMetaPlannerRange" && command != "inspectMetaPlannerIdentities" && command != "readInstagramNative" && command != "verifyInstagramNative" && command != "executeInstagramNative" && command != "inspectTikTokQueue" && pageId!=null) throw new ArgumentException("Page selection is only supported for reading or inspection.");
            if ((command == "openTikTokQueue" || command == "inspectTikTok" || command == "inspectTikTokQueue") && platform != "TikTok") throw new ArgumentException("TikTok inspection requires a TikTok-owned page.");
            // Instagram native work runs on the "Facebook" platform value, so these commands
            // refuse every other platform.
            if ((command == "inspectInstagramSelected" || command == "reviewInstagramSelected" || command == "reviewInstagramPost" || command == "probeInstagramTimezone" || command == "resolveFacebookPost" || command == "inspectMetaQueue" || command == "inspectMetaPlanner" || command == "inspectMetaPlannerRange" || command == "inspectMetaPlannerIdentities" || command == "readInstagramNative" || command == "verifyInstagramNative" || command == "executeInstagramNative") && platform != "Facebook") throw new ArgumentException("Instagram native inspection requires the workspace Meta browser.");
            if (command == "inspect" && platform != "YouTube") throw new ArgumentException("Account inspection currently supports YouTube Studio only.");
            // TikTok bindings need 2–24 letters, digits, dots or underscores. Instagram needs 1–30
            // of the same. Any other command must pass null.
            if (native||command == "openTikTokUpload" || command=="openTikTokQueue" || command=="inspectTikTokQueue") { if (!System.Text.RegularExpressions.Regex.IsMatch(expectedUsername ?? "", "^[A-Za-z0-9._]{2,24}$")) throw new ArgumentException("An exact TikTok username is required."); }
            else if (nativeShare||command == "openInstagramUpload") { if (!System.Text.RegularExpressions.Regex.IsMatch(expectedUsername ?? "", @"\A[A-Za-z0-9._]{1,30}\z")) throw new ArgumentException("Choose a connected Instagram account."); }
            else if (expectedUsername != null) throw new ArgumentException("Unexpected native account binding.");
            // If cancellation fires while waiting, the exception leaves before the try, so Release
            // is correctly skipped.
            await gate.WaitAsync(cancellation).ConfigureAwait(false);
            try {
                // Cancellation is checked again after the slot is won, so a cancelled call never
                // starts or touches the worker.
                cancellation.ThrowIfCancellationRequested(); Process current = Start();
                // A fresh 32-hex-character ID per request; the reply must echo it, or it is
                // treated as invalid.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 }; string id = Guid.NewGuid().ToString("N");
                Dictionary<string, object> request = new Dictionary<string, object> { {"id",id},{"command",command},{"workspace",workspace},{"platform",platform} };
                // Optional fields are added only when set, so the worker sees a missing key rather
                // than null.
                if (!string.IsNullOrWhiteSpace(pageId)) request["pageId"] = pageId;
                if (expectedUsername != null) request["expectedUsername"] = expectedUsername; if (native) request["nativeRequest"] = nativeRequest;
                if (publishedEvidence != null) request["publishedEvidence"] = publishedEvidence;
                if (instagramPost != null) request["instagramPost"] = instagramPost;
                if (metaBinding != null) request["metaBinding"] = metaBinding;
                if (facebookPost != null) request["facebookPost"] = facebookPost;
                if (instagramCorrection != null) request["instagramCorrection"] = instagramCorrection;
                if (instagramRecovery != null) request["instagramRecovery"] = instagramRecovery;
                if (plannerRange != null) request["plannerRange"] = plannerRange;
                if (studioDraft != null) request["studioDraft"] = studioDraft;
                if(shareApproval!=null)request["shareApproval"]=shareApproval;
                if (studioAccount != null) request["studioAccount"] = studioAccount;
                if (identityDates != null) request["identityDates"] = identityDates;
                // The write-then-read starts at once; the timer below only bounds how long it may
                // take.
                Task<string> exchange = Exchange(current, serializer.Serialize(request));
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                    // Test mode always uses responseTimeout. Publishing, native and Meta or TikTok
                    // queue commands get eight minutes. Everything else gets the 75-second
                    // default.
                    TimeSpan wait = testStart != null ? responseTimeout : native || nativeShare || command == "openInstagramUpload" || command=="openTikTokUpload" || command == "resolveFacebookPost" || command == "probeInstagramTimezone" || command=="inspectTikTokQueue" || command=="inspectMetaQueue" || command=="inspectMetaPlanner" || command=="inspectMetaPlannerRange" || command=="inspectMetaPlannerIdentities" || command=="readInstagramNative" || command=="verifyInstagramNative" || command=="executeInstagramNative" ? TimeSpan.FromMinutes(8) : responseTimeout;
                    // The delay is tied to the caller's token, so cancellation also ends the wait
                    // early.
                    Task finished = await Task.WhenAny(exchange, Task.Delay(wait, timeout.Token)).ConfigureAwait(false);
                    if (finished != exchange) {
                        // The worker is dropped before throwing so a late stale reply can never be
                        // read as the next request's answer. Observe silences the orphaned
                        // exchange's later fault. Caller cancellation is rethrown ahead of the
                        // timeout message.
                        Stop(current); Observe(exchange); cancellation.ThrowIfCancellationRequested();
                        throw new InvalidOperationException(native2 ? uncertain : "The browser did not respond in time. Reopen its window before trying again; sign-in was not verified.");
                    }
                    // Cancels the pending delay so its timer is released once the reply has
                    // arrived.
                    timeout.Cancel();
                }
                string line;
                // A failed write, a closed pipe or an oversized reply all land here, and the
                // worker is dropped.
                try { line = await exchange.ConfigureAwait(false); }
                catch { Stop(current); throw new InvalidOperationException(native2 ? uncertain : "The browser connection ended unexpectedly. Reopen its sign-in window."); }
                // Null means stdout closed before a newline arrived.
                if (line == null) { Stop(current); throw new InvalidOperationException(native2 ? uncertain : "The browser connection ended unexpectedly. Reopen its sign-in window."); }
                Dictionary<string, object> response;
                // JSON that is valid but not an object becomes null through the as cast and fails
                // the check below.
                try { response = serializer.DeserializeObject(line) as Dictionary<string, object>; }
                catch { Stop(current); throw new InvalidOperationException(native2 ? uncertain : "The browser returned an invalid response. No connection was verified."); }
                // The reply must echo this request's ID and carry a boolean ok; otherwise the
                // protocol state is distrusted and the worker stopped.
                if (response == null || !response.ContainsKey("id") || Convert.ToString(response["id"]) != id || !response.ContainsKey("ok") || !(response["ok"] is bool)) {
                    Stop(current); throw new InvalidOperationException(native2 ? uncertain : "The browser returned an invalid response. No connection was verified.");
                }
                // A well-formed failure keeps the worker running and surfaces error.message when
                // present.
                if (!(bool)response["ok"]) {
                    Dictionary<string, object> error = response.TryGetValue("error", out object value) ? value as Dictionary<string, object> : null;
                    throw new InvalidOperationException(error != null && error.TryGetValue("message", out object message) ? Convert.ToString(message) : "The browser operation could not be completed.");
                }
                // A missing or non-object result comes back as an empty dictionary, never null.
                return response.TryGetValue("result", out object result) ? (result as Dictionary<string, object> ?? new Dictionary<string, object>()) : new Dictionary<string, object>();
            }
            finally { gate.Release(); }
        }
        /// <summary>
        /// Writes one line, then reads one line back.
        /// </summary>
        private static async Task<string> Exchange(Process current,string request) {
            // The UTF-8 encoder writes no BOM and throws on invalid text such as a lone surrogate,
            // so bad input fails instead of being silently replaced.
            byte[] bytes=new UTF8Encoding(false,true).GetBytes(request + "\n"); await current.StandardInput.BaseStream.WriteAsync(bytes,0,bytes.Length).ConfigureAwait(false); await current.StandardInput.BaseStream.FlushAsync().ConfigureAwait(false);
            StringBuilder builder=new StringBuilder(); char[] one=new char[1];
            // Reading one character at a time lets the size cap apply as data arrives, rather than
            // after an unbounded ReadLine.
            while(await current.StandardOutput.ReadAsync(one,0,1).ConfigureAwait(false)>0) {
                // A trailing carriage return is dropped, so CRLF and LF endings both work.
                if(one[0]=='\n') return builder.ToString().TrimEnd('\r');
                // Once 1,048,576 characters have built up without a newline, the read fails.
                if(builder.Length>=1048576) throw new InvalidDataException("Response exceeds protocol limit.");
                builder.Append(one[0]);
            }
            // End of stream before any newline returns null, which the caller treats as a lost
            // connection.
            return null;
        }
        /// <summary>
        /// Reading Exception only in the faulted continuation marks it observed, so an abandoned
        /// exchange's failure is not reported as an unobserved task exception.
        /// </summary>
        private static void Observe(Task task){task.ContinueWith(delegate(Task t){GC.KeepAlive(t.Exception);},TaskContinuationOptions.OnlyOnFaulted);}
        /// <summary>
        /// Acts only if expected is still the current worker, so a stale caller cannot stop a newer
        /// worker. It closes stdin and disposes the handle, swallowing errors, but does not kill or
        /// wait for the process.
        /// </summary>
        private void Stop(Process expected) { lock(lifecycle) { if(!object.ReferenceEquals(worker,expected))return; worker = null; try{expected.StandardInput.Close();}catch{} try{expected.Dispose();}catch{} } }
        /// <summary>
        /// disposed is set first so any later Start refuses. The lock is reentrant, so the nested
        /// Stop can take it again.
        /// </summary>
        public void Dispose() { lock (lifecycle) { disposed = true; if (worker != null) Stop(worker); } }
    }
}
