/*
 * Drives an Instagram draft inside an embedded WebView2 by repeatedly running an embedded step
 * script and reacting to the state it reports, then handing the chosen video file to the page's
 * file input through DevTools protocol calls. The step loop rechecks the workspace and the video
 * on every pass, and verifies the file's size, write time and SHA-256 before attaching it. The
 * rest of the file starts the local chat pipe and holds the settings and plugin-install handlers
 * behind the desktop chat options panel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Windows.Interop;
using QRCoder;
using System.Runtime.CompilerServices;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        async Task EnterDraftStepAsync(CoreWebView2 core, string workspace, string username, Video video, string caption, CancellationToken token, Action<string> progress)
        {
            // Precondition: the video must belong to the workspace passed in and still be in the
            // library.
            if (video.WorkspaceId != workspace || video.RemovedFromLibrary) throw new InvalidOperationException("Choose a video in this workspace.");
            var json = new JavaScriptSerializer();
            string stepScript;
            // The script is read once from the embedded resource and reused on every pass; it must
            // evaluate to a function, because each pass appends an argument list to it.
            using (var script = typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight.InstagramDraftStep.js"))
            using (var scriptReader = new StreamReader(script)) stepScript = scriptReader.ReadToEnd();
            // mode tells the script which step to try next, and acknowledgedReels records that the
            // file has already been handed to Instagram.
            var mode = "start"; var acknowledgedReels = false;
            for (var deadline = DateTime.UtcNow.AddMinutes(3); DateTime.UtcNow < deadline; )
            {
                token.ThrowIfCancellationRequested();
                // This compares against the current Wid on every pass, so switching workspaces
                // while the loop runs cancels it.
                if (workspace != Wid || video.RemovedFromLibrary) throw new OperationCanceledException();
                // The arguments are JSON-serialized so that quotes or newlines in the username or
                // caption arrive as string literals.
                var expression = stepScript + "(" + json.Serialize(username) + "," + json.Serialize(caption) + "," + json.Serialize(mode) + ")";
                var result = json.Deserialize<string>(await core.ExecuteScriptAsync(expression));
                // For a result such as "notice:Text", Substring(7) drops the seven-character
                // prefix and shows "Text". Choosing OK moves to acknowledge mode; anything else
                // cancels. The continue skips the 300 ms delay.
                if (result != null && result.StartsWith("notice:", StringComparison.Ordinal))
                {
                    var owner = OwnedWindows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? this;
                    if (UiNotice.Show(owner, result.Substring(7), "Instagram reel notice", MessageBoxButton.OKCancel, MessageBoxImage.Information, "Acknowledge") != MessageBoxResult.OK) throw new OperationCanceledException();
                    mode = "acknowledge"; continue;
                }
                // For example, "opened" sets menu, "menu-opened" sets file, and "acknowledged"
                // sets caption. A null or unrecognized result leaves mode unchanged, so the same
                // step is retried after the delay.
                switch (result)
                {
                    case "owner": throw new InvalidOperationException("Open your own @" + username + " Instagram profile in MM to prepare this draft.");
                    case "existing": throw new InvalidOperationException("An Instagram draft is already open. Review the existing draft first.");
                    case "acknowledged": mode = "caption"; break;
                    case "edited": throw new InvalidOperationException("The open draft already contains different caption text. Review it in Instagram.");
                    case "manual": throw new InvalidOperationException("Instagram could not apply the caption. Review the open draft.");
                    case "opened": mode = "menu"; break;
                    case "menu-opened": mode = "file"; break;
                    case "chooser":
                    case "attach":
                        // Once a file has been attached, a second chooser or attach state ends the
                        // run instead of attaching again.
                        if (acknowledgedReels)
                        {
                            throw new InvalidOperationException("Review the attached video in Instagram.");
                        }
                        progress("Attaching the selected video…");
                        // The expression yields the marked file input only on the user's own
                        // profile page (path compared in lower case, without a trailing slash);
                        // otherwise it yields a non-object value.
                        var profile = "location.origin==='https://www.instagram.com' && location.pathname.toLowerCase().replace(/\\/$/,'')===" + json.Serialize("/" + username.ToLowerInvariant()) + " && document.querySelector('[role=dialog] input[type=file][data-mm-instagram-upload]')";
                        string objectId;
                        if (result == "chooser")
                        {
                            // The chooser step reruns the script in "chooser" mode and obtains the
                            // remote object id of the input from InstagramFileChooser.
                            objectId = await InstagramFileChooser(core, stepScript + "(" + json.Serialize(username) + "," + json.Serialize(caption) + ",\"chooser\")", token);
                        }
                        else
                        {
                            // Runtime.evaluate returns an objectId only when the expression
                            // produced an object, so a false or null match ends up in the error
                            // below.
                            var found = (Dictionary<string, object>)json.Deserialize<Dictionary<string, object>>(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", json.Serialize(new { expression = profile })))["result"];
                            if (!found.TryGetValue("objectId", out var found2)) throw new InvalidOperationException("Instagram changed its upload form. Reopen the draft.");
                            objectId = (string)found2;
                        }
                        // This runs with this bound to the remote input. It confirms the input is
                        // still an empty, video-accepting file input in the current document, on
                        // the same profile.
                        var marker = "function(){return this instanceof HTMLInputElement && this.type==='file' && this.accept.toLowerCase().includes('video') && !this.files.length && this.ownerDocument===document && location.origin==='https://www.instagram.com' && location.pathname.toLowerCase().replace(/\\/$/,'')===" + json.Serialize("/" + username.ToLowerInvariant()) + "}";
                        // The file stays open with read sharing from hashing until the draft file
                        // is set.
                        using (var file = new FileStream(video.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // Length and write time are checked first, because they are cheap and
                            // reject most changed files before hashing.
                            if (file.Length != video.Length || !SourceMetadata.SamePersistedWriteTime(File.GetLastWriteTimeUtc(video.Path), video.ModifiedUtc)) throw new InvalidOperationException("The selected video changed. Refresh the library.");
                            string currentHash;
                            // Hashing runs on the thread pool. BitConverter gives uppercase hex,
                            // so the comparison below ignores case.
                            using (var sha = SHA256.Create()) currentHash = await Task.Run(() => BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""), token);
                            if (!String.Equals(currentHash, video.Hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The selected video changed. Refresh the library.");
                            token.ThrowIfCancellationRequested();
                            var markerResponse = await core.CallDevToolsProtocolMethodAsync("Runtime.callFunctionOn", json.Serialize(new { objectId = objectId, functionDeclaration = marker, awaitPromise = true }));
                            var markerResult = (Dictionary<string, object>)json.Deserialize<Dictionary<string, object>>(markerResponse)["result"];
                            // Only a boolean true counts as verified; a missing value or any other
                            // value fails.
                            if (!markerResult.TryGetValue("value", out var verified) || !Object.Equals(verified, true)) throw new InvalidOperationException("Instagram changed accounts or file input. Reopen the draft.");
                            await SetEmbeddedDraftFileAsync(core, objectId, System.IO.Path.GetFullPath(video.Path));
                        }
                        // This releases the remote reference obtained above.
                        await core.CallDevToolsProtocolMethodAsync("Runtime.releaseObject", json.Serialize(new { objectId = objectId }));
                        // The caption step follows the attachment, and "ready" is accepted only
                        // after this point.
                        acknowledgedReels = true; mode = "caption"; progress("Preparing the Instagram caption and video preview…"); break;
                    case "caption-entered": mode = "verify"; break;
                    case "ready": if (acknowledgedReels) return; throw new InvalidOperationException("The open Instagram draft could not be matched to this video.");
                }
                // At 300 ms per pass, the three-minute deadline allows roughly 600 passes, fewer
                // when the script calls are slow.
                await Task.Delay(300, token);
            }
            // The message depends on whether the file was attached before time ran out.
            throw new InvalidOperationException(acknowledgedReels ? "Instagram has the selected file. Check the open draft before sharing." : "Instagram’s upload form could not be verified.");
        }
        /// <summary>
        /// Because this method is async void, an exception escaping ServeAsync is raised on the
        /// dispatcher rather than returned to a caller.
        /// </summary>
        private async void StartDesktopChatBridge(string pipeName)
        {
            // This guard keeps a second accept loop from starting while one is running. The loop
            // clears chatPipe when it ends, so it can be restarted later.
            if (closingChatPipe || chatPipe != null) return;
            // The pipe loop itself lives in DesktopChatPipe; requests are answered here on the UI
            // thread, because the awaits there resume on this dispatcher.
            await DesktopChatPipe.ServeAsync(pipeName, DesktopChatPipe.CurrentUserOnly(), HandleDesktopChat, () => closingChatPipe, pipe => chatPipe = pipe);
        }

        /// <summary>
        /// Links the desktop chat checkboxes to the Settings object; each handler writes the
        /// setting, then persists it through the owner window.
        /// </summary>
        private sealed class DesktopChatOptions
        {
            public CheckBox allow;
            public CheckBox autoChat;
            public string catalog;
            public MainWindow owner;
            public Settings settings;

            public void OnDesktopChatCheckChanged(object sender, RoutedEventArgs e)
            {
                // Turning auto-draft on also turns on video inspection, but turning it off leaves
                // inspection as it was.
                settings.AutoDraftWithDesktopChat = autoChat.IsChecked == true;
                if (settings.AutoDraftWithDesktopChat) settings.AutoInspectVideos = true;
                // The service block for the current workspace is cleared and settings are saved
                // before the imported metadata is queued again.
                owner.ClearAutomaticReviewServiceBlock(owner.Wid);
                owner.Save();
                owner.QueueImportedMetadata(owner.Wid);
            }
            public void OnDesktopChatAllowChanged(object sender, RoutedEventArgs e)
            {
                settings.DesktopChatEnabled = allow.IsChecked == true;
                autoChat.IsEnabled = settings.DesktopChatEnabled;
                // Disabling chat also clears auto-draft, in both the setting and the checkbox, so
                // the two cannot be left inconsistent.
                if (!settings.DesktopChatEnabled) { settings.AutoDraftWithDesktopChat = false; autoChat.IsChecked = false; }
                owner.Save();
            }
            public void OpenCatalog()
            {
                owner.OpenFile(catalog);
            }
        }

        private sealed partial class DesktopChatPluginState
        {
            /// <summary>
            /// The check delegate reports whether the plugin is ready, and display applies that
            /// result to these controls.
            /// </summary>
            public DesktopChatOptions options;
            public TextBlock status;
            public WrapPanel row;
            public Button install;
            public Button folder;
            public Func<Task<bool>> check;
            public Action<bool> display;
            public bool checking;

            /// <summary>
            /// When ready, the install button and its row are hidden. The folder button is hidden
            /// in both cases and only shown by a failed repair.
            /// </summary>
            public void Display(bool ready)
            {
                status.Text = ready ? "Installed and enabled on this PC" : "Install the plugin to use Midnight in a local ChatGPT chat.";
                install.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
                folder.Visibility = Visibility.Collapsed;
                row.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
            }
            /// <summary>
            /// After registering, the handler waits four seconds before checking readiness. Any
            /// exception is shown in a dialog with its message sanitized.
            /// </summary>
            public async void OnInstallManifestClick(object sender, RoutedEventArgs e)
            {
                try
                {
                    await InstallNativeManifestAsync();
                    status.Text = "Registered. Restart Codex, then open this extension page";
                    row.Visibility = Visibility.Visible; install.Visibility = folder.Visibility = Visibility.Collapsed;
                    await Task.Delay(4000);
                    var ready = await check();
                    display(ready);
                    if (ready) status.Text = "Installed and enabled on this PC";
                    else row.Visibility = Visibility.Visible;
                }
                catch (Exception ex) { UiNotice.Show(options.owner, DesktopChatInstaller.Sanitize(ex.Message), "Local connector", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
            /// <summary>
            /// The button is disabled for the whole attempt. It is re-enabled only when an
            /// InvalidOperationException is caught, so after success it stays disabled.
            /// </summary>
            public async void OnRepairPluginClick(object sender, RoutedEventArgs e)
            {
                var repair = (Button)sender;
                repair.IsEnabled = false;
                try
                {
                    var registration = DesktopChatInstaller.EnableAndRegister();
                    await InstallNativeManifestAsync();
                    var ready = await check(); display(ready);
                    if (!ready)
                    {
                        // On failure, the registration message replaces the status text, and the
                        // folder button is shown.
                        status.Text = registration.Message;
                        row.Visibility = Visibility.Visible;
                        folder.Visibility = Visibility.Visible;
                    }
                }
                catch (InvalidOperationException ex)
                {
                    status.Text = ex.Message;
                    row.Visibility = Visibility.Visible;
                    repair.IsEnabled = true;
                }
                finally { checking = false; }
            }
        }
    }
}
