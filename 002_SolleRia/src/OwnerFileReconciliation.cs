/*
 * Matches owner-side upload records (remote id, original file name, size and title) against the
 * local source videos of one workspace and channel. It returns proposals to link remote videos to
 * local sources, proposals to fill in local titles, and text reasons for every case it holds back.
 * Build drops owner records that fail validation, then looks for exactly one local video with the
 * same file name and size. A link is proposed only when CurrentSource re-verifies that video's
 * file. A second pass groups the matched owner records by local video to choose a title; nothing
 * in state is modified.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;

namespace SolleRia
{
    public sealed class OwnerSourceLinkProposal
    {
        public string WorkspaceId { get; set; }
        public string ChannelId { get; set; }
        public string RemoteId { get; set; }
        public string VideoId { get; set; }
        public string SourceHash { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string Evidence { get; set; }
    }

    public sealed class OwnerTitleProposal
    {
        public string WorkspaceId { get; set; }
        public string ChannelId { get; set; }
        public string VideoId { get; set; }
        public string SourceHash { get; set; }
        public string OriginalTitle { get; set; }
        public string Title { get; set; }
        public string RemoteId { get; set; }
        /// <summary>
        /// Set to true when the local source file did not exist while Build ran.
        /// </summary>
        public bool ArchivedSource { get; set; }
    }

    public sealed class OwnerFileReconciliationResult
    {
        public OwnerFileReconciliationResult()
        {
            Links = new List<OwnerSourceLinkProposal>();
            Titles = new List<OwnerTitleProposal>();
            HeldReasons = new List<string>();
        }

        public List<OwnerSourceLinkProposal> Links { get; private set; }
        public List<OwnerTitleProposal> Titles { get; private set; }
        public List<string> HeldReasons { get; private set; }
    }

    public sealed class YouTubeOwnerFile { public string WorkspaceId { get; set; } public string ChannelId { get; set; } public string RemoteId { get; set; } public string Title { get; set; } public string FileName { get; set; } public long? FileSize { get; set; } public DateTime ObservedUtc { get; set; } }

    public static class OwnerFileReconciliation
    {
        /// <summary>
        /// Rejects null or blank values and trimmed placeholder shapes, compared
        /// case-insensitively: "Untitled", "Untitled video" with an optional number, "hf" followed
        /// by eight digits and a separator, or eight hex characters, a separator and at least
        /// twenty hex or hyphen characters. For example, "Untitled video 12" gives false and
        /// "Harbour walk" gives true.
        /// </summary>
        public static bool MeaningfulTitle(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && !Regex.IsMatch(value.Trim(),
                @"^(?:Untitled(?: video)?(?:\s+\d+)?|hf[_\s-]*\d{8}[_\s-].*|[a-f0-9]{8}[-_][a-f0-9-]{20,})$",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Returns true only for a video that is not under review, whose file exists, and whose
        /// stored hash is 64 lowercase hex characters. The file's size and persisted write time
        /// must match the record, and its full SHA-256 digest must equal the stored hash.
        /// </summary>
        public static bool CurrentSource(Video video)
        {
            if (video == null || video.NeedsReview || !File.Exists(video.Path) ||
                !Regex.IsMatch(video.Hash ?? "", "^[a-f0-9]{64}$")) return false;
            try
            {
                FileInfo file = new FileInfo(video.Path);
                // The write time is captured before hashing so that a write during the hash is
                // caught by the comparison after Refresh.
                DateTime beforeWrite = file.LastWriteTimeUtc;
                if (file.Length != video.Length || !SourceMetadata.SamePersistedWriteTime(beforeWrite, video.ModifiedUtc))
                    return false;
                string digest;
                using (FileStream stream = File.OpenRead(video.Path))
                using (SHA256 sha = SHA256.Create())
                    digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                // FileInfo caches its values, so without Refresh the post-hash checks would reuse
                // the old length and write time.
                file.Refresh();
                return digest == video.Hash && file.Exists && file.Length == video.Length &&
                    file.LastWriteTimeUtc == beforeWrite;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Accepts only a bare file name of at most 255 characters with no control or invalid
        /// characters. GetFileName returning the value unchanged rules out any directory part.
        /// </summary>
        private static bool FileNameValid(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length <= 255 &&
                !value.Any(char.IsControl) && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                value != "." && value != ".." && Path.GetFileName(value) == value;
        }

        /// <summary>
        /// Throws ArgumentException when state is null, the workspace id is unknown or the channel
        /// is blank; null sequences are treated as empty.
        /// </summary>
        public static OwnerFileReconciliationResult Build(AppState state, string workspace, string channel,
            IEnumerable<YouTubeOwnerFile> ownerFiles, IEnumerable<RemoteVideo> remoteVideos)
        {
            if (state == null || !state.Workspaces.Any(w => w.Id == workspace) || string.IsNullOrWhiteSpace(channel))
                throw new ArgumentException("Choose an existing workspace and current channel.");
            OwnerFileReconciliationResult result = new OwnerFileReconciliationResult();
            List<Video> videos = state.Videos.Where(v => v.WorkspaceId == workspace).ToList();
            // Owner records whose remote id is absent from this filtered list are skipped later,
            // so remote videos from other channels or marked unavailable never produce proposals.
            List<RemoteVideo> remote = (remoteVideos ?? new RemoteVideo[0]).Where(v => v.ChannelId == channel && !v.UnavailableOnLastSync).ToList();
            var matches = new Dictionary<string, List<YouTubeOwnerFile>>();
            foreach (YouTubeOwnerFile owner in ownerFiles ?? new YouTubeOwnerFile[0])
            {
                // Invalid records are skipped with no held reason, including a remote id that is
                // not exactly 11 characters from letters, digits, '_' and '-'.
                if (owner == null || owner.WorkspaceId != workspace || owner.ChannelId != channel ||
                    !Regex.IsMatch(owner.RemoteId ?? "", "^[A-Za-z0-9_-]{11}$") || !FileNameValid(owner.FileName) ||
                    !owner.FileSize.HasValue || owner.FileSize.Value <= 0 || !remote.Any(v => v.Id == owner.RemoteId)) continue;
                List<Video> candidates = videos.Where(v => string.Equals(Path.GetFileName(v.Path), owner.FileName, StringComparison.OrdinalIgnoreCase) &&
                    v.Length == owner.FileSize.Value).ToList();
                // With no candidate the record is silently dropped; two local "clip.mp4" files of
                // 1000 bytes each would instead add a held reason.
                if (candidates.Count != 1)
                {
                    if (candidates.Count > 1) result.HeldReasons.Add("Ambiguous same-name same-size local sources for " + owner.RemoteId);
                    continue;
                }
                Video video = candidates[0];
                if (video.NeedsReview)
                {
                    result.HeldReasons.Add("Source version requires review: " + video.Id);
                    continue;
                }
                // An absent file skips the link proposal, but the record still reaches title
                // grouping, which yields ArchivedSource true.
                bool online = File.Exists(video.Path);
                if (online && !CurrentSource(video))
                {
                    result.HeldReasons.Add("Current source hash or metadata differs: " + video.Id);
                    continue;
                }
                if (online) result.Links.Add(new OwnerSourceLinkProposal {
                    WorkspaceId = workspace, ChannelId = channel, RemoteId = owner.RemoteId, VideoId = video.Id,
                    SourceHash = video.Hash, FileName = owner.FileName, FileSize = owner.FileSize.Value,
                    Evidence = "Owner-only original upload filename and exact size; local source current full SHA256 verified" });
                List<YouTubeOwnerFile> group;
                // Several owner records, such as repeat uploads of one file, can collect under the
                // same local video id.
                if (!matches.TryGetValue(video.Id, out group)) matches[video.Id] = group = new List<YouTubeOwnerFile>();
                group.Add(owner);
            }
            foreach (KeyValuePair<string, List<YouTubeOwnerFile>> pair in matches)
            {
                Video video = videos.Single(v => v.Id == pair.Key);
                // A local title that is already meaningful is never replaced.
                if (MeaningfulTitle(video.Title)) continue;
                List<YouTubeOwnerFile> group = pair.Value.Where(v => MeaningfulTitle(v.Title)).ToList();
                if (group.Count == 0) continue;
                List<YouTubeOwnerFile> live = group.Where(o => remote.Any(v => v.Id == o.RemoteId &&
                    v.PrivacyStatus == "public" && v.UploadStatus == "processed")).ToList();
                // Records whose remote video is public and processed take priority; when none
                // qualify, all meaningful records are used.
                if (live.Count > 0) group = live;
                // Comparison is ordinal after trimming, so "Trip" and "trip" count as two titles
                // and the video is held.
                List<string> titles = group.Select(v => v.Title.Trim()).Distinct(StringComparer.Ordinal).ToList();
                if (titles.Count != 1)
                {
                    result.HeldReasons.Add("Different meaningful current titles require review: " + video.Id);
                    continue;
                }
                // Among the agreeing records, the one whose remote video has the latest
                // VerifiedUtc supplies the proposed RemoteId.
                var best = group.OrderByDescending(o => remote.Single(v => v.Id == o.RemoteId).VerifiedUtc).First();
                result.Titles.Add(new OwnerTitleProposal { WorkspaceId = workspace, ChannelId = channel, VideoId = video.Id,
                    SourceHash = video.Hash, OriginalTitle = video.Title, Title = best.Title.Trim(), RemoteId = best.RemoteId,
                    ArchivedSource = !File.Exists(video.Path) });
            }
            return result;
        }
    }
}
