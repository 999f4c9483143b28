/*
 * Builds the main window's shared page pieces and draws whichever page is current: the assistant
 * input bar, workspace page headers, headings, screen-reader status announcements, and ComboBox
 * item visuals. Render clears the content panel, calls one page builder chosen by the page name,
 * then decorates platform pickers and restores the previous scroll offset once layout has run. A
 * render version counter lets that deferred restore skip itself when a newer draw has started.
 * Notify keeps a short history of messages for each workspace and speaks each one through the
 * toast label, while the title helpers turn stored video names into readable labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// In the Command Center the bar is multi-line and restores the workspace's saved draft,
        /// and its keys are special: Enter sends, Shift+Enter adds a new line, Escape clears. On
        /// every other page it is a single-line box with none of that key handling.
        /// </summary>
        Border CreateAssistantBar()
        {
            bool inCommands = page == "Command Center";
            string workspace = Wid;
            TextBox input = new TextBox
            {
                FontSize = 12,
                Text = inCommands && commandDrafts.TryGetValue(workspace, out string draft) ? draft : "",
                Padding = new Thickness(4, 10, 4, 10),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalContentAlignment = VerticalAlignment.Center,
                TextWrapping = inCommands ? TextWrapping.Wrap : TextWrapping.NoWrap,
                AcceptsReturn = inCommands,
                MaxHeight = inCommands ? 96 : double.PositiveInfinity,
                VerticalScrollBarVisibility = inCommands ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden
            };
            // Each call replaces the chat field with the newest box, so it always points at the
            // bar of the last drawn page.
            chat = input;
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock accent = Text("✦", 26, Hex("#7752F7"), false);
            accent.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(accent);
            // The hint sits in the same grid cell behind the transparent input, acting as a
            // placeholder; it is not hit-testable, so clicks on it reach the TextBox.
            Grid inputSurface = new Grid();
            Grid.SetColumn(inputSurface, 1);
            row.Children.Add(inputSurface);
            TextBlock hint = Text(inCommands ? "Ask Midnight to check your schedule or run a command…" : "Ask M&M about captions or your schedule…", 12, Muted, false);
            hint.Margin = new Thickness(4, 0, 0, 0);
            hint.VerticalAlignment = VerticalAlignment.Center;
            hint.IsHitTestVisible = false;
            inputSurface.Children.Add(hint);
            inputSurface.Children.Add(input);
            string label = inCommands ? "Ask Midnight" : "Ask M&M assistant";
            AutomationProperties.SetName(input, label);
            input.ToolTip = inCommands ? "Enter to send · Shift+Enter for a new line" : "Local commands: scan, plan, audit, tomorrow. Other requests use your configured AI provider.";
            Button send = ProcessingButton("➤", () => SendAssistantAsync(input), false, false);
            send.ToolTip = label;
            AutomationProperties.SetName(send, "Send · " + label);
            send.FontSize = 21;
            send.Background = Hex("#F0F3F9");
            send.Padding = new Thickness(14, 7, 14, 7);
            send.Margin = new Thickness(7, 0, 0, 0);
            send.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(send, 2);
            row.Children.Add(send);
            // An empty or whitespace-only box shows the hint and disables Send at 45% opacity; for
            // example "   " still counts as empty.
            Action update = () =>
            {
                bool empty = string.IsNullOrWhiteSpace(input.Text);
                hint.Visibility = empty ? Visibility.Visible : Visibility.Hidden;
                send.IsEnabled = !empty;
                send.Opacity = empty ? .45 : 1;
            };
            // Run once before any typing, so a restored draft hides the hint and enables Send
            // straight away.
            update();
            input.TextChanged += (s, e) => update();
            // PreviewKeyDown runs before the TextBox handles the key, which is needed because
            // AcceptsReturn would otherwise insert a newline on Enter.
            input.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape && inCommands)
                {
                    input.Clear();
                    e.Handled = true;
                }
                else if (e.Key == Key.Enter && inCommands &&
                         (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
                {
                    // Raising Click on the button sends through the same handler the button was
                    // built with, instead of a second path.
                    send.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    e.Handled = true;
                }
            };
            return new Border
            {
                Margin = new Thickness(0, 17, 0, 0),
                MinHeight = 48,
                Background = AppearancePreferences.Brush("Surface"),
                BorderBrush = Hex("#E2E7EF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(14, 5, 5, 5),
                Child = row
            };
        }

        /// <summary>
        /// Uses the workspace setting; the static overload turns an id like "Pacific Standard Time"
        /// into "Pacific Time" and leaves ids without that phrase unchanged, but a null id throws.
        /// </summary>
        string FriendlyZone() { return FriendlyZone(state.Settings.TimeZoneId); }
        static string FriendlyZone(string id) { return id.Replace(" Standard Time", " Time"); }

        /// <summary>
        /// The label is marked as a polite live region before its text changes. The
        /// LiveRegionChanged event is raised only when the label is loaded and some automation
        /// client is listening, so no peer is created when nothing would hear it.
        /// </summary>
        static void AnnounceStatus(TextBlock label, string message)
        {
            AutomationProperties.SetLiveSetting(label, AutomationLiveSetting.Polite);
            label.Text = message;
            if (label.IsLoaded && AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            {
                AutomationPeer peer = UIElementAutomationPeer.CreatePeerForElement(label);
                if (peer != null) peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
        }

        /// <summary>
        /// Blank messages are ignored. History is kept per workspace, with a null id stored under
        /// "". A message equal to the last one is not stored again but is still announced, and when
        /// a 21st distinct message arrives the oldest one is dropped, so at most 20 remain.
        /// </summary>
        void Notify(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            if (!recentNotices.TryGetValue(Wid ?? "", out List<string> notices))
                recentNotices[Wid ?? ""] = notices = new List<string>();
            if (notices.Count == 0 || notices[notices.Count - 1] != message)
            {
                notices.Add(message);
                if (notices.Count > 20) notices.RemoveAt(0);
            }
            if (toast != null) AnnounceStatus(toast, message);
        }

        /// <summary>
        /// Only direct Button children are sized; buttons nested inside other panels keep their own
        /// layout.
        /// </summary>
        static void SpaceToolbarButtons(Panel panel)
        {
            foreach (Button button in panel.Children.OfType<Button>())
            {
                button.Height = 32;
                button.MinHeight = 32;
                button.VerticalAlignment = VerticalAlignment.Center;
                button.Padding = new Thickness(10, 0, 10, 0);
                button.Margin = new Thickness(0, 3, 8, 3);
            }
        }

        /// <summary>
        /// Builds a title over a subtitle made of the workspace name and an optional detail. The
        /// actions sit either in the right column or on a second row, depending on width.
        /// </summary>
        Border WorkspacePageHeader(string title, string detail, UIElement actions = null)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // First throws if no workspace has the current id, so a valid current workspace is
            // required.
            Workspace current = state.Workspaces.First(w => w.Id == Wid);
            string workspaceName = CalendarWorkspaceName(current);
            TextBlock subtitle = Text(workspaceName + (string.IsNullOrEmpty(detail) ? "" : " · " + detail), 12, Muted, false);
            grid.Children.Add(Stack(Text(title, 24, Ink, true), subtitle));
            if (actions != null)
            {
                grid.Children.Add(actions);
                Action<bool> arrange = stack =>
                {
                    Grid.SetColumn(actions, stack ? 0 : 1);
                    Grid.SetColumnSpan(actions, stack ? 2 : 1);
                    Grid.SetRow(actions, stack ? 1 : 0);
                };
                // The actions start stacked until the first SizeChanged reports a width. Below 800
                // they span both columns on row 1; for example at 1000 they move to column 1, row
                // 0.
                arrange(true);
                grid.SizeChanged += (sender, e) => { if (e.WidthChanged) arrange(e.NewSize.Width < 800); };
            }
            return new Border
            {
                Background = AppearancePreferences.Brush("SurfaceAlt"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 12),
                Child = grid
            };
        }

        void Heading(string title, string subtitle)
        {
            content.Children.Add(Text(title, 25, Ink, true));
            TextBlock label = Text(subtitle, 13, Muted, false);
            label.Margin = new Thickness(0, 5, 0, 17);
            content.Children.Add(label);
        }
        /// <summary>
        /// Rebuilds the whole page from scratch. The current offset is saved first and reapplied
        /// after layout, so a redraw does not jump the user back to the top.
        /// </summary>
        void Render()
        {
            // Does nothing until the content panel exists.
            if (content == null) return;
            UpdateProcessingStatus();
            // The pages read the connected platforms, so each draw takes them from the workspace's
            // current identities.
            connectedCreatorPlatforms = displayConnectedPlatforms = ConnectedCreatorPlatforms(ConnectedIdentity(), MetaIdentity(), TikTokIdentity());
            ScrollViewer viewport = content.Parent as ScrollViewer;
            // The key and version captured here let the deferred scroll restore check that it
            // still belongs to this draw.
            string viewKey = Wid + "|" + page;
            double position = viewport == null ? 0 : viewport.VerticalOffset;
            int version = ++pageRenderVersion;
            // These page refresh callbacks are reset before the new page is built, so any that are
            // set afterwards come from this draw.
            refreshVisibleInbox = null;
            refreshInboxBadges = null;
            refreshOverviewGallery = null;
            CloseActivePreview();
            content.Children.Clear();
            // Any page name not matched below falls through to the Overview with the creator
            // walkthrough.
            if (page == "Master Calendar") MasterCalendar();
            else if (page == "Calendar") Calendar();
            else if (page == "Video inbox") Inbox();
            else if (page == "Accounts") Accounts();
            else if (page == BillingPage) BillingCredits();
            else if (page == "Supporters") Supporters();
            else if (page == "Analytics") AnalyticsDashboard();
            else if (page == "Activity") Activity();
            else if (page == "Settings") SettingsView();
            else if (page == "Command Center") CommandCenter();
            else { Overview(); ShowCreatorWalkthrough(); }
            StartPlannerRefresh(false);
            if (!demo && (page == "Calendar" || page == "Master Calendar"))
            {
                string status = PlannerCalendarStatus();
                if (!string.IsNullOrWhiteSpace(status))
                {
                    TextBlock label = Text(status, AccountBodySize, Muted, false);
                    label.Margin = new Thickness(0, 2, 0, 8);
                    // The status goes just after the first child, usually the page title, or at
                    // position 0 if the page added nothing.
                    content.Children.Insert(Math.Min(1, content.Children.Count), label);
                }
            }
            DecorateChoices(content);
            // Deferred to Loaded priority so the appearance pass reaches elements the page
            // builders have only just added.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() => AppearancePreferences.ApplyTree(this)));
            if (viewport != null)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() =>
                    {
                        // If Render ran again, or the workspace or page changed, before this
                        // callback ran, the offset is not applied. For example, with two quick
                        // redraws the first callback sees version 1 against 2 and skips.
                        if (version == pageRenderVersion && viewKey == Wid + "|" + page)
                            viewport.ScrollToVerticalOffset(position);
                    }));
        }
        /// <summary>
        /// Each item is shown through a ContentControl whose content is the item itself, passed
        /// through the factory by the converter. DisplayMemberPath is cleared because WPF does not
        /// allow it and an ItemTemplate together.
        /// </summary>
        void VisualChoices(ComboBox box, Func<object,object> factory)
        {
            FrameworkElementFactory template = new FrameworkElementFactory(typeof(ContentControl));
            template.SetBinding(ContentControl.ContentProperty, new Binding { Converter = new ChoiceVisualConverter(factory) });
            box.DisplayMemberPath = "";
            box.ItemTemplate = new DataTemplate { VisualTree = template };
        }
        void DecorateChoices(DependencyObject root)
        {
            // A ComboBox counts as a platform picker when any string item is one of the four
            // platform names. In such a picker the other strings get a small four-square grid icon
            // instead of a platform chip.
            if (root is ComboBox platformChoice &&
                platformChoice.Items.OfType<string>().Any(x => new[] { "YouTube", "Instagram", "Facebook", "TikTok" }.Contains(x)))
            {
                platformChoice.MinWidth = 155;
                platformChoice.FontSize = 12;
                VisualChoices(platformChoice, item =>
                {
                    string value = item as string ?? "";
                    StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
                    UIElement chip;
                    if (new[] { "YouTube", "Instagram", "Facebook", "TikTok" }.Contains(value)) chip = new Viewbox { Width = 14, Height = 14, Child = PlatformChip(value, null) };
                    else
                    {
                        DrawingGroup scale = new DrawingGroup();
                        foreach (Point p in new[] { new Point(1, 1), new Point(9, 1), new Point(1, 9), new Point(9, 9) })
                            scale.Children.Add(new GeometryDrawing(null, new Pen(Muted, 1.4),
                                new RectangleGeometry(new Rect(p.X, p.Y, 5, 5), 1, 1)));
                        chip = new System.Windows.Controls.Image { Source = new DrawingImage(scale), Width = 14, Height = 14 };
                    }
                    ((FrameworkElement)chip).Margin = new Thickness(0,0,8,0);
                    row.Children.Add(chip);
                    row.Children.Add(Text(value, 12, Ink, false));
                    return row;
                });
            }
            // Recurses through the whole logical tree, working on a snapshot of each level's
            // children; the search goes on even below a ComboBox that was just decorated.
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().ToList())
                DecorateChoices(child);
        }
        /// <summary>
        /// Anything that is not an AnalyticsOption renders as empty text. For options with a video,
        /// the thumbnail loads only when the row is shown, using the workspace that was current
        /// when the row was built.
        /// </summary>
        UIElement AnalyticsChoice(object value)
        {
            AnalyticsOption option = value as AnalyticsOption;
            if (option == null) return Text("", 13, Ink, false);
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            Border thumb = new Border { Width = 32, Height = 42, Background = Hex("#F0F3F7"), Child = UiIcons.Create(option.Video == null ? "analytics" : "play", 14, Muted) };
            row.Children.Add(thumb);
            TextBlock label = Text(option.Title, 13, Ink, false);
            label.TextWrapping = TextWrapping.NoWrap;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 1); row.Children.Add(label);
            if (option.Video != null)
            {
                string workspace = Wid;
                RemoteVideo video = option.Video;
                thumb.Loaded += (sender, e) => ShowThumbnail(thumb, workspace, video);
            }
            return row;
        }
        /// <summary>
        /// A non-blank Title wins, trimmed. Names starting with hf_ or holding a GUID-like prefix
        /// count as generated and get a 1-based ordinal among Videos ordered by ModifiedUtc and
        /// then Id; for example the third oldest becomes "Untitled video 03". A video not in Videos
        /// gets index -1 + 1, which gives "Untitled video 00". Other names have underscores turned
        /// into spaces, and any over 52 characters are cut to 49 plus an ellipsis.
        /// </summary>
        string DisplayTitle(Video video)
        {
            if (video == null) return "Missing video";
            if (!string.IsNullOrWhiteSpace(video.Title)) return video.Title.Trim();
            string raw = video.Name ?? "";
            bool generated = raw.StartsWith("hf_", StringComparison.OrdinalIgnoreCase) ||
                             System.Text.RegularExpressions.Regex.IsMatch(raw, "[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-");
            if (generated)
            {
                int ordinal = Videos.OrderBy(v => v.ModifiedUtc).ThenBy(v => v.Id)
                    .ToList().FindIndex(v => v.Id == video.Id) + 1;
                return "Untitled video " + ordinal.ToString("00");
            }
            raw = raw.Replace('_', ' ').Trim();
            return raw.Length > 52 ? raw.Substring(0, 49) + "…" : raw;
        }
        /// <summary>
        /// Prefers the file name from Path and falls back to the stored Name when Path is blank.
        /// </summary>
        string SourceFilename(Video video)
        {
            return string.IsNullOrWhiteSpace(video.Path) ? video.Name : Path.GetFileName(video.Path);
        }
        /// <summary>
        /// Items show the value at the given binding path in one trimmed line. DisplayMemberPath is
        /// cleared for the same reason as in VisualChoices.
        /// </summary>
        void DisplayItems(ComboBox box, string path)
        {
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(path));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            box.DisplayMemberPath = "";
            box.ItemTemplate = new DataTemplate { VisualTree = text };
        }
        /// <summary>
        /// The label shows only the file name, but its tooltip shows the full path, or the Name
        /// when there is no path.
        /// </summary>
        TextBlock SourceLabel(Video video)
        {
            TextBlock label = Text(SourceFilename(video), AccountBodySize, Muted, false);
            label.TextWrapping = TextWrapping.NoWrap;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.ToolTip = video.Path ?? video.Name;
            return label;
        }
        /// <summary>
        /// The note is docked right and added before the title, so the title, as the last child,
        /// fills the space that remains.
        /// </summary>
        void SectionLabel(string title, string note = null)
        {
            DockPanel panel = new DockPanel { Margin = new Thickness(0,10,0,16) };
            if (note != null) { TextBlock n=Text(note,12,Muted,false); DockPanel.SetDock(n,Dock.Right); panel.Children.Add(n); }
            panel.Children.Add(Text(title, 19, Ink, true)); content.Children.Add(panel);
        }
        /// <summary>
        /// The cutoff is 1320: a width of 1319 gives 2 cards and 1320 gives 4.
        /// </summary>
        static int OverviewCardLimit(double width)
        {
            return width < 1320 ? 2 : 4;
        }
    }
}
