/*
 * Schedules a video on TikTok, or posts it immediately, through a WebView2-driven TikTok Studio
 * form. The entry method runs a series of gates (split-test release, scheduling lock, verified
 * account, earlier attempt history), picks a UTC time, and hands off to the creator query. It
 * turns a completed-upload exception into a success notice. The core method prepares a local job
 * and an upload session, opens a browser window, and clicks through Studio's option checkpoints.
 * It then either closes the form for a scheduled post or submits and verifies an immediate one.
 * Every stage is recorded by re-reading the job from the repository and saving a With(...) copy
 * tagged with a fresh Guid. A shared `finished` flag tells the Closing handler and the finally
 * block whether an early close still needs recording.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Net.Sockets;
using System.IO.Compression;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using Windows.Media.Ocr;
using Windows.Storage;
namespace SolleRia {
  public partial class MainWindow : Window {
    /// <summary>
    /// Each gate below that fails shows a notice and returns before any file or job is touched.
    /// </summary>
    async void OpenTikTokScheduling(Video source,
      DateTime? suggestedTargetUtc = null,
      bool postNow = false) {
      string origin = Release.Value(
        source, "OriginalRelease");
      // A mutable release that has an OriginalRelease value or Platforms data is treated as
      // split-test work and stopped. Immutable releases skip this gate.
      if (!Release.Immutable(source) &&
        (!string.IsNullOrWhiteSpace(origin) ||
          Release.Has(source, "Platforms"))) {
        UiNotice.Show(this, "Unfinished preparation kept this release single-platform so no completed platform work is lost.", "Split-test review needed");
        return;
      }
      // The lock check reads the current catalog snapshot and all library references to find
      // another active job on the same source.
      TikTokSchedulingDecider.Decision locked =
        TikTokSchedulingDecider.CanScheduleNow(
        Store.ReadSnapshot().
        GetCatalog(),
        LibraryReferenceManager.ReadAll(), source);
      if (!locked.Allowed) {
        UiNotice.Show(this,
          "Finish or stop the existing saved " +
          "TikTok schedule first: another active " +
          "job may target the same exact " +
          "unscheduled TikTok upload. This is a " +
          "locked Metadata Manager source.",
          "Schedule conflict");
        return;
      }
      // An expected account is resolved only for immediate posts. If it resolves to null, an
      // immediate post stops, while a scheduled post goes ahead with null.
      string expectedAccount = !postNow ? null :
        LocalPublishingAccountResolver.
        ExpectedTikTokIdentity(
          TikTokClient(), Wid);
      if (postNow && expectedAccount == null) {
        UiNotice.Show(this,
          "Connection verification is still running. " +
          "This video remains untouched; no saved " +
          "connection was trusted.",
          "Connection not verified yet");
        return;
      }
      // Any recorded platform data forces a fresh load from the library. The flow continues only
      // when the loaded video decides to CreateNew, and a failed load also stops it.
      if (source.Platforms.Count > 0 ||
        source.PlatformStatuses.Count > 0 ||
        source.PlatformExternalIds.Count > 0 ||
        source.PlatformReferences.Count > 0) {
        LoadedVideo loaded = Library().
          Load(Wid, source.Name);
        if (loaded == null ||
          TikTokSchedulingDecider.Decide(loaded.Video,
          null).State != TikTokSchedulingState.
            CreateNew) {
          UiNotice.Show(this,
            "This release already has TikTok " +
            "attempt history. MM paused instead of " +
            "guessing—the video and bundle files " +
            "were left untouched.",
            "Choose an unscheduled release");
          return;
        }
      }
      // The default time is the suggestion, or ten minutes from now. For example, with no
      // suggestion at 12:00 UTC the picker opens at 12:10.
      DateTime chosen = suggestedTargetUtc ??
        DateTime.UtcNow.AddMinutes(10);
      if (!postNow) {
        WinFormsDateTimePicker picker =
          new WinFormsDateTimePicker();
        picker.SetTimeZoneMode(
          DateTimePickerTimeZoneMode.Auto);
        picker.Value = chosen;
        picker.SuggestedUtc = suggestedTargetUtc;
        picker.ShowDialog(this);
        // Any result other than OK cancels. An accepted picker value is converted to UTC.
        if (picker.DialogResult != WinFormsDialogResult.
          OK) return;
        chosen = picker.Value.ToUniversalTime();
      }
      // An immediate post ignores both the suggestion and the picker and uses the current time.
      if (postNow) chosen = DateTime.UtcNow;
      UiNotice.Show(this,
        "Creating the TikTok local schedule. The " +
        "WebView2 request can take a few minutes " +
        "and is separate from a public upload. " +
        "MM may advance saved jobs even while this " +
        "window is not open.", "Preparing TikTok");
      try {
        await QueryReviewedTikTokCreator(source, chosen,
          postNow, expectedAccount);
      } catch (Exception exception) {
        // A completed-upload exception means TikTok already finished the upload. The snapshot is
        // re-read off the UI thread and applied if stale, and the user sees a success notice
        // instead of an error.
        if (IsCompletedTikTokException(exception)) {
          MediaStoreSnapshot current = await Task.Run(
            () => Store.ReadSnapshot());
          if (current != null) await UpdateIfStale(
            current);
          UiNotice.Show(this,
            "TikTok completed this upload. " +
            "MM updated the release; no duplicate " +
            "upload was started.",
            "Destination AI disclosed");
          return;
        }
        UiNotice.Diagnostic(this,
          "TikTok could not be prepared",
          "MM could not finish the TikTok preparation. The MP4, thumbnail, description, tags, and settings remain local. Check the named deterministic error before trying again.",
          exception);
      }
    }
    /// <summary>
    /// Builds and drives one Studio session for a single local job. The job's id links every saved
    /// progress record, and completed-upload exceptions are rethrown to the caller.
    /// </summary>
    async Task OpenTikTokSchedulingCore(Video source,
      DateTime? suggestedTargetUtc,
      bool postNow = false,
      string expectedAccount = null) {
      TikTokConnectionClient client = TikTokClient();
      TikTokLocalJobRepository jobs = TikTokJobs();
      double sourceDuration = await TikTokSourceDuration(
        source, CancellationToken.None);
      TikTokConnectionProof connectionProof;
      // For an immediate post, Prepare gets a target ten minutes ahead and a lead value of 264000.
      // Otherwise it gets no target override and MinimumScheduledLeadSeconds. It also outputs the
      // connection proof that is asserted at each later step.
      TikTokSchedulingDecision prepared =
        new TikTokSchedulingPreparer(client, jobs).
        Prepare(Wid, source, suggestedTargetUtc,
          postNow ?
            DateTime.UtcNow.AddMinutes(10) :
            (DateTime?)null,
          postNow ?
            264000 :
            TikTokSchedulingPreparer.
              MinimumScheduledLeadSeconds,
          expectedAccount, sourceDuration,
          out connectionProof,
          global::SolleRia.TikTokClient.AssertNotCancelled);
      TikTokLocalJob job = prepared.Job;
      // The whole video is read into memory. The thumbnail is optional and is null when Thumb is
      // unset or the file is missing.
      byte[] video = File.ReadAllBytes(source.Path);
      byte[] thumbnail = source.Thumb != null &&
        File.Exists(source.Thumb) ? File.
        ReadAllBytes(source.Thumb) : null;
      // Each progress callback re-reads the job and saves a rounded percent. Math.Round rounds to
      // even by default, so 42.5 becomes "42%" and 42.6 becomes "43%".
      TikTokUploadSession session = await client.
        CreateSchedulingSession(Wid, connectionProof,
        video, thumbnail,
        new System.Action<BufferedSessionProgressEventArgs>(
        delegate (BufferedSessionProgressEventArgs progress) {
          TikTokLocalJob latest = jobs.Find(
            Wid, job.Id);
          string message = "Studio initialization " + Math.Round(
            progress.PercentComplete) + "%";
          if (latest != null) jobs.Save(latest.With(
            null, null, 0, null, null, null, null,
            message, "tiktok-form-progress-" +
            Guid.NewGuid(), DateTime.UtcNow));
          SetStatus(message);
        }));
      connectionProof.AssertCurrent();
      TikTokLocalJob current = jobs.Find(Wid, job.Id);
      // The upload id, part number and session token are stored so the saved scheduler can resume
      // this exact session.
      if (current != null) jobs.Save(current.With(
        null, session.UploadId, session.PartNumber,
        "tiktok-init-" + Guid.NewGuid(),
        session.SessionToken, null, null,
        postNow ? "TikTok opened the verified " +
          "creator form. Completing this submitted" +
          " the post in the same identified " +
          "checkpointed browser session." :
        "TikTok opened the verified creator form. Complete disclosure in MM, then press Schedule post so the original browser session can submit the video.",
        "tiktok-session-ready-" + Guid.NewGuid(),
        DateTime.UtcNow));
      WebView2 mount = new WebView2();
      mount.DefaultBackgroundColor = System.Drawing.
        Color.Transparent;
      bool finished = false;
      WebView2 browser = null;
      Window browserWindow = null;
      Window owner = this;
      // Waits up to 40 × 250 ms (10 seconds) for a visible owner, re-reading
      // Application.Current.MainWindow each time. The loop stops early if that becomes null.
      for (int attempt = 0; owner != null &&
        !owner.IsVisible && attempt < 40;
        attempt++) {
        await Task.Delay(250);
        owner = Application.Current == null ?
          null : Application.Current.MainWindow;
      }
      try {
        Func<Task> openBrowser = async delegate {
          browserWindow = new Window();
          browserWindow.Title = "MM · TikTok scheduling";
          browserWindow.Owner = owner;
          browserWindow.Width = 980;
          browserWindow.Height = 780;
          browserWindow.Background = System.Windows.
            Media.Brushes.Black;
          browserWindow.ShowInTaskbar = false;
          browserWindow.Content = mount;
          // Records an early close only while `finished` is false. The success paths set
          // `finished` before closing so this handler stays silent.
          browserWindow.Closing += delegate {
            if (finished) return;
            TikTokLocalJob latest = jobs.Find(
              Wid, job.Id);
            if (latest != null) jobs.Save(latest.With(
              null, null, 0, null, null, null, null,
              "The private Studio window closed. The saved scheduler can read and submit the identified release from a visible hidden WebView2 session.",
              "tiktok-window-closed-" + Guid.NewGuid(),
              DateTime.UtcNow));
          };
          // The window is shown only over a visible owner, but it is activated either way.
          if (owner != null && owner.IsVisible)
            browserWindow.Show();
          browserWindow.Activate();
          await mount.EnsureCoreWebView2Async();
          // `browser` is assigned only after EnsureCoreWebView2Async completes, so client.Run
          // receives an initialized control.
          browser = mount;
        };
        await openBrowser();
        await client.Run(browser, async (driver) =>
          {
            connectionProof.AssertCurrent();
            await driver.OpenTikTokForScheduling(
              session.EditUrl, TimeSpan.FromMinutes(10));
            connectionProof.AssertCurrent();
            await driver.WaitForVideoProcessing(
              TimeSpan.FromMinutes(5));
            // For an immediate post, pre-post user errors are retried for up to 210 seconds. Each
            // callback saves the previous back-off value and the difference: callbacks at 15 then
            // 45 save (0, 15) and then (15, 30). currentBackoff advances only when the job still
            // exists.
            if (postNow) {
              double currentBackoff = 0;
              await driver.RetryPrePostUserError(
                TimeSpan.FromSeconds(210),
                delegate (double backoff) {
                  TikTokLocalJob waiting =
                    jobs.Find(Wid, job.Id);
                  if (waiting != null) {
                    string message =
                      TikTokStudioText.
                      RecoveryWaitMessage(
                      (int)backoff);
                    jobs.Save(waiting.With(
                      null, null, 0, null,
                      null, null, null,
                      message,
                      "tiktok-submit-backoff-" +
                        Guid.NewGuid(),
                      DateTime.UtcNow,
                      JsonValue.Num(
                        currentBackoff),
                      JsonValue.Num(
                        backoff -
                        currentBackoff)));
                    SetStatus(message);
                    currentBackoff = backoff;
                  }
                });
            }
            await Task.Delay(2500);
            TimeSpan controlTimeout =
              TimeSpan.FromSeconds(90);
            System.Diagnostics.Stopwatch activeUiWait =
              System.Diagnostics.Stopwatch.StartNew();
            // Each slice is the remaining time clamped to 0.25–5 seconds. With 90 s allowed, 2.5 s
            // remain at 87.5 s elapsed, giving a 2.5 s slice. Once 92 s have elapsed the remaining
            // time is negative, giving a 0.25 s slice.
            while (true) {
              double remaining =
                controlTimeout.TotalSeconds -
                activeUiWait.Elapsed.TotalSeconds;
              TimeSpan slice = TimeSpan.FromSeconds(
                Math.Min(5, Math.Max(0.25,
                  remaining)));
              try {
                await driver.WaitForControls(slice);
              } catch {
                // Failures inside the 90 seconds record a wait message and retry. A failure after
                // that rethrows the control error.
                if (activeUiWait.Elapsed >
                  controlTimeout) throw;
                TikTokLocalJob waiting =
                  jobs.Find(Wid, job.Id);
                if (waiting != null) jobs.Save(
                  waiting.With(null, null, 0, null,
                    null, null, null,
                    "Waiting for TikTok Studio's video-processing and ownership checks. MM will continue only after its native controls are paintable, isolated from the saved profile the entire time.",
                    "tiktok-active-ui-wait-" +
                      Guid.NewGuid(),
                    DateTime.UtcNow));
                SetStatus(
                  "Waiting for TikTok Studio checks");
                continue;
              }
              break;
            }
            await Task.Delay(1200);
            // Each checkpoint re-reads the option element and, from the second one on, passes the
            // previous rectangle as its base. Each is followed by a delay and a session validity
            // check: public audience first, then, for scheduled posts, brand and timing.
            WebViewRect shareBase =
              await driver.ScheduleOptionElement();
            await driver.ReadyToCheckpoint(
              shareBase, null);
            await driver.ClickCheckpoint(shareBase,
              "scheduling-public-everyone");
            await Task.Delay(1400);
            await driver.AssertUploadSessionValid();
            if (!postNow) {
              WebViewRect yourBrandBase =
                await driver.ScheduleOptionElement();
              await driver.ReadyToCheckpoint(
                yourBrandBase, shareBase);
              await driver.ClickCheckpoint(yourBrandBase,
                "scheduling-brand-yourself", shareBase);
              await Task.Delay(900);
              await driver.AssertUploadSessionValid();
              WebViewRect timingBaseTemp =
                await driver.ScheduleOptionElement();
              await driver.ReadyToCheckpoint(
                timingBaseTemp, yourBrandBase);
              await driver.ClickCheckpoint(
                timingBaseTemp,
                "scheduling-timing-schedule",
                yourBrandBase);
              await Task.Delay(1000);
              await driver.AssertUploadSessionValid();
              // The scheduled path requires suggestedTargetUtc to have a value, and Value is read
              // here rather than the picked time.
              await driver.SetActiveTime(
                suggestedTargetUtc.Value.ToLocalTime());
            }
            if (postNow) await driver.ChooseImmediatePost(
              TimeSpan.FromSeconds(30));
            await driver.PrepareScheduleCheckpoint(
              !postNow);
            // Another job on the same upload id in any of these five statuses stops the flow
            // before anything is submitted.
            TikTokLocalJob pdf = jobs.Snapshot(Wid).Jobs
              .FirstOrDefault(item => item.Id != job.Id &&
                item.UploadId == session.UploadId &&
                (item.Status == "needs-user-action" ||
                  item.Status == "scheduled" ||
                  item.Status == "published" ||
                  item.Status == "uncertain" ||
                  item.Status == "tiktok-submitting"));
            if (pdf != null) throw new
              InvalidOperationException(
              "This scheduling session already has another local attempt result. Open the original attempt; this creator action was not continued.");
            // Scheduled path: the form is closed and the exit is confirmed within 10 seconds.
            // `finished` is set before Close so the Closing handler does not overwrite the saved
            // record.
            if (!postNow) {
              await driver.CloseScheduledVideoExit();
              await driver.ConfirmScheduledVideoExit(TimeSpan.FromSeconds(10));
              current = jobs.Find(Wid, job.Id);
              if (current != null) jobs.Save(current.With(null, null, 0, "tiktok-local-progress-close-" + session.UploadId, null, null, null, "The disposable scheduling form was closed before MM submitted the TikTok video.", "tiktok-schedule-form-closed-" + Guid.NewGuid(), DateTime.UtcNow));
              finished = true;
              browserWindow.Close();
              SetStatus("TikTok scheduling form closed");
            } else {
              // The immediate path is stricter: any other job on the same upload id blocks
              // submission, whatever its status.
              TikTokLocalJob pdf2 = jobs.Snapshot(
                Wid).Jobs.FirstOrDefault(item => item.Id != job.Id && item.UploadId == session.UploadId);
              if (pdf2 != null) throw new InvalidOperationException(
                "A PDF attempt already owns this exact TikTok upload. It will verify its own result; MM will not submit duplicate releases.");
              connectionProof.AssertCurrent();
              await driver.SubmitScheduledPost(
                TimeSpan.FromSeconds(210));
              connectionProof.AssertCurrent();
              double currentBackoff = 0;
              // Post-submission user errors retry for up to 300 seconds, with the same
              // previous-value and difference bookkeeping used before submission.
              await driver.RetryPostSubmittedUserError(TimeSpan.FromSeconds(300),
                delegate (double backoff) {
                  TikTokLocalJob waiting =
                    jobs.Find(Wid, job.Id);
                  if (waiting != null) {
                    jobs.Save(waiting.With(
                      null, null, 0, null,
                      null, null, null,
                      TikTokStudioText.
                      RecoveryWaitMessage(
                        (int)backoff),
                      "tiktok-upload-backoff-" +
                      Guid.NewGuid(),
                      DateTime.UtcNow,
                      JsonValue.Num(currentBackoff),
                      JsonValue.Num(
                        backoff - currentBackoff)));
                    currentBackoff = backoff;
                    SetStatus("TikTok asked MM to wait before retrying the post");
                  }
                });
              current = jobs.Find(Wid, job.Id);
              if (current != null) jobs.Save(current.With(null, null, session.PartNumber, "tiktok-final-" + Guid.NewGuid(), session.SessionToken, null, null, "TikTok submitted the exact disclosed video. Verifying its receipt before release.", "tiktok-upload-submitted-" + Guid.NewGuid(), DateTime.UtcNow));
              connectionProof.AssertCurrent();
              await driver.AssertUploadSessionValid();
              // The verifier starts before the form-close wait so both run concurrently within
              // their two-minute limits.
              Task<TikTokCompletedUpload> verifier = client.WaitForAcceptedPost(Wid, session, source, TimeSpan.FromMinutes(2));
              TikTokCompletedUpload pendingAcceptance = null;
              await WaitForTikTokFormClosed(driver,
                TimeSpan.FromMinutes(2),
                delegate {
                  current = jobs.Find(Wid, job.Id);
                  if (current != null) jobs.Save(current.With(null, null, 0, null, null, null, null, "TikTok queued this post, but its destination AI disclosure needs review before it can be released.", "tiktok-ai-review-required-" + Guid.NewGuid(), DateTime.UtcNow));
                });
              finished = true;
              // With toolDevelopmentAttached, the verifier's result is imported and its failures
              // are only recorded, not rethrown.
              if (toolDevelopmentAttached) {
                SetStatus("TikTok accepted its review needed");
                try {
                  TikTokCompletedUpload accepted = await verifier;
                  ImportCompletedTikTok(Wid, source, accepted);
                  current = jobs.Find(Wid, job.Id);
                  if (current != null) jobs.Save(current.With(null, null, 0, null, null, null, null, "TikTok queued the exact disclosed video as scheduled; its destination needs AI genuine review and MM imported the receipt.", "tiktok-imported-" + Guid.NewGuid(), DateTime.UtcNow));
                  SetStatus("TikTok needs review before releasing");
                } catch (OperationCanceledException) {
                  current = jobs.Find(Wid, job.Id);
                  if (current != null) jobs.Save(current.With(null, null, 0, null, null, null, null, "TikTok accepted review dialog closed. The exact video was queued and imported without cancelling anything.", "tiktok-ai-window-closed-" + Guid.NewGuid(), DateTime.UtcNow));
                  SetStatus("TikTok accepted; review still needed");
                } catch (Exception acceptanceException) {
                  current = jobs.Find(Wid, job.Id);
                  if (current != null) jobs.Save(current.With(null, null, 0, null, null, null, null, PublicOperationError("TikTok accepted the exact video; MM could not verify its release receipt yet", acceptanceException), "tiktok-ai-import-pending-" + Guid.NewGuid(), DateTime.UtcNow));
                  SetStatus("TikTok accepted; MM receipt still needed");
                }
              } else {
                // Otherwise `finished` goes back to false, so the finally block closes the window.
                // Verifier or import failures propagate to the outer handlers.
                finished = false;
                pendingAcceptance = await verifier;
                await pendingAcceptance.ImportCompletedUpload();
                SetStatus("TikTok accepted the exact video");
              }
            }
        });
      } catch (OperationCanceledException) {
        TikTokLocalJob failed = jobs.Find(Wid, job.Id);
        // A cancellation is recorded in the job only when toolDevelopmentAttached is set.
        if (failed != null && toolDevelopmentAttached) jobs.Save(failed.With(null, null, 0, null, null, null, null, "The hidden TikTok browser was closed before a confirmed result. The queued job is parked; Studio still owns the draft.", "tiktok-cancelled-" + Guid.NewGuid(), DateTime.UtcNow));
        SetStatus("TikTok scheduling closed");
      } catch (Exception exception) {
        // Completed-upload exceptions skip the error record and rethrow, and the finally block
        // still runs.
        if (IsCompletedTikTokException(exception)) throw;
        TikTokLocalJob failed = jobs.Find(Wid, job.Id);
        PublishingErrorDisclosure disclosure =
          PublishingErrorMapper.Disclose(exception);
        if (failed != null && toolDevelopmentAttached) jobs.Save(failed.With(null, null, 0, null, null, null, null, PublicOperationError("TikTok browser scheduling paused; send the local support report", exception), "tiktok-error-" + Guid.NewGuid(), DateTime.UtcNow));
        // A user-action disclosure gets the checkpoint guidance. Other disclosures show a trimmed
        // advanced detail instead.
        if (disclosure.RequiresUserAction)
          UiNotice.ShowDurableAlert(
            this,
            disclosure.Title,
            disclosure.Message +
            "\n\nMM saved the exact "
            + "local checkpoint so work is "
            + "not lost. Open TikTok Studio "
            + "to continue in its native "
            + "creator workflow.", false);
        else {
          string alertDetail =
            disclosure.AdvancedDetail;
          int securityIndex = alertDetail.
            IndexOf(
            "A publishing message looked like " +
            "private authentication material.",
            StringComparison.Ordinal);
          int recoveryIndex = alertDetail.
            IndexOf(
            " TikTok Studio may",
            StringComparison.Ordinal);
          // The text is cut at whichever marker comes first. Markers at 40 and 80 cut at 40, and
          // with only the recovery marker at 80 the cut is at 80. A cut index of -1, or a marker
          // at 0, leaves the detail whole because cutIndex must be greater than 0.
          int cutIndex = securityIndex >= 0 &&
            (recoveryIndex < 0 ||
             securityIndex < recoveryIndex) ?
            securityIndex : recoveryIndex;
          if (cutIndex > 0)
            alertDetail = alertDetail.Substring(
            0, cutIndex).Trim();
          UiNotice.ShowDurableAlert(
            this,
            disclosure.Title,
            disclosure.Message +
            "\n\nAdvanced detail: " +
            alertDetail,
            false);
        }
      } finally {
        // An unfinished run records the early close (only when toolDevelopmentAttached is set) and
        // closes any window that was opened.
        if (!finished) {
          if (toolDevelopmentAttached) jobs.Save(jobs.Find(Wid, job.Id).With(null, null, 0, null, null, null, null, "The private Studio window closed before a confirmed result. The saved release remains paused with its exact session checkpoint.", "tiktok-window-closed-" + Guid.NewGuid(), DateTime.UtcNow));
          if (browserWindow != null) browserWindow.Close();
        }
      }
    }
  }
}
