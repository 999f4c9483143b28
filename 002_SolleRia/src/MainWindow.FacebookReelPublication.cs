/*
 * Publishes or schedules a Facebook Reel from a dialog. It first reviews the request against
 * publishing rules, then prepares or resumes a journaled operation, and a coordinator uploads and
 * verifies it inside a progress wrapper. Local records are updated only when the returned job is
 * verified as scheduled or published; after that the dialog closes and the confirmed time is
 * shown. When no job comes back, the saved operation stays reachable and the upload buttons are
 * disabled so a second copy is not started. The active workspace is checked again around the
 * awaited work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleRia {
public partial class MainWindow : Window {
  /// <summary>
  /// For a resumed job, the saved PublishNow overrides the argument, and its saved operation id is
  /// reused rather than preparing a new one.
  /// </summary>
  private async Task RunFacebookPublication(Window window, StackPanel form, TextBlock status, Video video, MetaReadIdentity identity, string workspace, string local, string title, string caption, bool ai, bool manual, AppState snapshot, MetaPublishingJob existing, bool publishNow, bool anotherCopy, string acknowledgedOperation, string copyIntent) {
    publishNow = existing == null ? publishNow : existing.PublishNow;
    // If the user has switched workspace since the dialog opened, the method returns without any
    // message.
    if (Wid != workspace) return;
    var config = MetaConfig(); if (config == null) throw new InvalidOperationException("Meta setup is unavailable.");
    var client = MetaClient();
    // Turns this Page's imported Facebook schedules into known facts for the review. Facebook is
    // matched case-insensitively, the account id must equal the Page id exactly, and entries with
    // a blank id are skipped.
    var known = ImportedSchedules().Where(fact => Wid == workspace && !String.IsNullOrWhiteSpace(fact.Id) && String.Equals(fact.Platform, "Facebook", StringComparison.OrdinalIgnoreCase) && String.Equals(fact.AccountId, identity.PageId, StringComparison.Ordinal)).Select(fact => { var f = new UploadExistingFact(); f.WorkspaceId = workspace; f.Platform = "Facebook"; f.AccountId = identity.PageId; f.Status = fact.Status; f.RemoteId = fact.Id; f.ObservationKey = fact.ObservationKey; f.ScheduledUtc = fact.Utc; f.ObservedUtc = fact.ObservedUtc; return f; }).ToList();
    string operation = existing == null ? null : existing.OperationId;
    MetaPublishingJob job = await MetaOperation<MetaPublishingJob>(publishNow ? "Publishing Facebook Reel" : "Scheduling Facebook Reel", publishNow ? "Uploading and waiting for Facebook to confirm publication." : "Verifying the selected Page and source. Uploading does not mean scheduled until Facebook confirms the exact future target.", async token => {
      bool sourceCurrent = await Task.Run(() => LocalTitleReconciliation.Current(video), token);
      List<InboxVideoCoverage> coverage = await Task.Run(() => InboxCoverageReader.Read(state, workspace, new[] { "Facebook" }), token);
      // The source counts as covered when any inbox coverage entry matches this video and Page.
      bool covered = coverage.Any(item => FacebookCoverageMatches(item, video, identity));
      // KnownSourceCovered is only passed for a new job, so a resumed operation is not treated as
      // a duplicate of itself.
      var review = FacebookPublishingFormRules.Review(new FacebookPublishReviewInput { UserSelectedRelease = true, WorkspaceId = workspace, PageId = identity.PageId, PublishingAuthorized = client.HasPublishingPermission(workspace), PublishNow = publishNow, Source = video, SourceCurrent = sourceCurrent, LocalTarget = local, TimeZoneId = snapshot.SettingsFor(workspace).TimeZoneId, NowUtc = DateTime.UtcNow, Title = title, Caption = caption, DisclosureReviewed = true, ManualQueueReviewed = manual, AnotherCopyAcknowledged = anotherCopy, KnownSourceCovered = covered && existing == null, KnownFacts = known });
      // Advisories never block; they are shown and notified while the release continues.
      if (review.Advisories.Count > 0) { status.Text = String.Join(" ", review.Advisories) + " Continuing your reviewed release."; Notify(status.Text); }
      // Blocking reasons are joined one per line into the exception message.
      if (!review.Allowed) throw new InvalidOperationException(String.Join("\n", review.Reasons));
      MetaPageGrant grant = await client.GetFacebookPublishingGrantAsync(workspace, token);
      // The grant is fetched after the review, so a Page switch in between stops the run before
      // anything is uploaded.
      if (grant.PageId != identity.PageId) throw new InvalidOperationException("The selected Page changed; review the destination again.");
      token.ThrowIfCancellationRequested();
      var journal = FacebookJournal();
      // When starting fresh, the job is prepared on a worker thread, using the review result and
      // the acknowledgement inputs.
      MetaPublishingJob prepared = existing ?? await Task.Run(() => PrepareFacebookJob(journal, review, video, identity, workspace, local, title, caption, ai, publishNow, acknowledgedOperation, copyIntent), token);
      operation = prepared.OperationId;
      // The operation is logged and saved before upload, so it stays on record if the upload
      // fails.
      Store.Log(state, "Prepared Facebook Reel operation " + operation + " for Page " + identity.PageId + " at " + prepared.TargetUtc.ToString("u") + ". Source preserved.", workspace); Save();
      var service = new MetaReelPublishingService(new MetaBrokerHttpTransport(), new MetaBinaryUploadTransport(), config.GraphVersion, workspace);
      return await new MetaPublishingCoordinator(journal, service).AdvanceAsync(workspace, identity.PageId, operation, grant, token);
    }, null, "Facebook", null);
    if (Wid != workspace) return;
    if (job == null) {
      // A null operation means preparation was never reached. Otherwise the operation exists and
      // must be status-checked.
      status.Text = String.IsNullOrEmpty(operation) ? "Scheduling did not start. Review the message before trying again." : "Operation " + operation + " needs a status check before another upload. Its journal and source are preserved.";
      if (operation != null) {
        form.Children.Add(Button("View saved operation", () => ShowFacebookSavedOperation(FacebookJournal().Load(workspace, identity.PageId, operation), identity), false, false));
        // Buttons are matched by their caption text. Renaming either caption would leave that
        // button enabled.
        foreach (Button b in FindFacebookButtons(window.Content as DependencyObject)) { if (Convert.ToString(b.Content) == "Publish to Facebook" || Convert.ToString(b.Content) == "Continue upload") b.IsEnabled = false; }
      }
      return;
    }
    // Any other state, including a finished upload that is not yet confirmed, stops here without
    // writing local records.
    if (job.State != "Verified scheduled" && job.State != "Verified published") { status.Text = "Facebook has not confirmed scheduling. Saved operation " + job.OperationId + " needs verification."; return; }
    try {
      // Both local writes are wrapped in one catch because Facebook has already confirmed the job.
      // A failure only asks for a refresh and warns against uploading again.
      NativeMediaGroups.Bind(workspace, "source-sha256:" + video.Hash, new[] { new MediaGroupMember { Platform = "Facebook", AccountId = identity.PageId, RemoteId = job.VideoId, SourceHash = video.Hash } }, "Exact source uploaded by the authorized Facebook coordinator and future schedule read back.");
      // Complete is false because this batch holds only the single verified item, not the Page's
      // full schedule. For publish-now, the verification time is used as the scheduled time.
      NativeScheduleObservations.Save(new NativeScheduleBatch { WorkspaceId = workspace, Platform = "Facebook", AccountId = identity.PageId, AccountName = identity.PageName, ObservedUtc = job.VerifiedUtc.Value, Provenance = "platform-api", Complete = false, Items = new List<NativeScheduledItem> { new NativeScheduledItem { RemoteId = job.VideoId, SourceIdentityKind = "platform-id", Title = job.Title, Status = job.PublishNow ? "Published" : "Scheduled", ScheduledUtc = job.PublishNow ? job.VerifiedUtc.Value : job.TargetUtc, ObservedUtc = job.VerifiedUtc.Value, Provenance = "platform-api" } } });
    } catch { Notify("Facebook confirmed the schedule; its local calendar record needs a refresh. Do not upload another copy."); }
    RememberPostLink(workspace, "Facebook", job.PageId, video.Hash, job.VideoId, null, title, job.PublishNow ? "Published" : "Scheduled");
    // Only scheduled jobs settle a calendar slot.
    if (!job.PublishNow) SettleSubmittedSlot(workspace, "Facebook", video.Id, job.TargetUtc);
    window.Close(); if (page == "Calendar" || page == "Master Calendar") RefreshSavedAppSchedule(workspace); else BuildShell();
    // TargetUtc is converted into the workspace's time zone for display, even when the Reel was
    // published immediately.
    UiNotice.Show(this, (job.PublishNow ? "Facebook confirmed this Reel is published. Verified " : "Facebook confirmed this Reel for ") + TimeZoneInfo.ConvertTimeFromUtc(job.TargetUtc, TimeZoneInfo.FindSystemTimeZoneById(snapshot.SettingsFor(workspace).TimeZoneId)).ToString("MMM d, yyyy h:mm tt") + ".\nPage: " + identity.PageName + "\nVideo ID: " + job.VideoId, job.PublishNow ? "Published on Facebook" : "Facebook schedule verified");
  }

  /// <summary>
  /// Walks the visual tree depth-first and yields every Button at any depth, each before the
  /// buttons inside it. A null root yields nothing.
  /// </summary>
  private static IEnumerable<Button> FindFacebookButtons(DependencyObject root) {
    if (root == null) yield break;
    int count = VisualTreeHelper.GetChildrenCount(root);
    for (int i = 0; i < count; i++) {
      DependencyObject child = VisualTreeHelper.GetChild(root, i);
      Button button = child as Button;
      if (button != null) yield return button;
      foreach (Button nested in FindFacebookButtons(child)) yield return nested;
    }
  }
}
}
