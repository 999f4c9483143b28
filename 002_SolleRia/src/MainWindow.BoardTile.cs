/*
 * Builds the calendar tile for one board card, resolves a card's YouTube Studio video id from
 * remote evidence, and cancels or reviews an app-held release. BoardTile reads the card, its parts
 * and its pending destinations to derive a time label, a caption, a tooltip and per-platform
 * badges. It then wires click, drag, context-menu and drop handlers that call other MainWindow
 * board methods. The workspace id (Wid) is read while the tile is built and captured by the drag
 * and delete handlers. CancelOrReviewBoardJob clears or discards a job through the platform's job
 * repository and refreshes the saved app schedule, or else shows the imported schedule's details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using Windows.Security.Credentials;

namespace SolleRia {
public partial class MainWindow : Window {

        /// <summary>
        /// Returns an outer Border holding the clickable header and a row of badges. When first is
        /// false, the poster, the time prefix and the caption line are left out. When singleTarget
        /// is false, the tile gets no drop target. When preview is given, it runs just before a
        /// drag starts.
        /// </summary>
        private UIElement BoardTile(VisualBoardCard card, bool singleTarget = true, bool first = true, Action preview = null) {
            Border outer = new Border {
                Margin = new Thickness(0, 1, 1, 2), Padding = new Thickness(3),
                Background = Brushes.Transparent, BorderBrush = AppearancePreferences.Brush("Border"),
                BorderThickness = new Thickness(0.0)
            };
            StackPanel content = new StackPanel();
            DockPanel header = new DockPanel();
            if (first) {
                UIElement poster = this.BoardPoster(card);
                DockPanel.SetDock(poster, Dock.Left);
                header.Children.Add(poster);
            }
            StackPanel text = new StackPanel();
            string status = this.BoardDisplayStatus(card);
            // Only the calendar date is compared, so a card from earlier today is not past and
            // keeps its normal ink.
            bool past = card.Local.Date < this.LocalNow().Date;
            Brush ink = past ? this.Muted : this.Ink;
            // When Parts is null the comparison with true yields false rather than throwing.
            bool immediate = card.Parts?.Any(p => p.Destinations.Any(r => r.PublishNow)) == true;
            if (card.PendingDestinations.Count > 0) {
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(this.state.SettingsFor(this.Wid).TimeZoneId);
                // A held destination whose target instant is already at or before now also counts
                // as immediate, which turns the label into "Multiple times".
                immediate = immediate || card.PendingDestinations.Any(r => new DateTime(r.TargetUtcTicks, DateTimeKind.Utc).ToLocalTime() <= this.LocalNow().ToLocalTime());
            }
            // Both flags need at least one destination, because All over an empty list is true.
            bool timesByPlatform = card.Destinations.Count > 0 && card.Destinations.All(r => r.PublishNow);
            bool exactTimesByPlatform = card.Destinations.Count > 0 && card.Destinations.All(r => !r.Utc.HasValue && StudioCalendarCache.Day(r.Provenance, r.DateText).HasValue);
            // Distinct().Skip(1).Any() holds when at least two different Studio clock labels
            // exist. Two exact platform times that differ are then shown as "Multiple times".
            if (exactTimesByPlatform && card.Destinations.Select(r => StudioClockLabel(r.StudioClock)).Distinct().Skip(1).Any()) immediate = true;
            // The label is chosen in order: immediate, then exact Studio time, then "Post now",
            // then local time. For example, a plain card at 15:05 shows "3:05 PM".
            string label = immediate ? "Multiple times" : exactTimesByPlatform ? StudioClockLabel(card.Destinations[0].StudioClock) : timesByPlatform ? "Post now" : card.Local.ToString("h:mm tt");
            text.Children.Add(Text((first ? label + " · " : "") + status, 12.0, ink, !past));
            // The caption is the first non-empty line of the title. It becomes "Video" when the
            // title is null, empty, or only line breaks.
            string caption = (card.Title ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "Video";
            TextBlock captionText = Text(caption, 12, ink, false);
            captionText.TextTrimming = TextTrimming.CharacterEllipsis;
            // Month cells allow one 18-unit line; other views allow about two wrapped lines,
            // capped at 32.
            if (this.calendarMonthView) {
                captionText.TextWrapping = TextWrapping.NoWrap;
                captionText.MaxHeight = 18;
            } else captionText.MaxHeight = 32;
            if (first) text.Children.Add(captionText);
            // Here the exact Studio time is checked before immediate, which is the reverse of the
            // label order. A card with exact, differing platform times therefore reads date ·
            // "Multiple times" either way.
            string when = exactTimesByPlatform ? card.Local.ToString("D") + " · " + label : immediate ? card.Local.ToString("D") + " · Multiple times" : timesByPlatform ? "Requested " + card.Local.ToString("MMM d, h:mm:ss tt") : card.Local.ToString("f");
            // The button's own action does nothing. Click-to-inspect is handled by the outer
            // border's mouse handlers further down.
            Button tile = this.BoardSmallButton("", card.Title + " · " + when, () => {});
            StackPanel detail = new StackPanel { MaxWidth = 320 };
            detail.Children.Add(Text(caption + " · " + when, 13, this.Ink, true));
            foreach (string platform in card.Platforms.Distinct()) {
                detail.Children.Add(Text(BoardPlatformStatus(card, platform), 12, this.Ink, false));
            }
            tile.ToolTip = new ToolTip { Content = detail, Background = AppearancePreferences.Brush("Surface"), Padding = new Thickness(9) };
            ToolTipService.SetShowDuration(tile, 20000);
            tile.BorderThickness = new Thickness(0); tile.Margin = new Thickness(0); tile.Padding = new Thickness(0);
            tile.HorizontalContentAlignment = HorizontalAlignment.Stretch; tile.Background = Brushes.Transparent;
            // The template is replaced with a bare ContentPresenter, so the button draws only the
            // header with no chrome or hover visuals.
            tile.Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
            if (past) tile.Cursor = Cursors.Arrow;
            tile.Tag = card;
            header.Children.Add(text);
            tile.Content = header; content.Children.Add(tile);
            // The left margin indents the badges under the text, past the poster column: 25 in
            // month view, 34 otherwise.
            WrapPanel badges = new WrapPanel {
                Margin = new Thickness((this.calendarMonthView ? 25 : 34), 0, 0, 0)
            };
            // A card without parts is treated as its own single part.
            List<VisualBoardCard> parts = card.Parts ?? new List<VisualBoardCard> { card };
            // Facebook gets no time badge. Each other platform collects the distinct times of the
            // parts that carry it. Groups are sorted by the first time as text, so "10:00 AM"
            // sorts before "9:00 AM".
            var assignments = card.Platforms.Distinct().Where(p => p != "Facebook").Select(p =>
                new { Platform = p, Times = parts.Where(c => c.Platforms.Contains(p)).Select(c => c.Local.ToString("h:mm tt")).Distinct().ToList() }).OrderBy(p => p.Times.FirstOrDefault()).ToList();
            // Platforms with the same set of times share a group, for example "9:00 AM / 5:00 PM"
            // for two platforms posted twice.
            foreach (var timeGroup in assignments.GroupBy(p => string.Join(" / ", p.Times))) {
                WrapPanel timeBadges = badges;
                // Only immediate cards show the times as text, in a sub-panel per group. Otherwise
                // the chips go straight into the badge row.
                if (immediate) {
                    timeBadges = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
                    TextBlock point = Text(timeGroup.Key, AccountBodySize, Muted, false);
                    point.VerticalAlignment = VerticalAlignment.Center;
                    point.Margin = new Thickness(0, 0, 4, 0);
                    timeBadges.Children.Add(point);
                    timeBadges.Margin = new Thickness(0, 0, 4, 0);
                    badges.Children.Add(timeBadges);
                }
                foreach (var assignment in timeGroup) {
                string platform = assignment.Platform;
                // The chip is muted for past cards, and for platforms that no part carries.
                Border chip = this.PlatformChip(platform, past || !parts.Any(c => c.Platforms.Contains(platform)) ? Muted : null);
                ScheduledPost remote = card.Rows.FirstOrDefault(r => r.Platform == platform);
                // Any row changed in the board draft gets a trailing "◷" marker after its chip.
                bool changedLocally = remote != null && this.boardDraft.IsChanged(remote.Id);
                chip.ToolTip = this.BoardPlatformStatus(card, platform);
                var badge = this.BoardSmallButton("", platform + " details for " + card.Title + " · " + card.Local.ToString("D") + " " + timeGroup.Key, () => this.InspectBoardPlatform(card, platform));
                badge.Content = chip;
                badge.ToolTip = chip.ToolTip;
                badge.BorderThickness = new Thickness(0); badge.Padding = new Thickness(0);
                badge.Background = Brushes.Transparent;
                timeBadges.Children.Add(badge);
                if (changedLocally) timeBadges.Children.Add(Text("◷", AccountBodySize, Muted, false));
                }
            }
            // Each platform gets one held badge, which shows the first held entry's status and
            // target time. Clicking it passes the whole group to the recovery dialog.
            foreach (var heldGroup in card.PendingDestinations.GroupBy(r => r.Platform)) {
                var held = heldGroup.ToList();
                var firstHeld = held[0];
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(this.state.SettingsFor(this.Wid).TimeZoneId);
                // The target is shown in the workspace's configured time zone rather than the
                // machine's local zone.
                DateTime target = TimeZoneInfo.ConvertTimeFromUtc(new DateTime(firstHeld.TargetUtcTicks, DateTimeKind.Utc), zone);
                string tip = firstHeld.Platform + " · " + firstHeld.Status + " · " + target.ToString("ddd MMM d, h:mm tt") + " " + this.FriendlyZone() + "\n" + firstHeld.Detail;
                if (card.Platforms.Contains(firstHeld.Platform)) tip += "\n" + this.BoardPlatformStatus(card, firstHeld.Platform);
                var heldBadge = this.BoardSmallButton("", "Release status · " + tip, () => this.ShowCommandReleaseRecovery(held));
                heldBadge.Padding = new Thickness(2, 0, 3, 0); heldBadge.Margin = new Thickness(1, 1, 3, 1); heldBadge.ToolTip = tip;
                StackPanel heldContent = new StackPanel { Orientation = Orientation.Horizontal };
                heldContent.Children.Add(this.PlatformChip(firstHeld.Platform, null));
                heldContent.Children.Add(Text("!", AccountBodySize, this.Ink, true));
                heldBadge.Content = heldContent;
                badges.Children.Add(heldBadge);
            }
            // AI provenance is part of the saved library, not of a platform
            // assignment; every derivative inherits it without asking the user again.
            if (card.Source != null && card.Source.AiGenerated) {
                TextBlock ai = Text("AI", AccountBodySize, Muted, true);
                ai.Margin = new Thickness(3, 0, 3, 0);
                ai.VerticalAlignment = VerticalAlignment.Center;
                ai.ToolTip = "Video marked AI-generated in the library";
                AutomationProperties.SetName(ai, "AI-generated video");
                badges.Children.Add(ai);
            }
            Button addPlatform = null;
            // The "+" button appears only for future cards that are not pending-only, have a
            // library source, and still lack some platform.
            if (!card.PendingOnly && card.Local > this.LocalNow() && card.Source != null && MissingBoardPlatforms(card).Length > 0)
            { addPlatform = this.BoardSmallButton("+", "Add platform for " + card.Title, () => this.BoardPlatforms(card.Source, card.Local, MissingBoardPlatforms(card), false)); badges.Children.Add(addPlatform); }
            content.Children.Add(badges);
            outer.Child = content;
            // Pending-only cards stop here, with no click, drag, context menu or drop target.
            if (card.PendingOnly) return outer;
            // start records the press position. A release within 5 units of it counts as a click
            // and opens the inspector, and start is cleared either way.
            Point? start = null;
            outer.PreviewMouseLeftButtonDown += (s, e) => { start = e.GetPosition(outer); };
            outer.PreviewMouseLeftButtonUp += (s, e) => { if (start.HasValue && (e.GetPosition(outer) - start.Value).Length < 5) this.BoardInspect(card); start = null; };
            // Dragging starts only past the system drag distance, never for past days and never
            // once the card's time has been reached. The payload is a VisualBoardDrag under
            // VisualBoardDragFormat, which the drop targets of AttachBoardDrop read; a drag that
            // lands nowhere leaves the card where it was.
            outer.PreviewMouseMove += (s, e) => { if (e.LeftButton != MouseButtonState.Pressed || start == null || (e.GetPosition(outer) - start.Value).Length < SystemParameters.MinimumHorizontalDragDistance || past || DateTime.Now >= card.Local) return; if (preview != null) preview(); try { if (DragDrop.DoDragDrop(outer, new DataObject(VisualBoardDragFormat, new VisualBoardDrag { Workspace = Wid, Card = card }), DragDropEffects.Move) == DragDropEffects.None) BoardNotice("The card stayed where it was."); } catch (Exception x) { MessageBox.Show(x.Message); } start = null; };
            // Every non-pending tile gets "View details" and "Use again". The other entries depend
            // on the card's callbacks, its local-plan rows and its platform evidence.
            ContextMenu menu = MidnightMenu(160);
            MenuItem details = new MenuItem { Header = "View details" };
            details.Click += (s, e) => this.BoardInspect(card);
            menu.Items.Add(details);
            if (card.LinkSource != null) {
                MenuItem link = new MenuItem { Header = "Link library video…" };
                link.Click += (s, e) => card.LinkSource();
                menu.Items.Add(link);
            }
            // The TikTok Studio action is offered only while the card's time is still ahead.
            if (card.ManageTikTok != null && card.Local > this.LocalNow()) {
                MenuItem tiktok = new MenuItem { Header = "Remove or replace in TikTok Studio…" };
                tiktok.Click += (s, e) => card.ManageTikTok();
                menu.Items.Add(tiktok);
            }
            MenuItem add = new MenuItem { Header = "Use again" };
            add.Click += (s, e) => {
                this.BoardReuse(card);
            };
            menu.Items.Add(add);
            // Each local-plan row in each part gets its own remove entry, labelled with that
            // destination's platform and time.
            foreach (var part in parts) foreach (var row in part.Rows.Where(VisualScheduleDraft.LocalPlan)) {
                VisualBoardCard target = LocalDestination(part, row);
                MenuItem removeLocal = new MenuItem { Header = "Remove local plan · " + row.Platform + " · " + target.Local.ToString("h:mm tt") };
                removeLocal.Click += (s, e) => this.RemoveCalendarPlan(target);
                menu.Items.Add(removeLocal);
            }
            // Offer one delete operation per platform.
            foreach (string platform in parts.Where(c => c.HasPlatformEvidence)
                .SelectMany(c => c.Platforms).Distinct()) {
                // Wid is copied now, so a deletion started later targets the workspace the menu
                // was built for.
                string workspace = Wid;
                MenuItem delete = new MenuItem { Header = "Delete on " + platform + "…" };
                delete.Click += (s, e) => this.ReviewBoardDeletion(card, platform, workspace);
                menu.Items.Add(delete);
            }
            outer.ContextMenu = menu;
            // Only future, single-target tiles accept drops.
            if (card.Local > this.LocalNow() && singleTarget) this.AttachBoardDrop(outer, card.Local, card, null);
            return outer;
        }

        // Use remote evidence only after proving it belongs to the bound Studio
        // channel and the exact uploaded candidate. Do not fall back to a Studio
        // title search or calendar date: duplicate files can have identical titles.
        internal static string BoardYouTubeStudioVideoId(string workspace,
            string connectedChannel,
            IEnumerable<string> accountIds,
            IEnumerable<RemoteScheduledPost> evidence) {
            // Channel checks come first. Any non-empty account id or any row for a different
            // channel throws. So does a row whose workspace is set but differs.
            WorkspaceMediaBrowser.StudioTarget(connectedChannel, connectedChannel, null);
            List<RemoteScheduledPost> rows = evidence.ToList();
            if (accountIds.Any(id => !string.IsNullOrEmpty(id) && id != connectedChannel)
                || rows.Any(p => p != null && (p.ChannelId != connectedChannel
                    || (!string.IsNullOrEmpty(p.WorkspaceId) && p.WorkspaceId != workspace))))
                throw new InvalidOperationException(
                    "This calendar entry belongs to another channel. Refresh the current workspace’s schedule.");
            // Missing, null, unverified or id-less evidence gives null instead. A row with an
            // empty workspace id passes the throw check but is rejected here.
            if (rows.Count == 0 || rows.Any(p => p == null || !p.Verified
                || p.WorkspaceId != workspace || string.IsNullOrEmpty(p.RemoteId))) return null;
            // Ordinal distinct ids must collapse to exactly one 11-character id of letters,
            // digits, "_" or "-". For example, two rows both holding the same valid id return it.
            // Two different ids return null.
            List<string> ids = rows.Select(p => p.RemoteId).Distinct(StringComparer.Ordinal).ToList();
            if (ids.Count != 1 || !Regex.IsMatch(ids[0], @"\A[A-Za-z0-9_-]{11}\z")) return null;
            return ids[0];
        }

        /// <summary>
        /// Jobs from a workspace other than the one shown are ignored.
        /// </summary>
        private void CancelOrReviewBoardJob(string workspace, ImportedSchedule job) {
            if (workspace != this.Wid) return;
            // App-job TikTok or Instagram attempts that need attention or missed posting, and
            // carry a target time, are cleared from the calendar instead of being opened.
            if ((job.Platform == "TikTok" || job.Platform == "Instagram")
                && job.Provenance == "app-job"
                && (job.Status == "Needs attention" || job.Status == "Missed posting")
                && job.Utc.HasValue
                && (job.Id ?? "").StartsWith("appjob:", StringComparison.Ordinal)) {
                try {
                    // The attempt id is the job id without its "appjob:" prefix. For example,
                    // "appjob:abc" gives "abc".
                    string attempt = job.Id.Substring("appjob:".Length);
                    if (job.Platform == "Instagram") this.InstagramJobs()
                        .RemoveAttentionFromCalendar(workspace, job.AccountId,
                            attempt, job.Utc.Value);
                    else this.TikTokJobs().RemoveAttentionFromCalendar(workspace,
                        job.AccountId, attempt, job.Utc.Value);
                    this.RefreshSavedAppSchedule(workspace);
                    this.BoardNotice(job.Platform
                        + " attempt removed from the calendar.");
                } catch (Exception x) {
                    UiNotice.Show(this, x.Message, job.Platform + " job changed");
                }
                return;
            }
            // Anything that is not an app-scheduled or missed app job with an account opens
            // read-only details. A missed TikTok or Instagram job reaches the code below only when
            // it has no target time.
            if (job.Provenance != "app-job" || string.IsNullOrEmpty(job.AccountId)
                || !(job.Id ?? "").StartsWith("appjob:", StringComparison.Ordinal)
                || (job.Status != "App scheduled" && job.Status != "Missed posting")) {
                this.ImportedScheduleDetails(job);
                return;
            }
            string operation = job.Id.Substring("appjob:".Length);
            try {
                if (job.Platform == "Instagram") {
                    var repository = this.InstagramJobs();
                    // SingleOrDefault throws when two saved jobs match. The catch below reports
                    // that as a notice.
                    var saved = repository.ReadForDisplay(workspace).SingleOrDefault(j =>
                        j.Request.WorkspaceId == workspace && j.Request.InstagramId == job.AccountId
                        && j.Request.OperationId == operation
                        && j.Request.TargetUtc == job.Utc);
                    // A discard is refused while that workspace's Instagram dispatch is running,
                    // or when no saved job matches workspace, account, operation and target time.
                    if (saved == null || this.instagramDispatch.IsRunning(workspace))
                        throw new InvalidOperationException("The Instagram release changed. Refresh its status.");
                    repository.DiscardUnsent(workspace, saved.Id);
                } else if (job.Platform == "TikTok") {
                    var repository = this.TikTokJobs();
                    var saved = repository.ReadForDisplay(workspace).SingleOrDefault(j =>
                        j.Request.WorkspaceId == workspace && j.Request.OpenId == job.AccountId
                        && j.Request.OperationId == operation
                        && j.Request.TargetUtc == job.Utc);
                    // The TikTok path applies the same rule, matching on OpenId instead of
                    // InstagramId.
                    if (saved == null || this.tiktokDispatch.IsRunning(workspace))
                        throw new InvalidOperationException("The TikTok release changed. Refresh its status.");
                    repository.DiscardUnsent(workspace, saved.Id);
                } else {
                    this.ImportedScheduleDetails(job);
                    return;
                }
                // The refresh runs only after a successful discard, because unknown platforms
                // return before it.
                this.RefreshSavedAppSchedule(workspace);
                this.BoardNotice("Removed the unsent " + job.Platform + " release from your calendar.");
            } catch (Exception x) { UiNotice.Show(this, x.Message, "Review this release"); }
        }
    }
}
