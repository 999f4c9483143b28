/*
 * Shows a video preview on a calendar tile while the pointer or keyboard focus is on it, inside a
 * muted, locked-down WebView2 overlay. CalendarPlayer waits for its delay timer, then serves a
 * generated player page for the row's remote id and shows the overlay once the page posts a
 * "playing:" message. CalendarPlaybackItem opens a file stream off the UI thread and serves a
 * local page plus the file itself, with byte-range support. It counts start and stop calls in a
 * generation field so a start that was overtaken drops its result. In both classes the control
 * field is set before any await and cleared before Dispose, so late callbacks can tell they are
 * stale.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia
{
    public partial class MainWindow
    {
        private sealed partial class CalendarPlayer
        {
            public void StopPlayer()
            {
                delay.Stop();
                timeout.Stop();
                CalendarPlaybackStatus(tile, "");
                // The field is cleared before disposing, so a pending DelayElapsed continuation or
                // message handler that compares against player sees the change and returns instead
                // of touching the disposed control.
                WebView2CompositionControl active = player;
                player = null;
                // The Viewbox leaves the tile and drops its child before Dispose runs, so the
                // disposed control is no longer in the visual tree.
                if (surface != null) { tile.Children.Remove(surface); surface.Child = null; surface = null; }
                if (active != null) active.Dispose();
            }

            public void StopAndRestore()
            {
                stop();
                // The Contains check stops the same element being added twice, which WPF rejects
                // because an element can have only one logical parent.
                if (tile.IsLoaded && !actions.Children.Contains(feedback))
                    actions.Children.Add(feedback);
            }

            public void TimeoutElapsed(object sender, EventArgs e)
            {
                // The timeout starts just before WebView2 setup and stops only on a "playing:"
                // message, so reaching this means playback did not begin in time.
                failed();
            }

            public async void DelayElapsed(object sender, EventArgs e)
            {
                // Stopping the delay makes each StartDelay give one attempt; the guard below also
                // drops the tick if a player already exists.
                delay.Stop();
                if (!tile.IsLoaded || player != null) return;
                WebView2CompositionControl active = null;
                try
                {
                    active = new WebView2CompositionControl
                        { Width = 288, Height = 360, Focusable = false, IsHitTestVisible = false };
                    active.CreationProperties = new CoreWebView2CreationProperties
                        { UserDataFolder = System.IO.Path.Combine(Store.DataDirectory, "calendar-player", row.WorkspaceId) };
                    // Assigned before the await so StopPlayer can clear it during setup; the check
                    // after the await relies on this.
                    player = active;
                    surface = new Viewbox { Child = active, Stretch = Stretch.Uniform, Opacity = 0, IsHitTestVisible = false };
                    tile.Children.Add(surface);
                    timeout.Start();
                    await active.EnsureCoreWebView2Async();
                    // A StopPlayer during initialization leaves player null or pointing to a newer
                    // control, so this stale continuation stops here.
                    if (player != active) return;
                    CoreWebView2 core = active.CoreWebView2;
                    core.IsMuted = true;
                    core.Settings.AreDevToolsEnabled = false;
                    core.Settings.AreDefaultContextMenusEnabled = false;
                    core.Settings.AreHostObjectsAllowed = false;
                    core.Settings.AreDefaultScriptDialogsEnabled = false;
                    core.PermissionRequested += (s, pe) => pe.State = CoreWebView2PermissionState.Deny;
                    core.NewWindowRequested += (s, nw) => nw.Handled = true;
                    core.DownloadStarting += (s, d) => d.Cancel = true;
                    // Only the generated player page may load; any other top-level navigation,
                    // including links inside it, is cancelled.
                    core.NavigationStarting += (s, nav) => nav.Cancel = nav.Uri != CalendarPlayerPage;
                    core.ProcessFailed += (s, pf) => { if (player == active) failed(); };
                    // The page URL is answered in process with HTML built from row.RemoteId and
                    // no-store caching, so that document never comes from the network.
                    core.AddWebResourceRequestedFilter(CalendarPlayerPage, CoreWebView2WebResourceContext.Document);
                    core.WebResourceRequested += (s, res) =>
                    {
                        if (res.Request.Uri == CalendarPlayerPage)
                            res.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(
                                Encoding.UTF8.GetBytes(TikTokPlayerPage(row.RemoteId))), 200,
                                "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                    };
                    core.WebMessageReceived += (s, wm) =>
                    {
                        // Drops messages from a replaced control or from any source other than the
                        // player page.
                        if (player != active || wm.Source != CalendarPlayerPage) return;
                        string message = wm.TryGetWebMessageAsString();
                        if (message == "error") { failed(); return; }
                        if (message.StartsWith("playing:", StringComparison.Ordinal))
                        {
                            timeout.Stop();
                            surface.Opacity = 1;
                            // For "playing:12.5:x" the split gives three fields and 12.5 parses as
                            // positive, so the status ends in "· 12.5" exactly as sent.
                            // "playing:12.5" has only two fields, so the overlay shows but no
                            // status is set.
                            string[] fields = message.Split(new[] { ':' });
                            double seconds;
                            if (fields.Length == 3 && double.TryParse(fields[1], NumberStyles.Float,
                                CultureInfo.InvariantCulture, out seconds) && seconds > 0)
                                CalendarPlaybackStatus(tile, "Playing TikTok · " + fields[1]);
                        }
                    };
                    core.Navigate(CalendarPlayerPage);
                }
                catch (Exception)
                {
                    // Setup errors count as failure only while this attempt still owns player;
                    // after a stop they are ignored.
                    if (player == active) failed();
                }
            }

            public void StartDelay()
            {
                // Repeated enter or focus events neither restart a running delay nor stack a
                // second player.
                if (player != null || delay.IsEnabled) return;
                // The feedback element stays hidden during the attempt; StopAndRestore puts it
                // back.
                actions.Children.Remove(feedback);
                delay.Start();
            }

            public void MouseEntered(object sender, MouseEventArgs e)
            {
                start();
            }

            public void MouseLeft(object sender, MouseEventArgs e)
            {
                // Leaving with the mouse stops only if keyboard focus is not inside the tile, and
                // losing focus stops only if the mouse is not over it, so either one keeps the
                // preview alive.
                if (!tile.IsKeyboardFocusWithin) stop();
            }

            public void FocusGained(object sender, KeyboardFocusChangedEventArgs e)
            {
                start();
            }

            public void FocusLost(object sender, KeyboardFocusChangedEventArgs e)
            {
                if (!tile.IsMouseOver) stop();
            }

            public void TileUnloaded(object sender, RoutedEventArgs e)
            {
                // Tearing down on unload keeps a WebView2 from outliving its tile.
                stop();
            }
        }

        /// <summary>
        /// Per-tile state for the local-file preview, filled in by its owner; the delegates and
        /// event handlers here act on the same fields.
        /// </summary>
        private sealed class CalendarPlaybackItem
        {
            public WebView2CompositionControl active;
            public Grid surface;
            public FileStream lease;
            /// <summary>
            /// Raised by each start and stop; a StartPreview continuation whose saved value no
            /// longer matches knows it was overtaken.
            /// </summary>
            public int generation;
            public Action<string> setPlaybackStatus;
            public DispatcherTimer clock;
            /// <summary>
            /// Set by StartPreview and cleared only by StopPreview, so a second start is refused
            /// until a stop, even after the first start has finished.
            /// </summary>
            public bool starting;
            public Action stop;
            public Action failed;
            public MainWindow owner;
            public Border tile;
            public Grid host;
            public Border poster;
            public Video video;
            public PreviewState preview;
            public bool retainedReceipt;

            public void ShowStatus(string value)
            {
                CalendarPlaybackStatus(tile, value);
            }

            public void ClockTick(object sender, EventArgs e)
            {
                // The clock stops itself once hover ends, the tile unloads or fallback is in use.
                // For example, a position of 3.25 s shows as "3.250".
                if (!preview.Hovered || !tile.IsLoaded || preview.UseFallback) { clock.Stop(); return; }
                if (preview.Opened && preview.Media.IsVisible)
                    setPlaybackStatus("Playing locally · " + preview.Media.Position.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture));
            }

            public void ResumeClock(object sender, RoutedEventArgs e)
            {
                // Restarts only while still hovered, so a reload without hover leaves the clock
                // off.
                if (preview.Hovered) clock.Start();
            }

            public void ClockOnMouse(object sender, MouseEventArgs e)
            {
                clock.Start();
            }

            public void ClockOnFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                clock.Start();
            }

            public void StopClock(object sender, RoutedEventArgs e)
            {
                clock.Stop();
            }

            public void StopPreview()
            {
                // The generation moves before any teardown, so a StartPreview waiting on the lease
                // or on WebView2 drops its result.
                generation++;
                starting = false;
                WebView2CompositionControl previous = active;
                active = null;
                if (surface != null) { host.Children.Remove(surface); surface.Children.Clear(); surface = null; }
                if (previous != null) previous.Dispose();
                // The stream is disposed while its monitor is held, then the field is cleared so
                // the request handler no longer serves media.
                if (lease != null) { lock (lease) lease.Dispose(); lease = null; }
                poster.Visibility = Visibility.Visible;
                setPlaybackStatus("");
            }

            public void FailPreview()
            {
                // The stop delegate runs before the message is written, so this message is the
                // last status written here.
                stop();
                owner.PreviewMessage(poster, "Preview unavailable");
                setPlaybackStatus("Preview unavailable");
            }

            public async void StartPreview()
            {
                if (starting || active != null || !tile.IsLoaded || !preview.Hovered) return;
                starting = true;
                // This attempt keeps its own generation; StopPreview or a newer start changes the
                // field and makes every later check fail.
                int owned = ++generation;
                try
                {
                    // The file is opened on a thread-pool thread; the await resumes on the
                    // dispatcher before any UI fields are touched.
                    FileStream opened = await System.Threading.Tasks.Task.Run(() => OpenLease());
                    // If the attempt was overtaken or hover ended, the newly opened stream is
                    // disposed instead of stored, so it cannot leak.
                    if (owned != generation || !tile.IsLoaded || !preview.Hovered) { opened.Dispose(); return; }
                    lease = opened;

                    WebView2CompositionControl player = new WebView2CompositionControl
                        { Name = "CalendarLocalBrowserPlayer", Focusable = false, IsHitTestVisible = false };
                    player.CreationProperties = new CoreWebView2CreationProperties
                        { UserDataFolder = System.IO.Path.Combine(Store.DataDirectory, "calendar-local-player") };
                    active = player;
                    surface = new Grid { Opacity = 0, IsHitTestVisible = false };
                    surface.Children.Add(player);
                    host.Children.Add(surface);
                    await player.EnsureCoreWebView2Async();
                    if (active != player) return;

                    CoreWebView2 core = player.CoreWebView2;
                    // Each preview gets a random host under the reserved .invalid domain, so its
                    // page and media URLs are unique, never resolve in DNS and are served only by
                    // the handler below.
                    string origin = "https://" + Guid.NewGuid().ToString("N") + ".midnight.invalid";
                    string document = origin + "/preview", media = origin + "/media";
                    core.IsMuted = true;
                    core.Settings.AreDevToolsEnabled = false;
                    core.Settings.AreHostObjectsAllowed = false;
                    core.Settings.AreDefaultContextMenusEnabled = false;
                    core.Settings.AreDefaultScriptDialogsEnabled = false;
                    core.Settings.IsStatusBarEnabled = false;
                    core.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
                    core.DownloadStarting += (s, e) => e.Cancel = true;
                    core.NewWindowRequested += (s, e) => e.Handled = true;
                    core.NavigationStarting += (s, e) => e.Cancel = e.Uri != document;
                    // Every frame navigation is cancelled, and only the generated document may
                    // load at top level.
                    core.FrameNavigationStarting += (s, e) => e.Cancel = true;
                    core.ProcessFailed += (s, e) => { if (active == player) failed(); };
                    // "*" with all contexts and source kinds routes every request through the
                    // handler below.
                    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
                        CoreWebView2WebResourceRequestSourceKinds.All);
                    core.WebResourceRequested += (s, e) =>
                    {
                        CoreWebView2Environment environment = core.Environment;
                        // The default is 403, so non-GET requests, other URLs, a missing lease or
                        // a replaced control all get Forbidden.
                        e.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", "Cache-Control: no-store");
                        if (active != player || e.Request.Method != "GET") return;
                        if (e.Request.Uri == document)
                            e.Response = environment.CreateWebResourceResponse(new MemoryStream(
                                Encoding.UTF8.GetBytes(LocalPlayerHtml)), 200, "OK",
                                "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                        else if (e.Request.Uri == media && lease != null)
                        {
                            try
                            {
                                // With no Range header the whole file is sent: first 0, last
                                // size-1. An empty file gives a zero-length 200, and any Range on
                                // it gets 416.
                                long size = lease.Length, first = 0, last = size - 1;
                                bool ranged = e.Request.Headers.Contains("Range");
                                if (ranged)
                                {
                                    Match range = Regex.Match(e.Request.Headers.GetHeader("Range"), @"\Abytes=(\d+)-(\d*)\z");
                                    if (!range.Success || !long.TryParse(range.Groups[1].Value, out first)
                                        || first >= size || (range.Groups[2].Length > 0
                                            && (!long.TryParse(range.Groups[2].Value, out last) || last < first)))
                                    {
                                        e.Response = environment.CreateWebResourceResponse(null, 416,
                                            "Range Not Satisfiable", "Content-Range: bytes */" + size);
                                        return;
                                    }
                                    last = Math.Min(last, size - 1);
                                }
                                var stream = new CalendarVideoRange(lease, first, last - first + 1);
                                string headers = "Content-Type: " + LocalCalendarMime(video.Path)
                                    + "\r\nCache-Control: no-store\r\nAccept-Ranges: bytes\r\nContent-Length: " + stream.Length;
                                if (ranged) headers += "\r\nContent-Range: bytes " + first + "-" + last + "/" + size;
                                e.Response = environment.CreateWebResourceResponse(stream, ranged ? 206 : 200,
                                    ranged ? "Partial Content" : "OK", headers);
                            }
                            catch (IOException)
                            {
                                // A read failure on the lease becomes a 503 instead of an
                                // exception in the WebView2 callback.
                                e.Response = environment.CreateWebResourceResponse(null, 503,
                                    "Media unavailable", "Cache-Control: no-store");
                            }
                        }
                    };
                    core.WebMessageReceived += (s, e) =>
                    {
                        if (active != player || e.Source != document) return;
                        string message = e.TryGetWebMessageAsString();
                        if (message == "error") { failed(); return; }
                        double seconds;
                        // Anything other than a finite positive number is ignored. For example,
                        // "4.2" hides the poster, shows the overlay and sets "Playing locally ·
                        // 4.200", while "0" or text changes nothing.
                        if (!double.TryParse(message, NumberStyles.Float, CultureInfo.InvariantCulture,
                                out seconds) || seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
                            return;
                        poster.Visibility = Visibility.Hidden;
                        surface.Opacity = 1;
                        setPlaybackStatus("Playing locally · " + seconds.ToString("0.000", CultureInfo.InvariantCulture));
                    };
                    core.Navigate(document);
                }
                catch (Exception)
                {
                    // Errors from an overtaken attempt, such as a control disposed by StopPreview,
                    // are swallowed because the generation has moved on.
                    if (owned == generation) failed();
                }
            }

            public void StopOnUnloaded(object sender, RoutedEventArgs e)
            {
                stop();
            }

            public FileStream OpenLease()
            {
                // This runs on a worker thread from StartPreview, so it must not touch WPF
                // objects.
                return OpenCalendarLease(video, retainedReceipt);
            }
        }
    }
}
