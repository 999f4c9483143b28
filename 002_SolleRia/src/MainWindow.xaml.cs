/*
 * Builds the calendar board's per-platform post dialogs and the remove and move actions inside
 * them. InspectBoardPlatform opens a modal whose content comes from BuildBoardPlatformDetails.
 * That content lists each imported record for the chosen platform, then each local draft row, and
 * gives each one buttons. Every remove button comes from BoardPlatformRemoveButton, which sends
 * the click to one of four paths: remote deletion review, hiding an unconfirmed Instagram attempt,
 * job cancellation, or RemoveCalendarPlan. Actions run through a wrapper that closes the dialog
 * first and then drops the action if the active workspace (Wid) changed while the dialog was open.
 * PickBoardDestination stores a pick state and hides the inspector so the user can choose a new
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Web;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Enumeration;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Microsoft.Web.WebView2.Core;

namespace SolleRia;

public partial class MainWindow
{
    private void RemoveCalendarPlan(VisualBoardCard card)
    {
        // Removal goes ahead only for plain local plans: the card must have no platform evidence,
        // must have at least one row, and every row must belong to the current workspace.
        if (card.HasPlatformEvidence || card.Rows.Count == 0 || card.Rows.Any(p => p.WorkspaceId != Wid)) return;
        // In demo mode a no-op saver is passed, so the change is not persisted; otherwise
        // Store.Save writes it.
        BoardChange(() => boardDraft.RemoveImmediately(state, card.Rows.Select(p => p.Id),
            demo ? _ => { } : Store.Save), "Removed from your local calendar.");
    }
    private void InspectBoardPlatform(VisualBoardCard card, string platform)
    {
        var dialog = UiNotice.BuildWindow(this, "", platform + " post details");
        // The width is clamped to 300–600: a 1000-wide work area gives 952, capped to 600; a
        // 320-wide area gives 272, raised to 300.
        dialog.Width = Math.Min(600, Math.Max(300, SystemParameters.WorkArea.Width - 48));
        dialog.Content = UiNotice.CreateFrame(BuildBoardPlatformDetails(card, platform, dialog.Close));
        // The inline inspector is hidden before the modal opens so the two don't show at the same
        // time.
        boardInspector!.Visibility = Visibility.Collapsed;
        dialog.ShowDialog();
    }

    private StackPanel BuildBoardPlatformDetails(VisualBoardCard card, string platform, Action dismiss)
    {
        // The workspace is captured when the dialog is built. run closes the dialog first and then
        // skips the action if the user switched workspace in the meantime.
        var workspace = Wid;
        Action<Action> run = action =>
        {
            dismiss();
            if (workspace == Wid) action();
        };
        var panel = new StackPanel();
        var header = UiNotice.CreateHeader(platform + " post details", dismiss, "Close platform details");
        header.Margin = new Thickness(0, 0, 0, 16);
        panel.Children.Add(header);
        // Only the first line of the title is shown, with "Video" when it is null; the full title
        // stays in the tooltip.
        var title = Text((card.Title ?? "Video").Split('\n')[0], 17, Ink, true);
        title.Margin = new Thickness(0, 0, 0, 12);
        title.TextWrapping = TextWrapping.Wrap;
        title.MaxHeight = 72;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.ToolTip = card.Title;
        panel.Children.Add(title);
        // outer keeps the header and title fixed, and panel is reassigned to the scrolling body
        // that receives all rows below.
        var outer = panel;
        panel = new StackPanel();
        // The scroll height is the work-area height minus 290, clamped to 110–340: 800 gives 510,
        // capped to 340; 350 gives 60, raised to 110.
        outer.Children.Add(new ScrollViewer {
            Content = panel,
            MaxHeight = Math.Max(110, Math.Min(340, SystemParameters.WorkArea.Height - 290)),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        // These imported records for the platform are kept in a list because their count later
        // decides whether local rows get their own Move button.
        var displayed = card.Destinations.Where(row => row.Platform == platform).ToList();
        foreach (var row in displayed)
        {
            // A staged move matches only while its BeforeUtc still equals the record's current
            // Utc, so once the platform time changes the old move no longer appears here.
            var pending = boardMoves.FirstOrDefault(item => item.Workspace == Wid && item.Identity == ImportedIdentity(row) && item.BeforeUtc == row.Utc);
            var local = ImportedLocal(row);
            // A one-record card, so this row's remove button acts on this record alone.
            var rowCard = new VisualBoardCard{ Title = card.Title, Local = local,
                Platforms = new List<string>{ platform }, Destinations = new List<ImportedSchedule>{ row }, ManageTikTok = card.ManageTikTok };
            var group = new StackPanel();
            var line = new DockPanel{ Margin = new Thickness(0, 0, 0, 6) };
            var account = string.IsNullOrWhiteSpace(row.AccountName) ? row.AccountId : row.AccountName;
            // The accessible context for the remove button. With no Utc it reads the long date
            // plus the studio clock label; otherwise it reads the full date and time plus the zone
            // name, prefixed with the account when one is known.
            var recordContext = (string.IsNullOrWhiteSpace(account) ? "" : account + " · ") + (row.Utc is null
                    ? local.ToString("D") + " · " + StudioClockLabel(row.StudioClock)
                    : local.ToString("f")) + (row.Utc is null ? "" : " · " + FriendlyZone());
            var remove = BoardPlatformRemoveButton(rowCard, platform, run, recordContext);
            DockPanel.SetDock(remove, Dock.Right); line.Children.Add(remove);
            var chip = PlatformChip(platform); chip.VerticalAlignment = VerticalAlignment.Center;
            chip.Margin = new Thickness(0, 0, 8, 0); DockPanel.SetDock(chip, Dock.Left); line.Children.Add(chip);
            // The name falls back from account name to account id to the platform name.
            var name = Text((row.AccountName ?? row.AccountId ?? platform)
                + (row.Utc is null ? "" : " · " + FriendlyZone()), 13, Ink, true);
            name.VerticalAlignment = VerticalAlignment.Center;
            name.TextWrapping = TextWrapping.Wrap;
            line.Children.Add(name); group.Children.Add(line);
            // Precedence: post-now first, then app job, then Scheduled status, else "Recorded
            // time".
            var status = row.PublishNow ? "Post now requested"
                : row.Provenance == "app-job" ? "Local job time"
                : row.Status == "Scheduled" ? "Last known schedule" : "Recorded time";
            if (row.Utc is not null)
            {
                group.Children.Add(BoardAlertTime(status, local, false));
            }
            else
            {
                group.Children.Add(Text(local.ToString("D") + " · " + StudioClockLabel(row.StudioClock),
                    13, Muted));
            }
            // A pending move without a TargetUtc cannot be placed in a zone, so only its
            // AfterLocal is shown and the user is asked to pick again.
            var timeUnknown = pending is not null && pending.TargetUtc is null;
            if (timeUnknown)
            {
                group.Children.Add(BoardAlertTime("Previously chosen", pending!.AfterLocal, true));
                group.Children.Add(Text("The original time zone was not saved. Choose a time in " + FriendlyZone()
                    + " to keep this move.", 12, Muted));
            }
            else if (pending is not null)
            {
                // The pending UTC target is shown in the workspace's configured time zone, not the
                // machine's.
                var pendingOnThisPost = TimeZoneInfo.ConvertTimeFromUtc(pending.TargetUtc!.Value,
                    TimeZoneInfo.FindSystemTimeZoneById(state.SettingsFor(Wid).TimeZoneId));
                group.Children.Add(BoardAlertTime("Pending move", pendingOnThisPost, true));
            }
            var box = new Border{ Child = group, Padding = new Thickness(14, 10, 14, 14),
                CornerRadius = new CornerRadius(7), Background = AppearancePreferences.Brush("SurfaceAlt") };
            panel.Children.Add(box);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 12) };
            // Emphasized actions use SecondaryButton; the rest use the smaller board button.
            Action<string, string, bool, Action> add = (label, detail, emphasized, action) =>
                actions.Children.Add(emphasized ? SecondaryButton(label, detail, action) : BoardSmallButton(label, detail, action));
            if (row.Provenance == "app-job")
            {
                var badge = EvidenceBadge(row);
                var evidence = Text(badge.Label + " · " + badge.Detail, 12, Muted);
                evidence.Margin = new Thickness(0, 6, 0, 0);
                evidence.TextWrapping = TextWrapping.Wrap;
                group.Children.Add(evidence);
                add("Review " + platform + " app job", "Review this saved job and its recovery actions", false, () =>
                    ImportedScheduleDetails(row));
            }
            // Verify is offered outside demo mode only, for Scheduled Instagram or TikTok records
            // that are not app jobs and whose id is 10–30 digits.
            if (!demo && (platform == "Instagram" || platform == "TikTok")
                      && row.Status == "Scheduled" && row.Provenance != "app-job"
                      && Regex.IsMatch(row.Id ?? "", @"^[0-9]{10,30}$"))
            {
                add("Verify time", "Check this post on " + platform, false, () => StartVerifyImportedSchedule(workspace, row));
            }
            // A new time can be chosen when there is no pending move, or when it must be
            // re-picked. The platform time must still be in the future and the status must be
            // Scheduled or App scheduled.
            if ((pending is null || timeUnknown)
                && row.Utc is DateTime platformUtc && platformUtc > DateTime.UtcNow
                && (row.Status == "Scheduled" || row.Status == "App scheduled"))
            {
                var destination = new VisualBoardCard{ Title = card.Title, Local = local,
                    Platforms = new List<string>{ platform },
                    Destinations = new List<ImportedSchedule>{ row } };
                // Choosing a target on this card stages a remote move rather than saving it.
                destination.MoveRemote = target => StageVisualRemoteMove(destination.Destinations, target);
                add(timeUnknown ? "Choose time again" : "Move " + platform + " only", "Choose a new time", true,
                    () => PickBoardDestination(destination, platform));
            }
            if (pending is not null)
            {
                // The lifted comparison is false when either time is null, so a move with an
                // unknown target never offers the Instagram replacement path.
                if (!demo && platform == "Instagram" && row.Provenance != "app-job"
                          && pending.TargetUtc > row.Utc)
                {
                    var movedPost = new UnifiedCorrectionAction{
                        WorkspaceId = Wid, Platform = platform, AccountId = row.AccountId, RemoteId = row.Id,
                        ObservationKey = row.ObservationKey, OldUtc = row.Utc, NewUtc = pending.TargetUtc,
                        OriginalCaption = row.Title
                    };
                    if (card.LinkSource is not null) add("Link original video…",
                        "Choose the original for this Instagram post", false, card.LinkSource);
                    if (InstagramLegacyReviewable(movedPost))
                    {
                        add("Review replacement…",
                            "Schedule a new Instagram copy and review cleanup of the original", false,
                            () => ReviewInstagramLegacyReplacement(this, movedPost));
                    }
                }
                // The pending move is dropped by reference from the stored list and the board is
                // re-rendered.
                add("Discard move", "Discard the proposed time for this post", false,
                    () => { StoreBoardMoves(boardMoves.Where(m => m != pending).ToList()); Render(); });
                if (!demo) add("Check again", "Refresh platform schedules", false, RefreshBoardSchedules);
                // Saving is withheld when the target time is unknown. The returned task is
                // discarded, so the click does not wait for it.
                if (!demo && !timeUnknown) add("Save " + platform + " move", "Save the proposed time for this post only", true, () => _ = SaveSingleBoardMove(pending));
            }
            if (actions.Children.Count > 0) panel.Children.Add(actions);
            else box.Margin = new Thickness(0, 0, 0, 8);
        }
        // Local draft rows come after the imported records, ordered by display time. Each row gets
        // a remove button and its plan time.
        foreach (var destination in card.Rows.Where(post => post.Platform == platform)
                     .OrderBy(DisplayLocal))
        {
            var localRow = LocalDestination(card, destination);
            var localLine = new DockPanel();
            var remove = BoardPlatformRemoveButton(localRow, platform, run,
                localRow.Local.ToString("f") + " · " + FriendlyZone());
            DockPanel.SetDock(remove, Dock.Right); localLine.Children.Add(remove);
            localLine.Children.Add(Text(platform + " · Draft plan · Not scheduled", 12, Ink));
            panel.Children.Add(localLine);
            panel.Children.Add(BoardAlertTime("Local plan time", localRow.Local, false));
            // A local-only Move is offered when the platform has no imported record and the plan
            // time is still ahead.
            if (displayed.Count == 0 && localRow.Local > LocalNow())
                panel.Children.Add(BoardSmallButton("Move " + platform + " only",
                    "Choose a new time for the local plan",
                    () => PickBoardDestination(localRow, platform)));
        }
        return outer;
    }

    /// <summary>
    /// A fixed 116-pixel label column keeps the time values aligned across rows. The value shows
    /// weekday, month, day and 12-hour time, in bold when pending is true.
    /// </summary>
    private Grid BoardAlertTime(string label, DateTime time, bool pending)
    {
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(116) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(Text(label, 12, Muted));
        var value = Text(time.ToString("ddd, MMM d · h:mm tt"), 13, Ink, pending);
        value.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        return grid;
    }

    private void PickBoardDestination(VisualBoardCard destination, string platform)
    {
        // The pick remembers the workspace along with the card, so the destination is tied to the
        // workspace that was active when it was chosen.
        boardPick = new VisualBoardDrag { Workspace = Wid, Card = destination };
        boardInspector!.Visibility = Visibility.Collapsed;
        BoardNotice("Choose an open time for " + platform + " only.");
    }

    private void BoardInspect(VisualBoardCard card)
    {
        // Same 300–600 width rule as the platform dialog, but here the content is set without a
        // frame.
        var dialog = UiNotice.BuildWindow(this, "", "Post details");
        dialog.Width = Math.Min(600, Math.Max(300, SystemParameters.WorkArea.Width - 48));
        dialog.Content = BuildBoardPostAlert(card, dialog.Close);
        boardInspector!.Visibility = Visibility.Collapsed;
        dialog.ShowDialog();
    }

    private Button BoardPlatformRemoveButton(VisualBoardCard card, string platform,
        Action<Action> run, string? recordContext = null)
    {
        var reviewWorkspace = Wid;
        // A card without Parts is treated as a single part, itself.
        var parts = card.Parts ?? new List<VisualBoardCard> { card };
        var records = parts.SelectMany(part => part.Destinations)
            .Where(row => row.Platform == platform).ToList();
        // Local rows are de-duplicated by Id, keeping the first of each.
        var localRows = parts.SelectMany(part => part.Rows).Where(row => row.Platform == platform)
            .GroupBy(row => row.Id).Select(group => group.First()).ToList();
        // A record counts as remote when any record is not an app job. A part also counts as
        // remote when it has no destinations but carries proof text starting with the platform
        // name and a space.
        var remote = records.Any(row => row.Provenance != "app-job")
            || parts.Any(part => part.PlatformProof.Any(proof => proof
                .StartsWith(platform + " ", StringComparison.OrdinalIgnoreCase)) && part.Destinations.Count == 0);
        var job = records.FirstOrDefault(row => row.Provenance == "app-job");
        // This case applies when the only evidence is an Instagram app job in "Needs verification"
        // whose id carries the "appjob:" prefix.
        var unconfirmedInstagram = !remote && job is not null && platform == "Instagram"
            && job.Status == "Needs verification" && (job.Id ?? "").StartsWith("appjob:", StringComparison.Ordinal);
        // The label follows the same order as the click routing below: remote, unconfirmed
        // Instagram, failed attempt, other job, then local plan.
        var title = remote ? "Review deletion on " + platform
            : unconfirmedInstagram ? "Remove Instagram attempt from calendar"
            : job is not null && (job.Status == "Needs attention" || job.Status == "Missed posting")
                ? "Remove " + platform + " attempt from calendar"
            : job is not null ? "Review cancellation of " + platform + " app job" : "Remove " + platform + " local plan";
        Action remove = () => run(() =>
        {
            // Records are compared on provenance, account, id and time. If more than one distinct
            // record remains, nothing is removed and the user is sent to Details.
            if (records.Select(row => row.Provenance + "|" + row.AccountId + "|" + row.Id + "|" + row.Utc).Distinct().Count() > 1)
            {
                UiNotice.Show(this, "This video has more than one " + platform + " post. Open Details for the time you want to remove.",
                    "Choose a post");
            }
            else if (remote) ReviewBoardDeletion(card, platform, reviewWorkspace);
            else if (unconfirmedInstagram)
            {
                var workspaceId = Wid;
                // Nothing happens unless the user confirms Yes and is still in the same workspace
                // after the modal closes.
                if (UiNotice.Show(this, card.Title + "\n\nRemove the " + card.Local.ToString("MMM d, h:mm tt")
                        + " Instagram attempt from this calendar? The saved upload and its delivery history will remain in Instagram app jobs.",
                        "Remove from calendar", MessageBoxButton.YesNo, MessageBoxImage.None, "Remove from calendar") != MessageBoxResult.Yes
                    || workspaceId != Wid) return;
                try
                {
                    // The "appjob:" prefix is stripped to get the job's own id. The attempt is
                    // only hidden from the calendar; the job itself is kept.
                    InstagramJobs().SetUnconfirmedCalendarVisibility(workspaceId, job!.AccountId,
                        job.Id.Substring("appjob:".Length), false);
                    RefreshSavedAppSchedule(workspaceId);
                    BoardNotice("Instagram attempt removed from the calendar. Restore it in Instagram app jobs.");
                }
                catch (Exception exception) { UiNotice.Show(this, exception.Message, "Instagram calendar entry changed"); }
            }
            else if (job is not null) CancelOrReviewBoardJob(reviewWorkspace, job);
            else if (localRows.Select(row => row.LocalTime).Distinct().Count() > 1)
                UiNotice.Show(this, "This video has more than one " + platform + " time. Open Details for the time you want to remove.", "Choose a plan");
            else RemoveCalendarPlan(new VisualBoardCard { Title = card.Title, Local = card.Local,
                Source = card.Source, Rows = localRows, Platforms = new List<string> { platform } });
        });
        var button = UiIcons.FocusAction("trash", recordContext is null ? title
            : title + " · " + recordContext, remove);
        // The button is disabled when there is nothing to remove: no remote evidence, no job and
        // no local rows.
        button.IsEnabled = remote || job is not null || localRows.Count > 0;
        return button;
    }

    private UIElement BoardPostPreview(VisualBoardCard card, StackPanel summary)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        UIElement? preview = null;
        // Preview order: a readable source video file, then the card's own preview callback, then
        // held release entries; otherwise a text note is added to the summary.
        if (card.Source is Video source && !source.NeedsReview && File.Exists(source.Path))
            preview = Thumbnail(source, 144, true);
        else if (card.Source is null && card.Preview is not null) preview = card.Preview(144);
        else if (card.PendingDestinations.Count > 0)
        {
            // Entries that resolve to null are dropped, and no preview is built when none remain.
            var entries = card.PendingDestinations.Select(HeldReleaseEntry).Where(entry => entry is not null).ToList();
            if (entries.Count > 0) preview = CalendarTilePreview(entries!, 144);
        }
        else
        {
            var text = Text("Video preview unavailable", 12, Muted);
            text.Margin = new Thickness(0, 8, 0, 0);
            summary.Children.Add(text);
        }
        if (preview is not null)
        {
            if (preview is Border bordered)
            {
                // 81 is 144 × 9 / 16, so the bordered thumbnail gets that width. The Tag carries
                // the height and width limit used for sizing.
                bordered.Width = 81;
                bordered.Tag = new PreviewSizing { Height = 144, WidthLimit = 128, FixedStage = true };
            }
            // The stage clips the preview to at most 128 by 144, so a wider thumbnail can't push
            // the summary aside.
            var stage = new Grid { MaxWidth = 128, Height = 144, ClipToBounds = true,
                Margin = new Thickness(0, 0, 14, 0) };
            stage.Children.Add(preview);
            DockPanel.SetDock(stage, Dock.Left);
            row.Children.Add(stage);
        }
        row.Children.Add(summary);
        return row;
    }
}
