/*
 * Reviews scheduled-post corrections: it turns previously read native Instagram schedule records
 * into a pickable list, decides from each correction row's status and times whether it can be
 * retargeted or applied and which label to show, and opens tool and detail dialogs whose buttons
 * hand off to upload, cleanup, replacement or control-check flows. Most entry points compare the
 * given workspace or account with the active one (Wid and MetaIdentity) and return without showing
 * anything on a mismatch. The instance dialogs are modal and owned by the calling window, so each
 * button's command runs after its dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleRia {
public partial class MainWindow : Window {
  /// <summary>
  /// Null when state is null, so workspace comparisons below then only match a null workspace id.
  /// </summary>
  string Wid { get { return state?.ActiveWorkspaceId; } }

  void ReviewSavedInstagramCopies() {
    var identity = MetaIdentity();
    if (identity == null || string.IsNullOrWhiteSpace(identity.InstagramId)) return;
    // Evidence must already have been saved by a prior read; without it the user is only notified
    // and no dialog opens.
    var native = MetaNativeScheduleEvidence.Load(Wid, identity.PageId, identity.InstagramId);
    if (native == null || native.Records == null) {
      Notify("Read scheduled posts first to identify the exact native copies.");
      return;
    }
    // Records are reshaped into the same dictionary form a scan inventory uses, so both paths
    // share ReviewScannedMetaCopies; accountId carries the Instagram id and assetId the Page id.
    var items = native.Records.Where(r => r.Platform == "Instagram").Select(r=> (object)new Dictionary<string,object> {
      {"platform","Instagram"}, {"caption",r.Caption}, {"observedDateText",r.ObservedDateText},
      {"identity",new Dictionary<string,object> {{"accountId",identity.InstagramId},{"assetId",identity.PageId},{"remoteId",r.NativePostId}}}
    }).ToArray();
    var inventory = new Dictionary<string,object>{{"items",items}};
    ReviewScannedMetaCopies(inventory, Wid, identity.InstagramId, identity.PageId);
  }
  void ReviewScannedMetaCopies(Dictionary<string,object> inventory, string workspace, string account, string asset) {
    var identity = MetaIdentity();
    // If the active workspace or connected identity no longer matches the arguments, the inventory
    // is dropped without a dialog.
    if (workspace != Wid || identity == null || identity.PageId != asset || identity.InstagramId != account) return;
    object itemsValue;
    var items = inventory.TryGetValue("items", out itemsValue) ? itemsValue as System.Collections.IEnumerable : null;
    if (items == null) return;
    var dialog = CreateThemedDialog("Scheduled Instagram posts", 640, 560);
    var stack = new StackPanel();
    foreach (var value in items) {
      var item = value as Dictionary<string,object>;
      // Skips entries that are not dictionaries, not Instagram, or whose identity names a
      // different account or asset than the one checked above.
      if (item == null || InspectionText(item, "platform") != "Instagram") continue;
      object identityValue; var nativeIdentity = item.TryGetValue("identity", out identityValue) ? identityValue as Dictionary<string,object> : null;
      if (nativeIdentity == null || InspectionText(nativeIdentity, "accountId") != account || InspectionText(nativeIdentity, "assetId") != asset) continue;
      var action = new UnifiedCorrectionAction {
        WorkspaceId = workspace, Platform = "Instagram", Kind = "ScheduleUpdate",
        AccountId = account, RemoteId = InspectionText(nativeIdentity, "remoteId")
      };
      // Entries whose remote id fails the numeric pattern are dropped silently rather than listed.
      if (!NativeInstagramReviewable(action)) continue;
      var caption = InspectionText(item, "caption");
      // The action is declared inside the loop, so each button's lambda checks its own post.
      var control = Button("", () => CheckInstagramScheduleControls(dialog, action));
      control.Content = Stack(Text(string.IsNullOrWhiteSpace(caption)?"Instagram post":caption, 13, Ink, true),
        Text(InspectionText(item,"observedDateText"),12,Muted,false));
      control.HorizontalContentAlignment = HorizontalAlignment.Stretch;
      control.Margin = new Thickness(0,8,0,0); stack.Children.Add(control);
    }
    // Count is read before the heading is inserted, so zero means no entry passed the filters.
    stack.Children.Insert(0,Text(stack.Children.Count == 0?"This scan returned no Instagram posts with a verifiable post ID.":"Choose a post to check its scheduled time and available actions on Instagram.",13,Muted,false));
    ArrangeScheduleDialog(dialog,stack,UiIcons.DialogAction("Done",dialog.Close));
    dialog.ShowDialog();
  }
  /// <summary>
  /// Remote ids must be 10 to 30 ASCII digits; a null id becomes empty and fails, and a nine-digit
  /// id such as 123456789 fails too.
  /// </summary>
  bool NativeInstagramReviewable(UnifiedCorrectionAction action) {
    return action != null && action.WorkspaceId == Wid && action.Platform == "Instagram" && action.Kind == "ScheduleUpdate" &&
      System.Text.RegularExpressions.Regex.IsMatch(action.RemoteId ?? "", "^[0-9]{10,30}$");
  }

  void CommandCheckAllPlatforms(){
    StartAllPlatformScheduleCheck();
  }
  /// <summary>
  /// Same as the scoped review with a null scope.
  /// </summary>
  void ShowAllPlatformScheduleReview(UnifiedCorrectionPlan plan,IEnumerable<UnifiedCorrectionCapability> capabilities,Func<IList<string>,System.Threading.CancellationToken,Task<string>> apply,Func<System.Threading.CancellationToken,Task<string>> verify,Action refresh){
    ShowScopedScheduleReview(plan,capabilities,apply,verify,refresh,null);
  }
  void ShowScopedScheduleReview(UnifiedCorrectionPlan plan,IEnumerable<UnifiedCorrectionCapability> capabilities,Func<IList<string>,System.Threading.CancellationToken,Task<string>> apply,Func<System.Threading.CancellationToken,Task<string>> verify,Action refresh,string scope){
    if(plan.WorkspaceId!=Wid)return;
    var window=BuildScopedScheduleReview(plan,capabilities,apply,verify,refresh,scope);
    // Modal, so CloseActivePreview runs only after the review window closes.
    window.ShowDialog();
    CloseActivePreview();
  }

  /// <summary>
  /// True only for a prepared, future, unblocked, independent schedule update that already has a
  /// remote id; ObservationKey is rejected if it contains disposable: anywhere but only if it
  /// starts with native-replacement:.
  /// </summary>
  internal static bool CanRetargetProposal(UnifiedCorrectionAction row,DateTime now){
    return row.Kind=="ScheduleUpdate" && row.Status=="Prepared" && row.OldUtc>now && !String.IsNullOrWhiteSpace(row.RemoteId) &&
      String.IsNullOrWhiteSpace(row.BlockedReason) && String.IsNullOrEmpty(row.DependsOnActionId) &&
      !(row.ObservationKey??"").Contains("disposable:") && !(row.ObservationKey??"").StartsWith("native-replacement:",StringComparison.Ordinal);
  }
  /// <summary>
  /// NewUtc must be UTC-kind and strictly more than 15 minutes ahead: with now at 12:00, 12:15
  /// fails and 12:16 passes. FailedNotSent rows may be applied again, and the original time must
  /// still be in the future.
  /// </summary>
  internal static bool CanApplyProposal(UnifiedCorrectionAction row,DateTime now){
    return (row.Kind=="ScheduleUpdate" || row.Kind=="MetadataUpdate") &&
      (row.Status=="Prepared" || row.Status=="FailedNotSent") && String.IsNullOrWhiteSpace(row.BlockedReason) &&
      row.OldUtc>now && row.NewUtc.HasValue && row.NewUtc.Value.Kind==DateTimeKind.Utc && row.NewUtc > now.AddMinutes(15);
  }
  /// <summary>
  /// Statuses whose outcome still has to be read back from the platform.
  /// </summary>
  static bool PendingReadback(UnifiedCorrectionAction row){ return row.Status=="Applying" || row.Status=="NeedsVerification" || row.Status=="CleanupPending"; }
  /// <summary>
  /// Order matters: CleanupPending also counts as pending readback, so it is tested first, and a
  /// passed original time outranks every check on the proposed time. A null NewUtc makes both
  /// lifted comparisons false, so such rows skip the two time checks.
  /// </summary>
  static string ProposalStatus(UnifiedCorrectionAction row,DateTime now){
    if(row.Status=="Verified")return "Verified";
    if(row.Status=="CleanupPending")return "Review old copy";
    if(PendingReadback(row))return "Verify result";
    if(row.OldUtc<=now)return "Recheck original";
    if(row.NewUtc<=now)return CanRetargetProposal(row,now)?"Time passed · choose a new time":"Proposed time passed";
    if(row.NewUtc<=now.AddMinutes(15))return "Proposed time too soon";
    if(UnifiedScheduleCorrection.IsRoutineMove(row,now))return "Ready to move";
    if(CanApplyProposal(row,now))return "Individual review";
    if(row.Kind=="RequiresUpload")return "Review upload";
    return "Needs review";
  }
  static string ProposalGroup(UnifiedCorrectionAction row){
    var key=row.MediaKey??"";
    // Media keys group rows only when confirmed: has a suffix (the prefix alone is 10 characters,
    // so a key of exactly confirmed: falls back) or is source-sha256: with exactly 64 lowercase
    // hex digits; anything else gets its own group keyed by action id.
    return (key.StartsWith("confirmed:",StringComparison.Ordinal)&&key.Length>10)||System.Text.RegularExpressions.Regex.IsMatch(key,"^source-sha256:[a-f0-9]{64}$")?"media|"+key:"action|"+row.Id;
  }
  Button ScheduleReviewButton(string label,Action command,bool primary=false){
    var button=UiIcons.DialogAction(label,command,primary);
    // Compact sizing for rows of review buttons; MinWidth is reset to zero, overriding any minimum
    // from DialogAction.
    button.MinWidth=0;button.Height=30;button.Padding=new Thickness(10,0,10,0);button.Margin=new Thickness(0,2,7,2);
    return button;
  }
  void ShowScheduleReviewTools(Window owner,IEnumerable<UnifiedCorrectionCapability> capabilities,UnifiedCorrectionPlan plan,Func<string,bool> visible,Action refresh){
    var window=(ThemedDialog)CreateThemedDialog("Schedule review tools",540,450);
    window.Owner=owner;
    window.ShowHeaderBrand=true;
    var stack=new StackPanel();
    // Rescan closes both the tools dialog and the owning review before refresh runs, so the new
    // check starts with neither open.
    if(refresh!=null){var rescan=ScheduleReviewButton("Check schedules again",()=>{window.Close();owner.Close();refresh();});rescan.HorizontalAlignment=HorizontalAlignment.Left;rescan.Margin=new Thickness(0,0,0,14);stack.Children.Add(rescan);}
    stack.Children.Add(Text("Platform access",13,Ink,true));
    // One entry per platform and account; ordering the bool descending puts true first, so a pair
    // shows as schedulable when any of its capabilities allows schedule updates.
    foreach(var cap in capabilities.GroupBy(c=>c.Platform+"|"+c.AccountId).Select(g=>g.OrderByDescending(c=>c.UpdateSchedule).First())){
      var connection=new DockPanel{Margin=new Thickness(0,10,0,0)};
      var chip=PlatformChip(cap.Platform);chip.Margin=new Thickness(0,0,8,0);
      connection.Children.Add(chip);
      connection.Children.Add(Stack(Text(cap.Platform,13,Ink,true),Text(cap.AvailabilityExplanation??(cap.UpdateSchedule?"Schedule changes available.":"Check the account connection."),12,Muted,false)));
      stack.Children.Add(connection);
    }
    var manage=ScheduleReviewButton("Manage accounts",()=>{window.Close();owner.Close();ShowPage("Accounts");});manage.HorizontalAlignment=HorizontalAlignment.Left;manage.Margin=new Thickness(0,12,0,18);stack.Children.Add(manage);
    // The visible predicate decides which platforms' cleanup reviews are offered; with neither
    // visible the section is omitted.
    if(visible("Facebook")||visible("Instagram")){
      stack.Children.Add(Text("Old-copy cleanup",13,Ink,true));
      var cleanup=new WrapPanel{Margin=new Thickness(0,5,0,0)};
      if(visible("Facebook"))cleanup.Children.Add(ScheduleReviewButton("Facebook reviews",()=>ShowFacebookLegacyCleanup(window)));
      if(visible("Instagram"))cleanup.Children.Add(ScheduleReviewButton("Instagram reviews",()=>ShowInstagramLegacyCleanup(window)));
      stack.Children.Add(cleanup);
    }
    if(plan.RefreshWarnings!=null&&plan.RefreshWarnings.Count>0){
      var coverage=Text("Coverage",13,Ink,true);coverage.Margin=new Thickness(0,16,0,4);stack.Children.Add(coverage);
      foreach(var warning in plan.RefreshWarnings)stack.Children.Add(Text(warning,12,Muted,false));
    }
    ArrangeScheduleDialog(window,stack,UiIcons.DialogAction("Done",window.Close));window.ShowDialog();
  }
  void ShowProposalDetails(Window owner,UnifiedCorrectionAction item,string zone,Action refresh){
    var details=(ThemedDialog)CreateThemedDialog("Change details",560,490);
    details.Owner=owner;
    details.ShowHeaderBrand=true;
    var stack=new StackPanel();
    stack.Children.Add(Text(item.Title??"Video",21,Ink,true));
    stack.Children.Add(Text(item.Platform+" · "+ProposalStatus(item,DateTime.UtcNow),AccountBodySize,Muted,false));
    // Empty or whitespace values are skipped, so absent fields add no label.
    Action<string,string> line=(name,value)=>{if(String.IsNullOrWhiteSpace(value))return;var label=Text(name,12,Ink,true);label.Margin=new Thickness(0,13,0,3);stack.Children.Add(label);stack.Children.Add(Text(value,12,Ink,false));};
    if(item.OldUtc!=null)line("Current release",CorrectionTime(item.OldUtc,zone)+" · "+zone);
    if(item.NewUtc!=null)line("Proposed release",CorrectionTime(item.NewUtc,zone)+" · "+zone);
    line("Current title",item.OriginalTitle);line("Proposed title",item.ExpectedTitle);
    line("Current caption",item.OriginalCaption);line("Proposed caption",item.ExpectedCaption);
    // With no tags the join yields an empty string, which the line helper skips.
    line("Proposed search tags",String.Join(", ",item.ExpectedTags??new List<string>()));
    line("Needs attention",item.BlockedReason);line("Review",item.RequiredAction);
    var actionRow=new WrapPanel{Margin=new Thickness(0,14,0,0)};
    // Every detail action closes this dialog before running its command.
    Action<string,Action> detailAction=(text,command)=>{
      actionRow.Children.Add(ScheduleReviewButton(text,()=>{details.Close();command();}));
    };
    // Rechecks the 15-minute margin at click time, since time passes while the dialog is open; on
    // failure it shows a notice and the command does nothing.
    Func<bool> future=delegate(){
      if(item.NewUtc!=null&&item.NewUtc.Value>DateTime.UtcNow.AddMinutes(15))return true;
      UiNotice.Show(owner,"Choose a future posting time and review this change again.","Posting time has passed");
      return false;
    };
    // Upload review is offered only for Instagram or Facebook with a proposed time more than 15
    // minutes ahead, and future() repeats that test on click.
    if(item.Kind=="RequiresUpload")
      if((item.Platform=="Instagram"||item.Platform=="Facebook")&&item.NewUtc!=null&&item.NewUtc.Value>DateTime.UtcNow.AddMinutes(15))
        detailAction(item.Platform=="Instagram"?"Review app schedule":"Review Facebook upload",()=>{if(future())CreateReviewedUpload(owner,item);});
    if(FacebookLegacyReviewable(item))
      detailAction("Review later Facebook release",()=>{if(future())ReviewFacebookLegacyReplacement(owner,item);});
    // The Instagram controls check does not require a future proposed time.
    if(NativeInstagramReviewable(item))
      detailAction("Check Instagram controls",()=>CheckInstagramScheduleControls(owner,item));
    if(InstagramLegacyReviewable(item))
      detailAction("Review later app release",()=>{if(future())ReviewInstagramLegacyReplacement(owner,item);});
    if(item.Platform=="TikTok"){
      bool recovery=PendingReadback(item);
      // No button for verified rows, or for prepared rows whose observation key starts with
      // native-replacement:; rows awaiting readback skip the future check and are passed with the
      // third argument false, and the callback closes the owner and refreshes.
      if(item.Status!="Verified" && NativeTikTokReviewable(item) &&
         (item.Status!="Prepared" || !(item.ObservationKey??"").StartsWith("native-replacement:",StringComparison.Ordinal)))
        detailAction(item.Status=="CleanupPending"?"Continue old-copy cleanup":"Review native replacement",()=>{if(recovery || future())ReviewTikTokReplacement(item,owner,!recovery,()=>{owner.Close();if(refresh!=null)refresh();});});
    }
    if(actionRow.Children.Count>0)stack.Children.Add(actionRow);
    ArrangeScheduleDialog(details,stack,UiIcons.DialogAction("Done",details.Close));
    details.ShowDialog();
  }
  Window BuildScheduleReview(UnifiedCorrectionPlan plan,IEnumerable<UnifiedCorrectionCapability> capabilities,Func<IList<string>,System.Threading.CancellationToken,Task<string>> apply,Func<System.Threading.CancellationToken,Task<string>> verify,Action refresh){
    // Same as the scoped builder with a null scope; the window is returned without being shown.
    return BuildScopedScheduleReview(plan,capabilities,apply,verify,refresh,null);
  }
}
}
