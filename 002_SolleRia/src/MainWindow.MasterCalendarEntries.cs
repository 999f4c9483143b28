/*
 * Builds the master calendar's entries across creator workspaces and draws parts of them.
 * MasterEntries gathers platform schedule items, local planned posts and held releases for the
 * visible week or month. It then links YouTube rows and lets GroupMasterDisplayCards merge rows
 * that share one library video into one display group, and finally filters by platform. MasterKey
 * and MasterLocal give each entry an identity string and a local time, and CreatorAvatar draws
 * initials or a photo. Two demo-only routines seed fixture rows into demoMasterViews, which
 * MasterEntries reads in demo mode, and capture the platform selector popup as a PNG.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SolleRia
{
public partial class MainWindow : Window {
  /// <summary>
  /// The window is half-open, [from, to). In week view an entry at exactly week+7 days falls
  /// outside. In month view, to is the day after the last shown day, so that whole day is included.
  /// </summary>
  List<MasterEntry>MasterEntries(out List<string>issues) {
    DateTime from=(calendarMonthView?MonthDays(VisibleMonth).First():week).Date,to=calendarMonthView?MonthDays(VisibleMonth).Last().Date.AddDays(1):from.AddDays(7);
    var tz=TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId);issues=new List<string>();var result=new List<MasterEntry>();
    // masterCreator holds either the literal "All creators" or one workspace Id, so the selection
    // is all workspaces or at most one.
    var selected=state.Workspaces.Where(w=>masterCreator=="All creators"||w.Id==masterCreator).ToList();
    var views=demo?demoMasterViews:WorkspaceScheduleReader.ReadMany(selected.Select(w=>w.Id),state.Settings.TimeZoneId);
    // Outside demo mode, blank or placeholder "Creator" names and missing avatars are filled on
    // the view objects themselves, so the later loops reuse the filled values.
    if(!demo){foreach(var profile in views){var workspace=selected.First(w=>w.Id==profile.WorkspaceId);
      if(string.IsNullOrWhiteSpace(profile.CreatorName)||profile.CreatorName=="Creator")profile.CreatorName=CalendarWorkspaceName(workspace);
      if(string.IsNullOrWhiteSpace(profile.AvatarUrl))profile.AvatarUrl=CreatorPhotoCache.StudioPhoto(workspace.Id)??EmbeddedPlannerCache.CreatorPhoto(workspace.Id,EmbeddedPlannerCache.SignedInRows(workspace.Id));}}
    if(masterScope!="Local plans")foreach(var view in views){var workspace=selected.First(w=>w.Id==view.WorkspaceId);
      var creator=string.IsNullOrWhiteSpace(view.CreatorName)||view.CreatorName=="Creator"?workspace.Name:view.CreatorName;
      issues.AddRange(view.Issues.Select(x=>creator+": "+x));
      var aliases=CalendarDuplicateObservations.FromCache(view.WorkspaceId,view.Items);
      var earlier=CalendarEarlierObservations.FromCache(view.WorkspaceId,view.Items);
      // Rows from another workspace, hidden rows, rows the duplicate cache marks as aliases, and
      // cancelled or deleted rows are dropped before any date test.
      foreach(var item in view.Items.Where(x=>x.WorkspaceId==view.WorkspaceId&&!x.HiddenFromCalendar&&!aliases.Contains(x)&&x.Status!="Cancelled"&&x.Status!="Deleted")) {
        // Only published items are tested against the window. A published item with neither a
        // scheduled UTC nor a cached studio day is dropped, and every other status passes whatever
        // its date.
        if(item.Status=="Published"){var day0=StudioCalendarCache.Day(item.Provenance,item.ObservedDateText);if(!item.ScheduledUtc.HasValue&&!day0.HasValue)continue;
          var day=item.ScheduledUtc.HasValue?TimeZoneInfo.ConvertTimeFromUtc(item.ScheduledUtc.Value,tz):day0.Value;if(day<from||day>=to)continue;}
        // If the source-group lookup throws, key stays null and the item's ReceiptGroup is used as
        // its group instead.
        string key=null;try{key=CalendarRemoteIdentity.SourceGroup(item.Platform,item.RemoteId,item.Permalink,linkId=>NativeMediaGroups.Lookup(view.WorkspaceId,item.Platform,item.AccountId,linkId,item.ObservationKey));}catch{}
        string why;earlier.TryGetValue(item,out why);result.Add(new MasterEntry{DisplayCopyFileName=item.DisplayCopyFileName,StudioOriginalFileName=item.StudioOriginalFileName,StudioCoverUrl=item.StudioCoverUrl,PlannerCoverUrl=item.PlannerCoverUrl,EarlierReason=why,DateText=item.ObservedDateText,StudioClock=item.StudioClock,WorkspaceId=view.WorkspaceId,CreatorName=creator,AvatarUrl=view.AvatarUrl,Platform=item.Platform,AccountId=item.AccountId,RemoteId=item.RemoteId,Permalink=item.Permalink,ObservationKey=item.ObservationKey,Title=item.Title,Status=item.Status,Group=key??item.ReceiptGroup,Provenance=item.Provenance,Utc=item.ScheduledUtc,YouTube=item.YouTubeRemotePost,Partial=item.Partial,Verified=item.Verified,ObservedUtc=item.ObservedUtc});
      }}
    if(masterScope!="Platform schedules")foreach(var workspace in selected){
      // Local posts are not tested against the window here. A post whose video is missing gets the
      // title "Missing source video" and no group.
      foreach(var post in state.Posts.Where(x=>x.WorkspaceId==workspace.Id&&x.Status!="Published"&&x.Status!="Cancelled"&&x.Status!="Deleted")){var source=state.Videos.FirstOrDefault(v=>v.WorkspaceId==workspace.Id&&v.Id==post.VideoId);DateTime utc;
        // An unparsable local time records one issue for the workspace and skips only that post.
        try{utc=Engine.ToUtc(post.LocalTime,post.TimeZoneId);}catch{issues.Add(workspace.Name+": a local plan has an invalid time.");continue;}
        result.Add(new MasterEntry{WorkspaceId=workspace.Id,CreatorName=views.Any(v=>v.WorkspaceId==workspace.Id&&!string.IsNullOrWhiteSpace(v.CreatorName)&&v.CreatorName!="Creator")?views.First(v=>v.WorkspaceId==workspace.Id).CreatorName:workspace.Name,AvatarUrl=views.Where(v=>v.WorkspaceId==workspace.Id).Select(v=>v.AvatarUrl).FirstOrDefault(),Platform=post.Platform,RemoteId=post.Id,Title=source==null?"Missing source video":string.IsNullOrWhiteSpace(source.Title)?source.Name:source.Title,Status=post.Status,Group=source==null?null:"local:"+source.Id,Provenance="Local preparation",Utc=utc,Local=true,LocalVideo=source});
      }}
    // A local plan's source video can change later, so match held releases on the exact UTC
    // schedule/destination identity, never on the mutable local video Id alone.
    if(masterScope!="Platform schedules")foreach(var release in CommandDeliveries.Where(r=>selected.Any(w=>w.Id==r.WorkspaceId))){var entry=HeldReleaseEntry(release);if(entry==null)continue;
        var localTime=TimeZoneInfo.ConvertTimeFromUtc(entry.Utc.Value,tz);if(localTime<from||localTime>=to)continue;
        // A held release is skipped when a local plan already covers the same workspace, platform,
        // video Id, source hash and UTC time, so it is not shown twice.
        if(result.Any(r=>r.Local&&r.WorkspaceId==entry.WorkspaceId&&r.Platform==entry.Platform&&r.LocalVideo!=null&&r.LocalVideo.Id==release.VideoId&&r.LocalVideo.Hash==release.SourceHash&&r.Utc==entry.Utc))continue;
        var profile=views.FirstOrDefault(v=>v.WorkspaceId==entry.WorkspaceId);entry.CreatorName=profile==null?selected.First(w=>w.Id==entry.WorkspaceId).Name:profile.CreatorName;entry.AvatarUrl=profile==null?null:profile.AvatarUrl;result.Add(entry);}
    // Grouping runs before the platform filter, so groups are built from rows on every platform.
    ApplyCalendarYouTubeLinks(result);GroupMasterDisplayCards(result,state.Videos);
    return result.Where(x=>masterPlatform=="All platforms"||x.Platform==masterPlatform).ToList();}
  /// <summary>
  /// Within each workspace and UTC slot, remote rows that resolve to the same single library video
  /// share one group. For example, a TikTok row and an Instagram row at 12:00 whose file name
  /// matches only video 5, and which have no group yet, both get "display-video:5".
  /// </summary>
  static void GroupMasterDisplayCards(List<MasterEntry> entries,IEnumerable<Video> videos){
    foreach(var slot in entries.Where(x=>!x.Local&&x.Utc.HasValue&&x.EarlierReason==null).GroupBy(x=>new{x.WorkspaceId,x.Utc})) {
      // Candidate sources match only the first row's two file names, so later rows can pair only
      // through a name the first row also uses.
      var sources=videos.Where(s=>!s.RemovedFromLibrary&&s.WorkspaceId==slot.Key.WorkspaceId&&(s.Name==slot.First().DisplayCopyFileName||s.Name==slot.First().StudioOriginalFileName)).ToList();
      foreach(var sameSource in slot.Select(x=>new{Row=x,Sources=sources.Where(s=>s.Name==x.DisplayCopyFileName||s.Name==x.StudioOriginalFileName).ToList()}).Where(x=>x.Sources.Count==1).GroupBy(x=>x.Sources[0].Id)){
        var matched=sameSource.ToList();
        // Published non-YouTube rows tied to exactly one library video get that video as
        // LocalVideo, even when the group below is not applied.
        foreach(var bounded in matched.Where(x=>x.Row.Status=="Published"&&x.Row.YouTube==null&&!x.Sources[0].RemovedFromLibrary))bounded.Row.LocalVideo=bounded.Sources[0];
        var rows=matched.Select(x=>x.Row).ToList();var exactGroups=rows.Select(x=>x.Group).Where(g=>g!=null).Distinct().ToList();
        // A merge needs at least two rows, at most one existing non-null group, and a different
        // platform on each row. Two Instagram rows at the same slot stay apart.
        bool sameDestination=rows.Count>=2&&exactGroups.Count<=1&&rows.Select(x=>x.Platform).Distinct().Count()==rows.Count;
        if(!sameDestination)continue;
        string key=exactGroups.FirstOrDefault()??"display-video:"+sameSource.Key;
        // If another platform already owns that exact containment, leave this exact completion separate.
        if(!slot.Any(x=>!rows.Contains(x)&&x.Group==key))foreach(var row in rows)row.Group=key;}}}
  static string MasterKey(MasterEntry item){
    // Serialising the parts as a JSON array keeps fields apart even when a value contains
    // separators. The time part is UTC ticks when scheduled, otherwise the cached day text,
    // otherwise "unplaced".
    return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new[]{item.WorkspaceId,item.Local?"local":"remote",item.Group??"single:"+item.Platform+":"+item.AccountId+":"+item.RemoteId+":"+item.ObservationKey,
      item.Utc.HasValue?item.Utc.Value.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture):StudioCalendarCache.Day(item.Provenance,item.DateText).HasValue?item.DateText:"unplaced"});}
  /// <summary>
  /// Unscheduled entries with no cached day return default(DateTime), that is DateTime.MinValue.
  /// </summary>
  DateTime MasterLocal(MasterEntry item){return item.Utc.HasValue?TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(item.Utc.Value,DateTimeKind.Utc),TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId)):StudioCalendarCache.Day(item.Provenance,item.DateText).GetValueOrDefault();}
  Border CreatorAvatar(string name,string url,double size,string workspace=null) {
    // Initials come from the first letters of at most two words, for example "ana lopez" gives
    // "AL". A null name gives "C".
    var letters=string.Join("",(name??"Creator").Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries).Take(2).Select(x=>x.Substring(0,1))).ToUpperInvariant();
    var avatar=new Border{Width=size,Height=size,CornerRadius=new CornerRadius(size/2),Background=Hex("#E6EDDA"),Child=Text(letters,AccountBodySize,Ink,true),Clip=new EllipseGeometry(new Point(size/2,size/2),size/2,size/2)};
    ((FrameworkElement)avatar.Child).HorizontalAlignment=HorizontalAlignment.Center;((FrameworkElement)avatar.Child).VerticalAlignment=VerticalAlignment.Center;
    // A photo replaces the initials only outside demo mode and only for an absolute https URL.
    // Otherwise the initials stay.
    Uri imageUri; if(!demo&&Uri.TryCreate(url,UriKind.Absolute,out imageUri)&&imageUri.Scheme=="https") {
      if(workspace!=null)LoadCreatorPhoto(avatar,workspace,imageUri);else try{
    // If the image cannot be created, the exception is swallowed and the initials remain.
    avatar.Child=new Image{Source=new BitmapImage(imageUri),Stretch=Stretch.UniformToFill};}
    catch{}
    }
    return avatar;}
  public void MasterGridForSmoke(){if(!demo)throw new InvalidOperationException("Use demo-only master fixtures.");
    // The fixtures use the week that starts on tomorrow's date, and masterFocused is set for the
    // grid.
    var now=LocalNow();var test=now.Date;var thisWeek=StartOfWeek(test.AddDays(1));week=thisWeek;masterFocused=true;
    var fixtureView=new WorkspaceScheduleView{WorkspaceId=Wid,CreatorName="Example creator",TimeZoneId=state.Settings.TimeZoneId,Items=new List<WorkspaceScheduleItem>(),Issues=new List<string>()};
    // Four items are created at 07:00, 12:00, 12:00 and 19:00, alternating TikTok and Instagram.
    // Items 2 (Instagram) and 3 (TikTok) share the 12:00 slot on different platforms.
    int fixture=0;foreach(var hour in new[]{7,12,12,19}){fixture++;fixtureView.Items.Add(new WorkspaceScheduleItem{WorkspaceId=Wid,Platform=fixture%2==0?"Instagram":"TikTok",AccountId="fixture-account",RemoteId="fixture-"+fixture,Title="Example scheduled video "+fixture,Status="Scheduled",ScheduledUtc=Engine.ToUtc(thisWeek.AddHours(hour).ToString("yyyy-MM-dd HH:mm"),state.Settings.TimeZoneId),ObservedUtc=DateTime.UtcNow,Partial=true,Provenance="Explicit UI fixture"});}
    // Clearing first replaces any earlier fixtures instead of adding to them.
    demoMasterViews.Clear();demoMasterViews.Add(fixtureView);}
  public void SmokePlatformSelector(){ if(!demo)throw new InvalidOperationException("Selector rendering is demo-only.");
    // Open the actual control's popup and capture it back-to-back.
    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,(Action)delegate{var box=LogicalItems(content).OfType<ComboBox>().FirstOrDefault(b=>b.Items.OfType<string>().Contains("All platforms"));
      if(box==null)throw new InvalidOperationException("No platform selector in this view.");box.IsDropDownOpen=true;
      // A second idle deferral lets the dropdown open and lay out before its template popup is
      // read.
      Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,(Action)delegate{var popup=box.Template.FindName("PART_Popup",box) as Popup;var child=popup==null?null:popup.Child as FrameworkElement;if(child==null||!popup.IsOpen)throw new InvalidOperationException("Actual selector popup did not open.");
      // The popup child is rendered at 96 dpi, with its size rounded up to whole pixels.
      child.UpdateLayout();var image=new RenderTargetBitmap((int)Math.Ceiling(child.ActualWidth),(int)Math.Ceiling(child.ActualHeight),96,96,PixelFormats.Pbgra32);image.Render(child);
      var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(image));
      // The PNG goes to the application base directory and is named after the window's width and
      // height. The dropdown and then the window are closed afterwards.
      using(var output=File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"app-platform-dropdown-"+(int)Width+"x"+(int)Height+".png")))encoder.Save(output);
      box.IsDropDownOpen=false;Close();});});
  }
}
}
