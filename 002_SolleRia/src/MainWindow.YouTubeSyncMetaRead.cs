/*
 * Runs three account tasks for the current workspace: a YouTube sync, a YouTube connection and a
 * Meta read. Each captures the workspace id first and refreshes schedule views only while that
 * workspace is still selected. The two YouTube methods share the busy flag, accountCancellation,
 * the disabled workspace picker and a progress window whose closing cancels the token. A
 * successful connection chains into SyncYouTube. A YouTube authorization failure answered with
 * Reconnect chains into ConnectYouTubeCommentsAndAnalytics. LoadMetaAsync runs its read through
 * MetaOperation and stops if that returns null.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms=System.Windows.Forms;
using Draw=System.Drawing;

namespace SolleRia{
 public partial class MainWindow:Window{
  async void SyncYouTube(){
   if(demo){UiNotice.Show(this,"These are explicitly labeled UI fixture results. Demonstration mode does not access a live channel.","Demonstration mode");return;}
   if(busy)return;
   bool fromReconnect=false;
   // The id is taken before any await, so logging, reconciling and the reconnect check target the
   // workspace where the sync began.
   string workspaceId=Wid;
   var cancellation=new CancellationTokenSource();accountCancellation=cancellation;
   var progress=PlatformAccountProgress("Synchronizing YouTube","Reading current channel videos and statistics.",cancellation,"YouTube");
   // Closing the progress window cancels the token, which reaches the OperationCanceledException
   // handler below.
   progress.Closing+=(_,__)=>cancellation.Cancel();
   busy=true;workspacePicker.IsEnabled=false;progress.Show();
   try{
    var result=await AccountConnections.SyncYouTubeAsync(workspaceId,cancellation.Token);
    // Titles are reconciled after the remote sync and before the schedule views reload, so the
    // reload sees reconciled data.
    await ReconcileLocalTitlesAsync(workspaceId);
    var summary=result.SyncSummary();
    Store.Log(state,summary,workspaceId);Save();progress.Close();
    ReloadScheduleViewsFromCache(workspaceId);Notify(summary);}
   catch(OperationCanceledException){Notify("YouTube sync cancelled. Existing local plans are unchanged.");}
   catch(YouTubeAuthorizationException ex){
    if(progress.IsLoaded)progress.Close();
    // fromReconnect is true only when the user picks the primary Reconnect button. The reconnect
    // itself runs after finally has cleared busy and re-enabled the picker.
    Render();fromReconnect=UiNotice.Show(this,ex.Message,"YouTube sync needs attention",MessageBoxButton.OKCancel,MessageBoxImage.None,primaryLabel:"Reconnect YouTube")==MessageBoxResult.OK;}
   catch(Exception ex){if(progress.IsLoaded)progress.Close();UiNotice.Show(this,ex.Message,"YouTube sync needs attention");}
   finally{if(progress.IsLoaded)progress.Close();busy=false;workspacePicker.IsEnabled=true;accountCancellation=null;cancellation.Dispose();}
   if(fromReconnect&&Wid==workspaceId)ConnectYouTubeCommentsAndAnalytics();
  }
  /// <summary>
  /// loadSync is set only after a confirmed connection. SyncYouTube starts after finally has reset
  /// busy, since it returns at once while busy is true.
  /// </summary>
  async void ConnectYouTube(GoogleOAuthConfig config){if(busy)return;bool loadSync=false;string workspaceId=Wid;var cancellation=new CancellationTokenSource();accountCancellation=cancellation;var progress=PlatformAccountProgress("Connecting YouTube","Choose your channel in the browser. Waiting for Google to respond…",cancellation,"YouTube");progress.Closing+=(_,__)=>cancellation.Cancel();busy=true;workspacePicker.IsEnabled=false;progress.Show();try{var account=await AccountConnections.ConnectYouTubeAsync(workspaceId,config,cancellation.Token);Store.Log(state,"Connected YouTube channel with Google-approved access.",workspaceId);Save();progress.Close();BuildShell();loadSync=true;AnalyticsData.InvalidateReports(workspaceId);Notify("Connected "+account.DisplayName+". Reading channel videos…");}catch(OperationCanceledException){Notify("YouTube connection cancelled. No new connection was confirmed.");}catch(Exception ex){if(progress.IsLoaded)progress.Close();UiNotice.Show(this,ex.Message,"YouTube connection needs attention");}finally{if(progress.IsLoaded)progress.Close();busy=false;workspacePicker.IsEnabled=true;accountCancellation=null;cancellation.Dispose();}if(loadSync&&Wid==workspaceId)SyncYouTube();}
  async void LoadMetaAsync(){
   if(demo){UiNotice.Show(this,"These are explicit UI fixture records. Demonstration mode does not read a live Meta account.","Demonstration mode");return;}
   MetaConnectionClient client;
   // If building the client fails, a sign-in notice is shown and nothing is read.
   try{client=MetaClient();}catch(Exception ex){UiNotice.Show(this,ex.Message,"Meta sign-in");return;}
   string workspaceId=Wid;
   MetaReadSnapshot snapshot=await MetaOperation("Read Meta data","Reading supported Page posts, available Facebook schedule data, and linked Instagram published media. Instagram’s native future queue is not exposed.",ct=>client.ReadSnapshotAsync(workspaceId,ct));
   if(snapshot==null)return;
   try{
    var current=client.GetIdentity(workspaceId);
    // The snapshot is rejected if either identity is missing or its Page or Instagram id differs
    // from the workspace's current selection.
    if(current==null || snapshot.Identity==null || snapshot.Identity.PageId!=current.PageId || snapshot.Identity.InstagramId!=current.InstagramId)throw new InvalidOperationException("The read data does not match this workspace’s selected Page.");
    client.SaveCurrentRead(workspaceId,snapshot,null);
    // CSV writing runs on a thread-pool thread, keeping the UI thread free.
    await Task.Run(()=>client.WriteInteractionsCsv(workspaceId,snapshot));
    await ReconcileLocalTitlesAsync(workspaceId);
    // The cache is saved in any case, but views reload only if the user is still on the workspace
    // that was read.
    if(Wid==workspaceId){ReloadScheduleViewsFromCache(workspaceId);Notify("Meta read cached. Facebook schedules: "+MetaCoverage(snapshot.FacebookScheduled)+"; Instagram published: "+MetaCoverage(snapshot.InstagramPublished)+". No posts changed.");}
   }catch(Exception ex){UiNotice.Show(this,ex.Message,"Meta cache needs attention");}
  }
 }
}
