/*
 * Reviews and runs the replacement of a scheduled TikTok post with a copy at a later release time.
 * ReviewTikTokReplacement checks the proposed action against saved operations, the newest queue
 * snapshot and a linked local source. It then opens an embedded TikTok session, builds a native
 * provider and coordinator, runs a read-only inspection and asks the user to confirm before it
 * stages or prepares the request. ShowTikTokReplacementExecution then shows a dialog whose buttons
 * resume the operation, approve deleting the old copy or keep it, redrawing from each record the
 * coordinator returns. The shared busy, accountCancellation and workspace picker state is held for
 * the whole run and reset in the finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a callback that ignores its request and binds the reviewed source file to the old
        /// remote ID. The hash is lowercased to match the lowercased hashes in the inspection
        /// payload, and VerifiedUtc is taken each time the callback runs, not when it is built.
        /// </summary>
        private static Func<NativeScheduleReplacementRequest, NativeReplacementSourceBinding> TikTokReviewSourceBinding(string workspace, string accountId, string oldRemoteId, Video source)
        {
            return _ => new NativeReplacementSourceBinding { WorkspaceId = workspace, AccountId = accountId, OldRemoteId = oldRemoteId, SourcePath = source.Path, SourceSha256 = source.Hash.ToLowerInvariant(), VerifiedUtc = DateTime.UtcNow };
        }

        /// <summary>
        /// Reads the published list when the provider calls it, not now. With no published video
        /// it throws, and no replacement is uploaded.
        /// </summary>
        private static Func<NativeScheduleReplacementRequest, CancellationToken, Task<NativePublishedVideoEvidence>> TikTokPublishedEvidence(TikTokConnectionClient client, string workspace, string accountId)
        {
            // The request argument is ignored. Only the cancellation token is passed on to the
            // published-list read, which happens at call time.
            return async (_, cancellation) =>
            {
                var postedSnapshot = await client.ReadPublishedAsync(workspace, cancellation);
                // A null list and an empty list are treated the same way.
                if (postedSnapshot.Videos == null || postedSnapshot.Videos.Count == 0) throw new InvalidOperationException("TikTok Studio did not show a completed old copy; no replacement was uploaded.");
                var observedAt = DateTime.UtcNow;
                // BrowserEvidence throws unless the public videos prove this exact username.
                var proof = TikTokPublishedAccountProof.BrowserEvidence(postedSnapshot, client.GetIdentity(workspace), workspace, accountId, observedAt);
                // IdentityVerified is set to true because reaching this line means BrowserEvidence
                // did not throw. The casts expect the proof dictionary to hold a List<string> and
                // a Dictionary array, and any other type throws InvalidCastException. ObservedUtc
                // comes from the snapshot, not from observedAt.
                return new NativePublishedVideoEvidence { WorkspaceId = workspace, AccountId = accountId, IdentityVerified = true, ObservedUtc = postedSnapshot.ObservedUtc, VideoIds = (List<string>)proof["videoIds"], PublishedTimes = (Dictionary<string, object>[])proof["publishedTimes"] };
            };
        }

        /// <summary>
        /// Does nothing while busy or in demo mode. With stageOnly set, the run stops after a
        /// reviewed request is staged. The staged callback fires from finally only when staging
        /// succeeded and the same workspace is still selected.
        /// </summary>
        private async Task ReviewTikTokReplacement(UnifiedCorrectionAction action, Window owner, bool stageOnly, Action staged)
        {
            if (busy || demo) return;
            EmbeddedTikTokSession session = null;
            bool stageResult = false;
            // The workspace is captured once, so later comparisons with Wid can detect a workspace
            // switch during any await.
            string workspace = Wid;
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // A serialize and deserialize round trip gives a separate copy of the action, so the
            // caller's object and this run cannot change each other.
            action = serializer.Deserialize<UnifiedCorrectionAction>(serializer.Serialize(action));
            var cancellationSource = new CancellationTokenSource();
            // Publishes the token source so other code can cancel this run. It is cleared and
            // disposed in finally.
            accountCancellation = cancellationSource;
            busy = true; workspacePicker.IsEnabled = false;
            var ownerView = PlatformAccountProgress("TikTok replacement", "Reading the exact source and queue. Uploading requires your reviewed replacement plan.", cancellationSource, "TikTok");
            ownerView.Owner = owner;
            // Closing the progress window cancels the whole run, including the session and the
            // inspection awaits.
            ownerView.Closing += delegate { cancellationSource.Cancel(); };
            ownerView.Show();
            try
            {
                if (!NativeTikTokReviewable(action) || action.WorkspaceId != workspace) throw new InvalidOperationException("Choose an exact TikTok video with its current UTC release and a later proposed release.");
                var replacementsRoot = System.IO.Path.Combine(Store.DataDirectory, "native-replacements");
                var saved = NativeScheduleReplacementCoordinator.ReadSaved(replacementsRoot, workspace);
                // SingleOrDefault throws if two saved records share this remote ID and old time.
                // That exception reaches the generic attention dialog.
                var existing = saved.SingleOrDefault(r => r.Request.OldRemoteId == action.RemoteId && r.Request.OldTargetUtc == action.OldUtc);
                // A saved record for the same post and old release blocks any different proposed
                // release. The user has to handle the saved operation first.
                if (existing != null && (existing.Request.OldTargetUtc != action.OldUtc || existing.Request.NewTargetUtc != action.NewUtc)) throw new InvalidOperationException("A replacement for this post already has a different saved time. Review the existing operation before choosing another time.");
                // Keeps only queue batches for this account that list the exact remote ID at the
                // exact old UTC time. Null batches are skipped.
                var matches = TikTokReviewBatches(workspace).Where(b => b != null && b.AccountId == action.AccountId && b.Items.Any(i => i.RemoteId == action.RemoteId && i.ScheduledUtc == action.OldUtc));
                // Of the queue batches holding this exact username, video ID and old release, the
                // most recently observed one decides the username used for the rest of the run.
                var knownQueue = matches.OrderByDescending(b => b.ObservedUtc).FirstOrDefault();
                if (knownQueue == null) throw new InvalidOperationException("Read this creator’s TikTok queue first. The exact username, video ID and old release must match the proposal.");
                var resolvedUsername = knownQueue.AccountId;
                var linked = await ResolveNativeSource(workspace, "TikTok", resolvedUsername, action.RemoteId, action.ObservationKey);
                if (linked == null) throw new InvalidOperationException("Link the exact original local video using its preview first. A similar thumbnail does not authorize replacement.");
                // The linked video is looked up again by ID in the current library. A source
                // removed after linking stops the run here.
                var exactSource = state.Videos.SingleOrDefault(v => v.Id == linked.Id);
                if (exactSource == null) throw new InvalidOperationException("The confirmed source is no longer in this creator’s library.");
                var source = CopyReviewSource(exactSource);
                // Reads the whole file on a background thread so an unreadable or missing source
                // throws before a TikTok session opens. The bytes are discarded.
                await System.Threading.Tasks.Task.Run(() => File.ReadAllBytes(source.Path));
                // If the user switched workspace during the awaits, the run ends quietly. The
                // finally block still resets the shared state.
                if (workspace != Wid) return;
                session = await OpenEmbeddedTikTokAsync(owner, workspace, resolvedUsername, cancellationSource.Token);
                // The same command wrapper serves as both the review transport and the delete
                // transport handed to the provider.
                var cdpValue = new NativeTikTokCommand(TikTokNativeCommand(session, workspace, resolvedUsername));
                var pageId = session.PageId;
                var tikTokZone = state.SettingsFor(workspace).TimeZoneId;
                var browserTimeZone = await ReadTikTokQueueTimeZoneAsync(session);
                Guid sourceReviewOperation;
                // The session page ID must parse as a GUID and the browser time zone must be
                // non-blank. Otherwise the user is told to finish sign-in and retry.
                if (!Guid.TryParse(pageId, out sourceReviewOperation) || String.IsNullOrWhiteSpace(browserTimeZone)) throw new InvalidOperationException("The owned TikTok queue or its browser timezone is unavailable. Finish sign-in in the opened window, then retry this review.");
                var reviewSourceBinding = TikTokReviewSourceBinding(workspace, resolvedUsername, action.RemoteId, source);
                var publishedClient = TikTokClient();
                var proveNewest = TikTokPublishedEvidence(publishedClient, workspace, resolvedUsername);
                // The provider receives both the workspace's configured zone and the zone the
                // browser reports, and the two may differ. The source binding and
                // published-evidence callbacks run later, inside the provider.
                var provider = new TikTokNativeReplacementProvider(cdpValue, System.IO.Path.Combine(Store.DataDirectory, "native-tiktok-replacements"), workspace, resolvedUsername, pageId, tikTokZone, browserTimeZone, true, reviewSourceBinding, deleteTransport: cdpValue, publishedEvidenceResolver: proveNewest);
                var coordinator = new NativeScheduleReplacementCoordinator(replacementsRoot, provider);
                // An existing saved operation skips inspection. In stage-only mode a Reviewed
                // record already counts as staged; in all other cases the execution dialog opens
                // on the saved record.
                if (existing != null)
                {
                    if (stageOnly && existing.Phase == "Reviewed") { stageResult = true; return; }
                    if (ownerView.IsVisible) ownerView.Hide();
                    await ShowTikTokReplacementExecution(owner, coordinator, provider, existing, workspace, cancellationSource.Token);
                    return;
                }
                // The "N" format gives 32 hex digits without hyphens. This ID ties the inspection
                // payload to the request built below.
                var operationId = Guid.NewGuid().ToString("N");
                var sourceFile = new FileInfo(source.Path);
                // The payload records the file length and last write time next to the hash, so the
                // inspection can check the file it reads. The old target is formatted as UTC with
                // a literal Z. OldUtc.Value throws if it has no value.
                var cdp = new Dictionary<string, object> { { "operationId", operationId }, { "accountId", resolvedUsername }, { "sourcePath", source.Path }, { "sourceHash", source.Hash.ToLowerInvariant() }, { "sourceLength", sourceFile.Length }, { "sourceModifiedUtc", sourceFile.LastWriteTimeUtc.ToString("o") }, { "aiGenerated", source.AiGenerated }, { "oldRemoteId", action.RemoteId }, { "oldTargetUtc", action.OldUtc.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") }, { "sourceBinding", new Dictionary<string, object> { { "oldRemoteId", action.RemoteId }, { "sourceHash", source.Hash.ToLowerInvariant() }, { "kind", "app-verified-source" } } } };
                var publishedSnapshot = await publishedClient.ReadPublishedAsync(workspace, cancellationSource.Token);
                // Published evidence is embedded in the payload now. The provider's resolver reads
                // the published list again later, when it is called.
                cdp["publishedEvidence"] = TikTokPublishedAccountProof.BrowserEvidence(publishedSnapshot, publishedClient.GetIdentity(workspace), workspace, resolvedUsername, DateTime.UtcNow);
                Notify("Reading exact TikTok caption, audience and source. No upload has been sent.");
                // This call only inspects. The reply must be checked before anything is prepared.
                var inspection = await cdpValue("nativeTikTokReview", workspace, pageId, resolvedUsername, cdp, cancellationSource.Token);
                if (workspace != Wid) return;
                var identity = NativeObject(inspection, "knownOriginal");
                // The inspection must report ReviewAvailable, a verified source, a verified old
                // post and a knownOriginal object. Otherwise its reasons are added to the error.
                if (InspectionText(inspection, "status") != "ReviewAvailable" || !NativeBool(inspection, "sourceVerified") || !NativeBool(inspection, "oldVerified") || identity == null || string.IsNullOrWhiteSpace(browserTimeZone)) throw new InvalidOperationException("The original source, full caption, audience or browser timezone could not be read. Nothing was uploaded. " + String.Join(" ", ReadNativeReasons(inspection)));
                // The known original must echo the same remote ID, lowercased hash and proof kind,
                // have a non-blank caption, and use one of the three listed privacy levels.
                if (InspectionText(identity, "oldRemoteId") != action.RemoteId || InspectionText(identity, "sourceHash") != source.Hash.ToLowerInvariant() || InspectionText(identity, "proofKind") != "app-verified-source" || String.IsNullOrWhiteSpace(InspectionText(identity, "caption")) || !(new[] { "Everyone", "Followers", "Friends" }.Contains(InspectionText(identity, "privacyLevel")))) throw new InvalidOperationException("The native review did not match the exact linked original video.");
                if (ownerView.IsVisible) ownerView.Hide();
                var replacementPolicy = ReplacementPolicyStore().Read(workspace, resolvedUsername);
                // A saved policy that allows server saves builds the request without asking.
                // Otherwise the settings dialog opens, and a null result from it means the user
                // cancelled.
                var request = replacementPolicy != null && replacementPolicy.AllowServerSave ? MakeTikTokReplacementRequest(action, source, identity, operationId, workspace, resolvedUsername, replacementPolicy) : ReviewTikTokReplacementSettings(owner, action, source, identity, operationId, workspace, resolvedUsername);
                if (request == null) return;
                // The confirmation shows both release times converted to the workspace zone. Its
                // first sentence depends on stageOnly.
                var ok = UiNotice.Show(owner, (stageOnly ? "Save these settings for the schedule review? No upload is sent until Apply selected fixes.\n\nCheck @" : "Check @") + resolvedUsername + " and prepare this later release?\n\n" + CorrectionTime(request.OldTargetUtc, tikTokZone) + " → " + CorrectionTime(request.NewTargetUtc, tikTokZone) + "\n\nMidnight will inspect the full rendered table twice and verify each listed video's status before checking the later date. TikTok does not expose a complete future queue through its API. This check covers the inspected table, not an account-wide guarantee. The old copy stays until the later copy is confirmed.", "Review later TikTok release", MessageBoxButton.YesNo, modalContinue: "Continue review");
                if (ok != MessageBoxResult.Yes) return;
                // Coverage is marked reviewed only after an explicit Yes. A cancellation during
                // the dialog is then caught before any coordinator call.
                request.TargetCoverageReviewed = true;
                cancellationSource.Token.ThrowIfCancellationRequested();
                ownerView.Title = "Preparing reviewed TikTok replacement"; ownerView.Show();
                // Staging saves a reviewed request without uploading, and PrepareAsync starts the
                // operation. Both take the same token.
                var record = stageOnly ? await coordinator.StageReviewedAsync(request, cancellationSource.Token) : await coordinator.PrepareAsync(request, cancellationSource.Token);
                // The staged path logs and saves, then leaves it to finally to invoke the staged
                // callback.
                if (stageOnly) { stageResult = true; Store.Log(state, "TikTok replacement reviewed and staged; no upload sent.", workspace); Save(); return; }
                Store.Log(state, "TikTok native replacement " + record.Request.OldRemoteId + ": " + record.Phase + ". Exact outcomes remain journaled.", workspace);
                Save();
                if (ownerView.IsVisible) ownerView.Hide();
                await ShowTikTokReplacementExecution(owner, coordinator, provider, record, workspace, cancellationSource.Token);
            }
            catch (OperationCanceledException) { Notify("TikTok replacement stopped. Resume its saved result before uploading again."); }
            catch (Exception ex) { if (ownerView.IsVisible) ownerView.Hide(); UiNotice.Show(owner, ex.Message, "TikTok replacement needs attention"); }
            finally
            {
                // The embedded session is disposed on every exit path, including early returns and
                // exceptions.
                if (session != null) session.Dispose();
                ownerView.Close(); busy = false; workspacePicker.IsEnabled = true; accountCancellation = null; cancellationSource.Dispose();
                // Runs after the shared state is reset, so the callback sees the window idle
                // again.
                if (stageResult && staged != null && workspace == Wid) staged();
            }
        }

        /// <summary>
        /// Builds and shows a modal dialog for one operation. ShowDialog blocks until the window
        /// closes. Each button handler replaces the captured record with the coordinator's result
        /// and redraws the dialog.
        /// </summary>
        private async Task ShowTikTokReplacementExecution(Window owner, NativeScheduleReplacementCoordinator coordinator, TikTokNativeReplacementProvider provider, NativeScheduleReplacementRecord record, string workspace, System.Threading.CancellationToken cancellation)
        {
            var w = new Window { Title = "TikTok replacement", Width=760, MinWidth=720, Height=460, MinHeight=400, WindowStartupLocation=WindowStartupLocation.CenterOwner, ResizeMode=ResizeMode.CanResize, Background=(Brush)FindResource("BgBrush"), Owner=owner, FontFamily=new FontFamily("Inter") };
            var root = new Grid { Margin=new Thickness(24), RowDefinitions={new RowDefinition{Height=new GridLength(1,GridUnitType.Star)},new RowDefinition{Height=GridLength.Auto},new RowDefinition{Height=new GridLength(1,GridUnitType.Star)},new RowDefinition{Height=GridLength.Auto}}};
            var status = new TextBlock{Foreground=(Brush)FindResource("InkBrush"), TextWrapping=TextWrapping.Wrap, FontSize=16.5, FontFamily=new FontFamily("Inter")};
            var technical = new TextBlock{Foreground=(Brush)FindResource("MutedBrush"), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,8,0,0), FontFamily=new FontFamily("Cascadia Mono"), FontSize=12, Opacity=.68};
            var controls = new WrapPanel{Margin=new Thickness(0,18,0,0)};
            root.Children.Add(new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto, Content=new StackPanel{Children={status,technical}}});
            root.Children.Add(controls); Grid.SetRow(controls,1);
            w.Content = root;
            var working=false;
            // While a coordinator call is in flight, closing is refused so the result can be saved
            // and shown.
            w.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e){ if(working){e.Cancel=true;status.Text="Waiting for the exact saved result. No action will be replayed.";} };
            // Logs the phase of whichever record is current when it is invoked, then saves state.
            Action log = delegate { Store.Log(state, "TikTok native replacement " + record.Request.OldRemoteId + ": " + record.Phase + ".", workspace); Save(); };
            Action render = null;
            // Declared before assignment so the local handlers can call render again after each
            // update. Each call rebuilds every button from the current phase.
            render = delegate {
                status.Text = NativeReplacementPhaseLabel(record.Phase)+"\n"+record.Message;
                // Strips ANSI CSI escape sequences from the provider's last blocked reason. A null
                // reason shows as empty text.
                technical.Text = System.Text.RegularExpressions.Regex.Replace(provider.LastBlockedReason(workspace,record.Request.OperationId)??"","\\x1B\\[[0-?]*[ -/]*[@-~]","");
                controls.Children.Clear();
                // An async void handler, so every exception has to be caught inside it. Controls
                // stay disabled until the call finishes.
                async void Resume()
                {
                    working=true; controls.IsEnabled=false; status.Text="Checking the saved operation and current TikTok schedule…\nThis can take a few minutes. The original stays in place until the later copy is verified."; technical.Text="";
                    try { record=await coordinator.ResumeAsync(workspace,record.Id,cancellation); log(); render(); }
                    catch(Exception ex){status.Text=ex.Message;}
                    finally{working=false; controls.IsEnabled=true;}
                }
                async void ApproveCleanup()
                {
                    // A blank entry cancels. The typed text goes to TikTokDeleteApproval
                    // unchanged, and that method and the coordinator decide whether it counts as
                    // approval.
                    var confirmation=UiNotice.ShowTextEntry(w,"Delete the old calendar copy.\n\nMidnight will remove one verified old copy from one native TikTok calendar. Your public audience list is not selected or changed.\n\nType DELETE to confirm.","Permanently delete the old copy?","Delete old copy","TikTok may show caches briefly. The new copy is already verified.",UiNotice.InspectionModalLimit,w,true);
                    if(string.IsNullOrWhiteSpace(confirmation)) return; working=true; controls.IsEnabled=false; status.Text="Verifying the later copy, then deleting only the exact old copy…";
                    // On failure the record is read again from the coordinator, so the dialog
                    // reflects any state saved before the error. If no record is found, the
                    // previous one is kept.
                    try{record=await coordinator.ApproveDeleteAsync(TikTokDeleteApproval(record,workspace,confirmation),cancellation);log();render();}
                    catch(Exception ex){status.Text=ex.Message;record=coordinator.Read(workspace).FirstOrDefault(r=>r.Id==record.Id)??record;}
                    finally{working=false;controls.IsEnabled=true;}
                }
                async void LeaveOldCopy()
                {
                    // Only Yes continues. The coordinator keeps the operation open with the old
                    // copy in place.
                    var choice=UiNotice.ConfirmEscalation(w,"Leave the old copy in place?\n\nThe verified later copy stays scheduled. TikTok still exposes both copies, so this operation remains open rather than claiming the same post is gone.\n\nYou can reopen this item to remove the old copy later.","Keep old copy for now","Leave old copy"); if(choice!=MessageBoxResult.Yes) return; working=true; controls.IsEnabled=false; status.Text="Keeping the old copy and leaving this operation open…";
                    try{record=await coordinator.ChooseManualCleanupAsync(workspace,record.Id,cancellation);log();render();}catch(Exception ex){status.Text=ex.Message;}finally{working=false;controls.IsEnabled=true;}
                }
                controls.Children.Add(NativeReplacementDialogButton("Verify / resume",Resume,false));
                // Both cleanup buttons need the AwaitingDeleteApproval phase and a known
                // replacement remote ID. Without that ID there is no later copy to check against.
                if(record.Phase=="AwaitingDeleteApproval" && !String.IsNullOrWhiteSpace(record.ReplacementRemoteId)) controls.Children.Add(NativeReplacementDialogButton("Review old-copy removal",ApproveCleanup,false));
                if(record.Phase=="AwaitingDeleteApproval" && !String.IsNullOrWhiteSpace(record.ReplacementRemoteId)) controls.Children.Add(NativeReplacementDialogButton("Leave old copy for me",LeaveOldCopy,false));
                // Opens the defaults editor for the record's account. The current operation is
                // left unchanged.
                controls.Children.Add(NativeReplacementDialogButton("Change replacement defaults", delegate { OpenTikTokReplacementDefaults(w,workspace,record.Request.AccountId); },false));
                controls.Children.Add(NativeReplacementDialogButton("Close",w.Close,false));
            };
            // Draws the first state before the window is shown. Later redraws happen only after
            // button actions.
            render(); w.ShowDialog();
        }
    }
}
