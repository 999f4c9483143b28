/*
 * Coordinates a workspace's stored Meta connection for a Page client and its companion Instagram
 * client, which comes from InstagramClient(). It reads Pages, posts and analytics, selects an
 * Instagram account, and deletes Facebook posts and Instagram media. Work for a workspace goes
 * through a ConnectionCoordination from Coordination(workspace), which has three parts: an async
 * gate that serialises use of the vault, a Persistence monitor taken by saves and Disconnect, and
 * a Generation counter that Disconnect increments. Most operations capture the generation, load
 * the vault under the gate and call MetaReadService or the Meta publisher. If the generation moved
 * during that work, they throw OperationCanceledException instead of returning the result.
 * ReadAsync merges a Page read with a standalone Instagram read and persists it through
 * SaveCurrentRead, which checks the generations and identities again under both Persistence
 * monitors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public sealed partial class MetaConnectionClient
    {
        /// <summary>
        /// The coordinations table compares keys with OrdinalIgnoreCase, so "Team" and "team" map
        /// to a single entry and share one gate and one generation.
        /// </summary>
        static readonly object coordinationGate = new object(); static readonly System.Collections.Generic.Dictionary<string, ConnectionCoordination> coordinations = new System.Collections.Generic.Dictionary<string, ConnectionCoordination>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Gate admits one holder at a time (initial 1, max 1) and is not reentrant, so code
        /// holding it must not await another call that waits on the same gate. Disconnect
        /// increments Generation under Persistence, and readers compare Generation before and after
        /// their work.
        /// </summary>
        sealed class ConnectionCoordination { internal readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1); internal readonly object Persistence = new object(); internal int Generation; }
        /// <summary>
        /// Runs read against the stored vault while holding the workspace gate. The vault must
        /// exist and be unexpired. Disconnect does not take the gate, so it can run during read.
        /// Example: generation 3 is captured, Disconnect raises it to 4 mid-request, and the caller
        /// gets OperationCanceledException rather than data from the removed connection.
        /// </summary>
        async Task<T> ReadConnectionSnapshotAsync<T>(string workspace, CancellationToken cancel, Func<MetaConnectionVault, Task<T>> read)
        {
            // The wait sits outside the try, so a cancelled wait never reaches the finally and
            // never releases a slot it did not take.
            ConnectionCoordination gate = Coordination(workspace); await gate.Gate.WaitAsync(cancel).ConfigureAwait(false);
            try { int generation = gate.Generation; MetaConnectionVault vault = Load(workspace); if (vault == null || vault.ExpiresUtc <= DateTime.UtcNow) throw new InvalidOperationException("Meta connection is missing or expired. Refresh to connect."); T result = await read(vault).ConfigureAwait(false); if (cancel.IsCancellationRequested || generation != gate.Generation) throw new OperationCanceledException(); return result; }
            finally { gate.Gate.Release(); }
        }

        public Task<MetaReadCollection<MetaPageGrant>> DiscoverPagesAsync(string workspace, CancellationToken cancel)
        {
            // Discovery uses the signed-in user's token, not a Page token, because no Page has
            // been chosen yet.
            return ReadConnectionSnapshotAsync(workspace, cancel, delegate(MetaConnectionVault vault) { return new MetaReadService(transport, version, 20).DiscoverPagesAsync(new MetaUserGrant(vault.UserToken), cancel); });
        }

        public Task<MetaPageGrant> FindPlannerPageAsync(string workspace, string pageId, CancellationToken cancel)
        {
            // Accepts 1 to 40 ASCII digits only. A null id becomes empty and fails, and so does
            // "12a".
            if (!Regex.IsMatch(pageId ?? "", "^[0-9]{1,40}$")) throw new ArgumentException("Invalid Planner Page.");
            return ReadConnectionSnapshotAsync(workspace, cancel, delegate(MetaConnectionVault vault) { return ReadAuthorizedPageGrant(vault, pageId, cancel); });
        }

        /// <summary>
        /// Returns null when nothing is connected (no vault or no identity) and throws when the
        /// Page sign-in has expired. Otherwise it returns the Page read or, if a standalone
        /// Instagram account exists, the Instagram read merged with the Page's Facebook data.
        /// </summary>
        public async Task<MetaReadSnapshot> ReadAsync(string workspace, CancellationToken cancel)
        {
            // The gate is released before the Page read, because ReadPageSnapshotAsync waits on
            // this same gate and would block forever if it were still held.
            ConnectionCoordination gate = Coordination(workspace); await gate.Gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                MetaConnectionVault storedVault = Load(workspace); MetaReadIdentity foundIdentity = (storedVault != null) ? storedVault.Identity : null;
                if (storedVault == null || foundIdentity == null) return null;
                if (storedVault.ExpiresUtc <= DateTime.UtcNow) throw new InvalidOperationException("Meta sign-in expired. Connect again.");
            }
            finally { gate.Gate.Release(); }

            MetaConnectionClient instagramClient = InstagramClient();
            // Both generations are captured before any network call and stamped on the snapshot,
            // so SaveCurrentRead can refuse it if either connection was disconnected in the
            // meantime.
            int instagramGeneration = instagramClient.Generation(workspace), pageGeneration = Generation(workspace);
            // The Page is read first, outside the Instagram gate. Without a standalone Instagram
            // account its read, which carries the Page's linked Instagram media, is the result.
            MetaReadSnapshot page = await ReadPageSnapshotAsync(workspace, cancel).ConfigureAwait(false);
            page.ReadWorkspace = workspace; page.PageGeneration = pageGeneration; page.InstagramGeneration = instagramGeneration;
            if (!HasStandaloneInstagram(workspace)) return page;
            // From here only the Instagram gate is held. A Page Disconnect can still happen, and
            // the Page generation check before saving catches it.
            await instagramClient.ConnectionGate(workspace).WaitAsync(cancel).ConfigureAwait(false);
            MetaConnectionVault instagramVault = null;
            MetaReadIdentity identity;
            try
            {
                // Disconnect does not take this gate, so the generation is checked on entry and
                // again just before the network call.
                if (instagramClient.Generation(workspace) != instagramGeneration) throw new InvalidOperationException("The Instagram account changed. Refresh again.");
                instagramVault = instagramClient.Load(workspace);
                identity = (instagramVault != null) ? instagramVault.Identity : null;
                // The stored account's Flows must include every Reporting bit. An account with
                // only publishing flows fails here.
                if (instagramVault == null || identity == null || (identity.Flows & InstagramFlows.Reporting) != InstagramFlows.Reporting) throw new InvalidOperationException("Connect an eligible Instagram account to refresh metrics.");
                if (instagramVault.ExpiresUtc <= DateTime.UtcNow) throw new InvalidOperationException("The Instagram account expired. Connect it again.");
                if (instagramVault.UserToken.Length == 0) throw new InvalidOperationException("The Instagram account changed. Connect it again.");
                if (instagramClient.Generation(workspace) != instagramGeneration) throw new InvalidOperationException("The Instagram account changed. Refresh again.");
                MetaReadSnapshot instagram = await new MetaReadService(transport, version, 20).ReadStandaloneInstagramAsync(StandaloneGrant(identity.InstagramId, instagramVault.UserToken), cancel).ConfigureAwait(false);
                // The Page's identity and Facebook post lists are copied over the Instagram read.
                // The fresh read is always returned. It is persisted only if the caller did not
                // cancel and no disconnect happened during the network calls.
                instagram.ReadWorkspace = workspace; instagram.PageGeneration = pageGeneration; instagram.InstagramGeneration = instagramGeneration;
                instagram.Identity.PageId = page.Identity.PageId; instagram.Identity.PageName = page.Identity.PageName; instagram.FacebookScheduled = page.FacebookScheduled; instagram.FacebookPublished = page.FacebookPublished;
                // Even when this check passes, SaveCurrentRead checks again under its monitors and
                // throws if a generation changed in between.
                if (!cancel.IsCancellationRequested && instagramClient.Generation(workspace) == instagramGeneration && Generation(workspace) == pageGeneration) SaveCurrentRead(workspace, instagram); return instagram;
            }
            finally { instagramClient.ConnectionGate(workspace).Release(); }
        }

        /// <summary>
        /// Persists snapshot only if it still describes the live connection. The workspace string
        /// must be equal (ordinal), both generations must be current, and the Page and Instagram
        /// ids must equal GetIdentity's. Because the check and the write happen inside the monitors
        /// that Disconnect increments under, no disconnect can fall between them. A given save
        /// delegate replaces MetaConnectionSettings.SaveSnapshot.
        /// </summary>
        internal void SaveCurrentRead(string workspace, MetaReadSnapshot snapshot, Action<string, MetaReadSnapshot> save = null)
        {
            // The monitors are always taken in the order Page first, then Instagram.
            ConnectionCoordination pageGate = Coordination(workspace); ConnectionCoordination instagramGate = InstagramClient().Coordination(workspace);
            lock (pageGate.Persistence) lock (instagramGate.Persistence) { MetaReadIdentity identity = GetIdentity(workspace); if (identity == null || snapshot == null || snapshot.Identity == null || snapshot.ReadWorkspace != workspace || snapshot.PageGeneration != pageGate.Generation || snapshot.InstagramGeneration != instagramGate.Generation || identity.PageId != snapshot.Identity.PageId || identity.InstagramId != snapshot.Identity.InstagramId) throw new InvalidOperationException("The connected Meta account changed. Refresh to read the current account."); if (save == null) MetaConnectionSettings.SaveSnapshot(workspace, snapshot); else save(workspace, snapshot); }
        }

        Task<MetaReadSnapshot> ReadPageSnapshotAsync(string workspace, CancellationToken cancel)
        {
            return ReadConnectionSnapshotAsync(workspace, cancel, delegate(MetaConnectionVault vault)
            {
                // A verified Page choice is required: the identity and the selected Page token
                // must both be present.
                if (vault.Identity == null || string.IsNullOrEmpty(vault.SelectedPageToken)) throw new InvalidOperationException("Choose and verify a Page first.");
                MetaPageGrant grant = new MetaPageGrant(vault.Identity.PageId, vault.Identity.PageName, vault.Identity.InstagramId, new string[0], vault.SelectedPageToken);
                return new MetaReadService(transport, version, 20).ReadSelectedPageAsync(grant, cancel);
            });
        }


        /// <summary>
        /// Only the exact, case-sensitive value "Instagram", and only with a standalone account,
        /// reads through the Instagram client's vault and gate. Every other case, including
        /// Instagram without a standalone account, reads through the Page connection and its Page
        /// token.
        /// </summary>
        public Task<MetaReadSnapshot> ReadRankedPostsAsync(string workspace, string platform, CancellationToken cancel)
        {
            if (platform == "Instagram" && HasStandaloneInstagram(workspace))
                return InstagramClient().ReadConnectionSnapshotAsync(workspace, cancel, delegate(MetaConnectionVault vault) { return new MetaReadService(transport, version, 20).ReadRankedPostsAsync(StandaloneGrant(vault.Identity.InstagramId, vault.UserToken), platform, cancel); });
            return ReadConnectionSnapshotAsync(workspace, cancel, delegate(MetaConnectionVault vault)
            {
                if (vault.Identity == null || string.IsNullOrEmpty(vault.SelectedPageToken)) throw new InvalidOperationException("Connect the intended Meta Page first.");
                MetaPageGrant grant = new MetaPageGrant(vault.Identity.PageId, vault.Identity.PageName, vault.Identity.InstagramId, new string[0], vault.SelectedPageToken);
                return new MetaReadService(transport, version, 20).ReadRankedPostsAsync(grant, platform, cancel);
            });
        }

        /// <summary>
        /// Invalidates in-flight work and removes the stored connection. Only the Persistence
        /// monitor is taken, so running reads are not waited for. They see the new generation and
        /// throw OperationCanceledException. Missing files are skipped.
        /// </summary>
        public void Disconnect(string workspace)
        {
            string key = Key(workspace);
            // The vault file and its .bak copy are both deleted.
            lock (Coordination(workspace).Persistence) { Coordination(workspace).Generation++; foreach (string path in new string[] { PathFor(key), PathFor(key) + ".bak" }) if (File.Exists(path)) File.Delete(path); }
        }

        /// <summary>
        /// Reads Page insights for start to end under the same gate and generation rules as other
        /// Page reads.
        /// </summary>
        Task<MetaAnalyticsData> ReadPageAnalyticsAsync(string workspace, DateTime start, DateTime end, CancellationToken token)
        {
            return ReadConnectionSnapshotAsync(workspace, token, delegate(MetaConnectionVault vault)
            {
                if (vault.Identity == null || string.IsNullOrEmpty(vault.SelectedPageToken)) throw new InvalidOperationException("Connect a Meta Page to read insights.");
                MetaPageGrant grant = new MetaPageGrant(vault.Identity.PageId, vault.Identity.PageName, vault.Identity.InstagramId, new string[0], vault.SelectedPageToken);
                return new MetaReadService(transport, version, 20).ReadAnalyticsAsync(grant, start, end, token);
            });
        }

        /// <summary>
        /// Deletes a Facebook post in two service calls. ConnectionStart returns a session id, then
        /// DeleteReviewedFacebookPost names the post. published selects the publish-outcome scope
        /// and type PUBLISHED; otherwise the draft scope and type DRAFT are used. Returns true or
        /// throws.
        /// </summary>
        internal async Task<bool> DeleteReviewedFacebookPostAsync(string workspace, string page, string post, bool published, DateTime utc, CancellationToken token)
        {
            // post must be exactly "<page>_<digits>". With page "123", "123_456" passes, while
            // "124_456", "123_" and "123_456_7" fail. \A and \z also reject a trailing newline.
            string[] identifiers = (post ?? "").Split(new char[] { '_' }); if (identifiers.Length != 2 || identifiers[0] != (page ?? "") || !Regex.IsMatch(identifiers[1], "\\A[0-9]{1,40}\\z")) throw new InvalidOperationException("The selected Facebook post is unavailable.");
            ConnectionCoordination gate = Coordination(workspace); await gate.Gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                int generation = gate.Generation;
                // The vault's Page must be the requested page, so only posts of the connected Page
                // can be deleted.
                MetaConnectionVault vault = Load(workspace); if (vault == null || vault.ExpiresUtc <= DateTime.UtcNow || vault.Identity == null || vault.Identity.PageId != page || string.IsNullOrEmpty(vault.SelectedPageToken)) throw new InvalidOperationException("Reconnect Facebook before deleting posts.");
                // Permissions are read live with the user token. Without pages_manage_posts,
                // nothing is sent to the service.
                MetaCapability capability = new MetaCapability(transport, version); MetaCapabilitySnapshot snapshot = await capability.ReadAsync(o => MetaCapability.ReadPermissions(new MetaUserGrant(vault.UserToken), o), token).ConfigureAwait(false);
                if (!snapshot.Permissions.Contains("pages_manage_posts")) throw new InvalidOperationException("Allow Page-content management before deleting a post.");
                // FacebookPostIdem and LatestBound carry the post only when it is published; a
                // draft goes into DraftPost instead.
                MetaPublishingAttempt attempt = new MetaPublishingAttempt { FacebookPostIdem = published ? post : "" };
                // Each call gets a new 32-hex-digit GUID suffix, so two delete attempts never
                // share an Idem.
                attempt.Idem = "delete-100000-" + Guid.NewGuid().ToString("N");
                // The else covers only the DraftPost assignment. BatchState is set to "deleted"
                // for both published posts and drafts.
                if (published) attempt.LatestBound = "https://www.facebook.com/" + post;
                else attempt.DraftPost = post; attempt.BatchState = "deleted";
                // The scope is built from the live permissions, the vault identity, the attempt
                // and the caller's utc.
                VaultScope scope = published ? MetaConnectionSettings.FacebookPublishOutcomeScope(snapshot, vault.Identity, attempt, utc) : MetaConnectionSettings.FacebookDraftScope(snapshot, vault.Identity, attempt, utc);
                // The transport must also be a MetaPublisher; otherwise the method stops before
                // any request.
                MetaPublisher worker = transport as MetaPublisher; if (worker == null) throw new InvalidOperationException("Meta services are unavailable.");
                try
                {
                    // A TimeoutException from either request is replaced by one that tells the
                    // user to check Meta Business Suite first, because the delete may already have
                    // gone through.
                    MetaServiceSnapshot session = await worker.RequestMetaAsync("ConnectionStart", workspace, scope, null, new global::System.Collections.Generic.Dictionary<string, string> { { "workspace", workspace }, { "scopeDigest", scope.Sha256() } }, token, 1).ConfigureAwait(false);
                    // The session id is read from the JSON body of the ConnectionStart reply.
                    global::System.Collections.Generic.Dictionary<string, object> data = MetaServiceJson.Dictionary(MetaServiceJson.Text(session.Body)); string id = MetaServiceJson.String(data, "sessionId");
                    // The service gets the session id, a digest of permissions and identity, the
                    // Page id and the full post id.
                    MetaServiceSnapshot confirm = await worker.RequestMetaAsync("DeleteReviewedFacebookPost", workspace, scope, null, new global::System.Collections.Generic.Dictionary<string, string> { { "workspace", workspace }, { "connectionSession", id }, { "providerGeneration", MetaConnectionSettings.ProviderGenerationDigest(snapshot, vault.Identity) }, { "page", ""
                        }, { "pageAssetId", vault.Identity.PageId }, { "postType", published ? "PUBLISHED" : "DRAFT" }, { "postAssetId", post } }, token, 1).ConfigureAwait(false);
                    // When a failed reply has an empty Error, a fixed message is used instead.
                    if (confirm.State != MetaServiceRequestState.Succeeded) throw new InvalidOperationException(confirm.Error.Length == 0 ? "Meta could not delete the selected post." : confirm.Error);
                }
                catch (TimeoutException) { throw new TimeoutException("The Meta response timed out. Check Meta Business Suite before deleting again."); }
                // This runs after Meta confirmed the delete. An exception here means cancellation
                // or a Disconnect arrived meanwhile, not that the post still exists.
                if (token.IsCancellationRequested || generation != gate.Generation) throw new OperationCanceledException(); return true;
            }
            finally { gate.Gate.Release(); }
        }

        /// <summary>
        /// Accepts 1 to 40 digits with no leading zero. "17841" passes; "0", "0123" and empty fail.
        /// </summary>
        internal static bool InstagramObjectId(string id) { return Regex.IsMatch(id ?? "", "\\A[1-9][0-9]{0,39}\\z"); }

        /// <summary>
        /// Carries state from prepare to commit: the authorized but unsaved vault, the listed
        /// accounts, and the generation captured before sign-in.
        /// </summary>
        internal sealed class InstagramChoice { internal MetaConnectionVault Vault; internal MetaReadIdentity[] Accounts; internal int Generation; }
        internal async Task<InstagramChoice> PrepareInstagramSelectionAsync(string workspace, CancellationToken cancel)
        {
            // The generation is taken before AuthorizeAsync, so the commit saves against the
            // generation that existed before sign-in.
            MetaConnectionClient child = InstagramClient(); int generation = child.Generation(workspace);
            MetaConnectionVault vault = await child.AuthorizeAsync(workspace, "instagram", cancel).ConfigureAwait(false);
            MetaReadCollection<MetaReadIdentity> accounts = await new MetaReadService(transport, version, 20).AssignedInstagramAsync(vault.UserToken, cancel).ConfigureAwait(false);
            // An empty list throws and uses the service's UnavailableReason when it gives one.
            if (accounts.Items.Count == 0) throw new InvalidOperationException(accounts.UnavailableReason ?? "Instagram returned no professional accounts. Choose a Creator or Business account when signing in.");
            InstagramChoice choice = new InstagramChoice(); choice.Vault = vault; choice.Accounts = accounts.Items.ToArray(); choice.Generation = generation; return choice;
        }
        /// <summary>
        /// Commits only an id from the prepared accounts, for a choice prepared for this workspace
        /// (ordinal compare). Under the Instagram gate it checks the id again with the vault token.
        /// It then changes the choice's vault in place before saving it with the prepared
        /// generation.
        /// </summary>
        internal async Task<MetaReadIdentity> CommitInstagramSelectionAsync(string workspace, InstagramChoice choice, string id, CancellationToken cancel)
        {
            if (choice == null || choice.Vault.Workspace != workspace || !choice.Accounts.Any(delegate(MetaReadIdentity a) { return a.InstagramId == id; })) throw new InvalidOperationException("Choose one of the Instagram accounts you authorized.");
            MetaConnectionClient child = InstagramClient(); await child.ConnectionGate(workspace).WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                MetaConnectionVault vault = choice.Vault;
                // Expiry is checked again because time passes between prepare and commit.
                if (vault.ExpiresUtc <= DateTime.UtcNow) throw new InvalidOperationException("Instagram sign-in expired. Connect again.");
                MetaReadIdentity identity = await new MetaReadService(transport, version, 20).VerifySelectedPageAsync(StandaloneGrant(id, vault.UserToken), cancel).ConfigureAwait(false);
                vault.Identity = identity;
                // Flows come from the granted scopes. ReadAsync later requires the Reporting flow
                // set here.
                identity.Flows = MetaReadIdentity.FlowsFor(vault.InstagramScopes);
                vault.PublishingAuthorized = vault.InstagramScopes.Contains("instagram_content_publish");
                child.SaveCurrent(workspace, vault, choice.Generation, cancel);
                return identity;
            }
            finally { child.ConnectionGate(workspace).Release(); }
        }

        /// <summary>
        /// Builds a publishing grant under the Instagram gate. A missing publish scope fails before
        /// any network call. The grant uses the id returned by verification, with the vault's token
        /// and expiry.
        /// </summary>
        async Task<InstagramPublishingGrant> PublishingGrant(string workspace, CancellationToken cancel)
        {
            MetaConnectionClient child = InstagramClient();
            return await child.ReadConnectionSnapshotAsync(workspace, cancel, async delegate(MetaConnectionVault vault)
            {
                if (!vault.InstagramScopes.Contains("instagram_content_publish")) throw new InvalidOperationException("Reconnect Instagram before publishing.");
                MetaReadIdentity identity = await new MetaReadService(transport, version, 20).VerifySelectedPageAsync(StandaloneGrant(vault.Identity.InstagramId, vault.UserToken), cancel).ConfigureAwait(false);
                return new InstagramPublishingGrant(workspace, null, identity.InstagramId, vault.UserToken, vault.ExpiresUtc, DateTime.UtcNow);
            }).ConfigureAwait(false);
        }

        static Dictionary<string, object> InstagramGraphResponse(AccountHttpReply reply)
        {
            // Yields a parsed object only for an HTTP 200 reply with a non-blank body of at most
            // 65536 characters.
            if (reply == null || reply.StatusCode != (int)HttpStatusCode.OK || string.IsNullOrWhiteSpace(reply.Body) || reply.Body.Length > 65536) return null;
            // A non-object body, one with an "error" key, or a parse failure that surfaces as
            // ArgumentException or InvalidOperationException all give null, so callers test a
            // single value.
            try { Dictionary<string, object> body = Json().DeserializeObject(reply.Body) as Dictionary<string, object>; return body != null && !body.ContainsKey("error") ? body : null; }
            catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Deletes Instagram media through the Graph API with the account's publishing token,
        /// making at most two attempts.
        /// </summary>
        internal async Task<bool> DeleteInstagramMediaAsync(string workspace, string account, string media, CancellationToken cancel)
        {
            if (account.Length == 0 || media.Length == 0 || !InstagramObjectId(account) || !InstagramObjectId(media)) throw new InvalidOperationException("Refresh before deleting.");
            // This only checks that the stored Instagram identity is this account. The gate is
            // released before the DELETE is sent.
            await InstagramClient().ReadConnectionSnapshotAsync(workspace, cancel, delegate(MetaConnectionVault vault)
            {
                if (vault.Identity == null || vault.Identity.InstagramId != account) throw new InvalidOperationException("Refresh before deleting.");
                return Task.FromResult(true);
            }).ConfigureAwait(false);
            // A null version falls back to v26.0; any other value is trimmed before it goes into
            // the path.
            string apiVersion = version == null ? "v26.0" : version.Trim();
            string url = "https://graph.instagram.com/" + apiVersion + "/" + WebUtility.UrlEncode(media);
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                Task<AccountHttpReply> requested = null;
                try
                {
                    // The token is fetched again on each attempt and sent form-encoded in the
                    // DELETE body, not in the URL.
                    requested = InstagramClient().transport.SendAsync("DELETE", new Uri(url), new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }, "access_token=" + WebUtility.UrlEncode(await InstagramPublishingAccessAsync(workspace, account, cancel).ConfigureAwait(false)), cancel);
                    AccountHttpReply reply = await requested.ConfigureAwait(false);
                    // A reply that arrives after cancellation was requested still ends as
                    // OperationCanceledException.
                    if (requested.IsCanceled || requested.IsFaulted || cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
                    // An accepted reply ends the loop. An unacknowledged first attempt is retried,
                    // and a second one throws.
                    if (InstagramMediaAccepted(reply)) break;
                    if (attempt == 2) throw new InvalidOperationException("Instagram did not acknowledge deleting that post.");
                }
                catch (TimeoutException)
                {
                    // Retries only when the request task exists and its reply has status 500. If
                    // no request was started, or any other status came back, the method throws a
                    // TimeoutException warning that a retry could delete twice. A request that
                    // itself timed out rethrows its own TimeoutException, which the filter below
                    // lets pass.
                    try { if (requested == null || (await requested.ConfigureAwait(false)).StatusCode != 500) throw new TimeoutException("Retry may duplicate the Instagram besteffort delete."); }
                    catch (Exception error) when (!(error is TimeoutException)) { throw new TimeoutException("Retry may duplicate the Instagram besteffort delete."); }
                    if (attempt == 2) throw new InvalidOperationException("Instagram did not acknowledge deleting that post.");
                }
            }
            // Reached only through the break after an accepted reply.
            return true;
        }
    }
}
