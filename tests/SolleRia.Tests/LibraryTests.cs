/*
 * Each test builds an AppState with a single active workspace and a temporary folder of backdated
 * files. It then drives Engine's explicit import, batch import and folder scan. Entries are keyed
 * by the SHA-256 of their bytes, so the same content under another name is refused and a file
 * changed in place is held for review. The last tests check RemoteSourceLinkRepository, which
 * links a remote post to a library entry only while the file still matches, and
 * MetaConnectionClient, which accepts a health answer only from the expected service.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// A workspace with a temporary folder of finished video files: written, then dated a minute
    /// back so the import does not wait for a writer.
    /// </summary>
    sealed class LibraryFolder : IDisposable
    {
        public const string Workspace = "w1";
        /// <summary>
        /// A new folder per instance, so tests never see each other's files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "solleria-library-" + Guid.NewGuid().ToString("N"));
        public readonly AppState State = new AppState();

        public LibraryFolder()
        {
            Directory.CreateDirectory(Root);
            State.Workspaces.Add(new Workspace { Id = Workspace, Name = "Creator" });
            // The only workspace is also the active one, and every import names it.
            State.ActiveWorkspaceId = Workspace;
        }

        public string Write(string name, string content)
        {
            string path = Path.Combine(Root, name);
            // Creates any subfolder in the name, such as exports, before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-1));
            return path;
        }

        /// <summary>
        /// Cleanup errors are ignored, so a file still held open does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }

    public class LibraryTests
    {
        [Fact]
        public async Task ImportRecordsHashesAndRefusesADuplicate()
        {
            using (var folder = new LibraryFolder())
            {
                string first = folder.Write("first.mp4", "first video"), second = folder.Write("second.mov", "second video");
                // Returns how many new entries were added, here both files.
                Assert.Equal(2, Engine.ImportFiles(folder.State, LibraryFolder.Workspace, new[] { first, second }));
                var videos = folder.State.Videos;
                // Entries keep the input order, and each Hash is the SHA-256 of its file.
                Assert.Equal(new[] { UpdateClient.Sha256(first), UpdateClient.Sha256(second) }, videos.Select(v => v.Hash));
                Assert.All(videos, v => Assert.False(v.NeedsReview));
                // The name is the file name without its extension.
                Assert.Equal("first", videos[0].Name);

                // The same bytes under another name are the same video: the explicit import
                // refuses it (null) and the library keeps two entries.
                string copy = folder.Write("first again.mp4", "first video");
                Assert.Null(await Engine.Import(folder.State, copy, LibraryFolder.Workspace, CancellationToken.None));
                // The original and its copy are both already known, so the batch adds nothing.
                Assert.Equal(0, Engine.ImportFiles(folder.State, LibraryFolder.Workspace, new[] { first, copy }));
                Assert.Equal(2, folder.State.Videos.Count);

                // A new file through the explicit import comes back as its library entry.
                string third = folder.Write("third.webm", "third video");
                var imported = await Engine.Import(folder.State, third, LibraryFolder.Workspace, CancellationToken.None);
                // The returned entry is the same object that was appended last to the library.
                Assert.Equal(UpdateClient.Sha256(third), imported.Hash);
                Assert.Same(imported, folder.State.Videos.Last());
            }
        }

        [Fact]
        public async Task ImportErrorPaths()
        {
            using (var folder = new LibraryFolder())
            {
                string missing = Path.Combine(folder.Root, "gone.mp4"), text = folder.Write("notes.txt", "not a video");
                // A missing file and a file that is not a video are told apart by exception type.
                await Assert.ThrowsAsync<FileNotFoundException>(() => Engine.Import(folder.State, missing, LibraryFolder.Workspace, CancellationToken.None));
                await Assert.ThrowsAsync<InvalidDataException>(() => Engine.Import(folder.State, text, LibraryFolder.Workspace, CancellationToken.None));
                // The batch import passes over both without failing the rest.
                string video = folder.Write("clip.mp4", "clip");
                // Of the three inputs only the video is imported.
                Assert.Equal(1, Engine.ImportFiles(folder.State, LibraryFolder.Workspace, new[] { missing, text, video }));
                // A workspace that does not exist is refused outright.
                Assert.Throws<ArgumentException>(() => Engine.ImportFiles(folder.State, "other", new[] { video }));

                folder.State.Settings.Folder = Path.Combine(folder.Root, "unplugged");
                // A watched folder that is not present throws instead of returning zero.
                Assert.Throws<DirectoryNotFoundException>(() => Engine.ScanFolder(folder.State, LibraryFolder.Workspace));
            }
        }

        [Fact]
        public void FolderScanFindsNewFilesOnlyInTheWatchedFolder()
        {
            using (var folder = new LibraryFolder())
            {
                folder.State.Settings.Folder = folder.Root;
                folder.Write("opening.mp4", "opening");
                folder.Write(Path.Combine("exports", "opening-render.mp4"), "render");
                // Only the top-level file is imported; the one under exports is passed over.
                Assert.Equal(1, Engine.ScanFolder(folder.State, LibraryFolder.Workspace));
                Assert.Equal("opening", folder.State.Videos.Single().Name);

                // The next scan finds only what is new.
                folder.Write("closing.mkv", "closing");
                Assert.Equal(1, Engine.ScanFolder(folder.State, LibraryFolder.Workspace));
                // A scan with nothing new returns 0 and leaves the library as it was.
                Assert.Equal(0, Engine.ScanFolder(folder.State, LibraryFolder.Workspace));
                Assert.Equal(new[] { "opening", "closing" }, folder.State.Videos.Select(v => v.Name));
            }
        }

        [Fact]
        public void ChangedSourceIsHeldForReviewAndApproved()
        {
            using (var folder = new LibraryFolder())
            {
                folder.State.Settings.Folder = folder.Root;
                string path = folder.Write("launch.mp4", "cut one");
                Engine.ScanFolder(folder.State, LibraryFolder.Workspace);
                var original = folder.State.Videos.Single();
                // A prepared post tied to the original entry, so a change to its source reaches
                // it.
                var post = new ScheduledPost { Id = "p1", WorkspaceId = LibraryFolder.Workspace, VideoId = original.Id, Platform = "YouTube", LocalTime = "2099-01-01 07:00", TimeZoneId = "UTC", Status = "Prepared" };
                folder.State.Posts.Add(post);

                // The file is re-cut in place: the scan imports the new version and holds both.
                folder.Write("launch.mp4", "cut two, longer");
                // The new bytes form a new entry, and the scan counts it as one import.
                Assert.Equal(1, Engine.ScanFolder(folder.State, LibraryFolder.Workspace));
                var replacement = folder.State.Videos.Single(v => v.Id != original.Id);
                Assert.True(original.NeedsReview);
                Assert.True(replacement.NeedsReview);
                // The post is marked as needing attention, and no new plan may use the unreviewed
                // version.
                Assert.Equal("Needs attention", post.Status);
                Assert.Throws<InvalidOperationException>(() => Engine.ValidateNewPlan(folder.State, LibraryFolder.Workspace, replacement.Id, "YouTube", "2099-01-02 07:00", "UTC"));

                // The old version no longer matches its file; the new one is approved.
                var refused = Assert.Throws<InvalidOperationException>(() => Engine.ApproveVersion(folder.State, LibraryFolder.Workspace, original.Id));
                Assert.Contains("changed after import", refused.Message);
                Engine.ApproveVersion(folder.State, LibraryFolder.Workspace, replacement.Id);
                Assert.False(replacement.NeedsReview);
                Assert.Equal(UpdateClient.Sha256(path), replacement.Hash);
                Assert.Contains(folder.State.Activity, a => a.Message == "Approved reviewed version: launch");
                // Once approved, the same plan that was refused before passes.
                Engine.ValidateNewPlan(folder.State, LibraryFolder.Workspace, replacement.Id, "YouTube", "2099-01-02 07:00", "UTC");
            }
        }

        [Fact]
        public void RemotePostIsLinkedToItsSource()
        {
            using (var folder = new LibraryFolder())
            {
                // Ids in the shapes the repository accepts; an id that does not fit, like
                // "not-a-channel", is refused with ArgumentException.
                const string channel = "UCabcdefghijklmnopqrstuv", remote = "dQw4w9WgXcQ";
                string path = folder.Write("launch.mp4", "launch");
                string other = folder.Write("teaser.mp4", "teaser");
                Engine.ImportFiles(folder.State, LibraryFolder.Workspace, new[] { path, other });
                var video = folder.State.Videos[0];
                var links = new RemoteSourceLinkRepository(Path.Combine(folder.Root, "links"));

                links.LinkOriginal(folder.State, LibraryFolder.Workspace, channel, remote, video.Id);
                Assert.Same(video, links.Resolve(folder.State, LibraryFolder.Workspace, channel, remote));
                // While the file is unchanged, the linked entry is both the resolved source and
                // the display source.
                Assert.Same(video, links.FindDisplaySource(folder.State, LibraryFolder.Workspace, channel, remote));
                // Linking the same post again is a no-op; another video needs the old link forgotten.
                links.LinkOriginal(folder.State, LibraryFolder.Workspace, channel, remote, video.Id);
                // A post already linked to one entry cannot be linked to another.
                Assert.Throws<InvalidOperationException>(() => links.LinkOriginal(folder.State, LibraryFolder.Workspace, channel, remote, folder.State.Videos[1].Id));
                Assert.Throws<ArgumentException>(() => links.LinkOriginal(folder.State, LibraryFolder.Workspace, "not-a-channel", remote, video.Id));

                // Once the file changes, the link no longer resolves.
                folder.Write("launch.mp4", "launch, edited");
                // The file's bytes changed, so the link no longer resolves.
                Assert.Null(links.Resolve(folder.State, LibraryFolder.Workspace, channel, remote));
                links.Forget(LibraryFolder.Workspace, channel, remote);
                // After Forget, the post has no display source either.
                Assert.Null(links.FindDisplaySource(folder.State, LibraryFolder.Workspace, channel, remote));
            }
        }

        /// <summary>Serves one health answer on a free local port, then stops.</summary>
        static async Task<T> WithHealthEndpoint<T>(string body, Func<string, Task<T>> run)
        {
            // The callback's value is kept in a local, because AnswerOnce returns a plain Task.
            T result = default(T);
            await Loopback.AnswerOnce("/healthz", 200, body, async root => { result = await run(root); });
            return result;
        }

        [Fact]
        public async Task MetaServiceCheckAcceptsOnlyTheConnectionService()
        {
            var healthy = await WithHealthEndpoint("{\"status\":\"ok\",\"service\":\"mivitro-connection-broker\"}",
                root => MetaConnectionClient.CheckServiceAsync(new MetaBrokerConfig { BaseUrl = root }));
            // The check returns the parsed health answer when the service matches.
            Assert.Equal("ok", healthy["status"]);
            // Another service answering "ok" at the address is refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => WithHealthEndpoint("{\"status\":\"ok\",\"service\":\"other\"}",
                root => MetaConnectionClient.CheckServiceAsync(new MetaBrokerConfig { BaseUrl = root })));
        }
    }
}
