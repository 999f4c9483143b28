/*
 * Imitates Google's OAuth token and revoke endpoints, the YouTube Data API reads and videos
 * update, and the resumable upload endpoint in memory, then runs AccountConnectionService against
 * that imitation in xUnit tests. FakeGoogle serves as both transports the service is built with;
 * its public fields are knobs a test sets first (scope, expiry, revoked refresh, quota, a failing
 * chunk) and records it reads afterwards (Calls, Revoked, Sessions, Videos). Connecting goes from
 * the consent URL to SignIn, which stores the PKCE challenge and redirect URI and calls the
 * loopback address; the service then posts the code to the token endpoint, where Token checks
 * both. Every request is logged in Calls before anything else, so tests count calls to prove a
 * repeated operation sends nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace SolleRia.Tests
{
    static class Forms
    {
        /// <summary>Reads a query string or a form body, as Google reads them.</summary>
        public static NameValueCollection Parse(string text)
        {
            var values = new NameValueCollection();
            // Null text becomes empty, a leading '?' is dropped so Uri.Query can be passed as is,
            // and the empty pieces from "&&" or a trailing '&' are skipped.
            foreach (var pair in (text ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting into at most two parts keeps any later '=' inside the value.
                var parts = pair.Split(new[] { '=' }, 2);
                // '+' becomes a space before percent-decoding, so an encoded %2B survives:
                // "a=b+c%2B" gives a = "b c+". A key with no '=' gets "", and a repeated key keeps
                // its last value because the indexer replaces rather than appends.
                values[Uri.UnescapeDataString(parts[0].Replace('+', ' '))] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
            }
            return values;
        }
    }

    /// <summary>
    /// Google's OAuth, Data API and resumable upload endpoints as the account transports see them:
    /// one channel with its uploads playlist and videos, answering in Google's shapes.
    /// </summary>
    sealed class FakeGoogle : IAccountTransport, IYouTubeUploadTransport
    {
        /// <summary>
        /// The uploads playlist id is this id with its first two characters replaced by "UU";
        /// channels returns it and playlistItems asserts it.
        /// </summary>
        public const string Channel = "UCabcdefghijklmnopqrstuv";
        /// <summary>
        /// Challenge and RedirectUri stay null until SignIn copies them from the consent URL, so a
        /// code exchange without a prior SignIn gets invalid_grant. Access changes on each refresh,
        /// and from then on only the new value authorizes.
        /// </summary>
        public string Code = "4/0-code", Challenge, RedirectUri, Access = "ya29.first", Refresh = "1//refresh";
        /// <summary>
        /// Sent only in the authorization-code reply; refresh replies always say 3599.
        /// </summary>
        public int ExpiresIn = 3599;
        /// <summary>
        /// Token and revoke requests are answered before the quota check, so QuotaUsed blocks only
        /// Data API calls.
        /// </summary>
        public bool RefreshRevoked, QuotaUsed;
        /// <summary>
        /// Compared as decimal text with the range start in the header, and cleared before
        /// throwing, so the next request at that offset succeeds.
        /// </summary>
        public string FailChunkFrom; // a Content-Range start that fails once, as a dropped connection
        /// <summary>
        /// Removing an entry while its id stays in Uploads gives a video that the playlist lists
        /// but videos no longer returns.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, object>> Videos = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Newest first, because AddVideo inserts at the front.
        /// </summary>
        public readonly List<string> Uploads = new List<string>(); // the uploads playlist
        /// <summary>
        /// Method plus URL without its query, from both transports.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        public readonly List<string> Revoked = new List<string>();
        /// <summary>
        /// Keyed by upload_id; each stream's Length is the offset the fake has confirmed.
        /// </summary>
        public readonly Dictionary<string, MemoryStream> Sessions = new Dictionary<string, MemoryStream>();
        /// <summary>
        /// The JSON posted when each session opened, read again on completion for privacy and
        /// publishAt.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, object>> sessionMetadata = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// DeserializeObject turns JSON objects into Dictionary&lt;string, object&gt;, which the
        /// casts below depend on.
        /// </summary>
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>
        /// publishAt and published are formatted as they are with a literal Z and no conversion, so
        /// callers pass UTC values. extraStatus is merged last and can override privacyStatus or
        /// uploadStatus. Adding an id twice replaces its entry in Videos but puts it in Uploads a
        /// second time.
        /// </summary>
        public void AddVideo(string id, string privacy, DateTime? publishAt, DateTime? published, Dictionary<string, object> extraStatus = null)
        {
            var status = new Dictionary<string, object> { { "privacyStatus", privacy }, { "uploadStatus", "processed" } };
            if (publishAt.HasValue) status["publishAt"] = publishAt.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            if (extraStatus != null) foreach (var pair in extraStatus) status[pair.Key] = pair.Value;
            Videos[id] = new Dictionary<string, object> {
                { "kind", "youtube#video" }, { "id", id },
                { "snippet", new Dictionary<string, object> { { "channelId", Channel }, { "title", "Video " + id }, { "description", "" }, { "publishedAt", (published ?? DateTime.UtcNow.AddDays(-1)).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") }, { "thumbnails", new Dictionary<string, object> { { "default", new Dictionary<string, object> { { "url", "https://i.ytimg.com/vi/" + id + "/default.jpg" } } } } } } },
                { "status", status }, { "statistics", new Dictionary<string, object> { { "viewCount", "12" }, { "likeCount", "3" }, { "commentCount", "1" } } },
                { "contentDetails", new Dictionary<string, object> { { "duration", "PT1M" } } } };
            Uploads.Insert(0, id);
        }

        static AccountHttpReply Reply(int status, object body) { return new AccountHttpReply { StatusCode = status, Body = json.Serialize(body) }; }
        /// <summary>
        /// The reason sits in errors[0], where a caller can tell quotaExceeded from notFound.
        /// </summary>
        static object Error(int code, string reason, string message) { return new { error = new { code = code, message = message, errors = new[] { new { reason = reason, message = message, domain = "youtube.quota" } } } }; }
        /// <summary>
        /// After a refresh, a request carrying the old token gets 401.
        /// </summary>
        bool Authorized(Dictionary<string, string> headers) { string value; return headers.TryGetValue("Authorization", out value) && value == "Bearer " + Access; }

        /// <summary>
        /// Order matters: log, answer token and revoke without authorization, then check the bearer
        /// token, then the quota flag, then route on the path alone, ignoring the host.
        /// </summary>
        public Task<AccountHttpReply> SendAsync(string method, Uri uri, Dictionary<string, string> headers, string body, CancellationToken cancellation)
        {
            Calls.Add(method + " " + uri.GetLeftPart(UriPartial.Path));
            if (uri.AbsoluteUri == "https://oauth2.googleapis.com/token") return Task.FromResult(Token(Forms.Parse(body)));
            // Answers 200 for any token and does not invalidate Refresh; the test only records
            // what was sent.
            if (uri.AbsoluteUri == "https://oauth2.googleapis.com/revoke") { Revoked.Add(Forms.Parse(body)["token"]); return Task.FromResult(Reply(200, new { })); }
            if (!Authorized(headers)) return Task.FromResult(Reply(401, new { error = new { code = 401, message = "Request had invalid authentication credentials.", errors = new[] { new { reason = "authError", message = "Invalid Credentials" } } } }));
            if (QuotaUsed) return Task.FromResult(Reply(403, Error(403, "quotaExceeded", "The request cannot be completed because you have exceeded your quota.")));
            var query = Forms.Parse(uri.Query);
            switch (uri.AbsolutePath)
            {
                case "/youtube/v3/channels":
                    // The Assert throws out of SendAsync itself, so the test fails if channels are
                    // listed any other way.
                    Assert.Equal("true", query["mine"]);
                    return Task.FromResult(Reply(200, new { kind = "youtube#channelListResponse", items = new[] { new Dictionary<string, object> {
                        { "id", Channel }, { "snippet", new { title = "Night Channel", thumbnails = new { @default = new { url = "https://yt3.ggpht.com/a" } } } },
                        { "statistics", new { viewCount = "1200", subscriberCount = "34", hiddenSubscriberCount = false, videoCount = Videos.Count.ToString() } },
                        { "contentDetails", new { relatedPlaylists = new { uploads = "UU" + Channel.Substring(2) } } } } } }));
                case "/youtube/v3/playlistItems":
                    Assert.Equal("UU" + Channel.Substring(2), query["playlistId"]);
                    // Everything comes back in one page with no nextPageToken, whatever paging the
                    // request asks for.
                    return Task.FromResult(Reply(200, new { items = Uploads.Select(id => new { contentDetails = new { videoId = id } }).ToArray(), pageInfo = new { totalResults = Uploads.Count } }));
                case "/youtube/v3/videos":
                    // Ids not in Videos are left out of items: "aaa,bbb" with aaa removed returns
                    // only bbb.
                    if (method == "GET") return Task.FromResult(Reply(200, new { items = query["id"].Split(',').Where(Videos.ContainsKey).Select(id => Videos[id]).ToArray() }));
                    if (method == "PUT")
                    {
                        // Only id and status are read; an unknown id throws KeyNotFoundException
                        // instead of answering 404.
                        var update = (Dictionary<string, object>)json.DeserializeObject(body);
                        var video = Videos[(string)update["id"]];
                        // The sent status, copied, becomes the whole new status, so a field the
                        // caller omits, such as embeddable or license, is gone; only uploadStatus
                        // is carried over from the stored video.
                        var status = new Dictionary<string, object>((Dictionary<string, object>)update["status"]);
                        status["uploadStatus"] = ((Dictionary<string, object>)video["status"])["uploadStatus"];
                        video["status"] = status; // videos.update replaces the whole status part
                        return Task.FromResult(Reply(200, video));
                    }
                    // Any other method on videos falls through to 404.
                    break;
            }
            return Task.FromResult(Reply(404, Error(404, "notFound", "Not found")));
        }

        AccountHttpReply Token(NameValueCollection form)
        {
            if (form["grant_type"] == "authorization_code")
            {
                string challenge;
                // The S256 challenge: SHA-256 of the ASCII verifier in base64url, with '+' and '/'
                // swapped for '-' and '_' and the padding removed. A missing verifier is hashed as
                // empty text instead of throwing.
                using (var sha = SHA256.Create()) challenge = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(form["code_verifier"] ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                // Code, challenge and redirect URI must all match what SignIn recorded.
                if (form["code"] != Code || challenge != Challenge || form["redirect_uri"] != RedirectUri) return Reply(400, new { error = "invalid_grant", error_description = "Bad Request" });
                return Reply(200, new { access_token = Access, expires_in = ExpiresIn, refresh_token = Refresh, scope = Scope, token_type = "Bearer" });
            }
            if (form["grant_type"] == "refresh_token")
            {
                if (RefreshRevoked || form["refresh_token"] != Refresh) return Reply(400, new { error = "invalid_grant", error_description = "Token has been expired or revoked." });
                // Including Calls.Count makes each renewed token different: if the refresh is the
                // fourth logged call, Access becomes "ya29.renewed4".
                Access = "ya29.renewed" + Calls.Count;
                return Reply(200, new { access_token = Access, expires_in = 3599, scope = Scope, token_type = "Bearer" });
            }
            return Reply(400, new { error = "unsupported_grant_type" });
        }
        /// <summary>
        /// Echoed in every token reply; Connected widens it to the publishing scopes before
        /// connecting.
        /// </summary>
        public string Scope = "https://www.googleapis.com/auth/youtube.readonly";

        /// <summary>
        /// The browser's part of the sign-in: reads the consent URL the service opens and follows
        /// Google's redirect back to its loopback address with the code and state, and the scope
        /// unless withScope is false.
        /// </summary>
        public bool SignIn(string url, bool withScope = true)
        {
            var query = Forms.Parse(new Uri(url).Query);
            // Recorded before the redirect is sent, so Token can check the exchange that follows.
            Challenge = query["code_challenge"]; RedirectUri = query["redirect_uri"];
            // Runs on Task.Run and is not awaited, so SignIn returns true at once while the
            // request reaches the service's loopback listener. The state is echoed unchanged.
            Task.Run(async () => { using (var client = new HttpClient()) await client.GetAsync(query["redirect_uri"] + "?state=" + Uri.EscapeDataString(query["state"]) + "&code=" + Uri.EscapeDataString(Code) + (withScope ? "&scope=" + Uri.EscapeDataString(query["scope"]) : "")); });
            return true;
        }

        /// <summary>
        /// A POST without upload_id opens a session; any other request sends a chunk, or asks the
        /// state, of an existing session.
        /// </summary>
        public Task<YouTubeUploadReply> SendAsync(string method, Uri uri, Dictionary<string, string> headers, byte[] body, string contentType, CancellationToken cancellation)
        {
            Calls.Add(method + " " + uri.GetLeftPart(UriPartial.Path));
            if (!Authorized(headers)) return Task.FromResult(new YouTubeUploadReply { StatusCode = 401, Body = "{}" });
            var query = Forms.Parse(uri.Query);
            if (method == "POST" && query["upload_id"] == null)
            {
                Assert.Equal("resumable", query["uploadType"]);
                // Ids count up from "session0", and Sessions is never emptied, so a second session
                // would show as a second entry.
                string id = "session" + Sessions.Count;
                Sessions[id] = new MemoryStream();
                sessionMetadata[id] = (Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(body));
                var reply = new YouTubeUploadReply { StatusCode = 200, Body = "" };
                // The Location header carries the session URL with its upload_id, the handle every
                // later request must use.
                reply.Headers["Location"] = "https://www.googleapis.com/upload/youtube/v3/videos?uploadType=resumable&upload_id=" + id;
                return Task.FromResult(reply);
            }
            // An unknown upload_id throws KeyNotFoundException.
            var session = Sessions[query["upload_id"]];
            var range = Regex.Match(headers["Content-Range"], @"bytes (\*|(\d+)-(\d+))/(\d+)");
            long total = long.Parse(range.Groups[4].Value);
            if (range.Groups[1].Value != "*")
            {
                if (range.Groups[2].Value == FailChunkFrom) { FailChunkFrom = null; throw new HttpRequestException("The connection was reset."); }
                // The range end is never checked; the body's length decides how much is appended.
                Assert.Equal(session.Length, long.Parse(range.Groups[2].Value)); // resumes exactly where Google stopped
                session.Write(body, 0, body.Length);
            }
            if (session.Length < total)
            {
                var partial = new YouTubeUploadReply { StatusCode = 308, Body = "" };
                // 308 with the received range, left out when nothing arrived: after 524288 bytes
                // of a 614400-byte file the header is "bytes=0-524287".
                if (session.Length > 0) partial.Headers["Range"] = "bytes=0-" + (session.Length - 1);
                return Task.FromResult(partial);
            }
            // "session0" is already eight characters, so the first video is "vidsession0".
            string videoId = "vid" + query["upload_id"].PadLeft(8, '0').Substring(0, 8);
            var metadata = sessionMetadata[query["upload_id"]];
            var status = (Dictionary<string, object>)metadata["status"];
            // DateTime.Parse reads the Z text as local time, and ToUniversalTime brings it back to
            // UTC. The new video is then marked "uploaded", not "processed".
            AddVideo(videoId, (string)status["privacyStatus"], status.ContainsKey("publishAt") ? DateTime.Parse((string)status["publishAt"]).ToUniversalTime() : (DateTime?)null, null);
            ((Dictionary<string, object>)Videos[videoId]["status"])["uploadStatus"] = "uploaded";
            return Task.FromResult(new YouTubeUploadReply { StatusCode = 200, Body = json.Serialize(Videos[videoId]) });
        }
    }

    /// <summary>
    /// The YouTube account jobs through AccountConnectionService with Google answered by FakeGoogle:
    /// connecting, syncing, uploading, moving a schedule and disconnecting, and the errors Google
    /// gives on the way.
    /// </summary>
    public class YouTubeTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own folder and its own
        /// FakeGoogle.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "yt-tests-" + Guid.NewGuid().ToString("N"));
        readonly FakeGoogle google = new FakeGoogle();
        readonly GoogleOAuthConfig config = new GoogleOAuthConfig { ClientId = "123-abc.apps.googleusercontent.com", ClientSecret = "GOCSPX-secret" };
        /// <summary>
        /// Only IOException, such as a file still open, is ignored; other exceptions still surface.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        /// <summary>The service with its sign-in answered by FakeGoogle.SignIn; opened collects the consent URLs.</summary>
        AccountConnectionService Service(List<string> opened = null)
        {
            // FakeGoogle serves both transports, and the callback stands in for the browser. With
            // a 256 KiB ChunkSize, a 600 KiB source is sent at offsets 0, 262144 and 524288.
            return new AccountConnectionService(Path.Combine(root, "accounts"), google, (workspace, url) =>
            {
                if (opened != null) opened.Add(url);
                return google.SignIn(url);
            }, google) { ChunkSize = 256 * 1024 };
        }

        async Task<AccountConnectionService> Connected(bool publishing = true)
        {
            if (publishing) google.Scope = "https://www.googleapis.com/auth/youtube.readonly https://www.googleapis.com/auth/youtube.force-ssl https://www.googleapis.com/auth/youtube.upload";
            var service = Service();
            await service.ConnectYouTubeAsync("ws1", config, CancellationToken.None);
            return service;
        }

        string Source(int length, out string hash)
        {
            Directory.CreateDirectory(root);
            var path = Path.Combine(root, "clip.mp4");
            // The fixed seed gives the same bytes on every run.
            var data = new byte[length]; new Random(7).NextBytes(data);
            File.WriteAllBytes(path, data);
            hash = UpdateClient.Sha256(path);
            return path;
        }

        YouTubeUploadRequest Request(string path, string hash, long length, DateTime publishAt)
        {
            // The fixed OperationId "op-1" is what lets a repeated request find the earlier
            // operation's journal.
            return new YouTubeUploadRequest { OperationId = "op-1", WorkspaceId = "ws1", ChannelId = FakeGoogle.Channel, SourcePath = path, SourceHash = hash, SourceLength = length, Title = "Night drive", Description = "A short clip", PublishAtUtc = publishAt };
        }

        [Fact]
        public async Task Connect_ExchangesTheCodeWithPkceAndStoresTheChannel()
        {
            var opened = new List<string>();
            var identity = await Service(opened).ConnectYouTubeAsync("ws1", config, CancellationToken.None);

            // Single() also checks that exactly one consent URL was opened.
            var consent = Forms.Parse(new Uri(opened.Single()).Query);
            Assert.StartsWith("https://accounts.google.com/o/oauth2/v2/auth?", opened[0]);
            Assert.Equal("S256", consent["code_challenge_method"]);
            Assert.Equal("offline", consent["access_type"]);
            Assert.StartsWith("http://127.0.0.1:", consent["redirect_uri"]);
            Assert.Equal(FakeGoogle.Channel, identity.ChannelId);
            Assert.Equal("Night Channel", identity.DisplayName);
            Assert.Equal(34, identity.Subscribers);
            // A fresh service over the same folder finds the stored connection and client.
            var again = Service();
            Assert.Equal(FakeGoogle.Channel, again.GetIdentity("ws1", "YouTube").ChannelId);
            Assert.Equal(config.ClientId, again.GetGoogleConfig("ws1").ClientId);
            Assert.False(again.CanScheduleYouTube("ws1"));
            Assert.Null(again.GetIdentity("ws2", "YouTube"));
            // The card's "Complete connection" (AccountConnections.CompleteYouTubeConnectionAsync) asks for what publishing and analytics need.
            google.Scope = null; // a token reply without scope grants what was asked
            await Service(opened).EnableYouTubeAnalyticsAsync("ws1", CancellationToken.None, true);
            // The second consent URL must ask for these four scopes in this order.
            Assert.Equal(new[] { AccountConnectionService.ReadScope, AccountConnectionService.ManageScope, AccountConnectionService.UploadScope, AccountConnectionService.AnalyticsScope }, Forms.Parse(new Uri(opened[1]).Query)["scope"].Split(' '));
            Assert.True(again.CanScheduleYouTube("ws1"));
            // No file under root may hold the refresh token's text.
            Assert.DoesNotContain(Directory.GetFiles(root, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("1//refresh"));
        }

        [Fact]
        public async Task Sync_ReadsTheUploadsPlaylistIntoTheCacheAndSchedule()
        {
            // Whole hours survive the second-precision text format, so the round trip compares
            // equal.
            var later = DateTime.UtcNow.AddDays(2).Date.AddHours(15);
            google.AddVideo("aaaaaaaaaaa", "public", null, DateTime.UtcNow.AddDays(-3));
            google.AddVideo("bbbbbbbbbbb", "private", later, null);
            var service = await Connected(false);
            await service.SyncYouTubeAsync("ws1", CancellationToken.None);
            google.Videos.Remove("aaaaaaaaaaa"); // deleted on YouTube but still listed in the playlist

            // The first sync cached both videos; this one finds aaa listed but not returned by
            // videos.
            var result = await service.SyncYouTubeAsync("ws1", CancellationToken.None);

            Assert.False(result.Incomplete);
            Assert.Equal(new[] { "aaaaaaaaaaa" }, result.UnavailableVideoIds);
            Assert.True(result.Videos.Single(v => v.Id == "aaaaaaaaaaa").UnavailableOnLastSync);
            Assert.True(service.IsYouTubeCacheComplete("ws1"));
            var schedule = service.GetCachedYouTubeSchedule("ws1", "Eastern Standard Time");
            Assert.Equal("bbbbbbbbbbb", schedule.Single().RemoteId);
            Assert.Equal(later, schedule[0].PublishAtUtc);
            Assert.Equal(FakeGoogle.Channel, schedule[0].AccountId);
            Assert.Empty(AccountConnectionService.ProjectYouTubePublishedHistory("ws1", FakeGoogle.Channel, "Eastern Standard Time", result.Videos, DateTime.UtcNow));
        }

        [Fact]
        public async Task Upload_ResumesItsJournalAfterAnInterruptionAndConfirmsPublishAt()
        {
            var service = await Connected();
            // 614400 bytes in three chunks of 262144, 262144 and 90112; FailChunkFrom makes the
            // second throw once.
            string hash; var path = Source(600 * 1024, out hash);
            var publishAt = DateTime.UtcNow.AddDays(3).Date.AddHours(18);
            var request = Request(path, hash, 600 * 1024, publishAt);
            google.FailChunkFrom = (256 * 1024).ToString();

            await Assert.ThrowsAsync<InvalidOperationException>(() => service.UploadYouTubeVideoAsync(request, CancellationToken.None));
            var pending = service.GetPendingUpload("ws1", FakeGoogle.Channel, hash);
            Assert.Equal("ReadyToResume", pending.Status);
            // Only the first chunk was confirmed before the dropped connection.
            Assert.Equal(256 * 1024, pending.BytesConfirmed);
            Assert.Equal("ReadyToResume", (await service.VerifyYouTubeUploadAsync(request, CancellationToken.None)).Status);

            var progress = new List<YouTubeUploadProgress>();
            // A new service over the same folder must continue the saved session.
            var result = await Service().UploadYouTubeVideoAsync(request, CancellationToken.None, new Progress(progress));

            Assert.Single(google.Sessions); // the saved session was resumed, not started again
            Assert.Equal(File.ReadAllBytes(path), google.Sessions.Values.Single().ToArray());
            Assert.Equal("Scheduled", result.Status);
            Assert.True(result.Verified && result.UploadComplete);
            Assert.Equal(publishAt, result.ObservedUtc);
            Assert.Equal("private", ((Dictionary<string, object>)google.Videos[result.RemoteId]["status"])["privacyStatus"]);
            // Reported after the second chunk, once 524288 bytes were confirmed.
            Assert.Contains(progress, p => p.Stage == "Uploading" && p.BytesConfirmed == 512 * 1024);
            // A finished operation answers from its journal and sends nothing again.
            int calls = google.Calls.Count;
            Assert.Equal(result.RemoteId, (await service.UploadYouTubeVideoAsync(request, CancellationToken.None)).RemoteId);
            Assert.Equal(calls, google.Calls.Count);
        }

        sealed class Progress : IProgress<YouTubeUploadProgress>
        {
            readonly List<YouTubeUploadProgress> seen;
            public Progress(List<YouTubeUploadProgress> seen) { this.seen = seen; }
            public void Report(YouTubeUploadProgress value) { seen.Add(value); }
        }

        [Fact]
        public async Task ScheduleChange_MovesPublishAtKeepingTheOtherStatusFields()
        {
            var before = DateTime.UtcNow.AddDays(2).Date.AddHours(15);
            var after = before.AddDays(1);
            // These fields survive the fake's PUT only if the service sends them back.
            google.AddVideo("ccccccccccc", "private", before, null, new Dictionary<string, object> { { "selfDeclaredMadeForKids", false }, { "embeddable", false }, { "license", "creativeCommon" } });
            var service = await Connected();
            var change = new YouTubeScheduleChange { OperationId = "move-1", WorkspaceId = "ws1", ChannelId = FakeGoogle.Channel, VideoId = "ccccccccccc", ExpectedPublishAtUtc = before, NewPublishAtUtc = after };

            var result = await service.ApplyYouTubeScheduleChangeAsync(change, CancellationToken.None);

            Assert.True(result.Verified && result.PreservedStatusVerified && result.WriteAttempted);
            var status = (Dictionary<string, object>)google.Videos["ccccccccccc"]["status"];
            Assert.Equal(after.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), status["publishAt"]);
            Assert.Equal(false, status["embeddable"]);
            Assert.Equal("creativeCommon", status["license"]);
            // The same operation again is read back, not sent again.
            await service.ApplyYouTubeScheduleChangeAsync(change, CancellationToken.None);
            // Only one PUT was sent across both calls.
            Assert.Single(google.Calls, c => c.StartsWith("PUT https://www.googleapis.com/youtube/v3/videos"));
            // A video moved elsewhere on YouTube in the meantime is not touched.
            var stale = new YouTubeScheduleChange { OperationId = "move-2", WorkspaceId = "ws1", ChannelId = FakeGoogle.Channel, VideoId = "ccccccccccc", ExpectedPublishAtUtc = before, NewPublishAtUtc = after.AddDays(1) };
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.ApplyYouTubeScheduleChangeAsync(stale, CancellationToken.None));
        }

        [Fact]
        public async Task Disconnect_RevokesTheGrantAndForgetsTheChannel()
        {
            google.AddVideo("aaaaaaaaaaa", "public", null, DateTime.UtcNow.AddDays(-3));
            var service = await Connected(false);
            await service.SyncYouTubeAsync("ws1", CancellationToken.None);

            service.Disconnect("ws1", "YouTube");

            Assert.Equal(new[] { "1//refresh" }, google.Revoked);
            Assert.Null(service.GetIdentity("ws1", "YouTube"));
            Assert.Empty(service.GetCachedYouTubeVideos("ws1"));
            Assert.False(service.GetCachedYouTubeSnapshot("ws1").Complete);
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.SyncYouTubeAsync("ws1", CancellationToken.None));
        }

        [Fact]
        public async Task ExpiredToken_IsRenewedAndARevokedGrantAsksToReconnect()
        {
            // Thirty seconds falls inside the renewal margin, so the first sync refreshes.
            google.ExpiresIn = 30; // already inside the renewal margin
            var service = await Connected(false);
            await service.SyncYouTubeAsync("ws1", CancellationToken.None);
            // Skip(1) passes over the code exchange, so a further token POST is the refresh.
            Assert.Contains("POST https://oauth2.googleapis.com/token", google.Calls.Skip(1));
            Assert.StartsWith("ya29.renewed", google.Access);

            // The service's token now gets 401, and its refresh gets invalid_grant.
            google.Access = "ya29.expired-on-google"; google.RefreshRevoked = true;
            await Assert.ThrowsAsync<YouTubeAuthorizationException>(() => service.SyncYouTubeAsync("ws1", CancellationToken.None));

            Assert.True(service.IsReconnectRequired("ws1"));
            Assert.Equal("ReconnectRequired", service.GetIdentity("ws1", "YouTube").Status);
            Assert.False(service.CanScheduleYouTube("ws1"));
        }

        [Fact]
        public async Task Quota_StopsTheSyncAndKeepsTheCache()
        {
            google.AddVideo("aaaaaaaaaaa", "public", null, DateTime.UtcNow.AddDays(-3));
            var service = await Connected(false);
            await service.SyncYouTubeAsync("ws1", CancellationToken.None);
            google.QuotaUsed = true;

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.SyncYouTubeAsync("ws1", CancellationToken.None));

            Assert.Contains("quota", error.Message);
            Assert.False(service.IsReconnectRequired("ws1"));
            Assert.Equal("aaaaaaaaaaa", service.GetCachedYouTubeVideos("ws1").Single().Id);
        }

        [Fact]
        public async Task ChangedSourceFile_IsRefusedBeforeAnySession()
        {
            var service = await Connected();
            string hash; var path = Source(300 * 1024, out hash);
            // Flipping one byte keeps the length but changes the hash.
            var bytes = File.ReadAllBytes(path); bytes[1000] ^= 0xFF; File.WriteAllBytes(path, bytes);

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.UploadYouTubeVideoAsync(Request(path, hash, 300 * 1024, DateTime.UtcNow.AddDays(1)), CancellationToken.None));

            Assert.Contains("source file changed", error.Message);
            Assert.Empty(google.Sessions);
            Assert.Null(service.GetPendingUpload("ws1", FakeGoogle.Channel, hash));
        }
    }
}
