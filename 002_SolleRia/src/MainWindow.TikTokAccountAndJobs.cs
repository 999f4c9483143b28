/*
 * Builds the TikTok account card for the creator workspace and wires its actions: connecting by QR
 * code, setting the connection service, disconnecting, syncing and viewing published videos, and
 * listing app jobs. InitializeTikTokRunner sets up a 20-second dispatcher timer. On each tick the
 * timer calls RunDueTikTokJobsIfUseful, and it keeps doing so until the window actually closes.
 * Interrupted jobs are recovered at most once per workspace under a lock. Jobs live in a
 * repository under the store's data directory. RunTikTokJobs reads a store snapshot before running
 * a workspace's jobs, then calls UpdateIfStale with that snapshot and shows the result in the
 * status bar.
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
    /// A null identity means no account is connected. In that case only the account button and the
    /// general controls appear. Sync, view, jobs, browser-check, posting and disconnect buttons are
    /// added only when connected. The card's primary action depends on whether a Studio
    /// confirmation exists for this workspace.
    /// </summary>
    UIElement SupportedTikTokPanel() {
      TikTokAccountIdentity identity =
        TikTokIdentity();
      StackPanel header = new StackPanel();
      header.Orientation = System.Windows.Controls.
        Orientation.Horizontal;
      Border tikTokMark = PlatformChip(
        "TikTok", null);
      tikTokMark.Margin = new Thickness(0, 0, 9, 0);
      header.Children.Add(tikTokMark);
      header.Children.Add(Text(
        "TikTok", 16, Ink, true));
      TextBlock account = Text(
        identity == null ? "Not connected" :
        identity.DisplayName, 12, Ink,
        identity != null);
      TextBlock explanation = Text(
        "Public published videos only. Native " +
        "scheduled and private videos remain " +
        "unavailable through this API.",
        AccountBodySize, Muted, false);
      WrapPanel actions = new WrapPanel();
      Button accountAction = EmbeddedAccountButton(
        "TikTok");
      actions.Children.Add(accountAction);
      if (identity != null) {
        actions.Children.Add(Button(
          "Sync TikTok", RefreshTikTokPublished, false, false));
        actions.Children.Add(Button(
          "View published", ShowTikTokPublished,
          false, false));
        actions.Children.Add(Button("App jobs",
          ShowTikTokJobs, false, false));
        actions.Children.Add(Button("Check browser access",
          () => CheckStudioAccess("TikTok"), false, false));
      }
      StackPanel details = new StackPanel();
      if (identity != null) {
        bool publishing = false;
        // Any exception from creating the client or checking the grant is swallowed and leaves
        // publishing false. The panel still renders and offers "Enable posting access".
        try { publishing = TikTokClient().
          HasPublishingGrant(Wid); }
        catch {}
        details.Children.Add(Text(publishing ?
          ("Posting scope saved. Review a " +
            "video to check current creator " +
            "options. Public posting remains " +
            "subject to TikTok app approval.") :
          "Read connection verified. Posting" +
          " access is separate.",
          AccountBodySize, Muted, false));
        if (!publishing) details.Children.Add(
          Button("Enable posting access",
            () => ShowTikTokConnection(true),
            false, false));
        actions.Children.Add(Button(
          "Disconnect TikTok API",
          DisconnectTikTok, false, false));
      }
      if (DeveloperConnectionSetup) {
        details.Children.Add(Button(
          "Connection service", ConfigureTikTok,
          false, false));
      }
      details.Children.Add(Text(
        "Read the schedule in MM. Review the " +
        "original and replacement in this " +
        "workspace before moving a release.",
        AccountBodySize, Muted, false));
      details.Children.Add(Button(
        "Read native Studio", ReadBrowserTikTok,
        false, false));
      details.Children.Add(Button(
        "Move existing release",
        ChooseTikTokNativeReplacement, false, false));
      // Shows the last connection failure recorded for the service, so it stays visible after a
      // re-render.
      if (!string.IsNullOrWhiteSpace(
        tiktokConnectionError)) {
        details.Children.Add(Text(
          tiktokConnectionError, AccountBodySize,
          Muted, false));
      }
      // With a Studio confirmation, the embedded account button becomes the primary action and
      // reopens Studio, and QR connection moves into the details. Without one, a separate connect
      // or change button is the primary action instead.
      bool trusted = StudioConfirmation(Wid,
        "TikTok") != null;
      if (trusted) {
        accountAction.Content = "Open TikTok Studio";
        details.Children.Add(Button(
          identity == null ?
            "Connect with QR code" :
            "Change account with QR code",
          () => ShowTikTokConnection(false),
          false, false));
        return CompactAccountCard(header, account,
          explanation, actions, details, accountAction);
      }
      return CompactAccountCard(header, account,
        explanation, actions, details, Button(
          identity == null ?
            "Connect TikTok" : "Change TikTok account",
          () => ShowTikTokConnection(false),
          true, false));
    }
    void ConfigureTikTok() {
      if (demo) {
        // Returns before any dialog is built, so demonstration mode never writes connection
        // settings.
        UiNotice.Show(this, "Connection settings are disabled " + "in demonstration mode.", "TikTok setup");
        return;
      }
      Window setup = CreateThemedDialog("TikTok connection service",
        570, 280);
      StackPanel panel = new StackPanel();
      panel.Margin = new Thickness(18);
      panel.Children.Add(Text(
        "TikTok connection service", 16, Ink, true));
      panel.Children.Add(Text(
        "Use the hosted HTTPS connection service. " + "Client secrets belong on the server, never in " + "this app.", AccountBodySize, Muted, false));
      TextBox input = Input(TikTokConnectionSettings.Load(Wid));
      input.Margin = new Thickness(0, 12, 0, 12);
      panel.Children.Add(input);
      WrapPanel buttons = new WrapPanel();
      buttons.HorizontalAlignment = System.Windows.
        HorizontalAlignment.Right;
      buttons.Children.Add(Button(
        "Cancel", setup.Close, false, false));
      buttons.Children.Add(Button("Save service", () =>
        {
          // The trimmed text is saved as entered, with no validation here. The cached connection
          // and its error are cleared before Render, so the rebuilt panel carries no state from
          // the previous service.
          TikTokConnectionSettings.Save(Wid, input.Text.Trim());
          tiktokConnection = null;
          tiktokConnectionError = null;
          setup.Close();
          Render();
        }, true, false));
      panel.Children.Add(buttons);
      setup.Content = panel;
      setup.ShowDialog();
    }
    /// <summary>
    /// The older QR connection dialog; TikTokQrDialog in ShowTikTokConnection does its work.
    /// </summary>
    void ConnectTikTok(bool publishing) {
      ShowTikTokConnection(publishing);
    }
    void SyncTikTok() {
      RefreshTikTokPublished();
    }
    void DisconnectTikTok() {
      // In demonstration mode disconnecting silently does nothing.
      if (demo) { return; }
      // Anything other than an explicit Yes, including closing the dialog, leaves the connection
      // in place.
      if (UiNotice.Show(this, "Remove TikTok’s saved " +
        "connection from this creator workspace? " +
        "Posts and TikTok’s own permissions stay " +
        "unchanged.", "Disconnect TikTok",
        System.Windows.MessageBoxButton.YesNo,
        System.Windows.MessageBoxImage.None,
        "Disconnect TikTok") != MessageBoxResult.Yes) return;
      TikTokClient().Disconnect(Wid);
      // The whole shell is rebuilt, not just the panel, so every surface reflects the removed
      // connection.
      BuildShell();
    }
    TikTokLocalJobRepository TikTokJobs() {
      // A fresh repository object is created on each call, all pointing at the same folder under
      // the store's data directory.
      return new TikTokLocalJobRepository(
        Path.Combine(Store.DataDirectory,
          "tiktok-local-jobs"));
    }
    void InitializeTikTokRunner() {
      // A second call, or any call in demonstration mode, returns early, so at most one timer and
      // one cancellation source exist.
      if (demo || tiktokTimer != null) return;
      tiktokLifetime = new CancellationTokenSource();
      tiktokTimer = new DispatcherTimer();
      tiktokTimer.Interval = TimeSpan.FromSeconds(20);
      tiktokTimer.Tick += async delegate {
        try { await RunDueTikTokJobsIfUseful(); }
        catch (Exception) {
          UiNotice.ShowDurableAlert(this,
            "TikTok could not be reached",
            "MM could not reach its TikTok service. " +
            "Open TikTok Studio to compare or retry " +
            "with the native workflow.", false);
        }
      };
      // During startup preparation the timer is created but not started here.
      if (!startupPreparing) tiktokTimer.Start();
      Closing += delegate (object sender,
        System.ComponentModel.CancelEventArgs e) {
        // If the close was cancelled by an earlier handler, the timer and the lifetime token keep
        // running. Otherwise both stop and in-flight work sees cancellation.
        if (!e.Cancel) {
          tiktokTimer.Stop();
          tiktokLifetime.Cancel();
        }
      };
    }
    // Serialize startup recovery across every UI
    // surface.
    int RecoverTikTokJobs(string workspace) {
      lock (tiktokRecoveryGate) {
        // A workspace already recovered returns 0 without touching the repository. The workspace
        // is recorded only after RecoverInterrupted returns, so if it throws, a later call tries
        // again.
        if (tiktokRecovered.Contains(workspace)) return 0;
        int recovered = TikTokJobs().
          RecoverInterrupted(workspace);
        tiktokRecovered.Add(workspace);
        return recovered;
      }
    }
    static string TikTokJobStatusSignature(
      IEnumerable<TikTokLocalJob> jobs
    ) {
      // Sorting by Id makes the string independent of input order. For example, job 2 Done "ok"
      // and job 1 Queued with an empty message give "1:Queued:|2:Done:ok" in either order.
      return string.Join("|", jobs.
        OrderBy(j => j.Id).
        Select(j => j.Id + ":" + j.Status +
          ":" + j.Message));
    }
    async Task RunTikTokJobs() {
      // The snapshot is read on a worker thread before the jobs run, so UpdateIfStale can compare
      // against the state from before this run.
      MediaStoreSnapshot current = await Task.Run(
        () => Store.ReadSnapshot());
      // Wid is captured once, so a workspace switch during the run does not change which jobs are
      // run.
      string workspace = Wid;
      string result = await RunTikTokWorkspaceJobs(
        workspace,
        tiktokLifetime?.Token ?? CancellationToken.None);
      await UpdateIfStale(current);
      SetStatus(result);
    }
    async Task<double> TikTokSourceDuration(Video source,
      CancellationToken token) {
      // The same duration read the app's TikTok and Instagram jobs use; a source that changed
      // or cannot be opened is refused.
      return await WaitForInstagramJobMedia(source, token);
    }
  }
}
