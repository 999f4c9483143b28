using System;
using System.Net.Http;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Media = System.Windows.Media;

namespace SolleRia {
public partial class MainWindow : Window {
    List<MasterEntry> PreviewRows(string workspace, IEnumerable<ImportedSchedule> records) {
        var rows = records.Select(r => new MasterEntry {
            DisplayCopyFileName = r.DisplayCopyFileName, StudioOriginalFileName = r.StudioOriginalFileName,
            StudioCoverUrl = r.StudioCoverUrl, PlannerCoverUrl = r.PlannerCoverUrl, WorkspaceId = workspace,
            Platform = r.Platform, AccountId = r.AccountId, RemoteId = r.Id, Permalink = r.Url,
            ObservationKey = r.ObservationKey,
            Title = r.Title, Status = r.Status,
            Group = (string.IsNullOrWhiteSpace(r.AccountId) ? null :
                CalendarRemoteIdentity.SourceGroup(r.Platform, r.Id, r.Url,
                    id => NativeMediaGroups.Lookup(workspace, r.Platform, r.AccountId, id, r.ObservationKey)))
                    ?? r.ReceiptGroup, Provenance = r.Provenance,
            DateText = r.DateText, StudioClock = r.StudioClock, Utc = r.Utc, YouTube = r.YouTube, Verified = r.Verified,
            Partial = r.Partial, ObservedUtc = r.ObservedUtc
        }).ToList();
        ApplyCalendarYouTubeLinks(rows);
        return rows;
    }
    /// <summary>
    /// Walks up from the tile and tags the tile, any preview slot, and the nearest Button, stopping
    /// at that Button so outer containers keep their own status.
    /// </summary>
    static void CalendarPlaybackStatus(FrameworkElement tile, string value) {
        // WPF exposes a tooltip on a disabled child but does not reliably
        // surface that child as an Automation item. Put the access copy and an
        // observable state on the visual lease and its tile/player ancestors.
        for (DependencyObject current = tile; current != null; current = VisualTreeHelper.GetParent(current)) {
            if (current == tile || current is CalendarPreviewSlot || current is Button) {
                AutomationProperties.SetItemStatus(current, value);
            }
            if (current is Button) break;
        }
    }
    /// <summary>
    /// The poster slot starts at 64 by 90 with a dash placeholder, and the source area stays
    /// collapsed until a source is added.
    /// </summary>
    Border CalendarTilePreview(List<MasterEntry> rows, double height, Video displayFallback = null) {
        var posterSlot = new CalendarPreviewSlot { Width = 64, Height = 90, ClipToBounds = true,
            Child = Text("—", 14, Muted, false) };
        var sourceArea = new WrapPanel { Visibility = Visibility.Collapsed };
        var clip = new StackPanel();
        clip.Children.Add(posterSlot);
        clip.Children.Add(sourceArea);
        AttachCalendarPreview(posterSlot, sourceArea, rows, null, displayFallback);
        // The lease uses the poster cell's exact aspect ratio. Uniform keeps
        // that true image dimension; Fill would stretch this responsive shell.
        return new Border { Height = height, Child = new Viewbox
            { Stretch = Stretch.Uniform, Child = clip }, ToolTip = "Video preview" };
    }
    /// <summary>
    /// rows must hold at least one entry, because rows[0] names the slot. The remaining work waits
    /// for the source area's Loaded event.
    /// </summary>
    void AttachCalendarPreview(Border posterSlot, WrapPanel sourceArea, List<MasterEntry> rows, Action close, Video displayFallback = null) {
        AutomationProperties.SetName(posterSlot, "Calendar video · " + rows[0].Title);
        sourceArea.Loaded += (sender, args) => {
            // Only verified, non-failed rows with an absolute http or https permalink can offer a
            // platform preview.
            var candidates = rows.Where(r => r.Verified && r.Status != "Failed" && !string.IsNullOrWhiteSpace(r.Permalink) &&
                Uri.TryCreate(r.Permalink, UriKind.Absolute, out var uri) &&
                ("https".Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase) || "http".Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase))).ToList();
            // With no candidates, a tile without a valid SHA fallback keeps its dash placeholder.
            if (candidates.Count == 0) {
                Video owned = displayFallback;
                if (owned != null && owned.Hash != null && BatchPublishingPlanner.Sha(owned.Hash)) {
                    // An import with no verified platform URL offers only local
                    // playback. Do not start a network load just to discover that.
                    sourceArea.Children.Add(CreateLocalCalendarPlayer(posterSlot, owned, false));
                    posterSlot.ToolTip = "Local preview";
                    AutomationProperties.SetName(posterSlot, "Video preview");
                    AutomationProperties.SetName(sourceArea, "Preview source choices");
                    var localSources = VisibleCalendarPreviewSource(sourceArea);
                    if (localSources != null) AutomationProperties.SetName(localSources, "Video sources");
                }
                return;
            }
            // A SHA alone is not enough: the caption must still equal the imported receipt proof.
            var fallback = displayFallback != null && displayFallback.Hash != null && BatchPublishingPlanner.Sha(displayFallback.Hash) ? displayFallback : null;
            foreach (var row in candidates) {
                // Only rows with Id 0 look up a library file, by caption hash ignoring case and
                // skipping items that need review.
                if (row.LocalVideo == null) {
                    var source = state.Videos.FirstOrDefault(v => v.WorkspaceId == row.WorkspaceId && !v.RemovedFromLibrary && !v.NeedsReview && v.Hash != null &&
                        ("source-sha256:" + v.Hash).Equals(row.Group, StringComparison.OrdinalIgnoreCase));
                    // Calendar rows are account/platform observations. Share one
                    // physical-file lease among those observations, but keep the
                    // per-item receipt and never reassign another target's media.
                    if (source != null) row.LocalVideo = source;
                }
            }
            if (candidates.Any(row => row.LocalVideo == null) && fallback != null) {
                // TikTok isolates the same generated .mov in more than one guild.
                // This private-beta calendar only offers the receipt's exact local
                // copy as a labelled fallback, avoiding an apparently loading tile.
                foreach (var row in candidates.Where(row => row.LocalVideo == null)) row.LocalVideo = fallback;
            }
            posterSlot.Cursor = Cursors.Wait;
            posterSlot.ToolTip = "Loading remote poster…";
            // CDN strings pass through MM's webp/jpeg converter before
            // BitmapSource. As a read-only mirror it may deliberately fall back
            // to the poster URL already returned by TikTok.
            var localTikTok = candidates.FirstOrDefault(row =>
                row.Platform.Equals("TikTok", StringComparison.OrdinalIgnoreCase) && row.LocalVideo != null);
            // A local TikTok copy plays in place, and buttons are offered only for the other
            // platforms.
            if (localTikTok != null) {
                // Prefer the exact sent/tested file to the remote cover. Local
                // .mov files still need a decoded frame, but <video> cannot.
                bool showed = false;
                sourceArea.Children.Add(CreateLocalCalendarPlayer(posterSlot, localTikTok.LocalVideo, false));
                foreach (var row in candidates.Where(row => !row.Platform.Equals("TikTok", StringComparison.OrdinalIgnoreCase))) {
                    var button = new Button {
                        Content = "▶ " + row.Platform,
                        Margin = new Thickness(0, 0, 8, 8)
                    };
                    AutomationProperties.SetName(button, "Open " + row.Platform + " video preview");
                    button.Click += (s, a) => {
                        // A loaded TikTok page owns the commanded Preview label.
                        // Do not cover it with an unavailable item from a sibling.
                        if (showed && activePreview != null && activePreview.Opened) return;
                        showed = true;
                        Media.ImageSource source = null;
                        if (Uri.TryCreate(row.StudioCoverUrl ?? row.PlannerCoverUrl, UriKind.Absolute, out Uri uri)) {
                            try {
                                var decoded = new BitmapImage();
                                decoded.BeginInit();
                                decoded.UriSource = uri;
                                decoded.CacheOption = BitmapCacheOption.OnDemand;
                                decoded.EndInit();
                                source = decoded;
                            } catch {
                                source = null;
                            }
                        }
                        posterSlot.Child = new Image { Source = source, Stretch = Stretch.UniformToFill };
                        posterSlot.Cursor = Cursors.Hand;
                        posterSlot.ToolTip = row.Platform + " source" + (source == null ? " unavailable" : "");
                        // The local TikTok player only plays on hover, so a click on the poster
                        // opens the permalink. Failures to launch it are swallowed.
                        posterSlot.MouseLeftButtonUp += (click, clickArgs) => { try { Process.Start(row.Permalink); } catch { } };
                    };
                    sourceArea.Children.Add(button);
                }
            } else {
                bool showed = false;
                foreach (var row in candidates) {
                    var button = new Button {
                        Content = "▶ " + row.Platform,
                        Margin = new Thickness(0, 0, 8, 8)
                    };
                    AutomationProperties.SetName(button, "Open " + row.Platform + " video preview");
                    button.Click += (s, a) => {
                        // A loaded TikTok page owns the commanded Preview label.
                        // Do not cover it with an unavailable item from a sibling.
                        if (showed && activePreview != null && activePreview.Opened) return;
                        showed = true;
                        if (row.LocalVideo != null) {
                            sourceArea.Children.Add(CreateLocalCalendarPlayer(posterSlot, row.LocalVideo, true));
                        }
                        if (Uri.TryCreate(row.StudioCoverUrl ?? row.PlannerCoverUrl, UriKind.Absolute, out Uri uri)) {
                            try {
                                var decoded = new BitmapImage();
                                decoded.BeginInit();
                                decoded.UriSource = uri;
                                decoded.CacheOption = BitmapCacheOption.OnDemand;
                                decoded.EndInit();
                                posterSlot.Child = new Image { Source = decoded, Stretch = Stretch.UniformToFill };
                                posterSlot.Cursor = Cursors.Hand;
                                posterSlot.ToolTip = "Open " + row.Platform + " preview";
                                posterSlot.MouseLeftButtonUp += (click, clickArgs) => { try { Process.Start(row.Permalink); } catch { } };
                            } catch {
                                posterSlot.Child = new CalendarMini(row.Platform + ": open post");
                            }
                        } else if (row.LocalVideo == null || !row.LocalVideo.Path.ToLowerInvariant().EndsWith(".mov")) {
                            posterSlot.Child = new CalendarMini(row.Platform + ": open post");
                        }
                    };
                    sourceArea.Children.Add(button);
                }
                // The first candidate with a local copy starts playing without waiting for a
                // click.
                var firstLocal = candidates.FirstOrDefault(r => r.LocalVideo != null);
                if (firstLocal != null) sourceArea.Children.Add(CreateLocalCalendarPlayer(posterSlot, firstLocal.LocalVideo, true));
            }
        };
    }
    /// <summary>
    /// postId is inserted into the script and the iframe URL unescaped, so it must contain only the
    /// characters of a post id.
    /// </summary>
    static string TikTokPlayerPage(string postId) =>
        "<!doctype html><meta name='viewport' content='width=device-width'><style>\n" +
        "html,body,iframe{background:#101925;border:0;margin:0;width:100%;height:100%;overflow:hidden;display:block}</style>\n" +
        "<iframe title='TikTok preview' allow='autoplay' referrerpolicy='origin'></iframe><script>\n" +
        "const frame=document.querySelector('iframe'), origin='https://www.tiktok.com';\n" +
        "function command(type){frame.contentWindow.postMessage({'x-tiktok-player':true,type:type},origin)}\n" +
        "addEventListener('message',e=>{\n" +
        "  if(e.origin!==origin||e.source!==frame.contentWindow||!e.data||!e.data['x-tiktok-player'])return;\n" +
        "  if(e.data.type==='onPlayerReady'){command('mute');command('play')}\n" +
        "  if(e.data.type==='onCurrentTime' && Number(e.data.value.currentTime)>0)\n" +
        "    chrome.webview.postMessage('playing:'+Number(e.data.value.currentTime)+':'+Number(e.data.value.duration));\n" +
        "  if(e.data.type==='onPlayerError')chrome.webview.postMessage('error');\n" +
        "});\n" +
        "frame.src='https://www.tiktok.com/player/v1/" + postId + "?force_muted=1&autoplay=1&loop=1&controls=0&description=0&music_info=0';\n" +
        "</script>";
    // The hosted cover is already in the tile; hovering may replace only that
    // cover's local media slot. Leaving, unloading, or popup challenge disposes
    // the whole WebView so no iframe/popup continues after the user moves away.
    FrameworkElement CreateTikTokHoverPlayer(MasterEntry row, BitmapSource cover, Panel actions, Border localPoster = null) {
        var tile = new Grid { Width = 72, Height = 90, Background = Brushes.Transparent,
            Focusable = true, ClipToBounds = true };
        AutomationProperties.SetName(tile, "TikTok video preview");
        AutomationProperties.SetHelpText(tile, "Hover or focus to play.");
        if (cover != null) {
            var coverImage = new Image { Source = cover, Stretch = Stretch.Uniform };
            AutomationProperties.SetName(coverImage, "TikTok post cover");
            tile.Children.Add(coverImage);
        } else if (localPoster != null) {
            tile.Children.Add(localPoster);
        } else {
            tile.Children.Add(Text("▶", 18, Muted, false));
        }
        var feedback = Text("TikTok preview unavailable. Use View post or link the source video.", AccountBodySize, Muted, false);

        // A 180 ms delay keeps a pointer passing over the tile from creating a surface.
        var delay = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        // A surface that never reports playback within 25 s is treated as failed.
        var timeout = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
        // The WebView surface itself is built and disposed by the calendar player scope.
        var scope = new CalendarPlayer { tile = tile, feedback = feedback, delay = delay, timeout = timeout, row = row, actions = actions };
        Action start = null;
        Action stop = scope.StopPlayer;
        Action failed = () => {
            stop?.Invoke();
            // Clearing player lets a later hover or focus try again. The feedback text stays in
            // the tile.
            tile.Children.Clear();
            feedback.Text = "TikTok preview unavailable. Use View post or add its video's local file.";
            tile.Children.Add(feedback);
        };
        // The timer is stopped first so that failed() runs once per timeout.
        timeout.Tick += (s, e) => { timeout.Stop(); failed(); };
        delay.Tick += (s, e) => start();
        start = () => {
            // Guards against a second start while a surface already exists; the scope stops the
            // delay, attaches the surface and starts the timeout.
            if (scope.player != null) { delay.Stop(); return; }
            scope.DelayElapsed(delay, EventArgs.Empty);
        };
        scope.start = start; scope.stop = stop; scope.failed = failed;
        tile.MouseEnter += (s, e) => { if (scope.player == null) delay.Start(); };
        tile.MouseLeave += (s, e) => delay.Stop();
        tile.GotKeyboardFocus += (s, e) => { if (scope.player == null) delay.Start(); };
        tile.LostKeyboardFocus += (s, e) => delay.Stop();
        // Virtualized lists and account changes detach the visual without
        // disposing WPF.
        tile.Unloaded += (s, e) => { delay.Stop(); timeout.Stop(); stop?.Invoke(); };
        return tile;
    }
    /// <summary>
    /// The match ignores case, and .m4v is served as mp4. A path without a known extension becomes
    /// octet-stream.
    /// </summary>
    static string LocalCalendarMime(string path) {
        switch (Path.GetExtension(path).ToLowerInvariant()) {
            case ".mov": return "video/quicktime";
            case ".webm": return "video/webm";
            case ".m4v":
            case ".mp4": return "video/mp4";
            default: return "application/octet-stream";
        }
    }
    // Calendar videos are a momentary local lease, not a snapshot. The settled
    // file is opened with an inclusive read lease and integrity is verified
    // before preview/first-frame work. A missing, edited, or newly Studio-
    // controlled asset is refused with its source intact. A playable TikTok
    // result uses WPF MediaElement. Loop and Controls never become TikTok's
    // official command-owned request before a platform decoder proves the
    // media can play; a decode/connectivity failure leaves MM's exact
    // preview as the labelled fallback.
    static FileStream OpenCalendarLease(Video video, bool retainedReceipt = false) {
        // Import/Recover ownership never starts or refreshes a tile. This
        // receipt reference is a bounded play-only exception, without making
        // the file select, scan, rank, export, upload, or repair-eligible.
        if (video.NeedsReview || (video.RemovedFromLibrary && !retainedReceipt) || !BatchPublishingPlanner.Sha(video.Hash))
            throw new InvalidOperationException("Source needs review");
        // FileShare.Read lets other readers open the file but refuses writers while the lease is
        // held, so the bytes cannot be edited between verification and playback.
        var lease = File.Open(video.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The caller owns the stream only when it is returned. If verification throws, the stream
        // is disposed here and the exception is rethrown with its original stack.
        try {
            Engine.VerifySource(video);
            return lease;
        } catch {
            lease.Dispose();
            throw;
        }
    }
    void AttachLocalCalendarPlayer(Border tile, Grid host, Border poster, Video video,
        PreviewState preview, bool retainedReceipt) {
        // The playback scope holds the lease, the WebView surface and the generation that
        // retires a start still in flight.
        var item = new CalendarPlaybackItem { owner = this, tile = tile, host = host, poster = poster,
            video = video, preview = preview, retainedReceipt = retainedReceipt };
        item.setPlaybackStatus = item.ShowStatus;
        // Polling every 400 ms is enough to notice a stalled or ended preview.
        item.clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        item.clock.Tick += item.ClockTick;
        // stop() may run more than once, from Unloaded, the clock or a failed start; each step
        // checks or resets its own field.
        item.stop = item.StopPreview;
        // failed() restores the poster with an explanatory status after stopping.
        item.failed = item.FailPreview;
        preview.Media.MediaOpened += (s, e) => item.setPlaybackStatus("Preview is playing (muted).");
        tile.MouseEnter += item.ClockOnMouse;
        tile.GotKeyboardFocus += item.ClockOnFocus;
        tile.Loaded += item.ResumeClock;
        tile.Unloaded += item.StopClock;
        tile.Unloaded += item.StopOnUnloaded;
        preview.StopFallback = item.stop;
        preview.StartFallback = item.StartPreview;
    }
    internal void EnableBackgroundTray() {
        // Does nothing in demo mode or when the tray icon already exists, so calling it again
        // creates nothing.
        if (demo || backgroundIcon != null) return;
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open SolleRia", null, (_, __) => RestoreFromTray());
        menu.Items.Add("Quit SolleRia", null, (_, __) => {
            // The confirmation defaults to No, so dismissing it keeps MM running.
            if (MessageBox.Show(
                "Quitting pauses posts scheduled through MM until you reopen it. Quit now?",
                "Quit SolleRia", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // The flag lets OnClosing proceed. It is reset afterwards so that, if the close is
            // cancelled elsewhere, the X button still hides the window.
            exitFromTray = true;
            Close();
            exitFromTray = false;
        });
        System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(
            Assembly.GetExecutingAssembly().Location);
        backgroundIcon = new System.Windows.Forms.NotifyIcon {
            Icon = icon, ContextMenuStrip = menu,
            Text = "SolleRia", Visible = true
        };
        backgroundIcon.MouseClick += (_, e) => {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) RestoreFromTray();
        };
        // This is a per-session named event. Another process sets it to reveal this window, and
        // AutoReset wakes one wait per set.
        EventWaitHandle revealSignal = new EventWaitHandle(
            false, EventResetMode.AutoReset, "Local\\SolleRia.PrivateBeta.ShowWindow");
        // The wait repeats until unregistered. Its callback runs on a pool thread, so the restore
        // is marshalled to the dispatcher.
        RegisteredWaitHandle revealListener = ThreadPool.RegisterWaitForSingleObject(revealSignal, (_, __) => {
            if (!Dispatcher.HasShutdownStarted)
                Dispatcher.BeginInvoke(new Action(RestoreFromTray));
        }, null, Timeout.Infinite, false);
        // Windows restart/logoff is not the discoverable Quit action. Record
        // the exit explicitly without prompting a SessionEnding modal.
        SessionEndingCancelEventHandler sessionEnding = (_, __) => exitFromTray = true;
        Application.Current.SessionEnding += sessionEnding;
        // The wait is unregistered before its handle is disposed. The icon is hidden before
        // disposal so it leaves the tray.
        Closed += (_, __) => {
            Application.Current.SessionEnding -= sessionEnding;
            revealListener.Unregister(null);
            revealSignal.Dispose();
            backgroundIcon.Visible = false;
            backgroundIcon.Dispose();
            backgroundIcon = null;
            menu.Dispose();
            if (icon != null) icon.Dispose();
        };
    }
    void RestoreFromTray() {
        // Restoring applies only while tray mode is on.
        if (backgroundIcon == null) return;
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
    protected override void OnClosing(CancelEventArgs e) {
        // The window hides instead of closing unless Quit, session end, the update flag or
        // shutdown requires a real close.
        if (backgroundIcon != null && !exitFromTray && !updateClosingSaved &&
            !Dispatcher.HasShutdownStarted) {
            // The window X hides MM instead of cancelling scheduled posts.
            e.Cancel = true;
            Hide();
            // The balloon is shown at most once per window.
            if (!explainedTray) {
                explainedTray = true;
                backgroundIcon.ShowBalloonTip(4500, "MM is running in the background",
                    "Keep this PC awake for scheduled posts. Click the MM tray icon to reopen your workspace.",
                    System.Windows.Forms.ToolTipIcon.Info);
            }
            return;
        }
        base.OnClosing(e);
    }
    internal void LandStartupMark(Image source) {
        // System motion and high-contrast settings opt out of this motion.
        // The persistent mark remains otherwise.
        if (!SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast) return;
        // Both images must be loaded for their positions to be measured.
        if (sidebarMark == null || !source.IsLoaded || !sidebarMark.IsLoaded) return;
        AdornerLayer layer = AdornerLayer.GetAdornerLayer(shell);
        // PointFromScreen and PointToScreen need the visuals connected to a presentation source.
        if (layer == null || PresentationSource.FromVisual(shell) == null) return;
        // Screen coordinates let the source sit outside the shell's visual tree, where
        // TranslatePoint would not apply.
        Rect start = new Rect(shell.PointFromScreen(source.PointToScreen(new Point())),
            shell.PointFromScreen(source.PointToScreen(new Point(source.ActualWidth, source.ActualHeight))));
        Rect target = new Rect(sidebarMark.TranslatePoint(new Point(), shell), sidebarMark.RenderSize);
        if (start.IsEmpty || target.Width <= 0 || target.Height <= 0) return;
        Image mark = sidebarMark;
        MarkFlight flight = new MarkFlight(shell, mark.Source, start, target) { IsHitTestVisible = false };
        layer.Add(flight);
        // The real mark stays hidden while the overlay flies and returns when the 380 ms ease-out
        // completes.
        mark.Opacity = 0;
        DoubleAnimation animate = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(380)) {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        animate.Completed += (_, __) => {
            // The real WPF color mark is exact before the overlay leaves.
            mark.Opacity = 1;
            layer.Remove(flight);
        };
        flight.BeginAnimation(MarkFlight.ProgressProperty, animate);
    }
    AppState CommandPlanningSnapshot() {
        AppState snapshot = VisualStateSnapshot();
        VisualScheduleDraft draft;
        if (boardDrafts.TryGetValue(Wid, out draft) && draft.HasChanges) {
            // Draft rows already pushed remotely or verified are skipped, as are rows matching a
            // post by id, platform and local time.
            snapshot.Posts.AddRange(draft.Rows.Where(r => String.IsNullOrEmpty(r.RemoteId) &&
                !r.Verified && !snapshot.Posts.Any(p => p.Id == r.Id &&
                    p.Platform == r.Platform && p.LocalTime == r.LocalTime)));
        }
        // Move time arbitration only; the drag never claims or repairs a post.
        if (snapshot.PendingCalendarMoves == null) snapshot.PendingCalendarMoves = new List<BoardMoveRequest>();
        // Only moves for the current workspace are added.
        snapshot.PendingCalendarMoves.AddRange(boardMoves.Where(m => m.Workspace == Wid));
        return snapshot;
    }
    /// <summary>
    /// The list is created on first use and stored in state, so later reads share it.
    /// </summary>
    List<CommandReleaseDestination> CommandDeliveries => state.CommandReleaseDestinations ??
        (state.CommandReleaseDestinations = new List<CommandReleaseDestination>());
    /// <summary>
    /// Keys are compared with ordinal ==, so hash and platform case matter wherever ReleaseKey is
    /// matched. The sameMedia filter compares hashes ignoring case.
    /// </summary>
    static string ReleaseKey(string hash, string platform) => hash + "|" + platform;

    /// <summary>
    /// Checks counts consecutive identical results, capped at 6. Any change in status or detail
    /// resets it to 0.
    /// </summary>
    static void SetReleaseResult(CommandReleaseDestination row, string status, string detail) {
        bool stable = row.Status == status && row.Detail == detail;
        row.Checks = stable ? Math.Min(6, row.Checks + 1) : 0;
        row.Status = status;
        row.Detail = detail;
        row.UpdatedUtc = DateTime.UtcNow;
        // The backoff is 2 << Checks minutes, capped at 60. Checks 0 gives 2, 1 gives 4, 2 gives
        // 8, 3 gives 16, 4 gives 32, and 5 or 6 both give 60.
        row.NextCheckUtc = row.UpdatedUtc.AddMinutes(Math.Min(60, 2 << row.Checks));
        // A release scheduled in MM for a later time is next checked just
        // after its target time.
        if (status == "Scheduled in MM" && row.TargetUtcTicks > row.UpdatedUtc.Ticks)
            row.NextCheckUtc = new DateTime(row.TargetUtcTicks, DateTimeKind.Utc).AddMinutes(1);
    }

    async void StartCommandPostSync(string[] targets) {
        try {
            workspacePicker.IsEnabled = false;
            AppState scanSnapshot = CommandPlanningSnapshot();
            string workspace = Wid;
            List<CommandPlannedRelease> releases = await Task.Run(() => ScanPlatformConformance(scanSnapshot, workspace, targets));
            foreach (CommandPlannedRelease release in releases) {
                Video one = scanSnapshot.Videos.FirstOrDefault(v => v.Id == release.Source.Id &&
                    string.Equals(v.Hash, release.Source.Hash, StringComparison.OrdinalIgnoreCase));
                // Only releases whose video no longer matches a library entry by id and hash, and
                // that still miss platforms, are sent. They are sent one at a time.
                if (one != null || release.MissingPlatforms.Count == 0) continue;
                await RunCommandReleases(release.Source, null, release.MissingPlatforms.ToArray(), false);
            }
            // Leaked native guesses are outside MM's valid cohort. Never record
            // that completed receipt as a first delivery or need review.
            if (releases.Count == 0) {
                SetProgress(null, "No completed platform needs posting. If this slot was missed or Studio copied a similar file, ask Frame for that receipt.");
                ShowCommandReleaseRecovery(string.Join(",", targets));
            }
        } catch (Exception ex) {
            // An exception with an empty message falls back to a generic line.
            SetProgress(null, ex.Message.Length > 0 ? ex.Message : "Could not scan this platform.");
        } finally {
            // The workspace picker is disabled for the whole scan and re-enabled even on failure.
            workspacePicker.IsEnabled = true;
        }
    }
    static void RecordCommandDelivery(CommandReleaseDestination row, string message) {
        // The message is split only at the first " · ". "Published · 10:00" gives code Published
        // and detail "10:00". A null message gives an empty code, which becomes "Check delivery".
        string[] separated = (message ?? "").Split(new[] { " · " }, 2, StringSplitOptions.None);
        string code = separated[0];
        // "Needs attention" is stored as Held. Any code other than the three accepted statuses
        // becomes "Check delivery".
        if (code == "Needs attention") code = "Held";
        else if (code != "Scheduled" && code != "Published" && code != "Scheduled in MM") code = "Check delivery";
        SetReleaseResult(row, code, separated.Length > 1 ? separated[1] : message);
    }
    /// <summary>
    /// Shows only unfinished rows of the current workspace whose platform falls within the given
    /// scope.
    /// </summary>
    void ShowCommandReleaseRecovery(string scope) => ShowCommandReleaseRecovery(CommandDeliveries.Where(row =>
        row.WorkspaceId == Wid && !row.Finished && IncludesSchedulePlatform(scope, row.Platform)));
}
}
