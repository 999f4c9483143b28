/*
 * Builds the video library page and keeps its tile grid in step with the view, platform, search,
 * page and badge state. Inbox adds the header, toolbar, filters and folder line, then defines
 * fill, which sizes columns, filters the videos, syncs badges, sorts and creates the retained
 * tiles, rewrites the contents of each visible tile and rebuilds pagination. fill runs once at
 * build time and again on resize, search, view or platform change. It is also published as
 * refreshVisibleInbox, and the coverage load is started afterwards. A per-build read number,
 * compared with the shared inboxReadRequest counter, lets later coverage and badge work recognise
 * a page that has since been rebuilt.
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
 void Inbox(){
  content.Children.Add(WorkspacePageHeader("Your video library","",null));
  // Every build increments the shared counter; readRequest keeps this build's number, and a later
  // handler can compare it with the live counter to spot a page that has been rebuilt.
  string workspace=Wid;int readRequest=inboxReadRequest+=1;
  InboxVideoCoverage coverage=null;LibraryViewState libraryView=CurrentLibraryView;int? badgeIndex=null;List<BadgeMatch> lastSuccessfulBadges=null;string badgeOwner=libraryBadgeOwner;
  // Pulls coverage and the badge index for this view, platform, workspace and badge owner from the
  // coordinator into the locals that fill reads.
  Action restoreBadgeDisplay=delegate{
   VideoBadgeDisplayState badgeState=LibraryBadgeStateCoordinator.Current(demo,inboxReadRequest,readRequest,libraryView.View,libraryView.Platform,state,workspace,badgeOwner,lastSuccessfulBadges==null?(List<BadgeMatch>)null:VideoBadgeState.Current(lastSuccessfulBadges));
   coverage=badgeState.Coverage;badgeIndex=badgeState.Index;
  };
  restoreBadgeDisplay();
  bool showPreviousBadges=lastSuccessfulBadges!=null;
  var toolbar=new Grid{Margin=new Thickness(0,0,0,18)};
  toolbar.ColumnDefinitions.Add(new ColumnDefinition());
  toolbar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
  var actions=new WrapPanel();
  actions.Children.Add(Button("+ Import videos",Import,true));actions.Children.Add(Button(BatchScheduleLabel,AutomaticPublishingDialog,false));
  if(!string.IsNullOrWhiteSpace(state.Settings.Folder))actions.Children.Add(Button("Refresh folder",Scan,false));
  actions.Children.Add(LibraryFolderOptions());
  actions.Children.Add(LibraryStudiosButton());SpaceToolbarButtons(actions);
  toolbar.Children.Add(actions);
  // The count shows the size of the whole library, not the filtered set.
  var count=Text(Videos.Count()+" videos",13,Muted,false);count.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(count,1);toolbar.Children.Add(count);
  if(page=="Master Calendar")CompactScheduleToolbar(toolbar);
  content.Children.Add(toolbar);
  var search=Input(libraryView.Query);
  var searchField=LibrarySearchField(search);
  var filters=new Grid();
  filters.ColumnDefinitions.Add(new ColumnDefinition());
  filters.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(165)});
  filters.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(180)});
  searchField.Margin=new Thickness(0,0,12,0);
  filters.Children.Add(searchField);
  var status=new ComboBox{ItemsSource=new[]{"Needs upload","All videos","Scheduled / published","Needs review","Ready to plan","Local plans","Untitled videos","With badges","No badges","Most badges first","Fewest badges first"},SelectedItem=libraryView.View,Margin=new Thickness(0,0,12,8)};
  AutomationProperties.SetName(status,"Library view");status.ToolTip="Needs upload shows unfinished destinations. Choose All videos to see your full library.";
  Grid.SetColumn(status,1);filters.Children.Add(status);
  var platform=new ComboBox{ItemsSource=new[]{"All platforms","YouTube","Instagram","Facebook","TikTok"},SelectedItem=libraryView.Platform,Margin=new Thickness(0,0,0,8)};
  AutomationProperties.SetName(platform,"Library platform");Grid.SetColumn(platform,2);filters.Children.Add(platform);
  ConfigureLibraryFilters(toolbar,actions,count,filters,searchField,status,platform);
  content.Children.Add(filters);
  var path=Text(string.IsNullOrWhiteSpace(state.Settings.Folder)?"Choose a folder to watch for completed videos.":"Watching  "+state.Settings.Folder,AccountBodySize,Muted,false);path.TextTrimming=TextTrimming.CharacterEllipsis;path.TextWrapping=TextWrapping.NoWrap;path.ToolTip=state.Settings.Folder;path.Margin=new Thickness(0,0,0,23);content.Children.Add(path);
  // An empty library stops here, so no grid, pagination, status line or coverage load is created.
  if(!Videos.Any()){content.Children.Add(new Border{Padding=new Thickness(30),Background=Hex("#F0F4F8"),BorderBrush=Hex("#DDE5EF"),BorderThickness=new Thickness(1),Child=Stack(Text("Your library is empty",22,Ink,true),Text("Use Import videos or drop finished videos here.",14,Muted,false))});return;}
  var library=new WrapPanel();content.Children.Add(library);
  var pagination=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,4,0,0)};content.Children.Add(pagination);
  double? minimumColumn=LibraryMinimumColumnWidth(Videos.First());
  // previousPageSize is 0 until the first fill finishes; fill is declared first so the pagination
  // buttons inside it can call it again.
  int previousPageSize=0;Action fill=null;
  fill=delegate{
   // Uses the laid-out width once the panel has one, otherwise the window content width less 72,
   // and never less than 560.
   double available=Math.Max(560,library.ActualWidth>0?library.ActualWidth:ContentWidth()-72);
   // Columns fit with an 18 px gutter; for example, with 1000 px available and a 220 px minimum,
   // floor(1018/238) gives 4 columns. minimumColumn must hold a value, since .Value on an empty
   // nullable throws.
   int columns=Math.Max(1,(int)Math.Floor((available+18)/(minimumColumn.Value+18)));
   // Continuing the example, floor((1000 - 3*18)/4) gives 236 px per tile.
   double tile=Math.Floor((available-((columns-1)*18))/columns);
   var filtered=Videos.ToList();
   string searchText=search.Text;
   var libraryFilters=new LibraryFilterState(libraryView.View,libraryView.Platform,searchText);
   if(!demo){
    // Looks through the tiles already built for a badge whose text tooltip mentions Needs upload.
    bool hasNeedsUpload=library.Children.OfType<StackPanel>().ToList().Any(tile2=>tile2.Children.OfType<Border>().Any(badge=>badge.ToolTip is string badgeToolTip&&badgeToolTip.Contains("Needs upload")));
    // Before coverage arrives, the reconciler decides from the Needs upload flag alone; afterwards
    // it decides from a key built from campaign data, the count of needs-upload posts and the
    // sorted platform:status pairs. Either way, a true answer calls Render.
    if(coverage==null&&LibraryTileReconciler.ShouldRefreshDisplayKey(hasNeedsUpload))Render();else if(coverage!=null&&LibraryTileReconciler.ShouldRefreshDisplayKey(VideoBadgeState.Current(coverage.IncludedInActiveCampaign,coverage.ActiveCampaignName,coverage.ActiveCampaignTarget,state.Settings.NewPostsNeedUpload!=null?state.Settings.NewPostsNeedUpload.Count:0,coverage.Platforms.Select(row=>row.Platform+":"+row.Status).OrderBy(p=>p))))Render();
   }
   // Applies view, platform and search, looking up coverage and the posts for each video as it
   // goes.
   filtered=LibraryFilterPipeline.Apply(filtered,libraryFilters,v=>CoverageFor(state.InboxCoverage,v.Id),v=>state.Posts.Where(p=>p.VideoId==v.Id));
   if(badgeIndex.HasValue){
    var visibleIds=new HashSet<string>(filtered.Select(v=>v.Id));
    var aligned=VideoBadgeState.Current(badgeIndex.Value,showPreviousBadges);
    // A badge is any Border in a tile whose tooltip is a string, read here as a video id; badges
    // for videos that are filtered out are collapsed and given a 24 px margin.
    library.Children.OfType<StackPanel>().ToList().ForEach(tile2=>tile2.Children.OfType<Border>().Where(b=>b.ToolTip is string).ToList().ForEach(badge=>{
     string id=badge.ToolTip as string;
     int? badgeCount=VideoBadgeState.CountFor(aligned,id);
     bool shown=visibleIds.Contains(id);
     badge.Visibility=shown&&VideoBadgeState.IsVisible(badgeCount)?Visibility.Visible:Visibility.Collapsed;
     badge.Margin=shown?VideoBadgeState.MarginFor(badgeCount):new Thickness(24);
     var text=badge.Child as TextBlock;if(text!=null&&badgeCount.HasValue)text.Text=Badges.Text(badgeCount.Value);
    }));
   }
   int size=InboxPage.PageSize;
   int totalPages=Math.Max(1,(int)Math.Ceiling(filtered.Count/(double)size));
   // An out-of-range page, for example after the filter shrinks the list, goes back to the first
   // page.
   if(state.Settings.InboxPage<0||state.Settings.InboxPage>=totalPages)state.Settings.InboxPage=0;
   // Rescales the page so the same items stay in view when the page size changes: page 3 at 20 per
   // page starts at item 60, and 60/24 puts it on page 2 at 24 per page. With an unchanged size
   // the page stays as it is.
   if(previousPageSize>0)state.Settings.InboxPage=(state.Settings.InboxPage*previousPageSize)/size;
   previousPageSize=size;
   var order=new Dictionary<string,int>();var rank=0;foreach(var original in state.Videos)order[original.Id]=rank++;
   // Insertion sort of the existing tiles into the order of state.Videos; a tile whose Tag is
   // missing or unknown ranks as int.MaxValue and sinks to the end. Every child is cast to
   // StackPanel.
   for(int i=1;i<library.Children.Count;i++){int j=i;var current=library.Children[i];int currentOrder=order.TryGetValue(((StackPanel)current).Tag as string??"",out var found)?found:int.MaxValue;while(j>0&&(order.TryGetValue(((StackPanel)library.Children[j-1]).Tag as string??"",out found)?found:int.MaxValue)>currentOrder){library.Children[j]=library.Children[j-1];j--;}library.Children[j]=current;}
   var visible=filtered.Skip(state.Settings.InboxPage*size).Take(size).ToList();
   if(!demo){
    // Tiles are kept between fills, so only page items that have no tile yet are built; tiles from
    // other pages stay in the panel.
    var loaded=new HashSet<string>(library.Children.OfType<StackPanel>().Select(p=>(string)p.Tag));
    var pageItems=visible;
    foreach(Video v in pageItems.Where(item=>!loaded.Contains(item.Id))){
     var details=state.InboxCoverage!=null&&state.InboxCoverage.TryGetValue(v.Id,out var c)?c:null;
     // New tiles are marked as checking while coverage has not yet loaded.
     bool checking=coverage==null;
     library.Children.Add((UIElement)LibraryTile(v,tile,details,checking));
    }
   }
   foreach(Video v in visible){
    // First needs a tile for every visible video and throws if one is missing.
    var tile2=library.Children.OfType<StackPanel>().First(p=>(string)p.Tag==v.Id);
    tile2.Width=tile;
    tile2.Visibility=Visibility.Visible;
    BadgeService.Instance.Sync(tile2,v);
    var details=state.InboxCoverage!=null&&state.InboxCoverage.TryGetValue(v.Id,out var c)?c:null;
    var needsUpload=details==null?"":string.Join(", ",details.Platforms.Where(p=>p.Status=="Needs upload").Select(p=>p.Platform));
    var presentation=VideoTilePresenter.Present(v.Id,new[]{v.Title??"",v.Name??"",v.Path??""},v.NeedsReview,details!=null,details!=null&&details.NeedsReview,details==null?(IEnumerable<InboxPlatformPresentation>)null:details.Platforms.Select(p=>new InboxPlatformPresentation(p.Platform,p.SegmentId,p.Status)),needsUpload);
    tile2.ToolTip=presentation.Tooltip;
    AutomationProperties.SetName(tile2,presentation.AutomationName);
    // The casts depend on the tile's visual tree: a Border first, holding a DockPanel header whose
    // last child is the WrapPanel for the right-hand chip; a cast throws if that shape differs.
    var header=(DockPanel)((Border)VisualTreeHelper.GetChild(tile2,0)).Child;
    var right=(WrapPanel)header.Children[header.Children.Count-1];right.Children.Clear();
    var labels=(TextBlock)VisualTreeHelper.GetChild(((Border)VisualTreeHelper.GetChild(tile2,0)),1);
    labels.Inlines.Clear();labels.Inlines.Add(new Run(presentation.DisplayTitle){FontWeight=FontWeights.SemiBold,Foreground=Ink});
    labels.Inlines.Add(new Run(presentation.Review?" ⚠":""){Foreground=Hex("#D98B02")});
    // The footer's StackPanel holds the file name text, the records text and the platform chip
    // panel, at indexes 0, 1 and 2.
    var footer=(Border)VisualTreeHelper.GetChild(tile2,1);var content=(StackPanel)footer.Child;
    ((TextBlock)content.Children[0]).Text=v.Missing?"File missing":v.Name;
    ((TextBlock)content.Children[1]).Text="Records "+presentation.CoverageText;
    var chips=(WrapPanel)content.Children[2];chips.Children.Clear();
    foreach(var chip in presentation.Chips){
     var border=PlatformChip(chip.Platform,null);border.ToolTip=chip.Tooltip;
     AutomationProperties.SetName(border,chip.Tooltip);
     chips.Children.Add(border);
    }
    // An empty needs-upload platform is passed to PlatformChip as null.
    var needsUploadChip=PlatformChip(presentation.NeedsUploadPlatform==""?null:presentation.NeedsUploadPlatform,null);needsUploadChip.ToolTip=presentation.NeedsUploadTooltip;
    AutomationProperties.SetName(needsUploadChip,presentation.NeedsUploadTooltip);
    right.Children.Add(needsUploadChip);
   }
   // Pagination is rebuilt on every fill; each button checks its bound before changing the page
   // and calling fill again.
   pagination.Children.Clear();
   if(totalPages>1){
    pagination.Children.Add(Button("Previous",delegate{if(state.Settings.InboxPage>0){state.Settings.InboxPage--;fill();}},false));
    pagination.Children.Add(Text("Page "+(state.Settings.InboxPage+1)+" of "+totalPages+" · "+filtered.Count+" videos",AccountBodySize,Muted,false));
    pagination.Children.Add(Button("Next",delegate{if(state.Settings.InboxPage<totalPages-1){state.Settings.InboxPage++;fill();}},false));
   }
  };
  library.SizeChanged+=delegate{fill();};search.TextChanged+=delegate{fill();};status.SelectionChanged+=delegate{fill();};
  // Set once at build time: the platform filter is disabled for the No badges view.
  platform.IsEnabled=libraryView.View!="No badges";
  Action loadCoverage=null;
  platform.SelectionChanged+=delegate{fill();};
  var pageStatus=Text("Checking actual upload records… Local plans do not count as uploads.",AccountBodySize,Muted,false);pageStatus.Margin=new Thickness(0,8,0,0);content.Children.Add(pageStatus);
  refreshVisibleInbox=fill;
  fill();
  // The initial coverage load and the later badge refresh both pass this build's read number and
  // the live counter to HandleInboxCoverage.
  loadCoverage=delegate{HandleInboxCoverage(demo,readRequest,inboxReadRequest,workspace);};
  refreshInboxBadges=delegate{HandleInboxCoverage(demo,readRequest,inboxReadRequest,workspace);};
  loadCoverage();
 }
 /// <summary>
 /// Kept as a thin wrapper so callers elsewhere can build a single tile.
 /// </summary>
 UIElement LibraryTile(Video v,double width,InboxVideoCoverage coverage=null,bool checking=false){
  return CreateRetainedLibraryTile(v,width,coverage,checking);
 }
}}
