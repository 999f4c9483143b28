/*
 * Re-checks and renews a workspace's stored Meta connection, and re-binds a Page publishing grant
 * to it before upload. UnlockAndRepairAsync holds a per-workspace gate and calls
 * RequireFreshAsync, then rediscovers the stored Page and re-verifies it. If discovery does not
 * list that Page, it falls back to ReadPreviouslySelectedPublishingPage, which reads it by id.
 * RequireFreshAsync returns an unexpired vault as is, or renews only a "validation-lease" vault
 * for one hour. Both public methods save through SaveCurrent with the generation captured before
 * their network calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public sealed partial class MetaConnectionClient
    {
        /// <summary>
        /// Returns the verified Page grant and stores a vault marked PublishingAuthorized whose
        /// Page token comes from that grant. The user token and every expiry field are copied from
        /// the vault unchanged.
        /// </summary>
        public async Task<MetaPageGrant> UnlockAndRepairAsync(string workspace, CancellationToken cancel)
        {
            Key(workspace);

            // The wait happens before the try, so a wait cancelled before the gate is acquired
            // never reaches the Release in finally.
            await ConnectionGate(workspace).WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                var generation = Generation(workspace);
                // Passes false for the instagram flag, so any lease renewal here goes through the
                // Page path.
                var vault = (await RequireFreshAsync(workspace, cancel, false).ConfigureAwait(false));

                // Only a connection that already holds publishing authority, an identity and a
                // Page token can be repaired; any other case throws before any network call.
                if (!vault.PublishingAuthorized || vault.Identity == null || string.IsNullOrEmpty(vault.SelectedPageToken))
                    throw new InvalidOperationException("Explicit Meta publishing authorization is required before uploading. The read connection was preserved.");

                await ValidatePublishingScopes(vault.UserToken, cancel, false, false).ConfigureAwait(false);

                var discovered = await new MetaReadService(transport, version, 20).DiscoverPagesAsync(new MetaUserGrant(vault.UserToken), cancel).ConfigureAwait(false);
                // Matches on the stored PageId alone, so a Page with a different id in the listing
                // cannot replace the stored one.
                var selected = discovered.Items.FirstOrDefault(p => p.PageId == vault.Identity.PageId);

                if (selected == null)
                    selected = await ReadPreviouslySelectedPublishingPage(vault, cancel).ConfigureAwait(false);

                if (!selected.HasContentCreationAccess)
                    throw new InvalidOperationException("The selected Page no longer grants content creation. Publishing was stopped; the read connection was preserved.");

                var verified = await new MetaReadService(transport, version, 20).VerifySelectedPageAsync(selected, cancel).ConfigureAwait(false);

                // A Page id or linked Instagram id that differs from the stored identity stops the
                // repair rather than rebinding it to another account.
                if (verified.PageId != vault.Identity.PageId || verified.InstagramId != vault.Identity.InstagramId)
                    throw new InvalidOperationException("The selected Page or linked Instagram changed. Reconnect deliberately before publishing.");

                // Checked again after the awaited network calls, because the clock kept running
                // while they were in flight.
                if (vault.ExpiresUtc <= DateTime.UtcNow)
                    throw new InvalidOperationException(ExpiredMessage(vault));

                var replacement = new MetaConnectionVault
                {
                    Workspace = workspace,
                    UserToken = vault.UserToken,
                    ExpiresUtc = vault.ExpiresUtc,
                    LifetimeKind = vault.LifetimeKind,
                    TokenExpiresAt = vault.TokenExpiresAt,
                    DataAccessExpiresAt = vault.DataAccessExpiresAt,
                    SelectedPageToken = selected.Token,
                    Identity = verified,
                    PublishingAuthorized = true
                };

                // The generation read at the start is passed so the save is tied to the vault
                // state this repair began from.
                SaveCurrent(workspace, replacement, generation, cancel);
                return selected;
            }
            finally { ConnectionGate(workspace).Release(); }
        }
        /// <summary>
        /// Reads the stored Page directly with the user token, then checks can_post with the Page's
        /// own token. Any failure except cancellation becomes one generic
        /// InvalidOperationException, so the specific capability messages below never reach the
        /// caller.
        /// </summary>
        private async Task<MetaPageGrant> ReadPreviouslySelectedPublishingPage(MetaConnectionVault vault, CancellationToken cancel)
        {
            var pageId = vault.Identity.PageId;
            // The id goes into the URL path, so only 1 to 40 ASCII digits are accepted; a null id
            // is tested as "" and fails.
            if (!Regex.IsMatch(pageId ?? "", "^[0-9]{1,40}$"))
                throw new InvalidOperationException("The selected Page identity is invalid.");
            try
            {
                var pageReply = await transport.SendAsync("GET", new Uri("https://graph.facebook.com/" + version + "/" + pageId + "?fields=id,name,access_token,instagram_business_account"), new Dictionary<string, string> { { "Authorization", "Bearer " + vault.UserToken } }, null, cancel).ConfigureAwait(false);
                // Bodies longer than 64 * 1024 = 65536 characters are rejected before parsing.
                if (pageReply.StatusCode != 200 || pageReply.Body == null || pageReply.Body.Length > 64 * 1024)
                    throw new InvalidOperationException();
                var page = Json().DeserializeObject(pageReply.Body) as Dictionary<string, object>;
                if (page == null || page.ContainsKey("error") || Text(page, "id") != pageId)
                    throw new InvalidOperationException();
                // The Page token returned here is used for the capability request, so can_post is
                // checked with the Page's own token.
                var pageToken = MetaReadService.ValidateToken(Text(page, "access_token"));
                var capabilityReply = await transport.SendAsync("GET", new Uri("https://graph.facebook.com/" + version + "/" + pageId + "?fields=id,can_post"), new Dictionary<string,string> { { "Authorization", "Bearer " + pageToken } }, null, cancel).ConfigureAwait(false);
                object value;
                if (capabilityReply.StatusCode != 200 || capabilityReply.Body == null || capabilityReply.Body.Length > 64 * 1024)
                    throw new InvalidOperationException("The selected Page did not verify direct posting capability.");
                var capability = Json().DeserializeObject(capabilityReply.Body) as Dictionary<string, object>;
                // can_post must be present as a boolean true; a missing field, the string "true"
                // or false all fail.
                if (capability == null || capability.ContainsKey("error") || Text(capability, "id") != pageId || !capability.TryGetValue("can_post", out value) || !(value is bool) || !(bool)value)
                    throw new InvalidOperationException("The selected Page did not verify direct posting capability.");
                var instagram = page.TryGetValue("instagram_business_account", out value) ? value as Dictionary<string, object> : null;
                // A Page with no linked Instagram account gets "" as its Instagram id, and the
                // grant carries an empty string array.
                var verified = new MetaPageGrant(pageId, Text(page, "name"), instagram == null ? "" : (Text(instagram, "id") ?? ""), new string[0], pageToken);
                verified.DirectPostingCapabilityVerified = true;
                return verified;
            }
            catch (OperationCanceledException) { throw; }
            catch { throw new InvalidOperationException("The already selected Page did not return a verifiable publishing grant. Reconnect; no public Page lookup can authorize publishing."); }
        }
        /// <summary>
        /// Throws whenever the vault is missing, expired and not renewable, or fails
        /// re-verification. Otherwise it returns a vault whose ExpiresUtc is still in the future.
        /// </summary>
        public async Task<MetaConnectionVault> RequireFreshAsync(string workspace, CancellationToken cancel, bool instagram = false)
        {
            var generation = Generation(workspace);
            var vault = Load(workspace);
            if (vault == null)
                throw new InvalidOperationException(ExpiredMessage(vault));
            // A lease that is still valid is returned without any network check.
            if (vault.ExpiresUtc > DateTime.UtcNow)
                return vault;
            if (vault.LifetimeKind != "validation-lease")
                throw new InvalidOperationException(ExpiredMessage(vault));
            // For a vault with no token or data-access expiry and a stored identity, this branch
            // re-verifies through a standalone grant built from the Instagram id and user token.
            // It extends the lease by one hour and skips the Page checks below.
            if (instagramOnly && vault.TokenExpiresAt == 0 && vault.DataAccessExpiresAt == 0 && vault.Identity != null)
            {
                vault.Identity = await new MetaReadService(transport, version, 20).VerifySelectedPageAsync(StandaloneGrant(vault.Identity.InstagramId, vault.UserToken), cancel).ConfigureAwait(false);
                vault.ExpiresUtc = DateTime.UtcNow.AddHours(1);
                SaveCurrent(workspace, vault, generation, cancel);
                return vault;
            }
            // A non-zero TokenExpiresAt or DataAccessExpiresAt, a missing identity or a blank Page
            // token makes this a non-renewable vault.
            if (vault.TokenExpiresAt != 0 || vault.DataAccessExpiresAt != 0 || vault.Identity == null || string.IsNullOrWhiteSpace(vault.SelectedPageToken))
                throw new InvalidOperationException("Meta connection needs revalidation. Reconnect.");
            // The last argument is true when the vault has not yet been authorized for publishing.
            await ValidatePublishingScopes(vault.UserToken, cancel, instagram, !vault.PublishingAuthorized).ConfigureAwait(false);
            var selected = await ReadPreviouslySelectedPublishingPage(vault, cancel).ConfigureAwait(false);
            if (!selected.HasContentCreationAccess)
                throw new InvalidOperationException("Meta did not confirm the selected Page posting capability.");
            var verified = await new MetaReadService(transport, version, 20).VerifySelectedPageAsync(selected, cancel).ConfigureAwait(false);
            if (verified.PageId != vault.Identity.PageId || verified.InstagramId != vault.Identity.InstagramId)
                throw new InvalidOperationException("The selected Page or linked Instagram changed. Reconnect deliberately.");
            // Cancellation is honoured once more before anything is saved.
            cancel.ThrowIfCancellationRequested();
            var subject = new MetaConnectionVault
            {
                Workspace = workspace,
                UserToken = vault.UserToken,
                SelectedPageToken = selected.Token,
                Identity = verified,
                PublishingAuthorized = vault.PublishingAuthorized,
                LifetimeKind = vault.LifetimeKind,
                TokenExpiresAt = vault.TokenExpiresAt,
                DataAccessExpiresAt = vault.DataAccessExpiresAt,
                ExpiresUtc = DateTime.UtcNow.AddHours(1)
            };
            // Startup/account display must never silently grant write authority.
            SaveCurrent(workspace, subject, generation, cancel);
            // Example: renewed at 10:00 UTC, the returned vault expires at 11:00 UTC and keeps the
            // stored PublishingAuthorized value.
            return subject;
        }
    }
}
