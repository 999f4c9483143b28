/*
 * Builds the update settings panel and decides when an update may restart the app, using shared
 * flags that both the update calls and other running work set. It tracks startup readiness by
 * watching coverage request ids and the frame cache, then starts the timers and any deferred
 * metadata import. It builds the appearance and interface-size pickers, which rebuild the shell
 * after a change, and makes schedule toolbar controls smaller. It also builds the library's
 * folder, studio, video-option and per-platform action controls. Most click handlers read the
 * current workspace id (Wid) when they run and stop if the video or captured workspace no longer
 * matches it.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Sets the closing flag before cancelling, so an update step that checks
        /// EnsureUpdateCanRestart after the cancel throws OperationCanceledException instead of
        /// going on to restart.
        /// </summary>
        private void CancelUpdateForClose()
        {
            updatesWindowClosing = true;
            if (updateCancellation != null) updateCancellation.Cancel();
        }

        /// <summary>
        /// Check to run before restarting into an update: a closing window throws cancellation, and
        /// any active work throws InvalidOperationException with a message the status line can
        /// show.
        /// </summary>
        private void EnsureUpdateCanRestart()
        {
            if (updatesWindowClosing) throw new OperationCanceledException();
            // Being busy is allowed only while updateInstalling is set. Any unfinished source
            // review task also blocks the restart, and an empty review dictionary passes.
            if ((busy && !updateInstalling) || automaticMetadataRunning || instagramRunnerActive || tiktokRunnerActive ||
                sourceReviewTasks.Values.Any(task => !task.IsCompleted))
                throw new InvalidOperationException("Finish the active upload, account task or video review before restarting for an update.");
        }

        /// <summary>
        /// Changing the staging, even to null, always drops preparedUpdateLaunch, so a launch
        /// prepared for an older package can never be reused.
        /// </summary>
        private void SetStagedUpdate(UpdateStaging value) { stagedUpdate = value; preparedUpdateLaunch = null; }
        private void SetCheckedUpdate(UpdateRelease value)
        {
            checkedUpdate = value;
            // A checked release with a higher build discards the staged package. For example,
            // staged build 40 with checked build 41 clears the staging, while checked build 40
            // keeps it. A null value only clears checkedUpdate.
            if (value != null && stagedUpdate != null && value.Build > stagedUpdate.Build) SetStagedUpdate(null);
        }

        private void UpdatesSettingsPanel(StackPanel pane)
        {
            pane.MaxWidth = 680;
            StackPanel controls = new StackPanel();
            pane.Children.Add(Card(controls));
            controls.Children.Add(Text("Application updates", 13, Ink, true));
            TextBlock current = Text("Version " + UpdateTrust.CurrentVersion + " · build " + UpdateTrust.CurrentBuild, AccountBodySize, Muted, false);
            current.Margin = new Thickness(0, 4, 0, 12);
            controls.Children.Add(current);
            // The same TextBlock is handed to the UpdatesPanel below, so later operations write
            // their progress and errors into this line.
            TextBlock status = Text(UpdateTrust.IsConfigured ? "Check for a signed update from Midnight." : "Update publishing is not ready yet. No update availability has been checked.", 12, Ink, false);
            controls.Children.Add(status);
            WrapPanel actions = new WrapPanel{ Margin = new Thickness(0, 12, 0, 8) };
            controls.Children.Add(actions);
            controls.Children.Add(Text("No customer username or password is needed. Workspace files and account connections stay separate from the application update.", AccountBodySize, Muted, false));
            // The panel's operations run through UpdateClient: check the signed feed, stage the
            // package beside the install, then hand the journal to the updater and close.
            UpdatesPanel panel = new UpdatesPanel { owner = this, status = status };
            // Download and import both go through run, and enabled refreshes which buttons can be
            // used for the current state.
            panel.run = panel.RunUpdateOperationAsync;
            panel.enabled = panel.RefreshUpdatePanel;
            // The operations touch the panel's controls, so they start on the UI thread; each
            // reports its own failure in the status line.
            panel.check = Button("Check updates", () => { _ = panel.RunCheckAsync(); }, false, false);
            actions.Children.Add(panel.check);
            // The returned task is discarded, so the click handler returns at once while the
            // download keeps going through run.
            panel.download = Button("Download & restart", () => { _ = panel.run(panel.DownloadCheckedUpdateAsync); }, true, false);
            actions.Children.Add(panel.download);
            panel.import = Button("Import signed patch", async () => {
                UpdatesPanel.SignedPackageImport package = new UpdatesPanel.SignedPackageImport {
                    panel = panel,
                    manifest = new Microsoft.Win32.OpenFileDialog { Filter = "Signed update manifest (*.json)|*.json", Title = "Choose the signed manifest of a Midnight update you already trust" },
                    zip = new Microsoft.Win32.OpenFileDialog { Filter = "Midnight patch (*.zip)|*.zip", Title = "Choose the patch that manifest signs" } };
                // The patch dialog opens only after a manifest is chosen, because || stops early.
                // Cancelling either dialog leaves the checked and staged updates as they were.
                if (package.manifest.ShowDialog(this) != true || package.zip.ShowDialog(this) != true) { status.Text = "Import cancelled."; return; }
                // A local patch replaces any checked release; the new staging also drops any
                // earlier prepared launch.
                SetCheckedUpdate(null);
                // Awaited inside the async handler, so staging starts only after the checked
                // release has been cleared.
                await panel.run(package.StagePackageAsync);
            }, false, false);
            actions.Children.Add(panel.import);
            // Cancel starts hidden and is wired to the panel's CancelUpdate, unlike the other
            // buttons, which come from the Button helper.
            panel.cancel = new Button { Background = AppearancePreferences.Brush("Surface"), Foreground = Ink, Visibility = Visibility.Collapsed, Content = "Cancel", Style = DialogButtonStyle(), Padding = new Thickness(9,5,9,5), Margin = new Thickness(0,5,8,0) }; panel.cancel.Click += panel.CancelUpdate; actions.Children.Add(panel.cancel);
            // Runs after every button has been added, so it replaces each margin, including the
            // cancel button's own 0,5,8,0.
            foreach (Button button in actions.Children) button.Margin = new Thickness(0,0,8,6);
            // Sets the starting enabled state of each button before the panel is first shown.
            panel.enabled();
        }

        /// <summary>
        /// Tracks only requests made during startup preparation. A newer request replaces the
        /// tracked id and marks coverage incomplete again.
        /// </summary>
        private void StartupCoverageStarted(int request)
        {
            if (!startupPreparing) return;
            startupCoverageRequest = request;
            startupCoverageComplete = false;
        }

        private void StartupCoverageCompleted(int request)
        {
            // Only the latest started request counts, so an older request that finishes late
            // cannot mark coverage complete while a newer one is still running.
            if (startupPreparing && startupCoverageRequest == request) startupCoverageComplete = true;
        }

        public TimeSpan StartupPreviewBudget()
        {
            // Allows 6 seconds per cached video plus one, clamped to 30–120 seconds. For example,
            // 0 videos gives 6, raised to 30; 9 videos gives 60; 25 videos gives 156, capped at
            // 120.
            return TimeSpan.FromSeconds(Math.Min(120, Math.Max(30, 6 * (frameCache.Count + 1))));
        }

        public async Task<string> WaitForStartupReadyAsync(TimeSpan budget, CancellationToken cancellation, Action<int, string> progress)
        {
            // Polls every 250 ms until coverage and previews are done, or until the deadline
            // passes. It returns a summary message in both cases rather than throwing on timeout.
            DateTime deadline = DateTime.UtcNow + budget;
            // Remembers the request id seen last, so a coverage request started while waiting is
            // reported once.
            int snapshot = startupCoverageRequest;
            while (true) {
                if (cancellation.IsCancellationRequested) cancellation.ThrowIfCancellationRequested();
                // Pending counts frame-cache tasks that have not completed yet. It is kept at zero
                // or above in case the counts change between reads.
                int videos = frameCache.Count, completed = frameCache.Values.Count(frame => frame.IsCompleted), pending = Math.Max(0, videos - completed);
                // A new request that has not finished resets the progress to 12% and updates the
                // snapshot, so the next loop reports normal progress again.
                if (snapshot != startupCoverageRequest && !startupCoverageComplete) {
                    snapshot = startupCoverageRequest;
                    progress(12, "Checking the latest destination records…");
                } else if (startupCoverageComplete && pending == 0) {
                    return videos == 0 ? "Overview is ready. Add or scan videos when you are ready." : "Your " + Plural(videos, "video") + " and destination hints are ready.";
                } else if (DateTime.UtcNow >= deadline) {
                    return videos == 0 ? "Overview is ready. Add or scan videos when you are ready." : Plural(completed, "video") + " and destination " + (completed == 1 ? "hint are" : "hints are") + " ready. " + Plural(pending, "preview") + " and fresh platform records are still catching up.";
                } else {
                    // Maps completion onto 12–90%. For example, 3 of 4 gives 12 + (int)(0.75 × 78)
                    // = 12 + 58 = 70. Max(1, videos) avoids dividing by zero, so 0 videos stays at
                    // 12.
                    progress(12 + (int)(Math.Min(1, (double)completed / Math.Max(1, videos)) * 78), completed + " of " + Plural(videos, "video") + " " + (videos == 1 ? "is" : "are") + " ready. Checking destinations…");
                }
                // The delay takes the token, so cancelling during a wait ends the loop with a
                // cancellation exception.
                await Task.Delay(250, cancellation);
            }
        }

        public void CompleteStartup(string message)
        {
            // Clearing startupPreparing makes the StartupCoverage methods stop tracking requests
            // from here on.
            startupPreparing = false;
            timer.Start();
            if (instagramTimer != null) instagramTimer.Start();
            if (tiktokTimer != null) tiktokTimer.Start();
            Notify(message);
            // The deferred list is taken and the field set to null before use, so this coverage is
            // handed to the import only once.
            List<InboxVideoCoverage> pending = startupDeferredCoverage;
            startupDeferredCoverage = null;
            // Queued at ApplicationIdle priority, so the metadata import starts after the
            // dispatcher has handled its pending work.
            if (pending != null) Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate { StartAutomaticImportMetadata(pending); }));
        }

        public void AbortStartup()
        {
            // Guarded so repeated aborts close the window only once. The main timer is stopped and
            // metadata work cancelled before Close.
            if (startupAborting) return;
            startupAborting = true;
            startupPreparing = true;
            timer.Stop();
            if (metadataCancellation != null) metadataCancellation.Cancel();
            Close();
        }

        public void AppearanceForSmoke()
        {
            // Usable only in demo mode; otherwise it throws. It opens Settings directly on the
            // Appearance tab.
            if (!demo) throw new InvalidOperationException();
            selectedSettingsTab = "Appearance";
            ShowPage("Settings");
        }

        private void AppearanceSettingsPanel(StackPanel target)
        {
            StackPanel left = new StackPanel(), right = new StackPanel();
            target.Children.Add(SettingsColumns(left, right));
            left.Children.Add(Text("Appearance", 13, Ink, true)); TextBlock copy = Text("Theme applies to this Windows app across creator workspaces.", AccountBodySize, Muted, false); copy.Margin = new Thickness(0, 4, 0,14); left.Children.Add(copy);
            ComboBox picker = new ComboBox { FontSize = 12, ItemsSource = ThemeResources.Modes, SelectedItem = AppearancePreferences.Mode, Width = 145, HorizontalAlignment = HorizontalAlignment.Left };
            SettingsField(left, "Theme", picker);
            left.Children.Add(Text("Language · English", AccountBodySize, Muted, false));
            // Choosing the current mode again does nothing. After a new mode is selected, the
            // cached brushes are read again and the shell is rebuilt so every page picks them up.
            // Navy is always set to the same fixed colour. If Select throws, the brushes are not
            // reassigned and the error is shown as a notice.
            picker.SelectionChanged += delegate { string mode = Convert.ToString(picker.SelectedItem); if (mode == AppearancePreferences.Mode) return; try { AppearancePreferences.Select(mode, !demo); Navy = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#101F35")); Ink = AppearancePreferences.Brush("Text"); Muted = AppearancePreferences.Brush("Muted"); Paper = AppearancePreferences.Brush("Background"); Background = Paper; Foreground = Ink; BuildShell(); } catch (Exception exception) { UiNotice.Show(this, exception.Message, "Appearance could not be saved"); } };
            AddInterfaceSizeSetting(right);
        }

        private void AddInterfaceSizeSetting(StackPanel panel)
        {
            panel.Children.Add(Text("Interface size", 13, Ink, true));
            TextBlock copy = Text("Smaller text and controls. Video previews and brand icons keep their original size.", AccountBodySize, Muted, false) ;
            copy.Margin = new Thickness(0, 4, 0, 14);
            panel.Children.Add(copy);
            // Works like the theme picker: it shows the current size and calls
            // InterfaceSizing.Select with !demo as the second argument.
            ComboBox picker = new ComboBox { FontSize = 12, ItemsSource = InterfaceSizing.Choices, SelectedItem = InterfaceSizing.Current, Width = 145, HorizontalAlignment = HorizontalAlignment.Left };
            SettingsField(panel, "Text and control size", picker);
            picker.SelectionChanged += delegate {
                string selected = Convert.ToString(picker.SelectedItem);
                // Choosing the current size again skips the rebuild. A change rebuilds the shell
                // so the new sizing applies everywhere.
                if (selected == InterfaceSizing.Current) return;
                try {
                    InterfaceSizing.Select(selected, !demo);
                    BuildShell();
                } catch (Exception exception) {
                    UiNotice.Show(this, exception.Message, "Interface size could not be saved");
                }
            };
        }

        /// <summary>
        /// Walks the logical tree under root and sets every button and combo box to 28 pixels high
        /// with the account body font size.
        /// </summary>
        private void CompactScheduleToolbar(DependencyObject root)
        {
            foreach (Button button in LogicalItems(root).OfType<Button>()) {
                button.FontSize = AccountBodySize;
                button.Height = 28;
                button.MinHeight = 28;
                button.Padding = new Thickness(8,4,8,4);
                string label = Convert.ToString(button.Content);
                // Icon-like buttons, meaning the arrow and refresh glyphs or buttons holding an
                // Image or Viewbox, become 28-pixel squares with even padding and a small right
                // gap.
                if (label == "‹" || label == "›" || label == "🔄" || button.Content is Image || button.Content is Viewbox) {
                    button.Width = 28;
                    button.Padding = new Thickness(6);
                    button.Margin = new Thickness(0,0,5,0);
                }
            }
            foreach (ComboBox picker in LogicalItems(root).OfType<ComboBox>()) {
                picker.FontSize = AccountBodySize;
                picker.MinHeight = 28;
                picker.Height = 28;
                picker.Padding = new Thickness(8,4,8,4);
            }
        }

        public Style DialogButtonStyle() { return RoundedButton(VerticalAlignment.Center); }

        private Button FirstRunImportButton()
        {
            // Shown when the library is empty; it starts the normal Import flow.
            Button button = Button("Add your first videos", delegate { Import(); }, true, false);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            return button;
        }

        private Button CreatorVoiceSetupButton()
        {
            // Opens Settings on the AI & workspace tab rather than a separate dialog.
            return Button("Brand voice & AI", delegate { selectedSettingsTab = "AI & workspace"; ShowPage("Settings"); }, false, false);
        }

        private UIElement FirstRunActions()
        {
            return new WrapPanel{ Children = { FirstRunImportButton(), Button("Connect accounts", delegate { ShowPage("Accounts"); }, false, false), Button("Set posting rules", delegate { selectedSettingsTab = "Posting rules"; ShowPage("Settings"); }, false, false), CreatorVoiceSetupButton() } };
        }

        private Button LibraryFolderOptions()
        {
            // Created with an empty action; the real handler, added next, builds a new context
            // menu on each click and opens it under the button.
            Button button = Button("Folder options", delegate { }, false, false);
            button.ToolTip = "Choose a video folder or scan for completed files";
            button.Click += delegate {
                ContextMenu menu = new ContextMenu{ Background = AppearancePreferences.Brush("Surface"), Foreground = Ink };
                MenuItem choose = new MenuItem{ Header = "Choose video folder" }; choose.Click += delegate { Guard(ChooseFolder); }; menu.Items.Add(choose);
                // Both menu commands run through Guard. Scanning passes true to
                // ScanNewVideosAsync.
                MenuItem scan = new MenuItem{ Header = "Scan video folder" }; scan.Click += delegate { Guard(() => ScanNewVideosAsync(true)); }; menu.Items.Add(scan);
                button.ContextMenu = menu; menu.PlacementTarget = button; menu.IsOpen = true;
            };
            return button;
        }

        private Button LibraryStudiosButton()
        {
            Button button = Button("Open studio ▾", delegate { }, false, false);
            button.ToolTip = "Open a connected platform studio";
            button.Click += delegate {
                // The workspace is read at click time, and nothing opens without one. A click
                // while the menu is already open does nothing, so menus do not pile up.
                string workspace = Wid;
                if (workspace == null) return;
                if (button.ContextMenu != null && button.ContextMenu.IsOpen) return;
                ContextMenu menu = MidnightMenu(300);
                foreach (string platform in new[] { "YouTube", "TikTok", "Facebook", "Instagram" }) {
                    // A platform counts as ready when StudioConfirmation returns a value.
                    // Platforms that are not ready get a "Sign in to" label, no chip, and
                    // signInOnly set to true.
                    bool ready = StudioConfirmation(workspace, platform) != null;
                    string capturePlatform = platform;
                    AddStudioAction(menu, (ready ? "Open " : "Sign in to ") + (platform == "YouTube" ? "YouTube Studio" : platform == "TikTok" ? "TikTok Studio" : platform == "Facebook" ? "Facebook · Meta Planner" : "Instagram"), ready ? platform : null, delegate { OpenLibraryStudio(workspace, capturePlatform, null, !ready); });
                }
                OpenStudioMenu(button, menu);
            };
            return button;
        }

        private void AddStudioAction(ContextMenu menu, string label, string platform, Action action)
        {
            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
            // A platform chip is added only when a platform is given, so sign-in and remove
            // entries show text only.
            if (platform != null) { Border chip = PlatformChip(platform, null); chip.Margin = new Thickness(0,0,9,0); content.Children.Add(chip); }
            content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            MenuItem item = new MenuItem { Header = content };
            // The header is a panel, so the plain label is set as the automation name. The click
            // runs the action through Guard.
            AutomationProperties.SetName(item, label);
            item.Click += delegate { Guard(action); };
            menu.Items.Add(item);
        }

        private void OpenStudioMenu(Button anchor, ContextMenu menu)
        {
            menu.PlacementTarget = anchor;
            // Opens just below the anchor, offset by 3 pixels.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.VerticalOffset = 3;
            menu.IsOpen = true;
        }

        private static string StudioLabel(string platform)
        {
            // Facebook and Instagram have their own labels; any other name gets " Studio" added,
            // so "TikTok" becomes "TikTok Studio".
            if (platform == "Facebook") return "Facebook · Meta Planner";
            if (platform == "Instagram") return "Instagram";
            return platform + " Studio";
        }

        internal static string StudioVideoId(InboxPlatformCoverage match, string channel)
        {
            // Returns a video id only for YouTube coverage on the same channel, with a source
            // match and remote ids present. Otherwise it returns null.
            if (match == null || match.Platform != "YouTube" || string.IsNullOrEmpty(channel) || match.AccountId != channel || !match.HasSourceMatch || match.RemoteIds == null) return null;
            List<string> ids = match.RemoteIds.Distinct(StringComparer.Ordinal).ToList();
            // Needs exactly one distinct id of 11 characters from letters, digits, underscore or
            // hyphen. Two different ids return null, and so does a single id of the wrong length.
            if (ids.Count != 1 || !System.Text.RegularExpressions.Regex.IsMatch(ids[0] ?? "", "^[A-Za-z0-9_-]{11}$")) return null;
            return ids[0];
        }

        private void OpenInstagramManually()
        {
            // Demo mode only shows a message. Otherwise the Instagram page opens and the user is
            // told to finish posting there.
            if (demo) { Notify("Open Instagram from a creator workspace."); return; }
            OpenUrl(PlatformUrl("Instagram"));
            Notify("Finish posting on Instagram. Check the Instagram profile before sharing.");
        }

        private bool UsesSignedInPlanner(string workspace, string platform)
        {
            // Instagram also counts as planner-backed when Facebook, not Instagram, has a studio
            // confirmation.
            return (platform == "Facebook" || platform == "Instagram") && StudioConfirmation(workspace, "Facebook") != null;
        }

        private Button EmbeddedAccountButton(string platform)
        {
            string workspace = Wid;
            // The workspace and states are captured when the button is built. The click does
            // nothing if the workspace has changed since then.
            bool planner = UsesSignedInPlanner(workspace, platform), signedIn = StudioConfirmation(workspace, platform) != null;
            string label = planner ? "Refresh Planner" : "Open " + platform + " in MM";
            // Planner platforms only refresh the planner. Others open the studio and then switch
            // to Accounts, but only if the workspace is still the same afterwards.
            Button button = Button(label, delegate { if (Wid != workspace) return; if (planner) { StartPlannerRefresh(true); return; } OpenLibraryStudio(workspace, platform, null, !signedIn); if (Wid == workspace) ShowPage("Accounts"); }, true, false);
            button.Tag = platform;
            return button;
        }

        private void OpenLibraryStudio(string workspace, string platform, InboxPlatformCoverage match, bool signInOnly = false)
        {
            // Does nothing in demo mode or when the workspace is no longer current. Platforms
            // other than these four return without opening anything.
            if (demo) { Notify("Studio links are available in a connected creator workspace."); return; }
            if (Wid != workspace) return;
            string target;
            if (platform == "YouTube")
            {
                AccountIdentity identity = AccountConnections.GetIdentity(workspace, platform);
                string channel = identity == null ? null : identity.ChannelId;
                // With no channel and no match, opens the studio root. Otherwise the target uses
                // the match's account id, falling back to the channel, plus a video id that may be
                // null.
                if (channel == null && match == null) target = "https://studio.youtube.com/";
                else target = WorkspaceMediaBrowser.StudioTarget(channel, match == null || string.IsNullOrWhiteSpace(match.AccountId) ? channel : match.AccountId, StudioVideoId(match, channel));
            }
            else if (platform == "TikTok") target = "https://www.tiktok.com/tiktokstudio/content";
            else if (platform == "Facebook")
            {
                MetaReadIdentity meta = MetaIdentity();
                // The asset_id query is added only when a page id is known, and it is escaped.
                target = "https://business.facebook.com/latest/content_calendar" + (meta == null || string.IsNullOrEmpty(meta.PageId) ? "" : "?asset_id=" + Uri.EscapeDataString(meta.PageId));
            }
            else if (platform == "Instagram")
            {
                MetaReadIdentity meta = MetaIdentity();
                // A leading @ is removed and the name escaped. Without a username, the Instagram
                // home page opens.
                target = "https://www.instagram.com/" + (meta == null || string.IsNullOrEmpty(meta.InstagramUsername) ? "" : Uri.EscapeDataString(meta.InstagramUsername.TrimStart('@')) + "/");
            }
            else return;
            ShowEmbeddedStudio(workspace, platform, target, signInOnly);
            // A studio return is registered only for a full open, and only if the workspace did
            // not change while the studio opened.
            if (!signInOnly && Wid == workspace) RegisterStudioReturn(workspace, platform, true);
        }

        private Button LibraryVideoOptions(Video video)
        {
            Button button = Button("", delegate { }, false, false);
            DrawingGroup menuIcon = new DrawingGroup();
            // The transparent 18×18 rectangle fixes the size of the drawing, so the dots keep
            // their place instead of the image shrinking to fit them.
            menuIcon.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0,0,18,18))));
            // Three dots of radius 1.4 across the middle line at y = 9.
            foreach (double x in new[] { 4.0, 9.0, 14.0 }) menuIcon.Children.Add(new GeometryDrawing(Ink, null, new EllipseGeometry(new Point(x,9),1.4,1.4)));
            button.Content = new Image{ Source = new DrawingImage(menuIcon), Width = 18, Height = 18 };
            // Local Background and BorderThickness values are cleared so that the style below
            // supplies them, because local values take precedence over style setters.
            button.Width = 24; button.Height = 24; button.MinHeight = 24; button.Padding = new Thickness(3); button.Margin = new Thickness(0); button.BorderThickness = new Thickness(0); button.Background = Brushes.Transparent; button.ClearValue(Control.BackgroundProperty); button.ClearValue(Control.BorderThicknessProperty);
            // The generic round-button template also draws a faint permanent ring around floating chips. Keep
            // this small icon totally quiet at rest, while still giving ordinary pointer feedback.
            Style menuIconStyle = new Style(typeof(Button), RoundedButton(VerticalAlignment.Center));
            menuIconStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            menuIconStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            Trigger menuHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            menuHover.Setters.Add(new Setter(Control.BackgroundProperty, Hex("#EEF1F6")));
            menuIconStyle.Triggers.Add(menuHover);
            button.Style = menuIconStyle;
            // These handlers set local Background values, which take precedence over the style
            // trigger, so after the first hover they control the colour directly.
            button.MouseEnter += delegate { button.Background = Hex("#EEF1F6"); };
            button.MouseLeave += delegate { button.Background = Brushes.Transparent; };
            button.ToolTip = "Video options"; AutomationProperties.SetName(button, "Video options");
            button.Click += delegate {
                // A new menu is built on each click. Preparing a plan defaults to tomorrow's local
                // date, and removing goes through AddStudioAction so that it runs under Guard.
                ContextMenu menu = MidnightMenu(205);
                MenuItem details = new MenuItem{ Header = "View source details" }; details.Click += delegate { Guard(delegate { VideoDetails(video); }); }; menu.Items.Add(details);
                MenuItem plan = new MenuItem{ Header = "Prepare a local plan" }; plan.Click += delegate { Guard(delegate { ScheduleDialog(video, LocalNow().Date.AddDays(1), null); }); }; menu.Items.Add(plan);
                AddStudioAction(menu, "Remove from library…", null, delegate { RemoveLibraryVideo(video); });
                button.ContextMenu = menu; menu.PlacementTarget = button; menu.IsOpen = true;
            };
            return button;
        }

        private UIElement LibraryDestinationActions(Video video, InboxVideoCoverage coverage)
        {
            // Always builds the live row; last-known display is not used here.
            return CreateLibraryActionsRow(video, coverage, false);
        }

        private Grid CreateLibraryActionsRow(Video video, InboxVideoCoverage coverage, bool lastKnown)
        {
            // Three columns: chips on the left, a flexible gap of at least 8 pixels, and the
            // action buttons on the right.
            Grid row = new Grid { MinHeight = 30, Margin = new Thickness(0,7,0,0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 8 });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel chips = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            List<InboxPlatformCoverage> sourceBadges = SourceBadges(coverage).ToList();
            foreach (string platform in new[] { "YouTube", "Instagram", "Facebook", "TikTok" }) {
                InboxPlatformCoverage badge = sourceBadges.FirstOrDefault(b => b.Platform == platform);
                // In last-known mode, or without platform coverage, no match is passed, so the
                // platform menus open without a specific match.
                InboxPlatformCoverage match = lastKnown || coverage == null || coverage.Platforms == null
                    ? null : coverage.Platforms.FirstOrDefault(p => p.Platform == platform);
                Button chip = Button("", delegate { }, false, false);
                // Gray when there is no badge, the warning colour when the badge status needs
                // action, and no dot otherwise.
                Brush dot = badge == null ? Brushes.Gray : (OverviewBadgeReport.NeedsAction(badge.Status) ? AppearancePreferences.Brush("Warning") : null);
                Border visual = PlatformChip(platform, dot);
                visual.Margin = new Thickness(0);
                chip.Content = visual;
                // The last chip, TikTok, has no right margin, so the row ends flush.
                chip.MinWidth = 26; chip.MinHeight = 26; chip.Padding = new Thickness(3); chip.Margin = new Thickness(0,1,platform == "TikTok" ? 0 : 3,1);
                // For example, coverage with no YouTube badge gives "YouTube · No matched copy ·
                // Open actions", and no coverage at all reads "Checking for a matching copy".
                chip.ToolTip = platform + " · " + (badge != null ? (lastKnown ? "Last known · " : "") + badge.Status : (coverage == null ? "Checking for a matching copy" : "No matched copy")) + " · Open actions";
                AutomationProperties.SetName(chip, platform + " actions for " + DisplayTitle(video));
                // Ignored when the video belongs to a workspace that is not current. Otherwise it
                // opens that platform's menu under the chip.
                chip.Click += delegate { if (video.WorkspaceId != Wid) return; OpenStudioMenu(chip, VideoPlatformMenu(video, platform, match)); };
                chips.Children.Add(chip);
            }
            row.Children.Add(chips);

            Button schedule = Button("Schedule video", delegate { ChoosePublishingDestination(video); }, true, false);
            schedule.FontSize = 12; schedule.Padding = new Thickness(6); schedule.Margin = new Thickness(6,0,0,0);
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Button postNow = Button("Post now", delegate { ReviewPostNow(video); }, false, false);
            postNow.Padding = new Thickness(5); postNow.FontSize = 12; postNow.Margin = new Thickness(0);
            actions.Children.Add(postNow);
            actions.Children.Add(schedule);
            // The actions go into the right column; the chips stay in column 0 by default.
            Grid.SetColumn(actions, 2);
            row.Children.Add(actions);
            return row;
        }
    }
}
