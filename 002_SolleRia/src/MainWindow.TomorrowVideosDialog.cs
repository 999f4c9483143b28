using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Tomorrow's posts in the workspace zone for the chosen platform or all platforms. Rows that
        /// share a time and a source become one entry, listing each platform that carries it.
        /// </summary>
        void ShowTomorrow(string scope)
        {
            // Tomorrow comes from LocalNow's date and rows are compared by ImportedLocal's date,
            // so both must read the same zone or posts near midnight land on the wrong day.
            var day = LocalNow().Date.AddDays(1);
            var platforms = PlatformsInScope(scope);
            // Rows without a UTC time are dropped first, because ImportedLocal and the ordering
            // below read Utc.Value.
            var rows = CalendarImportedSchedules().Where(r => r.Utc.HasValue && platforms.Contains(r.Platform) && ImportedLocal(r).Date == day).ToList();
            // Each group must hold at least one target, since g[0] is read for ordering, time and
            // title.
            var groups = TomorrowTargets(rows).OrderBy(g => g[0].Row.Utc.Value).ToList();
            // The height grows 86 per entry from 230 and is capped at 640: 3 entries give 488, 5
            // would give 660 and get 640, and the list scrolls beyond that.
            var w = Dialog("Tomorrow’s videos", 600, Math.Min(640, 230 + groups.Count * 86));
            var root = new DockPanel { Margin = new Thickness(20) };
            // The count is of groups, not rows, so one release carried on three platforms counts
            // once.
            var heading = Stack(Text(day.ToString("dddd, MMMM d"), 16, Ink, true),
                Text((scope == "All platforms" ? "All platforms" : scope) + " · " + groups.Count + (groups.Count == 1 ? " scheduled release" : " scheduled releases") + " · " + FriendlyZone(), 12, Muted, false));
            heading.Margin = new Thickness(0, 0, 0, 12);
            // Heading and actions are docked before the list is added; the last child of the
            // DockPanel fills what is left, so the ScrollViewer must stay last.
            DockPanel.SetDock(heading, Dock.Top); root.Children.Add(heading);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            actions.Children.Add(Button("Open calendar", delegate { w.Close(); OpenCalendarDate("week", day); }));
            actions.Children.Add(Button("Close", w.Close, true));
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
            var list = new StackPanel();
            if (groups.Count == 0) list.Children.Add(Text("Nothing is scheduled for tomorrow" + (scope == "All platforms" ? "." : " on " + scope + "."), 13, Muted, false));
            foreach (var group in groups)
            {
                var first = group[0];
                // The first non-null source in the group is used, so a release linked to a library
                // video on only some platforms still gets its poster and library title.
                var source = group.Select(t => t.Source).FirstOrDefault(v => v != null);
                var row = new DockPanel();
                var poster = Thumbnail(source, 54, false, source != null);
                poster.Width = 54; poster.Margin = new Thickness(0, 0, 12, 0);
                DockPanel.SetDock(poster, Dock.Left); row.Children.Add(poster);
                // The title falls back from the library title, to the row title, to "<Platform>
                // post".
                string title = source != null ? DisplayTitle(source) : string.IsNullOrWhiteSpace(first.Row.Title) ? first.Row.Platform + " post" : first.Row.Title;
                // Distinct drops repeated labels when two rows in the group share both platform
                // and account name.
                var where = string.Join(" · ", group.Select(t => t.Row.Platform + (string.IsNullOrWhiteSpace(t.Row.AccountName) ? "" : " (" + t.Row.AccountName + ")")).Distinct());
                row.Children.Add(Stack(Text(ImportedLocal(first.Row).ToString("h:mm tt"), 12, Muted, true), Text(title, 13, Ink, true, 420), Text(where, AccountBodySize, Muted, false)));
                // Screen readers announce each card by its title rather than by reading out all
                // its text.
                AutomationProperties.SetName(row, title);
                list.Children.Add(Card(row, new Thickness(10, 8, 10, 8)));
            }
            root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            w.Content = root;
            // Show is modeless, unlike the preview, so the main window stays usable while this
            // list is open.
            w.Show();
        }

        /// <summary>
        /// Plays the imported file in a small window over the review, so the user can check it is
        /// the intended version before approving it.
        /// </summary>
        void ShowLibraryPreview(Video video, Window owner)
        {
            // A null video opens nothing.
            if (video == null) return;
            var w = Dialog("Preview " + SourceFilename(video), 560, 470);
            // With an owner, the preview stays above the review window it was opened from.
            if (owner != null) w.Owner = owner;
            var panel = new StackPanel { Margin = new Thickness(20) };
            var player = Thumbnail(video, 300, true, false);
            player.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(player);
            var path = Text(video.Path, 12, Muted, false); path.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(path);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            // Opening the full video leaves the preview open.
            actions.Children.Add(Button("Open full video", delegate { OpenFile(video.Path); }));
            actions.Children.Add(Button("Close", w.Close, true));
            panel.Children.Add(actions);
            w.Content = panel;
            // ShowDialog blocks until the preview is closed.
            w.ShowDialog();
        }

        /// <summary>
        /// The coverage entry is this video's and already has a scheduled or published post on the
        /// reviewed Page.
        /// </summary>
        static bool FacebookCoverageMatches(InboxVideoCoverage item, Video video, MetaReadIdentity identity)
        {
            // Any null input counts as no match.
            if (item == null || video == null || identity == null || item.Platforms == null) return false;
            // A matching hash, compared case-insensitively, is enough even when the ids differ.
            if (item.VideoId != video.Id && !string.Equals(item.SourceHash, video.Hash, StringComparison.OrdinalIgnoreCase)) return false;
            // Only Scheduled or Published posts on this exact Page count; any other status or Page
            // does not.
            return item.Platforms.Any(p => p.Platform == "Facebook" && p.AccountId == identity.PageId && (p.Status == "Scheduled" || p.Status == "Published"));
        }

        /// <summary>
        /// Records the reviewed release in the Facebook journal before anything is uploaded; the
        /// target is the UTC time the review resolved from the form.
        /// </summary>
        static MetaPublishingJob PrepareFacebookJob(MetaPublishingJournal journal, FacebookPublishReviewResult review, Video video, MetaReadIdentity identity, string workspace, string local, string title, string caption, bool ai, bool publishNow, string acknowledgedOperation, string copyIntent)
        {
            // TargetUtc must be set; .Value throws InvalidOperationException when the review
            // resolved no time.
            return journal.Create(workspace, identity.PageId, video, review.TargetUtc.Value, caption, title, ai, publishNow, acknowledgedOperation, copyIntent);
        }
    }
}
