using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public sealed partial class MetaConnectionClient
    {
        /// <summary>A saved, unexpired Meta authorization, whether or not a Page is selected yet.</summary>
        public bool HasAuthorization(string workspace)
        {
            MetaConnectionVault vault = Load(workspace);
            return vault != null && vault.ExpiresUtc > DateTime.UtcNow;
        }

        /// <summary>
        /// Asks the configured connection service's origin for a reply over HTTPS; true when it
        /// answers without a server error. No sign-in is started.
        /// </summary>
        public async Task<bool> CheckServiceAsync(CancellationToken cancel)
        {
            AccountHttpReply reply = await transport.SendAsync("GET", broker, new Dictionary<string, string>(), null, cancel).ConfigureAwait(false);
            return reply.StatusCode >= 200 && reply.StatusCode < 500;
        }

        /// <summary>
        /// Instagram posting is allowed through a directly connected account whose unexpired grant
        /// includes publishing consent, or else through the Page connection with publishing
        /// consent and a linked Instagram account, as the publishing grants require.
        /// </summary>
        public bool InstagramPublishingAllowed(string workspace)
        {
            if (HasStandaloneInstagram(workspace))
            {
                MetaConnectionVault vault = InstagramClient().Load(workspace);
                return vault != null && vault.PublishingAuthorized && vault.ExpiresUtc > DateTime.UtcNow;
            }
            MetaReadIdentity identity = PageIdentity(workspace);
            return HasPublishingPermission(workspace) && identity != null && !string.IsNullOrWhiteSpace(identity.InstagramId);
        }
    }
}
