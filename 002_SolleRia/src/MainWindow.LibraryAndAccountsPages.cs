/*
 * Builds the video library and account pages, switches between app views, and offers demo-only
 * hooks for UI checks. ShowPage checks a view name, stops supporter and analytics work, stores the
 * page and the calendar choices, then rebuilds the shell. Inbox lays out the toolbar, filters and
 * tile panel, and hands filling and badge loading to a LibraryScreenClosures object. Its delegates
 * are also stored on the window so other code can refresh the page. InboxVisible decides from
 * upload coverage whether a video belongs in a library view. Accounts shows either the browser
 * connection view or the API cards, chosen by the shared accountsBrowser flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SolleRia {
public partial class MainWindow : Window {
 /// <summary>
 /// Adds a temporary video with a fresh id and a path under the data directory. It awaits a source
 /// thumbnail save for that id, then removes the video. The result is the thumbnail path when one
 /// was generated, otherwise an empty string.
 /// </summary>
 public async Task<string> SaveThumbnailTest(string source){
  // Makes sure the ignored-folder list exists before the thumbnail save runs.
  if(state.Settings.IgnoredSourceFolders==null)state.Settings.IgnoredSourceFolders=new List<string>();
  Video video=new Video();
  video.Id=Guid.NewGuid().ToString("N");
  video.Name="Thumbnail regression";
  video.Path=System.IO.Path.Combine(Store.DataDirectory,"regression-video.mp4");
  state.Videos.Add(video);
  Video saved=await SaveSourceThumbnailForVideo(video.Id);
  state.Videos.Remove(video);
  return saved!=null&&saved.ThumbnailGenerated?saved.ThumbnailPath:"";
 }
 /// <summary>
 /// Any value other than YouTube, Instagram or Facebook maps to "TT", including unknown names and
 /// null.
 /// </summary>
 string ShortPlatform(string p){
  return p=="YouTube"?"YT":p=="Instagram"?"IG":p=="Facebook"?"FB":"TT";
 }
 // Remove every schedule and library item from the current visit.
 // This is intentionally unavailable outside unsaved demonstration mode.
 public void EmptyDemoForSmoke(){
  if(!demo)return;
  state.Videos.Clear();
  state.Posts.Clear();
  state.Activity.Clear();
  Render();
 }
 /// <summary>
 /// Demo only, and the file must exist. Every video is pointed at the same source and renamed in
 /// order. For three videos the names are "Source preview 01" to "03". The "00" format pads to two
 /// digits but does not cap them, so the hundredth video is "100". Titles are cleared so that only
 /// the fixture name is set.
 /// </summary>
 public void SetVisualFixture(string source){
  if(!demo)throw new InvalidOperationException("Visual fixtures are permitted only in unsaved demonstration mode.");
  if(!System.IO.File.Exists(source))throw new System.IO.FileNotFoundException("Visual fixture not found.");
  int number=0;
  foreach(Video video in state.Videos){
   video.Path=source;
   video.Name="Source preview "+(++number).ToString("00");
   video.Title=null;
  }
  Render();
 }
 /// <summary>
 /// The supporter and analytics stops run before the name is checked, so even a rejected name stops
 /// them. The billing page is rejected as unknown whenever BillingPageAvailable is false.
 /// </summary>
 public void ShowPage(string name){
  if(name!="Supporters")StopSupporters(true);
  StopAnalyticsDashboard();
  if((name==BillingPage&&!BillingPageAvailable)||!new[]{"Overview","Calendar","Master Calendar","Video inbox","Supporters","Analytics","Command Center","Settings","Accounts",BillingPage,"Activity"}.Contains(name))throw new ArgumentException("Unknown app view.");
  page=name;
  if(name=="Calendar"){
   bool remote;
   // The calendar mode is remembered per workspace. With no stored choice, it opens in remote mode
   // only when there are imported schedules, and the platform filter defaults to "All".
   calendarRemote=calendarViewChoices.TryGetValue(Wid,out remote)?remote:ImportedSchedules().Any();
   string platform;
   calendarPlatform=calendarPlatformChoices.TryGetValue(Wid,out platform)?platform:"All";
  }
  BuildShell();
 }
 void Inbox(){
  content.Children.Add(WorkspacePageHeader("Your video library","",null));
  // Each build bumps inboxReadRequest and gives the new number, the workspace and the current view
  // to the screen closures. Later loads then carry the values this build started with.
  string workspace=Wid;int readRequest=inboxReadRequest+=1;
  LibraryViewState libraryView=CurrentLibraryView;string badgeOwner=libraryBadgeOwner;
  var screen=new LibraryScreenClosures{owner=this,workspace=workspace,readRequest=readRequest,libraryView=libraryView,badgeOwner=badgeOwner};
  // The last successful badges are restored first. showPreviousBadges is set only when a stored
  // set was actually found.
  screen.restoreBadgeDisplay=screen.LoadLastSuccessfulBadges;
  screen.restoreBadgeDisplay();
  screen.showPreviousBadges=screen.lastSuccessfulBadges!=null;
  var toolbar=new Grid{Margin=new Thickness(0,0,0,18)};
  toolbar.ColumnDefinitions.Add(new ColumnDefinition());
  toolbar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  var actions=new WrapPanel();
  actions.Children.Add(Button("+ Import videos",Import,true));actions.Children.Add(Button(BatchScheduleLabel,AutomaticPublishingDialog,false));
  if(!string.IsNullOrWhiteSpace(state.Settings.Folder))actions.Children.Add(Button("Refresh folder",()=>ScanNewVideosAsync(true),false));
  actions.Children.Add(LibraryFolderOptions());
  actions.Children.Add(LibraryStudiosButton());SpaceToolbarButtons(actions);
  toolbar.Children.Add(actions);
  // The count label is kept on the screen object so filtering can update it after this build.
  var count=Text(Videos.Count()+" videos",13,Muted,false);count.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(count,1);toolbar.Children.Add(count);screen.total=count;
  if(page=="Master Calendar")CompactScheduleToolbar(toolbar);
  content.Children.Add(toolbar);
  var search=Input(libraryView.Query);screen.search=search;
  var searchField=LibrarySearchField(search);
  var filters=new Grid();
  filters.ColumnDefinitions.Add(new ColumnDefinition());
  filters.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(165)});
  filters.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(180)});
  searchField.Margin=new Thickness(0,0,12,0);
  filters.Children.Add(searchField);
  var status=new ComboBox{ItemsSource=new[]{"Needs upload","All videos","Scheduled / published","Needs review","Ready to plan","Local plans","Untitled videos","With badges","No badges","Most badges first","Fewest badges first"},SelectedItem=libraryView.View,Margin=new Thickness(0,0,12,8)};
  AutomationProperties.SetName(status,"Library view");status.ToolTip="Needs upload shows unfinished destinations. Choose All videos to see your full library.";
  Grid.SetColumn(status,1);filters.Children.Add(status);screen.statusFilter=status;
  var platform=new ComboBox{ItemsSource=new[]{"All platforms","YouTube","Instagram","Facebook","TikTok"},SelectedItem=libraryView.Platform,Margin=new Thickness(0,0,0,8)};
  AutomationProperties.SetName(platform,"Library platform");Grid.SetColumn(platform,2);filters.Children.Add(platform);screen.platformFilter=platform;
  content.Children.Add(filters);
  var path=Text(string.IsNullOrWhiteSpace(state.Settings.Folder)?"Choose a folder to watch for completed videos.":"Watching  "+state.Settings.Folder,AccountBodySize,Muted,false);path.TextTrimming=TextTrimming.CharacterEllipsis;path.TextWrapping=TextWrapping.NoWrap;path.ToolTip=state.Settings.Folder;path.Margin=new Thickness(0,0,0,23);content.Children.Add(path);
  // An empty library shows a placeholder and returns here. No tile panel, handlers or fill are set
  // up, and refreshVisibleInbox and refreshInboxBadges keep whatever they held before.
  if(!Videos.Any()){content.Children.Add(new Border{Padding=new Thickness(30),Background=Hex("#F0F4F8"),BorderBrush=Hex("#DDE5EF"),BorderThickness=new Thickness(1),Child=Stack(Text("Your library is empty",22,Ink,true),Text("Use Import videos or drop finished videos here.",14,Muted,false))});return;}
  var library=new WrapPanel();content.Children.Add(library);screen.library=library;visibleLibraryPanel=library;
  var pagination=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,4,0,0)};content.Children.Add(pagination);screen.pagination=pagination;
  screen.minimumColumn=LibraryMinimumColumn;
  // The chat's library preview plays the tiles of the page on screen, so each fill records them.
  screen.fill=delegate{screen.FillLibrary();visibleLibraryVideos=VisibleLibraryVideos(library);};
  // Handlers are attached only after the filters are built and given their initial selections, so
  // setting those selections does not trigger a fill.
  library.SizeChanged+=screen.OnLibrarySizeChanged;search.TextChanged+=screen.OnSearchChanged;status.SelectionChanged+=screen.OnStatusFilterChanged;
  // The platform filter is disabled while the view is "No badges", and the platform handler
  // re-evaluates it on later changes.
  platform.IsEnabled=libraryView.View!="No badges";
  platform.SelectionChanged+=screen.OnPlatformFilterChanged;
  // This note shows until coverage loading replaces it. It tells the user that local plans are not
  // counted as uploads.
  var pageStatus=Text("Checking actual upload records… Local plans do not count as uploads.",AccountBodySize,Muted,false);pageStatus.Margin=new Thickness(0,8,0,0);content.Children.Add(pageStatus);screen.statusNote=pageStatus;
  refreshVisibleInbox=screen.fill;
  // Tiles are filled once from local data before coverage is requested, so the library appears
  // before upload records arrive.
  screen.fill();
  screen.loadCoverage=screen.LoadCoverage;
  refreshInboxBadges=screen.loadCoverage;
  screen.loadCoverage();
 }
 /// <summary>
 /// Returns null when the map is null or has no entry for the id. InboxVisible treats null as a
 /// video needing review.
 /// </summary>
 static InboxVideoCoverage CoverageFor(Dictionary<string,InboxVideoCoverage> byId,string id){InboxVideoCoverage coverage;return byId!=null&&byId.TryGetValue(id,out coverage)?coverage:null;}
 static bool InboxVisible(Video video,InboxVideoCoverage coverage,string view,IEnumerable<string> selectedPlatforms,bool hasLocalPlan){
  List<string> required=(selectedPlatforms??new string[]{}).ToList();
  List<InboxPlatformCoverage> rows=coverage==null?new List<InboxPlatformCoverage>():coverage.Platforms.Where(p=>required.Contains(p.Platform)).ToList();
  // Finished needs at least one selected platform and a coverage row for each one, with every row
  // Scheduled or Published. For example, if YouTube and Instagram are selected and coverage holds
  // YouTube Scheduled and Instagram Published, with HideFromNewUploads set and no review flags,
  // the video counts as finished. If only the YouTube row exists, it is unfinished and needs
  // review.
  bool finished=!video.NeedsReview&&coverage!=null&&!coverage.NeedsReview&&coverage.HideFromNewUploads&&required.Count>0&&rows.Count==required.Count&&rows.All(p=>p.Status=="Scheduled"||p.Status=="Published");
  // An "Unknown" status on any selected platform, or a missing row, puts the video under Needs
  // review even when other rows are published.
  bool needsReview=video.NeedsReview||coverage==null||coverage.NeedsReview||rows.Count<required.Count||rows.Any(p=>p.Status=="Unknown");
  // The untitled test comes first. An "Untitled videos" view that fails it falls through every
  // later check and returns false. Badge views such as "With badges" also reach false here.
  if(view=="Untitled videos"&&OverviewPresentation.NeedsTitle(video,coverage))return true;
  if(view=="All videos")return true;
  if(view=="Scheduled / published"&&finished)return true;
  if(view=="Needs upload"&&!finished)return true;
  if(view=="Needs review"&&needsReview)return true;
  if(view=="Ready to plan"&&!video.NeedsReview&&!hasLocalPlan)return true;
  if(view=="Local plans")return hasLocalPlan;
  return false;
 }
 /// <summary>
 /// Re-renders only when the review call reports a change.
 /// </summary>
 void ApproveVideo(Video v){if(ReviewSourceVersion(v,this))Render();}
 void VideoDetails(Video v){
  var w=Dialog("Video details",650,650);
  var p=new StackPanel{Margin=new Thickness(20)};w.Content=new ScrollViewer{Content=p,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  p.Children.Add(Text("Video details",16,Ink,true));
  p.Children.Add(Text("Display title",12,Muted,false));
  var title=Input(v.Title??"");title.ToolTip="Give this video a readable title. The source filename will not change.";p.Children.Add(title);
  p.Children.Add(Text("Original source",13,Ink,true));
  var src=Text(v.Path??v.Name,12,Muted,false);src.Margin=new Thickness(0,8,0,20);p.Children.Add(src);
  // Length is shown in mebibytes with one decimal. For example, 5,242,880 bytes shows as "5.0 MB".
  p.Children.Add(Text("File size  "+(v.Length/1024.0/1024.0).ToString("0.0")+" MB",13,Muted,false));
  p.Children.Add(Text("Calendar entries  "+Posts.Count(x=>x.VideoId==v.Id),13,Muted,false));
  p.Children.Add(new Border{Height=23});
  var actions=new WrapPanel();
  // The title is trimmed. Saving a blank field stores an empty string, not null, and the source
  // file is untouched.
  actions.Children.Add(Button("Save title",delegate{v.Title=title.Text.Trim();Log("Updated display title. Source filename preserved.");w.Close();Render();},true));
  actions.Children.Add(Button("Open source video",()=>OpenFile(v.Path),false));
  // The details dialog is closed before the caption dialog opens, so two modal windows never
  // stack.
  actions.Children.Add(Button("Edit caption",()=>{w.Close();CaptionDialog(v);},false));
  p.Children.Add(actions);
  w.ShowDialog();
 }
 /// <summary>
 /// Setting the flag before ShowPage makes Accounts open on the connections view.
 /// </summary>
 void OpenAccountConnections(){
  accountsBrowser=true;
  ShowPage("Accounts");
 }
 internal static string AccountViewSubtitle(string view){
  return view=="Advanced API access"?"Review API access for your connected platforms.":"Connect your accounts to view schedules and available posting access.";
 }
 StackPanel AccountViewHeading(string view){
  return Stack(Text(view,25,Ink,true),Text(AccountViewSubtitle(view),13,Muted,false));
 }
 bool BillingPageAvailable{get{return !demo;}}
 void BillingCredits(){
  var heading=Text(BillingPage,25,Ink,true);heading.Margin=new Thickness(0,0,0,17);content.Children.Add(heading);
  content.Children.Add(DraftAccountPanel());
 }
 void Accounts(){
  // While setup is at step 1 and not paused, a continue button is shown. It moves setup to step 2
  // only if a creator platform is connected, but it saves and goes to Overview either way.
  if(state.Settings.SetupStep==1&&!state.Settings.SetupPaused){
   var setupContinue=Button("Continue workspace setup",delegate{
    if(connectedCreatorPlatforms.Any())state.Settings.SetupStep=2;
    Save();
    ShowPage("Overview");
   },true);
   setupContinue.HorizontalAlignment=HorizontalAlignment.Left;
   content.Children.Add(setupContinue);
  }
  string[] views=new[]{"Advanced API access","Account connections"};
  // Index 1 is "Account connections" and index 0 is "Advanced API access". Changing the selection
  // flips accountsBrowser and re-renders the page.
  int viewIndex=accountsBrowser?1:0;
  var headerRow=new DockPanel{Margin=new Thickness(0,0,0,17)};
  var mode=new ComboBox{Width=190,ItemsSource=views,SelectedIndex=viewIndex,VerticalAlignment=VerticalAlignment.Center};
  mode.SelectionChanged+=delegate{accountsBrowser=mode.SelectedIndex==1;Render();};
  AutomationProperties.SetName(mode,"Account view");
  DockPanel.SetDock(mode,Dock.Right);
  headerRow.Children.Add(mode);
  string viewName=views[viewIndex];
  headerRow.Children.Add(AccountViewHeading(viewName));
  content.Children.Add(headerRow);
  // The browser view replaces the API cards completely, so nothing below runs for it.
  if(accountsBrowser){BrowserAccounts();return;}
  // Public platform names are enough for the direct platform buttons. The
  // platform-reported identity is fetched separately and is not required for
  // those buttons to open correctly.
  ConnectedIdentity();
  // An identity failure must never be the only reason a connected account
  // disappears from this screen.
  if(!string.IsNullOrWhiteSpace(accountLoadError))content.Children.Add(Text(accountLoadError,12,Hex("#9D651B"),false));
  // Cards sit two per row and drop to one column once the grid is narrower than 660 pixels.
  var grid=new System.Windows.Controls.Primitives.UniformGrid{Columns=2};
  foreach(string p in OrderCreatorPlatforms(connectedCreatorPlatforms))grid.Children.Add(AdvancedPlatformCard(p));
  grid.SizeChanged+=delegate{grid.Columns=grid.ActualWidth<660?1:2;};content.Children.Add(grid);
  content.Children.Add(Text("Handoff exports include source paths, captions, disclosure reminders, and target dates.",12,Muted,false));
 }
 Border AdvancedPlatformCard(string platform){
  // Only YouTube fetches a reported identity. Other platforms count as connected just by being in
  // the connected platform list.
  var identity=platform=="YouTube"?ConnectedIdentity():null;bool connected=identity!=null||connectedCreatorPlatforms.Contains(platform);
  var p=new DockPanel();var h=new DockPanel();var logo=PlatformChip(platform,null);logo.Width=24;logo.Height=24;logo.Margin=new Thickness(0,0,10,0);DockPanel.SetDock(logo,Dock.Left);h.Children.Add(logo);h.Children.Add(Stack(Text(platform,18,Ink,true),Text(identity!=null?YouTubeAccessLabel():(connected?"API connected":"API not connected"),12,connected?Hex("#22B791"):Muted,false)));DockPanel.SetDock(h,Dock.Top);p.Children.Add(h);
  var actions=new WrapPanel{Margin=new Thickness(0,14,0,0)};
  if(identity!=null)actions.Children.Add(Button("Sync YouTube",()=>SyncYouTube(),true));
  if(identity!=null)actions.Children.Add(Button("View schedule",delegate{calendarRemote=true;ShowPage("Calendar");},false));
  // With an identity the card offers sync, schedule and disconnect. Without one it offers account
  // connections and a handoff export instead.
  if(identity!=null)actions.Children.Add(Button("Disconnect",DisconnectYouTube,false));else actions.Children.Add(Button("Account connections",OpenAccountConnections,true));
  if(identity==null)actions.Children.Add(Button("Export handoff",()=>Export(platform),false));
  DockPanel.SetDock(actions,Dock.Bottom);p.Children.Add(actions);
  // A hidden subscriber count shows "Hidden". A LastSyncUtc of DateTime.MinValue means no sync has
  // happened yet.
  var details=new StackPanel{Margin=new Thickness(0,12,0,0)};if(identity!=null){details.Children.Add(Text(identity.DisplayName,15,Ink,true));details.Children.Add(Text((identity.SubscriberCountHidden?"Hidden":Stat(identity.Subscribers,identity.SubscribersAvailable))+" subscribers  ·  "+Stat(identity.Views,identity.ViewsAvailable)+" channel views",12,Muted,false));details.Children.Add(Text(identity.LastSyncUtc==DateTime.MinValue?"Not synchronized yet":"Last sync "+identity.LastSyncUtc.ToLocalTime().ToString("g"),12,Muted,false));}int platformCount=Posts.Count(x=>x.Platform==platform);
  // For example, 0 entries reads "No local calendar entries", 1 reads "1 local calendar entry",
  // and 3 reads "3 local calendar entries".
  details.Children.Add(Text(platformCount==0?"No local calendar entries":platformCount+" local calendar "+(platformCount==1?"entry":"entries"),13,Muted,false));p.Children.Add(details);
  var tile=Card(p,new Thickness(18,16,18,14));tile.Margin=new Thickness(0,0,10,10);return tile;
 }
 string PlatformUrl(string p){
  if(!demo&&(p=="Facebook"||p=="Instagram")){
   // UI search-engine redirects can choose an unrelated Page. Fetch metadata
   // through the MMM backend and send the browser to platform-owned assets.
   MetaReadIdentity ids=MetaIdentity();
   // The page id must be 1 to 40 digits. The anchors \A and \z reject any extra text, including a
   // trailing newline, before the id is added to the URL.
   if(ids!=null&&p=="Facebook"&&Regex.IsMatch(ids.PageId??"","\\A[0-9]{1,40}\\z"))return"https://business.facebook.com/latest/home?asset_id="+ids.PageId;
   // The username must be 1 to 30 letters, digits, underscores or dots. If it fails, the code
   // falls back to the generic Instagram address below.
   if(ids!=null&&p=="Instagram"&&Regex.IsMatch(ids.InstagramUsername??"","\\A[A-Za-z0-9_.]{1,30}\\z"))return"https://www.instagram.com/"+ids.InstagramUsername+"/";
  }
  // Any platform name not matched here, including unknown ones, opens TikTok Studio.
  return p=="YouTube"?"https://studio.youtube.com/":(p=="Instagram"?"https://www.instagram.com/":(p=="Facebook"?"https://business.facebook.com/":"https://www.tiktok.com/tiktokstudio/"));
 }
 /// <summary>
 /// Created once on first use and then reused. Browser profiles are stored in the data directory
 /// under "browser-profiles".
 /// </summary>
 BrowserWorkerClient BrowserClient(){if(browserWorker==null)browserWorker=new BrowserWorkerClient(AppDomain.CurrentDomain.BaseDirectory,System.IO.Path.Combine(Store.DataDirectory,"browser-profiles"));return browserWorker;}
 /// <summary>
 /// Throws outside demo mode. Otherwise it opens Accounts on the connections view, the same way
 /// OpenAccountConnections does.
 /// </summary>
 public void BrowserAccountsForSmoke(){if(!demo)throw new InvalidOperationException("Only unsaved UI checks may select the browser fixture view.");accountsBrowser=true;ShowPage("Accounts");}
}}
