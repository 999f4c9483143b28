/*
 * Serves requests from a desktop chat client against the active workspace, picking a branch by the
 * request's "name" value: library preview, schedule lookups, post links, calendar views, caption
 * review, setup guide steps and Command Center actions. Every branch except get_workspace first
 * requires the request's workspace to equal Wid. Actions that change the UI are refused while
 * ChatActionUnavailable is true. Deferred actions set commandWaiting and run later through
 * Dispatcher.BeginInvoke, checking their conditions again before acting. The file also builds the
 * settings block that enables chat access and installs the desktop plugin through an external CLI,
 * polls the local API for drafted captions, and adds a thumbnail picker and the upload overlay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinVisibility = System.Windows.Visibility;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handles one chat tool request and returns an anonymous object as its reply; every
        /// failure is an InvalidOperationException whose message is meant for the user. A missing
        /// or unknown name falls through every branch to the final open_command check, which
        /// rejects it.
        /// </summary>
        object HandleDesktopChat(Dictionary<string,string> request)
        {
            // A null request or disabled desktop chat access stops the call before any request key
            // is read.
            if(request==null||!state.Settings.DesktopChatEnabled)throw new InvalidOperationException("Open the creator workspace in MM and enable the ChatGPT desktop plugin in Settings.");
            string name;request.TryGetValue("name",out name);
            // get_workspace is the only call that needs no workspace key, so the client can learn
            // the id it must send back with every later call.
            if(name=="get_workspace")return new{workspace=Wid,name=CalendarWorkspaceName(state.Workspaces.First(w=>w.Id==Wid)),timezone=FriendlyZone(),commands=ChatCommands};
            string workspace;
            // A missing or stale workspace id is rejected, so an action never lands on a creator
            // who was switched after the client last checked.
            if(!request.TryGetValue("workspace",out workspace)||workspace!=Wid)throw new InvalidOperationException("The active creator changed. Check the workspace again.");
            if(name=="library_preview")
            {
                string action;
                if(!request.TryGetValue("action",out action)||ChatActionUnavailable())throw new InvalidOperationException("Finish the current action before previewing the library.");
                // "open" works from any page and resets paging to the first page. Every other
                // action below needs the library page and its tile lists to be present.
                if(action=="open"){libraryPage=0;ShowPage("Video inbox");return new{page="Video Library"};}
                if(page!="Video inbox"||visibleLibraryPanel==null||visibleLibraryVideos==null)throw new InvalidOperationException("Open the library first.");
                if(action=="stop"){CloseActivePreview();return new{stopped=true};}
                // libraryPage is zero-based and the reply is one-based. Calling next on the first
                // page sets libraryPage to 1 and replies page 2.
                if(action=="next"){libraryPage++;refreshVisibleInbox();return new{page=libraryPage+1};}
                // Math.Max holds previous at zero on the first page, so the reply stays page 1.
                if(action=="previous"){libraryPage=Math.Max(0,libraryPage-1);refreshVisibleInbox();return new{page=libraryPage+1};}
                if(action!="play")throw new InvalidOperationException("Choose open, play, stop, next or previous.");
                string tileText;int tile;
                // tile is one-based against the visible videos. With 6 tiles shown, values 1
                // through 6 pass, and 0, 7 or non-numeric text are rejected.
                if(!request.TryGetValue("tile",out tileText)||!int.TryParse(tileText,out tile)||tile<1||tile>visibleLibraryVideos.Count)throw new InvalidOperationException("Choose a visible library tile.");
                var video=visibleLibraryVideos[tile-1];
                // The panel's children are taken to be in the same order as visibleLibraryVideos,
                // so one index selects both the video and its tile.
                var tileButton=(UIElement)visibleLibraryPanel.Children[tile-1];
                // Searches the tile's visual tree breadth-first for a Grid whose Tag is the
                // PreviewState of this video.
                var visited=new Queue<DependencyObject>();visited.Enqueue(tileButton);
                while(visited.Count>0)
                {
                    var element=visited.Dequeue();
                    var container=element as Grid;var preview=container==null?null:container.Tag as PreviewState;
                    // A preview starts only when its path matches the video and the file still
                    // exists. Otherwise the search goes on and finally ends in the error below.
                    if(preview!=null&&preview.Path==video.Path&&File.Exists(video.Path)){StartPreview(preview);return new{title=DisplayTitle(video),page=libraryPage+1,tile};}
                    for(int i=0;i<VisualTreeHelper.GetChildrenCount(element);i++)visited.Enqueue(VisualTreeHelper.GetChild(element,i));
                }
                throw new InvalidOperationException("Local library playback is unavailable for this tile.");
            }
            if(name=="ask_tomorrow")
            {
                string step;if(!request.TryGetValue("step",out step))throw new InvalidOperationException("Choose a schedule lookup step.");
                // The result window is found by its visible owned-window title, so the result and
                // calendar steps depend on that exact title.
                Window app=OwnedWindows.Cast<Window>().FirstOrDefault(w=>w.IsVisible&&w.Title=="Tomorrow’s videos");
                if(step=="result")
                {
                    if(app==null)throw new InvalidOperationException("Run Show tomorrow first.");
                    // Returns the native window handle as a decimal string, together with the day
                    // after LocalNow in yyyy-MM-dd form.
                    return new{handle=new WindowInteropHelper(app).Handle.ToInt64().ToString(),date=LocalNow().Date.AddDays(1).ToString("yyyy-MM-dd")};
                }
                if(step=="calendar")
                {
                    if(app==null)throw new InvalidOperationException("Open the schedule result first.");
                    // Closes the result window, then opens the week view that contains tomorrow.
                    app.Close();OpenCalendarDate("week",LocalNow().Date.AddDays(1));return new{opened="Visual Scheduler"};
                }
                // The result and calendar steps come before this guard because the visible result
                // window would by itself make ChatActionUnavailable true.
                if(ChatActionUnavailable())throw new InvalidOperationException("Finish the current action before asking about tomorrow.");
                // prepare puts the phrase in the chat box. send then requires that exact text on
                // that page, so prepare must run before send.
                if(step=="prepare"){ShowPage("Command Center");chat.Text="Show tomorrow";return new{prepared=chat.Text};}
                if(step!="send"||page!="Command Center"||chat.Text!="Show tomorrow")throw new InvalidOperationException("Prepare Show tomorrow first.");
                // The command runs later on the dispatcher and checks page, text and availability
                // again first. If any of them changed, nothing runs, though the reply below has
                // already reported the question as answered.
                Dispatcher.BeginInvoke(new Action(delegate(){if(page=="Command Center"&&chat.Text=="Show tomorrow"&&!ChatActionUnavailable())TryLocalCommand(chat.Text,"All platforms");}));
                return new{answered="Show tomorrow",method="Local schedule"};
            }
            if(name=="review_post_link")
            {
                if(ChatActionUnavailable())throw new InvalidOperationException("Finish the current action before opening a post link.");
                string postId;string panel;if(!request.TryGetValue("post_id",out postId)||string.IsNullOrWhiteSpace(postId)||!request.TryGetValue("panel",out panel)||(panel!="expanded"&&panel!="collapsed"))throw new InvalidOperationException("Choose a saved post and panel view.");
                // Takes the newest activity entry for this post in this workspace that has a link.
                // Older entries for the same post are ignored.
                var receipt=state.Activity.Where(a=>a.WorkspaceId==Wid&&a.PostId==postId&&a.PostUrl!=null).OrderByDescending(a=>a.Utc).FirstOrDefault();
                if(receipt==null)throw new InvalidOperationException("No saved link for that post in this workspace.");
                // ReviewPostReceipt checks the entry again and redraws the upload overlay, with
                // links shown when the panel is expanded.
                ReviewPostReceipt(receipt,panel=="expanded");
                return new{workspace=Wid,title=receipt.PostTitle,status=receipt.PostStatus,panel=panel};
            }
            if(name=="open_calendar_view")
            {
                string mode,dateText;
                if(ChatActionUnavailable())throw new InvalidOperationException("Finish the current action before opening the calendar.");
                // The date must match yyyy-MM-dd exactly under the invariant culture, so a month
                // or day without its leading zero fails to parse.
                DateTime start;if(!request.TryGetValue("mode",out mode)||(mode!="week"&&mode!="month")||!request.TryGetValue("date",out dateText)||!DateTime.TryParseExact(dateText,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out start))throw new InvalidOperationException("Choose a week or month and a date in YYYY-MM-DD format.");
                OpenCalendarDate(mode,start);return new{workspace=Wid,mode=mode,date=dateText};
            }
            if(name=="review_saved_caption")
            {
                // Missing keys leave videoId or section null. A null id matches no video, so the
                // call throws below.
                string videoId,section;request.TryGetValue("video_id",out videoId);request.TryGetValue("section",out section);
                var video=Videos.FirstOrDefault(v=>v.Id==videoId);
                if(video==null)throw new InvalidOperationException("Choose a saved video in this workspace.");
                if(section=="open")
                {
                    if(ChatActionUnavailable())throw new InvalidOperationException("Finish the open task first.");
                    // commandWaiting keeps ChatActionUnavailable true until the deferred open has
                    // run, which blocks other chat actions in the meantime.
                    commandWaiting=true;
                    Dispatcher.BeginInvoke(new Action(delegate(){
                        // Workspace, busy and open windows are checked again on the dispatcher. If
                        // any of them changed, the editor stays closed, and the finally block
                        // always clears commandWaiting.
                        try{if(Wid==workspace&&!busy&&!OwnedWindows.Cast<Window>().Any(v=>v.IsVisible))OpenCaptionEditor(video,false,null,null);}
                        finally{commandWaiting=false;}
                    }));
                }
                else
                {
                    // Any section other than open is handed to the navigator the caption editor
                    // registered; "read" is accepted alongside the three named in the message.
                    if(!new[]{"tags","caption","title","read"}.Contains(section))throw new InvalidOperationException("Choose title, tags or caption.");
                    // The check needs the same video object the open editor was given, not only
                    // the same id.
                    if(!ReferenceEquals(captionReviewSource,video)||captionReviewNavigate==null)throw new InvalidOperationException("Open this video's saved caption first.");
                    captionReviewNavigate(section);
                }
                return new{workspace=Wid,section=section};
            }
            if(name=="review_setup_guide")
            {
                string section;request.TryGetValue("section",out section);
                if(new[]{"accounts","direction","close"}.Contains(section)==false)throw new InvalidOperationException("Choose a guide section.");
                // At setupReviewStep 0 the full ChatActionUnavailable check applies. At any later
                // step only busy and visible owned windows block the call, so a mounted setup
                // overlay or a pending command does not.
                if((setupReviewStep==0&&ChatActionUnavailable())||busy||OwnedWindows.Cast<Window>().Any(w=>w.IsVisible))throw new InvalidOperationException("Finish the open task first.");
                // Maps accounts to step 1, direction to step 2 and close to 0.
                ReviewSetupGuide(section=="accounts"?1:section=="direction"?2:0);return new{workspace=Wid,section=section};
            }
            if(name=="get_schedule")
            {
                string dateText;DateTime day;
                if(!request.TryGetValue("date",out dateText)||!DateTime.TryParseExact(dateText,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out day))throw new InvalidOperationException("Choose a calendar date in YYYY-MM-DD format.");
                // An imported entry counts only if it has a UTC time or a cached calendar day.
                // Entries with only a day get a null time, and results are ordered by local time.
                var imported=CalendarImportedSchedules().Where(p=>(p.Utc.HasValue||StudioCalendarCache.Day(p.Provenance,p.DateText).HasValue)&&ImportedLocal(p).Date==day).OrderBy(ImportedLocal).Select(p=>new{platform=p.Platform,title=p.Title,time=p.Utc.HasValue?ImportedLocal(p).ToString("HH:mm"):null,status=p.Status,verified=p.Verified}).ToList();
                // Each saved post reports the title of its matching video, or null when no video
                // with that id remains.
                var saved=Posts.Where(p=>DisplayLocal(p).Date==day).OrderBy(DisplayLocal).Select(p=>new{platform=p.Platform,title=Videos.Where(v=>v.Id==p.VideoId).Select(DisplayTitle).FirstOrDefault(),time=DisplayLocal(p).ToString("HH:mm"),status=p.Status}).ToList();
                return new{day=dateText,daytimeZone=FriendlyZone(),source="Saved calendar observations",calendar=imported,savedPlans=saved};
            }
            if(name=="find_videos")
            {
                string search;
                // An empty phrase passes this check and matches every title, because IndexOf with
                // an empty string returns 0. That call returns the first 12 titles.
                if(!request.TryGetValue("search",out search)||search==null||search.Length>256)throw new InvalidOperationException("Enter a short search phrase.");
                // Returns at most 12 videos, ordered by title and then by id, so equal titles keep
                // a stable order.
                var videos=Videos.Where(v=>DisplayTitle(v).IndexOf(search,StringComparison.OrdinalIgnoreCase)>=0).OrderBy(DisplayTitle).ThenBy(v=>v.Id).Take(12).ToList();
                // Each caption is cut to 2400 characters; a null caption becomes an empty string.
                return new{voice=state.Settings.BrandVoice,videos=videos.Select(v=>new{id=v.Id,title=DisplayTitle(v),caption=(v.Caption??"").Substring(0,Math.Min(2400,(v.Caption??"").Length))}).ToList()};
            }
            if(name=="review_caption")
            {
                string videoId,title,caption;
                // The title must be non-blank and at most 256 characters. The caption must be
                // non-blank and at most 5000 characters.
                if(!request.TryGetValue("video_id",out videoId)||!request.TryGetValue("title",out title)||!request.TryGetValue("caption",out caption)||string.IsNullOrWhiteSpace(title)||title.Length>256||string.IsNullOrWhiteSpace(caption)||caption.Length>5000)throw new InvalidOperationException("Choose a video and provide its proposed title and caption.");
                var video=Videos.FirstOrDefault(v=>v.Id==videoId);
                if(video==null)throw new InvalidOperationException("This video is unavailable in the active workspace.");
                // When a setup walkthrough has registered a draft handler and it accepts, the
                // draft goes there. The handler is then cleared, so it serves only one draft.
                if(acceptSetupChatDraft!=null&&acceptSetupChatDraft(video,title,caption))
                {
                    acceptSetupChatDraft=null;
                    return new{status="Draft displayed in the walkthrough. The creator can edit and save it in MM."};
                }
                if(ChatActionUnavailable())throw new InvalidOperationException("Finish the open task in MM before opening a caption draft.");
                commandWaiting=true;
                Dispatcher.BeginInvoke(new Action(delegate()
                {
                    try
                    {
                        // The deferred step also needs the same video instance to still be in
                        // Videos, so a reloaded list drops the request without opening anything.
                        if(Wid!=workspace||!state.Settings.DesktopChatEnabled||busy||!Videos.Any(v=>ReferenceEquals(v,video)))return;
                        OpenCaptionEditor(video,false,title,caption);
                    }finally{commandWaiting=false;}
                }));
                return new{status="Caption ready for review in MM. Save it there to apply it."};
            }
            string commandText;
            request.TryGetValue("command",out commandText);
            // The command text is normalized through CommandPhrase and then CommandLabel before it
            // is checked against ChatCommands.
            string command=CommandLabel(CommandPhrase(commandText));
            if(name!="open_command"||!ChatCommands.Contains(command))throw new InvalidOperationException("Unknown Command Center action.");
            if(ChatActionUnavailable())throw new InvalidOperationException("Finish the open task in Midnight and try again.");
            commandWaiting=true;
            Dispatcher.BeginInvoke(new Action(delegate()
            {
                try
                {
                    if(Wid!=workspace||!state.Settings.DesktopChatEnabled||busy)return;
                    // The creator must answer Yes in a confirmation dialog. The same conditions
                    // are checked again afterward because state can change while the dialog is
                    // open.
                    if(UiNotice.Show(this,command+" in "+CalendarWorkspaceName(state.Workspaces.First(w=>w.Id==Wid))+"?","ChatGPT request",MessageBoxButton.YesNo,MessageBoxImage.Question,"Open in MM")!=MessageBoxResult.Yes)return;
                    if(Wid!=workspace||!state.Settings.DesktopChatEnabled||busy)return;
                    // Looks up the quick action by the command card's label, or by the command
                    // itself when there is no card. With no match, the page still opens but
                    // nothing runs.
                    ShowPage("Command Center");Action quick;if(chatCommandActions.TryGetValue(CommandCardFor(command)?.Label??command,out quick))Guard(delegate(){RunQuickCommand(command,quick);});
                }finally{commandWaiting=false;}
            }));
            return new{status="Awaiting creator in MM",command=command};
        }

        /// <summary>
        /// True while work is busy, a deferred chat command is pending, any owned window is
        /// visible, or the setup overlay is attached to shell.
        /// </summary>
        bool ChatActionUnavailable()
        {
            return busy||commandWaiting||OwnedWindows.Cast<Window>().Any(w=>w.IsVisible)||(setupOverlay!=null&&setupOverlay.Parent==shell);
        }

        /// <summary>
        /// Builds the desktop chat settings block. The plugin status, install and folder controls
        /// are added only when a ChatGPT folder exists beside the executable; otherwise a plain
        /// expander holds just the two checkboxes.
        /// </summary>
        void AddDesktopChatSettings(Panel panel,Settings settings)
        {
            var content=new StackPanel{Margin=new Thickness(20,12,0,4)};
            var allow=new CheckBox{Content=Text("Allow ChatGPT to use this workspace",12,Ink,true),IsChecked=settings.DesktopChatEnabled};content.Children.Add(allow);
            var detail=Text("Read schedules and draft captions in ChatGPT. Review changes in Midnight.",AccountBodySize,Muted,false);detail.Margin=new Thickness(0,6,0,12);content.Children.Add(detail);
            var autoChat=new CheckBox{Content=Text("Use ChatGPT for automatic video drafts",12,Ink,false),IsChecked=settings.AutoDraftWithDesktopChat,IsEnabled=settings.DesktopChatEnabled,Margin=new Thickness(0,0,0,8),ToolTip="Automatic drafting sends four frames per new video using this PC’s ChatGPT account."};
            content.Children.Add(autoChat);
            string catalog=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ChatGPT");
            // Auto-drafting goes through DesktopChatOptions, which also turns on video inspection
            // and queues the workspace's imported videos.
            var options=new DesktopChatOptions{allow=allow,autoChat=autoChat,catalog=catalog,owner=this,settings=settings};
            autoChat.Click+=options.OnDesktopChatCheckChanged;
            // Saving the allow box also enables or disables the auto-draft box, so auto-drafting
            // can only be switched on while access is allowed.
            allow.Click+=delegate{Save(delegate(){settings.DesktopChatEnabled=allow.IsChecked==true;});autoChat.IsEnabled=settings.DesktopChatEnabled;};
            if(Directory.Exists(catalog))
            {
                var status=Text("Checking plugin…",12,Muted,false);content.Children.Add(status);
                var row=new WrapPanel{Margin=new Thickness(0,8,0,0)};
                var install=SettingsAction("Install desktop plugin",delegate{},false);var folder=SettingsAction("Show plugin folder",options.OpenCatalog,false);install.Visibility=folder.Visibility=WinVisibility.Collapsed;
                // The plugin counts as ready only if the loopback catalog lists it as installed
                // and enabled and the local status endpoint reports available as true. A null
                // status response counts as not ready.
                Func<Task<bool>> check=async delegate{
                    var catalogResult=await LocalApi.LoopbackJson("/api/codex-plugin/catalog","GET");
                    if(!DesktopPluginReady(catalogResult))return false;
                    string local=Post(App.Port,"/api/ai/status",new{},null);
                    if(local==null)return false;
                    var local_data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(local);
                    // The "as bool?" cast makes a missing or non-boolean value count as false.
                    return local_data.ContainsKey("available")&&(local_data["available"] as bool?)==true;
                };
                // The install and folder buttons are shown together, and only while the plugin is
                // not ready.
                Action<bool> display=delegate(bool installed){status.Text=installed?"Installed. Click refresh to check again or ask in this chat to verify it.":"Not installed. Install it, then start a new chat and enable MM tools.";install.Content=installed?"Installed":"Install desktop plugin";install.Visibility=installed?WinVisibility.Collapsed:WinVisibility.Visible;folder.Visibility=install.Visibility;};
                bool checking=false;
                var details=new Expander{Header="Use MM from ChatGPT desktop",Content=content,Foreground=Ink};
                // The status is checked again each time the expander opens. The checking flag
                // stops a second check from starting while one is still running.
                details.Expanded+=async delegate{
                    if(checking)return;
                    checking=true;status.Text="Checking plugin…";
                    try{install.Visibility=folder.Visibility=WinVisibility.Collapsed;display(await check());}
                    catch(Exception failure){status.Text="Could not check the plugin. "+failure.Message;}
                    finally{checking=false;}
                };
                install.Click+=async delegate{
                    // Both buttons are disabled for the whole install and re-enabled in finally,
                    // whether the install succeeds or fails.
                    try{install.IsEnabled=folder.IsEnabled=false;status.Text="Installing plugin…";
                        // The marketplace must be added before the plugin can be installed from
                        // it. Each call blocks for up to 60 seconds, off the UI thread.
                        await Task.Run(()=>RunPluginInstaller(DesktopPluginCli(),"plugin marketplace add \""+catalog+"\""));
                        // A failure in either step throws, skips the rest and shows the message in
                        // the status line.
                        await Task.Run(()=>RunPluginInstaller(DesktopPluginCli(),"plugin install solleria@midnight-local --scope user"));
                        display(await check());
                        MessageBox.Show(this,"Start a new ChatGPT chat and turn on MM tools for this workspace.","Plugin installed");
                    }catch(Exception failure){status.Text="Installation stopped: "+failure.Message;}finally{install.IsEnabled=folder.IsEnabled=true;}
                };
                row.Children.Add(install);row.Children.Add(folder);content.Children.Add(row);
                panel.Children.Add(details);
            }
            else panel.Children.Add(new Expander{Header="Use MM from ChatGPT desktop",Content=content,Margin=new Thickness(0,18,0,6),Foreground=Ink});
        }

        /// <summary>
        /// Returns the most recently written codex.exe among the version folders under local
        /// application data, or null when the folder or the executable is missing.
        /// </summary>
        internal static string DesktopPluginCli()
        {
            string versions=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OpenAI","Codex","bin");
            if(!Directory.Exists(versions))return null;
            return Directory.GetDirectories(versions).Select(p=>Path.Combine(p,"codex.exe")).Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        }

        internal static bool DesktopPluginReady(string response)
        {
            // Throws instead of returning false when the response has no installed list, so
            // callers show an error rather than "not installed".
            var catalog=new JavaScriptSerializer().Deserialize<DesktopCatalog>(response);
            if(catalog==null||catalog.installed==null)throw new InvalidOperationException("The desktop tools returned an unreadable plugin list.");
            // Ready only when the matching plugin entry is both installed and enabled.
            return catalog.installed.Any(p=>p!=null&&p.pluginId=="solleria@midnight-local"&&p.installed&&p.enabled);
        }

        static string RunPluginInstaller(string cli,string arguments)
        {
            // Runs the CLI with no window and both output streams captured.
            var start=new ProcessStartInfo(cli,arguments){WorkingDirectory=AppDomain.CurrentDomain.BaseDirectory,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
            using(var process=Process.Start(start))
            {
                // Both streams are read asynchronously before the wait, so a full pipe buffer
                // cannot stall the child process while WaitForExit blocks.
                var output=process.StandardOutput.ReadToEndAsync();var errors=process.StandardError.ReadToEndAsync();
                if(!process.WaitForExit(60000))throw new InvalidOperationException("The desktop plugin check timed out. Reopen this section to check again.");
                // On a nonzero exit, the message is the last non-empty line of standard error cut
                // to 220 characters, or a generic message when that is blank.
                if(process.ExitCode!=0){string problem=errors.Result.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).LastOrDefault()??"";throw new InvalidOperationException(string.IsNullOrWhiteSpace(problem)?"The desktop tools could not finish the plugin request.":problem.Substring(0,Math.Min(220,problem.Length)));}
                return output.Result;
            }
        }

        /// <summary>
        /// Queues a draft request with the local API, then polls its status until metadata arrives,
        /// a non-timeout error is reported, cancellation is requested or the attempts run out.
        /// </summary>
        internal static async Task<VideoReviewMetadata> GenerateDesktopCaption(Video video,Settings settings,CancellationToken cancellation,bool revise=false)
        {
            if(video==null||settings==null)throw new InvalidOperationException("Choose a video first.");
            if(string.IsNullOrWhiteSpace(settings.BrandVoice))throw new InvalidOperationException("Add the creator voice in Settings before asking ChatGPT.");
            if(!settings.DesktopChatEnabled)throw new InvalidOperationException("Enable ChatGPT desktop access in Settings for this workspace before using this action.");
            string request=JS.Serialize(new{schema=CreatorIntelligence.DesktopDraftRequestSchema,prompt=ExternalCatalog.ReplacePlaceholders(AppConfig.DraftPrompt,"auto","auto"),voice=settings.BrandVoice,videoPath=video.Path});
            try
            {
                var result=JS.Deserialize<Dictionary<string,string>>(await LocalApi.LoopbackJson("/api/codex-action/request-draft","POST",request));
                // The queued reply must carry a non-blank id and a workspace that matches
                // settings. The id is URL-encoded before it goes into the JSON status body.
                if(result==null||!CreatorIntelligence.WorkspaceMatchesAction(result.ContainsKey("workspaceId")?result["workspaceId"]:null,settings.WorkspaceId)||result.ContainsKey("id")==false||string.IsNullOrWhiteSpace(result["id"]))throw new InvalidOperationException("MM could not queue this ChatGPT request.");
                string id=HttpUtility.UrlEncode(result["id"]);
                for(int attempt=0;attempt<90&&!cancellation.IsCancellationRequested;attempt++)
                {
                    // When Application.Current is null, the poll uses an empty object, so that
                    // attempt finds nothing and waits.
                    string status=Application.Current==null?"{}":Post(App.Port,"/api/codex-action/status","{\"id\":\""+id+"\"}",null);
                    var response=JS.Deserialize<Dictionary<string,object>>(status);
                    if(response!=null&&response.ContainsKey("metadata"))
                    {
                        // When the reply also carries text, PreserveOriginalCaption gets it
                        // together with the draft before the draft is returned.
                        var drafted=CreatorIntelligence.MetadataFromRecord(video,response["metadata"] as Dictionary<string,object>);if(drafted!=null&&response.ContainsKey("text"))PreserveOriginalCaption(video,response["text"] as string,drafted);return drafted;
                    }
                    // An error starting with "Timed out" counts as still pending, so polling goes
                    // on.
                    if(response!=null&&response.ContainsKey("error")&&response["error"] is string error&&!error.StartsWith("Timed out",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException(error);
                    // 90 attempts at 2 seconds each allow about three minutes. The delay throws at
                    // once when cancellation is requested.
                    await Task.Delay(2000,cancellation);
                }
                // Leaving the loop, through cancellation or after all 90 attempts, throws
                // OperationCanceledException.
                throw new OperationCanceledException(cancellation);
            }
            catch(KeyNotFoundException failure)
            {
                // A KeyNotFoundException raised while reading the replies is rewrapped with a
                // user-facing message.
                throw new InvalidOperationException("Open Midnight once after updating, then ask ChatGPT again.",failure);
            }
        }

        /// <summary>
        /// Adds an optional thumbnail chooser to form and returns a getter for it. The getter
        /// yields null until an image is chosen, then the prepared local path and credential;
        /// Remove resets both to null.
        /// </summary>
        Func<YouTubeThumbnailImage> AddYouTubeThumbnailPicker(Window owner,Panel form)
        {
            string local=null;string credential=null;
            var preview=new Image{Height=58,MaxWidth=108,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,4,0,4),Visibility=WinVisibility.Collapsed};
            var filename=Text("YouTube can choose a thumbnail automatically.",AccountBodySize,Muted,false);
            var actions=new WrapPanel{VerticalAlignment=VerticalAlignment.Center};
            var remove=Button("Remove",delegate{local=null;credential=null;preview.Source=null;preview.Visibility=WinVisibility.Collapsed;filename.Text="YouTube can choose a thumbnail automatically.";},false,false);
            remove.Visibility=WinVisibility.Collapsed;
            actions.Children.Add(ProcessingButton("Choose image",async delegate{
                var pick=new Microsoft.Win32.OpenFileDialog{Title="Choose a thumbnail image",Filter="Images|"+AppConfig.ImageExtensions+"|All files|*.*",CheckFileExists=true};
                if(pick.ShowDialog(owner)!=true)return;
                // The chosen file is prepared into the data directory, and the preview loads from
                // the local path that is returned.
                var result=await YouTubeThumbnailClient.PrepareAsync(pick.FileName,Store.DataDirectory);
                local=result.LocalPath;credential=result.Credential;filename.Text=result.Filename+" ("+result.Detail+")";
                preview.Source=BitmapFrame.Create(new Uri(result.LocalPath));preview.Visibility=WinVisibility.Visible;remove.Visibility=WinVisibility.Visible;
            },false,false));actions.Children.Add(remove);
            var control=Stack(new UIElement[]{Text("Custom thumbnail (optional)",12,Ink,true),preview,actions,filename});
            control.Margin=new Thickness(0,6,0,8);form.Children.Add(control);
            return delegate{if(local==null)return null;return new YouTubeThumbnailImage(local,credential);};
        }

        /// <summary>
        /// Ignores null entries, entries without a link and entries from another workspace.
        /// Otherwise it stores the entry and the link view, then redraws the overlay.
        /// </summary>
        void ReviewPostReceipt(ActivityEntry entry,bool expanded)
        {
            if(entry==null||entry.PostUrl==null||entry.WorkspaceId!=Wid)return;
            reviewedReceipt=entry;
            showSavedPostLinks=expanded;
            DrawUploadOverlay();
        }

        void MountUploadOverlay(Grid main)
        {
            uploadOverlay=new Border{HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(8),Background=AppearancePreferences.Brush("Surface"),BorderBrush=AppearancePreferences.Brush("Border"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=new Thickness(12)};
            // Placed in row 1 with z-index 5 so it draws above lower-indexed children in that
            // cell, and drawn once right away.
            Grid.SetRow(uploadOverlay,1);Panel.SetZIndex(uploadOverlay,5);
            main.Children.Add(uploadOverlay);
            DrawUploadOverlay();
        }
    }
}
