/*
 * Re-checks the destinations of a shared publishing batch that still await verification. It
 * matches each one against stored Instagram jobs or Facebook journal entries and records an
 * outcome for every exact match, without repeating any transfer. AiBatchSetup holds the controls
 * of the AI batch dialog. Its event handlers send every change through the update delegate, which
 * decides which platform tabs are visible and whether Start is enabled. CaptionPreparation reviews
 * a copy of each chosen video and applies and saves the result unless the source or workspace
 * changed in the meantime.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using QRCoder;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation;
using WinForms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using WpfImage = System.Windows.Controls.Image;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        // Reads existing operation records only; no upload or publication is repeated.
        private async Task VerifySharedMetaBatchAsync(SharedPublishingBatch plan)
        {
            // The workspace id is captured once so that the check after the await compares against
            // the workspace that was active when verification started.
            var workspace = Wid;
            // Returns silently when the plan belongs to another workspace, in demo mode, or while
            // another operation is busy.
            if (plan.WorkspaceId != workspace || demo || busy) return;
            await MetaOperation<SharedPublishingBatch>("Verify shared batch", "Reading existing operation records only. No upload or publication is repeated.", async ct =>
            {
                // The batch is loaded by id rather than taken from plan, so the destination states
                // examined are the stored ones.
                var batch = SharedBatches().Recover(workspace, plan.Id);
                foreach (var row in batch.Videos)
                {
                    // Only destinations still in NeedsVerification are examined; every other state
                    // is left as it is.
                    foreach (var destination in row.Destinations.Where(v => v.State == "NeedsVerification"))
                    {
                        // Cancellation is checked per destination, so outcomes already passed to
                        // Finish stay recorded.
                        ct.ThrowIfCancellationRequested();
                        SharedBatchOutcome outcome = null;
                        if (destination.Platform == "Instagram")
                        {
                            // A job counts only if account, operation id, source hash, target time
                            // and caption all match. The caption is the one SharedInstagramCaption
                            // builds from the Instagram caption, or from the general caption when
                            // that is null. Any mismatch leaves the destination unchanged.
                            var job = InstagramJobs().Read(workspace).FirstOrDefault(j => j.Request.InstagramId == destination.AccountId && j.Request.OperationId == destination.Id && j.Request.Source.Hash == row.Source.Hash && j.Request.TargetUtc == row.TargetUtc && j.Request.Caption == SharedInstagramCaption(row.InstagramCaption ?? row.Caption, row.Source.AiGenerated));
                            if (job != null)
                            {
                                // An AppScheduled job stays AppScheduled and a Published job
                                // becomes Confirmed; any other job status keeps NeedsVerification.
                                outcome = new SharedBatchOutcome
                                {
                                    WorkspaceId = workspace,
                                    Platform = destination.Platform,
                                    AccountId = destination.AccountId,
                                    SourceHash = row.Source.Hash,
                                    TargetUtc = row.TargetUtc,
                                    State = job.Status == "AppScheduled" ? "AppScheduled" : job.Status == "Published" ? "Confirmed" : "NeedsVerification",
                                    OperationId = job.Request.OperationId,
                                    RemoteId = job.RemoteId,
                                    Message = job.Message
                                };
                            }
                        }
                        else
                        {
                            // The pending entry is found by account, source hash and length; it
                            // must then also match target time, title and caption to be used.
                            var pending = FacebookJournal().GetPendingForSource(workspace, destination.AccountId, row.Source.Hash, row.Source.Length);
                            if (pending != null && pending.TargetUtc == row.TargetUtc && pending.Title == row.Title && pending.Caption == row.Caption)
                            {
                                // Only the journal state "Verified scheduled" confirms the
                                // destination; otherwise it stays NeedsVerification with a message
                                // pointing to Facebook's saved operation.
                                outcome = new SharedBatchOutcome
                                {
                                    WorkspaceId = workspace,
                                    Platform = destination.Platform,
                                    AccountId = destination.AccountId,
                                    SourceHash = row.Source.Hash,
                                    TargetUtc = row.TargetUtc,
                                    State = pending.State == "Verified scheduled" ? "Confirmed" : "NeedsVerification",
                                    OperationId = pending.OperationId,
                                    RemoteId = pending.VideoId,
                                    Message = pending.State == "Verified scheduled" ? "Saved exact Facebook schedule was confirmed by its publishing coordinator." : "Open Facebook's saved operation to reconcile; no transfer was repeated."
                                };
                            }
                        }
                        // Destinations with no matching record get no outcome and keep their
                        // current state.
                        if (outcome != null) SharedBatches().Finish(workspace, plan.Id, destination.Id, outcome);
                    }
                }
                await Task.FromResult(true);
                return batch;
            }, null, null, null);
            // The view is refreshed only if the user has not switched workspace during the
            // operation, and it reloads the batch so the outcomes written by Finish appear.
            if (Wid == workspace) ShowSharedMetaBatch(SharedBatches().Load(workspace, plan.Id));
        }

        private sealed partial class AiBatchSetup
        {
            /// <summary>
            /// This is the workspace the dialog was opened for; caption preparation compares it
            /// with manager.Wid to detect a switch.
            /// </summary>
            public string workspace;
            public Settings settings;
            /// <summary>
            /// Ids of the chosen videos; Start stays disabled while this is empty.
            /// </summary>
            public HashSet<string> selected;
            public Window w;
            /// <summary>
            /// Keyed by platform name; Update indexes "YouTube" and every BoardPlatformNames entry
            /// directly, so each needs a key here.
            /// </summary>
            public Dictionary<string, CheckBox> destinations;
            public TextBlock count;
            public List<CheckBox> checks;
            public TextBlock emptyTab;
            /// <summary>
            /// Keyed by every BoardPlatformNames entry, like tabButtons, because ShowTab and Update
            /// index both without checking.
            /// </summary>
            public Dictionary<string, StackPanel> platformPanels;
            public Dictionary<string, Button> tabButtons;
            /// <summary>
            /// Null means no platform tab is shown and the empty placeholder is visible.
            /// </summary>
            public string activeTab;
            /// <summary>
            /// Handlers call these delegates instead of the methods, so whatever is assigned to
            /// them runs on every change.
            /// </summary>
            public Action<string> showTab;
            public CheckBox fbAi;
            public ComboBox audience;
            public ComboBox synthetic;
            public TextBlock missingDefaults;
            public CheckBox unlinked;
            public CheckBox ai;
            public TextBlock aiNote;
            public Button start;
            public Action update;
            public MainWindow manager;

            public bool IsWorkspace(Workspace item)
            {
                return item.Id == workspace;
            }

            /// <summary>
            /// Disabled check boxes are skipped, so unavailable items never become checked;
            /// ClearAll, by contrast, unchecks all of them.
            /// </summary>
            public void SelectAll()
            {
                foreach (CheckBox check in checks.Where(c => c.IsEnabled))
                    check.IsChecked = true;
            }

            public void ClearAll()
            {
                foreach (CheckBox check in checks)
                    check.IsChecked = false;
            }

            /// <summary>
            /// Passing null hides every platform panel and shows the placeholder. A name not in
            /// BoardPlatformNames also hides every panel but keeps the placeholder collapsed.
            /// </summary>
            public void ShowTab(string name)
            {
                activeTab = name;
                emptyTab.Visibility = name == null ? Visibility.Visible : Visibility.Collapsed;
                foreach (string platform in BoardPlatformNames)
                {
                    bool shown = name == platform;
                    platformPanels[platform].Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
                    ThemeResources.SetButtonSelection(tabButtons[platform], shown);
                    AutomationProperties.SetHelpText(tabButtons[platform], shown ? "Showing settings for " + platform : "Show settings for " + platform);
                }
            }

            /// <summary>
            /// Does nothing in demo mode; load errors are shown as a notice instead of propagating.
            /// </summary>
            public void OpenHistory()
            {
                if (manager.demo) return;
                try
                {
                    SharedPublishingBatch shared = manager.SharedBatches().Latest(workspace);
                    BatchPublishingPlan plan = manager.BatchStore().LoadLatest(workspace);
                    // When both kinds of batch exist, the newer one is opened, and on equal
                    // CreatedUtc the shared batch wins. The dialog is closed before the report is
                    // shown.
                    if (shared != null && (plan == null || shared.CreatedUtc >= plan.CreatedUtc))
                    {
                        w.Close();
                        manager.ShowSharedMetaBatch(manager.SharedBatches().Recover(workspace, shared.Id));
                    }
                    else if (plan != null)
                    {
                        w.Close();
                        manager.ShowBatchReport(plan);
                    }
                    else
                    {
                        UiNotice.Show(w, "No saved AI batches for this creator.", "AI batch history");
                    }
                }
                catch (Exception ex)
                {
                    UiNotice.Show(w, ex.Message, "AI batch history");
                }
            }

            /// <summary>
            /// Start needs selected videos and at least one checked destination. When YouTube is
            /// checked, it also needs both default combos above index 0, or the multi-destination
            /// case without saved defaults. Example: YouTube and Facebook checked,
            /// AutoPublishDefaultsSet false, combos at 0 gives needsDefaults true, so the warning
            /// shows but Start stays enabled. YouTube alone with combos at 0 leaves Start disabled.
            /// </summary>
            public void Update()
            {
                int checkedCount = destinations.Values.Count(c => c.IsChecked == true);
                bool youTube = destinations["YouTube"].IsChecked == true;
                foreach (string platform in BoardPlatformNames)
                {
                    bool enabled = destinations[platform].IsChecked == true;
                    tabButtons[platform].IsEnabled = enabled;
                    tabButtons[platform].Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
                }
                // If the active tab was just hidden, the first enabled platform is shown instead,
                // or the placeholder when none is enabled.
                if (activeTab == null || !tabButtons[activeTab].IsEnabled)
                    showTab(BoardPlatformNames.FirstOrDefault(name => tabButtons[name].IsEnabled));
                aiNote.Visibility = ai.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                bool defaultsChosen = audience.SelectedIndex > 0 && synthetic.SelectedIndex > 0;
                bool needsDefaults = checkedCount > 1 && !settings.AutoPublishDefaultsSet;
                missingDefaults.Visibility = youTube && needsDefaults && !defaultsChosen ? Visibility.Visible : Visibility.Collapsed;
                start.IsEnabled = selected.Count > 0 && checkedCount > 0 && (!youTube || defaultsChosen || needsDefaults);
            }

            /// <summary>
            /// Every check, uncheck and combo change handler recomputes the whole dialog state
            /// through update.
            /// </summary>
            public void OnCheckedChanged(object sender, RoutedEventArgs e)
            {
                update();
            }

            public void OnUncheckedChanged(object sender, RoutedEventArgs e)
            {
                update();
            }

            public void OnAudienceSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                update();
            }

            public void OnSyntheticSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                update();
            }

            private static bool IsChecked(KeyValuePair<string, CheckBox> p)
            {
                return p.Value.IsChecked == true;
            }

            private static string KeyOf(KeyValuePair<string, CheckBox> p)
            {
                return p.Key;
            }

            /// <summary>
            /// True when the video is flagged for review or its hash fails
            /// BatchPublishingPlanner.Sha.
            /// </summary>
            private static bool NeedsReviewOrUnhashed(Video v)
            {
                return v.NeedsReview || !BatchPublishingPlanner.Sha(v.Hash);
            }

            private static string IdOf(Video v)
            {
                return v.Id;
            }

            private static string HashOf(Video v)
            {
                return v.Hash;
            }

            internal sealed class ChosenVideos
            {
                public AiBatchSetup setup;
                public List<Video> chosen;

                public bool IsSelected(Video v)
                {
                    // Membership is tested by video id against the dialog's selected set.
                    return setup.selected.Contains(v.Id);
                }

                public Task<AccountIdentity> EnableYouTubeScheduling(CancellationToken token)
                {
                    // The call always uses the dialog's workspace, not the window's current one.
                    return AccountConnections.EnableYouTubeSchedulingAsync(setup.workspace, token);
                }
            }

            internal sealed class MetadataApproval
            {
                /// <summary>
                /// These settings are passed unchanged to every review during caption preparation.
                /// </summary>
                public Settings approvedMetadata;
            }

            internal sealed class CaptionPreparation
            {
                public MetadataApproval approval;
                public ChosenVideos choice;
                public AiBatchSetup setup;
                public TextBlock progress;

                /// <summary>
                /// Videos are reviewed one at a time on a copy. The result is applied only if the
                /// workspace, hash, title, caption and AI flag are unchanged and the metadata names
                /// the same video, workspace and hash. A mismatch throws and stops the loop, but
                /// earlier videos remain saved. Progress reads like "Preparing 2 of 5 · title".
                /// </summary>
                public async Task<string> PrepareAsync(CancellationToken token)
                {
                    int index = 0;
                    foreach (Video video in choice.chosen)
                    {
                        if (progress != null)
                            progress.Text = "Preparing " + (++index) + " of " + choice.chosen.Count + " · " + setup.manager.DisplayTitle(video);
                        token.ThrowIfCancellationRequested();
                        Video copy = setup.manager.CopyReviewSource(video);
                        VideoReviewMetadata metadata = await setup.manager.ReviewSourceAsync(copy, approval.approvedMetadata, token, null);
                        if (setup.manager.Wid != setup.workspace || video.Hash != copy.Hash || video.Title != copy.Title || video.Caption != copy.Caption || video.AiGenerated != copy.AiGenerated || metadata.VideoId != video.Id || metadata.WorkspaceId != setup.workspace || metadata.SourceHash != video.Hash)
                            throw new InvalidOperationException("The selected video changed during caption preparation. Review it in Video Library.");
                        setup.manager.ApplyReviewedMetadata(video, metadata);
                        // Saving after each video keeps finished work if a later one fails or is
                        // cancelled.
                        setup.manager.Save();
                    }
                    return "Ready";
                }

                /// <summary>
                /// Set this before PrepareAsync to get progress text; leaving it null skips
                /// progress updates.
                /// </summary>
                public void SetProgress(TextBlock message)
                {
                    progress = message;
                }
            }
        }
    }
}
