/*
 * Stores one reviewed set of TikTok replacement defaults per workspace and lowercase username,
 * encrypted with DPAPI for the current user. Approve builds a fresh policy, checks it, writes it
 * through a temp file and reads it back. Read decrypts and rechecks the saved file, and Reset
 * removes it together with its backup. All three hold an exclusive lock file for the scope while
 * touching disk, and every time check uses the injected UTC clock.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public sealed class TikTokNativeReplacementPolicy
    {
        public string WorkspaceId { get; set; }
        public string AccountId { get; set; }
        public int Version { get; set; }
        public string PolicyId { get; set; }
        public DateTime ReviewedUtc { get; set; }
        public bool AllowComment { get; set; }
        public bool AllowReuse { get; set; }
        public bool AllowServerSave { get; set; }
        public bool CommercialDisclosure { get; set; }
        public bool CommercialAcknowledged { get; set; }
        /// <summary>
        /// Combines version and policy ID, for example "native-settings-v1-" followed by the
        /// 32-character hex ID, so each new approval yields a new revision.
        /// </summary>
        public string Revision { get { return "native-settings-v" + Version + "-" + PolicyId; } }
    }

    public sealed class TikTokNativeReplacementPolicyStore
    {
        private readonly string root;
        private readonly Func<DateTime> clock;
        public TikTokNativeReplacementPolicyStore(string directory, Func<DateTime> utcClock = null)
        {
            root = Path.GetFullPath(directory);
            // The clock can be injected. Now rejects any value whose Kind is not Utc.
            clock = utcClock ?? delegate { return DateTime.UtcNow; };
        }
        /// <summary>
        /// Caps JSON at 65536 characters, the same figure Read uses as its byte limit for the vault
        /// file.
        /// </summary>
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 65536 }; }
        private static string Hash(string text) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }
        private static string Scope(string workspace, string account)
        {
            // Workspace must be 1 to 128 letters, digits, underscores or hyphens. Username must be
            // 2 to 24 letters, digits, dots or underscores. The username is lowercased in the
            // scope, so "Alice" and "alice" share one file.
            if (!Regex.IsMatch(workspace ?? "", "^[A-Za-z0-9_-]{1,128}$") || !Regex.IsMatch(account ?? "", "^[A-Za-z0-9._]{2,24}$"))
                throw new ArgumentException("Choose the exact creator workspace and TikTok username.");
            return workspace + "|" + account.ToLowerInvariant();
        }
        private string PathFor(string scope) { return Path.Combine(root, Hash(scope) + ".policy.vault"); }
        private static byte[] Entropy(string scope) { return Encoding.UTF8.GetBytes("Midnight|TikTokReplacementPolicy|v1|" + scope); }
        private FileStream Lease(string scope)
        {
            Directory.CreateDirectory(root);
            // FileShare.None makes this lock file exclusive: a second opener, in this or another
            // process, gets an IOException rather than waiting.
            return new FileStream(PathFor(scope) + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        private DateTime Now()
        {
            DateTime now = clock();
            if (now.Kind != DateTimeKind.Utc) throw new InvalidOperationException("An exact UTC policy clock is required.");
            return now;
        }
        private void Validate(TikTokNativeReplacementPolicy p, string workspace, string account)
        {
            // A stored policy must match the requested scope and be version 1. Its ID must be 32
            // lowercase hex characters, as Guid "N" format produces. Its review time must be real
            // UTC, no more than five minutes ahead. Commercial disclosure must be off and the
            // acknowledgement set.
            if (p == null || p.WorkspaceId != workspace || p.AccountId != account.ToLowerInvariant() || p.Version != 1 ||
                !Regex.IsMatch(p.PolicyId ?? "", "^[a-f0-9]{32}$") || p.ReviewedUtc.Kind != DateTimeKind.Utc ||
                p.ReviewedUtc > Now().AddMinutes(5) || p.ReviewedUtc == DateTime.MinValue || p.CommercialDisclosure || !p.CommercialAcknowledged)
                throw new InvalidOperationException("Replacement defaults have no valid creator-scoped review. Review them again; no upload was authorized.");
        }
        public TikTokNativeReplacementPolicy Read(string workspace, string account)
        {
            string scope = Scope(workspace, account);
            using (FileStream lease = Lease(scope))
            {
                string path = PathFor(scope);
                // Only the main file is read. The .bak that Approve leaves behind is never used as
                // a fallback.
                if (!File.Exists(path)) return null;
                // Every failure, including an oversized file, wrong entropy or a failed check,
                // becomes the same InvalidOperationException, so no partial policy is returned.
                try
                {
                    FileInfo f = new FileInfo(path);
                    if (f.Length > 65536) throw new Exception();
                    byte[] secret = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(scope), DataProtectionScope.CurrentUser);
                    TikTokNativeReplacementPolicy p = Json().Deserialize<TikTokNativeReplacementPolicy>(Encoding.UTF8.GetString(secret));
                    Validate(p, workspace, account);
                    return p;
                }
                catch { throw new InvalidOperationException("Saved replacement defaults cannot be verified. Reset or review this creator’s defaults; no automatic permission was assumed."); }
            }
        }
        public TikTokNativeReplacementPolicy Approve(string workspace, string account,
            bool allowComment, bool allowReuse, bool allowServerSave, bool commercialAcknowledged)
        {
            string scope = Scope(workspace, account);
            // Refuses before building anything when the acknowledgement is missing, so no file is
            // written.
            if (!commercialAcknowledged) throw new InvalidOperationException("Explicit review of the noncommercial replacement defaults is required.");
            TikTokNativeReplacementPolicy p = new TikTokNativeReplacementPolicy { WorkspaceId = workspace, AccountId = account.ToLowerInvariant(), Version = 1,
                PolicyId = Guid.NewGuid().ToString("N"), ReviewedUtc = Now(), AllowComment = allowComment, AllowReuse = allowReuse, AllowServerSave = allowServerSave,
                CommercialDisclosure = false, CommercialAcknowledged = true };
            // Runs the same check that Read applies, so a policy Read would reject is never
            // written.
            Validate(p, workspace, account);
            using (FileStream lease = Lease(scope))
            {
                string path = PathFor(scope), tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                byte[] secret = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(p)), Entropy(scope), DataProtectionScope.CurrentUser);
                try
                {
                    using (FileStream f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(secret, 0, secret.Length); f.Flush(true); }
                    // Flush(true) followed by Replace or Move swaps the new file in whole, and the
                    // old one is kept as .bak.
                    if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true); else File.Move(tmp, path);
                }
                finally { if (File.Exists(tmp)) File.Delete(tmp); }
            }
            // The lease has been released by this point. Read opens the same lock file
            // exclusively, so calling it inside the using block would fail.
            return Read(workspace, account);
        }
        public void Reset(string workspace, string account)
        {
            string scope = Scope(workspace, account);
            // Both deletions run under the lease, so a concurrent Approve cannot write a file
            // between them.
            using (FileStream lease = Lease(scope))
            {
                string path = PathFor(scope);
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
            }
        }
    }
}
