/*
 * Provides the main window's dialogs and actions for checking and rescheduling local Instagram
 * jobs and for connecting and reading a TikTok creator account. Each action records the current
 * workspace id when it starts and compares it with Wid after each await, so a result is dropped if
 * the user switched workspaces meanwhile. Network work runs through MetaOperation, which takes a
 * title, a message and a token-taking delegate and returns that delegate's result; callers treat a
 * null result as nothing to apply. The TikTok connection dialog holds busy and disables the
 * workspace picker while it is open, restoring both in a finally block.
 */
using System;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace SolleRia {
 public partial class MainWindow:Window {
  /// <summary>
  /// Gets a fresh publishing grant, then verifies the saved job against a publishing service built
  /// for the job's Instagram id and the configured graph version.
  /// </summary>
  private async void StartInstagramResolve(InstagramLocalJob j,Window w){
   string workspace=Wid;
   MetaConnectionClient client=MetaClient();
   var config=MetaConfig();
   InstagramLocalJob verified=await MetaOperation("Verify Instagram outcome",
    "Reading the saved container/media identity only. No upload or publication will be repeated.",async token=>{
     InstagramPublishingGrant grant=await client.GetInstagramPublishingGrantAsync(workspace,token);
     return await InstagramJobs().VerifyAsync(workspace,j.Id,grant,new InstagramPublishingService(workspace,j.Request.InstagramId,config.GraphVersion,new MetaBrokerHttpTransport(),new InstagramBinaryTransport()),token);
    });
   // If the workspace has changed, the dialog stays open and no view is refreshed, so another
   // workspace's schedule is never redrawn.
   if(verified!=null&&workspace==Wid){w.Close();RefreshSavedAppSchedule(workspace);ShowInstagramJobs();}
  }
  /// <summary>
  /// The date and time fields are prefilled from the job's UTC target, converted to the workspace
  /// zone captured at open.
  /// </summary>
  private async void ShowInstagramRescheduler(InstagramLocalJob job){
   string workspace=Wid,zone=Zone;
   Window w=PlatformDialog("Instagram","Change time",420,420);
   var date=new DatePicker{SelectedDate=Local(job.Request.TargetUtc,zone).Date,Width=160,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
   var time=new TextBox{Width=160,Text=Local(job.Request.TargetUtc,zone).ToString("HH:mm"),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,6,0,14)};
   var review=new CheckBox{Content="I checked this Instagram account.",Margin=new Thickness(0,0,0,14)};
   var cancel=new Button{Content="Cancel",Style=RoundedButton(VerticalAlignment.Center)};var save=new Button{Content="Save new time",Style=RoundedButton(VerticalAlignment.Center)};
   var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10),Foreground=new SolidColorBrush(System.Windows.Media.Color.FromRgb(130,59,59))};
   var root=new StackPanel{Margin=new Thickness(24)};
   root.Children.Add(new TextBlock{Text=job.Request.Caption,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)});
   root.Children.Add(new TextBlock{Text="Date"});root.Children.Add(date);
   root.Children.Add(new TextBlock{Text="24-hour time"});root.Children.Add(time);root.Children.Add(review);
   root.Children.Add(status);root.Children.Add(new WrapPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Right,
    Children={cancel,save}});
   w.Content=root;
   // Blocks a second save, for example from a double click, while awaits are pending; finally
   // clears it so a failed attempt can be retried.
   bool saving=false;
   async Task Save(){
    if(saving)return;
    saving=true;
    try{
     if(workspace!=Wid||date.SelectedDate is null||review.IsChecked!=true)
      throw new InvalidOperationException("Choose a date and confirm the Instagram check.");
     // Joins the picked date and the trimmed time text, so " 09:30 " becomes "09:30", and converts
     // the result to UTC in the captured zone.
     DateTime target=Engine.ToUtc(date.SelectedDate.Value.ToString("yyyy-MM-dd")+" "+time.Text.Trim(),zone);
     // Needs at least 30 minutes of lead time: at 10:00 UTC, a 10:29 target is rejected and 10:30
     // is accepted.
     if(target<DateTime.UtcNow.AddMinutes(30))
      throw new InvalidOperationException("Choose a time at least 30 minutes from now.");
     status.Text="Checking Instagram account…";
     MetaConnectionClient client=MetaClient();
     var grant=await MetaOperation("Check Instagram account","Checking posting access before saving the new local time.",ct=>client.GetInstagramPublishingGrantAsync(workspace,ct));
     if(grant==null||workspace!=Wid)return;
     // Both the workspace and the job's Instagram id must match the grant, so a job is never moved
     // under a different account.
     if(grant.WorkspaceId!=workspace||grant.InstagramId!=job.Request.InstagramId)
      throw new InvalidOperationException("Reconnect the original Instagram account before changing this job.");
     status.Text="Saving new time…";
     // Runs off the UI thread and passes the old target together with the new one, plus a no-op
     // callback and no cancellation.
     await Task.Run(()=>InstagramJobs().RescheduleUnsent(workspace,job.Request.OperationId,job.Request.InstagramId,
      job.Request.TargetUtc,target,DateTime.UtcNow,zone,()=>{},CancellationToken.None));
     boardEvidenceRows=null;w.Close();Notify("Instagram job saved for the new time. No post was sent now.");ShowInstagramJobs();
    }catch(Exception e){status.Text=e.Message;}
    finally{saving=false;}
   }
   // Handlers are attached before ShowDialog because ShowDialog blocks until the window closes.
   cancel.Click+=delegate{w.Close();};save.Click+=async delegate{await Save();};w.ShowDialog();
  }
  private async void OpenOwnedTikTokStudio(){await TryOpenOwnedTikTokStudio();}
  /// <summary>
  /// Returns false in demo mode or while busy; otherwise it opens the queue only after a username
  /// is verified and the workspace is unchanged.
  /// </summary>
  private async Task<bool> TryOpenOwnedTikTokStudio(){
   if(demo||busy)return false;
   string workspace=Wid;
   TikTokConnectionClient client=TikTokClient();
   string user=await MetaOperation("Open TikTok Studio","Checking this workspace’s connected creator…",async token=>{
    TikTokPublishedSnapshot published=await client.ReadPublishedAsync(workspace,token);
    string username;
    // The username must be confirmed from the published snapshot together with the stored identity
    // at the current UTC time.
    if(!TikTokPublishedAccountProof.TryGetUsername(published,client.GetIdentity(workspace),DateTime.UtcNow,out username))
     throw new InvalidOperationException("Refresh the connected account to verify its TikTok username.");
    return username;
   },platformName:"TikTok");
   return user!=null&&Wid==workspace&&OpenWorkspaceTikTokQueue(workspace,user);
  }
  private async void ShowTikTokConnection(bool publishing){
   if(demo||busy)return;
   string workspace=Wid;TikTokConnectionClient client;
   // If the client cannot be created, a notice is shown and no dialog opens.
   try{client=TikTokClient();}catch(Exception e){UiNotice.Show(this,e.Message,"TikTok setup");return;}
   Window window=PlatformDialog("TikTok",publishing?"Enable TikTok posting access":"Connect TikTok",420,490);
   var cancellation=new CancellationTokenSource();
   // The dialog receives the connect call, a check that the workspace is still current, and the
   // shared cancellation token.
   var view=new TikTokQrDialog(window,CalendarWorkspaceName(state.Workspaces.First(w=>w.Id==workspace)),publishing,RoundedButton(VerticalAlignment.Center),
    (show,progress,token)=>client.ConnectQrAsync(workspace,publishing,show,progress,token),
    ()=>Wid==workspace,cancellation.Token);
   busy=true;workspacePicker.IsEnabled=false;accountCancellation=cancellation;
   try{
    window.ShowDialog();
    // Once the window closes, this waits for the pending connect to finish before the busy state
    // is restored.
    await view.Pending;
   }finally{
    view.Stop();busy=false;workspacePicker.IsEnabled=true;accountCancellation=null;cancellation.Dispose();
   }
   if(view.Result==null||workspace!=Wid)return;
   tiktokConnectionError=null;BuildShell();
   // A posting upgrade only reports success; a plain connect also syncs the published videos.
   if(publishing)Notify("TikTok posting permissions verified.");else await ReadTikTokPublished(workspace);
  }
  private async void RefreshTikTokPublished(){if(!demo)await ReadTikTokPublished(Wid);}
  /// <summary>
  /// Returns null when the sync yields nothing or the workspace changed; otherwise it clears the
  /// stored error, rebuilds the shell and reports the video count.
  /// </summary>
  private async Task<TikTokPublishedSnapshot> ReadTikTokPublished(string workspace){
   TikTokPublishedSnapshot published=await MetaOperation("Sync TikTok",
    "Reading published videos from this creator's account.",token=>TikTokClient()
     .ReadPublishedAsync(workspace,token));
   if(published==null||workspace!=Wid)return null;
   tiktokConnectionError=null;BuildShell();
   Notify("TikTok returned "+published.Videos.Count+" public videos.");
   return published;
  }
 }
}
