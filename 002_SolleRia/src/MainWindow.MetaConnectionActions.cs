/*
 * Partial window code for the workspace's account connections: it checks the Meta service,
 * connects and disconnects Meta and Instagram, lets the user pick a Meta Page, and shows the
 * cached read-only Meta posts. It also builds the YouTube and TikTok account cards and checks the
 * values that come back from browser readers. Connect and disconnect actions guard on demo mode
 * and on the open workspace (Wid), cancel pendingMetaRead before changing a grant, and call
 * BuildShell afterwards so the cards reflect the new state. The picker and the data viewer are
 * modal dialogs built in code and shown with ShowDialog. The static helpers at the end validate
 * links, page IDs, and timestamps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
namespace SolleRia
{
public partial class MainWindow:Window{
/// <summary>
/// Validation runs inside the try, so a bad config shows in the status text rather than escaping
/// this async void method. The client gets a "meta-connections" folder under the data directory and
/// a URL callback that always returns false. A true result paints the status Teal and names
/// config.GraphVersion; false paints it Amber; any exception paints it Rose with
/// UserFacingMessage's plain text.
/// </summary>
async void CheckMetaService(MetaBrokerConfig config,TextBlock status){try{MetaConnectionClient.ValidateConfiguration(config);var available=await new MetaConnectionClient(config,Path.Combine(Store.DataDirectory,"meta-connections"),new MetaBrokerHttpTransport(),url=>false).CheckServiceAsync(System.Threading.CancellationToken.None);status.Text=available?"GalveVo UK app service is ready for "+config.GraphVersion+" traffic.":"MM reached the Akamai edge, but GalveVo UK did not complete MM public TLS.";status.Foreground=AppearancePreferences.Brush(available?"Teal":"Amber");}catch(Exception ex){status.Text=UserFacingMessage.PlainText(ex);status.Foreground=AppearancePreferences.Brush("Rose");}}
/// <summary>
/// The pending Meta read is cancelled before the Instagram link is dropped, so it cannot land after
/// the disconnect. The identity read after disconnecting is kept through RetainIndependentSnapshot
/// with true, where DisconnectMeta passes false. Any failure is shown in a notice and the shell is
/// not rebuilt.
/// </summary>
void DisconnectStandaloneInstagram(){try{pendingMetaRead.Cancel();var client=MetaClient();client.DisconnectInstagram(Wid);MetaConnectionSettings.RetainIndependentSnapshot(Wid,client.GetIdentity(Wid),true);BuildShell();Notify("Direct Instagram connection removed.");}catch(Exception ex){UiNotice.Show(this,ex.Message,"Instagram connection");}}
/// <summary>
/// Instagram sign-in for a saved workspace runs through ConnectInstagramAction, which lists the
/// account's profiles and verifies the chosen one.
/// </summary>
void ConnectInstagram(){if(demo){Notify("Demonstration mode does not use a live Instagram connection.");return;}if(!state.Workspaces.Any(w=>w.Id==Wid)){UiNotice.Show(this,"Open a saved workspace before connecting Instagram.","Instagram connection");return;}ConnectInstagramAction();}
/// <summary>
/// Meta consent for a saved workspace runs through ConnectMetaAction; the connection service makes
/// the PKCE verifier and state for each attempt, and the Page is chosen afterwards.
/// </summary>
void ConnectMeta(){if(demo){Notify("Demonstration mode does not start a live connection.");return;}if(!state.Workspaces.Any(w=>w.Id==Wid)){UiNotice.Show(this,"Open a saved workspace before connecting Meta.","Meta connection");return;}ConnectMetaAction();}
/// <summary>
/// The authorized Pages are read again before the picker opens, so the list reflects current
/// grants; SelectMetaPage handles the "facebook" and "id:" choices.
/// </summary>
void ChooseMetaPage(){if(demo){Notify("Demonstration mode does not use a live Meta Page grant.");return;}ReadAuthorizedPagesAction();}
/// <summary>
/// Accepts 1 to 40 decimal digits with no leading zero; null is treated as empty and fails. For
/// example "123" passes, while "0123", "12a", and "" fail.
/// </summary>
static bool ValidMetaPageId(string value){return System.Text.RegularExpressions.Regex.IsMatch(value??"","^[1-9][0-9]{0,39}$");}
/// <summary>
/// Returns null when the dialog is closed or cancelled, "facebook" to go back to Facebook, "id:"
/// plus typed digits from the manual entry, or the chosen grant's PageId taken from the item's Tag.
/// The height is 425 with no Pages, otherwise 415 plus 76 per Page, capped at 560: one Page gives
/// 491, and two Pages would give 567 but are capped. With no Pages the list is hidden, "Verify
/// selected Page" is never added, and the Facebook button becomes the primary action. Both verify
/// buttons stay disabled until there is a selection or a valid ID, kept in step by the TextChanged
/// and SelectionChanged handlers.
/// </summary>
string MetaPagePicker(MetaReadCollection<MetaPageGrant>pages){string selected=null;var items=pages.Items??new List<MetaPageGrant>();var w=Dialog("Choose your Meta Page",700,items.Count==0?425:Math.Min(560,415+items.Count*76));var root=new Grid{Margin=new Thickness(20)};root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});w.Content=root;var guidance=items.Count==0
? "Facebook has not shared a Page with MM yet. Open Facebook and choose the Page you manage. If Facebook offers your previous settings, choose Edit settings."
: pages.Complete?"Select your Facebook Page below.":"Facebook shared some of your Pages. Select yours below or choose a different Page on Facebook.";var top=Stack(Text(items.Count==0?"Choose your Page on Facebook":"Which Page do you want to connect?",16,Ink,true),Text(guidance,13,Muted,false));if(!string.IsNullOrWhiteSpace(pages.UnavailableReason))top.Children.Add(Text(pages.UnavailableReason,12,Hex("#9D651B"),false));root.Children.Add(top);var list=new ListBox{Margin=new Thickness(0,16,0,14),BorderBrush=Hex("#DDE4ED"),BorderThickness=new Thickness(1)};foreach(var p in items){var label=Stack(Text(p.Name,15,Ink,true),Text("Page "+p.PageId+(string.IsNullOrWhiteSpace(p.InstagramId)?" · No professional Instagram linked":" · Professional Instagram linked"),12,Muted,false));list.Items.Add(new ListBoxItem{Content=label,Tag=p.PageId,Padding=new Thickness(12),HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch});}if(items.Count==0)list.Visibility=System.Windows.Visibility.Collapsed;Grid.SetRow(list,1);root.Children.Add(list);var footer=new StackPanel();var help=Stack(Text("1. Open your business or creator Page on Facebook.\n2. Choose About, then Page transparency. Open See all if needed.\n3. Copy the number beside Page ID. Paste it below and choose Verify Page ID.",12,Muted,false));var pageIdInput=Input("");pageIdInput.ToolTip="Numeric Facebook Page ID; not a password, URL, or access token";help.Children.Add(pageIdInput);var pageIdConfirm=Button("Verify Page ID",()=>{var typed=pageIdInput.Text.Trim();if(!ValidMetaPageId(typed))throw new ArgumentException("Enter the numeric Page ID of a Page you manage.");selected="id:"+typed;w.Close();},true);pageIdConfirm.IsEnabled=false;pageIdConfirm.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;pageIdInput.TextChanged+=(_,__)=>pageIdConfirm.IsEnabled=ValidMetaPageId(pageIdInput.Text.Trim());help.Children.Add(pageIdConfirm);var advanced=new Expander{Header="Page missing? Find your Page number",Content=help,IsExpanded=false,Margin=new Thickness(0,0,0,15)};footer.Children.Add(advanced);var actions=new WrapPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Right};actions.Children.Add(Button("Cancel",w.Close,false));var ok=Button("Verify selected Page",()=>{var item=list.SelectedItem as ListBoxItem;if(item==null)return;selected=Convert.ToString(item.Tag);w.Close();},true);ok.IsEnabled=false;list.SelectionChanged+=(_,__)=>ok.IsEnabled=list.SelectedItem!=null;actions.Children.Add(Button(items.Count==0?"Choose Page on Facebook":"Choose a different Page on Facebook",()=>{selected="facebook";w.Close();},items.Count==0));if(items.Count>0)actions.Children.Add(ok);footer.Children.Add(actions);Grid.SetRow(footer,2);root.Children.Add(footer);w.ShowDialog();return selected;}
/// <summary>
/// Only an explicit Yes in the confirmation continues. The pending read is cancelled before the
/// grant and cache are removed. The identity is then kept with the false flag, unlike the
/// Instagram-only path, and the shell is rebuilt.
/// </summary>
void DisconnectMeta(){if(demo){UiNotice.Show(this,"Live account changes are disabled in demonstration mode.","Demonstration mode");return;}if(UiNotice.Show(this,"Disconnect Meta from this workspace? This removes its saved grant and read cache. It does not delete posts or revoke Meta’s app permissions; those can be removed in your Meta account settings.","Disconnect Meta",MessageBoxButton.YesNo,MessageBoxImage.None,"Disconnect Meta")!=MessageBoxResult.Yes)return;pendingMetaRead.Cancel();var client=MetaClient();client.Disconnect(Wid);MetaConnectionSettings.RetainIndependentSnapshot(Wid,client.GetIdentity(Wid),false);BuildShell();Notify("Meta disconnected from this workspace. Platform content is unchanged.");}
static bool SafeMetaLink(string url,string platform){Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u)||u.Scheme!=Uri.UriSchemeHttps||!u.IsDefaultPort||u.UserInfo!=""){return false;}return platform=="Instagram"?u.Host=="instagram.com"||u.Host.EndsWith(".instagram.com",StringComparison.OrdinalIgnoreCase):u.Host=="facebook.com"||u.Host.EndsWith(".facebook.com",StringComparison.OrdinalIgnoreCase)||u.Host=="fb.watch";}
/// <summary>
/// The stored value is stamped as UTC whatever its Kind, then converted to the time zone saved in
/// settings. The result has FriendlyZone's label appended; a missing value reads "Unavailable".
/// </summary>
string MetaTime(DateTime?value){if(!value.HasValue)return"Unavailable";return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(value.Value,DateTimeKind.Utc),TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId)).ToString("yyyy-MM-dd HH:mm:ss")+" · "+FriendlyZone();}
/// <summary>
/// Combo index 0, 1, and 2 map to Facebook scheduled, Facebook published, and Instagram published,
/// and the Instagram platform preselects index 2. The render action runs on every selection change
/// and sets the height to the smallest of 600, max(420, window height − 40), and 320 + 70 × max(1,
/// item count). For example, 0 items gives 390 and 3 items gives 530. A title is the first
/// non-blank line of the caption, or of a platform-and-ID fallback, cut to 117 characters plus "…"
/// when longer than 120. "Open post" appears only for links that pass SafeMetaLink.
/// </summary>
void ShowMetaData(string platform){var snapshot=MetaSnapshot();if(snapshot==null){UiNotice.Show(this,"Sync Meta first to read supported data for the currently verified Page.","No matching Meta read cache");return;}var w=Dialog("Meta read-only data",860,520);var root=new Grid{Margin=new Thickness(20)};root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});w.Content=root;root.Children.Add(Stack(Text(snapshot.Identity.PageName,16,Ink,true),Text((demo?"UI FIXTURE · ":"")+"Read-only Meta cache · "+snapshot.ObservedUtc.ToLocalTime().ToString("g"),12,Muted,false),Text("Instagram native future schedules are not available. Collection completeness applies only to the returned supported API read.",12,Muted,false)));var choice=new ComboBox{ItemsSource=new[]{"Facebook scheduled","Facebook published","Instagram published"},SelectedIndex=platform=="Instagram"?2:0,Margin=new Thickness(0,17,0,14)};Grid.SetRow(choice,1);root.Children.Add(choice);var panel=new StackPanel();var scroll=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetRow(scroll,2);root.Children.Add(scroll);Action render=()=>{panel.Children.Clear();var collection=choice.SelectedIndex==0?snapshot.FacebookScheduled:choice.SelectedIndex==1?snapshot.FacebookPublished:snapshot.InstagramPublished;w.Height=Math.Min(Math.Min(600,Math.Max(420,ActualHeight-40)),320+Math.Max(1,collection==null||collection.Items==null?0:collection.Items.Count)*70);panel.Children.Add(Text(MetaCoverage(collection),14,Ink,true));if(choice.SelectedIndex==0){var lifecycle=Text("Facebook schedule results cover the API endpoint; native Planner or scheduled Reel/video items may be absent. A zero result does not establish that the native queue is empty.",13,Muted,false);lifecycle.Margin=new Thickness(0,8,0,10);panel.Children.Add(lifecycle);}if(collection==null){panel.Children.Add(Text("This collection has not been read.",13,Muted,false));return;}if(!string.IsNullOrWhiteSpace(collection.UnavailableReason))panel.Children.Add(Text(collection.UnavailableReason,13,Hex("#9D651B"),false));if(collection.Items==null||collection.Items.Count==0){panel.Children.Add(Text(collection.Complete?"No records were returned by this supported API read.":"No records in this partial result. This does not prove that the platform queue is empty.",13,Muted,false));return;}foreach(var read in collection.Items){string caption=string.IsNullOrWhiteSpace(read.Caption)?read.Platform+" post · "+read.Id:read.Caption;string title=caption.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()??caption;if(title.Length>120)title=title.Substring(0,117)+"…";var row=new Grid{Margin=new Thickness(0,14,0,0)};row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(110)});var details=Stack(Text(title,14,Ink,true),Text("ID: "+read.Id+" · "+read.Platform,AccountBodySize,Muted,false),Text(choice.SelectedIndex==0?"Scheduled target: "+MetaTime(read.ScheduledUtc):"Published: "+MetaTime(read.PublishedUtc),12,Muted,false));details.ToolTip=caption;row.Children.Add(details);if(SafeMetaLink(read.Permalink,read.Platform)){var open=Button("Open post",()=>{if(demo){UiNotice.Show(w,"This is an explicit UI fixture, not a live post.","Demonstration mode");return;}OpenUrl(read.Permalink);},false);open.FontSize=12;open.Padding=new Thickness(8);Grid.SetColumn(open,1);row.Children.Add(open);}panel.Children.Add(new Border{Child=row,Padding=new Thickness(0,0,0,14),BorderBrush=Hex("#E0E6EE"),BorderThickness=new Thickness(0,0,0,1)});}};choice.SelectionChanged+=(_,__)=>render();render();var close=Button("Close",w.Close,false);close.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;Grid.SetRow(close,3);root.Children.Add(close);w.ShowDialog();}
/// <summary>
/// The problem state applies only to a live, non-demo workspace with a connected identity that
/// AccountConnections flags for reconnection; in that case the sync button is replaced by a renew
/// button. A healthy connection is labelled "Complete connection" until both the force-ssl and
/// analytics read-only scopes are granted. The sizing loop over readerActions styles only the
/// reader buttons. The footer text follows the same three states: no identity, problem, or
/// connected.
/// </summary>
UIElement SupportedYouTubePanel(){var identity=ConnectedIdentity();var problem=identity!=null&&!demo&&AccountConnections.ReconnectRequired(Wid);var header=new DockPanel();var icon=PlatformChip("YouTube");icon.Width=22;icon.Height=22;icon.Margin=new Thickness(0,0,10,0);DockPanel.SetDock(icon,System.Windows.Controls.Dock.Left);header.Children.Add(icon);header.Children.Add(Text("YouTube",18,Ink,true));var status=Text(identity==null?"YouTube Studio sign-in unconfirmed":identity.DisplayName+" · "+YouTubeAccessLabel(),12,identity==null?Muted:(problem?AppearancePreferences.Brush("Warning"):Hex("#138F80")),false);var note=Text(identity==null?"Open YouTube in MM and choose the channel for this workspace.":ScheduleHealth(),13,Muted,false);var actions=new WrapPanel();actions.Children.Add(EmbeddedAccountButton("YouTube"));if(identity==null)actions.Children.Add(Button("Connect with Google",ConfigureYouTube));else{if(problem)actions.Children.Add(Button("Renew Google permissions",ConnectYouTubeCommentsAndAnalytics));else{actions.Children.Add(Button("Sync channel",()=>SyncYouTube()));var granted=AccountConnections.GetGrantedYouTubeScopes(Wid);var needsPromotion=!granted.Contains("https://www.googleapis.com/auth/youtube.force-ssl")||!granted.Contains("https://www.googleapis.com/auth/yt-analytics.readonly");actions.Children.Add(Button(needsPromotion?"Complete connection":"Renew Google permissions",ConnectYouTubeCommentsAndAnalytics));}actions.Children.Add(Button("View schedule",()=>{calendarRemote=true;ShowPage("Calendar");}));}var readerPanel=new StackPanel();if(identity!=null)actions.Children.Add(Button("Disconnect Google API",DisconnectYouTube));readerPanel.Children.Add(Text("YouTube Studio browser access",13,Ink,true));var readerNote=Text("Read visible posts from a channel already open in MM’s browser. Sign in with Google through the channel connection above.",12,Muted,false);readerNote.Margin=new Thickness(0,4,0,10);readerPanel.Children.Add(readerNote);var readerActions=new WrapPanel();readerActions.Children.Add(Button("Check browser access",()=>CheckStudioAccess("YouTube")));readerActions.Children.Add(Button("Read channel page",ReadBrowserYouTube));if(BrowserObservation()!=null)readerActions.Children.Add(Button("View saved results",ShowBrowserObservation));foreach(var item in readerActions.Children.OfType<Button>()){item.MinHeight=32;item.Margin=new Thickness(0,0,6,6);}readerPanel.Children.Add(readerActions);var footerAction=Button(identity==null?"Connect YouTube":(problem?"Reconnect YouTube":"Change YouTube channel"),ConfigureYouTube,true);return CompactAccountCard(header,status,note,actions,readerPanel,footerAction);}
/// <summary>
/// Only these three platform names return true; any other name, including "YouTube", returns false.
/// </summary>
static bool ManagedSignInAllowed(string platform){return platform=="Instagram"||platform=="Facebook"||platform=="TikTok";}
/// <summary>
/// Does nothing in demo mode or while busy. "open" opens the library studio for the current
/// workspace, and any other command, such as the "list" sent by "Check browser", reads the studio
/// schedule.
/// </summary>
void BrowserOperation(string platform,string command){if(demo||busy)return;if(command=="open")OpenLibraryStudio(Wid,platform,null,true);else ReadStudioSchedule(platform);}
/// <summary>
/// The card's state comes only from cached native batches. When there are any, the status says
/// partial and a borderless, link-style button shows the total item count across all batches;
/// otherwise the status panel stays empty.
/// </summary>
UIElement TikTokReadPanel(){var cached=NativeBatches("TikTok");var header=new DockPanel();var icon=PlatformChip("TikTok");icon.Width=22;icon.Height=22;icon.Margin=new Thickness(0,0,10,0);DockPanel.SetDock(icon,System.Windows.Controls.Dock.Left);header.Children.Add(icon);header.Children.Add(Text("TikTok",18,Ink,true));var statusPanel=new StackPanel();var status=Text(cached.Count>0?"Cached browser observations · partial":"Experimental browser reader · not API connected",12,Muted,false);var note=Text("Open Studio’s Scheduled content, finish sign-in yourself, and keep the account menu / Profile link visible while reading.",12,Muted,false);if(cached.Count>0){var observed=cached.Sum(b=>b.Items.Count);var link=Button("View "+observed+" cached observations (partial)",()=>OpenImportedPlatform("TikTok"));link.FontSize=AccountBodySize;link.Padding=new Thickness(0,2,0,6);link.Background=System.Windows.Media.Brushes.Transparent;link.BorderThickness=new Thickness(0);link.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;statusPanel.Children.Add(link);}
// Every button in the row gets the same smaller font and padding; only "Open sign-in" is marked
// primary.
var actions=new WrapPanel();actions.Children.Add(Button("Open sign-in",()=>BrowserOperation("TikTok","open"),true));actions.Children.Add(Button("Check browser",()=>BrowserOperation("TikTok","list"),false));actions.Children.Add(Button("Read TikTok",ReadBrowserTikTok));foreach(var b in actions.Children.OfType<Button>()){b.FontSize=12;b.Padding=new Thickness(9,10,9,10);}
// The card is built with no footer action, unlike the YouTube card.
return CompactAccountCard(header,status,note,actions,statusPanel,null);}
static List<Dictionary<string,object>> TikTokStudioPages(IEnumerable<Dictionary<string,object>> pages){return pages.Where(p=>{object url,id;Uri u;Guid guid;return p.TryGetValue("url",out url)&&p.TryGetValue("pageId",out id)&&Guid.TryParse(Convert.ToString(id),out guid)&&Uri.TryCreate(Convert.ToString(url),UriKind.Absolute,out u)&&u.Scheme==Uri.UriSchemeHttps&&u.Host=="www.tiktok.com"&&u.IsDefaultPort&&u.UserInfo==""&&System.Text.RegularExpressions.Regex.IsMatch(u.AbsolutePath,"^/tiktokstudio(/|$)");}).ToList();}
/// <summary>
/// Returns the value only when it is actually a string; a missing key, a null dictionary, or a
/// value of any other type gives null.
/// </summary>
static string InspectionText(Dictionary<string,object> data,string key){object value;return data!=null&&data.TryGetValue(key,out value)&&value is string?(string)value:null;}
/// <summary>
/// Splitting on null separators breaks the text at every whitespace character. Rejoining with
/// single spaces trims the ends and collapses runs, so "  a \n  b " becomes "a b". The text is then
/// cut to max characters with no ellipsis; null stays null.
/// </summary>
static string VisibleText(string value,int max){if(value==null)return null;var trimmedText=string.Join(" ",value.Split((char[])null,StringSplitOptions.RemoveEmptyEntries));if(trimmedText.Length<=max)return trimmedText;return trimmedText.Substring(0,max);}
/// <summary>
/// With RoundtripKind, a value ending in "Z" parses as Utc, a value with a numeric offset parses as
/// Local, and a value with no designator parses as Unspecified. Only the Utc case is accepted; the
/// others and unparseable text throw.
/// </summary>
static DateTime InspectionUtc(string value){DateTime utc;if(!DateTime.TryParse(value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out utc)||utc.Kind!=DateTimeKind.Utc)throw new ArgumentException("The browser observation did not include a valid UTC read time.");return utc;}
/// <summary>
/// The pattern requires a full date and time with seconds, an optional fraction, and either "Z" or
/// a ±hh:mm offset; anything looser gives null instead of a guessed time. A matching value is
/// normalized to UTC, so a time of 10:00:00+02:00 becomes 08:00:00 UTC.
/// </summary>
static DateTime? ExplicitInspectionTarget(string value){if(string.IsNullOrWhiteSpace(value)||!System.Text.RegularExpressions.Regex.IsMatch(value,"^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}(?:\\.\\d+)?(?:Z|[+-]\\d{2}:\\d{2})$"))return null;DateTimeOffset offset;return DateTimeOffset.TryParse(value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out offset)?(DateTime?)offset.UtcDateTime:null;}
}}
