/*
 * Exercises the TikTok client code against in-memory fakes instead of the network: a fake API
 * answers each request path from a queue of canned replies and records every request, and a fake
 * upload endpoint keeps the bytes it is sent. Each test builds its fixtures on a fresh temp folder
 * that Dispose removes, then drives the QR sign-in, the loopback callback, due-job runs, the
 * publishing service or the native replacement provider. Assertions check what the client did and
 * also what it sent, so a refusal can be shown to happen before TikTok, the upload or the worker
 * is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using SolleRia;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// Answers as TikTok's connection service and open API do, keyed by request path; records every
    /// request it was sent.
    /// </summary>
    sealed class TikTokApi : IAccountTransport
    {
        /// <summary>
        /// Holds the method, URI, headers and body of each call, in order. Tests read Item2 for the
        /// path, Item3 for headers and Item4 for the JSON body.
        /// </summary>
        public readonly List<Tuple<string, Uri, Dictionary<string, string>, string>> Sent = new List<Tuple<string, Uri, Dictionary<string, string>, string>>();
        /// <summary>
        /// Replies are queued per absolute path, not per full URI, so query strings do not affect
        /// which reply a request gets.
        /// </summary>
        readonly Dictionary<string, Queue<AccountHttpReply>> replies = new Dictionary<string, Queue<AccountHttpReply>>();
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>
        /// Serializes the body to JSON and queues it behind any earlier reply for the same path. It
        /// returns the fake itself so setup calls can be chained.
        /// </summary>
        public TikTokApi Reply(string path, int status, object body)
        {
            if (!replies.ContainsKey(path)) replies[path] = new Queue<AccountHttpReply>();
            replies[path].Enqueue(new AccountHttpReply { StatusCode = status, Body = json.Serialize(body) });
            return this;
        }
        /// <summary>
        /// Lists the paths of all recorded requests in the order they were sent, with repeats, so
        /// tests can assert the exact call sequence.
        /// </summary>
        public List<string> Paths { get { return Sent.Select(s => s.Item2.AbsolutePath).ToList(); } }
        /// <summary>
        /// Parses the body of the most recent request to the path. Last throws if that path was
        /// never requested, so a missing call fails the test here.
        /// </summary>
        public Dictionary<string, object> BodyOf(string path)
        {
            return json.Deserialize<Dictionary<string, object>>(Sent.Last(s => s.Item2.AbsolutePath == path).Item4);
        }
        /// <summary>
        /// Records the request before looking up a reply, so even calls that get the 404 fallback
        /// show up in Sent and Paths.
        /// </summary>
        public Task<AccountHttpReply> SendAsync(string method, Uri uri, Dictionary<string, string> headers, string body, CancellationToken cancellation)
        {
            Sent.Add(Tuple.Create(method, uri, headers, body));
            Queue<AccountHttpReply> queue;
            // An unregistered path gets 404 with an empty JSON object. For example, the 410 test
            // registers no cancel reply, so a cancel there would be answered 404.
            if (!replies.TryGetValue(uri.AbsolutePath, out queue) || queue.Count == 0)
                return Task.FromResult(new AccountHttpReply { StatusCode = 404, Body = "{}" });
            // The last reply of a path keeps answering.
            return Task.FromResult(queue.Count > 1 ? queue.Dequeue() : queue.Peek());
        }
    }

    /// <summary>
    /// TikTok's file upload endpoint: keeps the bytes of each chunk and answers 206, or 201 for the
    /// chunk that completes the file.
    /// </summary>
    sealed class TikTokUploadEndpoint : ITikTokBinaryTransport
    {
        /// <summary>
        /// The chunk's offset sets the write position, so this stream ends up as the reassembled
        /// file however the chunks arrive, and its Length shows whether any bytes arrived.
        /// </summary>
        public readonly MemoryStream Received = new MemoryStream();
        /// <summary>
        /// When set, this code answers every chunk. Left null, the code comes from the offset
        /// arithmetic below.
        /// </summary>
        public int? Status;
        public Task<AccountHttpReply> UploadChunkAsync(Uri uri, byte[] bytes, long offset, long total, string mime, CancellationToken ct)
        {
            // Writing past the current end makes MemoryStream fill the gap with zeros, so a
            // skipped chunk would show up as zeros when compared with the source file.
            Received.Position = offset; Received.Write(bytes, 0, bytes.Length);
            // The code is 201 only when offset plus length reaches total. For example, one
            // 3000-byte chunk at offset 0 with total 3000 gets 201, while a first 1000-byte chunk
            // of that file would get 206.
            return Task.FromResult(new AccountHttpReply { StatusCode = Status ?? (offset + bytes.Length == total ? 201 : 206), Body = "" });
        }
    }

    /// <summary>
    /// Each test gets its own folder under the temp path. The constructor creates it and Dispose
    /// deletes it, and the jobs, vault, policy and native stores are all placed in it.
    /// </summary>
    public sealed class TikTokTests : IDisposable
    {
        const string Workspace = "creator-one";
        const string OpenId = "open_7f3a9";
        /// <summary>
        /// A fixed UTC instant lets offsets such as Target.AddSeconds(20) and Target.AddMinutes(2)
        /// land in the same place relative to the target on every run.
        /// </summary>
        static readonly DateTime Target = new DateTime(2031, 5, 14, 18, 30, 0, DateTimeKind.Utc);
        readonly string root = Path.Combine(Path.GetTempPath(), "tiktok-tests-" + Guid.NewGuid().ToString("N"));

        public TikTokTests() { Directory.CreateDirectory(root); }
        /// <summary>
        /// An IOException during cleanup is swallowed, so a file still held open does not turn a
        /// passing test into a failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        /// <summary>
        /// Wraps data in the envelope the fake open API replies use, with error code "ok". The
        /// refusal test shows that a 2xx reply lacking this "ok" is treated as unconfirmed.
        /// </summary>
        static object Ok(object data) { return new { data, error = new { code = "ok", message = "" } }; }
        /// <summary>
        /// A fixed handoff id, so the cancel assertion can compare the id the client echoes back
        /// with the one the start reply gave.
        /// </summary>
        static readonly string Handoff = new string('h', 43);

        /// <summary>
        /// Sets up start, cancel and user-info replies, then queues the given status replies in
        /// order. Because the last queued reply repeats, the final status keeps answering however
        /// often the client polls.
        /// </summary>
        static TikTokApi QrService(params object[] statuses)
        {
            var api = new TikTokApi()
                .Reply("/v1/tiktok/qr/start", 200, new { handoffId = Handoff, purpose = "publish", expiresInSeconds = 300,
                    scanUrl = "aweme://authorize?client_key=awk12345&client_ticket=" + new string('t', 43) })
                .Reply("/v1/tiktok/qr/cancel", 200, new { cancelled = true })
                .Reply("/v2/user/info/", 200, Ok(new { user = new { open_id = OpenId, display_name = "Creator One", avatar_url = "https://p16.tiktokcdn.com/a.jpg" } }));
            // For example, with new, scanned and confirmed queued, the first two polls each
            // dequeue one status and every later poll sees confirmed.
            foreach (var status in statuses) api.Reply("/v1/tiktok/qr/status", 200, status);
            return api;
        }
        /// <summary>
        /// A confirmed status carrying a grant with the given scopes and fixed tokens. The access
        /// token is the one the user-info request must present as a Bearer header.
        /// </summary>
        static object Confirmed(params string[] scopes)
        {
            return new { status = "confirmed", purpose = "publish", grant = new { openId = OpenId, scopes, accessToken = "act.access-7f3a9", refreshToken = "rft.refresh-7f3a9", expiresIn = 86400, refreshExpiresIn = 31536000 } };
        }
        TikTokConnectionClient Client(TikTokApi api)
        {
            // Passes the test's root folder, which is why the vault-file check looks for files in
            // root.
            return new TikTokConnectionClient(new TikTokConnectionConfig { BrokerOrigin = "https://connections.example" }, root, api, url => false);
        }
        /// <summary>
        /// A delay function that returns at once, so the client's polling loop runs through the
        /// queued statuses without real waiting.
        /// </summary>
        static Task NoWait(TimeSpan delay, CancellationToken token) { return Task.CompletedTask; }

        [Fact]
        public async Task QrConnectionVerifiesTheAccountAndStopsAtTheLicenceBinding()
        {
            // The statuses arrive as new, then scanned, then a confirmed grant that includes
            // video.publish.
            var api = QrService(new { status = "new" }, new { status = "scanned" }, Confirmed("user.info.basic", "video.list", "video.publish"));
            var client = Client(api);
            var shown = new List<string>(); var states = new List<string>();

            // The call must throw even though TikTok confirmed the grant. The assertions after it
            // show how far the flow got before that.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                client.ConnectQrCoreAsync(Workspace, true, shown.Add, states.Add, CancellationToken.None, NoWait));

            // The code was shown, the scan reported once, and the granted token proved the account.
            Assert.Equal(new[] { "aweme://authorize?client_key=awk12345&client_ticket=" + new string('t', 43) }, shown);
            Assert.Equal(new[] { "new", "scanned" }, states);
            // Single also proves the account was looked up exactly once.
            var identity = api.Sent.Single(s => s.Item2.AbsolutePath == "/v2/user/info/");
            Assert.Equal("Bearer act.access-7f3a9", identity.Item3["Authorization"]);
            // Passing true as the second argument is what yields the "publish" purpose in the
            // start request.
            Assert.Equal("publish", api.BodyOf("/v1/tiktok/qr/start")["purpose"]);
            // The licence refused the binding: nothing was saved and the handoff was cancelled.
            Assert.Null(client.GetIdentity(Workspace));
            // No .vault file in root means no credential was written after the refusal.
            Assert.Empty(Directory.GetFiles(root, "*.vault"));
            Assert.Equal(Handoff, api.BodyOf("/v1/tiktok/qr/cancel")["handoffId"]);
        }

        [Fact]
        public async Task QrConnectionRefusesExpiredDeclinedAndNarrowGrants()
        {
            // An "expired" status is the only one queued, so the first poll ends the flow with
            // this message.
            var expired = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                Client(QrService(new { status = "expired" })).ConnectQrCoreAsync(Workspace, true, s => { }, null, CancellationToken.None, NoWait));
            Assert.Equal("This TikTok QR code has expired. Get a new code.", expired.Message);

            var declined = QrService(new { status = "denied" });
            var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                Client(declined).ConnectQrCoreAsync(Workspace, true, s => { }, null, CancellationToken.None, NoWait));
            Assert.Equal("TikTok sign-in was declined.", refusal.Message);
            // A declined sign-in still cancels its handoff with the service.
            Assert.Contains("/v1/tiktok/qr/cancel", declined.Paths);

            // Posting was asked for, but the grant lacks video.publish: no token is used.
            var narrow = QrService(Confirmed("user.info.basic", "video.list"));
            var scope = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                Client(narrow).ConnectQrCoreAsync(Workspace, true, s => { }, null, CancellationToken.None, NoWait));
            Assert.Equal("TikTok did not grant the requested account access.", scope.Message);
            // The token in a narrow grant is never used: no user-info request was sent.
            Assert.DoesNotContain("/v2/user/info/", narrow.Paths);

            // This start reply has purpose "read" and is paired with false at the call below. The
            // status path answers 410 on every poll.
            var gone = new TikTokApi().Reply("/v1/tiktok/qr/start", 200, new { handoffId = Handoff, purpose = "read", expiresInSeconds = 300,
                    scanUrl = "aweme://authorize?client_key=awk12345&client_ticket=" + new string('t', 43) })
                .Reply("/v1/tiktok/qr/status", 410, new { });
            // A 410 from the status endpoint is reported with the same expired-code message as an
            // explicit "expired" status.
            var lapsed = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                Client(gone).ConnectQrCoreAsync(Workspace, false, s => { }, null, CancellationToken.None, NoWait));
            Assert.Equal("This TikTok QR code has expired. Get a new code.", lapsed.Message);
        }

        /// <summary>
        /// Writes size bytes of a repeating pattern to clip.mp4 in root and records its length,
        /// hash and write time. Every call overwrites the same path.
        /// </summary>
        Video Source(int size)
        {
            string path = Path.Combine(root, "clip.mp4");
            var bytes = Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(path, bytes);
            return new Video { Id = "clip", WorkspaceId = Workspace, Path = path, Length = size, Hash = UpdateClient.Sha256(path), ModifiedUtc = File.GetLastWriteTimeUtc(path) };
        }
        /// <summary>
        /// Builds a post for the source with every review and consent flag set to true, the fixed
        /// Target, and a 42-second duration, which is under the 600-second maximum the creator info
        /// reports.
        /// </summary>
        TikTokPostRequest Request(Video source)
        {
            return new TikTokPostRequest
            {
                OperationId = "op-18-30", WorkspaceId = Workspace, OpenId = OpenId, Source = source, Caption = "Evening set",
                PrivacyLevel = "PUBLIC_TO_EVERYONE", ExplicitPostingConsent = true, CommercialContentReviewed = true, MusicUsageConfirmed = true,
                DuplicateReviewConfirmed = true, CapacityReviewConfirmed = true, ApplicationSchedulingAcknowledged = true,
                TargetUtc = Target, DurationSeconds = 42
            };
        }
        /// <summary>
        /// The access token expires two hours after now. The second time passed is five seconds
        /// before now.
        /// </summary>
        static TikTokPublishingGrant Grant(DateTime now) { return new TikTokPublishingGrant(Workspace, OpenId, "act.access-7f3a9", now.AddHours(2), now.AddSeconds(-5)); }
        /// <summary>
        /// Replies for the full publish path: creator info, then init with a publish id and upload
        /// URL, then a status reporting completion, one remote post id and 3000 uploaded bytes, the
        /// size these tests use.
        /// </summary>
        static TikTokApi PublishingApi()
        {
            return new TikTokApi()
                .Reply("/v2/post/publish/creator_info/query/", 200, Ok(new { creator_username = "creator.one", creator_nickname = "Creator One",
                    privacy_level_options = new[] { "PUBLIC_TO_EVERYONE", "SELF_ONLY" }, comment_disabled = false, duet_disabled = false,
                    stitch_disabled = false, max_video_post_duration_sec = 600 }))
                .Reply("/v2/post/publish/video/init/", 200, Ok(new { publish_id = "v_pub_file~v2.7301", upload_url = "https://open-upload.tiktokapis.com/video/?upload_id=7301&upload_token=upl-7301" }))
                .Reply("/v2/post/publish/status/fetch/", 200, Ok(new { status = "PUBLISH_COMPLETE", publicaly_available_post_id = new[] { 7300000000000000001L }, uploaded_bytes = 3000 }));
        }

        [Fact]
        public async Task SignInCallbackSkipsAConnectionThatResetsBeforeItsRequest()
        {
            using (var loop = new TikTokLoopback())
            {
                // The port comes from the loopback's redirect URI, so the raw sockets below reach
                // the same listener.
                int port = new Uri(loop.RedirectUri).Port;
                // The receive is started before any connection exists, and the task is awaited
                // only after the real request is written.
                var code = loop.ReceiveCodeAsync("state-1", CancellationToken.None);
                using (var reset = new System.Net.Sockets.TcpClient())
                {
                    await reset.ConnectAsync(System.Net.IPAddress.Loopback, port);
                    // A zero-second linger makes the socket close with a reset. Because the using
                    // block ends without writing anything, the listener sees a connection reset
                    // before any request.
                    reset.LingerState = new System.Net.Sockets.LingerOption(true, 0);
                }
                using (var browser = new System.Net.Sockets.TcpClient())
                {
                    await browser.ConnectAsync(System.Net.IPAddress.Loopback, port);
                    var request = System.Text.Encoding.ASCII.GetBytes("GET /tiktok/callback/?state=state-1&code=abc HTTP/1.1\r\nHost: localhost\r\n\r\n");
                    await browser.GetStream().WriteAsync(request, 0, request.Length);
                    // The awaited code is "abc" because the listener skipped the reset connection
                    // and served the second one, whose state matches "state-1".
                    Assert.Equal("abc", await code);
                }
            }
        }

        [Fact]
        public async Task DueJobStopsAtTheLicenceReservationBeforeTikTokIsAsked()
        {
            // Jobs are stored in a folder under root, so they are discarded together with the test
            // folder.
            var jobs = new TikTokLocalJobRepository(Path.Combine(root, "jobs"));
            var queued = jobs.Queue(Request(Source(3000)), Target.AddHours(-2), "UTC");
            Assert.Equal("AppScheduled", queued.Status);

            // Twenty seconds after the target, so the job is due when RunDueAsync runs.
            DateTime now = Target.AddSeconds(20);
            var api = PublishingApi(); var upload = new TikTokUploadEndpoint();
            var service = new TikTokPublishingService(Workspace, OpenId, api, upload, () => now);
            // The grant factory returns a fresh grant built from the same now.
            var result = await jobs.RunDueAsync(Workspace, now, t => Task.FromResult(Grant(now)), service, CancellationToken.None);

            // The creator's current settings were read; the licence refused the reservation, so no
            // initialization or byte went to TikTok.
            var job = result.Single();
            Assert.Equal("NeedsAttention", job.Status);
            Assert.Null(job.PublishId);
            Assert.Equal("TikTok preflight did not complete. No export was sent; review the current creator settings.", job.Message);
            // The creator-info query is the only request sent. Neither init nor status was called.
            Assert.Equal(new[] { "/v2/post/publish/creator_info/query/" }, api.Paths);
            // A zero-length stream means the upload endpoint got no chunk at all.
            Assert.Equal(0, upload.Received.Length);
            // Nothing left the app, so the job is still the user's to cancel.
            Assert.Null(job.Phase);
            // The job can be discarded because Phase is null, and its status then reads back as
            // Cancelled through Find.
            jobs.DiscardUnsent(Workspace, job.Id);
            Assert.Equal("Cancelled", jobs.Find(Workspace, job.Id).Status);
        }

        [Fact]
        public async Task DueJobRunThatTimesOutIsReportedFailed()
        {
            // A request that times out inside the creator's run is not the dispatcher's own
            // cancel, so the run is reported failed rather than as a finished check.
            var results = await new AppJobDispatcher().RunAsync(new[] { Workspace }, (w, ct) => Task.FromException<string>(new TaskCanceledException("The request timed out.")), CancellationToken.None);
            // The dispatcher's token was never cancelled, so the TaskCanceledException from the
            // run is counted as a failure.
            Assert.True(results.Single().Failed);
        }

        [Fact]
        public async Task PublishingServicePublishesAVideoAndConfirmsIt()
        {
            var source = Source(3000); var request = Request(source);
            DateTime now = Target.AddSeconds(20);
            var api = PublishingApi(); var upload = new TikTokUploadEndpoint();
            var service = new TikTokPublishingService(Workspace, OpenId, api, upload, () => now);
            var grant = Grant(now);

            // The steps run in order: creator query, init with that creator info, upload of the
            // session's chunks, then a status read for the session's publish id.
            var creator = await service.QueryCreatorAsync(grant, CancellationToken.None);
            var session = await service.InitializeDueAsync(grant, request, creator, CancellationToken.None);
            var confirmed = new List<long>();
            await service.UploadDueAsync(request, session, offset => { }, confirmed.Add, CancellationToken.None);
            var status = await service.ReadStatusAsync(grant, session.PublishId, CancellationToken.None);

            Assert.Equal("creator.one", creator.Username);
            var init = api.BodyOf("/v2/post/publish/video/init/");
            var post = (Dictionary<string, object>)init["post_info"]; var file = (Dictionary<string, object>)init["source_info"];
            Assert.Equal("Evening set", post["title"]);
            Assert.Equal("PUBLIC_TO_EVERYONE", post["privacy_level"]);
            Assert.Equal("FILE_UPLOAD", file["source"]);
            // The whole 3000-byte file fits in one chunk, so total_chunk_count is 1.
            Assert.Equal(3000, file["video_size"]);
            Assert.Equal(1, file["total_chunk_count"]);
            // Sent[0] is the creator query, so index 1 is the init call, and it must carry the
            // grant's Bearer token.
            Assert.Equal("Bearer act.access-7f3a9", api.Sent[1].Item3["Authorization"]);
            // The reassembled stream must match the source file byte for byte.
            Assert.Equal(File.ReadAllBytes(source.Path), upload.Received.ToArray());
            // The value reported is the offset reached after the confirmed final chunk: 0 plus
            // 3000.
            Assert.Equal(new[] { 3000L }, confirmed);
            Assert.True(status.Verified);
            Assert.Equal(new[] { "7300000000000000001" }, status.RemoteIds);
            // The status fetch asks about the publish id that init returned.
            Assert.Equal("v_pub_file~v2.7301", api.BodyOf("/v2/post/publish/status/fetch/")["publish_id"]);
        }

        [Fact]
        public async Task PublishingServiceTellsRefusalsFromUnconfirmedAnswers()
        {
            var source = Source(3000); var request = Request(source);
            DateTime now = Target.AddSeconds(20);
            var grant = Grant(now);
            // Creator info is built by hand here, so these cases call only the method under test
            // and no creator query reply is needed.
            var creator = new TikTokCreatorInfo { WorkspaceId = Workspace, OpenId = OpenId, PrivacyOptions = new List<string> { "PUBLIC_TO_EVERYONE" }, MaxDurationSeconds = 600, ObservedUtc = now };

            // A 4xx with TikTok's code is a refusal: nothing was created.
            var refusing = new TikTokApi().Reply("/v2/post/publish/video/init/", 400, new { error = new { code = "privacy_level_option_mismatch", message = "" } });
            // ProviderRejected and the provider's own code tell this case apart from the
            // unconfirmed one below.
            var refused = await Assert.ThrowsAsync<TikTokPostingException>(() =>
                new TikTokPublishingService(Workspace, OpenId, refusing, new TikTokUploadEndpoint(), () => now).InitializeDueAsync(grant, request, creator, CancellationToken.None));
            Assert.True(refused.ProviderRejected);
            Assert.Equal("privacy_level_option_mismatch", refused.Code);

            // A 2xx without TikTok's "ok" leaves the outcome open.
            var vague = new TikTokApi().Reply("/v2/post/publish/video/init/", 200, new { data = new { publish_id = "v_pub_1" } });
            // The reply is 200 with data, but without the error envelope carrying "ok", so the
            // outcome is reported as unconfirmed_response and not as rejected.
            var open = await Assert.ThrowsAsync<TikTokPostingException>(() =>
                new TikTokPublishingService(Workspace, OpenId, vague, new TikTokUploadEndpoint(), () => now).InitializeDueAsync(grant, request, creator, CancellationToken.None));
            Assert.False(open.ProviderRejected);
            Assert.Equal("unconfirmed_response", open.Code);

            // A final chunk not answered 201 is unconfirmed; its offset is not recorded.
            var session = new TikTokUploadSession { PublishId = "v_pub_1", UploadUri = "https://open-upload.tiktokapis.com/video/?upload_id=1&upload_token=t", ChunkSize = 3000, ChunkCount = 1 };
            var confirmed = new List<long>();
            // The session declares one 3000-byte chunk, and the forced 206 means the final chunk
            // is never confirmed with 201.
            await Assert.ThrowsAsync<TikTokPostingException>(() =>
                new TikTokPublishingService(Workspace, OpenId, new TikTokApi(), new TikTokUploadEndpoint { Status = 206 }, () => now).UploadDueAsync(request, session, o => { }, confirmed.Add, CancellationToken.None));
            Assert.Empty(confirmed);

            // Outside the minute after the target nothing is sent.
            var late = new TikTokApi();
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                new TikTokPublishingService(Workspace, OpenId, late, new TikTokUploadEndpoint(), () => Target.AddMinutes(2)).InitializeDueAsync(Grant(Target.AddMinutes(2)), request, new TikTokCreatorInfo { WorkspaceId = Workspace, OpenId = OpenId, PrivacyOptions = new List<string> { "PUBLIC_TO_EVERYONE" }, MaxDurationSeconds = 600, ObservedUtc = Target.AddMinutes(2) }, CancellationToken.None));
            // The timing check fails before any request, so the fake API recorded nothing.
            Assert.Empty(late.Sent);
        }

        const string Username = "creator.one";
        const string OldId = "7290000000000000011";
        /// <summary>
        /// Formats a UTC time the way the worker reply expects, for example 14:37:12 becomes
        /// "…T14:37:12Z".
        /// </summary>
        static string Iso(DateTime t) { return t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"); }
        /// <summary>
        /// Truncates to the whole hour. For example, 14:37:12 becomes 14:00, which puts the old
        /// target at 16:00 and the new one at 19:00.
        /// </summary>
        static DateTime Hour(DateTime t) { return new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0, DateTimeKind.Utc); }

        /// <summary>
        /// The request the replacement review builds from a creator's approved policy.
        /// </summary>
        static NativeScheduleReplacementRequest Replacement(Video source, TikTokNativeReplacementPolicy policy, DateTime now)
        {
            // The known-original fields, disclosure and settings are serialized to JSON strings,
            // and the settings take allowComment and allowReuse from the policy.
            var json = new JavaScriptSerializer();
            var known = new Dictionary<string, object> { { "caption", "Evening set" }, { "privacyLevel", "Everyone" }, { "aiGenerated", false },
                { "sourceHash", source.Hash }, { "oldRemoteId", OldId }, { "proofKind", "app-verified-source" } };
            // A fresh OperationId for each request keeps the blocked reasons of the two preflights
            // in one test separate.
            return new NativeScheduleReplacementRequest
            {
                OperationId = Guid.NewGuid().ToString("N"), WorkspaceId = Workspace, Platform = "TikTok", AccountId = Username, OldRemoteId = OldId,
                OldTargetUtc = Hour(now).AddHours(2), NewTargetUtc = Hour(now).AddHours(5),
                SourcePath = source.Path, SourceSha256 = source.Hash, Title = "Evening set", Caption = "Evening set",
                DisclosureJson = json.Serialize(new { aiGenerated = false }), KnownOriginalJson = json.Serialize(known),
                ReplacementSettingsJson = json.Serialize(new { privacyLevel = "Everyone", allowComment = policy.AllowComment, allowReuse = policy.AllowReuse, aiGenerated = false, commercialDisclosure = false }),
                ReplacementSettingsReviewed = true, ReplacementSettingsPolicyRevision = policy.Revision
            };
        }
        /// <summary>
        /// The native store sits under root. The binding function ties the request's old remote id
        /// to the source hash and path, verified one minute before now.
        /// </summary>
        TikTokNativeReplacementProvider Provider(NativeTikTokCommand worker, TikTokNativeReplacementPolicy policy, Video source, DateTime now)
        {
            return new TikTokNativeReplacementProvider(worker, Path.Combine(root, "native"), Workspace, Username, Guid.NewGuid().ToString(), "UTC", "UTC",
                policy.AllowServerSave, r => new NativeReplacementSourceBinding { WorkspaceId = Workspace, AccountId = Username, OldRemoteId = r.OldRemoteId,
                    SourceSha256 = source.Hash, SourcePath = source.Path, VerifiedUtc = now.AddMinutes(-1) }, () => now);
        }
        /// <summary>
        /// The browser worker's preflight answer: it applies the settings it was sent, or the ones given.
        /// </summary>
        static NativeTikTokCommand Worker(List<Dictionary<string, object>> sent, DateTime now, Func<Dictionary<string, object>, object> applied = null)
        {
            // The returned delegate records each payload and answers ready, echoing the payload's
            // ids, targets, known original and policy revision, with every verification flag true.
            return (command, workspace, page, username, payload, token) =>
            {
                sent.Add(payload);
                return Task.FromResult(new Dictionary<string, object>
                {
                    { "operationId", payload["operationId"] }, { "payloadDigest", new string('a', 64) }, { "status", "ReadyForPreparation" },
                    { "accountId", username }, { "oldRemoteId", payload["oldRemoteId"] }, { "oldTargetUtc", payload["oldTargetUtc"] },
                    { "targetUtc", payload["targetUtc"] }, { "capacityObservedUtc", Iso(now) },
                    { "reviewedReplacementSettings", applied == null ? payload["replacementSettings"] : applied(payload) },
                    { "replacementSettingsPolicyRevision", payload["replacementSettingsPolicyRevision"] },
                    { "knownOriginalVerified", true }, { "knownOriginalFields", payload["knownOriginal"] },
                    { "sourceVerified", true }, { "sourceAssociation", "app-verified-source" }, { "oldVerified", true },
                    { "capacityComplete", true }, { "newDateAvailable", true }
                });
            };
        }

        [Fact]
        public async Task NativeReplacementGoesAheadOnlyWithTheApprovedPolicysSettings()
        {
            DateTime now = DateTime.UtcNow;
            // These approval flags yield allowComment false and allowReuse true in the settings
            // sent to the worker.
            var policy = new TikTokNativeReplacementPolicyStore(Path.Combine(root, "policies"), () => now).Approve(Workspace, Username, false, true, true, true);
            var source = Source(3000);

            var sent = new List<Dictionary<string, object>>();
            var request = Replacement(source, policy, now);
            var provider = Provider(Worker(sent, now), policy, source, now);
            var preflight = await provider.PreflightAsync(request, CancellationToken.None);

            // Single also proves the worker was called exactly once.
            var settings = (Dictionary<string, object>)sent.Single()["replacementSettings"];
            Assert.Equal(false, settings["allowComment"]);
            Assert.Equal(true, settings["allowReuse"]);
            Assert.Equal(policy.Revision, sent.Single()["replacementSettingsPolicyRevision"]);
            Assert.True(preflight.IdentityVerified && preflight.SourceVerified && preflight.OldNativeScheduleVerified && preflight.CapacityVerified);
            // The reason is recorded even when the preflight passes, and says that nothing has
            // been submitted yet.
            Assert.Equal("Exact native preflight verified; no new copy has been submitted.", provider.LastBlockedReason(Workspace, request.OperationId));

            // The worker applied other interactions than the policy allows: not ready.
            var other = Replacement(source, policy, now);
            // This worker copies the sent settings but reports allowComment as true, which differs
            // from the approved policy.
            var drifting = Provider(Worker(new List<Dictionary<string, object>>(), now, p => new Dictionary<string, object>((Dictionary<string, object>)p["replacementSettings"]) { ["allowComment"] = true }), policy, source, now);
            var refused = await drifting.PreflightAsync(other, CancellationToken.None);
            Assert.False(refused.IdentityVerified);
            // The preflight returns a result with IdentityVerified false instead of throwing, and
            // the reason is read back by operation id.
            Assert.StartsWith("Known original caption, privacy and AI disclosure must match", drifting.LastBlockedReason(Workspace, other.OperationId));
        }

        [Fact]
        public async Task NativeReplacementWithoutAnApprovedPolicyIsNotSent()
        {
            DateTime now = DateTime.UtcNow;
            var store = new TikTokNativeReplacementPolicyStore(Path.Combine(root, "policies"), () => now);
            // This set of flags is refused, and the Read right after it confirms no policy was
            // stored.
            Assert.Throws<InvalidOperationException>(() => store.Approve(Workspace, Username, true, true, true, false));
            Assert.Null(store.Read(Workspace, Username));

            // A policy that keeps TikTok's server save off stops the replacement before the worker.
            var policy = store.Approve(Workspace, Username, true, true, false, true);
            var source = Source(3000); var sent = new List<Dictionary<string, object>>();
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                Provider(Worker(sent, now), policy, source, now).PreflightAsync(Replacement(source, policy, now), CancellationToken.None));
            Assert.Equal("Review and approve TikTok’s native server-save setting before preparing this replacement.", error.Message);
            // The worker was never called, so its payload list stays empty.
            Assert.Empty(sent);
        }
    }
}
