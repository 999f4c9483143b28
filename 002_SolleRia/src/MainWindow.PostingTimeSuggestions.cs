/*
 * Builds the suggested posting-time part of the posting panel and holds small helper scopes for
 * the schedule board and the web companion. SuggestionsLoader reads posting-time windows on the
 * thread pool and then, back on the loader's context, adds a heading, a choices list and a message
 * line to the panel. SuggestionScope uses the picked date and the reserved times to group windows
 * by available slot, and it renders them as cards. It applies a chosen slot through the panel's
 * PostingTimeSource and redraws when that source's value changes. PrefillState applies the first
 * suggestion once when the panel becomes visible. ServeWebCompanion accepts clients one at a time
 * until its listener is no longer registered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing; using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SolleRia
{
public partial class MainWindow : Window
{
    /// <summary>
    /// Lifted closure of PostingTimePanel (MainWindow.PostingUi.cs): window is the MainWindow, the other
    /// fields are that method's locals and parameters.
    /// </summary>
    private sealed partial class PostingTimePanelScope
    {
        public MainWindow window;
        public string[] names;
        public StackPanel panel;
        public string workspace;
        public TimeZoneInfo zone;
        public DateTime? initial;
        /// <summary>
        /// Set by the loader on its first run so that a second start of the same scope finishes at
        /// once instead of loading and adding controls twice.
        /// </summary>
        public bool started;
        /// <summary>
        /// Reads the value currently picked in the panel; null means no valid date, and the
        /// suggestion code then shows no slots.
        /// </summary>
        public Func<DateTime?> current;
        public Action<DateTime> apply;
        public bool allowAutomatic;
        /// <summary>
        /// Every applied suggestion goes through this source's Apply, and its Changed event drives
        /// the redraws in OnSourceChanged.
        /// </summary>
        public PostingTimeSource source;
        public bool compactPicker;

        internal sealed partial class SuggestionScope
        {
            public PostingTimePanelScope owner;
            public List<PostingTimeWindow> results;
            public TextBlock message;
            public StackPanel choices;
            /// <summary>
            /// Bound to CollectReservations by the loader and invoked again on each render or
            /// selection, so reservations are recomputed from the current posts each time.
            /// </summary>
            public Func<HashSet<DateTime>> reservations;
            public Func<PostingTimeWindow, DateTime?, bool> select;
            public Action<PostingTimeWindow> use;
            public Action render;
            /// <summary>
            /// The picked value at the last redraw; OnSourceChanged compares against it so that a
            /// Changed event with an unchanged value does not rebuild the cards.
            /// </summary>
            public DateTime? displayed;
            /// <summary>
            /// Runs on the thread pool through Task.Run in the loader, so it reads only the
            /// captured workspace, names and zone.
            /// </summary>
            public List<PostingTimeWindow> ReadWindows() => owner.window.ReadPostingTimeWindows(owner.workspace, owner.names, owner.zone);

            /// <summary>
            /// Returns the UTC instants already taken on this panel's platforms, which
            /// AvailableTime receives as the occupied set.
            /// </summary>
            public System.Collections.Generic.HashSet<System.DateTime> CollectReservations()
            {
                var reserved = new System.Collections.Generic.HashSet<System.DateTime>();
                // Scheduled posts on any of the panel's platforms are converted from their stored
                // local time and zone; posts whose conversion throws are skipped rather than
                // failing the whole set.
                foreach (ScheduledPost post in System.Linq.Enumerable.Where(owner.window.Posts, p => System.Linq.Enumerable.Contains(owner.names, p.Platform)))
                {
                    try
                    {
                        reserved.Add(Engine.ToUtc(post.LocalTime, post.TimeZoneId));
                    }
                    catch (ArgumentException)
                    {
                    }
                    catch (TimeZoneNotFoundException)
                    {
                    }
                    catch (InvalidTimeZoneException)
                    {
                    }
                }
                // Imported schedules count only if they have a UTC time that is not already past.
                foreach (MainWindow.ImportedSchedule imported in System.Linq.Enumerable.Where(owner.window.ImportedSchedules(), r => System.Linq.Enumerable.Contains(owner.names, r.Platform) && r.Utc.HasValue && r.Utc.Value >= System.DateTime.UtcNow))
                {
                    DateTime utc = imported.Utc.Value;
                    // Truncates to the whole minute, since 600000000 ticks are 60 seconds; for
                    // example 10:15:42.7 becomes 10:15:00.
                    reserved.Add(utc.AddTicks(0 - imported.Utc.Value.Ticks % 600000000L));
                }
                return reserved;
            }
            /// <summary>
            /// Applies the slot available in one window on the picked date; shown is the slot the
            /// user clicked, or null when any available slot may be used. Returns false when
            /// nothing was applied.
            /// </summary>
            public bool SelectTime(PostingTimeWindow insight, System.Nullable<System.DateTime> shown)
            {
                // Ignores the call once the window has moved to another workspace or the panel is
                // hidden, so a stale click cannot write into another workspace's panel.
                if (!(owner.window.Wid == owner.workspace && owner.panel.IsVisible))
                {
                    return false;
                }
                System.Nullable<System.DateTime> picked = owner.current.Invoke();
                System.Nullable<System.DateTime> available;
                try
                {
                    // Availability is recomputed here, not taken from the rendered card, because
                    // reservations or the clock may have changed since the cards were drawn.
                    available = ((!picked.HasValue ? default(System.Nullable<System.DateTime>) : PostingTimeInsights.AvailableTime(insight, picked.Value.Date, owner.zone, System.DateTime.UtcNow, reservations.Invoke())));
                }
                catch (Exception error)
                {
                    // Only out-of-memory is rethrown; any other failure becomes the manual-choice
                    // message.
                    if (error is OutOfMemoryException)
                    {
                        throw;
                    }
                    message.Text = "The calendar could not be checked. Choose a time manually.";
                    message.Visibility = Visibility.Visible;
                    return false;
                }
                // Applies only when a slot is available and, if a slot was shown, it is still that
                // same slot; a null shown accepts whatever slot is available.
                if (available.HasValue && !(shown.HasValue && (available.HasValue != shown.HasValue || shown.HasValue && available.GetValueOrDefault() != shown.GetValueOrDefault())))
                {
                    owner.source.Apply(insight, available.Value, owner.apply);
                    message.Visibility = Visibility.Collapsed;
                    return true;
                }
                // Picks the message by case: a shown slot that moved gives "Availability changed",
                // no picked date gives "Choose a valid date first", and otherwise the window has
                // no free slot left.
                message.Text = ((!shown.HasValue) ? (!picked.HasValue ? "Choose a valid date first." : "No available time remains in this window.") : "Availability changed. Choose an available time.");
                message.Visibility = Visibility.Visible;
                return false;
            }
            public void UseSuggestion(PostingTimeWindow insight)
            {
                // Passes a null shown slot, so the first available time in the window is taken
                // without the changed-availability check.
                select.Invoke(insight, default(System.Nullable<System.DateTime>));
            }
            /// <summary>
            /// Rebuilds the cards from scratch; with no picked date the list is left empty.
            /// </summary>
            public void RenderChoices()
            {
                System.Collections.Generic.HashSet<System.DateTime> occupied;
                choices.Children.Clear();
                System.Nullable<System.DateTime> picked = owner.current.Invoke();
                if (!picked.HasValue)
                {
                    return;
                }
                try
                {
                    // Reservations are read once and shared by every window's availability check
                    // in this render.
                    occupied = reservations.Invoke();
                }
                catch (Exception error)
                {
                    if (!(error is OutOfMemoryException))
                    {
                        choices.Children.Add(owner.window.Text("Calendar unavailable. Choose a time manually.", MainWindow.AccountBodySize, owner.window.Muted, false));
                        return;
                    }
                    throw;
                }
                // Groups windows by their available slot on the picked date, drops windows with no
                // slot, and sorts by time; for example, two windows giving 18:30 and one giving
                // null yield a single 6:30 PM group naming two platforms.
                System.Collections.Generic.List<System.Linq.IGrouping<System.Nullable<System.DateTime>, PostingTimeWindow>> source = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(System.Linq.Enumerable.GroupBy(results, (PostingTimeWindow insight) => PostingTimeInsights.AvailableTime(insight, picked.Value.Date, owner.zone, System.DateTime.UtcNow, occupied)), (System.Linq.IGrouping<System.Nullable<System.DateTime>, PostingTimeWindow> g) => g.Key.HasValue), (System.Linq.IGrouping<System.Nullable<System.DateTime>, PostingTimeWindow> g) => g.Key));
                if (source.Count == 0)
                {
                    choices.Children.Add(owner.window.Text("No suggested times available on this date.", MainWindow.AccountBodySize, owner.window.Muted, false));
                }
                else
                {
                    foreach (System.Linq.IGrouping<System.Nullable<System.DateTime>, PostingTimeWindow> group in source)
                    {
                        // The button applies the slot through the group's first window only; the
                        // other windows in the group share the same slot.
                        PostingTimeWindow first = System.Linq.Enumerable.First(group);
                        System.DateTime slot = group.Key.Value;
                        // Uses the invariant culture so the label reads like 9:30 PM regardless of
                        // system settings.
                        string label = slot.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
                        var card = new System.Windows.Controls.StackPanel();
                        var row = new System.Windows.Controls.DockPanel();
                        // The card whose slot equals the picked value is shown as Selected with
                        // its button disabled.
                        bool selected = picked.Value == slot;
                        System.Windows.Controls.Button button = owner.window.BoardSmallButton(selected ? "Selected" : "Use " + label, "Use suggested time " + label, delegate
                        {
                            // When the selection is refused, the list is redrawn so the cards
                            // reflect the current availability.
                            if (!select(first, new System.Nullable<System.DateTime>(slot)))
                            {
                                render();
                            }
                        });
                        button.IsEnabled = !selected;
                        button.VerticalAlignment = VerticalAlignment.Center;
                        System.Windows.Controls.DockPanel.SetDock(button, Dock.Right);
                        row.Children.Add(button);
                        var caption = owner.window.Text(label + " · " + string.Join(" / ", System.Linq.Enumerable.Select(group, (PostingTimeWindow g) => g.Platform)), 14.0, owner.window.Ink, true);
                        caption.VerticalAlignment = VerticalAlignment.Center;
                        row.Children.Add(caption);
                        card.Children.Add(row);
                        foreach (PostingTimeWindow entry in group)
                        {
                            DateTime day = slot.Date;
                            DateTime start = day.AddHours(entry.Hour);
                            // Shows a four-hour span from the window's Hour in the current
                            // culture; an Hour of 18 reads 6 PM–10 PM.
                            string span = start.ToString("h tt") + "–" + start.AddHours(4.0).ToString("h tt") + " · " + owner.window.FriendlyZone();
                            System.Windows.Controls.TextBlock spanText = owner.window.Text(span, MainWindow.AccountBodySize, owner.window.Muted, false);
                            spanText.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
                            card.Children.Add(spanText);
                            // The header tells whether the evidence comes from past posts or from
                            // comment activity, based on FromPosts.
                            System.Windows.Controls.Expander details = new System.Windows.Controls.Expander
                            {
                                Header = (entry.FromPosts ? "Past post performance" : "Recent comment activity"),
                                FontSize = MainWindow.AccountBodySize,
                                Foreground = owner.window.Muted,
                                Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
                            };
                            System.Windows.Controls.TextBlock evidence = owner.window.Text(entry.Evidence, MainWindow.AccountBodySize, owner.window.Muted, false);
                            evidence.Margin = new Thickness(0.0, 5.0, 0.0, 0.0);
                            details.Content = evidence;
                            card.Children.Add(details);
                        }
                        // Compact pickers get tighter padding inside each card.
                        System.Windows.Controls.Border border = owner.window.Card(card, new Thickness?(owner.compactPicker ? new Thickness(8.0, 6.0, 8.0, 6.0) : new Thickness(12.0, 8.0, 12.0, 8.0)));
                        border.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
                        choices.Children.Add(border);
                    }
                }
            }
            /// <summary>
            /// Handler for the source's Changed event; it redraws only when the picked value
            /// differs from the one last displayed, including a change to or from null.
            /// </summary>
            public void OnSourceChanged()
            {
                System.Nullable<System.DateTime> picked = owner.current.Invoke();
                System.Nullable<System.DateTime> shownNow = displayed;
                if (picked.HasValue != shownNow.HasValue || picked.HasValue && picked.GetValueOrDefault() != shownNow.GetValueOrDefault())
                {
                    displayed = picked;
                    render.Invoke();
                }
            }
        }

        /// <summary>
        /// Holds the one-time automatic application of the first suggestion. The loader creates it
        /// only after it finds at least one result, so results[0] is always present.
        /// </summary>
        internal sealed class PrefillState
        {
            public MainWindow.PostingTimePanelScope.SuggestionScope suggestions;
            public MainWindow.PostingTimePanelScope owner;
            public bool attempted;
            public System.Action fill;
            public void TryPrefill()
            {
                // Applies only if nothing was attempted yet, the panel is visible, this workspace
                // is still current and the source allows prefill for the first result and the
                // initial value.
                if (!(attempted || !this.owner.panel.IsVisible || this.owner.window.Wid != this.owner.workspace || !this.owner.source.CanPrefill(this.owner.allowAutomatic, this.suggestions.results[0], this.owner.initial)))
                {
                    // Set before applying so that visibility changes raised during or after the
                    // apply cannot prefill a second time.
                    this.attempted = true;
                    this.suggestions.use.Invoke(this.suggestions.results[0]);
                }
            }

            /// <summary>
            /// Stays subscribed after a successful prefill; the attempted flag makes later calls do
            /// nothing.
            /// </summary>
            public void OnPanelVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
            {
                fill.Invoke();
            }
        }

        /// <summary>
        /// State 0 means it is waiting for the history loader, -1 means it is running and -2 means
        /// it is finished. This is the posting-time suggestions loader that PostingTimePanel's
        /// Loaded handler starts. Start it with state -1, because Step treats 0 as resuming.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct SuggestionsLoader : IAsyncStateMachine
        {
            /// <summary>
            /// Also written by MoveNext to -2 on every exit, whether the run finished or threw.
            /// </summary>
            public int state;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder builder;
            public MainWindow.PostingTimePanelScope owner;
            public System.Windows.Controls.TextBlock heading;
            public Func<System.Collections.Generic.List<PostingTimeWindow>> loader;
            public MainWindow.PostingTimePanelScope.SuggestionScope scope;
            private System.Runtime.CompilerServices.TaskAwaiter<System.Collections.Generic.List<PostingTimeWindow>> awaiter;
            /// <summary>
            /// Keeps the target scope across the await, because the awaiter and this value are the
            /// only things restored when Step resumes in state 0.
            /// </summary>
            private object stashed;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    // True means Step suspended at the await and will be resumed by the builder,
                    // so the result must not be set yet.
                    if (this.Step())
                    {
                        return;
                    }
                }
                catch (Exception exception)
                {
                    this.state = -2;
                    // For an async void builder the exception is raised on the captured context,
                    // so failures Step does not catch surface there.
                    this.builder.SetException(exception);
                    return;
                }
                this.state = -2;
                this.builder.SetResult();
            }

            private bool Step()
            {
                // Any state other than 0 is a fresh start, which creates the SuggestionScope
                // before the load begins.
                if (this.state != 0)
                {
                    this.loader = null;
                    this.scope = new MainWindow.PostingTimePanelScope.SuggestionScope();
                    this.scope.owner = this.owner;
                    // If the scope's loader already started, this run ends without reading or
                    // adding anything.
                    if (this.owner.started)
                    {
                        return false;
                    }
                    this.owner.started = true;
                }
                try
                {
                    TaskAwaiter<System.Collections.Generic.List<PostingTimeWindow>> pending;
                    MainWindow.PostingTimePanelScope.SuggestionScope target;
                    if (this.state != 0)
                    {
                        target = this.scope;
                        if (this.loader == null)
                        {
                            this.loader = this.scope.ReadWindows;
                        }
                        // Reading history blocks, so it runs on the thread pool; when the task is
                        // not yet complete the state is saved and Step returns true.
                        pending = Task.Run(this.loader).GetAwaiter();
                        if (!pending.IsCompleted)
                        {
                            this.stashed = target;
                            this.state = 0;
                            this.awaiter = pending;
                            this.builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                            return true;
                        }
                    }
                    else
                    {
                        // Resume path: restores the scope and awaiter and marks the machine as
                        // running again before reading the result.
                        target = (MainWindow.PostingTimePanelScope.SuggestionScope)this.stashed;
                        this.stashed = null;
                        pending = this.awaiter;
                        this.awaiter = default(TaskAwaiter<System.Collections.Generic.List<PostingTimeWindow>>);
                        this.state = -1;
                    }
                    // GetResult rethrows any exception from ReadWindows, which the catch below
                    // turns into the unavailable message.
                    target.results = pending.GetResult();
                }
                catch (Exception ex)
                {
                    if (ex is OutOfMemoryException)
                    {
                        throw;
                    }
                    // The error note is added only if the panel is still loaded and its workspace
                    // is still current.
                    if (this.owner.panel.IsLoaded && this.owner.workspace == this.owner.window.Wid)
                    {
                        this.owner.panel.Children.Add(this.owner.window.Text("Posting history is unavailable. Choose a time manually.", MainWindow.AccountBodySize, this.owner.window.Muted, false));
                    }
                    return false;
                }
                // After the await, the panel may have been unloaded or the workspace switched; in
                // either case no controls are added.
                if (!this.owner.panel.IsLoaded || this.owner.workspace != this.owner.window.Wid)
                {
                    return false;
                }
                if (this.scope.results.Count == 0)
                {
                    this.owner.panel.Children.Add(this.owner.window.Text("No clear posting window in this account’s history yet.", MainWindow.AccountBodySize, this.owner.window.Muted, false));
                    return false;
                }
                MainWindow board = this.owner.window;
                // The title is singular for exactly one result and plural otherwise.
                string title = ((this.scope.results.Count == 1) ? "Suggested posting time" : "Suggested posting times");
                this.heading = board.Text(title, 13.0, this.owner.window.Ink, true);
                this.heading.Margin = new Thickness(0.0, 4.0, 0.0, 6.0);
                this.owner.panel.Children.Add(this.heading);
                // Created empty and hidden; SelectTime fills and shows it, and it is added to the
                // panel last so it sits below the choices.
                this.scope.message = this.owner.window.Text("", MainWindow.AccountBodySize, this.owner.window.Muted, false);
                this.scope.message.Visibility = Visibility.Collapsed;
                this.scope.reservations = this.scope.CollectReservations;
                this.scope.select = this.scope.SelectTime;
                this.scope.use = this.scope.UseSuggestion;
                this.scope.choices = new System.Windows.Controls.StackPanel();
                this.owner.panel.Children.Add(this.scope.choices);
                this.scope.render = this.scope.RenderChoices;
                // The first render is recorded as displayed so that the first Changed event with
                // the same value does not redraw.
                this.scope.displayed = this.owner.current.Invoke();
                this.scope.render();
                this.owner.source.Changed += this.scope.OnSourceChanged;
                // Automatic prefill is set up only for a single platform whose top window comes
                // from past posts, and only when automatic choice is allowed.
                if (this.owner.names.Length == 1 && this.scope.results[0].FromPosts && this.owner.allowAutomatic)
                {
                    PrefillState prefill = new PrefillState();
                    prefill.suggestions = this.scope;
                    prefill.owner = this.owner;
                    prefill.attempted = false;
                    prefill.fill = prefill.TryPrefill;
                    // Prefill is tried now and again on each visibility change, since TryPrefill
                    // does nothing while the panel is hidden.
                    this.owner.panel.IsVisibleChanged += prefill.OnPanelVisibleChanged;
                    prefill.fill();
                }
                this.owner.panel.Children.Add(this.scope.message);
                return false;
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }
    }

    /// <summary>
    /// Accept loop for one workspace. It runs only while this exact listener is still the one
    /// registered for the workspace; replacing or removing the registration ends the loop after
    /// the current client is handled. Clients are served one at a time, because the next accept
    /// waits until the request finishes.
    /// </summary>
    private async void ServeWebCompanion(TcpListener listener, string workspace, string proof)
    {
        try
        {
            TcpListener registered;
            // Comparing with the registered instance lets a new listener for the same workspace
            // end this loop after its current client.
            while (companionListeners.TryGetValue(workspace, out registered) && listener == registered)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                // CompanionRequest blocks, so it runs on the thread pool. The client is disposed
                // only after the request has run to the end.
                using (client) await Task.Run(() => CompanionRequest(client, workspace, proof));
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException)
        {
        }
    }

    /// <summary>
    /// Shared data for building one workspace's schedule board payload, used by the helper methods
    /// below.
    /// </summary>
    private sealed class ScheduleBoardScope
    {
        public List<Video> videos;
        public TimeZoneInfo zone;
        public Dictionary<string, InboxVideoCoverage> coverage;
        public List<object> entries;
        public HashSet<WorkspaceScheduleItem> aliases;
        /// <summary>
        /// Items present here as keys are left out by IsActiveItem.
        /// </summary>
        public Dictionary<WorkspaceScheduleItem, string> earlier;
        public string workspace;
        public bool IsWorkspace(Workspace w)
        {
            return w.Id == this.workspace;
        }
        public bool IsWorkspaceVideo(Video v)
        {
            return v.WorkspaceId == this.workspace && !v.RemovedFromLibrary;
        }
        public object ToWebVideo(Video v)
        {
            InboxVideoCoverage inboxVideoCoverage;
            // A video with no coverage entry gets the default value from TryGetValue, which is
            // then passed to SourceBadges.
            this.coverage.TryGetValue(v.Id, out inboxVideoCoverage);
            string title;
            if (!string.IsNullOrWhiteSpace(v.Title))
            {
                title = v.Title;
            }
            else
            {
                // Falls back to the file name without its extension when the title is empty or
                // whitespace.
                title = Path.GetFileNameWithoutExtension(v.Name);
            }
            // The hash is lowercased when present and stays null when missing.
            return new { id = v.Id, title, thumb = MainWindow.WebThumb(v), hash = v.Hash == null ? null : v.Hash.ToLowerInvariant(), version = MainWindow.WebVideoVersion(v), caption = MainWindow.StudioCaption(v, false, null), aiGenerated = v.AiGenerated, badges = MainWindow.SourceBadges(inboxVideoCoverage).Select(b => new { platform = b.Platform, status = b.Status }).ToArray() };
        }
        public bool IsActiveItem(WorkspaceScheduleItem r)
        {
            // Active means it has a scheduled UTC time, is neither an alias nor listed in earlier,
            // and its status is not Deleted or Cancelled.
            return r.ScheduledUtc.HasValue && !this.aliases.Contains(r) && !this.earlier.ContainsKey(r) && r.Status != "Deleted" && r.Status != "Cancelled";
        }
        public void AddEntry(DateTime utc, string title, string group, string p, string status)
        {
            // Converts to the board's zone before formatting; for example, 14:05 UTC in a UTC+2
            // zone is stored as date of that day and time 16:05.
            DateTime dateTime = TimeZoneInfo.ConvertTimeFromUtc(utc, this.zone);
            // Links the entry to a library video when group is display-video: or plan: followed by
            // the video id, or source-sha256: followed by its hash, the hash compared without
            // case.
            Video video = System.Linq.Enumerable.FirstOrDefault<Video>(this.videos, (Video v) => group == "display-video:" + v.Id || group == "plan:" + v.Id || (!string.IsNullOrEmpty(v.Hash) && string.Equals(group, "source-sha256:" + v.Hash, StringComparison.OrdinalIgnoreCase)));
            string videoId = video == null ? null : video.Id;
            string date = dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string time = dateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
            // A null title becomes Video, and longer titles are cut to the first 500 characters.
            string label = new string((title ?? "Video").Take(500).ToArray<char>());
            this.entries.Add(new { videoId, date, time, title = label, group, platform = p, status });
        }
        public bool IsPendingPost(ScheduledPost p)
        {
            // Pending means in this workspace and not Cancelled, Deleted or Published.
            return p.WorkspaceId == this.workspace && p.Status != "Cancelled" && p.Status != "Deleted" && p.Status != "Published";
        }
    }

    private sealed class NativeGroupScope
    {
        public MainWindow.ScheduleBoardScope board;
        public WorkspaceScheduleItem item;
        public string LookupGroup(string id)
        {
            // Looks up the native media group using this item's platform, account and observation
            // key together with the board's workspace.
            return NativeMediaGroups.Lookup(this.board.workspace, this.item.Platform, this.item.AccountId, id, this.item.ObservationKey);
        }
    }

    private sealed class TitleMatchScope
    {
        public MainWindow.ScheduleBoardScope board;
        public string label;
        public bool MatchesTitle(Video v)
        {
            // Only videos that do not need review and have both a hash and a title are candidates;
            // the label must start with the normalized title.
            return !v.NeedsReview && !string.IsNullOrEmpty(v.Hash) && !string.IsNullOrWhiteSpace(v.Title) && OverviewBadgeReport.StartsWithTitle(this.label, OverviewBadgeReport.Normalize(v.Title));
        }
    }

    private sealed class PostVideoScope
    {
        public MainWindow.ScheduleBoardScope board;
        public ScheduledPost p;
        public bool IsPostVideo(Video x)
        {
            // Matches the video whose id equals the post's VideoId.
            return x.Id == this.p.VideoId;
        }
    }

    /// <summary>
    /// A reviewed posting request from the web companion (JSON, see WebPostResult). expires and
    /// target are Unix milliseconds; id is the request id, video the library video id, and
    /// version the WebVideoVersion the page reviewed.
    /// </summary>
    internal sealed class WebIntent
    {
        public string workspace, id, mode, version, platform, account, video, privacy;
        public bool reviewed, music;
        public bool? kids;
        public long expires, target;
    }

    /// <summary>
    /// A connected publishing account offered to the web companion: platform, account id and
    /// display label.
    /// </summary>
    internal sealed class WebDestination
    {
        public string platform, id, label;
    }

}
}
