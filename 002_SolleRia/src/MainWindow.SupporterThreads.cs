/*
 * Builds the WPF views of the Supporters screen. SupporterThreads lays one card per platform into
 * a horizontal strip. Arrow buttons, marker chips, title buttons and pointer swipes all go through
 * one focus action, which dims the other cards and aims a timer-driven glide at the chosen card.
 * Horizontal and per-column scroll positions are written to supporterOffsets and restored when the
 * view is rebuilt. SupporterPreview opens a single floating focus window and publishes its
 * populate delegate through supporterPreviewRefresh. The smaller helpers build the
 * comment-and-reply pair, the avatar-beside-body layout and the comment header, and accept avatar
 * URLs only from listed hosts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each row is keyed by platform name, and only rows whose key matches a shown lane appear.
        /// Outside demo mode, accounts must be non-null and must hold every shown platform, because
        /// the lane loop indexes it directly.
        /// </summary>
        private UIElement SupporterThreads(IEnumerable<KeyValuePair<string, UIElement>> rows, Dictionary<string, string> accounts = null)
        {
            // The rows are materialised once because every lane filters them again.
            var renderedRows = rows.ToList();
            var panel = new StackPanel();
            var lanes = new StackPanel { Orientation = Orientation.Horizontal };
            var scroller = new ScrollViewer { Content = lanes, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, PanningMode = PanningMode.HorizontalOnly };
            var cards = new List<Border>();
            var markers = new List<Border>();
            var dotPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
            // The index of the focused card, shared by the arrows, chips, swipe release and
            // updateFocus.
            int active = 0;
            // This is assigned only after every lane exists. The arrow, chip and title delegates
            // read the variable when they are clicked, so they always get the final version.
            Action<int> focus = null;
            // The timer ticks at Render priority about every 16 ms. updateFocus starts it, and
            // stop or arrival at the destination halts it.
            var motion = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            var clock = Stopwatch.StartNew();
            // Pointer speed in px/s, positive when the pointer moves left, which scrolls towards
            // later columns.
            double velocity = 0;
            double lastTick = 0;
            Nullable<double> destination = null;
            // Stopping also clears destination, so a tick already queued finds nothing to chase
            // and returns.
            Action stop = delegate { if (motion.IsEnabled) motion.Stop(); destination = null; };
            motion.Tick += delegate
            {
                double now = clock.Elapsed.TotalSeconds;
                double travel = now - lastTick;
                // Use real elapsed time, capped so that a stalled frame cannot jump.
                lastTick = now;
                // Two ticks that read the same clock time have nothing to advance.
                if (travel <= 0) return;
                if (travel > 0.05) travel = 0.05;
                if (destination == null) { stop(); return; }
                double target = destination.Value;
                // The remaining gap shrinks by 0.0005 raised to the elapsed seconds. A 16 ms frame
                // keeps about 88.5% of it, and the 0.05 s cap keeps about 68%. A 400 px gap falls
                // below the one-pixel snap after roughly 0.79 s.
                double position = target + (scroller.HorizontalOffset - target) * Math.Pow(0.0005, travel);
                // Once the glide is within a pixel of its snap, snap exactly.
                if (Math.Abs(target - position) < 1.0)
                    position = target;
                scroller.ScrollToHorizontalOffset(position);
                if (target == position)
                    stop();
            };
            // A press anywhere in the strip, including inside a card, ends the glide and clears
            // the sampled speed.
            scroller.PreviewMouseLeftButtonDown += delegate
            {
                // A press stops any active glide at once.
                stop();
                velocity = 0;
            };
            var caption = new DockPanel { Margin = new Thickness(0, 2, 0, 8) };
            var nav = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(nav, Dock.Right);
            caption.Children.Add(nav);
            // At the first card, focus clamps the index -1 back to 0, and updateFocus also
            // disables this button there.
            var previous = Button("‹", delegate { focus(active - 1); }, false, false);
            previous.ToolTip = "Previous platform";
            previous.MinWidth = 32;
            previous.MinHeight = 28;
            var next = Button("›", delegate { focus(active + 1); }, false, false);
            next.ToolTip = "Next platform";
            next.MinWidth = 32;
            next.MinHeight = 28;
            nav.Children.Add(previous);
            nav.Children.Add(next);
            caption.Children.Add(Text("Swipe platforms · Drag a column or use the arrows", AccountBodySize, Muted, false));
            // When a toolbar is provided, the arrows move into it and the hint caption is left
            // out; otherwise the caption row heads the panel.
            if (supporterToolbar != null)
            {
                caption.Children.Remove(nav);
                supporterToolbar.Children.Add(nav);
            }
            else
                panel.Children.Add(caption);
            // The horizontal key covers workspace, platform filter and status, but not the day
            // range, so changing the range keeps the strip position.
            string viewKey = Wid + "|" + supporterPlatform + "|" + supporterStatus;
            double savedOffset;
            bool restoreOffset = supporterOffsets.TryGetValue(viewKey, out savedOffset);
            // The horizontal position is remembered per view and restored
            // once the panel has loaded.
            bool ready = false;
            foreach (var current in SupporterOrder())
            {
                string platform = current;
                // With a single platform chosen, every other lane is skipped, so no card, marker
                // or index is created for it.
                if (supporterPlatform != "All" && supporterPlatform != platform) continue;
                // A platform whose comments could not be read shows why
                // instead of an empty lane.
                string readStatus = demo ? null : SupporterReadStatus(supporterInbox, platform, accounts[platform]);
                bool readable = readStatus == null;
                var platformRows = renderedRows.Where(item => item.Key == platform).ToList();
                var laneRoot = new DockPanel();
                // laneIndex is taken before the card is added, so it equals this card's position
                // in both cards and markers.
                int laneIndex = cards.Count; string lanePlatform = platform; Button reorder = null;
                var marker = new Border { Width = 20, Height = 3, Background = Muted };
                markers.Add(marker);
                // Each marker chip focuses its own lane; the marker bar inside it is restyled by
                // updateFocus.
                var chip = Button("", delegate { focus(laneIndex); }, false, false);
                chip.Content = marker;
                chip.Background = Brushes.Transparent;
                chip.BorderThickness = new Thickness(0);
                chip.MinWidth = 28;chip.MinHeight = 24;chip.Padding = new Thickness(4);
                chip.ToolTip = platform;
                AutomationProperties.SetName(chip, "Show " + platform);
                dotPanel.Children.Add(chip);
                var bar = new DockPanel { Margin = new Thickness(10, 10, 10, 14), Background = Brushes.Transparent, Cursor = Cursors.Hand };
                // A click moves this platform to the front, or to second place if it is already
                // first. For example, with the order YouTube, TikTok, Instagram, clicking
                // YouTube's grip gives TikTok, YouTube, Instagram.
                reorder = Button("⠿", delegate {
                    bool promote = SupporterOrder().FirstOrDefault() == lanePlatform;
                    state.Settings.SupporterPlatformOrder = new List<string>(SupporterOrder());
                    state.Settings.SupporterPlatformOrder.Remove(lanePlatform);
                    state.Settings.SupporterPlatformOrder.Insert(promote ? 1 : 0, lanePlatform);
                    // Saved offsets describe the old column layout, so all of them are dropped
                    // before the screen is rebuilt.
                    supporterOffsets.Clear();
                    Save();
                    Supporters();
                }, false, false);
                reorder.ToolTip = "Drag to reorder " + platform + " · Click for move options";
                reorder.Cursor = Cursors.SizeAll;
                Point? gripStart = null;
                reorder.PreviewMouseLeftButtonDown += delegate(object ignored, MouseButtonEventArgs click) {
                    stop();velocity=0;
                    // Recording the press point arms a drag; the card's own preview handler also
                    // stops the glide, because the grip sits inside the card.
                    gripStart = click.GetPosition(this);
                };
                reorder.PreviewMouseMove += delegate(object ignored, MouseEventArgs drag) {
                    // A drag starts only after 8 px of travel with the button held. Clearing
                    // gripStart makes one press start at most one drag operation.
                    if (drag.LeftButton == MouseButtonState.Pressed && gripStart != null && ((drag.GetPosition(this) - gripStart.Value).Length >= 8)) {
                        gripStart = null;
                        string from = lanePlatform;
                        var data = new DataObject();
                        data.SetData("Midnight.SupporterPlatform", from);
                        // DoDragDrop returns once the drop completes. None means no card accepted
                        // the drop, and the platform is then passed on with no target.
                        if (DragDrop.DoDragDrop(reorder, data, DragDropEffects.Move) == DragDropEffects.None) MoveSupporterPlatform(from, null, 0);
                    }
                };
                reorder.Padding = new Thickness(7, 2, 7, 2);
                reorder.MinWidth = 28;reorder.MinHeight = 26;
                reorder.Margin = new Thickness(6, 0, 0, 0);
                AutomationProperties.SetName(reorder, "Reorder " + platform);
                DockPanel.SetDock(reorder, Dock.Right);
                bar.Children.Add(reorder);
                var titleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var ownerMark = PlatformChip(platform, null);
                ownerMark.Margin = new Thickness(0, 0, 8, 0);
                titleStack.Children.Add(ownerMark);
                titleStack.Children.Add(Text(platform, 13, Ink, true));
                // An unreadable lane with no rows shows a dash instead of a zero count.
                titleStack.Children.Add(Text(platformRows.Count > 0 || readable ? "  " + platformRows.Count : "  —", 12, Muted, false));
                // The title focuses this lane and then calls Supporters with this platform.
                var titleButton = Button("", delegate { focus(laneIndex); Supporters(platform); }, false, false);
                titleButton.Content = titleStack;titleButton.Background = Brushes.Transparent;titleButton.BorderThickness = new Thickness(0);titleButton.HorizontalContentAlignment = HorizontalAlignment.Left;titleButton.ToolTip = "Expand " + platform + " comments";
                bar.Children.Add(titleButton);
                DockPanel.SetDock(bar, Dock.Top);
                laneRoot.Children.Add(bar);
                var list = new StackPanel();
                foreach (var row in platformRows)
                    list.Children.Add(row.Value);
                if (platformRows.Count == 0)
                    list.Children.Add(new Border { Padding = new Thickness(12), Child = Text(readStatus ?? "No saved comments match this view.", 12, Muted, false) });
                // Unlike viewKey, the column key also includes supporterDays and the platform, so
                // every range keeps its own vertical position.
                var columnKey = viewKey + "|" + supporterDays + "|" + platform;
                // Every column gets its own vertical ScrollViewer.
                var columnScroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, PanningMode = PanningMode.VerticalOnly };
                bool columnReady = false;
                // The saved vertical offset is applied once the column loads; only after that may
                // ScrollChanged record new offsets.
                columnScroll.Loaded += delegate
                {
                    double columnOffset;
                    if (supporterOffsets.TryGetValue(columnKey, out columnOffset))
                        columnScroll.ScrollToVerticalOffset(columnOffset);
                    columnReady = true;
                };
                columnScroll.Unloaded += delegate { columnReady = false; };
                // Writes need both ready flags, because layout raises ScrollChanged at offset 0
                // before the saved offset is applied and would otherwise overwrite it.
                columnScroll.ScrollChanged += delegate
                {
                    // Offsets are remembered per column, keyed by the exact
                    // range/status/platform view, so rebuilding the screen
                    // keeps the reading position.
                    if (ready && columnReady) supporterOffsets[columnKey] = columnScroll.VerticalOffset;
                };
                laneRoot.Children.Add(columnScroll);
                // Cards are 430 px wide with a 14 px gap. The centred ScaleTransform lets a dimmed
                // card shrink about its middle; updateFocus casts RenderTransform back to
                // ScaleTransform, so it must stay one.
                var card = new Border { Child = laneRoot, Width = 430, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(1, 1), Margin = new Thickness(0, 0, 14, 0), Padding = new Thickness(8), CornerRadius = new CornerRadius(8), Background = AppearancePreferences.Brush("SurfaceAlt") };
                cards.Add(card);
                lanes.Children.Add(card);
                card.AllowDrop = true;
                card.DragOver += delegate(object ignored, DragEventArgs e) {
                    // Only drags that carry the platform format are accepted as moves; all others
                    // keep the default effect.
                    if (e.Data.GetDataPresent("Midnight.SupporterPlatform")) { e.Effects = DragDropEffects.Move; e.Handled = true; }
                };
                card.Drop += delegate(object ignored, DragEventArgs e) {
                    string from = e.Data.GetData("Midnight.SupporterPlatform") as string;
                    // The drop side picks before or after: on a 430 px card, a drop at X = 300 is
                    // past the 215 px midpoint and passes 1, while X = 100 passes 0.
                    if (from != null) { MoveSupporterPlatform(from, lanePlatform, e.GetPosition(card).X > card.ActualWidth / 2 ? 1 : 0); e.Handled = true; }
                };
                Point? dragStart = null;
                bool dragging = false;
                double startOffset = 0, lastX = 0, lastSample = 0;
                card.PreviewMouseLeftButtonDown += delegate(object ignored, MouseButtonEventArgs e) {
                    // Starting a new swipe must not leave a glide running.
                    stop();velocity=0;
                    // Positions are taken relative to the strip, not the card, so they stay
                    // comparable while the strip scrolls under the pointer.
                    dragStart = e.GetPosition(scroller); lastSample = clock.Elapsed.TotalSeconds;
                };
                card.PreviewMouseMove += delegate(object ignored, MouseEventArgs e) {
                    if (e.LeftButton == MouseButtonState.Pressed && dragStart != null) {
                        double now = clock.Elapsed.TotalSeconds, elapsed = now - lastSample; lastSample = now;
                        Point point = e.GetPosition(scroller);
                        if (!dragging) {
                            // Movement under 6 px is treated as a press, leaving clicks on rows
                            // and buttons inside the card intact.
                            if (Math.Abs(point.X - dragStart.Value.X) < 6) return;
                            dragging = true;
                            // startOffset folds the dead-zone distance back in, so the first drag
                            // frame scrolls to the current offset and the strip does not jump by 6
                            // px.
                            startOffset = scroller.HorizontalOffset + point.X - dragStart.Value.X;
                            lastX = point.X;
                            card.CaptureMouse();
                        }
                        // Dragging between columns is live: the panel shifts
                        // with the pointer. The release below moves at most
                        // one column.
                        scroller.ScrollToHorizontalOffset(startOffset - point.X + dragStart.Value.X);
                        // A 10 px move to the left between samples 0.016 s apart gives +625 px/s.
                        // A zero interval keeps the previous speed rather than dividing by zero.
                        velocity = elapsed > 0 ? (lastX - point.X) / elapsed : velocity;
                        lastX = point.X;
                    }
                };
                card.PreviewMouseLeftButtonUp += delegate(object ignored, MouseButtonEventArgs e) {
                    if (dragging) {
                        // The speed sampled while dragging decides the direction.
                        int delta = Math.Abs(velocity) < 350 ? 0 : velocity < 0 ? -1 : 1;
                        focus(Math.Max(0, Math.Min(cards.Count - 1, active + delta)));
                        card.ReleaseMouseCapture();
                        scroller.ReleaseMouseCapture();
                        // Handling the release stops a swipe that ends over a button from also
                        // clicking it.
                        e.Handled = true;
                    }
                    dragStart = null;
                    dragging = false;
                };
                // If capture is taken away mid-swipe, the drag state is reset so the next move
                // starts fresh.
                card.LostMouseCapture += delegate { dragging = false; dragStart = null; };
            }
        // A column's glide target is taken from laid-out positions, so card margins are
        // included. Every column but the first leaves an 18 px peek of its left neighbour, and
        // the target is never below 0.
        Func<int, double> columnOffset = i => Math.Max(0, cards[i].TransformToAncestor(lanes).Transform(new Point(0,0)).X - (i == 0 ? 0 : 18));
        // updateFocus restyles every card and marker for the current index and then points the
        // glide at that card.
        Action updateFocus = delegate {
            if (cards.Count == 0) return;
            if (previous != null) previous.IsEnabled = active > 0;
            if (next != null) next.IsEnabled = active < cards.Count - 1;
            // Cards other than the focused one are faded to 34% opacity, blurred by 3 px and
            // scaled to 95.5%.
            for (int i = 0; i < cards.Count; i++) { cards[i].Opacity = i == active ? 1 : 0.34; cards[i].Effect = i == active ? null : new System.Windows.Media.Effects.BlurEffect { Radius = 3 }; ((ScaleTransform)cards[i].RenderTransform).ScaleX = i == active ? 1 : 0.955; ((ScaleTransform)cards[i].RenderTransform).ScaleY = i == active ? 1 : 0.955; }
            for (int i = 0; i < markers.Count; i++) {
                bool current = i == active;
                markers[i].Width = current ? 30 : 20;markers[i].Height=current?5:3;
                markers[i].Background = current ? Ink : Muted;
            }
            destination = columnOffset(active);
            // Resetting lastTick makes the first tick measure from now, not from a glide that
            // ended long ago.
            lastTick = clock.Elapsed.TotalSeconds;
            if (!motion.IsEnabled) motion.Start();
        };
        focus = delegate(int index) {
            if (cards.Count == 0) return;
            // The index is clamped, so with three cards focus(5) lands on 2 and focus(-1) on 0.
            active = Math.Max(0, Math.Min(cards.Count - 1, index));
            updateFocus();
        };
        scroller.ScrollChanged += delegate {
            // The horizontal position is recorded only after load, for the same reason the column
            // offsets wait.
            if (ready) supporterOffsets[viewKey] = scroller.HorizontalOffset;
        };
        // A wheel turn ends any glide in progress.
        scroller.PreviewMouseWheel += delegate { stop(); };
        panel.Children.Add(scroller);
        // Marker chips are shown only when more than one lane exists.
        if (markers.Count > 1) panel.Children.Add(dotPanel);
        // When the enclosing scroll viewer resizes, updateFocus runs again so the glide target is
        // recomputed from the new layout.
        var viewport = content.Parent as ScrollViewer;SizeChangedEventHandler resize = delegate { updateFocus(); };
        // The order matters: updateFocus aims at the column nearest the saved offset. A saved
        // offset then overrides both the position and the glide target, so the restore is not
        // pulled back.
        panel.Loaded += delegate { if (viewport != null) viewport.SizeChanged += resize; ready = true; if (restoreOffset) active = Enumerable.Range(0, cards.Count).OrderBy(i => Math.Abs(columnOffset(i) - savedOffset)).FirstOrDefault(); updateFocus(); if (restoreOffset) { scroller.ScrollToHorizontalOffset(savedOffset); destination = savedOffset; } };
        // Removing the handler keeps the longer-lived viewport from holding and refreshing a
        // discarded panel, and stop halts the timer.
        panel.Unloaded += delegate { if (viewport != null) viewport.SizeChanged -= resize; stop(); };
            // The panel is kept as the backdrop that the focus window blurs, and it starts blurred
            // if that window is already open.
            supporterBackdrop = panel;
            if (supporterPreviewWindow != null) panel.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 5 };
            return panel;
        }

        /// <summary>
        /// Opens the focus window for one platform, or for the pinned set when this platform is
        /// pinned. Only one such window exists at a time; a second call just activates it.
        /// </summary>
        private void SupporterPreview(string platform)
        {
            if (supporterPreviewWindow != null) { supporterPreviewWindow.Activate(); return; }
            var sources = new List<string> { platform };
            bool pinned = state.Settings.SupporterPinnedPlatforms != null && state.Settings.SupporterPinnedPlatforms.Contains(platform);
            // Pinned platforms no longer in the current order are dropped, and duplicates are
            // removed.
            if (pinned) sources = state.Settings.SupporterPinnedPlatforms.Where(p => SupporterOrder().Contains(p)).Distinct().ToList();
            var w = Dialog("Supporters · Focus view", 530, 765);
            ((ThemedDialog)w).SuppressOwnerShade = true; ((ThemedDialog)w).ShowHeaderBrand = true;supporterPreviewWindow = w;supporterPreviewPinned=pinned;
            // The main strip is blurred while the window is open; Closed removes the blur.
            if (supporterBackdrop != null) supporterBackdrop.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 5 };
            string previewWorkspace = Wid;
            var root = new DockPanel { Margin = new Thickness(24) };
            w.Content = root;
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var headActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Button pin = null; pin = UiIcons.FocusAction("pin", "Pin focus view", delegate {
                var previousPins = state.Settings.SupporterPinnedPlatforms;
                state.Settings.SupporterPinnedPlatforms = pinned ? new List<string>() : sources.ToList();
                // If saving fails, the previous pins are restored, a notice is shown, and the
                // pinned state and icon stay unchanged.
                try { Save(); }
                catch (Exception ex) { state.Settings.SupporterPinnedPlatforms = previousPins; UiNotice.Show(w, ex.Message, "Pin preference could not be saved"); return; }
                pinned = !pinned; supporterPreviewPinned = pinned; UiIcons.SetFocusPin(pin, pinned);
            });
            UiIcons.SetFocusPin(pin, pinned);
            headActions.Children.Add(pin);
            DockPanel.SetDock(headActions, Dock.Right);
            head.Children.Add(headActions);
            head.Children.Add(Text("Comments & replies", 22, Ink, true));
            DockPanel.SetDock(head, Dock.Top);
            root.Children.Add(head);
            var choices = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
            DockPanel.SetDock(choices, Dock.Top);
            root.Children.Add(choices);
            var operationStatus = Text(supporterNotice, 11, Muted, false);
            operationStatus.Margin = new Thickness(0, 0, 0, 10); supporterPreviewStatus = operationStatus;
            DockPanel.SetDock(operationStatus, Dock.Top);
            root.Children.Add(operationStatus);
            var list = new StackPanel { Margin = new Thickness(16) };
            var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            root.Children.Add(new Border { Child = scroll, Background = AppearancePreferences.Brush("SurfaceAlt"), CornerRadius = new CornerRadius(8) });
            // The range picker sits before the pin in the header actions.
            var focusRange = SupporterRangePicker();headActions.Children.Insert(0, focusRange);
            Action populate = null;
            populate = delegate {
                // The picker index mirrors supporterDays: 7 days maps to 0, 30 to 1 and any other
                // value to 2.
                if (focusRange != null) focusRange.SelectedIndex = supporterDays == 7 ? 0 : supporterDays == 30 ? 1 : 2;
                // The window closes itself when the workspace changes, or when the Supporters page
                // is left without a pin.
                if (Wid != previewWorkspace || (page != "Supporters" && !supporterPreviewPinned)) { w.Close(); return; }
                operationStatus.Text = supporterNotice;
                // Clearing the profile cache makes names and avatars resolve again on every
                // refresh.
                supporterCreatorProfiles.Clear();
                double offset = scroll.VerticalOffset;
                // The reading position is captured before the list is cleared and restored after
                // the new rows are laid out.
                var previousScroll = CaptureSupporterReadingPosition(list, offset);
                list.Children.Clear(); choices.Children.Clear();
                foreach (var current in SupporterOrder()) {
                    string selected = current;
                    var chip = Button("", delegate {
                        if (sources.Contains(selected)) {
                            // The last selected platform cannot be removed, so the feed never has
                            // zero sources.
                            if (sources.Count == 1) return;
                            sources.Remove(selected);
                        } else sources.Add(selected);
                        // While pinned, every change to the chip selection is saved as the new pin
                        // set.
                        if (pinned) { state.Settings.SupporterPinnedPlatforms = sources.ToList(); Save(); }
                        populate();
                    }, false, false);
                    var label = new StackPanel { Orientation = Orientation.Horizontal };
                    var mark = PlatformChip(current, null);mark.Margin = new Thickness(0, 0, 6, 0);label.Children.Add(mark);
                    bool selectedPlatform = sources.Contains(current);
                    ThemeResources.SetButtonSelection(chip, selectedPlatform);
                    var name = Text((selectedPlatform ? "✓ " : "+ ") + current, 12, Ink, false);
                    // The label follows the chip's foreground, so the selected styling also
                    // recolours the text.
                    name.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = chip });
                    label.Children.Add(name);chip.Content = label;
                    chip.ToolTip = sources.Contains(current) ? "Remove from this feed" : "Add to this feed";
                    choices.Children.Add(chip);
                }
                if (!demo) {
                    var accounts = SupporterAccounts();
                    var view = CachedSupporterView();
                    // Each source that cannot be read adds a status line above the comments.
                    foreach (var current in sources) { string status=SupporterReadStatus(view,current,accounts[current]); if(status!=null)list.Children.Add(Text(current+" · "+status,12,Muted,false)); }
                    // A comment must belong to a selected platform, not be missing, and match that
                    // platform's connected account. Sent needs a SentId; Drafts needs a draft with
                    // no SentId.
                    bool Include(SupporterComment c) { return sources.Contains(c.Platform)&&!c.Missing && accounts.ContainsKey(c.Platform) && c.Account==accounts[c.Platform]&&(supporterStatus=="All"||supporterStatus=="Sent"&&!String.IsNullOrEmpty(c.SentId)||supporterStatus=="Drafts"&&!String.IsNullOrEmpty(c.Draft)&&String.IsNullOrEmpty(c.SentId)); }
                    // Matching comments within the day range are listed newest first.
                    foreach (var item in view.Comments.Where(SupporterInRange).Where(Include).OrderByDescending(c=>c.CreatedUtc)) list.Children.Add(RealSupporterRow(item));
                } else foreach (var item in supporterDemo.Where(c=>sources.Contains(c.Platform))) list.Children.Add(SupporterRow(item));
                if (list.Children.Count == 0) list.Children.Add(Text("No saved comments match this view.", 12, Muted, false));
                // Layout is forced so the restore can measure the new rows.
                list.UpdateLayout();
                scroll.ScrollToVerticalOffset(RestoreSupporterReadingPosition(list, previousScroll, offset));
            };
            populate();
            // Publishing populate lets other code refresh this window; Closed clears it again.
            supporterPreviewRefresh = populate;
            w.PreviewKeyDown += delegate(object o, KeyEventArgs e) { if (e.Key == Key.Escape) w.Close(); };
            // Closing resets every shared preview field. Off the Supporters page it also calls
            // StopSupporters, and it removes the backdrop blur.
            w.Closed += delegate { supporterPreviewRefresh = null;supporterPreviewStatus=null;supporterPreviewWindow = null; supporterPreviewPinned=false; if (page != "Supporters") StopSupporters(false); if (supporterBackdrop != null) supporterBackdrop.Effect = null; };
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            var origin = content.PointToScreen(new Point(12, 120));
            // PointToScreen returns device pixels, while Left and Top use device-independent
            // units. At 150% scaling, a screen point of (300, 450) becomes (200, 300).
            var transform = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
            var point = transform.Transform(origin);
            w.Left = point.X; w.Top = point.Y;
            w.Show();
        }

        /// <summary>
        /// Stacks a comment above its reply. A 1 px line, drawn first so it sits beneath the
        /// comment, runs from 32 px down through the 7 px gap; it ignores hit testing so clicks
        /// reach the comment.
        /// </summary>
        private UIElement SupporterPair(UIElement comment, UIElement reply)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(new Border { Width = 1, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(16, 32, 0, -7), Background = AppearancePreferences.Brush("Border"), IsHitTestVisible = false });
            grid.Children.Add(comment);
            var replyHost = new Border { Child = reply, Margin = new Thickness(0, 7, 0, 0) };
            Grid.SetRow(replyHost, 1);
            grid.Children.Add(replyHost);
            return new Border { Child = grid, Padding = new Thickness(0, 0, 0, 14) };
        }

        /// <summary>
        /// Returns the normalised URL, or null when the value is not an absolute https URL on the
        /// default port, carries user info, or has a host outside the list.
        /// </summary>
        internal static string SafeSupporterAvatarUrl(string value)
        {
            string[] allowedSuffixes = { "googleusercontent.com", "ggpht.com", "fbcdn.net", "cdninstagram.com", "tiktokcdn.com", "tiktokcdn-us.com", "tiktokcdn-eu.com" };
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || !String.IsNullOrEmpty(uri.UserInfo)) return null;
            string host = uri.DnsSafeHost;
            // A host must equal a suffix or end with a dot plus that suffix, so
            // scontent.cdninstagram.com passes but notcdninstagram.com does not.
            if (!allowedSuffixes.Any(suffix => String.Equals(host, suffix, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))) return null;
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Lays a 32 px avatar in a 42 px column beside the body, which sits in a rounded surface
        /// border.
        /// </summary>
        private UIElement SupporterProfile(string name, string photo, UIElement body)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // A blank name falls back to "Creator", and a photo URL that fails the host filter
            // becomes null.
            var avatar = CreatorAvatar(String.IsNullOrWhiteSpace(name) ? "Creator" : name, SafeSupporterAvatarUrl(photo), 32, null);
            avatar.VerticalAlignment = VerticalAlignment.Top; avatar.HorizontalAlignment = HorizontalAlignment.Left;
            avatar.ToolTip = name;
            var image = avatar.Child as Image;
            // When the image fails, the fallback's child is detached before it is moved in,
            // because a WPF element can have only one parent.
            if (image != null) image.ImageFailed += delegate
            {
                var fallback = CreatorAvatar(name, null, 32, null);
                var replacement = fallback.Child; fallback.Child = null; avatar.Child = replacement;
            };
            grid.Children.Add(avatar);
            var content = new Border { Child = body, Background = AppearancePreferences.Brush("Surface"), Padding = new Thickness(9, 7, 9, 7), CornerRadius = new CornerRadius(6) };
            Grid.SetColumn(content, 1);
            grid.Children.Add(content);
            return grid;
        }

        /// <summary>
        /// Resolves the creator name and photo for a comment's account, caching the pair per
        /// workspace, platform and account.
        /// </summary>
        private UIElement SupporterCreatorProfile(SupporterComment comment, UIElement body)
        {
            string profileKey = Wid + "|" + comment.Platform + "|" + comment.Account;
            Tuple<string, string> cachedProfile;
            // On a cache hit, the comment's own avatar URL wins when present; otherwise the cached
            // photo is used.
            if (supporterCreatorProfiles.TryGetValue(profileKey, out cachedProfile)) return SupporterProfile(cachedProfile.Item1, String.IsNullOrEmpty(comment.CreatorAvatarUrl)?cachedProfile.Item2:comment.CreatorAvatarUrl, body);
            // The default name is the workspace's calendar name; First requires that a workspace
            // with the current id exists.
            string name = CalendarWorkspaceName(state.Workspaces.First(w=>w.Id==Wid));
            string photo = comment.CreatorAvatarUrl;
            // Outside demo mode, the connected identity replaces the defaults only when its id
            // matches the comment's account. Instagram and Facebook change only the name, keeping
            // the comment's photo.
            if (!demo) {
                if (comment.Platform=="YouTube") { var identity = ConnectedIdentity();if(identity!=null&&identity.ChannelId==comment.Account){name=identity.DisplayName;photo=identity.AvatarUrl;} }
                else if (comment.Platform=="TikTok") { var identity = TikTokIdentity();if(identity!=null&&identity.OpenId==comment.Account){name=identity.DisplayName;photo=identity.AvatarUrl;} }
                else { var identity = MetaIdentity();if(identity!=null){if(comment.Platform=="Instagram"&&identity.InstagramId==comment.Account)name=identity.InstagramUsername;else if(comment.Platform=="Facebook"&&identity.PageId==comment.Account)name=identity.PageName;} }
            }
            supporterCreatorProfiles[profileKey] = Tuple.Create(name, photo);
            // The profile is cached per workspace, platform and account.
            return SupporterProfile(name, photo, body);
        }

        /// <summary>
        /// Builds a wrapping header of the bold author, a platform mark, and the platform name with
        /// the age.
        /// </summary>
        private UIElement SupporterCommentHeader(string author,string platform,string age)
        {
            var header=new WrapPanel();header.Children.Add(Text(author,12,Ink,true));
            var mark=PlatformChip(platform,null);mark.Margin=new Thickness(7,0,5,0);header.Children.Add(mark);
            header.Children.Add(Text(platform+" · "+age,AccountBodySize,Muted,false));return header;
        }
    }
}
