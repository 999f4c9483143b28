using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;

namespace SolleRia {
    /// <summary>
    /// The small window of a folder or account step in progress; closing it cancels the step.
    /// </summary>
    sealed class FolderProgress : Window { }

    public partial class MainWindow : Window {
        /// <summary>
        /// A foreground operation is running: Guard refuses other actions and the workspace
        /// picker stays disabled.
        /// </summary>
        bool busy;
        string processingStatus;
        double? processingPercent;
        Action processingClick;

        /// <summary>
        /// The text of the processing strip; setting it shows the strip.
        /// </summary>
        string ProcessingStatus {
            get { return processingStatus; }
            set { processingStatus = value; UpdateProcessingStatus(); }
        }

        void SetBusy(bool value) {
            busy = value; operationBusy = value;
            Cursor = value ? Cursors.AppStarting : null;
            if (workspacePicker != null) workspacePicker.IsEnabled = !value && !demo;
            if (!value) { processingPercent = null; processingClick = null; processingStatus = null; }
            UpdateProcessingStatus();
        }

        /// <summary>
        /// Sets one of the window's background-work flags and refreshes the processing strip, so
        /// the strip always reflects the flags.
        /// </summary>
        void SetProcessingFlag(ref bool flag, bool value) {
            flag = value;
            UpdateProcessingStatus();
        }

        /// <summary>
        /// percent null keeps the meter indeterminate; values are clamped to 0–100.
        /// </summary>
        void SetProgress(double? percent, string text) {
            processingPercent = percent.HasValue ? Math.Max(0, Math.Min(100, percent.Value)) : (double?)null;
            ProcessingStatus = text;
        }

        /// <summary>
        /// The strip's text becomes clickable and runs open.
        /// </summary>
        void SetProgress(double? percent, string text, Action open) {
            processingClick = open;
            SetProgress(percent, text);
        }

        /// <summary>
        /// A failed step shows its message in the warning colour and stops the meter.
        /// </summary>
        void SetProgress(double? percent, string text, bool failed) {
            SetProgress(percent, text);
            if (failed && processingLabel != null) processingLabel.Foreground = AppearancePreferences.Brush("Danger");
        }

        /// <summary>
        /// Shows or hides the processing strip. The explicit status wins; otherwise the running
        /// background flags name what is happening.
        /// </summary>
        void UpdateProcessingStatus() {
            if (processingStrip == null || processingLabel == null) return;
            string text = processingStatus;
            if (string.IsNullOrEmpty(text)) {
                if (visualBoardSaving || visualSaveRunning) text = "Saving the schedule…";
                else if (boardRefreshing || calendarRefreshes.Count > 0) text = "Refreshing schedules…";
                else if (supporterWorking || supporterRefreshing) text = "Reading supporters…";
                else if (dashboardLoading || dashboardRefreshing) text = "Loading analytics…";
                else if (loadingImportCoverage) text = "Checking imported videos…";
                else if (automaticMetadataRunning) text = "Preparing video details…";
                else if (busy) text = "Working…";
            }
            processingLabel.Text = text ?? "";
            processingLabel.Foreground = Muted;
            processingLabel.Cursor = processingClick != null ? Cursors.Hand : null;
            processingLabel.MouseLeftButtonUp -= ProcessingLabelClick;
            if (processingClick != null) processingLabel.MouseLeftButtonUp += ProcessingLabelClick;
            var meter = processingStrip.Children.Count > 0 ? processingStrip.Children[0] as ProgressBar : null;
            if (meter != null) {
                meter.IsIndeterminate = !processingPercent.HasValue;
                if (processingPercent.HasValue) meter.Value = processingPercent.Value;
            }
            processingStrip.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        void ProcessingLabelClick(object sender, MouseButtonEventArgs e) { processingClick?.Invoke(); }

        /// <summary>
        /// A slim meter; NaN starts it indeterminate, a number sets it (0–100).
        /// </summary>
        ProgressBar ProcessingMeter(double value) {
            var meter = new ProgressBar { Width = 42, Height = 6, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Lime, Background = AppearancePreferences.Brush("SurfaceAlt"), BorderThickness = new Thickness(0) };
            if (double.IsNaN(value)) meter.IsIndeterminate = true; else meter.Value = value;
            return meter;
        }

        /// <summary>
        /// Runs an async action under Guard's rules: refused while busy; a failure is recorded for
        /// the report and shown.
        /// </summary>
        async void GuardedAsync(Func<Task> action) {
            if (busy) { Notify("Please wait for the current operation to finish."); return; }
            try { await action(); }
            catch (Exception ex) {
                CaptureReportContext("Workspace action", null, ex.Message); Notify(ex.Message);
                UiNotice.Show(this, ex.Message, "M&M", MessageBoxButton.OK, MessageBoxImage.Warning, null);
            }
        }

        /// <summary>
        /// Opens a post's public address; a failure is shown instead of thrown.
        /// </summary>
        void StartGuardedOpen(string url) { Guard(() => OpenUrl(url)); }

        /// <summary>
        /// Runs work as the foreground operation with the clicked button disabled meanwhile.
        /// </summary>
        async void RunBusy(Func<Task> work, Button action) {
            if (busy) { Notify("Please wait for the current operation to finish."); return; }
            if (action != null) action.IsEnabled = false;
            SetBusy(true);
            try { await work(); }
            catch (Exception ex) { CaptureReportContext("Workspace action", null, ex.Message); Notify(ex.Message); }
            finally { SetBusy(false); if (action != null) action.IsEnabled = true; }
        }

        /// <summary>
        /// Shows the refresh in the processing strip while it runs.
        /// </summary>
        async Task RefreshWithProgress(Func<Task> refresh) {
            SetProgress(null, "Refreshing…");
            try { await refresh(); }
            finally { processingPercent = null; ProcessingStatus = null; }
        }

        readonly System.Collections.Generic.HashSet<string> processingConsents = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Runs work after the user agreed, once per session, to what it reads or sends
        /// (description). Declining leaves everything as it was.
        /// </summary>
        async Task RequireProcessingConsent(string area, string description, Func<Task> work) {
            string key = area + "|" + description;
            if (!processingConsents.Contains(key)) {
                if (!Confirm(description + "?", area)) return;
                processingConsents.Add(key);
            }
            await work();
        }
    }
}
