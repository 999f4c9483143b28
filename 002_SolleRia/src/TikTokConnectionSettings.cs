/*
 * Keeps a per-workspace origin string on disk, encrypted with Windows DPAPI for the current user
 * and salted with the workspace name, and falls back to a bundled or default origin when nothing
 * has been saved. Save builds a connection client from the origin before writing, then writes
 * through a temporary file. A separate grant type carries Instagram identifiers and a token that
 * is checked when the grant is created.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SolleRia
{
    public static class TikTokConnectionSettings
    {
        public const string DefaultOrigin = "https://connections-test.example";
        private static string FilePath(string workspace)
        {
            // Allows only 1 to 80 letters, digits, underscores or hyphens, so "team-1" passes but
            // "../x" or null fails before any path is built.
            if (!Regex.IsMatch(workspace ?? "", "^[A-Za-z0-9_-]{1,80}$")) throw new ArgumentException("Invalid workspace.");
            return Path.Combine(Store.DataDirectory, "tiktok-settings", workspace + ".vault");
        }
        /// <summary>
        /// Because the workspace name is part of the entropy, a vault file copied under another
        /// workspace name fails to decrypt.
        /// </summary>
        private static byte[] Entropy(string workspace) { return Encoding.UTF8.GetBytes("MidnightTikTokSettings/v1/" + workspace); }
        public static string Load(string workspace)
        {
            string path = FilePath(workspace);
            if (!File.Exists(path)) return ProductConnections.Bundled.TikTokOrigin ?? DefaultOrigin;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(workspace), DataProtectionScope.CurrentUser));
        }
        public static void Save(string workspace, string origin)
        {
            var cfg = new TikTokConnectionConfig(); cfg.BrokerOrigin = origin;
            // Validate the origin through the client's rules
            new TikTokConnectionClient(cfg, Path.Combine(Store.DataDirectory,"tiktok-connections"), new MetaBrokerHttpTransport(), url => false);
            // Runs only if the client constructor returned, so a rejected origin leaves any
            // existing file unchanged.
            string path = FilePath(workspace); Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A unique name in the same folder keeps concurrent saves from colliding.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllBytes(tmp, ProtectedData.Protect(Encoding.UTF8.GetBytes(origin), Entropy(workspace), DataProtectionScope.CurrentUser));
                // File.Replace requires an existing target, so the first save uses Move.
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
    public sealed class InstagramPublishingGrant
    {
        public string WorkspaceId { get; private set; }
        public string PageId { get; private set; }
        public string InstagramId { get; private set; }
        public DateTime ExpiresUtc { get; private set; }
        public DateTime VerifiedUtc { get; private set; }
        internal readonly string Token;
        internal InstagramPublishingGrant(string workspace, string page, string instagram, string token, DateTime expires, DateTime verified)
        { WorkspaceId = workspace; PageId = page; InstagramId = instagram; Token = MetaReadService.ValidateToken(token); ExpiresUtc = expires; VerifiedUtc = verified; }
        /// <summary>
        /// Returns fixed text so the token never appears in logs.
        /// </summary>
        public override string ToString() { return "Instagram publishing grant (redacted)"; }
    }
}
