/*
 * Lets the user pick an upcoming scheduled TikTok release found in stored native review batches,
 * choose a later time, and review the settings for a replacement copy.
 * ChooseTikTokNativeReplacement builds the picker, checks the target with NativeTikTokReviewable,
 * and passes the action to ReviewTikTokReplacement with a callback that starts the TikTok schedule
 * check. ReviewTikTokReplacementSettings turns the user's choices into a
 * TikTokNativeReplacementPolicy, saving it through the policy store when asked.
 * MakeTikTokReplacementRequest then combines that policy with the known original fields into a
 * request with JSON settings. The small Native helpers read loosely typed dictionaries without
 * throwing on missing or mistyped keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Web.Script.Serialization;
using WinMedia = System.Windows.Media;

namespace SolleRia {
public partial class MainWindow : Window {
 /// <summary>
 /// Returns at once in demo mode or while busy. The workspace is captured here so the review button
 /// can refuse to continue if Wid changes while the dialog is open.
 /// </summary>
 void ChooseTikTokNativeReplacement(){
  if(demo||busy)return;
  var workspace=Wid;
  var zone=state.SettingsFor(Wid).TimeZoneId;
  // Batches are sorted newest observation first, so taking First of each account and remote ID
  // group keeps the most recently observed copy. For example, if two batches both list account a
  // with remote 123, the title and time from the later batch win. Only items that are "Scheduled"
  // and still in the future are kept.
  var actions=TikTokReviewBatches(workspace).OrderByDescending(b=>b.ObservedUtc).SelectMany(b=>b.Items.Where(i=>i.Status=="Scheduled"&&i.ScheduledUtc>DateTime.UtcNow).Select(i=>new UnifiedCorrectionAction{WorkspaceId=workspace,Platform="TikTok",AccountId=b.AccountId,RemoteId=i.RemoteId,ObservationKey=i.ObservationKey,Title=i.Title,OldUtc=i.ScheduledUtc})).GroupBy(a=>a.AccountId+"|"+a.RemoteId).Select(g=>g.First()).ToList();
  if(actions.Count==0){UiNotice.Show(this,"Read native Studio first to load exact upcoming TikTok releases.","Read schedules first");return;}
  var w=CreateThemedDialog("Move an existing TikTok release",650,370);
  var root=new StackPanel{Margin=new Thickness(18)};w.Content=root;
  root.Children.Add(Text("Choose an existing release",16,Ink,true));
  root.Children.Add(Text("Choose the source and later date, review the replacement settings, then apply it from the schedule review. Nothing uploads during this first review. The original stays until the later copy is verified.",AccountBodySize,Muted,false));
  var choices=new ComboBox{Margin=new Thickness(0,12,0,12)};
  foreach(var a in actions)choices.Items.Add(new ComboBoxItem{Content="@"+a.AccountId+" · "+CorrectionTime(a.OldUtc,zone)+" · "+a.Title,Tag=a});
  choices.SelectedIndex=0;root.Children.Add(choices);
  root.Children.Add(Text("Later release · "+FriendlyZone()+" · yyyy-MM-dd HH:mm",AccountBodySize,Muted,false));
  var target=Input("");root.Children.Add(target);
  // The default target is the old release plus one day, shown as local time in the workspace zone.
  // SelectedIndex was set to 0 above, and the list is non-empty, so SelectedItem is never null
  // here.
  Action update=()=>{var a=(UnifiedCorrectionAction)((ComboBoxItem)choices.SelectedItem).Tag;target.Text=TimeZoneInfo.ConvertTimeFromUtc(a.OldUtc.Value.AddDays(1),TimeZoneInfo.FindSystemTimeZoneById(zone)).ToString("yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture);};
  // update is also called once directly so the box is filled for the first choice before any
  // selection change.
  choices.SelectionChanged+=(_,__)=>update();update();
  var row=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,18,0,0)};
  row.Children.Add(NativeReplacementDialogButton("Link exact source",()=>{var a=(UnifiedCorrectionAction)((ComboBoxItem)choices.SelectedItem).Tag;LinkNativeSource("TikTok",a.AccountId,a.RemoteId,a.ObservationKey);},false));
  row.Children.Add(NativeReplacementDialogButton("Review replacement",()=>{
   // Any failure here, such as a changed workspace, text Engine.ToUtc cannot parse, or a time that
   // is not later, shows a notice and leaves this dialog open. The dialog is closed only after
   // validation passes, before the settings review starts.
   try{if(Wid!=workspace)throw new InvalidOperationException("The creator workspace changed.");var a=(UnifiedCorrectionAction)((ComboBoxItem)choices.SelectedItem).Tag;a.NewUtc=Engine.ToUtc(target.Text.Trim(),zone);if(!NativeTikTokReviewable(a))throw new InvalidOperationException("Choose a date later than the existing release.");w.Close();Action staged=()=>{commandPlatform="TikTok";StartAllPlatformScheduleCheck(null,null,false);};ReviewTikTokReplacement(a,this,true,staged);}
   catch(Exception exc){UiNotice.Show(w,exc.Message,"Check later release");}
  },true));
  row.Children.Add(NativeReplacementDialogButton("Cancel",w.Close,false));
  root.Children.Add(row);w.ShowDialog();
 }
 /// <summary>
 /// A phase that matches no case, null included, falls to the default label.
 /// </summary>
 static string NativeReplacementPhaseLabel(string phase){
  switch(phase){
   case "Preparing": return "Checking the original and later release";
   case "Creating": return "Preparing the later copy";
   case "AwaitingReplacementVerification": return "Confirming the saved release";
   case "ReplacementVerified": return "Later copy confirmed";
   case "AwaitingDeleteApproval": return "Later copy confirmed — review old copy";
   case "AwaitingManualCleanup": return "Later copy confirmed — old copy still needs removal";
   case "Deleting": return "Removing the approved old copy";
   case "Complete": return "Replacement completed";
   default: return "Check needed before continuing";
  }
 }
 /// <summary>
 /// RemoteId must be 10 to 30 ASCII digits. Both times must be present with Kind Utc, and the new
 /// time must be strictly later, so equal times are rejected.
 /// </summary>
 static bool NativeTikTokReviewable(UnifiedCorrectionAction action){
  return action!=null&&action.Platform=="TikTok"&&Regex.IsMatch(action.RemoteId??"","^[0-9]{10,30}$")&&action.OldUtc!=null&&action.NewUtc!=null&&action.OldUtc.Value.Kind==DateTimeKind.Utc&&action.NewUtc.Value.Kind==DateTimeKind.Utc&&action.NewUtc>action.OldUtc;
 }
 /// <summary>
 /// Returns null when the dictionary is null, the key is missing, or the value is not a nested
 /// dictionary.
 /// </summary>
 static Dictionary<string,object> NativeObject(Dictionary<string,object> d,string key){object value;return d!=null&&d.TryGetValue(key,out value)?value as Dictionary<string,object>:null;}
 /// <summary>
 /// True only for a boxed bool true. A string such as "true" or a missing key gives false.
 /// </summary>
 static bool NativeBool(Dictionary<string,object> d,string key){object value;return d!=null&&d.TryGetValue(key,out value)&&value is bool&&(bool)value;}
 static List<Dictionary<string,object>> NativePages(Dictionary<string,object> data){
  object value;
  // A missing key or a non-enumerable value gives an empty list. Entries that are not dictionaries
  // are dropped.
  if(data==null||!data.TryGetValue("pages",out value)||!(value is System.Collections.IEnumerable))return new List<Dictionary<string,object>>();
  return ((System.Collections.IEnumerable)value).Cast<object>().OfType<Dictionary<string,object>>().ToList();
 }
 /// <summary>
 /// Strings are tested separately because a string is enumerable and would otherwise become one
 /// reason per character. The result is lazy, and null elements become empty strings through
 /// Convert.ToString.
 /// </summary>
 static IEnumerable<string> ReadNativeReasons(Dictionary<string,object> data){object value;return data==null||!data.TryGetValue("reasons",out value)||!(value is System.Collections.IEnumerable)||value is string?new string[0]:((System.Collections.IEnumerable)value).Cast<object>().Select(Convert.ToString);}
 /// <summary>
 /// Builds a new store over the "tiktok-replacement-policies" folder in the data directory on each
 /// call.
 /// </summary>
 TikTokNativeReplacementPolicyStore ReplacementPolicyStore(){return new TikTokNativeReplacementPolicyStore(Path.Combine(Store.DataDirectory,"tiktok-replacement-policies"),null);}
 static NativeScheduleReplacementRequest MakeTikTokReplacementRequest(UnifiedCorrectionAction action,Video source,Dictionary<string,object> known,string operation,string workspace,string username,TikTokNativeReplacementPolicy policy){
  // Only a policy bound to this workspace and the lowercased username qualifies. It must allow
  // server saving, carry the commercial acknowledgement, and have no commercial disclosure.
  // Because of that last rule, commercialDisclosure below is always false.
  if(policy==null||policy.WorkspaceId!=workspace||policy.AccountId!=username.ToLowerInvariant()||!policy.AllowServerSave||!policy.CommercialAcknowledged||policy.CommercialDisclosure)throw new InvalidOperationException("Review this creator’s replacement defaults first.");
  // Title and Caption both come from the known caption. Privacy level and the AI flag are copied
  // from the original, while comment and reuse come from the policy. The username is passed as
  // given, though the policy check compares it lowercased. The source hash is lowercased.
  var serializer=new JavaScriptSerializer();
  return new NativeScheduleReplacementRequest{OperationId=operation,WorkspaceId=workspace,Platform="TikTok",AccountId=username,OldRemoteId=action.RemoteId,OldTargetUtc=action.OldUtc.Value,NewTargetUtc=action.NewUtc.Value,SourcePath=source.Path,SourceSha256=source.Hash.ToLowerInvariant(),Title=InspectionText(known,"caption"),Caption=InspectionText(known,"caption"),DisclosureJson=serializer.Serialize(new{aiGenerated=NativeBool(known,"aiGenerated")}),KnownOriginalJson=serializer.Serialize(known),ReplacementSettingsJson=serializer.Serialize(new{privacyLevel=InspectionText(known,"privacyLevel"),allowComment=policy.AllowComment,allowReuse=policy.AllowReuse,aiGenerated=NativeBool(known,"aiGenerated"),commercialDisclosure=false}),ReplacementSettingsReviewed=true,ReplacementSettingsPolicyRevision=policy.Revision};
 }
 /// <summary>
 /// Returns null when the dialog is cancelled or closed. A request is returned only after Prepare
 /// succeeds. The height is clamped between 420 and 500: an 800-pixel window gives 500, and a
 /// 400-pixel window gives 420.
 /// </summary>
 NativeScheduleReplacementRequest ReviewTikTokReplacementSettings(Window owner,UnifiedCorrectionAction action,Video source,Dictionary<string,object> known,string operation,string workspace,string username){
  NativeScheduleReplacementRequest result=null;
  var w=CreateThemedDialog("Review TikTok replacement",610,Math.Min(500,Math.Max(420,ActualHeight-50)));w.Owner=owner;
  // The first row takes the remaining height for the scrolling content. The auto-sized second row
  // keeps the buttons visible below it.
  var root=new Grid{Margin=new Thickness(18)};root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});w.Content=root;
  var panel=new StackPanel();root.Children.Add(new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  panel.Children.Add(Text("Review later TikTok release",16,Ink,true));
  panel.Children.Add(Text("@"+username+" · old video "+action.RemoteId,AccountBodySize,Muted,false));
  panel.Children.Add(Text(CorrectionTime(action.OldUtc,state.SettingsFor(workspace).TimeZoneId)+" → "+CorrectionTime(action.NewUtc,state.SettingsFor(workspace).TimeZoneId),AccountBodySize,Muted,false));
  panel.Children.Add(Text("Caption and audience stay the same",12,Ink,true));
  var caption=new TextBox{Text=InspectionText(known,"caption"),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Height=64,Margin=new Thickness(0,7,0,8),VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  panel.Children.Add(caption);
  panel.Children.Add(Text("Audience: "+InspectionText(known,"privacyLevel")+" · AI disclosure: "+(NativeBool(known,"aiGenerated")?"On":"Off (reviewed source flag)"),AccountBodySize,Muted,false));
  panel.Children.Add(Text("New-copy settings",12,Ink,true));
  panel.Children.Add(Text("TikTok does not expose the old interaction settings here. These are your reviewed choices for the replacement, not verified old values.",AccountBodySize,Muted,false));
  var comments=new CheckBox{Content="Allow comments",IsChecked=true,Margin=new Thickness(0,10,0,7)};var reuse=new CheckBox{Content="Allow reuse of content",IsChecked=false,Margin=new Thickness(0,0,0,7)};var saving=new CheckBox{Content="Allow TikTok to save this video for its scheduled release",Margin=new Thickness(0,0,0,7)};
  var approved=new CheckBox{Content="I approve these replacement settings; this is not commercial promotion",Margin=new Thickness(0,0,0,7)};var remember=new CheckBox{Content="Use these interaction and scheduled-saving choices for this creator",IsChecked=true,Margin=new Thickness(0,0,0,12)};
  foreach(var box in new[]{comments,reuse,saving,approved,remember})panel.Children.Add(box);
  panel.Children.Add(Text("The old copy stays until the later copy is verified. Permanent removal requires a separate exact approval.",AccountBodySize,Muted,false));
  var row=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};var go=NativeReplacementDialogButton("Prepare replacement",()=>{
   try{
    // Repeats the button's enable rule, so a click cannot proceed without both required boxes
    // checked.
    if(!(saving.IsChecked==true)||!(approved.IsChecked==true))return;
    // This in-memory policy, version 1 with a fresh ID, is used only for this request when it is
    // not remembered or in demo mode.
    var policy=new TikTokNativeReplacementPolicy{WorkspaceId=workspace,AccountId=username.ToLowerInvariant(),Version=1,PolicyId=Guid.NewGuid().ToString("N"),ReviewedUtc=DateTime.UtcNow,AllowComment=comments.IsChecked==true,AllowReuse=reuse.IsChecked==true,AllowServerSave=true,CommercialAcknowledged=true,CommercialDisclosure=false};
    // When remembered, the policy returned by Approve replaces the local one, so the request
    // carries the stored policy's revision. If MakeTikTokReplacementRequest then rejects it, the
    // notice shows and the dialog stays open.
    if(remember.IsChecked==true&&!demo)policy=ReplacementPolicyStore().Approve(workspace,username,policy.AllowComment,policy.AllowReuse,true,true);
    result=MakeTikTokReplacementRequest(action,source,known,operation,workspace,username,policy);w.Close();
   }catch(Exception e){UiNotice.Show(w,e.Message,"Replacement defaults need attention");}
  },true);go.IsEnabled=false;RoutedEventHandler check=(_,__)=>go.IsEnabled=saving.IsChecked==true&&approved.IsChecked==true;saving.Checked+=check;saving.Unchecked+=check;approved.Checked+=check;approved.Unchecked+=check;
  row.Children.Add(NativeReplacementDialogButton("Cancel",w.Close,false));row.Children.Add(go);Grid.SetRow(row,1);root.Children.Add(row);w.ShowDialog();return result;
 }
 void ShowTikTokReplacementDefaults(){
  if(demo){UiNotice.Show(this,"Creator replacement defaults are disabled in demonstration mode.","Demonstration mode");return;}
  var workspace=Wid;
  // Keeps only batches from this workspace whose account matches 2 to 24 letters, digits, dots or
  // underscores. The names are lowercased, deduplicated and sorted, so differently cased copies of
  // one name collapse into one entry.
  var usernames=TikTokReviewBatches(workspace).Where(b=>b.WorkspaceId==workspace&&Regex.IsMatch(b.AccountId??"","^[A-Za-z0-9._]{2,24}$")).Select(b=>b.AccountId.ToLowerInvariant()).Distinct().OrderBy(x=>x).ToList();
  if(usernames.Count==0){UiNotice.Show(this,"Read your TikTok account once so Midnight can bind these defaults to its exact creator username.","Read TikTok first");return;}
  // With exactly one creator the chooser is skipped.
  if(usernames.Count==1){OpenTikTokReplacementDefaults(this,workspace,usernames[0]);return;}
  var chooser=CreateThemedDialog("Choose creator defaults",400,180);var stack=new StackPanel{Margin=new Thickness(18)};chooser.Content=stack;stack.Children.Add(Text("TikTok creator",12,Ink,true));
  var choices=new ComboBox{ItemsSource=usernames,SelectedIndex=0,Margin=new Thickness(0,8,0,12)};stack.Children.Add(choices);
  // The selection is read before the chooser closes, and the workspace captured earlier is passed
  // on.
  stack.Children.Add(NativeReplacementDialogButton("Open defaults",()=>{var username=Convert.ToString(choices.SelectedItem);chooser.Close();OpenTikTokReplacementDefaults(this,workspace,username);},true));
  chooser.ShowDialog();
 }
}
}
