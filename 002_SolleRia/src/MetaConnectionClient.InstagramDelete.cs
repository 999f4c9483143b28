/*
 * Deletes one Instagram post through the Graph API for a workspace's connected Facebook Page,
 * guarding against deleting the wrong post or repeating an uncertain delete. The method checks the
 * ids and the connection, then runs one call at a time per workspace on a coordination gate.
 * Inside the gate it refreshes the token, checks permissions and confirms the post's owner before
 * sending DELETE. A marker file written under the coordination's persistence lock records each
 * attempt, so a later call can settle an unknown outcome against a fresh media listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
   using System.Windows.Controls.Primitives;
   using System.Windows.Media.Animation;
namespace SolleRia
{
    public sealed partial class MetaConnectionClient
    {
        /// <summary>
        /// Returns true only when Instagram confirms deletion of this media id, or when a complete
        /// listing shows it gone after an earlier attempt. Returns false when the outcome cannot be
        /// known, leaving the marker in place, and throws on bad ids, connection or permission
        /// problems.
        /// </summary>
        public async Task<bool> RequestInstagramDeletionAsync(string workspace, string account, string media, CancellationToken cancel)
        {
            // Both ids must pass InstagramObjectId and differ, since a post id equal to its
            // account id cannot be a post of that account.
            if (!InstagramObjectId(account) || !InstagramObjectId(media) || account == media) throw new ArgumentException("Refresh Instagram to identify this post and its account.");
            if (instagramOnly || !File.Exists(PathFor(Key(workspace)))) throw new InvalidOperationException("Connect the Facebook Page linked to this Instagram creator with permission to manage Instagram content.");
            // When a standalone Instagram connection also exists, its page identity must name the
            // same account, so the two connections cannot disagree about which creator is
            // targeted.
            if (HasStandaloneInstagram(workspace))
            {
                var page = InstagramClient().PageIdentity(workspace);
                if (page == null || page.InstagramId != account) throw new InvalidOperationException("Review this creator’s Instagram connection before deleting a post.");
            }
            var coordination = Coordination(workspace);
            await coordination.Gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // Captured before the awaits below so that a reconnect happening meanwhile is
                // detected under the persistence lock, just before sending.
                int generation = Generation(workspace);
                var fresh = await RequireFreshAsync(workspace, cancel, true).ConfigureAwait(false);
                if (fresh.Identity == null || fresh.Identity.InstagramId != account) throw new InvalidOperationException("The Instagram account changed. Review this creator’s calendar again.");
                var permissions = await CommentPermissions(fresh, cancel).ConfigureAwait(false);
                if (!permissions.Contains("instagram_basic") || !permissions.Contains("instagram_manage_contents")) throw new InvalidOperationException("This connection lacks permission to delete Instagram posts. Reconnect the linked Facebook Page and allow Instagram content management. If that option is missing, contact support.");
                // The marker name hashes the workspace key, account and media together, so each
                // post in each workspace gets its own marker and a retry for the same post finds
                // it.
                string pending = Path.Combine(root, "instagram-delete-" + Digest(Key(workspace) + "|" + account + "|" + media) + ".pending");
                // A marker means an earlier DELETE may have reached Instagram with an unknown
                // result, so before sending again this re-reads the account's media, reports
                // success only if a complete, untruncated listing no longer contains the post, and
                // clears the marker and sends again only if such a listing still contains it.
                if (File.Exists(pending))
                {
                    var observed = await new MetaReadService(transport, version, 20).InstagramMediaAsync(fresh.Identity, fresh.UserToken, cancel).ConfigureAwait(false);
                    if (!observed.Complete || observed.Truncated) return false;
                    if (observed.Items.All(x => x.Id != media)) return true;
                    File.Delete(pending);
                }
                var target = new Uri("https://graph.facebook.com/" + version + "/" + media);
                var headers = new Dictionary<string, string>();
                headers["Authorization"] = "Bearer " + fresh.UserToken;
                // A read of id and owner must echo exactly this media id and account id before
                // anything destructive is sent.
                var owner = await transport.SendAsync("GET", new Uri(target.ToString() + "?fields=id,owner"), headers, null, cancel).ConfigureAwait(false);
                var observedOwner = InstagramGraphResponse(owner);
                var ownerNode = observedOwner != null && observedOwner.TryGetValue("owner", out var owned) ? owned as Dictionary<string, object> : null;
                if (observedOwner == null || Text(observedOwner, "id") != media || ownerNode == null || Text(ownerNode, "id") != account) throw new InvalidOperationException("Instagram could not verify this exact post belongs to the selected creator. Refresh Instagram and review the post again.");
                bool lockTaken = false;
                Task<AccountHttpReply> sent;
                try
                {
                    // Generation and token expiry are rechecked under the lock. The marker is then
                    // created with CreateNew and flushed to disk before DELETE starts, so a crash
                    // after sending still leaves a marker behind.
                    Monitor.Enter(coordination.Persistence, ref lockTaken);
                    cancel.ThrowIfCancellationRequested();
                    if (Generation(workspace) != generation || fresh.ExpiresUtc <= DateTime.UtcNow) throw new InvalidOperationException("Instagram access changed. Reconnect the creator and review this post again.");
                    using (var intent = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { intent.WriteByte(1); intent.Flush(true); }
                    // Only starting the request happens under the lock. A synchronous failure
                    // returns false and keeps the marker, because it cannot be known whether the
                    // request went out.
                    try { sent = transport.SendAsync("DELETE", target, headers, null, cancel); }
                    catch (Exception) { return false; }
                }
                finally { if (lockTaken) Monitor.Exit(coordination.Persistence); }
                AccountHttpReply reply;
                // A failed or cancelled await returns false and keeps the marker, so the next call
                // checks the listing instead of resending blindly.
                try { reply = await sent.ConfigureAwait(false); }
                catch (Exception) { return false; }
                // A 400, 401 or 403 reply means Instagram refused, so the marker is removed and a
                // later call sends again without reconciliation.
                if (reply != null && (reply.StatusCode == 401 || reply.StatusCode == 403 || reply.StatusCode == 400)) { File.Delete(pending); throw new InvalidOperationException("Instagram declined deletion. Check this creator’s permissions and that this is a supported post, reel or carousel."); }
                var graph = InstagramGraphResponse(reply);
                // Success needs a boolean true "success" and a deleted_id equal to this media. Any
                // other body returns false with the marker still present.
                return graph != null && graph.TryGetValue("success", out var success) && true.Equals(success) && Text(graph, "deleted_id") == media;
            }
            finally { coordination.Gate.Release(); }
        }
    }
}
