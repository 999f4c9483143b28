/*
 * Drafts titles, captions and tags for newly covered inbox videos through the workspace's AI
 * provider, and loads the supporter view for a workspace. StartAutomaticImportMetadata reviews
 * candidate videos one at a time and applies a result only when the workspace, the video's hash
 * and its review inputs still match what was sent. A shared running flag keeps a second pass from
 * starting while one is active. A failure that the failure policy treats as fatal adds the
 * provider key to a block set, which later passes check before starting. Supporter loads carry a
 * generation number, so only the newest load for a workspace writes the cache or the notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;

namespace SolleRia {
  public partial class MainWindow : Window {
    async void StartAutomaticImportMetadata(List<InboxVideoCoverage> coverage) {
      // While startup is still preparing, the coverage is stored and the pass ends; a later call
      // during startup overwrites the stored coverage.
      if(startupPreparing) { startupDeferredCoverage=coverage; return; }
      if(demo || metadataClosing || automaticMetadataRunning) return;
      if(!state.SettingsFor(Wid).AutoInspectVideos) return;
      var workspace=Wid; var settings=CopyPublishingSettings(state.SettingsFor(workspace));
      if(settings.DesktopChatEnabled && settings.AutoDraftWithDesktopChat){settings.Provider="ChatGPT desktop";settings.ProviderModel="ChatGPT";}
      if(settings.Provider=="None" || string.IsNullOrWhiteSpace(settings.ProviderModel)) return;
      // Workspace, provider, model and endpoint together form the block key, so changing only the
      // endpoint gives a new key that no earlier block matches.
      var serviceKey=workspace+"|"+settings.Provider+"|"+settings.ProviderModel+"|"+settings.ProviderEndpoint;
      if(automaticMetadataServiceBlocks.Contains(serviceKey)) return;
      var candidates=AutomaticDraftCandidates(Videos,coverage,video=>AutoMetadataReviewStore.NeedsReview(video,settings));
      if(candidates.Count==0) return;
      // The flag is set before the first await, so a call arriving mid-pass hits the running check
      // and returns.
      SetProcessingFlag(ref automaticMetadataRunning,true);
      int prepared=0,need=0;bool serviceUnavailable=false;
      try{foreach(var video in candidates){
        // These checks run again before each video because settings or the workspace can change
        // while earlier reviews are awaited. For the desktop provider, the live settings decide
        // rather than the settings captured for this pass.
        if(metadataClosing||Wid!=workspace||!state.SettingsFor(workspace).AutoInspectVideos||(settings.Provider=="ChatGPT desktop"&&(!state.Settings.DesktopChatEnabled||!state.Settings.AutoDraftWithDesktopChat))) break;
        // The snapshot is taken before the await so the result can be compared with the inputs it
        // was produced from.
        var source=CopyReviewSource(video);
        try{
          Notify("Inspecting new video "+(prepared+need+1)+" / "+candidates.Count+" · preparing title and tags automatically");
          var review=await ReviewSourceAsync(video,settings,CancellationToken.None,null);
          if(metadataClosing||Wid!=workspace) break;
          // A video that was removed, whose hash changed, or whose inputs were edited during
          // review counts as needing attention. If only the inputs changed, its hash is stored as
          // a draft conflict.
          if(Videos.Contains(video)&&video.Hash==review.SourceHash&&AutomaticInputsUnchanged(video,source)){
            ApplyReviewedMetadata(video,review);
            if(setupAutomaticDraft!=null)setupAutomaticDraft(video,review);
            Log("Prepared visual title, caption, hashtags and search tags for "+video.Name+". Four sampled frames; audio not reviewed.");prepared++;
          }else{need++;if(Videos.Contains(video)&&video.Hash==source.Hash){video.AutomaticDraftConflictHash=video.Hash;Save();}}
          // The render is skipped while a dialog is open, while busy, or while a focused text box
          // holds text.
          if(OwnedWindows.Count==0&&!busy&&page=="Video inbox"){var focused=Keyboard.FocusedElement as TextBox;if(focused==null||String.IsNullOrWhiteSpace(focused.Text))Render();}
        }catch(Exception ex){
          if(metadataClosing)break;need++;
          sourceReviewFailures.Add(workspace+"|"+video.Hash);
          Log("Automatic video review needs attention for "+video.Name+": "+ex.Message);
          // Bad credentials or wrong endpoint makes later files repeat the
          // same failing request.
          if(AutomaticReviewFailurePolicy.StopRemaining(ex)){serviceUnavailable=true;automaticMetadataServiceBlocks.Add(serviceKey);break;}
        }
      }
      }finally{
        // This runs on break and on exceptions, so the running flag is cleared even when the loop
        // ends early.
        SetProcessingFlag(ref automaticMetadataRunning,false);
        if(pendingImportWorkspace!=null&&!metadataClosing)ScheduleImportDrain();
        if(!metadataClosing&&Wid==workspace){Notify(prepared+" video review(s) prepared · "+need+" need attention."+(serviceUnavailable?" Provider review paused; check the AI connection in Settings.":" Other sources were checked.")+" No posts were sent.");
          var focused=Keyboard.FocusedElement as TextBox;
          if(prepared>0&&setupOverlay==null&&OwnedWindows.Count==0&&!busy)if(focused==null||String.IsNullOrWhiteSpace(focused.Text))Render();
        }
      }
    }
    async Task<VideoReviewMetadata> GenerateVideoReview(Video video,Settings settings,bool desktop,CancellationToken token) {
      if(demo) throw new InvalidOperationException("Generate captions in your creator workspace.");
      // Verify runs on a worker thread both before generation and again after it, so the video is
      // checked once more after the long await.
      await Task.Run(()=>AutoMetadataReviewStore.Verify(video),token);
      var hasText = !string.IsNullOrWhiteSpace(video.Caption) || !string.IsNullOrWhiteSpace(video.Title);
      VideoReviewMetadata review;
      if(desktop) review = await GenerateDesktopCaption(video,settings,token,hasText);
      else {
        var frameSamples = await VideoFrameSampler.ExtractAsync(video,4,token);
        review = await Integrations.ReviewVideoAsync(video,settings,video.WorkspaceId,frameSamples,token,hasText);
      }
      // A cancellation that arrives after generation finishes still discards the result.
      token.ThrowIfCancellationRequested();
      await Task.Run(()=>AutoMetadataReviewStore.Verify(video),token);
      return RebindReviewedMetadata(review,video);
    }
    async Task LoadSupporterView(string workspace) {
      SupporterInbox inbox;
      // With unchecked, the increment wraps on overflow instead of throwing, for example from
      // int.MaxValue to int.MinValue.
      var generation = unchecked(++supporterViewGeneration);
      supporterViewLoads[workspace]=generation;
      try{
        inbox=await Task.Run(()=>SupporterStore.Load(workspace));
        // Only the load that still holds the newest generation writes the cache, so an older load
        // that finishes later is dropped.
        if(supporterViewLoads.TryGetValue(workspace,out var current)&&current==generation){supporterViewCache[workspace]=inbox; supporterViewLoaded.Add(workspace);}
      }
      catch(Exception ex){
        if(supporterViewLoads.TryGetValue(workspace,out var active)&&active==generation){supporterViewLoaded.Remove(workspace);if(Wid==workspace)supporterNotice=ex.Message;}
      }finally{if(supporterViewLoads.TryGetValue(workspace,out var active)&&active==generation)supporterViewLoads.Remove(workspace);}
    }
    SelectionChangedEventHandler SupporterRangeChanged(ComboBox range){
      return async (sender,e)=>{
        // Index 0 gives 7 days, index 1 gives 30, and any other index gives 0.
        int days=range.SelectedIndex==0?7:range.SelectedIndex==1?30:0;
        if(days==supporterDays)return;
        supporterDays=days;RefreshSupporterViewsCached();
        if(!demo) await RefreshSupporters(true);
      };
    }
    async void PollActiveSupporterView(bool reload){
      var workspace=Wid;
      if(reload && !demo) await LoadSupporterView(workspace);
      // The method stops here if the active workspace changed while the load was awaited.
      if(Wid!=workspace)return;
      if(page=="Supporters")Render(); if(supporterPreviewRefresh!=null)supporterPreviewRefresh();
    }
    async void PollActiveSupporterView(){
      if(SupporterViewActive && IsVisible && !supporterWorking) await RefreshSupporters(false);
    }
  }
}
