/*
 * Forwards native TikTok commands from a correction run into an embedded session, and reads the
 * time zone of the TikTok Studio content page. TikTokNativeCommand captures the workspace and
 * account the session was opened for and rejects any call for another creator. It also rejects the
 * prepare and commit commands. Other commands run on the window's dispatcher under the caller's
 * and the session's tokens combined. StudioWindowState holds the per-window flags that its close,
 * navigation and popup handlers read and set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        // Native commands are forwarded only for the session's own creator and never for licensed publishing.
        private Func<string, string, string, string, Dictionary<string, object>, CancellationToken, Task<Dictionary<string, object>>> TikTokNativeCommand(EmbeddedTikTokSession session, string workspace, string account)
        {
            return async (command, requestedWorkspace, pageId, requestedAccount, payload, cancellation) =>
            {
                // A mismatch with the captured workspace or account, or a null payload, throws
                // before anything reaches the session.
                if (workspace != requestedWorkspace || account != requestedAccount || payload == null)
                    throw new InvalidOperationException("The replacement belongs to a different TikTok creator.");
                if (command == "nativeTikTokPrepare" || command == "nativeTikTokCommit")
                    throw new InvalidOperationException("For licensed publishing, use a TikTok Direct Post connection with a verified account ID.");
                // Linking the tokens means either the caller's cancellation or the session's own
                // token stops the call.
                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, session.Token))
                {
                    linked.Token.ThrowIfCancellationRequested();
                    // Dispatcher.InvokeAsync yields a task of a task, so Unwrap awaits the session
                    // call itself and not just its scheduling on the UI thread.
                    Dictionary<string, object> result = await Dispatcher.InvokeAsync(() => session.InvokeAsync(command, requestedWorkspace, pageId, requestedAccount, payload, linked.Token)).Task.Unwrap();
                    // Checked again after the await, so a session cancelled mid-call throws
                    // instead of returning its result.
                    linked.Token.ThrowIfCancellationRequested();
                    return result;
                }
            };
        }

        private static async Task<string> ReadTikTokQueueTimeZoneAsync(EmbeddedTikTokSession session)
        {
            // The script yields a zone only on the exact studio content page; the replace drops
            // one trailing slash, so "/tiktokstudio/content/" still matches.
            string raw = await session.Core.ExecuteScriptAsync("location.origin==='https://www.tiktok.com' && location.pathname.replace(/\\/$/,'')==='/tiktokstudio/content' ? Intl.DateTimeFormat().resolvedOptions().timeZone : null");
            // ExecuteScriptAsync returns JSON, so a script null arrives as the text null and
            // deserializes to a null string.
            string zone = new JavaScriptSerializer().Deserialize<string>(raw);
            if (string.IsNullOrWhiteSpace(zone))
                throw new InvalidOperationException("The verified TikTok queue did not return a time zone.");
            return zone;
        }

        private sealed partial class StudioWindowState
        {
            public Window window;
            public TextBlock status;
            public ProgressBar progress;
            public WebView2 view;
            /// <summary>
            /// Cancelled when the window closes, which stops work that observes its token.
            /// </summary>
            public CancellationTokenSource lifetime;
            public bool ready;
            public bool closed;
            public bool preparing;
            public bool finished;
            public Action<bool> enable;
            public MainWindow owner;
            public string workspace;
            public string platform;
            public string url;
            public Func<CoreWebView2, CancellationToken, Action<string>, Task> prepare;
            public string readyLabel;
            public bool queue;

            public bool IsWorkspace(Workspace w)
            {
                return w.Id == workspace;
            }

            public void SetViewEnabled(bool on)
            {
                view.IsEnabled = on;
                view.Focusable = on;
                view.IsHitTestVisible = on;
            }

            /// <summary>
            /// The token is cancelled before the view is disposed.
            /// </summary>
            public void OnClosed(object sender, EventArgs e)
            {
                closed = true;
                lifetime.Cancel();
                view.Dispose();
                // The source is disposed here only once finished is set; otherwise the cancelled
                // source stays undisposed, so its token can still be read.
                if (finished)
                    lifetime.Dispose();
            }

            // Only secure navigation is allowed; the view stays locked until the studio is ready.
            public void OnNavigationStarting(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                Uri uri;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https")
                {
                    e.Cancel = true;
                    return;
                }
                // A navigation before the studio is ready disables the view again through the
                // enable callback.
                if (!ready && !closed)
                    enable(false);
            }

            public void ReportStatus(string msg)
            {
                if (!closed)
                    status.Text = msg;
            }

            internal sealed class PopupCore
            {
                public StudioWindowState state;
                public CoreWebView2 core;

                public async void OnNewWindowRequested(object s, CoreWebView2NewWindowRequestedEventArgs e)
                {
                    // Handled is set before any early return, so WebView2 never opens its own
                    // window for the request.
                    e.Handled = true;
                    // Popups are ignored after close and while preparation runs.
                    if (state.closed || state.preparing) return;
                    try
                    {
                        await state.owner.OpenStudioPopup(state.window, core, e, state.platform, false, null, null);
                    }
                    catch (Exception ex)
                    {
                        // A popup failure is shown in the status line rather than thrown, because
                        // an async void handler has no caller to catch it.
                        if (!state.closed)
                            state.status.Text = ex.Message;
                    }
                }
            }
        }
    }
}
