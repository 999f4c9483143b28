/*
 * Drives embedded WebView2 Studio pages for the main window: it wraps a signed-in TikTok session
 * as a replacement command, reads TikTok Studio data through DevTools protocol calls, attaches a
 * staged video on the TikTok upload page, refreshes a workspace's Studio read and hosts the Studio
 * browser dialog. DevTools replies come back as JSON-encoded strings, so each reader strips the
 * quoting before it walks the result as JavaScriptSerializer dictionaries and arrays. The
 * replacement command sets the window's shared native fields before it runs and releases the
 * session profile when it ends. The Studio dialog keeps its flags in locals that its WebView2
 * handlers capture, and each handler checks the closed flag and the current workspace before it
 * touches the UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace SolleRia {
public partial class MainWindow : Window {
    /// <summary>
    /// Builds a command that reuses an open embedded TikTok session instead of opening a new one.
    /// The returned delegate hides the session's grid while automation runs, shows it again 800 ms
    /// later if modal is set, runs the plan's correction, commits the final page address to the
    /// session and releases the profile.
    /// </summary>
    NativeTikTokCommand EmbeddedReplacementCommand(EmbeddedTikTokSession session,string workspace,string account) {
        return new NativeTikTokCommand(async (core,plan,token,progress)=>{
            int released=0;
            // Interlocked.Exchange makes the release happen once. The inner and outer finally
            // blocks both call this, and only the first call, which sees 0 and stores 1, reaches
            // session.Release.
            void releaseProfileOnce() { if(Interlocked.Exchange(ref released,1)==0) session.Release(); }
            try {
            if(progress!=null) Dispatcher.Invoke(()=>progress("Using the current TikTok account session…"));
            // Records this run in the window-level fields before any automation starts.
            native=core; isNativeReplacement=true; loginWindow=session.Owner;
            System.Windows.Controls.Grid web=null;
            // A minimized owner gives the web view's parent, otherwise the owner's content is
            // used. If that object is not a Grid, or reading it throws, web stays null and the
            // hide and restore steps do nothing.
            try{if(session.Owner!=null) web=session.Owner.WindowState==WindowState.Minimized ? session.Web.Parent as System.Windows.Controls.Grid : session.Owner.Content as System.Windows.Controls.Grid;}catch(Exception){}
            Dispatcher.Invoke((Action)delegate{if(web!=null) web.Visibility=Visibility.Hidden;});
            // The check runs on a continuation 800 ms later. Only if modal is true at that moment
            // does it marshal to the UI thread to show the grid, restore the session and notify
            // the user.
            blocker = Task.Delay(TimeSpan.FromMilliseconds(800)).ContinueWith(delegate{
                if(modal) Dispatcher.Invoke(delegate{if(web!=null) web.Visibility=Visibility.Visible; session.Restore(); Notify("Automation needs attention. Finish its confirmation, then continue.");});
            }); session.Activity();
            // Captured once, so the AddToScheduled branch compares against the Scheduled URL as it
            // stood when the command started.
            string scheduled=calendar.ScheduledUrl;
            causeRecorded=false;
            // The registration cancels native automation if the caller cancels, and it is disposed
            // when the run ends. For AddToScheduled the correction runs only when the core is
            // already on the Scheduled URL. Otherwise a finished NotInScheduledAfterMove result is
            // returned without touching the page. session.Commit runs even when the correction
            // faulted, and completed.Result then rethrows that fault wrapped in an
            // AggregateException.
            using (var cancelToken=token.Register(delegate{NativeCancel(true);})) { try{ return await RunEmbeddedTikTok(core,delegate{ var execution = plan.CorrectionAction=="AddToScheduled" ? core.Source == scheduled ? ExecuteCorrection(core,plan,null,true) : Task.FromResult(new UnifiedCorrectionExecutionResult(new string[]{"TikTok did not prove that the preserved source was on the Scheduled page."},new UnifiedCompletion("NotInScheduledAfterMove",new string[0]))) : ExecuteCorrection(core,plan,null); return execution.ContinueWith(delegate(Task<UnifiedCorrectionExecutionResult> completed){ session.Commit(core.Source); return completed.Result; },TaskScheduler.Default); }); } finally{ releaseProfileOnce(); } }
            } finally { releaseProfileOnce(); }
        });
    }
    /// <summary>
    /// Reads TikTok Studio bootstrap and Scheduled list data from the session page and returns the
    /// raw Runtime.evaluate reply. It first asks the picker app to list videos and returns that
    /// reply when it already holds creator_id. Otherwise it finds the picker element through the
    /// DOM and checks its zone marker. It then evaluates a script that fetches lifetime analytics
    /// and the scheduled list and returns them in the same query shape.
    /// </summary>
    static async Task<string> ReadEmbeddedTikTokZone(EmbeddedTikTokSession session){
        var serializer=new JavaScriptSerializer();
        Func<string,string> decode=value=>{
            // WebView2 returns strings as valid JSON, newly serialized, or decoded twice.
            // Iterate only over actual JSON strings, with a small bound against self-quoting.
            string result=(value ?? "").Trim();
            // Each pass removes one JSON string layer, so a value serialized twice needs two
            // passes. Values that do not start with a quote, such as objects or arrays, pass
            // through unchanged, and a null result becomes empty.
            for(int attempt=0; attempt<4 && result.Length>=2 && result[0]=='"'; attempt++)
                result=serializer.Deserialize<string>(result) ?? "";
            return result;
        };
        // Breadth-first walk over the parsed JSON for any object whose id equals the given id by
        // ordinal comparison. A match returns the whole input json, not the matching object, so
        // the caller's Contains check searches the entire reply.
        Func<string,string,string> find=(json,id)=>{
            var queue=new Queue<object>(); queue.Enqueue(serializer.DeserializeObject(json));
            while(queue.Count>0) {
                var item=queue.Dequeue(); if(item==null) continue;
                if(item is Dictionary<string,object> dictionary) { if(dictionary.TryGetValue("id",out object found) && String.Equals(found as string,id,StringComparison.Ordinal)) return json; foreach(var child in dictionary.Values.Reverse()) queue.Enqueue(child); }
                else if(item is object[] sequence) foreach(var child in sequence.Reverse()) queue.Enqueue(child);
            }
            // Reached when no object in the tree has the id. The exception leaves
            // ReadEmbeddedTikTokZone, so a picker reply without the bootstrap entry ends the read
            // here rather than moving on to the DOM lookup.
            throw new InvalidOperationException("TikTok Studio did not return the expected information.");
        };
        CoreWebView2 core=session.Web.CoreWebView2;
        // Awaits the provider's bounded readiness step, passing 7000 as its argument, wrapped in
        // TimeoutAfter with a 20-second span.
        await ProviderReadinessRunner.CompleteTikTokItemsBounded(null,null,CancellationToken.None,7000).TimeoutAfter(TimeSpan.FromSeconds(20));

        // The expression reaches into the picker's shadow root and calls listVideo(1,200).
        // awaitPromise and returnByValue make the evaluate reply carry the result by value.
        string appResult=decode(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",serializer.Serialize(new{expression="{const b=document.querySelector('mmm-video-picker');const app=b&&b.shadowRoot&&b.shadowRoot.querySelector('mmm-video-picker-app');app&&app.listVideo(1,200);}",awaitPromise=true,returnByValue=true})));
        if(find(appResult,"query_tiktok_studio_bootstrap_info").Contains("creator_id")) return appResult;

        // Depth -1 with pierce true asks DevTools for the whole DOM tree, including shadow roots
        // and frames, so the picker host is found wherever it sits.
        string document=decode(await core.CallDevToolsProtocolMethodAsync("DOM.getDocument",serializer.Serialize(new{depth=-1,pierce=true}))),start=null;
        var pending=new Queue<object>(); pending.Enqueue(serializer.DeserializeObject(document));
        // The same breadth-first walk stops at the first node whose localName is mmm-video-picker.
        // start becomes a DOM.resolveNode parameter object that holds that node's backendNodeId.
        while(pending.Count>0 && start==null) {
            var item=pending.Dequeue();
            // Preserve node identity. DOM.describeNode co-opts the host and hides its foreign
            // WebView_Internals shadow root, while the picker expression uses this same b variable.
            if(item is Dictionary<string,object> node && String.Equals((node.TryGetValue("localName",out object localName) ? localName : null) as string,"mmm-video-picker",StringComparison.Ordinal)) start=serializer.Serialize(new{backendNodeId=node["backendNodeId"]});
            else if(item is Dictionary<string,object> dictionary) foreach(var child in dictionary.Values.Reverse()) pending.Enqueue(child);
            else if(item is object[] sequence) foreach(var child in sequence.Reverse()) pending.Enqueue(child);
        }
        // Having no picker node in the tree means the Videos list is not on screen.
        if(start==null) throw new InvalidOperationException("Open Content and select Videos at the top. Then wait for your videos to load.");
        string selected=decode(await core.CallDevToolsProtocolMethodAsync("DOM.resolveNode",start));
        // resolveNode replies with an object whose objectId sits under "object". A missing level
        // throws here rather than giving a null objectId.
        string objectId=((Dictionary<string,object>)((Dictionary<string,object>)serializer.DeserializeObject(selected))["object"])["objectId"] as string;
        // Runs against the resolved picker object and returns the page's slicedderPickerZoneId
        // global by value.
        string response=decode(await core.CallDevToolsProtocolMethodAsync("Runtime.callFunctionOn",serializer.Serialize(new{objectId,functionDeclaration="function(){return window.slicedderPickerZoneId;}",returnByValue=true})));
        string name=((Dictionary<string,object>)((Dictionary<string,object>)serializer.DeserializeObject(response))["result"])["value"] as string;
        // A marker other than TikTokLightTransient.ZoneName, including no marker at all, stops the
        // read before any private data is fetched.
        if(name!=TikTokLightTransient.ZoneName) throw new InvalidOperationException("TikTok kept old private video data. Open Content and select Videos, then try again.");
        // The script reads its parameters from the hash of its own script src and inserts
        // WorkspaceGateSource. It relies on responses, admit, endpointMatches, args and endpoints,
        // none of which it declares itself. It fetches lifetime analytics and the scheduled list
        // with the page CSRF token. It returns either an object with error or a two-entry array
        // with the bootstrap and status-category ids. An empty or malformed posts list sends
        // responses.waiting in place of the real list body.
        string script="(async()=>{const parameters=new URLSearchParams(document.currentScript.src.split('#')[1]||'');"+TikTokLightTransient.WorkspaceGateSource+"const headers={'Accept':'application/json, text/plain, */*','tt-csrf-token':window.slicedderPickerCsrfToken};try{const analytics=await fetch('/api/v1/videos/analytics/lifetime',{headers});if(analytics.status!==200)return JSON.stringify({error:analytics.status});const scheduled=await fetch('/api/v1/videos/list/status_category?content_type=3&sort_by=sort_by_handled_at&sort_order=sort_order_desc&ttcsrf_token='+encodeURIComponent(window.slicedderPickerCsrfToken),{headers});if(scheduled.status!==200)return JSON.stringify({error:scheduled.status});let data;try{data=await scheduled.json()}catch{return JSON.stringify({error:'The scheduled list response was not valid JSON.'})}const ready=data&&Array.isArray(data.posts)&&data.posts.length>0&&data.posts.every(post=>post&&typeof post==='object'&&!Array.isArray(post)),result=ready?await scheduled.text():responses.waiting;if(ready&&!await admit())return JSON.stringify({error:'Open the TikTok account connected to this workspace, then try again.'});if(ready&&!endpointMatches(analytics.url,parameters.get('mmm-analytics'))||ready&&!endpointMatches(scheduled.url,parameters.get('mmm-scheduled')))return JSON.stringify({error:args.includes(endpoints.analytics)||args.includes(endpoints.scheduled)?'TikTok sent stale private video data. Open Content and select Videos, then try again.':'TikTok returned different private video data than the picker requested. Open Content and select Videos, then try again.'});const suffix='?ts='+Date.now();return JSON.stringify([{id:'query_tiktok_studio_bootstrap_info',items:[{function_name:'request',args:['GET',endpoints.analytics,null,null,null,null,null]},{function_name:'handle_server_response_json',args:[analytics.status,new Date(analytics.headers.get('date')).getTime(),await analytics.text(),0,null,null,{skip_authz_and_sentry:!1,dedup_key:'lifetime'}]},{function_name:'validate',args:[[{function_name:'is_defined',args:[{function_name:'prop',args:[{function_name:'get_last_response',args:[]},['creator_id']]}]},{function_name:'is_equal_to',args:[{function_name:'get_type_of',args:[{function_name:'prop',args:[{function_name:'get_last_response',args:[]},['creator_id']]}]},'string']}]]}]},{id:'query_tiktok_studio_video_from_status_category_list',items:[{function_name:'request',args:['GET',endpoints.scheduled+suffix,null,null,null,null,null]},{function_name:'handle_server_response_json',args:[scheduled.status,new Date(scheduled.headers.get('date')).getTime(),result,0,null,null,{skip_authz_and_sentry:!1,dedup_key:'list'}]},{function_name:'validate',args:[[{function_name:'is_defined',args:[{function_name:'prop',args:[{function_name:'get_last_response',args:[]},['posts']]}]},{function_name:'is_equal_to',args:[{function_name:'get_type_of',args:[{function_name:'prop',args:[{function_name:'get_last_response',args:[]},['posts']]}]},'array']},{function_name:'is_greater_than',args:[{function_name:'get_length',args:[{function_name:'prop',args:[{function_name:'get_last_response',args:[]},['posts']]}]},0]}]]}]}])}catch(error){return JSON.stringify({error:error.message||String(error)})}})()";
        // awaitPromise makes DevTools wait for the async script, and returnByValue brings back its
        // JSON string in result.value.
        string zone=decode(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",new JavaScriptSerializer().Serialize(new{expression=script,awaitPromise=true,returnByValue=true})));
        // decode leaves a string that no longer starts with a quote unchanged, so this pass only
        // acts on quoting left after the first four layers.
        zone=decode(zone);
        // The script reports failure as an object with "error", held under the evaluate reply's
        // result/value. A successful array passes.
        if(serializer.DeserializeObject(decode(((Dictionary<string,object>)((Dictionary<string,object>)serializer.DeserializeObject(zone))["result"])["value"] as string)) is Dictionary<string,object> failed && failed.ContainsKey("error")) throw new InvalidOperationException("TikTok returned status "+failed["error"]);
        // Returns the whole evaluate reply, with result.value still holding the script's JSON
        // string rather than the unwrapped array.
        return zone;
    }
    /// <summary>
    /// Stages the reviewed video file, hands it to the page's mmm-file-override element, then polls
    /// that element's attributes every 250 ms for up to three minutes. Once the element reports the
    /// staged file name in a ready or waiting state on the same upload page, it restores the
    /// input's files getter. If the element names a file, it also sets the file on the real input
    /// through DevTools, then returns the probe reply.
    /// </summary>
    async Task<string> AttachEmbeddedTikTokDraftAsync(CoreWebView2 core,string workspace,string expectedHandle,Video video,CancellationToken cancellation,Action<string> progress){
        var serializer=new JavaScriptSerializer();
        Func<string,string> decode=value=>{
            string result=(value ?? "").Trim();
            for(int i=0;i<4 && result.Length>=2 && result[0]=='"';i++)
                result=serializer.Deserialize<string>(result);
            return result;
        };
        if(progress!=null) Dispatcher.Invoke(()=>progress("Choosing your video…"));
        // plannedAdd is a window field. Staging prefers the proxy's reviewed result and uses
        // plannedAdd when that is null.
        JsonObject reviewed=ExecuteTikTokProxyCore(core,NativeTikTokReplacementCommand.FromPlan(plannedAdd));
        DirectoryInfo folder=TikTokNativeConsent.UploadDocumentRoot();
        // Single throws unless exactly one workspace has this id, so an unknown or repeated id
        // stops before any file is staged.
        FileInfo staged=TikTokNativeConsent.StageReviewedVideo(video,workspace,CalendarWorkspaceName(state.Workspaces.Single(w=>w.Id==workspace)),reviewed ?? plannedAdd,folder,DateTime.UtcNow);
        // The page must echo this staged file name back in mmm-upload-name before the upload
        // counts as this video.
        string uploaded=staged.Name;
        // These values reach the page as attributes on the override element. The container address
        // is the current page address plus /studio-container.
        var startProperties=new Dictionary<string,string>{{"mmm-file",staged.FullName},{"mmm-container",core.Source+"/studio-container"},{"mmm-name",staged.Name},{"mmm-account",workspace},{"mmm-handle",expectedHandle},{"mmm-experiment",plannedAdd.RemoteState},{"mmm-render-experiment","ShortsTitleDescriptionProfileTagsVisibilityCopyAPIDescriptionActivateShortsTag"},{"mmm-folder",folder.FullName}};
        // Copies each property onto the element as an attribute, then clicks it. With awaitPromise
        // false the call returns without waiting for the page-side flow.
        string startScript="((element,properties)=>{for(const entry of Object.entries(properties))element.setAttribute(entry[0],entry[1]);element.click()})(document.getElementById('mmm-file-override'),"+serializer.Serialize(startProperties)+")";
        lastNativeFileName=FileName(video.Title??"");
        await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",serializer.Serialize(new{expression=startScript,awaitPromise=false}));
        // The limit is measured in UTC, so local time-zone changes do not shorten or extend the
        // three minutes.
        DateTime deadline=DateTime.UtcNow.AddMinutes(3); string phase="";
        while(DateTime.UtcNow<deadline) {
            cancellation.ThrowIfCancellationRequested();
            // When aria-busy is false, state is the dismissed marker, then the status, then
            // 'ready'. While busy, state is the failure marker or 'waiting'. current falls back to
            // location.href when no upload source is recorded.
            string script="((element,expected)=>({state:element.getAttribute('aria-busy')==='false'?element.getAttribute('mmm-upload-dismissed')||element.getAttribute('mmm-status')||'ready':(element.getAttribute('mmm-upload-failed')||'waiting'),current:(element.getAttribute('mmm-upload-source')||location.href),name:element.getAttribute('mmm-upload-name'),caption:element.getAttribute('mmm-upload-disabled-caption'),flow:element.getAttribute('mmm-upload-first-selection'),file:element.getAttribute('mmm-upload-file')}))(document.getElementById('mmm-file-override'),"+serializer.Serialize(expectedHandle)+")";
            string raw=await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",serializer.Serialize(new{expression=script,returnByValue=true}));
            string json=decode(raw);
            {
                // The evaluate reply nests the probe under result.value, and any missing level
                // throws and ends the attach.
                var probe=(Dictionary<string,object>)((Dictionary<string,object>)((Dictionary<string,object>)serializer.DeserializeObject(json))["result"])["value"];
                string current=probe["current"] as string ?? "";
                string filename=probe.TryGetValue("name",out object nameValue) ? nameValue as string : null;
                // Only an absolute address is rewritten through WorkspaceAccountGuard.ExactUrl.
                // Anything else is compared exactly as reported.
                if(Uri.TryCreate(current,UriKind.Absolute,out Uri actualUri)) current=WorkspaceAccountGuard.ExactUrl(actualUri);
                if(current!=core.Source) {
                    // TikTok can normalize its hash after the upload body settles. That is
                    // still TikTok's page; a different path is not.
                    Uri actual,expected;
                    // The fragment and query are not compared. An address that differs from
                    // core.Source only after the path, such as another #hash, passes, while a
                    // different scheme, host, port, user info or path throws.
                    if(!Uri.TryCreate(current,UriKind.Absolute,out actual) || !Uri.TryCreate(core.Source,UriKind.Absolute,out expected) || actual.Scheme!=expected.Scheme || actual.Host!=expected.Host || actual.Port!=expected.Port || actual.UserInfo!=expected.UserInfo || actual.AbsolutePath!=expected.AbsolutePath)
                        throw new InvalidOperationException("TikTok changed pages while attaching this reviewed video.");
                }
                // A null state leaves phase null, which matches neither ready nor waiting, so
                // polling continues.
                phase=probe["state"] as string;
                // Once the page names the staged file, ready and waiting both count. A failure
                // string or other status keeps the loop polling until the deadline.
                if(filename==uploaded && (phase=="ready" || phase=="waiting")) {
                    if(!IsEmbeddedTikTokUpload(current))
                        throw new InvalidOperationException("TikTok could not prove this upload belongs to the stable Upload page.");
                    // Resets HTMLInputElement's files getter to return the input's saved
                    // mmmOriginalFiles. A failure here is logged and does not stop the attach.
                    try{ await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",serializer.Serialize(new{expression="const element=document.getElementById('mmm-file-override');const input=element&&(element.mmmInput??element.querySelector('input[type=file]'));input&&Object.defineProperty(HTMLInputElement.prototype,'files',{configurable:true,get:()=>input.mmmOriginalFiles});void 0"})); }catch(Exception ex){LogUnexpected("Restore TikTok file input",ex);}
                    string caption=EmbeddedTikTokBrandedCaption(video.Caption,CalendarWorkspaceName(state.Workspaces.Single(w=>w.Id==workspace)));
                    if(progress!=null) Dispatcher.Invoke(()=>progress("Filling Title and description…"));
                    // A caption flag of the string "true" stops the attach with a message asking
                    // for a title and description.
                    if(probe.TryGetValue("caption",out object blocked) && (blocked as string)=="true")
                        throw new InvalidOperationException("Choose a title and description for this Video.");
                    if(probe.TryGetValue("file",out object fileResult) && !string.IsNullOrEmpty(fileResult as string)) {
                        // Queries from nodeId 1 for the override element and a matching form, and
                        // describes each match with pierce so inner nodes are included. The first
                        // match whose description shows a file input is resolved, and its objectId
                        // becomes fileId. If nothing matches, fileId stays null.
                        string fileId=null; string nodes=decode(await core.CallDevToolsProtocolMethodAsync("DOM.querySelectorAll",serializer.Serialize(new{nodeId=1,selector="#mmm-file-override,form[data-tnoji98]"}))); foreach(object nodeId in ((Dictionary<string,object>)serializer.DeserializeObject(nodes))["nodeIds"] as object[] ?? new object[0]) { string described=decode(await core.CallDevToolsProtocolMethodAsync("DOM.describeNode",serializer.Serialize(new{nodeId,pierce=true}))); if(described.IndexOf("\"localName\":\"input\"",StringComparison.OrdinalIgnoreCase)>=0 && described.IndexOf("\"type\":\"file\"",StringComparison.OrdinalIgnoreCase)>=0) { string resolved=decode(await core.CallDevToolsProtocolMethodAsync("DOM.resolveNode",serializer.Serialize(new{nodeId})));fileId=(((Dictionary<string,object>)((Dictionary<string,object>)serializer.DeserializeObject(resolved))["object"])["objectId"] as string); if(fileId!=null) break; } }
                        // After the file is set, a bubbling, composed change event is fired so
                        // listeners outside the input's shadow root see it.
                        await SetEmbeddedDraftFileAsync(core,fileId,staged.FullName); await core.ExecuteScriptAsync("const element=document.getElementById('mmm-file-override');const input=element&&(element.mmmInput??element.querySelector('input[type=file]'));input&&input.dispatchEvent(new Event('change',{bubbles:true,cancelable:true,composed:true}))");
                    }
                    // Returns the decoded probe reply, with the probe still under result.value.
                    return json;
                }
                // A different non-empty name means another upload already holds the element. An
                // empty or missing name only means the page has not reported yet.
                if(!String.IsNullOrEmpty(filename) && !String.Equals(filename,uploaded,StringComparison.Ordinal))
                    throw new InvalidOperationException("TikTok already has a different video in this Studio session.");
            }
            // Passing the token lets cancellation cut the 250 ms pause short with a
            // TaskCanceledException.
            await Task.Delay(250,cancellation);
        }
        // Reached only when three minutes pass without a ready or waiting state for the staged
        // file.
        reviewed.Error("verification");
        throw new InvalidOperationException("TikTok did not become ready to fill this video's text.");
    }
    /// <summary>
    /// Refreshes one platform's scheduled items for the current workspace. The first delegate reads
    /// Studio data under profile ownership and classifies it. The second saves the batch and
    /// updates status and calendar when the read is complete. The third runs its own read through
    /// TikTokLightTransient or OpenLightStudioAccountRead, saves that batch and logs its quarantine
    /// reason.
    /// </summary>
    async void RequestWorkspaceStudioRead(string platform) {
        // The cancellation source is captured now. Later comparisons against accountCancellation
        // detect an account change during the read, and the UI update or log is then skipped.
        string workspace=Wid; var cancellation=accountCancellation; if(cancellation==null || cancellation.IsCancellationRequested || workspace.Length == 0) return;
        var started=DateTime.UtcNow;
        await RunWithStudioProfileOwnership(workspace, platform, "workspace read", cancellation.Token, async token => {
            // Clears the shared provider controller before this read begins.
            Interlocked.Exchange(ref provider.ProviderController, null);
            string data=await ReadWorkspaceStudioAsync(workspace,platform,token), reason=null;
            // Non-Facebook reads take StrictDomainReadiness's reason, and a null reason there
            // later counts as complete.
            if(platform != "Facebook")
                reason=StrictDomainReadiness(platform,data);
            else {
                // The data arrives as a JSON string literal. The replaces drop the outer quotes
                // and unescape quote, newline, carriage return and backslash, in that order,
                // before FacebookFilterProbe is parsed. An unknown outcome throws.
                switch(new JavaScriptSerializer().Deserialize<FacebookFilterProbe>(data.Trim('"').Replace("\\\"","\"").Replace("\\n","\n").Replace("\\r","\r").Replace("\\\\","\\")).Outcome) {
                    case "verified": reason="verified"; break;
                    // reject gives a null reason, which for Facebook is not complete. The batch is
                    // still saved, but the calendar status is not updated.
                    case "reject": reason=null; break;
                    case "ambiguous-selector": reason="Publishing unchanged because the Facebook playlist selector read an unsafe state"; break;
                    case "ambiguous-background": reason="Publishing unchanged because Facebook returned later ready metadata"; break;
                    default: throw new InvalidOperationException("Facebook Publishing filter did not return a classified result.");
                }
            }
            return new{platform,data,reason};
        }, result => {
            // The batch is cached and stored as a snapshot before the completeness check, so
            // quarantined reads are kept too.
            NativeScheduleBatch batch=StudioCalendarCache.Save(workspace,BatchFromStudio(result.data,result.platform),result.platform); StudioSnapshotRepository.Save(batch);
            // Complete means a reason of "verified", or a null reason from a platform other than
            // Facebook.
            bool complete=result.reason=="verified" || (result.platform!="Facebook" && result.reason==null);
            if(!complete){ if(cancellation==accountCancellation) Logger.Write("Quarantined " + result.platform + " read: " + result.reason, null, true); return; }
            else {
                string account=batch.AccountId;
                string success=result.platform + " ready for " + batch.Items.Count + " scheduled items.";
                // The UI update is queued and rechecks cancellation and workspace when it runs,
                // since the account may change before then.
                Dispatcher.BeginInvoke(new Action(delegate {
                    if(cancellation!=accountCancellation || Wid != workspace) return;
                    NativeCalendarStatus(batch, complete, result.reason);
                    // Only pages that show scheduled data are rendered again.
                    if(page=="Calendar" || page=="Master Calendar" || page=="Video inbox" || page=="Overview") { if(cancellation==accountCancellation && Wid==workspace) Render(); }
                    // Facebook success appears only through NativeCalendarStatus, without a
                    // notice.
                    if(result.platform!="Facebook") Notify(success);
                }));
            }
        }, async () => {
            // Other platforms use the token of whatever accountCancellation holds when this
            // delegate runs, not the source captured at the start.
            string data=platform=="TikTok" ? await TikTokLightTransient.ReadBoundedAsync() : await OpenLightStudioAccountRead(workspace, platform, accountCancellation.Token);
            // As in the main path, the batch is cached and snapshotted before its reason is
            // checked.
            NativeScheduleBatch batch=StudioCalendarCache.Save(workspace,BatchFromStudio(data,platform),platform); StudioSnapshotRepository.Save(batch);
            string reason=BatchQuarantine(batch)??"Browser-visible read did not return a scheduled-post list";
            if(reason != null) { if(cancellation==accountCancellation) Logger.Write("Quarantined " + platform + " account read: " + reason, null, true); }
            else if(platform=="Facebook") Logger.Write("Facebook account read excluded Shorts category post scope.");
        });
    }
    /// <summary>
    /// Opens a modal dialog that hosts a WebView2 on this workspace's Studio profile for the
    /// platform, and blocks until it closes. In sign-in-only YouTube mode a channel switcher and a
    /// "Use this channel" button are added. Pressing that button sets signedIn, which leads to the
    /// sign-in notice after the dialog closes.
    /// </summary>
    void ShowEmbeddedStudio(string workspace, string platform, string url, bool signInOnly) {
        string creator=CalendarWorkspaceName(state.Workspaces.First(w=>w.Id==workspace));
        // Width is the main window's width minus 40, clamped to 360..1120. For example, a
        // 1000-wide window gives 960 and a 300-wide one gives 360.
        Window window=Dialog(platform + " · " + creator,Math.Min(1120,Math.Max(360,ActualWidth-40)),780);
        DockPanel root=new DockPanel{Margin=new Thickness(12)}; DockPanel header=new DockPanel{Margin=new Thickness(0,0,0,10)};
        // These locals are shared by the handlers registered in Loaded and belong to this one
        // dialog.
        bool closed=false, signedIn=false, checking=false; var monitor=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(300)}; WebView2 web=new WebView2();
        string offeredOwner=null, approvedOwner=null;
        // The button starts disabled, and it only navigates when the core exists and has history.
        Button back=Button("← Back",delegate{ if(web.CoreWebView2!=null && web.CoreWebView2.CanGoBack) web.CoreWebView2.GoBack(); },false,false); back.IsEnabled=false;
        DockPanel.SetDock(back,Dock.Left); header.Children.Add(back);
        Button useChannel=Button("Use this channel",delegate{ signedIn=true; window.Close(); },false,false); useChannel.Visibility=Visibility.Collapsed;
        // Only YouTube has an expected owner. It is matched against confirmed delegated access
        // after a popup recheck.
        string expectedOwner=platform=="YouTube" ? BoundYouTubeChannel(workspace) : null;
        if(signInOnly && platform=="YouTube") { AddChannelSwitcher(header,web); DockPanel.SetDock(useChannel,Dock.Left); header.Children.Add(useChannel); }
        TextBlock status=Text("Opening " + platform + "…",12,Muted,false); status.VerticalAlignment=VerticalAlignment.Center; header.Children.Add(status);
        DockPanel.SetDock(header,Dock.Top); root.Children.Add(header);
        ProgressBar loading=new ProgressBar{IsIndeterminate=true,Height=4,Foreground=Lime,Margin=new Thickness(0,0,0,4)}; AutomationProperties.SetName(loading,"Loading Studio page"); DockPanel.SetDock(loading,Dock.Top); root.Children.Add(loading);
        // navigation holds the calendar generation passed to StartEmbeddedCalendar. composerTask
        // chains Facebook composer starts so each one waits for the previous start and its owner
        // check.
        ulong navigation=0; bool popupMessage=false; int activeSignInPopups=0; Task composerTask=Task.FromResult(true);
        root.Children.Add(web); window.Content=root;
        // using(web){} disposes the WebView2 when the dialog closes, after the monitor timer
        // stops.
        window.Closed+=delegate{monitor.Stop();using(web){}};
        window.Loaded+=async delegate{
            try {
                Directory.CreateDirectory(StudioProfileFolder(workspace,platform));
                // The folder is created first, and then the environment uses it as the user data
                // folder for this workspace and platform.
                CoreWebView2Environment environment=await CoreWebView2Environment.CreateAsync(null,StudioProfileFolder(workspace,platform),StudioEnvironmentOptions());
                // The extension is added and the core configured before the first Navigate, so
                // both apply to the first page.
                await web.EnsureCoreWebView2Async(environment); CoreWebView2 core=web.CoreWebView2; await core.Profile.AddBrowserExtensionAsync(StudioExtensionPath); ConfigureStudioCore(core);
                // Answers script dialogs only from https frames on the listed YouTube, TikTok or
                // Meta hosts whose path ends in /confirm_dialog.php, and only when publish is
                // allowed for that family. TikTok dialogs are skipped unless the window is sign-in
                // only. Confirm is accepted, Prompt is accepted with the text "exists", and other
                // kinds are left alone.
                void prepareDialog(CoreWebView2ScriptDialogOpeningEventArgs e) {
                    try{ if(closed || Wid!=workspace || (platform=="TikTok" && signInOnly==false)) return;
                        Uri frameUri; if(!Uri.TryCreate(e.Uri,UriKind.Absolute,out frameUri) || frameUri.Scheme!="https") return;
                        string family=frameUri.Host=="studio.youtube.com" ? "youtube" : frameUri.Host=="www.tiktok.com" ? "tiktok" : (frameUri.Host=="www.instagram.com" || frameUri.Host=="business.facebook.com" || frameUri.Host=="graph.instagram.com") ? "meta" : null;
                        if(family==null || !frameUri.AbsolutePath.EndsWith("/confirm_dialog.php",StringComparison.OrdinalIgnoreCase) || !StudioPermissions.Allows(family,"publish")) return;
                        CoreWebView2ScriptDialogKind kind=e.Kind; Dispatcher.Invoke(delegate{ if(!closed && Wid == workspace){ if(kind==CoreWebView2ScriptDialogKind.Confirm) e.Accept(); else if(kind==CoreWebView2ScriptDialogKind.Prompt){ e.ResultText="exists"; e.Accept(); } } }); }
                    catch(Exception ex){ LogUnexpected("Review " + platform + " Studio confirmation",ex); }
                }
                // The deferral holds the dialog until prepareDialog returns, and Complete runs
                // even if it throws.
                core.ScriptDialogOpening+=delegate(object s,CoreWebView2ScriptDialogOpeningEventArgs e){CoreWebView2Deferral held=e.GetDeferral();try{prepareDialog(e);}finally{held.Complete();}};
                SafeLink(core); await PublishRequestedContentAsync(platform, core);
                // Popups are blocked when StudioPermissions denies them, and also for any platform
                // other than YouTube or a Facebook dialog host. Meta permission requests go to
                // OpenMetaPermissionsInMM. Allowed YouTube and Facebook business popups open
                // through OpenStudioPopup with the recheck and navigation callbacks.
                core.NewWindowRequested+=delegate(object sender,CoreWebView2NewWindowRequestedEventArgs e){
                    if(!StudioPermissions.Allow(sender as CoreWebView2,platform)) { e.Handled=true; return; }
                    if(IsMetaPermissionRequest(platform, e.Uri)) { e.Handled=OpenMetaPermissionsInMM(workspace,e.Uri); return; }
                    // dialogHosts decides which Facebook popup hosts count as business dialogs.
                    bool facebookBusiness = platform=="Facebook" && dialogHosts.Contains(new Uri(e.Uri,UriKind.Absolute).Host); string popupPlatform = facebookBusiness ? "Facebook" : platform;
                    e.Handled = platform=="YouTube" || facebookBusiness;
                    // For YouTube, finishRecheck clears the cache and checks the channel off the
                    // UI thread. Only when the expected owner is in the confirmed list does it
                    // show the button and restart the calendar with a fresh generation. For
                    // Facebook, it restarts the calendar at once and then reads the consent owner.
                    // A changed owner clears owner state and requests page approval again.
                    // Otherwise user options are requested. The composer starts after the previous
                    // composerTask.
                    if(platform=="YouTube" || facebookBusiness) { void finishRecheck() { if(platform=="YouTube") { StudioCalendarCache.Clear(workspace,"YouTube"); Task.Run(delegate{ try { if(YouTubeDelegation.ConfirmedAccess(workspace).Contains(expectedOwner ?? "",StringComparer.Ordinal)) Dispatcher.BeginInvoke(new Action(delegate{ if(!closed) useChannel.Visibility=Visibility.Visible; navigation=CalendarGeneration(workspace,platform); StartEmbeddedCalendar(workspace,platform,web.CoreWebView2,status,navigation); })); } catch(Exception ex) { LogUnexpected("Read YouTube channel identity",ex); } }); } else if(facebookBusiness) { StudioCalendarCache.Clear(workspace,"Facebook"); navigation=CalendarGeneration(workspace,platform); var business=web.CoreWebView2; StartEmbeddedCalendar(workspace,platform,business,status,navigation); Task ownerTask=Task.Run(() => ConfirmCompletedConsent(workspace)).ContinueWith(t=>{ Dispatcher.BeginInvoke(new Action(delegate{ if(closed || Wid!=workspace || userType.SelectedIndex!=1) return; if(t.IsFaulted) return; if(approvedOwner != null && t.Result != approvedOwner) { offeredOwner=null; approvedOwner=null; ClearFacebookBusinessUserIndex(workspace); RequestAsset(business,"facebook","requestPageApproval",FacebookRequest()); ownerStatus.Text="Choose a connection to continue."; return; } offeredOwner=t.Result == null ? null : approvedOwner ?? offeredOwner; RequestAsset(business,"facebook","requestUserOptions",FacebookRequest()); }));}); composerTask=composerTask.ContinueWith(delegate{}).ContinueWith(t=>{StartComposer("Facebook",business,"requestUserIndex"); return ownerTask;}).Unwrap(); } }
                        // The last callback navigates back to the Studio url outside sign-in mode,
                        // or hides the Use this channel button in YouTube sign-in mode.
                        if(!StudioPermissions.Allow(core,popupPlatform)) e.Handled=true; else OpenStudioPopup(window,core,e,popupPlatform,signInOnly,finishRecheck,delegate{if(!signInOnly && !closed) web.CoreWebView2.Navigate(url);else if(signInOnly && !closed && platform=="YouTube") useChannel.Visibility=Visibility.Collapsed;}); }
                    else e.Handled=true;
                };
                // The first navigation runs only after every handler above is attached, so early
                // popups and dialogs are handled.
                core.Navigate(url);
                status.Text="Checking " + platform + "…";
            } catch(Exception ex) { LogUnexpected(platform + " embedded Studio", ex); window.Close(); }
        };
        // ShowDialog blocks here until the window is closed.
        window.ShowDialog();
        // The notice appears only when the Use this channel button closed the dialog and the
        // workspace is still current.
        if(signedIn && Wid==workspace) Notify(platform + " browser sign-in confirmed for this workspace.");
    }
}
}
