/*
 * Opens a modal batch-scheduling dialog built entirely in code. In it the user picks destination
 * platforms, videos and per-platform options. On "Schedule selected videos" the dialog saves those
 * choices into the workspace settings, works out a release time for each chosen video and hands
 * the batch to a background publish. Closures share locals such as the selected id set, the
 * preferred slot, the assignment map and the batch release time. A single update action recomputes
 * counts, tab state and button enablement after checkbox and combo changes. The start handler
 * either prepares text with AI into temporary files, which it deletes afterwards, or builds
 * per-platform publications directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PlatformBatchDestination = SolleRia.BatchPublishingDestination;
using PlatformVideoDestination = SolleRia.BatchPublishingVideoDestination;
namespace SolleRia
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Refuses to start while another operation is running or while the inbox is empty.
        /// Platforms passed in requestedPlatforms preselect the Post to boxes; without them, the
        /// workspace's saved platform list does.
        /// </summary>
        private async System.Threading.Tasks.Task StartBatchAsync(IEnumerable<string> requestedPlatforms = null, string requestedSlot = null)
        {
            // busy marks an operation in progress; opening the dialog then would let two
            // processing flows overlap on the same settings.
            if (busy) { Notify("Finish the current operation before starting a batch."); return; }
            // With nothing to schedule, the user is sent to the Video inbox page instead of being
            // shown an empty dialog.
            if (!Videos.Any()) { ShowPage("Video inbox"); Notify("Import videos first."); return; }
            // Wid is captured before the await so the check after reconciliation can tell whether
            // the workspace changed meanwhile.
            var workspace = Wid;
            await ReconcileLocalTitlesAsync(workspace);
            // Stops silently if the workspace switched or an operation started during
            // reconciliation; otherwise the dialog would edit settings of a workspace no longer on
            // screen.
            if (Wid != workspace || busy) return;
            // selected holds the ids of checked videos; as a set, the same id is never counted
            // twice in the count label or the batch.
            var settings = state.SettingsFor(workspace); var selected = new HashSet<string>();
            // The first selected video's release slot, the time given to each video and the last time assigned.
            TimeSpan? preferredSlot = null; var assignment = new Dictionary<string, string>(); DateTime? batchReleaseTime = null;
            // MaxHeight is pinned to the initial 740 so sizing to content by height can shrink the
            // window but never grow it past that.
            var w = CreateThemedDialog(BatchScheduleLabel, 970, 740); w.MaxHeight = w.Height; w.SizeToContent = System.Windows.SizeToContent.Height;
            var root = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(20, 16, 20, 16) }; w.Content = root;
            // Three rows: a header sized to its content, a body taking the remaining height, and a
            // footer sized to its buttons.
            foreach (var height in new[] { System.Windows.GridLength.Auto,
                new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), System.Windows.GridLength.Auto })
                root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = height });

            // First throws InvalidOperationException if no workspace has the settings'
            // ReleaseWorkspaceId.
            var calendarName = CalendarWorkspaceName(state.Workspaces.First(item => item.Id == settings.ReleaseWorkspaceId));
            var context = Text(calendarName, 13, Ink, bold: true); context.Margin = new System.Windows.Thickness(0, 0, 0, 10); root.Children.Add(context);
            var platformPanel = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
            // Requested platforms win; only when none are passed (null or empty) does the saved
            // list preselect. Example: requestedPlatforms null and saved Platforms ["TikTok"]
            // leaves only TikTok checked.
            var chosen = (requestedPlatforms ?? Enumerable.Empty<string>()).ToList();
            if (chosen.Count == 0) chosen = (settings.Platforms ?? new List<string>()).ToList();
            // Maps each board platform name to its Post to checkbox; the start handler and update
            // read IsChecked through this map, so keys must match BoardPlatformNames, and Add
            // throws on a duplicate name.
            var destinations = new Dictionary<string, System.Windows.Controls.CheckBox>();
            foreach (var platform in BoardPlatformNames)
            {
                var header = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                header.Children.Add(PlatformChip(platform)); header.Children.Add(Text(platform, 12, Ink));
                var check = new System.Windows.Controls.CheckBox
                {
                    Content = header, ToolTip = platform, IsChecked = chosen.Contains(platform),
                    Margin = new System.Windows.Thickness(0, 0, 12, 4),
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center
                };
                // The visible content is a chip plus text, so the bare platform name is set as the
                // accessible name.
                System.Windows.Automation.AutomationProperties.SetName(check, platform);
                destinations.Add(platform, check); platformPanel.Children.Add(check);
            }
            var body = new System.Windows.Controls.Grid();
            // Left column 1.25 star and right column 1 star give the video list about 56% of the
            // body width.
            body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.25,
                System.Windows.GridUnitType.Star) }); body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            System.Windows.Controls.Grid.SetRow(body, 1); root.Children.Add(body);

            var left = new System.Windows.Controls.Grid();
            left.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            left.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            left.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            var leftCard = Card(left, new System.Windows.Thickness(12)); leftCard.Margin = new System.Windows.Thickness(0, 0, 12, 0); body.Children.Add(leftCard);
            var platformBorder = new System.Windows.Controls.Border { Child = Stack(Text("Post to", 13, Ink, bold: true), platformPanel),
                BorderBrush = AppearancePreferences.Brush("Border"), BorderThickness = new System.Windows.Thickness(0,0,0,1),
                Padding = new System.Windows.Thickness(0,0,0,6), Margin = new System.Windows.Thickness(0,0,0,8) }; left.Children.Add(platformBorder);

            var header2 = new System.Windows.Controls.WrapPanel(); var selectHeading = Text("Videos", 13, Ink, bold: true);
            selectHeading.VerticalAlignment = System.Windows.VerticalAlignment.Center; header2.Children.Add(selectHeading);
            // The count label is rewritten by update on every selection change.
            var count = Text("0 selected", AccountBodySize, Muted); count.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            count.Margin = new System.Windows.Thickness(10, 0, 14, 0); header2.Children.Add(count);

            System.Windows.Controls.Grid.SetRow(header2, 1); left.Children.Add(header2);
            var videoStack = new System.Windows.Controls.StackPanel();
            var videoRowsBorder = new System.Windows.Controls.ScrollViewer { Content = videoStack,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Margin = new System.Windows.Thickness(0, 6, 0, 0) };
            System.Windows.Controls.Grid.SetRow(videoRowsBorder, 2); left.Children.Add(videoRowsBorder);

            // update is declared first so the row handlers can capture it; it is assigned after
            // the start button exists. Video boxes start unchecked and the Post to handlers are
            // attached later, so no handler runs before the assignment.
            System.Action update = null;
            var checks = new List<System.Windows.Controls.CheckBox>();
            // Rows are listed newest-modified first, and checks keeps them in the same order for
            // Select all and Clear.
            foreach (var item in Videos.OrderByDescending(v => v.ModifiedUtc))
            {
                var row = new System.Windows.Controls.Grid();
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(24) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
                // Videos needing version review get a disabled box, so they cannot be checked here
                // and never enter selected; Tag carries the video id.
                var check = new System.Windows.Controls.CheckBox
                {
                    IsEnabled = !item.NeedsReview, VerticalAlignment = System.Windows.VerticalAlignment.Center, Tag = item.Id
                };
                // The video's release record is looked up once when the row is built, and the
                // Checked handler reuses the captured result.
                var selection = selectedReleases.Find(release => release.Matches(item));
                // Only the first checked video sets preferredSlot: its release time, or the
                // current clock time if it has none. Example: checking A (release 18:30), then B,
                // leaves preferredSlot at 18:30.
                check.Checked += (sender, args) => { selected.Add(item.Id); if (selected.Count == 1) preferredSlot = selection?.Time ?? DateTime.Now.TimeOfDay; update(); };
                // When the last video is unchecked, preferredSlot resets, so the next first check
                // picks a slot again.
                check.Unchecked += (sender, args) => { selected.Remove(item.Id); if (selected.Count == 0) preferredSlot = null; update(); };
                System.Windows.Automation.AutomationProperties.SetName(check, DisplayTitle(item)); checks.Add(check); row.Children.Add(check);
                // The thumbnail is requested at size 42 and then narrowed to 32 pixels wide for
                // the compact row.
                var thumb = Thumbnail(item, 42, preview: false, durable: true); thumb.Width = 32; thumb.Margin = new System.Windows.Thickness(0, 0, 8, 0);
                System.Windows.Controls.Grid.SetColumn(thumb, 1); row.Children.Add(thumb);
                // The second line shows the review notice in place of the source filename for
                // videos that cannot be selected.
                var text = Stack(Text(DisplayTitle(item), 12, Ink, bold: true), Text(item.NeedsReview ? "Version review required" : SourceFilename(item), AccountBodySize, Muted));
                text.VerticalAlignment = System.Windows.VerticalAlignment.Center; System.Windows.Controls.Grid.SetColumn(text, 2); row.Children.Add(text);
                videoStack.Children.Add(new System.Windows.Controls.Border { Child = row,
                    Padding = new System.Windows.Thickness(0,6,4,6), BorderBrush = AppearancePreferences.Brush("Border"),
                    BorderThickness = new System.Windows.Thickness(0,0,0,1) });
            }
            // Select all sets IsChecked, which raises Checked, so selected and the count change
            // through the row handlers; boxes already checked raise no event, and disabled ones
            // are skipped.
            header2.Children.Add(Button("Select all", () => { foreach (var check in checks) if (check.IsEnabled) check.IsChecked = true; }));
            // Clear unchecks every box, which removes each id through its Unchecked handler.
            header2.Children.Add(Button("Clear", () => { foreach (var check in checks) check.IsChecked = false; }));
            var links = new System.Windows.Controls.StackPanel(); var linksBorder = new System.Windows.Controls.ScrollViewer { Content = links,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled };
            System.Windows.Controls.Grid.SetColumn(linksBorder, 1); body.Children.Add(linksBorder);
            var rightCard = new System.Windows.Controls.StackPanel();
            var rightHeader = new System.Windows.Controls.DockPanel();
            var zone = Text(FriendlyZone(settings.TimeZoneId), AccountBodySize, Muted);
            zone.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            System.Windows.Controls.DockPanel.SetDock(zone, System.Windows.Controls.Dock.Right);
            rightHeader.Children.Add(zone); rightHeader.Children.Add(Text("Release times", 13, Ink, bold: true));
            rightCard.Children.Add(rightHeader);
            var slotPanel = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 4) };
            // Workspace slots are only displayed here; the actual slot choice is made in the start
            // handler.
            foreach (var slot in settings.Slots ?? new List<string>())
            {
                // Slots in 24-hour "H:mm" or "HH:mm" form are shown in 12-hour invariant form,
                // e.g. "18:30" becomes "6:30 PM"; any other text is shown as stored.
                var label = DateTime.TryParseExact(slot, new[] { "H:mm", "HH:mm" }, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var parsedSlot)
                    ? parsedSlot.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture) : slot;
                slotPanel.Children.Add(new System.Windows.Controls.Border
                {
                    Background = AppearancePreferences.Brush("SurfaceAlt"), CornerRadius = new System.Windows.CornerRadius(4),
                    Padding = new System.Windows.Thickness(7, 3, 7, 3), Margin = new System.Windows.Thickness(0, 0, 4, 3),
                    Child = Text(label, AccountBodySize, Ink, bold: true)
                });
            }
            // An empty or missing slot list shows a placeholder, which keeps the times card from
            // looking blank.
            if (slotPanel.Children.Count == 0) slotPanel.Children.Add(Text("No workspace times set", AccountBodySize, Muted));
            rightCard.Children.Add(slotPanel); rightCard.Children.Add(Text("Keep each video’s release time. If it has none, use a free workspace time.", 12, Ink));
            var existingNote = Text("Copies already set for a different time stay in place for review.", AccountBodySize, Muted);
            existingNote.Margin = new System.Windows.Thickness(0, 4, 0, 0); rightCard.Children.Add(existingNote);
            var timesCard = Card(rightCard, new System.Windows.Thickness(12)); timesCard.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            links.Children.Add(timesCard);
            var tabsHost = new System.Windows.Controls.StackPanel(); tabsHost.Children.Add(Text("Destination settings", 13, Ink, bold: true));
            var tabs = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
            tabsHost.Children.Add(tabs);
            var emptyTab = Text("Choose a platform under Post to.", AccountBodySize, Muted); tabsHost.Children.Add(emptyTab);
            var tabsBorder = Card(tabsHost, new System.Windows.Thickness(12)); tabsBorder.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            links.Children.Add(tabsBorder);
            var youtubePanel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
            // platformPanels and tabButtons share BoardPlatformNames as keys; showTab walks the
            // panels and restyles the button with the same key.
            var platformPanels = new Dictionary<string, System.Windows.Controls.StackPanel>(); var tabButtons = new Dictionary<string, System.Windows.Controls.Button>();
            string activeTab = null;
            // Shows only the named panel and restyles the tab buttons to match. A null name
            // collapses every panel and moves focus nowhere; update passes null when no platform
            // is checked.
            System.Action<string> showTab = name =>
            {
                activeTab = name;
                foreach (var pair in platformPanels)
                {
                    pair.Value.Visibility = pair.Key == name ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    if (tabButtons.TryGetValue(pair.Key, out var button)) { button.Background = pair.Key == name
                        ? AppearancePreferences.Brush("Surface")
                        : AppearancePreferences.Brush("SurfaceAlt"); button.Foreground = pair.Key == name ? AppearancePreferences.Brush("Ink") : AppearancePreferences.Brush("Muted"); }
                }
                if (name != null && tabButtons.TryGetValue(name, out var selectedTab)) selectedTab.Focus();
            };
            foreach (var platform in BoardPlatformNames)
            {
                // The tab label's Foreground is bound to its button, so the colours showTab sets
                // on the button also recolour the text.
                var tab = Button("", () => showTab(platform)); var content = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                content.Children.Add(PlatformChip(platform)); var tabLabel = Text(platform, 12, Ink); tabLabel.SetBinding(System.Windows.Controls.TextBlock.ForegroundProperty,
                    new System.Windows.Data.Binding("Foreground") { Source = tab }); content.Children.Add(tabLabel); tab.Content = content;
                tab.Padding = new System.Windows.Thickness(5,4,5,4); tab.Margin = new System.Windows.Thickness(0,0,3,3);
                System.Windows.Automation.AutomationProperties.SetName(tab, platform + " publishing settings"); tabButtons.Add(platform, tab); tabs.Children.Add(tab);
                // YouTube reuses the prebuilt youtubePanel so the audience and disclosure controls
                // added below land inside its tab.
                var panel = platform == "YouTube" ? youtubePanel : new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0,10,0,0) };
                platformPanels.Add(platform, panel); tabsHost.Children.Add(panel);
            }
            // These indexers throw KeyNotFoundException if BoardPlatformNames lacks Instagram,
            // Facebook or TikTok.
            var instagramPanel = platformPanels["Instagram"];
            instagramPanel.Children.Add(Text("Midnight schedules the release on this PC. Keep it awake with Midnight open.", AccountBodySize, Muted));
            // Instagram settings are shown read-only here; only the allow-another-copy value is
            // rewritten on start.
            instagramPanel.Children.Add(Text("App scheduling acknowledgement · " + (settings.InstagramAppSchedulingAccepted ? "Saved" : "Not saved"), 12, Ink));
            instagramPanel.Children.Add(Text("Allow another copy by default · " + (settings.InstagramAllowAnotherCopy == true ? "On" : "Off"), 12, Ink));
            // fbAi starts from the saved Facebook disclosure default and is written back to it
            // when scheduling starts.
            var facebookPanel = platformPanels["Facebook"]; var fbAi = new System.Windows.Controls.CheckBox { Content = "Apply AI disclosure to every selected Reel",
                IsChecked = settings.FacebookDisclosureDefault == true, Margin = new System.Windows.Thickness(0, 6, 0, 4) };
            facebookPanel.Children.Add(fbAi);
            facebookPanel.Children.Add(Text("Videos marked AI-generated always include disclosure.", AccountBodySize, Muted));
            facebookPanel.Children.Add(Text("Allow another copy by default · " + (settings.FacebookAllowAnotherCopy ? "On" : "Off"), 12, Ink));
            var tiktokPanel = platformPanels["TikTok"];
            // TikTok shows the workspace's saved review summary, or a note when none exists.
            tiktokPanel.Children.Add(Text(settings.TikTokReview == null ? "No saved TikTok preferences."
                : "Workspace preferences · " + settings.TikTokReview.Summary(), 12, Ink));
            tiktokPanel.Children.Add(Text("Review each new clip’s audience, interactions and music use in its TikTok release form.", AccountBodySize, Muted));
            youtubePanel.Children.Add(Text("YouTube audience", 12, Ink, bold: true));
            // Index 0 is a placeholder meaning not chosen; saved values apply only when
            // AutoPublishDefaultsSet. Example: defaults set and MadeForKids false selects index 1,
            // "Not made for kids".
            var audience = new System.Windows.Controls.ComboBox
            {
                ItemsSource = new[] { "Choose audience", "Not made for kids", "Made for kids" },
                SelectedIndex = settings.AutoPublishDefaultsSet ? (settings.AutoPublishMadeForKids ? 2 : 1) : 0
            };
            audience.Margin = new System.Windows.Thickness(0, 4, 0, 10);
            youtubePanel.Children.Add(audience);
            youtubePanel.Children.Add(Text("YouTube altered content disclosure", 12, Ink, bold: true));
            // Uses the same mapping as audience: 0 means not chosen, 1 no disclosure, 2
            // AI-generated, and saved values apply only when defaults are set.
            var synthetic = new System.Windows.Controls.ComboBox
            {
                ItemsSource = new[] { "Choose disclosure", "No disclosure required", "AI-generated or altered" },
                SelectedIndex = settings.AutoPublishDefaultsSet ? (settings.AutoPublishAiGenerated ? 2 : 1) : 0
            };
            synthetic.Margin = new System.Windows.Thickness(0, 4, 0, 5);
            youtubePanel.Children.Add(synthetic);
            // update shows this note only when YouTube is checked and either combo is still on its
            // placeholder.
            var missingDefaults = Text("YouTube will stay pending until its audience and disclosure are set. Other selected platforms can continue.", AccountBodySize, Muted);
            youtubePanel.Children.Add(missingDefaults);
            var unlinked = new System.Windows.Controls.CheckBox { Content = "Allow uploads when older videos have no source link",
                IsChecked = settings.AutoPublishAllowUnlinked, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            youtubePanel.Children.Add(unlinked);
            var aiPanel = new System.Windows.Controls.StackPanel();
            aiPanel.Children.Add(Text("All selected videos", 13, Ink, bold: true));
            // The checkbox content is a TextBlock rather than a string, so its accessible name is
            // set explicitly.
            var ai = new System.Windows.Controls.CheckBox { Content = Text("Prepare captions and tags with AI before scheduling", 12, Ink), Margin = new System.Windows.Thickness(0, 6, 0, 2) };
            System.Windows.Automation.AutomationProperties.SetName(ai, "Prepare captions and tags with AI before scheduling"); aiPanel.Children.Add(ai);
            var aiNote = Text("Sends four frames per eligible video to your AI service. Provider charges may apply.", AccountBodySize, Muted); aiPanel.Children.Add(aiNote);
            var aiBorder = Card(aiPanel, new System.Windows.Thickness(12)); aiBorder.Margin = new System.Windows.Thickness(0); links.Children.Add(aiBorder);
            var footer = new System.Windows.Controls.WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 12, 0, 0) }; System.Windows.Controls.Grid.SetRow(footer, 2);
            root.Children.Add(footer);
            footer.Children.Add(Button("AI batch history", BatchHistory));
            footer.Children.Add(Button("Cancel", w.Close));
            // Platforms and options are read when the button is clicked, not when the dialog
            // opened.
            var start = ProcessingButton("Schedule selected videos", async () =>
            {
                // The platform list follows BoardPlatformNames order, which later decides the
                // automatic destination.
                var platforms = BoardPlatformNames.Where(name => destinations[name].IsChecked == true).ToList();
                var aiSelected = ai.IsChecked == true;
                if (platforms.Count == 0) { Notify("Choose at least one platform."); return; }
                if (selected.Count == 0) { Notify("Select at least one video."); return; }
                // Processing starts before the try, so its catch ends processing for any exception
                // thrown after this point.
                await BeginProcessingAsync(aiSelected ? $"Preparing that selection of {selected.Count}…" :
                    $"Working out the details for that selection of {selected.Count}…");
                // uploadFacts is set only when the user agrees to upload existing YouTube videos;
                // the finally then deletes the batch facts file.
                UploadExistingFact[] uploadFacts = null;
                try
                {
                // Drops ids whose video left the inbox while the dialog was open, e.g. one removed
                // from another page.
                selected.RemoveWhere(id => !Videos.Any(video => video.Id == id));
                if (selected.Count == 0) { Notify("The selected videos changed. Choose them again."); return; }
                // Works on the Copy result for each selected video, in inbox order.
                var items = Videos.Where(v => selected.Contains(v.Id))
                    .Select(v => Copy(v)).ToList();
                // The token is checked by StillCurrent in the AI loop and is passed to each
                // planned video.
                var token = beginSessionToken();
                bool youtubeAutomatic = platforms.Contains("YouTube");
                if (youtubeAutomatic)
                {
                    // If either YouTube combo is still unset, a second modal dialog asks for both
                    // before continuing.
                    if (audience.SelectedIndex == 0 || synthetic.SelectedIndex == 0)
                    {
                        var saveDefaults = CreateThemedDialog("Save YouTube defaults", 520, 340); var defaultsPanel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
                        defaultsPanel.Children.Add(Text("YouTube needs these before upload.", 20, Ink, bold: true));
                        defaultsPanel.Children.Add(Text("Save them for future selections, or choose pending for this selection only. Other destinations continue immediately.", 12, Muted));
                        // The dialog's own choices follow the form's audience and disclosure, so
                        // both can be set here.
                        foreach (var combo in new[] { audience, synthetic })
                        {
                            // Each dialog combo is bound two-way to the form's combo, so a choice
                            // here also changes the form and the saved settings.
                            var choice = new System.Windows.Controls.ComboBox { ItemsSource = combo.ItemsSource, Margin = new System.Windows.Thickness(0, 10, 0, 0) };
                            choice.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty, new System.Windows.Data.Binding("SelectedIndex") { Source = combo, Mode = System.Windows.Data.BindingMode.TwoWay });
                            defaultsPanel.Children.Add(choice);
                        }
                        var actions = new System.Windows.Controls.WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0,18,0,0) };
                        // Cancel leaves Tag null and Pending only sets "pending"; the check after
                        // the dialog treats both the same way.
                        actions.Children.Add(Button("Cancel", () => saveDefaults.Close())); actions.Children.Add(Button("Pending only", () => { saveDefaults.Tag = "pending"; saveDefaults.Close(); }));
                        // Save and continue refuses to close until both combos leave their
                        // placeholder.
                        actions.Children.Add(Button("Save and continue", () => { if (audience.SelectedIndex == 0 || synthetic.SelectedIndex == 0) { Notify("Choose YouTube's audience and disclosure first."); } else { saveDefaults.Tag = "save"; saveDefaults.Close(); } }));
                        defaultsPanel.Children.Add(actions); saveDefaults.Content = defaultsPanel;
                        saveDefaults.ShowDialog();
                        // Any result other than "save" drops YouTube from this run and unchecks
                        // the unlinked-upload box.
                        if (!string.Equals(saveDefaults.Tag as string, "save", StringComparison.Ordinal))
                        {
                            unlinked.IsChecked = false; platforms.Remove("YouTube");
                            // If YouTube was the only platform, nothing is left to schedule and
                            // the handler stops.
                            if (platforms.Count == 0) { Notify("Choose at least one other platform to continue."); return; }
                        }
                    }
                    else
                    {
                        // With both defaults chosen, the YouTube outlet is synced first; a Ready
                        // or Missing result continues without questions.
                        var sync = await SyncYouTubeOutletAsync(workspace);
                        if (!sync.Ready && sync.State != YouTubeSyncState.Missing)
                        {
                            // The troubleshooting decision has three outcomes: true uploads the
                            // existing videos' facts, false drops YouTube from this run, null
                            // stops everything without changes.
                            var decision = await TroubleshootingPage.UploadExistingAsync(TroubleshootingPage.Batch, sync);
                            if (decision == true) uploadFacts = sync.Videos.Select(video => video.Upload).ToArray();
                            else if (decision == false) { unlinked.IsChecked = false; platforms.Remove("YouTube"); if (platforms.Count == 0) return; }
                            else { ProcessingStatus = "YouTube outlet review stopped. Nothing changed."; return; }
                        }
                    }
                }
                // The YouTube defaults are saved whether or not YouTube stayed in the run; index 2
                // means yes. Example: audience 1 and disclosure 0 give MadeForKids false,
                // AiGenerated false and DefaultsSet false.
                settings.AutoPublishMadeForKids = audience.SelectedIndex == 2;
                settings.AutoPublishAiGenerated = synthetic.SelectedIndex == 2;
                settings.AutoPublishDefaultsSet = audience.SelectedIndex != 0 && synthetic.SelectedIndex != 0;
                // The unlinked-upload setting is written only while YouTube is still a
                // destination.
                if (platforms.Contains("YouTube")) settings.AutoPublishAllowUnlinked = unlinked.IsChecked == true;
                // Instagram's allow-another-copy becomes false whenever Instagram is a
                // destination; otherwise the stored value is kept, with null turned into false.
                settings.InstagramAllowAnotherCopy = platforms.Contains("Instagram") ? false : settings.InstagramAllowAnotherCopy ?? false;
                settings.FacebookDisclosureDefault = fbAi.IsChecked == true;
                // The saved platform list is read from the checkboxes again, not from platforms,
                // and the Automatic flags below follow it.
                settings.Platforms = BoardPlatformNames.Where(name => destinations[name].IsChecked == true).ToList();
                // An AI service is looked up only when AI is chosen; the first enabled endpoint is
                // preferred, else the first endpoint.
                var service = aiSelected ? state.ActivePigeon(Project.AI) : null;
                var endpoint = service?.Endpoints.FirstOrDefault(item => item.Enabled) ?? service?.Endpoints.FirstOrDefault();
                // When AI is chosen but no service or endpoint exists, the handler stops before
                // any time is assigned.
                if (aiSelected && (service == null || endpoint == null)) { Notify("Connect an AI service first."); return; }
                // Builds one destination per board platform, marked Automatic when it is in the
                // saved list; its title and description come from the platform maps, or are empty
                // when a key is missing.
                var batchDestinations = BoardPlatformNames.Select(name => new PlatformBatchDestination
                {
                    Platform = name,
                    Automatic = settings.Platforms.Contains(name),
                    Title = platformTitles.TryGetValue(name, out var title) ? title : "",
                    Description = platformDescriptions.TryGetValue(name, out var description) ? description : ""
                }).ToList();
                // The first automatic platform in board order; it is null when none is automatic.
                var automaticDestination = batchDestinations.Where(destination => destination.Automatic)
                    .OrderBy(destination => BoardPlatformNames.IndexOf(destination.Platform)).Select(destination => destination.Platform).FirstOrDefault();
                // For each video, the platforms it already has a publication on, in board order;
                // such platforms are skipped when planning.
                var existingPlatforms = items.ToDictionary(item => item.Id, item => item.PlatformPub == null
                    ? new List<string>() : item.PlatformPub.Keys.OrderBy(name => BoardPlatformNames.IndexOf(name)).ToList());
                // Returns true unless the video has a release publication on that platform with no
                // time; in that case the per-platform allow-another-copy settings decide.
                var allowsExistingCopy = new Func<Video, string, bool>((item, platform) =>
                {
                    if (!(releasePublication.TryGetValue((item.Id, platform), out var publication) && publication.Time == null)) return true;
                    return BatchPublishingDecision.AllowsRepublish(platform, settings.InstagramAllowAnotherCopy, settings.FacebookAllowAnotherCopy, settings.TikTokReview?.AllowAnotherCopy);
                });
                // Keeps only slots that parse with SlotFormats and orders them by their parsed
                // time of day.
                var workspaceSlots = (settings.Slots ?? new List<string>()).Where(slot => DateTime.TryParseExact(slot, SlotFormats,
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
                    .OrderBy(slot => DateTime.ParseExact(slot, SlotFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None))
                    .ToList();
                // Maps an "HH:mm" key to the next occurrence of that workspace slot.
                var availableSlots = new Dictionary<string, DateTime>();
                // For each automatic platform, maps a display key to the fixed release time from
                // that platform's automation.
                var destinationSlots = new Dictionary<string, Dictionary<string, DateTime>>();
                foreach (var destination in batchDestinations)
                {
                    if (!destination.Automatic) continue;
                    var rows = new Dictionary<string, DateTime>();
                    foreach (var slot in workspaceSlots)
                        if (DateTime.TryParseExact(slot, SlotFormats, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var parsed)) parsed = parsed.Date.Add(parsed.TimeOfDay);
                        else continue;
                        // If the platform's automation has a parsable time, that time counts on
                        // LocalToday's date when LocalToday's time of day is still before it,
                        // otherwise on the next day. Example: 20:00 against an automation at 18:00
                        // gives tomorrow at 18:00.
                        if (Automation(workspace, destination.Platform) is var configured && configured != null
                            && TimeSpan.TryParseExact(configured.Time,
                                new[] { "HH:mm", "H:mm", "hh\\:mm" },
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.TimeSpanStyles.None, out var automationTime))
                        {
                            var now = LocalToday(); var defaultDate = now.TimeOfDay < automationTime ? now : now.AddDays(1);
                            // The date goes through its "yyyy-MM-dd" key and back before it is
                            // turned into the display key.
                            rows[AutomaticSlots.Display(DateTime.ParseExact(AutomaticSlots.Key(defaultDate), "yyyy-MM-dd",
                                System.Globalization.CultureInfo.InvariantCulture))] = defaultDate.Date.Add(automationTime);
                        }
                    destinationSlots[destination.Platform] = rows;
                }
                // Each valid slot rolls to tomorrow if its time of day has passed. Example: at
                // 14:00, "9:00" becomes tomorrow 09:00 and "18:00" today 18:00. Two strings with
                // the same time share one key.
                foreach (var slot in workspaceSlots.Where(slot => DateTime
                    .TryParseExact(slot, SlotFormats, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _)))
                {
                    if (!DateTime.TryParseExact(slot, SlotFormats, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var parsed)) continue;
                    parsed = parsed.Date.Add(parsed.TimeOfDay);
                    // A slot exactly at the current time counts as passed and moves to the next
                    // day.
                    if (parsed.TimeOfDay <= DateTime.Now.TimeOfDay) parsed = parsed.AddDays(1);
                    availableSlots[parsed.ToString("HH:mm")] = parsed;
                }
                // Counts the videos placed on a workspace slot; the count is the day offset for
                // the next one, so each slot-placed video lands one day after the previous.
                var alreadyScheduled = new Dictionary<string, int>();
                // Reset so the check after the loop sees only times assigned in this run.
                batchReleaseTime = null;
                foreach (var item in items)
                {
                    // A video keeps an existing release time when some automatic destination
                    // allows an existing copy and its release time parses in the current culture;
                    // the first such destination supplies the time.
                    var destination = batchDestinations
                        .OrderBy(row => row.Automatic ? 0 : 1)
                        .FirstOrDefault(row => row.Automatic && allowsExistingCopy(item, row.Platform) &&
                            DateTime.TryParse(ReleaseReviewPage.ReleaseTime(item, row.Platform, this),
                                System.Globalization.CultureInfo.CurrentCulture,
                                System.Globalization.DateTimeStyles.AssumeLocal, out _));
                    if (destination != null)
                    {
                        var date = DateTime.Parse(ReleaseReviewPage.ReleaseTime(item, destination.Platform, this), System.Globalization.CultureInfo.CurrentCulture,
                            System.Globalization.DateTimeStyles.AssumeLocal);
                        // batchReleaseTime ends as the last time assigned in loop order; the video
                        // skips slot picking.
                        assignment[item.Id] = BatchReleaseClock.Hhmm(date); batchReleaseTime = date;
                        pendingDraft = item.Copy(); continue;
                    }
                    // The day offset for this video is the number of videos already placed on
                    // slots.
                    var dayNumber = alreadyScheduled.TryGetValue(workspace, out var scheduledCount) ? scheduledCount : 0;
                    // Picks the first slot key where none of the video's published platforms
                    // already has a fixed release on the target day. Failing that, it takes the
                    // key used on the fewest distinct days, ties broken by the key text.
                    var slot = availableSlots.Keys.FirstOrDefault(candidate => !existingPlatforms[item.Id].Any(platform => destinationSlots.TryGetValue(platform, out var platformSlots) &&
                        platformSlots.TryGetValue(candidate, out var fixedRelease) && AutomaticSlots.Key(fixedRelease.Date) == AutomaticSlots.Key(AutomaticSlots.Date(dayNumber))))
                        ?? availableSlots.Keys.Select(candidate => new { candidate, used = existingPlatforms[item.Id].Select(platform =>
                            destinationSlots.TryGetValue(platform, out var platformSlots) && platformSlots.TryGetValue(candidate, out var fixedRelease)
                                ? AutomaticSlots.Key(fixedRelease.Date) : null).Where(day => day != null).Distinct().Count() })
                            .OrderBy(row => row.used).ThenBy(row => row.candidate).Select(row => row.candidate).FirstOrDefault();
                    // With no available slots the video gets no assignment; if none got one, the
                    // handler stops below.
                    if (slot == null) continue;
                    // Example: three videos with no release time and one slot at tomorrow 09:00
                    // get tomorrow, the day after and the day after that, each at 09:00.
                    var date2 = availableSlots[slot].AddDays(dayNumber);
                    assignment[item.Id] = BatchReleaseClock.Hhmm(date2); batchReleaseTime = date2; alreadyScheduled[workspace] = ++dayNumber;
                }
                // batchReleaseTime stays null only when no video received a time, which here means
                // the workspace has no usable slot.
                if (!batchReleaseTime.HasValue) { Notify("Add a workspace release time in Settings first."); return; }
                // Platform automations are resolved before any AI work or publishing; a false
                // result stops the handler.
                if (!await ResolveBatchAutomationsAsync(workspace, platforms)) return;
                if (aiSelected)
                {
                    // The stopwatch is shared by every fill call for the batch's progress timing.
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    var prepared = new List<BatchPublishingVideoDestination>();
                    try
                    {
                        for (var i = 0; i < items.Count; i++)
                        {
                            // A stale session token raises OperationCanceledException; the outer
                            // catch ends processing and rethrows, and the finally deletes the
                            // files prepared so far.
                            if (!StillCurrent(token)) throw new OperationCanceledException();
                            var item = items[i];
                            // Each AI output gets a unique name in the video's project folder,
                            // with the playable file's extension.
                            var filled = Path.Combine(ProjectDir(item.Id), "ai-" + Guid.NewGuid().ToString("N")
                                + Path.GetExtension(ProjectPlayableFile(item)));
                            try
                            {
                                await FillTextForBatchAsync(item, endpoint, filled, i, items.Count, token, clock);
                            }
                            catch (AiRequestException error) when (error.FatalForBatch)
                            {
                                // A fatal AI error removes the partial file, queues a fatal entry
                                // carrying the video's release time and set-time flag, saves state
                                // and shows an empty outcome; later videos are not prepared.
                                DeleteFileIfExists(filled);
                                // The publish queue is created on first use, since it may be null
                                // in saved settings.
                                if (settings.PublishQueue == null) settings.PublishQueue = new List<PublishQueueEntry>();
                                settings.PublishQueue.Add(PublishQueueEntry.Fatal(item.Id, CurrentSessionId,
                                    BatchAi.MissingTextTask(Platform.Batch.Single()),
                                    selectedReleases.Find(release => release.Matches(item))?.Time,
                                    selectedReleases.Find(release => release.Matches(item))?.UseSetTime == true));
                                state.Save(); FinishProcessing(); var result = new BatchFinishWindow(new BatchOutcome());
                                result.Owner = System.Windows.Window.GetWindow(Page); result.ShowDialog();
                                return;
                            }
                            // Each prepared video records its output file length and only the
                            // platforms it is not yet published on.
                            if (filled != null) prepared.Add(new BatchPublishingVideoDestination(item, + new FileInfo(filled).Length, platforms.Where(platform => !existingPlatforms[item.Id].Contains(platform)), filled));
                        }
                        // The prepared AI files go to the background publish; the outcome window
                        // and batch review appear only when it returns an outcome.
                        var outcome = await BeginBackgroundBatchPublishAsync(workspace, settings, batchDestinations, prepared, aiSelected, null);
                        if (outcome != null) { FinishProcessing(); var result = new BatchFinishWindow(outcome); result.Owner = System.Windows.Window.GetWindow(Page); result.ShowDialog(); BatchReview(); }
                        return;
                    }
                    finally
                    {
                        // The temporary AI files are deleted once the batch is handed off, whether
                        // that succeeded or threw.
                        foreach (var item in prepared) DeleteFileIfExists(item.PlayablePath);
                    }
                }
                // Without AI, each video gets one publication per destination platform it is not
                // already on.
                var plannedVideos = items.Select(item =>
                {
                    var publications = new Dictionary<string, PlatformBatchDestination>();
                    foreach (var platform in platforms)
                    {
                        if (existingPlatforms[item.Id].Contains(platform)) continue;
                        var selection = selectedReleases.Find(release => release.Matches(item));
                        // The video's own release record time wins; otherwise the automatic
                        // destination uses the day from its assignment and every other platform
                        // uses metricDate.
                        var date = selection?.Time ?? (string.Equals(platform, automaticDestination, StringComparison.Ordinal) == true
                            ? AutomaticSlots.Date(AutomaticSlots.DayNumber(assignment[item.Id])) : metricDate);
                        // Each video gets its own Clone of the shared destination row, and the
                        // edits below go to that clone.
                        publications[platform] = batchDestinations.First(row => row.Platform == platform).Clone();
                        publications[platform].Time = BatchReleaseClock.Hhmm(date); publications[platform].IdealTime = ReleaseReviewPage.CurrentSlot(this, item.Id);
                        publications[platform].UsesSetTime = selection?.UseSetTime == true; publications[platform].Title = item.Title ?? "";
                        // The change-existing dialog opens only when the destination row has a
                        // ChangeExisting value.
                        if (publications[platform].ChangeExisting.HasValue)
                        {
                            var behaviour = CreateBehaviour(platform, item);
                            if (behaviour != null)
                            {
                                if (behaviour is BatchInstagramBehaviour instagram) instagram.Overrides.ChangeExisting = item.ConfigureBatchInstagram(instagram);
                                else if (behaviour is BatchFacebookReelBehaviour facebook) behaviour.ChangeExisting = facebook.ChangeExisting = item.ConfigureBatchFacebook(automatic: true, batch: true)?.ChangeExisting;
                                // Closing the behaviour dialog without a choice, or leaving
                                // ChangeExisting null, drops the whole video from the batch
                                // through the null filter.
                                if (!BatchBehaviourDialog.Open(platform, behaviour, FacebookAiDefault, true)
                                    || behaviour.ChangeExisting == null) return null;
                                publications[platform].ChangeExisting = (behaviour.ChangeExisting == true).ToState();
                            }
                        }
                    }
                    // The size is 0 here because no prepared file exists on this path.
                    return new PlatformVideoDestination(item, 0, publications.Values, token);
                }).Where(video => video != null).ToList();
                // Plain planned videos use the same background publish, with AI marked off.
                var background = await BeginBackgroundBatchPublishAsync(workspace, settings, batchDestinations, plannedVideos, false, null);
                if (background != null) { FinishProcessing(); var result = new BatchFinishWindow(background); result.Owner = System.Windows.Window.GetWindow(Page); result.ShowDialog(); BatchReview(); }
                }
                catch
                {
                    // Any failure ends processing before rethrowing, so the busy state is not left
                    // set.
                    FinishProcessing(); throw;
                }
                finally { if (uploadFacts != null) DeleteFileIfExists(TroubleshootingPage.BatchFactsPath()); }
            }, true);
            footer.Children.Add(start);
            // Recomputes all dependent UI from the current checkboxes and combos; it is safe to
            // call repeatedly.
            update = () =>
            {
                count.Text = selected.Count + " selected";
                var anyPlatform = false;
                foreach (var pair in tabButtons)
                {
                    var platform = pair.Key; var button = pair.Value;
                    bool enabled = destinations[platform].IsChecked == true;
                    button.IsEnabled = enabled; anyPlatform |= enabled;
                    // The hint tooltip is set only when a disabled tab has none, and only that
                    // exact text is removed again, so other tooltips stay.
                    if (!enabled && button.ToolTip == null) button.ToolTip = "Choose the platform under Post to first.";
                    else if (enabled && button.ToolTip as string == "Choose the platform under Post to first.") button.ClearValue(System.Windows.FrameworkElement.ToolTipProperty);
                }
                // If no tab is active or the active one became disabled, the first checked
                // platform is shown, or every panel collapses when none is checked.
                if (activeTab == null || !tabButtons[activeTab].IsEnabled)
                    showTab(BoardPlatformNames.FirstOrDefault(name => destinations[name].IsChecked == true));
                emptyTab.Visibility = anyPlatform ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                bool youtube = destinations["YouTube"].IsChecked == true;
                // YouTube's combos and the unlinked box work only while YouTube is checked under
                // Post to.
                audience.IsEnabled = unlinked.IsEnabled = synthetic.IsEnabled = youtube;
                missingDefaults.Visibility = youtube && (audience.SelectedIndex == 0 || synthetic.SelectedIndex == 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // Facebook's disclosure box is disabled when nothing is selected or every selected
                // video is AI-generated, since those always include disclosure.
                fbAi.IsEnabled = selected.Count > 0 && !selected.All(id => Find(id)?.AiGenerated == true);
                // Starting requires at least one platform and one video.
                start.IsEnabled = anyPlatform && selected.Count > 0;
            };
            // The Post to boxes and the AI box get update handlers here; video boxes get this one
            // in addition to their own.
            foreach (var check in destinations.Values.Concat(checks).Concat(new[] { ai }))
            {
                check.Checked += (sender, args) => update();
                check.Unchecked += (sender, args) => update();
            }
            audience.SelectionChanged += (sender, args) => update();
            synthetic.SelectionChanged += (sender, args) => update();
            // One initial update sets tabs, tooltips and button states before the modal dialog
            // opens.
            update(); w.ShowDialog();
    }
    }
}
