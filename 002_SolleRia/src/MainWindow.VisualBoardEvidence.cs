/*
 * Builds calendar board cards from imported schedule evidence by grouping rows that share a
 * source, media group or identity, a displayed time and an original UTC. Each card then gets a
 * preview, proof lines and the link, TikTok-queue and move actions that apply to it. Other methods
 * lay out schedule dialogs, list saved plans for review, and turn publishing failure text into one
 * follow-up action. Helpers keep one Studio confirmation file per workspace and platform under a
 * hashed profile folder. Its first line holds the check text, and an optional second line holds a
 * Facebook asset id or YouTube channel id, which later lookups read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
namespace SolleRia {
public partial class MainWindow:Window{
 /// <summary>
 /// Appends one card to cards for each group key it builds. RefreshBoardEvidence runs before
 /// boardEvidenceRows is filtered. A dictionary keyed by the card string keeps each group's rows,
 /// its source and its displayed local time.
 /// </summary>
 void MergeVisualBoardEvidence(List<VisualBoardCard> cards,DateTime start,DateTime end){
  RefreshBoardEvidence();
  var remoteLinks=new RemoteSourceLinkRepository(Path.Combine(Store.DataDirectory,"remote-source-links"));
  Dictionary<string,List<ImportedSchedule>> groups=new Dictionary<string,List<ImportedSchedule>>();
  Dictionary<string,Video> sources=new Dictionary<string,Video>();
  Dictionary<string,DateTime> displayedTimes=new Dictionary<string,DateTime>();
  // Only rows with an exact identity are placed. A moved remote is shown at its
  // requested target time rather than at its pre-move observation.
  foreach(var row in boardEvidenceRows.Where(x=>(x.Utc.HasValue||StudioCalendarCache.Day(x.Provenance,x.DateText).HasValue)&&x.EarlierReason==null)){
   // A row with neither an Id nor an ObservationKey has no identity to group or match against, so
   // it is skipped.
   if(string.IsNullOrWhiteSpace(row.Id)&&string.IsNullOrWhiteSpace(row.ObservationKey))continue;
   // A move request applies only while the row's UTC still equals the request's BeforeUtc. After
   // the platform reports the new time, the request stops matching.
   var request=boardMoves.FirstOrDefault(m=>m.Workspace==Wid&&m.Identity==ImportedIdentity(row)&&m.BeforeUtc==row.Utc);
   // The target UTC is converted with the workspace's configured time zone. Rows without a request
   // use ImportedLocal.
   DateTime local=request!=null&&request.TargetUtc.HasValue?TimeZoneInfo.ConvertTimeFromUtc(request.TargetUtc.Value,TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(Wid).TimeZoneId)):ImportedLocal(row);
   // The range is half-open. A row at exactly end belongs to the next range, and a row at exactly
   // start is kept.
   if(local<start||local>=end)continue;
   // The media group is chosen in order: the demo map first, then an app-job source hash key, then
   // a board-link lookup when an account id exists. ReceiptGroup is the last fallback.
   string media=null;if(demo)demoMediaGroups.TryGetValue(ImportedIdentity(row),out media);
   else if(row.Provenance=="app-job"&&row.ObservationKey!=null&&row.ObservationKey.StartsWith("source-sha256:",StringComparison.Ordinal))media=row.ObservationKey;
   else if(boardLinks!=null&&!string.IsNullOrWhiteSpace(row.AccountId))media=boardLinks.LookupCalendarItem(Wid,row.Platform,row.AccountId,row.Id,row.ObservationKey,row.Url);
   if(media==null)media=row.ReceiptGroup;
   // A linked remote is the most exact platform-to-source relationship. Its
   // saved source hash remains the handoff for an upload that has not been linked yet.
   var source=demo?null:LinkedCalendarYouTubeSource(remoteLinks,state,Wid,row.Platform,row.AccountId,row.Id,row.Provenance);
   // Substring(14) strips the 14-character "source-sha256:" prefix, leaving the hash compared with
   // library videos. Videos needing review are never chosen.
   if(source==null&&media!=null&&media.StartsWith("source-sha256:",StringComparison.Ordinal))source=Videos.FirstOrDefault(v=>!v.NeedsReview&&v.Hash==media.Substring(14));
   // Example key: "video:42|<local ticks>|<UTC ticks>". A null Utc contributes 0. Because the
   // original UTC is part of the key, copies with the same target time but different pre-move
   // times stay on separate cards.
   string card=(source!=null?"video:"+source.Id:media!=null?"group:"+media:"single:"+ImportedIdentity(row))+"|"+local.Ticks+"|"+(row.Utc.GetValueOrDefault().Ticks).ToString();
   // The source and time of a group's first row are the ones kept for the card.
   if(!groups.ContainsKey(card)){groups[card]=new List<ImportedSchedule>();sources[card]=source;displayedTimes[card]=local;}
   groups[card].Add(row);
  }
  // The card uses a record that carries YouTube data, if any, as its representative; otherwise it
  // uses the first record.
  foreach(var record in groups){var records=record.Value;var first=records.FirstOrDefault(x=>x.YouTube!=null)??records[0];Video source=sources[record.Key];DateTime local=displayedTimes[record.Key];
   // Posted holds only when every record is Published and also verified, a published planner card,
   // or from the studio calendar.
   var item=new VisualBoardCard{Posted=records.All(r=>r.Status=="Published"&&(r.Verified||IsPublishedPlannerCard(r)||r.Provenance=="studio-calendar")),Local=local,Source=source,Title=source==null?first.Title:DisplayTitle(source)};
   // A poster is searched for only when the card is posted and has no source. No record may carry
   // a studio original or display-copy file name.
   if(source==null&&item.Posted&&
      !records.Any(r=>!string.IsNullOrWhiteSpace(r.StudioOriginalFileName)||!string.IsNullOrWhiteSpace(r.DisplayCopyFileName))&&
      !string.IsNullOrWhiteSpace(first.Title)){
    // Use a library video as the poster only when exactly one existing source
    // matches the caption; multiple matches do not become a guessed poster.
      string caption=first.Title.Trim();
      // Take(2) is enough to tell one match from several. A match means an equal title, a caption
      // starting with the title followed by a line break, or a published-copy match. The file must
      // also exist.
      var matches=Videos.Where(v=>!v.NeedsReview&&!string.IsNullOrWhiteSpace(v.Title)&&
       (caption.Equals(v.Title.Trim(),StringComparison.OrdinalIgnoreCase)||
        caption.StartsWith(v.Title.Trim()+"\n",StringComparison.OrdinalIgnoreCase)||
        caption.StartsWith(v.Title.Trim()+"\r",StringComparison.OrdinalIgnoreCase)||
        OverviewBadgeReport.MatchesPublishedCopy(
         OverviewBadgeReport.Normalize(caption),"",
         OverviewBadgeReport.Normalize(v.Title),
         OverviewBadgeReport.CaptionOpening(v.Caption)))&&
       File.Exists(v.Path)).Take(2).ToList();
      if(matches.Count==1)item.PosterSource=matches[0];
   }
   // The workspace is captured so later actions can compare it with the current Wid.
   string workspaceId=Wid;
   item.Preview=h=>CalendarTilePreview(
     PreviewRows(workspaceId,records),h,source??item.PosterSource);
   // Every copy and its saved proof stay accessible in details.
   item.Destinations.AddRange(records);
   cards.Add(item);foreach(var r in records){
    if(!item.Platforms.Contains(r.Platform))item.Platforms.Add(r.Platform);
    if(EvidenceBadge(r).Confirmed&&!item.ConfirmedPlatforms.Contains(r.Platform))item.ConfirmedPlatforms.Add(r.Platform);
    // When a row's own local time equals the card time, the proof says it was checked on the
    // platform. Otherwise it shows the bare status if verified within the last day, or prefixes
    // "Last observed". Rows at another time show a pending move from their time to the card time.
    string proof=ImportedLocal(r)==local?(r.Provenance=="native-display-verified"?"Time checked on platform":
     (r.Verified&&r.ObservedUtc>=DateTime.UtcNow.AddDays(-1)?r.Status:"Last observed · "+r.Status)):
     "Move pending · "+ImportedLocal(r).ToString("ddd MMM d, h:mm tt")+" → "+local.ToString("ddd MMM d, h:mm tt")+" "+FriendlyZone();
    item.PlatformProof.Add(r.Platform+" · "+proof);}
   item.Details=()=>GroupDestinationsDialog(records);
   // A single unlinked non-YouTube card may be linked to a library source by hand.
   if(source==null&&records.Count==1&&first.Platform!="YouTube"&&!string.IsNullOrWhiteSpace(first.AccountId))
    item.LinkSource=()=>LinkNativeSource(first.Platform,first.AccountId,first.Id,first.ObservationKey);
   // A scheduled TikTok card opens that account's Studio queue and then reads it again.
   var tikTok=records.FirstOrDefault(r=>r.Platform=="TikTok"&&r.Status=="Scheduled"&&!string.IsNullOrWhiteSpace(r.AccountId));
   // The action does nothing in demo mode, while busy, or after the workspace changed. The
   // schedule is re-read only if the queue opened and the workspace is still the same.
   if(tikTok!=null)item.ManageTikTok=()=>{if(demo||Wid!=workspaceId||busy)return;
     try{if(OpenWorkspaceTikTokQueue(workspaceId,tikTok.AccountId)&&Wid==workspaceId)ReadStudioSchedule("TikTok");}
     catch(Exception ex){BoardNotice("Could not open TikTok Studio. "+ex.Message);}};
   // Only cards whose copies are all still scheduled in the future can be dragged.
   if(records.All(r=>r.Utc.HasValue&&r.Utc.Value>DateTime.UtcNow&&(r.Status=="Scheduled"||r.Status=="App scheduled")))
    item.MoveRemote=t=>StageVisualRemoteMove(records,t);}}
  /// <summary>
  /// The height is capped at the current height or the work area minus 24, whichever is smaller,
  /// before the window sizes to content. Row 0 scrolls only vertically, so the body wraps to the
  /// width, and row 1 holds the right-aligned buttons.
  /// </summary>
  internal static void ArrangeScheduleDialog(Window window,UIElement body,params Button[] buttons){
   var themed=window as ThemedDialog;if(themed!=null)themed.ShowHeaderBrand=true;
   window.MaxHeight=Math.Min(window.Height,SystemParameters.WorkArea.Height-24);window.Height=double.NaN;window.SizeToContent=SizeToContent.Height;
   var layout=new Grid{Margin=new Thickness(20,16,20,18)};
   layout.RowDefinitions.Add(new RowDefinition());layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
   layout.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
   var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};
   foreach(var button in buttons){button.Margin=new Thickness(6,4,0,0);actions.Children.Add(button);}
   Grid.SetRow(actions,1);layout.Children.Add(actions);
   window.Content=layout;
  }
  /// <summary>
  /// Returns without a dialog when the workspace is no longer current or no plans belong to it.
  /// Plans whose video has left the library are skipped.
  /// </summary>
  void ReviewVisualScheduleSaves(string workspace,IEnumerable<ScheduledPost> addedOrMovedRows){
   // List each saved plan whose video is still in the library so its platform can be reviewed.
   var retained=addedOrMovedRows.Where(p=>p.WorkspaceId==workspace).ToList();
   if(workspace!=Wid||retained.Count==0)return;
   var dialog=CreateThemedDialog("Saved plans",590,Math.Min(590,ActualHeight-40));
   var body=new StackPanel();body.Children.Add(Text("Your calendar is saved in Midnight",17,Ink,true));body.Children.Add(Text("Choose a platform to check its schedule and finish posting there. You can return from the video's calendar card.",12,Muted,false));
   foreach(var saved in retained){var scheduled=saved;
    var currentVideo=Videos.FirstOrDefault(v=>v.Id==scheduled.VideoId);
    if(currentVideo!=null){var row=new DockPanel{Margin=new Thickness(0,9,0,0)};
     // The dialog closes before the destination review opens, using the plan's displayed local
     // time.
     var openPlatform=Button("Review "+scheduled.Platform,()=>{dialog.Close();ReviewVisualScheduleDestination(workspace,scheduled.VideoId,scheduled.Platform,DisplayLocal(scheduled));},false,false);
     DockPanel.SetDock(openPlatform,Dock.Right);row.Children.Add(openPlatform);
     row.Children.Add(Stack(Text(DisplayTitle(currentVideo),13,Ink,true),Text(DisplayLocal(scheduled).ToString("ddd, MMM d · h:mm tt")+" · "+FriendlyZone(),AccountBodySize,Muted,false)));
     body.Children.Add(row);}}
   ArrangeScheduleDialog(dialog,body,UiIcons.DialogAction("Done",dialog.Close,false));dialog.ShowDialog();
  }
  /// <summary>
  /// The local time is formatted to the minute with the invariant culture, so seconds are dropped
  /// before Engine.ToUtc applies the zone.
  /// </summary>
  static DateTime VisualTargetUtc(DateTime local,string zone){return Engine.ToUtc(local.ToString("yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture),zone);}
  /// <summary>
  /// Matching is a case-insensitive substring test. Null text is treated as empty.
  /// </summary>
  static bool ContainsAny(string text,params string[] phrases){return phrases.Any(phrase=>(text??"").IndexOf(phrase,StringComparison.OrdinalIgnoreCase)>=0);}
  /// <summary>
  /// Branches are tested in order and the first match wins. For example, a reason containing both
  /// "refresh" and "permission" offers Refresh now.
  /// </summary>
  void PublishingAttention(Window owner,string platform,string title,string reason){
   CaptureReportContext("Publishing",platform,reason);
   string workspace=Wid;var form=UiNotice.ActiveDialogOwner(owner);
   // A reason saying a saved entry exists and the calendar was refreshed gets only an OK notice
   // with no action.
   if(ContainsAny(reason,"already has a saved")&&ContainsAny(reason,"calendar has been refreshed")){UiNotice.Show(form,reason,title,MessageBoxButton.OK);return;}
   string label;Action action;
   if(ContainsAny(reason,"releases saved on this PC","job records cannot be read","job records could not be read")&&(platform=="TikTok"||platform=="Instagram")){
    label="View saved jobs";action=()=>{if(platform=="TikTok")ShowTikTokJobs();else ShowInstagramJobs();};}
   else if(ContainsAny(reason,"An existing upload has an unknown release time or status. Check it in Studio before scheduling another video.")){
    label="View video library";action=()=>{if(form!=null&&form!=this)form.Close();ShowPage("Video inbox");};}
   else if(ContainsAny(reason,"refresh","schedule evidence","capacity check","queue is incomplete","stale")){
    label="Refresh now";action=RefreshBoardSchedules;}
   else if(ContainsAny(reason,"permission","connect","access denied","sign in","sign-in","authorize","grant expired")){
    label=form!=this?"Close form & open Accounts":"Open Accounts";action=()=>{if(form!=null&&form!=this)form.Close();ShowPage("Accounts");};}
   else if(ContainsAny(reason,"source file","file no longer","file was moved","file is missing")){
    label=form!=this?"Close form & open library":"Open library";action=()=>{if(form!=null&&form!=this)form.Close();ShowPage("Video inbox");};}
   else if(ContainsAny(reason,"saved entry","already has","existing upload","outcome","processing","already references","unconfirmed","already scheduled","verify","before retrying")){
    label="Open "+platform+" Studio";action=()=>OpenLibraryStudio(workspace,platform,null,false);}
   else{
    // An unmatched reason shown over another dialog gets a notice with "Back to review" and no
    // action.
    if(form!=null&&form!=this){UiNotice.Show(form,reason,title,MessageBoxButton.OK,MessageBoxImage.None,"Back to review");return;}
    label="Open "+platform+" Studio";action=()=>OpenLibraryStudio(workspace,platform,null,false);}
   // The action runs only on Yes, and only if the workspace did not change while the notice was
   // open.
   if(UiNotice.Show(form,reason,title,MessageBoxButton.YesNo,MessageBoxImage.None,label)==MessageBoxResult.Yes&&workspace==Wid)action();
  }
  /// <summary>
  /// The JSON round trip returns new objects built from state, with a 16,777,216-character length
  /// limit.
  /// </summary>
  AppState VisualStateSnapshot(){var serializer=new JavaScriptSerializer{MaxJsonLength=16777216};return serializer.Deserialize<AppState>(serializer.Serialize(state));}
  /// <summary>
  /// The move counts only for TikTok when the record is Complete and creation was dispatched. The
  /// replacement id must be non-blank and differ from the old remote id.
  /// </summary>
  internal static bool VerifiedTikTokCalendarMove(NativeScheduleReplacementRecord record){
   return record!=null&&record.Request!=null&&record.Request.Platform=="TikTok"&&record.Phase=="Complete"&&record.CreationDispatched&&!string.IsNullOrWhiteSpace(record.ReplacementRemoteId)&&record.ReplacementRemoteId!=record.Request.OldRemoteId;
  }
  /// <summary>
  /// The folder name is the 64 uppercase hex characters of the SHA-256 of the workspace's UTF-8
  /// bytes, so its length never depends on the workspace id.
  /// </summary>
  internal static string StudioProfileFolder(string workspace,string platform){
   using(var sha=SHA256.Create()){string folder=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(workspace))).Replace("-","");
    return Path.Combine(Store.DataDirectory,"embedded-studio",folder,platform);}
  }
  static string StudioConfirmationFile(string workspace,string platform){return WorkspaceFilePath.ForIO(Path.Combine(StudioProfileFolder(workspace,platform),"mm-session-check.txt"));}
  /// <summary>
  /// Returns the first line. A missing file, an empty file, or an IO or access error gives null.
  /// </summary>
  internal static string StudioConfirmation(string workspace,string platform){
   string file=StudioConfirmationFile(workspace,platform);
   try{return File.Exists(file)?File.ReadLines(file).FirstOrDefault():null;}
   catch(IOException){return null;}catch(UnauthorizedAccessException){return null;}
  }
  /// <summary>
  /// The second line is accepted only if it is 10 to 30 digits.
  /// </summary>
  internal static string StudioConfirmedFacebookPage(string workspace){
   string file=StudioConfirmationFile(workspace,"Facebook");
   try{string page=File.Exists(file)?File.ReadLines(file).Skip(1).FirstOrDefault():null;return Regex.IsMatch(page??"","^[0-9]{10,30}$")?page:null;}
   catch(IOException){return null;}catch(UnauthorizedAccessException){return null;}
  }
  /// <summary>
  /// The text is the current-culture short date and time with details appended directly. A Facebook
  /// asset id or YouTube channel id may follow on a second line.
  /// </summary>
  static void SaveStudioConfirmation(string workspace,string platform,string details,string source){
   string text="Checked "+DateTime.Now.ToString("g")+details;
   Uri uri;
   // The asset id is taken only from an https business.facebook.com URL whose asset_id query value
   // has 10 to 30 digits.
   if(platform=="Facebook"&&Uri.TryCreate(source,UriKind.Absolute,out uri)&&uri.Scheme=="https"&&uri.Host=="business.facebook.com"){
    var asset=Regex.Match(uri.Query,"(?:^\\?|&)asset_id=([0-9]{10,30})(?:&|$)");
    if(asset.Success)text=text+Environment.NewLine+asset.Groups[1].Value;}
   if(platform=="YouTube"&&YouTubeStudioOwner(source)!=null)text=text+Environment.NewLine+YouTubeStudioOwner(source);
   string file=StudioConfirmationFile(workspace,platform);
   // The temp file is written in the same directory, then replaces the file, keeping a .bak copy,
   // or is moved into place. The finally block removes any leftover temp file.
   string temp=WorkspaceFilePath.ForIO(Path.Combine(Path.GetDirectoryName(file),Guid.NewGuid().ToString("N")+".tmp"));
   try{File.WriteAllText(temp,text);if(File.Exists(file))File.Replace(temp,file,file+".bak",true);else File.Move(temp,file);}
   finally{if(File.Exists(temp))File.Delete(temp);}
  }
  /// <summary>
  /// Returns the channel id only for https studio.youtube.com on the default port with a path
  /// starting /channel/ and "UC" plus 22 word or hyphen characters.
  /// </summary>
  static string YouTubeStudioOwner(string source){
   Uri uri;
   if(!Uri.TryCreate(source,UriKind.Absolute,out uri)||uri.Scheme!="https"||uri.Host!="studio.youtube.com"||!uri.IsDefaultPort)return null;
   var channel=Regex.Match(uri.AbsolutePath,"^/channel/(UC[\\w-]{22})(?:/|$)");
   if(!channel.Success)return null;
   return channel.Groups[1].Value;
  }
  /// <summary>
  /// A connected account's channel id takes precedence over the confirmation file's second line.
  /// </summary>
  internal static string BoundYouTubeChannel(string workspace){
   var identity=AccountConnections.GetIdentity(workspace,"YouTube");
   if(identity!=null&&!string.IsNullOrEmpty(identity.ChannelId))return identity.ChannelId;
   string file=StudioConfirmationFile(workspace,"YouTube");
   try{string channel=File.Exists(file)?File.ReadLines(file).Skip(1).FirstOrDefault():null;return Regex.IsMatch(channel??"","^UC[\\w-]{22}$")?channel:null;}
   catch(IOException){return null;}catch(UnauthorizedAccessException){return null;}
  }
  /// <summary>
  /// Both buttons dock left and do nothing until CoreWebView2 is initialized.
  /// </summary>
  void AddChannelSwitcher(DockPanel bar,WebView2 view){
   var switchChannel=Button("Switch channel",()=>{if(view.CoreWebView2!=null)view.CoreWebView2.Navigate("https://www.youtube.com/channel_switcher");},false,false);
   var continueStudio=Button("Continue to Studio",()=>{if(view.CoreWebView2!=null)view.CoreWebView2.Navigate("https://studio.youtube.com/");},false,false);
   foreach(var button in new[]{switchChannel,continueStudio}){DockPanel.SetDock(button,Dock.Left);bar.Children.Add(button);}
  }
  /// <summary>
  /// Only the confirmation file is deleted; a .bak file left by SaveStudioConfirmation stays.
  /// </summary>
  internal static void ClearStudioConfirmation(string workspace,string platform){
   string file=StudioConfirmationFile(workspace,platform);
   if(File.Exists(file))File.Delete(file);
  }
 }
}
