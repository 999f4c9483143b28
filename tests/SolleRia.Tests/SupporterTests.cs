/*
 * Runs caption reviews and supporter replies against a local HTTP listener that answers as an
 * OpenAI or Ollama chat endpoint, and against a YouTube comments transport layered on FakeGoogle.
 * Each test gets a unique workspace id and temp folder. Files written into the shared
 * Store.DataDirectory are recorded in storeFiles and deleted in Dispose, together with the saved
 * provider key. A review goes through Begin, then ReviewVideoAsync, then Complete or Fail,
 * carrying the attempt token from Begin. A supporter reply goes from ReadCommentsAsync into
 * SupporterStore.Merge, then to a drafted reply, MarkSending, SendCommentReplyAsync and MarkSent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// An AI provider on 127.0.0.1, reached through the address the workspace's settings name:
    /// answers POST /v1/chat/completions as OpenAI and POST /api/chat as Ollama, with the
    /// model's text set by the test. Each request body is kept.
    /// </summary>
    sealed class AiProvider : IDisposable
    {
        /// <summary>
        /// Dispose closes this listener, which makes the pending GetContextAsync throw and ends the
        /// serve loop.
        /// </summary>
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Holds one parsed body per request, in arrival order; the serve task writes to it, so
        /// each addition takes the lock.
        /// </summary>
        public readonly List<Dictionary<string, object>> Requests = new List<Dictionary<string, object>>();
        /// <summary>
        /// Holds the Authorization header of each request, null where none was sent, kept in step
        /// with Requests.
        /// </summary>
        public readonly List<string> Authorization = new List<string>();
        /// <summary>
        /// The model's text is placed into both reply shapes; tests set it before the call that
        /// reaches the listener.
        /// </summary>
        public string Answer = "";
        /// <summary>
        /// Applies only to the two chat paths, and any other path gets 404 whatever this holds.
        /// </summary>
        public int Status = 200;
        /// <summary>
        /// The root has no trailing slash, so settings can append /v1 or use it as it is.
        /// </summary>
        public readonly string Address;
        /// <summary>
        /// Raised so that bodies of any length up to int.MaxValue characters can be parsed and
        /// serialized.
        /// </summary>
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public AiProvider()
        {
            // FreePort stops its probe before returning, so this listener can claim the port
            // afterwards.
            Address = "http://127.0.0.1:" + Loopback.FreePort();
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            // The serve loop runs on the thread pool and handles one request at a time until the
            // listener closes.
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // After Dispose closes the listener the pending wait throws, and returning here is
                // how the loop ends.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                string body; using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
                // Both lists grow together under one lock, so an index in Requests matches the
                // same index in Authorization.
                lock (Requests) { Requests.Add((Dictionary<string, object>)json.DeserializeObject(body)); Authorization.Add(context.Request.Headers["Authorization"]); }
                // The OpenAI-style reply puts the text at choices[0].message.content, and the
                // Ollama-style reply puts it at message.content with done set.
                object reply = context.Request.Url.AbsolutePath == "/v1/chat/completions"
                    ? (object)new { id = "chatcmpl-1", choices = new[] { new { index = 0, message = new { role = "assistant", content = Answer }, finish_reason = "stop" } } }
                    : context.Request.Url.AbsolutePath == "/api/chat"
                        ? new { model = "llava", message = new { role = "assistant", content = Answer }, done = true }
                        : (object)new { error = "not found" };
                var bytes = Encoding.UTF8.GetBytes(json.Serialize(reply));
                // The path is checked again here so that Status never applies to unknown paths.
                context.Response.StatusCode = context.Request.Url.AbsolutePath == "/v1/chat/completions" || context.Request.Url.AbsolutePath == "/api/chat" ? Status : 404;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }

    /// <summary>
    /// YouTube's comment endpoints on top of FakeGoogle's sign-in and channel: one thread per
    /// comment id in Threads, replies listed under their parent, and a posted reply answered with
    /// a new id.
    /// </summary>
    sealed class CommentsGoogle : IAccountTransport
    {
        /// <summary>
        /// Answers every request this class does not handle itself, such as sign-in and channel
        /// lookups.
        /// </summary>
        public readonly FakeGoogle Google = new FakeGoogle();
        /// <summary>
        /// Holds the comment ids that exist on the platform; removing one makes lookups of it and
        /// replies to it fail.
        /// </summary>
        public readonly List<string> Threads = new List<string>();
        /// <summary>
        /// Holds the parsed bodies of posted replies, and its count also numbers the reply ids.
        /// </summary>
        public readonly List<Dictionary<string, object>> Posted = new List<Dictionary<string, object>>();
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public Task<AccountHttpReply> SendAsync(string method, Uri uri, Dictionary<string, string> headers, string body, CancellationToken cancellation)
        {
            var query = Forms.Parse(uri.Query);
            // Lists each id in Threads as a repliable thread whose top-level comment has the same
            // id and was posted five minutes ago; query filters are ignored.
            if (uri.AbsolutePath == "/youtube/v3/commentThreads")
                return Reply(200, new { items = Threads.Select(id => new { id = id, snippet = new { videoId = "aaaaaaaaaaa", canReply = true, topLevelComment = new { id = id, snippet = new { authorDisplayName = "Maya", textOriginal = "Comment " + id, publishedAt = DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") } } } }).ToArray() });
            // A known parent id gets an empty reply list, and any other id gets the 404
            // commentNotFound error that the deleted-comment test relies on.
            if (uri.AbsolutePath == "/youtube/v3/comments" && method == "GET")
                return Threads.Contains(query["parentId"]) ? Reply(200, new { items = new object[0] })
                    : Reply(404, new { error = new { code = 404, message = "The comment identified by the request's parentId parameter could not be found.", errors = new[] { new { reason = "commentNotFound" } } } });
            // Records the body and answers with reply-1, reply-2 and so on, by how many have been
            // posted so far.
            if (uri.AbsolutePath == "/youtube/v3/comments" && method == "POST")
            {
                Posted.Add((Dictionary<string, object>)json.DeserializeObject(body));
                return Reply(200, new { id = "reply-" + Posted.Count });
            }
            // Everything else, including sign-in and channel calls, goes to the wrapped
            // FakeGoogle.
            return Google.SendAsync(method, uri, headers, body, cancellation);
        }

        static Task<AccountHttpReply> Reply(int status, object body) { return Task.FromResult(new AccountHttpReply { StatusCode = status, Body = json.Serialize(body) }); }
    }

    /// <summary>
    /// Caption drafts with the creator's own AI service, the automatic review after import, and
    /// drafting and sending supporters' replies, with the provider on a local listener.
    /// </summary>
    public class SupporterTests : IDisposable
    {
        /// <summary>
        /// A temp folder for clips and local vaults; xUnit builds a new instance for each test, so
        /// tests never share it.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "supporter-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A unique workspace id, so inbox and review files written under the shared data directory
        /// never collide between tests.
        /// </summary>
        readonly string workspace = "sup-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        readonly AiProvider provider = new AiProvider();
        /// <summary>
        /// Lists the files a test creates in Store.DataDirectory; Dispose deletes them because that
        /// folder lies outside root.
        /// </summary>
        readonly List<string> storeFiles = new List<string>();

        public void Dispose()
        {
            provider.Dispose();
            // Saving a null key clears the stored key, and an ArgumentException from that is
            // ignored so the rest of the cleanup still runs.
            try { Integrations.SaveKey(workspace, null); } catch (ArgumentException) { }
            foreach (var file in storeFiles.Where(File.Exists)) File.Delete(file);
            // An IOException while deleting root is ignored, which leaves the temp folder behind.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Hashtags come with and without '#', and one SEO tag carries '#'; the saved metadata
        /// turns them into #night and #drive, and into night drive and city lights.
        /// </summary>
        const string Draft = "{\"title\":\"Night drive\",\"description\":\"City lights after midnight.\",\"hashtags\":[\"night\",\"#drive\"],\"seo_tags\":[\"#night drive\",\"city lights\"],\"visual_summary\":\"A car on a lit street\",\"limitations\":[\"Audio was not reviewed\"]}";

        Video Import()
        {
            Directory.CreateDirectory(root);
            var path = Path.Combine(root, "clip.mp4");
            // The random bytes are seeded, so the clip and its hash are the same on every run.
            var data = new byte[4096]; new Random(3).NextBytes(data);
            File.WriteAllBytes(path, data);
            // Hash, length and write time are all taken from what was just written, so the Video
            // matches the file on disk.
            string hash; using (var sha = SHA256.Create()) hash = AutoMetadataReviewStore.Hex(sha.ComputeHash(data));
            var info = new FileInfo(path);
            return new Video { Id = "v1", WorkspaceId = workspace, Path = path, Name = "clip.mp4", Hash = hash, Length = data.Length, ModifiedUtc = info.LastWriteTimeUtc };
        }

        /// <summary>
        /// Four frames at 0, 2.5, 5 and 7.5 seconds, which the saved review's SampleTimes echo.
        /// </summary>
        static List<VideoReviewFrame> Frames() { return Enumerable.Range(0, 4).Select(i => new VideoReviewFrame { Seconds = i * 2.5, JpegData = new byte[] { 0xFF, 0xD8, (byte)i, 0xFF, 0xD9 } }).ToList(); }

        /// <summary>
        /// The endpoint ends in /v1, so the call lands on the listener's /v1/chat/completions path.
        /// </summary>
        Settings OpenAi() { return new Settings { Provider = "OpenAI", ProviderModel = "gpt-4o-mini", ProviderEndpoint = provider.Address + "/v1" }; }
        /// <summary>
        /// The endpoint is the bare root, so the call lands on /api/chat.
        /// </summary>
        Settings Ollama() { return new Settings { Provider = "Ollama", ProviderModel = "llava", ProviderEndpoint = provider.Address }; }

        [Fact]
        public async Task CaptionDraft_ThroughTheProvider_IsSavedAsTheSourceReview()
        {
            // The key is stored for this workspace and reaches the provider as a bearer token.
            Integrations.SaveKey(workspace, "sk-test-key");
            provider.Answer = Draft;
            var video = Import();
            var vault = new AutoMetadataReviewRepository(Path.Combine(root, "automatic-metadata"));

            // The attempt token from Begin is passed back to Complete with the same workspace and
            // hash.
            string attempt = vault.Begin(workspace, video.Hash);
            var review = await Integrations.ReviewVideoAsync(video, OpenAi(), workspace, Frames(), CancellationToken.None, false);
            vault.Complete(workspace, video.Hash, attempt, review);

            var request = provider.Requests.Single();
            Assert.Equal("Bearer sk-test-key", provider.Authorization.Single());
            Assert.Equal("gpt-4o-mini", request["model"]);
            // The second message holds the user content parts: one image_url part per frame, four
            // in all.
            var parts = (object[])((Dictionary<string, object>)((object[])request["messages"])[1])["content"];
            Assert.Equal(4, parts.Cast<Dictionary<string, object>>().Count(p => (string)p["type"] == "image_url"));
            var saved = vault.Load(workspace, video.Hash);
            Assert.Equal("Complete", saved.Status);
            Assert.Equal("Night drive", saved.Metadata.Title);
            Assert.Equal("City lights after midnight.", saved.Metadata.Description);
            Assert.Equal(new[] { "#night", "#drive" }, saved.Metadata.Hashtags);
            Assert.Equal(new[] { "night drive", "city lights" }, saved.Metadata.SeoTags);
            // SampleTimes come from the frames' Seconds, not from the model's text.
            Assert.Equal(new[] { 0, 2.5, 5, 7.5 }, saved.Metadata.SampleTimes);
            Assert.Equal("OpenAI", saved.Metadata.Provider);
        }

        [Fact]
        public async Task AutomaticReview_QueuedAfterImport_IsDrainedOnceAndNotChargedAgain()
        {
            var settings = Ollama(); provider.Answer = Draft;
            var video = Import();
            // Files already in the shared review folder are noted here, so only the files this
            // test creates are deleted afterwards.
            var before = Directory.Exists(Path.Combine(Store.DataDirectory, "automatic-metadata")) ? Directory.GetFiles(Path.Combine(Store.DataDirectory, "automatic-metadata")) : new string[0];
            try
            {
                // Freshly imported: not held back, so the import queues it.
                Assert.False(AutoMetadataReviewStore.NeedsReview(video, settings));
                // The drain: verify the source, allocate the attempt, ask the provider, store.
                AutoMetadataReviewStore.Verify(video);
                string attempt = AutoMetadataReviewStore.Begin(workspace, video.Hash);
                var review = await Integrations.ReviewVideoAsync(video, settings, workspace, Frames(), CancellationToken.None, false);
                AutoMetadataReviewStore.Complete(workspace, video.Hash, attempt, review);

                Assert.Equal("Night drive", AutoMetadataReviewStore.Load(workspace, video.Hash).Metadata.Title);
                Assert.Equal("llava", ((Dictionary<string, object>)provider.Requests.Single())["model"]);
                // Ollama receives the frames as an images array on the second message, with four
                // entries.
                Assert.Equal(4, ((object[])((Dictionary<string, object>)((object[])provider.Requests[0]["messages"])[1])["images"]).Length);
                // The completed review is reused; a second drain may not start another request.
                Assert.False(AutoMetadataReviewStore.NeedsReview(video, settings));
                // After Complete, a second Begin for the same hash throws with this exact message
                // instead of allocating another attempt.
                Assert.Equal("Reuse the completed visual review.", Assert.Throws<InvalidOperationException>(() => AutoMetadataReviewStore.Begin(workspace, video.Hash)).Message);
            }
            finally { storeFiles.AddRange(Directory.GetFiles(Path.Combine(Store.DataDirectory, "automatic-metadata")).Except(before)); }
        }

        [Fact]
        public async Task AutomaticReview_ProviderUnreachable_StopsTheRunAndHoldsTheSource()
        {
            // The port was found free and nothing listens on it, so the connection is refused.
            var settings = Ollama(); settings.ProviderEndpoint = "http://127.0.0.1:" + Loopback.FreePort();
            var video = Import();
            var vault = new AutoMetadataReviewRepository(Path.Combine(root, "automatic-metadata"));
            string attempt = vault.Begin(workspace, video.Hash);

            // The refused connection surfaces as InvalidOperationException naming the Ollama
            // server, not as a socket error.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Integrations.ReviewVideoAsync(video, settings, workspace, Frames(), CancellationToken.None, false));
            // Fail, given the attempt token, marks the stored review as NeedsAttention, as checked
            // below.
            vault.Fail(workspace, video.Hash, attempt, "ReviewNeedsAttention");

            Assert.Contains("local Ollama server could not be reached", error.Message);
            // This error counts as one that stops the rest of the automatic run.
            Assert.True(AutomaticReviewFailurePolicy.StopRemaining(error));
            Assert.Equal("NeedsAttention", vault.Load(workspace, video.Hash).Status);
        }

        [Fact]
        public async Task ProviderErrors_RefusedKeyEmptyDraftAndPlainRemoteAddress()
        {
            Integrations.SaveKey(workspace, "sk-old");
            var video = Import();
            // A 401 from the provider surfaces as ReviewAccessException with its own reason code.
            provider.Status = 401;
            var refused = await Assert.ThrowsAsync<ReviewAccessException>(() => Integrations.ReviewVideoAsync(video, OpenAi(), workspace, Frames(), CancellationToken.None, false));
            Assert.Equal("ProviderAuthentication", refused.ReasonCode);

            // A draft whose title and description are both empty is refused as an empty draft.
            provider.Status = 200; provider.Answer = "{\"title\":\"\",\"description\":\"\"}";
            var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => Integrations.ReviewVideoAsync(video, OpenAi(), workspace, Frames(), CancellationToken.None, false));
            Assert.Contains("empty draft", empty.Message);

            var remote = OpenAi(); remote.ProviderEndpoint = "http://ai.example.test/v1";
            Assert.Throws<SecureFetch.Security>(() => { Integrations.ReviewVideoAsync(video, remote, workspace, Frames(), CancellationToken.None, false).GetAwaiter().GetResult(); });
            // Only the 401 call and the empty-draft call reached the local listener.
            Assert.Equal(2, provider.Requests.Count);
        }

        async Task<AccountConnectionService> ConnectedYouTube(CommentsGoogle google)
        {
            google.Google.Scope = "https://www.googleapis.com/auth/youtube.readonly https://www.googleapis.com/auth/youtube.force-ssl";
            // CommentsGoogle serves as the transport, and the sign-in callback hands the URL to
            // FakeGoogle.SignIn.
            var service = new AccountConnectionService(Path.Combine(root, "accounts"), google, (ws, url) => google.Google.SignIn(url), google.Google);
            await service.ConnectYouTubeAsync(workspace, new GoogleOAuthConfig { ClientId = "123-abc.apps.googleusercontent.com", ClientSecret = "GOCSPX-secret" }, CancellationToken.None);
            return service;
        }

        /// <summary>
        /// Tests register this file and its .bak for deletion in Dispose.
        /// </summary>
        string InboxFile() { return Path.Combine(Store.DataDirectory, "supporters", workspace + ".bin"); }

        [Fact]
        public async Task SupporterReply_CommentsRead_ReplyDraftedSentAndRecorded()
        {
            storeFiles.Add(InboxFile()); storeFiles.Add(InboxFile() + ".bak");
            // Ugz1 is the only thread, so the read yields exactly one comment.
            var google = new CommentsGoogle(); google.Threads.Add("Ugz1");
            var service = await ConnectedYouTube(google);
            var settings = Ollama(); settings.BrandVoice = "Warm and short.";
            // The answer is padded and contains a control character; the drafted text below comes
            // back with its ends trimmed and the control character removed.
            provider.Answer = "  Thank you, Maya! \u0007More night drives soon.  ";

            // Merge stores the comments read and returns the inbox, and a new row starts as
            // Queued.
            var inbox = SupporterStore.Merge(workspace, await service.ReadCommentsAsync(workspace, CancellationToken.None));
            var row = inbox.Comments.Single();
            Assert.Equal("Queued", row.Status);
            // The draft goes through Ollama, with the brand voice taken from the settings.
            string text = await Integrations.DraftSupporterReply(settings, workspace, row);
            // The row is marked as sending before the platform call, and marked as sent with the
            // returned id only after that call succeeds.
            SupporterStore.Edit(workspace, row.Key, c => SupporterReplyState.MarkSending(c, text, "YouTube workspace app"));
            string id = await service.SendCommentReplyAsync(workspace, row, text, CancellationToken.None);
            SupporterStore.Edit(workspace, row.Key, c => SupporterReplyState.MarkSent(c, text, id));

            // Outer spaces are trimmed and the control character is dropped, while the space
            // before it is kept.
            Assert.Equal("Thank you, Maya! More night drives soon.", text);
            // The prompt is the second message's content and carries the comment's author and text
            // along with the brand voice.
            var prompt = (string)((Dictionary<string, object>)((object[])provider.Requests.Single()["messages"])[1])["content"];
            Assert.Contains("Comment by Maya: Comment Ugz1", prompt);
            Assert.Contains("Warm and short.", prompt);
            // The posted snippet names the thread id as parentId and carries the drafted text
            // unchanged.
            var snippet = (Dictionary<string, object>)google.Posted.Single()["snippet"];
            Assert.Equal("Ugz1", snippet["parentId"]);
            Assert.Equal(text, snippet["textOriginal"]);
            var saved = SupporterStore.Load(workspace).Comments.Single();
            // reply-1 is the id CommentsGoogle gives the first posted reply.
            Assert.Equal("reply-1", saved.SentId);
            Assert.Equal(text, saved.SentText);
            Assert.Equal("Sent", saved.Status);
        }

        [Fact]
        public async Task SupporterReply_ToADeletedComment_IsNotSent()
        {
            storeFiles.Add(InboxFile()); storeFiles.Add(InboxFile() + ".bak");
            var google = new CommentsGoogle(); google.Threads.Add("Ugz1");
            var service = await ConnectedYouTube(google);
            var row = SupporterStore.Merge(workspace, await service.ReadCommentsAsync(workspace, CancellationToken.None)).Comments.Single();
            // With no threads left, the listing comes back empty and the parentId lookup returns
            // 404.
            google.Threads.Clear();

            // YouTube no longer has the comment: the send is refused before any reply is posted.
            await Assert.ThrowsAnyAsync<InvalidOperationException>(() => service.SendCommentReplyAsync(workspace, row, "Thanks!", CancellationToken.None));
            // The next complete read marks it missing, and the stored row can no longer be sent.
            SupporterStore.Merge(workspace, await service.ReadCommentsAsync(workspace, CancellationToken.None));
            // After the complete read the row is Missing, so MarkSending inside Edit throws
            // instead of recording a send.
            var error = Assert.Throws<InvalidOperationException>(() => SupporterStore.Edit(workspace, row.Key, c => SupporterReplyState.MarkSending(c, "Thanks!", "YouTube workspace app")));

            Assert.Contains("no longer on the platform", error.Message);
            // Neither attempt posted anything to the platform.
            Assert.Empty(google.Posted);
            Assert.Equal("Missing", SupporterStore.Load(workspace).Comments.Single().Status);
        }

        [Fact]
        public async Task SupporterDraft_EmptyAnswerAndUnreachableProvider_AreErrors()
        {
            var settings = Ollama();
            var row = new SupporterComment { Workspace = workspace, Account = "UC1", Platform = "YouTube", Id = "c1", Author = "Maya", Text = "Great clip" };
            // The answer is only whitespace and a control character, so nothing remains after
            // cleaning and the draft is refused.
            provider.Answer = " \u0007 ";
            var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => Integrations.DraftSupporterReply(settings, workspace, row));
            Assert.Contains("empty reply", empty.Message);

            settings.ProviderEndpoint = "http://127.0.0.1:" + Loopback.FreePort();
            var unreachable = await Assert.ThrowsAsync<InvalidOperationException>(() => Integrations.DraftSupporterReply(settings, workspace, row));
            Assert.Contains("could not be reached", unreachable.Message);
            // Another creator's comment never reaches the provider.
            Assert.Throws<UnauthorizedAccessException>(() => SupporterDraftAssistant.Snapshot(row, settings, "someone-else"));
        }

        /// <summary>
        /// Builds a repliable comment from an hour ago for account UC1; its store key is
        /// Platform|Account|Id, as in YouTube|UC1|c2 below.
        /// </summary>
        SupporterComment Comment(string id, string text) { return new SupporterComment { Workspace = workspace, Account = "UC1", Platform = "YouTube", Id = id, Author = "Maya", Text = text, CanReply = true, CreatedUtc = DateTime.UtcNow.AddHours(-1) }; }

        [Fact]
        public async Task DraftMissing_DraftsOnlyUnsentCommentsWithoutADraft()
        {
            storeFiles.Add(InboxFile()); storeFiles.Add(InboxFile() + ".bak");
            // Complete marks this as a full read of the account, as in the deleted-comment test.
            var source = new SupporterSource { Platform = "YouTube", Account = "UC1", Complete = true, Comments = new List<SupporterComment> { Comment("c1", "Great clip"), Comment("c2", "Answered"), Comment("c3", "Drafted") } };
            SupporterStore.Merge(workspace, source);
            // A sent id and sent text make c2 an answered comment.
            SupporterStore.Edit(workspace, "YouTube|UC1|c2", c => { c.SentId = "r2"; c.SentText = "Thanks"; });
            // c3 already has a draft, and the run must keep it.
            SupporterStore.Edit(workspace, "YouTube|UC1|c3", c => c.Draft = "Kept draft");
            provider.Answer = "Thank you, Maya!";

            string error;
            // Returns how many comments were drafted, and error stays null when the run can go
            // ahead.
            int drafted = await SupporterRunner.DraftMissingAsync(workspace, Ollama(), CancellationToken.None, out error);

            Assert.Null(error);
            Assert.Equal(1, drafted);
            // Only one provider request is made, for c1, since c2 is answered and c3 has a draft.
            Assert.Single(provider.Requests);
            var saved = SupporterStore.Load(workspace).Comments.ToDictionary(c => c.Id);
            Assert.Equal("Thank you, Maya!", saved["c1"].Draft);
            Assert.Equal("Ollama", saved["c1"].DraftProvider);
            // Drafting skips the answered row entirely, so it gets no draft.
            Assert.Null(saved["c2"].Draft);
            Assert.Equal("Kept draft", saved["c3"].Draft);
        }

        [Fact]
        public void Automation_TakesOnlyCommentsThePolicyAllowsForItsMode()
        {
            var drafted = Comment("c2", "Drafted"); drafted.Draft = "Kept draft";
            var locked = Comment("c3", "Locked"); locked.CanReply = false;
            var inbox = new SupporterInbox { Workspace = workspace };
            // Comments are merged into this local inbox object rather than through
            // SupporterStore.Merge.
            SupporterStore.MergeInto(inbox, new SupporterSource { Platform = "YouTube", Account = "UC1", Complete = true, ReceivedUtc = DateTime.UtcNow, Comments = new List<SupporterComment> { Comment("c1", "Great clip"), drafted, locked } });
            // The map pairs each platform with its connected account, so passing another account
            // makes every UC1 row ineligible.
            Func<string, string, string[]> eligible = (mode, account) => inbox.Comments
                .Where(c => SupporterAutomation.Eligible(c, inbox, new Dictionary<string, string> { { "YouTube", account } }, mode, DateTime.UtcNow))
                .Select(c => c.Id).OrderBy(id => id).ToArray();

            // Draft mode skips a drafted row; Send mode skips one that cannot be replied to.
            Assert.Equal(new[] { "c1", "c3" }, eligible("Draft", "UC1"));
            Assert.Equal(new[] { "c1", "c2" }, eligible("Send", "UC1"));
            // Rows of an account no longer connected are not taken.
            Assert.Empty(eligible("Send", "UC2"));
        }

        [Fact]
        public async Task DraftMissing_WithoutAProviderOrWithAnEmptyAnswer_DraftsNothing()
        {
            storeFiles.Add(InboxFile()); storeFiles.Add(InboxFile() + ".bak");
            SupporterStore.Merge(workspace, new SupporterSource { Platform = "YouTube", Account = "UC1", Complete = true, Comments = new List<SupporterComment> { Comment("c1", "Great clip") } });

            string error;
            // An empty Settings names no provider, so the run stops before any request and reports
            // through error instead of throwing.
            int drafted = await SupporterRunner.DraftMissingAsync(workspace, new Settings(), CancellationToken.None, out error);
            Assert.Equal(0, drafted);
            Assert.Contains("Connect an AI provider", error);
            Assert.Empty(provider.Requests);

            // An empty answer fails the run and marks the comment for attention, with no draft.
            provider.Answer = "  ";
            // Unlike a missing provider, an empty answer throws out of the run.
            await Assert.ThrowsAsync<InvalidOperationException>(() => SupporterRunner.DraftMissingAsync(workspace, Ollama(), CancellationToken.None, out error));
            var row = SupporterStore.Load(workspace).Comments.Single();
            Assert.True(row.NeedsAttention);
            Assert.Null(row.Draft);
        }
    }
}
