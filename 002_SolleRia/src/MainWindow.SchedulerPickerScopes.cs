/*
 * Holds the shared state and event handlers behind a scheduler video picker dialog and a
 * detail-view destination chooser. SchedulerPickerScope keeps the dialog's controls, injected
 * callbacks and per-platform caches. Its handlers load an inbox coverage index, read platform
 * metric reports, and either pick a library video or first link an observed post to one before
 * closing the dialog. Several handlers stop when the scope is closed or the owner's Wid no longer
 * equals the captured workspace, so late async results leave a stale dialog alone. The nested
 * scopes build list rows and filter items, PickerTabChoice switches tabs, and
 * DetailDestinationScope keeps the Add button and preview panel in step with the checked
 * destination boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
#pragma warning disable CS0169, CS0219, CS0414, CS0436, CS0618, CS1998

namespace SolleRia
{
public partial class MainWindow : Window
{
    /// <summary>
    /// Closure of an older BuildSchedulerVideoPicker (the live one is in MainWindow.SchedulerVideoPicker.cs); the
    /// fields are that method's parameters and locals.
    /// </summary>
    sealed partial class SchedulerPickerScope
    {
        public MainWindow owner;
        public string workspace;
        public Window dialog;
        public Action<Video> selected;
        public Func<Task<List<InboxVideoCoverage>>> load;
        public Func<string, System.Threading.CancellationToken, Task<PickerMetricReport>> read;
        public Func<MetaObservedPost, Video, Task<string>> link;
        public string tab;
        public ComboBox platform;
        public TextBlock hint;
        public TextBox search;
        public ListBox list;
        public Button next;
        public MetaObservedPost linking;
        /// <summary>
        /// writing blocks a second activation while a link call is pending, closed is checked after
        /// every await, and cacheFailed records that the coverage load threw.
        /// </summary>
        public bool writing, closed, cacheFailed;
        public System.Threading.CancellationTokenSource lifetime;
        public Action<bool> render;
        public Action activate;
        public Func<string, bool, Task> refresh;
        /// <summary>
        /// Keyed by VideoId, so a duplicate id makes ToDictionary throw, which the load handler
        /// turns into cacheFailed.
        /// </summary>
        public Dictionary<string, InboxVideoCoverage> cached;
        /// <summary>
        /// fresh holds the latest accepted report per platform, and errors holds a per-platform
        /// message shown instead of, or beside, that report.
        /// </summary>
        public Dictionary<string, PickerMetricReport> fresh;
        public Dictionary<string, string> errors;
        /// <summary>
        /// running marks reads in flight, and attempted marks platforms already read once, so a
        /// non-forced read is not repeated.
        /// </summary>
        public HashSet<string> running, attempted;

        public async void LoadInboxIndexAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from load or from building the dictionary leaves cached unchanged
                // and sets cacheFailed.
                List<InboxVideoCoverage> coverage = await load();
                cached = coverage.ToDictionary(r => r.VideoId);
            }
            catch (Exception) { cacheFailed = true; }
            // The list is re-rendered only while the dialog is open for the same workspace, off
            // the "All videos" tab and outside link mode.
            if (!closed && owner.Wid == workspace && tab != "All videos" && linking == null) render(true);
        }

        /// <summary>
        /// A first activation on a post row enters link mode and returns. A later activation on a
        /// library row then links that video to the post, and only a successful link (null or empty
        /// error) closes the dialog and reports the video.
        /// </summary>
        public async Task RenderSchedulePickerAsync()
        {
            SchedulerPickerItem item = list.SelectedItem as SchedulerPickerItem;
            // The writing guard keeps a double click from starting a second link while the first
            // is awaited.
            if (writing || item == null || owner.Wid != workspace) return;
            if (linking == null && item.Post != null)
            {
                linking = item.Post;
                search.Clear();
                render(false);
                search.Focus();
                return;
            }
            // Rows without a source video, such as post rows reached while already linking, cannot
            // be chosen.
            if (item.Source == null) return;
            if (linking != null)
            {
                writing = true;
                next.IsEnabled = false;
                list.IsEnabled = false;
                search.IsEnabled = false;
                next.Content = "Linking…";
                string error = null;
                try { error = await link(linking, item.Source); }
                catch (Exception failure) { error = failure.Message; }
                // If the dialog closed or the workspace changed during the await, the controls
                // stay disabled and nothing else runs.
                if (closed || owner.Wid != workspace) return;
                writing = false;
                list.IsEnabled = true; search.IsEnabled = true;
                if (!string.IsNullOrEmpty(error))
                {
                    // On failure the error is shown in the hint and link mode stays active, so the
                    // user can pick another video.
                    next.IsEnabled = true; next.Content = "Link and continue";
                    hint.Text = error;
                    return;
                }
            }
            // The dialog is closed before the selection callback runs.
            dialog.Close();
            selected(item.Source);
        }

        public async Task ReadSchedulerPlatformAsync(string destination, bool force)
        {
            if (read == null || closed || owner.Wid != workspace) return;
            // force bypasses only the attempted check. A read already running for the destination
            // is never duplicated.
            if (running.Contains(destination)
                || !force && attempted.Contains(destination)) return;
            // Both sets are marked before the await, so a concurrent call for the same destination
            // returns at the guard above.
            running.Add(destination); attempted.Add(destination);
            // Clears the previous error and re-renders so the in-progress state is visible.
            errors.Remove(destination); render(true);
            try
            {
                PickerMetricReport r = await read(destination, lifetime.Token);
                // A report is kept only if it matches this workspace and destination, which
                // discards answers from a different request.
                if (!closed && r != null && r.WorkspaceId == workspace && r.Platform == destination)
                {
                    fresh[destination] = r;
                    // A report with an UnavailableReason is still stored, and the reason is also
                    // recorded as that platform's error.
                    if (!string.IsNullOrEmpty(r.UnavailableReason)) errors[destination] = r.UnavailableReason;
                }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception failure) { if (!closed) errors[destination] = failure.Message; }
            finally
            {
                running.Remove(destination);
                // The list is re-rendered only if the finished platform is still selected on a
                // performer tab outside link mode.
                if (!closed && owner.Wid == workspace && linking == null
                    && (string)platform.SelectedItem == destination
                    && (tab == "High performers" || tab == "Poor performers"))
                    render(true);
            }
        }

        public async Task RefreshSelectedPlatformAsync()
        {
            await refresh((string)platform.SelectedItem, true);
        }

        /// <summary>
        /// Renders first, then starts a non-forced read, which does nothing once the platform has
        /// been attempted.
        /// </summary>
        public async void RefreshPerformersAsync()
        {
            render(false);
            if (tab == "High performers" || tab == "Poor performers")
                await refresh((string)platform.SelectedItem, false);
        }

        internal sealed class PickerRowScope
        {
            public SchedulerPickerScope picker;
            public SchedulerPickerItem previous;
            public bool ranking;
            public bool additional;

            /// <summary>
            /// Compares by Key rather than by reference, so a rebuilt item for the same video still
            /// counts as the previous one.
            /// </summary>
            public bool IsPrevious(SchedulerPickerItem i) => i.Key == previous.Key;

            public UIElement BuildRow(SchedulerPickerItem item)
            {
                DockPanel row = new DockPanel { Margin = new Thickness(5, 4, 5, 4) };
                UIElement thumb;
                // Post rows have no source video, so they show a placeholder holding the post's
                // platform chip instead of a thumbnail.
                if (item.Source != null)
                    thumb = picker.owner.Thumbnail(item.Source, 46, false, true, false, false);
                else
                    thumb = new Border
                    {
                        Height = 46,
                        Width = 42,
                        CornerRadius = new CornerRadius(4),
                        Background = AppearancePreferences.Brush("SurfaceAlt"),
                        Child = picker.owner.PlatformChip(item.Post.Platform, null),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                DockPanel.SetDock(thumb, Dock.Left);
                row.Children.Add(thumb);
                // View counts appear only in ranking mode. With additional set, the previous item
                // shows no count even if it has one.
                if (ranking && item.Views.HasValue && (!additional || item != previous))
                {
                    TextBlock views = picker.owner.Text(item.Views.Value.ToString("N0") + " views", 12, picker.owner.Ink, true);
                    views.Margin = new Thickness(12, 0, 3, 0);
                    views.VerticalAlignment = VerticalAlignment.Center;
                    DockPanel.SetDock(views, Dock.Right);
                    row.Children.Add(views);
                }
                StackPanel details = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                TextBlock title = picker.owner.Text(item.Source == null ? PickerPostTitle(item.Post) : picker.owner.DisplayTitle(item.Source), 14, picker.owner.Ink, true);
                title.TextWrapping = TextWrapping.NoWrap;
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                title.ToolTip = title.Text;
                details.Children.Add(title);
                if (item.Post != null)
                {
                    // PublishedUtc is preferred and CreatedUtc is the fallback. With neither, the
                    // line shows just the platform and the "Original file needed" note.
                    DateTime? when = item.Post.PublishedUtc ?? item.Post.CreatedUtc;
                    // The timestamp is converted to the workspace's configured time zone before it
                    // is formatted as month abbreviation, day and year.
                    details.Children.Add(picker.owner.Text(item.Post.Platform
                        + (when.HasValue
                            ? " · " + TimeZoneInfo.ConvertTimeFromUtc(when.Value.ToUniversalTime(),
                                TimeZoneInfo.FindSystemTimeZoneById(picker.owner.state.SettingsFor(picker.workspace).TimeZoneId)).ToString("MMM d, yyyy")
                            : "")
                        + " · Original file needed", 12, picker.owner.Muted, false));
                }
                else if (additional && item == previous)
                {
                    details.Children.Add(picker.owner.Text("Selected from library", 12, picker.owner.Muted, false));
                }
                else
                {
                    details.Children.Add(picker.owner.SourceLabel(item.Source));
                }
                row.Children.Add(details);
                return row;
            }
        }

        internal sealed class PickerFilterScope
        {
            public SchedulerPickerScope picker;
            public string query;

            /// <summary>
            /// Post-only items and items needing review never match. An empty query matches every
            /// other item, otherwise a case-insensitive substring of the title or the source
            /// filename is required.
            /// </summary>
            public bool Matches(SchedulerPickerItem i) =>
                i.Source != null && !i.Source.NeedsReview
                && (query.Length == 0
                    || picker.owner.DisplayTitle(i.Source).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    || picker.owner.SourceFilename(i.Source).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    sealed class PickerTabChoice
    {
        public SchedulerPickerScope picker;
        public string choice;

        public void Select()
        {
            // The tab is set before activate runs so that it renders the new tab.
            picker.tab = choice;
            picker.activate();
        }
    }

    sealed partial class DetailDestinationScope
    {
        public bool oneTime;
        public List<CheckBox> checks;
        public Dictionary<string, string> holds;
        public Button add;
        public StackPanel preview;
        public Action updateAdd;
        public MainWindow owner;
        public Video video;
        public DateTime local;
        public string[] choices;
        public Action leaveDetails;

        public void UpdateAdd()
        {
            // Only checked boxes that are also enabled count as selected here.
            var selected = checks.Where(c => c.IsEnabled && c.IsChecked == true)
                                 .Select(c => (string)c.Tag).ToList();
            // In demo mode a destination is available when it has no calendar hold; otherwise it
            // must be a connected creator platform.
            int available = selected.Count(p => owner.demo ? !holds.ContainsKey(p)
                                                           : owner.connectedCreatorPlatforms.Contains(p));
            // Parsed as (!demo || oneTime) ? any selection : any available. So outside demo, or in
            // one-time mode, any selection enables Add; in recurring demo mode, a selection where
            // every destination is held keeps it disabled.
            add.IsEnabled = !owner.demo || oneTime ? selected.Count > 0 : available > 0;
            // Example: three selected with two available gives "Schedule available (2)", and three
            // held ones give "Save pending destinations".
            if (oneTime)
                add.Content = available == 0 && selected.Count > 0 ? "Save pending destinations"
                    : available == selected.Count ? "Schedule selected"
                    : "Schedule available (" + available + ")";
            preview.Children.Clear();
            if (selected.Count == 0) return;
            // Warns when a selected, unheld destination already has an accepted release at this
            // local time.
            if (!owner.demo && owner.replaceablePlanTimes != null && selected.Any(p => owner.replaceablePlanTimes[p].Contains(local) && !holds.ContainsKey(p)))
                preview.Children.Add(owner.Text("An accepted release takes this slot. Any other video’s local draft moves to the next free posting time.",
                    12, owner.Ink, false));
            if (selected.Any(holds.ContainsKey))
                preview.Children.Add(owner.Text("Calendar notes · " + string.Join(", ", selected.Where(holds.ContainsKey).Select(p => p + " (" + holds[p] + ")")),
                    12, owner.Ink, true));
            if (video.AiGenerated) preview.Children.Add(owner.Text(
                "AI-generated video", 12, owner.Muted, true));
            foreach (string platform in selected)
            {
                // TikTok and Instagram get true for the caption's second argument, and every other
                // platform gets false.
                string caption = StudioCaption(video, platform == "TikTok" || platform == "Instagram", platform);
                // A hashtag must start the caption or follow whitespace, "(" or "[": in "see #tips
                // and a#b" only "#tips" matches.
                var hashtags = Regex.Matches(caption, @"(?<![^\s(\[])#[\p{L}\p{M}\p{N}_]+")
                    .Cast<Match>().Select(m => m.Value).ToList();
                preview.Children.Add(owner.Text(platform + " hashtags · " + (hashtags.Count == 0 ? "None" : string.Join(" ", hashtags)), 12, owner.Ink, false));
            }
            if (selected.Contains("YouTube"))
            {
                List<string> tags = video.SeoTags ?? new List<string>();
                preview.Children.Add(owner.Text("YouTube keyword tags · " + (tags.Count == 0 ? "None" : string.Join(" · ", tags)),
                    12, owner.Ink, false));
            }
            // Wrapping is applied after every line has been added, so each preview line wraps.
            foreach (TextBlock line in preview.Children.OfType<TextBlock>())
                line.TextWrapping = TextWrapping.Wrap;
        }

        public void OnChecked(object sender, RoutedEventArgs e) => updateAdd();

        public void OnUnchecked(object sender, RoutedEventArgs e) => updateAdd();

        public void ChooseTime()
        {
            // Unlike UpdateAdd, this passes every checked box, including disabled ones.
            owner.ChooseCommandPostingTime(video, local, choices,
                checks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToArray());
        }

        public void PostNow()
        {
            string[] targets = checks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToArray();
            // With nothing checked, a board notice is shown and the details view stays open.
            if (targets.Length == 0)
            {
                owner.BoardNotice("Choose a destination to post now.");
                return;
            }
            // The details view is left before the destination picker opens, in post-now mode.
            leaveDetails?.Invoke();
            owner.ShowDestinationPicker(video, targets, true);
        }
    }
}
}
