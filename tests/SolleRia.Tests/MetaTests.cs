/*
 * Tests the Meta connection client, read snapshots, the interactions CSV, Facebook reel
 * publishing, Instagram publishing and the Instagram job runner against MetaGraph, which answers
 * every HTTP request in process and logs it. ConnectAndSelect connects a workspace with the read
 * purpose and selects Page 1111. Publishing tests then set the graph's Purpose to "publish" and
 * authorize again before asking for a grant. Selections and grants are saved under a per-instance
 * temp folder, so a second client over that folder sees them. Tests check the request log and
 * change single answers through Override or a shorter Permissions list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// Meta connection, reads and publishing through the transports the code takes, answered by a
    /// small in-process stand-in for the connection service and the Graph API.
    /// </summary>
    public class MetaTests : IDisposable
    {
        /// <summary>
        /// Page and Instagram are the only ids MetaGraph answers for; Handoff is what it returns as
        /// the handoff id when a connection starts.
        /// </summary>
        const string Workspace = "creator-1", Page = "1111", Instagram = "2222", Handoff = "AbCdEfGhIjKlMnOpQrStUvWxYz0123456789_-abcde";
        /// <summary>
        /// MetaGraph tells connection-service calls from Graph calls by this base URL's host;
        /// GraphVersion matches the "/v21.0/" prefix it serves.
        /// </summary>
        static readonly MetaBrokerConfig Config = new MetaBrokerConfig { BaseUrl = "https://connect.example.test", AppId = "424242", GraphVersion = "v21.0" };
        /// <summary>
        /// A new folder per test instance holds the saved connection data, the job files and the
        /// source clip.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "meta-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The folder is checked first because a test may never create it.
        /// </summary>
        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        /// <summary>
        /// Answers like the connection service and graph.facebook.com for one Page (1111) with a
        /// linked Instagram account (2222); each request is logged as "METHOD path?query". It is the
        /// broker transport with its HTTP answered here, so the Meta service's requests come here too.
        /// </summary>
        sealed class MetaGraph : MetaBrokerHttpTransport, IMetaBinaryUploadTransport, IInstagramBinaryTransport
        {
            /// <summary>
            /// The broker transport is rooted at the connection-service URL; Graph requests through
            /// the same object carry their own host.
            /// </summary>
            public MetaGraph() : base(new Uri(Config.BaseUrl)) { }
            public readonly List<string> Log = new List<string>();
            /// <summary>
            /// Reported as granted by me/permissions; the default list includes the posting and
            /// content-publish permissions, and one test swaps in only the three read ones.
            /// </summary>
            public string[] Permissions = { "pages_show_list", "pages_read_engagement", "instagram_basic", "pages_manage_posts", "instagram_content_publish" };
            /// <summary>
            /// Echoed in the start and status replies and in the token text, so switching to
            /// "publish" makes the next authorization come back as a publishing grant.
            /// </summary>
            public string Purpose = "read";
            /// <summary>
            /// Taken from scheduled_publish_time in the finishing reel POST and returned when video
            /// 3333 is read, so the scheduled time read back matches what was sent.
            /// </summary>
            public long ScheduledEpoch;
            /// <summary>
            /// Asked first with method and path; a null answer falls through to the fixed routes.
            /// </summary>
            public Func<string, string, AccountHttpReply> Override;
            static AccountHttpReply Ok(object body) { return new AccountHttpReply { StatusCode = 200, Body = new JavaScriptSerializer().Serialize(body) }; }
            static object List(params object[] rows) { return new { data = rows }; }

            /// <summary>
            /// Routes are tried in order, so the can_post query must come before the plain Page
            /// path, the START body before the finishing reel POST, and GET media before container
            /// creation on the same path.
            /// </summary>
            public override Task<AccountHttpReply> SendAsync(string method, Uri uri, Dictionary<string, string> headers, string body, CancellationToken cancellation)
            {
                string path = uri.AbsolutePath;
                // Entries look like "POST /v21.0/2222/media_publish?creation_id=4444", which the
                // Instagram test looks for.
                Log.Add(method + " " + path + uri.Query);
                AccountHttpReply custom = Override == null ? null : Override(method, path);
                if (custom != null) return Task.FromResult(custom);
                // On the connection-service host, ConnectionStart returns a session, start returns
                // the handoff, and any other path returns a ready grant.
                if (uri.Host == "connect.example.test")
                {
                    if (path == "/v1/meta/ConnectionStart") return Task.FromResult(Ok(new { sessionId = "session-1" }));
                    if (path == "/v1/meta/start") return Task.FromResult(Ok(new { handoffId = Handoff, authorizationUrl = "https://www.facebook.com/v21.0/dialog/oauth?client_id=424242&state=s", expiresInSeconds = 600, purpose = Purpose }));
                    // Sixty days ahead, counted in seconds since 1970 UTC.
                    long expires = (long)(DateTime.UtcNow.AddDays(60) - new DateTime(1970, 1, 1)).TotalSeconds;
                    return Task.FromResult(Ok(new { status = "ready", purpose = Purpose, grant = new { accessToken = "EAAuser" + Purpose, expiresAt = expires } }));
                }
                string v = "/v21.0/";
                var page = new { id = Page, name = "Night Page", access_token = "EAApage", instagram_business_account = new { id = Instagram } };
                // Each name in Permissions becomes one granted row.
                if (path == v + "me/permissions") return Task.FromResult(Ok(List(Permissions.Select(p => (object)new { permission = p, status = "granted" }).ToArray())));
                if (path == v + "me/accounts") return Task.FromResult(Ok(List(new { id = Page, name = "Night Page", access_token = "EAApage", tasks = new[] { "CREATE_CONTENT" }, instagram_business_account = new { id = Instagram } })));
                if (path == v + Page && uri.Query.Contains("can_post")) return Task.FromResult(Ok(new { id = Page, can_post = true }));
                if (path == v + Page) return Task.FromResult(Ok(page));
                if (path == v + Instagram) return Task.FromResult(Ok(new { id = Instagram, username = "night.creator" }));
                if (path == v + Page + "/scheduled_posts") return Task.FromResult(Ok(List(new { id = Page + "_5", message = "Soon", scheduled_publish_time = 1900000000, is_published = false })));
                if (path == v + Page + "/published_posts") return Task.FromResult(Ok(List(new { id = Page + "_6", message = "Out", created_time = "2025-01-02T10:00:00+0000", is_published = true })));
                if (path == v + Instagram + "/media" && method == "GET") return Task.FromResult(Ok(List(new { id = "7777", caption = "Reel", timestamp = "2025-01-03T10:00:00+0000", media_type = "VIDEO" })));
                if (path == v + Page + "/video_reels" && body.Contains("START")) return Task.FromResult(Ok(new { video_id = "3333", upload_url = "https://rupload.facebook.com/video-upload/v21.0/3333" }));
                // The finishing POST for the reel has no START in its body; its scheduled time is
                // parsed from the JSON body.
                if (path == v + Page + "/video_reels") { ScheduledEpoch = long.Parse(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body)["scheduled_publish_time"].ToString()); return Task.FromResult(Ok(new { success = true })); }
                if (path == v + "3333") return Task.FromResult(Ok(new { id = "3333", scheduled_publish_time = ScheduledEpoch, published = false, status = new { video_status = "ready" } }));
                if (path == v + Instagram + "/media") return Task.FromResult(Ok(new { id = "4444", uri = "https://rupload.facebook.com/ig-api-upload/v21.0/4444" }));
                if (path == v + "4444") return Task.FromResult(Ok(new { id = "4444", status_code = "FINISHED" }));
                if (path == v + Instagram + "/media_publish") return Task.FromResult(Ok(new { id = "5555" }));
                // Any unmatched request gets 404 with error code 803.
                return Task.FromResult(new AccountHttpReply { StatusCode = 404, Body = "{\"error\":{\"code\":803}}" });
            }
            /// <summary>
            /// Accepts every upload and logs its path and byte count; the Facebook test expects
            /// 4096.
            /// </summary>
            public Task<AccountHttpReply> UploadAsync(Uri uri, string token, Stream source, long length, CancellationToken cancellation)
            {
                Log.Add("UPLOAD " + uri.AbsolutePath + " " + length);
                return Task.FromResult(Ok(new { success = true }));
            }
        }

        /// <summary>
        /// The last argument is a callback that returns true for any URL it receives.
        /// </summary>
        MetaConnectionClient Client(MetaGraph graph) { return new MetaConnectionClient(Config, root, graph, url => true); }

        /// <summary>Connects with the read purpose and selects Page 1111.</summary>
        async Task<MetaReadIdentity> ConnectAndSelect(MetaConnectionClient client)
        {
            // Exactly Page 1111 must come back from the connection.
            MetaReadCollection<MetaPageGrant> pages = await client.ConnectAsync(Workspace, CancellationToken.None);
            Assert.Equal(new[] { Page }, pages.Items.Select(p => p.PageId));
            return await client.SelectPageAsync(Workspace, Page, CancellationToken.None);
        }

        Video Source()
        {
            // Source creates the root folder, since no constructor does.
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "clip.mp4");
            // 4096 bytes cycling through 0 to 255.
            File.WriteAllBytes(path, Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray());
            // Length matches the file, so the logged upload size is 4096.
            return new Video { Id = "v1", WorkspaceId = Workspace, Path = path, Hash = UpdateClient.Sha256(path), Length = 4096, ModifiedUtc = new FileInfo(path).LastWriteTimeUtc };
        }

        [Fact]
        public async Task ConnectAndSelectPage_SavesTheVerifiedIdentity()
        {
            // Identity checks that the Page and its linked Instagram account come back from the
            // graph.
            var graph = new MetaGraph();
            MetaReadIdentity identity = await ConnectAndSelect(Client(graph));
            Assert.Equal(Page, identity.PageId);
            Assert.Equal(Instagram, identity.InstagramId);
            Assert.Equal("night.creator", identity.InstagramUsername);
            // A new client over the same folder reads the saved selection; no publishing consent yet.
            var later = Client(new MetaGraph());
            // The selection persists: a new client with a fresh graph reads it from the same
            // folder.
            Assert.Equal(Page, later.GetIdentity(Workspace).PageId);
            // A read connection alone gives no publishing permission.
            Assert.False(later.HasPublishingPermission(Workspace));
        }

        [Fact]
        public async Task Sync_ReadsScheduledAndPublishedPostsOfTheSelectedPage()
        {
            var graph = new MetaGraph();
            var client = Client(graph);
            await ConnectAndSelect(client);
            // The snapshot keeps Facebook scheduled, Facebook published and Instagram published
            // posts apart, each from its own Graph path.
            MetaReadSnapshot snapshot = await client.ReadSnapshotAsync(Workspace, CancellationToken.None);
            Assert.Equal(Page + "_5", snapshot.FacebookScheduled.Items.Single().Id);
            Assert.Equal(Page + "_6", snapshot.FacebookPublished.Items.Single().Id);
            Assert.Equal("7777", snapshot.InstagramPublished.Items.Single().Id);
            Assert.True(snapshot.FacebookScheduled.Complete);
        }

        [Fact]
        public async Task MetricsRead_WithOnlyAPageConnected_ReadsThePage()
        {
            var client = Client(new MetaGraph());
            await ConnectAndSelect(client);
            // ReadAsync yields the same page items as ReadSnapshotAsync here.
            MetaReadSnapshot snapshot = await client.ReadAsync(Workspace, CancellationToken.None);
            Assert.Equal(Page + "_5", snapshot.FacebookScheduled.Items.Single().Id);
            Assert.Equal("7777", snapshot.InstagramPublished.Items.Single().Id);
        }

        [Fact]
        public async Task InteractionsCsv_ListsThePublishedPostsOfTheRead()
        {
            var client = Client(new MetaGraph());
            await ConnectAndSelect(client);
            MetaReadSnapshot snapshot = await client.ReadSnapshotAsync(Workspace, CancellationToken.None);
            // WriteInteractionsCsv returns the path of the file it wrote.
            string[] lines = File.ReadAllLines(client.WriteInteractionsCsv(Workspace, snapshot));
            Assert.Equal("Platform,Post id,Published (UTC),Views,Likes,Comments,Link", lines[0]);
            // Published Facebook and Instagram posts only; the scheduled post has no interactions yet.
            Assert.Equal(new[] { Page + "_6", "7777" }, lines.Skip(1).Select(line => line.Split(',')[1]));
        }

        [Fact]
        public async Task DeleteReviewedFacebookPost_ReachesTheMetaServiceThroughTheBrokerTransport()
        {
            var graph = new MetaGraph();
            var client = Client(graph);
            await ConnectAndSelect(client);
            // Clearing the log leaves only the requests the delete makes.
            graph.Log.Clear();
            Assert.True(await client.DeleteReviewedFacebookPostAsync(Workspace, Page, Page + "_6", true, DateTime.UtcNow, CancellationToken.None));
            // The delete goes through the connection service: a ConnectionStart and then the
            // delete call, with no POST to any Graph path.
            Assert.Equal(new[] { "POST /v1/meta/ConnectionStart", "POST /v1/meta/DeleteReviewedFacebookPost" }, graph.Log.Where(l => l.StartsWith("POST", StringComparison.Ordinal)));
        }

        [Fact]
        public async Task PublishFacebookVideo_SchedulesTheReelWithTheVerifiedPageGrant()
        {
            var graph = new MetaGraph();
            var client = Client(graph);
            await ConnectAndSelect(client);
            // Switching Purpose before authorizing again makes the stored grant a publishing one.
            graph.Purpose = "publish";
            await client.AuthorizeAndSelectPublishingPage(Workspace, CancellationToken.None);
            Assert.True(client.HasPublishingPermission(Workspace));
            MetaPageGrant grant = await client.GetFacebookPublishingGrantAsync(Workspace, CancellationToken.None);

            var service = new MetaReelPublishingService(graph, graph, "v21.0", Workspace);
            // Two hours ahead, cut to the whole hour, so it survives the round trip through Unix
            // seconds.
            DateTime target = DateTime.UtcNow.AddHours(2); target = new DateTime(target.Year, target.Month, target.Day, target.Hour, 0, 0, DateTimeKind.Utc);
            // Begin returns video 3333 and its upload URL; the upload sends the clip there.
            MetaReelUploadSession session = await service.BeginFacebookAsync(grant, CancellationToken.None);
            await service.UploadFacebookAsync(session, grant, Source(), CancellationToken.None);
            // Scheduling posts the time, which MetaGraph stores and echoes back on the video read.
            MetaReelPublicationObservation result = await service.ScheduleFacebookAsync(session, grant, "Caption", "Title", false, target, CancellationToken.None);
            // The read-back time equals the target, so the observation is Verified scheduled.
            Assert.Equal("Verified scheduled", result.State);
            Assert.Equal(target, result.ScheduledUtc);
            Assert.Contains("UPLOAD /video-upload/v21.0/3333 4096", graph.Log);
        }

        [Fact]
        public async Task DueInstagramJob_StopsAtTheLicenceBeforeAnyInstagramWrite()
        {
            var graph = new MetaGraph();
            var client = Client(graph);
            await ConnectAndSelect(client);
            graph.Purpose = "publish";
            await client.AuthorizeAndSelectPublishingPage(Workspace, CancellationToken.None);
            graph.Log.Clear();
            // The job repository keeps its files under the test folder.
            var jobs = new InstagramLocalJobRepository(Path.Combine(root, "instagram-jobs"));
            // The target is the current hour cut to whole plus two hours; the runner's clock below
            // reads five minutes before it.
            DateTime now = DateTime.UtcNow, target = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(2);
            // Every review flag is confirmed, so the stop cannot come from a missing confirmation.
            var request = new InstagramJobRequest { OperationId = "op-1", WorkspaceId = Workspace, InstagramId = Instagram, Source = Source(), Caption = "Reel", TargetUtc = target, DuplicateReviewConfirmed = true, CapacityReviewConfirmed = true, ApplicationSchedulingAcknowledged = true };
            jobs.Queue(request, now, "UTC");

            List<InstagramLocalJob> run = await jobs.RunDueAsync(Workspace,
                (id, ct) => client.GetInstagramPublishingGrantAsync(Workspace, ct), // as the window's runner builds it
                id => new InstagramPublishingService(Workspace, id, "v21.0", graph, graph),
                () => target.AddMinutes(-5), CancellationToken.None);
            // The one job ends NeedsAttention with no dispatch stage and no container id.
            InstagramLocalJob job = run.Single();
            Assert.Equal("NeedsAttention", job.Status);
            Assert.Null(job.LastDispatchStage);
            Assert.Null(job.ContainerId);
            // The grant was read through me/accounts, but no POST was made, so nothing was written
            // to Instagram.
            Assert.Contains("GET /v21.0/me/accounts", graph.Log.Select(l => l.Split('?')[0])); // the workspace's grant was verified
            Assert.DoesNotContain(graph.Log, l => l.StartsWith("POST", StringComparison.Ordinal));
        }

        [Fact]
        public async Task InstagramPublishingService_PublishesAReelAndReadsItBack()
        {
            var graph = new MetaGraph();
            DateTime approved = DateTime.UtcNow;
            // The grant is approved now and expires a day later; the service's clock reads ten
            // seconds after approval.
            var grant = new InstagramPublishingGrant(Workspace, Page, Instagram, "EAApage", approved.AddDays(1), approved);
            var service = new InstagramPublishingService(Workspace, Instagram, "v21.0", graph, graph, () => approved.AddSeconds(10));
            // CreateAsync posts to the account's media path and gets container 4444 with its
            // upload URI.
            InstagramContainer container = await service.CreateAsync(grant, "Reel", CancellationToken.None);
            await service.UploadAsync(grant, container, Source(), CancellationToken.None);
            // From here a GET of the account's media lists 5555, so the read-back after publishing
            // finds the new post.
            graph.Override = (method, path) => method == "GET" && path == "/v21.0/" + Instagram + "/media" ? new AccountHttpReply { StatusCode = 200, Body = "{\"data\":[{\"id\":\"5555\"}]}" } : null;
            string recorded = null;
            // The callback receives the id returned by media_publish before the result is read
            // back.
            InstagramPublicationObservation published = await service.PublishDueAsync(grant, container.ContainerId, approved, CancellationToken.None, id => recorded = id);
            Assert.Equal("4444", container.ContainerId);
            Assert.Equal("5555", recorded);
            Assert.True(published.Verified);
            Assert.Equal("Published", published.Status);
            // The publish call carries the container id as creation_id.
            Assert.Contains("POST /v21.0/" + Instagram + "/media_publish?creation_id=4444", graph.Log);
        }

        [Fact]
        public async Task PublishingUpgrade_WithoutPagePostingPermission_KeepsTheReadConnection()
        {
            var graph = new MetaGraph();
            var client = Client(graph);
            await ConnectAndSelect(client);
            graph.Purpose = "publish";
            // The list lacks pages_manage_posts and instagram_content_publish.
            graph.Permissions = new[] { "pages_show_list", "pages_read_engagement", "instagram_basic" };
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.AuthorizeAndSelectPublishingPage(Workspace, CancellationToken.None));
            Assert.Contains("Required publishing permissions are missing", error.Message);
            // The refusal leaves the read identity selected and grants no publishing permission.
            Assert.False(client.HasPublishingPermission(Workspace));
            Assert.Equal(Page, client.GetIdentity(Workspace).PageId);
            // A grant request afterwards still demands an explicit publishing authorization.
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetFacebookPublishingGrantAsync(Workspace, CancellationToken.None));
            Assert.Contains("Explicit Meta publishing authorization is required", error.Message);
        }

        [Fact]
        public async Task FacebookPublishing_WithAnExpiredGrant_AsksToReconnect()
        {
            var graph = new MetaGraph();
            var client = Client(graph);
            await ConnectAndSelect(client);
            graph.Purpose = "publish";
            await client.AuthorizeAndSelectPublishingPage(Workspace, CancellationToken.None);
            MetaPageGrant grant = await client.GetFacebookPublishingGrantAsync(Workspace, CancellationToken.None);
            // Meta answers error 190 once the token has been revoked or has lapsed.
            graph.Override = (method, path) => method == "POST" ? new AccountHttpReply { StatusCode = 400, Body = "{\"error\":{\"code\":190}}" } : null;
            var service = new MetaReelPublishingService(graph, graph, "v21.0", Workspace);
            // BeginFacebookAsync's first POST gets error 190 and turns it into
            // MetaPublicationException asking to reconnect.
            var error = await Assert.ThrowsAsync<MetaPublicationException>(() => service.BeginFacebookAsync(grant, CancellationToken.None));
            Assert.Contains("Meta authorization expired", error.Message);
        }
    }
}
