/*
 * Binds a workspace's Meta connection to one Facebook Page, either by exact ID checked with the
 * user token or by choosing among the Pages that token discovers, and takes a standalone Instagram
 * read. Both selection paths hold the workspace's connection gate, note its generation, load the
 * vault, verify the Page grant, then store the Page token and identity with publishing consent
 * cleared and save against the noted generation. The snapshot read skips the gate and stamps its
 * result with generations seen before reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace SolleRia
{
    /// <summary>App-owned adapter from exact organization credentials to bounded reads and one explicit publish bridge.</summary>
    public sealed partial class MetaConnectionClient
    {
        /// <summary>Selects an exact Page through the account's existing consent.</summary>
        public async Task<MetaReadIdentity> SelectPageAsync(string workspace, string pageId, CancellationToken cancel)
        {
            //  Prevents a malformed identifier from entering consent or Graph path construction.
            if (!Regex.IsMatch(pageId ?? "", "^[0-9]{1,40}$")) throw new ArgumentException("Enter the exact authorized Facebook Page ID.");
            // Serializes selection per workspace; the finally releases the gate even when
            // validation, network calls or the save throw.
            await ConnectionGate(workspace).WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // Captured before any network work and handed to SaveCurrent together with the
                // updated vault.
                int generation = Generation(workspace);
                MetaConnectionVault vault = await RequireFreshAsync(workspace, cancel, false).ConfigureAwait(false);
                MetaPageGrant grant = await ReadAuthorizedPageGrant(vault, pageId, cancel).ConfigureAwait(false);
                MetaReadIdentity identity = await new MetaReadService(transport, version, 20).VerifySelectedPageAsync(grant, cancel).ConfigureAwait(false);
                // These fields change only after the grant read and verification both succeed, so
                // an exception earlier leaves them untouched and SaveCurrent is not reached.
                vault.SelectedPageToken = grant.Token;
                vault.Identity = identity;
                // Any earlier publishing consent is dropped on every selection, even when the same
                // Page is chosen again.
                vault.PublishingAuthorized = false;
                SaveCurrent(workspace, vault, generation, cancel);
                return identity;
            }
            finally { ConnectionGate(workspace).Release(); }
        }

        /// <summary>Selects one of the Pages discovered through the account's existing consent.</summary>
        public async Task<MetaReadIdentity> SelectDiscoveredPageAsync(string workspace, string pageId, CancellationToken cancel)
        {
            await ConnectionGate(workspace).WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                int generation = Generation(workspace);
                MetaConnectionVault vault = await RequireFreshAsync(workspace, cancel, false).ConfigureAwait(false);
                MetaReadCollection<MetaPageGrant> pages = await new MetaReadService(transport, version, 20).DiscoverPagesAsync(new MetaUserGrant(vault.UserToken), cancel).ConfigureAwait(false);
                // Yields null when no discovered Page has this ID, giving the message below, but
                // SingleOrDefault throws its own exception if the ID appears twice. The ID needs
                // no pattern check here because it must match a discovered entry.
                MetaPageGrant grant = pages.Items.SingleOrDefault(page => page.PageId == pageId);
                if (grant == null) throw new InvalidOperationException("Choose a Page returned by your authorized account.");
                MetaReadIdentity identity = await new MetaReadService(transport, version, 20).VerifySelectedPageAsync(grant, cancel).ConfigureAwait(false);
                vault.SelectedPageToken = grant.Token;
                vault.Identity = identity;
                //  Readability remains separate from the separate publishing consent.
                vault.PublishingAuthorized = false;
                SaveCurrent(workspace, vault, generation, cancel);
                return identity;
            }
            finally { ConnectionGate(workspace).Release(); }
        }

        //  Reads the Page token granted through the account's existing consent; a public Page lookup is never accepted.
        private async Task<MetaPageGrant> ReadAuthorizedPageGrant(MetaConnectionVault vault, string pageId, CancellationToken cancel)
        {
            Dictionary<string, object> data;
            try
            {
                // pageId has already passed the digit-only check, so it cannot add path segments
                // or query text; access_token is requested so the reply can carry the Page's own
                // token.
                Uri uri = new Uri("https://graph.facebook.com/" + version + "/" + pageId + "?fields=id,name,access_token,instagram_business_account");
                AccountHttpReply reply = await transport.SendAsync("GET", uri, new Dictionary<string, string> { { "Authorization", "Bearer " + vault.UserToken } }, null, cancel).ConfigureAwait(false);
                // Non-2xx replies, a missing body or one over 65,536 characters are refused before
                // parsing; these and parse errors all become the single consent message below,
                // while cancellation propagates unchanged.
                if (reply.StatusCode < 200 || reply.StatusCode >= 300 || reply.Body == null || reply.Body.Length > 64 * 1024) throw new InvalidOperationException();
                data = Json().DeserializeObject(reply.Body) as Dictionary<string, object>;
                // The returned id must equal the requested ID exactly, so a reply about another
                // object is refused.
                if (data == null || data.ContainsKey("error") || Text(data, "id") != pageId) throw new InvalidOperationException();
            }
            catch (OperationCanceledException) { throw; }
            catch { throw new InvalidOperationException("Meta could not authorize that Page using your existing consent. Check the exact Page ID and your Page access."); }
            string token;
            // A reply without a usable access_token, as from a public lookup, fails validation
            // here and gets its own message.
            try { token = MetaReadService.ValidateToken(Text(data, "access_token")); }
            catch { throw new InvalidOperationException("Meta did not return an authorized Page grant. A public Page lookup cannot connect the account."); }
            Dictionary<string, object> linked = data.TryGetValue("instagram_business_account", out object value) ? value as Dictionary<string, object> : null;
            // A missing or non-object instagram_business_account becomes an empty ID; otherwise
            // the id must be 1 to 40 digits, and a null id is rejected.
            string accountId = linked == null ? "" : Text(linked, "id"); if (accountId == null || (accountId.Length > 0 && !Regex.IsMatch(accountId, "^[0-9]{1,40}$"))) throw new InvalidOperationException("Meta returned an invalid linked account.");
            return new MetaPageGrant(pageId, Text(data, "name"), accountId, new string[0], token);
        }

        /// <summary>Objective standalone read; selected-Page state and publishing consent are excluded.</summary>
        public async Task<MetaReadSnapshot> ReadCombinedSnapshotAsync(string workspace, CancellationToken cancel)
        {
            // Both generations are read before the snapshot, so the stamped values reflect the
            // state the read started from.
            int pageGeneration = Generation(workspace), igGeneration = InstagramClient().Generation(workspace);
            MetaReadSnapshot result = await ReadConnectionSnapshotAsync(workspace, cancel, async vault =>
            {
                MetaReadService read = new MetaReadService(transport, version, 20);
                // Built from the stored Instagram ID and user token rather than the selected Page
                // token, so the Page selection plays no part in this read.
                MetaReadIdentity identity = await read.VerifySelectedPageAsync(StandaloneGrant(vault.Identity.InstagramId, vault.UserToken), cancel).ConfigureAwait(false);
                MetaReadSnapshot snapshot = new MetaReadSnapshot { Identity = identity, ObservedUtc = DateTime.UtcNow };
                snapshot.InstagramPublished = await read.InstagramMediaAsync(identity, vault.UserToken, cancel).ConfigureAwait(false);
                return snapshot;
            }).ConfigureAwait(false);
            result.ReadWorkspace = workspace; result.PageGeneration = pageGeneration; result.InstagramGeneration = igGeneration;
            return result;
        }
    }
}
