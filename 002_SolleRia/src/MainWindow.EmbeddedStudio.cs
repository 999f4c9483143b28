using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens the platform's studio page for this workspace in the app's browser, under the
        /// workspace's own profile so the sign-in survives between windows. StudioWindowSession
        /// (MainWindow.EmbeddedStudioSession.cs) runs the page: it hosts popups, watches the sign-in and saves the
        /// confirmation; a sign-in-only window closes once the sign-in is confirmed.
        /// </summary>
        void ShowEmbeddedStudio(string workspace, string platform, string url, bool signInOnly)
        {
            // First throws when the workspace id is not in the list.
            var s = new StudioWindowSession { mainWindow = this, workspace = workspace, platform = platform, url = url, signInOnly = signInOnly };
            s.creator = CalendarWorkspaceName(state.Workspaces.First(w => w.Id == workspace));
            s.window = Dialog(platform + " · " + s.creator, Math.Min(1120, Math.Max(360, ActualWidth - 40)), 780);
            var root = new DockPanel { Margin = new Thickness(12) }; var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            s.monitor = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) }; s.view = new WebView2();
            s.back = Button("← Back", delegate { if (s.view.CoreWebView2 != null && s.view.CoreWebView2.CanGoBack) s.view.CoreWebView2.GoBack(); }, false, false); s.back.IsEnabled = false;
            DockPanel.SetDock(s.back, Dock.Left); header.Children.Add(s.back);
            // Approves the offered channel; the next sign-in check confirms it.
            s.useChannel = Button("Use this channel", delegate { s.approvedOwner = s.offeredOwner; s.useChannel.Visibility = Visibility.Collapsed; s.status.Text = "Confirming the channel…"; }, false, false);
            s.useChannel.Visibility = Visibility.Collapsed;
            s.expectedOwner = platform == "YouTube" ? BoundYouTubeChannel(workspace) : null;
            if (signInOnly && platform == "YouTube") { AddChannelSwitcher(header, s.view); DockPanel.SetDock(s.useChannel, Dock.Left); header.Children.Add(s.useChannel); }
            s.status = Text("Opening " + platform + "…", 12, Muted, false); s.status.VerticalAlignment = VerticalAlignment.Center; header.Children.Add(s.status);
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
            s.loading = new ProgressBar { IsIndeterminate = true, Height = 4, Foreground = Lime, Margin = new Thickness(0, 0, 0, 4) };
            AutomationProperties.SetName(s.loading, "Loading Studio page"); DockPanel.SetDock(s.loading, Dock.Top); root.Children.Add(s.loading);
            root.Children.Add(s.view); s.window.Content = root;
            s.window.Loaded += s.OnLoaded;
            // The using block disposes the WebView when the window closes.
            s.window.Closed += delegate { s.closed = true; s.monitor.Stop(); using (s.view) { } };
            s.window.ShowDialog();
            if (s.signedIn && Wid == workspace) Notify(platform + " browser sign-in confirmed for this workspace.");
        }

        /// <summary>Shows an extracted frame on the tile's poster; a null frame leaves it as it is.</summary>
        void PosterFrame(Border poster, BitmapSource frame)
        {
            if (frame == null) return;
            poster.Child = new Image { Source = frame, Stretch = Stretch.Uniform };
            FitPreview(poster, frame.PixelWidth, frame.PixelHeight);
        }

        // Counts the studio-calendar rows the planner shows for a range.
        readonly StudioCalendarOverview overview = new StudioCalendarOverview();

        // The hosts of Facebook's business dialogs, which the Facebook and Instagram web flows
        // may open.
        static readonly HashSet<string> dialogHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "www.facebook.com", "business.facebook.com" };

        internal static string StudioScript(string name)
        {
            using (var reader = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight." + name))) return reader.ReadToEnd();
        }

        /// <summary>
        /// For owner's scheduled videos in start..end that still lack an exact time, the embedded
        /// clock script reads the scheduled publish time from the signed-in Studio page; it answers
        /// a row with utc and clock, or null. Returns false when a time stayed unread or active
        /// turned false.
        /// </summary>
        async Task<bool> ReadYouTubeScheduleClocks(CoreWebView2 core, string owner, IEnumerable<WorkspaceScheduleItem> items, DateTime start, DateTime end, Func<bool> active)
        {
            string script = StudioScript("YouTubeStudioScheduleClock.js");
            var serializer = new JavaScriptSerializer();
            bool complete = true;
            foreach (var item in items.Where(x => x.Status == "Scheduled" && !x.ScheduledUtc.HasValue).ToList())
            {
                if (!active()) return false;
                var day = StudioCalendarCache.Day(item.Provenance, item.ObservedDateText);
                if (!day.HasValue || day < start || day > end) continue;
                var answer = serializer.Deserialize<StudioCalendarRow>(await ReadStudioDocument(core,
                    script.Replace("__OWNER__", serializer.Serialize(owner)).Replace("__VIDEO__", serializer.Serialize(item.RemoteId))));
                DateTimeOffset time;
                if (answer == null || !DateTimeOffset.TryParse(answer.utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time)) { complete = false; continue; }
                item.ScheduledUtc = time.UtcDateTime;
                item.StudioClock = answer.clock;
            }
            return complete && active();
        }

        /// <summary>
        /// Reads the file name each of owner's videos in start..end was uploaded from, so the
        /// calendar can show it beside library files. A name known from the previous read is kept
        /// without asking again. The read stops once active turns false.
        /// </summary>
        async Task ReadStudioOriginalFiles(CoreWebView2 core, string workspace, string owner, long generation, IEnumerable<WorkspaceScheduleItem> items,
            Dictionary<string, WorkspaceScheduleItem> before, DateTime start, DateTime end, Func<bool> active)
        {
            string script = StudioScript("YouTubeStudioOriginalFile.js");
            var serializer = new JavaScriptSerializer();
            foreach (var item in items.Where(x => x.WorkspaceId == workspace && string.IsNullOrEmpty(x.StudioOriginalFileName)).ToList())
            {
                if (!active()) return;
                WorkspaceScheduleItem previous;
                if (before.TryGetValue(item.RemoteId, out previous) && !string.IsNullOrEmpty(previous.StudioOriginalFileName))
                {
                    item.StudioOriginalFileName = previous.StudioOriginalFileName;
                    continue;
                }
                var day = StudioCalendarCache.Day(item.Provenance, item.ObservedDateText) ?? (item.ScheduledUtc.HasValue ? item.ScheduledUtc.Value.Date : (DateTime?)null);
                if (!day.HasValue || day < start || day > end) continue;
                string name = serializer.Deserialize<string>(await ReadStudioDocument(core,
                    script.Replace("__OWNER__", serializer.Serialize(owner)).Replace("__VIDEO__", serializer.Serialize(item.RemoteId))));
                if (!string.IsNullOrWhiteSpace(name)) item.StudioOriginalFileName = name.Trim();
            }
        }
    }
}
