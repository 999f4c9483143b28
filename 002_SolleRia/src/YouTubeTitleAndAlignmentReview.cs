/*
 * Proposes titles for untitled local videos from cached YouTube records on the current channel,
 * and builds a review of schedule alignment, repost candidates and metadata to carry over. A title
 * is proposed only when an exact resolver links a remote record to a local video whose file still
 * has the stored SHA-256, size and write time. Build must run before Apply. Apply compares the
 * title and hash captured in each proposal with the live video and re-hashes the file, so
 * proposals that have gone stale are dropped. The alignment review runs the conformance audit and
 * correction planner first. It lists repost candidates and metadata transfers only when fresh,
 * complete coverage of the current channel exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Tracing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;
using QRCoder;
using WpfMediaState = System.Windows.Controls.MediaState;
using Windows.Graphics.Imaging;
using Windows.Media.Control;
using Windows.Media.Ocr;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.CompilerServices;

namespace SolleRia;

public partial class MainWindow : Window
{
}

/// <summary>
/// Holds a snapshot of the local video's title and hash as Build saw them; Apply rejects the
/// proposal if either has changed since.
/// </summary>
public sealed class LocalTitleProposal
{
    public string WorkspaceId { get; set; }
    public string ChannelId { get; set; }
    public string VideoId { get; set; }
    public string SourceHash { get; set; }
    public string OriginalTitle { get; set; }
    public string Title { get; set; }
    public string RemoteId { get; set; }
    public string Evidence { get; set; }
}

/// <summary>
/// UntitledCount covers every untitled workspace video; each one is either unmatched or
/// exact-linked, and conflicting ones are a subset of exact-linked.
/// </summary>
public sealed class LocalTitleReconciliationResult { public List<LocalTitleProposal> Proposals { get; set; } public int UntitledCount { get; set; } public int ExactLinkedCount { get; set; } public int ConflictingCount { get; set; } public int UnmatchedCount { get; set; } public LocalTitleReconciliationResult() { Proposals = new List<LocalTitleProposal>(); } }

public static class LocalTitleReconciliation
{
    /// <summary>
    /// A null video returns false. Blank titles qualify, and so do placeholders after trimming:
    /// "untitled VIDEO 12" matches, while "Untitled video draft" does not.
    /// </summary>
    public static bool NeedsTitle(Video video) { return video != null && (string.IsNullOrWhiteSpace(video.Title) || Regex.IsMatch(video.Title.Trim(), @"^Untitled video(?:\s+\d+)?$", RegexOptions.IgnoreCase)); }
    // Titles may be synchronized only for the exact imported source bytes. Ordinary
    // path/size/timestamp evidence is never title-authoritative.
    internal static bool Current(Video v)
    {
        // The stored hash must be 64 lowercase hex characters, the same form computed below, so an
        // uppercase stored hash fails here.
        if (v == null || v.NeedsReview || !File.Exists(v.Path) || !Regex.IsMatch(v.Hash ?? "", "^[a-f0-9]{64}$")) return false;
        try
        {
            // Size and persisted write time are checked first, so the whole file is read only when
            // the cheap metadata already agrees.
            var info = new FileInfo(v.Path); var write = info.LastWriteTimeUtc; if (info.Length != v.Length || !SourceMetadata.SamePersistedWriteTime(write, v.ModifiedUtc)) return false;
            // The digest is turned into lowercase hex without dashes so it can be compared
            // directly with the stored hash.
            string hash; using (var stream = File.OpenRead(v.Path)) using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            // Refreshing after hashing catches a file that changed size or write time during the
            // read, when the hash may not describe the current bytes.
            info.Refresh(); return hash == v.Hash && info.Exists && info.Length == v.Length && info.LastWriteTimeUtc == write;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Collapses whitespace runs and trims, so "  My   clip\n" becomes "My clip"; null becomes an
    /// empty string, which callers treat as no title.
    /// </summary>
    static string Clean(string title) { return Regex.Replace(title ?? "", @"\s+", " ").Trim(); }

    public static LocalTitleReconciliationResult Build(
        AppState state, string workspace, string channel, IEnumerable<RemoteVideo> records,
        Func<string, Video> resolveExact)
    {
        // The workspace must exist in state; a null records sequence is treated as empty.
        if (state == null || !state.Workspaces.Any(w => w.Id == workspace) || string.IsNullOrWhiteSpace(channel) || resolveExact == null) throw new ArgumentException("A workspace, current channel and exact-source resolver are required.");
        var result = new LocalTitleReconciliationResult();
        // Enumerate only videos needing titles in this workspace.
        var untitled = state.Videos.Where(v => v.WorkspaceId == workspace && NeedsTitle(v)).ToList();
        result.UntitledCount = untitled.Count;
        var titlesByVideo = new Dictionary<string, List<RemoteVideo>>();
        foreach (var r in records ?? new RemoteVideo[0])
        {
            // Records are skipped if they belong to another channel, have no id, were unavailable
            // on the last sync, were never verified (MinValue) or have a blank cleaned title.
            if (r == null || r.ChannelId != channel || string.IsNullOrWhiteSpace(r.Id) || r.UnavailableOnLastSync || r.VerifiedUtc == DateTime.MinValue || Clean(r.Title).Length == 0) continue;
            var exact = resolveExact(r.Id);
            // The resolved video must be one of this workspace's untitled videos with the same
            // hash, and its file must still be current. Several remote records can resolve to one
            // local video and are grouped by its id.
            if (exact == null || exact.WorkspaceId != workspace || !untitled.Any(v => v.Id == exact.Id && v.Hash == exact.Hash) || !Current(exact)) continue;
            List<RemoteVideo> evidence;
            if (!titlesByVideo.TryGetValue(exact.Id, out evidence)) { evidence = new List<RemoteVideo>(); titlesByVideo[exact.Id] = evidence; }
            evidence.Add(r);
        }
        foreach (var video in untitled)
        {
            List<RemoteVideo> evidence; if (!titlesByVideo.TryGetValue(video.Id, out evidence)) { result.UnmatchedCount++; continue; }
            // Titles are deduplicated after cleaning with an ordinal comparison, so "A  B" and "A
            // B" count as one title but "a b" and "A B" do not.
            result.ExactLinkedCount++; var titles = evidence.Select(v => Clean(v.Title)).Distinct(StringComparer.Ordinal).ToList();
            // When linked records disagree, only public, processed ones are consulted: a private
            // "Test" and a public "Final" resolve to "Final". If the live titles still differ, or
            // none are live, the video counts as conflicting.
            if (titles.Count > 1) { var live = evidence.Where(v => v.PrivacyStatus == "public" && v.UploadStatus == "processed").ToList(); var distinct = live.Select(v => Clean(v.Title)).Distinct(StringComparer.Ordinal).ToList(); if (distinct.Count == 1) { evidence = live; titles = distinct; } }
            if (titles.Count != 1) { result.ConflictingCount++; continue; }
            // A remote placeholder title would leave the video still needing a title, so it is
            // skipped without being counted as conflicting.
            if (Regex.IsMatch(titles[0], @"^Untitled video(?:\s+\d+)?$", RegexOptions.IgnoreCase)) continue;
            // The most recently verified record supplies the RemoteId.
            var r = evidence.OrderByDescending(v => v.VerifiedUtc).First();
            result.Proposals.Add(new LocalTitleProposal { WorkspaceId = workspace, ChannelId = channel, VideoId = video.Id, SourceHash = video.Hash, OriginalTitle = video.Title, Title = titles[0], RemoteId = r.Id, Evidence = "Current-channel YouTube metadata with confirmed exact local source SHA256 association" });
        }
        return result;
    }

    // Apply only proposals generated for this workspace, the now-current YouTube channel and an
    // unchanged local video. A relink or corrected API response therefore cannot carry stale
    // evidence across a provider/account isolation boundary.
    public static int Apply(AppState state, string workspace, string currentChannel, IEnumerable<LocalTitleProposal> proposals)
    {
        int changed = 0;
        // Null proposals are treated as empty; the return value is the number of titles actually
        // changed.
        foreach (var p in proposals ?? new LocalTitleProposal[0])
        {
            if (p == null || p.WorkspaceId != workspace || p.ChannelId != currentChannel) continue;
            var v = state.Videos.FirstOrDefault(x => x.WorkspaceId == workspace && x.Id == p.VideoId);
            // The video's title must still equal OriginalTitle, so a title edited since Build is
            // kept. Its hash and file must also be unchanged.
            if (v == null || !NeedsTitle(v) || v.Title != p.OriginalTitle || v.Hash != p.SourceHash || !Current(v) || string.IsNullOrWhiteSpace(p.Title)) continue;
            v.Title = p.Title; changed++;
        }
        return changed;
    }
}

public sealed class RepostReviewCandidate
{
    public string WorkspaceId { get; set; }
    public string AccountId { get; set; }
    public string RemoteId { get; set; }
    public string SourceVideoId { get; set; }
    public string SourceHash { get; set; }
    public string Title { get; set; }
    public long Views { get; set; }
    public DateTime PublishedUtc { get; set; }
    public string StableReviewId { get; set; }
    public bool ReviewRequired { get; set; }
    public bool ShortSample { get; set; }
    public string Reason { get; set; }
}

public sealed class AlignmentMetadataTransfer
{
    public string MediaKey { get; set; }
    public string YouTubeRemoteId { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public bool SeoTagsAvailable { get; set; }
    public List<string> SeoTags { get; set; }
    public bool ReviewRequired { get; set; }
    public string Limitation { get; set; }
}

public sealed class YouTubeAlignmentReviewResult
{
    public ScheduleConformanceResult Audit { get; set; }
    public ScheduleCorrectionPlan CorrectionPlan { get; set; }
    public List<RepostReviewCandidate> RepostCandidates { get; set; }
    public List<AlignmentMetadataTransfer> MetadataTransfers { get; set; }
    public List<string> Limitations { get; set; }
}

// Composes timing, provider coverage, scheduler capability, cached metadata and exact-source
// evidence into review proposals. It never writes platform, source or schedule state.
public static class YouTubeAlignmentReview
{
    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as lowercase hex, so the same inputs always produce
    /// the same review id across runs.
    /// </summary>
    static string Stable(string text) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }

    public static YouTubeAlignmentReviewResult Build(
        string workspace, string zone, DateTime from, DateTime through, DateTime now,
        IEnumerable<ConformanceScheduleEntry> entries,
        IEnumerable<ConformanceCoverage> coverage,
        IEnumerable<RemoteVideo> cachedYouTube,
        string currentChannel,
        IEnumerable<Video> sourceVideos,
        Func<string, Video> exactResolver,
        IEnumerable<string> slots,
        long viewThreshold = 100,
        int minimumAgeDays = 7,
        IEnumerable<string> priorRepostRemoteIds = null,
        IEnumerable<string> capabilities = null)
    {
        // now must have DateTimeKind.Utc and minimumAgeDays must lie between 1 and 365, because
        // every freshness window below is measured from now.
        if (now.Kind != DateTimeKind.Utc || viewThreshold < 0 || minimumAgeDays < 1 || minimumAgeDays > 365 || string.IsNullOrWhiteSpace(currentChannel) || exactResolver == null) throw new ArgumentException("Provide current account, explicit UTC clock, source resolver and valid review policy.");
        var records = (entries ?? new ConformanceScheduleEntry[0]).ToList();
        var observedCoverage = (coverage ?? new ConformanceCoverage[0]).ToList();
        var sources = (sourceVideos ?? new Video[0]).Where(v => v.WorkspaceId == workspace).ToList();
        // Cached records are limited to the current channel and to those still available at the
        // last sync.
        var youtube = (cachedYouTube ?? new RemoteVideo[0]).Where(v => v != null && v.ChannelId == currentChannel && !v.UnavailableOnLastSync).ToList();
        // The audit and plan are computed before the coverage gate, so they are returned even when
        // repost suggestions are withheld.
        var audit = ScheduleConformanceAudit.Run(workspace, zone, from, through, now, records, observedCoverage, 1, 2);
        var plan = ScheduleCorrectionPlanner.Build(workspace, audit, observedCoverage, records, sources, slots, zone, now, capabilities, false);
        var result = new YouTubeAlignmentReviewResult { Audit = audit, CorrectionPlan = plan, RepostCandidates = new List<RepostReviewCandidate>(), MetadataTransfers = new List<AlignmentMetadataTransfer>(), Limitations = new List<string> {
            "Review only: no platform, source file or schedule was changed.",
            "Only supported, authorized writers can apply proposals. Partial destination queues require verification.",
            "SEO tags are copied only when the current API read supplies them; otherwise they remain unavailable."
        } };
        // Low/no YouTube analytics require fresh provider-complete current-channel coverage,
        // not a globally complete audit that may be limited by another platform.
        bool youtubeCoverage = observedCoverage.Any(c => c.WorkspaceId == workspace && c.Platform == "YouTube" && c.AccountId == currentChannel && c.IdentityCurrent && c.Complete && c.ObservedUtc.Kind == DateTimeKind.Utc && c.ObservedUtc > now.AddHours(-24) && c.ObservedUtc <= now.AddMinutes(5));
        // This early return keeps the audit, plan and limitations, but yields no repost candidates
        // and no metadata transfers.
        if (!youtubeCoverage) { result.Limitations.Add("Fresh complete current-channel coverage is required before suggesting reposts."); return result; }
        var priors = new HashSet<string>(priorRepostRemoteIds ?? new string[0]);
        var reviewedHashes = new HashSet<string>();
        // Videos are ordered by ascending views, then id. When several records share a source
        // hash, the lowest-view record claims it.
        foreach (var video in youtube.OrderBy(v => v.Views).ThenBy(v => v.Id))
        {
            // A video qualifies if it is public, processed and has known views below the
            // threshold: with 100, a video with 99 views qualifies and one with 100 does not. It
            // must also have been published in UTC at least a day ago, have no future publish
            // time, have been verified within the last 24 hours and no more than 5 minutes ahead,
            // and not have been reposted before.
            if (video.PrivacyStatus != "public" || video.UploadStatus != "processed" || !video.ViewsAvailable || video.Views >= viewThreshold || !video.PublishedAtUtc.HasValue || video.PublishedAtUtc.Value.Kind != DateTimeKind.Utc || video.PublishedAtUtc.Value > now.AddDays(-1) || (video.PublishAtUtc.HasValue && video.PublishAtUtc.Value > now) || video.VerifiedUtc.Kind != DateTimeKind.Utc || video.VerifiedUtc <= now.AddHours(-24) || video.VerifiedUtc > now.AddMinutes(5) || priors.Contains(video.Id)) continue;
            // The local source must match a workspace video by id and hash and must not need
            // review. A future, media-confirmed YouTube entry keyed "source-sha256:" plus the hash
            // means a repost is already queued, so the video is skipped.
            var local = exactResolver(video.Id); if (local == null || local.WorkspaceId != workspace || local.NeedsReview || !sources.Any(v => v.Id == local.Id && v.Hash == local.Hash) || string.IsNullOrWhiteSpace(local.Hash) || records.Any(e => e.WorkspaceId == workspace && e.Platform == "YouTube" && e.AccountId == currentChannel && e.Status == "Scheduled" && e.ScheduledUtc > now && e.MediaConfirmed && e.MediaKey == "source-sha256:" + local.Hash)) continue;
            // Only one candidate is kept per source hash.
            if (!reviewedHashes.Add(local.Hash)) continue;
            // With minimumAgeDays 7, a video published 3 days ago is marked as a short sample; one
            // published 10 days ago gets the threshold reason.
            result.RepostCandidates.Add(new RepostReviewCandidate { WorkspaceId = workspace, AccountId = currentChannel, RemoteId = video.Id, SourceVideoId = local.Id, SourceHash = local.Hash, Title = video.Title, Views = video.Views, PublishedUtc = video.PublishedAtUtc.Value, StableReviewId = Stable(workspace + "|" + currentChannel + "|repost|" + video.Id + "|" + local.Hash), ReviewRequired = true, ShortSample = video.PublishedAtUtc.Value > now.AddDays(-minimumAgeDays), Reason = video.PublishedAtUtc.Value > now.AddDays(-minimumAgeDays) ? "Short sample: public for at least24hours but younger than the configured review age. Review only; never automatically queued." : "Published public video below the selected view threshold. Low views do not prove timing caused underperformance; select explicitly before a new upload." });
        }
        // Only future, media-confirmed YouTube entries for this channel are used, and only the
        // first entry for each RemoteId.
        foreach (var e in records.Where(e => e.WorkspaceId == workspace && e.Platform == "YouTube" && e.AccountId == currentChannel && e.Status == "Scheduled" && e.ScheduledUtc > now && e.MediaConfirmed && !string.IsNullOrWhiteSpace(e.MediaKey)).GroupBy(e => e.RemoteId).Select(g => g.First()))
        {
            // An entry whose RemoteId has no cached current-channel record produces no transfer.
            var remote = youtube.FirstOrDefault(v => v.Id == e.RemoteId); if (remote == null) continue;
            // Null Tags means the API read supplied none, so SeoTagsAvailable is false. Present
            // tags are copied into a new list, separate from the cached record's list.
            result.MetadataTransfers.Add(new AlignmentMetadataTransfer { MediaKey = e.MediaKey, YouTubeRemoteId = remote.Id, Title = remote.Title, Description = remote.Description, SeoTagsAvailable = remote.Tags != null, SeoTags = remote.Tags == null ? null : new List<string>(remote.Tags), ReviewRequired = true, Limitation = "Reference metadata only. Confirm platform-specific caption format and AI disclosure; unavailable SEO tags are never invented." });
        }
        return result;
    }
}
