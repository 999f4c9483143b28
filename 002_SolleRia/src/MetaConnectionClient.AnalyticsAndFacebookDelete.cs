/*
 * Reads Meta analytics for a workspace and deletes a Facebook post on the connected Page.
 * Analytics come from the Page alone unless a standalone Instagram connection exists; then
 * Instagram data is read from a vault snapshot and Facebook figures are merged in when a Page
 * identity is present. Deletion checks the post id and the connected Page, then writes a pending
 * marker file under the persistence lock just before sending. If that marker already exists, the
 * call re-reads the Page's posts to confirm the deletion instead of sending again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public sealed partial class MetaConnectionClient
    {
        public async Task<MetaAnalyticsData> ReadAnalyticsAsync(string workspace, DateTime start, DateTime end, CancellationToken token)
        {
            if (!HasStandaloneInstagram(workspace))
            {
                return await ReadPageAnalyticsAsync(workspace, start, end, token).ConfigureAwait(false);
            }

            MetaAnalyticsData combined = await InstagramClient().ReadConnectionSnapshotAsync<MetaAnalyticsData>(workspace, token, (MetaConnectionVault vault) => InstagramAnalyticsAsync(vault, start, end, token)).ConfigureAwait(false);
            if (PageIdentity(workspace) != null)
            {
                MetaAnalyticsData pageData = await ReadPageAnalyticsAsync(workspace, start, end, token).ConfigureAwait(false);
                combined.PageId = pageData.PageId;
                combined.FacebookFollowers = pageData.FacebookFollowers;
                // Only Facebook points are taken from the Page data, since Instagram points
                // already come from the snapshot.
                combined.Daily.AddRange(pageData.Daily.Where((AnalyticsDailyPoint p) => p.Platform == "Facebook"));
                if (pageData.CompletedPlatforms.Contains("Facebook"))
                {
                    combined.CompletedPlatforms.Add("Facebook");
                }
            }
            return combined;
        }

        public async Task<bool> DeleteOwnFacebookAsync(string workspace, string page, string post, bool published, DateTime utc, CancellationToken token)
        {
            // The post id must already be in the exact form ExactPostId produces for this Page;
            // any other form is rejected.
            if (post == null || FacebookOwnedDeletion.ExactPostId(page, post) != post)
            {
                throw new InvalidOperationException("Select the exact Facebook post.");
            }

            ConnectionCoordination connection = Coordination(workspace);
            // Captured before the grant is awaited, so guardedSend can tell if the connection was
            // replaced in between.
            int generation = Generation(workspace);
            MetaPageGrant grant = await GetFacebookPublishingGrantAsync(workspace, token).ConfigureAwait(false);
            if (grant.PageId != page)
            {
                throw new InvalidOperationException("The connected Facebook Page changed.");
            }

            // Hashing the workspace key with the post id gives the same marker path on every retry
            // for that post.
            string marker = Path.Combine(root, "facebook-delete-" + Digest(Key(workspace) + "|" + post) + ".pending");
            if (File.Exists(marker))
            {
                MetaReadSnapshot snapshot = await new MetaReadService(transport, version, 20).ReadSelectedPageAsync(grant, token).ConfigureAwait(false);
                MetaReadCollection<MetaObservedPost>[] collections = new MetaReadCollection<MetaObservedPost>[2] { snapshot.FacebookScheduled, snapshot.FacebookPublished };
                // True only when both collections were read completely, untruncated, and neither
                // holds the post; a partial read gives false rather than assuming the post is
                // gone.
                return collections.All((MetaReadCollection<MetaObservedPost> c) =>
                    c != null && c.Complete && !c.Truncated && c.Items != null &&
                    c.Items.All((MetaObservedPost i) => FacebookOwnedDeletion.ExactPostId(page, i.Id) != post));
            }

            Func<Func<Task<AccountHttpReply>>, Task<AccountHttpReply>> guardedSend = (Func<Task<AccountHttpReply>> send) =>
            {
                lock (connection.Persistence)
                {
                    token.ThrowIfCancellationRequested();
                    MetaConnectionVault vault = Load(workspace);
                    if (generation != Generation(workspace) || vault == null || vault.Identity == null || vault.Identity.PageId != page || !vault.PublishingAuthorized || vault.ExpiresUtc <= DateTime.UtcNow)
                    {
                        throw new InvalidOperationException("The Facebook Page connection changed.");
                    }
                    // CreateNew fails if the marker exists, so two sends for one post cannot both
                    // go out. Flush(true) puts it on disk before the request.
                    using (FileStream fileStream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        fileStream.WriteByte((byte)1);
                        fileStream.Flush(true);
                    }
                    return send();
                }
            };

            // The last argument lets DeleteAsync remove the marker.
            await FacebookOwnedDeletion.DeleteAsync(transport, version, grant, page, post, published, utc, token, guardedSend, () => File.Delete(marker)).ConfigureAwait(false);
            return true;
        }
    }
}
