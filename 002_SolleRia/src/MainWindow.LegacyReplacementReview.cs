/*
 * Helpers behind the main window's library, Command Center and Meta correction screens.
 * Workspace-bound work records the current workspace (Wid) first and checks it again after each
 * wait, so a result is dropped if the creator has switched workspaces. Facebook and Instagram
 * replacements come from a native copy's media group, which must name a library video's source
 * hash. A Facebook review saves a request through FacebookLegacyReplacementService and then
 * uploads it with a fresh Page grant. The Instagram cleanup dialog lists saved replacement records
 * and records each manual removal check. InstagramFileChooser drives WebView2's DevTools protocol
 * to get the upload form's file input without showing a native dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Web.WebView2.Core;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// A studio read still running for a workspace, and the page that was shown when the
        /// timer found it.
        /// </summary>
        sealed class StudioReadTarget
        {
            /// <summary>
            /// Workspace id whose reads are matched by the "workspace|" key prefix.
            /// </summary>
            public string Workspace;
            /// <summary>
            /// Page name that was current; the wait stops once the window shows another page.
            /// </summary>
            public string View;
        }

        /// <summary>
        /// Waits, at most 25 seconds so ticks do not pile up, while the workspace's studio reads
        /// run; each read saves and renders its own result when it ends.
        /// </summary>
        async Task PollStudioReadAsync(string workspace, string view)
        {
            // One deadline for the whole wait, so a read that never finishes holds a tick for at
            // most 25 seconds.
            DateTime until = DateTime.UtcNow.AddSeconds(25);
            // Keys are matched with the separator, so workspace "w1" waits on "w1|…" but not on
            // "w12|…". Each check is 500 ms apart, and the loop also ends once the window unloads
            // or the page changes.
            while (IsLoaded && page == view && activeStudioReads.Any(k => k.StartsWith(workspace + "|", StringComparison.Ordinal)) && DateTime.UtcNow < until)
                await Task.Delay(500);
        }

        /// <summary>
        /// Looks up the links of posts the platforms accepted but the app has not linked yet, for
        /// every workspace; linkChecks keeps it to one pass per workspace every 30 seconds.
        /// </summary>
        Task CheckConfiguredLinksOnceAsync()
        {
            // ToArray takes the workspace list as it is now. Each recovery task is started and not
            // awaited, so this returns at once and any waiting or failure stays inside those
            // calls.
            foreach (var w in state.Workspaces.ToArray()) RecoverSubmittedPublishingPostsAsync(w.Id);
            return Task.CompletedTask;
        }

        /// <summary>The week, from Sunday, that holds today.</summary>
        DateTime CurrentLibraryWeek()
        {
            return PlannerSunday(LocalNow());
        }

        /// <summary>A copy of the library's search, filters and page before a render.</summary>
        LibraryViewState RememberLibraryView()
        {
            LibraryViewState view = CurrentLibraryView;
            // A new object holding the current values, so later changes to CurrentLibraryView do
            // not alter what was kept; the page comes from libraryPage, not from the view.
            return new LibraryViewState { Query = view.Query, Platform = view.Platform, View = view.View, Page = libraryPage };
        }

        /// <summary>
        /// Puts back the library's search, filters and page kept before a render, rendering
        /// again only when the render changed them.
        /// </summary>
        void RestoreLibraryView(LibraryViewState keep)
        {
            LibraryViewState view = CurrentLibraryView;
            // When all four values still match there is nothing to restore, and returning here
            // avoids a second render.
            if (view.Query == keep.Query && view.Platform == keep.Platform && view.View == keep.View && libraryPage == keep.Page) return;
            // Every value is written back before the single Render, so it draws the restored
            // search, filters and page together.
            view.Query = keep.Query; view.Platform = keep.Platform; view.View = keep.View; libraryPage = keep.Page;
            Render();
        }

        /// <summary>
        /// The Command Center's batch cards: "upload" opens the YouTube batch, "share" matches one
        /// reviewed video to its future YouTube release and prepares its Facebook and Instagram
        /// copies for review.
        /// </summary>
        void ImportBatch(string mode)
        {
            // The upload card only opens the video batch, limited to YouTube; any mode other than
            // these two does nothing.
            if (mode == ShareBatchRunner.Upload) { OpenVideoBatch(new[] { "YouTube" }); return; }
            if (mode != ShareBatchRunner.Share) return;
            // The workspace is captured before the chooser opens, so a pick made after a workspace
            // switch is ignored.
            string workspace = Wid;
            string channel = BoundYouTubeChannel(workspace);
            // Sharing needs a bound YouTube channel; without one it stops with a notice before
            // anything is chosen.
            if (string.IsNullOrWhiteSpace(channel)) { Notify("Connect the YouTube channel for this workspace first."); return; }
            ChooseCommandVideo(ShareBatchRunner.ShareVerb, async video =>
            {
                // The callback runs after the creator picks a video, so it checks again that the
                // workspace is unchanged.
                if (Wid != workspace) return;
                // Exactly one video goes into the batch, with a copy of the workspace's publishing
                // settings and Facebook and Instagram as targets. This lambda is async, so
                // failures are caught here and shown as a notice.
                try { await PrepareSharedBatchAsync(new List<Video> { video }, channel, CopyPublishingSettings(state.SettingsFor(workspace)), new List<string> { "Facebook", "Instagram" }); }
                catch (Exception ex) { Notify(ex.Message); }
            });
        }

        /// <summary>
        /// The board's disclosure: a small arrow and the header on one line, the content shown
        /// below it while expanded.
        /// </summary>
        static ControlTemplate BoardDisclosureTemplateFactory()
        {
            // The toggle's IsChecked is bound two-way to the Expander's IsExpanded, so a click
            // expands the content and code that sets IsExpanded moves the toggle. The arrow path
            // points right when closed and is swapped for a downward chevron when checked. The
            // body presenter is collapsed unless IsExpanded is true.
            return (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Expander\">"
                + "<DockPanel><ToggleButton DockPanel.Dock=\"Top\" Focusable=\"True\" Cursor=\"Hand\" Foreground=\"{TemplateBinding Foreground}\" Content=\"{TemplateBinding Header}\" IsChecked=\"{Binding IsExpanded,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}\">"
                + "<ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border Background=\"Transparent\" Padding=\"0,2,0,2\"><StackPanel Orientation=\"Horizontal\">"
                + "<Path x:Name=\"arrow\" Data=\"M 0 0 L 4 4 L 0 8\" Stroke=\"{TemplateBinding Foreground}\" StrokeThickness=\"1.5\" VerticalAlignment=\"Center\" Margin=\"2,0,6,0\"/>"
                + "<ContentPresenter VerticalAlignment=\"Center\"/></StackPanel></Border>"
                + "<ControlTemplate.Triggers><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"arrow\" Property=\"Data\" Value=\"M 0 0 L 4 4 L 8 0\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template></ToggleButton>"
                + "<ContentPresenter x:Name=\"body\" Visibility=\"Collapsed\" Margin=\"0,4,0,0\"/></DockPanel>"
                + "<ControlTemplate.Triggers><Trigger Property=\"IsExpanded\" Value=\"True\"><Setter TargetName=\"body\" Property=\"Visibility\" Value=\"Visible\"/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        }

        /// <summary>A companion post request the review refused; its message is shown as the reason.</summary>
        sealed class WebReviewException : Exception
        {
            public WebReviewException(string message) : base(message) { }
        }

        /// <summary>A library video's destinations as the companion page lists them.</summary>
        static object CompanionCoverageObject(InboxVideoCoverage coverage)
        {
            // A video counts as needing review when either the coverage or its source needs
            // review. A null Platforms list becomes an empty array, so the page always receives a
            // platforms list.
            return new
            {
                needsReview = coverage.NeedsReview || coverage.SourceNeedsReview,
                neverPosted = coverage.NeverPostedConfirmed,
                platforms = (coverage.Platforms ?? new List<InboxPlatformCoverage>()).Select(p => new { platform = p.Platform, account = p.AccountId, status = p.Status, reason = p.Reason, sourceMatch = p.HasSourceMatch }).ToArray()
            };
        }

        /// <summary>
        /// Runs the step script that opens Instagram's file chooser with the chooser intercepted,
        /// and returns the remote object of the file input it was opened for.
        /// </summary>
        static async Task<string> InstagramFileChooser(CoreWebView2 core, string expression, CancellationToken token)
        {
            var json = new JavaScriptSerializer();
            var opened = new TaskCompletionSource<long>();
            // The event receiver is subscribed before interception is turned on, so a chooser
            // opened by the script cannot be missed.
            var receiver = core.GetDevToolsProtocolEventReceiver("Page.fileChooserOpened");
            EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> chosen = (s, e) =>
            {
                object node;
                var args = json.Deserialize<Dictionary<string, object>>(e.ParameterObjectAsJson);
                // Only the first event settles the result, because TrySet calls do nothing once
                // the task has finished. A payload without backendNodeId fails the wait with the
                // upload-form message.
                if (args != null && args.TryGetValue("backendNodeId", out node) && node != null) opened.TrySetResult(Convert.ToInt64(node));
                else opened.TrySetException(new InvalidOperationException("Instagram changed its upload form. Reopen the draft."));
            };
            receiver.DevToolsProtocolEventReceived += chosen;
            try
            {
                // Page events are delivered only after Page.enable. With interception on, a file
                // chooser raises Page.fileChooserOpened instead of showing the system dialog.
                await core.CallDevToolsProtocolMethodAsync("Page.enable", "{}");
                await core.CallDevToolsProtocolMethodAsync("Page.setInterceptFileChooserDialog", "{\"enabled\":true}");
                await core.ExecuteScriptAsync(expression);
                // The chooser must open within 15 seconds of the script's click.
                using (token.Register(() => opened.TrySetCanceled()))
                    if (await Task.WhenAny(opened.Task, Task.Delay(TimeSpan.FromSeconds(15))) != opened.Task) throw new InvalidOperationException("Instagram did not open its file chooser. Reopen the draft.");
                long backend = await opened.Task;
                // DOM.resolveNode turns the backend node id into a remote object. Its objectId is
                // the handle the caller uses to set files on that input.
                var resolved = json.Deserialize<Dictionary<string, object>>(await core.CallDevToolsProtocolMethodAsync("DOM.resolveNode", json.Serialize(new { backendNodeId = backend })));
                object remote, objectId;
                // Any missing level in the reply (no object, object not a map, no objectId) is
                // treated as a changed form.
                if (resolved == null || !resolved.TryGetValue("object", out remote) || !(remote is Dictionary<string, object>) || !((Dictionary<string, object>)remote).TryGetValue("objectId", out objectId))
                    throw new InvalidOperationException("Instagram changed its upload form. Reopen the draft.");
                return (string)objectId;
            }
            finally
            {
                // Runs on success, timeout and error alike. Unsubscribing and turning interception
                // back off leave the page to open its normal dialog later; a failed disable is
                // ignored so it cannot replace the original result or exception.
                receiver.DevToolsProtocolEventReceived -= chosen;
                try { await core.CallDevToolsProtocolMethodAsync("Page.setInterceptFileChooserDialog", "{\"enabled\":false}"); } catch (Exception) { }
            }
        }

        /// <summary>
        /// The Facebook replacement records of a creator's Page; a replacement is bound to the
        /// native copy only while that copy is still linked to the request's exact source.
        /// </summary>
        FacebookLegacyReplacementService FacebookReplacementStore(string workspace, string pageId)
        {
            // Records are kept under the app data directory, and the predicate filters them to
            // this workspace and Page. A record with no Source never matches, and a record whose
            // old native copy has since been relinked to another source stops matching.
            return new FacebookLegacyReplacementService(Path.Combine(Store.DataDirectory, "facebook-legacy-replacements"), FacebookJournal(),
                r => r.WorkspaceId == workspace && r.PageId == pageId && r.Source != null &&
                    NativeMediaGroups.Lookup(workspace, "Facebook", pageId, r.OldNativeId, r.ObservationKey) == "source-sha256:" + r.Source.Hash);
        }

        /// <summary>
        /// Reviews a later Facebook copy of a native post whose date cannot be edited: the old
        /// copy stays, the later copy is saved in the Facebook journal and uploaded once the
        /// creator confirms the checks.
        /// </summary>
        async void ReviewFacebookLegacyReplacement(Window owner, UnifiedCorrectionAction action)
        {
            // Returns silently while another operation is busy or in demo mode.
            if (busy || demo) return;
            string workspace = Wid;
            try
            {
                MetaReadIdentity identity = MetaIdentity();
                // The connected Page must be the one the correction names, or the upload would go
                // to a different Page.
                if (!FacebookLegacyReviewable(action) || identity == null || identity.PageId != action.AccountId)
                    throw new InvalidOperationException("Connect the same Facebook Page and select its exact native copy first.");
                string group = NativeMediaGroups.Lookup(workspace, "Facebook", action.AccountId, action.RemoteId, action.ObservationKey) ?? "";
                // The media group must have the form "source-sha256:<hash>". SingleOrDefault
                // throws if two library videos share that hash, and the outer catch reports it.
                Video video = group.StartsWith("source-sha256:", StringComparison.Ordinal) ? Videos.SingleOrDefault(v => "source-sha256:" + v.Hash == group) : null;
                if (video == null) throw new InvalidOperationException("Link this exact native copy to its original source in the library first.");
                Video source = CopyReviewSource(video);
                // The source is copied, and its hash is checked against the library's value off
                // the UI thread before anything is offered for upload.
                await Task.Run(() => VerifyReviewSourceHash(source, video.Hash));
                // Stops silently when the creator switched workspaces during the hash check.
                if (Wid != workspace) return;
                string zone = state.SettingsFor(workspace).TimeZoneId;
                string caption = action.ExpectedCaption ?? StudioCaption(source, false, "Facebook");
                // A proposed time later than the old release is used; otherwise it is the old
                // release plus one day. For example, old 09:00 on the 10th with no proposal gives
                // 09:00 on the 11th.
                DateTime target = action.NewUtc.HasValue && action.NewUtc > action.OldUtc ? action.NewUtc.Value : action.OldUtc.Value.AddDays(1);
                // A default less than 30 minutes ahead, or already past, is moved to one day from
                // now.
                if (target < DateTime.UtcNow.AddMinutes(30)) target = DateTime.UtcNow.AddDays(1);
                // Height follows the window minus 50, kept between 440 and 540: a 700-pixel window
                // gives 540, a 400-pixel window gives 440.
                var w = CreateThemedDialog("Facebook replacement review", 620, Math.Min(540, Math.Max(440, ActualHeight - 50)));
                w.Owner = owner;
                var body = new StackPanel { Margin = new Thickness(18) };
                body.Children.Add(Text("Later Facebook release", 16, Ink, true));
                body.Children.Add(Text(identity.PageName + " · old copy " + action.RemoteId, AccountBodySize, Muted, false));
                body.Children.Add(Text(DisplayTitle(source), 12, Ink, true));
                body.Children.Add(Text("Facebook does not offer a native date edit for this copy. This saves a later upload and keeps a manual cleanup task for the old copy.", AccountBodySize, Muted, false));
                body.Children.Add(Text("Old release: " + CorrectionTime(action.OldUtc, zone), AccountBodySize, Muted, false));
                // The editable time is shown in the workspace's time zone, and the save handler
                // converts it back with the same zone.
                var targetInput = Input(TimeZoneInfo.ConvertTimeFromUtc(target, TimeZoneInfo.FindSystemTimeZoneById(zone)).ToString("yyyy-MM-dd HH:mm"));
                body.Children.Add(Text("Later release · " + FriendlyZone(), AccountBodySize, Muted, false));
                body.Children.Add(targetInput);
                var capacity = new CheckBox { Content = "I checked the later date has room for this video and no same-time release.", FontSize = AccountBodySize, Margin = new Thickness(0, 8, 0, 8) };
                // Both radio buttons share a group, so only one outcome for the old copy can be
                // chosen; the save handler requires one of them.
                var absent = new RadioButton { GroupName = "FacebookOldCopy", Content = "I removed the old native copy and checked it is absent.", FontSize = AccountBodySize, Margin = new Thickness(0, 0, 0, 8) };
                var risk = new RadioButton { GroupName = "FacebookOldCopy", Content = "Leave the old copy for me to delete later; I accept both releases may appear until then.", FontSize = AccountBodySize, Margin = new Thickness(0, 0, 0, 10) };
                body.Children.Add(capacity); body.Children.Add(absent); body.Children.Add(risk);
                var status = Text("", AccountBodySize, Muted, false); body.Children.Add(status);
                // Declared first so the click handler can disable and re-enable its own button.
                Button save = null;
                save = Button("Save later copy", async delegate
                {
                    DateTime local;
                    // Only the exact invariant "yyyy-MM-dd HH:mm" form is accepted, matching how
                    // the default was printed.
                    if (!DateTime.TryParseExact(targetInput.Text.Trim(), "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out local)) { status.Text = "Enter the later release as yyyy-MM-dd HH:mm."; return; }
                    if (capacity.IsChecked != true || (absent.IsChecked != true && risk.IsChecked != true)) { status.Text = "Confirm the date check and choose what happens to the old copy."; return; }
                    if (Wid != workspace) { w.Close(); return; }
                    // Disabled while saving and uploading to block a second request, and enabled
                    // again only on failure.
                    save.IsEnabled = false;
                    try
                    {
                        // TargetCapacityReviewed is set to true because the checkbox was required
                        // above. The two old-copy flags mirror whichever radio button is chosen. A
                        // local time that the zone cannot convert throws, and the error is shown
                        // in the status text.
                        var request = new FacebookLegacyReplacementRequest { WorkspaceId = workspace, PageId = identity.PageId, OldNativeId = action.RemoteId, ObservationKey = action.ObservationKey,
                            OldTargetUtc = DateTime.SpecifyKind(action.OldUtc.Value, DateTimeKind.Utc), TargetUtc = TimeZoneInfo.ConvertTimeToUtc(local, TimeZoneInfo.FindSystemTimeZoneById(zone)),
                            Source = source, Title = action.ExpectedTitle ?? DisplayTitle(source), Caption = caption, AiGenerated = source.AiGenerated,
                            TargetCapacityReviewed = true, OldAbsenceReviewed = absent.IsChecked == true, DuplicateRiskAccepted = risk.IsChecked == true };
                        var service = FacebookReplacementStore(workspace, identity.PageId);
                        // The reviewed request is saved before any network call, so a failed
                        // upload leaves a stored record to advance later.
                        var record = await Task.Run(() => service.PrepareReviewed(request, DateTime.UtcNow, CancellationToken.None));
                        status.Text = "Uploading the later copy to Facebook…";
                        MetaPageGrant grant = await MetaClient().GetFacebookPublishingGrantAsync(workspace, CancellationToken.None);
                        // A grant for another Page, or a workspace switch during the request,
                        // stops before upload.
                        if (Wid != workspace || grant.PageId != identity.PageId) throw new InvalidOperationException("The connected Facebook Page changed.");
                        var coordinator = new MetaPublishingCoordinator(FacebookJournal(), new MetaReelPublishingService(new MetaBrokerHttpTransport(), new MetaBinaryUploadTransport(), MetaConfig().GraphVersion, workspace));
                        // AdvanceAsync carries the saved record forward through the coordinator
                        // and returns it updated; its message becomes the status.
                        record = await service.AdvanceAsync(workspace, identity.PageId, record.Id, grant, coordinator, CancellationToken.None);
                        status.Text = record.Message;
                        RefreshSavedAppSchedule(workspace);
                    }
                    catch (Exception ex) { status.Text = ex.Message; save.IsEnabled = true; }
                }, true, false);
                var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
                actions.Children.Add(Button("Close", w.Close, false, false)); actions.Children.Add(save); body.Children.Add(actions);
                w.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                // Modal, so the try block stays open until the dialog closes.
                w.ShowDialog();
            }
            catch (Exception ex) { if (Wid == workspace) UiNotice.Show(owner, ex.Message, "Facebook replacement review"); }
        }

        /// <summary>
        /// The Instagram counterpart of ShowFacebookLegacyCleanup: later app releases of replaced
        /// native copies and the manual review of each old copy's removal.
        /// </summary>
        void ShowInstagramLegacyCleanup(Window owner)
        {
            // Without a connected Meta identity there is no Instagram account to list, so it
            // returns silently.
            if (demo) return;
            var identity = MetaIdentity(); if (identity == null) return;
            var workspace = Wid;
            try
            {
                var service = new InstagramLegacyReplacementService(Path.Combine(Store.DataDirectory, "instagram-legacy-replacements"), InstagramJobs(), CreateInstagramLegacyReplacement, null);
                // Loads the workspace's records for this Instagram account, refreshed from the
                // saved Instagram app jobs.
                var records = service.RefreshRecords(workspace, identity.InstagramId);
                var dialog = CreateThemedDialog("Instagram cleanup reviews", 650, Math.Min(520, Math.Max(390, ActualHeight - 50))); dialog.Owner = owner;
                var stack = new StackPanel { Margin = new Thickness(18) };
                stack.Children.Add(Text("Old native copies", 16, Ink, true));
                stack.Children.Add(Text("Later-copy results come from saved Instagram app jobs. The old native copy is never deleted automatically.", AccountBodySize, Muted));
                foreach (var record in records)
                {
                    // The confirm handler below captures this record.
                    var task = record;
                    var panel = Stack(Text(DisplayTitle(task.Request.Source), 12, Ink, true),
                        Text("Old native copy: " + task.Request.OldNativeId + " · " + CorrectionTime(task.Request.OldTargetUtc, state.SettingsFor(workspace).TimeZoneId), AccountBodySize, Muted),
                        Text("Later copy: " + (task.JobStatus ?? task.Status) + " · " + (task.PublishedRemoteId ?? "ID not confirmed"), AccountBodySize, Muted));
                    // A removal confirmed at request time or recorded later both count, so the
                    // checkbox is offered only when neither exists.
                    if (!task.OldAbsenceManuallyReviewed && !task.Request.OldAbsenceReviewed)
                    {
                        var check = new CheckBox { Content = new TextBlock { Text = "I removed this exact old copy and checked its absence in Instagram.", TextWrapping = TextWrapping.Wrap }, FontSize = AccountBodySize, Margin = new Thickness(0, 7, 0, 5) };
                        panel.Children.Add(check);
                        var confirm = Button("Record cleanup review", () =>
                        {
                            // Rechecked here even though the button is bound to the box, and
                            // ignored after a workspace switch.
                            if (check.IsChecked != true || Wid != workspace) return;
                            // The record is identified by its id plus the old copy's native id,
                            // source hash and release time.
                            service.ConfirmManualCleanup(workspace, identity.InstagramId, task.Id, task.Request.OldNativeId, task.Request.Source.Hash, task.Request.OldTargetUtc, DateTime.UtcNow);
                            // The dialog is closed and rebuilt, so the confirmed record now shows
                            // as reviewed.
                            dialog.Close(); ShowInstagramLegacyCleanup(owner);
                        });
                        confirm.HorizontalAlignment = HorizontalAlignment.Left;
                        // One-way binding keeps the button disabled until the box is ticked.
                        confirm.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("IsChecked") { Source = check, Mode = System.Windows.Data.BindingMode.OneWay });
                        panel.Children.Add(confirm);
                    }
                    else panel.Children.Add(Text("Old-copy absence reviewed manually", AccountBodySize, Muted));
                    stack.Children.Add(Card(panel, new Thickness(9)));
                }
                // An empty list still opens the dialog, with a message instead of cards.
                if (records.Count == 0) stack.Children.Add(Text("No Instagram replacement cleanup tasks.", AccountBodySize, Muted));
                dialog.Content = JobListLayout(stack, dialog); dialog.ShowDialog();
            }
            catch (Exception ex) { UiNotice.Show(owner, ex.Message, "Instagram cleanup reviews"); }
        }
    }

    /// <summary>The two batch cards of the Command Center, by mode, with their labels.</summary>
    static class ShareBatchRunner
    {
        /// <summary>
        /// ImportBatch compares its mode with Upload and Share; ShareVerb is the label passed to
        /// the video chooser for the share card.
        /// </summary>
        internal const string Upload = "upload";
        internal const string Share = "share";
        internal const string UploadVerb = "Upload to YouTube";
        internal const string UploadGlossary = "Upload the chosen videos to YouTube as one batch.";
        internal const string ShareVerb = "Share a YouTube release";
        internal const string ShareGlossary = "Copy a scheduled YouTube release to Facebook and Instagram.";
    }
}
