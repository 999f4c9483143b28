/*
 * Builds the draft-credit parts of the main window and handles the window's lifetime events. One
 * shared balance read fills lastDraftBalance, balanceError and lastVerifiedVip. ReadDraftBalance
 * provides that read and reuses any FetchDraftBalance task that is still running. PaintCreditRing,
 * CreditStatus, the menu header, the account panel and the caption editor's hosted draft option
 * all render from those fields. CreditStatus turns the balance into one of five status strings,
 * and the ring colour, brushes and actions match on that exact text. The window handlers render
 * pages on load and resize, and on closing they wait for uploads, save state, then cancel and
 * dispose background work.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.IO.Compression;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.IO.Pipes;
using System.Security;
using System.Web;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using QRCoder;
namespace SolleRia {
  public partial class MainWindow {
    /// <summary>
    /// Adds a hosted caption draft flow to a caption editor: a hidden preview with a Use button, a
    /// Generate button in actions, and a note in the brief section. A generated draft is kept
    /// together with the brief text and the video hash it was made from. apply receives the draft
    /// only while both still match; otherwise the status shows a stale-draft message and save is
    /// disabled.
    /// </summary>
    void AddHostedCaptionChoice(Window editor,Video video,TextBox brief,Expander briefSection,StackPanel body,WrapPanel actions,TextBlock status,Button save,Action<DesktopLicense.HostedDraft> apply) {
      // The credit explanation is shown once per workspace, when the editor first renders, and the
      // shown flag is then stored through Store.Save.
      editor.ContentRendered += async delegate {
        if(state.ActiveWorkspace?.AiCaptionExplanationShown==true) return;
        UiNotice.Show(editor,MM.Strings.GetString("AI_Credits_First_Draft_Explanation"),MM.Strings.GetString("AI_Credits_First_Draft_Title"),MessageBoxButton.OK,MessageBoxImage.Information);
        // ActiveWorkspace is read again after the await because the selection can change while
        // the message is open. The flag is saved so the explanation shows once per workspace.
        var w=state.ActiveWorkspace;
        if(w!=null && w.AiCaptionExplanationShown!=true){w.AiCaptionExplanationShown=true;Store.Save(state);}
      };
      var preview=new StackPanel{Visibility=Visibility.Collapsed,Margin=new Thickness(0,4,0,8)};
      preview.Children.Add(Text("MM text draft",13,Ink,true));
      var previewText=Input(""); previewText.Name="HostedCaptionPreview"; previewText.IsReadOnly=true; previewText.AcceptsReturn=true; previewText.TextWrapping=TextWrapping.Wrap; previewText.MaxHeight=120; previewText.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
      AutomationProperties.SetName(previewText,"MM text draft preview"); preview.Children.Add(previewText);
      DesktopLicense.HostedDraft proposal=null; string preparedBrief=null; string preparedHash=null;
      // A draft counts as current only if it exists and neither the brief text nor
      // CreditPreferences.Hash(video) has changed since it was generated. Editing the video after
      // generating therefore makes Use refuse the draft.
      Func<bool> current=delegate {return proposal!=null && preparedBrief==brief.Text && preparedHash==CreditPreferences.Hash(video);};
      var use=Button("Use this draft",delegate {if(current()){apply(proposal);editor.Close();}else{status.Text=MM.Strings.GetString("AI_Credits_Stale_Draft");save.IsEnabled=false;}},false,false);
      use.Name="HostedCaptionApply"; use.HorizontalAlignment=HorizontalAlignment.Left; preview.Children.Add(use);
      body.Children.Add(preview);
      ((StackPanel)briefSection.Content).Children.Add(Text("MM drafts use your description only. One credit per new brief. Reopening the same draft uses no additional credit.",AccountBodySize,Muted,false));
      // Editing the brief after a draft was made throws the draft away and hides the preview.
      // Nothing happens before the first draft, or when the text is set back to the same value.
      brief.TextChanged+=delegate {if(preparedBrief!=null && preparedBrief!=brief.Text){proposal=null;preparedBrief=null;preparedHash=null;previewText.Text="";preview.Visibility=Visibility.Collapsed;status.Text=MM.Strings.GetString("AI_Credits_One_Credit_New_Brief");save.IsEnabled=true;}};
      // Created with an empty handler. The async click handler is attached below so it can refer
      // to the button and change its Content after a successful draft.
      var generate=Button("Generate MM draft · 1 credit",delegate {},false,false);
      generate.Name="HostedCaptionGenerate"; actions.Children.Add(generate);
      generate.Click+=async delegate {
        // Use and save stay disabled while the request runs. The finally block re-enables Use, but
        // save is enabled again only on the success path.
        use.IsEnabled=false;save.IsEnabled=false;status.Text=MM.Strings.GetString("AI_Credits_Checking_Balance");
        try {
          var owner=new DesktopLicense.OwnerSecret(browserWorker);
          // The model is captured before the request so that a change made while it runs can be
          // detected afterwards.
          var active=CaptionEditorPreferences.GetModel();
          await ReadDraftBalance();
          var balance=lastDraftBalance;
          // A failed balance read leaves lastDraftBalance null, and Pro workspaces get a different
          // message. Throwing lands in the catch, which shows the message after "Could not draft:
          // ".
          if(balance==null) throw new InvalidOperationException(CaptionEditorPreferences.IsProWorkspace(state)?MM.Strings.GetString("AI_Credits_Balance_Unavailable_Connected_Pro"):MM.Strings.GetString("AI_Credits_Balance_Unavailable"));
          // Included and purchased credits are pooled, so 0 included and 3 purchased passes this
          // check.
          if(balance.included+balance.purchased<1) throw new InvalidOperationException(MM.Strings.GetString("AI_Credits_None_For_Hosted"));
          status.Text=string.Format(MM.Strings.GetString("AI_Credits_One_Credit_Balance_Fmt"),balance.included+balance.purchased);
          var draft=await DesktopLicense.RequestHostedDraft(owner,video,brief.Text);
          // If the model setting changed during the request, the returned draft is discarded
          // rather than shown.
          if(CaptionEditorPreferences.GetModel()!=active) throw new InvalidOperationException(MM.Strings.GetString("AI_Credits_Model_Changed_Retry"));
          // The proposal is recorded with the brief and hash as they are at this moment, which
          // current() later compares against.
          proposal=draft;preparedBrief=brief.Text;preparedHash=CreditPreferences.Hash(video);previewText.Text=draft.text;preview.Visibility=Visibility.Visible;
          status.Text=MM.Strings.GetString("AI_Credits_MM_Draft_Open");generate.Content=MM.Strings.GetString("AI_Credits_Generate_Another_Caption");save.IsEnabled=true;
          // The balance is read again so the ring and other views reflect the spent credit.
          await ReadDraftBalance();
        }catch(Exception ex){status.Text="Could not draft: "+ex.Message;}finally{use.IsEnabled=true;}
      };
    }

    /// <summary>
    /// Keeps the button in creditAvatarShortcut so later PaintCreditRing calls update its name and
    /// tooltip. It is painted once now so it starts with the current balance.
    /// </summary>
    Button CreditAvatarShortcut(UIElement ring) {
      creditAvatarShortcut=CreditShortcut(ring,"Open Billing & credits from avatar");
      PaintCreditRing();
      return creditAvatarShortcut;
    }
    Button CreditShortcut(UIElement visual,string name) {
      var button=new Button{Content=visual,Style=RoundedButton(VerticalAlignment.Center),Background=Navy,BorderThickness=new Thickness(0),Padding=new Thickness(1),ToolTip=name};
      AutomationProperties.SetName(button,name);
      // Clicks go through Guard before navigating to the billing page.
      button.Click+=delegate {Guard(delegate {ShowPage(BillingPage);});};
      return button;
    }
    Grid CreditAvatar(Border avatar) {
      var stack=new Grid{Width=35,Height=35};
      avatarRing=new Border{Width=34,Height=34,CornerRadius=new CornerRadius(17),BorderThickness=new Thickness(1),BorderBrush=Hex("#536477"),Child=avatar};
      // The ring is 34 pixels wide inside a 35 pixel grid. The arc drawn over it is centred at
      // 17.5 with radius 16, just inside the ring border. It ignores hit testing so clicks reach
      // the avatar beneath.
      creditArc=new Path{IsHitTestVisible=false,StrokeThickness=2,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round};
      stack.Children.Add(avatarRing); stack.Children.Add(creditArc);
      PaintCreditRing();
      // A balance read starts on load only when no VIP indicator is showing.
      stack.Loaded+=async delegate {if(!ShowVipIndicator) await ReadDraftBalance();};
      return stack;
    }
    bool ShowVipIndicator {
      // When a balance is held, its tier decides. Otherwise the last verified VIP result is used,
      // so a missing balance does not by itself hide the badge.
      get {return lastDraftBalance!=null?(lastDraftBalance.tier=="studio" || lastDraftBalance.tier=="owner"):lastVerifiedVip;}
    }
    /// <summary>
    /// Coalesces callers: while a fetch is running, every caller gets the same task. A new fetch
    /// starts only when none has run yet or the last one has finished.
    /// </summary>
    Task<DesktopLicense.Reply> ReadDraftBalance() {if(creditRead==null || creditRead.IsCompleted) creditRead=FetchDraftBalance();return creditRead;}
    /// <summary>
    /// Returns the fresh balance, or null on failure. On failure lastDraftBalance is cleared and
    /// balanceError keeps the message. lastVerifiedVip keeps its last value only after a temporary
    /// failure, so the VIP badge stays visible from the last good read; any other error clears
    /// it. The ring is repainted on both paths.
    /// </summary>
    async Task<DesktopLicense.Reply> FetchDraftBalance() {
      try {
        var balance=await DesktopLicense.ReadCreditBalance(new DesktopLicense.OwnerSecret(browserWorker));
        lastVerifiedVip=balance.tier=="studio" || balance.tier=="owner";
        lastDraftBalance=balance;balanceError=null;
      }catch(Exception ex){LogUnexpected("Credit balance",ex);lastDraftBalance=null;balanceError=ex.Message;if(!(ex is DesktopLicense.TemporaryBalanceException))lastVerifiedVip=false;}
      PaintCreditRing();
      return lastDraftBalance;
    }
    string CreditStatus() {
      if(lastDraftBalance==null) return "Balance unavailable";
      int credits=lastDraftBalance.included.Value,automatic=lastDraftBalance.purchased.Value,available=credits+automatic;
      // Available credits are compared with the monthly allowance, or with the included count when
      // no allowance is given, and the divisor is at least 1 to avoid dividing by zero. For
      // example, 2 of 30 gives about 0.07 (Very low), 6 of 30 gives 0.2 (Running low), and 10 of
      // 30 gives Available.
      double ratio=available/(double)Math.Max(1,lastDraftBalance.monthlyAllowance ?? lastDraftBalance.included.Value);
      // These exact strings are matched by PaintCreditRing, DraftUsageBrush and
      // DraftUsageMenuHeader, so renaming one changes their colours and actions.
      return available==0?"Out of credits":ratio<=.1?"Very low":ratio<=.25?"Running low":"Available";
    }
    void PaintCreditRing() {
      // The VIP shortcut is updated whether or not the avatar ring exists. When the badge shows
      // without a balance, its name says the membership is the last verified one.
      if(creditVipShortcut!=null) {
        creditVipShortcut.Visibility=ShowVipIndicator?Visibility.Visible:Visibility.Collapsed;
        string name=lastDraftBalance==null && ShowVipIndicator?"Open Billing & credits from VIP badge. Last verified membership; balance unavailable.":"Open Billing & credits from VIP badge";
        creditVipShortcut.ToolTip=name;AutomationProperties.SetName(creditVipShortcut,name);
      }
      // Without an avatar ring from CreditAvatar there is nothing more to paint.
      if(avatarRing==null) return;
      string status=CreditStatus();
      // Grey is used for Balance unavailable.
      creditArc.Stroke=Hex(status=="Out of credits" || status=="Very low"?"#FC776E":status=="Running low"?"#F7BB59":status=="Available"?"#C8EE66":"#85939D");
      string remaining=lastDraftBalance==null?status:(lastDraftBalance.included.Value+lastDraftBalance.purchased.Value)+" credits left. "+status;
      if(creditAvatarShortcut!=null){string name="Open Billing & credits from avatar. "+remaining;AutomationProperties.SetName(creditAvatarShortcut,name);creditAvatarShortcut.ToolTip=name;}
      // Uses the same ratio as CreditStatus, but capped at 1, and 0 when no balance is held.
      double ratio=lastDraftBalance==null?0:Math.Min(1,(lastDraftBalance.included.Value+lastDraftBalance.purchased.Value)/(double)Math.Max(1,lastDraftBalance.monthlyAllowance ?? lastDraftBalance.included.Value));
      // A full ratio is drawn as a whole ellipse, because a WPF arc whose start and end points
      // coincide draws nothing.
      if(ratio>=1) {creditArc.Data=new EllipseGeometry(new Point(17.5,17.5),16,16);}
      else if(ratio<=0) creditArc.Data=null;
      else {
        // The arc starts at the top of the circle and runs clockwise by ratio of a full turn. For
        // a ratio of 0.25 the angle is π/2, so the end point is (33.5, 17.5) on the right edge.
        // Past 0.5 the large-arc flag makes the arc take the longer way round.
        double angle=ratio*2*Math.PI; var figure=new PathFigure{StartPoint=new Point(17.5,1.5),IsFilled=false};
        figure.Segments.Add(new ArcSegment(new Point(17.5+16*Math.Sin(angle),17.5-16*Math.Cos(angle)),new Size(16,16),0,ratio>.5,SweepDirection.Clockwise,true));
        creditArc.Data=new PathGeometry(new[] {figure});
      }
      avatarRing.ToolTip="AI draft credits · "+status;
    }
    Brush DraftUsageBrush() {
      // High contrast mode uses the system highlight brush instead of the status colours.
      if(SystemParameters.HighContrast) return SystemColors.HighlightBrush;
      switch(CreditStatus()) {
        case "Available": return Hex("#CBF755");
        case "Running low": return Hex("#F7BB59");
        case "Very low":
        case "Out of credits": return Hex("#FC776E");
        // Reached for Balance unavailable.
        default: return Hex("#D4DBE0");
      }
    }
    StackPanel DraftUsageMenuHeader(MenuItem item) {
      var header=new StackPanel{Margin=new Thickness(1,4,8,5)};
      string amount=lastDraftBalance==null?"Credit balance unavailable":(lastDraftBalance.included.Value+lastDraftBalance.purchased.Value)+" credits left";
      // Very low and Out of credits switch the action to Reload credits; otherwise the action text
      // is BillingPage.
      string action=CreditStatus()=="Very low" || CreditStatus()=="Out of credits"?"Reload credits":BillingPage;
      AutomationProperties.SetName(item,action+". "+amount);
      // A resource reference is used rather than a fixed brush, so the colour follows later
      // resource changes. In high contrast it points at the system highlight text key.
      object brush=SystemParameters.HighContrast?(object)SystemColors.HighlightTextBrushKey:"Mmm.AccentText";
      item.SetResourceReference(Control.ForegroundProperty,brush);
      var title=Text(amount,14,null,true);var details=Text(action+"  →",13,null,true);
      title.SetResourceReference(TextBlock.ForegroundProperty,brush);details.SetResourceReference(TextBlock.ForegroundProperty,brush);
      header.Children.Add(title); header.Children.Add(details);
      return header;
    }
    FrameworkElement DraftAccountPanel() {
      var panel=new StackPanel();
      var navyColor=Color.FromRgb(19,30,37); var acidColor=Color.FromRgb(207,246,94);
      var navy=new SolidColorBrush(navyColor); var acid=new SolidColorBrush(acidColor);
      // The member badge starts collapsed, and nothing in this method makes it visible.
      var badge=new Grid{Name="MemberPass",Height=122,Visibility=Visibility.Collapsed,ClipToBounds=true};
      badge.Background=new LinearGradientBrush(Color.FromRgb(15,25,35),Color.FromRgb(47,66,58),8);
      var m=new Canvas{Width=410,HorizontalAlignment=HorizontalAlignment.Right,IsHitTestVisible=false};
      var stroke=new SolidColorBrush(Color.FromArgb(62,196,220,153));
      // Draws 36 faint decorative curves, each shifted 3 pixels further down than the last.
      for(int i=0;i<36;i++){double o=i*3;var fig=new PathFigure{StartPoint=new Point(-22,150+o)};fig.Segments.Add(new BezierSegment(new Point(108,148-o*1.65),new Point(160,-112+o),new Point(435,26+o),true));var geo=new PathGeometry();geo.Figures.Add(fig);m.Children.Add(new Path{Data=geo,Stroke=stroke,StrokeThickness=.7});}
      badge.Children.Add(m);
      var bar=new Border{Width=4,Background=acid,HorizontalAlignment=HorizontalAlignment.Left};badge.Children.Add(bar);
      var stack=new StackPanel{Margin=new Thickness(24,0,120,0),VerticalAlignment=VerticalAlignment.Center}; badge.Children.Add(stack);
      var brand=Text("M I D N I G H T",AccountBodySize,acid,true);stack.Children.Add(brand);
      var studio=Text("Professional",34,Brushes.White,false);studio.FontFamily=new FontFamily("Georgia");studio.FontStyle=FontStyles.Italic;stack.Children.Add(studio);
      var vip=Text("VIP",22,navy,true);vip.FontFamily=new FontFamily("Georgia");vip.FontStyle=FontStyles.Italic;
      var gradient=new LinearGradientBrush();gradient.StartPoint=new Point(0,1);gradient.EndPoint=new Point(1,0);
      gradient.GradientStops.Add(new GradientStop(Color.FromRgb(174,121,47),0));gradient.GradientStops.Add(new GradientStop(Color.FromRgb(255,231,161),.55));gradient.GradientStops.Add(new GradientStop(Color.FromRgb(219,168,75),1));
      badge.Children.Add(new Border{Child=vip,Background=gradient,Padding=new Thickness(16,4,17,5),CornerRadius=new CornerRadius(3),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,27,0)});
      panel.Children.Add(badge);
      var credits=new StackPanel{Margin=new Thickness(24,18,24,19)};
      panel.Children.Add(credits);
      var row=new DockPanel();
      var left=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
      left.Children.Add(Text("Available draft credits",13,Ink,true));
      var count=Text("…",42,Ink,true);count.Name="CreditTotal";left.Children.Add(count);
      var right=new StackPanel{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(8,0,0,0)};
      var pool=Text("Monthly allowance",13,Ink,true);var purchased=Text("Purchased credits",13,Muted,false);
      pool.Name="MonthlyPool";
      var progress=new ProgressBar{Name="MonthlyMeter",Height=5,Width=154,HorizontalAlignment=HorizontalAlignment.Left,Foreground=Hex("#647E31"),Background=Hex("#E4E8DA"),BorderThickness=new Thickness(0),Margin=new Thickness(0,5,0,6)};
      AutomationProperties.SetName(progress,"Monthly AI draft credits remaining");
      progress.Visibility=Visibility.Collapsed;
      purchased.Name="PurchasedPool";
      right.Children.Add(pool);right.Children.Add(progress);right.Children.Add(purchased);
      DockPanel.SetDock(right,Dock.Right);row.Children.Add(right);row.Children.Add(left);credits.Children.Add(row);
      var breakdown=Text("Loading credit balance…",12,Muted,false);credits.Children.Add(breakdown);
      // refreshing stops overlapping refreshes. refresh is declared before the button so the
      // button's handler captures the variable that is assigned below.
      bool refreshing=false;Func<Task> refresh=null;
      credits.Children.Add(new Border{Height=1,Background=Hex("#DEE4DE"),Margin=new Thickness(0,6,0,14)});
      credits.Children.Add(Text("Draft credits in this beta",13,Ink,true));
      credits.Children.Add(Text("Use one MM credit to draft a caption from your video description in the caption editor. Credit reloads are coming soon. Connected AI providers bill separately.",13,Muted,false));
      var refreshButton=Button("Refresh balance",async delegate {await ReadDraftBalance();await refresh();},false,false);
      refreshButton.HorizontalAlignment=HorizontalAlignment.Left;refreshButton.Margin=new Thickness(0,10,0,0);
      credits.Children.Add(refreshButton);
      refresh=async delegate {
        if(refreshing) return;
        refreshing=true;
        try {
          await ReadDraftBalance();
          var balance=lastDraftBalance;
          // Without a balance, the count shows a placeholder and the unavailable text is chosen
          // for Pro or other workspaces.
          if(balance==null) {
            count.Text="MM";pool.Text=CaptionEditorPreferences.IsProWorkspace(state)?MM.Strings.GetString("Credits_Connected_Pro_Included"):MM.Strings.GetString("Credits_Monthly_Allowance");breakdown.Text=CaptionEditorPreferences.IsProWorkspace(state)?MM.Strings.GetString("Credits_Balance_Unavailable_Connected_Pro"):MM.Strings.GetString("Credits_Balance_Unavailable");
            return;
          }
          // Missing values count as zero here, unlike in CreditStatus.
          int monthly=balance.included ?? 0,extra=balance.purchased ?? 0,total=monthly+extra;
          count.Text=total.ToString();
          // The meter measures only included credits against the monthly allowance, falling back
          // to the total. For example, 12 included against an allowance of 40 gives 0.3, shown as
          // 30.
          double ratio=monthly+extra==0?0:Math.Min(1,monthly/(double)Math.Max(1,balance.monthlyAllowance ?? monthly+extra));
          // The meter appears only when the reply states an allowance; otherwise the pool text
          // depends on whether the tier is creator.
          if(balance.monthlyAllowance.HasValue){pool.Text=monthly+" "+MM.Strings.GetString("Credits_Of")+balance.monthlyAllowance.Value+" "+MM.Strings.GetString("Credits_Monthly_Allowance");progress.Visibility=Visibility.Visible;progress.Value=100*ratio;}else{pool.Text=MM.Strings.GetString("Credits_Monthly_Allowance")+": "+(balance.tier=="creator"?MM.Strings.GetString("Credits_Drafts_Only"):MM.Strings.GetString("Credits_Appears_With_Allowance"));progress.Visibility=Visibility.Collapsed;}
          breakdown.Text=extra==0?MM.Strings.GetString("Credits_Purchased_None_Before_Monthly"):MM.Strings.GetString("Credits_Dedicated_Purchased_Prefix")+extra+MM.Strings.GetString("Credits_Dedicated_Purchased_Suffix");
        }catch(Exception) {
          // Any exception during refresh shows a retry message in place of the counts.
          count.Text="MM";pool.Text=MM.Strings.GetString("Credits_Monthly_Allowance");breakdown.Text=MM.Strings.GetString("Credits_Balance_Retry");
        }finally{refreshing=false;}
      };
      // returned is a single delegate instance, so the same handler can be attached on load and
      // removed on unload.
      EventHandler returned=async delegate {await refresh();};
      panel.Loaded+=async delegate {UiNotice.AttachParentLifecycle(panel,returned);await refresh();};
      // Unloading removes returned from Application.Current.Activated, so activating the app no
      // longer refreshes a panel that has left the tree.
      panel.Unloaded+=delegate {Application.Current.Activated-=returned;};
      // The panel is wrapped in a white card with rounded corners.
      return new Border{Child=panel,Background=Brushes.White,Padding=new Thickness(0),BorderThickness=new Thickness(1),BorderBrush=Hex("#A8BBAD"),CornerRadius=new CornerRadius(10),Margin=new Thickness(0,0,0,16)};
    }

    void FitWindowToWorkArea(object sender,EventArgs args) {UiNotice.FitInitialDialog(this,UiNotice.DialogWorkArea(this));}

    void WindowSizeChanged(object sender,SizeChangedEventArgs args) {
      // Calendar compact mode switches below 1380 pixels wide. The page is rendered again only
      // when that state flips while Calendar is showing.
      bool small=ActualWidth<1380;
      if(small!=compactCalendar) {compactCalendar=small;if(page=="Calendar") Render();}
      // On the Overview page, a render happens whenever the 1320 pixel test disagrees with
      // overviewCompact.
      if(page=="Overview" && overviewCompact!=(ActualWidth<1320)) Render();
    }

    void WindowLoaded(object sender,RoutedEventArgs args) {
      // The desktop chat listener is skipped in demo mode.
      if(!demo) ListenForDesktopChat();
      InitializeInstagramRunner();InitializeTikTokRunner();
      // During startup preparation, the planner refresh runs instead of a direct render.
      if(!startupPreparing) Render(); else StartPlannerRefresh(false);
      // Collecting published links waits until the dispatcher is idle, and loops over a copied
      // array so the workspace list can change meanwhile.
      if(!demo) this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(delegate {foreach(var w in state.Workspaces.ToArray()) CollectPublishedLinks(w.Id);}));
    }

    void WindowClosed(object sender,EventArgs args) {
      // closingChatPipe is set before the pipe is disposed.
      closingChatPipe=true;if(chatPipe!=null) chatPipe.Dispose();pendingMetaRead.Dispose();
    }
    async void StartupWindowEvent(object sender,EventArgs args) {
      // An aborting startup lets the update close go ahead, and a window closed while startup is
      // still preparing shuts the application down.
      if(startupAborting) { AllowUpdateClose(); return; }
      if(startupPreparing) Shutdown();
    }
    void WindowClosing(object sender,System.ComponentModel.CancelEventArgs e) {
      // Closing is refused while any upload is not yet delivered.
      if(activeUploads.Any(j=>!j.Delivered)) { e.Cancel=true;Notify("Uploads are running. Finish them or cancel them in the upload panel before closing.");return; }
      // Saving is skipped in demo mode, during startup, and when the update path has already
      // saved. If the save fails, the callback stops the timer and asks the user, and a No answer
      // cancels the close.
      if(!demo && !startupPreparing && !startupAborting && !updateClosingSaved && !TryCloseSave(delegate {Store.Save(state);},delegate(string error) {
        timer.Stop();Notify("Saving is paused. Restart is required before making further changes; this window’s unsaved edits remain here.");
        return UiNotice.Show(this,"M&M could not save this window’s changes. "+error+"\n\nThe newer saved workspace will not be overwritten. Your unsaved edits remain in this window. Choose No to keep the window open for review. Choose Yes only to close without saving these edits, then reopen M&M to load the latest saved workspace.\n\nClose without saving?","Workspace changed — restart required",MessageBoxButton.YesNo,MessageBoxImage.Warning,"Close without saving")==MessageBoxResult.Yes;
      })) {e.Cancel=true;return;}
      // Each remaining upload is cancelled from a copied list before timers, update, account work,
      // browser worker and preview are shut down.
      foreach(var upload in activeUploads.ToList()) upload.Stop.Cancel();
      timer.Stop(); CancelUpdateForClose();
      if(accountCancellation!=null) accountCancellation.Cancel();
      if(browserWorker!=null) browserWorker.Dispose();CloseActivePreview();
    }
  }
}
