/*
 * Hosts a studio web page in a WebView2 control inside a window, polls the page to decide whether
 * the workspace's platform account is signed in, and records that confirmation. OnLoaded prepares
 * the browser, wires the history, popup, navigation and timer handlers, then starts the monitor
 * and navigates to url. OnNavigationStarting resets per-page state, and every async step compares
 * a saved navigation id with the current one so that results from an earlier page are dropped. The
 * session fields are shared by these handlers on the dispatcher thread, and checking keeps timer
 * ticks from overlapping. The remaining MainWindow helpers confirm a TikTok Studio owner by
 * re-reading the page until one appears, and test whether a studio read is still running or still
 * current.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The page run of ShowEmbeddedStudio (MainWindow.EmbeddedStudio.cs), which builds the window; the
        /// fields are that method's parameters and locals.
        /// </summary>
        private sealed partial class StudioWindowSession
        {
            public MainWindow mainWindow;
            public string workspace, platform, url, creator;
            public bool signInOnly, closed, signedIn, checking, popupMessage;
            public Window window;
            public Microsoft.Web.WebView2.Wpf.WebView2 view;
            public System.Windows.Controls.Button back, useChannel;
            public System.Windows.Controls.TextBlock status;
            public System.Windows.Controls.ProgressBar loading;
            public System.Windows.Threading.DispatcherTimer monitor;
            /// <summary>
            /// expectedOwner, when set, is the only owner value accepted. offeredOwner is the one
            /// named in the "Use … for …" prompt. approvedOwner lets a matching owner pass when
            /// expectedOwner is null. OnNavigationStarting clears offeredOwner and approvedOwner on
            /// each accepted navigation.
            /// </summary>
            public string expectedOwner, offeredOwner, approvedOwner;
            /// <summary>
            /// Id of the latest accepted navigation. Async work saves it before awaiting and
            /// discards its result if it has changed.
            /// </summary>
            public ulong navigation;
            /// <summary>
            /// Counts popups opened in signInOnly mode. While it is above zero, the timer skips its
            /// checks and recheck does not reload.
            /// </summary>
            public int activeSignInPopups;

            /// <summary>
            /// Each closed check after an await stops setup if the window was closed during the
            /// wait. Any exception in setup hides the view and the progress bar and shows a message
            /// instead.
            /// </summary>
            public async void OnLoaded(object sender, RoutedEventArgs e)
            {
                try
                {
                    var environment = await mainWindow.StudioEnvironmentAsync(workspace, platform);
                    if (closed) return;
                    await view.EnsureCoreWebView2Async(environment);
                    if (closed) return;
                    var core = view.CoreWebView2;
                    core.HistoryChanged += (s, a) =>
                    {
                        if (!closed) back.IsEnabled = core.CanGoBack;
                    };
                    // With host objects and web messages turned off, the page has no channel to
                    // the host. Scripts run here only through ExecuteScriptAsync.
                    core.Settings.AreHostObjectsAllowed = false;
                    core.Settings.IsWebMessageEnabled = false;
                    core.NewWindowRequested += async (s, a) =>
                    {
                        // Setting Handled stops WebView2 from opening its own window;
                        // OpenStudioPopup receives the args instead. popupMessage keeps
                        // NavigationCompleted from overwriting the popup's status text.
                        a.Handled = true;
                        popupMessage = true;
                        // tracked belongs to this one popup. release clears it before
                        // decrementing, so a second call to release, for example from the catch
                        // below, leaves the counter unchanged.
                        var tracked = signInOnly;
                        if (tracked) activeSignInPopups++;
                        Action release = () =>
                        {
                            if (tracked)
                            {
                                tracked = false;
                                activeSignInPopups--;
                            }
                        };
                        // recheck reloads url only while the window is open, the workspace is
                        // unchanged and no tracked popups remain. For example, with two sign-in
                        // popups open, a call after one release sees a count of 1 and does
                        // nothing.
                        Action recheck = () =>
                        {
                            if (!closed && mainWindow.Wid == workspace && activeSignInPopups == 0)
                            {
                                status.Text = "Checking " + platform + " sign-in…";
                                core.Navigate(url);
                            }
                        };
                        try
                        {
                            await mainWindow.OpenStudioPopup(window, core, a, platform, signInOnly, recheck, release);
                        }
                        catch (Exception)
                        {
                            release();
                            if (!closed) status.Text = "The sign-in window could not open. Try again.";
                            return;
                        }
                        if (!closed) status.Text = new Uri(core.Source).Host;
                    };
                    core.NavigationStarting += OnNavigationStarting;
                    core.NavigationCompleted += (s, a) =>
                    {
                        // Completions from superseded navigations are ignored. navigation holds
                        // only the id set by OnNavigationStarting.
                        if (closed || a.NavigationId != navigation) return;
                        loading.Visibility = Visibility.Collapsed;
                        if (!popupMessage)
                            status.Text = a.IsSuccess ? new Uri(core.Source).Host : "Page could not load. Close Studio and try again.";
                    };
                    if (closed) return;
                    // Both locals persist across ticks of this closure. plannerWait is when an
                    // empty Facebook planner was first seen. confirmedInWindow stops any further
                    // saves after the first confirmation.
                    DateTime? plannerWait = null;
                    var confirmedInWindow = false;
                    monitor.Tick += async (s, a) =>
                    {
                        if (checking || closed || activeSignInPopups > 0) return;
                        checking = true;
                        try
                        {
                            // started snapshots the navigation id, so a page that navigates while
                            // the script runs makes this tick return without acting.
                            var started = navigation;
                            var state = await core.ExecuteScriptAsync(StudioSignedIn);
                            if (closed || activeSignInPopups > 0 || started != navigation || mainWindow.Wid != workspace) return;
                            // ExecuteScriptAsync returns JSON, so the quotes are part of the
                            // comparison; for platform "YouTube" a signed-in page must return
                            // "\"YouTube\"". A signed-out result clears the stored confirmation
                            // and resets the closure state, so a later sign-in is confirmed again.
                            if (state == "\"signed-out:" + platform + "\"")
                            {
                                plannerWait = null;
                                confirmedInWindow = false;
                                ClearStudioConfirmation(workspace, platform);
                                return;
                            }
                            if (state != "\"" + platform + "\"" || confirmedInWindow) return;
                            var detail = "";
                            string photo = null;
                            if (platform == "YouTube")
                            {
                                // The owner comes from the current URL; a null result ends this
                                // tick so the next one retries.
                                var owner = YouTubeStudioOwner(core.Source);
                                if (owner == null) return;
                                if (expectedOwner != null && expectedOwner != owner)
                                {
                                    status.Text = "This is a different YouTube channel. Choose Switch channel.";
                                    return;
                                }
                                // With no expected owner, an owner that is not yet approved is
                                // only offered, and only in sign-in mode. The drawer name is read,
                                // and the state is checked again after the await before useChannel
                                // is shown.
                                if (expectedOwner == null && approvedOwner != owner)
                                {
                                    if (!signInOnly) return;
                                    var nameJson = await core.ExecuteScriptAsync("(()=>{const e=document.querySelector('ytcp-navigation-drawer #entity-name,ytcp-navigation-drawer #channel-title');return (e?.innerText||'').trim().slice(0,90);})()");
                                    if (closed || mainWindow.Wid != workspace || navigation != started || YouTubeStudioOwner(core.Source) != owner) return;
                                    // The script's JSON string becomes a .NET string; a blank name
                                    // falls back to the owner value.
                                    var name = new JavaScriptSerializer().Deserialize<string>(nameJson);
                                    offeredOwner = owner;
                                    useChannel.Visibility = Visibility.Visible;
                                    status.Text = "Use " + (string.IsNullOrWhiteSpace(name) ? owner : name) + " for " + creator + "?";
                                    return;
                                }
                                // The script returns a source only when exactly one visible drawer
                                // image exists; otherwise photo stays null.
                                var photoJson = await core.ExecuteScriptAsync("(()=>{const imgs=[...document.querySelectorAll('ytcp-navigation-drawer img')].filter(e=>e.getClientRects().length);return imgs.length===1?(imgs[0].currentSrc||imgs[0].src):null;})()");
                                photo = new JavaScriptSerializer().Deserialize<string>(photoJson);
                            }
                            if (platform == "Facebook")
                            {
                                var cards = await core.ExecuteScriptAsync(VisibleFacebookCards);
                                int count;
                                // A positive count adds a detail, e.g. 1 gives " · 1 visible
                                // Facebook Planner card". Otherwise the first empty reading starts
                                // a clock, and confirmation goes ahead with no detail once 4
                                // seconds have passed since then.
                                if (int.TryParse(cards, out count) && count > 0)
                                {
                                    detail = " · " + count + " visible Facebook Planner " + (count == 1 ? "card" : "cards");
                                }
                                else
                                {
                                    if (!plannerWait.HasValue) plannerWait = DateTime.UtcNow;
                                    if (DateTime.UtcNow - plannerWait.Value < TimeSpan.FromSeconds(4)) return;
                                }
                            }
                            // The await above may span a navigation or a workspace switch, so the
                            // state is checked again before anything is written.
                            if (closed || activeSignInPopups > 0 || started != navigation || mainWindow.Wid != workspace) return;
                            SaveStudioConfirmation(workspace, platform, detail, core.Source);
                            if (platform == "YouTube")
                                CreatorPhotoCache.SaveStudioPhoto(workspace, platform, StudioCalendarCache.Generation(workspace, platform), YouTubeStudioOwner(core.Source), photo);
                            confirmedInWindow = true;
                            // In sign-in-only mode, one confirmation ends the session; otherwise
                            // the window stays open and confirmedInWindow blocks repeat saves.
                            if (signInOnly)
                            {
                                signedIn = true;
                                monitor.Stop();
                                window.Close();
                            }
                        }
                        catch (IOException)
                        {
                            // Save failures from I/O or access errors are shown in the status. COM
                            // and invalid-operation errors are ignored, so the next tick retries.
                            status.Text = "MM could not save this workspace’s sign-in status.";
                        }
                        catch (UnauthorizedAccessException)
                        {
                            status.Text = "MM could not save this workspace’s sign-in status.";
                        }
                        catch (COMException)
                        {
                        }
                        catch (InvalidOperationException)
                        {
                        }
                        finally
                        {
                            // Reset in finally so that any exit, including an early return, lets
                            // later ticks run.
                            checking = false;
                        }
                    };
                    monitor.Start();
                    core.Navigate(url);
                }
                catch (Exception ex)
                {
                    if (closed) return;
                    view.Visibility = Visibility.Collapsed;
                    loading.Visibility = Visibility.Collapsed;
                    // WebView2RuntimeNotFoundException means the runtime is not installed, so it
                    // gets its own message.
                    status.Text = ex is WebView2RuntimeNotFoundException ? "Install Microsoft Edge WebView2 Runtime to open Studio in MM." : "Studio could not open. Close this window and try again.";
                }
            }

            /// <summary>
            /// Only absolute https URIs are allowed. Other URIs are cancelled before navigation
            /// changes, so the current page's state is kept. An accepted navigation records its id
            /// and clears any owner offer or approval, so an approval never carries over to another
            /// page.
            /// </summary>
            public void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                Uri uri;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
                {
                    e.Cancel = true;
                    return;
                }
                navigation = e.NavigationId;
                offeredOwner = approvedOwner = null;
                useChannel.Visibility = Visibility.Collapsed;
                popupMessage = false;
                loading.Visibility = Visibility.Visible;
                status.Text = "Loading " + uri.Host + "…";
            }
        }

        /// <summary>
        /// Runs the embedded calendar script up to 40 times, 350 ms apart, and returns once the
        /// reported owner matches account, ignoring case. A different owner throws
        /// InvalidOperationException with a message. A cancelled token, a workspace switch or
        /// leaving the TikTok list page throws OperationCanceledException. If no owner appears in
        /// any attempt, it throws.
        /// </summary>
        private async Task VerifyTikTokStudioOwnerAsync(string workspace, string account, CoreWebView2 core, CancellationToken token, Action<string> report)
        {
            report("Verifying @" + account + " in TikTok Studio…");
            string script;
            using (var reader = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight.TikTokStudioCalendar.js")))
                script = reader.ReadToEnd();
            var serializer = new JavaScriptSerializer();
            for (var attempt = 0; attempt < 40; attempt++)
            {
                token.ThrowIfCancellationRequested();
                if (workspace != Wid || !StudioListUrl("TikTok", core.Source)) throw new OperationCanceledException();
                var result = serializer.Deserialize<StudioCalendarResult>(await ReadStudioDocument(core, script));
                if (result != null && !string.IsNullOrEmpty(result.owner))
                {
                    if (!string.Equals(account, result.owner, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("The signed-in TikTok account is @" + result.owner + ". Choose @" + account + " in Accounts.");
                    return;
                }
                await Task.Delay(350, token);
            }
            throw new InvalidOperationException("TikTok Studio could not verify the owner of this queue.");
        }

        private bool IsStudioReadRunning(bool meta, string workspace, string key)
        {
            // meta chooses the set: plannerReading is keyed by workspace, activeStudioReads by
            // key.
            return meta ? plannerReading.Contains(workspace) : activeStudioReads.Contains(key);
        }

        /// <summary>
        /// A read is current only if the window is loaded, the workspace is still active, the
        /// planner range is unchanged and the cache generation still matches. For example, after
        /// the range changes or the generation moves on, an earlier read's result is stale.
        /// </summary>
        private bool IsStudioReadCurrent(string workspace, string session, DateTime start, DateTime end, long generation)
        {
            DateTime currentStart, currentEnd;
            PlannerRange(out currentStart, out currentEnd);
            return IsLoaded && Wid == workspace && start == currentStart && end == currentEnd && generation == StudioCalendarCache.Generation(workspace, session);
        }
    }
}
