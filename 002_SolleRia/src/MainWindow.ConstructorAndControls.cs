using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Ink;
using System.Windows.Shapes;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Automation;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        public MainWindow(bool smoke, AppState preparedState = null, bool startup = false)
        {
            reconciledTitleReads = new HashSet<string>();
            titleReconciliationTasks = new Dictionary<string, Task<int>>();
            Navy = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#101F35");
            Lime = Hex("#CBF755"); Ink = Hex("#142137"); Muted = Hex("#66758C"); Paper = Hex("#FAFBFC"); page = "Overview";
            inboxCoverageGate = new SemaphoreSlim(1, 1);
            masterCreator = "All creators"; masterPlatform = "All platforms";
            masterScope = "Platform schedules";
            demoMasterViews = new List<WorkspaceScheduleView>();
            calendarPlatform = "All";
            calendarPlatformChoices = new Dictionary<string, string>();
            demoNativeSchedules = new List<NativeScheduleBatch>();
            demoMediaGroups = new Dictionary<string, string>();
            nativeReadErrors = new Dictionary<string, string>();
            calendarViewChoices = new Dictionary<string, bool>();
            remoteFocusDone = new HashSet<string>();
            accountsBrowser = true;
            browserPageCounts = new Dictionary<string, int>();
            frameCache = new Dictionary<string, Task<BitmapSource>>();
            frameRetryAfter = new Dictionary<string, DateTime>();
            lastFrameSourceSize = "";
            libraryViews = new Dictionary<string, LibraryViewState>();
            demoRemoteVideos = new List<RemoteVideo>();
            sourceLinkGate = new SemaphoreSlim(2, 2);
            youtubeThumbs = new Dictionary<string, Task<BitmapSource>>();
            youtubeThumbOrder = new Queue<string>();
            frameOrder = new Queue<string>();
            frameGate = new SemaphoreSlim(1, 1);
            recentNotices = new Dictionary<string, List<string>>();
            pageScrollPositions = new Dictionary<string, double>();
            frameConsumers = new Dictionary<string, HashSet<Border>>();
            commandPlatform = "All platforms";
            commandScheduleResults = new Dictionary<string, string>();
            commandHistoryLimit = 3;
            selectedSettingsTab = "Posting rules";
            instagramRecovered = new HashSet<string>();
            instagramDispatch = new AppJobDispatcher();
            instagramJobNotices = new Dictionary<string, string>();
            instagramReceiptNext = new System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>();
            tiktokRecovered = new HashSet<string>();
            tiktokRecoveryGate = new object();
            tiktokDispatch = new AppJobDispatcher();
            tiktokRunnerNotices = new Dictionary<string, string>();
            pendingMetaRead = new PendingMetaScheduleRead();
            studioReturnChecks = new List<StudioReturnCheck>();
            studioBadgeWatches = new Dictionary<string, Dictionary<string, StudioBadgeWatch>>();
            libraryBadgeDisplays = new Dictionary<string, Dictionary<string, InboxVideoCoverage>>();
            runningButtonActions = new Dictionary<Button, string>();
            progressWindows = new List<Window>();
            evidenceRefreshAttempts = new Dictionary<string, DateTime>(); evidenceRefreshErrors = new Dictionary<string, string>();
            commandDrafts = new Dictionary<string, string>();
            batchProblemDetails = new Dictionary<string, string>();
            connectedCreatorPlatforms = new List<string>(); displayConnectedPlatforms = new List<string>();
            sourceReviewTasks = new Dictionary<string, Task<VideoReviewMetadata>>();
            sourceReviewFailures = new HashSet<string>();
            automaticMetadataServiceBlocks = new HashSet<string>();
            supporterDays = 7;
            supporterPlatform = "All";
            supporterStatus = "All";
            supporterDemo = SupporterConversation.Demo();
            supporterCreatorProfiles = new Dictionary<string, Tuple<string, string>>();
            supporterViewCache = new Dictionary<string, SupporterInbox>();
            supporterViewLoads = new Dictionary<string, int>();
            supporterViewLoaded = new HashSet<string>();
            supporterNotice = "";
            supporterOffsets = new Dictionary<string, double>();
            supporterColumnOffsets = new Dictionary<string, double>();
            supporterColumnReadings = new Dictionary<string, Tuple<string, double>>();
            studioPeriods = new Dictionary<string, StudioPeriodReport>();
            loadingStudioPeriods = new HashSet<string>();
            lastStudioPeriods = new Dictionary<string, DateTime>();
            dashboardPlatform = "All"; dashboardWorkspace = ""; dashboardDays = 28;
            dashboardPlatformButtons = new Dictionary<string, Button>();
            dashboardPreviousPoints = new Dictionary<string, List<Point>>();
            dashboardPreviousBars = new Dictionary<string, double>();
            dashboardPreviousHeat = new Dictionary<string, MediaColor>();
            boardDrafts = new Dictionary<string, VisualScheduleDraft>();
            boardReservations = new List<VisualBoardCard>();
            calendarRefreshes = new Dictionary<string, CalendarRefreshState>();
            studioEnvironments = new Dictionary<string, Task<CoreWebView2Environment>>();
            plannerChecks = new Dictionary<string, DateTime>();
            completedLibraryWeeks = new Dictionary<string, DateTime>();
            plannerMessages = new Dictionary<string, string>();
            instagramPlannerMessages = new Dictionary<string, string>();
            plannerRanges = new Dictionary<string, string>();
            plannerReading = new HashSet<string>();
            activeStudioReads = new HashSet<string>();
            studioReadAt = new Dictionary<string, DateTime>();
            studioReadStatus = new Dictionary<string, string>();
            studioFileChecks = new Dictionary<string, DateTime>();
            activeUploads = new List<UploadActivity>(); lastIssue = new Dictionary<string, Dictionary<string, string>>();
            linkChecks = new Dictionary<string, DateTime>();
            instagramAttention = new Dictionary<string, List<InstagramLocalJob>>();
            dismissedUploadIssues = new HashSet<string>();
            overlayPhotos = new Dictionary<string, string>();
            companionListeners = new Dictionary<string, TcpListener>();
            Title = "M&M — SolleRia";
            // Preserve legacy geometry, but never let title controls or their
            // selected heights cover the first row of a normal desktop workspace.
            Width = 1600; Height = 1000; MinWidth = 640; MinHeight = 420;
            // The first fit uses a default work area because no window handle exists yet. The
            // SourceInitialized fit repeats it once the window knows its own monitor. A startup
            // window is parked offscreen and fitted by the splash, so it is not moved here.
            UiNotice.FitInitialDialog(this, UiNotice.DialogWorkArea(null));
            SourceInitialized += (_, __) => { if (!startupPreparing) UiNotice.FitInitialDialog(this, UiNotice.DialogWorkArea(this)); };
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Paper;
            FontFamily = BrandFont("Inter");
            FontSize = 14;
            NativeBrand.Apply(this);
            // Preserve native minimize, maximize, double-click zoom, drag to
            // the top edge for snapping, and keyboard access. Do not replace
            // operating-system behavior with an application-owned window model.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            // CaptionHeight 32 matches the 32-pixel title row and caption buttons in WindowFrame.
            // Changing one without the others lets drag areas overlap content or buttons.
            WindowChrome.SetWindowChrome(this, new WindowChrome {
                CaptionHeight = 32, ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });
            demo = smoke;
            startupPreparing = startup;
            startupCoverageComplete = true;
            // Demo mode ignores preparedState. Otherwise a non-null preparedState wins over
            // loading the store.
            state = smoke ? Demo() : preparedState ?? Store.Load();
            // Demo state is never recorded as the startup location and gets no developer settings.
            if (!demo)
            {
                // StateRoot is still the portable default visible in Advanced.
                // Resolve it through the startup pointer so an offline or
                // temporary default never becomes the authoritative workspace.
                Store.RecordStartupLocation(state);
                Integrations.ApplyDeveloperSettings(state);
            }
            var now = LocalNow();
            // Demo mode starts one day ahead before snapping, the same way Demo() places its
            // posts. On a Sunday the demo week therefore becomes the coming Monday's week, where
            // the demo posts are.
            week = now.Date.AddDays(smoke ? 1 : 0);
            // Snaps to the Monday on or before the date, since ((int)DayOfWeek + 6) % 7 counts
            // days back from Monday. Sunday (0) gives 6 and Wednesday (3) gives 2.
            week = week.AddDays(-(((int)week.DayOfWeek + 6) % 7));
            if (!Videos.Any())
                // First launch should go straight to practical work. The
                // library template explains what to add; the workspace no
                // longer hides behind a separate welcome screen.
                page = "Overview";
            BuildShell();
            SizeChanged += (_, e) =>
            {
                // Re-renders only when the 1380 compact-calendar flag actually flips, and only on
                // the Calendar page. Ordinary resizing does not rebuild the page on every size
                // step.
                var next = ActualWidth < 1380;
                if (next != compactCalendar)
                {
                    compactCalendar = next;
                    if (page == "Calendar") Render();
                }
                // Overview uses its own 1320 threshold and re-renders whenever its compact flag
                // disagrees with the current width.
                if (page == "Overview" && overviewCompact != (ActualWidth < 1320)) Render();
            };
            Loaded += (_, __) =>
            {
                if (!demo)
                {
                    ListenForDesktopChat();
                }
                InitializeInstagramRunner();
                InitializeTikTokRunner();
                // While startup is still preparing, the first render is skipped and only a planner
                // refresh starts.
                if (!startupPreparing) Render(); else StartPlannerRefresh(false);
                // Runs at ApplicationIdle so link collection waits until the first layout is done.
                // ToArray snapshots the list, so workspaces added meanwhile cannot break the loop.
                if (!demo) Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    // Short circuits when every known contribution is
                    // already present; otherwise it gathers only the newly
                    // seen or changed workspace rather than every workspace.
                    foreach (var w in state.Workspaces.ToArray()) CollectPublishedLinks(w.Id);
                }));
            };
            Closed += (_, __) =>
            {
                // The helper can exit before every Windows pipe handle has a
                // chance to report completion. Suppress that expected fault
                // before disposing, then stop managing the handle.
                closingChatPipe = true;
                chatPipe?.Dispose();
                pendingMetaRead.Dispose();
            };
            // The first scan waits for the first tick; a running studio read is found by its
            // workspace key.
            DateTime lastScan = DateTime.MinValue;
            Func<StudioReadTarget> activeStudioReadTarget = () => demo ? null : activeStudioReads.Where(k => k.StartsWith(Wid + "|", StringComparison.Ordinal)).Select(k => new StudioReadTarget { Workspace = Wid, View = page }).FirstOrDefault();
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // The timer does not wait for this async handler. If one pass takes longer than 30
            // seconds, the next tick can start while it is still running. The empty catch keeps
            // any failure from reaching the dispatcher.
            timer.Tick += async (_, __) =>
            {
                try
                {
                    // An active studio read takes the whole tick. Ready posts, link checks and
                    // scans are skipped until no read target remains.
                    var read = activeStudioReadTarget();
                    if (read != null)
                    {
                        await PollStudioReadAsync(read.Workspace, read.View);
                        return;
                    }
                    await RunAppJobsAsync();
                    if (!demo) await CheckConfiguredLinksOnceAsync();
                    // lastScan is stamped before scanning, so a failing scan still waits the full
                    // 240 seconds, about every eighth tick.
                    if (!demo && (DateTime.Now - lastScan).TotalSeconds >= 240) { lastScan = DateTime.Now; await ScanNewVideosAsync(false); }
                }
                catch { }
            };
            // With startupPreparing the timer is created but left stopped here.
            if (!startupPreparing) timer.Start();
            Closing += (s, e) =>
            {
                // Closing while an upload is running is more likely to be an
                // accidental click than an intent to kill publishing. Ask once
                // while both the app and publisher are alive.
                if (activeUploads.Any(x => !x.Delivered))
                {
                    e.Cancel = true;
                    Notify("Uploads are running. Finish them or cancel them in the upload panel before closing.");
                    return;
                }
                // Demo, startup preparation, an aborting startup, or a save already made for an
                // update all skip the close save entirely.
                if (!demo && !startupPreparing && !startupAborting && !updateClosingSaved
                    && !TryCloseSave(() => Store.Save(state), error => {
                        // Record shutdown in this later process instead of
                        // leaving latest.json falsely cleanly closed. The
                        // background runners can continue while this window
                        // remains so its retained edits are not lost.
                        timer.Stop();
                        // Returning true (Yes) lets the close continue without saving. No returns
                        // false, and the close is cancelled below.
                        Notify("Saving is paused. Restart is required before making further changes; this window’s unsaved edits remain here.");
                        return UiNotice.Show(this, "M&M could not save this window’s changes. " + error + "\n\nThe newer saved workspace will not be overwritten. Your unsaved edits remain in this window. Choose No to keep the window open for review. Choose Yes only to close without saving these edits, then reopen M&M to load the latest saved workspace.\n\nClose without saving?", "Workspace changed — restart required", MessageBoxButton.YesNo, MessageBoxImage.Warning, "Close without saving") == MessageBoxResult.Yes;
                    }))
                {
                    e.Cancel = true;
                    return;
                }
                // Only reached once the close is going ahead. ToList snapshots the uploads before
                // each one is cancelled.
                foreach (var upload in activeUploads.ToList()) upload.Stop.Cancel();
                timer.Stop();
                CancelUpdateForClose();
                accountCancellation?.Cancel();
                browserWorker?.Dispose();
                CloseActivePreview();
            };
        }

        /// <summary>
        /// Builds a demo workspace dated from tomorrow's Monday-based week. Only the first ten
        /// names get posts.
        /// </summary>
        private AppState Demo()
        {
            // Non-persisted fictional scaffold that demonstrates content
            // states and platform publishing truthfully.
            var s = new AppState { ActiveWorkspaceId = "demo" };
            s.Workspaces.Add(new Workspace { Id = "demo", Name = "Demo workspace" });
            s.Settings.TimeZoneId = TimeZoneInfo.Local.Id;
            var names = new[] { "Night out", "Court time", "City escape", "Skyline vibes", "Kitchen remix", "Live session", "Morning miles", "Dinner spot", "Style switch", "Coastal drive", "Rooftop dance", "Weekend getaway", "Coffee run" };
            var platforms = new[] { "YouTube", "Instagram", "Facebook", "TikTok" };
            var start = DateTime.Today.AddDays(1); start = start.AddDays(-(((int)start.DayOfWeek + 6) % 7));
            // One entry per scheduled name, pairing names by day: Monday, Tuesday, Wednesday,
            // Friday, Saturday. No day uses offset 3. Index i must stay below 10.
            var offsets = new[] { 0, 0, 1, 1, 2, 2, 4, 4, 5, 5 };
            for (int i = 0; i < names.Length; i++)
            {
                var v = new Video { Id = "d" + i, WorkspaceId = "demo", Name = names[i], Path = "", Caption = "Demonstration content only.", AiGenerated = false };
                s.Videos.Add(v);
                // YouTube only applies while i < 8, so names 8 and 9 get three platforms. Names 10
                // to 12 have no posts.
                if (i < 10) foreach (var pl in platforms.Where(x => x != "YouTube" || i < 8))
                        s.Posts.Add(new ScheduledPost { Id = Guid.NewGuid().ToString(), WorkspaceId = "demo", VideoId = v.Id, Platform = pl, LocalTime = start.AddDays(offsets[i]).ToString("yyyy-MM-dd") + (i % 2 == 0 ? " 07:00" : " 19:00"), TimeZoneId = s.Settings.TimeZoneId, Status = "Prepared", Error = "Demo only", Verified = false });
            }
            return s;
        }

        private DateTime LocalNow()
        {
            // Any failure, including an unknown or missing zone id, falls back to the machine's
            // local clock instead of throwing.
            try { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId)); } catch { return DateTime.Now; }
        }

        // Edit the saved local wall time in its saved time zone rather than
        // forcing the scheduler's account display zone onto that field.
        private DateTime DisplayLocal(ScheduledPost post)
        {
            // Converts the post's saved zone into the settings zone. If that fails, the stored
            // text is read as-is. Unparsable text yields DateTime.MinValue, which callers must
            // treat as no time.
            try { return TimeZoneInfo.ConvertTimeFromUtc(Engine.ToUtc(post.LocalTime, post.TimeZoneId), TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId)); }
            catch { return DateTime.TryParseExact(post.LocalTime, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : DateTime.MinValue; }
        }
        // If the portable store changed after this process's last save, do not
        // replace that newer file on close. Keep the window and its edits so the
        // user can reload or restart deliberately instead of losing a question.
        static bool TryCloseSave(Action persist, Func<string, bool> confirmDiscard)
        {
            // Any exception from persist goes to confirmDiscard with its message. Its answer
            // decides whether the close continues.
            try { persist(); return true; }
            catch (Exception ex) { return confirmDiscard(ex.Message); }
        }
        // Do not overwrite the portable database during demonstrations.
        private void Save() { if (!demo) Store.Save(state); }
        /// <summary>
        /// Outside demo mode every log line also writes the whole store.
        /// </summary>
        private void Log(string text) { Store.Log(state, text); Save(); }

        private TextBlock Text(string value, double size = 14, Brush color = null, bool bold = false) =>
            new TextBlock { Text = value, FontFamily = BrandFont(size >= 24 ? "Manrope" : "Inter"), FontSize = Math.Max(AccountBodySize, size), Foreground = color ?? Ink, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Builds a new style on each call. The template binds background, border, alignment and
        /// padding back to the button, so each button's own values show through.
        /// </summary>
        private Style RoundedButton(VerticalAlignment verticalAlignment = VerticalAlignment.Center)
        {
            var style = new Style(typeof(Button));
            var template = new ControlTemplate(typeof(Button));
            var decoration = new FrameworkElementFactory(typeof(Border));
            decoration.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            decoration.SetBinding(Border.BackgroundProperty,
                new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            decoration.SetBinding(Border.BorderBrushProperty,
                new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            decoration.SetBinding(Border.BorderThicknessProperty,
                new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            var label = new FrameworkElementFactory(typeof(ContentPresenter));
            label.SetBinding(FrameworkElement.HorizontalAlignmentProperty,
                new Binding("HorizontalContentAlignment") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            label.SetValue(FrameworkElement.VerticalAlignmentProperty, verticalAlignment);
            label.SetBinding(FrameworkElement.MarginProperty,
                new Binding("Padding") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            decoration.AppendChild(label);
            template.VisualTree = decoration;
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85)); style.Triggers.Add(hover);
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            // Added after the hover trigger. When a disabled button is hovered, the later trigger
            // wins and opacity stays 0.65.
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.65)); style.Triggers.Add(disabled);
            return style;
        }
        /// <summary>
        /// Runs action on the window's thread and awaits it there; the actions push their slow work
        /// off the UI thread. The button reads "Working…" until then.
        /// </summary>
        private Button ProcessingButton(string label, Func<Task> action, bool primary = false, bool allowWhileBusy = false)
        {
            Button button = null;
            // Close over both strings before any event can run. On narrow
            // windows a control may be materialized more than once, and reading
            // a restored field can yield the next pass' label or action despite
            // the control's own Click handler being the correct one.
            var buttonLabel = label;
            var operation = action;
            // Per-button flag. A second click while running shows a popup instead of starting the
            // action again.
            bool running = false;
            Action click = async () =>
            {
                if (running)
                {
                    UiNotice.PushPopup(this, "Peeps!", "Still working on that. M&M will let you know right away when it finishes.");
                    return;
                }
                running = true;
                button.IsEnabled = false; button.Content = buttonLabel + "  Working…";
                Exception error = null;
                // Exceptions are captured and shown once the action ends.
                try { await operation(); }
                catch (Exception ex) { error = ex; }
                // A dialog's button is not rebuilt by a render, so it is restored here.
                running = false;
                button.IsEnabled = true; button.Content = buttonLabel;
                if (error != null)
                {
                    CaptureReportContext("Background task", null, error.Message);
                    Notify(error.Message);
                }
                // Any other page or week re-renders plainly. On the current Library week,
                // its view state is carried across the render.
                if (page != "Library" || week.Date != CurrentLibraryWeek()) Render();
                else
                {
                    var keep = RememberLibraryView();
                    Render();
                    RestoreLibraryView(keep);
                }
            };
            button = Button(buttonLabel, click, primary, allowWhileBusy);
            return button;
        }

        /// <summary>
        /// Symbol buttons get an action name; every other label is used as both content and name.
        /// </summary>
        private Button Button(string label, Action click, bool primary = false, bool allowWhileBusy = false)
        {
            var b = new Button { Content = label, Style = RoundedButton(), Padding = new Thickness(10, 6, 10, 6), MinHeight = 30, FontSize = 12, Margin = new Thickness(0, 0, 8, 0), Background = primary ? Lime : AppearancePreferences.Brush("Surface"), Foreground = primary ? AppearancePreferences.Brush("AccentText") : Ink, FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal, BorderBrush = primary ? Lime : Hex("#E3E7EE"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
            if (label == "‹" || label == "›")
            {
                string stepLabel = label == "‹" ? "Previous period" : "Next period";
                // ToolTip and au:AccessibleName normally describe their
                // target while the button content is static. The period
                // buttons have symbol content, so their name must come from
                // the action itself rather than "›".
                b.ToolTip = stepLabel;
                AutomationProperties.SetName(b, stepLabel);
            }
            // allowWhileBusy skips Guard completely: neither the busy check nor the exception
            // catch applies.
            b.Click += (_, __) => { if (allowWhileBusy) click(); else Guard(click); };
            return b;
        }

        /// <summary>
        /// While busy, the action is refused with a notice. Failures are both logged for the report
        /// and shown in a dialog.
        /// </summary>
        private void Guard(Action action)
        {
            if (busy) { Notify("Please wait for the current operation to finish."); return; }
            try { action(); }
            catch (Exception ex)
            {
                CaptureReportContext("Workspace action", null, ex.Message); Notify(ex.Message);
                UiNotice.Show(this, ex.Message, "M&M", MessageBoxButton.OK, MessageBoxImage.Warning, null);
            }
        }

        private Border Card(UIElement child, Thickness? pad = null) =>
            new Border { Background = AppearancePreferences.Brush("Surface"), BorderBrush = Hex("#E1E6EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = pad ?? new Thickness(20), Margin = new Thickness(0, 0, 0, 15), Child = child };

        private StackPanel Stack(params UIElement[] items)
        {
            var p = new StackPanel();
            foreach (var item in items) p.Children.Add(item);
            return p;
        }

        /// <summary>
        /// body must be a Grid with at least one column, since its first column drives the rail
        /// width below.
        /// </summary>
        private UIElement WindowFrame(UIElement body)
        {
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            root.RowDefinitions.Add(new RowDefinition());
            var top = new Grid();
            // 208 is only the starting width. The binding at the end replaces it with the body's
            // first column width.
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(208) });
            top.ColumnDefinitions.Add(new ColumnDefinition());
            // The product mark belongs visually to the navigation rail. Keep
            // the title-bar offset actual-theme aware and let High Contrast
            // supply its own system colors at that bright/dark boundary.
            top.Children.Add(new Border
            {
                Background = SystemParameters.HighContrast ? Navy : SidebarTitleContours
            });
            var titleBar = new Grid
            {
                Background = SystemParameters.HighContrast
                    ? Paper
                    : AppearancePreferences.Mode == "Dark"
                        ? DarkTitleContours
                        : LightTitleContours
            };
            Grid.SetColumn(titleBar, 1);
            top.Children.Add(titleBar);
            var title = Text("SolleRia", AccountBodySize, Muted);
            title.Margin = new Thickness(24, 0, 0, 0); title.VerticalAlignment = VerticalAlignment.Center;
            var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            titleBar.Children.Add(controls);
            Action<string, string, Action> command = (label, geometry, action) =>
            {
                // Show a visible caption glyph while keeping the button's
                // accessible command distinct from the vector path so focus and
                // screen-reader setup describes the action rather than the art.
                var glyph = new System.Windows.Shapes.Path { Data = Geometry.Parse(geometry), Stroke = Ink, StrokeThickness = 1.2, Width = 14, Height = 14, Stretch = Stretch.Uniform };
                var button = new Button { Content = glyph, Width = 44, Height = 32, Padding = new Thickness(14, 8, 14, 8), Background = Paper, BorderThickness = new Thickness(0), Style = RoundedButton(), ToolTip = label, Focusable = true };
                AutomationProperties.SetName(button, label);
                // Without this, clicks inside the 32-pixel caption area would start a window drag
                // instead of pressing the button.
                WindowChrome.SetIsHitTestVisibleInChrome(button, true);
                button.Click += (_, __) => action(); controls.Children.Add(button);
            };
            command("Minimize", "M 2,8 L 12,8", () => WindowState = WindowState.Minimized);
            // The Restore or Maximize label is chosen once, when the frame is built. The click
            // toggles the state but does not relabel the button.
            command(WindowState == WindowState.Maximized ? "Restore" : "Maximize", "M 2,2 L 12,2 L 12,12 L 2,12 Z", () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
            command("Close", "M 3,3 L 11,11 M 11,3 L 3,11", Close);
            root.Children.Add(top);
            // Keep the top rail and workspace navigation column aligned in the
            // one window frame used by every normal workspace page.
            top.ColumnDefinitions[0].SetBinding(ColumnDefinition.WidthProperty, new Binding("Width") { Source = ((Grid)body).ColumnDefinitions[0] });
            Grid.SetRow(body, 1); root.Children.Add(body);
            return root;
        }
    }
}
