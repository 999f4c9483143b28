/*
 * Two plain property bags: the connection service settings that are stored per workspace, and one
 * Meta connection's token, granted scopes, expiry details, selected page token and read identity.
 */
using System;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace SolleRia{
    /// <summary>
    /// Its three values are validated before storage and joined into the fingerprint that ties a
    /// saved calendar snapshot to the configuration it was read under.
    /// </summary>
    public sealed class MetaBrokerConfig{
        public string BaseUrl { get; set; }
        public string AppId { get; set; }
        public string GraphVersion { get; set; }
    }

    public sealed class MetaConnectionVault{
        public string[] InstagramScopes { get; set; }
        public bool PublishingAuthorized { get; set; }
        public string Workspace { get; set; }
        public string UserToken { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public string LifetimeKind { get; set; }
        public long? TokenExpiresAt { get; set; }
        public long? DataAccessExpiresAt { get; set; }
        public string SelectedPageToken { get; set; }
        public MetaReadIdentity Identity { get; set; }
        /// <summary>Address of the direct Instagram account's profile picture, when read.</summary>
        public string InstagramProfile { get; set; }
    }
}
