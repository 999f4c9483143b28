/*
 * Builds the small poster tile and the status text shown for a board card and for each of its
 * platforms. BoardPoster picks a preview in a fixed order: destination and pending release rows,
 * then a media file that exists on disk, then the card's own Preview delegate. BoardPlatformStatus
 * writes one line per matching part, made of a time and BoardPlatformStatusCore's text, which
 * prefers app-job evidence, then platform proof strings, then unsaved draft edits.
 * BoardStatusLabel reduces a whole card to one label through ordered checks, using WasScheduled
 * for the future-schedule test, and BoardDisplayStatus appends the affected platforms to the
 * urgent labels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Drawing.Imaging;
namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private System.Windows.UIElement BoardPoster(VisualBoardCard card)
        {
            // Month view uses a smaller 21×30 tile instead of 30×42, and the same height is passed
            // to every preview builder.
            double height = calendarMonthView ? 30 : 42;
            var shell = new Border { Width=calendarMonthView?21:30, Height=height, Background=Hex("#16263A"), ClipToBounds=true, VerticalAlignment=VerticalAlignment.Top, Margin=new Thickness(0,0,4,0) };
            var media = card.Source ?? card.PosterSource;
            // Destination rows win over media: if every pending entry maps to null and there are
            // no destinations, the tile stays empty even when a media file exists.
            if (card.Destinations.Count > 0 || card.PendingDestinations.Count > 0)
            {
                var poster = PreviewRows(Wid, card.Destinations);
                poster.AddRange(card.PendingDestinations.Select(HeldReleaseEntry).Where(r => r != null));
                if (poster.Count > 0) shell.Child = CalendarTilePreview(poster, height, media);
            }
            else if (media != null && !String.IsNullOrWhiteSpace(media.Path) && File.Exists(media.Path)) shell.Child = Thumbnail(media, height, true, false, true, false);
            else if (card.Preview != null) shell.Child = card.Preview(height);
            return shell;
        }
        private string BoardPlatformStatus(VisualBoardCard card,string platform)
        {
            // A card without Parts counts as its own single part; otherwise only parts listing
            // this platform give a line, and Distinct drops repeated lines.
            var parts=card.Parts==null?new List<VisualBoardCard>{card}:card.Parts.Where(c=>c.Platforms.Contains(platform)).ToList();
            // The studio clock label of the first matching row is used only when none of the
            // matching rows has a Utc time; otherwise the part's local time is shown, e.g. "3:05
            // PM".
            return String.Join("\n",parts.Select(c=>(c.Destinations.Any(r=>r.Platform==platform) ? (c.Destinations.Where(r=>r.Platform==platform).All(r=>!r.Utc.HasValue)?StudioClockLabel(c.Destinations.First(r=>r.Platform==platform).StudioClock):c.Local.ToString("h:mm tt")) : c.Local.ToString("h:mm tt"))+" · "+BoardPlatformStatusCore(c,platform)).Distinct());
        }
        private string BoardPlatformStatusCore(VisualBoardCard card,string platform)
        {
            var rows=card.Destinations.Where(r=>r.Platform==platform).ToList();
            // Any app-job row makes its evidence badges the whole answer, so proof strings and
            // draft edits are not consulted for that platform.
            if (rows.Any(r=>r.Provenance=="app-job")) return String.Join("\n",rows.Select(EvidenceBadge).Select(b=>platform+" · "+b.Label+". "+b.Detail).Distinct());
            var proof=card.PlatformProof.FirstOrDefault(p=>p.StartsWith(platform+" · ",StringComparison.OrdinalIgnoreCase));
            if (proof!=null)
            {
                // The checks run in priority order: a pending move, then posted, then a confirmed
                // platform, then schedule rows, then a generic note.
                if (proof.Contains("Move pending")) return proof;
                if (card.Posted || proof.EndsWith(" · Published")) return platform+" · This video was posted. Choose Use again to plan another copy.";
                if (card.ConfirmedPlatforms.Contains(platform)) return platform+" · Midnight checked this scheduled time.";
                if (rows.Count>0) return String.Join("\n",rows.Select(EvidenceBadge).Select(b=>platform+" · "+ScheduleEvidencePresentation.CalendarLabel(b)+". "+b.Detail).Distinct());
                return platform+" · Midnight saw a schedule entry. Open platform details to check the time.";
            }
            if (card.Rows.Any(p=>p.Platform==platform && boardDraft.IsChanged(p.Id))) return platform+" · This edit is waiting. Click Save changes.";
            return platform+" · Draft plan · Not scheduled";
        }
        private bool WasScheduled(ImportedSchedule row, DateTime now)
        {
            // A row counts only with a Utc-kind time strictly after now that is not publish-now; a
            // time of Local or Unspecified kind fails.
            if (row.PublishNow || !row.Utc.HasValue || row.Utc.Value.Kind!=DateTimeKind.Utc || row.Utc.Value<=now) return false;
            // App jobs need only one of the two status spellings and skip the evidence check.
            if (row.Provenance=="app-job") return row.Status=="App scheduled" || row.Status=="AppScheduled";
            // An observation more than five minutes ahead of now, or still at MinValue, is
            // rejected.
            if (row.Status!="Scheduled" || row.ObservedUtc.Kind!=DateTimeKind.Utc || row.ObservedUtc>now.AddMinutes(5)
                || row.ObservedUtc==DateTime.MinValue) return false;
            return ScheduleEvidencePresentation.Describe(EvidenceInput(row), row.ObservedUtc).Confirmed;
        }
        private string BoardStatusLabel(VisualBoardCard card)
        {
            // All is true on an empty list, so a pending-only card with no pending rows shows the
            // hold label.
            if (card.PendingOnly) return card.PendingDestinations.All(r=>r.Status=="Held" && r.SubmissionAttempts==0)
                    ? "Local attempt on hold" : "Pending destinations";
            if (card.Posted) return "Posted";
            var statuses=card.Destinations.Where(r=>r.Provenance=="app-job").Select(r=>EvidenceBadge(r).Label).Distinct().ToList();
            // Urgent app-job labels are checked in this order, so a card with both Missed posting
            // and Needs attention shows Missed posting.
            foreach(var urgent in new[]{"Missed posting","Needs verification","Needs attention"}) if (statuses.Contains(urgent)) return urgent;
            if (card.PlatformProof.Any(proof=>proof.Contains("Move pending"))) return "Move pending";
            var now=DateTime.UtcNow;
            // Scheduled needs every platform on the card or its rows to have a destination,
            // nothing pending, and each destination to pass WasScheduled.
            if (card.Destinations.Count>0 && card.PendingDestinations.Count==0
                && card.Platforms.Concat(card.Rows.Select(r=>r.Platform)).All(platform=>card.Destinations.Any(r=>r.Platform==platform))
                && card.Destinations.All(row=>WasScheduled(row,now))) return "Scheduled";
            // A single app-job label is shown only if all destinations are app jobs, nothing is
            // pending and every row's platform has a destination.
            if (statuses.Count>0) return statuses.Count==1 && !card.Destinations.Any(r=>r.Provenance!="app-job") && card.PendingDestinations.Count==0 && !card.Rows.Any(p=>!card.Destinations.Any(r=>r.Platform==p.Platform)) ? statuses[0] : "Mixed statuses";
            if (card.Destinations.Count>0 && card.PendingDestinations.Count==0 && card.Platforms.Concat(card.Rows.Select(r=>r.Platform)).All(platform=>card.Destinations.Any(r=>r.Platform==platform))) {
                var evidence=card.Destinations.Select(EvidenceBadge).Select(b=>b.Label).Distinct().ToList();
                if (evidence.All(label=>label=="Seen in Planner" || label=="Observed schedule"))
                    return evidence.Count==1 && evidence[0]=="Seen in Planner" ? "Seen in Planner" : "Schedule observed";
            }
            if (card.Destinations.Count>0 && card.ConfirmedPlatforms.Count>0) return "Check platforms";
            if (!card.HasPlatformEvidence) return "Draft plan · Not scheduled";
            // With three platforms and one confirmed, the result is Check platforms.
            return card.ConfirmedPlatforms.Count==0 ? "Check time"
                : (card.ConfirmedPlatforms.Count>=card.Platforms.Count ? "Scheduled" : "Check platforms");
        }
        private string BoardDisplayStatus(VisualBoardCard card)
        {
            var status=BoardStatusLabel(card);
            // Only urgent labels get a suffix, e.g. "Missed posting · TikTok, YouTube", with names
            // sorted ordinally.
            if (status!="Needs attention" && status!="Needs verification" && status!="Missed posting") return status;
            var matching=card.Destinations.Where(row=>row.Provenance=="app-job" && EvidenceBadge(row).Label==status).ToList();
            // A single blank platform name drops the whole suffix.
            if (matching.Count==0 || matching.Any(row=>String.IsNullOrWhiteSpace(row.Platform))) return status;
            return status+" · "+String.Join(", ",matching.Select(row=>row.Platform).Distinct().OrderBy(name=>name,StringComparer.Ordinal));
        }
        private Button ReviewBoardAppJob(ImportedSchedule row)
        {
            // The workspace is captured so a click after switching workspace, or while busy, does
            // nothing.
            var workspace=Wid;
            return BoardSmallButton("Review "+row.Platform+" app job","Review saved job and available recovery actions",() =>
            {
                if (workspace!=Wid || busy) return;
                ImportedScheduleDetails(row);
                if (workspace==Wid) { boardEvidenceRows=null; Render(); }
            });
        }
    }
}
