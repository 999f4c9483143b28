/*
 * Runs a batch publishing plan behind a progress dialog, and re-checks uploads that an interrupted
 * batch left uncertain. RunAutomaticBatch hands its processing work to AutomaticBatchProgress.
 * That method holds the busy flag, the workspace picker lock and the cancellation source for the
 * whole run. VerifyBatchUploads resumes a saved plan and asks YouTube about each attempted item
 * that is not yet scheduled, recording matches and flagging the rest. Both entry points re-render
 * and show the stored report only if the user is still on the starting workspace.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        // ==================================================================
        //  BATCH PUBLISHING
        // ==================================================================
        private async Task<bool> RunAutomaticBatch(BatchPublishingPlan plan, Settings approvedSettings, bool resumeSafe, bool showResult)
        {
            // Nothing is attempted in demo mode, while another operation is running, or for a plan
            // from another workspace; false then means no work was done.
            if (demo || busy || plan.WorkspaceId != Wid) return false;
            // The starting workspace is captured so the lambda and the later check compare against
            // it even if Wid changes during the await.
            string workspace = Wid;
            Settings settings = CopyPublishingSettings(approvedSettings);
            BatchRepository repo = BatchStore();
            BatchPublishingPlan result = await AutomaticBatchProgress(plan.Items.Count, (token, progress) => ProcessAutomaticBatchAsync(workspace, settings, repo, plan, resumeSafe, token, progress));
            // A failure while loading the history becomes a notice instead of failing the call.
            if (Wid == workspace)
            {
                try
                {
                    Render();
                    if (showResult) ShowBatchReport(repo.Load(workspace, plan.Id));
                }
                catch (Exception ex)
                {
                    UiNotice.Show(this, ex.Message, "Batch history needs attention");
                }
            }
            // Success means every item reached "Scheduled". A stopped or failed run yields null
            // and so false. An empty plan counts as success, because All is true on no items.
            return result != null && result.Items.All(i => i.State == "Scheduled");
        }

        private async Task VerifyBatchUploads(BatchPublishingPlan plan)
        {
            string workspace = plan.WorkspaceId;
            if (Wid != workspace || busy) return;
            BatchRepository repo = BatchStore();
            try
            {
                // If the resume fails, the method returns before any remote call is made.
                repo.Resume(workspace, plan.Id);
            }
            catch (Exception ex)
            {
                UiNotice.Show(this, ex.Message, "Batch recovery needs attention");
                return;
            }
            await MetaOperation<BatchPublishingPlan>("Verifying interrupted uploads", "Reading saved YouTube operations only. No new AI charges, upload sessions or video bytes.", async (token) =>
            {
                // Only items that have an upload attempt id and are not yet scheduled are checked,
                // so items that were never attempted are left alone.
                foreach (BatchPublishingItem item in plan.Items.Where(i => !string.IsNullOrWhiteSpace(i.UploadAttemptId) && i.State != "Scheduled"))
                {
                    YouTubeUploadResult outcome = await AccountConnections.VerifyYouTubeUploadAsync(BatchUploadRequest(plan, item), token);
                    // An upload counts only if every field matches exactly: workspace, channel,
                    // source hash and observed time. If the observed time is even a second off the
                    // target, the item goes to attention.
                    if (outcome.Verified && outcome.WorkspaceId == workspace && outcome.ChannelId == plan.ChannelId && outcome.SourceHash == item.SourceHash
                        && outcome.ObservedUtc.HasValue && outcome.ObservedUtc.Value == item.TargetUtc)
                    {
                        repo.RecordScheduled(workspace, plan.Id, item.Id, item.StableOperationId, outcome.RemoteId, outcome.ObservedUtc.Value, DateTime.UtcNow);
                        // The remote link is bound only if the local video with the same id and
                        // hash still exists; otherwise the item is still recorded as scheduled.
                        Video source = Videos.FirstOrDefault(v => v.Id == item.SourceVideoId && v.Hash == item.SourceHash);
                        if (source != null) RemoteSourceLinks.Bind(state, workspace, plan.ChannelId, outcome.RemoteId, source.Id);
                        continue;
                    }
                    BatchAttention(plan, item, "UploadOutcomeUnverified", outcome.Message);
                }
                return repo.Load(workspace, plan.Id);
            }, null, null, null);
            if (Wid == workspace)
            {
                try
                {
                    Render();
                    ShowBatchReport(repo.Load(workspace, plan.Id));
                }
                catch (Exception ex)
                {
                    UiNotice.Show(this, ex.Message, "Batch history needs attention");
                }
            }
        }

        private async Task<BatchPublishingPlan> AutomaticBatchProgress(int total, Func<CancellationToken, Action<string, int>, Task<BatchPublishingPlan>> operation)
        {
            if (busy) return null;
            CancellationTokenSource cancellation = new CancellationTokenSource();
            accountCancellation = cancellation;
            Window w = CreateThemedDialog("Automatic video publishing", 570, 290);
            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            w.Content = panel;
            panel.Children.Add(Text("Midnight is handling the batch", 16, Ink, true));
            TextBlock stage = Text("Starting…", 13, Muted, false);
            stage.Margin = new Thickness(0, 14, 0, 14);
            panel.Children.Add(stage);
            // The maximum is at least 1, so a batch with total 0 still gives the bar a valid
            // range.
            ProgressBar bar = new ProgressBar { Minimum = 0, Maximum = Math.Max(1, total), Height = 8, Foreground = Lime };
            panel.Children.Add(bar);
            TextBlock count = Text("0 / " + total + " verified", AccountBodySize, Muted, false);
            count.Margin = new Thickness(0, 10, 0, 14);
            panel.Children.Add(count);
            panel.Children.Add(CancellationButton("Stop batch", cancellation));
            Action<string, int> progress = (text, done) =>
            {
                // After the dialog closes, late progress reports are ignored.
                if (w.IsVisible)
                {
                    stage.Text = text;
                    bar.Value = done;
                    count.Text = done + " / " + total + " verified";
                }
            };
            // Closing the dialog by any route cancels the run, just like the stop button.
            w.Closing += (s, e) => cancellation.Cancel();
            busy = true;
            workspacePicker.IsEnabled = false;
            w.Show();
            try
            {
                try
                {
                    return await operation(cancellation.Token, progress);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled run returns null, the same as a failed one.
                    Notify("Batch stopped. Completed work stays saved; uncertain work will not be repeated automatically.");
                    return null;
                }
                catch (Exception ex)
                {
                    UiNotice.Show(this, ex.Message, "Batch needs attention");
                    return null;
                }
            }
            finally
            {
                // The window is closed before Dispose runs. Closing fires Cancel on the source,
                // which must still be live at that point.
                w.Close();
                busy = false;
                workspacePicker.IsEnabled = true;
                accountCancellation = null;
                cancellation.Dispose();
            }
        }
    }
}
