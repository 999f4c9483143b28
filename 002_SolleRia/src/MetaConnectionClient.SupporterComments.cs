/*
 * Reads a workspace's Meta connection state and supporter comments, and posts replies to those
 * comments through the Graph API. ReadSnapshotAsync starts from the standalone Instagram snapshot
 * when one exists and, if a page identity is also present, adds the page's identity and Facebook
 * post lists to it. ReadCommentsAsync refreshes the vault, checks granted permissions and passes a
 * grant to MetaReadService. SendCommentReplyAsync re-reads comments to confirm that the target
 * comment can still be answered, then posts the reply while holding the workspace's
 * ConnectionGate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public sealed partial class MetaConnectionClient
    {
        public async Task<MetaReadSnapshot> ReadSnapshotAsync(string workspace, CancellationToken cancel)
        {
            if (!HasStandaloneInstagram(workspace)) return await ReadPageSnapshotAsync(workspace, cancel).ConfigureAwait(false);
            // The snapshot is built straight from the vault; a null InstagramScopes becomes an
            // empty array so callers never get null.
            var value = await InstagramClient().ReadConnectionSnapshotAsync(workspace, cancel, vault => Task.FromResult(new MetaReadSnapshot { Identity = vault.Identity, InstagramScopes = vault.InstagramScopes ?? new string[0], InstagramProfile = vault.InstagramProfile })).ConfigureAwait(false);
            if (PageIdentity(workspace) != null)
            {
                var page = await ReadPageSnapshotAsync(workspace, cancel).ConfigureAwait(false);
                // Only the page fields and Facebook lists are copied over; the Instagram identity,
                // scopes and profile from the first read stay in place.
                value.Identity.PageId = page.Identity.PageId;
                value.Identity.PageName = page.Identity.PageName;
                value.FacebookScheduled = page.FacebookScheduled;
                value.FacebookPublished = page.FacebookPublished;
            }
            return value;
        }

        /// <summary>
        /// Asks Graph for the user token's permissions and collects the name of each row whose
        /// status is "granted". Rows with any other status, or rows that are not objects, are
        /// skipped. A missing "data" array yields an empty set, and a non-200 status throws.
        /// </summary>
        private async Task<HashSet<string>> CommentPermissions(MetaConnectionVault vault, CancellationToken token)
        {
            var reply = await transport.SendAsync("GET", new Uri("https://graph.facebook.com/" + version + "/me/permissions?limit=100"), new Dictionary<string, string> { { "Authorization", "Bearer " + vault.UserToken } }, null, token).ConfigureAwait(false);
            if (reply.StatusCode != 200) throw new InvalidOperationException("Meta could not verify comment permissions. Reconnect the account.");
            var root = Json().DeserializeObject(reply.Body) as Dictionary<string, object>; var values = new HashSet<string>();
            object raw; if (root != null && root.TryGetValue("data", out raw) && raw is System.Collections.IEnumerable) foreach (var value in (System.Collections.IEnumerable)raw) { var row = value as Dictionary<string, object>; if (row != null && Text(row, "status") == "granted") values.Add(Text(row, "permission")); }
            return values;
        }

        public async Task<SupporterSource> ReadCommentsAsync(string workspace, string platform, CancellationToken token, DateTime? sinceUtc = null)
        {
            var vault = await RequireFreshAsync(workspace, token).ConfigureAwait(false);
            // In instagramOnly mode the scopes stored in the vault are used instead of a live
            // permission query.
            var scopes = instagramOnly ? new HashSet<string>(vault.InstagramScopes ?? new string[0]) : await CommentPermissions(vault, token).ConfigureAwait(false);
            // Any platform other than "Instagram" is treated as Facebook and needs
            // pages_read_user_content.
            var required = platform == "Instagram" ? "instagram_manage_comments" : "pages_read_user_content"; if (!scopes.Contains(required)) throw new InvalidOperationException("Reconnect Meta with " + required + " permission to read " + platform + " comments.");
            var grant = instagramOnly ? StandaloneGrant(vault.Identity.InstagramId, vault.UserToken) : new MetaPageGrant(vault.Identity.PageId, vault.Identity.PageName, vault.Identity.InstagramId, new string[0], vault.SelectedPageToken);
            // The boolean is whether replies are allowed. For Instagram it is the same scope as
            // reading, so it is true here; Facebook needs pages_manage_engagement.
            return await new MetaReadService(transport, version, 20).ReadCommentsAsync(workspace, grant, platform, scopes.Contains(platform == "Instagram" ? "instagram_manage_comments" : "pages_manage_engagement"), token, sinceUtc).ConfigureAwait(false);
        }

        public async Task<string> SendCommentReplyAsync(string workspace, SupporterComment row, string message, CancellationToken token)
        {
            // A message of 2201 characters, or one that is only whitespace, is rejected before any
            // network call.
            if (row.Workspace != workspace || (row.Platform != "Instagram" && row.Platform != "Facebook") || string.IsNullOrWhiteSpace(message) || message.Length > 2200) throw new InvalidOperationException("Invalid Meta reply.");
            if (row.Platform == "Instagram" && HasStandaloneInstagram(workspace)) return await InstagramClient().SendCommentReplyAsync(workspace, row, message, token).ConfigureAwait(false);
            var source = await ReadCommentsAsync(workspace, row.Platform, token).ConfigureAwait(false);
            // The match needs both Key and PostId. SingleOrDefault throws if two fetched comments
            // match.
            var current = source.Comments.SingleOrDefault(c => c.Key == row.Key && c.PostId == row.PostId);
            if (current == null || !current.CanReply) throw new InvalidOperationException("The original comment or reply permission could not be verified.");
            if (!String.IsNullOrEmpty(current.SentId)) throw new InvalidOperationException("This account has already replied. Refresh comments.");
            // WaitAsync sits outside the try block, so the finally block releases the gate only
            // after it was actually acquired.
            await ConnectionGate(workspace).WaitAsync(token).ConfigureAwait(false);
            try
            {
                var vault = await RequireFreshAsync(workspace, token).ConfigureAwait(false);
                // The vault is re-read inside the gate, so a reconnect to a different account
                // between the read and the send stops the post.
                var instagram = row.Platform == "Instagram"; if ((instagram ? vault.Identity.InstagramId : vault.Identity.PageId) != row.Account) throw new InvalidOperationException("Meta account changed.");
                // Instagram replies go to /replies and Facebook replies go to /comments. The token
                // is the user token in instagramOnly mode and the selected page token otherwise.
                var response = await transport.SendAsync("POST", new Uri("https://graph.facebook.com/" + version + "/" + Uri.EscapeDataString(row.Id) + (instagram ? "/replies" : "/comments")),
                    new Dictionary<string, string> { { "Authorization", "Bearer " + (instagramOnly ? vault.UserToken : vault.SelectedPageToken) } }, Json().Serialize(new { message = message }), token).ConfigureAwait(false);
                // The send counts as successful only with a 2xx status and a non-empty id. That id
                // is the return value.
                var reply = Json().DeserializeObject(response.Body) as Dictionary<string, object>; if (response.StatusCode < 200 || response.StatusCode >= 300 || reply == null || String.IsNullOrEmpty(Text(reply, "id"))) throw new InvalidOperationException("Meta did not confirm the reply. Refresh before attempting another send."); return Text(reply, "id");
            }
            finally { ConnectionGate(workspace).Release(); }
        }
    }
}
