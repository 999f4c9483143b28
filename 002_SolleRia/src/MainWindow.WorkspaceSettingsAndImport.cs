/*
 * Builds the workspace settings panel, imports chosen video files behind a modal progress window,
 * merges the results of a background folder scan back into live state, and assembles schedule
 * snapshots for health text and conflict audits. Imports run from ChooseVideoFiles into
 * ImportSelectedFiles, which can loop to retry files that failed. Schedule data flows from
 * ScheduleSnapshots into ScheduleHealth and PlanningSnapshots, and both feed Audit. Many handlers
 * capture the workspace id when they start and compare it with Wid later, so that work begun for
 * one workspace does not act on another the user has switched to. Every dialog here is created
 * through Dialog, which limits its height to the main window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds two columns: the left holds channel voice, the watched folder and auto-drafting,
        /// and the right holds the AI connection and tools. The save and AI handlers compare the
        /// captured workspace with Wid, so a panel left open after a workspace switch does nothing.
        /// </summary>
        private void WorkspaceSettingsPanel(StackPanel pane, string workspace, Settings preferences)
        {
            StackPanel left = new StackPanel();
            StackPanel right = new StackPanel();
            pane.Children.Add(SettingsColumns(left, right));

            TextBlock sourceTitle = Text("Channel voice & videos", 13, Ink, true);
            sourceTitle.Margin = new Thickness(0, 0, 0, 16);
            left.Children.Add(sourceTitle);
            TextBox folder = Input(preferences.Folder);
            AutomationProperties.SetName(folder, "Video folder");
            DockPanel folderRow = new DockPanel();
            // Browsing only fills the text box; nothing is stored in preferences until the save
            // action runs.
            Button browse = SettingsAction("Browse", delegate
            {
                using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
                    if (dialog.ShowDialog() == Forms.DialogResult.OK) folder.Text = dialog.SelectedPath;
            });
            browse.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(browse, Dock.Right);
            folderRow.Children.Add(browse);
            folder.Margin = new Thickness(0);
            folderRow.Children.Add(folder);
            TextBox voice = Input(preferences.BrandVoice);
            voice.AcceptsReturn = true;
            voice.TextWrapping = TextWrapping.Wrap;
            voice.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            voice.Height = 82;
            SettingsField(left, "How should your channel sound?", voice);
            SettingsField(left, "Watch a video folder", folderRow);
            CheckBox autoInspect = new CheckBox
            {
                Content = Text("Draft captions for new videos automatically", 12, Ink, false),
                IsChecked = preferences.AutoInspectVideos
            };
            left.Children.Add(autoInspect);
            TextBlock sourceHelp = Text("New videos use four sampled frames and your AI provider’s billing.", AccountBodySize, Muted, false);
            sourceHelp.Margin = new Thickness(0, 5, 0, 14);
            left.Children.Add(sourceHelp);
            left.Children.Add(SettingsAction("Save workspace preferences", delegate
                {
                    // The preferences object belongs to the workspace that was shown when the
                    // panel was built, so if another workspace is now active the save is skipped.
                    if (workspace != Wid) return;
                    preferences.Folder = folder.Text.Trim();
                    // The voice comparison uses the untrimmed text, while the folder is trimmed. A
                    // changed voice is copied into SetupDirection and the stored setup topic and
                    // tones are cleared.
                    bool changedVoice = preferences.BrandVoice != voice.Text;
                    if (changedVoice)
                    {
                        preferences.SetupDirection = voice.Text;
                        preferences.SetupTopic = null;
                        preferences.SetupTones = null;
                    }
                    preferences.BrandVoice = voice.Text;
                    // IsChecked is a nullable bool, so an indeterminate box is stored as false.
                    preferences.AutoInspectVideos = autoInspect.IsChecked == true;
                    Log("Saved AI and workspace preferences.");
                    Notify("Workspace preferences saved.");
                }, true));

            right.Children.Add(Text("AI connection", 13, Ink, true));
            TextBlock provider = Text("", 12, Muted, false);
            provider.Margin = new Thickness(0, 8, 0, 10);
            // A closure, run once now and again after the provider is configured. A blank provider
            // or "None" shows the AI-off text; otherwise a provider A with model B shows "A · B",
            // and with no model just "A".
            Action updateProvider = delegate
            {
                provider.Text = string.IsNullOrWhiteSpace(preferences.Provider) || preferences.Provider == "None"
                    ? "AI is off. You can import and schedule videos now."
                    : preferences.Provider + (string.IsNullOrWhiteSpace(preferences.ProviderModel) ? "" : " · " + preferences.ProviderModel);
            };
            updateProvider();
            right.Children.Add(provider);
            right.Children.Add(SettingsAction("Choose AI service", delegate
            {
                if (workspace != Wid) return;
                // Demo mode and a missing ConfigureAi delegate each stop with a notice before any
                // configuration runs.
                if (demo) { UiNotice.Show(this, "Open Midnight normally to configure your AI provider.", "Demonstration mode"); return; }
                if (ConfigureAi == null) { UiNotice.Show(this, "AI provider setup is unavailable in this build.", "AI provider"); return; }
                ConfigureAi(this, state);
                // After configuration, the automatic review block for this workspace is cleared,
                // state is saved, and the label is refreshed from the updated preferences.
                ClearAutomaticReviewServiceBlock(workspace);
                Save();
                updateProvider();
            }));
            WrapPanel workspaceTools = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            workspaceTools.Children.Add(SettingsAction("New workspace", delegate { NewWorkspace(); }));
            workspaceTools.Children.Add(SettingsAction("Open app data folder", delegate
            {
                // The data directory is created first, so the folder can be opened even before
                // anything has been written to it.
                Directory.CreateDirectory(Store.DataDirectory);
                OpenFile(Store.DataDirectory);
            }));
            AddDesktopChatSettings(right, preferences);
            right.Children.Add(SettingsAction("Connect MM Web", delegate { ConnectWebCompanion(); }));
            right.Children.Add(SetupHint("Use the setup walkthrough to choose your channel direction, connect AI, and prepare a video."));
            right.Children.Add(SettingsAction("Open walkthrough", delegate { ResumeCreatorSetup(); }));
            right.Children.Add(new Expander { Header = "Workspace tools", Margin = new Thickness(0, 22, 0, 0), Content = workspaceTools, Foreground = Ink });
        }
        /// <summary>
        /// Shared text box factory; a null value becomes empty text, and callers override the
        /// default bottom-heavy margin where their layout needs it.
        /// </summary>
        private TextBox Input(string value)
        {
            return new TextBox
            {
                Text = value ?? "", FontSize = 12, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 6, 0, 15),
                BorderBrush = Hex("#D8E0EB"), BorderThickness = new Thickness(1)
            };
        }
        private void Import()
        {
            ChooseVideoFiles("Import completed videos", true);
        }

        /// <summary>
        /// Wid is captured before the file dialog opens, so the files go to the workspace that was
        /// active when the user started, even if it changes later. Returns false when the dialog is
        /// dismissed.
        /// </summary>
        bool ChooseVideoFiles(string title, bool multiple, Window owner = null, Action<Video> onImported = null)
        {
            string startedWorkspace = Wid;
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = title, Filter = "Video files|*.mp4;*.mov;*.m4v;*.webm;*.avi;*.mkv", Multiselect = multiple
            };
            if (dialog.ShowDialog(owner ?? this) != true) return false;
            return ImportSelectedFiles(startedWorkspace, dialog.FileNames, owner, onImported);
        }

        /// <summary>
        /// Runs one modal progress pass per loop iteration and may repeat it with only the failed
        /// paths. Returns true only when the last pass had no errors, was not cancelled, and at
        /// least one file was added or already present.
        /// </summary>
        bool ImportSelectedFiles(string workspace, string[] paths, Window owner, Action<Video> onImported)
        {
            // These counters live outside the loop, so a retry pass adds to the earlier totals and
            // the final report and return value cover every pass.
            int added = 0, existing = 0;
            bool retryPrompted;
            do
            {
                // Error lists are rebuilt on each pass, so a retry offers only the files that are
                // still failing.
                List<string> errors = new List<string>(), unreadable = new List<string>();
                using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                FolderProgress progress = AccountProgressWithStatus("Importing videos", "Opening selected video…", cancel, out TextBlock message);
                progress.Owner = owner ?? this;
                bool finished = false;
                // Closing is refused until the loop sets finished; stopping early goes through the
                // cancellation token instead.
                progress.Closing += (sender, e) => { if (!finished) e.Cancel = true; };
                // The work starts on ContentRendered so the window is already visible before the
                // first file is opened; ShowDialog below blocks until the loop closes the window.
                progress.ContentRendered += async delegate
                {
                    for (int index = 0; index < paths.Length; index++)
                    {
                        if (cancel.IsCancellationRequested) break;
                        Dispatcher.Invoke(() => message.Text = "Opening " + Path.GetFileName(paths[index]) + "…");
                        Video video = null;
                        Exception failure = null;
                        try
                        {
                            // ConfigureAwait(false) lets the rest of the loop run off the UI
                            // thread, which is why each UI update goes through Dispatcher.Invoke.
                            // A null result from Engine.Import is counted below as already in the
                            // library.
                            video = await Task.Run(() => Engine.Import(state, paths[index], workspace, cancel.Token)).ConfigureAwait(false);
                            if (video != null) await AutoInspectImportedVideo(video, workspace);
                        }
                        catch (OperationCanceledException) { break; }
                        catch (Exception ex) { failure = ex; }
                        Dispatcher.Invoke(() =>
                        {
                            if (failure != null)
                            {
                                // Any other exception records the file name with a fixed message,
                                // and the full path is kept in unreadable for a possible retry;
                                // the exception text itself is not shown.
                                errors.Add(Path.GetFileName(paths[index]) + ": opened as inaccessible metadata");
                                unreadable.Add(paths[index]);
                            }
                            else if (video == null) existing++;
                            else { added++; if (Wid == workspace) onImported?.Invoke(video); }
                        });
                        // A short delay yields between files before the next one is opened.
                        await Task.Delay(1);
                    }
                    finished = true;
                    Dispatcher.Invoke(progress.Close);
                };
                progress.ShowDialog();
                Render();
                // With 2 added and 1 existing this reads "2 added to the library · 1 already in
                // the library."; a cancelled run gets "Import cancelled. " in front.
                string report = (cancel.IsCancellationRequested ? "Import cancelled. " : "") + added +
                    " added to the library" + (existing > 0 ? " · " + existing + " already in the library" : "") + ".";
                Notify(report);
                retryPrompted = false;
                if (errors.Count > 0)
                {
                    string details = report + "\n\n" + string.Join("\n", errors);
                    // Retry is offered only when every error has an unreadable path, the run was
                    // not cancelled, and the workspace is unchanged; otherwise a plain warning is
                    // shown.
                    if (unreadable.Count == errors.Count && !cancel.IsCancellationRequested && Wid == workspace)
                    {
                        MessageBoxResult action = UiNotice.Show(owner ?? this, details, "Some videos couldn’t be imported",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning, "Retry failed files");
                        if (action == MessageBoxResult.Yes)
                        {
                            // Choosing Yes replaces paths with the failed ones, and the continue
                            // below starts a new pass with a fresh token and progress window.
                            paths = unreadable.ToArray();
                            retryPrompted = true;
                        }
                    }
                    else UiNotice.Show(owner ?? this, details, "Video import needs attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                if (retryPrompted) continue;
                // Metadata is queued only once, after the last pass, and only if any pass added a
                // video.
                if (added > 0) QueueImportedMetadata(workspace);
                return errors.Count == 0 && !cancel.IsCancellationRequested && added + existing > 0;
                }
            } while (retryPrompted);
            return false;
        }
        private void ChooseFolder()
        {
            // The folder is saved before it is scanned, so the scan works from the persisted choice.
            using (Forms.FolderBrowserDialog d = new Forms.FolderBrowserDialog()) if (d.ShowDialog() == Forms.DialogResult.OK) { state.Settings.Folder = d.SelectedPath; Save(); ScanNewVideosAsync(true); }
        }

        /// <summary>
        /// Convenience overload without a recovery map; its relocation count is discarded.
        /// </summary>
        public static void MergeFolderScan(AppState current, AppState snapshot, string workspaceId, int activityBefore)
        {
            MergeFolderScan(current, snapshot, workspaceId, activityBefore, null);
        }

        /// <summary>
        /// snapshot is the state a background scan worked on, and activityBefore is how many
        /// activity entries it had when the scan began. Scan findings are copied into current
        /// without overwriting changes made there meanwhile. Returns how many videos were pointed
        /// at a recovered path.
        /// </summary>
        internal static int MergeFolderScan(AppState current, AppState snapshot, string workspaceId, int activityBefore,
            IDictionary<string, string> recoveredFrom)
        {
            int relocated = 0;
            // A scan keeps its discovery baseline. Imports or folder changes made
            // while hashing belong to current and must not be erased.
            List<Video> discovered = snapshot.Videos.Where(v => v.WorkspaceId == workspaceId &&
                !current.Videos.Any(old => old.WorkspaceId == workspaceId && old.Hash == v.Hash)).ToList();
            foreach (Video existing in current.Videos.Where(v => v.WorkspaceId == workspaceId))
            {
                Video scanned = snapshot.Videos.FirstOrDefault(v => v.WorkspaceId == workspaceId && v.Id == existing.Id);
                if (scanned != null)
                {
                    // The scan can only raise NeedsReview; it never clears a flag set in current.
                    if (scanned.NeedsReview) existing.NeedsReview = true;
                    string missingFrom;
                    // A path is moved only when the video's id is in the recovery map, its hash
                    // matches the scan, its current path still equals the missing path recorded
                    // for it, and no other video in current with a different hash already uses the
                    // new path.
                    if (recoveredFrom != null && recoveredFrom.TryGetValue(existing.Id, out missingFrom) && existing.Hash == scanned.Hash &&
                        string.Equals(existing.Path, missingFrom, StringComparison.OrdinalIgnoreCase) &&
                        !current.Videos.Any(v => v.WorkspaceId == workspaceId && v.Hash != scanned.Hash &&
                            string.Equals(v.Path, scanned.Path, StringComparison.OrdinalIgnoreCase)))
                    {
                        existing.Path = scanned.Path;
                        existing.Length = scanned.Length;
                        existing.ModifiedUtc = scanned.ModifiedUtc;
                        Engine.LogSourceRecovery(current, existing);
                        relocated++;
                    }
                }
            }
            current.Videos.AddRange(discovered);
            // Only a scan result of "Needs attention" is copied onto a post, along with its error;
            // other statuses in current are left as they are.
            foreach (ScheduledPost existingPost in current.Posts.Where(p => p.WorkspaceId == workspaceId))
            {
                ScheduledPost scanned = snapshot.Posts.FirstOrDefault(p => p.WorkspaceId == workspaceId && p.Id == existingPost.Id);
                if (scanned != null && scanned.Status == "Needs attention")
                {
                    existingPost.Status = scanned.Status;
                    existingPost.Error = scanned.Error;
                }
            }
            // Skip takes just the entries the scan appended. Each is added unless current already
            // has one with the same workspace and message whose time is within the last minute of
            // now.
            List<ActivityEntry> newActivity = snapshot.Activity.Skip(activityBefore).Where(a => a.WorkspaceId == workspaceId).ToList();
            foreach (ActivityEntry entry in newActivity)
                if (!current.Activity.Any(a => a.WorkspaceId == entry.WorkspaceId && a.Message == entry.Message &&
                    a.Utc > DateTime.UtcNow.AddMinutes(-1))) current.Activity.Add(entry);
            return relocated;
        }

        /// <summary>
        /// Opens the caption editor for the first video in this workspace that still needs
        /// scanning; the busy label depends on auto-drafting being on and demo mode being off.
        /// </summary>
        async void Scan()
        {
            Video v = Videos.FirstOrDefault(x => NeedsScanning(x));
            if (v == null) { Notify("No inspectable video is waiting in this workspace."); return; }
            OpenCaptionEditor(v, true,
                state.Settings.AutoInspectVideos && !demo ? "Writing details and a caption…" : "Add details & caption…", null);
        }
        /// <summary>
        /// Outside demo mode this returns the real YouTube snapshots. In demo mode it builds a
        /// single YouTube snapshot from demo remote videos that are private and have a publish
        /// time, or returns an empty list when there is no demo account or the workspace is not the
        /// active one.
        /// </summary>
        private List<ExternalScheduleSnapshot> ScheduleSnapshots(string workspace)
        {
            if (!demo) return ExternalScheduleAudit.GetYouTubeSnapshots(workspace);
            if (demoAccount == null || workspace != Wid) return new List<ExternalScheduleSnapshot>();
            return new List<ExternalScheduleSnapshot>
            {
                new ExternalScheduleSnapshot
                {
                    // A demo reservation is verified only if the video was available on the last
                    // sync and has a verification time set.
                    WorkspaceId = workspace, Platform = "YouTube", ObservedUtc = demoAccount.LastSyncUtc, Complete = true,
                    Reservations = demoRemoteVideos.Where(v => v.PrivacyStatus == "private" && v.PublishAtUtc.HasValue)
                        .Select(v => new ExternalScheduleReservation
                        {
                            RemoteId = v.Id, Utc = DateTime.SpecifyKind(v.PublishAtUtc.Value, DateTimeKind.Utc),
                            Verified = !v.UnavailableOnLastSync && v.VerifiedUtc != DateTime.MinValue
                        }).ToList()
                }
            };
        }

        /// <summary>
        /// Produces a one-line status such as "YouTube: 1 cached video · 3 exact schedule targets ·
        /// cache ready for conflict checks." Exceptions are returned as text, so the audit dialog
        /// that includes this line still opens.
        /// </summary>
        string ScheduleHealth()
        {
            AccountIdentity account = ConnectedIdentity();
            if (account == null) return "YouTube is not connected to schedule checks.";
            try
            {
                ExternalScheduleSnapshot snapshot = ScheduleSnapshots(Wid).FirstOrDefault(s => s.Platform == "YouTube");
                bool fresh = Engine.IsExternalSnapshotFresh(snapshot);
                int cached = ConnectedVideos().Count, reservations = RemoteSchedule().Count;
                return "YouTube: " + cached + (cached == 1 ? " cached video" : " cached videos") + " · " +
                    reservations + (reservations == 1 ? " exact schedule target" : " exact schedule targets") + " · " +
                    (fresh ? "cache ready for conflict checks" : "sync required before planning") + ".";
            }
            catch (Exception ex) { return "YouTube schedule checks need attention: " + ex.Message; }
        }

        /// <summary>
        /// Covers days inclusive from first, so Audit's 30 days from today end 29 days later. In
        /// demo mode, for the active workspace, incomplete snapshots are added for Facebook or
        /// Instagram when the demo Meta identity has that id, and for any of the three platforms
        /// that has demo native schedule batches.
        /// </summary>
        private List<ExternalScheduleSnapshot> PlanningSnapshots(AppState saved, string workspace, DateTime first, int days)
        {
            if (!demo) return ExternalScheduleAudit.GetSnapshots(saved, workspace, first, first.AddDays(days - 1));
            List<ExternalScheduleSnapshot> snapshots = ScheduleSnapshots(workspace);
            if (workspace != Wid) return snapshots;
            foreach (string platform in new[] { "Facebook", "Instagram", "TikTok" })
            {
                List<NativeScheduleBatch> completed = demoNativeSchedules
                    .Where(b => b.WorkspaceId == workspace && b.Platform == platform).ToList();
                bool connected = demoMetaIdentity != null && ((platform == "Facebook" && !string.IsNullOrEmpty(demoMetaIdentity.PageId)) ||
                    (platform == "Instagram" && !string.IsNullOrEmpty(demoMetaIdentity.InstagramId)));
                if (connected || completed.Count > 0) snapshots.Add(new ExternalScheduleSnapshot
                    { WorkspaceId = workspace, Platform = platform, Complete = false });
            }
            return snapshots;
        }

        void Plan()
        {
            FillEmptyDates("All platforms");
        }

        void Audit()
        {
            // The audit covers today plus 29 days. Save and Render run before the message box, so
            // the window already shows the saved state while the result is open.
            List<string> conflicts = Engine.Audit(state, Wid, PlanningSnapshots(state, Wid, LocalNow().Date, 30));
            Save(); Render();
            UiNotice.Show(this, conflicts.Count == 0 ? "No conflicts found in local plans and available connected schedule data. " +
                ScheduleHealth() + " Publication is not confirmed." : string.Join(Environment.NewLine, conflicts),
                "Schedule audit", MessageBoxButton.OK, conflicts.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// AddWorkspace errors are shown in the dialog, and it stays open; an
        /// InvalidOperationException also selects the name for retyping. Only after a successful
        /// create is the pending Meta read cancelled, the new workspace selected, the page reset to
        /// Overview, and the shell rebuilt.
        /// </summary>
        private void NewWorkspace()
        {
            Window dialog = Dialog("New workspace", 460, 240);
            DockPanel root = new DockPanel { Margin = new Thickness(20, 16, 20, 16) };
            StackPanel bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            StackPanel form = new StackPanel();
            root.Children.Add(form);
            dialog.Content = root;
            form.Children.Add(Text("Workspace name", 13, Ink, true));
            TextBox name = Input("My new workspace");
            name.Margin = new Thickness(0, 6, 0, 4);
            AutomationProperties.SetName(name, "Workspace name");
            form.Children.Add(name);
            TextBlock feedback = Text("", 12, Muted, false);
            form.Children.Add(feedback);
            Workspace created = null;
            Button create = Button("Create workspace", delegate
            {
                try { created = state.AddWorkspace(name.Text); }
                catch (ArgumentException ex) { feedback.Text = ex.Message; name.Focus(); return; }
                catch (InvalidOperationException ex) { feedback.Text = ex.Message; name.Focus(); name.SelectAll(); return; }
                dialog.DialogResult = true;
            }, true, false);
            create.IsDefault = true; create.Margin = new Thickness(0);
            // Typing clears old feedback and disables Create while the name is blank; the
            // prefilled name keeps it enabled at first.
            name.TextChanged += delegate { feedback.Text = ""; create.IsEnabled = !string.IsNullOrWhiteSpace(name.Text); };
            Button cancel = Button("Cancel", dialog.Close, false, false);
            cancel.IsCancel = true;
            bottom.Children.Add(cancel);
            bottom.Children.Add(create);
            dialog.ContentRendered += delegate { name.Focus(); name.SelectAll(); };
            // created stays null when the dialog is closed with Cancel, so nothing changes in that
            // case.
            if (dialog.ShowDialog() != true || created == null) return;
            pendingMetaRead.Cancel();
            state.SelectWorkspace(created.Id); page = "Overview"; Log("Created workspace."); BuildShell();
        }
        /// <summary>
        /// Public access to the same themed dialog factory used inside this class.
        /// </summary>
        public Window CreateThemedDialog(string title, double width, double height) { return Dialog(title, width, height); }
        private Window PlatformDialog(string platform, string title, double width, double height)
        {
            // The cast holds because Dialog always builds a ThemedDialog.
            ThemedDialog dialog = (ThemedDialog)Dialog(title, width, height);
            dialog.HeaderPlatform = platform;
            return dialog;
        }
        private Window Dialog(string title, double width, double height)
        {
            // Height is the requested value, capped at the window height minus 40, but that cap
            // never goes below 280: a 600 request in a 500-high window gives 460, while a 200-high
            // window gives 280.
            ThemedDialog dialog = new ThemedDialog(this, title, width, Math.Min(height, Math.Max(280, ActualHeight - 40)));
            dialog.Loaded += delegate
            {
                // This deferred pass covers late-created or replaced visual
                // trees that were connected after the window itself loaded.
                dialog.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate
                {
                    // Run at Loaded priority after the dialog loads, so parts of the tree attached
                    // late are themed as well.
                    AppearancePreferences.ApplyTree(dialog);
                }));
            };
            return dialog;
        }
        private void CaptionDialog(Video v)
        {
            OpenCaptionEditor(v, false, null, null);
        }

        private void CommandImproveCaption()
        {
            // The chosen video opens in the caption editor with the same true flag that Scan
            // passes.
            ChooseCommandVideo("Improve a caption", v => OpenCaptionEditor(v, true, null, null));
        }
    }
}
