/*
 * Works with a workspace's connected YouTube channel: picks the OAuth client, pages through
 * comment threads and replies, posts replies, reads three analytics reports, lists and fills
 * playlists, sets a saved thumbnail and deletes a reviewed video. Most public methods first check
 * the stored identity, and where needed the granted scopes, before any network call. Data API
 * calls go through ApiAsync. The analytics report and the thumbnail upload send their own requests
 * and retry once with a refreshed token after a 401. An operation journal, deletion tombstones and
 * the video vault let thumbnail setting and deletion be repeated without redoing the remote step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia {
	/// <summary>
	/// Comments, replies, analytics reports, playlists, thumbnails and reviewed deletions of the
	/// connected channel, plus the lookups that use the app's own data folder.
	/// </summary>
	public sealed partial class AccountConnectionService {
		/// <summary>
		/// Base address of the analytics reports endpoint; ReportAsync appends the query after a
		/// question mark.
		/// </summary>
		const string AnalyticsApi = "https://youtubeanalytics.googleapis.com/v2/reports";

		/// <summary>
		/// The desktop client of this workspace, else one saved for another creator, else the one
		/// bundled with the app; null when none is set up.
		/// </summary>
		public GoogleOAuthConfig ResolveGoogleConfig(string workspace, IEnumerable<string> creators) {
			var own = GetGoogleConfig(workspace);
			if (own != null) return own;
			// Creators are tried in the given order, and the first with a saved config wins. A
			// null list counts as empty, and blank names and the workspace itself are skipped
			// because that workspace was already checked.
			foreach (var creator in (creators ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c) && c != workspace)) {
				var shared = GetGoogleConfig(creator);
				if (shared != null) return shared;
			}
			return ProductConnections.Bundled.YouTubeDesktop;
		}

		/// <summary>
		/// Maps one commentThreads item to a row. The text prefers textOriginal and falls back to
		/// textDisplay, and a missing publishedAt leaves CreatedUtc at DateTime.MinValue. CanReply
		/// is true only when the thread's canReply value reads as the text True.
		/// </summary>
		SupporterComment Comment(string workspace, string channel, Dictionary<string, object> thread, DateTime now) {
			var top = Map(Map(thread, "snippet"), "topLevelComment"); var snippet = Map(top, "snippet");
			return new SupporterComment {
				Workspace = workspace, Account = channel, Platform = "YouTube", Id = Text(top, "id"), PostId = Text(Map(thread, "snippet"), "videoId"),
				Author = Text(snippet, "authorDisplayName"), AuthorAvatarUrl = Text(snippet, "authorProfileImageUrl"), Text = Text(snippet, "textOriginal") ?? Text(snippet, "textDisplay"),
				CreatedUtc = Time(snippet, "publishedAt") ?? default(DateTime), CanReply = Text(Map(thread, "snippet"), "canReply") == "True", ObservedUtc = now
			};
		}

		/// <summary>Top-level comments on the channel's videos since the given time, newest first, up to 500.</summary>
		public async Task<SupporterSource> ReadCommentsAsync(string workspace, CancellationToken cancellation, DateTime? sinceUtc = null) {
			var identity = GetIdentity(workspace, "YouTube");
			if (identity == null) throw new InvalidOperationException("Connect YouTube in Accounts first.");
			var source = new SupporterSource { Platform = "YouTube", Account = identity.ChannelId, WindowStartUtc = sinceUtc, Complete = true };
			// Cached videos are grouped by Id and the first title is kept, so duplicate cached
			// entries cannot make ToDictionary throw.
			var titles = GetCachedYouTubeVideos(workspace).Where(v => v.Id != null).GroupBy(v => v.Id).ToDictionary(g => g.Key, g => g.First().Title);
			var now = DateTime.UtcNow; string page = null;
			do {
				bool older = false;
				// order=time returns threads newest first, which the cutoff check below relies on.
				// The page token is escaped before it is added.
				var list = await ApiAsync(workspace, "GET", "commentThreads?part=snippet&order=time&maxResults=100&textFormat=plainText&allThreadsRelatedToChannelId=" + identity.ChannelId + (page == null ? "" : "&pageToken=" + Uri.EscapeDataString(page)), null, "read comments", cancellation).ConfigureAwait(false);
				foreach (var thread in Items(list)) {
					var comment = Comment(workspace, identity.ChannelId, thread, now);
					// Threads are newest first, so the first comment older than sinceUtc ends this
					// page and all later pages. A comment without publishedAt has
					// DateTime.MinValue and also stops paging when a cutoff is set.
					if (sinceUtc.HasValue && comment.CreatedUtc < sinceUtc.Value) { older = true; break; }
					string title; comment.PostTitle = comment.PostId != null && titles.TryGetValue(comment.PostId, out title) ? title : null;
					comment.CreatorAvatarUrl = identity.AvatarUrl;
					// Threads with no top-level comment id are skipped, so a full page may add
					// fewer than 100 rows.
					if (comment.Id != null) source.Comments.Add(comment);
				}
				page = older ? null : Text(list, "nextPageToken");
				// The cap is checked after each whole page, so the list can stop anywhere from 500
				// to 599 rows, for example 499 after one page plus 100 from the next. Complete is
				// cleared only when a further page was actually available.
				if (page != null && source.Comments.Count >= 500) { source.Complete = false; break; }
			} while (page != null);
			// ReceivedUtc is the time taken before the first request, the same value stamped on
			// each comment as ObservedUtc.
			source.ReceivedUtc = now;
			return source;
		}

		/// <summary>True while no reply from the channel itself stands under the comment.</summary>
		public async Task<bool> CheckUnansweredAsync(string workspace, SupporterComment row, CancellationToken token) {
			var identity = GetIdentity(workspace, "YouTube");
			if (identity == null || row == null || row.Platform != "YouTube" || row.Account != identity.ChannelId) throw new InvalidOperationException("Connect the comment's YouTube channel in Accounts.");
			// Only one page of up to 100 replies is read, and the method's answer rests on those
			// replies.
			var list = await ApiAsync(workspace, "GET", "comments?part=snippet&maxResults=100&textFormat=plainText&parentId=" + Uri.EscapeDataString(row.Id), null, "read replies", token).ConfigureAwait(false);
			// The reply author's channel id is nested under authorChannelId.value. Any match with
			// the connected channel means the comment is already answered.
			return !Items(list).Any(reply => Text(Map(Map(reply, "snippet"), "authorChannelId"), "value") == identity.ChannelId);
		}

		/// <summary>Posts the reply as the channel and returns the new comment's id.</summary>
		public async Task<string> SendCommentReplyAsync(string workspace, SupporterComment row, string text, CancellationToken token) {
			if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Write a reply first.");
			// The scope check runs before any network call, and the unanswered check runs just
			// before posting, so a reply the channel has already made elsewhere stops a second
			// one.
			if (!GetGrantedYouTubeScopes(workspace).Contains(ManageScope)) throw new YouTubeAuthorizationException("Enable YouTube publishing access in Accounts to reply to comments.");
			if (!await CheckUnansweredAsync(workspace, row, token).ConfigureAwait(false)) throw new InvalidOperationException("The channel already answered this comment.");
			var reply = await ApiAsync(workspace, "POST", "comments?part=snippet", new Dictionary<string, object> { { "snippet", new Dictionary<string, object> { { "parentId", row.Id }, { "textOriginal", text } } } }, "send the reply", token).ConfigureAwait(false);
			var id = Text(reply, "id");
			// A missing id means YouTube did not confirm the reply. The caller is told to look
			// before retrying because the post may still have landed.
			if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("YouTube did not confirm the reply. Check the comment before sending again.");
			return id;
		}

		/// <summary>
		/// Daily views, likes, comments and new subscribers, views by country and the audience's
		/// age and gender for the period. Each part is read on its own, so one failing part leaves
		/// the others.
		/// </summary>
		public async Task<AnalyticsReportData> ReadAnalyticsReportsAsync(string workspace, DateTime start, DateTime end, CancellationToken cancellation) {
			var identity = GetIdentity(workspace, "YouTube");
			if (identity == null) throw new InvalidOperationException("Connect YouTube in Accounts first.");
			if (!GetGrantedYouTubeScopes(workspace).Contains(AnalyticsScope)) throw new YouTubeAuthorizationException("Enable YouTube analytics access in Accounts.");
			// Only the date parts are kept, and the same dates feed the query below.
			var data = new AnalyticsReportData { AccountId = identity.ChannelId, StartDate = start.Date, EndDate = end.Date, ReceivedUtc = DateTime.UtcNow };
			// The channel filter is URL-encoded, and the dates use the invariant culture so the
			// format does not change with the user's locale.
			string range = "ids=channel%3D%3DMINE&startDate=" + start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "&endDate=" + end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			var failures = new List<string>();
			try {
				// Row columns follow the request: day, then views, likes, comments and
				// subscribersGained at indexes 1 to 4.
				foreach (var row in await ReportAsync(workspace, range + "&metrics=views,likes,comments,subscribersGained&dimensions=day&sort=day", cancellation).ConfigureAwait(false))
					data.Daily.Add(new AnalyticsDailyPoint { Platform = "YouTube", AccountId = identity.ChannelId, Date = DateTime.ParseExact(Convert.ToString(row[0], CultureInfo.InvariantCulture), "yyyy-MM-dd", CultureInfo.InvariantCulture), Views = Convert.ToInt64(row[1], CultureInfo.InvariantCulture), Likes = Convert.ToInt64(row[2], CultureInfo.InvariantCulture), Comments = Convert.ToInt64(row[3], CultureInfo.InvariantCulture), NewFollowers = Convert.ToInt64(row[4], CultureInfo.InvariantCulture) });
				data.DailyReadSucceeded = true;
			} catch (InvalidOperationException error) when (!(error is YouTubeAuthorizationException)) { failures.Add(error.Message); }
			try {
				// Only the 10 countries with the most views are requested, highest first.
				foreach (var row in await ReportAsync(workspace, range + "&metrics=views&dimensions=country&sort=-views&maxResults=10", cancellation).ConfigureAwait(false))
					data.Regions.Add(new AnalyticsBreakdown { Platform = "YouTube", Label = Convert.ToString(row[0], CultureInfo.InvariantCulture), Value = Convert.ToDouble(row[1], CultureInfo.InvariantCulture), Unit = "views" });
				data.RegionsReadSucceeded = true;
			} catch (InvalidOperationException error) when (!(error is YouTubeAuthorizationException)) { failures.Add(error.Message); }
			try {
				foreach (var row in await ReportAsync(workspace, range + "&metrics=viewerPercentage&dimensions=ageGroup,gender", cancellation).ConfigureAwait(false))
					data.Audience.Add(new AnalyticsBreakdown { Platform = "YouTube", Label = Convert.ToString(row[0], CultureInfo.InvariantCulture) + " " + Convert.ToString(row[1], CultureInfo.InvariantCulture), Value = Convert.ToDouble(row[2], CultureInfo.InvariantCulture), Unit = "%" });
				data.AudienceReadSucceeded = true;
			} catch (InvalidOperationException error) when (!(error is YouTubeAuthorizationException)) { failures.Add(error.Message); }
			// Distinct keeps a message that several parts raised from appearing more than once.
			data.Status = failures.Count == 0 ? "YouTube analytics are current." : string.Join(" ", failures.Distinct());
			return data;
		}

		/// <summary>
		/// The first attempt uses the current token. A 401 on it loops once with attempt 1, which
		/// asks AccessTokenAsync for a refresh, and a second 401 or any other non-200 status
		/// becomes ApiError.
		/// </summary>
		async Task<List<object[]>> ReportAsync(string workspace, string query, CancellationToken cancellation) {
			for (int attempt = 0; ; attempt++) {
				var token = await AccessTokenAsync(workspace, attempt > 0, cancellation).ConfigureAwait(false);
				var reply = await transport.SendAsync("GET", new Uri(AnalyticsApi + "?" + query), Bearer(token), null, cancellation).ConfigureAwait(false);
				if (reply.StatusCode == 401 && attempt == 0) continue;
				if (reply.StatusCode != 200) throw ApiError(reply.StatusCode, reply.Body, "read analytics");
				object rows; var body = Body(reply.Body);
				var list = body != null && body.TryGetValue("rows", out rows) ? rows as System.Collections.IEnumerable : null;
				// A body with no rows field yields an empty list rather than null. Each row is
				// flattened to an object array in the order of the requested columns.
				return list == null ? new List<object[]>() : list.Cast<object>().Select(r => ((System.Collections.IEnumerable)r).Cast<object>().ToArray()).ToList();
			}
		}

		/// <summary>The channel's playlists by id and title.</summary>
		public async Task<Dictionary<string, string>> ListChannelPlaylists(string workspace, string channel, CancellationToken token) {
			var identity = GetIdentity(workspace, "YouTube");
			if (identity == null || identity.ChannelId != channel) throw new InvalidOperationException("Connect the selected YouTube channel in Accounts.");
			var playlists = new Dictionary<string, string>(); string page = null;
			do {
				var list = await ApiAsync(workspace, "GET", "playlists?part=snippet&mine=true&maxResults=50" + (page == null ? "" : "&pageToken=" + Uri.EscapeDataString(page)), null, "read playlists", token).ConfigureAwait(false);
				// Items without an id are skipped, and a repeated id keeps the last title read.
				foreach (var item in Items(list)) if (Text(item, "id") != null) playlists[Text(item, "id")] = Text(Map(item, "snippet"), "title");
				page = Text(list, "nextPageToken");
			} while (page != null);
			return playlists;
		}

		/// <summary>Adds the uploaded video to each chosen playlist that does not hold it yet.</summary>
		public async Task ApplyUploadPlaylists(YouTubeUploadRequest request, string remote, CancellationToken token) {
			// The id goes into query strings unescaped, so it must first match the 11-character
			// pattern.
			if (!Regex.IsMatch(remote ?? "", @"\A[A-Za-z0-9_-]{11}\z")) throw new ArgumentException("The uploaded video id is invalid.");
			// A null list means no playlists, and Distinct stops one playlist from being checked
			// twice.
			foreach (var playlist in (request.PlaylistIds ?? new List<string>()).Distinct()) {
				var present = await ApiAsync(request.WorkspaceId, "GET", "playlistItems?part=id&playlistId=" + Uri.EscapeDataString(playlist) + "&videoId=" + remote, null, "read the playlist", token).ConfigureAwait(false);
				// A playlist that already holds the video is skipped, so running this again after
				// a partial failure adds only the missing entries.
				if (Items(present).Any()) continue;
				await ApiAsync(request.WorkspaceId, "POST", "playlistItems?part=snippet", new Dictionary<string, object> { { "snippet", new Dictionary<string, object> { { "playlistId", playlist }, { "resourceId", new Dictionary<string, object> { { "kind", "youtube#video" }, { "videoId", remote } } } } } }, "add the video to a playlist", token).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Sets the upload's saved thumbnail once; the file must still have the hash it was chosen
		/// with. Returns the thumbnail URL YouTube reports.
		/// </summary>
		public async Task<string> ApplySavedThumbnailAsync(YouTubeUploadRequest request, string remote, CancellationToken ct) {
			if (!Regex.IsMatch(remote ?? "", @"\A[A-Za-z0-9_-]{11}\z") || string.IsNullOrEmpty(request.ThumbnailPath)) throw new ArgumentException("The thumbnail or the video is missing.");
			var journal = ReadJournal(request.WorkspaceId, request.OperationId);
			byte[] image = File.ReadAllBytes(request.ThumbnailPath);
			string hash;
			using (var sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(image)).Replace("-", "").ToLowerInvariant();
			// The hash is lowercase hex of SHA-256. An empty stored ThumbnailHash skips the change
			// check, and otherwise the file must still match the hash it had when chosen.
			if (!string.IsNullOrEmpty(request.ThumbnailHash) && !string.Equals(hash, request.ThumbnailHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The thumbnail file changed since it was chosen.");
			// A journal that already records this hash means the thumbnail was set before, so the
			// method returns null without uploading.
			if (journal != null && journal.AppliedThumbnailHash == hash) return null;
			// The limit is 2 × 1024 × 1024 = 2,097,152 bytes, checked only once an upload is
			// actually needed.
			if (image.Length > 2 * 1024 * 1024) throw new InvalidOperationException("YouTube thumbnails must be 2 MB or smaller.");
			// The content type is picked from the extension: .png in any case gives PNG, and every
			// other name is sent as JPEG.
			var type = request.ThumbnailPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
			for (int attempt = 0; ; attempt++) {
				var reply = await uploads.SendAsync("POST", new Uri(UploadApi + "thumbnails/set?videoId=" + remote + "&uploadType=media"), Bearer(await AccessTokenAsync(request.WorkspaceId, attempt > 0, ct).ConfigureAwait(false)), image, type, ct).ConfigureAwait(false);
				if (reply.StatusCode == 401 && attempt == 0) continue;
				if (reply.StatusCode != 200) throw ApiError(reply.StatusCode, reply.Body, "set the thumbnail");
				var item = Items(Body(reply.Body)).FirstOrDefault();
				// The hash is written to the journal only after a 200 reply, which makes the early
				// return above skip a later call.
				if (journal != null) { journal.AppliedThumbnailHash = hash; SaveJournal(journal); }
				// The URL is taken from the largest size present: high, then medium, then default.
				return Text(Map(item, "high") ?? Map(item, "medium") ?? Map(item, "default"), "url");
			}
		}

		/// <summary>
		/// Deletes a video the user reviewed in the app and confirms it is gone; the record is kept
		/// as a tombstone so a check after a crash reads instead of deleting again.
		/// </summary>
		public async Task<bool> DeleteReviewedYouTubeVideoAsync(string workspace, string channel, string video, bool reviewed, CancellationToken token) {
			// Order of checks: the review flag, then the id pattern (the id is used unescaped in
			// the request), then a connected identity for the same channel with scheduling rights.
			if (!reviewed) throw new InvalidOperationException("Review the video before deleting it.");
			if (!Regex.IsMatch(video ?? "", @"\A[A-Za-z0-9_-]{11}\z")) throw new ArgumentException("This YouTube video id is invalid.");
			var identity = GetIdentity(workspace, "YouTube");
			if (identity == null || identity.ChannelId != channel || !CanScheduleYouTube(workspace)) throw new InvalidOperationException("Connect publishing for the selected YouTube channel.");
			var path = FileIn("youtube-deletions", workspace, video);
			var tombstone = ReadJson<YouTubeTestCleanupTombstone>(path);
			var current = await VerifyYouTubeVideoAsync(workspace, video, token).ConfigureAwait(false);
			// The Sent tombstone is written before DELETE, so after a crash a rerun sees Sent and
			// only verifies. If the video still shows while Sent is stored, no second DELETE is
			// sent and the method returns false.
			if (current != null && (tombstone == null || tombstone.Stage != "Sent")) {
				tombstone = new YouTubeTestCleanupTombstone { WorkspaceId = workspace, ChannelId = channel, RemoteId = video, Stage = "Sent", UpdatedUtc = DateTime.UtcNow };
				WriteJson(path, tombstone);
				await ApiAsync(workspace, "DELETE", "videos?id=" + video, null, "delete the video", token, true).ConfigureAwait(false);
				current = await VerifyYouTubeVideoAsync(workspace, video, token).ConfigureAwait(false);
			}
			// False means the video still exists. The tombstone is not changed, so the next call
			// rechecks.
			if (current != null) return false;
			// Once the video is gone, the tombstone moves to Deleted and the video is dropped from
			// the cached vault list, so both reflect the removal.
			WriteJson(path, new YouTubeTestCleanupTombstone { WorkspaceId = workspace, ChannelId = channel, RemoteId = video, Stage = "Deleted", UpdatedUtc = DateTime.UtcNow });
			var vault = LoadVault(workspace);
			if (vault != null && vault.Videos != null) { vault.Videos = vault.Videos.Where(v => v.Id != video).ToList(); SaveVault(workspace, vault); }
			return true;
		}
	}
}
