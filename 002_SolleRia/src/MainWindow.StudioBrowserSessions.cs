/*
 * Drives the app's embedded Studio browser sessions and the Meta planner refresh. Sign-out clears
 * a workspace's WebView2 profile and confirmation file, then forces a planner refresh. A
 * permissions helper window opens Meta OAuth pages, allows only a few hosts and closes once the
 * redirect URI is reached. TikTok helpers merge cached and native schedule data, build upload file
 * names and branded captions, and script TikTok Studio through DevTools calls. The planner methods
 * key each read by workspace, confirmation-file write time and date range, and throttle repeated
 * reads through the shared plannerChecks, plannerRanges and plannerReading collections.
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
    /// Clears a workspace's Studio browser session. If clearing through WebView2 fails, the cookie,
    /// storage and cache folders are deleted by name instead. Both paths remove the confirmation
    /// file, which signs the studio account out in the app, then clear its calendar and force a
    /// planner refresh.
    /// </summary>
    internal async Task SignOutStudioSessionAsync(string workspace, string platform) {
        string profile = StudioProfileFolder(workspace,platform), path = StudioConfirmationFile(workspace, platform);
        // Any exception here, including one from creating the environment, moves to the fallback,
        // which deletes the named cookie, storage and cache folders under the profile and then the
        // confirmation file.
        try {
            // A WebView2 environment is built over the profile folder only when that folder
            // exists, so ClearBrowsingDataAsync runs against that workspace's own profile.
            if (Directory.Exists(profile)) { CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile); WebView2 web = new WebView2(); await web.EnsureCoreWebView2Async(environment); await web.CoreWebView2.Profile.ClearBrowsingDataAsync(); }
            File.Delete(path);
        } catch { foreach (string name in new[]{"Network\\Cookies","Cookies","Local Storage","Session Storage","IndexedDB","Service Worker","Code Cache","GPUCache","Cache_Data"}) DeletePath(Path.Combine(profile,name)); File.Delete(path); }
        // The cached Studio calendar for this workspace and platform is dropped so no rows from
        // the old account remain.
        StudioCalendarCache.Clear(workspace, platform);
        // Emptying plannerChecks and plannerRanges removes the throttle and status entries, so the
        // forced refresh reads every range again. Save and Render run only while the window is
        // loaded.
        plannerChecks.Clear(); plannerRanges.Clear(); StartPlannerRefresh(true); if (this.IsLoaded) { Save(); Render(); }
    }
    /// <summary>
    /// Asks for confirmation, shows a progress dialog while the session is cleared, and re-enables
    /// the button afterwards. The button may be null.
    /// </summary>
    async void ConfirmStudioSignOut(string workspace, string platform, Button action) {
        async void restoreButton() {
            if (action != null) { action.IsEnabled = true; }
        }
        // Cancelling returns at once, with the button enabled again and nothing cleared.
        if (System.Windows.MessageBox.Show("Sign out of " + platform + "? SolleRia will sign itself out of this account.", "Sign out", MessageBoxButton.OKCancel, MessageBoxImage.Warning)!=MessageBoxResult.OK) { restoreButton(); return; }
        Window progress = Dialog("Signing out of " + platform + "…", 420, 220);
        TextBlock status = Text("Closing SolleRia's " + platform + " session…",13,Muted,false);
        ProgressBar ring = new ProgressBar {IsIndeterminate=true,Width=36,Height=36,Foreground=Lime}; Panel.SetZIndex(ring,2);
        progress.Content=new Border{Background=Brushes.White,Padding=new Thickness(22),Child=new StackPanel{Children={ring,status}}}; progress.Show();
        // A failure is logged and reported, but the finally block still closes the progress dialog
        // and re-enables the button.
        try { await SignOutStudioSessionAsync(workspace, platform); } catch(Exception ex) { LogUnexpected(platform + " Studio sign-out", ex); System.Windows.MessageBox.Show("SolleRia could not fully remove its browser session. Try again, then quit SolleRia before opening Reconnect.", "Sign out", MessageBoxButton.OK, MessageBoxImage.Warning); } finally { progress.Close(); restoreButton(); }
    }
    bool OpenMetaPermissionsInMM(string workspace, string url) {
        if (!Dispatcher.CheckAccess()) return Dispatcher.Invoke(delegate{ return OpenMetaPermissionsInMM(workspace,url); });
        var operation=accountCancellation; if(Wid != workspace || operation == null || operation.IsCancellationRequested) return false;
        Uri request=new Uri(url); if(request.Scheme != "https" || request.Host != "www.facebook.com" || !request.IsDefaultPort || request.UserInfo!="") return false;
        // Only the /dialog/oauth path is treated as Instagram. Any other path on the same host
        // opens as Facebook.
        string platform=request.AbsolutePath=="/dialog/oauth" ? "Instagram" : "Facebook";
        // The width follows the main window minus 40, kept between 360 and 980. For example, 1200
        // gives 980 and 300 gives 360.
        Window window=Dialog(platform + " permissions",Math.Min(980,Math.Max(360,ActualWidth-40)),720);
        DockPanel root=new DockPanel{Margin=new Thickness(10)};
        TextBlock status=Text("Opening " + platform + " permissions…",12,Muted,false); DockPanel.SetDock(status,Dock.Top); root.Children.Add(status);
        WebView2 web=new WebView2(); root.Children.Add(web); window.Content=root;
        // The redirect_uri query value is the address whose navigation means the user has
        // finished.
        CancellationToken token=operation.Token; bool closed=false, returned=false; Uri callback=new Uri(HttpUtility.ParseQueryString(request.Query)["redirect_uri"]);
        // Cancelling the account operation closes the helper window.
        CancellationTokenRegistration registration=token.Register(delegate{ closed=true; window.Close(); });
        // Closing disposes the token registration and the web view. A dispose failure is only
        // logged.
        window.Closed+=delegate{ closed=true; registration.Dispose(); try{web.Dispose();}catch(Exception ex){LogUnexpected("Close " + platform + " permission helper",ex);} };
        window.Loaded+=async delegate{
            try {
                // The user-data folder is the directory of a popup path built with a new random
                // 12-character id.
                CoreWebView2Environment environment=await CoreWebView2Environment.CreateAsync(null,Path.GetDirectoryName(StudioPopupPath(workspace,platform,Guid.NewGuid().ToString("N").Substring(0,12))),StudioEnvironmentOptions());
                // The Studio extension is loaded before cancellation is checked and the core is
                // configured.
                await web.EnsureCoreWebView2Async(environment); CoreWebView2 core=web.CoreWebView2; await core.Profile.AddBrowserExtensionAsync(StudioExtensionPath); token.ThrowIfCancellationRequested(); ConfigureStudioCore(core);
                core.NavigationStarting+=delegate(object s,CoreWebView2NavigationStartingEventArgs e){
                    // After the callback is seen, no later navigation is checked again.
                    if(returned) return;
                    Uri target; if(!Uri.TryCreate(e.Uri,UriKind.Absolute,out target)) return;
                    if(target.Scheme=="https" && target.IsDefaultPort && target.UserInfo=="" && Uri.Compare(target,callback,UriComponents.HttpRequestUrl,UriFormat.SafeUnescaped,StringComparison.OrdinalIgnoreCase)==0) { returned=true; window.Close(); }
                    else if(target.Scheme!="https" || (target.Host!="www.facebook.com" && target.Host!="business.facebook.com" && (platform!="Instagram" || target.Host!="api.instagram.com") && (!StudioPermissions.WebSupports("facebook",platform) || !dialogHosts.Contains(target.Host)))) { e.Cancel=true; }
                };
                // A page element that goes full screen maximises the helper window, and leaving full
                // screen restores it.
                EventHandler<object> fullscreen=delegate{ window.WindowState=core.ContainsFullScreenElement ? WindowState.Maximized : WindowState.Normal; };
                core.ContainsFullScreenElementChanged+=fullscreen;
                // Cancellation is checked again because the awaits above may have let the
                // operation be cancelled before navigation.
                token.ThrowIfCancellationRequested();
                core.Navigate(url);
                status.Text="Review the requested " + platform + " access in SolleRia.";
            } catch(Exception ex) { LogUnexpected("Prepare " + platform + " permission helper",ex); window.Close(); }
        };
        // Returns true as soon as the window is shown. Loading continues in the Loaded handler.
        window.Show(); return true;
    }
    /// <summary>
    /// Merges the TikTok rows cached from the browser with the native batches for the same account.
    /// Single requires every cached row to share one AccountId, and throws otherwise.
    /// </summary>
    IEnumerable<NativeScheduleBatch> TikTokReviewBatches(string workspace) {
        var cached=StudioCalendarCache.Read(workspace,"TikTok").ToList();
        // With an empty cache, the native batches are returned unchanged.
        var batches=NativeBatches("TikTok"); if(cached.Count==0) return batches;
        string owner=cached.Select(x=>x.AccountId).Distinct().Single();
        // Cached rows become browser-visible, platform-id items. DisplayTimeVerified is set only
        // for Scheduled rows that have a time. Items with the same identity key keep only the
        // latest observation, so a cached copy seen at 10:05 replaces a native copy seen at 10:00.
        var items=batches.Where(b=>b.AccountId==owner).SelectMany(b=>b.Items).Concat(cached.Select(x=>new NativeScheduledItem{RemoteId=x.RemoteId,Title=x.Title,Status=x.Status,ScheduledUtc=x.ScheduledUtc,ObservedUtc=x.ObservedUtc,ObservedDateText=x.ObservedDateText,SourceIdentityKind="platform-id",Provenance="browser-visible",DisplayTimeVerified=x.Status=="Scheduled"&&x.ScheduledUtc.HasValue})).GroupBy(NativeScheduleObservationRepository.IdentityKey).Select(g=>g.OrderByDescending(x=>x.ObservedUtc).First()).ToList();
        // Everything is folded into one batch, with the owner id used as both account id and name
        // and the newest observation time.
        return new[]{new NativeScheduleBatch{WorkspaceId=workspace,Platform="TikTok",AccountId=owner,AccountName=owner,ObservedUtc=items.Max(x=>x.ObservedUtc),Provenance="browser-visible",Items=items}};
    }
    bool OpenWorkspaceTikTokQueue(string workspace,string account) {
        // Returns false for a workspace that is not current or a blank account.
        if(workspace != Wid || string.IsNullOrWhiteSpace(account)) return false;
        // Removes every leading @, so "@@name" becomes "name".
        account=account.TrimStart('@');
        return RunEmbeddedStudioDraft(workspace,"TikTok","https://www.tiktok.com/tiktokstudio/content",async (core,token,progress)=>{
            // Completes the review items, capped at 20 seconds. Progress is marshalled to the UI
            // thread. For example, one ready item shows "Ready: 1 scheduled item." and three show
            // "items".
            DateTime start=DateTime.UtcNow; var items=await ProviderReadinessRunner.CompleteTikTokItemsBounded(TikTokReviewBatches(workspace),(ready,complete,code,message)=>Dispatcher.Invoke(()=>progress(complete?"Ready: "+ready.Count+(ready.Count==1?" scheduled item.":" scheduled items."):message??"Browser-visible TikTok Studio"),DispatcherPriority.Normal,token),token,7000).TimeoutAfter(TimeSpan.FromSeconds(20),"TikTok content did not become ready.");
            Logger.Write("Opened validated TikTok Studio content review in "+(DateTime.UtcNow-start).TotalMilliseconds+"ms", null, true);
        },"TikTok Studio · @"+account,true);
    }
    /// <summary>
    /// Puts exactly one file into the DevTools remote object given by objectId. It throws when the
    /// id is blank or the path is not rooted or does not exist.
    /// </summary>
    static Task<string> SetEmbeddedDraftFileAsync(CoreWebView2 core,string objectId,string exactFile) {
        if(string.IsNullOrWhiteSpace(objectId) || !Path.IsPathRooted(exactFile) || !File.Exists(exactFile)) throw new InvalidOperationException("Studio needs the reviewed video and its file input.");
        return core.CallDevToolsProtocolMethodAsync("DOM.setFileInputFiles",new JavaScriptSerializer().Serialize(new{objectId,files=new[]{exactFile}}));
    }
    /// <summary>
    /// Builds a Windows-safe name from the title and keeps the video's extension. For example,
    /// title "My: Video?.." with path "a.mp4": invalid characters become spaces, giving "My  Video
    /// ..". Runs of whitespace collapse to "My Video ..". Trailing dots and spaces are trimmed,
    /// giving "My Video.mp4".
    /// </summary>
    internal static string EmbeddedDraftFilename(Video video) {
        string name=Regex.Replace(new string((video.Title??"").Normalize().Select(c=>Path.GetInvalidFileNameChars().Contains(c)?' ':c).ToArray()),@"\s+"," ").Trim();
        var graphemes=new StringInfo(name);
        // The limit counts text elements, so a cut at 100 does not split a surrogate pair or
        // combining sequence.
        if(graphemes.LengthInTextElements>100) name=graphemes.SubstringByTextElements(0,100);
        name=name.TrimEnd(new[]{'.',' '});
        // A null or fully stripped title falls back to "Video".
        if(name.Length==0) name="Video";
        // Reserved device names get an underscore, either alone or before a dot. For example,
        // "CON" becomes "_CON" and "aux.x" becomes "_aux.x".
        if(Regex.IsMatch(name,@"^(con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\.|$)",RegexOptions.IgnoreCase)) name="_"+name;
        return name+Path.GetExtension(video.Path);
    }
    static bool IsEmbeddedTikTokUpload(string source) {
        Uri upload; return Uri.TryCreate(source,UriKind.Absolute,out upload) && upload.Scheme=="https" && upload.Host=="www.tiktok.com" && upload.IsDefaultPort && upload.UserInfo.Length==0 && upload.AbsolutePath.TrimEnd('/')=="/tiktokstudio/upload";
    }
    /// <summary>
    /// Releases DevTools object references in the group. A null core does nothing, and failures are
    /// only logged because nothing awaits this method.
    /// </summary>
    static async void ReleaseEmbeddedDraftObjects(CoreWebView2 core,string group) {
        if(core==null) return;
        try { await core.CallDevToolsProtocolMethodAsync("Runtime.releaseObjectGroup",new JavaScriptSerializer().Serialize(new{objectGroup=group}));}catch(Exception ex){Logger.Write("Release TikTok upload references failed: "+ex.Message,null,true);}
    }
    /// <summary>
    /// Returns the caption with repeated hashtags removed and the two required tags appended. For
    /// example, caption "Hi #fun #Fun" with creator "Jane Doe!" gives tag "JaneDoe" and the result
    /// "Hi #fun #JaneDoe" followed by the fixed second tag.
    /// </summary>
    internal static string EmbeddedTikTokBrandedCaption(string caption,string creatorName) {
        if(string.IsNullOrWhiteSpace(caption)) throw new InvalidOperationException("Choose a caption for this draft.");
        string tag=Regex.Replace(creatorName ?? "",@"[^\p{L}\p{N}_]","");
        // The cleaned tag must have 2–40 letters, digits or underscores and must not equal the
        // fixed rejected name.
        if(tag.Length<2 || tag.Length>40 || string.Equals(tag,"Myworkspace",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Choose the creator account before preparing its branded hashtags.");
        // If the creator tag equals the fixed tag, Distinct keeps only one of them.
        var required=(new[]{"#"+tag,"#Midnightmanager"}).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Line endings become \n. The look-behind skips a # inside a word, such as "a#b". Later
        // case-insensitive repeats of a hashtag are replaced by an empty string.
        string text=Regex.Replace(caption.Replace("\r\n","\n").Trim(),@"(?<![\p{L}\p{M}\p{N}_])#[\p{L}\p{N}_][\p{L}\p{M}\p{N}_]*",hashtag=>seen.Add(hashtag.Value) ? hashtag.Value : "").TrimEnd();
        foreach(string hashtag in required.Where(r=>!seen.Contains(r))) text=text+" "+hashtag;
        // The 4000-character limit is checked after the tags are appended.
        if(text.Length>4000) throw new InvalidOperationException("Shorten the TikTok caption to leave room for its hashtags.");
        return text;
    }
    /// <summary>
    /// Runs steps in order: clear the editor's local state, fill and verify the caption, open the
    /// visibility menu, click Everyone, then confirm the header shows it. Each step throws
    /// InvalidOperationException when TikTok does not respond as expected.
    /// </summary>
    internal static async Task PrepareEmbeddedTikTokCaptionAsync(CoreWebView2 core,string caption,string uploadedName,string creatorName,CancellationToken cancellation,Action<string> progress) {
        var serializer=new JavaScriptSerializer();
        string text=EmbeddedTikTokBrandedCaption(caption,creatorName);
        // The script first requires the uploaded notice and a file card named exactly as
        // uploadedName, and returns early when the text already matches. It turns off
        // contentEditable on the editor and its spans and tries a paste. If the paste fails or old
        // text existed, it replaces the selected contents directly and sends input and
        // compositionend events. It then restores contentEditable and requires the final text to
        // equal the caption.
        string script="((name,caption)=>{if(!document.body||!/the file has been uploaded/i.test(document.body.innerText||'')||(document.querySelector('.file-card-name')||{}).textContent!==name)throw Error('Wait until TikTok shows the uploaded video before filling text.');const editor=document.getElementById('caption-editor');if(!editor)throw Error('TikTok did not expose its caption editor.');const current=(editor.innerText||editor.textContent||'').replace(/\\n$/,'');if(current===caption)return true;const editors=[editor,...editor.querySelectorAll('span')],previous=editors.map(item=>item.contentEditable);editors.forEach(item=>{if(item.contentEditable==='true')item.contentEditable='false';});try{editor.focus();const selection=(editor.ownerDocument.defaultView||window).getSelection();if(!selection)throw Error('Studio could not select its caption editor.');const range=editor.ownerDocument.createRange();range.selectNodeContents(editor);selection.removeAllRanges();selection.addRange(range);if(!editor.ownerDocument.execCommand('paste')||current){range.deleteContents();range.insertNode(editor.ownerDocument.createTextNode(caption));range.collapse(false);selection.removeAllRanges();selection.addRange(range);editor.dispatchEvent(new InputEvent('input',{bubbles:true,inputType:'insertText',data:caption}));editor.dispatchEvent(new CompositionEvent('compositionend',{bubbles:true,data:caption}));}}finally{editors.forEach((item,index)=>{item.contentEditable=previous[index];});}const verified=(editor.innerText||editor.textContent||'').replace(/\\n$/,'');if(verified!==caption)throw Error('Studio rejected or truncated the prepared caption.');return true})("+serializer.Serialize(uploadedName)+","+serializer.Serialize(text)+")";
        // Types "x", then Backspace and Delete, then checks up to 10 times, 250 ms apart, until
        // the editor is empty.
        async Task releaseLocalLineBreak() {
            if(progress!=null) progress("Preparing TikTok's caption…");
            // Writing a DOM node is not enough: Lexical stores editor-state JSON outside
            // the div. These real editing events update both its model and display.
            await core.CallDevToolsProtocolMethodAsync("Input.insertText",serializer.Serialize(new{text="x"}));
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent",serializer.Serialize(new{type="rawKeyDown",windowsVirtualKeyCode=8,key="Backspace",code="Backspace"}));
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent",serializer.Serialize(new{type="keyUp",windowsVirtualKeyCode=8,key="Backspace",code="Backspace"}));
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent",serializer.Serialize(new{type="rawKeyDown",windowsVirtualKeyCode=46,key="Delete",code="Delete"}));
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent",serializer.Serialize(new{type="keyUp",windowsVirtualKeyCode=46,key="Delete",code="Delete"}));
            // TikTok may drop the first Backspace/Delete after synthetic input. Retry
            // only while the same fixed file is ready and the editor is still clean.
            string check="((name)=>{if(!document.body||!/the file has been uploaded/i.test(document.body.innerText||'')||(document.querySelector('.file-card-name')||{}).textContent!==name)throw Error('TikTok changed files before text was prepared.');const editor=document.getElementById('caption-editor');return (editor?(editor.innerText||editor.textContent||''):'').replace(/\\n$/,'');})("+serializer.Serialize(uploadedName)+")";
            // A specific error replaces the generic "did not prepare" one. A non-empty editor with
            // no error records the activation failure. Cancellation ends the wait through
            // Task.Delay.
            const int attempts=10; Exception lastFailure=null;
            for(int attempt=0;attempt<attempts;attempt++) {
                try { string state=(string)await WaitForGfdkEmbedded(core,check,"prepare its caption editor",cancellation,30,3.0); if(state.Length==0) return; }
                catch(InvalidOperationException ex) { if(lastFailure==null || ex.Message!="Studio did not prepare its caption editor.") lastFailure=ex; }
                if(attempt+1<attempts) { if(lastFailure==null) lastFailure=new InvalidOperationException("Studio did not receive TikTok's local-state activation."); await Task.Delay(250,cancellation); }
            }
            if(lastFailure!=null) throw lastFailure;
        }
        // Completed by appending a selector expression and ")". It returns 'missing' or 'clicked'.
        const string click="((selector)=>{const element=document.querySelector(selector);if(!element)return 'missing';element.scrollIntoView({block:'center',inline:'center'});element.click();return 'clicked'})(";
        const string dropdownOpen="((expected)=>{for(const option of document.querySelectorAll('.visibility-options.visibility-opened .visibility-option')){if((option.textContent||'').trim()===expected)return true;}return false})(";
        // Tries the click up to 20 times, 250 ms apart, then waits for the "Who can watch this
        // video" option in the open menu.
        async Task openVisibility() { for(int attempt=0;attempt<20;attempt++){if((await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",serializer.Serialize(new{expression=click+"document.getElementById('visibility-dropdown')||document.querySelector('.visibility-dropdown')||[...document.querySelectorAll('.edit-content-settings > span,.visibility-dropdown > span')].find(item=>(item.textContent||'').trim()==='Visibility'))"}))).Contains("clicked"))break;await Task.Delay(250,cancellation);}await WaitForGfdkEmbedded(core,dropdownOpen+"'Who can watch this video')",2);}
        // The Everyone script prefers label[for="everyone"] and otherwise searches labels, options
        // and radios by text. It clicks the nearest label, radio or option container.
        var scripts=new Dictionary<string,string>{{"Everyone","const direct=document.querySelector('label[for=\"everyone\"],input[type=\"radio\"]');const target=direct&&(direct.matches('label[for=\"everyone\"]')?direct:document.querySelector('label[for=\"everyone\"]'))||[...document.querySelectorAll('label,.visibility-option,[role=\"radio\"]')].find(item=>/^\\s*Everyone\\b/i.test(item.textContent||''));if(!target)return 'missing';target.scrollIntoView({block:'center'});(target.matches('label,[role=\"radio\"]')?target:target.closest('label,[role=\"radio\"],.visibility-option')||target).click();return 'clicked';"},{"Only you","const target=[...document.querySelectorAll('label,.visibility-option,[role=\"radio\"]')].find(item=>/^\\s*Only you\\b/i.test(item.textContent||''));if(!target)return 'missing';target.scrollIntoView({block:'center'});(target.matches('label,[role=\"radio\"]')?target:target.closest('label,[role=\"radio\"],.visibility-option')||target).click();return 'clicked';"}};
        // Confirmation maps Everyone to radio value 0 and any other label to 2. Every visible
        // visibility box with a checked radio must carry that value. The header text must equal
        // the label, lie below 95 px and above the post button, and be the topmost element at its
        // centre.
        Func<string,Task> confirmVisibility=labelCode=>WaitForGfdkEmbedded(core,"((verifyLabel)=>{const text=(document.body&&document.body.innerText||'');if(!/Who can watch this video/i.test(text))return false;const type=verifyLabel==='Everyone'?0:2;for(const box of document.querySelectorAll('.visibility-bubble,[class*=\\'visibility\\']')){const r=box.getBoundingClientRect(),style=getComputedStyle(box);if((r.width<2||r.height<2||style.display==='none'||style.visibility==='hidden'))continue;const input=box.querySelector('[role=\"radio\"][aria-checked=\"true\"],input[type=\"radio\"]:checked');if(!input)continue;if(String(input.value)!==String(type))return false;}const actual=document.querySelector('.visibility-header .text,.visibility-header-content,.visibility-dropdown > span');if(!actual)return false;const actionY=Math.min(innerHeight-30,document.querySelector('button[data-e2e=\"post_video_button\"],[data-e2e=\"post_video_button\"]')?.getBoundingClientRect().top||innerHeight-30);const box=actual.getBoundingClientRect();return (actual.textContent||'').trim()===verifyLabel&&box.top<Math.min(innerHeight-30,actionY-10)&&box.bottom>95&&document.elementFromPoint(box.left+box.width/2,box.top+box.height/2)?.closest('.visibility-header,.visibility-dropdown')===actual.closest('.visibility-header,.visibility-dropdown');})("+serializer.Serialize(labelCode)+")",labelCode,45,1.0);
        cancellation.ThrowIfCancellationRequested();
        await releaseLocalLineBreak();
        // returnByValue makes a true result appear as "value":true in the JSON reply.
        string filled=await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",serializer.Serialize(new{expression=script,returnByValue=true}));
        if(!filled.Contains("\"value\":true")) throw new InvalidOperationException("Studio rejected or truncated the prepared caption.");
        await openVisibility();
        if(!(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",serializer.Serialize(new{expression="(()=>{"+scripts["Everyone"]+"})()",returnByValue=true}))).Contains("clicked")) throw new InvalidOperationException("Could not select Everyone for TikTok.");
        await confirmVisibility("Everyone");
    }
    /// <summary>
    /// Moves back by the day-of-week number. A Wednesday (3) goes back three days, and a Sunday
    /// stays where it is.
    /// </summary>
    static DateTime PlannerSunday(DateTime day) => day.Date.AddDays(-(int)day.DayOfWeek);
    bool OnPlannerCalendar() => page=="Calendar" || page=="Master Calendar";
    void PlannerRange(out DateTime start, out DateTime end) {
        // Outside the calendar pages, the range is always the current Sunday-to-Saturday week.
        if(!OnPlannerCalendar()) { start=PlannerSunday(DateTime.Today); end=start.AddDays(6); return; }
        start=calendarMonthView ? MonthDays(VisibleMonth).First().Date : week.Date;
        end=calendarMonthView ? MonthDays(VisibleMonth).Last().Date : start.AddDays(6);
    }
    IEnumerable<string> PlannerWorkspaces() {
        // The Master Calendar covers every workspace, or only the chosen creator's.
        if(page=="Master Calendar") return state.Workspaces.Where(w=>masterCreator=="All creators" || masterCreator==w.Id).Select(w=>w.Id);
        return new[]{Wid};
    }
    /// <summary>
    /// The confirmation file's write time is part of the key, so rewriting that file starts new
    /// keys. A key looks like "w1|ticks|yyyy-MM-dd|yyyy-MM-dd".
    /// </summary>
    static string RangeKey(string workspace, DateTime start, DateTime end) {
        long stamp=File.GetLastWriteTimeUtc(StudioConfirmationFile(workspace,"Facebook")).Ticks;
        return workspace + "|" + stamp + "|" + start.ToString("yyyy-MM-dd") + "|" + end.ToString("yyyy-MM-dd");
    }
    string PlannerCalendarStatus() {
        DateTime start,end; PlannerRange(out start,out end);
        var statuses=new List<string>(); string status;
        foreach(string workspace in PlannerWorkspaces()) {
            // Shows a stored status. A confirmed workspace with no entry yet shows that reading is
            // in progress. Duplicates collapse before joining with " · ".
            if(plannerRanges.TryGetValue(RangeKey(workspace,start,end),out status)) statuses.Add(status);
            else if(StudioConfirmation(workspace,"Facebook")!=null) statuses.Add("Reading Meta Planner…");
        }
        statuses.AddRange(StudioCalendarStatuses());
        return string.Join(" · ",statuses.Distinct());
    }
    void StartPlannerRefresh(bool force=false) {
        // Does nothing in demo mode, before loading, or when Wid is empty.
        if(demo || !IsLoaded || string.IsNullOrEmpty(Wid)) return;
        // The five-minute timer is created once, calls back here without force, and stops when the
        // window closes.
        if(plannerTimer==null) {
            plannerTimer=new DispatcherTimer{Interval=TimeSpan.FromMinutes(5)};
            plannerTimer.Tick+=delegate{ StartPlannerRefresh(false); };
            plannerTimer.Start();
            Closed+=delegate{ plannerTimer.Stop(); };
        }
        DateTime start,end; PlannerRange(out start,out end);
        StartStudioCalendarReads(force);
        // ToList takes a snapshot of the workspaces before the loop changes shared state.
        foreach(string workspace in PlannerWorkspaces().ToList()) {
            // Skips workspaces without a Facebook confirmation and those already being read.
            if(StudioConfirmation(workspace,"Facebook")==null || plannerReading.Contains(workspace)) continue;
            // Overview and Video inbox use a separate "|library" throttle key from the calendar
            // range.
            string range=RangeKey(workspace,start,end), check=page=="Overview" || page=="Video inbox" ? range+"|library" : range; DateTime last;
            // Without force, the same key is read again only after two minutes.
            if(!force && plannerChecks.TryGetValue(check,out last) && DateTime.UtcNow-last<TimeSpan.FromMinutes(2)) continue;
            plannerChecks[check]=DateTime.UtcNow; plannerReading.Add(workspace);
            plannerRanges[range]="Reading Meta Planner · " + start.ToString("MMM d") + " – " + end.ToString("MMM d");
            // start, end and a per-iteration copy of the workspace are captured, so each queued
            // read gets its own values.
            string target=workspace;
            // BeginInvoke queues the sync after the loop instead of running it inline.
            Dispatcher.BeginInvoke(new Action(delegate{ SyncMetaPlanner(target,start,end); }));
        }
    }
    /// <summary>
    /// Lets a caller holding an earlier confirmation and write stamp tell whether the Facebook
    /// session is unchanged. This is true only while loaded, with a non-null confirmation that
    /// still equals the current one by == and an unchanged file time.
    /// </summary>
    bool PlannerSessionStillCurrent(string workspace, DateTime stamp, string confirmation) => IsLoaded && confirmation!=null && StudioConfirmation(workspace,"Facebook")==confirmation && File.GetLastWriteTimeUtc(StudioConfirmationFile(workspace,"Facebook"))==stamp;
}
}
