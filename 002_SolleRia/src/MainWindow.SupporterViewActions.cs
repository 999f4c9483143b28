using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Opens the platform's studio for this workspace in its own window and lets prepare fill
        /// the draft once the creator is signed in (StudioWindowState.Run). The view stays locked
        /// while the draft is prepared. Returns false, opening nothing, in demo mode or when the
        /// workspace is no longer the active one.
        /// </summary>
        bool RunEmbeddedStudioDraft(string workspace, string platform, string url, Func<CoreWebView2, CancellationToken, Action<string>, Task> prepare, string readyLabel, bool queue = false)
        {
            if (demo || workspace != Wid) return false;
            var window = Dialog(platform + " · " + CalendarWorkspaceName(state.Workspaces.First(w => w.Id == workspace)), Math.Min(1120, Math.Max(360, ActualWidth - 40)), 780);
            var root = new DockPanel { Margin = new Thickness(12) };
            var status = Text("Opening " + platform + "…", 12, Muted, false); DockPanel.SetDock(status, Dock.Top); root.Children.Add(status);
            var progress = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 6, 0, 8) }; DockPanel.SetDock(progress, Dock.Top); root.Children.Add(progress);
            var view = new WebView2(); root.Children.Add(view); window.Content = root;
            var studio = new StudioWindowState { window = window, status = status, progress = progress, view = view, lifetime = new CancellationTokenSource(), owner = this, workspace = workspace, platform = platform, url = url, prepare = prepare, readyLabel = readyLabel, queue = queue };
            studio.enable = studio.SetViewEnabled;
            studio.enable(false);
            window.Closed += studio.OnClosed;
            window.Show();
            studio.Run();
            return true;
        }

        /// <summary>
        /// Drops the dragged platform's column beside another: after it when after is 1, before it
        /// when 0. A drag that ends on no column (to is null) or on itself changes nothing.
        /// </summary>
        void MoveSupporterPlatform(string from, string to, int after)
        {
            if (to == null || from == to) return;
            var order = SupporterOrder();
            int index = order.IndexOf(from);
            if (!order.Remove(from) || order.IndexOf(to) < 0) return;
            supporterOffsets.Clear();
            // The arrow move takes it from here, so a failed save restores the previous order.
            MoveSupporterPlatform(from, order.IndexOf(to) + (after > 0 ? 1 : 0) - index);
        }

        /// <summary>Shows only this platform's comments on the supporters page.</summary>
        void Supporters(string platform)
        {
            supporterPlatform = platform; supporterFocusPlatform = platform;
            Render();
        }

        /// <summary>
        /// The processing consent of RequireProcessingConsent, answered as true when the creator
        /// allowed it (now or earlier in this session).
        /// </summary>
        async Task<bool> RequireWhitelistedDataUse(string area, string description)
        {
            bool allowed = false;
            await RequireProcessingConsent(area, description, delegate { allowed = true; return Task.CompletedTask; });
            return allowed;
        }

        /// <summary>Reads the active workspace's supporter view afresh on the next render.</summary>
        void InitializeCurrentWorkspace()
        {
            supporterLoadedWorkspace = null;
            Render();
        }

        /// <summary>Search tags shown as plain chips that cannot be edited.</summary>
        UIElement ReadOnlyTagList(IEnumerable<string> tags)
        {
            var panel = new WrapPanel();
            foreach (string tag in tags ?? Enumerable.Empty<string>())
            {
                var text = Text(tag, 12, Ink, false);
                panel.Children.Add(new Border { Child = text, Background = Hex("#EEF2F5"), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 4, 4) });
            }
            return panel;
        }

        /// <summary>
        /// A request no local command handled goes to the workspace's own AI service; its answer
        /// is shown while the same workspace is open.
        /// </summary>
        async Task AskAssistant(string request)
        {
            string workspace = Wid;
            try
            {
                var connection = ConnectionSnapshot.For(state.Settings, workspace);
                string answer = await Integrations.CompleteAsync(connection, "You help a creator plan, caption and publish short videos. Answer briefly.", request, null, false, CancellationToken.None);
                if (Wid == workspace) Notify(answer.Trim());
            }
            catch (Exception ex) { Notify(ex.Message); }
        }

        /// <summary>
        /// Runs the saved Instagram app jobs every 20 s, as InitializeTikTokRunner does for TikTok;
        /// once per window.
        /// </summary>
        void InitializeInstagramRunner()
        {
            if (demo || instagramTimer != null) return;
            instagramLifetime = new CancellationTokenSource();
            instagramTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            instagramTimer.Tick += async delegate
            {
                try { await RunAppJobsAsync(); }
                catch (Exception ex) { LogUnexpected("Instagram app jobs", ex); }
            };
            if (!startupPreparing) instagramTimer.Start();
            Closing += delegate (object sender, System.ComponentModel.CancelEventArgs e)
            {
                if (!e.Cancel) { instagramTimer.Stop(); instagramLifetime.Cancel(); }
            };
        }

        /// <summary>Lets an aborted start close without the save that a normal close makes.</summary>
        void AllowUpdateClose()
        {
            updateClosingSaved = true;
        }

        void Shutdown()
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// A new draft saved in the store, shown at once: the row on screen and the cached inbox
        /// take the saved draft fields.
        /// </summary>
        void MergePendingReply(SupporterComment shown, SupporterComment saved)
        {
            foreach (var row in new[] { shown }.Concat(supporterInbox == null ? Enumerable.Empty<SupporterComment>() : supporterInbox.Comments.Where(c => c.Key == saved.Key)))
            {
                if (row == null || ReferenceEquals(row, saved)) continue;
                row.Draft = saved.Draft; row.DraftVersion = saved.DraftVersion; row.DeliveryError = saved.DeliveryError; row.SendState = saved.SendState; row.NeedsAttention = saved.NeedsAttention;
            }
        }

        /// <summary>
        /// Failures raised before a reply reaches the platform (refusals and checks); their message
        /// can be shown with "Nothing was sent".
        /// </summary>
        static bool ReplySendException(Exception error)
        {
            return error is NotSupportedException || error is InvalidOperationException || error is UnauthorizedAccessException;
        }

        // "Draft missing" runs per workspace; each run's cancellation is kept here while it runs.
        readonly System.Collections.Concurrent.ConcurrentDictionary<string, CancellationTokenSource> DraftCancellations = new System.Collections.Concurrent.ConcurrentDictionary<string, CancellationTokenSource>();

        /// <summary>True while a reply is being drafted or sent from the supporter view.</summary>
        bool SupporterDraftBusy(string workspace)
        {
            return supporterWorking || (supporterDraftKey ?? "").StartsWith(workspace + "|", StringComparison.Ordinal);
        }
    }
}
