using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace SolleRia
{
    /// <summary>
    /// The embedded Studio pages: their browser profiles and settings, the page script waits, the
    /// signed-in Meta Planner read, and the browser worker's access check.
    /// </summary>
    public partial class MainWindow : Window
    {
        static readonly JavaScriptSerializer JS = new JavaScriptSerializer();

        /// <summary>
        /// The unpacked browser extension that ships beside the app and is loaded into every
        /// embedded Studio profile.
        /// </summary>
        static string StudioExtensionPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "studio-extension"); } }

        /// <summary>Opens an app view by the name a row action gives; "Library" is the video inbox.</summary>
        void Navigate(string view)
        {
            ShowPage(view == "Library" ? "Video inbox" : view);
        }

        /// <summary>
        /// Extensions must be enabled when the environment is created, before
        /// AddBrowserExtensionAsync can load StudioExtensionPath.
        /// </summary>
        static CoreWebView2EnvironmentOptions StudioEnvironmentOptions()
        {
            return new CoreWebView2EnvironmentOptions { AreBrowserExtensionsEnabled = true };
        }

        /// <summary>
        /// A popup's throwaway profile sits beside the workspace's persistent profiles, one folder
        /// per popup; the caller uses the folder that holds the returned path.
        /// </summary>
        static string StudioPopupPath(string workspace, string platform, string popup)
        {
            return Path.Combine(Path.GetDirectoryName(StudioProfileFolder(workspace, platform)), "popups", platform + "-" + popup, "profile");
        }

        /// <summary>
        /// Host objects, web messages and DevTools are off, so page script cannot reach the app, and
        /// permission requests are refused. The default script dialogs are off so that
        /// ScriptDialogOpening reaches the window's own handler.
        /// </summary>
        void ConfigureStudioCore(CoreWebView2 core)
        {
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.PermissionRequested += (sender, e) => e.State = CoreWebView2PermissionState.Deny;
        }

        /// <summary>
        /// Evaluates the expression in the page until it gives a value other than false, null or
        /// undefined, for at most the given seconds, one try every interval. A page error is retried
        /// too; when time runs out its message is thrown, else "Studio did not " + what + ".".
        /// </summary>
        internal static async Task<object> WaitForGfdkEmbedded(CoreWebView2 core, string expression, string what, CancellationToken cancellation, int seconds, double interval)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4194304 };
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            string failure = null;
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                var reply = serializer.DeserializeObject(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
                    serializer.Serialize(new { expression, returnByValue = true, awaitPromise = true }))) as Dictionary<string, object>;
                object details, result, value;
                if (reply != null && reply.TryGetValue("exceptionDetails", out details))
                {
                    var exception = details is Dictionary<string, object> ? (((Dictionary<string, object>)details).TryGetValue("exception", out object thrown) ? thrown as Dictionary<string, object> : null) : null;
                    // "Error: message\n    at …" keeps only the message.
                    string description = exception != null && exception.TryGetValue("description", out object text) ? Convert.ToString(text) : null;
                    if (!string.IsNullOrWhiteSpace(description)) failure = description.Split('\n')[0].Replace("Error: ", "").Trim();
                }
                else if (reply != null && reply.TryGetValue("result", out result) && result is Dictionary<string, object>
                    && ((Dictionary<string, object>)result).TryGetValue("value", out value) && value != null && !Equals(value, false)) return value;
                if (DateTime.UtcNow >= deadline) throw new InvalidOperationException(failure ?? "Studio did not " + what + ".");
                await Task.Delay(TimeSpan.FromSeconds(interval), cancellation);
            }
        }

        /// <summary>Waits for a value naming what must show, without a cancellation token.</summary>
        internal static Task<object> WaitForGfdkEmbedded(CoreWebView2 core, string expression, string label, int seconds, double interval)
        {
            return WaitForGfdkEmbedded(core, expression, "show " + label, CancellationToken.None, seconds, interval);
        }

        /// <summary>Waits a few seconds for the page's control to open, trying every 250 ms.</summary>
        internal static Task<object> WaitForGfdkEmbedded(CoreWebView2 core, string expression, int seconds)
        {
            return WaitForGfdkEmbedded(core, expression, "open the requested control", CancellationToken.None, seconds, 0.25);
        }

        /// <summary>
        /// Picks the browser worker's page for a reader: a YouTube Studio channel page, or a TikTok
        /// page on www.tiktok.com with a GUID page id, TikTok Studio pages first. Null when none fits.
        /// </summary>
        Dictionary<string, object> ChooseBrowserReaderPage(string platform, List<Dictionary<string, object>> pages)
        {
            if (pages == null) return null;
            if (platform == "YouTube") return StudioChannelPages(pages).FirstOrDefault();
            if (platform != "TikTok") return null;
            return pages.Where(p => {
                object url, pageId; Uri u;
                return p.TryGetValue("url", out url) && p.TryGetValue("pageId", out pageId) && Guid.TryParse(Convert.ToString(pageId), out Guid _)
                    && Uri.TryCreate(Convert.ToString(url), UriKind.Absolute, out u) && u.Scheme == "https" && u.IsDefaultPort && u.UserInfo == ""
                    && u.Host.Equals("www.tiktok.com", StringComparison.OrdinalIgnoreCase);
            }).OrderByDescending(p => Convert.ToString(p["url"]).Contains("/tiktokstudio")).FirstOrDefault();
        }

        /// <summary>
        /// Asks the browser worker whether its profile for this workspace is signed in to the
        /// platform. When it is not, the user may open the worker's sign-in window; the answer
        /// then comes once the sign-in finishes or the worker's wait runs out.
        /// </summary>
        async void CheckStudioAccess(string platform)
        {
            if (demo || busy) return;
            string workspace = Wid;
            string account = platform == "YouTube" ? BoundYouTubeChannel(workspace) : platform == "Facebook" || platform == "Instagram" ? StudioConfirmedFacebookPage(workspace) : null;
            string name = CalendarWorkspaceName(state.Workspaces.First(w => w.Id == workspace));
            bool open = false;
            while (true)
            {
                Dictionary<string, object> access;
                try { access = await BrowserClient().CheckStudioAccessAsync(workspace, platform, account, name, CancellationToken.None, open); }
                catch (Exception ex) { if (Wid == workspace) UiNotice.Show(this, ex.Message, platform + " browser access"); return; }
                if (Wid != workspace) return;
                if (access.TryGetValue("signedIn", out object signedIn) && signedIn is bool && (bool)signedIn) { Notify(platform + " browser access confirmed for this workspace."); return; }
                // The sign-in window is offered once; a second signed-out answer ends the check.
                if (open || UiNotice.Show(this, "MM's browser is not signed in to " + platform + " for this workspace.", platform + " browser access",
                        MessageBoxButton.YesNo, MessageBoxImage.None, "Sign in") != MessageBoxResult.Yes) return;
                open = true;
            }
        }
    }
}
