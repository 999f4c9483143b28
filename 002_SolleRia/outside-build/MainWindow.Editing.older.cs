/*
 * Builds and shows a modal editor for one video's title, caption, tags, AI-footage disclosure and
 * creator description, and returns true only when the user saves. Closures share several mutable
 * locals. The copying flag blocks saving, autosave and a second draft while a draft runs.
 * copiedKeywords and copiedHashtags carry seeds from a donor video into both save and drafting.
 * draftOrigin tracks where the caption text came from. When the video needs review,
 * prepareBeforeGeneration must pick and record a source version before any provider is called. The
 * closing token ties background drafting to the window's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// generate starts a draft once the window renders. proposedTitle and proposedCaption
        /// preload text in place of the saved values and change the dialog title. The result is
        /// true only through the Save path, which sets DialogResult to true.
        /// </summary>
        bool OpenCaptionEditor(Video v,bool generate,string proposedTitle=null,string proposedCaption=null)
        {
            var w=Dialog(proposedCaption==null?"Edit caption":"Review ChatGPT caption",680,670);var g=new DockPanel{Margin=new Thickness(20,14,20,14)};w.Content=g;
            // The footer is docked to the bottom before the other children are added. The caption
            // scroller is added last, so it fills the space left between the header and the
            // footer.
            var footer=new StackPanel();DockPanel.SetDock(footer,Dock.Bottom);g.Children.Add(footer);
            var stage=BlackMediaStage(v,44,52,0,false);stage.Margin=new Thickness(0,0,10,0);
            var header=ContentIdentityHeader(v,DisplayTitle(v),stage);header.Margin=new Thickness(0,0,0,10);
            DockPanel.SetDock(header,Dock.Top);g.Children.Add(header);
            var workArea=new StackPanel{Margin=new Thickness(0,0,6,0)};
            var captionScroll=new ScrollViewer{Content=workArea,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            g.Children.Add(captionScroll);
            var compactContent=new StackPanel();
            var compactDisclosure=Card(compactContent,new Thickness(12));
            compactDisclosure.Margin=new Thickness(0,0,0,8);
            workArea.Children.Add(compactDisclosure);
            compactContent.Children.Add(Text("Video title",12,Ink,true));
            var displayTitle=Input(proposedTitle ?? v.Title ?? "");
            AutomationProperties.SetName(displayTitle,"Video title");
            displayTitle.ToolTip=SourceFilename(v);
            compactContent.Children.Add(displayTitle);
            // A proposed caption marks its origin as the desktop chat drafter; otherwise the
            // origin comes from the video's saved caption source.
            var initial=proposedCaption ?? v.Caption ?? "";var draftOrigin=proposedCaption==null?SavedCaptionSource(v):"ChatGPT desktop";
            // Maps two sentinel labels to friendlier text and prefixes every other label. For
            // example, "Source unrecorded" becomes "Caption source unknown", and any other value X
            // becomes "Caption source · X".
            Func<string,string> sourceText=value=>value=="Source unrecorded"?"Caption source unknown":value=="No caption yet"?"No saved caption":"Caption source · "+value;
            var sourceLabel=Text(sourceText(draftOrigin),AccountBodySize,Muted,false);
            sourceLabel.Margin=new Thickness(0,4,0,6);
            var details=new Expander{Header="Search tags and visual review",Margin=new Thickness(0,4,0,10)};
            // Replaces the tag editor with a new one built from the given tags, so edits made in
            // the previous editor instance are dropped. A null origin keeps the current
            // draftOrigin.
            Action<IEnumerable<string>,string> showTags=(tags,origin)=>
            {
                draftOrigin=origin ?? draftOrigin;sourceLabel.Text=sourceText(draftOrigin);details.Content=TagEditor(state.SettingsFor(v.WorkspaceId),tags);
            };
            // The visual summary is passed as the origin, so a video without one keeps the origin
            // chosen above.
            showTags(v.SeoTags,v.VisualSummary);
            var captionLabel=Text("Post caption / YouTube description",12,Ink,true);
            captionLabel.Margin=new Thickness(0,8,0,0);
            compactContent.Children.Add(captionLabel);
            var input=Input(initial);input.MinLines=4;input.MaxLines=7;input.AcceptsReturn=true;input.TextWrapping=TextWrapping.Wrap;
            AutomationProperties.SetName(input,"Caption and hashtags");
            input.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;
            compactContent.Children.Add(input);
            var ai=new CheckBox{Content="This video is AI-generated (footage disclosure)",IsChecked=v.AiGenerated,Margin=new Thickness(0,4,0,12)};
            compactContent.Children.Add(sourceLabel);
            compactContent.Children.Add(ai);
            var contextPanel=new StackPanel();
            var contextHeader=Text("Video description (optional)",12,Ink,true);contextHeader.Margin=new Thickness(0,0,0,4);
            contextPanel.Children.Add(contextHeader);
            var context=Input(v.CreatorDescription??"");context.AcceptsReturn=true;context.TextWrapping=TextWrapping.Wrap;context.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;context.Height=52;context.MaxLength=2000;
            AutomationProperties.SetName(context,"Video description for AI drafts");
            contextPanel.Children.Add(context);
            contextPanel.Children.Add(Text("Describe what happens or why it matters. Visual review can also use sampled frames to suggest search tags.",AccountBodySize,Muted,false));
            // Opens the description section when a draft was requested or when there is no caption
            // yet to start from.
            var descriptionDisclosure=new Expander{Header="Description for AI drafts",Content=contextPanel,IsExpanded=generate||string.IsNullOrWhiteSpace(initial),Margin=new Thickness(0,4,0,6)};
            var reviewPanel=new StackPanel();reviewPanel.Children.Add(Text("Drafting tools",12,Ink,true));
            workArea.Children.Add(Card(reviewPanel,new Thickness(12)));
            reviewPanel.Children.Add(descriptionDisclosure);reviewPanel.Children.Add(details);
            var status=Text("",12,Muted,false);footer.Children.Add(status);
            var captionMeter=ProcessingMeter(double.NaN);captionMeter.Visibility=Visibility.Collapsed;footer.Children.Add(captionMeter);
            var row=new WrapPanel{Margin=new Thickness(0,8,0,0)};footer.Children.Add(row);
            CaptionProposal draft=null;DesktopLicense.HostedDraft appliedHosted=null;string appliedHostedHash=null;
            var settings=CopyPublishingSettings(state.SettingsFor(v.WorkspaceId));
            var drafters=new List<string>();
            // The configured provider comes first unless it is blank, "None" or the desktop chat
            // label. Desktop chat is appended when enabled, so index 0 defaults to the configured
            // provider.
            if(!string.IsNullOrWhiteSpace(settings.Provider) && settings.Provider!="None" && settings.Provider!="ChatGPT desktop")drafters.Add(settings.Provider);
            if(settings.DesktopChatEnabled)drafters.Add("ChatGPT desktop");
            if(drafters.Count>0)contextPanel.Children.Add(Text("Your connected AI uses sampled frames. Its usage is separate from MM draft credits.",AccountBodySize,Muted,false));
            var choices=new ComboBox{ItemsSource=drafters,SelectedIndex=drafters.Count==0?-1:0,MinWidth=125,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,6,0)};
            AutomationProperties.SetName(choices,"Generate caption with");
            choices.ToolTip="Your connected AI provider. Provider usage is billed separately from MM credits.";
            // Prefers the drafter that produced the current text. Otherwise it falls back to
            // desktop chat when auto-drafting with it is on.
            if(drafters.Contains(draftOrigin))choices.SelectedItem=draftOrigin;
            else if(settings.AutoDraftWithDesktopChat && drafters.Contains("ChatGPT desktop"))choices.SelectedItem="ChatGPT desktop";
            IEnumerable<string> copiedKeywords=null,copiedHashtags=null;
            var copySection=new Expander{Header="Copy from another video",Margin=new Thickness(0,4,0,8)};
            var donorList=new ComboBox{Margin=new Thickness(0,6,0,6)};
            AutomationProperties.SetName(donorList,"Earlier video");
            // Every other video is offered as a donor, most recently modified first. The Video
            // object travels in each item's Tag.
            foreach(var other in Videos.Where(item=>item.Id!=v.Id).OrderByDescending(item=>item.ModifiedUtc))
            donorList.Items.Add(new ComboBoxItem{Content=DisplayTitle(other)+" · "+SourceFilename(other),Tag=other});
            bool copying=false;
            // Overwrites the caption and description with the donor's. It keeps the donor's
            // keywords and copyable hashtags as seeds and rebuilds the tag panel from the donor,
            // or empties it when the donor has no metadata. It calls SaveDraft only when no draft
            // is running and the copied caption is not blank.
            var copy=Button("Use this video's text",()=>
            {
                var selected=(donorList.SelectedItem as ComboBoxItem)==null?null:(donorList.SelectedItem as ComboBoxItem).Tag as Video;
                if(selected==null)return;
                input.Text=selected.Caption??"";context.Text=selected.CreatorDescription??"";descriptionDisclosure.IsExpanded=true;
                copiedKeywords=selected.SeoTags;copiedHashtags=CaptionConventions.CopyableHashtags(selected.Caption);
                if(HasMetadata(selected))showTags(selected.SeoTags,selected.VisualSummary+"; written by "+ProviderWriter(selected));
                else showTags(new string[0],"No earlier tags recorded");
                if(!copying && !string.IsNullOrWhiteSpace(input.Text))SaveDraft();
            },false,false);copy.HorizontalAlignment=HorizontalAlignment.Left;copy.IsEnabled=false;
            // Changing the selection clears the copied seeds, so only an explicit "Use this
            // video's text" click puts seeds into the save or the draft.
            donorList.SelectionChanged+=(s,e)=>
            {
                var selected=(donorList.SelectedItem as ComboBoxItem)==null?null:(donorList.SelectedItem as ComboBoxItem).Tag as Video;
                copy.IsEnabled=selected!=null;
                copiedKeywords=copiedHashtags=null;
            };
            copySection.Content=Stack(donorList,copy);
            // The copy section appears only when at least one other video exists.
            if(donorList.Items.Count>0)reviewPanel.Children.Add(copySection);
            bool removing=false;Button save=null;
            // Save does nothing while a draft runs. Any copied seed counts as a tag change.
            // donorNeedsReview is true only when seeds were copied from a selected donor that
            // itself needs review.
            save=Button("Save",delegate{if(copying)return;string caption=input.Text,original=v.Caption??"";bool tagsChanged=copiedKeywords!=null||copiedHashtags!=null,providerChanged=false;var donorNeedsReview=copiedKeywords!=null && ((donorList.SelectedItem as ComboBoxItem)==null?null:(donorList.SelectedItem as ComboBoxItem).Tag as Video)!=null && ((donorList.SelectedItem as ComboBoxItem).Tag as Video).NeedsReview;
                // SetCaptionObserved returns the stored video and reports, through out parameters,
                // the origin it stored and a sensitivity value used in the log line.
                UiError(delegate{string storedOrigin,sensitivity;var found=state.SetCaptionObserved(v.Id,caption,null,ai.IsChecked==true,displayTitle.Text,SaveInput("Additional keywords and hashtags",details.Content as StackPanel),copiedKeywords,copiedHashtags,context.Text,null,draftOrigin,appliedHostedHash,out storedOrigin,out sensitivity);
                    // Compares trimmed text by ordinal, so whitespace at the ends is not a change.
                    // For example, "Hi " and "Hi" count as unchanged.
                    bool captionChanged=!string.Equals((original??"").Trim(),(caption??"").Trim(),StringComparison.Ordinal);
                    bool contentChanged=tagsChanged||captionChanged;
                    // Clears the review flag on the saved video when the copied donor also needed
                    // review.
                    if(found.NeedsReview && donorNeedsReview)found.NeedsReview=false;
                    // Outside demo mode, a content change with automation enabled, a non-blank
                    // saved caption and hosted access intact resets every provider and
                    // desktop-chat setting on the settings object. It also sets providerChanged so
                    // the preference update is logged.
                    if(!demo && contentChanged && settings.AutomationEnabled && !String.IsNullOrWhiteSpace(found.Caption) && !HostedAccessLost){
                        settings.Provider="None";
                        settings.ApiKey="";
                        settings.DesktopChatEnabled=false;
                        settings.AutoDraftWithDesktopChat=false;
                        settings.PerformPublishingActionsWithDesktopChat=false;
                        providerChanged=true;
                    }
                    if(tagsChanged || providerChanged)state.Log("Updated preferences for: "+DisplayTitle(found)+".");
                    // Setting removing before closing stops the line after UiError from
                    // re-enabling a button on a window that is already closing.
                    LocalStore.SaveGenerated();Log(found.NeedsReview?"Saved title and caption for "+DisplayTitle(found)+"; source review is still required.":"Saved title and caption for "+DisplayTitle(found)+"."+SensitiveClause(sensitivity));Render();removing=true;CloseActivePreview();w.DialogResult=true;w.Close();});
                // When the save did not complete, the button is re-enabled unless a draft is
                // running.
                if(!removing)save.IsEnabled=!copying;
            },true,false);
            // Moves the button row into a DockPanel with Save docked to the right, so the row
            // takes the remaining width.
            var saveRow=new DockPanel();footer.Children.Remove(row);footer.Children.Add(saveRow);
            DockPanel.SetDock(save,Dock.Right);saveRow.Children.Add(save);saveRow.Children.Add(row);
            // Outside demo mode it adds the hosted caption option. Its callback marks the result
            // as needing review and scrolls the editor to the top.
            if(!demo)AddHostedCaptionChoice(w,v,context,descriptionDisclosure,reviewPanel,row,status,save,delegate(DesktopLicense.HostedDraft received){status.Text="This caption requires your review because it was created from an automated sample.";if(captionScroll!=null)captionScroll.ScrollToVerticalOffset(0);});
            if(drafters.Count>0)row.Children.Add(choices);
            Button review=null;
            // Cancelled when the window closes, so background drafting and version listing stop.
            // It is disposed in the outer finally only after the dialog has returned.
            var closing=new System.Threading.CancellationTokenSource();
            try
            {
            w.Closed+=(s,e)=>closing.Cancel();
            // Does nothing unless the video needs review and still exists. It lists versions off
            // the UI thread, then lets the user choose one. No versions, a failed listing, or no
            // choice leaves a status message without recording anything; an approved choice is
            // recorded on a worker thread.
            Func<Task> prepareBeforeGeneration=async()=>
            {
                if(!v.NeedsReview||state.FindVideo(v.Id)==null)return;
                List<VideoVersion> versions;
                try{versions=await Task.Run(()=>AsyncPreparation.Versions(state,v.Id,v.Path),closing.Token);}
                catch(Exception ex){status.Text="Review unavailable: "+ex.Message;ShowVersionReview(v,false);return;}
                if(versions.Count==0){status.Text="No unambiguous accessible video version was found.";return;}
                var approved=VersionReview.Choose(this,versions,false);
                if(approved==null){status.Text="Review unchanged. Caption generation is paused.";ShowVersionReview(v,false);return;}
                var selected=approved.Path;
                await Task.Run(()=>state.RecordVideoVersion(v.Id,selected));
            };
            // Sets copying for the whole run, so Save, autosave and repeat clicks are blocked
            // until the finally resets it, including after errors.
            review=ProcessingButton("Draft with selected AI", async()=>{
                if(copying)return;
                copying=true;
                try
                {
                if(prepareBeforeGeneration!=null)await prepareBeforeGeneration();
            string caption=input.Text,original=v.Caption??"";bool captionChanged=!string.Equals((original??"").Trim(),(caption??"").Trim(),StringComparison.Ordinal);
            string provider=choices.SelectedItem as string ?? settings.Provider;
            // Uses the same trimmed comparison as Save. A changed caption or copied keywords, with
            // automation on, resets the provider settings before drafting. The provider chosen on
            // the line above is still used for this run.
            if(settings.AutomationEnabled && (captionChanged || copiedKeywords!=null) && !String.IsNullOrWhiteSpace(v.Caption) && !HostedAccessLost){
                settings.Provider="None";
                settings.ApiKey="";
                settings.DesktopChatEnabled=false;
                settings.AutoDraftWithDesktopChat=false;
                settings.PerformPublishingActionsWithDesktopChat=false;
            }
            Log("Generating caption for "+DisplayTitle(v)+" via "+provider+".");WorkDialog("Writing caption","Preparing up to four review frames…","The caption provider decides when its normal 20 second timeout and retry window applies.","30–150 sec");
            var video=v;var initialTags=new List<string>(SplitTags(details.Content as StackPanel));
            var request=new CaptionRequest{ContextText=context.Text??"",KeywordSeed=copiedKeywords,HashtagSeed=copiedHashtags,IntendedAiDisclosure=ai.IsChecked==true};
            // ownsRequest is true when BeginGenerationRequest returns false; that case is logged
            // as waiting for a request already running.
            bool wasWatching=state.IsWatching(video.WorkspaceId),ownsRequest=!state.BeginGenerationRequest(video.WorkspaceId,provider);
            if(ownsRequest)Log("AI captioning is already running; waiting for the current request.");
            WorkDialog("Writing caption","Sending four video frames and this draft request…","You can wait for the automatic 20 second per-request timeout/retry, or cancel this task.","Up to 150 sec");
            // The linked source makes closing the window cancel the draft. LinkCancel registers it
            // with the shared state, and the finally below undoes that registration.
            var wait=state.WaitForIdle(state.Workspaces.First(entry=>entry.Id==video.WorkspaceId),provider);var cancel=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(closing.Token);var linked=state.LinkCancel(cancel);
            Action<double,long?> reportProgress=(fraction,expected)=>WaitDialog("Writing caption","Sending four video frames and this draft request…","You can wait for the automatic 20 second per-request timeout/retry, or cancel this task.","Up to 150 sec",fraction,expected==null?"Progress: remaining time unavailable":"Progress: waiting for video upload");
            // Runs on a worker thread, which waits for the workspace to become idle. Its finally,
            // on every exit, checks whether the link was still held: if so it releases it, clears
            // the work dialog, shows "Cancelling…" and cancels the token. The token is then
            // disposed, and the watch is stopped on the UI thread only if none was running before
            // and EndGenerationRequest returns true.
            bool generated=await Task.Run(()=>
            {
                wait.WaitOne(System.Threading.Timeout.Infinite,false);
                try
                {
                    // Holding the per-workspace lock serializes drafting with other work on the
                    // same workspace's storage.
                    lock(DesktopStorage.GetLock(video.WorkspaceId))
                    {
                        string localError=null;
                        // For the "MM license" provider, an image sequence of two or more slides
                        // needs a caption for every slide before drafting.
                        if(provider=="MM license" && video.Kind=="image" && video.ImageSlides.Count>1 && !ImageSequenceCaptionMap.Complete(video.ImageSlides))
                            throw new InvalidOperationException("MM v4 need every image slide's individual caption before it can draft the image sequence.");
                        DesktopLicense.HostedDraft hosted=provider=="MM license" ? DesktopLicense.CaptionVideo(video,request,initialTags,cancel.Token,out localError,ImageSequenceEngine.ElementCaptionBrief(video),ImageSequenceEngine.ElementIndex(video)) : null;
                        // A hosted draft is stored and accounted at once, and the worker returns
                        // true. The .Result call blocks only this worker thread while
                        // latest-version availability is checked.
                        if(hosted!=null){StoreAndAccountHostedDraft(hosted,video.Id,v,!WaitForLatestVideoAvailability(video.Id,cancel.Token).Result);return true;}
                        if(localError!=null)throw new InvalidOperationException(localError);
                        // Otherwise the engine gets the whole file's bytes. Each progress update
                        // replaces the shared draft and reports 45%.
                        return Engine.GenerateCaption(state,video.WorkspaceId,provider,System.IO.File.ReadAllBytes(video.Path),request,initialTags,video.Path,cancel.Token,update=>{draft=update;reportProgress(0.45,null);});
                    }
                }
                finally{bool stole=linked;linked=linked && state.UnlinkCancel(cancel);if(stole){WorkDialog("","","","");status.Text="Cancelling…";cancel.Cancel();}cancel.Dispose();if(!wasWatching && state.EndGenerationRequest() && System.Windows.Application.Current!=null){var model=state.ActiveWorkspace;System.Windows.Application.Current.Dispatcher.Invoke(()=>state.StopWatch(model.Id));}}
            });
            // After a successful draft the button stays disabled for the rest of this dialog.
            if(generated && review!=null)review.IsEnabled=false;
            WorkDialog("","","","");
            if(!generated)return;
            Log("Generated a video title and AI caption for review.");
            // Uses the draft captured by the last progress update.
            AddCaptionProposal(draft,review,v,showTags);
            status.Text="Review the title and caption, then save.";
            }
            catch(Exception ex){
                // Any failure, including one from version preparation, clears the work dialog and
                // reports the exception type and message.
                WorkDialog("","","","");
                Notify(ex.GetType().Name+": "+ex.Message);
            }
            finally{copying=false;}
        },false,false);
        // Drafting is offered only when a drafter exists and the source no longer needs review.
        review.IsEnabled=drafters.Count>0 && !v.NeedsReview;
        review.ToolTip="Generate a fresh draft using four video frames. API usage charges may apply.";
        if(v.NeedsReview)
        {
            // A versioned source needs an explicit pick (and an approval preview)
            // before the provider sees which frames to caption. No automatic choice.
            status.Text="Review the source file before generating a caption.";
            Button chooseVersion=null;
            // Disables its own button while the review runs, then recomputes whether drafting is
            // allowed once review has finished.
            chooseVersion=Button("Review source file",async()=>{chooseVersion.IsEnabled=false;try{await prepareBeforeGeneration();review.IsEnabled=drafters.Count>0 && !v.NeedsReview;}finally{chooseVersion.IsEnabled=true;}},false,false);
            chooseVersion.ToolTip="Preview and approve the exact video used for caption generation.";
            row.Children.Add(chooseVersion);
        }
        row.Children.Add(review);
        if(drafters.Count==0){
            status.Text="Write your caption here or connect your own provider for visual review.";
            if(!demo && ConfigureAi!=null){
                Button connect=null;
                // While a draft runs, a click only disables Save. Otherwise it opens AI setup and
                // sets Save's state from UiError's result. If automation is then enabled for Wid,
                // this dialog closes with false and a fresh editor opens without auto-drafting.
                connect=Button("Connect AI",()=>save.IsEnabled=copying?false:UiError(()=>{ConfigureAi(w,state);if(state.SettingsFor(Wid).AutomationEnabled){w.DialogResult=false;CloseActivePreview(w);OpenCaptionEditor(v,false);}}),false,false);
                row.Children.Add(connect);
            }
        }
        // When a draft was requested, version preparation runs first after rendering. The draft
        // starts only if the button is then enabled, and preparation errors appear in the status
        // line.
        if(generate)w.ContentRendered+=async(s,e)=>{if(prepareBeforeGeneration!=null){try{await prepareBeforeGeneration();}catch(Exception ex){status.Text="Review unavailable: "+ex.Message;return;}}if(review.IsEnabled)await review.InvokeAsync();};
        captionReviewSource=v;ScrollViewer scrollReview=null;w.Closed+=(s,e)=>captionReviewSource=null;
        captionReviewNavigate=direction=>
        {
            if(scrollReview==null)return;
            // Home moves up one viewport, End moves down one, and anything else moves 46 pixels;
            // the result is clamped to the scrollable range. For example, offset 20 with Home and
            // viewport 300 gives max(0, −280) = 0.
            double amount=direction=="Home"?-scrollReview.ViewportHeight:direction=="End"?scrollReview.ViewportHeight:46;
            scrollReview.ScrollToVerticalOffset(Math.Max(0,Math.Min(scrollReview.ScrollableHeight,scrollReview.VerticalOffset+amount)));
        };
        // The finally clears the shared review fields even if the dialog throws.
        try{return w.ShowDialog()==true;}finally{captionReviewSource=null;captionReviewNavigate=null;}
            }
            finally{closing.Dispose();}
        }
    }
}
