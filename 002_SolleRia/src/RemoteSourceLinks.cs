/*
 * Keeps, per workspace, YouTube channel id and video id, a link to one local Video, encrypted for
 * the current Windows user and stored in a file named by a SHA-256 hash of the key. Bind writes a
 * link only after the local file still matches its recorded hash, length and write time. Resolve
 * and FindDisplaySource decrypt the record and check it against the key and current state.
 * LinkOriginal refuses to replace a link to a different video. RemoteSourceLinks is a static front
 * over one repository in the app data directory, and a lock serializes file access within the
 * process.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolleRia
{
    // Local-only mapping from a workspace-scoped YouTube post identity to the exact Review video.
    public sealed class RemoteSourceLinkRepository
    {
        private readonly string root;
        private readonly object gate = new object();
        /// <summary>
        /// The directory is resolved to a full path once; it is created only when a link is first
        /// written.
        /// </summary>
        public RemoteSourceLinkRepository(string directory) { root = Path.GetFullPath(directory); }
        private static string Hash(byte[] value) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); }
        private static string Key(string workspace, string channel, string remote)
        {
            // Workspace must be non-blank, at most 128 characters and free of control characters;
            // the channel must be "UC" plus 22 characters and the video id 11 characters, both
            // from letters, digits, '_' and '-'.
            if (string.IsNullOrWhiteSpace(workspace) || workspace.Length > 128 || workspace.Any(char.IsControl) || !Regex.IsMatch(channel ?? "", "^UC[A-Za-z0-9_-]{22}$") || !Regex.IsMatch(remote ?? "", "^[A-Za-z0-9_-]{11}$")) throw new ArgumentException("A valid workspace, YouTube channel and video ID are required.");
            // Serializing the three parts as a JSON array keeps different triples from producing
            // the same key text.
            return new JavaScriptSerializer().Serialize(new[] { workspace, channel, remote });
        }
        /// <summary>
        /// The file name is the lowercase hex SHA-256 of the key, so the workspace text never
        /// appears in the path.
        /// </summary>
        private string FilePath(string key) { return Path.Combine(root, Hash(Encoding.UTF8.GetBytes(key)) + ".vault"); }
        /// <summary>
        /// Ties the ciphertext to its key, so a record decrypted with another key's entropy fails.
        /// </summary>
        private static byte[] Entropy(string key) { return Encoding.UTF8.GetBytes("M&M|ExplicitRemoteSource|" + key); }
        private static bool Matches(Video video, string hash)
        {
            // Null, review-pending, empty-hash or hash-mismatched videos, and missing files, never
            // match.
            if (video == null || video.NeedsReview || string.IsNullOrEmpty(hash) || video.Hash != hash || !File.Exists(video.Path)) return false;
            try
            {
                FileInfo before = new FileInfo(video.Path); DateTime observed = before.LastWriteTimeUtc;
                // Size and write time are compared first, before the file is hashed.
                if (before.Length != video.Length || !SourceMetadata.SamePersistedWriteTime(observed, video.ModifiedUtc)) return false;
                string current; using (FileStream stream = new FileStream(video.Path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (SHA256 hash256 = SHA256.Create()) current = BitConverter.ToString(hash256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                before.Refresh();
                // The file is measured again after hashing, so a change during the read causes a
                // mismatch. Only IO and access errors are caught, as false.
                return current == hash && before.Exists && before.Length == video.Length && before.LastWriteTimeUtc == observed;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        public void Bind(AppState state, string workspace, string channel, string remote, string videoId)
        {
            string key = Key(workspace, channel, remote);
            if (state == null || !state.Workspaces.Any(w => w.Id == workspace)) throw new ArgumentException("Workspace not found.");
            Video video = state.Videos.SingleOrDefault(v => v.WorkspaceId == workspace && v.Id == videoId);
            if (!Matches(video, video == null ? null : video.Hash)) throw new InvalidOperationException("Choose a reviewed local video whose current source matches its imported version.");
            RemoteSourceLink link = new RemoteSourceLink { WorkspaceId = workspace, ChannelId = channel, RemoteId = remote, VideoId = videoId, SourceHash = video.Hash, LinkedUtc = DateTime.UtcNow };
            byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(link));
            // CurrentUser scope means only the same Windows user can decrypt the record.
            byte[] protected_ = ProtectedData.Protect(plain, Entropy(key), DataProtectionScope.CurrentUser);
            lock (gate)
            {
                Directory.CreateDirectory(root); string target = FilePath(key);
                string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // CreateNew with a unique name fails rather than overwriting another temp
                    // file, and Flush(true) pushes the bytes to disk before the swap.
                    using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(protected_, 0, protected_.Length); stream.Flush(true); }
                    // File.Replace keeps the previous record as ".bak"; a first write is a plain
                    // move.
                    if (File.Exists(target)) File.Replace(temp, target, target + ".bak", true); else File.Move(temp, target);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
        public void LinkOriginal(AppState state, string workspace, string channel, string remote, string videoId)
        {
            string key = Key(workspace, channel, remote);
            lock (gate)
            {
                // A primary file or its backup counts as an existing link. A link to the same
                // video is a no-op; any other link, or one that no longer resolves, throws.
                if (File.Exists(FilePath(key)) || File.Exists(FilePath(key) + ".bak"))
                {
                    Video existing = Resolve(state, workspace, channel, remote);
                    if (existing != null && existing.Id == videoId) return;
                    throw new InvalidOperationException("This YouTube post already has a saved source link. Review it in the calendar.");
                }
                // Bind takes the same lock again, which Monitor allows on the same thread, so the
                // check and the write happen under one hold.
                Bind(state, workspace, channel, remote, videoId);
            }
        }
        public Video FindDisplaySource(AppState state, string workspace, string channel, string remote)
        {
            string key = Key(workspace, channel, remote), file = FilePath(key); if (!File.Exists(file)) return null;
            RemoteSourceLink link;
            // Decryption and parse failures are not caught here, unlike Resolve.
            lock (gate) link = new JavaScriptSerializer().Deserialize<RemoteSourceLink>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy(key), DataProtectionScope.CurrentUser)));
            if (link == null || link.WorkspaceId != workspace || link.ChannelId != channel || link.RemoteId != remote || string.IsNullOrWhiteSpace(link.SourceHash)) return null;
            // Matches only on the stored hash and review state, without reading the file on disk.
            return state.Videos.FirstOrDefault(v => v.Id == link.VideoId && v.WorkspaceId == workspace && !v.NeedsReview && v.Hash == link.SourceHash);
        }
        public Video Resolve(AppState state, string workspace, string channel, string remote)
        {
            string key = Key(workspace, channel, remote); if (state == null || !state.Workspaces.Any(w => w.Id == workspace)) return null;
            RemoteSourceLink link = null; string file = FilePath(key);
            // Any decryption or deserialization failure makes Resolve return null.
            lock (gate) if (File.Exists(file)) try { link = new JavaScriptSerializer().Deserialize<RemoteSourceLink>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy(key), DataProtectionScope.CurrentUser))); } catch { return null; }
            if (link == null || link.WorkspaceId != workspace || link.ChannelId != channel || link.RemoteId != remote) return null;
            Video video = state.Videos.FirstOrDefault(v => v.WorkspaceId == workspace && v.Id == link.VideoId);
            // Unlike FindDisplaySource, this rehashes the file on disk through Matches.
            return Matches(video, link.SourceHash) ? video : null;
        }
        /// <summary>
        /// Both the record and its backup are deleted, so LinkOriginal no longer sees an existing
        /// link.
        /// </summary>
        public void Forget(string workspace, string channel, string remote) { string key = Key(workspace, channel, remote); lock (gate) foreach (string file in new[] { FilePath(key), FilePath(key) + ".bak" }) if (File.Exists(file)) File.Delete(file); }
    }
    public static class RemoteSourceLinks
    {
        /// <summary>
        /// One repository shared by all callers, created on first use of this class.
        /// </summary>
        private static readonly RemoteSourceLinkRepository store = new RemoteSourceLinkRepository(Path.Combine(Store.DataDirectory, "remote-source-links"));
        /// <summary>
        /// The display link must point to a video whose hash equals expected's; only then does a
        /// full Resolve recheck the file on disk.
        /// </summary>
        internal static Video ResolveForSource(AppState state, string workspace, string channel, string remote, Video expected) { Video display = store.FindDisplaySource(state, workspace, channel, remote); if (display == null || display.Hash != expected.Hash) return null; return store.Resolve(state, workspace, channel, remote); }
        public static void LinkOriginal(AppState state, string workspace, string channel, string remote, string videoId) { store.LinkOriginal(state, workspace, channel, remote, videoId); }
        public static void Bind(AppState state, string workspace, string channel, string remote, string videoId) { store.Bind(state, workspace, channel, remote, videoId); }
        public static Video Resolve(AppState state, string workspace, string channel, string remote) { return store.Resolve(state, workspace, channel, remote); }
        public static void Forget(string workspace, string channel, string remote) { store.Forget(workspace, channel, remote); }
    }
}
