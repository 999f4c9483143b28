using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia {
	public static class AccountConnections {
		/// <summary>
		/// A single service instance is shared by the whole process, so every workspace's account
		/// state goes through the same object, stored under the "accounts" folder of the data
		/// directory.
		/// </summary>
		static readonly AccountConnectionService service = new AccountConnectionService(Path.Combine(Store.DataDirectory, "accounts"), new AccountHttpTransport(), (workspace, url) => WorkspaceMediaBrowser.Launch(workspace, url));
		public static GoogleOAuthConfig GetGoogleConfig(string workspace) { return service.GetGoogleConfig(workspace); }
		public static GoogleOAuthConfig ResolveGoogleConfig(string workspace, IEnumerable<string> creators) { return service.ResolveGoogleConfig(workspace, creators); }
		public static void SaveGoogleConfig(string workspace, GoogleOAuthConfig config) { service.SaveGoogleConfig(workspace, config); }
		public static YouTubeReadSnapshot GetCachedYouTubeSnapshot(string workspace) { return service.GetCachedYouTubeSnapshot(workspace); }
		public static YouTubeReadSnapshot GetUploadQueueSnapshot(string workspace) { return service.GetUploadQueueSnapshot(workspace); }
		public static AccountIdentity GetIdentity(string workspace, string platform) { return service.GetIdentity(workspace, platform); }
		public static List<RemoteVideo> GetCachedYouTubeVideos(string workspace) { return service.GetCachedYouTubeVideos(workspace); }
		public static bool IsYouTubeCacheComplete(string workspace) { return service.IsYouTubeCacheComplete(workspace); }
		public static List<RemoteScheduledPost> GetCachedYouTubeSchedule(string workspace, string timeZoneId) { return service.GetCachedYouTubeSchedule(workspace, timeZoneId); }
		public static void Disconnect(string workspace, string platform) { service.Disconnect(workspace, platform); }
		public static Task<AccountIdentity> ConnectYouTubeAsync(string workspace, GoogleOAuthConfig config, CancellationToken cancellation) { return service.ConnectYouTubeAsync(workspace, config, cancellation); }
		public static bool ReconnectRequired(string workspace) { return service.IsReconnectRequired(workspace); }
		public static Task<YouTubeSyncResult> SyncYouTubeAsync(string workspace, CancellationToken cancellation) { return service.SyncYouTubeAsync(workspace, cancellation); }
		public static Task<RemoteVideo> VerifyYouTubeVideoAsync(string workspace, string id, CancellationToken cancellation) { return service.VerifyYouTubeVideoAsync(workspace, id, cancellation); }
		public static Task<List<YouTubeOwnerFile>> ReadOwnerFilesAsync(string workspace, IEnumerable<string> ids, CancellationToken cancellation) { return service.ReadOwnerFilesAsync(workspace, ids, cancellation); }
		public static bool CanScheduleYouTube(string workspace) { return service.CanScheduleYouTube(workspace); }
		public static List<string> GetGrantedYouTubeScopes(string workspace) { return service.GetGrantedYouTubeScopes(workspace); }
		public static Task<AccountIdentity> EnableYouTubeSchedulingAsync(string workspace, CancellationToken cancellation) { return service.EnableYouTubeSchedulingAsync(workspace, cancellation); }
		public static Task<YouTubeScheduleChangeResult> ApplyYouTubeScheduleChangeAsync(YouTubeScheduleChange change, CancellationToken cancellation) { return service.ApplyYouTubeScheduleChangeAsync(change, cancellation); }
		public static Task<YouTubeScheduleChangeResult> VerifyYouTubeScheduleChangeAsync(YouTubeScheduleChange change, CancellationToken cancellation) { return service.VerifyYouTubeScheduleChangeAsync(change, cancellation); }
		public static YouTubeUploadResult GetPendingUpload(string workspace, string channel, string hash) { return service.GetPendingUpload(workspace, channel, hash); }
		public static YouTubeUploadRequest GetYouTubeUploadRequest(string workspace, string operation) { return service.GetYouTubeUploadRequest(workspace, operation); }
		public static Task<YouTubeUploadResult> UploadYouTubeVideoAsync(YouTubeUploadRequest request, CancellationToken cancellation, IProgress<YouTubeUploadProgress> progress = null) { return service.UploadYouTubeVideoAsync(request, cancellation, progress); }
		public static Task<YouTubeUploadResult> VerifyYouTubeUploadAsync(YouTubeUploadRequest request, CancellationToken cancellation) { return service.VerifyYouTubeUploadAsync(request, cancellation); }
		/// <summary>
		/// The facade always passes true for this flag, so callers here cannot choose the other
		/// mode.
		/// </summary>
		internal static Task<bool> DeleteReviewedYouTubeVideoAsync(string workspace, string channel, string video, CancellationToken token) { return service.DeleteReviewedYouTubeVideoAsync(workspace, channel, video, true, token); }
		public static Task<bool> CheckUnansweredAsync(string workspace, SupporterComment row, CancellationToken token) { return service.CheckUnansweredAsync(workspace, row, token); }
		public static Task<SupporterSource> ReadCommentsAsync(string workspace, CancellationToken token, DateTime? sinceUtc = null) { return service.ReadCommentsAsync(workspace, token, sinceUtc); }
		public static Task<string> SendCommentReplyAsync(string workspace, SupporterComment row, string text, CancellationToken token) { return service.SendCommentReplyAsync(workspace, row, text, token); }
		public static Task<AnalyticsReportData> ReadAnalyticsReportsAsync(string workspace, DateTime start, DateTime end, CancellationToken cancellation) { return service.ReadAnalyticsReportsAsync(workspace, start, end, cancellation); }
		/// <summary>
		/// Completing a connection and enabling analytics run the same routine and differ only by
		/// the final flag.
		/// </summary>
		public static Task<AccountIdentity> CompleteYouTubeConnectionAsync(string workspace, CancellationToken cancellation) { return service.EnableYouTubeAnalyticsAsync(workspace, cancellation, true); }
		public static Task<AccountIdentity> EnableYouTubeAnalyticsAsync(string workspace, CancellationToken cancellation) { return service.EnableYouTubeAnalyticsAsync(workspace, cancellation, false); }
		internal static Task<string> ApplySavedThumbnailAsync(YouTubeUploadRequest request, string remote, CancellationToken ct) { return service.ApplySavedThumbnailAsync(request, remote, ct); }
		internal static Task<Dictionary<string, string>> ListChannelPlaylists(string workspace, string channel, CancellationToken token) { return service.ListChannelPlaylists(workspace, channel, token); }
		internal static Task ApplyUploadPlaylists(YouTubeUploadRequest request, string remote, CancellationToken token) { return service.ApplyUploadPlaylists(request, remote, token); }
		internal static bool NoSyncUpload(string workspace, string channel, string hash, string operation) { return service.NoSyncUpload(workspace, channel, hash, operation); }
		internal static bool CurrentSyncUpload(YouTubeUploadRequest request) { return service.CurrentSyncUpload(request); }
	}
}
