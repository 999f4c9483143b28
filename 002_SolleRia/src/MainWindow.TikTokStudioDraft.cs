/*
 * Runs the embedded TikTok Studio flows for a workspace: a studio window that waits for the right
 * sign-in before running a preparation step, a step that uploads a library video into TikTok's
 * upload form as a draft, and a helper that opens an embedded creator session. Run drives the
 * window: it sets up WebView2, polls the page until the expected account is signed in, then hands
 * the core to the prepare delegate. PrepareDraftAsync is one such step: it stages a copy of the
 * video, finds the form's file input through DevTools, attaches the file and polls until TikTok
 * shows it as uploaded.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Windows.Threading;
using Web = System.Web;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using System.Windows.Controls.Primitives;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfKey = System.Windows.Input.Key;
using WpfMouse = System.Windows.Input.Mouse;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;
using WpfBrush = System.Windows.Media.Brush;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfCursors = System.Windows.Input.Cursors;
using Windows.Foundation;
using Windows.Storage;
using Web2 = Microsoft.Web.WebView2.Core;
using DiaIo = System.IO;

namespace SolleRia {
    public partial class MainWindow : Window {
        private sealed partial class StudioWindowState {
            /// <summary>
            /// Polls every 350 ms until the page reports the expected platform or the window closes
            /// or the workspace changes. Cancellation only updates the status text. The finally
            /// block marks the run finished and disposes the token source only when the window is
            /// already closed.
            /// </summary>
            internal async void Run() {
                const string cancelMessage = "Draft preparation cancelled.";
                CoreWebView2Environment studio; CoreWebView2 core; Uri target; string href; bool signInPage;
                // Host objects and web messages are turned off, and new-window requests are
                // swallowed, so the page cannot open popups or talk back to the app.
                try { studio = await owner.StudioEnvironmentAsync(workspace, platform); lifetime.Token.ThrowIfCancellationRequested(); await view.EnsureCoreWebView2Async(studio); lifetime.Token.ThrowIfCancellationRequested(); core=view.CoreWebView2; core.Settings.AreHostObjectsAllowed=false; core.Settings.IsWebMessageEnabled=false;
                    core.NewWindowRequested += (_,e)=>{e.Handled=true;return;}; core.NavigationStarting += OnNavigationStarting; core.Navigate(url);
                    while(!closed && workspace==owner.Wid) { await Task.Delay(350,lifetime.Token); var signInState=await ReadStudioDocument(core,StudioSignedIn); href=signInState; lifetime.Token.ThrowIfCancellationRequested();
                        // The signed-in probe comes back as a quoted JSON string, so it is
                        // compared with quotes added, for example "\"TikTok\"".
                        if(href == "\"" + platform + "\"") {
                            // For TikTok, being signed in is not enough: the page must also be the
                            // list page in queue mode or the embedded upload page. Otherwise it is
                            // sent back to the start URL and checked again.
                            if (platform != "TikTok" || (queue ? StudioListUrl("TikTok", core.Source) : IsEmbeddedTikTokUpload(core.Source))) break;
                            core.Navigate(url); continue;
                        }
                        // Treats a path containing login, challenge or checkpoint, an explicit
                        // signed-out reply, or the Google accounts host as a sign-in page. Only
                        // then is input enabled so the user can sign in.
                        signInPage=Uri.TryCreate(core.Source,UriKind.Absolute,out target)&&(target.AbsolutePath.IndexOf("login",StringComparison.OrdinalIgnoreCase)>=0||target.AbsolutePath.IndexOf("challenge",StringComparison.OrdinalIgnoreCase)>=0||target.AbsolutePath.IndexOf("checkpoint",StringComparison.OrdinalIgnoreCase)>=0||href=="\"signed-out:"+platform+"\""||target.Host=="accounts.google.com");
                        enable(signInPage); status.Text=signInPage?"Sign in to "+platform+" here to continue.":"Checking the "+platform+" session…"; }
                    lifetime.Token.ThrowIfCancellationRequested();
                    // A workspace switch ends the run quietly, without showing a message.
                    if(workspace!=owner.Wid)return;
                    preparing=true; enable(false); status.Text=queue?"Checking the scheduled posts…":"Preparing your draft…";
                    await prepare(core,lifetime.Token,ReportStatus); lifetime.Token.ThrowIfCancellationRequested();
                    preparing=false; ready=true; enable(true); progress.Visibility=Visibility.Collapsed; status.Text=readyLabel;
                } catch (OperationCanceledException) { if(!closed)status.Text=cancelMessage;
                } catch (Exception ex) { if(!closed){enable(false);progress.Visibility=Visibility.Collapsed;status.Text=(queue?"Studio check stopped. ":"Draft preparation stopped. ")+ex.Message;}
                } finally { finished = true; if (closed) lifetime.Dispose(); }
            }
        }
        private async Task<string> PrepareDraftAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string workspace, string expectedHandle, Video video, CancellationToken cancellation, Action<string> progress)
        {
            // Normalises the handle before checking it, for example " @My.Name " becomes
            // "my.name". It must then be 2 to 24 characters of a-z, 0-9, dot or underscore.
            string handle = (expectedHandle??"").Trim().TrimStart('@').ToLowerInvariant();
            if (!Regex.IsMatch(handle,"\\A[a-z0-9._]{2,24}\\z")) throw new InvalidOperationException("Choose the TikTok account for this workspace.");
            // The passed video must still match a library entry by workspace, id and hash that is
            // neither removed nor awaiting review. A stale or edited copy is refused.
            if (video == null || video.WorkspaceId != workspace || video.RemovedFromLibrary || video.NeedsReview || !state.Videos.Any(v => v.WorkspaceId == workspace && v.Id == video.Id && v.Hash == video.Hash && !v.RemovedFromLibrary && !v.NeedsReview)) throw new InvalidOperationException("Choose a reviewed video in this workspace’s library.");
            string filename = EmbeddedDraftFilename(video); string tokenId = "mm-draft-" + Guid.NewGuid().ToString("N");
            string folder = DiaIo.Path.Combine(DiaIo.Path.GetTempPath(), tokenId);
            string staged = DiaIo.Path.Combine(folder, filename);
            // Any navigation at all sets the flag, so even a reload aborts the draft. The guard
            // also throws a cancellation when the active workspace has changed, and throws when
            // the page is no longer the embedded upload page.
            var serializer = new JavaScriptSerializer(); bool changed=false; EventHandler<CoreWebView2NavigationStartingEventArgs> stopNavigation=(_,e)=>{changed=true;}; Action noNavigation=()=>{cancellation.ThrowIfCancellationRequested(); if(Wid!=workspace)throw new OperationCanceledException(); if(changed||!IsEmbeddedTikTokUpload(core.Source))throw new InvalidOperationException("The TikTok upload page changed. Open the draft again.");};
            core.NavigationStarting+=stopNavigation;
            try {
                noNavigation(); progress("Checking the video and TikTok account…"); DiaIo.Directory.CreateDirectory(folder);
                // CreateNew fails if the file already exists. The copy runs on a worker thread
                // using 80 KB buffers.
                using (var stagedFile = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    await Task.Run(async () => { using (var source = OpenCalendarLease(video, false)) await source.CopyToAsync(stagedFile, 81920, cancellation); stagedFile.Flush(); }, cancellation);
                // Reopening with FileShare.Read keeps other writers out while TikTok reads the
                // file. This handle is closed when the using block exits, which happens before the
                // finally block deletes the file.
                using (var lockedFile = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    // Appends a call to the embedded script with the handle serialised as a
                    // JavaScript string literal.
                    string script; using (var reader = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight.TikTokDraftInput.js"))) script = reader.ReadToEnd() + "(" + serializer.Serialize(handle) + ")";
                    string objectId = null;
                    // Tries up to 80 times, 400 ms apart, to get a DOM node for the file input.
                    // The node is kept as a remote object under the tokenId group so it can be
                    // released later.
                    for (int attempt = 0; attempt < 80 && objectId == null; attempt++) {
                        noNavigation(); string json = await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", serializer.Serialize(new { expression = script, objectGroup = tokenId, returnByValue = false }));
                        DraftProtocolReply reply = serializer.Deserialize<DraftProtocolReply>(json); if (reply == null || reply.exceptionDetails != null || reply.result == null) throw new InvalidOperationException("TikTok's upload form could not be read.");
                        DraftRemoteValue remote = reply.result; if (remote.subtype == "node" && !string.IsNullOrEmpty(remote.objectId)) objectId = remote.objectId;
                        else if (remote.value == "different-account") throw new InvalidOperationException("TikTok Studio is signed in to a different account. Switch to @" + handle + " to prepare this draft.");
                        else if (remote.value == "sign-in" || remote.value == "wrong-page") throw new InvalidOperationException("Sign in to TikTok Studio for this workspace before preparing the draft.");
                        else if (remote.value == "already-attached") throw new InvalidOperationException("This form already contains a video. Open a fresh draft to attach another one.");
                        else await Task.Delay(400, cancellation);
                    }
                    // Reached when all 80 attempts returned some other value without producing a
                    // node.
                    if (objectId == null) throw new InvalidOperationException("TikTok Studio did not show both the expected profile and an available video input.");
                    noNavigation(); progress("Uploading " + filename + " to @" + handle + "…"); await SetEmbeddedDraftFileAsync(core, objectId, staged);
                    // The check passes only on the upload path of the TikTok origin, with exactly
                    // one visible Draft.js caption editor, a visible leaf label equal to the
                    // filename, and a label of the form "Uploaded (…)".
                    string verify = "(name=>{\n            if(location.origin!=='https://www.tiktok.com'||!/^\\/tiktokstudio\\/upload\\/?$/.test(location.pathname))return false;\n            const visible=e=>e.getClientRects().length&&!e.closest('[hidden],[aria-hidden=true]')&&getComputedStyle(e).visibility!=='hidden';\n            const labels=[...document.querySelectorAll('span,p,div')].filter(e=>!e.children.length&&visible(e)).map(e=>e.textContent.trim());\n            const editors=[...document.querySelectorAll('div[contenteditable=true][role=combobox].public-DraftEditor-content')].filter(visible);\n            return editors.length===1 && labels.includes(name) && labels.some(t=>/^Uploaded\\s*\\([^)]{1,100}\\)$/i.test(t.normalize('NFKC')));\n        })(" + serializer.Serialize(filename) + ")";
                    // Polls up to 360 times at 500 ms, roughly three minutes. It re-checks for
                    // navigation after a success so a late page change is not reported as done.
                    for (int attempt = 0; attempt < 360; attempt++) { noNavigation(); if((await core.ExecuteScriptAsync(verify))=="true") { noNavigation(); return filename; }
                        await Task.Delay(500, cancellation); }
                    throw new InvalidOperationException("TikTok has not confirmed the video upload. Review its progress in this form.");
                }
            } finally { core.NavigationStarting-=stopNavigation; ReleaseEmbeddedDraftObjects(core, tokenId); try { if(DiaIo.File.Exists(staged))DiaIo.File.Delete(staged); if(DiaIo.Directory.Exists(folder))DiaIo.Directory.Delete(folder);} catch (DiaIo.IOException) { } catch (UnauthorizedAccessException) { } }
        }
        /// <summary>
        /// Refuses demo mode, a workspace that is not the active one, or a username that is not 2
        /// to 24 letters, digits, dots or underscores. The name is lowercased, and a session whose
        /// Open fails is disposed before the error is rethrown.
        /// </summary>
        private async Task<EmbeddedTikTokSession> OpenEmbeddedTikTokAsync(Window owner,string workspace, string username, CancellationToken token) {
            if (demo || workspace != Wid || !Regex.IsMatch(username ?? "", @"\A[a-zA-Z0-9._]{2,24}\z")) throw new InvalidOperationException("Choose the connected TikTok creator before opening this action.");
            var session = new EmbeddedTikTokSession(this, owner, workspace, username.ToLowerInvariant(), token, null, null, null); try { await session.Open(); return session; } catch { session.Dispose(); throw; }
        }
    }
}
