 /*
  * Runs the window's periodic background tick, loads cached or freshly extracted video preview
  * frames, and drives the dialog that queues a later Instagram release to replace an old post. The
  * tick and the replacement save both check the window's busy flag and disable the workspace
  * picker while they run, so neither starts while the other holds the flag. The tick scans the
  * watched folder against a deep copy of state on a worker thread. It then merges the result into
  * the live state, saves and renders on the UI thread. The replacement save re-checks the active
  * workspace and publishing identity after its await before queuing.
  */
 using System;
 using System.ComponentModel;
 using System.Collections.Generic;
 using System.Data;
 using System.Diagnostics;
 using System.IO;
 using System.IO.Compression;
 using System.Linq;
 using System.Net.Http;
 using System.Runtime.CompilerServices;
 using System.Runtime.InteropServices;
 using System.Security.Cryptography;
 using System.Threading;
 using System.Threading.Tasks;
 using System.Web.Script.Serialization;
 using System.Windows;
 using System.Windows.Controls;
 using System.Windows.Documents;
 using System.Windows.Media.Imaging;
 using Microsoft.Win32;
 using Microsoft.Web.WebView2.Core;
 using Microsoft.Web.WebView2.Wpf;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        async Task Scheduler(object sender, EventArgs e)
        {
            // Skips the whole tick while another operation, demo mode, a command release, board
            // scheduling selection or visual review opening is in progress; the timer tries again
            // on its next tick.
            if (busy || demo || commandReleaseRunning || boardSchedulingSelection || visualReviewOpening) return;
            var recoveryWasDue = await RunDueCommandRecovery();
            // Recovery takes priority: if it was due, this tick stops without scanning. The flags
            // are checked again because they can change during the await.
            if (recoveryWasDue || busy || boardSchedulingSelection || visualReviewOpening) return;
            busy = true;
            SetProcessingFlag(ref backgroundTickRunning, true);
            workspacePicker.IsEnabled = false;
            // Captures the workspace once so every step of this tick targets the same one.
            var workspaceId = Wid;
            try
            {
                var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // Round-trips state through JSON to get a deep copy, so the worker-thread scan
                // changes only this snapshot while the UI keeps the live state. MaxJsonLength is
                // raised so a large state is not rejected by the serializer's default limit.
                AppState snapshot = json.Deserialize<AppState>(json.Serialize(state));
                // Entries past this index are the ones the scan appends; the count is passed to
                // the merge and used by the upload filter below.
                var initialActivityCount = snapshot.Activity.Count;
                var recoveredFrom = new Dictionary<string, string>();
                var scanTask = Task.Run(delegate
                {
                    // The same scan as DoAutoTickAsync; no scan backup to resume exists anywhere in
                    // the code, so the folder scan alone counts the imports.
                    return Engine.ScanFolder(snapshot, workspaceId, recoveredFrom);
                });
                // The scan result is awaited first, so the merge runs afterwards on the UI thread
                // and folds the snapshot's results into the live state.
                int imported = await scanTask, merged = MergeFolderScan(state, snapshot, workspaceId, initialActivityCount, recoveredFrom);
                if (imported > 0 || merged > 0)
                {
                    Save(); Render();
                    // New-video metadata is queued only when something was imported; a merge-only
                    // change just saves and renders.
                    if (imported > 0) { Notify(imported + " new videos found in the watched folder."); QueueImportedMetadata(workspaceId); }
                }
                // Evidence refresh is skipped while this workspace, matched case-insensitively,
                // has any undelivered upload.
                if (!activeUploads.Any(delegate(UploadActivity work) { return string.Equals(work.Workspace, workspaceId, StringComparison.OrdinalIgnoreCase) && !work.Delivered; }))
                    await RunAutomaticEvidenceRefreshAsync(workspaceId);
                // Keeps only upload entries the scan added for this workspace; with 5 entries
                // before the scan and 7 after, only the last 2 are checked.
                var sourceActivity = snapshot.Activity.Skip(initialActivityCount).Where(delegate(ActivityEntry entry)
                {
                    return string.Equals(entry.WorkspaceId, workspaceId, StringComparison.OrdinalIgnoreCase) && entry.Platform != null && entry.Platform.Contains("Upload");
                }).ToList();
                var now = LocalNow();
                var today = now.ToString("yyyy-MM-dd");
                // The nightly pass runs at most once per local date and only during hour 0. A tick
                // at 00:10 with yesterday's LastNightlyDate runs it and stamps today, so a 00:40
                // tick skips it. A day with no tick in hour 0 gets no pass.
                if (state.Settings.NightlyEnabled && now.Hour == 0 && state.Settings.LastNightlyDate != today)
                {
                    // AutoFill and Audit receive an empty schedule list here.
                    List<ExternalScheduleSnapshot> schedules = await Task.Run(delegate { return new List<ExternalScheduleSnapshot>(); });
                    // planned stays 0 when nightly planning is disabled, while the audit still
                    // runs.
                    int planned = state.Settings.NightlyPlanningEnabled ? Engine.AutoFill(state, workspaceId, 30, schedules) : 0;
                    var notes = Engine.Audit(state, workspaceId, schedules);
                    state.Settings.LastNightlyDate = today; Save(); Render();
                    // The summary also carries the scan count, so a night with no plans, imports
                    // or issues raises no notice.
                    if (planned > 0 || imported > 0 || notes.Count > 0) Notify("Midnight check: " + imported + " new videos, " + planned + " local plans, " + notes.Count + " issue(s).");
                } else if (imported == 0 && merged == 0 && sourceActivity.Count > 0) Save();
            }
            catch (Exception error)
            {
                // Logs and saves the failure. If that save itself throws, the timer is stopped,
                // halting further ticks until restart.
                try
                {
                    Store.Log(state, "Background check failed: " + error.Message);
                    Save();
                    Notify("Background check needs attention: " + error.Message);
                }
                catch (Exception saveError)
                {
                    timer.Stop();
                    Notify("Background saving paused: " + saveError.Message + " Review this window, then restart to load the latest saved workspace.");
                }
            }
            finally
            {
                // Clears the flags and re-enables the picker after success or failure, then calls
                // DrainPendingMetaRead once the flags are clear.
                busy = false;
                SetProcessingFlag(ref backgroundTickRunning, false);
                workspacePicker.IsEnabled = true;
                DrainPendingMetaRead();
            }
        }
    /// <summary>
    /// Returns a preview frame from the PNG cache for key, otherwise from the shell preview and
    /// then frame extraction, writing any new frame to the cache. Throws OperationCanceledException
    /// on a cache miss when FrameNeeded(key) is false, and returns null if both sources fail.
    /// </summary>
    async Task<BitmapSource> CachedFrame(string path, string key)
    {
        var cache = PreviewCachePath(key);
        BitmapSource image = await Task.Run<BitmapSource>(delegate
        {
            try
            {
                // A missing or unreadable cache file counts as a miss rather than an error.
                if (!File.Exists(cache)) return null;
                using (var stream = File.OpenRead(cache))
                {
                    // OnLoad reads all pixels before the stream closes, and Freeze lets the frame
                    // be used on the UI thread after this worker returns.
                    var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    var frame = decoder.Frames[0];
                    frame.Freeze();
                    return frame;
                }
            }
            catch { return null; }
        });
        if (image != null) return image;
        if (!FrameNeeded(key)) throw new OperationCanceledException();
        image = await ShellPreviewFrame.ReadAsync(path);
        // Extraction is the fallback when the shell gives no frame; its callback reports whether
        // the frame is still needed.
        image = image ?? await ExtractFrame(path, delegate { return FrameNeeded(key); });
        if (image != null)
        {
            var frame = image;
            await Task.Run(delegate
            {
                // Writes to a uniquely named temp file and moves it into place, so the cache path
                // never holds a half-written PNG. If a cache file already exists, this copy is
                // discarded.
                var tempPath = cache + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cache));
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(frame));
                    using (var stream = File.Create(tempPath)) encoder.Save(stream);
                    if (File.Exists(cache)) File.Delete(tempPath);
                    else File.Move(tempPath, cache);
                }
                catch
                {
                    // Cache write failures are ignored apart from removing the temp file; the
                    // caller still gets the frame.
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                }
            });
        }
        return image;
    }
    sealed class InstagramReplacementCoordinator
    {
        public string workspace;
        public MainWindow window;
        public UnifiedCorrectionAction action;
        /// <summary>
        /// Throws unless the window still shows the same workspace and the recorded media group for
        /// the old post still maps to this source's hash. Otherwise it returns already-completed
        /// evidence stamped with the current UTC time. OldPresentReviewed is the inverse of
        /// OldAbsenceReviewed, so exactly one is true.
        /// </summary>
        public Task<InstagramLegacyReplacementEvidence> ConfirmEvidence(InstagramLegacyReplacementRequest r, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (window.Wid != workspace || NativeMediaGroups.Lookup(workspace, "Instagram", r.InstagramId, r.OldNativeId, r.ObservationKey) != "source-sha256:" + r.Source.Hash)
                throw new InvalidOperationException("The selected creator/source association changed.");
            return Task.FromResult(new InstagramLegacyReplacementEvidence { WorkspaceId = workspace, InstagramId = r.InstagramId, OldNativeId = r.OldNativeId, SourceHash = r.Source.Hash, OldTargetUtc = r.OldTargetUtc, SourceAssociationVerified = true, ReviewMethod = "manual-exact-copy", OldPresentReviewed = !r.OldAbsenceReviewed, OldAbsenceReviewed = r.OldAbsenceReviewed, ObservedUtc = DateTime.UtcNow });
        }
    }
    /// <summary>
    /// Holds the replacement dialog's inputs and controls. The lifetime token, passed to the grant
    /// and queue calls, is cancelled when the dialog closes.
    /// </summary>
    sealed class InstagramReplacementForm
    {
        public InstagramReplacementCoordinator coordinator;
        public MetaReadIdentity identity;
        public string hash;
        public Video source;
        public string zone;
        public string caption;
        public InstagramLegacyReplacementService service;
        public InstagramLegacyReplacementPolicy policy;
        public Window w;
        public CancellationTokenSource lifetime;
        public TextBox targetInput;
        public CheckBox creator;
        public CheckBox exact;
        public CheckBox capacity;
        public RadioButton absent;
        public RadioButton risk;
        public TextBlock status;
        public bool IsSource(Video v)
        {
            // A source matches only in the same workspace with the same hash and no pending review
            // flag.
            return v.WorkspaceId == coordinator.workspace && v.Hash == hash && !v.NeedsReview;
        }
        public void VerifySource()
        {
            AutoMetadataReviewStore.Verify(source);
        }
        public void CancelOnClosing(object sender, CancelEventArgs e)
        {
            lifetime.Cancel();
        }
        public async Task SaveAsync()
        {
            var window = coordinator.window;
            // Does nothing while the window is busy, for example during a background tick.
            if (window.busy) return;
            try
            {
                try
                {
                    // The creator checkbox is optional: when it is null only the other
                    // confirmations are required. Either the absent or the risk choice must be
                    // selected.
                    if (exact.IsChecked != true || capacity.IsChecked != true || (absent.IsChecked != true && risk.IsChecked != true) || (creator != null && creator.IsChecked != true))
                    {
                        status.Text = "Confirm the exact old copy, later date and cleanup choice first.";
                        return;
                    }
                    // Parses the typed date in the chosen zone before taking the busy flag; any
                    // exception here is shown in status.
                    var target = Engine.ToUtc(targetInput.Text.Trim(), zone);
                    window.busy = true;
                    window.workspacePicker.IsEnabled = false;
                    var grant = await window.MetaClient().GetInstagramPublishingGrantAsync(coordinator.workspace, lifetime.Token);
                    // Checked after the await because the active workspace or the connected
                    // Instagram account may have changed while the grant was fetched.
                    if (window.Wid != coordinator.workspace || grant.InstagramId != identity.InstagramId)
                        throw new InvalidOperationException("The Instagram publishing identity changed.");
                    // A policy is created and saved only the first time; later saves from this
                    // form reuse its revision.
                    if (policy == null)
                    {
                        policy = new InstagramLegacyReplacementPolicy { WorkspaceId = coordinator.workspace, InstagramId = identity.InstagramId, Revision = "ig-manual-cleanup-v1", ManualOldCleanupAccepted = true, AppOpenSchedulingAccepted = true, ReviewedUtc = DateTime.UtcNow };
                        service.SavePolicy(policy);
                    }
                    // OldUtc.Value throws if the action has no old time; that error also ends up
                    // in status.
                    var request = new InstagramLegacyReplacementRequest
                    {
                        WorkspaceId = coordinator.workspace,
                        InstagramId = identity.InstagramId,
                        OldNativeId = coordinator.action.RemoteId,
                        ObservationKey = coordinator.action.ObservationKey,
                        OldTargetUtc = coordinator.action.OldUtc.Value,
                        TargetUtc = target,
                        TimeZoneId = zone,
                        Source = source,
                        Caption = caption,
                        AiGenerated = source.AiGenerated,
                        PolicyRevision = policy.Revision,
                        DuplicateRiskAccepted = risk.IsChecked == true,
                        TargetCapacityReviewed = true,
                        OldAbsenceReviewed = absent.IsChecked == true
                    };
                    // On success the result is logged with the old native ID and job ID, saved,
                    // and the dialog closes. On any failure the dialog stays open with the message
                    // in status.
                    var record = await service.QueueReviewedAsync(request, lifetime.Token);
                    Store.Log(window.state, record.Message + " Old native ID " + coordinator.action.RemoteId + ". App job " + record.JobOperationId, coordinator.workspace);
                    window.Save();
                    status.Text = record.Message;
                    UiNotice.Show(w, record.Message + " Keep Midnight open with this creator active and the PC awake. This is an app schedule, not a native date edit.", "Later Instagram release saved");
                    w.Close();
                }
                catch (Exception error)
                {
                    status.Text = error.Message;
                }
            }
            finally
            {
                // Clears busy and re-enables the picker on every exit from the try block, whether
                // saved, rejected or failed.
                window.busy = false;
                window.workspacePicker.IsEnabled = true;
            }
        }
    }
    }
}
