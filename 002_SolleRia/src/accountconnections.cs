using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace SolleRia {
	public sealed class AccountHttpTransport : IAccountTransport {
		internal static HttpContent TextBody(string method, string body, string contentType) {
			// With no Content-Type header supplied, a PUT body is sent as JSON and every other
			// method as form-urlencoded. The header's own value wins when present, so callers
			// sending JSON with POST must pass it explicitly.
			var media = MediaTypeHeaderValue.Parse(contentType ?? (string.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/x-www-form-urlencoded"));
			// Quotes are trimmed because a header such as charset="utf-8" keeps them in CharSet,
			// and Encoding.GetEncoding rejects the quoted name. An unknown charset name throws
			// here, before any request is sent.
			var encoding = string.IsNullOrEmpty(media.CharSet) ? Encoding.UTF8 : Encoding.GetEncoding(media.CharSet.Trim(new[] { '"' }));
			// Writing the charset back makes the header state the encoding actually used for the
			// bytes, for example "application/json; charset=utf-8".
			if(string.IsNullOrEmpty(media.CharSet)) media.CharSet = encoding.WebName;
			// ContentType is assigned after construction so the parsed header, including any extra
			// parameters, replaces the default that StringContent sets.
			return new StringContent(body, encoding) { Headers = { ContentType = media } };
		}
		public async Task<AccountHttpReply> SendAsync(string method, Uri uri, Dictionary<string, string> headers, string body, CancellationToken cancellation) {
			// Tls12 is OR-ed into the process-wide setting rather than assigned, so protocols
			// enabled elsewhere stay on. This affects every connection the process opens
			// afterwards.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			// Redirects are not followed, so a 3xx comes back to the caller as a plain status code
			// instead of being replayed to another host with the same headers.
			var handler = new HttpClientHandler { AllowAutoRedirect = false };
			using(var client = new HttpClient(handler)) using(var request = new HttpRequestMessage(new HttpMethod(method), uri)) {
				// The 60-second limit covers the whole exchange, including reading the body,
				// because the response is buffered by the default completion option.
				client.Timeout = TimeSpan.FromSeconds(60);
				// Content-Type is skipped here because HttpClient refuses content headers on the
				// request itself. It is applied to the body instead, and dropped when there is no
				// body.
				foreach(var header in headers) if(!string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
				var contentType = headers.Where(h => string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
				if(body != null) request.Content = TextBody(method, body, contentType);
				try {
					using(var response = await client.SendAsync(request, cancellation).ConfigureAwait(false)) {
						// Non-success status codes are returned, not thrown, so callers must
						// inspect StatusCode themselves.
						var reply = new AccountHttpReply { StatusCode = (int)response.StatusCode };
						reply.Body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						return reply;
					}
				}
				catch(OperationCanceledException) { if(cancellation.IsCancellationRequested) throw; throw new InvalidOperationException("The account request timed out. Please try again."); }
				catch(HttpRequestException) { throw new InvalidOperationException("The account service could not be reached. Check your connection and try again."); }
			}
		}
	}

	/// <summary>
	/// Per-workspace Google account state. Tokens, granted scopes, cache flags and the cached video
	/// list live together so a disconnect or reconnect can reset them as one unit.
	/// </summary>
	internal class GoogleAccountVault {
		public AccountIdentity Identity { get; set; }
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }
		public bool ReconnectRequired { get; set; }
		public List<string> GrantedScopes { get; set; }
		public bool CacheCompletenessRecorded { get; set; }
		public bool LastSyncIncomplete { get; set; }
		public bool CurrentUploadQueueComplete { get; set; }
		public DateTime ExpiresUtc { get; set; }
		public List<RemoteVideo> Videos { get; set; }
		/// <summary>
		/// A plain field rather than a property, so it can be passed by ref, for example to
		/// Interlocked operations.
		/// </summary>
		internal int ConnectionGeneration;
	}

	/// <summary>
	/// A distinct subtype so callers can tell authorization failures apart from other
	/// InvalidOperationException errors, such as the transport's timeout and connection messages.
	/// </summary>
	internal sealed class YouTubeAuthorizationException : InvalidOperationException {
		internal YouTubeAuthorizationException(string message) : base(message) { }
	}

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
