/*
 * Builds and shows a modal dialog for scheduling a batch of videos in the current workspace, with
 * platform checkboxes, a selectable video list, the workspace's release times, per-platform
 * settings and an AI caption option. StartBatchAsync stops early while busy or with no videos,
 * then reconciles local titles and gives up if the workspace changed or became busy during that
 * wait. Every control is built here and then handed to an AiBatchSetup object, which shares the
 * selected-id set and whose methods the dialog's buttons and change handlers call. The start
 * button may review the YouTube outlet before calling PublishBatch, and update sets the first
 * state just before ShowDialog.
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
        private async System.Threading.Tasks.Task StartBatchAsync(IEnumerable<string> requestedPlatforms = null, string requestedSlot = null)
        {
            // Both guards return before any await or dialog work, so a refused start leaves the
            // workspace untouched and only shows a notice; an empty inbox also switches to the
            // Video inbox page.
            if (busy) { Notify("Finish the current operation before starting a batch."); return; }
            if (!Videos.Any()) { ShowPage("Video inbox"); Notify("Import videos first."); return; }
            // The workspace id is captured before the await so the check after it can detect a
            // switch made while titles were reconciling; without it the dialog could open against
            // a workspace the user already left.
            var workspace = Wid;
            await ReconcileLocalTitlesAsync(workspace);
            if (Wid != workspace || busy) return;
            // selected holds video ids and is shared by the row checkbox handlers and the setup
            // object; being a set, re-adding an id that is already ticked has no effect.
            var settings = state.SettingsFor(workspace); var selected = new HashSet<string>();
            // MaxHeight is pinned to the requested 740 before SizeToContent takes over, so the
            // window can shrink to fit its content but never grows past its starting height.
            var w = CreateThemedDialog(BatchScheduleLabel, 970, 740); w.MaxHeight = w.Height; w.SizeToContent = System.Windows.SizeToContent.Height;
            // The dialog’s state lives in the batch setup, whose handlers run it.
            var setup = new AiBatchSetup { manager = this, workspace = workspace, settings = settings, selected = selected, w = w };
            var root = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(20, 16, 20, 16) }; w.Content = root;
            // Three rows: the workspace name on top, the star-sized body taking the remaining
            // height, and the footer buttons at the bottom.
            foreach (var height in new[] { System.Windows.GridLength.Auto,
                new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), System.Windows.GridLength.Auto })
                root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = height });

            // First throws if no workspace satisfies setup.IsWorkspace, so the captured workspace
            // must still exist in state.Workspaces at this point.
            var calendarName = CalendarWorkspaceName(state.Workspaces.First(setup.IsWorkspace));
            var context = Text(calendarName, 13, Ink, bold: true); context.Margin = new System.Windows.Thickness(0, 0, 0, 10); root.Children.Add(context);
            var platformPanel = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
            // Requested platforms win only when at least one is passed; a null or empty list falls
            // back to the workspace's saved platforms, and a missing saved list leaves every box
            // unticked.
            var chosen = (requestedPlatforms ?? Enumerable.Empty<string>()).ToList();
            if (chosen.Count == 0) chosen = (settings.Platforms ?? new List<string>()).ToList();
            var destinations = new Dictionary<string, System.Windows.Controls.CheckBox>();
            // One checkbox per board platform, keyed by name in destinations; later code indexes
            // this dictionary and platformPanels by "YouTube", "Instagram", "Facebook" and
            // "TikTok", so those names must appear in BoardPlatformNames.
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
                // The checkbox content is a panel rather than text, so the platform name is set
                // explicitly as its accessible name.
                System.Windows.Automation.AutomationProperties.SetName(check, platform);
                destinations.Add(platform, check); platformPanel.Children.Add(check);
            }
            var body = new System.Windows.Controls.Grid();
            // Star widths 1.25 and 1 split the body about 56% to the video card and 44% to the
            // settings column.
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
            // The count label starts at zero; the update action rewrites it from selected.Count
            // after each change.
            var count = Text("0 selected", AccountBodySize, Muted); count.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            count.Margin = new System.Windows.Thickness(10, 0, 14, 0); header2.Children.Add(count);

            System.Windows.Controls.Grid.SetRow(header2, 1); left.Children.Add(header2);
            var videoStack = new System.Windows.Controls.StackPanel();
            var videoRowsBorder = new System.Windows.Controls.ScrollViewer { Content = videoStack,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Margin = new System.Windows.Thickness(0, 6, 0, 0) };
            System.Windows.Controls.Grid.SetRow(videoRowsBorder, 2); left.Children.Add(videoRowsBorder);

            // update stays null until every control exists and has been handed to the setup object
            // further down.
            System.Action update = null;
            var checks = new List<System.Windows.Controls.CheckBox>();
            // Rows are listed newest first by modification time.
            foreach (var item in Videos.OrderByDescending(v => v.ModifiedUtc))
            {
                var row = new System.Windows.Controls.Grid();
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(24) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
                // Videos that need a version review get a disabled box so they can't be ticked by
                // hand; Tag carries the id for code that walks the checks list.
                var check = new System.Windows.Controls.CheckBox
                {
                    IsEnabled = !item.NeedsReview, VerticalAlignment = System.Windows.VerticalAlignment.Center, Tag = item.Id
                };
                // These handlers are attached before the setup handlers further down, and WPF runs
                // handlers on one element in the order they were added, so the id set is already
                // current when the setup's change handler runs.
                check.Checked += (sender, args) => selected.Add(item.Id);
                check.Unchecked += (sender, args) => selected.Remove(item.Id);
                System.Windows.Automation.AutomationProperties.SetName(check, DisplayTitle(item)); checks.Add(check); row.Children.Add(check);
                var thumb = Thumbnail(item, 42, false, false); thumb.Width = 32; thumb.Margin = new System.Windows.Thickness(0, 0, 8, 0);
                System.Windows.Controls.Grid.SetColumn(thumb, 1); row.Children.Add(thumb);
                // The second line shows the review notice in place of the source filename when the
                // video needs review.
                var text = Stack(Text(DisplayTitle(item), 12, Ink, bold: true), Text(item.NeedsReview ? "Version review required" : SourceFilename(item), AccountBodySize, Muted));
                text.VerticalAlignment = System.Windows.VerticalAlignment.Center; System.Windows.Controls.Grid.SetColumn(text, 2); row.Children.Add(text);
                videoStack.Children.Add(new System.Windows.Controls.Border { Child = row,
                    Padding = new System.Windows.Thickness(0,6,4,6), BorderBrush = AppearancePreferences.Brush("Border"),
                    BorderThickness = new System.Windows.Thickness(0,0,0,1) });
            }
            // Select all and Clear follow the count in the header and act through the setup
            // object, which holds the checks list.
            header2.Children.Add(Button("Select all", setup.SelectAll));
            header2.Children.Add(Button("Clear", setup.ClearAll));
            // The right column is one scrollable stack holding the release-times card, the
            // destination settings card and the AI card, in that order.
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
            foreach (var slot in settings.Slots ?? new List<string>())
            {
                // Slots parse as 24-hour times and are shown in 12-hour form, e.g. "17:05" becomes
                // "5:05 PM" and "9:30" becomes "9:30 AM"; a slot that parses under neither format
                // is shown as stored.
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
            // With no saved slots a muted note takes the place of the chips.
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
            var platformPanels = new Dictionary<string, System.Windows.Controls.StackPanel>(); var tabButtons = new Dictionary<string, System.Windows.Controls.Button>();
            foreach (var platform in BoardPlatformNames)
            {
                // The button starts with empty text and gets a chip and label as content; the
                // lambda reads setup.showTab when clicked, so it works because that field is
                // assigned before the dialog is shown.
                var tab = Button("", () => setup.showTab(platform)); var content = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                // Binding the label's Foreground to the tab button lets the text colour follow the
                // button's own foreground.
                content.Children.Add(PlatformChip(platform)); var tabLabel = Text(platform, 12, Ink); tabLabel.SetBinding(System.Windows.Controls.TextBlock.ForegroundProperty,
                    new System.Windows.Data.Binding("Foreground") { Source = tab }); content.Children.Add(tabLabel); tab.Content = content;
                tab.Padding = new System.Windows.Thickness(5,4,5,4); tab.Margin = new System.Windows.Thickness(0,0,3,3);
                System.Windows.Automation.AutomationProperties.SetName(tab, platform + " publishing settings"); tabButtons.Add(platform, tab); tabs.Children.Add(tab);
                // YouTube reuses the panel created above so the audience and disclosure controls
                // added later land inside its tab; each other platform gets a fresh panel.
                var panel = platform == "YouTube" ? youtubePanel : new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0,10,0,0) };
                platformPanels.Add(platform, panel); tabsHost.Children.Add(panel);
            }
            var instagramPanel = platformPanels["Instagram"];
            instagramPanel.Children.Add(Text("Midnight schedules the release on this PC. Keep it awake with Midnight open.", AccountBodySize, Muted));
            // The Instagram panel only reports saved workspace choices; nothing on it can be
            // edited here.
            instagramPanel.Children.Add(Text("App scheduling acknowledgement · " + (settings.InstagramAppSchedulingAccepted ? "Saved" : "Not saved"), 12, Ink));
            instagramPanel.Children.Add(Text("Allow another copy by default · " + (settings.InstagramAllowAnotherCopy == true ? "On" : "Off"), 12, Ink));
            // The saved Facebook default is nullable, so only an explicit true ticks the box.
            var facebookPanel = platformPanels["Facebook"]; var fbAi = new System.Windows.Controls.CheckBox { Content = "Apply AI disclosure to every selected Reel",
                IsChecked = settings.FacebookDisclosureDefault == true, Margin = new System.Windows.Thickness(0, 6, 0, 4) };
            facebookPanel.Children.Add(fbAi);
            facebookPanel.Children.Add(Text("Videos marked AI-generated always include disclosure.", AccountBodySize, Muted));
            facebookPanel.Children.Add(Text("Allow another copy by default · " + (settings.FacebookAllowAnotherCopy ? "On" : "Off"), 12, Ink));
            var tiktokPanel = platformPanels["TikTok"];
            // Without saved TikTok review preferences a plain notice replaces the summary.
            tiktokPanel.Children.Add(Text(settings.TikTokReview == null ? "No saved TikTok preferences."
                : "Workspace preferences · " + settings.TikTokReview.Summary(), 12, Ink));
            tiktokPanel.Children.Add(Text("Review each new clip’s audience, interactions and music use in its TikTok release form.", AccountBodySize, Muted));
            youtubePanel.Children.Add(Text("YouTube audience", 12, Ink, bold: true));
            // Index 0 is a placeholder kept while no defaults are saved; once saved, made-for-kids
            // maps to 2 and otherwise to 1.
            var audience = new System.Windows.Controls.ComboBox
            {
                ItemsSource = new[] { "Choose audience", "Not made for kids", "Made for kids" },
                SelectedIndex = settings.AutoPublishDefaultsSet ? (settings.AutoPublishMadeForKids ? 2 : 1) : 0
            };
            audience.Margin = new System.Windows.Thickness(0, 4, 0, 10);
            youtubePanel.Children.Add(audience);
            youtubePanel.Children.Add(Text("YouTube altered content disclosure", 12, Ink, bold: true));
            // Same mapping as the audience box: placeholder 0 until defaults are saved, then 2 for
            // AI-generated and 1 for none.
            var synthetic = new System.Windows.Controls.ComboBox
            {
                ItemsSource = new[] { "Choose disclosure", "No disclosure required", "AI-generated or altered" },
                SelectedIndex = settings.AutoPublishDefaultsSet ? (settings.AutoPublishAiGenerated ? 2 : 1) : 0
            };
            synthetic.Margin = new System.Windows.Thickness(0, 4, 0, 5);
            youtubePanel.Children.Add(synthetic);
            var missingDefaults = Text("YouTube will stay pending until its audience and disclosure are set. Other selected platforms can continue.", AccountBodySize, Muted);
            youtubePanel.Children.Add(missingDefaults);
            // Starts from the saved workspace flag; the start handler may clear it when the user
            // declines the outlet review.
            var unlinked = new System.Windows.Controls.CheckBox { Content = "Allow uploads when older videos have no source link",
                IsChecked = settings.AutoPublishAllowUnlinked, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            youtubePanel.Children.Add(unlinked);
            var aiPanel = new System.Windows.Controls.StackPanel();
            aiPanel.Children.Add(Text("All selected videos", 13, Ink, bold: true));
            // The checkbox content is a TextBlock, so its accessible name is set separately.
            var ai = new System.Windows.Controls.CheckBox { Content = Text("Prepare captions and tags with AI before scheduling", 12, Ink), Margin = new System.Windows.Thickness(0, 6, 0, 2) };
            System.Windows.Automation.AutomationProperties.SetName(ai, "Prepare captions and tags with AI before scheduling"); aiPanel.Children.Add(ai);
            var aiNote = Text("Sends four frames per eligible video to your AI service. Provider charges may apply.", AccountBodySize, Muted); aiPanel.Children.Add(aiNote);
            var aiBorder = Card(aiPanel, new System.Windows.Thickness(12)); aiBorder.Margin = new System.Windows.Thickness(0); links.Children.Add(aiBorder);
            var footer = new System.Windows.Controls.WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 12, 0, 0) }; System.Windows.Controls.Grid.SetRow(footer, 2);
            root.Children.Add(footer);
            footer.Children.Add(Button("AI batch history", setup.OpenHistory));
            // Cancel only closes the window; nothing is published and selected is dropped with the
            // dialog.
            footer.Children.Add(Button("Cancel", w.Close));
            var start = ProcessingButton("Schedule selected videos", async () =>
            {
                UploadExistingFact[] uploadFacts = null;
                try
                {
                    // The outlet sync runs only when YouTube is ticked and both audience and
                    // disclosure have a real choice; otherwise PublishBatch runs directly.
                    if (destinations["YouTube"].IsChecked == true && audience.SelectedIndex != 0 && synthetic.SelectedIndex != 0)
                    {
                        var sync = await SyncYouTubeOutletAsync(workspace);
                        // A Missing outlet is let through without asking; any other not-ready
                        // state asks the user. True collects the existing uploads, false drops
                        // YouTube and the unlinked option and stops if no other platform stays
                        // ticked, and a null answer stops with a status message.
                        if (!sync.Ready && sync.State != YouTubeSyncState.Missing)
                        {
                            var decision = await TroubleshootingPage.UploadExistingAsync(TroubleshootingPage.Batch, sync);
                            if (decision == true) uploadFacts = sync.Videos.Select(video => video.Upload).ToArray();
                            else if (decision == false) { unlinked.IsChecked = false; destinations["YouTube"].IsChecked = false; if (!destinations.Values.Any(check => check.IsChecked == true)) return; }
                            else { ProcessingStatus = "YouTube outlet review stopped. Nothing changed."; return; }
                        }
                    }
                    // PublishBatch reads the current ticks and combo choices from the controls
                    // stored on setup.
                    await setup.PublishBatch();
                }
                finally { if (uploadFacts != null) DeleteFileIfExists(TroubleshootingPage.BatchFactsPath()); }
            }, true);
            footer.Children.Add(start);
            // The controls are handed over only after all of them exist, because the setup's
            // handlers and Update read these fields.
            setup.destinations = destinations; setup.count = count; setup.checks = checks; setup.emptyTab = emptyTab;
            setup.platformPanels = platformPanels; setup.tabButtons = tabButtons; setup.fbAi = fbAi; setup.audience = audience;
            setup.synthetic = synthetic; setup.missingDefaults = missingDefaults; setup.unlinked = unlinked; setup.ai = ai;
            setup.aiNote = aiNote; setup.start = start; setup.showTab = setup.ShowTab;
            // update refreshes the count label first, then lets the setup recompute the rest of
            // the dialog from the same selected set.
            setup.update = update = () => { count.Text = selected.Count + " selected"; setup.Update(); };
            // The setup's change handlers go on the platform boxes, every video box and the AI
            // box, after the row handlers that keep selected current.
            foreach (var check in destinations.Values.Concat(checks).Concat(new[] { ai }))
            {
                check.Checked += setup.OnCheckedChanged;
                check.Unchecked += setup.OnUncheckedChanged;
            }
            audience.SelectionChanged += setup.OnAudienceSelectionChanged;
            synthetic.SelectionChanged += setup.OnSyntheticSelectionChanged;
            // update runs once so the count and dependent controls match the initial ticks before
            // the window shows; ShowDialog blocks until the window closes.
            update(); w.ShowDialog();
    }
    }
}
