/*
 * Turns saved TikTok schedule corrections into replacement adapters, and drives the update panel's
 * check, download, import and install actions. The adapter builder opens at most one embedded
 * TikTok session per account id and adds each one to the caller's session list. Each adapter it
 * returns is tied to one verified local source video. The panel's fields, including its owner
 * window, are set from outside. Its operations go through a runner that allows one operation at a
 * time: the owner's non-null updateCancellation marks an operation in progress, and every
 * operation shares that source for cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one adapter per saved replacement whose action is in the plan and selected. The
        /// workspace must still be the active one, checked against Wid after the awaits. Any check
        /// that fails throws and stops the whole build, but sessions already opened stay in the
        /// caller's list.
        /// </summary>
        private async Task<List<IUnifiedCorrectionAdapter>> TikTokReplacementAdaptersAsync(string workspace, UnifiedCorrectionPlan plan, IEnumerable<string> selected, List<EmbeddedTikTokSession> sessions, CancellationToken token)
        {
            var adapters = new List<IUnifiedCorrectionAdapter>();
            // Case-insensitive keys, so account ids differing only in case share one session.
            var opened = new Dictionary<string, EmbeddedTikTokSession>(StringComparer.OrdinalIgnoreCase);
            foreach (var saved in NativeScheduleReplacementCoordinator.ReadSaved(Path.Combine(Store.DataDirectory, "native-replacements"), workspace))
            {
                var action = TikTokSavedCorrectionComposition.Action(workspace, saved);
                // A null selection means every plan action qualifies; a non-null one limits the
                // build to the listed ids.
                if (action == null || !plan.Actions.Any(a => a.Id == action.Id) || selected != null && !selected.Contains(action.Id)) continue;
                token.ThrowIfCancellationRequested();
                var request = saved.Request;
                // A correction whose source video is no longer in state is skipped.
                // SingleOrDefault throws if two videos of the workspace share the source hash.
                var video = state.Videos.SingleOrDefault(v => v.WorkspaceId == workspace && string.Equals(v.Hash, request.SourceSha256, StringComparison.OrdinalIgnoreCase)); if (video == null) continue;
                // The review source is copied first, then its hash is checked on a worker thread
                // against the saved request's hash.
                var source = CopyReviewSource(video); await Task.Run(() => VerifyReviewSourceHash(source, request.SourceSha256));
                EmbeddedTikTokSession s;
                // Later corrections for the same account reuse the session opened here.
                if (!opened.TryGetValue(request.AccountId, out s)) { s = await OpenEmbeddedTikTokAsync(this, workspace, request.AccountId, token); sessions.Add(s); opened.Add(request.AccountId, s); }
                var command = new NativeTikTokCommand(TikTokNativeCommand(s, workspace, request.AccountId));
                var page = s.PageId; var zone = await ReadTikTokQueueTimeZoneAsync(s);
                // The page id must parse as a Guid and the queue time zone must be non-blank, so a
                // half-loaded or different session is refused.
                if (Wid != workspace || !Guid.TryParse(page, out var creator) || string.IsNullOrWhiteSpace(zone)) throw new InvalidOperationException("Open the exact saved TikTok creator session before verifying this replacement.");
                // The verifier reads the creator's published videos when the provider asks, using
                // one shared client; the binding points at this one local source and hash.
                var client = TikTokClient(); var binding = TikTokReviewSourceBinding(workspace, request.AccountId, request.OldRemoteId, source);
                var verifier = TikTokPublishedEvidence(client, workspace, request.AccountId);
                // The provider gets the workspace's configured time zone and the zone read from
                // the live queue.
                var provider = new TikTokNativeReplacementProvider(command, Path.Combine(Store.DataDirectory, "native-tiktok-replacements"), workspace, request.AccountId, page, state.SettingsFor(workspace).TimeZoneId, zone, true, binding, null, command, verifier);
                adapters.Add(new TikTokUnifiedReplacementAdapter(request, new NativeScheduleReplacementCoordinator(Path.Combine(Store.DataDirectory, "native-replacements"), provider), provider));
            }
            return adapters;
        }

        private sealed class UpdatesPanel
        {
            public TextBlock status;
            public Button check;
            public Button download;
            public Button import;
            public Button cancel;
            public Action enabled;
            public Func<Func<CancellationToken, Task>, Task> run;
            public MainWindow owner;

            public void RefreshUpdatePanel()
            {
                // Once an update is staged, the same button installs it instead of downloading.
                download.Content = owner.stagedUpdate == null ? "Download & restart" : "Install and restart";
                check.IsEnabled = UpdateTrust.IsConfigured && !owner.demo && owner.updateCancellation == null;
                import.IsEnabled = UpdateTrust.IsConfigured && !owner.demo && owner.updateCancellation == null;
                // Download needs a checked or staged update, and no running operation.
                download.IsEnabled = !owner.demo && owner.updateCancellation == null && (owner.checkedUpdate != null || owner.stagedUpdate != null);
            }
            public async Task RunUpdateOperationAsync(Func<CancellationToken, Task> operation)
            {
                // A second request while one runs, or after the window began closing, is dropped
                // silently.
                if (owner.updateCancellation != null || owner.updatesWindowClosing) return;
                // enabled is called so buttons reflect the running state before the operation
                // starts.
                owner.updateCancellation = new CancellationTokenSource(); cancel.Content = "Cancel"; cancel.IsEnabled = true; cancel.Visibility = Visibility.Visible; enabled();
                try
                {
                    // Cancellation and other failures end as status text and are not rethrown to
                    // the caller.
                    try { await operation(owner.updateCancellation.Token); }
                    catch (OperationCanceledException) { status.Text = "Update preparation cancelled. Your installed app is unchanged."; }
                    catch (Exception e) { status.Text = "Update needs attention: " + e.Message; }
                }
                finally
                {
                    // Install disabled the window; if it failed or was cancelled before closing,
                    // the UI and timer are restored here.
                    if (owner.updateInstalling && !owner.updatesWindowClosing)
                    {
                        owner.updateInstalling = false; owner.busy = false; owner.workspacePicker.IsEnabled = true; owner.IsEnabled = true; owner.timer.Start();
                    }
                    // Clearing the source is what lets the next operation start.
                    owner.updateCancellation.Dispose(); owner.updateCancellation = null; cancel.Visibility = Visibility.Collapsed; enabled();
                }
            }
            public async Task RunCheckAsync()
            {
                await run(CheckForUpdateAsync);
            }
            public void CancelUpdate(object sender, RoutedEventArgs e)
            {
                if (owner.updateCancellation == null) return;
                // Cancellation is cooperative: the operation stops at its next token check.
                cancel.IsEnabled = false; cancel.Content = "Cancelling…"; owner.updateCancellation.Cancel();
            }
            public async Task CheckForUpdateAsync(CancellationToken token)
            {
                status.Text = "Checking the signed release…";
                owner.SetCheckedUpdate(await new UpdateClient().CheckAsync(token));
                status.Text = owner.checkedUpdate == null ? "This signed feed has no newer release." : "Version " + owner.checkedUpdate.Version + " is available. " + owner.checkedUpdate.Notes;
            }
            public async Task DownloadCheckedUpdateAsync(CancellationToken token)
            {
                // The restart precondition is rechecked before each step, since awaits and the
                // dialog let state change.
                owner.EnsureUpdateCanRestart();
                if (owner.stagedUpdate == null)
                {
                    status.Text = "Downloading and verifying the update…";
                    // Staging happens only once; a later click skips straight to the confirmation.
                    owner.SetStagedUpdate(await new UpdateClient().StageAsync(owner.checkedUpdate, AppDomain.CurrentDomain.BaseDirectory, token));
                }
                token.ThrowIfCancellationRequested();
                owner.EnsureUpdateCanRestart();
                status.Text = "Verified update " + owner.stagedUpdate.Version + " is ready.";
                // Declining keeps the staged update, so the next click asks again without
                // downloading.
                if (UiNotice.Show(owner, "Save your workspace and restart to install version " + owner.stagedUpdate.Version + "? The previous application files will be retained for rollback.", "Install verified update", MessageBoxButton.YesNo, MessageBoxImage.Question, "Install and restart") != MessageBoxResult.Yes) return;
                token.ThrowIfCancellationRequested();
                owner.EnsureUpdateCanRestart();
                // Locks the window and saves state before preparing, so the helper runs with the
                // workspace on disk.
                owner.updateInstalling = true; owner.busy = true; owner.workspacePicker.IsEnabled = false; owner.IsEnabled = false; owner.timer.Stop(); Store.Save(owner.state);
                // The prepared launch is cached across attempts and carries this process's id for
                // the helper.
                if (owner.preparedUpdateLaunch == null) owner.preparedUpdateLaunch = await Task.Run(() => new UpdateClient().PrepareApply(owner.stagedUpdate, AppDomain.CurrentDomain.BaseDirectory, Process.GetCurrentProcess().Id));
                token.ThrowIfCancellationRequested();
                owner.EnsureUpdateCanRestart();
                var helper = Process.Start(owner.preparedUpdateLaunch);
                // This throw reaches the runner's catch, whose finally unlocks the window because
                // updateInstalling is still set.
                if (helper == null) throw new InvalidOperationException("The update helper did not start. Midnight remains open.");
                // The flag is set before Close so the closing path knows state was already saved.
                owner.updateClosingSaved = true; owner.Close();
            }

            /// <summary>
            /// Imports a manifest and package chosen with the two dialogs; both must hold file
            /// names before StagePackageAsync runs through the panel's runner.
            /// </summary>
            internal sealed class SignedPackageImport
            {
                public UpdatesPanel panel;
                public Microsoft.Win32.OpenFileDialog manifest;
                public Microsoft.Win32.OpenFileDialog zip;
                public async Task StagePackageAsync(CancellationToken token)
                {
                    panel.status.Text = "Verifying the signed patch…";
                    // On success the staged update switches the download button to its install
                    // label once the panel refreshes.
                    panel.owner.SetStagedUpdate(await new UpdateClient().StagePackageAsync(manifest.FileName, zip.FileName, AppDomain.CurrentDomain.BaseDirectory, token));
                    panel.status.Text = "Verified update " + panel.owner.stagedUpdate.Version + " is ready. Choose Install and restart to apply.";
                }
            }
        }
    }
}
