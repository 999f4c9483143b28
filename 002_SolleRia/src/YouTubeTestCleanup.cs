/*
 * Records test-upload cleanup outcomes and tombstones, and ties a finished upload receipt back to
 * one local video. Recover groups a snapshot's videos by content hash, asks readReceipt for each
 * hash's receipt, and keeps a video only when Matches confirms it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public sealed class YouTubeTestCleanupResult
    {
        public string OperationId { get; set; }
        public string RemoteId { get; set; }
        public string Status { get; set; }
        public bool VerifiedAbsent { get; set; }
        public bool DeleteAttempted { get; set; }
        public string Message { get; set; }
    }
    internal sealed class YouTubeTestCleanupTombstone
    {
        public string WorkspaceId { get; set; }
        public string ChannelId { get; set; }
        public string OperationId { get; set; }
        public string RemoteId { get; set; }
        public string SourceHash { get; set; }
        public string Stage { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
    internal static class YouTubePreviewSource
    {
        /// <summary>
        /// Every check must pass, so an incomplete upload, a blank remote id, zero length or an
        /// empty hash never matches; the channel is compared on the receipt only.
        /// </summary>
        internal static bool Matches(YouTubeUploadResult receipt, Video video,
            string workspace, string channel, string remote)
            => receipt != null && receipt.UploadComplete && video != null
            && !video.NeedsReview && !string.IsNullOrWhiteSpace(remote)
            && receipt.RemoteId == remote && receipt.WorkspaceId == workspace
            && receipt.ChannelId == channel && video.WorkspaceId == workspace
            && video.Length > 0 && receipt.SourceLength == video.Length
            && !string.IsNullOrEmpty(video.Hash) && receipt.SourceHash == video.Hash;
        internal static Video Recover(AppState snapshot, string workspace,
            string channel, string remote, Func<string, YouTubeUploadResult> readReceipt)
        {
            // Only videos with a 64-character hash are considered, so readReceipt is called once
            // per distinct hash.
            var groups = snapshot.Videos.Where(v => v.WorkspaceId == workspace
                && !v.NeedsReview && !string.IsNullOrEmpty(v.Hash) && v.Hash.Length == 64)
                .GroupBy(v => v.Hash);
            Video found = null;
            foreach (var group in groups) {
                var v = group.First();
                // Only the group's first video is tested against the receipt.
                if (!Matches(readReceipt(group.Key), v, workspace, channel, remote)) continue;
                // Ambiguity returns null: a second matching hash, or one hash shared by two videos
                // (Count 2), gives no result.
                if (found != null || group.Count() != 1) return null;
                found = v;
            }
            // Null also when nothing matched.
            return found;
        }
    }
    public sealed class VideoReviewFrame
    {
        public double Seconds { get; set; }
        public byte[] JpegData { get; set; }
    }
}
