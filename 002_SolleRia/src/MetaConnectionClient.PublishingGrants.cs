/*
 * Builds Instagram publishing grants for a workspace from its stored Meta connection, and sends
 * JSON requests to the connection broker. The standalone path reads a connection snapshot and
 * checks the linked Instagram account live. It then returns a grant with no Page id. The Page path
 * first hands off to the standalone client when one applies. Otherwise it holds the per-workspace
 * connection gate while it refreshes the vault, checks scopes, finds the Page again and
 * re-verifies the identity. It then rejects the grant if the connection generation changed or the
 * token expired. Request sends calls to the broker and turns every failure other than cancellation
 * into one generic message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Threading;

namespace SolleRia
{
    public sealed partial class MetaConnectionClient
    {
        public async Task<InstagramPublishingGrant> CreatePublishingGrantAsync(
            string workspace, CancellationToken cancel
        )
        {
            var vault = await ReadConnectionSnapshotAsync(
                workspace,
                cancel,
                async (MetaConnectionVault currentVault) =>
                {
                    // The callback gets the current vault. A grant is built only after publishing
                    // authorization and the live identity check both pass.
                    if (!currentVault.PublishingAuthorized)
                    {
                        throw new InvalidOperationException(
                            "Reconnect Instagram and allow content publishing."
                        );
                    }
                    // The grant takes its Instagram id from this verified identity, not from the
                    // stored value.
                    MetaReadIdentity identity =
                        await new MetaReadService(
                            transport,
                            version,
                            20
                        ).VerifySelectedPageAsync(
                            StandaloneGrant(
                                currentVault.Identity.InstagramId,
                                currentVault.UserToken
                            ),
                            cancel
                        ).ConfigureAwait(false);
                    // The Page id is null because this grant is tied only to the Instagram
                    // account. The issue time is taken at the moment the grant is built.
                    return new InstagramPublishingGrant(
                        workspace,
                        null,
                        identity.InstagramId,
                        currentVault.UserToken,
                        currentVault.ExpiresUtc,
                        DateTime.UtcNow);
                }).ConfigureAwait(false);
            return vault;
        }

        public async Task<InstagramPublishingGrant> CreatePagePublishingGrantAsync(
            string workspace,
            CancellationToken cancel
        )
        {
            // Workspaces with a standalone Instagram connection never take the gate here. They are
            // served entirely by the standalone client.
            if (HasStandaloneInstagram(workspace))
                return await InstagramClient()
                    .CreatePublishingGrantAsync(workspace, cancel)
                    .ConfigureAwait(false);
            Key(workspace);
            // The wait sits outside the try, so Release in the finally block only runs once the
            // gate is held. A cancelled wait throws without releasing.
            await ConnectionGate(workspace).WaitAsync(cancel).ConfigureAwait(
                false
            );
            try
            {
                // The generation is read before any await, so a reconnection that happens during
                // the remote checks can be caught below.
                int tokenGeneration = Generation(workspace);
                MetaConnectionVault vault = await RequireFreshAsync(
                    workspace,
                    cancel,
                    true
                ).ConfigureAwait(false);
                // The vault is rejected if any one of these is missing: publishing authorization,
                // an identity, its Instagram id, or a selected Page token.
                if (
                    !vault.PublishingAuthorized ||
                    vault.Identity == null ||
                    string.IsNullOrWhiteSpace(
                        vault.Identity.InstagramId
                    ) ||
                    string.IsNullOrWhiteSpace(vault.SelectedPageToken)
                )
                {
                    throw new InvalidOperationException(
                        "Connect publishing access for the selected Page and linked Instagram account first."
                    );
                }
                await ValidatePublishingScopes(
                    vault.UserToken,
                    cancel,
                    requireInstagram: true,
                    readOnly: false
                ).ConfigureAwait(false);
                MetaReadCollection<MetaPageGrant> pages =
                    await new MetaReadService(
                        transport,
                        version,
                        20
                    ).DiscoverPagesAsync(
                        new MetaUserGrant(vault.UserToken),
                        cancel
                    ).ConfigureAwait(false);
                // SingleOrDefault gives null when the stored Page is not listed, and that leads to
                // the fallback lookup. It throws if two entries share the stored PageId.
                MetaPageGrant page = pages.Items.SingleOrDefault(
                    delegate (MetaPageGrant p)
                    {
                        return p.PageId == vault.Identity.PageId;
                    }
                );
                if (page == null)
                {
                    page = await ReadPreviouslySelectedPublishingPage(
                        vault,
                        cancel
                    ).ConfigureAwait(false);
                }
                // A Page that cannot be found at all and a Page without content-creation access
                // are both refused.
                if (page == null || !page.HasContentCreationAccess)
                {
                    throw new InvalidOperationException(
                        "Meta did not verify content creation access to the selected Page. Reconnect publishing access."
                    );
                }
                MetaReadIdentity identity =
                    await new MetaReadService(
                        transport,
                        version,
                        20
                    ).VerifySelectedPageAsync(page, cancel).ConfigureAwait(
                        false
                    );
                // Both ids must match what the vault recorded. For example, the same Page now
                // linked to a different Instagram account is rejected.
                if (
                    identity.PageId != vault.Identity.PageId ||
                    identity.InstagramId != vault.Identity.InstagramId
                )
                {
                    throw new InvalidOperationException(
                        "The selected Page or linked Instagram identity changed. Review the connection before posting."
                    );
                }
                // Cancellation is checked once more before the final checks, so a cancelled call
                // never returns a grant.
                cancel.ThrowIfCancellationRequested();
                // A different value means the connection was replaced while this method was
                // verifying. The vault read earlier is then out of date.
                if (tokenGeneration != Generation(workspace))
                {
                    throw new InvalidOperationException(
                        "The account connection changed during verification."
                    );
                }
                // Expiry is checked at the moment of issue. A token whose expiry equals the
                // current time counts as expired.
                if (vault.ExpiresUtc <= DateTime.UtcNow)
                {
                    throw new InvalidOperationException(
                        ExpiredMessage(vault)
                    );
                }
                // The grant carries the user token, not the Page token, together with the verified
                // Page and Instagram ids.
                return new InstagramPublishingGrant(
                    workspace,
                    identity.PageId,
                    identity.InstagramId,
                    vault.UserToken,
                    vault.ExpiresUtc,
                    DateTime.UtcNow
                );
            }
            finally
            {
                // Releasing in finally frees the gate for the next caller even when a check above
                // throws.
                ConnectionGate(workspace).Release();
            }
        }

        private async Task<Dictionary<string, object>> Request(
            string method,
            string route,
            string proof,
            string body,
            CancellationToken cancel
        )
        {
            try
            {
                // The Authorization header is added only when proof is not null. An empty string
                // still produces a "Bearer " header.
                Dictionary<string, string> headers =
                    new Dictionary<string, string>();
                if (proof != null)
                {
                    headers["Authorization"] =
                        "Bearer " + proof;
                }
                // The route is resolved relative to the broker's base URI.
                AccountHttpReply reply =
                    await transport.SendAsync(
                        method,
                        new Uri(broker, route),
                        headers,
                        body,
                        cancel
                    ).ConfigureAwait(false);
                // The reply is rejected for a non-2xx status, a null body or a body longer than
                // 65536 characters.
                if (
                    reply.StatusCode < 200 ||
                    reply.StatusCode >= 300 ||
                    reply.Body == null ||
                    reply.Body.Length > 65536
                )
                {
                    throw new InvalidOperationException();
                }
                // Only a JSON object passes. A top-level array or scalar fails the cast and ends
                // up as null.
                Dictionary<string, object> root =
                    Json().DeserializeObject(reply.Body) as
                    Dictionary<string, object>;
                if (root == null)
                {
                    throw new InvalidOperationException();
                }
                return root;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                throw new InvalidOperationException(
                    "The Meta connection service could not " +
                    "complete sign-in. Retry or check " +
                    "its configuration."
                );
            }
        }
    }
}
