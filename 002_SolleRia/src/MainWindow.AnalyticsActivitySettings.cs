/*
 * Builds three views for the current workspace (media performance, the activity log and workspace
 * settings) by adding WPF elements to the shared `content` panel, plus layout helpers for the
 * settings panes. Each view reads the active workspace from Wid and its data from state, Videos
 * and Posts. Controls are wired through local closures, such as a render or show delegate, so a
 * selection change rebuilds only part of the view. ActivityTimestamp turns stored instants into
 * text for the workspace's time zone, both for on-screen entries and for the exported log. Saving
 * posting rules writes directly into the Settings object from state.SettingsFor, then logs and
 * notifies.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Automation;
using System.Media;
using System.Globalization;
using System.Web.Script.Serialization;
using QRCoder;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using Grid = System.Windows.Controls.Grid;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using DragDrop = System.Windows.DragDrop;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Chooses between the connected-account dashboard and a local planning view, then builds
        /// the local view with a video picker, a platform filter and a detail area that is rebuilt
        /// on every selection change.
        /// </summary>
        private void Analytics()
        {
            // If an identity is connected and the user has not switched to local results, the
            // dashboard replaces this view and nothing below is built.
            if (ConnectedIdentity() != null && !analyticsLocal)
            {
                AnalyticsDashboard();
                return;
            }
            if (ConnectedIdentity() != null)
            {
                // Clearing analyticsLocal and re-rendering sends the next pass through the first
                // branch, back to the dashboard.
                var back = Button("View YouTube results", delegate { analyticsLocal = false; Render(); });
                back.HorizontalAlignment = HorizontalAlignment.Right;
                content.Children.Add(back);
            }
            Heading("Media performance", "Inspect each video’s planning status. Audience results appear only when a platform supplies them.");
            // With no videos, only the first-run card is shown, and the pickers and detail area
            // are never created.
            if (!Videos.Any())
            {
                content.Children.Add(Card(Stack(
                    Text("No video results yet", 16, Ink, true),
                    Text("Add your videos or connect an account to see available results. No views or engagement data are estimated.", 12, Muted, false),
                    new Border { Height = 14 }, FirstRunActions()), new Thickness(18)));
                return;
            }
            var controls = new Grid { Margin = new Thickness(0, 0, 0, 23) };
            controls.ColumnDefinitions.Add(new ColumnDefinition());
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(185) });
            var picker = new ComboBox { Padding = new Thickness(10), Margin = new Thickness(0, 0, 14, 0), DisplayMemberPath = "Title" };
            // The picker lists the most recently modified video first. Each anonymous item pairs
            // the displayed Title with its Video, so render can map SelectedIndex back to the
            // video through the same list.
            var choices = Videos.OrderByDescending(v => v.ModifiedUtc).Select(v => new { Title = DisplayTitle(v), Video = v }).ToList();
            picker.ItemsSource = choices; DisplayItems(picker, "Title");
            var platform = new ComboBox
            {
                ItemsSource = new[] { "All platforms", "YouTube", "Instagram", "Facebook", "TikTok" },
                SelectedIndex = 0,
                Padding = new Thickness(10)
            };
            controls.Children.Add(picker);
            Grid.SetColumn(platform, 1); controls.Children.Add(platform);
            content.Children.Add(controls);

            var detail = new StackPanel();
            content.Children.Add(detail);
            // Clears and refills only `detail`, so the picker and platform selections above it
            // survive each redraw.
            Action render = delegate
            {
                detail.Children.Clear();
                // SelectedIndex -1 means nothing is chosen. The null video then matches posts for
                // every video in the filter below.
                Video video = picker.SelectedIndex < 0 ? null : choices[picker.SelectedIndex].Video;
                string selected = (string)platform.SelectedItem;
                // "All platforms" works as a wildcard. For example, with video A and "YouTube"
                // selected, only posts whose VideoId is A's Id and whose Platform is exactly
                // "YouTube" are counted. With "All platforms", every post of A counts.
                var entries = Posts.Where(p => (video == null || p.VideoId == video.Id) && (selected == "All platforms" || p.Platform == selected)).ToList();
                var cards = new UniformGrid { Columns = 3 };
                // The three cards count the same filtered list: all entries, those marked
                // Verified, and those whose Status is exactly "Needs attention".
                cards.Children.Add(Metric("LOCAL PLANS", entries.Count.ToString(), "Prepared in this workspace"));
                cards.Children.Add(Metric("VERIFIED POSTS", entries.Count(p => p.Verified).ToString(), "Confirmed platform identifiers"));
                cards.Children.Add(Metric("NEEDS ATTENTION", entries.Count(p => p.Status == "Needs attention").ToString(), "Review before publishing"));
                detail.Children.Add(cards);
                detail.Children.Add(new Border { Height = 25 });
                if (video != null)
                {
                    var product = new Grid();
                    product.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                    product.ColumnDefinitions.Add(new ColumnDefinition());
                    product.Children.Add(Thumbnail(video, 205, false, true, false, false));
                    var right = Stack(
                        Text(DisplayTitle(video), 16, Ink, true),
                        SourceLabel(video),
                        new Border { Height = 18 },
                        Text("Views, watch time, likes, comments, shares, and followers", 15, Ink, true),
                        Text("Unavailable — no analytics connection is authorized for this app.", 14, Muted, false),
                        new Border { Height = 18 },
                        Button("Open source video", delegate { OpenFile(video.Path); }));
                    right.Margin = new Thickness(23, 0, 0, 0);
                    Grid.SetColumn(right, 1); product.Children.Add(right);
                    detail.Children.Add(product);
                }
                else detail.Children.Add(Text("Add a video to view its individual planning details.", 16, Muted, false));
                var note = Text("Browser sign-in does not provide analytics access to M&M. No audience results, growth estimates, or engagement totals are invented.", 13, Muted, false);
                note.Margin = new Thickness(0, 25, 0, 0);
                detail.Children.Add(note);
            };
            picker.SelectionChanged += delegate { render(); };
            platform.SelectionChanged += delegate { render(); };
            // Setting SelectedIndex raises SelectionChanged, which runs render through the handler
            // above, so the direct call is needed only when nothing gets selected.
            if (choices.Count > 0) picker.SelectedIndex = 0; else render();
        }

        /// <summary>
        /// Formats an instant in the given zone. With `export` it uses a fixed invariant layout
        /// with a numeric offset, such as "+02:00". Otherwise it uses the current culture's full
        /// date and short time pattern.
        /// </summary>
        internal static string ActivityTimestamp(DateTime instant, TimeZoneInfo zone, bool export)
        {
            // Only Local values are shifted. Unspecified and Utc values are relabeled as UTC
            // without changing the clock time, so stored values are assumed to already be UTC.
            var utc = instant.Kind == DateTimeKind.Local ? instant.ToUniversalTime() : DateTime.SpecifyKind(instant, DateTimeKind.Utc);
            var localized = TimeZoneInfo.ConvertTime(new DateTimeOffset(utc), zone);
            if (export)
                return localized.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
            var local = localized.ToString("f", CultureInfo.CurrentCulture);
            // A wall-clock time that occurs twice, as in the repeated hour when daylight saving
            // ends, gets its UTC offset appended so the two readings can be told apart.
            return zone.IsAmbiguousTime(localized.DateTime)
                ? local + " (UTC" + localized.ToString("zzz", CultureInfo.InvariantCulture) + ")"
                : local;
        }

        /// <summary>
        /// Shows this session's notifications, an export and reconnect toolbar, and the workspace's
        /// activity entries, newest first, with timestamps in the workspace time zone.
        /// </summary>
        private void Activity()
        {
            var workspace = Wid;
            var creator = CalendarWorkspaceName(state.Workspaces.First(w => w.Id == workspace));
            TimeZoneInfo zone;
            // A missing zone id falls back to "UTC", and an id that is unknown or invalid on this
            // machine also falls back to UTC, so the view still renders.
            try { zone = TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(workspace).TimeZoneId ?? "UTC"); }
            catch (TimeZoneNotFoundException) { zone = TimeZoneInfo.Utc; }
            catch (InvalidTimeZoneException) { zone = TimeZoneInfo.Utc; }
            Heading("Activity log", creator + " · " + FriendlyZone(zone.Id));
            List<string> notices;
            // Notices are keyed by workspace id, with a null id stored under "". They are listed
            // in reverse of their stored order.
            if (recentNotices.TryGetValue(workspace ?? "", out notices) && notices.Count > 0)
            {
                var body = new StackPanel();
                foreach (var notice in notices.AsEnumerable().Reverse())
                    body.Children.Add(Text(notice, 12, Ink, false));
                content.Children.Add(new Expander { Header = "Recent notifications · this session", Content = body, Margin = new Thickness(0, 2, 0, 12) });
            }
            var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            // This sorted list is captured by the export closure, so an export contains exactly
            // the entries loaded when the view was built.
            var entries = state.Activity.Where(a => a.WorkspaceId == workspace).OrderByDescending(a => a.Utc).ToList();
            toolbar.Children.Add(Button("Export log", delegate
            {
                var lines = entries.Select(a => ActivityTimestamp(a.Utc, zone, true) + "  " + a.Message);
                // The export has one header line naming the creator and zone id, then one line per
                // entry in the invariant export format.
                SaveText("activity-log.txt", string.Join(Environment.NewLine, new[] { "Activity log · " + creator + " · " + zone.Id }.Concat(lines)));
            }));
            // The reconnect shortcut appears only outside demo mode, and only when the account
            // connections report that a reconnect is required.
            if (!demo && AccountConnections.ReconnectRequired(workspace))
                toolbar.Children.Add(Button("Review YouTube connection", OpenAccountConnections, false, false));
            content.Children.Add(toolbar);
            if (entries.Count == 0) content.Children.Add(Card(Stack(Text("No activity yet", 18, Ink, true), Text("Imports, caption edits and posting activity will appear here.", 13, Muted, false))));
            // The screen shows at most 250 entries, while Export log writes every entry in
            // `entries`.
            foreach (var entry in entries.Take(250))
            {
                var stack = Stack(Text(entry.Message, 14, null, false), Text(ActivityTimestamp(entry.Utc, zone, false), 11, Muted, false));
                // Only entries with a PostUrl get the review and copy buttons.
                if (entry.PostUrl != null)
                {
                    stack.Children.Add(Button("Review post link", delegate { ReviewPostReceipt(entry, true); }));
                    stack.Children.Add(Button("Copy link", delegate { CopyPostLink(entry.PostUrl); }));
                }
                content.Children.Add(Card(stack, new Thickness(13)));
            }
        }

        /// <summary>
        /// Builds four tab buttons and four panes, fills each pane from its own builder, then shows
        /// the remembered tab.
        /// </summary>
        private void SettingsView()
        {
            var workspace = Wid;
            var preferences = state.SettingsFor(workspace);
            var creator = CalendarWorkspaceName(state.Workspaces.First(w => w.Id == workspace));
            Heading("Workspace settings", creator);
            var tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            content.Children.Add(tabs);
            var panes = new Dictionary<string, StackPanel>();
            var buttons = new Dictionary<string, Button>();
            // Stores the chosen tab in selectedSettingsTab so a later rebuild reopens the same
            // tab. It shows the matching pane and collapses the others, restyles every tab button,
            // and marks the selected tab for automation.
            Action<string> show = delegate(string name)
            {
                selectedSettingsTab = name;
                foreach (var pair in panes)
                {
                    var selected = pair.Key == name;
                    pair.Value.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                    var tab = buttons[pair.Key];
                    tab.Background = selected ? Lime : AppearancePreferences.Brush("Surface");
                    tab.BorderBrush = selected ? Lime : AppearancePreferences.Brush("Border");
                    tab.Foreground = selected ? AppearancePreferences.Brush("AccentText") : Ink;
                    tab.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
                    AutomationProperties.SetItemStatus(tab, selected ? "Selected" : "");
                    AppearancePreferences.ApplyTree(tab);
                }
            };
            // Each iteration creates its own button, pane and `tabName` capture, so every button
            // opens its own pane.
            foreach (var tabName in new[] { "Posting rules", "AI & workspace", "Appearance", "Updates" })
            {
                var tab = Button(tabName, delegate { show(tabName); });
                tab.Margin = new Thickness(0, 0, 8, 4); buttons.Add(tabName, tab); tabs.Children.Add(tab);
                var pane = new StackPanel { MaxWidth = 1040, HorizontalAlignment = HorizontalAlignment.Left };
                // Binds pane width to the content panel's ActualWidth, so panes follow the window
                // up to the 1040 MaxWidth.
                pane.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth") { Source = content });
                panes.Add(tabName, pane); content.Children.Add(pane);
            }

            PostingSettingsPanel(panes["Posting rules"], workspace, preferences);
            WorkspaceSettingsPanel(panes["AI & workspace"], workspace, preferences);
            AddStudioHandoff(panes["AI & workspace"], workspace);
            AppearanceSettingsPanel(panes["Appearance"]);
            UpdatesSettingsPanel(panes["Updates"]);
            // selectedSettingsTab must match one of the four tab names for any pane to become
            // visible, because show collapses every pane whose key differs.
            show(selectedSettingsTab);
        }

        /// <summary>
        /// Places two cards side by side. Below 690 px of width it moves the right card under the
        /// left one and collapses the second column.
        /// </summary>
        private Grid SettingsColumns(StackPanel left, StackPanel right)
        {
            var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var leftCard = Card(left); var rightCard = Card(right);
            leftCard.VerticalAlignment = rightCard.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(rightCard, 1); rightCard.Margin = new Thickness(16, 0, 0, 15);
            grid.Children.Add(leftCard); grid.Children.Add(rightCard);
            grid.SizeChanged += delegate(object sender, SizeChangedEventArgs e)
            {
                bool narrow = e.NewSize.Width < 690;
                // Returns early when the layout already fits the width, meaning the card is on row
                // 1 while narrow or on row 0 while wide. For example, at 600 px with the card on
                // row 0, the check fails and the card moves to column 0, row 1.
                if (narrow == (Grid.GetRow(rightCard) == 1)) return;
                grid.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                Grid.SetColumn(rightCard, narrow ? 0 : 1); Grid.SetRow(rightCard, narrow ? 1 : 0);
                rightCard.Margin = new Thickness(narrow ? 0 : 16, 0, 0, 15);
            };
            return grid;
        }

        /// <summary>
        /// Adds a bold label above the input and gives the input that label as its automation name.
        /// </summary>
        private void SettingsField(Panel panel, string label, FrameworkElement input)
        {
            panel.Children.Add(Text(label, 12, Ink, true));
            // Non-Control inputs make `control` null. The `is` checks then fail, so only TextBox
            // and ComboBox get the surface, ink and border theme.
            var control = input as Control;
            if (control is TextBox || control is ComboBox)
            {
                control.Background = AppearancePreferences.Brush("Surface");
                control.Foreground = Ink;
                control.BorderBrush = AppearancePreferences.Brush("Border");
            }
            input.Margin = new Thickness(0, 6, 0, 16);
            AutomationProperties.SetName(input, label);
            panel.Children.Add(input);
        }

        /// <summary>
        /// Wraps Button with left alignment and a 34 px minimum height so settings actions do not
        /// stretch across the pane.
        /// </summary>
        private Button SettingsAction(string label, Action action, bool primary = false)
        {
            var button = Button(label, action, primary, false);
            button.HorizontalAlignment = HorizontalAlignment.Left; button.MinHeight = 34; return button;
        }

        /// <summary>
        /// Builds the scheduling column (time zone, daily limit, default platforms) and the
        /// nightly-checks column, then a save button that copies every control's value into
        /// `preferences` at once.
        /// </summary>
        private void PostingSettingsPanel(StackPanel pane, string workspace, Settings preferences)
        {
            var left = new StackPanel();
            var right = new StackPanel();
            pane.Children.Add(SettingsColumns(left, right));
            // Lists every system time zone and preselects the saved one by its Id through
            // SelectedValuePath.
            var zone = new ComboBox { FontSize = 12, ItemsSource = TimeZoneInfo.GetSystemTimeZones(), SelectedValuePath = "Id", SelectedValue = preferences.TimeZoneId, MinHeight = 34, Padding = new Thickness(8, 4, 8, 4) };
            DisplayItems(zone, "DisplayName");
            var signIn = Text("Choose the date and custom time for each post in Visual Scheduler.", 11, Muted, false);
            signIn.Margin = new Thickness(0, 4, 0, 16);
            left.Children.Add(Text("Scheduling", 13, Ink, true)); left.Children.Add(signIn);
            SettingsField(left, "Time zone", zone);
            // Clamps the saved limit to 1 through 2 so it matches one of the two items. A stored 5
            // shows as 2, and 0 shows as 1.
            var limit = new ComboBox { FontSize = 12, ItemsSource = new[] { 1, 2 }, SelectedItem = Math.Max(1, Math.Min(2, preferences.MaxPerDay)), HorizontalAlignment = HorizontalAlignment.Left, Width = 78, MinHeight = 34 };
            SettingsField(left, "Maximum posts per day, per platform", limit);
            var platformLabel = Text("Default platforms", 12, Ink, true);
            var platformBox = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            var checks = new Dictionary<string, CheckBox>();
            foreach (var platform in new[] { "YouTube", "Instagram", "Facebook", "TikTok" })
            {
                var label = new StackPanel { Orientation = Orientation.Horizontal };
                var accent = PlatformChip(platform, null);
                accent.Margin = new Thickness(0, 0, 5, 0);
                label.Children.Add(accent);
                label.Children.Add(Text(platform, 12, Ink, false));
                // Each box starts checked when its platform name appears in the saved Platforms
                // list.
                var check = new CheckBox { Content = label, IsChecked = preferences.Platforms.Contains(platform), VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 16, 6) };
                AutomationProperties.SetName(check, platform);
                checks.Add(platform, check); platformBox.Children.Add(check);
            }
            left.Children.Add(platformLabel); left.Children.Add(platformBox);
            right.Children.Add(Text("Nightly checks", 13, Ink, true));
            var nightly = new CheckBox { Content = Text("Scan videos and check schedules at midnight", 12, Ink, false), IsChecked = preferences.NightlyEnabled, Margin = new Thickness(0, 12, 0, 0) };
            var plan = new CheckBox { Content = Text("Prepare local plans during nightly checks", 12, Ink, false), IsChecked = preferences.NightlyPlanningEnabled, Margin = new Thickness(0, 10, 0, 0) };
            // Planning can be changed only while nightly checks are on. Its checked state is kept
            // while disabled, and save reads it either way.
            plan.SetBinding(IsEnabledProperty, new Binding("IsChecked") { Source = nightly });
            right.Children.Add(nightly); right.Children.Add(plan);
            var hint = Text("Midnight runs these checks while the app is open and this PC is awake.", 11, Muted, false);
            hint.Margin = new Thickness(0, 8, 0, 20); right.Children.Add(hint);
            var tikTokDefaults = SettingsAction("TikTok replacement defaults", ShowTikTokReplacementDefaults);
            tikTokDefaults.Margin = new Thickness(0, 8, 0, 0);
            var platformOptions = new Expander { Header = "Platform options", Content = tikTokDefaults, Foreground = Ink };
            right.Children.Add(platformOptions);
            var save = SettingsAction("Save posting rules", delegate
            {
                // Does nothing if the active workspace changed since this panel was built, so
                // these controls cannot overwrite settings while another workspace is active.
                if (workspace != Wid) return;
                // Throws when no zone or limit is selected, before any field of `preferences` has
                // changed.
                if (zone.SelectedValue == null || !(limit.SelectedItem is int)) throw new ArgumentException("Choose a time zone and a daily limit.");
                preferences.TimeZoneId = (string)zone.SelectedValue;
                preferences.MaxPerDay = (int)limit.SelectedItem;
                // The platform list is replaced entirely by the checked boxes. Unchecking all four
                // stores an empty list.
                preferences.Platforms = checks.Where(c => c.Value.IsChecked == true).Select(c => c.Key).ToList();
                preferences.NightlyEnabled = nightly.IsChecked == true;
                preferences.NightlyPlanningEnabled = plan.IsChecked == true;
                Log("Saved workspace posting rules.");
                Notify("Posting rules saved for this workspace.");
            }, true);
            save.Margin = new Thickness(0, 0, 0, 0);
            pane.Children.Add(save);
        }
    }
}
