/*
 * Keeps per-workspace YouTube connections on disk and talks to Google's OAuth and YouTube Data
 * endpoints for them. A workspace's encrypted vault holds its tokens, granted scopes, channel
 * identity, cached videos and sync flags, and it is read and rewritten whole through the atomic
 * file helpers. Sign-in runs a loopback PKCE flow, reads the channel and writes a new vault under
 * a per-workspace semaphore. API calls get their token from AccessTokenAsync and renew it once on
 * a 401. A sync pages the uploads playlist, reads the videos in batches and merges them into the
 * cache, which the projection methods turn into schedule and history rows; refreshes and syncs
 * reload the vault before saving and give up when the connection changed meanwhile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia {
	/// <summary>
	/// Google account connections of every workspace: the desktop OAuth client, the stored tokens,
	/// the cached channel and video list, the journals of uploads and schedule changes. Everything
	/// lives under one root folder, one file per workspace, operation or source.
	/// </summary>
	public sealed partial class AccountConnectionService {
		/// <summary>
		/// Scopes asked at sign-in: ConnectYouTubeAsync asks only ReadScope, the enable methods add
		/// the others, and CanScheduleYouTube looks only for ManageScope among the granted scopes.
		/// </summary>
		internal const string ReadScope = "https://www.googleapis.com/auth/youtube.readonly";
		internal const string ManageScope = "https://www.googleapis.com/auth/youtube.force-ssl";
		internal const string UploadScope = "https://www.googleapis.com/auth/youtube.upload";
		internal const string AnalyticsScope = "https://www.googleapis.com/auth/yt-analytics.readonly";
		const string AuthorizeEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
		const string TokenEndpoint = "https://oauth2.googleapis.com/token";
		const string RevokeEndpoint = "https://oauth2.googleapis.com/revoke";
		const string Api = "https://www.googleapis.com/youtube/v3/";
		const string UploadApi = "https://www.googleapis.com/upload/youtube/v3/";
		/// <summary>Chunks are a multiple of 256 KiB, as resumable sessions require.</summary>
		internal int ChunkSize = 8 * 1024 * 1024;
		/// <summary>
		/// One semaphore per root folder and workspace, shared by every instance in the process
		/// because the dictionary is static; the key joins the full root path and the workspace
		/// with '|'. In this file only ConnectAsync waits on it.
		/// </summary>
		static readonly ConcurrentDictionary<string, SemaphoreSlim> gates = new ConcurrentDictionary<string, SemaphoreSlim>();

		readonly string root;
		readonly IAccountTransport transport;
		readonly IYouTubeUploadTransport uploads;
		/// <summary>
		/// Opens a URL in the browser for a workspace and reports whether it did; AuthorizeAsync
		/// fails when it returns false, and the default used for a null launcher always returns
		/// false.
		/// </summary>
		readonly Func<string, string, bool> launch;
		/// <summary>How long the loopback listener waits for the browser to come back.</summary>
		internal TimeSpan SignInTimeout = TimeSpan.FromMinutes(10);

		/// <summary>
		/// Adapts a launcher that takes only the URL: the workspace argument is dropped and no
		/// upload transport is passed, so the default one is used.
		/// </summary>
		public AccountConnectionService(string root, IAccountTransport transport, Func<string, bool> launch) : this(root, transport, (workspace, url) => launch(url)) { }
		public AccountConnectionService(string root, IAccountTransport transport, Func<string, string, bool> launch, IYouTubeUploadTransport uploads = null) {
			if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("An account folder is required.");
			// Kept as a full path, so a relative root is resolved once, against the current
			// directory at construction, and two instances on the same folder build the same gate
			// keys.
			this.root = Path.GetFullPath(root);
			this.transport = transport ?? throw new ArgumentNullException("transport");
			this.launch = launch ?? ((workspace, url) => false);
			this.uploads = uploads ?? new YouTubeUploadHttpTransport();
		}

		/// <summary>
		/// A new serializer per call, with its length limit raised to 64 MiB; all JSON reading and
		/// writing here goes through it.
		/// </summary>
		static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }; }

		/// <summary>A file name safe on every file system: the lowercase SHA-256 hex of the value.</summary>
		internal static string SafeFileName(string value) {
			if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Choose a creator workspace first.");
			// SHA-256 gives 32 bytes, so every name is 64 hex characters. BitConverter writes
			// "AB-CD-..." and the dashes are removed before lowercasing. The same workspace always
			// maps to the same name, and no path separator can come through.
			using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
		}
		/// <summary>
		/// Builds root/folder/&lt;hash&gt;/.../&lt;hash&gt;.json: every key but the last becomes a
		/// hashed subfolder and the last becomes the hashed file name, so FileIn("google", ws)
		/// gives root/google/&lt;hash of ws&gt;.json. The folders are created as a side effect,
		/// even for reads.
		/// </summary>
		string FileIn(string folder, params string[] keys) {
			string dir = Path.Combine(root, folder);
			foreach (var key in keys.Take(keys.Length - 1)) dir = Path.Combine(dir, SafeFileName(key));
			Directory.CreateDirectory(dir);
			return Path.Combine(dir, SafeFileName(keys[keys.Length - 1]) + ".json");
		}
		/// <summary>Writes through a temporary file, so a crash never leaves half a record.</summary>
		static void Atomic(string path, byte[] data) {
			// A new GUID for each write keeps two concurrent writers of the same record from
			// sharing one temporary file.
			string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			File.WriteAllBytes(temp, data);
			// File.Replace needs an existing destination, so the first write of a record moves the
			// temporary file into place instead.
			if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
		}
		static void WriteJson(string path, object value) { Atomic(path, Encoding.UTF8.GetBytes(Json().Serialize(value))); }
		/// <summary>
		/// Returns null for a missing file or JSON that does not deserialize as T; I/O errors still
		/// propagate.
		/// </summary>
		static T ReadJson<T>(string path) where T : class {
			if (!File.Exists(path)) return null;
			try { return Json().Deserialize<T>(File.ReadAllText(path)); } catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; }
		}
		/// <summary>Tokens and client secrets are encrypted for this Windows user.</summary>
		static void WriteProtected(string path, object value, string purpose) {
			// The purpose string is passed as DPAPI entropy, so a client file cannot be read back
			// as a vault or the reverse, and only the same Windows user can decrypt it.
			Atomic(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(value)), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser));
		}
		/// <summary>
		/// Returns null for a missing file, a blob that does not decrypt (another user, another
		/// purpose, a damaged file) or bad JSON; callers treat each of these cases as not set up or
		/// not connected.
		/// </summary>
		static T ReadProtected<T>(string path, string purpose) where T : class {
			if (!File.Exists(path)) return null;
			try { return Json().Deserialize<T>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser))); }
			catch (CryptographicException) { return null; } catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; }
		}
		SemaphoreSlim Gate(string workspace) { return gates.GetOrAdd(root + "|" + workspace, key => new SemaphoreSlim(1, 1)); }

		// ---- Desktop client and vault ----
		public GoogleOAuthConfig GetGoogleConfig(string workspace) { return ReadProtected<GoogleOAuthConfig>(FileIn("google-clients", workspace), "google-client"); }
		/// <summary>
		/// Validates first, then stores trimmed copies of the ID and secret, so stray spaces pasted
		/// with them never reach the token endpoint.
		/// </summary>
		public void SaveGoogleConfig(string workspace, GoogleOAuthConfig config) {
			CheckConfig(config);
			WriteProtected(FileIn("google-clients", workspace), new GoogleOAuthConfig { ClientId = config.ClientId.Trim(), ClientSecret = config.ClientSecret.Trim() }, "google-client");
		}
		/// <summary>
		/// Shared by SaveGoogleConfig and AuthorizeAsync; a null config or a blank ID or secret is
		/// rejected.
		/// </summary>
		static void CheckConfig(GoogleOAuthConfig config) {
			if (config == null || string.IsNullOrWhiteSpace(config.ClientId) || string.IsNullOrWhiteSpace(config.ClientSecret))
				throw new ArgumentException("Enter the Google Desktop OAuth client ID and secret.");
		}
		/// <summary>
		/// One encrypted record per workspace. Every call rereads it from disk, so the object
		/// returned is a new copy, and a change takes effect only once it is written back with
		/// SaveVault.
		/// </summary>
		internal GoogleAccountVault LoadVault(string workspace) { return ReadProtected<GoogleAccountVault>(FileIn("google", workspace), "google-vault"); }
		void SaveVault(string workspace, GoogleAccountVault vault) { WriteProtected(FileIn("google", workspace), vault, "google-vault"); }

		/// <summary>
		/// Only the "YouTube" platform has an identity here; any other platform name, or no vault,
		/// gives null.
		/// </summary>
		public AccountIdentity GetIdentity(string workspace, string platform) {
			if (platform != "YouTube") return null;
			var vault = LoadVault(workspace);
			return vault == null ? null : vault.Identity;
		}
		public bool IsReconnectRequired(string workspace) { var vault = LoadVault(workspace); return vault != null && vault.ReconnectRequired; }
		/// <summary>
		/// Returns a copy, so callers cannot change the stored list; a missing vault or scope list
		/// gives an empty list.
		/// </summary>
		public List<string> GetGrantedYouTubeScopes(string workspace) { var vault = LoadVault(workspace); return vault == null || vault.GrantedScopes == null ? new List<string>() : vault.GrantedScopes.ToList(); }
		/// <summary>Moving and uploading videos needs the full YouTube scope over SSL.</summary>
		public bool CanScheduleYouTube(string workspace) {
			var vault = LoadVault(workspace);
			// Needs a live identity, no pending reconnect and the ManageScope grant; the upload
			// scope is not checked.
			return vault != null && vault.Identity != null && !vault.ReconnectRequired && vault.GrantedScopes != null && vault.GrantedScopes.Contains(ManageScope);
		}
		public List<RemoteVideo> GetCachedYouTubeVideos(string workspace) { var vault = LoadVault(workspace); return vault == null || vault.Videos == null ? new List<RemoteVideo>() : vault.Videos.ToList(); }
		/// <summary>The cache counts as complete only after a sync recorded that it read every upload.</summary>
		static bool CacheComplete(GoogleAccountVault vault) { return vault != null && vault.Identity != null && vault.CacheCompletenessRecorded && !vault.LastSyncIncomplete; }
		/// <summary>
		/// With no vault the snapshot has no identity, an empty list and Complete left false.
		/// </summary>
		static YouTubeReadSnapshot SnapshotOf(GoogleAccountVault vault) {
			if (vault == null) return new YouTubeReadSnapshot { Videos = new List<RemoteVideo>() };
			return new YouTubeReadSnapshot { Identity = vault.Identity, Videos = (vault.Videos ?? new List<RemoteVideo>()).ToList(), Complete = CacheComplete(vault) };
		}
		public bool IsYouTubeCacheComplete(string workspace) { return CacheComplete(LoadVault(workspace)); }
		public YouTubeReadSnapshot GetCachedYouTubeSnapshot(string workspace) { return SnapshotOf(LoadVault(workspace)); }
		/// <summary>Like the cached snapshot, but complete only when the last sync also read the current upload queue.</summary>
		public YouTubeReadSnapshot GetUploadQueueSnapshot(string workspace) {
			var vault = LoadVault(workspace);
			var snapshot = SnapshotOf(vault);
			// Complete needs both the cache rule and CurrentUploadQueueComplete; a vault for a
			// newly connected channel has neither.
			snapshot.Complete = snapshot.Complete && vault != null && vault.CurrentUploadQueueComplete;
			return snapshot;
		}
		public List<RemoteScheduledPost> GetCachedYouTubeSchedule(string workspace, string timeZoneId) {
			var vault = LoadVault(workspace);
			if (vault == null || vault.Identity == null) return new List<RemoteScheduledPost>();
			// Only videos of the connected channel are projected, measured against the current
			// clock, so the same cache yields fewer scheduled rows as publish times pass.
			return ProjectYouTubeSchedule(workspace, timeZoneId, (vault.Videos ?? new List<RemoteVideo>()).Where(v => v.ChannelId == vault.Identity.ChannelId), DateTime.UtcNow);
		}

		// ---- Projections ----
		static RemoteScheduledPost Project(string workspace, TimeZoneInfo zone, RemoteVideo video, DateTime utc, string status) {
			// Converts from UTC into the chosen zone for display. In a zone at UTC+2, a time of
			// 14:00 UTC reads 16:00 in LocalTime and UTCOffsetMinutes is 120. The offset is the
			// one in force at that instant, so daylight saving at the publish time counts.
			var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);
			// Verified needs a recorded check time and no unavailable flag from the last sync;
			// AccountId repeats the channel id.
			return new RemoteScheduledPost {
				WorkspaceId = workspace, Platform = "YouTube", RemoteId = video.Id, ChannelId = video.ChannelId, AccountId = video.ChannelId, Title = video.Title, ThumbnailUrl = video.ThumbnailUrl,
				PublishAtUtc = DateTime.SpecifyKind(utc, DateTimeKind.Utc), LocalTime = local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), TimeZoneId = zone.Id,
				UTCOffsetMinutes = (int)zone.GetUtcOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).TotalMinutes, Status = status,
				Verified = !video.UnavailableOnLastSync && video.VerifiedUtc != default(DateTime), VerifiedUtc = video.VerifiedUtc, ReadOnly = false
			};
		}
		/// <summary>
		/// Private videos with a future publishAt are the channel's schedule. Placeholders of deleted
		/// videos and archived unlisted uploads are left out.
		/// </summary>
		public static List<RemoteScheduledPost> ProjectYouTubeSchedule(string workspace, string timeZoneId, IEnumerable<RemoteVideo> videos, DateTime nowUtc) {
			// An empty zone id means the machine's zone; an unknown id makes
			// FindSystemTimeZoneById throw TimeZoneNotFoundException.
			var zone = TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrEmpty(timeZoneId) ? TimeZoneInfo.Local.Id : timeZoneId);
			// A row needs a private video with a strictly future publishAt, so a video whose time
			// has passed drops out even before a sync sees it public. Rows are sorted soonest
			// first. Videos flagged unavailable stay in and show as unverified through Project.
			return (videos ?? Enumerable.Empty<RemoteVideo>())
				.Where(v => v != null && !v.HistoricalDeletedPlaceholder && !v.ArchivedUnlistedUpload && v.PrivacyStatus == "private" && v.PublishAtUtc.HasValue && v.PublishAtUtc.Value > nowUtc)
				.OrderBy(v => v.PublishAtUtc.Value)
				.Select(v => Project(workspace, zone, v, v.PublishAtUtc.Value, "Scheduled")).ToList();
		}
		/// <summary>Public videos of the channel already published, newest first.</summary>
		public static List<RemoteScheduledPost> ProjectYouTubePublishedHistory(string workspace, string channel, string timeZoneId, IEnumerable<RemoteVideo> videos, DateTime nowUtc) {
			var zone = TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrEmpty(timeZoneId) ? TimeZoneInfo.Local.Id : timeZoneId);
			// Unlike the schedule, this filters on the channel itself and leaves out videos
			// flagged unavailable. The row time is the snippet publishedAt, which ReadVideo sets
			// only for public videos.
			return (videos ?? Enumerable.Empty<RemoteVideo>())
				.Where(v => v != null && v.ChannelId == channel && !v.HistoricalDeletedPlaceholder && !v.UnavailableOnLastSync && v.PrivacyStatus == "public" && v.PublishedAtUtc.HasValue && v.PublishedAtUtc.Value <= nowUtc)
				.OrderByDescending(v => v.PublishedAtUtc.Value)
				.Select(v => Project(workspace, zone, v, v.PublishedAtUtc.Value, "Published")).ToList();
		}

		// ---- PKCE and endpoints ----
		/// <summary>The S256 challenge of a PKCE verifier: base64url of its SHA-256, without padding.</summary>
		public static string PkceChallenge(string verifier) {
			// The verifier must have 43 to 128 characters from the unreserved set; RandomText(48)
			// produces 64 such characters, so the sign-in verifier always passes.
			if (string.IsNullOrEmpty(verifier) || !Regex.IsMatch(verifier, @"\A[A-Za-z0-9._~-]{43,128}\z")) throw new ArgumentException("The sign-in verifier is invalid.");
			// ASCII encoding is exact here because the pattern allows only ASCII characters.
			using (var sha = SHA256.Create()) return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
		}
		/// <summary>
		/// Standard base64 with the padding removed and '+' and '/' swapped for URL-safe
		/// characters. A 32-byte hash gives 44 characters with one '=', so 43 after trimming.
		/// </summary>
		static string Base64Url(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
		/// <summary>
		/// Random bytes from the cryptographic generator, base64url-encoded: 48 bytes give 64
		/// characters and 24 give 32.
		/// </summary>
		static string RandomText(int bytes) { var data = new byte[bytes]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(data); return Base64Url(data); }
		/// <summary>
		/// Upload traffic may go only to Google's resumable upload endpoint over HTTPS; a session URI
		/// (allowSession) must carry the upload_id Google gave it.
		/// </summary>
		internal static bool SafeYouTubeUploadUri(Uri uri, bool allowSession) {
			if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "www.googleapis.com" || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo)) return false;
			if (uri.AbsolutePath != "/upload/youtube/v3/videos") return false;
			var query = uri.Query;
			// A session start (resumable upload type, no upload_id yet) passes whatever
			// allowSession says. A URI that already carries upload_id passes only when
			// allowSession is true. Both checks are substring matches on the raw query.
			if (query.Contains("uploadType=resumable") && !query.Contains("upload_id=")) return true;
			return allowSession && query.Contains("upload_id=");
		}
		internal static bool IsThumbnailEndpoint(Uri uri) {
			// The query must be exactly ?videoId= with an 11-character id, optionally followed by
			// &uploadType=media; extra parameters or another order fail.
			return uri != null && uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "www.googleapis.com" && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo)
				&& uri.AbsolutePath == "/upload/youtube/v3/thumbnails/set" && Regex.IsMatch(uri.Query, @"\A\?videoId=[A-Za-z0-9_-]{11}(&uploadType=media)?\z");
		}

		// ---- HTTP helpers ----
		static Dictionary<string, object> Body(string body) {
			// Returns null for an empty body, unparseable JSON, or JSON whose top level is not an
			// object, such as an array.
			if (string.IsNullOrEmpty(body)) return null;
			try { return Json().DeserializeObject(body) as Dictionary<string, object>; } catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; }
		}
		/// <summary>
		/// Turns any value into invariant text, so a JSON true comes back as "True" and a number in
		/// invariant form; a missing key or a JSON null gives null.
		/// </summary>
		static string Text(Dictionary<string, object> map, string key) { object value; return map != null && map.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null; }
		static Dictionary<string, object> Map(Dictionary<string, object> map, string key) { object value; return map != null && map.TryGetValue(key, out value) ? value as Dictionary<string, object> : null; }
		static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> map, string key = "items") {
			// A missing key or a non-list value yields an empty sequence, and entries that are not
			// objects are skipped. A string value is enumerable too but holds no dictionaries, so
			// it also yields nothing.
			object value; var list = map != null && map.TryGetValue(key, out value) ? value as System.Collections.IEnumerable : null;
			return list == null ? Enumerable.Empty<Dictionary<string, object>>() : list.OfType<Dictionary<string, object>>();
		}
		/// <summary>
		/// YouTube sends counts as strings, and available reports whether the text parsed as a
		/// whole number. "1234" gives 1234 and true, while a missing key or "12.5" gives 0 and
		/// false, so 0 alone cannot tell a hidden count from zero.
		/// </summary>
		static long Number(Dictionary<string, object> map, string key, out bool available) {
			long number; var text = Text(map, key);
			available = text != null && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
			return available ? long.Parse(text, CultureInfo.InvariantCulture) : 0;
		}
		static DateTime? Time(Dictionary<string, object> map, string key) {
			DateTime value; var text = Text(map, key);
			// Text without an offset is assumed to be UTC, and any offset is converted to UTC; a
			// missing or unparseable value gives null rather than a default date.
			return text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value) ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : (DateTime?)null;
		}
		static string Form(params string[] pairs) {
			var parts = new List<string>();
			// Walks key/value pairs and escapes both. A pair whose value is null is dropped, and a
			// trailing key without a value is ignored, so Form("a", "1", "b", null) gives "a=1".
			for (int i = 0; i + 1 < pairs.Length; i += 2) if (pairs[i + 1] != null) parts.Add(Uri.EscapeDataString(pairs[i]) + "=" + Uri.EscapeDataString(pairs[i + 1]));
			return string.Join("&", parts);
		}
		/// <summary>
		/// Gives whole-second UTC text with a Z suffix; fractions of a second are dropped, and the
		/// input's Kind is overridden, not converted.
		/// </summary>
		static string Iso(DateTime utc) { return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
		/// <summary>
		/// Turns Google's error replies into the messages shown to the user: quota, a revoked or
		/// expired grant, missing permission, and everything else.
		/// </summary>
		static Exception ApiError(int status, string body, string action) {
			// Quota reasons win over the status code, so a 403 with quotaExceeded gives the quota
			// message. After that, 401 always means authorization, and 403 does only with
			// insufficientPermissions or forbidden. Any other reply, including a 403 with another
			// reason, reads "YouTube could not <action> (403: message)."
			var error = Map(Body(body), "error");
			var reasons = Items(error, "errors").Select(e => Text(e, "reason")).Where(r => r != null).ToList();
			if (reasons.Any(r => r == "quotaExceeded" || r == "dailyLimitExceeded" || r == "rateLimitExceeded" || r == "userRateLimitExceeded"))
				return new InvalidOperationException("YouTube's daily API quota is used up. Try " + action + " again after midnight Pacific time.");
			if (status == 401) return new YouTubeAuthorizationException("YouTube no longer accepts this sign-in. Reconnect YouTube in Accounts.");
			if (status == 403 && reasons.Any(r => r == "insufficientPermissions" || r == "forbidden"))
				return new YouTubeAuthorizationException("YouTube did not grant the permission to " + action + ". Enable publishing access in Accounts.");
			var message = Text(error, "message");
			return new InvalidOperationException("YouTube could not " + action + " (" + status + (string.IsNullOrEmpty(message) ? "" : ": " + message) + ").");
		}

		/// <summary>Exchanges a code or a refresh token at Google's token endpoint.</summary>
		async Task<Dictionary<string, object>> TokenAsync(string form, CancellationToken cancellation) {
			// The form is posted urlencoded, and the reply body is parsed once for both the error
			// path and the success path.
			var reply = await transport.SendAsync("POST", new Uri(TokenEndpoint), new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }, form, cancellation).ConfigureAwait(false);
			var body = Body(reply.Body);
			if (reply.StatusCode == 400 || reply.StatusCode == 401) {
				// Only invalid_grant becomes YouTubeAuthorizationException, which AccessTokenAsync
				// turns into a reconnect mark. Other 400 or 401 refusals are plain errors and
				// leave the connection as it is.
				if (Text(body, "error") == "invalid_grant") throw new YouTubeAuthorizationException("Google ended this YouTube sign-in. Reconnect YouTube in Accounts.");
				throw new InvalidOperationException("Google refused the YouTube sign-in: " + (Text(body, "error_description") ?? Text(body, "error") ?? "unknown error") + ".");
			}
			// Any other status than 200, or a 200 without access_token, is an error even when the
			// body parsed.
			if (reply.StatusCode != 200 || string.IsNullOrEmpty(Text(body, "access_token"))) throw new InvalidOperationException("Google did not return a YouTube sign-in token (" + reply.StatusCode + ").");
			return body;
		}
		/// <summary>
		/// A missing, unparseable or non-positive expires_in falls back to 3600 seconds.
		/// </summary>
		static int ExpiresIn(Dictionary<string, object> token) { int seconds; return int.TryParse(Text(token, "expires_in"), out seconds) && seconds > 0 ? seconds : 3600; }

		/// <summary>
		/// A valid access token for the workspace: the stored one while it has a minute left, else a
		/// refreshed one. A refresh Google refuses marks the connection for reconnecting.
		/// </summary>
		async Task<string> AccessTokenAsync(string workspace, bool force, CancellationToken cancellation) {
			var vault = LoadVault(workspace);
			if (vault == null || vault.Identity == null) throw new InvalidOperationException("Connect YouTube in Accounts first.");
			if (vault.ReconnectRequired) throw new YouTubeAuthorizationException("Reconnect YouTube in Accounts.");
			// The stored token is reused only while more than a minute is left, and never when
			// force is set, which ApiAsync does after a 401.
			if (!force && !string.IsNullOrEmpty(vault.AccessToken) && vault.ExpiresUtc > DateTime.UtcNow.AddMinutes(1)) return vault.AccessToken;
			var config = GetGoogleConfig(workspace);
			// Without a client config or a refresh token no renewal is possible, so the vault is
			// flagged before throwing, and later calls fail fast at the ReconnectRequired check.
			if (config == null || string.IsNullOrEmpty(vault.RefreshToken)) { MarkReconnect(workspace, "The saved YouTube sign-in cannot be renewed."); throw new YouTubeAuthorizationException("Reconnect YouTube in Accounts."); }
			Dictionary<string, object> token;
			// No gate is held across this network call, which is why the vault is reloaded
			// afterwards.
			try { token = await TokenAsync(Form("client_id", config.ClientId, "client_secret", config.ClientSecret, "refresh_token", vault.RefreshToken, "grant_type", "refresh_token"), cancellation).ConfigureAwait(false); }
			catch (YouTubeAuthorizationException error) { MarkReconnect(workspace, error.Message); throw; }
			var current = LoadVault(workspace);
			// A disconnect or a new sign-in during the refresh wins over the refreshed token.
			if (current == null || current.Identity == null || current.RefreshToken != vault.RefreshToken) throw new InvalidOperationException("The YouTube connection changed. Try again.");
			// The new token goes into the reloaded vault, so changes saved by others in the
			// meantime, such as a finished sync's video list, are kept.
			current.AccessToken = Text(token, "access_token");
			current.ExpiresUtc = DateTime.UtcNow.AddSeconds(ExpiresIn(token));
			SaveVault(workspace, current);
			return current.AccessToken;
		}
		/// <summary>
		/// Clears only the access token. The refresh token stays, and the identity is kept with a
		/// ReconnectRequired status and the message for display; a missing vault or identity makes
		/// this a no-op.
		/// </summary>
		void MarkReconnect(string workspace, string message) {
			var vault = LoadVault(workspace);
			if (vault == null || vault.Identity == null) return;
			vault.ReconnectRequired = true; vault.AccessToken = null;
			vault.Identity.Status = "ReconnectRequired"; vault.Identity.LastError = message;
			SaveVault(workspace, vault);
		}

		/// <summary>Sends one Data API call with the workspace's token, renewing it once when Google answers 401.</summary>
		async Task<Dictionary<string, object>> ApiAsync(string workspace, string method, string path, object body, string action, CancellationToken cancellation, bool allowNotFound = false) {
			// Attempt 0 uses the stored token. A 401 on it loops once with force, which makes
			// AccessTokenAsync refresh, and a second 401 marks the connection for reconnecting and
			// is thrown as an authorization error.
			for (int attempt = 0; ; attempt++) {
				string token = await AccessTokenAsync(workspace, attempt > 0, cancellation).ConfigureAwait(false);
				var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
				if (body != null) headers["Content-Type"] = "application/json; charset=utf-8";
				// A body, when given, is sent as JSON; a GET passes a null body and no
				// Content-Type.
				var reply = await transport.SendAsync(method, new Uri(Api + path), headers, body == null ? null : Json().Serialize(body), cancellation).ConfigureAwait(false);
				if (reply.StatusCode == 401 && attempt == 0) continue;
				// With allowNotFound a 404 returns null instead of throwing; this comes before the
				// status check so the caller can tell a missing resource apart.
				if (allowNotFound && reply.StatusCode == 404) return null;
				if (reply.StatusCode == 401) MarkReconnect(workspace, "YouTube no longer accepts this sign-in.");
				if (reply.StatusCode < 200 || reply.StatusCode > 299) throw ApiError(reply.StatusCode, reply.Body, action);
				// A successful reply with no body, or a body that is not an object, becomes an
				// empty map, so callers get null only for an allowed 404.
				return Body(reply.Body) ?? new Dictionary<string, object>();
			}
		}

		// ---- Sign-in ----
		/// <summary>
		/// Opens Google's consent page in the system browser and waits on a loopback address for the
		/// code, which is exchanged with the PKCE verifier. Only a state that matches this sign-in is
		/// accepted.
		/// </summary>
		async Task<Dictionary<string, object>> AuthorizeAsync(string workspace, GoogleOAuthConfig config, IEnumerable<string> scopes, CancellationToken cancellation) {
			CheckConfig(config);
			// A 64-character PKCE verifier and a 32-character state, both new and random for each
			// sign-in.
			string verifier = RandomText(48), state = RandomText(24);
			int port;
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			// The OS picks a free loopback port, and the probe releases it right away so
			// HttpListener can bind to it.
			probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
			// The same redirect string goes into the consent URL and into the code exchange, which
			// must match.
			string redirect = "http://127.0.0.1:" + port + "/";
			var listener = new HttpListener();
			listener.Prefixes.Add(redirect);
			listener.Start();
			try {
				// Offline access with prompt=consent asks Google for a refresh token, which
				// ConnectAsync requires; code_challenge binds the later exchange to this verifier.
				string url = AuthorizeEndpoint + "?" + Form("client_id", config.ClientId, "redirect_uri", redirect, "response_type", "code", "scope", string.Join(" ", scopes),
					"code_challenge", PkceChallenge(verifier), "code_challenge_method", "S256", "state", state, "access_type", "offline", "prompt", "consent", "include_granted_scopes", "true");
				// A false return ends the sign-in, and the finally block still closes the
				// listener.
				if (!launch(workspace, url)) throw new InvalidOperationException("The sign-in browser could not open.");
				string code = null;
				using (var bound = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
					// The linked source fires on either the caller's token or SignInTimeout, which
					// is ten minutes unless changed.
					bound.CancelAfter(SignInTimeout);
					while (code == null) {
						var pending = listener.GetContextAsync();
						// An infinite delay tied to the linked token completes only when that
						// token fires, so WhenAny returns either a browser request or the
						// cancellation.
						var finished = await Task.WhenAny(pending, Task.Delay(Timeout.Infinite, bound.Token)).ConfigureAwait(false);
						// Caller cancellation surfaces as OperationCanceledException; otherwise
						// the linked token fired from the timeout and is reported as one. The
						// pending GetContextAsync ends when the listener closes.
						if (finished != pending) { cancellation.ThrowIfCancellationRequested(); throw new InvalidOperationException("Sign-in timed out. Try again."); }
						var context = await pending.ConfigureAwait(false);
						var query = context.Request.QueryString;
						// Requests without this sign-in's state (a favicon, another tab) are answered and ignored.
						bool ours = query["state"] == state;
						string answer = ours ? (query["error"] != null ? "YouTube was not connected. You can close this window." : "YouTube is connected. You can close this window and return to the app.") : "Not found.";
						var bytes = Encoding.UTF8.GetBytes("<html><body><p>" + answer + "</p></body></html>");
						// Every request is answered before the loop goes on, so the browser never
						// hangs; requests with a foreign state get 404.
						context.Response.StatusCode = ours ? 200 : 404; context.Response.ContentType = "text/html; charset=utf-8";
						context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
						if (!ours) continue;
						// access_denied means the user declined consent; any other error code is
						// shown as Google sent it.
						if (query["error"] != null) throw new InvalidOperationException(query["error"] == "access_denied" ? "Google sign-in was cancelled." : "Google sign-in failed: " + query["error"] + ".");
						code = query["code"];
						if (string.IsNullOrEmpty(code)) throw new InvalidOperationException("Google did not return a sign-in code.");
					}
				}
				// The code goes back to the token endpoint with the verifier and the same redirect
				// URI; TokenAsync throws if Google refuses it.
				return await TokenAsync(Form("code", code, "client_id", config.ClientId, "client_secret", config.ClientSecret, "redirect_uri", redirect, "grant_type", "authorization_code", "code_verifier", verifier), cancellation).ConfigureAwait(false);
			}
			finally { listener.Close(); }
		}

		/// <summary>
		/// Reads the signed-in channel with the given token directly, outside ApiAsync, so a 401
		/// here is neither retried nor marked; SyncYouTubeAsync retries it itself.
		/// </summary>
		async Task<AccountIdentity> ReadChannelAsync(string workspace, string accessToken, CancellationToken cancellation) {
			var reply = await transport.SendAsync("GET", new Uri(Api + "channels?part=snippet,statistics,contentDetails&mine=true"), new Dictionary<string, string> { { "Authorization", "Bearer " + accessToken } }, null, cancellation).ConfigureAwait(false);
			if (reply.StatusCode != 200) throw ApiError(reply.StatusCode, reply.Body, "read the channel");
			var channel = Items(Body(reply.Body)).FirstOrDefault();
			// A channel id must be UC followed by 22 characters; an account without a channel
			// returns no items and fails here.
			if (channel == null || !Regex.IsMatch(Text(channel, "id") ?? "", @"\AUC[A-Za-z0-9_-]{22}\z")) throw new InvalidOperationException("This Google account has no YouTube channel. Choose the account that owns the channel.");
			// A missing part gives a null map and the helpers then return null or zero, so a
			// partial reply still builds an identity.
			var snippet = Map(channel, "snippet"); var statistics = Map(channel, "statistics"); var details = Map(Map(channel, "contentDetails"), "relatedPlaylists");
			var thumbnails = Map(snippet, "thumbnails");
			bool subscribers, views, count;
			var identity = new AccountIdentity {
				AccountId = Text(channel, "id"), ChannelId = Text(channel, "id"), WorkspaceId = workspace, Platform = "YouTube", DisplayName = Text(snippet, "title"),
				AvatarUrl = Text(Map(thumbnails, "medium") ?? Map(thumbnails, "default"), "url"), UploadsPlaylistId = Text(details, "uploads"),
				Subscribers = Number(statistics, "subscriberCount", out subscribers), Views = Number(statistics, "viewCount", out views), VideoCount = Number(statistics, "videoCount", out count), Status = "Connected"
			};
			// The out flags tell a real zero apart from a count YouTube left out.
			identity.SubscribersAvailable = subscribers; identity.ViewsAvailable = views; identity.VideoCountAvailable = count;
			// Text renders a JSON true as "True", so this compares against that exact spelling.
			identity.SubscriberCountHidden = Text(statistics, "hiddenSubscriberCount") == "True";
			return identity;
		}

		/// <summary>Signs in with read-only access and stores the channel as the workspace's YouTube connection.</summary>
		public Task<AccountIdentity> ConnectYouTubeAsync(string workspace, GoogleOAuthConfig config, CancellationToken cancellation) {
			// Read-only and not bound to the previous channel: signing in with another channel
			// replaces the connection, and its cache starts empty.
			return ConnectAsync(workspace, config, new[] { ReadScope }, false, cancellation);
		}
		/// <summary>Asks again with the scope that moves and uploads videos, for the same channel.</summary>
		public Task<AccountIdentity> EnableYouTubeSchedulingAsync(string workspace, CancellationToken cancellation) {
			// sameChannel is true, so picking a different channel in the browser fails and the
			// stored vault stays.
			return ConnectAsync(workspace, GetGoogleConfig(workspace), new[] { ReadScope, ManageScope, UploadScope }, true, cancellation);
		}
		/// <summary>
		/// Adds the analytics scope. Completing a connection (connecting) asks it together with the
		/// read, manage and upload access the Accounts card checks; otherwise the connected channel must come back.
		/// </summary>
		public Task<AccountIdentity> EnableYouTubeAnalyticsAsync(string workspace, CancellationToken cancellation, bool connecting) {
			// When connecting, the channel may differ; otherwise only read and analytics access
			// are asked, and the channel must be the connected one.
			return ConnectAsync(workspace, GetGoogleConfig(workspace), connecting ? new[] { ReadScope, ManageScope, UploadScope, AnalyticsScope } : new[] { ReadScope, AnalyticsScope }, !connecting, cancellation);
		}
		async Task<AccountIdentity> ConnectAsync(string workspace, GoogleOAuthConfig config, string[] scopes, bool sameChannel, CancellationToken cancellation) {
			if (config == null) throw new InvalidOperationException("Set up the Google desktop client for YouTube first.");
			// The semaphore is held through the whole browser round trip, so a second connect for
			// the same workspace waits until this one ends, up to SignInTimeout.
			await Gate(workspace).WaitAsync(cancellation).ConfigureAwait(false);
			try {
				var previous = LoadVault(workspace);
				if (sameChannel && (previous == null || previous.Identity == null)) throw new InvalidOperationException("Connect YouTube in Accounts first.");
				var token = await AuthorizeAsync(workspace, config, scopes, cancellation).ConfigureAwait(false);
				string access = Text(token, "access_token");
				var identity = await ReadChannelAsync(workspace, access, cancellation).ConfigureAwait(false);
				// Another channel in the browser leaves the existing connection as it was.
				if (sameChannel && identity.ChannelId != previous.Identity.ChannelId) throw new InvalidOperationException("Choose the connected channel " + previous.Identity.DisplayName + " in Google. The existing connection was kept.");
				// Google's scope field lists what was actually granted, separated by spaces; when
				// it is absent, the requested scopes are assumed.
				var granted = (Text(token, "scope") ?? string.Join(" ", scopes)).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
				// For the same channel, tokens, cache and dates carry over. Reconnecting channel A
				// keeps A's videos and its old refresh token if none came back; switching to
				// channel B starts with no videos and needs a new refresh token.
				bool same = previous != null && previous.Identity != null && previous.Identity.ChannelId == identity.ChannelId;
				var vault = new GoogleAccountVault {
					Identity = identity, AccessToken = access, ExpiresUtc = DateTime.UtcNow.AddSeconds(ExpiresIn(token)),
					// Google leaves the refresh token out when it already issued one to this client.
					RefreshToken = Text(token, "refresh_token") ?? (same ? previous.RefreshToken : null), GrantedScopes = granted,
					// The cached videos belong to the channel; another channel starts empty.
					Videos = same ? previous.Videos ?? new List<RemoteVideo>() : new List<RemoteVideo>(),
					CacheCompletenessRecorded = same && previous.CacheCompletenessRecorded, LastSyncIncomplete = same && previous.LastSyncIncomplete, CurrentUploadQueueComplete = same && previous.CurrentUploadQueueComplete
				};
				// Without a refresh token the connection could not be renewed, so nothing is saved
				// and the previous vault stays.
				if (string.IsNullOrEmpty(vault.RefreshToken)) throw new InvalidOperationException("Google did not allow offline access. Remove the app's access in your Google account and connect again.");
				// Keeping ConnectedUtc for the same channel lets a sync running meanwhile still
				// pass its final check; a new channel gets a new time, which makes such a sync
				// drop its result.
				identity.ConnectedUtc = same ? previous.Identity.ConnectedUtc : DateTime.UtcNow;
				identity.LastSyncUtc = same ? previous.Identity.LastSyncUtc : default(DateTime);
				// Counts connects per workspace, starting at 1 for the first one.
				vault.ConnectionGeneration = (previous == null ? 0 : previous.ConnectionGeneration) + 1;
				// The client config is saved only after the whole sign-in succeeded, and then the
				// vault is saved.
				SaveGoogleConfig(workspace, config);
				SaveVault(workspace, vault);
				return identity;
			}
			finally { Gate(workspace).Release(); }
		}

		/// <summary>
		/// Forgets the workspace's tokens and cached videos and asks Google to revoke the grant; a
		/// failed revoke never keeps the connection.
		/// </summary>
		public void Disconnect(string workspace, string platform) {
			if (platform != "YouTube") return;
			var path = FileIn("google", workspace);
			// Loaded before the delete so its token can still be revoked.
			var vault = LoadVault(workspace);
			// The local record goes first, so the app is disconnected even when the revoke fails
			// or times out.
			if (File.Exists(path)) File.Delete(path);
			// The refresh token is preferred; the access token is used only when no refresh token
			// is stored.
			var token = vault == null ? null : vault.RefreshToken ?? vault.AccessToken;
			if (string.IsNullOrEmpty(token)) return;
			// Blocks for up to 15 seconds. A timeout is ignored, a failure inside the transport
			// arrives wrapped in AggregateException and is swallowed, and the reply status is not
			// checked.
			try { transport.SendAsync("POST", new Uri(RevokeEndpoint), new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }, Form("token", token), CancellationToken.None).Wait(TimeSpan.FromSeconds(15)); }
			catch (AggregateException) { }
		}

		// ---- Sync ----
		internal static RemoteVideo ReadVideo(Dictionary<string, object> item, DateTime observedUtc) {
			// A missing part gives a null map, so absent fields read as null, zero or an empty tag
			// list.
			var snippet = Map(item, "snippet"); var status = Map(item, "status"); var statistics = Map(item, "statistics"); var thumbnails = Map(snippet, "thumbnails");
			bool views, likes, comments;
			// VerifiedUtc records when this reply was observed; Project counts a non-default value
			// as verified.
			var video = new RemoteVideo {
				Id = Text(item, "id"), ChannelId = Text(snippet, "channelId"), Title = Text(snippet, "title"), Description = Text(snippet, "description"),
				Tags = ((snippet != null && snippet.ContainsKey("tags") ? snippet["tags"] as System.Collections.IEnumerable : null) ?? new object[0]).Cast<object>().Select(t => Convert.ToString(t, CultureInfo.InvariantCulture)).ToList(),
				PrivacyStatus = Text(status, "privacyStatus"), UploadStatus = Text(status, "uploadStatus"), PublishAtUtc = Time(status, "publishAt"),
				Duration = Text(Map(item, "contentDetails"), "duration"), ThumbnailUrl = Text(Map(thumbnails, "medium") ?? Map(thumbnails, "default"), "url"),
				Views = Number(statistics, "viewCount", out views), Likes = Number(statistics, "likeCount", out likes), Comments = Number(statistics, "commentCount", out comments), VerifiedUtc = observedUtc
			};
			video.ViewsAvailable = views; video.LikesAvailable = likes; video.CommentsAvailable = comments;
			// A private video's snippet date is its upload time; only public videos have been published.
			if (video.PrivacyStatus == "public") video.PublishedAtUtc = Time(snippet, "publishedAt");
			return video;
		}

		/// <summary>
		/// Rereads the channel, every upload in its uploads playlist (up to 1,000) and the videos
		/// behind them, and replaces the cache. Videos YouTube no longer returns are kept, flagged
		/// unavailable.
		/// </summary>
		public async Task<YouTubeSyncResult> SyncYouTubeAsync(string workspace, CancellationToken cancellation) {
			var start = LoadVault(workspace);
			if (start == null || start.Identity == null) throw new InvalidOperationException("Connect YouTube in Accounts first.");
			AccountIdentity fresh;
			// A token Google stopped accepting before its expiry is renewed once.
			try { fresh = await ReadChannelAsync(workspace, await AccessTokenAsync(workspace, false, cancellation).ConfigureAwait(false), cancellation).ConfigureAwait(false); }
			catch (YouTubeAuthorizationException) when (!IsReconnectRequired(workspace)) { fresh = await ReadChannelAsync(workspace, await AccessTokenAsync(workspace, true, cancellation).ConfigureAwait(false), cancellation).ConfigureAwait(false); }
			// The sign-in now resolves to another channel, and the cache is left untouched.
			if (fresh.ChannelId != start.Identity.ChannelId) throw new InvalidOperationException("Google now returns another channel for this sign-in. Reconnect YouTube in Accounts.");
			// ids keeps playlist order without duplicates, and page holds the next-page token.
			var ids = new List<string>(); string page = null; bool truncated = false;
			do {
				// Reads 50 items per page; a missing uploads playlist id is sent as an empty
				// value.
				var list = await ApiAsync(workspace, "GET", "playlistItems?part=contentDetails&maxResults=50&playlistId=" + Uri.EscapeDataString(fresh.UploadsPlaylistId ?? "") + (page == null ? "" : "&pageToken=" + Uri.EscapeDataString(page)), null, "read the uploads", cancellation).ConfigureAwait(false);
				foreach (var item in Items(list)) { var id = Text(Map(item, "contentDetails"), "videoId"); if (id != null && !ids.Contains(id)) ids.Add(id); }
				page = Text(list, "nextPageToken");
				// Checked after each page: the loop stops at the first page that brings the count
				// to 1,000 or more while another page remains. With exactly 1,000 uploads and no
				// further page, the read counts as complete.
				if (ids.Count >= 1000 && page != null) { truncated = true; break; }
			} while (page != null);
			var now = DateTime.UtcNow;
			var videos = new List<RemoteVideo>();
			// The videos endpoint takes up to 50 ids per call, so 120 ids take three calls of 50,
			// 50 and 20.
			for (int i = 0; i < ids.Count; i += 50) {
				var batch = ids.Skip(i).Take(50).ToList();
				var list = await ApiAsync(workspace, "GET", "videos?part=snippet,status,statistics,contentDetails&id=" + string.Join(",", batch), null, "read the videos", cancellation).ConfigureAwait(false);
				// Every video in the sync gets the same observed time. Entries without an id or
				// from another channel are dropped and then count as unavailable.
				videos.AddRange(Items(list).Select(item => ReadVideo(item, now)).Where(v => v.Id != null && v.ChannelId == fresh.ChannelId));
			}
			// Reloaded after the network calls because no gate is held during the sync.
			var current = LoadVault(workspace);
			// A disconnect or another channel during the sync drops its result.
			if (current == null || current.Identity == null || current.Identity.ChannelId != fresh.ChannelId || current.Identity.ConnectedUtc != start.Identity.ConnectedUtc)
				throw new InvalidOperationException("The YouTube connection changed during the sync. Sync again.");
			// Ids that the playlist listed but the video read did not return.
			var unavailable = ids.Where(id => videos.All(v => v.Id != id)).ToList();
			// An old cached video missing from the new list is kept when it is unavailable or the
			// read was truncated. After a complete read, a video listed as unavailable stays
			// flagged true and one no longer in the playlist is dropped. After a truncated read,
			// every unread old video stays with its flag cleared, since it was not checked.
			foreach (var kept in (current.Videos ?? new List<RemoteVideo>()).Where(v => videos.All(n => n.Id != v.Id) && (unavailable.Contains(v.Id) || truncated))) { kept.UnavailableOnLastSync = !truncated; videos.Add(kept); }
			fresh.ConnectedUtc = current.Identity.ConnectedUtc; fresh.LastSyncUtc = now;
			current.Identity = fresh; current.Videos = videos;
			// A truncated sync still records that completeness is known, but marks it incomplete,
			// so CacheComplete and the upload-queue snapshot both report false.
			current.CacheCompletenessRecorded = true; current.LastSyncIncomplete = truncated; current.CurrentUploadQueueComplete = !truncated;
			SaveVault(workspace, current);
			// Truncated and Incomplete carry the same value.
			return new YouTubeSyncResult { Identity = fresh, Videos = videos.ToList(), Truncated = truncated, Incomplete = truncated, UnavailableVideoIds = unavailable, SyncedUtc = now };
		}

		/// <summary>Reads one video of the connected channel; null when YouTube no longer has it.</summary>
		public async Task<RemoteVideo> VerifyYouTubeVideoAsync(string workspace, string id, CancellationToken cancellation) {
			// Eleven characters from the base64url alphabet.
			if (!Regex.IsMatch(id ?? "", @"\A[A-Za-z0-9_-]{11}\z")) throw new ArgumentException("This YouTube video id is invalid.");
			var vault = LoadVault(workspace);
			if (vault == null || vault.Identity == null) throw new InvalidOperationException("Connect YouTube in Accounts first.");
			// allowNotFound is not set, so a 404 throws; a reply with no items gives null below.
			var list = await ApiAsync(workspace, "GET", "videos?part=snippet,status,statistics,contentDetails&id=" + id, null, "read the video", cancellation).ConfigureAwait(false);
			var item = Items(list).FirstOrDefault();
			if (item == null) return null;
			var video = ReadVideo(item, DateTime.UtcNow);
			// A video of another channel is treated as absent, and the cache is not updated here.
			return video.ChannelId == vault.Identity.ChannelId ? video : null;
		}
	}
}
