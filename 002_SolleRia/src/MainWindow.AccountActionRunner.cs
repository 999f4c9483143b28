/*
 * Runs two kinds of background work for the window: loading upload-coverage rows for the video
 * inbox, and account actions behind a cancellable progress window. Inbox loads are serialized by a
 * gate, and a load drops its result if the request number, workspace or page changed meanwhile.
 * Account actions share a busy flag and a cancellation source, so one runs at a time, and errors
 * go to a publishing notice or a generic notice.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
    private async void LoadInboxCoverage(AppState snapshot, string workspace, int request, List<string> requiredPlatforms,
        Action<List<InboxVideoCoverage>,string> complete)
    {
        // A later call waits here, then exits at the next check if a newer request has replaced
        // it.
        await inboxCoverageGate.WaitAsync();
        try
        {
            if(request!=inboxReadRequest || Wid!=workspace || page!="Video inbox") return;
            List<InboxVideoCoverage> result;
            // Demo mode builds coverage from the snapshot's videos with no platform evidence
            // instead of reading the cache on a worker thread.
            if(demo) result=InboxCoverage.Project(workspace,snapshot.Videos,requiredPlatforms,new InboxPlatformEvidence[0]);
            else
                result=await Task.Run(() => new InboxCoverageCacheReader(Store.DataDirectory)
                    .ReadForDisplay(snapshot,workspace,requiredPlatforms));
            // Each await can outlast a workspace or page switch, so currency is checked again
            // before reconciling titles and before handing back the result.
            if(!demo && request==inboxReadRequest && Wid==workspace)
                await ReconcileLocalTitlesAsync(workspace);
            if(request==inboxReadRequest && Wid==workspace && page=="Video inbox")
                complete(result,null);
        }
        catch(Exception){
            // On failure the callback gets an empty list and a message, but only if the request is
            // still current.
            if(request==inboxReadRequest && Wid==workspace && page=="Video inbox")
                complete(new List<InboxVideoCoverage>(),
                    "Upload status needs review. Your sources remain visible; no files or plans were removed.");
        }
        finally{inboxCoverageGate.Release();}
    }

    async Task<T> AccountActionAsync<T>(string title,string description,
        Func<CancellationToken,Task<T>> operation,
        Action<TextBlock> reportTo=null,
        string platform=null,
        Action<Action<int>> bindPercent=null) where T:class
    {
        // A busy window, a cancel and a failure all return null, so callers cannot tell them
        // apart.
        if(busy) return null;
        var cancellation=new CancellationTokenSource();
        accountCancellation=cancellation;
        var progress=AccountProgressWithStatus(title,description,cancellation,out var status,platform,bindPercent);
        if(reportTo!=null) reportTo(status);
        progress.Closing+=(sender,args)=>cancellation.Cancel();
        busy=true;workspacePicker.IsEnabled=false;progress.Show();
        string message;
        try
        {
            // Yielding lets the progress window render before the operation starts.
            await Dispatcher.Yield(DispatcherPriority.Background);
            cancellation.Token.ThrowIfCancellationRequested();
            return await operation(cancellation.Token);
        }
        catch(OperationCanceledException){
            Notify("Operation cancelled.");return null;
        }
        catch(Exception exception){
            message=exception.Message;
        }
        finally
        {
            if(progress.IsLoaded) progress.Close();
            // Runs on every path, so a failed action still clears busy and re-enables the
            // workspace picker.
            busy=false;workspacePicker.IsEnabled=true;accountCancellation=null;
            cancellation.Dispose();
        }
        // A title naming a board platform together with an upload or publishing phrase gets the
        // publishing notice.
        var platformName=BoardPlatformNames.FirstOrDefault(p => title.IndexOf(p,StringComparison.OrdinalIgnoreCase)>=0);
        if(platformName!=null && (ContainsAny(title,"upload","publishing","posting access",
            "Reel","verify TikTok operation","verify Instagram outcome")))
            PublishingAttention(this,platformName,title+" needs attention",message);
        else UiNotice.Show(this,message,title+" needs attention");
        return null;
    }


    async void TestBrokerConnection(MetaBrokerConfig config,TextBlock status)
    {
        var result=await AccountActionAsync("Test account connection","Checking the SaaS health endpoint.",
            token => MetaConnectionClient.CheckServiceAsync(config,token));
        // Only a non-null result marks the connection as connected.
        if(result!=null){status.Text="Connected";status.Foreground=AppearancePreferences.Brush("Success");}
    }
    }
}
