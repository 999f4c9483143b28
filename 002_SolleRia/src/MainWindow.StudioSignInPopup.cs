/*
 * Handles two jobs: a confirmed sign-out of a creator's platform session, and hosting a WebView2
 * window that a page asks to open. OpenStudioPopup builds an owned window whose WebView2 shares
 * the opener's environment and becomes the request's new window. It also handles further window
 * requests from inside itself the same way. Its handlers share the closed, checking, nestedSignIns
 * and documentId locals. In sign-in mode, a 350 ms timer runs the StudioSignedIn script until it
 * reports this platform, then closes the window and calls recheck.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private async void SignOutStudioSessionClick(string workspace, string platform, Button action)
        {
            if (this.demo) return;
            if (this.Wid != workspace || !action.IsEnabled) return;
            string message = "Sign out of " + platform + " in MM for this creator?";
            if (platform == "Facebook")
                message += " Facebook and Instagram Planner reads share this browser session.";
            // Key the approval to the exact workspace and tile: double-clicks, stale windows, and
            // a background refresh must not turn one disposable confirmation into another removal.
            if (UiNotice.Show(this, message, "Sign out of " + platform,
                    MessageBoxButton.YesNo, MessageBoxImage.None, "Sign out") != MessageBoxResult.Yes)
                return;

            // Disabling the button before the await means a second click during sign-out fails the
            // IsEnabled check; the finally re-enables it even when sign-out throws.
            action.IsEnabled = false;
            try
            {
                await this.SignOutStudioSessionAsync(workspace, platform);
                // The creator may have switched workspaces while WebView removed this platform's
                // browser session. Never redraw a vanished workspace's sign-in page during that
                // asynchronous completion.
                if (this.Wid != workspace) return;
                this.BuildShell();
                this.Notify("Signed out of " + platform + " in MM for this creator.");
            }
            catch (Exception ex)
            { UiNotice.Show(this, ex.Message, "Sign-out needs attention"); }
            finally { action.IsEnabled = true; }
        }

        /// <summary>
        /// The deferral holds the WebView's new-window request open across the awaits below, until
        /// NewWindow is assigned or the using block ends.
        /// </summary>
        private async Task OpenStudioPopup(Window owner, CoreWebView2 opener,
            CoreWebView2NewWindowRequestedEventArgs request, string platform, bool signInOnly,
            Action recheck, Action onClosed)
        {
            using (request.GetDeferral())
            {
                // Each side is capped but never exceeds the owner's current size; for example, an
                // owner 600 wide gives a popup 600 wide and at most 720 high.
                var popup = new Window
                {
                    Owner = owner,
                    Title = platform + " · Sign in",
                    Width = Math.Min(780d, owner.ActualWidth),
                    Height = Math.Min(720d, owner.ActualHeight),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                var layout = new DockPanel();
                TextBlock location = this.Text("Opening " + platform + "…", 12d, this.Muted, false);
                location.Margin = new Thickness(12d, 8d, 12d, 8d);
                DockPanel.SetDock(location, Dock.Top);
                layout.Children.Add(location);
                var child = new WebView2();
                // The channel switcher row is added only for a YouTube popup in sign-in mode.
                if (signInOnly && platform == "YouTube")
                {
                    var switcher = new DockPanel();
                    this.AddChannelSwitcher(switcher, child);
                    DockPanel.SetDock(switcher, Dock.Top);
                    layout.Children.Add(switcher);
                }
                layout.Children.Add(child);
                popup.Content = layout;
                // These locals are captured by every handler below; once closed turns true, each
                // handler becomes a no-op.
                bool closed = false, checking = false;
                int nestedSignIns = 0;
                var monitor = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350d) };
                // For a nested popup, onClosed is the parent's release, so closing it lowers the
                // parent's nestedSignIns count.
                popup.Closed += (sender, args) =>
                {
                    closed = true;
                    monitor.Stop();
                    child.Dispose();
                    if (onClosed != null) onClosed();
                };

                try
                {
                    popup.Show();
                    // Uses the opener's environment so the new WebView can take over the request;
                    // the window may be closed during this await, hence the check after it.
                    await child.EnsureCoreWebView2Async(opener.Environment);
                    if (closed) return;
                    CoreWebView2 core = child.CoreWebView2;
                    // Closing raises the Closed handler, which sets closed, so a second finish
                    // call returns early and recheck runs once.
                    Action finish = () =>
                    {
                        if (closed) return;
                        popup.Close();
                        if (recheck != null) recheck();
                    };
                    // Holds the latest navigation id, so a poll result from a page that has since
                    // navigated away is discarded.
                    ulong documentId = 0ul;
                    core.Settings.AreHostObjectsAllowed = false;
                    core.Settings.IsWebMessageEnabled = false;

                    core.NavigationStarting += (sender, args) =>
                    {
                        documentId = args.NavigationId;
                        if (args.Uri == "about:blank") return;
                        Uri address;
                        // Anything other than absolute https, such as http or javascript URIs, is
                        // cancelled; about:blank passes through.
                        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out address) || address.Scheme != Uri.UriSchemeHttps)
                        {
                            args.Cancel = true;
                            return;
                        }
                        location.Text = "Loading " + address.Host + "…";
                    };

                    core.NavigationCompleted += (sender, args) =>
                    {
                        Uri address;
                        if (!closed && Uri.TryCreate(core.Source, UriKind.Absolute, out address))
                            location.Text = args.IsSuccess ? address.Host : "Sign-in page could not load.";
                    };

                    core.NewWindowRequested += async (sender, args) =>
                    {
                        // Handled stops WebView2 from opening its own window; the nested request
                        // recurses with this popup as owner.
                        args.Handled = true;
                        // A nested popup counts only in sign-in mode; release clears tracked
                        // first, so it decrements at most once even if both the catch and Closed
                        // call it.
                        bool tracked = signInOnly;
                        if (tracked) nestedSignIns++;
                        Action release = () =>
                        {
                            if (tracked)
                            {
                                tracked = false;
                                nestedSignIns--;
                            }
                        };
                        // Passed as the nested popup's recheck; by then its release has run, so a
                        // zero count shows the checking status and lets polling resume.
                        Action resume = () =>
                        {
                            if (!closed && nestedSignIns == 0)
                                location.Text = "Checking " + platform + " sign-in…";
                        };
                        try
                        {
                            await this.OpenStudioPopup(popup, core, args, platform, signInOnly, resume, release);
                        }
                        catch (Exception)
                        {
                            release();
                            if (!closed) location.Text = "The sign-in window could not open.";
                        }
                    };

                    core.WindowCloseRequested += (sender, args) =>
                    {
                        if (closed) return;
                        // In sign-in mode a page-requested close counts as a finished sign-in: the
                        // popup closes and the caller rechecks.
                        if (signInOnly)
                        {
                            finish();
                            return;
                        }
                        popup.Close();
                    };

                    if (signInOnly)
                    {
                        monitor.Tick += async (sender, args) =>
                        {
                            // Skips while closed, while an earlier poll is still awaiting, or
                            // while any nested popup is open.
                            if (closed || checking || nestedSignIns > 0) return;
                            checking = true;
                            try
                            {
                                ulong document = documentId;
                                // ExecuteScriptAsync returns JSON, so a string result arrives
                                // quoted: for YouTube, a match must be "\"YouTube\"".
                                string signedIn = await core.ExecuteScriptAsync(StudioSignedIn);
                                if (!closed && nestedSignIns == 0 && document == documentId &&
                                    signedIn == "\"" + platform + "\"")
                                    finish();
                            }
                            catch (COMException) { }
                            catch (InvalidOperationException) { }
                            finally { checking = false; }
                        };
                        if (!closed) monitor.Start();
                    }
                    // Hands the request to this WebView before the deferral is released.
                    if (!closed) request.NewWindow = core;
                }
                catch
                {
                    if (!closed) popup.Close();
                    throw;
                }
            }
        }
    }
}
