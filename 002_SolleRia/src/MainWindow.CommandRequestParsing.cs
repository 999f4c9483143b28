/*
 * Turns typed chat requests into local actions and builds the dialogs those actions open.
 * TryLocalCommand normalizes a request with CommandPhrase and splits off an optional platform
 * scope suffix. It then tries, in order, a command card found by label, a parameterized batch
 * request, the calendar for reschedules, upload review, schedule checks and a short list of fixed
 * phrases; a false result leaves the request unhandled here. Upload requests go through
 * ReviewPublishingRequest to either the destination picker or OpenDestinationReview, which hands
 * off to per-platform publishing. The same partial also holds the Facebook cleanup-review dialog,
 * the original-video relink picker, YouTube access helpers and account-card layout adjustments.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Lists the saved Facebook replacement tasks for the current workspace and page, and lets
        /// the user record that an old native copy was removed by hand. It returns silently in demo
        /// mode or when there is no Meta identity. An exception from the store or from building the
        /// dialog is shown as a notice rather than thrown. The workspace is captured on entry so
        /// that later button clicks can detect a workspace switch.
        /// </summary>
        private void ShowFacebookLegacyCleanup(Window owner)
        {
            if (demo) return;
            var identity = MetaIdentity(); if (identity == null) return;
            var workspace = Wid;
            try
            {
                var service = FacebookReplacementStore(workspace, identity.PageId);
                var tasks = service.ReadAll(workspace, identity.PageId);
                // The height is ActualHeight minus 50, clamped to 390..520. A 700-high window
                // gives 520, and a 400-high window gives 390.
                var dialog = CreateThemedDialog("Facebook cleanup reviews", 650, Math.Min(520, Math.Max(390, ActualHeight - 50))); dialog.Owner = owner;
                var stack = new StackPanel { Margin = new Thickness(18) };
                stack.Children.Add(Text("Old native copies", 16, Ink, true));
                stack.Children.Add(Text("New-copy results come from saved Facebook operations. The old native copy is never deleted automatically.", AccountBodySize, Muted));
                foreach (var original in tasks)
                {
                    // A failed refresh is swallowed so the task still shows its saved state
                    // instead of aborting the whole list.
                    var current = original; try { current = service.Refresh(original); } catch { }
                    var task = current;
                    var panel = Stack(Text(task.Request.Title, 12, Ink, true),
                        Text("Old native copy: " + task.Request.OldNativeId + " · " + CorrectionTime(task.Request.OldTargetUtc, state.SettingsFor(workspace).TimeZoneId), AccountBodySize, Muted),
                        Text("Later copy: " + task.NewState + " · " + (task.NewNativeId ?? "ID not confirmed"), AccountBodySize, Muted));
                    // The view button appears only when a journal operation id is stored; if Load
                    // returns null, the click does nothing.
                    if (!string.IsNullOrWhiteSpace(task.JournalOperationId))
                        panel.Children.Add(Button("View saved upload", () => { var op = FacebookJournal().Load(workspace, identity.PageId, task.JournalOperationId); if (op != null) ShowFacebookSavedOperation(op, identity); }));
                    // The review controls appear only when neither the task nor its request is
                    // already marked as reviewed; otherwise a read-only line is shown.
                    if (!task.OldAbsenceManuallyReviewed && !task.Request.OldAbsenceReviewed)
                    {
                        var check = new CheckBox { Content = new TextBlock { Text = "I removed this exact old copy and checked its absence in Meta.", TextWrapping = TextWrapping.Wrap }, FontSize = AccountBodySize, Margin = new Thickness(0, 7, 0, 5) };
                        panel.Children.Add(check);
                        var confirm = Button("Record cleanup review", () => {
                            // The click is ignored if the box is unchecked or if the active
                            // workspace differs from the one captured when the dialog opened.
                            if (check.IsChecked != true || Wid != workspace) return;
                            // Alongside the task id, the call passes the old native id, source
                            // hash and old target time of the copy being confirmed.
                            service.ConfirmManualCleanup(workspace, identity.PageId, current.Id, current.Request.OldNativeId, current.Request.Source.Hash, current.Request.OldTargetUtc);
                            // Closing and reopening rebuilds the list from the store, so the
                            // reviewed task reappears with its read-only line.
                            dialog.Close(); ShowFacebookLegacyCleanup(owner);
                        });
                        confirm.HorizontalAlignment = HorizontalAlignment.Left;
                        // The enabled state follows the checkbox one way; the handler repeats the
                        // IsChecked test anyway.
                        confirm.SetBinding(IsEnabledProperty, new Binding("IsChecked") { Source = check, Mode = BindingMode.OneWay });
                        panel.Children.Add(confirm);
                    }
                    else panel.Children.Add(Text("Old-copy absence reviewed manually", AccountBodySize, Muted));
                    stack.Children.Add(Card(panel, new Thickness(9)));
                }
                // With no tasks, a placeholder line is shown instead of an empty list.
                if (tasks.Length == 0) stack.Children.Add(Text("No Facebook replacement cleanup tasks.", AccountBodySize, Muted));
                dialog.Content = JobListLayout(stack, dialog); dialog.ShowDialog();
            }
            catch (Exception ex) { UiNotice.Show(owner, ex.Message, "Facebook cleanup reviews"); }
        }

        /// <summary>
        /// Lets the user pick the local video a remote post came from, checks the file's bytes,
        /// links it and starts a Meta sync. It returns the chosen video id, or null if the dialog
        /// closes without a pick.
        /// </summary>
        private async Task<string> LinkPickerOriginalAsync(string workspace, string platform, MetaObservedPost remote, Video original)
        {
            // Only a post read back from the platform can be linked, so candidates are scored
            // against a completed refresh.
            if (remote == null || string.IsNullOrWhiteSpace(remote.Id)) throw MeridianException.Recoverable("Refresh before selecting an original video.");
            // Candidates are videos in this workspace with a positive matcher score, highest score
            // first.
            var candidates = state.Videos.Where(v => v.WorkspaceId == workspace).Select(v => (video: v, score: VideoRelinkCandidateMatcher.Score(v, remote, platform)))
                .Where(x => x.score > 0).OrderByDescending(x => x.score).Select(x => x.video).ToList();
            // A supplied original that scored zero is still offered, placed first.
            if (original != null && candidates.All(v => v.Id != original.Id)) candidates.Insert(0, original);
            // This throws before any dialog is shown when nothing is offered.
            if (candidates.Count == 0) throw new MeridianException("No matching video is relinkable automatically. Search the media library for the correct video.", true, "Find a local video and try again, or archive the remote record.");
            string selected = null;
            var dialog = CreateThemedDialog("Connect this post to media", 520, Math.Min(430, ActualHeight - 60)); dialog.Owner = this;
            var stack = new StackPanel { Margin = new Thickness(18) };
            stack.Children.Add(Text("Confirm the original media file", 16, Ink, true));
            // When MissingAssetReconnectNotice is null, a single plain sentence is shown;
            // otherwise a bordered notice with a title and detail is built.
            if (UsageCopy.MissingAssetReconnectNotice == null) stack.Children.Add(Text("This restores a link to an existing file. It does not upload anything or publish a missing asset.", AccountBodySize, Muted));
            else {
                var notice = new Border { Background = Brushes.White, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 13, 16, 13), Margin = new Thickness(0, 0, 0, UiMetrics.BlockGap) };
                var body = new StackPanel(); body.Children.Add(Text("Reconnect this Facebook post to an existing file", UiMetrics.BlockTitleSize, Ink, true));
                var detail = Text("Choose a file with the same bytes. Midnight verifies it, restores the saved link, and starts a fresh Facebook sync; it will not create, edit, retry, or replace the live post.", UiMetrics.BodySize, Muted);
                detail.Margin = new Thickness(0, UiMetrics.Gap, 0, 0); body.Children.Add(detail); notice.Child = body; stack.Children.Add(notice);
            }
            // Only the first eight candidates get buttons, and each score is computed again for
            // the label.
            foreach (var clip in candidates.Take(8)) {
                var score = VideoRelinkCandidateMatcher.Score(clip, remote, platform);
                // A score of 95 gives "Likely match", 75 gives "Possible match" and 55 gives "Weak
                // match". A score of 30, or an inserted original scoring 0, gets no prefix.
                string confidence = score >= 90 ? "Likely match" : score >= 70 ? "Possible match" : score >= 50 ? "Weak match" : "";
                // A click stores the id and closes the dialog, which lets ShowDialog below return.
                var pick = Button((confidence == "" ? "" : confidence + " · ") + DisplayTitle(clip) + " · " + clip.DurationText, () => { selected = clip.Id; dialog.Close(); }); pick.HorizontalAlignment = HorizontalAlignment.Stretch; stack.Children.Add(pick);
            }
            dialog.Content = JobListLayout(stack, dialog); dialog.ShowDialog();
            if (selected == null) return null;
            // Single expects exactly one video in this workspace with the picked id.
            var video = state.Videos.Single(v => v.WorkspaceId == workspace && v.Id == selected);
            // The hash runs off the UI thread and must equal the file's imported fingerprint. A
            // mismatch throws before LinkOriginal, so nothing is linked or persisted.
            if (await Task.Run(() => NativeMediaPreview.ComputeSha256(video.Path)) != video.Hash)
                throw new MeridianException("This file has different bytes from the saved media fingerprint, so it was not linked.", true, UsageCopy.ReconnectDifferentFileHelp);
            await Task.Run(() => NativeMediaGroups.LinkOriginal(workspace, platform, remote.AccountId, remote.Id, video.Hash));
            // The state is saved and the library badges redrawn before the sync starts, so the
            // refresh sees the reconnected file.
            Save(); if (refreshInboxBadges != null) refreshInboxBadges();
            // The notice goes out before SyncMeta, which starts the refresh the message announces.
            Notify(UsageCopy.ReconnectedMissingAsset + " · Facebook data refresh started");
            SyncMeta();
            return video.Id;
        }

        /// <summary>
        /// This is true when the request says upload or publish, or says "post" followed by this,
        /// my, a, the, to or now. It must also not be a reschedule or move request, and must
        /// contain none of the question, audit or negation words. "upload my clip to TikTok" is
        /// true, "why did my upload fail" is false because of "why", and "don't publish yet" is
        /// false. A null request is treated as empty.
        /// </summary>
        internal static bool IsUploadIntent(string request) => Regex.IsMatch(request ?? "", @"\b(upload|publish)\b|\bpost\s+(this|my|a|the|to|now)\b", RegexOptions.IgnoreCase) && !IsExistingScheduleRequest(request) && !Regex.IsMatch(request ?? "", @"\b(check|audit|already|published|did|why|how|cancel|remove|delete|unpublish|never)\b|\b(do not|don't)\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// This matches "reschedule" anywhere, or "move" followed later by a post, upload, video,
        /// release, scheduled or day word. "move friday's video to monday" matches, and "move" on
        /// its own does not.
        /// </summary>
        internal static bool IsExistingScheduleRequest(string request) => Regex.IsMatch(request ?? "", @"\breschedule\b|\bmove\b.*\b(posts?|uploads?|videos?|release|scheduled|tomorrow|today|monday|tuesday|wednesday|thursday|friday|saturday|sunday)\b", RegexOptions.IgnoreCase);

        private void OpenExistingSchedule()
        {
            // The schedule-sources flag is cleared before the Calendar page is shown.
            showScheduleSources = false;
            ShowPage("Calendar");
            Notify("Choose the scheduled post and its platform badge to change the time.");
        }

        /// <summary>
        /// "All platforms" expands to BoardPlatformNames; any other scope becomes a one-element
        /// array.
        /// </summary>
        private static string[] PlatformsInScope(string scope) => scope == "All platforms" ? BoardPlatformNames : new[] { scope };

        /// <summary>
        /// Lowercases and trims the request, collapses runs of whitespace, drops trailing periods
        /// and exclamation marks, and removes a leading "please ". For example, "  Please   Sync!!
        /// " becomes "please sync!!", then "please sync", then "sync".
        /// </summary>
        private static string CommandPhrase(string request)
        {
            string value = Regex.Replace((request ?? "").Trim().ToLowerInvariant(), @"\s+", " ");
            return Regex.Replace(value.TrimEnd('.', '!'), @"^please\s+", "").Trim();
        }

        /// <summary>
        /// Maps fixed phrases to card labels, accepting both straight and curly apostrophes in
        /// "tomorrow's". Any other phrase returns the ChatCommands entry equal to it ignoring case,
        /// or null when there is none.
        /// </summary>
        private static string CommandLabel(string phrase)
        {
            switch (phrase)
            {
                case "schedule a video": case "schedule one post": case "schedule one video": return "Schedule a post";
                case "review & schedule": return BatchScheduleLabel;
                case "tomorrow": case "show tomorrow": case "show tomorrow schedule": case "show tomorrow's schedule": case "show tomorrow’s schedule": return "Show tomorrow";
                case "plan": return "Fill empty dates";
                case "audit": case "check schedule": case "check daily posting coverage": return "Check daily coverage";
                case "sync": case "refresh accounts": return "Sync accounts";
                case "show pending destinations": return "Pending destinations";
                case "improve my caption": case "improve caption": case "edit caption": return "Improve captions";
                case "replace video": case "replace a video": return "Import a replacement";
                case "story handoff": case "share to stories": return "Prepare a Story";
                default: return ChatCommands.FirstOrDefault(c => string.Equals(c, phrase, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Removes the ScopeSuffix match from the normalized phrase, then requires the whole
        /// remainder to be a sync form such as "resync all my existing videos".
        /// </summary>
        internal static bool IsReleaseSyncRequest(string request)
        {
            string phrase = Regex.Replace(CommandPhrase(request), ScopeSuffix, "");
            return Regex.IsMatch(phrase, @"^(?:sync|resync|resynchroni[sz]e)\s+(?:all\s+)?(?:my\s+)?existing\s+(?:posts|videos)$");
        }

        /// <summary>
        /// Returns true when the request was handled here, including cases where it only shows a
        /// notice. Returns false so the caller can treat the request some other way.
        /// </summary>
        private bool TryLocalCommand(string request, string scope)
        {
            string phrase = CommandPhrase(request);
            // Questions and negations never run as commands. "how do i sync" and "sync without
            // tiktok" both return false here.
            if (Regex.IsMatch(phrase, @"\?|^(?:why|how|what|when|where|explain|did|does|is|are|can i|should|would)\b|\b(?:don['’]t|do not|never|without|except|unless)\b")) return false;
            var scopeMatch = Regex.Match(phrase, ScopeSuffix);
            // The action is the text before the scope suffix. Platforms come from the suffix
            // through RequestedDestinations, or else from the current scope.
            string action = scopeMatch.Success ? phrase.Substring(0, scopeMatch.Index) : phrase;
            var platforms = scopeMatch.Success ? RequestedDestinations(scopeMatch.Groups[1].Value).ToArray() : PlatformsInScope(scope);
            // "all platforms", "all four platforms", "four platforms" and "4 platforms" in the
            // suffix all count as every board platform.
            bool allPlatforms = scopeMatch.Success && Regex.IsMatch(scopeMatch.Groups[1].Value, @"^(?:all(?:\s+(?:four|4))?|four|4)\s+platforms$");
            if (allPlatforms) platforms = BoardPlatformNames;
            // Release-sync wording takes priority over the label lookup.
            string label = IsReleaseSyncRequest(phrase) ? "Sync existing posts" : CommandLabel(action);
            // A label whose job no card does is not a local command, like a null label.
            var card = label == null ? null : CommandCardFor(label);
            // Three labels get dedicated handlers when a scope suffix is present; every other card
            // opens with a single platform string.
            if (card != null)
            {
                if (scopeMatch.Success && label == "Sync existing posts") RunQuickCommand(label, () => StartCommandPostSync(platforms));
                else if (scopeMatch.Success && label == "Schedule a post") RunQuickCommand(label, () => StartCommandSchedulePost(platforms));
                else if (scopeMatch.Success && label == BatchScheduleLabel) RunQuickCommand(label, () => OpenVideoBatch(platforms));
                else
                {
                    // A suffix naming two or more specific platforms is refused with a notice but
                    // still counts as handled.
                    if (scopeMatch.Success && platforms.Length > 1 && !allPlatforms) { Notify("Choose one platform or all platforms for this command."); return true; }
                    // Cards receive one platform name or "All platforms".
                    string selected = scopeMatch.Success ? allPlatforms ? "All platforms" : platforms.Single() : scope; RunQuickCommand(label, () => card.Open(this, selected));
                }
                return true;
            }
            // The later checks read the raw request, not the normalized phrase.
            if (TryParameterizedReleaseRequest(request, scope)) return true;
            // A reschedule request opens the calendar only when it is neither an audit request nor
            // a prepare-fixes request.
            if (IsExistingScheduleRequest(request) && !ScheduleAuditIntent.PrepareFixes(request) && !ScheduleAuditIntent.Matches(request)) {
                OpenExistingSchedule();
                return true;
            }
            if (IsUploadIntent(request)) { ReviewPublishingRequest(request, scope); return true; }
            bool prepareFixes = ScheduleAuditIntent.PrepareFixes(request);
            if (prepareFixes || ScheduleAuditIntent.Matches(request)) {
                var checks = RequestedDestinations(request);
                // Unlike the suffix test above, the all-platforms wording is searched anywhere in
                // the phrase here.
                bool allPlatformScope = Regex.IsMatch(phrase, @"\b(?:all(?:\s+(?:four|4))?|four|4)\s+platforms\b");
                if (checks.Count > 1 && !allPlatformScope) { Notify("Choose one platform or all platforms for the schedule check."); return true; }
                // "check schedule for youtube" targets "YouTube"; with no platform named, the
                // current scope is used.
                string target = allPlatformScope ? "All platforms" : checks.Count == 1 ? checks[0] : scope;
                // Prepare-fixes requests start the correction review; plain audit requests start
                // the coverage check.
                if (prepareFixes) RunQuickCommand("Review schedule corrections", () => StartAllPlatformScheduleCheck(request, target, false));
                else RunQuickCommand("Check daily coverage", () => StartScheduleConformance(request, target));
                return true;
            }
            // Only these exact normalized phrases are accepted; anything else returns false.
            switch (phrase)
            {
                case "read tiktok": case "sync tiktok browser": Guard(ReadBrowserTikTok); break;
                case "read youtube": case "sync youtube browser": Guard(ReadBrowserYouTube); break;
                case "scan": Guard(Scan); break;
                case "scan folder": Guard(() => ScanNewVideosAsync(true)); break;
                case "unscheduled": case "show unscheduled videos": OpenLibraryView("Needs upload"); break;
                case "usual posting times": case "posting times": ShowPage("Settings"); break;
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// Handles only automatic-batch wording that is not a reschedule. Targets are the named
        /// platforms, or all four for "all platforms" wording, or else the current scope. When the
        /// scope is "All platforms", the list stays empty. Once past the first check it always
        /// returns true.
        /// </summary>
        private bool TryParameterizedReleaseRequest(string request, string scope)
        {
            if (IsExistingScheduleRequest(request) || !IsAutomaticBatchIntent(request)) return false;
            var targets = RequestedDestinations(request);
            if (targets.Count == 0 && Regex.IsMatch(CommandPhrase(request), @"\b(?:all(?:\s+(?:four|4))?|four|4)\s+platforms\b")) targets.AddRange(BoardPlatformNames);
            if (targets.Count == 0 && scope != "All platforms") targets.Add(scope);
            RunQuickCommand(BatchScheduleLabel, () => OpenVideoBatch(targets));
            return true;
        }

        /// <summary>
        /// Results always come in Facebook, Instagram, TikTok, YouTube order, whatever order the
        /// request uses. Matching is whole-word and case-insensitive, and fb, ig and yt are
        /// accepted, so "post to yt and IG" gives Instagram then YouTube. Each name is tested once,
        /// so duplicates cannot appear.
        /// </summary>
        internal static List<string> RequestedDestinations(string request)
        {
            string text = request ?? "";
            return new[] { "Facebook", "Instagram", "TikTok", "YouTube" }
                .Where(name => Regex.IsMatch(text, @"\b" + name + @"\b", RegexOptions.IgnoreCase)
                    || name == "Facebook" && Regex.IsMatch(text, @"\bfb\b", RegexOptions.IgnoreCase)
                    || name == "Instagram" && Regex.IsMatch(text, @"\big\b", RegexOptions.IgnoreCase)
                    || name == "YouTube" && Regex.IsMatch(text, @"\byt\b", RegexOptions.IgnoreCase)).ToList();
        }

        /// <summary>
        /// "now" or "immediately" anywhere in the request presets posting now. After a video is
        /// chosen, a single platform goes straight to review. Zero or several platforms open the
        /// picker; an empty list lets the picker show every platform.
        /// </summary>
        private void ReviewPublishingRequest(string request, string scope)
        {
            var platforms = RequestedDestinations(request); if (platforms.Count == 0 && scope != "All platforms") platforms.Add(scope);
            bool now = Regex.IsMatch(request, @"\b(now|immediately)\b", RegexOptions.IgnoreCase);
            ChooseCommandVideo("Choose a video", source => {
                if (platforms.Count == 1) OpenDestinationReview(source, platforms[0], now);
                else ShowDestinationPicker(source, platforms, now);
            });
        }

        private void OpenDestinationReview(Video video, string platform, bool now)
        {
            // Null videos, videos from another workspace and videos removed from the library are
            // ignored; a platform name not listed below does nothing.
            if (video == null || video.WorkspaceId != Wid || video.RemovedFromLibrary) return;
            video.CheckMetadataSource();
            // Facebook and TikTok get a null second argument. TikTok failures are reported through
            // a continuation that runs only when the task faults, on the UI synchronization
            // context. Instagram takes the scheduling path unless now is set.
            if (platform == "Facebook") OpenFacebookPublishing(video, null, now);
            else if (platform == "TikTok") QueryReviewedTikTokCreator(video, null, now, null).ContinueWith(t => PublishingAttention(this, "TikTok", "TikTok posting access", t.Exception.GetBaseException().Message), System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
            else if (platform == "YouTube") PublishExistingYouTubeVideoAsync(video, now);
            else if (platform == "Instagram" && !now) OpenInstagramScheduling(video, false, null);
            else if (platform == "Instagram") OpenInstagramPostNow(video);
        }

        /// <summary>
        /// An empty list means every platform is offered, with posting now preselected.
        /// </summary>
        private void ReviewPostNow(Video video) => ShowDestinationPicker(video, new string[0], true);
        private void ChoosePublishingDestination(Video video) => ShowDestinationPicker(video, new List<string>(), false);
        private void ShowDestinationPicker(Video video, ICollection<string> requested, bool now)
        {
            // Nothing opens while busy is set or when there is no video.
            if (busy || video == null) return;
            BuildDestinationPicker(video, requested, now).ShowDialog();
        }

        /// <summary>
        /// Returns the dialog unshown so the caller decides how to display it.
        /// </summary>
        internal Window BuildDestinationPicker(Video video, ICollection<string> requested, bool now)
        {
            var dialog = Dialog("Choose a destination", 530, 450); dialog.SizeToContent = SizeToContent.Height;
            var stack = new StackPanel { Margin = new Thickness(22, 16, 22, 20) }; stack.Children.Add(ContentIdentityHeader(video, DisplayTitle(video), null));
            var when = new CheckBox { Content = "Post now", IsChecked = now, Margin = new Thickness(0, 12, 0, 12) };
            stack.Children.Add(when);
            var instruction = Text("", AccountBodySize, Muted); instruction.Margin = new Thickness(0, 0, 0, 8);
            // The instruction text is rerun on every check change so it matches the "Post now"
            // box.
            Action explain = () => { instruction.Text = when.IsChecked == true ? "Choose a platform to review your post before publishing." : "Choose a platform to review the account and posting time."; };
            when.Checked += (_, __) => explain();
            when.Unchecked += (_, __) => explain();
            explain();
            stack.Children.Add(instruction);
            // One row is added per creator platform in OrderCreatorPlatforms order, limited to the
            // requested names when any are given. A row for an unconnected platform sets
            // accountsBrowser and opens the Accounts page instead of a review.
            foreach (var platform in OrderCreatorPlatforms(connectedCreatorPlatforms).Where(p => requested.Count == 0 || requested.Contains(p)).ToList())
            {
                var platformName = platform; var connected = connectedCreatorPlatforms.Contains(platformName);
                var row = UiIcons.DialogAction((connected ? "Review " : "Connect ") + platformName, () => {
                    dialog.Close();
                    // The "Post now" state is read when the row is clicked, not taken from the
                    // initial now argument.
                    if (connected) OpenDestinationReview(video, platformName, when.IsChecked == true);
                    else { accountsBrowser = true; ShowPage("Accounts"); }
                }, false);
                // A NaN height clears any fixed height so the row grows with its content, down to
                // a minimum of 38.
                row.Height = double.NaN; row.MinHeight = 38; row.Margin = new Thickness(0, 2, 0, 2); row.Padding = new Thickness(12, 7, 12, 7);
                row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                var content = new DockPanel();
                var logo = PlatformChip(platformName, null); logo.Width = 18; logo.Height = 18; logo.Margin = new Thickness(0, 0, 10, 0);
                // The logo and chevron are docked before the label is added, so the label, as the
                // last child, fills the space between them.
                DockPanel.SetDock(logo, Dock.Left); content.Children.Add(logo);
                var chevron = Text("›", 16, Muted, false); chevron.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(chevron, Dock.Right); content.Children.Add(chevron);
                var label = Text(connected ? platformName : platformName + " · Connect account", 13, Ink, true); label.VerticalAlignment = VerticalAlignment.Center;
                content.Children.Add(label);
                row.Content = content; stack.Children.Add(row);
            }
            // Only Instagram and TikTok rows among those shown feed the scheduling note.
            var localPlatforms = OrderCreatorPlatforms(connectedCreatorPlatforms).Where(p => requested.Count == 0 || requested.Contains(p)).Where(p => p == "Instagram" || p == "TikTok").ToArray();
            var schedulingNote = Text("Keep MM open and this PC awake for " + string.Join(" and ", localPlatforms) + " scheduled releases.", AccountBodySize, Muted);
            schedulingNote.Margin = new Thickness(0, 6, 0, 0);
            // The note is hidden while posting now, or when no Instagram or TikTok row is shown; a
            // request for YouTube alone hides it.
            Action showNote = () => schedulingNote.Visibility = when.IsChecked == true || localPlatforms.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            when.Checked += (_, __) => showNote(); when.Unchecked += (_, __) => showNote(); showNote();
            stack.Children.Add(schedulingNote);
            var cancel = UiIcons.DialogAction("Cancel", dialog.Close, false); cancel.HorizontalAlignment = HorizontalAlignment.Right; cancel.Margin = new Thickness(0, 14, 0, 0); stack.Children.Add(cancel);
            dialog.Content = stack;
            return dialog;
        }

        private bool YouTubeAccessEnabled()
        {
            // Demo mode never has access, and any exception from the checks is treated as no
            // access.
            if (demo) return false;
            try { return ConnectedIdentity() != null && AccountConnections.CanScheduleYouTube(Wid); }
            catch { return false; }
        }

        private string YouTubeAccessLabel()
        {
            // Outside demo mode, "Reconnect required" takes precedence over the presentation
            // label.
            if (!demo && AccountConnections.ReconnectRequired(Wid)) return "Reconnect required";
            return YouTubeAccessPresentation.Label(ConnectedIdentity() != null, YouTubeAccessEnabled());
        }

        private void ApplyAccountTypography(Grid card, Panel heading, TextBlock identity)
        {
            // Every text block, button and expander under the card gets the Inter family and the
            // body size. The heading status and identity weight are set after the loop so they
            // override it.
            var family = BrandFont("Inter");
            foreach (var item in LogicalItems(card))
            {
                if (item is TextBlock text) { text.FontFamily = family; text.FontSize = AccountBodySize; }
                if (item is Button || item is Expander) { (item as Control).FontFamily = family; (item as Control).FontSize = AccountBodySize; }
            }
            // The status is taken as the last TextBlock directly inside the heading.
            if (heading != null) { var status = heading.Children.OfType<TextBlock>().LastOrDefault(); if (status != null) { status.FontWeight = FontWeights.SemiBold; status.FontSize = 13; } }
            if (identity != null) identity.FontWeight = FontWeights.SemiBold;
        }

        private void SpaceAccountDetails(Panel details)
        {
            // The children are copied to a list before Clear, so they can be added back in their
            // new grouping.
            var elements = details.Children.OfType<FrameworkElement>().ToList(); details.Children.Clear(); WrapPanel actions = null;
            // Consecutive buttons share one WrapPanel, and any other element ends the run. For
            // example, text, button, button, text, button becomes text, panel of two, text, panel
            // of one.
            foreach (var element in elements)
            {
                if (element is Button button)
                {
                    if (actions == null) { actions = new WrapPanel(); details.Children.Add(actions); }
                    actions.Children.Add(button);
                }
                else { actions = null; details.Children.Add(element); }
            }
            details.Margin = new Thickness(4, 12, 4, 2);
            foreach (var element in details.Children.OfType<FrameworkElement>())
            {
                // Plain elements get 6 below and button rows get 8; buttons inside each row are
                // left-aligned and given padding and spacing.
                var row = element as WrapPanel; element.Margin = new Thickness(0, 0, 0, row == null ? 6 : 8);
                if (row != null) foreach (var button in row.Children.OfType<Button>()) { button.HorizontalAlignment = HorizontalAlignment.Left; button.MinHeight = 30; button.Padding = new Thickness(10, 5, 10, 5); button.Margin = new Thickness(0, 0, 8, 6); }
            }
        }
    }
}
