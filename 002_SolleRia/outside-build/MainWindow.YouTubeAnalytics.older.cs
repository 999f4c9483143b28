/*
 * Builds the YouTube results page: a heading, a row with a local-planning switch, a sync button
 * and the last-sync time, a picker listing the whole channel plus each connected video, and a
 * results panel. One render step rebuilds the results panel. It runs once at the end and again on
 * every picker change, and it shows an error notice, a pending-address notice or the performance
 * cards for the selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private void YouTubeAnalytics()
        {
            var ac = ConnectedIdentity();
            var videos = ConnectedVideos();
            Heading("YouTube results", ac.DisplayName + " · Cached lifetime results from the latest read-only sync.");

            var actions = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
            // Local planning sets the shared analyticsLocal flag and redraws the whole window.
            // Nothing in this view sets the flag back, and while it is set the error and
            // pending-address notices below are skipped.
            var local = Button("Local planning", () => { analyticsLocal = true; Render(); }, false, false);
            DockPanel.SetDock(local, Dock.Right);
            actions.Children.Add(local);
            var refresh = Button("Sync YouTube", () => SyncYouTube(), true, false);
            DockPanel.SetDock(refresh, Dock.Right);
            actions.Children.Add(refresh);
            // DateTime.MinValue means no sync has run yet. Otherwise the sync time is converted to
            // local time and shown in the short general pattern, and demo data gets a fixture
            // marker.
            var updated = Text("Last sync: " + (ac.LastSyncUtc == DateTime.MinValue ? "not yet run" : ac.LastSyncUtc.ToLocalTime().ToString("g")) + (demo ? " · UI FIXTURE" : ""), 12, Muted, false);
            updated.VerticalAlignment = VerticalAlignment.Center;
            actions.Children.Add(updated);
            content.Children.Add(actions);

            // Entry 0 is the channel total, which has no Video, so SelectedIndex 0 opens on the
            // whole channel; with three videos the list holds four options.
            var filter = new ComboBox
            {
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 20),
                ItemsSource = new[] { new AnalyticsOption { Title = "Whole channel" } }
                    .Concat(videos.Select(v => new AnalyticsOption { Title = v.Title, Video = v })).ToList(),
                SelectedIndex = 0
            };
            VisualChoices(filter, AnalyticsChoice);
            filter.ToolTip = "Choose a channel total or an individual video";
            content.Children.Add(filter);
            var results = new StackPanel();
            content.Children.Add(results);

            Action render = () =>
            {
                results.Children.Clear();
                var selection = filter.SelectedItem as AnalyticsOption;
                // A selected video counts only if its Id is still in the connected list. The
                // channel entry or a stale video leaves video null, which means channel totals.
                var video = selection != null && selection.Video != null && videos.Any(v => v.Id == selection.Video.Id) ? selection.Video : null;
                if (!analyticsLocal && ac.Status == "Error")
                {
                    results.Children.Add(Notice("YouTube authorization or synchronization needs attention: " + ac.LastError + ". Every action's local plan remains available below.", true, "Sync YouTube", () => SyncYouTube()));
                    Push(results, CreateAction());
                    return;
                }
                if (!analyticsLocal && video != null && string.IsNullOrEmpty(video.PublicVideoId))
                {
                    results.Children.Add(Notice(video.Title + " has finished uploading, but YouTube has not assigned its public watch address yet. We will retry automatically; if it remains stuck, open YouTube Studio.", true, "Open YouTube Studio", () => OpenUrl(video.RemoteStudioUrl)));
                    Push(results, CreateAction());
                    return;
                }
                // Remote figures are claimed only when the status is Connected and at least one
                // sync has stored a time.
                bool hasRemoteAnalytics = ac.Status == "Connected" && ac.LastSyncUtc != DateTime.MinValue;
                results.Children.Add(Notice((hasRemoteAnalytics ? "Using cached %, CTR and retention from the latest YouTube read. " : "Using calculated planning results because YouTube has not supplied analytics yet. ") + YouTubeQuotaCooldown.StatusLine(), false, "", null));
                if (!analyticsLocal)
                {
                    string filterMessage = !hasRemoteAnalytics ? "Sync YouTube to replace estimates with actual cached results. " : "";
                    results.Children.Add(Text(filterMessage + "All-lifetime studio retention is multiplied by each piece's existing intended first hours, interval and planned total hours.", 12, Muted, false) as UIElement);
                }

                // Channel cards fall back to the empty set when no sync has run or LastError is
                // not the empty string, even while the status reads Connected.
                results.Children.Add(NativeReportViews.Cards(video == null
                    ? ((ac.LastSyncUtc == DateTime.MinValue || ac.LastError != "") ? NativeReportViews.EmptyChannelPerformanceCards() : NativeReportViews.ChannelPerformanceCards(ac))
                    : NativeReportViews.VideoPerformanceCards(video)));
                // The report is built on every render but shown only when a single video is
                // selected.
                IndividualReportCard selectedReport = NativeReportViews.BuildIndividualReport(ac, video);
                if (video != null && selectedReport != null) Push(results, selectedReport.ToUiElement());
            };
            // Picker changes clear and refill the same results panel; the direct call below fills
            // it the first time.
            filter.SelectionChanged += (_, __) => render();
            render();
        }
    }
}
